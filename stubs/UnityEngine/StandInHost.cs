// Stand-in for the Unity engine: the hooks a host program uses to play Unity's part. NOT part of Unity's API.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// What the host (stubs/Player) needs to run the game in place of Unity: boot the game
    /// assembly, run frames, feed input, ask for clicks and typing, read back what the GUI drew,
    /// and learn when the game has asked to quit. This class is not part of Unity; game code
    /// must not use it.
    /// </summary>
    public static class StandInHost
    {
        /// <summary>Calls every static method marked [RuntimeInitializeOnLoadMethod] in the assembly, whatever its visibility.</summary>
        public static void Boot(Assembly game)
        {
            // There is no scene to load, so "after the scene loads" is now.
            foreach (Type type in game.GetTypes())
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() == null || method.GetParameters().Length != 0)
                        continue;
                    try
                    {
                        method.Invoke(null, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        Debug.LogException(e.InnerException ?? e);
                    }
                }
            }
        }

        /// <summary>Runs one frame: Start, Update, coroutines, LateUpdate, the OnGUI passes, destruction.</summary>
        public static void RunFrame()
        {
            Runtime.RunFrame();
        }

        /// <summary>The key goes down for the next frame only.</summary>
        public static void PressKey(KeyCode key)
        {
            Input.Press(key);
        }

        /// <summary>The key goes down in the next frame and stays down until released.</summary>
        public static void HoldKey(KeyCode key)
        {
            Input.Hold(key);
        }

        /// <summary>A held key comes up in the next frame.</summary>
        public static void ReleaseKey(KeyCode key)
        {
            Input.Release(key);
        }

        /// <summary>A left click at a screen point (GUI coordinates, origin top left) in the next frame.</summary>
        public static void ClickAt(float x, float y)
        {
            Input.ClickAt(new Vector2(x, y));
        }

        /// <summary>In the next frame, the first enabled button or toggle whose text contains the text is clicked once.</summary>
        public static void Click(string text)
        {
            GuiRuntime.RequestClick(text);
        }

        /// <summary>After the frame that followed Click: whether a control took the click. Clears the request.</summary>
        public static bool ClickTaken()
        {
            return GuiRuntime.FinishClick();
        }

        /// <summary>In the next frame, the focused text field (else the first drawn) gets the text.</summary>
        public static void Type(string text)
        {
            GuiRuntime.RequestType(text);
        }

        /// <summary>After the frame that followed Type: whether a text field took the text. Clears the request.</summary>
        public static bool TypeTaken()
        {
            return GuiRuntime.FinishType();
        }

        /// <summary>
        /// The texts OnGUI drew in the last frame, in order: labels as they are, buttons as
        /// [text], text fields as {text}, toggles as [x] text or [ ] text.
        /// </summary>
        public static List<string> ScreenTexts()
        {
            List<string> lines = new List<string>();
            foreach (GuiRuntime.Recorded r in GuiRuntime.LastScreen)
            {
                if (r.Shown)
                    lines.Add(r.Line);
            }
            return lines;
        }

        /// <summary>True once the game has called Application.Quit.</summary>
        public static bool QuitRequested
        {
            get { return Application.quitRequested; }
        }

        /// <summary>Ends the run as Unity does on quitting: every object is destroyed and the preferences are saved.</summary>
        public static void Shutdown()
        {
            Runtime.DestroyAll();
            PlayerPrefs.SaveIfChanged();
        }
    }
}
