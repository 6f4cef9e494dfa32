/*
 * Writes the current pose of a player's first-person arms and third-person body to disk as
 * Wavefront OBJ meshes plus JSON bone descriptions, behind a boolean config entry that is bound
 * lazily. Export picks a reference transform for each dump and collects that part's skinned
 * renderers, inactive ones included. For the arms that transform is the local camera, then
 * Camera.main, then the arms root; for the body it is the rig's own transform. Write bakes each
 * renderer, converts vertices, normals and bones into that frame, and writes both files. Numbers
 * use the invariant culture, so the decimal separator stays '.' on any locale. Exceptions from the
 * dump are caught and logged as one warning.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace KatanaMod
{
    /// <summary>
    /// Debug exporter for the F9 rig dump. Writes, under BepInEx/config/katana_rig/:
    ///   * fp_arms.obj + fp_arms_bones.json — the first-person arms, baked (SkinnedMeshRenderer.BakeMesh)
    ///     in their current pose, expressed in the local player camera's space.
    ///   * tp_body.obj + tp_body_bones.json — the skinned third-person body, same baked pose, expressed in the
    ///     third-person rig's root space.
    /// Each JSON carries the bone palette (position and rotation in the dump space, local transform, and
    /// bind matrices of the skinned renderers). Read-only: nothing here modifies the rig.
    /// </summary>
    internal static class KatanaRigExport
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static ConfigEntry<bool> cfg;
        private static bool bound;
        /// <summary>
        /// Binding waits until the plugin and its config exist, and is retried on every read until
        /// then. If Bind throws, `bound` latches true while `cfg` stays null, so Enabled returns
        /// false from then on.
        /// </summary>
        public static bool Enabled
        {
            get
            {
                if (!bound)
                {
                    try
                    {
                        ConfigFile f = KatanaPlugin.Instance != null ? KatanaPlugin.Instance.Config : null;
                        if (f != null)
                        {
                            bound = true;
                            cfg = f.Bind("Debug", "DumpMeshes", false,
                                "F9 (Tuner) rig dump also writes the first-person arms and the third-person body "
                                + "as OBJ meshes (baked in the current pose) + bone JSON to BepInEx/config/katana_rig/ "
                                + "(for offline animation work). Read-only.");
                        }
                        // else: config not ready; keep trying on later calls (don't latch)
                    }
                    catch { bound = true; }
                }
                // Reading Value is wrapped as well, so this getter never throws to its caller.
                try { return cfg != null && cfg.Value; } catch { return false; }
            }
        }

        public static void Export(PlayerAnimation anim)
        {
            try
            {
                if (anim == null) { return; }
                // Paths.ConfigPath is BepInEx's config folder, and CreateDirectory does nothing if
                // the folder already exists.
                string root = Path.Combine(Paths.ConfigPath, "katana_rig");
                Directory.CreateDirectory(root);
                StringBuilder sb = new StringBuilder();
                Transform camTf = null;
                try
                {
                    // Any exception from the camera lookup is swallowed so that the Camera.main
                    // fallback below still gets a chance.
                    Camera cam = Pigeon.Movement.PlayerLook.LocalCamera;
                    if (cam != null) { camTf = cam.transform; }
                }
                catch { }
                if (camTf == null && Camera.main != null) { camTf = Camera.main.transform; }
                Transform fpRoot = null;
                try { fpRoot = anim.FirstPersonRoot; } catch { }
                if (fpRoot != null)
                {
                    SkinnedMeshRenderer[] smrs = fpRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                    // With no camera found, the arms root becomes the frame, so coordinates are
                    // relative to the arms themselves.
                    int verts = Write(smrs, camTf != null ? camTf : fpRoot, Path.Combine(root, "fp_arms"), "camera");
                    sb.Append(string.Format("fp_arms: {0} skinned renderers, {1} vertices (camera space)", smrs.Length, verts));
                }
                ThirdPersonRig tp = null;
                try { tp = anim.ThirdPersonRig; } catch { }
                // LocalThirdPersonRig is consulted only when ThirdPersonRig is null or throws.
                if (tp == null) { try { tp = anim.LocalThirdPersonRig; } catch { } }
                if (tp != null)
                {
                    SkinnedMeshRenderer[] smrs = tp.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                    int verts = Write(smrs, tp.transform, Path.Combine(root, "tp_body"), "rig root");
                    sb.Append(string.Format(" | tp_body: {0} skinned renderers, {1} vertices (rig-root space)", smrs.Length, verts));
                }
                // If neither part was found, the summary is empty but the line is still logged,
                // which shows that Export ran.
                KatanaPlugin.Logger?.LogInfo(string.Format("[Katana] DumpMeshes → {0}: {1}", root, sb));
            }
            catch (Exception ex) { KatanaPlugin.Logger?.LogWarning(string.Format("[Katana] DumpMeshes failed: {0}", ex)); }
        }

        // ===================================================================== core

        private static string F(float v) { return v.ToString("0.######", Inv); }
        /// <summary>
        /// Vectors and quaternions are written as JSON arrays, e.g. "[0.1,0,-2.5]". F keeps up to
        /// six decimals and drops trailing zeros.
        /// </summary>
        private static string V3(Vector3 v) { return "[" + F(v.x) + "," + F(v.y) + "," + F(v.z) + "]"; }
        private static string Q(Quaternion q) { return "[" + F(q.x) + "," + F(q.y) + "," + F(q.z) + "," + F(q.w) + "]"; }

        /// <summary>
        /// Walks up to the scene root and reverses the list, so Hand under Arm under Rig gives
        /// "Rig/Arm/Hand".
        /// </summary>
        private static string Path0(Transform t)
        {
            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
            for (Transform c = t; c != null; c = c.parent) { names.Add(c.name); }
            names.Reverse();
            return string.Join("/", names);
        }

        // returns total vertex count across renderers
        private static int Write(SkinnedMeshRenderer[] smrs, Transform frame, string basePath, string frameName)
        {
            // OBJ indices are 1-based and count across every object in the file. That is why
            // baseIndex starts at 1 and grows by each renderer's vertex count.
            StringBuilder obj = new StringBuilder(1 << 16);
            obj.Append("# Katana mod DumpMeshes — baked skinned meshes, space: ").Append(frameName).Append('\n');
            int baseIndex = 1, totalVerts = 0;
            // Maps world points into the dump frame. Rotations get frameInv instead, because
            // normals and orientations must not pick up translation.
            Matrix4x4 w2f = frame.worldToLocalMatrix;
            // Re-express rotations from world space into the dump space.
            Quaternion frameInv = Quaternion.Inverse(frame.rotation);
            // A bone shared by several renderers gets one entry, in the order it was first seen.
            // The per-renderer lists still name it each time.
            var order = new System.Collections.Generic.Dictionary<Transform, int>();
            var orderList = new System.Collections.Generic.List<Transform>();
            StringBuilder json = new StringBuilder(1 << 14);
            json.Append("{\n \"space\": \"").Append(frameName).Append("\",\n \"frame\": \"").Append(Esc(Path0(frame))).Append("\",\n \"renderers\": [\n");
            bool first = true;
            foreach (SkinnedMeshRenderer smr in smrs)
            {
                if (smr == null) { continue; }
                Mesh baked = new Mesh();
                // The bake is relative to the renderer's own transform. With useScale true it
                // already carries that transform's scale. A renderer that fails to bake is skipped
                // and leaves no entry in either file.
                try { smr.BakeMesh(baked, true); } catch { continue; }
                Vector3[] verts = baked.vertices;
                Vector3[] norms = baked.normals;
                Vector2[] uvs = baked.uv;
                // Unit scale here keeps the renderer's scale from being applied twice, since the
                // bake already includes it.
                Matrix4x4 rel = Matrix4x4.TRS(smr.transform.position, smr.transform.rotation, Vector3.one); // local → world
                obj.Append("o ").Append(smr.name).Append('\n');
                for (int i = 0; i < verts.Length; i++)
                {
                    Vector3 p = w2f.MultiplyPoint3x4(rel.MultiplyPoint3x4(verts[i]));
                    obj.Append("v ").Append(F(p.x)).Append(' ').Append(F(p.y)).Append(' ').Append(F(p.z)).Append('\n');
                }
                // Normals and UVs are written only when they match the vertex count one-to-one, so
                // a face can reuse the same index for v, vt and vn.
                bool haveN = norms != null && norms.Length == verts.Length;
                bool haveUV = uvs != null && uvs.Length == verts.Length;
                if (haveN)
                {
                    for (int i = 0; i < norms.Length; i++)
                    {
                        Vector3 n = frameInv * (smr.transform.rotation * norms[i]);
                        obj.Append("vn ").Append(F(n.x)).Append(' ').Append(F(n.y)).Append(' ').Append(F(n.z)).Append('\n');
                    }
                }
                if (haveUV)
                {
                    for (int i = 0; i < uvs.Length; i++) { obj.Append("vt ").Append(F(uvs[i].x)).Append(' ').Append(F(uvs[i].y)).Append('\n'); }
                }
                for (int sm = 0; sm < baked.subMeshCount; sm++)
                {
                    obj.Append("g ").Append(smr.name).Append("_").Append(sm).Append('\n');
                    int[] tris = baked.GetTriangles(sm);
                    // The `t + 2` bound ignores a trailing incomplete triple instead of reading
                    // past the array.
                    for (int t = 0; t + 2 < tris.Length; t += 3)
                    {
                        obj.Append('f');
                        for (int k = 0; k < 3; k++)
                        {
                            int idx = tris[t + k] + baseIndex;
                            obj.Append(' ').Append(idx);
                            // Produces "v/vt/vn", "v//vn" or "v/vt" depending on which attributes
                            // exist. For example, with normals only and idx 5 the corner is
                            // "5//5".
                            if (haveUV || haveN) { obj.Append('/').Append(haveUV ? idx.ToString(Inv) : "").Append(haveN ? "/" + idx.ToString(Inv) : ""); }
                        }
                        obj.Append('\n');
                    }
                }
                baseIndex += verts.Length;
                totalVerts += verts.Length;
                // Destroy is deferred by Unity, but the arrays were copied out above, so this
                // renderer's data is already final.
                UnityEngine.Object.Destroy(baked);

                Transform[] bones = smr.bones;
                // Bind poses are indexed in parallel with smr.bones; a bone beyond the bind array
                // is written without a "bind" field.
                Matrix4x4[] binds = smr.sharedMesh != null ? smr.sharedMesh.bindposes : null;
                json.Append(first ? "" : ",\n");
                json.Append("  {\"name\": \"").Append(Esc(smr.name)).Append("\", \"rootBone\": \"").Append(Esc(smr.rootBone != null ? smr.rootBone.name : "")).Append("\", \"vertices\": ").Append(verts.Length).Append(", \"bones\": [");
                first = false;
                for (int b = 0; bones != null && b < bones.Length; b++)
                {
                    Transform t = bones[b];
                    // A null bone slot is written with an empty name and kept out of the bone
                    // palette.
                    if (t != null && !order.ContainsKey(t)) { order[t] = orderList.Count; orderList.Add(t); }
                    json.Append(b > 0 ? ", " : "").Append("{\"bone\": \"").Append(Esc(t != null ? t.name : "")).Append('"');
                    if (binds != null && b < binds.Length)
                    {
                        Matrix4x4 bp = binds[b];
                        json.Append(", \"bind\": [");
                        // The bind matrix is flattened row by row. `r + c > 0` is false only for
                        // the first element, so the comma goes before every later entry.
                        for (int r = 0; r < 4; r++) { for (int c = 0; c < 4; c++) { json.Append(r + c > 0 ? "," : "").Append(F(bp[r, c])); } }
                        json.Append(']');
                    }
                    json.Append('}');
                }
                json.Append("]}");
            }
            json.Append("\n ],\n \"bones\": [\n");
            for (int i = 0; i < orderList.Count; i++)
            {
                Transform t = orderList[i];
                Vector3 p = w2f.MultiplyPoint3x4(t.position);
                Quaternion qm = frameInv * t.rotation;
                // A bone's "length" is the distance to its farthest child, and "childAxisLocal" is
                // the direction to that child in the bone's local space. A bone with no children
                // gets length 0 and null.
                float bestLen = 0f; string bestAxis = "";
                for (int c = 0; c < t.childCount; c++)
                {
                    Transform ch = t.GetChild(c);
                    float l = (ch.position - t.position).magnitude;
                    if (l > bestLen) { bestLen = l; bestAxis = V3(t.InverseTransformDirection((ch.position - t.position).normalized)); }
                }
                json.Append("  {\"name\": \"").Append(Esc(t.name)).Append("\", \"parent\": \"").Append(Esc(t.parent != null ? t.parent.name : "")).Append("\", \"path\": \"").Append(Esc(Path0(t))).Append("\", \"pos\": ").Append(V3(p)).Append(", \"rot\": ").Append(Q(qm))
                    .Append(", \"localPos\": ").Append(V3(t.localPosition)).Append(", \"localRot\": ").Append(Q(t.localRotation)).Append(", \"localScale\": ").Append(V3(t.localScale))
                    .Append(", \"lossyScale\": ").Append(V3(t.lossyScale)).Append(", \"length\": ").Append(F(bestLen)).Append(", \"childAxisLocal\": ").Append(bestAxis.Length > 0 ? bestAxis : "null").Append(i < orderList.Count - 1 ? "},\n" : "}\n");
            }
            json.Append(" ]\n}\n");
            // Both files are overwritten on every dump.
            File.WriteAllText(basePath + ".obj", obj.ToString());
            File.WriteAllText(basePath + "_bones.json", json.ToString());
            return totalVerts;
        }

        /// <summary>
        /// Only backslash and double quote are escaped for the JSON strings.
        /// </summary>
        private static string Esc(string s) { return s == null ? "" : s.Replace("\\", "\\\\").Replace("\"", "\\\""); }
    }
}
