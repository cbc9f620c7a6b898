/*
 * Holds Harmony patches that apply gene and ring health to non-player creatures and double an
 * alpha's drops, plus a ghost cloak. The cloak publishes the local player's ghost mode on their
 * ZDO, and every other client reads that flag to hide the player's renderers, lights, footsteps
 * and enemy-HUD entry. GhostCloak.Tick drives the flag and the local side, and GhostCloakView,
 * attached to each Player by a patch on Awake, carries out the hiding on remote clients.
 */
using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
    [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
    public static class GeneMaxHealth
    {
        // Never on players or companions, whose own health scale is the tuned
        // survivability budget.
        [HarmonyPostfix]
        private static void Postfix(Character __instance)
        {
            if (__instance.IsPlayer() || Progression.IsCompanion(__instance)) return;
            // Gene health and ring health multiply together.
            float m = Genes.HealthMult(__instance) * Rings.HealthMult(__instance);
            // Replaces the health SetupMaxHealth just set with base × level × m, and leaves it
            // alone when m is 1. For example, base 100 at level 2 with Vigorous alone (ring factor
            // 1) gives 240.
            if (m != 1f) __instance.SetMaxHealth(__instance.GetMaxHealthBase() * __instance.GetLevel() * m);
        }
    }

    // ---- alpha loot -------------------------------------------------------

    // A wild alpha drops twice the loot.
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    public static class AlphaLoot
    {
        [HarmonyPostfix]
        private static void Postfix(CharacterDrop __instance, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<GameObject, int>> __result)
        {
            Character c = __instance.GetComponent<Character>();
            // Companions are excluded, so only wild or other non-companion alphas get the bonus.
            if (c == null || !Genes.IsAlpha(c) || Progression.IsCompanion(c) || __result == null) return;
            // Each entry is a prefab and a stack count, and only the count is doubled, so 3 hides
            // become 6. No new kinds of item are added.
            for (int i = 0; i < __result.Count; i++)
                __result[i] = new System.Collections.Generic.KeyValuePair<GameObject, int>(__result[i].Key, __result[i].Value * 2);
        }
    }

    // ---- Ghost: cloak -----------------------------------------------------

    // Ghost mode makes the local player invisible to other players: the state
    // is published on the player's ZDO and hidden on every other client.
    // Activation also turns the public reference position off so the other
    // clients don't show the map pin either; deactivation puts it back.
    public static class GhostCloak
    {
        public readonly static int ZGhost = "cb_ghost".GetStableHashCode();

        /// <summary>
        /// The last ghost state acted on, so Tick only reacts when the state changes.
        /// </summary>
        private static bool s_wasGhost;
        /// <summary>
        /// The public-position setting from before ghost mode was turned on, restored on exit so
        /// the player's own choice returns instead of a forced value.
        /// </summary>
        private static bool s_hadPublicPos;

        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.m_nview == null || !p.m_nview.IsValid()) return;
            bool ghost = p.InGhostMode();
            ZDO z = p.m_nview.GetZDO();
            // Writes the flag only when it changes, which avoids a ZDO write on every tick.
            if (z.GetBool(ZGhost, false) != ghost) z.Set(ZGhost, ghost);
            // When ZNet is missing, s_wasGhost stays unchanged, so the transition is handled on a
            // later tick.
            if (ghost == s_wasGhost || ZNet.instance == null) return;
            s_wasGhost = ghost;
            if (ghost)
            {
                s_hadPublicPos = ZNet.instance.IsReferencePositionPublic();
                ZNet.instance.SetPublicReferencePosition(false);
                p.Message(MessageHud.MessageType.TopLeft, "Ghost mode: you are invisible to other players.");
            }
            else
            {
                ZNet.instance.SetPublicReferencePosition(s_hadPublicPos);
                p.Message(MessageHud.MessageType.TopLeft, "Ghost mode off: you are visible again.");
            }
        }

        public static bool IsHidden(Player p)
        {
            // Never true for the local player, so a client never hides its own character.
            return p != null && p != Player.m_localPlayer && p.m_nview != null && p.m_nview.IsValid()
                && p.m_nview.GetZDO().GetBool(ZGhost, false);
        }
    }

    // Each client watches the ZDO flag, hides the other player's renderers,
    // lights and footsteps, and puts them back when the flag goes false.
    public class GhostCloakView : MonoBehaviour
    {
        private Player m_player;
        /// <summary>
        /// Only the renderers, lights and footsteps this view disabled are recorded, so parts that
        /// were already off stay off when the player is shown again.
        /// </summary>
        private readonly System.Collections.Generic.List<Renderer> m_off = new System.Collections.Generic.List<Renderer>();
        private readonly System.Collections.Generic.List<Light> m_lightsOff = new System.Collections.Generic.List<Light>();
        private readonly System.Collections.Generic.List<Behaviour> m_stepsOff = new System.Collections.Generic.List<Behaviour>();
        private bool m_hidden;
        private float m_next;
        private void Awake() { m_player = GetComponent<Player>(); }
        private void LateUpdate()
        {
            if (m_player == null || m_player == Player.m_localPlayer) return;
            if (GhostCloak.IsHidden(m_player))
            {
                // The first pass runs immediately because m_hidden is still false. After that, the
                // scan repeats every 0.2 seconds to catch child components that appear or are
                // switched back on while the player is hidden.
                if (Time.time < m_next && m_hidden) return; // cheap rescan
                m_next = Time.time + 0.2f;
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                    if (r.enabled) { r.enabled = false; m_off.Add(r); }
                foreach (Light l in GetComponentsInChildren<Light>(true))
                    if (l.enabled) { l.enabled = false; m_lightsOff.Add(l); }
                foreach (FootStep f in GetComponentsInChildren<FootStep>(true))
                    if (f.enabled) { f.enabled = false; m_stepsOff.Add(f); }
                m_hidden = true;
            }
            else if (m_hidden)
            {
                // Skips entries that are null because they were destroyed while hidden.
                foreach (Renderer r in m_off) if (r != null) r.enabled = true;
                foreach (Light l in m_lightsOff) if (l != null) l.enabled = true;
                foreach (Behaviour f in m_stepsOff) if (f != null) f.enabled = true;
                m_off.Clear(); m_lightsOff.Clear(); m_stepsOff.Clear(); m_hidden = false;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    public static class GhostCloakAttach
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            // Runs for every Player, including the local one, whose LateUpdate returns at once.
            // The check stops a second view being added.
            if (__instance.GetComponent<GhostCloakView>() == null) __instance.gameObject.AddComponent<GhostCloakView>();
        }
    }

    [HarmonyPatch(typeof(EnemyHud), "TestShow")]
    public static class GhostCloakHud
    {
        [HarmonyPostfix]
        private static void Postfix(Character c, ref bool __result)
        {
            if (__result)
            {
                Player p = c as Player;
                // Can only turn a visible HUD entry off, never force one on.
                if (p != null && GhostCloak.IsHidden(p)) __result = false;
            }
        }
    }
}
