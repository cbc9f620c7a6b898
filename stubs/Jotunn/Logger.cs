// Small working replacement of Jotunn (written from the mod's callers).
using BepInEx.Logging;

namespace Jotunn
{
    /// <summary>Jötunn's own log source ("[Warning:Jotunn] ...").</summary>
    internal static partial class Logger
    {
        private static ManualLogSource s_log;

        private static ManualLogSource Log => s_log ?? (s_log = BepInEx.Logging.Logger.CreateLogSource("Jotunn"));

        public static void Info(object data) => Log.LogInfo(data);
        public static void Warning(object data) => Log.LogWarning(data);
        public static void Error(object data) => Log.LogError(data);
        public static void Debug(object data) => Log.LogDebug(data);
    }
}
