using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        // The ferry door itself: a ruined, wind-scoured way, planks weathering out and iron eaten to rust, with a lantern hung dead still across its dark.
        void FerryDoorBuild()
        {
            // Only on map 98 with a dungeon. An existing "Ferry door" child ends the call, so
            // building twice never doubles the prop.
            if (map == null || map.id != 98 || dungeon == null || dungeon.transform.Find("Ferry door") != null) return;
            Material Flat(Color col, int q) { return PitSprite(Texture2D.whiteTexture, col, q); }
            Transform dr = new GameObject("Ferry door").transform;
            dr.SetParent(dungeon.transform, false);
            Vector3 dc = DungeonBuilder.CellCenter(5, 2);
            dr.position = new Vector3(dc.x, 0f, dc.z + 1f);     // in the north wall
            dr.rotation = Quaternion.Euler(0f, 180f, 0f);        // out over the chasm
            Material weathered = new Material(Shader.Find("Standard")) { mainTexture = ProceduralArt.Planks(new Color(0.30f, 0.22f, 0.14f), 11) };
            weathered.SetFloat("_Glossiness", 0.1f);
            Material plank = new Material(Shader.Find("Standard")) { mainTexture = ProceduralArt.Planks(new Color(0.46f, 0.36f, 0.24f), 5) };
            plank.SetFloat("_Glossiness", 0.1f);
            Material iron = FilmMat(new Color(0.8f, 0.62f, 0.25f), 0.6f, 0.7f);
            Material rust = FilmMat(new Color(0.62f, 0.5f, 0.3f), 0.1f, 0f);
            Material glow = FilmGlow(new Color(1f, 0.8f, 0.4f), 2f);

            ShrinePrim(PrimitiveType.Cube, dr, new Vector3(0f, 1.75f, 0.07f), new Vector3(2.0f, 3.5f, 0.14f), plank);   // outer board backing
            // Layers in front carry rising last arguments, 3000 to 3005, in the same order as
            // their growing z.
            ShrinePrim(PrimitiveType.Cube, dr, new Vector3(0f, 1.30f, 0.15f), new Vector3(1.30f, 2.6f, 0.02f), Flat(new Color(0.50f, 0.68f, 0.90f), 3000));   // the sky seen through it
            ShrinePrim(PrimitiveType.Cube, dr, new Vector3(0f, 1.22f, 0.16f), new Vector3(1.30f, 0.16f, 0.02f), Flat(new Color(0.36f, 0.46f, 0.40f), 3001));
            ShrinePrim(PrimitiveType.Cube, dr, new Vector3(0f, 0.57f, 0.16f), new Vector3(1.30f, 1.14f, 0.02f), Flat(new Color(0.16f, 0.36f, 0.56f), 3001));   // the drop below
            // Streak centres: (-0.4, 0.3), (-0.03, 0.5), (0.14, 0.7), (0.51, 0.9); odd streaks are
            // pushed 0.1 further right.
            for (int sl = 0; sl < 4; sl++)   // streaks of sky between the boards
                ShrinePrim(PrimitiveType.Cube, dr, new Vector3(-0.4f + sl * 0.27f + (sl % 2) * 0.1f, 0.3f + sl * 0.2f, 0.165f), new Vector3(0.3f, 0.025f, 0.02f), Flat(new Color(0.60f, 0.78f, 0.90f), 3002));

            ShrinePrim(PrimitiveType.Cube, dr, new Vector3(-0.12f, 0.98f, 0.17f), new Vector3(0.86f, 0.20f, 0.02f), Flat(new Color(0.34f, 0.20f, 0.11f), 3003)); // a piece of cloth hung across it
            ShrinePrim(PrimitiveType.Cube, dr, new Vector3(-0.12f, 0.90f, 0.172f), new Vector3(0.70f, 0.06f, 0.02f), Flat(new Color(0.22f, 0.13f, 0.08f), 3004));
            ShrinePrim(PrimitiveType.Cube, dr, new Vector3(0.12f, 1.15f, 0.17f), new Vector3(0.24f, 0.16f, 0.02f), Flat(new Color(0.50f, 0.34f, 0.20f), 3003));
            ShrinePrim(PrimitiveType.Cube, dr, new Vector3(-0.20f, 1.60f, 0.17f), new Vector3(0.035f, 1.10f, 0.02f), Flat(new Color(0.25f, 0.16f, 0.10f), 3003));   // a signal hung near the top
            ShrinePrim(PrimitiveType.Cube, dr, new Vector3(-0.20f, 1.62f, 0.172f), new Vector3(0.52f, 0.72f, 0.02f), Flat(new Color(0.93f, 0.89f, 0.76f), 3004));
            ShrinePrim(PrimitiveType.Cube, dr, new Vector3(-0.20f, 1.62f, 0.174f), new Vector3(0.52f, 0.10f, 0.02f), Flat(new Color(0.70f, 0.20f, 0.16f), 3005));
            ShrinePrim(PrimitiveType.Cube, dr, new Vector3(-0.10f, 2.20f, 0.172f), new Vector3(0.20f, 0.08f, 0.02f), Flat(new Color(0.70f, 0.20f, 0.16f), 3004));

            // The door frame, and the lantern hung dead still across the dark
            foreach (float fx in new[] { -1f, 1f })
                ShrinePrim(PrimitiveType.Cube, dr, new Vector3(fx * 0.75f, 1.35f, 0.20f), new Vector3(0.20f, 2.70f, 0.20f), weathered);   // outer posts
            ShrinePrim(PrimitiveType.Cube, dr, new Vector3(0f, 2.76f, 0.20f), new Vector3(1.80f, 0.24f, 0.22f), weathered);   // lintel
            ShrinePrim(PrimitiveType.Cube, dr, new Vector3(0f, 3.02f, 0.20f), new Vector3(1.50f, 0.30f, 0.06f), plank);   // warped canopy boards
            ShrinePrim(PrimitiveType.Cube, dr, new Vector3(0.05f, 0.10f, 0.50f), new Vector3(0.70f, 0.06f, 0.80f), plank, Quaternion.Euler(8f, 0f, 0f));   // the open drop, pale deck slats bridging to nothing
            // Slats step 0.17 outward and 0.02 up: z = 0.25, 0.42, 0.59, 0.76.
            for (int sl = 0; sl < 4; sl++)
                ShrinePrim(PrimitiveType.Cube, dr, new Vector3(0.05f, 0.14f + sl * 0.02f, 0.25f + sl * 0.17f), new Vector3(0.7f, 0.03f, 0.04f), weathered);

            foreach (float fx in new[] { -1f, 1f })
            {   // the two posts the chain hangs between, and a glow above each
                // A unit cylinder is 2 tall, so at 0.5 scale each post stands from 0 to 1, and the
                // sphere at 1.03 sits on its top.
                ShrinePrim(PrimitiveType.Cylinder, dr, new Vector3(fx * 0.52f, 0.50f, 0.42f), new Vector3(0.07f, 0.50f, 0.07f), iron);
                ShrinePrim(PrimitiveType.Sphere, dr, new Vector3(fx * 0.52f, 1.03f, 0.42f), Vector3.one * 0.12f, iron);
                ShrinePrim(PrimitiveType.Cube, dr, new Vector3(fx * 0.75f, 2.05f, 0.36f), new Vector3(0.14f, 0.22f, 0.14f), glow);
            }
            // Turned 90° about z, the chain lies flat, 1.0 long from -0.5 to 0.5, just short of
            // the posts at ±0.52.
            ShrinePrim(PrimitiveType.Cylinder, dr, new Vector3(0f, 0.86f, 0.42f), new Vector3(0.035f, 0.50f, 0.035f), rust, Quaternion.Euler(0f, 0f, 90f));

            Light dl = new GameObject("Ferry door light").AddComponent<Light>();
            dl.transform.SetParent(dr, false);
            dl.transform.localPosition = new Vector3(0f, 2.10f, 0.9f);
            dl.type = LightType.Point; dl.color = new Color(1.0f, 0.9f, 0.7f); dl.range = 5f; dl.intensity = 1.2f;
        }

        // --- The Dragon Gem: the Queen is called. The God-Killer dies with Namtar. ---

        // Beat, from the words the host has written: 1 worm, 2 fire, 3 breath, 4 predicts Namtar, 5 kills him.
        int GemBeatNow()
        {
            string t = scriptHost != null ? scriptHost.Snapshot() : "";
            // Tested from the last beat back, so once later words appear they win even while
            // earlier ones are still in the snapshot. A null host gives an empty string and beat
            // 1.
            if (t.Contains("Finally she flies")) return 5;
            if (t.Contains("At last Namtar falls") || t.Contains("stares at you")) return 4;
            if (t.Contains("inhales deeply") || t.Contains("column of fire")) return 3;
            if (t.Contains("rains fire") || t.Contains("routed")) return 2;
            return 1;
        }
        // The words themselves, on the bars, time to read.
        bool GemCaption()
        {
            if (!hallOn || hallKind != 6) return false;
            if (scriptHost == null || (scriptHost.Pending != 1 && !scriptFinishing)) return false;
            // A beat's own words last as long as it has, so none flashes past: the watcher reads one beat at a time.
            string caption = gemBeat >= 6 ? GemEpilogueText : scriptHost.Snapshot().Trim();
            // The hold timer restarts whenever the words change, so each beat's hold counts from
            // the moment its own words first appear.
            if (caption != gemCapText) { gemCapText = caption; gemCapT0 = Time.unscaledTime; }
            // gemCapClosable is worked out only on the Layout event, so every later event in the
            // same frame sees the same value and the same caption height.
            if (Event.current.type == EventType.Layout)
                gemCapClosable = gemBeat >= 6 && gemStep >= 3 && gemCloseT0 <= 0f;
            Event evG = Event.current;
            if (gemCapClosable && gemCloseT0 <= 0f)
            {
                if ((evG.type == EventType.KeyDown && (evG.keyCode == KeyCode.Space || evG.keyCode == KeyCode.Return || evG.keyCode == KeyCode.KeypadEnter || evG.keyCode == KeyCode.Escape)) ||
                    evG.type == EventType.MouseDown)
                    gemCloseT0 = Time.unscaledTime;
            }
            // Every key and mouse press is used up while a caption shows, even before it can be
            // closed, so no other GUI code below acts on a press meant for the bars.
            if (evG.type == EventType.KeyDown || evG.type == EventType.MouseDown) evG.Use();
            if (gemCapClosable) caption += "\n\n[ Space or click to go on ]";
            GUIStyle gs = new GUIStyle(body) { fontSize = 19, wordWrap = true, alignment = TextAnchor.UpperCenter };
            float w = 760f;
            float h = gs.CalcHeight(new GUIContent(caption), w - 30f) + 22f;
            Rect box = new Rect(640f - w * 0.5f, 10f, w, h);
            GUI.color = new Color(0, 0, 0, 0.55f);
            GUI.DrawTexture(box, white);
            GUI.color = Color.white;
            GUI.Label(new Rect(box.x + 15f, box.y + 10f, w - 30f, h - 10f), caption, gs);
            if (gemBeat == 3 && gemRetortT0 > 0f && Time.unscaledTime - gemRetortT0 < 4.4f)
            {   // The worm's answer, shown on the lower bar.
                GUIStyle rs = new GUIStyle(gs) { fontSize = 22, fontStyle = FontStyle.Bold };
                string retort = "NAMTAR:  " + GemRetortText;
                float rh = rs.CalcHeight(new GUIContent(retort), w - 30f) + 22f;
                Rect rb = new Rect(640f - w * 0.5f, 690f - rh, w, rh);
                GUI.color = new Color(0, 0, 0, 0.6f);
                GUI.DrawTexture(rb, white);
                GUI.color = new Color(1f, 0.55f, 0.6f);
                GUI.Label(new Rect(rb.x + 15f, rb.y + 10f, w - 30f, rh - 10f), retort, rs);
                GUI.color = Color.white;
            }
            // The beat's own words last as long as it has; then the next begins, so none is read past its end.
            float hold = gemBeat >= 6 ? 15f : gemBeat == 5 ? 9f : gemBeat == 4 ? 19f : gemBeat == 3 ? 16f : gemBeat == 2 ? 14f : 12.5f;
            // Once the hold has run out: while the script is finishing, the epilogue is raised
            // once (beat below 6). Otherwise the host gets its answer and goes on.
            if (Time.unscaledTime - gemCapT0 > hold)
            {
                if (scriptFinishing) { if (gemBeat < 6) gemEpilogue = true; }   // the last words have been read: the epilogue follows
                else { scriptHost.KeyAnswer = 141; scriptHost.Release(); }
            }
            return true;
        }

        // The watcher, outside the mission's own loop so nothing can disturb her being called: the moment the words of her
        // calling are on the bars, she rides to the chasm, and the watching begins.
        void GemWatch()
        {
            // Runs only on the final battle map during a script, with no hall or arena open, and
            // only once.
            if (gemStarted || hallOn || arenaOn || map == null || map.id != FinalBattleMapId || state != State.Script || scriptHost == null) return;
            // The first thing said of being called.
            if (!scriptHost.Snapshot().Contains("Riding across the dimensions")) return;
            // Set before anything else, so later frames cannot start the calling twice.
            gemStarted = true;
            HallBegin(false, 6);
            hallHold = true;
            hallCine = false;
            StartCoroutine(HallHoldLoop());
        }

        GameObject GemBox(Transform root, PrimitiveType t, Vector3 pos, Vector3 scale, Material m)
        {
            GameObject o = GameObject.CreatePrimitive(t);
            // Destroy takes effect at the end of the frame; the scenery then has no collider.
            Destroy(o.GetComponent<Collider>());
            o.transform.SetParent(root, false);
            o.transform.localPosition = pos;
            o.transform.localScale = scale;
            o.GetComponent<Renderer>().sharedMaterial = m;
            return o;
        }

        // One of a model's own lines of flight, found by name rather than by index, so a generation made later can change
        // the order of its clips without silently handing this dragon the wrong one: fly forward, hang, fold her wings, spread
        // them, bite, or burn.
        AnimationClip GemClip(FoeModels.Entry e, string name)
        {
            if (e == null || e.clips == null) return null;
            foreach (AnimationClip c in e.clips)
                if (c != null && c.name.Trim().ToLowerInvariant() == name) return c;
            return null;
        }

        // A flight changes only when it is a different flight: every frame asked for it again would rebuild the
        // dragon's pose from nothing.
        void GemAnim(AnimationClip c, bool looping, float sustainFrom = -1f, float sustainTo = 1f)
        {
            // Does nothing without her model, without a clip, or while that clip already plays.
            if (gemQueenFm != null && c != null && !gemQueenFm.Playing(c)) gemQueenFm.PlayClip(c, looping, sustainFrom, sustainTo);
        }

        // The head the flame leaves her by, found among the Queen's own bones rather than asked of the file by name: her head is the
        // most forward bone (largest model-space z) whose model-space x lies within the body's span, so a naming difference in
        // a rebuilt asset can never send her fire to nowhere.
        void GemFindHead()
        {
            gemHead = null;
            gemHeadOff = Vector3.zero;
            if (gemQueen == null) return;
            Transform root = gemQueen.transform;
            // Starts below any possible z so the first qualifying bone always becomes the head.
            float best = float.MinValue;
            foreach (SkinnedMeshRenderer sr in gemQueen.GetComponentsInChildren<SkinnedMeshRenderer>())
                foreach (Transform b in sr.bones)
                {
                    if (b == null) continue;
                    Vector3 loc = root.InverseTransformPoint(b.position);
                    // Only bones within 1.3 root-local units of the centre line count. If none
                    // qualifies gemHead stays null and GemHeadAt falls back to a fixed offset.
                    if (Mathf.Abs(loc.x) >= 1.3f) continue;
                    if (loc.z > best) { best = loc.z; gemHead = b; }
                }
        }

        // Where her fire leaves her: her mouth, or failing that a spot on the head the camera can find.
        Vector3 GemHeadAt()
        {
            if (gemHead != null && hallRoot != null)
                return hallRoot.transform.InverseTransformPoint(gemHead.TransformPoint(gemHeadOff));
            // Fallback: a fixed point ahead of and above her, turned by her pitch and yaw. At yaw
            // 180, pitch 0 the offset is (0, 7.15, -6.5).
            return gemQueenPos + Quaternion.Euler(gemQueenPitch, gemQueenYaw, 0f) * new Vector3(0f, 7.15f, 6.5f);
        }

        // The gathering on the promontory: the army, Namtar, the Queen, the lights and the fire.
        void GemBuild()
        {
            // Every list is emptied and every beat value reset, so a rebuilt scene keeps nothing
            // from the last one.
            pitFlames.Clear(); pitFlameRate.Clear(); pitBraziers.Clear(); pitFolk.Clear(); pitFolkPos.Clear(); pitAssetFx.Clear(); hallCast.Clear(); hallModels.Clear(); gemArmy.Clear(); gemNamtarMats.Clear();
            gemBeat = 0; gemStep = 0; gemMounted = false; gemFinish = false; gemEpilogue = false; gemCloseT0 = 0f; gemCapClosable = false; gemShot = 0; gemRetortT0 = 0f; gemBurn = 0f; gemRoutT0 = 0f; gemLegStart = Vector3.zero;
            gemSceneT0 = Time.unscaledTime;

            hallRoot = new GameObject("Dragon Gem call");
            hallRoot.transform.position = pitOrigin;
            Transform root = hallRoot.transform;
            // The Queen parks 600 up; from the hold camera at (0, 2.2, -40) she is about 606 away,
            // inside a 700 far plane.
            cam.farClipPlane = 700f;
            PitSky(true);
            PitAudioStart();
            pitStorm = true; pitStorm01 = 0.9f;   // start high so the first frame matches the peak

            // Ground and chasm far below
            Material stone = new Material(Shader.Find("Standard")) { color = new Color(0.20f, 0.12f, 0.09f) };
            stone.SetFloat("_Glossiness", 0.05f);
            GemBox(root, PrimitiveType.Cube, new Vector3(0, -0.2f, 60), new Vector3(1800, 0.4f, 1800), stone);
            // The God-Killer's great armies on their own ground: the clan models in the front middle, plain bodies everywhere else.
            Material gob = new Material(Shader.Find("Standard")) { color = new Color(0.1f, 0.1f, 0.12f) };
            gob.SetFloat("_Glossiness", 0.4f);
            Material eye = new Material(Shader.Find("Standard")) { color = Color.black };
            eye.EnableKeyword("_EMISSION");
            eye.SetColor("_EmissionColor", new Color(2.2f, 1f, 0.3f));

            // Seeded with the map id, so the army stands in the same places every time the scene
            // is built.
            System.Random armyRng = new System.Random(FinalBattleMapId);
            string[] clanModels = new[] { "orc_01", "orc_02", "goblin_01", "Goblin_5", "Goblin_6", "skeleton_01", "Goblin_2" };   // the clan models of the middle
            int soldierNo = 0;
            for (int row = 0; row < 40; row++)
            {
                float along = row * 4.2f;
                for (int q = 0; q < 26; q++)
                {
                    // Columns centred on zero: (q - 12.5) * 3.6, so q = 0 sits at -45 and q = 25
                    // at +45, each jittered by up to ±0.7.
                    float x = (q - 12 - 0.5f) * 3.6f + ((float)armyRng.NextDouble() - 0.5f) * 1.4f;
                    float z = 22f + along + ((float)armyRng.NextDouble() - 0.5f) * 1.4f;
                    // Keeps the middle lane clear. Columns 11 to 14 sit at x = ±1.8 and ±5.4 (±0.7
                    // jitter), always inside 7. Rows 11 on start at z = 68.2, so the lane opens
                    // from there.
                    if (Mathf.Abs(x) < 7f && z > 66f) continue;   // keeps the middle lane clear
                    Vector3 at = new Vector3(x, 0f, z);
                    float startDelay = (float)armyRng.NextDouble() * 3f;   // they do not arrive together
                    // THE MIDDLE: the front rows get the clan models
                    if (row < 9 && q >= 6 && q < 20)
                    {
                        // Counted before the model is known to load, so every key is unique even
                        // when a load fails and a capsule takes its place.
                        string modelKey = "S" + soldierNo++;
                        GameObject model = HallActor(root, modelKey, clanModels[(row * 3 + q) % clanModels.Length], at, 180f + ((float)armyRng.NextDouble() - 0.5f) * 40f, 1.9f + (float)armyRng.NextDouble() * 0.5f);
                        if (model != null)
                        {
                            // Renderers named for the second and third levels of detail are
                            // switched off, so only the base mesh shows.
                            foreach (Renderer rend in model.GetComponentsInChildren<Renderer>(true)) { string rendName = rend.name.ToLowerInvariant(); if (rendName.EndsWith("lod1") || rendName.EndsWith("lod2")) rend.enabled = false; }
                            FoeModel modelFm; hallModels.TryGetValue(modelKey, out modelFm);
                            gemArmy.Add(new GemSoldier { t = model.transform, delay = startDelay, fm = modelFm });
                            // Skips the capsule. A model that failed to load falls through and
                            // gets one instead.
                            continue;
                        }
                    }
                    // Every ninth (row + q) body takes the glowing material.
                    GameObject body = GemBox(root, PrimitiveType.Capsule, at + new Vector3(0, 0.9f, 0), new Vector3(0.55f, 0.9f, 0.55f), (row + q) % 9 == 0 ? eye : gob);
                    gemArmy.Add(new GemSoldier { t = body.transform, delay = startDelay });
                }
            }
            // NAMTAR, upright at his own spot.
            gemNamtar = HallActor(root, "Namtar", "Namtar_1", GemNamtarAt, 180f, 1.7f);
            hallModels.TryGetValue("Namtar", out gemNamtarFm);
            // Renderer.materials hands back per-renderer instances, so his materials can be
            // changed without touching the shared assets.
            if (gemNamtar != null) foreach (Renderer r in gemNamtar.GetComponentsInChildren<Renderer>()) gemNamtarMats.AddRange(r.materials);
            gemQueenPos = new Vector3(0, 150f, 60f);
            gemQueenYaw = 180f; gemQueenPitch = 0f;
            gemQueen = HallActor(root, "Queen", "DragonQueen_1", gemQueenPos, 0f, GemQueenH);   // the queen's real model; clips picked by what her model HAS
            hallModels.TryGetValue("Queen", out gemQueenFm);
            FoeModels.Entry en = FoeModels.Get() != null ? FoeModels.Get().Find("DragonQueen_1") : null;
            gcFly = GemClip(en, "flying fwd"); gcHover = GemClip(en, "hover"); gcLand = GemClip(en, "lands"); gcTakeOff = GemClip(en, "takeoff");
            gcFire = GemClip(en, "drakaris"); gcIdle = GemClip(en, "idlesimple"); gcAngry = GemClip(en, "idleagressive"); gcWalk = GemClip(en, "walk");
            // A model without a forward flight hovers instead; without an angry idle it uses the
            // plain idle.
            if (gcFly == null) gcFly = gcHover;
            if (gcAngry == null) gcAngry = gcIdle;
            gemGroundLift = 0f;
            if (gemQueen != null)
            {
                // Parked at 600, far above her starting point at 150, until the scene calls her
                // down.
                gemQueen.transform.localPosition = new Vector3(0, 600f, 60f);   // far above, still
                GemAnim(gcIdle != null ? gcIdle : gcHover, true);
                gemMeasure = 0;
            }
            gemLightning = new GameObject("Lightning").AddComponent<Light>();
            gemLightning.transform.SetParent(root, false);
            gemLightning.transform.localPosition = new Vector3(0, 200f, 40f);
            gemLightning.type = LightType.Point; gemLightning.range = 600f; gemLightning.intensity = 0f; gemLightning.color = new Color(0.8f, 0.85f, 1f);
            // A warm glow at her, and the worm's own false light
            gemQueenLight = new GameObject("Queen glow").AddComponent<Light>();
            gemQueenLight.transform.SetParent(root, false);
            gemQueenLight.type = LightType.Point; gemQueenLight.range = 120f; gemQueenLight.intensity = 5f; gemQueenLight.color = new Color(1f, 0.6f, 0.35f);
            gemNamtarLight = new GameObject("Namtar fire").AddComponent<Light>();
            gemNamtarLight.transform.SetParent(root, false);
            gemNamtarLight.transform.localPosition = GemNamtarAt + new Vector3(0, 3f, 3f);
            gemNamtarLight.type = LightType.Point; gemNamtarLight.range = 40f; gemNamtarLight.intensity = 0f; gemNamtarLight.color = new Color(1f, 0.5f, 0.2f);   // his own burning
            // A portal for his coming through, hidden until it is needed.
            GameObject pref = (Resources.Load<GameObject>("ETFX/Prefabs/Interactive/Portals/VortexPortal/VortexPortalGold") ??
                Resources.Load<GameObject>("ETFX/Prefabs/Interactive/Portals/VortexPortal/VortexPortalPurple"));
            if (pref != null)
            {
                gemPortal = UnityEngine.Object.Instantiate(pref, root);
                // The portal sits where the Queen starts, at (0, 150, 60), scaled 14 times.
                gemPortal.transform.localPosition = new Vector3(0, 150f, 60f);
                gemPortal.transform.localRotation = Quaternion.Euler(0f, 0f, 0f);
                gemPortal.transform.localScale = Vector3.one * 14f;
                gemPortal.SetActive(false);
            }
            // Her fire stream (a beam of her own making, as on the dragon mount)
            Material hot = new Material(Shader.Find("Sprites/Default")) { color = new Color(1f, 0.85f, 0.5f, 0.95f) };
            Material outerGlow = new Material(Shader.Find("Sprites/Default")) { color = new Color(1f, 0.4f, 0.1f, 0.4f) };
            gemBeam = GemBox(root, PrimitiveType.Cylinder, Vector3.zero, Vector3.one, hot);
            gemBeamOuter = GemBox(root, PrimitiveType.Cylinder, Vector3.zero, Vector3.one, outerGlow);
            gemBeam.SetActive(false); gemBeamOuter.SetActive(false);
            // Her mouth fire, and the worm's: her stream is positioned at her head every frame, aimed by her pose.
            gemMouthFire = PitEmitter(root, gemQueenPos, 0.6f, 0f, new Vector2(2.5f, 6f), new Vector2(0.8f, 1.6f), 26f,
                PitGrad(new Color(1f, 0.95f, 0.6f), new Color(1f, 0.5f, 0.1f), new Color(0.4f, 0.05f, 0.02f), 0.9f), 0f, false);
            ParticleSystem.ShapeModule mouthShape = gemMouthFire.shape; mouthShape.angle = 14f; mouthShape.rotation = new Vector3(32f, 0f, 0f);
            gemNamtarFire = PitEmitter(root, GemNamtarAt + new Vector3(0, 0.2f, 0), 0.9f, 0f, new Vector2(1.4f, 3.2f), new Vector2(0.8f, 1.6f), 4.5f,
                PitGrad(new Color(1f, 0.9f, 0.5f), new Color(1f, 0.45f, 0.1f), new Color(0.3f, 0.04f, 0.02f), 0.9f), -0.02f, false);
            ParticleSystem.ShapeModule namtarShape = gemNamtarFire.shape; namtarShape.angle = 10f;
            // The gathering's light, and the scripted camera at hall scale
            cam.backgroundColor = new Color(0.10f, 0.04f, 0.03f);
            // A STILL camera for the wait
            targetPos = pitOrigin + new Vector3(0, 2.2f, -40f);
            hallHoldPos = new Vector3(0, 2.2f, -40f); hallHoldLook = new Vector3(0, 80f, 40f);
            cineFov = 70f;
            hallSpeakers.Clear();
        }

        // Her pose: position and rotation, with her glow and her mouth fire carried along.
        void GemSetQueen()
        {
            if (gemQueen == null) return;
            gemQueen.transform.localPosition = gemQueenPos;
            gemQueen.transform.localRotation = Quaternion.Euler(gemQueenPitch, gemQueenYaw, 0f);
            // HER OWN LIGHTS: the warm glow sits toward the camera side of her and above, and her
            // fire leaves HER HEAD.
            if (gemQueenLight != null)
            {
                // The glow sits 24 toward the hold camera and 16 up. With her at (0, 150, 60) and
                // the camera at (0, 2.2, -40) it lands near (0, 146.1, 46.6). Closer than 1 unit,
                // it falls back to straight behind.
                Vector3 toCam = hallHoldPos - gemQueenPos; if (toCam.sqrMagnitude < 1f) toCam = Vector3.back;
                gemQueenLight.transform.localPosition = gemQueenPos + toCam.normalized * 24f + Vector3.up * 16f;
            }
            if (gemMouthFire != null)
            {
                gemMouthFire.transform.localPosition = GemHeadAt();
                gemMouthFire.transform.localRotation = gemQueen.transform.localRotation;
            }
        }

        // One frame of her flight: she turns toward the direction she is moving, and her nose pitch follows her climb or
        // descent, clamped to maxPitch.
        void GemFly(Vector3 to, float dt, float maxPitch)
        {
            Vector3 v = to - gemQueenPos;
            if (v.sqrMagnitude > 1e-6f)
            {
                // At 60 frames a second dt*5 is about 0.083, so each frame closes about 8% of the
                // remaining turn.
                float a = Mathf.Clamp01(dt * 5f);
                // Yaw changes only with sideways movement, so a straight climb or drop keeps her
                // heading.
                if (v.x * v.x + v.z * v.z > 1e-6f) gemQueenYaw = Mathf.LerpAngle(gemQueenYaw, Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg, a);
                // A positive x rotation dips the nose, hence the minus: climbing gives negative
                // pitch. The inner clamp keeps Asin's input in range against rounding.
                gemQueenPitch = Mathf.Lerp(gemQueenPitch, Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(v.y / v.magnitude, -1f, 1f)) * Mathf.Rad2Deg, -maxPitch, maxPitch), a);
            }
            // Snaps to the target; any smoothing of the path is up to the caller.
            gemQueenPos = to;
        }

        // The camera at hall scale: a hard cut to the given frame, offset to the pit.
        void GemCut(Vector3 pos, Vector3 look, float fov)
        {
            hallHoldPos = pos; hallHoldLook = look; cineFov = fov;
            cam.transform.position = pitOrigin + pos;
            // Only the position needs pitOrigin: the direction look - pos is the same in either
            // frame.
            cam.transform.rotation = Quaternion.LookRotation(look - pos);
            cam.fieldOfView = fov; cineRot = cam.transform.rotation; cineRotInit = true; cineFovNow = fov;
        }

        // Hurls every standing soldier within the radius outward and up.
        void GemFling(Vector3 local, float radius)
        {
            foreach (GemSoldier gs in gemArmy)
            {
                // Soldiers already in the air are skipped, so a second fling never relaunches
                // them.
                if (gs.flying || gs.t == null) continue;
                Vector3 v = gs.t.localPosition - local; v.y = 0f;
                if (v.magnitude > radius) continue;
                // A soldier standing exactly at the centre is thrown along +x rather than along a
                // zero vector.
                if (v.sqrMagnitude < 0.01f) v = Vector3.right;
                gs.flying = true;
                gs.spin = UnityEngine.Random.Range(-360f, 360f);
                // 8 to 20 outward and 10 to 24 upward.
                gs.vel = v.normalized * UnityEngine.Random.Range(8f, 20f) + Vector3.up * UnityEngine.Random.Range(10f, 24f);
            }
        }
    }
}
