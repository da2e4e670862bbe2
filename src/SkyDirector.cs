using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// Plays a sky programme over an outdoor scene: walks its clock through the steps, blends the
    /// fog, the ambient light, the camera's background and the sun from one sky into the next,
    /// and strikes lightning, on its own in a storm and whenever a scene calls Strike. The one
    /// enabled last is Active; only it touches the render settings, so a scene's sky can stand
    /// over a hidden map's without the two fighting.
    /// </summary>
    public class SkyDirector : MonoBehaviour
    {
        /// <summary>The director now showing its sky, or null indoors.</summary>
        public static SkyDirector Active;

        private const string FlashesKey = "skyFlashes";

        /// <summary>
        /// Lightning flashes are shown only while this is on (an option for the sensitive); kept in
        /// PlayerPrefs under "skyFlashes" and saved as soon as it changes.
        /// </summary>
        public static bool Flashes
        {
            get { return PlayerPrefs.GetInt(FlashesKey, 1) != 0; }
            set
            {
                PlayerPrefs.SetInt(FlashesKey, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        public SkyProgram Program;
        /// <summary>The scene's sun, tinted and turned by the sky; may be null.</summary>
        public Light sun;

        private float clock;
        private float flash;
        private float nextStorm = -1f;
        private System.Random rng;

        private void Awake()
        {
            rng = new System.Random(GetInstanceSeed());
        }

        private void OnEnable()
        {
            Active = this;
        }

        private void OnDisable()
        {
            if (Active == this) Active = null;
        }

        private void OnDestroy()
        {
            if (Active == this) Active = null;
        }

        /// <summary>Moves the programme's clock to t seconds and shows the sky at that moment.</summary>
        public void Seek(float t)
        {
            clock = Mathf.Max(0f, t);
            Apply();
        }

        /// <summary>
        /// A lightning flash of the given power (about 1 for a near strike): the sky, the ambient
        /// light and the sun jump to white and die away. Nothing shows while Flashes is off.
        /// </summary>
        public void Strike(float power)
        {
            if (!Flashes) return;
            flash = Mathf.Max(flash, power);
            if (Active == this) Apply();
        }

        private void Update()
        {
            if (Program == null) return;
            clock += Time.deltaTime;
            // The flash dies away in about a third of a second, whatever its power.
            if (flash > 0f) flash = Mathf.MoveTowards(flash, 0f, Time.deltaTime * Mathf.Max(3f, flash * 3f));
            if (Program.stormGap > 0f)
            {
                if (nextStorm < 0f) nextStorm = clock + Gap();
                else if (clock >= nextStorm)
                {
                    nextStorm = clock + Gap();
                    float power = 0.5f + (float)rng.NextDouble() * 0.8f;
                    Strike(power);
                    // The thunder follows the flash; only a strike of the storm's own makes one,
                    // since scenes that strike play their own.
                    if (Active == this && !Scenery.Quiet) Sfx.Play("thunder", 0.25f + power * 0.3f, 0.8f + (float)rng.NextDouble() * 0.3f);
                }
            }
            if (Active == this) Apply();
        }

        // A storm's strikes come irregularly, from half to one and a half times the gap apart.
        private float Gap()
        {
            return Program.stormGap * (0.5f + (float)rng.NextDouble());
        }

        // Finds the steps around the clock and sets everything the sky colours.
        private void Apply()
        {
            if (Program == null || Program.steps == null || Program.steps.Length == 0) return;
            float length = Program.Length;
            float t = length > 0f ? Mathf.Repeat(clock, length) : 0f;
            int k = 0;
            float blend = 0f;
            for (int i = 0; i < Program.steps.Length; i++)
            {
                SkyStep s = Program.steps[i];
                if (t < s.hold + s.fade || i == Program.steps.Length - 1)
                {
                    k = i;
                    blend = t <= s.hold || s.fade <= 0f ? 0f : Mathf.Clamp01((t - s.hold) / s.fade);
                    break;
                }
                t -= s.hold + s.fade;
            }
            SkyDef a = Program.steps[k].sky, b = Program.steps[(k + 1) % Program.steps.Length].sky;
            Skies.SetBlend(a, b, blend);
            Color horizon = Color.Lerp(a.ShownHorizon, b.ShownHorizon, blend);
            Color ambient = Color.Lerp(a.ShownAmbient, b.ShownAmbient, blend);
            Color fog = Color.Lerp(Skies.BaseFog, horizon, Skies.FogMix);
            Color light = Color.Lerp(Skies.BaseAmbient, ambient, Skies.AmbientMix);
            float f = Mathf.Clamp01(flash);
            Color white = new Color(0.92f, 0.94f, 1f);
            RenderSettings.fogColor = Color.Lerp(fog, white, f * 0.6f);
            RenderSettings.ambientLight = Color.Lerp(light, white, f * 0.8f);
            Camera cam = Camera.main;
            if (cam != null) cam.backgroundColor = Color.Lerp(fog, white, f * 0.8f);
            if (sun != null)
            {
                sun.color = Color.Lerp(Color.Lerp(a.sunColor, b.sunColor, blend), white, f);
                sun.intensity = Mathf.Lerp(a.sunIntensity, b.sunIntensity, blend) + flash * 1.5f;
                sun.transform.rotation = Quaternion.Euler(Mathf.Lerp(a.sunPitch, b.sunPitch, blend),
                    Mathf.LerpAngle(a.sunYaw, b.sunYaw, blend), 0f);
            }
        }

        // Each director's storm keeps its own rhythm, seeded by the name of the object it sits on.
        private int GetInstanceSeed()
        {
            return gameObject.name.GetHashCode();
        }
    }
}
