using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace KatanaMod;

/// <summary>Pooled, self-expiring LineRenderer slash effects: the swing arc in front of the
/// camera, the whirlwind ring, the iaido band, hit flashes and the travelling Slash Wave
/// crescent (by handle).</summary>
[DefaultExecutionOrder(1250)]
internal sealed class KatanaSlashFX : MonoBehaviour
{
    /// <summary>
    /// Handles count up from 1; 0 marks a pooled item that has no handle, and -1 is what the spawn
    /// calls return when they fail.
    /// </summary>
    private static KatanaSlashFX instance;
    private static Material mat;
    private static bool matFailed;
    private static bool loggedError;
    private static int nextHandle;

    private const int ArcPoints = 24;

    /// <summary>Roll of each move's arc about the view axis: horizontal, reverse diagonal,
    /// finisher (top to bottom), dash (back across).</summary>
    private static readonly float[] MoveRoll = { 0f, 145f, 80f, 180f };

    /// <summary>
    /// This returns null for good once Mat() has failed. The host lives outside any scene, so it
    /// survives scene loads, and it is hidden from the hierarchy.
    /// </summary>
    private static KatanaSlashFX Instance
    {
        get
        {
            if (instance != null)
                return instance;
            if (matFailed)
                return null;
            GameObject go = new GameObject("[Katana] slash fx") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            instance = go.AddComponent<KatanaSlashFX>();
            return instance;
        }
    }

    /// <summary>Shared additive material; null (cached) when no candidate shader exists.</summary>
    private static Material Mat()
    {
        if (mat != null || matFailed)
            return mat;
        // The shaders are tried in order, and the first one that exists and is supported wins. A
        // failure is cached, so Shader.Find is never repeated.
        foreach (string n in new[] { "Sprites/Default", "Universal Render Pipeline/Particles/Unlit", "Legacy Shaders/Particles/Alpha Blended" })
        {
            Shader s = Shader.Find(n);
            if (s == null || !s.isSupported)
                continue;
            Material m = new Material(s) { name = "[Katana] slash fx", hideFlags = HideFlags.HideAndDontSave };
            // Depth writes are turned off where the shader exposes them, so overlapping slash
            // lines do not hide one another.
            if (m.HasProperty("_ZWrite"))
                m.SetFloat("_ZWrite", 0f);
            // This puts the lines just after Unity's default transparent queue (3000).
            m.renderQueue = 3050;
            mat = m;
            return m;
        }
        matFailed = true;
        KatanaPlugin.Logger?.LogWarning("[Katana] no shader for the slash FX; they are disabled.");
        return null;
    }

    private static Color Theme()
    {
        Color c = KatanaPlugin.TrailColor != null ? KatanaPlugin.TrailColor.Value : new Color(0.85f, 0.92f, 1f, 0.6f);
        // Alpha is forced to 1 here; each kind sets its own fade in Step.
        c.a = 1f;
        return c;
    }

    // ---------------- spawn API ----------------

    /// <summary>Arc of one swing in front of the camera, drawn over the sweep duration.</summary>
    public static void PlaySwing(Transform cam, Transform katanaRoot, int move, float duration)
    {
        // An out-of-range move index uses the nearest defined roll. Move 2 (the finisher) also
        // draws 1.4 times wider.
        int m = Mathf.Clamp(move, 0, MoveRoll.Length - 1);
        Arc(cam, katanaRoot, MoveRoll[m], 1.35f, 150f, duration, m == 2 ? 1.4f : 1f, 0f);
    }

    /// <summary>The whirlwind finisher: a full ring around the player at chest height.</summary>
    public static void PlayWhirl(Transform cam, Transform katanaRoot, float duration)
    {
        Arc(cam, katanaRoot, 0f, 2.2f, 360f, duration, 1.5f, -0.35f);
    }

    /// <summary>The iaido draw: one wide horizontal band, size scaling radius and width.</summary>
    public static void PlayIaido(Transform cam, Transform katanaRoot, float duration, float size)
    {
        // A size of zero or below falls back to 1.
        float s = size > 0f ? size : 1f;
        Arc(cam, katanaRoot, 0f, 1.8f * s, 170f, duration, 1.8f * s, 0f);
    }

    /// <summary>Short rays bursting from a contact point, biased along the normal.</summary>
    public static void HitFlash(Transform cam, Transform katanaRoot, Vector3 point, Vector3 normal, bool heavy)
    {
        try
        {
            KatanaSlashFX fx = Instance;
            if (fx == null || Mat() == null || float.IsNaN(point.x))
                return;
            Layer(katanaRoot, out int layer, out uint mask);
            // A zero-length normal falls back to straight up.
            Vector3 n = normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.up;
            int rays = heavy ? 7 : 4;
            Color theme = Theme();
            for (int i = 0; i < rays; i++)
            {
                // Each ray takes its own pool slot. When the pool is full, the remaining rays are
                // dropped.
                Item it = fx.Take(Kind.Ray, 2, layer, mask);
                if (it == null)
                    return;
                it.pos = point;
                it.dir = (n + Random.insideUnitSphere * 0.9f).normalized;
                it.size = (heavy ? 0.45f : 0.28f) * Random.Range(0.6f, 1f);
                it.life = heavy ? 0.18f : 0.12f;
                it.col = theme;
            }
        }
        catch (Exception ex)
        {
            LogOnce(ex);
        }
    }

    /// <summary>
    /// A travelling crescent from origin along dir at speed, rolled about dir, ending by itself at
    /// range. Returns its handle for StopWave, or -1 when the effect is unavailable.
    /// </summary>
    public static int LaunchWave(Transform cam, Transform blade, Vector3 origin, Vector3 dir, float roll,
        float speed, float range, float elementMultiplier, float sizeMul)
    {
        try
        {
            KatanaSlashFX fx = Instance;
            // `!(speed > 0f)` also rejects a NaN speed, which would otherwise make the lifetime
            // below NaN.
            if (fx == null || Mat() == null || float.IsNaN(origin.x) || dir.sqrMagnitude < 1e-6f || !(speed > 0f))
                return -1;
            Layer(blade, out int layer, out uint mask);
            Item it = fx.Take(Kind.Wave, ArcPoints, layer, mask);
            if (it == null)
                return -1;
            it.pos = origin;
            it.dir = dir.normalized;
            it.roll = roll;
            it.size = 0.9f * (sizeMul > 0f ? sizeMul : 1f);
            // For example, elementMultiplier 2 gives width 1.5; a negative multiplier counts as 0.
            it.width = 1f + 0.25f * Mathf.Max(0f, elementMultiplier);
            it.speed = speed;
            // For example, range 12 at speed 30 gives a life of 0.4 s. The 0.05 s floor keeps a
            // zero range visible for a moment.
            it.life = Mathf.Max(0.05f, range / speed);
            it.col = Theme();
            it.handle = ++nextHandle;
            return it.handle;
        }
        catch (Exception ex)
        {
            LogOnce(ex);
            return -1;
        }
    }

    /// <summary>Ends a wave early at `at` with a flash; an unknown handle does nothing.</summary>
    public static void StopWave(int handle, Vector3 at)
    {
        try
        {
            // This reads the field rather than Instance, so stopping a wave never creates the
            // host.
            KatanaSlashFX fx = instance;
            if (fx == null || handle < 0)
                return;
            for (int i = 0; i < fx.items.Count; i++)
            {
                Item it = fx.items[i];
                if (!it.active || it.kind != Kind.Wave || it.handle != handle)
                    continue;
                it.active = false;
                // The handle is cleared so a second StopWave with the same handle finds nothing.
                it.handle = 0;
                it.go.SetActive(false);
                // With no katana root, the flash uses layer 0 and rendering mask 1. Its rays point
                // back against the wave's travel.
                HitFlash(null, null, at, -it.dir, true);
                return;
            }
        }
        catch (Exception ex)
        {
            LogOnce(ex);
        }
    }

    private static void Arc(Transform cam, Transform katanaRoot, float roll, float radius, float span, float duration, float width, float lift)
    {
        try
        {
            KatanaSlashFX fx = Instance;
            // An arc needs a camera to follow; LateUpdate also retires an arc whose camera is
            // destroyed.
            if (fx == null || Mat() == null || cam == null)
                return;
            Layer(katanaRoot, out int layer, out uint mask);
            Item it = fx.Take(Kind.Arc, ArcPoints, layer, mask);
            if (it == null)
                return;
            it.follow = cam;
            it.roll = roll;
            it.size = radius;
            it.span = span;
            it.width = width;
            it.lift = lift;
            // The arc draws over the sweep, then fades for 0.12 s.
            it.speed = Mathf.Max(0.03f, duration);
            // The 0.03 s floor keeps age / speed in Step finite. For example, duration 0.25 gives
            // life 0.37.
            it.life = it.speed + 0.12f;
            it.col = Theme();
        }
        catch (Exception ex)
        {
            LogOnce(ex);
        }
    }

    private static void Layer(Transform katanaRoot, out int layer, out uint mask)
    {
        // The lines take the layer and rendering layers of the blade's first renderer, so they
        // render alongside the blade.
        Renderer r = katanaRoot != null ? katanaRoot.GetComponentInChildren<Renderer>() : null;
        layer = r != null ? r.gameObject.layer : (katanaRoot != null ? katanaRoot.gameObject.layer : 0);
        mask = r != null ? r.renderingLayerMask : 1u;
    }

    // ---------------- pool ----------------

    private readonly List<Item> items = new List<Item>(32);

    private enum Kind { Arc, Ray, Wave }

    private sealed class Item
    {
        public GameObject go;
        public LineRenderer lr;
        public Kind kind;
        public bool active;
        public int handle;
        public float age, life, size, span, width, lift, roll, speed;
        public Vector3 pos, dir;
        public Color col;
        public Transform follow;
        public Vector3[] pts;
    }

    /// <summary>Reuses an inactive item or creates one while fewer than 64 exist; null when full.</summary>
    private Item Take(Kind kind, int points, int layer, uint mask)
    {
        Item it = null;
        // Items whose GameObject was destroyed are never reused.
        for (int i = 0; i < items.Count; i++)
            if (!items[i].active && items[i].go != null)
            {
                it = items[i];
                break;
            }

        if (it == null)
        {
            if (items.Count >= 64)
                return null;
            GameObject go = new GameObject("[Katana] slash");
            go.hideFlags = HideFlags.HideAndDontSave;
            // Parenting to the host means the items are destroyed along with it.
            go.transform.SetParent(transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = Mat();
            lr.useWorldSpace = true;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.numCapVertices = 2;
            lr.alignment = LineAlignment.View;
            it = new Item { go = go, lr = lr };
            items.Add(it);
        }

        it.kind = kind;
        it.active = true;
        it.age = 0f;
        it.handle = 0;
        it.follow = null;
        it.go.layer = layer;
        it.lr.renderingLayerMask = mask;
        it.lr.positionCount = points;
        it.lr.loop = false;
        // The buffer is reallocated only when the point count changes: 2 for rays, 24 for arcs and
        // waves.
        if (it.pts == null || it.pts.Length != points)
            it.pts = new Vector3[points];
        it.go.SetActive(true);
        return it;
    }

    // ---------------- animation ----------------

    private void LateUpdate()
    {
        // DefaultExecutionOrder(1250) makes this run after scripts with a lower order, so arcs
        // read this frame's camera pose.
        float dt = Time.deltaTime;
        for (int i = 0; i < items.Count; i++)
        {
            Item it = items[i];
            if (!it.active)
                continue;
            it.age += dt;
            // Expiry is checked before drawing, so an item is never drawn past its life.
            if (it.go == null || it.age >= it.life || (it.kind == Kind.Arc && it.follow == null))
            {
                it.active = false;
                if (it.go != null)
                    it.go.SetActive(false);
                continue;
            }
            try
            {
                Step(it);
            }
            catch (Exception ex)
            {
                // Only the failing item is retired; the rest keep animating.
                LogOnce(ex);
                it.active = false;
                it.go.SetActive(false);
            }
        }
    }

    private static void Step(Item it)
    {
        LineRenderer lr = it.lr;
        Color c = it.col;
        switch (it.kind)
        {
            case Kind.Arc:
            {
                // The head runs across the span over the sweep; the tail follows 60% behind it.
                Transform cam = it.follow;
                // Before clamping, the tail is the head minus 0.4. For example, with speed 0.25 at
                // age 0.2, the head is 0.8 and the tail is 0.4.
                float head = Mathf.Clamp01(it.age / it.speed);
                float tail = Mathf.Clamp01((it.age - it.speed * 0.4f) / it.speed);
                Quaternion frame = cam.rotation * Quaternion.AngleAxis(it.roll, Vector3.forward);
                // The ring centres on the camera, shifted by lift (negative is lower). A swing arc
                // sits 0.2 units ahead of the camera.
                Vector3 center = it.span >= 360f ? cam.position + Vector3.up * it.lift : cam.position + cam.forward * 0.2f;
                for (int i = 0; i < ArcPoints; i++)
                {
                    // Subtracting 0.5 centres the arc on forward; a span of 150 runs from -75° to
                    // +75°.
                    float a = (Mathf.Lerp(tail, head, i / (ArcPoints - 1f)) - 0.5f) * it.span * Mathf.Deg2Rad;
                    Vector3 local = new Vector3(-Mathf.Sin(a), 0f, Mathf.Cos(a)) * it.size;
                    // The full ring lies flat around the player; swing arcs turn with the view.
                    it.pts[i] = it.span >= 360f
                        ? center + Quaternion.Euler(0f, cam.rotation.eulerAngles.y, 0f) * local
                        : center + frame * local;
                }
                lr.SetPositions(it.pts);
                lr.widthCurve = Crescent;
                lr.widthMultiplier = 0.12f * it.width;
                // Alpha holds at 0.85 during the sweep, then falls linearly to 0 over the
                // remaining life.
                c.a = it.age <= it.speed ? 0.85f : Mathf.Clamp01(1f - (it.age - it.speed) / (it.life - it.speed)) * 0.85f;
                break;
            }
            case Kind.Ray:
            {
                float t = it.age / it.life;
                // This is an ease-out: at t = 0.5 the ray has reached 0.75 of its size.
                float reach = it.size * (1f - (1f - t) * (1f - t));
                lr.SetPosition(0, it.pos + it.dir * (reach * 0.35f));
                lr.SetPosition(1, it.pos + it.dir * reach);
                lr.widthCurve = Crescent;
                lr.widthMultiplier = 0.04f * (1f - t) + 0.01f;
                // The ray starts white and shifts to the theme colour as it fades.
                c = Color.Lerp(Color.white, c, t);
                c.a = 1f - t;
                break;
            }
            default:
            {
                // Wave: a crescent perpendicular to its travel, rolled about it.
                Vector3 at = it.pos + it.dir * (it.speed * it.age);
                Quaternion frame = Quaternion.LookRotation(it.dir) * Quaternion.AngleAxis(it.roll, Vector3.forward);
                for (int i = 0; i < ArcPoints; i++)
                {
                    float a = (i / (ArcPoints - 1f) - 0.5f) * 140f * Mathf.Deg2Rad;
                    // The tips bow back behind the leading point. At size 0.9 they sit about ±0.85
                    // to the side and 0.30 behind.
                    it.pts[i] = at + frame * new Vector3(Mathf.Sin(a) * it.size, 0f, (Mathf.Cos(a) - 1f) * it.size * 0.5f);
                }
                lr.SetPositions(it.pts);
                lr.widthCurve = Crescent;
                lr.widthMultiplier = 0.15f * it.width;
                // The wave fades out over its last 0.15 s.
                c.a = Mathf.Clamp01((it.life - it.age) / 0.15f) * 0.9f;
                break;
            }
        }
        lr.startColor = lr.endColor = c;
    }

    private static AnimationCurve crescent;

    /// <summary>Thin at both ends, full in the middle.</summary>
    private static AnimationCurve Crescent =>
        crescent ?? (crescent = new AnimationCurve(
            new Keyframe(0f, 0.1f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0.1f)));

    private void OnDestroy()
    {
        // Only the live instance clears the field, so destroying a stray duplicate leaves it in
        // place.
        if (instance == this)
            instance = null;
    }

    private static void LogOnce(Exception ex)
    {
        // Only one error is logged for all effects in a session.
        if (loggedError)
            return;
        loggedError = true;
        KatanaPlugin.Logger?.LogError($"[Katana] slash fx failed (logged once): {ex}");
    }
}
