/*
 * Runs the Brood Queen's hall and the map quest givers, all through fields shared with the rest of
 * Game. On entry the hall fades up, builds her talk-box portrait and plays a two-stage camera cine
 * that ends on a hold. Later the camera snaps to the party's park spot and her fight is offered
 * once. QueenHiveTick animates the hall each frame, watches that fight and calls QueenVictory when
 * every foe is dead; the victory dialog then leads to a pull-back and a fade into the hive. A
 * second part puts quest folk on certain maps, opens their questDlg when the party steps onto or
 * beside them, and serves that dialog to keys and GUI buttons.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// The Brood Queen's hall: her portrait for the talk box, the arrival
    /// cine with her roars, her fight and its reward, and the quest folk
    /// placed on the maps.
    /// </summary>
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Sets queenSpeaker and hallSpeakers["Queen"] from a ready image if one loads, and
        /// otherwise from a one-off render of the hall; with no queenBody it does nothing.
        /// </summary>
        void QueenPortrait()
        {
            if (queenBody == null) return;
            // A shipped portrait outranks a render.
            try
            {
                Texture2D ship = null;
                // The PNG on disk is tried first and then a Resources asset; an exception in
                // either falls through to the render below.
                if (System.IO.File.Exists("E:/Unity/DragonWars/queen_portrait.png"))
                { ship = new Texture2D(2, 2, TextureFormat.RGB24, false);
                  ImageConversion.LoadImage(ship,
                      System.IO.File.ReadAllBytes("E:/Unity/DragonWars/queen_portrait.png")); }
                if (ship == null) ship = Resources.Load<Texture2D>("DragonWars/queen_portrait");
                if (ship != null)
                { queenSpeaker = new Speaker { name = "Dragon Brood Queen", art = ship };
                  hallSpeakers["Queen"] = queenSpeaker; return; }
            }
            catch (Exception) { }
            // Otherwise a render of her from the front.
            var shotGo = new GameObject("Portrait camera");
            // The camera is disabled so it only draws on the explicit Render call further down.
            var shot = shotGo.AddComponent<Camera>();
            shot.enabled = false;
            shot.clearFlags = CameraClearFlags.SolidColor;
            shot.backgroundColor = new Color(0.12f, 0.05f, 0.04f, 1f);
            shot.nearClipPlane = 0.2f;
            shot.farClipPlane = 60f;
            shot.fieldOfView = 42f;
            var lamp = new GameObject("Portrait light").AddComponent<Light>();
            lamp.type = LightType.Point; lamp.range = 40f; lamp.intensity = 1.3f;
            lamp.color = new Color(1f, 0.7f, 0.5f);
            // The bounds of her whole body.
            bool seen = false;
            var bounds = new Bounds();
            // Merges every child renderer's bounds; seen marks the first one so an empty Bounds at
            // the origin is never merged in.
            foreach (var r in queenBody.GetComponentsInChildren<Renderer>())
                if (!seen) { bounds = r.bounds; seen = true; }
                else bounds.Encapsulate(r.bounds);
            var focus = seen ? new Vector3(bounds.center.x, bounds.max.y - 0.9f, bounds.center.z)
                             : hallRoot.transform.TransformPoint(queenMouth);
            // Head: the highest posed bone, then the foremost bone near the centre line below it.
            float bestY = float.MinValue; var head = focus;
            // The highest bone over all skinned meshes gives bestY, the top of her pose.
            foreach (var sk in queenBody.GetComponentsInChildren<SkinnedMeshRenderer>())
                foreach (var tr in sk.bones)
                    if (tr != null && tr.position.y > bestY) { bestY = tr.position.y; head = tr.position; }
            // Among bones no more than 9 units below that top and within 1.6 units sideways of the
            // hall's centre line, the one with the smallest z wins.
            var pick = head; float worst = float.MaxValue;
            foreach (var sk in queenBody.GetComponentsInChildren<SkinnedMeshRenderer>())
                foreach (var tr in sk.bones)
                    if (tr != null && tr.position.y > bestY - 9f
                        && Mathf.Abs(tr.position.x - hallRoot.transform.position.x) < 1.6f
                        && tr.position.z < worst) { worst = tr.position.z; pick = tr.position; }
            Debug.Log("[Queen] head bone guess " + pick.ToString("0.0") + " top " + bestY.ToString("0.0"));
            focus = pick + Vector3.up * 0.3f;
            Debug.Log("[Queen] portrait at " + focus.ToString("0.0") + " bounds max " + bounds.max.ToString("0.0"));
            // A fixed viewer in front of the hall, looking up at her.
            focus = new Vector3(hallRoot.transform.position.x,
                hallRoot.transform.position.y + 9.2f,
                hallRoot.transform.position.z + 22f);
            // The camera sits 4 up and 9 behind the hall root and looks at a point 9.2 up and 22
            // ahead, with a narrower 27 degree view.
            shotGo.transform.position = new Vector3(hallRoot.transform.position.x, hallRoot.transform.position.y + 4f, hallRoot.transform.position.z - 9f);
            shotGo.transform.LookAt(focus);
            shot.fieldOfView = 27f;
            shot.farClipPlane = 90f;
            lamp.transform.position = shotGo.transform.position + new Vector3(2f, 2f, 1f);
            // She is posed before the render so the picture shows that pose.
            if (queenFm != null) queenFm.Pose();
            // A 380 by 472 target with a 24-bit depth buffer.
            var rt = new RenderTexture(380, 472, 24);
            shot.targetTexture = rt;
            shot.Render();
            // ReadPixels copies from whichever RenderTexture is active, so it must be set before
            // the copy and cleared after, or later reads would hit this texture.
            RenderTexture.active = rt;
            var pic = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
            pic.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            // Apply uploads the copied pixels so the texture can be drawn.
            pic.Apply();
            RenderTexture.active = null;
            shot.targetTexture = null;
            // The render target, camera and lamp are temporary; only pic is kept.
            Destroy(rt);
            Destroy(shotGo);
            Destroy(lamp.gameObject);
            queenSpeaker = new Speaker { name = "Dragon Brood Queen", art = pic };
            hallSpeakers["Queen"] = queenSpeaker;
        }

        /// <summary>
        /// Picks who speaks a line of text: the Queen when the trimmed text opens with a double
        /// quote or names her, and null otherwise.
        /// </summary>
        Speaker QueenSpeaker(string text)
        {
            string t = text.Trim();
            // For example "  \"Kneel!\"" trims to a string starting with a quote, so it gets
            // queenSpeaker.
            return (t.StartsWith("\"") || t.Contains("Dragon Queen") || t.Contains("Queen recoils"))
                ? queenSpeaker : null;
        }

        /// <summary>
        /// Plays her arrival roars in three bursts about 2.4 and 2.6 seconds apart, using real time
        /// so a paused time scale does not stall them.
        /// </summary>
        IEnumerator QueenRoars()
        {
            Sfx.Play("mroar", 1f, 0.38f); Sfx.Play("mgrowl", 0.9f, 0.45f);
            yield return new WaitForSecondsRealtime(2.4f);
            // Each wait is followed by a check so the roars stop once the hall closes or another
            // hall kind is open.
            if (!hallOn || hallKind != 5) yield break;
            if (queenFm != null) queenFm.Attack();
            Sfx.Play("mroar", 1f, 0.34f); Sfx.Play("deathbig", 0.55f, 0.5f);
            yield return new WaitForSecondsRealtime(2.6f);
            if (!hallOn || hallKind != 5) yield break;
            Sfx.Play("mroar", 1f, 0.3f); Sfx.Play("mgrowl", 1f, 0.4f);
            Sfx.Play("mroar", 0.7f, 0.5f);
        }

        /// <summary>
        /// Holds the screen dark for half a second, then lifts fadeOut from 1 to 0 over about 1.8
        /// seconds.
        /// </summary>
        IEnumerator QueenFadeUp()
        {
            yield return new WaitForSecondsRealtime(0.5f);
            for (float t = 1f; t > 0f; t -= Time.unscaledDeltaTime / 1.8f)
            { fadeOut = Mathf.Clamp01(t); yield return null; }
            // The loop ends with t already at or below zero before it is written, so zero is set
            // here explicitly.
            fadeOut = 0f;
        }

        /// <summary>
        /// Plays the hall's opening: the fade-up, the portrait, and either a short revisit scene or
        /// a zoom towards her maw and back to the hold.
        /// </summary>
        IEnumerator QueenEstablish()
        {
            // The session number taken here lets later steps notice that the hall was closed or
            // replaced while this routine waited.
            int queenSession = arenaSession;
            // The screen starts fully dark; QueenFadeUp lifts it after its own half-second delay.
            fadeOut = 1f;
            StartCoroutine(QueenFadeUp());
            // Two frames pass before the portrait is rendered.
            yield return null; yield return null;
            QueenPortrait();
            arenaSkip = false;
            cineRotInit = false;
            // Camera effect state from any earlier cine is reset before this one.
            cineRoll = 0f; cineShake = 0f; cineHovering = false; cineLookOverride = false; cineBody = null; cineFov = 62f;
            arenaBars = 0f; cineEnding = false;
            // The hold the opening cine ends on.
            hallHoldPos = new Vector3(0, 4f, -8f);
            hallHoldLook = new Vector3(0, 19.5f, 27f);
            // On a revisit she is already dead, so the camera goes straight to a lower hold and
            // the cine is skipped.
            if (queenRevisit)
            {
                hallHoldPos = new Vector3(0f, 3.2f, -3f);
                hallHoldLook = new Vector3(0f, 6f, 22f);
                cineFov = 66f;
                cam.transform.position = pitOrigin + hallHoldPos;
                cam.transform.rotation = Quaternion.LookRotation(hallHoldLook - hallHoldPos);
                // Marking the rotation as initialised with the current rotation keeps the camera
                // from turning from a stale one.
                cineRot = cam.transform.rotation; cineRotInit = true; cineFovNow = cineFov;
                targetPos = pitOrigin + queenPark;
                hallCine = false; cineEnding = true; hallHold = true;
                StartCoroutine(HallHoldLoop());
                Say("The Brood Queen lies dead among her eggs, her guard fallen about her. Your work here is done.");
                Float("Your work here is done.", new Vector2(640, 150), new Color(0.95f, 0.85f, 0.6f), true, 1.3f);
                yield break;
            }
            // overlooking, from the far end - she fills the hall
            cineCamPos = new Vector3(0, 1.6f, -14); cineCamLook = new Vector3(0, 6, 12);
            // The camera starts at the far end, 1.6 up and 14 back, looking towards her.
            cam.transform.position = pitOrigin + cineCamPos;
            cam.transform.rotation = Quaternion.LookRotation(cineCamLook - cineCamPos);
            cineRot = cam.transform.rotation; cineRotInit = true; cineFovNow = 62f;
            targetPos = pitOrigin + cineCamPos;
            yield return new WaitForSecondsRealtime(0.4f);
            if (queenFm != null) queenFm.Attack();
            StartCoroutine(QueenRoars());
            // Each stage runs only if not skipped and the hall is still the same session.
            if (!arenaSkip && queenSession == arenaSession)
                yield return CineFor(4.6f, t => {
                    float u = Ease(t);
                    // closer, stopping outside the maw
                    cineCamPos = Vector3.Lerp(new Vector3(0, 1.6f, -14), new Vector3(0, 1.9f, 2), u);
                    cineCamLook = Vector3.Lerp(new Vector3(0, 6, 12), new Vector3(0, 9, 27), u);
                    cineFov = Mathf.Lerp(62f, 58f, u);
                });
            if (!arenaSkip && queenSession == arenaSession)
                yield return CineFor(3.4f, t => {
                    float u = Ease(t);
                    // pull back to the hold instead of snapping to it
                    cineCamPos = Vector3.Lerp(new Vector3(0, 1.9f, 2), hallHoldPos, u);
                    cineCamLook = Vector3.Lerp(new Vector3(0, 9, 27), hallHoldLook, u);
                    // The second stage ends exactly on hallHoldPos, hallHoldLook and BaseFov, so
                    // the hold takes over without a jump.
                    cineFov = Mathf.Lerp(58f, BaseFov, u);
                });
            // Returning here leaves the flags of whatever hall replaced this one alone.
            if (queenSession != arenaSession) yield break;  // the hall closed under her
            cineEnding = true; arenaSkip = false;
            targetPos = pitOrigin + queenPark;
            hallCine = false;
            hallHold = true;
            StartCoroutine(HallHoldLoop());
        }

        void QueenAfterLoot()
        {
        }

        /// <summary>
        /// Watches for a Dragon Tooth reaching the party while a fight or script runs, then
        /// announces it and the hoard.
        /// </summary>
        IEnumerator QueenAfterLootRoutine()
        {
            // The count before the wait is the baseline; any rise means a tooth was received.
            int before = CountItem("Dragon Tooth");
            bool told = false; float closeAt = 0f;
            yield return new WaitForSecondsRealtime(0.5f);
            // wait while a fight or a script runs, up to four minutes
            for (float t = 0; t < 240f && (state != State.Explore || ScriptRunning || scriptFinishing); t += 0.25f)
            {
                if (!told && CountItem("Dragon Tooth") > before)
                {
                    told = true; closeAt = Time.unscaledTime + 0.9f;
                    string who = "";
                    // The name shown is the first party member holding any Dragon Tooth, not
                    // necessarily the one who just got it.
                    foreach (var h in party)
                        if (h.items.Exists(it => it.name != null && it.name.StartsWith("Dragon Tooth")))
                        { who = h.name; break; }
                    Float("Dragon Tooth received" + (who.Length > 0 ? " by " + who : "") + "!",
                        new Vector2(640, 150), new Color(1, 0.85f, 0.4f), true, 4.5f);
                    Sfx.Play("found", 0.9f, 1f);
                    Say("A Dragon Tooth, torn from the Queen's brood, is given to "
                        + (who.Length > 0 ? who : "the party") + ".");
                }
                // Once the tooth is told and 0.9 seconds have passed, a pending script prompt
                // whose text asks about an item or who gets loot is answered and released.
                if (told && Time.unscaledTime > closeAt && scriptHost != null
                    && state == State.Script && scriptHost.Pending != 0)
                {
                    string snap = scriptHost.Snapshot();
                    if (snap.Contains("Which item") || snap.Contains("Who will get loot"))
                    { scriptHost.KeyAnswer = 141; scriptHost.Release(); closeAt = Time.unscaledTime + 0.6f; }
                }
                yield return new WaitForSecondsRealtime(0.25f);
            }
            yield return new WaitForSecondsRealtime(0.4f);
            Float("The Dragon Brood Queen yields.",
                new Vector2(640, 120), new Color(1, 0.9f, 0.6f), true, 6f);
            Float("Her brood's hoard is yours: " + QueenHoardGold + " gold.",
                new Vector2(640, 165), new Color(1, 0.85f, 0.35f), true, 6f);
        }

        /// <summary>
        /// Counts items, not members, whose name starts with prefix; two members each holding a
        /// "Dragon Tooth" give 2, and items with a null name are skipped.
        /// </summary>
        int CountItem(string prefix)
        {
            int n = 0;
            foreach (var h in party)
                foreach (var item in h.items)
                    if (item.name != null && item.name.StartsWith(prefix)) n++;
            return n;
        }

        /// <summary>
        /// Ends the Queen's own fight: she dies on her eggs, her guard is laid out, the tooth and
        /// gem are handed out and the yield dialog opens.
        /// </summary>
        void QueenVictory()
        {
            // queenWonHandled stops QueenHiveTick from calling this a second time.
            queenWonHandled = true; queenOwnFight = false;
            NoteScriptFightWon(4);
            // she sinks onto her eggs, broken
            vm.R[170] = (byte)(vm.R[170] | 64);                 // talk as dragon
            // The same two registers are cleared in QueenAskFight before the fight starts.
            vm.R[186] = 0; vm.R[187] = 0;
            // Her body was hidden for the fight and is shown again to play her death.
            if (queenBody != null) { queenBody.SetActive(true); if (queenFm != null) queenFm.Die(); }
            QueenLayDead();
            HallHoldEnd();
            // A new hold is set, looking lower than the opening hold, and its loop restarted.
            hallHoldPos = new Vector3(0, 4f, -8f); hallHoldLook = new Vector3(0, 12f, 27f);
            hallHold = true; StartCoroutine(HallHoldLoop());
            // the tooth and the gem, unless the party holds them already
            string winner = "";
            { string nm = ChainTemplate("Dragon Tooth");
              // A tooth is added only when ChainTemplate gives a name and nobody holds one; it
              // goes to the first living member with pack room, and if nobody has room no tooth is
              // given and its line is left out of the text.
              if (nm != null && CountItem("Dragon Tooth") == 0)
                  foreach (var h in party)
                      if (h.Alive && h.items.Count < PackSize)
                      { h.items.Add(new Item { name = nm }); winner = h.name; break; } }
            string winner2 = "";
            { string nm = ChainTemplate("Dragon Gem");
              if (nm != null && CountItem("Dragon Gem") == 0)
                  foreach (var h in party)
                      if (h.Alive && h.items.Count < PackSize)
                      { h.items.Add(new Item { name = nm }); winner2 = h.name; break; } }
            Sfx.Play("found", 0.9f, 1f);
            // The dialog has one choice, which clears it and starts the pull-back.
            questDlg = new QuestDlg
            {
                title = "The Dragon Brood Queen yields",
                text = "The Queen sinks onto her eggs, broken, and her two guards fall beside her. \"I surrender!!\" she hisses. \"If you use the Dragon Gem then I will answer your call... but only in dire need!!\"\n\nHer brood's hoard is yours: " + QueenHoardGold
                    + " gold."
                    + (winner.Length > 0 ? "\n" + winner + " is given a Dragon Tooth, torn from the Queen's brood." : "")
                    + (winner2.Length > 0 ? "\n" + winner2 + " takes the Dragon Gem from her hoard: use it on Namtar's mountain and she will answer." : ""),
                labels = new[] { "Leave the hive" },
                acts = new Action[] { QueenLeaveHive },
            };
        }

        /// <summary>
        /// A blue buff effect over each summoned body.
        /// </summary>
        void QueenPoofSummons()
        {
            // Entries whose body is null are skipped.
            foreach (var kv in summonBodies)
                if (kv.Value != null)
                    Vfx.Spawn("Prefabs/Combat/Magic/Buff/MagicBuffBlue",
                        kv.Value.transform.position + Vector3.up * 0.8f, cam, 1.2f, 4f);
            Sfx.Play("whoosh", 0.7f, 1.4f);
        }

        /// <summary>
        /// Clears the circling brood and lays seven dead guards around the hall; without a hall
        /// root it does nothing.
        /// </summary>
        void QueenLayDead()
        {
            if (hallRoot == null) return;
            var T = hallRoot.transform;
            // The circling brood is put away.
            foreach (var q in queenBrood)
                if (q.t != null) q.t.gameObject.SetActive(false);
            // Clearing the list also stops QueenHiveTick from moving those bodies.
            queenBrood.Clear();
            // Seven of her guard, laid dead about her.
            string[] models = { "Dragon_Usurper_Green", "Dragon_Usurper_Red", "Dragon_Nightmare_Blue",
                "Dragon_SoulEater_Green", "Dragon_Usurper_Purple", "Dragon_Nightmare_Green", "Dragon_SoulEater_Red" };
            // Positions pair with the models by index, so both arrays must keep the same length.
            var spot = new[] { new Vector3(-4.5f, 0, 9), new Vector3(5.2f, 0, 12), new Vector3(-1.5f, 0, 5),
                new Vector3(2.6f, 0, 7), new Vector3(-6.5f, 0, 14), new Vector3(1.2f, 0, 16),
                new Vector3(7f, 0, 6) };
            for (int j = 0; j < models.Length; j++)
            {
                // Each body's yaw steps by 47 degrees from 160, so body 2 faces 254; the last
                // argument is 4.2 for the first two bodies and 2.4 for the rest.
                var g = HallActor(T, "Dead" + j, models[j], spot[j],
                    160 + j * 47, j < 2 ? 4.2f : 2.4f);
                if (g == null) continue;
                // The model handle is looked up by the same name given to HallActor.
                hallModels.TryGetValue("Dead" + j, out var fm);
                // Without a death clip the body is laid on its side.
                if (fm != null) fm.Die();
                if (fm == null || !fm.HasDeathClip)
                {
                    // Tipping 90 degrees on x puts the body on its side, and the small lift keeps
                    // it from sinking into the floor.
                    g.transform.localRotation = Quaternion.Euler(90f, 160 + j * 47, 0);
                    g.transform.localPosition += new Vector3(0, 0.22f, 0);
                }
            }
        }

        /// <summary>
        /// Clears the dialog before the pull-back so it is no longer drawn or read for keys.
        /// </summary>
        void QueenLeaveHive()
        {
            questDlg = null;
            StartCoroutine(QueenPullBack());
        }

        /// <summary>
        /// A pull back from the throne, the hoard said, then a fade back
        /// into the hive.
        /// </summary>
        IEnumerator QueenPullBack()
        {
            // queenPulling marks this routine as running until it has fully faded back in.
            queenPulling = true;
            // The pull-back moves hallHoldPos, which only shows while the hold loop runs, so the
            // loop is started if needed.
            if (!hallHold) { hallHold = true; StartCoroutine(HallHoldLoop()); }
            var p0 = hallHoldPos; var l0 = hallHoldLook; float f0 = cineFov;
            var p1 = new Vector3(0, 2.6f, -11.5f); var l1 = new Vector3(0, 2.2f, 19f);
            // Over seven seconds the hold eases from where it is to a low spot behind the throne
            // with a wider 68 degree view; the skip key stops the move where it is.
            for (float t = 0; t < 7f; t += Time.unscaledDeltaTime)
            {
                if (CineSkipKey()) break;
                float u = Ease(t / 7f);
                hallHoldPos = Vector3.Lerp(p0, p1, u);
                hallHoldLook = Vector3.Lerp(l0, l1, u);
                cineFov = Mathf.Lerp(f0, 68f, u);
                yield return null;
            }
            Float("Her brood's hoard is yours: " + QueenHoardGold + " gold.",
                new Vector2(640, 150), new Color(1, 0.85f, 0.35f), true, BannerLife);
            // the tooth and gem were granted when she yielded
            yield return new WaitForSecondsRealtime(2.2f);
            // Fades to black over about 1.3 seconds, and the hall is left only once the screen is
            // dark.
            for (float t = 0; t < 1f; t += Time.unscaledDeltaTime / 1.3f)
            { fadeOut = Mathf.Clamp01(t); yield return null; }
            fadeOut = 1f;
            // Out of the hall, into the darkened hive.
            LeaveArena();
            // The party is placed in the hive and the hive lit dimmer before the fade back in.
            Pose(6, 5, 0);
            Scenery.DimHive(dungeon != null ? dungeon.transform : null);
            yield return new WaitForSecondsRealtime(0.7f);
            for (float t = 1f; t > 0f; t -= Time.unscaledDeltaTime / 1.8f)
            { fadeOut = Mathf.Clamp01(t); yield return null; }
            fadeOut = 0f; queenPulling = false;
        }

        /// <summary>
        /// The party snaps to its park spot in the hall, facing north, and
        /// the Queen's fight is offered once.
        /// </summary>
        void QueenSettleHive()
        {
            // Any running hold is ended before the camera is snapped to the park spot.
            HallHoldEnd();
            hallCine = false; hallHold = false;
            targetPos = pitOrigin + queenPark;
            // Yaw and facing are both zeroed so the party faces north.
            targetYaw = yaw = 0; dir = 0;
            cam.transform.position = targetPos; cam.transform.rotation = Quaternion.identity;
            // queenFightAsked makes the offer happen once, however often this runs.
            if (!queenFightAsked) { queenFightAsked = true; StartCoroutine(QueenAskFight()); }
        }

        /// <summary>
        /// Starts the Queen's own fight, if the hall is still open and
        /// nothing else is running.
        /// </summary>
        IEnumerator QueenAskFight()
        {
            // After the delay the conditions are checked again, because the hall may have closed
            // or a script started meanwhile.
            yield return new WaitForSecondsRealtime(1.2f);
            if (hallOn && hallKind == 5 && state == State.Explore
                && !ScriptRunning && !scriptFinishing)
            {
                scriptFightGroup = 4;              // the Brood Queen's cast
                // queenOwnFight lets QueenHiveTick know a win here should run QueenVictory.
                queenOwnFight = true; queenWonHandled = false;
                vm.R[186] = 0; vm.R[187] = 0;
                StartFightForScript();
            }
        }

        /// <summary>
        /// Hides her body for the fight, lights the hall with two spots
        /// and roars.
        /// </summary>
        void QueenForFight()
        {
            // Hides her hall body during the fight and arms the end-of-fight watch in
            // QueenHiveTick.
            HallHoldEnd();
            if (queenBody != null) queenBody.SetActive(false);
            // Resetting queenSawCombat means the watch waits for combat to begin before it can see
            // the fight end.
            queenFightOn = true; queenSawCombat = false; queenTurnsSinceDouble = 0;
            if (hallRoot != null)
                foreach (var p in new[] { new Vector3(-5, 12f, 0), new Vector3(5, 12f, 0) })
                {
                    var lt = new GameObject("Queen spot").AddComponent<Light>();
                    lt.transform.SetParent(hallRoot.transform, false);
                    lt.transform.localPosition = p;
                    // Both spots, 5 units either side of centre and 12 up, aim at the point 12 up
                    // and 24 ahead.
                    lt.transform.LookAt(hallRoot.transform.TransformPoint(new Vector3(0, 12f, 24)));
                    lt.type = LightType.Spot; lt.spotAngle = 40f;
                    lt.range = 56f; lt.intensity = 8.5f;
                    lt.color = new Color(1f, 0.9f, 0.8f);
                }
            Sfx.Play("mroar", 1f, 0.33f); Sfx.Play("deathbig", 0.7f, 0.55f);
            Sfx.Play("mgrowl", 0.9f, 0.4f);
        }

        /// <summary>
        /// Runs each frame in the hall: it moves the brood, pulses her smoke, times her breath
        /// attacks and notices when her fight ends.
        /// </summary>
        void QueenHiveTick()
        {
            float t0 = Time.unscaledTime;
            foreach (var q in queenBrood)
            {
                if (q.t == null) continue;
                float a = t0 * q.speed + q.phase;
                // Each brood body traces a figure around its centre: x follows cos(a) at full
                // radius and z follows sin(1.3a) at 0.6 of it, so the path does not close into a
                // plain circle.
                q.t.localPosition = q.centre + new Vector3(Mathf.Cos(a) * q.rad, 0, Mathf.Sin(a * 1.3f) * q.rad * 0.6f);
                // The heading comes from Atan2 of the two motion terms, turned to degrees by
                // 57.29578 per radian and offset by 90.
                q.t.localRotation = Quaternion.Euler(0, 90f - Mathf.Atan2(-Mathf.Sin(a) * q.rad, Mathf.Cos(a * 1.3f) * q.rad) * 57.29578f, 0);
                if (q.fm != null) q.fm.SetWalking(true);
            }
            // her smoke and her breath, while she lives
            if (queenSmoke != null)
            {
                var em = queenSmoke.emission;
                // The smoke rate swings from 14 to 24; negative sine values clamp to zero, so half
                // of each cycle stays at 14.
                em.rateOverTime = 14f + 10f * Mathf.Max(0f, Mathf.Sin(t0 * 0.7f));
            }
            if (queenFm != null && queenBody != null && queenBody.activeSelf && t0 > queenBreath)
            {
                queenFm.Attack();
                // The next breath comes 5 to 9 seconds later, at random.
                queenBreath = t0 + 5f + UnityEngine.Random.value * 4f;
                Sfx.Play("mroar", 0.85f, 0.42f);
                if (UnityEngine.Random.value < 0.6f) Sfx.Play("mgrowl", 0.8f, 0.5f);
            }
            // Her fight, once it is over.
            if (!queenFightOn) return;
            // Combat must be seen first, so a tick just before the fight begins does not count as
            // its end.
            if (state == State.Combat) { queenSawCombat = true; return; }
            if (!queenSawCombat) return;
            queenFightOn = false;
            // The victory runs only for her own fight, once, and only when every foe is dead.
            if (queenOwnFight && !queenWonHandled && foes.TrueForAll(f2 => !f2.Alive)) QueenVictory();
        }

        /// <summary>
        /// An id with no stored stage counts as stage 0.
        /// </summary>
        int QuestStage(string id)
        {
            int stage;
            if (!questStage.TryGetValue(id, out stage)) return 0;
            return stage;
        }

        /// <summary>
        /// Resets quest state for a new map and places the givers that belong to it.
        /// </summary>
        void QuestsOnMap()
        {
            questFolk.Clear();
            questDlg = null;
            // -1 matches no cell, so the first QuestsTick acts on the cell the party starts on.
            questLastCell = -1;
            IrkallaOnMap();
            ClamScratchFlag();
            // Rows are given counted from the other end of the map; on a 16-row map, row 11
            // becomes 16 - 1 - 11 = 4.
            if (map.id == 71) PlaceFolk("marrow", 3, map.height - 1 - 11, Scenery.Role.Peasant);
            if (map.id == 93) PlaceFolk("hollin", 2, map.height - 1 - 2, Scenery.Role.Peasant);
            if (map.id == 101) PlaceFolk("utnapishtim", 6, map.height - 1 - 4, Scenery.Role.Priest);
            if (map.id == 76) PlaceFolk("berengaria", 8, map.height - 1 - 3, Scenery.Role.Priest);
            EnkiduOnMap();
        }

        /// <summary>
        /// Puts a quest giver on the nearest free, open cell around
        /// (nearX, nearY), but never on that cell itself.
        /// </summary>
        void PlaceFolk(string id, int nearX, int nearY, Scenery.Role role)
        {
            // Searches up to 5 cells each way, clamped to the map, for the closest open cell by
            // steps across plus steps down.
            int bestX = -1, bestY = -1;
            // 99 is above the largest distance the window allows, which is 10.
            int best = 99;
            for (int y = Mathf.Max(0, nearY - 5); y <= Mathf.Min(map.height - 1, nearY + 5); y++)
                for (int x = Mathf.Max(0, nearX - 5); x <= Mathf.Min(map.width - 1, nearX + 5); x++)
                {
                    // Only cells whose second byte is zero are used.
                    if (map.Byte2(x, y) != 0) continue;
                    if (x == nearX && y == nearY) continue;
                    bool open = false;
                    // A cell counts as open when at least one of its four sides has edge value 0
                    // or 2.
                    for (int d = 0; d < 4; d++)
                    {
                        int edge = Edge(x, y, d);
                        if (edge == 0 || edge == 2) open = true;
                    }
                    int dist = Mathf.Abs(x - nearX) + Mathf.Abs(y - nearY);
                    // The strict less-than keeps the first cell found at a given distance, so
                    // lower rows and then lower columns win ties.
                    if (open && dist < best) { best = dist; bestX = x; bestY = y; }
                }
            // With no open cell in range the giver is not placed at all.
            if (bestX < 0) return;
            // Cells are keyed as y * width + x, the same key QuestsTick builds from the party's
            // position.
            questFolk[bestY * map.width + bestX] = id;
            string model = id == "marrow" || id == "hollin" ? "BRB_Druid_B_brown"
                : id == "utnapishtim" ? "WK_Mage_B_blue"
                : id == "berengaria" ? "NPC_Character_female_02" : null;
            UnityEngine.Object body = model != null
                ? Scenery.PersonModel(dungeon.transform, DungeonBuilder.CellCenter(bestX, bestY), 180f, 4 + id.Length, role, null, model)
                : null;
            // ReferenceEquals checks for a truly absent object rather than Unity's overloaded
            // null, and any id without a model falls back to Scenery.Person.
            if (ReferenceEquals(body, null))
                body = Scenery.Person(dungeon.transform, DungeonBuilder.CellCenter(bestX, bestY), 180f, 4 + id.Length, role, null);
            body.name = "Quest " + id;
        }

        /// <summary>
        /// Opens a quest when the party enters a giver's cell or a cell next to one, once for each
        /// cell it enters.
        /// </summary>
        void QuestsTick()
        {
            // Nothing happens while a dialog is open, no giver is placed, no map is loaded or the
            // party is moving.
            if (questDlg != null || questFolk.Count == 0 || map == null || Moving()) return;
            int cell = gy * map.width + gx;
            // Remembering the last cell stops a closed dialog from reopening while the party
            // stands still.
            if (cell == questLastCell) return;
            questLastCell = cell;
            string id;
            if (questFolk.TryGetValue(cell, out id)) { OpenQuest(id); return; }
            // a quest giver next door, through an open side: face them
            for (int d = 0; d < 4; d++)
            {
                int edge = Edge(gx, gy, d);
                if (edge != 0 && edge != 2) continue;
                if (!questFolk.TryGetValue((gy + Dy[d]) * map.width + gx + Dx[d], out id)) continue;
                if (dir != d) Turn(d);
                Transform folk = dungeon != null ? dungeon.transform.Find("Quest " + id) : null;
                if (folk != null)
                {
                    // The giver turns to face the camera on the ground plane; the length check
                    // avoids a zero look vector when they overlap.
                    Vector3 toCam = cam.transform.position - folk.position;
                    toCam.y = 0f;
                    if (toCam.sqrMagnitude > 0.01f) folk.rotation = Quaternion.LookRotation(toCam);
                }
                OpenQuest(id);
                return;
            }
        }

        /// <summary>
        /// Returns true whenever a quest dialog is up, even if no key was pressed.
        /// </summary>
        bool QuestInput()
        {
            if (questDlg == null) return false;
            // Keys 1 to 3 choose the first three choices, relying on the Alpha key codes being
            // consecutive.
            for (int i = 0; i < questDlg.labels.Length && i < 3; i++)
                if (Input.GetKeyDown(KeyCode.Alpha1 + i)) { PickQuest(i); break; }
            // questDlg is checked again because picking a choice clears it.
            if (questDlg != null && Input.GetKeyDown(KeyCode.Escape)) questDlg = null;
            return true;
        }

        /// <summary>
        /// The action is read before the dialog is cleared, so an action that opens a new dialog
        /// keeps it.
        /// </summary>
        void PickQuest(int i)
        {
            Action act = questDlg.acts[i];
            questDlg = null;
            if (act != null) act();
        }

        /// <summary>
        /// Draws the open quest dialog over a dimmed screen, and only while exploring.
        /// </summary>
        void DrawQuest()
        {
            if (questDlg == null || state != State.Explore) return;
            var box = new Rect(260, 170, 760, 340);
            GUI.color = new Color(0, 0, 0, 0.55f);
            // A 55 percent black layer darkens the whole 1280 by 720 screen behind the box.
            GUI.DrawTexture(new Rect(0, 0, 1280, 720), white);
            GUI.color = Color.white;
            Box(box);
            GUI.Label(new Rect(box.x + 24, box.y + 14, box.width - 48, 34), questDlg.title, bold);
            var textStyle = new GUIStyle(small) { wordWrap = true, fontSize = 17 };
            GUI.Label(new Rect(box.x + 24, box.y + 58, box.width - 48, 190), questDlg.text, textStyle);
            // Buttons stack 28 pixels apart from 252 below the box top and are numbered from 1 to
            // match the keys.
            for (int i = 0; i < questDlg.labels.Length; i++)
                if (GUI.Button(new Rect(box.x + 24, box.y + 252 + i * 28, box.width - 48, 26),
                    (i + 1) + "   " + questDlg.labels[i], button))
                { PickQuest(i); return; }
        }
    }
}
