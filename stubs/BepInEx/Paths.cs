// Small working replacement of BepInEx (written from the mod's callers).
using System;
using System.IO;

namespace BepInEx
{
    /// <summary>BepInEx's folders, under &lt;current directory&gt;/BepInEx unless SELNOVIA_BEPINEX_ROOT (or SetRoot) moves them.</summary>
    public static partial class Paths
    {
        /// <summary>Stand-in only: a root set in code wins over the environment variable; null goes back to the default.</summary>
        public static string RootOverride;

        public static string GameRootPath => Directory.GetCurrentDirectory();

        public static string BepInExRootPath
        {
            get
            {
                if (!string.IsNullOrEmpty(RootOverride)) return Path.GetFullPath(RootOverride);
                string env = Environment.GetEnvironmentVariable("SELNOVIA_BEPINEX_ROOT");
                if (!string.IsNullOrEmpty(env)) return Path.GetFullPath(env);
                return Path.Combine(GameRootPath, "BepInEx");
            }
        }

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }
}
