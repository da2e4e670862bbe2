/*
 * Drives the game through script prompts without input, writes one-line state and party snapshots
 * to a log file, and holds the stage classes for the pit, caverns and Garland cinematics. Two
 * coroutines poll every quarter second of real time and answer a waiting script host with key 141.
 * The stage classes take a progress value and write camera, light, fade and audio settings into
 * the Game's cine* and film* fields. The Pit* stages all reach the Game and their shared objects
 * through one PitCine instance, so its fields must be filled before any stage method runs.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// WaitForSecondsRealtime keeps the polling going when Time.timeScale is 0. The counter
        /// adds a fixed 0.25 per pass instead of measuring elapsed time, so secs = 1 gives exactly
        /// four polls.
        /// </summary>
        private IEnumerator KeepKeysFlowing(float secs)
        {
            float t = 0f;
            while (t < secs)
            {
                yield return new WaitForSecondsRealtime(0.25f);
                // Pending values 0 and 2 are left alone here, while SealKeys does answer 2.
                if (state == State.Script && scriptHost != null && scriptHost.Pending != 0 && scriptHost.Pending != 2)
                {
                    scriptHost.KeyAnswer = 141; scriptHost.Release();
                }
                else if (state == State.Script && scriptFinishing)
                {
                    // Runs only when no pending answer was given on this pass and the script is
                    // finishing.
                    FinishScript();
                }
                t += 0.25f;
            }
        }

        // ---------- Automated shakedown -------------------------------------
        static void SealLog(string logPath, string s) { File.AppendAllText(logPath, s + System.Environment.NewLine); }

        /// <summary>
        /// Builds one log entry. Newlines in the text snapshot become '|' so each entry stays on a
        /// single line. An empty log or a null scriptHost gives empty brackets.
        /// </summary>
        string SealState(string tag)
        {
            // Every field is read at the moment of the call. The film name appears only while
            // filmOn is set, so a stopped film logs "none" even if filmName is still set.
            return "sealrun " + tag + ": map " + map.id + " at " + gx + "," + gy + " dir " + dir + " state " + state
                + " film " + (filmOn ? filmName : "none") + " boots " + PartyHolds("Golden Boots") + " f86 " + vm.GetFlag(86, 153)
                + " last [" + (log.Count > 0 ? log[log.Count - 1] : "") + "] text [" + (scriptHost != null ? scriptHost.Snapshot().Replace('\n', '|') : "") + "]";
        }

        /// <summary>
        /// Unlike KeepKeysFlowing, this answers any nonzero Pending, including 2, but never while a
        /// film is playing. It never calls FinishScript.
        /// </summary>
        IEnumerator SealKeys(float secs)
        {
            float t = 0f;
            while (t < secs)
            {
                yield return new WaitForSecondsRealtime(0.25f);
                if (state == State.Script && scriptHost != null && scriptHost.Pending != 0 && !filmOn)
                {
                    scriptHost.KeyAnswer = 141; scriptHost.Release();
                }
                t += 0.25f;
            }
        }

        /// <summary>
        /// Appends one line per hero, ending in "\n" rather than Environment.NewLine as SealLog
        /// does. Each item is logged by its Title, joined with "; ".
        /// </summary>
        void LogPartyGear(string logPath, string tag)
        {
            foreach (Hero c in party)
                File.AppendAllText(logPath, tag + " " + c.name + " (STR " + c.str + ", magic " + c.KnowsMagic + "): weapon " + c.Weapon.Title
                    + ", worn " + c.WornText + ", AC " + c.Ac + ", items " + c.items.Count + " [" + string.Join("; ", c.items.ConvertAll(t => t.Title)) + "]\n");
        }

        /// <summary>
        /// The kind must match, and the sub must be 0 except for kind 5, which accepts any sub. For
        /// example, kind 3 with sub 1 gives false, and kind 5 with sub 1 gives true.
        /// </summary>
        static bool PlaceOfKind(Place q, int kind) { return q.kind == kind && (kind == 5 || q.sub == 0); }

        static bool MapHasId(MapData m, int id) { return m.id == id; }

        // ---------- The mouth of Chaos --------------------------------------
        sealed class PitCine
        {
            /// <summary>
            /// Shared state for the pit sequence. The other Pit* stages keep a reference to this
            /// object and use its game, body, audio sources and lights.
            /// </summary>
            public Game game;
            public Vector3 eye;
            public Transform eyeT; public Vector3 eyeScale;
            public Transform coreT; public Vector3 coreScale;
            public Light eyeLight;
            public AudioSource heart, wind;
            public List<Transform> cracks; public List<float> crackLen; public List<Vector3> crackDir;
            public GameObject vortex; public Light vortexLight; public AudioSource chant;
            public GameObject body; public Vector3 landing; public Vector3[] linePos;

            /// <summary>
            /// Dim and darkness reach their end values by t = 0.4, because t * 2.5 clamps there.
            /// The camera pushes forward to eye + (0, 0.15, 1.1) at t = 1.
            /// </summary>
            public void EyeOpens(float t)
            {
                game.cineDim = Mathf.Lerp(1f, 0.1f, Mathf.Clamp01(t * 2.5f));
                game.cineVignette = Mathf.Lerp(0f, 0.6f, t);
                game.cineDark = Mathf.Lerp(0f, 0.72f, Mathf.Clamp01(t * 2.5f));
                game.cineCamPos = eye + new Vector3(0, 0.15f * t, 1.1f * t);
                // Eye growth waits until t = 0.35 and is then stretched over the rest of the
                // range. At t = 0.675 the remapped value is 0.5 before easing.
                float g = Ease(Mathf.Clamp01((t - 0.35f) / 0.65f));
                if (eyeT != null) eyeT.localScale = eyeScale * Mathf.Lerp(0.02f, 1f, g);
                if (coreT != null) coreT.localScale = coreScale * Mathf.Lerp(0.02f, 1f, g);
                if (eyeLight != null) eyeLight.intensity = Mathf.Lerp(0f, 3.2f, g);
                if (heart != null) heart.pitch = Mathf.Lerp(0.72f, 0.95f, t);
                // The target volume is scaled by both Sfx.Volume and Sfx.Master and then clamped
                // to 0..1.
                if (wind != null) wind.volume = Mathf.Clamp01(Mathf.Lerp(0.05f, 0.5f, t) * Sfx.Volume * Sfx.Master);
            }

            /// <summary>
            /// Starts from the values EyeOpens leaves at t = 1, so the cut is seamless: dim 0.1,
            /// vignette 0.6, dark 0.72, and camera at eye + (0, 0.15, 1.1).
            /// </summary>
            public void Cracks(float t)
            {
                float g = Ease(t);
                for (int i = 0; i < cracks.Count; i++)
                {
                    // crackLen and crackDir are indexed in step with cracks, so they must be at
                    // least as long.
                    if (cracks[i] == null) continue;
                    float len = crackLen[i] * g;
                    // Width wobbles with unscaled time, and the index shifts the phase so the
                    // cracks do not pulse together. Length is floored at 0.01 so the scale never
                    // reaches zero.
                    cracks[i].localScale = new Vector3(0.5f + 0.25f * Mathf.Sin(i + Time.unscaledTime * 3f), 0.02f, Mathf.Max(0.01f, len));
                    // The centre is moved half the current length along the crack's direction from
                    // (0, 0.06, 26), so it tracks the crack as it lengthens.
                    cracks[i].localPosition = new Vector3(0, 0.06f, 26f) + crackDir[i] * (len * 0.5f);
                    cracks[i].localRotation = Quaternion.LookRotation(crackDir[i]);
                }
                // Max keeps any stronger shake that was already set.
                game.cineShake = Mathf.Max(game.cineShake, 0.03f + 0.1f * t);
                game.cineDim = Mathf.Lerp(0.1f, 0.4f, t);
                game.cineVignette = Mathf.Lerp(0.6f, 0.75f, t);
                game.cineDark = Mathf.Lerp(0.72f, 0.62f, t);
                if (heart != null) heart.pitch = Mathf.Lerp(0.95f, 1.35f, t);
                game.cineCamPos = Vector3.Lerp(eye + new Vector3(0, 0.15f, 1.1f), new Vector3(0, 0.7f, 6f), Ease(t));
            }

            /// <summary>
            /// Material colours rise from near black toward 40% of each original colour plus a
            /// purple tint, and they are complete by about t = 0.45. cineMatOrig must line up index
            /// for index with cineMats.
            /// </summary>
            public void Unveil(float t)
            {
                float g = Ease(Mathf.Clamp01(t * 2.2f));
                for (int i = 0; i < game.cineMats.Count; i++)
                    if (game.cineMats[i] != null)
                        game.cineMats[i].color = Color.Lerp(new Color(0.02f, 0.01f, 0.04f), game.cineMatOrig[i] * 0.4f + new Color(0.1f, 0.02f, 0.14f), g);
                game.cineFov = Mathf.Lerp(56f, 66f, Ease(Mathf.Clamp01(t * 2f)));
                game.cineVignette = Mathf.Lerp(0.7f, 0.5f, t);
                game.cineDim = Mathf.Lerp(0.7f, 1f, t);
                game.cineDark = Mathf.Lerp(0.08f, 0.22f, t);
            }
        }

        sealed class PitVortex
        {
            public Vector3 vpos;
            public float nextBolt;
            public PitCine cine;

            /// <summary>
            /// The camera is pinned at (0, 0.7, 6), the point where Cracks ends. The look target
            /// swings toward the vortex and the field of view widens from BaseFov to 92.
            /// </summary>
            public void Open(float t)
            {
                Game g = cine.game;
                g.cineLookAt = Vector3.Lerp(new Vector3(0, 13f, 30f), vpos, Ease(Mathf.Clamp01(t * 1.6f)));
                g.cineFov = Mathf.Lerp(BaseFov, 92f, t);
                g.cineShake = Mathf.Max(g.cineShake, 0.12f);
                g.cineDim = Mathf.Lerp(0.4f, 0.7f, t);
                g.cineVignette = 0.65f;
                g.cineDark = Mathf.Lerp(0.62f, 0.4f, t);
                g.cineRoll = Mathf.Lerp(0f, 5f, t);
                g.cineCamPos = new Vector3(0, 0.7f, 6f);
                if (cine.vortex != null)
                {
                    cine.vortex.transform.localScale = Vector3.one * Mathf.Lerp(0.1f, 17f, Ease(t));
                    Vector3 toCam = g.cam.transform.position - cine.vortex.transform.position;
                    // Faces the vortex toward the camera, then tilts it 90 degrees about X.
                    cine.vortex.transform.rotation = Quaternion.LookRotation(toCam) * Quaternion.Euler(90f, 0, 0);
                }
                cine.vortexLight.intensity = Mathf.Lerp(0f, 14f, t);
                if (cine.wind != null) cine.wind.volume = Mathf.Clamp01(Mathf.Lerp(0.5f, 0.95f, t) * Sfx.Volume * Sfx.Master);
                if (cine.chant != null) cine.chant.volume = Mathf.Clamp01(Mathf.Lerp(0.1f, 0.75f, t) * Sfx.Volume * Sfx.Master);
                if (cine.heart != null) cine.heart.pitch = Mathf.Lerp(1.35f, 1.6f, t);
                // Fires at most one bolt every 0.22 seconds of unscaled time. Each bolt has an
                // even chance of also striking and strobing. nextBolt defaults to 0, so the first
                // call fires at once.
                if (Time.unscaledTime > nextBolt)
                {
                    nextBolt = Time.unscaledTime + 0.22f;
                    g.StartCoroutine(g.CineBolt(g.pitOrigin + vpos));
                    if (Random.value < 0.5f) { g.PitStrike(1.6f); g.cineStrobe = Mathf.Max(g.cineStrobe, 0.35f); }
                }
            }
        }

        sealed class PitRise
        {
            public Vector3 top, hov;
            public int lastStep;
            public PitCine cine;

            /// <summary>
            /// The body moves from top to hov with a sideways sine sway. Its facing eases toward
            /// the camera, and the vertical part is cut to 0.2 so it turns mostly level.
            /// </summary>
            public void Hover(float t)
            {
                Game g = cine.game;
                cine.body.transform.localPosition = Vector3.Lerp(top, hov, Ease(t)) + new Vector3(Mathf.Sin(t * 9f) * 0.4f, 0, 0);
                Vector3 toCam = g.cam.transform.position - g.pitOrigin - cine.body.transform.localPosition;
                toCam.y *= 0.2f;
                // The Slerp step scales with frame time, so turning speed is independent of frame
                // rate.
                cine.body.transform.localRotation = Quaternion.Slerp(cine.body.transform.localRotation, Quaternion.LookRotation(toCam), Time.unscaledDeltaTime * 2f);
                g.cineVignette = 0.55f;
                g.cineShake = Mathf.Max(g.cineShake, 0.1f);
                g.cineDark = 0.5f;
                // The step index is floor(t * 6), so a strike fires each time t crosses a sixth.
                // With lastStep starting at 0, the first strike comes at t = 1/6, and t = 1 adds a
                // sixth.
                int step = (int)(t * 6f);
                if (step != lastStep)
                {
                    lastStep = step;
                    g.PitStrike(2f);
                    g.cineStrobe = 0.55f;
                    g.StartCoroutine(g.CineBolt(g.pitOrigin + cine.body.transform.localPosition));
                }
                if (cine.heart != null) cine.heart.pitch = Mathf.Lerp(1.6f, 1.9f, t);
                if (cine.vortexLight != null) cine.vortexLight.intensity = Mathf.Lerp(14f, 8f, t);
            }
        }

        sealed class PitFall
        {
            public Vector3 from;
            public PitRise rise;

            public void Land(float t)
            {
                // Cubic ease-in: the body drops slowly at first and reaches the landing point at t
                // = 1, when it is at 0.125 of the way at t = 0.5.
                rise.cine.body.transform.localPosition = Vector3.Lerp(from, rise.cine.landing, t * t * t);
            }
        }

        sealed class PitStride
        {
            public Vector3 h0, h1;
            public PitCine cine;

            public void Step(float t)
            {
                Game g = cine.game;
                float e = Ease(t);
                // The sine adds a hop that peaks at 0.8 when e = 0.5 and returns to 0 at both
                // ends.
                cine.body.transform.localPosition = Vector3.Lerp(h0, h1, e) + new Vector3(0, Mathf.Sin(e * Mathf.PI) * 0.8f, 0);
                Vector3 toCam = g.cam.transform.position - g.pitOrigin - cine.body.transform.localPosition;
                // With the vertical part zeroed, the body turns only about the vertical axis.
                toCam.y = 0;
                cine.body.transform.localRotation = Quaternion.Slerp(cine.body.transform.localRotation, Quaternion.LookRotation(toCam), Time.unscaledDeltaTime * 2f);
                g.cineCamPos = Vector3.Lerp(new Vector3(0, 1.2f, -2f), new Vector3(3f, 7f, 13f), e);
                g.cineShake = Mathf.Max(g.cineShake, 0.05f);
                g.cineDark = Mathf.Lerp(0.22f, 0.3f, t);
                // The chance is rolled on every call, so strikes grow more frequent as the frame
                // rate rises.
                if (Random.value < 0.04f) { g.PitStrike(2f); g.cineStrobe = 0.4f; }
            }
        }

        sealed class PitLine
        {
            public int i;
            public PitCine cine;

            /// <summary>
            /// i is one-based, so linePos[i - 1] is this line's camera anchor.
            /// </summary>
            public void Linger(float t)
            {
                Game g = cine.game;
                // Frame-scaled Lerp toward a target eases the value in gradually, which undoes the
                // wide FOV and roll left by earlier stages.
                g.cineFov = Mathf.Lerp(g.cineFov, BaseFov, Time.unscaledDeltaTime * 1.2f);
                g.cineRoll = Mathf.Lerp(g.cineRoll, 0f, Time.unscaledDeltaTime * 0.8f);
                g.cineVignette = Mathf.Lerp(g.cineVignette, 0.45f, Time.unscaledDeltaTime * 1.2f);
                g.cineCamPos = cine.linePos[i - 1] + new Vector3(0.7f * Mathf.Sin(t * 2.2f), 0.2f * t, 1.6f * t);
                if (Random.value < 0.025f) { g.PitStrike(1.6f); g.cineStrobe = Mathf.Max(g.cineStrobe, 0.3f); }
            }
        }

        sealed class PitLunge
        {
            public Vector3 d0, d1;
            public PitCine cine;

            /// <summary>
            /// Position follows a cubic curve and scale a quadratic one, up to 2.6 times. Facing
            /// snaps fully toward the camera on every call, including the vertical part, while the
            /// field of view widens to 96.
            /// </summary>
            public void Lunge(float t)
            {
                Game g = cine.game;
                cine.body.transform.localPosition = Vector3.Lerp(d0, d1, t * t * t);
                cine.body.transform.localScale = Vector3.one * Mathf.Lerp(1f, 2.6f, t * t);
                cine.body.transform.localRotation = Quaternion.LookRotation(g.cam.transform.position - g.pitOrigin - cine.body.transform.localPosition);
                g.cineFov = Mathf.Lerp(BaseFov, 96f, t);
                g.cineShake = Mathf.Max(g.cineShake, 0.3f * t);
            }
        }

        // ---------- Caverns film ---------------------------------------------
        sealed class CavernsFilm
        {
            public System.Random rng;
            public Game game;
            public Mesh[] shapes;
            public Material[] glows;
            public List<Vector3> tips;
            public List<GameObject> heroes;
            public List<Vector3> from;
            public Light mouthLight;
            public AudioSource wind;

            public float Roll() { return (float)rng.NextDouble(); }

            /// <summary>
            /// Hue odds are 42%, 36%, 10%, 7% and 5% for hues 0 to 4, so glows needs at least five
            /// entries. For example, a roll of 0.8 gives hue 2.
            /// </summary>
            public int PickHue()
            {
                float r = Roll();
                if (r < 0.42f) return 0;
                if (r < 0.78f) return 1;
                if (r < 0.88f) return 2;
                if (r < 0.95f) return 3;
                return 4;
            }

            public void Crystal(Vector3 p, Vector3 up, float size, int hue)
            {
                GameObject c = PitObj("Crystal", game.FR, shapes[rng.Next(shapes.Length)], glows[hue]);
                c.transform.localPosition = p;
                // Aligns the mesh's up axis with the given up vector, then spins it randomly
                // around that axis.
                c.transform.localRotation = Quaternion.FromToRotation(Vector3.up, up.normalized) * Quaternion.Euler(0, Roll() * 360f, 0);
                c.transform.localScale = Vector3.one * size;
                // Only crystals larger than 1.2 record a tip, placed 2.2 times the size along up.
                if (size > 1.2f) tips.Add(p + up.normalized * size * 2.2f);
            }

            public void Approach(float k)
            {
                game.FilmWalk(heroes, from, new Vector3(0, 0, 26), k, true);
                game.filmPos = Vector3.Lerp(new Vector3(300.9f, 1.5f, -39), new Vector3(299.3f, 1.7f, -13), Ease(k));
                mouthLight.intensity = 1.2f + 2.6f * k;
                // White builds from k = 0.82 to full at k = 1. For example, k = 0.91 gives 0.5.
                if (k > 0.82f) game.filmWhite = Mathf.Max(game.filmWhite, (k - 0.82f) / 0.18f);
                if (wind != null) wind.volume = Mathf.Clamp01((0.1f - 0.08f * k) * Sfx.Volume * Sfx.Master);
            }

            public void Ledge(float k)
            {
                float e = Ease(k);
                game.FilmWalk(heroes, from, new Vector3(0, 0, 9), k, true);
                game.filmPos = Vector3.Lerp(new Vector3(1.6f, 1.5f, -21.5f), new Vector3(-10, 13f, -19), e);
                game.filmLook = Vector3.Lerp(new Vector3(0, 7, 8), new Vector3(0, 6, 6), e);
            }

            public void Circle(float k)
            {
                // The angle sweeps from -2.2 to 1.4 radians, orbiting the camera at radius 6.5
                // around (0, y, -10).
                float a = -2.2f + k * 3.6f;
                game.filmPos = new Vector3(Mathf.Sin(a) * 6.5f, 1.5f + 1.2f * k, -10 + Mathf.Cos(a) * 6.5f);
                game.filmLook = new Vector3(0, 1.5f, -10);
                game.filmEase = 6f;
                // Repeat(k * 4) dips below 0.04 near k = 0, 0.25, 0.5 and 0.75, each for 0.01 of
                // k, which gives four brief flashes.
                if (Mathf.Repeat(k * 4f, 1f) < 0.04f) game.filmWhite = Mathf.Max(game.filmWhite, 0.35f);
            }

            public void Springs(float k)
            {
                game.filmPos = Vector3.Lerp(new Vector3(2.6f, 1.1f, -14.5f), new Vector3(2.2f, 1.3f, -13.6f), Ease(k));
            }

            public void Dim(float k)
            {
                // Cave dim falls from 1 to 0.2 with easing, and the pulse falls linearly from 1 to
                // 0.25.
                game.caveDim = 1f - 0.8f * Ease(k);
                game.cavePulse = 1f - 0.75f * k;
                game.filmPos = Vector3.Lerp(new Vector3(3f, 1.6f, -15), new Vector3(4.2f, 2.2f, -19), Ease(k));
                RenderSettings.ambientLight = Color.Lerp(new Color(0.52f, 0.57f, 0.66f), new Color(0.12f, 0.14f, 0.18f), Ease(k));
                // Black builds from k = 0.6 and is full at k = 1.
                if (k > 0.6f) game.filmBlack = (k - 0.6f) / 0.4f;
            }
        }

        // ---------- Journey to Garland --------------------------------------
        sealed class GarlandFilm
        {
            public System.Random rng;
            public Game game;
            public List<GameObject> heroes;
            public List<Vector3> from;

            public float Roll() { return (float)rng.NextDouble(); }

            public void Arrive(float k)
            {
                game.FilmWalk(heroes, from, new Vector3(0, 0, 5.2f), k, true);
                // Fades in from black over the first third. For example, k = 0.1 leaves 0.7 black,
                // and black is clear from k = 1/3 on.
                game.filmBlack = Mathf.Clamp01(1f - k * 3f);
                game.filmPos = Vector3.Lerp(new Vector3(0.8f, 1.6f, -8.6f), new Vector3(-2.6f, 2.3f, -6.2f), Ease(k));
                game.filmLook = Vector3.Lerp(new Vector3(0, 2.4f, 6f), new Vector3(1f, 1.6f, 3.4f), Ease(k));
            }

            public void Close(float k)
            {
                game.filmPos = Vector3.Lerp(new Vector3(-0.6f, 1.5f, 0.2f), new Vector3(0.1f, 1.5f, 0.7f), Ease(k));
            }

            public void Pan(float k)
            {
                float a = -1.5f + Ease(k) * 2.5f;
                // The camera rides an ellipse, 2.2 wide in x and 1.4 in z, that is offset 3.3
                // radians from the look angle. This keeps it on the far side from the point it
                // watches on the 8.4-radius circle.
                game.filmPos = new Vector3(Mathf.Sin(a + 3.3f) * 2.2f, 1.9f + 0.5f * k, -0.6f + Mathf.Cos(a + 3.3f) * 1.4f);
                game.filmLook = new Vector3(Mathf.Sin(a) * 8.4f, 3f + 0.4f * Mathf.Sin(k * 3f), Mathf.Cos(a) * 8.4f + 1f);
                game.filmEase = 5f;
            }

            public void Rise(float k)
            {
                float e = Ease(k);
                game.filmPos = Vector3.Lerp(new Vector3(0.9f, 0.9f, 1.6f), new Vector3(0.5f, 1.3f, 2.6f), e);
                game.filmLook = Vector3.Lerp(new Vector3(0, 1.6f, 7f), new Vector3(0, 3.6f, 7.1f), e);
            }

            public void Away(float k)
            {
                game.filmPos = Vector3.Lerp(new Vector3(-3.5f, 5.6f, -5.5f), new Vector3(-4.6f, 7.2f, -6.4f), Ease(k));
                // Black builds from k = 0.65 and is full at k = 1.
                if (k > 0.65f) game.filmBlack = (k - 0.65f) / 0.35f;
            }
        }
    }
}
