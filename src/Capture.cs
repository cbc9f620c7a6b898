/*
 * Harmony patches that change how raids are chosen, record and announce boss summons, and
 * implement soul cores. A thrown core's projectile hit is intercepted: an empty core rolls a
 * chance to capture the creature it hits, and a bound core releases its creature or recalls it.
 * The creature's prefab, level, health, aspect, genes and companion progress travel between
 * creature and core as strings in the item's customData. The tooltip patch reads the same keys
 * back. Fx spawns cosmetic effect prefabs with their damage areas stripped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
    /// <summary>Raids are picked from each player's own possible events while boss progress is on.</summary>
    [HarmonyPatch(typeof(RandEventSystem), "HaveGlobalKeys",
        new[] { typeof(RandomEvent), typeof(List<RandEventSystem.PlayerEventData>) })]
    public static class BossProgressRaidPick
    {
        // Only takes over while BossProgress.On. Returning true lets the game's own global-key
        // check run; returning false skips it and uses __result instead.
        [HarmonyPrefix]
        private static bool Prefix(RandomEvent ev, List<RandEventSystem.PlayerEventData> players, ref bool __result)
        {
            if (!BossProgress.On)
            {
                return true;
            }
            // The event qualifies if at least one player lists its name in possibleEvents. Players
            // with a null list never count, and an empty players list gives false.
            __result = players.Any(p => p.possibleEvents != null && p.possibleEvents.Contains(ev.m_name));
            return false;
        }
    }

    /// <summary>Remembers who asked the offering bowl for its boss.</summary>
    [HarmonyPatch(typeof(OfferingBowl), "RPC_SpawnBoss")]
    public static class BossProgressSummonWho
    {
        /// <summary>
        /// Written by the RPC_SpawnBoss prefix and read by the SpawnBoss postfix, so it always
        /// holds the sender of the most recent spawn RPC until the next one arrives.
        /// </summary>
        internal static long s_sender;

        [HarmonyPrefix]
        private static void Prefix(long senderId)
        {
            s_sender = senderId;
        }
    }

    /// <summary>Announces who summoned which boss, and where.</summary>
    [HarmonyPatch(typeof(OfferingBowl), "SpawnBoss")]
    public static class BossProgressSummon
    {
        [HarmonyPostfix]
        private static void Postfix(OfferingBowl __instance, Vector3 spawnPoint)
        {
            // The boss has already spawned by this point, so any error while building the
            // announcement is only logged as a warning.
            try
            {
                long sender = BossProgressSummonWho.s_sender;
                string who;
                // The local player's own name is used only when the sender is this machine's UID
                // and a local player exists. Otherwise the name comes from the peer list, or
                // "Someone" if no peer matches.
                if (sender != ZNet.GetUID() || Player.m_localPlayer == null)
                {
                    who = ZNet.instance.GetPeer(sender)?.m_playerName ?? "Someone";
                }
                else
                {
                    who = Player.m_localPlayer.GetPlayerName();
                }
                // The boss name is the localized m_name of the bowl's boss prefab's Character, or
                // "a boss" when there is no prefab or no Character.
                Character boss = __instance.m_bossPrefab != null ? __instance.m_bossPrefab.GetComponent<Character>() : null;
                string bossName = boss != null ? Localization.instance.Localize(boss.m_name) : "a boss";
                BossProgress.Announce(who, bossName, spawnPoint);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("boss summon: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Each time Game.Start finishes, this registers boss progress and then hooks the boss gate, in
    /// that order.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    public static class BossProgressRegister
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            BossProgress.Register();
            EpicLootCompat.HookBossGate();
        }
    }

    /// <summary>
    /// Soul cores. A captured creature is stored as one item with its level and
    /// health in customData, and comes back out when the core is thrown at the ground.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    public static class Capture
    {
        /// <summary>
        /// Keys under which a bound core's customData stores the creature. Every value is a string,
        /// and fractional numbers are written with the invariant culture.
        /// </summary>
        public const string KPrefab = "cb.prefab";
        public const string KLevel = "cb.level";
        public const string KHealth = "cb.hp";
        public const string KName = "cb.name";
        public const string KTamedName = "cb.tamedname";
        public const string KAspect = "cb.aspect";
        public const string KShiny = "cb.shiny";
        // Which soul core holds this creature: CB_SoulCore / CB_SoulCoreGreen / CB_SoulCoreIron / CB_SoulCoreSilver.
        public const string KCore = "cb.core";
        /// <summary>Set while the companion is out; holds the id of its core.</summary>
        public const string KOut = "cb.out";
        public const string KLinkFind = "cb.linkfind";

        /// <summary>
        /// ZDO key on a released creature that holds the prefab name of the core it came from.
        /// Release writes it and BuildData reads it back when no core is given.
        /// </summary>
        public static readonly int ZCore = StringExtensionMethods.GetStableHashCode("cb_core");

        /// <summary>
        /// A missing or unparsable value leaves hp at 0, so such a core reads as 0 health. Stored
        /// values are clamped, so "1.4" reads as 1.
        /// </summary>
        public static float CurrentHealth(ItemDrop.ItemData item)
        {
            float hp;
            float.TryParse(item.m_customData.GetValueSafe(KHealth),
                NumberStyles.Float, CultureInfo.InvariantCulture, out hp);
            return Mathf.Clamp01(hp);
        }

        /// <summary>
        /// Writing with the invariant culture keeps "0.5" from becoming "0,5", which CurrentHealth
        /// could not parse back. For example, -0.2 is stored as "0".
        /// </summary>
        public static void SetHealth(ItemDrop.ItemData item, float hp)
        {
            item.m_customData[KHealth] = Mathf.Clamp01(hp).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Handles only projectiles that carry SoulCoreProjectileMarker, along three paths: a bound
        /// core (knocked out, recall, or release), an empty core hitting a creature (capture roll),
        /// and every other case. In the other cases it returns true so the game's OnHit runs.
        /// Returning false skips OnHit entirely.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water)
        {
            if (__instance.GetComponent<SoulCoreProjectileMarker>() == null)
            {
                return true;
            }
            // m_didHit is set by Finish, so a second hit from the same core is swallowed instead
            // of being handled twice.
            if (__instance.m_didHit)
            {
                return false;
            }
            ZNetView nv = __instance.m_nview;
            // Only the owner of the projectile's network object decides the outcome. Other peers
            // let the normal hit run.
            if (nv == null || !nv.IsValid() || !nv.IsOwner())
            {
                return true;
            }
            Player owner = __instance.m_owner as Player;
            ItemDrop.ItemData item = __instance.m_weapon;
            if (owner == null || item == null)
            {
                return true;
            }

            // target is null for a missing collider or a hit object without a Character. A core
            // that hits its own thrower falls through to the normal hit.
            GameObject hitObject = collider ? Projectile.FindHitObject(collider) : null;
            Character target = hitObject ? hitObject.GetComponent<Character>() : null;
            if (target != null && target == owner)
            {
                return true;
            }

            // A core whose data names a prefab already holds a creature.
            if (item.m_customData.ContainsKey(KPrefab))
            {
                // A knocked-out creature stays inside: the core comes back with its data unchanged
                // and nothing is released.
                if (Knockout.IsKnockedOut(item))
                {
                    GiveItem(owner, "CB_SoulSelnoVia", item.m_customData, hitPoint);
                    Finish(__instance, hitPoint);
                    return false;
                }
                // If KOut is present, the companion is already out, so this throw acts as a recall
                // instead of a release.
                if (item.m_customData.TryGetValue(KOut, out string outId))
                {
                    // Counts only when the hit creature is a companion whose ZDO core id equals
                    // the id this core stored in KOut at release.
                    bool yours = target != null && Progression.IsCompanion(target)
                        && target.m_nview.GetZDO().GetString(Companions.ZCoreId, "") == outId;
                    Finish(__instance, hitPoint);
                    // Consume the core item and put it back in the inventory as a fresh copy.
                    GiveItem(owner, "CB_SoulSelnoVia", item.m_customData, hitPoint);
                    // Only its own companion answers it. A missed throw, or one aimed at someone else, does nothing.
                    if (yours)
                    {
                        Knockout.SendToCore(target, false, "returned to its core.");
                    }
                    else
                    {
                        owner.Message(MessageHud.MessageType.Center,
                            $"Missed. Hit {Knockout.CoreDisplayName(item)} with its core, or press {Plugin.RecallKey.Value}.");
                    }
                    return false;
                }
                // Release returns the new core id on success. On failure it returns null, and the
                // core comes back without KOut, as if nothing had left it.
                string released = Release(item, hitPoint, owner);
                // A new dictionary, so adding KOut does not touch the thrown item's own
                // customData.
                Dictionary<string, string> boundData = new Dictionary<string, string>(item.m_customData);
                if (released != null)
                {
                    boundData[KOut] = released;
                }
                GiveItem(owner, "CB_SoulSelnoVia", boundData, hitPoint);
                Finish(__instance, hitPoint);
                return false;
            }

            // An empty core that hits terrain or a non-creature keeps normal projectile behaviour.
            if (target == null)
            {
                return true;   // hit terrain: leave the projectile alone
            }
            // A core that matches no tier is treated as the base CB_SoulCore tier.
            CoreTier tier = CoreTiers.Of(item)
                            ?? CoreTiers.ByPrefab("CB_SoulCore");
            // A creature that is already inside a core, or still inside a capture window, gets the
            // core back unchanged under its own tier prefab.
            if (Busy(target))
            {
                // Already mid-capture: hand the core back.
                Finish(__instance, hitPoint);
                GiveItem(owner, tier.Prefab, new Dictionary<string, string>(item.m_customData), hitPoint);
                owner.Message(MessageHud.MessageType.Center, "It's already caught in a core.");
                return false;
            }
            // On refusal the player sees the reason, and returning true lets the normal OnHit run.
            string banned = CannotCapture(target, owner, tier);
            if (banned != null)
            {
                owner.Message(MessageHud.MessageType.Center, banned);
                return true;
            }
            Character victim = target;
            // Capture succeeds when the roll is at most the chance. A chance of 1 therefore always
            // succeeds.
            float chance = CaptureChance(victim, owner, tier);
            float roll = Rng.Value;
            Plugin.Log.LogInfo($"capture roll {victim.name} with {tier.Name}: hp={victim.GetHealthPercentage():0.00} lvl={victim.GetLevel()} tier={CoreTiers.CreatureTier(victim)} chance={chance:0.00} roll={roll:0.00}");
            // For example, a throw at Time.time 100 marks the creature busy until 120. The Then
            // callbacks below remove the entry as soon as the effect ends.
            MarkBusy(victim, 20f);   // no second core may catch it while this one plays out
            // The break-free effect runs as a coroutine. The busy mark is cleared when that
            // coroutine completes or is disposed.
            if (roll > chance)
            {
                Finish(__instance, hitPoint);
                Plugin.Instance.StartCoroutine(Then(CaptureFx.BreakFree(victim, owner, hitPoint, chance, tier.Prefab),
                    () => s_busy.Remove(victim)));
                return false;
            }

            // The snapshot is tagged with this throw's core tier. KAspect holds the aspect's
            // integer value as a string, hence the int.Parse calls below.
            Dictionary<string, string> data = BuildData(victim, tier.Prefab);
            bool shiny = data[KShiny] == "1";
            // Read before the absorb effect starts, because the callback that uses it runs only
            // when the effect finishes.
            bool wasMine = Progression.IsMine(victim);
            Finish(__instance, hitPoint);
            string msg = "Captured " + Aspects.Label((Aspect)int.Parse(data[KAspect]), shiny)
                         + " " + Localize(data[KName]) + "!";
            Plugin.Log.LogInfo($"captured {data[KPrefab]} lvl {data[KLevel]} aspect {(Aspect)int.Parse(data[KAspect])} shiny {shiny}");
            // The bound core enters the inventory only inside Absorb's callback, after the effect
            // plays. Clearing busy is wrapped around the whole coroutine.
            Plugin.Instance.StartCoroutine(Then(CaptureFx.Absorb(victim, owner, hitPoint, shiny,
                (Aspect)int.Parse(data[KAspect]), tier.Level, () =>
                {
                    if (wasMine)
                    {
                        Lifecycle.ClearSnapshot(owner);
                    }
                    GiveItem(owner, "CB_SoulSelnoVia", data, hitPoint);
                }, msg),
                () => s_busy.Remove(victim)));
            return false;
        }

        /// <summary>
        /// Returns the stored core prefab when it names a known tier, otherwise the base
        /// CB_SoulCore.
        /// </summary>
        public static string CoreOf(Dictionary<string, string> data)
        {
            string p = data.GetValueSafe(KCore);
            return CoreTiers.ByPrefab(p) != null ? p : "CB_SoulCore";
        }

        /// <summary>
        /// With no core prefab given, the creature's ZDO core name is used, which Release set when
        /// it came out of a core. An unknown name falls back to CB_SoulCore. Genes.WriteToCore then
        /// adds its own keys to the same dictionary.
        /// </summary>
        public static Dictionary<string, string> BuildData(Character target, string corePrefab = null)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            bool isComp = Progression.IsCompanion(target);
            if (corePrefab == null)
            {
                corePrefab = target.m_nview.GetZDO().GetString(Capture.ZCore, "");
                if (CoreTiers.ByPrefab(corePrefab) == null) corePrefab = "CB_SoulCore";
            }
            var d = new Dictionary<string, string>
            {
                [KCore] = corePrefab,
                [KPrefab] = ThunderStag.BoundForm(Utils.GetPrefabName(target.gameObject)),
                [KLevel] = target.GetLevel().ToString(),
                [KHealth] = target.GetHealthPercentage().ToString(inv),
                [KName] = target.m_name,
                [KTamedName] = target.m_nview.GetZDO().GetString(ZDOVars.s_tamedName, ""),
                [KAspect] = ((int)Aspects.Get(target, out bool shiny)).ToString(),
                [KShiny] = shiny ? "1" : "0",
                // Companions keep their own life story through the core. A captured
                // wild creature starts fresh: level 1, no xp, friendship 5.
                ["cb.clvl"] = (isComp ? Progression.Level(target) : 1).ToString(),
                ["cb.xp"] = (isComp ? Progression.Xp(target) : 0f).ToString(inv),
                ["cb.friend"] = (isComp ? Progression.Friend(target) : 5f).ToString(inv),
            };
            Genes.WriteToCore(target, d);
            return d;
        }

        /// <summary>
        /// Returns a refusal message, or null when capture is allowed. Checks run in order and the
        /// first match wins.
        /// </summary>
        internal static string CannotCapture(Character c, Player owner, CoreTier tier)
        {
            if (c.IsPlayer()) return "You cannot bind a Viking.";
            if (c.IsDead()) return "It is already dead.";
            if (c.IsBoss() && !Plugin.AllowBosses.Value)
            {
                return Localize(c.m_name) + " is too powerful to bind.";
            }
            if (!(c.GetBaseAI() is MonsterAI) && !(c.GetBaseAI() is AnimalAI))
            {
                return "That cannot be bound.";
            }
            if (GraveGuard.IsGhost(c)) return "The dead cannot be bound.";
            if (Aspects.IsSummon(c)) return "A summoned creature can't be bound: it fades when its summoner leaves.";
            // Tamed creatures skip the tier check. An ownerId of 0 means no recorded owner, and
            // such a creature is allowed.
            if (c.IsTamed())
            {
                ZNetView nv = c.m_nview;
                long ownerId = nv.GetZDO().GetLong(Companions.ZOwner, 0L);
                if (ownerId != 0 && ownerId != owner.GetPlayerID())
                {
                    return "That companion is bound to someone else.";
                }
                // A companion that already has a core is recalled, not captured again.
                if (ownerId != 0 && !string.IsNullOrEmpty(nv.GetZDO().GetString(
                        Companions.ZCoreId, "")))
                {
                    return $"{Progression.DisplayName(c)} already has its own core. " +
                        $"Press {Plugin.RecallKey.Value} to recall it.";
                }
                return null;
            }
            // A GapMult of zero or less means this core's tier is too low. The message then names
            // entry ct - 2 of CoreTiers.All.
            int ct = CoreTiers.CreatureTier(c);
            if (CoreTiers.GapMult(ct, tier.Level) <= 0f)
            {
                return $"{Localize(c.m_name)} needs a {CoreTiers.All[ct - 2].Name} or better";
            }
            return null;
        }

        /// <summary>
        /// Maps each creature to the Time.time until which it counts as mid-capture. Entries are
        /// removed by the Then callbacks, and Busy ignores entries whose time has passed.
        /// </summary>
        private static readonly Dictionary<Character, float> s_busy = new Dictionary<Character, float>();

        private static void MarkBusy(Character c, float secs)
        {
            s_busy[c] = Time.time + secs;
        }

        /// <summary>
        /// Forwards each value the inner coroutine yields. The callback runs in finally, so it
        /// fires on normal completion, on an exception from MoveNext, or when the wrapper is
        /// disposed.
        /// </summary>
        private static System.Collections.IEnumerator Then(
            System.Collections.IEnumerator run, System.Action after)
        {
            try
            {
                while (run.MoveNext())
                {
                    yield return run.Current;
                }
            }
            finally
            {
                after();
            }
        }

        /// <summary>
        /// Being inside a core counts as busy whatever the busy table says.
        /// </summary>
        internal static bool Busy(Character c)
        {
            if (c == null) return false;
            if (CaptureFx.InCore(c)) return true;
            return s_busy.TryGetValue(c, out var t) && Time.time < t;
        }

        /// <summary>
        /// diff is the core tier minus the creature tier. A diff of -2 or lower returns exactly 0,
        /// skipping the clamp. Example: full-health chance 0.3, near-death chance 0.8, diff 0,
        /// health 0.5, level 1 gives open 0.3 and Lerp(0.8, 0.3, 0.5) = 0.55. At level 3 that
        /// becomes 0.55/√3 ≈ 0.318, and an alpha then gets ×0.35 ≈ 0.111.
        /// </summary>
        public static float CaptureChance(Character c, Player owner, CoreTier tier)
        {
            if (Plugin.AlwaysCapture.Value || c.IsTamed()) return 1f;
            float hp = Mathf.Clamp01(c.GetHealthPercentage());
            int ct = CoreTiers.CreatureTier(c);
            int diff = tier.Level - ct;
            if (diff <= -2) return 0f;
            float fullHpChance = Plugin.CaptureChanceFullHealth.Value;
            float openByGap;
            // Higher-tier cores raise the floor: 0.5 at a diff of 1, 0.7 at 2, and 0.9 at 3 or
            // more. Max keeps a larger configured value. A diff of -1 halves the configured
            // chance.
            if (diff >= 0)
            {
                switch (diff) { case 2: openByGap = Mathf.Max(fullHpChance, 0.7f); break;
                    case 1: openByGap = Mathf.Max(fullHpChance, 0.5f); break;
                    case 0: openByGap = fullHpChance; break;
                    default: openByGap = Mathf.Max(fullHpChance, 0.9f); break; }
            }
            else
            {
                openByGap = fullHpChance * 0.5f;
            }
            float open = openByGap;
            // Runs from the near-death chance at 0 health to open at full health. Max stops the
            // near-death value from ever being lower than open.
            float active = Mathf.Lerp(Mathf.Max(Plugin.CaptureChanceNearDeath.Value, open), open, hp);
            active /= Mathf.Sqrt(Mathf.Max(1, c.GetLevel()));
            // Alphas are much harder to catch.
            if (Genes.IsAlpha(c)) active *= 0.35f;
            return Mathf.Clamp(active, 0.02f, 0.98f);
        }

        /// <summary>
        /// Returns 0 for a prefab without a capsule collider, which skips the roof check. Example:
        /// height 2, radius 0.5, scale 1 gives max(2, 1) × 1 × 1.1 = 2.2 m.
        /// </summary>
        private static float CreatureHeight(GameObject prefab)
        {
            CapsuleCollider cc = prefab.GetComponent<CapsuleCollider>();
            if (cc == null)
            {
                return 0f;
            }
            return Mathf.Max(cc.height, cc.radius * 2f) * prefab.transform.localScale.y * 1.1f;
        }

        /// <summary>
        /// Spawns the stored creature as the owner's companion and returns the new core id, or null
        /// when nothing usable was released. The pending aspect, shiny flag and genes are set
        /// before instantiation, and the roof refusal path resets them.
        /// </summary>
        private static string Release(ItemDrop.ItemData item, Vector3 hitPoint, Player owner)
        {
            string prefab = ThunderStag.BoundForm(item.m_customData[KPrefab]);
            GameObject prefabObj = ZNetScene.instance.GetPrefab(prefab);
            if (prefabObj == null)
            {
                owner.Message(MessageHud.MessageType.Center, "The core is silent (" + prefab + " missing).");
                return null;
            }
            int level;
            int.TryParse(item.m_customData.GetValueSafe(KLevel), out level);
            float hp = CurrentHealth(item);
            int aspect;
            int.TryParse(item.m_customData.GetValueSafe(KAspect), out aspect);
            Aspects.PendingAspect = (Aspect)aspect;
            Aspects.PendingShiny = item.m_customData.GetValueSafe(KShiny) == "1";
            Genes.SetPending(item.m_customData);
            // The creature faces the thrower. When the hit point is within 0.1 m horizontally
            // (squared length 0.01), no direction is usable and it spawns unrotated.
            Vector3 away = owner.transform.position - hitPoint;
            away.y = 0f;
            Quaternion rot = away.sqrMagnitude > 0.01f ? Quaternion.LookRotation(away) : Quaternion.identity;
            Vector3 spawnPos = hitPoint + Vector3.up * 0.3f;
            // A creature too tall for the space under a roof is not released.
            float height = CreatureHeight(prefabObj);
            // Casts upward from 0.3 m above the hit for the creature's height plus 0.2 m. Any
            // s_roofMask collider within that distance refuses the release.
            if (height > 0f && Physics.Raycast(spawnPos, Vector3.up, out RaycastHit hit,
                    height + 0.2f, s_roofMask, QueryTriggerInteraction.Ignore))
            {
                Aspects.PendingAspect = Aspect.None;
                Aspects.PendingShiny = false;
                Genes.ClearPending();
                string kept = Localize(item.m_customData.GetValueSafe(KName) ?? prefab);
                owner.Message(MessageHud.MessageType.Center,
                    $"{kept} is too large to come out here.\n<size=20>Use a smaller companion.</size>");
                Plugin.Log.LogInfo($"release refused: {prefab} is {height:0.0} m tall, ceiling {hit.distance:0.0} m above ({hit.collider.name})");
                return null;
            }
            GameObject go = UnityEngine.Object.Instantiate(prefabObj, spawnPos, rot);
            Plugin.Instance.StartCoroutine(CaptureFx.ReleaseIn(go.GetComponent<Character>(), spawnPos,
                item.m_customData.GetValueSafe(KShiny) == "1", (Aspect)aspect));
            Character spawned = go.GetComponent<Character>();
            if (spawned == null) return null;
            ZDO zdo = spawned.m_nview.GetZDO();
            string tamedName = item.m_customData.GetValueSafe(KTamedName);
            if (!string.IsNullOrEmpty(tamedName)) zdo.Set(ZDOVars.s_tamedName, tamedName);
            // Carry the captured creature's life story into its new companion shell.
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Missing life-story values parse to 0. The level is raised to at least 1, while xp
            // and friendship stay 0.
            int cLvl; float cXp, cFr;
            int.TryParse(item.m_customData.GetValueSafe("cb.clvl"), out cLvl);
            float.TryParse(item.m_customData.GetValueSafe("cb.xp"), NumberStyles.Float, inv, out cXp);
            float.TryParse(item.m_customData.GetValueSafe("cb.friend"), NumberStyles.Float, inv, out cFr);
            zdo.Set(Progression.ZLevel, Mathf.Max(1, cLvl));
            zdo.Set(Progression.ZXp, cXp);
            zdo.Set(Progression.ZFriend, cFr);
            Companions.Bind(spawned, owner);
            // A released companion remembers which core it came out of.
            zdo.Set(ZCore, CoreOf(item.m_customData));
            // A fresh id for this release.
            string myId = System.Guid.NewGuid().ToString("N");
            zdo.Set(Companions.ZCoreId, myId);
            // Health is set after the level so it scales the final max health. A core stored at 0
            // health comes out at 10%, because hp is clamped to 0.1..1.
            if (level > 1)
            {
                spawned.SetLevel(level);
            }
            else
            {
                spawned.SetupMaxHealth();
            }
            spawned.SetHealth(spawned.GetMaxHealth() * Mathf.Clamp(hp, 0.1f, 1f));
            // Strips "Your " from the display name so the line reads "Go, <name>!".
            owner.Message(MessageHud.MessageType.Center,
                "Go, " + Progression.DisplayName(spawned).Replace("Your ", "") + "!");
            Plugin.Log.LogInfo($"released {prefab} lvl {level} hp {hp:0.00}");
            return myId;
        }

        /// <summary>Gives a core to the player, dropping it at fallbackPos if it does not fit.</summary>
        public static void GiveItem(Player owner, string prefabName,
            Dictionary<string, string> data, Vector3 fallbackPos)
        {
            // Clones the prefab's item data with a stack of 1 and attaches the given dictionary
            // itself, or an empty one for null. The skin variant is chosen from that data. If the
            // core does not fit, it is dropped 1 m above fallbackPos.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop.ItemData taken = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            taken.m_dropPrefab = prefab;
            taken.m_stack = 1;
            taken.m_customData = data ?? new Dictionary<string, string>();
            taken.m_variant = CoreSkins.IndexFor(taken);
            Inventory inv = owner.GetInventory();
            if (inv.CanAddItem(taken) && inv.AddItem(taken))
            {
                return;
            }
            ItemDrop.DropItem(taken, 1, fallbackPos + Vector3.up, Quaternion.identity);
        }

        /// <summary>
        /// Setting m_didHit makes the Prefix ignore any later hit from this projectile. Destroying
        /// through ZNetScene removes the projectile for every peer.
        /// </summary>
        private static void Finish(Projectile p, Vector3 hitPoint)
        {
            p.m_didHit = true;
            p.transform.position = hitPoint;
            p.m_spawnItem = null;   // never drop a duplicate, whatever happens
            ZNetScene.instance.Destroy(p.gameObject);
        }

        /// <summary>
        /// Returns the raw token when localization is not yet available.
        /// </summary>
        public static string Localize(string token)
        {
            return Localization.instance == null ? token : Localization.instance.Localize(token);
        }

        /// <summary>
        /// Layers treated as a ceiling by the release height check.
        /// </summary>
        private static readonly int s_roofMask = LayerMask.GetMask("Default", "static_solid",
            "Default_small", "piece", "terrain", "vehicle");
    }

    /// <summary>
    /// Spawns effect prefabs with their Aoe components removed, so they deal no damage.
    /// </summary>
    public static class Fx
    {
        /// <summary>Full prefab name to Instantiate, e.g. "wretched_egg_explosion".</summary>
        public static void Spawn(string prefabName, Vector3 pos, float lifetime = 4f)
        {
            // An unknown prefab name spawns nothing.
            GameObject prefab = AspectFx.Find(prefabName);
            if (prefab == null)
            {
                return;
            }
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            // Passing true includes inactive children, so no Aoe can switch on later and deal
            // damage.
            foreach (Aoe old in go.GetComponentsInChildren<Aoe>(true))
            {
                UnityEngine.Object.Destroy(old);
            }
            TimedDestruction td = go.GetComponent<TimedDestruction>();
            if (td == null)
            {
                td = go.AddComponent<TimedDestruction>();
            }
            // A timer that already fires on awake keeps its own timing. Otherwise the effect is
            // destroyed after lifetime seconds.
            if (!td.m_triggerOnAwake)
            {
                td.Trigger(lifetime);
            }
        }

        public static float SizeFor(Character c)
        {
            if (c == null)
            {
                return 1f;
            }
            // Compares the radius to 0.5 and the height to 1.6, takes the larger ratio, and clamps
            // it to 0.7..3.5. Example: radius 1 and height 2 give max(2, 1.25) = 2.
            return Mathf.Clamp(Mathf.Max(c.GetRadius() / 0.5f, c.GetHeight() / 1.6f), 0.7f, 3.5f);
        }

        public static void SpawnScaled(string prefabName, Vector3 pos, float scale)
        {
            GameObject prefab = AspectFx.Find(prefabName);
            if (prefab == null)
            {
                return;
            }
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            ZNetView nv = go.GetComponent<ZNetView>();
            // A networked effect is scaled through its ZNetView. Anything else has its transform
            // scaled directly.
            if (nv != null && nv.IsValid())
            {
                nv.SetLocalScale(Vector3.one * scale);
                return;
            }
            go.transform.localScale = Vector3.one * scale;
        }
    }

    /// <summary>Adds the tier of an empty core, or the bound creature's details, to the core's tooltip.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
        new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float),
            typeof(int), typeof(bool) })]
    public static class BoundCoreTooltip
    {
        // Runs the tooltip postfix on an empty string and trims the leading newlines, returning
        // only the added core text.
        public static string Info(ItemDrop.ItemData item)
        {
            string t = "";
            Postfix(item, ref t);
            return t.TrimStart('\n');
        }

        [HarmonyPostfix]
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            if (item == null) return;
            // Empty core: show its tier.
            CoreTier tier = CoreTiers.Of(item);
            if (tier != null)
            {
                // Names the biome one tier above this core's level, or "Deep North" for the last
                // tier. Example: a tier-2 core shows BiomeName(3).
                string to = tier.Level < CoreTiers.All.Count
                    ? CoreTiers.BiomeName(tier.Level + 1) : "Deep North";
                __result += $"\n\n<color=orange>Tier {tier.Level}</color> " +
                            $"({tier.Biome})  ·  Catch x{tier.CatchMult:0.##}" +
                            $"\nHolds creatures up to the {to}; best on {tier.Biome} and below." +
                            $"\n<color=#9fd7ff>Always recalls your own companion.</color>";
                return;
            }
            // An item that is neither a known core tier nor a bound core keeps its tooltip
            // unchanged.
            if (!item.m_customData.TryGetValue(Capture.KPrefab, out string prefab))
            {
                return;
            }
            int level;
            int.TryParse(item.m_customData.GetValueSafe(Capture.KLevel), out level);
            float health = Capture.CurrentHealth(item);
            int aspect;
            int.TryParse(item.m_customData.GetValueSafe(Capture.KAspect), out aspect);
            bool shiny = item.m_customData.GetValueSafe(Capture.KShiny) == "1";
            string name = Capture.Localize(item.m_customData.GetValueSafe(Capture.KName));
            string named = item.m_customData.GetValueSafe(Capture.KTamedName);
            // Level 3 shows " **". Level 1 or a missing level shows no stars.
            string stars = level > 1 ? " " + new string('*', level - 1) : "";
            Genes.Data genes = Genes.FromCore(item.m_customData);
            string genePrefix = Genes.Label((Aspect)aspect, genes.Aspect2, shiny, genes.Alpha);
            string prefix = genePrefix.Length > 0 ? genePrefix + " " : "";
            __result += "\n\n<color=orange>Bound:</color> " + prefix
                + $"<color=orange>{name}{stars}</color>";
            if (!string.IsNullOrEmpty(named))
            {
                __result += $"\nName: <color=yellow>{named}</color>";
            }
            // Being out takes precedence over the knocked-out state and over health.
            if (item.m_customData.ContainsKey(Capture.KOut))
            {
                __result += $"\n<color=#7fd4ff>Out with you</color>: press {Plugin.RecallKey.Value} to recall";
            }
            else if (Knockout.IsKnockedOut(item))
            {
                __result += $"\n<color=#ff5050>KNOCKED OUT</color>: recovering {health * 100f:0}% (must fully heal)";
            }
            else
            {
                // Full health reads as "(rested)", not "healing": a full core is ready.
                __result += health >= 1f
                    ? "\nHealth: <color=#8fe08f>100% (rested)</color>"
                    : $"\nHealth: {health * 100f:0}% <color=#8fe08f>(healing)</color>";
            }
            // Life story, so the player reads what it will be long before it walks out.
            int cLvl; float fr;
            // A missing companion level shows as Level 1, and missing friendship as 0/100.
            int.TryParse(item.m_customData.GetValueSafe("cb.clvl"), out cLvl);
            float.TryParse(item.m_customData.GetValueSafe("cb.friend"),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out fr);
            string title = Evolution.Title(Evolution.StageForLevel(Mathf.Max(1, cLvl)));
            __result += $"\nLevel {Mathf.Max(1, cLvl)}" +
                        (title.Length > 0 ? "  ·  " + title : "") + $"  ·  Friendship {fr:0}/100";
            string traits = Genes.TraitLine(genes.Traits);
            if (traits.Length > 0) __result += $"\nTraits: {traits}";
        }
    }
}
