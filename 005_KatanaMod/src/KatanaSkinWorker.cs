using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace KatanaMod
{
    /// <summary>
    /// The paint and box-icon pipelines' background stage, off the game thread.
    /// Icon pixels and skin part paints are rendered once into caches that the
    /// main thread takes from; whatever the pool has not produced is painted by
    /// the original pipeline on demand.
    /// </summary>
    internal static class KatanaSkinWorker
    {
        private static readonly object gate = new object();
        private static readonly Dictionary<long, KatanaSkinPaint.Result> painted = new Dictionary<long, KatanaSkinPaint.Result>();
        private static readonly Dictionary<int, Color32[]> icons = new Dictionary<int, Color32[]>();
        private static readonly HashSet<int> iconsDone = new HashSet<int>();
        private static bool started, failedToStart;

        /// <summary>
        /// The texture variant a skin's render actually takes for a part: only skins
        /// whose variants shift the accent hue get their own texture per variant;
        /// every other skin shares texture 0.
        /// </summary>
        public static int TextureVariant(KatanaSkinLook look, int variant, KatanaVisual.Part part)
        {
            // The negated test also sends a NaN hue to texture 0.
            if (!look.hueShiftsAccents || !(Mathf.Abs(look.Variant(variant).hue) > 0.0001f)) return 0;
            return variant;
        }

        /// <summary>
        /// Bits 0-3 hold the part and bits 4-15 the texture variant; the key is unique only while
        /// the part is below 16 and the variant below 4096.
        /// </summary>
        public static long Key(KatanaSkinLook look, int texVariant, KatanaVisual.Part part)
            => ((long)look.id << 16) | ((long)texVariant << 4) | (int)part;

        /// <summary>
        /// The pool's result for the part (taken only once), or a fresh paint when the
        /// pool has none.
        /// </summary>
        public static KatanaSkinPaint.Result TakeOrPaint(KatanaSkinLook look, int texVariant, KatanaVisual.Part part)
        {
            long key = Key(look, texVariant, part);
            lock (gate)
            {
                // A taken entry is set to null rather than removed, so ContainsKey in Run still
                // sees it and does not paint it again.
                if (painted.TryGetValue(key, out var r) && r != null)
                {
                    painted[key] = null;
                    return r;
                }
            }
            return KatanaSkinPaint.Paint(look, texVariant, part);
        }

        /// <summary>
        /// Begins the pool's work on the thread pool (once): the icons first, then every
        /// skin part's paint. False when the work could not be queued.
        /// </summary>
        public static bool Start()
        {
            // Only the first call queues the work; later calls report the result of that first
            // attempt.
            if (started) return !failedToStart;
            started = true;
            try
            {
                ThreadPool.QueueUserWorkItem(delegate { Run(); });
            }
            catch
            {
                failedToStart = true;
            }
            return !failedToStart;
        }

        private static void Run()
        {
            // Icons: every skin's pixels, null where the render failed.
            var looks = new List<KatanaSkinLook>(KatanaSkinLooks.All);
            foreach (var look in looks)
            {
                Color32[] px;
                try { px = KatanaSkinIcons.RenderPixels(look, out _); }
                catch { px = null; }
                lock (gate)
                {
                    // Marked done even when px is null, so TryTakeIcon reports true and the main
                    // thread renders that skin itself.
                    icons[look.id] = px;
                    iconsDone.Add(look.id);
                }
            }

            // Paints: each skin's parts in order, one render per distinct texture variant.
            foreach (var look in looks)
            {
                for (var v = 0; v < look.VariantCount; v++)
                    foreach (var part in new[] { KatanaVisual.Part.Blade, KatanaVisual.Part.Handle, KatanaVisual.Part.Fittings })
                    {
                        if (TextureVariant(look, v, part) != v) continue;  // a repeat: no render
                        long key = Key(look, v, part);
                        lock (gate) { if (painted.ContainsKey(key)) continue; }
                        try
                        {
                            var r = KatanaSkinPaint.Paint(look, v, part);
                            // Checked again under the lock because the paint ran outside it.
                            lock (gate) { if (!painted.ContainsKey(key)) painted[key] = r; }
                        }
                        catch { /* the pool covers what it can. */ }
                    }
            }
        }

        /// <summary>
        /// The skin card icon's pixels from the pool: true once the pool has finished that
        /// skin (the pixels then may still be null if its render failed), false before.
        /// </summary>
        public static bool TryTakeIcon(int id, out Color32[] px)
        {
            lock (gate)
            {
                if (!iconsDone.Contains(id)) { px = null; return false; }
                icons.TryGetValue(id, out px);
                // The entry is removed, but iconsDone is kept; a second take for the same id
                // returns true with null pixels.
                icons.Remove(id);
                return true;
            }
        }

    }
}
