/*
 * Builds the in-game journal and the small helpers around it: a tabbed overlay whose Story page is
 * laid out by StoryBody from milestone, guide, explored-map, chronicle and beat state, alongside
 * magic-road, manual-paragraph and guide pages. StoryBody runs twice per frame, once to measure
 * and once to draw, so the scroll view knows its content height before anything is painted. The
 * same part also holds consumable-item use and the Charger recharge, the lock-guarded set of
 * manual paragraphs read (shared with save and load), the layered Escape handling, and pausing
 * through Time.timeScale, which QuitGame and OnDestroy put back to 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DragonWars
{
	public partial class Game : MonoBehaviour
	{
		private void SmithToldTick()
		{
			// Polled every tick, so each condition is a gate. Setting the quest stage to 1 below
			// makes the stage check fail on later ticks, and the message and sound play once.
			if (this.map == null || this.map.id != 86 || this.vm == null || this.state != Game.State.Explore || this.QuestStage("smithtold") != 0 || !this.vm.GetFlag(15, 153))
			{
				return;
			}
			this.questStage["smithtold"] = 1;
			this.Say("The dwarven smith accepts the Skull of Roba. \"I will do what must be done,\" he says. \"Return to the Island of Woe and your blade will appear.\"");
			// The float is placed at x 640, the horizontal centre of the 1280-wide layout the
			// journal also draws into.
			this.Float("The smith takes the skull: your blade waits on the Isle of Woe", new Vector2(640f, 200f), new Color(1f, 0.85f, 0.4f), true, 1.3f);
			Sfx.Play("levelup", 0.7f, 1f);
		}

		private static string LandName(int id)
		{
			string result;
			if (Game.LandNames.TryGetValue(id, out result))
			{
				return result;
			}
			if (Game.DestNames.TryGetValue(id, out result))
			{
				// Assumes a non-empty DestNames entry; an empty string would throw on result[0].
				return char.ToUpperInvariant(result[0]).ToString() + result.Substring(1);
			}
			if (id <= 83)
			{
				if (id == 73)
				{
					return "The bridge at Lansk";
				}
				if (id == 77)
				{
					return "The Lansk bridge barracks";
				}
				if (id == 81)
				{
					return "The bridge to Quag";
				}
				if (id == 82)
				{
					return "The Quag bridge";
				}
				if (id == 83)
				{
					return "The far bridge";
				}
			}
			else
			{
				if (id == 92)
				{
					return "The sunken grotto";
				}
				if (id == 100)
				{
					return "The gamewarden's ford";
				}
				if (id == 101)
				{
					return "The Eastern Isles";
				}
				if (id == 106)
				{
					return "The Slave Estate gate";
				}
				if (id == 107)
				{
					return "Mog's Slave Estate";
				}
			}
			return "Land " + (id - 70).ToString();
		}

		private void JournalInput()
		{
			// Leaving Explore (combat, scripts) force-closes the journal, so it never reopens on
			// its own when exploring resumes.
			if (this.state != Game.State.Explore)
			{
				this.journalOpen = false;
				return;
			}
			if (Input.GetKeyDown(KeyCode.J))
			{
				this.journalOpen = !this.journalOpen;
				// Returning after the toggle keeps a J press and an Escape press in the same frame
				// from both acting.
				return;
			}
			if (this.journalOpen && Input.GetKeyDown(KeyCode.Escape))
			{
				this.journalOpen = false;
			}
		}

		private int StoryStage()
		{
			int count = 0;
			bool leftStart = false;
			foreach (KeyValuePair<int, bool[,]> entry in this.exploredByMap)
			{
				count++;
				if (entry.Key != 70 && entry.Key != 71)
				{
					leftStart = true;
				}
			}
			if (count <= 1 && !leftStart)
			{
				return 0;
			}
			if (!leftStart)
			{
				return 1;
			}
			if (count < 6)
			{
				return 2;
			}
			return 3;
		}

		private void DrawJournal()
		{
			if (!this.journalOpen || this.state != Game.State.Explore)
			{
				return;
			}
			GUI.color = new Color(0f, 0f, 0f, 0.75f);
			GUI.DrawTexture(new Rect(0f, 0f, 1280f, 720f), this.white);
			GUI.color = Color.white;
			Rect panel = new Rect(240f, 60f, 800f, 580f);
			Box(panel);
			GUI.Label(new Rect(panel.x + 20f, panel.y + 12f, 200f, 34f), "Journal  (J)", this.bold);
			// Tabs sit in a row ending 16 px short of the panel's right edge; each x offset is the
			// previous width plus a 6 px gap.
			float tabX = panel.xMax - 600f;
			if (Game.Assisted && GUI.Button(new Rect(tabX, panel.y + 10f, 70f, 30f), "Guide", this.button))
			{
				this.journalPage = 3;
			}
			if (GUI.Button(new Rect(tabX + 76f, panel.y + 10f, 70f, 30f), "Story", this.button))
			{
				this.journalPage = 0;
			}
			if (GUI.Button(new Rect(tabX + 152f, panel.y + 10f, 100f, 30f), "Chronicle", this.button))
			{
				this.journalPage = 4;
			}
			if (GUI.Button(new Rect(tabX + 258f, panel.y + 10f, 130f, 30f), "Four Roads", this.button))
			{
				this.journalPage = 1;
			}
			if (GUI.Button(new Rect(tabX + 394f, panel.y + 10f, 190f, 30f), "Manual paragraphs", this.button))
			{
				this.journalPage = 2;
			}
			// Page 3 can stay selected after Assisted is switched off, so it falls back to Story
			// instead of drawing the guide.
			if (this.journalPage == 3 && !Game.Assisted)
			{
				this.journalPage = 0;
			}
			if (this.journalPage == 3)
			{
				this.DrawGuidePage(panel);
				return;
			}
			if (this.journalPage == 4)
			{
				this.DrawChroniclePage(panel);
				return;
			}
			if (this.journalPage == 1)
			{
				this.DrawMagicPage(panel);
				return;
			}
			if (this.journalPage == 2)
			{
				this.DrawManualPage(panel);
				return;
			}
			Rect view = new Rect(panel.x + 12f, panel.y + 54f, panel.width - 24f, panel.height - 66f);
			// Measure pass: with draw false StoryBody only adds up heights. The result sizes the
			// scroll content, and Mathf.Max keeps it at least as tall as the view.
			float height = this.StoryBody(new Rect(0f, 0f, view.width - 20f, 0f), false);
			this.storyScroll = GUI.BeginScrollView(view, this.storyScroll, new Rect(0f, 0f, view.width - 20f, Mathf.Max(height, view.height)));
			this.StoryBody(new Rect(0f, 0f, view.width - 20f, 0f), true);
			GUI.EndScrollView();
			if (Event.current.type == EventType.ScrollWheel && view.Contains(Event.current.mousePosition))
			{
				// Wheel scrolling is applied by hand at 24 px per delta unit and the event is
				// consumed, so nothing behind the panel also reacts to it.
				this.storyScroll.y = this.storyScroll.y + Event.current.delta.y * 24f;
				Event.current.Use();
			}
		}

		private float StoryBody(Rect v, bool draw)
		{
			int stage = this.StoryStage();
			int guideAt = this.GuideCurrent();
			GUIStyle howStyle = new GUIStyle(this.small)
			{
				wordWrap = true,
				fontSize = 14
			};
			GUIStyle loreStyle = new GUIStyle(this.small)
			{
				wordWrap = true,
				fontSize = 13
			};
			Color doneColor = new Color(0.55f, 0.8f, 0.5f);
			Color nowColor = new Color(1f, 0.9f, 0.5f);
			Color laterColor = new Color(0.7f, 0.7f, 0.75f);
			Color howColor = new Color(1f, 0.95f, 0.75f);
			float y = 4f;
			float width = v.width;
			int current = -1;
			// steps[i] pairs each guide step of milestone i with its done flag. Milestones with
			// their own steps count as done once StoryStage reaches 1, milestone 1 uses Guide[0]
			// and is done at stage 2, and the rest take Guide[g0..g1), clipped to Guide.Length.
			List<KeyValuePair<Game.GuideStep, bool>>[] steps = new List<KeyValuePair<Game.GuideStep, bool>>[Game.Milestones.Length];
			for (int i = 0; i < Game.Milestones.Length; i++)
			{
				Game.Milestone milestone = Game.Milestones[i];
				List<KeyValuePair<Game.GuideStep, bool>> list = new List<KeyValuePair<Game.GuideStep, bool>>();
				if (milestone.own != null)
				{
					foreach (Game.GuideStep step in milestone.own)
					{
						list.Add(new KeyValuePair<Game.GuideStep, bool>(step, stage >= 1));
					}
				}
				else if (i == 1)
				{
					list.Add(new KeyValuePair<Game.GuideStep, bool>(Game.Guide[0], stage >= 2));
				}
				else
				{
					for (int j = milestone.g0; j < milestone.g1; j++)
					{
						if (j < Game.Guide.Length)
						{
							// A guide step counts as done if it lies before the current guide
							// index, or is the current one and its done check already passes.
							list.Add(new KeyValuePair<Game.GuideStep, bool>(Game.Guide[j], j < guideAt || (j == guideAt && Game.Guide[j].done(this))));
						}
					}
				}
				steps[i] = list;
				// The current milestone is the first with an unfinished step. If every step is
				// done, the last milestone becomes current, though isCurrent stays false for it
				// because allDone is true.
				if (current < 0 && list.Exists((KeyValuePair<Game.GuideStep, bool> k) => !k.Value))
				{
					current = i;
				}
			}
			if (current < 0)
			{
				current = Game.Milestones.Length - 1;
			}
			for (int k = 0; k < Game.Milestones.Length; k++)
			{
				Game.Milestone stone = Game.Milestones[k];
				List<KeyValuePair<Game.GuideStep, bool>> stepList = steps[k];
				bool allDone = !stepList.Exists((KeyValuePair<Game.GuideStep, bool> s) => !s.Value);
				bool isCurrent = k == current && !allDone;
				int toggle = 0;
				this.storyToggle.TryGetValue(k, out toggle);
				// storyToggle holds a manual override per milestone: positive forces open,
				// negative forces closed, and a missing or zero entry follows isCurrent. Clicking
				// stores the opposite of the state shown.
				bool expanded = (toggle != 0) ? (toggle > 0) : isCurrent;
				Color rowColor = allDone ? doneColor : (isCurrent ? nowColor : laterColor);
				if (draw)
				{
					// The invisible full-width button makes the whole header row clickable; it
					// exists only in Assisted mode, the only mode where steps are listed.
					if (Game.Assisted && GUI.Button(new Rect(0f, y, width, 26f), GUIContent.none, GUIStyle.none))
					{
						this.storyToggle[k] = (expanded ? -1 : 1);
					}
					GUI.color = rowColor;
					if (Game.Assisted)
					{
						GUI.Label(new Rect(6f, y, 34f, 26f), expanded ? "[-]" : "[+]", this.small);
					}
					GUI.Label(new Rect(42f, y, 22f, 26f), allDone ? "x" : (isCurrent ? ">" : "-"), this.small);
					GUI.Label(new Rect(66f, y, width - 80f, 26f), stone.title, isCurrent ? this.bold : this.small);
					GUI.color = Color.white;
				}
				y += 26f;
				float loreHeight = loreStyle.CalcHeight(new GUIContent(stone.lore), width - 90f);
				if (draw)
				{
					GUI.color = rowColor;
					GUI.Label(new Rect(66f, y, width - 90f, loreHeight), stone.lore, loreStyle);
					GUI.color = Color.white;
				}
				y += loreHeight + 4f;
				if (Game.Assisted && expanded)
				{
					// Only the first unfinished step is marked as next and gets its how-to text,
					// with the optional lead text in front. FindIndex returns -1 when all are
					// done, so no step is marked.
					int firstOpen = stepList.FindIndex((KeyValuePair<Game.GuideStep, bool> s) => !s.Value);
					for (int l = 0; l < stepList.Count; l++)
					{
						Game.GuideStep step = stepList[l].Key;
						bool done = stepList[l].Value;
						bool isNext = l == firstOpen;
						if (draw)
						{
							GUI.color = (done ? doneColor : (isNext ? nowColor : laterColor));
							GUI.Label(new Rect(70f, y, 22f, 22f), done ? "x" : (isNext ? ">" : "-"), this.small);
							GUI.Label(new Rect(94f, y, width - 110f, 22f), step.title, isNext ? this.bold : this.small);
							GUI.color = Color.white;
						}
						y += 22f;
						if (isNext)
						{
							string howText = ((step.lead != null) ? step.lead(this) : "") + step.how;
							float howHeight = howStyle.CalcHeight(new GUIContent(howText), width - 130f);
							if (draw)
							{
								GUI.color = howColor;
								GUI.Label(new Rect(114f, y, width - 130f, howHeight), howText, howStyle);
								GUI.color = Color.white;
							}
							y += howHeight + 6f;
						}
					}
					y += 4f;
				}
				y += 8f;
			}
			List<string> lands = new List<string>();
			foreach (KeyValuePair<int, bool[,]> entry in this.exploredByMap)
			{
				lands.Add(Game.LandName(entry.Key));
			}
			string landsText = "Lands you have walked: " + string.Join(", ", lands) + ".";
			float landsHeight = loreStyle.CalcHeight(new GUIContent(landsText), width - 40f);
			if (draw)
			{
				GUI.Label(new Rect(14f, y, width - 40f, landsHeight), landsText, loreStyle);
			}
			y += landsHeight + 8f;
			List<KeyValuePair<int, string>> recent = new List<KeyValuePair<int, string>>();
			foreach (Game.Chron chron in Game.Chronicle)
			{
				int chronStage = this.QuestStage("j:" + chron.id);
				if (chronStage > 0)
				{
					recent.Add(new KeyValuePair<int, string>(chronStage, chron.text));
				}
			}
			// Chronicle entries are ordered by their stored quest-stage value, and the loop below
			// shows only the last three, from index Count-3 (clamped to 0).
			recent.Sort((KeyValuePair<int, string> x1, KeyValuePair<int, string> x2) => x1.Key.CompareTo(x2.Key));
			if (recent.Count > 0)
			{
				if (draw)
				{
					GUI.Label(new Rect(14f, y, width - 40f, 20f), "Lately (full story: Chronicle):", this.small);
				}
				y += 22f;
				for (int m = Mathf.Max(0, recent.Count - 3); m < recent.Count; m++)
				{
					float lineHeight = loreStyle.CalcHeight(new GUIContent(recent[m].Value), width - 70f);
					if (draw)
					{
						GUI.Label(new Rect(30f, y, width - 70f, lineHeight), "- " + recent[m].Value, loreStyle);
					}
					y += lineHeight + 2f;
				}
				y += 6f;
			}
			List<Game.Beat> beats = this.BeatsLearned();
			if (beats.Count > 0)
			{
				if (draw)
				{
					GUI.Label(new Rect(14f, y, width - 40f, 24f), "What you have learned (click one to read it again):", this.small);
				}
				y += 28f;
				float x = 14f;
				foreach (Game.Beat beat in beats)
				{
					// Button width is estimated from the title at 8.5 px per character plus 24, so
					// a 10-character title gets 109 px; a button that would cross width-24 starts
					// a new 32 px row.
					float buttonWidth = 24f + (float)beat.title.Length * 8.5f;
					if (x + buttonWidth > width - 24f)
					{
						x = 14f;
						y += 32f;
					}
					if (draw && GUI.Button(new Rect(x, y, buttonWidth, 28f), beat.title, this.button))
					{
						this.ReplayBeat(beat);
						// Replaying a beat ends the loop, so the rest of the buttons are not drawn
						// this frame.
						break;
					}
					x += buttonWidth + 8f;
				}
				y += 36f;
			}
			return y + 8f;
		}

		private static string MagicUseLabel(Item it)
		{
			string title = it.Title;
			if (title.StartsWith("Healing Pot") || title == "Elixir")
			{
				return "Drink";
			}
			if (title == "Lantern")
			{
				return "Light";
			}
			return null;
		}

		private void UseMagicItem(Hero h, Item it)
		{
			string title = it.Title;
			if (it.Empty)
			{
				this.SheetSay("The " + title + " has no charges left.");
				return;
			}
			if (title.StartsWith("Healing Pot") || title == "Elixir")
			{
				Hero target = null;
				foreach (Hero member in this.party)
				{
					// Picks the living member who is hurt or stunned and has the lowest health
					// percentage, using integer percent. At 30/60 (50) and 20/50 (40) the second
					// is chosen. Ties keep the earlier member.
					if (member.Alive && (member.health < member.maxHealth || member.stun < member.maxStun) && (target == null || member.health * 100 / member.maxHealth < target.health * 100 / target.maxHealth))
					{
						target = member;
					}
				}
				if (target == null)
				{
					this.SheetSay("No one needs it.");
					return;
				}
				if (title == "Elixir")
				{
					target.health = target.maxHealth;
					target.stun = target.maxStun;
					this.SheetSay(target.name + " drinks the Elixir and is fully restored.");
				}
				else
				{
					// Random.Range with ints excludes the upper bound, so a potion heals 12 to 24.
					target.Heal(UnityEngine.Random.Range(12, 25));
					this.SheetSay(target.name + " drinks the potion and feels better.");
				}
				Sfx.Play("heal", 0.8f, 1f);
				// Potions and the Elixir are used up outright instead of spending a charge, and
				// the weapon slot is cleared too when it held the same item.
				h.items.Remove(it);
				if (h.weapon == it)
				{
					h.weapon = null;
					return;
				}
			}
			else if (title == "Lantern")
			{
				// The lantern spends one charge per use and sets the light boost for 800 steps;
				// using it again resets the steps to 800 and does not add to them.
				this.lightBonus = 5f;
				this.lightSteps = 800;
				Sfx.Play("buff", 0.7f, 1f);
				it.charges--;
				this.SheetSay("The lantern flares up and lights the way for a long while (" + it.charges.ToString() + " of " + it.maxCharges.ToString() + " uses left).");
			}
		}

		private bool RechargeOne(Hero caster, int cost)
		{
			Item best = null;
			Hero owner = null;
			float lowest = 1f;
			foreach (Hero member in this.party)
			{
				foreach (Item item in member.items)
				{
					if (item.Chargeable && item.charges < item.maxCharges)
					{
						float ratio = (float)item.charges / (float)item.maxCharges;
						if (ratio < lowest)
						{
							lowest = ratio;
							best = item;
							owner = member;
						}
					}
				}
			}
			if (best == null)
			{
				return false;
			}
			caster.power -= cost;
			best.charges = best.maxCharges;
			Sfx.Play("buff", 0.7f, 1f);
			this.SheetSay(string.Concat(new string[]
			{
				caster.name,
				" casts Charger: ",
				owner.name,
				"'s ",
				best.Title,
				" holds ",
				best.maxCharges.ToString(),
				" charges again."
			}));
			return true;
		}

		private int BestMagic(Skill s)
		{
			int best = 0;
			foreach (Hero hero in this.party)
			{
				if (hero.SkillLv(s) > best)
				{
					best = hero.SkillLv(s);
				}
			}
			return best;
		}

		private bool RoadKnown(Game.MagicRoad r)
		{
			// A road counts as known once its map has an explored grid, meaning the party has been
			// there.
			return this.exploredByMap.ContainsKey(r.map);
		}

		private void DrawMagicPage(Rect r)
		{
			GUI.Label(new Rect(r.x + 24f, r.y + 52f, r.width - 48f, 50f), "Four schools of magic are taught in Dilmun. Low Magic comes first; the rest need it. A road stays a rumour until you have walked the land it leads to.", this.small);
			float y = r.y + 108f;
			foreach (Game.MagicRoad road in Game.MagicRoads)
			{
				int level = this.BestMagic(road.school);
				bool known = this.RoadKnown(road);
				// Green when someone already has the school, yellow when its land is explored,
				// grey otherwise. Each road block takes 114 px of height.
				GUI.color = ((level > 0) ? new Color(0.55f, 0.8f, 0.5f) : (known ? new Color(1f, 0.9f, 0.5f) : new Color(0.75f, 0.75f, 0.8f)));
				GUI.Label(new Rect(r.x + 24f, y, 300f, 26f), road.name + ((level > 0) ? ("   (your best: level " + level.ToString() + ")") : (known ? "   (a teacher is known)" : "   (a rumour)")), this.bold);
				GUI.color = Color.white;
				GUI.Label(new Rect(r.x + 24f, y + 26f, r.width - 48f, 40f), road.lore, this.small);
				GUI.Label(new Rect(r.x + 24f, y + 66f, r.width - 48f, 40f), known ? road.found : road.rumour, this.small);
				y += 114f;
			}
		}

		internal void NoteParagraph(int n)
		{
			// parasRead is locked wherever it is read or written, so other threads may call
			// NoteParagraph. The number is also picked so the manual page opens on it.
			lock (this.parasRead)
			{
				this.parasRead.Add(n);
				this.paraPicked = n;
			}
		}

		private int[] ParasToSave()
		{
			lock (this.parasRead)
			{
				// Returns a snapshot made under the lock, so callers such as DrawManualPage can
				// iterate without holding it.
				int[] copy = new int[this.parasRead.Count];
				this.parasRead.CopyTo(copy);
				return copy;
			}
		}

		private void ParasFromSave(int[] list)
		{
			lock (this.parasRead)
			{
				this.parasRead.Clear();
				// Resetting the pick to 0 makes the manual page fall back to the last loaded
				// paragraph.
				this.paraPicked = 0;
				if (list != null)
				{
					foreach (int item in list)
					{
						this.parasRead.Add(item);
					}
				}
			}
		}

		private void DrawManualPage(Rect r)
		{
			int[] numbers = this.ParasToSave();
			GUI.Label(new Rect(r.x + 24f, r.y + 52f, r.width - 48f, 26f), "Manual paragraphs you have been told to read (click a number to read it again).", this.small);
			if (numbers.Length == 0)
			{
				GUI.Label(new Rect(r.x + 24f, r.y + 90f, r.width - 48f, 30f), "None yet.", this.small);
				return;
			}
			float x = r.x + 24f;
			float y = r.y + 84f;
			foreach (int para in numbers)
			{
				// Buttons are 50 px wide on a 54 px stride and wrap to a new 32 px row at the
				// panel's inner right edge.
				if (x + 54f > r.xMax - 24f)
				{
					x = r.x + 24f;
					y += 32f;
				}
				if (para == this.paraPicked)
				{
					GUI.color = new Color(1f, 0.9f, 0.5f);
				}
				if (GUI.Button(new Rect(x, y, 50f, 28f), para.ToString(), this.button))
				{
					this.paraPicked = para;
				}
				GUI.color = Color.white;
				x += 54f;
			}
			if (this.paraPicked == 0)
			{
				// With nothing picked, the last number in the snapshot is shown.
				this.paraPicked = numbers[numbers.Length - 1];
			}
			string text = this.ParagraphText(this.paraPicked) ?? "";
			// The text area begins 44 px below the last button row and runs to 20 px above the
			// panel bottom, so a long list of numbers shrinks it.
			Rect textRect = new Rect(r.x + 24f, y + 44f, r.width - 48f, r.yMax - (y + 44f) - 20f);
			GUI.Label(new Rect(textRect.x, textRect.y - 24f, textRect.width, 24f), "Paragraph " + this.paraPicked.ToString(), this.bold);
			GUI.Label(textRect, text, this.small);
		}

		private void SetPaused(bool paused)
		{
			this.paused = paused;
			this.optionsOpen = false;
			this.confirmQuit = false;
			// A timeScale of 0 freezes time-scaled updates while paused; the realtime clock keeps
			// running.
			Time.timeScale = (paused ? 0f : 1f);
		}

		private void HandleEscape()
		{
			if (!Input.GetKeyDown(KeyCode.Escape))
			{
				return;
			}
			if (this.filmOn && !this.paused)
			{
				// While a cutscene runs unpaused, Escape skips all of it and does nothing else.
				this.filmSkipAll = true;
				return;
			}
			if (this.pitOn)
			{
				return;
			}
			if (!this.paused && this.autoFight)
			{
				this.autoFight = false;
				this.Say("Quick fight stopped.");
				return;
			}
			if (this.slotsOpen)
			{
				this.slotsOpen = false;
				return;
			}
			// Escape is ignored while a script runs unpaused, so it cannot open the pause menu
			// mid-script.
			if (!this.paused && this.state == Game.State.Script)
			{
				return;
			}
			if (!this.paused && this.pendingTransfer != null)
			{
				this.pendingTransfer = null;
				return;
			}
			if (this.paused)
			{
				if (this.confirmQuit)
				{
					this.confirmQuit = false;
					return;
				}
				if (this.optionsOpen)
				{
					this.CloseOptions();
					return;
				}
				this.SetPaused(false);
				return;
			}
			else
			{
				if (this.state == Game.State.Combat && this.spellMenu)
				{
					this.spellMenu = false;
					return;
				}
				if (this.state == Game.State.Combat && this.pending != Game.Pending.None)
				{
					this.pending = Game.Pending.None;
					return;
				}
				if (this.sheetOpen)
				{
					this.sheetOpen = false;
					return;
				}
				if (this.journalOpen)
				{
					this.journalOpen = false;
					return;
				}
				if (this.chartOpen)
				{
					this.chartOpen = false;
					return;
				}
				if (this.placesOpen)
				{
					this.placesOpen = false;
					return;
				}
				if (this.helpOpen)
				{
					this.helpOpen = false;
					return;
				}
				if (this.questDlg != null)
				{
					this.questDlg = null;
					return;
				}
				this.SetPaused(true);
				return;
			}
		}

		private void OpenManual()
		{
			List<string> candidates = new List<string>();
			string saved = PlayerPrefs.GetString("manualPath", "");
			if (saved.Length > 0)
			{
				candidates.Add(saved);
			}
			// Candidates are tried in order: the remembered path, next to the game data folder,
			// one level further up, then fixed install folders on each fixed drive.
			candidates.Add(Path.Combine(Application.dataPath, "../Manual.pdf"));
			candidates.Add(Path.Combine(Application.dataPath, "../../Manual.pdf"));
			try
			{
				foreach (DriveInfo drive in DriveInfo.GetDrives())
				{
					if (drive.DriveType == DriveType.Fixed)
					{
						candidates.Add(drive.Name + "Program Files (x86)\\GOG Galaxy\\Games\\Dragon Wars\\Manual.pdf");
						candidates.Add(drive.Name + "GOG Games\\Dragon Wars\\Manual.pdf");
						candidates.Add(drive.Name + "Program Files (x86)\\GOG.com\\Dragon Wars\\Manual.pdf");
					}
				}
			}
			catch (Exception)
			{
			}
			foreach (string path in candidates)
			{
				if (File.Exists(path))
				{
					// The first path that exists is remembered so later calls find it first, then
					// opened as a file URI built from the absolute path.
					PlayerPrefs.SetString("manualPath", path);
					Application.OpenURL(new Uri(Path.GetFullPath(path)).AbsoluteUri);
					return;
				}
			}
			this.manualNote = "Manual.pdf not found. Put a copy next to the game, or read paragraphs by clicking them in the story text.";
			// Uses real time so the note expires even while paused at timeScale 0.
			this.manualNoteUntil = Time.realtimeSinceStartup + 8f;
		}

		private static void QuitGame()
		{
			// timeScale is global, so it is restored before quitting and on destroy to keep a
			// paused value from lingering.
			Time.timeScale = 1f;
			Application.Quit();
		}

		private void OnDestroy()
		{
			Time.timeScale = 1f;
		}
	}
}
