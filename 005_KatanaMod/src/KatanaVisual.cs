/*
 * Builds a procedural katana and attaches it under a gun's model in place of the gun's own
 * renderers. The four meshes (blade, handle core, wrap cord, fittings) are generated once and held
 * in static fields. Albedo and gloss textures are painted per part and cached per colour
 * configuration. Materials are cloned from the best-scoring material on the gun, or made from a
 * URP Lit/Unlit shader when none qualifies. Build creates the model with its renderers, a "tip"
 * child for the slash trail and named anchors; DressCatalog hides the gun's renderers, builds the
 * model, aligns it with the muzzle and stores the new renderers on the gun. The same geometry
 * functions feed the meshes, the texture layouts and the icon data returned by GetIconParts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace KatanaMod
{
    /// <summary>
    /// Procedural katana model that stands in for the held gun: meshes, painted
    /// textures, materials cloned from the gun's own material, a slash trail and an
    /// icon. Local +Z runs from the pommel to the tip, the blade's back faces +Y.
    /// </summary>
    internal static class KatanaVisual
    {
        /// <summary>
        /// IsOurs looks for this exact object name among a transform's ancestors, so FirstRenderer,
        /// Collect and PickStyleMaterial can skip the katana's own renderers; a root with another
        /// name would be taken for part of the gun.
        /// </summary>
        public const string RootName = "[Katana] model";

        // ---------------- geometry ----------------

        internal const float PommelStart = -0.224f;
        /// <summary>
        /// Axial positions in metres along local Z. HandlePoint clamps every z into
        /// HandleStart..HandleEnd, and HandleV turns these two ends into the wrap coordinate range
        /// of the handle core and cord.
        /// </summary>
        internal const float HandleStart = -0.200f;   // wrapped handle start
        internal const float HandleEnd = 0.054f;
        /// <summary>
        /// The collar starts 0.004 before HandleEnd, so its lathe band covers the end of the handle
        /// core.
        /// </summary>
        internal const float CollarStart = 0.050f;    // collar band
        internal const float CollarEnd = 0.068f;

        /// <summary>
        /// The guard spans 0.0705..0.0815, and TsubaZ (0.076) is its middle. The two seppa lathes
        /// fill CollarEnd..GuardStart and GuardEnd..HabakiStart.
        /// </summary>
        internal const float GuardStart = 0.0705f;
        internal const float GuardEnd = 0.0815f;
        /// <summary>
        /// The habaki is 0.0375 long, the same span BuildHabaki divides by to spread its texture v
        /// over the brass strip.
        /// </summary>
        internal const float HabakiStart = 0.0840f;
        internal const float HabakiEnd = 0.1215f;

        /// <summary>
        /// The blade base lies inside the habaki span (0.084..0.1215), so the sleeve hides where
        /// the blade starts.
        /// </summary>
        internal const float BladeStart = 0.086f;     // blade base
        internal const float BladeLength = 0.760f;    // nagasa (axial)
        internal const float TipLength = 0.056f;      // kissaki

        /// <summary>
        /// BladeFrame's kissaki branch reaches this z at k = 1: 0.846 + 0.056 = 0.902.
        /// </summary>
        public const float TipZ = 0.902f;             // BladeStart + BladeLength + TipLength

        /// <summary>
        /// BladeFrame raises the back by Sori·t², a quadratic curve that is flat at the base and
        /// steepest at the end of the nagasa.
        /// </summary>
        internal const float Sori = 0.026f;           // rise of the back at the end of the nagasa
        /// <summary>
        /// Section height is lerped from base to end over t in 0..1. At t = 1 the back sits at Sori
        /// + h/2 = 0.026 + 0.0145 = 0.0405, the value the kissaki branch starts from.
        /// </summary>
        internal const float BladeHeightBase = 0.037f;
        internal const float BladeHeightEnd = 0.029f;
        /// <summary>
        /// These are full thicknesses at the ridge. BladeSurface multiplies them by
        /// SectionHalfWidth, which peaks at 0.5, so the half thickness at the base ridge is
        /// 0.00525.
        /// </summary>
        internal const float BladeThickBase = 0.0105f;
        internal const float BladeThickEnd = 0.0068f;

        // tsuba
        internal const float TsubaRX = 0.045f;        // half-axis along X
        /// <summary>
        /// TsubaRY is also the Y of the tsuba anchor. SpinePose uses it as the factor 2·Sori, which
        /// has the same value, 0.052.
        /// </summary>
        internal const float TsubaRY = 0.052f;        // half-axis along Y
        /// <summary>
        /// TsubaShape takes up to this fraction off the radius. The dent is deepest where cos(4θ) =
        /// −1, at 45°, 135°, 225° and 315°, giving a radius factor of 0.93 there and 1 at 0° and
        /// 90°.
        /// </summary>
        internal const float TsubaDent = 0.070f;      // dent depth, fraction of the local radius
        /// <summary>
        /// Both thresholds are in rho, the radius relative to the dented outline. The plate runs
        /// inside 0.86, the raised rim from 0.86 to 0.965, and the bevel down to the edge at 1.
        /// </summary>
        internal const float TsubaRimRho = 0.86f;     // rim band begins
        internal const float TsubaBevelRho = 0.965f;  // outer bevel begins
        /// <summary>
        /// Rim (0.0055) is thicker than the plate (0.0035), so the rim stands proud of the plate on
        /// both faces; the outer edge (0.0045) is thinner again, which gives the bevel its slope.
        /// </summary>
        private const float TsubaPlateHalf = 0.0035f; // half thickness of the plate
        private const float TsubaRimHalf = 0.0055f;   // half thickness across the rim
        private const float TsubaEdgeHalf = 0.0045f;  // half thickness at the outer edge
        /// <summary>
        /// Midpoint of GuardStart and GuardEnd; every tsuba vertex z is measured from here.
        /// </summary>
        private const float TsubaZ = 0.076000005f;    // middle of the guard

        // openings in the tsuba plate
        internal const float HoleRho = 0.70f;         // centre line of the openings
        /// <summary>
        /// With HoleRho 0.70, each opening runs from rho 0.585 to 0.815 at its centre angle, which
        /// stays inside the rim band at 0.86.
        /// </summary>
        internal const float HoleHalfWidth = 0.115f;  // radial half width of each opening
        /// <summary>
        /// TsubaHoleHalf centres the openings at 45° plus multiples of 90° in the parameter angle,
        /// so the four openings fall in the dented diagonals.
        /// </summary>
        internal const float HoleHalfAngle = 25f;     // each opening spans 50 degrees

        /// <summary>
        /// 72 segments make 5° steps, so each 50° opening spans ten segments, and its end angles
        /// (20°, 70°, …) land exactly where the half width is zero.
        /// </summary>
        private const int TsubaSegments = 72;         // segments around the tsuba

        // the wrapped handle's core is an oval
        private const float CoreRX = 0.0152f;   // half-axis along X
        /// <summary>
        /// Half-axes of the bare handle before Waist narrows it; the menuki and wrap cord are
        /// placed relative to this oval.
        /// </summary>
        private const float CoreRY = 0.0182f;   // half-axis along Y

        // wrap cord
        private const float RibbonBase = 0.0015f;   // cord height above the core
        /// <summary>
        /// Cord height above the core swings between RibbonBase − RibbonWeave and RibbonBase +
        /// RibbonWeave (0.0009..0.0021) as BuildWrap weaves the strands over and under each other.
        /// </summary>
        private const float RibbonWeave = 0.0006f;  // over/under weave depth

        // pommel cap and collar
        private const float CapRX = 0.0186f;
        /// <summary>
        /// Radius factors in the pommel and collar lathe profiles multiply these half-axes; 1.05 on
        /// the collar lip gives 0.0195 by 0.0227.
        /// </summary>
        private const float CapRY = 0.0216f;
        // seppa in front of and behind the guard
        private const float SeppaRX = 0.0205f;
        private const float SeppaRY = 0.0262f;

        // ---------------- attachment anchors ----------------
        internal const string AnchorTsuba = "anchor_tsuba";
        internal const string AnchorPommel = "anchor_pommel";
        /// <summary>Anchor on the blade's back; posed by <see cref="SpinePose"/>.</summary>
        internal const string AnchorSpine = "anchor_spine";
        internal const string AnchorBlade = "anchor_blade";

        // ---------------- wrap layout ----------------
        private const int WrapBands = 7;
        private const float WrapMargin = 0.004f;
        private const float WrapSpan = 0.246f;
        private const float WrapPitch = 0.035142858f;
        private const float WrapV0 = -0.17842858f;

        // fittings texture: two strip rows at the bottom, the tsuba disc above
        internal const float StripRowHeight = 0.125f;
        internal const float DiscCenterV = 0.635f;
        /// <summary>
        /// DiscScale converts metres to UV. The tsuba's 0.052 half height becomes 0.343 in v, so
        /// the disc spans v 0.292..0.978 and stays clear of the strip rows.
        /// </summary>
        internal const float DiscScale = 6.6f;

        /// <summary>
        /// Equals 1 + TipLength / BladeLength, the t at which BladeFrame's k reaches 1 and the
        /// section collapses to the point.
        /// </summary>
        internal const float TipT = 1.0736842f;       // blade fraction of the kissaki point
        /// <summary>
        /// These equal SectionU[2] and SectionU[1], so PaintBlade's ridge line and back band sit
        /// exactly on the mesh creases at those profile points.
        /// </summary>
        internal const float RidgeU = 0.28f;          // shinogi line across the section
        internal const float MuneU = 0.05f;           // back edge across the section

        // section profile: u across the blade (0 = back, 1 = edge), x = half thickness fraction
        private static readonly float[] SectionU = { 0f, 0.05f, 0.28f, 0.62f, 1f };
        private static readonly float[] SectionX = { 0f, 0.4f, 0.5f, 0.31f, 0f };

        // section ring: profile point, side and smoothing group of each segment
        private static readonly int[] SecIndex = { 0, 1, 2, 3, 4, 3, 2, 1 };
        private static readonly float[] SecSide = { 1f, 1f, 1f, 1f, 1f, -1f, -1f, -1f };
        /// <summary>
        /// Smoothing group of the segment from point j to j+1. The two segments below the ridge on
        /// each side share a group and smooth together; every other face has its own group, so
        /// Smooth keeps a hard crease at the ridge and along the back.
        /// </summary>
        private static readonly int[] SecGroup = { 1, 2, 3, 3, 6, 6, 5, 4 };

        // ---------------- materials: clones of the gun's own material ----------------
        private static readonly Dictionary<string, Material> materialCache = new Dictionary<string, Material>();
        private static readonly Dictionary<string, Texture2D> textureCache = new Dictionary<string, Texture2D>();

        /// <summary>
        /// FindAlbedoProp returns the first of these the material has, even if no texture is
        /// assigned there.
        /// </summary>
        private static readonly string[] AlbedoProps = { "_BaseMap", "_MainTex", "_Albedo", "_BaseColorMap", "_MainTexture", "_Texture" };
        private static readonly string[] TintProps = { "_Color", "_BaseColor", "_Tint", "_MainColor" };
        private static readonly string[] ShadowProps = { "_ShadowColor", "_ShadeColor", "_1st_ShadeColor" };
        /// <summary>
        /// SetupToon clears these exact slots on the clone. IsStrip also matches them, plus any
        /// slot whose name contains a StripWords entry but no KeepWords entry.
        /// </summary>
        private static readonly string[] StripTextures =
        {
            "_BumpMap", "_NormalMap", "_DetailAlbedoMap", "_DetailNormalMap", "_EmissionMap",
            "_MaskMap", "_OcclusionMap", "_MetallicGlossMap",
        };
        private static readonly string[] StripWords = { "Bump", "Normal", "Detail", "Emission", "Emissive", "Mask", "Occlusion", "MetallicGloss", "Parallax", "Height" };
        /// <summary>
        /// Ramp, toon and shade lookup maps carry the shader's look, so slots whose names contain
        /// these words are neither stripped nor chosen as the albedo.
        /// </summary>
        private static readonly string[] KeepWords = { "Ramp", "Toon", "LUT", "Shade", "Gradient", "Hatch", "Noise" };
        private static readonly string[] SpecWords = { "Specular", "SpecMap", "SpecGloss" };
        /// <summary>
        /// Only LogShader reads this list, to report which common properties the gun material has.
        /// </summary>
        private static readonly string[] ProbeProps =
        {
            "_Color", "_BaseColor", "_MainColor", "_Tint",
            "_ShadowColor", "_ShadeColor", "_1st_ShadeColor", "_2nd_ShadeColor",
            "_SpecularColor", "_SpecColor", "_Smoothness", "_Glossiness", "_Metallic", "_HueShift", "_Overheat", "_OverheatColor",
            "_EmissionColor", "_RimColor", "_RimPower",
            "_OutlineColor", "_OutlineWidth", "_Outline",
            "_ShadowThreshold", "_ShadowSoftness", "_ShadowStrength",
            "_Cutoff", "_Surface", "_Cull", "_ZWrite", "_SrcBlend", "_DstBlend",
        };
        /// <summary>
        /// ScoreStyle subtracts 6 once when the material or shader name contains any of these,
        /// lowercased, so effect materials lose to the gun body.
        /// </summary>
        private static readonly string[] FxWords =
        {
            "holo", "screen", "glass", "glow", "particle", "emissive", "lens", "sight", "laser", "trail", "decal", "fx", "flash",
        };

        /// <summary>
        /// Each flag makes its log message appear once per process. searchedShader also means
        /// FindLit keeps its first result, including a null one, and never searches again.
        /// </summary>
        private static bool loggedShader;
        private static bool loggedFallback;
        private static Shader litShader;
        private static bool searchedShader;
        private static Material trailMat;

        /// <summary>
        /// Every SetupToon call overwrites this with the ratio of its source material, so it
        /// reflects the most recent material built. ToonShadowColor reads it, and its default
        /// matches SourceShadowRatio's fallback.
        /// </summary>
        internal static float ToonShadowRatio { get; private set; } = 0.62f;

        // ---------------- meshes ----------------

        private static Mesh bladeMesh;
        /// <summary>
        /// Built once by EnsureMeshes and shared by every katana instance, so changing a mesh here
        /// changes all of them.
        /// </summary>
        private static Mesh handleMesh;
        private static Mesh wrapMesh;
        private static Mesh fittingsMesh;

        // ---------------- construction ----------------

        /// <summary>
        /// Builds the katana under <paramref name="parent"/> and returns its root. The
        /// renderers take the given shadow mode and copy receive-shadows and the
        /// rendering layer mask from <paramref name="styleSource"/>.
        /// </summary>
        public static Transform Build(Transform parent, int layer, Renderer styleSource, ShadowCastingMode shadows)
        {
            // The meshes must exist before AddPart assigns them; after the first build this only
            // checks bladeMesh.
            EnsureMeshes();

            Transform root = new GameObject(RootName).transform;
            root.SetParent(parent, false);
            root.gameObject.layer = layer;

            // PickStyleMaterial may return null; PartMaterial then builds a fallback material and
            // does not clone.
            Material blade = PickStyleMaterial(styleSource);       // gun material to copy the look from (if any)
            // Repeated builds with the same shader, keywords, colours and glow setting get the
            // same cached material objects.
            Material bladeMat = PartMaterial(Part.Blade, blade);
            Material handleMat = PartMaterial(Part.Handle, blade);
            Material fittingsMat = PartMaterial(Part.Fittings, blade);

            AddPart(root, "blade", bladeMesh, bladeMat, layer, styleSource, shadows);
            AddPart(root, "handle", handleMesh, handleMat, layer, styleSource, shadows);
            // The wrap cord uses the handle material; its UVs are placed so the cord texels of the
            // handle texture fall on the cord mesh.
            AddPart(root, "wrap", wrapMesh, handleMat, layer, styleSource, shadows);
            AddPart(root, "fittings", fittingsMesh, fittingsMat, layer, styleSource, shadows);

            // AddTrail finds this child by the name "tip", and the trail follows TrailPoint, just
            // behind the kissaki.
            Transform tip = new GameObject("tip").transform;
            tip.SetParent(root, false);
            tip.localPosition = TrailPoint;
            tip.gameObject.layer = layer;

            AddAnchor(root, AnchorTsuba,  new Vector3(0f, TsubaRY, TsubaZ), Quaternion.identity, layer);
            // LookRotation(up, back) makes the anchor's forward +Y and its up −Z, turned away from
            // the blade.
            AddAnchor(root, AnchorPommel, new Vector3(0f, 0f, PommelStart), Quaternion.LookRotation(Vector3.up, Vector3.back), layer);
            Vector3 spinePos; Quaternion spineRot;
            // Places the spine anchor on the back at 35% of the nagasa, oriented along the curve
            // there.
            SpinePose(0.35f, out spinePos, out spineRot);
            AddAnchor(root, AnchorSpine, spinePos, spineRot, layer);
            // z 0.466 is BladeStart + BladeLength / 2, the middle of the nagasa; y 0.0065 is a
            // fixed height.
            AddAnchor(root, AnchorBlade, new Vector3(0f, 0.0065f, 0.466f), Quaternion.identity, layer);

            return root;
        }

        private static void AddAnchor(Transform root, string name, Vector3 pos, Quaternion rot, int layer)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(root, false);
            t.localPosition = pos;
            t.localRotation = rot;
            t.gameObject.layer = layer;
        }

        /// <summary>Pose on the blade's back at fraction t of the blade length
        /// (0 = blade base, 1 = end of the nagasa).</summary>
        internal static void SpinePose(float t, out Vector3 pos, out Quaternion rot)
        {
            // t is clamped, so the pose never enters the kissaki, where BladeFrame uses different
            // formulas.
            t = Mathf.Clamp01(t);
            // u = 0 is the back point of the section, which has zero half width, so the side
            // argument has no effect.
            pos = BladeSurface(t, 0f, 1f, 0f);
            // hb is the slope of the back height per unit t: 2·Sori·t plus half of dh/dt, (0.029 −
            // 0.037)/2 = −0.004. TsubaRY stands in for 2·Sori because both are 0.052.
            float hb = TsubaRY * t - 0.0040000007f;
            // dz/dt is BladeLength, so (0, hb, BladeLength) is the tangent of the back curve. At t
            // = 0.35 that is (0, 0.0142, 0.76).
            Vector3 dir = new Vector3(0f, hb, BladeLength).normalized;
            rot = Quaternion.LookRotation(dir, Vector3.up);
        }

        internal static Vector3 TipPoint
        {
            // At TipT BladeFrame gives top = bottom = 0.03853 and zero thickness, so every u
            // yields the same point, (0, 0.0385, 0.902).
            get { return BladeSurface(TipT, 0.5f, 1f, 0f); }
        }

        internal static Vector3 TrailPoint
        {
            // t = 1.0473684 gives k ≈ 0.643 in the kissaki, z = 0.882, so the trail point is 0.02
            // behind the point at mid-height of the section.
            get { return BladePoint(1.0473684f, 0.5f); }
        }

        // ---------------- the blade's section frame and surface ----------------

        /// <summary>Axial position, back height, section height and thickness at blade
        /// fraction t; t above 1 lies in the kissaki.</summary>
        internal static void BladeFrame(float t, out float z, out float top, out float h, out float w)
        {
            // Over the nagasa (t ≤ 1) z, height and thickness change linearly and the back follows
            // the Sori parabola.
            if (t <= 1f)
            {
                // Negative t is clamped to the base, which BuildHabaki relies on for HabakiStart,
                // which lies just in front of BladeStart.
                t = Mathf.Max(0f, t);
                z = BladeStart + t * BladeLength;
                h = Mathf.Lerp(BladeHeightBase, BladeHeightEnd, t);
                w = Mathf.Lerp(BladeThickBase, BladeThickEnd, t);
                // top is the back's y. For example, t = 0 gives 0.0185 and t = 1 gives 0.026 +
                // 0.0145 = 0.0405.
                top = Sori * t * t + h * 0.5f;
                return;
            }

            // kissaki: continues the end slope, the back drops and the edge sweeps up to the point
            float k = Mathf.Clamp01((t - 1f) * BladeLength / TipLength);
            // k runs 0..1 as t goes from 1 to TipT. The factor 0.06842106 is 2·Sori / BladeLength,
            // the slope of the Sori curve at t = 1 per metre of z, so both back and edge keep
            // rising at that slope.
            float rise = 0.06842106f * k * TipLength;
            // topEnd and bottomEnd are the back (0.0405) and edge (0.0405 − 0.029) at t = 1, so
            // the kissaki joins the nagasa without a step.
            float topEnd = 0.0405f;
            float bottomEnd = 0.011500001f;
            // 0.846 is BladeStart + BladeLength.
            z = 0.846f + k * TipLength;
            // The back drops by up to 0.0058 and the edge rises by up to 0.0232; at k = 1 both
            // reach 0.0347 plus the rise, so h becomes zero at the point.
            top = topEnd + rise - 0.0058f * Mathf.Pow(k, 2.5f);
            float bottom = bottomEnd + rise + 0.0232f * Mathf.Pow(k, 1.6f);
            h = top - bottom;
            // Thickness falls to zero at k = 1, which closes the section at the point.
            w = BladeThickEnd * Mathf.Pow(1f - k, 0.7f);
        }

        /// <summary>
        /// Linear interpolation between the SectionU/SectionX pairs. For example, u = 0.45 lies
        /// halfway between 0.28 and 0.62, giving lerp(0.5, 0.31, 0.5) = 0.405.
        /// </summary>
        internal static float SectionHalfWidth(float u)
        {
            u = Mathf.Clamp01(u);
            for (int i = 1; i < SectionU.Length; i++)
            {
                if (u <= SectionU[i])
                    return Mathf.Lerp(SectionX[i - 1], SectionX[i], (u - SectionU[i - 1]) / (SectionU[i] - SectionU[i - 1]));
            }
            return 0f;
        }

        /// <summary>
        /// Maps a section coordinate to a point: y steps down from the back by u·h, and x is the
        /// profile half width scaled by thickness, pushed outward by lift and mirrored by side
        /// (±1).
        /// </summary>
        internal static Vector3 BladeSurface(float t, float u, float side, float lift)
        {
            BladeFrame(t, out float z, out float top, out float h, out float w);
            float half = SectionHalfWidth(u) * w;
            return new Vector3(side * (half + lift), top - Mathf.Clamp01(u) * h, z);
        }

        /// <summary>
        /// Same height mapping as BladeSurface but on the centre plane, x = 0. It serves as the
        /// blade axis for inside points and the habaki.
        /// </summary>
        internal static Vector3 BladePoint(float t, float u)
        {
            BladeFrame(t, out float z, out float top, out float h, out _);
            return new Vector3(0f, top - Mathf.Clamp01(u) * h, z);
        }

        /// <summary>
        /// Texture v along the blade: 0.816 is BladeLength + TipLength, so v runs 0..1 from base to
        /// point, and the end of the nagasa lands at 0.76 / 0.816 ≈ 0.9314.
        /// </summary>
        internal static float BladeV(float t)
        {
            BladeFrame(t, out float z, out _, out _, out _);
            return (z - BladeStart) / 0.816f;
        }

        /// <summary>
        /// Each part gets its own child with a MeshFilter and MeshRenderer on the model's layer.
        /// </summary>
        private static void AddPart(Transform root, string name, Mesh mesh, Material mat, int layer, Renderer styleSource, ShadowCastingMode shadows)
        {
            GameObject go = new GameObject(name) { layer = layer };
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = mat;
            // A null material (no usable shader) disables the renderer, so the part stays
            // invisible instead of drawing with a missing material.
            if (mat == null)
                renderer.enabled = false;
            renderer.shadowCastingMode = shadows;
            // Without a style source, receiving shadows defaults to on and the rendering layer
            // mask keeps its default.
            renderer.receiveShadows = styleSource == null || styleSource.receiveShadows;
            if (styleSource != null)
                renderer.renderingLayerMask = styleSource.renderingLayerMask;
        }

        /// <summary>
        /// Returns null when the trail is turned off in config, when the root has no "tip" child,
        /// or when no trail shader is available.
        /// </summary>
        public static TrailRenderer AddTrail(Transform root, int layer, uint renderingLayerMask)
        {
            if (!KatanaPlugin.ShowTrail.Value)
                return null;
            Transform tip = root.Find("tip");
            if (tip == null)
                return null;
            Material mat = MakeTrailMaterial();
            if (mat == null)
                return null;

            TrailRenderer trail = tip.gameObject.AddComponent<TrailRenderer>();
            trail.sharedMaterial = mat;
            // A 0.11 s lifetime keeps the trail short, and a new point is added only after the tip
            // moves 0.02.
            trail.time = 0.11f;
            trail.minVertexDistance = 0.02f;
            trail.alignment = LineAlignment.View;
            trail.widthMultiplier = 1f;
            // The width tapers from 0.075 at the newest point to 0 at the oldest.
            trail.widthCurve = new AnimationCurve(new Keyframe(0f, 0.075f), new Keyframe(1f, 0f));
            Color color = KatanaPlugin.TrailColor.Value;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(color, 0f), new GradientColorKey(color, 1f) },
                new[] { new GradientAlphaKey(color.a, 0f), new GradientAlphaKey(0f, 1f) });
            trail.colorGradient = gradient;
            trail.shadowCastingMode = ShadowCastingMode.Off;
            trail.receiveShadows = false;
            trail.renderingLayerMask = renderingLayerMask;
            // The trail starts not emitting; the caller has to switch emitting on for it to draw.
            trail.emitting = false;
            trail.gameObject.layer = layer;
            return trail;
        }

        public static void DressCatalog(Gun gun)
        {
            if (gun == null)
                return;
            // The katana is parented to GunModel when there is one, otherwise to the gun's own
            // transform.
            Transform model = gun.GunModel != null ? gun.GunModel : gun.transform;
            Renderer style = FirstRenderer(model);
            // A null cache makes HideRenderers collect and disable every renderer under the model
            // and magazine transforms.
            HideRenderers(gun, null);
            // The model takes the layer and shadow mode of the first gun renderer so it is drawn
            // like the gun. Without one it takes the model's layer and casts shadows.
            Transform root = Build(model,
                style != null ? style.gameObject.layer : model.gameObject.layer,
                style,
                style != null ? style.shadowCastingMode : ShadowCastingMode.On);
            // Aligns the new root with the barrel direction and applies the configured world
            // scale.
            PlaceAlongMuzzle(gun, model, root);

            List<Renderer> renderers = new List<Renderer>();
            foreach (MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Only renderers that AddPart left enabled (that is, with a material) are passed
                // on.
                if (r.enabled && r.GetComponent<MeshFilter>() != null)
                    renderers.Add(r);
            }
            if (renderers.Count > 0)
                KatanaRegistry.SetMember(gun, "skinRenderers", renderers.ToArray());
        }

        public static void PlaceAlongMuzzle(Gun gun, Transform model, Transform root)
        {
            if (root == null)
                return;
            // When no model is given, the root's parent serves as the model frame.
            if (model == null)
                model = root.parent;
            // Without a frame or gun the root keeps identity local pose and only the scale is set.
            if (model == null || gun == null)
            {
                root.localPosition = Vector3.zero;
                root.localRotation = Quaternion.identity;
                SetWorldScale(root, KatanaPlugin.ModelScale.Value);
                return;
            }

            Vector3 forward = Vector3.forward;
            Transform firePoint = gun.GunData.firePoint;
            bool fromFirePoint = false;
            // The fire point is used only when it is a descendant of the model and more than 0.05
            // from its origin (0.0025 = 0.05²), so a fire point at the pivot gives no direction.
            if (firePoint != null && firePoint != model && firePoint.IsChildOf(model)
                && (firePoint.position - model.position).sqrMagnitude > 0.0025f)
            {
                fromFirePoint = true;
                // The direction from the model origin to the fire point, in model space, becomes
                // the blade's forward.
                Vector3 local = model.InverseTransformPoint(firePoint.position);
                if (local.sqrMagnitude > 1e-10f)
                    forward = local.normalized;
            }
            // Without a usable fire point, the gun's forward, expressed in model space, is used
            // when the model sits below the gun; otherwise forward stays local +Z.
            if (!fromFirePoint && model != gun.transform && model.IsChildOf(gun.transform))
            {
                Vector3 gunForward = model.InverseTransformDirection(gun.transform.forward);
                if (gunForward.sqrMagnitude > 1e-10f)
                    forward = gunForward.normalized;
            }

            Vector3 up = model.InverseTransformDirection(gun.transform.up);
            // When the gun's up is degenerate or within about 18° of forward (|dot| > 0.95), local
            // +Y is used, or +X when forward itself is nearly vertical.
            if (up.sqrMagnitude < 1e-10f || Mathf.Abs(Vector3.Dot(up.normalized, forward)) > 0.95f)
                up = Mathf.Abs(forward.y) < 0.9f ? Vector3.up : Vector3.right;

            // The extra Euler(−10, 0, 0) pitches the blade 10° from forward toward the up
            // direction.
            root.localRotation = Quaternion.LookRotation(forward, up) * Quaternion.Euler(-10f, 0f, 0f);
            root.localPosition = Vector3.zero;
            SetWorldScale(root, KatanaPlugin.ModelScale.Value);
        }

        /// <summary>
        /// Sets a local scale that yields the given world scale. Only the parent's absolute X lossy
        /// scale is used, so a non-uniform parent scale is not undone. For example, parent 0.5 and
        /// world 1 give local 2.
        /// </summary>
        public static void SetWorldScale(Transform root, float worldScale)
        {
            Transform parent = root.parent;
            float parentScale = parent != null ? Mathf.Abs(parent.lossyScale.x) : 1f;
            // Parent scales near zero are treated as 1 to avoid a huge or infinite local scale.
            if (parentScale < 0.0001f)
                parentScale = 1f;
            root.localScale = Vector3.one * (worldScale / parentScale);
        }

        /// <summary>
        /// Returns the first mesh or skinned renderer below t, including inactive ones, that is not
        /// part of a katana model.
        /// </summary>
        public static Renderer FirstRenderer(Transform t)
        {
            if (t == null)
                return null;
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
            {
                if ((r is MeshRenderer || r is SkinnedMeshRenderer) && !IsOurs(r.transform))
                    return r;
            }
            return null;
        }

        /// <summary>
        /// Walks from t up through every ancestor, so any object under a katana root counts as
        /// ours.
        /// </summary>
        public static bool IsOurs(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                if (t.name == RootName)
                    return true;
            }
            return false;
        }

        public static void HideRenderers(Gun gun, List<Renderer> cache)
        {
            // A non-empty cache is trusted as the full list: only its entries are disabled, with
            // no new search.
            if (cache != null && cache.Count > 0)
            {
                for (int i = 0; i < cache.Count; i++)
                {
                    if (cache[i] != null && cache[i].enabled)
                        cache[i].enabled = false;
                }
                return;
            }

            // An empty cache list is filled here and kept, so the next call takes the fast path
            // above; a null cache uses a temporary list. This path reads gun members, so it needs
            // a non-null gun.
            List<Renderer> list = cache ?? new List<Renderer>();
            Collect(gun.GunModel, list);
            Collect(gun.MagModel, list);
            // The extra magazine transform is read by name through KatanaRegistry and collected
            // only when it is a Transform.
            Transform mag1 = KatanaRegistry.GetMember(gun, "mag1Model") as Transform;
            if (mag1 != null)
                Collect(mag1, list);
            foreach (Renderer r in list)
            {
                if (r != null)
                    r.enabled = false;
            }
        }

        private static void Collect(Transform t, List<Renderer> list)
        {
            if (t == null)
                return;
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
            {
                // Skips katana renderers and duplicates, so shared transforms such as a magazine
                // under the gun model are listed once.
                if (!IsOurs(r.transform) && !list.Contains(r))
                    list.Add(r);
            }
        }

        /// <summary>
        /// Picks the highest-scoring material on the style renderer. If that scores below 2
        /// (neither a shadow-colour property nor an albedo texture), it also scans up to 48 other
        /// mesh renderers under the same parent.
        /// </summary>
        private static Material PickStyleMaterial(Renderer styleSource)
        {
            if (styleSource == null)
                return null;

            Material best = null;
            int bestScore = int.MinValue;
            try
            {
                foreach (Material m in styleSource.sharedMaterials)
                {
                    int score = ScoreStyle(m);
                    if (score > bestScore)
                    {
                        best = m;
                        bestScore = score;
                    }
                }
                // A score of 2 or more means the material offers at least an albedo texture, so
                // the wider search is skipped.
                if (bestScore < 2)
                {
                    Transform scope = styleSource.transform.parent != null ? styleSource.transform.parent : styleSource.transform;
                    int visited = 0;
                    foreach (Renderer r in scope.GetComponentsInChildren<Renderer>(true))
                    {
                        if (!(r is MeshRenderer) || r == styleSource || IsOurs(r.transform))
                            continue;
                        // The counter only counts renderers that pass the filter, which caps the
                        // scan at 48 candidates on large hierarchies.
                        if (++visited > 48)
                            break;
                        foreach (Material m in r.sharedMaterials)
                        {
                            int score = ScoreStyle(m);
                            if (score > bestScore)
                            {
                                best = m;
                                bestScore = score;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // On an exception the best material found so far is still used.
                KatanaPlugin.Logger?.LogWarning("[Katana] style material scan failed: " + e.Message);
            }
            // A best score of −10 or less means a transparent-queue material (−20) or no usable
            // shader at all (int.MinValue), so the caller falls back instead of cloning it.
            if (bestScore <= -10)
                return null;
            return best;
        }

        /// <summary>
        /// For example, an opaque material with _ShadowColor and an albedo texture scores 4 + 2 =
        /// 6; the same material in queue 3000 named with "glow" scores 6 − 20 − 6 = −20. Null
        /// materials and unusable shaders score int.MinValue and never win.
        /// </summary>
        private static int ScoreStyle(Material m)
        {
            if (m == null || !UsableShader(m.shader))
                return int.MinValue;
            int score = 0;
            // Queues above 2450 (Unity's AlphaTest value) count as non-opaque and take a heavy
            // penalty.
            if (m.renderQueue > 2450)
                score -= 20;
            if (m.HasProperty("_ShadowColor"))
                score += 4;
            if (FindAlbedoProp(m, out Texture albedo) != null && albedo != null)
                score += 2;
            string text = (m.name + " " + m.shader.name).ToLowerInvariant();
            foreach (string word in FxWords)
            {
                if (text.Contains(word))
                {
                    score -= 6;
                    break;
                }
            }
            return score;
        }

        private static bool UsableShader(Shader s)
        {
            // Rejects null shaders, shaders the platform does not support, and Unity's error
            // shader.
            return s != null && s.isSupported && s.name != "Hidden/InternalErrorShader";
        }

        /// <summary>
        /// Returns the property name to paint the katana albedo into and, through current, the
        /// texture now there.
        /// </summary>
        private static string FindAlbedoProp(Material m, out Texture current)
        {
            current = null;
            foreach (string p in AlbedoProps)
            {
                if (m.HasProperty(p))
                {
                    current = m.GetTexture(p);
                    return p;
                }
            }

            // otherwise the largest texture that is not a detail, spec or ramp map
            string best = null;
            long bestArea = -1L;
            // Falls back to the texture slot with the largest assigned texture, ignoring spec,
            // strip and ramp-like slots.
            foreach (string p in m.GetTexturePropertyNames())
            {
                if (IsSpec(p) || IsStrip(p) || ContainsAny(p, KeepWords))
                    continue;
                Texture tex = m.GetTexture(p);
                long area = tex != null ? (long)tex.width * tex.height : 0L;
                if (area > bestArea)
                {
                    bestArea = area;
                    best = p;
                    current = tex;
                }
            }
            // If no remaining slot holds a texture of positive area, there is no albedo slot and
            // null is returned.
            if (bestArea <= 0L)
                return null;
            return best;
        }

        private static bool ContainsAny(string s, string[] words)
        {
            foreach (string word in words)
            {
                // Case-insensitive substring match, so "Normal" also matches
                // "_DetailNormalMapScale".
                if (s.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        private static bool IsStrip(string p)
        {
            // Keep words override strip words only for names outside the explicit StripTextures
            // list; a listed name is always stripped.
            return Array.IndexOf(StripTextures, p) >= 0 || (ContainsAny(p, StripWords) && !ContainsAny(p, KeepWords));
        }

        private static bool IsSpec(string p)
        {
            return ContainsAny(p, SpecWords);
        }

        /// <summary>
        /// Casting to Color32 quantises each channel to a byte, so config changes smaller than
        /// 1/255 reuse the same cached materials and textures.
        /// </summary>
        private static string ColorKey()
        {
            return string.Format("{0}|{1}|{2}",
                (Color32)KatanaPlugin.BladeColor.Value,
                (Color32)KatanaPlugin.HandleColor.Value,
                (Color32)KatanaPlugin.GuardColor.Value);
        }

        /// <summary>
        /// Returns a cached or new material for one part. Usable gun materials are cloned and
        /// restyled; otherwise a fallback is made. Null is returned only when no shader at all can
        /// be found.
        /// </summary>
        private static Material PartMaterial(Part part, Material source)
        {
            bool usable = source != null && UsableShader(source.shader);
            bool glow = part == Part.Blade && KatanaPlugin.BladeGlow.Value;
            // The key holds shader name and sorted keywords, not property values, so gun materials
            // that differ only in values share one cloned katana material, whichever was cloned
            // first.
            string key = usable ? source.shader.name + "[" + string.Join(" ", SortedKeywords(source)) + "]" : "<fallback>";
            key = string.Format("{0}|{1}|{2}|{3}", key, part, ColorKey(), glow);

            // The cache entry is reused only while the Unity object still exists; a destroyed
            // material compares equal to null and is rebuilt.
            if (materialCache.TryGetValue(key, out Material mat) && mat != null)
                return mat;

            mat = null;
            try
            {
                if (usable)
                {
                    if (!loggedShader)
                    {
                        loggedShader = true;
                        LogShader(source);
                    }
                    // Cloning keeps the gun's shader, keywords and render settings, so the katana
                    // matches the game's shading; SetupToon then replaces textures and colours.
                    mat = new Material(source);
                    SetupToon(mat, part, source, glow);
                }
            }
            catch (Exception e)
            {
                // Any failure during cloning or setup discards the clone and continues with the
                // fallback below.
                KatanaPlugin.Logger?.LogWarning("[Katana] toon material setup failed (" + e.Message + "); using fallback shader.");
                mat = null;
            }

            if (mat == null)
            {
                if (!loggedFallback)
                {
                    loggedFallback = true;
                    string reason = source == null ? "no source material"
                        : source.shader == null ? "null shader"
                        : "shader '" + source.shader.name + "' unsupported";
                    KatanaPlugin.Logger?.LogInfo("[Katana] No usable gun material (" + reason + "); using the URP Lit/Unlit fallback.");
                }
                mat = MakeFallback(part, glow);
            }

            if (mat != null)
            {
                // DontUnloadUnusedAsset keeps the cached material alive through unused-asset
                // unloading, which would otherwise leave destroyed entries in the cache.
                mat.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                materialCache[key] = mat;
            }
            return mat;
        }

        private static string[] SortedKeywords(Material m)
        {
            string[] keywords = m.shaderKeywords ?? new string[0];
            // Sorting makes the key independent of the order in which the keywords are listed.
            Array.Sort(keywords, StringComparer.Ordinal);
            return keywords;
        }

        private static void SetupToon(Material m, Part part, Material source, bool glow)
        {
            m.name = "[Katana] " + part;
            // Both textures come from the per-part, per-colour texture cache.
            Texture2D albedo = AlbedoTexture(part);
            Texture2D spec = SpecTexture(part);

            // The albedo slot is looked up on the clone, which has the same properties as the
            // source.
            string albedoProp = FindAlbedoProp(m, out _);
            foreach (string p in m.GetTexturePropertyNames())
            {
                // The shade maps get the albedo too, so lit and shaded colours come from the same
                // painted pattern. These checks come first, so albedo slots are never cleared by
                // the strip rules below.
                if (p == albedoProp || p == "_BaseMap" || p == "_MainTex" || p == "_1st_ShadeMap" || p == "_2nd_ShadeMap")
                    SetTex(m, p, albedo);
                else if (Array.IndexOf(StripTextures, p) >= 0)
                    SetTex(m, p, null);
                else if (IsSpec(p))
                    SetTex(m, p, spec);
                else if (!ContainsAny(p, KeepWords) && IsStrip(p))
                    SetTex(m, p, null);
            }
            // Without an albedo slot the katana's look comes only from the tint and shadow colours
            // set below.
            if (albedoProp == null)
                KatanaPlugin.Logger?.LogWarning("[Katana] gun shader has no albedo texture slot; katana uses flat tint colors.");

            Color baseColor = PartBaseColor(part);
            float brightness = 1f;
            // The gun's tint luminance is clamped to 1..2, so a brighter-than-white tint carries
            // over while a dark tint never darkens the katana.
            if (source.HasProperty("_Color"))
                brightness = Mathf.Clamp(Lum(source.GetColor("_Color")), 1f, 2f);

            // With a texture the tint is grey at that brightness and the texture carries the
            // colour; without one the part's base colour is the tint.
            Color tint = albedoProp != null ? new Color(brightness, brightness, brightness, 1f) : baseColor;
            foreach (string p in TintProps)
            {
                if (m.HasProperty(p))
                    m.SetColor(p, tint);
            }

            float ratio = SourceShadowRatio(source);
            ToonShadowRatio = ratio;
            // With a texture the shadow colour is a per-channel multiplier scaled by brightness;
            // without one it is the darkened base colour itself.
            Color shadow = albedoProp != null ? Scale(ShadowMultiplier(baseColor, ratio), brightness) : ShadowTarget(baseColor, ratio);
            foreach (string p in ShadowProps)
            {
                if (m.HasProperty(p))
                    m.SetColor(p, shadow);
            }
            // The second shade colour is 80% of the first.
            if (m.HasProperty("_2nd_ShadeColor"))
                m.SetColor("_2nd_ShadeColor", Scale(shadow, 0.8f));
            // Hue shift and overheat are zeroed so the clone does not keep the gun's values for
            // them.
            if (m.HasProperty("_HueShift"))
                m.SetFloat("_HueShift", 0f);
            if (m.HasProperty("_Overheat"))
                m.SetFloat("_Overheat", 0f);

            SetEmission(m, glow, albedo);
        }

        /// <summary>
        /// Recomputes the toon shadow colour for a base colour. Brightness is read from the red
        /// channel of _Color, which SetupToon sets to the grey brightness when the shader has an
        /// albedo slot, with a floor of 0.01.
        /// </summary>
        internal static Color ToonShadowColor(Material partMaterial, Color baseColor)
        {
            float brightness = partMaterial != null && partMaterial.HasProperty("_Color")
                ? Mathf.Max(0.01f, partMaterial.GetColor("_Color").r) : 1f;
            return Scale(ShadowMultiplier(baseColor, ToonShadowRatio), brightness);
        }

        /// <summary>
        /// Tiling and offset are reset because the clone still has the gun's texture transforms,
        /// which would misplace the katana's UV layout.
        /// </summary>
        private static void SetTex(Material m, string prop, Texture tex)
        {
            m.SetTexture(prop, tex);
            m.SetTextureScale(prop, Vector2.one);
            m.SetTextureOffset(prop, Vector2.zero);
        }

        /// <summary>
        /// Does nothing on shaders without _EmissionColor. The emission colour is always the blade
        /// base colour; PartMaterial passes glow only for the blade.
        /// </summary>
        private static void SetEmission(Material m, bool glow, Texture emissionMap)
        {
            if (!m.HasProperty("_EmissionColor"))
                return;
            if (glow)
            {
                m.EnableKeyword("_EMISSION");
                // The emission map is the albedo texture, so the glow follows the painted pattern.
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                m.SetColor("_EmissionColor", PartBaseColor(Part.Blade) * 1.6f);
                if (m.HasProperty("_EmissionMap"))
                    SetTex(m, "_EmissionMap", emissionMap);
            }
            else
            {
                m.DisableKeyword("_EMISSION");
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
                m.SetColor("_EmissionColor", Color.black);
            }
        }

        /// <summary>
        /// Ratio of shadow to base luminance on the gun material, clamped to 0.4..0.85. For
        /// example, a white _Color with a 0.5 grey _ShadowColor gives 0.5.
        /// </summary>
        private static float SourceShadowRatio(Material src)
        {
            if (src == null || !src.HasProperty("_ShadowColor"))
                return 0.62f;
            Color color = src.HasProperty("_Color") ? src.GetColor("_Color") : Color.white;
            Color shadow = src.GetColor("_ShadowColor");
            float lum = Lum(color);
            // A near-black base would make the ratio unstable, so the default 0.62 is used
            // instead.
            if (lum < 0.02f)
                return 0.62f;
            float ratio = Lum(shadow) / lum;
            // NaN or near-zero ratios also fall back to 0.62.
            if (float.IsNaN(ratio) || ratio <= 0.01f)
                return 0.62f;
            return Mathf.Clamp(ratio, 0.4f, 0.85f);
        }

        /// <summary>Darkened, slightly hue-shifted and more saturated shade of c.</summary>
        internal static Color ShadowTarget(Color c, float k)
        {
            // Works in HSV: value is scaled by k, saturation is raised and hue is nudged. For
            // example, white with k = 0.62 becomes hue 0.975, saturation 0.06, value 0.62.
            Color.RGBToHSV(c, out float hue, out float sat, out float val);
            // Reds and oranges (hue below 0.2 or above 0.9) shift by −0.025; other hues below 0.66
            // shift by +0.03, and the rest by −0.03.
            bool warm = hue < 0.2f || hue > 0.9f;
            hue = Mathf.Repeat(hue + (warm ? -0.025f : hue < 0.66f ? 0.03f : -0.03f), 1f);
            sat = Mathf.Clamp01(sat * 1.15f + 0.06f);
            val *= k;
            Color result = Color.HSVToRGB(hue, sat, val);
            result.a = 1f;
            return result;
        }

        /// <summary>
        /// Per-channel factor that turns the base colour into ShadowTarget when multiplied. Each
        /// factor is clamped to 0.6k..min(1, 1.4k), which is 0.372..0.868 for k = 0.62.
        /// </summary>
        internal static Color ShadowMultiplier(Color baseColor, float k)
        {
            Color target = ShadowTarget(baseColor, k);
            float lo = k * 0.6f;
            float hi = Mathf.Min(1f, k * 1.4f);
            // Base channels below 0.04 are treated as 0.04, so dark channels cannot produce huge
            // ratios before clamping.
            return new Color(
                Mathf.Clamp(target.r / Mathf.Max(baseColor.r, 0.04f), lo, hi),
                Mathf.Clamp(target.g / Mathf.Max(baseColor.g, 0.04f), lo, hi),
                Mathf.Clamp(target.b / Mathf.Max(baseColor.b, 0.04f), lo, hi),
                1f);
        }

        /// <summary>
        /// Logs the gun material's shader, texture slots, the ProbeProps presence table and every
        /// property value. PartMaterial calls it once per process.
        /// </summary>
        private static void LogShader(Material src)
        {
            try
            {
                Shader shader = src.shader;
                StringBuilder sb = new StringBuilder();
                sb.Append(string.Format("[Katana] Gun material '{0}' uses shader '{1}' (queue {2}, keywords [{3}]).",
                    src.name, shader.name, src.renderQueue, string.Join(" ", src.shaderKeywords)));

                sb.Append("\n  textures:");
                foreach (string p in src.GetTexturePropertyNames())
                {
                    Texture tex = src.GetTexture(p);
                    sb.Append(" " + p + "=" + (tex != null ? string.Format("{0}({1}x{2})", tex.name, tex.width, tex.height) : "null"));
                }

                sb.Append("\n  probe:");
                foreach (string p in ProbeProps)
                    sb.Append(" " + p + "=" + (src.HasProperty(p) ? "Y" : "n"));

                sb.Append("\n  all properties:");
                int count = shader.GetPropertyCount();
                for (int i = 0; i < count; i++)
                {
                    string name = shader.GetPropertyName(i);
                    ShaderPropertyType type = shader.GetPropertyType(i);
                    string value;
                    // Texture properties have no simple value, so they are logged as "tex".
                    switch (type)
                    {
                        case ShaderPropertyType.Color:
                            value = src.GetColor(name).ToString("F2");
                            break;
                        case ShaderPropertyType.Vector:
                            value = src.GetVector(name).ToString("F2");
                            break;
                        case ShaderPropertyType.Float:
                        case ShaderPropertyType.Range:
                            value = src.GetFloat(name).ToString("0.###");
                            break;
                        case ShaderPropertyType.Int:
                            value = src.GetInteger(name).ToString();
                            break;
                        default:
                            value = "tex";
                            break;
                    }
                    sb.Append(string.Format(" {0}:{1}={2};", name, type, value));
                }
                KatanaPlugin.Logger?.LogInfo(sb.ToString());
            }
            catch (Exception e)
            {
                // If the dump throws, only the shader name is logged.
                KatanaPlugin.Logger?.LogInfo("[Katana] Gun shader '" + (src.shader != null ? src.shader.name : "null") + "' (property dump failed: " + e.Message + ")");
            }
        }

        /// <summary>
        /// Tries URP Lit, then Simple Lit. The result is kept after the first call, even when it is
        /// null.
        /// </summary>
        private static Shader FindLit()
        {
            if (!searchedShader)
            {
                searchedShader = true;
                foreach (string name in new[] { "Universal Render Pipeline/Lit", "Universal Render Pipeline/Simple Lit" })
                {
                    Shader s = Shader.Find(name);
                    if (s != null && s.isSupported)
                    {
                        litShader = s;
                        break;
                    }
                }
                KatanaPlugin.Verbose("[Katana] fallback model shader: " + (litShader != null ? litShader.name : "none"));
            }
            return litShader;
        }

        /// <summary>
        /// Searched on every call: URP Unlit first, then built-in unlit and internal shaders,
        /// returning the first one the platform supports.
        /// </summary>
        private static Shader FindUnlit()
        {
            foreach (string name in new[] { "Universal Render Pipeline/Unlit", "Unlit/Texture", "Unlit/Color", "Hidden/Internal-Colored", "Sprites/Default" })
            {
                Shader s = Shader.Find(name);
                if (s != null && s.isSupported)
                    return s;
            }
            return null;
        }

        /// <summary>
        /// Builds a material from URP Lit, or an unlit shader when Lit is missing. It gets the
        /// painted albedo, a white or base-colour tint, no metal, and smoothness 0.25 for the
        /// handle and 0.35 for the other parts.
        /// </summary>
        private static Material MakeFallback(Part part, bool glow)
        {
            Material mat = null;
            try
            {
                Shader shader = FindLit();
                if (shader == null)
                    shader = FindUnlit();
                if (shader != null)
                    mat = new Material(shader);
            }
            catch (Exception e)
            {
                KatanaPlugin.Logger?.LogWarning("[Katana] material creation failed: " + e.Message);
                mat = null;
            }
            // No shader at all leaves the part invisible, because AddPart disables renderers whose
            // material is null.
            if (mat == null)
            {
                KatanaPlugin.Logger?.LogWarning("[Katana] No usable shader found for the katana model; it will be invisible.");
                return null;
            }

            mat.name = "[Katana] " + part + " (fallback)";
            Texture2D albedo = AlbedoTexture(part);
            bool textured = false;
            foreach (string p in new[] { "_BaseMap", "_MainTex" })
            {
                if (mat.HasProperty(p))
                {
                    SetTex(mat, p, albedo);
                    textured = true;
                }
            }
            // With a texture the tint is white so the painted colours show unchanged.
            Color tint = textured ? Color.white : PartBaseColor(part);
            foreach (string p in TintProps)
            {
                if (mat.HasProperty(p))
                    mat.SetColor(p, tint);
            }
            if (mat.HasProperty("_Metallic"))
                mat.SetFloat("_Metallic", 0f);
            float smoothness = part == Part.Handle ? 0.25f : 0.35f;
            if (mat.HasProperty("_Smoothness"))
                mat.SetFloat("_Smoothness", smoothness);
            if (mat.HasProperty("_Glossiness"))
                mat.SetFloat("_Glossiness", smoothness);
            SetEmission(mat, glow, albedo);
            return mat;
        }

        /// <summary>
        /// Creates a flat-coloured material that is not cached. Albedo slots get a white texture so
        /// the colour comes from the tint, and metallic and smoothness are applied only when not
        /// cloning.
        /// </summary>
        public static Material MakeMaterial(Color color, bool glow, float metallic, float smoothness, Material fallback)
        {
            Material mat = null;
            // Clones the given material when its shader is usable, otherwise uses the fallback
            // shader search.
            bool cloned = fallback != null && UsableShader(fallback.shader);
            try
            {
                if (cloned)
                {
                    mat = new Material(fallback);
                }
                else
                {
                    Shader shader = FindLit() ?? FindUnlit();
                    if (shader != null)
                        mat = new Material(shader);
                }
            }
            catch (Exception e)
            {
                KatanaPlugin.Logger?.LogWarning("[Katana] material creation failed: " + e.Message);
                mat = null;
            }
            if (mat == null)
            {
                KatanaPlugin.Logger?.LogWarning("[Katana] No usable shader found for the katana model; it will be invisible.");
                return null;
            }

            mat.name = "[Katana] mat";
            foreach (string p in mat.GetTexturePropertyNames())
            {
                // Named albedo slots get white, and spec and strip slots are cleared; any other
                // texture slot keeps what the cloned material had.
                if (Array.IndexOf(AlbedoProps, p) >= 0)
                    SetTex(mat, p, Texture2D.whiteTexture);
                else if (IsSpec(p) || IsStrip(p))
                    SetTex(mat, p, null);
            }
            foreach (string p in TintProps)
            {
                if (mat.HasProperty(p))
                    mat.SetColor(p, color);
            }
            foreach (string p in ShadowProps)
            {
                // The shadow ratio comes from the cloned material, or is 0.6 for a fallback
                // shader.
                if (mat.HasProperty(p))
                    mat.SetColor(p, ShadowTarget(color, cloned ? SourceShadowRatio(fallback) : 0.6f));
            }
            if (mat.HasProperty("_HueShift"))
                mat.SetFloat("_HueShift", 0f);
            if (!cloned)
            {
                if (mat.HasProperty("_Metallic"))
                    mat.SetFloat("_Metallic", metallic);
                if (mat.HasProperty("_Smoothness"))
                    mat.SetFloat("_Smoothness", smoothness);
                if (mat.HasProperty("_Glossiness"))
                    mat.SetFloat("_Glossiness", smoothness);
            }
            if (mat.HasProperty("_EmissionColor"))
            {
                // Glow uses the colour at 2.2 times its intensity as emission.
                if (glow)
                {
                    mat.EnableKeyword("_EMISSION");
                    mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                    mat.SetColor("_EmissionColor", color * 2.2f);
                }
                else
                {
                    mat.SetColor("_EmissionColor", Color.black);
                }
            }
            return mat;
        }

        /// <summary>
        /// Returns the shared trail material, creating it from the first supported shader in the
        /// list.
        /// </summary>
        private static Material MakeTrailMaterial()
        {
            if (trailMat != null)
                return trailMat;

            // When none of these shaders is found, trailMat stays null, so every later call
            // searches again and logs the warning again.
            foreach (string name in new[] { "Sprites/Default", "Universal Render Pipeline/Particles/Unlit", "Legacy Shaders/Particles/Alpha Blended" })
            {
                Shader shader = Shader.Find(name);
                if (shader == null || !shader.isSupported)
                    continue;

                Material mat = new Material(shader) { name = "[Katana] trail", hideFlags = HideFlags.DontUnloadUnusedAsset };
                // The URP particle shader is switched to transparent alpha blending: surface type,
                // render tag, blend factors, no depth writes, the transparent keyword and queue
                // 3000.
                if (name.StartsWith("Universal"))
                {
                    mat.SetFloat("_Surface", 1f);
                    mat.SetOverrideTag("RenderType", "Transparent");
                    mat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                    mat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                    mat.SetInt("_ZWrite", 0);
                    mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    mat.renderQueue = 3000;
                }
                trailMat = mat;
                KatanaPlugin.Verbose("[Katana] trail shader: " + name);
                return mat;
            }
            KatanaPlugin.Logger.LogWarning("[Katana] No shader for the slash trail, trail disabled.");
            return null;
        }

        // ---------------- colours ----------------

        internal static float Lum(Color c)
        {
            // Luminance with the Rec. 709 weights.
            return 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
        }

        /// <summary>
        /// Raises a colour's HSV value to at least minV while keeping hue and saturation. For
        /// example, value 0.1 with minV 0.35 becomes 0.35; alpha is always set to 1.
        /// </summary>
        internal static Color Lift(Color c, float minV)
        {
            Color.RGBToHSV(c, out float hue, out float sat, out float val);
            if (val >= minV)
            {
                c.a = 1f;
                return c;
            }
            Color lifted = Color.HSVToRGB(hue, sat, minV);
            lifted.a = 1f;
            return lifted;
        }

        /// <summary>
        /// Scales RGB by k and forces alpha to 1.
        /// </summary>
        internal static Color Scale(Color c, float k)
        {
            return new Color(c.r * k, c.g * k, c.b * k, 1f);
        }

        /// <summary>
        /// Lerp toward target with alpha forced to 1.
        /// </summary>
        internal static Color Toward(Color c, Color target, float t)
        {
            Color result = Color.Lerp(c, target, t);
            result.a = 1f;
            return result;
        }

        /// <summary>
        /// The blade and guard colours are lifted to at least value 0.35, and the handle to 0.13,
        /// so near-black config colours still show shading.
        /// </summary>
        private static Color BladeBase
        {
            get { return Lift(KatanaPlugin.BladeColor.Value, 0.35f); }
        }

        private static Color WrapBase
        {
            get { return Lift(KatanaPlugin.HandleColor.Value, 0.13f); }
        }

        private static Color BrassBase
        {
            get { return Lift(KatanaPlugin.GuardColor.Value, 0.35f); }
        }

        /// <summary>
        /// The bronze used for the tsuba and bronze strips is derived from the guard colour: hue
        /// −0.012, saturation ×1.05 clamped to 0.35..0.8, value ×0.62 clamped to 0.3..0.6. For
        /// example, a guard value of 1 gives 0.6.
        /// </summary>
        private static Color BronzeBase
        {
            get
            {
                Color.RGBToHSV(KatanaPlugin.GuardColor.Value, out float hue, out float sat, out float val);
                hue = Mathf.Repeat(hue - 0.012f, 1f);
                sat = Mathf.Clamp(sat * 1.05f, 0.35f, 0.8f);
                val = Mathf.Clamp(val * 0.62f, 0.3f, 0.6f);
                Color c = Color.HSVToRGB(hue, sat, val);
                c.a = 1f;
                return c;
            }
        }

        /// <summary>
        /// The fittings' base colour is bronze, even though the fittings texture also holds a brass
        /// strip row.
        /// </summary>
        private static Color PartBaseColor(Part part)
        {
            switch (part)
            {
                case Part.Blade:
                    return BladeBase;
                case Part.Handle:
                    return WrapBase;
                default:
                    return BronzeBase;
            }
        }

        /// <summary>Hamon line across the blade (u) at blade texture coordinate v.</summary>
        internal static float HamonU(float v)
        {
            // 69.11504, 169.64601 and 383.27432 are 22π, 54π and 122π, so the three waves complete
            // 11, 27 and 61 cycles over v 0..1 and the line repeats seamlessly with the texture.
            // The amplitudes add up to 0.098, keeping the line between u 0.542 and 0.738.
            return 0.64f
                + 0.065f * Mathf.Sin(69.11504f * v)
                + 0.025f * Mathf.Sin(169.64601f * v + 1.3f)
                + 0.008f * Mathf.Sin(383.27432f * v + 0.4f);
        }

        // ---------------- procedural textures ----------------

        private static Texture2D AlbedoTexture(Part part)
        {
            // Albedo and gloss are painted and cached together, so the first request for either
            // makes both.
            return GetTextures(part, false);
        }

        private static Texture2D SpecTexture(Part part)
        {
            return GetTextures(part, true);
        }

        private static Texture2D GetTextures(Part part, bool spec)
        {
            // Keyed by part and quantised colours; a new colour setting paints new textures and
            // leaves the old ones in the cache.
            string key = string.Format("{0}|{1}", part, ColorKey());
            Texture2D albedo, specular;
            // Both entries must exist and still be alive, or both are painted again.
            if (textureCache.TryGetValue(key + "|a", out albedo) && albedo != null
                && textureCache.TryGetValue(key + "|s", out specular) && specular != null)
            {
                return spec ? specular : albedo;
            }

            PaintPart(part, out int w, out int h, out TextureWrapMode wu, out TextureWrapMode wv, out Color32[] albedoPx, out Color32[] specPx);
            albedo = NewTexture(string.Format("katana_{0}_albedo", part), w, h, wu, wv, albedoPx);
            specular = NewTexture(string.Format("katana_{0}_spec", part), w, h, wu, wv, specPx);
            textureCache[key + "|a"] = albedo;
            textureCache[key + "|s"] = specular;
            return spec ? specular : albedo;
        }

        /// <summary>
        /// Paints with the palette taken from the current config.
        /// </summary>
        private static void PaintPart(Part part, out int w, out int h, out TextureWrapMode wu, out TextureWrapMode wv, out Color32[] albedo, out Color32[] specular)
        {
            PaintPart(part, Palette.FromConfig(), out w, out h, out wu, out wv, out albedo, out specular);
        }

        /// <summary>
        /// Sets size and wrap modes per part. The blade repeats only along v (its hamon and streaks
        /// are periodic there), the handle repeats both ways for the wrap pattern, and the fittings
        /// clamp both ways because they hold an atlas.
        /// </summary>
        internal static void PaintPart(Part part, Palette pal, out int w, out int h, out TextureWrapMode wu, out TextureWrapMode wv, out Color32[] albedo, out Color32[] specular)
        {
            switch (part)
            {
                case Part.Blade:
                    w = 128;
                    h = 512;
                    wu = TextureWrapMode.Clamp;
                    wv = TextureWrapMode.Repeat;
                    PaintBlade(w, h, pal, out albedo, out specular);
                    return;
                case Part.Handle:
                    w = 256;
                    h = 128;
                    wu = TextureWrapMode.Repeat;
                    wv = TextureWrapMode.Repeat;
                    PaintHandle(w, h, pal, out albedo, out specular);
                    return;
                default:
                    w = 256;
                    h = 256;
                    wu = TextureWrapMode.Clamp;
                    wv = TextureWrapMode.Clamp;
                    PaintFittings(w, h, pal, out albedo, out specular);
                    return;
            }
        }

        /// <summary>
        /// Mipmapped RGBA32 texture. Apply(true, true) builds the mip chain and makes the texture
        /// no longer readable on the CPU, so its pixels cannot be read back afterwards.
        /// </summary>
        private static Texture2D NewTexture(string name, int w, int h, TextureWrapMode wu, TextureWrapMode wv, Color32[] px)
        {
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = name };
            tex.wrapModeU = wu;
            tex.wrapModeV = wv;
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 4;
            tex.SetPixels32(px);
            tex.Apply(true, true);
            tex.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return tex;
        }

        /// <summary>
        /// Linear ramp of the given width centred on edge. It returns 0.5 at x = edge, 0 at edge −
        /// width/2 and 1 at edge + width/2. The painters use one texel as the width for
        /// anti-aliased edges.
        /// </summary>
        internal static float Step(float edge, float x, float width)
        {
            return Mathf.Clamp01((x - edge) / width + 0.5f);
        }

        /// <summary>
        /// Deterministic integer hash in [0, 1): it mixes with multiply and xor-shift and keeps the
        /// low 24 bits divided by 2^24. Integer overflow wraps, as C# arithmetic is unchecked by
        /// default.
        /// </summary>
        internal static float Hash(int x, int y)
        {
            int h = x * 374761393 + y * 668265263;
            int m = (h ^ (int)((uint)h >> 13)) * 1274126177;
            return (uint)((m ^ (int)((uint)m >> 16)) & 16777215) / 16777216f;
        }

        /// <summary>
        /// The gloss value goes into all four channels, alpha included.
        /// </summary>
        internal static Color32 Gray(float g)
        {
            byte b = (byte)Mathf.RoundToInt(Mathf.Clamp01(g) * 255f);
            return new Color32(b, b, b, b);
        }

        /// <summary>Blade: u across the section (0 = back, 1 = edge), v along the blade.</summary>
        private static void PaintBlade(int w, int h, Palette pal, out Color32[] albedo, out Color32[] spec)
        {
            // Painted per texel centre: u runs across the section (0 back, 1 edge) and v along the
            // blade, matching BladeV.
            albedo = new Color32[w * h];
            spec = new Color32[w * h];

            Color steel = pal.Steel;
            Color flat = Scale(steel, 0.86f);
            // The palette's fixed colours (skin, edge white, streak tint) are combined here with
            // the config-derived steel.
            Color streak = Toward(Scale(steel, 0.78f), pal.StreakTint, 0.08f);
            Color ridgeSide = ShadowTarget(steel, 0.66f);
            Color ridgeStreak = Scale(ridgeSide, 0.9f);
            Color line = ShadowTarget(steel, 0.42f);
            Color temper = Toward(steel, pal.Edge, 0.5f);
            Color temperBright = Toward(steel, pal.Edge, 0.85f);
            Color back = Toward(steel, Color.white, 0.12f);
            float du = 1f / w;
            float dv = 1f / h;

            for (int y = 0; y < h; y++)
            {
                float v = (y + 0.5f) / h;
                float hamon = HamonU(v);
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w;
                    // Columns are grouped into 22 stripes across u, each with its own seed.
                    // Stripes with seed above 0.45 get 1 to 3 whole sine cycles along v; whole
                    // cycles keep them seamless under Repeat wrapping.
                    float seed = Hash((int)(u * 22f), 7);
                    int freq = 1 + (int)(seed * 3f);
                    bool streaked = seed > 0.45f && Mathf.Sin(6.2831855f * (freq * v + seed)) > 0.25f;

                    // face is 0 on the back side of the ridge and 1 on the flat toward the edge,
                    // blended over one texel.
                    float face = Step(RidgeU, u, du);
                    Color c = Color.Lerp(streaked ? ridgeStreak : ridgeSide, streaked ? streak : flat, face);
                    float gloss = Mathf.Lerp(0.45f, 0.55f, face);

                    // A dark line about two texels wide along the ridge: full where |u − RidgeU| <
                    // 0.8 texels and gone beyond 1.8.
                    float ridge = 1f - Step(1.3f * du, Mathf.Abs(u - RidgeU), du);
                    c = Color.Lerp(c, line, ridge);
                    gloss = Mathf.Lerp(gloss, 0.2f, ridge);

                    // Past the hamon the tempered edge takes over. The band within 0.03 beyond the
                    // hamon, and the last strip above u 0.955, get the brighter temper colour.
                    float hard = Step(hamon, u, du);
                    float border = 1f - Step(hamon + 0.03f, u, du);
                    Color edge = Color.Lerp(temper, temperBright, Mathf.Max(border, Step(0.955f, u, du)));
                    c = Color.Lerp(c, edge, hard);
                    gloss = Mathf.Lerp(gloss, 0.85f, hard);

                    // The band u < MuneU becomes the light back edge.
                    float spine = 1f - Step(MuneU, u, du);
                    c = Color.Lerp(c, back, spine);
                    gloss = Mathf.Lerp(gloss, 0.7f, spine);

                    // yokote line where the kissaki begins
                    float yokote = (1f - Step(1.1f * dv, Mathf.Abs(v - 0.9313726f), dv)) * Step(RidgeU, u, du);
                    // The yokote line sits at v = 0.9313726, the v that BladeV gives at the end of
                    // the nagasa (0.76 / 0.816). It is drawn only on the face side past the ridge.
                    c = Color.Lerp(c, line, yokote);
                    gloss = Mathf.Lerp(gloss, 0.2f, yokote);

                    c.a = 1f;
                    int i = y * w + x;
                    albedo[i] = c;
                    spec[i] = Gray(gloss);
                }
            }
        }

        /// <summary>Handle: diagonal cord wrap over ray skin with raised nodules.</summary>
        private static void PaintHandle(int w, int h, Palette pal, out Color32[] albedo, out Color32[] spec)
        {
            // The wrap pattern uses d1 = 2u + v and d2 = 2u − v. Texels whose fractional distance
            // from the nearest integer is below 0.3 on both diagonals show ray skin; the rest is
            // cord, one diamond per wrap pitch along v and two around the handle.
            albedo = new Color32[w * h];
            spec = new Color32[w * h];

            Color wrap = pal.Wrap;
            Color wrapLight = Toward(wrap, Color.white, 0.24f);
            Color wrapShade = ShadowTarget(wrap, 0.7f);
            Color gap = Color.Lerp(ShadowTarget(wrap, 0.35f), new Color(0.04f, 0.035f, 0.05f), 0.6f);
            Color same = pal.Same;
            Color sameShade = pal.SameShade;
            Color sameDot = pal.SameDot;

            for (int y = 0; y < h; y++)
            {
                float v = (y + 0.5f) / h;
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w;
                    float su = 2f * u;
                    float sv = v;
                    float d1 = su + sv;
                    float d2 = su - sv;
                    float f1 = Mathf.Abs(d1 - Mathf.Round(d1));
                    float f2 = Mathf.Abs(d2 - Mathf.Round(d2));
                    Color c;
                    float gloss;

                    if (f1 < 0.3f && f2 < 0.3f)
                    {
                        // skin showing through the diamond
                        c = same;
                        // The skin is split into 8×8 texel cells, and about 70% of them (hash
                        // above 0.3) get one nodule at a hashed offset. The 2.6 weight on dx makes
                        // each nodule narrower across u than along v.
                        gloss = 0.3f;
                        int cellX = x / 8;
                        int cellY = y / 8;
                        float dotSeed = Hash(cellX, cellY + 101);
                        if (dotSeed > 0.3f)
                        {
                            float dx = x % 8 + 0.5f - (2.5f + 3f * Hash(cellX + 17, cellY));
                            float dy = y % 8 + 0.5f - (2.5f + 3f * Hash(cellX, cellY + 53));
                            float dist = Mathf.Sqrt(dx * dx * 2.6f + dy * dy);
                            c = Color.Lerp(sameDot, c, Step(1.2f + dotSeed * 0.9f, dist, 1f));
                        }
                        float rim = Mathf.Max(f1, f2);
                        // The skin darkens toward the diamond border and turns to the gap colour
                        // past 0.289, just before the cord begins at 0.3.
                        c = Color.Lerp(c, sameShade, Step(0.23000002f, rim, 0.008f));
                        c = Color.Lerp(c, gap, Step(0.289f, rim, 0.008f));
                    }
                    else
                    {
                        // cord: at crossings the upper strand alternates
                        bool onFirst = f1 >= 0.3f;
                        // Each strand covers the texels where its own diagonal's fractional
                        // distance is at least 0.3.
                        bool onSecond = f2 >= 0.3f;
                        bool crossing = onFirst & onSecond;
                        // At crossings the parity of floor(d1) + floor(d2) chooses which strand
                        // lies on top, so the over/under order alternates from crossing to
                        // crossing.
                        int top = ((Mathf.FloorToInt(d1) + Mathf.FloorToInt(d2)) & 1) == 0 ? 1 : 2;
                        int strand = crossing ? top : onFirst ? 1 : 2;
                        float across = strand == 1 ? f1 : f2;
                        float other = strand == 1 ? f2 : f1;
                        // t maps the strand's distance 0.3..0.5 to 0..1, and the half past 0.58 is
                        // lit as the cord's raised middle.
                        float t = (across - 0.3f) / 0.19999999f;
                        float light = Step(0.58f, t, 0.06f);
                        c = Color.Lerp(wrap, wrapLight, light);
                        gloss = Mathf.Lerp(0.12f, 0.25f, light);
                        // Outside crossings, a strand that is not the top one at that cell is
                        // shaded where it runs close to the other strand.
                        if (!crossing && strand != top)
                        {
                            c = Color.Lerp(c, wrapShade, Step(0.22000001f, other, 0.008f));
                            c = Color.Lerp(c, gap, Step(0.2868f, other, 0.008f));
                        }
                        // A thin dark gap marks the cord's edge next to the skin.
                        c = Color.Lerp(c, gap, 1f - Step(0.31320003f, across, 0.008f));
                    }

                    c.a = 1f;
                    int i = y * w + x;
                    albedo[i] = c;
                    spec[i] = Gray(gloss);
                }
            }
        }

        /// <summary>Fittings: two strip rows (brass, bronze) at the bottom, the tsuba disc above.</summary>
        private static void PaintFittings(int w, int h, Palette pal, out Color32[] albedo, out Color32[] spec)
        {
            // v below 0.25 holds the two strip rows that the lathes, seppa, habaki, menuki and
            // tsuba walls map onto; above that is the tsuba disc, which the plate faces map onto
            // through DiscUV.
            albedo = new Color32[w * h];
            spec = new Color32[w * h];

            Color brass = pal.Brass;
            Color brassShade = ShadowTarget(brass, 0.74f);
            Color brassLight = Toward(brass, Color.white, 0.3f);
            Color bronze = pal.Bronze;
            Color bronzeShade = ShadowTarget(bronze, 0.75f);
            Color bronzeLight = Toward(bronze, Color.white, 0.22f);
            Color dark = ShadowTarget(bronze, 0.42f);
            // rowPixels is the texel count per tz unit: 0.125 × 256 × 0.8 = 25.6. texel is the
            // size of one texel in metres on the disc, 1 / (256 × 6.6) ≈ 0.00059.
            float rowPixels = StripRowHeight * h * 0.8f;
            float texel = 1f / (w * DiscScale);

            for (int y = 0; y < h; y++)
            {
                float v = (y + 0.5f) / h;
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w;
                    Color c;
                    float gloss;

                    if (v < 0.25f)
                    {
                        int row = v < StripRowHeight ? 0 : 1;
                        // The inverse of StripV: tz is 0..1 over the middle 80% of the row,
                        // leaving 10% margins, so lathe profiles never sample the row boundary.
                        float tz = ((v - row * StripRowHeight) / StripRowHeight - 0.1f) / 0.8f;
                        float px = 1f / rowPixels;
                        float band = row == 0 ? 0.18f : 0.2f;
                        // The ends (below band and above 1 − band) are shaded, and thin dark
                        // grooves mark both band edges. Only the brass row gets a highlight in its
                        // centre (|tz − 0.5| < 0.07).
                        float ends = Mathf.Max(1f - Step(band, tz, px), Step(1f - band, tz, px));
                        float grooves = Mathf.Max(
                            1f - Step(1.1f * px, Mathf.Abs(tz - band), px),
                            1f - Step(1.1f * px, Mathf.Abs(tz - (1f - band)), px));
                        if (row == 0)
                        {
                            c = Color.Lerp(brass, brassShade, ends);
                            c = Color.Lerp(c, brassLight, 1f - Step(0.07f, Mathf.Abs(tz - 0.5f), px));
                            gloss = Mathf.Lerp(0.6f, 0.45f, ends);
                        }
                        else
                        {
                            c = Color.Lerp(bronze, bronzeShade, ends);
                            gloss = Mathf.Lerp(0.4f, 0.3f, ends);
                        }
                        c = Color.Lerp(c, dark, grooves);
                        gloss = Mathf.Lerp(gloss, 0.1f, grooves);
                    }
                    else
                    {
                        // The inverse of DiscUV: texture position back to tsuba plane metres, so
                        // the painted rim and openings line up with the mesh.
                        float dx = (u - 0.5f) / DiscScale;
                        float dy = (v - DiscCenterV) / DiscScale;
                        TsubaPolar(dx, dy, out float rho, out float ray);
                        // aa converts one texel into rho units along this direction, giving
                        // anti-aliased rim edges.
                        float aa = texel / ray;
                        // The centre ellipse (0.0215 by 0.0275) is painted brass as the seat
                        // around the blade.
                        float seat = Ellipse(dx, dy, 0.0215f, 0.0275f);

                        c = bronze;
                        gloss = 0.4f;
                        if (rho > TsubaRimRho)
                        {
                            // The rim band gets a light inner edge and darkens beyond
                            // TsubaBevelRho, matching the raised rim and bevel faces.
                            c = Color.Lerp(bronzeShade, bronzeLight, 1f - Step(2.4f * aa, rho - TsubaRimRho, aa));
                            c = Color.Lerp(c, Toward(bronzeShade, dark, 0.35f), Step(TsubaBevelRho, rho, aa));
                            gloss = 0.3f;
                        }
                        float rimLine = 1f - Step(1.3f * aa, Mathf.Abs(rho - TsubaRimRho), aa);
                        if (seat < 1f)
                        {
                            c = brass;
                            gloss = 0.6f;
                        }
                        // The seat outline distance is approximated as |seat − 1| times the mean
                        // radius 0.0245, converted to texels, for a dark line about a texel wide.
                        float seatLine = 1f - Step(1.1f, Mathf.Abs(seat - 1f) * 0.0245f / texel, 1f);

                        // Distance to the nearest opening in texels; inside an opening it is
                        // negative and painted dark.
                        float holeDist = TsubaHoleDist(dx, dy) / texel;
                        if (holeDist < 0f)
                        {
                            c = dark;
                            gloss = 0.1f;
                        }
                        else
                        {
                            // Outside the openings: a glint within 2.8 texels, a dark outline
                            // 0.0021 m out, and a dark lip right at the edge. The outline and lip
                            // also set gloss low.
                            float glint = (1f - Step(2.8f, holeDist, 1f)) * 0.55f;
                            c = Color.Lerp(c, bronzeLight, glint);
                            float outline = 1f - Step(0.8f, Mathf.Abs(holeDist - 0.0021f / texel), 1f);
                            c = Color.Lerp(c, dark, outline * 0.85f);
                            float lip = 1f - Step(1.4f, holeDist, 1f);
                            c = Color.Lerp(c, dark, lip);
                            if (lip > 0.5f || outline > 0.5f)
                                gloss = 0.1f;
                        }

                        // Rim and seat lines are darkened last, so they draw over the fills.
                        float lines = Mathf.Max(rimLine, seatLine);
                        c = Color.Lerp(c, dark, lines);
                        if (lines > 0.5f)
                            gloss = 0.1f;
                    }

                    c.a = 1f;
                    int i = y * w + x;
                    albedo[i] = c;
                    spec[i] = Gray(gloss);
                }
            }
        }

        // ---------------- tsuba geometry ----------------

        internal static float Ellipse(float x, float y, float rx, float ry)
        {
            // Normalised elliptical radius: 1 on the ellipse, below 1 inside.
            float a = x / rx, b = y / ry;
            return Mathf.Sqrt(a * a + b * b);
        }

        /// <summary>Radius factor of the tsuba outline: four dents around the oval.</summary>
        internal static float TsubaShape(float theta)
        {
            // w is 0 on the axes and 1 on the diagonals; cubing it narrows the dents to the
            // diagonals, so the radius factor stays near 1 over most of the outline.
            float w = 0.5f * (1f - Mathf.Cos(4.0f * theta));
            return 1f - TsubaDent * w * w * w;
        }

        /// <summary>
        /// theta is the ellipse parameter angle, not the geometric angle; rho scales toward the
        /// dented outline.
        /// </summary>
        private static Vector2 TsubaXY(float theta, float rho)
        {
            float r = rho * TsubaShape(theta);
            return new Vector2(TsubaRX * r * Mathf.Cos(theta), TsubaRY * r * Mathf.Sin(theta));
        }

        /// <summary>rho is the radius relative to the dented outline (1 = outer edge);
        /// ray is the outline's radius in metres along that direction.</summary>
        internal static void TsubaPolar(float x, float y, out float rho, out float ray)
        {
            // The inverse of TsubaXY: atan2 of the normalised coordinates recovers the parameter
            // angle, and dividing the elliptical radius by the shape factor gives rho.
            float theta = Mathf.Atan2(y / TsubaRY, x / TsubaRX);
            float shape = TsubaShape(theta);
            rho = Ellipse(x, y, TsubaRX, TsubaRY) / shape;
            float rx = TsubaRX * Mathf.Cos(theta);
            float ry = TsubaRY * Mathf.Sin(theta);
            // ray is at least 0.0001, so the divisions by it in PaintFittings and TsubaHoleDist
            // stay finite.
            ray = Mathf.Max(0.0001f, shape * Mathf.Sqrt(rx * rx + ry * ry));
        }

        /// <summary>Radial half width of the opening at angle theta; zero outside the openings.</summary>
        private static float TsubaHoleHalf(float theta)
        {
            // Maps the angle to −45..45 around the nearest diagonal and divides by 25°, giving an
            // elliptical profile. For example, 45° gives 0.115, 57.5° gives 0.115 × √0.75 ≈
            // 0.0996, and beyond ±25° the result is 0.
            float w = (Mathf.Repeat(theta * 57.29578f, 90f) - 45f) / HoleHalfAngle;
            return (w * w < 1f) ? HoleHalfWidth * Mathf.Sqrt(1f - w * w) : 0f;
        }

        /// <summary>Approximate signed distance to the nearest opening (negative inside).</summary>
        internal static float TsubaHoleDist(float x, float y)
        {
            // Works in a local frame around the nearest opening: along is arc length on the
            // HoleRho line, and across is the radial offset, both in metres.
            float theta = Mathf.Atan2(y / TsubaRY, x / TsubaRX);
            TsubaPolar(x, y, out float rho, out float ray);
            float along = (Mathf.Repeat(theta * 57.29578f, 90f) - 45f) * 0.017453292f * HoleRho * ray;
            float across = (rho - HoleRho) * ray;
            // ra is HoleRho × 25° in radians (0.7 × 0.43633 = 0.30543) times ray, the opening's
            // half length along the arc; rb is its half width.
            float ra = 0.30543262f * ray;
            float rb = HoleHalfWidth * ray;
            float f = Mathf.Sqrt(along * along / (ra * ra) + across * across / (rb * rb));
            // f is the normalised ellipse radius and g a gradient length. (f − 1)·f / g is a
            // first-order distance estimate, negative inside. At the centre, where the gradient
            // vanishes, half the smaller axis is returned instead.
            float g = Mathf.Sqrt(along * along / (ra * ra * ra * ra) + across * across / (rb * rb * rb * rb));
            if (f < 1e-05f || g < 1e-09f)
                return -Mathf.Min(ra, rb);
            return (f - 1f) * f / g;
        }

        // ---------------- texture coordinates ----------------

        private static float HandleV(float z)
        {
            // Converts handle z to wrap v, one unit per pitch. For example, HandleStart gives
            // −0.614.
            return (z - WrapV0) / WrapPitch;
        }

        private static float StripV(int row, float tz)
        {
            // Maps a 0..1 position to a strip row's middle 80%. For example, row 1 with tz 0.5
            // gives 0.1875.
            return row * StripRowHeight + StripRowHeight * (0.1f + 0.8f * tz);
        }

        private static Vector2 DiscUV(float x, float y)
        {
            // Tsuba plane metres to fittings UV. For example, (0, 0.052) maps to (0.5, 0.978).
            return new Vector2(0.5f + x * DiscScale, DiscCenterV + y * DiscScale);
        }

        // ---------------- mesh construction ----------------

        private static void EnsureMeshes()
        {
            // All four meshes are assigned together, so checking one of them is enough.
            if (bladeMesh != null)
                return;
            BuildGeometry(out MeshBuilder blade, out MeshBuilder handle, out MeshBuilder wrap, out MeshBuilder fittings);
            bladeMesh = blade.ToMesh("katana_blade");
            handleMesh = handle.ToMesh("katana_handle");
            wrapMesh = wrap.ToMesh("katana_wrap");
            fittingsMesh = fittings.ToMesh("katana_fittings");
        }

        /// <summary>
        /// Each call builds fresh builders. EnsureMeshes turns them into Unity meshes, and
        /// GetIconParts exports them as arrays.
        /// </summary>
        private static void BuildGeometry(out MeshBuilder b, out MeshBuilder hb, out MeshBuilder wb, out MeshBuilder fb)
        {
            b = new MeshBuilder();
            BuildBlade(b);
            hb = new MeshBuilder();
            BuildHandleCore(hb);
            wb = new MeshBuilder();
            BuildWrap(wb);
            fb = new MeshBuilder();
            BuildFittings(fb);
        }

        private static void BuildBlade(MeshBuilder b)
        {
            // 27 rings cover the nagasa evenly. The kissaki gets five more at the listed k, spaced
            // as 1 + k·TipLength / BladeLength so that BladeFrame's k equals each listed value.
            float[] tipSteps = { 0.2f, 0.4f, 0.6f, 0.78f, 0.92f };
            List<float> ts = new List<float>();
            for (int i = 0; i <= 26; i++)
                ts.Add(i / 26f);
            foreach (float k in tipSteps)
                ts.Add(1f + k * TipLength / BladeLength);

            int n = SecIndex.Length;
            Vector3[][] rings = new Vector3[ts.Count][];
            float[] vs = new float[ts.Count];
            for (int r = 0; r < ts.Count; r++)
            {
                rings[r] = new Vector3[n];
                for (int j = 0; j < n; j++)
                    rings[r][j] = BladeSurface(ts[r], SectionU[SecIndex[j]], SecSide[j], 0f);
                // Ring v comes from BladeV, so the texture's yokote line falls exactly on the ring
                // at t = 1.
                vs[r] = BladeV(ts[r]);
            }

            for (int r = 0; r + 1 < ts.Count; r++)
            {
                // Faces beyond the nagasa get groups offset by 10, so the kissaki does not smooth
                // into the blade faces and the yokote crease stays.
                bool inTip = ts[r] >= 0.99999f;
                // The inside point is on the centre plane between the two rings. Add flips any
                // triangle facing it, so the winding comes out outward whatever order the points
                // are given in.
                Vector3 inside = (BladePoint(ts[r], 0.45f) + BladePoint(ts[r + 1], 0.45f)) * 0.5f;
                for (int j = 0; j < n; j++)
                {
                    int next = (j + 1) % n;
                    float u0 = SectionU[SecIndex[j]];
                    float u1 = SectionU[SecIndex[next]];
                    b.Group = SecGroup[j] + (inTip ? 10 : 0);
                    b.Quad(rings[r][j], rings[r][next], rings[r + 1][next], rings[r + 1][j],
                        new Vector2(u0, vs[r]), new Vector2(u1, vs[r]), new Vector2(u1, vs[r + 1]), new Vector2(u0, vs[r + 1]),
                        inside);
                }
            }

            // close the point
            int last = ts.Count - 1;
            // The last ring is at k = 0.92; these triangles close it to the collapsed point at
            // TipT.
            Vector3 tip = TipPoint;
            Vector3 tipInside = BladePoint(ts[last], 0.5f);
            for (int j = 0; j < n; j++)
            {
                int next = (j + 1) % n;
                b.Group = SecGroup[j] + 10;
                b.Tri(rings[last][j], rings[last][next], tip,
                    new Vector2(SectionU[SecIndex[j]], vs[last]), new Vector2(SectionU[SecIndex[next]], vs[last]), new Vector2(0.5f, 1f),
                    tipInside);
            }

            // cap the base
            Vector3 baseCentre = BladePoint(0f, 0.5f);
            // The base cap has its own group, and its inside point lies 0.01 toward +Z, so the cap
            // faces −Z into the habaki.
            b.Group = 30;
            for (int j = 0; j < n; j++)
            {
                int next = (j + 1) % n;
                b.Tri(baseCentre, rings[0][j], rings[0][next],
                    new Vector2(0.5f, 0f), new Vector2(SectionU[SecIndex[j]], 0f), new Vector2(SectionU[SecIndex[next]], 0f),
                    baseCentre + new Vector3(0f, 0f, 0.01f));
            }
            // One smoothing pass over the whole blade with a 60° crease; the groups decide which
            // faces may blend.
            b.Smooth(0, 60f);
        }

        private static float Waist(float z)
        {
            // The handle narrows by up to 3.5% at the middle. 0.254 is HandleEnd − HandleStart, so
            // the sine runs from 0 at one end to 0 at the other.
            return 1f - 0.035f * Mathf.Sin(3.1415927f * Mathf.Clamp01((z - HandleStart) / 0.254f));
        }

        private static Vector3 HandlePoint(float u, float v, float h)
        {
            // Wrap v becomes z, clamped to the handle, so cord rows past the ends flatten onto the
            // end rings.
            float z = Mathf.Clamp(WrapV0 + v * WrapPitch, HandleStart, HandleEnd);
            // u = 0 is at −90°, the bottom (−Y), and u increases counter-clockwise around the
            // oval; h is added to both half-axes.
            float angle = (u - 0.25f) * 3.1415927f * 2f;
            float waist = Waist(z);
            return new Vector3(Mathf.Cos(angle) * (CoreRX * waist + h), Mathf.Sin(angle) * (CoreRY * waist + h), z);
        }

        /// <summary>
        /// The core is a 10 by 16 grid over the handle's full wrap v range. Its UVs are the wrap
        /// coordinates themselves, so the handle texture tiles once per pitch.
        /// </summary>
        private static void BuildHandleCore(MeshBuilder hb)
        {
            float v0 = HandleV(HandleStart);
            float v1 = HandleV(HandleEnd);
            hb.Group = 1;
            for (int i = 0; i < 10; i++)
            {
                float va = Mathf.Lerp(v0, v1, i / 10f);
                float vb = Mathf.Lerp(v0, v1, (i + 1) / 10f);
                for (int j = 0; j < 16; j++)
                {
                    float ua = j / 16f;
                    float ub = (j + 1) / 16f;
                    Vector3 inside = new Vector3(0f, 0f, WrapV0 + (va + vb) * 0.5f * WrapPitch);
                    hb.Quad(HandlePoint(ua, va, 0f), HandlePoint(ub, va, 0f), HandlePoint(ub, vb, 0f), HandlePoint(ua, vb, 0f),
                        new Vector2(ua, va), new Vector2(ub, va), new Vector2(ub, vb), new Vector2(ua, vb),
                        inside);
                }
            }
            hb.Smooth(0, 60f);
        }

        /// <summary>
        /// Builds raised cord strips in the two diagonal directions, two lanes each, in the same
        /// coordinates PaintHandle uses.
        /// </summary>
        private static void BuildWrap(MeshBuilder wb)
        {
            float v0 = HandleV(HandleStart);
            float v1 = HandleV(HandleEnd);
            // The cord cross-section spans 0.3..0.7 of a diamond unit, exactly the texels
            // PaintHandle paints as cord. Its outer columns have no lift, so the strip edges tuck
            // under the surface.
            float[] across = { 0.3f, 0.355f, 0.5f, 0.645f, 0.7f };
            float[] lift = { 0f, 0.85f, 1f, 0.85f, 0f };
            wb.Group = 1;

            for (int dir = 0; dir < 2; dir++)
            {
                for (int lane = 0; lane < 2; lane++)
                {
                    float mid = lane + 0.5f;
                    // Strand coordinate b runs along the strand, and v = (a − b)/2. These bounds
                    // cover every a in mid ± 0.3 over the whole v0..v1 range.
                    float from = dir == 0 ? mid - 0.3f - 2f * v1 : mid - 0.3f + 2f * v0;
                    float to = dir == 0 ? mid + 0.3f - 2f * v0 : mid + 0.3f + 2f * v1;
                    int first = Mathf.FloorToInt(from / 0.25f);
                    int lastStep = Mathf.CeilToInt(to / 0.25f);
                    int cols = across.Length;
                    int rows = lastStep - first + 1;
                    Vector3[,] pts = new Vector3[rows, cols];
                    Vector2[,] uvs = new Vector2[rows, cols];
                    float[,] vv = new float[rows, cols];

                    for (int r = 0; r < rows; r++)
                    {
                        float p = (first + r) * 0.25f;
                        // cos(π(p − 0.5 − lane)) changes sign every unit of p, and the two
                        // directions use opposite signs, so where one strand is raised the
                        // crossing strand is lowered.
                        float weave = Mathf.Cos(3.1415927f * (p - 0.5f - lane));
                        float height = dir == 0 ? RibbonBase + RibbonWeave * weave : RibbonBase - RibbonWeave * weave;
                        for (int c = 0; c < cols; c++)
                        {
                            float s = lane + across[c];
                            float a = dir == 0 ? s : p;
                            float b = dir == 0 ? p : s;
                            // u = (a + b)/4 and v = (a − b)/2 invert PaintHandle's d1 = 2u + v and
                            // d2 = 2u − v, so this strip samples its own strand's texels.
                            float u = (a + b) * 0.25f;
                            float v = (a - b) * 0.5f;
                            // Columns with zero lift sit 0.0002 below the core so no gap shows at
                            // the cord edge.
                            float hgt = lift[c] > 0f ? height * lift[c] : -0.0002f;
                            pts[r, c] = HandlePoint(u, v, hgt);
                            uvs[r, c] = new Vector2(u, v);
                            vv[r, c] = v;
                        }
                    }

                    for (int r = 0; r + 1 < rows; r++)
                    {
                        for (int c = 0; c + 1 < cols; c++)
                        {
                            float a = vv[r, c];
                            float b = vv[r, c + 1];
                            float d = vv[r + 1, c + 1];
                            float e = vv[r + 1, c];
                            // Quads lying wholly beyond either handle end are skipped; partly
                            // overlapping ones stay and are clamped by HandlePoint.
                            if (Mathf.Max(Mathf.Max(a, b), Mathf.Max(d, e)) < v0 || Mathf.Min(Mathf.Min(a, b), Mathf.Min(d, e)) > v1)
                                continue;
                            Vector3 centre = (pts[r, c] + pts[r + 1, c + 1]) * 0.5f;
                            wb.Quad(pts[r, c], pts[r, c + 1], pts[r + 1, c + 1], pts[r + 1, c],
                                uvs[r, c], uvs[r, c + 1], uvs[r + 1, c + 1], uvs[r + 1, c],
                                new Vector3(0f, 0f, centre.z));
                        }
                    }
                }
            }
            wb.Smooth(0, 30f);
        }

        /// <summary>
        /// Pommel cap (with a raised ring near its back) and collar lathes use the cap oval; the
        /// seppa use their own wider oval. All lathes sample strip row 0, the brass row.
        /// </summary>
        private static void BuildFittings(MeshBuilder fb)
        {
            // pommel cap
            Lathe(fb, new (float, float)[]
            {
                (PommelStart, 0f), (-0.2238f, 0.45f), (-0.2228f, 0.72f), (-0.22080001f, 0.9f), (-0.21800001f, 0.985f),
                (-0.215f, 1f), (-0.2085f, 1f), (-0.2078f, 1.04f), (-0.2052f, 1.04f), (-0.2045f, 1f),
                (-0.1965f, 1f), (-0.1965f, 0.8f),
            }, CapRX, CapRY, 16, 0, 35f);
            // collar
            Lathe(fb, new (float, float)[]
            {
                (CollarStart, 0.8f), (CollarStart, 1f), (0.0655f, 1f), (0.0655f, 1.05f), (CollarEnd, 1.05f), (CollarEnd, 0.8f),
            }, CapRX, CapRY, 16, 0, 35f);
            // seppa on both sides of the guard
            Lathe(fb, new (float, float)[]
            {
                (CollarEnd, 0f), (CollarEnd, 1f), (GuardStart, 1f), (GuardStart, 0f),
            }, SeppaRX, SeppaRY, 24, 0, 35f);
            // The second seppa fills the gap between the guard and the habaki.
            Lathe(fb, new (float, float)[]
            {
                (GuardEnd, 0f), (GuardEnd, 1f), (HabakiStart, 1f), (HabakiStart, 0f),
            }, SeppaRX, SeppaRY, 24, 0, 35f);
            BuildTsuba(fb);
            BuildHabaki(fb);
            // Menuki sit at wrap v 3.5 on the +X side and v 2.5 on the −X side, that is z ≈
            // −0.0554 and ≈ −0.0906.
            Menuki(fb, 1f, 3.5f);
            Menuki(fb, -1f, 2.5f);
        }

        /// <summary>Turns a (z, radius factor) profile around the Z axis on an oval rx/ry.</summary>
        private static void Lathe(MeshBuilder mb, (float z, float scale)[] prof, float rx, float ry, int sides, int row, float crease)
        {
            // Profile point at ring index and angle step; the oval is rx by ry scaled by the
            // ring's radius factor.
            Vector3 P(int ring, int step)
            {
                float angle = 6.2831855f * step / sides;
                return new Vector3(Mathf.Cos(angle) * rx * prof[ring].scale, Mathf.Sin(angle) * ry * prof[ring].scale, prof[ring].z);
            }

            // Smooth later treats only vertices from here on, and the new group keeps this lathe
            // from blending with other fittings.
            int start = mb.Count;
            mb.Group++;
            float meanR = (rx + ry) * 0.5f;
            float[] dist = new float[prof.Length];
            for (int i = 1; i < prof.Length; i++)
            {
                float dz = prof[i].z - prof[i - 1].z;
                float dr = (prof[i].scale - prof[i - 1].scale) * meanR;
                // Cumulative length along the profile (axial change and radius change at the mean
                // radius), used to spread texture v by length.
                dist[i] = dist[i - 1] + Mathf.Sqrt(dz * dz + dr * dr);
            }
            float total = Mathf.Max(1e-06f, dist[prof.Length - 1]);

            for (int i = 0; i + 1 < prof.Length; i++)
            {
                // (nRadial, nAxial) is the profile segment's outward normal: a segment moving
                // along +Z at constant radius has a purely radial normal.
                float nRadial = prof[i + 1].z - prof[i].z;
                float nAxial = -((prof[i + 1].scale - prof[i].scale) * meanR);
                float len = Mathf.Sqrt(nAxial * nAxial + nRadial * nRadial);
                // Zero-length profile segments are skipped, which guards the division that
                // follows.
                if (len < 1e-09f)
                    continue;
                nAxial /= len;
                nRadial /= len;
                float v0 = StripV(row, dist[i] / total);
                float v1 = StripV(row, dist[i + 1] / total);
                for (int k = 0; k < sides; k++)
                {
                    float mid = 6.2831855f * (k + 0.5f) / sides;
                    Vector3 a = P(i, k);
                    Vector3 b = P(i, k + 1);
                    Vector3 c = P(i + 1, k);
                    Vector3 d = P(i + 1, k + 1);
                    // The inside point is 1 mm behind the quad's centre along the inward normal,
                    // so Add orients even flat disc faces correctly.
                    Vector3 inside = (a + b + c + d) * 0.25f - 0.001f * new Vector3(Mathf.Cos(mid) * nRadial, Mathf.Sin(mid) * nRadial, nAxial);
                    float u0 = (float)k / sides;
                    float u1 = (float)(k + 1) / sides;
                    mb.Quad(a, b, d, c, new Vector2(u0, v0), new Vector2(u1, v0), new Vector2(u1, v1), new Vector2(u0, v1), inside);
                }
            }
            mb.Smooth(start, crease);
        }

        /// <summary>
        /// Builds the tsuba plate segment by segment, with both faces, the raised rim, the bevel,
        /// the outer edge and the walls of the four openings.
        /// </summary>
        private static void BuildTsuba(MeshBuilder fb)
        {
            Vector3 P(float theta, float rho, float z)
            {
                Vector2 xy = TsubaXY(theta, rho);
                return new Vector3(xy.x, xy.y, z);
            }

            Vector2 D(Vector3 p)
            {
                return DiscUV(p.x, p.y);
            }

            int start = fb.Count;
            float zc = TsubaZ;

            // Side walls map into strip row 1 (bronze): u per segment, v across the 0.011
            // thickness span (2 × TsubaRimHalf).
            Vector2 W(int seg, float z)
            {
                return new Vector2(seg / (float)TsubaSegments, StripV(1, Mathf.Clamp01((z - (zc - TsubaRimHalf)) / 0.011f)));
            }

            float[] angles = new float[TsubaSegments + 1];
            for (int i = 0; i <= TsubaSegments; i++)
                angles[i] = 6.2831855f * i / TsubaSegments;

            for (int e = 0; e < TsubaSegments; e++)
            {
                float a0 = angles[e];
                float a1 = angles[e + 1];
                float am = (a0 + a1) * 0.5f;
                float h0 = TsubaHoleHalf(a0);
                float h1 = TsubaHoleHalf(a1);
                // Segments where either end lies in an opening get walls; with h = 0 at one end,
                // the wall tapers to a point at HoleRho.
                bool hole = h0 > 0f || h1 > 0f;

                for (int side = -1; side <= 1; side += 2)
                {
                    float zPlate = zc + side * TsubaPlateHalf;
                    float zRim = zc + side * TsubaRimHalf;
                    float zEdge = zc + side * TsubaEdgeHalf;
                    int back = side <= 0 ? 1 : 0;
                    Vector3 centre = new Vector3(0f, 0f, zPlate);
                    Vector3 mid = new Vector3(0f, 0f, zc);

                    // plate face
                    fb.Group = 1 + back;
                    // From the centre outward: a fan to rho 0.4, then a quad to the opening's
                    // inner edge, then one from its outer edge to the rim. Where there is no
                    // opening the two quads meet at HoleRho and the plate is closed.
                    Vector3 in0 = P(a0, 0.4f, zPlate);
                    Vector3 in1 = P(a1, 0.4f, zPlate);
                    fb.Tri(centre, in0, in1, D(centre), D(in0), D(in1), mid);
                    Vector3 holeIn0 = P(a0, HoleRho - h0, zPlate);
                    Vector3 holeIn1 = P(a1, HoleRho - h1, zPlate);
                    Vector3 holeOut0 = P(a0, HoleRho + h0, zPlate);
                    Vector3 holeOut1 = P(a1, HoleRho + h1, zPlate);
                    Vector3 rim0 = P(a0, TsubaRimRho, zPlate);
                    Vector3 rim1 = P(a1, TsubaRimRho, zPlate);
                    fb.Quad(in0, in1, holeIn1, holeIn0, D(in0), D(in1), D(holeIn1), D(holeIn0), new Vector3(in0.x, in0.y, zc));
                    fb.Quad(holeOut0, holeOut1, rim1, rim0, D(holeOut0), D(holeOut1), D(rim1), D(rim0), new Vector3(holeOut0.x, holeOut0.y, zc));

                    // rim face
                    fb.Group = 3 + back;
                    // The rim top sits at zRim, beyond the plate, and the bevel quad slopes down
                    // to the thinner outer edge at zEdge.
                    Vector3 rimTop0 = P(a0, TsubaRimRho, zRim);
                    Vector3 rimTop1 = P(a1, TsubaRimRho, zRim);
                    Vector3 bevel0 = P(a0, TsubaBevelRho, zRim);
                    Vector3 bevel1 = P(a1, TsubaBevelRho, zRim);
                    Vector3 edge0 = P(a0, 1f, zEdge);
                    Vector3 edge1 = P(a1, 1f, zEdge);
                    fb.Quad(rimTop0, rimTop1, bevel1, bevel0, D(rimTop0), D(rimTop1), D(bevel1), D(bevel0), new Vector3(rimTop0.x, rimTop0.y, zc));

                    // outer bevel
                    fb.Group = 5 + back;
                    // back puts the front and back faces in separate groups (odd and even), so
                    // they never smooth across the plate.
                    fb.Quad(bevel0, bevel1, edge1, edge0, D(bevel0), D(bevel1), D(edge1), D(edge0), new Vector3(bevel0.x, bevel0.y, zc));

                    // step from the plate up to the rim
                    fb.Group = 7;
                    // The step wall's inside point is at rho 0.9 on the centre plane, so it faces
                    // toward the centre and the plate.
                    fb.Quad(rim0, rim1, rimTop1, rimTop0, W(e, zPlate), W(e + 1, zPlate), W(e + 1, zRim), W(e, zRim), P(am, 0.90000004f, zc));
                }

                // outer edge band
                fb.Group = 8;
                // The band joins the back and front edges at rho 1, with its inside point inward
                // at rho 0.9.
                float zBack = zc - TsubaEdgeHalf;
                float zFront = zc + TsubaEdgeHalf;
                Vector3 ob0 = P(a0, 1f, zBack);
                Vector3 ob1 = P(a1, 1f, zBack);
                Vector3 of0 = P(a0, 1f, zFront);
                Vector3 of1 = P(a1, 1f, zFront);
                fb.Quad(ob0, ob1, of1, of0, W(e, zBack), W(e + 1, zBack), W(e + 1, zFront), W(e, zFront), P(am, 0.9f, zc));

                if (hole)
                {
                    // opening walls
                    fb.Group = 9;
                    // Each wall's inside point lies on the far side from the opening, so both
                    // walls face into it.
                    float zb = zc - TsubaPlateHalf;
                    float zf = zc + TsubaPlateHalf;
                    float meanHalf = (h0 + h1) * 0.5f;
                    Vector3 p0 = P(a0, HoleRho - h0, zb);
                    Vector3 p1 = P(a1, HoleRho - h1, zb);
                    Vector3 p2 = P(a0, HoleRho - h0, zf);
                    Vector3 p3 = P(a1, HoleRho - h1, zf);
                    fb.Quad(p0, p1, p3, p2, W(e, zb), W(e + 1, zb), W(e + 1, zf), W(e, zf), P(am, HoleRho - meanHalf - 0.05f, zc));
                    p0 = P(a0, HoleRho + h0, zb);
                    p1 = P(a1, HoleRho + h1, zb);
                    p2 = P(a0, HoleRho + h0, zf);
                    p3 = P(a1, HoleRho + h1, zf);
                    fb.Quad(p0, p1, p3, p2, W(e, zb), W(e + 1, zb), W(e + 1, zf), W(e, zf), P(am, HoleRho + meanHalf + 0.05f, zc));
                }
            }
            // One smoothing pass for all tsuba faces at 25°; the groups keep plate, rim, bevel and
            // walls apart.
            fb.Smooth(start, 25f);
        }

        /// <summary>Habaki: a sleeve around the blade base, thinning toward its front.</summary>
        private static void BuildHabaki(MeshBuilder fb)
        {
            // A sleeve that follows the blade section: each profile station offsets the blade's
            // outline outward by 2.1 mm times its lift.
            int start = fb.Count;
            fb.Group++;
            (float z, float lift)[] prof = { (HabakiStart, 1f), (0.115f, 1f), (0.119f, 0.55f), (HabakiEnd, 0.1f) };
            // The lift stays full up to z 0.115, then drops to 0.55 and to 0.1 at HabakiEnd, so
            // the sleeve thins toward its front.
            int n = SecIndex.Length;
            Vector3[][] rings = new Vector3[prof.Length][];
            Vector3[] centres = new Vector3[prof.Length];

            for (int f = 0; f < prof.Length; f++)
            {
                // The first station lies in front of BladeStart; the clamp uses the base section
                // there.
                float t = Mathf.Max(0f, (prof[f].z - BladeStart) / BladeLength);
                Vector3[] surf = new Vector3[n];
                for (int j = 0; j < n; j++)
                    surf[j] = BladeSurface(t, SectionU[SecIndex[j]], SecSide[j], 0f);
                Vector3 axis = BladePoint(t, 0.5f);

                rings[f] = new Vector3[n];
                for (int k = 0; k < n; k++)
                {
                    // The outline's tangent is taken from the two neighbouring points, and its 2D
                    // perpendicular is flipped when it points toward the blade axis, so every
                    // offset goes outward.
                    Vector3 tangent = surf[(k + 1) % n] - surf[(k + n - 1) % n];
                    Vector3 normal = MeshBuilder.Unit(new Vector3(tangent.y, -tangent.x, 0f));
                    Vector3 outward = surf[k] - axis;
                    if (normal.x * outward.x + normal.y * outward.y < 0f)
                        normal = -normal;
                    // Point 4 is the cutting edge; it gets 80% of the offset.
                    float thick = 0.0021f * prof[f].lift * (k == 4 ? 0.8f : 1f);
                    rings[f][k] = new Vector3(surf[k].x + normal.x * thick, surf[k].y + normal.y * thick, prof[f].z);
                }
                centres[f] = new Vector3(axis.x, axis.y, prof[f].z);
            }

            for (int p = 0; p + 1 < prof.Length; p++)
            {
                // v maps the habaki's 0.0375 length onto the brass strip row.
                float v0 = StripV(0, (prof[p].z - HabakiStart) / 0.0375f);
                float v1 = StripV(0, (prof[p + 1].z - HabakiStart) / 0.0375f);
                for (int s = 0; s < n; s++)
                {
                    int next = (s + 1) % n;
                    float u0 = (float)s / n;
                    float u1 = (float)(s + 1) / n;
                    fb.Quad(rings[p][s], rings[p][next], rings[p + 1][next], rings[p + 1][s],
                        new Vector2(u0, v0), new Vector2(u1, v0), new Vector2(u1, v1), new Vector2(u0, v1),
                        (centres[p] + centres[p + 1]) * 0.5f);
                }
            }
            fb.Smooth(start, 35f);
        }

        /// <summary>Menuki: a small oval dome on one side of the handle at wrap position v.</summary>
        private static void Menuki(MeshBuilder fb, float side, float v)
        {
            // A dome of four latitude rings (0°, 35°, 65°, 90° from the apex) with ten segments
            // each.
            int start = fb.Count;
            fb.Group++;
            float z = WrapV0 + v * WrapPitch;
            Vector3 nrm = new Vector3(side, 0f, 0f);
            // The dome's base sits 0.9 mm inside the waisted core surface, so it sinks into the
            // wrap.
            Vector3 centre = new Vector3(side * (CoreRX * Waist(z) - 0.0009f), 0f, z);
            float[] phis = { 0f, 35f, 65f, 90f };

            Vector3 Q(int ring, int seg)
            {
                float phi = phis[ring] * 0.017453292f;
                float angle = 6.2831855f * seg / 10f;
                // The dome reaches 3.4 mm out from the handle, 5 mm in Y (squashed by up to 12% at
                // some angles) and 8.5 mm along the handle.
                float squash = 1f - 0.12f * Mathf.Cos(2f * angle);
                return centre + nrm * (0.0034f * Mathf.Cos(phi))
                    + new Vector3(0f, 0.005f * Mathf.Sin(phi) * Mathf.Cos(angle) * squash, 0.0085f * Mathf.Sin(phi) * Mathf.Sin(angle));
            }

            for (int r = 0; r + 1 < phis.Length; r++)
            {
                // Apex to base maps to tz 0.5..0.1 in the brass row.
                float v0 = StripV(0, 0.5f - 0.4f * phis[r] / 90f);
                float v1 = StripV(0, 0.5f - 0.4f * phis[r + 1] / 90f);
                for (int s = 0; s < 10; s++)
                {
                    float u0 = s / 10f;
                    float u1 = (s + 1) / 10f;
                    fb.Quad(Q(r, s), Q(r, s + 1), Q(r + 1, s + 1), Q(r + 1, s),
                        new Vector2(u0, v0), new Vector2(u1, v0), new Vector2(u1, v1), new Vector2(u0, v1),
                        centre);
                }
            }
            fb.Smooth(start, 50f);
        }

        // ---------------- icon ----------------

        internal static List<IconPart> GetIconParts(float shadowRatio = 0.64f)
        {
            // The default shadow ratio is 0.64, used when the caller does not read one from a
            // material.
            return GetIconParts(shadowRatio, null);
        }

        internal static List<IconPart> GetIconParts(float shadowRatio, Painter painter)
        {
            // Icon data is built from fresh geometry rather than the cached Unity meshes, so it
            // needs no GPU mesh to read back.
            BuildGeometry(out MeshBuilder blade, out MeshBuilder handle, out MeshBuilder wrap, out MeshBuilder fittings);
            List<IconPart> parts = new List<IconPart>(4);

            void AddIconPart(MeshBuilder mb, string name, Part part)
            {
                IconPart icon = mb.ToIconPart(name);
                TextureWrapMode wu, wv;
                Color baseColor;
                // A painter supplies its own pixels and base colour; otherwise the config palette
                // and PartBaseColor are used.
                if (painter != null)
                {
                    painter(part, out icon.TexWidth, out icon.TexHeight, out wu, out wv, out icon.Albedo, out icon.Specular, out baseColor);
                }
                else
                {
                    PaintPart(part, out icon.TexWidth, out icon.TexHeight, out wu, out wv, out icon.Albedo, out icon.Specular);
                    baseColor = PartBaseColor(part);
                }
                icon.RepeatU = wu == TextureWrapMode.Repeat;
                icon.RepeatV = wv == TextureWrapMode.Repeat;
                // The shadow tint is the same per-channel multiplier the toon materials use.
                icon.ShadowTint = ShadowMultiplier(baseColor, shadowRatio);
                parts.Add(icon);
            }

            AddIconPart(blade, "blade", Part.Blade);
            AddIconPart(handle, "handle", Part.Handle);
            // The wrap cord is painted with the handle texture, as it is in the model.
            AddIconPart(wrap, "wrap", Part.Handle);
            AddIconPart(fittings, "fittings", Part.Fittings);
            return parts;
        }

        /// <summary>White diagonal katana silhouette on a transparent 256x256 sprite.</summary>
        public static Sprite CreateIcon()
        {
            // The silhouette runs diagonally from (0.1, 0.1) to (0.92, 0.92) in texture space.
            // Each pixel is given a position along it (0..1) and an offset across it.
            Texture2D tex = new Texture2D(256, 256, TextureFormat.RGBA32, false) { name = "katana_icon" };
            tex.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[256 * 256];

            Vector2 from = new Vector2(0.1f, 0.1f);
            Vector2 to = new Vector2(0.92f, 0.92f);
            Vector2 dir = (to - from).normalized;
            Vector2 perp = new Vector2(-dir.y, dir.x);
            float length = (to - from).magnitude;
            // 0.005859375 is 1.5 / 256, an anti-aliasing width of 1.5 pixels.
            float aa = 0.005859375f;

            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    Vector2 p = new Vector2((x + 0.5f) / 256f, (y + 0.5f) / 256f) - from;
                    float along = Vector2.Dot(p, dir) / length;
                    float off = Vector2.Dot(p, perp);
                    float alpha = 0f;
                    if (along >= 0f && along <= 1f)
                    {
                        float half;
                        float centre = 0f;
                        float shade = 1f;
                        if (along < 0.025f)
                        {
                            // Sections along the sword: pommel to 2.5%, handle to 30%, tsuba to
                            // 32.8%, habaki to 36%, then the blade.
                            half = 0.034f;                            // pommel
                        }
                        else if (along < 0.3f)
                        {
                            half = 0.029f;                            // wrapped handle with diamonds
                            // Eight diamonds along the handle, as triangle-wave widths, cut the
                            // alpha to 55% to suggest the wrap.
                            float diamonds = (along - 0.025f) / 0.275f * 8f;
                            float tri = Mathf.Abs(diamonds - Mathf.Floor(diamonds) - 0.5f) * 2f;
                            if (Mathf.Abs(off) < 0.017f * (1f - tri))
                                shade = 0.55f;
                        }
                        else if (along < 0.328f)
                        {
                            half = 0.086f;                            // tsuba
                        }
                        else if (along < 0.36f)
                        {
                            half = 0.034f;                            // habaki
                        }
                        else
                        {
                            // The blade's centre line bows sideways by 0.055·t², and its half
                            // width narrows from 0.032 to 0.023. Over the last 7% it tapers
                            // linearly to the point.
                            float t = (along - 0.36f) / 0.64f;        // curved blade
                            centre = 0.055f * t * t;
                            half = Mathf.Lerp(0.032f, 0.023f, t);
                            if (t > 0.93f)
                                half *= Mathf.Clamp01((1f - t) / 0.07f);
                        }
                        float dist = Mathf.Abs(off - centre) - half;
                        // Alpha is 1 well inside, 0.5 on the outline and 0 by 0.75 pixel outside,
                        // multiplied by the diamond shade.
                        alpha = Mathf.Clamp01(0.5f - dist / aa) * shade;
                    }
                    byte a = (byte)Mathf.RoundToInt(alpha * 255f);
                    px[y * 256 + x] = new Color32(255, 255, 255, a);
                }
            }

            tex.SetPixels32(px);
            // No mipmaps, and the texture stays readable.
            tex.Apply(false, false);
            tex.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            // At 100 pixels per unit the 256-pixel sprite is 2.56 units across, with a centred
            // pivot.
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, 256f, 256f), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "katana_icon";
            sprite.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }

        // ---------------- nested types ----------------

        internal sealed class Palette
        {
            /// <summary>
            /// The first four colours come from config through FromConfig; the ray skin, edge and
            /// streak colours are fixed defaults.
            /// </summary>
            public Color Steel;
            public Color Wrap;
            public Color Brass;
            public Color Bronze;
            public Color Same = new Color(0.9f, 0.87f, 0.78f);
            public Color SameShade = new Color(0.78f, 0.74f, 0.66f);
            public Color SameDot = new Color(0.82f, 0.78f, 0.68f);
            public Color Edge = Color.white;
            public Color StreakTint = new Color(0.55f, 0.6f, 0.75f);

            public static Palette FromConfig()
            {
                return new Palette
                {
                    Steel = BladeBase,
                    Wrap = WrapBase,
                    Brass = BrassBase,
                    Bronze = BronzeBase,
                };
            }

            /// <summary>
            /// Handle maps to the wrap colour, blade to steel, and anything else to bronze.
            /// </summary>
            public Color BaseColor(Part part)
            {
                switch (part)
                {
                    case Part.Handle:
                        return Wrap;
                    case Part.Blade:
                        return Steel;
                }
                return Bronze;
            }
        }

        /// <summary>
        /// Collects an unindexed triangle list: each triangle adds three vertices of its own, so
        /// Smooth has to find coincident positions to share normals.
        /// </summary>
        private sealed class MeshBuilder
        {
            /// <summary>
            /// The smoothing group stamped on every triangle added while it holds this value.
            /// </summary>
            public int Group;

            private readonly List<Vector3> verts = new List<Vector3>();
            private readonly List<Vector3> normals = new List<Vector3>();
            private readonly List<Vector2> uvs = new List<Vector2>();
            private readonly List<int> tris = new List<int>();
            private readonly List<int> groups = new List<int>();

            /// <summary>
            /// Normalises in double precision. Lengths up to 1e-30, or NaN, give the zero vector,
            /// which Add takes as a degenerate triangle.
            /// </summary>
            public static Vector3 Unit(Vector3 x)
            {
                double len = Math.Sqrt((double)x.x * x.x + (double)x.y * x.y + (double)x.z * x.z);
                if (!(len > 1e-30))
                    return Vector3.zero;
                return new Vector3((float)(x.x / len), (float)(x.y / len), (float)(x.z / len));
            }

            public int Count
            {
                get { return verts.Count; }
            }

            /// <summary>
            /// Both add outward-facing triangles; a quad is split along a–c.
            /// </summary>
            public void Tri(Vector3 a, Vector3 b, Vector3 c, Vector2 ua, Vector2 ub, Vector2 uc, Vector3 inside)
            {
                Add(a, b, c, ua, ub, uc, null, null, null, inside);
            }

            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud, Vector3 inside)
            {
                Add(a, b, c, ua, ub, uc, null, null, null, inside);
                Add(a, c, d, ua, uc, ud, null, null, null, inside);
            }

            /// <summary>Adds a triangle facing away from <paramref name="inside"/>; degenerate ones are dropped.</summary>
            public void Add(Vector3 a, Vector3 b, Vector3 c, Vector2 ua, Vector2 ub, Vector2 uc, Vector3? na, Vector3? nb, Vector3? nc, Vector3 inside)
            {
                // Degenerate triangles (zero area, or non-finite input) are dropped.
                Vector3 normal = Unit(Vector3.Cross(b - a, c - a));
                if (normal == Vector3.zero)
                    return;

                Vector3 centre = (a + b + c) / 3f;
                // A triangle whose normal points toward the inside point has b and c swapped,
                // together with their UVs and normals, so every triangle faces away from it.
                if (Vector3.Dot(normal, centre - inside) < 0f)
                {
                    Vector3 tv = b; b = c; c = tv;
                    Vector2 tu = ub; ub = uc; uc = tu;
                    Vector3? tn = nb; nb = nc; nc = tn;
                    normal = -normal;
                }

                int index = verts.Count;
                verts.Add(a);
                verts.Add(b);
                verts.Add(c);
                normals.Add(na ?? normal);
                normals.Add(nb ?? normal);
                normals.Add(nc ?? normal);
                uvs.Add(ua);
                uvs.Add(ub);
                uvs.Add(uc);
                tris.Add(index);
                tris.Add(index + 1);
                tris.Add(index + 2);
                // One group entry per triangle, kept parallel to the triangle list for Smooth.
                groups.Add(Group);
            }

            /// <summary>Angle-weighted smooth normals for the vertices from <paramref name="from"/> on,
            /// shared only within a group and below the crease angle.</summary>
            public void Smooth(int from, float creaseDeg)
            {
                (long, long, long) Key(Vector3 p)
                {
                    // Positions are rounded to micrometres, so vertices that match to within about
                    // half a micrometre count as shared.
                    return ((long)Mathf.Round(p.x * 1e+06f), (long)Mathf.Round(p.y * 1e+06f), (long)Mathf.Round(p.z * 1e+06f));
                }

                // from must be a vertex count at a triangle boundary, as the callers pass the
                // Count taken before adding.
                int count = verts.Count - from;
                if (count <= 0)
                    return;

                // The crease angle becomes a minimum cosine. For example, 60° allows neighbours
                // whose face normals differ by up to 60°.
                float minDot = Mathf.Cos(creaseDeg * 0.017453292f);
                int triCount = count / 3;
                Vector3[] faceNormals = new Vector3[triCount];
                float[] cornerAngles = new float[count];
                for (int f = 0; f < triCount; f++)
                {
                    int i = from + f * 3;
                    Vector3 a = verts[i];
                    Vector3 b = verts[i + 1];
                    Vector3 c = verts[i + 2];
                    faceNormals[f] = Unit(Vector3.Cross(b - a, c - a));
                    cornerAngles[f * 3] = Vector3.Angle(b - a, c - a);
                    cornerAngles[f * 3 + 1] = Vector3.Angle(c - b, a - b);
                    cornerAngles[f * 3 + 2] = Vector3.Angle(a - c, b - c);
                }

                // Groups the local vertex indices by rounded position.
                Dictionary<(long, long, long), List<int>> shared = new Dictionary<(long, long, long), List<int>>();
                for (int i = 0; i < count; i++)
                {
                    (long, long, long) key = Key(verts[from + i]);
                    if (!shared.TryGetValue(key, out List<int> list))
                        shared[key] = list = new List<int>(6);
                    list.Add(i);
                }

                // The last triCount group entries belong to the triangles from `from` on, since
                // three vertices are added per triangle.
                int groupBase = groups.Count - triCount;
                for (int i = 0; i < count; i++)
                {
                    int tri = i / 3;
                    Vector3 sum = Vector3.zero;
                    foreach (int other in shared[Key(verts[from + i])])
                    {
                        int otherTri = other / 3;
                        // A neighbour face counts only when it is in the same group and within the
                        // crease angle; each counted face is weighted by its corner angle at the
                        // shared vertex.
                        if (groups[groupBase + otherTri] == groups[groupBase + tri]
                            && Vector3.Dot(faceNormals[tri], faceNormals[otherTri]) >= minDot)
                        {
                            sum += faceNormals[otherTri] * cornerAngles[other];
                        }
                    }
                    // The vertex's own face always qualifies, so the sum is zero only for a
                    // degenerate face, which falls back to the face normal.
                    normals[from + i] = sum != Vector3.zero ? Unit(sum) : faceNormals[tri];
                }
            }

            /// <summary>
            /// Copies the builder's lists into a new icon part; texture fields are filled by the
            /// caller.
            /// </summary>
            public IconPart ToIconPart(string name)
            {
                return new IconPart
                {
                    Name = name,
                    Vertices = verts.ToArray(),
                    Normals = normals.ToArray(),
                    UV = uvs.ToArray(),
                    Triangles = tris.ToArray(),
                };
            }

            /// <summary>
            /// Vertex colours are set to opaque white, and tangents are computed from the normals
            /// and UVs. The mesh is kept through unused-asset unloading because the static fields
            /// hold it.
            /// </summary>
            public Mesh ToMesh(string name)
            {
                Mesh mesh = new Mesh { name = name };
                mesh.SetVertices(verts);
                mesh.SetNormals(normals);
                mesh.SetUVs(0, uvs);
                Color32[] colors = new Color32[verts.Count];
                for (int i = 0; i < colors.Length; i++)
                    colors[i] = new Color32(255, 255, 255, 255);
                mesh.SetColors(colors);
                mesh.SetTriangles(tris, 0);
                mesh.RecalculateBounds();
                mesh.RecalculateTangents();
                mesh.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                return mesh;
            }
        }

        /// <summary>
        /// Raw mesh arrays plus painted pixels for one model part; RepeatU and RepeatV copy the
        /// texture wrap modes, and ShadowTint is the shadow multiplier for that part.
        /// </summary>
        internal sealed class IconPart
        {
            public string Name;
            public Vector3[] Vertices;
            public Vector3[] Normals;
            public Vector2[] UV;
            public int[] Triangles;
            public Color32[] Albedo;
            public Color32[] Specular;
            public int TexWidth;
            public int TexHeight;
            public bool RepeatU;
            public bool RepeatV;
            public Color ShadowTint;
        }

        /// <summary>
        /// Same outputs as PaintPart plus a base colour, which GetIconParts uses for the shadow
        /// tint.
        /// </summary>
        internal delegate void Painter(Part part, out int w, out int h, out TextureWrapMode wu, out TextureWrapMode wv, out Color32[] albedo, out Color32[] specular, out Color baseColor);

        /// <summary>
        /// Part names appear in material and texture cache keys and in texture and material names.
        /// </summary>
        internal enum Part
        {
            Blade = 0,
            Handle = 1,
            Fittings = 2,
        }
    }
}
