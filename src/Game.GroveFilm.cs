/*
 * Stages and plays a short scripted scene in a forest clearing. FilmGroveSet dresses it with fog,
 * lighting, a moss floor, scattered trees, a ring of standing slabs, light shafts and drifting
 * motes. The FilmGrove coroutine then places four tree monsters frozen in a pose and walks the
 * party in. After that it wakes the trees, advances them on the party and ends on their attack.
 * ArrivalLine separately maps a place id to a one-line description.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Ids 78, 87 and 90 get their own lines; any other id falls through to the bridges text.
        /// </summary>
        static string ArrivalLine(int id)
        {
            switch (id)
            {
                case 78: return "The City of the Yellow Mud Toad. A town on stilts, in a marsh that would like it back.";
                case 87: return "Freeport. Smiths, wizards and thieves, and no law that a coin cannot bend.";
                case 90: return "Lansk. Stamped papers, drawn swords, and a toll at every door.";
                default: return "The bridges of Lansk. Every crossing has its gate, and every gate its sleepers.";
            }
        }

        void FilmGroveSet(out Material bark, out Material leaf)
        {
            // One colour serves as both fog and camera background, so distant geometry fades into
            // the backdrop instead of against a different colour.
            Color sky = new Color(0.22f, 0.36f, 0.24f);
            RenderSettings.fogColor = sky;
            RenderSettings.fogDensity = 0.022f;
            RenderSettings.ambientLight = new Color(0.36f, 0.48f, 0.36f);
            cam.backgroundColor = sky;
            Material moss = FilmRock(new Color(0.30f, 0.44f, 0.24f), 6, 20f);
            bark = FilmRock(new Color(0.36f, 0.27f, 0.18f), 9, 2f);
            leaf = FilmMat(new Color(0.16f, 0.36f, 0.16f), 0.1f, 0f);
            Material canvas = FilmMat(new Color(0.50f, 0.52f, 0.50f), 0.12f, 0f);
            PitObj("Moss", FR, FilmDisc(140f, 0f, 36, 8f), moss);
            // The fixed seed 93 gives the same tree scatter on every run.
            System.Random rnd = new System.Random(93);
            for (int i = 0; i < 90; i++)
            {
                float ang = (float)rnd.NextDouble() * Mathf.PI * 2f;
                // Trees fall on a band 12 to 82 units from the clearing centre at z = 14.
                float dist = 12f + (float)rnd.NextDouble() * 70f;
                Vector3 p = new Vector3(Mathf.Sin(ang) * dist, 0, 14f + Mathf.Cos(ang) * dist);
                // This keeps the lane clear where the party walks in along x = 0. For example, an
                // angle near pi gives x near 0 and z = 14 - dist, so that tree is skipped.
                if (Mathf.Abs(p.x) < 4f && p.z < 14f) continue;
                FilmTree(p, 7f + (float)rnd.NextDouble() * 9f, bark, leaf);
            }
            for (int k = 0; k < 9; k++)
            {
                // Nine slabs sit 40 degrees apart on a radius-7 ring around the centre. Height and
                // tilt vary with k % 3 and k % 2.
                float ang = (float)k / 9f * Mathf.PI * 2f;
                FilmBox(new Vector3(Mathf.Sin(ang) * 7f, 1.7f, 14f + Mathf.Cos(ang) * 7f), new Vector3(1.3f, 3.4f + (k % 3) * 0.6f, 0.8f), canvas).transform.localRotation = Quaternion.Euler((k % 3 - 1) * 4f, ang * Mathf.Rad2Deg, (k % 2) * 5f);
                // Every third slab (k = 0, 3, 6) gets a lintel set 0.35 rad further round and
                // turned 90 degrees so it lies along the ring.
                if (k % 3 == 0)
                    FilmBox(new Vector3(Mathf.Sin(ang + 0.35f) * 7f, 3.8f, 14f + Mathf.Cos(ang + 0.35f) * 7f), new Vector3(4.8f, 0.6f, 0.9f), canvas).transform.localRotation = Quaternion.Euler(0f, (ang + 0.35f) * Mathf.Rad2Deg + 90f, 0f);
            }
            Material shaft = PitSprite(HallShaftTex(), new Color(0.8f, 1f, 0.7f, 0.2f), 3050);
            for (int i = 0; i < 7; i++)
                HallQuad(FR, new Vector3(-9f + i * 3f, 8f, 4f + i * 3.5f), new Vector3(0, i * 30f, 14f), new Vector2(3f, 18f), shaft);
            FilmMotes(new Vector3(0f, 5f, 10f), new Color(0.7f, 0.9f, 0.4f, 0.8f), 18f, 16f, 0.5f, 0.1f, 7f, 0.03f);
        }

        IEnumerator FilmGrove()
        {
            FilmBegin("grove", true, 1, false);
            Material bark, leaf;
            FilmGroveSet(out bark, out leaf);
            string[] tk = { "Tree0", "Tree1", "Tree2", "Tree3" };
            Vector3[] tp = { new Vector3(-5.5f, 0f, 9f), new Vector3(5f, 0f, 11f), new Vector3(-2f, 0f, 16f), new Vector3(8.5f, 0f, 17f) };
            List<GameObject> trees = new List<GameObject>();
            for (int i = 0; i < 4; i++)
            {
                // Yaw spreads as 157.5, 172.5, 187.5 and 202.5 degrees for i = 0..3, so the trees
                // face back toward the party. Odd indices are scaled larger.
                GameObject t = FilmActor(tk[i], "TreeMonster", tp[i], 180f + (i - 1.5f) * 15f, 5.4f + (i % 2) * 0.8f);
                // Only actors that were created are kept, so the advance loop walks trees.Count
                // rather than the four names.
                if (t != null) trees.Add(t);
                FoeModel f = FilmModel(tk[i]);
                // Posing and then disabling the model holds each monster still, so it reads as an
                // ordinary tree until the wake-up.
                if (f != null) { f.Pose(); f.enabled = false; }
            }
            List<GameObject> heroes = FilmParty(new Vector3(0f, 0f, -10f), 0f, 1f);
            List<Vector3> from = FilmSpots(heroes);
            FilmSound("WIND_Storm_Blowing_Howling_03_loop_mono", 0.12f, 0.6f, true);
            FilmNote("The grove of the Mystic Woods. Hollin said the old trees have turned. They look like trees.");
            FilmCam(new Vector3(3f, 2.4f, -16f), new Vector3(0f, 4f, 12f), 60f, true);
            yield return FilmRun(7f, k =>
            {
                FilmWalk(heroes, from, new Vector3(0f, 0f, 8f), k);
                // The camera eases from its opening spot toward the party while they walk.
                filmPos = Vector3.Lerp(new Vector3(3f, 2.4f, -16f), new Vector3(-2f, 1.6f, -6f), Ease(k));
            });
            FilmNote();
            FilmCam(new Vector3(-3.6f, 1.6f, 3f), tp[0] + Vector3.up * 3.6f, 44f, true);
            yield return FilmWait(1.4f);
            Sfx.Play("chop", 0.90f, 0.40f);
            FilmSound("FRICTION_Stone_Slide_Rumble_03_mono", 0.5f, 1.5f, false);
            filmShake = 0.040f;
            // Re-enabling and then hitting every model is the wake-up beat.
            foreach (string n in tk) { FoeModel f = FilmModel(n); if (f != null) { f.enabled = true; f.Hit(); } }
            // The burst starts at the first tree's crown and is reused later, moved along with
            // that tree.
            ParticleSystem leaves = FilmBurst(tp[0] + Vector3.up * 4.5f, new Color(0.5f, 0.75f, 0.25f), 3f, 0.16f, 3f, 0.5f);
            leaves.Emit(70);
            yield return FilmWait(1.6f);
            FilmNote("Then the nearest one turns its whole body to look at you, and the others turn after it.");
            FilmCam(new Vector3(0.6f, 1.5f, -3.6f), new Vector3(0f, 3.4f, 12f), 62f, true);
            foreach (string n in tk) { FoeModel f = FilmModel(n); if (f != null) f.SetWalking(true); }
            // Start positions are captured once, so each frame lerps from them and not from the
            // already-moved position.
            List<Vector3> t0 = FilmSpots(trees);
            Sfx.Play("mroar", 0.7f, 0.5f);
            yield return FilmRun(6f, k =>
            {
                for (int i = 0; i < trees.Count; i++)
                    trees[i].transform.localPosition = Vector3.Lerp(t0[i], new Vector3(t0[i].x * 0.45f, 0f, 3.2f + i * 0.9f), k);
                // A footfall fires whenever the fractional part of k*9 is below 0.05, about nine
                // beats over the run. How many frames land in each window depends on frame rate.
                if (Mathf.Repeat(k * 9f, 1f) < 0.05f)
                {
                    Sfx.Play("chop", 0.6f, 0.45f);
                    filmShake = 0.030f;
                    leaves.transform.localPosition = trees[0].transform.localPosition + Vector3.up * 4.5f;
                    leaves.Emit(14);
                }
                filmPos = Vector3.Lerp(new Vector3(0.6f, 1.5f, -3.6f), new Vector3(0.9f, 1.4f, -5.2f), k);
            });
            // All trees attack together with a heavier shake, and the scene is closed after a
            // short wait.
            foreach (string n in tk) { FoeModel f = FilmModel(n); if (f != null) f.Attack(); }
            Sfx.Play("mroar", 0.9f, 0.6f);
            filmShake = 0.080f;
            yield return FilmWait(0.8f);
            FilmNote();
            FilmEnd();
        }
    }
}
