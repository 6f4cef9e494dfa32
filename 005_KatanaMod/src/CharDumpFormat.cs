/*
 * Turns captured character data (transforms, renderers, mesh streams, materials, clips) into the
 * text files of one character folder: OBJ meshes, MTL materials, per-renderer weight JSON,
 * skeleton.json, animations.json, per-clip anim JSON, a summary line and a README. Helpers run
 * first: AssignUniqueNames fills each transform's uname, which the weight, skeleton and renderer
 * output reads. PackTop4 reduces skin weights to four per vertex, and BuildTracks compresses a
 * sampled pose grid into tracks. WriteRendererFiles and WriteCharacterIndex call the generators
 * and pass every string through WriteText. WriteText applies the per-file size cap and returns the
 * byte count that callers add up. Apart from the constants and the invariant culture, the methods
 * share no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace KatanaMod
{
    // =======================================================================
    //  PURE FORMAT layer — no Unity / Wwise / IL2CPP types.
    // =======================================================================
    internal static class CharDumpFormat
    {
        /// <summary>
        /// Written as "version" into every JSON file and into the OBJ header and README, so readers
        /// can tell which layout they are parsing.
        /// </summary>
        public const int Version = 1;
        /// <summary>
        /// Fixed rate reported in animations.json and the README. Each clip's own sampling rate is
        /// written separately from its fps field.
        /// </summary>
        public const float SampleFps = 30f;
        public const int MaxFramesPerClip = 1800;        // 60 s @ 30 fps
        /// <summary>
        /// 64 MiB. WriteText refuses any single file whose UTF-8 encoding is larger than this and
        /// records a note instead.
        /// </summary>
        public const long MaxFileBytes = 64L * 1024 * 1024;
        /// <summary>
        /// 1536 MiB, i.e. 1.5 GiB, kept as a long so the multiplication does not overflow int.
        /// </summary>
        public const long MaxTotalBytes = 1536L * 1024 * 1024;
        /// <summary>
        /// Quoted in the README as the pixel size above which textures are scaled down.
        /// </summary>
        public const int MaxTextureSize = 2048;
        /// <summary>
        /// Tolerances used by Same: PosEps and ScaleEps bound each component's absolute difference,
        /// and RotEps bounds 1 - |dot| between quaternions.
        /// </summary>
        public const float PosEps = 1e-5f, RotEps = 2e-6f, ScaleEps = 1e-5f;

        /// <summary>
        /// Every number formatted here goes through the invariant culture, so the output never gets
        /// a locale decimal comma, e.g. "1,5".
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // ------------------------------------------------------------------
        //  Naming
        // ------------------------------------------------------------------
        public static string SafeName(string s, int maxLen = 64)
        {
            // A null or empty input yields the literal "unnamed" rather than an empty file name.
            if (string.IsNullOrEmpty(s)) return "unnamed";
            var sb = new StringBuilder(Math.Min(s.Length, maxLen));
            foreach (char c in s)
            {
                // The cap counts output characters, and every emitted character is ASCII, so
                // maxLen is also the byte length before the fallback below.
                if (sb.Length >= maxLen) break;
                // The allowed set is ASCII letters, digits, '.', '_' and '-'. Anything else,
                // including spaces, slashes and any non-ASCII character, becomes '_', so "Bone L"
                // becomes "Bone_L".
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') ||
                          c == '.' || c == '_' || c == '-';
                sb.Append(ok ? c : '_');
            }
            // Leading and trailing dots are stripped, so a name like ".." cannot turn into a
            // relative path component.
            string r = sb.ToString().Trim('.', ' ');
            // A result that is empty or all underscores gets the "unnamed" prefix while keeping
            // its underscores: "..." gives "unnamed", and a two-character non-ASCII name gives
            // "__", then "unnamed__". This prefix can make the result up to seven characters
            // longer than maxLen.
            if (r.Length == 0 || r.Trim('_').Length == 0) r = "unnamed" + (r.Length > 0 ? r : "");
            return r;
        }

        /// <summary>Case-insensitively unique name: append _2, _3 … and keep the length cap.</summary>
        public static string Unique(string name, HashSet<string> used, int maxLen = 60)
        {
            // The base is truncated first, so even the first, unsuffixed result respects maxLen.
            if (name.Length > maxLen) name = name.Substring(0, maxLen);
            string r = name;
            int n = 2;
            // The set stores lower-cased names, so "Hips" and "hips" collide. The loop keeps
            // increasing n until it finds a free name, which also steps past an existing "name_2".
            while (used.Contains(r.ToLowerInvariant()))
            {
                string suf = "_" + n.ToString(Inv);
                // When the suffix would overflow the cap, the base is cut to make room. For
                // example, a 60-character name with n = 2 keeps 58 characters and appends "_2",
                // giving 60.
                r = (name.Length + suf.Length > maxLen ? name.Substring(0, maxLen - suf.Length) : name) + suf;
                n++;
            }
            // The chosen name is recorded so that later calls, not only this one, avoid it.
            used.Add(r.ToLowerInvariant());
            return r;
        }

        /// <summary>
        /// Assigns uname in list order: the first transform with a given name keeps it, and later
        /// ones (case-insensitive duplicates) get _2, _3 and so on.
        /// </summary>
        public static void AssignUniqueNames(List<DumpTransform> ts)
        {
            var used = new HashSet<string>();
            foreach (var t in ts)
            {
                // Transforms with no name share the base "node" and are told apart by the
                // suffixes.
                string nm = string.IsNullOrEmpty(t.name) ? "node" : t.name;
                var sb = new StringBuilder(nm.Length);
                foreach (char c in nm) sb.Append(c < 32 ? '_' : c);  // keep emoji/UTF-8 names, strip control chars
                nm = sb.ToString();
                // Only names longer than 56 UTF-8 bytes are rewritten. SafeName then turns them
                // into ASCII of at most 56 bytes, which leaves room under Blender's 63-byte cap
                // for a uniqueness suffix. Shorter names keep their Unicode characters.
                if (Encoding.UTF8.GetByteCount(nm) > 56) nm = SafeName(nm, 56);  // Blender caps bone names at 63 bytes
                // Unique uses a 60-character cap here, but for names from the branch above the
                // 56-byte limit is the tighter one.
                t.uname = Unique(nm, used);
            }
        }

        // ------------------------------------------------------------------
        //  Weights
        // ------------------------------------------------------------------
        /// <summary>
        /// counts/boneIndex/weight are Unity's compressed per-vertex bone arrays
        /// (counts[v] consecutive entries of idx and w per vertex). Returns top-4
        /// influences per vertex, ordered by weight descending, renormalised to
        /// sum 1; a weight that is not positive is dropped, and a zero-influence
        /// vertex keeps four empty (index 0, weight 0) slots.
        /// </summary>
        public static void PackTop4(int[] counts, int[] idx, float[] w, out int[] i4, out float[] w4)
        {
            // Output holds four slots per vertex, in vertex order, with n taken from counts. Row v
            // occupies entries v*4 to v*4+3.
            int n = counts.Length;
            i4 = new int[n * 4];
            w4 = new float[n * 4];
            // o is the running start of the current vertex's run in the flat idx and w arrays. It
            // advances by each vertex's count.
            int o = 0;
            for (int vi = 0; vi < n; vi++)
            {
                // A negative count is treated as zero, so the offset never moves backwards.
                int c = Math.Max(0, counts[vi]);
                int m = 0;
                // bi and bw hold up to four influences found so far for this vertex, kept sorted
                // by weight in descending order. They are rebuilt for each vertex.
                var bi = new int[4]; var bw = new float[4];
                for (int j = 0; j < c; j++)
                {
                    int src = o + j;
                    // If counts claims more entries than idx or w actually holds, reading stops at
                    // the end of the shorter array.
                    if (src >= idx.Length || src >= w.Length) break;
                    float v = w[src];
                    if (!(v > 0f)) continue;               // also drops NaN
                    // Insertion point: walk left past strictly smaller weights. A tie therefore
                    // keeps the earlier influence in front.
                    int p = m;
                    while (p > 0 && bw[p - 1] < v) p--;
                    // p = 4 means the weight is no larger than all four kept entries, so it is
                    // discarded.
                    if (p >= 4) continue;                   // keep count at 4
                    // Entries from p onward shift down one slot, and the fourth falls off when
                    // four are already kept. For example, with kept weights [0.5, 0.3, 0.1, 0.05],
                    // a new weight of 0.2 gives p = 2 and the result [0.5, 0.3, 0.2, 0.1].
                    for (int k = Math.Min(m, 3); k > p; k--) { bw[k] = bw[k - 1]; bi[k] = bi[k - 1]; }
                    bw[p] = v; bi[p] = idx[src];
                    if (m < 4) m++;
                }
                // The offset advances by the full count even if the inner loop stopped early or
                // skipped entries, so the next vertex starts at its own run.
                o += c;
                // The sum uses only the kept weights and is accumulated in double. Dropped fifth
                // and later influences are not added back.
                double s = 0; for (int k = 0; k < m; k++) s += bw[k];
                for (int k = 0; k < 4; k++)
                {
                    // Unused slots get index 0 and weight 0. For example, kept weights 0.6 and 0.2
                    // sum to 0.8 and normalise to 0.75 and 0.25, followed by two 0/0 slots.
                    bool on = k < m && s > 0;
                    i4[vi * 4 + k] = on ? bi[k] : 0;
                    w4[vi * 4 + k] = on ? (float)(bw[k] / s) : 0f;
                }
            }
        }

        // ------------------------------------------------------------------
        //  Animation sample grid -> compact tracks
        // ------------------------------------------------------------------
        /// <summary>
        /// data is nF * nT * 10 floats, laid out [frame][transform][px py pz qx qy qz qw sx sy sz];
        /// rest holds the same 10 floats per transform. Per transform and channel
        /// (p/r/s, of 3/4/3 floats per frame): a channel that stays within eps of
        /// rest on every frame is omitted; one that differs from rest but does not
        /// vary across frames is stored once (p0/r0/s0, the frame-0 value); all
        /// others store nF values per component. Quaternion signs in data are
        /// flipped in place to stay continuous with the previous frame (frame 0
        /// with the rest rotation).
        /// </summary>
        public static List<DumpTrack> BuildTracks(int nT, int nF, float[] data, float[] rest, IList<string> names)
        {
            var tracks = new List<DumpTrack>();
            // Pick the representative of {q,-q} nearest its predecessor before
            // measuring spread (q and -q are the same rotation).
            for (int t = 0; t < nT; t++)
            {
                // The frames are visited in increasing order and each one is compared with its
                // already-corrected predecessor, so the whole sequence becomes one continuous sign
                // chain. This changes the caller's array in place.
                for (int f = 0; f < nF; f++)
                {
                    // c is the qx index for frame f and transform t (offset 3 inside the 10
                    // floats). pc is the same quaternion in the previous frame, or in rest when f
                    // is 0.
                    int c = (f * nT + t) * 10 + 3,
                        pc = f == 0 ? t * 10 + 3 : ((f - 1) * nT + t) * 10 + 3;
                    float[] pv = f == 0 ? rest : data;
                    float d = data[c] * pv[pc] + data[c + 1] * pv[pc + 1] + data[c + 2] * pv[pc + 2] + data[c + 3] * pv[pc + 3];
                    // A negative 4D dot product means the two quaternions lie on opposite
                    // hemispheres, so negating all four components picks the copy closer to the
                    // predecessor without changing the rotation.
                    if (d < 0) for (int k = 0; k < 4; k++) data[c + k] = -data[c + k];
                }
                DumpTrack tr = null;
                for (int ch = 0; ch < 3; ch++)
                {
                    // Each channel's start inside the 10-float record: position at 0, rotation at
                    // 3, scale at 7. Rotation has 4 components and the others have 3.
                    int off = ch == 0 ? 0 : ch == 1 ? 3 : 7;
                    int dim = ch == 1 ? 4 : 3;
                    // stat becomes true once any frame differs from rest. varies becomes true once
                    // any later frame differs from frame 0.
                    bool stat = false, varies = false;
                    for (int f = 0; f < nF; f++)
                    {
                        int o = (f * nT + t) * 10 + off;
                        if (!Same(ch, data, o, rest, t * 10 + off)) stat = true;
                        // The comparison base t*10+off inside data is frame 0 of this transform,
                        // because frame 0 starts at the front of the grid.
                        if (f > 0 && !Same(ch, data, o, data, t * 10 + off)) varies = true;
                        if (stat && varies) break;  // knowledge is monotone, no need to scan the rest
                    }
                    // A channel that matches rest on every frame is left out, and readers fall
                    // back to the rest value in skeleton.json.
                    if (!stat) continue;
                    // The track is created only when its first channel survives, so a transform
                    // that is fully at rest produces no track. The name is null when names is
                    // missing or too short.
                    if (tr == null) tr = new DumpTrack { t = t, name = (names != null && t < names.Count) ? names[t] : null };
                    if (!varies)
                    {
                        var v = new float[dim];
                        // The constant case stores the frame-0 value, which differs from rest by
                        // more than the tolerance.
                        Array.Copy(data, t * 10 + off, v, 0, dim);
                        if (ch == 0) tr.p0 = v; else if (ch == 1) tr.r0 = v; else tr.s0 = v;
                    }
                    else
                    {
                        var v = new float[nF * dim];
                        // The animated case is flat and frame-major, with nF*dim floats. For
                        // example, 31 frames of rotation give 124 floats, ordered frame 0's x y z
                        // w, then frame 1's, and so on.
                        for (int f = 0; f < nF; f++) Array.Copy(data, (f * nT + t) * 10 + off, v, f * dim, dim);
                        if (ch == 0) tr.p = v; else if (ch == 1) tr.r = v; else tr.s = v;
                    }
                }
                if (tr != null) tracks.Add(tr);
            }
            // With nF of 0 the channel loops never set stat, so the list comes back empty.
            return tracks;
        }

        /// <summary>
        /// Equal if the whole channel is within eps of the comparison vector:
        /// |a - b| <= eps on position and scale, 1 - |a·b| <= eps on rotation
        /// (q and -q are the same rotation, so a frame that flips sign is constant).
        /// NaN vectors compare unequal.
        /// </summary>
        private static bool Same(int ch, float[] a, int ao, float[] b, int bo)
        {
            if (ch == 1)
            {
                // For unit quaternions |d| is cos(θ/2). With RotEps = 2e-6, the largest θ treated
                // as equal is about 2·acos(1 − 2e-6), roughly 0.004 rad or 0.23°.
                double d = a[ao] * b[bo] + a[ao + 1] * b[bo + 1] + a[ao + 2] * b[bo + 2] + a[ao + 3] * b[bo + 3];
                return 1.0 - Math.Abs(d) <= RotEps;
            }
            float e = ch == 0 ? PosEps : ScaleEps;
            // A NaN component makes every comparison false, so a NaN channel always counts as
            // different.
            return Math.Abs(a[ao] - b[bo]) <= e && Math.Abs(a[ao + 1] - b[bo + 1]) <= e && Math.Abs(a[ao + 2] - b[bo + 2]) <= e;
        }

        /// <summary>
        /// Marks the transforms that belong to the rig: skin bones and their
        /// ancestors, descendants of skin bones, transforms holding a rigid mesh
        /// and their ancestors, and the root.
        /// </summary>
        public static bool[] ArmatureSet(DumpModel m)
        {
            int n = m.transforms.Count;
            bool[] inRig = new bool[n];
            var down = new bool[n];
            // MarkUp walks parent links until it reaches the root (-1) or a node that is already
            // marked. It can stop early because every node MarkUp marks has all its ancestors
            // marked as well.
            void MarkUp(int i)
            {
                while (i >= 0 && !inRig[i]) { inRig[i] = true; i = m.transforms[i].parent; }
            }
            for (int i = 0; i < n; i++)
            {
                if (!m.transforms[i].isBone) continue;
                MarkUp(i);
            }
            // This single pass in index order expects each parent to have a lower index than its
            // children, so down[p] is final before any child reads it.
            for (int i = 0; i < n; i++)
            {
                int p = m.transforms[i].parent;
                // down marks transforms that lie below a skin bone: direct children of a bone, or
                // children of a node that is already down.
                if (p >= 0 && (m.transforms[p].isBone || down[p])) down[i] = true;
            }
            foreach (var r in m.renderers)
            {
                // Only rigid renderers with a valid transform pull their holder and its ancestors
                // into the rig.
                if (r.kind != "rigid" || r.transform < 0) continue;
                MarkUp(r.transform);
            }
            // Descendants are merged in last. Their ancestors up to the bone are themselves bones
            // or descendants, so the marked set stays closed upwards.
            for (int i = 0; i < n; i++) if (down[i]) inRig[i] = true;
            // Index 0 is treated as the model root and is always part of the rig when the model
            // has any transform.
            if (n > 0) inRig[0] = true;
            return inRig;
        }

        /// <summary>Rig topology signature: the path below the root of every transform + the bone names of each skinned renderer.</summary>
        public static string RigSignature(DumpModel m)
        {
            // 64-bit FNV-1a offset basis. The prime below is the matching FNV prime.
            ulong h = 14695981039346656037ul;
            // Each UTF-16 code unit is hashed as one value, and then a 0xff separator is mixed in.
            // This keeps "ab"+"c" and "a"+"bc" from hashing the same.
            void Mix(string s) { foreach (char c in s) { h ^= c; h *= 1099511628211ul; } h ^= 0xff; h *= 1099511628211ul; }
            int bones = 0;
            foreach (var t in m.transforms)
            {
                string path = t.path ?? t.name ?? "";
                // The first path segment, which is the root's own name, is dropped. Two rigs that
                // differ only in their root object name therefore match.
                int k = path.IndexOf('/');
                // For example, the path "Root/Hips/Spine" for a bone mixes "Hips/Spine|b". The
                // root itself mixes "<root>|b" or "<root>|-". Transform order therefore affects
                // the hash.
                Mix((t.parent < 0 ? "<root>" : (k >= 0 ? path.Substring(k + 1) : path)) + (t.isBone ? "|b" : "|-"));
                if (t.isBone) bones++;
            }
            foreach (var r in m.renderers)
                if (r.kind == "skinned" && r.bones != null)
                {
                    Mix("smr:" + r.bones.Length);
                    // Skin bones are hashed by their raw name, not uname, and by their order in
                    // the renderer. An index outside the transform list hashes as "?".
                    foreach (int bi in r.bones) Mix(bi >= 0 && bi < m.transforms.Count ? m.transforms[bi].name : "?");
                }
            // The result has a form like "120t/54b/" followed by 16 hex digits, so counts can be
            // compared at a glance before the hash.
            return m.transforms.Count.ToString(Inv) + "t/" + bones.ToString(Inv) + "b/" + h.ToString("x16", Inv);
        }

        // ------------------------------------------------------------------
        //  OBJ / MTL / weights writers
        // ------------------------------------------------------------------
        /// <summary>
        /// Unity left-handed (+X right, +Y up, +Z forward) -> OBJ convention =
        /// the Unity model x negated with reversed triangle winding.
        /// pos/nrm/uv are the (already transformed) vertex streams; triangle
        /// indices out of range are written as the first vertex.
        /// </summary>
        public static string Obj(string header, string objName, DumpMeshData md, float[] pos, float[] nrm, string mtlFile, IList<string> subMeshMaterials)
        {
            // The vertex count comes from pos. The uv and normal streams are written only when
            // their lengths match it exactly.
            int n = pos.Length / 3;
            var sb = new StringBuilder(64 + n * 90);
            sb.Append("# ").Append(header).Append('\n');
            sb.Append("# Katana mod DumpCharacters v").Append(Version).Append(": OBJ convention = Unity with x negated + reversed winding (see README.txt)\n");
            if (!string.IsNullOrEmpty(mtlFile)) sb.Append("mtllib ").Append(mtlFile).Append('\n');
            sb.Append("o ").Append(objName).Append('\n');
            for (int v = 0; v < n; v++)
            {
                // The x components of positions, and of normals below, are negated. The uv
                // coordinates are written unchanged.
                sb.Append("v "); JsonW.AppendNum(sb, -pos[v * 3], 6); sb.Append(' ');
                JsonW.AppendNum(sb, pos[v * 3 + 1], 6); sb.Append(' ');
                JsonW.AppendNum(sb, pos[v * 3 + 2], 6); sb.Append('\n');
            }
            bool hasUv = md.uv != null && md.uv.Length == n * 2, hasN = nrm != null && nrm.Length == n * 3;
            if (hasUv)
                for (int v = 0; v < n; v++)
                {
                    sb.Append("vt "); JsonW.AppendNum(sb, md.uv[v * 2], 6); sb.Append(' ');
                    JsonW.AppendNum(sb, md.uv[v * 2 + 1], 6); sb.Append('\n');
                }
            if (hasN)
                for (int v = 0; v < n; v++)
                {
                    sb.Append("vn "); JsonW.AppendNum(sb, -nrm[v * 3], 5); sb.Append(' ');
                    JsonW.AppendNum(sb, nrm[v * 3 + 1], 5); sb.Append(' ');
                    JsonW.AppendNum(sb, nrm[v * 3 + 2], 5); sb.Append('\n');
                }
            // Each sub-mesh becomes its own group, named objName_sm0, objName_sm1 and so on, so
            // materials can be switched per sub-mesh.
            for (int s = 0; s < md.tris.Count; s++)
            {
                sb.Append("g ").Append(objName).Append("_sm").Append(s.ToString(Inv)).Append('\n');
                if (subMeshMaterials != null && s < subMeshMaterials.Count && !string.IsNullOrEmpty(subMeshMaterials[s]))
                    sb.Append("usemtl ").Append(subMeshMaterials[s]).Append('\n');
                var ta = md.tris[s];
                // A trailing run of one or two indices that does not form a full triangle is
                // ignored.
                for (int t = 0; t + 2 < ta.Length; t += 3)
                {
                    sb.Append('f');
                    for (int k = 0; k < 3; k++)
                    {
                        // Indices are emitted in the order 0, 2, 1. Negating x flips handedness,
                        // and swapping two corners restores outward-facing winding.
                        int q = ta[t + (k == 0 ? 0 : k == 1 ? 2 : 1)];  // winding reversed with the mirror
                        if (q < 0 || q >= n) q = 0;
                        // OBJ indices are 1-based, and the same index is used for position, uv and
                        // normal because the streams are parallel.
                        string qs = (q + 1).ToString(Inv);
                        sb.Append(' ').Append(qs);
                        // The face corner comes out as "q/q/q" with both streams, "q/q" with uv
                        // only, "q//q" with normals only, and a bare "q" otherwise.
                        if (hasUv || hasN) sb.Append('/').Append(hasUv ? qs : "").Append(hasN ? "/" + qs : "");
                    }
                    sb.Append('\n');
                }
            }
            return sb.ToString();
        }

        public static string Mtl(IList<DumpMaterial> mats, string texDirRel)
        {
            var sb = new StringBuilder(256);
            sb.Append("# Katana mod DumpCharacters: materials (main texture only; every texture is listed in skeleton.json)\n");
            // Materials are deduplicated by mtlName with the first one winning, so a material used
            // by several renderers is written once.
            var seen = new HashSet<string>();
            foreach (var m in mats)
            {
                if (m == null || string.IsNullOrEmpty(m.mtlName) || !seen.Add(m.mtlName)) continue;
                sb.Append("newmtl ").Append(m.mtlName).Append('\n');
                var kd = m.BaseColor();
                sb.Append("Kd ");
                // Kd takes the first three components of the base colour, and falls back to white
                // when the colour is missing or too short.
                if (kd != null && kd.Length >= 3) { JsonW.AppendNum(sb, kd[0], 4); sb.Append(' '); JsonW.AppendNum(sb, kd[1], 4); sb.Append(' '); JsonW.AppendNum(sb, kd[2], 4); }
                else sb.Append("1 1 1");
                sb.Append('\n');
                var tx = m.MainTexture();
                // The texture path is texDirRel plus the file name, for example "../textures/" +
                // file, which resolves from the model folder to the character's textures folder.
                if (tx != null) sb.Append("map_Kd ").Append(texDirRel).Append(tx.file).Append('\n');
                sb.Append('\n');
            }
            return sb.ToString();
        }

        public static string WeightsJson(DumpModel m, DumpRenderer r, DumpMeshData md)
        {
            int n = md.VertexCount;
            var j = new JsonW(256 + n * 48);
            // The header records four influences per vertex, matching the layout PackTop4
            // produces.
            j.Obj().KInt("version", Version).KStr("renderer", r.name).KStr("model", m.id)
             .KInt("vertexCount", n).KInt("influences", 4).Nl();
            j.Key("bones").Arr();
            // Bones are listed by uname, with null for an index outside the transform list. Each
            // value in "indices" is a position in this array, not a transform index.
            if (r.bones != null) foreach (int bi in r.bones) j.Str(bi >= 0 && bi < m.transforms.Count ? m.transforms[bi].uname : null);
            j.EndArr().Nl();
            j.Key("boneTransforms").Ints(r.bones ?? new int[0]).Nl();
            // A missing weight stream is written as an empty array, so the keys are always
            // present.
            j.Key("indices").Ints(md.w4i ?? new int[0]).Nl();
            j.Key("weights").Nums(md.w4w ?? new float[0], 4).Nl();
            j.EndObj().Nl();
            return j.ToString();
        }

        // ------------------------------------------------------------------
        //  JSON writers (UTF-8 json, one self-describing character folder)
        // ------------------------------------------------------------------
        public static void WriteTransform(JsonW j, DumpTransform t, int index)
        {
            // Writes one transform object. Its uname is the one assigned by AssignUniqueNames and
            // is null if that has not run.
            j.Obj().KInt("i", index).KStr("name", t.name).KStr("uname", t.uname).KInt("parent", t.parent)
             .KStr("path", t.path)
             .KNums("lp", t.lp, 6).KNums("lr", t.lr, 6).KNums("ls", t.ls, 6);
            // wp is the translation taken from the row-major rest matrix at elements 3, 7 and 11
            // (m03, m13, m23).
            if (t.wm != null) j.KNums("wp", new[] { t.wm[3], t.wm[7], t.wm[11] }, 6).KNums("wm", t.wm, 6);
            j.KBool("isBone", t.isBone).KBool("active", t.active);
            if (t.components != null && t.components.Length > 0) j.Key("components").Strs(t.components);
            j.EndObj();
        }

        public static string SkeletonJson(DumpCharacter c)
        {
            var j = new JsonW(64 * 1024);
            j.Obj().KInt("version", Version).KStr("generator", "Katana mod [Debug] DumpCharacters").Nl();
            j.KStr("space", "unity: left-handed, +X right, +Y up, +Z forward, metres; quaternions [x,y,z,w]; matrices 16 floats row-major (column vectors)").Nl();
            j.KInt("index", c.index).KStr("name", c.name).KStr("apiName", c.apiName).KStr("folder", c.folder).Nl();
            j.Key("character").Obj();
            // Entries in info are written verbatim through Raw, so each value must already be
            // valid JSON text.
            foreach (var kv in c.info) j.Key(kv.Key).Raw(kv.Value);
            j.EndObj().Nl();
            j.Key("materials").Arr().Nl();
            for (int i = 0; i < c.materials.Count; i++)
            {
                var m = c.materials[i];
                j.Obj().KInt("i", i).KStr("name", m.name).KStr("mtl", m.mtlName).KStr("shader", m.shader)
                 .KInt("renderQueue", m.renderQueue);
                j.Key("keywords").Strs(m.keywords ?? new string[0]);
                var mt = m.MainTexture();
                j.KStr("mainTexture", mt != null ? mt.file : null);
                j.Key("textures").Arr();
                foreach (var tx in m.textures)
                    j.Obj().KStr("prop", tx.prop).KStr("texture", tx.texture).KInt("w", tx.w).KInt("h", tx.h)
                     .KStr("format", tx.format).KBool("srgb", tx.srgb).KStr("file", tx.file).EndObj();
                j.EndArr();
                j.Key("colors").Obj();
                // Colours and vectors are written as number arrays, and floats as single numbers,
                // all with five decimals.
                foreach (var kv in m.colors) j.KNums(kv.Key, kv.Value, 5);
                j.EndObj();
                j.Key("vectors").Obj();
                foreach (var kv in m.vectors) j.KNums(kv.Key, kv.Value, 5);
                j.EndObj();
                j.Key("floats").Obj();
                foreach (var kv in m.floats) j.KNum(kv.Key, kv.Value, 5);
                j.EndObj();
                j.EndObj().Nl();
            }
            j.EndArr().Nl();
            j.Key("textures").Arr().Nl();
            foreach (var t in c.textures)
                j.Obj().KStr("name", t.name).KStr("file", t.file).KInt("w", t.w).KInt("h", t.h)
                 .KInt("outW", t.outW).KInt("outH", t.outH).KStr("format", t.format).KBool("srgb", t.srgb)
                 .KStr("status", t.status).EndObj().Nl();
            j.EndArr().Nl();
            j.Key("models").Arr().Nl();
            foreach (var m in c.models)
            {
                j.Obj().KStr("id", m.id).KStr("kind", m.kind).KStr("source", m.source).KStr("folder", m.folder)
                 .KStr("note", m.note).KBool("sampled", m.sampled).Nl();
                j.Key("info").Obj();
                foreach (var kv in m.info) j.Key(kv.Key).Raw(kv.Value);
                j.EndObj().Nl();
                j.Key("refs").Obj();
                foreach (var kv in m.refs) j.KStr(kv.Key, kv.Value);
                j.EndObj().Nl();
                // The armature is written as the list of transform indices that ArmatureSet flags.
                var arm = ArmatureSet(m);
                j.Key("armature").Arr();
                for (int i = 0; i < arm.Length; i++) if (arm[i]) j.Int(i);
                j.EndArr().Nl();
                j.Key("transforms").Arr().Nl();
                for (int i = 0; i < m.transforms.Count; i++) { WriteTransform(j, m.transforms[i], i); j.Nl(); }
                j.EndArr().Nl();
                j.Key("renderers").Arr().Nl();
                foreach (var r in m.renderers)
                {
                    j.Obj().KStr("name", r.name).KStr("file", r.file).KStr("kind", r.kind)
                     .KInt("transform", r.transform).KStr("transformName", r.transform >= 0 && r.transform < m.transforms.Count ? m.transforms[r.transform].uname : null)
                     .KInt("rootBone", r.rootBone).KStr("mesh", r.meshName).KStr("meshSource", r.meshSource)
                     .KBool("readable", r.readable).KBool("enabled", r.enabled)
                     .KInt("vertexCount", r.vertexCount).KInt("triangleCount", r.triCount).KInt("subMeshCount", r.subMeshCount)
                     .KInt("blendShapes", r.blendShapes).KBool("written", r.written).KStr("note", r.note)
                     .KNums("boundsCenter", r.boundsCenter, 5).KNums("boundsSize", r.boundsSize, 5)
                     .KNums("meshToModel", r.meshToModel, 6);
                    // These are the material indices per sub-mesh, in the same order as the OBJ
                    // "_sm" groups.
                    j.Key("materials").Ints(r.materials.ToArray());
                    // The bone, name and bindpose arrays appear only for renderers that have
                    // bones. Each bindpose is one number array.
                    if (r.bones != null)
                    {
                        j.Key("bones").Ints(r.bones);
                        j.Key("boneNames").Arr();
                        foreach (int bi in r.bones) j.Str(bi >= 0 && bi < m.transforms.Count ? m.transforms[bi].uname : null);
                        j.EndArr();
                        j.Key("bindposes").Arr();
                        if (r.bindposes != null) foreach (var bp in r.bindposes) j.Nums(bp, 6);
                        j.EndArr();
                    }
                    j.EndObj().Nl();
                }
                j.EndArr().Nl();
                j.EndObj().Nl();
            }
            j.EndArr().Nl();
            j.Key("notes").Strs(c.notes).Nl();
            j.EndObj().Nl();
            return j.ToString();
        }

        /// <summary>
        /// Writes clip fields into an object the caller has already opened and will close. Both
        /// AnimationsJson and AnimJson use it, so they share the same clip fields.
        /// </summary>
        public static void WriteClipMeta(JsonW j, DumpClip k)
        {
            j.KStr("name", k.name).KStr("file", k.file).KStr("model", k.model).KStr("sampler", k.sampler)
             .KStr("error", k.error).KNum("length", k.length, 6).KNum("frameRate", k.frameRate, 6)
             .KStr("wrapMode", k.wrapMode).KBool("legacy", k.legacy).KBool("humanMotion", k.human)
             .KBool("looping", k.looping).KBool("hasRootMotion", k.rootMotion).KBool("hasGenericRootTransform", k.genericRoot)
             .KBool("hasMotionCurves", k.motionCurves).KBool("hasRootCurves", k.rootCurves).KBool("empty", k.empty)
             .KNums("boundsCenter", k.boundsCenter, 5).KNums("boundsSize", k.boundsSize, 5)
             .KNum("sampleFps", k.fps, 6).KInt("frames", k.frames);
        }

        public static string AnimationsJson(DumpCharacter c)
        {
            var j = new JsonW(16 * 1024);
            j.Obj().KInt("version", Version).KInt("index", c.index).KStr("name", c.name)
             .KNum("sampleFps", SampleFps, 6)
             .KStr("bindingsNote", "Curve bindings cannot be read in a game build (AnimationUtility is editor-only): 'animated' lists the transforms whose local position (p), rotation (r) or scale (s) the clip moves away from the rest pose, found by sampling.").Nl();
            j.Key("clips").Arr().Nl();
            foreach (var k in c.clips)
            {
                j.Obj();
                WriteClipMeta(j, k);
                j.Key("sources").Arr();
                // The PlayerAnimation key settings (state, speed, fade and so on) are written only
                // for sources flagged hasKey. Other sources carry just source and role.
                foreach (var s in k.sources) { j.Obj().KStr("source", s.source).KStr("role", s.role); if (s.hasKey) j.KStr("state", s.state).KNum("speed", s.speed, 4).KNum("fadeDuration", s.fadeDuration, 4).KNum("walkSpeedMultiplier", s.walkSpeedMultiplier, 4).KNum("autoTransitionAtTime", s.autoTransitionAtTime, 4).KInt("priority", s.priority); j.EndObj(); }
                j.EndArr();
                j.Key("events").Arr();
                foreach (var e in k.events) j.Obj().KNum("time", e.time, 5).KStr("function", e.function).KStr("string", e.str).KNum("float", e.f, 5).KInt("int", e.i).KStr("object", e.obj).EndObj();
                j.EndArr();
                j.Key("animated").Strs(k.animated);
                j.EndObj().Nl();
            }
            j.EndArr().Nl().EndObj().Nl();
            return j.ToString();
        }

        public static string AnimJson(DumpCharacter c, DumpModel m, DumpClip k)
        {
            int cap2 = 256;
            // The buffer size is estimated at 64 characters per track plus about 9 per stored
            // float, so large clips avoid repeated growth.
            if (k.tracks != null) foreach (var t in k.tracks) cap2 += 64 + ((t.p?.Length ?? 0) + (t.r?.Length ?? 0) + (t.s?.Length ?? 0)) * 9;
            var j = new JsonW(cap2);
            j.Obj().KInt("version", Version).KStr("character", c.name).KStr("model", m.id);
            WriteClipMeta(j, k);
            j.KStr("space", "unity local TRS per transform (parent space), quaternions [x,y,z,w]; omitted transforms/channels stay at the rest values in skeleton.json").Nl();
            j.Key("tracks").Arr().Nl();
            if (k.tracks != null)
                foreach (var t in k.tracks)
                {
                    j.Obj().KInt("t", t.t).KStr("name", t.name);
                    // Each channel appears in at most one form (constant p0/r0/s0 or per-frame
                    // p/r/s), because BuildTracks fills only one of the two.
                    if (t.p0 != null) j.KNums("p0", t.p0, 6);
                    if (t.r0 != null) j.KNums("r0", t.r0, 6);
                    if (t.s0 != null) j.KNums("s0", t.s0, 6);
                    if (t.p != null) j.KNums("p", t.p, 6);
                    if (t.r != null) j.KNums("r", t.r, 6);
                    if (t.s != null) j.KNums("s", t.s, 6);
                    j.EndObj().Nl();
                }
            j.EndArr().Nl().EndObj().Nl();
            return j.ToString();
        }

        public static string SummaryLine(DumpCharacter c)
        {
            int skRen = 0, rgRen = 0, verts = 0, skel = 0;
            foreach (var m in c.models)
            {
                // Any renderer whose kind is not "skinned" counts as rigid.
                foreach (var r in m.renderers) { if (r.kind == "skinned") skRen++; else rgRen++; verts += r.vertexCount; }
                foreach (var t in m.transforms) if (t.isBone) skel++;
            }
            // A clip counts as sampled when it has an output file and no error.
            int sampled = 0; foreach (var k in c.clips) if (k.file != null && k.error == null) sampled++;
            int tex = 0; foreach (var t in c.textures) if (t.status == "ok") tex++;
            return string.Format("[{0}] {1} ({2}) → {3}/: {4} models, {5} skinned + {6} rigid renderers, ",
                    c.index, c.name, c.apiName, c.folder, c.models.Count, skRen, rgRen)
                + string.Format("{0} vertices, {1} skin bones, {2}/{3} textures, {4}/{5} clips sampled, ",
                    verts, skel, tex, c.textures.Count, sampled, c.clips.Count)
                + string.Format("{0} MB, {1} errors",
                    ((double)c.bytes / 1048576).ToString("0.0", Inv), c.errors);
        }

        public static string Readme()
        {
            // The README text embeds the current Version, MaxTextureSize and SampleFps, so it
            // stays in step with those constants.
            return
"Katana mod — [Debug] DumpCharacters (format v" + Version + ")\n"
+ "=====================================================\n"
+ "\n"
+ "One folder per playable character: <index>_<apiName>/ (Global.Instance.Characters[0..4]: Wrangler, Bruiser, Scrapper,\n"
+ "Glider, Mycologist). summary.txt has one line per character. Import everything into Blender 4.2+ with\n"
+ "tools/import_characters_blender.py from the Katana mod sources:\n"
+ "\n"
+ "    blender --background --python import_characters_blender.py -- <this folder> [--out all.blend] [--chars 0,3]\n"
+ "    (or open the script in Blender's Text Editor, set DUMP_DIR at the top and press Run Script)\n"
+ "\n"
+ "COORDINATES\n"
+ "  * All JSON numbers are UNITY values: left-handed, +X right, +Y up, +Z forward, metres. Quaternions [x, y, z, w].\n"
+ "    Matrices: 16 floats, row-major, column vectors (Unity Matrix4x4 order m00 m01 m02 m03 m10 ...).\n"
+ "  * model space = the parent space of the model root (the root transform's own TRS is part of the chain); the third-person\n"
+ "    model sits with its feet at the origin; in game it is parented at y = -1 under the player capsule centre. The\n"
+ "    first-person model is in CAMERA space (in game it is parented to the player camera; +Z = view direction).\n"
+ "  * OBJ files: standard OBJ convention = Unity with x negated and triangle winding reversed (right-handed, +Y up).\n"
+ "    Blender's OBJ importer with its defaults (Forward -Z, Up Y) maps that to Blender (-x, -z, y) of Unity, which is\n"
+ "    exactly the mapping K used by the import script, so a manually imported OBJ lines up with the script's armatures.\n"
+ "\n"
+ "PER CHARACTER\n"
+ "  character.json  serialized data read by reflection (read-only): Character asset fields; the tp/fp Animator avatars\n"
+ "                  (Humanoid or Generic, the human bone map when humanoid); the movement upgrade (DefaultUpgrade) and every\n"
+ "                  utility-item component (Wingsuit / MycoGear / … data, cooldowns); the shared Player prefab movement values\n"
+ "                  and upgradeVariables defaults; the animation sets per state (third-person + crouch, melee, the shared\n"
+ "                  first-person sets when a local player exists, every gun's third-person pose + gear set for this\n"
+ "                  character), emotes/quips, sit animations (CharacterAnimationKey) and seat offsets (SeatPositions); and the\n"
+ "                  fp/tp rig signatures (summary.txt compares them across characters: same signature = same rig).\n"
+ "  skeleton.json   character info, materials (shader, every texture slot, colours/floats), textures, and one entry per\n"
+ "                  model: tp (third-person body), fp (first-person arms), ability_* (movement/utility prefabs, read from the\n"
+ "                  prefab asset without instantiating it), preview (Character.thirdPersonMeshPreviews):\n"
+ "                    transforms[i]: name, uname (unique, Blender-safe), parent index, path, local TRS (lp/lr/ls), wm (rest\n"
+ "                      model matrix), isBone (used by a SkinnedMeshRenderer), active, components;\n"
+ "                    armature: the transforms the import script turns into bones (skin bones + their ancestors and\n"
+ "                      descendants + transforms holding a rigid mesh + the root);\n"
+ "                    renderers: kind skinned|rigid, transform, bones (transform indices), bindposes, rootBone, mesh name,\n"
+ "                      vertex/triangle/sub-mesh counts, per-sub-mesh material indices, meshToModel, the files written.\n"
+ "  <model>/<renderer>.obj (+ <model>/<model>.mtl)\n"
+ "                  the mesh in BIND pose placed in model space (meshToModel · v). Vertex order = Unity's vertex order\n"
+ "                  (seams are not merged), so vertex i here is weight row i in <renderer>_weights.json.\n"
+ "  <model>/<renderer>_rest.obj\n"
+ "                  skinned meshes only: the mesh in the prefab's REST pose (linear-blend skinned with the rest bone\n"
+ "                  matrices: Σ w · (boneRest · bindpose) · v) — what the model looks like before any animation.\n"
+ "  <model>/<renderer>_weights.json\n"
+ "                  bones (unique names), boneTransforms (transform indices), indices / weights: 4 per vertex, flat,\n"
+ "                  top-4 influences renormalised to 1 (empty slots 0 / 0); index = position in 'bones'.\n"
+ "  textures/*.png  every texture slot of every material, read back through a RenderTexture (works without Read/Write);\n"
+ "                  colour (sRGB) textures as stored, data textures (normal/mask) raw — normal maps may be in the packed\n"
+ "                  AG / BC5 layout (rebuild Z). Larger than " + MaxTextureSize + " px is scaled down.\n"
+ "  animations.json every AnimationClip found for the character: the Character asset (third-person animation sets incl.\n"
+ "                  crouch, melee FP/TP, quips and emotes FP/TP), the movement-ability upgrade and utility gear (keys and\n"
+ "                  clips found by reflection), Animator controllers on the fp/tp prefabs, sit animations, the shared PlayerAnimation sets\n"
+ "                  (when a local player exists), and every gun's third-person animation set for this character. Per clip:\n"
+ "                  length, frameRate, wrapMode, looping, root-motion flags, events, where it is used (sources with the\n"
+ "                  PlayerAnimation.Key settings: speed, fade, state, priority…), the model it was sampled on, and the\n"
+ "                  transforms it animates ('animated' = inferred bindings: curve bindings are editor-only in Unity).\n"
+ "  anims/<clip>.anim.json\n"
+ "                  the clip sampled at " + SampleFps + " fps (frames = ceil(length·fps)+1, t = min(f/fps, length)) on a hidden copy of\n"
+ "                  the model: tracks[] with t (transform index), name, and per channel either p/r/s (one value per frame,\n"
+ "                  flat) or p0/r0/s0 (constant); a transform/channel that is not listed stays at its rest value.\n"
+ "\n"
+ "The dump runs once per session, read-only: the prefabs are instantiated under an inactive, hidden holder far below the\n"
+ "map, every script/collider/light/audio component is stripped from the copy before it is enabled, renderers are forced\n"
+ "off, nothing is spawned on the network, and the copies are destroyed afterwards.\n";
        }

        public static long WriteText(string path, string text, List<string> notes)
        {
            // The size is measured as UTF-8 bytes before writing. The file is written without a
            // BOM, so this count is the file's exact size.
            long size = Encoding.UTF8.GetByteCount(text);
            if (size > MaxFileBytes)
            {
                // Sizes in the note are whole MiB, so a 70.4 MiB text appears as "70 MB > cap 64
                // MB". A skipped file returns 0.
                if (notes != null) notes.Add("skipped " + Path.GetFileName(path) + ": " + (size / (1 << 20)) + " MB > cap " + (MaxFileBytes >> 20) + " MB");
                return 0;
            }
            // The target folder is created when missing, so callers can write into model
            // subfolders directly.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return size;
        }

        public static long WriteRendererFiles(string modelDir, DumpCharacter c, DumpModel m, DumpRenderer r, List<string> notes)
        {
            var md = r.mesh;
            // A missing or empty mesh writes nothing and returns before written is set, so that
            // flag keeps its previous value.
            if (md == null || md.VertexCount == 0) return 0;
            long bytes = 0;
            var mtlNames = new List<string>();
            // This builds one material name per sub-mesh slot, with null for an invalid index, and
            // Obj then skips usemtl for those slots.
            foreach (int i in r.materials) mtlNames.Add(i >= 0 && i < c.materials.Count ? c.materials[i].mtlName : null);
            string mtl = m.id + ".mtl";
            // Without meshToModel the identity matrix is used, so vertices stay in mesh space.
            float[] t = r.meshToModel ?? CharDumpMath.Identity();
            // p and n are the bind-pose streams moved into model space. They feed the first OBJ.
            float[] p, n; CharDumpMath.Rigid(md, t, out p, out n);
            bytes += WriteText(Path.Combine(modelDir, r.file + ".obj"),
                Obj(c.name + " / " + m.id + " / " + r.name + " — bind pose, model space", r.file, md, p, n, mtl, mtlNames), notes);
            // The rest-pose OBJ and the weights file need bones and packed weights, so rigid
            // meshes produce only the bind-pose OBJ.
            if (r.kind == "skinned" && r.bones != null && md.w4i != null)
            {
                var boneMs = new float[r.bones.Length][];
                for (int i = 0; i < r.bones.Length; i++)
                {
                    int bi = r.bones[i];
                    // Each bone's rest model matrix (wm) is taken from the transform list, with
                    // null for an index outside it.
                    boneMs[i] = (bi >= 0 && bi < m.transforms.Count) ? m.transforms[bi].wm : null;
                }
                // This reuses p and n for the skinned rest-pose streams, computed from the
                // bindposes and the bone rest matrices.
                CharDumpMath.Skin(md, r.bindposes, boneMs, t, out p, out n);
                bytes += WriteText(Path.Combine(modelDir, r.file + "_rest.obj"),
                    Obj(c.name + " / " + m.id + " / " + r.name + " — rest pose (prefab), model space", r.file + "_rest", md, p, n, mtl, mtlNames), notes);
                bytes += WriteText(Path.Combine(modelDir, r.file + "_weights.json"), WeightsJson(m, r, md), notes);
            }
            // written is true when at least one file was actually written. Skipped files count as
            // 0 bytes.
            r.written = bytes > 0;
            return bytes;
        }

        /// <summary>Per-model .mtl files + animations.json + skeleton.json.</summary>
        public static long WriteCharacterIndex(string charDir, DumpCharacter c)
        {
            long bytes = 0;
            foreach (var m in c.models)
            {
                // Materials are gathered across all of the model's renderers. Duplicates are
                // removed later by Mtl.
                var mats = new List<DumpMaterial>();
                foreach (var r in m.renderers) foreach (int i in r.materials)
                        if (i >= 0 && i < c.materials.Count) mats.Add(c.materials[i]);
                // The MTL file is written only when the model uses some material. Its texture
                // paths point one level up into the shared textures folder.
                if (mats.Count > 0) bytes += WriteText(Path.Combine(charDir, m.folder, m.id + ".mtl"), Mtl(mats, "../textures/"), c.notes);
            }
            bytes += WriteText(Path.Combine(charDir, "animations.json"), AnimationsJson(c), c.notes);
            // skeleton.json is written last. It reads each renderer's written flag, so
            // WriteRendererFiles must run before this.
            bytes += WriteText(Path.Combine(charDir, "skeleton.json"), SkeletonJson(c), c.notes);
            return bytes;
        }
    }
}
