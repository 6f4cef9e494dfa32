using System.Collections.Generic;
using UnityEngine;

namespace KatanaMod
{
    /// <summary>
    /// A small software rasteriser for the icons: the parts are seen from the side (looking down
    /// -X, so Z runs to the right and Y up), fitted into the image, depth-tested, textured from
    /// their own albedo and gloss, toon-lit with each part's shadow tint, and supersampled.
    /// Row 0 of the result is the bottom row, as Texture2D.SetPixels32 expects. Plain managed
    /// arrays only, so it can run off the main thread.
    /// </summary>
    internal static class KatanaIconRaster
    {
        /// <summary>Empty border around the fitted picture, as a fraction of each side.</summary>
        private const float Margin = 0.04f;

        // Key light from the upper front-left, in model space (the viewer sits on +X).
        private static readonly Vector3 Light = new Vector3(0.62f, 0.62f, -0.48f).normalized;
        private static readonly Vector3 View = new Vector3(1f, 0f, 0f);

        /// <summary>
        /// The w x h picture of the parts (straight alpha, transparent where nothing is drawn), or
        /// null with the reason when there is nothing to draw. summary tells what was drawn.
        /// </summary>
        public static Color32[] Render(List<KatanaVisual.IconPart> parts, int w, int h, int ss,
            out string summary, out string reason)
        {
            summary = null;
            reason = null;
            if (w <= 0 || h <= 0 || ss <= 0) { reason = "bad size " + w + "x" + h + " x" + ss; return null; }
            if (parts == null || parts.Count == 0) { reason = "no parts"; return null; }

            // Only parts whose arrays agree are drawn; the bounds are taken over those.
            var usable = new List<KatanaVisual.IconPart>(parts.Count);
            float minZ = float.MaxValue, maxZ = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            int triangles = 0;
            foreach (var p in parts)
            {
                if (p == null || p.Vertices == null || p.Triangles == null || p.Triangles.Length < 3) continue;
                bool ok = true;
                foreach (int t in p.Triangles)
                    if ((uint)t >= (uint)p.Vertices.Length) { ok = false; break; }
                if (!ok) continue;
                usable.Add(p);
                triangles += p.Triangles.Length / 3;
                foreach (int t in p.Triangles)
                {
                    var v = p.Vertices[t];
                    if (v.z < minZ) minZ = v.z;
                    if (v.z > maxZ) maxZ = v.z;
                    if (v.y < minY) minY = v.y;
                    if (v.y > maxY) maxY = v.y;
                }
            }
            if (usable.Count == 0) { reason = "no usable triangles in " + parts.Count + " parts"; return null; }
            float spanZ = maxZ - minZ, spanY = maxY - minY;
            // The negated test also catches NaN and infinite vertices.
            if (!(spanZ > 1e-7f) || !(spanY > 1e-7f) || float.IsInfinity(spanZ) || float.IsInfinity(spanY))
            {
                reason = "degenerate bounds";
                return null;
            }

            // Fit the side view into the supersampled image, centred, keeping the proportions.
            int W = w * ss, H = h * ss;
            float scale = Mathf.Min(W * (1f - 2f * Margin) / spanZ, H * (1f - 2f * Margin) / spanY);
            float offX = W * 0.5f - (minZ + maxZ) * 0.5f * scale;
            float offY = H * 0.5f - (minY + maxY) * 0.5f * scale;

            var depth = new float[W * H];
            for (int i = 0; i < depth.Length; i++) depth[i] = float.MinValue;
            var col = new Color[W * H];

            foreach (var p in usable)
            {
                var tri = p.Triangles;
                for (int t = 0; t + 2 < tri.Length; t += 3)
                    Triangle(p, tri[t], tri[t + 1], tri[t + 2], scale, offX, offY, W, H, depth, col);
            }

            // Resolve: alpha is the covered share of each pixel's samples, colour their average.
            var px = new Color32[w * h];
            int drawn = 0;
            float inv = 1f / (ss * ss);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float r = 0f, g = 0f, b = 0f;
                    int n = 0;
                    for (int sy = 0; sy < ss; sy++)
                        for (int sx = 0; sx < ss; sx++)
                        {
                            int i = (y * ss + sy) * W + x * ss + sx;
                            if (depth[i] == float.MinValue) continue;
                            var c = col[i];
                            r += c.r; g += c.g; b += c.b;
                            n++;
                        }
                    if (n == 0) continue;
                    drawn++;
                    px[y * w + x] = new Color32(B(r / n), B(g / n), B(b / n), B(n * inv));
                }
            if (drawn == 0) { reason = "nothing drawn (" + triangles + " triangles fell between samples)"; return null; }

            summary = usable.Count + " parts, " + triangles + " triangles, " + drawn + " px of " + w + "x" + h + " x" + ss;
            return px;
        }

        /// <summary>Scan-converts one triangle into the sample buffers with a depth test (larger X is nearer).</summary>
        private static void Triangle(KatanaVisual.IconPart p, int i0, int i1, int i2, float scale, float offX, float offY,
            int W, int H, float[] depth, Color[] col)
        {
            Vector3 a = p.Vertices[i0], b = p.Vertices[i1], c = p.Vertices[i2];
            float ax = a.z * scale + offX, ay = a.y * scale + offY;
            float bx = b.z * scale + offX, by = b.y * scale + offY;
            float cx = c.z * scale + offX, cy = c.y * scale + offY;
            float area = (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
            // Edge-on triangles cover no sample.
            if (Mathf.Abs(area) < 1e-9f) return;
            int x0 = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(ax, Mathf.Min(bx, cx))));
            int x1 = Mathf.Min(W - 1, Mathf.CeilToInt(Mathf.Max(ax, Mathf.Max(bx, cx))));
            int y0 = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(ay, Mathf.Min(by, cy))));
            int y1 = Mathf.Min(H - 1, Mathf.CeilToInt(Mathf.Max(ay, Mathf.Max(by, cy))));
            if (x0 > x1 || y0 > y1) return;

            bool hasN = p.Normals != null && p.Normals.Length == p.Vertices.Length;
            bool hasUV = p.UV != null && p.UV.Length == p.Vertices.Length;
            Vector3 flat = Vector3.Cross(b - a, c - a).normalized;
            // The flat normal faces the viewer, whichever way the triangle winds.
            if (flat.x < 0f) flat = -flat;
            float invArea = 1f / area;

            for (int y = y0; y <= y1; y++)
            {
                float py = y + 0.5f;
                for (int x = x0; x <= x1; x++)
                {
                    float px = x + 0.5f;
                    float w0 = ((bx - px) * (cy - py) - (by - py) * (cx - px)) * invArea;
                    float w1 = ((cx - px) * (ay - py) - (cy - py) * (ax - px)) * invArea;
                    float w2 = 1f - w0 - w1;
                    if (w0 < 0f || w1 < 0f || w2 < 0f) continue;
                    float z = w0 * a.x + w1 * b.x + w2 * c.x;
                    int i = y * W + x;
                    if (z <= depth[i]) continue;
                    depth[i] = z;

                    Vector3 n = hasN ? (p.Normals[i0] * w0 + p.Normals[i1] * w1 + p.Normals[i2] * w2) : flat;
                    if (n.sqrMagnitude < 1e-12f) n = flat;
                    n.Normalize();
                    Vector2 uv = hasUV ? p.UV[i0] * w0 + p.UV[i1] * w1 + p.UV[i2] * w2 : new Vector2(0.5f, 0.5f);
                    col[i] = Shade(p, n, uv);
                }
            }
        }

        /// <summary>Toon lighting: lit or shadow-tinted with a soft terminator, a gloss highlight and a faint rim.</summary>
        private static Color Shade(KatanaVisual.IconPart p, Vector3 n, Vector2 uv)
        {
            Color albedo = Sample(p.Albedo, p.TexWidth, p.TexHeight, uv, p.RepeatU, p.RepeatV, Color.white);
            float gloss = Sample(p.Specular, p.TexWidth, p.TexHeight, uv, p.RepeatU, p.RepeatV, new Color(0.3f, 0.3f, 0.3f)).r;
            Color tint = p.ShadowTint.a > 0f ? p.ShadowTint : new Color(0.64f, 0.64f, 0.64f, 1f);

            float ndl = Vector3.Dot(n, Light);
            float lit = Mathf.Clamp01((ndl + 0.05f) / 0.1f);
            Color c = new Color(
                albedo.r * Mathf.Lerp(tint.r, 1f, lit),
                albedo.g * Mathf.Lerp(tint.g, 1f, lit),
                albedo.b * Mathf.Lerp(tint.b, 1f, lit), 1f);

            Vector3 half = (Light + View).normalized;
            float spec = Mathf.Pow(Mathf.Max(0f, Vector3.Dot(n, half)), 8f + 56f * gloss) * gloss * lit;
            float rim = Mathf.Pow(1f - Mathf.Clamp01(Vector3.Dot(n, View)), 3f) * 0.12f;
            float add = spec * 0.7f + rim;
            return new Color(c.r + add, c.g + add, c.b + add, 1f);
        }

        /// <summary>Nearest texel at uv, wrapped or clamped per axis; the fallback when the part has no texture.</summary>
        private static Color Sample(Color32[] tex, int tw, int th, Vector2 uv, bool repeatU, bool repeatV, Color fallback)
        {
            if (tex == null || tw <= 0 || th <= 0 || tex.Length < tw * th) return fallback;
            float u = repeatU ? uv.x - Mathf.Floor(uv.x) : Mathf.Clamp01(uv.x);
            float v = repeatV ? uv.y - Mathf.Floor(uv.y) : Mathf.Clamp01(uv.y);
            int x = Mathf.Min(tw - 1, (int)(u * tw)), y = Mathf.Min(th - 1, (int)(v * th));
            return tex[y * tw + x];
        }

        private static byte B(float x) => (byte)Mathf.RoundToInt(Mathf.Clamp01(x) * 255f);
    }
}
