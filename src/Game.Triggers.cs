using System.Collections.Generic;
using DragonWars.Vm;
using UnityEngine;

namespace DragonWars {

    public partial class Game : MonoBehaviour {

        System.Collections.IEnumerator TunnelEstablish() {
            arenaSkip = false;   // a skip belongs to one event, not the next
            cineRotInit = false;
            cineRoll = 0;
            cineShake = 0;
            cineHovering = false;
            cineLookOverride = false;
            cineBody = null;
            cineFov = 62f;
            arenaBars = 0;
            cineEnding = false;
            hallHoldPos = new Vector3(0f, 3.2f, 4f);
            hallHoldLook = new Vector3(0f, 0.2f, 12.2f);
            cineCamPos = new Vector3(0f, 1.65f, -7f);
            cineCamLook = new Vector3(0f, 1.8f, 20f);
            // The rotation is set before cineRotInit is set true, so nothing reads cineRot before
            // it has a value.
            cam.transform.position = pitOrigin + cineCamPos;
            cam.transform.rotation = Quaternion.LookRotation(cineCamLook - cineCamPos);
            cineRot = cam.transform.rotation;
            cineRotInit = true;
            cineFovNow = 62f;
            targetPos = pitOrigin + cineCamPos;

            // Each hero of the formation walks in from behind to their place
            // while the camera moves in to watch them go.
            var marchers = new List<(Transform, Vector3, Vector3, float)>();
            foreach (var (who, art, x, z, face) in TunnelFormation) {
                if (!hallCast.TryGetValue(who, out var go) || go == null) {
                    continue;
                }
                bool lead = who == "Myrilla";    // Myrilla starts nearer and a beat later
                // The lead starts 15 units out along z and the rest start 22 units out, so all of
                // them reach their places together at the end of the march.
                Vector3 end = new Vector3(x, 0f, z), start = end + new Vector3(0f, 0, lead ? 15f : 22f);
                go.transform.localPosition = start;
                go.SetActive(true);
                marchers.Add((go.transform, start, end, lead ? 0.8f : 0f));
            }
            // The march clock starts after this pause.
            yield return new WaitForSecondsRealtime(0.4f);
            const float march = 6.2f;
            float t0 = Time.unscaledTime;
            bool stepSfx = false;
            yield return CineFor(7.2f, u => {
                float k = Ease(u);
                cineCamPos = Vector3.Lerp(new Vector3(0f, 1.65f, -7f), new Vector3(0f, 1.7f, 1.2f), k);
                cineCamLook = Vector3.Lerp(new Vector3(0f, 1.8f, 20f), new Vector3(0f, 1.6f, 16f), k);
                float e = Time.unscaledTime - t0;
                foreach (var m in marchers) {
                    // A marcher with a delay stays at its start until e passes the delay. The
                    // delayed one arrives at 0.8 + 6.2 = 7.0 s, inside the 7.2 s shot.
                    float p = Mathf.Clamp01((e - m.Item4) / march);
                    // The curve still runs from 0 at p = 0 to 1 at p = 1, and gives 0.5 at p =
                    // 0.5. Its slope at the start is 0.65 rather than 1, so the first beat is
                    // slower.
                    float eased = p * p * (3f - 2f * p) * 0.35f + p * 0.65f;   // a slow first beat, then a walking pace
                    var pos = Vector3.Lerp(m.Item2, m.Item3, eased);
                    // The lift stops once a hero arrives, so they stand on the floor.
                    pos.y = p < 1f
                        ? Mathf.Abs(Mathf.Sin(e * 7f + m.Item2.x * 3f)) * 0.04f   // the feet lift with each step
                        : 0f;
                    if (m.Item1 != null) {
                        m.Item1.localPosition = pos;
                    }
                }
                if (!stepSfx && e > 1.2f) {    // the grounding of boots
                    stepSfx = true;
                    Sfx.Play("armorhit", 0.22f, 0.5f);
                }
            });
            // If the timed shot ended before some p reached 1, this puts those heroes at their
            // exact ends.
            foreach (var m in marchers) {    // every hero ends at their place
                if (m.Item1 != null) {
                    m.Item1.localPosition = m.Item3;
                }
            }
            // A skip made during the march also drops the pull back to the hold view.
            if (!arenaSkip) {
                yield return CineFor(2.6f, u => {
                    float k = Ease(u);
                    cineCamPos = Vector3.Lerp(new Vector3(0f, 1.7f, 1.2f), hallHoldPos, k);
                    cineCamLook = Vector3.Lerp(new Vector3(0f, 1.6f, 16f), hallHoldLook, k);
                    cineFov = Mathf.Lerp(62f, 64f, k);
                });
            }
            cineEnding = true;
            arenaSkip = false;
            targetPos = pitOrigin + new Vector3(0f, 1.65f, 8f);
            hallCine = false;
            hallHold = true;
            StartCoroutine(HallHoldLoop());
        }

        // Use an inventory item while exploring. Nothing moves; the script
        // says what the use did, or nothing happens.
        bool CanUseHere {
            // A cell byte of 0 means there is no script spot here.
            get { return ScriptsOn && !ScriptRunning && state == State.Explore && map != null && map.Byte2(gx, gy) != 0; }
        }

        void UseItemHere(int heroIndex, int slot) {
            // The bounds checks keep the log line from throwing on a bad hero or slot index.
            Debug.Log("[Use] hero " + heroIndex + " slot " + slot + " (" + (heroIndex >= 0 && heroIndex < party.Length && slot >= 0 && slot < party[heroIndex].items.Count ? party[heroIndex].items[slot].name : "?") + ") on map " + (map != null ? map.id : -1) + " cell " + gx + "," + gy + " canUseHere " + CanUseHere);
            if (!CanUseHere) {
                Say("There is nothing here to use it on.");
                return;
            }
            // The shrine sword is handled before any VM state is touched. When it takes the use,
            // nothing else runs.
            if (ShrineSwordUse(heroIndex, slot)) {
                return;
            }
            sheetOpen = false;
            SyncToVm(gx, gy, dir);
            vm.R[6] = (byte)heroIndex;
            vm.R[7] = (byte)slot;
            // Item use sends action 0 with byte 136 at 255. The skill, attribute and spell paths
            // send an action id with byte 136 at 0.
            vm.R[133] = 0;
            vm.R[136] = 255;
            scriptStepDir = dir;
            scriptPlace = null;
            // This is captured before the triggers run, so it holds the value from before the
            // script.
            scriptArmedBefore = vm.R[62];
            // The Dragon Gem used on the final battle map's cells 36/37 marks
            // lansk healed (unless flag 137 is set) and sets bit 64 of byte 170.
            if (map.id == FinalBattleMapId &&
                (map.Byte2(gx, gy) == 36 || map.Byte2(gx, gy) == 37) &&
                (party[heroIndex].items[slot].name ?? "").StartsWith("Dragon Gem")) {
                if (QuestStage("lanskhealed") == 0 && !Fl(137)) {
                    questStage["lanskhealed"] = 1;
                }
                vm.R[170] = (byte)(vm.R[170] | 64);
            }
            // A due feed resumes the Nergal hall, or opens it.
            bool feedDue = NergalFeedDue(heroIndex, slot);
            bool hallIsNergal = hallOn && hallKind == 4;
            if (feedDue) {
                if (hallIsNergal) {
                    NergalResume();
                } else {
                    HallBegin(true, 4);
                }
            }
            // The silver knife on the final map runs the Irkalla script.
            irkallaScript = map != null && map.id == FinalMapId && heroIndex >= 0 &&
                heroIndex < party.Length && slot >= 0 && slot < party[heroIndex].items.Count &&
                party[heroIndex].items[slot].name != null && party[heroIndex].items[slot].name.StartsWith("Silver K");
            StartScript(() => vm.RunTriggers());
            Debug.Log("[Use] script " + (ScriptRunning ? "waiting on the player" : "finished") + ", state " + state + ", spoke " + scriptHost.Spoke +
                ", irkallaScript " + irkallaScript + ", flag 106 " + QuestBit(vm.R, 106));
            // "Nothing happens" is said only if the script left the state alone, is not waiting,
            // and said nothing.
            if (state == State.Explore && !ScriptRunning && !scriptHost.Spoke) {
                if (feedDue && !hallIsNergal) {
                    LeaveArena();
                }
                Say("Nothing happens.");
            }
        }

        // A skill is a trigger action too: the skill index plus 128, or -1
        // outside the skill range.
        static int SkillActionId(Skill s) {
            int v = (int)s;
            // Skill 32 maps to action 160. Anything below 32 or above 50 has no action.
            return (v < 32 || v > 50) ? -1 : v + 128;
        }

        // An attribute trigger (action 140 + attr*2) with the attribute's
        // score; without a script answer it tells you it is useless here.
        void UseAttrHere(Hero h, int attr) {
            string[] names = { "Strength", "Dexterity", "Intelligence", "Spirit" };
            if (attr < 0 || attr > 3 || !ScriptsOn || ScriptRunning || state != State.Explore || map == null) {
                Say("That has no use here.");
                return;
            }
            int score = attr == 0 ? h.str : attr == 1 ? h.dex : attr == 2 ? h.intel : h.spr;
            sheetOpen = false;
            SyncToVm(gx, gy, dir);
            vm.R[6] = (byte)System.Array.IndexOf(party, h);
            vm.R[7] = 0;
            // Strength, Dexterity, Intelligence and Spirit map to actions 140, 142, 144 and 146.
            vm.R[133] = (byte)(140 + attr * 2);
            vm.R[136] = 0;                          // pick-up: the check fires on a tile that marks it
            // The clamp keeps the score within one byte.
            vm.R[134] = (byte)Mathf.Clamp(score, 0, 255);   // SLOT_PICKUP_TRUE: the wait's 0-255 score
            vm.R[38] = 1;                           // SLOT_PICKUP_LOCK: the check passes
            scriptStepDir = dir;
            scriptPlace = null;
            scriptArmedBefore = vm.R[62];
            StartScript(() => vm.RunTriggers());
            if (state == State.Explore && !ScriptRunning && !scriptHost.Spoke) {
                Say(h.name + " tries " + names[attr] + " here, but there is nothing for it to work on.");
            }
        }

        void UseSkillHere(Hero h, Skill s) {
            int actionId = SkillActionId(s);
            if (actionId < 0 || !ScriptsOn || ScriptRunning || state != State.Explore || map == null) {
                Say("That skill has no use here.");
                return;
            }
            sheetOpen = false;
            SyncToVm(gx, gy, dir);
            vm.R[6] = (byte)System.Array.IndexOf(party, h);
            vm.R[7] = 0;
            vm.R[133] = (byte)actionId;
            vm.R[136] = 0;               // SLOT_LOOK_OUT: pick-up mode, a checked trigger can fire
            // The chance is 45% at level 0 and rises 15% per level. Level 3 gives 90%, and level 4
            // or more is capped at 95%.
            bool pass = Random.value < Mathf.Min(0.95f, 0.45f + 0.15f * h.SkillLv(s));
            vm.R[38] = (byte)(pass ? 1 : 0);  // SLOT_PICKUP_LOCK: the wait's skill roll
            scriptStepDir = dir;
            scriptPlace = null;
            scriptArmedBefore = vm.R[62];
            StartScript(() => vm.RunTriggers());
            if (state == State.Explore && !ScriptRunning && !scriptHost.Spoke) {
                Say(pass ? h.name + " tries " + Rules.SkillName(s) + " here, but it has no effect." : h.name + " tries " + Rules.SkillName(s) + " here, without luck. Try again.");
            }
        }

        // The Golden Charnel: bit 4 of byte 154, or standing on row 3 west
        // of column 2, clears the west wall of (2,3).
        void DynamicWalls() {
            if (map == null || map.id != 85 || vm == null || !ScriptsOn) {
                return;
            }
            bool field = (vm.R[154] & 4) != 0;
            // The same as gx <= 1.
            bool opened = gy == 3 && !(gx > 1);
            if (!(field || opened) || map.WestWall(2, 3) == 0) {
                return;
            }
            // Cells are three bytes each, stored row by row. On a map 16 wide, cell (2,3) starts
            // at (3*16 + 2) * 3 = 150.
            int c = (3 * map.width + 2) * 3;
            map.cells[c] = (byte)(map.cells[c] & 0xF0);   // solid nibble off, cave byte kept
            RebuildDungeon();
        }

        // Spoken spell on the board: the script runs first and holds every
        // verdict; the pending spell is kept for after the script.
        bool TrySpellTrigger(Hero h, SpellDef sp, int cost) {
            if (!ScriptsOn || ScriptRunning || state != State.Explore || map == null ||
                !spellActionIds.TryGetValue(sp.name.ToLowerInvariant(), out int action) ||
                !MapHasSpellTrigger(action)) {
                return false;
            }
            // The mud spill: the cast turns the party to face north first.
            if (map.id == 78 && gx == 5 && gy == 4 && action == 33 && dir != 1) {
                dir = 1;
                targetYaw = yaw = 90f;
                cam.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                RebuildMinimap();
                Say(h.name + " turns to face the flow of mud.");
            }
            sheetOpen = false;
            SyncToVm(gx, gy, dir);
            vm.R[6] = (byte)System.Array.IndexOf(party, h);
            vm.R[7] = 0;
            vm.R[133] = (byte)action;
            vm.R[136] = 0;        // SLOT_LOOK_OUT: pick-up mode so checked triggers fire
            scriptStepDir = dir;
            scriptPlace = null;
            scriptArmedBefore = vm.R[62];
            // The spell is only stored here and its cost is not paid. The code after the script
            // decides what happens to it.
            pendingSpellHero = h;
            pendingSpellCost = cost;
            pendingSpell = sp;
            StartScript(() => vm.RunTriggers());
            // True means the script has taken the cast.
            return true;
        }

        bool MapHasSpellTrigger(int id) {
            var mem = vm.Mem(map.id);
            int off = vm.SlotOffset(map.id, 1);
            if (mem == null || off < 0) {
                return false;
            }
            for (int guard = 0; off < mem.Length && guard < 256; guard++) {
                int entryId = mem[off];
                if (entryId == 255) {
                    break;
                }
                // An entry with id 0x80 is four bytes long and every other entry is three. Id 255
                // ends the list, and the guard stops the scan after 256 entries even if no end
                // mark is found.
                off += entryId == 0x80 ? 4 : 3;
                if (entryId == id) {
                    return true;
                }
            }
            return false;
        }

        // Reveal seconds for a line of text: ~16 characters a second.
        static float ReadSecs(string text, float min = 4f, float max = 26f) {
            // 40 characters gives 2.5 + 2.5 = 5 s. Null or empty text gives 2.5, which is raised
            // to 4. 400 characters gives 27.5, which is cut to 26.
            return Mathf.Clamp(2.5f + (text == null ? 0 : text.Length) / 16f, min, max);
        }

        // Chapter marks for the watch logs: the video's marks, and elapsed
        // times on a paced playthrough.
        void ChapterMark(string title) {
            VideoRecorder.Mark(title);
            if (pacedLog != null) {
                System.IO.File.AppendAllText(pacedLog,
                    (Time.realtimeSinceStartup - pacedT0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) +
                    "\t" + title + System.Environment.NewLine);
            }
        }

        // The paced watcher: a state line every 20 seconds, so a long
        // playthrough leaves a trail a watcher can check.
        System.Collections.IEnumerator PacedWatch() {
            while (true) {
                yield return new WaitForSecondsRealtime(20f);
                // When videoRun is false the loop ends.
                if (!videoRun) {
                    yield break;
                }
                Debug.Log("[Paced] t=" + (Time.realtimeSinceStartup - pacedT0).ToString("0") +
                    " state=" + state + " map=" + (map != null ? map.id : -1) +
                    " hall=" + hallOn + "/" + hallKind + " arena=" + arenaOn + " cine=" + arenaCine +
                    " film=" + filmOn + " beat=" + beatOpenFlag +
                    " dlg=" + (questDlg != null) + " script=" + (scriptHost != null ? scriptHost.Pending.ToString() : "-") +
                    " pit=" + pitOn +
                    " credits=" + creditsOpen + " foes=" + foes.Count);
            }
        }

        // Video proof run: -video PATH [-ffmpeg BIN] records the game window
        // and marks the intro; -paced alone starts the paced chapter log.
        void VideoStart() {
            // This runs before the arguments are read. With neither -video nor -paced, videoRun
            // stays false and the watcher exits at its first tick.
            StartCoroutine(PacedWatch());
            var cli = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(cli, "-video");
            if (i < 0) {
                if (System.Array.IndexOf(cli, "-paced") >= 0) {
                    videoRun = true;
                    pacedT0 = Time.realtimeSinceStartup;
                    pacedLog = "E:/Unity/DragonWars/Video/paced_chapters.txt";
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(pacedLog));
                    // This overwrites any earlier log, so each paced run starts fresh with its
                    // intro mark.
                    System.IO.File.WriteAllText(pacedLog, "0.0\tIntro" + System.Environment.NewLine);
                }
                return;
            }
            videoRun = true;
            // The next argument counts as the path only if it does not look like another flag.
            string path = i + 1 < cli.Length && !cli[i + 1].StartsWith("-") ? cli[i + 1]
                : "E:/Unity/DragonWars/Video/dragonwars_epics.mp4";
            int f = System.Array.IndexOf(cli, "-ffmpeg");
            // If -ffmpeg is the last argument, no binary is passed.
            string bin = f >= 0 && f + 1 < cli.Length ? cli[f + 1] : null;
            VideoRecorder.Begin(path, bin);
            VideoRecorder.Mark("Intro");
        }

        // A live save swap for watch runs: the warp file holds
        // "<map> <gx> <gy> <dir>" plus optional words and is consumed once.
        // Self-test runs never warp.
        SaveData WarpFromFile(SaveData s) {
            try {
                if (selfTestRun || s == null || s.heroes == null || !System.IO.File.Exists(WarpFile)) {
                    return s;
                }
                var parts = System.IO.File.ReadAllText(WarpFile).Split(new[] {' ', '\n', '\r', '\t', ','},
                    System.StringSplitOptions.RemoveEmptyEntries);
                // The file is deleted before it is parsed, so a malformed file is still used up on
                // the first load.
                System.IO.File.Delete(WarpFile);
                int m, gx, gy, d;
                // With fewer than four numbers the save is returned unchanged.
                if (parts.Length >= 4 && int.TryParse(parts[0], out m) && int.TryParse(parts[1], out gx) &&
                    int.TryParse(parts[2], out gy) && int.TryParse(parts[3], out d)) {
                    s.map = m;
                    s.gx = gx;
                    s.gy = gy;
                    s.dir = d;
                    // Extra words: "nergalfresh", "reel", "film:NAME", "queenfresh",
                    // "gem" and "mushrooms".
                    for (int i = 4; i < parts.Length; i++) {
                        string w = parts[i].ToLowerInvariant();
                        if (w == "nergalfresh") warpClearNergal = true;
                        // Words are lowercased first, so a film name arrives in lowercase. "reel"
                        // alone gives an empty name.
                        if (w == "reel") warpReel = "";
                        if (w.StartsWith("film:")) warpReel = w.Substring(5);
                        if (w == "queenfresh") {
                            warpClearQueen = true;
                            foreach (var hero in s.heroes) {   // no hero keeps a Dragon Gem
                                if (hero.items != null) {
                                    hero.items = System.Array.FindAll(hero.items, it => it == null || it.name == null ||
                                        !it.name.StartsWith("Dragon Gem"));
                                }
                            }
                        }
                        if (w == "gem" && s.heroes.Length > 0) {
                            warpGem = true;
                            string gem = ChainTemplate("Dragon Gem");
                            if (gem != null) {
                                var bag = new System.Collections.Generic.List<Item>(s.heroes[0].items ?? new Item[0]);
                                // Any copy already held is removed first, so hero 0 ends with
                                // exactly one.
                                bag.RemoveAll(it => it != null && it.name == gem);
                                bag.Add(new Item { name = gem });
                                s.heroes[0].items = bag.ToArray();
                            }
                        }
                        if (w == "mushrooms" && s.heroes.Length > 0) {
                            string mush = ChainTemplate("Mushroom");
                            if (mush != null) {
                                var bag = new System.Collections.Generic.List<Item>(s.heroes[0].items ?? new Item[0]);
                                bag.RemoveAll(it => it != null && it.name == mush);
                                bag.Add(new Item { name = mush });
                                s.heroes[0].items = bag.ToArray();
                            }
                        }
                    }
                    Debug.Log("[Warp] to map " + m + " at " + gx + "," + gy + " facing " + d);
                }
            } catch (System.Exception e) {
                Debug.LogWarning("Warp failed: " + e.Message);
            }
            return s;
        }

        // The warp words act on the restored VM block after a load.
        void WarpAfterVm() {
            // Each flag is cleared as it is used, so a warp word acts on one load only.
            if (warpGem) {
                warpGem = false;
                vm.R[170] = (byte)(vm.R[170] | 64);
                vm.R[186] = (byte)(vm.R[186] & 127);
            }
            if (warpClearQueen) {
                warpClearQueen = false;
                // This clears the two low bits.
                vm.R[185] = (byte)(vm.R[185] & ~3);
                vm.R[170] = (byte)(vm.R[170] & ~64);
                vm.R[186] = 0;
                vm.R[187] = 0;
            }
            if (!warpClearNergal) return;
            warpClearNergal = false;
            foreach (int bit in new[] { 10, 11, 106 }) {
                // Bits are numbered from the high bit of byte 153. Bit 10 is byte 154, mask 0x80
                // >> 2 = 0x20. Bit 106 is byte 166, also mask 0x20.
                vm.R[153 + bit / 8] &= (byte)(255 ^ (0x80 >> (bit & 7)));
            }
        }
    }
}
