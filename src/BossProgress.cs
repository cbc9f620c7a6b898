using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
    /// <summary>Every player keeps their own boss record. The world's defeated_* keys stay as they
    /// are, but while this is on, spawning, traders and raids check the players concerned instead,
    /// so your bosses are beaten when YOU beat them. Each local player's record is stored in their
    /// custom data and mirrored to their ZDO so other clients can read it.</summary>
    public static class BossProgress
    {
        public static readonly (string key, string name)[] Bosses =
        {
            ("defeated_eikthyr", "Eikthyr"),    ("defeated_gdking", "The Elder"),    ("defeated_bonemass", "Bonemass"),
            ("defeated_dragon", "Moder"),       ("defeated_goblinking", "Yagluth"),  ("defeated_queen", "The Queen"),
            ("defeated_fader", "Fader"),
        };

        private const string CreditRpc = "cb_BossCredit";
        private const string SummonRpc = "cb_BossSummon";
        private const string ZKey = "cb_bosses", StartKey = "cb_progstart", HurtKey = "cb_hurt_";
        private static float s_next;

        public static bool On => Plugin.PersonalBosses != null && Plugin.PersonalBosses.Value;
        private static string DataKey => "cb_bosses_" + (ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L);

        public static void Register()
        {
            ZRoutedRpc.instance.Register<string, string, string>(CreditRpc, OnCredit);
            ZRoutedRpc.instance.Register<string>(SummonRpc, (long s, string msg) =>
            {
                if (Player.m_localPlayer == null) return;
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, msg);
                ChatLog.Add(Chan.System, msg);
                Plugin.Log.LogInfo("boss summon: " + msg);
            });
        }

        /// <summary>The local player's record ("defeated_x,defeated_y").</summary>
        public static HashSet<string> Mine()
        {
            var set = new HashSet<string>();
            var p = Player.m_localPlayer;
            if (p == null) return set;
            string s = p.m_customData.GetValueSafe(DataKey);
            if (!string.IsNullOrEmpty(s))
                foreach (string k in s.Split(','))
                    if (k.Length > 0) set.Add(k);
            return set;
        }

        private static void Save(HashSet<string> set)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            p.m_customData[DataKey] = string.Join(",", set.OrderBy(k => k));
            Publish(p);
            p.UpdateEvents();
        }

        /// <summary>Whether this player already has a record for this world.</summary>
        private static bool Seeded(Player p) => p.m_customData.ContainsKey(DataKey);

        /// <summary>Adds a boss to the local player's record and tells them once.</summary>
        public static void Grant(string key, string boss)
        {
            var set = Mine();
            if (!set.Add(key)) return;
            Save(set);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                boss + " defeated\n<size=20>Your world now follows your progress</size>");
            Plugin.Log.LogInfo("progress: " + key + " added to this player's record");
        }

        private static void Publish(Player p)
        {
            var z = p.m_nview != null && p.m_nview.IsValid() && p.m_nview.IsOwner() ? p.m_nview.GetZDO() : null;
            string want = p.m_customData.GetValueSafe(DataKey) ?? "";
            if (z != null && z.GetString(ZKey, "") != want) z.Set(ZKey, want);
        }

        /// <summary>A player's record: the local one directly, others through their ZDO mirror.</summary>
        public static bool Has(Player p, string key)
        {
            if (p == null) return false;
            if (p == Player.m_localPlayer) return Mine().Contains(key);
            var z = p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO() : null;
            if (z == null) return false;
            string s = z.GetString(ZKey, "");
            return s.Length > 0 && s.Split(',').Contains(key);
        }

        /// <summary>Short names of the bosses in a ZDO's record.</summary>
        public static string Short(ZDO z)
        {
            string s = z?.GetString(ZKey, "") ?? "";
            var have = new HashSet<string>(s.Split(','));
            return string.Join(" ", Bosses.Where(b => have.Contains(b.key)).Select(b => b.name.Replace("The ", "")));
        }

        public static bool Down(string key)
        {
            if (ZoneSystem.instance == null) return false;
            return On && Player.m_localPlayer != null ? Mine().Contains(key) : ZoneSystem.instance.GetGlobalKey(key);
        }

        /// <summary>Every few seconds: the server turns on per-player raids and stamps which bosses
        /// were already down when personal progress began; the client seeds a new player's record
        /// from that stamp and mirrors it to the player ZDO.</summary>
        public static void Tick()
        {
            if (!On || Time.time < s_next || ZNet.instance == null || ZoneSystem.instance == null) return;
            s_next = Time.time + 3f;
            var zs = ZoneSystem.instance;

            if (ZNet.instance.IsServer())
            {
                if (!zs.GetGlobalKey(GlobalKeys.PlayerEvents))
                {
                    zs.SetGlobalKey(GlobalKeys.PlayerEvents);
                    Plugin.Log.LogInfo("progress: raids now follow each player");
                }
                if (!zs.GetGlobalKey(StartKey))
                {
                    var already = Bosses.Select(b => b.key).Where(k => zs.GetGlobalKey(k)).ToList();
                    zs.SetGlobalKey(StartKey + " " + (already.Count > 0 ? string.Join(",", already) : "-"));
                    Plugin.Log.LogInfo("progress: personal boss progress starts here (already down: "
                        + (already.Count > 0 ? string.Join(", ", already) : "none") + ")");
                }
            }

            var p = Player.m_localPlayer;
            if (p == null) return;
            if (!Seeded(p))
            {
                if (!zs.GetGlobalKey(StartKey, out var s)) return;
                var set = new HashSet<string>();
                foreach (string k in (s ?? "").Split(',')) if (k.StartsWith("defeated_")) set.Add(k);
                Save(set);
                Plugin.Log.LogInfo("progress: this player starts with " + set.Count + " boss(es) (those down before personal progress began)");
            }
            Publish(p);
        }

        // ---- Credit per boss ----------------------------------------------------------------

        public static bool InFight(Character boss, Player p)
        {
            var z = boss.m_nview.GetZDO();
            string n = p.GetPlayerName();
            return z.GetBool(ZDOVars.s_attackers + n, false) || z.GetBool(HurtKey + n, false);
        }

        /// <summary>Owner-side boss death: everyone within range who actually fought it gets the
        /// kill, and each of them files it on their own client.</summary>
        public static void OnBossDeath(Character boss)
        {
            string key = boss.m_defeatSetGlobalKey;
            if (!On || string.IsNullOrEmpty(key) || !key.StartsWith("defeated_") || boss.m_nview == null || !boss.m_nview.IsOwner()) return;
            float r = Plugin.BossCreditRadius.Value;
            var credited = new List<string>();
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || Vector3.Distance(p.transform.position, boss.transform.position) > r) continue;
                if (InFight(boss, p)) credited.Add(p.GetPlayerName());
            }
            string bossName = Localization.instance.Localize(boss.m_name);
            Plugin.Log.LogInfo("progress: " + bossName + " died, credit to " + (credited.Count > 0 ? string.Join(", ", credited) : "nobody in range who fought"));
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, CreditRpc, key, bossName, string.Join("\n", credited));
        }

        private static void OnCredit(long sender, string key, string boss, string names)
        {
            var p = Player.m_localPlayer;
            if (p == null || !On) return;
            if (names.Split('\n').Contains(p.GetPlayerName())) Grant(key, boss);
        }

        /// <summary>A player the boss has hurt counts as in the fight too. The boss's owner notes
        /// it on the boss ZDO under its own key, apart from the boss's attacker entries.</summary>
        public static void OnHit(Character victim, HitData hit)
        {
            if (!On || !(victim is Player p)) return;
            var attacker = hit.GetAttacker();
            if (attacker == null || !attacker.IsBoss() || attacker.m_nview == null || !attacker.m_nview.IsValid() || !attacker.m_nview.IsOwner()) return;
            string k = HurtKey + p.GetPlayerName();
            if (!attacker.m_nview.GetZDO().GetBool(k, false)) attacker.m_nview.GetZDO().Set(k, true);
        }

        /// <summary>Tells everyone who is summoning which boss, and in which biome.</summary>
        public static void Announce(string who, string boss, Vector3 at)
        {
            if (Plugin.AnnounceSummons == null || !Plugin.AnnounceSummons.Value) return;
            string where = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at).ToString() : "";
            string msg = "<color=#ffb347>" + who + "</color> is summoning <color=#ff6b6b>" + boss + "</color>" + (where.Length > 0 ? " in the " + where : "");
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, SummonRpc, msg);
        }

        // ---- Key checks: GetGlobalKey(defeated_x) for the players concerned -------------------

        /// <summary>The players a key check is for while a patched method runs; null outside of
        /// them. An empty list falls back to the world's keys.</summary>
        internal static List<Player> s_ctx;

        public static bool Key(ZoneSystem zs, string name)
        {
            if (!On || s_ctx == null || name == null || !name.StartsWith("defeated_", StringComparison.OrdinalIgnoreCase)) return zs.GetGlobalKey(name);
            if (s_ctx.Count == 0) return zs.GetGlobalKey(name);
            string k = name.ToLowerInvariant();
            foreach (var p in s_ctx) if (!Has(p, k)) return false;
            return true;
        }

        /// <summary>The local player alone, for checks that only concern this client.</summary>
        private static readonly List<Player> s_self = new List<Player>(1);

        public static List<Player> Self()
        {
            s_self.Clear();
            if (Player.m_localPlayer != null) s_self.Add(Player.m_localPlayer);
            return s_self;
        }

        /// <summary>Raid keys checked against the local player's record for boss keys and the
        /// world for all others.</summary>
        public static bool ReadyFor(RandomEvent ev)
        {
            var have = Mine();
            foreach (string k in ev.m_requiredGlobalKeys)
                if (k.StartsWith("defeated_") ? !have.Contains(k.ToLowerInvariant()) : !ZoneSystem.instance.GetGlobalKey(k)) return false;
            foreach (string k in ev.m_notRequiredGlobalKeys)
                if (k.StartsWith("defeated_") ? have.Contains(k.ToLowerInvariant()) : ZoneSystem.instance.GetGlobalKey(k)) return false;
            return true;
        }

        // ---- patches --------------------------------------------------------------------------

        internal static IEnumerable<CodeInstruction> SwapKeyCalls(IEnumerable<CodeInstruction> code, string where)
        {
            var from = AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.GetGlobalKey), new[] { typeof(string) });
            var to = AccessTools.Method(typeof(BossProgress), nameof(Key));
            int n = 0;
            foreach (var ci in code)
            {
                if ((ci.opcode == OpCodes.Callvirt || ci.opcode == OpCodes.Call) && ci.operand is MethodInfo m && m == from)
                { ci.opcode = OpCodes.Call; ci.operand = to; n++; }
                yield return ci;
            }
            Plugin.Log.LogInfo("progress: " + n + " boss check(s) in " + where + " now follow players");
        }
    }

    /// Boss deaths hand out personal credit.
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    public static class BossProgressDeath
    {
        [HarmonyPrefix]
        private static void Prefix(Character __instance)
        {
            try { BossProgress.OnBossDeath(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("progress: " + e.Message); }
        }
    }

    /// Players hurt by a boss are noted on its ZDO for its owner's credit list.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    public static class BossProgressHurt
    {
        [HarmonyPrefix]
        private static void Prefix(Character __instance, HitData hit)
        {
            try { BossProgress.OnHit(__instance, hit); } catch { }
        }
    }

    /// Spawning checks boss keys against the players near the spawner.
    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList))]
    public static class BossProgressSpawns
    {
        [HarmonyPrefix]
        private static void Prefix() { BossProgress.s_ctx = SpawnSystem.m_tempNearPlayers; }

        [HarmonyFinalizer]
        private static void Finalizer() { BossProgress.s_ctx = null; }

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) => BossProgress.SwapKeyCalls(code, "spawning");
    }

    /// Traders stock by the local player's own bosses.
    [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
    public static class BossProgressTrader
    {
        [HarmonyPrefix]
        private static void Prefix() { BossProgress.s_ctx = BossProgress.Self(); }

        [HarmonyFinalizer]
        private static void Finalizer() { BossProgress.s_ctx = null; }

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) => BossProgress.SwapKeyCalls(code, "traders");
    }

    /// Raids: whether the local player is ready for a raid follows their own record.
    [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.PlayerIsReadyForEvent))]
    public static class BossProgressRaidReady
    {
        [HarmonyPostfix]
        private static void Postfix(Player player, RandomEvent ev, ref bool __result)
        {
            if (BossProgress.On && player == Player.m_localPlayer) __result = BossProgress.ReadyFor(ev);
        }
    }
}
