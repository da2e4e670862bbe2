/*
 * Builds and plays the shrine cutscene as a hand-written enumerator. ShrineFilm.MoveNext builds
 * the whole scene in its first step: floor, wall, foliage, light shafts, beasts in the rock,
 * altar, spring and actors. Each later step sets a caption, a camera shot or a spoken line, and
 * hands back a wait object as Current. It closes with FilmEnd. The scenery draws from one seeded
 * GarlandFilm random sequence, so layout is repeatable. FilmMouth is a looping enumerator that
 * animates a talker's mouth. It reads the caption text and speaker name that the film keeps on the
 * shared Game, and stops once the film is off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DragonWars.Vm;

namespace DragonWars {
    public partial class Game : MonoBehaviour {
        /// The shrine film: its body is the state machine ShrineFilm.
        IEnumerator FilmShrine() { return new ShrineFilm(0) { owner = this }; }

        private sealed partial class ShrineFilm : IEnumerator<object>, IEnumerator, IDisposable {
            /// <summary>
            /// owner is the Game that every step calls into. film carries the seeded random source,
            /// the party and its start spots, and the Arrive, Close, Pan, Rise and Away callbacks
            /// across steps. state picks the next case; -1 marks a step in progress or finished.
            /// </summary>
            int state; object current; public Game owner; GarlandFilm film;

            [System.Diagnostics.DebuggerHiddenAttribute]
            public ShrineFilm(int initialState) {
                state = initialState;
            }

            [System.Diagnostics.DebuggerHiddenAttribute]
            void IDisposable.Dispose() {
            }

            /// <summary>
            /// Each case first sets state to -1, does its shot, stores the returned wait object in
            /// current, then sets the next state and returns true. Case 7 ends the film and returns
            /// false, and any unknown state also returns false, so stepping again after the end
            /// does nothing.
            /// </summary>
            bool IEnumerator.MoveNext() {
                Game game = owner;
                switch (state) {
                default:
                    return false;
                case 0:
                    state = -1;
                    // One GarlandFilm is created per playthrough and kept in the field, because
                    // later steps read its heroes, from and callbacks.
                    film = new GarlandFilm {
                        game = owner
                    };
                    game.FilmBegin("shrine", true, 1, false);
                    game.shrineEyes = .25f;
                    // Fixed seed 6 lays out the scenery the same way on every play. Every
                    // film.Roll() call below draws from this sequence, so adding, removing or
                    // reordering a draw moves all later scenery.
                    film.rng = new System.Random(6);
                    Material rockM = FilmRock(new Color(.30f, .50f, .24f), 4, 30f);
                    Material dirtM = FilmRock(new Color(.36f, .27f, .18f), 8, 6f);
                    Material slabM = FilmRock(new Color(.46f, .45f, .42f), 13, 7f);
                    Material leafM = FilmMat(new Color(.24f, .42f, .18f), .1f);
                    Material trunkM = FilmRock(new Color(.33f, .22f, .13f), 21, 3f);
                    Material leaf2 = FilmMat(new Color(.20f, .42f, .17f), .1f);
                    Material leaf3 = FilmMat(new Color(.30f, .52f, .20f), .1f);
                    Material boneM = FilmMat(new Color(.82f, .78f, .66f), .1f);
                    Material hideM = FilmRock(new Color(.55f, .56f, .52f), 17, 2.5f);
                    Material eyeGlow = FilmGlow(new Color(1.0f, .72f, .2f), 2.2f);
                    Material waterM = FilmMat(new Color(.2f, .5f, .6f), .95f);
                    Material woodM = FilmMat(new Color(.55f, .33f, .2f), .1f);

                    // The forest floor disc is 140 units wide and sits just below zero, and the
                    // shrine floor disc sits just above it, so the two surfaces never overlap. The
                    // wall is two cone shells: an inner one facing in (radius 9.5 to 8.6) and an
                    // outer one facing out (10.1 to 9.2), both 6.2 high.
                    PitObj("Forest floor", game.FR, FilmDisc(140f, -.02f, 40, 20f), rockM);
                    PitObj("Shrine floor", game.FR, FilmDisc(9.8f, .02f, 36, 5f), dirtM);
                    PitObj("Shrine wall", game.FR, PitCone(9.5f, 8.6f, 0f, 6.2f, 30, false, true, 8f), slabM);
                    PitObj("Shrine wall outside", game.FR, PitCone(10.1f, 9.2f, 0f, 6.2f, 30, false, false, 8f), slabM);
                    // Places 34 blobs evenly round a ring of radius 9.3 near the wall top (y 6.1
                    // to 6.6), each jittered by up to 0.1 radian. One in three uses leaf material
                    // and the rest use stone. Each blob uses seven random draws, so this loop uses
                    // 238 draws.
                    for (int i = 0; i < 34; i++) {                        // forest canopy
                        float a1 = i / 34f * Mathf.PI * 2f + film.Roll() * .1f;
                        float rr = 9.3f;
                        float s = 1.3f + film.Roll() * 1.5f;
                        game.FilmPrim(PrimitiveType.Sphere,
                            new Vector3(Mathf.Sin(a1) * rr, 6.1f + film.Roll() * .5f, Mathf.Cos(a1) * rr),
                            new Vector3(s * 1.5f, s * .8f, s * 1.3f), i % 3 == 0 ? leafM : slabM).transform.localRotation = Quaternion.Euler(film.Roll() * 30f, film.Roll() * 360f, film.Roll() * 30f);
                    }
                    for (int i = 0; i < 26; i++) {                        // mossy floor tufts
                        float a1 = film.Roll() * Mathf.PI * 2f;
                        float s = .5f + film.Roll() * 1.0f;
                        game.FilmPrim(PrimitiveType.Sphere,
                            new Vector3(Mathf.Sin(a1) * 8.8f, .1f, Mathf.Cos(a1) * 8.8f),
                            new Vector3(s * 1.6f, s * .5f, s * 1.2f), i % 2 == 0 ? leafM : leaf3);
                    }
                    // Each vine is a chain of 8 points from y 6.8 down to -0.3, joined by 7
                    // cylinders. The radius follows the wall's inward slope. Past t 0.8 it pulls
                    // in by a further (t-0.8)*9, so the foot bends out across the floor. For
                    // example, at t=1 the radius is 9.5-0-0.3-1.8 = 7.4. At the top, y/6.2 is
                    // clamped to 1, giving 8.3.
                    for (int i = 0; i < 16; i++) {                        // vines draped down the wall
                        float a1 = i / 16f * Mathf.PI * 2f + film.Roll() * .25f;
                        float w = .22f + film.Roll() * .3f;
                        float ph = film.Roll() * 6f;
                        int segs = 7; Vector3 prev = Vector3.zero;
                        for (int k = 0; k <= segs; k++) {
                            float t = k / (float) segs;
                            float y = Mathf.Lerp(6.8f, -0.3f, t);
                            float rr = 9.5f - .9f * Mathf.Clamp01(y / 6.2f) - .3f - (t > .8f ? (t - .8f) * 9f : 0f);
                            float ang = a1 + Mathf.Sin(t * 5f + ph) * .09f;
                            Vector3 point = new Vector3(Mathf.Sin(ang) * rr, y, Mathf.Cos(ang) * rr);
                            // Unity's cylinder primitive is 2 units tall, so a Y scale of 0.5
                            // times the segment length would only just span it. The 0.56 factor
                            // makes each segment overlap the next. Rotating up onto the segment
                            // direction aligns the cylinder between the two points.
                            if (k > 0) game.FilmPrim(PrimitiveType.Cylinder, (point + prev) * .5f,
                                new Vector3(w * (1.25f - .4f * t), (point - prev).magnitude * .56f, w * (1.25f - .4f * t)), trunkM).transform.localRotation = Quaternion.FromToRotation(Vector3.up, (point - prev).normalized);
                            prev = point;
                        }
                    }
                    // Trees sit on an outer ring of radius 13.5 to 17.5, outside the wall. A trunk
                    // Y scale of h*0.5, centred at h/2, gives a trunk running from the ground to
                    // height h. Each of its four crowns is pulled toward the shrine centre by a
                    // factor of 0.25 to 0.85 and sits at 0.72h to 1.02h, so the foliage leans over
                    // the open roof.
                    for (int i = 0; i < 11; i++) {                        // outer trees
                        float a1 = i / 11f * Mathf.PI * 2f + 0.2f;
                        float rr = 13.5f + film.Roll() * 4f; float h = 26f + film.Roll() * 8f;
                        Vector3 bs = new Vector3(Mathf.Sin(a1) * rr, 0, Mathf.Cos(a1) * rr);
                        game.FilmPrim(PrimitiveType.Cylinder, bs + Vector3.up * h * .5f, new Vector3(2.2f + film.Roll(), h * .5f, 2.2f + film.Roll()), trunkM);
                        for (int k = 0; k < 4; k++) {
                            game.FilmPrim(PrimitiveType.Sphere,
                                new Vector3(bs.x * (.25f + film.Roll() * .6f), h * (.72f + film.Roll() * .3f), bs.z * (.25f + film.Roll() * .6f)),
                                new Vector3(9f + film.Roll() * 6, 5f + film.Roll() * 3, 9f + film.Roll() * 6), k % 2 == 0 ? leaf2 : leaf3);
                        }
                    }
                    List<Transform> rays = new List<Transform>();
                    // Light-shaft halos are kept in rays so that ShrineLife can change them after
                    // this step returns.
                    for (int i = 0; i < 6; i++) {                         // roof light shafts
                        var g = game.FilmHalo(new Vector3(-5f + i * 2.1f + film.Roll(), 7.5f, -2f + film.Roll() * 7f), new Vector2(1.6f + film.Roll() * 1.4f, 19), new Color(1.0f, .93f, .62f, .16f), new Vector3(0, 0, 14f + film.Roll() * 8f));
                        rays.Add(g.transform);
                    }
                    List<Transform> hideEyes = new List<Transform>();
                    // Beast angles are (i-3)*0.62, pushed 0.28 away from centre. For i=3 this
                    // gives 0.28, which is under 0.3, so that beast is skipped and 6 are built.
                    // For example, i=2 gives -0.9 radian. Height alternates 2.6 and 3.6, and the
                    // radius follows the wall slope: for h=2.6 it is 9.5-0.377-0.35 ≈ 8.77.
                    for (int i = 0; i < 7; i++) {                         // beasts emerge from the stone
                        float ang = (i - 3) * .62f + (i >= 3 ? .28f : -.28f) + 0f;
                        float h = 2.6f + (i % 2) * 1f;
                        float rr = 9.5f - .9f * (h / 6.2f) - .35f;
                        if (Mathf.Abs(ang) < .3f) continue;
                        var beast = new GameObject("Beast in the rock").transform; beast.SetParent(game.FR, false);
                        beast.localPosition = new Vector3(Mathf.Sin(ang) * rr, h, Mathf.Cos(ang) * rr);
                        // 57.29578 turns radians into degrees, and adding 180 turns the beast to
                        // face the shrine centre.
                        beast.localRotation = Quaternion.Euler(0, ang * 57.29578f + 180f, 0);
                        game.FilmPrim(PrimitiveType.Sphere, new Vector3(0, 0, 0.0f), new Vector3(.75f, .95f, .5f), i % 2 == 0 ? boneM : hideM, beast);
                        game.FilmPrim(PrimitiveType.Sphere, new Vector3(0, -.42f, 0.22f), new Vector3(.42f, .55f, .6f), i % 2 == 0 ? boneM : hideM, beast);
                        // s2 mirrors each eye, horn and tine to the left and right. Every eye
                        // transform goes into hideEyes for ShrineLife.
                        foreach (float s2 in new[] { -1f, 1f }) {
                            var ey = game.FilmPrim(PrimitiveType.Sphere, new Vector3(s2 * .17f, .08f, .24f), Vector3.one * .11f, eyeGlow, beast); hideEyes.Add(ey.transform);
                            game.FilmPrim(PrimitiveType.Cylinder, new Vector3(s2 * .50f, .75f, 0), new Vector3(.07f, .55f, .07f), boneM, beast).transform.localRotation = Quaternion.Euler(0, 0, -s2 * 32f);
                            for (int jj = 0; jj < 3; jj++) game.FilmPrim(PrimitiveType.Cylinder, new Vector3(s2 * (.36f + jj * .20f), .62f + jj * .3f, .02f), new Vector3(.045f, .24f, .045f), boneM, beast).transform.localRotation = Quaternion.Euler(0, 0, s2 * (18f + jj * 6f));
                        }
                        // Only even-numbered beasts get a warm light, set 8% nearer the centre.
                        // With beast 3 skipped, that is beasts 0, 2, 4 and 6.
                        if (i % 2 == 0) game.FilmLight(beast.localPosition * .92f, new Color(1f, .7f, .3f), 5, .7f, true);
                    }
                    game.FilmBox(new Vector3(0, .75f, 4.6f), new Vector3(2.8f, .3f, 1.3f), hideM);
                    game.FilmBox(new Vector3(-1f, .3f, 4.6f), new Vector3(.5f, .6f, 1f), slabM);
                    game.FilmBox(new Vector3(1f, .3f, 4.6f), new Vector3(.5f, .6f, 1f), slabM);
                    for (int i = 0; i < 3; i++) game.FilmPrim(PrimitiveType.Cylinder, new Vector3(-.9f + i * .9f, .95f, 4.5f), new Vector3(.42f, .05f, .42f), woodM);
                    Color[] petal = { new Color(.8f, .2f, .15f), new Color(.9f, .7f, .2f), new Color(.5f, .15f, .4f), new Color(.35f, .6f, .2f) };
                    // Twelve flower spheres fill three spots on the table in turn, and each is
                    // jittered by ±0.14 in x and z. Each flower gets its own material built from
                    // the petal colour picked by i mod 4.
                    for (int i = 0; i < 12; i++) {                         // flowers of sacrifice
                        game.FilmPrim(PrimitiveType.Sphere, new Vector3(-.9f + (i % 3) * .9f + (film.Roll() - .5f) * .28f, 1.04f, 4.5f + (film.Roll() - .5f) * .28f),
                            Vector3.one * (.11f + film.Roll() * .06f), FilmMat(petal[i % petal.Length], .5f));
                    }
                    // Two mirrored candles at x ±1.25 each get a stick, a flame particle emitter
                    // and a warm light.
                    foreach (float sx in new[] { -1.25f, 1.25f }) {
                        game.FilmPrim(PrimitiveType.Cylinder, new Vector3(sx, 1.05f, 4.9f), new Vector3(.07f, .16f, .07f), boneM);
                        game.PitEmitter(game.FR, new Vector3(sx, 1.26f, 4.9f), .02f, 22f, new Vector2(.06f, .12f), new Vector2(.3f, .5f), .35f,
                            PitGrad(new Color(1f, .95f, .6f), new Color(1f, .6f, .15f), new Color(.6f, .15f, .03f), .9f), -.01f, false);
                        game.FilmLight(new Vector3(sx, 1.5f, 4.6f), new Color(1f, .75f, .4f), 6, 1.1f, true);
                    }
                    game.PitEmitter(game.FR, new Vector3(0, 1.05f, 4.5f), .1f, 5f, new Vector2(.3f, .7f), new Vector2(4f, 7f), .5f,
                        PitGrad(new Color(.9f, .92f, .88f), new Color(.8f, .82f, .8f), new Color(.7f, .72f, .7f), .3f), -.01f, true);
                    var pool = FilmDisc(1.5f, .06f, 20, 0);                // spring
                    PitObj("Spring", game.FR, pool, waterM).transform.localPosition = new Vector3(-4.6f, 0, 2.4f);
                    // Eleven stones ring the spring at radius 1.6 around (-4.6, 2.4). Every fourth
                    // stone uses leaf material.
                    for (int j = 0; j < 11; j++) {
                        float ang = j / 11f * Mathf.PI * 2f;
                        game.FilmPrim(PrimitiveType.Sphere, new Vector3(-4.6f + Mathf.Sin(ang) * 1.6f, .12f, 2.4f + Mathf.Cos(ang) * 1.6f),
                            new Vector3(.6f + film.Roll() * .3f, .34f, .5f + film.Roll() * .3f), j % 4 == 0 ? leafM : slabM);
                    }
                    Color[] fish = { new Color(.95f, .9f, .4f), new Color(.9f, .5f, .7f), new Color(.95f, .95f, .95f), new Color(.5f, .6f, .95f) };
                    // Sixty flower tries are scattered between radius 4.5 and 8.7. A try that
                    // falls within 2.2 of x=0 with z under 3.5 is dropped. It has still used its
                    // two position draws but skips the size draw, which shifts the draws for every
                    // later try.
                    for (int j = 0; j < 60; j++) {
                        float ang = film.Roll() * Mathf.PI * 2f; float rr = 4.5f + film.Roll() * 4.2f;
                        Vector3 sq = new Vector3(Mathf.Sin(ang) * rr, .1f, Mathf.Cos(ang) * rr);
                        if (Mathf.Abs(sq.x) < 2.2f && sq.z < 3.5f) continue;   // keep the path clear
                        game.FilmPrim(PrimitiveType.Cylinder, sq + Vector3.up * .08f, new Vector3(.02f, .14f, .02f), leaf3);
                        game.FilmPrim(PrimitiveType.Sphere, sq + Vector3.up * .26f, Vector3.one * (.09f + film.Roll() * .06f), FilmMat(fish[j % fish.Length], .3f));
                    }
                    game.FilmBox(new Vector3(0, .5f, 7.1f), new Vector3(2.4f, 1f, 2f), hideM);      // altar
                    game.FilmPrim(PrimitiveType.Sphere, new Vector3(-1.1f, .9f, 6.5f), new Vector3(.9f, .35f, .7f), leafM);
                    game.FilmPrim(PrimitiveType.Sphere, new Vector3(.9f, .3f, 6.2f), new Vector3(1.1f, .5f, .8f), leafM);
                    // FilmActor may return null, in which case the idol is left undressed. The
                    // idol is still passed on to ShrineLife.
                    var idol = game.FilmActor("Idol", "BRB_Druid_A_green", new Vector3(0f, 1f, 7.1f), 180f, 3.3f);
                    if (idol != null) Scenery.EnkiduDress(idol);
                    game.FilmLight(new Vector3(0, 4.2f, 4.2f), new Color(1f, .92f, .7f), 14f, 1.5f);
                    game.PitEmitter(game.FR, new Vector3(0, 3.5f, 1f), 7f, 18f, new Vector2(.03f, .07f), new Vector2(5f, 9f), .08f,
                        PitGrad(new Color(1f, .95f, .7f), new Color(1f, .9f, .6f), new Color(.9f, .8f, .5f), .8f), 0f, false);
                    game.PitEmitter(game.FR, new Vector3(0, 12f, 1f), 7f, 2.5f, new Vector2(.12f, .2f), new Vector2(7f, 9f), -.2f,
                        PitGrad(new Color(.45f, .7f, .25f), new Color(.6f, .65f, .2f), new Color(.6f, .45f, .15f), .9f), .06f, false);
                    var dru = game.FilmActor("Hollin", "BRB_Druid_B_brown", new Vector3(2.6f, 0, 3f), 215f, 1.7f);
                    game.FilmTalkSetup(dru, "The druid");
                    // The party is placed at z -7.2 and their positions are saved in film.from.
                    // The walk in step 1 starts from these saved spots.
                    film.heroes = game.FilmParty(new Vector3(0, 0, -7.2f), 0f, .6f);
                    film.from = game.FilmSpots(film.heroes);
                    // ShrineLife runs as its own coroutine beside this film, and gets the idol,
                    // the hide material, the eye transforms and the light shafts built above.
                    game.StartCoroutine(game.ShrineLife(idol, hideM, hideEyes, rays));
                    Sfx.Play("druid", .5f, .8f);
                    game.filmBlack = 1f;
                    game.FilmNote("Here you find a simple wilderness shrine, tended by a lonely druid.");
                    game.FilmCam(new Vector3(.8f, 1.6f, -8.6f), new Vector3(0, 2.4f, 6f), 60f);
                    // FilmRun's return value becomes Current, and the code that drives this
                    // enumerator decides how long to wait on it before the next MoveNext.
                    current = game.FilmRun(7f, film.Arrive);
                    state = 1;
                    return true;
                case 1:
                    state = -1;
                    // The party walks from the spots saved in step 0 to z 5.2, in front of the
                    // offering table.
                    game.FilmWalk(film.heroes, film.from, new Vector3(0f, 0f, 5.2f), 1f);
                    game.FilmNote("He welcomes you to his temple, saying the place of worship is open to all.");
                    game.FilmCam(new Vector3(-.6f, 1.5f, .2f), new Vector3(2.6f, 1.45f, 3f), 42f);
                    current = game.FilmRun(5.5f, film.Close);
                    state = 2;
                    return true;
                case 2:
                    state = -1;
                    // shrineEyes is raised here from its opening 0.25 and lowered to 0.35 in step
                    // 5. The values are stored on the shared Game between shots.
                    game.shrineEyes = 1f;
                    Sfx.Play("mgrowl", .18f, .6f);
                    game.FilmNote("The shrine is earthy and natural. The walls seem rooted in the depths of the earth, the rock seems alive with animal spirit, the very air is crisp and sweet.");
                    game.FilmCam(new Vector3(0, 1.9f, -1f), new Vector3(-8f, 3f, 2f), 58f);
                    current = game.FilmRun(11f, film.Pan);
                    state = 3;
                    return true;
                case 3:
                    state = -1;
                    game.filmEase = 2.2f;
                    game.FilmNote("You see that the patron deity of this shrine is the man-animal Enkidu.");
                    Sfx.Play("druid", .6f, .6f);
                    game.FilmCam(new Vector3(.9f, .9f, 1.6f), new Vector3(0, 1.6f, 7f), 52f);
                    current = game.FilmRun(6.5f, film.Rise);
                    state = 4;
                    return true;
                case 4:
                    state = -1;
                    // The caption is cleared before the druid speaks, and the spoken line is
                    // returned as the wait object.
                    game.FilmNote(null);
                    current = game.FilmSay("The druid", "\"He is the god of beast-men and man-beasts. He respects only the strong and pure, to whom he will grant a powerful boon.\"");
                    state = 5;
                    return true;
                case 5:
                    state = -1;
                    game.shrineEyes = .35f;
                    game.FilmCam(new Vector3(.6f, 1.55f, 1.4f), new Vector3(2.6f, 1.5f, 3f), 36f);
                    current = game.FilmSay("The druid", "\"Before Namtar's purge, the god was in residence in this forest, where he presided over a vast druid colony. Now Enkidu is gone, the brotherhood is broken, and knowledge of our magic is lost.\"");
                    state = 6;
                    return true;
                case 6:
                    state = -1;
                    game.FilmCam(new Vector3(-3.5f, 5.6f, -5.5f), new Vector3(.6f, 1.2f, 3.6f), 60f);
                    current = game.FilmRun(4.5f, film.Away);
                    state = 7;
                    return true;
                case 7:
                    state = -1;
                    // FilmEnd is the last call of the film. Returning false here ends the
                    // enumeration.
                    game.FilmEnd();
                    return false;
                }
            }
            object IEnumerator<object>.Current { get { return current; } }
            void IEnumerator.Reset() { throw new NotSupportedException(); }
            object IEnumerator.Current { get { return current; } }
        }


        /// Moves the talker's mouth with its captions while the film runs: the body is FilmMouth.
        IEnumerator FilmTalkCo(FilmTalker talker, string who) { return new FilmMouth(0) { game = this, talker = talker, who = who }; }

        /// <summary>
        /// Runs once per step, each time reading the current caption from the Game, and moves the
        /// talker's open and speaking values toward targets picked from the caption text. Reset is
        /// not supported.
        /// </summary>
        private sealed class FilmMouth : IEnumerator<object>, IEnumerator, IDisposable {
            int state; object current; public Game game; public string who; public FilmTalker talker; string spokenCap; float capStart;

            [System.Diagnostics.DebuggerHiddenAttribute]
            public FilmMouth(int initialState) {
                state = initialState;
            }

            [System.Diagnostics.DebuggerHiddenAttribute]
            void IDisposable.Dispose() {
            }

            /// <summary>
            /// State 0 clears the caption memory before the first pass. State 1 is every later
            /// pass. The shared body follows the switch, and each pass ends by setting state back
            /// to 1.
            /// </summary>
            bool IEnumerator.MoveNext() {
                switch (state) {
                    case 0: state = -1;
                        spokenCap = null; capStart = 0f;
                        break;
                    case 1: state = -1;
                        break;
                    default:
                        return false;
                }
                // The loop stops once the film is off or there is no talker, which leaves open and
                // speaking at their last values.
                if (!game.filmOn || talker == null) return false;
                bool ours = game.filmCap != null && game.filmWho == who;
                // A new caption for this speaker restarts the clock, so the reveal counts from the
                // first character again. Clearing spokenCap when the caption belongs to someone
                // else makes the same text restart if this speaker gets it again later.
                if (ours && game.filmCap != spokenCap) { spokenCap = game.filmCap; capStart = Time.unscaledTime; }
                if (!ours) spokenCap = null;
                float mTarget = 0f; bool talking = false;
                if (ours) {
                    // The mouth follows one character per 1/15 second of unscaled time, so 2
                    // seconds after the caption began it reads character 30. Once the index passes
                    // the end of the caption, talking goes false and the target falls to 0.
                    int ci = (int) ((Time.unscaledTime - capStart) * 15f);
                    if (ci < game.filmCap.Length) {
                        talking = true;
                        char ch = char.ToLowerInvariant(game.filmCap[ci]);
                        // Target openness: 'a' and 'o' give 1, other vowels 0.75, 'm', 'b' and 'p'
                        // give 0.05, any other letter 0.4, and spaces or punctuation 0. A sentence
                        // therefore gives brief closures between words.
                        mTarget = "aeiou".IndexOf(ch) >= 0 ? (ch == 'a' || ch == 'o' ? 1f : .75f)
                            : (char.IsLetter(ch) ? ("mbp".IndexOf(ch) >= 0 ? .05f : .4f) : 0f);
                    }
                }
                // Unscaled delta keeps the mouth moving while game time is scaled or paused. open
                // changes at 11 per second, so it goes fully shut to open in about 0.09 s.
                // speaking eases at 3 per second, taking about a third of a second.
                talker.open = Mathf.MoveTowards(talker.open, mTarget, Time.unscaledDeltaTime * 11f);
                talker.speaking = Mathf.MoveTowards(talker.speaking, talking ? 1f : 0f, Time.unscaledDeltaTime * 3f);
                // A null Current with true asks only for another step, and state 1 sends the next
                // call back through the shared body.
                current = null; state = 1; return true;
            }
            object IEnumerator<object>.Current { get { return current; } }
            void IEnumerator.Reset() { throw new NotSupportedException(); }
            object IEnumerator.Current { get { return current; } }
        }

    }
}
