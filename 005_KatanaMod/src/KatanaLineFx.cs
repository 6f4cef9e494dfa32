/*
 * Draws short-lived glowing line effects (ground rings, cracks, four-ray stars, a blade glint and
 * falling drops) with a pool of LineRenderers under one hidden, persistent GameObject. The static
 * spawn methods resolve the lazily built singleton and shared material, claim pooled items through
 * Take and fill in each item's start state. LateUpdate then ages every active item, retires it
 * once its life runs out, and otherwise hands it to Step, which rebuilds its points, width and
 * colour from the fraction of life used. Every spawn path and each per-item step is wrapped so an
 * exception is logged once and only disables the effect.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace KatanaMod;

/// <summary>Pooled, self-expiring LineRenderer effects: the plunge ground ring
/// and cracks, small stars, the blade glint and the drop trail.</summary>
[DefaultExecutionOrder(1250)]
internal sealed class KatanaLineFx : MonoBehaviour
{
    private static KatanaLineFx instance;
    private static Material mat;
    private static bool matFailed;
    private static bool loggedError;

    /// <summary>
    /// Creates the host object on first use and keeps it across scene loads; once the material
    /// lookup has failed it stops creating a new host, though an existing one is still returned.
    /// </summary>
    private static KatanaLineFx Instance
    {
        get
        {
            if (instance != null)
                return instance;
            if (matFailed)
                return null;
            GameObject go = new GameObject("[Katana] line fx") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            instance = go.AddComponent<KatanaLineFx>();
            return instance;
        }
    }

    /// <summary>
    /// Builds the shared material once and caches it; after a failed search it keeps returning null
    /// without searching again, so the warning below is written only once.
    /// </summary>
    private static Material Mat()
    {
        if (mat != null || matFailed)
            return mat;
        // Transparent material; vertex colors carry the glow. The candidate
        // shaders are tried in order, the first supported one wins.
        foreach (string n in new[] { "Sprites/Default", "Universal Render Pipeline/Particles/Unlit", "Legacy Shaders/Particles/Alpha Blended" })
        {
            Shader s = Shader.Find(n);
            if (s == null || !s.isSupported)
                continue;
            Material m = new Material(s) { name = "[Katana] line fx", hideFlags = HideFlags.HideAndDontSave };
            // The URP particle shader needs explicit transparent setup: blending SrcAlpha with One
            // is additive, so overlapping lines brighten rather than cover each other.
            if (n.StartsWith("Universal"))
            {
                m.SetFloat("_Surface", 1f);
                m.SetOverrideTag("RenderType", "Transparent");
                m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", (int)BlendMode.One);
                if (m.HasProperty("_Cull"))
                    m.SetFloat("_Cull", (int)CullMode.Off);
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            }

            // Depth writes are turned off where the shader exposes them, so the lines never hide
            // each other or other transparent geometry.
            if (m.HasProperty("_ZWrite"))
                m.SetFloat("_ZWrite", 0f);
            m.renderQueue = 3045;          // transparent queue
            mat = m;
            return m;
        }

        matFailed = true;
        KatanaPlugin.Logger?.LogWarning("[Katana] no shader for the plunge / motion line FX; they are disabled.");
        return null;
    }

    // ---------------- spawn API ----------------

    /// <summary>Expanding ground ring plus cracks radiating out from under
    /// `center` and fading (the plunge landing).</summary>
    public static void GroundRing(Vector3 center, float radius, Color glow, Color core, int layer, uint mask)
    {
        // Each item gets one LineRenderer from the pool; when the 96-item cap is reached, Take
        // returns null and whatever was not yet spawned is skipped.
        try
        {
            KatanaLineFx fx = Instance;
            // Instance is resolved before Mat, so the host object exists even when no shader is
            // found; the NaN test guards against an invalid landing position.
            if (fx == null || Mat() == null || float.IsNaN(center.x))
                return;
            // The points are lifted 6 cm above the hit point so they sit just over the surface.
            Vector3 at = center + Vector3.up * 0.06f;
            // wide glow ring + a smaller bright core ring
            Item wide = fx.Take(Kind.Ring, 48, layer, mask);
            if (wide != null)
            {
                wide.pos = at;
                wide.size = radius;
                wide.life = 0.55f;
                wide.col = glow;
                wide.core = core;
            }

            // The inner ring starts at 55% of the radius and lives 0.40 s against the outer ring's
            // 0.55 s, so it fades first.
            Item core2 = fx.Take(Kind.Ring, 40, layer, mask);
            if (core2 != null)
            {
                core2.pos = at;
                core2.size = radius * 0.55f;
                core2.life = 0.40f;
                core2.col = core;
                core2.core = core;
            }

            // a few cracks: noisy radials
            const int cracks = 9;
            // A random base angle turns the whole fan each landing; the nine cracks are 40° apart,
            // each jittered by up to ±0.2 rad.
            float baseAngle = Random.value * Mathf.PI * 2f;
            for (int i = 0; i < cracks; i++)
            {
                Item c = fx.Take(Kind.Crack, 6, layer, mask);
                if (c == null)
                    break;
                float a = baseAngle + i * Mathf.PI * 2f / cracks + Random.Range(-0.2f, 0.2f);
                Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                c.pos = at;
                c.dir = dir;
                c.size = radius * Random.Range(0.45f, 0.75f);
                c.seed = Random.value * 100f;
                c.life = Random.Range(0.6f, 0.9f);
                // Moves the glow 35% toward a near-black brown so cracks read darker than the
                // rings.
                c.col = Color.Lerp(glow, new Color(0.1f, 0.08f, 0.07f, 1f), 0.35f); // darkened crack
                c.core = core;
                // The six crack points are fixed here, at spawn; Step only reveals more of them
                // over time.
                for (int j = 0; j < 6; j++)
                {
                    float t = j / 5f;
                    Vector3 side = Vector3.Cross(Vector3.up, dir);
                    // The first point gets no offset so every crack starts exactly at the centre;
                    // the others shift sideways by Perlin noise by at most ±0.07 × crack length.
                    float nudge = j == 0 ? 0f : (Mathf.PerlinNoise(c.seed, t * 4f) - 0.5f) * 0.35f * c.size * 0.4f;
                    c.pts[j] = at + dir * (c.size * t) + side * nudge;
                }
            }
        }
        catch (Exception ex)
        {
            LogOnce(ex);
        }
    }

    /// <summary>Small four-ray star in the camera plane: a quick twinkle at a
    /// point.</summary>
    public static void Star(Vector3 at, float size, Color col, int layer, uint mask)
    {
        try
        {
            KatanaLineFx fx = Instance;
            if (fx == null || Mat() == null || float.IsNaN(at.x))
                return;
            // Four two-point lines make one star; seed tells Step which axis each line draws (0
            // up, 1 right, 2 and 3 the diagonals), and the diagonals are 55% as long.
            for (int i = 0; i < 4; i++)
            {
                Item it = fx.Take(Kind.Star, 2, layer, mask);
                if (it == null)
                    return;
                it.pos = at;
                it.size = size * (i < 2 ? 1f : 0.55f);    // two crossed size classes
                it.life = 0.34f;
                it.col = col;
                it.core = Color.white;
                it.seed = i;                 // which ray this line draws
            }
        }
        catch (Exception ex)
        {
            LogOnce(ex);
        }
    }

    /// <summary>Brief sparkle that travels along the blade, following its
    /// transform each frame.</summary>
    public static void Glint(Transform katana, float seconds, Color col)
    {
        try
        {
            KatanaLineFx fx = Instance;
            if (fx == null || Mat() == null || katana == null)
                return;
            // The glint takes the layer and rendering layer mask of the blade's first child
            // renderer so it is seen by the same cameras; with no renderer it uses the transform's
            // layer and mask 1.
            Renderer r = katana.GetComponentInChildren<Renderer>();
            int layer = r != null ? r.gameObject.layer : katana.gameObject.layer;
            uint mask = r != null ? r.renderingLayerMask : 1u;

            Item it = fx.Take(Kind.Glint, 2, layer, mask);
            if (it == null)
                return;
            it.follow = katana;
            // Lifetimes are held to at least 0.1 s so the sine swell in Step has time to show.
            it.life = Mathf.Max(0.1f, seconds);
            it.col = col;
            it.core = Color.white;
            // Size is not read for glints; Step sizes them from the blade's scale.
            it.size = 0.05f;
        }
        catch (Exception ex)
        {
            LogOnce(ex);
        }
    }

    /// <summary>Drop trail: short gravity-fed streaks shed along the blade,
    /// fading as they fall.</summary>
    public static void Drops(Transform katana, Vector3 worldVelocity, Color col)
    {
        try
        {
            KatanaLineFx fx = Instance;
            if (fx == null || Mat() == null || katana == null)
                return;
            Renderer r = katana.GetComponentInChildren<Renderer>();
            int layer = r != null ? r.gameObject.layer : katana.gameObject.layer;
            uint mask = r != null ? r.renderingLayerMask : 1u;
            // Widths scale with the blade's world x scale; a zero or mirrored-to-zero scale falls
            // back to 0.6.
            float scale = Mathf.Abs(katana.lossyScale.x);
            if (scale <= 0.0001f)
                scale = 0.6f;
            for (int i = 0; i < 9; i++)
            {
                Item it = fx.Take(Kind.Drop, 2, layer, mask);
                if (it == null)
                    return;
                // tip-weighted seeds along the blade, scale-relative speed/width
                float t = Mathf.Lerp(0.35f, 1f, i / 8f);
                it.pos = katana.TransformPoint(new Vector3(0f, -0.01f, Mathf.Lerp(0.086f, 0.902f, t)));
                it.vel = worldVelocity * Mathf.Lerp(0.6f, 1.25f, t) + Random.insideUnitSphere * 0.25f;
                it.life = Random.Range(0.35f, 0.60f);
                it.size = scale * Random.Range(0.006f, 0.011f);
                it.col = col;
                it.core = col;
            }
        }
        catch (Exception ex)
        {
            LogOnce(ex);
        }
    }

    // ---------------- pool ----------------

    private readonly List<Item> items = new List<Item>(32);

    private enum Kind { Ring, Crack, Star, Glint, Drop }

    private sealed class Item
    {
        public GameObject go;
        public LineRenderer lr;
        public Kind kind;
        public bool active;
        public float age, life, size, seed;
        public Vector3 pos, vel, dir;
        public Color col, core;
        public Transform follow;
        public Vector3[] pts;
    }

    /// <summary>
    /// Reuses the first inactive item whose GameObject still exists, otherwise creates a new one
    /// while the list holds fewer than 96 entries. Every reused item has its kind, age, follow
    /// target, layer, point count and loop flag reset, but fields such as vel, dir and seed are
    /// left for the caller to set for its kind.
    /// </summary>
    private Item Take(Kind kind, int points, int layer, uint mask)
    {
        Item it = null;
        for (int i = 0; i < items.Count; i++)
            if (!items[i].active && items[i].go != null)
            {
                it = items[i];
                break;
            }

        if (it == null)
        {
            if (items.Count >= 96)
                return null;          // hard cap against pathological spawn rates
            GameObject go = new GameObject("[Katana] line");
            go.hideFlags = HideFlags.HideAndDontSave;
            go.transform.SetParent(transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            // All pooled lines share the one material; each line's colour comes from its vertex
            // colours.
            lr.sharedMaterial = Mat();
            lr.useWorldSpace = true;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.numCapVertices = 2;
            // View alignment keeps each line facing the camera, so thin strokes stay visible from
            // any angle.
            lr.alignment = LineAlignment.View;
            it = new Item { go = go, lr = lr };
            items.Add(it);
        }

        it.kind = kind;
        it.active = true;
        it.age = 0f;
        it.follow = null;
        it.go.layer = layer;
        it.lr.renderingLayerMask = mask;
        it.lr.positionCount = points;
        // The point buffer is reallocated only when the requested count changes, so items of the
        // same kind reuse their array.
        if (it.pts == null || it.pts.Length != points)
            it.pts = new Vector3[points];
        // Only rings close into a loop; Crack lowers positionCount while drawing, which the reset
        // above puts back on reuse.
        it.lr.loop = kind == Kind.Ring;
        it.go.SetActive(true);
        return it;
    }

    // ---------------- animation ----------------

    private void LateUpdate()
    {
        // Items whose GameObject has been destroyed are marked inactive but stay in the list.
        float dt = Time.deltaTime;
        for (int i = 0; i < items.Count; i++)
        {
            Item it = items[i];
            if (!it.active)
                continue;
            if (it.go == null)
            {
                it.active = false;
                continue;
            }

            it.age += dt;
            // A glint whose followed transform is gone (Unity null) ends here, before Step would
            // dereference it.
            if (it.age >= it.life || (it.kind == Kind.Glint && it.follow == null))
            {
                it.active = false;
                it.go.SetActive(false);
                continue;
            }

            try
            {
                Step(it, dt);
            }
            catch (Exception ex)
            {
                // A failing item is switched off so the same error does not repeat every frame.
                LogOnce(ex);
                it.active = false;
                it.go.SetActive(false);
            }
        }
    }

    /// <summary>
    /// t is the fraction of life used, in [0, 1), because LateUpdate retires items once age reaches
    /// life.
    /// </summary>
    private static void Step(Item it, float dt)
    {
        float t = it.age / it.life;
        LineRenderer lr = it.lr;
        switch (it.kind)
        {
            case Kind.Ring:
            {
                // expand fast, then hold while fading
                float s = 1f - (1f - t) * (1f - t) * (1f - t);
                float radius = it.size * Mathf.Lerp(0.25f, 1f, s);
                int n = it.pts.Length;
                for (int i = 0; i < n; i++)
                {
                    float a = i * Mathf.PI * 2f / n;
                    it.pts[i] = it.pos + new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius);
                }

                lr.SetPositions(it.pts);
                lr.widthCurve = AnimationCurve.Constant(0f, 1f, 1f);
                // The width factor is size / 3.5 held to 0.5–2, so the default 3.5 m radius gives
                // factor 1.
                float w = Mathf.Lerp(0.28f, 0.05f, s) * Mathf.Clamp(it.size / 3.5f, 0.5f, 2f);
                lr.widthMultiplier = w;
                // core colour first, then the theme glow takes over
                Color c = Color.Lerp(it.core, it.col, Mathf.Clamp01(t * 2.5f));
                c.a = (1f - t) * (1f - t);
                lr.endColor = lr.startColor = c;
                break;
            }
            case Kind.Crack:
            {
                // draws outward over the first ~18% of life, tapers, fades
                float draw = Mathf.Clamp01(t / 0.18f);
                int n = it.pts.Length;
                // With six points, t = 0.09 gives draw = 0.5, ceil(2.5) + 1 = 4 points shown; at t
                // = 0 two points are shown, the minimum a line needs.
                int show = Mathf.Clamp(Mathf.CeilToInt(draw * (n - 1)) + 1, 2, n);
                lr.positionCount = show;
                for (int i = 0; i < show; i++)
                    lr.SetPosition(i, it.pts[i]);
                lr.widthCurve = Taper;
                lr.widthMultiplier = 0.09f * Mathf.Clamp(it.size / 2f, 0.5f, 2f);
                Color c = Color.Lerp(it.core, it.col, Mathf.Clamp01(t * 4f));
                // Cracks stay opaque until 60% of life, then fade linearly to zero at the end.
                c.a = t < 0.6f ? 1f : Mathf.Clamp01((1f - t) / 0.4f);
                lr.endColor = lr.startColor = c;
                break;
            }
            case Kind.Star:
            {
                // one ray segment in the camera plane, grows then shrinks
                Camera cam = Camera.main;
                Vector3 right = cam != null ? cam.transform.right : Vector3.right;
                Vector3 up = cam != null ? cam.transform.up : Vector3.up;
                // The ray grows linearly to full length by a quarter of its life and shrinks to
                // zero over the rest; alpha reaches 1 once length passes 1/1.4.
                float len = t < 0.25f ? t / 0.25f : 1f - (t - 0.25f) / 0.75f;
                float reach = it.size * len;
                int i2 = Mathf.RoundToInt(it.seed);
                Vector3 axis = i2 == 2 ? (right + up).normalized : (i2 == 1 ? right : (i2 == 0 ? up : (right - up).normalized));
                lr.SetPosition(0, it.pos - axis * reach);
                lr.SetPosition(1, it.pos + axis * reach);
                lr.widthCurve = Diamond;
                lr.widthMultiplier = reach * 0.3f;
                Color c = Color.Lerp(it.core, it.col, t);
                c.a = Mathf.Clamp01(len * 1.4f);
                lr.endColor = lr.startColor = c;
                break;
            }
            case Kind.Glint:
            {
                // sparkle riding along the blade from hilt toward tip, along the
                // blade's forward axis, swelling and shrinking with a sine
                Transform k = it.follow;
                // Smoothstep slows the sparkle at both ends as it moves from local z 0.136 to
                // 0.862 along the blade.
                float z = Mathf.Lerp(0.136f, 0.862f, Smooth(t));
                Vector3 c0 = k.TransformPoint(new Vector3(0f, -0.012f, z));
                // Length and width follow sin(πt), zero at spawn and end, peaking at mid-life.
                float half = Mathf.Abs(k.lossyScale.x) * 0.06f * Mathf.Sin(Mathf.PI * t);
                Vector3 f = k.forward;
                lr.SetPosition(0, c0 - f * half * 1.6f);
                lr.SetPosition(1, c0 + f * half * 1.6f);
                lr.widthCurve = Diamond;
                lr.widthMultiplier = half * 0.8f;
                Color c = Color.Lerp(it.core, it.col, 0.3f);
                c.a = Mathf.Sin(Mathf.PI * t);
                lr.endColor = lr.startColor = c;
                break;
            }
            default:   // Drop: gravity-fed streak along (position, -velocity)
            {
                // Gravity acts at 45% strength; the tail is where the drop was 25 ms earlier at
                // its current velocity, so faster drops draw longer streaks.
                it.vel += Physics.gravity * (0.45f * dt);
                it.pos += it.vel * dt;
                lr.SetPosition(0, it.pos - it.vel * 0.025f);
                lr.SetPosition(1, it.pos);
                lr.widthCurve = DropCurve;
                lr.widthMultiplier = it.size;
                Color c = it.col;
                // Drops stay fully opaque for the first third of life, then fade to zero.
                c.a = Mathf.Clamp01((1f - t) * 1.5f);
                lr.endColor = lr.startColor = c;
                break;
            }
        }
    }

    /// <summary>
    /// Width curves are built once on first use and shared by every line.
    /// </summary>
    private static AnimationCurve taper, dropCurve, diamond;

    /// <summary>
    /// Width falls from 1 at a crack's root to 0.15 at its tip.
    /// </summary>
    private static AnimationCurve Taper =>
        taper ?? (taper = AnimationCurve.Linear(0f, 1f, 1f, 0.15f));

    /// <summary>
    /// Drop width rises from 0.3 at the tail (point 0) to 1 at the head.
    /// </summary>
    private static AnimationCurve DropCurve =>
        dropCurve ?? (dropCurve = AnimationCurve.Linear(0f, 0.3f, 1f, 1f));

    private static AnimationCurve Diamond =>
        diamond ?? (diamond = new AnimationCurve(
            new Keyframe(0f, 0f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0f)));

    /// <summary>
    /// Smoothstep 3t² − 2t³ on clamped input; t = 0.25 gives 0.15625.
    /// </summary>
    private static float Smooth(float t)
    {
        t = Mathf.Clamp01(t);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Clearing the static reference lets Instance build a new host on the next spawn.
    /// </summary>
    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    /// <summary>
    /// Only the first exception from any line effect is logged; later ones are silent.
    /// </summary>
    private static void LogOnce(Exception ex)
    {
        if (loggedError)
            return;
        loggedError = true;
        KatanaPlugin.Logger?.LogError($"[Katana] line fx failed (logged once): {ex}");
    }
}
