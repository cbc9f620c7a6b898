/*
 * Builds the throwable Soul Core items, their shared projectile and the Soul Shrine piece from
 * vanilla prefabs once those prefabs exist. SoulCoreItems.Register clones the bomb projectile and
 * swaps in the surtling core's mesh. It then makes one empty core per tier plus a filled core,
 * each with the bomb's throw settings, a core-shaped hand model, a glow light and skin icons.
 * BuildProjectile also stores the core mesh and materials that MakeCoreVisual needs, so it has to
 * run first. SoulShrineSetup turns a guard stone clone into a three-slot container with a
 * SoulShrine component and a light.
 */
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Selnovia
{
    // Soul Cores: a throwable core (SurtlingCore mesh) that binds the next creature it knocks out.
    public static class SoulCoreItems
    {
        public const string EmptyName = "CB_SoulCore";
        public const string FilledName = "CB_SoulSelnoVia";

        // mesh and materials of the core, taken from the finished projectile
        public static Mesh CoreMesh;
        /// <summary>
        /// Stay null if the projectile has no rendered mesh, and MakeCoreVisual then builds a glow
        /// with no model.
        /// </summary>
        public static Material[] CoreMaterials;
        /// <summary>
        /// Created once on first use and shared by every trail.
        /// </summary>
        static Material s_trailMat;
        /// <summary>
        /// Orange colour shared by every glow light the core items add.
        /// </summary>
        public static readonly Color CoreGlow = new Color(1f, 0.55f, 0.15f);

        /// <summary>
        /// Every core item throws the same projectile object, so the skin component added to it at
        /// the end covers all tiers.
        /// </summary>
        public static void Register()
        {
            try
            {
                var surtling = PrefabManager.Instance.GetPrefab("SurtlingCore"); // the core mesh
                var bomb = PrefabManager.Instance.GetPrefab("BombOoze");         // its throw behaviour and the hand pose
                if (surtling == null || bomb == null)
                {
                    Plugin.Log.LogError("SurtlingCore or BombOoze prefab missing; Soul Cores not registered");
                    return;
                }
                var bShared = bomb.GetComponent<ItemDrop>().m_itemData.m_shared;
                var projectile = BuildProjectile(bShared.m_attack.m_attackProjectile, surtling);
                // A skin build failure is logged and registration goes on; ApplySkins then returns
                // early if no usable icons come out of it.
                try { CoreSkins.Build(surtling); }
                catch (System.Exception e) { Plugin.Log.LogError("core skins: " + e); }
                foreach (var tier in CoreTiers.All)
                {
                    var recipe = new Jotunn.Configs.RequirementConfig[tier.Recipe.Length];
                    for (var i = 0; i < recipe.Length; i++) recipe[i] = new Jotunn.Configs.RequirementConfig(tier.Recipe[i].Item1, tier.Recipe[i].Item2, 0, true);
                    // Tiers below the top one name the biome of the next level as their reach; the
                    // last tier in CoreTiers.All reads "any creature".
                    var reach = tier.Level < CoreTiers.All.Count
                        ? $"up to {CoreTiers.BiomeName(tier.Level + 1)} creatures (best on {tier.Biome} and below)"
                        : "any creature";
                    var cfg = new Jotunn.Configs.ItemConfig
                    {
                        Name = tier.Name,
                        Description = $"A {tier.Biome} Soul Core. Throw it at a weakened creature to bind its spirit. Holds {reach}.",
                        CraftingStation = tier.Station,
                        Amount = 1,
                        Requirements = recipe,
                    };
                    var item = new Jotunn.Entities.CustomItem(tier.Prefab, "SurtlingCore", cfg);
                    // Empty cores stack to 20 and the filled core to 1.
                    MakeThrowable(item.ItemDrop.m_itemData.m_shared, bShared, projectile, 20);
                    // AddHandModel must come before ApplySkins, because ApplySkins finds the new
                    // "attach" child that AddHandModel creates.
                    AddHandModel(item.ItemPrefab, bomb, surtling);
                    AddGlow(item.ItemPrefab, 1.2f);
                    ApplySkins(item, new[] { CoreSkins.Icons[tier.Skin] }, tier.Skin);
                    ItemManager.Instance.AddItem(item);
                }
                var filled = new Jotunn.Entities.CustomItem(FilledName, "SurtlingCore",
                    new Jotunn.Configs.ItemConfig { Name = "Bound Soul Core", Description = "Something stirs inside. Throw it to call your companion out." });
                MakeThrowable(filled.ItemDrop.m_itemData.m_shared, bShared, projectile, 1);
                AddHandModel(filled.ItemPrefab, bomb, surtling);
                AddGlow(filled.ItemPrefab, 2.5f);
                // The filled core gets every skin icon as a variant and keeps the default base
                // skin of 0.
                ApplySkins(filled, CoreSkins.Icons);
                ItemManager.Instance.AddItem(filled);
                projectile.AddComponent<CoreSkin>();
                Plugin.Log.LogInfo("Soul Cores registered");
            }
            finally
            {
                // one registration pass is enough; the event fires again every time you switch character
                PrefabManager.OnVanillaPrefabsAvailable -= Register;
            }
        }

        // The item gets the given icons as its variants and a skin component on itself and its hand model.
        static void ApplySkins(Jotunn.Entities.CustomItem item, Sprite[] icons, int baseSkin = 0)
        {
            // A missing or empty icon set leaves the item without variants or skin components.
            if (icons == null || icons.Length == 0 || icons[0] == null) return;
            var s = item.ItemDrop.m_itemData.m_shared;
            // The array is cloned so the item's icon list is separate from the one passed in.
            s.m_icons = (Sprite[])icons.Clone();
            s.m_variants = icons.Length;
            item.ItemPrefab.AddComponent<CoreSkin>().BaseSkin = baseSkin;
            var hand = item.ItemPrefab.transform.Find("attach");
            if (hand != null) hand.gameObject.AddComponent<CoreSkin>().BaseSkin = baseSkin;
        }

        /// <summary>
        /// Copies the bomb's item type, animation, skill and attacks, then points both attacks at
        /// the core projectile. Damage, force, durability and status effect are cleared, so a
        /// thrown core has no combat effect from the item itself.
        /// </summary>
        static void MakeThrowable(ItemDrop.ItemData.SharedData s, ItemDrop.ItemData.SharedData bomb, GameObject projectile, int stack)
        {
            s.m_itemType = bomb.m_itemType;
            s.m_animationState = bomb.m_animationState;
            s.m_skillType = bomb.m_skillType;
            s.m_equipDuration = bomb.m_equipDuration;
            s.m_attack = bomb.m_attack.Clone();
            s.m_attack.m_attackProjectile = projectile;
            // The primary throw uses up the core from the stack.
            s.m_attack.m_consumeItem = true;
            s.m_secondaryAttack = bomb.m_secondaryAttack.Clone();
            s.m_secondaryAttack.m_attackProjectile = projectile;
            s.m_damages = new HitData.DamageTypes(); // the projectile does nothing on its own
            s.m_attackForce = 0f;
            s.m_useDurability = false;
            s.m_maxStackSize = stack;
            s.m_teleportable = true;
            s.m_attackStatusEffect = null;
        }

        static GameObject BuildProjectile(GameObject bombProjectile, GameObject core)
        {
            // The projectile is a clone of the bomb's, so it keeps the bomb's flight behaviour.
            var prefab = PrefabManager.Instance.CreateClonedPrefab(ProjectileName, bombProjectile);
            var proj = prefab.GetComponent<Projectile>();
            proj.m_aoe = 0f;
            proj.m_spawnOnHit = null;   // no ooze, no fire
            proj.m_randomSpawnOnHit?.Clear();
            proj.m_respawnItemOnHit = true; // a missed core drops onto the ground as an item
            // With m_respawnItemOnHit set, these flags let the item come back on terrain, on
            // characters and when the 6 s lifetime ends.
            proj.m_spawnOnTerrain = true;
            proj.m_spawnOnCharacters = true;
            proj.m_spawnOnTtl = true;
            proj.m_hitEffects = new EffectList();
            proj.m_hitWaterEffects = new EffectList();
            proj.m_statusEffect = ""; // the core's own status effect would burn the creature
            proj.m_ttl = 6f;
            SwapMesh(prefab.transform, core, "projectile");
            AddGlow(prefab, 3f);
            // Visual spin rate for the core in flight.
            proj.m_rotateVisual = 540f;
            AddTrail(prefab);
            var mf = Largest(prefab.transform);
            // Read after SwapMesh, so the largest mesh is now the core's and keeps its materials.
            if (mf != null) { CoreMesh = mf.sharedMesh; CoreMaterials = mf.GetComponent<MeshRenderer>().sharedMaterials; }
            prefab.AddComponent<SoulCoreProjectileMarker>();
            PrefabManager.Instance.AddPrefab(prefab);
            return prefab;
        }

        public const string ProjectileName = "CB_SoulCore_projectile";

        // the largest of the three extents
        static float MaxDim(Vector3 v) => Mathf.Max(v.x, Mathf.Max(v.y, v.z));

        // size of mf's mesh with the scales of its parents up to root
        static float SizeUnder(MeshFilter mf, Transform root)
        {
            // Example: a 0.5 m mesh under one child scaled 2 measures 1.0; the root's own scale is
            // left out.
            var s = mf.sharedMesh.bounds.size;
            for (Transform t = mf.transform; t != null && t != root; t = t.parent)
                s = Vector3.Scale(s, t.localScale);
            return MaxDim(s);
        }

        /// <summary>
        /// Inactive children count too; only meshes with a renderer qualify, ordered by scaled
        /// size.
        /// </summary>
        static MeshFilter Largest(Transform root) =>
            root.GetComponentsInChildren<MeshFilter>(true).Where(m => m.sharedMesh != null && m.GetComponent<MeshRenderer>() != null)
                .OrderByDescending(m => SizeUnder(m, root)).FirstOrDefault();

        // replace the model on root with core's, keeping where it hangs and how big it looks
        static void SwapMesh(Transform root, GameObject core, string what)
        {
            var target = Largest(root);
            var src = Largest(core.transform);
            if (target == null || src == null) { Plugin.Log.LogWarning($"{what}: no mesh to swap (target={target}, src={src})"); return; }
            // keep is the bomb mesh's raw extent, before any scale.
            float keep = MaxDim(target.sharedMesh.bounds.size), srcSize = MaxDim(src.sharedMesh.bounds.size), targetSize = SizeUnder(target, root);
            var tr = target.transform;
            var oldScale = tr.localScale;
            // Keep the model's centre where it was, so a core cloned off an asymmetric bomb still
            // rotates about its own middle instead of drifting away from it.
            var oldC = target.sharedMesh.bounds.center;
            // Every renderer and particle system under root is switched off; only the target's
            // renderer is turned back on after the swap.
            foreach (var r in root.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true)) ps.gameObject.SetActive(false);
            target.sharedMesh = src.sharedMesh;
            var mr = target.GetComponent<MeshRenderer>();
            mr.sharedMaterials = src.GetComponent<MeshRenderer>().sharedMaterials;
            mr.enabled = true;
            // The new scale makes the core's raw extent times its scale equal the bomb's. Example:
            // bomb 0.4, core 0.2 and old scale 1 give scale 2, so it still spans 0.4.
            if (srcSize > 0f) tr.localScale = oldScale * (keep / srcSize);
            var newC = src.sharedMesh.bounds.center;
            // In the parent's space a mesh point p sits at localPosition plus rotation times scale
            // times p. Adding the difference between the old and new scaled centres puts the
            // core's centre where the bomb's was.
            tr.localPosition += tr.localRotation * (Vector3.Scale(oldScale, oldC)
                                - Vector3.Scale(tr.localScale, newC));
            Plugin.Log.LogInfo($"{what}: centers bomb {oldC} core {newC}, offset now {tr.localPosition}");
            Plugin.Log.LogInfo($"{what}: swapped mesh on '{target.name}', bomb size {targetSize:0.000} -> core size {SizeUnder(target, root):0.000} (core mesh raw {srcSize:0.000})");
        }

        // The hand has to hold the core, not a bomb.
        static void AddHandModel(GameObject itemPrefab, GameObject bombPrefab, GameObject core)
        {
            // The vanilla hand model is renamed and hidden, so Find("attach") later returns the
            // new one.
            var old = itemPrefab.transform.Find("attach");
            if (old != null) { old.name = "attach_vanilla"; old.gameObject.SetActive(false); }
            var src = bombPrefab.transform.Find("attach");
            if (src == null) { Plugin.Log.LogWarning("BombOoze has no attach child"); return; }
            // Instantiated with the bomb hand's local placement, so the core sits in the hand the
            // way the bomb did.
            var hand = UnityEngine.Object.Instantiate(src.gameObject, itemPrefab.transform, false);
            hand.name = "attach";
            SwapMesh(hand.transform, core, itemPrefab.name + " hand");
            AddGlow(hand, 1.2f);
        }

        /// <summary>
        /// Builds a standalone core model whose largest extent equals size, centred on the returned
        /// object.
        /// </summary>
        public static GameObject MakeCoreVisual(float size, int skin = 0)
        {
            var go = new GameObject("cb_core_visual");
            if (CoreMesh != null)
            {
                var holder = new GameObject("model");
                holder.transform.SetParent(go.transform, false);
                holder.AddComponent<MeshFilter>().sharedMesh = CoreMesh;
                holder.AddComponent<MeshRenderer>().sharedMaterials = CoreMaterials;
                float d = MaxDim(CoreMesh.bounds.size);
                if (d > 0f) holder.transform.localScale = Vector3.one * (size / d);
                // The mesh centre is scaled and negated so the model sits around its parent's
                // origin. Example: size 0.3, extent 0.15 and centre (0, 0.05, 0) give scale 2 and
                // position (0, -0.1, 0).
                holder.transform.localPosition = -CoreMesh.bounds.center * (size / Mathf.Max(d, 0.0001f));
            }
            AddGlow(go, 2f);
            CoreSkin.Apply(go, skin);
            return go;
        }

        // A fading streak from the core's old place to its new one; the renderer only draws while the
        // core moves, so a resting core stays clean.
        static void AddTrail(GameObject p)
        {
            if (s_trailMat == null)
            {
                // Falls back to a second shader; if neither is found, no trail is added.
                var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Additive");
                if (sh == null) { Plugin.Log.LogWarning("no shader for the core trail"); return; }
                s_trailMat = new Material(sh);
            }
            var tr = p.AddComponent<TrailRenderer>();
            tr.sharedMaterial = s_trailMat;
            tr.time = 0.35f;
            tr.minVertexDistance = 0.05f;
            // The trail lasts 0.35 s and tapers from 0.14 to nothing at its tail.
            tr.widthCurve = new AnimationCurve(new Keyframe(0f, 0.14f), new Keyframe(1f, 0f));
            var g = new Gradient();
            // The colour runs from pale yellow to deep orange, and alpha from 0.9 to 0.
            g.SetKeys(
                new[] { new GradientColorKey(new Color(1f, 0.85f, 0.4f), 0f), new GradientColorKey(new Color(1f, 0.35f, 0.05f), 1f) },
                new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f) });
            tr.colorGradient = g;
            tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tr.receiveShadows = false;
        }

        /// <summary>
        /// Adds a shadowless point light as a child with a 2.5 range. Callers pass the strength:
        /// 1.2 for items and hands, 2 for core visuals, 2.5 for the filled core, 3 for the
        /// projectile.
        /// </summary>
        static void AddGlow(GameObject go, float intensity)
        {
            var glow = new GameObject("soulcore_glow");
            glow.transform.SetParent(go.transform, false);
            var light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = CoreGlow;
            light.range = 2.5f;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
        }
    }

    // Marker on the in-flight projectile.
    public class SoulCoreProjectileMarker : MonoBehaviour { }

    /// <summary>
    /// Registers the Soul Shrine, a container piece built on the guard stone.
    /// </summary>
    public static class SoulShrineSetup
    {
        public const string Prefab = "CB_SoulShrine";

        public static void Register()
        {
            var chest = PrefabManager.Instance.GetPrefab("piece_chest_wood");
            var cfg = new Jotunn.Configs.PieceConfig
            {
                Name = "Soul Shrine",
                Description = "Place two bound Soul Cores inside. In time their souls join and a new core forms in the empty slot.",
                PieceTable = "Hammer",
                Category = "Misc",
                CraftingStation = "piece_workbench",
                Requirements = new[]
                {
                    new Jotunn.Configs.RequirementConfig("Stone", 20, 0, true),
                    new Jotunn.Configs.RequirementConfig("GreydwarfEye", 6, 0, true),
                    new Jotunn.Configs.RequirementConfig("Resin", 6, 0, true),
                }
            };
            var piece = new Jotunn.Entities.CustomPiece(Prefab, "guard_stone", cfg);
            var go = piece.PiecePrefab;
            // Kill the territory effect before anything starts it, and take the marker stake off the model.
            var area = go.GetComponent<PrivateArea>();
            if (area != null)
            {
                // DestroyImmediate is used because these objects belong to a prefab.
                if (area.m_areaMarker != null) UnityEngine.Object.DestroyImmediate(area.m_areaMarker.gameObject);
                if (area.m_enabledEffect != null) area.m_enabledEffect.SetActive(false);
                if (area.m_inRangeEffect != null) area.m_inRangeEffect.SetActive(false);
                if (area.m_connectEffect != null) area.m_connectEffect.SetActive(false);
                UnityEngine.Object.DestroyImmediate(area);
            }
            // A failed restyle is logged and the shrine keeps the guard stone look.
            try { ShrineLook.Restyle(go); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Soul Shrine restyle failed: " + e.Message); }
            var cont = go.AddComponent<Container>();
            cont.m_name = "Soul Shrine";
            // Three slots in one row: two bound cores and one empty slot.
            cont.m_width = 3;
            cont.m_height = 1;
            // The background and open and close effects come from the wood chest when it is found;
            // otherwise the defaults stay.
            var src = chest != null ? chest.GetComponent<Container>() : null;
            if (src != null)
            {
                cont.m_bkg = src.m_bkg;
                cont.m_openEffects = src.m_openEffects;
                cont.m_closeEffects = src.m_closeEffects;
            }
            go.AddComponent<SoulShrine>();
            var glow = new GameObject("cb_shrine_light");
            glow.transform.SetParent(go.transform, false);
            // The light sits 1.6 m above the piece's origin.
            glow.transform.localPosition = Vector3.up * 1.6f;
            var light = glow.AddComponent<Light>();
            light.color = CoreSkins.Soulfire;
            light.range = 4f;
            light.intensity = 1.2f;
            light.shadows = LightShadows.None;
            PieceManager.Instance.AddPiece(piece);
            Plugin.Log.LogInfo("Soul Shrine registered");
        }
    }
}
