/*
 * Runs a staged ridge cutscene, the party roster windows, quick save and load, and the reading of
 * save slots. Each ridge beat sets a held camera position, look point and field of view, then
 * starts a coroutine. Most of the longer coroutines check hallOn and ridgeBeat on every step, so
 * they stop once the scene moves on. Roster windows open through OpenRoster and are drawn each GUI
 * pass by DrawRoster, and confirming calls DismissHero or CreateHero, which replace the party
 * array and resync the scene. The creation form's fields persist between passes and are priced
 * against NewPool by NewSpent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        // The ridge scene's stage beats: each beat sets the held camera and starts its part of the show.
        private void RidgeBeat(int beat)
        {
            // HallHoldLoop starts only on the first beat, guarded by hallHold, so later beats only
            // change hallHoldPos, hallHoldLook and cineFov instead of stacking a second loop.
            if (!hallHold) { hallHold = true; StartCoroutine(HallHoldLoop()); }
            // A beat outside 1 to 6 changes no camera values, though the hold loop is still
            // started.
            switch (beat)
            {
                case 1: hallHoldPos = new Vector3(-11.5f, 0.8f, 6f); hallHoldLook = new Vector3(-2f, 1.6f, 34f); cineFov = 58f; break;
                case 2:
                    // Beat 2 marks the cinematic as running and not yet ending; RidgeArrival
                    // reverses both flags when the ride is over.
                    hallCine = true; cineEnding = false;
                    hallHoldPos = new Vector3(-11f, 3.4f, 2.5f); hallHoldLook = new Vector3(1.5f, -3f, 22f); cineFov = 66f;
                    StartCoroutine(RidgeArrival());
                    break;
                case 3: hallHoldPos = new Vector3(0f, 1.7f, -3.6f); hallHoldLook = new Vector3(0f, 1.5f, 5f); cineFov = 56f; StartCoroutine(RidgeEscortsClose()); break;
                case 4: hallHoldPos = new Vector3(0.6f, 1.6f, -2.6f); hallHoldLook = new Vector3(2.6f, 0.8f, 1.6f); cineFov = 48f; StartCoroutine(RidgeDefeat()); break;
                case 5: hallHoldPos = new Vector3(0.7f, 1.9f, -2.3f); hallHoldLook = new Vector3(2.7f, 1.7f, 1.5f); cineFov = 48f; StartCoroutine(RidgeCheer()); break;
                // The last beat returns the field of view to BaseFov.
                case 6: hallHoldPos = new Vector3(0f, 7f, -4f); hallHoldLook = new Vector3(-55f, 7f, 90f); cineFov = BaseFov; break;
            }
        }

        // The ride in: the escorts and Buck come up the causeway, their steps ringing on the cobbles, and reach their places.
        private System.Collections.IEnumerator RidgeArrival()
        {
            // The index sets both start depth and delay. Esc4 starts at z 33.6 and leaves at once,
            // Esc2 starts at z 38.6 after 1.25 s, and Buck starts at z 39.6 with a fixed 2 s
            // delay.
            string[] names = { "Esc4", "Esc5", "Esc0", "Esc3", "Esc1", "Esc2", "Buck" }; // escorts first, Buck last
            var items = new List<(Transform tr, Vector3 from, Vector3 to, float delay)>();
            for (int i = 0; i < names.Length; i++)
            {
                GameObject go;
                // A missing or destroyed actor is skipped, but i still advances, so the rest keep
                // their slot spacing.
                if (!hallCast.TryGetValue(names[i], out go) || go == null) continue;
                // The actor's current local position becomes its destination, and the actor is
                // then moved back up the causeway to its start.
                Vector3 f = go.transform.localPosition;
                // The start x is 90% of the destination x, so a rider at x 4 begins at 3.6 and
                // drifts outward. The height is recomputed from RidgeFootY.
                var s = new Vector3(f.x * 0.9f, 0f, 33.6f + i * 1f);
                go.transform.localPosition = new Vector3(s.x, RidgeFootY(s.x, s.z), s.z);
                // The actor is activated only after it has been placed at the start, so it never
                // shows at its end spot first.
                go.SetActive(true);
                items.Add((go.transform, s, f, names[i] == "Buck" ? 2f : 0.25f * i));
            }
            Sfx.Play("mroar", 0.8f, 0.5f);
            float ride = 5.6f;
            float stepT = 0f;
            // 8.4 s of unscaled time covers Buck's 2 s delay plus the 5.6 s ride, with 0.8 s to
            // spare. Leaving the hall or changing beat ends the loop early, and the snap below
            // still runs.
            for (float t = 0f; t < ride + 2f + 0.8f && hallOn && ridgeBeat == 2; t += Time.unscaledDeltaTime)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    var it = items[i];
                    // Progress per actor stays 0 until its delay passes, then rises linearly to 1
                    // over the ride. With a delay of 0.5, t 3.3 gives u 0.5.
                    float u = Mathf.Clamp01((t - it.delay) / ride);
                    var pos = Vector3.Lerp(it.from, it.to, u);
                    // The bob applies only while moving and is at most 0.05 units high. Its phase
                    // is offset by index so the riders do not bob in step.
                    float y = RidgeFootY(pos.x, pos.z) + (u > 0f && u < 1f ? Mathf.Abs(Mathf.Sin(t * 6f + i * 1.3f)) * 0.05f : 0f); // a little gallop bob
                    if (it.tr != null) it.tr.localPosition = new Vector3(pos.x, y, pos.z);
                }
                stepT -= Time.unscaledDeltaTime;
                // stepT counts down, so a step sound plays every 0.38 s. Its volume grows by 0.1
                // per second from 0.1, reaching about 0.94 by the loop's end.
                if (stepT <= 0f) { stepT = 0.38f; Sfx.Play("armorhit", Mathf.Clamp01(0.1f + t * 0.1f), 0.5f); } // steel feet on the cobbles
                yield return null;
            }
            // Every actor snaps to its exact destination, which covers both an early exit and a
            // final u just short of 1.
            foreach (var it in items) if (it.tr != null) it.tr.localPosition = it.to;
            var buck = RidgeModel("Buck");
            if (buck != null) buck.Attack(); // and Buck roars
            Sfx.Play("mroar", 0.9f, 0.55f);
            yield return new WaitForSecondsRealtime(0.9f);
            // This sets the closing camera shot and hands control back by setting cineEnding and
            // clearing hallCine.
            hallHoldPos = new Vector3(0.2f, 1f, -1.6f); hallHoldLook = new Vector3(0f, 1.7f, 7f); cineFov = 52f; cineEnding = true; hallCine = false;
        }

        // The escorts close in toward the middle.
        private System.Collections.IEnumerator RidgeEscortsClose()
        {
            // Each escort's start is recorded once, so the lerp runs from a fixed point rather
            // than from the moving position.
            var esc = new List<(Transform tr, Vector3 from)>();
            for (int i = 0; i < 6; i++)
            {
                GameObject go;
                if (hallCast.TryGetValue("Esc" + i, out go) && go != null) esc.Add((go.transform, go.transform.localPosition));
            }
            for (float t = 0f; t < 2.6f; t += Time.unscaledDeltaTime)
            {
                float u = Ease(Mathf.Clamp01(t / 2.6f));
                // The target pulls x 45% toward the centre and moves 3.4 units to lower z. For
                // example, (4, 0, 10) goes to (2.2, 0, 6.6). This loop has no beat check and
                // always runs the full 2.6 s.
                foreach (var e in esc) if (e.tr != null) e.tr.localPosition = Vector3.Lerp(e.from, new Vector3(e.from.x * 0.55f, e.from.y, e.from.z - 3.4f), u);
                yield return null;
            }
        }

        // The defeat: Jordan, his allies and their duellists fall one by one, then Buck and the escorts strike again and again.
        private System.Collections.IEnumerator RidgeDefeat()
        {
            // The loop iterates over a copy because it yields between deaths. Enumerating the live
            // dictionary across those waits would fail if hallModels changed in the meantime.
            foreach (var kvp in new List<KeyValuePair<string, FoeModel>>(hallModels))
            {
                var key = kvp.Key;
                // The keys that match are exactly "Jordan" or those starting with Ally or DuelA.
                // Each falls 0.12 s after the previous one, and null entries are skipped without a
                // wait.
                if (key == "Jordan" || key.StartsWith("Ally") || key.StartsWith("DuelA")) { if (kvp.Value != null) { kvp.Value.Die(); yield return new WaitForSecondsRealtime(0.12f); } }
            }
            Sfx.Play("mroar", 0.9f, 0.5f);
            // Up to 16 strikes come 0.55 s apart, about 8.8 s in all. Indices 0, 3, 6 and so on
            // use Buck, and the rest pick Esc0 to Esc5, since the integer Range excludes its upper
            // bound.
            for (int i = 0; i < 16 && hallOn && ridgeBeat == 4; i++)
            {
                var striker = RidgeModel(i % 3 == 0 ? "Buck" : "Esc" + UnityEngine.Random.Range(0, 6));
                if (striker != null) striker.Attack();
                yield return new WaitForSecondsRealtime(0.55f);
            }
        }

        // The cheer: the ranks are hidden and Jordan and his allies strike in triumph.
        private System.Collections.IEnumerator RidgeCheer()
        {
            // Rank0 to Rank13 are hidden before the cheering starts.
            for (int i = 0; i < 14; i++) RidgeShow("Rank" + i, false);
            for (int i = 0; i < 30 && hallOn && ridgeBeat == 5; i++)
            {
                // Roughly a quarter of the strikes use Jordan and the rest pick Ally0 to Ally11. A
                // missing model skips the strike, but the wait still happens.
                var striker = UnityEngine.Random.value < 0.25f ? RidgeModel("Jordan") : RidgeModel("Ally" + UnityEngine.Random.Range(0, 12));
                if (striker != null) striker.Attack();
                yield return new WaitForSecondsRealtime(0.35f);
            }
        }

        // Jordan's soldiers strike random living foes - twice when the party tune is low, once otherwise.
        private System.Collections.IEnumerator RidgeAllyVolley()
        {
            // The number of volleys is fixed once, from PartyTune at the start: a tune below 0.6
            // gives two.
            int volleys = PartyTune() < 0.6f ? 2 : 1;
            // Unlike the scene coroutines above, this one waits in scaled game time.
            yield return new WaitForSeconds(0.25f);
            for (int k = 0; k < volleys; k++)
            {
                // The living foes are gathered again for each volley, so a foe killed by the first
                // volley cannot be picked by the second. If none are alive, the volleys stop.
                var live = foes.FindAll(f => f.Alive);
                if (live.Count == 0) yield break;
                var target = live[UnityEngine.Random.Range(0, live.Count)];
                // Damage runs from 4 to 9, because the integer Range excludes 10.
                int d = UnityEngine.Random.Range(4, 10);
                target.hp -= d;
                // Whether the foe falls is read after the damage has been subtracted.
                Say("Jordan's soldiers cut into the " + target.type.name + " for " + d + (target.Alive ? "." : " - it falls!"));
                Sfx.Play("armorhit", 0.6f, 0.9f);
                Vfx.Spawn("Prefabs/Combat/Sword/Hit/SwordHitCritical/SwordHitRedCritical", FoePos(target), cam, 0.9f, 4f);
                FoeHurt(target, d);
                yield return new WaitForSeconds(0.55f);
            }
        }

        // The duels by the banners: now and then one pair trades a blow, either side striking first.
        private void RidgeTick()
        {
            RidgeDirector();
            // RidgeDirector runs on every tick. A duel exchange happens only when there are pairs
            // and the cooldown has passed.
            if (ridgeDuels.Count == 0 || Time.unscaledTime < ridgeDuelNext) return;
            // The next exchange comes 0.25 to 0.7 s later, in unscaled time.
            ridgeDuelNext = Time.unscaledTime + UnityEngine.Random.Range(0.25f, 0.7f);
            var d = ridgeDuels[UnityEngine.Random.Range(0, ridgeDuels.Count)];
            // A coin flip picks the attacker, and the other side plays its hit reaction. If either
            // member is null, only the other one acts.
            if (UnityEngine.Random.value < 0.5f) { if (d.thief != null) d.thief.Attack(); if (d.victim != null) d.victim.Hit(); }
            else { if (d.victim != null) d.victim.Attack(); if (d.thief != null) d.thief.Hit(); }
        }
        // The roster buttons show only while the Tavern's volunteer menu is up.
        private bool TavernMenuUp()
        {
            // The menu is detected from the script state: Script state, Pending equal to 3, and
            // the snapshot text containing the volunteer option. All three must hold.
            return state == State.Script && scriptHost != null && scriptHost.Pending == 3 && scriptHost.Snapshot().Contains("Ask for volunteers");
        }
        private int NewLv(Skill s)
        {
            // A skill not yet learned reads as level 0.
            int l; return newSkill.TryGetValue(s, out l) ? l : 0;
        }
        private int NewSpent()
        {
            int spent = 0;
            // Each attribute costs its points above NewMin times its AttrCost, so 3 points above
            // the minimum at cost 2 is 6. Each health step adds 2.
            for (int i = 0; i < 4; i++) spent += (newAttr[i] - NewMin) * AttrCost[i];
            spent += newHealth * 2;
            foreach (var kv in newSkill)
                for (int lv = 0; lv < kv.Value; lv++) spent += Rules.SkillCost(kv.Key, lv);
            return spent;
        }
        private void OpenRoster(RosterMode m)
        {
            rosterMode = m;
            // Clearing the pick and the confirm flag means a reopened window never lands on an old
            // confirmation.
            rosterPick = null;
            createConfirm = false;
            // Opening Dismiss leaves the creation form as it was; only Create resets it.
            if (m == RosterMode.Create)
            {
                // A fresh form: a suggested name, every attribute at 10, no skills and no extra health.
                newName = SuggestedNames[UnityEngine.Random.Range(0, SuggestedNames.Length)];
                for (int i = 0; i < 4; i++) newAttr[i] = NewMin;
                newSkill.Clear();
                newHealth = 0;
            }
        }
        private void DrawRoster()
        {
            float sy;
            // The hub takes over only while exploring, with rosterHub set and no roster window
            // open.
            if (rosterMode == RosterMode.None && rosterHub && state == State.Explore) { DrawRosterHub(); return; }
            // With the Tavern's volunteer menu up, two buttons open the roster windows.
            if (rosterMode == RosterMode.None)
            {
                if (!TavernMenuUp()) return;
                // The flag is set on every pass that draws the menu.
                tavernMenuSeen = true; // remembered for RosterAfterScript, below
                // The buttons sit 54 px above the script panel, but never higher than 8 px from
                // the top.
                sy = Mathf.Max(8f, scriptTop - 54f);
                if (GUI.Button(new Rect(310f, sy, 320f, 44f), "Dismiss a character", button)) OpenRoster(RosterMode.Dismiss);
                // Create is greyed out when the party is full. GUI.enabled is reset afterwards so
                // later controls are not greyed as well.
                GUI.enabled = party.Length < MaxParty;
                if (GUI.Button(new Rect(650f, sy, 320f, 44f), "Create a new character", button)) OpenRoster(RosterMode.Create);
                GUI.enabled = true;
                return; // no window
            }
            var e = Event.current;
            // Escape closes the whole window, whatever the pick or confirm state. Use consumes the
            // key so no other handler reacts to it.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { rosterMode = RosterMode.None; e.Use(); return; }
            // The Create window is larger to fit its two-column form.
            var r = rosterMode == RosterMode.Create ? new Rect(140f, 30f, 1000f, 660f) : new Rect(300f, 90f, 680f, 440f);
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            // An oversized, dimmed rectangle darkens everything behind the window.
            GUI.DrawTexture(new Rect(-3000f, -10f, 7300f, 740f), white);
            GUI.color = Color.white;
            Box(r);
            Box(r);
            var head = new GUIStyle(title) { fontSize = 28, alignment = TextAnchor.MiddleCenter };
            if (rosterMode == RosterMode.Dismiss) DrawDismiss(r, head);
            else DrawCreate(r, head);
            if (GUI.Button(new Rect(r.xMax - 130f, r.yMax - 56f, 110f, 40f),
                rosterMode == RosterMode.Create || rosterPick != null ? "Back" : "Close", button))
            {
                // Back unwinds one level at a time: first the pick, then the confirmation, then
                // the window itself.
                if (rosterPick != null) rosterPick = null; else if (createConfirm) createConfirm = false; else rosterMode = RosterMode.None;
            }
        }

        // After a Tavern visit in which the volunteer menu never came up, the roster hub opens instead.
        private void RosterAfterScript(Place visited)
        {
            // The flag is read and cleared together, so each script starts as unseen.
            bool seen = tavernMenuSeen; tavernMenuSeen = false;
            // The hub opens only for a place of kind 2 and sub 2 whose script never drew the
            // volunteer menu.
            if (visited != null && visited.kind == 2 && visited.sub == 2 && !seen)
            {
                rosterHub = true;
                rosterMode = RosterMode.None;
            }
        }

        // The roster hub: send a character away or create a new one outside the Tavern's menu.
        private void DrawRosterHub()
        {
            var e = Event.current;
            // Escape closes the hub and consumes the key.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { rosterHub = false; e.Use(); return; }
            var r = new Rect(340f, 150f, 600f, 330f);
            GUI.color = new Color(0f, 0f, 0f, 0.45f);
            GUI.DrawTexture(new Rect(-3000f, -10f, 7300f, 740f), white);
            GUI.color = Color.white;
            Box(r);
            Box(r);
            var head = new GUIStyle(title) { fontSize = 28, alignment = TextAnchor.MiddleCenter };
            GUI.Label(new Rect(r.x, r.y + 14f, r.width, 40f), "The party", head);
            var sub = new GUIStyle(body) { fontSize = 19, wordWrap = true, alignment = TextAnchor.MiddleCenter };
            GUI.Label(new Rect(r.x + 30f, r.y + 62f, r.width - 60f, 70f), "Nobody here is looking to join you, but you can still change who travels with you.", sub);
            // This sets rosterMode while rosterHub stays true. DrawRoster then draws the window
            // instead of the hub, and closing the window brings the hub back.
            if (GUI.Button(new Rect(r.x + 100f, r.y + 140f, r.width - 200f, 44f), "Send a character away", button)) OpenRoster(RosterMode.Dismiss);
            GUI.enabled = party.Length < MaxParty;
            if (GUI.Button(new Rect(r.x + 100f, r.y + 192f, r.width - 200f, 44f), "Create a new character", button)) OpenRoster(RosterMode.Create);
            GUI.enabled = true;
            // Leave clears rosterHub, which ends the hub drawing.
            if (GUI.Button(new Rect(r.x + 100f, r.y + 258f, r.width - 200f, 44f), "Leave", button)) rosterHub = false;
        }
        private void DrawDismiss(Rect r, GUIStyle head)
        {
            GUI.Label(new Rect(r.x, r.y + 14f, r.width, 40f), "Send a character away", head);
            if (rosterPick == null)
            {
                for (int i = 0; i < party.Length; i++)
                {
                    var h = party[i];
                    // An item count of exactly 1 drops the plural "s".
                    string line = h.name + "    Lv " + h.level + "    " + h.items.Count + " item" + (h.items.Count == 1 ? "" : "s");
                    var row = new Rect(r.x + 40f, r.y + 70f + i * 44f, r.width - 80f, 38f);
                    // With one hero left, every row is disabled, so the last hero cannot be
                    // picked.
                    GUI.enabled = party.Length > 1;
                    if (GUI.Button(row, line, button)) rosterPick = h;
                    GUI.enabled = true;
                }
                if (party.Length <= 1)
                    GUI.Label(new Rect(r.x + 40f, r.yMax - 100f, r.width - 80f, 30f), "The last hero cannot leave.", small);
            }
            else
            {
                var talk = new GUIStyle(body) { fontSize = 22, wordWrap = true, alignment = TextAnchor.MiddleCenter };
                GUI.Label(new Rect(r.x + 40f, r.y + 90f, r.width - 80f, 100f),
                    "Send " + rosterPick.name + " away? Their gear goes to the rest of the party.", talk);
                if (GUI.Button(new Rect(r.center.x - 150f, r.y + 220f, 140f, 48f), "Yes, Send Away", button))
                {
                    // DismissHero checks the party size and membership again itself.
                    DismissHero(rosterPick);
                    rosterPick = null;
                    rosterMode = RosterMode.None;
                }
                if (GUI.Button(new Rect(r.center.x + 10f, r.y + 220f, 140f, 48f), "No", button)) rosterPick = null;
            }
        }
        private void DrawCreate(Rect r, GUIStyle head)
        {
            GUI.Label(new Rect(r.x, r.y + 14f, r.width, 40f), "Create a new character", head);
            // The remaining points are recomputed from the form on every pass. Whatever is left
            // over is passed on as spare points.
            int left = NewPool - NewSpent();
            if (createConfirm)
            {
                var confirmStyle = new GUIStyle(body) { fontSize = 22, wordWrap = true, alignment = TextAnchor.MiddleCenter };
                var skillNote = new StringBuilder();
                // Only learned skills are listed, in AllSkills order, joined by commas.
                foreach (var s in AllSkills) if (NewLv(s) > 0) skillNote.Append((skillNote.Length > 0 ? ", " : "") + Rules.SkillName(s) + " " + NewLv(s));
                string descr = "Add " + newName.Trim() + " to the party?\n\n" +
                    "STR " + newAttr[0] + "   DEX " + newAttr[1] + "   INT " + newAttr[2] + "   SPR " + newAttr[3] + "   Health " + (10 + newHealth) + "\n" +
                    (skillNote.Length > 0 ? skillNote.ToString() : "No skills") +
                    (left > 0 ? "\n" + left + " point" + (left == 1 ? "" : "s") + " kept for later (press C)." : "");
                GUI.Label(new Rect(r.x + 60f, r.y + 90f, r.width - 120f, 300f), descr, confirmStyle);
                if (GUI.Button(new Rect(r.center.x - 160f, r.y + 420f, 150f, 48f), "Yes, Create", button))
                {
                    // The name is trimmed, and the leftover points become the hero's charPoints.
                    // CreateHero reads newSkill, so the form must still be filled at this point.
                    CreateHero(newName.Trim(), newAttr[0], newAttr[1], newAttr[2], newAttr[3], left, newHealth);
                    rosterMode = RosterMode.None;
                    createConfirm = false;
                }
                if (GUI.Button(new Rect(r.center.x + 10f, r.y + 420f, 150f, 48f), "No", button)) createConfirm = false;
            }
            else
            {
                // Left: identity and attributes.
                GUI.Label(new Rect(r.x + 40f, r.y + 70f, 80f, 30f), "Name", bold);
                // The text field limits the name to 14 characters.
                newName = GUI.TextField(new Rect(r.x + 120f, r.y + 68f, 260f, 34f), newName, 14);
                GUI.Label(new Rect(r.x + 40f, r.y + 112f, 420f, 26f), "Points to spend: " + left + " of " + NewPool, bold);
                GUI.Label(new Rect(r.x + 40f, r.y + 140f, 420f, 24f), "Attributes 10 to 20;  cost per point: STR 1, DEX 2, INT 1, SPR 2, Health 2", small);

                for (int i = 0; i < 4; i++) // attribute rows: - value +
                {
                    float ay = r.y + 176f + i * 46f;
                    GUI.Label(new Rect(r.x + 40f, ay, 170f, 34f), AttrNames[i], bold);
                    // GUI.Button is the left operand, so the button is always drawn; the
                    // conditions only decide whether a click counts. Minus stops at NewMin, and
                    // the refund follows from NewSpent.
                    if (GUI.Button(new Rect(r.x + 215f, ay, 40f, 34f), "-", button) && newAttr[i] > NewMin) newAttr[i]--;
                    GUI.Label(new Rect(r.x + 262f, ay, 50f, 34f), "" + newAttr[i], bold);
                    // Plus counts only below NewMax and when the remaining points cover that
                    // attribute's cost.
                    if (GUI.Button(new Rect(r.x + 315f, ay, 40f, 34f), "+", button) && newAttr[i] < NewMax && left >= AttrCost[i]) newAttr[i]++;
                }
                float hy = r.y + 176f + 4 * 46f;
                GUI.Label(new Rect(r.x + 40f, hy, 170f, 34f), "Health", bold);
                if (GUI.Button(new Rect(r.x + 215f, hy, 40f, 34f), "-", button) && newHealth > 0) newHealth--;
                GUI.Label(new Rect(r.x + 262f, hy, 50f, 34f), "" + (10 + newHealth), bold);
                // The health bonus runs from 0 to 10 and costs 2 per step, shown as 10 to 20.
                if (GUI.Button(new Rect(r.x + 315f, hy, 40f, 34f), "+", button) && newHealth < 10 && left >= 2) newHealth++;

                GUI.Label(new Rect(r.x + 40f, r.y + 430f, 400f, 80f), "Level 1. Leftover points are kept to spend later (press C).", small);

                // Right: every skill.
                GUI.Label(new Rect(r.x + 480f, r.y + 70f, 480f, 26f), "Skills  (level up to " + NewSkillMax + ";  first level / each further)", bold);
                var box = new Rect(r.x + 480f, r.y + 102f, 480f, 450f);
                const float rowH = 36f; int nSk = AllSkills.Length;
                // The content height is the skill count times 36, so scrolling appears only when
                // the rows exceed 450 px.
                newScroll = GUI.BeginScrollView(box, newScroll, new Rect(0, 0, 450f, nSk * rowH));
                for (int i = 0; i < nSk; i++)
                {
                    var s = AllSkills[i];
                    int cur = NewLv(s);
                    bool magic = s == Skill.HighMagic || s == Skill.SunMagic || s == Skill.DruidMagic;
                    float y = i * rowH;
                    GUI.Label(new Rect(4f, y, 190f, 32f), Rules.SkillName(s), small);
                    // This shows the cost of a skill's first level and of its second.
                    GUI.Label(new Rect(190f, y, 70f, 32f), Rules.SkillCost(s, 0) + " / " + Rules.SkillCost(s, 1), small);
                    // Minus works for any learned skill except Low Magic at level 1 while any of
                    // the three advanced schools has a level. This keeps the prerequisite from
                    // being removed out from under them.
                    GUI.enabled = cur > 0 && !(s == Skill.LowMagic && cur == 1 && NewLv(Skill.HighMagic) + NewLv(Skill.SunMagic) + NewLv(Skill.DruidMagic) > 0);
                    // Dropping a skill to 0 removes its key, so newSkill holds only learned skills
                    // for CreateHero to copy.
                    if (GUI.Button(new Rect(270f, y, 36f, 30f), "-", button)) { if (cur <= 1) newSkill.Remove(s); else newSkill[s] = cur - 1; }
                    GUI.enabled = true;
                    GUI.Label(new Rect(312f, y, 40f, 32f), "" + cur, bold);
                    // Plus needs the skill below NewSkillMax and enough points for the next
                    // level's cost. The three advanced schools also need Low Magic learned.
                    GUI.enabled = cur < NewSkillMax && left >= Rules.SkillCost(s, cur) && (!magic || NewLv(Skill.LowMagic) > 0);
                    if (GUI.Button(new Rect(356f, y, 36f, 30f), "+", button)) newSkill[s] = cur + 1;
                    GUI.enabled = true;
                }
                GUI.EndScrollView();
                GUI.Label(new Rect(r.x + 480f, r.yMax - 100f, 480f, 40f), "High, Sun and Druid magic need Low Magic first.", small);

                // Creating needs a name that is not blank once trimmed, and room in the party.
                GUI.enabled = newName.Trim().Length > 0 && party.Length < MaxParty;
                if (GUI.Button(new Rect(r.x + 40f, r.yMax - 56f, 220f, 40f), "Create and join", button)) createConfirm = true;
                GUI.enabled = true;
            }
        }

        // Sending a hero away hands their items to the rest of the party.
        private void DismissHero(Hero h)
        {
            // The party is never left empty, and a hero not in the party is ignored.
            if (party.Length <= 1) return;
            int gone = Array.IndexOf(party, h);
            if (gone < 0) return;
            var kept = new Hero[party.Length - 1];
            int k = 0;
            // A new array is built without the departing hero, keeping the others in order.
            for (int p = 0; p < party.Length; p++) if (p != gone) kept[k++] = party[p];
            party = kept;
            // Items are handed out after the party has been replaced, so the departing hero is no
            // longer a member when GiveItem runs. Null entries are skipped.
            foreach (var it in h.items) if (it != null) GiveItem(it);
            h.items.Clear();
            Say(h.name + " leaves the party.");
            if (vm != null && map != null) SyncToVm(gx, gy, dir); // the scene follows the new party
        }
        private void CreateHero(string name, int str, int dex, int intel, int spr, int spare, int healthBonus = 0)
        {
            // A full party ignores the request.
            if (party.Length >= MaxParty) return;
            // The colour cycles through CompanionColors by party size, so it wraps around once the
            // party outgrows the list.
            var h = Hero.Make(name, CompanionColors[party.Length % CompanionColors.Length], str, dex, intel, spr);
            // Skills are copied from the form's newSkill rather than passed in.
            foreach (var kv in newSkill) h.skills[kv.Key] = kv.Value;
            h.healthBonus = healthBonus;
            // Recompute runs after the skills and health bonus are set, so the derived stats
            // include them. The spare points are assigned only after that.
            h.Recompute(true);
            h.charPoints = spare;
            h.companion = party.Length >= 4; // heroes beyond the first four join as companions
            // The array grows by one, with the new hero placed last.
            var grown = new Hero[party.Length + 1];
            Array.Copy(party, grown, party.Length);
            grown[party.Length] = h;
            party = grown;
            Say(h.name + " joins the party.");
            // The scene follows the new party.
            if (vm != null && map != null) SyncToVm(gx, gy, dir);
        }
        private static string SaveDir
        {
            // A non-null override takes precedence over the platform's persistent data folder.
            get { return SaveDirOverride ?? Application.persistentDataPath; }
        }
        private static string SavePath(int slot)
        {
            // A negative slot maps to quicksave, 0 to autosave, and n to saveN, so 3 gives
            // save3.json.
            return Path.Combine(SaveDir, slot < 0 ? "quicksave.json" : slot == 0 ? "autosave.json" : "save" + slot + ".json");
        }

        // F6 saves and F9 loads the quick slot while exploring; loading also works from the start screen. Nothing is saved during the tour.
        private void QuickKeys()
        {
            // Quick keys are ignored without a file, while the slot window is open, or while a GUI
            // control has keyboard focus.
            if (file == null || slotsOpen || GUIUtility.keyboardControl != 0) return;
            bool save = Input.GetKeyDown(KeyCode.F6), load = Input.GetKeyDown(KeyCode.F9);
            if (!save && !load) return;
            // Outside exploring, only a load from the title screen passes. Other states get "Not
            // now.", while the title screen stays silent.
            if (state != State.Explore && !(load && state == State.Title)) { if (state != State.Title) Say("Not now."); return; }
            if (ScriptRunning) { Say("Finish what you are doing first."); return; }
            if (save)
            {
                // On the title screen there is no adventure yet, so save returns without a
                // message.
                if (state == State.Title) return; // no adventure to save yet
                try
                {
                    Directory.CreateDirectory(SaveDir);
                    if (reelNoSave) { Say("The tour does not save."); return; }
                    // The JSON from Capture overwrites the single quick-save file.
                    File.WriteAllText(SavePath(-1), JsonUtility.ToJson(Capture()));
                    Say("Quick saved.");
                }
                catch (Exception e) { Debug.LogWarning("Quick save failed: " + e.Message); Say("Quick save failed."); }
            }
            else
            {
                try
                {
                    if (!File.Exists(SavePath(-1))) { Say("No quick save yet (F6)."); return; }
                    var d = JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath(-1)));
                    // "Quick loaded." is shown only when ApplySave reports success.
                    if (ApplySave(d)) Say("Quick loaded.");
                }
                catch (Exception e) { Debug.LogWarning("Quick load failed: " + e.Message); Say("Quick load failed."); }
            }
        }
        private void RefreshSlots()
        {
            // Slot 0 here is the autosave file, and higher indices are the numbered saves.
            for (int i = 0; i < slotInfo.Length; i++)
            {
                // Each slot is cleared first, so an unreadable file leaves it null and only logs a
                // warning.
                slotInfo[i] = null;
                try { if (File.Exists(SavePath(i))) slotInfo[i] = JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath(i))); }
                catch (Exception e) { Debug.LogWarning("Could not read save " + i + ": " + e.Message); }
            }
        }
        /// <summary>
        /// hasSaves caches the answer after the first scan. Setting it back to null makes the next
        /// read scan the slots again.
        /// </summary>
        private bool HasSaves { get { if (hasSaves == null) { RefreshSlots(); hasSaves = false; foreach (var d in slotInfo) if (d != null) { hasSaves = true; break; } } return hasSaves.Value; } }
    }
}
