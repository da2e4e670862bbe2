// Stand-in for the Unity engine: audio components keep their settings; nothing is heard.
namespace UnityEngine
{
    public enum AudioReverbPreset
    {
        Off = 0,
        Cave = 9
    }

    /// <summary>A sound. None ships, so none is ever loaded; the type is here for the callers' null checks.</summary>
    public class AudioClip : Object
    {
        /// <summary>The length in seconds.</summary>
        public float length { get; internal set; }
    }

    /// <summary>A sound source. It keeps what it is given and plays nothing.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }

        public bool loop { get; set; }

        public float pitch { get; set; } = 1f;

        public float spatialBlend { get; set; }

        public float volume { get; set; } = 1f;

        public void Play()
        {
        }

        public void Stop()
        {
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
        }
    }

    /// <summary>The ears of the scene; only the master volume is kept.</summary>
    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; } = AudioReverbPreset.Off;
    }

    public class AudioEchoFilter : Behaviour
    {
        public float delay { get; set; } = 500f;

        public float decayRatio { get; set; } = 0.5f;

        public float dryMix { get; set; } = 1f;

        public float wetMix { get; set; } = 1f;
    }
}
