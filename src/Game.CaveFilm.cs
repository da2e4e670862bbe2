/*
 * Builds the crystal cave scene and plays it as a timed cutscene. Everything is built first: a
 * rock causeway far out at x 300, then a basin, wall and dome centred on the origin, lined with
 * seeded-random crystals, with a central great crystal, coloured lights and glowing motes. The
 * live objects go to CaveLife, started as a parallel coroutine, and the shots then run in order,
 * each FilmRun or FilmSay yielding until its beat is over. The fields cavePulse, caveDizzy,
 * caveFace, caveDim and caveTint are set between beats, and FilmBegin opens the sequence that
 * FilmEnd closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        // ============================================================
        //  THE CAVE - a subterranean grotto whose inner shell shines
        //  with thousands of crystals.  Within it the unseen Voice plays.
        // ============================================================
        IEnumerator TheCave()
        {
            FilmBegin("cave", true, 0, false);
            // These are fields, not locals, so they are reset here before anything is built and
            // values left from an earlier run do not carry into this one.
            cavePulse = 0f; caveDizzy = 0f; caveFace = 0f; caveDim = 1f;
            caveTint = new Color(0.9f, 0.95f, 1f);
            Color ambient = new Color(0.010f, 0.012f, 0.020f);
            RenderSettings.ambientLight = new Color(0.070f, 0.080f, 0.110f);
            RenderSettings.fogColor = ambient;
            RenderSettings.fogDensity = 0.030f;
            cam.backgroundColor = ambient;
            Material rock = FilmRock(new Color(0.34f, 0.36f, 0.42f), 11, 8f);
            Material rockDk = FilmRock(new Color(0.30f, 0.34f, 0.40f), 5, 9f);
            rockDk.SetFloat("_Glossiness", 0.7f);
            // The fixed seed makes the layout the same on every run. Rand and Pick both draw from
            // this one generator, so adding, removing or reordering any draw shifts every later
            // crystal, mote and tint.
            System.Random rng = new System.Random(127);
            float Rand() { return (float)rng.NextDouble(); }
            // Stone causeway in from the darkness (entrance down in -z).
            FilmBox(new Vector3(300f, -0.25f, -20f), new Vector3(9f, 0.5f, 44f), rockDk, null);
            FilmBox(new Vector3(296.4f, 2.5f, -20f), new Vector3(2.4f, 6f, 44f), rock, null);
            FilmBox(new Vector3(303.6f, 2.5f, -20f), new Vector3(2.4f, 6f, 44f), rock, null);
            FilmBox(new Vector3(300f, 5.1f, -20f), new Vector3(9f, 1.6f, 44f), rock, null);
            // Twenty-six teeth alternate sides by parity. Every third one (i % 3 == 0) is raised
            // to y 4.4 and flipped upside down to hang from the roof, so i = 0 hangs on the left
            // and i = 1 stands on the right.
            for (int i = 0; i < 26; i++)
            {
                // Spacing is 1.6, so the teeth run from z -40 (i = 0) to z 0 (i = 25), along the
                // causeway box that spans z -42 to 2.
                float zz = -40f + i * 1.6f;
                float side = (i % 2 == 0) ? -1f : 1f;
                GameObject stal = PitObj("Tooth", FR,
                    PitCone(0.5f + Rand() * 0.4f, 0.05f, 0f, 1.2f + Rand() * 1.6f, 6, false, false, 2f),
                    rock);
                stal.transform.localPosition = new Vector3(300f + side * (2.25f + Rand() * 0.4f),
                    (i % 3 == 0) ? 4.4f : 0f, zz);
                if (i % 3 == 0) stal.transform.localRotation = Quaternion.Euler(180f, 0f, 0f);
            }
            // The halo sits just past the causeway's far end at z 2.5 and stands for the glow at
            // the cave mouth.
            FilmHalo(new Vector3(300f, 2f, 2.5f), new Vector2(7f, 7f),
                new Color(0.80f, 0.92f, 1f, 0.85f), Vector3.zero);
            // The first shot's FilmRun fades this light out.
            Light mouthLight = FilmLight(new Vector3(300f, 2.2f, -1f), new Color(0.75f, 0.9f, 1f),
                30f, 1.6f, true);

            // ---- the cave proper: basin floor, great wall rising in rings ----
            PitObj("Cave floor", FR, FilmDisc(35f, 0f, 40, 7f), rockDk);
            // The wall narrows from radius 34 at the floor to 20 at height 22, and the dome closes
            // from 20 at height 22 to 1.5 at height 34. The crystal and mote placement formulas
            // below copy these figures to sit on or inside the shell.
            PitObj("Cave wall", FR, PitCone(34f, 20f, 0f, 22f, 30, false, true, 9f), rock);
            PitObj("Cave dome", FR, PitCone(20f, 1.5f, 22f, 34f, 30, false, true, 6f), rock);

            // Crystals: faceted spires on the floor, wall and dome.
            Mesh[] shapes =
            {
                PitCone(0.50f, 0.02f, 0f, 3.2f, 6, false),    // spire
                PitCone(0.42f, 0.02f, 0f, 2.0f, 5, false),    // shard
                PitCone(0.60f, 0.10f, 0f, 4.4f, 6, false),    // needle
                PitCone(0.30f, 0.02f, 0f, 1.3f, 4, false),    // sliver
            };
            Color[] tints =
            {
                new Color(0.80f, 0.92f, 1f),    // ice
                new Color(0.25f, 0.8f, 1f),     // blue jewel
                new Color(1f, 0.78f, 0.3f),     // gold lustre
                new Color(1f, 0.42f, 0.55f),    // rose jewel
                new Color(0.35f, 1f, 0.62f),    // emerald
            };
            // There is one glow material per tint, and each is shared by every crystal of that
            // tint.
            Material[] glows = new Material[tints.Length];
            for (int i = 0; i < tints.Length; i++)
            {
                glows[i] = FilmGlow(tints[i], 0.5f);
                glows[i].SetFloat("_Glossiness", 0.9f);
            }
            List<Vector3> tips = new List<Vector3>();
            int Pick() { return rng.Next(glows.Length); }
            // The shape index is tint % 4, so tints 0 and 4 both use the spire. The cone's up axis
            // is turned onto dir, and the point size units along dir is stored in tips for
            // CaveLife.
            void CaveCrystal(Vector3 pos, Vector3 dir, float size, int tint)
            {
                GameObject cr = PitObj("Crystal", FR, shapes[tint % shapes.Length], glows[tint]);
                cr.transform.localPosition = pos;
                cr.transform.localRotation = Quaternion.FromToRotation(Vector3.up, dir.normalized);
                cr.transform.localScale = Vector3.one * size;
                tips.Add(pos + dir.normalized * size);
            }

            // Stage 1: crystals on the basin floor, clear of the camera lane.
            for (int i = 0; i < 150; i++)
            {
                float ang = Rand() * Mathf.PI * 2f;
                // The square root spreads crystals evenly by area across the ring of radius 9 to
                // 32.5. For example, a draw of 0.25 gives 9 + 0.5 × 23.5 = 20.75.
                float rr = 9f + Mathf.Sqrt(Rand()) * 23.5f;
                Vector3 cell = new Vector3(Mathf.Sin(ang) * rr, 0f, Mathf.Cos(ang) * rr);
                // Rejected samples are not redrawn, so fewer than 150 floor crystals appear. The
                // lane and the circle around (0, 0, -10) stay open.
                if (Mathf.Abs(cell.x) < 4.5f && cell.z < 5f) continue;     // camera lane
                if ((cell - new Vector3(0f, 0f, -10f)).magnitude < 8.8f) continue;
                // Rand × Rand favours small values, so sizes run from 0.5 to 3.1 but mostly sit
                // near the low end.
                CaveCrystal(cell, new Vector3(Rand() - 0.5f, 1.6f, Rand() - 0.5f),
                    0.5f + Rand() * Rand() * 2.6f, Pick());
            }
            // Stage 2: crystals on the great wall, pointing inwards.
            for (int i = 0; i < 130; i++)
            {
                float ang = Rand() * Mathf.PI * 2f;
                float v = 0.6f + Rand() * 20.5f;
                // This is the wall's radius at height v, less 0.2 to sit just inside the surface.
                // At v = 11 it gives 34 − 7 − 0.2 = 26.8.
                float rr = (34f - 14f * v / 22f) - 0.2f;
                Vector3 cell = new Vector3(Mathf.Sin(ang) * rr, v, Mathf.Cos(ang) * rr);
                if (cell.z < -17f && Mathf.Abs(cell.x) < 15f) continue;  // over the entrance
                // The negated x and z point each crystal at the cave's axis. The vertical part
                // runs from -4.2 to 9.8, so most crystals tilt upward.
                CaveCrystal(cell, new Vector3(-cell.x, (Rand() - 0.3f) * 14f, -cell.z),
                    0.6f + Rand() * 2f, Pick());
            }
            // Stage 2b: crystals hanging from the dome.
            for (int i = 0; i < 70; i++)
            {
                float ang = Rand() * Mathf.PI * 2f;
                float rr = 1f + Rand() * 17.5f;
                // This inverts the dome's profile to find its height at radius rr, less 0.3 to
                // hang just beneath it. At rr = 10 it gives 22 + 10 / 18.5 × 12 − 0.3 ≈ 28.2.
                float wall = 22f + (20f - rr) / (20f - 1.5f) * 12f - 0.3f;
                Vector3 cell = new Vector3(Mathf.Sin(ang) * rr, wall, Mathf.Cos(ang) * rr);
                // Dome crystals on the entrance side, near the camera shots, are skipped.
                if (cell.z < -6f && Mathf.Abs(cell.x) < 12f) continue;
                CaveCrystal(cell, new Vector3((Rand() - 0.5f) * 0.5f, -1f,
                    (Rand() - 0.5f) * 0.5f), 0.8f + Rand() * 2.4f,
                    Pick());
            }

            // Stage 3: the Great Crystal, a needle of near-silver light.
            Vector3 towerPos = new Vector3(0f, 0f, 10f);
            Material towerMat = FilmGlow(new Color(0.95f, 0.98f, 1f), 0.8f);
            towerMat.SetFloat("_Glossiness", 0.95f);
            GameObject tower = PitObj("Great crystal", FR,
                PitCone(1.5f, 0.08f, 0f, 10.5f, 6, false), towerMat);
            tower.transform.localPosition = towerPos;
            // Nine needles stand 40° apart at radius 1.9 around the tower. The rotation tilts each
            // one 26° outward: at aa = 0 the needle sits on +z and leans toward +z.
            for (int i = 0; i < 9; i++)
            {
                float aa = (i / 9f) * Mathf.PI * 2f;
                GameObject needle = PitObj("Court crystal", FR, shapes[2], glows[i % tints.Length]);
                needle.transform.localPosition = towerPos + new Vector3(Mathf.Sin(aa) * 1.9f, 0f,
                    Mathf.Cos(aa) * 1.9f);
                needle.transform.localRotation = Quaternion.Euler(Mathf.Cos(aa) * 26f, 0f,
                    -Mathf.Sin(aa) * 26f);
                // The scale cycles through 0.9, 1.25 and 1.6.
                needle.transform.localScale = Vector3.one * (0.9f + (i % 3) * 0.35f);
            }
            GameObject towerHalo = FilmHalo(towerPos + Vector3.up * 5.5f,
                new Vector2(16f, 20f), new Color(0.85f, 0.93f, 1f, 0.5f), Vector3.zero);
            Light towerLight = FilmLight(towerPos + new Vector3(0f, 5f, -2.5f),
                new Color(0.90f, 0.96f, 1f), 46f, 0f, false);

            // Ambient lights among the crystals, with their colours.
            List<Light> ambLights = new List<Light>();
            List<Color> ambFade = new List<Color>();
            // Eight lights stand 45° apart, offset by 0.3 rad, on radius 19, at heights cycling
            // 3.5, 8 and 12.5.
            for (int i = 0; i < 8; i++)
            {
                float aa = (i / 8f) * Mathf.PI * 2f + 0.3f;
                Color tint = tints[i % tints.Length];
                ambLights.Add(FilmLight(new Vector3(Mathf.Sin(aa) * 19f, 3.5f + (i % 3) * 4.5f,
                    Mathf.Cos(aa) * 19f), tint, 38f, 0f, false));
                // ambFade keeps each light's starting colour at the same index as the light in
                // ambLights.
                ambFade.Add(tint);
            }
            // Glittering motes in the air of the cave.
            List<Transform> caveLives = new List<Transform>();
            List<float> caveLifeBase = new List<float>();
            for (int i = 0; i < 170; i++)
            {
                float ang = Rand() * Mathf.PI * 2f;
                float v = 0.4f + Rand() * 29f;
                // Below height 22 this follows the wall's radius and above it the dome's. Scaling
                // by 55–97% keeps motes inside the shell: at v = 28 the shell radius is 10, so the
                // mote sits at 5.5 to 9.7.
                float inner = (v < 22f ? (34f - 14f * v / 22f) : (20f * (1f - (v - 22f) / 12f)))
                    * (0.55f + Rand() * 0.42f);
                float sz = 0.25f + Rand() * 0.80f;
                Color moteColor = tints[Pick()];
                GameObject mote = FilmHalo(new Vector3(Mathf.Sin(ang) * inner, v,
                    Mathf.Cos(ang) * inner), new Vector2(sz, sz),
                    new Color(moteColor.r, moteColor.g, moteColor.b, 0.95f), Vector3.zero);
                caveLives.Add(mote.transform);
                // caveLifeBase keeps each mote's starting size at the same index as its transform
                // in caveLives.
                caveLifeBase.Add(sz);
            }
            // Air of the place.
            PitEmitter(FR, new Vector3(0f, 9f, 2f), 22f, 26f, new Vector2(0.04f, 0.10f),
                new Vector2(5f, 9f), 0.15f, PitGrad(new Color(1f, 1f, 1f),
                new Color(0.80f, 0.92f, 1f), new Color(0.60f, 0.80f, 1f), 0.8f), 0f);

            // The heroes come in from the daylight.
            var heroes = FilmParty(new Vector3(300f, 0f, -34f), 0f, 0.5f);
            List<Vector3> from = FilmSpots(heroes);
            // This starts before the first shot, so it runs alongside every beat and receives the
            // same lists and objects built above.
            StartCoroutine(CaveLife(heroes, tower.transform, towerHalo.transform,
                towerLight, ambLights, ambFade, caveLives, caveLifeBase,
                tips, towerPos, glows, tints, towerMat));
            AudioSource wind = FilmSound("WIND_Storm_Blowing_Howling_03_loop_mono", 0.1f, 0.5f, true);
            Sfx.Play("drip", 0.5f, 0.8f);
            FilmNote("In the shadows of the mountains, an eerie cave. After the long dark of the Underworld, something ahead of you is shining.");
            FilmCam(new Vector3(300.9f, 1.5f, -39f), new Vector3(300f, 1.9f, 0f), 58f, true);
            yield return FilmRun(8f, t =>
            {
                // This eases out: t / 8 × (2 − t / 8) gives 0.75 at t = 4 and reaches 1 at t = 8.
                caveDim = Mathf.Clamp01(t / 8f) * (2f - Mathf.Clamp01(t / 8f));
                // The light stays at full strength until t = 3, then falls linearly to 0 at t = 6.
                // At t = 4.5 it is 15.
                mouthLight.intensity = 30f * Mathf.Clamp01((6f - t) / 3f);
            });

            // --- shock: they step inside and the cave surges into life ---
            FilmNote(null);
            filmWhite = 1.3f;
            Sfx.Play("sun", 0.8f, 0.7f);
            Sfx.Play("ice", 0.5f, 1.3f);
            // The ambient light is raised and the fog thinned from 0.030 to 0.009, so the interior
            // reads bright after the dark approach.
            RenderSettings.ambientLight = new Color(0.52f, 0.57f, 0.66f);
            RenderSettings.fogColor = new Color(0.42f, 0.52f, 0.64f);
            RenderSettings.fogDensity = 0.009f;
            cam.backgroundColor = new Color(0.30f, 0.36f, 0.45f);
            Vector3 stepPos = new Vector3(0f, 0f, -19f);
            List<Vector3> nw = FilmSpots(heroes);
            Vector3 stepC = Vector3.zero;
            foreach (Vector3 n in nw) stepC += n;
            // The party's centre is subtracted and stepPos added, which moves the formation from
            // the causeway into the cave without changing its shape. Max(1, …) avoids dividing by
            // zero when the list is empty.
            stepC /= Mathf.Max(1, nw.Count);
            for (int i = 0; i < heroes.Count; i++)
                if (heroes[i] != null)
                    heroes[i].transform.localPosition = nw[i] - stepC + stepPos;
            // from is refreshed so the walk below starts from the moved spots rather than the
            // causeway.
            from = FilmSpots(heroes);
            cavePulse = 0.55f;
            FilmCam(new Vector3(1.6f, 1.5f, -21.5f), new Vector3(0f, 7f, 8f), 64f, true);
            FilmNote("The cave is much larger on the inside than without. Thousands of crystals line it, and crazily reflect the light.");
            // The pulse climbs from 0.55 to 1 over the first 5 seconds and then holds.
            yield return FilmRun(9f, t => { cavePulse = 0.55f + 0.45f * Mathf.Clamp01(t / 5f); });

            // The walk is not yielded. It plays during the following 8-second FilmRun and heads
            // toward the great crystal at z 10.
            FilmWalk(heroes, from, new Vector3(0f, 0f, 9f), 1f, false);
            caveDizzy = 1f;
            Sfx.Play("ice", 0.5f, 0.9f);
            FilmNote("Dazzled by the sudden light, you turn, and turn again, and no longer know the way you came.");
            yield return FilmRun(8f, t => { });
            filmEase = 2.2f;
            FilmNote(null);
            // The dizzy beat ends here and the Voice's face is switched on before the next shots.
            caveDizzy = 0f;
            caveFace = 1f;
            cavePulse = 1f;
            Sfx.Play("levelup", 0.7f, 0.6f);

            // --- then the unseen Voice ---
            filmWhite = 0.4f;
            FilmCam(new Vector3(2.6f, 1.1f, -14.5f), new Vector3(0f, 5.2f, 10f), 56f, true);
            yield return FilmRun(3.5f, t => { });

            yield return FilmSay("A voice rings in your ears",
                "\"You are the heroes of Oceana, and to you has fallen the burden of this "
                + "adventure. Listen closely, for this is what you must do...\"");

            // --- the Voice on the coming disaster (blue) ---
            caveTint = new Color(0.45f, 0.8f, 1f);
            Sfx.Play("ice", 0.5f, 0.7f);
            FilmCam(new Vector3(-7f, 6f, -5f), new Vector3(0f, 4.5f, 9f), 56f, true);
            yield return FilmSay("The voice",
                "\"The fair world of Oceana is sinking as the seas swell ever larger - "
                + "there is little to be done for this. The world has its span of life "
                + "like any man or beast.\"");

            // --- Namtar usurps Dilmun (red) ---
            caveTint = new Color(1.0f, 0.42f, 0.36f);
            Sfx.Play("mgrowl", 0.35f, 0.5f);
            filmShake = 0.05f;
            FilmCam(new Vector3(-1.4f, 1.6f, -6.6f), new Vector3(0.6f, 1.5f, -10.5f), 46f, true);
            yield return FilmSay("The voice",
                "\"The pilgrim Isles of Dilmun have been usurped by Namtar, a renegade "
                + "demon from the realm of this Underworld. He has disposed of King Drake "
                + "of Kingshome and rules in the late King's name, using the King's legions "
                + "to pursue his path of conquest.\"");

            // --- the task (gold) ---
            caveTint = new Color(1f, 0.85f, 0.45f);
            Sfx.Play("found", 0.6f, 0.8f);
            FilmCam(new Vector3(0.4f, 0.7f, 2.5f), new Vector3(0f, 7.5f, 10f), 60f, true);
            yield return FilmSay("The voice",
                "\"Namtar must be destroyed. He has isolated his enemies, dispersed the "
                + "magical brotherhood of the world and taken control of the dragons. The "
                + "Sword of Freedom must be found and reborn in its forge.\"");

            // --- the reconciliation in the Underworld (white) ---
            caveTint = new Color(0.92f, 0.96f, 1f);
            Sfx.Play("sun", 0.6f, 0.6f);
            FilmCam(new Vector3(0f, 14f, -18f), new Vector3(0f, 4f, 6f), 60f, true);
            yield return FilmSay("The voice",
                "\"A reconciliation of sorts must be set between Irkalla and Nergal, for without accord in the Underworld, "
                + "there can be no peace on the surface. When all is ready, seek the "
                + "Mountain of Salvation - Namtar must be returned to the pit of hell "
                + "from which he came.\"");
            // --- the Voice passes on, leaving them in the hush ---
            caveFace = 0f;
            FilmNote("The voice fades...");
            FilmCam(new Vector3(3f, 1.6f, -15f), new Vector3(0f, 4.5f, 10f), 56f, true);
            yield return FilmRun(6f, t => { });
            FilmNote(null);
            FilmEnd();
        }
    }
}
