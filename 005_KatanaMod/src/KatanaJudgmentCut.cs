/*
 * Runs a timed multi-strike attack for the gun's owner, plus the slash lines drawn for it. Begin
 * claims one of four reusable Cut slots per target key, and one hidden Runner component calls
 * TickCuts and then TickLines every frame. Each cut issues ordinary strikes as
 * KatanaThousandCutsLogic says they are due, then a dark flash, then a final strike that reports
 * its totals through KatanaBehaviour.OnSecondaryResult before the slot is freed. Each strike
 * gathers nearby targets into shared scratch lists and runs between BeginSecondary and
 * EndSecondary. Lines come from a fixed pool of 56 LineRenderer pairs, animated by age and
 * recycled oldest-first; the runner disables itself when idle and Begin or Spawn re-enables it.
 */
using System;
using System.Collections.Generic;
using Pigeon.Movement;
using UnityEngine;

namespace KatanaMod
{
    /// <summary>
    /// THOUSAND CUTS, owner only. Each strike is opened with BeginSecondary
    /// and always matched by EndSecondary.
    /// </summary>
    internal static class KatanaJudgmentCut
    {
        /// <summary>
        /// Number of cuts that can run at once; when all four slots are active, Begin drops the
        /// request without logging.
        /// </summary>
        private const int MaxCuts = 4;
        /// <summary>
        /// Caps the distinct targets gathered from colliders in one strike. The primary target can
        /// still be appended past the cap, so one strike can hit up to nine targets.
        /// </summary>
        private const int MaxTargets = 8;
        /// <summary>
        /// Size of the line pool; when every line is busy, TakeLine reuses the one spawned longest
        /// ago.
        /// </summary>
        private const int SlashPool = 56;
        /// <summary>
        /// Number of cosmetic lines spawned for each ordinary strike.
        /// </summary>
        private const int LinesPerTick = 2;

        /// <summary>
        /// State for one slot, reused across cuts. Begin overwrites every field, so nothing carries
        /// over from a slot's previous use.
        /// </summary>
        private sealed class Cut
        {
            public bool active;
            public Gun gun;
            public ITarget target;
            /// <summary>
            /// Identity from KatanaCombat.KeyOf. Begin compares it with == on object, which is
            /// reference equality, to refuse a second cut on the same target.
            /// </summary>
            public object key;
            public Vector3 center;
            /// <summary>
            /// Whole damage budget; KatanaThousandCutsLogic.StrikeDamage derives each strike's
            /// share from it.
            /// </summary>
            public float total;
            /// <summary>
            /// Time.time when the cut opened; every due check in TickCuts uses the time elapsed
            /// since this.
            /// </summary>
            public float start;
            /// <summary>
            /// Ordinary strikes issued so far. It also throttles impact effects in Strike, and
            /// Finish tops it up to ten.
            /// </summary>
            public int ticksDone;
            public bool flashDone;
            public bool finalDone;
            /// <summary>
            /// Passed by ref to BeginSecondary and EndSecondary for each strike; Begin resets it to
            /// New.
            /// </summary>
            public KatanaCombat.SecondaryState strike;
            public int kills;
            /// <summary>
            /// Sum of EndSecondary's results, taken from the final strike only.
            /// </summary>
            public int precision;
            /// <summary>
            /// Distinct target keys hit over the cut's whole life; its Count is reported as the
            /// number struck.
            /// </summary>
            public readonly HashSet<object> struck = new HashSet<object>();
            public Color ink;
            public Color core;
        }

        /// <summary>
        /// Slots are created lazily by Begin and never removed.
        /// </summary>
        private static readonly Cut[] cuts = new Cut[MaxCuts];
        /// <summary>
        /// Kept in step with the active flags; TickCuts skips work at zero, and the runner disables
        /// itself when this and activeLines are both zero.
        /// </summary>
        private static int activeCuts;
        // Identified by reference, never by cached callbacks.
        private static Runner runner;

        /// <summary>
        /// Shared buffer for OverlapSphereNonAlloc, which reports at most 128 colliders per query.
        /// </summary>
        private static readonly Collider[] colliderBuffer = new Collider[128];
        /// <summary>
        /// Four parallel scratch lists that share one index: target, key, chosen collider and
        /// squared distance. Strike clears them at its start and in its finally block.
        /// </summary>
        private static readonly List<ITarget> tTargets = new List<ITarget>(MaxTargets);
        private static readonly List<object> tKeys = new List<object>(MaxTargets);
        private static readonly List<Collider> tCols = new List<Collider>(MaxTargets);
        private static readonly List<float> tDist = new List<float>(MaxTargets);

        // Each block logs its first failure only.
        private static bool loggedBegin, loggedTick, loggedFx, loggedRunner;

        /// <summary>
        /// Each flag covers one area. After that area's first error, its later errors are silent
        /// for the rest of the process.
        /// </summary>
        private static void LogOnce(ref bool flag, string where, Exception ex)
        {
            if (flag) return;
            flag = true;
            KatanaPlugin.Logger?.LogError(
                $"[KatanaJudgmentCut] {where} failed (further errors suppressed): {ex}");
        }

        /// <summary>
        /// Replaces NaN or either infinity with the fallback; for example, Sane(float.NaN, 1f)
        /// returns 1.
        /// </summary>
        private static float Sane(float v, float fallback)
        {
            return float.IsNaN(v) || float.IsInfinity(v) ? fallback : v;
        }

        /// <summary>Open the cut. Budget is dealt as fixed strikes.</summary>
        public static void Begin(Gun gun, ITarget t, Vector3 point, float total)
        {
            try
            {
                // Only the owning client runs the move. Budgets of zero, below zero or infinite
                // are refused.
                if (gun == null || !gun.IsOwner || total <= 0f || float.IsInfinity(total)) return;
                object key = KatanaCombat.KeyOf(t);
                Cut cut = null;
                // Scans the whole array instead of stopping at the first free slot, so an active
                // cut on the same key later in the array still blocks the new one.
                for (int i = 0; i < cuts.Length; i++)
                {
                    Cut c = cuts[i];
                    if (c == null) { c = cuts[i] = new Cut(); }
                    if (c.active && c.key == key) return; // already running
                    if (!c.active && cut == null) cut = c;
                }
                // Every slot is busy, so the cut is not opened.
                if (cut == null) return;
                cut.active = true;
                activeCuts++;
                cut.gun = gun;
                cut.target = t;
                cut.key = key;
                // The supplied point goes in as the second argument; TickCuts later passes the
                // previous centre in that position.
                cut.center = KatanaCombat.SafeHealthbarPosition(t, point);
                cut.total = total;
                cut.start = Time.time;
                cut.ticksDone = 0;
                cut.flashDone = cut.finalDone = false;
                cut.strike = KatanaCombat.SecondaryState.New;
                cut.kills = cut.precision = 0;
                cut.struck.Clear();
                // Colours are fixed once per cut, so a theme change mid-cut does not alter its
                // lines.
                PickColours(gun, out cut.ink, out cut.core);
                // Called after the slot is marked active, so the runner's next Update already
                // finds it.
                EnsureRunner();
                KatanaPlugin.Verbose($"[Katana] Judgment Cut opened ({total:0.#} budget)");
            }
            catch (Exception ex) { LogOnce(ref loggedBegin, "Begin", ex); }
        }

        /// <summary>Drive every open cut. Called once per frame by the runner.</summary>
        private static void TickCuts()
        {
            if (activeCuts <= 0) return;
            float now = Time.time;
            for (int i = 0; i < cuts.Length; i++)
            {
                Cut c = cuts[i];
                if (c == null || !c.active) continue;
                // An exception inside one cut deactivates only that slot without reporting a
                // result; the other cuts keep running.
                try
                {
                    // Abandon the move with its gun.
                    if (c.gun == null || !c.gun.IsOwner) { Deactivate(c); continue; }
                    // Follow the live healthbar anchor while the target is valid.
                    if (KatanaCombat.IsValidTarget(c.target))
                        c.center = KatanaCombat.SafeHealthbarPosition(c.target, c.center);
                    float since = now - c.start;

                    // TicksDue gives a cumulative count, and the loop catches up to it. A long
                    // frame that moves due from 3 to 5 issues two strikes and four lines in that
                    // one frame.
                    int due = KatanaThousandCutsLogic.TicksDue(since);
                    while (c.ticksDone < due)
                    {
                        c.ticksDone++;
                        Strike(c, final: false);
                        for (int z = 0; z < LinesPerTick; z++) SpawnTickLine(c);
                    }

                    // The flash is spawned at most once per cut.
                    if (!c.flashDone && KatanaThousandCutsLogic.FlashDue(since))
                    {
                        c.flashDone = true;
                        SpawnDarkFlash(c);
                    }

                    // Finish frees the slot, so this branch runs once.
                    if (!c.finalDone && KatanaThousandCutsLogic.FinalDue(since))
                        Finish(c);
                }
                catch (Exception ex) { LogOnce(ref loggedTick, "cut tick", ex); Deactivate(c); }
            }
        }

        /// <summary>
        /// Completes a cut. It tops up to ten ordinary strikes (if FinalDue arrives with ticksDone
        /// at 7, three strikes run now), adds a missing flash, then makes the final strike, draws
        /// the final lines, gives feedback and reports the result.
        /// </summary>
        private static void Finish(Cut c)
        {
            if (c == null || !c.active) return;
            try
            {
                while (c.ticksDone < 10)
                {
                    c.ticksDone++;
                    Strike(c, final: false);
                }
                if (!c.flashDone) { c.flashDone = true; SpawnDarkFlash(c); }
                c.finalDone = true;
                Strike(c, final: true);
                SpawnFinalLine(c);
                Feedback(c);
                // LastSecondaryPrecisionHits holds this cut's precision only while
                // OnSecondaryResult runs; the finally block resets it to zero even if that call
                // throws.
                try
                {
                    KatanaCombat.LastSecondaryPrecisionHits = c.precision;
                    KatanaBehaviour.OnSecondaryResult(c.gun, 5, c.struck.Count, c.kills);
                }
                finally
                {
                    KatanaCombat.LastSecondaryPrecisionHits = 0;
                }
            }
            catch (Exception ex) { LogOnce(ref loggedTick, "final cut", ex); }
            // Sits outside the try, so the slot is freed even when finishing throws.
            Deactivate(c);
        }

        /// <summary>
        /// Safe to call twice: the counter drops only when the slot was active, and it is clamped
        /// at zero. It releases object references, but colours and counters stay until Begin
        /// overwrites them.
        /// </summary>
        private static void Deactivate(Cut c)
        {
            if (c.active) { c.active = false; activeCuts = Mathf.Max(0, activeCuts - 1); }
            c.gun = null;
            c.target = null;
            c.key = null;
            c.struck.Clear();
        }

        /// <summary>
        /// One damage pass at the cut's centre. It gathers targets, opens a secondary strike, hits
        /// each target with the full per-strike damage and closes the strike in finally.
        /// </summary>
        private static void Strike(Cut c, bool final)
        {
            Gun gun = c.gun;
            if (gun == null) return;

            // Up to MaxTargets closest valid Hostile targets in radius.
            tTargets.Clear();
            tKeys.Clear();
            tCols.Clear();
            tDist.Clear();
            // Lets the finally block call EndSecondary only when BeginSecondary actually ran,
            // keeping the two calls paired.
            bool begun = false;
            try
            {
                Vector3 center = c.center;
                // The same TargetType value drives both the layer mask and the SharesType check
                // below.
                int hostile = Global.GetDamageLayerMask((TargetType)5);
                // Sphere of radius 2.5 around the centre.
                int n = Physics.OverlapSphereNonAlloc(
                    center, 2.5f, colliderBuffer, hostile);
                for (int j = 0; j < n; j++)
                {
                    Collider col = colliderBuffer[j];
                    // Clears each slot as it is read, so the static buffer keeps no collider
                    // references after the loop.
                    colliderBuffer[j] = null;
                    if (col == null) continue;
                    try
                    {
                        ITarget ct = IDamageSource.GetTarget(col);
                        if (!KatanaCombat.IsValidTarget(ct) || !ct.SharesType((TargetType)5)) continue;
                        object key = KatanaCombat.KeyOf(ct);
                        // Squared distance from the centre to the collider's bounds; it is zero
                        // when the centre lies inside the bounds. The values are only compared
                        // with each other.
                        float d2 = (col.bounds.ClosestPoint(center) - center).sqrMagnitude;
                        int existing = tKeys.IndexOf(key);
                        if (existing >= 0)
                        {
                            // Two colliders of one aggregate: keep the closer,
                            // register the aggregate once.
                            if (d2 < tDist[existing])
                            {
                                tTargets[existing] = ct;
                                tCols[existing] = col;
                                tDist[existing] = d2;
                            }
                            continue;
                        }
                        // The cap keeps the first eight distinct targets in the order the overlap
                        // query returns them.
                        if (tTargets.Count >= MaxTargets) continue;
                        tTargets.Add(ct);
                        tKeys.Add(key);
                        tCols.Add(col);
                        tDist.Add(d2);
                    }
                    catch (Exception ex) { LogOnce(ref loggedTick, "cut candidate", ex); }
                }
                // The chosen primary is always struck even with no collider
                // inside radius, so the budget is always exhausted.
                if (KatanaCombat.IsValidTarget(c.target) && tKeys.IndexOf(c.key) < 0)
                {
                    tTargets.Add(c.target);
                    tKeys.Add(c.key);
                    tCols.Add(null);
                    tDist.Add(0f);
                }
                // Returns before BeginSecondary, so begun stays false and EndSecondary is skipped
                // for this strike.
                if (tTargets.Count == 0) return; // budget abandoned, never dumped

                KatanaCombat.SecondaryFx fx =
                    KatanaCombat.SecondaryFx.Edge | KatanaCombat.SecondaryFx.Chaos |
                    KatanaCombat.SecondaryFx.Resonance | KatanaCombat.SecondaryFx.Arcs |
                    KatanaCombat.SecondaryFx.Execute;
                // The element share depends only on whether this is the final strike.
                float elementShare = KatanaThousandCutsLogic.StrikeElementShare(final);
                KatanaCombat.BeginSecondary(gun, fx, elementShare, -1, ref c.strike);
                begun = true;

                // Each target takes the whole per-strike amount; it is not split among the
                // targets.
                float perStrike = KatanaThousandCutsLogic.StrikeDamage(c.total, final);
                // Only the final strike adds the Wound flag.
                DamageFlags flags = DamageFlags.Energy | (final ? DamageFlags.Wound : DamageFlags.None);
                Player owner = gun.Player;
                // Null when the player or its look is missing; impact effects then point straight
                // up instead.
                Transform source = owner != null && owner.PlayerLook != null ? owner.PlayerLook.transform : null;

                for (int i = 0; i < tTargets.Count; i++)
                {
                    ITarget t = tTargets[i];
                    try
                    {
                        // Validity is checked again right before each hit.
                        if (!KatanaCombat.IsValidTarget(t)) continue;
                        Collider col = tCols[i];
                        // Per-strike hit point: closest surface point of that
                        // target's collider, so each hit stays on its own geometry.
                        Vector3 point = col != null
                            ? col.bounds.ClosestPoint(center)
                            : KatanaCombat.SafeHealthbarPosition(t, center);
                        Vector3 toHit = point - center;
                        // Push strength is 3 on the final strike and 0.4 otherwise. When the hit
                        // point lies within 1 cm of the centre (squared length 0.0001), the
                        // direction falls back to straight up.
                        Vector3 dir = toHit.sqrMagnitude > 0.0001f ? toHit.normalized * (final ? 3f : 0.4f) : Vector3.up;
                        var data = new DamageData(perStrike, 0, 0f, flags);
                        // A negative result skips the target, 1 counts a kill, and any other
                        // result still counts the target as struck.
                        int hit = KatanaCombat.SecondaryStrike(t, col, point, data, final, dir);
                        if (hit < 0) continue;
                        // A HashSet, so a target hit on every tick counts once.
                        c.struck.Add(tKeys[i]);
                        if (hit == 1) c.kills++;
                        // Impact effect on every struck target with a collider,
                        // throttled to every other tick plus the final strike.
                        if (col != null && (final || (c.ticksDone & 1) == 0))
                        {
                            // Points from the hit toward the player's view.
                            Vector3 awayFx = source != null ? source.position - point : Vector3.up;
                            KatanaCombat.PlayImpact(col, point, awayFx, -awayFx,
                                final ? 1f : 0.5f, null);
                        }
                    }
                    catch (Exception ex) { LogOnce(ref loggedTick, "cut hit", ex); }
                }
            }
            catch (Exception ex) { LogOnce(ref loggedTick, "cut strike", ex); }
            finally
            {
                if (begun)
                {
                    // Runs even after an exception; the precision it returns is kept only for the
                    // final strike.
                    int p = KatanaCombat.EndSecondary(ref c.strike);
                    if (final) c.precision += p;
                }
                tTargets.Clear();
                tKeys.Clear();
                tCols.Clear();
                tDist.Clear();
            }
        }

        /// <summary>
        /// Final-strike feedback: camera shake, a controller rumble of 0.14 s, and a hit flash at
        /// the cut's centre facing the camera. The blade root is looked up as a named child of the
        /// gun model and may be null.
        /// </summary>
        private static void Feedback(Cut c)
        {
            try
            {
                Player player = c.gun != null ? c.gun.Player : null;
                PlayerLook look = player != null ? player.PlayerLook : null;
                if (look != null)
                {
                    look.ShakeTranslateMin(1.4f);
                    look.ShakeRotationMin(1.4f);
                }
                Rumble.TimedPulse(low: 6f, high: 6f, 0.14f);
                Transform source = look != null ? look.transform : null;
                Transform model = c.gun != null ? c.gun.GunModel : null;
                Transform bladeRoot = model != null ? model.Find("[Katana] model") : null;
                if (source != null)
                    KatanaSlashFX.HitFlash(source, bladeRoot, c.center, source.position - c.center, true);
            }
            catch (Exception ex) { LogOnce(ref loggedFx, "final feedback", ex); }
        }

        // ---------------------------------------------------------------
        // Cosmetics
        // ---------------------------------------------------------------

        private static void PickColours(Gun gun, out Color ink, out Color core)
        {
            // Defaults are a near-black ink and a core from the TrailColor setting, or white; a
            // theme replaces both.
            ink = new Color(0.030f, 0.020f, 0.060f, 1f);
            core = KatanaPlugin.TrailColor != null ? KatanaPlugin.TrailColor.Value : Color.white;
            core.a = 1f;
            // A failed theme lookup is ignored, and the defaults stay.
            try
            {
                KatanaSlashTheme theme = KatanaSlashThemes.Get(gun);
                if (theme != null)
                {
                    ink = theme.ink;
                    ink.a = 1f;
                    core = theme.waveCore;
                }
            }
            catch { /* theme optional */ }
            // Scales HDR colours down while keeping their hue; for example, (2, 1, 0.5) has a
            // maximum of 2 and becomes (1, 0.5, 0.25).
            float m = Mathf.Max(core.r, Mathf.Max(core.g, core.b));
            if (m > 1f) { core.r /= m; core.g /= m; core.b /= m; } // normalise HDR colours
            core.a = 1f;
        }

        /// <summary>
        /// Prefers the player's look transform and falls back to the main camera. It returns null
        /// when neither exists or the lookup throws, and the spawners then draw nothing.
        /// </summary>
        private static Transform ViewCamera(Gun gun)
        {
            try
            {
                Player p = gun != null ? gun.Player : null;
                if (p != null && p.PlayerLook != null) return p.PlayerLook.transform;
                Camera cam = Camera.main;
                return cam != null ? cam.transform : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// One random slash near the centre, lying in the camera's view plane.
        /// </summary>
        private static void SpawnTickLine(Cut c)
        {
            try
            {
                Transform view = ViewCamera(c.gun);
                if (view == null) return;
                Vector3 toView = view.position - c.center;
                float dist = toView.magnitude;
                // Pulled towards the camera, bounded to 30% of the distance.
                Vector3 pull = dist > 0.05f ? toView / dist * Mathf.Min(0.6f, dist * 0.3f) : Vector3.zero;
                // Half a turn covers every orientation, since a line and its reverse look the
                // same.
                float theta = UnityEngine.Random.Range(0f, Mathf.PI);
                Vector3 axis = view.right * Mathf.Cos(theta) + view.up * Mathf.Sin(theta);
                // The midpoint is scattered within a 0.9 m sphere.
                Vector3 mid = c.center + pull + UnityEngine.Random.insideUnitSphere * 0.9f;
                // Endpoints sit half * 0.5 on each side of mid, so the line's full length is the
                // drawn value, 1.6 to 3.0 m.
                float half = UnityEngine.Random.Range(1.6f, 3.0f);
                Spawn(mid - axis * half * 0.5f, mid + axis * half * 0.5f,
                    draw: 0.035f, hold: 0.08f, fade: 0.22f, inkW: 0.075f, coreW: 0.022f,
                    c.ink, c.core, disc: false);
            }
            catch (Exception ex) { LogOnce(ref loggedFx, "tick line", ex); }
        }

        private static void SpawnFinalLine(Cut c)
        {
            try
            {
                Transform view = ViewCamera(c.gun);
                if (view == null) return;
                Vector3 toView = view.position - c.center;
                float dist = toView.magnitude;
                // Pulled closer than the tick lines: min(0.8, 0.35 × distance).
                Vector3 pull = dist > 0.05f ? toView / dist * Mathf.Min(0.8f, dist * 0.35f) : Vector3.zero;
                // Kept within about ±0.45 rad of the view's horizontal.
                float theta = UnityEngine.Random.Range(-0.45f, 0.45f);
                Vector3 axis = view.right * Mathf.Cos(theta) + view.up * Mathf.Sin(theta);
                Vector3 mid = c.center + pull;
                // The longest line in the move, role-coloured.
                Spawn(mid - axis * 2.8f, mid + axis * 2.8f,
                    draw: 0.06f, hold: 0.16f, fade: 0.35f, inkW: 0.20f, coreW: 0.07f,
                    c.ink, c.core, disc: false);
                // A second, shorter crossing line.
                Vector3 axis2 = view.right * Mathf.Cos(theta + 1.9f) + view.up * Mathf.Sin(theta + 1.9f);
                Spawn(mid - axis2 * 1.6f, mid + axis2 * 1.6f,
                    draw: 0.05f, hold: 0.12f, fade: 0.30f, inkW: 0.11f, coreW: 0.035f,
                    c.ink, c.core, disc: false);
            }
            catch (Exception ex) { LogOnce(ref loggedFx, "final line", ex); }
        }

        private static void SpawnDarkFlash(Cut c)
        {
            try
            {
                Transform view = ViewCamera(c.gun);
                if (view == null) return;
                Vector3 toView = view.position - c.center;
                float dist = toView.magnitude;
                // Pulled toward the camera by min(0.5, 0.25 × distance).
                Vector3 pull = dist > 0.05f ? toView / dist * Mathf.Min(0.5f, dist * 0.25f) : Vector3.zero;
                Vector3 mid = c.center + pull;
                Color ink = c.ink;
                // UpdateLine multiplies this 0.7 by the fade alpha.
                ink.a = 0.7f;
                // A very short, very wide line with round caps: a dark disc
                // of the role ink on the same pool as the slashes.
                Spawn(mid - view.right * 0.005f, mid + view.right * 0.005f,
                    draw: 0.02f, hold: 0.03f, fade: 0.14f, inkW: 3.2f, coreW: 0f, ink, ink,
                    disc: true);
            }
            catch (Exception ex) { LogOnce(ref loggedFx, "dark flash", ex); }
        }

        /// <summary>One themed cosmetic line on the shared pool (no strike).</summary>
        internal static void CosmeticLine(Vector3 a, Vector3 b, float draw, float hold,
            float fade, float inkW, float coreW, Color ink, Color core, bool disc = false)
        {
            try { Spawn(a, b, draw, hold, fade, inkW, coreW, ink, core, disc); }
            catch (Exception ex) { LogOnce(ref loggedFx, "cosmetic line", ex); }
        }

        /// <summary>Shared pool's current theme, for cosmetic callers.</summary>
        internal static void ThemeColours(Gun gun, out Color ink, out Color core)
        {
            PickColours(gun, out ink, out core);
        }

        // A fixed pool of lines, created on demand; reused so a long
        // chain can never grow the scene.
        private sealed class Line
        {
            /// <summary>
            /// Parent of the two renderers; it is null when CreateLine failed.
            /// </summary>
            public GameObject go;
            public LineRenderer ink;    // darkness, wide, broad in the middle
            public LineRenderer core;   // role colour, thin
            public bool active;
            public bool disc;
            /// <summary>
            /// Time.time at spawn. The line lives for draw + hold + fade seconds from this moment.
            /// </summary>
            public float born;
            public float draw, hold, fade;
            public float inkW, coreW;
            public Vector3 a, b;
            public Color inkC, coreC;
        }

        /// <summary>
        /// Entries are created lazily by TakeLine.
        /// </summary>
        private static readonly Line[] lines = new Line[SlashPool];
        private static int activeLines;
        /// <summary>
        /// Shared point buffer, overwritten for each line before SetPositions; its length matches
        /// positionCount set in MakeRenderer.
        /// </summary>
        private static readonly Vector3[] pts = new Vector3[5];
        private static Material lineMat;
        /// <summary>
        /// Makes the shader search run once; after a failure, EnsureMaterial keeps returning false.
        /// </summary>
        private static bool matTried;
        /// <summary>
        /// One shared property block, rewritten before each renderer receives it.
        /// </summary>
        private static MaterialPropertyBlock mpb;
        private static int colorId, baseColorId, rendererColorId;
        private static AnimationCurve taper, flat;

        /// <summary>
        /// Needs the material first. It clamps draw to at least 0.005 and fade to at least 0.01, so
        /// the divisions in UpdateLine never divide by zero.
        /// </summary>
        private static void Spawn(Vector3 a, Vector3 b, float draw, float hold, float fade,
            float inkW, float coreW, Color inkC, Color coreC, bool disc)
        {
            if (!EnsureMaterial()) return;
            Line l = TakeLine();
            if (l == null || l.go == null) return;
            l.a = a; l.b = b;
            l.draw = Mathf.Max(0.005f, draw); l.hold = hold; l.fade = Mathf.Max(0.01f, fade);
            l.inkW = inkW; l.coreW = coreW;
            l.inkC = inkC; l.coreC = coreC;
            l.disc = disc;
            l.born = Time.time;
            // Set on every spawn because a pooled line can switch between disc and slash use.
            l.ink.numCapVertices = disc ? 12 : 0;
            l.ink.widthCurve = disc ? flat : taper;
            // The core is hidden for discs and for zero core width.
            l.core.enabled = !disc && coreW > 0f;
            // A recycled line that is still active keeps its place in the count instead of adding
            // to it.
            if (!l.active) { l.active = true; activeLines++; }
            l.go.SetActive(true);
            // Places and colours the line at age zero before it is first rendered.
            UpdateLine(l, 0f);
            EnsureRunner(); // spawn-driven: a fresh runner's first Update covers frame one
        }

        /// <summary>
        /// Returns the first empty slot (creating its line) or the first inactive line in index
        /// order. The oldest active line is returned only when all 56 exist and are active.
        /// </summary>
        private static Line TakeLine()
        {
            Line oldest = null;
            for (int i = 0; i < lines.Length; i++)
            {
                Line l = lines[i];
                if (l == null) { l = lines[i] = CreateLine(i); return l; }
                if (!l.active) return l;
                if (oldest == null || l.born < oldest.born) oldest = l;
            }
            return oldest; // pool full: recycle the oldest line
        }

        /// <summary>
        /// Parents the line under the runner so it is destroyed with it; without a runner it is
        /// kept across scene loads on its own.
        /// </summary>
        private static Line CreateLine(int index)
        {
            var l = new Line();
            try
            {
                EnsureRunner();
                var go = new GameObject($"[Katana] judgment cut {index}");
                go.hideFlags = HideFlags.HideAndDontSave;
                go.layer = 0; // world effect, never a weapon/viewmodel layer
                if (runner != null) go.transform.SetParent(runner.transform, false);
                else UnityEngine.Object.DontDestroyOnLoad(go);
                l.go = go;
                // Ink below (sorting order 0), role colour above (order 1).
                l.ink = MakeRenderer(go.transform, "ink", 0);
                l.core = MakeRenderer(go.transform, "core", 1);
                // Starts hidden until Spawn activates it.
                go.SetActive(false);
            }
            catch (Exception ex) { LogOnce(ref loggedFx, "line object", ex); l.go = null; }
            return l;
        }

        /// <summary>
        /// Builds a world-space, view-aligned line of five points with no shadows, probes or motion
        /// vectors; the sorting order places the core over the ink.
        /// </summary>
        private static LineRenderer MakeRenderer(Transform parent, string name, int order)
        {
            var go = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave, layer = 0 };
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<LineRenderer>();
            // Every renderer shares one material; each line's colour comes from the property
            // block.
            r.sharedMaterial = lineMat;
            r.useWorldSpace = true;
            r.positionCount = pts.Length;
            r.alignment = LineAlignment.View;   // always facing, never edge-on
            r.textureMode = LineTextureMode.Stretch;
            r.widthCurve = taper;
            // No rounded corners or endpoint caps by default.
            r.numCornerVertices = 0;
            r.numCapVertices = 0;
            // White vertex colours, so the property block colour alone sets the tint.
            r.startColor = r.endColor = Color.white;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            r.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            r.allowOcclusionWhenDynamic = false;
            r.renderingLayerMask = 1;
            r.sortingOrder = order;
            return r;
        }

        /// <summary>
        /// Transparent, unlit, no depth write, render queue 3045. Tried once;
        /// without a usable shader the cut draws no lines.
        /// </summary>
        private static bool EnsureMaterial()
        {
            // Besides the material, this first call sets up the property IDs, the property block
            // and the width curves; SetColor does nothing while the block is null.
            if (lineMat != null) return true;
            if (matTried) return false;
            matTried = true;
            try
            {
                colorId = Shader.PropertyToID("_Color");
                baseColorId = Shader.PropertyToID("_BaseColor");
                rendererColorId = Shader.PropertyToID("_RendererColor");
                mpb = new MaterialPropertyBlock();
                // Width is 4% at both ends and full at the middle.
                taper = new AnimationCurve(
                    new Keyframe(0f, 0.040f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0.040f));
                flat = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
                // A missing or unsupported shader is skipped, never assigned.
                foreach (var name in new[] { "Sprites/Default", "Universal Render Pipeline/Particles/Unlit" })
                {
                    Shader sh = Shader.Find(name);
                    if (sh == null || !sh.isSupported) continue;
                    var m = new Material(sh) { name = "[Katana] judgment cut", hideFlags = HideFlags.HideAndDontSave };
                    // For the URP shader: transparent surface, alpha blending, no culling so both
                    // faces draw, and white base colour.
                    if (name.StartsWith("Universal"))
                    {
                        m.SetFloat("_Surface", 1f);
                        if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 0f);
                        m.SetOverrideTag("RenderType", "Transparent");
                        m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                        m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                        if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);
                        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
                    }
                    if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
                    if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
                    m.renderQueue = 3045;
                    lineMat = m;
                    break;
                }
                if (lineMat == null)
                    KatanaPlugin.Logger?.LogWarning("[KatanaJudgmentCut] no usable shader; the cut has no slash lines.");
            }
            catch (Exception ex) { LogOnce(ref loggedFx, "material", ex); lineMat = null; }
            return lineMat != null;
        }

        /// <summary>Advance every live line one frame (runner-driven).</summary>
        private static void TickLines()
        {
            if (activeLines <= 0) return;
            float now = Time.time;
            for (int i = 0; i < lines.Length; i++)
            {
                Line l = lines[i];
                if (l == null || !l.active) continue;
                // A line's age is measured from its own spawn time.
                try { UpdateLine(l, now - l.born); }
                catch (Exception ex) { LogOnce(ref loggedFx, "line tick", ex); Hide(l); }
            }
        }

        /// <summary>
        /// A line extends during draw, holds, then fades. For a tick line (0.035, 0.08, 0.22), life
        /// is 0.335 s; at t = 0.0175 s the raw extend 0.5 eases to 0.75, and at t = 0.225 s fade is
        /// 0.5 and alpha 0.75.
        /// </summary>
        private static void UpdateLine(Line l, float t)
        {
            if (l.go == null || l.ink == null) { Hide(l); return; }
            float life = l.draw + l.hold + l.fade;
            // Expired lines are hidden, which lowers activeLines.
            if (t >= life) { Hide(l); return; }

            float extend = Mathf.Clamp01(t / l.draw);
            extend = 1f - (1f - extend) * (1f - extend); // ease-out: the cut decelerates outward
            float fade = Mathf.Clamp01((t - l.draw - l.hold) / l.fade);
            float alpha = 1f - fade * fade;

            if (l.disc)
            {
                // Instant dark flash: a short card that widens as it fades.
                float life2 = l.draw + l.hold + l.fade;
                // Eases from 0.35 to full width over the whole life, not just the draw phase.
                float open = Mathf.Lerp(0.35f, 1f, 1f - (1f - Mathf.Clamp01(t / life2)) * (1f - Mathf.Clamp01(t / life2)));
                l.ink.widthMultiplier = l.inkW * open;
                for (int i = 0; i < pts.Length; i++)
                    pts[i] = Vector3.Lerp(l.a, l.b, (float)i / (pts.Length - 1));
                l.ink.SetPositions(pts);
                SetColor(l.ink, l.inkC, l.inkC.a * alpha);
                return;
            }

            // As the line fades, its start slides from a toward b. Taking the max with extend
            // keeps the start from passing the tip.
            float tail = fade * fade; // the tail holds, then collapses
            Vector3 head = Vector3.LerpUnclamped(l.a, l.b, tail);
            Vector3 grew = Vector3.LerpUnclamped(l.a, l.b, Mathf.Max(extend, tail));
            for (int i = 0; i < pts.Length; i++)
                pts[i] = Vector3.Lerp(head, grew, (float)i / (pts.Length - 1));

            // Width shrinks from 1 to 0.55 times the base as alpha falls to zero.
            float width = 0.55f + 0.45f * alpha; // slight taper as it collapses
            l.ink.widthMultiplier = l.inkW * width;
            l.ink.SetPositions(pts);
            SetColor(l.ink, l.inkC, alpha);
            if (l.core != null && l.core.enabled)
            {
                l.core.widthMultiplier = l.coreW * width;
                l.core.SetPositions(pts);
                SetColor(l.core, l.coreC, alpha);
            }
        }

        /// <summary>
        /// Writes the colour to both _Color and _BaseColor so either shader reads it, keeps
        /// _RendererColor white and clamps alpha to 0–1.
        /// </summary>
        private static void SetColor(LineRenderer r, Color c, float a)
        {
            if (r == null || mpb == null) return;
            c.a = Mathf.Clamp01(a);
            mpb.SetColor(colorId, c);
            mpb.SetColor(baseColorId, c);
            mpb.SetColor(rendererColorId, Color.white);
            r.SetPropertyBlock(mpb);
        }

        /// <summary>
        /// Clears the active flag once, keeping activeLines at or above zero, and hides the object,
        /// ignoring errors.
        /// </summary>
        private static void Hide(Line l)
        {
            if (l.active) { l.active = false; activeLines = Mathf.Max(0, activeLines - 1); }
            try { if (l.go != null) l.go.SetActive(false); } catch { }
        }

        // ---------------------------------------------------------------
        // Runner
        // ---------------------------------------------------------------

        /// <summary>Idempotent runner creation by reference.</summary>
        private static void EnsureRunner()
        {
            if (runner != null)
            {
                if (!runner.enabled) runner.enabled = true;
                return;
            }
            try
            {
                var go = new GameObject("[Katana] judgment cut") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(go);
                runner = go.AddComponent<Runner>();
            }
            catch (Exception ex) { LogOnce(ref loggedRunner, "runner creation", ex); }
        }

        private sealed class Runner : MonoBehaviour
        {
            private void Update()
            {
                try
                {
                    // Cuts tick first, so lines spawned by this frame's strikes are updated in the
                    // same pass at age zero.
                    TickCuts();
                    TickLines();
                    // The runner sleeps when idle; Begin and Spawn wake it through EnsureRunner.
                    if (activeCuts <= 0 && activeLines <= 0) enabled = false;
                }
                catch (Exception ex)
                {
                    // On a runner error, every cut is dropped without reporting a result and every
                    // line is hidden.
                    LogOnce(ref loggedRunner, "runner tick", ex);
                    for (int i = 0; i < cuts.Length; i++)
                        if (cuts[i] != null) Deactivate(cuts[i]);
                    for (int i = 0; i < lines.Length; i++)
                        if (lines[i] != null) Hide(lines[i]);
                    enabled = false; // stop NOW
                }
            }

            private void OnDestroy()
            {
                // Only the current runner clears the shared state.
                if (runner != this) return;
                runner = null;
                // Pool lines parented to the runner are destroyed with it, so the slots are
                // emptied and TakeLine recreates them.
                for (int i = 0; i < lines.Length; i++) lines[i] = null; // line objects go with the parent
                activeLines = 0;
            }
        }
    }
}
