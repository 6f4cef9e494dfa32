using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace KatanaMod
{
    // The two particle atlases and the two strips are painted once on the CPU
    // and handed over as plain pixel arrays.
    internal static class FlairTex
    {
        public const int ShapeCell = 256, ShapeGrid = 4, ShapeSize = ShapeCell * ShapeGrid;
        public const int FlipCell = 128, FlipGrid = 8, FlipSize = FlipCell * FlipGrid;
        public const int TrailW = 256, TrailH = 64;
        public const int ArcW = 512, ArcH = 64;

        // Cell indices of the shape atlas.
        public const int Glow = 0, HotCore = 1, Streak = 2, Star4 = 3, Star6 = 4, Star8 = 5;
        public const int Snowflake = 6, Shard = 7, Petal = 8, IcePlate = 9, Firefly = 10;
        public const int Pollen = 11, Ring = 12, NebulaA = 13, NebulaB = 14, Spark = 15;

        // Rows of the flip atlas.
        public const int RowFlame = 0, RowTwinkle = 1, RowPetalSpin = 2, RowSmoke = 3;
        public const int RowCrackle = 4, RowVoid = 5, RowFrost = 6, RowEmber = 7;

        public static Color32[] Shapes, Flips, Trail, Arc;

        // Painting takes a noticeable moment, so it runs on a worker thread;
        // Done turns true once it has finished, with Error holding the cause
        // of a failure. Nothing here may touch Unity — these fields are plain
        // managed arrays.
        public static Exception Error;
        static Task task;
        static volatile bool done;
        public static bool Done { get { return done; } }

        public static void Begin()
        {
            if (task != null) return;
            // Only the first call starts painting. Later calls return at once, even after Release
            // has dropped the arrays, so the pixels are never painted a second time.
            task = Task.Run(() =>
            {
                try { PaintAll(); } catch (Exception e) { Error = e; }
                // done is volatile and written only after PaintAll has stored all four arrays, so
                // a reader that sees Done as true also sees them. On failure, Error is set before
                // done and some arrays may still be null.
                done = true;   // set even on failure
            });
        }

        delegate Color CellFn(int index, float x, float y);
        delegate Color StripFn(float u, float v);

        // -------------------------------------------------------------- painter

        public static void PaintAll()
        {
            // Must run before the flip atlas is painted, because the crackle row reads the crackle
            // table that this fills.
            PrepareCrackle();
            Shapes = PaintGrid(ShapeSize, ShapeCell, ShapeGrid, ShapePixel);
            Flips = PaintGrid(FlipSize, FlipCell, FlipGrid, FlipPixel);
            Trail = PaintStrip(TrailW, TrailH, TrailPixel);
            Arc = PaintStrip(ArcW, ArcH, ArcPixel);
        }

        public static void Release()
        {
            // Leaves Done true and the task in place, so a later Begin will not paint the arrays
            // again.
            Shapes = Flips = Trail = Arc = null;
        }

        // Unity's row 0 is the bottom of a texture, so cell 0 is placed in the
        // highest rows and the cells run from the top down.
        static Color32[] PaintGrid(int size, int cell, int grid, CellFn fn)
        {
            var px = new Color32[size * size];
            for (int i = 0; i < grid * grid; i++)
            {
                // Cell 0 of a 4x4 grid of 256-pixel cells gets cx = 0 and cy = 3 * 256 = 768,
                // which is the top row of cells in Unity's bottom-up layout.
                int cx = (i % grid) * cell, cy = (grid - 1 - i / grid) * cell;
                for (int j = 0; j < cell; j++)
                {
                    // Pixel centres map into the open range (-1, 1). With a 256-pixel cell, j = 0
                    // gives -0.996 and j = 255 gives 0.996, so no sample lands exactly on a cell
                    // border.
                    float y = (j + 0.5f) / cell * 2f - 1f;
                    for (int k = 0; k < cell; k++)
                    {
                        float x = (k + 0.5f) / cell * 2f - 1f;
                        px[(cy + j) * size + cx + k] = Pack(fn(i, x, y));
                    }
                }
            }
            return px;
        }

        static Color32[] PaintStrip(int w, int h, StripFn fn)
        {
            var px = new Color32[w * h];
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                    px[j * w + i] = Pack(fn((i + 0.5f) / w, (j + 0.5f) / h * 2f - 1f));
            return px;
        }

        static Color32 Pack(Color c)
        {
            // Clamping to 0..1 and adding 0.5 rounds to the nearest byte. For example, 1.0 becomes
            // 255.5, which truncates to 255, so no channel can wrap past 255.
            return new Color32(
                (byte)(Mathf.Clamp01(c.r) * 255f + 0.5f),
                (byte)(Mathf.Clamp01(c.g) * 255f + 0.5f),
                (byte)(Mathf.Clamp01(c.b) * 255f + 0.5f),
                (byte)(Mathf.Clamp01(c.a) * 255f + 0.5f));
        }

        static Color W(float a) { return new Color(1f, 1f, 1f, Mathf.Clamp01(a)); }
        static Color L(float lum, float a) { return new Color(lum, lum, lum, Mathf.Clamp01(a)); }

        internal static float S(float a, float b, float x)
        {
            // A smoothstep that also works reversed. With a > b it falls from 1 to 0, which is how
            // most falloffs here are written, such as S(1, 0.85, r).
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        // Square falloff to transparent at the cell's edge so neighbouring
        // cells never bleed into each other.
        static float Border(float x, float y) { return S(1f, 0.9f, Mathf.Max(Mathf.Abs(x), Mathf.Abs(y))); }

        // ---------------------------------------------------------- noise kit
        //
        // Integer hashing and value noise are deterministic, which the painter
        // needs — it also means a seed fully describes the texture.

        internal static float Hash(int x, int y, int seed)
        {
            unchecked
            {
                // unchecked lets the multiplications wrap modulo 2^32 instead of throwing, and the
                // same inputs always give the same hash.
                uint h = (uint)x * 374761393u + (uint)y * 668265263u + (uint)seed * 1274126177u;
                h = (h ^ (h >> 13)) * 1274126177u;
                // Keeping 24 bits makes every value exactly representable as a float, and dividing
                // by 2^24 - 1 maps the result into 0..1 inclusive.
                h = (h ^ (h >> 16)) & 0xffffff;
                return h / 16777215f;
            }
        }

        static float VNoise(float x, float y, int seed)
        {
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
            float fx = x - ix, fy = y - iy;
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            float a = Hash(ix, iy, seed), b = Hash(ix + 1, iy, seed);
            float c = Hash(ix, iy + 1, seed), d = Hash(ix + 1, iy + 1, seed);
            // Bilinear blend of the four corner hashes with smoothed weights. The result stays
            // within 0..1.
            return a + (b - a) * fx + (c - a) * fy + (a - b - c + d) * fx * fy;
        }

        static float Fbm(float x, float y, int oct, int seed)
        {
            float v = 0f, amp = 0.5f, n = 0f;
            for (int i = 0; i < oct; i++)
            {
                // Each octave gets its own seed and a shifted, roughly doubled coordinate, so the
                // layers do not line up at the origin.
                v += VNoise(x, y, seed + i * 31) * amp;
                n += amp;
                x = x * 2.03f + 17.1f;
                y = y * 2.03f + 9.7f;
                amp *= 0.5f;
            }
            // Dividing by the summed amplitudes keeps the result within 0..1 for any octave count.
            // oct must be at least 1, or this divides zero by zero.
            return v / n;
        }

        // ------------------------------------------------------- distance math

        static float SegDist(float px, float py, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax, dy = by - ay;
            // The lower bound on the length keeps a zero-length segment from dividing by zero.
            // Such a segment yields the distance to its start point.
            float t = Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / Mathf.Max(1e-6f, dx * dx + dy * dy));
            float rx = ax + dx * t - px, ry = ay + dy * t - py;
            return Mathf.Sqrt(rx * rx + ry * ry);
        }

        // A tapered ray from the center: extends `len` along the axis, thins
        // linearly toward the tip and has a rounded cross-section.
        static float Spike(float along, float across, float len, float width)
        {
            float a = Mathf.Abs(along);
            if (a >= len) return 0f;
            float t = 1f - a / len;
            // The width shrinks from the full width at the centre to 35% at the tip.
            float wq = width * (0.35f + 0.65f * t);
            return t * t * Mathf.Exp(-(across * across) / (wq * wq));
        }

        static float StarField(float x, float y, int lines, float len, float width,
                               float rot, float secLen, float secGain)
        {
            float m = 0f;
            for (int i = 0; i < lines; i++)
            {
                // Lines are spread over half a turn only. Spike uses |along|, so each line draws
                // two opposite rays: lines = 2 gives four rays and lines = 3 gives six.
                float a = rot + i * Mathf.PI / lines;
                float c = Mathf.Cos(a), s = Mathf.Sin(a);
                m = Mathf.Max(m, Spike(x * c + y * s, -x * s + y * c, len, width));
                if (secGain > 0f)
                {
                    // Secondary rays sit halfway between neighbouring primary rays.
                    float b = a + Mathf.PI / (2 * lines);
                    float cb = Mathf.Cos(b), sb = Mathf.Sin(b);
                    m = Mathf.Max(m, secGain * Spike(x * cb + y * sb, -x * sb + y * cb, secLen, width * 0.8f));
                }
            }
            float r2 = x * x + y * y, r = Mathf.Sqrt(r2);
            float core = Mathf.Exp(-r2 * 70f);
            float halo = Mathf.Exp(-r2 * 6f) * 0.3f;
            float ring = Mathf.Exp(-Mathf.Pow((r - 0.3f) / 0.035f, 2f)) * 0.1f;
            return Mathf.Clamp01(Mathf.Max(m, core) + halo + ring);
        }

        // ---------------------------------------------------- snowflake field

        static readonly float[] bAt = { 0.32f, 0.52f, 0.7f };
        static readonly float[] bLen = { 0.26f, 0.2f, 0.12f };

        static float SnowField(float x, float y, float g, out float glow)
        {
            // The angle is folded into one mirrored sixth, so a single spine
            // with its side branches draws all six arms.
            float r = Mathf.Sqrt(x * x + y * y);
            float h = Mathf.Atan2(y, x) - Mathf.PI / 2f;
            // Rounding to the nearest multiple of 60 degrees leaves h in [-30, 30] degrees around
            // the arm. The subtraction of 90 degrees above puts arm 0 straight up.
            h = h - Mathf.Floor(h / (Mathf.PI / 3f) + 0.5f) * (Mathf.PI / 3f);
            h = Mathf.Abs(h);
            float u = r * Mathf.Cos(h), v = r * Mathf.Sin(h);
            float rad = 0.84f * g;

            // The spine gets thinner toward its tip: its half-thickness is 0.035 at the centre and
            // 0.035 * 0.6 at u = 1.
            float d = SegDist(u, v, 0f, 0f, rad, 0f) - 0.035f * (1f - 0.4f * u);
            for (int i = 0; i < 3; i++)
            {
                float b = bAt[i] * 0.84f;
                // A branch appears only once the spine reaches 0.04 past its base. It then grows
                // to full length over the next 0.2 of spine.
                if (rad < b + 0.04f) continue;
                float len = bLen[i] * Mathf.Clamp01((rad - b) / 0.2f);
                // These are roughly cos and sin of 55 degrees, so branches leave the spine at that
                // angle toward the outer end.
                float ca = 0.574f, sa = 0.819f;
                d = Mathf.Min(d, SegDist(u, v, b, 0f,
                    b + len * ca, len * sa) - 0.022f);
            }
            // A small hexagonal plate at the center, growing with the flake.
            float hex = Mathf.Max(Mathf.Abs(x) * 0.866f + Mathf.Abs(y) * 0.5f, Mathf.Abs(y))
                      - 0.12f * Mathf.Min(1f, g * 2f);
            d = Mathf.Min(d, hex);

            // Inside the crystal d is negative, so the glow is at its full 0.45 there and fades
            // quickly outside.
            glow = Mathf.Exp(-Mathf.Max(0f, d) * Mathf.Max(0f, d) * 260f) * 0.45f;
            // Solid for d below -0.012 and clear above 0.012, which gives a narrow anti-aliased
            // edge.
            return S(0.012f, -0.012f, d);
        }

        // ------------------------------------------------------- petal field

        internal static float PetalHalfWidth(float s)
        {
            // A softened sine along the lobe, widening toward larger s.
            return 0.62f * Mathf.Pow(Mathf.Clamp01(Mathf.Sin(Mathf.PI *
                       Mathf.Min(s * 0.92f + 0.04f, 1f))), 0.75f)
                 * (0.75f + 0.35f * s);
        }

        // `back` shades the petal toward a darker pink for its underside.
        static Color PetalPixel(float x, float y, bool back)
        {
            float mask = FlairArt.PetalMask(x * 1.04f, y * 1.02f,
                out float s);
            // Even fully transparent pixels keep a pale petal tint rather than black.
            if (mask <= 0.001f) return new Color(1f, 0.85f, 0.9f, 0f);

            Color tip = new Color(0.92f, 0.4f, 0.6f);
            Color mid = new Color(1f, 0.74f, 0.85f);
            Color belly = new Color(1f, 0.95f, 0.97f);
            Color c = Color.Lerp(tip, mid, S(0f, 0.42f, s));
            c = Color.Lerp(c, belly, S(0.45f, 1f, s) * 0.85f);

            // Five faint radial creases toward the attachment.
            float dx = x, dy = y + 0.92f;
            float rr = Mathf.Sqrt(dx * dx + dy * dy);
            float ang = Mathf.Atan2(dx, dy);
            float rib = 0f;
            for (int k = -2; k <= 2; k++)
            {
                float d = Mathf.Abs(ang - k * 0.2f) * rr;
                // 0.000049 is 0.007 squared, so each crease is only about 0.007 wide at unit
                // distance from the attachment point.
                rib += Mathf.Exp(-(d * d) / 0.000049f);
            }
            // Creases fade in after the base and out before the far end of the lobe.
            rib *= S(0.04f, 0.25f, s) * (1f - S(0.55f, 0.92f, s));
            c *= 1f - 0.08f * Mathf.Clamp01(rib);

            // A cooler tint toward the lobe's edges.
            float hw = PetalHalfWidth(s);
            // hw is measured against the same 1.04 x-scale used for the mask, so the tint follows
            // the lobe's own edge.
            float pinch = 1f - S(0f, 0.16f, hw - Mathf.Abs(x * 1.04f));
            c = Color.Lerp(c, new Color(0.95f, 0.5f, 0.68f), pinch * 0.35f);

            // Specular along the midrib.
            c += new Color(1f, 1f, 1f) * (0.08f * Mathf.Exp(-Mathf.Pow((x - 0.18f * (s - 0.5f)) / 0.16f, 2f))
                 * S(0.2f, 0.6f, s));

            // Applied last, so the underside darkens every earlier layer, including the specular.
            if (back) c = Color.Lerp(c, new Color(0.85f, 0.45f, 0.6f), 0.35f);
            c.a = mask;
            return c;
        }

        // --------------------------------------------------------- shape atlas

        static Color ShapePixel(int cell, float x, float y)
        {
            float r2 = x * x + y * y, r = Mathf.Sqrt(r2);
            float bord = Border(x, y);

            switch (cell)
            {
                case Glow:
                    // The extra S term forces a circular cutoff at r = 1 inside the square Border.
                    return W(Mathf.Exp(-r2 * 3.4f) * S(1f, 0.85f, r) * bord);

                case HotCore:
                    {
                        float core = Mathf.Exp(-r2 * 45f) + Mathf.Exp(-r2 * 7f) * 0.5f
                                   + Mathf.Exp(-r2 * 1.8f) * 0.16f;
                        return W(core * S(1f, 0.85f, r) * bord);
                    }

                case Streak:
                    {
                        // t runs from 0 at the left edge to 1 at the right, so the streak is
                        // brighter and wider toward +x.
                        float t = (x + 1f) * 0.5f;
                        float w = 0.04f + 0.14f * t;
                        float core = Mathf.Pow(t, 1.6f) * Mathf.Exp(-(y * y) / (w * w));
                        float tip = Mathf.Exp(-((x - 0.78f) * (x - 0.78f) * 30f + (y * y) * 60f)) * 0.6f;
                        return W((core * S(1f, 0.9f, x) + tip) * bord);
                    }

                case Star4: return W(StarField(x, y, 2, 0.95f, 0.035f, 0f,           0.42f, 0.45f) * bord);
                case Star6: return W(StarField(x, y, 3, 0.93f, 0.03f,  Mathf.PI / 2, 0.38f, 0.35f) * bord);
                case Star8: return W(Mathf.Max(StarField(x, y, 2, 0.95f, 0.034f, 0f,
                                                         0f, 0f),
                                               0.7f * StarField(x, y, 2, 0.62f, 0.028f, Mathf.PI / 4,
                                                         0f, 0f)) * bord);

                case Snowflake:
                    {
                        float m = SnowField(x, y, 1f, out float glow);
                        // Brighter where the crystal is solid, dimmer in its glow.
                        return L(0.82f + 0.18f * m, (m + glow * (1f - m)) * bord);
                    }

                case Shard:
                    {
                        // An ice shard: a thin quad, narrow at both ends.
                        float[] vx = { 0f, 0.34f, 0.06f, -0.3f };
                        // Corners in order are top, right, bottom, left. The loop relies on this
                        // clockwise winding for its inside test.
                        float[] vy = { 0.94f, 0.12f, -0.92f, 0.02f };
                        float d = 9f;
                        bool inside = true;
                        for (int i = 0; i < 4; i++)
                        {
                            int j = (i + 1) % 4;
                            d = Mathf.Min(d, SegDist(x, y, vx[i], vy[i], vx[j], vy[j]));
                            // The edges wind clockwise, so a point left of any
                            // edge lies outside.
                            if ((vx[j] - vx[i]) * (y - vy[i]) - (vy[j] - vy[i]) * (x - vx[i]) > 0f)
                                inside = false;
                        }
                        // Signed distance: negative inside the quad, positive outside.
                        float sd = inside ? -d : d;
                        float body = S(0.015f, -0.015f, sd);
                        // Two facets either side of the long diagonal, with a
                        // highlight along it.
                        float along = SegDist(x, y, vx[0], vy[0], vx[2], vy[2]);
                        // The sign of this cross product tells which side of the diagonal from the
                        // top to the bottom corner the pixel is on, and each side gets its own
                        // shading.
                        float face = (((vx[2] - vx[0]) * (y - vy[0]) - (vy[2] - vy[0]) * (x - vx[0])) < 0f
                                ? 0.95f - 0.25f * (y + 1f) * 0.5f
                                : 0.55f + 0.2f * (y + 1f) * 0.5f)
                              + Mathf.Exp(-(along * along) * 900f) * 0.35f;
                        // The outline is the one part that catches white.
                        float edge = Mathf.Exp(-(d * d) * 1500f);
                        float lum = Mathf.Clamp01(face + edge * 0.6f);
                        float a = body * (0.72f + 0.28f * edge)
                                + Mathf.Exp(-Mathf.Max(0f, sd) * 30f) * 0.25f * (1f - body);
                        return L(lum, a * bord);
                    }

                case Petal:
                    {
                        Color p = PetalPixel(x, y, false);
                        p.a *= bord;
                        return p;
                    }

                case IcePlate:
                    {
                        // A hexagon metric: 0.866 is cos 30 degrees. The level sets are
                        // flat-topped hexagons, the same as the snowflake's centre plate.
                        float hex = Mathf.Max(Mathf.Abs(x) * 0.866f + Mathf.Abs(y) * 0.5f,
                                              Mathf.Abs(y));
                        float body = S(0.72f, 0.69f, hex);
                        // Each facet carries its own cool/white blend so the
                        // rim reads as faceted ice rather than a flat disk.
                        float facet = Mathf.Floor((Mathf.Atan2(y, x) + Mathf.PI) / (Mathf.PI / 3f));
                        float pane = 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(facet * 1.7f + 0.4f));
                        float rim = Mathf.Exp(-Mathf.Pow((hex - 0.68f) / 0.025f, 2f))
                                  + Mathf.Exp(-Mathf.Pow((hex - 0.4f) / 0.018f, 2f)) * 0.5f;
                        // Bright spokes, like light down through the plate.
                        float spoke = 0f;
                        for (int i = 0; i < 3; i++)
                        {
                            float a = i * Mathf.PI / 3 + Mathf.PI / 6;
                            // Each term is the squared distance to a line through the centre. The
                            // three lines sit 60 degrees apart.
                            spoke = Mathf.Max(spoke, Mathf.Exp(-Mathf.Pow(-x * Mathf.Sin(a) + y * Mathf.Cos(a), 2f) * 2500f));
                        }
                        float lum = Mathf.Clamp01(pane + rim * 0.5f + spoke * 0.25f);
                        float glow = Mathf.Exp(-r2 * 3f) * 0.25f * (1f - body);
                        return L(lum, (body * (0.55f + 0.45f * Mathf.Clamp01(rim + spoke * 0.5f)) + glow) * bord);
                    }

                case Firefly:
                    // Like HotCore with a wider halo.
                    return W((Mathf.Exp(-r2 * 34f) + Mathf.Exp(-r2 * 7f) * 0.5f
                            + Mathf.Exp(-r2 * 1.7f) * 0.22f) * S(1f, 0.85f, r) * bord);

                case Pollen:
                    {
                        float ang = Mathf.Atan2(y, x);
                        // The rim wobbles 23 times per turn, and noise on the phase keeps the
                        // wobble irregular.
                        float edge = 0.5f + 0.5f * Mathf.Sin(ang * 23f + 3f * VNoise(ang * 3f + 10f, 0.5f, 7));
                        float coreR = 0.34f + 0.04f * edge;
                        float core = S(coreR + 0.05f, coreR - 0.05f, r);
                        float lum = 0.82f + 0.18f * S(coreR, 0f, r) + 0.1f * VNoise(x * 9f, y * 9f, 3);
                        // A smear of light behind the core is what keeps the
                        // grain from reading as cut out rather than scattered.
                        float glow = Mathf.Exp(-r2 * 4f) * 0.3f;
                        return L(Mathf.Clamp01(lum), (core * 0.95f + glow * (1f - core)) * bord);
                    }

                case Ring:
                    // A thin annulus with a soft halo.
                    return W((Mathf.Exp(-Mathf.Pow((r - 0.72f) / 0.06f, 2f))
                            + Mathf.Exp(-Mathf.Pow((r - 0.7f) / 0.2f, 2f)) * 0.3f) * bord);

                case NebulaA:
                case NebulaB:
                    {
                        // Two differently-seeded clouds, the second stretched
                        // sideways, soft-edged inside the cell so stacking them
                        // does not reveal their borders.
                        int seed = cell == NebulaA ? 11 : 23;
                        float sx = cell == NebulaA ? 1f : 0.6f;
                        float warpx = Fbm(x * 1.4f * sx + 2f, y * 1.4f, 4, seed);
                        float warpy = Fbm(x * 1.4f * sx + 7.3f, y * 1.4f + 3.1f, 4, seed + 5);
                        float den = Fbm(x * 1.7f * sx + warpx * 2.2f,
                                        y * 1.7f + warpy * 2.2f, 5, seed + 9);
                        // sx also squeezes the falloff, so NebulaB's envelope is wider in x than
                        // in y, like its noise.
                        float falloff = Mathf.Exp(-(x * x * sx * sx + y * y) * 4.2f);
                        float a = Mathf.Clamp01((den - 0.3f) * 2.4f) * falloff;
                        return L(0.8f + 0.2f * den, a * bord);
                    }

                default: // Spark
                    return W((Mathf.Exp(-r2 * 140f) + Mathf.Exp(-r2 * 16f) * 0.4f) * S(1f, 0.8f, r) * bord);
            }
        }

        // Eight crack patterns built once from seeded random walks out of the
        // center, with an occasional fork at the third joint; each frame of the
        // crackle row draws one of them.
        static readonly float[][] crackle = new float[FlipGrid][];
        static void PrepareCrackle()
        {
            for (int s = 0; s < FlipGrid; s++)
            {
                // A fixed seed per pattern keeps the cracks identical on every run.
                var rnd = new System.Random(s * 7919 + 13);
                var list = new System.Collections.Generic.List<float>();
                // Each pattern has 3 or 4 walks.
                int walks = 3 + rnd.Next(2);
                for (int r = 0; r < walks; r++)
                {
                    float a0 = (float)(rnd.NextDouble() * Math.PI * 2);
                    float len = 0.55f + (float)rnd.NextDouble() * 0.35f;
                    float px = 0f, py = 0f;
                    const int N = 5;
                    for (int i = 0; i < N; i++)
                    {
                        // Each walk has 5 steps, totalling len, which is between 0.55 and 0.9 from
                        // the centre.
                        float l = len / N;
                        a0 += (float)(rnd.NextDouble() - 0.5) * 1.2f;
                        float nx = px + Mathf.Cos(a0) * l, ny = py + Mathf.Sin(a0) * l;
                        list.Add(px); list.Add(py); list.Add(nx); list.Add(ny);
                        if (i == 2 && rnd.NextDouble() < 0.6)
                        {
                            // Forks branch 0.9 radians to either side and are 1.3 times a normal
                            // step.
                            float f = a0 + (rnd.NextDouble() < 0.5 ? 0.9f : -0.9f);
                            list.Add(nx); list.Add(ny);
                            list.Add(nx + Mathf.Cos(f) * l * 1.3f);
                            list.Add(ny + Mathf.Sin(f) * l * 1.3f);
                        }
                        px = nx; py = ny;
                    }
                }
                crackle[s] = list.ToArray();
            }
        }

        // ---------------------------------------------------------- flip atlas

        static Color FlipPixel(int index, float x, float y)
        {
            int row = index / FlipGrid, col = index % FlipGrid;
            // f steps through 0, 1/8 ... 7/8, so frame 7 leads back into frame 0 without repeating
            // it.
            float f = col / (float)FlipGrid;
            // A different spatial offset per frame animates the noise along
            // the row.
            float jx = Mathf.Cos(f * Mathf.PI * 2) * 1.3f;
            float jy = Mathf.Sin(f * Mathf.PI * 2) * 1.3f;
            float r2 = x * x + y * y, r = Mathf.Sqrt(r2);
            float bord = Border(x, y);

            switch (row)
            {
                case RowFlame:
                    {
                        // A teardrop: wide and round at the bottom, tapering
                        // to a soft tip. Brightest at the core.
                        float top = (y + 0.85f) / 1.75f;
                        if (top < -0.05f || top > 1.05f) return W(0f);
                        float lateral = Fbm(x * 2.2f + jx, y * 2.2f + jy, 3, 5);
                        // Sideways displacement grows with height, so the base stays put while the
                        // tip flickers.
                        float shake = (lateral - 0.5f) * 0.5f * Mathf.Clamp01(top);
                        float xs = x + shake;
                        float hw = top < 0.2f
                            ? 0.42f * Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow((0.2f - top) / 0.22f, 2f)))
                            : 0.42f * Mathf.Pow(Mathf.Clamp01((1f - top) / 0.8f), 0.7f);
                        float body = S(-0.05f, 0.06f, hw - Mathf.Abs(xs));
                        // Noise breakup, eating into the upper part.
                        float shells = Fbm(x * 4.5f + jx * 2f, y * 4.5f + jy * 2f, 2, 9);
                        float flame = body * (1f - S(0.55f, 1f, top) * (1f - shells) * 1.2f);
                        float core = Mathf.Exp(-((xs * xs) / 0.02f) - Mathf.Pow(top - 0.28f, 2) / 0.05f);
                        float lum = Mathf.Clamp01(flame * (0.55f + 0.55f * shells) + core * 0.5f);
                        return L(Mathf.Clamp01(0.6f + core * 0.6f + 0.2f * shells), lum * bord);
                    }

                case RowTwinkle:
                    {
                        // A star: the cell's phase turns the figure and
                        // breathes its brightness.
                        float phase = 0.5f + 0.5f * Mathf.Cos(f * Mathf.PI * 2);
                        return W(StarField(x, y, 2, 0.5f + 0.45f * phase,
                                           0.035f, f * Mathf.PI * 0.5f,
                                           0.3f + 0.15f * phase, 0.4f) * (0.75f + 0.25f * phase) * bord);
                    }

                case RowPetalSpin:
                    {
                        // The petal squeezed sideways by the cosine of its turn;
                        // past a quarter turn its back shows.
                        float lobe = Mathf.Cos(f * Mathf.PI);
                        // At f = 0.5 the cosine is 0. The floor of 0.14 keeps the division finite
                        // and the petal from collapsing to a line.
                        float relief = Mathf.Max(0.14f, Mathf.Abs(lobe));
                        // lobe is negative from column 5 onward, where the back shows.
                        Color p = PetalPixel(x / relief, y, lobe < 0f);
                        p.a *= bord;
                        return p;
                    }

                case RowSmoke:
                    {
                        float d1 = Fbm(x * 1.5f + jx, y * 1.5f + jy, 4, 21);
                        float d2 = Fbm(x * 1.5f + 5.2f + jx, y * 1.5f + 1.3f + jy, 4, 27);
                        // Domain warping.
                        float den = Fbm(x * 1.8f + d1 * 1.7f + jx * 0.5f,
                                        y * 1.8f + d2 * 1.7f + jy * 0.5f, 4, 33);
                        float fall = Mathf.Exp(-r2 * 4f);
                        float a = Mathf.Clamp01((den - 0.3f) * 2f) * fall * 1.15f;
                        return L(0.85f + 0.15f * den, a * bord);
                    }

                case RowCrackle:
                    {
                        // Each column reads its own pattern; FlipGrid is 8, matching the 8
                        // patterns. Every 4 floats form one segment: start x, y, end x, y.
                        var segs = crackle[col];
                        float d = 9f;
                        for (int i = 0; i < segs.Length; i += 4)
                            d = Mathf.Min(d, SegDist(x, y, segs[i], segs[i + 1], segs[i + 2], segs[i + 3]));
                        // The bright fork and a broad halo behind it.
                        float a = Mathf.Exp(-(d * d) / (0.022f * 0.022f))
                                + Mathf.Exp(-(d * d) / (0.09f * 0.09f)) * 0.35f
                                + Mathf.Exp(-r2 * 12f) * 0.5f;
                        float lum = 0.75f + 0.25f * Mathf.Exp(-(d * d) / (0.015f * 0.015f));
                        return L(lum, Mathf.Clamp01(a) * S(1f, 0.8f, r) * bord);
                    }

                case RowVoid:
                    {
                        // A swirl of warped noise that turns with the frame and
                        // twists harder toward the center.
                        float ang = Mathf.Atan2(y, x) + f * Mathf.PI * 2 + (1f - Mathf.Clamp01(r)) * 2.4f;
                        float sx = r * Mathf.Cos(ang), sy = r * Mathf.Sin(ang);
                        float weave = Fbm(sx * 1.8f + 3, sy * 1.8f + 7, 3, 41);
                        float n = Fbm(sx * 2.3f + weave * 1.6f, sy * 2.3f - weave * 1.2f, 4, 47);
                        float fall = Mathf.Exp(-r2 * 3.4f);
                        float a = Mathf.Clamp01((n - 0.28f) * 2.1f) * fall;
                        return L(0.75f + 0.25f * n, a * bord);
                    }

                case RowFrost:
                    {
                        // Eight sizes of the same flake, growing along the row,
                        // with bright points at the arm tips while it grows.
                        float u = (col + 1) / 8f;
                        float m = SnowField(x, y, Mathf.Lerp(0.25f, 1f, u),
                            out float glow);
                        float hot = 0f;
                        // The last frame is the finished flake and has no tip sparks.
                        if (u < 1f)
                        {
                            // Uses the same radius as SnowField's spine, so the sparks sit on the
                            // arm tips.
                            float rad = 0.84f * Mathf.Lerp(0.25f, 1f, u);
                            for (int p = 0; p < 6; p++)
                            {
                                // Starts at +90 degrees to match the arm that SnowField points
                                // straight up.
                                float a = p * Mathf.PI / 3 + Mathf.PI / 2;
                                float xx = x - Mathf.Cos(a) * rad,
                                      yy = y - Mathf.Sin(a) * rad;
                                hot += Mathf.Exp(-(xx * xx + yy * yy) * 220f);
                            }
                        }
                        float lum2 = Mathf.Clamp01(m + glow * (1f - m) + hot * 0.8f);
                        return L(0.85f + 0.15f * m, lum2 * bord);
                    }

                default: // RowEmber
                    {
                        float a0 = Mathf.Atan2(y, x);
                        // Sampling noise on a circle of the angle makes the rim wobble close on
                        // itself, with no seam at +-pi.
                        float edge = 0.36f + (Fbm(Mathf.Cos(a0) * 1.5f + 4,
                                                  Mathf.Sin(a0) * 1.5f + 4, 2, 51) - 0.5f) * 0.3f;
                        float body = S(edge + 0.03f, edge - 0.03f, r);
                        float grain = Fbm(x * 5f + jx * 0.6f, y * 5f + jy * 0.6f, 3, 57);
                        // Thin bright ridges through the body.
                        float ridge = Mathf.Pow(1f - Mathf.Abs(2f * grain - 1f), 6f)
                                    * (0.7f + 0.3f * Mathf.Cos(f * Mathf.PI * 2));
                        float lm = Mathf.Clamp01(0.5f + 0.6f * ridge + 0.25f * S(edge, 0f, r));
                        float glow = Mathf.Exp(-r2 * 5f) * 0.35f;
                        return L(lm, Mathf.Clamp01(body * (0.75f + 0.25f * ridge) + glow * (1f - body)) * bord);
                    }
            }
        }

        // ------------------------------------------------------------- strips

        // U runs along the effect axis, V across it; the intensity fades out
        // at either end so stacked copies join without a seam.
        static Color TrailPixel(float u, float v)
        {
            float core = Mathf.Exp(-v * v * 18f) + Mathf.Exp(-v * v * 3f) * 0.35f;
            // Both ends fade to zero within the first and last 4% of u, and the edges across v
            // fade from |v| = 0.85 outward.
            float a = core * S(0f, 0.04f, u) * S(1f, 0.96f, u) * S(1f, 0.85f, Mathf.Abs(v));
            return L(0.8f + 0.2f * Mathf.Exp(-v * v * 40f), a);
        }

        static Color ArcPixel(float u, float v)
        {
            // The center line is displaced by noise so the arc zigzags.
            float line = (Fbm(u * 9f, 0.5f, 3, 61) - 0.5f) * 0.6f
                       + (VNoise(u * 40f, 1.5f, 67) - 0.5f) * 0.25f;
            float d = Mathf.Abs(v - line);
            float core = Mathf.Exp(-(d * d) / (0.07f * 0.07f)) + Mathf.Exp(-(d * d) / (0.25f * 0.25f)) * 0.35f;
            // The ends fade within 3% of u, which is tighter than the trail because the strip is
            // twice as long.
            float a = core * S(0f, 0.03f, u) * S(1f, 0.97f, u) * S(1f, 0.85f, Mathf.Abs(v));
            return L(0.7f + 0.3f * Mathf.Exp(-(d * d) / (0.04f * 0.04f)), a);
        }
    }
}
