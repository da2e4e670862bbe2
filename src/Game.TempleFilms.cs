/*
 * Builds the Temple of the Sun set and plays its two films, plus a stone-statue helper and the
 * boots film trigger. TempleSet puts every piece under FR and keeps the parts that change later in
 * shared fields: the door pivots, the sun material, the gold light, the purple lights, the candle
 * emitters, the cloth and the shaft material. FilmTempleEntry needs those fields. It builds the
 * set, walks the party up to the doors and opens them. Under black it switches to the interior
 * lighting, turns the cult, and then queues a combat whose callback runs FilmTempleWake.
 * FilmTempleWake kills the cult, fades the purple out and the gold in, and advances the quest.
 * TempleTick ends the scene if play returns to exploration with the fight asked for but not won.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        // ---- the Temple of the Sun ----------------------------------------------------

        void TempleSet()
        {
            var stone = FilmStone(new Color(0.86f, 0.76f, 0.56f), 2, 3f, 3f);
            var dark = FilmStone(new Color(0.66f, 0.57f, 0.43f), 5, 9f, 5f);
            var floor = new Material(Shader.Find("Standard"))
            {
                mainTexture = ProceduralArt.Flagstones(new Color(0.74f, 0.66f, 0.5f), 6),
            };
            // Repeats the flagstone texture 30 times along each UV axis so the stones stay small
            // across the wide square.
            floor.mainTextureScale = new Vector2(30f, 30f);
            var steps = new Material(Shader.Find("Standard"))
            {
                mainTexture = ProceduralArt.Flagstones(new Color(0.62f, 0.56f, 0.46f), 4),
            };
            // The 7 by 16 tiling is close to the 20 by 44 proportions of the only box that uses
            // this material (the one at z 8), so the stones stay roughly square.
            steps.mainTextureScale = new Vector2(7f, 16f);
            steps.SetFloat("_Glossiness", 0.3f);
            var gold = FilmMat(new Color(0.85f, 0.66f, 0.22f), 0.6f, 0.7f);
            var wood = FilmMat(new Color(0.24f, 0.15f, 0.09f), 0.2f, 0f);
            var cloth = FilmMat(new Color(0.03f, 0.03f, 0.04f), 0.3f, 0f);
            var nail = FilmMat(new Color(0.12f, 0.12f, 0.13f), 0.4f, 0.5f);

            // ---- outside: the city, and the sanctum at its end --------------------
            var squareMesh = FilmDisc(160f, 0f, 36, 0f);
            var square = PitObj("Square", FR, squareMesh, floor);
            square.transform.localPosition = new Vector3(0f, -0.02f, -70f);
            // Six treads, each 0.3 high, rising 0.3 and moving 0.9 toward +z. The centres run from
            // y 0.15, z -57 up to y 1.65, z -52.5, so the top tread ends at 1.8, level with the
            // platform below and the column bases.
            for (int i = 0; i < 6; i++)
            {
                FilmBox(new Vector3(0f, 0.15f + i * 0.3f, -57f + i * 0.9f),
                    new Vector3(22f, 0.3f, 0.9f), stone);
            }
            FilmBox(new Vector3(0f, 0.9f, -47f), new Vector3(22f, 1.8f, 9f), stone);
            for (int i = 0; i < 6; i++)
            {
                // Column x runs from -8.75 to 8.75 in steps of 3.5, symmetric about the centre
                // line of the 22-wide platform.
                FilmColumn(new Vector3(-8.75f + i * 3.5f, 1.8f, -50.5f), 8.6f, 0.62f, stone);
            }
            FilmBox(new Vector3(0f, 11f, -49.5f), new Vector3(22f, 1.3f, 5f), stone);
            for (int i = 0; i < 5; i++)
            {
                // Pediment tiers, each 0.75 high and 4.2 narrower than the last: widths 20, 15.8,
                // 11.6, 7.4 and 3.2.
                FilmBox(new Vector3(0f, 12.1f + i * 0.75f, -49.5f),
                    new Vector3(20f - i * 4.2f, 0.75f, 4.6f), stone);
            }
            var crestObj = PitObj("Crest", FR, FilmDisc(1.5f, 0f, 32, 0f), gold);
            crestObj.transform.localPosition = new Vector3(0f, 13.3f, -51.85f);
            // Every disc hung on a wall here (crest, door bosses, sun) uses this same -90 degree X
            // rotation.
            crestObj.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            // The front wall, with its doorway.
            FilmBox(new Vector3(-7f, 6.4f, -43.2f), new Vector3(8f, 9.2f, 0.8f), stone);
            // The two wall blocks each cover 1.8 to 11 in height and |x| from 3 to 11. The lintel
            // covers 7.8 to 11, which leaves a 6 by 6 doorway from y 1.8 to 7.8.
            FilmBox(new Vector3(7f, 6.4f, -43.2f), new Vector3(8f, 9.2f, 0.8f), stone);
            FilmBox(new Vector3(0f, 9.4f, -43.2f), new Vector3(6f, 3.2f, 0.8f), stone);
            // Exactly fills the doorway gap (y 1.8 to 7.8, x -3 to 3), set just behind the wall so
            // it shows as darkness once the doors swing back.
            templeDark = FilmBox(new Vector3(0f, 4.8f, -42.4f), new Vector3(6f, 6f, 0.2f),
                FilmMat(new Color(0.01f, 0.01f, 0.012f), 0.1f, 0f));
            // The doors themselves: two leaves with nails and a sun boss, hinged outboard.
            foreach (var side in new[] { -1f, 1f })
            {
                var pivot = new GameObject(side < 0 ? "Temple door L" : "Temple door R").transform;
                pivot.SetParent(FR, false);
                // The pivot sits on the doorway edge at x ±3 and threshold height 1.8. Rotating it
                // in TempleDoors swings the whole leaf about this hinge.
                pivot.localPosition = new Vector3(side * 3f, 1.8f, -43.5f);
                // Offsetting by -side * 1.5 puts each 3-wide leaf between its hinge and x 0, so
                // the two leaves meet in the middle.
                FilmBox(new Vector3(-side * 1.5f, 3f, 0f), new Vector3(3f, 6f, 0.25f), wood, pivot);
                foreach (float ny in new[] { 0.8f, 3f, 5.2f })
                {
                    // Three iron bands at heights 0.8, 3 and 5.2 on the 6-high leaf, pushed 0.05
                    // toward -z onto the outer face.
                    FilmBox(new Vector3(-side * 1.5f, ny, -0.05f),
                        new Vector3(2.9f, 0.24f, 0.32f), nail, pivot);
                }
                var knob = PitObj("Sun boss", pivot, FilmDisc(0.7f, 0f, 24, 0f), gold);
                knob.transform.localPosition = new Vector3(-side * 1.5f, 3.6f, -0.16f);
                knob.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                // side -1 is the left leaf. Both pivots are kept so TempleDoors can rotate them.
                if (side < 0f) templeDoorL = pivot;
                else templeDoorR = pivot;
            }
            // The city: a ring of buildings behind the square.
            var rng = new System.Random(76);
            // Fourteen slots on a circle around the square's centre (0, -70), each offset by half
            // a slot. Only i 0 and 13 pass the street test (a ≈ 12.9° and 347.1°, where |sin| ≈
            // 0.22 and cos > 0). That leaves the gap facing +z toward the temple and 12 buildings.
            for (int i = 0; i < 14; i++)
            {
                float a = (i + 0.5f) / 14f * Mathf.PI * 2f;
                // Skipping before the rng calls means street slots use no random numbers. With the
                // fixed seed 76, the layout comes out the same every time.
                if (Mathf.Abs(Mathf.Sin(a)) < 0.45f && Mathf.Cos(a) > 0f) continue; // street
                // Radius 34 to 48, width 7 to 13, height 4 to 9. A centre y of h * 0.5 stands each
                // block on the ground.
                float r = 34f + (float)rng.NextDouble() * 14f;
                float w = 7f + (float)rng.NextDouble() * 6f;
                float h = 4f + (float)rng.NextDouble() * 5f;
                var b = FilmBox(new Vector3(Mathf.Sin(a) * r, h * 0.5f, -70f + Mathf.Cos(a) * r),
                    new Vector3(w, h, w), i % 2 == 0 ? stone : dark);
                // Yaw by the slot angle so each block's local z axis points radially out from the
                // square.
                b.transform.localRotation = Quaternion.Euler(0f, a * Mathf.Rad2Deg, 0f);
            }
            // A low sun over the roofs, and just enough of it to see the colonnade by.
            templeSun = FilmSun(new Vector3(48f, 150f, 0f), new Color(1f, 0.95f, 0.82f), 1.15f);
            // The interior floor spans z -14 to 30 and x -10 to 10. The interior box is far from
            // the facade at z -43 and beyond, and the film cuts between the two under black.
            FilmBox(new Vector3(0f, -0.15f, 8f), new Vector3(20f, 0.3f, 44f), steps);
            // ---- inside: the lower sanctum, ceiling, walls, and a sealed wall ---------
            FilmBox(new Vector3(0f, 11.15f, 6f), new Vector3(20f, 0.3f, 48f), dark);
            FilmBox(new Vector3(-10f, 5.5f, 6f), new Vector3(0.6f, 11f, 48f), dark);
            FilmBox(new Vector3(10f, 5.5f, 6f), new Vector3(0.6f, 11f, 48f), dark);
            FilmBox(new Vector3(0f, 5.5f, 28f), new Vector3(20f, 11f, 0.6f), dark);
            FilmBox(new Vector3(0f, 5.5f, -18f), new Vector3(20f, 11f, 0.6f), dark);
            // A stepped dais at the back.
            for (int i = 0; i < 12; i++)
            {
                // Each step's bottom is y - h/2 = (0.2 + 0.4i) - (0.2 + 0.4i) = 0, so all twelve
                // rest on the floor. Their tops climb 0.4, 1.2, … 9.2 as they move back from z
                // -6.5 to -15.3.
                FilmBox(new Vector3(0f, 0.2f + i * 0.4f, -6.5f - i * 0.8f),
                    new Vector3(7f, 0.4f + i * 0.8f, 0.8f), stone);
            }
            // The colonnades.
            foreach (float sx in new[] { -1f, 1f })
            {
                for (int i = 0; i < 4; i++)
                {
                    // Four columns per side at z -2, 6, 14 and 22, 11 high, up to the underside of
                    // the ceiling slab.
                    FilmColumn(new Vector3(sx * 6.6f, 0f, -2f + i * 8f), 11f, 0.8f, stone);
                }
            }
            // The sun: a gold disc on the back wall, with rays, and a light before it.
            templeSunMat = new Material(Shader.Find("Standard"))
            {
                color = new Color(0.4f, 0.3f, 0.12f),
            };
            // Starts dull with black emission. FilmTempleWake later lerps colour and emission up
            // from these values.
            templeSunMat.SetFloat("_Glossiness", 0.6f);
            templeSunMat.SetFloat("_Metallic", 0.7f);
            // The Standard shader only shows _EmissionColor with this keyword on, so it is enabled
            // now even though emission stays black until the wake film.
            templeSunMat.EnableKeyword("_EMISSION");
            templeSunMat.SetColor("_EmissionColor", Color.black);
            var discM = FilmDisc(3.1f, 0f, 48, 0f);
            var disc = PitObj("Sun", FR, discM, templeSunMat);
            // z 27.6 places the disc just in front of the back wall, whose inner face is at 27.7.
            disc.transform.localPosition = new Vector3(0f, 6.4f, 27.6f);
            disc.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            for (int i = 0; i < 16; i++) // rays, long and short by turns
            {
                // The angle is measured from straight up (sin for x, cos for y), so ray 0 points
                // to the top. Long rays sit at radius 4.6 with length 2.2 and short ones at 4.2
                // with length 1.4. Both inner ends land 3.5 from the centre.
                float a = i / 16f * Mathf.PI * 2f;
                float r = i % 2 == 0 ? 4.6f : 4.2f;
                var ray = FilmBox(new Vector3(Mathf.Sin(a) * r, 6.4f + Mathf.Cos(a) * r, 27.62f),
                    new Vector3(0.3f, i % 2 == 0 ? 2.2f : 1.4f, 0.1f), templeSunMat);
                // Rolling by -a lines each ray's long y axis up with its radius. The rays share
                // templeSunMat, so they brighten together with the disc.
                ray.transform.localRotation = Quaternion.Euler(0f, 0f, -a * Mathf.Rad2Deg);
            }
            // The altar, and the cloth over it.
            FilmBox(new Vector3(0f, 0.2f, 16f), new Vector3(8f, 0.4f, 5f), stone);
            FilmBox(new Vector3(0f, 0.95f, 16.4f), new Vector3(3.6f, 1.1f, 1.7f), stone);
            // An empty parent for both drapes and the dark quad over the sun disc, so a single
            // SetActive(false) in the wake film uncovers the altar and the sun at once.
            templeCloth = new GameObject("Black cloth");
            templeCloth.transform.SetParent(FR, false);
            // Lies on the altar block, whose top is 0.95 + 0.55 = 1.5. The second box hangs down
            // its front face near z 15.55.
            FilmBox(new Vector3(0f, 1.53f, 16.4f), new Vector3(3.9f, 0.08f, 2f), cloth, templeCloth.transform);
            FilmBox(new Vector3(0f, 0.95f, 15.5f), new Vector3(3.9f, 1.2f, 0.06f), cloth, templeCloth.transform);
            // At z 27.4 this quad sits in front of the disc at 27.6 and hides it until the cloth
            // group is turned off.
            HallQuad(templeCloth.transform, new Vector3(0f, 6.4f, 27.4f), Vector3.zero,
                new Vector2(7f, 7.4f), FilmMat(new Color(0.02f, 0.015f, 0.03f), 0.1f, 0f));
            // Four candle-lamps by the altar, and a light over each: the purple of Namtar.
            foreach (var c in new[]
            {
                new Vector3(-1.4f, 1.6f, 16.2f), new Vector3(1.4f, 1.6f, 16.2f),
                new Vector3(-3.3f, 0.5f, 14.4f), new Vector3(3.3f, 0.5f, 14.4f),
            })
            {
                FilmBox(c + Vector3.down * 0.1f, new Vector3(0.1f, 0.3f, 0.1f), cloth);
                var flame = PitEmitter(FR, c + Vector3.up * 0.1f, 0.05f, 30f,
                    new Vector2(0.2f, 0.4f), new Vector2(0.4f, 0.8f), 1f,
                    PitGrad(new Color(0.95f, 0.8f, 1f), new Color(0.65f, 0.25f, 0.9f), new Color(0.2f, 0.04f, 0.3f), 0.9f),
                    -0.02f, false);
                // Kept so the wake film can run the emission rate down to zero. templePurple does
                // the same for the lights.
                templeCandles.Add(flame);
                var l = FilmLight(c + Vector3.up * 0.6f, new Color(0.7f, 0.3f, 1f), 9f, 1.5f, true);
                templePurple.Add(l);
            }
            // The wake film drives templeGold.intensity from 0 up to 3. Until then the altar is
            // lit only by purple.
            templeGold = FilmLight(new Vector3(0f, 6.4f, 22f), new Color(1f, 0.85f, 0.5f), 34f, 0f, false);
            // God rays from the sun, long and pale, and a fill so faces are seen.
            templeShaftMat = PitSprite(HallShaftTex(),
                new Color(1f, 0.88f, 0.55f, 0f), 3050);
            foreach (var sx in new[] { -1f, 1f })
            {
                foreach (float zz in new[] { 2f, 10f, 18f })
                {
                    HallQuad(FR, new Vector3(sx * 4.2f, 5f, zz), new Vector3(0f, 0f, -sx * 16f),
                        new Vector2(3.4f, 11f), templeShaftMat);
                }
            }
            HallQuad(FR, new Vector3(0f, 5.2f, 21f), Vector3.zero, new Vector2(5.4f, 11f), templeShaftMat);
            FilmLight(new Vector3(0f, 7f, 0f), new Color(0.5f, 0.42f, 0.7f), 26f, 1.3f, false);
            FilmLight(new Vector3(0f, 6f, 14f), new Color(0.6f, 0.35f, 0.9f), 22f, 1.2f, false);
            // The cult: five robed figures before the altar.
            for (int i = 0; i < 5; i++)
            {
                // cx runs -3.4 to 3.4 in steps of 1.7. z is 12.6 for the middle figure, 12.1 for i
                // 1 and 3, and 11.6 for the ends, a shallow arc. Even indices wear purple robes,
                // odd ones black.
                float cx = (i - 2) * 1.7f;
                FilmActor(TempleCult[i],
                    i % 2 == 0 ? "BRB_Druid_A_purple" : "BRB_Druid_B_black",
                    new Vector3(cx, 0f, 12.6f - Mathf.Abs(i - 2) * 0.5f), 0f, 1.8f);
            }
        }

        void TempleInside()
        {
            // Removes the outdoor sky and sunlight so the interior is lit only by its own lights
            // and the flat ambient set below.
            if (pitSkyRoot != null) { Destroy(pitSkyRoot); }
            if (templeSun != null) { templeSun.enabled = false; }
            // The Sun is gone: a black room. Fog, and a very low ambient, so candles
            // and the altar are what can be seen. Gold comes back with the prayer.
            cam.clearFlags = CameraClearFlags.Color;
            cam.backgroundColor = new Color(0.02f, 0.015f, 0.03f);
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.26f, 0.21f, 0.3f);
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Exponential;
            RenderSettings.fogDensity = 0.014f;
            RenderSettings.fogColor = new Color(0.04f, 0.03f, 0.06f);
        }

        /// Swing the two doors open (0 shut, 1 wide).
        void TempleDoors(float open)
        {
            // The leaves turn in opposite directions by the same amount: at open = 1 each swings
            // 105°. The null checks let this run before TempleSet has made the pivots.
            if (templeDoorL != null) { templeDoorL.localRotation = Quaternion.Euler(0f, -105f * open, 0f); }
            if (templeDoorR != null) { templeDoorR.localRotation = Quaternion.Euler(0f, 105f * open, 0f); }
        }

        /// <summary>
        /// With show true the film is a preview: it stops after FilmEnd, before the cult is hidden
        /// and the combat is queued.
        /// </summary>
        IEnumerator FilmTempleEntry(bool show)
        {
            FilmBegin("temple", true, 0, true);
            PitSky(false);
            TempleSet();
            TempleDoors(0f);
            // Berengaria stands on the temple platform (top at y 1.8) beside the doorway, where
            // the close-up at 229 is aimed.
            FilmActor("Berengaria", "NPC_Character_female_02", new Vector3(3.9f, 1.8f, -45.6f), 200f, 1.75f);
            var berengaria = FilmActing("Berengaria");
            if (berengaria != null) { berengaria.sad = 0.4f; berengaria.smile = 0f; }
            var heroes = FilmParty(new Vector3(0f, 0f, -72f), 0f, 1.15f);
            var from = FilmSpots(heroes);
            FilmNote("Phoebus. The Temple of the Sun, where the cult of Namtar prays in the dark below.", null);
            FilmCam(new Vector3(13f, 2.2f, -82f), new Vector3(0f, 7f, -48f), 58f);
            // Over 7 s the party walks and the camera eases from the edge of the square to the
            // foot of the steps.
            yield return FilmRun(7f, k =>
            {
                FilmWalk(heroes, from, new Vector3(0f, 0f, 13f), k);
                filmPos = Vector3.Lerp(new Vector3(13f, 2.2f, -82f), new Vector3(5f, 3.2f, -66f), Ease(k));
            });
            FilmNote(null, null);
            FilmCam(new Vector3(2.3f, 3.3f, -48.4f), new Vector3(3.9f, 3.25f, -45.6f), 36f);
            if (berengaria != null) { berengaria.talk = true; }
            yield return FilmSay("BERENGARIA",
                "\"They are below, in the lower sanctum, praying to something that is not the Sun. "
                + "I will open the doors for you. I can do no more than that.\"");
            if (berengaria != null) { berengaria.talk = false; }
            // The doors sweep open, and the camera goes through.
            FilmCam(new Vector3(0f, 3.4f, -62f), new Vector3(0f, 5f, -43f), 50f);
            FilmSound("FRICTION_Stone_Slide_Rumble_03_mono", 0.6f, 1.2f, false);
            Sfx.Play("whoosh", 0.6f, 0.45f);
            // The leaves open over 3.4 s while the camera dollies to z -49, just short of the
            // front wall.
            yield return FilmRun(3.4f, k =>
            {
                TempleDoors(Ease(k));
                filmPos = Vector3.Lerp(new Vector3(0f, 3.4f, -62f), new Vector3(0f, 3.6f, -49f), Ease(k));
            });
            // Pushes through the doorway plane (z -43.2) while filmBlack ramps linearly to 1, so
            // the cut to the interior happens under full black.
            yield return FilmRun(1.3f, k =>
            {
                filmPos = Vector3.Lerp(new Vector3(0f, 3.6f, -49f), new Vector3(0f, 3.8f, -43.6f), k);
                filmBlack = k;
            });
            // The party and Berengaria stand outside and would otherwise stay in the scene during
            // the interior shots. The wake film places Berengaria again.
            foreach (var h in heroes) { if (h != null) { h.SetActive(false); } }
            if (hallCast.TryGetValue("Berengaria", out var berengariaBody)
                && berengariaBody != null)
            { berengariaBody.SetActive(false); }
            // Switched while the screen is black, so the lighting change is never seen.
            TempleInside();
            var chant = FilmSound("DEMON_Deep_Voice_Chant_03_loop_mono", 0.45f, 1f, true);
            FilmNote("The lower sanctum. The sun's own altar is draped in black, and the wrong prayers rise from it.",
                null);
            // Walk down the nave towards the five, kneeling and whispering.
            FilmCam(new Vector3(0f, 6.4f, -14.5f), new Vector3(0f, 3f, 16f), 60f);
            yield return FilmRun(7.5f, k =>
            {
                float e = Ease(k);
                // filmBlack = 1 - 4k clears by k = 0.25, in the first 1.875 s of the 7.5 s walk.
                filmBlack = Mathf.Clamp01(1f - k * 4f);
                filmPos = Vector3.Lerp(new Vector3(0f, 6.4f, -14.5f), new Vector3(0f, 1.9f, 2.5f), e);
                filmLook = Vector3.Lerp(new Vector3(0f, 3f, 16f), new Vector3(0f, 1.7f, 14f), e);
            });
            FilmNote(null, null);
            filmBlack = 0f;
            // They turn one after another to face the camera.
            FilmCam(new Vector3(-1.6f, 1.6f, 7.2f), new Vector3(0f, 1.5f, 12.4f), 46f);
            // Ducks the looping chant to 35% under the cult's turn and speech.
            if (chant != null) { chant.volume *= 0.35f; }
            Sfx.Play("mgrowl", 0.6f, 0.8f);
            yield return FilmRun(1.4f, k =>
            {
                for (int i = 0; i < 5; i++)
                {
                    if (!hallCast.TryGetValue(TempleCult[i], out var body)
                        || body == null) { continue; }
                    // Final yaw is 180 + (i - 2) * 8: 164° for i 0 up to 196° for i 4, so they
                    // face slightly inward. Each progress starts 0.06 later: cultist 0 finishes at
                    // k ≈ 0.71 and cultist 4 at (1 + 0.24) / 1.4 ≈ 0.89, so all five are turned
                    // before the run ends.
                    body.transform.localRotation = Quaternion.Euler(0f,
                        Mathf.Lerp(0f, 180f + (i - 2) * 8f, Ease(Mathf.Clamp01(k * 1.4f - i * 0.06f))), 0f);
                }
            });
            yield return FilmSay("CULTIST OF NAMTAR",
                "\"The Sun is blind in this house, pilgrims. Namtar sees for it now. Kneel, or be put out like candles.\"");
            foreach (var n in TempleCult) { var fm = FilmModel(n); if (fm != null) { fm.Attack(); } }
            Sfx.Play("mroar", 0.8f, 0.8f);
            filmShake = 0.04f;
            yield return FilmWait(0.7f);
            FilmEnd();
            if (show) { yield break; }
            // Hidden for the combat. FilmTempleWake reactivates and repositions each one.
            foreach (var n in TempleCult)
            { if (hallCast.TryGetValue(n, out var body) && body != null) { body.SetActive(false); } }
            // Set before the combat is queued. When invoked it sets templeWon, which stops
            // TempleTick from firing, and starts the non-preview wake film.
            questFightNext = () =>
            {
                templeWon = true;
                StartCoroutine(FilmTempleWake(false));
            };
            QueueCombat("Robed figures turn from the black altar, whispering.",
                Bestiary.Surface[2]);
            // Arms TempleTick. Before this flag is set, TempleTick returns at once.
            templeFightAsked = true;
        }

        /// The cult falls. The purples go out, the gold comes in, and Mystalvision wakes.
        IEnumerator FilmTempleWake(bool show)
        {
            FilmBegin("templewake", true, 0, true);
            FilmCam(new Vector3(-2.6f, 1.7f, 8f), new Vector3(0f, 2f, 16f), 52f);
            FilmNote("The last of them falls. The whispering stops.", null);
            // Cultist i is placed at x (i - 2) * 1.9, on an arc bowed toward the altar, with yaw
            // 180 + (i - 2) * 23 (134° to 226°). Each dies 0.42 s after the last, about 2.1 s for
            // all five.
            for (int i = 0; i < TempleCult.Length; i++)
            {
                if (!hallCast.TryGetValue(TempleCult[i], out var body) || body == null) { continue; }
                body.SetActive(true);
                body.transform.localPosition = new Vector3((i - 2) * 1.9f, 0f, 10.3f - Mathf.Abs(i - 2) * 0.45f);
                body.transform.localRotation = Quaternion.Euler(0f, 180f + (i - 2) * 23f, 0f);
                var fm = FilmModel(TempleCult[i]);
                if (fm != null) { fm.Die(); }
                if (i % 2 == 0) { Sfx.Play("hit", 0.5f, 0.7f + i * 0.05f); }
                yield return FilmWait(0.42f);
            }
            yield return FilmWait(1.5f);
            FilmSound("MAGIC_SPELL_Dark_Pulse_Echo_mono", 0.7f, 1.1f, false);
            // Over 2.2 s both the purple flicker level (from 1.5) and the candle emission rate
            // (from 30) fall linearly to zero.
            yield return FilmRun(2.2f, k =>
            {
                for (int i = 0; i < templePurple.Count; i++)
                {
                    FilmFlickerSet(templePurple[i], 1.5f * (1f - k));
                }
                foreach (var f in templeCandles)
                {
                    // The emission module is a struct handle; setting rateOverTime on the local
                    // copy writes through to the particle system.
                    if (f != null) { var em = f.emission; em.rateOverTime = 30f * (1f - k); }
                }
            });
            FilmFx("Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire",
                new Vector3(0f, 1.6f, 16.2f), 1.6f, 4f);
            Sfx.Play("fire", 0.9f, 0.8f);
            // Uncovers the altar and the sun disc together, since both drapes and the quad live
            // under this one object.
            if (templeCloth != null) { templeCloth.SetActive(false); }
            FilmNote(null, null);
            filmWhite = 0.5f;
            filmShake = 0.06f;
            Sfx.Play("sun", 1f, 0.6f);
            FilmSound("MAGIC_SPELL_Slow_In_Muffled_Boom_mono", 0.9f, 0.8f, false);
            FilmCam(new Vector3(0f, 1.5f, 1f), new Vector3(0f, 6f, 27f), 62f);
            // Over 5 s, with one eased value: the disc and rays go from dull to bright gold,
            // emission rises to 1.3 × orange, the gold light goes 0 → 3, the shafts' alpha goes 0
            // → 0.42, and ambient and fog warm.
            yield return FilmRun(5f, k =>
            {
                float e = Ease(k);
                templeSunMat.color = Color.Lerp(new Color(0.4f, 0.3f, 0.12f),
                    new Color(1f, 0.82f, 0.35f), e);
                templeSunMat.SetColor("_EmissionColor", new Color(1f, 0.7f, 0.25f) * (1.3f * e));
                templeGold.intensity = 3f * e;
                templeShaftMat.color = new Color(1f, 0.88f, 0.55f, 0.42f * e);
                RenderSettings.ambientLight = Color.Lerp(new Color(0.17f, 0.14f, 0.19f),
                    new Color(0.5f, 0.44f, 0.34f), e);
                RenderSettings.fogColor = Color.Lerp(new Color(0.04f, 0.03f, 0.06f),
                    new Color(0.2f, 0.16f, 0.1f), e);
                // The background follows the fog colour so the unlit far end blends into the fog.
                cam.backgroundColor = RenderSettings.fogColor;
                filmPos = Vector3.Lerp(new Vector3(0f, 1.5f, 1f), new Vector3(0f, 2.6f, 7f), e);
            });
            FilmActor("Berengaria", "NPC_Character_female_02",
                new Vector3(-2f, 0f, 7.6f), 160f, 1.75f);
            FilmActor("Mystalvision", "WK_Mage_A_white",
                new Vector3(1.2f, 0f, 8.3f), 190f, 1.9f);
            FilmFx("Prefabs/Interactive/Healing/HealOnce", new Vector3(1.2f, 0.2f, 8.3f), 1.2f, 4f);
            Sfx.Play("heal", 0.7f, 1f);
            FilmCam(new Vector3(-0.4f, 1.6f, 3.9f), new Vector3(-0.2f, 1.6f, 8f), 44f);
            var berengaria = FilmActing("Berengaria");
            if (berengaria != null)
            {
                berengaria.smile = 0.85f; berengaria.sad = 0f;
                berengaria.talk = true; berengaria.lookAtPoint = true;
                // The cast sits under FR, so Mystalvision's local spot, raised 1.7 to head height,
                // is turned into the world point that lookPoint expects.
                berengaria.lookPoint = FR.TransformPoint(new Vector3(1.2f, 1.7f, 8.3f));
            }
            yield return FilmSay("BERENGARIA",
                "\"It is broken. Do you feel it? The whole house is breathing again. High Priest..."
                + " Mystalvision, look at me. Do you know me?\"");
            if (berengaria != null) { berengaria.talk = false; berengaria.smile = 0.6f; }
            yield return FilmSay(null,
                "Under the burning disc of the Sun the High Priest stands blinking,"
                + " like a man woken from a long and evil dream.");
            FilmEnd();
            if (show) { yield break; }
            LeaveArena();
            // The quest stage is written before Autosave so the save records the cleared sanctum.
            questStage["sun"] = 2;
            Sfx.Play("levelup", 0.7f, 1f);
            Say("The sanctum is clean. Berengaria is waiting in the atrium with Mystalvision.");
            Autosave();
        }

        /// <summary>
        /// Preview path: both films in show mode back to back, with a 0.3 s gap that
        /// WaitForSecondsRealtime counts regardless of timeScale.
        /// </summary>
        IEnumerator FilmTempleShow()
        {
            HallBegin(false, 7);
            yield return FilmTempleEntry(true);
            yield return new UnityEngine.WaitForSecondsRealtime(0.3f);
            yield return FilmTempleWake(true);
            // The preview films skip their own LeaveArena, so it is done here when an arena is
            // still on.
            if (arenaOn) { LeaveArena(); }
        }

        /// <summary>
        /// Play path: the entry film runs in non-preview mode, so it ends by queueing the cult
        /// combat.
        /// </summary>
        void TempleBegin()
        {
            HallBegin(false, 7);
            StartCoroutine(FilmTempleEntry(false));
        }

        void TempleTick()
        {
            // Acts only when no film is running, the fight was asked for but not won, the state is
            // Explore and no encounter is pending, meaning play came back to exploration without
            // the win.
            if (filmOn || templeWon || !templeFightAsked || state != State.Explore
                || encounterPending) { return; }
            LeaveArena();
            Say("You get out of the sanctum with your lives. The cult is still down there.");
        }

        /// A cast member turned to stone: its renderers and their own materials, kept so
        /// that it can wake again.
        sealed class FilmStatue
        {
            /// <summary>
            /// The cast member's root, used to find its renderers.
            /// </summary>
            public GameObject g;
            public FoeModel fm;
            public bool awake;
            /// <summary>
            /// rends and orig are parallel lists: orig[i] is the material array that rends[i] had
            /// before petrifying.
            /// </summary>
            public readonly List<Renderer> rends = new List<Renderer>();
            public readonly List<Material[]> orig = new List<Material[]>();
        }

        /// Swap every material of a cast member for stone and freeze its model in a pose.
        FilmStatue FilmPetrify(string name, Material stone)
        {
            // Returns null for an unknown or destroyed cast member. FilmWake accepts null and does
            // nothing.
            if (!hallCast.TryGetValue(name, out var g) || g == null) { return null; }
            var s = new FilmStatue { g = g, fm = FilmModel(name) };
            foreach (var r in g.GetComponentsInChildren<Renderer>())
            {
                s.rends.Add(r);
                s.orig.Add(r.sharedMaterials);
                // A fresh array of the same length keeps one slot per submesh, each set to the
                // stone material.
                var m = new Material[r.sharedMaterials.Length];
                for (int i = 0; i < m.Length; i++) { m[i] = stone; }
                r.sharedMaterials = m;
            }
            // Poses the model and then disables it, so no animation moves the statue.
            if (s.fm != null) { s.fm.Pose(); s.fm.enabled = false; }
            return s;
        }

        void FilmWake(FilmStatue s)
        {
            // The awake flag makes a second wake a no-op, so the original materials are restored
            // only once.
            if (s == null || s.awake) { return; }
            s.awake = true;
            for (int i = 0; i < s.rends.Count; i++)
            {
                // Skips renderers destroyed since petrifying.
                if (s.rends[i] != null) { s.rends[i].sharedMaterials = s.orig[i]; }
            }
            // Re-enables the model and plays its hit reaction as the statue comes alive.
            if (s.fm != null) { s.fm.enabled = true; s.fm.Hit(); }
        }

        /// Plays the boots film once, when films are allowed. Afterwards, unless the boots
        /// were taken, the party is put back a little way and the step script runs again.
        void LeakSealed(string caster = null)
        {
            // bootsCaster is recorded even when the film is skipped below.
            bootsCaster = caster;
            // The film plays only once per save, tracked through beatsSeen, and only when
            // FilmsAllowed passes.
            if (beatsSeen.Contains("film_boots") || !FilmsAllowed()) { return; }
            beatsSeen.Add("film_boots");
            StartCoroutine(FilmThen(FilmBoots(), () =>
            {
                bootsCaster = null;
                // Nothing is reset if the party has left map 78 or already holds the Golden Boots.
                if (map == null || map.id != 78 || PartyHolds("Golden Boots")) { return; }
                // The same spot, a little way back, and step again.
                gx = 4; gy = 3; dir = 3;
                // Setting targetYaw and yaw together, and snapping the camera to targetPos, avoids
                // any turn or move animation.
                targetYaw = yaw = 270f;
                targetPos = EyePos(gx, gy);
                cam.transform.position = targetPos;
                cam.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                Reveal();
                state = State.Explore;
                vm.R[62] = 0;
                // Runs the step script again for the cell just set (4, 3) with the new facing.
                RunStepScript(4, 3, dir);
            }));
        }
    }
}
