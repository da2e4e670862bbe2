using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
	public partial class Game : MonoBehaviour
	{
		void DrawSheet()
		{
			// Soft dark veil over the scene instead of flat black, so the sheet reads without a solid block.
			GUI.DrawTexture(new Rect(-2000, -10, 5300, 740), shadeTex);
			Rect sheetRect = new Rect(60, 20, 1160, 670);
			Box(sheetRect);
			Box(sheetRect);

			// --- party tabs across the top, one per hero, click to switch whose sheet this is ---
			// Sizing uses the party's own size so the same code works with one hero or six.
			float tabW = Mathf.Min(146f, 928f / Mathf.Max(1, party.Length) - 6);
			for (int i = 0; i < party.Length; i++)
			{
				GUI.color = i == sheetHero ? party[i].color : Color.white;
				if (GUI.Button(new Rect(sheetRect.x + 12 + i * (tabW + 6), sheetRect.y + 12, tabW, 32), party[i].name, button))
					sheetHero = i;
			}
			GUI.color = Color.white;
			Hero h = party[sheetHero];
			GUI.Label(new Rect(sheetRect.x + 1000, sheetRect.y + 16, 150, 28), "C / Tab: close", small);

			// Arrange-gear buttons, anchored against the panel bottom.
			if (GUI.Button(new Rect(sheetRect.x + 20, sheetRect.yMax - 50, 190, 36), "Auto-assign Gear", button)) { AutoArrange(); return; }
			if (GUI.Button(new Rect(sheetRect.x + 216, sheetRect.yMax - 50, 130, 36), "Sort Gear", button)) { SortGear(); return; }
			if (arrangeUndo != null && GUI.Button(new Rect(sheetRect.x + 352, sheetRect.yMax - 50, 70, 36), "Undo", button)) { UndoArrange(); return; }
			// The note fades after 9 seconds of unscaled time, so pausing or slowing the game does
			// not hold it on screen.
			if (sheetNote != null && Time.unscaledTime - sheetNoteAt < 9f)
			{
				GUI.color = new Color(1, 0.85f, 0.4f, 0.14f);
				GUI.DrawTexture(new Rect(sheetRect.x + 432, sheetRect.yMax - 52, sheetRect.width - 452, 40), white);
				GUI.color = Color.white;
				GUIStyle ns = new GUIStyle(small) { wordWrap = true, fontSize = 14, fontStyle = FontStyle.Bold };
				ns.normal.textColor = new Color(1f, 0.9f, 0.55f);
				GUI.Label(new Rect(sheetRect.x + 440, sheetRect.yMax - 52, sheetRect.width - 468, 40), sheetNote, ns);
			}

			// --- left column: character ---
			float x = sheetRect.x + 20, y = sheetRect.y + 60;
			GUI.Label(new Rect(x, y, 330, 26), "Level " + h.level + "    XP " + h.xp + "/" + h.XpToNext + "    Points " + h.charPoints, bold);
			y += 32;
			string[] attrs = { "Strength", "Dexterity", "Intelligence", "Spirit", "Health" };
			int[] cost = { 1, 2, 1, 2, 2 };
			for (int i = 0; i < 5; i++)
			{
				int v = i == 0 ? h.str : i == 1 ? h.dex : i == 2 ? h.intel : i == 3 ? h.spr : h.maxHealth;
				// Health has no field use, so it is shown as a plain label.
				if (i < 4) { if (GUI.Button(new Rect(x, y, 190, 24), attrs[i] + "  " + v, body)) UseAttrHere(h, i); }
				else       GUI.Label(new Rect(x, y, 190, 24), attrs[i] + "  " + v, body);
				// Dexterity, Spirit and Health cost 2 points; Strength and Intelligence cost 1.
				GUI.enabled = h.charPoints >= cost[i];
				if (GUI.Button(new Rect(x + 190, y, 80, 24), "+  (" + cost[i] + ")", small)) BuyAttribute(h, i);
				GUI.enabled = true;
				y += 28;
			}
			y += 8;
			string[] derived = { "Health " + h.health + "/" + h.maxHealth, "Stun " + h.stun + "/" + h.maxStun, "Power " + h.power + "/" + h.maxPower,
				"AV " + h.WeaponAv + "   DV " + h.Dv + "   AC " + h.Ac, "Weapon: " + h.Weapon.Title, "Worn: " + h.WornText };
			foreach (string s in derived) { GUI.Label(new Rect(x, y, 270, 24), s, small); y += 22; }
			GUIStyle tip = new GUIStyle(small) { fontSize = 12, wordWrap = true };
			tip.normal.textColor = new Color(0.7f, 0.68f, 0.78f);
			GUI.Label(new Rect(x, y - 2, 270, 48), "Power is twice Spirit for those who know magic. It never comes back by itself; a Dragonstone restores it.", tip);
			y += 52;
			// Bandage: trained healing into someone else's bar.
			// Goes to the living hero missing the largest share of health.
			Hero hurt = null;
			// Picks the living, hurt hero with the lowest health percentage, using integer
			// division. For example, 7/10 scores 70 and 3/8 scores 37, so the 3/8 hero wins. On a
			// tie the earlier party member is kept.
			foreach (Hero o in party) if (o.Alive && o.health < o.maxHealth && (hurt == null || o.health * 100 / o.maxHealth < hurt.health * 100 / hurt.maxHealth)) hurt = o;
			int bandLv = h.SkillLv(Skill.Bandage);
			// The button is only clickable when hurt is non-null, so the click handler below can
			// use hurt directly.
			GUI.enabled = h.Alive && bandLv > 0 && h.bandageWait == 0 && hurt != null;
			if (GUI.Button(new Rect(x, y, 270, 34), bandLv == 0 ? "Bandage (needs the skill)" : h.bandageWait > 0 ? "Bandage ready in " + h.bandageWait + " steps" : "Bandage " + (hurt != null ? hurt.name : "no one hurt"), button))
			{
				// Random.Range with ints excludes the upper bound, so the base is 2 to 4, plus 2
				// per Bandage level. Level 3 heals 8 to 10.
				int healed = UnityEngine.Random.Range(2, 5) + 2 * bandLv;
				hurt.Heal(healed);
				// The button stays disabled until bandageWait counts back down to 0.
				h.bandageWait = 25;
				Say(h.name + " bandages " + hurt.name + ": +" + healed + " health.");
			}
			GUI.enabled = true;

			// --- middle column: skills ---
			x = sheetRect.x + 310; y = sheetRect.y + 60;
			GUI.Label(new Rect(x, y, 330, 26), "Skills   (+ buys a level; click a name to use it here)", bold);
			y += 30;
			float skillTop = y;
			// Two columns of fourteen rows.
			int si = 0;
			foreach (Skill s in System.Enum.GetValues(typeof(Skill)))
			{
				int v = h.SkillLv(s), price = Rules.SkillCost(s, v);
				// The higher schools can only be bought once Low Magic is known.
				bool gated = s == Skill.HighMagic || s == Skill.SunMagic || s == Skill.DruidMagic;
				bool reachable = !gated || h.SkillLv(Skill.LowMagic) > 0;
				// Skill levels stop at 20.
				bool canBuy = reachable && h.charPoints >= price && v < 20;
				// Skills from index 14 on start the second column back at the top. Index 17 sits
				// in the second column, row 3.
				float skx = x + (si >= 14 ? 232f : 0f), rowY = skillTop + (si % 14) * 24f;
				if (v > 0 && SkillActionId(s) >= 0 && GUI.Button(new Rect(skx, rowY, 150, 24), Rules.SkillName(s) + "  " + v, bold)) UseSkillHere(h, s);
				else if (v <= 0 || SkillActionId(s) < 0) GUI.Label(new Rect(skx, rowY, 150, 24), Rules.SkillName(s) + (v > 0 ? "  " + v : ""), v > 0 ? bold : small);
				// An invisible button over the label of a usable but unknown skill catches the
				// click to explain how to learn it. It is drawn after the label so it sits on top.
				if (v == 0 && SkillActionId(s) >= 0 && GUI.Button(new Rect(skx, rowY, 150, 24), GUIContent.none, GUIStyle.none))
					SheetSay(h.name + " does not know " + Rules.SkillName(s) + " yet. Buy a point with the + button (it costs " + price + "), then click the name to use it where you stand.");
				// Merchant never gets a buy button.
				if (s != Skill.Merchant)
				{
					GUI.enabled = canBuy;
					if (GUI.Button(new Rect(skx + 150, rowY + 1, 64, 22), "+ (" + price + ")", small)) BuySkill(h, s);
					GUI.enabled = true;
				}
				si++;
			}

			// --- spells, under the skills ---
			float mx = sheetRect.x + 310, my = skillTop + 14 * 24f + 14;
			GUI.Label(new Rect(mx, my, 360, 26), "Spells   (click one to read about it)", bold);
			my += 28;
			if (h.spells.Count == 0) GUI.Label(new Rect(mx, my, 440, 24), "None. Magic is learned from scrolls.", small);
			// Six rows to a column, three columns to a page; more spells than that turn the page.
			int pages = Mathf.Max(1, (h.spells.Count + 18 - 1) / 18);
			// The spell list can shrink between frames, so the stored page is pulled back into
			// range.
			sheetSpellPage = Mathf.Clamp(sheetSpellPage, 0, pages - 1);
			if (pages > 1)
			{
				if (GUI.Button(new Rect(mx + 340, my - 28, 34, 24), "<", small)) sheetSpellPage = Mathf.Max(0, sheetSpellPage - 1);
				GUI.Label(new Rect(mx + 378, my - 27, 50, 24), (sheetSpellPage + 1) + "/" + pages, small);
				if (GUI.Button(new Rect(mx + 410, my - 28, 34, 24), ">", small)) sheetSpellPage = Mathf.Min(pages - 1, sheetSpellPage + 1);
			}
			GUIStyle spellRow = new GUIStyle(small) { alignment = TextAnchor.MiddleLeft, fontSize = 13 };
			for (int k = 0; k < 18; k++)
			{
				int idx = sheetSpellPage * 18 + k;
				if (idx >= h.spells.Count) break;
				SpellDef sp = h.spells[idx];
				// Six rows per column. For example, k = 8 draws in column 1, row 2.
				Rect r = new Rect(mx + (k / 6) * 142, my + (k % 6) * 24, 140, 22);
				bool sel = sp == detailSpell;
				if (sel) { GUI.color = new Color(1, 0.85f, 0.4f, 0.22f); GUI.DrawTexture(r, white); GUI.color = Color.white; }
				if (GUI.Button(r, sp.name, spellRow)) { detailSpell = sel ? null : sp; detailItem = null; }
			}
			if (detailSpell != null && !h.spells.Contains(detailSpell)) detailSpell = null;   // forgotten / swapped

			// --- right column: items ---
			x = sheetRect.x + 780; y = sheetRect.y + 60;
			GUI.Label(new Rect(x, y, 380, 26), "Items (" + h.items.Count + "/12)   click one to read about it", bold);
			y += 28;
			if (h.items.Count == 0) { GUI.Label(new Rect(x, y, 360, 24), "Nothing. Namtar's men took it all.", small); y += 24; }
			GUIStyle itemRow = new GUIStyle(small) { alignment = TextAnchor.MiddleLeft };
			for (int i = 0; i < h.items.Count; i++)
			{
				Item it = h.items[i];
				bool worn = it == h.weapon || h.IsWorn(it);
				bool sel = it == detailItem;
				if (sel) { GUI.color = new Color(1, 0.85f, 0.4f, 0.22f); GUI.DrawTexture(new Rect(x - 4, y, 372, 24), white); GUI.color = Color.white; }
				if (GUI.Button(new Rect(x, y, 160, 24), it.Title + (worn ? " *" : ""), itemRow)) { detailItem = sel ? null : it; detailSpell = null; }
				string act = it.IsDragonstone ? "Use" : it.IsScroll ? "Learn" : (it.isWeapon || it.isArmor) ? (worn ? "Unequip" : "Equip") : null;
				// Clicking Give on the same item again closes the recipient list.
				if (party.Length > 1 && GUI.Button(new Rect(x + 245, y, 54, 24), "Give", small)) giveItem = giveItem == it ? null : it;
				if (CanUseHere && !it.IsScroll && !it.IsDragonstone && GUI.Button(new Rect(x + 303, y, 74, 24), "Use here", small))
				{
					UseItemHere(sheetHero, i);     // item effect in the field
					// The item list has just changed under this loop's index, so drawing stops for
					// this frame and the next GUI pass redraws from the new list.
					return;                          // list mutated
				}
				// Where items cannot be used directly, those with a magic use offer it instead.
				if (!CanUseHere)
				{
					string camp = MagicUseLabel(it);
					if (camp != null && GUI.Button(new Rect(x + 303, y, 74, 24), camp, small))
					{
						UseMagicItem(h, it);
						return;
					}
				}
				if (act != null && GUI.Button(new Rect(x + 165, y, 76, 24), act, small))
				{
					detailItem = null;
					if (it.IsScroll)
					{
						SpellDef sp = Spells.ForScroll(it.scroll);
						if (sp == null)
							SheetSay("You cannot make sense of the " + it.Title + " scroll yet.");
						else if (!h.KnowsMagic || h.SkillLv(sp.school) == 0)
							SheetSay(h.name + " lacks the skill (" + (sp.school == Skill.LowMagic ? "Low Magic" : sp.school + " and Low Magic") + ") to learn " + sp.name + ".");
						else if (h.spells.Contains(sp))
							SheetSay(h.name + " already knows " + sp.name + ".");
						else
						{
							h.spells.Add(sp);
							h.items.RemoveAt(i);            // scroll is consumed once learned
							// Steps back after RemoveAt so the loop's i++ lands on the item that
							// slid into this slot.
							i--;
							SheetSay(h.name + " learns " + sp.name + " (" + sp.Cost + "): " + sp.note + ".");
							Sfx.Play("levelup", 0.6f, 1f);
						}
					}
					else if (it.IsDragonstone)
					{
						h.power = h.maxPower;
						h.items.RemoveAt(i);
						SheetSay(h.name + " drinks the Dragonstone's light; Power restored to " + h.maxPower + ".");
						i--;
					}
					else if (it.isWeapon)
					{
						h.weapon = worn ? null : it;
						SheetSay(h.name + (worn ? " puts away the " : " takes up the ") + it.Title + (worn ? "." : ". AV " + h.WeaponAv + "."));
					}
					else if (it.isArmor)
					{
						if (worn) h.TakeOff(it); else h.Wear(it);
						SheetSay(h.name + (worn ? " takes off the " : " puts on the ") + it.Title + ". AC " + h.Ac + ".");
					}
				}
				y += 26;
			}
			if (detailItem != null && !h.items.Contains(detailItem)) detailItem = null;              // consumed/given
			if (giveItem != null && !h.items.Contains(giveItem)) giveItem = null;

			// While you're weighing something to hand over, show the other companions. Clicking one moves the
			// item straight across (taking it off first if it is worn).
			if (giveItem != null)
			{
				GUI.Label(new Rect(x, y + 4, 330, 24), "Give " + giveItem.name + " to:", bold);
				y += 30;
				float gx = x;                        // perch the buttons under the right column, wrapping if needed
				for (int j = 0; j < party.Length; j++)
				{
					if (j == sheetHero) continue;    // not yourself
					Hero other = party[j];
					// Twelve items is the carry limit, matching the "/12" in the header.
					bool full = other.items.Count >= PackSize;
					GUI.enabled = !full && other.Alive;
					if (GUI.Button(new Rect(gx, y, 86, 26), other.name + (full ? " (full)" : ""), small))
					{
						// Unequips before moving the item, so the giver never keeps wielding or
						// wearing something the other hero now holds.
						if (giveItem == h.weapon) h.weapon = null;
						h.TakeOff(giveItem);
						h.items.Remove(giveItem);
						other.items.Add(giveItem);
						SheetSay(h.name + " gives " + giveItem.Title + " to " + other.name + ".");
						Sfx.Play("found", 0.4f, 1f);
						giveItem = null;
						// GUI.enabled is global state, so it is restored before leaving; otherwise
						// anything drawn after the sheet would stay disabled.
						GUI.enabled = true;
						return;
					}
					GUI.enabled = true;
					gx += 90;
					if (gx > x + 300) { gx = x; y += 30; }
				}
				y += 32;
			}

			// Detail page: full read-out of the open piece of gear / spell (click it again to close).
			// It runs down the right column to the bottom of the panel.
			if (detailItem != null || detailSpell != null)
			{
				y += 10;
				// The panel stops 56 above the sheet bottom, clear of the Auto-assign / Sort /
				// Undo row.
				Rect pr = new Rect(x - 6, y, 380, sheetRect.yMax - y - 56);
				GUI.color = new Color(1, 1, 1, 0.07f);
				GUI.DrawTexture(pr, white);
				GUI.color = Color.white;
				GUI.Label(new Rect(x, y + 4, 250, 26), detailItem != null ? detailItem.Title : detailSpell.name, bold);
				GUIStyle dt = new GUIStyle(small) { wordWrap = true, fontSize = 14 };
				dt.normal.textColor = new Color(0.9f, 0.9f, 0.85f);
				// Castable from the sheet when the spell can be cast in the field.
				if (detailSpell != null && FieldCastable(detailSpell))
				{
					Rect cr = new Rect(x + 256, y + 3, 112, 26);
					// The label shows 1 for variable spells and the fixed power for the rest.
					if (GUI.Button(cr, "Cast (" + (detailSpell.variable ? 1 : detailSpell.power) + ")", button))
					{
						CastField(h, detailSpell, false);
						return;
					}
				}
				// Drop: only while exploring. Two clicks, the second on a "really drop?" button, since
				// the item is gone for good.
				if (detailItem != null && state == State.Explore)
				{
					bool armed = dropAsk == detailItem;
					if (armed) GUI.color = new Color(1f, 0.55f, 0.45f);          // the answer, in the warning colour
					if (GUI.Button(new Rect(x + 256, y + 3, 112, 26), armed ? "Really drop?" : "Drop", button))
					{
						if (!armed)
						{
							dropAsk = detailItem;
							SheetSay(detailItem.name != null && detailItem.name.StartsWith("Dead Body") ? "Drop the Dead Body? It is gone for good, and the last road needs it. A chest would keep it. Click again to drop it." : "Drop the " + detailItem.Title + "? It is gone for good. Click again to drop it.");
						}
						else
						{
							Item gone = detailItem;
							if (gone == h.weapon) h.weapon = null;
							h.TakeOff(gone);                                            // worn gear slot too
							h.items.Remove(gone);
							dropAsk = null;
							detailItem = null;
							if (giveItem == gone) giveItem = null;                       // gone, so it can't be handed over
							SheetSay(h.name + " drops the " + gone.Title + ".");
							// The button may have been drawn in the warning colour, so the colour
							// is reset before returning.
							GUI.color = Color.white;
							return;
						}
					}
					GUI.color = Color.white;
				}
				// Disarms a pending drop when a different item or spell is opened, so "Really
				// drop?" never carries over to another thing.
				if (dropAsk != null && dropAsk != detailItem) dropAsk = null;            // arms are per thing
				GUI.Label(new Rect(x, y + 32, 366, pr.height - 36), detailItem != null ? DescribeItem(h, detailItem) : DescribeSpell(h, detailSpell), dt);
			}
		}

		// Builds the council chamber double doors on the castle level.
		void CouncilDoorBuild()
		{
			// Clearing before the level check empties the list off the castle level, which makes
			// CouncilDoorTick return early there.
			councilLeaves.Clear();
			if (map == null || map.id != 105 || dungeon == null) return;
			foreach (var d in CouncilDoors) CouncilDoorOne(d.Item1, d.Item2, d.Item3);
		}

		// One council door on the given wall of cell (cx,cy): a stone frame with a brass crest, two
		// plank leaves with iron bands and brass ring handles, and a warm light behind them.
		void CouncilDoorOne(int cx, int cy, char wall)
		{
			Vector3 c = DungeonBuilder.CellCenter(cx, cy);
			CouncilLeaf L = new CouncilLeaf();
			// 'N' places the door one unit north of the cell centre; any other wall letter places
			// it one unit west.
			L.pos = wall == 'N' ? new Vector3(c.x, 0f, c.z + 1f) : new Vector3(c.x - 1f, 0f, c.z);
			GameObject root = new GameObject("Council door");
			root.transform.SetParent(dungeon.transform, false);
			root.transform.position = L.pos;
			if (wall == 'W') root.transform.rotation = Quaternion.Euler(0, -90f, 0);
			Transform host = root.transform;                    // the door poses about this frame

			Material stone = new Material(Shader.Find("Standard")) { mainTexture = ProceduralArt.Bricks(new Color(0.66f, 0.62f, 0.56f), 31), color = Color.white };
			stone.SetFloat("_Glossiness", 0.1f);
			stone.mainTextureScale = new Vector2(1.2f, 2f);
			Material wood = new Material(Shader.Find("Standard")) { mainTexture = ProceduralArt.Planks(new Color(0.34f, 0.2f, 0.1f), 41), color = Color.white };
			wood.SetFloat("_Glossiness", 0.25f);
			Material iron = new Material(Shader.Find("Standard")) { color = new Color(0.12f, 0.12f, 0.13f) };
			iron.SetFloat("_Glossiness", 0.4f);
			Material brass = new Material(Shader.Find("Standard")) { color = new Color(0.85f, 0.66f, 0.22f) };
			brass.SetFloat("_Glossiness", 0.6f);
			brass.SetFloat("_Metallic", 0.6f);

			// Jambs, lintel and the brass crest above it.
			PitBox(host, new Vector3(-0.74f, 1.15f, 0f), new Vector3(0.26f, 2.3f, 0.4f), stone);
			PitBox(host, new Vector3(0.74f, 1.15f, 0f), new Vector3(0.26f, 2.3f, 0.4f), stone);
			PitBox(host, new Vector3(0f, 2.15f, 0f), new Vector3(1.74f, 0.3f, 0.4f), stone);
			PitBox(host, new Vector3(0f, 2.4f, 0f), new Vector3(0.34f, 0.22f, 0.44f), brass);
			foreach (float s in new[] { -1f, 1f })
			{
				GameObject leafGo = new GameObject(s < 0 ? "Leaf L" : "Leaf R");
				leafGo.transform.SetParent(host, false);
				// Each leaf pivots at its outer edge (±0.6), and its board spans inward to the
				// seam (centre -s*0.3). Rotating leafGo therefore swings the leaf like a hinged
				// door.
				leafGo.transform.localPosition = new Vector3(s * 0.6f, 0f, -0.02f);
				PitBox(leafGo.transform, new Vector3(-s * 0.3f, 1f, 0f), new Vector3(0.6f, 2f, 0.1f), wood);
				// Three iron bands across each leaf.
				foreach (float by in new[] { 0.35f, 1f, 1.65f })
					PitBox(leafGo.transform, new Vector3(-s * 0.3f, by, -0.05f), new Vector3(0.56f, 0.09f, 0.04f), iron);
				// Brass ring handle near the seam.
				GameObject ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
				// The ring is decoration only; dropping its collider keeps it out of physics.
				Destroy(ring.GetComponent<Collider>());
				ring.transform.SetParent(leafGo.transform, false);
				ring.transform.localPosition = new Vector3(-s * 0.5f, 1.05f, -0.08f);
				ring.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
				ring.transform.localScale = new Vector3(0.15f, 0.012f, 0.15f);
				ring.GetComponent<Renderer>().sharedMaterial = brass;
				if (s < 0) L.left = leafGo.transform; else L.right = leafGo.transform;
			}
			// Warm light in the chamber behind the doors.
			Light glow = new GameObject("Council glow").AddComponent<Light>();
			glow.transform.SetParent(host, false);
			glow.transform.localPosition = new Vector3(0f, 1.6f, 1.1f);
			glow.type = LightType.Point;
			glow.range = 5.5f;
			glow.intensity = 0.9f;
			glow.color = new Color(1f, 0.68f, 0.4f);

			councilLeaves.Add(L);
		}

		// The leaves ease open while the camera is within 3.4 units of the threshold and swing
		// shut again when it moves away, or when the doors are forced shut.
		void CouncilDoorTick()
		{
			if (councilLeaves.Count == 0 || cam == null) return;
			for (int n = 0; n < councilLeaves.Count; n++)
			{
				CouncilLeaf L = councilLeaves[n];
				if (L.left == null) continue;
				Vector3 d = cam.transform.position - L.pos;
				// Only horizontal distance counts, so camera height does not change when the doors
				// open.
				d.y = 0f;
				float target = !CouncilDoorForceShut && d.magnitude < 3.4f ? 1f : 0f;
				// Moves at 1.5 per second in unscaled time, so a full swing takes about 0.67 s and
				// still runs when the time scale is zero.
				L.open = Mathf.MoveTowards(L.open, target, Time.unscaledDeltaTime * 1.5f);
				// Smoothstep 3k²−2k³ eases the swing at both ends. An open value of 0.25 gives
				// 0.156, and 0.5 gives 0.5.
				float k = L.open * L.open * (3f - 2f * L.open);
				// Opposite signs swing the two leaves apart, up to 95 degrees each.
				L.left.localRotation = Quaternion.Euler(0, -95f * k, 0);
				L.right.localRotation = Quaternion.Euler(0, 95f * k, 0);
				// Writing the copy back keeps the new open value in the list when CouncilLeaf is a
				// value type.
				councilLeaves[n] = L;
			}
		}

		// Adds the council chamber entrance as a place on the castle level, unless either flag is set.
		void AddCouncilPlace()
		{
			if (map == null || map.id != 105 || vm == null) return;
			if (vm.GetFlag(36, 153) || vm.GetFlag(109, 153)) return;
			int x = 7, y = 3;
			int bind = map.Byte2(x, y);
			// A zero binding means no event at this cell. The existing-key check stops repeated
			// calls from adding a duplicate place. Keys are row-major: with a map width of 16,
			// cell (7,3) keys as 55.
			if (bind == 0 || placeAt.ContainsKey(y * map.width + x)) return;
			Place pl = new Place { x = x, y = y, ev = bind, kind = 1, sub = 0,
				label = "Enter: Prince Jordan's council chamber", said = "", info = "" };
			places.Add(pl);
			placeAt[y * map.width + x] = pl;
		}
	}
}
