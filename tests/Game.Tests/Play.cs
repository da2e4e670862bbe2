using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit.Sdk;

namespace DragonWars.Tests
{
    /// <summary>
    /// One run of the game from its start, the stand-in host (stubs/Player), as a user would run
    /// it: in a fresh working directory that holds a copy of the game's data, with a fresh HOME
    /// (preferences and saves), fed keys and clicks on standard input. A screen is what the game
    /// drew in the last frame, one text a line.
    /// </summary>
    sealed class Play : IDisposable
    {
        /// <summary>The project's root (the game's data and the tests' own).</summary>
        public static readonly string Root = typeof(Play).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == "Root").Value;

        // Unknown to the host, which answers it with one line: the end of a screen.
        const string Mark = "end-of-screen";
        static readonly TimeSpan Patience = TimeSpan.FromSeconds(90);

        public readonly string Dir, Home;
        readonly bool ownHome;
        readonly Process process;
        readonly BlockingCollection<string> output = new BlockingCollection<string>();
        readonly StringBuilder errors = new StringBuilder();

        /// <summary>
        /// Starts a run with the switches. Files go into the working directory first, or, with a
        /// path starting "~/", into the folder the game keeps its saves in. A home from an earlier
        /// run carries its preferences and saves over.
        /// </summary>
        public Play(string switches = "", string home = null, params (string Path, string Text)[] files)
        {
            Dir = Temp();
            ownHome = home == null;
            Home = home ?? Temp();
            string data = Path.Combine("Assets", "Resources", "DragonWars");
            Directory.CreateDirectory(Path.Combine(Dir, data));
            foreach (string f in Directory.GetFiles(Path.Combine(Root, data)))
                File.Copy(f, Path.Combine(Dir, data, Path.GetFileName(f)));
            foreach (var (path, text) in files)
                Write(path, text);
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                WorkingDirectory = Dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(Player);
            foreach (string s in switches.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                start.ArgumentList.Add(s);
            start.Environment["HOME"] = Home;
            process = new Process { StartInfo = start };
            process.OutputDataReceived += (_, e) => { if (e.Data != null) output.Add(e.Data); else output.CompleteAdding(); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (errors) errors.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>Where the game keeps saves and preferences for this run's HOME.</summary>
        public string SaveDir => Path.Combine(Home, ".config", "unity3d", "DefaultCompany", "Program");

        /// <summary>What the run wrote to standard error: the game's logs and its exceptions.</summary>
        public string Errors
        {
            get { lock (errors) return errors.ToString(); }
        }

        /// <summary>Host commands, one a line.</summary>
        public void Do(string commands)
        {
            if (process.HasExited)
                throw new XunitException("The run has ended (exit " + process.ExitCode + ").\n" + Errors);
            foreach (string line in commands.Split('\n'))
                process.StandardInput.WriteLine(line.Trim());
            process.StandardInput.Flush();
        }

        /// <summary>The next screen, after every line the host printed since the last one.</summary>
        public List<string> Screen()
        {
            Do("screen\n" + Mark);
            var lines = new List<string>();
            while (true)
            {
                if (!output.TryTake(out string line, Patience))
                    throw new XunitException(output.IsCompleted ? "The run ended.\n" + Errors : "No screen in time.\n" + Errors);
                if (line == "unknown command: " + Mark)
                    return lines;
                lines.Add(line);
            }
        }

        /// <summary>Fails, showing the screen and the exceptions the run logged, unless the screen shows the text.</summary>
        public void Sees(List<string> screen, string text)
        {
            if (!Has(screen, text))
                throw Fail("The screen lacks \"" + text + "\"", screen);
        }

        /// <summary>Fails unless the screen is without the text.</summary>
        public void Lacks(List<string> screen, string text)
        {
            if (Has(screen, text))
                throw Fail("The screen shows \"" + text + "\"", screen);
        }

        public static bool Has(List<string> screen, string text)
        {
            return string.Join("\n", screen).Contains(text);
        }

        public XunitException Fail(string why, List<string> screen)
        {
            string logged = string.Join("\n", Errors.Split('\n').SkipWhile(l => !l.StartsWith("Exception")).Take(12));
            return new XunitException(why + ". Screen:\n" + string.Join("\n", screen) + (logged.Length > 0 ? "\nLogged:\n" + logged : ""));
        }

        /// <summary>The HUD's line with the facing, the cell and the steps ("Facing N   cell 8,8   steps 0"), or "".</summary>
        public static string Where(List<string> screen)
        {
            return screen.FirstOrDefault(l => l.StartsWith("Facing ")) ?? "";
        }

        /// <summary>The title's Begin, the first-run choice when it comes (Classic unless asked), then the story card.</summary>
        public List<string> Begin(bool assisted = false)
        {
            Do("key Return\nwait 3\nkey " + (assisted ? "Alpha1" : "Alpha2") + "\nwait 3");
            return Settle();
        }

        /// <summary>
        /// Skips a film (Esc) or reads a story card to its end (a key, then another) until the
        /// map's HUD shows. A card opens once the view has glided to a new place and takes keys
        /// only after 1.5 s, so each round lets 4 s pass first.
        /// </summary>
        public List<string> Settle()
        {
            List<string> s = null;
            for (int i = 0; i < 12; i++)
            {
                Do("wait 120");
                s = Screen();
                if (Where(s).Length > 0)
                    return s;
                Do(Has(s, "Esc: skip the scene") ? "key Escape" : "key Return\nwait 2\nkey Return");
            }
            throw Fail("No map after the films and cards", s);
        }

        /// <summary>
        /// Moves a key at a time (W, A, S, D, Q, E, one letter each), as a user walks. A random
        /// fight on the way is won with the quick fight, and the walk goes on; a key the fight's
        /// start swallowed (the HUD unchanged) is pressed again.
        /// </summary>
        public List<string> Walk(string keys)
        {
            List<string> s = Screen();
            foreach (char k in keys)
            {
                string before = Where(s);
                for (int tries = 0; tries < 3; tries++)
                {
                    Do("key " + k + "\nwait 12");
                    s = Screen();
                    if (!Has(s, "[Attack]"))
                        break;
                    Until(x => Has(x, "Victory! "), x => Has(x, "[Quick]") ? "key Q\nwait 30" : "wait 30", 60, "a random fight won");
                    Do("wait 12");
                    s = Screen();
                    if (Where(s) != before)
                        break;
                }
            }
            return s;
        }

        /// <summary>Runs the commands again and again, a bounded number of times, until a screen passes the test.</summary>
        public List<string> Until(Func<List<string>, bool> done, Func<List<string>, string> next, int times, string what)
        {
            List<string> s = Screen();
            for (int i = 0; i < times && !done(s); i++)
            {
                Do(next(s));
                s = Screen();
            }
            if (!done(s))
                throw Fail("Never came: " + what, s);
            return s;
        }

        /// <summary>True once the run has ended by itself, within the seconds given.</summary>
        public bool Ended(int seconds)
        {
            return process.WaitForExit(seconds * 1000);
        }

        /// <summary>Ends the input, waits for the run to end, and gives its exit code.</summary>
        public int Finish()
        {
            if (!process.HasExited)
                process.StandardInput.Close();
            if (!process.WaitForExit((int)Patience.TotalMilliseconds))
                throw new XunitException("The run did not end.\n" + Errors);
            process.WaitForExit();
            return process.ExitCode;
        }

        /// <summary>Writes a file into the working directory, or with "~/" into the save folder.</summary>
        public void Write(string path, string text)
        {
            string full = path.StartsWith("~/") ? Path.Combine(SaveDir, path.Substring(2)) : Path.Combine(Dir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
        }

        /// <summary>
        /// A run that loads the tests' saved game (Data/party.json) from the title: the party
        /// stands at (10,8) of the start map, facing the dogs' alley to the east. Bram carries a
        /// Short Sword and a Leather Helm, Corwin knows Low Magic with Lesser Heal and Mage Light
        /// and carries a Mage Fire scroll, Sable is hurt and her pack is full.
        /// </summary>
        public static Play WithParty()
        {
            var play = new Play("", null, ("~/save1.json", Data("party.json")));
            // The first-run choice comes up over a loaded game too.
            play.Do("key L\nwait 3\nclick Slot 1\nwait 3\nkey Alpha2\nwait 2");
            play.Sees(play.Settle(), "Game loaded.");
            return play;
        }

        /// <summary>A file of the tests' own data (tests/Game.Tests/Data).</summary>
        public static string Data(string name)
        {
            return File.ReadAllText(Path.Combine(Root, "tests", "Game.Tests", "Data", name));
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill(true);
            process.Dispose();
            Remove(Dir);
            if (ownHome)
                Remove(Home);
        }

        static string Temp()
        {
            string d = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        static void Remove(string dir)
        {
            try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// The host's program: beside the tests when the reference copied it with its runtime
        /// settings, else in the host project's own build output.
        /// </summary>
        static readonly string Player = FindPlayer();

        static string FindPlayer()
        {
            string here = AppContext.BaseDirectory;
            if (File.Exists(Path.Combine(here, "Player.runtimeconfig.json")))
                return Path.Combine(here, "Player.dll");
            foreach (string dir in new[] { Path.Combine(here, "..", "..", "Player"), Path.Combine(Root, "stubs", "Player", "bin") })
                if (Directory.Exists(dir))
                    foreach (string f in Directory.GetFiles(dir, "Player.runtimeconfig.json", SearchOption.AllDirectories))
                        return Path.Combine(Path.GetDirectoryName(f), "Player.dll");
            throw new FileNotFoundException("No build of stubs/Player with its runtime settings.");
        }
    }
}
