// Small working replacement of Jotunn (written from the mod's callers).

namespace Jotunn
{
    /// <summary>Jötunn's plugin identity (mods name it in BepInDependency).</summary>
    public partial class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}
