// Small working replacement of AdventureBackpacks (an optional mod), written from Selnovia's reflective calls.
using System.Collections.Generic;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace AdventureBackpacks
{
    /// <summary>The plug-in: adds its backpacks (worn on the shoulders like a cape) to the game once the vanilla prefabs exist.</summary>
    [BepInPlugin("vapok.mods.adventurebackpacks", "AdventureBackpacks", "1.7.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public partial class AdventureBackpacksPlugin : BaseUnityPlugin
    {
        /// <summary>The backpacks: prefab name, shown name, the cape they are made from.</summary>
        public static readonly (string prefab, string name, string from)[] Kinds =
        {
            ("BackpackMeadows", "Rugged Backpack", "CapeDeerHide"),
            ("BackpackBlackForest", "Arctic Backpack", "CapeTrollHide"),
        };

        /// <summary>Prefab and item names of the backpacks added.</summary>
        public static readonly HashSet<string> Names = new HashSet<string>();

        public void Awake()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddBackpacks;
        }

        public void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddBackpacks;
        }

        private void AddBackpacks()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddBackpacks;
            foreach ((string prefab, string name, string from) in Kinds)
            {
                var item = new CustomItem(prefab, from, new ItemConfig
                {
                    Name = name,
                    Description = "Room on your back for more.",
                    CraftingStation = "piece_workbench",
                    Requirements = new[] { new RequirementConfig("LeatherScraps", 8), new RequirementConfig("DeerHide", 4) },
                });
                if (item.IsValid() && ItemManager.Instance.AddItem(item))
                {
                    Names.Add(prefab);
                    Names.Add(name);
                }
            }
            Logger.LogInfo("AdventureBackpacks: " + Names.Count / 2 + " backpacks added");
        }
    }
}
