// Small working replacement of Epic Loot (an optional mod), written from Selnovia's reflective calls.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using EpicLoot.LegendarySystem;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

namespace EpicLoot
{
    public enum ItemRarity
    {
        Magic,
        Rare,
        Epic,
        Legendary,
        Mythic
    }

    public partial class MagicItemEffect
    {
        public string EffectType;
        public float EffectValue;
    }

    /// <summary>What makes an item magic: rarity, effects, the words of its name and, for legendary pieces, its set.
    /// It lives in the item's m_customData (ItemDataExtensions.DataKey), so it goes wherever the item goes.</summary>
    public partial class MagicItem
    {
        public ItemRarity Rarity;
        public List<MagicItemEffect> Effects = new List<MagicItemEffect>();
        public string Prefix;
        public string Suffix;
        public string SetID;

        private static readonly Color[] s_colors =
        {
            new Color(0.31f, 0.66f, 1f), new Color(1f, 0.88f, 0.31f), new Color(0.76f, 0.42f, 1f),
            new Color(0.18f, 0.88f, 0.69f), new Color(1f, 0.54f, 0.24f),
        };

        public static Color RarityColor(ItemRarity rarity) => s_colors[(int)rarity];

        /// <summary>The effect worded for the player, with its value.</summary>
        public static string GetEffectText(MagicItemEffectDefinition effectDef, float value) => string.Format(effectDef.DisplayText, value);

        public static bool CanBeMagic(ItemDrop.ItemData item) => MagicItemEffectDefinitions.For(item).Any();

        /// <summary>A new magic item of that rarity for the item: one effect per rarity step, values growing with rarity;
        /// a legendary or mythic piece of a set belongs to it.</summary>
        public static MagicItem Roll(ItemRarity rarity, ItemDrop.ItemData item)
        {
            var magic = new MagicItem { Rarity = rarity };
            List<MagicItemEffectDefinition> pool = MagicItemEffectDefinitions.For(item).OrderBy(d => Random.value).ToList();
            foreach (MagicItemEffectDefinition def in pool.Take((int)rarity + 1))
            {
                float value = Random.Range(def.Min, def.Max) * (1f + 0.25f * (int)rarity);
                magic.Effects.Add(new MagicItemEffect { EffectType = def.Type, EffectValue = Mathf.Round(value * 10f) / 10f });
            }
            magic.Prefix = pool.Count > 0 ? pool[0].Prefix : null;
            magic.Suffix = pool.Count > 1 ? pool[1].Suffix : null;
            LegendarySetInfo set = rarity >= ItemRarity.Legendary ? SetBonusEvaluator.SetFor(item) : null;
            if (set != null)
            {
                magic.SetID = set.ID;
                magic.Prefix = set.Name;
            }
            return magic;
        }
    }

    /// <summary>A kind of magic effect: how it reads, the words it lends a name, what it rolls on and its value range (at Magic).</summary>
    public partial class MagicItemEffectDefinition
    {
        public string Type;
        public string DisplayText;
        public string Prefix;
        public string Suffix;
        public ItemType[] ItemTypes;
        public float Min;
        public float Max;
    }

    public static partial class MagicItemEffectDefinitions
    {
        private static readonly ItemType[] Weapons = { ItemType.OneHandedWeapon, ItemType.TwoHandedWeapon, ItemType.TwoHandedWeaponLeft, ItemType.Bow };
        private static readonly ItemType[] Armor = { ItemType.Helmet, ItemType.Chest, ItemType.Legs, ItemType.Shoulder, ItemType.Shield };
        private static readonly ItemType[] Worn = { ItemType.Helmet, ItemType.Chest, ItemType.Legs, ItemType.Shoulder, ItemType.Utility };

        public static readonly Dictionary<string, MagicItemEffectDefinition> AllDefinitions = new[]
        {
            Def("ModifyDamage", "+{0:0.#}% damage", "Keen", "of Slaying", Weapons, 4f, 8f),
            Def("AddFireDamage", "+{0:0.#} fire damage", "Burning", "of Embers", Weapons, 3f, 6f),
            Def("ModifyAttackStaminaUse", "-{0:0.#}% attack stamina", "Balanced", "of Ease", Weapons, 5f, 10f),
            Def("ModifyArmor", "+{0:0.#}% armor", "Sturdy", "of the Bear", Armor, 5f, 10f),
            Def("ModifyBlockPower", "+{0:0.#}% block power", "Stalwart", "of the Wall", new[] { ItemType.Shield }, 5f, 10f),
            Def("ModifyMovementSpeed", "+{0:0.#}% movement speed", "Swift", "of Haste", Worn, 2f, 4f),
            Def("IncreaseHealth", "+{0:0} health", "Hale", "of Life", Worn, 5f, 10f),
            Def("IncreaseStamina", "+{0:0} stamina", "Tireless", "of the Ox", Worn, 5f, 10f),
        }.ToDictionary(d => d.Type);

        private static MagicItemEffectDefinition Def(string type, string text, string prefix, string suffix, ItemType[] types, float min, float max)
            => new MagicItemEffectDefinition { Type = type, DisplayText = text, Prefix = prefix, Suffix = suffix, ItemTypes = types, Min = min, Max = max };

        public static MagicItemEffectDefinition Get(string type) => type != null && AllDefinitions.TryGetValue(type, out var def) ? def : null;

        /// <summary>The effects that can roll on the item.</summary>
        public static IEnumerable<MagicItemEffectDefinition> For(ItemDrop.ItemData item)
            => AllDefinitions.Values.Where(d => d.ItemTypes.Contains(item.m_shared.m_itemType));
    }

    public static partial class ItemDataExtensions
    {
        public const string DataKey = "EpicLoot.MagicItem";
        private static readonly JsonSerializerOptions s_json = new JsonSerializerOptions { IncludeFields = true };

        public static bool IsMagic(this ItemDrop.ItemData item) => item?.m_customData != null && item.m_customData.ContainsKey(DataKey);

        public static MagicItem GetMagicItem(this ItemDrop.ItemData item)
            => item.IsMagic() ? JsonSerializer.Deserialize<MagicItem>(item.m_customData[DataKey], s_json) : null;

        /// <summary>Makes the item magic (or changes its magic), stored with the item.</summary>
        public static void SaveMagicItem(this ItemDrop.ItemData item, MagicItem magic)
        {
            item.m_customData[DataKey] = JsonSerializer.Serialize(magic, s_json);
        }

        public static ItemRarity GetRarity(this ItemDrop.ItemData item) => item.GetMagicItem()?.Rarity ?? ItemRarity.Magic;

        public static Color GetRarityColor(this ItemDrop.ItemData item) => MagicItem.RarityColor(item.GetRarity());

        /// <summary>"&lt;color=#rarity&gt;Prefix $item_name Suffix&lt;/color&gt;" (the item's own name token is left to localize).</summary>
        public static string GetDecoratedName(this ItemDrop.ItemData item, string colorOverride = null)
        {
            MagicItem magic = item.GetMagicItem();
            string name = magic == null ? item.m_shared.m_name
                : string.Join(" ", new[] { magic.Prefix, item.m_shared.m_name, magic.Suffix }.Where(w => !string.IsNullOrEmpty(w)));
            string color = colorOverride ?? "#" + ColorUtility.ToHtmlStringRGB(item.GetRarityColor());
            return magic == null && colorOverride == null ? name : "<color=" + color + ">" + name + "</color>";
        }
    }

    public static partial class PlayerExtensions
    {
        /// <summary>The effects of every magic item worn, and of the set bonuses reached; only one type when effectType is given.</summary>
        public static List<MagicItemEffect> GetAllActiveMagicEffects(this Player player, string effectType = null)
        {
            List<MagicItemEffect> effects = player.GetEquippedItems().Select(i => i.GetMagicItem()).Where(m => m != null)
                .SelectMany(m => m.Effects).Concat(SetBonusEvaluator.ActiveSetBonuses(player)).ToList();
            return effectType == null ? effects : effects.Where(e => e.EffectType == effectType).ToList();
        }
    }
}
