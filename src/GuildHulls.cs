/*
 * Recolours a ship's wooden meshes to a guild banner's colour choices and hangs emblem shields
 * along its sides; it also builds a flat preview strip and a shield face for a customiser. Paint
 * parses the banner into an int array: index 11 is the field colour, 12 the trim colour, 13 the
 * design, 14 the shield choice and 15 the colour for faces left outside the bands. Paint measures
 * the hull, cuts readable hull meshes at the band heights and rebuilds them with dyed material
 * copies. It then places disc shields, either over the ship's own shields or along the measured
 * rail. The dyed textures, materials, meshes and previews are cached in static dictionaries that
 * every call shares. Paint records what it changes in the caller's lists so the caller can undo
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace Selnovia
{
    public static class GuildHulls
    {
        /// <summary>
        /// Index 0 means natural wood, 1 to 6 are the six Stains, and 7 onwards are banner colours;
        /// ColourOf maps an index to its colour in this order.
        /// </summary>
        public static readonly string[] ColourNames = new string[]
        {
            "Natural wood", "Tar black", "Dark oak", "Walnut", "Weathered grey", "Red ochre", "Whitewash",
            "Black", "White", "Red", "Amber", "Yellow", "Green", "Teal", "Blue", "Purple", "Pink", "Brown", "Grey"
        };
        // the wood stains; the paint colours after them are the banner's
        private static readonly Color[] Stains = new Color[]
        {
            new Color(0.12f, 0.11f, 0.10f), new Color(0.33f, 0.22f, 0.14f), new Color(0.44f, 0.29f, 0.17f),
            new Color(0.56f, 0.56f, 0.53f), new Color(0.63f, 0.28f, 0.17f), new Color(0.92f, 0.90f, 0.84f)
        };

        /// <summary>
        /// Indexed by banner entry 13: 1 and 2 draw that many bands below the rail, and 3 draws the
        /// first band as alternating squares.
        /// </summary>
        public static readonly string[] DesignNames = new string[]
        {
            "Plain", "One stripe", "Two stripes", "Checked band"
        };
        /// <summary>
        /// Indexed by banner entry 14; only the value 1 hangs shields, in both Paint and Preview.
        /// </summary>
        public static readonly string[] ShieldNames = new string[]
        {
            "No shields", "Emblem shields"
        };

        /// <summary>
        /// Built once by Disc and reused by every shield, so it is never destroyed or rebuilt while
        /// it is still alive.
        /// </summary>
        private static Mesh s_disc;
        /// <summary>
        /// Shared log cap: BackModel logs while it is under 3 and Paint logs backing failures while
        /// it is under 2, and both increment it.
        /// </summary>
        private static int s_backLogged;
        /// <summary>
        /// Paint logs which shield path it took only for its first three shield-bearing calls.
        /// </summary>
        private static int s_shieldPathLogged;
        /// <summary>
        /// Keyed by source texture name and colour index, so a texture with the same name and
        /// colour reuses the first dye made.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> s_dyed = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Keyed by banner string plus swap flag only, so the basis material passed to the first
        /// call is the one later calls get back.
        /// </summary>
        private static readonly Dictionary<string, Material> s_shieldMats = new Dictionary<string, Material>();
        private static readonly Dictionary<string, Texture2D> s_preview = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Holds prefab names, and prefab names with "|swap", so each diagnostic line is written
        /// once per prefab for as long as the statics live.
        /// </summary>
        private static readonly HashSet<string> s_loggedShips = new HashSet<string>();
        // materials that are never the hull's timber: sails, rope, metal, cloth, our own decoration
        private static readonly string[] s_notWood = new string[] { "sail", "rope", "metal", "iron", "chain", "cloth", "shield", "cb_" };
        /// <summary>
        /// Item prefab names tried in turn for a shield's backing; Backing starts at a kind offset
        /// and wraps around the list.
        /// </summary>
        private static readonly string[] s_backNames = new string[] { "ShieldWood" };
        /// <summary>
        /// Failed lookups are stored as a null mesh as well, so a missing prefab is searched only
        /// once.
        /// </summary>
        private static readonly Dictionary<string, (Mesh, Material[])> s_backs = new Dictionary<string, (Mesh, Material[])>();
        /// <summary>
        /// Keyed by the material and texture instances, not their names.
        /// </summary>
        private static readonly Dictionary<(Material, Texture), Material> s_retex = new Dictionary<(Material, Texture), Material>();

        /// <summary>
        /// Zero or a negative index leaves the wood as it is.
        /// </summary>
        public static bool Natural(int c) { return c <= 0; }

        // the stain a colour choice paints with
        public static Color ColourOf(int c)
        {
            // Natural still needs a colour for the preview and the shield face, so it gets a fixed
            // wood tone.
            if (c <= 0) return new Color(0.6f, 0.45f, 0.3f);
            // Example: c = 3 gives Stains[2]; c = 9 falls past the six stains and gives
            // GuildBanner.Colour(2).
            if (c - 1 < Stains.Length) return Stains[c - 1];
            return GuildBanner.Colour(c - 1 - Stains.Length);
        }

        // the ship's own texture stained like its paint, cached per texture and colour
        public static Texture2D Dyed(Texture src, int colour)
        {
            string key = src.name + "|" + colour;
            // The null check also catches a cached texture that Unity has destroyed since, which
            // then gets rebuilt.
            if (s_dyed.TryGetValue(key, out Texture2D cached) && cached != null) return cached;
            // Sizes are held between 32 and 1024 on each side, so a 2048x512 source is read back
            // at 1024x512; Blit does the rescale.
            int w = Mathf.Clamp(src.width, 32, 1024), h = Mathf.Clamp(src.height, 32, 1024);
            // Blitting into a temporary render target and reading it back gives a CPU-readable
            // copy, even when the source texture itself can't be read.
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(src, rt);
            RenderTexture prev = RenderTexture.active;
            // ReadPixels reads from whichever render target is active, so it must be set first;
            // the previous target is put back before the temporary one is released.
            RenderTexture.active = rt;
            // Created with a mip chain so Apply(true) below can fill in the smaller levels.
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = src.name + "_hull" + colour, wrapMode = src.wrapMode };
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            Color ink = ColourOf(colour);
            Color[] px = tex.GetPixels();
            for (int i = 0; i < px.Length; i++)
            {
                Color p = px[i];
                // keep the grain: recolour by luminance, but scale it so the stain shows whatever it is
                float light = Mathf.Lerp(0.5f, 1.2f, p.grayscale);
                // Alpha is kept from the source, so cut-out parts of the texture stay cut out.
                px[i] = new Color(ink.r * light, ink.g * light, ink.b * light, p.a);
            }
            tex.SetPixels(px);
            // Uploads the pixels and regenerates the mipmaps.
            tex.Apply(true);
            s_dyed[key] = tex;
            return tex;
        }

        // a round shield disc, cached
        public static Mesh Disc()
        {
            if (s_disc != null) return s_disc;
            // 28 segments give a triangle fan of 28 triangles around a centre vertex at index 0.
            const int seg = 28;
            List<Vector3> v = new List<Vector3> { Vector3.zero };
            List<Vector2> uv = new List<Vector2> { new Vector2(0.5f, 0.5f) };
            List<int> tri = new List<int>();
            // The loop runs to s = seg, so it adds 29 rim vertices: the last lands on the first,
            // which lets the final triangle close the ring.
            for (int s = 0; s <= seg; s++)
            {
                float a = s * Mathf.PI * 2f / seg;
                // The rim sits 0.06 back along z from the centre, which gives the face its slight
                // dome.
                v.Add(new Vector3(Mathf.Cos(a) * 0.42f, Mathf.Sin(a) * 0.42f, -0.06f));   // domed a little
                // The UVs map the rim onto the unit circle of the texture, so ShieldFace's radius
                // 1 falls on the disc's edge.
                uv.Add(new Vector2(0.5f + Mathf.Cos(a) * 0.5f, 0.5f + Mathf.Sin(a) * 0.5f));
            }
            // Rim vertex s is index s + 1; for example s = 28 gives the triangle (0, 29, 28).
            for (int s = 1; s <= seg; s++) tri.AddRange(new[] { 0, s + 1, s });
            v.Add(new Vector3(0, 0, -0.1f)); uv.Add(new Vector2(0.5f, 0.5f));
            Mesh m = new Mesh() { name = "cb_shield" };
            m.SetVertices(v); m.SetUVs(0, uv); m.SetTriangles(tri, 0);
            // Normals come from the dome geometry; the bounds are needed for culling.
            m.RecalculateNormals(); m.RecalculateBounds();
            s_disc = m; return m;
        }

        // the shield's face: the field with a rim in the other colour, the emblem over it
        public static Texture2D ShieldFace(string banner, bool swap)
        {
            // Entries 11 and 12 are the field and trim colour indices.
            int[] v = GuildBanner.Parse(banner);
            // With swap set, the field and rim colours trade places; Paint alternates this in
            // pairs of shields.
            Color field = ColourOf(swap ? v[12] : v[11]);
            Color chev = ColourOf(swap ? v[11] : v[12]);
            // Natural on both would give one wood tone for field and rim alike, so a fixed brown
            // and grey are used to keep the rim visible.
            if (Natural(v[11]) && Natural(v[12])) { field = new Color(0.55f, 0.4f, 0.26f); chev = new Color(0.35f, 0.33f, 0.31f); }
            const int res = 128;
            // Clamp stops the bilinear emblem samples and mip levels from wrapping round at the
            // edges.
            Texture2D tex = new Texture2D(res, res, TextureFormat.RGBA32, true) { name = "cb_shield_face", wrapMode = TextureWrapMode.Clamp };
            // Not cached here; ShieldMaterial caches the material that holds this texture.
            Texture2D emblem = GuildBanner.TextureOf(banner, false);
            Color[] px = new Color[res * res];
            for (int y = 0; y < res; y++)
                for (int x = 0; x < res; x++)
                {
                    // Each pixel centre is mapped to the range -1 to 1, so r is its distance from
                    // the centre in disc radii and r = 1 is the mesh's rim.
                    float nx = (x + 0.5f) / res * 2f - 1f, ny = (y + 0.5f) / res * 2f - 1f;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    // Beyond r = 0.84 is the rim colour. The noise darkens it by up to about 12%,
                    // and its y frequency is far higher than its x frequency, so the grain runs
                    // across in streaks.
                    Color c = (r > 0.84f ? chev : field) * (0.88f + 0.12f * Mathf.PerlinNoise(x * 0.09f, y * 0.6f));
                    if (r < 0.66f && emblem != null)
                    {
                        // Dividing by 1.32 spreads the emblem's whole texture over r < 0.66; for
                        // example nx = 0.66 samples u = 1.0.
                        Color em = emblem.GetPixelBilinear(0.5f + nx / 1.32f, 0.5f + ny / 1.32f);
                        // The emblem is drawn over the field by its own alpha.
                        c = Color.Lerp(c, new Color(em.r, em.g, em.b), em.a);
                    }
                    // The ring just inside the rim is darkened to 60%.
                    if (r > 0.78f && r < 0.84f) c *= 0.6f;     // the seam
                    // Alpha is forced to 1 so the noise and emblem blends leave no partly
                    // transparent texels.
                    c.a = 1f;
                    px[y * res + x] = c;
                }
            tex.SetPixels(px);
            tex.Apply(true);
            return tex;
        }

        public static Material ShieldMaterial(string banner, bool swap, Material basis)
        {
            // The basis material is not part of the key, so the first material built for a banner
            // and side is the one reused.
            string key = banner + (swap ? "|b" : "|a");
            if (s_shieldMats.TryGetValue(key, out Material existing) && existing != null) return existing;
            // Copying the ship's wood material keeps its shader and lighting setup; Standard is
            // used when there is none.
            Material m = basis != null ? new Material(basis) : new Material(Shader.Find("Standard"));
            m.name = "cb_guild_shield";
            m.SetTexture("_MainTex", ShieldFace(banner, swap));
            // The basis may tile or shift its wood texture, which would repeat or move the face.
            m.SetTextureScale("_MainTex", Vector2.one);
            m.SetTextureOffset("_MainTex", Vector2.zero);
            // the basis material's other maps would show through the painted face, so strip them
            foreach (string map in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_OcclusionMap" })
                if (m.HasProperty(map)) m.SetTexture(map, null);
            // White keeps the basis material's tint from colouring the face.
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            // The normal map slot was emptied above, so its keyword is turned off as well.
            m.DisableKeyword("_NORMALMAP");
            s_shieldMats[key] = m;
            return m;
        }

        // a strip of the hull with the field, stripe and shields painted on, for the customiser
        public static Texture2D Preview(string banner)
        {
            // Cached per banner string; a destroyed texture is rebuilt.
            if (s_preview.TryGetValue(banner, out Texture2D cached) && cached != null) return cached;
            int[] v = GuildBanner.Parse(banner);
            const int w = 256, h = 96;
            Color[] px = new Color[w * h];
            Color field = ColourOf(v[11]);
            // A natural trim gets a darker brown than the field's wood tone, so the band still
            // shows.
            Color trim = Natural(v[12]) ? new Color(0.45f, 0.32f, 0.2f) : ColourOf(v[12]);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // u and t run from 0 to 1 across and up; f runs from -1 at the left end to 1
                    // at the right.
                    float u = x / (float)w, t = y / (float)h;
                    float f = (u - 0.5f) * 2f;                  // along the hull
                    // The rail curve rises from 0.58 midships to 0.78 at the ends, and the keel
                    // line from 0.16 to 0.58. At f = 0.5, top is about 0.593 and bot is about
                    // 0.213.
                    float top = 0.58f + 0.2f * Mathf.Pow(Mathf.Abs(f), 4f);
                    float bot = 0.16f + 0.42f * Mathf.Pow(Mathf.Abs(f), 3f);
                    // the head and tail rising above the rail
                    bool head = f > 0.86f && t > top - 0.05f && t < top + 0.28f * (1f - (f - 0.86f) / 0.14f) + 0.1f
                                && Mathf.Abs(f - 0.9f) < 0.06f;
                    // The head sits in a narrow column round f = 0.9 and the tail round f = -0.92;
                    // both start just under the rail line, and the head tapers towards its end.
                    bool tail = f < -0.88f && t > top - 0.05f && t < top + 0.18f && Mathf.Abs(f + 0.92f) < 0.05f;
                    Color c = new Color(0, 0, 0, 0);
                    float grain = 0.85f + 0.15f * Mathf.PerlinNoise(x * 0.05f, y * 0.7f);
                    if (head || tail) c = trim * grain;
                    else if (t > bot && t < top)
                    {
                        // rimDist is 0 at the rail and 1 at the keel, so the top 4% of the hull's
                        // depth at that point is drawn in trim.
                        float rimDist = (top - t) / (top - bot);
                        bool stripeBand = rimDist < 0.04f;
                        c = (stripeBand ? trim : field) * grain;
                    }
                    // a row of shields along the rail
                    if (v[14] == 1 && Mathf.Abs(f) < 0.62f)
                    {
                        // The shield centre snaps u to a grid of 0.062 starting at 0.19. For
                        // example u = 0.3 gives (0.3 - 0.19) / 0.062, about 1.77, which rounds to
                        // 2, so sx = 0.314; index 2 is even, so the shield is in the field colour.
                        float sx = Mathf.Round((u - 0.19f) / 0.062f) * 0.062f + 0.19f;
                        float sy = (top - 0.1f);
                        // The distance is measured in pixels, so 36 is a 6-pixel radius whatever
                        // the strip's aspect ratio.
                        float dx = (u - sx) * w, dy = (t - sy) * h;
                        if (dx * dx + dy * dy < 36f) c = (Mathf.RoundToInt((sx - 0.19f) / 0.062f) % 2 == 0 ? field : trim) * 1.1f;
                    }
                    // Pixels outside the hull stay fully transparent, and painted ones get full
                    // alpha.
                    if (c.a > 0) c.a = 1f;
                    px[y * w + x] = c;
                }
            // Made without mipmaps and with the default wrap mode.
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "cb_hull_preview" };
            tex.SetPixels(px);
            tex.Apply();
            s_preview[banner] = tex;
            return tex;
        }

        // ------------------------------------------------------------------ painting the ship
        internal static string Paint(Ship ship, string banner, List<GameObject> added, List<(Renderer, Mesh, Material[])> undo, List<Renderer> hidden)
        {
            // The lists belong to the caller: added gets every object created here, undo gets each
            // renderer with the mesh and materials it had before a change, and hidden gets every
            // renderer switched off.
            int[] v = GuildBanner.Parse(banner);
            Transform t = ship.transform;
            List<(MeshRenderer, MeshFilter)> parts = new List<(MeshRenderer, MeshFilter)>();
            // Includes inactive children, so hidden hull variants are collected too.
            foreach (MeshRenderer mr in ship.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Skips decoration made here, so repainting doesn't paint it again.
                if (mr.name.StartsWith("cb_")) continue;
                // Selects parts by renderer name: names containing hull, skull, head or tail, or
                // starting with mast.
                string l = mr.name.ToLowerInvariant();
                // the hull, its head and tail pieces, and the masts
                if (!(l.Contains("hull") || l.Contains("skull") || l.Contains("head") || l.Contains("tail") || l.StartsWith("mast"))) continue;
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                // A part is kept when at least one of its non-null materials contains none of the
                // s_notWood words.
                bool banded = false;
                foreach (Material mat in mr.sharedMaterials)
                {
                    if (mat == null) continue;
                    string nm = mat.name.ToLowerInvariant();
                    bool notWood = false;
                    foreach (string bad in s_notWood) if (nm.Contains(bad)) { notWood = true; break; }
                    if (!notWood) banded = true;       // a wooden material
                }
                if (banded) parts.Add((mr, mf));
            }
            // diagnostics, once per ship: what it is made of, so a wrong-looking paint can be read from the log
            if (s_loggedShips.Add(Utils.GetPrefabName(ship.gameObject)))
            {
                // HashSet.Add returns false for a name already seen, so the part listing is
                // written once per prefab.
                StringBuilder named = new StringBuilder();
                foreach (MeshRenderer mr in ship.GetComponentsInChildren<MeshRenderer>(true))
                {
                    MeshFilter mf = mr.GetComponent<MeshFilter>();
                    List<string> mats = new List<string>();
                    foreach (Material m in mr.sharedMaterials) mats.Add(m != null ? m.name : "-");
                    // Each renderer is listed with its mesh name, vertex and submesh counts,
                    // whether the mesh is readable, and its materials, with "-" for an empty slot.
                    named.Append(" " + mr.name + "[" + (mf != null && mf.sharedMesh != null
                        ? $"{mf.sharedMesh.name} v{mf.sharedMesh.vertexCount} sub{mf.sharedMesh.subMeshCount} {(mf.sharedMesh.isReadable ? "readable" : "LOCKED")}"
                        : "no mesh") + ": " + string.Join("/", mats) + "]");
                }
                Plugin.Log.LogInfo($"guild hulls: {Utils.GetPrefabName(ship.gameObject)} parts:{named}");
            }
            // Extents are in the ship's own space: keel and top heights, and the largest
            // half-width (x) and half-length (z).
            float minY = float.MaxValue, maxY = float.MinValue, halfW = 0f, halfL = 0f;
            List<float> topVerts = new List<float>();
            // a locked hull mesh can't be read back, measured or cut; show it as a readable hull
            // part beside it if there is one
            foreach ((MeshRenderer mr, MeshFilter mf) in parts.ToList())
            {
                // Only active hull parts whose mesh is unreadable get a readable hull part's mesh
                // and materials. After the swap the filter holds a readable mesh, so the later
                // steps measure and cut that part like its source.
                if (!mr.gameObject.activeInHierarchy) continue;
                if (!mr.name.ToLowerInvariant().Contains("hull")) continue;
                if (mf.sharedMesh.isReadable) continue;
                (MeshRenderer, MeshFilter) src = parts.Find(r => r.Item1 != mr && r.Item1.name.ToLowerInvariant().Contains("hull") && r.Item2.sharedMesh.isReadable);
                // List.Find returns a default tuple when nothing matches, so a null renderer means
                // there is no readable copy.
                if (src.Item1 == null) continue;
                // Recorded before the mesh and materials are replaced, so the undo entry holds the
                // locked originals.
                undo.Add((mr, mf.sharedMesh, mr.sharedMaterials));
                mf.sharedMesh = src.Item2.sharedMesh;
                mr.sharedMaterials = src.Item1.sharedMaterials;
                if (s_loggedShips.Add(Utils.GetPrefabName(ship.gameObject) + "|swap"))
                    Plugin.Log.LogInfo($"guild hulls: {Utils.GetPrefabName(ship.gameObject)}: locked hull shown as its readable copy ({src.Item2.sharedMesh.name}, {src.Item2.sharedMesh.vertexCount} vertices)");
            }

            // a hull still locked can't be recoloured; measure the readable hull parts, active ones first
            bool locked = parts.Exists(r => r.Item1.gameObject.activeInHierarchy && r.Item1.name.ToLowerInvariant().Contains("hull") && !r.Item2.sharedMesh.isReadable);
            // The measuring set falls back in turn: active readable hull parts, then any readable
            // hull part, then every part. A hull still active and unreadable at this point turns
            // recolouring off below.
            List<(MeshRenderer, MeshFilter)> measure = parts.FindAll(r => r.Item1.gameObject.activeInHierarchy && r.Item1.name.ToLowerInvariant().Contains("hull") && r.Item2.sharedMesh.isReadable);
            if (measure.Count == 0) measure = parts.FindAll(r => r.Item1.name.ToLowerInvariant().Contains("hull") && r.Item2.sharedMesh.isReadable);
            if (measure.Count == 0) measure = parts;       // unreadable parts are skipped below
            foreach ((MeshRenderer mr, MeshFilter mf) in measure)
            {
                if (!mf.sharedMesh.isReadable) continue;
                Vector3[] verts = mf.sharedMesh.vertices;
                // Only every third vertex is sampled, so the extents can fall slightly short of
                // the true ones.
                for (int i = 0; i < verts.Length; i += 3)   // every third vertex is enough for the extent
                {
                    // Goes through world space to bring a child's vertex into the ship's own
                    // space.
                    Vector3 p = t.InverseTransformPoint(mr.transform.TransformPoint(verts[i]));
                    minY = Mathf.Min(minY, p.y); maxY = Mathf.Max(maxY, p.y);
                    halfW = Mathf.Max(halfW, Mathf.Abs(p.x));
                    halfL = Mathf.Max(halfL, Mathf.Abs(p.z));
                }
            }
            // Recolouring is needed only if the field, trim or other-face colour is not natural.
            bool recolour = !Natural(v[11]) || !Natural(v[12]) || !Natural(v[15]);
            // halfL stays 0 when no readable vertex was found. That returns at once; a locked hull
            // that was still measured keeps its shapes and only gets shields.
            if (halfL <= 0.1f || locked)
            {
                if (halfL <= 0.1f) return "hull model locked: whole hull dyed (0 parts), nothing to measure for shields";
                recolour = false;
            }
            // the rail: the highest point of the side walls midships
            foreach ((MeshRenderer mr, MeshFilter mf) in measure)
            {
                if (!mf.sharedMesh.isReadable) continue;
                foreach (Vector3 vert in mf.sharedMesh.vertices)
                {
                    Vector3 p = t.InverseTransformPoint(mr.transform.TransformPoint(vert));
                    // The rail is taken from vertices in the middle 40% of the half-length and
                    // beyond 60% of the half-width, that is, the side walls midships.
                    if (Mathf.Abs(p.z) < halfL * 0.4f && Mathf.Abs(p.x) > halfW * 0.6f) topVerts.Add(p.y);
                }
            }
            topVerts.Sort();
            // After sorting, the last entry is the highest; with no such vertex the overall top is
            // used.
            float railY = topVerts.Count > 0 ? topVerts[topVerts.Count - 1] : maxY;
            // A floor of 0.5 keeps the height fractions below finite. Example: rail 3.0 and keel
            // 0.4 give 2.6.
            float height = Mathf.Max(0.5f, railY - minY);
            int faces = 0;

            // the ship's own wood, as the basis for the shields
            Material woodMat = null;

            // the two bands below the rail, lowered under the shields when they are hung
            float plateHalf = v[14] == 1 && halfL > 4.5f ? Mathf.Clamp(halfW * 0.42f, 0.55f, 0.85f) + 0.1f : 0f;
            // plateHalf is non-zero only under the same condition as the shields (choice 1 and
            // halfL > 4.5). It is halfW times 0.42, clamped to 0.55–0.85, plus 0.1, so halfW 1.5
            // gives 0.73. With a height of 2.6 and a rail at 3.0, the first band runs from 2.166
            // down to 1.828 and the second from 1.594 down to 1.386.
            float stripeTopY = railY - plateHalf - height * 0.04f;
            float stripeBotY = railY - plateHalf - height * 0.17f;
            float stripe2TopY = stripeBotY - height * 0.09f;
            float stripe2BotY = stripeBotY - height * 0.17f;

            // within the bands the design draws: the first for one stripe or more, the second for two
            bool InStripes(float y)
            {
                // Design 3 passes only the first test, so the checked pattern uses the first band
                // alone.
                if (v[13] >= 1 && y <= stripeTopY && y >= stripeBotY) return true;
                if (v[13] == 2 && y <= stripe2TopY && y >= stripe2BotY) return true;
                return false;
            }

            // The heights at which back-facing triangles are split, so the band edges run level
            // instead of following triangle edges.
            List<float> stripeCuts = new List<float>();
            if (v[13] >= 1) { stripeCuts.Add(stripeTopY); stripeCuts.Add(stripeBotY); }
            if (v[13] == 2) { stripeCuts.Add(stripe2TopY); stripeCuts.Add(stripe2BotY); }
            // Runs over every selected part, including masts and figure pieces, not only the
            // measured ones.
            foreach ((MeshRenderer mr, MeshFilter mf) in parts)
            {
                if (!mf.sharedMesh.isReadable) continue;
                Mesh src = mf.sharedMesh;
                if (recolour)
                {
                    // Normals and UVs are copied only when they have one entry per vertex; Mid
                    // appends to every list in use so the indices stay aligned.
                    List<Vector3> pos = new List<Vector3>(src.vertices);
                    List<Vector3> nrm = new List<Vector3>(src.normals);
                    List<Vector2> uvs = new List<Vector2>(src.uv);
                    bool hasN = nrm.Count == pos.Count, hasUV = uvs.Count == pos.Count;
                    // Ship-space positions parallel to pos; they are filled before any cut,
                    // because Mid interpolates from them.
                    List<Vector3> shipPos = new List<Vector3>(pos.Count);
                    int Mid(int a, int b, float f)
                    {
                        // Each crossing adds new vertices, so two triangles cut along a shared
                        // edge each get their own copy of the crossing point.
                        pos.Add(Vector3.Lerp(pos[a], pos[b], f));
                        shipPos.Add(Vector3.Lerp(shipPos[a], shipPos[b], f));
                        if (hasN) nrm.Add(Vector3.Lerp(nrm[a], nrm[b], f).normalized);
                        if (hasUV) uvs.Add(Vector2.Lerp(uvs[a], uvs[b], f));
                        return pos.Count - 1;
                    }
                    // splits a polygon at a height (axis 1) or depth (axis 2) into the parts below and above it
                    void Cut(List<int> poly, int axis, float depth, List<int> smaller, List<int> bigger)
                    {
                        // Walks the edges in order. A vertex at or below the cut goes to smaller,
                        // otherwise to bigger, and a strict crossing goes to both. Example: a
                        // triangle with heights 1, 3, 2 cut at 2.5 gives smaller = [a, m1, m2, c]
                        // and bigger = [m1, b, m2].
                        for (int i = 0; i < poly.Count; i++)
                        {
                            int a = poly[i], b = poly[(i + 1) % poly.Count];
                            float da = axis == 1 ? shipPos[a].y : shipPos[a].z;
                            float db = axis == 1 ? shipPos[b].y : shipPos[b].z;
                            // A vertex lying exactly on the cut goes to smaller only, so bigger
                            // can end up with under three points; callers drop such pieces.
                            if (da <= depth) smaller.Add(a); else bigger.Add(a);
                            if ((da < depth && db > depth) || (da > depth && db < depth))
                            {
                                int made = Mid(a, b, (depth - da) / (db - da));
                                smaller.Add(made); bigger.Add(made);
                            }
                        }
                    }
                    foreach (Vector3 vert in pos) shipPos.Add(t.InverseTransformPoint(mr.transform.TransformPoint(vert)));
                    // The renderer's materials, matched to submeshes by index.
                    Material[] fallback = mr.sharedMaterials;
                    List<Material> keptM = new List<Material>();
                    List<int[]> keptT = new List<int[]>();
                    bool mast = mr.name.ToLowerInvariant().StartsWith("mast");
                    bool figure = mr.name.ToLowerInvariant().Contains("skull") || mr.name.ToLowerInvariant().Contains("head") || mr.name.ToLowerInvariant().Contains("tail");
                    // Triangulates from the first vertex, so a polygon of n points gives n - 2
                    // triangles. This is correct for the convex pieces that planar cuts of a
                    // triangle produce.
                    void Fan(List<int> poly, List<int> list) { for (int i = 1; i + 1 < poly.Count; i++) { list.Add(poly[0]); list.Add(poly[i]); list.Add(poly[i + 1]); } }
                    // Each wooden, textured submesh becomes up to three: the other faces, the hull
                    // colour and the trim colour; any other submesh is carried over unchanged.
                    for (int sub = 0; sub < src.subMeshCount; sub++)
                    {
                        Material mat = sub < fallback.Length ? fallback[sub] : null;
                        int[] tris = src.GetTriangles(sub);
                        string nm = mat != null ? mat.name.ToLowerInvariant() : "";
                        // A null material is treated as not wood, and so is one whose name
                        // contains any s_notWood word.
                        bool notWood = mat == null;
                        foreach (string bad in s_notWood) if (nm.Contains(bad)) notWood = true;
                        Texture tex = mat != null && mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
                        if (notWood || tex == null)
                        {
                            keptT.Add(tris); keptM.Add(mat);
                            continue;
                        }
                        // The first wooden material becomes the basis for the shield materials.
                        if (woodMat == null) woodMat = mat;
                        List<int> natural = new List<int>(), hullFaces = new List<int>(), trimFaces = new List<int>();
                        for (int tr = 0; tr < tris.Length; tr += 3)
                        {
                            Vector3 p0 = shipPos[tris[tr]], p1 = shipPos[tris[tr + 1]], p2 = shipPos[tris[tr + 2]];
                            Vector3 c = (p0 + p1 + p2) / 3f;
                            Vector3 cross = Vector3.Cross(p1 - p0, p2 - p0);
                            Vector3 normal = cross.normalized;
                            // 0 is the keel and 1 the rail; parts above the rail give values over
                            // 1.
                            float norm = (c.y - minY) / height;
                            // && binds tighter than ||, so figure pieces are always ends, and
                            // other faces are ends only beyond 84% of the half-length and above
                            // 1.05 of the height.
                            bool end = figure || Mathf.Abs(c.z) > halfL * 0.84f && norm > 1.05f;
                            // Upward-facing faces near rail height and away from the centreline
                            // are the rail's top, which gets trim.
                            bool blank = norm > 0.95f && norm < 1.05f && Mathf.Abs(c.x) > halfW * 0.35f && normal.y > 0.4f;
                            // facing inboard or down
                            bool back = normal.x * Mathf.Sign(c.x) > 0.25f || normal.y < -0.4f;
                            // A face counts as back when its computed normal has x along its
                            // side's sign beyond 0.25, or y below -0.4. Only back faces are
                            // banded; the rest go to the natural list, coloured by entry 15.
                            List<int> poly = new List<int>() { tris[tr], tris[tr + 1], tris[tr + 2] };
                            if (mast) { Fan(poly, hullFaces); continue; }
                            if (end || blank) { Fan(poly, trimFaces); continue; }   // ends and the rail's top
                            if (!back) { Fan(poly, natural); continue; }
                            if (stripeCuts.Count == 0) { Fan(poly, hullFaces); continue; }
                            // Every piece is split again at each cut height in turn; splits with
                            // fewer than three points are dropped.
                            List<List<int>> pieces = new List<List<int>>() { poly };
                            foreach (float depth in stripeCuts)
                            {
                                List<List<int>> next = new List<List<int>>();
                                foreach (List<int> pl in pieces)
                                {
                                    List<int> lower = new List<int>(), upper = new List<int>();
                                    Cut(pl, 1, depth, lower, upper);
                                    if (lower.Count >= 3) next.Add(lower);
                                    if (upper.Count >= 3) next.Add(upper);
                                }
                                pieces = next;
                            }
                            foreach (List<int> pl in pieces)
                            {
                                // Each piece is placed by the height of its centroid, which after
                                // cutting lies wholly inside or outside a band.
                                Vector3 mid = Vector3.zero;
                                foreach (int id in pl) mid += shipPos[id];
                                mid /= pl.Count;
                                // Designs 1 and 2 paint the whole band in trim.
                                if (!InStripes(mid.y)) Fan(pl, hullFaces);
                                else if (v[13] != 3) Fan(pl, trimFaces);
                                else
                                {
                                    // checked band: squares along the hull
                                    List<List<int>> frames = new List<List<int>>() { pl };
                                    // Frames are cut at every multiple of 0.9 m along z from the
                                    // piece's front to its back.
                                    float lo = float.MaxValue, hi = float.MinValue;
                                    foreach (int id in pl) { lo = Mathf.Min(lo, shipPos[id].z); hi = Mathf.Max(hi, shipPos[id].z); }
                                    for (float z = Mathf.Ceil(lo / 0.9f) * 0.9f; z < hi; z += 0.9f)
                                    {
                                        List<List<int>> next = new List<List<int>>();
                                        foreach (List<int> frame in frames)
                                        {
                                            List<int> ahead = new List<int>(), behind = new List<int>();
                                            Cut(frame, 2, z, ahead, behind);
                                            if (ahead.Count >= 3) next.Add(ahead);
                                            if (behind.Count >= 3) next.Add(behind);
                                        }
                                        frames = next;
                                    }
                                    foreach (List<int> frame in frames)
                                    {
                                        float mean = 0f;
                                        foreach (int id in frame) mean += shipPos[id].z;
                                        mean /= frame.Count;
                                        // The parity of floor(mean / 0.9) picks the colour. Cells
                                        // [0, 0.9) give 0, which is trim, and [-0.9, 0) give -1,
                                        // which is hull, because -1 % 2 is -1 in C#; so the
                                        // squares keep alternating across zero.
                                        Fan(frame, Mathf.FloorToInt(mean / 0.9f) % 2 == 0 ? trimFaces : hullFaces);
                                    }
                                }
                            }
                        }
                        // The natural list is always added, even when empty, so each wooden
                        // submesh keeps one slot for it; the hull and trim slots are added only
                        // when non-empty.
                        keptT.Add(natural.ToArray());
                        keptM.Add(Natural(v[15]) ? mat : Retextured(mat, Dyed(tex, v[15])));
                        // faces counts recoloured triangles; the other faces are counted only when
                        // they are actually dyed.
                        if (!Natural(v[15])) faces += natural.Count / 3;
                        if (hullFaces.Count > 0) { keptT.Add(hullFaces.ToArray()); keptM.Add(Natural(v[11]) ? mat : Retextured(mat, Dyed(tex, v[11]))); }
                        if (trimFaces.Count > 0) { keptT.Add(trimFaces.ToArray()); keptM.Add(Natural(v[12]) ? mat : Retextured(mat, Dyed(tex, v[12]))); }
                        faces += hullFaces.Count / 3 + trimFaces.Count / 3;
                    }
                    // 32-bit indices because cutting adds vertices and can push the count past
                    // 65535.
                    Mesh m = new Mesh() { name = src.name + "_guild", indexFormat = IndexFormat.UInt32 };
                    m.SetVertices(pos);
                    if (hasN) m.SetNormals(nrm);
                    if (hasUV) m.SetUVs(0, uvs);
                    // Submesh i of the new mesh uses keptM[i], so the two lists must stay in step.
                    m.subMeshCount = keptT.Count;
                    for (int i = 0; i < keptT.Count; i++) m.SetTriangles(keptT[i], i);
                    // Interpolated source normals are kept; they are recalculated only when the
                    // source had none.
                    if (!hasN) m.RecalculateNormals();
                    m.RecalculateTangents();
                    m.RecalculateBounds();
                    // A part swapped earlier gets a second entry here; its first entry still holds
                    // the locked mesh.
                    undo.Add((mr, src, mr.sharedMaterials));
                    mf.sharedMesh = m;
                    mr.sharedMaterials = keptM.ToArray();
                }
            }

            // emblem shields, on ships long enough to carry them
            int shields = 0;
            // The same length condition as plateHalf, so the bands are lowered only when shields
            // are actually hung.
            if (v[14] == 1 && halfL > 4.5f)
            {
                List<Renderer> gameShields = new List<Renderer>();
                // The ship's own shields are the enabled, active renderers whose name starts with
                // Shield.
                foreach (Renderer r in ship.GetComponentsInChildren<Renderer>(true))
                    if (r.enabled && r.gameObject.activeInHierarchy && r.name.StartsWith("Shield"))
                        gameShields.Add(r);
                // When the ship shows shields of its own, each one is replaced by a disc placed
                // over it.
                if (gameShields.Count > 0)
                {
                    // the game has its own shields on the hull: put ours just outside them and hide
                    // theirs, along with any other shield parts
                    if (s_shieldPathLogged++ < 3)
                        Plugin.Log.LogInfo($"guild shields: {Utils.GetPrefabName(ship.gameObject)} shields in place of its own {gameShields.Count}");
                    // Other enabled shield-named renderers are hidden, apart from our own and the
                    // game shields, which are hidden one by one below.
                    foreach (Renderer r in ship.GetComponentsInChildren<Renderer>(true))
                        if (r.enabled && !gameShields.Contains(r) && !r.name.StartsWith("cb_") && r.name.ToLowerInvariant().Contains("shield")) { r.enabled = false; hidden.Add(r); }
                    // woodMat is set only by the recolour pass, so without it the first part with
                    // a material supplies the basis.
                    if (woodMat == null)
                        foreach ((MeshRenderer mr, MeshFilter mf) in parts)
                        {
                            woodMat = mr.sharedMaterial;
                            if (woodMat != null) break;
                        }
                    // Every disc shares one outer distance and one height: the mean over the game
                    // shields of |x| plus half their width plus 2 cm, and their mean centre
                    // height. For example, |x| 1.4 and a width of 0.1 give 1.47.
                    float totalShieldX = 0f, totalShieldY = 0f;
                    foreach (Renderer gr in gameShields)
                    {
                        Vector3 c = t.InverseTransformPoint(gr.bounds.center);
                        Vector3 s = t.InverseTransformVector(gr.bounds.size);
                        totalShieldX += Mathf.Abs(c.x) + Mathf.Abs(s.x) * 0.5f + 0.02f;
                        totalShieldY += c.y;
                    }
                    float shieldX = totalShieldX / gameShields.Count;
                    float shieldY = totalShieldY / gameShields.Count;
                    foreach (Renderer gr in gameShields)
                    {
                        Bounds b = gr.bounds;
                        Vector3 c = t.InverseTransformPoint(b.center);
                        Vector3 s = t.InverseTransformVector(b.size);
                        // The disc's diameter is 0.84 units, so scaling by 95% of the host's
                        // larger extent gives a disc about 80% of the host's size.
                        float host = Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)) * 0.95f;
                        // The side of the ship, from the sign of the host's centre x.
                        float flip = Mathf.Sign(c.x);
                        GameObject pl = new GameObject("cb_guild_shield");
                        pl.transform.SetParent(t, false);
                        // Sits 0.5 below the mean shield height, at the host's own depth along the
                        // hull.
                        pl.transform.localPosition = new Vector3(flip * shieldX, shieldY - 0.5f, c.z);
                        // The disc's forward axis points towards the centreline, so its face looks
                        // out from the side.
                        pl.transform.localRotation = Quaternion.LookRotation(new Vector3(-flip, 0, 0), Vector3.up);
                        pl.transform.localScale = Vector3.one * host;
                        pl.AddComponent<MeshFilter>().sharedMesh = Disc();
                        // shields / 2 % 2 flips every two discs: 0 and 1 plain, 2 and 3 swapped, 4
                        // and 5 plain, counted across both sides.
                        pl.AddComponent<MeshRenderer>().sharedMaterial = ShieldMaterial(banner, shields / 2 % 2 == 1, woodMat);
                        // Any failure building the backing is ignored, leaving the disc without a
                        // plank.
                        try { Backing(pl.transform, 0); } catch { }
                        added.Add(pl);
                        // The host is hidden only after its replacement exists, and it is recorded
                        // so it can be shown again.
                        gr.enabled = false; hidden.Add(gr);
                        shields++;
                    }
                }
                else
                {
                    // no shields of the game's own showing: sit our own discs along the measured rail
                    if (woodMat == null)
                        foreach ((MeshRenderer mr, MeshFilter mf) in parts)
                        {
                            woodMat = mr.sharedMaterial;
                            if (woodMat != null) break;
                        }
                    // The disc scale is 40% of the half-width, clamped to 0.5–0.85, and the discs
                    // are spaced 1.12 times that apart. As above, the basis falls back to the
                    // first part's material when no wood was found.
                    float sizeHint = Mathf.Clamp(halfW * 0.4f, 0.5f, 0.85f);
                    float spacing = sizeHint * 1.12f;
                    // Only this prefab gets the lower placement, chosen by its exact name.
                    bool roundPlates = Utils.GetPrefabName(ship.gameObject) == "VikingShip_Ashlands";
                    if (s_shieldPathLogged++ < 3)
                        Plugin.Log.LogInfo($"guild shields: {Utils.GetPrefabName(ship.gameObject)} shields along the measured rail (the game's own shields weren't showing)"
                            + (roundPlates ? ", hung low for its ballistas" : ""));
                    // Every vertex of the measured parts, not every third, in ship space.
                    List<Vector3> railBandVerts = new List<Vector3>();
                    foreach ((MeshRenderer mr, MeshFilter mf) in measure)
                    {
                        if (!mf.sharedMesh.isReadable) continue;
                        foreach (Vector3 vert in mf.sharedMesh.vertices)
                            railBandVerts.Add(t.InverseTransformPoint(mr.transform.TransformPoint(vert)));
                    }
                    // where one side's shield belongs at a given depth: the highest point near it within
                    // reach of the rail, and the widest point just below that
                    bool RailRun(int side, float z, out float x, out float top)
                    {
                        // Among points on the side within 0.45 m of z and below railY + 1.2, the
                        // highest gives the top. The widest |x| from that top down to 1.2 disc
                        // sizes below gives x. The result is false when either search finds
                        // nothing.
                        x = -1f;
                        top = float.MinValue;
                        foreach (Vector3 p in railBandVerts)
                            if (Mathf.Sign(p.x) == side && Mathf.Abs(p.z - z) < 0.45f && p.y < railY + 1.2f && p.y > top)
                                top = p.y;
                        if (top == float.MinValue) return false;
                        foreach (Vector3 p in railBandVerts)
                            if (Mathf.Sign(p.x) == side && Mathf.Abs(p.z - z) < 0.45f && p.y <= top + 0.01f && p.y > top - sizeHint * 1.2f && Mathf.Abs(p.x) > x)
                                x = Mathf.Abs(p.x);
                        return x > 0f;
                    }
                    foreach (int d in new[] { -1, 1 })
                    {
                        int side = d;
                        List<(float, float, float)> plan = new List<(float, float, float)>();   // z, x, rail top
                        // Candidates run from 60% behind to 55% ahead of the centre. halfL 10 and
                        // halfW 1.5 give a disc size of 0.6, a spacing of 0.672 and 18 candidates
                        // from z = -6.
                        for (float z = -halfL * 0.6f; z <= halfL * 0.55f; z += spacing)
                        {
                            if (RailRun(side, z, out float x, out float top))
                                plan.Add((z, x, Mathf.Max(top, railY - 0.05f)));
                        }
                        // Three passes of neighbour averaging, done in place so updated values
                        // feed the next entry. Each value can only rise: x keeps the larger of
                        // itself and the average, and the top stays at least railY - 0.05.
                        for (int pass = 0; pass < 3; pass++)                // smooth the run
                            for (int i = 0; i < plan.Count; i++)
                            {
                                float sumTop = plan[i].Item3, sumX = plan[i].Item2;
                                int n = 1;
                                if (i > 0) { sumTop += plan[i - 1].Item3; sumX += plan[i - 1].Item2; n++; }
                                if (i < plan.Count - 1) { sumTop += plan[i + 1].Item3; sumX += plan[i + 1].Item2; n++; }
                                plan[i] = (plan[i].Item1, Mathf.Max(plan[i].Item2, sumX / n), Mathf.Max(railY - 0.05f, sumTop / n));
                            }
                        float widest = 0f;
                        foreach ((float z, float x, float above) in plan) widest = Mathf.Max(widest, x);
                        // Drops spots narrower than 90% of the widest and those whose top stands
                        // over 0.25 above the rail, which trims the ends where the hull narrows or
                        // climbs.
                        plan = plan.FindAll(e => e.Item2 > widest * 0.9f && e.Item3 < railY + 0.25f);
                        for (int i = 0; i < plan.Count; i++)
                        {
                            float depth = plan[i].Item1, wide = plan[i].Item2, top = plan[i].Item3;
                            // 6 cm outside the measured side. The centre sits 0.48 disc sizes
                            // below the top, or 1.05 on the round-plate ship: a top of 3.0 and a
                            // size of 0.6 give 2.712, or 2.37.
                            Vector3 spot = new Vector3(side * wide, 0f, depth);
                            Vector3 outward = new Vector3(side, 0f, 0f);
                            GameObject plate = new GameObject("cb_guild_shield");
                            plate.transform.SetParent(t, false);
                            // hung below the rail top, lower still on the Ashlands ship
                            plate.transform.localPosition = (spot + outward * 0.06f) + Vector3.up * (top - sizeHint * (roundPlates ? 1.05f : 0.48f));
                            plate.transform.localRotation = Quaternion.LookRotation(-outward, Vector3.up);
                            plate.transform.localScale = Vector3.one * sizeHint;
                            plate.AddComponent<MeshFilter>().sharedMesh = Disc();
                            // The same pairwise swap as on the other path, counted across both
                            // sides.
                            plate.AddComponent<MeshRenderer>().sharedMaterial = ShieldMaterial(banner, shields / 2 % 2 == 1, woodMat);
                            // With a single name in s_backNames, every kind resolves to the same
                            // prefab.
                            try { Backing(plate.transform, shields / 2 % 3); } catch (Exception ex) { if (s_backLogged++ < 2) Plugin.Log.LogWarning("guild shields: " + ex.Message); }
                            added.Add(plate);
                            shields++;
                        }
                    }
                }
            }

            // The summary reports recoloured triangles, shields hung and the measured dimensions;
            // the length and width are twice the half extents.
            return $"{faces} faces painted, {shields} shields, hull {height:0.0} m high (keel {minY:0.0}, rail {railY:0.0}), {halfW * 2f:0.0} m wide, {halfL * 2f:0.0} m long";
        }

        // the outer edge of one side of the hull near a given depth and height; -1 where there is none
        private static float OuterX(List<Vector3> pts, int side, float z, float y)
        {
            float best = -1f;
            foreach (Vector3 p in pts)
                if (Mathf.Sign(p.x) == side && Mathf.Abs(p.z - z) < 0.55f && Mathf.Abs(p.y - y) < 0.4f && Mathf.Abs(p.x) > best)
                    best = Mathf.Abs(p.x);
            return best;
        }

        // a band along one side's outer line between two heights, optionally in checks
        private static GameObject Band(List<Vector3> pts, int side, float yTop, float yBottom, float halfL, Material mat, bool checks, Transform parent)
        {
            if (mat == null) return null;
            List<(float, float, float)> cols = new List<(float, float, float)>();   // z, outer x, lower x
            for (float z = -halfL; z <= halfL; z += 0.35f)
            {
                float x1 = OuterX(pts, side, z, yTop);
                float x2 = OuterX(pts, side, z, yBottom);
                if (x1 < 0 || x2 < 0) { if (cols.Count > 0) break; continue; }
                cols.Add((z, x1, x2));
            }
            if (cols.Count < 4) return null;
            for (int pass = 0; pass < 2; pass++)            // round off stem and stern
                for (int i = 1; i < cols.Count - 1; i++)
                    cols[i] = (cols[i].Item1, (cols[i - 1].Item2 + cols[i].Item2 * 2 + cols[i + 1].Item2) / 4,
                                              (cols[i - 1].Item3 + cols[i].Item3 * 2 + cols[i + 1].Item3) / 4);
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();
            for (int i = 0; i < cols.Count; i++)
            {
                verts.Add(new Vector3(side * (cols[i].Item2 + 0.09f), yTop, cols[i].Item1));
                verts.Add(new Vector3(side * (cols[i].Item3 + 0.09f), yBottom, cols[i].Item1));
                uvs.Add(new Vector2(cols[i].Item1 * 0.25f, 1f));
                uvs.Add(new Vector2(cols[i].Item1 * 0.25f, 0.8f));
                if (i == 0) continue;
                if (checks && i / 3 % 2 == 1) continue;
                int b = verts.Count - 4;
                tris.AddRange(new[] { b, b + 2, b + 1, b + 1, b + 2, b + 3 });
                tris.AddRange(new[] { b, b + 1, b + 2, b + 1, b + 3, b + 2 });       // and the wall behind it
            }
            Mesh m = new Mesh() { name = "cb_hull_stripe" };
            m.SetVertices(verts); m.SetUVs(0, uvs); m.SetTriangles(tris, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            GameObject band = new GameObject("cb_hull_stripe");
            band.transform.SetParent(parent, false);
            band.AddComponent<MeshFilter>().sharedMesh = m;
            band.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return band;
        }

        // the biggest mesh of an item prefab, used as a shield's backing; cached per prefab
        private static bool BackModel(string name, out Mesh mesh, out Material[] mats)
        {
            // A cached miss returns false without searching again.
            if (s_backs.TryGetValue(name, out (Mesh, Material[]) cached))
            {
                mesh = cached.Item1;
                mats = cached.Item2;
                return mesh != null;
            }
            mesh = null;
            mats = null;
            // Without an item database nothing is found, and that miss is cached like any other.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            float biggest = 0f;
            if (prefab != null)
            {
                foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                    if (mf.sharedMesh == null || mr == null) continue;
                    // The child with the largest bounds diagonal (compared squared) is used,
                    // together with its materials.
                    float size = mf.sharedMesh.bounds.size.sqrMagnitude;
                    if (size > biggest)
                    {
                        biggest = size;
                        mesh = mf.sharedMesh;
                        mats = mr.sharedMaterials;
                    }
                }
            }
            // Cached whether or not a mesh was found.
            s_backs[name] = (mesh, mats);
            if (s_backLogged++ < 3)
                Plugin.Log.LogInfo("guild shields: backing '" + name + "' " + (mesh != null ? $"{mesh.name} {mesh.bounds.size}" : "not found"));
            return mesh != null;
        }

        // a plank behind the shield, its thinnest axis turned into the hull and scaled a little wider than the disc
        private static void Backing(Transform face, int kind)
        {
            Mesh backMesh = null;
            Material[] backMats = null;
            // Tries names from the kind's position onwards and stops at the first that resolves.
            for (int i = 0; i < s_backNames.Length && backMesh == null; i++)
                BackModel(s_backNames[(kind + i) % s_backNames.Length], out backMesh, out backMats);
            if (backMesh == null) return;
            Bounds bounds = backMesh.bounds;
            Vector3 size = bounds.size;
            // The smallest bounds side is the thickness; ties go to x first, then y.
            Vector3 thinAxis = size.x <= size.y && size.x <= size.z ? Vector3.right : size.y <= size.z ? Vector3.up : Vector3.forward;
            // The largest of the other two sides, with the thin side zeroed out. Size (0.1, 1.2,
            // 0.8) gives 1.2.
            float thinExtent = Mathf.Max(new float[]{ size.x * (thinAxis == Vector3.right ? 0f : 1f), size.y * (thinAxis == Vector3.up ? 0f : 1f), size.z * (thinAxis == Vector3.forward ? 0f : 1f) });
            GameObject back = new GameObject("cb_guild_shield_back");
            back.transform.SetParent(face, false);
            // Turns the thin axis to the face's back, towards the hull.
            Quaternion map = Quaternion.FromToRotation(thinAxis, Vector3.back);   // the thinnest part faces into the hull
            // Scales the longest face side to 1.16 units against the disc's 0.84 diameter; the
            // example above gives about 0.967.
            float fit = 1.16f / Mathf.Max(0.01f, thinExtent);             // a little wider than the field itself
            // Half the scaled thickness: 0.1 × 0.5 × 0.967 is about 0.048.
            float throughThin = Vector3.Dot(size, new Vector3(Mathf.Abs(thinAxis.x), Mathf.Abs(thinAxis.y), Mathf.Abs(thinAxis.z))) * 0.5f * fit;
            back.transform.localRotation = map;
            back.transform.localScale = Vector3.one * fit;
            // Cancels the rotated, scaled bounds centre so the plank centres on the face. Its near
            // side then lands at z = -0.045 whatever its thickness, between the disc's rim at
            // -0.06 and its centre at 0.
            back.transform.localPosition = -(map * (bounds.center * fit)) + new Vector3(0f, 0f, throughThin - 0.045f);
            back.AddComponent<MeshFilter>().sharedMesh = backMesh;
            // The prefab's mesh and materials are shared, not copied.
            back.AddComponent<MeshRenderer>().sharedMaterials = backMats;
        }

        // a copy of a material with another main texture, cached per material and texture
        private static Material Retextured(Material m, Texture tex)
        {
            // A destroyed copy is rebuilt; the key holds the instances, so two materials with the
            // same name get separate copies.
            if (s_retex.TryGetValue((m, tex), out Material cached) && cached != null) return cached;
            // Copying keeps the shader and all other settings; only the main texture changes.
            Material copy = new Material(m) { name = m.name + "_guild" };
            copy.SetTexture("_MainTex", tex);
            s_retex[(m, tex)] = copy;
            return copy;
        }
    }
}
