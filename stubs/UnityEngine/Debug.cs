// Stand-in for the Unity engine: logging to standard error, with Application.logMessageReceived raised for each message.
using System;

namespace UnityEngine
{
    /// <summary>The kind of a log message (Unity's values).</summary>
    public enum LogType
    {
        Error = 0,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    /// <summary>Logging. Each message goes to standard error with its level and to Application.logMessageReceived.</summary>
    public class Debug
    {
        public static void Log(object message)
        {
            Write(LogType.Log, message, "");
        }

        public static void LogWarning(object message)
        {
            Write(LogType.Warning, message, "");
        }

        public static void LogError(object message)
        {
            Write(LogType.Error, message, Environment.StackTrace);
        }

        /// <summary>An exception that escaped a message or coroutine; logged as Unity does, with its stack.</summary>
        internal static void LogException(Exception exception)
        {
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");
        }

        private static void Write(LogType type, object message, string stackTrace)
        {
            string text = message == null ? "Null" : message.ToString();
            Console.Error.WriteLine(type + ": " + text);
            if (type == LogType.Exception)
                Console.Error.WriteLine(stackTrace);
            Application.Raise(text, stackTrace, type);
        }
    }
}
