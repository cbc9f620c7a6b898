// Small working replacement of BepInEx (written from the mod's callers).
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    /// <summary>Log levels, as flags like BepInEx's.</summary>
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    /// <summary>One logged line.</summary>
    public partial class LogEventArgs : EventArgs
    {
        public object Data { get; protected set; }
        public LogLevel Level { get; protected set; }
        public ILogSource Source { get; protected set; }

        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public override string ToString() => $"[{Level,-7}:{Source.SourceName}] {Data}";
    }

    public partial interface ILogSource : IDisposable
    {
        string SourceName { get; }
    }

    /// <summary>A named log source; every line goes to standard output as "[Info   :Name] message".</summary>
    public partial class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            Logger.Write(args);
            LogEvent?.Invoke(this, args);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        public void Dispose()
        {
            Logger.Sources.Remove(this);
        }
    }

    /// <summary>Creates log sources and writes their lines to standard output.</summary>
    public static partial class Logger
    {
        /// <summary>Every log source created so far.</summary>
        public static List<ILogSource> Sources { get; } = new List<ILogSource>();

        /// <summary>Stand-in only: the levels written to standard output (all by default).</summary>
        public static LogLevel ConsoleLevels = LogLevel.All;

        /// <summary>Stand-in only: every line written, also handed here (tests may listen).</summary>
        public static event Action<LogEventArgs> Logged;

        private static readonly object s_lock = new object();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            lock (s_lock) Sources.Add(source);
            return source;
        }

        internal static void Write(LogEventArgs args)
        {
            if ((ConsoleLevels & args.Level) != 0)
            {
                lock (s_lock) Console.Out.WriteLine(args.ToString());
            }
            Logged?.Invoke(args);
        }
    }
}
