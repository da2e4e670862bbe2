/*
 * Builds and runs the set-piece encounters that replace the dungeon view: HallBegin saves the
 * party's place, hides the dungeon, builds the scene picked by hallKind, parks the camera and can
 * start an opening cutscene. HallActor places the cast figures and records them in hallCast and
 * hallModels. HallPortrait reads those figures back to make the speaker art that HallSpeaker and
 * DrawHallCine show. The cutscenes hand off to HallHoldLoop, a slow camera sway that runs until
 * HallHoldEnd. HallThreat then plays the ruler's lines and starts the fight, and HallRush drives
 * its opening charge. A separate coroutine runs one VM slot against the saved game and logs what
 * happens to the party's health.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DragonWars.Vm;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

namespace DragonWars
{
    /// <summary>
    /// The hall encounters: their cast, portraits and cutscenes, the fight opener, the cutscene overlay
    /// and the campfire probe on the saved game.
    /// </summary>
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Stands a stone pillar at p with a bowl, a flame and a warm point light on top; the light
        /// goes into pitBraziers so HallTick can flicker it each frame, replacing the intensity of
        /// 1.5 set here.
        /// </summary>
        void HallBrazier(Transform root, Vector3 p, float height, Material stone)
        {
            // PitBox is given the box centre, so raising it by half the height puts the pillar's
            // base on p.
            PitBox(root, p + Vector3.up * height * 0.5f, new Vector3(0.75f, height, 0.75f), stone);
            var bowl = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // The bowl is decoration only, so its collider is dropped.
            Destroy(bowl.GetComponent<Collider>());
            bowl.transform.SetParent(root, false);
            bowl.transform.localPosition = p + Vector3.up * (height + 0.12f);
            bowl.transform.localScale = new Vector3(1.2f, 0.14f, 1.2f);
            bowl.GetComponent<Renderer>().sharedMaterial = stone;
            HallFlame(root, p + Vector3.up * (height + 0.25f), 2.4f);
            var l = new GameObject("Brazier light").AddComponent<Light>();
            l.transform.SetParent(root, false);
            l.transform.localPosition = p + Vector3.up * (height + 1.3f);
            l.type = LightType.Point; l.range = 15f; l.intensity = 1.5f; l.color = new Color(1f, 0.6f, 0.3f);
            pitBraziers.Add(l);
        }

        // A bust portrait, rendered once out of the built model.
        void HallPortrait(string castName, string display, float eye)
        {
            // Works only on a figure HallActor has already placed; an unknown or destroyed name
            // leaves no portrait.
            if (!hallCast.TryGetValue(castName, out var g) || g == null) return;
            var camGo = new GameObject("Portrait camera");
            var c = camGo.AddComponent<Camera>();
            // Disabled so the camera draws only on the single Render call below, never as part of
            // the normal frame.
            c.enabled = false;
            c.clearFlags = CameraClearFlags.SolidColor;
            c.backgroundColor = new Color(0.20f, 0.12f, 0.10f, 1f);
            // The far plane of 3.3 sits just past the figure, 2.5 in front of the face, so the
            // scenery behind drops out and only the solid background colour shows.
            c.fieldOfView = 27f; c.nearClipPlane = 0.05f; c.farClipPlane = 3.3f;
            var l = new GameObject("Portrait light").AddComponent<Light>();
            l.type = LightType.Point; l.range = 8f; l.intensity = 1.6f; l.color = new Color(1f, 0.9f, 0.8f);
            // eye is the face height above the figure's feet, for example 1.85 for Jordan and 1.62
            // for Myrilla.
            var face = g.transform.position + Vector3.up * eye;
            camGo.transform.position = face + g.transform.forward * 2.5f + Vector3.up * 0.0f;
            camGo.transform.LookAt(face + Vector3.down * 0.12f);
            l.transform.position = camGo.transform.position + Vector3.up * 0.8f + g.transform.right * 0.5f;
            // A 380 by 472 portrait-shaped target with a 24-bit depth buffer.
            var rt = new RenderTexture(380, 472, 24);
            c.targetTexture = rt;
            c.Render();
            // ReadPixels copies from whichever render texture is active, so the target is made
            // active for the copy and cleared again after it.
            RenderTexture.active = rt;
            var tex = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            tex.Apply();
            RenderTexture.active = null;
            c.targetTexture = null;
            Destroy(rt);
            Destroy(camGo);
            Destroy(l.gameObject);
            // Only the Texture2D is kept; the camera, light and render texture are destroyed
            // above.
            hallSpeakers[castName] = new Speaker { name = display, art = tex };
        }

        // Who is talking, given whichever panel the player is reading right now.
        Speaker HallSpeaker(string text)
        {
            // The phrase checks below test the panel text, so it is trimmed first to let
            // StartsWith see a leading quote mark.
            var t = text.Trim();
            // Kinds 4 and 5 choose their own speakers; the rest are resolved here by matching
            // phrases.
            if (hallKind == 4) return NergalSpeaker(t);
            if (hallKind == 5) return QueenSpeaker(t);
            // On the ridge, Buck takes a few narrated lines and Jordan takes quoted speech; any
            // other panel has no speaker, and null is returned.
            if (hallKind == 3)
            {
                if (t.Contains("cowering in the shadows") || t.Contains("final defeat of Jordan"))
                    return hallSpeakers.TryGetValue("Buck", out var buck) ? buck : null;
                return hallSpeakers.TryGetValue("Jordan", out var jordan) && (t.StartsWith("\"") || t.Contains("Prince Jordan is here")) ? jordan : null;
            }
            // Kinds 1 and 2 and kinds 6 to 8 all fall here and use Myrilla's portrait.
            if (hallKind >= 1)
                return hallSpeakers.TryGetValue("Myrilla", out var myrilla) && (t.Contains("woman") || t.StartsWith("\"") || t.Contains("Myrolla")) ? myrilla : null;
            // Kind 0, the hall itself: Jordan speaks only on quoted lines or the line that
            // announces him.
            return hallSpeakers.TryGetValue("Jordan", out var spk) && (t.StartsWith("\"") || t.Contains("Prince Jordan awaits")) ? spk : null;
        }

        // One figure of the hall's cast: a foe model, posed, scaled to the given height and stood on the floor.
        GameObject HallActor(Transform parent, string name, string key, Vector3 pos, float yaw, float height)
        {
            // Returns null without placing anything when the catalog or the model is missing, so
            // callers must allow for a missing figure.
            var catalog = FoeModels.Get();
            var m = catalog != null ? catalog.Find(key) : null;
            // A host object carries the placement and yaw, so the model under it can be scaled and
            // lifted without changing them.
            if (m == null || m.prefab == null) { Debug.Log("Hall: no model " + key); return null; }
            var host = new GameObject(name);
            host.transform.SetParent(parent, false);
            host.transform.localPosition = pos;
            host.transform.localRotation = Quaternion.Euler(0, yaw, 0);
            var g = Instantiate(m.prefab, host.transform);
            g.transform.localRotation = Quaternion.identity;
            g.transform.localPosition = Vector3.zero;
            FoeModels.FixShaders(g, m);
            // Mask and hood parts are hidden before the bounds are measured, so they add nothing
            // to the measured height.
            foreach (var r in g.GetComponentsInChildren<Renderer>(true))
            {
                var n = r.name.ToLowerInvariant();
                if (n.Contains("mask") || n.Contains("hood")) r.enabled = false;
            }
            // The random start offset between 0 and 3 keeps figures that share a model from
            // animating in step.
            var anim = FoeModel.Attach(g, m, Random.value * 3f);
            if (anim != null) anim.Pose();
            // Height comes from the combined world bounds of the enabled renderers, taken in the
            // posed state and before any scaling.
            bool any = false; Bounds b = default;
            foreach (var r in g.GetComponentsInChildren<Renderer>())
                if (r.enabled) { if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds); }
            // Falls back to 1.8 when nothing is visible or the bounds are flat.
            float h = any && b.size.y > 0.01f ? b.size.y : 1.8f;
            // For example, a model measured 1.2 tall with a height of 2.15 gives s of about 1.79.
            float s = height / h;
            g.transform.localScale = Vector3.one * s;
            // The bounds were measured at the model's own size, so the gap from the host down to
            // the model's lowest point is multiplied by s; moving the model by that amount puts
            // its lowest point level with the host, on the floor.
            g.transform.localPosition =
                new Vector3(0, -(b.min.y - host.transform.position.y) * s, 0);
            Debug.Log("Hall cast " + name + " " + key + " h " + h.ToString("0.00") + " k " + s.ToString("0.00")
                      + " renderers " + g.GetComponentsInChildren<Renderer>().Length + " world " + host.transform.position.ToString("0.0"));
            // A later figure with the same name replaces the earlier entry in the lookup.
            hallCast[name] = host;
            if (anim != null) hallModels[name] = anim;
            return host;
        }

        /// <summary>
        /// Places the whole cast of the hall by name; HallSpeaker, HallPortrait and HallForFight
        /// later look them up by these names.
        /// </summary>
        void HallPeople(Transform root)
        {
            // floor level 0, just behind the dais
            HallActor(root, "Jordan", "WK_Heavy_Infantry_B_purple", new Vector3(0, 0f, 17.2f), 180f, 2.15f);
            HallActor(root, "Myrilla", "Assassin_4", new Vector3(2.7f, 0f, 16.8f), 205f, 1.8f);
            HallActor(root, "Mage", "WK_Mage_A_blue", new Vector3(-4.1f, 0f, 15.4f), 90f, 1.85f);
            HallActor(root, "Priest", "WK_Priest_B_white", new Vector3(4.2f, 0f, 14.3f), -90f, 1.85f);
            HallActor(root, "Captain", "WK_Heavy_Infantry_A_blue", new Vector3(-2.4f, 0f, 12.8f), 20f, 1.95f);

            // two guards on the dais, then three pairs along the walls
            HallActor(root, "DaisGuardL", "WK_Spearman_A_blue", new Vector3(-3.8f, 0.9f, 23.4f), 180f, 1.9f);
            HallActor(root, "DaisGuardR", "WK_Spearman_B_blue", new Vector3(3.8f, 0.9f, 23.4f), 180f, 1.9f);
            // Three rows at z of 1, 9 and 17, mirrored at x of plus and minus 10.4, each turned
            // inward; pi switches the models between rows.
            int pi = 0;
            foreach (float gz in new[] { 1f, 9f, 17f })
            {
                HallActor(root, "WallGuardL" + pi, pi % 2 == 0 ? "WK_Heavy_Infantry_A_blue" : "WK_Light_Infantry_A_blue",
                    new Vector3(-10.4f, 0f, gz), 90f, 1.95f);
                HallActor(root, "WallGuardR" + pi, pi % 2 == 0 ? "WK_Light_Infantry_B_blue" : "WK_Heavy_Infantry_A_blue",
                    new Vector3(10.4f, 0f, gz), -90f, 1.95f);
                pi++;
            }

            // the pair at the door
            HallActor(root, "DoorGuardL", "WK_Spearman_A_blue", new Vector3(-2.9f, 0, -13.2f), 0f, 1.9f);
            HallActor(root, "DoorGuardR", "WK_Spearman_B_blue", new Vector3(2.9f, 0, -13.2f), 0f, 1.9f);
        }

        // The hall council is due on map 105 at (7,3), until either of its flags is set.
        bool HallCouncilDue(int x, int y) =>
            map != null && map.id == 105 && x == 7 && y == 3 && !arenaOn
            && !vm.GetFlag(36, 0x99) && !vm.GetFlag(109, 0x99);

        void HallBegin(bool council, int kind = 0)
        {
            // An encounter already running blocks a second start, so the saved position below is
            // not overwritten.
            if (arenaOn) return;
            arenaOn = true; hallOn = true; hallKind = kind;
            // Keeps the party's place, heading and facing from before the encounter.
            arenaSavedTarget = targetPos; arenaSavedYaw = targetYaw; arenaSavedDir = dir;
            // The respawn point is one step back against the current facing, so the party is
            // returned outside the ridge square.
            if (kind == 3 && map != null)
            {
                // the ridge sends the party back one step from where it came in
                respawnMapId = map.id;
                respawnX = gx - Dx[dir]; respawnY = gy - Dy[dir]; respawnDir = dir;
            }

            // the hall replaces the dungeon and its torch
            if (dungeon != null) dungeon.SetActive(false);
            if (torch != null) torch.enabled = false;

            // Any kind without a builder of its own, including 0, gets the hall.
            if (kind == 1) TunnelBuild();
            else if (kind == 2) CellBuild();
            else if (kind == 3) RidgeBuild();
            else if (kind == 4) NergalBuild();
            else if (kind == 5) QueenBuild();
            else if (kind == 6) GemBuild();
            else if (kind == 7) TempleBuild();
            else if (kind == 8) TavernBuild();
            else HallBuild();
            // Every scene is reached at the same offset from pitOrigin, facing yaw 0.
            targetPos = pitOrigin + hallPark;
            targetYaw = yaw = 0;
            dir = 0;
            cam.transform.position = targetPos;
            cam.transform.rotation = Quaternion.identity;
            // Starts fully faded.
            fade = 1f;

            // The portraits are made only for the hall, after the build that places its cast;
            // hallSpeakers is cleared first so portraits from an earlier visit are not reused.
            if (kind == 0)
            {
                hallSpeakers.Clear();
                HallPortrait("Jordan", "Prince Jordan", 1.85f);
                HallPortrait("Myrilla", "Princess Myrilla", 1.62f);
            }

            // Without council, the scene is entered with no cutscene and no camera hold.
            if (council)
            {
                hallCine = true;
                // Kinds 6 to 8 have no opening of their own here and use the hall's.
                StartCoroutine(kind == 5 ? QueenEstablish()
                             : kind == 4 ? NergalEstablish()
                             : kind == 3 ? RidgeEstablish()
                             : kind == 2 ? CellEstablish()
                             : kind == 1 ? TunnelEstablish()
                             :             HallEstablish());
            }
        }

        // ---- the entrance ceremony ----

        IEnumerator HallEstablish()
        {
            // In order: take in the hall, turn to the door as it opens, walk down between the guards,
            // then close in on the throne and hold there until input.
            arenaSkip = false;
            // Resets every camera-effect field another cutscene may have left set, before the
            // first shot.
            cineRotInit = false; cineRoll = 0; cineShake = 0; cineHovering = false; cineLookOverride = false; cineBody = null;
            cineFov = 60f;
            arenaBars = 0;
            cineEnding = false;
            hallHoldPos = new Vector3(0f, 3.0f, 6.0f);
            hallHoldLook = new Vector3(0, 0, 11.9f);

            // The doors start shut for the turn that opens them.
            HallDoorAngle(0f);
            cineCamPos = new Vector3(0f, 1.7f, -24f);              // the hall, the floor level
            cineCamLook = new Vector3(0f, 2.5f, -15f);
            cam.transform.position = pitOrigin + cineCamPos;
            cam.transform.rotation = Quaternion.LookRotation(cineCamLook - cineCamPos);
            cineRot = cam.transform.rotation; cineRotInit = true; cineFovNow = 60f;
            targetPos = pitOrigin + cineCamPos;

            // Uses real time, so the opening plays even while game time is paused.
            yield return new WaitForSecondsRealtime(0.3f);
            yield return CineFor(1.2f, t =>                        // pause: take in the space
                cineCamPos = new Vector3(0f, 1.7f, -24f + t * 0.8f));
            // Each later stage checks arenaSkip, so a skip drops every remaining stage and falls
            // through to the hold.
            if (!arenaSkip)
            {
                Sfx.Play("whoosh", 0.7f, 0.45f);
                yield return CineFor(3.2f, t =>                    // bearing around to face the door
                {
                    float e = Ease(t);
                    HallDoorAngle(e);                              // the leaves swing open as we turn
                    cineCamPos = Vector3.Lerp(new Vector3(0f, 1.7f, -23.2f), new Vector3(0f, 1.75f, -19.5f), e);
                    cineCamLook = Vector3.Lerp(new Vector3(0f, 2.5f, -15f), new Vector3(0f, 2.3f, 0f), e * e);
                });
            }
            // Set outside the skip check, so skipping still leaves the doors fully open.
            HallDoorAngle(1f);
            if (!arenaSkip)
            {
                yield return CineFor(3.6f, t =>                    // between the guards, to the dais steps
                {
                    float e = Ease(t);
                    cineCamPos = Vector3.Lerp(new Vector3(0f, 1.75f, -19.5f), new Vector3(0f, 1.6f, -4.5f), e);
                    cineCamLook = Vector3.Lerp(new Vector3(0f, 2.3f, 0f), new Vector3(0f, 2f, 15f), e);
                });
            }
            if (!arenaSkip)
            {
                yield return CineFor(3.4f, t =>              // the figure on the throne, close
                {
                    float e = Ease(t);
                    cineCamPos = Vector3.Lerp(new Vector3(0f, 1.6f, -4.5f), hallHoldPos, e);
                    cineCamLook = Vector3.Lerp(new Vector3(0f, 2f, 15f), hallHoldLook, e);
                    cineFov = Mathf.Lerp(60f, 62f, e);
                });
            }
            // Lets the camera ease toward hallHoldPos instead of cutting to it.
            cineEnding = true;                                     // ease toward rest, then hold until input

            // The skip is spent here, so it does not also cut short the next cutscene.
            arenaSkip = false;
            targetPos = pitOrigin + hallPark;
            hallCine = false;
            hallHold = true;
            // The hold loop takes over the camera until HallHoldEnd or HallThreat's fight.
            StartCoroutine(HallHoldLoop());
        }

        /// <summary>
        /// Sways the camera gently about hallHoldPos and hallHoldLook once per frame until the
        /// encounter ends or the hold is released.
        /// </summary>
        IEnumerator HallHoldLoop()
        {
            cineRotInit = false;
            cineRot = cam.transform.rotation;
            cineRotInit = true;
            cineFovNow = cam.fieldOfView;
            // The cell widens the view to 80 and the tunnel to 68; every other kind uses 62.
            cineFov = hallKind == 2 ? 80f : (hallKind == 1 ? 68f : 62f);
            cineEnding = true;
            cineLookOverride = false; cineBody = null;
            cineRoll = 0; cineShake = 0;
            // Checked on every frame, so clearing either flag stops the loop at the next frame.
            while (hallOn && hallHold)
            {
                float t = Time.unscaledTime;
                // Three sine waves with unlike rates keep the drift from settling into a repeating
                // pattern; it spans up to 0.35 sideways, 0.05 up and 0.4 forward.
                cineCamPos = hallHoldPos + new Vector3(
                    Mathf.Sin(t * 0.23f) * 0.35f,
                    Mathf.Sin(t * 0.17f) * 0.05f,
                    Mathf.Sin(t * 0.11f) * 0.4f);
                cineCamLook = hallHoldLook + new Vector3(Mathf.Sin(t * 0.19f) * 0.3f, 0f, 0f);
                CineCamStep(Time.unscaledDeltaTime);
                yield return null;
            }
            cineRotInit = false;
        }

        /// <summary>
        /// Calling it when no hold is running does nothing.
        /// </summary>
        void HallHoldEnd()
        {
            if (!hallHold) return;
            hallHold = false;
            cineRotInit = false;
            // The camera snaps back to the parked spot, and the hold loop ends on its next frame
            // check.
            cam.transform.position = targetPos;
            cam.transform.rotation = Quaternion.identity;
        }

        // Before the fight: end the hold and hide the figures who come on as foes.
        void HallForFight()
        {
            // The figures are hidden because these same people appear as the foes of the fight.
            HallHoldEnd();
            // The tunnel hides Myrilla and her escort; every other kind hides Jordan, the dais
            // guards and the captain.
            foreach (var n in hallKind == 1 ? new[] { "Myrilla", "TCaptain", "TF0", "TF1", "TF2", "TF3" }
                                            : new[] { "Jordan", "DaisGuardL", "DaisGuardR", "Captain" })
                if (hallCast.TryGetValue(n, out var g) && g != null) g.SetActive(false);
        }

        // The ruler's threat: attack pose, two spoken lines, then the fight starts.
        IEnumerator HallThreat()
        {
            // Restarts the hold if it has ended, since the close-up below relies on the hold loop
            // to move the camera.
            if (!hallHold) { hallHold = true; StartCoroutine(HallHoldLoop()); }
            hallCine = true;
            cineEnding = false;
            arenaSkip = false;
            cineText = null;
            // In the tunnel Myrilla speaks; in any other kind Jordan does.
            bool tun = hallKind == 1;

            string who = tun ? "Myrilla" : "Jordan";
            hallHoldPos = tun ? new Vector3(0.5f, 2.0f, 10.8f) : new Vector3(0.5f, 2.15f, 12.3f);
            hallHoldLook = tun ? new Vector3(0f, 1.6f, 15.5f) : new Vector3(0f, 1.95f, 17.2f);
            cineFov = 40f; cineHovering = false; cineLookOverride = false; cineBody = null;

            yield return new WaitForSecondsRealtime(0.9f);
            if (hallModels.TryGetValue(who, out var fm)) fm.Attack();
            Sfx.Play("mroar", 0.7f, 0.7f);
            // Each line carries its text, its shake amount and its colour; a shake above zero
            // marks a shout.
            var lines = tun
                ? new[] { ("I had hoped to spare you this.", 0f, new Color(0.97f, 0.92f, 0.85f)),
                    ("TAKE THEM!", 0.045f, new Color(1.0f, 0.8f, 0.5f)) }
                : new[] { ("Very well. If you will not be my ally...", 0f, new Color(0.97f, 0.92f, 0.85f)),
                    ("THEN YOU ARE MY ENEMY!", 0.045f, new Color(1.0f, 0.8f, 0.5f)) };
            foreach (var ln in lines)
            {
                cineName = tun ? "PRINCESS MYRILLA" : "PRINCE JORDAN";
                cineText = ln.Item1;
                cineStart = Time.unscaledTime;
                cineJitter = ln.Item2;
                cineTextColor = ln.Item3;
                // A shout shakes the camera and adds a second roar.
                if (ln.Item2 > 0)
                {
                    cineShake = 0.05f;
                    Sfx.Play("mroar", 0.9f, 0.6f);
                }
                // Waits out the line's reading time less 0.4 seconds, or less if the skip key is
                // pressed, then pauses briefly.
                for (float t = 0; t < CineLineTime(ln.Item1) - 0.4f && !CineSkipKey(); t += Time.unscaledDeltaTime)
                    yield return null;
                yield return new WaitForSecondsRealtime(ln.Item2 > 0 ? 0.5f : 0.35f);
            }
            cineText = null;
            cineJitter = 0f;
            yield return new WaitForSecondsRealtime(0.7f);

            hallCine = false;
            // The flag and half fade are set before the fight starts, for the fight opening to
            // pick up.
            hallRushPending = true;
            fade = 0.5f;
            StartFightForScript();
        }

        // The foes rush toward the camera as the fight opens.
        IEnumerator HallRush()
        {
            // busy stays set during the charge and is cleared when it ends.
            busy = true;
            // Flattened to the ground plane so the foes run level toward the camera, 9.5 units
            // forward.
            Vector3 d = cam.transform.forward; d.y = 0; d = d.normalized * 9.5f;
            foreach (var fa in actors)
                if (fa != null) fa.WalkIn(d, 2.1f, 0f);
            Sfx.Play("mroar", 0.9f, 0.8f);
            Sfx.Play("whoosh", 0.6f, 0.9f);
            // Counts in game time and stops early if combat ends first.
            for (float t = 0; t < 2.2f && state == State.Combat; t += Time.deltaTime) yield return null;
            busy = false;
        }

        /// <summary>
        /// Called once per frame during an encounter: it runs the scene's own per-frame work, ends
        /// encounters that have been left, and flickers the braziers.
        /// </summary>
        void HallTick()
        {
            if (hallKind == 3)
            {
                RidgeTick();
            }
            if (hallKind == 4) NergalTick();
            if (hallKind == 5) QueenHiveTick();
            if (hallKind == 6) GemTick();
            if (hallKind == 7) TempleTick();
            if (hallKind == 8) TavernTick();
            // wandering too far from the pit ends the encounter
            if (hallKind >= 4 && state == State.Explore && !hallCine
                && (cam.transform.position - pitOrigin).magnitude > 300f)
                LeaveArena();

            // Each brazier samples the noise at its own offset, so they flicker out of step; the
            // intensity stays near 0.94 to 1.46.
            float k = Time.unscaledTime;
            for (int i = 0; i < pitBraziers.Count; i++)
                if (pitBraziers[i] != null)
                    pitBraziers[i].intensity = 1.2f * (0.78f + Mathf.PerlinNoise(k * 4f + i * 3f, 0.4f) * 0.44f);
        }

        // Cutscene overlay: darkness, letterbox bars, captions and the speaker's dialog box.
        void DrawHallCine()
        {
            // Drawn on a layout 1280 wide and 720 high; the bands are far wider than that so they
            // still cover wide screens.
            if (cineDark > 0.001f)
            {
                GUI.color = new Color(0f, 0f, 0.01f, Mathf.Clamp01(cineDark));
                GUI.DrawTexture(new Rect(-3000, -10, 7300, 740), white);
                GUI.color = Color.white;
            }
            // The bar grows to 64 pixels at the top and the bottom as arenaBars goes from 0 to 1.
            if (arenaBars > 0.001f)
            {
                // plain black bands, top and bottom
                GUI.color = Color.black;
                float bar = 64f * Mathf.SmoothStep(0f, 1f, arenaBars);
                GUI.DrawTexture(new Rect(-3000, -10, 7300, bar + 10), white);
                GUI.DrawTexture(new Rect(-3000, 720 - bar, 7300, bar + 10), white);
                GUI.color = Color.white;
            }
            // With no speaker name the text is shown as a centred caption; otherwise it goes into
            // the dialog box below.
            if (cineText != null && string.IsNullOrEmpty(cineName))
            {
                // Typed out at 30 characters per second from cineStart; for example, after 0.5
                // seconds the first 15 characters show.
                int shown = Mathf.Min(cineText.Length, (int)((Time.unscaledTime - cineStart) * 30f));
                var ts = new GUIStyle(title) { fontSize = 34, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Italic };
                ts.normal.textColor = cineTextColor;
                GUI.color = new Color(0, 0, 0, 0.6f);
                // The dark copy two pixels lower makes a drop shadow under the caption.
                GUI.Label(new Rect(2, 322, 1280, 70), cineText.Substring(0, shown), ts);
                GUI.color = Color.white;
                GUI.Label(new Rect(0, 320, 1280, 70), cineText.Substring(0, shown), ts);
            }
            else if (cineText != null)
            {
                // The dialog box types faster, at 44 characters per second.
                float sp = 44f;
                // the dialog box and its words judder while the figure shouts
                float sx = cineJitter > 0f ? UnityEngine.Random.Range(-cineJitter, cineJitter) * 60f : 0f;
                // For a shout of 0.045 the offset ranges up to 2.7 pixels each way, fresh on every
                // draw.
                float sy = cineJitter > 0f ? UnityEngine.Random.Range(-cineJitter, cineJitter) * 60f : 0f;
                GUI.color = new Color(0.03f, 0.03f, 0.08f, 0.86f);
                // The backing moves only 40 percent of the offset, and the gold rules do not move,
                // so the frame holds steady while the words shake.
                GUI.DrawTexture(new Rect(170 + sx * 0.4f, 506 + sy * 0.4f, 940, 124), white);
                GUI.color = new Color(0.85f, 0.68f, 0.25f);
                GUI.DrawTexture(new Rect(170, 506, 940, 2), white);
                GUI.DrawTexture(new Rect(170, 628, 940, 2), white);
                GUI.color = Color.white;
                // The portrait follows the kind alone: Myrilla in the tunnel, Jordan elsewhere;
                // with no portrait the box is drawn without one.
                hallSpeakers.TryGetValue(hallKind == 1 ? "Myrilla" : "Jordan", out var spk);
                if (spk != null) GUI.DrawTexture(new Rect(186, 518, 100, 100), spk.art, ScaleMode.ScaleAndCrop, true);
                var ns = new GUIStyle(title) { fontSize = 22, alignment = TextAnchor.UpperLeft };
                ns.normal.textColor = new Color(0.95f, 0.78f, 0.35f);
                GUI.Label(new Rect(306 + sx, 512 + sy, 780, 30), cineName, ns);
                int shown = Mathf.Min(cineText.Length, (int)((Time.unscaledTime - cineStart) * sp));
                var s = new GUIStyle(body) { fontSize = 26, wordWrap = true, fontStyle = FontStyle.Bold };
                s.normal.textColor = cineTextColor;
                GUI.Label(new Rect(306 + sx, 548 + sy, 780, 80), cineText.Substring(0, shown), s);
            }
            // The skip hint is drawn on every call, with or without a cutscene line.
            var sk = new GUIStyle(small) { alignment = TextAnchor.MiddleRight, fontSize = 15 };
            sk.normal.textColor = new Color(0.8f, 0.78f, 0.78f);
            GUI.Label(new Rect(800, 690, 460, 24), "Space: skip", sk);
        }

        // ---------------------------------------------------------------------------------- probes

        // Campfire probe on the saved game: runs slot 3 for each facing, unarmed and armed, and logs
        // the party's health before and after.
        IEnumerator FireTestTour(string logPath)
        {
            // Loads the VM state stored in the first save slot; a missing file or bad data throws
            // out of the coroutine.
            byte[] savedv = Convert.FromBase64String(JsonUtility.FromJson<SaveData>(
                File.ReadAllText(Path.Combine(Application.persistentDataPath, "save1.json"))).vm);
            // A single host is reused, so its mode and text buffers are cleared before each run.
            var host = new HealHost();
            var probe = new DwVm(dwData, host);
            var cmap = Array.Find(file.maps, m => m.id == 72);
            // Makes eight runs in all: four facings, each unarmed and armed, all before the one
            // yield at the end.
            for (int facing = 0; facing < 4; facing++)
            {
                for (int u = 0; u < 2; u++)
                {
                    // Each run starts from a fresh VM loaded with the same saved state, so no run
                    // sees the effects of another.
                    host.Mode = 0; host.Text.Length = 0; host.Changes.Length = 0;
                    probe.Reset();
                    probe.LoadState(savedv);
                    probe.MaxSteps = 30000;
                    int before = 0, after = 0;
                    // Adds each of the four members' 16-bit value at offset 20 of their party
                    // record.
                    for (int i = 0; i < 4; i++) before += U16(probe.PartyMem, i * MemberSize + 20);
                    probe.R[0] = (byte)(cmap.height - 1 - 5); probe.R[1] = 10;
                    probe.R[3] = (byte)facing;
                    probe.R[62] = (byte)(u == 1 ? 2 : 0);
                    probe.R[63] = 2;
                    string wrap = "";
                    // A failing run is caught and its message is added to that run's log line, so
                    // the remaining runs still happen.
                    try { probe.RunSlot(3); } catch (System.Exception ex) { wrap = " <" + ex.Message + ">"; }
                    for (int i = 0; i < 4; i++) after += U16(probe.PartyMem, i * MemberSize + 20);
                    // Line breaks in the host's text are turned to spaces so each run takes one
                    // log line.
                    AppendLogLine(logPath, "campfire on the real save: facing " + facing + " armed " + u + ": health " + before + "->" + after
                        + " | " + host.Text.ToString().Replace("\r", " ").Replace("\n", " ") + wrap);
                }
            }
            yield return null;
        }

        // ---- little-endian 16-bit access to VM memory ----
        static int U16(byte[] m, int off) => m[off] | (m[off + 1] << 8);
        /// <summary>
        /// Writes the low byte first; for example, 300 is stored as 0x2C then 0x01, and U16 reads
        /// it back as 300.
        /// </summary>
        static void SetU16(byte[] m, int off, int v)
        {
            // Bits above 16 are dropped by the byte casts.
            m[off] = (byte)(v & 0xff); m[off + 1] = (byte)(v >> 8);
        }

        /// <summary>
        /// Creates the file on the first write and adds to it afterwards.
        /// </summary>
        static void AppendLogLine(string path, string line) => File.AppendAllText(path, line + Environment.NewLine);

        // ------------------------------------------------------------------ the hall help overlay
        void HelpInput()
        {
            // F1 does nothing on the title screen or while a GUI control holds keyboard focus;
            // Escape only closes the help, never opens it.
            if (Input.GetKeyDown(KeyCode.F1) && state != State.Title
                && GUIUtility.keyboardControl == 0)              // never inside a text box
                helpOpen = !helpOpen;
            else if (helpOpen && Input.GetKeyDown(KeyCode.Escape)) helpOpen = false;
        }
    }
}
