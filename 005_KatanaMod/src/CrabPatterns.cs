/*
 * Builds square, fully opaque pixel arrays for procedural crab-shell and paper patterns. Paint
 * gets the edge length from Size, resolves three colours from the slot definition, and calls Pixel
 * once per texel. Pixel switches on the pattern and builds each colour from seeded value noise,
 * smoothstep masks and the shape helpers Blob, Ring, Dots, Sparkle and Seigaiha. The noise depends
 * only on its integer inputs, so the same pattern and colours always give the same pixels.
 */
using UnityEngine;

namespace KatanaMod
{
    // Procedural decal patterns painted into a decal texture. Positions (u,v) run
    // from 0 to 1 across the texture.
    internal static class CrabPatterns
    {
        /// <summary>
        /// Engrave and Straw never read c1, c2 or c3 and return fixed warm greys, while every other
        /// pattern is tinted by the slot colours.
        /// </summary>
        public static bool Painted(CrabPattern p) => p != CrabPattern.Engrave && p != CrabPattern.Straw;

        public static bool Repeat(CrabPattern p) =>
            p == CrabPattern.Straw || p == CrabPattern.LanternPaper || p == CrabPattern.Washi;

        /// <summary>
        /// Paint uses this value for both width and height, so the buffer is either 128*128 = 16384
        /// or 64*64 = 4096 texels.
        /// </summary>
        public static int Size(CrabPattern p) =>
            p == CrabPattern.Engrave || p == CrabPattern.Washi || p == CrabPattern.LanternPaper ? 128 : 64;

        // ---------------------------------------------------------------- noise

        private static float Hash(int x, int y, int s)
        {
            unchecked
            {
                // The unchecked block lets the products wrap. The seed constant does not fit in an
                // int, so that term is computed in long and then truncated by the uint cast.
                uint h = (uint)(x * 374761393 + y * 668265263 + s * 2246822519L);
                h = (h ^ (h >> 13)) * 1274126177u;
                // Keeps the low 24 bits and divides by 2^24, so the result lies in [0, 1) and
                // never reaches 1.
                return ((h ^ (h >> 16)) & 0xFFFFFF) / 16777216f;
            }
        }

        /// <summary>
        /// Value noise hashes the four lattice corners around (x, y) and blends them bilinearly
        /// with smoothed weights, so the result stays in [0, 1).
        /// </summary>
        private static float Noise(float x, float y, int s, int period = 0)
        {
            // Wraps only the x lattice index, negatives included. With period 64 and v = -1, ((-1
            // % 64) + 64) % 64 = 63, so column 64 hashes like column 0 and the noise repeats every
            // period units in x.
            int Wp(int v) => period > 0 ? ((v % period) + period) % period : v;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            // The 3t²-2t³ fade gives zero slope at cell edges, which hides the lattice creases.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            float a = Hash(Wp(x0), y0, s), b = Hash(Wp(x0 + 1), y0, s);
            float c = Hash(Wp(x0), y0 + 1, s), d = Hash(Wp(x0 + 1), y0 + 1, s);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }

        /// <summary>
        /// The octave weights add up to 1.0, so the sum stays in [0, 1). The seed offsets (+7, +13)
        /// stop the octaves from sharing hash values.
        /// </summary>
        private static float Fbm(float x, float y, int s) =>
            0.55f * Noise(x, y, s) + 0.30f * Noise(x * 2.1f, y * 2.1f, s + 7) + 0.15f * Noise(x * 4.3f, y * 4.3f, s + 13);

        /// <summary>
        /// Smoothstep. When e0 &gt; e1 the edge falls: Smooth(0.2f, -0.3f, x) is 1 below -0.3 and 0
        /// above 0.2.
        /// </summary>
        private static float Smooth(float e0, float e1, float x)
        {
            float t = Mathf.Clamp01((x - e0) / (e1 - e0));
            return t * t * (3f - 2f * t);
        }

        private static Color Lerp(Color a, Color b, float t) => Color.Lerp(a, b, Mathf.Clamp01(t));

        // ---------------------------------------------------------------- pattern pixels

        public static Color32[] Paint(CrabPattern p, SlotDef sd, out int size)
        {
            size = Size(p);
            int n = size;
            var cols = new Color32[n * n];
            // Derive the secondary and accent colours when not explicitly set.
            Color c1 = sd.color;
            Color c2 = sd.color2.a > 0f ? sd.color2 : sd.color * 0.7f;
            Color c3 = sd.color3.a > 0f ? sd.color3 : Color.white;

            for (int j = 0; j < n; j++)
            {
                for (int i = 0; i < n; i++)
                {
                    // Samples texel centres. For n = 64 and i = 0, u = 0.5/64 ≈ 0.0078, so u and v
                    // never reach exactly 0 or 1.
                    float u = (i + 0.5f) / n, v = (j + 0.5f) / n;
                    Color px = Pixel(p, u, v, c1, c2, c3, n);
                    px.a = 1f;
                    // Row-major layout, with j picking the row and i the column.
                    cols[j * n + i] = px;
                }
            }
            return cols;
        }

        private static Color Pixel(CrabPattern p, float u, float v, Color c1, Color c2, Color c3, int n)
        {
            // centre the shell: du in [-1,1]
            float du = (u - 0.5f) * 2f;
            float ddv = (v - 0.5f) * 2f;
            // Folding du into rr mirrors every feature placed in rr about u = 0.5.
            float rr = Mathf.Abs(du); // 0 at the centre, 1 at the edges

            switch (p)
            {
                case CrabPattern.Saddle:
                {
                    // Elliptical distance that reaches 1 at semi-axes √0.62 ≈ 0.79 across and
                    // √0.44 ≈ 0.66 down. Here it lightens the shell rim toward c3.
                    float dome = Mathf.Sqrt((du * du) / 0.62f + (ddv * ddv) / 0.44f);
                    Color body = Lerp(c1, Color.Lerp(c1, c3, 0.14f), Smooth(0.7f, 0.95f, dome) * Smooth(0.2f, -0.3f, ddv));
                    // ragged blotches
                    float sc = Mathf.Max(
                        Blob(rr - 0.22f, ddv + 0.05f, 0.17f, 0.24f),
                        Blob(du, ddv - 0.10f, 0.12f, 0.15f));
                    sc = Mathf.Max(sc, Blob(du, ddv + 0.18f, 0.20f, 0.12f) * 0.9f);
                    // Fbm shifts the blotch value by up to ±0.09 before the narrow 0.50–0.56
                    // threshold, which makes the blotch edges ragged.
                    sc += (Fbm(rr * 5f, ddv * 5f, 3) - 0.5f) * 0.18f;
                    body = Lerp(body, c2, Smooth(0.50f, 0.56f, sc));
                    // Seven (x, z) centres are tested against rr, so each dot appears on both
                    // sides of the centre line.
                    float pr = Dots(rr, ddv, new float[] { 0.40f, 0.18f, 0.48f, -0.08f, 0.30f, 0.34f,
                                                            0.56f, 0.10f, 0.08f, 0.40f, 0.36f, -0.30f,
                                                            0.62f, -0.18f }, 0.045f);
                    body = Lerp(body, c3, pr);
                    return body;
                }

                case CrabPattern.Mottle:
                {
                    float dome = Mathf.Sqrt((du * du) / 0.62f + (ddv * ddv) / 0.44f);
                    float nz = Fbm(rr * 5.5f + 3f, ddv * 5.5f, 11);
                    Color body = Lerp(c1, c2, Smooth(0.52f, 0.60f, nz) * 0.85f);
                    body = Lerp(body, Color.Lerp(c1, c3, 0.25f), Smooth(0.7f, 0.98f, dome));
                    float pr = Dots(rr, ddv, new float[] { 0.12f, 0.30f, 0.38f, 0.05f, 0.25f, -0.25f,
                                                           0.55f, 0.28f, 0.02f, -0.05f, 0.46f, -0.40f }, 0.035f);
                    return Lerp(body, c3, pr);
                }

                case CrabPattern.Starry:
                {
                    float dome = Mathf.Sqrt((du * du) / 0.62f + (ddv * ddv) / 0.44f);
                    Color body = Lerp(c1, c2, Smooth(0.20f, -0.60f, ddv) * 0.6f + 0.15f * (Fbm(du * 4f, ddv * 4f, 5) - 0.5f));
                    body = Lerp(body, Color.Lerp(c1, Color.white, 0.12f), Smooth(0.75f, 1.0f, dome));
                    float pr = Dots(rr, ddv, new float[] { 0.32f, 0.22f, 0.10f, -0.10f, 0.46f, -0.12f,
                                                            0.24f, 0.46f, 0.55f, 0.20f, 0.20f, -0.36f }, 0.030f);
                    // Because of rr, this star appears twice, mirrored, while the next star uses
                    // du and appears only once near the middle.
                    pr = Mathf.Max(pr, Sparkle(rr - 0.36f, ddv + 0.30f, 0.09f));
                    pr = Mathf.Max(pr, Sparkle(du - 0.02f, ddv - 0.18f, 0.07f));
                    return Lerp(body, c3, pr);
                }

                case CrabPattern.InkStripes:
                {
                    float dome = Mathf.Sqrt((du * du) / 0.62f + (ddv * ddv) / 0.44f);
                    // Bands run along ddv and curve with rr², and fbm warps them. The ink is then
                    // kept away from the centre strip (rr < 0.15) and faded out past the dome rim.
                    float sin = Mathf.Sin((ddv * 6.2f + rr * rr * 3.5f) * Mathf.PI + 0.6f) + (Fbm(rr * 7f, ddv * 7f, 9) - 0.5f) * 1.2f;
                    float ink = Smooth(0.55f, 0.75f, sin) * Smooth(0.15f, 0.40f, rr) * (1f - Smooth(0.75f, 0.92f, dome));
                    Color body = Lerp(c1, Color.Lerp(c1, c3, 0.35f), Smooth(0.72f, 0.98f, dome));
                    return Lerp(body, c2, ink);
                }

                case CrabPattern.Mist:
                {
                    float dome = Mathf.Sqrt((du * du) / 0.62f + (ddv * ddv) / 0.44f);
                    float fbm = Fbm(du * 3.2f + ddv * 1.5f, ddv * 3.2f - du * 1.1f, 21);
                    // abs(sin) of the fbm-plus-dome value peaks along thin contours, and only
                    // values above 0.82 turn light.
                    float cloud = Mathf.Abs(Mathf.Sin((fbm * 3f + dome * 2f) * Mathf.PI));
                    Color body = Lerp(c1, c2, Smooth(0.6f, 1.0f, dome) * 0.6f);
                    return Lerp(body, c3, Smooth(0.82f, 0.97f, cloud) * 0.75f);
                }

                case CrabPattern.Engrave:
                {
                    // Engrave ignores the colours entirely. Shade goes no lower than 0.5, because
                    // the ring value is at most 1.
                    float e = Mathf.Sqrt((du * du) / 0.7f + (ddv * ddv) / 0.5f);
                    float shade = 1f;
                    // border rings
                    float ring = Mathf.Max(Ring(e, 0.86f, 0.012f), Ring(e, 0.80f, 0.008f));
                    // Waves are drawn only inside the border rings. Dividing by 0.24 makes each
                    // wave circle 0.24 wide in du units.
                    if (e < 0.77f)
                    {
                        // seigaiha — interlocking wave arcs
                        float wave = Seigaiha(du / 0.24f, ddv / 0.24f);
                        ring = Mathf.Max(ring, Mathf.Max(Ring(wave, 0.45f, 0.08f), Ring(wave, 0.95f, 0.08f)));
                    }
                    shade -= 0.50f * ring;
                    return new Color(shade, shade * 0.97f, shade * 0.92f, 1f);
                }

                case CrabPattern.Straw:
                {
                    // vertical strokes with knots
                    float stripe = Mathf.Abs(Mathf.Sin(u * 36f * Mathf.PI));
                    // abs(sin(36πu)) peaks 36 times across u, giving 36 dark strokes, and the knot
                    // term gives 9 bands in v. Noise at u*64 with period 64 wraps exactly at u =
                    // 1.
                    float knot = Mathf.Abs(Mathf.Sin(v * 9f * Mathf.PI));
                    float val = 0.98f - 0.22f * Smooth(0.85f, 1f, stripe) - 0.16f * Smooth(0.90f, 1f, knot)
                                - 0.10f * Noise(u * 64f, v * 16f, 17, 64);
                    // darken toward the top
                    val -= 0.12f * Smooth(0.85f, 1f, v);
                    return new Color(val, val * 0.97f, val * 0.90f, 1f);
                }

                case CrabPattern.LanternPaper:
                {
                    // The band shades to c2 at the top and bottom edges, reaching full c2 below v
                    // = 0.06 and above v = 0.94.
                    Color cantle = Lerp(c1, c2, Smooth(0.13f, 0.06f, v) + Smooth(0.87f, 0.94f, v));
                    // cell coords: u runs the lateral strip, v the height
                    float cu = Mathf.Abs(Mathf.Repeat(u + 0.25f, 0.5f) - 0.25f) * 2.3f;
                    float cv = v - 0.5f;
                    float cr = Mathf.Sqrt(cu * cu + cv * cv); // 0 at cell centre
                    float petal = Smooth(0.215f, 0.200f, cr);
                    float ring = Ring(cr, 0.115f, 0.022f) + Smooth(0.045f, 0.035f, cr); // ring + centre dot
                    Color px = Lerp(cantle, c2, petal * (1f - Mathf.Clamp01(ring)));
                    // Subtracting 0.4 pushes most values toward darkening. Negative t clamps to 0
                    // in Lerp, so those texels are left unchanged.
                    return Lerp(px, Color.Lerp(px, Color.black, 0.18f), 0.25f * (Fbm(u * 40f, v * 20f, 4) - 0.4f));
                }

                case CrabPattern.Washi:
                {
                    // Circle centres repeat every 2 in x and every 1 in y, so 8 units gives whole
                    // periods across the texture. The noise period 90 matches the u*90 scale.
                    float e = Seigaiha(u * 8f, v * 8f);
                    float arrow = Mathf.Max(Ring(e, 0.36f, 0.08f), Mathf.Max(Ring(e, 0.68f, 0.08f), Ring(e, 0.96f, 0.07f)));
                    Color px = Lerp(c1, c3, arrow * 0.6f);
                    float grain = Noise(u * 90f, v * 90f, 31, 90) - 0.5f; // fine grain
                    // Grain in [-0.5, 0.5) is clamped at 0 by Lerp, so it only brightens, by at
                    // most 5%.
                    return Lerp(px, Color.white, grain * 0.10f);
                }
            }
            // Any pattern not listed gets flat c1.
            return c1;
        }

        // ---------------------------------------------------------------- primitives

        // Distance to the centre of the first wave circle of a seigaiha lattice that
        // covers the point, or 1 when none does.
        private static float Seigaiha(float x, float y)
        {
            // Rows lie every 0.5 and cover a height of 1, so only rows within 1 unit of y are
            // tested. For y = 0.3 that is rows -1 through 2, lowest first.
            int r0 = Mathf.CeilToInt((y - 1f) / 0.5f);
            int r1 = Mathf.FloorToInt((y + 1f) / 0.5f);
            for (int row = r0; row <= r1; row++)
            {
                float cy = row * 0.5f;
                float ox = ((row & 1) != 0) ? 1f : 0f; // odd rows offset by one
                // Picks the nearest centre in this row, since centres sit at ox + 2k.
                float cx = Mathf.Round((x - ox) * 0.5f) * 2f + ox;
                float dx = x - cx, dy = y - cy;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                if (d < 1f) return d;
            }
            return 1f;
        }

        private static float Blob(float x, float z, float rx, float rz)
        {
            float d = Mathf.Sqrt((x * x) / (rx * rx) + (z * z) / (rz * rz));
            // Gives 1 at the centre and falls to 0 at d = 1/0.6 ≈ 1.67 radii, so the soft edge
            // reaches beyond rx and rz.
            return Mathf.Clamp01(1f - d * 0.6f);
        }

        /// <summary>
        /// Equals 1 where r == at and fades to 0 at distance w on either side.
        /// </summary>
        private static float Ring(float r, float at, float w) => Smooth(w, 0f, Mathf.Abs(r - at));

        private static float Dots(float ax, float z, float[] xz, float r)
        {
            // xz holds (x, z) centre pairs
            float m = 0f;
            // An odd trailing element is ignored.
            for (int k = 0; k + 1 < xz.Length; k += 2)
            {
                float dx = ax - xz[k], dy = z - xz[k + 1];
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                // A dot is fully on within 0.55r and off beyond r. Overlapping dots take the max
                // and do not add.
                m = Mathf.Max(m, Smooth(r, r * 0.55f, d));
            }
            return m;
        }

        private static float Sparkle(float x, float z, float r)
        {
            float a = Mathf.Abs(x), b = Mathf.Abs(z);
            // Two crossed thin diamonds, each r long and 0.18r wide, form a four-point star. The
            // factor 1.5 widens the part that saturates at 1.
            return Mathf.Clamp01(Mathf.Max(Mathf.Clamp01(1f - b / r - a / (r * 0.18f)),
                                           Mathf.Clamp01(1f - a / r - b / (r * 0.18f))) * 1.5f);
        }
    }
}
