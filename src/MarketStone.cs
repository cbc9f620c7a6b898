/*
 * Registers a buildable Market Stone piece, cloned from the game's guard stone with its ward
 * component removed, and attaches a behaviour that decorates each placed stone and opens the
 * market panel when it is used. MarketStoneSetup.Register configures the prefab once: its cost,
 * the restyle call and a red light. Each placed copy then runs MarketStone.Start, which builds a
 * floating gold coin with dollar-sign faces, orbiting item models and a gold particle sparkle;
 * Update animates these every frame. The coin mesh lookup and the gold and dollar materials are
 * static caches, filled lazily and shared by every stone. Only the local player can interact, and
 * doing so hands the stone to MarketPanel.Open.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Selnovia
{
    public static class MarketStoneSetup
    {
        public const string Prefab = "CB_MarketStone";

        /// <summary>
        /// Shared by the restyle call and the prefab's light, so both glow the same red.
        /// </summary>
        public static readonly Color Red = new Color(1f, 0.18f, 0.12f);

        public static void Register()
        {
            var def = new PieceConfig();
            def.Name = "Market Stone";
            def.Description = "Opens the global market: buy and sell with every Viking on the server.";
            def.PieceTable = "Hammer";
            def.Category = "Misc";
            def.CraftingStation = "piece_workbench";
            // The fourth argument is Jotunn's recover flag, so the Coins are the only cost not
            // returned when the piece is deconstructed.
            def.Requirements = new[] {
                new RequirementConfig("Stone",       20, 0, true),
                new RequirementConfig("FineWood",    10, 0, true),
                new RequirementConfig("Coins",       50, 0, false),
                new RequirementConfig("SurtlingCore", 2, 0, true)
            };
            var piece = new CustomPiece(Prefab, "guard_stone", def);
            var pg = piece.PiecePrefab;
            // The clone keeps the guard stone's PrivateArea; it is removed so the stone no longer
            // acts as a ward. The marker and effect objects are handled first, because the area's
            // references to them are lost once it is destroyed.
            var area = pg.GetComponent<PrivateArea>();
            if (area != null)
            {
                if (area.m_areaMarker != null) UnityEngine.Object.DestroyImmediate(area.m_areaMarker.gameObject);
                if (area.m_enabledEffect != null) area.m_enabledEffect.SetActive(false);
                if (area.m_inRangeEffect != null) area.m_inRangeEffect.SetActive(false);
                if (area.m_connectEffect != null) area.m_connectEffect.SetActive(false);
                UnityEngine.Object.DestroyImmediate(area);
            }
            // A restyle failure is only logged, so the piece is still registered in its base look.
            try { ShrineLook.Restyle(pg, Red); }
            catch (Exception e) { Plugin.Log.LogWarning("Market Stone restyle: " + e.Message); }

            // Child light about head height on the column, with shadows off to keep its cost low.
            var lg = new GameObject("cb_market_light");
            lg.transform.SetParent(pg.transform, false);
            lg.transform.localPosition = Vector3.up * 1.6f;
            var li = lg.AddComponent<Light>();
            li.color = Red; li.range = 3.5f; li.intensity = 0.9f;
            li.shadows = LightShadows.None;

            // Added to the prefab itself, so every placed stone and the placement ghost carry it.
            pg.AddComponent<MarketStone>();
            PieceManager.Instance.AddPiece(piece);
            Plugin.Log.LogInfo("Market Stone registered");
        }
    }

    public class MarketStone : MonoBehaviour, Interactable, Hoverable
    {
        // A gold coin floating above the stone, with wares orbiting it.
        private Transform m_bigCoin;
        /// <summary>
        /// Random phase of 0 to 10 seconds, so stones placed near each other do not bob and spin in
        /// step.
        /// </summary>
        private float m_seed;
        /// <summary>
        /// The wares that were actually built; it holds fewer than four when an item prefab is
        /// missing.
        /// </summary>
        private readonly List<Transform> m_orbit = new List<Transform>();

        private static Mesh s_coinMesh;
        private static Material[] s_coinMats;
        /// <summary>
        /// Set once CoinModel has searched, so a failed search is not repeated for later stones.
        /// </summary>
        private static bool s_looked;
        private static Material s_gold;
        private static Material s_dollar;

        private void Start()
        {
            // The placement ghost gets no effects.
            if (Player.IsPlacementGhost(gameObject)) return;
            m_seed = UnityEngine.Random.value * 10f;
            try { BuildFx(); }
            catch (Exception e) { Plugin.Log.LogWarning("Market Stone effects: " + e.Message); }
        }

        /// <summary>
        /// Draws a dollar sign into a 128×128 texture once and caches the resulting material.
        /// </summary>
        private static Material DollarMat()
        {
            if (s_dollar != null) return s_dollar;
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // Maps pixel centres onto −1..1: x=0 gives about −0.992 and x=127 about
                    // +0.992, so the glyph is centred.
                    float u = (x + 0.5f) / 128f * 2f - 1f, v = (y + 0.5f) / 128f * 2f - 1f;
                    // The vertical stroke, 0.065 half-width, reaching to 0.86 above and below the
                    // centre.
                    bool ink = Mathf.Abs(u) < 0.065f && Mathf.Abs(v) < 0.86f;
                    // S-curves: upper right-open arc, lower left-open
                    float r1 = Mathf.Abs(Mathf.Sqrt(u * u + (v - 0.32f) * (v - 0.32f)) - 0.32f);
                    float a1 = Mathf.Atan2(v - 0.32f, u) * Mathf.Rad2Deg; if (a1 < 0) a1 += 360f;
                    // Ring of radius 0.32 around v=0.32, drawn only between 25° and 270°, leaving
                    // a gap from 270° round to 25°.
                    if (r1 < 0.065f && a1 >= 25f && a1 <= 270f) ink = true;
                    float r2 = Mathf.Abs(Mathf.Sqrt(u * u + (v + 0.32f) * (v + 0.32f)) - 0.32f);
                    float a2 = Mathf.Atan2(v + 0.32f, u) * Mathf.Rad2Deg; if (a2 < 0) a2 += 360f;
                    // Lower ring around v=−0.32, drawn from 205° round through 0° to 90°, leaving
                    // its 90°–205° side open.
                    if (r2 < 0.065f && ((a2 >= 205f) || (a2 <= 90f))) ink = true;
                    // Brown ink on a transparent background, which the Sprites/Default shader
                    // draws with alpha.
                    tex.SetPixel(x, y, ink ? new Color(0.45f, 0.22f, 0.02f, 1f) : Color.clear);
                }
            // Uploads the SetPixel writes to the GPU; without it the texture stays blank.
            tex.Apply();
            s_dollar = new Material(Shader.Find("Sprites/Default")) { mainTexture = tex, name = "cb_market_dollar" };
            return s_dollar;
        }

        /// <summary>
        /// Copies the first material of the coin item when CoinModel found one, otherwise starts
        /// from Standard. The result is cached, so CoinModel must run before the first call or the
        /// fallback is kept for good.
        /// </summary>
        private static Material GoldMat()
        {
            if (s_gold != null) return s_gold;
            var src = (s_coinMats != null && s_coinMats.Length > 0) ? s_coinMats[0] : null;
            s_gold = src != null ? new Material(src) : new Material(Shader.Find("Standard"));
            s_gold.name = "cb_market_gold";
            // the coin turns in any light, so it always reads as brushed gold
            if (s_gold.HasProperty("_Color")) s_gold.SetColor("_Color", new Color(1f, 0.82f, 0.35f));
            // Emission only shows once the _EMISSION keyword is enabled.
            if (s_gold.HasProperty("_EmissionColor")) { s_gold.EnableKeyword("_EMISSION"); s_gold.SetColor("_EmissionColor", new Color(0.55f, 0.38f, 0.08f)); }
            if (s_gold.HasProperty("_Metallic")) s_gold.SetFloat("_Metallic", 0.8f);
            if (s_gold.HasProperty("_Glossiness")) s_gold.SetFloat("_Glossiness", 0.75f);
            return s_gold;
        }

        /// <summary>
        /// Finds the largest mesh on the Coins item by bounds diagonal, keeping its mesh and
        /// materials.
        /// </summary>
        private static void CoinModel()
        {
            if (s_looked) return;
            s_looked = true;
            // ObjectDB can be absent, and then the search ends with nothing cached.
            var coin = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            if (coin == null) return;
            // the coin's big flat disc mesh, with its brushed gold
            float best = 0f;
            foreach (var mf in coin.GetComponentsInChildren<MeshFilter>(true))
            {
                var mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || mf.sharedMesh == null) continue;
                // Squared length compares diagonals without a square root.
                float bs = mf.sharedMesh.bounds.size.sqrMagnitude;
                if (bs <= best) continue;
                best = bs; s_coinMesh = mf.sharedMesh; s_coinMats = mr.sharedMaterials;
            }
        }

        // A standing coin: a flattened cylinder tipped onto its face.
        private Transform Coin(string name, float size)
        {
            var root = new GameObject(name);
            root.transform.SetParent(transform, false);
            var disc = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            UnityEngine.Object.Destroy(disc.GetComponent<Collider>());
            disc.transform.SetParent(root.transform, false);
            // Unity's cylinder is 1 wide and 2 tall, so size 0.7 gives a 0.7 disc 0.07 thick.
            disc.transform.localScale = new Vector3(size, size * 0.05f, size);
            // Tips the axis onto local z, so the faces point along z, where the dollar quads sit.
            disc.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            var mr = disc.GetComponent<Renderer>();
            mr.sharedMaterial = GoldMat();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return root.transform;
        }

        // A ware on display: the live item prefab with its components stripped,
        // its particles dropped, and its mesh shrunk at its own centre to fit.
        private Transform Ware(string prefab, float size)
        {
            var src = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (src == null) return null;
            // The source is deactivated so the copy is made inactive and its gameplay components
            // do not wake up; finally restores the source even if Instantiate throws.
            bool wasOn = src.activeSelf;
            src.SetActive(false);
            GameObject model;
            try { model = UnityEngine.Object.Instantiate(src, transform); }
            finally { src.SetActive(wasOn); }
            model.name = "cb_market_ware_" + prefab;
            // everything but transforms, meshes, renderers and LOD groups goes
            for (int pass = 0; pass < 3; pass++)
                foreach (var c in model.GetComponentsInChildren<Component>(true))
                {
                    // Runs three passes because a component that others require cannot be removed
                    // until they are gone; failures are ignored and retried on the next pass.
                    if (c == null || c is Transform || c is MeshFilter || c is Renderer || c is LODGroup) continue;
                    try { UnityEngine.Object.DestroyImmediate(c); } catch { }
                }
            // Particle renderers are Renderers, so the passes kept them; they are removed here.
            foreach (var ps in model.GetComponentsInChildren<ParticleSystemRenderer>(true))
                UnityEngine.Object.DestroyImmediate(ps);
            // shrink around the mesh's own centre
            model.transform.localRotation = Quaternion.identity;
            model.transform.localScale = Vector3.one;
            // Safe to activate now, since only the visual components remain.
            model.SetActive(true);
            var pivot = new GameObject("cb_market_ware");
            pivot.transform.SetParent(transform, false);
            // Keeps the world placement so the bounds below are measured from the model's current
            // pose.
            model.transform.SetParent(pivot.transform, true);
            // Bounds of every visible mesh, gathered in pivot space.
            Bounds b = default; bool first = true;
            foreach (var mf in model.GetComponentsInChildren<MeshFilter>())
            {
                // Disabled renderers, such as hidden variants, are ignored so they do not inflate
                // the size.
                if (mf.sharedMesh == null || mf.GetComponent<Renderer>() == null || !mf.GetComponent<Renderer>().enabled) continue;
                mf.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                var mb = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // The bits of i pick each corner's signs: i=5 sets bits 1 and 4, giving (+x,
                    // −y, +z).
                    var corner = mb.center + Vector3.Scale(mb.extents, new Vector3(
                        (i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    // Mesh space to world to pivot space, so child offsets and scales are
                    // included.
                    var w = pivot.transform.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    if (first) { b = new Bounds(w, Vector3.zero); first = false; } else b.Encapsulate(w);
                }
            }
            // With no visible mesh there is nothing to show, so both objects go and the caller
            // skips this ware.
            if (first) { UnityEngine.Object.Destroy(model); UnityEngine.Object.Destroy(pivot); return null; }
            // Fits the longest side to size: a 2.0 long sword with size 1.0 scales by 0.5. The
            // 0.01 floor stops a tiny model from exploding the scale.
            float scale = size / Mathf.Max(0.01f, Mathf.Max(b.size.x, b.size.y, b.size.z));
            model.transform.localScale = model.transform.localScale * scale;
            // Moving by −centre before scaling puts the mesh centre on the pivot, so spinning
            // turns it in place.
            model.transform.localPosition = (model.transform.localPosition - b.center) * scale;
            return pivot.transform;
        }

        private void BuildFx()
        {
            CoinModel();
            // the column's height, from its mesh bounds (local space)
            float height = 2.6f;
            // The height starts at 2.6 and only grows; particle renderers are skipped so their
            // bounds do not count.
            foreach (var r in GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer) continue;
                height = Mathf.Max(height, transform.InverseTransformPoint(r.bounds.max).y);
            }

            // the great gold coin above the stone
            m_bigCoin = Coin("cb_market_coin", 0.7f);
            // The coin sits at a fixed 2.9; the measured height places only the sparkle emitter.
            m_bigCoin.localPosition = Vector3.up * 2.9f;
            // a warm lamp inside the coin
            var lg = new GameObject("glow"); lg.transform.SetParent(m_bigCoin, false);
            var li = lg.AddComponent<Light>();
            li.type = LightType.Point; li.color = new Color(1f, 0.78f, 0.3f);
            li.range = 4f; li.intensity = 1.2f; li.shadows = LightShadows.None;
            // the wares, orbiting the coin
            foreach (var entry in new (string prefab, float size)[] {
                ("Hammer", 0.75f), ("SwordIron", 1.0f), ("Iron", 0.55f), ("CB_SoulCore", 0.38f) })
            {
                // Missing items are skipped, and Update spaces whatever remains evenly.
                var ware = Ware(entry.prefab, entry.size);
                if (ware != null) m_orbit.Add(ware);
            }
            // dollar signs on the coin's front and back
            foreach (int side in new int[] { 1, -1 })
            {
                var mk = GameObject.CreatePrimitive(PrimitiveType.Quad);
                UnityEngine.Object.Destroy(mk.GetComponent<Collider>());
                mk.transform.SetParent(m_bigCoin, false);
                // The disc is 0.035 thick on each side, so quads at ±0.04 sit just outside it; the
                // back quad is turned 180° so each faces away from the coin.
                mk.transform.localPosition = new Vector3(0f, 0f, -0.04f * side);
                mk.transform.localRotation = side > 0 ? Quaternion.identity : Quaternion.Euler(0f, 180f, 0f);
                mk.transform.localScale = Vector3.one * 0.55f;
                var mr = mk.GetComponent<Renderer>();
                mr.sharedMaterial = DollarMat();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            // gold motes drifting up and around the coin
            var g = new GameObject("cb_market_sparkle"); g.SetActive(false);
            // The object was made inactive so every setting is in place before playOnAwake starts
            // the system.
            g.transform.SetParent(transform, false);
            g.transform.localPosition = Vector3.up * (height * 0.5f);
            var ps = g.AddComponent<ParticleSystem>();
            var main = ps.main; main.loop = true; main.playOnAwake = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 2.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.12f);
            main.maxParticles = 40;
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.85f, 0.3f, 0.9f), new Color(1f, 0.6f, 0.15f, 0.8f));
            // Negative gravity makes the motes drift slowly upward.
            main.gravityModifier = -0.05f;
            var emission = ps.emission; emission.rateOverTime = 10f;
            var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Circle;
            // Turns the emitter circle flat, so motes spawn in a horizontal ring of radius 0.9.
            shape.radius = 0.9f; shape.rotation = new Vector3(-90f, 0f, 0f);
            var col = ps.colorOverLifetime; col.enabled = true;
            var gr = new Gradient();
            // Alpha fades in over the first fifth of each mote's life and out by its end.
            gr.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                       new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
            col.color = gr;
            g.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Sprites/Default"))
            { mainTexture = MythicLights.GlowTex(), name = "cb_market_sparkle" };
            // Activating starts playback with the finished settings.
            g.SetActive(true);
        }

        private void Update()
        {
            // Stays idle for the ghost or when BuildFx failed before the coin existed.
            if (m_bigCoin == null) return;
            float t = Time.time + m_seed;
            var p = m_bigCoin.localPosition;
            // Removes last frame's sine term and adds this frame's, so the coin bobs ±0.12 around
            // 2.9 without storing a base height.
            p.y = p.y - Mathf.Sin((t - Time.deltaTime) * 1.4f) * 0.12f + Mathf.Sin(t * 1.4f) * 0.12f;
            m_bigCoin.localPosition = p;
            // A full turn about every 5.1 seconds at 70° per second.
            m_bigCoin.localRotation = Quaternion.Euler(0f, t * 70f, 0f);
            for (int i = 0; i < m_orbit.Count; i++)
            {
                // Even spacing: four wares are 90° apart, circling at 0.9 radians per second.
                float a = t * 0.9f + i * (Mathf.PI * 2f / m_orbit.Count);
                // Radius 1.1, half a unit below the coin's current height, with a ±0.15 bob offset
                // by index.
                m_orbit[i].localPosition = new Vector3(
                    Mathf.Cos(a) * 1.1f,
                    p.y - 0.5f + Mathf.Sin(t * 2f + i) * 0.15f,
                    Mathf.Sin(a) * 1.1f);
                m_orbit[i].localRotation = Quaternion.Euler(0f, t * 160f + i * 40f, 0f);
            }
        }

        public string GetHoverName() { return "Market Stone"; }
        public float GetHoverOffset() { return 0f; }
        public string GetHoverText()
        {
            // Localize replaces $KEY_Use with the player's bound use key.
            return Localization.instance.Localize(
                "<color=#ff6655>Market Stone</color>\n[<color=yellow><b>$KEY_Use</b></color>] Open the market");
        }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held key is ignored, so holding it does not reopen the panel every frame.
            if (hold) return false;
            var player = user as Player;
            // Only the local player opens the panel.
            if (player == null || player != Player.m_localPlayer) return false;
            MarketPanel.Open(this);
            return true;
        }
        /// <summary>
        /// Items cannot be used on the stone.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
