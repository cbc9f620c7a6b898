// Small working replacement of Jotunn (written from the mod's callers).

/// <summary>Tag on a ConfigDescription telling the configuration manager (and Jötunn's config sync) how to treat a setting.</summary>
public sealed partial class ConfigurationManagerAttributes
{
    /// <summary>The setting comes from the server; only admins may change it in multiplayer.</summary>
    public bool IsAdminOnly { get; set; }
}
