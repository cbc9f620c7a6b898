/*
 * Gives a creature's tinted material copies glowing eyes in one of two ways. Apply reads the
 * renderer's mesh, finds the copy's vertices near the eye point that face forward, and paints soft
 * dots at their UVs into a new emission map. RecolorOwnGlow instead gives the material's existing
 * emission colour and map the aspect's hue while keeping their brightness. Both then call Picture,
 * which, when the debug setting is on, writes one PNG for each creature and material name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace Selnovia
{
    /// <summary>
    /// Glowing eyes in a creature's tinted materials: painted into the copy's emission where the
    /// mesh meets the creature's eye point, or the species' own glow re-hued. With the
    /// Debug/EyeGlowPictures setting it writes a picture of each new creature's eye glow.
    /// </summary>
    public static class EyeGlow
    {
        /// <summary>
        /// The emission map is always 256 pixels square, whatever the body texture's size, because
        /// dots are placed by UV.
        /// </summary>
        private const int MapSize = 256;
        /// <summary>
        /// The old emission is divided by this for the map's background, and the colour is then set
        /// to white times this, so an existing plain glow keeps about its strength.
        /// </summary>
        private const float Intensity = 2.5f;
        private static readonly int s_emission = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Never cleared, so each prefab and material pair is pictured at most once per run.
        /// </summary>
        private static readonly HashSet<string> s_pictured = new HashSet<string>();

        public static Color ColorFor(Aspect a)
        {
            // Falls back to white when the aspect has no colour entry or its hex string doesn't
            // parse.
            if (Aspects.Color.TryGetValue(a, out string hex) && ColorUtility.TryParseHtmlString(hex, out Color col)) return col;
            return Color.white;
        }

        /// <summary>Paints glowing eyes into the material copy through an emission map.</summary>
        public static void Apply(Material copy, Renderer r, Character c, Color col)
        {
            if (copy == null || r == null || c == null || c.m_eye == null || !copy.HasProperty(s_emission)) return;
            Mesh mesh = null;
            bool baked = false;
            if (r is SkinnedMeshRenderer smr && smr.sharedMesh != null)
            {
                // A skinned mesh is baked in its current pose so its vertices line up with the
                // animated eye point; the baked copy is destroyed once the spots are read.
                mesh = new Mesh();
                smr.BakeMesh(mesh);
                baked = true;
            }
            else
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf != null) mesh = mf.sharedMesh;
            }
            // Vertices can't be read from a non-readable mesh, so nothing is painted.
            if (mesh == null || !mesh.isReadable) return;

            List<Vector2> spots = EyeSpots(mesh, r, c, SubMeshOf(r, copy));
            if (baked) UnityEngine.Object.Destroy(mesh);
            if (spots.Count == 0) return;

            Color bg = copy.IsKeywordEnabled("_EMISSION") ? copy.GetColor(s_emission) / Intensity : Color.black;
            bg.a = 1f;
            Color[] px = new Color[MapSize * MapSize];
            for (int i = 0; i < px.Length; i++) px[i] = bg;
            foreach (Vector2 uv in spots)
            {
                // Repeat wraps tiled UVs into 0..1; for example uv.x 1.25 becomes 0.25, which is
                // column 64.
                int cx = Mathf.FloorToInt(Mathf.Repeat(uv.x, 1f) * MapSize), cy = Mathf.FloorToInt(Mathf.Repeat(uv.y, 1f) * MapSize);
                for (int dy = -3; dy <= 3; dy++)
                {
                    for (int dx = -3; dx <= 3; dx++)
                    {
                        // Each dot is a disc of radius 3 pixels: the centre takes the full colour,
                        // and the rim at distance 3 takes about 0.14 of it (1 - 3/3.5). The index
                        // wraps, so a dot at an edge continues on the other side.
                        float d = Mathf.Sqrt(dx * dx + dy * dy);
                        if (d > 3f) continue;
                        int i = ((cy + dy + MapSize) % MapSize) * MapSize + (cx + dx + MapSize) % MapSize;
                        px[i] = Color.Lerp(px[i], col, 1f - d / 3.5f);
                        px[i].a = 1f;
                    }
                }
            }
            Texture2D map = new Texture2D(MapSize, MapSize, TextureFormat.RGBA32, false) { name = copy.name + "_eyes" };
            map.SetPixels(px);
            map.Apply();
            copy.SetTexture("_EmissionMap", map);
            copy.SetColor(s_emission, Color.white * Intensity);
            copy.EnableKeyword("_EMISSION");
            Picture(c, copy, map);
        }

        /// <summary>Re-hues the glow the species already has, keeping its brightness; strong
        /// raises it to full glow.</summary>
        public static void RecolorOwnGlow(Material copy, Character c, Color col, bool strong)
        {
            if (copy == null || !copy.HasProperty(s_emission)) return;
            // Only the hue and saturation of the aspect colour are used; the brightness comes from
            // the existing glow.
            Color.RGBToHSV(col, out float hue, out float sat, out _);
            Color e = copy.GetColor(s_emission);
            float v = Mathf.Max(e.r, Mathf.Max(e.g, e.b));
            // With strong, a dim or missing glow is raised to a value of at least 1, so even a
            // species with no emission colour ends up glowing.
            if (strong) v = Mathf.Max(v, 1f);
            if (v > 0f)
            {
                Color n = Color.HSVToRGB(hue, sat, 1f) * v;
                n.a = e.a;
                copy.SetColor(s_emission, n);
            }
            // The map is read through a readable copy capped at 512 pixels; without a map only the
            // colour changes.
            Texture2D map = copy.HasProperty("_EmissionMap") ? Evolution.Copy(copy.GetTexture("_EmissionMap"), 512) : null;
            if (map == null) return;
            Color[] px = map.GetPixels();
            for (int i = 0; i < px.Length; i++)
            {
                // Each pixel keeps its own brightness and alpha and takes the aspect's hue and
                // saturation.
                Color.RGBToHSV(px[i], out _, out _, out float pv);
                Color n = Color.HSVToRGB(hue, sat, pv);
                n.a = px[i].a;
                px[i] = n;
            }
            map.SetPixels(px);
            map.Apply(true);
            map.name = copy.name + "_glow";
            copy.SetTexture("_EmissionMap", map);
            Picture(c, copy, map);
        }

        /// <summary>UVs of the material's vertices at the creature's eye point, facing forward.</summary>
        private static List<Vector2> EyeSpots(Mesh mesh, Renderer r, Character c, int sub)
        {
            var spots = new List<Vector2>();
            // An unmatched copy (slot -1) yields no spots.
            if (sub < 0 || sub >= mesh.subMeshCount) return spots;
            Vector3[] verts = mesh.vertices;
            Vector3[] normals = mesh.normals;
            Vector2[] uvs = mesh.uv;
            // UVs must be one per vertex so the same index serves both.
            if (uvs == null || uvs.Length != verts.Length) return spots;
            Vector3 eye = c.m_eye.position;
            Vector3 fwd = c.transform.forward;
            // For example, a creature 2 units tall gets a reach of 0.16.
            float reach = Mathf.Max(0.05f, c.GetHeight() * 0.08f);
            // The set drops vertices shared by several triangles, so each adds one spot.
            foreach (int i in new HashSet<int>(mesh.GetTriangles(sub)))
            {
                if (Vector3.Distance(r.transform.TransformPoint(verts[i]), eye) > reach) continue;
                // The normal test keeps vertices facing within about 78 degrees of forward, and it
                // is skipped when there are no normals.
                if (normals != null && normals.Length == verts.Length
                    && Vector3.Dot(r.transform.TransformDirection(normals[i]), fwd) < 0.2f) continue;
                spots.Add(uvs[i]);
            }
            return spots;
        }

        /// <summary>The renderer slot the copy was made for: names match up to our "_cb_" suffix.</summary>
        private static int SubMeshOf(Renderer r, Material copy)
        {
            Material[] mats = r.sharedMaterials;
            string want = BaseName(copy.name);
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] != null && BaseName(mats[i].name) == want) return i;
            }
            return -1;
        }

        private static string BaseName(string n)
        {
            // For example, "Wolf_cb_tint" becomes "Wolf"; a name without "_cb_" stays as it is.
            int k = n.IndexOf("_cb_", StringComparison.Ordinal);
            return k < 0 ? n : n.Substring(0, k);
        }

        /// <summary>Debug/EyeGlowPictures: the body texture with its glow laid over, once per
        /// creature and material, into BepInEx/selnovia_debug.</summary>
        private static void Picture(Character c, Material copy, Texture2D glow)
        {
            if (!Plugin.EyeDebug.Value) return;
            string name = Utils.GetPrefabName(c.gameObject) + "_" + copy.name;
            if (!s_pictured.Add(name)) return;
            Texture2D pic = copy.HasProperty("_MainTex") ? Evolution.Copy(copy.GetTexture("_MainTex"), 512) : null;
            if (pic == null)
            {
                // With no readable main texture, the glow map alone is written.
                pic = glow;
            }
            else
            {
                Color[] px = pic.GetPixels();
                for (int y = 0; y < pic.height; y++)
                {
                    for (int x = 0; x < pic.width; x++)
                    {
                        int i = y * pic.width + x;
                        Color g = glow.GetPixelBilinear((x + 0.5f) / pic.width, (y + 0.5f) / pic.height);
                        // The body is drawn at half brightness with the glow added on top, fully
                        // opaque.
                        Color p = px[i] * 0.5f + g;
                        p.a = 1f;
                        px[i] = p;
                    }
                }
                pic.SetPixels(px);
                pic.Apply();
            }
            try
            {
                string dir = Path.Combine(Paths.BepInExRootPath, "selnovia_debug");
                Directory.CreateDirectory(dir);
                // Characters that aren't valid in file names act as split points and are joined
                // back with underscores.
                string file = Path.Combine(dir, string.Join("_", name.Split(Path.GetInvalidFileNameChars())) + ".png");
                File.WriteAllBytes(file, pic.EncodeToPNG());
                Plugin.Log.LogInfo("eye glow picture: " + file);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("eye glow picture failed: " + e.Message);
            }
        }
    }
}
