using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using AdventureBackpacks;
using EpicLoot;
using Seasonality;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Selnovia.Tests
{
    /// <summary>The game with Epic Loot, Seasonality and AdventureBackpacks installed beside the mod.</summary>
    public class ModsInstalledHost : Host
    {
        /// <summary>
        /// Loaded after the plug-in, in this order.
        /// </summary>
        public ModsInstalledHost() : base(true, null, typeof(EpicLootPlugin), typeof(SeasonalityPlugin), typeof(AdventureBackpacksPlugin)) { }

        /// <summary>What the game printed while the action ran.</summary>
        public static string Output(Action action)
        {
            TextWriter old = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            try { action(); }
            finally { System.Console.SetOut(old); }
            return output.ToString();
        }
    }

    public class OptionalModTests : IClassFixture<ModsInstalledHost>
    {
        private readonly ModsInstalledHost m_host;

        public OptionalModTests(ModsInstalledHost host) { m_host = host; }

        private CharacterPanel.SlotUI Slot(Equipment.Slot slot)
        {
            // Tab toggles the inventory, so it is pressed only when the inventory is closed.
            if (!InventoryGui.IsVisible()) m_host.Press(KeyCode.Tab);
            return UnityEngine.Object.FindObjectsByType<CharacterPanel.SlotUI>(FindObjectsSortMode.None).First(s => s.Slot == slot);
        }

        private static void Click(CharacterPanel.SlotUI slot, PointerEventData.InputButton button)
        {
            slot.OnPointerClick(new PointerEventData(EventSystem.current) { button = button });
            Frames.Run(2);
        }

        private static string Text(string name) => UnityEngine.Object.FindObjectOfType<CharacterPanel>()
            .GetComponentsInChildren<Text>(true).First(t => t.name == name).text;

        /// <summary>A starred creature spawned from the console and struck down; what was printed meanwhile.</summary>
        private string KillGreydwarf()
        {
            m_host.Type("selnovia spawn Greydwarf 3", 5);
            // The nearest living level-3 Greydwarf, so corpses or other Greydwarfs from earlier
            // calls are skipped.
            Character foe = Character.GetAllCharacters().Where(c => c.name.StartsWith("Greydwarf") && c.GetLevel() == 3 && !c.IsDead())
                .OrderBy(c => Vector3.Distance(c.transform.position, m_host.Player.transform.position)).First();
            var hit = new HitData { m_point = foe.transform.position };
            // Far more than any Greydwarf's health, so one hit kills.
            hit.m_damage.m_blunt = 100000f;
            return ModsInstalledHost.Output(() => { foe.Damage(hit); Frames.Run(2); });
        }

        [Fact]
        public void WornMagicGearShowsItsNameRarityEffectsAndSetInTheCharacterPanel()
        {
            Inventory inv = m_host.Player.GetInventory();
            ItemDrop.ItemData helm = inv.AddItem("HelmetBronze", 1, 1, 0, 0L, "");
            ItemDrop.ItemData chest = inv.AddItem("ArmorBronzeChest", 1, 1, 0, 0L, "");
            helm.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Legendary, Prefix = "Sturdy", Suffix = "of Life", SetID = "Bronzeguard", Effects =
                { new MagicItemEffect { EffectType = "ModifyArmor", EffectValue = 6f }, new MagicItemEffect { EffectType = "IncreaseHealth", EffectValue = 8f } } });
            chest.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Legendary, SetID = "Bronzeguard", Effects =
                { new MagicItemEffect { EffectType = "ModifyArmor", EffectValue = 4f } } });
            m_host.Player.EquipItem(helm);
            m_host.Player.EquipItem(chest);

            CharacterPanel.SlotUI slot = Slot(Equipment.Slot.Helmet);
            // Twenty frames, so the panel refreshes after equipping.
            Frames.Run(20);
            Assert.Equal(helm.GetRarityColor(), slot.Frame.color);
            // both pieces' armor and the two-piece set bonus (10) summed into one line
            Assert.Contains("+20% armor", Text("Labels"));
            Assert.Contains("+8 health", Text("Labels"));
            Assert.Contains("Bronzeguard", Text("Labels"));
            // The Values column shows two of the set's pieces worn, out of three.
            Assert.Contains("2/3", Text("Values"));

            // A null event is enough to show the tooltip. It starts with the bold, rarity-coloured
            // full name.
            slot.OnPointerEnter(null);
            Frames.Run(2);
            string name = "<color=#" + ColorUtility.ToHtmlStringRGB(helm.GetRarityColor()) + ">Sturdy "
                + Localization.instance.Localize(helm.m_shared.m_name) + " of Life</color>";
            Assert.StartsWith("<b>" + name + "</b>", Text("Tip"));
            slot.OnPointerExit(null);
        }

        [Fact]
        public void ABackpackTakesTheBackpackSlotAndACapeDoesNot()
        {
            Inventory inv = m_host.Player.GetInventory();
            ItemDrop.ItemData pack = inv.AddItem("BackpackMeadows", 1, 1, 0, 0L, "");
            ItemDrop.ItemData cape = inv.AddItem("CapeDeerHide", 1, 1, 0, 0L, "");
            CharacterPanel.SlotUI slot = Slot(Equipment.Slot.Backpack);

            // Dropping the cape on the Backpack slot is refused with a message and leaves it
            // unequipped.
            InventoryGui.instance.SetupDragItem(cape, inv, 1);
            Click(slot, PointerEventData.InputButton.Left);
            Assert.Equal("That doesn't go in the Backpack slot", MessageHud.instance.m_lastMessage);
            Assert.False(cape.m_equipped);

            InventoryGui.instance.SetupDragItem(pack, inv, 1);
            Click(slot, PointerEventData.InputButton.Left);
            Assert.True(pack.m_equipped);
            // An equipped backpack sits at x = slot index, y = inventory height: one row below the
            // grid.
            Assert.Equal(new Vector2i((int)Equipment.Slot.Backpack, inv.GetHeight()), pack.m_gridPos);

            Click(slot, PointerEventData.InputButton.Right);
            Assert.False(pack.m_equipped);
            // Unequipping with a right click puts it back inside the grid.
            Assert.True(pack.m_gridPos.y < inv.GetHeight());
        }

        [Fact]
        public void AMagicDropIsLoggedOnlyWhileLogLootDropsIsOn()
        {
            // Line shape: rarity, name, [prefab, vanilla], effect count, and the creature with its
            // level.
            Assert.Matches(@"loot: (Magic|Rare|Epic|Legendary|Mythic) .+ \[\w+, vanilla\] \d effect\(s\) from Greydwarf \(level 3\)", KillGreydwarf());
            Plugin.LogLootDrops.Value = false;
            try
            {
                string log = KillGreydwarf();
                Assert.Contains("Epic Loot: Greydwarf (level 3) rolled", log);
                Assert.DoesNotContain("loot: ", log);
            }
            finally { Plugin.LogLootDrops.Value = true; }
        }

        [Fact]
        public void GatedDropsFollowThePlayersOwnBossesNotTheWorlds()
        {
            // A world key from another player's kill. Drops must still come only from the
            // Tier0Everything set.
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");   // someone else's kill
            try
            {
                var prefabs = System.Text.RegularExpressions.Regex.Matches(KillGreydwarf(), @"loot: \w+ .+ \[(\w+), vanilla\]").Select(m => m.Groups[1].Value).ToList();
                Assert.NotEmpty(prefabs);
                Assert.All(prefabs, p => Assert.Contains(p, LootTables.ItemSets["Tier0Everything"]));
            }
            finally { ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr"); }
        }

        [Fact]
        public void ASunkEnemyShipsCrateHoldsRollsOfTheSkyChestTable()
        {
            // A point 600 out at sea. The enemy ship spawns there.
            Vector3 sea = SeaSteps.Sea(600f), home = m_host.Player.transform.position;
            m_host.Player.TeleportTo(sea + Vector3.up, Quaternion.LookRotation(new Vector3(sea.x, 0f, sea.z)), true);
            Frames.Run(3);
            Assert.Contains("An enemy Karve", m_host.Type("selnovia navy karve"));
            Ship ship = UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None).First(EnemyShips.IsEnemy);
            var hit = new HitData();
            hit.m_damage.m_blunt = 10000f;
            // Enough damage to wreck the ship at once. Its crate is then found by the Coins it
            // holds.
            ship.GetComponent<WearNTear>().Damage(hit);
            Frames.Run(2);

            Container crate = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                .First(c => c.GetInventory().GetAllItems().Any(i => i.m_dropPrefab.name == "Coins"));
            Assert.Contains(crate.GetInventory().GetAllItems(), i => LootTables.ItemSets.Values.Any(set => set.Contains(i.m_dropPrefab.name)));
            // Returns home, so later tests in this class start on land.
            m_host.Player.TeleportTo(home, Quaternion.identity, true);
        }
    }

    /// <summary>Sky islands, whose chests and snow depend on Epic Loot and Seasonality.</summary>
    public class OptionalModSkyTests : IClassFixture<ModsInstalledHost>
    {
        private readonly ModsInstalledHost m_host;

        public OptionalModSkyTests(ModsInstalledHost host) { m_host = host; }

        /// <summary>The optional mods' assemblies can't be found: the game as a player without them has it.</summary>
        private sealed class NotInstalled : AssemblyLoadContext
        {
            /// <summary>
            /// The three mods' assemblies fail to load. Every other name returns null, so normal
            /// loading goes on.
            /// </summary>
            protected override Assembly Load(AssemblyName name) => name.Name is "EpicLoot" or "Seasonality" or "AdventureBackpacks"
                ? throw new FileNotFoundException("not installed", name.Name) : null;
        }

        /// <summary>Up onto the first home island, until its chests are placed; the chests.</summary>
        private Container[] GoUp()
        {
            Assert.Contains("Up to", m_host.Type("selnovia skyisland 1"));
            Container[] chests = { };
            for (int i = 0; i < 3500 && chests.Length == 0; i++)   // the island's next monster pass, at most a minute away
            {
                Frames.Step();
                chests = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Where(c => c.name.StartsWith("CB_SkyChest")).ToArray();
            }
            // Chests fill on their Start, which runs after the frame that placed them.
            Frames.Run(2);   // filled on their Start
            return chests;
        }

        [Fact]
        public void ASkyChestHoldsItemsRolledFromItsEpicLootTable()
        {
            Container[] chests = GoUp();
            Assert.NotEmpty(chests);
            foreach (Container chest in chests)
            {
                var own = chest.m_defaultItems.m_drops.Select(d => d.m_item.name).ToList();
                // Each chest holds at least one item beyond its own default drops, rolled from the
                // Epic Loot table.
                Assert.Contains(chest.GetInventory().GetAllItems(), i => !own.Contains(i.m_dropPrefab.name));
            }
        }

        [Fact]
        public void IslandsFollowSeasonalitysSeasonAndSummerWithoutIt()
        {
            GoUp();
            SeasonalityPlugin.CurrentSeason.Value = Season.Winter;
            try
            {
                Assert.Contains("sky island: season Winter, snow allowed", ModsInstalledHost.Output(() => Frames.Run(400)));
                // Inside this context the mods appear missing, so the island falls back to Summer.
                using (new NotInstalled().EnterContextualReflection())
                {
                    // Carriage returns are stripped, so the "\n" match holds on either line
                    // ending.
                    Assert.Contains("sky island: season Summer\n", ModsInstalledHost.Output(() => Frames.Run(400)).Replace("\r", ""));
                }
            }
            finally { SeasonalityPlugin.CurrentSeason.Value = Season.Summer; }
        }
    }
}
