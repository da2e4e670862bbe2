/*
 * Plays the story films and stages the summit film. FilmForBeat maps a beat id to a scene name and
 * checks that nothing else is showing and that the map fits. It then hands PlayFilm a callback
 * that opens the beat once the film finishes. FilmNisir builds the summit set under FR from shared
 * helpers, then steps through timed shots with FilmRun, FilmSay and FilmWait, driving the shared
 * fields filmPos, filmLook, filmShake and filmWhite inside each shot. FilmNisirRitual wraps that
 * film: it sets ritualBusy and filmHero, runs it, clears both and then records the quest stage and
 * uses the item.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

namespace DragonWars
{
public partial class Game : MonoBehaviour
{
    /// <summary>Starts the film for a story beat, if it has one and may play
    /// here; the beat opens when the film ends.</summary>
    bool FilmForBeat(Beat b)
    {
        // Any id not in this chain yields null, and the next line then returns false without
        // starting a film.
        string scene = b.id == "dwarvesawake" ? "dwarves" :
                       b.id == "sword" ? "sword" :
                       b.id == "byzcamp99" ? "camp" :
                       b.id == "dilmun" ? "escape" :
                       b.id == "mountain" ? "fall" :
                       b.id == "irkallafree" ? "irkalla" :
                       b.id == "sunken" ? "sunken" :
                       b.id == "dwarfvalley" ? "valley" : null;
        // Only one film at a time, and none while the arena or the pit is on; false means nothing
        // was started.
        if (scene == null || filmOn || arenaOn || pitOn) return false;
        // The escape film needs cameFromMap to be exactly 71; any other value skips it.
        if (scene == "escape" && cameFromMap != 71) return false;
        // A null map fails this check as well as a different id, so irkalla plays only on
        // FinalMapId.
        if (scene == "irkalla" && (map == null || map.id != FinalMapId)) return false;
        if (scene == "irkalla") Debug.Log("[Story] irkallafree: starting her film");
        // Irkalla gets its own callback because IrkallaGone must run before the beat is opened.
        if (scene == "irkalla") return PlayFilm(scene, () =>
        {
            IrkallaGone();
            // The start time is read from the unscaled clock, so a changed Time.timeScale does not
            // skew it.
            beat = b; beatStart = Time.unscaledTime; beatOpenFlag = true; beatReplay = false;
            // Unlike the other callbacks, the sting here always gets 1f as its third argument,
            // milestone or not.
            Say(b.title + "."); Sfx.Play(b.sting, 0.8f, 1f);
        });
        // These two map checks sit after the irkalla branch, but each tests only its own scene, so
        // the order does not change the outcome.
        if (scene == "dwarves" && (map == null || map.id != 86)) return false;
        if (scene == "sword" && (map == null || map.id != FinalMapId)) return false;
        // The sunken callback may first set the party down: only when the map id is 92 and
        // filmReel is false.
        if (scene == "sunken") return PlayFilm(scene, () =>
        {
            if (map != null && map.id == 92 && !filmReel)
            { Pose(1, 3, 0); Debug.Log("[Film] sunken: party set down at 1,3 facing the clam"); }
            beat = b; beatStart = Time.unscaledTime; beatOpenFlag = true; beatReplay = false;
            Say(b.title + "."); Sfx.Play(b.sting, 0.8f, b.milestone ? 1f : 0.55f);
        });
        // Dwarves, sword, camp, escape, fall and valley all share this callback; PlayFilm's result
        // is returned as it is.
        return PlayFilm(scene, () =>
        {
            beat = b; beatStart = Time.unscaledTime; beatOpenFlag = true; beatReplay = false;
            Say(b.title + "."); Sfx.Play(b.sting, 0.8f, b.milestone ? 1f : 0.55f);
        });
    }

    /// <summary>The name the film uses for the lead hero: the one set for it,
    /// else the first living hero who was not summoned.</summary>
    string FilmHeroName()
    {
        // A set filmHero always wins over the party scan; FilmNisirRitual sets one for the length
        // of its film.
        if (!string.IsNullOrEmpty(filmHero)) return filmHero;
        // Party order decides the choice, and null slots, dead heroes and summoned heroes are
        // passed over.
        foreach (Hero h in party)
            if (h != null && h.Alive && !h.summoned) return h.name;
        // Fallback phrase, so the film's sentence still reads when no hero qualifies.
        return "The first of you";
    }

    /// <summary>Lit rock for the film: noise-textured and tiling.</summary>
    static Material FilmRock(Color c, int seed, float tile)
    {
        // The seed picks the noise texture, and tile repeats it tile times on each axis; 3f gives
        // a 3 by 3 tiling.
        Material m = new Material(Shader.Find("Standard")) { mainTexture = PitRockTex(seed), color = c,
                                                             mainTextureScale = new Vector2(tile, tile) };
        // A low smoothness keeps the rock matte under the film lights.
        m.SetFloat("_Glossiness", 0.08f);
        return m;
    }

    /// <summary>Sets a light's intensity; a flickering light gets its
    /// flicker base instead.</summary>
    void FilmFlickerSet(Light l, float v)
    {
        // A flickering light keeps its base intensity in filmFlickerBase at the same index as in
        // filmFlicker, so the value is stored there rather than written to the light.
        int i = filmFlicker.IndexOf(l);
        // A null light that is not in the list is ignored.
        if (i >= 0) filmFlickerBase[i] = v; else if (l != null) l.intensity = v;
    }

    /// <summary>A one-shot burst of motes thrown out of a hemisphere.</summary>
    ParticleSystem FilmBurst(Vector3 pos, Color c, float speed, float size, float life, float gravity)
    {
        ParticleSystem ps = FilmMotes(pos, c, 0f, 0.08f, speed, size, life, gravity);
        // Module structs from ParticleSystem write through to the system, so setting shape here
        // changes the emitter.
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Hemisphere;
        // Turns the hemisphere by -90 degrees about X so its dome faces a different way from its
        // default.
        shape.rotation = new Vector3(-90f, 0f, 0f);
        return ps;
    }

    /// <summary>Gives a sword a soft halo and drifting motes that follow it.</summary>
    FilmSwordAura FilmSwordShimmer(GameObject sword, float len, float rate = 70f)
    {
        Color c = new Color(0.62f, 0.82f, 1f);
        // The halo starts with zero alpha, and its size scales with len: len 1 gives 1.5 by 3.3,
        // len 2 gives 3 by 6.6.
        GameObject halo = FilmHalo(Vector3.zero, new Vector2(1.5f * len, 3.3f * len),
                                   new Color(c.r, c.g, c.b, 0f), Vector3.zero);
        ParticleSystem ps = FilmMotes(Vector3.zero, new Color(0.85f, 0.93f, 1f), rate,
                                      0.28f * len, 1.1f, 0.07f, 0.9f, -0.04f);
        // The aura is added to the sword itself and gets the camera, halo, motes, material and
        // rate it works on.
        var a = sword.AddComponent<FilmSwordAura>();
        a.cam = cam; a.halo = halo.transform; a.motes = ps.transform;
        // Renderer.material hands back the renderer's own instance, so colour changes reach only
        // this halo.
        a.mat = halo.GetComponent<Renderer>().material; a.c = c; a.len = len; a.ps = ps; a.rate = rate;
        return a;
    }

    /// <summary>The faceless statue: plinth, robe, raised arms with open
    /// palms, head and a two-sided halo. headAt is where its head is.</summary>
    Transform FilmColossus(Vector3 p, float s, Material m, Material haloMat, out Vector3 headAt)
    {
        // Every part is placed relative to T in units of s, so s scales the whole statue; p is in
        // FR's local space.
        Transform T = new GameObject("The faceless god").transform;
        T.SetParent(FR, false);
        T.localPosition = p;
        FilmBox(new Vector3(0f, 0.6f * s, 0f), new Vector3(7f * s, 1.2f * s, 6f * s), m, T);
        FilmBox(new Vector3(0f, 0.2f * s, -0.6f * s), new Vector3(9f * s, 0.4f * s, 8.4f * s), m, T);
        PitObj("Robe", T, PitCone(2.7f * s, 1.5f * s, 1.2f * s, 9f * s, 16, true, false, 4f), m);
        FilmPrim(PrimitiveType.Sphere, new Vector3(0f, 8.9f * s, 0f), new Vector3(5.6f * s, 3f * s, 3f * s), m, T);
        // sd mirrors each arm left and right; the upper arm leans 28 degrees, the forearm 82
        // degrees, reaching toward -z to a flattened palm sphere at -3.9s.
        foreach (float sd in new float[] { -1f, 1f })                 // the risen arms + open palms
        {
            FilmPrim(PrimitiveType.Capsule, new Vector3(sd * 2.5f * s, 7.9f * s, -0.5f * s), new Vector3(1.1f * s, 1.6f * s, 1.1f * s), m, T).transform.localRotation = Quaternion.Euler(28f, 0f, sd * -8f);
            FilmPrim(PrimitiveType.Capsule, new Vector3(sd * 2.7f * s, 6.6f * s, -2.2f * s), new Vector3(0.95f * s, 1.5f * s, 0.95f * s), m, T).transform.localRotation = Quaternion.Euler(82f, 0f, 0f);
            FilmPrim(PrimitiveType.Sphere, new Vector3(sd * 2.7f * s, 6.75f * s, -3.9f * s), new Vector3(1.7f * s, 0.5f * s, 1.9f * s), m, T);
        }
        FilmPrim(PrimitiveType.Capsule, new Vector3(0f, 10.4f * s, 0f), new Vector3(1.2f * s, 0.8f * s, 1.2f * s), m, T);
        FilmPrim(PrimitiveType.Sphere, new Vector3(0f, 11.8f * s, 0f), new Vector3(2.2f * s, 2.7f * s, 2.3f * s), m, T);
        FilmPrim(PrimitiveType.Sphere, new Vector3(0f, 11.9f * s, 0.5f * s), new Vector3(3f * s, 3.3f * s, 2.6f * s), m, T);
        // Two rings 0.02s apart, turned +90 and -90 degrees about X, give a halo that shows from
        // both sides.
        GameObject halo = PitObj("Halo", T, PitRing(2.5f * s, 3f * s, 0f, 56), haloMat);
        halo.transform.localPosition = new Vector3(0f, 11.9f * s, 0.9f * s);
        halo.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        GameObject halo2 = PitObj("Halo back", T, PitRing(2.5f * s, 3f * s, 0f, 56), haloMat);
        halo2.transform.localPosition = new Vector3(0f, 11.9f * s, 0.92f * s);
        halo2.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        // headAt sits at 11.7s, just under the head sphere's centre at 11.8s; with s = 1.55 that
        // is about 18.1 above p.
        headAt = p + new Vector3(0f, 11.7f * s, 0f);
        return T;
    }

    /// <summary>The summit film: the party climbs to the statue, the sword is
    /// raised and the storm charges every hero.</summary>
    IEnumerator FilmNisir()
    {
        FilmBegin("nisir", true, 2, false);
        Color dusk = new Color(0.13f, 0.15f, 0.21f);
        // Fog, ambient light and the camera background share the dusk tone, so the far edge of the
        // set fades into the sky.
        RenderSettings.fogColor = dusk; RenderSettings.fogDensity = 0.0055f;
        RenderSettings.ambientLight = new Color(0.27f, 0.30f, 0.40f);
        cam.backgroundColor = dusk;
        Material rock = FilmRock(new Color(0.50f, 0.52f, 0.60f), 7, 3f);
        Material hewn = FilmRock(new Color(0.30f, 0.31f, 0.38f), 3, 3f);   // the road, the plinth and the spires
        Material ice = FilmRock(new Color(0.82f, 0.84f, 0.90f), 12, 5f);   // the statue and the standing stones
        Material haloMat = FilmGlow(new Color(0.75f, 0.85f, 1f), 0.15f);
        PitObj("Summit", FR, FilmDisc(26f, 0f, 40, 5f), rock);
        PitObj("Summit side", FR, PitCone(19f, 26f, -44f, 0f, 40, false, false, 8f), hewn);
        // Two large cloud sheets lie below the summit, at -17 and -22, to fill the view beneath
        // the rim.
        HallQuad(FR, new Vector3(0f, -17f, 0f), new Vector3(90f, 0f, 0f), new Vector2(1000f, 1000f),
                 PitSprite(PitCloudTex(), new Color(0.62f, 0.66f, 0.78f, 0.95f), 2990));
        HallQuad(FR, new Vector3(60f, -22f, 40f), new Vector3(90f, 40f, 0f), new Vector2(900f, 900f),
                 PitSprite(PitCloudTex(), new Color(0.40f, 0.43f, 0.55f, 0.9f), 2989));
        // Each of the 24 steps is 0.5 lower and 0.9 further toward -z; the last, i = 23, sits at y
        // -11.75, z -47.1.
        for (int i = 0; i < 24; i++)                                       // the hewn road down the slope
            FilmBox(new Vector3(0f, -0.25f - i * 0.5f, -26.4f - i * 0.9f),
                    new Vector3(5.5f, 0.5f, 1f), hewn, null);
        // A fixed seed lays out the same spires on every play; any extra or removed NextDouble
        // call shifts every spire after it.
        System.Random rr = new System.Random(74);
        for (int i = 0; i < 16; i++)                                       // rock spires around the rim
        {
            // Each spire gets its own 1/16 slice of the circle, pushed up to 0.6 of a slice
            // further round.
            float a = (i + (float)rr.NextDouble() * 0.6f) / 16f * Mathf.PI * 2f;
            float r = 21f + (float)rr.NextDouble() * 4f;
            // Spires are left out near the -z axis, where the road comes up, and near +z, where
            // the statue stands; at a ≈ 0, sin is 0 and cos is 1, so the second test skips it.
            if (Mathf.Abs(Mathf.Sin(a)) < 0.3f && Mathf.Cos(a) < 0) continue;
            if (Mathf.Abs(Mathf.Sin(a)) < 0.35f && Mathf.Cos(a) > 0) continue;
            GameObject ob = PitObj("Spire", FR, PitCone(2.2f + (float)rr.NextDouble() * 2.2f, 0.5f + (float)rr.NextDouble() * 0.9f, -2f, 5f + (float)rr.NextDouble() * 8f, 5, false, false, 2f), hewn);
            ob.transform.localPosition = new Vector3(Mathf.Sin(a) * r, 0f, Mathf.Cos(a) * r);
            ob.transform.localRotation = Quaternion.Euler((float)rr.NextDouble() * 12f - 6f, (float)rr.NextDouble() * 360f, (float)rr.NextDouble() * 12f - 6f);
        }
        for (int i = 0; i < 10; i++)                                       // a ring of standing stones
        {
            // Ten stones, 36 degrees apart on radius 9, around the point (0, 2), the same centre
            // as the shrine ring.
            float a = i / 10f * Mathf.PI * 2f;
            GameObject ob = FilmBox(new Vector3(Mathf.Sin(a) * 9f, 0.9f, 2f + Mathf.Cos(a) * 9f),
                                    new Vector3(0.9f, 1.8f, 0.6f), ice, null);
            // Yaw by the angle in degrees, so each stone keeps the same facing relative to the
            // centre.
            ob.transform.localRotation = Quaternion.Euler(0f, a * Mathf.Rad2Deg, 0f);
        }
        GameObject shrineRing = PitObj("Shrine ring", FR, PitRing(8.4f, 8.7f, 0f, 64), haloMat);
        // Lifted 0.04 above the ground disc, so the ring does not flicker against it.
        shrineRing.transform.localPosition = new Vector3(0f, 0.04f, 2f);
        shrineRing.transform.localRotation = Quaternion.Euler(180f, 0f, 0f);
        // The statue stands at z 15, and head receives its head point for the later camera aims
        // and bolts.
        FilmColossus(new Vector3(0f, 0f, 15f), 1.55f, ice, haloMat, out Vector3 head);
        FilmSun(new Vector3(38f, 200f, 0f), new Color(0.55f, 0.62f, 0.85f), 0.55f);
        Light godLight = FilmLight(new Vector3(0f, 9f, 6f), new Color(0.6f, 0.72f, 1f), 40f, 0.5f, false);
        AudioSource wind = FilmSound("WIND_Storm_Blowing_Howling_03_loop_mono", 0.4f, 0.9f, true);
        List<GameObject> heroes = FilmParty(new Vector3(0f, 0f, -23f), 0f, 1.15f);
        // from holds the start spots that FilmWalk moves the heroes away from.
        List<Vector3> from = FilmSpots(heroes);
        FilmNote("Nisir. The last steps of the mountain, above the clouds.", null);
        FilmCam(new Vector3(2.2f, -1.6f, -34f), new Vector3(0f, 9f, 12f), 58f, true);
        FilmSound("THUNDER_Clap_Rumble_03_stereo", 0.3f, 0.6f, false);
        // k is the shot's progress; the camera climbs from y -1.6 to 1.5 while the party walks.
        yield return FilmRun(6.5f, k =>
        {
            FilmWalk(heroes, from, new Vector3(0f, 0f, 9f), k, true);
            filmPos = Vector3.Lerp(new Vector3(2.2f, -1.6f, -34f), new Vector3(1.2f, 1.5f, -27.5f), Ease(k));
        });
        // The spots are read again, so the second walk begins where the first ended.
        from = FilmSpots(heroes);
        FilmNote("At the summit the Universal God waits, as it has always waited: without a face, and with open hands.", null);
        FilmCam(new Vector3(-15f, 3f, -12f), new Vector3(0f, 6f, 13f), 50f, true);
        yield return FilmRun(7.5f, k =>
        {
            float e = Ease(k);
            FilmWalk(heroes, from, new Vector3(0f, 0f, 11f), k, true);
            filmPos = Vector3.Lerp(new Vector3(-15f, 3f, -12f), new Vector3(-9f, 13f, -2f), e);
            // The view slides from the statue's body up to its head as the camera rises.
            filmLook = Vector3.Lerp(new Vector3(0f, 6f, 13f), head, e);
        });
        FilmNote(null, null);
        // With 5 heroes the lead is index 2; with 4 it is also index 2. An empty party uses (0, 0,
        // -3), and the hero loop below then does nothing.
        int lead = heroes.Count / 2;                                         // the lead: the middle of the party
        Vector3 lp = heroes.Count > 0 ? heroes[lead].transform.localPosition : new Vector3(0f, 0f, -3f);
        FilmCam(new Vector3(lp.x + 2.6f, 1.5f, lp.z - 4.2f), lp + new Vector3(0f, 2.2f, 1f), 48f, true);
        yield return FilmSay(null, FilmHeroName() + " draws the Sword of Freedom and lifts it before the faceless god.");
        GameObject sword = MakeRitualSword(FR);
        Transform st = sword.transform;
        st.localScale = Vector3.one * 1.5f;
        Light swordLight = sword.GetComponentInChildren<Light>();
        swordLight.range = 12f;
        ParticleSystem motes = FilmMotes(lp + new Vector3(0f, 3.4f, 0.6f), new Color(0.75f, 0.88f, 1f), 0f, 0.25f, 2.4f, 0.09f, 0.9f, 0f);
        // rate is a module struct that writes through, so the shots below can set rateOverTime on
        // it directly.
        var rate = motes.emission;
        FilmSound("THUNDER_Clap_Rumble_01_stereo", 0.35f, 0.55f, false);
        yield return FilmRun(3.2f, k =>
        {
            float e = Ease(k);
            // The sword rises from 1.3 to 3.1 above the lead while turning 200 degrees in all.
            st.localPosition = Vector3.Lerp(lp + new Vector3(0.1f, 1.3f, 0.35f), lp + new Vector3(0f, 3.1f, 0.6f), e);
            st.localRotation = Quaternion.Euler(0f, k * 200f, 0f);
            swordLight.intensity = 0.6f + 2.4f * e;
            filmShake = 0.004f + 0.01f * e;
            rate.rateOverTime = 120f * e;
            filmPos = Vector3.Lerp(new Vector3(lp.x + 2.6f, 1.5f, lp.z - 4.2f), new Vector3(lp.x + 1.8f, 1.2f, lp.z - 5.4f), e);
            filmLook = st.localPosition + Vector3.up * 0.6f;
        });
        // filmSkipAll ends the strikes early. The radius shrinks 30, 24, 18, so each bolt lands
        // nearer; round 0 hits near (19.3, 0, 22.9).
        for (int round = 0; round < 3 && !filmSkipAll; round++)              // three strikes, nearer each time
        {
            float az = round * 2.1f + 0.7f;
            float r = 30f - round * 6f;
            Vector3 gp = new Vector3(Mathf.Sin(az) * r, 0f, Mathf.Cos(az) * r);
            FilmBolt(gp + new Vector3(4f, 95f, -6f), gp, 0.5f + 0.2f * round, 6f, 0.30f, 8f + 5f * round, true);
            // Max keeps any brighter flash already in progress from being lowered.
            filmWhite = Mathf.Max(filmWhite, 0.2f + 0.1f * round);
            filmShake = 0.03f + 0.02f * round;
            if (SkyDirector.Active != null) SkyDirector.Active.Strike(0.8f);
            FilmSound(round % 2 == 0 ? "THUNDER_Clap_Rumble_01_stereo" : "THUNDER_Clap_Rumble_03_stereo", 0.45f + 0.2f * round, UnityEngine.Random.Range(0.75f, 0.95f), false);
            // The shot finishes before round increments, so the lambda sees this round's value.
            yield return FilmRun(1.1f, k =>
            {
                swordLight.intensity = 3f + 2f * Mathf.PingPong(k * 6f, 1f);
                st.localRotation = Quaternion.Euler(0f, st.localEulerAngles.y + 260f * Time.unscaledDeltaTime, 0f);
                // (round + k) / 3 runs from 0 to 1 across the three strikes, so the halo's
                // emission rises from 0.15 to 0.55.
                haloMat.SetColor("_EmissionColor", new Color(0.75f, 0.85f, 1f) * (0.15f + 0.4f * (round + k) / 3f));
            });
        }
        FilmCam(new Vector3(0.6f, 0.7f, lp.z - 7.5f), new Vector3(0f, 9f, 12f), 62f, false);
        // Unity's bool check is false for a null or destroyed source, so only a live wind is
        // quietened.
        if (wind) wind.volume *= 0.3f;                                   // the mountain holds its breath
        yield return FilmRun(1.6f, k =>
        {
            swordLight.intensity = 5f + 6f * k;
            swordLight.range = 12f + 10f * k;
            rate.rateOverTime = 120f + 300f * k;
            filmShake = 0.003f;
            haloMat.SetColor("_EmissionColor", new Color(0.75f, 0.85f, 1f) * (0.6f + 1.4f * k));
            godLight.intensity = 0.5f + 2.5f * k;
        });
        // tip lies 2 above the sword's position at this moment, which is the top of its raise.
        Vector3 tip = st.localPosition + Vector3.up * 2f;
        // A bolt from the sky to just above the statue's head, then one from there to the blade
        // tip.
        FilmBolt(head + new Vector3(3f, 120f, 8f), head + new Vector3(0f, 3.5f, 1.2f), 2.6f, 9f, 1f, 40f, true);
        FilmBolt(head + new Vector3(0f, 3.5f, 1.2f), tip, 2.2f, 2.5f, 1f, 60f, true);
        // Four bolts strike points on radius 22, 5 above the summit.
        foreach (float peakAngle in new[] { 0.9f, 2.4f, 3.9f, 5.2f })    // the mountain's peaks answer
        {
            Vector3 pk = new Vector3(Mathf.Sin(peakAngle) * 22f, 5f, Mathf.Cos(peakAngle) * 22f);
            FilmBolt(pk + new Vector3(0f, 90f, 0f), pk, 0.9f, 7f, 0.6f, 20f, true);
        }
        filmWhite = 1f;
        filmShake = 0.4f;
        if (SkyDirector.Active != null) { SkyDirector.Active.Strike(2f); SkyDirector.Active.Strike(1.5f); }
        FilmSound("THUNDER_Clap_Rumble_01_stereo", 1f, 1f, false);       // the whole mountain answers
        FilmSound("THUNDER_Clap_Rumble_02_stereo", 0.9f, 0.8f, false);
        FilmSound("EXPLOSION_Medium_Impact_Rumble_Tail_mono", 0.8f, 0.9f, false);
        Sfx.Play("whoosh", 0.8f, 0.5f);
        // filmBase is added because lp is in the set's local space.
        StartCoroutine(ShockRing(filmBase + new Vector3(lp.x, 0.06f, lp.z), 22f, 1.8f));
        haloMat.SetColor("_EmissionColor", new Color(0.8f, 0.9f, 1f) * 4f);
        godLight.intensity = 6f;
        swordLight.intensity = 30f;
        swordLight.range = 26f;
        rate.rateOverTime = 500f;
        yield return FilmWait(0.5f);
        // Each hero in turn gets an arc, a buff effect and a sound whose third argument rises 0.06
        // per hero; filmSkipAll stops the loop.
        for (int i = 0; i < heroes.Count && !filmSkipAll; i++)
        {
            Vector3 hp = heroes[i].transform.localPosition;
            FilmBolt(tip, hp + Vector3.up * 1.2f, 0.28f, 0.7f, 0.7f, 6f, false);   // an arc from the blade to each hero
            FilmFx("Prefabs/Combat/Magic/Buff/MagicBuffBlue", hp + Vector3.up * 0.15f, 1.3f, 4f);
            Sfx.Play("buff", 0.6f, 0.9f + i * 0.06f);
            // The model is looked up by the hero object's name, and a null result is skipped.
            FoeModel m = FilmModel(heroes[i].name);
            if (m != null) m.Hit();
            yield return FilmWait(0.16f);
        }
        FilmHeroesGlow(new Color(0.8f, 0.9f, 1f));
        FilmCam(new Vector3(-3.8f, 0.9f, lp.z - 3.4f), new Vector3(0.5f, 4.5f, 6f), 60f, true);
        yield return FilmRun(2.4f, k =>
        {
            // The blast settles: shake, sword light, god light and motes ease from their peak
            // values to calmer ones.
            filmShake = Mathf.Lerp(0.12f, 0f, k);
            swordLight.intensity = Mathf.Lerp(30f, 6f, k);
            godLight.intensity = Mathf.Lerp(6f, 2.2f, k);
            rate.rateOverTime = Mathf.Lerp(500f, 60f, k);
        });
        Sfx.Play("levelup", 0.9f, 1f);
        yield return FilmSay(null, "The lightning does not burn. It fills you: every one of you is charged with a power that is not of this world.");
        FilmCam(new Vector3(7f, 2.2f, -9f), new Vector3(0f, 8f, 12f), 55f, true);
        yield return FilmRun(3.5f, k =>
        {
            filmPos = Vector3.Lerp(new Vector3(7f, 2.2f, -9f), new Vector3(4f, 5f, -14f), Ease(k));
            // The sword comes back down from its raised spot to about hip height, the reverse of
            // the raise.
            st.localPosition = Vector3.Lerp(lp + new Vector3(0f, 3.1f, 0.6f), lp + new Vector3(0.1f, 1.5f, 0.35f), Ease(k));
            swordLight.intensity = Mathf.Lerp(6f, 2f, k);
            haloMat.SetColor("_EmissionColor", new Color(0.75f, 0.85f, 1f) * Mathf.Lerp(4f, 1f, k));
        });
        yield return FilmSay(null, "The storm lets go of the mountain. The blade still hums, and something far below the world has felt it.");
        FilmEnd();
    }

    /// <summary>Plays the summit film for a hero's sword, then charges the
    /// party, moves the quest on and uses the item.</summary>
    IEnumerator FilmNisirRitual(int heroIndex, int slot)
    {
        // ritualBusy stays true until the film's coroutine has returned.
        ritualBusy = true;
        // Set before the film so that FilmHeroName returns this hero's name.
        filmHero = party[heroIndex].name;
        Say(filmHero + " lifts the Sword of Freedom before the faceless god.");
        yield return FilmNisir();
        // FilmNisir ends by calling FilmEnd; this second call runs only if filmOn is still true
        // afterwards.
        if (filmOn) FilmEnd();
        filmHero = null;
        ritualBusy = false;
        Float("The party is charged with supernatural energy!", new Vector2(640f, 150f), new Color(0.85f, 0.93f, 1f), true, 1.3f);
        // The quest stage and ritualDone are written before the item is used, and using it is the
        // last step.
        questStage["swordraised"] = 1;
        ritualDone = true;
        UseItemHere(heroIndex, slot);
    }
}
}
