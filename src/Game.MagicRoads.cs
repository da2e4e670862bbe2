/*
 * Runs the four magic-school quests and a set of staged scenes. Each quest giver's dialog reads a
 * stage from questStage: 0 offered, 1 accepted, 2 fight won, 3 taught. Sun, High and Druid givers
 * refuse before stage 2 unless a living member already knows Low Magic, which only Marrow grants.
 * Accepting sets stage 1 and queues a fight whose questFightNext step sets stage 2. Teaching may
 * first play a film that is handed the direct teach method as its continuation, then sets stage 3
 * and autosaves. The Reel methods reset engine state, load a map, pose the party, start a scene
 * and log snapshots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DragonWars.Vm;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Clears any pending walk path, walk target and resume target before any dialog opens.
        /// Then it dispatches by quest id, and an id matching none of the four opens nothing.
        /// </summary>
        private void OpenQuest(string id)
        {
            walkDirs.Clear();
            walkTarget = null;
            resumeTarget = null;
            if (id == "marrow") { OpenMarrow(); return; }
            if (id == "berengaria") { OpenBerengaria(); return; }
            if (id == "hollin") { OpenHollin(); return; }
            if (id == "utnapishtim") { OpenUtnapishtim(); return; }
        }

        /// <summary>
        /// Builds one Item whose name and scroll are both the spell name. The scroll goes to the
        /// first living party member, in party order, who has Low Magic and fewer than PackSize
        /// items.
        /// </summary>
        private void GiveScroll(string name)
        {
            var it = new Item { name = name, scroll = name };
            foreach (var h in party)
                if (h.Alive && h.SkillLv(Skill.LowMagic) > 0 && h.items.Count < PackSize)
                {
                    h.items.Add(it);
                    Say(h.name + " gets " + name + ".");
                    Sfx.Play("found", 0.6f, 1f);
                    return;
                }
            // Reached only when no member qualified, for example when nobody knows Low Magic yet
            // or every caster's pack is full.
            GiveItem(it);
        }

        /// <summary>
        /// This is the gate every non-Marrow quest giver checks while their stage is 0 or 1. Dead
        /// members do not count even if they hold the skill.
        /// </summary>
        bool PartyKnowsLowMagic()
        {
            foreach (var h in party) if (h.Alive && h.SkillLv(Skill.LowMagic) > 0) return true;
            return false;
        }

        /// <summary>
        /// Stage 0 and 1 share one dialog whose text differs by stage, and accepting re-enters the
        /// fight. Stage 2 shows Mystalvision, and stage 3 or higher gives a farewell. acts = new
        /// Action[1] makes a single null action, so the button only closes the dialog.
        /// </summary>
        void OpenBerengaria()
        {
            int st = QuestStage("sun");
            // The Low Magic check applies only before the fight is won. A party whose casters die
            // after winning can still be taught at stage 2.
            if (st <= 1 && !PartyKnowsLowMagic())
            {
                questDlg = new QuestDlg { title = "Berengaria, acolyte of the Sun",
                    text = "\"Pilgrims? The temple is not what it was. Mystalvision is no longer himself, and " +
                        "I cannot ask strangers who cannot even light a candle by magic to face what is inside. " +
                        "Learn the low arts first. There is a hedge-wizard in Purgatory who still teaches them.\"",
                    labels = new[] { "Farewell" }, acts = new Action[1] };
                return;
            }
            if (st <= 1)
                questDlg = new QuestDlg { title = "Berengaria, acolyte of the Sun",
                    text = st == 0
                        ? "\"You know the low arts, then. Listen. Namtar sent cultists into the temple at night to whisper to the High Priest, and now Mystalvision shouts at the sun and punishes us for nothing. They still lurk in the lower sanctum. Drive them out, and he will remember himself. Then he will teach you the Sun, as he taught me.\""
                        : "\"They are still down there, in the lower sanctum. I can hear them praying to the wrong light.\"",
                    labels = new[] { "Go down to the sanctum and drive them out", "Not now" },
                    acts = new Action[] { () => { questStage["sun"] = 1; BerengariaFight(); }, null } };
            else if (st == 2)
                questDlg = new QuestDlg { title = "Mystalvision, High Priest of the Sun",
                    text = "Berengaria leads you up to the atrium, where the High Priest stands blinking, " +
                        "his pointed cap in his hands. \"I... was dreaming,\" he says in his thin, wet voice. " +
                        "\"A voice in the dark. You broke it. Come, children of the walked-out road. The Sun is " +
                        "the school that mends and shines. It will heal you and light your way, and it will burn " +
                        "what is dark in this world. Let me teach you.\"",
                    labels = new[] { "Learn from Mystalvision" },
                    acts = new Action[] { MystalvisionTeach } };
            else
                questDlg = new QuestDlg { title = "Berengaria, acolyte of the Sun",
                    text = "\"The temple breathes again. If you meet anyone who still keeps the old schools " +
                        "alive, tell them the Sun has not gone out. And be careful of the Druids' woods: I hear " +
                        "Enkidu will only face the strong and pure.\"",
                    labels = new[] { "Farewell" }, acts = new Action[1] };
        }
        /// <summary>
        /// With films on, control goes to TempleBegin and no questFightNext is set here, so the
        /// stage-2 step below is used only on the plain combat path.
        /// </summary>
        void BerengariaFight()
        {
            if (FilmsAllowed()) { TempleBegin(); return; }
            // Assigned before QueueCombat, so the stage advance is already in place when the
            // queued fight starts.
            questFightNext = () => { questStage["sun"] = 2; Sfx.Play("levelup", 0.7f, 1f);
                Say("The sanctum is empty and silent. Berengaria is waiting in the atrium with Mystalvision."); };
            QueueCombat("You descend into the lower sanctum. Robed figures turn from a black altar, whispering.",
                Bestiary.Surface[2]);
        }
        /// <summary>
        /// PlayFilm receives MystalvisionTeachNow as its continuation. When films are off or
        /// PlayFilm returns false, the teaching runs directly here.
        /// </summary>
        void MystalvisionTeach()
        {
            if (FilmsAllowed() && PlayFilm("sunroad", MystalvisionTeachNow)) return;
            MystalvisionTeachNow();
        }
        /// <summary>
        /// Only living Low Magic users are affected. who collects just those newly given Sun Magic,
        /// so a member who already had it is refilled but not named. Example: party A (Low 2, no
        /// Sun) and B (Low 1, Sun 1) gives who = [A] and the message "teaches A the Sun".
        /// </summary>
        void MystalvisionTeachNow()
        {
            var who = new List<string>();
            foreach (var h in party)
                if (h.Alive && h.SkillLv(Skill.LowMagic) != 0)
                {
                    if (h.SkillLv(Skill.SunMagic) == 0) { h.skills[Skill.SunMagic] = 1; who.Add(h.name); }
                    // Maxima are recomputed after the skill change, so maxPower reflects the new
                    // school before power is refilled to it.
                    h.UpdateMaxima(); h.power = h.maxPower;
                }
            // Each scroll goes separately through GiveScroll, so both may land with the same first
            // eligible caster.
            foreach (var n in new[] { "Heal", "Sun Stroke" }) GiveScroll(n);
            questStage["sun"] = 3;
            Sfx.Play("levelup", 0.8f, 1f);
            Say(who.Count > 0
                ? "Mystalvision teaches " + string.Join(", ", who) + " the Sun, and gives you two scrolls."
                : "Mystalvision gives you two scrolls.");
            Autosave();
        }

        /// <summary>
        /// Mirrors the Sun quest under the "high" stage key: refusal without Low Magic, a shared
        /// stage 0/1 dialog, then teaching at stage 2.
        /// </summary>
        private void OpenUtnapishtim()
        {
            int st = QuestStage("high");
            if (st <= 1 && !PartyKnowsLowMagic())
            {
                questDlg = new QuestDlg { title = "Utnapishtim the Faraway",
                    text = "The ancient man looks up from his cold hearth. \"You found my house, which is a feat. " +
                        "Now go and lose it again. I teach the highest art to those who already hold the lowest, " +
                        "and you hold nothing. Come back with the hedge-wizard's lessons in you.\"",
                    labels = new[] { "Farewell" }, acts = new Action[1] };
                return;
            }
            if (st <= 1)
                questDlg = new QuestDlg { title = "Utnapishtim the Faraway",
                    text = st == 0
                        ? "\"I taught Lanac'toor, and I have not forgiven myself. High Magic is power without " +
                        "mercy, and I will not hand it to anyone who has not stood against what it can become. " +
                        "Lanac'toor's old guardians still pace below my house, bound to a master who is dead. " +
                        "Break them, and prove that you carry the art rather than the other way round.\""
                        : "\"They are still below. I hear them keeping their dead master's watch.\"",
                    labels = new[] { "Go below and break the guardians", "Not now" },
                    acts = new Action[] { () => { questStage["high"] = 1; UtnapishtimFight(); }, null } };
            else if (st == 2)
            {
                // Runs every time the stage-2 dialog is opened, before the dialog is built, not
                // only once.
                PlaceEnkidu();
                questDlg = new QuestDlg { title = "Utnapishtim the Faraway",
                    text = "He is waiting by the stairs, leaning on his staff. \"Quiet at last. You did not " +
                        "flinch, and you did not gloat. That is the whole of the lesson, but I will teach you " +
                        "the rest too. Fire, ice, and the things between. Spend them as if each one were your " +
                        "last.\"",
                    labels = new[] { "Learn from Utnapishtim" },
                    acts = new Action[] { UtnapishtimTeach } };
            }
            else
                questDlg = new QuestDlg { title = "Utnapishtim the Faraway",
                    text = "\"All four roads are open to you now, or soon will be. Walk them carefully. Namtar " +
                        "is not the first to want what you carry.\"",
                    labels = new[] { "Farewell" }, acts = new Action[1] };
        }
        /// <summary>
        /// There is no film branch here: the fight is always queued directly, with questFightNext
        /// raising "high" to 2.
        /// </summary>
        void UtnapishtimFight()
        {
            questFightNext = () => { questStage["high"] = 2; Sfx.Play("levelup", 0.7f, 1f); Say("The guardians fall to dust. Utnapishtim waits at the top of the stairs."); };
            QueueCombat("You go below. Pale figures turn in the dark, still keeping Lanac'toor's watch.",
                Bestiary.Underworld[1]);
        }
        void UtnapishtimTeach()
        {
            if (FilmsAllowed() && PlayFilm("highroad", UtnapishtimTeachNow)) return;
            UtnapishtimTeachNow();
        }
        /// <summary>
        /// Same pattern as the Sun teaching: living Low Magic users gain High Magic at 1 if they
        /// lack it, and each has power refilled. Then two scrolls are given, the stage is set to 3
        /// and the game autosaves.
        /// </summary>
        void UtnapishtimTeachNow()
        {
            var who = new List<string>();
            foreach (var h in party)
                if (h.Alive && h.SkillLv(Skill.LowMagic) != 0)
                {
                    if (h.SkillLv(Skill.HighMagic) == 0) { h.skills[Skill.HighMagic] = 1; who.Add(h.name); }
                    h.UpdateMaxima(); h.power = h.maxPower;
                }
            foreach (var n in new[] { "Ice Chill", "Elvar's Fire" }) GiveScroll(n);
            questStage["high"] = 3;
            Sfx.Play("levelup", 0.8f, 1f);
            Say(who.Count > 0
                ? "Utnapishtim teaches " + string.Join(", ", who) + " High Magic, and gives you two scrolls."
                : "Utnapishtim gives you two scrolls.");
            Autosave();
        }

        /// <summary>
        /// Uses the "druid" stage key. Unlike the other farewells, the stage-3 farewell button runs
        /// EnkiduLeaves instead of a null action.
        /// </summary>
        void OpenHollin()
        {
            int st = QuestStage("druid");
            if (st <= 1 && !PartyKnowsLowMagic())
            {
                questDlg = new QuestDlg { title = "Hollin, the lonely druid",
                    text = "\"The wood hums, but you do not hear it. You have no feel for magic at all, have " +
                        "you? Learn the low arts among the bush wizards first. The woods will wait. They have " +
                        "waited for a long time.\"",
                    labels = new[] { "Farewell" }, acts = new Action[1] };
                return;
            }
            if (st <= 1)
                questDlg = new QuestDlg { title = "Hollin, the lonely druid",
                    text = st == 0
                        ? "\"Enkidu does not come to the weak, and he does not come to those who cannot hear " +
                        "the wood. Since the purge, something sour has crept into the grove: the old trees have " +
                        "turned and walk against all who enter. They were guardians once. Show them that the " +
                        "strong and the pure still pass here, and the stones will answer.\""
                        : "\"The trees still walk. Listen. You can hear them from here.\"",
                    labels = new[] { "Walk into the grove and face the trees", "Not now" },
                    acts = new Action[] { () => { questStage["druid"] = 1; HollinFight(); }, null } };
            else if (st == 2)
                questDlg = new QuestDlg { title = "The standing stones",
                    text = "The grove falls still. Hollin leads you to the ring of standing stones, and the " +
                        "earth under your feet begins to hum. Enkidu himself stands among the stones, half " +
                        "man and half beast, and regards you. \"You came with strength, and you left the " +
                        "trees standing. Good. The wood remembers the old ways. Take what the Druids knew: the " +
                        "way of the elements and the beasts.\"",
                    labels = new[] { "Receive Enkidu's gift" },
                    acts = new Action[] { EnkiduTeach } };
            else
                questDlg = new QuestDlg { title = "Hollin, the lonely druid",
                    text = "\"Enkidu walks again, if only here. The last road is the hardest: High Magic. Its " +
                        "master Lanac'toor is gone, but they say his teacher Utnapishtim still lives in the " +
                        "Eastern Isles. Ask the sailors.\"",
                    labels = new[] { "Farewell" }, acts = new Action[] { EnkiduLeaves } };
        }
        /// <summary>
        /// The grove film plays before the fight rather than before teaching. HollinFightNow is its
        /// continuation and also the fallback when no film plays.
        /// </summary>
        void HollinFight()
        {
            if (FilmsAllowed() && PlayFilm("grove", HollinFightNow)) return;
            HollinFightNow();
        }
        void HollinFightNow()
        {
            questFightNext = () => { questStage["druid"] = 2; Sfx.Play("levelup", 0.7f, 1f); Say("The last tree stops. Hollin beckons from the ring of standing stones."); };
            // The foe group is looked up by descriptive text through Bestiary.ForText rather than
            // by a fixed table index.
            QueueCombat("The old trees of the grove close in, their branches creaking like knuckles.",
                Bestiary.ForText("trees"));
        }
        void EnkiduTeach()
        {
            if (FilmsAllowed() && PlayFilm("druidroad", EnkiduTeachNow)) return;
            EnkiduTeachNow();
        }
        /// <summary>
        /// Grants Druid Magic at level 1 to living Low Magic users lacking it, refills their power,
        /// gives two scrolls, then sets stage 3 and autosaves.
        /// </summary>
        void EnkiduTeachNow()
        {
            var who = new List<string>();
            foreach (var h in party)
                if (h.Alive && h.SkillLv(Skill.LowMagic) != 0)
                {
                    if (h.SkillLv(Skill.DruidMagic) == 0) { h.skills[Skill.DruidMagic] = 1; who.Add(h.name); }
                    h.UpdateMaxima(); h.power = h.maxPower;
                }
            foreach (var n in new[] { "Beast Call", "Greater Healing" }) GiveScroll(n);
            questStage["druid"] = 3;
            Sfx.Play("levelup", 0.8f, 1f);
            Say(who.Count > 0
                ? "Enkidu teaches " + string.Join(", ", who) + " the Druid way, and gives you two scrolls."
                : "Enkidu gives you two scrolls.");
            Autosave();
        }

        /// <summary>
        /// Marrow has no Low Magic gate, since this is where the skill is first learned.
        /// </summary>
        private void OpenMarrow()
        {
            int st = QuestStage("low");
            // The meeting film is offered only at stage 0, once per save, and only when films are
            // allowed.
            if (st == 0 && !beatsSeen.Contains("film_marrowmeet") && FilmsAllowed())
            {
                // Recorded before playing, so when the film's continuation re-enters OpenMarrow
                // the check fails and the dialog opens instead of looping into the film again.
                beatsSeen.Add("film_marrowmeet");
                // When PlayFilm returns false, execution falls through and the dialog opens at
                // once.
                if (PlayFilm("marrowmeet", OpenMarrow)) return;
            }
            if (st <= 1)
                questDlg = new QuestDlg { title = "Marrow, hedge-wizard",
                    text = st == 0
                        ? "\"Psst. You, with the walked-out look. Yes, you. I am Marrow, last of the low-art " +
                        "teachers left in Purgatory, and I would teach you gladly, but a swarm of vermin has " +
                        "taken my cellar and I cannot hold a lesson over their chittering. Clear them out and " +
                        "everything I know is yours. It is not much. It is more than you have.\""
                        : "\"Back already? The vermin are still down there. I can hear them. Please.\"",
                    labels = new[] { "Go down to the cellar and clear them out", "Not now" },
                    acts = new Action[] { () => { questStage["low"] = 1; MarrowFight(); }, null } };
            else if (st == 2)
                questDlg = new QuestDlg { title = "Marrow, hedge-wizard",
                    text = "\"Silence! Blessed silence! You did it. Sit, sit. The low arts are nothing grand: " +
                        "a little light, a little mending, a little luck. They are the door to everything " +
                        "else, and the door is open to you now. Take these scrolls, and do not tell Namtar's " +
                        "men where you got them.\"",
                    labels = new[] { "Learn from Marrow" },
                    acts = new Action[] { MarrowTeach } };
            else
                questDlg = new QuestDlg { title = "Marrow, hedge-wizard",
                    text = "\"The others will not be so easy. Sun, Druid, High: each has a master, and each " +
                        "master will want something. Look in your journal, under The Four Roads. And mind the " +
                        "scrolls: read each one only when you are ready for it.\"",
                    labels = new[] { "Farewell" }, acts = new Action[1] };
        }
        private void MarrowFight()
        {
            var m = Bestiary.ForText("a vermin swarm");
            questFightNext = () => { questStage["low"] = 2; Sfx.Play("levelup", 0.7f, 1f); Say("The cellar falls quiet. Marrow is waiting at the top of the stairs."); };
            QueueCombat("You go down into Marrow's cellar. Something skitters in the dark.", m);
        }
        private void MarrowTeach()
        {
            if (FilmsAllowed() && PlayFilm("lowroad", MarrowTeachNow)) return;
            MarrowTeachNow();
        }
        /// <summary>
        /// Unlike the other schools, every living member is taught, because Low Magic is the
        /// prerequisite being granted.
        /// </summary>
        void MarrowTeachNow()
        {
            var who = new List<string>();
            foreach (var h in party)
                if (h.Alive)
                {
                    if (h.SkillLv(Skill.LowMagic) == 0) { h.skills[Skill.LowMagic] = 1; who.Add(h.name); }
                    h.UpdateMaxima(); h.power = h.maxPower;
                }
            // Runs after the skills are granted, so GiveScroll can already find a newly taught
            // member to receive the scrolls.
            foreach (string n in new[] { "Mage Light", "Lesser Heal" }) GiveScroll(n);
            questStage["low"] = 3;
            Sfx.Play("levelup", 0.8f, 1f);
            Say(who.Count > 0
                ? "Marrow teaches " + string.Join(", ", who) + " the low arts, and gives you two scrolls."
                : "Marrow gives you two scrolls.");
            Autosave();
        }
        /// <summary>
        /// Converts a map id into its index in file.maps. Array.FindIndex returns -1 when no map
        /// has that id.
        /// </summary>
        private int ReelMap(int id)
        {
            return Array.FindIndex(file.maps, m => m.id == id);
        }

        private void ReelFreshScript(int mapId)
        {
            // Looks up map info at mapId minus 70. A null result is logged as resource -1 and
            // skips the Forget call.
            var info = vm.Data.GetMap(mapId - 70);
            Debug.Log("[Reel] fresh script for map " + mapId + ": resource "
                      + (info != null ? info.Resource : -1) + ", engine's current " + vm.R[86]);
            if (info != null) vm.Forget(info.Resource);
        }

        /// <summary>
        /// Starts a scene. It clears the reel card, shows the reel, stamps the start with unscaled
        /// time so a paused timeScale does not affect it, and logs one line of party position,
        /// state and selected vm flags and values.
        /// </summary>
        void ReelGo()
        {
            reelCard = null;
            reelShow = true;
            reelInT0 = Time.unscaledTime;
            Debug.Log("[Reel] go: map " + (map != null ? map.id : -1) + " at " + gx + "," + gy + " dir " + dir
                + " state " + state + " arena " + arenaOn + " hall " + hallOn + " script " + ScriptRunning
                + " finale " + FinaleLock + " f36 " + vm.GetFlag(36, 153) + " f109 " + vm.GetFlag(109, 153)
                + " f110 " + vm.GetFlag(110, 153) + " f33 " + vm.GetFlag(33, 153) + " f34 " + vm.GetFlag(34, 153)
                + " r185 " + vm.R[185] + " r186 " + vm.R[186] + " r187 " + vm.R[187]
                + " slain " + namtarSlain + " final " + QuestStage("final")
                + " R153-190 " + BitConverter.ToString(vm.R, 153, 38));
            StartCoroutine(ReelGoAfter());
        }
        /// <summary>
        /// Waits two frames so whatever the scene start triggered has a chance to run, then logs
        /// the resulting state. The last log entry is printed, or an empty string when the log is
        /// empty.
        /// </summary>
        IEnumerator ReelGoAfter()
        {
            yield return null; yield return null;
            Debug.Log("[Reel] after trigger: at " + gx + "," + gy + " state " + state + " hall " + hallOn + " kind " + hallKind + " script " + ScriptRunning + " said: " + (log.Count > 0 ? log[log.Count - 1] : ""));
        }
        /// <summary>
        /// Waits s seconds of real time, 1.5 by default, after a map load. It then aborts any
        /// running script, returns to Explore and clears the beat flag and any quest dialog, so the
        /// scene starts from a quiet state.
        /// </summary>
        IEnumerator ReelSettle(float s = 1.5f)
        {
            yield return new WaitForSecondsRealtime(s);
            AbortScript();
            state = State.Explore;
            beatOpenFlag = false;
            questDlg = null;
        }

        /// <summary>
        /// Runs one staged scene by name: council, tunnel, ridge, court, hive, gemcall, namtar, pit.
        /// </summary>
        IEnumerator ReelOld(string id)
        {
            // carryOn holds only for "namtar" when reelKeep was left set by a "gemcall" run that
            // ended on the final battle map and the party is still there.
            bool carryOn = id=="namtar" && reelKeep && map != null && map.id==FinalBattleMapId;
            // Cleared immediately, so one gemcall run can carry over into at most the next scene.
            reelKeep=false;
            // Every scene except "pit" and a carried-over "namtar" removes remains and dead-body
            // items from every member and clears the finale flags first.
            if (id != "pit" && !carryOn)
            {
                foreach (var h in party)
                    h.items.RemoveAll(it => it.name == RemainsName || (it.name != null && it.name.StartsWith("Dead Body")));
                finaleBusy = false; namtarSlain = false;
            }
            switch (id)
            {
                case "council":
                    vm.SetFlag(36, 153, false); vm.SetFlag(109, 153, false); vm.SetFlag(110, 153, false);
                    vm.SetFlag(35, 153, false); vm.SetFlag(33, 153, false); vm.SetFlag(34, 153, false);
                    vm.LoadMap(35);
                    // ReelMap may return -1 if map 105 is absent from file.maps, and that index is
                    // passed straight to LoadMap.
                    LoadMap(ReelMap(105), 7, 4);
                    // The pose is applied after ReelSettle, so the settle reset cannot undo it.
                    yield return ReelSettle(2f); Pose(7, 4, 0);
                    yield return new WaitForSecondsRealtime(0.5f);
                    ReelGo(); Step(0);
                    yield return ReelDrive(240f, t => true);
                    yield break;
                case "ridge":
                    vm.LoadMap(29);
                    LoadMap(ReelMap(99), 2, 6);
                    vm.SetFlag(36, 153, true); vm.SetFlag(33, 153, false); vm.SetFlag(34, 153, false);
                    yield return ReelSettle(2f); Pose(2, 6, 1);
                    yield return new WaitForSecondsRealtime(0.8f);
                    ReelGo();
                    Step(1);
                    yield return ReelDrive(420f, t => true, null, 6f);
                    yield break;
                // Matches "council" except it starts at (6,5), leaves flag 35 untouched and passes
                // a predicate that always returns false to ReelDrive.
                case "tunnel":
                    vm.SetFlag(36, 153, false); vm.SetFlag(109, 153, false); vm.SetFlag(110, 153, false);
                    vm.SetFlag(33, 153, false); vm.SetFlag(34, 153, false);
                    vm.LoadMap(35);
                    LoadMap(ReelMap(105), 6, 5);
                    yield return ReelSettle(2f); Pose(6, 5, 0);
                    yield return new WaitForSecondsRealtime(0.5f);
                    ReelGo(); Step(0);
                    yield return ReelDrive(240f, t => false);
                    yield break;
                case "court":
                {
                    // Sets the 32 bit and then clears the 16 bit. Example: a value of 16 becomes
                    // 48 after the OR, then 32 after ANDing with 239.
                    vm.R[154] |= 32;
                    vm.R[154] &= 239;
                    LoadMap(ReelMap(84), -1, -1);
                    yield return ReelSettle(1.5f); Pose(5, 9, 0);
                    // Any existing copy is removed before one is added, so party[0] holds exactly
                    // one seed item and it is the last in the list.
                    var seedName = ChainTemplate("Mushroom");
                    party[0].items.RemoveAll(it => it.name == seedName);
                    party[0].items.Add(new Item { name = seedName });
                    yield return new WaitForSecondsRealtime(0.4f);
                    ReelGo();
                    // Count - 1 indexes the item just appended, so the seed is what gets used.
                    UseItemHere(0, party[0].items.Count - 1);
                    // The third argument answers any text with the character '2'.
                    yield return ReelDrive(300f, t => true, t => '2');
                    yield break;
                }
                case "hive":
                    foreach (var h in party)
                        h.items.RemoveAll(it => it.name != null && it.name.StartsWith("Dragon Gem"));
                    // Clears the 64 bit of vm.R[170] and the low two bits of vm.R[185]. Example:
                    // 0x47 becomes 0x07, and 0x07 becomes 0x04.
                    vm.R[170] = (byte)(vm.R[170] & ~64);
                    vm.R[185] = (byte)(vm.R[185] & ~3);
                    LoadMap(ReelMap(102), -1, -1);
                    yield return ReelSettle(1.5f);
                    // Cleared again after the settle wait, so those bits are clear when the scene
                    // starts whatever ran during the load and wait.
                    vm.R[185] = (byte)(vm.R[185] & ~3);
                    Pose(6, 5, 0);
                    ReelGo();
                    yield return new WaitForSecondsRealtime(2.2f);
                    Pose(6, 4, 0);
                    yield return new WaitForSecondsRealtime(1.2f);
                    Step(0);
                    yield return ReelDrive(300f, t => true, null, 9f);
                    yield break;
                // Places a single Dragon Gem last in party[0]'s pack, sets the 64 bit of vm.R[170]
                // and clears the 128 bit of vm.R[186], then uses the gem on the spot.
                case "gemcall":
                {
                    vm.LoadMap(27);
                    LoadMap(ReelMap(FinalBattleMapId), 23, 26);
                    yield return ReelSettle(1.5f);
                    ReelFreshScript(FinalBattleMapId);
                    Pose(23, 26, 2);
                    yield return new WaitForSecondsRealtime(0.4f);
                    var gem = ChainTemplate("Dragon Gem");
                    party[0].items.RemoveAll(it => it.name == gem);
                    party[0].items.Add(new Item { name = gem });
                    vm.R[170] = (byte)(vm.R[170] | 64);
                    vm.R[186] = (byte)(vm.R[186] & 127);
                    ReelGo();
                    UseItemHere(0, party[0].items.Count - 1);
                    yield return ReelDrive(480f, t => true);
                    // Set only when the drive leaves the party on the final battle map, so a
                    // following "namtar" can skip its reset and continue from here.
                    reelKeep = map != null && map.id == FinalBattleMapId;
                    yield break;
                }
                case "namtar":
                    // A fresh run reloads the final map at (23,28) and writes fixed starting
                    // values into four vm.R entries before the scene begins.
                    if (!carryOn)
                    {
                        vm.LoadMap(27);
                        LoadMap(ReelMap(FinalBattleMapId), 23, 28);
                        yield return ReelSettle(1.5f);
                        ReelFreshScript(FinalBattleMapId);
                        Pose(23, 28, 2);
                        vm.R[185] = 1;
                        vm.R[186] = 128;
                        vm.R[187] = 0;
                        vm.R[62] = 0;
                        yield return new WaitForSecondsRealtime(0.4f);
                    }
                    // On carry-over, the map script is refreshed only when no script is still
                    // running.
                    if (carryOn && !ScriptRunning) ReelFreshScript(FinalBattleMapId);
                    ReelGo();
                    // Steps in direction 2 at most eight times, 1.6 s apart, so up to 12.8 s of
                    // walking. It stops as soon as the state leaves Explore, an arena opens or a
                    // script starts.
                    for (int i = 0; i < 8 && state==State.Explore && !arenaOn && !ScriptRunning; i++)
                    { Step(2); yield return new WaitForSecondsRealtime(1.6f);
                      // A script that is finishing is completed between steps so the loop
                      // condition sees the updated state.
                      if (scriptFinishing) FinishScript(); }
                    // The answer function returns '1' for any text containing "Who will" and 'A'
                    // for everything else.
                    yield return ReelDrive(420f, t => true, t => t.Contains("Who will") ? '1' : 'A',
                        8f, FinalBattleMapId);
                    yield break;
                case "pit":
                    yield return ReelPit();
                    yield break;
                // An unknown scene id only logs a message, and no map or party state is changed
                // beyond the reset step above.
                default:
                    Debug.Log("[Reel] no such scene " + id);
                    yield break;
            }
        }
    }
}
