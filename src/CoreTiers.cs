/*
 * Defines the eight-rung ladder of empty soul cores and the rules that compare a creature's
 * strength with a core. Each CoreTier row holds its level, prefab, name, biome, station, recipe,
 * catch multiplier and colour. All keeps the rows in level order, so All[level - 1] is that
 * level's row. Of identifies an empty core item from its drop prefab or display name. CreatureTier
 * rates a creature from the species table, else from its biome, and GapMult turns the difference
 * between creature tier and core tier into a catch multiplier.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Selnovia;

/// <summary>One rung: its prefab and name, home biome, crafting station, recipe, catch multiplier and colour.</summary>
public class CoreTier
{
    /// <summary>
    /// Rung number from 1 to 8; it must equal the row's position in All plus one, because BiomeName
    /// reads All[tier - 1]. It also picks the skin: level 2 maps to skin 0, and any other level to
    /// CoreSkins.TierBase + Level - 1, so level 3 gives TierBase + 2.
    /// </summary>
    public int Level;
    public string Prefab;
    public string Name;
    public string Biome;
    public string Station;
    public (string, int)[] Recipe;
    /// <summary>
    /// The core's own catch multiplier, rising from 1 at level 1 to 3.5 at level 8.
    /// </summary>
    public float CatchMult;
    public Color Color;
    /// <summary>The skin index in CoreSkins (0 for the Soul Core at level 2).</summary>
    public int Skin => Level == 2 ? 0 : CoreSkins.TierBase + (Level - 1);
}

public static class CoreTiers
{
    /// <summary>The ladder, weakest core first.</summary>
    public static readonly List<CoreTier> All = new()
    {
        new() { Level = 1, Prefab = "CB_StoneCore", Name = "Stone Soul Core", Biome = "Meadows",
            Station = "piece_workbench", CatchMult = 1f, Color = new Color(0.62f, 0.68f, 0.78f),
            Recipe = new[] { ("Stone", 4), ("GreydwarfEye", 2) } },
        new() { Level = 2, Prefab = "CB_SoulCore", Name = "Soul Core", Biome = "Black Forest",
            Station = "piece_workbench", CatchMult = 1.25f, Color = CoreSkins.Soulfire,
            Recipe = new[] { ("SurtlingCore", 1), ("GreydwarfEye", 2), ("Resin", 3) } },
        new() { Level = 3, Prefab = "CB_BogCore", Name = "Bog Soul Core", Biome = "Swamp",
            Station = "forge", CatchMult = 1.5f, Color = new Color(0.5f, 0.78f, 0.25f),
            Recipe = new[] { ("Bloodbag", 2), ("Entrails", 2), ("Ooze", 2) } },
        new() { Level = 4, Prefab = "CB_FrostCore", Name = "Frost Soul Core", Biome = "Mountain",
            Station = "forge", CatchMult = 1.75f, Color = new Color(0.8f, 0.96f, 1f),
            Recipe = new[] { ("FreezeGland", 3), ("WolfFang", 2), ("WolfPelt", 1) } },
        new() { Level = 5, Prefab = "CB_SunCore", Name = "Sun Soul Core", Biome = "Plains",
            Station = "forge", CatchMult = 2f, Color = new Color(1f, 0.8f, 0.3f),
            Recipe = new[] { ("Needle", 3), ("LoxPelt", 1), ("Barley", 5) } },
        new() { Level = 6, Prefab = "CB_MistCore", Name = "Mist Soul Core", Biome = "Mistlands",
            Station = "piece_magetable", CatchMult = 2.5f, Color = new Color(0.68f, 0.45f, 1f),
            Recipe = new[] { ("Carapace", 2), ("RoyalJelly", 3), ("Bilebag", 1) } },
        new() { Level = 7, Prefab = "CB_MoltenCore", Name = "Molten Soul Core", Biome = "Ashlands",
            Station = "blackforge", CatchMult = 3f, Color = new Color(1f, 0.5f, 0.12f),
            Recipe = new[] { ("CharredBone", 3), ("AskHide", 2), ("MorgenSinew", 1) } },
        new() { Level = 8, Prefab = "CB_GlacialCore", Name = "Glacial Soul Core", Biome = "Deep North",
            Station = "blackforge", CatchMult = 3.5f, Color = new Color(0.5f, 0.93f, 1f),
            Recipe = new[] { ("Ice", 5), ("SealHide", 2), ("MooseSinew", 1) } },
    };

    /// <summary>
    /// Linear search by exact prefab name; returns null when no rung matches.
    /// </summary>
    public static CoreTier ByPrefab(string prefab)
    {
        foreach (var t in All) if (t.Prefab == prefab) return t;
        return null;
    }

    /// <summary>The tier of an empty core item (by drop prefab, else by display name); null for a filled core.</summary>
    public static CoreTier Of(ItemDrop.ItemData item)
    {
        if (item == null) return null;
        if (item.m_customData.ContainsKey("cb.prefab")) return null;   // a core holding a creature isn't empty
        // When a drop prefab is set, its name alone decides the result: an unmatched name returns
        // null without trying the display-name match below.
        if (item.m_dropPrefab != null) return ByPrefab(item.m_dropPrefab.name);
        // Used for items without a drop prefab: the shared item name is compared with each tier's
        // Name, and the first match wins.
        foreach (var t in All)
            if (item.m_shared.m_name == t.Name) return t;
        return null;
    }

    /// <summary>
    /// True only for an unfilled core of a known tier; null items, filled cores and other items
    /// give false.
    /// </summary>
    public static bool IsEmptyCore(ItemDrop.ItemData item) => Of(item) != null;

    /// <summary>A catch needs a core at least this tier (strength ~ rough level): Black Forest -> 2 ...
    /// alphas are the nastier version, so each counts one tier higher until they're tame.</summary>
    internal static readonly Dictionary<string, int> Species = new()
    {
        // creatures from another mod (the _TW suffix)
        ["Sheep_TW"] = 1, ["Lamb_TW"] = 1, ["GreydwarfMage_TW"] = 2, ["SkeletonMage_TW"] = 3,
        ["FenringMage_TW"] = 4, ["GoblinMage_TW"] = 5, ["CorruptedDvergerMage_TW"] = 6,
        ["Fox_TW"] = 1, ["FoxCub_TW"] = 1, ["Razorback_TW"] = 2, ["RazorbackPiggy_TW"] = 2,
        ["GDAncientShaman_TW"] = 2, ["GDAncientShaman_rootspawn_TW"] = 2, ["BossAsmodeus_TW"] = 2,
        ["BossSvalt_TW"] = 3, ["BurningHunger_TW"] = 3, ["RottingElk_TW"] = 3, ["Crawler_TW"] = 3,
        ["DamnedOne_TW"] = 3, ["HelWraith_TW"] = 3,
        ["BossVrykolathas_TW"] = 4, ["GrizzlyBear_TW"] = 4, ["GrizzlyBearCub_TW"] = 4,
        ["ObsidianGolem_TW"] = 4, ["Shark_TW"] = 4, ["Prowler_TW"] = 5, ["ProwlerCub_TW"] = 5,
        ["Boar"] = 1, ["Deer"] = 1, ["CB_ThunderStag"] = 1, ["Neck"] = 1, ["Greyling"] = 1,
        ["Chicken"] = 1, ["Hen"] = 1,
        ["Greydwarf"] = 2, ["Greydwarf_Elite"] = 2, ["Greydwarf_Shaman"] = 2, ["Troll"] = 2,
        ["Skeleton"] = 2, ["Skeleton_Poison"] = 2, ["Ghost"] = 2, ["Bjorn"] = 2,
        ["Draugr"] = 3, ["Draugr_Elite"] = 3, ["Draugr_Ranged"] = 3, ["Blob"] = 3, ["BlobElite"] = 3,
        ["Leech"] = 3, ["Surtling"] = 3, ["Wraith"] = 3, ["Abomination"] = 3,
        ["Wolf"] = 4, ["Fenring"] = 4, ["Fenring_Cultist"] = 4, ["Hatchling"] = 4, ["CB_DragonQueen"] = 4,
        ["StoneGolem"] = 4, ["Ulv"] = 4, ["Bat"] = 4, ["Serpent"] = 4,
        ["Lox"] = 5, ["Deathsquito"] = 5, ["Goblin"] = 5, ["GoblinArcher"] = 5, ["GoblinBrute"] = 5,
        ["GoblinShaman"] = 5, ["BlobTar"] = 5, ["Unbjorn"] = 5,
        ["Seeker"] = 6, ["SeekerBrute"] = 6, ["SeekerBrood"] = 6, ["Gjall"] = 6, ["Tick"] = 6,
        ["Hare"] = 6, ["Dverger"] = 6, ["DvergerMage"] = 6, ["DvergerMageFire"] = 6,
        ["DvergerMageIce"] = 6, ["DvergerMageSupport"] = 6,
        ["Charred_Melee"] = 7, ["Charred_Archer"] = 7, ["Charred_Twitcher"] = 7, ["Charred_Mage"] = 7,
        ["Asksvin"] = 7, ["Volture"] = 7, ["Morgen"] = 7, ["FallenValkyrie"] = 7, ["BonemawSerpent"] = 7,
        ["Seal"] = 8, ["BabySeal"] = 8, ["FrostTroll"] = 8, ["Moose"] = 8, ["JotunWarrior"] = 8,
        ["JotunWitch"] = 8, ["Kvastur"] = 8, ["Writhan"] = 8, ["Barka"] = 8, ["DvergerDeepNorth"] = 8,
    };

    /// <summary>
    /// Fallback strength for creatures missing from Species; Ocean is rated like Mountain at 4.
    /// Destinations.Rank reads this table too.
    /// </summary>
    internal static readonly Dictionary<Heightmap.Biome, int> BiomeTier = new()
    {
        [Heightmap.Biome.Meadows] = 1, [Heightmap.Biome.BlackForest] = 2, [Heightmap.Biome.Swamp] = 3,
        [Heightmap.Biome.Mountain] = 4, [Heightmap.Biome.Ocean] = 4, [Heightmap.Biome.Plains] = 5,
        [Heightmap.Biome.Mistlands] = 6, [Heightmap.Biome.AshLands] = 7, [Heightmap.Biome.DeepNorth] = 8,
    };

    public static int CreatureTier(Character c)
    {
        // Species is keyed by prefab name, so the instance's name is reduced to its prefab name
        // first. An unlisted creature takes the tier of the biome at its current position, and a
        // biome missing from BiomeTier gives 2.
        if (!Species.TryGetValue(Utils.GetPrefabName(c.gameObject), out int t))
            t = BiomeTier.TryGetValue(Heightmap.FindBiome(c.transform.position), out int bt) ? bt : 2;
        // For example, an untamed alpha Troll rates 2 + 1 = 3, while an alpha already at tier 8
        // stays at 8 because the bump is capped at All.Count.
        if (Genes.IsAlpha(c) && !c.IsTamed()) t = Mathf.Min(All.Count, t + 1);   // an untamed alpha bites a tier harder
        return t;
    }

    /// <summary>The home biome of a tier ("Deep North" outside the ladder).</summary>
    public static string BiomeName(int tier)
        => tier >= 1 && tier <= All.Count ? All[tier - 1].Biome : "Deep North";

    /// <summary>Catch multiplier by tier gap: none two or more tiers under, half one tier under, and +15% per
    /// tier over (up to three).</summary>
    public static float GapMult(int creatureTier, int coreTier)
    {
        // A positive gap means the creature outranks the core.
        int gap = creatureTier - coreTier;
        if (gap >= 2) return 0f;
        // Examples: creature 4 with core 3 gives 0.5; equal tiers give 1; a core two tiers above
        // gives 1.3; a core five tiers above is capped at 1 + 0.15 * 3 = 1.45. Creature 5 with
        // core 3 has already returned 0.
        return gap == 1 ? 0.5f : 1f + 0.15f * Mathf.Min(3, -gap);
    }
}
