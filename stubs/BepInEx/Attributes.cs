// Small working replacement of BepInEx (written from the mod's callers).
using System;

namespace BepInEx
{
    /// <summary>Marks a BaseUnityPlugin with its id, name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            System.Version parsed;
            this.Version = System.Version.TryParse(Version, out parsed) ? parsed : new Version(0, 0);
        }

        /// <summary>The attribute on a plugin type, or null.</summary>
        public static BepInPlugin FromType(Type pluginType)
        {
            var found = pluginType.GetCustomAttributes(typeof(BepInPlugin), true);
            return found.Length > 0 ? (BepInPlugin)found[0] : null;
        }
    }

    /// <summary>Marks that a plugin needs (or would like) another plugin.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
        }

        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }
}
