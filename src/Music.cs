using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// The music: one named track at a time ("title", "game", a fight track, "war", "lair", "ending",
    /// "zone_&lt;zone&gt;", or "" for none), cross-faded from the last one. The game names the track it wants
    /// every frame through <see cref="Tick"/>; a track's clip is Resources/Music/&lt;name&gt;, and a track with no
    /// clip is silence, though it still counts as the current track.
    /// Tick also reads the mute keys the help lists: M mutes the music and X the effects and ambience, unless
    /// the game has blocked them (in a fight M is the mighty blow) or a text box has the keys.
    /// The volume is read back from the options' PlayerPrefs key "musicVol"; the mute is kept here under
    /// "musicMuted".
    /// </summary>
    public static class Music
    {
        private const string VolumeKey = "musicVol";
        private const string MutedKey = "musicMuted";
        // Seconds for a track to fade in or out.
        private const float FadeSeconds = 1.5f;
        private static readonly string[] FightTracks = { "combat", "combat2", "combat3" };
        private const string BossTrack = "combat_boss";

        /// <summary>Set by the game each frame: true while the M and X keys belong to the fight.</summary>
        public static bool MuteKeyBlocked;

        /// <summary>The -mute switch: silence for the whole run, without touching the saved mutes.</summary>
        public static bool TestMute;

        /// <summary>A share of the music volume, lowered while someone speaks in a film and put back to 1 after.</summary>
        public static float Duck = 1f;

        private static bool loaded;
        private static float volume = 0.7f;
        private static bool muted;
        private static string current = "";
        private static string lastFight;
        private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        // The playing track's source and the one fading out under it; they swap at each change.
        private static AudioSource playing;
        private static AudioSource fading;

        /// <summary>The music volume, 0..1.</summary>
        public static float Volume
        {
            get { Load(); return volume; }
            set { Load(); volume = Mathf.Clamp01(value); }
        }

        /// <summary>Music off. Saved at once, since the M key sets it outside the options screen.</summary>
        public static bool Muted
        {
            get { Load(); return muted; }
            set { Load(); muted = Sfx.SaveMute(MutedKey, value); }
        }

        /// <summary>
        /// A track for a fight that is starting: the boss track for a big foe, else one of the fight tracks,
        /// never the same one twice running.
        /// </summary>
        public static string PickFightTrack(bool boss)
        {
            if (boss) return BossTrack;
            string pick = FightTracks[Random.Range(0, FightTracks.Length)];
            if (pick == lastFight) pick = FightTracks[(System.Array.IndexOf(FightTracks, pick) + 1) % FightTracks.Length];
            lastFight = pick;
            return pick;
        }

        /// <summary>
        /// Called every frame with the track the game wants: reads the mute keys, switches to a new track when
        /// the name changes, and moves the volumes toward their targets.
        /// </summary>
        public static void Tick(string song)
        {
            if (!MuteKeyBlocked && GUIUtility.keyboardControl == 0) // never inside a text box
            {
                if (Input.GetKeyDown(KeyCode.M)) Muted = !Muted;
                if (Input.GetKeyDown(KeyCode.X)) Sfx.Muted = !Sfx.Muted;
            }
            if (song == null) song = "";
            if (song != current) Switch(song);
            Fade();
        }

        private static void Load()
        {
            if (loaded) return;
            loaded = true;
            volume = Mathf.Clamp01(PlayerPrefs.GetFloat(VolumeKey, 0.7f));
            muted = PlayerPrefs.GetInt(MutedKey, 0) != 0;
        }

        // The old track goes to the fading source and the new one starts from silence on the other.
        private static void Switch(string song)
        {
            current = song;
            if (playing == null)
            {
                var holder = new GameObject("Music");
                playing = holder.AddComponent<AudioSource>();
                fading = holder.AddComponent<AudioSource>();
            }
            AudioSource old = playing;
            playing = fading;
            fading = old;
            AudioClip clip = Clip(song);
            playing.Stop();
            playing.clip = clip;
            playing.loop = true;
            playing.spatialBlend = 0f;
            playing.volume = 0f;
            if (clip != null) playing.Play();
        }

        // Unscaled time, so the music keeps fading while the game is paused.
        private static void Fade()
        {
            if (playing == null) return;
            float target = Muted || TestMute ? 0f : Mathf.Clamp01(Volume * Sfx.Master * Duck);
            float step = Time.unscaledDeltaTime / FadeSeconds;
            playing.volume = Mathf.MoveTowards(playing.volume, target, step);
            if (fading.clip != null)
            {
                fading.volume = Mathf.MoveTowards(fading.volume, 0f, step);
                if (fading.volume <= 0f) { fading.Stop(); fading.clip = null; }
            }
        }

        private static AudioClip Clip(string song)
        {
            if (song.Length == 0) return null;
            AudioClip clip;
            if (!clips.TryGetValue(song, out clip))
            {
                clip = Resources.Load<AudioClip>("Music/" + song);
                clips[song] = clip;
            }
            return clip;
        }
    }
}
