// Small working replacement of Epic Loot (an optional mod), written from Selnovia's reflective calls.
using System.Collections.Generic;
using System.Linq;

namespace EpicLoot.LegendarySystem
{
    /// <summary>A legendary set: its pieces (item prefabs) and the bonuses worn pieces unlock.</summary>
    public partial class LegendarySetInfo
    {
        public string ID;
        public string Name;
        public string[] Pieces;
        public List<(int count, MagicItemEffect effect)> SetBonuses = new List<(int, MagicItemEffect)>();
    }

    /// <summary>How many pieces of a set are worn, against its full count.</summary>
    public partial class SetProgress
    {
        public LegendarySetInfo Set;
        public int Count { get; set; }
        public int FullCount;
    }

    public static partial class SetBonusEvaluator
    {
        public static readonly List<LegendarySetInfo> Sets = new List<LegendarySetInfo>
        {
            new LegendarySetInfo { ID = "Bronzeguard", Name = "Bronzeguard", Pieces = new[] { "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs" },
                SetBonuses = { (2, new MagicItemEffect { EffectType = "ModifyArmor", EffectValue = 10f }),
                    (3, new MagicItemEffect { EffectType = "IncreaseHealth", EffectValue = 25f }) } },
            new LegendarySetInfo { ID = "Stalker", Name = "Stalker", Pieces = new[] { "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs", "CapeDeerHide" },
                SetBonuses = { (2, new MagicItemEffect { EffectType = "ModifyMovementSpeed", EffectValue = 5f }),
                    (4, new MagicItemEffect { EffectType = "IncreaseStamina", EffectValue = 30f }) } },
        };

        /// <summary>The set the item is a piece of, or null.</summary>
        public static LegendarySetInfo SetFor(ItemDrop.ItemData item)
            => item.m_dropPrefab == null ? null : Sets.FirstOrDefault(s => s.Pieces.Contains(item.m_dropPrefab.name));

        /// <summary>Every set with a legendary piece worn.</summary>
        public static List<SetProgress> GetEquippedSetProgress(Player player)
        {
            return player.GetEquippedItems().Select(i => i.GetMagicItem()?.SetID).Where(id => id != null)
                .GroupBy(id => id).Select(g => Sets.FirstOrDefault(s => s.ID == g.Key)).Where(s => s != null)
                .Select(s => new SetProgress { Set = s, Count = Worn(player, s), FullCount = s.Pieces.Length }).ToList();
        }

        /// <summary>The bonuses of every set worn with enough pieces.</summary>
        public static IEnumerable<MagicItemEffect> ActiveSetBonuses(Player player)
            => GetEquippedSetProgress(player).SelectMany(p => p.Set.SetBonuses.Where(b => p.Count >= b.count).Select(b => b.effect));

        private static int Worn(Player player, LegendarySetInfo set)
            => player.GetEquippedItems().Where(i => i.GetMagicItem()?.SetID == set.ID).Select(i => i.m_dropPrefab?.name).Distinct().Count();
    }
}
