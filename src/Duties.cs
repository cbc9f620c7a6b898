using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Selnovia;

// Assignments: a bitmask of duties switched off and one focused duty per dweller. The player's
// settings live as custom data on the Core item and are mirrored to ZDO ints for everyone else.
public static class Duties
{
    // Read with a default of 0, so a dweller without settings has every duty on.
    public const string KOff = "cb.duty.off";
    /// <summary>
    /// The K keys are strings in the Core item's custom data; the Z keys are the ZDO ints mirrored
    /// from them.
    /// </summary>
    public const string KFocus = "cb.duty.focus";
    public const string ZOff = "cb_duty_off";
    public const string ZFocus = "cb_duty_focus";

    // Duties that cannot be chosen as the focus.
    public static bool Focusable(Duty d) => d != Duty.Grow && d != Duty.Haul
                                         && d != Duty.Fuel && d != Duty.Cook
                                         && d != Duty.Smelt && d != Duty.Expedition;

    // The duties an aspect covers.
    public static List<Duty> For(Aspect a)
    {
        switch (a)
        {
            case Aspect.Stone:
                return new List<Duty> { Duty.Mine, Duty.Repair };
            case Aspect.Nature:
                return new List<Duty> { Duty.Fell, Duty.Forest, Duty.Grow };
            case Aspect.Water:
                return new List<Duty> { Duty.Fish, Duty.Farm, Duty.Grow };
            case Aspect.Beast:
                return new List<Duty> { Duty.Haul, Duty.Hunt };
            case Aspect.Poison:
                return new List<Duty> { Duty.Bog, Duty.Nests };
            case Aspect.Dark:
                return new List<Duty> { Duty.Graves, Duty.Steward };
            case Aspect.Frost:
                return new List<Duty> { Duty.Ice, Duty.Firewatch, Duty.Quarry };
            case Aspect.Arcane:
                return new List<Duty> { Duty.Herbs, Duty.Enchant };
            case Aspect.Fire:
                return new List<Duty> { Duty.Fuel, Duty.Cook, Duty.Guard };
            case Aspect.Electric:
                return new List<Duty> { Duty.Smelt, Duty.Guard };
            default:
                return new List<Duty>();
        }
    }

    // A dweller's full slate: both aspects' duties (deduped), plus Expedition whenever the
    // aspects' gathering jobs allow ranging out.
    public static List<Duty> For(Aspect a, Aspect a2)
    {
        // For(a) builds a fresh list each call, so adding to it changes no other caller's list.
        List<Duty> d = For(a);
        // A second aspect of None or equal to the first adds nothing.
        if (a2 != Aspect.None && a2 != a)
            foreach (Duty x in For(a2)) if (!d.Contains(x)) d.Add(x);
        // No aspect list contains Expedition, so it is added at most once and always last.
        if (WorkerGather.Ranges(WorkerGather.JobsFor(a) | WorkerGather.JobsFor(a2)))
            d.Add(Duty.Expedition);
        return d;
    }

    public static bool On(Character c, Duty d)
    {
        ZDO z = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
        // With no valid ZDO every duty counts as on; a set bit means off.
        return z == null || (z.GetInt(ZOff, 0) & (int)d) == 0;
    }

    // The focused duty as synced on the dweller's ZDO.
    public static Duty Focus(Character c) => c != null && c.m_nview != null && c.m_nview.IsValid()
        ? (Duty)c.m_nview.GetZDO().GetInt(ZFocus, 0) : Duty.None;

    // The settings as stored in the Core item's custom data.
    public static int Off(ItemDrop.ItemData core) =>
        core != null && int.TryParse(core.m_customData.GetValueSafe(KOff), out int v) ? v : 0;
    public static Duty Focus(ItemDrop.ItemData core) =>
        core != null && int.TryParse(core.m_customData.GetValueSafe(KFocus), out int v) ? (Duty)v : Duty.None;

    public static void Toggle(ItemDrop.ItemData core, Duty d)
    {
        // XOR flips only d's bit: off 0b101 toggled by Repair (0b10) becomes 0b111.
        int off = Off(core) ^ (int)d;
        core.m_customData[KOff] = off.ToString();
        // A duty switched off cannot stay the focus; "0" reads back as Duty.None.
        if ((off & (int)d) != 0 && Focus(core) == d) core.m_customData[KFocus] = "0"; // off kills focus
    }

    public static void SetFocus(ItemDrop.ItemData core, Duty d)
    {
        // Choosing the current focus again clears it.
        Duty f = Focus(core) == d ? Duty.None : d;     // same again clears
        core.m_customData[KFocus] = ((int)f).ToString();
        // A new focus also switches that duty back on by clearing its bit.
        if (f != Duty.None) core.m_customData[KOff] = (Off(core) & ~(int)d).ToString();
    }

    // Core data -> the ZDO, written only on change.
    public static void Push(ItemDrop.ItemData core, ZDO z)
    {
        if (core == null || z == null) return;
        int off = Off(core), focus = (int)Focus(core);
        // Each value is written only when it differs, so repeated pushes leave unchanged values
        // alone.
        if (z.GetInt(ZOff, 0) != off) z.Set(ZOff, off);
        if (z.GetInt(ZFocus, 0) != focus) z.Set(ZFocus, focus);
    }

    public static readonly Dictionary<Duty, string> Label = new Dictionary<Duty, string>
    {
        [Duty.Mine] = "Mine rocks and ore",
        [Duty.Repair] = "Repair buildings",
        [Duty.Fell] = "Fell trees",
        [Duty.Forest] = "Replant saplings",
        [Duty.Grow] = "Speed up crops",
        [Duty.Fish] = "Fish",
        [Duty.Farm] = "Harvest and replant crops",
        [Duty.Haul] = "Haul dropped items",
        [Duty.Hunt] = "Hunt animals",
        [Duty.Bog] = "Dig scrap piles and guck",
        [Duty.Nests] = "Destroy enemy nests",
        [Duty.Graves] = "Rob bone piles and graves",
        [Duty.Steward] = "Sort the chests",
        [Duty.Ice] = "Cut ice, obsidian and silver",
        [Duty.Firewatch] = "Put out fires",
        [Duty.Quarry] = "Mine stone",
        [Duty.Herbs] = "Gather herbs and berries",
        [Duty.Enchant] = "Mend gear in chests",
        [Duty.Fuel] = "Fuel fires and smelters",
        [Duty.Cook] = "Cook food",
        [Duty.Guard] = "Guard the base",
        [Duty.Smelt] = "Run the smelters",
        [Duty.Expedition] = "Go on expeditions when idle",
    };

    /// <summary>
    /// One bit per duty, so the off set fits a single int. Stored masks and focus values in custom
    /// data and ZDOs depend on these numbers, so a new duty needs a fresh bit and existing values
    /// must not move.
    /// </summary>
    [Flags]
    public enum Duty
    {
        None = 0,
        Mine = 1 << 0,
        Repair = 1 << 1,
        Fell = 1 << 2,
        Forest = 1 << 3,
        Grow = 1 << 4,
        Fish = 1 << 5,
        Farm = 1 << 6,
        Haul = 1 << 7,
        Hunt = 1 << 8,
        Bog = 1 << 9,
        Nests = 1 << 10,
        Graves = 1 << 11,
        Steward = 1 << 12,
        Ice = 1 << 13,
        Firewatch = 1 << 14,
        Quarry = 1 << 15,
        Herbs = 1 << 16,
        Enchant = 1 << 17,
        Fuel = 1 << 18,
        Cook = 1 << 19,
        Guard = 1 << 20,
        Smelt = 1 << 21,
        Expedition = 1 << 22,
    }
}
