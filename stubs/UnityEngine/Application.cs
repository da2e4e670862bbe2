// Stand-in for the Unity engine: the running application — its folders, version, quitting and log hook.
using System;
using System.IO;

namespace UnityEngine
{
    /// <summary>The application: where its data lives, its version, quitting, and the log event.</summary>
    public class Application
    {
        /// <summary>The signature of logMessageReceived handlers.</summary>
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        private static string dataPathValue;
        private static bool raising;

        /// <summary>Raised for every message logged through Debug and every exception the engine catches.</summary>
        public static event LogCallback logMessageReceived;

        /// <summary>Set by Quit; the host ends the run after the frame.</summary>
        internal static bool quitRequested;

        /// <summary>
        /// The project's Assets folder: the first "Assets" folder in the current directory or above
        /// it, else above the program's own folder.
        /// </summary>
        public static string dataPath
        {
            get
            {
                if (dataPathValue == null)
                    dataPathValue = FindAssets(Directory.GetCurrentDirectory()) ?? FindAssets(AppContext.BaseDirectory)
                        ?? Path.Combine(Directory.GetCurrentDirectory(), "Assets");
                return dataPathValue;
            }
        }

        /// <summary>A per-user folder for saves and settings: $HOME/.config/unity3d/DefaultCompany/Program, made on demand.</summary>
        public static string persistentDataPath
        {
            get
            {
                string home = Environment.GetEnvironmentVariable("HOME");
                if (string.IsNullOrEmpty(home))
                    home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string path = Path.Combine(home, ".config", "unity3d", "DefaultCompany", "Program");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>The version set in the player settings.</summary>
        public static string version
        {
            get { return "1.0"; }
        }

        /// <summary>There is no browser here, so a link opens nothing.</summary>
        public static void OpenURL(string url)
        {
        }

        /// <summary>Asks to quit; the run ends with exit code 0 once the current frame is over.</summary>
        public static void Quit()
        {
            quitRequested = true;
        }

        private static string FindAssets(string start)
        {
            for (DirectoryInfo dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, "Assets");
                if (Directory.Exists(candidate))
                    return candidate;
            }
            return null;
        }

        internal static void Raise(string condition, string stackTrace, LogType type)
        {
            // A handler that logs must not call itself again without end.
            if (raising || logMessageReceived == null)
                return;
            raising = true;
            try
            {
                logMessageReceived(condition, stackTrace, type);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Exception: " + e.GetType().Name + ": " + e.Message);
            }
            finally
            {
                raising = false;
            }
        }
    }
}
