/*
 * Stages two scripted cutscenes as coroutines. Each one sets the fog, ambient light and background
 * colour, then builds its set under FR from generated meshes, materials, lights and effects, and
 * places the party. It then yields through timed shots whose lambdas move objects and write the
 * shared camera fields filmPos, filmLook, filmEase, filmShake and filmWhite each frame. FilmFall
 * drops the party down a crystal-lit shaft into a cavern and turns the camera toward a portal.
 * FilmIrkalla breaks a chained figure's bonds with a key; she then sends the party a vial and
 * walks off over the ash. Both open with FilmBegin and close with FilmEnd.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars {
  public partial class Game : MonoBehaviour {

    IEnumerator FilmFall() {
      FilmBegin("fall", true);
      // The same dark colour is used for fog and the camera background, so distant geometry fades
      // into the empty sky rather than against a different colour.
      var dark = new Color(0.03f, 0.015f, 0.05f);
      RenderSettings.ambientLight = new Color(0.2f, 0.15f, 0.28f);
      RenderSettings.fogColor = dark;
      RenderSettings.fogDensity = 0.012f;
      cam.backgroundColor = dark;
      var rock = FilmRock(new Color(0.42f, 0.36f, 0.5f), 7, 9f);
      var deep = FilmRock(new Color(0.3f, 0.27f, 0.38f), 3, 10f); deep.SetFloat("_Glossiness", 0.55f);
      var rim = FilmStone(new Color(0.6f, 0.5f, 0.45f), 5, 3f, 3f);
      var crystal = FilmGlow(new Color(0.65f, 0.35f, 1f), 1.6f);
      var heat = FilmGlow(new Color(0.8f, 0.25f, 0.1f), 0.7f);

      // the fall itself: a steep spiralling funnel
      PitObj("Shaft", FR, PitCone(9f, 6f, 16f, 90f, 18, false, true, 6f), rock);
      PitObj("Cavern floor", FR, FilmDisc(70f, 0f, 30, 6f), deep);
      PitObj("Cavern wall", FR, PitCone(62f, 30f, 0f, 26f, 22, false, true, 10f), rock);

      // violet crystals in the dark
      System.Random r = new System.Random(97);
      // The generator has a fixed seed, so the 40 crystals land in the same places every time this
      // plays: angle anywhere on the circle, distance 6 to 56, height 0.8 to 4.2.
      for (int i = 0; i < 40; i++) {
        float a = (float)r.NextDouble() * Mathf.PI * 2f, dist = 6f + (float)r.NextDouble() * 50f;
        float tall = 0.8f + (float)r.NextDouble() * 3.4f;
        var cr = PitObj("Crystal", FR, PitCone(0.25f + tall * 0.12f, 0.03f, 0f, tall, 5, false, false), crystal);
        cr.transform.localPosition = new Vector3(Mathf.Sin(a) * dist, 0f, Mathf.Cos(a) * dist);
        cr.transform.localRotation = Quaternion.Euler((float)r.NextDouble() * 30f - 15f, (float)r.NextDouble() * 360f, (float)r.NextDouble() * 30f - 15f);
        // Only crystals 0, 6, 12 … 36 get a light, which makes seven lights, each 1.5 above its
        // crystal.
        if (i % 6 == 0) FilmLight(cr.transform.localPosition + Vector3.up * 1.5f, new Color(0.6f, 0.35f, 1f), 14f, 1.4f, true);
      }
      for (int i = 0; i < 14; i++) {
        // There are 14 evenly spaced spikes, turned 0.2 rad off the axes. The distance cycles
        // through 20, 29, 38 and 47 as i % 4 goes 0 to 3.
        float a = i / 14f * Mathf.PI * 2f + 0.2f;
        float dist = 20f + (i % 4) * 9f;
        var st = PitObj("Stalagmite", FR, PitCone(1.4f + (i % 3) * 0.6f, 0.2f, -0.5f, 4f + (i % 5) * 2.2f, 6, false, false, 2f), rock);
        st.transform.localPosition = new Vector3(Mathf.Sin(a) * dist, 0f, Mathf.Cos(a) * dist);
      }
      for (int i = 0; i < 16; i++) {
        // The crystals climb the shaft wall from y 22 to y 82 in steps of 4, on radius 6.6. The
        // tilt uses cos/sin of the same angle, so each one leans 70° in line with its own angle
        // around the axis.
        float a = i / 16f * Mathf.PI * 2f, y = 22f + i * 4f;
        var sc = PitObj("Shaft crystal", FR, PitCone(0.5f, 0.04f, 0f, 2.6f, 5, false, false), crystal);
        sc.transform.localPosition = new Vector3(Mathf.Sin(a) * 6.6f, y, Mathf.Cos(a) * 6.6f);
        sc.transform.localRotation = Quaternion.Euler(Mathf.Cos(a) * -70f, 0f, Mathf.Sin(a) * 70f);
        // Lights go on every third shaft crystal (i = 0, 3 … 15, six in all), at radius 4, inside
        // the crystal ring.
        if (i % 3 == 0) FilmLight(new Vector3(Mathf.Sin(a) * 4f, y, Mathf.Cos(a) * 4f), new Color(0.6f, 0.35f, 1f), 12f, 1.3f, false);
      }

      // the hollow room at the top: stone ring around, cracked floor, red glow under it
      PitObj("Room floor", FR, PitRing(3.2f, 12f, 90f, 28), rim).transform.localRotation = Quaternion.identity;
      var floorUp = PitObj("Room floor up", FR, PitRing(3.2f, 12f, 0f, 28), rim);
      // A second copy of the ring sits at the same height, flipped 180° about X so it faces the
      // opposite way.
      floorUp.transform.localPosition = new Vector3(0f, 90f, 0f); floorUp.transform.localRotation = Quaternion.Euler(180f, 0f, 0f);
      // The tile transforms go into t and their velocities into v in step, so index i of each list
      // refers to the same tile. The velocities stay zero until the break sets them.
      var pieces = new FilmDebris { floor = -200f };
      for (int i = 0; i < 10; i++) {
        float a = i / 10f * Mathf.PI * 2f;
        // Ten tiles sit on radius 1.9 just under the floor height of 90. The yaw converts the
        // radian angle to degrees (a * 57.29578), so each tile's long 2.5 side points outward from
        // the centre.
        var tile = FilmBox(new Vector3(Mathf.Sin(a) * 1.9f, 89.9f, Mathf.Cos(a) * 1.9f), new Vector3(1.25f, 0.2f, 2.5f), heat);
        tile.transform.localRotation = Quaternion.Euler(0f, a * 57.29578f, 0f); pieces.t.Add(tile.transform); pieces.v.Add(Vector3.zero);
      }
      FilmLight(new Vector3(0f, 91.5f, 0f), new Color(1f, 0.35f, 0.15f), 14f, 2.6f, true);

      // a portal in a stone frame on the far side of the cavern
      var fallMark = Resources.Load<GameObject>("ETFX/Prefabs/Interactive/Portals/VortexPortal/VortexPortalPurple");
      GameObject portal = null;
      if (fallMark != null) {
        // Resources.Load can return null; in that case portal stays null, and the later scale
        // pulse checks for it.
        portal = Object.Instantiate(fallMark, FR);
        portal.transform.localPosition = new Vector3(0f, 3.4f, 46.9f);
        // The 90° yaw is composed with the prefab's own rotation, so whatever orientation the
        // prefab was saved with is kept.
        portal.transform.localRotation = Quaternion.Euler(0f, 90f, 0f) * fallMark.transform.localRotation;
        portal.transform.localScale = Vector3.one * 3.2f;
      }
      // The two pillars at x ±4.2 and the lintel at y 7.6 frame the portal at z 46.9.
      FilmBox(new Vector3(-4.2f, 3.5f, 47f), new Vector3(1.4f, 7f, 1.4f), rock);
      FilmBox(new Vector3(4.2f, 3.5f, 47f), new Vector3(1.4f, 7f, 1.4f), rock);
      FilmBox(new Vector3(0f, 7.6f, 47f), new Vector3(10f, 1.4f, 1.6f), rock);
      FilmLight(new Vector3(0f, 3.5f, 43f), new Color(0.7f, 0.3f, 1f), 30f, 3f, true);

      // the party
      var heroes = FilmParty(new Vector3(0f, 90f, -0.2f), 0f, 0.55f);

      FilmNote("Deep in Nisir, a room with a red glow at its heart. The floor there is not a floor.");

      // -- the standing frame --
      FilmCam(new Vector3(6f, 93.4f, -7f), new Vector3(0f, 90.8f, 0f), 55f);
      // The camera creeps in from (6, 93.4, -7) to (3.6, 92.4, -4.6) while the shake grows from 0
      // to 0.02 as k rises.
      yield return FilmRun(4f, k => { filmPos = Vector3.Lerp(new Vector3(6f, 93.4f, -7f), new Vector3(3.6f, 92.4f, -4.6f), Ease(k)); filmShake = 0.02f * k; });
      FilmNote(null);

      // -- the break --
      FilmSound("DESTRUCTION_Rocks_01_mono", 1f, 0.9f);
      FilmSound("EXPLOSION_Medium_Impact_Rumble_Tail_mono", 0.7f, 1f);
      filmShake = 0.22f; filmWhite = 0.3f;
      // Each tile gets a random velocity, mostly sideways with some upward bias (y from -1 to 2).
      // These are UnityEngine.Random values, so they differ on each playing.
      for (int i = 0; i < pieces.t.Count; i++)
        pieces.v[i] = new Vector3(Random.Range(-1.5f, 1.5f), Random.Range(-1f, 2f), Random.Range(-1.5f, 1.5f));

      // The handle is kept so the fall shot can lower this looping sound's volume.
      var wind = FilmSound("WIND_Storm_Blowing_Howling_03_loop_mono", 0.7f, 1.5f, true);

      // -- the drop: slower at first, then faster, easing out at the bottom --
      float fallT = 0f;
      yield return FilmRun(7.5f, k => {
        float dt = Time.unscaledDeltaTime; fallT += dt;
        pieces.Step(dt);
        // For the first 80% the height follows a 1.5 power curve, which starts slow and speeds up;
        // then it eases the last 9 units. For example, at k 0.4 the fraction is 0.5^1.5 ≈ 0.354,
        // giving y ≈ 90 − 81·0.354 ≈ 61.3; at k 0.8, y is exactly 9.
        float y = (k < 0.8f) ? Mathf.Lerp(90f, 9f, Mathf.Pow(k / 0.8f, 1.5f))
                             : Mathf.Lerp(9f, 0f, Ease((k - 0.8f) / 0.2f));
        for (int i = 0; i < heroes.Count; i++) if (heroes[i] != null) {
          // Each later hero trails 0.5 further behind, and the (1 − k) factor closes the gap to
          // zero at the bottom. Max keeps everyone at or above the floor at 0.
          var q = heroes[i].transform.localPosition; q.y = Mathf.Max(0f, y - i * 0.5f * (1f - k));
          heroes[i].transform.localPosition = q;
          // The tumble amplitudes and the spin rate are all scaled by (1 − k). At k = 1 only the
          // fixed yaw i·60 is left.
          heroes[i].transform.localRotation = Quaternion.Euler(Mathf.Sin(fallT * 2.1f + i) * 40f * (1f - k), i * 60f + fallT * 50f * (1f - k), Mathf.Cos(fallT * 1.7f + i * 2f) * 40f * (1f - k));
        }
        // The camera rides down with the party, from 3.5 above them to 1 above at k = 1, and looks
        // at 0.6 above the current height.
        filmPos = new Vector3(3.4f, y + 3.5f - 2.5f * k, -3.4f);
        filmLook = new Vector3(0f, y + 0.6f, 0f);
        filmEase = 9f;
        filmShake = 0.03f * (1f - k);
        // The volume falls from 0.7 to 0.2 of the global Sfx.Volume·Sfx.Master product and is
        // clamped to the 0–1 range.
        if (wind != null) wind.volume = Mathf.Clamp01((0.7f - 0.5f * k) * Sfx.Volume * Sfx.Master);
      });

      // -- landing on the cavern floor --
      filmEase = 2.2f;
      Sfx.Play("whoosh", 0.8f, 0.5f);
      filmShake = 0.08f;
      FilmFx("Prefabs/Combat/Magic/Buff/MagicBuffBlue", new Vector3(0f, 0.2f, 0f), 2f, 4f);
      // Zero rotation clears the i·60 yaw spread the fall leaves behind.
      for (int i = 0; i < heroes.Count; i++) if (heroes[i] != null) heroes[i].transform.localRotation = Quaternion.Euler(0f, 0f, 0f);

      // -- the camera turns to the portal in the far dark --
      FilmNote("Something catches you at the last: the mountain's own breath, cold and violet.");
      yield return FilmWait(2.2f);
      FilmNote(null);
      FilmCam(new Vector3(-7f, 2.2f, -10f), new Vector3(0f, 4f, 30f), 60f);
      yield return FilmRun(7f, k => {
        float e = Ease(k); filmPos = Vector3.Lerp(new Vector3(-7f, 2.2f, -10f), new Vector3(-2f, 5.5f, 6f), e);
        filmLook = Vector3.Lerp(new Vector3(0f, 1.5f, 0f), new Vector3(0f, 3.4f, 46f), e);
        // The portal pulses between 3.2 ± 0.25 in scale; sin(k·20) gives about three cycles over
        // the shot.
        if (portal != null) portal.transform.localScale = Vector3.one * (3.2f + 0.25f * Mathf.Sin(k * 20f));
      });
      yield return FilmSay(null, "Namtar's mountain is hollow. Far off in the dark something turns and burns: a door that is not a door, and the only way on.");

      FilmEnd();
    }

    // Irkalla chained on her isle in the ash sea, and set free.
    IEnumerator FilmIrkalla() {
      // The set below follows the same pattern as FilmFall, this time an isle in an ash sea.
      FilmBegin(IrkallaStageId, true);
      var ash = new Color(0.07f, 0.045f, 0.05f);
      RenderSettings.ambientLight = new Color(0.22f, 0.17f, 0.19f);
      RenderSettings.fogColor = ash;
      RenderSettings.fogDensity = 0.013f;
      cam.backgroundColor = ash;
      var rock = FilmRock(new Color(0.17f, 0.16f, 0.18f), 4, 6f);
      var cracked = FilmStone(new Color(0.32f, 0.31f, 0.35f), 11, 1.5f, 2f);
      var obsidian = FilmMat(new Color(0.14f, 0.14f, 0.15f), 0.5f, 0.6f);
      var ashMat = new Material(Shader.Find("Standard")) { mainTexture = PitRockTex(15), color = new Color(0.2f, 0.18f, 0.19f) };
      // The texture repeats 60 times across the 420-radius disc, so each repeat covers about 14
      // units.
      ashMat.mainTextureScale = new Vector2(60f, 60f); ashMat.SetFloat("_Glossiness", 0.75f);

      // the ash sea around the isle, far crags, smoke, and a red glow from far off
      PitObj("Ash sea", FR, FilmDisc(420f, -0.9f, 40, 0f), ashMat);
      PitObj("Isle", FR, FilmDisc(11f, 0f, 30, 4f), rock);
      PitObj("Isle side", FR, PitCone(13f, 11f, -1.2f, 0f, 30, false, false, 4f), rock);
      // The seed is fixed, so the 20 crags always stand at the same places, 34 to 154 out, with
      // their bases at the ash height of -0.9.
      var far = new System.Random(106);
      for (int i = 0; i < 20; i++) {
        float a = (float)far.NextDouble() * Mathf.PI * 2f, d = 34f + (float)far.NextDouble() * 120f;
        PitObj("Far crag", FR, PitCone(7f + (float)far.NextDouble() * 9f, 2f + (float)far.NextDouble() * 3f, -2f, 20f + (float)far.NextDouble() * 50f, 6, false, false, 3f), rock)
          .transform.localPosition = new Vector3(Mathf.Sin(a) * d, -0.9f, Mathf.Cos(a) * d);
      }
      for (int i = 0; i < 12; i++) {
        // Twelve smoke emitters sit at radii 15, 22 and 29 (cycling with i % 3), at -0.8, just
        // above the ash surface at -0.9.
        float a = i / 12f * Mathf.PI * 2f + 0.3f, d = 15f + (i % 3) * 7f;
        PitEmitter(FR, new Vector3(Mathf.Sin(a) * d, -0.8f, Mathf.Cos(a) * d), 2.5f, 9f, new Vector2(3f, 6f), new Vector2(5f, 9f), 1.1f,
          PitGrad(new Color(0.7f, 0.7f, 0.75f), new Color(0.5f, 0.5f, 0.55f), new Color(0.3f, 0.3f, 0.33f), 0.3f), -0.01f, true);
      }

      foreach (var p in new[] { new Vector3(-70f, 2f, 90f), new Vector3(90f, 2f, 60f) })
        FilmLight(p, new Color(1f, 0.3f, 0.12f), 120f, 1.6f, true);
      FilmLight(new Vector3(0f, 6f, 0f), new Color(0.55f, 0.5f, 0.7f), 24f, 1.3f, false);

      // the dais, two pillars, and the chains from them to where she sits
      var chain = new FilmDebris { floor = 0.36f };
      FilmBox(new Vector3(0f, 0.15f, 5f), new Vector3(7f, 0.3f, 4f), cracked);
      foreach (var s in new[] { new Vector3(-2.6f, 0f, 5.4f), new Vector3(2.6f, 0f, 5.4f) }) {
        FilmBox(s + Vector3.up * 1.6f, new Vector3(0.5f, 3.2f, 0.5f), cracked);
        FilmBox(s + Vector3.up * 3.3f, new Vector3(0.7f, 0.2f, 0.7f), obsidian);
        var anchor = s + new Vector3(0f, 2.9f, -0.2f);
        // Each chain runs from just below its pillar cap to a point beside the seat at x ±0.45,
        // taking the side from Mathf.Sign of the pillar's x.
        var drop = new Vector3(Mathf.Sign(s.x) * 0.45f, 1.55f, 4.9f);
        for (int i = 0; i < 12; i++) {
          // Twelve links per chain are lerped from anchor to end. sin(t·π)·0.5 makes the chain
          // sag, most in the middle, where i = 5 or 6 gives a drop of almost 0.5.
          var link = FilmPrim(PrimitiveType.Sphere, Vector3.Lerp(anchor, drop, i / 11f) + Vector3.down * Mathf.Sin(i / 11f * Mathf.PI) * 0.5f,
            new Vector3(0.13f, 0.13f, 0.13f), obsidian);
          chain.t.Add(link.transform); chain.v.Add(Vector3.zero);
        }
      }
      FilmActor("Irkalla", "NPC_Character_female_03", new Vector3(0f, 0.3f, 5f), 180f, 1.82f);
      // irk is null if "Irkalla" is not in hallCast; every later use of irk, irkModel and irkHands
      // checks for null.
      hallCast.TryGetValue("Irkalla", out var irk);
      var irkModel = FilmModel("Irkalla");
      var irkHands = irk != null ? irk.GetComponentInChildren<NpcHands>() : null;
      if (irkHands != null) { irkHands.bound = 1f; irkHands.sad = 1f; irkHands.smile = 0f; }
      var irkLight = FilmLight(new Vector3(0f, 2.6f, 3.6f), new Color(1f, 0.75f, 0.6f), 8f, 1.2f, false);
      var heroes = FilmParty(new Vector3(0f, 0f, -1.2f), 0f, 1f);

      FilmSound("MONSTER_Breath_03_Slow_mono", 0.3f, 0.5f, true);
      FilmNote("Irkalla, who was Nergal's once, chained on the Isle of Woe for longer than the living can count.");

      // -- the slow approach --
      yield return FilmDolly(6f, new Vector3(-10f, 5f, -10f), new Vector3(0f, 1.6f, 5f),
        new Vector3(-2.6f, 1.8f, 0.6f), new Vector3(0f, 1.7f, 5f), 55f, 46f);
      FilmNote(null);

      // -- the silver key --
      var midHeroPos = heroes.Count > 0 ? heroes[heroes.Count / 2].transform.localPosition : Vector3.zero;
      // The key is an empty parent scaled to 0.6; the disc, shaft, tooth and light below are its
      // children, so moving or spinning the key moves all of them.
      var key = new GameObject("Silver Key").transform; key.SetParent(FR, false);
      var silver = FilmGlow(new Color(0.85f, 0.9f, 1f), 0.35f);
      key.localScale = Vector3.one * 0.6f;
      FilmPrim(PrimitiveType.Cylinder, Vector3.zero, new Vector3(0.14f, 0.015f, 0.14f), silver, key).transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
      FilmBox(new Vector3(0f, -0.2f, 0f), new Vector3(0.035f, 0.3f, 0.035f), silver, key);
      FilmBox(new Vector3(0.05f, -0.32f, 0f), new Vector3(0.09f, 0.04f, 0.03f), silver, key);
      FilmLight(Vector3.zero, new Color(0.8f, 0.88f, 1f), 5f, 0.9f, false).transform.SetParent(key, false);

      // -- the reveal --
      FilmCam(new Vector3(1.9f, 1.6f, 1.2f), new Vector3(0.2f, 1.5f, 4.6f), 42f);
      yield return FilmSay(null, FilmHeroName() + " holds out the Silver Key, the boon of the lord of the dead.");
      yield return FilmRun(3f, k => { float e = Ease(k);
        // The key arcs up to 0.5 at mid-flight and ends at (0.45, 1.55, 4.85), next to the end
        // point of the right-hand chain. It spins 500° over the shot.
        key.localPosition = Vector3.Lerp(midHeroPos + new Vector3(0.2f, 1.35f, 0.5f), new Vector3(0.45f, 1.55f, 4.85f), e) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 0.5f;
        key.localRotation = Quaternion.Euler(0f, k * 500f, 20f); });

      // -- the chains break --
      Sfx.Play("found", 0.9f, 0.6f);
      Sfx.Play("armorhit", 1f, 0.5f);
      FilmSound("MAGIC_SPELL_Dark_Pulse_Echo_mono", 0.8f, 1.2f);
      filmWhite = 0.5f; filmShake = 0.1f;
      key.gameObject.SetActive(false);
      for (int i = 0; i < chain.t.Count; i++)
        chain.v[i] = new Vector3(Random.Range(-3f, 3f) + (i < 12 ? -2f : 2f), Random.Range(2f, 6f), Random.Range(-3f, 1f));
      // This position adds filmBase, unlike the other positions here, which are local to FR.
      StartCoroutine(ShockRing(filmBase + new Vector3(0f, 0.4f, 5f), 14f, 1.4f));

      // -- she rises and steps forward --
      FilmCam(new Vector3(-1.4f, 1.3f, 1.6f), new Vector3(0f, 1.6f, 5f), 50f);
      if (irkHands != null) { irkHands.bound = 0f; irkHands.sad = 0.35f; }
      // The links only move while a shot calls chain.Step, so they stop where they are once the
      // next shot ends. Meanwhile the light on her brightens from 1.2 to 3.2.
      yield return FilmRun(2.4f, k => { chain.Step(Time.unscaledDeltaTime); irkLight.intensity = 1.2f + 2f * k; });
      if (irkHands != null) { irkHands.sad = 0f; irkHands.smile = 0.9f; }
      yield return FilmRun(1.6f, k => { chain.Step(Time.unscaledDeltaTime);
        if (irk != null) irk.transform.localPosition = Vector3.Lerp(new Vector3(0f, 0.3f, 5f), new Vector3(0f, 0.3f, 3.9f), Ease(k));
        // The walk cycle stops for the last tenth of the move, while the eased step is nearly
        // done.
        if (irkModel != null) irkModel.SetWalking(k < 0.9f); });

      // -- she speaks --
      FilmCam(new Vector3(0.9f, 1.75f, 1.4f), new Vector3(0f, 1.75f, 3.9f), 38f);
      yield return FilmWait(1.4f);
      if (irkHands != null) { irkHands.talk = true; irkHands.smile = 0.3f; irkHands.evil = 0.7f; }
      yield return FilmSay("IRKALLA", "\"Free. After an age of his steam and his silence: free. Namtar will answer for every hour of it.\"");
      if (irkHands != null) { irkHands.talk = false; irkHands.evil = 0f; irkHands.smile = 0.6f; }

      // -- the glowing vial floats over to the party --
      var vial = FilmPrim(PrimitiveType.Capsule, new Vector3(0.3f, 1.5f, 3.5f), new Vector3(0.05f, 0.08f, 0.05f),
        FilmGlow(new Color(0.3f, 0.7f, 1f), 0.9f));
      FilmLight(Vector3.zero, new Color(0.35f, 0.7f, 1f), 5f, 1.2f, false).transform.SetParent(vial.transform, false);
      Sfx.Play("heal", 0.6f, 1.2f);
      // The vial travels from her hands to just in front of the middle hero, rising to a 0.3 arc
      // at mid-flight.
      yield return FilmRun(2.6f, k => { vial.transform.localPosition = Vector3.Lerp(new Vector3(0.3f, 1.5f, 3.5f), midHeroPos + new Vector3(0.1f, 1.4f, 0.5f), Ease(k)) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 0.3f; });
      if (irkHands != null) irkHands.talk = true;
      yield return FilmSay("IRKALLA", "\"Take this. It is the breath of the deep: drink it, and the sea will not drown you. Under the waves lies a drowned city, and in it the skull of one who loved freedom more than life. A smith has been waiting for that skull.\"");
      if (irkHands != null) { irkHands.talk = false; irkHands.smile = 0.35f; }
      vial.SetActive(false);
      Sfx.Play("found", 0.7f, 1f);

      // -- she walks away over the ash --
      FilmCam(new Vector3(6f, 3f, -4f), new Vector3(-4f, 1.4f, 4f), 55f);
      if (irkModel != null) irkModel.SetWalking(true);
      FilmNote("She walks out over the ash as if it were a road, and does not look back.");
      yield return FilmRun(6.5f, k => {
        if (irk != null) {
          // She moves at a steady, un-eased pace down to the ash height of -0.8, facing a fixed
          // -72° yaw the whole way.
          irk.transform.localPosition = Vector3.Lerp(new Vector3(0f, 0.3f, 3.9f), new Vector3(-26f, -0.8f, 12f), k);
          irk.transform.localRotation = Quaternion.Euler(0f, -72f, 0f);
        }
        filmLook = Vector3.Lerp(new Vector3(-4f, 1.4f, 4f), new Vector3(-20f, 1f, 10f), Ease(k));
        // The light follows 2.4 above her; if irk is null, it sits at 2.4 above the origin of FR.
        irkLight.transform.localPosition = (irk != null ? irk.transform.localPosition : Vector3.zero) + Vector3.up * 2.4f;
      });
      FilmNote(null);
      FilmEnd();
    }
  }
}
