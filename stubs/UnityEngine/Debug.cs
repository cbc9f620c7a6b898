// Plain stand-in of the Unity engine (written from the mod's callers).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Exception = 4 }

    /// <summary>Debug logging writes to standard output.</summary>
    public static partial class Debug
    {
        static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            switch (type)
            {
                case LogType.Warning: Console.Out.WriteLine("[Warning] " + text); break;
                case LogType.Error: case LogType.Assert: case LogType.Exception: Console.Out.WriteLine("[Error] " + text); break;
                default: Console.Out.WriteLine(text); break;
            }
            Application.RaiseLog(text, "", type);
        }

        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception)
        {
            // Besides logging, the exception is kept in Frames.Errors, a list that Unity does not
            // have.
            Frames.RecordError(exception);
            Write(LogType.Exception, exception);
        }
    }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;

        internal static void RaiseLog(string text, string stack, LogType type)
        {
            logMessageReceived?.Invoke(text, stack, type);
            logMessageReceivedThreaded?.Invoke(text, stack, type);
        }
    }
}
