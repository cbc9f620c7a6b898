using System;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Selnovia {
	/// <summary>
	/// Town Shrine: a placeable piece built on the guard stone, dressed as a Vegvisir runestone, that
	/// holds bound cores in a container so their creatures settle around it.
	/// </summary>
	public static class TownShrineSetup {
		public const string Prefab = "CB_TownShrine";
		/// <summary>
		/// Holds 1.25 until Register sets it: 1.9 for the runestone, 1.25 for the plain ward.
		/// </summary>
		public static float Size = 1.25f;

		/// <summary>
		/// Dresses the shrine as a runestone: hides the ward's rendering, then builds a copy of a
		/// Vegvisir's mesh and collider parts under the shrine object, scales it to 4.2 m and sits its
		/// bottom on the ground. Returns false (ward look kept) if no part was copied.
		/// </summary>
		static bool UseRunestone(GameObject go) {
			GameObject src = null;
			// The list order is the preference; the first prefab found is used.
			foreach (string vn in new[] { "Vegvisir_Eikthyr", "Vegvisir", "Vegvisir_GDKing", "Vegvisir_Bonemass", "Vegvisir_DragonQueen" })
				if ((src = PrefabManager.Instance.GetPrefab(vn)) != null) break;
			if (src == null) { // no vanilla vegvisir prefab at all: the ward look is all there is
				Plugin.Log.LogWarning("Town Shrine: no Vegvisir model found, keeping the ward look");
				return false;
			}
			// The ward's renderers go off (its collider stays); particle renderers are left alone.
			foreach (var rend in go.GetComponentsInChildren<Renderer>(true))
				if (!(rend is ParticleSystemRenderer)) rend.enabled = false;
			var copy = new GameObject("cb_runestone");
			copy.transform.SetParent(go.transform, false);
			// each part is placed by its transform relative to the Vegvisir's root
			int parts = 0;
			foreach (var mf in src.GetComponentsInChildren<MeshFilter>(true)) {
				var rend = mf.GetComponent<MeshRenderer>();
				// Parts without a renderer or mesh are skipped and not counted in parts.
				if (rend == null || mf.sharedMesh == null) continue;
				var t = new GameObject(mf.name);
				t.transform.SetParent(copy.transform, false);
				t.transform.localPosition = src.transform.InverseTransformPoint(mf.transform.position);
				t.transform.localRotation = Quaternion.Inverse(src.transform.rotation) * mf.transform.rotation;
				t.transform.localScale = mf.transform.lossyScale;
				// Mesh and materials are shared with the Vegvisir, not duplicated.
				t.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
				t.AddComponent<MeshRenderer>().sharedMaterials = rend.sharedMaterials;
				parts++;
			}
			// The physical side of the same stone: the vegvisir's own solid colliders on the shrine's
			// layer. Trigger colliders are not stone.
			foreach (var col in src.GetComponentsInChildren<Collider>(true)) {
				if (col.isTrigger) continue;
				var t = new GameObject("cb_runestone_col");
				t.transform.SetParent(copy.transform, false);
				t.transform.localPosition = src.transform.InverseTransformPoint(col.transform.position);
				t.transform.localRotation = Quaternion.Inverse(src.transform.rotation) * col.transform.rotation;
				t.transform.localScale = col.transform.lossyScale;
				// Colliders take the shrine's layer so they collide like its own.
				t.layer = go.layer;
				// Only mesh, box and capsule colliders are reproduced.
				if (col is MeshCollider mc) t.AddComponent<MeshCollider>().sharedMesh = mc.sharedMesh;
				else if (col is BoxCollider bcol) { var b = t.AddComponent<BoxCollider>(); b.center = bcol.center; b.size = bcol.size; }
				else if (col is CapsuleCollider ccol) { var c = t.AddComponent<CapsuleCollider>(); c.center = ccol.center; c.radius = ccol.radius; c.height = ccol.height; c.direction = ccol.direction; }
			}
			// FIT: the copy's aggregate mesh bounds, measured in the copy's frame, are scaled to the
			// target height, then its bottom is sat on the ground.
			var agg = new Bounds();
			bool any = false;
			// Collider children carry no MeshFilter, so only the mesh parts are measured.
			foreach (var mf in copy.GetComponentsInChildren<MeshFilter>(true)) {
				var lb = mf.sharedMesh.bounds;
				var size = Vector3.Scale(lb.size, mf.transform.localScale);
				var box = new Bounds(mf.transform.localPosition + Vector3.Scale(lb.center, mf.transform.localScale), size);
				// The first box replaces the default Bounds, which sits at the origin and would
				// otherwise be included.
				if (!any) { agg = box; any = true; } else agg.Encapsulate(box);
			}
			// A raw height of 3.0 gives fit 1.4; a height at or below 0.01 keeps scale 1 rather
			// than dividing by it.
			float fit = any && agg.size.y > 0.01f ? 4.2f / agg.size.y : 1f;
			copy.transform.localScale = Vector3.one * fit;
			// The lowest point lies at agg.min.y * fit; a min.y of -0.5 at fit 1.4 lifts the copy
			// by 0.7, so its bottom is at 0.
			if (any) copy.transform.localPosition = new Vector3(0f, -agg.min.y * fit, 0f);
			Plugin.Log.LogInfo($"Town Shrine uses the {src.name} runestone ({parts} meshes, raw height {agg.size.y:0.00} m, x{fit:0.0})");
			// False when no mesh was copied, even if colliders were.
			return parts > 0;
		}

		public static void Register() {
			var chest = PrefabManager.Instance.GetPrefab("piece_chest_wood");
			var piece = new CustomPiece(Prefab, "guard_stone", new PieceConfig {
				Name = "Town Shrine",
				Description = "Place bound Soul Cores inside: their creatures settle around the shrine and work for the town.",
				PieceTable = "Hammer",
				Category = "Misc",
				CraftingStation = "piece_workbench",
				Requirements = new[] {
					new RequirementConfig("Stone", 30, 0, true),
					new RequirementConfig("Wood", 20, 0, true),
					new RequirementConfig("GreydwarfEye", 10, 0, true),
					new RequirementConfig("Resin", 10, 0, true)
				}
			});
			var shrine = piece.PiecePrefab;
			// a vegvisir's runestone when the prefab is there; otherwise the plain ward at 2.5x size
			bool runestone = UseRunestone(shrine);
			// Without the runestone the ward itself is enlarged instead.
			if (!runestone) shrine.transform.localScale = Vector3.one * 2.5f;
			Size = runestone ? 1.9f : 1.25f;
			// the ward's claim marker, area effects and build protection come off
			var pa = shrine.GetComponent<PrivateArea>();
			if (pa != null) {
				// DestroyImmediate so the parts are gone before the piece is registered below.
				if (pa.m_areaMarker != null) UnityEngine.Object.DestroyImmediate(pa.m_areaMarker.gameObject);
				if (pa.m_enabledEffect != null) pa.m_enabledEffect.SetActive(false);
				if (pa.m_inRangeEffect != null) pa.m_inRangeEffect.SetActive(false);
				if (pa.m_connectEffect != null) pa.m_connectEffect.SetActive(false);
				UnityEngine.Object.DestroyImmediate(pa);
			}
			// A restyle failure is only logged; the shrine is registered regardless.
			try { ShrineLook.Restyle(shrine, ShrineLook.Gold); } catch (Exception e) { Plugin.Log.LogWarning("Town Shrine restyle failed: " + e.Message); }
			// the monument around the shrine; runestone case only
			if (runestone) {
				try { ShrineMonument.Build(shrine); } catch (Exception e) { Plugin.Log.LogWarning("Town Shrine monument failed: " + e); }
			}
			var cont = shrine.AddComponent<Container>();
			cont.m_name = "Town Shrine";
			cont.m_width = 4; cont.m_height = 2; // like a default chest
			// borrow the vanilla chest's background and open/close effects
			var wood = chest != null ? chest.GetComponent<Container>() : null;
			// Without the vanilla chest the container keeps its default background and effects.
			if (wood != null) { cont.m_bkg = wood.m_bkg; cont.m_openEffects = wood.m_openEffects; cont.m_closeEffects = wood.m_closeEffects; }
			shrine.AddComponent<TownShrine>();

			// a cheap non-shadow-casting light so the shrine doesn't read as a dark stone in the dark
			var lightGo = new GameObject("cb_town_light");
			lightGo.transform.SetParent(shrine.transform, false);
			// the runestone is taller: light higher up
			lightGo.transform.localPosition = Vector3.up * (runestone ? 2.6f : 1.6f);
			var light = lightGo.AddComponent<Light>();
			light.color = ShrineLook.Gold;
			light.range = 6f;
			light.intensity = 1.3f;
			light.shadows = LightShadows.None;

			// Registered last, after every change to the prefab.
			PieceManager.Instance.AddPiece(piece);
			Plugin.Log.LogInfo("Town Shrine registered");
		}
	}
}
