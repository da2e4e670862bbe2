using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// The background sound of a map, in two looping layers: the bed of its look (the drip of a cave, the hum
    /// of a town) and the open-world layer over it (wind, water, crowds). The clips are
    /// Resources/Ambience/&lt;look&gt; and Resources/Ambience/&lt;look&gt;_outdoor, or map&lt;id&gt; and
    /// map&lt;id&gt;_outdoor for a map with its own; a layer with no clip is silent.
    /// The volume is read back from the options' PlayerPrefs key "ambVol"; the effects mute covers ambience too.
    /// </summary>
    public static class Ambience
    {
        private const string VolumeKey = "ambVol";
        // Seconds for a layer to swell from silence to full or die away.
        private const float FadeSeconds = 2f;

        private static bool loaded;
        private static float volume = 0.8f;
        private static AudioSource bedSource;
        private static AudioSource outdoorSource;
        private static float bedLevel;
        private static float outdoorLevel;

        /// <summary>The ambience volume, 0..1.</summary>
        public static float Volume
        {
            get { Load(); return volume; }
            set { Load(); volume = Mathf.Clamp01(value); }
        }

        /// <summary>Picks the two layers for a map that has just loaded.</summary>
        public static void Set(DungeonBuilder.Look look, int mapId)
        {
            if (bedSource == null)
            {
                var holder = new GameObject("Ambience");
                bedSource = holder.AddComponent<AudioSource>();
                outdoorSource = holder.AddComponent<AudioSource>();
            }
            string kind = look.ToString().ToLowerInvariant();
            Loop(bedSource, Resources.Load<AudioClip>("Ambience/map" + mapId) ?? Resources.Load<AudioClip>("Ambience/" + kind));
            Loop(outdoorSource, Resources.Load<AudioClip>("Ambience/map" + mapId + "_outdoor")
                ?? Resources.Load<AudioClip>("Ambience/" + kind + "_outdoor"));
        }

        /// <summary>
        /// Called every frame: level is the share of the bed (0 on the title, low in a fight), outdoor the share
        /// of the open-world layer (none in a fight, half while someone talks).
        /// </summary>
        public static void Tick(float level, float outdoor)
        {
            // Unscaled time, so the sound settles while the game is paused too.
            float step = Time.unscaledDeltaTime / FadeSeconds;
            bedLevel = Mathf.MoveTowards(bedLevel, Mathf.Clamp01(level), step);
            outdoorLevel = Mathf.MoveTowards(outdoorLevel, Mathf.Clamp01(outdoor), step);
            if (bedSource == null) return;
            float full = Sfx.Muted || Music.TestMute ? 0f : Volume * Sfx.Master;
            bedSource.volume = Mathf.Clamp01(bedLevel * full);
            outdoorSource.volume = Mathf.Clamp01(outdoorLevel * full);
        }

        private static void Load()
        {
            if (loaded) return;
            loaded = true;
            volume = Mathf.Clamp01(PlayerPrefs.GetFloat(VolumeKey, 0.8f));
        }

        // A layer whose clip is unchanged keeps playing through the map change.
        private static void Loop(AudioSource source, AudioClip clip)
        {
            if (clip == source.clip) return;
            source.Stop();
            source.clip = clip;
            source.loop = true;
            source.spatialBlend = 0f;
            if (clip != null) source.Play();
        }
    }
}
