// Plain stand-in of the Unity engine (written from the mod's callers).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13, WindowsServer = 46, LinuxServer = 47 }
    public enum SystemLanguage { English = 10, Unknown = 43 }

    /// <summary>Debug logging writes to standard output.</summary>
    public static partial class Debug
    {
        public static bool isDebugBuild => true;
        public static ILogger unityLogger { get; } = new Logger();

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

        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception)
        {
            Frames.RecordError(exception);
            Write(LogType.Exception, exception);
        }
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message); }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f, bool depthTest = true) { }
        public static void Break() { }
    }

    public partial interface ILogger
    {
        bool logEnabled { get; set; }
        void Log(object message);
        void LogWarning(string tag, object message);
        void LogError(string tag, object message);
    }

    public partial class Logger : ILogger
    {
        public bool logEnabled { get; set; } = true;
        public void Log(object message) { if (logEnabled) Debug.Log(message); }
        public void LogWarning(string tag, object message) { if (logEnabled) Debug.LogWarning(tag + ": " + message); }
        public void LogError(string tag, object message) { if (logEnabled) Debug.LogError(tag + ": " + message); }
    }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;

        internal static void RaiseLog(string text, string stack, LogType type)
        {
            logMessageReceived?.Invoke(text, stack, type);
            logMessageReceivedThreaded?.Invoke(text, stack, type);
        }

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode { get; set; } = true;
        public static bool isFocused { get; set; } = true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static string version { get; set; } = "0.220.5";
        public static string unityVersion => "2022.3.50f1";
        public static string productName { get; set; } = "Valheim";
        public static string companyName { get; set; } = "IronGate";
        public static string identifier => "com.irongate.valheim";
        public static RuntimePlatform platform => Environment.OSVersion.Platform == PlatformID.Win32NT ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static string dataPath => System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "valheim_Data");
        public static string streamingAssetsPath => System.IO.Path.Combine(dataPath, "StreamingAssets");
        public static string persistentDataPath => System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "persistent");
        public static string temporaryCachePath => System.IO.Path.GetTempPath();
        public static void Quit() { quitting?.Invoke(); }
        public static void Quit(int exitCode) { quitting?.Invoke(); }
        public static void OpenURL(string url) { }
    }
}
