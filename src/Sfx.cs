using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// Sound effects by group name ("mroar", "step_wood", "levelup", ...). A group is a folder of clips under
    /// Resources/Sfx, and each play picks one of them at random, so repeated blows do not sound alike. A group
    /// with no clips plays nothing.
    /// Also holds the master volume (which the music and ambience follow too), the effects volume and the
    /// effects mute, which the options screen and the X key set. The volumes are read back from the PlayerPrefs
    /// keys the options write ("masterVol", "sfxVol"); the mute is kept here under "sfxMuted".
    /// </summary>
    public static class Sfx
    {
        private const string MasterKey = "masterVol";
        private const string VolumeKey = "sfxVol";
        private const string MutedKey = "sfxMuted";
        // Enough voices for a blow, its grunt, a splat and a roar in the same moment.
        private const int VoiceCount = 8;

        private static bool loaded;
        private static float master = 1f;
        private static float volume = 1f;
        private static bool muted;
        private static readonly Dictionary<string, AudioClip[]> groups = new Dictionary<string, AudioClip[]>();
        private static AudioSource[] voices;
        private static int nextVoice;

        /// <summary>The overall volume, 0..1, over effects, music and ambience alike.</summary>
        public static float Master
        {
            get { Load(); return master; }
            set { Load(); master = Mathf.Clamp01(value); }
        }

        /// <summary>The effects volume, 0..1.</summary>
        public static float Volume
        {
            get { Load(); return volume; }
            set { Load(); volume = Mathf.Clamp01(value); }
        }

        /// <summary>Effects and ambience off. Saved at once, since the X key sets it outside the options screen.</summary>
        public static bool Muted
        {
            get { Load(); return muted; }
            set { Load(); muted = SaveMute(MutedKey, value); }
        }

        /// <summary>Keeps a mute under its PlayerPrefs key, saved at once; gives the mute back.</summary>
        internal static bool SaveMute(string key, bool value)
        {
            PlayerPrefs.SetInt(key, value ? 1 : 0);
            PlayerPrefs.Save();
            return value;
        }

        /// <summary>
        /// Plays one clip of the group at volume × effects volume × master, at the given pitch. Silent while muted,
        /// in a -mute run, or when the group has no clips.
        /// </summary>
        public static void Play(string name, float volume, float pitch)
        {
            if (string.IsNullOrEmpty(name) || Muted || Music.TestMute) return;
            AudioClip clip = Pick(name);
            if (clip == null) return;
            AudioSource voice = NextVoice();
            voice.clip = clip;
            voice.loop = false;
            voice.spatialBlend = 0f;
            voice.pitch = pitch;
            voice.volume = Mathf.Clamp01(volume * Volume * Master);
            voice.Play();
        }

        // The saved settings are read on first use rather than in a static constructor, so nothing touches
        // PlayerPrefs before the engine is up.
        private static void Load()
        {
            if (loaded) return;
            loaded = true;
            master = Mathf.Clamp01(PlayerPrefs.GetFloat(MasterKey, 1f));
            volume = Mathf.Clamp01(PlayerPrefs.GetFloat(VolumeKey, 1f));
            muted = PlayerPrefs.GetInt(MutedKey, 0) != 0;
        }

        // A group's clips are looked up once and kept, the empty result too, so a missing group costs nothing
        // on later plays.
        private static AudioClip Pick(string name)
        {
            AudioClip[] clips;
            if (!groups.TryGetValue(name, out clips))
            {
                clips = Resources.LoadAll<AudioClip>("Sfx/" + name);
                if (clips == null) clips = new AudioClip[0];
                groups[name] = clips;
            }
            return clips.Length == 0 ? null : clips[Random.Range(0, clips.Length)];
        }

        // The voices take turns, so a new sound cuts off the oldest one rather than the one just started.
        private static AudioSource NextVoice()
        {
            if (voices == null || voices[0] == null)
            {
                var holder = new GameObject("Sfx");
                voices = new AudioSource[VoiceCount];
                for (int i = 0; i < VoiceCount; i++) voices[i] = holder.AddComponent<AudioSource>();
            }
            AudioSource voice = voices[nextVoice];
            nextVoice = (nextVoice + 1) % VoiceCount;
            return voice;
        }
    }
}
