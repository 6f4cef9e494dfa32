/*
 * Hostile projectiles announce themselves through Register, which adds them to a shared static
 * list only while KeepArmed has been called within the last second. Sweep walks that list, prunes
 * dead records, and destroys each projectile that lies within reach and arc. It then opens one
 * secondary strike and, for every destroyed projectile, lets Riposte pick a player target: the
 * camera ray first, then the projectile's shooter, then the aim cone. Each deflection plays a
 * reflect burst and a tracer. The tracers are pooled LineRenderers under a hidden, persistent
 * object, whose runner animates them and switches itself off when all have faded. Failures are
 * logged once per category through the flags at the end.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Pigeon.Movement;
using UnityEngine;
using Component = UnityEngine.Component;
using GameObject = UnityEngine.GameObject;
using LineRenderer = UnityEngine.LineRenderer;
using Material = UnityEngine.Material;
using Random = UnityEngine.Random;
using Shader = UnityEngine.Shader;
using Transform = UnityEngine.Transform;

namespace KatanaMod;

/// <summary>
/// PARRY: hostile projectiles and spikes in range of the katana's deflect sweep are destroyed
/// (<see cref="IBullet.Kill"/> / <c>SpikeProjectile.Kill</c>) and each one that dies is struck back
/// at the player that shot it through the secondary strike. Only bullets carrying the
/// <c>HitDisableable</c> flag (and not continuous) are tracked.
/// </summary>
internal static class KatanaParry
{
    /// <summary>Ring buffer cap (defensive: pruned on every sweep).</summary>
    private const int MaxTracked = 256;

    /// <summary>
    /// Radius of the overlap sphere NearestInFront searches for aim-cone targets.
    /// </summary>
    private const float FrontRange = 22f;
    /// <summary>
    /// Initial best angle in NearestInFront, so a target at 32° or more from the camera's forward
    /// is never chosen.
    /// </summary>
    private const float FrontHalfAngle = 32f;

    /// <summary>
    /// The spike Kill method, found by reflection on first use; spikeKillLooked stops repeated
    /// lookups when it is missing.
    /// </summary>
    private static MethodInfo spikeKill;
    private static bool spikeKillLooked;

    /// <summary>Projectiles are only registered while the parry is kept armed.</summary>
    private static float armedUntil = -100f;
    /// <summary>
    /// Must be called again at least once a second to stay armed.
    /// </summary>
    public static void KeepArmed() => armedUntil = Time.time + 1f;
    /// <summary>
    /// The initial value of -100 keeps the parry disarmed until KeepArmed is first called.
    /// </summary>
    private static bool Armed => Time.time <= armedUntil;

    internal static void Register(object instance)
    {
        try
        {
            // The second test catches a Unity component that has been destroyed but is still
            // referenced.
            if (instance is not Component comp || comp == null) return;
            IBullet bullet = (instance as IBullet) ?? null;
            if (bullet != null)
            {
                // Rejects bullets lacking HitDisableable, continuous ones, and every bullet while
                // disarmed.
                if (((bullet.Flags & DamageFlags.HitDisableable) == 0) || bullet.IsContinuous || !Armed)
                {
                    // Bullet objects are pooled: forget whatever this slot had.
                    if (tracked.Count > 0) Forget(comp);
                    return;
                }
            }
            else if (!(instance is SpikeProjectile) || !Armed)
            {
                return;
            }
            // An already tracked object is not added twice. Its lastTime is reset so the next
            // sweep judges it by its current position alone, not by a segment from a stale
            // lastPos.
            for (int i = 0; i < tracked.Count; i++)
            {
                if (tracked[i].comp == comp) { tracked[i].lastTime = -100f; return; }
            }
            // When the list is full, dead records are pruned first; if it is still full, the
            // oldest record at index 0 is dropped.
            if (tracked.Count >= MaxTracked)
            {
                Prune();
                if (tracked.Count >= MaxTracked) tracked.RemoveAt(0);
            }
            tracked.Add(new Tracked { comp = comp, bullet = bullet });
        }
        catch (Exception ex) { LogOnce(ref loggedError, "register", ex); }
    }

    /// <summary>Drops every record whose object is THIS one (pool-slot reuse hygiene).</summary>
    private static void Forget(Component comp)
    {
        // Iterates backwards so that RemoveAt does not skip the following element.
        for (int i = tracked.Count - 1; i >= 0; i--)
            if (tracked[i].comp == comp) tracked.RemoveAt(i);
    }

    private static bool IsDead(Tracked t)
    {
        try
        {
            // The reference check catches a real null, and the Unity comparison catches a
            // destroyed object.
            if (t == null || (object)t.comp == null || t.comp == null) return true;
            // A pooled projectile returned to the pool is inactive and counts as dead.
            if (!t.comp.gameObject.activeInHierarchy) return true;
            // A reused pooled bullet without HitDisableable is not this record any more.
            if (t.bullet != null && (t.bullet.Flags & DamageFlags.HitDisableable) == 0) return true;
            return false;
        }
        catch { return true; }
    }

    private static void Prune()
    {
        // Removes dead records, walking backwards so removals are safe.
        for (int i = tracked.Count - 1; i >= 0; i--) if (IsDead(tracked[i])) tracked.RemoveAt(i);
    }

    /// <summary>Forget the tracked projectiles.</summary>
    public static void Clear() => tracked.Clear();

    /// <summary>
    /// Shared between Register, Prune and Sweep; records are removed once their projectile is
    /// destroyed or found dead.
    /// </summary>
    private static readonly List<Tracked> tracked = new List<Tracked>(64);
    /// <summary>
    /// Non-alloc sphere-cast buffer for Riposte; hits beyond 16 are not reported.
    /// </summary>
    private static readonly RaycastHit[] castBuffer = new RaycastHit[16];
    /// <summary>
    /// Non-alloc overlap buffer for NearestInFront; colliders beyond 64 are not reported.
    /// </summary>
    private static readonly Collider[] overlapBuffer = new Collider[64];

    /// <summary>
    /// lastPos and lastTime hold the position seen at the previous sweep, which lets a fast
    /// projectile be tested along the path it travelled.
    /// </summary>
    private sealed class Tracked
    {
        public Component comp;
        public IBullet bullet;
        public Vector3 lastPos;
        public float lastTime = -100f;
    }

    /// <summary>
    /// parried counts destroyed projectiles, hits counts ripostes that found a target, and kills
    /// counts strikes whose result was 1.
    /// </summary>
    internal struct Result
    {
        public int parried;
        public int hits;
        public int kills;
        /// <summary>Result of <c>KatanaCombat.EndSecondary</c>.</summary>
        public int precision;
        /// <summary>World position of the first projectile destroyed.</summary>
        public Vector3 firstPoint;
        /// <summary>World position where the first reflected shot hit.</summary>
        public Vector3 firstHitPoint;
    }

    /// <summary>
    /// Destroy (<see cref="IBullet.Kill"/>) every tracked projectile in range, then strike each one back
    /// at its shooter through one shared secondary strike.
    /// </summary>
    internal static Result Sweep(Gun gun, Vector3 origin, Vector3 forward,
        float reach, float halfArc, int max, float damage, float closeRadius = 1.3f,
        float knockback = 0f, bool perfect = false)
    {
        Result result = new Result();
        // Nothing to do without a budget, without tracked projectiles, or without a gun.
        if (max <= 0 || tracked.Count == 0 || (UnityEngine.Object)gun == null) return result;

        bool began = false;
        KatanaCombat.SecondaryState sec = KatanaCombat.SecondaryState.New;
        try
        {
            // Only the owning client's gun performs the sweep.
            if (!gun.IsOwner) return result;
            Player body = gun.Player;
            Transform cam = body != null && body.PlayerLook != null ? body.PlayerLook.transform : null;
            float now = Time.time;
            // Distances are compared squared to avoid square roots; a reach of 3 becomes 9.
            float reachSq = reach * reach;
            float closeSq = closeRadius * closeRadius;
            // Walks backwards so that RemoveAt is safe, and stops once max projectiles have been
            // parried.
            for (int i = tracked.Count - 1; i >= 0 && result.parried < max; i--)
            {
                Tracked t = tracked[i];
                if (IsDead(t)) { tracked.RemoveAt(i); continue; }
                Vector3 pos = t.comp.transform.position;
                Vector3 anchor = pos;
                // A projectile seen less than 0.12 s ago is tested at the point of its travelled
                // segment nearest the origin. Example: lastPos (0,0,-5), pos (0,0,5) and origin
                // (1,0,0) give anchor (0,0,0), at distance 1 instead of about 5.1.
                if (now - t.lastTime < 0.12f) anchor = ClosestOnSegment(t.lastPos, pos, origin);
                t.lastPos = pos; t.lastTime = now;
                Vector3 toP = anchor - origin;
                float dSq = toP.sqrMagnitude;
                if (dSq > reachSq) continue;
                // The arc test is skipped for a full 360° sweep and for anything inside
                // closeRadius, which is accepted at any angle.
                if (halfArc < 180f && dSq > closeSq && Vector3.Angle(forward, toP) > halfArc) continue;
                // The shooter is looked up while the projectile is still intact, before Kill
                // deactivates its object.
                ITarget shooter = FindShooter(t.bullet);
                if (!Kill(t)) continue;                       // couldn't destroy it ⇒ leave it and don't claim a parry
                tracked.RemoveAt(i);
                result.parried++;
                if (result.parried == 1) result.firstPoint = anchor;
                // The secondary strike opens only on the first successful parry, and the finally
                // block closes it only when it was opened.
                if (!began) { KatanaCombat.BeginSecondary(gun, KatanaCombat.SecondaryFx.Area, 1f, -1, ref sec); began = true; }
                Vector3 hit;
                // Returns -1 when no target was found, otherwise the result of the secondary
                // strike.
                int r = Riposte(gun, body, cam, anchor, shooter, damage, knockback, out hit);
                if (r >= 0)
                {
                    if (result.hits == 0) result.firstHitPoint = hit;
                    result.hits++;
                    if (r == 1) result.kills++;
                }
                Vector3 outDir = hit - anchor;
                // Falls back to the camera's forward, or the sweep's forward, when the hit point
                // equals the anchor, because a zero direction cannot be turned into a rotation.
                if (outDir.sqrMagnitude < 1e-4f) outDir = cam != null ? cam.forward : forward;
                PlayEffects(anchor, outDir, hit, r >= 0, perfect);
            }
        }
        catch (Exception ex) { LogOnce(ref loggedError, "sweep", ex); }
        finally
        {
            if (began)
            {
                // Runs even if the loop threw, so an opened secondary strike is always ended.
                try { result.precision = KatanaCombat.EndSecondary(ref sec); }
                catch (Exception ex) { LogOnce(ref loggedError, "end secondary", ex); }
            }
        }
        if (result.parried > 0)
            KatanaPlugin.Verbose($"[Katana] Deflect: {result.parried} projectile(s), {result.hits} hit(s), {result.kills} kill(s)");
        return result;
    }

    /// <summary>
    /// Projects p onto segment a-b and clamps the result to the segment. Example: a (0,0,0), b
    /// (10,0,0), p (3,2,0) give parameter 0.3 and the point (3,0,0). A near-zero segment returns b.
    /// </summary>
    private static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
    {
        Vector3 ab = b - a;
        float len2 = ab.sqrMagnitude;
        if (len2 < 1e-6f) return b;
        return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
    }

    /// <summary>
    /// Destroys the projectile without reflecting it. Bullets via their own <see cref="IBullet.Kill"/>;
    /// spikes via <c>SpikeProjectile.Kill</c> (looked up once); the GameObject is then deactivated.
    /// </summary>
    private static bool Kill(Tracked t)
    {
        try
        {
            GameObject go = t.comp.gameObject;
            if (t.bullet != null) t.bullet.Kill();
            else
            {
                if (!spikeKillLooked)
                {
                    spikeKillLooked = true;
                    spikeKill = AccessTools.Method(typeof(SpikeProjectile), "Kill");
                }
                if (spikeKill != null) spikeKill.Invoke(t.comp, null);
            }
            // The object is deactivated as well, in case the kill call left it active.
            if (go != null && go.activeSelf) go.SetActive(false);
            return true;
        }
        catch (Exception ex)
        {
            // If the kill call throws, deactivating the object still counts as destroyed; false
            // comes back only when that fails too, and the record then stays tracked.
            LogOnce(ref loggedKill, "projectile kill", ex);
            try { if (t.comp != null) t.comp.gameObject.SetActive(false); return true; }
            catch { return false; }
        }
    }

    /// <summary>
    /// Walks the projectile's ParentSource chain back to the player that shot it. Depth-capped;
    /// the loop exits when the chain stops advancing.
    /// </summary>
    private static ITarget FindShooter(IBullet bullet)
    {
        try
        {
            // Walks at most four ParentSource steps; spike records have no bullet and get null at
            // once.
            IDamageSource cur = bullet != null ? bullet.ParentSource : null;
            for (int i = 0; cur != null && i < 4; i++)
            {
                // A projectile whose source is the GameManager has no shooter to strike back at.
                if (cur is GameManager) return null;
                // Accepts the source itself when it is a valid player target, otherwise the
                // ITarget found above a component source.
                if (cur is ITarget direct && KatanaCombat.IsValidTarget(direct) && direct.SharesType(TargetType.Player)) return direct;
                if (cur is Component c && c != null)
                {
                    ITarget found = c.GetComponentInParent<ITarget>();
                    if (KatanaCombat.IsValidTarget(found) && found.SharesType(TargetType.Player)) return found;
                }
                IDamageSource next = cur.ParentSource;
                // A source that names itself as its own parent ends the walk.
                if ((object)next == cur) break;
                cur = next;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Strikes back from the destroyed projectile: the player under the host's camera ray (up to the
    /// first wall), else the projectile's own shooter when within 60 m and unobstructed, else the
    /// nearest player in the host's aim cone. Returns -1 none, otherwise the secondary strike's result.
    /// </summary>
    private static int Riposte(Gun gun, Player player, Transform cam, Vector3 from, ITarget shooter, float damage, float knockback, out Vector3 hitPoint)
    {
        // Default end point 12 m ahead of the camera, or along world forward without one; it is
        // used for the tracer when no target is found.
        hitPoint = from + (cam != null ? cam.forward : Vector3.forward) * 12f;
        // The negated comparison also rejects NaN, along with zero, negative and infinite damage.
        if (!(damage > 0f) || float.IsInfinity(damage)) return -1;
        int surfaceMask;
        // If reading the gun's collision mask throws, a fixed fallback mask is used instead.
        try { surfaceMask = (int)gun.GunData.surfaceCollisionMask; }
        catch { surfaceMask = 10241; }
        int damageMask = Global.GetDamageLayerMask(TargetType.Player);

        ITarget target = null;
        Collider col = null;
        Vector3 point = hitPoint;
        if (cam != null)
        {
            // 1) the player on the camera ray, up to the first wall.
            Vector3 origin = cam.position;
            Vector3 forward = cam.forward;
            float blockDist = 40f;
            float camMax = blockDist;
            // The ray's reach is cut at the first surface that is neither part of the host nor a
            // damageable target.
            if (Physics.Raycast(origin, forward, out RaycastHit wall, blockDist, surfaceMask)
                && !IsOwn(wall.collider, player) && IDamageSource.GetTarget(wall.collider) == null)
                camMax = wall.distance;
            // A 0.35 m sphere cast along the view picks the nearest valid player no farther than
            // 0.3 m beyond that surface.
            int count = Physics.SphereCastNonAlloc(origin, 0.35f, forward, castBuffer, blockDist, damageMask);
            float best = float.MaxValue;
            for (int ci = 0; ci < count; ci++)
            {
                RaycastHit rch = castBuffer[ci];
                // Each slot is cleared after reading, so no stale hit stays in the shared buffer.
                castBuffer[ci] = default(RaycastHit);
                if (rch.collider == null || rch.distance > camMax + 0.3f || rch.distance >= best) continue;
                ITarget target2 = IDamageSource.GetTarget(rch.collider);
                if (!KatanaCombat.IsValidTarget(target2) || !target2.SharesType(TargetType.Player)) continue;
                best = rch.distance;
                target = target2; col = rch.collider;
                // A zero hit point is replaced by the point along the ray at the hit distance.
                point = rch.point == Vector3.zero ? origin + forward * rch.distance : rch.point;
            }
            // With no target on the ray, the tracer ends at the blocking surface or 25 m out,
            // whichever is nearer.
            if (target == null) hitPoint = origin + forward * Mathf.Min(camMax, 25f);
        }

        // 2) the projectile's own shooter.
        if (target == null && shooter != null && KatanaCombat.IsValidTarget(shooter))
        {
            // Aims at the shooter's health-bar position, falling back to its transform position.
            Vector3 hp = KatanaCombat.SafeHealthbarPosition(shooter, ((ISelectable)shooter).transform.position);
            Vector3 to = hp - from;
            float dist = to.magnitude;
            // The shooter is struck only when it is more than 0.01 m and at most 60 m from the
            // projectile.
            if (dist <= 60f && dist > 0.01f)
            {
                Vector3 dir = to / dist;
                // The line counts as clear when nothing is hit, the hit lies within 0.6 m of the
                // target, or the blocker is damageable or part of the host.
                if (!Physics.Raycast(from, dir, out RaycastHit blk, dist, surfaceMask)
                    || blk.distance >= dist - 0.6f
                    || IDamageSource.GetTarget(blk.collider) != null
                    || IsOwn(blk.collider, player))
                {
                    target = shooter; col = null; point = hp;
                }
            }
        }

        // 3) the host's aim cone.
        if (target == null && cam != null) target = NearestInFront(cam, player, surfaceMask, damageMask, out col, out point);

        if (target == null) return -1;
        hitPoint = point;

        DamageData dd = new DamageData(damage, EffectType.None, 0);
        bool withKnockback = knockback > 0f;
        Vector3 dirKb = Vector3.zero;
        if (withKnockback)
        {
            Vector3 flat = point - from; flat.y = 0f;
            // Horizontal push direction from the projectile to the hit point; when that is near
            // zero, the camera's flattened forward is used, or world forward without a camera.
            flat = flat.sqrMagnitude > 1e-4f ? flat.normalized : (cam != null ? Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized : Vector3.forward);
            // Adds a quarter of the strength upward; a knockback of 8 gives 8 horizontally and 2
            // up.
            dirKb = flat * knockback + Vector3.up * (knockback * 0.25f);
        }
        return KatanaCombat.SecondaryStrike(target, col, point, dd, withKnockback, dirKb);
    }

    /// <summary>The valid player target closest to the centre of the host's aim cone, skipping
    /// those behind a wall.</summary>
    private static ITarget NearestInFront(Transform cam, Player player, int surfaceMask, int damageMask, out Collider col, out Vector3 point)
    {
        col = null; point = Vector3.zero;
        ITarget best = null;
        try
        {
            Vector3 origin = cam.position;
            Vector3 forward = cam.forward;
            int found = Physics.OverlapSphereNonAlloc(origin, FrontRange, overlapBuffer, damageMask);
            // Each accepted target narrows bestAngle, so the one closest to the view centre wins.
            float bestAngle = FrontHalfAngle;
            for (int i = 0; i < found; i++)
            {
                Collider c = overlapBuffer[i];
                // Each slot is cleared after reading, so no stale collider stays in the shared
                // buffer.
                overlapBuffer[i] = null;
                if (c == null || IsOwn(c, player)) continue;
                ITarget target = IDamageSource.GetTarget(c);
                if (!KatanaCombat.IsValidTarget(target) || !target.SharesType(TargetType.Player)) continue;
                Vector3 center = c.bounds.center;
                Vector3 toward = center - origin;
                float dist = toward.magnitude;
                // Skips colliders whose centre is almost at the camera, where no angle can be
                // measured.
                if (dist < 0.05f) continue;
                float angle = Vector3.Angle(forward, toward);
                if (angle >= bestAngle) continue;
                // Skips the target when a plain surface, not part of the host, blocks the line
                // more than 0.4 m short of its centre.
                if (Physics.Raycast(origin, toward / dist, out RaycastHit blockHit, dist, surfaceMask)
                    && blockHit.distance < dist - 0.4f && IDamageSource.GetTarget(blockHit.collider) == null
                    && !IsOwn(blockHit.collider, player)) continue;
                bestAngle = angle;
                best = target; col = c; point = center;
            }
        }
        catch { }
        return best;
    }

    /// <summary>
    /// A collider belongs to the host when its transform lies under the player's transform.
    /// </summary>
    private static bool IsOwn(Collider c, Player player)
    {
        if (c == null || player == null) return false;
        Transform t = c.transform;
        Transform pt = player.transform;
        return t != null && pt != null && t.IsChildOf(pt);
    }

    // ---- Effects ----------------------------------------------------------------------------

    /// <summary>Reflect burst + a tracer from the projectile's position to the riposte's hit point.</summary>
    private static void PlayEffects(Vector3 at, Vector3 outDir, Vector3 hitPoint, bool struck, bool perfect)
    {
        // The burst faces along the outgoing direction that Sweep already guaranteed is non-zero.
        try { IBullet.PlayReflectEffects(at, Quaternion.LookRotation(outDir.normalized), true); }
        catch (Exception ex) { LogOnce(ref loggedFx, "reflect effects", ex); }
        Tracer(at, hitPoint, struck, perfect);
    }

    /// <summary>
    /// Created once on first use; tracerMatFailed turns tracers off for good after a failure.
    /// </summary>
    private static Material tracerMat;
    private static bool tracerMatFailed;
    private static TracerRunner runner;
    private static readonly List<LineRenderer> lines = new List<LineRenderer>(4);
    /// <summary>
    /// Kept parallel to lines, so index i in both lists describes the same beam.
    /// </summary>
    private static readonly List<TracerState> lineState = new List<TracerState>(4);

    /// <summary>
    /// Head speed in metres per second, used to derive each beam's travel time.
    /// </summary>
    private const float TracerSpeed = 120f;
    /// <summary>
    /// Length in metres of the visible streak behind the head.
    /// </summary>
    private const float TracerStreak = 3.5f;
    /// <summary>
    /// Fade-out time in seconds after the head arrives, also reused as the tail's alpha.
    /// </summary>
    private const float TracerFade = 0.1f;

    private struct TracerState { public Vector3 a, b; public float born, travel, width; }

    /// <summary>Up to 6 beams at once, the first free one is reused (else the first); the runner
    /// disables itself when all have faded.</summary>
    private static void Tracer(Vector3 a, Vector3 b, bool struck, bool perfect)
    {
        try
        {
            if (tracerMatFailed) return;
            if (tracerMat == null)
            {
                Shader shader = null;
                // Shader names are tried in order, and the first one found and supported is used.
                foreach (string name in new[] { "Sprites/Default", "Universal Render Pipeline/Particles/Unlit" })
                {
                    shader = Shader.Find(name);
                    if (shader != null && shader.isSupported) break;
                    shader = null;
                }
                // Without a usable shader, no tracer is drawn from then on.
                if (shader == null) { tracerMatFailed = true; return; }
                tracerMat = new Material(shader) { name = "[Katana] parry tracer", hideFlags = HideFlags.HideAndDontSave };
            }
            if (runner == null)
            {
                // Hidden and kept across scene loads, so the pooled lines and the runner survive
                // level changes.
                GameObject host = new GameObject("[Katana] parry fx") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(host);
                runner = host.AddComponent<TracerRunner>();
            }
            LineRenderer lr = null;
            int idx = -1;
            // Reuses the first beam that has finished fading.
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i] != null && !lines[i].enabled) { lr = lines[i]; idx = i; break; }
            }
            if (lr == null)
            {
                // With six beams busy, beam 0 is overwritten mid-flight.
                if (lines.Count >= 6) { idx = 0; lr = lines[0]; }
                else
                {
                    GameObject go = new GameObject("[Katana] parry tracer") { hideFlags = HideFlags.HideAndDontSave };
                    go.transform.SetParent(runner.transform, false);
                    lr = go.AddComponent<LineRenderer>();
                    lr.sharedMaterial = tracerMat;
                    lr.positionCount = 2;
                    lr.useWorldSpace = true;
                    lr.numCapVertices = 2;
                    lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    lr.receiveShadows = false;
                    lines.Add(lr);
                    lineState.Add(default(TracerState));
                    idx = lines.Count - 1;
                }
            }
            if (lr == null) return;
            // Both ends start at the projectile; the runner then moves them toward the hit point.
            lr.SetPosition(0, a);
            lr.SetPosition(1, a);
            // Gold for a perfect parry, warm white for a landed strike, translucent pale blue for
            // a miss.
            Color col = perfect ? new Color(1f, 0.78f, 0.25f, 1f) : struck ? new Color(1f, 0.93f, 0.7f, 1f) : new Color(0.8f, 0.9f, 1f, 0.8f);
            lr.endColor = col;
            lr.startColor = new Color(col.r, col.g, col.b, TracerFade);
            float width = perfect ? 0.11f : 0.07f;
            lr.widthMultiplier = 1f;
            lr.startWidth = width * 0.3f;
            lr.endWidth = width;
            lr.enabled = true;
            float dist = Vector3.Distance(a, b);
            // Travel time is distance over speed, clamped: 12 m gives 0.1 s, 1 m rises to 0.03 s
            // and 60 m is capped at 0.3 s.
            lineState[idx] = new TracerState { a = a, b = b, born = Time.time, width = width, travel = Mathf.Clamp(dist / TracerSpeed, 0.03f, 0.3f) };
            // Wakes the runner, which turns itself off again when no beam is active.
            runner.enabled = true;
        }
        catch (Exception ex) { LogOnce(ref loggedFx, "tracer", ex); tracerMatFailed = true; }
    }

    /// <summary>Moves the tracer tips (head sweeps, tail follows), fades them out, and disables
    /// itself once every beam has faded.</summary>
    private sealed class TracerRunner : MonoBehaviour
    {
        private void Update()
        {
            try
            {
                bool any = false;
                float now = Time.time;
                for (int i = 0; i < lines.Count; i++)
                {
                    LineRenderer lr = lines[i];
                    if (lr == null || !lr.enabled) continue;
                    TracerState s = lineState[i];
                    float t = now - s.born;
                    float dist = Vector3.Distance(s.a, s.b);
                    // The streak as a fraction of the beam; a 14 m beam gives 0.25, and a beam 3.5
                    // m long or shorter shows in full.
                    float streak = dist > 1e-3f ? Mathf.Clamp01(TracerStreak / dist) : 1f;
                    if (t < s.travel)
                    {
                        // With a streak of 0.25 at u = 0.5, the tail sits at 0.25 and the head at
                        // 0.5 of the way.
                        float u = t / s.travel;
                        lr.SetPosition(0, Vector3.Lerp(s.a, s.b, Mathf.Max(0f, u - streak)));
                        lr.SetPosition(1, Vector3.Lerp(s.a, s.b, u));
                        lr.widthMultiplier = 1f;
                    }
                    else
                    {
                        // After arrival the tail slides onto the hit point over TracerFade seconds
                        // while the width shrinks as 1 - f²; at f = 0.5 the width is 0.75.
                        float f = (t - s.travel) / TracerFade;
                        if (f >= 1f) { lr.enabled = false; continue; }
                        lr.SetPosition(0, Vector3.Lerp(Vector3.Lerp(s.a, s.b, Mathf.Max(0f, 1f - streak)), s.b, f));
                        lr.SetPosition(1, s.b);
                        lr.widthMultiplier = 1f - f * f;
                    }
                    any = true;
                }
                // Disables the runner once no beam is left enabled.
                if (!any) base.enabled = false;
            }
            catch { base.enabled = false; }
        }
    }

    // ---- Logging ---------------------------------------------------------------------------

    private static bool loggedError, loggedKill, loggedFx;

    /// <summary>
    /// Only the first error under each flag is logged; the flags are never reset.
    /// </summary>
    private static void LogOnce(ref bool flag, string where, Exception ex)
    {
        if (flag) return;
        flag = true;
        KatanaPlugin.Logger?.LogError($"[KatanaParry] {where} failed (further errors suppressed): {ex}");
    }

}
