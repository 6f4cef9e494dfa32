/*
 * Turns per-id coverage values from KatanaUpgradeIconArt into white, alpha-masked square sprites
 * and caches each by id so later calls reuse it; a failed render is logged and yields null, which
 * is not cached.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KatanaMod
{
    internal static class KatanaUpgradeIcons
    {
        public const int Size = 128;
        private static readonly Dictionary<int, Sprite> cache = new Dictionary<int, Sprite>();

        public static Sprite Get(int id)
        {
            // The null check also catches a cached sprite that Unity has destroyed, so it is
            // rebuilt.
            if (cache.TryGetValue(id, out var cached) && cached != null) return cached;
            try
            {
                var coverage = KatanaUpgradeIconArt.Render(id, Size);
                if (coverage == null) return null;
                var pixels = new Color32[Size * Size];
                for (int i = 0; i < pixels.Length; i++)
                {
                    // Coverage sets only alpha: 0.2 gives 51, and values outside 0..1 clamp to 0
                    // or 255.
                    byte a = (byte)Mathf.Clamp(Mathf.RoundToInt(coverage[i] * 255f), 0, 255);
                    pixels[i] = new Color32(255, 255, 255, a);
                }
                var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, true)
                {
                    name = "katana_upgrade_icon_" + id,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.DontUnloadUnusedAsset
                };
                tex.SetPixels32(pixels);
                // Builds mipmaps, then marks the texture non-readable, so its pixels can't be read
                // back afterward.
                tex.Apply(true, true);
                // The pivot is at the center, at 100 pixels per unit.
                var sp = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
                sp.name = tex.name;
                // Keeps the sprite from being unloaded while the cache still holds it.
                sp.hideFlags = HideFlags.DontUnloadUnusedAsset;
                cache[id] = sp;
                return sp;
            }
            catch (Exception ex)
            {
                KatanaPlugin.Logger?.LogWarning($"[Katana] Upgrade icon {id} failed: {ex.Message}");
                return null;
            }
        }
    }
}
