using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace KatanaMod
{
    /// <summary>
    /// Renders each skin's box icon as a plain Texture2D, so the skin cards can show
    /// what the skin actually looks like. The silhouette raster runs on the worker pool
    /// (KatanaSkinWorker) when it is available; otherwise it is rendered here on the
    /// main thread.
    /// </summary>
    internal static class KatanaSkinIcons
    {
        public const int Size = 128;

        // The raster the icon sword is drawn into before it is rotated and cropped.
        private const int RenderW = 320, RenderH = 160;

        /// <summary>Supersample factor handed to the silhouette raster.</summary>
        private const int Supersample = 2;

        /// <summary>The icon sword's scale factor, applied to the x and y of every part.</summary>
        private const float Chunk = 1.8f;

        /// <summary>True once the pump object has been created.</summary>
        private static bool pumping;

        /// <summary>Textures waiting to be filled, each with the skin it shows.</summary>
        private static readonly List<KeyValuePair<Texture2D, KatanaSkinLook>> pending
            = new List<KeyValuePair<Texture2D, KatanaSkinLook>>();

        /// <summary>
        /// The skin's icon texture. While the worker pool and the pump are available it is
        /// returned blank and filled once the pool's render arrives; otherwise it is rendered
        /// right away.
        /// </summary>
        public static Texture2D Create(KatanaSkinLook look)
        {
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, mipChain: true)
            {
                name = "katana_skin_icon_" + look.id,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            // Both conditions must hold: a blank texture queued without a running pump would never
            // be filled.
            if (KatanaSkinWorker.Start() && EnsurePump())
            {
                // A fresh array is all zero, so the card shows a fully transparent icon until the
                // fill arrives.
                var blank = new Color32[Size * Size];
                tex.SetPixels32(blank);
                // Kept readable so that Fill can still write the pixels later.
                tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                pending.Add(new KeyValuePair<Texture2D, KatanaSkinLook>(tex, look));
                return tex;
            }

            Fill(tex, RenderPixels(look, out var reason), look, reason);
            return tex;
        }

        private static void Fill(Texture2D tex, Color32[] px, KatanaSkinLook look, string reason)
        {
            if (px == null)
            {
                KatanaPlugin.Logger?.LogWarning($"[Katana] skin icon {look.id} not rendered ({reason}).");
                return;
            }
            tex.SetPixels32(px);
            // Mips, and the pixels are released once the texture is filled.
            tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        }

        private static bool EnsurePump()
        {
            if (pumping) return true;
            try
            {
                var go = new GameObject("[Katana] skin icon pump") { hideFlags = HideFlags.HideAndDontSave };
                Object.DontDestroyOnLoad(go);
                go.AddComponent<PumpRunner>();
                // Set only after the component is added, so a failed attempt is tried again on the
                // next Create.
                pumping = true;
                return true;
            }
            catch { return false; }
        }

        private sealed class PumpRunner : MonoBehaviour
        {
            /// <summary>
            /// Started from Start rather than the constructor because coroutines need a live,
            /// enabled MonoBehaviour.
            /// </summary>
            private void Start() => StartCoroutine(Pump());
        }

        // Fills pending icons as the pool finishes them; once 45 s have passed, the rest are
        // rendered here on the main thread.
        private static IEnumerator Pump()
        {
            // The deadline is taken once, when the coroutine starts, so every Create after 45 s of
            // game time is rendered on the next pump frame rather than waiting for the pool.
            var deadline = Time.realtimeSinceStartup + 45f;
            yield return null;  // the first frame, so a Create earlier in the same frame is caught
            while (true)
            {
                if (pending.Count == 0)
                {
                    // Polls once a second while idle instead of every frame; a new Create may wait
                    // up to a second before its first check.
                    yield return new WaitForSecondsRealtime(1f);  // idle until a Create arrives
                    continue;
                }

                var give = Time.realtimeSinceStartup > deadline;
                // Walks backwards so RemoveAt(i) does not shift entries that are still to be
                // visited.
                for (var i = pending.Count - 1; i >= 0; i--)
                {
                    var look = pending[i].Value;
                    var pen = pending[i].Key;
                    string reason = null;
                    // The pool's render when it has finished this look; Unity's main thread
                    // renders it when the pool left it blank or the deadline has passed.
                    if (KatanaSkinWorker.TryTakeIcon(look.id, out var px) || give)
                    {
                        try
                        {
                            // A null from the pool means that skin's background render failed, so
                            // the main thread tries again here; after the deadline it also covers
                            // looks the pool has not reached.
                            if (px == null) px = RenderPixels(look, out reason);
                            if (pen != null) Fill(pen, px, look, reason);
                        }
                        catch (System.Exception ex)
                        {
                            KatanaPlugin.Logger?.LogWarning($"[Katana] skin icon {look.id}: {ex.Message}");
                        }
                        // Removed even when filling threw, so a look that fails keeps its blank
                        // texture and is not retried every frame.
                        pending.RemoveAt(i);
                    }
                }

                yield return null;
            }
        }

        /// <summary>
        /// The parts of the icon sword for this look, painted with the look's first variant.
        /// </summary>
        public static List<KatanaVisual.IconPart> Parts(KatanaSkinLook look)
            => KatanaVisual.GetIconParts(0.64f, (KatanaVisual.Part part,
                    out int w, out int h,
                    out TextureWrapMode wu, out TextureWrapMode wv,
                    out Color32[] albedo, out Color32[] spec, out Color baseColor)
                => KatanaSkinPaint.Paint(look, 0, part,
                       out w, out h, out wu, out wv, out albedo, out spec, out baseColor));

        /// <summary>
        /// The icon's 128x128 RGBA32 pixels: the sword's silhouette on a transparent
        /// ground, rotated, cropped and decorated. Null when the render fails.
        /// </summary>
        public static Color32[] RenderPixels(KatanaSkinLook look, out string reason)
        {
            var parts = Parts(look);
            // Blow the picture up about the origin.
            foreach (var part in parts)
            {
                for (var i = 0; i < part.Vertices.Length; i++)
                {
                    var v = part.Vertices[i];
                    // Only x and y are scaled; z is untouched, so depth order is kept.
                    part.Vertices[i] = new Vector3(v.x * Chunk, v.y * Chunk, v.z);
                }
                if (part.Normals != null)
                    for (var i = 0; i < part.Normals.Length; i++)
                    {
                        var n = part.Normals[i];
                        // Normals take the inverse scale so they stay perpendicular to the
                        // stretched surface, then are renormalised.
                        part.Normals[i] = new Vector3(n.x / Chunk, n.y / Chunk, n.z).normalized;
                    }
            }
            var src = KatanaIconRaster.Render(parts, RenderW, RenderH, Supersample, out _, out reason);
            if (src == null) return null;

            // Alpha bounds of the render along two axes rotated by 28 degrees:
            // dx = x - 160, dy = y - 80 relative to the render centre.
            const float a = 0.4886922f;
            float cosa = Mathf.Cos(a), sina = Mathf.Sin(a);
            float d1min = float.MaxValue, d1max = float.MinValue, d2min = float.MaxValue, d2max = float.MinValue;
            for (var y = 0; y < RenderH; y++)
                for (var x = 0; x < RenderW; x++)
                    if (src[y * RenderW + x].a >= 8)   // ignore the faintest fill halos
                    {
                        // Pixel centres measured from the render centre (160, 80), which is half
                        // of RenderW by RenderH.
                        float dx = x + 0.5f - 160f, dy = y + 0.5f - 80f;
                        float d1 = dx * cosa - dy * sina, d2 = dx * sina + dy * cosa;
                        if (d1 < d1min) d1min = d1;
                        if (d1 > d1max) d1max = d1;
                        if (d2 < d2min) d2min = d2;
                        if (d2 > d2max) d2max = d2;
                    }
            // Written as a negated comparison so the untouched MaxValue/MinValue case, where no
            // pixel passed the threshold, is caught as empty.
            if (!(d1max > d1min)) { reason = "empty render"; return null; }

            // Fit the rotated bounds into 116 px (6 px of margin each way) and centre them.
            float zoom = Mathf.Min(116f / (d1max - d1min), 116f / (d2max - d2min));
            // The centre of the rotated bounds is mapped to output pixel 64, the icon centre.
            float c1 = (d1min + d1max) * 0.5f, c2 = (d2min + d2max) * 0.5f;

            // For each output pixel: inverse rotation back to render space, then an
            // area-weighted average of the source pixels its footprint covers.
            var col = new Color[Size * Size];
            // footprint of one output pixel in source pixels
            float foot = 1f / zoom;
            for (var oy = 0; oy < Size; oy++)
                for (var ox = 0; ox < Size; ox++)
                {
                    float d1 = (ox + 0.5f - 64f) / zoom + c1, d2 = (oy + 0.5f - 64f) / zoom + c2;
                    // Transpose of the forward rotation, which undoes it.
                    float sx = d1 * cosa + d2 * sina, sy = -d1 * sina + d2 * cosa;
                    // source pixel (px + 0.5) maps back to dx = px + 0.5 - 160
                    col[oy * Size + ox] = SampleArea(src, RenderW, RenderH, sx + 160f, sy + 80f, foot);
                }

            Decorate(look, col);

            // Float colours -> RGBA8.
            var px = new Color32[Size * Size];
            for (var i = 0; i < col.Length; i++)
            {
                var c = col[i];
                px[i] = new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
            }

            return px;
        }

        /// <summary>
        /// An area-weighted resample: walks the output pixel's footprint on a grid of
        /// samples over fx,fy +- foot/2, adding each one's bilinear neighbours at their
        /// weight. Colours are alpha-weighted and returned straight (divided by the
        /// covered alpha); pixels off the render weigh nothing, so alpha falls smoothly
        /// to 0 past the silhouette.
        /// </summary>
        private static Color SampleArea(Color32[] src, int w, int h, float fx, float fy, float foot)
        {
            // At most 4x4 samples per output pixel; with zoom >= 1 the footprint is below one
            // pixel, so a single bilinear sample is taken.
            int grid = Mathf.Clamp(Mathf.CeilToInt(foot), 1, 4);
            float cr = 0, cg = 0, cb = 0, ca = 0;
            for (var gy = 0; gy < grid; gy++)
                for (var gx = 0; gx < grid; gx++)
                {
                    // The trailing -0.5 turns a pixel-centre coordinate into the index space
                    // bilinear weights use.
                    float px = fx + ((gx + 0.5f) / grid - 0.5f) * foot - 0.5f;
                    float py = fy + ((gy + 0.5f) / grid - 0.5f) * foot - 0.5f;
                    int x0 = Mathf.FloorToInt(px), y0 = Mathf.FloorToInt(py);
                    float tx = px - x0, ty = py - y0;
                    for (var i = 0; i < 4; i++)
                    {
                        int x = x0 + (i & 1), y = y0 + (i >> 1);
                        float wgt = ((i & 1) == 1 ? tx : 1 - tx) * ((i >> 1) == 1 ? ty : 1 - ty);
                        // The uint cast folds the negative and too-large index checks into one
                        // comparison.
                        if ((uint)x >= (uint)w || (uint)y >= (uint)h || wgt <= 0f) continue;
                        var p = src[y * w + x];
                        float alpha = p.a / 255f * wgt;
                        cr += p.r / 255f * alpha;
                        cg += p.g / 255f * alpha;
                        cb += p.b / 255f * alpha;
                        ca += alpha;
                    }
                }
            float norm = 1f / (grid * grid);
            ca *= norm;
            // An empty pixel keeps a dark colour with zero alpha, so later blending or filtering
            // has no bright fringe.
            if (ca <= 1e-4f) return new Color(0.055f, 0.050f, 0.070f, 0f);
            // Divides by the summed alpha to undo the alpha weighting; norm cancels against the
            // one already applied to ca.
            float m = norm / ca;
            return new Color(cr * m, cg * m, cb * m, ca);
        }

        // ------------------------------------------------------------------
        // Icon decoration: a soft glow behind rarer skins, and sparkles along the
        // diagonal for the rarest. Straight-alpha "over" compositing throughout.
        // ------------------------------------------------------------------

        /// <summary>
        /// A soft glow of the skin's tint behind the drawn pixels (stronger for the rarest
        /// skins), and for the rarest a row of sparkles in the skin's sparkle colours.
        /// </summary>
        private static void Decorate(KatanaSkinLook look, Color[] col)
        {
            // Only skins of Experimental rarity and above, with a visible glow colour, are
            // decorated.
            if (look.rarity < KatanaRarity.Experimental || look.iconGlow.a <= 0f) return;

            Color gl = look.iconGlow;

            // Glow: a box blur of the drawn alpha along both axes, composited behind the icon.
            var alpha = new float[Size * Size];
            for (var i = 0; i < alpha.Length; i++) alpha[i] = col[i].a;
            const int r = 4;
            // Two passes of a radius 4 box blur give a softer, tent-like falloff of about 8 px.
            var blurred = Blur(Blur(alpha, r), r);
            float strength = look.rarity >= KatanaRarity.Masterpiece ? 1.3f : 1f;
            for (var i = 0; i < col.Length; i++)
            {
                float h = Mathf.Clamp01(blurred[i] * strength * 1.6f);
                // The glow goes underneath: the icon is the top layer of Over.
                col[i] = Over(new Color(gl.r, gl.g, gl.b, h * 0.75f), col[i]);
            }

            // Sparkles: four-point starbursts scattered along the diagonal, coloured
            // between the skin's two sparkle colours.
            if (look.rarity < KatanaRarity.Masterpiece) return;
            Color cA = look.fx.sparkleColor, cB = look.fx.sparkleColor2;
            const int count = 7;
            for (var i = 0; i < count; i++)
            {
                // A position along the diagonal, pushed off it to alternating sides.
                float u = 0.42f + 0.5f * KatanaVisual.Hash(look.id, i * 3 + 1);
                float rel = ((i & 1) == 0 ? 1f : -1f) * (9f + 13f * KatanaVisual.Hash(look.id + 7, i));
                // 0.7071 is 1/sqrt 2, so rel moves the point perpendicular to the diagonal.
                float px = 128f * (0.08f + 0.84f * u) + rel * 0.7071f;
                float py = 128f * (0.08f + 0.84f * u) - rel * 0.7071f;
                float sr = 4.5f + 4.5f * KatanaVisual.Hash(look.id + 13, i);
                Sparkle(col, px, py, sr, Color.Lerp(cA, cB, KatanaVisual.Hash(look.id + 21, i)));
            }
        }

        /// <summary>A four-point starburst (diamond arms, gaussian core) composited over the pixels within a few px of its centre.</summary>
        private static void Sparkle(Color[] col, float cx, float cy, float r, Color c)
        {
            // The box is clamped to the icon, so sparkles near an edge are clipped, never written
            // out of range.
            int x0 = Mathf.Max(0, Mathf.FloorToInt(cx - r - 1)), x1 = Mathf.Min(Size - 1, Mathf.CeilToInt(cx + r + 1));
            int y0 = Mathf.Max(0, Mathf.FloorToInt(cy - r - 1)), y1 = Mathf.Min(Size - 1, Mathf.CeilToInt(cy + r + 1));
            for (var y = y0; y <= y1; y++)
                for (var x = x0; x <= x1; x++)
                {
                    float dx = Mathf.Abs(x + 0.5f - cx), dy = Mathf.Abs(y + 0.5f - cy);
                    // arms: a diamond (√|dx|/r + √|dy|/r = 1) with sqrt taper; core: gaussian
                    float arm = Mathf.Sqrt(dx / r) + Mathf.Sqrt(dy / r);
                    // The arm fades to zero over the last third of the diamond.
                    float shape = Mathf.Clamp01((1f - arm) * 3f);
                    float core = Mathf.Exp(-(dx * dx + dy * dy) / (r * r * 0.08f));
                    float a = Mathf.Max(shape, core);
                    if (a <= 0f) continue;
                    // a bright white core over a colour arm, straight over composite
                    Color stroke = Color.Lerp(c, Color.white, 0.5f * core);
                    stroke.a = a;
                    // Here the sparkle is the top layer.
                    col[y * Size + x] = Over(col[y * Size + x], stroke);
                }
        }

        /// <summary>
        /// Separable box blur into a fresh array (every neighbour is read before anything lands);
        /// samples past the edges count as zero.
        /// </summary>
        private static float[] Blur(float[] a, int r)
        {
            var tmp = new float[a.Length];
            var b = new float[a.Length];
            float norm = 1f / (2 * r + 1);
            for (var y = 0; y < Size; y++)
                for (var x = 0; x < Size; x++)
                {
                    float sum = 0f;
                    for (var o = -r; o <= r; o++)
                    {
                        int xx = x + o;
                        if (xx >= 0 && xx < Size) sum += a[y * Size + xx];
                    }
                    tmp[y * Size + x] = sum * norm;
                }
            for (var y = 0; y < Size; y++)
                for (var x = 0; x < Size; x++)
                {
                    float sum = 0f;
                    for (var o = -r; o <= r; o++)
                    {
                        int yy = y + o;
                        if (yy >= 0 && yy < Size) sum += tmp[yy * Size + x];
                    }
                    b[y * Size + x] = sum * norm;
                }
            return b;
        }

        /// <summary>
        /// Straight-alpha "a over b": a is the top layer, b is below.
        /// </summary>
        private static Color Over(Color b, Color a)
        {
            float oa = a.a + b.a * (1 - a.a);
            // When both layers are transparent, b's colour is kept with zero alpha, which avoids
            // dividing by zero.
            if (oa <= 1e-5f) return new Color(b.r, b.g, b.b, 0);
            return new Color(
                (a.r * a.a + b.r * b.a * (1 - a.a)) / oa,
                (a.g * a.a + b.g * b.a * (1 - a.a)) / oa,
                (a.b * a.a + b.b * b.a * (1 - a.a)) / oa,
                oa);
        }

        /// <summary>
        /// Clamped first, so the brightened sparkle cores and any overshoot stay within 0..255.
        /// </summary>
        private static byte B(float x) => (byte)Mathf.RoundToInt(Mathf.Clamp01(x) * 255f);
    }
}
