/*
 * Reads a Unity mesh into flat arrays. Read tries the CPU copy when the mesh is readable. If that
 * path is skipped or throws, it decodes the GPU vertex and index buffers instead. It reports which
 * path succeeded, and joins any failure messages into note. Both paths add one index array per
 * submesh, empty for non-triangle topology. When weights are asked for, both paths build
 * per-vertex counts, bone indices and weights and pass them to CharDumpFormat.PackTop4. Bake
 * renders a skinned pose into a temporary mesh, reads it through the CPU path, and returns a
 * matrix from the renderer's pose into the space of modelParent.
 */
using System;

namespace KatanaMod
{
    /// <summary>
    /// Reads mesh geometry. It uses the CPU copy when the mesh is readable. Otherwise it
    /// decodes the GPU vertex and index buffers.
    /// </summary>
    internal static class MeshReader
    {
        /// <summary>CPU copy if readable, otherwise the GPU path. <paramref name="source"/> says which.</summary>
        public static DumpMeshData Read(UnityEngine.Mesh mesh, bool weights, out string source, out string note)
        {
            note = null;
            if (mesh.isReadable)
            {
                // source is assigned before the call so the out parameter is set. If ReadCpu
                // throws, it is overwritten by a later branch.
                try { source = "cpu"; return ReadCpu(mesh, weights); }
                catch (Exception e) { note = "cpu read failed: " + e.Message; }
            }
            try
            {
                var d = ReadGpu(mesh, weights);
                source = "gpu";
                return d;
            }
            catch (Exception e)
            {
                // If both paths fail, note becomes "cpu read failed: X; gpu read failed: Y".
                note = (note != null ? note + "; " : "") + "gpu read failed: " + e.Message;
            }
            // Reached only when every attempted path threw; the caller gets null.
            source = "none";
            return null;
        }

        private static DumpMeshData ReadCpu(UnityEngine.Mesh mesh, bool weights)
        {
            var d = new DumpMeshData();
            var v = mesh.vertices;
            int n = v.Length;
            d.v = new float[n * 3];
            for (int k = 0; k < n; k++) { d.v[k * 3] = v[k].x; d.v[k * 3 + 1] = v[k].y; d.v[k * 3 + 2] = v[k].z; }
            var nr = mesh.normals;
            // Normals are kept only when there is exactly one per vertex; otherwise d.n stays
            // null. UVs below follow the same rule.
            if (nr != null && nr.Length == n)
            {
                d.n = new float[n * 3];
                for (int k = 0; k < n; k++) { d.n[k * 3] = nr[k].x; d.n[k * 3 + 1] = nr[k].y; d.n[k * 3 + 2] = nr[k].z; }
            }
            var uv = mesh.uv;
            if (uv != null && uv.Length == n)
            {
                d.uv = new float[n * 2];
                for (int k = 0; k < n; k++) { d.uv[k * 2] = uv[k].x; d.uv[k * 2 + 1] = uv[k].y; }
            }
            int sm = mesh.subMeshCount;
            for (int s = 0; s < sm; s++)
            {
                int[] t = null;
                // A submesh that is not triangles, or whose query throws, still gets an empty
                // array. This keeps d.tris aligned with submesh numbers.
                try { if (mesh.GetTopology(s) == UnityEngine.MeshTopology.Triangles) t = mesh.GetTriangles(s); } catch { }
                d.tris.Add(t ?? new int[0]);
            }
            if (weights)
            {
                try
                {
                    // These return influence counts per vertex and all influences in vertex order.
                    // They are used only when the counts cover every vertex and at least one
                    // influence exists. Exceptions are swallowed so the legacy path can run.
                    var bpv = mesh.GetBonesPerVertex();
                    var all = mesh.GetAllBoneWeights();
                    if (bpv.Length == n && all.Length > 0)
                    {
                        var counts = new int[n];
                        for (int k = 0; k < n; k++) counts[k] = bpv[k];
                        var idx = new int[all.Length];
                        var wt = new float[all.Length];
                        for (int k = 0; k < all.Length; k++) { idx[k] = all[k].boneIndex; wt[k] = all[k].weight; }
                        CharDumpFormat.PackTop4(counts, idx, wt, out d.w4i, out d.w4w);
                    }
                }
                catch { }
                // Still null here when the first path threw, had mismatched counts, or had no
                // influences.
                if (d.w4i == null)
                {
                    var bw = mesh.boneWeights;
                    if (bw != null && bw.Length == n)
                    {
                        var counts = new int[n];
                        var idx = new int[n * 4];
                        var wt = new float[n * 4];
                        for (int k = 0; k < n; k++)
                        {
                            // The legacy data has exactly four slots per vertex, so every count is
                            // 4, zero weights included.
                            counts[k] = 4;
                            idx[k * 4] = bw[k].boneIndex0; wt[k * 4] = bw[k].weight0;
                            idx[k * 4 + 1] = bw[k].boneIndex1; wt[k * 4 + 1] = bw[k].weight1;
                            idx[k * 4 + 2] = bw[k].boneIndex2; wt[k * 4 + 2] = bw[k].weight2;
                            idx[k * 4 + 3] = bw[k].boneIndex3; wt[k * 4 + 3] = bw[k].weight3;
                        }
                        CharDumpFormat.PackTop4(counts, idx, wt, out d.w4i, out d.w4w);
                    }
                }
            }
            return d;
        }

        /// <summary>
        /// Bytes per component. The default of 1 covers the 8-bit formats. Float16 with four
        /// components occupies offsets off, off+2, off+4 and off+6.
        /// </summary>
        private static int FormatSize(UnityEngine.Rendering.VertexAttributeFormat f)
        {
            switch (f)
            {
                case UnityEngine.Rendering.VertexAttributeFormat.Float16:
                case UnityEngine.Rendering.VertexAttributeFormat.UNorm16:
                case UnityEngine.Rendering.VertexAttributeFormat.SNorm16:
                case UnityEngine.Rendering.VertexAttributeFormat.UInt16:
                case UnityEngine.Rendering.VertexAttributeFormat.SInt16: return 2;
                case UnityEngine.Rendering.VertexAttributeFormat.Float32:
                case UnityEngine.Rendering.VertexAttributeFormat.UInt32:
                case UnityEngine.Rendering.VertexAttributeFormat.SInt32: return 4;
                default: return 1;
            }
        }

        /// <summary>
        /// Normalized formats map to [0,1] or [-1,1]. The SNorm results are clamped because
        /// -128/127 falls below -1. Integer formats return their raw numeric value, which is how
        /// blend indices come through. Formats not listed decode as 0.
        /// </summary>
        private static float Decode(byte[] b, int o, UnityEngine.Rendering.VertexAttributeFormat f)
        {
            switch (f)
            {
                case UnityEngine.Rendering.VertexAttributeFormat.Float32: return BitConverter.ToSingle(b, o);
                case UnityEngine.Rendering.VertexAttributeFormat.Float16: return UnityEngine.Mathf.HalfToFloat(BitConverter.ToUInt16(b, o));
                case UnityEngine.Rendering.VertexAttributeFormat.UNorm8: return b[o] / 255f;
                case UnityEngine.Rendering.VertexAttributeFormat.SNorm8: return UnityEngine.Mathf.Max(-1f, (sbyte)b[o] / 127f);
                case UnityEngine.Rendering.VertexAttributeFormat.UNorm16: return BitConverter.ToUInt16(b, o) / 65535f;
                case UnityEngine.Rendering.VertexAttributeFormat.SNorm16: return UnityEngine.Mathf.Max(-1f, BitConverter.ToInt16(b, o) / 32767f);
                case UnityEngine.Rendering.VertexAttributeFormat.UInt8: return b[o];
                case UnityEngine.Rendering.VertexAttributeFormat.SInt8: return (sbyte)b[o];
                case UnityEngine.Rendering.VertexAttributeFormat.UInt16: return BitConverter.ToUInt16(b, o);
                case UnityEngine.Rendering.VertexAttributeFormat.SInt16: return BitConverter.ToInt16(b, o);
                case UnityEngine.Rendering.VertexAttributeFormat.UInt32: return BitConverter.ToUInt32(b, o);
                case UnityEngine.Rendering.VertexAttributeFormat.SInt32: return BitConverter.ToInt32(b, o);
            }
            return 0f;
        }

        private static DumpMeshData ReadGpu(UnityEngine.Mesh mesh, bool weights)
        {
            int n = mesh.vertexCount;
            // Caches each stream's bytes by stream number, so attributes sharing a stream copy
            // that buffer only once.
            var streams = new System.Collections.Generic.Dictionary<int, byte[]>();
            DumpMeshData d = new DumpMeshData();
            // Returns n*want floats. For vertex k, component c is read at k*stride + off + c*size.
            // Only the first dim components are filled, so a 2-component attribute asked for as 3
            // leaves every third slot 0. Returns null with dim 0 when the attribute is absent.
            float[] AttrF(UnityEngine.Rendering.VertexAttribute a, int want, out int dim)
            {
                dim = 0;
                if (!mesh.HasVertexAttribute(a)) return null;
                int str = mesh.GetVertexAttributeStream(a);
                int off = mesh.GetVertexAttributeOffset(a);
                int stride = mesh.GetVertexBufferStride(str);
                var fmt = mesh.GetVertexAttributeFormat(a);
                dim = Math.Min(want, mesh.GetVertexAttributeDimension(a));
                int esz = FormatSize(fmt);
                byte[] buf = Stream(str);
                var arr = new float[n * want];
                for (int k = 0; k < n; k++)
                    for (int c = 0; c < dim; c++)
                        arr[k * want + c] = Decode(buf, k * stride + off + c * esz, fmt);
                return arr;
            }
            byte[] Stream(int s)
            {
                if (streams.TryGetValue(s, out var b)) return b;
                int stride = mesh.GetVertexBufferStride(s);
                // The copy is sized n*stride bytes. The GraphicsBuffer is disposed by using.
                b = new byte[n * stride];
                using (var gb = mesh.GetVertexBuffer(s))
                {
                    if (gb == null) throw new InvalidOperationException("no vertex buffer " + s);
                    gb.GetData(b);
                }
                streams[s] = b;
                return b;
            }

            int dim;
            d.v = AttrF(UnityEngine.Rendering.VertexAttribute.Position, 3, out dim);
            // Positions are required. Throwing here makes Read record a gpu failure.
            if (d.v == null) throw new InvalidOperationException("no positions");
            d.n = AttrF(UnityEngine.Rendering.VertexAttribute.Normal, 3, out dim);
            d.uv = AttrF(UnityEngine.Rendering.VertexAttribute.TexCoord0, 2, out dim);

            // Measures how many indices to copy as the furthest end of any submesh. Submeshes
            // covering 0–300 and 300–360 give 360, which is 720 bytes for UInt16.
            int total = 0;
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                var sub = mesh.GetSubMesh(s);
                total = Math.Max(total, sub.indexStart + sub.indexCount);
            }
            bool u16 = mesh.indexFormat == UnityEngine.Rendering.IndexFormat.UInt16;
            byte[] ib = new byte[total * (u16 ? 2 : 4)];
            using (var gb = mesh.GetIndexBuffer())
            {
                if (gb == null) throw new InvalidOperationException("no index buffer");
                gb.GetData(ib);
            }
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                var sub = mesh.GetSubMesh(s);
                if (sub.topology != UnityEngine.MeshTopology.Triangles)
                {
                    d.tris.Add(new int[0]); continue;
                }
                var t = new int[sub.indexCount];
                for (int k = 0; k < sub.indexCount; k++)
                {
                    int o = sub.indexStart + k;
                    // baseVertex is added so every index refers into the whole vertex array read
                    // above.
                    t[k] = (int)(u16 ? BitConverter.ToUInt16(ib, o * 2) : BitConverter.ToUInt32(ib, o * 4)) + sub.baseVertex;
                }
                d.tris.Add(t);
            }

            if (weights)
            {
                int bd;
                // The weight and index attributes may have different component counts, bd and
                // idim. The loop below fills four slots per vertex from them.
                float[] wv = AttrF(UnityEngine.Rendering.VertexAttribute.BlendWeight, 4, out bd);
                float[] ix = AttrF(UnityEngine.Rendering.VertexAttribute.BlendIndices, 4, out int idim);
                if (ix != null)
                {
                    var counts = new int[n];
                    var idx = new int[n * 4];
                    var wt = new float[n * 4];
                    for (int k = 0; k < n; k++)
                    {
                        counts[k] = 4;
                        float sum = 0;
                        for (int c = 0; c < 4; c++)
                        {
                            idx[k * 4 + c] = c < idim ? (int)ix[k * 4 + c] : 0;
                            float w;
                            // Slots past idim get weight 0. Stored weights are used while c < bd.
                            // With no weight attribute, the first influence gets 1. Otherwise the
                            // first missing slot takes the remainder, so stored weights 0.5, 0.3,
                            // 0.1 with four indices give 0.1 to the fourth.
                            if (c >= idim) w = 0f;
                            else if (wv != null && c < bd) w = wv[k * 4 + c];
                            else if (wv == null || bd == 0) w = c == 0 ? 1f : 0f; // missing weights = fully bound
                            else w = c == bd ? UnityEngine.Mathf.Max(0f, 1f - sum) : 0f;
                            wt[k * 4 + c] = w;
                            sum += w;
                        }
                    }
                    // Runs only when blend indices exist; without them w4i and w4w stay null.
                    CharDumpFormat.PackTop4(counts, idx, wt, out d.w4i, out d.w4w);
                }
            }
            return d;
        }

        /// <summary>Read-only baked pose for a SkinnedMeshRenderer, in mesh space.</summary>
        public static DumpMeshData Bake(UnityEngine.SkinnedMeshRenderer smr, UnityEngine.Transform modelParent, out float[] meshToModel)
        {
            meshToModel = null;
            var baked = new UnityEngine.Mesh();
            try
            {
                // The pose is baked with scale applied to the vertices. It is rejected when
                // unreadable or empty, and read without weights.
                smr.BakeMesh(baked, useScale: true);
                if (!baked.isReadable || baked.vertexCount == 0) return null;
                var d = ReadCpu(baked, false);
                // Scale is left out of the TRS, since BakeMesh already applied it to the vertices.
                // The renderer's world position and rotation are then taken into the local space
                // of modelParent.
                var m = modelParent.worldToLocalMatrix * UnityEngine.Matrix4x4.TRS(smr.transform.position, smr.transform.rotation, UnityEngine.Vector3.one);
                meshToModel = KatanaCharacterDump.M(m);
                return d;
            }
            catch { return null; }
            finally { UnityEngine.Object.Destroy(baked); }
        }
    }

}
