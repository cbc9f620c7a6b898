using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Selnovia {
	/// <summary>
	/// Puts the aspect emblem(s) of a bound core at the end of its name in the item tooltip - the
	/// tooltip itself knows nothing about the item, so we remember the hovered item at tooltip
	/// creation and append our own small images to the shown tooltip.
	/// </summary>
	public static class TooltipIcons {
		/// <summary>
		/// Entries are never removed one by one; Remember clears the whole map once it passes 512.
		/// </summary>
		static readonly Dictionary<UITooltip, ItemDrop.ItemData> s_items = new Dictionary<UITooltip, ItemDrop.ItemData>();
		/// <summary>
		/// Both fields are read as statics with GetValue(null); if either is not found, Refresh
		/// draws nothing.
		/// </summary>
		static readonly FieldInfo s_current = AccessTools.Field(typeof(UITooltip), "m_current");
		static readonly FieldInfo s_popup = AccessTools.Field(typeof(UITooltip), "m_tooltip");

		public static void Remember(UITooltip tip, ItemDrop.ItemData item) {
			if (tip == null) return;
			if (s_items.Count > 512) s_items.Clear(); // tooltips are rebuilt for every hover
			s_items[tip] = item;
		}

		public static void Refresh(UITooltip tip) {
			var popup = s_popup != null ? s_popup.GetValue(null) as GameObject : null;
			if (popup == null || !popup.activeInHierarchy) return;
			var cur = s_current != null ? s_current.GetValue(null) as UITooltip : null;
			// LateUpdate runs on every tooltip, so only the one currently shown may touch the
			// shared popup.
			if (cur != tip) return;
			ItemDrop.ItemData item = cur != null && s_items.TryGetValue(cur, out var it) ? it : null;
			Aspect a = Aspect.None, a2 = Aspect.None;
			// Only items with "cb.prefab" and a numeric "cb.aspect" get icons; a second aspect
			// equal to the first is not shown twice.
			if (item != null && item.m_customData != null && item.m_customData.ContainsKey("cb.prefab")
				&& int.TryParse(item.m_customData.GetValueSafe("cb.aspect"), out int v)) {
				a = (Aspect)v;
				if (int.TryParse(item.m_customData.GetValueSafe("cb.aspect2"), out int v2) && v2 != v)
					a2 = (Aspect)v2;
			}

			// the icons are real images placed behind the name, sized to the name's rendered width;
			// for an item without aspects they are hidden again
			var topic = Utils.FindChild(popup.transform, "Topic");
			var label = topic != null ? topic.GetComponent<TMP_Text>() : null;
			if (label == null) return;
			var iconCore = Get(topic, "cb_core_icon", a);
			var iconAsp = Get(topic, "cb_core_icon2", a2);
			if (iconCore == null) return;

			label.ForceMeshUpdate(); // textBounds measures against the current text
			var tb = label.textBounds; // local space of the label
			// Never below 18, so fontSize 10 still gives 18 rather than 14; fontSize 20 gives 28.
			float sz = Mathf.Max(18, label.fontSize * 1.4f);
			float xName = tb.size.x > 0 ? tb.max.x : 0;
			float yMid = tb.size.y > 0 ? tb.center.y : 0;
			Place(iconCore, sz, xName + 6 + sz * 0.5f, yMid); // a little gap behind the plain name
			// With sz 28 the core spans xName+6..+34 and the second icon (19.6) spans
			// xName+38..+57.6, leaving a 4-unit gap.
			if (iconAsp != null) Place(iconAsp, sz * 0.7f, xName + 10 + sz + sz * 0.35f, yMid);
		}

		/// <summary>The aspect icon child of the tooltip's Topic, created once per tooltip and
		/// re-pointed on reuse; null (and hidden) if that aspect has no icon.</summary>
		static Image Get(Transform parent, string name, Aspect a) {
			var found = parent.Find(name);
			var sprite = AspectIcons.Get(a);
			if (sprite == null) {
				if (found != null) found.gameObject.SetActive(false);
				return null;
			}
			Image img;
			if (found == null) {
				var go = new GameObject(name, typeof(RectTransform));
				go.transform.SetParent(parent, false);
				img = go.AddComponent<Image>();
				// The icons never take pointer hits.
				img.raycastTarget = false;
				img.preserveAspect = true;
			} else {
				img = found.GetComponent<Image>();
				found.gameObject.SetActive(true);
			}
			img.sprite = sprite;
			return img;
		}

		/// <summary>Square icon centred on (x, y), anchored at the parent's pivot.</summary>
		static void Place(Image img, float size, float x, float y) {
			var rt = (RectTransform)img.transform;
			// Anchoring at the parent's pivot puts anchoredPosition in the label's local space,
			// where textBounds was measured.
			rt.anchorMin = rt.anchorMax = ((RectTransform)rt.parent).pivot;
			rt.pivot = new Vector2(0.5f, 0.5f);
			rt.sizeDelta = new Vector2(size, size);
			rt.anchoredPosition = new Vector2(x, y);
		}
	}

	// remembers which item a tooltip was created for
	[HarmonyPatch(typeof(InventoryGrid), "CreateItemTooltip")]
	public static class TooltipIconsRemember {
		[HarmonyPostfix]
		static void Postfix(ItemDrop.ItemData item, UITooltip tooltip) {
			// Harmony binds item and tooltip by the patched method's parameter names, so renaming
			// them breaks the binding.
			TooltipIcons.Remember(tooltip, item);
		}
	}

	// places the emblems on the shown tooltip
	[HarmonyPatch(typeof(UITooltip), "LateUpdate")]
	public static class TooltipIconsShow {
		[HarmonyPostfix]
		static void Postfix(UITooltip __instance) {
			TooltipIcons.Refresh(__instance);
		}
	}
}
