// The stand-in host that plays Unity's part: it boots the game and runs its frames from commands read on standard input.
using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// The start. It calls the game's [RuntimeInitializeOnLoadMethod] methods, then reads one
    /// command a line from standard input and runs frames for it:
    /// wait N | key NAME | hold NAME | release NAME | click TEXT | clickat X Y | type TEXT | screen | quit.
    /// Each command runs at least one frame. The run ends with exit code 0 at the end of the input,
    /// on quit, or when the game calls Application.Quit. The game reads its switches itself, through
    /// Environment.GetCommandLineArgs().
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            StandInHost.Boot(Assembly.Load(new AssemblyName("Game")));
            string line;
            while (!StandInHost.QuitRequested && (line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank lines and comments let a command file be laid out for reading.
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                int space = line.IndexOf(' ');
                string command = space < 0 ? line : line.Substring(0, space);
                string argument = space < 0 ? "" : line.Substring(space + 1).Trim();
                if (command == "quit")
                    break;
                Run(command, argument);
            }
            StandInHost.Shutdown();
            return 0;
        }

        /// <summary>Carries out one command.</summary>
        private static void Run(string command, string argument)
        {
            switch (command)
            {
                case "wait":
                    int frames = 1;
                    if (argument.Length > 0 && (!int.TryParse(argument, NumberStyles.Integer, CultureInfo.InvariantCulture, out frames) || frames < 1))
                    {
                        Console.WriteLine("bad frame count: " + argument);
                        frames = 1;
                    }
                    Frames(frames);
                    break;
                case "key":
                case "hold":
                case "release":
                    if (TryKey(argument, out KeyCode key))
                    {
                        if (command == "key")
                            StandInHost.PressKey(key);
                        else if (command == "hold")
                            StandInHost.HoldKey(key);
                        else
                            StandInHost.ReleaseKey(key);
                    }
                    else
                    {
                        Console.WriteLine("no key: " + argument);
                    }
                    Frames(1);
                    break;
                case "click":
                    StandInHost.Click(argument);
                    Frames(1);
                    if (!StandInHost.ClickTaken())
                        Console.WriteLine("no control: " + argument);
                    break;
                case "clickat":
                    string[] parts = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 2
                        && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                        && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                        StandInHost.ClickAt(x, y);
                    else
                        Console.WriteLine("bad point: " + argument);
                    Frames(1);
                    break;
                case "type":
                    StandInHost.Type(argument);
                    Frames(1);
                    if (!StandInHost.TypeTaken())
                        Console.WriteLine("no text field: " + argument);
                    break;
                case "screen":
                    Frames(1);
                    foreach (string text in StandInHost.ScreenTexts())
                        Console.WriteLine(text);
                    break;
                default:
                    Console.WriteLine("unknown command: " + command);
                    Frames(1);
                    break;
            }
        }

        /// <summary>Runs frames, stopping early once the game has asked to quit.</summary>
        private static void Frames(int count)
        {
            for (int i = 0; i < count && !StandInHost.QuitRequested; i++)
                StandInHost.RunFrame();
        }

        /// <summary>A key by its KeyCode name, in any case (a, A, Return, F1); numbers are not names.</summary>
        private static bool TryKey(string name, out KeyCode key)
        {
            key = KeyCode.None;
            if (name.Length == 0 || char.IsDigit(name[0]) || name[0] == '-')
                return false;
            return Enum.TryParse(name, true, out key) && key != KeyCode.None;
        }
    }
}
