using System.Collections.Generic;
using UnityEngine;

namespace Selnovia {
	/// <summary>
	/// Shows the bound thunder stag's growth on its body: its materials follow its evolution stage,
	/// the antlers grow in with each stage, and its particle effects, lights and boss ornaments only
	/// show once it is fully evolved.
	/// </summary>
	public class StagLook : MonoBehaviour {
		readonly List<GameObject> m_bossFx = new List<GameObject>();
		readonly List<Transform> m_antlers = new List<Transform>();
		readonly List<Vector3> m_antlerScale = new List<Vector3>();
		Character m_character;
		/// <summary>
		/// Starts below any real stage so the first Update always applies the look, and LateUpdate
		/// leaves the antlers alone until then.
		/// </summary>
		int m_stage = -1;
		float m_next;

		void Awake() {
			m_character = GetComponent<Character>();
			// the boss effects: particles, the chains and shedding meshes, and the lights
			foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
				m_bossFx.Add(ps.gameObject);
			foreach (SkinnedMeshRenderer smr in GetComponentsInChildren<SkinnedMeshRenderer>(true))
				if (smr.name == "chains" || smr.name == "Shedding") m_bossFx.Add(smr.gameObject);
			foreach (Light lt in GetComponentsInChildren<Light>(true)) m_bossFx.Add(lt.gameObject);
			// the topmost antler bones, with their full-grown scale
			foreach (Transform t in GetComponentsInChildren<Transform>(true))
				if (ThunderStag.Antler(t.name)) {
					// Only the topmost bone of each antler chain is kept, because scaling a parent
					// already scales its children; scaling the nested bones too would compound the
					// shrink.
					if (t.parent == null || !ThunderStag.Antler(t.parent.name)) { m_antlers.Add(t); m_antlerScale.Add(t.localScale); }
				}
		}

		static bool OnHead(Transform t) {
			for (; t != null; t = t.parent) {
				string n = t.name.ToLowerInvariant();
				if (n.Contains("eye") || n.Contains("head")) return true;
			}
			return false;
		}

		void Update() {
			if (m_character == null || Time.time < m_next) return;
			m_next = Time.time + 0.5f; // the aspect set changes rarely - no need to check every frame
			int stage = Evolution.StageOf(m_character);
			// Effects and materials are reapplied only when the stage changes, not on every
			// half-second check.
			if (stage == m_stage) return;
			m_stage = stage;
			bool full = stage >= 3;
			foreach (var go in m_bossFx) if (go != null) go.SetActive(full);
			if (m_character.m_visual != null) {
				foreach (Renderer r in m_character.m_visual.GetComponentsInChildren<Renderer>(true)) {
					if (r is ParticleSystemRenderer) continue;
					Material[] mats = r.sharedMaterials;
					bool changed = false;
					for (int i = 0; i < mats.Length; i++) {
						Material m = ThunderStag.BaseMaterial(mats[i], stage);
						if (m != mats[i]) { mats[i] = m; changed = true; }
					}
					// sharedMaterials hands back an array copy, so edits only take effect when it
					// is assigned back.
					if (changed) r.sharedMaterials = mats;
				}
			}
			// fully grown: the antlers go back to their own scale; below that LateUpdate holds a smaller one
			if (full)
				for (int i = 0; i < m_antlers.Count; i++) if (m_antlers[i] != null) m_antlers[i].localScale = m_antlerScale[i];
		}

		void LateUpdate() {
			if (m_stage < 0 || m_stage >= 3) return;
			// the animation drives the bone transforms; setting the scale after it keeps the antlers small
			float scale = m_stage == 2 ? 0.75f : 0.55f;
			for (int i = 0; i < m_antlers.Count; i++) if (m_antlers[i] != null) m_antlers[i].localScale = m_antlerScale[i] * scale;
		}
	}
}
