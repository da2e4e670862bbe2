/*
 * Two cutscene coroutines for the partial Game class: FilmBoots plays the sealing of a chasm and
 * the gift of the Golden Boots, and FilmEyes plays the walk into a valley of petrified dwarves
 * and, unless arrivalOnly is set, the return of the Jade Eyes. Each one starts with FilmBegin,
 * restyles fog, ambient light and the camera background, builds its set from primitives under FR,
 * places actors and the party, then yields a chain of camera shots, captions and FilmRun
 * animations, and ends with FilmEnd. The FilmRun lambdas steer the shared camera and effect fields
 * (filmPos, filmLook, filmFov, filmShake, filmWhite) frame by frame. Every object a lambda moves
 * is created before the yield that runs it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars {

    public partial class Game : MonoBehaviour {

        // ----- Cutscenes ---------------------------------------------------
        // ===================================================================
        // PIT OF THE BOOTS — the opener names whoever cast Create Wall
        // (bootsCaster, or the lead hero when unset).

        IEnumerator FilmBoots() {
            // The fog, ambient light and background all take the same yellow cast, so the far edge
            // of the mud disc fades into the sky.
            FilmBegin("boots", true, 1, false);
            var yellow = new Color(0.62f, 0.56f, 0.34f);
            RenderSettings.fogColor = yellow;
            RenderSettings.fogDensity = 0.012f;
            RenderSettings.ambientLight = new Color(0.56f, 0.52f, 0.4f);
            cam.backgroundColor = yellow;
            var mud = FilmRock(new Color(0.62f, 0.5f, 0.2f), 6, 14f);
            mud.SetFloat("_Glossiness", 0.55f);
            var hutMat = FilmRock(new Color(0.72f, 0.6f, 0.3f), 9, 2f);
            var roofMat = FilmRock(new Color(0.5f, 0.42f, 0.2f), 12, 3f);
            var toadMat = FilmStone(new Color(0.55f, 0.5f, 0.42f), 3, 10f, 3f);
            var boot = FilmRock(new Color(0.85f, 0.68f, 0.16f), 17, 5f);
            boot.SetFloat("_Glossiness", 0.45f);
            var dark = FilmMat(new Color(0.05f, 0.04f, 0.03f), 0.1f, 0f);
            var goldGlow = FilmGlow(new Color(1f, 0.8f, 0.25f), 0f);

            // Yellow mud flats with huts, a half-sunk toad idol, a chasm across
            // the forecourt.
            PitObj("Mud flats", FR, FilmDisc(160f, 0f, 40, 8f), mud);
            FilmSun(new Vector3(50f, 215f, 0f), new Color(1f, 0.92f, 0.7f), 1f);
            // A fixed seed gives the same village on every play. Only kept iterations draw random
            // numbers, so changing the skip test moves every later hut.
            var rng = new System.Random(78);
            // Eleven evenly spaced angles, each offset half a step. Angles with |sin| under 0.3
            // lie near the z axis and are skipped, which keeps the lane in front of and behind the
            // idol clear. i=0 gives ang≈0.286 and sin≈0.28, i=5 gives π and i=10 gives ≈6.0, so
            // those three are dropped and eight huts remain, split between the two sides.
            for (int i = 0; i < 11; i++) {
                float ang = (i + 0.5f) / 11 * Mathf.PI * 2f;
                if (Mathf.Abs(Mathf.Sin(ang)) < 0.3f) continue;
                float rad = 15f + (float) rng.NextDouble() * 9f;
                float hp = 2.2f + (float) rng.NextDouble() * 1.2f;
                // The ring is centred at z=4 and has a radius of 15 to 24, so huts stand well
                // outside the idol's 8.6-deep base at z=12.
                var at = new Vector3(Mathf.Sin(ang) * rad, 0f, 4f + Mathf.Cos(ang) * rad);
                PitObj("Hut", FR, PitCone(hp, hp * 0.92f, 0f, 2.4f, 14, false, false, 4f), hutMat)
                    .transform.localPosition = at;
                // The roof shares the hut's position. Its cone begins at 2.2 and the hut wall ends
                // at 2.4, so the two overlap slightly and leave no gap.
                PitObj("Hut roof", FR, PitCone(hp * 1.35f, 0.1f, 2.2f, 4.6f, 14, true, false, 4f), roofMat)
                    .transform.localPosition = at;
            }
            // the toad idol
            var toad = new GameObject("The Yellow Mud Toad").transform;
            toad.SetParent(FR, false);
            toad.localPosition = new Vector3(0f, 0f, 12f);
            FilmBox(new Vector3(0f, 0.4f, 0f), new Vector3(8f, 0.8f, 8.6f), toadMat, toad);
            FilmPrim(PrimitiveType.Sphere, new Vector3(0f, 3f, 0.6f),
                new Vector3(6f, 4.2f, 6.6f), boot, toad);     // body
            FilmPrim(PrimitiveType.Sphere, new Vector3(0f, 4.3f, -2.3f),
                new Vector3(4.4f, 2.8f, 3.6f), boot, toad);   // head between the eyes
            foreach (float side in new[] { -1f, 1f }) {       // eye mounds
                FilmPrim(PrimitiveType.Sphere, new Vector3(side * 1.45f, 5.5f, -2.9f),
                    Vector3.one * 1.15f, boot, toad);
                // the eye lamps
                FilmPrim(PrimitiveType.Sphere, new Vector3(side * 1.45f, 5.55f, -3.3f),
                    new Vector3(0.7f, 0.5f, 0.4f), goldGlow, toad);
                FilmPrim(PrimitiveType.Sphere, new Vector3(side * 2.6f, 1.3f, -2.4f),
                    new Vector3(1.7f, 1.5f, 2.6f), boot, toad);  // hind legs
                FilmPrim(PrimitiveType.Sphere, new Vector3(side * 3f, 1.6f, 1.8f),
                    new Vector3(2.4f, 2.2f, 3.6f), boot, toad); // haunch
            }
            // The mouth is kept so the strike can widen it. Its y scale grows from 0.22 to 0.97
            // while x and z stay fixed.
            var mouth = FilmPrim(PrimitiveType.Sphere, new Vector3(0f, 3.75f, -3.75f),
                new Vector3(3f, 0.22f, 0.9f), dark, toad);
            // Kept so the strike can raise its intensity from this starting state up to 3.5.
            var toadLight = FilmLight(new Vector3(0f, 4.5f, 6.5f),
                new Color(1f, 0.8f, 0.3f), 22f, 0f, false);
            // the chasm across the forecourt, with haze curling over it
            FilmBox(new Vector3(-11f, 1.6f, 3f), new Vector3(1.2f, 3.2f, 20f), toadMat, null);
            FilmBox(new Vector3(-10.38f, 0.9f, 3f), new Vector3(0.06f, 1.8f, 0.5f), dark, null);
            var chasmHaze = FilmMotes(new Vector3(-10.2f, 0.7f, 3f),
                new Color(0.5f, 0.38f, 0.12f), 260f, 0.3f, 4.5f, 0.5f, 0.9f, 1.4f);
            // Unity's emission and shape modules are handles onto the live particle system, so
            // writes through these locals take effect. chasmEm is captured by the later lambda to
            // thin out the haze.
            var chasmEm = chasmHaze.emission;
            var chasmShape = chasmHaze.shape;
            chasmShape.shapeType = ParticleSystemShapeType.Cone;
            chasmShape.angle = 22f;
            chasmShape.rotation = new Vector3(-15f, 90f, 0f);   // +x toward the road
            chasmHaze.GetComponent<ParticleSystemRenderer>().sharedMaterial =
                PitSprite(PitGlowTex(), new Color(0.75f, 0.6f, 0.3f, 1f), 3090);
            var pool = PitObj("Mud pool", FR, FilmDisc(1f, 0f, 24, 0f),
                FilmMat(new Color(0.4f, 0.3f, 0.1f), 0.8f, 0f));
            pool.transform.localPosition = new Vector3(-8.6f, 0.03f, 3f);
            pool.transform.localScale = new Vector3(2.2f, 1f, 2.6f);
            // ...its slab standing ready, turned side-on to the casting ray
            var slab = FilmBox(new Vector3(-10.25f, -2.2f, 3f), new Vector3(0.3f, 3f, 2.2f),
                PitSprite(Texture2D.whiteTexture, new Color(0.65f, 0.85f, 1f, 0.55f), 3080),
                null);

            FilmActor("Priest", "BRB_Druid_A_tan", new Vector3(-3.2f, 0f, 5.4f), 240f, 1.85f);
            var folk = new[] { "FolkA", "FolkB", "FolkC", "FolkD", "FolkE" };
            var folkModels = new[] { "BRB_Worker_tan", "BRB_Worker_brown",
                "BRB_Worker_green", "BRB_Worker_tan", "BRB_Worker_white" };
            var folkAt = new[] { new Vector3(-5.9f, 0f, 6.5f), new Vector3(-7.2f, 0f, 7.5f),
                new Vector3(-5.6f, 0f, 8.3f), new Vector3(-7.4f, 0f, 9.4f),
                new Vector3(-5.9f, 0f, 10.3f) };
            // Facings fan out from 215 in 7-degree steps. Scale is 1.7 + (i % 3) * 0.06, because %
            // binds before *, so i=2 stands tallest at 1.82.
            for (int i = 0; i < 5; i++)
                FilmActor(folk[i], folkModels[i], folkAt[i], 215f + i * 7f, 1.7f + i % 3 * 0.06f);
            // The returned hero list is used later to choose the middle hero and to place the
            // level-up novas.
            var heroes = FilmParty(new Vector3(-5.6f, 0f, 0.6f), -70f, 1f);
            FilmNote("The City of the Yellow Mud Toad is sinking: the swamp is coming in through its foundations.");
            yield return FilmDolly(6.5f, new Vector3(9f, 6f, -12f),
                new Vector3(-4f, 2f, 8f), new Vector3(-2f, 2.2f, -4.5f),
                new Vector3(-9.5f, 1f, 3f), 60f, 52f);

            // the caster raises Create Wall over the fissure
            FilmNote(null);
            FilmCam(new Vector3(-6.2f, 1.6f, -1.6f), new Vector3(-10.2f, 1.1f, 3f), 46f, true);
            // When bootsCaster is null, the caption falls back to FilmHeroName().
            yield return FilmSay(null, (bootsCaster ?? FilmHeroName()) +
                " stands on the fissure, faces the flood, and speaks the words of Create Wall.");
            Sfx.Play("buff", 0.8f, 0.7f);
            FilmSound("FRICTION_Stone_Slide_Rumble_03_mono", 0.8f, 1.3f, false);
            // Ease(t) shapes the slab's rise and the haze falloff. Shake follows the raw t, so it
            // fades evenly from 0.03 to 0.
            yield return FilmRun(2.6f, t => {
                float k = Ease(t);
                slab.transform.localPosition = new Vector3(-10.25f,
                    Mathf.Lerp(-2.2f, 1.5f, k), 3f);
                chasmEm.rateOverTime = 260f * (1f - k);   // the haze spent
                filmShake = 0.03f * (1f - t);             // the seam closing
            });

            // A single bright flash, set once. The film code outside this method handles it from
            // here.
            filmWhite = 0.3f;
            Sfx.Play("levelup", 0.6f, 1.2f);
            // FilmModel can give null for a name with no model, and the check skips it. Each
            // cheerer gets a random value so the crowd does not move in unison.
            foreach (var f in folk) {
                var m = FilmModel(f);
                if (m != null) m.Cheer(true, UnityEngine.Random.value);
            }
            var cheer = FilmSound("CROWD_Cheer_On_01_mono_loop", 0.3f, 1f, true);
            FilmCam(new Vector3(-0.6f, 1.6f, 2.6f), new Vector3(-3.2f, 1.5f, 5.6f), 46f, true);
            yield return FilmSay("PRIEST OF THE MUD TOAD",
                "\"The leak is sealed, and the city stands. The Toad pays its debts, " +
                "strangers. It has kept these since before the mud was yellow.\"");
            if (cheer != null) cheer.volume *= 0.4f;

            // the gift: built hidden, later carried from the toad's mouth
            // to the party
            var boots = new GameObject("Golden Boots").transform;
            boots.SetParent(FR, false);
            var gold = FilmGlow(new Color(0.95f, 0.72f, 0.18f), 0.45f);
            gold.SetFloat("_Glossiness", 0.8f);
            gold.SetFloat("_Metallic", 0.8f);
            foreach (float s in new[] { -1f, 1f }) {
                FilmBox(new Vector3(s * 0.16f, 0.05f, 0.07f), new Vector3(0.15f, 0.1f, 0.34f), gold, boots);
                FilmBox(new Vector3(s * 0.16f, 0.26f, -0.04f), new Vector3(0.14f, 0.36f, 0.15f), gold, boots);
                FilmBox(new Vector3(s * 0.16f, 0.45f, -0.04f), new Vector3(0.18f, 0.06f, 0.19f), gold, boots);
                FilmPrim(PrimitiveType.Sphere, new Vector3(s * 0.16f, 0.07f, 0.2f), new Vector3(0.16f, 0.13f, 0.2f), gold, boots);
                FilmBox(new Vector3(s * 0.16f, -0.01f, 0.06f), new Vector3(0.17f, 0.03f, 0.4f), dark, boots);
            }
            // The pair is scaled up 1.5 times and disabled until the toad's strike ends. The light
            // and dust parented below go and come with it.
            boots.localScale = Vector3.one * 1.5f;
            boots.gameObject.SetActive(false);
            var bootsLight = FilmLight(Vector3.zero, new Color(1f, 0.82f, 0.35f), 9f, 2.5f, false);
            // With worldPositionStays set to false, the light and the motes are placed relative to
            // the boots and travel with them on their arc.
            bootsLight.transform.SetParent(boots, false);
            bootsLight.transform.localPosition = new Vector3(0f, 0.3f, 0f);
            var dust = FilmMotes(Vector3.zero, new Color(1f, 0.85f, 0.4f), 60f, 0.25f, 0.6f, 0.07f, 1.2f, 0.1f);
            dust.transform.SetParent(boots, false);
            dust.transform.localPosition = Vector3.zero;

            // the strike: the toad's eyes kindle and its mouth widens;
            // the camera looks up at the mouth
            FilmSound("MAGIC_SPELL_Slow_In_Muffled_Boom_mono", 0.8f, 0.9f, false);
            Sfx.Play("sun", 0.7f, 0.7f);
            FilmCam(new Vector3(-2.4f, 1.3f, 3.6f), new Vector3(0f, 5f, 9.2f), 55f, true);
            // The strike ramps four things over 3 seconds with the same eased k: eye emission, the
            // toad light, the mouth opening and a growing shake.
            yield return FilmRun(3f, t => {
                float k = Ease(t);
                goldGlow.SetColor("_EmissionColor", new Color(1f, 0.8f, 0.25f) * (4f * k));
                toadLight.intensity = 3.5f * k;
                mouth.transform.localScale = new Vector3(3f, 0.22f + 0.75f * k, 0.9f);
                filmShake = 0.015f * k;
            });

            boots.gameObject.SetActive(true);
            var faces = heroes.Count > 0 ? heroes[heroes.Count / 2].transform.localPosition
                : new Vector3(-5.6f, 0f, 0.6f);
            // b0 lies in front of the mouth, whose centre is at idol-local z=-3.75 with the idol
            // at z=12, so FR z is about 8.25.
            Vector3 b0 = new Vector3(0f, 3.75f, 7.6f);        // just outside the mouth
            Vector3 b1 = faces + new Vector3(0.5f, 1f, 0.9f); // the middle hero's feet
            yield return FilmRun(5f, t => {
                float k = Ease(t);
                // Eased travel from b0 to b1 with a sine lift that is 0 at both ends and adds 1.2
                // at t=0.5. The spin of t*540 degrees makes one and a half turns.
                boots.localPosition = Vector3.Lerp(b0, b1, k)
                    + Vector3.up * Mathf.Sin(t * Mathf.PI) * 1.2f;  // the arc, apex midway
                boots.localRotation = Quaternion.Euler(0f, t * 540f, 0f);
                // The camera's look point follows the boots each frame while its position drifts
                // toward the party.
                filmLook = boots.localPosition;
                filmPos = Vector3.Lerp(new Vector3(-2.4f, 1.3f, 3.6f),
                    new Vector3(-2.2f, 1.6f, -0.6f), k);
            });
            Sfx.Play("found", 0.9f, 1f);
            // One nova plays at each hero's feet, lifted by 0.1 so it sits just above the ground.
            for (int i = 0; i < heroes.Count; i++)
                FilmFx("Prefabs/Interactive/Level Up/Nova/LevelupNovaYellow",
                    heroes[i].transform.localPosition + Vector3.up * 0.1f, 0.5f, 4f);
            yield return FilmSay(null,
                "The Golden Boots. They carry their wearer over water as if it were " +
                "stone, and somewhere there is a shore you could not reach before.");
            FilmEnd();
        }

        // ===================================================================
        // THE VALLEY OF THE DWARVES — the arrival among the petrified dwarves,
        // and (unless arrivalOnly) the Jade Eyes returned and the doors opened.

        IEnumerator FilmEyes(bool arrivalOnly = false) {
            // The arrival-only version starts under the "valley" key and the full version under
            // "eyes". Both share the set built below.
            FilmBegin(arrivalOnly ? "valley" : "eyes", true, 1, false);
            // a colder, paler air: ice-mint sky, fog, glacier sun
            var iceSky = new Color(0.62f, 0.7f, 0.78f);
            RenderSettings.fogColor = iceSky;
            RenderSettings.fogDensity = 0.008f;
            RenderSettings.ambientLight = new Color(0.5f, 0.54f, 0.58f);
            cam.backgroundColor = iceSky;
            var grass = FilmRock(new Color(0.36f, 0.46f, 0.28f), 6, 12f);
            var peak = FilmRock(new Color(0.48f, 0.46f, 0.47f), 3, 18f);
            var stone = FilmRock(new Color(0.78f, 0.78f, 0.8f), 12, 5f);   // the king
            var dark = FilmMat(new Color(0.03f, 0.03f, 0.035f), 0.1f, 0f);
            var jade = FilmGlow(new Color(0.25f, 1f, 0.5f), 0.6f);

            // The valley from the tunnel mouth: a green bowl ringed with ice
            // peaks, the road running down the middle to the far wall.
            PitObj("Valley floor", FR, FilmDisc(140f, 0f, 40, 8f), grass);
            FilmSun(new Vector3(46f, 160f, 0f), new Color(1f, 0.96f, 0.88f), 1.05f);
            FilmBox(new Vector3(-34f, 18f, 30f), new Vector3(52f, 36f, 10f), peak, null);
            FilmBox(new Vector3(26f, 18f, 30f), new Vector3(52f, 36f, 10f), peak, null);
            FilmBox(new Vector3(-4f, 23f, 30f), new Vector3(8f, 26f, 10f), peak, null);
            // the tunnel behind the shut doors in the far wall
            FilmBox(new Vector3(-4f, 5f, 32f), new Vector3(8f, 10f, 5f), dark, null);
            // Both doors are kept so the final run can slide them apart. Each is 4 wide and closed
            // at x=-6 and x=-2, covering the dark tunnel box behind them.
            var doorL = FilmBox(new Vector3(-6f, 5f, 25.6f), new Vector3(4f, 10f, 1.4f), peak, null);
            var doorR = FilmBox(new Vector3(-2f, 5f, 25.6f), new Vector3(4f, 10f, 1.4f), peak, null);
            // Raised to an intensity of 4 as the doors open, so light shows through the gap.
            var tunnelLight = FilmLight(new Vector3(-4f, 3f, 28f), new Color(1f, 0.65f, 0.3f), 22f, 0f, false);
            // scattered crags
            var rng = new System.Random(85);
            for (int i = 0; i < 14; i++) {
                float x = -60f + i * 9f + (float) rng.NextDouble() * 4f;
                // Skips odd i, and any x within 9 of the doors at x=-4 or within 7 of the king at
                // x=9. For example, i=6 gives x between -6 and -2, which falls in the door band,
                // so it is dropped.
                if (Mathf.Abs(x + 4f) < 9f || Mathf.Abs(x - 9f) < 7f || i % 2 == 1) continue;
                float r = 5f + (float) rng.NextDouble() * 4f;
                float top = 1.5f + (float) rng.NextDouble() * 2f;
                float h = 6f + (float) rng.NextDouble() * 8f;
                // Only the even indices away from the doors and the king are kept. They are tilted
                // up to 8 degrees on x and z and turned at random on y, so no two look alike.
                var crag = PitObj("Crag", FR, PitCone(r, top, -1f, h, 6, false, false, 3f), peak);
                crag.transform.localPosition = new Vector3(x, 0f, 23f + (float) rng.NextDouble() * 2f);
                crag.transform.localRotation = Quaternion.Euler((float) rng.NextDouble() * 16f - 8f,
                    (float) rng.NextDouble() * 360f, (float) rng.NextDouble() * 16f - 8f);
            }
            // the stone king: a seated giant with two empty sockets where the
            // Jade Eyes belong
            var king = new GameObject("The stone king").transform;
            king.SetParent(FR, false);
            king.localPosition = new Vector3(9f, 0f, 20f);
            king.localRotation = Quaternion.Euler(0f, 195f, 0f);  // faces the gate
            FilmBox(new Vector3(0f, 0.5f, 0f), new Vector3(5f, 1f, 4f), stone, king);      // plinth
            FilmBox(new Vector3(0f, 3.2f, 0f), new Vector3(3.6f, 4.4f, 2.4f), stone, king); // torso
            FilmBox(new Vector3(0f, 5.7f, 0f), new Vector3(4.6f, 1f, 2.6f), stone, king);  // pauldrons
            foreach (float side in new[] { -1f, 1f }) {
                FilmBox(new Vector3(side * 2.4f, 4f, 0.2f), new Vector3(0.9f, 3.2f, 1f), stone, king);     // arm
                FilmBox(new Vector3(side * 0.9f, 1.6f, 0.2f), new Vector3(1.3f, 1.6f, 1.6f), stone, king); // thigh
            }
            FilmPrim(PrimitiveType.Sphere, new Vector3(0f, 7.2f, 0f), new Vector3(2.7f, 2.7f, 2.5f), stone, king);  // head
            FilmBox(new Vector3(0f, 8.6f, 0f), new Vector3(2.7f, 0.7f, 2.5f), stone, king);    // the beard's brim
            PitObj("Crown", king, PitCone(0.9f, 0.1f, 8.9f, 10.3f, 8, true, false, 1f), stone); // the crown
            for (int i = 0; i < 5; i++)                                                        // the fan beard
                FilmBox(new Vector3((i - 2) * 0.42f, 5.5f - Mathf.Abs(i - 2) * 0.3f, 1.25f),
                    new Vector3(0.38f, 2.6f - Mathf.Abs(i - 2) * 0.5f, 0.4f), stone, king);
            FilmBox(new Vector3(2.4f, 3.4f, 1.6f), new Vector3(0.3f, 6.4f, 0.3f), stone, king);   // the arrow's staff
            FilmBox(new Vector3(2.4f, 6.2f, 1.9f), new Vector3(0.2f, 1.6f, 1.5f), stone, king);         // ...its flight
            // the empty sockets where the eyes belong — read their world spots
            var sockets = new Vector3[2];
            for (int i = 0; i < 2; i++) {
                var hole = FilmPrim(PrimitiveType.Sphere,
                    new Vector3((i == 0 ? -1f : 1f) * 0.5f, 7.45f, 1.16f), new Vector3(0.36f, 0.28f, 0.3f), dark, king);
                sockets[i] = FR.InverseTransformPoint(hole.transform.position);
            }

            // the dwarves, every one petrified mid-life — the valley's people
            var statues = new List<FilmStatue>();
            var folks = new[] { "DWF_Heavy_Infantry_A_tan", "DWF_Spearman_A_brown", "DWF_Worker_A_red",
                "DWF_Light_Infantry_B_tan", "DWF_Priest_A_brown", "DWF_Archer_A_red",
                "DWF_Worker_B_tan", "DWF_Heavy_Infantry_B_brown" };
            for (int i = 0; i < 8; i++) {
                // The angle runs from -1.2 to about 1.18 radians. The radius changes with i%3 and
                // the depth with i%2. For example, i=0 gives x=sin(-1.2)*9-1≈-9.4 and
                // z=9+cos(-1.2)*5≈10.8.
                float side = -1.2f + i * 0.34f;            // the crowd filling the valley
                var name = "Stat" + i;
                FilmActor(name, folks[i],
                    new Vector3(Mathf.Sin(side) * (9f + i % 3 * 2.5f) - 1f, 0f, 9f + Mathf.Cos(side) * (5f + i % 2 * 3f)),
                    150f + i * 23f, 1.4f);
                // FilmPetrify is called right after FilmActor under the same name, so that actor
                // is turned to stone.
                statues.Add(FilmPetrify(name, stone));
            }
            // three guards on plinths at the palace gate
            var gatePos = new[] { new Vector3(4.2f, 0f, 21.6f), new Vector3(13.8f, 0f, 18.4f), new Vector3(17.6f, 0f, 21.8f) };
            var gateFace = new[] { 172f, 214f, 222f };
            var gateModels = new[] { "DWF_Heavy_Infantry_B_brown", "DWF_Spearman_A_brown", "DWF_Heavy_Infantry_A_tan" };
            for (int i = 0; i < gatePos.Length; i++) {
                // The plinth is 2 tall and centred at y=1, so the guard is placed at +2 to stand
                // on top of it and shares its facing.
                FilmBox(gatePos[i] + new Vector3(0f, 1f, 0f), new Vector3(2.6f, 2f, 2.6f), stone, null)
                    .transform.localRotation = Quaternion.Euler(0f, gateFace[i], 0f);
                var name = "Guard" + i;
                FilmActor(name, gateModels[i], gatePos[i] + new Vector3(0f, 2f, 0f), gateFace[i], 2.6f);
                statues.Add(FilmPetrify(name, stone));
            }

            // the party walks up the valley into it
            var heroes = FilmParty(new Vector3(5f, 0f, -4f), 12f, 1.15f);
            // Start spots are captured before the walk, so FilmWalk can interpolate from them
            // toward (2.2, 0, 14).
            var froms = FilmSpots(heroes);
            FilmSound("WIND_Storm_Blowing_Howling_03_loop_mono", 0.15f, 0.7f, true);
            FilmNote("The Dwarf Valley: a crowd that has not moved in an age, and a king of stone who has lost his eyes.");
            FilmCam(new Vector3(-14f, 9f, -16f), new Vector3(6f, 5f, 20f), 58f, true);
            yield return FilmRun(7f, t => {
                float k = Ease(t);
                FilmWalk(heroes, froms, new Vector3(2.2f, 0f, 14f), t, true);
                filmPos = Vector3.Lerp(new Vector3(-14f, 9f, -16f), new Vector3(-2f, 2.4f, 2f), k);
                filmLook = Vector3.Lerp(new Vector3(6f, 5f, 20f), new Vector3(9f, 6.5f, 20f), k);
            });
            FilmNote(null);

            // The arrival-only version ends here with FilmEnd and yield break, so none of the eye
            // or door objects below are created.
            if (arrivalOnly) {
                // the valley only: turn back for the wide of it, full of stone people
                yield return FilmDolly(5f, new Vector3(-2f, 2.4f, 2f), new Vector3(9f, 6.5f, 20f),
                    new Vector3(3f, 4.5f, 9f), new Vector3(9f, 7.2f, 20f), 58f, 44f);
                yield return FilmSay(null,
                    "Every one of them is a dwarf, and every one is stone. Their king looks " +
                    "down from his plinth with two empty sockets where his eyes should be.");
                FilmEnd();
                yield break;
            }

            // the Jade Eyes rise into their sockets, the king sees again,
            // the doors open
            var heroPos = heroes.Count > 0 ? heroes[heroes.Count / 2].transform.localPosition : new Vector3(7f, 0f, 10f);
            FilmCam(heroPos + new Vector3(-2.6f, 1.6f, -3.2f), heroPos + new Vector3(0.6f, 1.9f, 1.5f), 46f, true);
            yield return FilmSay(null, FilmHeroName() +
                " holds up the Jade Eyes. In the stone face above, two empty sockets wait.");
            // Each eye gets a light parented to it, so the glow follows the eye in flight.
            var eyes = new GameObject[2];
            var eyeLights = new Light[2];
            for (int i = 0; i < 2; i++) {
                eyes[i] = FilmPrim(PrimitiveType.Sphere,
                    heroPos + new Vector3(i * 0.3f - 0.15f, 1.5f, 0.5f), Vector3.one * 0.3f, jade, null);
                eyeLights[i] = FilmLight(Vector3.zero, new Color(0.3f, 1f, 0.5f), 8f, 1.2f, false);
                eyeLights[i].transform.SetParent(eyes[i].transform, false);
            }
            Sfx.Play("buff", 0.6f, 1.3f);
            yield return FilmRun(4.2f, t => {
                float p = Ease(t);
                for (int i = 0; i < 2; i++) {
                    // The eye lerps from just above the hero to its socket. A sideways wobble and
                    // a sine lift of up to 1.5 are multiplied by (1-p), which shrinks them to
                    // zero, so at p=1 the eye sits exactly on sockets[i]. The phase offset i*3.1
                    // keeps the two eyes from wobbling in step.
                    eyes[i].transform.localPosition = Vector3.Lerp(
                        heroPos + new Vector3(i * 0.3f - 0.15f, 1.5f, 0.5f), sockets[i], p)
                        + new Vector3(Mathf.Sin(t * 9f + i * 3.1f) * 0.5f,
                            Mathf.Sin(t * Mathf.PI) * 1.5f, 0f) * (1f - p);
                    eyes[i].transform.localScale = Vector3.one * Mathf.Lerp(0.3f, 0.5f, p);
                }
                // The camera looks at the midpoint between the two eyes while it rises toward the
                // king and narrows its field of view from 46 to 40.
                filmLook = (eyes[0].transform.localPosition + eyes[1].transform.localPosition) * 0.5f;
                filmPos = Vector3.Lerp(heroPos + new Vector3(-2.6f, 1.6f, -3.2f), new Vector3(5.4f, 5.6f, 12.6f), p);
                filmFov = Mathf.Lerp(46f, 40f, p);
            });
            Sfx.Play("found", 1f, 0.7f);
            filmWhite = 0.35f;
            filmShake = 0.05f;
            // The shared jade material is boosted to five times its emission at once, so both eyes
            // flare together, and their lights brighten and widen with it.
            jade.SetColor("_EmissionColor", new Color(0.25f, 1f, 0.5f) * 5f);
            foreach (var l in eyeLights) { l.intensity = 5f; l.range = 16f; }
            FilmSound("MAGIC_SPELL_Slow_In_Muffled_Boom_mono", 0.9f, 0.9f, false);
            yield return FilmWait(1.3f);

            // the king sees: beams strike the wall and the doors slide open
            FilmCam(new Vector3(8f, 2.2f, 4f), new Vector3(-3f, 5f, 25f), 58f, true);
            // Beams run from each socket to points 1.2 either side of the door centre at x=-4,
            // just in front of the wall at z=24.8.
            for (int i = 0; i < 2; i++)
                FilmBeam(sockets[i], new Vector3(-4f + (i == 0 ? -1.2f : 1.2f), 6f, 24.8f),
                    new Color(0.35f, 1f, 0.55f), 0.3f, 7f);
            FilmSound("FRICTION_Stone_Slide_Rumble_03_mono", 1f, 0.7f, false);
            FilmSound("DESTRUCTION_Rocks_01_mono", 0.8f, 0.8f, false);
            FilmSound("EXPLOSION_Long_Distant_Impact_Rumble_mono", 0.7f, 0.8f, false);
            var dustPuff = PitEmitter(FR, new Vector3(-4f, 0.2f, 24.6f), 3.5f, 90f,
                new Vector2(1.2f, 2.6f), new Vector2(1.5f, 3f), 1.8f,
                PitGrad(new Color(0.8f, 0.78f, 0.74f), new Color(0.65f, 0.63f, 0.6f),
                    new Color(0.5f, 0.48f, 0.46f), 0.5f),
                0.02f, true);
            var dustEm = dustPuff.emission;
            // rubble spills from above while the doors grind open
            var rubble = FilmBurst(new Vector3(-4f, 9.5f, 24.6f),
                new Color(0.55f, 0.53f, 0.5f), 4f, 0.4f, 1.6f, 1.6f);
            yield return FilmRun(6.5f, t => {
                float k = Ease(t);
                // Each door slides 3.7 outward and 0.8 back, so the left one ends at x=-9.7 and
                // the right one at x=1.7, opening the tunnel between them.
                doorL.transform.localPosition = new Vector3(-6f - 3.7f * k, 5f, 25.6f + 0.8f * k);
                doorR.transform.localPosition = new Vector3(-2f + 3.7f * k, 5f, 25.6f + 0.8f * k);
                // Shake rises and falls with sin(tπ) and peaks at 0.07 halfway through the grind.
                filmShake = 0.07f * Mathf.Sin(t * Mathf.PI);
                tunnelLight.intensity = 4f * k;
                dustEm.rateOverTime = 90f * (1f - t * 0.7f);
                // The fractional part of t*14 is below 0.07 in about 14 short windows over the
                // run. Each frame that falls in a window emits 8 rubble pieces, so the count
                // depends on the frame rate.
                if (Mathf.Repeat(t * 14f, 1f) < 0.07f) rubble.Emit(8);
                filmPos = Vector3.Lerp(new Vector3(8f, 2.2f, 4f), new Vector3(0f, 2f, 11f), k);
                filmLook = Vector3.Lerp(new Vector3(-3f, 5f, 25f), new Vector3(-4f, 3.5f, 27f), k);
            });
            dustEm.rateOverTime = 6f;   // the drift of a settled ruin
            Sfx.Play("levelup", 0.8f, 1f);
            yield return FilmSay(null, "The stone king sees again, and the mountain opens for him. Beyond the wall lies the Clanhall, and the clan that sleeps in it.");
            FilmEnd();
        }
    }
}
