/*
 * Draws decorative sprites for one object as a single dynamic mesh of camera-facing textured
 * quads, rebuilt every frame. Create sets up the object, mesh and renderer under a model root,
 * using a material shared by all instances that GetMaterial builds once and that MakeTexture gives
 * a three-tile texture. Emit and AddHalo only store records. LateUpdate ages and moves the
 * particles, drops expired ones, turns halos and particles into quads through Quad, and uploads
 * the buffers. A particle's shape index picks its texture tile and also sets its drag, spin,
 * wobble and fade curves.
 */
using System.Collections.Generic;
using UnityEngine;

namespace KatanaMod
{
    /**<summary>Cheap shader-driven decorative particles for the crabs (pink sparkles, reel bubbles,
    dust puffs, petals and halos). One dynamic textured mesh, at most 80 particles
    -- no particle systems, emitters, rigidbodies or garbage. Each crab owns one as a child of its
    model root.</summary>*/
    internal sealed class KatanaCrabFx : MonoBehaviour
    {
        /// <summary>
        /// Quad maps each shape index to a third of the texture width, so index n samples u from
        /// n/3 to (n+1)/3.
        /// </summary>
        public const int Dot = 0, Star = 1, Petal = 2;
        /// <summary>
        /// Emit enforces this cap. At four vertices per quad, particles fill at most 320 vertices,
        /// and halos add four each on top of that.
        /// </summary>
        private const int MaxParticles = 80;

        /// <summary>
        /// local is an offset in the followed transform's space, and seed shifts the flicker phase
        /// so that halos do not pulse in step.
        /// </summary>
        private struct Halo
        {
            public Transform t; public Vector3 local; public float size; public Color col; public float flicker; public float seed;
        }
        private struct P
        {
            /// <summary>
            /// pos and vel are in this object's local space, spin is a start angle in radians,
            /// spinRate is in radians per second, and age counts up to life.
            /// </summary>
            public Vector3 pos, vel; public float age, life, size, gravity, spin, spinRate;
            public Color col; public int shape;
        }

        /// <summary>
        /// Entries stay in emission order, so index 0 is always the oldest, which is what Emit
        /// evicts.
        /// </summary>
        private readonly List<P> ps = new List<P>(MaxParticles);
        private readonly List<Halo> halos = new List<Halo>(4);
        /// <summary>
        /// These scratch buffers are refilled every LateUpdate; each quad adds four vertices,
        /// colours and UVs and six triangle indices.
        /// </summary>
        private readonly List<Vector3> verts = new List<Vector3>();
        private readonly List<Color32> cols = new List<Color32>();
        private readonly List<Vector2> uvs = new List<Vector2>();
        private readonly List<int> tris = new List<int>();
        private Mesh mesh;
        private MeshRenderer mr;
        private float clock;
        public float HaloGain = 1f;
        /// <summary>
        /// At 1 or more every Emit call adds a particle, between 0 and 1 only a fraction of calls
        /// do, and at 0 or below none do.
        /// </summary>
        public float Density = 1f;
        public bool ShowHalos = true;

        /// <summary>
        /// mat is shared by every instance; matFailed stops the shader search from being repeated
        /// once it has found nothing.
        /// </summary>
        private static Material mat;
        private static bool matFailed;
        private float emitBudget;
        /// <summary>
        /// True while the mesh holds nothing, so LateUpdate can skip clearing it again.
        /// </summary>
        private bool meshEmpty;

        /// <summary>
        /// Returns null if the root is missing or no material could be built. Because it is
        /// parented with worldPositionStays false, the object's local space matches the root's.
        /// </summary>
        public static KatanaCrabFx Create(Transform modelRoot, int layer, uint mask)
        {
            if (modelRoot == null) return null;
            var m = GetMaterial();
            if (m == null) return null;
            var go = new GameObject("[KatanaCrab] fx");
            go.layer = layer;
            go.transform.SetParent(modelRoot, false);
            var fx = go.AddComponent<KatanaCrabFx>();
            fx.mesh = new Mesh { name = "katana_crab_fx" };
            fx.mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = fx.mesh;
            fx.mr = go.AddComponent<MeshRenderer>();
            fx.mr.sharedMaterial = m;
            fx.mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            fx.mr.receiveShadows = false;
            fx.mr.renderingLayerMask = mask;
            return fx;
        }

        /**<summary>A glow around a carried item, following its transform.</summary>*/
        public void AddHalo(Transform t, Vector3 local, float size, Color col, float flicker)
        {
            // No duplicate check is made, so adding the same transform twice draws two quads.
            if (t == null || col.a <= 0f) return;
            halos.Add(new Halo { t = t, local = local, size = size, col = col, flicker = flicker,
                seed = Random.value * 10f });
        }

        /**<summary>A particle, in this object's local space. gravity is per-second squared,
        applied to vel.</summary>*/
        public void Emit(Vector3 localPos, Vector3 vel, float life, float size, Color col, int shape, float gravity)
        {
            if (Density < 1f)
            {
                if (Density <= 0f) return;
                // Example: with Density 0.25 the budget reaches 1 on every fourth call, so one
                // call in four adds a particle.
                emitBudget += Density;   // fractional density: keep an equally-timed sparser stream
                if (emitBudget < 1f) return;
                emitBudget -= 1f;
            }
            if (ps.Count >= MaxParticles) ps.RemoveAt(0);   // the oldest one goes
            ps.Add(new P
            {
                pos = localPos, vel = vel, life = Mathf.Max(0.05f, life), size = size, col = col, shape = shape,
                gravity = gravity, spin = Random.value * 6.28f,
                spinRate = shape == Petal ? Random.Range(-3f, 3f) : (shape == Star ? 2.5f : 0f),
            });
        }

        /// <summary>
        /// Halos are kept; only the particles and the mesh contents are dropped.
        /// </summary>
        public void Clear()
        {
            ps.Clear();
            if (mesh != null) mesh.Clear();
            meshEmpty = true;
        }

        private void OnDestroy()
        {
            // Only the per-instance mesh is destroyed; the shared material and texture stay alive.
            if (mesh != null) Destroy(mesh);
        }

        /**<summary>Appends one soft quad in this object's local space, billboarded at the camera;
        petals are narrower along their axis.</summary>*/
        private void Quad(Vector3 c, Vector3 right, Vector3 up, float size, float ang, int shape, Color col,
            ref Vector3 min, ref Vector3 max)
        {
            // hr and hu are half-extents along the camera axes rotated by ang, so the quad spans
            // 2·size along each.
            float xc = Mathf.Cos(ang), xs = Mathf.Sin(ang);
            float len = shape == Petal ? 0.62f : 1f;
            Vector3 hr = (right * xc + up * xs) * size * len;
            Vector3 hu = (up * xc - right * xs) * size;
            var c32 = (Color32)col;
            int b = verts.Count;
            verts.Add(c - hr - hu); verts.Add(c - hr + hu); verts.Add(c + hr + hu); verts.Add(c + hr - hu);
            // Example: shape 1 uses u from 0.333 to 0.667, the middle tile.
            float u0 = shape / 3f, u1 = (shape + 1) / 3f;   // the three shapes are tiles of the texture
            uvs.Add(new Vector2(u0, 0f)); uvs.Add(new Vector2(u0, 1f));
            uvs.Add(new Vector2(u1, 1f)); uvs.Add(new Vector2(u1, 0f));
            cols.Add(c32); cols.Add(c32); cols.Add(c32); cols.Add(c32);
            tris.Add(b); tris.Add(b + 1); tris.Add(b + 2);
            tris.Add(b); tris.Add(b + 2); tris.Add(b + 3);
            // Bounds are grown by size on every axis around each quad's centre.
            min = Vector3.Min(min, c - Vector3.one * size);
            max = Vector3.Max(max, c + Vector3.one * size);
        }

        private void LateUpdate()
        {
            // The clamp limits one frame's step to 50 ms, so a hitch cannot throw particles far.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            clock += dt;
            verts.Clear(); cols.Clear(); uvs.Clear(); tris.Clear();
            // With no main camera, quads face along this object's own local right and up.
            var cam = Camera.main;
            Vector3 rL = Vector3.right, uL = Vector3.up;   // camera right/up in my local space
            if (cam != null)
            {
                rL = transform.InverseTransformDirection(cam.transform.right).normalized;
                uL = transform.InverseTransformDirection(cam.transform.up).normalized;
            }
            // The bounds start inverted, so the first Quad call sets them.
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new Vector3(-float.MaxValue, -float.MaxValue, -float.MaxValue);

            // The halos: a steady glow with a slow flicker.
            for (int h = 0; ShowHalos && h < halos.Count; h++)
            {
                var ho = halos[h];
                // Halos whose target is destroyed or inactive are skipped but stay in the list.
                if (ho.t == null || !ho.t.gameObject.activeInHierarchy) continue;
                // With flicker 1, fl ranges from about 0.84 to 1.16; with flicker 0 it stays at 1.
                float fl = 1f + ho.flicker * (0.10f * Mathf.Sin(clock * 9.1f + ho.seed) +
                    0.06f * Mathf.Sin(clock * 21.7f + ho.seed * 2f));
                Color c = ho.col; c.a = Mathf.Clamp01(c.a * HaloGain * fl);
                // The anchor goes from the target's space to world space, then into this object's
                // space.
                Vector3 loc = transform.InverseTransformPoint(ho.t.TransformPoint(ho.local));
                Quad(loc, rL, uL, ho.size * (0.94f + 0.06f * fl), 0f, Dot, c, ref min, ref max);
            }

            // The particles.
            for (int i = ps.Count - 1; i >= 0; i--)
            {
                var p = ps[i];
                p.age += dt;
                if (p.age >= p.life) { ps.RemoveAt(i); continue; }
                p.vel += new Vector3(0f, p.gravity, 0f) * dt;
                // Example: at dt 0.02 a non-petal keeps 97% of its velocity; the Min stops the
                // factor from going negative.
                p.vel *= 1f - Mathf.Min(1f, dt * (p.shape == Petal ? 0.6f : 1.5f));   // air drag
                if (p.shape == Petal)   // petals tumble
                    p.pos += new Vector3(Mathf.Sin(p.age * 3f + p.spin) * 0.006f, 0f,
                        Mathf.Cos(p.age * 2.3f + p.spin) * 0.004f) * dt;
                p.pos += p.vel * dt;
                // P is a struct, so the changed copy must be written back or the update is lost.
                ps[i] = p;
                float t = p.age / p.life;
                bool starPoof = p.shape == Star;
                // A star's curve peaks at t = 0.4 and reaches zero at t = 0.8. A petal fades in
                // over 0.25 s and out as 1 − t². A dot fades in over about 0.08 s and out as (1 −
                // t)².
                float alpha = starPoof
                    // a sparkle that swells and fades
                    ? Mathf.Sin(Mathf.Min(1f, t * 1.25f) * Mathf.PI)
                    : (p.shape == Petal ? Mathf.Min(1f, p.age * 4f) * (1f - t * t)
                                        : (1f - t) * (1f - t) * Mathf.Min(1f, p.age * 12f));
                // A star's size swings from 0.6 to 1.2 times its base along the same sine curve.
                float size = p.size * (starPoof ? 0.6f + 0.6f * Mathf.Sin(Mathf.Min(1f, t * 1.25f) * Mathf.PI) : 1f);
                Color c = p.col; c.a *= Mathf.Clamp01(alpha);
                Quad(p.pos, rL, uL, size, p.spin + p.age * p.spinRate, p.shape, c, ref min, ref max);
            }

            if (mesh == null) return;
            // If nothing is drawn and the mesh is already empty, the mesh is not cleared again.
            if (verts.Count == 0 && meshEmpty) return;
            mesh.Clear();
            meshEmpty = verts.Count == 0;
            if (meshEmpty) return;
            mesh.SetVertices(verts);
            mesh.SetColors(cols);
            mesh.SetUVs(0, uvs);
            // Bounds are not computed here because the next line sets them from min and max.
            mesh.SetTriangles(tris, 0, false);
            // Example: min (0,0,0) and max (1,2,0) give centre (0.5,1,0) and size
            // (1.01,2.01,0.01); the padding gives a flat set some thickness.
            mesh.bounds = new Bounds((min + max) * 0.5f, (max - min) + Vector3.one * 0.01f);
        }

        private static Material GetMaterial()
        {
            if (mat != null || matFailed) return mat;
            // The first supported shader in this order is used.
            foreach (string name in new[] { "Sprites/Default", "Universal Render Pipeline/Particles/Unlit" })
            {
                var sh = Shader.Find(name);
                if (sh == null || !sh.isSupported) continue;
                var m = new Material(sh);
                m.name = "[KatanaCrab] fx";
                // No asset references this material, so the flag keeps it from being unloaded with
                // unused assets.
                m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // For the URP particle shader, the transparent surface, blending, culling and
                // keyword are all set directly on the material.
                if (name.StartsWith("Universal"))
                {
                    m.SetFloat("_Surface", 1f);
                    if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 0f);   // alpha blend
                    m.SetOverrideTag("RenderType", "Transparent");
                    m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    if (m.HasProperty("_Cull")) m.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
                    m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
                }
                if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
                if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
                var tex = MakeTexture();
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
                // The queue is 3020, so these quads draw after default transparent objects.
                m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 20;
                mat = m;
                return mat;
            }
            matFailed = true;
            KatanaPlugin.Logger?.LogWarning("[Katana] crabs: no transparent shader for sparkles/footprints; effects disabled.");
            return null;
        }

        /**<summary>One 96×32 atlas: a soft glow dot, a sparkle cross, and a footprint-shaped
        blob.</summary>*/
        private static Texture2D MakeTexture()
        {
            const int unit = 32, tiles = 3;
            var px = new Color32[unit * unit * tiles];
            for (int y = 0; y < unit; y++)
            {
                for (int x = 0; x < unit * tiles; x++)
                {
                    int tile = x / unit;
                    // u and v run from −1 to 1 across each tile, sampled at pixel centres.
                    float u = (x - tile * unit + 0.5f) / (unit * 0.5f) - 1f;
                    float v = (y + 0.5f) / (unit * 0.5f) - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    float a;
                    if (tile == 0)                                       // soft round dot
                    {
                        // Example: at r = 0.2 the value is 0.64·1.6 = 1.02, which clamps to 1, and
                        // it falls to 0 at the tile's inner circle.
                        a = Mathf.Clamp01(1f - r) * Mathf.Clamp01(1f - r) * 1.6f;
                    }
                    else if (tile == 1)                                  // sparkle: a 4-point star
                    {
                        float armX = Mathf.Abs(u), armY = Mathf.Abs(v);
                        // The factor 7 keeps the arms thin. At u = 0.1, v = 0, the second term is
                        // 0.9 and the first is 0.3.
                        float rays = Mathf.Max(Mathf.Clamp01(1f - armY - armX * 7f),
                                               Mathf.Clamp01(1f - armX - armY * 7f));
                        float halo = Mathf.Clamp01(1f - r * 2.6f);
                        a = Mathf.Clamp01(rays * 1.2f + halo);
                    }
                    else                                                 // footprint
                    {
                        float s = (v + 1f) * 0.5f;                       // 0 … 1 along the print
                        float width = 0.85f * Mathf.Sin(Mathf.Clamp01(s) * Mathf.PI * 0.85f + 0.12f) * (0.55f + 0.45f * s);
                        float fore = width - Mathf.Abs(u);               // >0 inside the outline
                        // Past s = 0.86 the centre is cut away in a notch that widens with s; at s
                        // = 0.96 it reaches |u| ≈ 0.08.
                        float heel = s > 0.86f ? Mathf.Clamp01((Mathf.Abs(u) - (s - 0.86f) * 0.8f) * 14f) : 1f;
                        // Rows with s of 0.98 or more are fully transparent.
                        a = Mathf.Clamp01(fore * 8f) * Mathf.Clamp01(heel) * (s < 0.98f ? 1f : 0f);
                    }
                    a = Mathf.Clamp01(a);
                    // Green and blue are 217 in the centre column and reach 255 once |u| is 1/6 or
                    // more, while red stays at 255.
                    byte g = tile == 2 ? (byte)Mathf.RoundToInt(255f * (0.85f + 0.15f * Mathf.Clamp01(Mathf.Abs(u) * 6f))) : (byte)255;   // footprint: tinted towards its middle
                    // Pixels are stored row by row, 96 per row, with the bottom row first, as
                    // SetPixels32 expects.
                    px[y * unit * tiles + x] = new Color32(255, g, g, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            var tex = new Texture2D(unit * tiles, unit, TextureFormat.RGBA32, false);
            tex.name = "katana_crab_fx";
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(px);
            // No mipmaps are rebuilt, and the second argument frees the CPU-side pixel copy after
            // upload.
            tex.Apply(false, true);
            tex.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return tex;
        }
    }
}
