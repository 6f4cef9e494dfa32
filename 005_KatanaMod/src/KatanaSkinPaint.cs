using UnityEngine;

namespace KatanaMod
{
    /// <summary>
    /// Paints a look's recipes into the three part textures (albedo, gloss, trim mask), on the
    /// same texture layouts KatanaVisual's own painters use, so the painted skin fits the model's
    /// UVs. Plain managed arrays only: it runs on the worker pool (KatanaSkinWorker).
    /// </summary>
    internal static class KatanaSkinPaint
    {
        internal sealed class Result
        {
            public int w, h;
            public TextureWrapMode wu, wv;
            public Color32[] albedo, spec;
            /// <summary>White where trim upgrades may recolour (metal trim, inlays).</summary>
            public Color32[] trim;
        }

        public static Result Paint(KatanaSkinLook look, int variant, KatanaVisual.Part part)
        {
            var r = new Result();
            // The blade clamps across and repeats along its length. The handle repeats both ways
            // for the wrap; the fittings clamp.
            switch (part)
            {
                case KatanaVisual.Part.Blade:
                    r.w = 128; r.h = 512;
                    r.wu = TextureWrapMode.Clamp;
                    r.wv = TextureWrapMode.Repeat;
                    break;
                case KatanaVisual.Part.Handle:
                    r.w = 256; r.h = 128;
                    r.wu = TextureWrapMode.Repeat;
                    r.wv = TextureWrapMode.Repeat;
                    break;
                default:
                    r.w = 256; r.h = 256;
                    r.wu = TextureWrapMode.Clamp;
                    r.wv = TextureWrapMode.Clamp;
                    break;
            }
            // All three arrays are row-major, indexed y * w + x as Put writes them.
            r.albedo = new Color32[r.w * r.h];
            r.spec = new Color32[r.w * r.h];
            r.trim = new Color32[r.w * r.h];
            if (part == KatanaVisual.Part.Blade) PaintBlade(look, variant, r);
            else if (part == KatanaVisual.Part.Handle) PaintHandle(look, variant, r);
            else PaintFittings(look, variant, r);
            return r;
        }

        /// <summary>The form KatanaVisual.GetIconParts takes as its painter.</summary>
        public static bool Paint(KatanaSkinLook look, int variant, KatanaVisual.Part part,
            out int w, out int h, out TextureWrapMode wu, out TextureWrapMode wv,
            out Color32[] albedo, out Color32[] spec, out Color baseColor)
        {
            var r = Paint(look, variant, part);
            w = r.w; h = r.h; wu = r.wu; wv = r.wv;
            albedo = r.albedo; spec = r.spec;
            baseColor = look.BaseColor(part);
            return albedo != null;
        }

        /// <summary>
        /// An accent colour as the variant shows it: turned by the variant's hue when the look lets
        /// its variants shift the accents, unchanged otherwise.
        /// </summary>
        internal static Color Accent(KatanaSkinLook look, int variant, Color c)
        {
            if (!look.hueShiftsAccents) return c;
            float shift = look.Variant(variant).hue;
            // Written as a negation, so a NaN hue returns the colour unchanged, as a near-zero one
            // does.
            if (!(Mathf.Abs(shift) > 0.0001f)) return c;
            Color.RGBToHSV(c, out float hue, out float sat, out float val);
            // Repeat wraps the hue, so 0.9 + 0.3 gives 0.2.
            Color r = Color.HSVToRGB(Mathf.Repeat(hue + shift, 1f), sat, val);
            // HSVToRGB returns alpha 1, so the input's alpha is put back.
            r.a = c.a;
            return r;
        }

        // ---------------- shared ----------------

        private static Color Or(Color c, Color fallback) => c.a > 0f ? c : fallback;

        private static void Put(Result r, int i, Color c, float gloss, float trim)
        {
            // Colours can arrive with any alpha (Accent keeps its input's), so the albedo is
            // written opaque.
            c.a = 1f;
            r.albedo[i] = c;
            r.spec[i] = KatanaVisual.Gray(gloss);
            r.trim[i] = KatanaVisual.Gray(trim);
        }

        /// <summary>Smooth value noise in -1..1 on integer lattice cells.</summary>
        private static float Noise(float x, float y, int seed)
        {
            // FloorToInt, not a cast, so negative coordinates (the left and lower half of the
            // tsuba) fall in the right cell.
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float tx = x - x0, ty = y - y0;
            // The smoothstep fade 3t² - 2t³ has zero slope at the lattice lines, so neighbouring
            // cells join without creases.
            tx = tx * tx * (3f - 2f * tx);
            ty = ty * ty * (3f - 2f * ty);
            // Each seed shifts the lattice by 131 cells in x, giving each seed its own noise
            // field.
            float a = KatanaVisual.Hash(x0 + seed * 131, y0), b = KatanaVisual.Hash(x0 + 1 + seed * 131, y0);
            float c = KatanaVisual.Hash(x0 + seed * 131, y0 + 1), d = KatanaVisual.Hash(x0 + 1 + seed * 131, y0 + 1);
            return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), ty) * 2f - 1f;
        }

        /// <summary>1 on a line of half width hw around distance 0, with a one-unit soft edge aa.</summary>
        private static float Line(float dist, float hw, float aa) => 1f - KatanaVisual.Step(hw, Mathf.Abs(dist), aa);

        // ---------------- blade ----------------

        /// <summary>The hamon's swing at blade coordinate v, about -1..1 (negative = toward the back).</summary>
        private static float HamonWave(HamonStyle style, float v, int seed)
        {
            // Per-seed phases in 0..2π, so blades with different seeds swing differently.
            float p1 = KatanaVisual.Hash(seed, 1) * 6.2831855f, p2 = KatanaVisual.Hash(seed, 2) * 6.2831855f;
            switch (style)
            {
                case HamonStyle.Notare:
                    // The amplitudes 0.8 + 0.2 keep Notare within -1..1.
                    return 0.8f * Mathf.Sin(6.2831855f * 3f * v + p1) + 0.2f * Mathf.Sin(6.2831855f * 7f * v + p2);
                case HamonStyle.Gunome:
                    // Round heads rising toward the back, one every 1/12 of the blade.
                    return 1f - 2f * Mathf.Abs(Mathf.Sin(Mathf.PI * 12f * v + p1));
                case HamonStyle.Midare:
                    return 0.5f * Mathf.Sin(6.2831855f * 5f * v + p1) + 0.3f * Mathf.Sin(6.2831855f * 11f * v + p2)
                        + 0.35f * Noise(v * 40f, 0.5f, seed);
                case HamonStyle.Choji:
                    {
                        // Clove buds: narrow necks opening into round heads, with a smaller bud between.
                        float bud = Mathf.Pow(Mathf.Abs(Mathf.Sin(Mathf.PI * 14f * v + p1)), 4f);
                        float small = Mathf.Pow(Mathf.Abs(Mathf.Sin(Mathf.PI * 28f * v + p2)), 6f) * 0.35f;
                        // This gives 1 at the necks and -1 at a bud's head: 14 buds along the
                        // blade, with 28 smaller ones that only reach 0.35.
                        return 1f - 2f * Mathf.Max(bud, small);
                    }
                default:
                    return 0f;
            }
        }

        /// <summary>Steel grain, -1..1, at blade coordinates (x across, y along, both in blade heights).</summary>
        private static float Hada(HadaStyle style, float x, float y, int seed)
        {
            switch (style)
            {
                case HadaStyle.Itame:
                    return Mathf.Sin(6.2831855f * (3f * Noise(x * 3f + 2f * Noise(x * 2f, y * 0.4f, seed + 1), y * 0.6f, seed)));
                case HadaStyle.Masame:
                    return Mathf.Sin(6.2831855f * (x * 9f + 0.5f * Noise(x * 2f, y * 0.3f, seed)));
                case HadaStyle.Mokume:
                    return Mathf.Sin(6.2831855f * 4f * Noise(x * 2.5f, y * 1.2f, seed));
                case HadaStyle.Damascus:
                    return Mathf.Sin(6.2831855f * (x * 2.5f + 0.8f * Mathf.Sin(y * 0.9f + x * 2f) + 0.6f * Noise(x * 2f, y * 0.8f, seed)));
                default:
                    return 0f;
            }
        }

        private static void PaintBlade(KatanaSkinLook look, int variant, Result r)
        {
            var b = look.blade;
            int w = r.w, h = r.h;
            // One texel in u and in v. These are the soft-edge widths, so lines stay about a pixel
            // wide.
            float du = 1f / w, dv = 1f / h;
            Color steel = b.steel;
            // An unset colour (alpha 0) falls back to one derived from steel or from another blade
            // colour.
            Color shinogi = Or(b.shinogi, KatanaVisual.Scale(steel, 0.8f));
            Color mune = Or(b.mune, KatanaVisual.Toward(steel, Color.white, 0.12f));
            Color yakiba = Or(b.yakiba, KatanaVisual.Toward(steel, Color.white, 0.5f));
            Color nioi = Accent(look, variant, Or(b.nioi, Color.white));
            Color polish = Or(b.polish, KatanaVisual.Toward(yakiba, Color.white, 0.3f));
            Color line = KatanaVisual.ShadowTarget(steel, 0.42f);
            Color hadaDark = Or(b.hadaDark, KatanaVisual.Scale(steel, 0.7f));
            Color hadaLight = Or(b.hadaLight, KatanaVisual.Toward(steel, Color.white, 0.3f));
            Color inlay = Accent(look, variant, Or(b.horiInlay, Color.white));
            Color accent = Accent(look, variant, Or(b.accent, nioi));
            Color accent2 = Accent(look, variant, Or(b.accent2, accent));
            // The blade is about 22 section heights long, so grain and pictures use x = u and
            // y = 22 v to stay round.
            const float Aspect = 22f;

            for (int y = 0; y < h; y++)
            {
                // Texel centres: with h = 512 the first row samples v = 0.5/512, never exactly 0
                // or 1.
                float v = (y + 0.5f) / h;
                // Kept clear of the shinogi line and of the very edge.
                float hamon = Mathf.Clamp(b.hamonBase + b.hamonAmp * HamonWave(b.hamon, v, b.seed), 0.36f, 0.94f);
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w;
                    float gx = u, gy = v * Aspect;

                    // The flat between the ridge and the hamon, with its grain.
                    float raw = Hada(b.hada, gx, gy, b.seed), grain = raw * b.hadaStrength;
                    // Damascus blends the two grain colours by raw, with hadaStrength clamped to
                    // 0..1 as the weight. The other grains only brighten or darken steel; strength
                    // 0.1 gives ±10%.
                    Color ji = b.hada == HadaStyle.Damascus
                        ? Color.Lerp(steel, Color.Lerp(hadaDark, hadaLight, 0.5f + 0.5f * raw), Mathf.Clamp01(b.hadaStrength))
                        : KatanaVisual.Scale(steel, 1f + grain);
                    float face = KatanaVisual.Step(KatanaVisual.RidgeU, u, du);
                    Color c = Color.Lerp(KatanaVisual.Scale(shinogi, 1f + grain * 0.5f), ji, face);
                    float gloss = Mathf.Lerp(0.4f, 0.55f, face);
                    float trim = 0f;

                    // The shinogi line.
                    float ridge = Line(u - KatanaVisual.RidgeU, 1.3f * du, du);
                    c = Color.Lerp(c, line, ridge);
                    gloss = Mathf.Lerp(gloss, 0.2f, ridge);

                    // Pictures over the flat.
                    if (b.special == BladeSpecial.Aurora)
                    {
                        float band = 0.5f + 0.5f * Mathf.Sin(6.2831855f * (v * 2.5f + 0.3f * Mathf.Sin(u * 9f + v * 6f)));
                        float ribbon = Mathf.Pow(0.5f + 0.5f * Mathf.Sin(6.2831855f * (v * 1.3f) + u * 5f), 2f);
                        // Masked by the hardened area, so the aurora stays on the flat side of the
                        // hamon.
                        c = Color.Lerp(c, Color.Lerp(accent, accent2, band), 0.4f * ribbon * (1f - KatanaVisual.Step(hamon, u, du)));
                    }
                    else if (b.special == BladeSpecial.Starfield)
                    {
                        float s = KatanaVisual.Hash(x + b.seed * 977, y);
                        // Only texels whose hash exceeds 0.992 become stars. Those with tint under
                        // 0.5 are white; the rest run from halfway between accent and accent2 up
                        // to accent2.
                        if (s > 0.992f)
                        {
                            float tint = KatanaVisual.Hash(x, y + b.seed);
                            c = tint < 0.5f ? Color.white : Color.Lerp(accent, accent2, tint);
                            gloss = 0.9f;
                        }
                    }

                    float hori = Hori(b.hori, u, v, hamon, b.seed, du);
                    if (hori > 0f)
                    {
                        if (b.hori == Horimono.Bohi)
                        {
                            // A groove: shaded, with a dark line along both sides.
                            c = Color.Lerp(c, KatanaVisual.Scale(shinogi, 0.62f), hori);
                            gloss = Mathf.Lerp(gloss, 0.3f, hori);
                        }
                        else
                        {
                            c = Color.Lerp(c, inlay, hori);
                            gloss = Mathf.Lerp(gloss, 0.8f, hori);
                            // Only inlaid carvings mark trim; the bohi groove does not.
                            trim = Mathf.Max(trim, hori);
                        }
                    }

                    // The hardened edge past the hamon, its bright boundary and the edge polish.
                    float hard = KatanaVisual.Step(hamon, u, du);
                    Color edge = Color.Lerp(yakiba, polish, KatanaVisual.Step(0.955f, u, du));
                    // From here on, the hardened edge, then the back, then the yokote are laid
                    // over the carvings and pictures. Later lerps win, so reordering these steps
                    // changes which feature shows on top.
                    c = Color.Lerp(c, edge, hard);
                    gloss = Mathf.Lerp(gloss, 0.85f, hard);
                    float glowW = b.special == BladeSpecial.NeonHamon ? 0.022f : 0.012f;
                    // A Gaussian glow on the hamon drops to e^-1 (about 0.37) at a distance of
                    // glowW. NeonHamon's 0.022 therefore spreads almost twice as wide as the plain
                    // 0.012.
                    float band2 = Mathf.Exp(-((u - hamon) * (u - hamon)) / (glowW * glowW));
                    c = Color.Lerp(c, b.special == BladeSpecial.NeonHamon ? accent : nioi, band2 * 0.85f);

                    // Nie: bright crystals strewn along the hamon.
                    if (b.nie > 0f && Mathf.Abs(u - hamon) < 0.05f
                        && KatanaVisual.Hash(x * 3 + b.seed, y * 5) > 1f - 0.12f * b.nie)
                    {
                        // Nie sits within 0.05 of the hamon. With nie = 1 a texel needs a hash
                        // above 0.88, so a larger nie strews more crystals.
                        c = Color.Lerp(c, nioi, 0.8f);
                        gloss = 1f;
                    }
                    // Ashi: short streaks from the hamon toward the edge, one lane every 1/48 of the blade.
                    if (b.ashi > 0f && u > hamon && u < hamon + 0.09f)
                    {
                        // Each lane k spans 1/48 of the blade. A streak sits at the lane's middle,
                        // appears only if the lane's hash is under ashi, and fades linearly to
                        // nothing 0.09 past the hamon.
                        float lane = v * 48f;
                        int k = Mathf.FloorToInt(lane);
                        if (KatanaVisual.Hash(k, b.seed + 3) < b.ashi)
                            c = Color.Lerp(c, nioi, 0.6f * Line((lane - k - 0.5f) / 48f, 0.6f * dv, dv) * (1f - (u - hamon) / 0.09f));
                    }

                    // The back.
                    float spine = 1f - KatanaVisual.Step(KatanaVisual.MuneU, u, du);
                    c = Color.Lerp(c, mune, spine);
                    gloss = Mathf.Lerp(gloss, 0.7f, spine);

                    // The yokote where the kissaki begins, as on the plain blade.
                    float yokote = Line(v - 0.9313726f, 1.1f * dv, dv) * KatanaVisual.Step(KatanaVisual.RidgeU, u, du);
                    c = Color.Lerp(c, line, yokote);
                    gloss = Mathf.Lerp(gloss, 0.2f, yokote);

                    Put(r, y * w + x, c, gloss, trim);
                }
            }
        }

        /// <summary>Coverage 0..1 of the carving at a blade texel; the carvings stay on the flat, clear of the hamon.</summary>
        private static float Hori(Horimono hori, float u, float v, float hamon, int seed, float du)
        {
            // Carvings stop short of the kissaki and start past the habaki.
            if (hori == Horimono.None || v < 0.03f || v > 0.8f) return 0f;
            // Ramps in over v 0.03..0.05 and out over 0.78..0.8, so carvings have no hard ends.
            float fade = Mathf.Clamp01((v - 0.03f) / 0.02f) * Mathf.Clamp01((0.8f - v) / 0.02f);
            switch (hori)
            {
                case Horimono.Bohi:
                    // A groove in the shinogi-ji, rounded toward the tip.
                    return (1f - KatanaVisual.Step(0.055f * Mathf.Clamp01((0.74f - v) / 0.04f), Mathf.Abs(u - 0.165f), du)) * fade;
                case Horimono.Waves:
                    {
                        float crest = 0.19f + 0.045f * Mathf.Sin(6.2831855f * 9f * v) + 0.012f * Mathf.Sin(6.2831855f * 27f * v);
                        return Mathf.Max(Line(u - crest, 0.7f * du, du), Line(u - crest - 0.07f, 0.6f * du, du)) * fade;
                    }
                case Horimono.Circuit:
                    {
                        // Lanes across the flat that jog between cells, with a pad where a trace ends.
                        float lanes = 3f;
                        // Maps the band from u 0.1 toward the hamon onto lanes 0..3. The 0.2 floor
                        // keeps the span from collapsing on a low hamon.
                        float lu = (u - 0.1f) / (Mathf.Max(0.2f, hamon - 0.16f)) * lanes;
                        if (lu < 0f || lu > lanes) return 0f;
                        int lane = Mathf.FloorToInt(lu);
                        float cell = v * 40f;
                        int ci = Mathf.FloorToInt(cell);
                        bool on = KatanaVisual.Hash(ci + seed * 7, lane) > 0.35f;
                        float across = (lu - lane - 0.5f) / lanes * (hamon - 0.16f);
                        float trace = on ? Line(across, 0.6f * du, du) : 0f;
                        // A pad marks an off cell that follows an on cell, where a trace ends.
                        float pad = !on && KatanaVisual.Hash(ci - 1 + seed * 7, lane) > 0.35f
                            ? Line(Mathf.Sqrt(across * across + ((cell - ci) / 40f * 0.06f) * ((cell - ci) / 40f * 0.06f)), 2.2f * du, du) : 0f;
                        return Mathf.Max(trace, pad) * fade;
                    }
                case Horimono.Constellation:
                    {
                        // One star per cell of the flat, linked to the next star along the blade.
                        const float cu = 0.08f, cv = 0.04f;
                        int iu = Mathf.FloorToInt(u / cu), iv = Mathf.FloorToInt(v / cv);
                        if (u > hamon - 0.05f) return 0f;
                        float best = 0f;
                        for (int dy = -1; dy <= 1; dy++)
                        {
                            // Rows iv-1..iv+1 are searched so that a link from the row below still
                            // shows. Star depends only on its cell and seed, so neighbouring rows
                            // agree on the stars they share.
                            Vector2 s0 = Star(iu, iv + dy, cu, cv, seed), s1 = Star(iu, iv + dy + 1, cu, cv, seed);
                            // 22 matches Aspect in PaintBlade, so star distances are measured in
                            // blade heights like the grain.
                            Vector2 p = new Vector2(u, v * 22f);
                            Vector2 a = new Vector2(s0.x, s0.y * 22f), bb = new Vector2(s1.x, s1.y * 22f);
                            float dot = (p - a).magnitude;
                            best = Mathf.Max(best, 1f - KatanaVisual.Step(2.2f * du, dot, du));
                            Vector2 ab = bb - a;
                            // The floor avoids dividing by zero when both stars coincide.
                            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-8f));
                            best = Mathf.Max(best, 0.55f * Line((p - (a + ab * t)).magnitude, 0.35f * du, du));
                        }
                        return best * fade;
                    }
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Each star sits at 0.2..0.8 of its cell in both directions, fixed by the cell and the
        /// seed.
        /// </summary>
        private static Vector2 Star(int iu, int iv, float cu, float cv, int seed)
            => new Vector2((iu + 0.2f + 0.6f * KatanaVisual.Hash(iv + seed, iu + 11)) * cu,
                           (iv + 0.2f + 0.6f * KatanaVisual.Hash(iu + seed, iv + 29)) * cv);

        // ---------------- handle ----------------

        /// <summary>The cord wrap over ray skin, on the same diagonal layout as KatanaVisual's handle.</summary>
        private static void PaintHandle(KatanaSkinLook look, int variant, Result r)
        {
            var hr = look.handle;
            int w = r.w, h = r.h;
            Color ito = hr.ito;
            // Metal accents keep their colour; only cord accents follow the variant's hue.
            Color accent = hr.accentIsMetal ? hr.itoAccent : Accent(look, variant, hr.itoAccent);
            Color itoLight = KatanaVisual.Toward(ito, Color.white, 0.24f);
            Color itoShade = KatanaVisual.ShadowTarget(ito, 0.7f);
            Color gap = Color.Lerp(KatanaVisual.ShadowTarget(ito, 0.35f), new Color(0.04f, 0.035f, 0.05f), 0.6f);
            Color same = hr.same, sameShade = KatanaVisual.ShadowTarget(hr.same, 0.8f), nodule = Or(hr.sameNodule, hr.same);
            float accentGloss = hr.accentIsMetal ? 0.8f : 0.3f;

            for (int y = 0; y < h; y++)
            {
                float v = (y + 0.5f) / h;
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w;
                    // Doubling u makes one unit of su span 128 pixels, the same as one unit of v
                    // on the 256x128 texture, so the diagonals d1 and d2 run at 45 degrees.
                    float su = 2f * u, sv = v;
                    float d1 = su + sv, d2 = su - sv;
                    // Distance to the nearest whole diagonal, 0..0.5. Below 0.3 on both diagonals
                    // is the ray-skin diamond; 0.3..0.5 on either is cord.
                    float f1 = Mathf.Abs(d1 - Mathf.Round(d1)), f2 = Mathf.Abs(d2 - Mathf.Round(d2));
                    Color c;
                    float gloss, trim = 0f;

                    if (f1 < 0.3f && f2 < 0.3f)
                    {
                        // Ray skin in the diamond, with nodules on an 8-pixel grid.
                        c = same;
                        gloss = hr.sameGloss;
                        int cellX = x / 8, cellY = y / 8;
                        float dotSeed = KatanaVisual.Hash(cellX, cellY + 101);
                        if (dotSeed > 0.3f)
                        {
                            float dx = x % 8 + 0.5f - (2.5f + 3f * KatanaVisual.Hash(cellX + 17, cellY));
                            float dy = y % 8 + 0.5f - (2.5f + 3f * KatanaVisual.Hash(cellX, cellY + 53));
                            // Weighting dx by 2.6 squeezes each nodule across, so the nodules come
                            // out taller than wide.
                            float dist = Mathf.Sqrt(dx * dx * 2.6f + dy * dy);
                            float dot = 1f - KatanaVisual.Step(1.2f + dotSeed * 0.9f, dist, 1f);
                            c = Color.Lerp(c, nodule, dot);
                            // Sparkling skin: a few nodules catch the light fully.
                            if (hr.sameSparkle && dotSeed > 0.82f) gloss = Mathf.Lerp(gloss, 1f, dot);
                        }
                        float rim = Mathf.Max(f1, f2);
                        // Shade, then the gap, at the diamond's rim, just inside the 0.3 boundary
                        // where the cord begins.
                        c = Color.Lerp(c, sameShade, KatanaVisual.Step(0.23f, rim, 0.008f));
                        c = Color.Lerp(c, gap, KatanaVisual.Step(0.289f, rim, 0.008f));
                    }
                    else
                    {
                        bool onFirst = f1 >= 0.3f, onSecond = f2 >= 0.3f;
                        bool crossing = onFirst & onSecond;
                        // The parity of the two diagonal cell indices picks which strand is on top
                        // at a crossing, alternating like a weave. Moving u by 1 adds 4 to the sum
                        // and moving v by 1 adds 0, so the weave lines up across both repeat
                        // seams.
                        int top = ((Mathf.FloorToInt(d1) + Mathf.FloorToInt(d2)) & 1) == 0 ? 1 : 2;
                        int strand = crossing ? top : onFirst ? 1 : 2;
                        float across = strand == 1 ? f1 : f2;
                        float other = strand == 1 ? f2 : f1;
                        // t runs 0 at the cord's edge to 1 at its middle.
                        float t = (across - 0.3f) / 0.2f;
                        Color cord = hr.pattern == ItoPattern.TwoTone && strand == 2 ? accent : ito;
                        float stripe = 0f;
                        if (hr.pattern == ItoPattern.EdgeStripe) stripe = 1f - KatanaVisual.Step(0.22f, t, 0.06f);
                        else if (hr.pattern == ItoPattern.CenterStripe) stripe = 1f - KatanaVisual.Step(0.2f, 1f - t, 0.06f);
                        else if (hr.pattern == ItoPattern.TwoTone && strand == 2) stripe = 1f;
                        float light = KatanaVisual.Step(0.58f, t, 0.06f);
                        c = Color.Lerp(cord, cord == ito ? itoLight : KatanaVisual.Toward(cord, Color.white, 0.24f), light);
                        if (hr.pattern == ItoPattern.Plain) c = Color.Lerp(c, accent, 0.25f * light);
                        gloss = Mathf.Lerp(0.12f, 0.25f, light);
                        if (stripe > 0f && hr.pattern != ItoPattern.TwoTone)
                            c = Color.Lerp(c, accent, stripe);
                        gloss = Mathf.Lerp(gloss, accentGloss, stripe);
                        if (hr.accentIsMetal) trim = stripe;
                        // A strand passing under the other gets shading, then a gap where the top
                        // cord covers it.
                        if (!crossing && strand != top)
                        {
                            c = Color.Lerp(c, itoShade, KatanaVisual.Step(0.22f, other, 0.008f));
                            c = Color.Lerp(c, gap, KatanaVisual.Step(0.2868f, other, 0.008f));
                        }
                        // This dark gap sits at the cord's outer edge, where across is just above
                        // 0.3.
                        c = Color.Lerp(c, gap, 1f - KatanaVisual.Step(0.3132f, across, 0.008f));
                    }
                    Put(r, y * w + x, c, gloss, trim);
                }
            }
        }

        // ---------------- fittings ----------------

        /// <summary>Shade multiplier (about 0.7..1.2) of a finish at a point given in millimetres.</summary>
        private static float Finish(MetalFinish f, float x, float y, out float gloss)
        {
            switch (f)
            {
                case MetalFinish.Hammered:
                    {
                        // Dents on a jittered 3 mm grid, lit from one side.
                        float cx = Mathf.Floor(x / 3f), cy = Mathf.Floor(y / 3f);
                        // Dent centres jitter by up to 0.15 of a cell. Each dent has a 1.6 mm
                        // radius and is lit on one diagonal side, giving a shade of 0.76..1.08.
                        float jx = (cx + 0.5f + 0.3f * (KatanaVisual.Hash((int)cx, (int)cy) - 0.5f)) * 3f;
                        float jy = (cy + 0.5f + 0.3f * (KatanaVisual.Hash((int)cy + 7, (int)cx) - 0.5f)) * 3f;
                        float dx = (x - jx) / 1.6f, dy = (y - jy) / 1.6f;
                        gloss = 0.55f;
                        return 0.92f + 0.16f * Mathf.Clamp(dx * 0.7f + dy * 0.7f, -1f, 1f) * Mathf.Clamp01(1f - dx * dx - dy * dy);
                    }
                case MetalFinish.Nanako:
                    {
                        float fx = x / 0.9f - Mathf.Floor(x / 0.9f) - 0.5f, fy = y / 0.9f - Mathf.Floor(y / 0.9f) - 0.5f;
                        float d = Mathf.Sqrt(fx * fx + fy * fy);
                        gloss = 0.6f;
                        // A dark ring 0.32 cell units from each granule's centre, in 0.9 mm cells,
                        // giving a shade of 0.75..1.05.
                        return 1.05f - 0.3f * Mathf.Exp(-((d - 0.32f) * (d - 0.32f)) / 0.006f);
                    }
                case MetalFinish.Sand:
                    gloss = 0.25f;
                    // A new brightness every 1/6 mm, in 0.9..1.1.
                    return 0.9f + 0.2f * KatanaVisual.Hash(Mathf.FloorToInt(x * 6f), Mathf.FloorToInt(y * 6f));
                case MetalFinish.WaveLines:
                    {
                        float s = y / 2.2f + 0.35f * Mathf.Sin(x / 2.5f);
                        gloss = 0.65f;
                        return 1.05f - 0.28f * Line(s - Mathf.Round(s), 0.08f, 0.06f);
                    }
                case MetalFinish.Vine:
                    {
                        float s = Mathf.Sin(x / 1.8f + 2f * Mathf.Sin(y / 3.1f)) + 0.5f * Mathf.Sin(y / 1.3f + x / 4f);
                        gloss = 0.6f;
                        return 1.05f - 0.3f * Line(s, 0.12f, 0.1f);
                    }
                default:
                    gloss = 0.8f;
                    return 1f;
            }
        }

        /// <summary>Coverage 0..1 of the tsuba motif at a plate point (metres from the centre).</summary>
        private static float Motif(TsubaMotif m, float x, float y, float aa)
        {
            // Metres to millimetres (0.031 m becomes 31 mm); aa is scaled the same way.
            float mx = x * 1000f, my = y * 1000f, mm = aa * 1000f;
            switch (m)
            {
                case TsubaMotif.Sakura:
                    {
                        // Five-petal flowers between the openings.
                        float best = 0f;
                        for (int k = 0; k < 4; k++)
                        {
                            float th = k * Mathf.PI * 0.5f;
                            // Four flowers at quarter turns on an ellipse 31 by 36 mm.
                            float cx = Mathf.Cos(th) * 31f, cy = Mathf.Sin(th) * 36f;
                            float dx = mx - cx, dy = my - cy, d = Mathf.Sqrt(dx * dx + dy * dy);
                            float ph = Mathf.Atan2(dy, dx);
                            // |cos(2.5 φ)| peaks five times around the centre, giving five petals
                            // reaching from 3.6 to 6.5 mm out.
                            float edge = 6.5f * (0.55f + 0.45f * Mathf.Abs(Mathf.Cos(2.5f * ph)));
                            float petal = 1f - KatanaVisual.Step(edge, d, mm);
                            float heart = 1f - KatanaVisual.Step(1.4f, d, mm);
                            // The heart halves the coverage, so the flower's centre shows darker.
                            best = Mathf.Max(best, petal * (1f - 0.5f * heart));
                        }
                        return best;
                    }
                case TsubaMotif.Seigaiha:
                    {
                        // Overlapping wave scales, 8 mm wide, each row offset by half a scale.
                        const float S = 8f;
                        // Rows are half a scale (4 mm) tall, and odd rows shift by 4 mm. Below the
                        // centre, row is negative and row % 2 is then 0 or -1, which still tells
                        // odd from even.
                        float row = Mathf.Floor(my / (S * 0.5f));
                        float off = (row % 2f == 0f) ? 0f : S * 0.5f;
                        float cx = Mathf.Floor((mx + off) / S) * S + S * 0.5f - off;
                        float cy = row * S * 0.5f;
                        float d = Mathf.Sqrt((mx - cx) * (mx - cx) + (my - cy) * (my - cy));
                        // Rings every 1.4 mm around each scale's centre.
                        float ring = d / 1.4f;
                        return my >= cy ? 0.85f * Line(ring - Mathf.Round(ring), 0.12f, mm / 1.4f) : 0f;
                    }
                case TsubaMotif.Circuit:
                    {
                        // Traces on a 6 mm grid, each cell running across or along, with pads.
                        float cx = Mathf.Floor(mx / 6f), cy = Mathf.Floor(my / 6f);
                        float fx = mx - (cx + 0.5f) * 6f, fy = my - (cy + 0.5f) * 6f;
                        float hsh = KatanaVisual.Hash((int)cx + 40, (int)cy + 40);
                        // Hash below 0.3 leaves the cell empty, 0.3..0.65 runs a trace along x,
                        // and the rest run along y. Above 0.85 a pad is added.
                        if (hsh < 0.3f) return 0f;
                        float trace = hsh < 0.65f ? Line(fy, 0.45f, mm) : Line(fx, 0.45f, mm);
                        float pad = hsh > 0.85f ? 1f - KatanaVisual.Step(1.2f, Mathf.Sqrt(fx * fx + fy * fy), mm) : 0f;
                        return Mathf.Max(trace, pad);
                    }
                case TsubaMotif.Clouds:
                    {
                        // Curling cloud scrolls: spirals around a few centres.
                        float best = 0f;
                        for (int k = 0; k < 3; k++)
                        {
                            float th = 0.8f + k * 2.1f;
                            float cx = Mathf.Cos(th) * 28f, cy = Mathf.Sin(th) * 33f;
                            float dx = mx - cx, dy = my - cy, d = Mathf.Sqrt(dx * dx + dy * dy);
                            // Scrolls reach 11 mm from their centre and fade out from 10 mm.
                            if (d > 11f) continue;
                            // Turns of the spiral lie 3.4 mm apart, with the radius growing 1.7 mm
                            // per radian.
                            float s = (d - 1.7f * Mathf.Atan2(dy, dx)) / 3.4f;
                            best = Mathf.Max(best, Line(s - Mathf.Round(s), 0.12f, mm / 3.4f) * (1f - KatanaVisual.Step(10f, d, 1f)));
                        }
                        return best;
                    }
                case TsubaMotif.Stars:
                    {
                        float cx = Mathf.Floor(mx / 5f), cy = Mathf.Floor(my / 5f);
                        float hsh = KatanaVisual.Hash((int)cx + 90, (int)cy + 90);
                        // Only cells with a hash of 0.55 or more hold a star, sized from 0.6 mm up
                        // to 1.14 mm by how far the hash passes 0.55.
                        if (hsh < 0.55f) return 0f;
                        float sx = (cx + 0.3f + 0.4f * KatanaVisual.Hash((int)cy, (int)cx + 3)) * 5f;
                        float sy = (cy + 0.3f + 0.4f * KatanaVisual.Hash((int)cx, (int)cy + 5)) * 5f;
                        float dx = Mathf.Abs(mx - sx), dy = Mathf.Abs(my - sy);
                        float size = 0.6f + 1.2f * (hsh - 0.55f);
                        // A four-point star: a small disc with two thin arms.
                        float disc = 1f - KatanaVisual.Step(size * 0.5f, Mathf.Sqrt(dx * dx + dy * dy), mm);
                        float arms = Mathf.Max(Line(dx, 0.15f, mm) * (1f - KatanaVisual.Step(size * 1.6f, dy, mm)),
                                               Line(dy, 0.15f, mm) * (1f - KatanaVisual.Step(size * 1.6f, dx, mm)));
                        return Mathf.Max(disc, arms);
                    }
                default:
                    return 0f;
            }
        }

        /// <summary>The strip rows (habaki/menuki, tsuba edge) and the tsuba disc, on KatanaVisual's fittings layout.</summary>
        private static void PaintFittings(KatanaSkinLook look, int variant, Result r)
        {
            var f = look.fittings;
            int w = r.w, h = r.h;
            Color metal = f.metal, metalShade = KatanaVisual.ShadowTarget(metal, 0.74f), metalLight = KatanaVisual.Toward(metal, Color.white, 0.3f);
            Color rim = Or(f.rim, metal), rimShade = KatanaVisual.ShadowTarget(rim, 0.75f), rimLight = KatanaVisual.Toward(rim, Color.white, 0.22f);
            Color plate = Or(f.plate, rim), seppa = Or(f.seppa, metal);
            Color dark = KatanaVisual.ShadowTarget(plate, 0.42f);
            Color inlay = Accent(look, variant, Or(f.inlay, metal));
            float metalTrim = f.metalIsTrim ? 1f : 0f;
            // Pixels spanned by tz 0..1 in one strip row, so px below is one pixel in tz.
            float rowPixels = KatanaVisual.StripRowHeight * h * 0.8f;
            // One pixel in disc coordinates, used as the plate's soft-edge width.
            float texel = 1f / (w * KatanaVisual.DiscScale);

            for (int y = 0; y < h; y++)
            {
                float v = (y + 0.5f) / h;
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w;
                    Color c;
                    float gloss, trim;

                    if (v < 0.25f)
                    {
                        // Row 0 is the habaki and menuki metal, row 1 the tsuba's edge.
                        int row = v < KatanaVisual.StripRowHeight ? 0 : 1;
                        // tz maps 0.1..0.9 of the row height onto 0..1; the outer tenths fall
                        // outside that range.
                        float tz = ((v - row * KatanaVisual.StripRowHeight) / KatanaVisual.StripRowHeight - 0.1f) / 0.8f;
                        float px = 1f / rowPixels;
                        float band = row == 0 ? 0.18f : 0.2f;
                        float ends = Mathf.Max(1f - KatanaVisual.Step(band, tz, px), KatanaVisual.Step(1f - band, tz, px));
                        float grooves = Mathf.Max(Line(tz - band, 1.1f * px, px), Line(tz - (1f - band), 1.1f * px, px));
                        if (row == 0)
                        {
                            // The strip is treated as 60 by 12 mm, so the finish patterns keep
                            // their millimetre scale.
                            float shade = Finish(f.finish, u * 60f, tz * 12f, out gloss);
                            c = KatanaVisual.Scale(Color.Lerp(metal, metalShade, ends), shade);
                            c = Color.Lerp(c, metalLight, Line(tz - 0.5f, 0.07f, px));
                            trim = metalTrim;
                        }
                        else
                        {
                            c = Color.Lerp(rim, rimShade, ends);
                            gloss = Mathf.Lerp(0.45f, 0.3f, ends);
                            trim = metalTrim;
                        }
                        c = Color.Lerp(c, dark, grooves);
                        gloss = Mathf.Lerp(gloss, 0.1f, grooves);
                    }
                    else
                    {
                        float dx = (u - 0.5f) / KatanaVisual.DiscScale;
                        float dy = (v - KatanaVisual.DiscCenterV) / KatanaVisual.DiscScale;
                        KatanaVisual.TsubaPolar(dx, dy, out float rho, out float ray);
                        float aa = texel / ray;
                        float seat = KatanaVisual.Ellipse(dx, dy, 0.0215f, 0.0275f);

                        // The plate with its finish, patina and motif.
                        float shade = Finish(f.plateFinish, dx * 1000f, dy * 1000f, out gloss);
                        c = KatanaVisual.Scale(plate, shade);
                        trim = 0f;
                        if (f.patinaAmount > 0f)
                        {
                            float n = 0.5f + 0.5f * Noise(dx * 160f, dy * 160f, 5);
                            // p ramps over a sixth of the noise range, starting at 1 -
                            // patinaAmount. Amount 0.3 starts at n 0.7 and is full at about 0.87.
                            float p = Mathf.Clamp01((n - (1f - f.patinaAmount)) * 6f);
                            c = Color.Lerp(c, f.patina, p);
                            gloss = Mathf.Lerp(gloss, 0.15f, p);
                        }
                        // The motif keeps 0.03 clear of the rim and stays outside seat value 1.08.
                        if (f.motif != TsubaMotif.None && rho < KatanaVisual.TsubaRimRho - 0.03f && seat > 1.08f)
                        {
                            float m = Motif(f.motif, dx, dy, texel);
                            c = Color.Lerp(c, inlay, m);
                            gloss = Mathf.Lerp(gloss, 0.75f, m);
                            trim = m;
                        }
                        // The rim band and its bevel.
                        if (rho > KatanaVisual.TsubaRimRho)
                        {
                            // The rim, the seat and the hole are laid over the plate in turn, each
                            // replacing what came before; the outline lines go last.
                            c = Color.Lerp(rimShade, rimLight, 1f - KatanaVisual.Step(2.4f * aa, rho - KatanaVisual.TsubaRimRho, aa));
                            c = Color.Lerp(c, KatanaVisual.Toward(rimShade, dark, 0.35f), KatanaVisual.Step(KatanaVisual.TsubaBevelRho, rho, aa));
                            gloss = 0.35f;
                            trim = metalTrim;
                        }
                        float rimLine = Line(rho - KatanaVisual.TsubaRimRho, 1.3f * aa, aa);
                        // The seppa seat around the centre hole.
                        if (seat < 1f)
                        {
                            c = seppa;
                            gloss = 0.6f;
                            trim = metalTrim;
                        }
                        // 0.0245 is the mean of the seat's radii 0.0215 and 0.0275. It turns the
                        // ellipse value into a rough distance, then into pixels, for a line about
                        // 1.1 pixels either side of the seat's edge.
                        float seatLine = 1f - KatanaVisual.Step(1.1f, Mathf.Abs(seat - 1f) * 0.0245f / texel, 1f);

                        float holeDist = KatanaVisual.TsubaHoleDist(dx, dy) / texel;
                        if (holeDist < 0f)
                        {
                            c = dark;
                            gloss = 0.1f;
                            trim = 0f;
                        }
                        else
                        {
                            float lip = 1f - KatanaVisual.Step(1.4f, holeDist, 1f);
                            c = Color.Lerp(c, dark, lip);
                            if (lip > 0.5f) gloss = 0.1f;
                        }
                        float lines = Mathf.Max(rimLine, seatLine);
                        c = Color.Lerp(c, dark, lines);
                        if (lines > 0.5f) gloss = 0.1f;
                    }
                    Put(r, y * w + x, c, gloss, trim);
                }
            }
        }
    }
}
