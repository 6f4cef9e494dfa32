/*
 * Builds and drives the particle systems and line renderers that decorate a katana blade, picking
 * one of eight looks by Style. Create attaches the component under the blade root and tries to
 * build at once; if the materials are not ready, LateUpdate keeps retrying. Idle and swing
 * emitters and the blade-bound lines go into a content object under the flair. Hit, kill and flash
 * emitters, the world-space bolts and the flash light go into a separate impacts object that has
 * no parent. OnSwing, OnHit and OnKill raise rates, pop bursts and start flashes, while LateUpdate
 * ages timers, follows visibility, scale and effect-level changes, and runs the storm, prism and
 * void updates plus particle attraction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Pigeon.Movement;
using Random = UnityEngine.Random;

namespace KatanaMod
{
    // Particle and line flair around a katana blade: idle ambience, swing bursts and hit/kill pops, one look per style.
    [DefaultExecutionOrder(1200)]
    internal sealed class KatanaFlairFx : MonoBehaviour
    {
        /// <summary>
        /// BladeStart, BladeLength and Sori describe the blade's centre line for AxisLocal: depth z
        /// runs from BladeStart over BladeLength, and height rises by up to Sori along a squared
        /// curve toward the tip.
        /// </summary>
        private const float BladeStart = 0.086f;
        private const float BladeLength = 0.76f;
        private const float Sori = 0.026f;
        /// <summary>
        /// A full turn in radians, used for random start rotations, ring-star angles and Tumble's
        /// per-axis ranges, since the particle API takes radians there.
        /// </summary>
        private const float TwoPi = 6.2831855f;
        /// <summary>
        /// The blade tip in root space. It is the fallback spot for kill effects, the far end of
        /// the segment in Attract mode 2 and the fixed end of the storm hit bolt.
        /// </summary>
        private static readonly Vector3 TipLocal = KatanaVisual.TipPoint;

        // Where every world system sits under the flair root.
        private static readonly Vector3 SysOffset = new Vector3(0f, 0.01f, 0.5f);
        /// <summary>
        /// The centre of the InBox emitter boxes, in root space. InBox subtracts the system's own
        /// offset, so the box lands here wherever the emitter sits.
        /// </summary>
        private static readonly Vector3 BladeCenter = KatanaVisual.BladePoint(0.5368421f, 0.5f);

        /// <summary>
        /// Under Calm, local systems marked Keep emit at this fraction of their rate while other
        /// local systems stop; see Fx.ApplyRate.
        /// </summary>
        private const float CalmKeepRate = 0.5f;
        /// <summary>
        /// The width multiplier for the prism edge line and the void seams when Calm is on.
        /// </summary>
        private const float CalmLineWidth = 0.6f;
        /// <summary>
        /// ImpactSpeedMul and ImpactLifeMul shorten impact bursts: the first scales their start
        /// speed in Fx.ApplyScale, the second their lifetime once in Tame.
        /// </summary>
        private const float ImpactSpeedMul = 0.6f;
        private const float ImpactLifeMul = 0.65f;
        /// <summary>
        /// Applied once in Tame to per-particle trails on world and impact systems.
        /// </summary>
        private const float TrailLifeMul = 0.5f;
        /// <summary>
        /// Seconds that must pass after a shown hit before a light hit shows another pop; heavy
        /// hits ignore it.
        /// </summary>
        private const float HitPopInterval = 0.12f;

        /// <summary>
        /// Short aliases for the material kinds used by the builders. FlairMaterials.IsAlpha on the
        /// kind decides the sort mode and whether a system counts as additive for tinting.
        /// </summary>
        private const FlairMaterials.Kind AS = FlairMaterials.Kind.AddShapes;
        private const FlairMaterials.Kind BS = FlairMaterials.Kind.AlphaShapes;
        private const FlairMaterials.Kind AF = FlairMaterials.Kind.AddFlip;
        private const FlairMaterials.Kind BF = FlairMaterials.Kind.AlphaFlip;

        /// <summary>
        /// Colour and alpha key specs shared by several systems, in the text form that ColLife
        /// hands to FxUtil.Grad.
        /// </summary>
        private const string EmberCol = "0:fff6c8 .2:ffc050 .5:ff6a18 .8:c42808 1:500800";
        private const string BlinkAlpha = "0:0 .1:1 .22:.15 .38:1 .52:.15 .68:1 .85:.2 1:0";
        private const string FireflyCol = "0:eaff80 .5:c0ff50 1:90ff40";

        /// <summary>
        /// Static strips shared by every flair instance. Each is built on first use and kept across
        /// asset unloads by its hide flag.
        /// </summary>
        private static Mesh edgeMesh;
        private static Mesh areaMesh;

        /// <summary>
        /// Set once in Create to mark the first-person view, which trims particle caps, emission
        /// rates, pop counts and the largest particle size.
        /// </summary>
        private bool fp;
        /// <summary>
        /// Set by Kill; after that, LateUpdate and the hit and kill handlers return at once.
        /// </summary>
        private bool dead;
        /// <summary>
        /// built and buildFailed end TryBuild's retries: built is set after a full build,
        /// buildFailed after an exception or a lasting material failure.
        /// </summary>
        private bool built;
        private bool buildFailed;
        /// <summary>
        /// Starts true to match content being switched on at the end of the build; LateUpdate flips
        /// it when blade or gun visibility changes.
        /// </summary>
        private bool shown = true;
        /// <summary>
        /// The layer and rendering layer mask passed to Create, applied to every object and
        /// renderer this component makes.
        /// </summary>
        private int layer;
        private uint mask;
        /// <summary>
        /// blade is the root's child named blade, read for visibility. bladeMR is the same
        /// renderer, kept only when it is a MeshRenderer with a readable mesh, so OnBlade can emit
        /// from it.
        /// </summary>
        private Renderer blade;
        private MeshRenderer bladeMR;
        /// <summary>
        /// content holds the idle and swing systems and the blade bolts under this object and is
        /// hidden with the blade. impacts is a separate root object for hit and kill bursts, world
        /// bolts and the flash light.
        /// </summary>
        private GameObject content;
        private GameObject impacts;
        /// <summary>
        /// scale is the root's absolute lossy x scale, at least 0.001. appliedScale is the value
        /// last pushed into the systems; it starts at -1, meaning nothing has been applied yet.
        /// </summary>
        private float scale = 1f;
        private float appliedScale = -1f;
        /// <summary>
        /// A clock advanced by clamped frame time in LateUpdate once the flair is built; it drives
        /// hue cycles, pulses and the hit pop spacing.
        /// </summary>
        private float time;
        /// <summary>
        /// swingTimer counts down the current swing; swingDur keeps its starting value so ThemeTint
        /// can turn the remaining time into progress.
        /// </summary>
        private float swingTimer;
        private float swingDur = 0.25f;
        /// <summary>
        /// True while swing tints are written into start colours, so ThemeTint(false) knows there
        /// is something to undo.
        /// </summary>
        private bool themeTinted;
        /// <summary>
        /// Starts far in the past so the first hit always passes HitPopInterval and an early kill
        /// uses the blade tip rather than an unset lastHitW. At time 0.5, 0.5 - (-10) = 10.5, which
        /// is not under 1.
        /// </summary>
        private float lastHitTime = -10f;
        private Vector3 lastHitW;
        /// <summary>
        /// The effect-level version this instance last applied; it stays -1 until the build, and
        /// any later difference makes LateUpdate call ApplyLevel.
        /// </summary>
        private int fxVersion = -1;

        /// <summary>
        /// Holds every Fx made, including sub emitters and impact systems, and every Bolt; the
        /// scale, rate, tint and hide passes walk these lists.
        /// </summary>
        private readonly List<Fx> systems = new List<Fx>();
        private readonly List<Bolt> bolts = new List<Bolt>();
        /// <summary>
        /// A particle buffer shared by all Attract calls, grown to the largest cap seen.
        /// </summary>
        private ParticleSystem.Particle[] buf;

        /// <summary>
        /// Per-style slots filled by the Build methods. A style leaves the rest null, and Pop,
        /// Flash and RingStars return early on null.
        /// </summary>
        private Fx hitA, hitB, killA, killB, killC;
        private Fx flashGlow, flashStar, ring;
        private Fx hueA, ribbon;
        /// <summary>
        /// Systems whose live particles Attract steers each frame; only the void style sets them.
        /// </summary>
        private Fx attractA, attractB, attractC;

        /// <summary>
        /// A single point light, made by the first LightFlash under impacts and then reused. lightT
        /// counts down from lightDur while the intensity falls from lightPeak.
        /// </summary>
        private Light flashLight;
        private float lightT, lightDur, lightPeak;

        /// <summary>
        /// Seconds left before the void style's second kill burst; negative when nothing is
        /// pending.
        /// </summary>
        private float delayedKill = -1f;
        private Vector3 delayedAt;

        /// <summary>
        /// Storm arcs: four main arcs with two branch slots each, at indexes i*2 and i*2+1, drawn
        /// in root space. hitBolts and novaBolts are drawn in world space on impacts.
        /// </summary>
        private Bolt[] arcMain;
        private Bolt[] arcBranch;
        private Bolt[] hitBolts;
        private Bolt[] novaBolts;
        /// <summary>
        /// The persistent lines, the prism edge and the void seam pair, which are switched back on
        /// when the flair becomes visible again.
        /// </summary>
        private Bolt edgeLine;
        private Bolt seamDark;
        private Bolt seamCore;
        /// <summary>
        /// Regeneration countdowns. When one reaches zero, the matching bolts get fresh random
        /// shapes; they are still drawn every frame in between.
        /// </summary>
        private float arcRegen;
        private float hitBoltTimer;
        private float hitBoltRegen;
        private float novaTimer;
        private float novaRegen;
        private float seamRegen;
        /// <summary>
        /// The end point of the current storm hit bolt and the centre of the current nova.
        /// </summary>
        private Vector3 hitBoltTo;
        private Vector3 novaAt;
        /// <summary>
        /// One random direction per nova bolt, refreshed on each storm kill.
        /// </summary>
        private readonly Vector3[] novaDir = new Vector3[6];

        /// <summary>
        /// A reused gradient and key arrays for the prism edge line's scrolling colours, so
        /// UpdatePrism allocates no new arrays each frame.
        /// </summary>
        private Gradient lineGrad;
        private GradientColorKey[] lineKeys;
        private GradientAlphaKey[] lineAlpha;

        /// <summary>
        /// Gun, Root and Style are set once by Create; Style is clamped to 0 to 7.
        /// </summary>
        public Gun Gun { get; private set; }
        public Transform Root { get; private set; }
        public int Style { get; private set; }

        /// <summary>
        /// Density scales world emission rates and burst counts. Calm is effect level 2, which
        /// stops most local emitters, flashes, lights and storm bolts. FpMul trims rates to 70% in
        /// first person.
        /// </summary>
        internal static float Density => KatanaFxLevel.FlairDensity;
        private static bool Calm => KatanaFxLevel.Level == 2;
        private float FpMul => fp ? 0.7f : 1f;

        // Point on the blade, with t past the tip squeezed into the short tip extension.
        private static Vector3 BladeLocal(float t, float u)
        {
            // Values above 1 pass beyond the tip, with 0.06 of overshoot mapping onto the whole
            // extension. For example, t = 1.03 gives 1 + 0.5 * 0.073684216, about 1.0368, and any
            // t of 1.06 or more stops at about 1.0737.
            if (t > 1f)
            {
                t = 1f + Mathf.Clamp01((t - 1f) / 0.06f) * 0.073684216f;
            }
            return KatanaVisual.BladePoint(t, u);
        }

        /// <summary>
        /// Returns a point on the blade's centre line at root-space depth z, for Attract mode 1.
        /// along is 0 at BladeStart and 1 at BladeStart + BladeLength; z = 0.466 gives along 0.5
        /// and a height of 0.026 * 0.25 = 0.0065. z is clamped, so points before the base or past
        /// the tip land on the ends.
        /// </summary>
        private static Vector3 AxisLocal(float z)
        {
            float along = Mathf.Clamp01((z - BladeStart) / BladeLength);
            return new Vector3(0f, Sori * along * along, Mathf.Clamp(z, BladeStart, 0.902f));
        }

        /// <summary>
        /// The thin strip along the cutting edge used by OnEdge, built once and shared.
        /// </summary>
        private static Mesh EdgeMesh()
        {
            if (edgeMesh != null)
            {
                return edgeMesh;
            }
            // u from 0.9 to 1 covers the edge band, and the two faces sit 0.0025 either side of x
            // = 0. The y-down normal is used as given because its x is zero.
            edgeMesh = StripMesh("[Katana] flair edge", 0.9f, 1f, new Vector3(0f, -1f, 0f), 0.0025f);
            return edgeMesh;
        }

        /// <summary>
        /// The flat strip over the full blade width, used by OnBlade when the blade renderer cannot
        /// serve as a shape.
        /// </summary>
        private static Mesh AreaMesh()
        {
            if (areaMesh != null)
            {
                return areaMesh;
            }
            // u from 0 to 1 spans the whole blade with both faces at x = 0. Because this normal's
            // x is non-zero, each face gets its own outward normal, -x or +x.
            areaMesh = StripMesh("[Katana] flair blade", 0f, 1f, new Vector3(1f, 0f, 0f), 0f);
            return areaMesh;
        }

        /// <summary>
        /// Builds a two-faced strip. For each face, 25 vertex pairs sample the blade from t = 0.02
        /// to 1.05, into the tip extension, at u0 and u1, with x forced to that face's offset. That
        /// gives 50 vertices and 24 quads of two triangles per face.
        /// </summary>
        private static Mesh StripMesh(string name, float u0, float u1, Vector3 normal, float halfThick)
        {
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var tris = new List<int>();
            for (int side = 0; side < 2; side++)
            {
                float x = side == 0 ? -halfThick : halfThick;
                int start = verts.Count;
                for (int i = 0; i <= 24; i++)
                {
                    float t = Mathf.Lerp(0.02f, 1.05f, i / 24f);
                    Vector3 p0 = BladeLocal(t, u0);
                    Vector3 p1 = BladeLocal(t, u1);
                    p0.x = x;
                    p1.x = x;
                    verts.Add(p0);
                    verts.Add(p1);
                    // A normal with a non-zero x is treated as sideways and flipped for each face;
                    // any other normal is shared by both faces.
                    Vector3 nrm = normal.x != 0f ? new Vector3(side == 0 ? -1f : 1f, 0f, 0f) : normal;
                    normals.Add(nrm);
                    normals.Add(nrm);
                }
                for (int i = 0; i < 24; i++)
                {
                    // v and v+1 are pair i, and v+2 and v+3 are pair i+1; the two triangles cover
                    // the quad between them.
                    int v = start + i * 2;
                    tris.Add(v);
                    tris.Add(v + 1);
                    tris.Add(v + 3);
                    tris.Add(v);
                    tris.Add(v + 3);
                    tris.Add(v + 2);
                }
            }
            // The mesh is kept resident because the static fields hold it for every later
            // instance.
            var mesh = new Mesh { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Adds the flair under root, fills in the fixed settings and builds at once if the
        /// materials are ready; otherwise LateUpdate keeps calling TryBuild.
        /// </summary>
        public static KatanaFlairFx Create(Gun gun, Transform root, int style, int layer, uint mask, bool fp)
        {
            FlairTex.Begin();
            var go = new GameObject("[Katana] flair") { layer = layer };
            go.transform.SetParent(root, false);
            KatanaFlairFx fx = go.AddComponent<KatanaFlairFx>();
            fx.Gun = gun;
            fx.Root = root;
            // Out-of-range styles are clamped, so anything above 6 ends in the void build through
            // TryBuild's default case.
            fx.Style = Mathf.Clamp(style, 0, 7);
            fx.fp = fp;
            fx.layer = layer;
            fx.mask = mask;
            // The blade renderer is found only by the child name blade. Without it, the flair
            // always counts as visible and the shape emitters use the generated strips.
            Transform bladeT = root.Find("blade");
            fx.blade = bladeT != null ? bladeT.GetComponent<Renderer>() : null;
            fx.bladeMR = fx.blade as MeshRenderer;
            if (fx.bladeMR != null)
            {
                MeshFilter filter = fx.bladeMR.GetComponent<MeshFilter>();
                // A mesh renderer shape needs mesh data the engine can read, so a missing or
                // unreadable mesh drops the renderer and OnBlade falls back to AreaMesh.
                if (filter == null || filter.sharedMesh == null || !filter.sharedMesh.isReadable)
                {
                    fx.bladeMR = null;
                }
            }
            fx.TryBuild();
            return fx;
        }

        /// <summary>
        /// dead is set first so a LateUpdate or event later in the same frame does nothing; Unity
        /// destroys the object itself later in the frame.
        /// </summary>
        public void Kill()
        {
            dead = true;
            KatanaFlairs.Detached(this);
            if (this != null)
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// impacts is not a child of this object, so it must be destroyed here or it would outlive
        /// the flair.
        /// </summary>
        private void OnDestroy()
        {
            KatanaFlairs.Detached(this);
            if (impacts != null)
            {
                Destroy(impacts);
            }
            impacts = null;
        }

        private void TryBuild()
        {
            // Builds every system for the style once. It returns quietly while
            // FlairMaterials.Ensure is false but has not failed, and stops for good after a
            // failure or an exception.
            if (built || buildFailed)
            {
                return;
            }
            if (!FlairMaterials.Ensure())
            {
                if (FlairMaterials.Failed)
                {
                    buildFailed = true;
                }
                return;
            }
            try
            {
                // Scale is read before building so that ApplyScale(true) below sizes everything
                // for the current root.
                scale = Mathf.Max(0.001f, Mathf.Abs(Root.lossyScale.x));
                // Both holders stay inactive while systems are added and configured, and are
                // switched on only after the whole build succeeds.
                content = new GameObject("fx");
                content.SetActive(false);
                content.layer = layer;
                content.transform.SetParent(transform, false);
                // No parent is set, so impact bursts live at the scene root and keep playing where
                // they were placed after the blade moves or hides.
                impacts = new GameObject("[Katana] flair impacts");
                impacts.SetActive(false);
                impacts.layer = layer;
                switch (Style)
                {
                    case 0: BuildEmbers(); break;
                    case 1: BuildPollen(); break;
                    case 2: BuildPetals(); break;
                    case 3: BuildFrost(); break;
                    case 4: BuildStorm(); break;
                    case 5: BuildFireflies(); break;
                    case 6: BuildPrism(); break;
                    default: BuildVoid(); break;
                }
                // Tame runs once here and calls ApplyImpactMax, which reads the baseMax values
                // Tame has just recorded. Scale and emission rates are then written for every
                // system before the holders are shown.
                fxVersion = KatanaFxLevel.Version;
                Tame();
                ApplyScale(true);
                foreach (Fx f in systems)
                {
                    f.ApplyRate(false, FpMul, true);
                }
                built = true;
                content.SetActive(true);
                impacts.SetActive(true);
            }
            catch (Exception e)
            {
                // Any exception leaves the flair permanently unbuilt. The partly made holders are
                // destroyed and the fields cleared, so OnDestroy finds nothing left to remove.
                buildFailed = true;
                KatanaFlairs.LogError("build", e);
                if (content != null)
                {
                    Destroy(content);
                }
                if (impacts != null)
                {
                    Destroy(impacts);
                }
                content = null;
                impacts = null;
            }
        }

        /// <summary>
        /// Creates one particle system under content or impacts with shared defaults: no emission
        /// rate, no shape, world or local simulation, and a renderer without shadows, probes or
        /// motion vectors. Builder calls on the returned Fx then shape it, and the system is added
        /// to systems.
        /// </summary>
        private Fx Make(string name, FlairMaterials.Kind kind, int max, float intensity, bool world, bool impact = false)
        {
            var go = new GameObject(name);
            go.layer = layer;
            go.transform.SetParent(impact ? impacts.transform : content.transform, false);
            // Non-impact world systems sit at SysOffset under the flair; impact systems are moved
            // to the hit point by Pop and Flash instead.
            if (world && !impact)
            {
                go.transform.localPosition = SysOffset;
            }
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>();
            if (rend == null)
            {
                rend = go.AddComponent<ParticleSystemRenderer>();
            }
            // The new system is stopped and cleared before its main module is configured, because
            // Unity only accepts a duration change while a system is stopped.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // scaled marks the only systems whose sizes, speeds and forces follow the blade scale,
            // the non-impact world ones. additive comes from the material kind.
            var fx = new Fx
            {
                ps = ps,
                r = rend,
                owner = this,
                scaled = world && !impact,
                impact = impact,
                world = world,
                additive = !FlairMaterials.IsAlpha(kind)
            };

            var main = ps.main;
            main.duration = 4f;
            main.loop = true;
            main.playOnAwake = true;
            // World simulation leaves particles behind as the blade moves, while local systems
            // carry theirs along.
            main.simulationSpace = world ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            main.scalingMode = world ? ParticleSystemScalingMode.Shape : ParticleSystemScalingMode.Hierarchy;
            // Caps shrink by 20% in first person, except for impacts, with a floor of 4; for
            // example, a cap of 70 becomes 56.
            main.maxParticles = Mathf.Max(4, Mathf.RoundToInt(max * (fp && !impact ? 0.8f : 1f)));
            main.startLifetime = new ParticleSystem.MinMaxCurve(1f);
            main.startColor = new ParticleSystem.MinMaxGradient(Color.white);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, TwoPi);
            // Emitter velocity is taken from the transform's motion, which Inherit relies on to
            // pass swing speed to world particles.
            main.emitterVelocityMode = ParticleSystemEmitterVelocityMode.Transform;
            // Systems keep simulating when off screen, so particles already emitted do not freeze
            // in place.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;

            var emission = ps.emission;
            emission.enabled = true;
            // The rate stays zero until ApplyRate. Impact systems never get a rate and only emit
            // through Pop, Flash and RingStars.
            emission.rateOverTime = 0f;

            var shape = ps.shape;
            // The shape stays off until a builder such as OnBlade, InBox or Sphere turns it on;
            // until then particles start at the system origin.
            shape.enabled = false;

            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.sharedMaterial = FlairMaterials.Get(kind);
            // Alpha-blended kinds are sorted by distance so overlapping translucent quads draw
            // back to front; additive kinds need no sorting.
            rend.sortMode = FlairMaterials.IsAlpha(kind) ? ParticleSystemSortMode.Distance : ParticleSystemSortMode.None;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
            rend.lightProbeUsage = LightProbeUsage.Off;
            rend.reflectionProbeUsage = ReflectionProbeUsage.Off;
            rend.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            rend.allowOcclusionWhenDynamic = false;
            rend.renderingLayerMask = mask;
            rend.minParticleSize = 0f;
            // Caps on-screen particle size relative to the view: impacts may grow largest and
            // first-person systems least.
            rend.maxParticleSize = impact ? 0.6f : fp ? 0.18f : 0.5f;
            FlairMaterials.ApplyIntensity(rend, intensity, kind);
            // Shape-sheet kinds default to cell 0 until a later Tile call picks another cell.
            if (FlairMaterials.IsShapes(kind))
            {
                fx.Tile(0);
            }
            systems.Add(fx);
            return fx;
        }

        /// <summary>
        /// Shorthands for Make. Local systems move with the blade; World systems leave particles
        /// behind and scale with the blade; Impact systems are world-simulated under impacts and
        /// unscaled.
        /// </summary>
        private Fx Local(string name, FlairMaterials.Kind kind, int max, float intensity) => Make(name, kind, max, intensity, false);
        private Fx World(string name, FlairMaterials.Kind kind, int max, float intensity) => Make(name, kind, max, intensity, true);
        private Fx Impact(string name, FlairMaterials.Kind kind, int max, float intensity) => Make(name, kind, max, intensity, true, true);

        /// <summary>
        /// A single-particle flash on impacts, with eight slots, one sheet cell, and size and
        /// colour curves. Flash overwrites the start size, lifetime and colour on each emission.
        /// </summary>
        private Fx FlashSys(string name, int cell, float intensity, string sizeLife, string alpha)
        {
            return Impact(name, AS, 8, intensity).Tile(cell).Life(0.2f, 0.2f).Size(0.3f, 0.3f)
                .SizeLife(sizeLife).ColLife("0:ffffff", alpha);
        }

        private void ApplyScale(bool force)
        {
            // Pushes the current scale into every system unless the call is not forced and the
            // change is under 2% of the last applied value. From 1, a scale of 1.015 is skipped
            // and 1.03 is applied.
            if (!force && Mathf.Abs(scale - appliedScale) < appliedScale * 0.02f)
            {
                return;
            }
            appliedScale = scale;
            foreach (Fx f in systems)
            {
                f.ApplyScale(scale);
            }
        }

        private Bolt MakeBolt(string name, FlairMaterials.Kind kind, int n, float width, float intensity,
                              string colors, string alphas, string widthCurve, bool onImpacts = false)
        {
            // Creates a view-facing line renderer with positions in world space, starting
            // disabled; width is the base multiplier that the Draw methods scale. pts holds
            // root-space points, and world is the buffer actually sent to the renderer.
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(onImpacts ? impacts.transform : content.transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = n;
            lr.alignment = LineAlignment.View;
            lr.textureMode = LineTextureMode.Stretch;
            lr.numCapVertices = 2;
            lr.numCornerVertices = 1;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.lightProbeUsage = LightProbeUsage.Off;
            lr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            lr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            lr.generateLightingData = false;
            lr.renderingLayerMask = mask;
            lr.sharedMaterial = FlairMaterials.Get(kind);
            lr.colorGradient = FxUtil.Grad(colors, alphas);
            lr.widthCurve = FxUtil.Curve(widthCurve);
            lr.widthMultiplier = width;
            lr.enabled = false;
            FlairMaterials.ApplyIntensity(lr, intensity, kind);
            var bolt = new Bolt { lr = lr, pts = new Vector3[n], world = new Vector3[n], n = n, width = width };
            bolts.Add(bolt);
            return bolt;
        }

        private void DrawLocalBolt(Bolt b, float widthMul = 1f)
        {
            // Points are transformed from root space to world space every frame, so the line
            // follows the blade between shape regenerations and its width scales with the blade.
            if (!b.on)
            {
                // An off bolt disables its renderer just once; the enabled check avoids touching
                // the renderer every frame.
                if (b.lr.enabled)
                {
                    b.lr.enabled = false;
                }
                return;
            }
            for (int i = 0; i < b.n; i++)
            {
                b.world[i] = Root.TransformPoint(b.pts[i]);
            }
            b.lr.SetPositions(b.world);
            b.lr.widthMultiplier = b.width * scale * widthMul;
            if (!b.lr.enabled)
            {
                b.lr.enabled = true;
            }
        }

        private void DrawWorldBolt(Bolt b, float widthMul)
        {
            // Sends points that are already in world space, so the bolt stays where it was shaped.
            // Its width is multiplied only by the fade passed in, not by the blade scale.
            if (!b.on)
            {
                if (b.lr.enabled)
                {
                    b.lr.enabled = false;
                }
                return;
            }
            b.lr.SetPositions(b.world);
            b.lr.widthMultiplier = b.width * widthMul;
            if (!b.lr.enabled)
            {
                b.lr.enabled = true;
            }
        }

        private static void JagAlongBlade(Vector3[] pts, int n, float t0, float t1, float uA, float uB, float jitter)
        {
            // Fills n points between blade positions t0 and t1, drifting across the width from uA
            // to uB with up to 0.3 of random spread in u. Interior points get extra jitter,
            // smaller in y and z, and the two ends stay on the blade. n must be at least 2.
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / (n - 1);
                float u = Mathf.Clamp01(Mathf.Lerp(uA, uB, t) + Random.Range(-0.3f, 0.3f));
                Vector3 p = BladeLocal(Mathf.Lerp(t0, t1, t), u);
                if (i > 0 && i < n - 1)
                {
                    p += new Vector3(Random.Range(-jitter, jitter), Random.Range(-jitter, jitter) * 0.8f, Random.Range(-jitter, jitter) * 0.6f);
                }
                pts[i] = p;
            }
        }

        private static void JagWorld(Vector3[] pts, int n, Vector3 from, Vector3 to, float jitterFrac)
        {
            // Fills n world points from from to to with random offsets on two side axes. The
            // offsets scale with length, jitterFrac and a sine bulge that is zero at both ends, so
            // the ends stay exact; with length 2 and jitterFrac 0.08, the midpoint may stray up to
            // 0.16 on each side axis.
            Vector3 delta = to - from;
            float len = delta.magnitude;
            Vector3 dir = len > 1e-05f ? delta / len : Vector3.up;
            // The reference axis switches to right when the direction is nearly vertical, so the
            // cross product never collapses; a zero-length span uses up as its direction.
            Vector3 side = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 up = Vector3.Cross(dir, side);
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / (n - 1);
                float bulge = Mathf.Sin(Mathf.PI * t);
                pts[i] = from + delta * t + (side * Random.Range(-1f, 1f) + up * Random.Range(-1f, 1f)) * len * jitterFrac * bulge;
            }
        }

        public void OnSwing(int move)
        {
            // Starts the swing phase: sets the timer from the move, raises every system to its
            // swing rate and tints them, and for storm forces new arcs on the next update. It is
            // ignored when the flair is dead, unbuilt or hidden.
            if (dead || !built || !shown)
            {
                return;
            }
            // Move 3 lasts 0.32 s, move 2 lasts 0.28 s and any other move 0.24 s.
            swingTimer = move == 3 ? 0.32f : move == 2 ? 0.28f : 0.24f;
            swingDur = swingTimer;
            foreach (Fx f in systems)
            {
                f.ApplyRate(true, FpMul);
            }
            ThemeTint(true);
            if (Style == 4)
            {
                arcRegen = 0f;
            }
        }

        public void OnHit(Vector3 point, bool heavy)
        {
            // Plays the style's hit burst at a world point. A light hit within HitPopInterval of
            // the last shown hit is dropped; heavy hits always play and are scaled up by 1.4.
            if (dead || !built)
            {
                return;
            }
            // Stored before the throttle so that a following kill still appears at the most recent
            // contact.
            lastHitW = point;
            if (!heavy && time - lastHitTime < HitPopInterval)
            {
                return;
            }
            lastHitTime = time;
            // Example: a heavy ember hit asks Pop for 16 * 1.4 = 22.4 sparks, which rounds to 22
            // at density 1 outside first person.
            float mul = heavy ? 1.4f : 1f;
            switch (Style)
            {
                case 0:
                    Pop(hitA, point, 16f * mul);
                    Flash(flashGlow, point, 0.35f * mul, 0.14f, new Color(1f, 0.6f, 0.25f));
                    return;
                case 1:
                    // The pollen style has no hit systems, so hits use its kill bloom at smaller
                    // counts.
                    Pop(killA, point, 10f * mul);
                    Pop(killB, point, 3f * mul);
                    return;
                case 2:
                    Pop(killA, point, 12f * mul);
                    Pop(killB, point, 6f * mul);
                    Flash(flashGlow, point, 0.3f * mul, 0.15f, new Color(1f, 0.6f, 0.8f));
                    return;
                case 3:
                    Pop(hitA, point, 14f * mul);
                    Pop(hitB, point, 3f * mul);
                    Flash(flashStar, point, 0.45f * mul, 0.18f, new Color(0.8f, 0.95f, 1f));
                    return;
                case 4:
                    Pop(hitA, point, 26f * mul);
                    Flash(flashGlow, point, 0.6f * mul, 0.12f, new Color(0.6f, 0.8f, 1f));
                    Flash(flashStar, point, 0.45f * mul, 0.12f, Color.white);
                    // The storm's hit bolt from tip to contact runs for 0.16 s and gets a shape on
                    // the next update, because its regen timer is zeroed; Calm skips it.
                    if (!Calm)
                    {
                        hitBoltTo = point;
                        hitBoltTimer = 0.16f;
                        hitBoltRegen = 0f;
                    }
                    LightFlash(point, new Color(0.55f, 0.75f, 1f), 2.5f * mul, 4f, 0.12f);
                    return;
                case 5:
                    Pop(killA, point, 9f * mul);
                    Flash(flashGlow, point, 0.3f * mul, 0.18f, new Color(0.75f, 1f, 0.35f));
                    return;
                case 6:
                    Pop(hitA, point, 16f * mul);
                    // The star colour follows a hue wheel that cycles every 2 s of flair time.
                    Flash(flashStar, point, 0.55f * mul, 0.18f, Color.HSVToRGB(Mathf.Repeat(time * 0.5f, 1f), 0.5f, 1f));
                    Flash(ring, point, 0.45f * mul, 0.22f, Color.white);
                    return;
                default:
                    Pop(hitA, point, 16f * mul);
                    Pop(hitB, point, 8f * mul);
                    Flash(flashGlow, point, 0.4f * mul, 0.18f, new Color(0.55f, 0.2f, 1f));
                    return;
            }
        }

        public void OnKill(int kills)
        {
            // Plays the style's kill effect; more kills in one event scale up the burst counts.
            if (dead || !built)
            {
                return;
            }
            // Uses the last hit point if that hit came within the last second, and the blade tip
            // otherwise.
            Vector3 at = time - lastHitTime < 1f ? lastHitW : Root.TransformPoint(TipLocal);
            // The burst multiplier grows by 0.3 per extra kill and is capped at 2: one kill gives
            // 1, three give 1.6, five or more give 2. Flash sizes do not use it.
            float mul = Mathf.Clamp(1f + (kills - 1) * 0.3f, 1f, 2f);
            switch (Style)
            {
                case 0:
                    Pop(killA, at, 26f * mul);
                    Pop(hitA, at, 22f * mul);
                    Flash(flashGlow, at, 0.7f, 0.22f, new Color(1f, 0.55f, 0.2f));
                    return;
                case 1:
                    Pop(killA, at, 40f * mul);
                    Pop(killB, at, 12f * mul);
                    Flash(flashGlow, at, 0.6f, 0.3f, new Color(1f, 0.95f, 0.75f));
                    return;
                case 2:
                    Pop(killA, at, 40f * mul);
                    Pop(killB, at, 16f * mul);
                    Flash(flashGlow, at, 0.7f, 0.25f, new Color(1f, 0.55f, 0.75f));
                    Flash(flashStar, at, 0.5f, 0.25f, new Color(1f, 0.85f, 0.95f));
                    return;
                case 3:
                    Pop(killA, at, 14f * mul);
                    Pop(hitA, at, 20f * mul);
                    Pop(hitB, at, 5f * mul);
                    Flash(flashStar, at, 0.9f, 0.4f, new Color(0.85f, 0.95f, 1f));
                    return;
                case 4:
                    Pop(hitA, at, 44f * mul);
                    Flash(flashGlow, at, 1.1f, 0.18f, new Color(0.6f, 0.8f, 1f));
                    Flash(ring, at, 1.8f, 0.32f, new Color(0.7f, 0.85f, 1f));
                    // The storm kill nova sends six bolts out from the kill point for 0.32 s,
                    // drawn by UpdateStorm; Calm skips it.
                    if (!Calm)
                    {
                        novaAt = at;
                        novaTimer = 0.32f;
                        novaRegen = 0f;
                    }
                    // Directions are drawn even under Calm, but they are only read while novaTimer
                    // runs.
                    for (int i = 0; i < novaDir.Length; i++)
                    {
                        novaDir[i] = Random.onUnitSphere;
                    }
                    LightFlash(at, new Color(0.55f, 0.75f, 1f), 4f, 6f, 0.3f);
                    return;
                case 5:
                    Pop(killA, at, 30f * mul);
                    Flash(flashGlow, at, 0.6f, 0.3f, new Color(0.75f, 1f, 0.35f));
                    return;
                case 6:
                    // Prism kills spread a camera-facing star ring; RingStars applies density
                    // itself.
                    RingStars(killA, at, Mathf.RoundToInt(28f * mul), 3.2f);
                    Pop(hitA, at, 16f * mul);
                    Flash(flashStar, at, 1f, 0.3f, Color.white);
                    Flash(ring, at, 1.6f, 0.35f, Color.HSVToRGB(Mathf.Repeat(time * 0.5f, 1f), 0.5f, 1f));
                    LightFlash(at, Color.HSVToRGB(Mathf.Repeat(time * 0.5f, 1f), 0.45f, 1f), 3.5f, 6f, 0.35f);
                    return;
                default:
                    Pop(hitA, at, 30f * mul);
                    Pop(hitB, at, 14f * mul);
                    // A dark flash plays on the kill point first; 0.28 s later LateUpdate fires
                    // DelayedVoidKill for the bright burst. Calm keeps only the immediate part.
                    Flash(killC, at, 0.9f, 0.3f, new Color(0.04f, 0f, 0.08f, 1f));
                    if (!Calm)
                    {
                        delayedKill = 0.28f;
                        delayedAt = at;
                    }
                    return;
            }
        }

        /// <summary>
        /// The second stage of the void kill, fired from LateUpdate when delayedKill runs out. Its
        /// counts are fixed and do not scale with the number of kills.
        /// </summary>
        private void DelayedVoidKill(Vector3 at)
        {
            Pop(killA, at, 44f);
            Flash(flashStar, at, 1.1f, 0.35f, new Color(0.95f, 0.85f, 1f));
            Flash(ring, at, 1.7f, 0.4f, new Color(0.6f, 0.3f, 1f));
            Flash(flashGlow, at, 0.9f, 0.3f, new Color(0.55f, 0.2f, 1f));
            LightFlash(at, new Color(0.6f, 0.3f, 1f), 4f, 6f, 0.35f);
        }

        // Shorter trails on world and impact systems, shorter lives on impacts.
        private void Tame()
        {
            // Only world and impact systems change; local systems keep their trails and lifetimes.
            foreach (Fx f in systems)
            {
                if (!f.impact && !f.world)
                {
                    continue;
                }
                var trails = f.ps.trails;
                if (trails.enabled && trails.mode == ParticleSystemTrailMode.PerParticle)
                {
                    // Multiplies the current values, so this must run only once per build.
                    trails.lifetimeMultiplier *= TrailLifeMul;
                }
                if (f.impact)
                {
                    var main = f.ps.main;
                    main.startLifetimeMultiplier *= ImpactLifeMul;
                    // baseMax records the impact cap as it stands before density, so
                    // ApplyImpactMax can rescale from it on level changes without compounding.
                    f.baseMax = main.maxParticles;
                }
            }
            ApplyImpactMax();
        }

        private void ApplyImpactMax()
        {
            // Sets each impact system's particle cap from baseMax and the current density, with
            // density floored at 0.25 and caps of at least 8. A base of 140 gives 70 at density
            // 0.5; at density 0.1 the floor of 0.25 applies and gives 35.
            float density = Mathf.Max(0.25f, Density);
            foreach (Fx f in systems)
            {
                if (f.impact && f.baseMax >= 0)
                {
                    var main = f.ps.main;
                    main.maxParticles = Mathf.Max(8, Mathf.RoundToInt(f.baseMax * density));
                }
            }
        }

        private void ApplyLevel()
        {
            // Reapplies the effect level after KatanaFxLevel.Version changes: impact caps and
            // forced emission rates for the current swing state. Under Calm it also stops pending
            // storm bolts, the void follow-up burst, the flash light and the storm arcs.
            fxVersion = KatanaFxLevel.Version;
            ApplyImpactMax();
            bool swinging = swingTimer > 0f;
            foreach (Fx f in systems)
            {
                f.ApplyRate(swinging, FpMul, true);
            }
            if (!Calm)
            {
                return;
            }
            // Zeroing the timers lets UpdateStorm's fallback branches switch the hit and nova
            // bolts off on the next visible frame.
            hitBoltTimer = 0f;
            novaTimer = 0f;
            delayedKill = -1f;
            if (flashLight != null)
            {
                flashLight.enabled = false;
            }
            if (arcMain != null)
            {
                foreach (Bolt b in arcMain)
                {
                    b.on = false;
                    if (b.lr != null)
                    {
                        b.lr.enabled = false;
                    }
                }
            }
            if (arcBranch != null)
            {
                foreach (Bolt b in arcBranch)
                {
                    b.on = false;
                    if (b.lr != null)
                    {
                        b.lr.enabled = false;
                    }
                }
            }
        }

        private void Pop(Fx f, Vector3 at, float n)
        {
            // Moves an impact system to the point and emits a burst scaled by density and by 0.85
            // in first person, with at least one particle. For example, 26 in first person at
            // density 0.5 gives 26 * 0.85 * 0.5 = 11.05, so 11.
            if (f == null || n <= 0f || Density <= 0f)
            {
                return;
            }
            int count = Mathf.Max(1, Mathf.RoundToInt(n * (fp ? 0.85f : 1f) * Density));
            // The systems Pop receives simulate in world space, so moving the transform does not
            // drag particles already emitted.
            f.ps.transform.SetPositionAndRotation(at, Quaternion.identity);
            f.ps.Emit(count);
        }

        private void Flash(Fx f, Vector3 at, float size, float life, Color c)
        {
            // Emits one particle at the point with explicit size, lifetime and colour; skipped
            // under Calm. The colour multiplies the flash's white colour-over-life gradient.
            if (f == null || Calm)
            {
                return;
            }
            f.ps.transform.SetPositionAndRotation(at, Quaternion.identity);
            var p = new ParticleSystem.EmitParams
            {
                velocity = Vector3.zero,
                startSize = size,
                startLifetime = life,
                startColor = c,
                rotation = Random.Range(0f, 360f)
            };
            // Rotation is given here in degrees, unlike the radian ranges used elsewhere.
            f.ps.Emit(p, 1);
        }

        // A camera-facing ring of rainbow stars flying outwards.
        private void RingStars(Fx f, Vector3 at, int n, float speed)
        {
            // Emits nothing when density is zero; otherwise at least six stars.
            if (f == null || n <= 0 || Density <= 0f)
            {
                return;
            }
            // Example: 28 stars at density 0.5 become 14; at 0.1, 2.8 rounds to 3 and is raised to
            // 6.
            n = Mathf.Max(6, Mathf.RoundToInt(n * Density));
            // Directions use the camera's right and up vectors so the ring stays round on screen;
            // without a camera, world right and up are used.
            Transform cam = CameraTransform();
            Vector3 right = cam != null ? cam.right : Vector3.right;
            Vector3 up = cam != null ? cam.up : Vector3.up;
            f.ps.transform.SetPositionAndRotation(at, Quaternion.identity);
            // A random starting hue plus i/n spreads one full colour wheel around the ring.
            float hue = Random.value;
            for (int i = 0; i < n; i++)
            {
                float angle = (float)i / n * TwoPi;
                Vector3 dir = right * Mathf.Cos(angle) + up * Mathf.Sin(angle);
                var p = new ParticleSystem.EmitParams
                {
                    velocity = dir * speed,
                    startColor = Color.HSVToRGB(Mathf.Repeat(hue + (float)i / n, 1f), 0.6f, 1f)
                };
                // Speed comes only from the emit parameters, so ImpactSpeedMul does not apply to
                // these stars.
                f.ps.Emit(p, 1);
            }
        }

        private void LightFlash(Vector3 at, Color c, float intensity, float range, float dur)
        {
            // Aims the shared flash light at the spot and restarts its decay, so a new flash
            // replaces any running one. It needs impacts to exist and does nothing under Calm.
            if (impacts == null || Calm)
            {
                return;
            }
            if (flashLight == null)
            {
                var go = new GameObject("flash light");
                go.transform.SetParent(impacts.transform, false);
                flashLight = go.AddComponent<Light>();
                flashLight.type = LightType.Point;
                flashLight.shadows = LightShadows.None;
                flashLight.enabled = false;
            }
            flashLight.transform.position = at;
            flashLight.color = c;
            flashLight.range = range;
            lightPeak = intensity;
            // The duration is at least 0.05 s, so the fade in LateUpdate never divides by zero.
            lightDur = Mathf.Max(0.05f, dur);
            lightT = lightDur;
            flashLight.intensity = intensity;
            flashLight.enabled = true;
        }

        private static Transform CameraTransform()
        {
            // Prefers the local player camera from PlayerLook and falls back to Camera.main;
            // returns null when neither exists.
            Camera cam = PlayerLook.LocalCamera;
            if (cam == null)
            {
                cam = Camera.main;
            }
            return cam != null ? cam.transform : null;
        }

        private void LateUpdate()
        {
            // Per-frame driver. It stops if the root is lost, finishes a pending build, applies
            // level changes, advances time and follows visibility. It fades the light and runs the
            // void delay even while hidden; only when shown does it rescale, age the swing, run
            // the style update and apply attraction.
            if (dead)
            {
                return;
            }
            try
            {
                // A destroyed blade root leaves nothing to follow, so the flair removes itself.
                if (Root == null)
                {
                    Kill();
                    return;
                }
                if (!built)
                {
                    TryBuild();
                    if (!built)
                    {
                        return;
                    }
                }
                if (fxVersion != KatanaFxLevel.Version)
                {
                    ApplyLevel();
                }
                // Frame time is capped at 0.05 s so a hitch does not jump timers and attraction
                // forces ahead.
                float dt = Mathf.Min(Time.deltaTime, 0.05f);
                time += dt;

                // Visible while the blade renderer is enabled, or there is none, and, in first
                // person only, while the gun is active or no gun is set.
                bool visible = (blade == null || blade.enabled) && (!fp || Gun == null || Gun.Active);
                if (visible != shown)
                {
                    shown = visible;
                    // Only content hides, while impacts keep playing. Either way, the swing state
                    // is cleared and rates drop to idle.
                    content.SetActive(visible);
                    swingTimer = 0f;
                    foreach (Fx f in systems)
                    {
                        f.ApplyRate(false, FpMul);
                    }
                    ThemeTint(false);
                    if (!visible)
                    {
                        // Hiding turns off every bolt, including the world-space hit and nova
                        // bolts, and cancels their timers.
                        foreach (Bolt b in bolts)
                        {
                            b.on = false;
                            if (b.lr != null)
                            {
                                b.lr.enabled = false;
                            }
                        }
                        hitBoltTimer = 0f;
                        novaTimer = 0f;
                    }
                    else
                    {
                        // Showing again switches on only the persistent lines; arcs return at
                        // their next regeneration.
                        if (edgeLine != null)
                        {
                            edgeLine.on = true;
                        }
                        if (seamDark != null)
                        {
                            seamDark.on = true;
                        }
                        if (seamCore != null)
                        {
                            seamCore.on = true;
                        }
                    }
                }

                if (flashLight != null && flashLight.enabled)
                {
                    lightT -= dt;
                    if (lightT <= 0f)
                    {
                        flashLight.enabled = false;
                    }
                    else
                    {
                        // Quadratic fade: with a peak of 4 and a duration of 0.3, after 0.15 s k
                        // is 0.5 and the intensity is 4 * 0.25 = 1.
                        float k = lightT / lightDur;
                        flashLight.intensity = lightPeak * k * k;
                    }
                }

                // The void follow-up fires even while hidden, since its burst goes to impacts.
                if (delayedKill > 0f)
                {
                    delayedKill -= dt;
                    if (delayedKill <= 0f)
                    {
                        DelayedVoidKill(delayedAt);
                    }
                }

                if (!shown)
                {
                    return;
                }

                // Scale is read every frame, but ApplyScale only writes it when it has moved by 2%
                // or more.
                scale = Mathf.Max(0.001f, Mathf.Abs(Root.lossyScale.x));
                ApplyScale(false);

                // While the swing runs, the tint is refreshed each frame as progress advances;
                // when it ends, rates return to idle and the tint is removed.
                if (swingTimer > 0f)
                {
                    swingTimer -= dt;
                    if (swingTimer <= 0f)
                    {
                        foreach (Fx f in systems)
                        {
                            f.ApplyRate(false, FpMul);
                        }
                        ThemeTint(false);
                    }
                    else
                    {
                        ThemeTint(true);
                    }
                }

                switch (Style)
                {
                    case 4: UpdateStorm(dt); break;
                    case 6: UpdatePrism(); break;
                    case 7: UpdateVoid(dt); break;
                }

                // Attraction runs after the style update; only the void style sets these systems.
                if (attractA != null)
                {
                    Attract(attractA, dt);
                }
                if (attractB != null)
                {
                    Attract(attractB, dt);
                }
                if (attractC != null)
                {
                    Attract(attractC, dt);
                }
            }
            catch (Exception e)
            {
                // Any runtime exception is logged and the flair is removed rather than retried.
                KatanaFlairs.LogError("update", e);
                Kill();
            }
        }

        // Tints swing systems toward the slash theme's colour while a swing runs.
        private void ThemeTint(bool on)
        {
            // Skips all work when asked to untint while nothing is tinted.
            if (!on && !themeTinted)
            {
                return;
            }
            // KatanaFlairs.Theme supplies a gradient per style; without one, nothing is tinted.
            KatanaSlashTheme theme = KatanaFlairs.Theme(Style);
            if (theme == null || theme.tint == null)
            {
                return;
            }
            Color addTint = Color.white;
            Color alphaTint = Color.white;
            if (on)
            {
                // Progress goes from 0 at the start of the swing to 1 at its end and samples the
                // gradient from 0.08 to 1.
                float progress = Mathf.Clamp01(1f - swingTimer / Mathf.Max(0.01f, swingDur));
                Color c = theme.tint.Evaluate(Mathf.Lerp(0.08f, 1f, progress));
                // The colour is normalised so its brightest channel is 1, turning (0.5, 0.25, 0)
                // into (1, 0.5, 0); black maps to white.
                float peak = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                c = peak > 0.001f ? new Color(c.r / peak, c.g / peak, c.b / peak, 1f) : Color.white;
                // Additive systems move 55% of the way toward the colour and alpha systems 35%.
                // When turning off, both stay white, which restores the original colours.
                addTint = Color.Lerp(Color.white, c, 0.55f);
                alphaTint = Color.Lerp(Color.white, c, 0.35f);
                addTint.a = alphaTint.a = 1f;
            }
            foreach (Fx f in systems)
            {
                // Sub emitters, systems with no swing rate, the prism ribbon and the void style's
                // alpha systems keep their own colours.
                if (f.isSub || f.swingRate <= 0f || f == ribbon)
                {
                    continue;
                }
                if (!f.additive && Style == 7)
                {
                    continue;
                }
                var main = f.ps.main;
                // The original start colour is read once and kept, so each tint multiplies the
                // original rather than the previous tint. Only single-colour and two-colour modes
                // are tinted; random-gradient colours are left alone.
                if (!f.tintChecked)
                {
                    f.tintChecked = true;
                    ParticleSystem.MinMaxGradient start = main.startColor;
                    if (start.mode == ParticleSystemGradientMode.Color)
                    {
                        f.tintable = true;
                        f.tintA = f.tintB = start.color;
                    }
                    else if (start.mode == ParticleSystemGradientMode.TwoColors)
                    {
                        f.tintable = true;
                        f.tintTwo = true;
                        f.tintA = start.colorMin;
                        f.tintB = start.colorMax;
                    }
                }
                if (f.tintable)
                {
                    Color k = f.additive ? addTint : alphaTint;
                    main.startColor = f.tintTwo
                        ? new ParticleSystem.MinMaxGradient(f.tintA * k, f.tintB * k)
                        : new ParticleSystem.MinMaxGradient(f.tintA * k);
                }
            }
            themeTinted = on;
        }

        // Pulls live particles toward the blade axis (1) or the blade segment (2), swirling around it.
        private void Attract(Fx f, float dt)
        {
            // Returns at once when there are no live particles. Otherwise the cap sizes the shared
            // buffer, with at least 64 slots.
            int count = f.ps.particleCount;
            if (count == 0)
            {
                return;
            }
            int max = f.ps.main.maxParticles;
            if (buf == null || buf.Length < max)
            {
                buf = new ParticleSystem.Particle[Mathf.Max(max, 64)];
            }
            count = f.ps.GetParticles(buf, Mathf.Min(count, buf.Length));

            Vector3 from = default(Vector3);
            Vector3 to = default(Vector3);
            Vector3 axis = Vector3.forward;
            float killDist, strength;
            // Mode 2 pulls world-space particles toward the segment from the blade base to the
            // tip, with kill distance and force scaled by blade size. Mode 1 works in the system's
            // local space, which lines up with the root; there AxisLocal gives the target on the
            // curved centre line and forward runs along the blade.
            if (f.attract == 2)
            {
                from = Root.TransformPoint(BladeLocal(0f, 0.5f));
                to = Root.TransformPoint(TipLocal);
                axis = (to - from).normalized;
                killDist = 0.012f * scale;
                strength = scale;
            }
            else
            {
                killDist = 0.006f;
                strength = 1f;
            }
            // Per-frame damping: at dt = 0.016 this is 1 / 1.0192, about 0.981.
            float damp = 1f / (1f + 1.2f * dt);
            for (int i = 0; i < count; i++)
            {
                Vector3 pos = buf[i].position;
                Vector3 toward = (f.attract == 1 ? AxisLocal(pos.z) : ClosestOnSegment(from, to, pos)) - pos;
                float dist = toward.magnitude;
                // Particles that reach the line are ended by zeroing their remaining life rather
                // than left to pile up there.
                if (dist < killDist)
                {
                    buf[i].remainingLifetime = 0f;
                }
                else
                {
                    Vector3 dir = toward / dist;
                    // The swirl is perpendicular to both the blade direction and the pull, so
                    // particles spiral around the blade while closing in.
                    Vector3 swirlDir = Vector3.Cross(axis, dir);
                    buf[i].velocity = (buf[i].velocity + (dir * f.pull + swirlDir * f.swirl) * strength * dt) * damp;
                }
            }
            // Writes back only as many particles as were read; the ones with zero life are then
            // removed by the system.
            f.ps.SetParticles(buf, count);
        }

        /// <summary>
        /// Projects p onto segment ab and clamps it to the ends; the floor on the denominator
        /// avoids dividing by zero when a and b coincide.
        /// </summary>
        private static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float t = Vector3.Dot(p - a, ab) / Mathf.Max(1e-06f, ab.sqrMagnitude);
            return a + ab * Mathf.Clamp01(t);
        }

        /// <summary>
        /// Embers style: idle embers, glow and haze rise off the edge, and swinging adds a world
        /// spray. Hits throw stretched sparks with trails, while kills add a rising ember bloom and
        /// a glow flash.
        /// </summary>
        private void BuildEmbers()
        {
            // The spark pops are a sub emitter of the embers: each dying ember has a 28% chance to
            // burst 3 to 5 of them.
            Fx emberPops = World("ember pops", AS, 90, 2.6f).Tile(15).Life(0.15f, 0.35f).Size(0.004f, 0.007f).Speed(0.25f, 0.7f)
                .Grav(0.35f).Sphere(0.001f).Stretch(0.05f, 1.2f).ColLife("0:fffbe0 .4:ffb040 1:ff4800", "0:1 .7:1 1:0");
            Local("embers", AF, 70, 2.2f).Flip(7, 2).Life(0.8f, 1.5f).Size(0.011f, 0.02f).Speed(0.01f, 0.04f).Rate(10f).OnEdge(0.4f)
                .Force(new Vector3(0f, 0.22f, 0f)).Noise(0.035f, 2.6f, 0.7f).Spin(-90f, 90f)
                .ColLife(EmberCol, "0:0 .08:1 .65:.9 1:0").SizeLife("0:.5 .15:1 .7:.8 1:0").Prewarm().Sub(emberPops, 0.28f, 3, 5);
            // Keep lets the glow continue at half rate under Calm.
            Local("heat glow", AS, 30, 1.4f).Keep().Tile(0).Life(0.3f, 0.6f).Size(0.03f, 0.05f).Rate(14f).OnEdge(0.2f)
                .ColLife("0:ff9030 1:ff4010", "0:0 .3:.22 1:0").Prewarm();
            Local("heat haze", BF, 18, 1f).Flip(3, 1).Life(1.2f, 2f).Size(0.04f, 0.07f).Rate(2.4f).OnEdge(0.6f)
                .Force(new Vector3(0f, 0.12f, 0f)).Noise(0.03f, 1f, 0.3f).Spin(-20f, 20f)
                .ColLife("0:5a4436 1:2c2420", "0:0 .3:.16 1:0").SizeLife("0:.6 1:1.7").Sorted().Prewarm();
            // The same pops for the swing spray, at a 20% chance and 2 to 4 each.
            Fx sprayPops = World("spray pops", AS, 80, 2.6f).Tile(15).Life(0.15f, 0.3f).Size(0.004f, 0.007f).Speed(0.3f, 0.8f)
                .Grav(0.4f).Sphere(0.001f).Stretch(0.05f, 1.2f).ColLife("0:fffbe0 .4:ffb040 1:ff4800", "0:1 .7:1 1:0");
            // With no idle rate, the spray emits only while swinging, at 100 per second before
            // first-person and density factors, and it inherits 30% of the blade's motion.
            World("ember spray", AF, 160, 2.4f).Flip(7, 2).Life(0.45f, 0.9f).Size(0.012f, 0.024f).Speed(0.05f, 0.3f).Swing(100f)
                .OnBlade(0.5f).Inherit(0.3f).Force(new Vector3(0f, 0.6f, 0f)).Noise(0.25f, 2f, 0.8f).Spin(-180f, 180f)
                .ColLife(EmberCol, "0:0 .05:1 .7:.9 1:0").SizeLife("0:.6 .1:1 1:0").Sub(sprayPops, 0.2f, 2, 4);
            hitA = Impact("spark shower", AS, 140, 2.8f).Tile(1).Life(0.3f, 0.6f).Size(0.015f, 0.03f).Speed(2f, 5f).Grav(1.1f)
                .Sphere(0.05f).Stretch(0.05f, 1.4f).Drag(9f, 0.06f).ColLife("0:ffffff .25:ffe080 .6:ff8a20 1:ff3000", "0:1 .75:1 1:0")
                .Trails(0.3f, "0:1 1:0", "0:.8 1:0", true, 0.02f, 0.5f);
            killA = Impact("ember bloom", AF, 90, 2.4f).Flip(7, 3).Life(1f, 1.8f).Size(0.03f, 0.06f).Speed(0.6f, 1.8f).Sphere(0.08f)
                .Force(new Vector3(0f, 0.9f, 0f)).Noise(0.4f, 1.5f, 0.6f).Drag(3f, 0.08f)
                .ColLife(EmberCol, "0:0 .05:1 .7:.9 1:0").SizeLife("0:.7 .2:1 1:0");
            flashGlow = FlashSys("flash", 1, 2.4f, "0:.5 .15:1 1:.7", "0:0 .1:1 1:0");
        }

        /// <summary>
        /// Pollen style: a box of drifting motes circling the blade, a soft glow and twinkles.
        /// Swings leave a world swirl, and hits and kills both use the bloom pair.
        /// </summary>
        private void BuildPollen()
        {
            // The box around the blade centre used by both pollen box systems; its size is in root
            // space.
            Vector3 box = new Vector3(0.1f, 0.1f, 0.78f);
            // Velocity's first pair is orbital speed around the system's z axis, the blade's
            // length direction, which keeps the motes circling the blade.
            Local("pollen", AS, 70, 1.5f).Tile(11).Life(2.5f, 4f).Size(0.008f, 0.016f).Rate(11f).InBox(box).Noise(0.035f, 1.1f, 0.25f)
                .Velocity(0.3f, 0.8f).ColLife("0:fff8e2 1:ffe6b0", "0:0 .2:.9 .8:.9 1:0").SizeLife("0:.6 .3:1 .6:.85 1:.7")
                .Spin(-30f, 30f).Prewarm();
            Local("pollen glow", AS, 24, 0.9f).Keep().Tile(0).Life(2f, 3f).Size(0.03f, 0.055f).Rate(3.5f).InBox(box)
                .Noise(0.03f, 0.8f, 0.2f).Velocity(0.3f, 0.6f).ColLife("0:fff0c8 1:ffe0a0", "0:0 .3:.14 .7:.14 1:0").Prewarm();
            Local("twinkle", AF, 24, 2f).Flip(1, 1).Life(0.5f, 0.9f).Size(0.014f, 0.026f).Rate(4f).OnBlade(0f, 0.004f)
                .ColLife("0:fffbe8 1:fff0c0", "0:0 .2:1 .7:.8 1:0").SizeLife("0:0 .25:1 1:0").Prewarm();
            World("pollen swirl", AS, 150, 1.6f).Tile(11).Life(1.6f, 2.6f).Size(0.012f, 0.022f).Speed(0.05f, 0.2f).Swing(70f)
                .OnBlade(0.6f).Inherit(0.25f).Noise(0.35f, 1.4f, 0.5f).Drag(0.35f, 0.08f)
                .ColLife("0:fff8e2 1:ffe6b0", "0:0 .1:.9 .75:.8 1:0").SizeLife("0:.7 .3:1 1:.6").Spin(-60f, 60f);
            killA = Impact("pollen bloom", AS, 130, 1.7f).Tile(11).Life(2f, 3f).Size(0.02f, 0.045f).Speed(0.6f, 1.6f).Sphere(0.08f)
                .Drag(0.25f, 0.12f).Noise(0.4f, 1f, 0.4f).Velocity(0f, 0f, 0.8f, 1.4f)
                .ColLife("0:fff8e2 1:ffe6b0", "0:0 .1:1 .75:.8 1:0").SizeLife("0:.6 .2:1 1:.7");
            killB = Impact("bloom stars", AF, 40, 2.2f).Flip(1, 1).Life(0.4f, 0.8f).Size(0.05f, 0.1f).Speed(0.3f, 1f).Sphere(0.12f)
                .ColLife("0:fffbe8", "0:0 .2:1 1:0").SizeLife("0:0 .3:1 1:0");
            flashGlow = FlashSys("flash", 0, 1.6f, "0:.4 .2:1 1:1.2", "0:0 .15:.7 1:0");
        }

        /// <summary>
        /// Petals style: world-simulated petals fall from the blade and shed glints when they die,
        /// and swings send a denser storm. Hits and kills burst petals and glints.
        /// </summary>
        private void BuildPetals()
        {
            // Two start colours, so each petal picks a colour between them; the swinging storm is
            // tinted as a two-colour range.
            Color light = new Color(1f, 0.9f, 0.95f);
            Color pink = new Color(1f, 0.7f, 0.85f);
            Fx petalGlints = World("petal glints", AS, 90, 2.2f).Tile(15).Life(0.3f, 0.6f).Size(0.004f, 0.008f).Speed(0.05f, 0.2f)
                .Sphere(0.004f).ColLife("0:ffe8f4 1:ff9ccc", "0:1 1:0");
            // Unlike most idle emitters, the petals are world systems, so they drift away and
            // their rate follows density.
            World("petals", BS, 70, 1f).Tile(8).Life(1.6f, 2.6f).Size(0.022f, 0.032f).Speed(0.01f, 0.05f).Rate(4.5f).OnBlade(0.4f)
                .Grav(0.03f).Noise(0.25f, 0.9f, 0.35f).Tumble(220f).Col(light, pink).ColLife("0:ffffff", "0:0 .1:1 .8:1 1:0")
                .Sub(petalGlints, 0.6f, 3, 4);
            Local("pink glints", AF, 28, 2f).Flip(1, 1).Life(0.35f, 0.6f).Size(0.012f, 0.022f).Rate(5f).OnBlade(0f, 0.003f)
                .ColLife("0:ffd0e8 1:ff9ccc", "0:0 .2:1 1:0").SizeLife("0:0 .3:1 1:0").Prewarm();
            Local("blossom glow", AS, 20, 1f).Keep().Tile(0).Life(0.6f, 1f).Size(0.035f, 0.06f).Rate(5f).OnBlade(0.2f)
                .ColLife("0:ffa0c8", "0:0 .4:.12 1:0").Prewarm();
            Fx stormGlints = World("storm glints", AS, 90, 2.2f).Tile(15).Life(0.3f, 0.6f).Size(0.004f, 0.008f).Speed(0.05f, 0.25f)
                .Sphere(0.004f).ColLife("0:ffe8f4 1:ff9ccc", "0:1 1:0");
            World("petal storm", BS, 170, 1f).Tile(8).Life(1.2f, 2f).Size(0.026f, 0.04f).Speed(0.2f, 0.7f).Swing(120f).OnBlade(0.6f)
                .Inherit(0.4f).Grav(0.15f).Noise(0.6f, 1.2f, 0.5f).Drag(0.5f, 0.05f).Tumble(450f).Col(light, pink)
                .ColLife("0:ffffff", "0:0 .05:1 .8:1 1:0").Sub(stormGlints, 0.35f, 2, 3);
            // The bloom adds orbital y, outward radial and a little upward velocity on top of its
            // sphere burst.
            killA = Impact("petal bloom", BS, 140, 1f).Tile(8).Life(1.4f, 2.2f).Size(0.04f, 0.06f).Speed(0.8f, 1.8f).Sphere(0.1f)
                .Velocity(0f, 0f, 2.2f, 3f, 0.4f, 0.8f, 0.3f, 0.6f).Drag(1.2f, 0.06f).Grav(0.1f).Tumble(400f).Col(light, pink)
                .ColLife("0:ffffff", "0:0 .05:1 .8:1 1:0");
            killB = Impact("bloom glints", AF, 50, 2.2f).Flip(1, 1).Life(0.4f, 0.8f).Size(0.04f, 0.08f).Speed(0.4f, 1.2f).Sphere(0.15f)
                .ColLife("0:ffe0f0 1:ff9ccc", "0:0 .2:1 1:0").SizeLife("0:0 .3:1 1:0");
            flashGlow = FlashSys("flash", 0, 1.6f, "0:.4 .2:1 1:1.2", "0:0 .15:.8 1:0");
            flashStar = FlashSys("flash star", 5, 2.2f, "0:.3 .2:1 1:.6", "0:0 .1:1 1:0");
        }

        /// <summary>
        /// Frost style: crystals, twinkles and glitter on the blade with a cold mist. Swings shed
        /// ice dust, shards and a mist wake; hits burst shards and a puff, and kills add snowflakes
        /// and a flake flash.
        /// </summary>
        private void BuildFrost()
        {
            // Of the frost style's local systems, only the crystals keep running under Calm.
            Local("frost crystals", AF, 50, 1.9f).Keep().Flip(6, 1).Life(0.8f, 1.4f).Size(0.012f, 0.024f).Rate(10f).OnBlade(0f, 0.002f)
                .ColLife("0:eaf8ff 1:a8d8ff", "0:0 .1:1 .75:1 1:0").Prewarm();
            Local("frost twinkle", AS, 28, 2.4f).Tile(4).Life(0.25f, 0.5f).Size(0.016f, 0.03f).Rate(7f).OnEdge(0f)
                .SizeLife("0:0 .3:1 1:0").ColLife("0:ffffff 1:bfe6ff", "0:0 .2:1 1:0").Spin(-60f, 60f).Prewarm();
            Local("snow glitter", AS, 50, 2.2f).Tile(15).Life(1.2f, 2f).Size(0.004f, 0.008f).Rate(12f)
                .InBox(new Vector3(0.12f, 0.12f, 0.78f)).Noise(0.02f, 1.5f, 0.3f).Force(new Vector3(0f, -0.03f, 0f))
                .ColLife("0:ffffff 1:d8f0ff", "0:0 .1:1 .3:.3 .5:1 .7:.3 .9:1 1:0").Prewarm();
            World("cold mist", BF, 45, 1f).Flip(3, 1).Life(1.2f, 1.8f).Size(0.035f, 0.06f).Speed(0f, 0.02f).Rate(6f).OnEdge(0.5f)
                .Grav(0.02f).Noise(0.05f, 0.8f, 0.3f).Spin(-30f, 30f).ColLife("0:e2f4ff 1:c6e6ff", "0:0 .25:.24 1:0")
                .SizeLife("0:.6 1:2.2").Sorted();
            World("ice dust", AS, 170, 2.4f).Tile(15).Life(0.5f, 1f).Size(0.005f, 0.01f).Speed(0.05f, 0.3f).Swing(120f).OnBlade(0.6f)
                .Inherit(0.25f).Drag(0.6f, 0.08f).Noise(0.2f, 2f, 0.5f).ColLife("0:ffffff .5:c8ecff 1:8cc8ff", "0:1 .7:.8 1:0");
            World("frost shards", AS, 60, 2.2f).Tile(9).Life(0.4f, 0.8f).Size(0.012f, 0.02f).Speed(0.1f, 0.5f).Swing(35f).OnBlade(0.5f)
                .Inherit(0.2f).Grav(0.3f).Tumble(500f).ColLife("0:ffffff 1:a8d8ff", "0:1 .7:1 1:0");
            World("mist wake", BF, 60, 1f).Flip(3, 1).Life(0.8f, 1.3f).Size(0.05f, 0.09f).Speed(0f, 0.08f).Swing(40f).OnBlade(0.6f)
                .SizeLife("0:.6 1:2").ColLife("0:e6f6ff", "0:0 .15:.28 1:0").Spin(-40f, 40f).Sorted();
            // The shards tumble in 3D with world-aligned quads rather than facing the camera.
            hitA = Impact("ice shards", AS, 80, 2.2f).Tile(7).Life(0.4f, 0.7f).Size(0.03f, 0.06f).Speed(2f, 4f).Grav(1f).Sphere(0.05f)
                .Tumble(600f).ColLife("0:ffffff .5:d0f0ff 1:90c8ff", "0:1 .8:1 1:0");
            hitB = Impact("ice puff", BF, 24, 1f).Flip(3, 1).Life(0.6f, 1f).Size(0.25f, 0.4f).Speed(0.2f, 0.6f).Sphere(0.1f)
                .SizeLife("0:.5 1:1.6").ColLife("0:e8f6ff", "0:0 .1:.35 1:0").Sorted();
            killA = Impact("snowflakes", AS, 40, 2.2f).Tile(6).Life(0.8f, 1.3f).Size(0.08f, 0.14f).Speed(1f, 2.2f).Sphere(0.08f)
                .Drag(0.3f, 0.12f).Spin(-120f, 120f).SizeLife("0:.3 .2:1 1:.6").ColLife("0:ffffff 1:bfe6ff", "0:0 .1:1 .7:1 1:0");
            flashStar = FlashSys("flash flake", 6, 2.2f, "0:.3 .25:1 1:1.1", "0:0 .1:1 .6:.7 1:0");
        }

        /// <summary>
        /// Storm style: plasma and crackle along the edge, sparks with trails, swing streaks and
        /// sparks, and a spark burst on impact. The arc, hit-bolt and nova lines are built below.
        /// </summary>
        private void BuildStorm()
        {
            // A high idle rate with short lives; Keep leaves it running at half rate under Calm.
            Local("plasma", AS, 60, 1.8f).Keep().Tile(0).Life(0.12f, 0.3f).Size(0.02f, 0.04f).Rate(38f).OnEdge(0.2f)
                .ColLife("0:a8d8ff 1:4a7dff", "0:0 .3:.35 1:0").SizeLife("0:.6 1:1.2").Prewarm();
            Local("crackle", AF, 24, 2.8f).Flip(4, 2).Life(0.08f, 0.18f).Size(0.025f, 0.045f).Rate(10f).OnEdge(0.2f)
                .ColLife("0:ffffff 1:9cc8ff", "0:1 1:0").Prewarm();
            World("edge sparks", AS, 70, 3f).Tile(1).Life(0.12f, 0.3f).Size(0.004f, 0.008f).Speed(0.3f, 0.9f).Rate(14f).OnEdge(0.7f)
                .Stretch(0.05f, 1.2f).Grav(0.6f).ColLife("0:ffffff .5:b0d8ff 1:5080ff", "0:1 1:0")
                .Trails(0.4f, "0:1 1:0", "0:.8 1:0", true, 0.004f);
            World("arc streaks", AF, 130, 2.8f).Flip(4, 3).Life(0.12f, 0.25f).Size(0.03f, 0.05f).Speed(0.05f, 0.3f).Swing(100f)
                .OnBlade(0.6f).Inherit(0.15f).ColLife("0:ffffff 1:8ab8ff", "0:1 .6:1 1:0")
                .Trails(0.6f, "0:1 1:0", "0:.9 1:0", true, 0.004f);
            World("swing sparks", AS, 120, 3f).Tile(1).Life(0.2f, 0.45f).Size(0.006f, 0.012f).Speed(0.4f, 1.5f).Swing(70f).OnEdge(0.8f)
                .Inherit(0.2f).Stretch(0.05f, 1.2f).Grav(0.8f).ColLife("0:ffffff .5:b0d8ff 1:5080ff", "0:1 1:0");
            hitA = Impact("spark burst", AS, 200, 3f).Tile(1).Life(0.25f, 0.5f).Size(0.012f, 0.025f).Speed(3f, 6.5f).Grav(0.8f)
                .Sphere(0.05f).Stretch(0.04f, 1.2f).Drag(12f, 0.08f).ColLife("0:ffffff .4:c0e0ff 1:4a7dff", "0:1 .8:1 1:0")
                .Trails(0.3f, "0:1 1:0", "0:.8 1:0", true, 0.02f, 0.6f);
            flashGlow = FlashSys("flash", 0, 2.6f, "0:.5 .1:1 1:.8", "0:0 .08:1 1:0");
            flashStar = FlashSys("flash star", 3, 3f, "0:.4 .15:1 1:.5", "0:0 .08:1 1:0");
            ring = FlashSys("nova ring", 12, 2.6f, "0:.1 1:1", "0:.9 1:0");

            const string arcCol = "0:d8f0ff .5:ffffff 1:a8d0ff";
            // There are twice as many branches as main arcs; UpdateStorm relies on that pairing.
            arcMain = new Bolt[4];
            arcBranch = new Bolt[8];
            for (int i = 0; i < arcMain.Length; i++)
            {
                arcMain[i] = MakeBolt("arc", FlairMaterials.Kind.AddArc, 10, 0.016f, 2.8f, arcCol, "0:.3 .2:1 .8:1 1:.3", "0:.4 .5:1 1:.4");
            }
            for (int i = 0; i < arcBranch.Length; i++)
            {
                arcBranch[i] = MakeBolt("arc branch", FlairMaterials.Kind.AddArc, 5, 0.01f, 2.6f, arcCol, "0:1 1:0", "0:1 1:.2");
            }
            hitBolts = new Bolt[2];
            for (int i = 0; i < hitBolts.Length; i++)
            {
                // The hit bolts live on impacts: the first is the wide main bolt, the second a
                // thinner fork.
                hitBolts[i] = MakeBolt("hit bolt", FlairMaterials.Kind.AddArc, 12, i == 0 ? 0.045f : 0.025f, 3f, arcCol, "0:1 1:1", "0:.6 .5:1 1:.6", true);
            }
            // Six nova bolts, one for each entry of novaDir.
            novaBolts = new Bolt[6];
            for (int i = 0; i < novaBolts.Length; i++)
            {
                novaBolts[i] = MakeBolt("nova bolt", FlairMaterials.Kind.AddArc, 9, 0.04f, 3f, arcCol, "0:1 .7:.8 1:0", "0:1 1:.3", true);
            }
        }

        private void UpdateStorm(float dt)
        {
            // Runs the storm lines on each visible frame. Arcs are rebuilt 18 times per second but
            // drawn every frame so they track the blade, and the hit bolt and nova run while their
            // timers last.
            arcRegen -= dt;
            bool swinging = swingTimer > 0f;
            if (arcRegen <= 0f)
            {
                arcRegen = 1f / 18f;
                // The number of active arcs is zero under Calm, all four while swinging, and
                // otherwise two in first person and three in third; each active arc then lights
                // with a 95% or 70% chance.
                int active = Calm ? 0 : swinging ? arcMain.Length : fp ? 2 : 3;
                for (int i = 0; i < arcMain.Length; i++)
                {
                    Bolt arc = arcMain[i];
                    arc.on = i < active && Random.value < (swinging ? 0.95f : 0.7f);
                    // Both branch slots are reset each time and only light again below if their
                    // arc is on.
                    arcBranch[i * 2].on = false;
                    arcBranch[i * 2 + 1].on = false;
                    if (!arc.on)
                    {
                        continue;
                    }
                    // start stays between 0.02 and 1.04 - span, so arcs end at most at 1.04,
                    // inside the tip extension; a span of 0.5 allows starts up to 0.54. The 0.03
                    // floor keeps the range valid.
                    float span = swinging ? Random.Range(0.25f, 0.5f) : Random.Range(0.12f, 0.3f);
                    float start = Random.Range(0.02f, Mathf.Max(0.03f, 1.04f - span));
                    // Idle arcs cross from one edge of the blade to the other; swinging arcs run
                    // along one edge with more jitter.
                    float side = Random.value < 0.5f ? 0f : 1f;
                    JagAlongBlade(arc.pts, arc.n, start, start + span, side, swinging ? side : 1f - side, swinging ? 0.02f : 0.012f);
                    if (swinging)
                    {
                        // Swinging arcs sag by up to 0.02 in the middle and not at all at the
                        // ends.
                        for (int p = 1; p < arc.n - 1; p++)
                        {
                            arc.pts[p] += new Vector3(0f, -0.02f * Mathf.Sin(Mathf.PI * p / (arc.n - 1)), 0f);
                        }
                    }
                    for (int k = 0; k < 2; k++)
                    {
                        Bolt branch = arcBranch[i * 2 + k];
                        // Each branch slot appears with a 65% chance.
                        if (Random.value > 0.65f)
                        {
                            continue;
                        }
                        branch.on = true;
                        // Integer Random.Range excludes its upper bound, so with 10 arc points
                        // branches start at indexes 2 to 7, never at the arc's ends.
                        Vector3 origin = arc.pts[Random.Range(2, arc.n - 2)];
                        // The direction leans downward, because y is drawn from -1 to 0.4.
                        Vector3 dir = new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 0.4f), Random.Range(-0.6f, 0.6f)).normalized;
                        float len = Random.Range(0.03f, 0.08f);
                        for (int p = 0; p < branch.n; p++)
                        {
                            float t = (float)p / (branch.n - 1);
                            branch.pts[p] = origin + dir * len * t + (p > 0 ? Random.insideUnitSphere * 0.008f : Vector3.zero);
                        }
                    }
                }
            }
            for (int i = 0; i < arcMain.Length; i++)
            {
                DrawLocalBolt(arcMain[i], swinging ? 1.3f : 1f);
            }
            for (int i = 0; i < arcBranch.Length; i++)
            {
                DrawLocalBolt(arcBranch[i]);
            }

            // Hit bolt: the main bolt runs from the current tip to the contact point and the fork
            // leaves from its middle. Both are reshaped 30 times per second and thinned linearly
            // over 0.16 s.
            if (hitBoltTimer > 0f)
            {
                hitBoltTimer -= dt;
                hitBoltRegen -= dt;
                Vector3 tip = Root.TransformPoint(TipLocal);
                if (hitBoltRegen <= 0f)
                {
                    hitBoltRegen = 1f / 30f;
                    JagWorld(hitBolts[0].world, hitBolts[0].n, tip, hitBoltTo, 0.08f);
                    Vector3 mid = hitBolts[0].world[hitBolts[0].n / 2];
                    JagWorld(hitBolts[1].world, hitBolts[1].n, mid, mid + Random.onUnitSphere * 0.35f, 0.15f);
                }
                // The first point moves to the tip every frame, so the bolt stays attached to the
                // blade between reshapes.
                hitBolts[0].world[0] = tip;
                float fade = Mathf.Clamp01(hitBoltTimer / 0.16f);
                hitBolts[0].on = hitBolts[1].on = hitBoltTimer > 0f;
                DrawWorldBolt(hitBolts[0], fade);
                DrawWorldBolt(hitBolts[1], fade);
            }
            else if (hitBolts[0].lr.enabled)
            {
                // Once the timer has ended, both bolts are switched off a single time; the enabled
                // check keeps this from running every frame.
                hitBolts[0].on = hitBolts[1].on = false;
                DrawWorldBolt(hitBolts[0], 0f);
                DrawWorldBolt(hitBolts[1], 0f);
            }

            // Nova: six bolts from the kill point, reshaped 30 times per second and fading over
            // 0.32 s.
            if (novaTimer > 0f)
            {
                novaTimer -= dt;
                novaRegen -= dt;
                bool regen = novaRegen <= 0f;
                if (regen)
                {
                    novaRegen = 1f / 30f;
                }
                float fade = Mathf.Clamp01(novaTimer / 0.32f);
                for (int i = 0; i < novaBolts.Length; i++)
                {
                    Bolt bolt = novaBolts[i];
                    if (regen)
                    {
                        // The length is Lerp(1.1, 0.6, fade): 0.6 at the start, when fade is 1,
                        // growing toward 1.1 as the bolts thin out.
                        JagWorld(bolt.world, bolt.n, novaAt, novaAt + novaDir[i] * Mathf.Lerp(1.1f, 0.6f, fade), 0.12f);
                    }
                    bolt.on = novaTimer > 0f;
                    DrawWorldBolt(bolt, fade);
                }
                // Returning here skips the switch-off below while the nova runs.
                return;
            }
            if (novaBolts[0].lr.enabled)
            {
                foreach (Bolt bolt in novaBolts)
                {
                    bolt.on = false;
                    DrawWorldBolt(bolt, 0f);
                }
            }
        }

        /// <summary>
        /// Fireflies style: a few blinking fireflies with short trails, motes in a box around the
        /// blade and a faint glow. Swings release a trailing swarm, and hits and kills both use the
        /// firefly burst.
        /// </summary>
        private void BuildFireflies()
        {
            // This rate alone is also lowered in first person here, on top of FpMul.
            Local("fireflies", AS, 18, 2.6f).Tile(10).Life(4f, 7f).Size(0.016f, 0.024f).Rate(fp ? 1.6f : 2f)
                .InBox(new Vector3(0.13f, 0.13f, 0.7f)).Velocity(-2.2f, 2.2f).Noise(0.05f, 0.7f, 0.2f).ColLife(FireflyCol, BlinkAlpha)
                .Trails(0.07f, "0:1 1:0", "0:.7 1:0", false, 0.002f).Prewarm();
            Local("light motes", AS, 36, 2.2f).Tile(15).Life(1f, 2f).Size(0.004f, 0.008f).Rate(8f)
                .InBox(new Vector3(0.14f, 0.14f, 0.78f)).Noise(0.03f, 1f, 0.3f).ColLife("0:f0ffb0", "0:0 .3:.8 .6:.2 .8:.8 1:0").Prewarm();
            Local("meadow glow", AS, 16, 1f).Keep().Tile(0).Life(1.5f, 2.5f).Size(0.05f, 0.08f).Rate(2.5f)
                .InBox(new Vector3(0.1f, 0.1f, 0.7f)).ColLife("0:b0ff60", "0:0 .4:.1 1:0").Prewarm();
            World("firefly swarm", AS, 90, 2.6f).Tile(10).Life(1.2f, 2f).Size(0.016f, 0.026f).Speed(0.05f, 0.25f).Swing(60f)
                .OnBlade(0.5f).Inherit(0.6f).Drag(0.6f, 0.1f).Noise(0.4f, 1.5f, 0.6f).ColLife(FireflyCol, BlinkAlpha)
                .Trails(0.2f, "0:1 1:0", "0:.8 1:0", true, 0.004f);
            // The burst's radial velocity follows a curve over the particle's life rather than a
            // flat range.
            killA = Impact("firefly burst", AS, 90, 2.6f).Tile(10).Life(1.6f, 2.1f).Size(0.035f, 0.055f).Speed(2f, 3.2f).Sphere(0.05f)
                .Velocity(0f, 0f, 0.8f, 1.4f, radialCurve: "0:0 .25:0 .45:-2.6 1:-3.2").Drag(3f, 0.1f).Noise(0.3f, 1.2f, 0.5f)
                .ColLife(FireflyCol, "0:0 .05:1 .3:.3 .5:1 .7:.4 .9:1 1:0").Trails(0.25f, "0:1 1:0", "0:.8 1:0", true, 0.02f);
            flashGlow = FlashSys("flash", 0, 2f, "0:.4 .2:1 1:1.2", "0:0 .15:.8 1:0");
        }

        /// <summary>
        /// Prism style: sparkles, glints and rainbow motes on the blade, with a scrolling rainbow
        /// line along the edge. Swings add shards and a rainbow ribbon near the tip; hits burst
        /// shards, and kills spread a star ring.
        /// </summary>
        private void BuildPrism()
        {
            // Colours for random start-colour picks. ColRandom puts these systems into
            // random-colour mode, which ThemeTint leaves alone.
            Gradient rainbow = FxUtil.Grad("0:ff4060 .17:ffa030 .33:fff040 .5:40ff70 .67:40c0ff .83:7a60ff 1:ff50d0", "0:1 1:1");
            // The sparkle's colour pair is rewritten every frame by UpdatePrism.
            hueA = Local("prism sparkle", AF, 50, 2.8f).Flip(1, 1).Life(0.3f, 0.6f).Size(0.016f, 0.03f).Rate(15f).OnBlade(0f, 0.004f)
                .SizeLife("0:0 .25:1 1:0").ColLife("0:ffffff", "0:0 .15:1 .7:.8 1:0").Prewarm();
            Local("refraction glints", AS, 24, 3.2f).Tile(5).Life(0.2f, 0.4f).Size(0.02f, 0.036f).Rate(6f).OnEdge(0f)
                .SizeLife("0:0 .3:1 1:0").Spin(-90f, 90f).ColLife("0:ffffff", "0:0 .2:1 1:0").Prewarm();
            Local("rainbow motes", AS, 36, 2.4f).Tile(15).Life(0.8f, 1.4f).Size(0.004f, 0.008f).Rate(9f)
                .InBox(new Vector3(0.1f, 0.1f, 0.78f)).Noise(0.03f, 1.2f, 0.3f).ColRandom(rainbow)
                .ColLife("0:ffffff", "0:0 .2:1 .8:.8 1:0").Prewarm();
            World("prism shards", AS, 150, 2.6f).Tile(7).Life(0.5f, 0.9f).Size(0.02f, 0.036f).Speed(0.3f, 1.2f).Swing(110f).OnBlade(0.6f)
                .Inherit(0.4f).Grav(0.35f).Drag(1.5f, 0.06f).Tumble(720f).ColRandom(rainbow).ColLife("0:ffffff", "0:1 .7:1 1:0")
                .Trails(0.35f, "0:1 1:0", "0:.7 1:0", true, 0.004f, 0.6f);
            // The ribbon emits only while swinging, from a tiny sphere near the tip, and Ribbon
            // joins its particles into one trail without drawing the particles.
            ribbon = World("rainbow ribbon", FlairMaterials.Kind.AddTrail, 220, 2.2f).Life(0.22f, 0.22f).Size(0.05f, 0.05f).Swing(170f)
                .AtPoint(BladeLocal(0.92f, 0.5f), 0.002f).SizeLife("0:1 1:.2").ColLife("0:ffffff", "0:.75 1:0")
                .Ribbon(FlairMaterials.Kind.AddTrail, "0:1 1:1", "0:1 1:1", 0.004f);
            hitA = Impact("prism burst", AS, 90, 2.8f).Tile(7).Life(0.5f, 0.8f).Size(0.04f, 0.07f).Speed(2f, 4f).Grav(1.2f).Sphere(0.05f)
                .Drag(8f, 0.05f).Tumble(800f).ColRandom(rainbow).ColLife("0:ffffff", "0:1 .8:1 1:0")
                .Trails(0.3f, "0:1 1:0", "0:.7 1:0", true, 0.02f, 0.6f);
            killA = Impact("rainbow ring", AF, 70, 3f).Flip(1, 2).Life(0.7f, 0.9f).Size(0.07f, 0.1f).Drag(9f, 0.07f)
                .SizeLife("0:.5 .2:1 1:.3").ColLife("0:ffffff", "0:1 .7:1 1:0").Trails(0.3f, "0:1 1:0", "0:.8 1:0", true, 0.02f);
            flashStar = FlashSys("flash star", 5, 3f, "0:.3 .15:1 1:.6", "0:0 .08:1 1:0");
            ring = FlashSys("shock ring", 12, 2.6f, "0:.1 1:1", "0:.9 1:0");

            // The edge line has fixed root-space points from t = 0.03 to 1.05 at u = 0.97; only
            // its colours are rebuilt each frame.
            edgeLine = MakeBolt("edge rainbow", FlairMaterials.Kind.AddTrail, 14, 0.008f, 2.4f, "0:ffffff", "0:0 .15:.7 .85:.7 1:0", "0:.3 .5:1 1:.3");
            edgeLine.on = true;
            for (int i = 0; i < edgeLine.n; i++)
            {
                edgeLine.pts[i] = BladeLocal(Mathf.Lerp(0.03f, 1.05f, (float)i / (edgeLine.n - 1)), 0.97f);
            }
            lineGrad = new Gradient();
            // Eight colour keys, the most a Unity gradient can hold; the alpha keys fade the line
            // in and out at its ends.
            lineKeys = new GradientColorKey[8];
            lineAlpha = new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(0.7f, 0.15f),
                new GradientAlphaKey(0.7f, 0.85f),
                new GradientAlphaKey(0f, 1f)
            };
        }

        private void UpdatePrism()
        {
            // Per-frame prism colours. The sparkle hues cycle every 1 / 0.3, about 3.3 s, and the
            // ribbon's hue cycles three times per second during swings. The edge line's keys
            // spread 85% of the colour wheel along its length and scroll with time.
            float hue = Mathf.Repeat(time * 0.3f, 1f);
            if (hueA != null)
            {
                var main = hueA.ps.main;
                main.startColor = new ParticleSystem.MinMaxGradient(Color.HSVToRGB(hue, 0.55f, 1f), Color.HSVToRGB(Mathf.Repeat(hue + 0.2f, 1f), 0.55f, 1f));
            }
            if (ribbon != null && swingTimer > 0f)
            {
                var main = ribbon.ps.main;
                main.startColor = new ParticleSystem.MinMaxGradient(Color.HSVToRGB(Mathf.Repeat(time * 3f, 1f), 0.75f, 1f));
            }
            if (edgeLine != null)
            {
                for (int i = 0; i < lineKeys.Length; i++)
                {
                    float t = (float)i / (lineKeys.Length - 1);
                    lineKeys[i] = new GradientColorKey(Color.HSVToRGB(Mathf.Repeat(t * 0.85f - time * 0.4f, 1f), 0.7f, 1f), t);
                }
                lineGrad.SetKeys(lineKeys, lineAlpha);
                edgeLine.lr.colorGradient = lineGrad;
                // The width pulses between 0.6 and 1 with sin(4t), multiplied by CalmLineWidth
                // under Calm.
                DrawLocalBolt(edgeLine, (0.8f + 0.2f * Mathf.Sin(time * 4f)) * (Calm ? CalmLineWidth : 1f));
            }
        }

        /// <summary>
        /// Void style: dark wisps and violet rim particles are pulled into the blade, with stars
        /// and glow along the edge and a dark and a bright seam line. Swings add a pulled tear and
        /// two ribbons; hits implode, and kills run in two stages.
        /// </summary>
        private void BuildVoid()
        {
            Vector3 box = new Vector3(0.28f, 0.28f, 0.8f);
            attractA = Local("void wisps", BF, 55, 1f).Flip(5, 1).Life(0.9f, 1.3f).Size(0.03f, 0.055f).Rate(18f).InBox(box)
                .SizeLife("0:.6 .4:1 1:.2").ColLife("0:1e0838 .6:120324 1:000000", "0:0 .25:.75 .8:.7 1:0").Sorted().Prewarm();
            // Mode 1 pulls toward the blade's centre line; pull and swirl are added to velocity at
            // these amounts per second.
            attractA.attract = 1;
            attractA.pull = 0.9f;
            attractA.swirl = 0.7f;
            attractB = Local("void rim", AF, 45, 2.6f).Flip(5, 1).Life(0.7f, 1.1f).Size(0.02f, 0.035f).Rate(13f).InBox(box)
                .SizeLife("0:.8 1:.1").ColLife("0:7a2cff .6:b070ff 1:ffffff", "0:0 .3:.5 .85:.6 1:0").Prewarm();
            attractB.attract = 1;
            attractB.pull = 1f;
            attractB.swirl = 0.8f;
            Local("rift stars", AF, 24, 2.8f).Flip(1, 1).Life(0.4f, 0.8f).Size(0.01f, 0.02f).Rate(7f).OnEdge(0.3f)
                .ColLife("0:ffffff 1:c8a0ff", "0:0 .2:1 1:0").SizeLife("0:0 .3:1 1:0").Prewarm();
            Local("rift glow", AS, 40, 1.8f).Keep().Tile(0).Life(0.25f, 0.5f).Size(0.02f, 0.035f).Rate(28f).OnEdge(0.2f)
                .ColLife("0:8a40ff 1:4010a0", "0:0 .3:.35 1:0").Prewarm();
            // The world-space tear particles use mode 2, with much stronger pull and swirl.
            attractC = World("void tear", BF, 130, 1f).Flip(5, 1).Life(0.4f, 0.7f).Size(0.04f, 0.07f).Speed(0.1f, 0.3f).Swing(75f)
                .OnBlade(1f).SizeLife("0:1 1:.2").ColLife("0:1e0838 1:000000", "0:0 .15:.8 1:0").Sorted();
            attractC.attract = 2;
            attractC.pull = 2.5f;
            attractC.swirl = 2f;
            // The dark alpha ribbon and the additive glow ribbon emit from the same point, so the
            // glow sits over the dark band.
            World("tear ribbon", FlairMaterials.Kind.AlphaTrail, 200, 1f).Life(0.3f, 0.3f).Size(0.06f, 0.06f).Swing(150f)
                .AtPoint(BladeLocal(0.9f, 0.8f), 0.002f).SizeLife("0:1 1:.1").Col(new Color(0.12f, 0.03f, 0.22f))
                .ColLife("0:ffffff", "0:.85 1:0").Ribbon(FlairMaterials.Kind.AlphaTrail, "0:1 1:1", "0:1 1:1", 0.004f);
            World("tear glow", FlairMaterials.Kind.AddTrail, 200, 2.4f).Life(0.25f, 0.25f).Size(0.022f, 0.022f).Swing(150f)
                .AtPoint(BladeLocal(0.9f, 0.8f), 0.002f).SizeLife("0:1 1:.1").Col(new Color(0.6f, 0.3f, 1f))
                .ColLife("0:ffffff", "0:.9 1:0").Ribbon(FlairMaterials.Kind.AddTrail, "0:1 1:1", "0:1 1:1", 0.004f);
            // The implosion starts on a sphere shell of radius 0.45 with no start speed, and
            // negative radial velocity moves the particles inward.
            hitA = Impact("implosion", BF, 90, 1f).Flip(5, 1).Life(0.45f, 0.55f).Size(0.07f, 0.12f).Speed(0f, 0f).Sphere(0.45f, true)
                .Velocity(0f, 0f, 2f, 3f, -1.1f, -0.9f).SizeLife("0:1 1:.2").ColLife("0:1e0838 1:000000", "0:0 .2:.85 1:.6").Sorted();
            hitB = Impact("implosion glow", AF, 60, 2.6f).Flip(5, 1).Life(0.4f, 0.5f).Size(0.04f, 0.07f).Speed(0f, 0f).Sphere(0.4f, true)
                .Velocity(0f, 0f, 2f, 3f, -1.1f, -0.9f).SizeLife("0:1 1:.1").ColLife("0:7a2cff 1:ffffff", "0:0 .3:.8 1:0");
            killA = Impact("star burst", AF, 90, 3f).Flip(1, 2).Life(0.6f, 1f).Size(0.05f, 0.1f).Speed(2f, 4.5f).Sphere(0.05f)
                .Drag(9f, 0.08f).ColLife("0:ffffff .5:d8b8ff 1:8a40ff", "0:1 .7:1 1:0").Trails(0.25f, "0:1 1:0", "0:.8 1:0", true, 0.02f);
            // A large dark quad used only by Flash at kills; because Flash is skipped under Calm,
            // Calm never shows it.
            killC = Impact("singularity", BS, 4, 1f).Tile(0).Life(0.3f, 0.3f).Size(0.9f, 0.9f).SizeLife("0:1 .7:.35 1:0")
                .ColLife("0:ffffff", "0:0 .15:.95 1:.9").Sorted();
            flashGlow = FlashSys("flash", 0, 2.4f, "0:.4 .15:1 1:.8", "0:0 .1:1 1:0");
            flashStar = FlashSys("flash star", 5, 3f, "0:.3 .15:1 1:.6", "0:0 .08:1 1:0");
            ring = FlashSys("ring", 12, 2.6f, "0:.1 1:1", "0:.9 1:0");
            // The two seams share points: a wide dark line lies under a narrow bright core.
            seamDark = MakeBolt("rift dark", FlairMaterials.Kind.AlphaTrail, 14, 0.03f, 1f, "0:0a0014", "0:0 .12:.75 .88:.75 1:0", "0:.2 .5:1 1:.2");
            seamCore = MakeBolt("rift core", FlairMaterials.Kind.AddArc, 14, 0.012f, 2.6f, "0:8a40ff .5:c890ff 1:8a40ff", "0:0 .12:1 .88:1 1:0", "0:.2 .5:1 1:.2");
            seamDark.on = seamCore.on = true;
        }

        private void UpdateVoid(float dt)
        {
            // Reshapes the seam every 0.09 s along u = 0.93 with tiny interior jitter; both lines
            // are drawn every frame with their own pulses.
            seamRegen -= dt;
            if (seamRegen <= 0f)
            {
                seamRegen = 0.09f;
                for (int i = 0; i < seamDark.n; i++)
                {
                    float t = (float)i / (seamDark.n - 1);
                    Vector3 p = BladeLocal(Mathf.Lerp(0.04f, 1.05f, t), 0.93f);
                    if (i > 0 && i < seamDark.n - 1)
                    {
                        p += new Vector3(Random.Range(-0.002f, 0.002f), Random.Range(-0.004f, 0.004f), 0f);
                    }
                    seamDark.pts[i] = p;
                    seamCore.pts[i] = p;
                }
            }
            // The core width pulses between 0.5 and 1, plus 0.4 while swinging; the dark line
            // pulses between 0.75 and 1.05 with a phase offset.
            float pulse = 0.75f + 0.25f * Mathf.Sin(time * 3.4f) + (swingTimer > 0f ? 0.4f : 0f);
            float calmMul = Calm ? CalmLineWidth : 1f;
            DrawLocalBolt(seamDark, (0.9f + 0.15f * Mathf.Sin(time * 3.4f + 1f)) * calmMul);
            DrawLocalBolt(seamCore, pulse * calmMul);
        }

        /// <summary>
        /// Builder and holder for one particle system. Builder calls store the unscaled size,
        /// speed, gravity, noise, drag limit, force and trail spacing, which ApplyScale later
        /// writes in scaled form. The rates are kept here for ApplyRate, and the remaining fields
        /// serve attraction and tinting.
        /// </summary>
        private sealed class Fx
        {
            /// <summary>
            /// r is the renderer the builder methods adjust; owner lets OnBlade reach the blade
            /// renderer.
            /// </summary>
            public ParticleSystem ps;
            public ParticleSystemRenderer r;
            public KatanaFlairFx owner;

            /// <summary>
            /// scaled means the values follow blade scale; isSub means emission comes only from a
            /// parent's death bursts; impact means the system lives under impacts; world means it
            /// simulates in world space.
            /// </summary>
            public bool scaled, isSub, impact, world;

            // Sizes, speeds and forces before the blade scale is applied.
            public float sizeA = 0.02f, sizeB = 0.02f;
            public float speedA, speedB, noise, grav, limit, mvd;
            public Vector3 force;
            public bool hasForce;

            // Emission per second when idle and while swinging.
            public float idleRate, swingRate, curRate = -1f;
            /// <summary>
            /// keep lets a local system run at CalmKeepRate under Calm. baseMax is the impact cap
            /// before density and stays -1 for other systems.
            /// </summary>
            public bool keep;
            public int baseMax = -1;

            /// <summary>
            /// attract is 0 for none, 1 for the blade's centre line and 2 for the blade segment.
            /// </summary>
            public int attract;
            public float pull, swirl;
            public bool additive;
            /// <summary>
            /// The cached start colour for ThemeTint: it is read once, then tintable says whether
            /// it can be tinted and tintTwo whether it is a two-colour range.
            /// </summary>
            public bool tintChecked, tintable, tintTwo;
            public Color tintA, tintB;

            /// <summary>
            /// R gives a random range and K a constant. Flat gives a pair of constant curves, so a
            /// module draws a per-particle random value between a and b.
            /// </summary>
            private static ParticleSystem.MinMaxCurve R(float a, float b) => new ParticleSystem.MinMaxCurve(a, b);
            private static ParticleSystem.MinMaxCurve K(float v) => new ParticleSystem.MinMaxCurve(v);
            private static ParticleSystem.MinMaxCurve Flat(float a, float b)
                => new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Constant(0f, 1f, a), AnimationCurve.Constant(0f, 1f, b));

            /// <summary>
            /// Lifetime goes straight to the system, while size and speed are only stored until
            /// ApplyScale.
            /// </summary>
            public Fx Life(float a, float b) { var m = ps.main; m.startLifetime = R(a, b); return this; }
            public Fx Size(float a, float b) { sizeA = a; sizeB = b; return this; }
            public Fx Speed(float a, float b) { speedA = a; speedB = b; return this; }
            public Fx Grav(float g) { grav = g; return this; }
            /// <summary>
            /// Idle and swing emission per second, before the first-person, density and Calm
            /// factors.
            /// </summary>
            public Fx Rate(float r) { idleRate = r; return this; }
            public Fx Swing(float r) { swingRate = r; return this; }

            public Fx Max(int n) { var m = ps.main; m.maxParticles = n; return this; }

            public Fx Prewarm() { var m = ps.main; m.prewarm = true; return this; }

            // Still emits, at half rate, under Calm, where other local systems stop.
            public Fx Keep() { keep = true; return this; }

            /// <summary>
            /// Start-colour setters; the single-colour and two-colour forms can be tinted by
            /// ThemeTint.
            /// </summary>
            public Fx Col(Color a) { var m = ps.main; m.startColor = new ParticleSystem.MinMaxGradient(a); return this; }

            public Fx Col(Color a, Color b) { var m = ps.main; m.startColor = new ParticleSystem.MinMaxGradient(a, b); return this; }

            public Fx ColRandom(Gradient g)
            { var m = ps.main; m.startColor = new ParticleSystem.MinMaxGradient(g) { mode = ParticleSystemGradientMode.RandomColor }; return this; }

            /// <summary>
            /// Colour and alpha over life from spec strings; the start colour multiplies it.
            /// </summary>
            public Fx ColLife(string colors, string alphas)
            { var m = ps.colorOverLifetime; m.enabled = true; m.color = new ParticleSystem.MinMaxGradient(FxUtil.Grad(colors, alphas)); return this; }

            /// <summary>
            /// Size over life, as a curve that multiplies the start size.
            /// </summary>
            public Fx SizeLife(string spec)
            {
                var m = ps.sizeOverLifetime;
                m.enabled = true;
                m.size = new ParticleSystem.MinMaxCurve(1f, FxUtil.Curve(spec));
                return this;
            }

            /// <summary>
            /// Spin is given in degrees per second and converted to the radians the rotation module
            /// takes.
            /// </summary>
            public Fx Spin(float a, float b)
            {
                var m = ps.rotationOverLifetime; m.enabled = true; m.separateAxes = false;
                m.z = R(a * Mathf.Deg2Rad, b * Mathf.Deg2Rad);
                return this;
            }

            // Quads tumbling in 3D, with a random start rotation on every axis.
            public Fx Tumble(float degPerSec)
            {
                // 3D start rotation needs a separate random range per axis, and the quads are
                // aligned to world space so the rotation shows.
                var m = ps.main;
                m.startRotation3D = true;
                m.startRotationX = R(0f, TwoPi);
                m.startRotationY = R(0f, TwoPi);
                m.startRotationZ = R(0f, TwoPi);
                var m2 = ps.rotationOverLifetime;
                m2.enabled = true; m2.separateAxes = true;
                float w = degPerSec * Mathf.Deg2Rad;
                m2.x = R(-w, w); m2.y = R(-w, w); m2.z = R(-w, w);
                r.alignment = ParticleSystemRenderSpace.World;
                return this;
            }

            public Fx Noise(float strength, float freq, float scroll, int octaves = 1)
            {
                // The strength is stored for ApplyScale, which halves it for impacts; frequency,
                // scroll speed and octaves are set now.
                noise = strength;
                var m = ps.noise;
                m.enabled = true;
                m.frequency = freq; m.scrollSpeed = K(scroll);
                m.octaveCount = octaves; m.damping = true;
                m.quality = ParticleSystemNoiseQuality.Medium;
                return this;
            }

            public Fx Drag(float limitSpeed, float dampen)
            {
                // The speed limit is stored and written by ApplyScale; dampen sets how much of the
                // excess speed is removed.
                limit = limitSpeed;
                var m = ps.limitVelocityOverLifetime;
                m.enabled = true; m.separateAxes = false;
                m.dampen = dampen;
                return this;
            }

            /// <summary>
            /// The force is written by ApplyScale in world space, scaled with the blade.
            /// </summary>
            public Fx Force(Vector3 worldForce)
            { force = worldForce; hasForce = true; return this; }

            // Orbital Z and Y, radial and linear Y velocity; the radial part may instead be a curve over the particle's life.
            public Fx Velocity(float orbZa, float orbZb, float orbYa = 0f, float orbYb = 0f,
                               float radA = 0f, float radB = 0f,
                               float linYa = 0f, float linYb = 0f, string radialCurve = null,
                               float radialMul = 1f)
            {
                // Uses local space, so orbits and radial motion turn around the system's own
                // origin. Every component is set explicitly as a two-curve value, zeros included.
                var m = ps.velocityOverLifetime;
                m.enabled = true;
                m.space = ParticleSystemSimulationSpace.Local;
                m.x = Flat(0f, 0f);
                m.y = Flat(linYa, linYb);
                m.z = Flat(0f, 0f);
                m.orbitalX = Flat(0f, 0f);
                m.orbitalY = Flat(orbYa, orbYb);
                m.orbitalZ = Flat(orbZa, orbZb);
                m.orbitalOffsetX = Flat(0f, 0f);
                m.orbitalOffsetY = Flat(0f, 0f);
                m.orbitalOffsetZ = Flat(0f, 0f);
                // When a curve is given, the radial velocity follows it over the particle's life,
                // multiplied by radialMul and with no random spread; radA and radB are then
                // ignored.
                if (radialCurve != null)
                {
                    AnimationCurve c = FxUtil.Curve(radialCurve);
                    m.radial = new ParticleSystem.MinMaxCurve(radialMul, c, c);
                }
                else m.radial = Flat(radA, radB);
                m.speedModifier = Flat(1f, 1f);
                return this;
            }

            public Fx Inherit(float k)
            {
                // Initial mode copies a fraction of the emitter's velocity once, at the particle's
                // birth.
                var m = ps.inheritVelocity; m.enabled = true;
                m.mode = ParticleSystemInheritVelocityMode.Initial;
                m.curve = K(k);
                return this;
            }

            // One fixed cell of the 4 by 4 shape sheet.
            public Fx Tile(int cell)
            {
                // frameOverTime points into the middle of the cell so rounding cannot pick a
                // neighbour; cell 15 gives 15.5 / 16 = 0.96875.
                var m = ps.textureSheetAnimation;
                m.enabled = true;
                m.mode = ParticleSystemAnimationMode.Grid;
                m.numTilesX = 4;
                m.numTilesY = 4;
                m.animation = ParticleSystemAnimationType.WholeSheet;
                m.frameOverTime = K((cell + 0.5f) / 16f);
                m.cycleCount = 1;
                return this;
            }

            // One row of the 8 by 8 flipbook sheet, played over the particle's life.
            public Fx Flip(int row, int cycles)
            {
                // Frames run linearly from the first to the last of the row over the particle's
                // life and repeat cycles times, at least once.
                var m = ps.textureSheetAnimation;
                m.enabled = true;
                m.mode = ParticleSystemAnimationMode.Grid;
                m.numTilesX = 8;
                m.numTilesY = 8;
                m.animation = ParticleSystemAnimationType.SingleRow;
                m.rowMode = ParticleSystemAnimationRowMode.Custom;
                m.rowIndex = row;
                m.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
                m.cycleCount = Mathf.Max(1, cycles);
                return this;
            }

            public Fx Stretch(float velocityScale, float lengthScale)
            {
                // Particles are stretched along their velocity instead of facing the camera.
                r.renderMode = ParticleSystemRenderMode.Stretch;
                r.velocityScale = velocityScale;
                r.lengthScale = lengthScale;
                return this;
            }

            public Fx Sorted()
            {
                // Sets distance sorting on the renderer, so overlapping translucent quads draw
                // back to front.
                r.sortMode = ParticleSystemSortMode.Distance;
                return this;
            }

            public Fx Trails(float lifeFrac, string width, string alpha, bool worldSpace, float minVertex,
                             float ratio = 1f, FlairMaterials.Kind kind = FlairMaterials.Kind.AddTrail)
            {
                // Trail lifetime is a fraction of the particle's life, and trails die with their
                // particles and take their colour. minVertex is also stored so ApplyScale can
                // scale it.
                var m = ps.trails;
                m.enabled = true;
                m.mode = ParticleSystemTrailMode.PerParticle;
                m.ratio = ratio;
                m.lifetime = K(lifeFrac);
                m.minVertexDistance = minVertex;
                mvd = minVertex;
                m.textureMode = ParticleSystemTrailTextureMode.Stretch;
                m.worldSpace = worldSpace;
                m.dieWithParticles = true;
                m.sizeAffectsWidth = true;
                m.sizeAffectsLifetime = false;
                m.inheritParticleColor = true;
                m.widthOverTrail = new ParticleSystem.MinMaxCurve(1f, FxUtil.Curve(width));
                m.colorOverTrail = new ParticleSystem.MinMaxGradient(FxUtil.Grad("0:ffffff", alpha));
                r.trailMaterial = FlairMaterials.Get(kind);
                return this;
            }

            // A single ribbon through all live particles; the particles themselves are not drawn.
            public Fx Ribbon(FlairMaterials.Kind kind, string width, string alpha, float minVertex)
            {
                // Ribbon mode with a single ribbon joins all live particles in order, so a stream
                // from one point traces that point's motion.
                var m = ps.trails;
                m.enabled = true;
                m.mode = ParticleSystemTrailMode.Ribbon;
                m.ribbonCount = 1;
                m.lifetime = K(1f);
                m.minVertexDistance = minVertex;
                mvd = minVertex;
                m.textureMode = ParticleSystemTrailTextureMode.Stretch;
                m.worldSpace = true;
                m.dieWithParticles = true;
                m.sizeAffectsWidth = true;
                m.inheritParticleColor = true;
                m.widthOverTrail = new ParticleSystem.MinMaxCurve(1f, FxUtil.Curve(width));
                m.colorOverTrail = new ParticleSystem.MinMaxGradient(FxUtil.Grad("0:ffffff", alpha));
                r.trailMaterial = FlairMaterials.Get(kind);
                // Render mode None hides the particles themselves and leaves only the ribbon.
                r.renderMode = ParticleSystemRenderMode.None;
                return this;
            }

            // The system's own offset from the flair root, undone by blade-relative shapes.
            private Vector3 Off => scaled ? SysOffset : Vector3.zero;

            public Fx OnBlade(float randomDir = 0.3f, float normalOffset = 0f)
            {
                // Emits from the blade's own renderer when it was usable at Create, or else from
                // AreaMesh offset back to the root. randomDir blends the start direction from the
                // surface normal toward random, and normalOffset lifts the start point off the
                // surface.
                var m = ps.shape;
                m.enabled = true;
                if (owner.bladeMR != null)
                {
                    m.shapeType = ParticleSystemShapeType.MeshRenderer;
                    m.meshRenderer = owner.bladeMR;
                }
                else
                {
                    m.shapeType = ParticleSystemShapeType.Mesh;
                    m.mesh = AreaMesh();
                    m.position = -Off;
                }
                m.meshShapeType = ParticleSystemMeshShapeType.Triangle;
                m.normalOffset = normalOffset;
                m.randomDirectionAmount = randomDir;
                return this;
            }

            public Fx OnEdge(float randomDir = 0.35f)
            {
                // Always uses the generated edge strip, so edge emitters look the same whatever
                // the blade mesh.
                var m = ps.shape;
                m.enabled = true;
                m.shapeType = ParticleSystemShapeType.Mesh;
                m.mesh = EdgeMesh();
                m.meshShapeType = ParticleSystemMeshShapeType.Triangle;
                m.position = -Off;
                m.randomDirectionAmount = randomDir;
                return this;
            }

            public Fx InBox(Vector3 size)
            {
                // A full random direction makes box particles start moving in any direction.
                var m = ps.shape;
                m.enabled = true;
                m.shapeType = ParticleSystemShapeType.Box;
                m.position = BladeCenter - Off;
                m.scale = size;
                m.randomDirectionAmount = 1f;
                return this;
            }

            public Fx AtPoint(Vector3 local, float radius)
            {
                // A small sphere around a root-space point, such as the ribbon's point near the
                // tip.
                var m = ps.shape;
                m.enabled = true;
                m.shapeType = ParticleSystemShapeType.Sphere;
                m.radius = Mathf.Max(0.0001f, radius);
                m.position = local - Off;
                return this;
            }

            public Fx Sphere(float radius, bool shell = false)
            {
                var m = ps.shape;
                m.enabled = true;
                m.shapeType = ParticleSystemShapeType.Sphere;
                m.radius = Mathf.Max(0.0001f, radius);
                // A shell sets the radius thickness to 0, so particles start only on the surface.
                m.radiusThickness = shell ? 0f : 1f;
                return this;
            }

            // Child bursts a few particles where a particle of this system dies.
            public Fx Sub(Fx child, float prob, int min, int max)
            {
                // The child is marked so ApplyRate and ThemeTint leave it alone, moved onto the
                // parent's origin, and given one burst of min to max particles at time 0 instead
                // of a rate. prob is the chance per dying parent particle.
                child.isSub = true;
                child.ps.transform.SetParent(ps.transform, false);
                child.ps.transform.localPosition = Vector3.zero;
                var emission = child.ps.emission;
                emission.rateOverTime = 0f;
                emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)min, (short)max) });
                var subs = ps.subEmitters;
                subs.enabled = true;
                subs.AddSubEmitter(child.ps, ParticleSystemSubEmitterType.Death, ParticleSystemSubEmitterProperties.InheritNothing, prob);
                return this;
            }

            public void ApplyScale(float s)
            {
                // Example: sizes 0.012 to 0.024 on a world system at scale 2 become 0.024 to
                // 0.048. Impact speeds keep a scale of 1 but are multiplied by 0.6.
                float mul = scaled ? s : 1f;
                var m = ps.main;
                m.startSize = R(sizeA * mul, sizeB * mul);
                float speedMul = impact ? ImpactSpeedMul : 1f;
                m.startSpeed = R(speedA * mul * speedMul, speedB * mul * speedMul);
                m.gravityModifier = K(grav * mul);
                if (noise > 0f) { var n = ps.noise; n.strength = K(noise * mul * (impact ? 0.5f : 1f)); }
                if (limit > 0f) { var l = ps.limitVelocityOverLifetime; l.limit = K(limit * mul); }
                if (hasForce)
                {
                    var f = ps.forceOverLifetime; f.enabled = true; f.space = ParticleSystemSimulationSpace.World;
                    f.x = K(force.x * mul); f.y = K(force.y * mul); f.z = K(force.z * mul);
                }
                // Trail vertex spacing scales too, so it keeps pace with the blade's size.
                if (mvd > 0f) { var t = ps.trails; t.minVertexDistance = mvd * mul; }
            }

            public void ApplyRate(bool swinging, float fpMul, bool force = false)
            {
                // Writes the emission rate: the swing rate while swinging, if one is set,
                // otherwise the idle rate, times fpMul. World systems then follow density, and
                // under Calm local systems stop unless marked Keep. An unchanged rate is skipped
                // unless forced.
                if (isSub) return;
                float r = (swinging && swingRate > 0f ? swingRate : idleRate) * fpMul;
                // Example: the ember spray while swinging in first person at density 0.5 gets 100
                // * 0.7 * 0.5 = 35 per second.
                if (world) r *= KatanaFlairFx.Density;
                else if (KatanaFlairFx.Calm) r *= keep ? CalmKeepRate : 0f;
                if (!force && Mathf.Approximately(r, curRate)) return;
                curRate = r;
                var m = ps.emission;
                m.rateOverTime = r;
            }
        }

        private sealed class Bolt
        {
            /// <summary>
            /// A line's root-space points for local drawing, its world-space buffer, its point
            /// count, its base width and whether the next draw should show it.
            /// </summary>
            public LineRenderer lr;
            public Vector3[] pts;
            public Vector3[] world;
            public int n;
            public float width;
            public bool on;
        }
    }
}
