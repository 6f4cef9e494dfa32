/*
 * Rasterizes one of several procedural move icons into an n×n Color array. The public Paint(style,
 * n) builds a fresh Canvas, scales 128-grid coordinates by n/128, and draws primitives back to
 * front. Each primitive (Seg, Disc, Glow, Ellipse, Arc, Tri) hands a field lambda and a bounding
 * box to the private Paint, which samples it at pixel centres and composites through Canvas.Over
 * or Canvas.Add. Sparkle and Katana are built only from those primitives. Canvas.ToColors runs
 * last and turns the accumulated channels into the returned pixels. No state outlives a call
 * except the static readonly palette colours.
 */
using System;
using UnityEngine;

namespace KatanaMod;

// Procedural move icons, authored on a 128 grid and scaled to the requested size.
//
// Everything here is a sampling kernel: one field function f(px, py) -> coverage 0..1 (or a colour weight for glows),
// evaluated only inside each primitive's bounding box. Coverage functions evaluate distance fields directly, which
// gives antialiased edges without per-pixel polygon tests.
internal static class MotionArt
{
    /// <summary>
    /// Takes a pixel-centre position and returns coverage, or a glow weight; the private Paint
    /// skips results at or below 0.001.
    /// </summary>
    private delegate float Field(float x, float y);

    // Coverage (alpha) canvas with straight colour, composited over transparent. Writes are bounded to each
    // primitive's bbox; "over" layers stack in draw order, so later draws paint on top.
    private sealed class Canvas
    {
        /// <summary>
        /// N is the side length; every channel array holds N*N values, indexed row-major as y*N+x.
        /// </summary>
        public readonly int N;
        public readonly float[] r, g, b, a;
        public Canvas(int n) { N = n; r = new float[n * n]; g = new float[n * n]; b = new float[n * n]; a = new float[n * n]; }

        /// <summary>
        /// Source-over with strength s = clamp(c.a*cov): old values keep (1-s), and the channels
        /// gather colour weighted by s, which ToColors later divides by alpha. Example: alpha 0.5
        /// covered at s = 0.5 gives 0.5 + 0.5*0.5 = 0.75.
        /// </summary>
        public void Over(int i, Color c, float cov)
        {
            float s = Mathf.Clamp01(c.a * cov);
            // Zero strength returns early, so pixels outside a shape's edge keep their exact
            // values.
            if (s <= 0f) return;
            r[i] = c.r * s + r[i] * (1f - s);
            g[i] = c.g * s + g[i] * (1f - s);
            b[i] = c.b * s + b[i] * (1f - s);
            a[i] = s + a[i] * (1f - s);
        }

        /// <summary>
        /// Additive blend: existing colour is not attenuated, so overlapping glows can push
        /// channels past alpha. Alpha moves toward 1 at 90% of the usual rate, e.g. 0.5 with s = 1
        /// becomes 0.5 + 0.5*0.9 = 0.95.
        /// </summary>
        public void Add(int i, Color c, float cov)
        {
            float s = Mathf.Clamp01(c.a * cov);
            if (s <= 0f) return;
            r[i] += c.r * s; g[i] += c.g * s; b[i] += c.b * s;
            a[i] = Mathf.Clamp01(a[i] + s * (1f - a[i]) * 0.9f);
        }

        public Color[] ToColors()
        {
            var o = new Color[N * N];
            for (int i = 0; i < o.Length; i++)
            {
                float A = a[i];
                // Near-zero alpha becomes transparent black, which also avoids dividing by a tiny
                // alpha below.
                if (A <= 0.0001f) { o[i] = new Color(0, 0, 0, 0); continue; }
                float rr = r[i] / A, gg = g[i] / A, bb = b[i] / A;
                // adds can push straight colour past 1; squash it toward white so the core stays hot after the clamp
                float mx = Mathf.Max(rr, Mathf.Max(gg, bb));
                // Example: rr 1.6, gg 0.8, bb 0.4 gives mx 1.6 and t 0.3, so the channels become
                // 1, lerp(0.5,1,0.3) = 0.65 and lerp(0.25,1,0.3) = 0.475. Any mx of 3 or more
                // turns fully white.
                if (mx > 1f) { float t = Mathf.Clamp01((mx - 1f) * 0.5f); rr = Mathf.Lerp(rr / mx, 1f, t); gg = Mathf.Lerp(gg / mx, 1f, t); bb = Mathf.Lerp(bb / mx, 1f, t); }
                o[i] = new Color(Mathf.Clamp01(rr), Mathf.Clamp01(gg), Mathf.Clamp01(bb), Mathf.Clamp01(A));
            }
            return o;
        }
    }

    // Evaluate a coverage/weight field over a bbox (pixel space), skipping samples at or below 0.001.
    private static void Paint(Canvas cv, Field f, Color c, bool add, float x0, float y0, float x1, float y1)
    {
        // The box is clamped to the canvas; a box entirely off one side leaves the start past the
        // end, so nothing is sampled.
        int ax = Mathf.Max(0, Mathf.FloorToInt(x0)), ay = Mathf.Max(0, Mathf.FloorToInt(y0));
        int bx = Mathf.Min(cv.N - 1, Mathf.CeilToInt(x1)), by = Mathf.Min(cv.N - 1, Mathf.CeilToInt(y1));
        for (int y = ay; y <= by; y++)
            for (int x = ax; x <= bx; x++)
            {
                // Sampling at pixel centres (+0.5) keeps fields symmetric around integer-aligned
                // shapes.
                float cov = f(x + 0.5f, y + 0.5f);
                if (cov <= 0.001f) continue;
                int i = y * cv.N + x;
                if (add) cv.Add(i, c, cov); else cv.Over(i, c, cov);
            }
    }

    /// <summary>
    /// Projects the point onto ab, clamping t to [0,1], so the result is the distance to the
    /// nearest point of the segment and t is where that point lies. A segment shorter than 1e-3 is
    /// treated as the point a with t = 0.
    /// </summary>
    private static float SegDist(float px, float py, Vector2 a, Vector2 b, out float t)
    {
        var ab = b - a; float d = ab.sqrMagnitude;
        t = d > 1e-6f ? Mathf.Clamp01(((px - a.x) * ab.x + (py - a.y) * ab.y) / d) : 0f;
        float dx = px - (a.x + ab.x * t), dy = py - (a.y + ab.y * t);
        return Mathf.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Draws a capsule whose half-width tapers linearly from wa to wb, following the projected t.
    /// Coverage is half-width minus distance plus 0.5, a one-pixel ramp: with half-width 2,
    /// distance 1.5 gives 1, 2 gives 0.5 and 2.5 gives 0.
    /// </summary>
    private static void Seg(Canvas cv, Vector2 a, Vector2 b, float wa, float wb, Color c, bool add = false)
    {
        // The padding covers the wider end plus the antialiasing ramp.
        float pad = Mathf.Max(wa, wb) + 2f;
        Paint(cv, (x, y) =>
        {
            float d = SegDist(x, y, a, b, out float t);
            return Mathf.Clamp01(Mathf.Lerp(wa, wb, t) - d + 0.5f);
        }, c, add, Mathf.Min(a.x, b.x) - pad, Mathf.Min(a.y, b.y) - pad, Mathf.Max(a.x, b.x) + pad, Mathf.Max(a.y, b.y) + pad);
    }

    /// <summary>
    /// Uses the same one-pixel ramp as Seg, measured against the radius.
    /// </summary>
    private static void Disc(Canvas cv, Vector2 c0, float rad, Color c, bool add = false)
        => Paint(cv, (x, y) => Mathf.Clamp01(rad - Mathf.Sqrt((x - c0.x) * (x - c0.x) + (y - c0.y) * (y - c0.y)) + 0.5f),
            c, add, c0.x - rad - 2f, c0.y - rad - 2f, c0.x + rad + 2f, c0.y + rad + 2f);

    /// <summary>
    /// The weight is exp(-2.2 r²/rad²): about 0.11 at distance rad and about 2.4e-5 at the box edge
    /// (2.2 rad), so clipping to the box cannot be seen. Glows are always additive.
    /// </summary>
    private static void Glow(Canvas cv, Vector2 c0, float rad, Color c)
    {
        // gaussian halo, additive, evaluated only inside its box
        float box = rad * 2.2f;
        Paint(cv, (x, y) =>
        {
            float dx = (x - c0.x) / rad, dy = (y - c0.y) / rad;
            return Mathf.Exp(-(dx * dx + dy * dy) * 2.2f);
        }, c, true, c0.x - box, c0.y - box, c0.x + box, c0.y + box);
    }

    /// <summary>
    /// axis is normalized on a local copy, since Vector2 is a struct. ra runs along the axis and rb
    /// across it.
    /// </summary>
    private static void Ellipse(Canvas cv, Vector2 c0, Vector2 axis, float ra, float rb, Color c)
    {
        axis.Normalize();
        var perp = new Vector2(-axis.y, axis.x);
        float pad = Mathf.Max(ra, rb) + 2f;
        Paint(cv, (x, y) =>
        {
            var d = new Vector2(x - c0.x, y - c0.y);
            float u = Vector2.Dot(d, axis) / ra, v = Vector2.Dot(d, perp) / rb;
            float e = Mathf.Sqrt(u * u + v * v);
            // The normalized radius e is turned back into approximate pixels by the shorter
            // radius, so the edge ramp is about one pixel wide along the narrow side.
            return Mathf.Clamp01((1f - e) * Mathf.Min(ra, rb) + 0.5f);
        }, c, false, c0.x - pad, c0.y - pad, c0.x + pad, c0.y + pad);
    }

    // Angles in radians from a0 to a1; with fade the stroke grows wider and stronger toward a1.
    private static void Arc(Canvas cv, Vector2 c0, float rad, float hw, float a0, float a1, Color c, bool add = false, bool fade = false)
    {
        // span is not wrapped, so a1 below a0 draws nothing, and a span of 2π or more gives a full
        // ring.
        float reach = rad + hw + 2f, span = a1 - a0;
        Paint(cv, (x, y) =>
        {
            float dx = x - c0.x, dy = y - c0.y;
            // Angle past a0, wrapped into [0, 2π). Example with a0 0.3 and span 4.9: a pixel at
            // Atan2 -0.5 gives 5.48, which exceeds the span and is skipped.
            float da = Mathf.Repeat(Mathf.Atan2(dy, dx) - a0, Mathf.PI * 2f);
            if (da > span) return 0f;
            float radial = Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) - rad);
            // With fade, both the half-width and the coverage scale from 0.25 at a0 up to 1 at a1.
            float wb = hw * (fade ? Mathf.Lerp(0.25f, 1f, da / span) : 1f);
            float cov = Mathf.Clamp01(wb - radial + 0.5f);
            return fade ? cov * Mathf.Lerp(0.25f, 1f, da / span) : cov;
        }, c, add, c0.x - reach, c0.y - reach, c0.x + reach, c0.y + reach);
    }

    /// <summary>
    /// sgn flips the signed edge distances so the interior is positive for either winding. The
    /// smallest edge distance plus 0.5 gives a one-pixel ramp, so the box only needs one pixel of
    /// padding.
    /// </summary>
    private static void Tri(Canvas cv, Vector2 p0, Vector2 p1, Vector2 p2, Color c)
    {
        float x0 = Mathf.Min(p0.x, Mathf.Min(p1.x, p2.x)) - 1f, x1 = Mathf.Max(p0.x, Mathf.Max(p1.x, p2.x)) + 1f;
        float y0 = Mathf.Min(p0.y, Mathf.Min(p1.y, p2.y)) - 1f, y1 = Mathf.Max(p0.y, Mathf.Max(p1.y, p2.y)) + 1f;
        float w = (p1.x - p0.x) * (p2.y - p0.y) - (p2.x - p0.x) * (p1.y - p0.y), sgn = Mathf.Sign(w);
        Paint(cv, (x, y) =>
        {
            float e0 = sgn * ((p1.x - p0.x) * (y - p0.y) - (p1.y - p0.y) * (x - p0.x)) / (p1 - p0).magnitude;
            float e1 = sgn * ((p2.x - p1.x) * (y - p1.y) - (p2.y - p1.y) * (x - p1.x)) / (p2 - p1).magnitude;
            float e2 = sgn * ((p0.x - p2.x) * (y - p2.y) - (p0.y - p2.y) * (x - p2.x)) / (p0 - p2).magnitude;
            return Mathf.Clamp01(Mathf.Min(e0, Mathf.Min(e1, e2)) + 0.5f);
        }, c, false, x0, y0, x1, y1);
    }

    /// <summary>
    /// Layers a 60%-alpha glow, thin coloured crosshairs, four white rays tapering from s*0.16 at
    /// the centre to 0.3 at the tips, and a white core disc. Each later layer paints over the
    /// earlier ones.
    /// </summary>
    private static void Sparkle(Canvas cv, Vector2 c0, float s, Color c)
    {
        Glow(cv, c0, s * 0.8f, new Color(c.r, c.g, c.b, 0.6f));
        Seg(cv, c0 + new Vector2(0, -s), c0 + new Vector2(0, s), 0.2f, 0.2f, c);
        Seg(cv, c0 + new Vector2(-s, 0), c0 + new Vector2(s, 0), 0.2f, 0.2f, c);
        Seg(cv, c0, c0 + new Vector2(0, s), s * 0.16f, 0.3f, Color.white);
        Seg(cv, c0, c0 + new Vector2(0, -s), s * 0.16f, 0.3f, Color.white);
        Seg(cv, c0, c0 + new Vector2(s, 0), s * 0.16f, 0.3f, Color.white);
        Seg(cv, c0, c0 + new Vector2(-s, 0), s * 0.16f, 0.3f, Color.white);
        Disc(cv, c0, s * 0.18f, Color.white);
    }

    // A katana from the butt of the grip at p0 along dir: outlined, curved blade (sori) drawn up to bladeTo,
    // then optionally the handle with collar, guard, wrapped grip and end cap.
    private static void Katana(Canvas cv, Vector2 p0, Vector2 dir, float len, float sori = 0.035f, float bladeTo = 1f, bool handle = true)
    {
        // P(t) maps a fraction of len onto the sword. It runs straight up to t = 0.27, then bends
        // along nrm quadratically, reaching len*sori at t = 1. Example: len 136 and sori 0.035
        // give a 4.76 px offset at the tip and 1.19 px at t = 0.635.
        dir.Normalize();
        var nrm = new Vector2(-dir.y, dir.x);
        Vector2 P(float t)
        {
            float p = Mathf.Max(0f, (t - 0.27f) / (1f - 0.27f));
            return p0 + dir * (len * t) + nrm * (len * sori * p * p);
        }
        // rby is the blade's base half-width; hw is the grip half-width.
        float rby = len * 0.026f, hw = len * 0.031f;
        // A bladeTo above 1 cannot extend the blade past len; smaller values stop it early.
        float tip = Mathf.Min(1f, bladeTo);
        if (handle) { Seg(cv, P(0f), P(0.25f), hw + 2.2f, hw + 2.2f, Ink); }
        // Every outline segment is drawn before any fill, so a later segment's ink cannot cut
        // across an earlier segment's steel.
        for (int s = 0; s < 12; s++)
        {
            // Twelve pieces run from 0.26, just behind the guard, to the tip.
            float t0 = Mathf.Lerp(0.26f, tip, s / 12f), t1 = Mathf.Lerp(0.26f, tip, (s + 1) / 12f);
            Seg(cv, P(t0), P(t1), BladeHw(t0, rby, bladeTo) + 2.2f, BladeHw(t1, rby, bladeTo) + 2.2f, Ink);
        }
        for (int s = 0; s < 12; s++)
        {
            float t0 = Mathf.Lerp(0.26f, tip, s / 12f), t1 = Mathf.Lerp(0.26f, tip, (s + 1) / 12f);
            float w0 = BladeHw(t0, rby, bladeTo), w1 = BladeHw(t1, rby, bladeTo);
            Vector2 a = P(t0), b = P(t1);
            Seg(cv, a, b, w0, w1, Steel);
            // A darker band sits on the +nrm side, and a thin white edge highlight sits on the
            // -nrm side.
            Seg(cv, a + nrm * (w0 * 0.45f), b + nrm * (w1 * 0.45f), w0 * 0.45f, w1 * 0.45f, SteelDark);
            Seg(cv, a - nrm * (w0 * 0.55f), b - nrm * (w1 * 0.55f), Mathf.Max(0.5f, w0 * 0.22f), Mathf.Max(0.4f, w1 * 0.22f), Color.white);
        }
        // Without a handle, only the blade and its outline are drawn.
        if (!handle) return;
        // handle: blade collar + oval guard + wrapped grip + end cap
        Seg(cv, P(0.255f), P(0.285f), rby * 1.25f, rby * 1.15f, Gold); // collar just ahead of the guard
        // The guard ellipses centre on P(0.25): thin along dir and wide across it. The ink one is
        // 2 px larger and forms the outline.
        var pommel = P(0.25f);
        Ellipse(cv, pommel, dir, len * 0.022f + 2f, len * 0.075f + 2f, Ink);
        Ellipse(cv, pommel, dir, len * 0.022f, len * 0.075f, Gold);
        Ellipse(cv, pommel - dir * (len * 0.006f), dir, len * 0.010f, len * 0.05f, GoldDark);
        Seg(cv, P(0.01f), P(0.245f), hw, hw, Wrap);
        // Six wrap highlights are centred at t 0.048 through 0.228, 0.036 apart, each spanning
        // ±0.012 len and tapering to 0.4 px.
        for (int i = 0; i < 6; i++)
        {
            var wc = P(0.03f + i * 0.036f + 0.018f);
            Seg(cv, wc - dir * (len * 0.012f), wc + dir * (len * 0.012f), hw * 0.55f, 0.4f, WrapHi);
        }
        Seg(cv, P(0f), P(0.022f), hw * 1.05f, hw * 1.05f, GoldDark); // cap at the end of the grip
    }

    // half-width of the blade at t: narrowing to 78% between t 0.27 and 0.94, then to a point over the last 6%
    // (a blade cut short by bladeTo keeps its width at the stub).
    private static float BladeHw(float t, float hw, float bladeTo)
    {
        // Example: t 0.605 sits halfway through 0.27..0.94, so the factor is 0.89. The point taper
        // applies only to a full-length blade; t 0.97 halves the width. The 0.3 floor keeps the
        // stroke visible.
        float w = hw * Mathf.Lerp(1f, 0.78f, Mathf.InverseLerp(0.27f, 0.94f, t));
        if (bladeTo >= 0.999f && t > 0.94f) w *= Mathf.Clamp01((1f - t) / 0.06f);
        return Mathf.Max(0.3f, w);
    }

    private static Vector2 V(float x, float y) => new(x, y);
    /// <summary>
    /// Returns c with its alpha replaced.
    /// </summary>
    private static Color A(Color c, float a) => new(c.r, c.g, c.b, a);
    private static readonly Color Ink = new(0.07f, 0.06f, 0.10f, 1f);
    private static readonly Color Steel = new(0.80f, 0.84f, 0.90f, 1f);
    private static readonly Color SteelDark = new(0.55f, 0.60f, 0.68f, 1f);
    private static readonly Color Wrap = new(0.16f, 0.17f, 0.28f, 1f);
    private static readonly Color WrapHi = new(0.42f, 0.44f, 0.62f, 1f);
    private static readonly Color Gold = new(0.92f, 0.7f, 0.25f, 1f);
    private static readonly Color GoldDark = new(0.6f, 0.4f, 0.12f, 1f);

    /// <summary>
    /// Styles 0 to 6 pick compositions, and any other value falls to default. Sizes scale by s, but
    /// outline extras, padding and Sparkle hairlines are fixed pixels, so small icons get
    /// relatively heavier lines. An n of 0 returns an empty array.
    /// </summary>
    public static Color[] Paint(int style, int n)
    {
        var cv = new Canvas(n);
        float s = n / 128f; // art compositions are authored on a 128 grid
        var blue = new Color(0.86f, 0.9f, 1f);       // pale blue light
        var ice = new Color(0.30f, 0.62f, 1f);       // saturated blue
        var ghost = new Color(0.72f, 0.42f, 1f);     // violet
        var omen = new Color(1f, 0.76f, 0.22f);      // gold

        switch (style)
        {
            case 0: // raised katana with a glow, short cut marks, an eye and a sparkle
                Glow(cv, V(78, 74) * s, 30 * s, A(blue, 0.25f));
                Katana(cv, V(14, 18) * s, V(1f, 0.86f), 136 * s);
                for (int i = 0; i < 5; i++)
                    Seg(cv, V(26 + i * 9, 92 - i * 1.5f) * s, V(31 + i * 9, 91.2f - i * 1.5f) * s, 1.4f * s, 1.4f * s, A(blue, 0.85f));
                Ellipse(cv, V(20, 95) * s, V(1f, -0.15f), 11 * s, 6 * s, Ink);
                Ellipse(cv, V(20, 95) * s, V(1f, -0.15f), 9f * s, 4.2f * s, Color.white);
                Disc(cv, V(21, 95) * s, 3.2f * s, new Color(0.2f, 0.35f, 0.7f));
                Sparkle(cv, V(92, 84) * s, 13 * s, blue);
                break;

            case 1: // fading arc with an arrowhead at its end, katana across it
                Arc(cv, V(52, 42) * s, 30 * s, 4.2f * s, 0.3f, 5.2f, A(blue, 0.95f), fade: true);
                // The arrowhead sits at the arc's end angle. Its apex points along the tangent
                // (-sin, cos), the direction of increasing angle, and its base spans ±8 units
                // radially.
                var frontIce = V(52, 42) * s + new Vector2(Mathf.Cos(5.2f), Mathf.Sin(5.2f)) * (30 * s);
                var insideIce = new Vector2(-Mathf.Sin(5.2f), Mathf.Cos(5.2f));
                var outsideIce = new Vector2(Mathf.Cos(5.2f), Mathf.Sin(5.2f));
                Tri(cv, frontIce + insideIce * (11 * s), frontIce + outsideIce * (8 * s), frontIce - outsideIce * (8 * s), blue);
                Katana(cv, V(34, 20) * s, V(0.55f, 1f), 118 * s);
                break;

            case 2: // slash arc, katana with reversed curve and blood drops
                Arc(cv, V(40, 60) * s, 52 * s, 3f * s, -0.6f, 1.1f, A(ice, 0.7f), add: true, fade: true);
                // A negative sori bends the blade toward -nrm.
                Katana(cv, V(14, 104) * s, V(1f, -0.62f), 126 * s, -0.035f);
                var blood = new Color(0.72f, 0.05f, 0.08f);
                // Each row holds x and y on the 128 grid, then the drop radius.
                float[,] drops = { { 104, 34, 5 }, { 116, 52, 3.6f }, { 96, 18, 3.2f }, { 120, 30, 2.6f }, { 110, 66, 2.4f } };
                for (int d = 0; d < drops.GetLength(0); d++)
                {
                    var c = V(drops[d, 0], drops[d, 1]) * s;
                    Seg(cv, c - V(7, -2) * s, c, 0.6f * s, drops[d, 2] * s * 0.8f, A(blood, 0.7f)); // bleed streak
                    // The ink disc, 1.2 px larger, outlines the red drop, which gets a small pale
                    // highlight offset up-left.
                    Disc(cv, c, drops[d, 2] * s + 1.2f, Ink);
                    Disc(cv, c, drops[d, 2] * s, blood);
                    Disc(cv, c + V(-0.8f, 0.8f) * s, drops[d, 2] * s * 0.35f, new Color(1f, 0.55f, 0.55f));
                }
                break;

            case 3: // level katana with an outlined shard over it, sparkles and speed lines
                Katana(cv, V(8, 50) * s, V(1f, 0.12f), 124 * s);
                var origin = V(62, 57) * s;
                // The ink triangle forms an outline behind two lighter facets that share the edge
                // from (3,-16) to (8,11.5).
                Tri(cv, origin + V(-6, 16) * s, origin + V(10, 14) * s, origin + V(4, -20) * s, Ink);
                Tri(cv, origin + V(-4, 13) * s, origin + V(8, 11.5f) * s, origin + V(3, -16) * s, new Color(0.93f, 0.88f, 0.76f));
                Tri(cv, origin + V(3, -16) * s, origin + V(8, 11.5f) * s, origin + V(12, -26) * s, new Color(0.80f, 0.74f, 0.62f));
                Seg(cv, origin + V(-4, 13) * s, origin + V(8, 11.5f) * s, 1.2f * s, 1.2f * s, new Color(0.65f, 0.58f, 0.48f));
                Sparkle(cv, V(94, 68) * s, 11 * s, ice);
                Sparkle(cv, V(112, 58) * s, 6 * s, Color.white);
                for (int f = 0; f < 3; f++)
                    Seg(cv, V(30 + f * 8, 40) * s, V(36 + f * 8, 40.8f) * s, 1.2f * s, 1.2f * s, A(ice, 0.8f));
                break;

            case 4: // a luminous figure-eight trail brightening toward its end
                var center = V(64, 70) * s;
                Glow(cv, center, 34 * s, A(ghost, 0.28f));
                var prev = Vector2.zero;
                // 73 samples make 72 segments of a lemniscate of Bernoulli stretched to 50 by 30.
                // Width and alpha grow with w = i/72, so the trail brightens toward its end.
                for (int i = 0; i <= 72; i++)
                {
                    float u = Mathf.PI * 2f * i / 72f + 0.9f;
                    float den = 1f + Mathf.Sin(u) * Mathf.Sin(u);
                    var pt = center + new Vector2(50 * Mathf.Cos(u) / den, 30 * Mathf.Sin(u) * Mathf.Cos(u) / den) * s;
                    if (i > 0)
                    {
                        float w = i / 72f;
                        Seg(cv, prev, pt, (1.2f + 5.5f * w) * s, (1.2f + 5.5f * w) * s, A(ghost, 0.18f + 0.55f * w), add: true);
                        Seg(cv, prev, pt, (0.4f + 1.6f * w) * s, (0.4f + 1.6f * w) * s, A(Color.white, 0.25f + 0.7f * w));
                    }
                    prev = pt;
                }
                // u at i = 72 is the start angle plus 2π, so the last point equals the first and
                // the sparkle marks where the trail both starts and ends.
                Sparkle(cv, prev, 11 * s, ghost);
                Katana(cv, V(102, 10) * s, V(-0.62f, 1f), 112 * s);
                Sparkle(cv, V(36, 101) * s, 6 * s, Color.white);
                break;

            case 5: // sheathed katana with a fan of rays around the scabbard mouth
                var axis = V(1f, 0.45f).normalized;
                var hilt = V(46, 52) * s;
                var tip = hilt + axis * (78 * s);
                // The scabbard is an ink capsule, a dark red fill and a highlight strip offset
                // along the perpendicular, then a gold mouth and end cap on top.
                Seg(cv, hilt, tip, 8.2f * s, 7f * s, Ink);           // scabbard outline
                Seg(cv, hilt, tip, 6.2f * s, 5f * s, new Color(0.45f, 0.08f, 0.1f));
                Seg(cv, hilt + new Vector2(-axis.y, axis.x) * (2.6f * s), tip + new Vector2(-axis.y, axis.x) * (2.2f * s), 1.3f * s, 1f * s, new Color(0.85f, 0.35f, 0.35f));
                Seg(cv, hilt, hilt + axis * (4 * s), 7.2f * s, 7.2f * s, Gold); // scabbard mouth
                Seg(cv, tip - axis * (3 * s), tip, 6.2f * s, 5.2f * s, Gold);  // scabbard end cap
                // Starting 42 units behind the mouth with len 120 puts the guard 12 units before
                // the mouth, and bladeTo 0.4 ends the untapered stub 6 units past it, drawn over
                // the scabbard.
                Katana(cv, hilt - axis * (42 * s), axis, 120 * s, 0.03f, 0.4f); // grip and only the start of the blade
                var halo = hilt + axis * (2 * s);
                for (int i = 0; i < 5; i++)
                {
                    // Five rays fan from 1.2 to 2.88 rad around the mouth, running from radius 13
                    // to 21 and tapering outward.
                    float angle = 1.2f + i * 0.42f;
                    var dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    Seg(cv, halo + dir * (13 * s), halo + dir * (21 * s), 1.6f * s, 0.6f * s, A(ghost, 0.95f));
                }
                Sparkle(cv, halo + V(-2, 14) * s, 6 * s, Color.white);
                break;

            case 6: // bright thrust streak across a gold glow, short katana behind it
                Glow(cv, V(64, 66) * s, 40 * s, A(omen, 0.35f));
                // The additive streak widens from 0.8 to 7, and the white core drawn next keeps
                // the middle hot.
                Seg(cv, V(6, 40) * s, V(122, 84) * s, 0.8f * s, 7f * s, A(omen, 0.9f), add: true); // thrust streak
                Seg(cv, V(10, 42) * s, V(120, 83.5f) * s, 0.4f * s, 2.6f * s, Color.white);
                Katana(cv, V(64, 18) * s, V(0.86f, 0.5f), 74 * s, 0.04f);
                Sparkle(cv, V(104, 77) * s, 16 * s, omen);
                Sparkle(cv, V(30, 50) * s, 7 * s, Color.white);
                break;

            default: // wide fading gold arc with an arrowhead, katana and sparkles
                var holder = V(64, 76) * s;
                // The arc spans 4.8 rad and fades in toward 3.9, where the arrowhead below is
                // placed the same way as in case 1.
                Arc(cv, holder, 40 * s, 3.6f * s, -0.9f, 3.9f, A(omen, 0.95f), fade: true);
                var frontPt = holder + new Vector2(Mathf.Cos(3.9f), Mathf.Sin(3.9f)) * (40 * s);
                var inside = new Vector2(-Mathf.Sin(3.9f), Mathf.Cos(3.9f));
                var outside = new Vector2(Mathf.Cos(3.9f), Mathf.Sin(3.9f));
                Tri(cv, frontPt + inside * (10 * s), frontPt + outside * (7 * s), frontPt - outside * (7 * s), omen);
                Katana(cv, V(54, 10) * s, V(0.28f, 1f), 108 * s);
                Sparkle(cv, V(104, 112) * s, 11 * s, omen);
                Sparkle(cv, V(22, 104) * s, 8 * s, omen);
                Sparkle(cv, V(98, 34) * s, 6 * s, Color.white);
                break;
        }

        // The per-channel buffers are converted only after every layer is drawn.
        return cv.ToColors();
    }
}
