// Small working replacement of BepInEx (written from the mod's callers).
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>A plugin's component: gets its config file (config/&lt;GUID&gt;.cfg), log source and info when created.</summary>
    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            var metadata = BepInPlugin.FromType(GetType());
            if (metadata == null)
                throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no BepInPlugin attribute");

            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out info))
            {
                info = new PluginInfo
                {
                    Metadata = metadata,
                    Dependencies = GetType().GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToList(),
                    Location = GetType().Assembly.Location,
                    TypeName = GetType().FullName,
                };
            }
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}
