using System;
using System.Collections.Generic;

namespace KatanaMod
{
    // Zero-Unity-dependency math for the model dumper. Kept separate from CharDump.cs so the
    // transform/skinning logic can be compiled and smoke-tested against plain floats + synthetic
    // data without referencing UnityEngine at all. Convention: a row-major 4x4 float[16], vectors as
    // (x,y,z) floats, points transform with the 4x4 applied to (v,1), directions apply the 3x3 part.

    internal static class CharDumpMath
    {
        public static float[] Identity()
        {
            return new float[] { 1, 0, 0, 0,  0, 1, 0, 0,  0, 0, 1, 0,  0, 0, 0, 1 };
        }

        // p=T, q=quaternion (x,y,z,w), s=scale -> row-major 4x4.
        public static float[] TRS(float[] p, float[] q, float[] s)
        {
            double qx = q[0], qy = q[1], qz = q[2], qw = q[3];
            double m = Math.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
            // A near-zero quaternion becomes identity rotation instead of dividing by zero.
            // Non-unit input is normalised first, so q=(0,0,0,2) gives identity too.
            if (m < 1e-12) { qx = qy = qz = 0; qw = 1; }
            else { qx /= m; qy /= m; qz /= m; qw /= m; }
            double xx = qx * qx, yy = qy * qy, zz = qz * qz;
            double xy = qx * qy, xz = qx * qz, yz = qy * qz;
            double wx = qw * qx, wy = qw * qy, wz = qw * qz;
            double sx = s[0], sy = s[1], sz = s[2];
            return new float[]
            {
                (float)((1 - 2 * (yy + zz)) * sx), (float)(2 * (xy - wz) * sy), (float)(2 * (xz + wy) * sz), p[0],
                (float)(2 * (xy + wz) * sx), (float)((1 - 2 * (xx + zz)) * sy), (float)(2 * (yz - wx) * sz), p[1],
                (float)(2 * (xz - wy) * sx), (float)(2 * (yz + wx) * sy), (float)((1 - 2 * (xx + yy)) * sz), p[2],
                0, 0, 0, 1
            };
        }

        public static float[] Mul(float[] a, float[] b)
        {
            float[] r = new float[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double acc = 0;
                    // Sums in double and rounds once per element. The result is a*b, so b is
                    // applied first to a point.
                    for (int k = 0; k < 4; k++) acc += (double)a[i * 4 + k] * b[k * 4 + j];
                    r[i * 4 + j] = (float)acc;
                }
            return r;
        }

        public static void MulPoint(float[] m, float x, float y, float z, out float ox, out float oy, out float oz)
        {
            // Treats the point as (x,y,z,1) and ignores the bottom row, which assumes an affine
            // matrix.
            ox = m[0] * x + m[1] * y + m[2] * z + m[3];
            oy = m[4] * x + m[5] * y + m[6] * z + m[7];
            oz = m[8] * x + m[9] * y + m[10] * z + m[11];
        }

        public static void MulDir(float[] m, float x, float y, float z, out float ox, out float oy, out float oz)
        {
            // Uses the 3x3 only, so translation never moves a direction.
            ox = m[0] * x + m[1] * y + m[2] * z;
            oy = m[4] * x + m[5] * y + m[6] * z;
            oz = m[8] * x + m[9] * y + m[10] * z;
        }

        // Gauss-Jordan inverse of a row-major 4x4. Returns null on a singular input.
        public static float[] Inverse(float[] m)
        {
            double[,] a = new double[4, 8];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    a[i, j] = m[i * 4 + j];
            for (int i = 0; i < 4; i++) a[i, 4 + i] = 1;

            for (int col = 0; col < 4; col++)
            {
                int piv = col;
                double best = Math.Abs(a[col, col]);
                for (int r = col + 1; r < 4; r++)
                    if (Math.Abs(a[r, col]) > best) { best = Math.Abs(a[r, col]); piv = r; }
                // A pivot under 1e-12 counts as singular. Partial pivoting picks the largest entry
                // in the column to limit round-off.
                if (best < 1e-12) return null;
                if (piv != col)
                    for (int j = 0; j < 8; j++)
                    {
                        double t = a[col, j]; a[col, j] = a[piv, j]; a[piv, j] = t;
                    }
                double d = a[col, col];
                // Dividing by d scales the pivot to 1 and then clears the column from every other
                // row, so the right half ends as the inverse.
                for (int j = 0; j < 8; j++) a[col, j] /= d;
                for (int r = 0; r < 4; r++)
                {
                    if (r == col) continue;
                    double f = a[r, col];
                    // A row that already has zero here needs no elimination.
                    if (f == 0) continue;
                    for (int j = 0; j < 8; j++) a[r, j] -= f * a[col, j];
                }
            }
            float[] inv = new float[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    inv[i * 4 + j] = (float)a[i, 4 + j];
            return inv;
        }

        // Builds each transform's model matrix from its local TRS and its (earlier) parent's matrix.
        public static void ComputeModelMatrices(List<DumpTransform> ts)
        {
            for (int i = 0; i < ts.Count; i++)
            {
                DumpTransform d = ts[i];
                float[] l = TRS(d.lp, d.lr, d.ls);
                // Only a parent earlier in the list counts, so the list must be ordered parents
                // first. A later, self, negative or null-matrix parent makes the transform a root,
                // taking its local TRS as its model matrix.
                d.wm = d.parent >= 0 && d.parent < i && ts[d.parent].wm != null ? Mul(ts[d.parent].wm, l) : l;
            }
        }

        // Per bone: boneMat * bindpose (meshToModel when either is missing).
        // Per vertex: out = sum over up-to-4 weights w of w * boneMatrix * v_bind, re-normalised by
        // the sum of weights actually used. Normals are blended through the same bone matrices and
        // then normalised. All output in model space.
        public static void Skin(
            DumpMeshData md,
            float[][] bindposes,
            float[][] boneMats,
            float[] meshToModel,
            out float[] pos,
            out float[] nrm)
        {
            int nb = boneMats == null ? 0 : boneMats.Length;
            float[][] bw = new float[nb][];
            for (int b = 0; b < nb; b++)
                bw[b] = boneMats[b] != null && bindposes != null && b < bindposes.Length && bindposes[b] != null
                    ? Mul(boneMats[b], bindposes[b])
                    : meshToModel;

            int n = md.VertexCount;
            pos = new float[n * 3];
            // Normals are produced only when n has exactly 3 floats per vertex. Otherwise nrm is
            // null and normals are skipped for every vertex.
            nrm = md.n != null && md.n.Length == n * 3 ? new float[n * 3] : null;

            for (int vi = 0; vi < n; vi++)
            {
                float vx = md.v[vi * 3];
                float vy = md.v[vi * 3 + 1];
                float vz = md.v[vi * 3 + 2];
                double ox = 0, oy = 0, oz = 0, onx = 0, ony = 0, onz = 0, sumW = 0;

                for (int k = 0; k < 4; k++)
                {
                    // A null w4i means no weights at all, so every vertex goes to the fallback
                    // below. w4w is read with the same index and must hold 4*VertexCount entries.
                    if (md.w4i == null) break;
                    float w = md.w4w[vi * 4 + k];
                    int bi = md.w4i[vi * 4 + k];
                    // Non-positive weights and indices outside boneMats are skipped, so they add
                    // nothing to sumW. Because w <= 0 is skipped, sumW is never negative.
                    if (w <= 0 || bi < 0 || bi >= nb) continue;
                    float[] m = bw[bi];
                    float px, py, pz;
                    MulPoint(m, vx, vy, vz, out px, out py, out pz);
                    ox += w * px;
                    oy += w * py;
                    oz += w * pz;
                    sumW += w;
                    if (nrm != null)
                    {
                        float dx, dy, dz;
                        MulDir(m, md.n[vi * 3], md.n[vi * 3 + 1], md.n[vi * 3 + 2], out dx, out dy, out dz);
                        onx += w * dx;
                        ony += w * dy;
                        onz += w * dz;
                    }
                }

                // A vertex with no usable bone influence falls back to the pure meshToModel mapping
                // (the one the dumper uses for non-skinned meshes).
                if (sumW < 1e-6)
                {
                    float px, py, pz;
                    MulPoint(meshToModel, vx, vy, vz, out px, out py, out pz);
                    ox = px; oy = py; oz = pz;
                    if (nrm != null)
                    {
                        float dx, dy, dz;
                        // Uses transpose(inverse(meshToModel)) here, unlike the bone path, which
                        // blends normals through the bone matrices' plain 3x3.
                        MulDir(NormalMatrix(meshToModel), md.n[vi * 3], md.n[vi * 3 + 1], md.n[vi * 3 + 2], out dx, out dy, out dz);
                        onx = dx; ony = dy; onz = dz;
                    }
                }
                else if (Math.Abs(sumW - 1.0) > 1e-4)
                {
                    ox /= sumW;
                    oy /= sumW;
                    oz /= sumW;
                }

                pos[vi * 3] = (float)ox;
                pos[vi * 3 + 1] = (float)oy;
                pos[vi * 3 + 2] = (float)oz;

                if (nrm != null)
                {
                    double l = Math.Sqrt(onx * onx + ony * ony + onz * onz);
                    // A blend that cancels to zero length gets +Y as its normal.
                    if (l < 1e-12) { onx = 0; ony = 1; onz = 0; l = 1.0; }
                    nrm[vi * 3] = (float)(onx / l);
                    nrm[vi * 3 + 1] = (float)(ony / l);
                    nrm[vi * 3 + 2] = (float)(onz / l);
                }
            }
        }

        // Non-skinned mesh: points go through M exactly; normals go through transpose(inverse(M))
        // so non-uniform scale is handled.
        public static void Rigid(DumpMeshData md, float[] meshToModel, out float[] pos, out float[] nrm)
        {
            int n = md.VertexCount;
            pos = new float[n * 3];
            nrm = md.n != null && md.n.Length == n * 3 ? new float[n * 3] : null;
            // Built once, before the loop, and only when normals will be written.
            float[] nm = nrm != null ? NormalMatrix(meshToModel) : null;
            for (int i = 0; i < n; i++)
            {
                MulPoint(meshToModel, md.v[i * 3], md.v[i * 3 + 1], md.v[i * 3 + 2], out pos[i * 3], out pos[i * 3 + 1], out pos[i * 3 + 2]);
                if (nrm != null)
                {
                    float dx, dy, dz;
                    MulDir(nm, md.n[i * 3], md.n[i * 3 + 1], md.n[i * 3 + 2], out dx, out dy, out dz);
                    // dx*dx etc. are summed in float and only then widened to double.
                    double l = Math.Sqrt((double)(dx * dx + dy * dy + dz * dz));
                    if (l < 1e-12) { dx = 0; dy = 1; dz = 0; l = 1; }
                    nrm[i * 3] = (float)(dx / l);
                    nrm[i * 3 + 1] = (float)(dy / l);
                    nrm[i * 3 + 2] = (float)(dz / l);
                }
            }
        }

        // transpose(inverse(M)) for a row-major transform: top-left 3x3 of the result, with the
        // bottom row reconstructed so a normal never picks up a translation. Zero-length results
        // keep the caller's up fallback (see Rigid).
        public static float[] NormalMatrix(float[] m)
        {
            // Copies only the 3x3 into an otherwise zero matrix with [15]=1, so translation cannot
            // affect the inverse.
            float[] t3 = new float[16];
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    t3[r * 4 + c] = m[r * 4 + c];
            t3[15] = 1f;
            // A singular 3x3, such as a zero scale axis, falls back to identity, so normals pass
            // through unchanged.
            float[] inv = Inverse(t3) ?? Identity();
            float[] n = new float[16];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    n[r * 4 + c] = inv[c * 4 + r];
            // Clears the translation column and the bottom row that the transpose carries over,
            // leaving a pure 3x3.
            n[3] = n[7] = n[11] = 0f;
            n[12] = n[13] = n[14] = 0f;
            n[15] = 1f;
            return n;
        }
    }
}
