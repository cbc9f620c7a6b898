/*
 * Changes combat in three places. Combos.Apply raises the damage of a hit when its type meets a
 * matching status on the target. Harmony prefixes keep companions off static targets, let passive
 * ones drop fights while unhurt, and stop their hits on pieces that have a creator.
 */
using HarmonyLib;
using UnityEngine;

namespace Selnovia;

// -------------------------------------------------------------------
//  Combos — hit one way, cause another.
// -------------------------------------------------------------------
public static class Combos
{
    public static void Apply(Character target, HitData hit)
    {
        if (!Plugin.CombosEnabled.Value) return;
        SEMan s = target.GetSEMan();
        if (s == null) return;

        // A ref to the hit's damage struct, so the changes below land in the hit itself. Several
        // combos can fire on one hit, and their names are joined. For example, 10 lightning on a
        // wet target becomes 20.
        ref HitData.DamageTypes d = ref hit.m_damage;
        string note = null;

        if (d.m_lightning > 0f && s.HaveStatusEffect(SEMan.s_statusEffectWet))
        { d.m_lightning *= 2f; note = "Conduct!"; }

        if (d.m_blunt > 0f && s.HaveStatusEffect(SEMan.s_statusEffectFrost))
        { d.m_blunt *= 1.5f; note = note == null ? "Shatter!" : note + " Shatter!"; }

        if (d.m_fire > 0f)
        {
            // Fire combusts on a poisoned target, or on any Nature-aspect target even without
            // poison.
            if (s.HaveStatusEffect(SEMan.s_statusEffectPoison) || Aspects.Get(target) == Aspect.Nature)
            { d.m_fire *= 1.5f; note = note == null ? "Combust!" : note + " Combust!"; }
        }

        if (d.m_frost > 0f && s.HaveStatusEffect(SEMan.s_statusEffectBurning))
        { d.m_frost *= 1.5f; s.RemoveStatusEffect(SEMan.s_statusEffectBurning); note = note == null ? "Thermal Shock!" : note + " Thermal Shock!"; }

        if (note != null && DamageText.instance != null)
            DamageText.instance.ShowText(DamageText.TextType.Bonus, target.GetTopPoint() + Vector3.up * 0.8f, note);

        if (note != null) Plugin.Log.LogInfo("combo " + note + " on " + Utils.GetPrefabName(target.gameObject));
    }
}

// -------------------------------------------------------------------
//  Passive companions.
//
//  A companion never goes for a static target. A passive one also drops
//  its creature target while it is unhurt.
// -------------------------------------------------------------------
[HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
public static class PassiveCompanion
{
    [HarmonyPrefix]
    private static void Prefix(MonsterAI __instance)
    {
        Character c = __instance.m_character;

        if (Progression.IsCompanion(c))
            __instance.m_targetStatic = null;

        if (!CompanionCommands.IsPassive(c)) return;
        // Above 99% health a passive companion drops its creature target, so once it is hurt it
        // keeps fighting.
        if (__instance.m_targetCreature != null && c.GetHealthPercentage() > 0.99f)
            __instance.m_targetCreature = null;
        __instance.m_targetStatic = null;
    }
}

// Companions don't damage player-built structures.
[HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
public static class CompanionsSpareBuildings
{
    [HarmonyPrefix]
    private static bool Prefix(WearNTear __instance, HitData hit)
    {
        Character attacker = hit?.GetAttacker();
        if (attacker == null || !Progression.IsCompanion(attacker)) return true;
        Piece piece = __instance.GetComponent<Piece>();
        // Returning false skips the game's damage handling. Pieces with no creator id still take
        // the hit.
        return piece == null || piece.GetCreator() == 0;  // built structures are yours to keep standing
    }
}
