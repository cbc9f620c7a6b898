using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
    /// <summary>Companions out of their cores across sessions: each is stamped with the run of the game it came out in.</summary>
    public static class Lifecycle
    {
        public static readonly int ZSession = "cb_session".GetStableHashCode();

        /// <summary>An id of this run of the game.</summary>
        public static readonly string Session = System.Guid.NewGuid().ToString("N");

        // The out companion's snapshot, in the owner's customData: its core data under KSnap, its core id and its ZDO id.
        private const string KSnap = "cb.snap.";
        private const string KSnapId = "cb.snapid";
        private const string KSnapZdo = "cb.snapzdo";

        /// <summary>Companions from an earlier session go back into their cores; cores whose companion is gone lose cb.out.</summary>
        public static void CleanStale(Player p)
        {
            long id = p.GetPlayerID();
            var live = new HashSet<string>();
            foreach (Character c in Companions.Snapshot())
            {
                if (c == null || c.IsPlayer() || c.IsDead() || c.m_nview == null || !c.m_nview.IsValid()) continue;
                ZDO z = c.m_nview.GetZDO();
                if (z.GetLong(Companions.ZOwner, 0L) != id) continue;
                if (CompanionCommands.IsWorker(c) || z.GetString(ZSession, "") == Session)
                {
                    live.Add(z.GetString(Companions.ZCoreId, ""));
                    continue;
                }
                Plugin.Log.LogInfo("stale companion " + Utils.GetPrefabName(c.gameObject) + " from an earlier session");
                if (!Knockout.SendToCore(c, false, "came back into its core.")) Free(p, c);
            }

            string snapId = p.m_customData.GetValueSafe(KSnapId);
            if (string.IsNullOrEmpty(snapId) || live.Contains(snapId) || Exists(p)) return;
            foreach (ItemDrop.ItemData core in p.GetInventory().GetAllItems())
            {
                if (core.m_customData.GetValueSafe(Capture.KOut) != snapId) continue;
                foreach (string k in new List<string>(p.m_customData.Keys))
                {
                    if (k.StartsWith(KSnap)) core.m_customData[k.Substring(KSnap.Length)] = p.m_customData[k];
                }
                core.m_customData.Remove(Capture.KOut);
                core.m_variant = CoreSkins.IndexFor(core);
                p.GetInventory().Changed(false, false);
                p.Message(MessageHud.MessageType.Center, Knockout.CoreDisplayName(core) + " is back in its core.");
                Plugin.Log.LogInfo("core " + snapId + " rebuilt: its companion no longer exists");
            }
            ClearSnapshot(p);
        }

        /// <summary>Keeps the out companion's state on the owner's side, so its core can be rebuilt.</summary>
        public static void UpdateSnapshot(Player p, Character c)
        {
            ZDO z = c.m_nview.GetZDO();
            ClearSnapshot(p);
            foreach (var kv in Capture.BuildData(c)) p.m_customData[KSnap + kv.Key] = kv.Value;
            p.m_customData[KSnapId] = z.GetString(Companions.ZCoreId, "");
            p.m_customData[KSnapZdo] = z.m_uid.UserID + ":" + z.m_uid.ID;
        }

        public static void ClearSnapshot(Player p)
        {
            foreach (string k in new List<string>(p.m_customData.Keys))
            {
                if (k.StartsWith("cb.snap")) p.m_customData.Remove(k);
            }
        }

        /// <summary>True while the snapshot's companion is still in the world.</summary>
        private static bool Exists(Player p)
        {
            string[] id = (p.m_customData.GetValueSafe(KSnapZdo) ?? "").Split(':');
            return id.Length == 2 && long.TryParse(id[0], out long user) && uint.TryParse(id[1], out uint n)
                && ZDOMan.instance.GetZDO(new ZDOID(user, n)) != null;
        }

        /// <summary>A companion with no core left goes free.</summary>
        private static void Free(Player p, Character c)
        {
            string name = Progression.DisplayName(c);
            c.m_nview.ClaimOwnership();
            ZDO z = c.m_nview.GetZDO();
            z.Set(Companions.ZOwner, 0L);
            z.Set(Companions.ZCoreId, "");
            c.SetTamed(false);
            p.Message(MessageHud.MessageType.Center, name + " has no core left and went free.");
        }
    }
}
