// Small working replacement of Jotunn (written from the mod's callers).

namespace Jotunn.Configs
{
    /// <summary>One ingredient of a recipe or piece: item prefab name, amount, extra per quality level, refunded on deconstruct.</summary>
    public partial class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        public RequirementConfig()
        {
        }

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        /// <summary>True when it names an item and something (amount or per level) is needed.</summary>
        public bool IsValid() => !string.IsNullOrEmpty(Item) && (Amount > 0 || AmountPerLevel > 0);
    }

    /// <summary>What a custom item is called and how it is crafted.</summary>
    public partial class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>Prefab name of the crafting station ("piece_workbench", "forge"...); empty = crafted by hand.</summary>
        public string CraftingStation { get; set; } = string.Empty;
        public int MinStationLevel { get; set; } = 1;
        /// <summary>How many one craft makes.</summary>
        public int Amount { get; set; } = 1;
        public bool Enabled { get; set; } = true;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    /// <summary>What a custom piece is called, where it is built from and what it costs.</summary>
    public partial class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>The piece table: the tool's item name ("Hammer", "Hoe", "Cultivator") or the table prefab's name ("_HammerPieceTable").</summary>
        public string PieceTable { get; set; } = string.Empty;
        /// <summary>Build menu tab ("Misc", "Crafting", "BuildingWorkbench", "Furniture"...).</summary>
        public string Category { get; set; } = string.Empty;
        /// <summary>Prefab name of the station needed nearby; empty = none.</summary>
        public string CraftingStation { get; set; } = string.Empty;
        public bool Enabled { get; set; } = true;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
}
