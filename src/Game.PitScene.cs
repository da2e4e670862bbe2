/*
 * Builds the pit scene and runs its opening: the PitScene coroutine fades to black on unscaled
 * time, hides the dungeon and torch, calls PitBuild, sets the camera, sky, player start and
 * glowing body, then fades back in and waits while pitOn stays true. The helpers lay the stair
 * from collider-less cubes, delete rocks and trees over its footprint, scatter nature-pack rocks
 * from a seeded random stream, place named figures, guards and a crowd, and draw fog, skybox and a
 * cached cloud mask. PitPerson appends to the shared pitFolk and pitFolkPos lists, which
 * PitUnstickPeople pairs by index to move or delete people standing in stone. Rock placement is
 * tested against world bounds offset by pitOrigin.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        // ------------------------------------------------------------------ the ledge

        private static GameObject PitBox(Transform root, Vector3 pos, Vector3 size, Material m)
        {
            // The collider is destroyed, so these boxes are visual only. Parenting with
            // worldPositionStays false makes pos and size local to root.
            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(box.GetComponent<Collider>());
            box.transform.SetParent(root, false);
            box.transform.localPosition = pos;
            box.transform.localScale = size;
            box.GetComponent<Renderer>().sharedMaterial = m;
            return box;
        }

        // A stone stair with posts on alternate treads, a walled court at its top with
        // braziers, and braziers in pairs along the lower stair.
        private void PitBuildLedge(Transform root)
        {
            // Nineteen treads, each 0.75 deep along z. For i = 1, n0 = -27.7375, n1 = -26.9875 and
            // h = 0.26, so the box is centred at y = -0.02 and is 0.56 tall. Every tread is a
            // solid block from y = -0.3 up to its own top at h.
            for (int i = 1; i < 20; i++)
            {
                float n0 = -28.3f + 0.75f * (i - 0.25f);
                float n1 = -28.3f + 0.75f * (i + 0.75f);
                float h = 0.26f * i;
                PitBox(root, new Vector3(0f, (h - 0.3f) * 0.5f, (n0 + n1) * 0.5f),
                    new Vector3(6.2f, h + 0.3f, n1 - n0), pitFloorMat);

                // Even treads get a post at x = ±3. The post is centred at h + 0.55 and is 1.1
                // tall, so its base sits on the tread top.
                if (i % 2 == 0)
                {
                    foreach (float sx in new float[] { -3.0f, 3.0f })
                    {
                        PitBox(root, new Vector3(sx, h + 0.55f, (n0 + n1) * 0.5f),
                            new Vector3(0.35f, 1.1f, 0.35f), pitStoneMat);
                    }
                }
            }

            // m0 is where a twentieth tread would start (-13.4875). The court block spans y -0.3
            // to 5.2, and 5.2 is 0.26 × 20, so the court top continues the stair rise. It runs
            // from there to z = -8.6.
            float m0 = -28.3f + 0.75f * (20 - 0.25f);
            float m1 = -8.6f;
            PitBox(root, new Vector3(0f, 2.45f, (m0 + m1) * 0.5f),
                new Vector3(6.6f, 5.5f, m1 - m0), pitStoneMat);

            // Low side walls 0.5 tall sit on the court top (y 5.2 to 5.7) along its whole length.
            foreach (float sx in new float[] { -3.1f, 3.1f })
                PitBox(root, new Vector3(sx, 5.45f, (m0 + m1) * 0.5f),
                    new Vector3(0.4f, 0.5f, m1 - m0), pitStoneMat);

            // The court braziers stand on the court top, 0.5 in from its far end at z = -9.1.
            foreach (float sx in new float[] { -2.7f, 2.7f })
                PitBrazier(root, new Vector3(sx, 5.2f, m1 - 0.5f), 1.3f);

            // Three pairs at z = -26, -20.5 and -15. At x = ±3.7 they stand just outside the
            // 6.2-wide treads, whose half width is 3.1.
            for (int i = 0; i < 3; i++)
            {
                foreach (float sx in new float[] { -3.7f, 3.7f })
                {
                    float z = -26f + i * 5.5f;
                    PitBrazier(root, new Vector3(sx, 0f, z), PitLedgeH(z) + 1.7f);
                }
            }
        }

        // ------------------------------------------------------------------ clear route

        // Rocks and trees that overlap the stair's path are removed.
        private void PitClearRoute(Transform root)
        {
            // pitCleared is recounted from zero on each call.
            pitCleared = 0;
            // Matches are gathered first and destroyed only after the walk over root's children
            // has finished.
            List<GameObject> doomed = new List<GameObject>();
            foreach (Transform c in root)
            {
                string n = c.name;
                // Only direct children whose names start with these prefixes are tested. PitRock
                // names its objects by prefix, so these are the scattered rocks and trees.
                if (!n.StartsWith("Rock") && !n.StartsWith("Pebble") && !n.StartsWith("DeadTree")
                    && !n.StartsWith("TwistedTree"))
                {
                    continue;
                }

                bool any = false;
                // A default Bounds sits at the origin. The first renderer's bounds are assigned
                // rather than encapsulated, so the origin is not pulled into the box.
                Bounds b = new Bounds();
                foreach (Renderer r in c.GetComponentsInChildren<Renderer>())
                {
                    if (!any)
                    {
                        b = r.bounds;
                        any = true;
                    }
                    else
                    {
                        b.Encapsulate(r.bounds);
                    }
                }

                // Objects with no renderer have no extent to test and are kept.
                if (!any)
                {
                    continue;
                }

                // Renderer bounds are in world space. Subtracting pitOrigin puts them in the same
                // frame as the stair coordinates.
                Vector3 pos = b.center - pitOrigin;
                Vector3 ex = b.extents;
                // This is an overlap test on x and z only, against the corridor |x| < 3.9 and -75
                // < z < -8. A rock centred at x = 5 with extent 1.2 reaches 3.8, so it counts if
                // its z range also overlaps.
                bool onStair = pos.x + ex.x > -3.9f && pos.x - ex.x < 3.9f
                    && pos.z + ex.z > -75f && pos.z - ex.z < -8f;
                if (onStair)
                {
                    doomed.Add(c.gameObject);
                }
            }

            foreach (GameObject d in doomed)
            {
                Destroy(d);
                pitCleared++;
            }
        }

        // ------------------------------------------------------------------ dressing

        // A rock of the nature pack, scaled to a wanted height - or a primitive of the plain's
        // own rock, when the pack is not there.
        private GameObject PitRock(string prefix, Vector3 p, float scale, float yaw,
            Transform parent, float sink)
        {
            // Every prefab under Finale/Nature is loaded on each call. Names must start with the
            // prefix, ignoring case, and must not contain Desert.
            List<GameObject> prefabs = new List<GameObject>();
            foreach (GameObject pr in Resources.LoadAll<GameObject>("Finale/Nature"))
            {
                if (pr.name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && pr.name.IndexOf("Desert", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    prefabs.Add(pr);
                }
            }

            // The prefab pick depends only on position, so the same spot always gets the same
            // model. For p = (10, 0, -40), |73 - 124| = 51, and 51.5 truncates to 51, so with 4
            // prefabs index 3 is chosen. With none, a sphere stands in for rocks and pebbles and a
            // capsule for anything else.
            GameObject o = prefabs.Count > 0
                ? Instantiate(prefabs[(int)(Mathf.Abs(p.x * 7.3f + p.z * 3.1f) + 0.5f) % prefabs.Count], parent)
                : GameObject.CreatePrimitive(prefix.StartsWith("Rock") || prefix.StartsWith("Pebble")
                    ? PrimitiveType.Sphere : PrimitiveType.Capsule);
            // The primitive fallback loses its collider, takes the rock material and gets a base
            // shape of 2.2 × 1.5 × 2 for rocks or 2.2 × 4 × 2 for trees. The scaling below
            // multiplies this base.
            if (prefabs.Count == 0)
            {
                Destroy(o.GetComponent<Collider>());
                o.transform.SetParent(parent, false);
                o.GetComponent<Renderer>().sharedMaterial = pitRockMat;
                o.transform.localScale = new Vector3(2.2f,
                    prefix.StartsWith("Rock") || prefix.StartsWith("Pebble") ? 1.5f : 4f, 2f);
            }
            else
            {
                // Every material slot is replaced: pitRockMat for rocks and pebbles, pitStoneMat
                // for trees. The shared assets are used, not copies.
                foreach (Renderer r in o.GetComponentsInChildren<Renderer>())
                {
                    Material[] mats = new Material[r.sharedMaterials.Length];
                    for (int i = 0; i < mats.Length; i++)
                    {
                        mats[i] = prefix.StartsWith("Rock") || prefix.StartsWith("Pebble") ? pitRockMat : pitStoneMat;
                    }
                    r.sharedMaterials = mats;
                }
            }

            // Renaming to the bare prefix is what PitClearRoute and PitUnstickPeople match on.
            o.name = prefix;

            // The pose is reset before measuring, so the bounds reflect the unrotated model at the
            // parent's origin.
            o.transform.localPosition = Vector3.zero;
            o.transform.localRotation = Quaternion.identity;
            bool tree = prefix.IndexOf("Tree", StringComparison.OrdinalIgnoreCase) >= 0;
            Renderer[] parts = o.GetComponentsInChildren<Renderer>();
            Bounds b = new Bounds();
            bool any = false;
            foreach (Renderer r in parts)
            {
                if (!any)
                {
                    b = r.bounds;
                    any = true;
                }
                else
                {
                    b.Encapsulate(r.bounds);
                }
            }

            // Trees are sized by height, other models by their largest dimension. With no
            // renderers the size is taken as 1.
            float grown = any
                ? (tree ? b.size.y : Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)))
                : 1f;
            // The 0.05 floor keeps a flat or empty model from blowing up the scale. A rock
            // measuring 2 with scale 12 gets its scale multiplied by 6.
            float mult = scale / Mathf.Max(0.05f, grown);
            o.transform.localScale = o.transform.localScale * mult;
            // The model is sunk by sink × scale. A big rock with scale 12 and sink 0.3 drops 3.6
            // units into the ground.
            o.transform.localPosition = p - Vector3.up * sink * scale;
            // The tilts on x and z come from position and fall in [-7, 7) degrees. For |x| = 10,
            // 130 % 14 = 4, giving -3 degrees.
            o.transform.localRotation = Quaternion.Euler(Mathf.Abs(p.x) * 13f % 14f - 7f,
                yaw, Mathf.Abs(p.z) * 11f % 14f - 7f);
            return o;
        }

        // Rock and root, outside the stair only.
        private void PitScatter(Transform root)
        {
            // A fixed seed repeats the layout on every build. Each NextDouble shifts all later
            // draws, so changing a count or the order of draws moves every later rock.
            System.Random r = new System.Random(7);
            // Every scattered size is multiplied by the rocks tuning value.
            float size = Tune("rocks", 1f);

            // A ring of big rocks around the dell.
            for (int i = 0; i < 90; i++)
            {
                // Ninety evenly spaced angles get up to 0.05 rad of jitter, with radius 37 to 61.
                // Angle 0 points along +z.
                float ang = (float)i / 90f * Mathf.PI * 2f + (float)r.NextDouble() * 0.05f;
                float dist = 37f + (float)r.NextDouble() * 24f;
                float ax = Mathf.Sin(ang) * dist;
                float az = Mathf.Cos(ang) * dist;

                // Rocks that would fall in the approach (az < -26 with |ax| < 15) are skipped.
                // Skipped rocks draw no size or yaw, which changes the values every later rock
                // receives.
                if (az >= -26f || Mathf.Abs(ax) >= 15f)
                {
                    Vector3 sp = new Vector3(ax, PitTerrain(ax, az), az);
                    PitRock("Rock_Big", sp, (9f + (float)r.NextDouble() * 12f) * size, (float)r.NextDouble() * 360f,
                        root, 0.3f);
                }
            }

            // Big rocks on each side of the approach.
            for (int i = 0; i < 46; i++)
            {
                // Forty-six rocks step from z = -34 to -76.75, alternating sides.
                float az = -34f - i * 0.95f;
                float side = i % 2 == 0 ? -1f : 1f;
                float sc = (5f + (float)r.NextDouble() * 5f) * size;
                // The half-size term keeps bigger rocks farther out. A rock of size 8 sits at
                // about 8.3 to 9.3 from the axis.
                float ax = side * (4.3f + sc * 0.5f + (float)r.NextDouble());
                PitRock("Rock_Big", new Vector3(ax, PitTerrain(ax, az), az), sc,
                    (float)r.NextDouble() * 360f, root, 0.3f);
            }

            // Pebbles and smaller rocks over the dell floor.
            for (int i = 0; i < 130; i++)
            {
                float ang = (float)r.NextDouble() * Mathf.PI * 2f;
                // A band at radius 32 to 42. Rocks in the corridor are skipped here too, with a
                // half width of 10.
                float dist = 32f + (float)r.NextDouble() * 10f;
                float ax = Mathf.Sin(ang) * dist;
                float az = Mathf.Cos(ang) * dist;
                if (az < -26f && Mathf.Abs(ax) < 10f)
                {
                    continue;
                }

                // Ground height is clamped at 0, so dressing is never set below y 0.
                float ground = Mathf.Max(0f, PitTerrain(ax, az));
                // Every fourth small item is a pebble.
                PitRock(i % 4 == 0 ? "Pebble_Round" : "Rock_Medium", new Vector3(ax, ground, az),
                    (0.7f + (float)r.NextDouble() * 2.2f) * size, (float)r.NextDouble() * 360f, root, 0.2f);
            }

            // Twenty-six trees at radius 34 to 48, one in three twisted. They are barely sunk
            // (0.05).
            for (int i = 0; i < 26; i++)
            {
                float ang = (float)r.NextDouble() * Mathf.PI * 2f;
                float dist = 34f + (float)r.NextDouble() * 14f;
                float ax = Mathf.Sin(ang) * dist;
                float az = Mathf.Cos(ang) * dist;
                if (az < -26f && Mathf.Abs(ax) < 12f)
                {
                    continue;
                }

                float ground = Mathf.Max(0f, PitTerrain(ax, az));
                PitRock(i % 3 == 0 ? "TwistedTree" : "DeadTree", new Vector3(ax, ground, az),
                    (6f + (float)r.NextDouble() * 5f) * size, (float)r.NextDouble() * 360f, root, 0.05f);
            }
        }

        // ------------------------------------------------------------------ people

        // The named figures round the court, a ring of guards and a crowd beyond them.
        private void PitPopulate(Transform root)
        {
            // The crowd has its own seed, so its layout does not depend on the rock scatter.
            System.Random crowdRng = new System.Random(11);
            PitNpc[] named = new PitNpc[]
            {
                new PitNpc { name = "Marrow", role = Scenery.Role.Priest },
                new PitNpc { name = "Hollin", role = Scenery.Role.Peasant },
                new PitNpc { name = "Utnapishtim", role = Scenery.Role.Priest },
                new PitNpc { name = "Berengaria", role = Scenery.Role.Priest },
                new PitNpc { name = "Mystalvision", role = Scenery.Role.Priest },
                new PitNpc { name = "Irkalla", role = Scenery.Role.Spirit },
                new PitNpc { name = "Nergal", role = Scenery.Role.Spirit },
                new PitNpc { name = "Prince Jordan", role = Scenery.Role.Guard },
                new PitNpc { name = "The Clerk of Lansk", role = Scenery.Role.Merchant },
                new PitNpc { name = "Captain of the Guard", role = Scenery.Role.Guard }
            };

            for (int i = 0; i < named.Length; i++)
            {
                float side = i % 2 == 0 ? -1f : 1f;
                // Pairs share an angle through integer division: i = 0 and 1 use 26°, and i = 8
                // and 9 use 130°. At radius 15.4, i = 0 lands near (-6.75, -13.8) beside the stair
                // mouth, and i = 8 lands near (-11.8, 9.9) on the far side.
                float ang = (26f + i / 2 * 26f) * Mathf.Deg2Rad;
                float sx = side * Mathf.Sin(ang) * 15.4f;
                float sz = -Mathf.Cos(ang) * 15.4f;
                string who = named[i].name;
                // Each named figure gets a model key. Any name without a key gets null and goes
                // through Scenery.Person with its role.
                string model = who == "Marrow" || who == "Hollin" ? "BRB_Druid_B_brown"
                    : who == "Utnapishtim" ? "WK_Mage_B_blue"
                    : who == "Berengaria" ? "NPC_Character_female_02"
                    : who == "Mystalvision" ? "WK_Mage_A_white"
                    : who == "Irkalla" ? "NPC_Character_female_03"
                    : who == "Nergal" ? "NPC_King_01"
                    : who == "Prince Jordan" ? "WK_Heavy_Infantry_B_purple"
                    : who == "Captain of the Guard" ? "WK_Heavy_Infantry_A_blue"
                    : null;

                // Nergal is tried first as a dragon, 1.16 times farther out (about 17.9) and
                // turned to face the centre.
                if (who == "Nergal")
                {
                    Vector3 at = new Vector3(sx * 1.16f, 0f, sz * 1.16f);
                    at.y = PitH(at.x, at.z);
                    GameObject dragon = HallActor(root, "PitNergal", "Dragon_Usurper_Green", at,
                        Mathf.Atan2(-at.x, -at.z) * Mathf.Rad2Deg, 5.6f);
                    if (dragon != null)
                    {
                        foreach (Renderer r in dragon.GetComponentsInChildren<Renderer>())
                        {
                            // Reading r.materials gives this renderer's own instances, so the
                            // recolour touches only this dragon. The array is written back at the
                            // end.
                            Material[] mats = r.materials;
                            foreach (Material mat in mats)
                            {
                                if (mat != null && mat.HasProperty("_Color"))
                                {
                                    bool wing = mat.name.ToLowerInvariant().Contains("wing");
                                    // Textures are removed for flat colours. Materials named with
                                    // wing get a darker brown. Glossiness is lowered where the
                                    // shader has it.
                                    mat.mainTexture = null;
                                    mat.color = wing ? new Color(0.4f, 0.32f, 0.28f) : new Color(0.46f, 0.45f, 0.37f);
                                    if (mat.HasProperty("_Glossiness"))
                                    {
                                        mat.SetFloat("_Glossiness", 0.2f);
                                    }
                                }
                            }
                            r.materials = mats;
                        }

                        // This scale replaces whatever HallActor set.
                        dragon.transform.localScale = new Vector3(1.5f, 1f, 1.3f);
                        // The label hangs on its own object under root, so the dragon's scale does
                        // not stretch it.
                        Transform label = new GameObject("Nergal label").transform;
                        label.SetParent(root, false);
                        label.localPosition = at;
                        Scenery.Label(label, new Vector3(0f, 7.8f, 0f), who, new Color(1f, 0.92f, 0.6f),
                            1.6f, 45f, 14, false, true);
                        // A null entry keeps pitFolk and pitFolkPos in step. PitUnstickPeople
                        // skips nulls, so the dragon is never moved or deleted.
                        pitFolk.Add(null);
                        pitFolkPos.Add(at);
                        // When the dragon was made, no person is created for Nergal.
                        continue;
                    }
                }

                Scenery.Folk f = PitPerson(root, new Vector3(sx, 0f, sz), Vector3.zero, 100 + i * 7,
                    named[i].role, model);

                // This branch runs only when HallActor returned null. Nergal then becomes a
                // tinted, widened figure with a green point light.
                if (named[i].name == "Nergal" && f != null && model != null)
                {
                    MaterialPropertyBlock tint = new MaterialPropertyBlock();
                    tint.SetColor("_Color", new Color(0.78f, 0.9f, 0.8f));
                    foreach (Renderer r in f.GetComponentsInChildren<Renderer>(true))
                    {
                        r.SetPropertyBlock(tint);
                    }

                    Transform body = f.transform.Find("Model");
                    if (body != null)
                    {
                        body.localScale = new Vector3(body.localScale.x * 1.4f, body.localScale.y * 0.96f,
                            body.localScale.z * 1.4f);
                    }

                    Light glow = new GameObject("Nergal glow").AddComponent<Light>();
                    glow.transform.SetParent(f.transform, false);
                    glow.transform.localPosition = new Vector3(0f, 1.4f, 0.8f);
                    glow.type = LightType.Point;
                    glow.range = 5f;
                    glow.intensity = 0.8f;
                    glow.color = new Color(0.55f, 1f, 0.7f);
                }

                // For NPC_ models, NpcHuman is replaced by a posed FoeModel, and the Animator is
                // re-enabled.
                if (f != null && model != null && model.StartsWith("NPC_"))
                {
                    NpcHuman human = f.GetComponentInChildren<NpcHuman>(true);
                    FoeModels.Entry entry = FoeModels.Get() != null ? FoeModels.Get().Find(model) : null;
                    Transform body = f.transform.Find("Model");
                    if (human != null && entry != null && body != null && body.childCount > 0)
                    {
                        Animator anim = human.GetComponent<Animator>();
                        // DestroyImmediate removes the component at once, not at frame end, so it
                        // is gone before FoeModel.Attach runs on the model.
                        DestroyImmediate(human);
                        if (anim != null)
                        {
                            anim.enabled = true;
                        }

                        FoeModel fm = FoeModel.Attach(body.GetChild(0).gameObject, entry, i * 0.7f);
                        if (fm != null)
                        {
                            fm.Pose();
                        }
                    }

                    // Hands are set relaxed and smiling. The count only feeds the log line.
                    int hands = 0;
                    foreach (NpcHands h in f.GetComponentsInChildren<NpcHands>(true))
                    {
                        h.relax = true;
                        h.smile = 0.55f;
                        hands++;
                    }

                    Debug.Log("[Pit] " + who + " " + model + " film figure: " + hands);
                }

                // Name labels float 2.55 above each named figure.
                Scenery.Label(f.transform, new Vector3(0f, 2.55f, 0f), named[i].name,
                    new Color(1f, 0.92f, 0.6f), 1.6f, 45f, 14, false, true);
            }

            // A ring of 14 at radius 13.3 on half-step angles, with every fifth (0, 5, 10) a
            // ritual man.
            for (int c = 0; c < 14; c++)
            {
                float ang = (c + 0.5f) / 14f * Mathf.PI * 2f;
                float rr = 13.3f;
                float sx = Mathf.Sin(ang) * rr, sz = Mathf.Cos(ang) * rr;
                // Guards over the stair mouth are skipped. For c = 6 the position is about (2.97,
                // -12.97), so it and its mirror c = 7 are dropped, leaving 12.
                if (sz < -8f && Mathf.Abs(sx) < 4f)
                {
                    continue;
                }

                PitPerson(root, new Vector3(sx, 0f, sz), Vector3.zero, 300 + c * 5,
                    c % 5 == 0 ? Scenery.Role.RitualMan
                    : Scenery.Role.Guard,
                    null);
            }

            // The crowd size is the crowd tuning value, truncated.
            int extra = (int)Tune("crowd", 70f);
            // Repeats weight the draw: three in seven are peasants.
            Scenery.Role[] poses = new Scenery.Role[]
            {
                Scenery.Role.Peasant, Scenery.Role.Peasant, Scenery.Role.Peasant,
                Scenery.Role.Merchant, Scenery.Role.Guard, Scenery.Role.Thief, Scenery.Role.Priest
            };
            for (int i = 0; i < extra; i++)
            {
                // Radius 17.5 to 31.5. Skipped spots still use up an index, so seed stays 500 + i
                // × 3 for index i. The pose draw happens only for placed people.
                float ang = (float)crowdRng.NextDouble() * Mathf.PI * 2f;
                float dist = 17.5f + (float)crowdRng.NextDouble() * 14f;
                float ax = Mathf.Sin(ang) * dist;
                float az = Mathf.Cos(ang) * dist;
                if (az < -12f && Mathf.Abs(ax) < 8.5f)
                {
                    continue;
                }

                int seed = 500 + i * 3;
                PitPerson(root, new Vector3(ax, 0f, az), Vector3.zero, seed,
                    poses[crowdRng.Next(poses.Length)], null);
            }
        }

        // People standing inside a rock or tree are pulled toward the centre until they are
        // clear; those that cannot be freed are removed.
        private void PitUnstickPeople(Transform root)
        {
            // Obstacles are direct children named for rocks and trees, or named Cube.
            // CreatePrimitive names its cubes Cube, and PitBox does not rename them, so the stair
            // and court blocks count as obstacles too.
            var stones = new List<Bounds>();
            foreach (Transform c in root)
            {
                string n = c.name;
                if ((n.StartsWith("Rock") || n.StartsWith("Pebble") || n.StartsWith("DeadTree")
                    || n.StartsWith("TwistedTree") || n == "Cube"))
                {
                    bool any = false;
                    Bounds b = new Bounds();
                    foreach (Renderer r in c.GetComponentsInChildren<Renderer>())
                    {
                        if (!any) { b = r.bounds; any = true; }
                        else b.Encapsulate(r.bounds);
                    }
                    if (any) stones.Add(b);
                }
            }

            // This is a footprint test only. Each box grows by 0.7 per side on x and z, and the
            // point is checked at the box's own centre height, so height never matters.
            System.Func<float, float, bool> inStone = (x, z) =>
            {
                // Positions are pit-local and bounds are world space, so pitOrigin is added back.
                Vector3 p = pitOrigin + new Vector3(x, 0f, z);
                foreach (Bounds b0 in stones)
                {
                    Bounds b = b0;
                    b.Expand(new Vector3(1.4f, 4000f, 1.4f));
                    if (b.Contains(new Vector3(p.x, b0.center.y, p.z))) return true;
                }
                return false;
            };

            var dead = new List<int>();
            int moved = 0;
            // The loop stops at the shorter of the two lists.
            for (int i = 0; i < pitFolkPos.Count && i < pitFolk.Count; i++)
            {
                if (pitFolk[i] == null) continue;
                float x = pitFolkPos[i].x, z = pitFolkPos[i].z;
                if (!inStone(x, z)) continue;

                bool freed = false;
                // Up to 14 steps, each pulling the point 1.5 units straight toward the centre. A
                // person at distance 20 is tried at 18.5, 17, 15.5 and 14.
                for (int step = 0; step < 14 && !freed; step++)
                {
                    float dist = Mathf.Sqrt(x * x + z * z);
                    // No step starts inside radius 15, so the last step can land as close as 13.5.
                    // Anyone still stuck is marked for removal. A stuck guard at 13.3 is removed
                    // without any step.
                    if (dist < 15f) break;
                    float k = (dist - 1.5f) / dist;
                    x *= k;
                    z *= k;
                    if (!inStone(x, z))
                    {
                        freed = true;
                    }
                }

                if (freed)
                {
                    // Height is taken again from PitH at the new spot, and the figure is moved
                    // there.
                    pitFolkPos[i] = new Vector3(x, PitH(x, z), z);
                    pitFolk[i].transform.localPosition = pitFolkPos[i];
                    moved++;
                }
                else
                {
                    dead.Add(i);
                }
            }

            // Removal runs from the highest index down, so each RemoveAt leaves the remaining
            // indices valid.
            for (int i = dead.Count - 1; i >= 0; i--)
            {
                int k = dead[i];
                if (pitFolk[k] != null) Destroy(pitFolk[k].gameObject);
                pitFolk.RemoveAt(k);
                pitFolkPos.RemoveAt(k);
            }
            pitUnstuck = moved;
            pitRemoved = dead.Count;
        }

        private Scenery.Folk PitPerson(Transform root, Vector3 at, Vector3 faceFrom, int seed,
            Scenery.Role role, string modelKey = null)
        {
            // Height always comes from PitH, whatever y was passed in.
            at.y = PitH(at.x, at.z);
            // A zero faceFrom means turn toward the pit centre. Otherwise the figure turns toward
            // faceFrom, measured flat on x and z.
            Vector3 lookFrom = faceFrom == Vector3.zero ? -at : faceFrom - at;
            lookFrom.y = 0f;
            if (faceFrom != Vector3.zero)
            {
                lookFrom = new Vector3(faceFrom.x, 0f, faceFrom.z) - new Vector3(at.x, 0f, at.z);
            }

            // Yaw 0 faces +z.
            float yaw = Mathf.Atan2(lookFrom.x, lookFrom.z) * Mathf.Rad2Deg;

            // A model key first goes to Scenery.PersonModel with the Peasant role. Scenery.Person
            // with the requested role is used when there is no key or that returns null.
            GameObject o = modelKey != null ? Scenery.PersonModel(root, at, yaw, seed, Scenery.Role.Peasant, null, modelKey) : null;
            if (o == null)
            {
                o = Scenery.Person(root, at, yaw, seed, role, null);
            }

            // Only objects with a Folk component are added to pitFolk, while pitFolkPos receives
            // every position.
            Scenery.Folk f = o.GetComponent<Scenery.Folk>();
            if (f != null)
            {
                // Everyone here faces their own way and keeps quiet.
                f.faceCamera = false;
                f.chatter = false;
                pitFolk.Add(f);
            }

            pitFolkPos.Add(at);
            return f;
        }

        // ------------------------------------------------------------------ lifecycle

        private IEnumerator PitScene()
        {
            // All pit state is reset, so the scene can start fresh.
            Time.timeScale = 1f;
            pitBlack = 0f;
            pitThrown = false;
            pitPhase = PitPhase.Walk;
            pitEscapeAt = -1f;
            pitInLedge = false;
            pitBars = 0f;
            pitTalkUntil = 0f;
            pitBodyFree = false;
            pitBody = null;

            // Fade the card world out.
            float fade0 = 0f;
            // The fade-out takes about 0.625 s. It runs on unscaled time, so it ignores timeScale.
            while (fade0 < 1f)
            {
                pitBlack = fade0;
                yield return null;
                fade0 += Time.unscaledDeltaTime * 1.6f;
            }

            // The fade is held at full black while the old world is hidden and the pit is built.
            pitBlack = 1f;
            if (dungeon != null)
            {
                dungeon.SetActive(false);
            }

            if (torch != null)
            {
                torch.enabled = false;
            }

            PitBuild();

            // The far plane is pushed out to 700.
            cam.farClipPlane = 700f;
            PitSky(true);

            // The player starts at the foot of the stair, looking up it.
            pitPos = new Vector3(0f, PitH(0f, -72.2f) + 1.7f, -72.2f);
            pitYaw = 0f;
            pitPitch = 3f;

            // pitStart is recorded before the first camera placement.
            pitStart = Time.unscaledTime;
            PitCamPlace();

            pitBody = PitMakeBody(out pitBodyFm, out pitBodyMats, 1.5f);
            Light glow = new GameObject("Body glow").AddComponent<Light>();
            glow.transform.SetParent(pitBody.transform, false);
            glow.type = LightType.Point;
            glow.range = 6f;
            glow.color = new Color(0.95f, 0.35f, 0.7f);
            pitBodyLight = glow;

            PitEmitter(pitBody.transform, Vector3.zero, 0.25f, 14f,
                new Vector2(0.07f, 0.16f), new Vector2(1.2f, 2.2f),
                0.5f, PitGrad(new Color(1f, 0.6f, 0.9f), new Color(0.8f, 0.2f, 0.6f),
                    new Color(0.3f, 0.05f, 0.2f), 0.8f), -0.03f, false);
            PitBodyUpdate();

            // From here pitOn holds the coroutine in its final loop until something clears it.
            pitOn = true;
            fade = 0f;
            PitAudioStart();

            // And back in.
            float fade1 = 1f;
            // The fade-in is slower, at about 1.25 s.
            while (fade1 > 0f)
            {
                pitBlack = fade1;
                yield return null;
                fade1 -= Time.unscaledDeltaTime * 0.8f;
            }
            pitBlack = 0f;

            Cards(new string[]
            {
                "The Stair",
                "A stair, cut by hands long dead, climbs out of the dark. At the top there is wind, and a wild red light, and the sound of a great crowd holding its breath. Whatever waits up there has been waiting a very long time. Carry him to the Pit."
            });

            while (pitOn)
            {
                yield return null;
            }
        }

        // Fog, ambient light, skybox, sun and clouds over the pit.
        private void PitSky(bool storm)
        {
            // The old sky root is destroyed, so calling again replaces the sky rather than
            // stacking it.
            if (pitSkyRoot != null)
            {
                Destroy(pitSkyRoot);
            }

            pitSkyRoot = new GameObject("Pit sky");

            // Fog and ambient first, from the base values every other cue is relative to.
            Skies.BaseFog = storm ? new Color(0.3f, 0.13f, 0.09f) : new Color(0.7f, 0.78f, 0.88f);
            Skies.BaseAmbient = storm ? new Color(0.33f, 0.2f, 0.18f) : new Color(0.84f, 0.84f, 0.88f);
            Skies.FogMix = 0.55f;
            Skies.AmbientMix = 0.5f;

            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;

            // Exponential-squared fog with density from tuning: 0.0075 or 0.0022 unless
            // overridden.
            RenderSettings.fogDensity = storm ? Tune("fogstorm", 0.0075f) : Tune("fogclear", 0.0022f);
            RenderSettings.fogColor = Skies.BaseFog;

            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = Skies.BaseAmbient;

            // The storm and clear skies use different program keys, 9001 and 9002, and the same
            // keys go to Scenery.SkyAndSun.
            SkyProgram score = Skies.ProgramFor(DungeonBuilder.Look.Wilds, storm ? 9001 : 9002);
            SkyDef sky = score != null ? score.First : null;

            // The blend material is used when Skies.Available passes; otherwise the single sky is
            // loaded directly, or there is none.
            bool blend = Skies.Available(sky);
            Material mat = blend ? Skies.BlendMaterial()
                : sky != null ? Skies.Load(sky) : null;

            if (blend)
            {
                Skies.Prime(sky);
            }

            // With a skybox, fog and ambient move part way toward the sky's colours. FogMix 0.55
            // puts fog 55% of the way from BaseFog to the horizon colour.
            if (mat != null && cam != null)
            {
                RenderSettings.skybox = mat;
                cam.clearFlags = CameraClearFlags.Skybox;

                // When both images are present the shown horizon and ambient are used;
                // when only the one is, it is that image's own.
                RenderSettings.fogColor = Color.Lerp(Skies.BaseFog,
                    blend ? sky.ShownHorizon : sky.horizon, Skies.FogMix);
                RenderSettings.ambientLight = Color.Lerp(Skies.BaseAmbient,
                    blend ? sky.ShownAmbient : sky.ambient, Skies.AmbientMix);
            }

            // The fallback if the skybox does not load.
            if (cam != null)
            {
                // The background follows the final fog colour, so a missing skybox shows
                // fog-coloured space.
                cam.backgroundColor = RenderSettings.fogColor;
            }

            Scenery.SkyAndSun(pitSkyRoot, DungeonBuilder.Look.Wilds, storm ? 9001 : 9002);
            PitClouds(storm);

            // Lightning runs only in the storm.
            if (storm)
            {
                StartCoroutine(PitLightning());
            }
        }

        // The cloud mask: dense over the middle of the cloth and gone by its edge, broken
        // into banks instead of fading evenly.
        private static Texture2D PitCloudTex()
        {
            // The mask is built once and cached in a static.
            if (pitCloudTex != null)
            {
                return pitCloudTex;
            }

            const int n = 256;
            // Clamp keeps the faded edge from wrapping into the opposite side. Mipmaps are built
            // by Apply.
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            pitCloudTex = t;

            Color[] pixels = new Color[n * n];

            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float u = x / (float)n;
                    float v = y / (float)n;

                    // Three octaves weighted 0.5, 0.3 and 0.2, summing to 1.
                    float noise =
                        Mathf.PerlinNoise(u * 14f + 3f, v * 14f + 9f) * 0.5f +
                        Mathf.PerlinNoise(u * 30f, v * 30f + 5f) * 0.3f +
                        Mathf.PerlinNoise(u * 64f + 7f, v * 64f) * 0.2f;

                    // Contrast is stretched about 0.5 by 2.6: 0.55 becomes 0.63.
                    noise = Mathf.Clamp01((noise - 0.5f) * 2.6f + 0.5f);
                    // Cover is 0 below 0.5 and full above 0.64. At 0.63, InverseLerp gives 0.929
                    // and SmoothStep about 0.986, which makes distinct banks rather than a soft
                    // haze.
                    float cover = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, 0.64f, noise));

                    // dist is 0 at the centre and 1 at the middle of each edge. Cover fades out
                    // between 0.8 and 1, so the corners (about 1.41) are always clear.
                    float dist = Mathf.Sqrt((u - 0.5f) * (u - 0.5f) + (v - 0.5f) * (v - 0.5f)) * 2f;
                    cover *= 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.8f, 1f, dist));

                    // The colour is white, and alpha alone carries the mask.
                    pixels[y * n + x] = new Color(1f, 1f, 1f, cover);
                }
            }

            // Apply uploads the pixels and builds the mip chain.
            pitCloudTex.SetPixels(pixels);
            pitCloudTex.Apply();
            return pitCloudTex;
        }
    }
}
