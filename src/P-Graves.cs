using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Selnovia
{
    /// <summary>
    /// Ghost guarded graves: a grave belongs to its owner alone until the configured days have
    /// passed. Strangers may read it but not touch it, and whoever keeps disturbing it raises
    /// the dead one's ghost against them.
    /// </summary>
    public static class GraveGuard
    {
        /// <summary>Custom ZDOVars for the risen keeper (value names: cb_ghost_*).</summary>
        public const string ZGhost = "cb_grave_ghost";
        /// <summary>
        /// The keeper's state lives on its ZDO, so every client reads the same grave, target, home,
        /// gear and swing.
        /// </summary>
        public const string ZGrave = "cb_ghost_grave";
        public const string ZTarget = "cb_ghost_target";
        public const string ZHome = "cb_ghost_home";
        public const string ZGear = "cb_ghost_gear";
        public const string ZName = "cb_ghost_name";
        public const string ZSwing = "cb_ghost_swing";
        public const string ZChain = "cb_ghost_chain";
        public const string ZRandom = "cb_ghost_rand";
        public const string ZStance = "cb_ghost_stance";
        /// <summary>How far the keeper ranges before it goes back down into its grave.</summary>
        internal const float Leash = 30f;
        /// <summary>Hard cap on a rising: two minutes, then it sinks again.</summary>
        internal const float Life = 120f;
        /// <summary>Test: treat the local player as a stranger at every grave.</summary>
        internal static bool TestStranger;
        /// <summary>
        /// These counters cap the hit and swing logs at the first five each.
        /// </summary>
        internal static int s_hitLog;
        internal static int s_swingLog;
        /// <summary>What the dead one was wearing when the grave was set up.</summary>
        public const string ZWorn = "cb_grave_worn";

        /// <summary>Whether a character is a risen grave keeper.</summary>
        internal static bool IsGhost(Character c) =>
            c != null && c.m_nview != null && c.m_nview.IsValid() && c.m_nview.GetZDO().GetBool(ZGhost, false);

        /// <summary>Days gear stays sealed to its owner. 0 = forever (the old behaviour).</summary>
        private static float OpenDays => Plugin.GraveOpenDays == null ? 7f : Plugin.GraveOpenDays.Value;
        /// <summary>
        /// Used when the grave's ZDO holds no owner name.
        /// </summary>
        internal static string OwnerName(ZDO z) => z.GetString(ZDOVars.s_ownerName, "a fallen Viking");
        internal static bool Abandoned(ZDO z)
        {
            // With OpenDays at zero or below a grave is never abandoned.
            if (OpenDays <= 0f) return false; // forever is sacred: time does not reach it
            long death = z.GetLong(ZDOVars.s_timeOfDeath);
            // A grave without a recorded time of death never opens to strangers.
            if (death == 0 || ZNet.instance == null) return false;
            // Compared in world-time ticks. Example: 7 days is 7 * 864,000,000,000 =
            // 6,048,000,000,000 ticks.
            return ZNet.instance.GetTime().Ticks - death > (long)(OpenDays * TimeSpan.TicksPerDay);
        }

        /// <summary>
        /// Owner 0 means no owner, so anyone may open it; otherwise the owner, an admin, or anyone
        /// once abandoned.
        /// </summary>
        internal static bool MayOpen(ZDO z, long playerId, bool admin)
            => z.GetLong(ZDOVars.s_owner) == 0 || z.GetLong(ZDOVars.s_owner) == playerId || admin || Abandoned(z);

        internal static bool PeerIsAdmin(long uid)
        {
            // The local peer asks SkyIsland for its own admin state.
            if (uid == ZNet.GetUID()) return SkyIsland.IsAdminHere();
            // Only the server holds the admin list, so elsewhere a remote peer never counts as
            // admin.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return false;
            ZNetPeer peer = ZNet.instance.GetPeer(uid);
            // Admins are matched by the host name of the peer's socket.
            return peer != null && ZNet.instance.ListContainsId(ZNet.instance.m_adminList, peer.m_rpc.GetSocket().GetHostName());
        }

        /// <summary>
        /// Touching the bones of the dead never goes unanswered.  Three touches and the
        /// keeper itself climbs out, gear-accurate, and hunts the grave robber down.
        /// </summary>
        private static readonly Dictionary<ZDOID, (int count, float last)> s_disturbed = new Dictionary<ZDOID, (int count, float last)>();
        /// <summary>
        /// Counts are held in a static dictionary on this client only, per grave.
        /// </summary>
        internal static void Disturb(TombStone grave, ZDO z, Player p)
        {
            ZDOID gid = z.m_uid;
            s_disturbed.TryGetValue(gid, out var record);
            // A default record has last 0, so quiet for more than 90 s restarts the warnings at
            // the first one.
            if (Time.time - record.last > 90f) record.count = 0; // cold grave: the warnings start over
            record.count++;
            record.last = Time.time;
            s_disturbed[gid] = record;
            string who = OwnerName(z);
            // First touch names the dead, the second shakes the ground, the third and later raise
            // the keeper.
            if (record.count == 1)
            {
                p.Message(MessageHud.MessageType.Center, "These are the remains of <color=#cfe8ff>" + who +
                    "</color>.\n<size=20>Let the dead rest.</size>");
            }
            else if (record.count == 2)
            {
                p.Message(MessageHud.MessageType.Center, "The earth beneath your feet grows cold...\n<size=20>Leave " + who + " in peace.</size>");
                if (GameCamera.instance != null) GameCamera.instance.AddShake(grave.transform.position, 10f, 0.6f, false);
            }
            else
            {
                // While a keeper for this grave is loaded, more touches never raise a second one.
                if (GhostOf(gid) != null) // it is already up: renewing its warning is enough
                {
                    p.Message(MessageHud.MessageType.Center, "<color=#8fe3d0>The dead are already watching you.</color>");
                    return;
                }
                p.Message(MessageHud.MessageType.Center, "<color=#8fe3d0>You were warned.</color>");
                if (GameCamera.instance != null) GameCamera.instance.AddShake(grave.transform.position, 15f, 1.5f, false);
                // A failed rising is logged, and the haunt below still starts.
                try { Rise(grave, z, p); }
                catch (Exception e) { Plugin.Log.LogWarning($"graves: the ghost couldn't rise: {e.Message}"); }
                // Only the local player's own client starts the haunt, with the keeper's gear.
                if (p == Player.m_localPlayer) GraveHaunt.Follow(Gear(grave)); // the client wears its own horror
            }
        }

        /// <summary>
        /// A linear scan; it finds only keepers loaded on this client.
        /// </summary>
        internal static Character GhostOf(ZDOID grave)
        {
            foreach (Character c in Character.GetAllCharacters())
                if (IsGhost(c) && c.m_nview.GetZDO().GetZDOID(ZGrave) == grave) return c;
            return null;
        }

        /// <summary>
        /// What the keeper wears: the corpse's own outfit per slot, an empty slot filled
        /// from the best piece found in the grave.
        /// </summary>
        internal static string Gear(TombStone grave)
        {
            ZNetView gv = grave != null ? grave.GetComponent<ZNetView>() : null;
            string worn = gv != null && gv.IsValid() ? gv.GetZDO().GetString(ZWorn) : "";
            string fromChest = GraveGear(grave);
            if (string.IsNullOrEmpty(worn)) return fromChest;
            // Example: worn "A||B|||" and chest "C|D|E|F|G|H" give "A|D|B|F|G|H"; the worn piece
            // wins, an empty slot takes the chest's.
            string[] wornSlots = worn.Split('|'), chestSlots = fromChest.Split('|');
            // Always six slots; extra entries in either string are dropped.
            string[] slots = new string[6];
            for (int i = 0; i < 6; i++)
                slots[i] = i < wornSlots.Length && wornSlots[i] != "" ? wornSlots[i] : (i < chestSlots.Length ? chestSlots[i] : "");
            return string.Join("|", slots);
        }

        /// <summary>What one is wearing right now: chest legs helmet cape right left, prefab names.</summary>
        internal static string Worn(Player p)
        {
            // An empty slot or an item without a drop prefab becomes an empty string.
            string N(ItemDrop.ItemData it) => it != null && it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
            // Reads equip fields by name, so these must match the game's field names.
            Traverse t = Traverse.Create(p);
            // The order chest legs helmet cape right left must match GraveGear and BuildBody's
            // indices 0 to 5.
            return string.Join("|", new[] { N(t.Field("m_chestItem").GetValue<ItemDrop.ItemData>()),
                N(t.Field("m_legItem").GetValue<ItemDrop.ItemData>()), N(t.Field("m_helmetItem").GetValue<ItemDrop.ItemData>()),
                N(t.Field("m_shoulderItem").GetValue<ItemDrop.ItemData>()), N(t.Field("m_rightItem").GetValue<ItemDrop.ItemData>()),
                N(t.Field("m_leftItem").GetValue<ItemDrop.ItemData>()) });
        }

        /// <summary>
        /// What is left of a grave, as the keeper can wear it: chest legs helmet cape right
        /// left, by prefab name.  Armour scores on armor+quality, a weapon on its total
        /// damage, a shield on block power+quality - good enough to read as a Viking, the
        /// right piece in the right hand.
        /// </summary>
        private static string GraveGear(TombStone grave)
        {
            Container box = grave.GetComponent<Container>();
            // Best piece per slot; a tie keeps the piece seen first.
            var best = new Dictionary<string, (string prefab, float score)>();
            void Offer(string slot, ItemDrop.ItemData it, float score)
            {
                // The keeper is dressed by prefab name, so items without a drop prefab can't be
                // worn.
                if (it.m_dropPrefab == null) return;
                if (!best.TryGetValue(slot, out var cur) || score > cur.score) best[slot] = (it.m_dropPrefab.name, score);
            }
            string G(string k) => best.TryGetValue(k, out var v) ? v.prefab : "";
            if (box != null && box.GetInventory() != null) foreach (ItemDrop.ItemData it in box.GetInventory().GetAllItems())
            {
                ItemDrop.ItemData.SharedData d = it.m_shared;
                // Armour scores armor plus quality; shields and weapons pass their own scores
                // instead.
                float score = d.m_armor + it.m_quality;
                switch (d.m_itemType)
                {
                    case ItemDrop.ItemData.ItemType.Chest: Offer("chest", it, score); break;
                    case ItemDrop.ItemData.ItemType.Legs: Offer("legs", it, score); break;
                    case ItemDrop.ItemData.ItemType.Helmet: Offer("helmet", it, score); break;
                    case ItemDrop.ItemData.ItemType.Shoulder: Offer("cape", it, score); break;
                    case ItemDrop.ItemData.ItemType.Shield: Offer("left", it, d.m_blockPower + it.m_quality); break;
                    case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                    // Every weapon type, including left-handed two-handers, goes into the right
                    // slot.
                    case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                        Offer("right", it, it.GetDamage().GetTotalDamage()); break;
                }
            }
            return string.Join("|", new[] { G("chest"), G("legs"), G("helmet"), G("cape"), G("right"), G("left") });
        }

        /// <summary>
        /// The ghost climbs out of the pile: the real Ghost prefab, facing the intruder,
        /// marked as the grave's keeper, wearing the dead one's prefab gear, dropping no loot.
        /// </summary>
        private static void Rise(TombStone grave, ZDO z, Player p)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("Ghost");
            if (prefab == null) { Plugin.Log.LogWarning("graves: no Ghost prefab"); return; }
            Vector3 pos = grave.transform.position;
            // Up to 1 m off the grave on each axis and 0.2 m up.
            Vector3 at = pos + new Vector3(UnityEngine.Random.Range(-1f, 1f), 0.2f, UnityEngine.Random.Range(-1f, 1f));
            Vector3 toTarget = p.transform.position - at;
            toTarget.y = 0f;
            Aspects.SuppressNext = true; // no aspect for the dead
            // Facing the intruder; identity when the intruder stands almost on the spot, where the
            // direction is near zero.
            GameObject go = Object.Instantiate(prefab, at, toTarget.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toTarget) : Quaternion.identity);
            var c = go.GetComponent<Character>();
            if (c == null) return;
            // The keys are written in the same frame as the spawn, inside GraveGhost's 3 s window
            // for finding the mark.
            ZDO ghost = c.m_nview.GetZDO();
            ghost.Set(ZGhost, true);
            ghost.Set(ZGrave, z.m_uid);
            ghost.Set(ZTarget, p.GetZDOID());
            ghost.Set(ZHome, pos);
            ghost.Set(ZGear, Gear(grave));
            ghost.Set(ZName, OwnerName(z));
            // Read back from the ZDO; index 4 is the right hand.
            string[] worn = ghost.GetString(ZGear).Split('|');
            GameObject weaponPrefab = worn.Length > 4 && worn[4] != "" ? ObjectDB.instance.GetItemPrefab(worn[4]) : null;
            // PlayerUnarmed is the fallback, so a keeper with no weapon still gets swing data.
            if (weaponPrefab == null) weaponPrefab = ObjectDB.instance.GetItemPrefab("PlayerUnarmed");
            ItemDrop.ItemData.SharedData weapon = weaponPrefab != null ? weaponPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            // Stored on the ZDO so every client's GraveGhost triggers the same swing and stance.
            if (weapon != null && weapon.m_attack != null)
            {   // the swing script's own verbs, from the weapon's blueprint
                ghost.Set(ZSwing, weapon.m_attack.m_attackAnimation ?? "");
                ghost.Set(ZChain, weapon.m_attack.m_attackChainLevels);
                ghost.Set(ZRandom, weapon.m_attack.m_attackRandomAnimations);
                ghost.Set(ZStance, (int)weapon.m_animationState);
            }
            CharacterDrop cd = go.GetComponent<CharacterDrop>();
            // Disabled so the keeper drops no loot.
            if (cd != null) cd.enabled = false;
            Plugin.Log.LogInfo($"graves: the ghost of {OwnerName(z)} rises against {p.GetPlayerName()} (gear: {ghost.GetString(ZGear)})");
        }
    }

    /// <summary>
    /// Every Ghost gets the keeper's brain; it removes itself again when the ZDO never
    /// marks the instance as a keeper.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Awake")]
    public static class GraveGhostAttach
    {
        [HarmonyPostfix]
        private static void Postfix(Character __instance)
        {
            // Every Ghost gets the component, including ordinary ones; those remove it after 3 s.
            if (Utils.GetPrefabName(__instance.gameObject) != "Ghost") return;
            if (__instance.GetComponent<GraveGhost>() == null) __instance.gameObject.AddComponent<GraveGhost>();
        }
    }

    /// <summary>It chose the intruders - so the intruders are what it strikes.</summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class GraveGhostDamage
    {
        [HarmonyPrefix]
        private static bool Prefix(Character __instance, HitData hit)
        {
            // Keepers take no damage at all.
            if (GraveGuard.IsGhost(__instance)) return false; // the dead don't bleed
            Character attacker = hit != null ? hit.GetAttacker() : null;
            if (attacker != null && GraveGuard.IsGhost(attacker))
            {
                // A keeper's hit on a player is replaced by a blunt hit of 15% of max health, e.g.
                // 15 for 100; non-players take the normal hit.
                if (__instance is Player victim)
                {   // only the victim's owner deals it: a fixed share of max health, carried by a fresh hit
                    // Only the victim's owner applies it, so the hit lands once; every client
                    // still skips the original.
                    if (victim.m_nview != null && victim.m_nview.IsValid() && victim.m_nview.IsOwner())
                    {
                        // Only point, direction and attacker carry over, so the original damage
                        // types do not.
                        HitData blow = new HitData { m_point = hit.m_point, m_dir = hit.m_dir, m_attacker = hit.m_attacker };
                        blow.m_damage.m_blunt = victim.GetMaxHealth() * 0.15f;
                        victim.ApplyDamage(blow, true, true);
                        if (GraveGuard.s_hitLog++ < 5)
                            Plugin.Log.LogInfo($"graves: the ghost strikes {victim.GetPlayerName()} for {blow.m_damage.m_blunt:0} ({victim.GetHealth():0} left)");
                    }
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>It chose the intruders: it sees and hears its target, whatever its senses say.</summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    public static class GraveGhostTarget
    {
        /// <summary>
        /// Filled by GraveGhost.Update and cleared in its OnDestroy.
        /// </summary>
        internal static readonly Dictionary<MonsterAI, Character> s_forced = new Dictionary<MonsterAI, Character>();
        private static readonly AccessTools.FieldRef<MonsterAI, Character> s_target =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");

        [HarmonyPostfix]
        private static void Postfix(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
        {
            if (!s_forced.TryGetValue(__instance, out Character target)) return;
            // Applied after the AI's own target update, so it replaces the target it picked.
            s_target(__instance) = target;
            canHearTarget = target != null;
            canSeeTarget = target != null;
        }
    }

    /// <summary>The grave keeper's brain and body.</summary>
    public class GraveGhost : MonoBehaviour
    {
        private Character m_character;
        private MonsterAI m_ai;
        private bool m_ready;
        private float m_born, m_nextCheck, m_nextGhostly, m_giveUp;
        // the keeper wears the dead one: a whole figure under the Ghost's own rig, whose meshes are hidden
        private GameObject m_body;
        private Animator m_anim;
        private Vector3 m_lastPos;
        private bool m_wasAttacking;
        private float m_fwd, m_side;
        /// <summary>
        /// One ghostly material per source material, shared by all keepers.
        /// </summary>
        private static readonly Dictionary<Material, Material> s_ghostly = new Dictionary<Material, Material>();
        /// <summary>
        /// Parameter hashes for the Player animator that drives the dressed body.
        /// </summary>
        private static readonly int s_forward = Animator.StringToHash("forward_speed");
        private static readonly int s_onGround = Animator.StringToHash("onGround");
        private static readonly int s_inWater = Animator.StringToHash("inWater");
        private static readonly int s_sideway = Animator.StringToHash("sideway_speed");
        private static readonly int s_statef = Animator.StringToHash("statef");
        private static readonly int s_statei = Animator.StringToHash("statei");
        // the swing, off the dead one's own blueprint
        private float m_lastSwing;
        private int m_combo;
        private static GameObject s_dummyHolder;
        /// <summary>
        /// One shared view on an inactive holder, used by every body's VisEquipment.
        /// </summary>
        private static ZNetView s_dummy;

        private void Awake()
        {
            m_character = GetComponent<Character>();
            m_ai = GetComponent<MonsterAI>();
            // The mark is written when the keeper is raised; a Ghost without it after 3 s is not a
            // keeper.
            m_giveUp = Time.time + 3f; // no keeper mark by then: it wasn't one
        }

        private void OnDestroy()
        {
            // Drops the forced target so no destroyed AI stays in the shared map.
            if (m_ai != null) GraveGhostTarget.s_forced.Remove(m_ai);
        }

        private void Update()
        {
            if (m_character == null || m_character.m_nview == null || !m_character.m_nview.IsValid()) return;
            if (!m_ready)
            {
                // Until the mark arrives through the ZDO, nothing is dressed or checked.
                if (!m_character.m_nview.GetZDO().GetBool(GraveGuard.ZGhost))
                {
                    // Removes only this component; the ordinary Ghost stays.
                    if (Time.time > m_giveUp) Destroy(this);
                    return;
                }
                // Dressed once, when the mark is first seen.
                m_ready = true;
                m_born = Time.time;
                try { Dress(); }
                catch (Exception e) { Plugin.Log.LogWarning($"graves: ghost body: {e.Message}"); }
            }
            // the body leans as it glides: its animator's own locomotion blend, fed by our drift
            if (m_anim != null)
            {
                // Velocity from the position change; the floor guards against a zero frame time.
                Vector3 delta = (transform.position - m_lastPos) / Mathf.Max(0.001f, Time.deltaTime);
                delta.y = 0f;
                m_lastPos = transform.position;
                // Smoothed by 8 * deltaTime, about 0.13 per frame at 60 fps.
                m_fwd = Mathf.Lerp(m_fwd, Vector3.Dot(delta, transform.forward), 8f * Time.deltaTime);
                m_side = Mathf.Lerp(m_side, Vector3.Dot(delta, transform.right), 8f * Time.deltaTime);
                m_anim.SetBool(s_onGround, true);
                // the dead one's own weapon stance
                int stance = m_character.m_nview.GetZDO().GetInt(GraveGuard.ZStance, 0);
                // The stance is fed as both float and int parameters.
                m_anim.SetFloat(s_statef, stance);
                m_anim.SetInteger(s_statei, stance);
                m_anim.SetBool(s_inWater, false);
                m_anim.SetFloat(s_forward, m_fwd);
                m_anim.SetFloat(s_sideway, m_side);
                // Reapplied every frame to keep the body 0.2 m down.
                if (m_body != null) m_body.transform.localPosition = new Vector3(0f, -0.2f, 0f);
                // its own blows, off its weapon's blueprint
                bool attacking = m_character.InAttack();
                // Only the rising edge of an attack triggers a swing, once per attack.
                if (attacking && !m_wasAttacking)
                {
                    ZDO sz = m_character.m_nview.GetZDO();
                    string name = sz.GetString(GraveGuard.ZSwing, "");
                    int chain = sz.GetInt(GraveGuard.ZChain, 0), rand = sz.GetInt(GraveGuard.ZRandom, 0);
                    // Example with chain 3: base0, base1, base2, base0; a pause of more than 2.5 s
                    // starts at base0 again.
                    if (chain > 1)
                    {   // a combo steps through the chain levels, starting over after a pause
                        if (Time.time - m_lastSwing > 2.5f) m_combo = 0;
                        name += m_combo;
                        m_combo = (m_combo + 1) % chain;
                    }
                    else if (rand >= 2) name += UnityEngine.Random.Range(0, rand);
                    m_lastSwing = Time.time;
                    if (name != "") m_anim.SetTrigger(name);
                    if (GraveGuard.s_swingLog++ < 5) Plugin.Log.LogInfo($"graves: the ghost swings ('{name}')");
                }
                m_wasAttacking = attacking;
            }
            // Re-run once a second because attack effects add new meshes.
            if (m_body != null && Time.time > m_nextGhostly)
            {
                m_nextGhostly = Time.time + 1f;
                Ghostly(m_body); // attacks carry mesh-only vfx (swings, splats) that respawn between seconds
            }
            // Only the owner runs the intruder checks, every 0.4 s.
            if (!m_character.m_nview.IsOwner() || Time.time < m_nextCheck) return;
            m_nextCheck = Time.time + 0.4f;

            // find the intruder: gone, fallen, fled past the leash or out of time - sink back
            ZDO z = m_character.m_nview.GetZDO();
            Character who = null;
            ZDOID targetId = z.GetZDOID(GraveGuard.ZTarget);
            // The target is found only among players loaded on this client.
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetZDOID() == targetId) { who = p; break; }
            // A missing home falls back to the keeper's own position.
            Vector3 home = z.GetVec3(GraveGuard.ZHome, transform.position);
            if (who == null || who.IsDead() || Vector3.Distance(who.transform.position, home) > GraveGuard.Leash
                || Time.time - m_born > GraveGuard.Life)
            {
                // the ghost leaves no corpse of its own
                Plugin.Log.LogInfo($"graves: the ghost sinks back into its grave ({(who == null ? "the intruder is gone" : who.IsDead() ? "the intruder fell" : Time.time - m_born > GraveGuard.Life ? "its time is up" : "the intruder ran")})");
                // A network destroy, so the keeper disappears on every client.
                ZNetScene.instance.Destroy(gameObject);
                return;
            }
            // Forced again on every check, so the AI keeps chasing the intruder.
            if (m_ai != null) GraveGhostTarget.s_forced[m_ai] = who;
            // The alert is raised by reflection on every check; a failure is ignored.
            try { AccessTools.Method(typeof(MonsterAI), "SetAlerted").Invoke(m_ai, new object[] { true }); }
            catch { }
        }

        /// <summary>Hides the Ghost's own meshes and puts the dead one's figure in their place.</summary>
        private void Dress()
        {
            // Only mesh renderers are hidden; the Ghost's particle renderers stay.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                if (r is SkinnedMeshRenderer || r is MeshRenderer) r.enabled = false;
            GameObject body = BuildBody(transform, m_character.m_nview.GetZDO().GetString(GraveGuard.ZGear, ""));
            if (body == null) return;
            m_body = body;
            m_anim = body.GetComponentInChildren<Animator>(true);
            if (m_anim != null)
            {
                m_anim.enabled = true;
                m_anim.applyRootMotion = false;
                m_anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
            string dead = m_character.m_nview.GetZDO().GetString(GraveGuard.ZName, "");
            // Shown as "Ghost of" and the owner's name; without a name the Ghost keeps its own.
            if (!string.IsNullOrEmpty(dead)) m_character.m_name = "Ghost of " + dead;
            m_lastPos = transform.position;
        }

        /// <summary>
        /// A Player figure stripped down to its costume, dressed in the given gear
        /// (chest legs helmet cape right left) and made ghostly.
        /// </summary>
        internal static GameObject BuildBody(Transform parent, string gear)
        {
            GameObject player = ZNetScene.instance.GetPrefab("Player");
            if (player == null) return null;
            // built inactive so nothing wakes up, stripped down to the costume, given a
            // view nobody watches, and only THEN switched on
            if (s_dummy == null)
            {
                s_dummyHolder = new GameObject("cb_ghost_dummy");
                s_dummyHolder.SetActive(false);
                Object.DontDestroyOnLoad(s_dummyHolder);
                s_dummy = s_dummyHolder.AddComponent<ZNetView>();
            }
            // The prefab is switched off during Instantiate so the copy starts inactive and none
            // of its components wake; finally restores it even if Instantiate throws.
            bool was = player.activeSelf;
            player.SetActive(false);
            GameObject body;
            try { body = Object.Instantiate(player, parent); }
            finally { player.SetActive(was); }
            body.name = "cb_ghost_body";
            body.transform.localPosition = new Vector3(0f, -0.2f, 0f);
            body.transform.localRotation = Quaternion.identity;
            VisEquipment vis = body.GetComponent<VisEquipment>();
            // Kept: transforms, VisEquipment, animators, renderers, LOD groups, mesh filters and
            // cloth.
            for (int pass = 0; pass < 3; pass++) // a component may be required by another one
                foreach (Component c in body.GetComponentsInChildren<Component>(true))
                    if (c != null && !(c is Transform) && c != vis && !(c is Animator) && !(c is Renderer)
                        && !(c is LODGroup) && !(c is MeshFilter) && !(c is Cloth))
                        try { Object.DestroyImmediate(c); } catch { /* a dependency: the next pass */ }
            // Without VisEquipment the gear can't be shown, so no body is built.
            if (vis == null) { Object.Destroy(body); return null; }
            vis.m_nViewOverride = s_dummy; // its own would look up the null player's id
            vis.m_playerComponent = null;
            string[] g = (gear ?? "").Split('|');
            // Empty or missing slots pass 0; prefab names go in as their stable hash.
            int H(int i) => i >= g.Length || string.IsNullOrEmpty(g[i]) ? 0 : g[i].GetStableHashCode();
            // Switched on only after stripping, so only the kept components wake.
            body.SetActive(true);
            vis.SetChestItem(H(0));
            vis.SetLegItem(H(1));
            vis.SetHelmetItem(H(2));
            vis.SetShoulderItem(H(3), 0, 1);
            vis.SetRightItem(H(4), 1);
            vis.SetLeftItem(H(5), 0, 1);
            Animator anim = body.GetComponentInChildren<Animator>(true);
            if (anim != null)
            {   // reins off: the ghost owns the pose
                anim.SetBool("wakeup", false); // a ready ghost, not the raising kneel
                anim.SetBool("onGround", true);
                anim.applyRootMotion = false;
                anim.cullingMode = AnimatorCullingMode.AlwaysAnimate; // the fight outlives the camera's view cone
            }
            Ghostly(body);
            return body;
        }

        /// <summary>
        /// Every mesh of the dead one, tinted a translucent ghostly teal with its own
        /// texture kept; particle meshes are left alone.
        /// </summary>
        internal static void Ghostly(GameObject body)
        {
            foreach (Renderer r in body.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                Material[] ms = r.sharedMaterials;
                bool any = false;
                for (int i = 0; i < ms.Length; i++)
                {
                    Material m = ms[i];
                    // Already ghostly materials are skipped, so the once-a-second re-run doesn't
                    // stack.
                    if (m == null || m.name.StartsWith("cb_ghostly")) continue;
                    // A cached material that was destroyed is built again.
                    if (!s_ghostly.TryGetValue(m, out Material ghostly) || ghostly == null)
                    {   // one ghostly material per source material, cached
                        // Sprites/Default with a teal colour at alpha 0.42, tinting the source
                        // texture.
                        ghostly = new Material(Shader.Find("Sprites/Default")) { name = "cb_ghostly_" + m.name,
                            color = new Color(0.55f, 0.95f, 0.85f, 0.42f) };
                        if (m.HasProperty("_MainTex") && m.mainTexture != null) ghostly.mainTexture = m.mainTexture;
                        s_ghostly[m] = ghostly;
                    }
                    ms[i] = ghostly;
                    any = true;
                }
                // Reassigned because sharedMaterials hands back an array, not the live list.
                if (any) r.sharedMaterials = ms;
                r.shadowCastingMode = ShadowCastingMode.Off;
            }
        }
    }

    /// <summary>The grave remembers what the dead one was wearing when they fell.</summary>
    [HarmonyPatch(typeof(TombStone), "Setup")]
    public static class GraveRememberGear
    {
        [HarmonyPostfix]
        private static void Postfix(TombStone __instance)
        {
            // Uses the local player, so it records the gear only on the client that sets the grave
            // up.
            Player owner = Player.m_localPlayer; // the owner's client sets its own grave up
            ZNetView nv = __instance.GetComponent<ZNetView>();
            if (owner == null || nv == null || !nv.IsValid()) return;
            try
            {
                string worn = GraveGuard.Worn(owner);
                // All-empty gear is not stored, so Gear then takes every slot from the grave's
                // contents.
                if (worn.Replace("|", "") != "") nv.GetZDO().Set(GraveGuard.ZWorn, worn);
                Plugin.Log.LogInfo($"graves: {owner.GetPlayerName()} fell wearing {(worn.Replace("|","") != "" ? worn : "nothing")}");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"graves: remembering gear: {e.Message}"); }
        }
    }

    /// <summary>The bones of the dead are read, never taken by strangers.</summary>
    [HarmonyPatch(typeof(TombStone), "Interact")]
    public static class GraveLockInteract
    {
        [HarmonyPrefix]
        private static bool Prefix(TombStone __instance, Humanoid character, bool hold, ref bool __result)
        {
            // Hold interactions fall through to the game.
            if (hold) return true;
            ZNetView nv = __instance.GetComponent<ZNetView>();
            Player p = character as Player;
            // Anything but a player on a valid grave gets the game's own Interact.
            if (nv == null || !nv.IsValid() || p == null) return true;
            ZDO z = nv.GetZDO();
            // TestStranger sends even the owner down the stranger path.
            if (!GraveGuard.TestStranger && GraveGuard.MayOpen(z, p.GetPlayerID(), SkyIsland.IsAdminHere())) return true;
            GraveGuard.Disturb(__instance, z, p);
            __result = true; // handled, so the gear is never unlocked
            return false;    // and the stone's own Interact never runs
        }
    }

    /// <summary>It says so before you reach for it.</summary>
    [HarmonyPatch(typeof(TombStone), "GetHoverText")]
    public static class GraveLockHover
    {
        [HarmonyPostfix]
        private static void Postfix(TombStone __instance, ref string __result)
        {
            ZNetView nv = __instance.GetComponent<ZNetView>();
            Player p = Player.m_localPlayer;
            if (nv == null || !nv.IsValid() || p == null) return;
            ZDO z = nv.GetZDO();
            if (!GraveGuard.TestStranger && GraveGuard.MayOpen(z, p.GetPlayerID(), SkyIsland.IsAdminHere())) return;
            // Added only for those who may not open it.
            __result += "\n<color=#8fe3d0>Sealed: only " + GraveGuard.OwnerName(z) + " may open it</color>";
        }
    }

    /// <summary>Every other way into a grave: opening and taking all, checked where the grave is owned.</summary>
    [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
    public static class GraveLockOpen
    {
        /// <summary>
        /// Same check for opening and taking all; the response names are the RPCs the requester's
        /// client answers to.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(Container __instance, long uid, long playerID) =>
            GraveLockCheck.Allow(__instance, uid, playerID, "OpenRespons");
    }

    [HarmonyPatch(typeof(Container), "RPC_RequestTakeAll")]
    public static class GraveLockTakeAll
    {
        [HarmonyPrefix]
        private static bool Prefix(Container __instance, long uid, long playerID) =>
            GraveLockCheck.Allow(__instance, uid, playerID, "TakeAllRespons");
    }

    public static class GraveLockCheck
    {
        internal static bool Allow(Container box, long uid, long playerID, string response)
        {
            if (box.GetComponent<TombStone>() == null) return true; // only graves are guarded
            ZNetView nv = box.GetComponent<ZNetView>();
            // Decided only on the grave's owning instance; elsewhere the game's own handler runs.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return true;
            // The player id is checked against the grave's owner, admin rights by the requesting
            // peer's uid.
            if (GraveGuard.MayOpen(nv.GetZDO(), playerID, GraveGuard.PeerIsAdmin(uid))) return true;
            nv.InvokeRPC(uid, response, false); // the requester's client learns it could not open
            return false;
        }
    }
}
