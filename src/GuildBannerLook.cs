/*
 * Every three to four seconds, each banner piece looks up its creator's guild and compares that
 * guild's banner string with the one it last built. When the string has changed and is not null,
 * it picks out the renderers that look like cloth: skinned renderers, renderers with a Cloth
 * component, or renderers whose texture or material name contains "banner". It covers each of them
 * with a child quad textured by GuildBanner.ClothOf. The quad mesh is built once and shared by
 * every instance through s_face. Materials are cached per banner string in s_cloth, so pieces of
 * the same guild share one material.
 */
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace Selnovia
{
    // Draws the owning guild's emblem onto a plain quad placed over the banner piece's cloth renderer,
    // and hides the original renderer underneath it.
    public class GuildBannerLook : MonoBehaviour
    {
        private Piece m_piece;
        /// <summary>
        /// Banner string last acted on; it starts null, so a piece with no guild builds nothing,
        /// and a change back to null leaves the faces already built in place.
        /// </summary>
        private string m_shown;
        /// <summary>
        /// Time of the next check; zero at start, so the first Update checks at once.
        /// </summary>
        private float m_next;

        private static int s_logged;
        private static Mesh s_face;
        private readonly static Dictionary<string, Material> s_cloth = new Dictionary<string, Material>();

        private void Awake()
        {
            m_piece = GetComponent<Piece>();
        }

        // Checked every few seconds rather than every frame; only a change of banner rebuilds the face.
        private void Update()
        {
            if (Time.time < m_next)
            {
                return;
            }
            // Random.value adds up to one second of jitter, so banners placed together spread
            // their checks over different frames.
            m_next = Time.time + 3f + Random.value;

            // A missing Piece gives no guild and therefore a null banner.
            Guilds.Guild g = m_piece != null ? Guilds.Of(m_piece.GetCreator()) : null;
            string banner = g?.Banner;
            if (banner == m_shown)
            {
                return;
            }
            m_shown = banner;
            if (banner == null)
            {
                return;
            }

            int applied = 0;
            System.Text.StringBuilder trace = new System.Text.StringBuilder();
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                // The face's own material name contains "banner", so without this skip a rebuild
                // would treat earlier faces as cloth.
                if (r is ParticleSystemRenderer || r.name == "cb_banner_face")
                {
                    continue;
                }

                bool cloth = r is SkinnedMeshRenderer || r.GetComponent<Cloth>() != null;
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null)
                    {
                        continue;
                    }
                    Texture mainTex = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                    string texName = mainTex != null ? mainTex.name.ToLowerInvariant() : "";
                    // Every material of every renderer inspected is traced, including renderers
                    // skipped afterwards.
                    trace.Append(" " + r.name + "[" + (cloth ? "cloth" : "mesh") + "] " + m.name + "/" + m.shader.name + " tex=" + texName + ";");

                    if (texName.Contains("banner") || m.name.ToLowerInvariant().Contains("banner"))
                    {
                        cloth = true;
                    }
                }
                if (!cloth)
                {
                    continue;
                }

                SkinnedMeshRenderer skin = r as SkinnedMeshRenderer;
                Mesh mesh = skin != null ? skin.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null)
                {
                    continue;
                }

                // Lay the emblem along the mesh's wider horizontal axis.
                Bounds b = mesh.bounds;
                // Bounds of 2×3×0.1 keep the quad unrotated with width 2, while bounds of 0.1×3×2
                // turn it 90° about Y, also with width 2.
                bool upright = b.size.z <= b.size.x;
                float faceWidth = upright ? b.size.x : b.size.z;

                // Removes the face left by an earlier banner before a new one is added.
                Transform old = r.transform.Find("cb_banner_face");
                if (old != null)
                {
                    Destroy(old.gameObject);
                }

                // A child quad rather than a swap of the material, so the banner's own mesh and its
                // collider stay untouched and the emblem fills the mesh's bounds.
                GameObject face = new GameObject("cb_banner_face");
                face.transform.SetParent(r.transform, false);
                face.transform.localPosition = b.center;
                face.transform.localRotation = upright ? Quaternion.identity : Quaternion.Euler(0f, 90f, 0f);
                // The quad spans -0.5..0.5, so this scale makes it match the mesh bounds' width
                // and height exactly.
                face.transform.localScale = new Vector3(faceWidth, b.size.y, 1f);

                face.AddComponent<MeshFilter>().sharedMesh = FaceMesh();
                MeshRenderer mr = face.AddComponent<MeshRenderer>();
                // The aspect is height over width, with a 0.01 floor against zero width; a height
                // of 3 and a width of 2 gives 1.5. For a banner that is already cached,
                // ClothMaterial ignores the texture passed here.
                mr.sharedMaterial = ClothMaterial(banner, GuildBanner.ClothOf(banner, b.size.y / Mathf.Max(0.01f, faceWidth)));

                // Hide the original renderer behind the emblem.
                r.enabled = false;
                applied++;
            }

            // The counter is static, so it caps the log at two lines across all banners, not two
            // per banner.
            if (s_logged++ < 2)
            {
                Plugin.Log.LogInfo($"guild banner: emblem on {applied} renderer(s);{trace}");
            }
        }

        // One quad, two-sided, with UVs running 0..1 across it.
        private static Mesh FaceMesh()
        {
            if (s_face != null)
            {
                return s_face;
            }
            Mesh m = new Mesh { name = "cb_banner_face" };
            m.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, -0.002f), new Vector3(0.5f, -0.5f, -0.002f),
                new Vector3(0.5f, 0.5f, -0.002f), new Vector3(-0.5f, 0.5f, -0.002f),
                new Vector3(-0.5f, -0.5f, 0.002f), new Vector3(0.5f, -0.5f, 0.002f),
                new Vector3(0.5f, 0.5f, 0.002f), new Vector3(-0.5f, 0.5f, 0.002f)
            };
            m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f), new Vector2(1f, 0f), new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            // The front pair winds 0,2,1 and the back pair winds the opposite way. Back UVs run
            // mirrored in u, so the emblem reads the right way round from behind. The ±0.002 z
            // offset keeps the two sides from z-fighting.
            m.triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7 };
            m.colors = new[] { Color.white, Color.white, Color.white, Color.white, Color.white, Color.white, Color.white, Color.white };
            m.RecalculateNormals();
            m.RecalculateBounds();
            m.RecalculateTangents();
            return s_face = m;
        }

        private Material ClothMaterial(string banner, Texture2D tex)
        {
            // A destroyed Unity material compares equal to null, so a cache entry for one is
            // rebuilt.
            if (s_cloth.TryGetValue(banner, out Material cached) && cached != null)
            {
                return cached;
            }

            Material src = null;
            // Only the inner loop breaks, so the first matching material on the last matching
            // renderer wins.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material m in r.sharedMaterials)
                {
                    if (m != null && m.shader != null && m.shader.name == "Custom/Piece")
                    {
                        src = m;
                        break;
                    }
                }
            }

            // Copying keeps the piece's shared material unchanged; if no "Custom/Piece" material
            // is found, it falls back to Standard.
            Material mat = src != null ? new Material(src) : new Material(Shader.Find("Standard"));
            mat.name = "cb_guild_banner_cloth";
            mat.SetTexture("_MainTex", tex);
            mat.SetTextureScale("_MainTex", Vector2.one);
            mat.SetTextureOffset("_MainTex", Vector2.zero);

            // Clear the extra maps carried over from the source material.
            foreach (string p in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_OcclusionMap" })
            {
                if (mat.HasProperty(p))
                {
                    mat.SetTexture(p, null);
                }
            }
            if (mat.HasProperty("_Color"))
            {
                mat.SetColor("_Color", Color.white);
            }
            if (mat.HasProperty("_Glossiness"))
            {
                mat.SetFloat("_Glossiness", 0.05f);
            }
            mat.DisableKeyword("_NORMALMAP");
            mat.doubleSidedGI = true;
            if (mat.HasProperty("_Cull"))
            {
                // Culling off keeps the quad visible from both sides.
                mat.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            }

            s_cloth[banner] = mat;
            return mat;
        }
    }
}
