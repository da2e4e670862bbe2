using System.Diagnostics;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// The -video run: ffmpeg records the screen into the given file while the game marks its chapters.
    /// The chapter list is written beside the video as "&lt;video path without extension&gt;_chapters.txt"
    /// (for v.mp4, v_chapters.txt): one line per mark, the seconds since recording began and the title,
    /// separated by a tab, as in the paced log. If ffmpeg cannot be started a warning says so, and the
    /// chapter list is kept all the same.
    /// </summary>
    public static class VideoRecorder
    {
        private static Process ffmpeg;
        private static string chapterPath;
        private static float startTime;

        /// <summary>
        /// Starts recording the screen into path with the ffmpeg binary bin (null: "ffmpeg" from the PATH), and
        /// begins a fresh chapter list beside it.
        /// </summary>
        public static void Begin(string path, string bin)
        {
            startTime = Time.realtimeSinceStartup;
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            chapterPath = Path.Combine(folder, Path.GetFileNameWithoutExtension(path) + "_chapters.txt");
            File.WriteAllText(chapterPath, "");

            string exe = string.IsNullOrEmpty(bin) ? "ffmpeg" : bin;
            var start = new ProcessStartInfo(exe, GrabArguments(path))
            {
                UseShellExecute = false,
                // ffmpeg ends the file properly when it reads "q", which is how the recording is stopped.
                RedirectStandardInput = true,
                CreateNoWindow = true,
            };
            try
            {
                ffmpeg = Process.Start(start);
            }
            catch (System.Exception e)
            {
                ffmpeg = null;
                UnityEngine.Debug.LogWarning("[Video] could not start " + exe + ": " + e.Message
                    + "; no video is recorded, the chapters still go to " + chapterPath);
                return;
            }
            // A grabber with no screen to grab stops at once; that is worth the same warning.
            if (ffmpeg.WaitForExit(500))
            {
                UnityEngine.Debug.LogWarning("[Video] " + exe + " stopped at once (exit code " + ffmpeg.ExitCode
                    + "); no video is recorded, the chapters still go to " + chapterPath);
                ffmpeg = null;
                return;
            }
            System.AppDomain.CurrentDomain.ProcessExit += (sender, args) => Stop();
        }

        /// <summary>Adds a chapter: the time since recording began and its title. Nothing before Begin.</summary>
        public static void Mark(string title)
        {
            if (chapterPath == null) return;
            float at = Time.realtimeSinceStartup - startTime;
            File.AppendAllText(chapterPath, at.ToString("0.0", CultureInfo.InvariantCulture) + "\t" + title
                + System.Environment.NewLine);
        }

        // The whole screen, 30 frames a second: the desktop on Windows, the X display elsewhere.
        private static string GrabArguments(string path)
        {
            string input;
            if (System.Environment.OSVersion.Platform == System.PlatformID.Win32NT)
                input = "-f gdigrab -framerate 30 -i desktop";
            else
            {
                string display = System.Environment.GetEnvironmentVariable("DISPLAY");
                input = "-f x11grab -framerate 30 -i " + (string.IsNullOrEmpty(display) ? ":0.0" : display);
            }
            return "-y -loglevel error -nostats " + input
                + " -c:v libx264 -preset ultrafast -pix_fmt yuv420p \"" + path + "\"";
        }

        // Asks ffmpeg to finish the file when the game ends, and gives it a few seconds to do so.
        private static void Stop()
        {
            if (ffmpeg == null) return;
            try
            {
                if (!ffmpeg.HasExited)
                {
                    ffmpeg.StandardInput.Write("q");
                    ffmpeg.StandardInput.Flush();
                    ffmpeg.WaitForExit(5000);
                }
            }
            catch (System.Exception)
            {
                // The game is ending; a recorder that is already gone needs nothing more.
            }
            ffmpeg = null;
        }
    }
}
