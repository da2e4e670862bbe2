/*
 * Builds and plays five quest cutscenes as coroutines, and adds two lookups that supply text for
 * their captions. The films share one pattern. FilmBegin opens the film, then the fog, ambient
 * light and camera background are set and scenery is built under FR. The party is placed with
 * FilmParty and its start spots are saved with FilmSpots. Each numbered beat then sets a note,
 * frames the camera and yields a FilmRun whose per-frame callback takes a progress k, used as a
 * 0-to-1 fraction, to move actors and write the shared filmPos, filmLook, filmBlack, filmWhite or
 * filmShake fields. FilmEnd closes the film.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// Films of the quest's later steps: the voyage, the sunken ruins, the dragon of Lansk, the
    /// skull at the forge and the sword on the Isle of Woe.
    /// </summary>
    public partial class Game : MonoBehaviour
    {
        /// <summary>The hint the game keeps for an item, by the start of its name.</summary>
        static string ItemHint(string key)
        {
            // Scans ItemHints in order, where each entry holds its key at index 0 and its hint at
            // index 1, and returns the first match. The test is exact string equality, so a caller
            // passing "Freedom Sw" finds only an entry whose key is exactly "Freedom Sw". A later
            // entry with the same key is never reached.
            foreach (string[] h in ItemHints) if (h[0] == key) return h[1];
            // No entry matched, so the caller gets null.
            return null;
        }

        /// <summary>The second half of a film's title: the line under it on the reel's card.</summary>
        static string FilmSubtitle(string id)
        {
            string t;
            // An id missing from FilmTitles yields null rather than an exception.
            if (!FilmTitles.TryGetValue(id, out t)) return null;
            // Only the first bar splits the title, so "A|B|C" yields "B|C". A title with no bar
            // yields null, just as a missing id does.
            int bar = t.IndexOf('|');
            return bar >= 0 ? t.Substring(bar + 1) : null;
        }

        // ---------- a voyage ----------

        /// <summary>
        /// A crossing by sea: a ship under sail, or a rowing boat when boat is set, carrying the
        /// party over open water to dest (the reel passes none) and on to landfall.
        /// </summary>
        IEnumerator FilmVoyage(string dest, bool boat)
        {
            // Opens the film under the id "voyage". The third argument is 1 here, while the other
            // films in this file pass 0.
            FilmBegin("voyage", true, 1, false);
            // Fog and camera background share one colour, so far islands fade into the sky with no
            // hard edge.
            RenderSettings.fogColor = new Color(0.6f, 0.68f, 0.76f); RenderSettings.fogDensity = 0.004f;
            RenderSettings.ambientLight = new Color(0.5f, 0.52f, 0.56f);
            cam.backgroundColor = RenderSettings.fogColor;
            // The sea texture repeats 120 times in each direction across the large disc, which
            // keeps the waves small at deck height.
            Material sea = new Material(Shader.Find("Standard"))
            {
                mainTexture = ProceduralArt.Water(new Color(0.05f, 0.22f, 0.36f), new Color(0.5f, 0.72f, 0.86f), 4),
                mainTextureScale = new Vector2(120f, 120f)
            };
            // "_Glossiness" is the Standard shader's smoothness, and 0.86 makes the sun glint on
            // the water.
            sea.SetFloat("_Glossiness", 0.86f);
            Material rock = FilmRock(new Color(0.36f, 0.38f, 0.32f), 4, 6f);
            Material sand = FilmRock(new Color(0.7f, 0.64f, 0.5f), 9, 8f);
            Material hull = FilmMat(new Color(0.3f, 0.2f, 0.12f), 0.2f, 0f);
            Material deck = new Material(Shader.Find("Standard"))
            {
                mainTexture = ProceduralArt.Planks(new Color(0.5f, 0.38f, 0.24f), 6),
                mainTextureScale = new Vector2(2f, 4f)
            };
            Material canvas = FilmMat(new Color(0.86f, 0.82f, 0.72f), 0.05f, 0f);
            FilmSun(new Vector3(30f, 140f, 0f), new Color(1f, 0.94f, 0.82f), 1.2f);
            PitObj("Sea", FR, FilmDisc(500f, 0f, 40, 0f), sea);

            // Islands on the horizon, and the shore the crossing ends at.
            var rng = new System.Random(boat ? 21 : 12);
            // The seed is fixed per vessel type, 21 for the boat and 12 for the ship, so the
            // islands fall in the same places on every play but differ between the two crossings.
            for (int i = 0; i < 9; i++)
            {
                float a = i / 9f * Mathf.PI * 2f + 0.4f, d = 150f + (float)rng.NextDouble() * 120f;
                PitObj("Island", FR, PitCone(16f + (float)rng.NextDouble() * 20f, 2f, -2f, 6f + (float)rng.NextDouble() * 18f, 8, true, false, 4f), rock)
                    .transform.localPosition = new Vector3(Mathf.Sin(a) * d, 0f, 60f + Mathf.Cos(a) * d);
            }
            // The beach at z 150 and the shore cone at z 176 lie beyond z1 = 118, where the vessel
            // stops, so the film ends short of landfall, in open water before the coast.
            FilmBox(new Vector3(0f, 0.2f, 150f), new Vector3(90f, 0.6f, 14f), sand);
            PitObj("Shore", FR, PitCone(40f, 8f, -1f, 22f, 10, true, false, 5f), rock).transform.localPosition = new Vector3(-6f, 0f, 176f);

            // The vessel, rocking on the swell.
            Transform ship = new GameObject("Vessel").transform;
            // Passing false to SetParent keeps the new object's local values, so every later
            // position on the vessel is given in FR's space.
            ship.SetParent(FR, false);
            float deckY;
            // deckY is the height the party stands at. It is used here for the party's placement
            // and again for the deck camera in beat 2.
            if (boat)
            {
                deckY = 0.36f;
                FilmBox(new Vector3(0f, 0.16f, 0f), new Vector3(1.4f, 0.22f, 3.4f), hull, ship);
                foreach (float x in new[] { -0.66f, 0.66f })
                    FilmBox(new Vector3(x, 0.4f, 0f), new Vector3(0.1f, 0.4f, 3.4f), hull, ship);
                foreach (float z in new[] { -1.7f, 1.7f })
                    FilmBox(new Vector3(0f, 0.4f, z), new Vector3(1.4f, 0.4f, 0.1f), hull, ship);
                // Three thwarts at z -1, 0 and 1, laid just under the gunwales at y 0.38.
                for (int i = 0; i < 3; i++)
                    FilmBox(new Vector3(0f, 0.38f, -1f + i), new Vector3(1.3f, 0.05f, 0.26f), deck, ship);
                // Two thin cylinders are set out at x ±1.2 and tilted 70 degrees in pitch and ±60
                // degrees in roll, one over each side.
                foreach (float x in new[] { -1f, 1f })
                    FilmPrim(PrimitiveType.Cylinder, new Vector3(x * 1.2f, 0.3f, 0.2f), new Vector3(0.05f, 0.9f, 0.05f), deck, ship)
                        .transform.localRotation = Quaternion.Euler(70f, 0f, x * 60f);
                // A post near the stern at z -1.5, with a glowing sphere 1.5 up on the same line.
                FilmBox(new Vector3(0f, 0.9f, -1.5f), new Vector3(0.06f, 1.1f, 0.06f), hull, ship);
                FilmPrim(PrimitiveType.Sphere, new Vector3(0f, 1.5f, -1.5f), Vector3.one * 0.16f, FilmGlow(new Color(1f, 0.8f, 0.45f), 1.2f), ship);
            }
            else
            {
                // deckY is 1.05 because the hull box (y 0.3, height 1.4) tops out at 1.0 and the
                // 0.1-thick deck above it at y 1.0 tops out at 1.05.
                deckY = 1.05f;
                FilmBox(new Vector3(0f, 0.3f, 0f), new Vector3(3.2f, 1.4f, 10f), hull, ship);
                FilmBox(new Vector3(0f, 1f, 0f), new Vector3(3f, 0.1f, 9.6f), deck, ship);
                // The bow block is turned 45 degrees so that one corner points forward along +z.
                FilmBox(new Vector3(0f, 0.55f, 5.4f), new Vector3(2.2f, 1.1f, 2.2f), hull, ship)
                    .transform.localRotation = Quaternion.Euler(0f, 45f, 0f);
                // A raised block at the stern, z -4.2, taller than the deck.
                FilmBox(new Vector3(0f, 1.6f, -4.2f), new Vector3(3f, 1.2f, 2.2f), hull, ship);
                foreach (float x in new[] { -1.55f, 1.55f })
                    FilmBox(new Vector3(x, 1.3f, 0.5f), new Vector3(0.1f, 0.5f, 8f), hull, ship);
                // A Unity cylinder is 2 units tall at scale 1, so a y scale of 5 makes a 10-unit
                // mast running from y 0.8 to 10.8.
                FilmPrim(PrimitiveType.Cylinder, new Vector3(0f, 5.8f, 0.6f), new Vector3(0.2f, 5f, 0.2f), hull, ship);
                // The yard crosses the mast at y 8.6, above the sail quads, which span roughly y
                // 4.1 to 8.5.
                FilmBox(new Vector3(0f, 8.6f, 0.6f), new Vector3(5f, 0.16f, 0.16f), hull, ship);
                // Two faces, so the sail is seen from before and behind.
                HallQuad(ship, new Vector3(0f, 6.3f, 0.75f), new Vector3(0f, 180f, 0f), new Vector2(4.6f, 4.4f), canvas);
                // The two quads sit 0.05 apart along z so that their surfaces do not fight for the
                // same depth.
                HallQuad(ship, new Vector3(0f, 6.3f, 0.7f), Vector3.zero, new Vector2(4.6f, 4.4f), canvas);
                // A spar pitched up 18 degrees off the bow at z 7.2.
                FilmBox(new Vector3(0f, 1.1f, 7.2f), new Vector3(0.12f, 0.12f, 3f), hull, ship)
                    .transform.localRotation = Quaternion.Euler(-18f, 0f, 0f);
            }
            ship.gameObject.AddComponent<FerryBob>().baseY = 0f;
            // The wake sits just aft of each hull: at -1.8 for the boat, whose stern is at -1.7,
            // and at -5.4 for the ship, whose hull ends at -5. The smaller boat also gets a
            // smaller spread value.
            PitEmitter(ship, new Vector3(0f, 0.1f, boat ? -1.8f : -5.4f), boat ? 0.4f : 1.2f, 26f,
                new Vector2(0.5f, 1.2f), new Vector2(1.5f, 2.6f), 0.2f,
                PitGrad(Color.white, new Color(0.9f, 0.95f, 1f), new Color(0.8f, 0.9f, 1f), 0.45f), 0f, true);

            // The party stands on the deck at deckY, a little aft of centre. The last argument is
            // smaller for the boat (0.45 against 0.8), to suit its narrower deck.
            List<GameObject> heroes = FilmParty(new Vector3(0f, deckY, boat ? -0.3f : -1.2f), 0f, boat ? 0.45f : 0.8f);
            // These start spots are what FilmWalk offsets from, so they must be captured before
            // the vessel moves.
            List<Vector3> from = FilmSpots(heroes);
            FilmSound("WIND_Storm_Blowing_Howling_03_loop_mono", 0.1f, 1f, true);
            // The crossing runs on one clock, from open water to the shore.
            float z0 = 0f, z1 = 118f, total = 16.5f, clock = 0f;
            // Each call advances the shared clock by dt, capped at total, and places the ship at
            // z0 + (z1 − z0)·clock/total. The crossing therefore spans 16.5 s of accumulated time
            // however the beats divide it. After beat 1's 7 s, z is about 118·7/16.5 ≈ 50. Because
            // the clock is capped, the ship holds at 118 if the beats run longer.
            System.Action<float> sail = dt =>
            {
                clock = Mathf.Min(total, clock + dt);
                float z = Mathf.Lerp(z0, z1, clock / total);
                Vector3 p = ship.localPosition; p.z = z; ship.localPosition = p;
                // The heroes are moved by the ship's own distance travelled, so they ride on the
                // deck instead of being left behind in the water.
                FilmWalk(heroes, from, new Vector3(0f, 0f, z - z0), 1f, false);
            };

            // 1. Alongside, the sea wide around.
            FilmNote(Sentences(BeatText("dilmun"), 1, 1));
            FilmCam(new Vector3(22f, 7f, -14f), new Vector3(0f, 2f, 4f), 58f, true);
            // Every beat calls sail before reading ship.localPosition.z, so the camera follows
            // this frame's position rather than the last one. unscaledDeltaTime keeps the crossing
            // going even when Time.timeScale is zero.
            yield return FilmRun(7f, k =>
            {
                sail(Time.unscaledDeltaTime);
                float z = ship.localPosition.z;
                // The camera swings in from 22 to 12 to the side and drops from 7 to 3.5 in
                // height, using eased progress. Its trailing distance closes from 14 to 6 behind
                // the ship using raw k, so that part moves at a constant rate.
                filmPos = new Vector3(Mathf.Lerp(22f, 12f, Ease(k)), Mathf.Lerp(7f, 3.5f, Ease(k)), z - Mathf.Lerp(14f, 6f, k));
                filmLook = new Vector3(0f, 2f, z + 4f);
            });

            // 2. On board, looking ahead; where they are bound.
            FilmNote(dest ?? Sentences(Guide[1].how, 1, 1));
            // A null dest falls back to the first sentence of Guide[1].how.
            yield return FilmRun(ReadSecs(filmCap, 5f, 7f), k =>
            {
                sail(Time.unscaledDeltaTime);
                float z = ship.localPosition.z;
                // The camera sits just behind the party at deck height plus 1.9, closer for the
                // boat (2.6) than for the ship (5.6). It looks 30 units ahead of the vessel.
                filmPos = new Vector3(boat ? 0.9f : 1.2f, deckY + 1.9f, z - (boat ? 2.6f : 5.6f));
                filmLook = new Vector3(0f, deckY + 1.2f, z + 30f);
            });

            // 3. Landfall: the shore rises ahead and the view goes dark for the landing.
            FilmNote();
            // Landfall beat: the camera rises from 5 to 9 while trailing 16 behind the vessel.
            yield return FilmRun(5f, k =>
            {
                sail(Time.unscaledDeltaTime);
                float z = ship.localPosition.z;
                filmPos = new Vector3(-4f, Mathf.Lerp(5f, 9f, k), z - 16f);
                filmLook = new Vector3(0f, 3f, z + 40f);
                // The screen stays clear while k ≤ 0.7, then darkens linearly to full black at k
                // 1. For example, k 0.85 gives 0.5, and Clamp01 stops early k from going negative.
                filmBlack = Mathf.Clamp01((k - 0.7f) / 0.3f);
            });
            // Closes the film; the voyage shows no landing scene.
            FilmEnd();
        }

        // ---------- the sunken ruins ----------

        /// <summary>
        /// Irkalla's potion at work: the party sinks into green water, walks the drowned street
        /// and comes to the giant clam at its end.
        /// </summary>
        IEnumerator FilmSunken()
        {
            // Opens the "sunken" film with the third argument at 0, as the remaining films do.
            FilmBegin("sunken", true, 0, false);
            // Dense green fog at 0.04, ten times the voyage's 0.004, keeps the visible street
            // short.
            Color deep = new Color(0.05f, 0.2f, 0.19f);
            RenderSettings.ambientLight = new Color(0.26f, 0.46f, 0.43f);
            RenderSettings.fogColor = deep; RenderSettings.fogDensity = 0.04f;
            cam.backgroundColor = deep;
            Material sand = FilmRock(new Color(0.42f, 0.44f, 0.34f), 7, 14f);
            Material stone = FilmStone(new Color(0.42f, 0.5f, 0.45f), 9, 3f, 2f);
            Material weed = FilmMat(new Color(0.14f, 0.36f, 0.18f), 0.2f, 0f);
            Material shell = FilmRock(new Color(0.58f, 0.52f, 0.48f), 12, 2f);
            Material pearl = FilmGlow(new Color(0.85f, 0.95f, 1f), 2f);
            // The sand disc is the floor the whole street stands on.
            PitObj("Sea floor", FR, FilmDisc(120f, 0f, 36, 8f), sand);

            // The drowned street: broken houses either side, columns, one fallen across the way.
            for (int i = 0; i < 6; i++)
                foreach (float side in new[] { -1f, 1f })
                {
                    // House heights vary by row and side. The value (i·5, plus 2 on the right) mod
                    // 4 picks 0 to 3 steps of 0.9 above 2.4. Row 1 gives 5 mod 4 = 1, or 3.3, on
                    // the left, and 7 mod 4 = 3, or 5.1, on the right.
                    float h = 2.4f + ((i * 5 + (side > 0 ? 2 : 0)) % 4) * 0.9f;
                    // Each box is centred at half its height so that it rests on the floor. Rows
                    // repeat every 6 units from z -2 to z 28.
                    FilmBox(new Vector3(side * 6.5f, h * 0.5f, -2f + i * 6f), new Vector3(4f, h, 5f), stone);
                    // A rubble block sits on each roof, tilted by the row index so no two lie
                    // alike.
                    FilmBox(new Vector3(side * 6f, h + 0.3f, -1f + i * 6f), new Vector3(1.6f, 0.6f, 1.4f), stone)
                        .transform.localRotation = Quaternion.Euler(i * 9f, i * 17f, side * 12f);
                    // Columns stand on even rows only, at z 1, 13 and 25, with heights of 3, 5.6
                    // and 4.3 from 3 + (i mod 3)·1.3.
                    if (i % 2 == 0) FilmColumn(new Vector3(side * 3.4f, 0f, 1f + i * 6f), 3f + (i % 3) * 1.3f, 0.34f, stone);
                }
            // The fallen column lies at z 16, turned 60 degrees across the street; the party's
            // walk in beat 2 reaches the same z.
            FilmBox(new Vector3(-1.6f, 0.35f, 16f), new Vector3(0.7f, 0.7f, 5f), stone).transform.localRotation = Quaternion.Euler(0f, 60f, 0f);
            // A fixed seed keeps the weed pattern the same on every play.
            var rng = new System.Random(92);
            for (int i = 0; i < 24; i++)
            {
                // Weed is scattered over x -8 to 8 and z -4 to 32. Any stalk within 1.8 of the
                // centre line is dropped to keep the path clear, so fewer than 24 may appear.
                float x = ((float)rng.NextDouble() - 0.5f) * 16f, z = -4f + (float)rng.NextDouble() * 36f;
                if (Mathf.Abs(x) < 1.8f) continue;
                FilmPrim(PrimitiveType.Cylinder, new Vector3(x, 0.6f, z), new Vector3(0.06f, 0.6f + (float)rng.NextDouble() * 0.8f, 0.06f), weed)
                    .transform.localRotation = Quaternion.Euler(((float)rng.NextDouble() - 0.5f) * 30f, 0f, ((float)rng.NextDouble() - 0.5f) * 30f);
            }
            // The shafts use a tinted, mostly transparent sprite material shared by all six quads.
            Material shaft = PitSprite(HallShaftTex(), new Color(0.6f, 1f, 0.9f, 0.22f), 3050);
            // Six shafts step 2 along x and 5 along z, each turned a further 30 degrees, so they
            // do not line up.
            for (int i = 0; i < 6; i++)
                HallQuad(FR, new Vector3(-5f + i * 2f, 7f, 2f + i * 5f), new Vector3(0f, i * 30f, 10f), new Vector2(2.4f, 14f), shaft);
            FilmMotes(new Vector3(0f, 1f, 12f), new Color(0.8f, 1f, 1f, 0.6f), 18f, 12f, 0.4f, 0.06f, 6f, -0.15f);
            FilmLight(new Vector3(0f, 10f, 8f), new Color(0.5f, 0.9f, 0.85f), 40f, 1.2f);

            // The clam at the street's end: a lower shell, and an upper one hinged at the back.
            FilmPrim(PrimitiveType.Sphere, new Vector3(0f, 0.35f, 30f), new Vector3(3.2f, 0.9f, 2.6f), shell);
            // The lid transform is the hinge. It sits at the clam's back, z 31.2, and the upper
            // shell is offset 1.2 forward from it so its centre lies over the lower shell at z 30.
            // Turning the hinge about x swings the shell while its back edge stays put.
            Transform lid = new GameObject("Clam hinge").transform;
            lid.SetParent(FR, false);
            lid.localPosition = new Vector3(0f, 0.6f, 31.2f);
            FilmPrim(PrimitiveType.Sphere, new Vector3(0f, 0.05f, -1.2f), new Vector3(3.2f, 0.8f, 2.6f), shell, lid);
            // The pearl rests just above the lower shell, at y 0.72.
            FilmPrim(PrimitiveType.Sphere, new Vector3(0f, 0.72f, 30f), Vector3.one * 0.45f, pearl);
            FilmGlowSprite(new Vector3(0f, 0.8f, 29.8f), 2.6f, new Color(0.7f, 0.95f, 1f, 0.55f));
            // The light is created at 0, and beat 3 sets its intensity directly.
            Light glow = FilmLight(new Vector3(0f, 1.3f, 29.2f), new Color(0.6f, 0.95f, 1f), 9f, 0f);

            // The party starts 10 units up in the water, and beat 1 lowers them by exactly 10 to
            // the floor.
            List<GameObject> heroes = FilmParty(new Vector3(0f, 10f, -6f), 0f, 1.1f);
            List<Vector3> from = FilmSpots(heroes);
            // The first burst of 80 bubbles marks the start of the descent; the emitter is then
            // moved down with the party.
            ParticleSystem bubbles = FilmBurst(new Vector3(0f, 10f, -6f), new Color(0.85f, 1f, 1f), 1.4f, 0.1f, 2.5f, -0.3f);
            bubbles.Emit(80);

            // 1. Down into the green.
            FilmNote(Sentences(BeatText("irkallafree"), 1, 1));
            FilmCam(new Vector3(3f, 12f, -14f), new Vector3(0f, 8f, -5f), 58f, true);
            // Descent beat: the party sinks while the camera drops from y 12 to 3.
            yield return FilmRun(ReadSecs(filmCap, 6.5f, 8f), k =>
            {
                FilmWalk(heroes, from, new Vector3(0f, -10f, 0f), Ease(k), false);
                // Repeat(k·6, 1) < 0.05 is true only in the first 5% of each sixth of the beat,
                // near k 0, 1/6 through 5/6, so bubbles come in six pulses. Each pulse moves the
                // emitter to the party's current eased height; for example, at k 0.5 it sits at 10
                // − 10·Ease(0.5). The test runs every frame, so a pulse can fire on more than one
                // frame.
                if (Mathf.Repeat(k * 6f, 1f) < 0.05f) { bubbles.transform.localPosition = new Vector3(0f, 10f - 10f * Ease(k), -6f); bubbles.Emit(12); }
                filmPos = Vector3.Lerp(new Vector3(3f, 12f, -14f), new Vector3(4f, 3f, -13f), Ease(k));
                filmLook = Vector3.Lerp(new Vector3(0f, 8f, -5f), new Vector3(0f, 1.5f, 4f), Ease(k));
            });

            // 2. The drowned street.
            List<Vector3> from2 = FilmSpots(heroes);
            // from2, taken just above, holds the heroes' spots after the descent, so the walk
            // starts on the floor instead of snapping back up to the start height.
            FilmNote(ChronicleLine("sunken"));
            FilmCam(new Vector3(-2.2f, 1.8f, -8f), new Vector3(0f, 1.5f, 30f), 56f, true);
            yield return FilmRun(8f, k =>
            {
                // The party walks 16 forward over 8 s, from near z -6 to about z 10, short of the
                // clam at 30.
                FilmWalk(heroes, from2, new Vector3(0f, 0f, 16f), k, true);
                filmPos = Vector3.Lerp(new Vector3(-2.2f, 1.8f, -8f), new Vector3(-1.8f, 2.4f, 9f), Ease(k));
            });

            // 3. The clam: its shell lifts a little, and the light inside breathes.
            FilmNote();
            Sfx.Play("chop", 0.4f, 0.4f);
            FilmCam(new Vector3(-2.6f, 1.7f, 24.4f), new Vector3(0f, 0.7f, 30f), 44f, true);
            // Clam beat: the lid and the glow animate while the camera edges closer.
            yield return FilmRun(5.5f, k =>
            {
                // Because progress is scaled by 1.5, the lid reaches its full 22 degrees at k 2/3
                // and holds there for the last third of the beat.
                lid.localRotation = Quaternion.Euler(-22f * Ease(Mathf.Clamp01(k * 1.5f)), 0f, 0f);
                // The breath factor 0.8 + 0.2·sin(20k) swings between 0.6 and 1.0 times the eased
                // ramp. Twenty radians over the beat is just over three cycles.
                glow.intensity = 2.4f * Ease(k) * (0.8f + 0.2f * Mathf.Sin(k * 20f));
                filmPos = Vector3.Lerp(new Vector3(-2.6f, 1.7f, 24.4f), new Vector3(-1.4f, 1.4f, 26f), Ease(k));
            });
            // Closes the sunken film.
            FilmEnd();
        }

        // ---------- the dragon of Lansk ----------

        /// <summary>
        /// In the vaults under Lansk the party heals the chained dragon; it rises and gives them
        /// the Dragon Gem.
        /// </summary>
        IEnumerator FilmLansk()
        {
            // Opens the "lansk" film.
            FilmBegin("lansk", true, 0, false);
            Color murk = new Color(0.04f, 0.03f, 0.03f);
            RenderSettings.ambientLight = new Color(0.22f, 0.18f, 0.18f);
            RenderSettings.fogColor = murk; RenderSettings.fogDensity = 0.028f;
            cam.backgroundColor = murk;
            Material stone = FilmStone(new Color(0.4f, 0.36f, 0.33f), 13, 4f, 2f);
            Material floor = new Material(Shader.Find("Standard"))
            {
                mainTexture = ProceduralArt.Flagstones(new Color(0.34f, 0.31f, 0.28f), 10),
                mainTextureScale = new Vector2(8f, 10f)
            };
            Material iron = FilmMat(new Color(0.18f, 0.18f, 0.2f), 0.5f, 0.6f);
            // Floor, ceiling at y 9.1 and back wall at z 20 enclose a vault 22 wide and 32 deep,
            // centred on z 5.
            FilmBox(new Vector3(0f, -0.1f, 5f), new Vector3(22f, 0.2f, 32f), floor);
            FilmBox(new Vector3(0f, 9.1f, 5f), new Vector3(22f, 0.2f, 32f), stone);
            FilmBox(new Vector3(0f, 4.5f, 20f), new Vector3(22f, 9f, 0.6f), stone);
            // Side walls at x ±11, with three columns at z 2, 8 and 14 and one brazier on each
            // side.
            foreach (float side in new[] { -1f, 1f })
            {
                FilmBox(new Vector3(side * 11f, 4.5f, 5f), new Vector3(0.6f, 9f, 32f), stone);
                for (int i = 0; i < 3; i++) FilmColumn(new Vector3(side * 6f, 0f, 2f + i * 6f), 9f, 0.55f, stone);
                FilmBrazier(new Vector3(side * 4f, 0f, 2.5f), 1.1f, stone, 1.8f);
            }

            // The dragon, lying chained; a figure of stone and hide stands in if no model is found.
            GameObject model = FilmActor("Dragon", "Dragon_SoulEater_Green", new Vector3(0f, 0f, 11f), 180f, 5f);
            // If FilmActor returns null, a figure is built from primitives at the same spot.
            // Either way, dragon is the transform that beat 2 rights.
            Transform dragon = model != null ? model.transform : LanskDragonFigure(new Vector3(0f, 0f, 11f));
            // A yaw of 180 turns the dragon to face the party at -z, and a roll of 14 degrees tips
            // it onto its side. Beat 2 eases the roll back to 0.
            dragon.localRotation = Quaternion.Euler(0f, 180f, 14f);
            var chains = new List<GameObject>();
            foreach (float side in new[] { -1f, 1f })
                foreach (float z in new[] { 8f, 14f })
                {
                    // Four chains run from wall anchors a at x ±5.4, y 3.2, z 8 or 14, to a point
                    // b on the dragon's flank at x ±1.2, y 1.6, z 11.
                    Vector3 a = new Vector3(side * 5.4f, 3.2f, z), b = new Vector3(side * 1.2f, 1.6f, 11f);
                    // Each chain is a box centred between its ends, as long as their distance and
                    // aimed along b − a by LookRotation. For the right chain at z 8, b − a is
                    // (−4.2, −1.6, 3), which is about 5.4 long.
                    GameObject c = FilmBox((a + b) * 0.5f, new Vector3(0.09f, 0.09f, (b - a).magnitude), iron);
                    c.transform.localRotation = Quaternion.LookRotation(b - a);
                    chains.Add(c);
                }
            // The reddish light marks the wound, and beat 2 brightens it and blends it to green.
            Light hurt = FilmLight(new Vector3(0f, 4f, 8f), new Color(0.8f, 0.3f, 0.25f), 16f, 0.8f, true);
            // The gem, waiting to be given.
            GameObject gem = FilmPrim(PrimitiveType.Sphere, new Vector3(0f, 3.2f, 8.2f), new Vector3(0.32f, 0.46f, 0.32f),
                                      FilmGlow(new Color(1f, 0.3f, 0.2f), 2.4f));
            // The gem and its glow are created hidden and stay off until beat 3.
            GameObject gemGlow = FilmGlowSprite(new Vector3(0f, 3.2f, 8.2f), 1.8f, new Color(1f, 0.45f, 0.3f, 0.6f));
            gem.SetActive(false); gemGlow.SetActive(false);

            // The party starts at z -7, and beat 1's 7-unit walk brings it to about z 0.
            List<GameObject> heroes = FilmParty(new Vector3(0f, 0f, -7f), 0f, 1.1f);
            List<Vector3> from = FilmSpots(heroes);
            FilmSound("DEMON_Deep_Voice_Chant_03_loop_mono", 0.12f, 0.6f, true);

            // 1. Into the vault, to the dragon in its chains.
            FilmNote(FilmSubtitle("lansk"));
            FilmCam(new Vector3(5f, 3f, -11f), new Vector3(0f, 2f, 11f), 58f, true);
            yield return FilmRun(6.5f, k =>
            {
                // Walk into the vault, with a growl now and then.
                FilmWalk(heroes, from, new Vector3(0f, 0f, 7f), k, true);
                filmPos = Vector3.Lerp(new Vector3(5f, 3f, -11f), new Vector3(-3f, 2.2f, -1.5f), Ease(k));
                // Repeat(k·3, 1) < 0.03 fires near k 0, 1/3 and 2/3, so the growl comes three
                // times, possibly on several frames each.
                if (Mathf.Repeat(k * 3f, 1f) < 0.03f) Sfx.Play("mgrowl", 0.35f, 0.5f);
            });

            // 2. Healing: light from every hero into the dragon; it rights itself and the chains part.
            FilmNote(ChronicleLine("gem"));
            // chest is the target every healing beam converges on, just in front of the dragon at
            // z 11.
            Vector3 chest = new Vector3(0f, 2f, 9.5f);
            Vector3 centre = new Vector3(0f, 1.2f, 0f);
            Color heal = new Color(0.7f, 1f, 0.55f);
            // With no heroes, a single thicker beam comes from the room's centre so the healing
            // still shows. Null entries in the list are skipped below.
            if (heroes.Count == 0) FilmBeam(centre, chest, heal, 0.4f, 4f);
            foreach (GameObject h in heroes)
                if (h != null) FilmBeam(h.transform.localPosition + Vector3.up * 1.2f, chest, heal, 0.22f, 4f);
            FilmFx("Prefabs/Interactive/Healing/HealOnce", chest, 2.4f, 4f);
            Sfx.Play("heal", 0.8f, 0.8f);
            ParticleSystem dust = FilmBurst(new Vector3(0f, 1.5f, 11f), new Color(0.6f, 0.58f, 0.55f), 2f, 0.2f, 1.4f, 0.5f);
            // The flag makes the chain break happen once, even though the callback runs on every
            // frame after k passes 0.55.
            bool parted = false;
            FilmCam(new Vector3(4.6f, 2f, 2f), new Vector3(0f, 2.5f, 11f), 54f, true);
            yield return FilmRun(ReadSecs(filmCap, 6f, 8f), k =>
            {
                float e = Ease(k);
                // The roll eases from 14 degrees to 0, so the dragon rights itself as the light
                // strengthens.
                dragon.localRotation = Quaternion.Euler(0f, 180f, 14f * (1f - e));
                FilmFlickerSet(hurt, Mathf.Lerp(0.8f, 2.2f, e));
                hurt.color = Color.Lerp(new Color(0.8f, 0.3f, 0.25f), new Color(0.75f, 1f, 0.6f), e);
                if (!parted && k > 0.55f)
                {
                    parted = true;
                    foreach (GameObject c in chains) c.SetActive(false);
                    dust.Emit(50);
                    Sfx.Play("chop", 0.8f, 0.6f);
                    // A single jolt of shake when the chains part.
                    filmShake = 0.04f;
                }
                filmPos = Vector3.Lerp(new Vector3(4.6f, 2f, 2f), new Vector3(3.2f, 2.6f, 4f), e);
            });

            // 3. It roars, lowers its head, and the gem comes down to the party.
            FoeModel fm = FilmModel("Dragon");
            // The roar animation plays only when FilmModel finds a model for "Dragon"; the sound
            // and the shake follow regardless.
            if (fm != null) fm.Attack();
            Sfx.Play("mroar", 0.9f, 0.6f);
            filmShake = 0.05f;
            gem.SetActive(true); gemGlow.SetActive(true);
            Sfx.Play("found", 0.8f, 0.8f);
            FilmNote(Sentences(ItemHint("Dragon Gem"), 0, 1));
            FilmCam(new Vector3(-2.6f, 1.8f, -1.2f), gem.transform.localPosition, 46f, true);
            // The gem moves from above the dragon, g0, down to g1 in front of the party. The sine
            // term lifts its path by up to 0.8 at mid-beat, since sin(π·0.5) is 1, so it arcs
            // rather than sliding straight.
            Vector3 g0 = gem.transform.localPosition, g1 = new Vector3(0f, 1.5f, 2.2f);
            yield return FilmRun(5.5f, k =>
            {
                Vector3 p = Vector3.Lerp(g0, g1, Ease(k)) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 0.8f;
                gem.transform.localPosition = p;
                // The glow is moved to the same point every frame so it stays on the gem.
                gemGlow.transform.localPosition = p;
                // One full turn over the beat, and the camera's look target follows the gem.
                gem.transform.localRotation = Quaternion.Euler(0f, k * 360f, 0f);
                filmLook = p;
            });
            FilmNote();
            // Closes the Lansk film.
            FilmEnd();
        }

        /// <summary>
        /// A dragon built from plain shapes, for a set with no dragon model: body, neck and
        /// head, folded wings and tail, and two ember eyes.
        /// </summary>
        Transform LanskDragonFigure(Vector3 at)
        {
            // The figure is parented under FR and placed at at, as a loaded model would be.
            Transform d = new GameObject("Dragon").transform;
            d.SetParent(FR, false);
            d.localPosition = at;
            // One hide material serves the body, neck, head, wings and tail.
            Material hide = FilmRock(new Color(0.28f, 0.36f, 0.26f), 17, 2f);
            Material eye = FilmGlow(new Color(1f, 0.6f, 0.15f), 2f);
            // Built facing +z and turned round by the caller, like a model.
            FilmPrim(PrimitiveType.Capsule, new Vector3(0f, 1.6f, 0f), new Vector3(2.6f, 2.6f, 2.6f), hide, d)
                .transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // The neck is pitched 40 degrees and rises from the front of the body toward the head
            // at z 4.
            FilmPrim(PrimitiveType.Cylinder, new Vector3(0f, 2.8f, 2.8f), new Vector3(0.8f, 1.4f, 0.8f), hide, d)
                .transform.localRotation = Quaternion.Euler(40f, 0f, 0f);
            // The head is stretched along z, 1.8 long, so that it points forward.
            FilmPrim(PrimitiveType.Sphere, new Vector3(0f, 3.7f, 4f), new Vector3(1.1f, 0.9f, 1.8f), hide, d);
            foreach (float s in new[] { -1f, 1f })
            {
                // The eyes sit ±0.38 apart at the front of the head.
                FilmPrim(PrimitiveType.Sphere, new Vector3(s * 0.38f, 3.95f, 4.6f), Vector3.one * 0.18f, eye, d);
                // The wing boxes lie along each flank and are rolled 35 degrees, mirrored by s.
                FilmBox(new Vector3(s * 1.7f, 2.6f, -0.2f), new Vector3(0.12f, 2.2f, 3.4f), hide, d)
                    .transform.localRotation = Quaternion.Euler(0f, 0f, s * -35f);
            }
            // The tail cone is pitched -100 degrees about x on the figure.
            PitObj("Tail", d, PitCone(0.7f, 0.08f, 0f, 5f, 8, false, false, 2f), hide).transform.localRotation = Quaternion.Euler(-100f, 0f, 0f);
            // Rotation is left to the caller, which turns the figure 180 degrees to face the
            // party.
            return d;
        }

        // ---------- the skull at the forge ----------

        /// <summary>
        /// In the Clanhall the smith takes the Skull of Roba: the forge roars, the hammer falls,
        /// and a blade rises out of the fire, then is gone to where he swore it would be.
        /// </summary>
        IEnumerator FilmForge()
        {
            // Opens the "forge" film.
            FilmBegin("forge", true, 0, false);
            Color smoke = new Color(0.05f, 0.035f, 0.03f);
            RenderSettings.ambientLight = new Color(0.3f, 0.24f, 0.22f);
            RenderSettings.fogColor = smoke; RenderSettings.fogDensity = 0.02f;
            cam.backgroundColor = smoke;
            Material stone = FilmStone(new Color(0.44f, 0.42f, 0.44f), 5, 5f, 2.5f);
            Material floor = new Material(Shader.Find("Standard"))
            {
                mainTexture = ProceduralArt.Flagstones(new Color(0.36f, 0.35f, 0.37f), 8),
                mainTextureScale = new Vector2(6f, 9f)
            };
            Material iron = FilmMat(new Color(0.16f, 0.16f, 0.18f), 0.5f, 0.6f);
            Material bone = FilmMat(new Color(0.85f, 0.8f, 0.68f), 0.15f, 0f);
            Material coal = FilmGlow(new Color(1f, 0.35f, 0.08f), 1.8f);
            Material wood = FilmMat(new Color(0.26f, 0.17f, 0.1f), 0.15f, 0f);

            // Floor, back wall at z 14 and side walls at x ±8 make a hall 16 wide.
            FilmBox(new Vector3(0f, -0.1f, 4f), new Vector3(16f, 0.2f, 26f), floor);
            FilmBox(new Vector3(0f, 5f, 14f), new Vector3(16f, 10f, 0.6f), stone);
            foreach (float side in new[] { -1f, 1f })
                FilmBox(new Vector3(side * 8f, 5f, 4f), new Vector3(0.6f, 10f, 26f), stone);
            // The forge against the back wall: hearth, coals, hood and chimney.
            FilmBox(new Vector3(0f, 0.6f, 12f), new Vector3(4f, 1.2f, 2.4f), stone);
            // A glowing coal bed on top of the hearth, at y 1.25.
            FilmBox(new Vector3(0f, 1.25f, 12f), new Vector3(3.2f, 0.1f, 1.8f), coal);
            FilmBox(new Vector3(0f, 3.6f, 12.4f), new Vector3(4.4f, 1.2f, 2f), stone);
            FilmBox(new Vector3(0f, 6.5f, 12.8f), new Vector3(1.6f, 4.6f, 1.4f), stone);
            // fire is kept so beat 3 can raise its emission rate.
            ParticleSystem fire = PitEmitter(FR, new Vector3(0f, 1.3f, 12f), 1.2f, 30f, new Vector2(0.3f, 0.7f), new Vector2(0.5f, 0.9f), 1f,
                PitGrad(new Color(1f, 0.95f, 0.6f), new Color(1f, 0.5f, 0.1f), new Color(0.5f, 0.08f, 0.02f), 0.9f), -0.03f, false);
            // forgeLight is kept so beat 3 can flare it through FilmFlickerSet.
            Light forgeLight = FilmLight(new Vector3(0f, 2.2f, 10.6f), new Color(1f, 0.55f, 0.25f), 16f, 1.6f, true);
            foreach (float side in new[] { -1f, 1f })
                FilmBrazier(new Vector3(side * 4.6f, 0f, 9f), 1f, stone, 2f);
            // The anvil before it, the bellows at its side, tongs on the anvil's foot.
            FilmBox(new Vector3(0f, 0.35f, 7.5f), new Vector3(0.6f, 0.7f, 0.8f), iron);
            // The anvil face sits on the base at y 0.85, and the horn cone, rolled 90 degrees
            // about z, sticks out on the -x side.
            FilmBox(new Vector3(0f, 0.85f, 7.5f), new Vector3(1.3f, 0.3f, 0.5f), iron);
            GameObject horn = PitObj("Anvil horn", FR, PitCone(0.22f, 0.02f, 0f, 0.6f, 8, false, false, 1f), iron);
            horn.transform.localPosition = new Vector3(-0.65f, 0.85f, 7.5f);
            horn.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            // The bellows block at the hearth's side is pitched 8 degrees.
            FilmBox(new Vector3(-2.6f, 0.6f, 11.2f), new Vector3(1.2f, 0.5f, 1.6f), wood)
                .transform.localRotation = Quaternion.Euler(8f, 0f, 0f);
            // A thin iron bar by the anvil's foot.
            FilmBox(new Vector3(0.4f, 0.12f, 7f), new Vector3(0.06f, 0.06f, 0.7f), iron);

            // The actor's name "Smith" is what FilmModel("Smith") looks up in beat 3, so the two
            // strings must match.
            FilmActor("Smith", "DWF_Worker_B_red", new Vector3(0.9f, 0f, 8.5f), 230f, 1.5f);
            string[] watchers = { "DWF_Heavy_Infantry_A_red", "DWF_Worker_A_brown", "DWF_Spearman_A_tan", "DWF_Priest_A_red" };
            // Watchers alternate sides by parity, each stepping 0.4 further out and 0.7 further
            // back, with a yaw of side·-70 turning them inward. Watcher 0 stands at x -3, z 5.5,
            // yawed 70; watcher 1 at x 3.4, z 6.2, yawed -70.
            for (int i = 0; i < watchers.Length; i++)
            {
                float side = i % 2 == 0 ? -1f : 1f;
                FilmActor("Watcher" + i, watchers[i], new Vector3(side * (3f + i * 0.4f), 0f, 5.5f + i * 0.7f), side * -70f, 1.4f);
            }
            // The skull, laid on the anvil when the smith takes it.
            Transform skull = new GameObject("Skull of Roba").transform;
            // The skull parts are built around its own origin, above the anvil, so scaling the
            // transform shrinks or grows the whole skull in place.
            skull.SetParent(FR, false);
            skull.localPosition = new Vector3(0f, 1.2f, 7.5f);
            FilmPrim(PrimitiveType.Sphere, Vector3.zero, new Vector3(0.3f, 0.28f, 0.34f), bone, skull);
            FilmBox(new Vector3(0f, -0.14f, 0.08f), new Vector3(0.2f, 0.06f, 0.18f), bone, skull);
            foreach (float s in new[] { -0.07f, 0.07f })
                FilmPrim(PrimitiveType.Sphere, new Vector3(s, 0.02f, 0.15f), Vector3.one * 0.07f, iron, skull);
            // At zero scale the skull cannot be seen until beat 2 grows it.
            skull.localScale = Vector3.zero;

            // The party starts at z -5 and walks 6.5 in beat 1.
            List<GameObject> heroes = FilmParty(new Vector3(0f, 0f, -5f), 0f, 1.1f);
            List<Vector3> from = FilmSpots(heroes);
            FilmSound("FIRE_Campfire_Active_Smooth_01_loop_mono", 0.3f, 0.8f, true);

            // 1. Into the forge, where the smith is waiting.
            FilmNote(Sentences(BeatText("dwarvesawake"), 1, 1));
            // Entrance beat: the camera follows the party in from z -9 to 0.5.
            FilmCam(new Vector3(2.6f, 2.8f, -9f), new Vector3(0f, 1.5f, 10f), 58f, true);
            yield return FilmRun(6.5f, k =>
            {
                FilmWalk(heroes, from, new Vector3(0f, 0f, 6.5f), k, true);
                filmPos = Vector3.Lerp(new Vector3(2.6f, 2.8f, -9f), new Vector3(1.8f, 2f, 0.5f), Ease(k));
            });

            // 2. The skull on the anvil.
            Sfx.Play("found", 0.7f, 0.7f);
            // Beat 2 shows the skull on the anvil.
            FilmNote(ChronicleLine("smith"));
            FilmCam(new Vector3(-1.3f, 1.5f, 5.6f), new Vector3(0f, 1.1f, 7.5f), 40f, true);
            yield return FilmRun(ReadSecs(filmCap, 6f, 8f), k =>
            {
                // The skull grows to full size within the first third of the beat (k·3, clamped)
                // and holds. For example, k 0.2 gives Ease(0.6).
                skull.localScale = Vector3.one * Ease(Mathf.Clamp01(k * 3f));
                filmPos = Vector3.Lerp(new Vector3(-1.3f, 1.5f, 5.6f), new Vector3(-0.9f, 1.4f, 6.2f), Ease(k));
            });

            // 3. The forge roars and the hammer falls; the skull runs into a glowing bar.
            FilmNote();
            // emission is a module handle on the particle system, so setting rateOverTime on the
            // local copy still changes the fire, raising it to 90.
            var em = fire.emission; em.rateOverTime = 90f;
            FilmFlickerSet(forgeLight, 3.4f);
            Sfx.Play("fire", 0.8f, 0.7f);
            // Sparks burst from the anvil face at y 1.05, once per blow.
            ParticleSystem sparks = FilmBurst(new Vector3(0f, 1.05f, 7.5f), new Color(1f, 0.7f, 0.3f), 3.5f, 0.05f, 0.7f, 1f);
            // The glowing bar starts 0.01 long, and each blow stretches it along z.
            GameObject bar = FilmBox(new Vector3(0f, 1.05f, 7.5f), new Vector3(0.1f, 0.04f, 0.01f), coal);
            FilmCam(new Vector3(2.6f, 1.7f, 5.6f), new Vector3(0f, 1f, 7.5f), 48f, true);
            FoeModel smith = FilmModel("Smith");
            for (int s = 0; s < 5 && filmOn && !filmSkipAll; s++)
            {
                if (smith != null) smith.Attack();
                // The smith swings, the impact lands 0.35 s later, and a 0.55 s pause follows,
                // about 0.9 s per blow.
                yield return FilmWait(0.35f);
                // The pitch rises by 0.05 a blow, from 0.8 to 1.0.
                Sfx.Play("armorhit", 0.8f, 0.8f + s * 0.05f);
                sparks.Emit(40);
                filmShake = 0.03f;
                // u is the share of blows struck. After blow 1 it is 0.2, giving a skull scale of
                // 0.8 and a bar length of Lerp(0.01, 1.2, 0.2) ≈ 0.25. After blow 5 the skull is
                // at 0 and the bar at 1.2.
                float u = (s + 1) / 5f;
                skull.localScale = Vector3.one * (1f - u);
                bar.transform.localScale = new Vector3(0.1f, 0.04f, Mathf.Lerp(0.01f, 1.2f, u));
                yield return FilmWait(0.55f);
            }
            skull.gameObject.SetActive(false);

            // 4. A blade rises out of the glow and hums.
            bar.SetActive(false);
            // The sword is built under FR where the skull stood, above the anvil.
            GameObject sword = MakeRitualSword(FR);
            sword.transform.localPosition = new Vector3(0f, 1.2f, 7.5f);
            FilmSwordShimmer(sword, 1.4f);
            // A white flash, at 0.45, as the blade appears.
            filmWhite = 0.45f;
            Sfx.Play("sun", 0.9f, 0.7f);
            FilmSound("MAGIC_SPELL_Slow_In_Muffled_Boom_mono", 0.8f, 0.9f, false);
            FilmNote(Sentences(BeatText("sword"), 0, 1));
            FilmCam(new Vector3(-1.7f, 1f, 5f), new Vector3(0f, 2f, 7.5f), 46f, true);
            yield return FilmRun(ReadSecs(filmCap, 5f, 7f), k =>
            {
                // The blade rises from 1.2 to 2.4 and turns 200 degrees, and the camera looks half
                // a unit above it.
                sword.transform.localPosition = new Vector3(0f, Mathf.Lerp(1.2f, 2.4f, Ease(k)), 7.5f);
                sword.transform.localRotation = Quaternion.Euler(0f, k * 200f, 0f);
                filmLook = sword.transform.localPosition + Vector3.up * 0.5f;
            });

            // 5. And it is gone, to the Isle of Woe.
            FilmNote();
            // The stronger flash at 0.9 comes in the same frame the sword is hidden, so it
            // vanishes inside the white.
            filmWhite = 0.9f;
            Sfx.Play("whoosh", 0.8f, 0.5f);
            sword.SetActive(false);
            // A short 2.5 s pull back before the film closes.
            yield return FilmRun(2.5f, k => filmPos = Vector3.Lerp(new Vector3(-1.7f, 1f, 5f), new Vector3(-3f, 2.6f, 2f), Ease(k)));
            FilmEnd();
        }

        // ---------- the Sword of Freedom ----------

        /// <summary>
        /// Back on the Isle of Woe the blade waits in its chest, as the smith swore; the lid comes
        /// up and a hero raises the Sword of Freedom.
        /// </summary>
        IEnumerator FilmSwordIsle()
        {
            // Opens the "sword" film.
            FilmBegin("sword", true, 0, false);
            Color ash = new Color(0.07f, 0.045f, 0.05f);
            RenderSettings.ambientLight = new Color(0.24f, 0.19f, 0.21f);
            RenderSettings.fogColor = ash; RenderSettings.fogDensity = 0.013f;
            cam.backgroundColor = ash;
            Material rock = FilmRock(new Color(0.17f, 0.16f, 0.18f), 4, 6f);
            // The ash sea reuses a rock texture, darkly tinted, tiled 60 times and given a
            // smoothness of 0.75 so it shines like still water.
            Material ashSea = new Material(Shader.Find("Standard")) { mainTexture = PitRockTex(15), color = new Color(0.2f, 0.18f, 0.19f) };
            ashSea.mainTextureScale = new Vector2(60f, 60f); ashSea.SetFloat("_Glossiness", 0.75f);
            Material wood = FilmMat(new Color(0.3f, 0.2f, 0.12f), 0.2f, 0f);
            Material iron = FilmMat(new Color(0.2f, 0.2f, 0.22f), 0.5f, 0.6f);

            // The sea sits at y -0.9, just below the isle's top at 0, and the side cone runs down
            // to -1.2 to meet it.
            PitObj("Ash sea", FR, FilmDisc(420f, -0.9f, 40, 0f), ashSea);
            PitObj("Isle", FR, FilmDisc(12f, 0f, 30, 4f), rock);
            PitObj("Isle side", FR, PitCone(14f, 12f, -1.2f, 0f, 30, false, false, 4f), rock);
            // A fixed seed places the crags at random angles, 36 to 146 out, with their bases at
            // sea level.
            var far = new System.Random(15);
            for (int i = 0; i < 16; i++)
            {
                float a = (float)far.NextDouble() * Mathf.PI * 2f, d = 36f + (float)far.NextDouble() * 110f;
                PitObj("Far crag", FR, PitCone(7f + (float)far.NextDouble() * 9f, 2f, -2f, 18f + (float)far.NextDouble() * 40f, 6, false, false, 3f), rock)
                    .transform.localPosition = new Vector3(Mathf.Sin(a) * d, -0.9f, Mathf.Cos(a) * d);
            }
            // Eight smoke plumes sit 45 degrees apart at distances of 16, 22 and 28, cycling with
            // i mod 3.
            for (int i = 0; i < 8; i++)
            {
                float a = i / 8f * Mathf.PI * 2f, d = 16f + (i % 3) * 6f;
                PitEmitter(FR, new Vector3(Mathf.Sin(a) * d, -0.8f, Mathf.Cos(a) * d), 2.5f, 8f, new Vector2(3f, 6f), new Vector2(5f, 9f), 1.1f,
                    PitGrad(new Color(0.7f, 0.7f, 0.75f), new Color(0.5f, 0.5f, 0.55f), new Color(0.3f, 0.3f, 0.33f), 0.3f), -0.01f, true);
            }
            // A far red light at (-70, 2, 90) with range 120 lights the horizon.
            FilmLight(new Vector3(-70f, 2f, 90f), new Color(1f, 0.3f, 0.12f), 120f, 1.6f, true);
            FilmLight(new Vector3(0f, 6f, 0f), new Color(0.55f, 0.5f, 0.7f), 24f, 1.2f);

            // The chest on the rock, its lid hinged at the back, the blade inside.
            FilmBox(new Vector3(0f, 0.35f, 6f), new Vector3(1.4f, 0.7f, 0.9f), wood);
            // Two iron bands at x ±0.5, slightly larger than the chest so they show.
            foreach (float x in new[] { -0.5f, 0.5f })
                FilmBox(new Vector3(x, 0.35f, 6f), new Vector3(0.08f, 0.72f, 0.92f), iron);
            // The hinge sits on the chest's back top edge, at z 6 + 0.45 and y 0.7. The lid box is
            // offset 0.45 toward the front so it covers the chest, and turning the hinge swings it
            // about that edge.
            Transform lid = new GameObject("Chest lid").transform;
            lid.SetParent(FR, false);
            lid.localPosition = new Vector3(0f, 0.7f, 6.45f);
            FilmBox(new Vector3(0f, 0.1f, -0.45f), new Vector3(1.44f, 0.2f, 0.92f), wood, lid);
            GameObject sword = MakeRitualSword(FR);
            sword.transform.localPosition = new Vector3(0f, 0.6f, 6f);
            // The sword lies flat in the chest and stays hidden until the lid is partly up.
            sword.transform.localRotation = Quaternion.Euler(0f, 90f, 90f);
            sword.SetActive(false);
            // The chest light is created at 0, and beat 2 ramps its intensity.
            Light chestLight = FilmLight(new Vector3(0f, 1.3f, 5.6f), new Color(0.6f, 0.75f, 1f), 8f, 0f);

            List<GameObject> heroes = FilmParty(new Vector3(0f, 0f, -6f), 0f, 1.1f);
            List<Vector3> from = FilmSpots(heroes);
            FilmSound("WIND_Storm_Blowing_Howling_03_loop_mono", 0.12f, 0.5f, true);

            // 1. Across the black rock to the chest.
            FilmNote(Sentences(ChronicleLine("smith"), 1, 1));
            // Approach beat: the party walks 6.4 toward the chest.
            FilmCam(new Vector3(7f, 3.2f, -10f), new Vector3(0f, 0.8f, 6f), 56f, true);
            yield return FilmRun(7f, k =>
            {
                FilmWalk(heroes, from, new Vector3(0f, 0f, 6.4f), k, true);
                filmPos = Vector3.Lerp(new Vector3(7f, 3.2f, -10f), new Vector3(3.2f, 2f, -1.6f), Ease(k));
            });

            // 2. The lid comes up on a cold blue light.
            Sfx.Play("found", 0.7f, 0.8f);
            // Beat 2 lifts the lid.
            FilmNote(ChronicleLine("sword"));
            FilmCam(new Vector3(-1.6f, 1.6f, 3.6f), new Vector3(0f, 0.7f, 6f), 42f, true);
            yield return FilmRun(ReadSecs(filmCap, 5.5f, 7f), k =>
            {
                // The lid and the light reach full at k = 1/1.6 ≈ 0.625 and then hold. For
                // example, k 0.3 gives Ease(0.48).
                float e = Ease(Mathf.Clamp01(k * 1.6f));
                lid.localRotation = Quaternion.Euler(-110f * e, 0f, 0f);
                chestLight.intensity = 2.6f * e;
                // The sword appears once k passes 0.2. The activeSelf test keeps it from being set
                // active again on every later frame.
                if (k > 0.2f && !sword.activeSelf) sword.SetActive(true);
                filmPos = Vector3.Lerp(new Vector3(-1.6f, 1.6f, 3.6f), new Vector3(-1.1f, 1.9f, 4.4f), Ease(k));
            });

            // 3. Raised: the blade comes up out of the chest and hums.
            sword.SetActive(true);
            // The sword is made active again here, so it shows even if beat 2's callback never saw
            // k above 0.2. The aura is kept so the next beat can raise its power.
            FilmSwordAura aura = FilmSwordShimmer(sword, 1.5f);
            Sfx.Play("sun", 0.9f, 0.8f);
            FilmSound("MAGIC_SPELL_Slow_In_Muffled_Boom_mono", 0.8f, 1f, false);
            filmWhite = 0.4f;
            FilmNote(Sentences(ItemHint("Freedom Sw"), 0, 1));
            FilmCam(new Vector3(1.4f, 0.9f, 3.4f), new Vector3(0f, 1.8f, 5.4f), 48f, true);
            // The lying pose is saved so that the Slerp runs from it to upright.
            Quaternion lying = sword.transform.localRotation;
            yield return FilmRun(4.5f, k =>
            {
                float e = Ease(k);
                // The blade rises to (0, 2.2, 5) as the aura's power climbs from 0.4 to 1.0.
                sword.transform.localPosition = Vector3.Lerp(new Vector3(0f, 0.6f, 6f), new Vector3(0f, 2.2f, 5f), e);
                sword.transform.localRotation = Quaternion.Slerp(lying, Quaternion.identity, e);
                aura.power = 0.4f + 0.6f * e;
                filmLook = sword.transform.localPosition + Vector3.up * 0.4f;
            });

            // 4. Back over the ash sea, the light held high.
            FilmNote();
            // Final pull back and up over the ash sea, from near the chest to (-6, 6, -7).
            yield return FilmRun(4.5f, k =>
            {
                filmPos = Vector3.Lerp(new Vector3(1.4f, 0.9f, 3.4f), new Vector3(-6f, 6f, -7f), Ease(k));
                filmLook = Vector3.Lerp(new Vector3(0f, 1.8f, 5.4f), new Vector3(0f, 1.6f, 5f), Ease(k));
            });
            // Closes the sword film.
            FilmEnd();
        }
    }
}
