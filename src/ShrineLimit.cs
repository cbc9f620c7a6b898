/*
 * Limits each player to one Town Shrine per biome using a world global key built from the player
 * ID and biome number. Record and Forget set and clear the key, each skipping creator 0 and a key
 * already in the wanted state. The TryPlacePiece prefix refuses a shrine when the key exists for
 * the placement biome, unless cheats are on, and the Destroy prefix lets the owning client call
 * the shrine's Removed.
 */
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Selnovia;

/// <summary>
/// One Town Shrine per player per biome, kept as a global key made of the player and the biome.
/// Set while the shrine stands, so a destroyed shrine lets you build again.
/// </summary>
public static class ShrineLimit
{
    public static string Key(long creator, Heightmap.Biome biome)
    {
        // The biome goes in as its enum number, so creator 42 with a biome of value 8 gives
        // cb_shrine_42_8.
        return "cb_shrine_" + creator + "_" + (int)biome;
    }

    public static bool Has(long creator, Heightmap.Biome biome)
    {
        return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(Key(creator, biome));
    }

    public static void Record(long creator, Heightmap.Biome biome)
    {
        if (creator == 0L || ZoneSystem.instance == null || Has(creator, biome))
        {
            return;
        }
        ZoneSystem.instance.SetGlobalKey(Key(creator, biome));
    }

    public static void Forget(long creator, Heightmap.Biome biome)
    {
        if (creator == 0L || ZoneSystem.instance == null || !Has(creator, biome))
        {
            return;
        }
        ZoneSystem.instance.RemoveGlobalKey(Key(creator, biome));
    }

    /// <summary>The biome's name as the placement message shows it.</summary>
    public static string BiomeName(Heightmap.Biome b)
    {
        return b switch
        {
            Heightmap.Biome.BlackForest => "the Black Forest",
            Heightmap.Biome.Mountain => "the Mountains",
            Heightmap.Biome.Plains => "the Plains",
            Heightmap.Biome.Mistlands => "the Mistlands",
            Heightmap.Biome.AshLands => "the Ashlands",
            Heightmap.Biome.DeepNorth => "the Deep North",
            Heightmap.Biome.Ocean => "the Ocean",
            _ => "the " + b
        };
    }
}

/// <summary>
/// Before any WearNTear destroy, a piece with a TownShrine calls Removed only on the client that
/// owns it.
/// </summary>
[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Destroy))]
public static class ShrineLimitOnDestroy
{
    [HarmonyPrefix]
    private static void Prefix(WearNTear __instance)
    {
        TownShrine shrine = __instance != null ? __instance.GetComponent<TownShrine>() : null;
        if (shrine != null && __instance.m_nview != null && __instance.m_nview.IsValid() && __instance.m_nview.IsOwner())
        {
            shrine.Removed();
        }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
public static class ShrineLimitOnPlace
{
    [HarmonyPrefix]
    private static bool Prefix(Player __instance, Piece piece, ref bool __result)
    {
        // Only the CB_TownShrine prefab is checked; any other piece places as usual.
        if (piece == null || Utils.GetPrefabName(piece.gameObject) != "CB_TownShrine")
        {
            return true;
        }
        if (Terminal.m_cheat)
        {
            return true;
        }
        GameObject ghost = __instance.m_placementGhost;
        // The biome is read at the placement ghost, or at the player when there is none.
        Heightmap.Biome biome = Heightmap.FindBiome(ghost != null ? ghost.transform.position : __instance.transform.position);
        if (!ShrineLimit.Has(__instance.GetPlayerID(), biome))
        {
            return true;
        }
        __instance.Message(MessageHud.MessageType.Center, "You already have a Town Shrine in " + ShrineLimit.BiomeName(biome));
        // Setting the result to false and returning false skips the game's placement and reports
        // it as failed.
        __result = false;
        return false;
    }
}
