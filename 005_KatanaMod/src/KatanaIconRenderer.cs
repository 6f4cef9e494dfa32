/*
 * Renders the katana's gear icon once by rasterizing the model's icon parts in software, wrapping
 * the pixels in a sprite and writing it into the gear info. Begin creates a hidden,
 * scene-persistent host, but not when a host already exists, an icon was already rendered, or no
 * graphics device is present. The host's coroutine waits for the registry catalog and then one
 * more frame. It then renders, applies the sprite and destroys itself. Each failure is logged at
 * most once, and the current icon stays in place.
 */
using System;
using System.Collections;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace KatanaMod
{
    /// <summary>Rasterizes the katana icon from the same model the game draws.</summary>
    internal sealed class KatanaIconRenderer : MonoBehaviour
    {
        private const int IconWidth = 768;
        private const int IconHeight = 256;
        private const int Supersample = 2;

        private const float ShadowRatio = 0.64f;

        private const string DebugFileName = "katana_icon_debug.png";

        private static KatanaIconRenderer instance;
        private static bool warned;

        /// <summary>
        /// Set only in Apply, and before the assignment checks there; once non-null, Begin does
        /// nothing.
        /// </summary>
        internal static Sprite Rendered { get; private set; }

        internal static void Begin()
        {
            try
            {
                if (instance != null || Rendered != null) return;
                // A Null device type means nothing can be uploaded or shown, so no host is
                // created.
                if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
                var go = new GameObject("[Katana] icon renderer") { hideFlags = HideFlags.HideAndDontSave };
                DontDestroyOnLoad(go);
                instance = go.AddComponent<KatanaIconRenderer>();
            }
            catch (Exception ex)
            {
                KatanaPlugin.Logger?.LogWarning("[Katana] Icon renderer could not start: " + ex.Message);
            }
        }

        private void Start()
        {
            StartCoroutine(Run());
        }

        private void OnDestroy()
        {
            // The static is cleared only by its own instance, so a later Begin can start a fresh
            // host after this one is gone.
            if (instance == this) instance = null;
        }

        private IEnumerator Run()
        {
            // Polls in real time every half second, so a paused time scale does not stall the
            // wait.
            while (KatanaRegistry.Catalog == null)
                yield return new WaitForSecondsRealtime(0.5f);
            yield return null;

            Sprite sprite = null;
            string reason = null;
            try
            {
                sprite = RenderIcon(out reason);
            }
            catch (Exception ex)
            {
                reason = "exception: " + ex;
                sprite = null;
            }

            if (sprite != null)
            {
                try
                {
                    Apply(sprite);
                }
                catch (Exception ex)
                {
                    WarnOnce("Katana icon rendered but could not be assigned: " + ex.Message);
                }
            }
            else
            {
                WarnOnce("Could not render the katana icon (" + reason + "); keeping the drawn silhouette.");
            }

            // The host is destroyed on every outcome; after a failure Rendered stays null, so a
            // later Begin will try again.
            Destroy(gameObject);
        }

        private static void Apply(Sprite sprite)
        {
            Rendered = sprite;

            var info = KatanaRegistry.Info;
            if (info == null && KatanaRegistry.Catalog != null)
                info = KatanaRegistry.Catalog.Info;
            if (info == null)
            {
                WarnOnce("Katana icon rendered but no GearInfo to assign it to.");
                return;
            }
            // The Icon property is written by its backing field name through SetMember, and the
            // read-back confirms that the write actually took effect.
            if (!KatanaRegistry.SetMember(info, "<Icon>k__BackingField", sprite) || info.Icon != sprite)
            {
                WarnOnce("Katana icon rendered but could not be assigned to GearInfo.Icon.");
                return;
            }
            KatanaPlugin.Logger.LogInfo("[Katana] Rendered gear icon from the 3D model (" +
                sprite.texture.width + "x" + sprite.texture.height + ").");
        }

        private static void WarnOnce(string msg)
        {
            if (warned) return;
            warned = true;
            KatanaPlugin.Logger?.LogWarning("[Katana] " + msg);
        }

        private static Sprite RenderIcon(out string reason)
        {
            var pixels = KatanaIconRaster.Render(KatanaVisual.GetIconParts(ShadowRatio),
                IconWidth, IconHeight, Supersample, out string summary, out reason);
            // On null pixels, the reason out value comes from the rasterizer and goes into the
            // warning.
            if (pixels == null) return null;

            // Mipmaps are on and linear is off, so the pixels are treated as sRGB colour.
            var tex = new Texture2D(IconWidth, IconHeight, TextureFormat.RGBA32, true, false)
            {
                name = "katana_icon_render",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 1
            };
            tex.SetPixels32(pixels);
            // Two-step upload: build the mips while the pixels are still readable (so the
            // debug copy can be saved), then upload again and drop the CPU copy.
            tex.Apply(true, false);
            if (KatanaPlugin.VerboseLogging != null && KatanaPlugin.VerboseLogging.Value) SaveDebugPng(tex);
            // After this upload the CPU copy is gone and EncodeToPNG would no longer work, which
            // is why the debug save must come first.
            tex.Apply(false, true);
            tex.hideFlags |= HideFlags.DontSave;

            // The sprite covers the whole texture, with the pivot at the centre and 100 pixels per
            // unit.
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, IconWidth, IconHeight),
                new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
            sprite.name = "katana_icon_render";
            sprite.hideFlags |= HideFlags.DontSave;
            KatanaPlugin.Verbose("[Katana] Icon software render: " + summary + ".");
            return sprite;
        }

        private static void SaveDebugPng(Texture2D tex)
        {
            try
            {
                var png = tex.EncodeToPNG();
                if (png == null || png.Length == 0) return;
                // Written into the BepInEx config folder, replacing any earlier debug file of the
                // same name.
                var path = System.IO.Path.Combine(Paths.ConfigPath, DebugFileName);
                System.IO.File.WriteAllBytes(path, png);
                KatanaPlugin.Verbose("[Katana] Icon written to " + path);
            }
            catch (Exception ex)
            {
                // A failed save is only logged verbosely; the icon still goes on to be assigned.
                KatanaPlugin.Verbose("[Katana] Could not save the debug icon: " + ex.Message);
            }
        }
    }
}
