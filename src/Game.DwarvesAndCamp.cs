/*
 * Builds and plays two scripted cutscenes as coroutines: the waking of a petrified dwarf clan in
 * its hall, and a night view of a siege camp seen from a mountain ridge. Each one starts with
 * FilmBegin, sets fog and ambient light, builds its set from boxes, cones and materials, and
 * places named actors. It then yields through timed steps (FilmDolly, FilmRun, FilmWait, FilmSay)
 * and finishes with FilmEnd. The FilmRun lambdas run once per step with a progress value k. They
 * drive shared fields (filmPos, filmLook, filmFov, filmShake, filmBlack, filmWhite) that the
 * camera and screen effects read.
 */
namespace DragonWars
{
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
public partial class Game : MonoBehaviour
{
// ------------------------------ THE DWARVES ------------------------------

IEnumerator FilmDwarves()
{
    FilmBegin("dwarves", true, 0, false);
    var night = new Color(0.035f, 0.04f, 0.06f);
    RenderSettings.ambientLight = new Color(0.27f, 0.3f, 0.42f);
    RenderSettings.fogColor = night; RenderSettings.fogDensity = 0.011f; cam.backgroundColor = night;
    var mStone = FilmStone(new Color(0.44f, 0.44f, 0.48f), 5, 6f, 3f);
    var mFloor = new Material(Shader.Find("Standard"))
    {
        mainTexture = ProceduralArt.Flagstones(new Color(0.36f, 0.35f, 0.37f), 8),
        mainTextureScale = new Vector2(8, 16)
    };
    mFloor.SetFloat("_Glossiness", .25f);
    var mDark = FilmRock(new Color(0.58f, 0.58f, 0.6f), 12, 2f);
    var mWood = FilmMat(new Color(0.25f, 0.16f, 0.1f), .15f, 0f);
    var mGold = FilmMat(new Color(0.75f, 0.55f, 0.2f), .6f, .7f);
    var mFire = FilmMat(new Color(0.5f, 0.1f, 0.08f), .1f, 0f);
    // The clanhall itself: a long narrow cave, pillars, walkways, braziers.
    FilmBox(new Vector3(0, -0.15f, 12), new Vector3(24, .3f, 52), mFloor);
    FilmBox(new Vector3(0, 10.15f, 12), new Vector3(24, .3f, 52), mStone);
    FilmBox(new Vector3(-12, 5, 12), new Vector3(.6f, 10, 52), mStone);
    FilmBox(new Vector3(12, 5, 12), new Vector3(.6f, 10, 52), mStone);
    FilmBox(new Vector3(0, 5, 38), new Vector3(24, 10, .6f), mStone);
    FilmBox(new Vector3(0, 5, -14), new Vector3(24, 10, .6f), mStone);
    // Three parallel lists share one index per brazier: the emitter, its light, and its z
    // position. Four z values times two sides gives eight braziers, and the wake loop below relies
    // on all three lists staying aligned.
    var fires = new List<ParticleSystem>(); var fireLights = new List<Light>(); var fireZ = new List<float>();
    foreach (float z in new[] { -6f, 4f, 14f, 24f })
        foreach (int side in new[] { -1, 1 })
        {
            // pillars, ringed with stone and gold
            PitObj("Pillar", FR, PitCone(1, 1f, 0, 10, 8, false, false, 3f), mStone)
                .transform.localPosition = new Vector3(side * 7.5f, 0, z);
            // Three stone rings go up each pillar. The middle ring at y = 5 is gold; the exact
            // float compare works because y comes straight from the array literal.
            foreach (float y in new[] { 1.2f, 5f, 8.8f })
                FilmBox(new Vector3(side * 7.5f, y, z), new Vector3(2.3f, .35f, 2.3f), y == 5 ? mGold : mStone);
            HallQuad(FR, new Vector3(side * 6.4f, 6.2f, z), new Vector3(0, -side * 90, 0), new Vector2(1.5f, 4.4f), mFire);
            // a brazier on a stand: fire plus a warm light
            Vector3 br = new Vector3(side * 5f, 0, z + 2.5f);
            FilmBox(br + Vector3.up * 0.55f, new Vector3(.6f, 1.1f, .6f), mStone);
            FilmPrim(PrimitiveType.Cylinder, br + Vector3.up * 1.2f, new Vector3(1.05f, .12f, 1.05f), mGold);
            // The fire is created here but stays unlit until the crack wave passes it. The wave
            // loop treats an emission rate below 1 as not yet lit.
            var pf = PitEmitter(FR, br + Vector3.up * 1.32f, .14f, 0, new Vector2(.5f, 1.1f), new Vector2(.4f, .8f),
                2.4f, PitGrad(new Color(1f, .95f, .6f), new Color(1f, .5f, .1f), new Color(.5f, .08f, .02f), .9f), -.02f, false);
            fires.Add(pf);
            fireLights.Add(FilmLight(br + Vector3.up * 2.4f, new Color(1f, .6f, .3f), 19f, 0f, true));
            // The brazier sits 2.5 ahead of its pillar, so the fire z values are -3.5, 6.5, 16.5
            // and 26.5.
            fireZ.Add(br.z);
        }
    // wooden walkways along both walls
    foreach (int side in new[] { -1, 1 })
    {
        FilmBox(new Vector3(side * 9.6f, 0.8f, 12), new Vector3(1.4f, .14f, 22), mWood);
        for (int i = 0; i < 6; i++) FilmBox(new Vector3(side * 9.6f, .4f, 2 + i * 4f), new Vector3(1.2f, .8f, .2f), mWood);
    }
    FilmBox(new Vector3(0, .3f, 32), new Vector3(14, .6f, 8), mStone);       // the dais
    FilmBox(new Vector3(0, .75f, 33.5f), new Vector3(9, .3f, 5), mStone);
    FilmBox(new Vector3(0, 1.6f, 35.6f), new Vector3(2.4f, 1.4f, 1.8f), mStone);    // the throne
    FilmBox(new Vector3(0, 4, 36.6f), new Vector3(2.8f, 5.4f, .5f), mStone);
    FilmBox(new Vector3(0, 6.9f, 36.6f), new Vector3(3.4f, .5f, .7f), mGold);
    var moon = FilmLight(new Vector3(0, 8, 4), new Color(.45f, .55f, .9f), 34f, 1.9f);
    var moon2 = FilmLight(new Vector3(0, 8, 26), new Color(.45f, .55f, .9f), 34f, 1.6f);
    // The clan, turned to stone.
    var clan = new List<FilmStatue>(); var clanZ = new List<float>();
    string[] clanBreeds = { "DWF_Heavy_Infantry_A_red", "DWF_Worker_A_brown", "DWF_Spearman_A_tan",
        "DWF_Priest_A_red", "DWF_Light_Infantry_A_brown", "DWF_Archer_A_tan", "DWF_Worker_B_red",
        "DWF_Heavy_Infantry_B_tan", "DWF_Light_Infantry_B_red", "DWF_Spearman_B_brown" };
    for (int i = 0; i < 26; i++)
    {
        // Statues alternate sides and step outward by i % 3. For example, i = 0 gives x = -1.9, i
        // = 1 gives 2.8 and i = 5 gives 3.7; the x < 0 test below then turns each one to face
        // inward.
        float x = (i % 2 == 0 ? -1f : 1f) * (1.9f + (i % 3) * 0.9f);
        // Each pair shares a row 2.5 apart, and the right-hand statue sits 0.9 further back. i = 0
        // lands at z = -3 and i = 25 at z = 27.9.
        float zz = -3f + (i / 2) * 2.5f + (i % 2) * .9f;
        string name = "Clan" + i;
        FilmActor(name, clanBreeds[i % clanBreeds.Length],
            new Vector3(x, 0, zz), (x < 0 ? 90f + (i % 4) * 14f : -90f - (i % 4) * 14f), 1.38f + (i % 3) * .04f);
        var st = FilmPetrify(name, mDark);
        // FilmPetrify can return null. Only non-null statues are kept, and each is added together
        // with its z, so clan and clanZ stay index-aligned.
        if (st != null) { clan.Add(st); clanZ.Add(zz); }
    }
    // The chieftain, in front of everyone, back to us.
    FilmActor("Chief", "DWF_Heavy_Infantry_B_red", new Vector3(0, .9f, 33.4f), 180f, 2f);
    var chiefStone = FilmPetrify("Chief", mDark);
    // A single dust burst is reused: it is moved onto each waking statue before Emit, rather than
    // one being made per statue.
    var dustFx = FilmBurst(Vector3.zero, new Color(.7f, .7f, .72f), 2.4f, .35f, 1.3f, .5f);
    FilmParty(new Vector3(0, 0, -9f), 0f, 1.15f);
    FilmSound("WIND_Storm_Blowing_Howling_03_loop_mono", .12f, .5f, true);   // the high wind on the ridge
    FilmNote("The Clanhall. The clan stands exactly as it stood on the day the spell took it.");
    yield return FilmDolly(7f, new Vector3(.4f, 5.5f, -11f), new Vector3(0, 1.5f, 12),
        new Vector3(-.3f, 1.5f, -1), new Vector3(.6f, 1.2f, 14), 62, 56);
    // --- the stone cracking: the whole clan begins to move again
    FilmNote();
    FilmSound("DESTRUCTION_Rocks_01_mono", .9f, .9f); FilmSound("EXPLOSION_Long_Distant_Impact_Rumble_mono", .6f, 1f, false);
    filmShake = .07f;
    FilmNote("A shudder runs the length of the hall. The stone is letting go.");
    FilmCam(new Vector3(0, 2f, -7f), new Vector3(0, 1.2f, 6), 60, true);
    yield return FilmRun(8f, k =>
    {
        // The wave front runs from -6 at k = 0 to 38 at k = 1 (-6 + 44k). At k = 0.5 it reaches
        // 16, so every statue and fire with z below 16 has woken by then.
        float wave = -6f + k * (6f - -6f + 32f);                 // the crack runs down the hall
        // Max keeps a small steady rumble without cutting short a stronger jolt that a wake set on
        // an earlier frame.
        filmShake = Mathf.Max(filmShake, 0.012f);
        // The awake check keeps the dust, sound and jolt to statues that have not yet been woken.
        for (int i = 0; i < clan.Count; i++)
            if (!clan[i].awake && clanZ[i] < wave)
            {
                FilmWake(clan[i]);
                dustFx.transform.localPosition = clan[i].g.transform.localPosition + Vector3.up * 0.9f;
                dustFx.Emit(26);
                Sfx.Play("chop", 0.7f, .55f + (i % 4) * .06f);
                filmShake = 0.035f;
            }
        // Setting the rate to 40 makes the below-1 test fail from then on, so each brazier is lit,
        // flickered and sounded only once.
        for (int i = 0; i < fires.Count; i++)
            if (fireZ[i] < wave && fires[i].emission.rateOverTime.constant < 1f)
            {
                var em = fires[i].emission; em.rateOverTime = 40;
                FilmFlickerSet(fireLights[i], 2.6f); Sfx.Play("fire", 0.35f, 1.2f);
            }
        // Over the run the hall warms from cold moonlight toward firelight while both moon lights
        // dim.
        RenderSettings.ambientLight = Color.Lerp(new Color(.27f, .3f, .42f), new Color(.52f, .44f, .38f), k);
        moon.intensity = Mathf.Lerp(1.9f, 0.8f, k); moon2.intensity = Mathf.Lerp(1.6f, 0.7f, k);
        filmPos = Vector3.Lerp(new Vector3(0, 2, -7), new Vector3(0, 2.6f, 20), k);
        filmLook = Vector3.Lerp(new Vector3(0, 1.2f, 6), new Vector3(0, 2.2f, 33), Ease(k));
    });
    // Any statue the wave did not reach before the run ended is woken here, so the whole clan is
    // awake before the chief scene.
    foreach (var st in clan) FilmWake(st);
    // --- the chief wakes last and speaks ---
    FilmNote();
    FilmCam(new Vector3(-1.6f, 2.5f, 30.2f), new Vector3(0, 2.2f, 33.4f), 44, true);
    FilmLight(new Vector3(0, 4.2f, 31), new Color(1f, .75f, .5f), 12f, 2.2f, true);
    yield return FilmWait(.9f);
    FilmWake(chiefStone);
    // The same dust burst is moved to the chief's head height, with a larger emit of 60.
    dustFx.transform.localPosition = new Vector3(0, 2.2f, 33.4f); dustFx.Emit(60);
    Sfx.Play("chop", .9f, .45f); filmShake = .06f; filmWhite = .15f;
    yield return FilmWait(1.2f);
    var chiefFm = FilmModel("Chief");
    if (chiefFm != null) chiefFm.Attack();
    Sfx.Play("mroar", .7f, 1.1f);
    yield return FilmWait(.8f);
    // Cheers are staggered by 0.21 s per statue, so with all 26 statues present the last one
    // starts 5.25 s after the first.
    for (int i = 0; i < clan.Count; i++) if (clan[i].fm != null) clan[i].fm.Cheer(true, i * .21f);
    FilmSound("CROWD_Cheer_On_01_mono_loop", .4f, .75f, true);
    FilmCam(new Vector3(1.2f, 2.5f, 29.6f), new Vector3(0, 2.3f, 33.4f), 40f, true);
    // The sword counts as having the skull, so either item leads to the short "find our smith"
    // line.
    bool hasSword = Fl(15) || PartyHolds("Freedom Sw") || PartyHolds("Sword of Freedom");
    // A "-noskull" command-line argument forces the longer speech that sends the party after the
    // Skull of Roba.
    bool hasSkull = (PartyHolds("Skull") || hasSword) && Array.IndexOf(Environment.GetCommandLineArgs(), "-noskull") < 0;
    string guide = "\"Stone and silence... and then you. How long? No, do not tell me: I can count the dust on my beard. " +
        "The clan owes a debt, strangers, and dwarves pay what they owe. ";
    yield return FilmSay("THE CLAN CHIEF", guide + (hasSkull
        ? "Find our smith. He will know what to do with what you carry.\""
        : "Our smith can forge a blade that breaks any chain, but not from nothing: he needs the Skull of Roba, and that lies drowned in the sunken ruins. Bring it to his forge, and the debt is paid.\""));
    // coda: pans out over the whole hall, awake
    yield return FilmDolly(4.5f, new Vector3(0, 3.2f, 28), new Vector3(0, 1.2f, 14), new Vector3(0, 6.5f, 33), new Vector3(0, 1, 8), 58, 66);
    FilmEnd();
}

// ------------------------------- THE CAMP ------------------------------------

IEnumerator FilmCamp()
{
    // Clear-sky variant: ExponentialSquared fog at a low density keeps the distant ridges and
    // stars visible.
    FilmBegin("camp", true, 0, false);
    var night = new Color(0.035f, 0.045f, 0.09f);               // a clear night: stars, no fog
    RenderSettings.ambientLight = new Color(0.24f, 0.26f, 0.4f);
    RenderSettings.fogColor = night; RenderSettings.fogMode = FogMode.ExponentialSquared; RenderSettings.fogDensity = 0.0045f;
    cam.backgroundColor = night;
    var mRock = FilmRock(new Color(0.22f, 0.2f, 0.17f), 6, 20f);
    var mMount = FilmRock(new Color(0.3f, 0.3f, 0.34f), 3, 4f);
    var mTent = FilmMat(new Color(0.5f, 0.12f, 0.1f), .1f, 0f);
    var mTentL = FilmMat(new Color(0.55f, 0.48f, 0.36f), .1f, 0f);
    var mWood = FilmMat(new Color(0.22f, 0.15f, 0.1f), .1f, 0f);
    var mFire = FilmGlow(new Color(.6f, .1f, .08f), .25f);
    // The valley floor, the surrounding ridges, and far mountains.
    PitObj("Valley", FR, FilmDisc(320f, 0, 40, 10f), mRock);
    FilmBox(new Vector3(0, 7, -14f), new Vector3(120, 14, 22), mMount);                // ridgelines all around
    FilmBox(new Vector3(-9, 20, -16f), new Vector3(16, 14, 18), mMount);
    FilmBox(new Vector3(9, 20, -16f), new Vector3(16, 14, 18), mMount);
    FilmBox(new Vector3(0, 26, -16f), new Vector3(4, 10, 18), mMount);
    // A fixed seed gives the same layout on every run. One generator feeds the boulders, ridges,
    // stars and tents in order, so adding or removing a draw shifts everything after it.
    var r = new System.Random(99);
    for (int i = 0; i < 7; i++)
        PitObj("Boulder", FR, PitCone(1.1f + (float)r.NextDouble(), .5f, -.5f, 1.2f + (float)r.NextDouble() * 1.4f, 6, true, false, 2f), mMount)
            .transform.localPosition = new Vector3(-7 + i * 2.4f + (float)r.NextDouble(), 14, -4.4f + (float)r.NextDouble() * .8f);
    // Far ridges in an arc around the valley.
    for (int i = 0; i < 18; i++)
    {
        // k runs from -1.5 to 1.56 radians, spreading the ridges in an arc. At i = 0 a ridge sits
        // near x = -259, z = 77; near k = 0 it sits at x = 0, z = 300.
        float k = -1.5f + i * .18f;
        PitObj("Far ridge", FR, PitCone(30f + (float)r.NextDouble() * 20f, 2f, -2f, 40f + (float)r.NextDouble() * 50f, 7, true, false, 6f), mMount)
            .transform.localPosition = new Vector3(Mathf.Sin(k) * 260f, 0, 60f + Mathf.Cos(k) * 240f);
    }
    FilmBox(new Vector3(-60, 9, 250), new Vector3(150, 18, 6), mMount);                // the far ridge
    foreach (float x in new[] { -120f, -80f, -40f, 0f })
        FilmBox(new Vector3(x, 14, 250), new Vector3(9, 28, 9), mMount);
    FilmHalo(new Vector3(-60, 24, 262), new Vector2(190, 60), new Color(1f, .35f, .12f, .5f), Vector3.zero);   // the seam, red-hot
    // --- the sky: one bright star, its halo, and a field of stars ---
    FilmHalo(new Vector3(120, 110, 300), new Vector2(26, 26), new Color(.85f, .9f, 1f, .95f), Vector3.zero);  // that one star
    FilmHalo(new Vector3(120, 110, 301), new Vector2(90, 90), new Color(.5f, .6f, .9f, .3f), Vector3.zero);    // its halo
    for (int i = 0; i < 90; i++)   // a field of stars
        FilmHalo(new Vector3(-280 + (float)r.NextDouble() * 560, 60 + (float)r.NextDouble() * 170, 320), Vector2.one * (.8f + (float)r.NextDouble() * 1.4f), new Color(1, 1, 1, .9f), Vector3.zero);
    // --- the camp proper: tents in rows, and campfires
    for (int row = 0; row < 7; row++)
        for (int i = 0; i < 10; i++)
        {
            // Columns are 9 apart from -40.5 to 40.5 and rows 13 apart from z = 34, each with up
            // to 2 of random jitter.
            float x = (i - 4.5f) * 9f + (float)r.NextDouble() * 2f, zz = 34 + row * 13f + (float)r.NextDouble() * 2;
            // In the first two rows this drops the columns i = 4 and i = 5, whose |x| stays under
            // 7. Both random draws for x and z happen before the skip, so later positions do not
            // depend on it.
            if (Mathf.Abs(x) < 7f && row < 2) continue;     // leave the middle of the row for the road
            // When (row + i) % 3 is 0 the tent has four sides instead of six, and when (row + i) %
            // 4 is 0 it uses the lighter cloth.
            var tent = PitObj("Tent", FR, PitCone(2.3f, .08f, 0, 2.9f, (row + i) % 3 == 0 ? 4 : 6, true, false, 2f),
                (row + i) % 4 == 0 ? mTentL : mTent);
            tent.transform.localPosition = new Vector3(x, 0, zz);
            tent.transform.localRotation = Quaternion.Euler(0, (float)r.NextDouble() * 90, 0);
            // Columns 1, 4 and 7 get a campfire beside the tent. Only rows 0 to 2 add a real
            // light; farther rows get just the flame and glow halo.
            if (i % 3 == 1)
            {
                var fire = new Vector3(x + 4.2f, 0, zz + 1f);
                HallFlame(FR, fire + Vector3.up * 0.15f, 1.5f);          // a campfire on the ground
                FilmHalo(fire + Vector3.up * .7f, new Vector2(4.5f, 4.5f), new Color(1f, .55f, .2f, .35f), new Vector3(90, 0, 0));
                if (row < 3) FilmLight(fire + Vector3.up * 1.2f, new Color(1f, .55f, .25f), 16f, 1.8f, true);
            }
        }
    foreach (float x in new[] { -13f, 13f, -30f, 30f })
    {
        FilmBox(new Vector3(x, 3, 28), new Vector3(.14f, 6, .14f), mWood);     // banner poles
        HallQuad(FR, new Vector3(x + .8f, 4.9f, 28), Vector3.zero, new Vector2(1.5f, 2.2f), mFire);
    }
    // the command tent
    PitObj("Command tent", FR, PitCone(6f, .3f, 0, 6.5f, 8, true, false, 3f), mTent).transform.localPosition = new Vector3(0, 0, 36);
    FilmActor("Buck", "WK_Heavy_Infantry_B_black", new Vector3(0, 0, 27.4f), 180f, 2.5f);    // facing the recruits
    var recruits = new List<FoeModel>();
    for (int i = 0; i < 10; i++)
    {
        string n = "Recruit" + i;
        // Ten recruits stand in two rows of five, from x = -3.4 to 3.4 at z = 22.6 and 20.8. They
        // face 0 toward Buck, who faces 180.
        FilmActor(n, i % 2 == 0 ? "WK_Spearman_A_red" : "WK_Light_Infantry_A_red",
            new Vector3((i % 5 - 2) * 1.7f, 0, 22.6f - (i / 5) * 1.8f), 0f, 1.85f);
        // Only found models are kept, which is why the drill loop below calls Attack without a
        // null check.
        var fm0 = FilmModel(n); if (fm0 != null) recruits.Add(fm0);
    }
    FilmLight(new Vector3(0, 4f, 24.5f), new Color(1f, .6f, .3f), 18f, 2.2f, true);              // orders and firelight
    HallFlame(FR, new Vector3(4.6f, 0.15f, 25f), 1.8f);
    HallFlame(FR, new Vector3(-4.6f, 0.15f, 25f), 1.8f);
    FilmActor("Catapult", "WK_Catapult_red", new Vector3(-24, 0, 30), 5, 4.2f);            // fires at the city
    FilmActor("Catapult2", "WK_Catapult_red", new Vector3(26, 0, 44), -8, 4.2f);
    for (int i = 0; i < 6; i++)                                                            // the sentries
        FilmActor("Sentry" + i, i % 2 == 0 ? "WK_Heavy_Infantry_A_red" : "WK_Archer_A_red",
            new Vector3(-22 + i * 8.5f, 0, 31 + (i % 3) * 5), 150 + i * 35, 1.85f);
    FilmParty(new Vector3(0, 14f, -8.2f), 0f, .9f);                                        // the party, high on the ridge
    FilmLight(new Vector3(2, 16.5f, -9f), new Color(.6f, .68f, 1f), 9f, 1.6f);             // cold out of the crack
    FilmSound("FIRE_Campfire_Active_Smooth_01_loop_mono", .35f, 1f, true);
    FilmSound("WIND_Storm_Blowing_Howling_03_loop_mono", .14f, .6f, true);
    FilmNote("The crack in the rock opens on the far side of the mountain.");
    FilmCam(new Vector3(0, 15.5f, -22f), new Vector3(0, 14, 30), 50, true);   // on the ridge, the camp below
    filmBlack = 1f;
    // The fade clears twice as fast as the run: filmBlack is 0.5 at k = 0.25 and reaches 0 at k =
    // 0.5, about 2.25 s in.
    yield return FilmRun(4.5f, k => { filmBlack = Mathf.Clamp01(1f - k * 2f);
        filmPos = Vector3.Lerp(new Vector3(0, 15.5f, -22f), new Vector3(0, 16.2f, -10.5f), Ease(k)); });
    FilmNote("Below lies the camp of Kingshome: a thousand cook fires, and not one sentry watching the mountain at its back.");
    yield return FilmRun(8f, k => { float e = Ease(k);
        filmPos = Vector3.Lerp(new Vector3(0, 16.2f, -10.5f), new Vector3(-10f, 24, 4), e);
        filmLook = Vector3.Lerp(new Vector3(0, 14, 30), new Vector3(8, 2, 70), e);     // up over the camp toward the city
        filmFov = Mathf.Lerp(50f, 62f, e);
    });
    FilmNote();
    FilmCam(new Vector3(7.6f, 1.9f, 23.8f), new Vector3(0, 1.9f, 25.6f), 50, true);   // close on the drill
    FoeModel buckFm = FilmModel("Buck");
    // Two shout-and-thrust cycles; the loop stops early once filmSkipAll is set.
    for (int c = 0; c < 2 && !filmSkipAll; c++)
    {
        if (buckFm != null) buckFm.Attack();
        Sfx.Play("mroar", .6f, .75f);
        yield return FilmWait(.6f);
        foreach (var fm in recruits) fm.Attack();
        Sfx.Play("hgrunt", .7f, .9f); Sfx.Play("step_dirt", .6f, .7f);
        yield return FilmWait(1.1f);
    }
    if (buckFm != null) buckFm.Attack();
    yield return FilmSay("BUCK IRONHEAD", "\"AGAIN! You hold a spear like a broom, the lot of you! Byzanople falls at dawn, or I feed you to the catapults one at a time!\"");
    var catFm = FilmModel("Catapult"); if (catFm != null) catFm.Attack();
    var shot = FilmPrim(PrimitiveType.Sphere, new Vector3(-24, 4, 31), Vector3.one * 1.1f, FilmGlow(new Color(1, .5f, .15f), 4));
    // Passing false to SetParent keeps the local zero position, so the light rides on the shot.
    FilmLight(Vector3.zero, new Color(1, .5f, .2f), 30f, 3.0f).transform.SetParent(shot.transform, false);
    // The trail of motes is parented to the shot and reset to its origin, so it follows the stone
    // in flight.
    var smoke = FilmMotes(Vector3.zero, new Color(1, .6f, .2f), 80, .3f, .6f, .7f, 1.2f, 0f);
    smoke.transform.SetParent(shot.transform, false); smoke.transform.localPosition = Vector3.zero;
    Sfx.Play("whoosh", .9f, .5f);
    FilmNote("Every few minutes another burning stone goes over the walls of the city.");
    FilmCam(new Vector3(-17, 2.4f, 22), new Vector3(-24, 6, 34), 60, true);
    yield return FilmRun(5f, k => {
        // The straight path is lifted by sin(k·π)·70. At k = 0.5 the base height is 10, plus 70,
        // giving a peak of 80 over the walls.
        shot.transform.localPosition = Vector3.Lerp(new Vector3(-24, 4, 31), new Vector3(-55, 16, 250), k) +
            Vector3.up * Mathf.Sin(k * Mathf.PI) * 70f;                  // a high arc
        // Each step moves the look point 20% toward the shot, so the camera trails the stone
        // instead of snapping to it.
        filmLook = Vector3.Lerp(filmLook, shot.transform.localPosition, .2f);
    });
    // The shot is hidden when it lands, and a white flash and distant rumble stand in for the
    // impact.
    shot.SetActive(false);
    filmWhite = .12f; FilmSound("EXPLOSION_Long_Distant_Impact_Rumble_mono", .6f, 1f, false);
    yield return FilmWait(1.2f);
    FilmNote();
    FilmCam(new Vector3(3.6f, 15.4f, -11.5f), new Vector3(-2, 12, 30), 52, true);
    yield return FilmSay(null, "Somewhere down there is the heart of the siege. Tonight, from here, it can be cut out.");
    FilmEnd();
}
}
}
