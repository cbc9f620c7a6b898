// Small working replacement of BepInEx (written from the mod's callers).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    /// <summary>Loads plugins the way BepInEx does: one GameObject holding the plugin component.</summary>
    public static partial class Chainloader
    {
        /// <summary>Every plugin loaded so far, by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();

        /// <summary>The object holding the plugins (the last one created by LoadPlugin).</summary>
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Stand-in only: creates a GameObject, adds the plugin (its Awake runs) and returns it.</summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            if (pluginType == null) throw new ArgumentNullException(nameof(pluginType));
            if (!typeof(BaseUnityPlugin).IsAssignableFrom(pluginType))
                throw new ArgumentException(pluginType.FullName + " is not a BaseUnityPlugin");
            var metadata = BepInPlugin.FromType(pluginType);
            if (metadata == null)
                throw new ArgumentException(pluginType.FullName + " has no BepInPlugin attribute");

            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);

            var info = new PluginInfo
            {
                Metadata = metadata,
                Dependencies = pluginType.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToList(),
                Location = pluginType.Assembly.Location,
                TypeName = pluginType.FullName,
            };
            PluginInfos[metadata.GUID] = info;

            var go = new GameObject("BepInEx_Manager_" + metadata.Name);
            ManagerObject = go;
            var plugin = (BaseUnityPlugin)go.AddComponent(pluginType);
            info.Instance = plugin;
            Plugins.Add(plugin);
            return plugin;
        }

        /// <summary>Stand-in only: forgets every loaded plugin (between tests).</summary>
        public static void Reset()
        {
            PluginInfos.Clear();
            Plugins.Clear();
            ManagerObject = null;
        }
    }
}
