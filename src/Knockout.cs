using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
    /// <summary>A companion's knocked-out state, kept in its bound core until it has healed.</summary>
    public static class Knockout
    {
        /// <summary>Set on a core whose companion was knocked out.</summary>
        public const string KKo = "cb.ko";

        public static bool IsKnockedOut(ItemDrop.ItemData core)
        {
            return core != null && core.m_customData.GetValueSafe(KKo) == "1";
        }

        /// <summary>The core's given name, else its creature's name as Progression.DisplayName words it.</summary>
        public static string CoreDisplayName(ItemDrop.ItemData core)
        {
            string named = core.m_customData.GetValueSafe(Capture.KTamedName);
            return string.IsNullOrEmpty(named) ? "Your " + Capture.Localize(core.m_customData.GetValueSafe(Capture.KName)) : named;
        }

        /// <summary>Puts the companion back into the owner's core it came out of; false when there is no such core.</summary>
        public static bool SendToCore(Character c, bool knockedOut, string tail)
        {
            ItemDrop.ItemData core = CoreOf(c, out Player owner);
            if (core == null) return false;

            foreach (var kv in Capture.BuildData(c)) core.m_customData[kv.Key] = kv.Value;
            core.m_customData.Remove(Capture.KOut);
            if (knockedOut)
            {
                core.m_customData[KKo] = "1";
                Capture.SetHealth(core, 0f);
            }
            core.m_variant = CoreSkins.IndexFor(core);
            owner.GetInventory().Changed(false, false);

            CoreTier tier = CoreTiers.ByPrefab(Capture.CoreOf(core.m_customData));
            Fx.SpawnScaled(CoreEffects.CaptureName(tier?.Level ?? 2), c.GetCenterPoint(), Fx.SizeFor(c));
            string name = Progression.DisplayName(c);
            c.m_nview.ClaimOwnership();
            ZNetScene.instance.Destroy(c.gameObject);
            owner.Message(MessageHud.MessageType.Center, name + " " + tail);
            Plugin.Log.LogInfo($"{core.m_customData[Capture.KPrefab]} back in its core (KO: {knockedOut})");
            return true;
        }

        /// <summary>The owner's core whose cb.out matches the companion's cb_coreid, or null.</summary>
        internal static ItemDrop.ItemData CoreOf(Character c, out Player owner)
        {
            ZDO zdo = c.m_nview.GetZDO();
            string coreId = zdo.GetString(Companions.ZCoreId, "");
            long ownerId = zdo.GetLong(Companions.ZOwner, 0L);
            owner = null;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p.GetPlayerID() == ownerId) owner = p;
            }
            return owner == null || coreId.Length == 0 ? null
                : owner.GetInventory().GetAllItems().Find(i => i.m_customData.GetValueSafe(Capture.KOut) == coreId);
        }

        /// <summary>Sends a companion kept alive at a lethal hit into its core, once the hit is over.</summary>
        internal static IEnumerator KnockOut(Character c)
        {
            yield return null;
            if (c != null && c.m_nview != null && c.m_nview.IsValid() && !c.IsDead())
                SendToCore(c, true, "was knocked out and is recovering in its core.");
        }
    }

    /// <summary>A companion at lethal damage is knocked out back into its core instead of dying.</summary>
    [HarmonyPatch(typeof(Character), "SetHealth")]
    public static class KnockoutOnLethal
    {
        [HarmonyPrefix]
        private static void Prefix(Character __instance, ref float health)
        {
            if (health > 0f || __instance.IsDead() || __instance.GetHealth() <= 0f) return;
            if (!Progression.IsCompanion(__instance) || !__instance.m_nview.IsOwner()) return;
            if (Knockout.CoreOf(__instance, out _) == null) return;   // no core to go to: it dies
            health = 1f;
            Plugin.Instance.StartCoroutine(Knockout.KnockOut(__instance));
        }
    }
}
