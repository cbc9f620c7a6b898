using System.Collections.Generic;
using UnityEngine;

namespace Selnovia
{
    // Bigger stacks (General/StackSize): every item that already stacks holds at least that many;
    // 0 gives back the game's own sizes, which are remembered the first time each item is seen.
    public static class StackSizes
    {
        private static readonly Dictionary<string, int> s_own = new Dictionary<string, int>();

        /// <summary>Sets every stacking item's stack size from the setting (at load and when it changes).</summary>
        public static void Apply()
        {
            if (ObjectDB.instance == null || !License.Active) return;
            int want = Plugin.StackSize.Value;
            int changed = 0;
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                if (!s_own.TryGetValue(prefab.name, out int own)) s_own[prefab.name] = own = shared.m_maxStackSize;
                if (own <= 1) continue; // doesn't stack: stays one per slot
                int size = want > 0 ? Mathf.Max(own, want) : own;
                if (shared.m_maxStackSize == size) continue;
                shared.m_maxStackSize = size;
                changed++;
            }
            Plugin.Log.LogInfo("stack sizes: " + changed + " items changed (" + (want > 0 ? "at least " + want : "the game's own") + ")");
        }
    }
}
