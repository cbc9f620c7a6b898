// Small working replacement of BepInEx (written from the mod's callers).
using System.Collections.Generic;

namespace BepInEx
{
    /// <summary>What the chainloader knows of a loaded plugin.</summary>
    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public IEnumerable<BepInDependency> Dependencies { get; set; } = new List<BepInDependency>();
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; } = "";
        public string TypeName { get; set; } = "";

        public override string ToString() => Metadata == null ? TypeName : Metadata.Name + " " + Metadata.Version;
    }
}
