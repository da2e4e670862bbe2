// Stand-in for the Unity engine: frame time, advancing a fixed 1/30 s per frame.
namespace UnityEngine
{
    /// <summary>
    /// Time as the frames see it. Every frame lasts 1/30 s of unscaled time and 1/30 s ×
    /// timeScale of game time, so runs are the same every time.
    /// </summary>
    public class Time
    {
        /// <summary>The length of one frame in unscaled seconds.</summary>
        internal const double FrameLength = 1.0 / 30.0;

        private static double gameTime;
        private static double unscaledTimeValue;
        private static float frameDelta = (float)FrameLength;

        /// <summary>Game time since the start, in seconds.</summary>
        public static float time
        {
            get { return (float)gameTime; }
        }

        /// <summary>The game time this frame took.</summary>
        public static float deltaTime
        {
            get { return frameDelta; }
        }

        /// <summary>Unscaled time since the start; the same clock as realtimeSinceStartup here.</summary>
        public static float unscaledTime
        {
            get { return (float)unscaledTimeValue; }
        }

        public static float unscaledDeltaTime
        {
            get { return (float)FrameLength; }
        }

        /// <summary>Frame time, not wall-clock time, so that runs repeat exactly.</summary>
        public static float realtimeSinceStartup
        {
            get { return (float)unscaledTimeValue; }
        }

        /// <summary>How fast game time runs against unscaled time; 0 stops it.</summary>
        public static float timeScale { get; set; } = 1f;

        /// <summary>Frames begun since the start.</summary>
        public static int frameCount { get; private set; }

        /// <summary>Game time in full precision, for the engine's own timers.</summary>
        internal static double Exact
        {
            get { return gameTime; }
        }

        /// <summary>Moves time on by one frame.</summary>
        internal static void Advance()
        {
            frameCount++;
            unscaledTimeValue += FrameLength;
            frameDelta = (float)(FrameLength * timeScale);
            gameTime += FrameLength * timeScale;
        }
    }
}
