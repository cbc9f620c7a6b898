/*
 * Holds the island data types and the geometry helpers that place debris and sample points on an
 * island's top and underside, plus Harmony patches and interactable components that connect the
 * islands to the game. A Scattering value carries the random source, prefab pool, target island
 * and placed count by ref through Range, PlaceDebris and UndersideAt, so every draw advances one
 * shared generator. UndersideAt and SurfacePoint both walk a ray from the island centre out to the
 * distance EdgeAt gives for that angle. Each patch forwards to a SkyIsland member to build
 * islands, steer monsters, suppress enemy checks, block building, rename the minimap biome, or
 * handle keys.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
    public static partial class SkyIsland
    {
        public enum Shape { Blob, Long, Twin, Mesa, Shard }

        /// <summary>
        /// Passed by ref so that the random sequence and the placed count persist across helper
        /// calls.
        /// </summary>
        struct Scattering { public System.Random rnd; public List<GameObject> prefabs; public Island isl; public int placed; }
        /// <summary>
        /// edge is the centre-to-rim distance along angle ang, which is in radians because it feeds
        /// Cos and Sin.
        /// </summary>
        struct EdgeRay { public float edge; public float ang; }

        /// <summary>
        /// Maps NextDouble's [0,1) onto [a,b): for example, Range(0, 360) with a draw of 0.25 gives
        /// 90.
        /// </summary>
        static float Range(float a, float b, ref Scattering scatter) { return a + (float)scatter.rnd.NextDouble() * (b - a); }
        static GameObject PlaceDebris(Vector3 at, float size, ref Scattering scatter)
        {
            // prefabs must hold at least one entry; a null copy returns before anything is
            // counted.
            GameObject debris = SkyIsland.ShapeCopy(scatter.prefabs[scatter.rnd.Next(scatter.prefabs.Count)], false);
            if (debris == null) { return null; }
            // Passing false keeps local values, so the position given next is relative to the
            // island root.
            debris.transform.SetParent(scatter.isl.Root.transform, false);
            debris.transform.localPosition = at;
            debris.transform.localRotation = Quaternion.Euler(Range(0f, 360f, ref scatter), Range(0f, 360f, ref scatter), Range(0f, 360f, ref scatter));
            debris.SetActive(true);
            // span estimates the debris size in unscaled units: the largest renderer bounds
            // diagonal divided by the world x scale, with 0.001 guarding against a zero scale. A
            // diagonal of 4 at scale 2 gives a span of 2, and a target size of 3 then sets the
            // scale to 1.5.
            float span = 0f;
            Renderer[] renderers = debris.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            { span = Mathf.Max(span, renderers[i].bounds.size.magnitude / Mathf.Max(0.001f, debris.transform.lossyScale.x)); }
            // Scale is clamped to 0.1–6, and debris with a span of 0.1 or less keeps its prefab
            // scale.
            if (span > 0.1f) { debris.transform.localScale = Vector3.one * Mathf.Clamp(size / span, 0.1f, 6f); }
            Collider[] colliders = debris.GetComponentsInChildren<Collider>(true);
            // Debris is left without active colliders.
            for (int j = 0; j < colliders.Length; j++) { colliders[j].enabled = false; }
            debris.SetActive(true);
            scatter.placed++;
            return debris;
        }

        // A point on the island's underside along a ray from its centre, the surface normal there (zero when it
        // can't be snapped to the underside) and the ray's outward direction.
        static (Vector3 pos, Vector3 normal, Vector3 outward) UndersideAt(float ang, float t, ref Scattering scatter)
        {
            // The ray's rim distance is looked up once and then reused for both samples.
            EdgeRay ray = default;
            ray.ang = ang;
            ray.edge = EdgeAt(scatter.isl, ray.ang);
            Vector3 pos = RayPoint(t, ref scatter, ref ray);
            // The second sample, 0.02 further out and capped at 1, gives the tangent along the
            // ray; at t = 1 both samples coincide and the normal comes out zero before snapping.
            Vector3 next = RayPoint(Mathf.Min(1f, t + 0.02f), ref scatter, ref ray);
            Vector3 outward = new Vector3(Mathf.Cos(ray.ang), 0f, Mathf.Sin(ray.ang));
            // Cross(up, outward) is the horizontal sideways axis, so crossing the tangent with it
            // yields a normal in the ray's vertical plane.
            Vector3 normal = Vector3.Cross(next - pos, Vector3.Cross(Vector3.up, outward)).normalized;
            // Flips the normal so that it leans outward and downward, as an underside normal
            // faces.
            if (Vector3.Dot(normal, outward) + Vector3.Dot(normal, Vector3.down) < 0f) { normal = -normal; }
            // Unlike SurfacePoint, this position has no isl.Center added, and a failed snap is
            // signalled only by the zero normal.
            if (!SnapToUnderside(scatter.isl, ref pos, ref normal)) { return (pos, Vector3.zero, outward); }
            return (pos, normal, outward);
        }
        static Vector3 RayPoint(float tt, ref Scattering scatter, ref EdgeRay ray)
        {
            // tt is a fraction of the rim distance: with edge 20, tt 0.5 and ang 0, the point is
            // at x = 10, z = 0.
            float dist = ray.edge * tt;
            float x = Mathf.Cos(ray.ang) * dist;
            float z = Mathf.Sin(ray.ang) * dist;
            // The height is the top surface minus the depth at that spot, which puts the point on
            // the bottom of the island.
            return new Vector3(x, TopAt(scatter.isl, x, z, tt) - DepthAt(scatter.isl, x, z, tt), z);
        }

        // A point on the island's top along a ray from its centre, in world space, snapped onto the "Top" collider,
        // the top's normal there (zero when the snap misses) and the ray's outward direction.
        static (Vector3 pos, Vector3 normal, Vector3 outward) SurfacePoint(Island isl, float ang, float t)
        {
            float dist = EdgeAt(isl, ang) * t;
            float x = Mathf.Cos(ang) * dist;
            float z = Mathf.Sin(ang) * dist;
            // The island centre is added here, so the estimate and the returned point are in world
            // space.
            Vector3 pos = isl.Center + new Vector3(x, TopAt(isl, x, z, t), z);
            Vector3 outward = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
            Transform top = isl.Root != null ? isl.Root.transform.Find("Top") : null;
            MeshCollider mc = top != null ? top.GetComponent<MeshCollider>() : null;
            if (mc == null) { return (pos, Vector3.zero, outward); }
            // Pushes pending transform changes into physics so that the collider raycast sees the
            // island where it is now.
            Physics.SyncTransforms();
            // The ray starts 60 units above the estimate and reaches 160, so hits from 60 above to
            // 100 below are found.
            if (!mc.Raycast(new Ray(pos + Vector3.up * 60f, Vector3.down), out RaycastHit hit, 160f)) { return (pos, Vector3.zero, outward); }
            return (hit.point, hit.normal, outward);
        }

        class Island
        {
            public string Name;
            public Shape Shape;
            public Heightmap.Biome Biome;
            public float Size;
            public Vector2 Offset;
            public float Height;
            public int Seed;
            public GameObject Root;
            public Vector3 Center;
            public Vector2 Tilt;
            public Vector2 Apex;
            public float NextSpawn;
            public SkyBiome Theme;
            public bool Admin;
            public int Id;
            public bool Lite;
            public float HoldUntil;
            public readonly List<(Vector2 at, Vector2 half, float h)> Lobes = new List<(Vector2, Vector2, float)>();
            public readonly List<(Vector2 at, float r, float len)> Hangs = new List<(Vector2, float, float)>();
            /// <summary>
            /// Stays -1 until the island is assigned to a cluster.
            /// </summary>
            public int ClusterIndex = -1;
            public readonly List<Vector2> Trees = new List<Vector2>();
            public readonly List<(Vector2 at, float r, float h)> Tips = new List<(Vector2, float, float)>();
            public readonly List<(GameObject go, Vector3 pos)> GrassPatches = new List<(GameObject, Vector3)>();
        }

        class Cluster
        {
            public int Index;
            public Vector2 Center;
            public GameObject Shrine;
            public bool Home;
            public bool HasShrine;
            public readonly List<Island> Islands = new List<Island>();
        }
    }
    [HarmonyPatch(typeof(Game), "SpawnPlayer")]
    public static class SkyIslandOnSpawn
    {
        static void Postfix()
        {
            // Exceptions are logged as warnings, so a failed build does not break player spawning.
            try { SkyIsland.EnsureBuilt(); }
            catch (Exception e) { Plugin.Log.LogWarning("sky island: " + e.Message); }
        }
    }
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    public static class SkyIslandFlyers
    {
        /// <summary>
        /// When CircleIsland handles the monster, the original UpdateAI is skipped and true is
        /// reported; any exception is swallowed and the game's AI runs.
        /// </summary>
        static bool Prefix(MonsterAI __instance, float dt, ref bool __result) { try { if (SkyIsland.CircleIsland(__instance, dt)) { __result = true; return false; } } catch { } return true; }
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new System.Type[] { typeof(Character), typeof(Character) })]
    public static class SkyIslandTruce
    {
        static void Postfix(Character a, Character b, ref bool __result)
        {
            // This only turns hostility off between two island monsters and never makes a pair
            // hostile.
            if (__result && SkyIsland.IsIslandMonster(a) && SkyIsland.IsIslandMonster(b)) { __result = false; }
        }
    }
    // ── Keeper: no BuildPieces on islands ────────────────────────────────────────────────────
    [HarmonyPatch(typeof(Location), nameof(Location.IsInsideNoBuildLocation))]
    public static class SkyIslandNoBuild
    {
        static void Postfix(Vector3 point, ref bool __result)
        {
            // This can only add a no-build restriction, never lift one the game already applied.
            if (!__result && SkyIsland.OnAnIsland(point)) { __result = true; }
        }
    }
    public class SkyGate : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// int.MinValue is the value until the gate is configured.
        /// </summary>
        public int Cluster = int.MinValue;
        public int Target = int.MinValue;
        /// <summary>
        /// Hold interactions and anyone but the local player are refused before the gate use is
        /// handed off.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        { if (hold || !(user is Player p) || p != Player.m_localPlayer) { return false; } SkyIsland.GateUse(this, p); return true; }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        public string GetHoverText() { return SkyIsland.GateHover(this); }
        public string GetHoverName() { return "Sky Gate"; }
        public float GetHoverOffset() { return 0f; }
    }
    [HarmonyPatch(typeof(Minimap), "UpdateBiome")]
    public static class SkyBiomeMinimapName
    {
        static void Postfix(Minimap __instance)
        {
            string h = SkyIsland.HereName;
            // A null name leaves the game's own biome text untouched.
            if (h == null) { return; }
            if (__instance.m_biomeNameSmall != null) { __instance.m_biomeNameSmall.text = h; }
            // The large label is replaced only while it already shows text, so it is not filled in
            // when the game has cleared it.
            if (__instance.m_biomeNameLarge != null && __instance.m_biomeNameLarge.text.Length > 0) { __instance.m_biomeNameLarge.text = h; }
        }
    }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    public static class SkyKeyUse
    {
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            Player p = __instance as Player;
            // Returning false for the local player's keys skips the game's own UseItem entirely.
            if (p == null || p != Player.m_localPlayer || !SkyIsland.IsKey(item)) { return true; }
            SkyIsland.UseKey(p, item);
            return false;
        }
    }
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new System.Type[]
        { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    public static class SkyKeyTooltip
    {
        static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            if (!SkyIsland.IsKey(item)) { return; }
            // Appends the key's remaining time and a usage note after the normal tooltip text.
            __result += "\n\n<color=#ffd27a>" + SkyIsland.TimeLeft(item) + "</color>\n<color=#888888>Use it to travel to the Admin Island (and back).</color>";
        }
    }
    public class SkyShrine : MonoBehaviour, Interactable, Hoverable
    {
        public string Label = "";
        public int Cluster = -1;
        public int IslandId;
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // The alt flag is passed on so that ShrineUse can offer a second action.
            if (hold || !(user is Player player) || player != Player.m_localPlayer) { return false; }
            SkyIsland.ShrineUse(this, player, alt);
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        public string GetHoverText() { return SkyIsland.ShrineHover(this); }
        public string GetHoverName() { return "Sky Shrine"; }
        public float GetHoverOffset() { return 0f; }
    }
}
