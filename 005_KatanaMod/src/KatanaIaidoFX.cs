using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace KatanaMod;

/// <summary>
/// FX for the iaido inspect motion (<see cref="KatanaMotions"/>), scaled down or skipped through
/// <see cref="KatanaFxLevel"/>. Purely cosmetic effects:
///
/// - the iaido [breath vignette]: darkens toward the edges while the held breath is building
///   and after the strike, via one unlit quad parented to the camera with a cached radial
///   falloff texture, drawn in the katana renderer's layer with the depth test off;
/// - the iaido [flash]: a near-white screen wash peaking at the draw;
/// - its [cut lines]: thin lines drawn in world space after the strike through
///   <see cref="KatanaJudgmentCut"/> and split at the click — no damage, nothing collides.
/// </summary>
internal static class KatanaIaidoFX
{
    /// <summary>
    /// One hidden runner is shared by every call and survives scene loads; it is created lazily on
    /// the first effect that needs it.
    /// </summary>
    private static Runner runner;
    private static bool bound;
    /// <summary>
    /// Limits failure logging to a single warning for the whole class, whichever effect failed
    /// first.
    /// </summary>
    private static bool loggedError;

    /// <summary>
    /// Starts the held-breath darkening: eases the vignette to 0.82 of the configured strength over
    /// 0.45 s, e.g. 0.82 × 0.75 ≈ 0.62 alpha at the default setting.
    /// </summary>
    public static void Breath(Transform cam, Transform katanaRoot)
    {
        try
        {
            // Level 2 skips the screen overlay entirely; a strength at or below 0.01 is treated as
            // off and creates no runner.
            if (KatanaFxLevel.Level == 2) return;
            float strength = VignetteStrength;
            if (strength <= 0.01f || cam == null) return;
            var r = EnsureRunner();
            if (r == null) return;
            r.Attach(cam, katanaRoot);
            r.VignetteTo(0.82f * strength, 0.45f);
        }
        catch (Exception ex) { LogOnce("breath", ex); }
    }

    /// <summary>
    /// Fires at the draw: slash band, hit flash, sounds and cosmetic hooks run at every level, and
    /// only the screen wash, glints and cut lines are gated by the FX level.
    /// </summary>
    public static void Draw(Gun gun, Transform cam, Transform katanaRoot, KatanaFeel feel)
    {
        try
        {
            if (cam == null) return;
            int level = KatanaFxLevel.Level;
            KatanaSlashFX.PlayIaido(cam, katanaRoot, 0.11f, SlashSize);
            // the draw flash
            KatanaSlashFX.HitFlash(cam, katanaRoot, cam.position + cam.forward * 1.8f - cam.up * 0.1f, -cam.forward, true);
            // A failing cosmetic listener is swallowed here so it cannot stop the sound and the
            // screen effects below.
            try { KatanaCosmetics.RaiseSwing(gun, 0); } catch { }
            feel?.OnIaidoDraw(gun);
            // the draw swing sound
            if (KatanaMotions.Sounds)
            {
                KatanaCombat.PlaySwingSound(gun);
            }
            try { KatanaCustomSound.OwnerSwing(); } catch { }
            // Everything past this point is overlay or world FX, which level 2 leaves out.
            if (level == 2) return;

            var rn = EnsureRunner();
            if (rn != null)
            {
                rn.Attach(cam, katanaRoot);
                // The full level (0) gets a stronger flash than the reduced level.
                rn.Flash(level == 0 ? 0.42f : 0.3f);
                // Queued rather than started, because the flash zeroes the vignette; this fade
                // only begins once the flash has run out.
                rn.VignetteAfterFlash(0.35f * VignetteStrength, 1.4f);
            }

            // the blade's glint — star on the tip, smaller one on the mid-edge, and water
            // drops at the full level
            Color c = KatanaPlunge.ThemeColor(gun, out _);
            if (katanaRoot != null)
            {
                var rend = katanaRoot.GetComponentInChildren<Renderer>();
                // Glints take the blade renderer's layer and rendering layer mask so they draw
                // wherever the katana draws; without a renderer they fall back to the root's layer
                // and mask 1.
                int layer = rend != null ? rend.gameObject.layer : katanaRoot.gameObject.layer;
                uint mask = rend != null ? rend.renderingLayerMask : 1u;
                float s = Mathf.Abs(katanaRoot.lossyScale.x);
                // A zero scale would collapse the stars to nothing, so 0.6 is substituted.
                if (s <= 0.0001f) s = 0.6f;
                // Points along the blade's local +z, scaled with the root; the first star sits at
                // the tip and the second on the mid-edge.
                KatanaLineFx.Star(katanaRoot.TransformPoint(new Vector3(0f, 0f, 0.7667f)), s * 0.12f, c, layer, mask);
                KatanaLineFx.Star(katanaRoot.TransformPoint(new Vector3(0f, 0f, 0.451f)), s * 0.07f, Color.white, layer, mask);
                if (level == 0)
                    KatanaLineFx.Drops(katanaRoot, (cam.right - cam.up).normalized * 2.6f,
                        Color.Lerp(c, Color.white, 0.6f));
            }

            if (rn != null && CutLines)
            {
                KatanaJudgmentCut.ThemeColours(gun, out var ink, out var core);
                // Seven cuts at the full level, four otherwise; the runner keeps their centres so
                // the click can split them.
                rn.ScheduleCuts(level == 0 ? 7 : 4, ink, core);
            }
        }
        catch (Exception ex) { LogOnce("draw", ex); }
    }

    /// <summary>
    /// Runs at the sheath click, so the feel hook and sheath sound always play; the overlay part
    /// only acts on a runner that an earlier draw or breath has already created.
    /// </summary>
    public static void Clack(Gun gun, Transform cam, KatanaFeel feel)
    {
        try
        {
            feel?.OnIaidoClack(gun);
            try { KatanaCustomSound.Sheath(); } catch { }  // the sheath shut
            if (KatanaFxLevel.Level == 2 || cam == null) return;
            var rn = runner;
            if (rn == null) return;
            // Fades out any remaining post-flash vignette over 0.35 s, which also cancels a fade
            // still waiting on the flash.
            rn.VignetteTo(0f, 0.35f);
            if (CutLines) rn.Split();
        }
        catch (Exception ex) { LogOnce("clack", ex); }
    }

    /// <summary>
    /// Drops all queued cut lines and hides the quad at once; it never creates a runner.
    /// </summary>
    public static void Cancel()
    {
        try { if (runner != null) runner.Clear(); }
        catch { }
    }

    private static Runner EnsureRunner()
    {
        if (runner != null) return runner;
        try
        {
            var go = new GameObject("[Katana] iaido fx") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<Runner>();
        }
        catch (Exception ex)
        {
            LogOnce("runner", ex);
            // Leaves the field null so the next effect tries again; a failure here is logged only
            // if nothing was logged before.
            runner = null;
        }
        return runner;
    }

    private static void LogOnce(string where, Exception ex)
    {
        if (loggedError) return;
        loggedError = true;
        KatanaPlugin.Logger?.LogWarning(string.Format("[Katana] iaido fx {0} failed (logged once): {1}", where, ex));
    }

    // ---- config (same lazy per-entry style as the other FX modules) ----
    private static ConfigEntry<float> cSlash, cVignette;
    private static ConfigEntry<bool> cLines;

    /// <summary>
    /// Binds lazily because the plugin instance or its config may not exist yet; a null config
    /// leaves the flag unset so a later access retries, while a throwing bind sets it so the bind
    /// is never retried.
    /// </summary>
    private static void Bind()
    {
        if (bound) return;
        try
        {
            var cfg = KatanaPlugin.Instance != null ? KatanaPlugin.Instance.Config : null;
            if (cfg == null) return;
            bound = true;
            cSlash = cfg.Bind("Motions", "IaidoSlashSize", 1f, new ConfigDescription(
                "'Iaido: Flash' inspect motion: size of the full-view slash band of the draw " +
                "(1 = default; it is always the full band look).", new AcceptableValueRange<float>(0.3f, 3f)));
            cVignette = cfg.Bind("Motions", "IaidoVignette", 0.75f, new ConfigDescription(
                "'Iaido: Flash' inspect motion: how dark the view gets during the held breath before the draw " +
                "(0 = off).", new AcceptableValueRange<float>(0f, 1f)));
            cLines = cfg.Bind("Motions", "IaidoCutLines", true,
                "'Iaido: Flash' inspect motion: thin cut lines appear in the world after the draw and " +
                "split at the final click (cosmetic, no damage).");
        }
        catch (Exception ex) { bound = true; LogOnce("config", ex); }
    }

    /// <summary>
    /// Each accessor falls back to its default when the entry is missing or throws, so a broken
    /// config never stops an effect.
    /// </summary>
    private static float SlashSize { get { Bind(); try { return cSlash != null ? cSlash.Value : 1f; } catch { return 1f; } } }
    private static float VignetteStrength { get { Bind(); try { return cVignette != null ? Mathf.Clamp01(cVignette.Value) : 0.75f; } catch { return 0.75f; } } }
    private static bool CutLines { get { Bind(); try { return cLines == null || cLines.Value; } catch { return true; } } }

    // ============================= screen overlay runner =============================

    /// <summary>
    /// Hidden host that switches itself off when idle: draws the vignette / flash quad (a child
    /// of the right camera) with managed lerps, and owns the cached falloff texture + material.
    /// </summary>
    private sealed class Runner : MonoBehaviour
    {
        /// <summary>
        /// Just in front of the camera's near side, so the quad sits in front of any world geometry
        /// even before the depth test is turned off.
        /// </summary>
        private const float QuadDepth = 0.035f;  // (camera +z in front)

        private Transform cam;
        private GameObject quad;
        private MeshRenderer mr;
        private Material mat;
        private static Texture2D vignetteTex;

        private float vigFrom, vigTo, vigT, vigDur = 1f;
        /// <summary>
        /// flashT starts past flashDur, so no flash shows until Flash() resets it.
        /// </summary>
        private float flash, flashT = 9f, flashDur = 0.14f;
        private float afterTarget, afterFade;
        private bool afterPending;

        private struct PendingCut { public float at; public Vector3 a, b; }
        private readonly List<PendingCut> pending = new List<PendingCut>();
        private readonly List<Vector3> lastCuts = new List<Vector3>();
        private Color ink = new Color(0.03f, 0.02f, 0.06f, 1f), core = Color.white;
        private Vector3 cutDir;

        public void Attach(Transform camera, Transform katanaRoot)
        {
            if (camera == null) return;
            if (quad == null || mat == null) Build();
            if (quad == null) return;
            // Reparents only when the camera changes; while the same camera is kept, the local
            // pose set here stays as it is.
            if (cam != camera)
            {
                cam = camera;
                quad.transform.SetParent(cam, false);
                quad.transform.localPosition = new Vector3(0f, 0f, QuadDepth);
                quad.transform.localRotation = Quaternion.identity;
            }
            // layer read live from the katana's own renderer
            if (katanaRoot != null)
            {
                var r = katanaRoot.GetComponentInChildren<Renderer>();
                if (r != null)
                {
                    // Layer and mask are copied on every attach because the katana renderer's
                    // layer can change between calls.
                    quad.layer = r.gameObject.layer;
                    mr.renderingLayerMask = r.renderingLayerMask;
                }
            }
            enabled = true;
        }

        public void VignetteTo(float alpha, float seconds)
        {
            // Starts from the current eased value rather than the old target, so a retarget
            // mid-fade does not jump.
            vigFrom = CurrentVignette();
            vigTo = Mathf.Clamp01(alpha);
            vigT = 0f;
            vigDur = Mathf.Max(0.01f, seconds);
            afterPending = false;
            enabled = true;
        }

        public void Flash(float alpha)
        {
            flash = Mathf.Clamp01(alpha);
            flashT = 0f;
            vigFrom = vigTo = 0f;
            // Forces the vignette to read as finished at zero while the flash wash is up.
            vigT = vigDur;  // no vignette while the flash runs
            enabled = true;
        }

        public void VignetteAfterFlash(float alpha, float fadeSeconds)
        {
            afterTarget = alpha;
            afterFade = fadeSeconds;
            afterPending = true;  // the fade starts once the flash completes
        }

        /// <summary>
        /// Each cut becomes due at its own time: 0.06 s plus 0.045 s per index plus up to 0.04 s of
        /// jitter, e.g. the fourth cut (i = 3) lands 0.195–0.235 s after the draw.
        /// </summary>
        public void ScheduleCuts(int n, Color inkC, Color coreC)
        {
            if (cam == null) return;
            ink = inkC;
            core = coreC;
            lastCuts.Clear();
            // ink trails cutting down-and-across the view from the upper right
            cutDir = (-cam.right * 0.55f + cam.up * 0.45f).normalized;
            float now = Time.time;
            for (int i = 0; i < n; i++)
            {
                float dist = UnityEngine.Random.Range(3.2f, 7.5f);
                // The spread scales with distance, so further cuts still cover about the same
                // share of the view.
                float xs = UnityEngine.Random.Range(-0.65f, 0.65f) * dist * 0.9f;
                float ys = UnityEngine.Random.Range(-0.35f, 0.4f) * dist * 0.6f;
                Vector3 p = cam.position + cam.forward * dist + cam.right * xs + cam.up * ys;
                // Every third cut (i % 3 == 2) is turned 80° off the main direction and made 40 %
                // shorter, as a cross stroke.
                Vector3 dir = Quaternion.AngleAxis(UnityEngine.Random.Range(-28f, 28f)
                    + (i % 3 == 2 ? 80f : 0f), cam.forward) * cutDir;
                float len = UnityEngine.Random.Range(1.3f, 3.2f) * (i % 3 == 2 ? 0.6f : 1f);
                pending.Add(new PendingCut
                {
                    at = now + 0.06f + 0.045f * i + UnityEngine.Random.Range(0f, 0.04f),
                    a = p - dir * len * 0.5f, b = p + dir * len * 0.5f,
                });
                // Only the centres are kept; Split draws its tear lines through these same points.
                lastCuts.Add(p);
            }
            enabled = true;
        }

        public void Split()
        {
            if (cam == null) return;
            // the split lines tear across the cuts, at the same world points — it is
            // the same strike, visibly coming apart
            float now = Time.time;
            for (int i = 0; i < lastCuts.Count; i++)
            {
                Vector3 p = lastCuts[i];
                // Tear lines run roughly at right angles (90° ± 20°) to the cut direction,
                // staggered by 0.02 s each.
                Vector3 dir = Quaternion.AngleAxis(90f + UnityEngine.Random.Range(-20f, 20f), cam.forward) * cutDir;
                float len = UnityEngine.Random.Range(0.7f, 1.6f);
                pending.Add(new PendingCut { at = now + 0.02f * i, a = p - dir * len * 0.5f, b = p + dir * len * 0.5f });
            }
            // a small ink mark in the middle of the view
            if (lastCuts.Count > 0)
            {
                Vector3 hub = cam.position + cam.forward * 5f;
                var w = new Color(ink.r, ink.g, ink.b, 0.6f);
                // one thin bar, formed from the cut-line renderer
                KatanaJudgmentCut.CosmeticLine(hub - cam.right * 0.005f, hub + cam.right * 0.005f,
                    0.02f, 0.03f, 0.16f, 2.6f, 0f, w, w, true);
            }
            // Cleared so a second click without a new draw adds no further split lines.
            lastCuts.Clear();
            enabled = true;
        }

        /// <summary>
        /// Leaves the component enabled; the next LateUpdate finds nothing to show and switches it
        /// off.
        /// </summary>
        public void Clear()
        {
            vigFrom = vigTo = 0f;
            vigT = vigDur;
            flash = 0f;
            flashT = 9f;
            afterPending = false;
            pending.Clear();
            if (mr != null) mr.enabled = false;
        }

        private float CurrentVignette()
        {
            float t = Mathf.Clamp01(vigT / vigDur);
            // Smoothstep easing, so fades start and end gently; at the halfway time t = 0.5 the
            // value is halfway.
            float s = t * t * (3f - 2f * t);
            return Mathf.Lerp(vigFrom, vigTo, s);
        }

        private void LateUpdate()
        {
            try
            {
                float dt = Time.deltaTime;
                vigT += dt;
                flashT += dt;
                // The deferred post-flash fade starts at afterTarget and eases to zero over at
                // least 0.05 s.
                if (afterPending && flashT >= flashDur)
                {
                    afterPending = false;
                    vigFrom = afterTarget;
                    vigTo = 0f;
                    vigT = 0f;
                    vigDur = Mathf.Max(0.05f, afterFade);
                }

                float v = CurrentVignette();
                // The flash decays linearly from its peak to zero over flashDur, e.g. 0.42 at the
                // start and 0.21 after 0.07 s.
                float fl = flashT < flashDur ? flash * (1f - flashT / flashDur) : 0f;
                bool show = (v > 0.003f || fl > 0.003f) && quad != null && cam != null;
                if (mr != null)
                {
                    if (mr.enabled != show) mr.enabled = show;
                    if (show)
                    {
                        // flash = near-white wash; vignette = dark tint over the falloff texture
                        Color c = fl > 0.003f ? new Color(1f, 0.97f, 0.92f, fl) : new Color(0.012f, 0.012f, 0.03f, v);
                        mat.color = c;
                        mat.mainTexture = fl > 0.003f ? (Texture)Texture2D.whiteTexture : vignetteTex;
                    }
                }

                // cosmetic cut lines come due
                float now = Time.time;
                // Walks backwards so RemoveAt does not skip the element that follows a removed
                // one.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    if (pending[i].at > now) continue;
                    var pc = pending[i];
                    pending.RemoveAt(i);
                    KatanaJudgmentCut.CosmeticLine(pc.a, pc.b, QuadDepth, 0.1f, 0.32f, 0.07f, 0.022f, ink, core, false);
                }

                // The runner only stays enabled while there is something to show or wait for, so
                // an idle runner costs no frame updates.
                if (!show && pending.Count == 0 && !afterPending)
                    enabled = false;  // nothing left to draw this session
            }
            catch (Exception ex)
            {
                LogOnce("tick", ex);
                // After any error the runner resets and goes idle instead of throwing again every
                // frame.
                Clear();
                enabled = false;
            }
        }

        private void Build()
        {
            try
            {
                // first supported unlit shader wins; transparency is driven per-frame
                Shader sh = null;
                string[] names = { "Sprites/Default", "Universal Render Pipeline/Unlit", "Unlit/Transparent" };
                foreach (var nm in names)
                {
                    sh = Shader.Find(nm);
                    // An unsupported shader counts as missing; if none of the three works, no quad
                    // is built and every effect on the runner does nothing.
                    if (sh != null && sh.isSupported) break;
                    sh = null;
                }
                if (sh == null) return;

                mat = new Material(sh) { name = "[Katana] iaido vignette", hideFlags = HideFlags.HideAndDontSave };
                // screen overlay: never writes depth, always passes the depth test
                if (mat.HasProperty("_ZWrite")) mat.SetFloat("_ZWrite", 0f);
                if (mat.HasProperty("_ZTest")) mat.SetFloat("_ZTest", (float)CompareFunction.Always);
                // 4010 puts it after the standard overlay queue (4000), so it draws over other
                // transparent geometry.
                mat.renderQueue = 4010;  // just past the overlay queue

                if (vignetteTex == null) vignetteTex = MakeVignette(64);
                mat.mainTexture = vignetteTex;

                quad = new GameObject("[Katana] iaido vignette") { hideFlags = HideFlags.HideAndDontSave };
                var mf = quad.AddComponent<MeshFilter>();
                mf.sharedMesh = QuadMesh();
                mr = quad.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                mr.enabled = false;
            }
            catch (Exception ex) { LogOnce("build", ex); quad = null; }
        }

        /// <summary>A camera-space quad at <see cref="QuadDepth"/>, sized from a 55° angle
        /// and generously overscanned so a FOV bump never leaves a corner bare.</summary>
        private static Mesh QuadMesh()
        {
            // At a depth of 0.035 the half height is 0.035 × tan 55° ≈ 0.050; the half width is
            // 2.2 times that, ≈ 0.110.
            float halfH = QuadDepth * Mathf.Tan(55f * Mathf.Deg2Rad);
            float halfW = halfH * 2.2f;  // wide aspect + overscan
            var m = new Mesh { name = "[Katana] iaido vignette", hideFlags = HideFlags.HideAndDontSave };
            m.vertices = new[]
            {
                new Vector3(-halfW, -halfH, 0f), new Vector3(-halfW, halfH, 0f),
                new Vector3(halfW, halfH, 0f), new Vector3(halfW, -halfH, 0f),
            };
            m.uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
            m.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            // Both windings are listed so the quad is visible whatever the shader's cull mode.
            m.triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 2, 1, 0, 3, 2 };  // front + back (either winding)
            // Explicit bounds with some depth keep the flat quad from being culled against the
            // camera.
            m.bounds = new Bounds(Vector3.zero, new Vector3(halfW * 2f, halfH * 2f, 0.2f));
            return m;
        }

        /// <summary>Radial falloff texture: faint (0.18) at the centre until the darken band
        /// (from 0.28 of the half-size), smoothstepped to opaque at 0.9. Built once,
        /// hide-and-don't-save, shared. Alpha-only — the material tints it.</summary>
        private static Texture2D MakeVignette(int n)
        {
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = "[Katana] iaido vignette", wrapMode = TextureWrapMode.Clamp };
            tex.hideFlags = HideFlags.HideAndDontSave;
            var px = new Color[n * n];
            const float innerEdge = 0.28f;
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // Maps the pixel centre to the −1..1 range, so corners reach a distance of
                    // about 1.41 and clamp fully dark.
                    float fx = (x + 0.5f) / n * 2f - 1f;
                    float fy = (y + 0.5f) / n * 2f - 1f;
                    float dist = Mathf.Sqrt(fx * fx + fy * fy);
                    // Pixels inside 0.28 stay at the 0.18 floor; the ramp spans 0.62, so it
                    // reaches full alpha at 0.90 from the centre.
                    float t = Mathf.Clamp01((dist - innerEdge) / 0.62f);
                    t = 0.18f + 0.82f * (t * t * (3f - 2f * t));  // smoothstep ramp
                    px[y * n + x] = new Color(1f, 1f, 1f, t);
                }
            }
            tex.SetPixels(px);
            tex.Apply(false, false);
            return tex;
        }
    }
}
