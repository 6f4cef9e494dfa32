/*
 * Builds the shared particle materials for katana flairs on the first successful call and then
 * hands them out by Kind. Ensure waits for FlairTex to finish painting and turns its pixel arrays
 * into four textures. It then picks a shader by config and availability and fills the seven-slot
 * material array. The static urp flag it sets decides how Make configures blending and how
 * ApplyIntensity encodes brightness. Get returns null until Ensure succeeds, and a texture, shader
 * or setup failure latches Failed so later calls give up at once.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using Unity.Netcode;

namespace KatanaMod
{
    // Shared particle materials for the flair system: one pair (alpha-blended + additive) per texture
    // (shapes, flipbooks, trail) plus an additive arc, all built at runtime. Preferred shader is
    // URP/Particles/Unlit, with Sprites/Default as the fallback (or the other way round by config).
    internal static class FlairMaterials
    {
        private const string UrpParticles = "Universal Render Pipeline/Particles/Unlit";
        private const string SpritesDefault = "Sprites/Default";

        /// <summary>
        /// Values index the material array directly, so their order must match the seven slots
        /// filled in Ensure; AddArc has no alpha twin, so IsAlpha and IsShapes are both false for
        /// it.
        /// </summary>
        public enum Kind { AddShapes, AlphaShapes, AddFlip, AlphaFlip, AddTrail, AlphaTrail, AddArc }

        public static bool IsAlpha(Kind k) => k == Kind.AlphaShapes || k == Kind.AlphaFlip || k == Kind.AlphaTrail;
        public static bool IsShapes(Kind k) => k == Kind.AddShapes || k == Kind.AlphaShapes;

        private static Material[] mats;
        /// <summary>
        /// ok latches success and urp records whether the chosen shader is the URP one; both are
        /// set only inside Ensure.
        /// </summary>
        private static bool ok, urp;
        private static int baseColorId, colorId;
        private static MaterialPropertyBlock mpb;

        public static bool Failed { get; private set; }
        public static Material Get(Kind k) => mats == null ? null : mats[(int)k];

        // Create the materials once the flair textures are painted. Any failure disables the flair system
        // for the whole session.
        public static bool Ensure()
        {
            if (ok) return true;
            if (Failed) return false;
            FlairTex.Begin();                     // textures are painted first; materials need them bound
            // While painting is unfinished this returns false without setting Failed, so the
            // caller simply calls again later.
            if (!FlairTex.Done) return false;
            if (FlairTex.Error != null)
            {
                Failed = true;
                KatanaPlugin.Logger?.LogError($"[Katana] flairs: texture painting failed: {FlairTex.Error}");
                return false;
            }
            try
            {
                baseColorId = Shader.PropertyToID("_BaseColor");
                colorId = Shader.PropertyToID("_Color");
                // Texture creation runs inside the try, so an exception from any of these calls
                // disables flairs through the catch below.
                var shapes = Tex("[Katana] flair shapes", 1024, 1024, FlairTex.Shapes, true);
                var flip = Tex("[Katana] flair flipbooks", 1024, 1024, FlairTex.Flips, true);
                // Trail and arc are thin strips without mips.
                var trail = Tex("[Katana] flair trail", 256, 64, FlairTex.Trail, false);
                var arc = Tex("[Katana] flair arc", 512, 64, FlairTex.Arc, false);
                // Comes only after all four textures have been filled and uploaded.
                FlairTex.Release();
                string want = "auto";
                // A config failure is swallowed and leaves "auto"; the value is trimmed and
                // lower-cased, so " Sprites " also selects the sprite shader.
                try { var cfg = KatanaPlugin.Instance != null ? KatanaPlugin.Instance.Config : null; if (cfg != null) want = (cfg.Bind("Cosmetics", "FlairShader", "auto", "Shader for katana flair particles: auto (URP Particles/Unlit, else Sprites/Default), urp, sprites. Try 'sprites' if flair particles render as solid squares or not at all.").Value ?? "auto").Trim().ToLowerInvariant(); } catch { }
                // Only "sprites" puts Sprites/Default first; "auto", "urp" and any other value try
                // URP first.
                string[] order = want == "sprites" ? new[] { SpritesDefault, UrpParticles } : new[] { UrpParticles, SpritesDefault };
                foreach (var sn in order)
                {
                    var sh = Shader.Find(sn);
                    // A missing or unsupported shader is skipped; the first usable one wins and
                    // the loop breaks.
                    if (sh == null || !sh.isSupported) continue;
                    // Must be set before the Make calls below, because Make branches on it.
                    urp = sn.StartsWith("Universal");
                    mats = new Material[7];
                    mats[(int)Kind.AddShapes] = Make(sh, true, shapes, "shapes add");
                    mats[(int)Kind.AlphaShapes] = Make(sh, false, shapes, "shapes alpha");
                    mats[(int)Kind.AddFlip] = Make(sh, true, flip, "flip add");
                    mats[(int)Kind.AlphaFlip] = Make(sh, false, flip, "flip alpha");
                    mats[(int)Kind.AddTrail] = Make(sh, true, trail, "trail add");
                    mats[(int)Kind.AlphaTrail] = Make(sh, false, trail, "trail alpha");
                    mats[(int)Kind.AddArc] = Make(sh, true, arc, "arc add");
                    ok = true;
                    KatanaPlugin.Logger?.LogInfo($"[Katana] flairs: particle shader = '{sn}' (additive blending {(urp ? "native" : "emulated via premultiplied alpha")}).");
                    break;
                }
                if (!ok)
                {
                    Failed = true;
                    KatanaPlugin.Logger?.LogWarning("[Katana] flairs: no usable particle shader (URP Particles/Unlit, Sprites/Default); flairs disabled.");
                }
            }
            catch (Exception e)
            {
                Failed = true;
                KatanaPlugin.Logger?.LogError($"[Katana] flairs: material setup failed: {e}");
            }
            return ok;
        }

        /// <summary>
        /// Mipmapped textures get trilinear filtering and the strips get bilinear; Clamp keeps edge
        /// texels from sampling the opposite border. Apply(mips, true) builds the mip chain and
        /// makes the texture unreadable from script afterwards.
        /// </summary>
        private static Texture2D Tex(string name, int w, int h, Color32[] px, bool mips)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, mips) { name = name };
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = mips ? FilterMode.Trilinear : FilterMode.Bilinear;
            // HideAndDontSave keeps the texture out of the hierarchy and from being unloaded as
            // unused, so it lasts the session.
            t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixels32(px);
            t.Apply(mips, true);
            return t;
        }

        // Base factors are white so the particle vertex colour controls the hue; the render-queue offset
        // draws additive flairs after the alpha-blended ones.
        private static Material Make(Shader s, bool additive, Texture tex, string name)
        {
            var m = new Material(s) { name = "[Katana] flair " + name, hideFlags = HideFlags.HideAndDontSave };
            m.mainTexture = tex;
            // Both texture slots are filled when present, since URP Particles/Unlit samples
            // _BaseMap and Sprites/Default samples _MainTex.
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            if (urp)
            {
                // Transparent surface, no culling.
                m.SetFloat("_Surface", 1f);
                // In URP's particle blend modes, 2 is Additive and 0 is Alpha.
                if (m.HasProperty("_Blend")) m.SetFloat("_Blend", additive ? 2f : 0f);
                if (m.HasProperty("_ColorMode")) m.SetFloat("_ColorMode", 0f);
                m.SetOverrideTag("RenderType", "Transparent");
                m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                // Additive gives result = src × srcAlpha + dst, so flairs only brighten; the alpha
                // kinds get an ordinary over-blend.
                m.SetInt("_DstBlend", additive ? (int)BlendMode.One : (int)BlendMode.OneMinusSrcAlpha);
                if (m.HasProperty("_SrcBlendAlpha")) m.SetInt("_SrcBlendAlpha", (int)BlendMode.One);
                if (m.HasProperty("_DstBlendAlpha")) m.SetInt("_DstBlendAlpha", additive ? (int)BlendMode.One : (int)BlendMode.OneMinusSrcAlpha);
                if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                m.DisableKeyword("_ALPHATEST_ON");
                m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                m.DisableKeyword("_ALPHAMODULATE_ON");
                // Soft particles, fading, flipbook blending and the other optional variants are
                // switched off, so the material takes the plain transparent path whatever the
                // shader's defaults were.
                m.DisableKeyword("_SOFTPARTICLES_ON");
                m.DisableKeyword("_FADING_ON");
                m.DisableKeyword("_FLIPBOOKBLENDING_ON");
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            }
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            // Depth writes are off so overlapping particles do not hide one another.
            if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
            // Gives 3055 for alpha and 3060 for additive, both above the transparent base queue of
            // 3000.
            m.renderQueue = 3000 + (additive ? 60 : 55);
            return m;
        }

        // Per-renderer intensity through a property block. Additive materials carry the gain: on URP as a
        // plain colour, on the other shaders as three times the colour with a third of the alpha. Alpha
        // materials stay white.
        public static void ApplyIntensity(Renderer r, float intensity, Kind kind)
        {
            if (r == null) return;
            // True for the additive kinds, AddArc included; these are the ones that carry the
            // gain.
            bool alpha = !IsAlpha(kind);
            // One block is reused across calls; Clear drops the previous renderer's values so only
            // the two colours below are applied.
            mpb ??= new MaterialPropertyBlock();
            mpb.Clear();
            // Non-URP example: intensity 1 gives (3, 3, 3, 1/3); Sprites/Default multiplies colour
            // by alpha, so emitted brightness comes back to 1 while the background is dimmed by
            // only a third of the texture alpha.
            Color c;
            // URP example: intensity 2 gives (2, 2, 2, 1), which the additive blend adds straight
            // onto the scene.
            if (urp) c = alpha ? new Color(intensity, intensity, intensity, 1f) : Color.white;
            else if (alpha) { float v = intensity * 3f; c = new Color(v, v, v, 1f / 3f); }
            else c = Color.white;
            // Both properties carry the same value: URP Particles/Unlit reads _BaseColor, Sprites/Default
            // reads _Color.
            mpb.SetColor(baseColorId, c);
            mpb.SetColor(colorId, c);
            // Replaces any block the renderer already had, so a later call with another kind
            // overrides this one.
            r.SetPropertyBlock(mpb);
        }
    }
}
