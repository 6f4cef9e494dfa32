/*
 * Resolves katana strikes against game targets. Slash gathers enemy candidates inside a view cone,
 * and DashCut gathers them along a capsule. Both keep one nearest collider per target and deal no
 * damage until gathering is done. Every strike then passes through StrikeTarget, which applies the
 * per-call modifiers that GetMods builds once: damage scaling, element riders, execute, resonance
 * and the shatter bonus. StrikeTarget also starts the follow-ups: resonance spread,
 * chain-lightning arcs, and cut marks that burst at a threshold. All working state is static and
 * shared between entry points, including the collider buffer, candidate and nearby lists, and the
 * mark and shatter-guard dictionaries; secondary sessions reuse the same strike path with chosen
 * effects masked off.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Pigeon.Movement;
using UnityEngine;

namespace KatanaMod
{
    internal static class KatanaCombat
    {
        /// <summary>
        /// Overlap buffer shared by Slash, DashCut and CollectNearby. Each reader sets every slot
        /// it reads back to null, so no collider reference outlives the loop. The physics non-alloc
        /// queries fill at most the buffer's 256 slots, and further overlaps are not returned.
        /// </summary>
        private static readonly Collider[] colliderBuffer = new Collider[BufferSize];
        private const int BufferSize = 256;
        /// <summary>
        /// Within this distance a collider counts as struck at any angle to the view; beyond it,
        /// the slash arc test applies.
        /// </summary>
        private const float CloseRange = 0.9f;
        /// <summary>
        /// A wall that the line-of-sight ray meets within this many metres of the target's nearest
        /// point does not hide the target, so an enemy standing flush against a wall can still be
        /// cut.
        /// </summary>
        private const float LosTolerance = 0.25f;
        /// <summary>
        /// Impulse along the view applied to a wall's rigidbody or IPunchable when a swing meets a
        /// surface instead of a target.
        /// </summary>
        private const float SurfaceForce = 26f;
        /// <summary>
        /// Impulse given to non-target IPunchable objects caught in the slash sphere, directed away
        /// from the camera.
        /// </summary>
        private const float PunchableNudge = 6f;
        /// <summary>
        /// Index into player.Gear from which GetPunch reads the punch MeleeGear; arrays shorter
        /// than this give no punch.
        /// </summary>
        private const int PunchSlot = 4;
        /// <summary>
        /// Layer bitmask tested in PlayImpact to choose the target or surface impact sound and the
        /// lethal particle flag.
        /// </summary>
        private const int HarmfulLayers = 344192;

        /// <summary>
        /// Move ids compared against SlashParams.move and StrikeMods.move. Judgment, Dash and Lunge
        /// are the moves that allow harvest chunks, and Judgment also selects heavy flashes and the
        /// finisher flat scale.
        /// </summary>
        private const int MoveSlash = 0;
        private const int MoveJudgment = 2;
        private const int MoveDash = 3;
        private const int MoveLunge = 4;

        /// <summary>
        /// Parallel candidate lists that share one index per target; Offer keeps them aligned and
        /// ClearCandidates empties all five together.
        /// </summary>
        private static readonly List<ITarget> candTargets = new List<ITarget>(32);
        private static readonly List<Collider> candColliders = new List<Collider>(32);
        private static readonly List<Vector3> candPoints = new List<Vector3>(32);
        private static readonly List<Vector3> candNormals = new List<Vector3>(32);
        private static readonly List<float> candScores = new List<float>(32);
        /// <summary>
        /// Non-target IPunchable components found by Slash, kept without duplicates and nudged only
        /// after all damage is dealt.
        /// </summary>
        private static readonly List<IPunchable> punchables = new List<IPunchable>(8);
        private static readonly HashSet<ITarget> scratchHitSet = new HashSet<ITarget>();
        /// <summary>
        /// Pool for the chaos element, indexed by chaosIndex; GetMods gives the Shatter entry a
        /// third of the usual amount.
        /// </summary>
        private static readonly EffectType[] ChaosElements = new[] { EffectType.Fire, EffectType.Electric, EffectType.Gas, EffectType.Decay, EffectType.Shatter };

        /// <summary>
        /// Field accessors built lazily on first use; the matching failed flag stops the build from
        /// being retried on every swing after one failure.
        /// </summary>
        private static AccessTools.FieldRef<MeleeGear, AK.Wwise.Event> impactSoundRef;
        private static AccessTools.FieldRef<Throwable, AK.Wwise.Event> fireSoundRef;
        private static bool impactRefFailed;
        private static bool fireRefFailed;
        /// <summary>
        /// One-shot error flags, each passed by ref to LogOnce so a call site logs only its first
        /// exception. Several sites share a flag.
        /// </summary>
        private static bool loggedSlash, loggedSlashTarget, loggedDash, loggedDashTarget,
            loggedSwing, loggedFx, loggedSurface, loggedFlash, loggedStats, loggedHeal, loggedArc,
            loggedCuts, loggedHarvest, loggedDecay, loggedResonance, loggedChaos, loggedPrecision, loggedSecondary;

        /// <summary>
        /// Results of the latest primary call. BeginCall resets them, and StrikeTarget counts into
        /// them only for non-secondary strikes, so callers read them right after Slash or DashCut
        /// returns.
        /// </summary>
        public static int LastKills;
        public static int LastPartBreaks;
        public static int LastPrecisionHits;
        public static int LastCoreKills;
        public static bool LastHitSurface;
        /// <summary>
        /// BeginCall does not reset this, so after a call that hits neither a target nor a surface
        /// it still holds an earlier point.
        /// </summary>
        public static Vector3 LastHitPoint;

        // Cap per call so a frenzy of hits can't turn into an arc storm.
        private const int MaxArcSourcesPerCall = 4;
        /// <summary>
        /// Electric status amount each arc hit applies before it is scaled by elementMult.
        /// </summary>
        private const float ArcShockAmount = 3f;

        /// <summary>
        /// Parallel nearby lists filled by CollectNearby and keyed by KeyOf. PopNearest marks
        /// consumed entries by setting nearDist to float.MaxValue instead of removing them, so
        /// indices stay valid while a caller walks them.
        /// </summary>
        private static readonly List<ITarget> nearTargets = new List<ITarget>(32);
        private static readonly List<object> nearKeys = new List<object>(32);
        private static readonly List<Vector3> nearPoints = new List<Vector3>(32);
        private static readonly List<float> nearDist = new List<float>(32);

        /// <summary>
        /// Number of cut marks on one key and the Time.time of its last mark.
        /// </summary>
        private struct CutMarks { public int count; public float last; }
        /// <summary>
        /// Cut-mark state keyed by KeyOf, so every part of one enemy shares a bucket; SweepMarks
        /// removes stale and dead entries.
        /// </summary>
        private static readonly Dictionary<object, CutMarks> marks = new Dictionary<object, CutMarks>(32);
        private static readonly List<object> markScratch = new List<object>(16);
        /// <summary>
        /// Time.time before which SweepMarks returns without scanning.
        /// </summary>
        private static float nextMarkSweep;
        /// <summary>
        /// Burst marks up to this many nearby enemies per thousandCutsChain stack, and passes
        /// ChainMarks to ChainedMarkCount for each one.
        /// </summary>
        private const int ChainEnemiesPerStack = 4;
        private const int ChainMarks = 3;
        private const float MarkSweepInterval = 2f;

        // One mark per target per call.
        private static readonly List<object> markedThisCall = new List<object>(8);

        /// <summary>
        /// The first wave of resonance spread hits at most this many nearest enemies. resonanceHop
        /// records their keys so the second hop skips them.
        /// </summary>
        private const int ResonanceSpreadMax = 4;
        private static readonly List<object> resonanceHop = new List<object>(4);

        // One target's Frost Edge bonus may apply at most once per second.
        private static readonly Dictionary<ITarget, float> shatterGuard =
            new Dictionary<ITarget, float>(16);

        /// <summary>
        /// Holds guard keys during pruning, because a dictionary cannot be changed while it is
        /// being enumerated.
        /// </summary>
        private static readonly List<ITarget> shatterScratch = new List<ITarget>(16);
        private const float ShatterGuardSeconds = 1f;

        // Harvest core count carried across the passes of one dash.
        private static HashSet<ITarget> harvestDashSet;
        /// <summary>
        /// Core kills counted for the dash whose pass set is harvestDashSet. RegisterKill spawns
        /// chunks when this count reaches 1 or 3.
        /// </summary>
        private static int harvestDashCoreKills;

        // -------------------- call-level reporting --------------------

        private static int callArcHits, callArcKills, callArcBatches;
        /// <summary>
        /// Arc and burst tallies gathered during one call or session. BeginCall and BeginSecondary
        /// zero them, and FlushSecondary reports them and zeroes them again.
        /// </summary>
        private static int callBurstHits, callBurstKills, callBurstPrecision;

        // "Run starts fresh" - called at the top of every hit entry point.
        private static void BeginCall()
        {
            LastKills = 0;
            LastCoreKills = 0;
            LastPartBreaks = 0;
            LastPrecisionHits = 0;
            LastHitSurface = false;
            // Emptied so that every target can take one new cut mark in this call.
            markedThisCall.Clear();
            callArcHits = callArcKills = callArcBatches = callBurstHits = callBurstKills = callBurstPrecision = 0;
        }

        private static void FlushSecondary(Gun gun)
        {
            // The counters are copied and zeroed before anything is reported, so a report that
            // throws or re-enters cannot report the same batch twice.
            int batches = callArcBatches, arcHits = callArcHits, arcKills = callArcKills;
            int bHits = callBurstHits, bKills = callBurstKills, bPrec = callBurstPrecision;
            callArcBatches = callArcHits = callArcKills = callBurstHits = callBurstKills = callBurstPrecision = 0;
            // Nothing is reported without a gun, or when neither an arc batch ran nor a burst hit
            // landed.
            if (gun == null || (batches == 0 && bHits == 0))
            {
                return;
            }

            // Save what the primary swing reported; restore afterwards so a secondary
            // report can never overwrite a slash's reaction.
            int kills = LastKills, coreKills = LastCoreKills, partBreaks = LastPartBreaks, precision = LastPrecisionHits;
            bool surface = LastHitSurface;
            Vector3 point = LastHitPoint;
            try
            {
                // The precision count is visible only while the burst report runs; it is zero
                // during the arc report and is set back to zero afterwards.
                LastSecondaryPrecisionHits = 0;
                if (batches > 0) KatanaBehaviour.OnSecondaryResult(gun, SourceArc, arcHits, arcKills);
                LastSecondaryPrecisionHits = bPrec;
                if (bHits > 0) KatanaBehaviour.OnSecondaryResult(gun, SourceBurst, bHits, bKills);
                LastSecondaryPrecisionHits = 0;
            }
            catch (Exception ex) { LogOnce(ref loggedArc, "secondary report", ex); }
            // The restore runs even when a report throws, since the catch above swallows the
            // exception.
            LastKills = kills;
            LastCoreKills = coreKills;
            LastPartBreaks = partBreaks;
            LastPrecisionHits = precision;
            LastHitSurface = surface;
            LastHitPoint = point;
        }

        /// <summary>
        /// Mask of the effects a secondary session keeps; BeginSecondary clears each effect whose
        /// bit is absent. Area keeps only element edge, chaos, resonance and arcs, while Wave keeps
        /// every effect except Harvest.
        /// </summary>
        [Flags]
        internal enum SecondaryFx
        {
            None = 0,
            Edge = 1, Chaos = 2, Resonance = 4, Arcs = 8, Marks = 16,
            Execute = 32, MuramasaDecay = 64, Harvest = 128,
            Area = Edge | Chaos | Resonance | Arcs,
            Wave = Edge | Chaos | Resonance | Arcs | Marks | Execute | MuramasaDecay,
        }

        /// <summary>
        /// Caller-held state carried across several BeginSecondary/EndSecondary pairs, so the
        /// arc-source cap, the one resonance spread, the chosen chaos element and the harvest count
        /// persist between sessions. New sets chaosIndex to -1, which makes the first session pick
        /// a random chaos element.
        /// </summary>
        internal struct SecondaryState
        {
            public int arcSources;
            public bool resonanceSpread;
            public int chaosIndex;
            public int harvestCoreKills;
            public static SecondaryState New { get { var s = default(SecondaryState); s.chaosIndex = -1; return s; } }
        }

        /// <summary>
        /// Modifiers of the live secondary session. secActive gates SecondaryStrike, and
        /// secPrecision counts the session's precision hits that EndSecondary returns.
        /// </summary>
        private static StrikeMods sec;
        private static bool secActive;
        private static int secPrecision;
        private static Transform secCam;
        private static Transform secRoot;
        /// <summary>
        /// Source ids passed to KatanaBehaviour.OnSecondaryResult; this class reports with
        /// SourceArc and SourceBurst.
        /// </summary>
        internal const int SourceWave = 0;
        internal const int SourceShockwave = 1;
        internal const int SourceRaijin = 2;
        internal const int SourceIssenTrail = 3;
        internal const int SourceArc = 4;
        internal const int SourceBurst = 5;

        public static int LastSecondaryPrecisionHits;
        /// <summary>
        /// Cache for GetKatanaRoot: the gun last looked up and the model child found under it.
        /// </summary>
        private static Gun cachedRootGun;
        private static Transform cachedRoot;

        // -------------------- secondary sessions --------------------

        internal static void BeginSecondary(Gun gun, SecondaryFx fx, float elementShare, int move, ref SecondaryState st)
        {
            // Restarting an active session overwrites it: its counters and precision count are
            // zeroed below without being flushed.
            if (secActive) KatanaPlugin.Verbose("[Katana] secondary session restarted (previous one not ended)");

            // A NaN or infinite share becomes 0. GetMods then reads the stats at a share of 1, and
            // the check below zeroes the element edge when share is not positive. Example: a share
            // of 0.5 with the Edge bit gives stats elementAmount × 0.5 × elementMult, while chaos
            // uses min(1, share).
            float share = Sanitize(elementShare, 0f);
            sec = GetMods(gun, false, share > 0f ? share : 1f, st.chaosIndex);
            // Session strikes take baseData as given: a damage multiplier of 1, no flat punch
            // bonus and no runtime precision, so katana damage scaling is not applied a second
            // time.
            sec.secondary = true;
            sec.damageMult = 1f;
            sec.runtimePrecision = false;
            sec.flatBonus = 0f;
            sec.move = move;

            if ((fx & SecondaryFx.Edge) == 0 || !(share > 0f))
                sec.elementAmount = 0f;
            if ((fx & SecondaryFx.Chaos) == 0)
            {
                // When chaos is masked off and resonance was keyed to the chaos element (only
                // possible on a blade without its own element), resonance is cleared too, because
                // its element will not be applied.
                if (sec.resonanceElement == sec.chaosEffect && sec.element == EffectType.None)
                    sec.resonanceBonus = 0f;
                sec.chaosEffect = EffectType.None;
                sec.chaosAmount = 0f;
            }
            else if (sec.chaosIndex >= 0)
            {
                // Writes the chosen chaos element back to the caller's state, so later sessions
                // reuse it instead of rolling again.
                st.chaosIndex = sec.chaosIndex;
            }
            if ((fx & SecondaryFx.Resonance) == 0) sec.resonanceBonus = 0f;
            sec.noArcs = (fx & SecondaryFx.Arcs) == 0;
            sec.noMarks = (fx & SecondaryFx.Marks) == 0;
            if ((fx & SecondaryFx.Execute) == 0) sec.executeBonus = 0f;
            if ((fx & SecondaryFx.MuramasaDecay) == 0) sec.lowHealthDecay = 0f;
            if ((fx & SecondaryFx.Harvest) == 0) sec.harvestChunks = 0;

            // Session counters start from the caller's state; EndSecondary copies them back.
            sec.arcSources = st.arcSources;
            sec.resonanceSpread = st.resonanceSpread;
            sec.harvestCoreKills = st.harvestCoreKills;

            markedThisCall.Clear();
            callArcHits = callArcKills = callArcBatches = callBurstHits = callBurstKills = callBurstPrecision = 0;
            secPrecision = 0;
            secCam = null;
            secRoot = null;
            // Camera and katana-root lookups are best effort; a failure leaves them null, which
            // only turns off hit flashes. The root is looked up only when cut marks can fire.
            try
            {
                Player player = gun != null ? gun.Player : null;
                secCam = player != null && player.PlayerLook != null ? player.PlayerLook.transform : null;
                if (sec.thousandCuts > 0 && !sec.noMarks) secRoot = GetKatanaRoot(gun);
            }
            catch { }
            secActive = true;
        }

        /// <summary>
        /// Strikes one target in the open session. It returns -1 when no session is active, the
        /// target is invalid or the strike throws; otherwise it returns StrikeTarget's result (-1
        /// when damage was not applied, else a KillWatch kind).
        /// </summary>
        internal static int SecondaryStrike(ITarget t, Collider col, Vector3 point, DamageData baseData, bool useForce, Vector3 force)
        {
            if (!secActive || !IsValidTarget(t)) return -1;
            try
            {
                // Works on a copy, because ApplyTo scales the damage and rebuilds sec.riders for
                // each strike.
                DamageData dd = baseData;
                sec.ApplyTo(ref dd);
                return StrikeTarget(ref sec, t, col, point, dd, useForce, force, secCam, secRoot);
            }
            catch (Exception ex) { LogOnce(ref loggedSecondary, "secondary strike", ex); return -1; }
        }

        /// <summary>
        /// Closes the session and returns its precision-hit count, or 0 when no session was open.
        /// Counters go back into the caller's state before the session modifiers are cleared.
        /// </summary>
        internal static int EndSecondary(ref SecondaryState st)
        {
            if (!secActive) return 0;
            secActive = false;
            st.arcSources = sec.arcSources;
            st.resonanceSpread = sec.resonanceSpread;
            st.harvestCoreKills = sec.harvestCoreKills;
            int precision = secPrecision;
            secPrecision = 0;
            // The gun is taken before sec is reset, so FlushSecondary can still report the
            // session's arc and burst results.
            Gun gun = sec.gun;
            sec = default(StrikeMods);
            secRoot = null;
            secCam = null;
            markedThisCall.Clear();
            FlushSecondary(gun);
            return precision;
        }

        /// <summary>
        /// Logs the first exception for a flag and suppresses the rest. Flags shared by several
        /// sites, such as loggedArc, silence all of those sites after the first error.
        /// </summary>
        private static void LogOnce(ref bool flag, string where, Exception ex)
        {
            if (flag) return;
            flag = true;
            KatanaPlugin.Logger?.LogError($"[KatanaCombat] {where} failed (further errors suppressed): {ex}");
        }

        // -------------------- slash --------------------

        /// <summary>
        /// One swing: strikes every enemy whose nearest point lies within the swing's range and arc
        /// of the view (or within CloseRange at any angle) and is not behind a wall. With no target
        /// hit, the blade meets the wall in front instead; sweptAir reports a swing that met nothing.
        /// Returns the number of targets struck.
        /// </summary>
        public static int Slash(Gun gun, SlashParams p, out bool sweptAir)
        {
            // Defaults come first, so an early return still reports zero hits and sweptAir false,
            // and the finally block still clears lists and flushes.
            sweptAir = false;
            int hits = 0;
            BeginCall();
            try
            {
                Player player = gun != null ? gun.Player : null;
                if (player == null || player.PlayerLook == null) return 0;
                Transform camT = player.PlayerLook.transform;
                Vector3 origin = camT.position;
                Vector3 fwd = camT.forward;

                // Range is the configured slash range (default 3.2, at least 0.5) times the
                // multiplier (at least 0.05). Example: 3.2 × 1.5 gives a 4.8 m sphere.
                float range = Mathf.Max(0.5f, KatanaPlugin.SlashRange != null ? Sanitize(KatanaPlugin.SlashRange.Value, 3.2f) : 3.2f)
                    * Mathf.Max(0.05f, Sanitize(p.rangeMultiplier, 1f));
                // The arc defaults to 120 degrees times the arc multiplier, and half of it is the
                // allowed angle from the view. Example: 120 gives 60 degrees each side, and 400 is
                // clamped to 180, which covers every direction.
                float arc = (KatanaPlugin.SlashArc != null ? Sanitize(KatanaPlugin.SlashArc.Value, 120f) : 120f) * Sanitize(p.arcMultiplier, 1f);
                float halfArc = Mathf.Clamp(arc * 0.5f, 0.5f, 180f);
                float slash = KatanaPlugin.SlashDamage != null ? Sanitize(KatanaPlugin.SlashDamage.Value, 62f) : 62f;

                ref GunData gd = ref gun.GunData;
                // Base damage is the slash value (default 62) times a non-negative multiplier.
                // NoGore is added here; AddShatterBonus later uses that flag to recognise katana
                // strikes.
                DamageData dd = new DamageData(slash * Mathf.Max(0f, Sanitize(p.damageMultiplier, 1f)),
                    gd.damageEffect, gd.damageEffectAmount, gd.damageFlags | DamageFlags.NoGore);
                StrikeMods m = GetMods(gun, false, p.elementMultiplier);
                m.move = p.move;
                // The punch's own damage rides along as a flat bonus, scaled by the move.
                MeleeGear punch = GetPunch(player);
                // Example: a punch dealing 20 on a plain slash adds 20 × 0.4 = 8. StrikeTarget
                // adds this after damageMult, execute and resonance, so none of those scale it.
                if (punch != null) m.flatBonus = Mathf.Max(0f, punch.GunData.damage) * FlatMeleeScale(p, p.damageMultiplier);
                // ApplyTo runs before the Critical flag is set, so the multiplied damage and
                // riders are in place when precision is decided.
                m.ApplyTo(ref dd);
                // Iaido and counter swings count every hit as a precision hit.
                if (p.precision || m.runtimePrecision) dd.damageFlags |= DamageFlags.Critical;

                // Particle size for every impact in this swing, taken from the gun's data.
                float hitSize = gd.CalculateHitSize();
                int surfaceMask;
                try { surfaceMask = (int)gd.surfaceCollisionMask; }
                catch { surfaceMask = 10241; }
                // Enemy damage layers are merged with the surface layers in the overlap, so walls
                // and props also come back; non-target colliders are then treated as possible
                // punchables.
                int mask = Global.GetDamageLayerMask(TargetType.Enemy);

                // Gather first, damage second: no-one is hurt until we know what got hit.
                ClearCandidates();
                punchables.Clear();
                int n = Mathf.Min(BufferSize, Physics.OverlapSphereNonAlloc(origin, range, colliderBuffer, mask | surfaceMask));
                for (int i = 0; i < n; i++)
                {
                    Collider col = colliderBuffer[i];
                    colliderBuffer[i] = null;
                    if (col == null || IsOwnPlayer(col, player)) continue;
                    try
                    {
                        Bounds b = col.bounds;
                        // Distance and angle are measured to the closest point of the axis-aligned
                        // bounds, not to the collider's real shape. Example: an enemy whose box
                        // edge is 3 m away counts as 3 m even if its mesh is farther.
                        Vector3 point = b.ClosestPoint(origin);
                        Vector3 to = point - origin;
                        float dist = to.magnitude;
                        // Inside the bounds, the centre gives the direction and the effect point.
                        if (dist < 0.0001f) { point = b.center; to = point - origin; }
                        if (dist > range) continue;
                        // dist keeps its value of nearly 0 after the centre substitution above, so
                        // a camera inside a target's bounds passes both the range and the
                        // close-range angle check.
                        if (dist > CloseRange && Vector3.Angle(fwd, to) > halfArc) continue;

                        ITarget t = IDamageSource.GetTarget(col);
                        // A collider without a target is only a push candidate; with no IPunchable
                        // it is ignored.
                        if (t == null)
                        {
                            IPunchable pu = col.GetComponentInParent<IPunchable>();
                            if (pu != null && !punchables.Contains(pu)) punchables.Add(pu);
                            continue;
                        }
                        if (!IsValidTarget(t) || !t.SharesType(TargetType.Enemy)) continue;

                        // A wall more than LosTolerance short of the target hides it; targets and
                        // our own colliders do not block.
                        if (dist > 0.0001f && Physics.Raycast(origin, to / dist, out RaycastHit wall, dist, surfaceMask, QueryTriggerInteraction.Ignore)
                            && wall.distance < dist - LosTolerance && IDamageSource.GetTarget(wall.collider) == null
                            && !IsOwnPlayer(wall.collider, player)) continue;

                        // The normal points from the struck point back toward the camera and
                        // orients particles and flashes. dist is the Offer score, so the nearest
                        // collider of a multi-collider target wins.
                        Vector3 normal = -to;
                        if (normal.sqrMagnitude < 1e-6f) normal = -fwd;
                        Offer(t, col, point, normal.normalized, dist);
                    }
                    catch (Exception ex) { LogOnce(ref loggedSlashTarget, "Slash candidate", ex); }
                }

                // The impact sound is fetched once for the whole swing, not once per target.
                AK.Wwise.Event impactSound = GetImpactSound(player);
                // The katana model is looked up only when something will be struck, since Flash
                // needs it only then.
                Transform root = candTargets.Count > 0 ? GetKatanaRoot(gun) : null;
                // Judgment swings use heavy flashes and heavy cosmetic hits.
                bool heavy = p.move == MoveJudgment;
                float knockback = Mathf.Max(0f, Sanitize(p.knockback, 0f));
                for (int c = 0; c < candTargets.Count; c++)
                {
                    try
                    {
                        ITarget t = candTargets[c];
                        if (!IsValidTarget(t)) continue;
                        Vector3 point = candPoints[c];
                        Vector3 flat = point - origin; flat.y = 0f;
                        // Knockback runs horizontally from the camera to the hit, falling back to
                        // the flattened view when the point is straight above or below. Example:
                        // knockback 8 gives 8 horizontally plus 2 upward.
                        flat = flat.sqrMagnitude > 1e-4f ? flat.normalized : Vector3.ProjectOnPlane(fwd, Vector3.up).normalized;
                        Vector3 force = flat * knockback + Vector3.up * (knockback * 0.25f);

                        // The strike result is not checked; every candidate reached here counts as
                        // a hit and gets impact effects, whether or not the damage call applied
                        // damage.
                        StrikeTarget(ref m, t, candColliders[c], point, dd, knockback > 0f, force, camT, root);
                        // The first struck point is reported and drives the cosmetic hit event
                        // below.
                        if (hits == 0) LastHitPoint = point;
                        hits++;
                        PlayImpact(candColliders[c], point, candNormals[c], fwd, hitSize, impactSound);
                        Flash(camT, root, point, candNormals[c], fwd, heavy);
                    }
                    catch (Exception ex) { LogOnce(ref loggedSlashTarget, "Slash damage", ex); }
                }

                for (int i = 0; i < punchables.Count; i++)
                {
                    try
                    {
                        // Objects that are not Components, and those at the camera position, are
                        // pushed along the view instead.
                        Vector3 dir = punchables[i] is Component pc && pc != null ? pc.transform.position - origin : fwd;
                        punchables[i].AddMeleeForce((dir.sqrMagnitude > 1e-6f ? dir.normalized : fwd) * PunchableNudge, ForceMode.Impulse);
                    }
                    catch (Exception ex) { LogOnce(ref loggedSlashTarget, "Slash punchable", ex); }
                }

                // With no target struck, a ray straight ahead probes for a wall in range that is
                // neither a target nor part of the player.
                if (hits > 0)
                {
                    KatanaCosmetics.RaiseHit(gun, LastHitPoint, heavy);
                }
                else if (Physics.Raycast(origin, fwd, out RaycastHit surface, range, surfaceMask, QueryTriggerInteraction.Ignore)
                    && !IsOwnPlayer(surface.collider, player) && IDamageSource.GetTarget(surface.collider) == null)
                {
                    // Nothing to cut: the blade meets the wall in front.
                    HitSurface(surface, fwd, hitSize, impactSound);
                    LastHitSurface = true;
                    LastHitPoint = surface.point;
                    KatanaCosmetics.RaiseHit(gun, surface.point, false);
                }
                // True only when the swing met neither a target nor a surface.
                sweptAir = hits == 0 && !LastHitSurface;
            }
            catch (Exception ex) { LogOnce(ref loggedSlash, "Slash", ex); }
            finally
            {
                // Runs on every exit, including the early return and exceptions, so the shared
                // lists are left empty and secondary results are reported.
                ClearCandidates();
                punchables.Clear();
                FlushSecondary(gun);
            }
            return hits;
        }

        /// <summary>
        /// Flat punch scale by move: Lunge or an extra strike 0.5; Judgment 0.75 at the finisher
        /// multiplier (default 1.8, allowing 0.5% shortfall), else 0.5; any other move 0.4.
        /// Example: dmgMult 1.8 against threshold 1.8 passes because 1.8 ≥ 1.791.
        /// </summary>
        private static float FlatMeleeScale(SlashParams p, float dmgMult)
        {
            if (p.move == MoveLunge || p.extraStrike)
                return 0.5f;
            if (p.move == MoveJudgment)
            {
                float threshold = 1.8f;
                try { if (KatanaPlugin.FinisherMultiplier != null) threshold = KatanaPlugin.FinisherMultiplier.Value; }
                catch { }
                return dmgMult < threshold * 0.995f
                    ? 0.5f
                    : 0.75f;
            }
            return 0.4f;
        }

        // -------------------- surface hits --------------------

        private static void HitSurface(RaycastHit hit, Vector3 forward, float hitSize, AK.Wwise.Event impactSound)
        {
            // Plays the surface impact, then pushes what was hit along the view.
            try
            {
                Collider col = hit.collider;
                if (col == null) return;
                PlayImpact(col, hit.point, hit.normal, forward, hitSize, impactSound);

                Vector3 push = forward * SurfaceForce;
                Rigidbody rb = hit.rigidbody;
                // The force is skipped for kinematic bodies and for networked bodies this client
                // does not own. Vehicles get a mass-independent velocity change and anything else
                // an impulse; an IPunchable on the same object is pushed as well.
                if (rb != null && !rb.isKinematic
                    && !(rb.TryGetComponent<Unity.Netcode.Components.NetworkTransform>(out var nt) && !nt.IsOwner))
                    rb.AddForce(push, rb.TryGetComponent<Vehicle>(out _) ? ForceMode.VelocityChange : ForceMode.Impulse);
                col.GetComponentInParent<IPunchable>()?.AddMeleeForce(push, ForceMode.Impulse);
            }
            catch (Exception ex) { LogOnce(ref loggedSurface, "Slash surface hit", ex); }
        }

        // -------------------- dash cut --------------------

        public static int DashCut(Gun gun, Vector3 from, Vector3 to, float radius, float damage, HashSet<ITarget> alreadyHit)
        {
            // Strikes enemies along the dash segment from one point to the other, skipping targets
            // already in the caller's pass set and adding each new one to it. Returns the number
            // struck.
            int hits = 0;
            BeginCall();
            // Set only once m holds a valid harvest count, so the finally block writes the count
            // back only when the mods were built.
            bool harvestActive = false;
            StrikeMods m = default;
            try
            {
                if (gun == null) return 0;
                Player player = gun.Player;

                // A null set falls back to the shared scratch set, which dedupes within this call
                // only.
                if (alreadyHit == null) { scratchHitSet.Clear(); alreadyHit = scratchHitSet; }

                ref GunData gd = ref gun.GunData;
                // Damage comes from the caller rather than from config.
                DamageData dd = new DamageData(damage, gd.damageEffect, gd.damageEffectAmount, gd.damageFlags | DamageFlags.NoGore);
                // Dash mods add dashDamageMult and never runtime precision. An element share of 2
                // doubles the blade element, while chaos takes min(1, 2) = 1.
                m = GetMods(gun, dash: true, elementMultiplier: 2f);
                m.move = MoveDash;
                m.ApplyTo(ref dd);

                // Harvest counts cores across the whole dash.
                // Do not reset the cadence merely because the caller uses a fresh pass set.
                if (!ReferenceEquals(alreadyHit, harvestDashSet) || alreadyHit.Count == 0 || ReferenceEquals(alreadyHit, scratchHitSet))
                {
                    harvestDashSet = ReferenceEquals(alreadyHit, scratchHitSet) ? null : alreadyHit;
                    harvestDashCoreKills = 0;
                }
                m.harvestCoreKills = harvestDashCoreKills;
                harvestActive = true;

                float hitSize = gd.CalculateHitSize();
                int mask = Global.GetDamageLayerMask(TargetType.Enemy);
                // A non-positive radius becomes 0.5 m.
                if (radius <= 0f) radius = 0.5f;

                Vector3 segment = to - from;
                float len = segment.magnitude;
                // The dash direction falls back to the view, or to world forward, when the segment
                // has no length.
                Vector3 fwd = len > 0.0001f ? segment / len
                    : (player != null && player.PlayerLook != null ? player.PlayerLook.transform.forward : Vector3.forward);

                // Gather first, damage second - same two-phase shape as the slash,
                // for the same reason: no-one is hurt until we know what got hit.
                ClearCandidates();
                int n = Physics.OverlapCapsuleNonAlloc(from, to, radius, colliderBuffer, mask);
                for (int i = 0; i < n; i++)
                {
                    Collider col = colliderBuffer[i];
                    colliderBuffer[i] = null;
                    if (col == null) continue;

                    try
                    {
                        ITarget t = IDamageSource.GetTarget(col);
                        if (!IsValidTarget(t) || !t.SharesType(TargetType.Enemy) || alreadyHit.Contains(t)) continue;

                        Bounds b = col.bounds;
                        // The score is the squared distance from the segment point nearest the box
                        // centre to the box. It is near zero when the path runs through the box,
                        // and the box centre then serves as the contact point.
                        Vector3 segPoint = ClosestPointOnSegment(from, segment, len, b.center);
                        Vector3 point = b.ClosestPoint(segPoint);
                        float score = (point - segPoint).sqrMagnitude;
                        if (score < 0.0001f) point = b.center;
                        // This normal is not normalised here; Flash normalises it and PlayImpact
                        // builds a look rotation from it.
                        Vector3 normal = segPoint - point;
                        if (normal.sqrMagnitude < 1e-6f) normal = -fwd;

                        Offer(t, col, point, normal, score);
                    }
                    catch (Exception ex) { LogOnce(ref loggedDashTarget, "DashCut candidate", ex); }
                }

                AK.Wwise.Event impactSound = candTargets.Count > 0 ? GetImpactSound(player) : null;
                // In this method cam holds the katana model root and camT holds the camera,
                // matching the argument order of Flash and StrikeTarget.
                Transform cam = candTargets.Count > 0 ? GetKatanaRoot(gun) : null;
                Transform camT = player != null && player.PlayerLook != null ? player.PlayerLook.transform : null;
                // Dash knockback is fixed: 4 along the dash plus 1.5 upward, whatever the damage.
                Vector3 force = fwd * 4f + Vector3.up * 1.5f;
                for (int c = 0; c < candTargets.Count; c++)
                {
                    try
                    {
                        ITarget t = candTargets[c];
                        if (!IsValidTarget(t) || !alreadyHit.Add(t)) continue;   // same entity, second part
                        Collider col = candColliders[c];
                        Vector3 point = candPoints[c];

                        StrikeTarget(ref m, t, col, point, dd, true, force, camT, cam);
                        if (hits == 0) LastHitPoint = point;
                        hits++;
                        PlayImpact(col, point, candNormals[c], fwd, hitSize, impactSound);
                        Flash(camT, cam, point, candNormals[c], fwd, heavy: true);
                    }
                    catch (Exception ex) { LogOnce(ref loggedDashTarget, "DashCut damage", ex); }
                }

                // Camera shake and rumble fire once per pass that struck anything.
                if (hits > 0 && player != null && player.PlayerLook != null)
                {
                    player.PlayerLook.ShakeTranslateMin(0.7f);
                    player.PlayerLook.ShakeRotationMin(0.7f);
                    Rumble.TimedPulse(4f, 4f, 0.1f);
                }
            }
            catch (Exception ex) { LogOnce(ref loggedDash, "DashCut", ex); }
            finally
            {
                ClearCandidates();
                // Hands this pass's core-kill count back, so the next pass of the same dash
                // continues the chunk cadence.
                if (harvestActive)
                    harvestDashCoreKills = m.harvestCoreKills;
                FlushSecondary(gun);
            }
            return hits;
        }

        // -------------------- swing start loop (vanilla melee replaced) --------------------

        public static void PlaySwingSound(Gun gun)
        {
            // Posts the punch gear's fire sound on the camera object, then the custom swing sound.
            // Nothing plays without a player, a punch or the field accessor.
            try
            {
                Player player = gun != null ? gun.Player : null;
                if (player == null || player.PlayerLook == null) return;

                MeleeGear punch = GetPunch(player);
                if (punch == null) return;
                if (fireSoundRef == null && !fireRefFailed)
                {
                    try { fireSoundRef = AccessTools.FieldRefAccess<Throwable, AK.Wwise.Event>("fireSound"); }
                    catch (Exception ex) { fireRefFailed = true; LogOnce(ref loggedSwing, "fireSound accessor", ex); }
                }
                if (fireSoundRef == null) return;

                AK.Wwise.Event e = fireSoundRef(punch);
                if (e != null && e.IsValid()) e.Post(player.PlayerLook.gameObject);
                KatanaCustomSound.OwnerSwing();
            }
            catch (Exception ex) { LogOnce(ref loggedSwing, "PlaySwingSound", ex); }
        }

        // -------------------- audio / visuals / surfaces --------------------

        private static AK.Wwise.Event GetImpactSound(Player player)
        {
            // Returns the punch's impact event only when it is valid; a null result makes
            // PlayImpact skip the punch sound and the custom hit sound.
            try
            {
                MeleeGear punch = GetPunch(player);
                if (punch == null) return null;

                if (impactSoundRef == null && !impactRefFailed)
                {
                    try { impactSoundRef = AccessTools.FieldRefAccess<MeleeGear, AK.Wwise.Event>("impactSound"); }
                    catch (Exception ex) { impactRefFailed = true; LogOnce(ref loggedFx, "impactSound accessor", ex); }
                }
                if (impactSoundRef == null) return null;

                AK.Wwise.Event e = impactSoundRef(punch);
                return e != null && e.IsValid() ? e : null;
            }
            catch (Exception ex) { LogOnce(ref loggedFx, "GetImpactSound", ex); return null; }
        }

        /// <summary>
        /// The final comparison uses Unity's overloaded != on MeleeGear, so a destroyed gear
        /// component is returned as a true null.
        /// </summary>
        private static MeleeGear GetPunch(Player player)
        {
            if (player == null) return null;
            IGear[] gear = player.Gear;
            if (gear == null || gear.Length <= PunchSlot) return null;
            MeleeGear punch = gear[PunchSlot] as MeleeGear;
            return punch != null ? punch : null;
        }

        /// <summary>
        /// Plays particles and sounds for one contact. Particles face along the normal, or against
        /// the shot when the normal is zero, and a zero shot direction is rebuilt from that
        /// rotation.
        /// </summary>
        internal static void PlayImpact(Collider col, Vector3 point, Vector3 normal, Vector3 shotDir, float size, AK.Wwise.Event impactSound)
        {
            try
            {
                if (col == null) return;
                SurfaceMaterial mat = SurfaceType.GetSurfaceMaterial(col);
                Quaternion rot = normal.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(normal) : Quaternion.LookRotation(-shotDir);
                if (shotDir == Vector3.zero) shotDir = -(rot * Vector3.forward);
                // Colliders on the mask layers count as lethal: they get the global target impact
                // sound instead of the surface sound, and the particle call receives the flag.
                bool lethal = ((1 << col.gameObject.layer) & HarmfulLayers) != 0;
                GameManager.PlayHitParticles(mat, point, rot, shotDir, col.transform, lethal, size);
                Global g = Global.Instance;
                if (mat != SurfaceMaterial.None && g != null)
                    KatanaAudio.PlaySurface(lethal ? g.TargetImpactSound : g.SurfactImpactSound, mat, point);
                if (impactSound != null)
                {
                    KatanaAudio.PlaySurface(impactSound, mat, point);
                    KatanaCustomSound.Hit(point);
                }
                // The hit sound setting is posted once for every impact played.
                KatanaAudio.PostSetting(KatanaPlugin.SoundHit);
            }
            catch (Exception ex) { LogOnce(ref loggedFx, "Impact FX", ex); }
        }

        // ===================================================================
        // Element pipeline.
        //
        // StrikeMods is read ONCE per call. Both strikes (slash and dash) go
        // through StrikeTarget, so whatever lands on one lands on both, and
        // no per-hit allocation or property getter happens in the hot loop.
        // ===================================================================

        private static StrikeMods GetMods(Gun gun, bool dash, float elementMultiplier, int chaosIndex = -1)
        {
            // Without a KatanaBehaviour or stats, these defaults stand: multipliers of 1, no
            // element and no extras.
            StrikeMods m = new StrikeMods
            {
                gun = gun,
                damageMult = 1f,
                baseDamageMult = 1f,
                elementMult = 1f,
                element = EffectType.None,
                move = dash ? MoveDash : MoveSlash,
                chaosIndex = -1
            };
            try
            {
                m.player = gun != null ? gun.Player : null;
                if (KatanaBehaviour.TryGet(gun, out KatanaBehaviour kb) && kb != null && kb.Stats != null)
                {
                    KatanaStats s = kb.Stats;
                    // Example: damageMult 1.2, runtime 1.5 and, on a dash, dashDamageMult 2 give
                    // 3.6. baseDamageMult stays 1.2; Burst and the shatter bonus use it, so
                    // runtime and dash scaling do not reach them.
                    float baseMult = Mathf.Max(0.05f, Sanitize(s.damageMult, 1f));
                    float mult = baseMult * Sanitize(s.runtimeDamageMult, 1f);
                    if (dash) mult *= Sanitize(s.dashDamageMult, 1f);
                    m.baseDamageMult = baseMult;
                    m.damageMult = Mathf.Max(0.05f, mult);
                    m.elementMult = Mathf.Max(0f, Sanitize(s.elementAmountMult, 1f));
                    m.element = s.element;

                    float share = Sanitize(elementMultiplier, 1f);
                    if (!(share > 0f)) share = 1f;
                    // Example: elementAmount 10 at share 0.5 with elementMult 1.2 gives 6.
                    m.elementAmount = Mathf.Max(0f, Sanitize(s.elementAmount, 0f) * share * m.elementMult);
                    m.executeBonus = Mathf.Max(0f, Sanitize(s.executeBonus, 0f));
                    m.healOnKill = Mathf.Max(0f, Sanitize(s.healOnKill, 0f));
                    m.runtimePrecision = !dash && s.runtimePrecision;
                    m.harvestChunks = Mathf.Max(0, s.harvestChunks);
                    m.abilityRefund = Mathf.Max(0f, Sanitize(s.abilityRefundSeconds, 0f));

                    float resonance = Mathf.Max(0f, Sanitize(s.resonanceBonus, 0f));
                    // Resonance keys to the blade's own element first; the chaos block below takes
                    // it only when the blade has none.
                    if (s.element != EffectType.None && resonance > 0f)
                    {
                        m.resonanceBonus = resonance;
                        m.resonanceElement = s.element;
                        m.resonanceSpreadScale = 1f;
                    }

                    float chaos = Sanitize(s.chaosAmount, 0f);
                    if (chaos > 0f)
                    {
                        // A valid index from the caller reuses a session's chaos element;
                        // otherwise one is rolled from the pool.
                        int index = chaosIndex >= 0 && chaosIndex < ChaosElements.Length
                            ? chaosIndex
                            : UnityEngine.Random.Range(0, ChaosElements.Length);
                        EffectType chaosEffect = ChaosElements[index];
                        // Example: chaos 6 at share 2 with elementMult 1 gives 6, and a rolled
                        // Shatter turns that into 2.
                        float amount = chaos * Mathf.Min(1f, share) * m.elementMult;
                        if (chaosEffect == EffectType.Shatter) amount *= 1f / 3f;
                        if (amount > 0f)
                        {
                            m.chaosEffect = chaosEffect;
                            m.chaosAmount = amount;
                            m.chaosIndex = index;
                        }
                        if (amount > 0f && resonance > 0f && m.resonanceElement == EffectType.None)
                        {
                            m.resonanceBonus = resonance;
                            m.resonanceElement = chaosEffect;
                            m.resonanceSpreadScale = chaosEffect == EffectType.Shatter ? 1f / 3f : 1f;
                        }
                    }

                    if (s.lightningRod > 0)
                    {
                        m.lightningTargets = Mathf.Max(0, s.lightningTargets);
                        m.lightningFraction = Mathf.Max(0f, Sanitize(s.lightningDamageFraction, 0f));
                    }

                    if (s.thousandCuts > 0)
                    {
                        m.thousandCuts = s.thousandCuts;
                        m.burstDamage = Mathf.Max(0f, Sanitize(s.thousandCutsBurstDamage, 0f));
                        m.thousandCutsChain = Mathf.Max(0, s.thousandCutsChain);
                    }

                    if (s.element == EffectType.Shatter && s.elementAmount > 0f)
                    {
                        float slash = KatanaPlugin.SlashDamage != null ? Sanitize(KatanaPlugin.SlashDamage.Value, 62f) : 62f;
                        // Example: with a slash of 62 and baseMult 1, the Frost Edge bonus is 3.2
                        // × 62 = 198.4.
                        m.shatterBonus = Mathf.Max(0f, 3.2f * slash * baseMult);
                    }

                    float decay = Sanitize(s.muramasaDecayBelowHalf, 0f) * m.elementMult;
                    if (decay > 0f && m.player != null)
                    {
                        float max = m.player.MaxHealth;
                        // Applies only while the player is below 35% health at the moment the mods
                        // are built. Example: 30 of 100 health qualifies, 40 does not.
                        if (max > 0f && m.player.Health / max < 0.35f)
                            m.lowHealthDecay = decay;
                    }
                }
            }
            catch (Exception ex) { LogOnce(ref loggedStats, "katana stats", ex); }
            return m;
        }

        private static int StrikeTarget(ref StrikeMods m, ITarget t, Collider col, Vector3 point, DamageData baseData,
            bool useForce, Vector3 force, Transform camT, Transform katanaRoot)
        {
            // KillWatch records the pre-hit state before any damage, so a kill can be told from a
            // target that was already dead.
            Gun gun = m.gun;
            KillWatch watch = KillWatch.Begin(t);
            bool soaked = false;
            bool arcs = !m.noArcs && m.lightningTargets > 0;
            // Charge is read before the hit, and so is the arc origin, because the hit can kill
            // the target or change its statuses. The arc cap is 4 sources per call or session.
            bool charged = arcs && m.arcSources < MaxArcSourcesPerCall && ArcCharged(t, out soaked);
            Vector3 arcFrom = charged ? SafeHealthbarPosition(t, point) : point;

            // Order of damage steps: execute, then resonance, then flat bonus, then element
            // payoff, then shatter bonus. Example: 100 against a target with saturation 0.7 or
            // more and a resonance bonus of 0.5 gives 150, and a flat 8 makes it 158.
            DamageData dd = m.ForTarget(baseData, t);
            bool resonant = false;
            if (m.resonanceBonus > 0f && m.resonanceElement != EffectType.None)
            {
                resonant = SaturationOf(t, m.resonanceElement) >= 0.7f;
                if (resonant) dd.damage *= 1f + m.resonanceBonus;
            }
            if (m.flatBonus > 0f) dd.damage += m.flatBonus;
            PayoffElement(t, ref dd);
            if (m.shatterBonus > 0f) AddShatterBonus(ref m, t, ref dd);

            // Precision is decided after PayoffElement, so a Decay strike on a target already
            // decayed has lost its Decay rider and counts as precise.
            bool precise = IsPrecisionHit(t, col, ref dd);
            bool hit = useForce
                ? IDamageSource.DamageTarget(gun, t, dd, force, point, col)
                : IDamageSource.DamageTarget(gun, t, dd, point, col);
            if (hit && precise)
            {
                if (m.secondary) secPrecision++;
                else LastPrecisionHits++;
            }

            // A lethal strike skips the extra element riders; only hits that leave the target
            // alive receive them.
            int kind = watch.Resolve(hit);
            bool killed = kind != KillWatch.None;
            if (killed)
            {
                if (!m.secondary)
                {
                    if (kind == KillWatch.EnemyKill)
                    {
                        LastKills++;
                        if (t is EnemyCore) LastCoreKills++;
                    }
                    else
                    {
                        LastPartBreaks++;
                    }
                }
                RegisterKill(ref m, t, point, kind);
            }
            else if (hit)
            {
                m.riders.Hit(gun, t, point);
            }

            if (!hit) return -1;

            // Resonance spreads at most once per mods instance, which means once per primary call
            // or once per secondary state chain.
            if (resonant && !m.resonanceSpread)
            {
                m.resonanceSpread = true;
                ResonanceSpread(ref m, t, point);
            }

            if (arcs && m.arcSources < MaxArcSourcesPerCall)
            {
                // A strike that left the target alive is checked again, since the strike itself
                // may have made it Wet or Electric.
                if (!charged && !killed)
                {
                    charged = ArcCharged(t, out soaked);
                    if (charged) arcFrom = SafeHealthbarPosition(t, point);
                }
                if (charged)
                {
                    m.arcSources++;
                    // Arcs are sized from the final strike damage, bonuses included.
                    Arc(ref m, t, arcFrom, dd.damage, soaked);
                }
            }

            // Marks go only on targets that survive and only when marks are not masked off.
            if (m.thousandCuts > 0 && !killed && !m.noMarks)
                AddCutMark(ref m, t, point, camT, katanaRoot);

            return kind;
        }

        /// <summary>
        /// Precise when the strike carries Critical, the struck collider has a Weakpoint, or the
        /// target is decayed and the strike does not itself apply Decay. An exception counts as not
        /// precise.
        /// </summary>
        private static bool IsPrecisionHit(ITarget t, Collider col, ref DamageData dd)
        {
            try
            {
                if ((dd.damageFlags & DamageFlags.Critical) == DamageFlags.Critical) return true;
                if (col != null && col.TryGetComponent<Weakpoint>(out _)) return true;
                return dd.effect != EffectType.Decay && ITarget.IsDecayed(t);
            }
            catch (Exception ex) { LogOnce(ref loggedPrecision, "precision check", ex); return false; }
        }

        // -------------------- riders: extra status effects on top of elemental weapons --------------------
        //
        // The first element rides on the strike itself; further ones are applied as
        // separate zero-damage hits through the same debounce (IDamageSource.DamageTarget).

        private static void ExtraEffectHit(Gun gun, ITarget t, EffectType effect, float amount,
            Vector3 point, ref bool logFlag, string what)
        {
            // Applies one extra status as a zero-damage hit, so only its effect lands.
            try
            {
                if (IsValidTarget(t))
                    IDamageSource.DamageTarget(gun, t, new DamageData(0f, effect, amount), point);
            }
            catch (Exception ex) { LogOnce(ref logFlag, what, ex); }
        }

        // -------------------- resonance spread --------------------

        /// <summary>
        /// A primed target spreads its resonance element to nearby enemies, then hops
        /// once more from the farthest one reached. Runs at most once per call.
        /// </summary>
        private static void ResonanceSpread(ref StrikeMods m, ITarget source, Vector3 point)
        {
            try
            {
                // Example: elementMult 1.2 spreads 3.6, and the second hop 2.16. A Shatter
                // resonance from chaos is scaled to a third of that.
                float amount = 3f * m.elementMult * m.resonanceSpreadScale;
                if (!(amount > 0f) || m.resonanceElement == EffectType.None) return;

                Vector3 sourcePoint = SafeHealthbarPosition(source, point);
                object sourceKey = KeyOf(source);
                // The first wave comes from within 7 m of the source's healthbar and excludes the
                // source's own key, so other parts of the same enemy are not hit.
                CollectNearby(sourcePoint, 7f, sourceKey);

                var spreadData = new DamageData(0f, m.resonanceElement, amount);
                resonanceHop.Clear();
                Vector3 hopCenter = sourcePoint;
                float farthest = -1f;
                for (int n = 0; n < ResonanceSpreadMax; n++)
                {
                    int best = PopNearest();
                    if (best < 0) break;
                    ITarget near = nearTargets[best];
                    resonanceHop.Add(nearKeys[best]);
                    try
                    {
                        // An invalid nearest enemy still uses up one of the four slots and its key
                        // still blocks the hop.
                        if (!IsValidTarget(near)) continue;
                        IDamageSource.DamageTarget(m.gun, near, spreadData, nearPoints[best]);
                        float d = (nearPoints[best] - sourcePoint).sqrMagnitude;
                        if (d > farthest) { farthest = d; hopCenter = nearPoints[best]; }
                    }
                    catch (Exception ex) { LogOnce(ref loggedResonance, "resonance spread hit", ex); }
                }
                // When no valid enemy was reached there is nothing to hop from.
                if (farthest < 0f) return;

                // One further hop from the farthest target reached.
                CollectNearby(hopCenter, 7f, sourceKey);
                var hopData = new DamageData(0f, m.resonanceElement, amount * 0.6f);
                int added = 0;
                // The second hop hits at most 4 new keys. The 32-pop bound ends the loop once keys
                // from the first wave, which the hop centre's own target is among, have been
                // skipped.
                for (int n = 0; n < 32 && added < 4; n++)
                {
                    int best = PopNearest();
                    if (best < 0) break;
                    if (resonanceHop.Contains(nearKeys[best])) continue;
                    ITarget near = nearTargets[best];
                    try
                    {
                        if (!IsValidTarget(near)) continue;
                        IDamageSource.DamageTarget(m.gun, near, hopData, nearPoints[best]);
                        added++;
                    }
                    catch (Exception ex) { LogOnce(ref loggedResonance, "resonance hop hit", ex); }
                }
            }
            catch (Exception ex) { LogOnce(ref loggedResonance, "resonance spread", ex); }
            finally { ClearNearby(); resonanceHop.Clear(); }
        }

        // -------------------- kills --------------------

        private static void RegisterKill(ref StrikeMods m, ITarget t, Vector3 point, int kind)
        {
            // Handles the rewards for a kill made by a strike or by an arc.
            if (kind != KillWatch.None) KatanaMuramasa.OnTargetKilled(m.gun, t);
            bool core = t is EnemyCore;
            if (core && m.harvestChunks > 0
                && (m.move == MoveJudgment || m.move == MoveDash || m.move == MoveLunge))
            {
                // Harvest counts cores on Judgment, Dash and Lunge only. Chunks drop on the 1st
                // and 3rd core kill of the count and not after.
                int count = ++m.harvestCoreKills;
                if (count == 1 || count == 3)
                    SpawnHealChunks(point, m.harvestChunks);
            }

            // Heal on kill applies to whole-enemy kills, not to broken parts; the ability refund
            // applies to any core kill.
            if (kind == KillWatch.EnemyKill) HealOnKill(m.player, m.gun, m.healOnKill);

            if (core && m.abilityRefund > 0f)
                KatanaMechanics.CoreKillRefund(m.gun, m.abilityRefund);
        }

        private static void SpawnHealChunks(Vector3 point, int count)
        {
            try
            {
                Global g = Global.Instance;
                if (g == null) return;
                HealingCollectable pickup = g.HealCollectableSmallPrefab;
                if (pickup == null) return;

                Vector3 at = point + Vector3.up * 0.25f;
                // At most 4 chunks spawn, 0.25 m above the kill point, each flagged as a core
                // drop.
                for (int i = 0; i < count && i < 4; i++)
                {
                    if (ClientCollectable.SpawnCollectable(pickup, at, 1f) is HealingCollectable chunk && chunk != null)
                        chunk.IsCoreDrop = true;
                }
            }
            catch (Exception ex) { LogOnce(ref loggedHarvest, "Harvest heal chunks", ex); }
        }

        // -------------------- Chain Lightning --------------------
        // Lightning strike arcs from any wet/charged target to nearby enemies.

        private static bool ArcCharged(ITarget t, out bool soaked)
        {
            // Wet or Electric saturation charges a target; Wet also reports soaked, which adds one
            // arc target.
            soaked = false;
            try
            {
                if (!IsValidTarget(t)) return false;
                soaked = ITarget.IsSaturated(t, EffectType.Wet);
                return soaked || ITarget.IsSaturated(t, EffectType.Electric);
            }
            catch (Exception ex) { LogOnce(ref loggedArc, "arc charge check", ex); return false; }
        }

        private static void Arc(ref StrikeMods m, ITarget source, Vector3 from, float strikeDamage, bool soaked)
        {
            try
            {
                // Example: 2 lightning targets on a soaked source gives 3 arcs.
                int count = m.lightningTargets + (soaked ? 1 : 0);
                if (count <= 0) return;

                // Example: a 150 strike with a fraction of 0.25 sends 37.5 per spark.
                float sparkDamage = Mathf.Max(0f, strikeDamage * m.lightningFraction);
                CollectNearby(from, 6f, KeyOf(source));
                GameManager gm = GameManager.Instance;
                // A batch is counted even when no enemy is found in range.
                callArcBatches++;

                for (int n = 0; n < count; n++)
                {
                    int best = PopNearest();
                    if (best < 0) break;  // nothing else within range
                    ITarget near = nearTargets[best];
                    Vector3 pos = nearPoints[best];
                    try
                    {
                        if (!IsValidTarget(near)) continue;
                        var watch = KillWatch.Begin(near);
                        bool hit = IDamageSource.DamageTarget(m.gun, near,
                            new DamageData(sparkDamage, EffectType.Electric, ArcShockAmount * m.elementMult), pos);
                        if (hit) callArcHits++;
                        int kind = watch.Resolve(hit);
                        if (kind == KillWatch.EnemyKill) callArcKills++;
                        // Arc kills go through RegisterKill with the same mods, so harvest, heal
                        // and refund apply. They are tallied in callArcKills but not in LastKills.
                        if (kind != KillWatch.None) RegisterKill(ref m, near, pos, kind);

                        // The lightning effect is spawned for each arc reached, whether or not the
                        // damage call applied damage.
                        if (gm != null) gm.SpawnLightningEffect_Rpc(from, pos);
                    }
                    catch (Exception ex) { LogOnce(ref loggedArc, "arc hit", ex); }
                }
            }
            catch (Exception ex) { LogOnce(ref loggedArc, "Lightning arc", ex); }
            finally { ClearNearby(); }
        }

        private static void AddCutMark(ref StrikeMods m, ITarget t, Vector3 point,
            Transform camT, Transform katanaRoot)
        {
            try
            {
                float now = Time.time;
                // Sweeping first drops expired or dead buckets before this target's count is read.
                SweepMarks(now);
                object key = KeyOf(t);
                if (markedThisCall.Contains(key)) return;   // one touch per target per call
                markedThisCall.Add(key);

                bool found = marks.TryGetValue(key, out CutMarks cm);
                // The new count comes from the mark logic: Opens either stores it to keep the
                // target marked, or deletes the bucket and bursts.
                int count = KatanaThousandCutsLogic.NextMarkCount(found, cm.count, cm.last, now);
                if (!KatanaThousandCutsLogic.Opens(count))
                {
                    marks[key] = new CutMarks { count = count, last = now };   // left alive - it stays marked
                    return;
                }
                marks.Remove(key);
                Burst(ref m, t, key, point, camT, katanaRoot);
            }
            catch (Exception ex) { LogOnce(ref loggedCuts, "Thousand cuts mark", ex); }
        }

        private static void Burst(ref StrikeMods m, ITarget t, object key, Vector3 point,
            Transform camT, Transform katanaRoot)
        {
            if (!IsValidTarget(t)) return;

            // Burst damage scales by baseDamageMult only, so runtime and dash multipliers do not
            // change it.
            float dmg = m.burstDamage * m.baseDamageMult;
            KatanaJudgmentCut.Begin(m.gun, t, point, dmg);
            Vector3 toCam = camT != null ? camT.position - point : Vector3.up;
            // The flash faces the camera, or straight up when the camera is unknown.
            Flash(camT, katanaRoot, point, toCam, Vector3.down, heavy: true);
            try
            {
                PlayerLook look = m.player != null ? m.player.PlayerLook : null;
                if (look != null)
                {
                    look.ShakeTranslateMin(0.6f);
                    look.ShakeRotationMin(0.6f);
                }
                Rumble.TimedPulse(3f, 3f, 0.08f);
            }
            catch (Exception ex) { LogOnce(ref loggedCuts, "burst feedback", ex); }

            if (m.thousandCutsChain <= 0) return;

            try
            {
                // The chain marks up to 4 × thousandCutsChain nearest enemies within 5 m,
                // excluding the burst target's key. Their counts go through ChainedMarkCount and
                // take no burst here.
                CollectNearby(point, 5f, key);
                float now = Time.time;

                int limit = ChainEnemiesPerStack * m.thousandCutsChain;
                for (int n = 0; n < limit; n++)
                {
                    int best = PopNearest();
                    if (best < 0) break;
                    object bkey = nearKeys[best];
                    bool found = marks.TryGetValue(bkey, out CutMarks cm);
                    marks[bkey] = new CutMarks
                    {
                        count = KatanaThousandCutsLogic.ChainedMarkCount(found, cm.count, cm.last, now, ChainMarks),
                        last = now
                    };
                    Vector3 at = nearPoints[best];
                    Flash(camT, katanaRoot, at, camT != null ? camT.position - at : Vector3.up,
                          Vector3.down, false);
                }
            }
            catch (Exception ex) { LogOnce(ref loggedCuts, "Thousand cuts chain", ex); }
            finally { ClearNearby(); }
        }

        private static void SweepMarks(float now)
        {
            // Scans at most once every 2 seconds, and not at all while there are no marks.
            if (now < nextMarkSweep || marks.Count == 0) return;
            nextMarkSweep = now + MarkSweepInterval;

            markScratch.Clear();
            foreach (var kv in marks)
            {
                // Buckets untouched for more than 4 seconds expire even when their targets are
                // alive.
                if (now - kv.Value.last > 4f) { markScratch.Add(kv.Key); continue; }
                // Keys are targets or, for enemy parts, their brains. Unity objects can
                // vanish without == null being visible through an object-typed key.
                if (kv.Key is UnityEngine.Object uo && uo == null) { markScratch.Add(kv.Key); continue; }
                if (kv.Key is ITarget it && !it.IsAlive) { markScratch.Add(kv.Key); continue; }
            }
            // Removal happens after the loop, because a dictionary cannot change while it is being
            // enumerated.
            for (int i = 0; i < markScratch.Count; i++) marks.Remove(markScratch[i]);
            markScratch.Clear();
        }

        // Enemy core plus parts must share one mark bucket.
        /// <summary>Stable identity for target-keyed secondary timers.</summary>
        internal static object KeyOf(ITarget t)
        {
            try
            {
                // A part with a brain is keyed by the brain; on an exception or when there is no
                // brain, the target itself is the key.
                if (t is EnemyPart part)
                {
                    EnemyBrain b = part.Brain;
                    if (b != null) return b;
                }
            }
            catch { }
            return t;
        }

        /// <summary>
        /// Healthbar position of a target, or the fallback when it can't be read.
        /// </summary>
        internal static Vector3 SafeHealthbarPosition(ITarget t, Vector3 fallback)
        {
            try
            {
                Vector3 p = t.GetHealthbarPosition();
                // A NaN x component marks an unreadable position; only x is checked.
                return float.IsNaN(p.x) ? fallback : p;
            }
            catch { return fallback; }
        }

        private static void CollectNearby(Vector3 center, float radius, object excludeKey)
        {
            // Builds one entry per key inside the radius, keeping the collider closest to the
            // centre. The excluded key is compared by reference.
            ClearNearby();
            int mask = Global.GetDamageLayerMask(TargetType.Enemy);
            int n = Physics.OverlapSphereNonAlloc(center, radius, colliderBuffer, mask);
            for (int i = 0; i < n; i++)
            {
                Collider col = colliderBuffer[i];
                colliderBuffer[i] = null;
                if (col == null) continue;
                try
                {
                    ITarget t = IDamageSource.GetTarget(col);
                    if (!IsValidTarget(t) || !t.SharesType(TargetType.Enemy)) continue;
                    object key = KeyOf(t);
                    if (key == excludeKey) continue;
                    // Distance is squared and measured to the bounds box, while the stored point
                    // is the healthbar position or the bounds centre.
                    float d = (col.bounds.ClosestPoint(center) - center).sqrMagnitude;
                    int existing = nearKeys.IndexOf(key);
                    if (existing >= 0)
                    {
                        if (d < nearDist[existing])
                        {
                            nearTargets[existing] = t;
                            nearDist[existing] = d;
                            nearPoints[existing] = SafeHealthbarPosition(t, col.bounds.center);
                        }
                        continue;
                    }
                    nearTargets.Add(t);
                    nearKeys.Add(key);
                    nearDist.Add(d);
                    nearPoints.Add(SafeHealthbarPosition(t, col.bounds.center));
                }
                catch (Exception ex) { LogOnce(ref loggedArc, "nearby scan", ex); }
            }
        }

        // Consume the nearest so one strike's extras go to different enemies.
        private static int PopNearest()
        {
            // Linear scan for the smallest unconsumed distance. Consumed entries hold
            // float.MaxValue and fail the < test, so -1 comes back when all are used. Example:
            // distances 4, 1, 9 pop indices 1, 0, 2, then -1.
            int best = -1;
            float bestD = float.MaxValue;
            for (int i = 0; i < nearDist.Count; i++)
            {
                float d = nearDist[i];
                if (d >= bestD) continue;
                bestD = d;
                best = i;
            }
            if (best >= 0) nearDist[best] = float.MaxValue;
            return best;
        }

        private static void ClearNearby() { nearTargets.Clear(); nearKeys.Clear(); nearPoints.Clear(); nearDist.Clear(); }

        // -------------------- small helpers --------------------

        private static float Sanitize(float v, float fallback) => float.IsNaN(v) || float.IsInfinity(v) ? fallback : v;

        /// <summary>
        /// Health fraction of a target. For enemy parts it is the lower of the brain's
        /// and the core's fraction. The result is always sanitized.
        /// </summary>
        internal static float HealthFraction(ITarget t)
        {
            try
            {
                if (t is EnemyPart part)
                {
                    EnemyBrain b = part.Brain;
                    if (b != null)
                    {
                        // Example: a brain at 0.6 with a core at 0.25 gives 0.25, so an enemy
                        // whose core is low counts as low even through a healthy part.
                        float fraction = SaneFraction(b.NormalizedHealth);
                        EnemyCore core = t as EnemyCore ?? b.Core;
                        if (core != null && core.MaxHealth > 0f)
                            fraction = Mathf.Min(fraction, SaneFraction(core.Health / core.MaxHealth));
                        return fraction;
                    }
                }
                return SaneFraction(t.NormalizedHealth);
            }
            catch { return 1f; }
        }

        /// <summary>
        /// NaN or infinity reads as 1; anything else is clamped to 0..1.
        /// </summary>
        private static float SaneFraction(float n)
            => float.IsNaN(n) || float.IsInfinity(n) ? 1f : Mathf.Clamp01(n);

        /// <summary>Saturation on one status, 0 when absent.</summary>
        internal static float SaturationOf(ITarget t, EffectType effect)
        {
            try
            {
                // Returns 0 for no effect, an invalid target or a missing status entry; resonance
                // compares the result against 0.7.
                if (effect == EffectType.None || !IsValidTarget(t)) return 0f;
                var statuses = ITarget.GetStatusEffects(t);
                return statuses.TryGetValue(effect, out StatusEffect se) && se != null ? se.Saturation : 0f;
            }
            catch (Exception ex) { LogOnce(ref loggedResonance, "saturation read", ex); return 0f; }
        }

        private static void AddShatterBonus(ref StrikeMods m, ITarget t, ref DamageData dd)
        {
            try
            {
                // Only katana strikes that don't carry Shatter themselves.
                if ((dd.damageFlags & DamageFlags.NoGore) == 0
                    || dd.effect == EffectType.Shatter) return;
                if (!ITarget.IsSaturated(t, EffectType.Shatter)) return;   // not primed: 1.0x, no claim

                float now = Time.time;
                // Each target gets the bonus at most once per ShatterGuardSeconds; a blocked
                // strike keeps its old timestamp.
                if (shatterGuard.TryGetValue(t, out float last)
                    && now - last < ShatterGuardSeconds) return;
                if (shatterGuard.Count >= 32)
                {
                    // Prune expired or destroyed entries before growing further.
                    shatterScratch.Clear();
                    foreach (KeyValuePair<ITarget, float> kv in shatterGuard)
                    {
                        if (now - kv.Value >= ShatterGuardSeconds
                            || kv.Key is UnityEngine.Object uo && uo == null)
                        { shatterScratch.Add(kv.Key); }
                    }
                    for (int i = 0; i < shatterScratch.Count; i++)
                        shatterGuard.Remove(shatterScratch[i]);
                    shatterScratch.Clear();
                    // If 32 entries are still live after pruning, the whole guard is cleared so it
                    // cannot grow further.
                    if (shatterGuard.Count >= 32) shatterGuard.Clear();
                }
                shatterGuard[t] = now;

                // The bonus is added flat after the other multipliers.
                dd.damage += m.shatterBonus;

                KatanaPlugin.Verbose($"[Katana] Frost Edge: shatter bonus +{m.shatterBonus:0.#}");
            }
            catch (Exception ex) { LogOnce(ref loggedPrecision, "shatter bonus", ex); }
        }

        /// <summary>
        /// Drops a Shatter rider on a target already saturated with Shatter, and a
        /// Decay rider on a target that is already decayed.
        /// </summary>
        internal static void PayoffElement(ITarget t, ref DamageData d)
        {
            try
            {
                // Only the rider is dropped; the damage is unchanged.
                if (d.effect == EffectType.Shatter)
                {
                    if (ITarget.IsSaturated(t, EffectType.Shatter)) { d.effect = EffectType.None; d.effectAmount = 0f; }
                }
                else if (d.effect == EffectType.Decay && ITarget.IsDecayed(t))
                { d.effect = EffectType.None; d.effectAmount = 0f; }
            }
            catch (Exception ex) { LogOnce(ref loggedPrecision, "element payoff", ex); }
        }

        internal static void HealOnKill(Player player, Gun gun, float amount)
        {
            // Non-positive amounts and a missing player heal nothing.
            if (amount <= 0f || player == null) return;
            try { player.Heal(amount, gun); }
            catch (Exception ex) { LogOnce(ref loggedHeal, "heal on kill", ex); }
        }

        // -------------------- safe target / kill queries --------------------
        // A destroyed Unity object is not always == null through the ITarget interface.

        internal static bool IsValidTarget(ITarget t)
        {
            // Checks run in this order: null, destroyed Unity object (Unity's == overload catches
            // this through the cast), repair target, player, then alive.
            if (t == null) return false;
            if (t is UnityEngine.Object uo && uo == null) return false;
            // Repair targets and players are never katana targets.
            if (t is RepairableObjectTarget) return false;
            if (t.IsPlayer()) return false;
            return t.IsAlive;
        }

        /// <summary>
        /// After a hit, a target counts as dead when destroyed, not alive, or a part at zero
        /// health. An exception counts as not dead.
        /// </summary>
        internal static bool IsDeadAfterHit(ITarget t)
        {
            try
            {
                if (t is UnityEngine.Object uo && uo == null) return true;  // destroyed during the hit
                if (!t.IsAlive) return true;
                if (t is EnemyPart part && part.Health <= 0f) return true;
            }
            catch (Exception ex) { LogOnce(ref loggedFx, "kill check", ex); }
            return false;
        }

        // Evidence for "this target had something left to kill".
        internal static bool HasHealthLeft(ITarget t)
        {
            // Targets that are not parts always count as having health; an exception also counts
            // as having health.
            try { return !(t is EnemyPart part) || part.Health > 0f; }
            catch (Exception) { return true; }
        }

        // -------------------- katana visuals --------------------

        private static Transform GetKatanaRoot(Gun gun)
        {
            // The cached root is reused while it belongs to the same gun and is still a child of
            // that gun's model. Otherwise it is found again by child name, and a missing child is
            // cached as null, which triggers a new lookup next time.
            try
            {
                if (gun == null) return null;
                Transform model = gun.GunModel;
                if (model == null) return null;
                if (ReferenceEquals(cachedRootGun, gun) && cachedRoot != null && cachedRoot.parent == model)
                    return cachedRoot;
                cachedRootGun = gun;
                cachedRoot = model.Find("[Katana] model");
                return cachedRoot;
            }
            catch (Exception ex) { LogOnce(ref loggedFlash, "katana root lookup", ex); return null; }
        }

        /// <summary>
        /// Needs both the camera and the katana model. A zero normal falls back to the reverse of
        /// the shot direction.
        /// </summary>
        private static void Flash(Transform cam, Transform katanaRoot, Vector3 point, Vector3 normal, Vector3 shotDir, bool heavy)
        {
            if (cam == null || katanaRoot == null) return;
            try
            {
                if (normal.sqrMagnitude < 1e-8f) normal = -shotDir;
                KatanaSlashFX.HitFlash(cam, katanaRoot, point, normal.normalized, heavy);
            }
            catch (Exception ex) { LogOnce(ref loggedFlash, "KatanaSlashFX.HitFlash", ex); }
        }

        // -------------------- bits --------------------

        private static bool IsOwnPlayer(Collider col, Player player)
        {
            // True for any collider in the player's own transform hierarchy.
            return col != null && player != null && col.transform.IsChildOf(player.transform);
        }

        // Keep only the nearest collider per target - parts share one target and
        // must not deal double damage.
        private static void Offer(ITarget t, Collider col, Vector3 point, Vector3 normal, float score)
        {
            // Targets are matched by reference and the lowest score wins. Example: a part at score
            // 2 followed by another at 0.5 keeps the second collider, point and normal.
            for (int i = 0; i < candTargets.Count; i++)
            {
                if (!ReferenceEquals(candTargets[i], t)) continue;
                if (score < candScores[i])
                {
                    candColliders[i] = col; candPoints[i] = point; candNormals[i] = normal; candScores[i] = score;
                }
                return;
            }
            candTargets.Add(t); candColliders.Add(col); candPoints.Add(point); candNormals.Add(normal); candScores.Add(score);
        }

        /// <summary>
        /// Empties all five lists together so their indices stay aligned.
        /// </summary>
        private static void ClearCandidates()
        {
            candTargets.Clear(); candColliders.Clear(); candPoints.Clear(); candNormals.Clear(); candScores.Clear();
        }

        /// <summary>
        /// Projects p onto the segment and clamps to its ends. Example: from the origin along
        /// (10,0,0), the point (4,3,0) gives u 0.4 and (4,0,0); the point (-2,0,0) clamps to the
        /// start.
        /// </summary>
        private static Vector3 ClosestPointOnSegment(Vector3 a, Vector3 seg, float segLen, Vector3 p)
        {
            if (segLen < 0.0001f) return a;
            float u = Mathf.Clamp(Vector3.Dot(p - a, seg) / (segLen * segLen), 0f, 1f);
            return a + seg * u;
        }

        // -------------------- per-call strike state --------------------

        private struct StrikeMods
        {
            /// <summary>
            /// Modifiers built once by GetMods and passed by ref through every strike, so the
            /// counters in it (arc sources, harvest kills, the resonance-spread flag) build up
            /// across the whole call.
            /// </summary>
            public Gun gun;
            public Player player;
            public int move;
            public float damageMult;
            public float baseDamageMult;
            public float elementMult;
            public EffectType element;
            public float elementAmount;
            public float executeBonus;
            public float healOnKill;
            public bool runtimePrecision;
            public float lowHealthDecay;
            public EffectType chaosEffect;
            public float chaosAmount;
            public int chaosIndex;
            public ElementRiders riders;
            public bool secondary;
            public bool noArcs;
            public bool noMarks;
            public float resonanceBonus;
            public EffectType resonanceElement;
            public float resonanceSpreadScale;
            public bool resonanceSpread;
            public float flatBonus;
            public float abilityRefund;
            public int harvestChunks;
            public int harvestCoreKills;
            public int lightningTargets;
            public float lightningFraction;
            public int arcSources;
            public int thousandCuts;
            public float burstDamage;
            public int thousandCutsChain;
            public float shatterBonus;

            /// <summary>
            /// Scales the damage, then rebuilds the riders. The first element fills the damage's
            /// effect slot when it is empty, and the others become rider hits, so each call must be
            /// followed by the strike that uses these riders.
            /// </summary>
            public void ApplyTo(ref DamageData d)
            {
                d.damage *= damageMult;
                riders = default(ElementRiders);
                if (element != EffectType.None && elementAmount > 0f)
                    riders.Add(ref d, element, elementAmount);
                if (chaosEffect != EffectType.None && chaosAmount > 0f)
                    riders.Add(ref d, chaosEffect, chaosAmount);
                if (lowHealthDecay > 0f)
                    riders.Add(ref d, EffectType.Decay, lowHealthDecay);
            }

            /// <summary>
            /// Example: with an executeBonus of 0.5 on a target below 30% health, damage is
            /// multiplied by 1.5.
            /// </summary>
            public DamageData ForTarget(DamageData d, ITarget t)
            {
                if (executeBonus > 0f && HealthFraction(t) < 0.3f)
                    d.damage *= 1f + executeBonus;
                return d;
            }
        }

        /// <summary>
        /// Holds up to three extra elements that do not fit the damage's single effect slot.
        /// </summary>
        internal struct ElementRiders
        {
            public EffectType e0, e1, e2;
            public float a0, a1, a2;

            /// <summary>
            /// Repeats of an element add to the existing amount. A fourth distinct element is
            /// dropped. Example: on Fire damage, adding Electric fills e0, and adding Fire again
            /// raises the damage's own amount.
            /// </summary>
            public void Add(ref DamageData d, EffectType e, float a)
            {
                if (e == EffectType.None || !(a > 0f)) return;
                if (d.effect == EffectType.None) { d.effect = e; d.effectAmount = a; return; }
                if (d.effect == e) { d.effectAmount += a; return; }
                if (e0 == e) { a0 += a; return; }
                if (e1 == e) { a1 += a; return; }
                if (e2 == e) { a2 += a; return; }
                if (e0 == EffectType.None) { e0 = e; a0 = a; return; }
                if (e1 == EffectType.None) { e1 = e; a1 = a; return; }
                if (e2 == EffectType.None) { e2 = e; a2 = a; }
            }

            /// <summary>
            /// Applies each stored rider as its own zero-damage hit on the target.
            /// </summary>
            public void Hit(Gun gun, ITarget t, Vector3 point)
            {
                if (e0 != EffectType.None) ExtraEffectHit(gun, t, e0, a0, point, ref loggedChaos, "extra element");
                if (e1 != EffectType.None) ExtraEffectHit(gun, t, e1, a1, point, ref loggedChaos, "extra element");
                if (e2 != EffectType.None) ExtraEffectHit(gun, t, e2, a2, point, ref loggedDecay, "extra element");
            }
        }

        /// <summary>
        /// Classifies the outcome of one hit as no kill, a whole-enemy kill or a part break.
        /// </summary>
        internal struct KillWatch
        {
            public const int None = 0;
            public const int EnemyKill = 1;
            public const int PartBreak = 2;
            private const int EnemyTypeFlag = 1;

            private ITarget target;
            private EnemyCore parentCore;
            private bool aliveBefore;

            /// <summary>
            /// Records whether the target had health before the hit. For a non-core part it also
            /// records the enemy's living core, so Resolve can tell whether the hit killed the
            /// whole enemy.
            /// </summary>
            public static KillWatch Begin(ITarget t)
            {
                KillWatch w = new KillWatch { target = t, aliveBefore = HasHealthLeft(t) };
                try
                {
                    if (t is EnemyPart part && !(t is EnemyCore))
                    {
                        EnemyBrain brain = part.Brain;
                        EnemyCore core = brain != null ? brain.Core : null;
                        if (core != null && core.IsAlive && HasHealthLeft(core))
                            w.parentCore = core;
                    }
                }
                catch { w.parentCore = null; }
                return w;
            }

            public int Resolve(bool ok)
            {
                // Returns no kill unless the damage applied, the target had health before and it
                // is dead now.
                if (!ok || !aliveBefore || target == null || !IsDeadAfterHit(target)) return None;
                try
                {
                    if (target is EnemyCore) return EnemyKill;
                    if (target is EnemyPart)
                        return parentCore != null && IsDeadAfterHit(parentCore) ? EnemyKill : PartBreak;
                    if (target is UnityEngine.Object uo && uo == null) return PartBreak;
                    // A destroyed non-part counts as a break; otherwise the low bit of the
                    // target's Type decides.
                    return ((int)target.Type & EnemyTypeFlag) != 0 ? EnemyKill : PartBreak;
                }
                catch { return PartBreak; }
            }
        }
    }
}
