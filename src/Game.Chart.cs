/*
 * Builds a walled stone cell and a torch-lit passage under one root at pitOrigin, and plays two
 * camera sequences in it. It also draws a parchment-style chart of the tiles already walked on map
 * 70. CellBuild fills cellDoor, cellCorridorLights, pitBraziers and hallCast, and CellEstablish
 * then animates those same objects. CellEstablish hands off to PrisonEstablish when cellMode is 1,
 * where the actors are hidden. The chart path runs from ChartInput to BuildChart, which paints 8
 * texels per tile and then calls StampChart to ink feature sprites over explored tiles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DragonWars.Vm;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Builds the whole cell scene from boxes, quads, lights and actors. Every position below
        /// is local to hallRoot, so moving pitOrigin moves the whole set.
        /// </summary>
        private void CellBuild()
        {
            // Empties every per-scene collection first, so a rebuild does not keep lights, flames
            // or actors from an earlier build.
            pitFlames.Clear(); pitFlameRate.Clear(); pitBraziers.Clear(); pitFolk.Clear(); pitFolkPos.Clear(); pitAssetFx.Clear(); hallCast.Clear(); hallModels.Clear();
            hallRoot = new GameObject("Cell under Byzanople"); hallRoot.transform.position = pitOrigin;
            Transform parent = hallRoot.transform;
            Material dungeon = HallMat(ProceduralArt.Bricks(new Color(0.36f, 0.34f, 0.31f), 14), Color.white, 2f, 1.5f, 0.05f);
            Material stone = HallMat(ProceduralArt.Bricks(new Color(0.30f, 0.28f, 0.26f), 6), Color.white, 1f, 1f, 0.05f);
            Material floor = HallMat(HallFloorTex(), new Color(0.5f, 0.48f, 0.46f), 2f, 2f, 0.1f);
            Material dark = HallMat(null, new Color(0.24f, 0.15f, 0.08f), 1f, 1f, 0.2f);
            Material iron = HallMat(null, new Color(0.10f, 0.10f, 0.11f), 1f, 1f, 0.4f);
            Material gold = HallMat(null, new Color(0.55f, 0.46f, 0.22f), 1f, 1f, 0.05f);
            pitStoneMat = stone;
            // The floor slab is centred at -0.15 and is 0.3 thick, so its top is exactly y 0. The
            // ceiling at 3.15 has its underside at 3.0, the height of the walls.
            PitBox(parent, new Vector3(0, -0.15f, 0), new Vector3(4.4f, 0.3f, 4.4f), floor);
            PitBox(parent, new Vector3(0, 3.15f, 0), new Vector3(4.4f, 0.3f, 4.4f), stone);       // ceiling
            // The side walls are 4.8 deep rather than 4.4, so they overlap the front and back
            // walls at the corners.
            PitBox(parent, new Vector3(-2.2f, 1.5f, 0), new Vector3(0.4f, 3f, 4.8f), dungeon);
            PitBox(parent, new Vector3(2.2f, 1.5f, 0), new Vector3(0.4f, 3f, 4.8f), dungeon);
            PitBox(parent, new Vector3(0, 1.5f, -2.2f), new Vector3(4.8f, 3f, 0.4f), dungeon);   // back wall
            // Front wall with the open "arch" over the door frame.
            PitBox(parent, new Vector3(-1.55f, 1.5f, 2.2f), new Vector3(1.7f, 3f, 0.4f), dungeon);
            // The left piece spans x -2.4 to -0.7 and this one 0.7 to 2.4, leaving a 1.4 wide gap.
            // The lintel below fills y 2.3 to 3.0 above it, which matches the 2.3 high door.
            PitBox(parent, new Vector3(1.55f, 1.5f, 2.2f), new Vector3(1.7f, 3f, 0.4f), dungeon);
            PitBox(parent, new Vector3(0, 2.65f, 2.2f), new Vector3(1.4f, 0.7f, 0.4f), dungeon);
            // The cell door on a hinged pivot at its jamb.
            var door = new GameObject("Cell door"); door.transform.SetParent(parent, false); door.transform.localPosition = new Vector3(-0.7f, 0f, 2.15f);
            PitBox(door.transform, new Vector3(0.7f, 1.15f, 0), new Vector3(1.4f, 2.3f, 0.12f), dark);     // 1.4 x 2.3 door - narrow, like a cell door should be
            // Three iron straps cross the door at 0.35, 1.1 and 1.95, set slightly proud of the
            // leaf on its inner side.
            foreach (float by in new[] { 0.35f, 1.1f, 1.95f }) PitBox(door.transform, new Vector3(0.7f, by, -0.07f), new Vector3(1.36f, 0.1f, 0.05f), iron);
            PitBox(door.transform, new Vector3(0.7f, 1.7f, -0.075f), new Vector3(0.34f, 0.24f, 0.04f), HallMat(null, Color.black, 1, 1, 0)); // grille
            // Kept in a field so that CellEstablish can rotate this pivot to open the door.
            cellDoor = door.transform;
            // The cell window: a night sky outside, bars over it, and the moon's light on the floor.
            HallQuad(parent, new Vector3(-1.99f, 2.2f, 0.5f), new Vector3(0, -90, 0), new Vector2(0.9f, 0.7f), PitSprite(Texture2D.whiteTexture, new Color(0.20f, 0.30f, 0.60f, 1f), 2500));
            // Four bars spaced 0.2 apart cover z 0.2 to 0.8, the width of the 0.9 wide window
            // quad.
            foreach (float bx in new[] { -0.3f, -0.1f, 0.1f, 0.3f }) PitBox(parent, new Vector3(-1.95f, 2.2f, 0.5f + bx), new Vector3(0.05f, 0.75f, 0.04f), iron);
            HallQuad(parent, new Vector3(-0.9f, 1.15f, 0.5f), new Vector3(0, 0, 38), new Vector2(1.1f, 3.4f), PitSprite(HallShaftTex(), new Color(0.65f, 0.78f, 1f, 0.32f), 3050));   // moonlight falling in
            // The moon light goes into pitBraziers with the torches, so it joins whatever handling
            // that list receives elsewhere.
            var moon = new GameObject("Moon").AddComponent<Light>(); moon.transform.SetParent(parent, false); moon.transform.localPosition = new Vector3(-1.5f, 2.3f, 0.5f);
            moon.type = LightType.Point; moon.range = 6f; moon.intensity = 0.9f; moon.color = new Color(0.55f, 0.65f, 1f); pitBraziers.Add(moon);
            // The straw, the bowl and the stool - the only props a cell has.
            PitBox(parent, new Vector3(-1.25f, 0.06f, -1.2f), new Vector3(1.3f, 0.12f, 0.9f), gold);       // the straw
            PitBox(parent, new Vector3(-0.9f, 0.14f, -1.4f), new Vector3(0.7f, 0.10f, 0.5f), gold);         // the bowl (a box, not worth a flat cylinder)
            PitBox(parent, new Vector3(1.4f, 0.22f, -1.4f), new Vector3(1.4f, 0.12f, 0.5f), dark);             // the stool
            foreach (float sx in new[] { -0.6f, 0.6f }) PitBox(parent, new Vector3(1.4f + sx, 0.1f, -1.4f), new Vector3(0.1f, 0.2f, 0.4f), dark);
            // A squat iron cylinder by the door.
            var stick = GameObject.CreatePrimitive(PrimitiveType.Cylinder); Destroy(stick.GetComponent<Collider>()); stick.transform.SetParent(parent, false);
            stick.transform.localPosition = new Vector3(1.55f, 0.17f, 1.3f); stick.transform.localScale = new Vector3(0.36f, 0.17f, 0.36f); stick.GetComponent<Renderer>().sharedMaterial = iron;
            foreach (float pz in new[] { -0.9f, -0.5f })                                           // shackles on the east wall
            { PitBox(parent, new Vector3(2f, 2.0f, pz), new Vector3(0.06f, 1.0f, 0.04f), iron); PitBox(parent, new Vector3(2f, 1.45f, pz), new Vector3(0.1f, 0.12f, 0.12f), iron); }
            // Passage beyond the cell: floor and ceiling slabs and walls running south.
            PitBox(parent, new Vector3(0, -0.15f, 8.3f), new Vector3(2.8f, 0.3f, 12f), floor);
            PitBox(parent, new Vector3(0, 3.15f, 8.3f), new Vector3(2.8f, 0.3f, 12f), stone);
            foreach (float px in new[] { -1f, 1f })
                PitBox(parent, new Vector3(px * 1.5f, 1.5f, 8.3f), new Vector3(0.3f, 3f, 12f), dungeon);
            // A black wall closes the south end of the passage.
            PitBox(parent, new Vector3(0, 1.5f, 14.4f), new Vector3(3.4f, 3f, 0.3f), HallMat(null, new Color(0.01f, 0.01f, 0.01f), 1, 1, 0));
            // Passage torches stand at z 6.5 and 10.5 on both walls, four in all. Each starts at
            // intensity 0 and stays dark until CellEstablish fades it up.
            var corridorLights = new List<Light>();
            foreach (float torchZ in new[] { 6.5f, 10.5f })
                foreach (float ex in new[] { -1f, 1f })
                {
                    Vector3 sconce = new Vector3(ex * 1.3f, 2.3f, torchZ);
                    PitBox(parent, sconce, new Vector3(0.2f, 0.34f, 0.2f), iron);     // the bracket
                    HallFlame(parent, sconce + Vector3.up * 0.25f, 0.9f);             // and its flame
                    var tl = new GameObject("Passage torch").AddComponent<Light>();
                    // Offsetting by -ex * 0.6 moves each light from the wall sconce at x ±1.3
                    // inward to x ±0.7.
                    tl.transform.SetParent(parent, false); tl.transform.localPosition = sconce + new Vector3(-ex * 0.6f, 0.5f, 0); // toward the middle of the passage
                    tl.type = LightType.Point; tl.range = 6f; tl.intensity = 0f; tl.color = new Color(1f, 0.62f, 0.30f); corridorLights.Add(tl);
                    pitBraziers.Add(tl);
                }
            // A snapshot of the list. The guard loop below re-takes it after each torch it adds.
            cellCorridorLights = corridorLights.ToArray();
            // Dark ambient light and fog for the cell.
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat; RenderSettings.ambientLight = new Color(0.07f, 0.07f, 0.09f);
            RenderSettings.fog = true; RenderSettings.fogMode = FogMode.Exponential; RenderSettings.fogDensity = 0.05f; RenderSettings.fogColor = new Color(0.02f, 0.02f, 0.03f);
            cam.backgroundColor = Color.black;
            // Myrilla in the cell; four guards in the passage.
            HallActor(parent, "Myrilla", "Assassin_4", new Vector3(0, 0, 3.6f), 180, 1.8f);
            var guardAt = new[] { new Vector3(-0.6f, 0f, 4.6f), new Vector3(0.6f, 0f, 4.6f), new Vector3(-0.6f, 0f, 5.9f), new Vector3(0.6f, 0f, 5.9f) };
            string[] guard = { "WK_Spearman_A_blue", "WK_Spearman_B_blue", "WK_Heavy_Infantry_A_blue", "WK_Heavy_Infantry_A_blue" };
            for (int i = 0; i < 4; i++)
            {
                // A guard whose actor could not be made is skipped, and it gets no torch either.
                var g = HallActor(parent, "CG" + i, guard[i], guardAt[i], 180, 1.9f);
                if (g == null) continue;
                // A torch beside each guard.
                Vector3 tp = guardAt[i] + new Vector3(i % 2 == 0 ? -0.5f : 0.5f, 1.55f, 0);
                HallFlame(parent, tp, 0.8f);
                // The "Guard" name prefix matters: CellEstablish uses it to give these lights a
                // peak of 1.1 instead of the passage torches' 1.4.
                var tl = new GameObject("Guard torch").AddComponent<Light>(); tl.transform.SetParent(parent, false);
                tl.transform.localPosition = tp + new Vector3(0, 0.4f, -0.3f);
                tl.type = LightType.Point; tl.range = 5f; tl.intensity = 0f; tl.color = new Color(1f, 0.60f, 0.30f); pitBraziers.Add(tl);
                // Rebuilding the array after each torch keeps cellCorridorLights complete even
                // when some guards were skipped.
                corridorLights.Add(tl); cellCorridorLights = corridorLights.ToArray();
            }
            hallSpeakers.Clear();
            // A portrait of Myrilla, taken close to the camera.
            var myP = hallCast["Myrilla"]; myP.transform.localPosition = new Vector3(0, 0, 0.9f);
            HallPortrait("Myrilla", "Princess Myrilla", 1.62f);
            myP.transform.localPosition = new Vector3(0, 0, 3.6f);
            // In mode 1 the actors still get built and then deactivated, so hallCast keeps its
            // entries.
            if (cellMode == 1)                                                   // the prison below the palace: no Myrilla, no guards, no reveal
                foreach (string nm in new[] { "Myrilla", "CG0", "CG1", "CG2", "CG3" })
                    if (hallCast.TryGetValue(nm, out var ac) && ac != null) ac.SetActive(false);
        }
        // THE PRISON BELOW THE PALACE: arrival in chains through the streets, then the dark.
        private IEnumerator PrisonEstablish()
        {
            // Resets the shared cinematic state left over from any earlier sequence before placing
            // the camera.
            arenaSkip = false; cineRotInit = false;
            cineRoll = 0; cineShake = 0; cineHovering = false; cineLookOverride = false; cineBody = null; cineFov = 64f; arenaBars = 0; cineEnding = false;
            cineCamPos = new Vector3(0.4f, 0.75f, -1.3f); cineCamLook = new Vector3(0.2f, 0.7f, 1.6f);
            // The camera is placed directly, and cineRot is seeded from that placement so the
            // first frames start from this pose.
            cam.transform.position = pitOrigin + cineCamPos; cam.transform.rotation = Quaternion.LookRotation(cineCamLook - cineCamPos);
            cineRot = cam.transform.rotation; cineRotInit = true; cineFovNow = 64f; targetPos = pitOrigin + cineCamPos;
            cineDark = 1f; cineTextColor = new Color(0.92f, 0.88f, 0.80f); cineName = "";
            string[] arrival = { "The heroes are marched in chains through the burning streets of Byzanople.",
                                 "Behind them, the banners of Kingshome rise over the walls.", "Buck Ironhead's dungeons." };
            // Each caption holds for 3.2 seconds of unscaled time, or until the skip key is
            // pressed.
            foreach (string txt in arrival)
            {
                cineText = txt; cineStart = Time.unscaledTime;
                // The armour clank fires when the phase of t * 2.2 wraps past zero within one
                // frame, which gives about 2.2 clanks per second whatever the frame rate.
                for (float t = 0; t < 3.2f && !CineSkipKey(); t += Time.unscaledDeltaTime)
                { if (Mathf.Repeat(t * 2.2f, 1f) < Time.unscaledDeltaTime * 2.2f) Sfx.Play("armorhit", 0.18f, 0.35f + 0.05f * UnityEngine.Random.value); yield return null; }
            }
            cineText = null;
            Sfx.Play("armorhit", 0.9f, 0.3f); Sfx.Play("whoosh", 0.8f, 0.35f);
            // Darkness lifts from 1 to 0.3, then eases to 0.12 while the view rises, and finally
            // returns to 1 before the arena is left.
            yield return CineFor(1.6f, t => { cineDark = Mathf.Lerp(1f, 0.3f, Ease(t)); cineCamPos = new Vector3(0.4f, 0.75f, -1.3f); cineCamLook = new Vector3(0.2f, 0.9f, 1.6f); });
            cineText = "Days pass in the dark..."; cineStart = Time.unscaledTime;
            yield return CineFor(3.4f, t => { cineDark = Mathf.Lerp(0.3f, 0.12f, t); cineCamPos = new Vector3(0.4f, Mathf.Lerp(0.75f, 1.35f, Ease(t)), -1.3f); cineCamLook = new Vector3(0f, 1.2f, 1.6f); });
            cineText = null;
            yield return CineFor(1.3f, t => cineDark = Mathf.Lerp(0.12f, 1f, t));
            // cineDark is cleared and cineEnding is set before LeaveArena is called.
            cineText = null; cineEnding = true; cineDark = 0f; hallCine = false;
            LeaveArena();
        }

        private IEnumerator CellEstablish()
        {
            // Mode 1 plays the prison sequence in place of the cell reveal and ends here.
            if (cellMode == 1) { yield return PrisonEstablish(); yield break; }
            arenaSkip = false; cineRotInit = false;
            cineRoll = 0; cineShake = 0; cineHovering = false; cineLookOverride = false; cineBody = null; cineFov = 64f; arenaBars = 0; cineEnding = false;
            hallHoldPos = new Vector3(0.1f, 1.55f, -1.2f); hallHoldLook = new Vector3(0f, 1.4f, 1.1f);
            cineCamPos = new Vector3(0.4f, 0.75f, -1.3f);                                       // low, below her eye line
            cineCamLook = new Vector3(0.2f, 0.5f, 1.6f);                                        // down the empty cell
            cam.transform.position = pitOrigin + cineCamPos;
            cam.transform.rotation = Quaternion.LookRotation(cineCamLook - cineCamPos);
            cineRot = cam.transform.rotation; cineRotInit = true; cineFovNow = 64f;
            targetPos = pitOrigin + cineCamPos;
            // my stays null if Myrilla is missing. Every use below checks for that.
            hallCast.TryGetValue("Myrilla", out var my);
            cineName = "";
            cineText = "Hours pass in the dark...";
            cineStart = Time.unscaledTime;
            cineJitter = 0f; cineTextColor = new Color(0.9f, 0.88f, 0.82f);
            // Waking in the dark and looking around - slow handheld drift.
            yield return CineFor(3.6f, t => {
                float e = Ease(t);
                cineCamPos = new Vector3(0.4f + Mathf.Sin(Time.unscaledTime * 0.5f) * 0.04f, 0.75f + Mathf.Sin(Time.unscaledTime * 0.7f) * 0.02f, -1.3f);
                cineCamLook = Vector3.Lerp(new Vector3(0.2f, 0.5f, 1.6f), new Vector3(-0.6f, 1.6f, 0.5f), e * 0.4f);   // up the wall
            });
            cineText = null;
            // Then the view rises.
            if (!arenaSkip)
                yield return CineFor(4.2f, t => {
                    cineCamPos = new Vector3(0.4f, Mathf.Lerp(0.75f, 1.2f, Ease(t)), -1.3f);       // standing up under the low vault
                    cineCamLook = Vector3.Lerp(new Vector3(-0.2f, 1.1f, 0.9f), new Vector3(0f, 1.4f, 2.2f), Ease(t));
                    // The corridor torches catch and the flicker starts up - firelight on stone,
                    // not a menu light switched on.
                    float lit = Mathf.Clamp01((t - 0.15f) * 1.4f);
                    if (cellCorridorLights != null)
                        foreach (var tl in cellCorridorLights)
                            if (tl != null) tl.intensity = (tl.name.StartsWith("Guard") ? 1.1f : 1.4f) * lit * lit * (0.8f + 0.2f * Mathf.PerlinNoise(Time.unscaledTime * 5f, 2f));
                    // This is the same wrap test as in the prison sequence, here about seven
                    // clanks over the move, with volume rising from 0.08 to 0.26.
                    if (Mathf.Repeat(t * 7f, 1f) < Time.unscaledDeltaTime * 7f) Sfx.Play("armorhit", 0.08f + 0.18f * t, 0.45f);
                });
            // A short beat before the door opens.
            if (!arenaSkip) { Sfx.Play("armorhit", 0.5f, 0.35f); yield return new WaitForSecondsRealtime(0.7f); Sfx.Play("whoosh", 0.8f, 0.4f); }
            // The cell door swings open.
            yield return CineFor(1.6f, t => { float e = Ease(t); if (cellDoor != null) cellDoor.localRotation = Quaternion.Euler(0, -105f * e, 0); cineCamPos = new Vector3(0.3f, Mathf.Lerp(1.2f, 1.5f, e), -1.3f); cineCamLook = new Vector3(0, 1.5f, 2.6f); });
            // The end angle is pinned here, so the door finishes fully open whatever t the last
            // frame reached.
            if (cellDoor != null) cellDoor.localRotation = Quaternion.Euler(0, -105f, 0);
            // Once the door is open, Myrilla and the guards walk in.
            var guards = new List<Transform>();
            for (int i = 0; i < 4; i++)
                if (hallCast.TryGetValue("CG" + i, out var g) && g != null) guards.Add(g.transform);
            // Myrilla walks from z 3.6 to 0.9 with a bob of |sin(14t)| × 0.03 that fades to zero
            // as t reaches 1. The camera moves to hallHoldPos over the same span.
            yield return CineFor(2.4f, t => {
                float e = Ease(t);
                if (my != null) my.transform.localPosition = new Vector3(0, Mathf.Abs(Mathf.Sin(t * 14)) * 0.03f * (1 - t), Mathf.Lerp(3.6f, 0.9f, e));
                for (int i = 0; i < guards.Count; i++)
                {
                    var p = guards[i].localPosition;
                    // The first two transforms in the list go from 4.6 to 2.7 and the rest from
                    // 5.9 to 4. The list position picks the row, not the CG number, so a missing
                    // guard moves the later guards up a row.
                    guards[i].localPosition = new Vector3(p.x, 0, Mathf.Lerp(i < 2 ? 4.6f : 5.9f, i < 2 ? 2.7f : 4f, e));
                }
                cineCamPos = Vector3.Lerp(new Vector3(0.3f, 1.5f, -1.3f), hallHoldPos, e);
                cineCamLook = Vector3.Lerp(new Vector3(0, 1.5f, 2.6f), new Vector3(0f, 1.5f, 0.9f), e);
            });
            // Myrilla is snapped to her final spot, as the door was.
            if (my != null) my.transform.localPosition = new Vector3(0, 0f, 0.9f);
            cineEnding = true; arenaSkip = false;
            targetPos = pitOrigin + new Vector3(0, 1.55f, -1.2f); hallCine = false;
            // The hold pose is changed to sit behind and above her shoulder, looking down, before
            // HallHoldLoop starts.
            hallHoldPos = new Vector3(0.1f, 1.75f, -1.75f); hallHoldLook = new Vector3(0f, 0.45f, 1f);
            // Hold the camera behind her shoulder while the step script runs.
            hallHold = true; StartCoroutine(HallHoldLoop());
            // The half-second real-time pause comes before register 187 is set and the step script
            // runs.
            yield return new WaitForSecondsRealtime(0.5f);
            vm.R[187] = 1;
            cellEscort = true;
            // The step script runs for the player's current tile and facing.
            RunStepScript(gx, gy, dir);
        }
        // On map 70, [T] toggles a drawn chart of the tiles already walked; [T] again or
        // [Esc] closes it. The colours follow the map's ft codes.
        private bool ChartAvailable => map != null && map.id == 70 && state == State.Explore;
        private void ChartInput()
        {
            // Leaving the map or Explore state forces the chart closed, so it does not reappear on
            // return.
            if (!ChartAvailable) { chartOpen = false; return; }
            // The texture is rebuilt on each opening, so tiles explored since the last look
            // appear.
            if (Input.GetKeyDown(KeyCode.T)) { chartOpen = !chartOpen; if (chartOpen) BuildChart(); }
            else if (chartOpen && Input.GetKeyDown(KeyCode.Escape)) chartOpen = false;
        }

        // The chart's colours: land tints, paper and ink.
        private void BuildChart()
        {
            int w = map.width, h = map.height;
            // Each tile covers 8×8 texels, so a 32×32 map gives a 256×256 texture.
            int pd = w * 8, ph = h * 8;
            chartTex = new Texture2D(pd, ph, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[pd * ph];
            Color[] tint = { new Color(0.55f, 0.66f, 0.72f), new Color(0.62f, 0.68f, 0.38f), new Color(0.74f, 0.60f, 0.36f), new Color(0.50f, 0.60f, 0.34f),
                             new Color(0.42f, 0.52f, 0.30f), new Color(0.62f, 0.60f, 0.55f), new Color(0.72f, 0.68f, 0.58f), new Color(0.80f, 0.78f, 0.70f) };
            Color paper = new Color(0.90f, 0.82f, 0.62f), ink = new Color(0.22f, 0.13f, 0.07f);
            // The land type is bits 4 to 6 of Byte1, from 0 to 7. For example, (0xA3 >> 4) & 7 is
            // 2. Anything off the map counts as 0, which the chart treats as water.
            Func<int, int, int> cellFt = (cx, cy) => cx < 0 || cy < 0 || cx >= w || cy >= h ? 0 : (map.Byte1(cx, cy) >> 4) & 7;
            Func<float, float, float> noise = (a, b) => Mathf.PerlinNoise(a * 0.11f + 7.3f, b * 0.11f + 1.9f);
            // Each sample point is pushed by up to ±4.5 texels of smooth noise before its tile is
            // looked up, so coastlines wobble instead of following the 8-texel grid.
            Func<float, float, bool> land = (fx, fy) =>
            { float wob = (noise(fx, fy) - 0.5f) * 9f, woc = (noise(fx + 50f, fy + 20f) - 0.5f) * 9f; return cellFt(Mathf.FloorToInt((fx + wob) / 8f), Mathf.FloorToInt((fy + woc) / 8f)) != 0; };
            for (int Y = 0; Y < ph; Y++)            // texture rows run bottom-up; the world runs top-down
                for (int X = 0; X < pd; X++)
                {
                    // Texture row Y maps to world row ph-1-Y, so map row 0 is drawn at the top of
                    // the chart.
                    int cx = X / 8, cy = (ph - 1 - Y) / 8; float fx = X, fy = ph - 1 - Y;
                    bool lnd = land(fx, fy);
                    int type = cellFt(cx, cy);
                    // Explored state is kept per tile, not per texel.
                    bool seen = cx < w && cy < h && explored[cx, cy];
                    // The paper grain mixes a fine noise of up to ±0.05 with a coarse one of up to
                    // ±0.08.
                    float g = ((noise(X * 1.7f, fy * 1.7f) - 0.5f) * 0.10f) + ((noise(X * 0.18f, fy * 0.18f) - 0.5f) * 0.16f);
                    Color c;
                    // Water is paper tinted halfway toward tint[0]. A sparse diagonal hatch,
                    // thinned further by noise, is inked in at 12 percent.
                    if (!lnd) { c = Color.Lerp(paper, tint[0], 0.5f); if ((X / 5 + (int)fy / 3) % 9 == 0 && noise(X * 0.5f, fy * 0.5f) > 0.5f) c = Color.Lerp(c, ink, 0.12f); }
                    else c = seen ? Color.Lerp(paper, tint[type], 0.62f) : Color.Lerp(paper, new Color(0.96f, 0.90f, 0.74f), 0.5f);
                    // the coastline: an ink edge at every shore, deeper on the land side
                    float edge = 0f;
                    // Probes 2 texels right, left, down and up. Any probe that lands on the other
                    // side of the land/water test marks this texel as shore.
                    for (int sx = 0; sx < 4; sx++) { int sy = sx == 0 ? 2 : sx == 1 ? -2 : 0, sz = sx == 2 ? 2 : sx == 3 ? -2 : 0; if (land(fx + sy, fy + sz) != lnd) edge = 1f; }
                    // Shore texels on the land side take 80 percent ink and those on the water
                    // side 12 percent, which gives the coast line a heavy inner edge.
                    if (edge > 0) c = Color.Lerp(c, ink, lnd ? 0.8f : 0.12f);
                    // Blue takes only 80 percent of the grain, so the grain leans warm. The
                    // three-argument Color has alpha 1.
                    c = new Color(Mathf.Clamp01(c.r + g), Mathf.Clamp01(c.g + g), Mathf.Clamp01(c.b + g * 0.8f));
                    px[Y * pd + X] = c;
                }
            // Stamps go on after the base colours, so their ink covers coastlines and hatching
            // alike.
            StampChart(px, pd, ph, 8, w, h, ink);            // ink the landmarks
            chartTex.SetPixels32(px);
            chartTex.Apply();
        }

        // Chart art: feature sprites, alpha as coverage, downsampled to the stamp size and
        // drawn in ink over the cells already sighted.
        private static float[] ChartStamp(string name, int size)
        {
            // The cache key joins name and size. A failed load caches null, so it is not tried
            // again, and callers must check for null.
            string k = name + size; if (stampCache.TryGetValue(k, out var c)) return c;
            var tex = Resources.Load<Texture2D>("DragonWars/chart/" + name);
            if (tex != null && tex.isReadable)
            {
                var src = tex.GetPixels32();
                // S is the block of source texels behind one stamp texel. For example, a 160 wide
                // texture at size 40 gives S 4, so 16 texels are averaged.
                int S = tex.width / size; c = new float[size * size];
                for (int by = 0; by < size; by++) for (int bx = 0; bx < size; bx++)
                    { float s = 0; for (int y = 0; y < S; y++) for (int x = 0; x < S; x++) s += src[(by * S + y) * tex.width + bx * S + x].a;
                      // Multiplying by 4 before clamping gives full coverage to any block whose
                      // mean alpha is 25 percent or more.
                      c[by * size + bx] = Mathf.Clamp01(s / (S * S * 255f) * 4f); }   // art is transparent at the edge
            }
            return stampCache[k] = c;
        }
        /// <summary>
        /// Inks feature sprites into px, a W×H buffer with Z texels per tile, for each explored
        /// tile of the w×h map whose type is not 0.
        /// </summary>
        private void StampChart(Color32[] px, int W, int H, int Z, int w, int h, Color ink)
        {
            string[] mount = { "mount1", "mount2", "mount3", "mount4" }, tree = { "tree1", "tree2", "tree3", "tree4" };
            for (int b = 0; b < h; b++)
                for (int a = 0; a < w; a++)
                {
                    if (!explored[a, b]) continue;
                    int t = map.Byte1(a, b) >> 4 & 7;
                    if (t == 0) continue;
                    // This is a spatial hash of the tile coordinates, masked to be non-negative.
                    // Each rebuild therefore picks the same stamp, variant and jitter for a given
                    // tile.
                    int r = (a * 73856093) ^ (b * 19349663); r = (r ^ (r >> 13)) & 0x7fffffff;
                    bool lg = t == 2 || t >= 5;                       // these types get large mountain stamps; the rest small trees
                    // Large types get a stamp on 26 percent of their tiles, the rest on 10
                    // percent.
                    if (r % 100 >= (lg ? 26 : 10)) continue;          // sparse - a chart, not a map
                    // Stamps are 40 or 24 texels, far wider than a tile, so they spill onto
                    // neighbouring tiles.
                    int pz = lg ? 40 : 24;
                    // Bits 8 and 9 of the hash choose one of the four variants.
                    var st = ChartStamp((lg ? mount : tree)[r >> 8 & 3], pz);
                    if (st == null || st.Length == 0) continue;
                    // Each stamp is centred on its tile, then jittered by -3 to +3 texels on each
                    // axis. For example, with Z 8 and pz 40, tile a=3 starts at 3*8+4-20 = 8
                    // before jitter. The row uses h-1-b to match BuildChart's flip.
                    int ox = a * Z + Z / 2 - pz / 2 + (r >> 4) % 7 - 3, oy = (h - 1 - b) * Z + Z / 2 - pz / 2 + (r >> 11) % 7 - 3;
                    for (int j = 0; j < pz; j++)                      // stamp rows and texture rows both run bottom-up
                        for (int i = 0; i < pz; i++)
                        {
                            // Coverage is capped at 0.85, so even solid stamp texels let some
                            // paper show through.
                            float cov = st[j * pz + i] * 0.85f; if (cov <= 0) continue;
                            int X = ox + i, Y = oy + j;
                            // Texels that fall outside the texture are clipped. This matters for
                            // stamps near the chart's edge.
                            if (X < 0 || Y < 0 || X >= W || Y >= H) continue;
                            var under = px[Y * W + X];
                            px[Y * W + X] = new Color32((byte)Mathf.Lerp(under.r, ink.r * 255f, cov),
                                (byte)Mathf.Lerp(under.g, ink.g * 255f, cov), (byte)Mathf.Lerp(under.b, ink.b * 255f, cov), 255);
                        }
                }
        }
        /// <summary>
        /// Draws a 1-pixel halo in six offset directions, leaving out the two remaining diagonals,
        /// then the ink text on top. GUI.color is restored afterwards.
        /// </summary>
        private static void ChartLabel(Rect r, string t, GUIStyle ink, GUIStyle halo)
        {
            var c = GUI.color;
            foreach (var o in new Vector2[] { new Vector2(-1, 0), new Vector2(1, 0), new Vector2(0, -1), new Vector2(0, 1), new Vector2(-1, -1), new Vector2(1, 1) })
                GUI.Label(new Rect(r.x + o.x, r.y + o.y, r.width, r.height), t, halo);
            GUI.Label(r, t, ink); GUI.color = c;
        }
    }
}
