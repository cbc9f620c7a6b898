// Small working replacement of Jotunn (written from the mod's callers).
using System;

namespace Jotunn.Utils
{
    /// <summary>Who must have the mod installed for a connection.</summary>
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod = 2,
    }

    /// <summary>How closely client and server versions must match.</summary>
    public enum VersionStrictness
    {
        None = 0,
        Minor = 2,
    }

    /// <summary>Declares a plugin's network compatibility (single-player stand-in: only recorded).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; set; }
        public VersionStrictness EnforceSameVersion { get; set; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}
