// Small working replacement of Jotunn (written from the mod's callers).
using System;

namespace Jotunn.Utils
{
    /// <summary>Who must have the mod installed for a connection.</summary>
    public enum CompatibilityLevel
    {
        NotEnforced = 0,
        VersionCheckOnly = 1,
        EveryoneMustHaveMod = 2,
        ClientMustHaveMod = 3,
        ServerMustHaveMod = 4,
    }

    /// <summary>How closely client and server versions must match.</summary>
    public enum VersionStrictness
    {
        None = 0,
        Major = 1,
        Minor = 2,
        Patch = 3,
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
