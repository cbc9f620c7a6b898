/*
 * Gives non-player creatures an element, called an aspect, and a shiny flag. Both are stored on
 * the creature's network ZDO under two hashed keys and used to change its defence and its attacks.
 * Roll chooses the aspect: any element for a boss, a rare one when shiny, the creature's own
 * element by prefab name, or one from its biome's pool. Set writes the result and has an
 * AspectHolder component reapply it. ApplyDefence bends the creature's damage modifiers toward the
 * aspect, ApplyOffence turns physical attack damage into elemental types, and SoftenImmunity moves
 * elemental damage a target is immune to into physical damage.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Selnovia;

/* An aspect is a creature's element. It is kept on the creature's ZDO
 * as an int with a shiny flag, and shifts both its defence and the
 * damage types of its attacks. */
public static class Aspects
{
    public static Aspect PendingAspect;
    public static bool SuppressNext;
    public static bool PendingShiny;

    /// <summary>
    /// Keys are stable hashes of fixed strings, so values written to a ZDO read back under the same
    /// key; a creature never set reads int 0 and false.
    /// </summary>
    public static readonly int ZAspect = "cb_aspect".GetStableHashCode();
    public static readonly int ZShiny = "cb_shiny".GetStableHashCode();

    /// <summary>
    /// The damage types one aspect resists and the ones it is weak to.
    /// </summary>
    private struct Def
    {
        public HitData.DamageType[] Resist, Weak;
    }

    /// <summary>
    /// D, R and W only build a Def and arrays, so each table line reads as resist, then weak.
    /// </summary>
    private static Def D(HitData.DamageType[] r, HitData.DamageType[] w) => new Def { Resist = r, Weak = w };
    private static HitData.DamageType[] R(params HitData.DamageType[] t) => t;
    private static HitData.DamageType[] W(params HitData.DamageType[] t) => t;

    /// <summary>
    /// Label looks colours up here; None never reaches the lookup because Label returns early for
    /// it.
    /// </summary>
    public static readonly Dictionary<Aspect, string> Color = new()
    {
        [Aspect.Fire] = "#ff6a2a",
        [Aspect.Frost] = "#9fe3ff",
        [Aspect.Water] = "#3d8bff",
        [Aspect.Electric] = "#ffe14a",
        [Aspect.Poison] = "#8fd14f",
        [Aspect.Dark] = "#a77bd6",
        [Aspect.Nature] = "#4caf50",
        [Aspect.Stone] = "#b0a089",
        [Aspect.Beast] = "#d9a066",
        [Aspect.Arcane] = "#e07bff",
    };

    /// <summary>
    /// Aspects without an entry here, such as None, leave the modifiers untouched in ApplyDefence.
    /// </summary>
    private static readonly Dictionary<Aspect, Def> Defence = new()
    {
        [Aspect.Fire] = D(R(HitData.DamageType.Fire), W(HitData.DamageType.Frost)),
        [Aspect.Frost] = D(R(HitData.DamageType.Frost), W(HitData.DamageType.Fire)),
        [Aspect.Water] = D(R(HitData.DamageType.Fire), W(HitData.DamageType.Lightning)),
        [Aspect.Electric] = D(R(HitData.DamageType.Lightning), W(HitData.DamageType.Blunt)),
        [Aspect.Poison] = D(R(HitData.DamageType.Poison), W(HitData.DamageType.Spirit)),
        [Aspect.Dark] = D(R(HitData.DamageType.Slash), W(HitData.DamageType.Spirit)),
        [Aspect.Nature] = D(R(HitData.DamageType.Poison), W(HitData.DamageType.Fire, HitData.DamageType.Slash)),
        [Aspect.Stone] = D(R(HitData.DamageType.Slash, HitData.DamageType.Pierce), W(HitData.DamageType.Blunt)),
        [Aspect.Beast] = D(R(HitData.DamageType.Blunt), W(HitData.DamageType.Pierce)),
        [Aspect.Arcane] = D(R(HitData.DamageType.Lightning, HitData.DamageType.Spirit), W(HitData.DamageType.Pierce)),
    };

    /* A creature's own element, by prefab name. */
    private static readonly Dictionary<string, Aspect> Natural = new()
    {
        ["Sheep_TW"] = Aspect.Beast,
        ["Lamb_TW"] = Aspect.Beast,
        ["GreydwarfMage_TW"] = Aspect.Nature,
        ["SkeletonMage_TW"] = Aspect.Dark,
        ["FenringMage_TW"] = Aspect.Frost,
        ["GoblinMage_TW"] = Aspect.Fire,
        ["CorruptedDvergerMage_TW"] = Aspect.Arcane,
        ["Fox_TW"] = Aspect.Beast,
        ["FoxCub_TW"] = Aspect.Beast,
        ["Razorback_TW"] = Aspect.Beast,
        ["RazorbackPiggy_TW"] = Aspect.Beast,
        ["GDAncientShaman_TW"] = Aspect.Nature,
        ["GDAncientShaman_rootspawn_TW"] = Aspect.Nature,
        ["BossAsmodeus_TW"] = Aspect.Fire,
        ["BossSvalt_TW"] = Aspect.Dark,
        ["BurningHunger_TW"] = Aspect.Fire,
        ["RottingElk_TW"] = Aspect.Poison,
        ["Crawler_TW"] = Aspect.Poison,
        ["DamnedOne_TW"] = Aspect.Dark,
        ["HelWraith_TW"] = Aspect.Dark,
        ["BossVrykolathas_TW"] = Aspect.Dark,
        ["GrizzlyBear_TW"] = Aspect.Beast,
        ["GrizzlyBearCub_TW"] = Aspect.Beast,
        ["ObsidianGolem_TW"] = Aspect.Stone,
        ["Shark_TW"] = Aspect.Water,
        ["Prowler_TW"] = Aspect.Beast,
        ["ProwlerCub_TW"] = Aspect.Beast,
        ["Boar"] = Aspect.Beast,
        ["Deer"] = Aspect.Beast,
        ["Neck"] = Aspect.Water,
        ["Hare"] = Aspect.Beast,
        ["Chicken"] = Aspect.Beast,
        ["Hen"] = Aspect.Beast,
        ["Lox"] = Aspect.Beast,
        ["Bjorn"] = Aspect.Beast,
        ["Greyling"] = Aspect.Nature,
        ["Greydwarf"] = Aspect.Nature,
        ["Greydwarf_Elite"] = Aspect.Stone,
        ["Greydwarf_Shaman"] = Aspect.Poison,
        ["Troll"] = Aspect.Stone,
        ["Skeleton"] = Aspect.Dark,
        ["Skeleton_Poison"] = Aspect.Poison,
        ["Ghost"] = Aspect.Dark,
        ["Wraith"] = Aspect.Dark,
        ["Draugr"] = Aspect.Dark,
        ["Draugr_Elite"] = Aspect.Dark,
        ["Draugr_Ranged"] = Aspect.Dark,
        ["Blob"] = Aspect.Poison,
        ["BlobElite"] = Aspect.Poison,
        ["BlobTar"] = Aspect.Dark,
        ["Leech"] = Aspect.Water,
        ["Surtling"] = Aspect.Fire,
        ["Abomination"] = Aspect.Nature,
        ["Wolf"] = Aspect.Frost,
        ["Fenring"] = Aspect.Frost,
        ["Fenring_Cultist"] = Aspect.Fire,
        ["Hatchling"] = Aspect.Frost,
        ["CB_DragonQueen"] = Aspect.Frost,
        ["StoneGolem"] = Aspect.Stone,
        ["Ulv"] = Aspect.Frost,
        ["Bat"] = Aspect.Dark,
        ["Deathsquito"] = Aspect.Poison,
        ["Goblin"] = Aspect.Fire,
        ["GoblinArcher"] = Aspect.Fire,
        ["GoblinBrute"] = Aspect.Stone,
        ["GoblinShaman"] = Aspect.Fire,
        ["Serpent"] = Aspect.Water,
        ["Seeker"] = Aspect.Arcane,
        ["SeekerBrute"] = Aspect.Arcane,
        ["SeekerBrood"] = Aspect.Arcane,
        ["Gjall"] = Aspect.Arcane,
        ["Tick"] = Aspect.Arcane,
        ["Dverger"] = Aspect.Arcane,
        ["DvergerMage"] = Aspect.Arcane,
        ["DvergerMageFire"] = Aspect.Fire,
        ["DvergerMageIce"] = Aspect.Frost,
        ["DvergerMageSupport"] = Aspect.Arcane,
        ["Charred_Melee"] = Aspect.Fire,
        ["Charred_Archer"] = Aspect.Fire,
        ["Charred_Twitcher"] = Aspect.Fire,
        ["Charred_Mage"] = Aspect.Fire,
        ["Asksvin"] = Aspect.Fire,
        ["Volture"] = Aspect.Fire,
        ["Morgen"] = Aspect.Dark,
        ["FallenValkyrie"] = Aspect.Electric,
        ["BonemawSerpent"] = Aspect.Fire,
        ["Eikthyr"] = Aspect.Electric,
        ["gd_king"] = Aspect.Nature,
        ["Bonemass"] = Aspect.Poison,
        ["Dragon"] = Aspect.Frost,
        ["GoblinKing"] = Aspect.Fire,
        ["SeekerQueen"] = Aspect.Arcane,
        ["Fader"] = Aspect.Fire,
        ["Seal"] = Aspect.Water,
        ["BabySeal"] = Aspect.Water,
        ["FrostTroll"] = Aspect.Frost,
        ["Moose"] = Aspect.Beast,
        ["JotunWarrior"] = Aspect.Stone,
        ["JotunWitch"] = Aspect.Arcane,
        ["Kvastur"] = Aspect.Dark,
        ["Writhan"] = Aspect.Dark,
        ["Barka"] = Aspect.Frost,
        ["DvergerDeepNorth"] = Aspect.Frost,
        ["FrozenKing"] = Aspect.Frost
    };

    /* The aspects a biome rolls for its wild creatures. */
    private static readonly Dictionary<Heightmap.Biome, Aspect[]> BiomePool = new()
    {
        [Heightmap.Biome.Meadows] = new[] { Aspect.Beast, Aspect.Nature, Aspect.Water },
        [Heightmap.Biome.BlackForest] = new[] { Aspect.Nature, Aspect.Dark, Aspect.Stone },
        [Heightmap.Biome.Swamp] = new[] { Aspect.Poison, Aspect.Dark, Aspect.Water },
        [Heightmap.Biome.Mountain] = new[] { Aspect.Frost, Aspect.Stone, Aspect.Electric },
        [Heightmap.Biome.Plains] = new[] { Aspect.Beast, Aspect.Fire, Aspect.Electric },
        [Heightmap.Biome.Mistlands] = new[] { Aspect.Arcane, Aspect.Dark, Aspect.Electric },
        [Heightmap.Biome.AshLands] = new[] { Aspect.Fire, Aspect.Dark, Aspect.Stone },
        [Heightmap.Biome.DeepNorth] = new[] { Aspect.Frost, Aspect.Water, Aspect.Arcane },
        [Heightmap.Biome.Ocean] = new[] { Aspect.Water, Aspect.Electric, Aspect.Frost },
    };

    /// <summary>
    /// Only non-player creatures with an AI and a live ZDO take an aspect, and summoned creatures
    /// are left out.
    /// </summary>
    public static bool Eligible(Character c)
    {
        return c != null && !c.IsPlayer() && c.GetBaseAI() != null && c.m_nview != null && c.m_nview.GetZDO() != null && !IsSummon(c);
    }

    /// <summary>
    /// A Tameable with an unsummon distance or a logout unsummon timer counts as a summon.
    /// </summary>
    public static bool IsSummon(Character c)
    {
        Tameable tameable = c != null ? c.GetComponent<Tameable>() : null;
        return tameable != null && (tameable.m_unsummonDistance > 0f || tameable.m_unsummonOnOwnerLogoutSeconds > 0f);
    }

    /// <summary>
    /// An ineligible creature gives None and not shiny without touching any ZDO.
    /// </summary>
    public static Aspect Get(Character c, out bool shiny)
    {
        shiny = false;
        if (!Eligible(c))
        {
            return Aspect.None;
        }
        ZDO o = c.m_nview.GetZDO();
        shiny = o.GetBool(ZShiny, false);
        return (Aspect)o.GetInt(ZAspect, 0);
    }

    public static Aspect Get(Character c) => Get(c, out _);

    /* A fresh roll: a boss gets any element, a shiny one an element
     * neither native nor of its biome, else its own or the biome's. */
    public static void Roll(Character c, out Aspect aspect, out bool shiny)
    {
        // A biome with no pool falls back to the Meadows pool, and a prefab not listed in Natural
        // takes the first aspect of that pool as its own.
        string prefab = Utils.GetPrefabName(c.gameObject);
        Heightmap.Biome biome = Heightmap.FindBiome(c.transform.position);
        if (!BiomePool.TryGetValue(biome, out Aspect[] pool))
        {
            pool = BiomePool[Heightmap.Biome.Meadows];
        }
        if (!Natural.TryGetValue(prefab, out Aspect natural))
        {
            natural = pool[0];
        }
        shiny = false;
        if (c.IsBoss())
        {
            // A boss takes any value from Fire through Arcane with equal odds and is never shiny.
            aspect = (Aspect)Rng.Range((int)Aspect.Fire, (int)Aspect.Arcane + 1);
            return;
        }
        // A single roll is split into bands: below the shiny chance gives shiny, below shiny plus
        // natural gives the creature's own aspect, and the rest draws from the biome pool. For
        // example, with 0.02 and 0.5, a roll of 0.3 gives the natural aspect and 0.7 gives a pool
        // aspect.
        float roll = Rng.Value;
        if (roll < Plugin.ShinyChance.Value)
        {
            // The rare list leaves out the natural aspect and every aspect in the biome pool.
            List<Aspect> rare = new List<Aspect>();
            for (Aspect a = Aspect.Fire; a <= Aspect.Arcane; a++)
            {
                if (a != natural && Array.IndexOf(pool, a) < 0)
                {
                    rare.Add(a);
                }
            }
            aspect = rare[Rng.Range(0, rare.Count)];
            shiny = true;
            return;
        }
        if (roll < Plugin.ShinyChance.Value + Plugin.NaturalChance.Value)
        {
            aspect = natural;
            return;
        }
        aspect = pool[Rng.Range(0, pool.Length)];
    }

    /* An element that is neither the creature's own nor of its biome. */
    public static Aspect RareAspect(Character c)
    {
        // Uses the same fallbacks and filter as the shiny branch of Roll, but gives None when
        // every aspect is excluded.
        Heightmap.Biome biome = Heightmap.FindBiome(c.transform.position);
        if (!BiomePool.TryGetValue(biome, out Aspect[] own))
        {
            own = BiomePool[Heightmap.Biome.Meadows];
        }
        if (!Natural.TryGetValue(Utils.GetPrefabName(c.gameObject), out Aspect natural))
        {
            natural = own[0];
        }
        List<Aspect> pool = new List<Aspect>();
        for (Aspect a = Aspect.Fire; a <= Aspect.Arcane; a++)
        {
            if (a != natural && Array.IndexOf(own, a) < 0)
            {
                pool.Add(a);
            }
        }
        if (pool.Count != 0)
        {
            return pool[Rng.Range(0, pool.Count)];
        }
        return Aspect.None;
    }

    /// <summary>
    /// Writes both values to the ZDO, then has the AspectHolder, if the creature has one, apply
    /// them again at once.
    /// </summary>
    public static void Set(Character c, Aspect aspect, bool shiny)
    {
        ZDO o = c.m_nview.GetZDO();
        o.Set(ZAspect, (int)aspect);
        o.Set(ZShiny, shiny);
        c.GetComponent<AspectHolder>()?.Apply(true);
    }

    /// <summary>
    /// None gives an empty string; a shiny aspect gets a gold "Shiny" prefix before its coloured
    /// name.
    /// </summary>
    public static string Label(Aspect aspect, bool shiny) => aspect == Aspect.None ? "" : shiny ? $"<color=#ffd700>Shiny</color> <color={Color[aspect]}>{aspect}</color>" : $"<color={Color[aspect]}>{aspect}</color>";

    /* A resisted element is raised to Resistant unless already at least
     * that; a weakness lowers a normal or slightly weak modifier to Weak. */
    public static void ApplyDefence(ref HitData.DamageModifiers mods, Aspect aspect)
    {
        // Aspects with no Def leave the modifiers as they were.
        if (!Defence.TryGetValue(aspect, out Def d))
        {
            return;
        }
        foreach (HitData.DamageType resist in d.Resist)
        {
            Upgrade(ref mods, resist, HitData.DamageModifier.Resistant);
        }
        foreach (HitData.DamageType weak in d.Weak)
        {
            Downgrade(ref mods, weak, HitData.DamageModifier.Weak);
        }
    }

    /// <summary>
    /// Resistant, VeryResistant, Immune and Ignore are left as they are, so an aspect never weakens
    /// an existing defence.
    /// </summary>
    private static void Upgrade(ref HitData.DamageModifiers mods, HitData.DamageType type, HitData.DamageModifier to)
    {
        switch (mods.GetModifier(type))
        {
            case HitData.DamageModifier.Normal:
            case HitData.DamageModifier.SlightlyWeak:
            case HitData.DamageModifier.Weak:
            case HitData.DamageModifier.VeryWeak:
            case HitData.DamageModifier.SlightlyResistant:
                Set(ref mods, type, to);
                break;
        }
    }

    /// <summary>
    /// Only Normal and SlightlyWeak become Weak, so resistant, immune or already weaker modifiers
    /// stay.
    /// </summary>
    private static void Downgrade(ref HitData.DamageModifiers mods, HitData.DamageType type, HitData.DamageModifier to)
    {
        HitData.DamageModifier current = mods.GetModifier(type);
        if (current == HitData.DamageModifier.Normal || current == HitData.DamageModifier.SlightlyWeak)
        {
            Set(ref mods, type, to);
        }
    }

    /// <summary>
    /// Types other than these eight are ignored.
    /// </summary>
    private static void Set(ref HitData.DamageModifiers mods, HitData.DamageType type, HitData.DamageModifier value)
    {
        switch (type)
        {
            case HitData.DamageType.Blunt:
                mods.m_blunt = value;
                break;
            case HitData.DamageType.Slash:
                mods.m_slash = value;
                break;
            case HitData.DamageType.Pierce:
                mods.m_pierce = value;
                break;
            case HitData.DamageType.Fire:
                mods.m_fire = value;
                break;
            case HitData.DamageType.Frost:
                mods.m_frost = value;
                break;
            case HitData.DamageType.Lightning:
                mods.m_lightning = value;
                break;
            case HitData.DamageType.Poison:
                mods.m_poison = value;
                break;
            case HitData.DamageType.Spirit:
                mods.m_spirit = value;
                break;
        }
    }

    /* Elemental damage the target is immune to is taken off and half of
     * it moved to the largest physical type, so the hit still lands. */
    public static void SoftenImmunity(HitData hit, Character target)
    {
        HitData.DamageTypes d = hit.m_damage;
        // With a zero baseline, every positive elemental amount counts as extra, so all of it is
        // removed from types the target is immune to or ignores.
        Unblock(ref d, default(HitData.DamageTypes), target);
        hit.m_damage = d;
    }

    private static void Unblock(ref HitData.DamageTypes d, HitData.DamageTypes before, Character target)
    {
        float gated = 0f;
        HitData.DamageModifiers mods = target.GetDamageModifiers();
        gated += Blocked(ref d.m_fire, before.m_fire, mods.GetModifier(HitData.DamageType.Fire));
        gated += Blocked(ref d.m_frost, before.m_frost, mods.GetModifier(HitData.DamageType.Frost));
        gated += Blocked(ref d.m_lightning, before.m_lightning, mods.GetModifier(HitData.DamageType.Lightning));
        gated += Blocked(ref d.m_poison, before.m_poison, mods.GetModifier(HitData.DamageType.Poison));
        gated += Blocked(ref d.m_spirit, before.m_spirit, mods.GetModifier(HitData.DamageType.Spirit));
        if (gated <= 0f)
        {
            return;
        }
        // Only half of the removed damage is moved. For example, 20 fire against a fire-immune
        // target becomes 0 fire and 10 more of the largest physical type.
        gated *= 0.5f;
        // Ties go to blunt first, then to slash.
        if (d.m_blunt >= d.m_slash && d.m_blunt >= d.m_pierce)
        {
            d.m_blunt += gated;
        }
        else if (d.m_slash >= d.m_pierce)
        {
            d.m_slash += gated;
        }
        else
        {
            d.m_pierce += gated;
        }
    }

    /* For an immune or ignored type: resets it to its earlier value and
     * returns how much was taken off. */
    private static float Blocked(ref float now, float was, HitData.DamageModifier mod)
    {
        // Any other modifier leaves the amount alone and reports nothing removed.
        if (mod != HitData.DamageModifier.Immune && mod != HitData.DamageModifier.Ignore)
        {
            return 0f;
        }
        // Only the amount above the baseline is removed; an amount at or below it is kept.
        float extra = now - was;
        if (extra <= 0f)
        {
            return 0f;
        }
        now = was;
        return extra;
    }

    /* A striking aspect reshapes the blow: an element converts a share of
     * the physical damage; Stone and Beast turn it all into one physical
     * type; a shiny strikes a tenth harder. */
    public static void ApplyOffence(HitData hit, Aspect aspect, bool shiny)
    {
        // The element share is clamped to 0 to 1 before use.
        float elem = Mathf.Clamp01(Plugin.ElementShare.Value);
        HitData.DamageTypes t = hit.m_damage;
        float physical = t.m_blunt + t.m_slash + t.m_pierce;
        // A hit with no physical damage is left untouched, so neither the shiny bonus nor Water's
        // wet effect applies to it.
        if (physical <= 0f)
        {
            return;
        }
        float conv = physical * elem;
        float keep = 1f - elem;
        if (aspect == Aspect.Stone)
        {
            // Stone and Beast do not use the share: all physical damage goes into one type at
            // 115%, while elemental damage already on the hit stays. For example, 40 slash plus 10
            // pierce becomes 57.5 blunt.
            t.m_blunt = physical * 1.15f;
            t.m_slash = 0f;
            t.m_pierce = 0f;
        }
        else if (aspect == Aspect.Beast)
        {
            t.m_slash = physical * 1.15f;
            t.m_blunt = 0f;
            t.m_pierce = 0f;
        }
        else
        {
            // Other aspects keep 1 minus the share of each physical type and add the converted
            // amount as elements. For example, a share of 0.3 turns 50 slash into 35 slash plus 15
            // fire.
            t.m_blunt *= keep;
            t.m_slash *= keep;
            t.m_pierce *= keep;
            switch (aspect)
            {
                case Aspect.Fire:
                    t.m_fire += conv;
                    break;
                case Aspect.Frost:
                    t.m_frost += conv;
                    break;
                case Aspect.Water:
                    // Water splits the converted part, half to frost and half back to blunt.
                    t.m_frost += conv * 0.5f;
                    t.m_blunt += conv * 0.5f;
                    break;
                case Aspect.Electric:
                    t.m_lightning += conv;
                    break;
                case Aspect.Poison:
                    t.m_poison += conv;
                    break;
                case Aspect.Dark:
                    t.m_spirit += conv;
                    break;
                case Aspect.Nature:
                    t.m_poison += conv * 0.5f;
                    t.m_pierce += conv * 0.5f;
                    break;
                case Aspect.Arcane:
                    t.m_lightning += conv * 0.5f;
                    t.m_spirit += conv * 0.5f;
                    break;
            }
        }
        if (shiny)
        {
            // Scales every damage type of the reshaped hit by 1.1.
            t.Modify(1.1f);
        }
        hit.m_damage = t;
        // Water adds the wet effect only when the hit carries no status effect of its own.
        if (aspect == Aspect.Water && hit.m_statusEffectHash == 0)
        {
            hit.m_statusEffectHash = SEMan.s_statusEffectWet;
        }
    }
}
