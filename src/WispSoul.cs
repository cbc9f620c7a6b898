using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Selnovia {
  // The wisp as an item: the comingled soul you hold is what the wisp is. Its
  // colour is the wisps' average at the moment of comingling; what it goes on
  // to do (and what it gives) is what it came out as.
  public static class WispSoul {
    public const string Prefab = "CB_WispSoul";
    public const string ColorKey = "cb_wisp_color"; // "rrggbb"
    const string OldBondKey = "cb_wisp_bonded";

    public static void Register() {
      try {
        var item = new CustomItem(Prefab, "Wisp", new ItemConfig {
          Name = "Wisp Soul",
          Description = "The soul of a wisp that chose you. Keep it in your Wisp slot and it stays at your side.",
        });
        var sh = item.ItemDrop.m_itemData.m_shared;
        sh.m_itemType = ItemDrop.ItemData.ItemType.Misc;
        sh.m_maxStackSize = 1;
        sh.m_weight = 0.1f;
        sh.m_teleportable = true;
        sh.m_value = 0;
        sh.m_icons = new[] { Icon() };
        ItemManager.Instance.AddItem(item);
        WispPowers.Register(sh.m_icons[0]);
        Plugin.Log.LogInfo("wisp soul registered");
      } catch (System.Exception e) { Plugin.Log.LogError("wisp soul: " + e); }
      finally {
        // Registered once, whatever happened.
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
      }
    }

    public static bool Is(ItemDrop.ItemData it) {
      return it != null && it.m_dropPrefab && it.m_dropPrefab.name == Prefab;
    }

    // The one the body is wearing - the same slot the other Selnovia gifts use.
    public static ItemDrop.ItemData Worn(Player p) {
      if (!p) return null;
      var inv = p.GetInventory();
      if (inv == null) return null;
      // Only a soul at exactly this position counts as worn; one anywhere else in the bag does
      // not.
      var slot = new Vector2i((int)Equipment.Slot.Wisp, inv.GetHeight()); // the collectibles column
      foreach (var it in inv.GetAllItems())
        if (it.m_gridPos == slot && Is(it)) return it;
      return null;
    }

    public static Color ColorOf(ItemDrop.ItemData it) {
      string hex;
      if (it != null && it.m_customData.TryGetValue(ColorKey, out hex)
          && ColorUtility.TryParseHtmlString("#" + hex, out var col))
        return col;
      // Fallback when the color is missing or won't parse.
      return new Color(0.8f, 0.9f, 1f);
    }
    // The soul goes in the Wisp slot if that's free, otherwise in your bag.
    public static ItemDrop.ItemData Give(Player p, Color col) {
      var inv = p.GetInventory();
      var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Prefab) : null;
      if (inv == null || !prefab) return null;
      var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
      item.m_dropPrefab = prefab;
      // Each soul gets its own stack of 1, color, crafter name and perks.
      item.m_stack = 1;
      item.m_customData[ColorKey] = ColorUtility.ToHtmlStringRGB(col);
      item.m_crafterName = p.GetPlayerName();
      WispPowers.Roll(item);
      if (inv.GetItemAt((int)Equipment.Slot.Wisp, inv.GetHeight()) == null) {
        item.m_gridPos = new Vector2i((int)Equipment.Slot.Wisp, inv.GetHeight());
        // Placed straight at the slot position, so Changed must follow for the inventory to
        // update.
        inv.m_inventory.Add(item);
        inv.Changed();
      } else if (!inv.AddItem(item)) {
        // Null with no room; Migrate relies on this to keep the old bond.
        return null;
      }
      return item;
    }

    // One-off, per save: a bond made before the wisp was an item becomes the
    // soul you carry.
    public static void Migrate(Player p) {
      if (!p || !p.m_customData.TryGetValue(OldBondKey, out _)) return;
      var col = new Color(0.8f, 0.9f, 1f);
      if (p.m_customData.TryGetValue(ColorKey, out var hex))
        ColorUtility.TryParseHtmlString("#" + hex, out col);
      if (Give(p, col) == null) return; // no room: keep the old form until there is
      p.m_customData.Remove(OldBondKey);
      p.m_customData.Remove(ColorKey);
      Plugin.Log.LogInfo("wisp soul: your earlier bond is now a Wisp Soul in the Wisp slot");
    }
    // The one way a soul leaves the bag for the row.
    public static void PutIn(Player p, ItemDrop.ItemData it) {
      var inv = p.GetInventory();
      // No-op for a soul not in this inventory or already in the row.
      if (it == null || !inv.ContainsItem(it) || Equipment.InRow(inv, it)) return;
      Equipment.ToRow(inv, it);
    }
    public static void TakeOut(Player p, ItemDrop.ItemData it) {
      var inv = p.GetInventory();
      if (it == null || !Equipment.InRow(inv, it)) return;
      if (!Equipment.ToBag(inv, it, new Vector2i(-1, -1)))
        p.Message(MessageHud.MessageType.Center, "No room in your bag to take that out");
    }

    // A soft glowing orb so the inventory shows something rather than a blank square.
    static Sprite Icon() {
      var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "cb_wisp_soul_icon" };
      tex.wrapMode = TextureWrapMode.Clamp;
      const int size = 64;
      var px = new Color[size * size];
      for (var y = 0; y < size; y++)
        for (var x = 0; x < size; x++) {
          // u and v run from -1 to 1 across pixel centres, and r is the squared distance from the
          // middle; alpha falls to zero by r = 1 and hue follows the angle.
          float u = (x + 0.5f) / size * 2f - 1f, v = (y + 0.5f) / size * 2f - 1f;
          float r = u * u + v * v;
          float glow = Mathf.Exp(-r * 30f), halo = 0.55f * Mathf.Exp(-r * 5f);
          float a = Mathf.Clamp01((glow + halo) * Mathf.Clamp01((1f - r) * 3f));
          var c = Color.Lerp(Color.HSVToRGB(Mathf.Atan2(v, u) / (2f * Mathf.PI) + 0.5f, 0.45f, 1f),
                             Color.white, Mathf.Clamp01(glow * 1.6f));
          px[y * size + x] = new Color(c.r, c.g, c.b, a);
        }
      tex.SetPixels(px);
      tex.Apply();
      return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
    }
  }

  // Dropping the soul doesn't put it on the ground: it leaves the bag and
  // the wisp is set free.
  [HarmonyPatch(typeof(Humanoid), "DropItem")]
  public static class WispSoulDrop {
    [HarmonyPrefix]
    static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, ref bool __result) {
      // Only the local player dropping from their own inventory; every other drop runs normally.
      if (!(__instance is Player p) || p != Player.m_localPlayer || !WispSoul.Is(item)
          || inventory != p.GetInventory())
        return true;
      bool worn = Equipment.InRow(inventory, item);
      var col = WispSoul.ColorOf(item);
      inventory.RemoveItem(item);
      MythicWisps.Free(p, col, worn);
      // The drop is reported as done, and returning false skips the original, so nothing is
      // spawned on the ground.
      __result = true;
      return false;
    }
  }

  // Using it moves the soul between your bag and the Wisp slot.
  [HarmonyPatch(typeof(Humanoid), "UseItem")]
  public static class WispSoulUse {
    [HarmonyPrefix]
    static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item) {
      // With Equipment off, the soul is used like any other item.
      if (!(__instance is Player p) || p != Player.m_localPlayer || !WispSoul.Is(item)
          || !Equipment.On)
        return true;
      if (inventory != p.GetInventory()) return true; // not one of ours
      if (Equipment.InRow(inventory, item)) WispSoul.TakeOut(p, item);
      else WispSoul.PutIn(p, item);
      return false;
    }
  }
}
