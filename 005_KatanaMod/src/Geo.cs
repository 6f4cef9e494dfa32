/*
 * Builds procedural meshes by accumulating vertex positions, normals and UVs in three parallel
 * lists, with triangle indices kept in one list per slot. FlatTri and Facet give every triangle
 * its own vertices and one facet normal, so edges stay hard. Grid shares each vertex among its
 * neighbouring quads for smooth shading, and it passes every triangle through Emit so the winding
 * agrees with the vertex normals. Ellipsoid, Torus, Sweep and Lathe fill position grids and hand
 * them to Grid, the last two going through GridAxis first. Box and Cone reuse FlatTri and Sweep.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KatanaMod
{
    /// <summary>
    /// Triangle + vertex accumulator shared by every procedural mesh builder. Faces are hard-edged because each
    /// triangle gets its own three vertices and a flat normal; the intentionally rounded features use Grid()
    /// with averaged normals. Every face pushes its own UVs and Grid takes one per vertex.
    /// </summary>
    internal sealed class Geo
    {
        /// <summary>
        /// Length of T, so every slot argument must lie in 0..12 or the lookup in L goes out of
        /// range.
        /// </summary>
        public const int SlotCount = 13;
        /// <summary>
        /// V, N and UV stay the same length because Add appends to all three together, so a vertex
        /// index is valid in each of them.
        /// </summary>
        public readonly List<Vector3> V = new List<Vector3>();
        public readonly List<Vector3> N = new List<Vector3>();
        public readonly List<Vector2> UV = new List<Vector2>();
        /// <summary>
        /// A slot's list is only allocated by L on its first triangle, so unused slots stay null;
        /// readers such as TriangleCount must skip them.
        /// </summary>
        public readonly List<int>[] T = new List<int>[SlotCount];
        /// <summary>
        /// UV given to every vertex when no UV hook or array is supplied.
        /// </summary>
        public static readonly Vector2 NoUV = new Vector2(0.5f, 0.5f);

        public enum Cap { None, Flat, Round }

        public int TriangleCount
        {
            // Each list holds three indices per triangle; for example, slots with 9 and 6 indices
            // give 3 + 2 = 5.
            get { int n = 0; foreach (var t in T) if (t != null) n += t.Count / 3; return n; }
        }

        /// <summary>
        /// Allocates the slot's list on first use and stores it, so later calls get the same list.
        /// </summary>
        List<int> L(int slot) => T[slot] ?? (T[slot] = new List<int>());

        internal static Vector3 Nrm(Vector3 v)
        {
            float l = Mathf.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
            // A vector of length 1e-30 or less returns zero, not NaN, so callers must handle a
            // zero result.
            return l > 1e-30f ? new Vector3(v.x / l, v.y / l, v.z / l) : Vector3.zero;
        }

        /// <summary>
        /// Returns the new vertex's index, which is the value written into the triangle lists.
        /// </summary>
        int Add(Vector3 p, Vector3 n, Vector2 uv) { V.Add(p); N.Add(n); UV.Add(uv); return V.Count - 1; }

        /// <summary>Hard-edged triangle: every vertex carries the facet normal, wound to face `outward`.</summary>
        public void FlatTri(Vector3 a, Vector3 b, Vector3 c, int slot, Vector3 outward, Func<Vector3, Vector2> uv = null)
        {
            // Skips a triangle whose cross product is near zero (collinear or repeated corners)
            // before adding any vertex.
            var nrm = Vector3.Cross(b - a, c - a);
            if (nrm.sqrMagnitude < 1e-20f) return;
            nrm = Nrm(nrm);
            // Swapping b and c flips both the winding and the normal. For a=(0,0,0), b=(1,0,0),
            // c=(0,1,0) the normal is (0,0,1); with outward (0,0,-1) the order becomes a, c, b and
            // the normal becomes (0,0,-1).
            if (Vector3.Dot(nrm, outward) < 0f) { var t = b; b = c; c = t; nrm = -nrm; }
            var l = L(slot);
            l.Add(Add(a, nrm, uv != null ? uv(a) : NoUV));
            l.Add(Add(b, nrm, uv != null ? uv(b) : NoUV));
            l.Add(Add(c, nrm, uv != null ? uv(c) : NoUV));
        }

        /// <summary>Planar polygon fan-triangulated into top/bottom layers. `thick` total thickness, top layer +n,
        /// bottom layer -n; UVs projected via the hook.</summary>
        public void Facet(Vector3[] poly, Vector3 up, Slot top, Slot bottom, float thick, Func<Vector3, Vector2> uv = null)
        {
            // Newell's sum of edge terms gives a normal for the whole polygon that does not depend
            // on any single corner, so a near-collinear first corner does not break it.
            Vector3 sum = Vector3.zero;
            for (int i = 0; i < poly.Length; i++)
            {
                var p = poly[i]; var q = poly[(i + 1) % poly.Length];
                sum += new Vector3((p.y - q.y) * (p.z + q.z), (p.z - q.z) * (p.x + q.x), (p.x - q.x) * (p.y + q.y));
            }
            // A polygon with zero area adds nothing.
            if (sum.sqrMagnitude < 1e-20f) return;
            var n = Nrm(sum);
            if (Vector3.Dot(n, up) < 0f) n = -n;
            // Half the thickness is added on each side, so the two layers sit exactly `thick`
            // apart.
            var th = n * (thick * 0.5f);
            // Fans out from poly[0], which covers the polygon correctly when every other corner is
            // visible from poly[0], as in a convex polygon.
            for (int i = 1; i + 1 < poly.Length; i++)
            {
                FlatTri(poly[0] + th, poly[i] + th, poly[i + 1] + th, (int)top, n, uv);
                // The bottom copy is wound toward -n so it faces away from the top layer.
                FlatTri(poly[0] - th, poly[i] - th, poly[i + 1] - th, (int)bottom, -n, uv);
            }
        }

        /// <summary>Adds a quad grid (x[len0][len1]) as triangles; `faceSlot` may return -1 to cull a face.</summary>
        public void Grid(Vector3[,] P, Vector3[,] nrm, Vector2[,] uv, int slot, Func<int, int, int> faceSlot = null,
            bool wrapU = true, Vector3? inside = null)
        {
            int n0 = P.GetLength(0), n1 = P.GetLength(1);
            // A grid needs at least two rows and two columns to make a quad.
            if (n0 < 2 || n1 < 2) return;
            var crossSum = new Vector3[n0, n1];
            int[,] id;
            if (nrm != null)
            {
                // With caller normals, the wrap, collapsed-row and orientation steps below are
                // skipped, and `inside` is unused.
                for (int i = 0; i < n0; i++) for (int j = 0; j < n1; j++) crossSum[i, j] = nrm[i, j];
            }
            else
            {
                // winding-free outward normals: accumulate quad crosses, then orient by sign of total dot product
                // with the centroid→surface direction
                Vector3 c = Vector3.zero;
                for (int i = 0; i < n0; i++) for (int j = 0; j < n1; j++) c += P[i, j];
                c /= n0 * n1;
                Vector3 axis = inside ?? c;
                float total = 0f;
                for (int i = 0; i + 1 < n0; i++)
                    for (int j = 0; j + 1 < n1; j++)
                    {
                        // The cross of the two quad diagonals gives the quad's normal direction,
                        // with a length that grows with its area.
                        var cr = Vector3.Cross(P[i + 1, j + 1] - P[i, j], P[i, j + 1] - P[i + 1, j]);
                        crossSum[i, j] += cr; crossSum[i + 1, j] += cr; crossSum[i, j + 1] += cr; crossSum[i + 1, j + 1] += cr;
                        total += Vector3.Dot(cr, (P[i, j] + P[i + 1, j + 1]) * 0.5f - axis);
                    }

                // Sums the first and last columns, which closed rings place at the same position,
                // so the seam shades smoothly instead of showing a crease.
                if (wrapU)
                    for (int i = 0; i < n0; i++)
                    { var s = crossSum[i, 0] + crossSum[i, n1 - 1]; crossSum[i, 0] = s; crossSum[i, n1 - 1] = s; }

                // collapsed-ring fix: when every point of a row is the same position, give that whole ring
                // one shared normal summed from its neighbours instead of leaving its vertices degenerate
                for (int i = 0; i < n0; i++)
                {
                    bool flat = true;
                    // A row counts as collapsed when all of its points lie within 1e-7 of its
                    // first point, as at a pole or a cone tip.
                    for (int j = 1; j < n1 && flat; j++) if ((P[i, j] - P[i, 0]).sqrMagnitude > 1e-14f) flat = false;
                    if (flat)
                    {
                        Vector3 r = Vector3.zero;
                        for (int j = 0; j < n1; j++) r += crossSum[i, j];
                        for (int j = 0; j < n1; j++) crossSum[i, j] = r;
                    }
                }

                float orient = total < 0f ? -1f : 1f;
                for (int i = 0; i < n0; i++)
                    for (int j = 0; j < n1; j++)
                    {
                        var o = crossSum[i, j] * orient;
                        // A vertex whose summed normal is almost zero falls back to the direction
                        // from `axis` to the point.
                        crossSum[i, j] = o.sqrMagnitude > 1e-36f ? Nrm(o) : Nrm(P[i, j] - axis);
                    }
            }

            // Vertices are added in row-major order, and every grid point is added, including
            // points whose faces faceSlot culls.
            id = new int[n0, n1];
            for (int i = 0; i < n0; i++)
                for (int j = 0; j < n1; j++)
                    id[i, j] = Add(P[i, j], crossSum[i, j], uv != null ? uv[i, j] : NoUV);
            for (int i = 0; i + 1 < n0; i++)
                for (int j = 0; j + 1 < n1; j++)
                {
                    // faceSlot decides the slot for each quad; a negative result leaves out both
                    // of that quad's triangles.
                    int s = faceSlot != null ? faceSlot(i, j) : slot;
                    if (s < 0) continue;
                    Emit(id[i, j], id[i + 1, j], id[i + 1, j + 1], s);
                    Emit(id[i, j], id[i + 1, j + 1], id[i, j + 1], s);
                }
        }

        void Emit(int a, int b, int c, int slot)
        {
            // Triangles of almost zero area, such as the ones that meet at a collapsed row, are
            // dropped, but their vertices stay in the lists.
            var nrm = Vector3.Cross(V[b] - V[a], V[c] - V[a]);
            if (nrm.sqrMagnitude < 1e-22f) return;
            var l = L(slot);
            // Reverses the winding when the geometric normal points against the summed vertex
            // normals, so front faces agree with shading whatever order the grid was built in.
            if (Vector3.Dot(nrm, N[a] + N[b] + N[c]) < 0f) { l.Add(a); l.Add(c); l.Add(b); return; }
            l.Add(a); l.Add(b); l.Add(c);
        }

        // ------------------------------------------------------------------ primitives

        /// <summary>UV-sphere ellipsoid (khand valve bosses, RCII pommel orb, yakusugata kashira knob, mace ball heads).</summary>
        public void Ellipsoid(Vector3 c, Vector3 r, Quaternion q, Slot slot, int lon = 12, int lat = 8,
            Func<int, int, int> faceSlot = null)
        {
            // Rows run from the south pole (phi = -π/2) to the north pole, and columns run 0..lon,
            // so the last column sits at the same position as the first and closes the seam.
            var P = new Vector3[lat + 1, lon + 1];
            var N = new Vector3[lat + 1, lon + 1];
            for (int i = 0; i <= lat; i++)
            {
                float phi = -Mathf.PI * 0.5f + Mathf.PI * i / lat;
                for (int j = 0; j <= lon; j++)
                {
                    float th = Mathf.PI * 2f * j / lon;
                    var d = new Vector3(Mathf.Cos(phi) * Mathf.Cos(th), Mathf.Sin(phi), Mathf.Cos(phi) * Mathf.Sin(th));
                    P[i, j] = c + q * new Vector3(d.x * r.x, d.y * r.y, d.z * r.z);
                    // Dividing by the radii gives the gradient of the ellipsoid, the correct
                    // normal on a non-uniform shape. Each radius must be non-zero.
                    N[i, j] = (q * new Vector3(d.x / r.x, d.y / r.y, d.z / r.z)).normalized;
                }
            }
            Grid(P, N, null, (int)slot, faceSlot);
        }

        public void Sphere(Vector3 c, float r, Slot slot, int lon = 10, int lat = 7)
            => Ellipsoid(c, new Vector3(r, r, r), Quaternion.identity, slot, lon, lat);

        /// <summary>Sweep disc of radius rad[i] along `path` with per-axis squash, dia-0 mid-point and optional caps.
        /// ringSlot(pathIndex, sector) lets the maedate crest single out the two inside arcs of each ring.</summary>
        public void Sweep(IList<Vector3> path, IList<float> rad, Slot slot, int sides,
            Cap capA, Cap capB, Vector3 upHint = default, float squash = 1f,
            Func<int, int, int> ringSlot = null, float twist = 0f, Func<int, int, Vector2> uv = null)
        {
            int n = path.Count;
            if (n < 2) return;
            var tan = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                // Central difference for inner samples and one-sided difference at the ends. A
                // zero-length step copies the previous tangent.
                var d = path[Mathf.Min(n - 1, i + 1)] - path[Mathf.Max(0, i - 1)];
                tan[i] = d.sqrMagnitude > 1e-24f ? Nrm(d) : (i > 0 ? tan[i - 1] : Vector3.forward);
            }

            // When no up hint is given, world up is used unless the start tangent is nearly
            // vertical, in which case world right is used.
            var h0 = upHint.sqrMagnitude > 1e-12f ? Nrm(upHint) : (Mathf.Abs(tan[0].y) < 0.9f ? Vector3.up : Vector3.right);
            var nrmAxis = new Vector3[n];
            var p0 = h0 - tan[0] * Vector3.Dot(h0, tan[0]);
            // If the hint is parallel to the tangent, nothing is left after projection, so a
            // perpendicular is built from the tangent instead.
            if (p0.sqrMagnitude < 1e-12f) p0 = Vector3.Cross(tan[0], Mathf.Abs(tan[0].x) < 0.9f ? Vector3.right : Vector3.forward);
            nrmAxis[0] = Nrm(p0);
            for (int i = 1; i < n; i++)
            {
                // Carries the previous normal forward by removing its component along the new
                // tangent. This keeps the rings from twisting along a curved path.
                var p = nrmAxis[i - 1] - tan[i] * Vector3.Dot(nrmAxis[i - 1], tan[i]);
                nrmAxis[i] = p.sqrMagnitude > 1e-12f ? Nrm(p) : nrmAxis[i - 1];
            }

            List<Vector3> pts = new List<Vector3>();
            List<float> ptRad = new List<float>();
            List<int> refIdx = new List<int>();   // tangent/normal are taken from this real path sample

            // cap A: hemisphere bulging backwards, radius falloff r·cos
            if (capA == Cap.Round && rad[0] > 0f)
                for (int k = 3; k >= 1; k--)
                {
                    // For k = 3 down to 1 the angle is 90°, 60° and 30°. The rings sit 0.9, 0.78
                    // and 0.45 radii behind the start, with radii 0, 0.5 and 0.87 of rad[0], so
                    // the cap closes to a point.
                    float a = k / 3f * Mathf.PI * 0.5f;
                    pts.Add(path[0] - tan[0] * rad[0] * Mathf.Sin(a) * 0.9f);
                    ptRad.Add(rad[0] * Mathf.Cos(a));
                    refIdx.Add(0);
                }
            else if (capA == Cap.Flat && rad[0] > 0f)
            {
                // A zero-radius ring at the start point makes the grid close the end as a flat
                // disc.
                pts.Add(path[0]); ptRad.Add(0f); refIdx.Add(0);
            }

            for (int i = 0; i < n; i++)
            {
                // A path sample with radius 0 collapses to a point, which Cone uses for its tip.
                pts.Add(path[i]); ptRad.Add(rad[i]); refIdx.Add(i);
            }

            if (capB == Cap.Round && rad[n - 1] > 0f)
                for (int k = 1; k <= 3; k++)
                {
                    float a = k / 3f * Mathf.PI * 0.5f;
                    pts.Add(path[n - 1] + tan[n - 1] * rad[n - 1] * Mathf.Sin(a) * 0.9f);
                    ptRad.Add(rad[n - 1] * Mathf.Cos(a));
                    refIdx.Add(n - 1);
                }
            else if (capB == Cap.Flat && rad[n - 1] > 0f)
            {
                pts.Add(path[n - 1]); ptRad.Add(0f); refIdx.Add(n - 1);
            }

            int m = pts.Count;
            int cols = sides + 1;
            var P = new Vector3[m, cols];
            var U = uv != null ? new Vector2[m, cols] : null;
            for (int i = 0; i < m; i++)
            {
                int ri = refIdx[i];
                var nrm = nrmAxis[ri];
                var brm = Vector3.Cross(tan[ri], nrm);
                for (int j = 0; j < cols; j++)
                {
                    // `j % sides` puts the last column on the first column's position, giving a
                    // seam with its own UVs.
                    float th = twist + Mathf.PI * 2f * (j % sides) / sides;
                    // Squash scales only the component along the normal axis. With squash 0.5 and
                    // th = 0 the point sits 0.5·rad out along nrm, and at th = 90° it sits a full
                    // rad along the binormal.
                    P[i, j] = pts[i] + (nrm * (Mathf.Cos(th) * squash) + brm * Mathf.Sin(th)) * ptRad[i];
                    if (U != null) U[i, j] = uv(ri, j);
                }
            }

            // Converts a grid row back to its real path index, so cap rows report the index of
            // their end sample.
            Func<int, int, int> fs = ringSlot != null ? (i, j) => ringSlot(refIdx[i], j) : (Func<int, int, int>)null;
            // The row centres act as the axis, so normals point away from the path rather than
            // from one centroid.
            GridAxis(P, U, (int)slot, fs, pts);
        }

        /// <summary>Quad grid whose face normals are oriented away from the per-row axis points, then wrap-averaged
        /// and normalized before being handed to Grid.</summary>
        void GridAxis(Vector3[,] P, Vector2[,] uv, int slot, Func<int, int, int> faceSlot, List<Vector3> axis)
        {
            int n0 = P.GetLength(0), n1 = P.GetLength(1);
            var cs = new Vector3[n0, n1];
            for (int i = 0; i + 1 < n0; i++)
                for (int j = 0; j + 1 < n1; j++)
                {
                    var cr = Vector3.Cross(P[i + 1, j + 1] - P[i, j], P[i, j + 1] - P[i + 1, j]);
                    var mid = (P[i, j] + P[i + 1, j + 1]) * 0.5f;
                    var t = (axis[i] + axis[i + 1]) * 0.5f;
                    // Each quad normal is oriented away from the midpoint of its two rows' axis
                    // points. This works for bent or open shapes, where one overall sign would
                    // not.
                    if (Vector3.Dot(cr, mid - t) < 0f) cr = -cr;
                    cs[i, j] += cr; cs[i + 1, j] += cr; cs[i, j + 1] += cr; cs[i + 1, j + 1] += cr;
                }
            // This seam sum is always done, so callers must pass grids whose first and last
            // columns coincide.
            for (int i = 0; i < n0; i++)
            { var s = cs[i, 0] + cs[i, n1 - 1]; cs[i, 0] = s; cs[i, n1 - 1] = s; }
            for (int i = 0; i < n0; i++)
            {
                bool flat = true;
                for (int j = 1; j < n1 && flat; j++) if ((P[i, j] - P[i, 0]).sqrMagnitude > 1e-14f) flat = false;
                if (flat)
                {
                    Vector3 r = Vector3.zero;
                    for (int j = 0; j < n1; j++) r += cs[i, j];
                    for (int j = 0; j < n1; j++) cs[i, j] = r;
                }
                for (int j = 0; j < n1; j++)
                    cs[i, j] = cs[i, j].sqrMagnitude > 1e-36f ? Nrm(cs[i, j]) : Vector3.up;
            }
            Grid(P, cs, uv, slot, faceSlot);
        }

        /// <summary>Profile lathed around the local Y axis by `phase`-shifted steps. Profile points are (radius, height).
        /// `uv(i, j)` maps profile point i to a vertex UV on segment j.</summary>
        public void Lathe(IList<Vector2> profile, Vector3 c, Quaternion q, Slot slot, int segs,
            Func<int, int, int> faceSlot = null, Func<int, int, Vector2> uv = null, float phase = 0f)
        {
            // Every profile point becomes a row and every step a column. segs must be positive,
            // since `j % segs` divides by it.
            int n = profile.Count;
            var P = new Vector3[n, segs + 1];
            var U = uv != null ? new Vector2[n, segs + 1] : null;
            var axis = new List<Vector3>(n);
            for (int i = 0; i < n; i++)
            {
                // The axis point for each row is the lathe axis at that row's height, which
                // GridAxis uses to orient the normals.
                axis.Add(c + q * new Vector3(0f, profile[i].y, 0f));
                for (int j = 0; j <= segs; j++)
                {
                    float th = phase + Mathf.PI * 2f * (j % segs) / segs;
                    // Profile x is the distance from the axis, placed on local x by sin and on
                    // local z by cos.
                    P[i, j] = c + q * new Vector3(Mathf.Sin(th) * profile[i].x, profile[i].y, Mathf.Cos(th) * profile[i].x);
                    if (U != null) U[i, j] = uv(i, j);
                }
            }
            GridAxis(P, U, (int)slot, faceSlot, axis);
        }

        /// <summary>Torus centred in the local xz plane (R = major radius, r = tube). Used for the RCII koshi-dai
        /// ridge flange and the iaito tsuba waist.</summary>
        public void Torus(Vector3 c, Quaternion q, float R, float Rz, float r, Slot slot, int segs = 16, int sides = 5, float squash = 1f)
        {
            var P = new Vector3[sides + 1, segs + 1];
            var N = new Vector3[sides + 1, segs + 1];
            for (int i = 0; i <= sides; i++)
            {
                // Rows step around the tube cross-section and columns step around the ring. Both
                // wrap with a modulo, so the last row and last column repeat the first.
                float a = Mathf.PI * 2f * (i % sides) / sides;
                for (int j = 0; j <= segs; j++)
                {
                    float th = Mathf.PI * 2f * (j % segs) / segs;
                    var n = new Vector3(Mathf.Sin(th), 0f, Mathf.Cos(th));
                    // The centre line is an ellipse with radius R along local x and Rz along local
                    // z.
                    var ctr = new Vector3(Mathf.Sin(th) * R, 0f, Mathf.Cos(th) * Rz);
                    var d = n * (Mathf.Cos(a) * r) + Vector3.up * (Mathf.Sin(a) * r * squash);
                    P[i, j] = c + q * (ctr + d);
                    // The up component is divided by squash, the inverse of the scaling applied to
                    // the positions. The Max keeps squash 0 from dividing by zero.
                    N[i, j] = (q * (n * Mathf.Cos(a) + Vector3.up * (Mathf.Sin(a) / Mathf.Max(0.05f, squash)))).normalized;
                }
            }
            Grid(P, N, null, (int)slot, null);
        }

        public void Box(Vector3 c, Vector3 h, Quaternion q, Slot slot)
        {
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++)
                v[i] = c + q * new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
            int[][] f = { new[] { 0, 1, 3, 2 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 },
                          new[] { 2, 3, 7, 6 }, new[] { 0, 2, 6, 4 }, new[] { 1, 3, 7, 5 } };
            foreach (var t in f)
            {
                var ctr = (v[t[0]] + v[t[1]] + v[t[2]] + v[t[3]]) * 0.25f;
                // Each face's direction from the box centre sets the winding, so the corner order
                // in f does not need to be consistent.
                FlatTri(v[t[0]], v[t[1]], v[t[2]], (int)slot, ctr - c);
                FlatTri(v[t[0]], v[t[2]], v[t[3]], (int)slot, ctr - c);
            }
        }

        /// <summary>
        /// A two-sample sweep whose radius goes from r to 0, so the end at b collapses to a tip and
        /// the base at a stays open.
        /// </summary>
        public void Cone(Vector3 a, Vector3 b, float r, Slot slot, int sides = 5, Vector3 upHint = default)
            => Sweep(new[] { a, b }, new[] { r, 0f }, slot, sides, Cap.None, Cap.None, upHint);
    }
}
