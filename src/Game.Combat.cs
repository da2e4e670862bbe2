using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DragonWars
{
	/// <summary>
	/// The game as one MonoBehaviour; this part holds the combat square.
	/// </summary>
	public partial class Game : MonoBehaviour
	{
		// A hero can act only during the matching hero turn in combat.
		private bool IsActing(int i)
		{
			return state == State.Combat && !busy && actor >= 0 && actor < order.Length && order[actor] == i;
		}

		/// <summary>
		/// The GUI is laid out on a 1280x720 canvas, scaled by screen height and centred across the
		/// width. At 2560x1080 the scale is 1.5 and the offset is (2560 - 1920) / 2 = 320.
		/// </summary>
		private float GuiScale { get { return Screen.height / 720f; } }
		private float GuiOffsetX { get { return (Screen.width - 1280f * GuiScale) * 0.5f; } }

		private Vector2 GuiToScreen(Vector2 g)
		{
			// GUI y grows downward and screen y grows upward, so y is flipped. ScreenToGui is the
			// exact inverse.
			return new Vector2(GuiOffsetX + g.x * GuiScale, Screen.height - g.y * GuiScale);
		}
		private Vector2 ScreenToGui(Vector3 s)
		{
			return new Vector2((s.x - GuiOffsetX) / GuiScale, (Screen.height - s.y) / GuiScale);
		}

		// The party cards: four along the bottom, any further ones in a column on the right.
		private static Rect CardRect(int i)
		{
			if (i >= 4) return new Rect(1004f, 232f + (i - 4) * 68f, 262f, 62f);
			return new Rect(10f + i * 222f, 598f, 214f, 112f);
		}
		private static Vector2 CardCentre(int i)
		{
			Rect r = CardRect(i);
			return new Vector2(r.center.x, i < 4 ? 640f : r.center.y);
		}
		private Vector3 HeroFxPos(int i)
		{
			// Lifted 30 GUI units above the card and set 2.2 units in front of the camera.
			Vector2 c = GuiToScreen(CardCentre(i) + new Vector2(0f, -30f));
			return cam.ScreenToWorldPoint(new Vector3(c.x, c.y, 2.2f));
		}

		private FoeActor ActorOf(Monster m)
		{
			return actors.Find(a => a != null && ReferenceEquals(a.foe, m));
		}
		private Vector3 FoePos(Monster m)
		{
			FoeActor a = ActorOf(m);
			var tr = cam.transform;
			// Without a posted actor the point falls back to straight ahead at FoeDepth. Either
			// way it is pulled 0.3 * foeK toward the camera.
			return (a != null ? a.Home
				: tr.position + tr.forward * FoeDepth) + tr.forward * -0.3f * foeK;
		}
		private Vector2 FoeGui(Monster m, float below)
		{
			FoeActor a = ActorOf(m);
			var tr = cam.transform;
			Vector3 p = (a != null ? a.Home
				: tr.position + tr.forward * FoeDepth) + Vector3.down * below * foeK;
			return ScreenToGui(cam.WorldToScreenPoint(p));
		}

		private void Float(string text, Vector2 gui, Color c, bool still = false, float life = 1.3f)
		{
			floaters.Add(new Floater { text = text, pos = gui, color = c, still = still, life = life });
		}

		private void SpawnActors()
		{
			ClearActors();
			Foe3D.WarriorTurn = 0;
			Transform t = cam.transform;
			// Side-by-side across the room, centre-out, with the painted room's half-width.
			const float halfWidth = 2f;
			var lats = new List<float>();
			if (foes.Count == 1 || stageLeft != stageRight)  // a half-width room keeps the fight on its open side
			{
				lats.Add(0f);
				if (stageLeft) lats.Add(-1f);
				if (stageRight) lats.Add(1f);
			}
			else if (stageLeft && stageRight)
			{
				if (foes.Count == 2) { lats.Add(-0.7f); lats.Add(0.7f); }  // a close pair
				else { lats.Add(-1f); lats.Add(0f); lats.Add(1f); }        // a trio abreast
			}
			else lats.Add(0f);
			for (int i = 0; i < foes.Count; i++)
			{
				// Lanes past the list's end reuse the last lane. With no open flank and several
				// foes, all of them share the centre. Example: lane -1, foeK 1, size 1 gives -1 *
				// 2 * 1 * 1.1 = -2.2 to the side.
				float lat = lats[Mathf.Min(i, lats.Count - 1)] * halfWidth * Mathf.Max(foeK, 0.8f)
					* Mathf.Max(1f, 1.1f * foes[i].type.size)
					* (hallOn && hallKind == 5 ? 2f : 1f);
				float height = 2.1f * foes[i].type.size * Mathf.Max(foeK, 0.8f);
				Vector3 p = new Vector3(targetPos.x, t.position.y, targetPos.z)
					+ t.forward * stageDepth + t.right * lat;
				// Centre the body at half its height, so its feet rest at y = 0.
				p.y = height * 0.5f;  // stand on the floor
				actors.Add(FoeActor.Create(foes[i], p, cam, height));
			}
		}

		private void ComputeStage()
		{
			if (arenaOn)
			{
				stageDepth = hallOn && hallKind == 5 ? 7.83f : FoeDepth;
				foeK = 1f;
				combatPitch = 3f;
				stageLeft = stageRight = true;
				stageCapacity = 3;
				return;
			}
			int walk = 0, x = gx, y = gy;
			// Walk up to two free tiles ahead. Depth is 0.65 clamped up to 0.9 for no free tile,
			// 2.65 for one, and 4.65 for two, each capped at FoeDepth. foeK then scales foe size
			// to that depth.
			while (walk < 2 && !Blocked(x, y, dir)) { x += Dx[dir]; y += Dy[dir]; walk++; }
			stageDepth = Mathf.Clamp(1f + walk * 2f - 0.35f, 0.9f, FoeDepth);
			foeK = stageDepth / FoeDepth;
			combatPitch = Mathf.Clamp(Mathf.Atan2(targetPos.y + CrouchOffset.y - 0.72f * foeK, stageDepth)
				* Mathf.Rad2Deg, 0f, 45f);

			// Flanks: a wall any of the first strip's rooms have along their side seals that lane.
			stageLeft = stageRight = true;
			x = gx; y = gy;
			int strip = Mathf.Min(walk, Mathf.RoundToInt(stageDepth / 2f));
			for (int k = 0; k <= strip; k++)
			{
				// (dir + 3) & 3 and (dir + 1) & 3 are the two side directions wrapped into 0-3. A
				// wall on either side anywhere along the strip closes that lane for the whole
				// fight.
				if (Blocked(x, y, (dir + 3) & 3)) stageLeft = false;
				if (Blocked(x, y, (dir + 1) & 3)) stageRight = false;
				x += Dx[dir]; y += Dy[dir];
			}
			// The stage holds one to three foes: the centre plus each open flank.
			stageCapacity = 1 + (stageLeft ? 1 : 0) + (stageRight ? 1 : 0);
		}

		// Hide any wall/pillar/slab/dome that sits between us and a posted foe, so the
		// fight is never painted over world geometry. Restored when the battle ends.
		private void HideOccluders()
		{
			// Restore first, so a second call does not leave earlier hidden renderers stranded
			// off.
			RestoreOccluders();
			Vector3 eye = cam.transform.position;
			var targets = new List<Vector3>();
			foreach (FoeActor a in actors) if (a != null) targets.Add(a.Home);
			if (targets.Count == 0) return;
			foreach (MeshRenderer mr in FindObjectsOfType<MeshRenderer>())
			{
				if (!mr.enabled || !mr.gameObject.activeInHierarchy) continue;
				MeshFilter mf = mr.GetComponent<MeshFilter>();
				if (mf == null || mf.sharedMesh == null) continue;
				string n = mf.sharedMesh.name;
				// Only spheres, cylinders and the named tree parts can be hidden. Box walls are
				// never touched.
				if (!n.StartsWith("Sphere") && !n.StartsWith("Cylinder") && mr.name != "Boughs"
					&& mr.name != "Crown" && mr.name != "Trunk") continue;  // walls are BoxMeshes
				Bounds b = mr.bounds;
				if (b.size.magnitude > 9f) continue;  // a whole room, not a corner feature
				b.Expand(0.5f);
				foreach (Vector3 foe in targets)
				{
					Vector3 d = foe - eye;
					float len = d.magnitude;
					if (len < 0.1f) continue;
					float tHit;
					// A hit within 0.3 of the foe is the foe's own spot, not something in front of
					// it.
					if (b.IntersectRay(new Ray(eye, d / len), out tHit) && tHit < len - 0.3f)
					{
						mr.enabled = false;
						hiddenOccluders.Add(mr);
						break;
					}
				}
			}
		}
		private void RestoreOccluders()
		{
			foreach (var mr in hiddenOccluders) if (mr != null) mr.enabled = true;
			hiddenOccluders.Clear();
		}

		private void ClearActors()
		{
			RestoreOccluders();
			foreach (FoeActor a in actors) if (a != null) Destroy(a.gameObject);
			actors.Clear();
		}

		// The camera offset used during combat: the crouch offset minus the back-off.
		private Vector3 CombatOffset
		{
			get { return CrouchOffset - Quaternion.Euler(0, targetYaw, 0) * Vector3.forward * combatBack; }
		}

		// Back the camera off over up to two free tiles behind the party so the widest
		// creature is framed whole; if that is not enough, widen the field of view.
		// Then pitch down so the creature sits in the upper part of the view.
		private void ComputeCombatCamera()
		{
			if (arenaOn) { combatBack = 0f; combatFov = 78f; combatPitch = 2.5f; return; }
			float maxSize = 1f;
			foreach (Monster m in foes) maxSize = Mathf.Max(maxSize, m.type.size);
			float height = 2.1f * maxSize * Mathf.Max(foeK, 0.8f);
			// Example: size 1 and foeK 1 give height 2.1 and span 3.57. With stageDepth 2.65 the
			// need is 0.92. With two free tiles behind (cap 4.85) the back-off is 0.92, distance
			// reaches the span, and BaseFov is kept.
			float span = 1.7f * height;  // wing tip to wing tip once winged, plus a margin
			float need = Mathf.Max(0f, span - stageDepth);
			int back = 0;
			int bx = gx, by = gy, backDir = (dir + 2) & 3;
			while (back < 2 && !Blocked(bx, by, backDir)) { bx += Dx[backDir]; by += Dy[backDir]; back++; }
			combatBack = Mathf.Min(need, back * 2f + 0.85f);
			float distance = stageDepth + combatBack;
			combatFov = distance >= span ? BaseFov
				: Mathf.Clamp(2f * Mathf.Atan(0.9f * height / distance) * Mathf.Rad2Deg, BaseFov, 105f);
			float halfV = Mathf.Tan(combatFov * 0.5f * Mathf.Deg2Rad);
			combatPitch = Mathf.Clamp((Mathf.Atan2(targetPos.y + CrouchOffset.y - 0.5f * height, distance)
				+ Mathf.Atan(0.18f * halfV)) * Mathf.Rad2Deg, -8f, 45f);
		}

		// ------------------------------------------------------------------
		// Guard: a hard HP line stops Quick Fight the instant any hero drops below it -
		// checked over the live roster every tick, so a foe's strike interrupts cleanly.
		// ------------------------------------------------------------------

		private void AutoFightTick()
		{
			if (!autoFight) return;
			if (Input.GetKeyDown(KeyCode.Space)) { autoFight = false; Say("Quick fight interrupted."); return; }
			if (state != State.Combat || !foes.Exists(f => f.Alive)) { autoFight = false; return; }
			if (busy || actor < 0 || actor >= order.Length || pending != Pending.None
				|| spellMenu || itemMenu) return;  // a menu or another actor is up - wait
			// Integer test for below 35% with no float rounding: 34 of 100 stops, 35 of 100 does
			// not. Summoned allies are not guarded.
			foreach (Hero h in party)
				if (h.Alive && !h.summoned && h.health * 100 < h.maxHealth * 35)
				{
					autoFight = false;
					Say("Quick fight stops: " + h.name + " is badly hurt.");
					return;
				}
			Monster target = null;
			// Targets the weakest living foe, the first one on a tie. The check above guarantees
			// one exists.
			foreach (Monster m in foes) if (m.Alive && (target == null || m.hp < target.hp)) target = m;
			pending = Pending.Attack;
			Resolve(target);
		}

		// ------------------------------------------------------------------
		// The combat turn loop: a hero acts, the foes act, next hero.
		// ------------------------------------------------------------------

		private void CombatTick()
		{
			AutoFightTick();
			float dt = Time.deltaTime;
			for (int i = 0; i < heroFlash.Length; i++) heroFlash[i] = Mathf.Max(0f, heroFlash[i] - dt);
			// Floating numbers fade out once their life is over.
			for (int i = floaters.Count - 1; i >= 0; i--)
			{
				Floater f = floaters[i];
				f.age += dt;
				// A life of zero or less falls back to 1.3 seconds.
				if (f.age > (f.life > 0f ? f.life : 1.3f)) floaters.RemoveAt(i);
				else floaters[i] = f;
			}
			if (shakeT > 0f)
			{
				shakeT -= dt;
				// Jitter shrinks linearly from 0.025 to zero. The tick where shakeT runs out sets
				// the position with no jitter, leaving the camera at rest.
				cam.transform.position = targetPos
					+ (state == State.Combat ? CombatOffset : Vector3.zero)
					+ (shakeT > 0f ? UnityEngine.Random.insideUnitSphere * 0.025f * (shakeT / 0.3f) : Vector3.zero);
			}
		}

		private void Scavenge()
		{
			GiveItem(Items.RandomFind(0.12f));
		}

		// Who wants a weapon: its damage, the hero's skill with it, and strength to spare.
		private static float WeaponScore(Item w, Hero h)
		{
			return (w.dmin + w.dmax) * 0.5f + h.SkillLv(w.skill) * 1.5f + w.avBonus
				+ Mathf.Max(0, h.str - w.strReq) / 3f;
		}

		private void GiveItem(Item it)
		{
			Hero best = null; float bestScore = float.MinValue;
			foreach (Hero h in party)
				if (h.Alive && h.items.Count < PackSize)
				{
					// Non-weapons go to whoever carries the fewest items, the earliest hero on a
					// tie. A full pack holds 12.
					float s = it.isWeapon ? WeaponScore(it, h) : -h.items.Count;
					if (s > bestScore) { best = h; bestScore = s; }
				}
			if (best == null) { Say("Your packs are full; you leave the " + it.name + " behind."); return; }
			best.items.Add(it);
			string line = "";
			if (it.isWeapon && WeaponScore(it, best) > WeaponScore(best.Weapon, best))
			{ best.weapon = it; line = " and takes it up"; }
			else if (it.isArmor && (best.WornIn(it.ArmorSlot) == null || it.ac > best.WornIn(it.ArmorSlot).ac))
			{ best.Wear(it); line = " and puts it on"; }
			Say(best.name + " finds " + it.name + line + ".");
			Sfx.Play("found", 0.7f, 1f);
		}

		private void StartCombat()
		{
			StartCombat(null, null);
		}

		// An encounter found while moving waits until the party has stopped.
		private void QueueCombat(string line, MonsterType themed)
		{
			// A second encounter found while one is already queued is dropped.
			if (encounterPending || state != State.Explore) return;
			encounterPending = true;
			StartCoroutine(CombatWhenSettled(line, themed));
		}

		private System.Collections.IEnumerator CombatWhenSettled(string line, MonsterType themed)
		{
			while (Moving()) yield return null;
			encounterPending = false;
			// The state may have changed while the party was still moving.
			if (state == State.Explore) StartCombat(line, themed);
		}

		private void StartCombat(string line, MonsterType themed)
		{
			afterVictory = questFightNext;
			questFightNext = null;
			foes.Clear();
			stepsSinceFight = 0;
			sheetOpen = false;
			autoFight = false;
			allyTurns = 0;
			yaw = targetYaw;  // meet the charge head-on, facing the way you came
			combatBack = 0f;
			cam.transform.position = targetPos + CrouchOffset;
			cam.transform.rotation = Quaternion.Euler(0, targetYaw, 0);

			MonsterType[] lair = Bestiary.DragonPool(map.id);

			// Often the foes come from what the map's own text describes.
			if (forcedFoes == null && lair == null && themed == null
				&& map.strings != null && UnityEngine.Random.value < 0.7f)
			{
				List<string> pool = new List<string>();
				foreach (string s in map.strings)
				{
					if (Bestiary.ForText(s) == null) continue;
					pool.Add(s);
				}
				if (pool.Count > 0)
				{
					line = pool[UnityEngine.Random.Range(0, pool.Count)];
					themed = Bestiary.ForText(line);
				}
			}

			// Encounter size: one to three, as many as the stage holds.
			ComputeStage();
			// Range with int arguments excludes the top, so this is 1 to 3.
			int n = Mathf.Min(UnityEngine.Random.Range(1, 4), stageCapacity);
			if (hallOn && hallKind == 7) n = stageCapacity;

			if (forcedFoes != null)
			{
				// Forced foes beyond the stage's capacity are dropped.
				foreach (MonsterType fm in forcedFoes) if (foes.Count < stageCapacity) foes.Add(new Monster(fm));
				forcedFoes = null;
				Say(foes.Count == 1 ? "A " + foes[0].type.name + " rears up before you!"
					: "The " + foes[0].type.name + " and its brood close in!");
			}
			else if (lair != null)
			{
				for (int i = 0; i < Mathf.Min(n, 2); i++) foes.Add(new Monster(lair[UnityEngine.Random.Range(0, lair.Length)]));
				Say(foes.Count == 1 ? "A " + foes[0].type.name + " blocks your path!" : foes.Count + " dragons close in!");
			}
			else if (themed != null)
			{
				for (int i = 0; i < n; i++) foes.Add(new Monster(themed));
				Say(line.Replace("\n", " ").Trim());
			}
			else
			{
				MonsterType[] table = map.id <= 74 ? Bestiary.Surface : Bestiary.Underworld;
				// Example: 120 steps on map 78 give 3 + 1 = 4. C# division truncates toward zero,
				// and the clamp keeps the index inside the table.
				int maxLv = Mathf.Clamp(steps / 40 + (map.id - 70) / 8, 0, table.Length - 1);
				for (int i = 0; i < n; i++) foes.Add(new Monster(table[UnityEngine.Random.Range(0, maxLv + 1)]));
				Say(foes.Count == 1 ? "A " + foes[0].type.name + " blocks your path!" : foes.Count + " foes close in!");
			}

			// Music: a foe of 200 hit points or more calls for the big fight track.
			bool bigFight = false;
			foreach (Monster m in foes) if (m.type.hp >= 200) bigFight = true;
			fightTrack = Music.PickFightTrack(bigFight);

			state = State.Combat;
			pending = Pending.None;
			spell = null;
			spellMenu = itemMenu = false;
			combatItem = null;
			busy = false;
			spellPage = 0;
			if (cloakSteps > 0) foreach (Hero h in party) h.buffAc = Mathf.Max(h.buffAc, 2);
			// Order matters. ComputeStage must already have set stageDepth and foeK for the camera
			// maths. The camera must sit at its combat position before the foes are placed.
			// HideOccluders needs both the spawned actors and the final eye position.
			ComputeCombatCamera();
			cam.transform.position = targetPos + CombatOffset;
			SpawnActors();
			HideOccluders();
			// Needs at least one foe in the list.
			Sfx.Play(foes[0].type.size >= 1.1f ? "mroar" : "mgrowl", 0.8f, 1f);
			BuildOrder();
			NextActor();
			if (arenaOn && armyWaves != null && !armyFirstWalked)
			{
				armyFirstWalked = true;
				StartCoroutine(WaveWalkIn());
			}
			if (hallOn && hallRushPending) { hallRushPending = false; StartCoroutine(HallRush()); }
		}

		// The order the conscious heroes act in.
		private void BuildOrder()
		{
			var live = new List<int>();
			for (int i = 0; i < party.Length; i++) if (party[i].Conscious) live.Add(i);
			SortActors(live);
			order = live.ToArray();
			// -1 so the increment in NextActor lands on the first hero.
			actor = -1;
			foreach (Hero h in party) h.defending = false;
		}

		private void NextActor()
		{
			actor++;
			while (actor < order.Length && !party[order[actor]].Conscious) actor++;
			if (actor >= order.Length) { EnemyPhase(); return; }
			// A summoned ally takes its turn on its own.
			if (party[order[actor]].summoned) StartCoroutine(SummonTurn(party[order[actor]]));
		}

		// Allies strike before the living foes.
		private void EnemyPhase()
		{
			StartCoroutine(EnemyPhaseRoutine());
		}

		private System.Collections.IEnumerator EnemyPhaseRoutine()
		{
			// busy holds off hero input and Quick Fight for the whole foe phase.
			busy = true;
			yield return new WaitForSeconds(0.3f);
			if (allyTurns > 0)
			{
				AllyStrike();
				yield return new WaitForSeconds(0.7f);
				if (!foes.Exists(x => x.Alive))
				{
					busy = false;
					if (state == State.Combat) Victory();
					yield break;
				}
			}
			// In a ridge hall the allies on the ridge fire a volley before the foes act.
			if (hallOn && hallKind == 3)
			{
				yield return RidgeAllyVolley();
				if (!foes.Exists(x => x.Alive))
				{
					busy = false;
					if (state == State.Combat) Victory();
					yield break;
				}
			}
			// Iterate over a snapshot, because the list can change while this routine yields
			// between foes.
			foreach (Monster f in foes.ToArray())
			{
				if (!f.Alive || state != State.Combat) continue;
				// A held foe loses one turn per skip count.
				if (f.skip > 0) { f.skip--; Say(f.type.name + " cannot act."); Float("held", FoeGui(f, -0.6f), new Color(0.75f, 0.85f, 1f), false, 1.3f); yield return new WaitForSeconds(0.35f); continue; }
				List<Hero> targets = new List<Hero>();
				foreach (Hero h in party) if (h.Conscious) targets.Add(h);
				if (targets.Count == 0) break;
				// Casters cast on about 40% of their turns and otherwise strike.
				if (f.type.casterLevel > 0 && UnityEngine.Random.value < 0.4f)
				{
					yield return FoeCast(f);
				}
				else
				{
					int swings = 1;
					if (f.type.name == "Dragon Brood Queen")
					{
						queenTurnsSinceDouble++;
						// The queue counter rises on each non-casting, non-held queen turn and
						// resets on a double, so she swings twice at the latest on the fourth such
						// turn: at most three single-swing turns in a row.
						if (UnityEngine.Random.value < 0.3f || queenTurnsSinceDouble >= 4)
						{
							swings = 2;
							queenTurnsSinceDouble = 0;
						}
						UnityEngine.Debug.Log("[Queen] her turn: " + swings + " swing(s)");
					}
					if (swings == 2) { Say("The Dragon Brood Queen lashes out a second time!"); Float("The Brood Queen strikes twice!", new Vector2(640f, 215f), new Color(1f, 0.45f, 0.3f), true, 2.6f); Sfx.Play("mroar", 1f, 0.35f); }
					for (int sw = 0; sw < swings; sw++)
					{
						// The alive-only filter lives here, per swing: a first swing that
						// knocks a hero down removes her eligibility for the queen's second.
						targets.Clear();
						foreach (Hero h in party) if (h.Conscious) targets.Add(h);
						if (targets.Count == 0) break;
						Hero t = targets[UnityEngine.Random.Range(0, targets.Count)];
						int ti = System.Array.IndexOf(party, t);
						FoeActor fa = ActorOf(f);
						if (fa != null) fa.Lunge();
						Sfx.Play(f.type.size >= 1.1f ? "mroar" : "mgrowl", 0.75f, 1f);
						yield return new WaitForSeconds(0.28f);
						// A swing misses when the roll exceeds the hit chance.
						if (UnityEngine.Random.value > Rules.HitChance(f.type.av + f.avMod, t.Dv))
						{
							Say(f.type.name + " swings at " + t.name + " and misses.");
							Sfx.Play("whoosh", 0.8f, 1f);
							Float("miss", CardCentre(ti) + new Vector2(0f, -40f), new Color(0.8f, 0.8f, 0.85f), false, 1.3f);
						}
						else
						{
							// A disarmed foe only scrapes for 1-2.
							int net = t.TakeHit(f.disarmed ? UnityEngine.Random.Range(1, 3)
								: UnityEngine.Random.Range(f.type.dmin, f.type.dmax + 1));
							Say(f.type.name + " hits " + t.name + " for " + net + (!t.Alive ? " - " + t.name + " dies!" : !t.Conscious ? " - " + t.name + " is knocked out." : "."));
							HeroHurt(t, ti, net);
						}
						yield return new WaitForSeconds(0.55f);
					}
				}
			}
			bool anyUp = false;
			foreach (Hero h in party) if (h.Conscious) anyUp = true;
			busy = false;
			if (!anyUp) { state = State.Defeat; Say("The party has fallen."); ClearActors(); AbortScript(); }
			else
			{
				// Summons are pruned before the new order is built, so removed ones never get a
				// turn.
				PruneSummons();
				BuildOrder();
				NextActor();
			}
		}

		// A foe caster's turn: one of the foe-only spells, thrown at one hero or the whole party.
		private System.Collections.IEnumerator FoeCast(Monster f)
		{
			if (foeSpellbook == null)
				foeSpellbook = System.Array.FindAll(Spells.All, n => n.kind == SpellKind.FoeOne || n.kind == SpellKind.FoeAll);
			SpellDef sp = foeSpellbook[UnityEngine.Random.Range(0, foeSpellbook.Length)];
			int lvl = f.type.casterLevel;
			FoeActor fa = ActorOf(f);
			if (fa != null) fa.Lunge();
			Sfx.Play("mroar", 0.9f, 0.6f);
			Say(f.type.name + " casts " + sp.name + (sp.kind == SpellKind.FoeAll ? " on the whole party!" : "!"));
			yield return new WaitForSeconds(0.5f);
			List<Hero> targets = new List<Hero>();
			foreach (Hero h in party) if (h.Conscious) targets.Add(h);
			// The caller only starts a foe turn when at least one hero is conscious, so the pick
			// has a target.
			if (sp.kind == SpellKind.FoeOne) { Hero pick = targets[UnityEngine.Random.Range(0, targets.Count)]; targets.Clear(); targets.Add(pick); }
			Sfx.Play("fireball", 0.9f, 0.8f);
			foreach (Hero t in targets)
			{
				int ti = System.Array.IndexOf(party, t);
				// Variable spells roll once per caster level; fixed spells roll a single time.
				int pts = RollSpell(sp, sp.variable ? lvl : 1);
				// A summoned ally takes half of whatever the spell deals.
				if (t.summoned) pts = Mathf.Max(1, pts / 2);
				int net = t.TakeHit(pts + t.Ac);
				Vfx.Spawn(AttackVfx(sp), HeroFxPos(ti), cam, 0.9f, 4f);
				Say(t.name + " is hit by the " + sp.name + " for " + net + (!t.Alive ? " - " + t.name + " dies!" : !t.Conscious ? " - " + t.name + " is knocked out." : "."));
				HeroHurt(t, ti, net);
			}
			yield return new WaitForSeconds(0.7f);
		}

		// A hero takes a hit: flash the card, shake the view, float the damage.
		private void HeroHurt(Hero t, int index, int net)
		{
			heroFlash[index] = 0.45f;
			shakeT = 0.3f;
			Sfx.Play(t.ArmorValue > 0 ? "armorhit" : "punch", 0.9f, 1f);
			Sfx.Play("hgrunt", 0.8f, 1f);
			Vfx.SpawnBlood(HeroFxPos(index), cam, 0.2f);
			Float("-" + net, CardCentre(index) + new Vector2(0f, -40f), new Color(1f, 0.35f, 0.3f), false, 1.3f);
			if (!t.Alive)
			{
				Sfx.Play("mdie", 0.8f, 1.3f);
				Vfx.Spawn("Prefabs/Combat/Death/Souls/SoulGenericDeath", HeroFxPos(index), cam, 0.6f, 4f);
			}
			else if (!t.Conscious)
				Vfx.Spawn("Prefabs/Combat/Brawling/Stun/StunnedCirclingStarsSimple", HeroFxPos(index) + Vector3.up * 0.3f, cam, 0.5f, 4f);
		}

		// A foe takes a hit: flash it, float the damage, and let it die if it must.
		private void FoeHurt(Monster m, int dmg)
		{
			FoeActor a = ActorOf(m);
			if (a != null) a.Flash();
			Float("-" + dmg, FoeGui(m, -0.6f), new Color(1f, 0.85f, 0.3f), false, 1.3f);
			if (m.Alive) { CreatureHurtSound(m); return; }
			CreatureDeathSound(m);
			Vfx.Spawn("Prefabs/Combat/Death/Souls/SoulEvilDeath", FoePos(m), cam, 0.8f, 4f);
			if (a != null) a.Die();
		}

		private void Strike(Hero h, Monster m, bool mighty)
		{
			// A mighty blow trades 2 points of attack value for its damage.
			int avShown = h.WeaponAv - (mighty ? 2 : 0);
			if (UnityEngine.Random.value > Rules.HitChance(avShown, m.type.dv + m.dvMod))
			{
				Say(h.name + " misses " + m.type.name + ".");
				Sfx.Play("whoosh", 0.8f, 1f);
				Float("miss", FoeGui(m, -0.6f), new Color(0.8f, 0.8f, 0.85f), false, 1.3f);
				return;
			}

			int net = m.TakeHit(h.RollDamage(mighty));
			Say(h.name + (mighty ? " lands a mighty blow on " : " hits ") + m.type.name + " for " + net + (m.Alive ? "." : " - it dies!"));
			// Blades cut and bleed; anything else lands as a blow.
			bool swing = h.Weapon.skill == Skill.Swords || h.Weapon.skill == Skill.Axes || h.Weapon.skill == Skill.TwoHanders;
			Sfx.Play(swing ? (mighty ? "chop" : "stab") : "punch", 1f, 1f);
			if (swing) Sfx.Play("splat", 0.6f, 1f);
			Vfx.Spawn(mighty ? "Prefabs/Combat/Sword/Hit/SwordHitCritical/SwordHitRedCritical" :
				swing ? "Prefabs/Combat/Sword/Hit/SwordHit/SwordHitRed" :
				"Prefabs/Combat/Brawling/Toon/Directional/ToonPunchMedium",
				FoePos(m), cam, 0.8f, 4f);
			if (swing) Vfx.SpawnBlood(FoePos(m), cam, 0.4f);
			FoeHurt(m, net);
		}

		private void Resolve(Monster target)
		{
			Hero h = Acting;
			if (pending == Pending.SpellFoe) CastSpell(h, spell, spellPower, target, null);
			else Strike(h, target, pending == Pending.Mighty);
			EndHeroTurn();
		}

		// A friendly target: a spell or an item used on a hero.
		private void ResolveAlly(Hero ally)
		{
			if (pending == Pending.ItemAlly)
			{
				string bad = null;
				if (combatItem.IsDragonstone)
				{
					if (ally.maxPower <= 0) bad = ally.name + " has no Power to restore.";
					else if (ally.power >= ally.maxPower) bad = ally.name + "'s Power is already full.";
				}
				else if (ally.health >= ally.maxHealth && ally.stun >= ally.maxStun) bad = ally.name + " does not need it.";
				// This is checked last, so a summoned ally is always refused.
				if (ally.summoned) bad = "It will not take the " + combatItem.Title + ".";
				// A refusal keeps the turn open for another pick.
				if (bad != null) { Say(bad + " Pick someone else."); Sfx.Play("miss", 0.6f, 1f); return; }
				UseCombatItem(Acting, combatItem, ally);
				EndHeroTurn();
				return;
			}
			CastSpell(Acting, spell, spellPower, null, ally);
			EndHeroTurn();
		}

		private void BeginAction(Pending p, int alive)
		{
			pending = p;
			// With a single living foe the action resolves at once, with no target choice.
			if (alive == 1) foreach (Monster m in foes) if (m.Alive) { Resolve(m); break; }
		}

		private static int RollSpell(SpellDef sp, int p)
		{
			if (!sp.variable) return UnityEngine.Random.Range(sp.lo, sp.hi + 1);
			int total = 0;
			// A power of zero or less rolls nothing and returns 0.
			for (int i = 0; i < p; i++) total += UnityEngine.Random.Range(sp.lo, sp.hi + 1);
			return total;
		}

		// The burst a spell makes where it lands, by spell and school.
		private static string AttackVfx(SpellDef sp)
		{
			// Ice Chill is matched by reference before the school checks.
			if (ReferenceEquals(sp, Spells.IceChill)) return "Prefabs/Combat/Explosions/FrostExplosion/FrostExplosion";
			if (sp.school == Skill.SunMagic) return "Prefabs/Combat/Explosions/StarIntenseExplosion/StarIntenseExplosionOrange";
			if (sp.school == Skill.DruidMagic) return "Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionGreen";
			return "Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire";
		}
	}
}
