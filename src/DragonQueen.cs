using Jotunn.Managers;
using UnityEngine;

namespace Selnovia;

// A non-boss clone of the Moder with reduced health, no drops and a cap on the damage of a single hit.
public static class DragonQueen
{
    public const string Prefab = "CB_DragonQueen";

    public const float Scale = 0.45f;

    /// <summary>
    /// Fallback cap, kept when no Hatchling default item yields damage; Register replaces it
    /// otherwise.
    /// </summary>
    public static float HitCap = 60f;

    public static void Register()
    {
        GameObject src = PrefabManager.Instance.GetPrefab("Dragon");
        // Without the source prefab nothing is registered, and HitCap stays at its fallback.
        if (src == null) { Plugin.Log.LogWarning("Dragon (Moder) prefab missing; Dragon Queen not registered"); return; }

        GameObject go = PrefabManager.Instance.CreateClonedPrefab(Prefab, src);
        Character ch = go.GetComponent<Character>();
        ch.m_name = "Dragon Queen";
        // The flags and messages below are cleared so the clone raises no boss event, sets no
        // global key on defeat and shows no spawn, alert or death message.
        ch.m_boss = false;
        ch.m_bossEvent = "";
        ch.m_defeatSetGlobalKey = "";
        BaseAI ai = go.GetComponent<BaseAI>();
        if (ai != null) { ai.m_spawnMessage = ""; ai.m_alertedMessage = ""; ai.m_deathMessage = ""; }
        ch.m_health = 400f;
        CharacterDrop cd = go.GetComponent<CharacterDrop>();
        if (cd != null) cd.m_drops.Clear();

        PrefabManager.Instance.AddPrefab(go);

        // Cap at twice the strongest default attack of a Hatchling.
        GameObject hatchling = PrefabManager.Instance.GetPrefab("Hatchling");
        Humanoid humanoid = hatchling != null ? hatchling.GetComponent<Humanoid>() : null;
        float strongest = 0f;
        if (humanoid != null && humanoid.m_defaultItems != null)
            foreach (GameObject itemPrefab in humanoid.m_defaultItems)
            {
                ItemDrop drop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
                if (drop != null) strongest = Mathf.Max(strongest, drop.m_itemData.m_shared.m_damages.GetTotalDamage());
            }
        // Only a positive result replaces the fallback; a strongest attack of 45 gives a cap of
        // 90.
        if (strongest > 0f) HitCap = strongest * 2f;

        Plugin.Log.LogInfo($"Dragon Queen registered (from Moder), hits capped at {HitCap:0}");
    }

    /// <summary>
    /// Matched by prefab name, so every instance spawned from the clone counts.
    /// </summary>
    public static bool Is(Character c) => c != null && Utils.GetPrefabName(c.gameObject) == Prefab;

    // Scales the hit down so its total damage does not exceed HitCap.
    public static void CapHit(HitData hit)
    {
        float dmg = hit.m_damage.GetTotalDamage();
        // Every damage type is scaled by the same factor, so the mix stays: 150 total against a
        // cap of 60 gives a factor of 0.4.
        if (dmg > HitCap && dmg > 0f) hit.m_damage.Modify(HitCap / dmg);
    }
}
