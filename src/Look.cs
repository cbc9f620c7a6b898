using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
    // Worn gear: dye whatever a player has equipped. VisEquipment is Valheim's own rule for what
    // a body shows, so hanging here means worn and carried gear look the same; an armour stand
    // keeps its gear's own colours. The original materials are remembered once and every repaint
    // re-dyes from them, so switching back to undyed is exact, and a piece is repainted only when
    // its worn dyes or visible items changed since last time.
    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateEquipmentVisuals))]
    public static class DyeLook
    {
        private static int s_warned;

        private static readonly System.Collections.Generic.Dictionary<VisEquipment, string> s_shown =
            new System.Collections.Generic.Dictionary<VisEquipment, string>();
        private static readonly System.Collections.Generic.Dictionary<Renderer, Material[]> s_orig =
            new System.Collections.Generic.Dictionary<Renderer, Material[]>();
        // The body's undyed chest and legs textures, by VisEquipment.
        private static readonly System.Collections.Generic.Dictionary<VisEquipment, (Texture, Texture)> s_body =
            new System.Collections.Generic.Dictionary<VisEquipment, (Texture, Texture)>();
        private static readonly int s_chestTex = Shader.PropertyToID("_ChestTex");
        private static readonly int s_legsTex = Shader.PropertyToID("_LegsTex");

        private static readonly AccessTools.FieldRef<VisEquipment, ZNetView> f_nview =
            AccessTools.FieldRefAccess<VisEquipment, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> f_helmet =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_helmetItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> f_left =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, System.Collections.Generic.List<GameObject>> f_chest =
            AccessTools.FieldRefAccess<VisEquipment, System.Collections.Generic.List<GameObject>>("m_chestItemInstances");
        private static readonly AccessTools.FieldRef<VisEquipment, System.Collections.Generic.List<GameObject>> f_legs =
            AccessTools.FieldRefAccess<VisEquipment, System.Collections.Generic.List<GameObject>>("m_legItemInstances");
        private static readonly AccessTools.FieldRef<VisEquipment, System.Collections.Generic.List<GameObject>> f_cape =
            AccessTools.FieldRefAccess<VisEquipment, System.Collections.Generic.List<GameObject>>("m_shoulderItemInstances");

        // Back rect per cape mesh (default when it can't be found).
        private static readonly System.Collections.Generic.Dictionary<int, Rect> s_backArea =
            new System.Collections.Generic.Dictionary<int, Rect>();
        // Front rect per shield mesh (default when it can't be found).
        private static readonly System.Collections.Generic.Dictionary<int, Rect> s_faceArea =
            new System.Collections.Generic.Dictionary<int, Rect>();
        // Emblem overlay meshes, by shield mesh + outward direction.
        private static readonly System.Collections.Generic.Dictionary<(int, Vector3), Mesh> s_overlays =
            new System.Collections.Generic.Dictionary<(int, Vector3), Mesh>();
        // One sprite material per banner, not one per shield.
        private static readonly System.Collections.Generic.Dictionary<string, Material> s_emblemMats =
            new System.Collections.Generic.Dictionary<string, Material>();

        [HarmonyPostfix]
        private static void Postfix(VisEquipment __instance)
        {
            try { Apply(__instance); }
            catch (System.Exception e)
            {
                // Only the first three failures are logged. The game's own update never sees the
                // exception.
                if (s_warned++ < 3) Plugin.Log.LogWarning($"dye: {e.Message}");
            }
        }

        /// <summary>
        /// 0 marks an empty slot in the key.
        /// </summary>
        private static int Id(GameObject g) => g != null ? g.GetInstanceID() : 0;

        private static string Ids(System.Collections.Generic.List<GameObject> l) =>
            l != null ? string.Join(".", l.Select(Id)) : "";

        // Worn dyes live on the player's ZDO ("d,t,e;..." for helmet, chest, legs, cape, shield;
        // an e of 1 shows the wearer's own guild banner).
        private static void Apply(VisEquipment ve)
        {
            // Only players are dyed, so armour stands and other bodies keep their gear's colours.
            if (!ve.m_isPlayer || ve.m_isArmorStand) return;
            var nv = f_nview(ve);
            // Without a valid network view every slot is undyed.
            string worn = nv != null && nv.IsValid() ? nv.GetZDO().GetString(Dye.ZWorn, "") : "";
            // The body's own textures go into the key too
            var body = ve.m_bodyModel != null ? ve.m_bodyModel.sharedMaterial : null;
            // Any change to the worn string, to the instance of a visible item or to the body's
            // textures yields a different key.
            string key = worn + "#" + Id(f_helmet(ve)) + "#" + Id(f_left(ve)) + "#" + Ids(f_chest(ve)) + "#" +
                         Ids(f_legs(ve)) + "#" + Ids(f_cape(ve)) + "#" +
                         ((body != null && body.HasProperty(s_chestTex) && body.GetTexture(s_chestTex) != null)
                             ? body.GetTexture(s_chestTex).GetInstanceID() : 0) + "#" +
                         ((body != null && body.HasProperty(s_legsTex) && body.GetTexture(s_legsTex) != null)
                             ? body.GetTexture(s_legsTex).GetInstanceID() : 0);
            // Nothing worn or shown has changed since the last paint, so nothing is redone.
            if (s_shown.TryGetValue(ve, out var prev) && prev == key) return;

            var col = new (int d, int t, bool emb)[5]; // helmet, chest, legs, cape, shield
            var worns = (worn ?? "").Split(';');
            for (int n = 0; n < 5; n++)
            {
                // Fewer than five entries leave the remaining slots undyed.
                var z = n < worns.Length ? worns[n].Split(',') : new string[0];
                int d = 0, t = 0, e = 0;
                if (z.Length > 0) int.TryParse(z[0], out d);
                if (z.Length > 1) int.TryParse(z[1], out t);
                if (z.Length > 2) int.TryParse(z[2], out e);
                // A missing or unparsable field counts as 0. Dyes are clamped into range, and only
                // an e of exactly 1 asks for the emblem.
                col[n] = (Mathf.Clamp(d, 0, Dye.Colours - 1), Mathf.Clamp(t, 0, Dye.Colours - 1), e == 1);
            }
            // The wearer's own banner, from the ZDO every client already has
            string banner = null;
            // The guild lookup runs only when the cape or shield asks for an emblem. With no guild
            // the banner is null and no emblem is drawn.
            if (col[3].emb || col[4].emb)
            {
                var pl = ve.GetComponent<Player>();
                banner = pl != null ? Guilds.Of(pl.GetPlayerID())?.Banner : null;
            }
            Paint(f_helmet(ve), col[0], null);
            foreach (var g in f_chest(ve) ?? new System.Collections.Generic.List<GameObject>()) Paint(g, col[1], null);
            foreach (var g in f_legs(ve) ?? new System.Collections.Generic.List<GameObject>()) Paint(g, col[2], null);
            // The back area is searched only when an emblem will actually be drawn.
            foreach (var g in f_cape(ve) ?? new System.Collections.Generic.List<GameObject>()) Paint(g, col[3], col[3].emb ? banner : null, col[3].emb && banner != null ? BackArea(g, ve.transform) : default);
            Paint(f_left(ve), col[4], null);
            ShieldDecal(f_left(ve), col[4].emb ? banner : null, ve.transform);

            // The body shader carries chest and legs textures of its own; they are dyed from the
            // undyed ones last seen on it
            if (ve.m_bodyModel != null)
            {
                // Unlike sharedMaterial, this gives the renderer its own copy on first use, so the
                // textures set below change only this body.
                var bm = ve.m_bodyModel.material;
                s_body.TryGetValue(ve, out var orig);
                var curChest = bm.HasProperty(s_chestTex) ? bm.GetTexture(s_chestTex) : null;
                var curLegs = bm.HasProperty(s_legsTex) ? bm.GetTexture(s_legsTex) : null;
                // A texture that Dye made itself is never taken as an original, so dyes are never
                // stacked on dyes. A fresh texture from the game, such as after an armour change,
                // replaces the stored original.
                if (curChest != null && !Dye.Ours.Contains(curChest)) orig.Item1 = curChest;
                if (curLegs != null && !Dye.Ours.Contains(curLegs)) orig.Item2 = curLegs;
                s_body[ve] = orig;
                if (orig.Item1 != null) bm.SetTexture(s_chestTex, Dye.Dyed(orig.Item1, col[1].d, col[1].t));
                if (orig.Item2 != null) bm.SetTexture(s_legsTex, Dye.Dyed(orig.Item2, col[2].d, col[2].t));
            }
            // The key is rebuilt after painting because the body material now holds the dyed
            // textures. Keeping the key from before painting would never match the next call, so
            // the body would be repainted on every update.
            body = ve.m_bodyModel != null ? ve.m_bodyModel.sharedMaterial : null;
            key = worn + "#" + Id(f_helmet(ve)) + "#" + Id(f_left(ve)) + "#" + Ids(f_chest(ve)) + "#" +
                  Ids(f_legs(ve)) + "#" + Ids(f_cape(ve)) + "#" +
                  ((body != null && body.HasProperty(s_chestTex) && body.GetTexture(s_chestTex) != null)
                      ? body.GetTexture(s_chestTex).GetInstanceID() : 0) + "#" +
                  ((body != null && body.HasProperty(s_legsTex) && body.GetTexture(s_legsTex) != null)
                      ? body.GetTexture(s_legsTex).GetInstanceID() : 0);
            s_shown[ve] = key;
        }

        // The uv square on a cape's back where an emblem can go: faces pointing away from the
        // wearer, above the lowest part of the cape; default when nothing qualifies.
        private static Rect BackArea(GameObject cape, Transform wearer)
        {
            var smr = cape != null ? cape.GetComponentInChildren<SkinnedMeshRenderer>() : null;
            var mesh = smr != null ? smr.sharedMesh : null;
            if (mesh == null) return default;
            // The result, default included, is cached per mesh, so the pose and facing at first
            // sight decide it for good.
            if (s_backArea.TryGetValue(mesh.GetInstanceID(), out var cached)) return cached;

            Rect area = default;
            try
            {
                if (!mesh.isReadable)
                {
                    Plugin.Log.LogInfo($"dye: cape '{mesh.name}' can't be read, its emblem goes mid-texture");
                }
                else
                {
                    // The faces pointing straight back, in a positioned copy of the mesh
                    var posed = new Mesh();
                    // The baked copy is in the current pose. Its vertices keep the shared mesh's
                    // order, so index i still matches uvs[i].
                    smr.BakeMesh(posed);
                    var verts = posed.vertices; var nrm = posed.normals; var uvs = mesh.uv;
                    var back = -wearer.forward;
                    var pick = new System.Collections.Generic.List<int>();
                    // only above the lowest 35% of the cape's height
                    float ymin = float.MaxValue, ymax = float.MinValue;
                    for (int i = 0; i < verts.Length && i < uvs.Length; i++)
                    {
                        var w = smr.transform.TransformPoint(verts[i]);
                        ymin = Mathf.Min(ymin, w.y); ymax = Mathf.Max(ymax, w.y);
                    }
                    // Example: a cape spanning heights 0 to 2 keeps only vertices above 0.7.
                    float ylimit = Mathf.Lerp(ymin, ymax, 0.35f);
                    for (int i = 0; i < verts.Length && i < uvs.Length && i < nrm.Length; i++)
                        if (Vector3.Dot(smr.transform.TransformDirection(nrm[i]), back) > 0.55f &&
                            smr.transform.TransformPoint(verts[i]).y > ylimit) pick.Add(i);
                    Object.Destroy(posed);

                    if (pick.Count > 8)
                    {
                        // Centre at the mean uv, extent from each axis's 15th..85th percentile
                        float cu = 0, cv = 0;
                        foreach (int i in pick) { cu += uvs[i].x; cv += uvs[i].y; }
                        cu /= pick.Count; cv /= pick.Count;
                        var us = pick.Select(i => uvs[i].x).OrderBy(x => x).ToList();
                        var vs = pick.Select(i => uvs[i].y).OrderBy(y => y).ToList();
                        // Example: 20 picks take indices 17 and 3. The product is always below
                        // Count, so the index stays in range.
                        float du = us[(int)(us.Count * 0.85f)] - us[(int)(us.Count * 0.15f)];
                        float dv = vs[(int)(vs.Count * 0.85f)] - vs[(int)(vs.Count * 0.15f)];
                        // 70% of the smaller spread, kept within 0.08..0.45. Example: du 0.4 and
                        // dv 0.3 give 0.21.
                        float s = Mathf.Clamp(Mathf.Min(du, dv) * 0.7f, 0.08f, 0.45f);
                        // Repeat brings a tiled centre into 0..1. Example: 1.3 becomes 0.3.
                        area = new Rect(Mathf.Repeat(cu, 1f) - s / 2, Mathf.Repeat(cv, 1f) - s / 2, s, s);
                        Plugin.Log.LogInfo($"dye: cape '{mesh.name}' back found at uv {area}");
                    }
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"dye: cape back: {e.Message}"); }
            // A failed or empty search is cached too, so it isn't retried.
            s_backArea[mesh.GetInstanceID()] = area;
            return area;
        }

        // The uv square on a shield's front: faces pointing outward in a ring around the board's
        // middle; default when the mesh can't be read or too few faces qualify.
        private static Rect FaceArea(GameObject shield, Transform wearer)
        {
            if (shield == null) return default;
            MeshFilter best = null; float bestSize = 0f;
            // The mesh with the largest bounds is taken as the board.
            foreach (var mf in shield.GetComponentsInChildren<MeshFilter>())
                if (mf.sharedMesh != null && mf.sharedMesh.bounds.size.sqrMagnitude > bestSize)
                { bestSize = mf.sharedMesh.bounds.size.sqrMagnitude; best = mf; }
            var mesh = best != null ? best.sharedMesh : null;
            if (mesh == null) return default;
            if (s_faceArea.TryGetValue(mesh.GetInstanceID(), out var cached)) return cached;
            Rect area = default;
            try
            {
                if (!mesh.isReadable)
                { Plugin.Log.LogInfo($"dye: shield '{mesh.name}' can't be read, its emblem is a decal"); }
                else
                {
                    var bounds = mesh.bounds;
                    Vector3 e = bounds.extents;
                    // The smallest extent is taken as the board's thickness, and its axis as the
                    // board's normal.
                    int face = e.x <= e.y && e.x <= e.z ? 0 : e.y <= e.z ? 1 : 2; // the board is thinnest
                    Vector3 axis = face == 0 ? Vector3.right : face == 1 ? Vector3.up : Vector3.forward;
                    float radius = face == 0 ? e.x : face == 1 ? e.y : e.z;
                    // Half the smaller of the two in-plane extents, so the ring stays inside a
                    // non-round board.
                    float half = Mathf.Min(face == 0 ? e.y : e.x, face == 2 ? e.y : e.z);

                    // Front: the side facing away from the wearer's chest
                    Vector3 c1 = best.transform.TransformPoint(bounds.center + axis * radius);
                    Vector3 c2 = best.transform.TransformPoint(bounds.center - axis * radius);
                    Vector3 toward = wearer.position + Vector3.up * 1.2f;
                    // The front is the face whose far side lies farther from a point 1.2 above the
                    // wearer's feet.
                    Vector3 front = (c1 - toward).sqrMagnitude > (c2 - toward).sqrMagnitude ? axis : -axis;

                    var verts = mesh.vertices; var nrm = mesh.normals;
                    var uvs = mesh.uv;
                    var pick = new System.Collections.Generic.List<int>();
                    for (int i = 0; i < verts.Length && i < uvs.Length && i < nrm.Length; i++)
                        if (Vector3.Dot(nrm[i], front) >= 0.5f)
                        {
                            Vector3 p = verts[i] - bounds.center;
                            p -= axis * Vector3.Dot(p, axis);
                            float r = p.magnitude;
                            // This keeps a ring between 15% and 60% of the half-width, leaving out
                            // the boss and the rim. Example: half 0.5 keeps r from 0.075 to 0.3.
                            if (r > half * 0.15f && r < half * 0.6f) pick.Add(i);
                        }
                    if (pick.Count > 8)
                    {
                        // Centre at the mean uv, extent from the 10th..90th percentile spread
                        float cu = pick.Average(i => uvs[i].x), cv = pick.Average(i => uvs[i].y);
                        var us = pick.Select(i => uvs[i].x).OrderBy(x => x).ToList();
                        var vs = pick.Select(i => uvs[i].y).OrderBy(y => y).ToList();
                        float du = us[(int)(us.Count * 0.9f)] - us[(int)(us.Count * 0.1f)];
                        float dv = vs[(int)(vs.Count * 0.9f)] - vs[(int)(vs.Count * 0.1f)];
                        // 90% of the smaller spread, kept within 0.08..0.6.
                        float s = Mathf.Clamp(Mathf.Min(du, dv) * 0.9f, 0.08f, 0.6f);
                        area = new Rect(Mathf.Repeat(cu, 1f) - s / 2, Mathf.Repeat(cv, 1f) - s / 2, s, s);
                        Plugin.Log.LogInfo($"dye: shield '{mesh.name}' face found at uv {area}");
                    }
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"dye: shield face: {e.Message}"); }
            s_faceArea[mesh.GetInstanceID()] = area;
            return area;
        }

        // Puts the banner on the shield's largest mesh: a skin of its front faces when the mesh
        // can be read, else a flat quad in front of it.
        private static void ShieldDecal(GameObject shield, string emblem, Transform wearer)
        {
            if (shield == null) return;
            // Any emblem from an earlier paint is removed first, so they never pile up and an
            // undyed shield loses its emblem.
            var old = shield.transform.Find("cb_dye_emblem");
            if (old != null) Object.Destroy(old.gameObject);
            if (emblem == null) return;
            MeshFilter best = null; float bestSize = 0f;
            foreach (var mf in shield.GetComponentsInChildren<MeshFilter>())
                if (mf.sharedMesh != null && mf.sharedMesh.bounds.size.sqrMagnitude > bestSize)
                { bestSize = mf.sharedMesh.bounds.size.sqrMagnitude; best = mf; }
            if (best == null) return;
            var bounds = best.sharedMesh.bounds;
            Vector3 e = bounds.extents;
            int face = e.x <= e.y && e.x <= e.z ? 0 : e.y <= e.z ? 1 : 2; // the board is thinnest
            Vector3 axis = face == 0 ? Vector3.right : face == 1 ? Vector3.up : Vector3.forward;
            float radius = face == 0 ? e.x : face == 1 ? e.y : e.z;
            float diameter = 2f * Mathf.Min(face == 0 ? e.y : e.x, face == 2 ? e.y : e.z);
            Vector3 c1 = best.transform.TransformPoint(bounds.center + axis * radius);
            Vector3 c2 = best.transform.TransformPoint(bounds.center - axis * radius);
            Vector3 toward = wearer.position + Vector3.up * 1.2f;
            Vector3 front = (c1 - toward).sqrMagnitude > (c2 - toward).sqrMagnitude ? axis : -axis;
            // A readable mesh decides its own front and carries the emblem on its own surface
            if (best.sharedMesh.isReadable) front = FrontOf(best.sharedMesh, bounds.center, axis, diameter * 0.5f, front);
            var overlay = best.sharedMesh.isReadable
                ? Overlay(best.sharedMesh, bounds.center, front, diameter * 0.62f) : null;
            if (overlay != null)
            {
                var decal = new GameObject("cb_dye_emblem");
                // Parented with local values kept, so the overlay's vertices, which are in this
                // mesh's space, sit on the board.
                decal.transform.SetParent(best.transform, false);
                decal.AddComponent<MeshFilter>().sharedMesh = overlay;
                var mr = decal.AddComponent<MeshRenderer>();
                mr.sharedMaterial = EmblemMat(emblem);
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // Built under the mesh so the overlay's local-space vertices line up, then moved
                // up to the shield with its world pose kept. That way the shield's direct-child
                // lookup by name finds it on the next repaint.
                decal.transform.SetParent(shield.transform, true);
                return;
            }
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The primitive's collider is removed so the emblem has no physics.
            Object.Destroy(quad.GetComponent<Collider>());
            quad.name = "cb_dye_emblem";
            quad.transform.SetParent(best.transform, false);
            // Off the surface it sits on: toward the front
            quad.transform.localPosition = bounds.center + front * (radius * 0.55f);
            // The face's own edges keep their direction on the board, whichever way it lies
            quad.transform.localRotation = Quaternion.LookRotation(-front,
                face == 1 ? Vector3.forward : Vector3.up);
            quad.transform.localScale = Vector3.one * diameter * 0.6f;
            var rend = quad.GetComponent<Renderer>();
            rend.sharedMaterial = EmblemMat(emblem);
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            quad.transform.SetParent(shield.transform, true);
        }

        // Which side of the board is the front: the mean height along the axis of the verts near
        // the middle against that of the verts near the rim. No clear answer keeps the fallback.
        private static Vector3 FrontOf(Mesh m, Vector3 centre, Vector3 axis, float radius, Vector3 fallback)
        {
            try
            {
                var verts = m.vertices;
                float middleSum = 0, rimSum = 0; int middleN = 0, rimN = 0;
                foreach (var v in verts)
                {
                    var p = v - centre;
                    float h = Vector3.Dot(p, axis);
                    var off = p - axis * h;
                    float r = off.magnitude;
                    // The middle is inside a quarter of the radius and the rim lies beyond three
                    // quarters. Vertices in between are not counted.
                    if (r < radius * 0.25f) { middleSum += h; middleN++; }
                    else if (r > radius * 0.75f) { rimSum += h; rimN++; }
                }
                if (middleN == 0 || rimN == 0) return fallback;
                float d = middleSum / middleN - rimSum / rimN;
                // Differences under 0.001 are treated as flat.
                if (Mathf.Abs(d) < 1e-3f) return fallback;
                // The side the middle stands out toward is the front.
                return d > 0f ? axis : -axis;
            }
            catch { return fallback; }
        }

        // A copy of the mesh's outward faces, lifted off the surface, with uvs projected flat
        // across the emblem's square.
        private static Mesh Overlay(Mesh src, Vector3 centre, Vector3 outward, float size)
        {
            var key = (src.GetInstanceID(), outward);
            if (s_overlays.TryGetValue(key, out var cached)) return cached;
            Mesh made = null;
            try
            {
                var verts = src.vertices; var nrm = src.normals; var tris = src.triangles;
                if (nrm == null || nrm.Length != verts.Length) return null;
                // A helper axis is chosen that is not nearly parallel to outward, so the cross
                // product never collapses to zero.
                Vector3 u = Vector3.Cross(outward, Mathf.Abs(Vector3.Dot(outward, Vector3.up)) > 0.9f ? Vector3.forward : Vector3.up).normalized;
                Vector3 v = Vector3.Cross(u, outward).normalized;
                // The lift is at least 0.002, else 0.4% of the mesh diagonal. Example: a diagonal
                // of 1.5 lifts by 0.006.
                float lift = Mathf.Max(0.002f, src.bounds.size.magnitude * 0.004f);
                var lifted = new Vector3[verts.Length]; var uvs = new Vector2[verts.Length];
                for (int i = 0; i < verts.Length; i++)
                {
                    lifted[i] = verts[i] + nrm[i] * lift;
                    var q = verts[i] - centre;
                    // The centre maps to (0.5, 0.5) and one size spans 0..1. Example: an offset of
                    // size/4 along u gives u = 0.75.
                    uvs[i] = new Vector2(Vector3.Dot(q, u) / size + 0.5f, Vector3.Dot(q, v) / size + 0.5f);
                }
                var pick = new System.Collections.Generic.List<int>();
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    // The three normals are summed, not averaged, so this is roughly a mean dot of
                    // at least 0.1.
                    if (Vector3.Dot(nrm[tris[i]] + nrm[tris[i + 1]] + nrm[tris[i + 2]], outward) < 0.3f) continue;
                    bool touches = false;
                    for (int k = 0; k < 3; k++)
                    {
                        var p = uvs[tris[i + k]];
                        // A face is kept if any corner falls within the emblem square plus a 5%
                        // margin.
                        if (p.x > -0.05f && p.x < 1.05f && p.y > -0.05f && p.y < 1.05f) touches = true;
                    }
                    if (!touches) continue;
                    pick.Add(tris[i]); pick.Add(tris[i + 1]); pick.Add(tris[i + 2]);
                }
                if (pick.Count == 0) return null;
                made = new Mesh { name = src.name + "_emblem" };
                // Past 65000 vertices, 16-bit indices can't address them all.
                if (lifted.Length > 65000) made.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                // Every vertex is kept. Only the triangles are filtered.
                made.vertices = lifted; made.normals = nrm; made.uv = uvs;
                made.triangles = pick.ToArray();
                made.RecalculateBounds();
                Plugin.Log.LogInfo($"dye: shield '{src.name}' emblem skin, {pick.Count / 3} faces");
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"dye: shield overlay: {e.Message}"); made = null; }
            s_overlays[key] = made;
            return made;
        }

        private static Material EmblemMat(string banner)
        {
            // A cached material that Unity has destroyed compares equal to null and is rebuilt.
            if (s_emblemMats.TryGetValue(banner, out var m) && m != null) return m;
            var art = GuildBanner.TextureOf(banner);
            // Padded by two transparent texels so the emblem's own edge isn't rewritten by bilinear
            Texture2D tex = art;
            if (art != null)
            {
                int pw = art.width, ph = art.height;
                // Two texels are added on each side. Example: 64×64 art becomes 68×68.
                var padded = new Texture2D(pw + 4, ph + 4, TextureFormat.RGBA32, false);
                padded.wrapMode = TextureWrapMode.Clamp;
                padded.name = "cb_dye_emblem_tex";
                tex = padded;
                // A new Color array is all transparent black, which forms the border.
                tex.SetPixels(new Color[(pw + 4) * (ph + 4)]);
                for (int y = 0; y < ph; y++)
                    for (int x = 0; x < pw; x++)
                        tex.SetPixel(x + 2, y + 2, art.GetPixelBilinear((x + 0.5f) / pw, (y + 0.5f) / ph));
                tex.Apply();
            }
            m = new Material(Shader.Find("Sprites/Default"))
                    { mainTexture = tex, name = "cb_dye_emblem" };
            s_emblemMats[banner] = m;
            return m;
        }

        // Swap every renderer on a visual instance to its recoloured material, or back.
        private static void Paint(GameObject g, (int d, int t, bool emb) c, string emblem, Rect area = default)
        {
            if (g == null) return;
            foreach (var r in g.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers found on inactive children are dyed too.
                if (r is ParticleSystemRenderer) continue; // no mesh to dye in this slot
                // The materials first seen on a renderer are kept for good. Every repaint dyes
                // from them, never from the materials currently shown.
                if (!s_orig.TryGetValue(r, out var orig)) s_orig[r] = orig = r.sharedMaterials;
                // No dye and no emblem puts the remembered materials back exactly.
                if (c.d == 0 && c.t == 0 && emblem == null) { r.sharedMaterials = orig; continue; }
                var mats = new Material[orig.Length];
                for (int i = 0; i < orig.Length; i++) mats[i] = Dye.DyedMat(orig[i], c.d, c.t, emblem, area);
                r.sharedMaterials = mats;
            }
        }
    }
}
