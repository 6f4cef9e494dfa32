/*
 * Runs the katana's extra combat mechanics from shared static state. These are delayed trail
 * explosions, area shockwaves and lightning strikes, guard damage reduction, a held move-speed
 * bonus, ability cooldown refunds, capped self-damage, and travelling sword waves with their own
 * arc-mesh visuals. Public entry points check their input and run inside try/catch blocks that log
 * each failure site once. Work that spans frames goes into the pending-trail list or the fixed
 * wave pool, and the hidden Runner is woken; its Update calls Tick and then TickCrescents each
 * frame and disables itself when both are empty. Each damage pass is wrapped in KatanaCombat's
 * BeginSecondary/EndSecondary batch, and its hits, kills and precision are then handed to Report.
 */
using System;
using System.Collections.Generic;
using AK.Wwise;
using UnityEngine;

namespace KatanaMod
{
    /// <summary>
    /// Every member is static, so all guns and callers share one trail queue, one wave pool, one
    /// set of scratch buffers and one hooked player per hook.
    /// </summary>
    internal static class KatanaMechanics
    {
        /// <summary>
        /// Capsule radius in metres around the trail segment that Explode uses for its overlap
        /// query.
        /// </summary>
        private const float TrailRadius = 1.6f;
        /// <summary>
        /// When the queue is full, QueueTrailExplosion drops the oldest entry (index 0) before
        /// adding, so the list never grows past its preallocated capacity.
        /// </summary>
        private const int MaxPending = 16;
        /// <summary>
        /// Explode spawns ceil(span / spacing) + 1 visuals clamped to 1..4: a 2 m trail gives
        /// ceil(0.67) + 1 = 2, and a 7 m trail gives ceil(2.33) + 1 = 4.
        /// </summary>
        private const int MaxTrailVisuals = 4;
        /// <summary>
        /// Metres of trail per extra explosion visual in Explode's count.
        /// </summary>
        private const float TrailVisualSpacing = 3f;

        /// <summary>
        /// Entries keep queue order, not fire order, because each has its own delay, so Tick scans
        /// the whole list every frame.
        /// </summary>
        private static readonly List<PendingTrail> pending = new List<PendingTrail>(MaxPending);

        /// <summary>
        /// Scratch buffer shared by Explode, AreaDamage, LaunchBlocked and CrescentDamage. Each
        /// reader nulls a slot as it consumes it, so no collider reference stays behind. A NonAlloc
        /// query fills at most 128 slots and ignores any further overlaps.
        /// </summary>
        private static readonly Collider[] colliderBuffer = new Collider[128];
        /// <summary>
        /// Dedupes ITargets within one query, because one enemy can own several colliders. Explode
        /// and AreaDamage clear it before and after use.
        /// </summary>
        private static readonly HashSet<ITarget> trailHit = new HashSet<ITarget>();

        /// <summary>
        /// Created lazily by EnsureRunner and kept across scene loads. A disabled runner is reused
        /// by enabling it again.
        /// </summary>
        private static Runner runner;
        /// <summary>
        /// One latch per failure site or group of sites, set by LogOnce. Sites that share a flag
        /// silence each other after the first error.
        /// </summary>
        private static bool loggedSelf;
        private static bool loggedQueue;
        private static bool loggedTrail;
        private static bool loggedRunner;
        private static bool loggedGuard;
        private static bool loggedMove;
        private static bool loggedRefund;
        private static bool loggedShock;
        private static bool loggedRaijin;
        private static bool loggedCrescent;
        private static bool loggedCrescentFx;
        private static bool loggedKill;

        /// <summary>
        /// Logs the first failure with its full exception and sets the flag. Every later failure at
        /// any site sharing that flag is dropped for the rest of the session.
        /// </summary>
        private static void LogOnce(ref bool flag, string where, Exception ex)
        {
            if (flag) return;
            flag = true;
            KatanaPlugin.Logger?.LogError(string.Format("[KatanaMechanics] {0} failed (further errors suppressed): {1}", where, ex));
        }

        /// <summary>
        /// Takes health from the owning player, capped so that the health left stays above 1 after
        /// the player's damage-taken multiplier is applied.
        /// </summary>
        public static void SelfDamage(Gun gun, float amount)
        {
            try
            {
                // The negated comparison also rejects NaN, since any comparison with NaN is false.
                // Zero, negative and infinite amounts return as well.
                if (gun == null || !(amount > 0f) || float.IsInfinity(amount)) return;

                Pigeon.Movement.Player player = gun.Player;
                // Only the local owner's living player is damaged; remote copies and dead players
                // are left alone.
                if (player == null || !player.IsOwner || !player.IsAlive) return;

                float health = player.Health;
                // At 1 hp or below there is no margin left, so nothing is taken.
                if (health <= 1f) return;

                // A NaN or infinite multiplier is treated as 1 so the cap below stays a finite
                // number.
                float taken = player.UpgradeVariables.damageTakenMultiplier;
                if (float.IsNaN(taken) || float.IsInfinity(taken)) taken = 1f;
                // Cap: the margin above 1 hp is divided by the multiplier, with a floor of 1.
                // Example: health 50 and multiplier 2 give (50 - 1) / 2 = 24.5. A multiplier below
                // 1 is read as 1, so it can only tighten the cap.
                amount = Mathf.Min(amount, (health - 1f) / Mathf.Max(1f, taken));
                if (amount <= 0f) return;

                // Sent as NonLethal, with the gun as source and the player's interpolated position
                // as hit point. The capped amount is divided by 0.04 before it goes into
                // DamageData.
                player.Damage(new DamageData(amount / 0.04f, DamageFlags.NonLethal),
                              gun, player.InterpolatedPosition);
            }
            catch (Exception ex) { LogOnce(ref loggedSelf, "SelfDamage", ex); }
        }

        /// <summary>
        /// Schedules an explosion along the segment from-to. It fires once Time.time reaches now +
        /// delay and is resolved by Explode on the runner's Tick.
        /// </summary>
        public static void QueueTrailExplosion(Gun gun, Vector3 from, Vector3 to, float damage, float delay)
        {
            try
            {
                // Only the gun's owner queues explosions. NaN, zero, negative and infinite damage
                // are refused.
                if (gun == null || !gun.IsOwner || !(damage > 0f) || float.IsInfinity(damage)) return;

                // Queue full: the oldest pending explosion is discarded, not the new one.
                if (pending.Count >= MaxPending) pending.RemoveAt(0);
                // The fire time is Time.time plus the delay, with NaN or negative delays read as
                // 0. A zero delay fires on the next runner Update.
                pending.Add(new PendingTrail
                {
                    gun = gun,
                    from = from,
                    to = to,
                    damage = damage,
                    at = Time.time + Mathf.Max(0f, float.IsNaN(delay) ? 0f : delay)
                });

                // The runner may have disabled itself when idle, so every queue call wakes it.
                EnsureRunner();
            }
            catch (Exception ex) { LogOnce(ref loggedQueue, "QueueTrailExplosion", ex); }
        }

        /// <summary>
        /// Makes sure the Runner exists and is enabled. If creation throws, runner stays null and
        /// the next call tries again, with the failure logged once.
        /// </summary>
        private static void EnsureRunner()
        {
            if (runner != null)
            {
                // Runner sets enabled = false when both queues are empty. Enabling it here
                // restarts the per-frame Update.
                if (!runner.enabled) runner.enabled = true;
                return;
            }

            try
            {
                // HideAndDontSave keeps the object out of the hierarchy and scene saves;
                // DontDestroyOnLoad keeps it, and the waves parented under it, alive across scene
                // changes.
                GameObject go = new GameObject("[Katana] mechanics") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(go);
                runner = go.AddComponent<Runner>();
            }
            catch (Exception ex) { LogOnce(ref loggedRunner, "runner creation", ex); }
        }

        /// <summary>
        /// Fires every entry whose time has come, in list order, within the same frame.
        /// </summary>
        private static void Tick()
        {
            if (pending.Count == 0) return;

            float now = Time.time;
            // Removing at i and then decrementing i keeps the index on the element that slid into
            // the freed slot, so no entry is skipped.
            for (int i = 0; i < pending.Count; i++)
            {
                // Entries not yet due stay in place for a later frame.
                if (pending[i].at > now) continue;
                PendingTrail p = pending[i];
                pending.RemoveAt(i);
                i--;
                // Explode runs after the removal, so an exception inside it cannot leave the entry
                // queued to fire again.
                Explode(p);
            }
        }

        /// <summary>
        /// Strikes each enemy in a capsule along the trail once, reports the batch as source 3,
        /// spreads explosion visuals along the segment and shakes the owner's camera.
        /// </summary>
        private static void Explode(PendingTrail p)
        {
            try
            {
                Gun gun = p.gun;
                // Ownership is checked again at fire time, not just when the explosion was queued,
                // because the delay separates the two.
                if (gun == null || !gun.IsOwner) return;

                Pigeon.Movement.Player player = gun.Player;

                KatanaStats stats = StatsOf(gun);
                // The element only colours the visuals. The damage data below carries
                // EffectType.None.
                EffectType effect = stats != null && stats.element != EffectType.None && stats.elementAmount > 0f
                    ? stats.element : EffectType.None;

                // TargetMultiplier1 and SkipHealthbar are set on every trail strike; the same
                // DamageData is reused for every target.
                DamageData data = new DamageData(p.damage, EffectType.None, 0f,
                    DamageFlags.TargetMultiplier1 | DamageFlags.SkipHealthbar);

                int hits = 0;
                int kills = 0;
                // area is shared with AreaDamage, so it is cleared before this batch and again
                // after it.
                area.Clear();
                KatanaCombat.SecondaryState ss = KatanaCombat.SecondaryState.New;
                // Opens the batch that SecondaryStrike calls join. EndSecondary below closes it
                // and returns its precision count.
                KatanaCombat.BeginSecondary(gun, KatanaCombat.SecondaryFx.Area, 1f, -1, ref ss);
                int precision = 0;
                Vector3 delta = p.to - p.from;
                float span = delta.magnitude;

                trailHit.Clear();
                int mask = Global.GetDamageLayerMask(TargetType.Enemy);
                // Only colliders on the enemy damage layers are returned, up to the 128-slot
                // buffer.
                int n = Physics.OverlapCapsuleNonAlloc(p.from, p.to, TrailRadius, colliderBuffer, mask);
                int enemiesHit = 0;
                for (int i = 0; i < n; i++)
                {
                    Collider hit = colliderBuffer[i];
                    // The slot is cleared as soon as it is read, so later queries never see this
                    // collider.
                    colliderBuffer[i] = null;
                    if (hit == null) continue;

                    try
                    {
                        ITarget target = IDamageSource.GetTarget(hit);
                        // Targets that fail KatanaCombat's validity check or are not enemies are
                        // skipped before dedupe.
                        if (!KatanaCombat.IsValidTarget(target) || !target.SharesType(TargetType.Enemy)) continue;
                        // A second collider of an enemy already struck by this trail is ignored.
                        if (!trailHit.Add(target)) continue;

                        // Projects the collider's centre onto the trail and clamps it to the ends.
                        // Example: from (0,0,0), to (10,0,0), centre (3,2,0) gives t = 30 / 100 =
                        // 0.3, so the point is (3,0,0). A trail shorter than 0.0001 m uses its
                        // start point.
                        Vector3 onSegment = span > 0.0001f
                            ? p.from + delta * Mathf.Clamp01(Vector3.Dot(hit.bounds.center - p.from, delta) / (span * span))
                            : p.from;
                        // The impact is the point on the collider's bounds nearest that projected
                        // point, so it sits on the enemy's surface facing the trail.
                        Vector3 impact = hit.bounds.ClosestPoint(onSegment);

                        int outcome = KatanaCombat.SecondaryStrike(target, hit, impact, data,
                            false, Vector3.zero);
                        // A negative outcome means the strike did not land; it is not counted at
                        // all.
                        if (outcome < 0) continue;

                        enemiesHit++;
                        // hits counts distinct KeyOf keys while enemiesHit counts distinct
                        // ITargets, so two targets sharing one key add one hit. An outcome of 1
                        // also counts as a kill.
                        if (area.Add(KatanaCombat.KeyOf(target))) hits++;
                        if (outcome == 1) kills++;
                    }
                    catch (Exception exTarget) { LogOnce(ref loggedTrail, "trail target", exTarget); }
                }

                // The batch is closed before the shared sets are cleared and the result reported.
                precision = KatanaCombat.EndSecondary(ref ss);
                trailHit.Clear();
                area.Clear();
                Report(gun, 3, hits, kills, precision);

                GameManager gm = GameManager.Instance;
                if (gm != null)
                {
                    // For a zero-length trail this gives ceil(0) + 1 = 1 visual.
                    int visuals = Mathf.Clamp(Mathf.CeilToInt(span / TrailVisualSpacing) + 1, 1, MaxTrailVisuals);
                    float radius = 2f;
                    for (int i = 0; i < visuals; i++)
                    {
                        // Visuals are spread evenly from the start to the end: 4 visuals sit at t
                        // = 0, 1/3, 2/3 and 1, and a single visual sits at the midpoint.
                        float t = visuals == 1 ? 0.5f : (float)i / (float)(visuals - 1);
                        Vector3 pos = p.from + delta * t;
                        // A host broadcasts straight to clients; a client asks the server to do
                        // so.
                        if (gm.IsServer) gm.SpawnExplosionVisual_ClientRpc(pos, radius, effect);
                        else gm.SpawnExplosionVisual_ServerRpc(pos, radius, effect);
                    }
                }

                if (player != null && player.PlayerLook != null)
                {
                    // The shake is stronger when at least one enemy was struck.
                    float shake = enemiesHit > 0 ? 0.9f : 0.5f;
                    player.PlayerLook.ShakeTranslateMin(shake);
                    player.PlayerLook.ShakeRotationMin(shake);
                }

                KatanaPlugin.Verbose(string.Format("[Katana] Issen trail exploded: {0} hit(s), {1:0.#} dmg",
                    enemiesHit, p.damage));
            }
            catch (Exception ex) { LogOnce(ref loggedTrail, "trail explosion", ex); }
        }

        // ---------- shared helpers ----------

        private static float Sane(float v, float fallback)
        {
            // Replaces NaN and ±infinity with the fallback; every finite value passes through
            // unchanged.
            return !float.IsNaN(v) && !float.IsInfinity(v) ? v : fallback;
        }

        private static float ElementMult(KatanaStats s)
        {
            // No stats gives 1. A negative stat is raised to 0, which LightningStrike treats as no
            // shock.
            return s != null ? Mathf.Max(0f, Sane(s.elementAmountMult, 1f)) : 1f;
        }

        /// <summary>
        /// Returns null when the gun has no KatanaBehaviour. Every caller checks for null before
        /// reading stats.
        /// </summary>
        private static KatanaStats StatsOf(Gun gun)
        {
            KatanaBehaviour b;
            return KatanaBehaviour.TryGet(gun, out b) && b != null ? b.Stats : null;
        }

        /// <summary>Cooldown handed back per ability hit. 0 = mechanic off (the default).
        /// Bad sentinel data reads as 0 — a corrupt stat can never produce a runaway refund.</summary>
        private static float RefundSeconds(Gun gun)
        {
            KatanaStats s = StatsOf(gun);
            return s != null ? Mathf.Max(0f, Sane(s.abilityRefundSeconds, 0f)) : 0f;
        }

        /// <summary>Feed a secondary's outcome to the kill counter / combo high score. Always clears the
        /// precision latch so a secondary cannot leak its hits into a later strike.</summary>
        private static void Report(Gun gun, int source, int hits, int kills, int precision)
        {
            // The precision count is exposed through KatanaCombat only while OnSecondaryResult
            // runs. The finally resets it even if that call throws.
            try
            {
                KatanaCombat.LastSecondaryPrecisionHits = precision;
                KatanaBehaviour.OnSecondaryResult(gun, source, hits, kills);
            }
            catch (Exception ex) { LogOnce(ref loggedKill, "secondary result", ex); }
            finally { KatanaCombat.LastSecondaryPrecisionHits = 0; }
        }

        /// <summary>
        /// Same host-or-client choice as Explode: the host sends a client RPC, a client sends a
        /// server RPC. It does nothing without a GameManager.
        /// </summary>
        private static void SendExplosionVisual(Vector3 pos, float radius, EffectType effect)
        {
            GameManager gm = GameManager.Instance;
            if (gm == null) return;
            if (gm.IsServer) gm.SpawnExplosionVisual_ClientRpc(pos, radius, effect);
            else gm.SpawnExplosionVisual_ServerRpc(pos, radius, effect);
        }

        /// <summary>
        /// Shakes both camera translation and rotation by the same amount. A null player or look
        /// skips it.
        /// </summary>
        private static void Shake(Pigeon.Movement.Player player, float amount)
        {
            Pigeon.Movement.PlayerLook look = player != null ? player.PlayerLook : null;
            if (look == null) return;
            look.ShakeTranslateMin(amount);
            look.ShakeRotationMin(amount);
        }

        // ---------- block: damage taken while owning and blocking ----------

        public static bool GuardActive;
        /// <summary>
        /// The one player whose OnBeforeTakeDamage currently carries guardHandler. Moving the hook
        /// to another player unsubscribes this one first.
        /// </summary>
        private static Pigeon.Movement.Player guardHookPlayer;
        /// <summary>
        /// The delegate is cached once so that -= removes exactly the instance that += added.
        /// </summary>
        private static RefAction<DamageData, IDamageSource> guardHandler;

        /// <summary>
        /// Moves the damage hook onto the given owner player. A call with the already-hooked player
        /// does nothing, so calling it every frame costs little.
        /// </summary>
        private static void EnsureGuardHook(Pigeon.Movement.Player player)
        {
            try
            {
                if (player == null || !player.IsOwner) return;
                if (guardHookPlayer == player) return;
                if (guardHandler == null) guardHandler = OnBeforeTakeDamage;
                // The previous player's subscription is removed before the new one is added, so
                // only one player is ever hooked.
                if (guardHookPlayer != null) guardHookPlayer.OnBeforeTakeDamage -= guardHandler;
                guardHookPlayer = player;
                player.OnBeforeTakeDamage += guardHandler;
            }
            catch (Exception ex) { LogOnce(ref loggedGuard, "guard hook", ex); }
        }

        /// <summary>
        /// Scales incoming damage on the hooked player while GuardActive is set and the local
        /// katana carries a positive guard reduction.
        /// </summary>
        private static void OnBeforeTakeDamage(ref DamageData data, ref IDamageSource source)
        {
            try
            {
                // GuardActive is a public flag set elsewhere; with it false, damage passes through
                // unchanged.
                if (!GuardActive) return;

                KatanaBehaviour guard = KatanaBehaviour.LocalActive;
                if (guard == null || guard.Stats == null) return;
                // A NaN or infinite reduction reads as 0, and the next line then leaves the damage
                // untouched.
                float reduction = Sane(guard.Stats.guardDamageReduction, 0f);
                if (!(reduction > 0f)) return;

                Pigeon.Movement.Player player = guardHookPlayer;
                Gun gun = guard.Gun;
                if (gun == null || player == null || gun.Player != player) return; // only hits this katana blocks

                // Damage the player deals to itself is never reduced. This covers the player as
                // source, any gun the player holds, and any source whose base is the player, such
                // as SelfDamage.
                if (source != null)
                {
                    if (source == (IDamageSource)player) return;
                    Gun g = source as Gun;
                    if (g != null && g.Player == player) return;
                    if (source.GetBase() == player) return;
                }

                // Example: reduction 0.2 multiplies damage by 0.8, while 0.5 is capped at 0.35 and
                // multiplies by 0.65.
                data.damage *= 1f - Mathf.Min(reduction, 0.35f); // capped: a kit stat can never be invincibility
            }
            catch (Exception ex) { LogOnce(ref loggedGuard, "guard damage reduction", ex); }
        }

        // ---------- move speed while blocking / charging ----------

        private static Pigeon.Movement.Player moveHookPlayer;
        /// <summary>
        /// Cached so UnhookMove can remove the same delegate instance that was added.
        /// </summary>
        private static RefAction<float> moveHandler;
        /// <summary>
        /// The bonus fraction, 0..1, read by ModifyMoveSpeed each time the game sets movement
        /// speed.
        /// </summary>
        private static float heldMoveBonus;

        /// <summary>
        /// Sets the held-speed bonus and hooks OnSetMovementSpeed on the owner while the bonus is
        /// positive. Example: 0.3 makes speed × 1.3. It also moves the guard damage hook onto this
        /// player.
        /// </summary>
        public static void SetHeldMoveSpeed(Pigeon.Movement.Player player, float bonus)
        {
            EnsureGuardHook(player);

            try
            {
                // NaN and infinity become 0, and the value is clamped to 0..1, so the speed can at
                // most double.
                bonus = Mathf.Clamp(Sane(bonus, 0f), 0f, 1f);
                // Stored before the hook checks, so a repeat call for an already-hooked player
                // still updates the bonus.
                heldMoveBonus = bonus;

                if (bonus > 0f && player != null && player.IsOwner)
                {
                    // Already hooked on this player: the handler reads heldMoveBonus live, so
                    // nothing else is needed.
                    if (moveHookPlayer == player) return;
                    // Any earlier player is unhooked first, so at most one player carries the move
                    // handler.
                    UnhookMove();
                    if (moveHandler == null) moveHandler = ModifyMoveSpeed;
                    player.OnSetMovementSpeed += moveHandler;
                    moveHookPlayer = player;
                }
                else UnhookMove();
            }
            catch (Exception ex) { LogOnce(ref loggedMove, "held move speed", ex); }
        }

        /// <summary>
        /// The field is cleared before unsubscribing, so the handler is never left recorded on a
        /// player it was removed from.
        /// </summary>
        private static void UnhookMove()
        {
            Pigeon.Movement.Player old = moveHookPlayer;
            moveHookPlayer = null;
            if (old != null && moveHandler != null) old.OnSetMovementSpeed -= moveHandler;
        }

        /// <summary>
        /// The bonus is applied only while a local katana is active. A bonus left over from an
        /// unequipped katana therefore has no effect.
        /// </summary>
        private static void ModifyMoveSpeed(ref float speed)
        {
            if (heldMoveBonus > 0f && KatanaBehaviour.LocalActive != null)
                speed = speed * (1f + heldMoveBonus);
        }

        // ---------- ability refund ----------

        private static float lastCoreKillRefund = -100f;

        /// <summary>
        /// Refund for a kill, throttled to one per 0.5 s across all guns. The -100 starting time
        /// lets the first call through.
        /// </summary>
        internal static void CoreKillRefund(Gun gun, float seconds)
        {
            if (!(seconds > 0f) || gun == null) return;

            float now = Time.time;
            if (now - lastCoreKillRefund < 0.5f) return;
            // The time is stored before RefundAbility runs its own checks, so a refund it rejects
            // still uses up the 0.5 s window.
            lastCoreKillRefund = now;
            RefundAbility(gun, seconds);
        }

        /// <summary>
        /// Converts seconds into a fraction of the throwable ability's recharge duration and adds
        /// that charge. Example: a 2 s refund on an 8 s recharge adds 0.25.
        /// </summary>
        public static void RefundAbility(Gun gun, float seconds)
        {
            try
            {
                if (gun == null || !(seconds > 0f) || float.IsInfinity(seconds)) return;

                Pigeon.Movement.Player player = gun.Player;
                if (player == null || !player.IsOwner) return;

                IGear[] gear = player.Gear;
                // The player's gear array must have more than three slots before the throwable is
                // read.
                if (gear == null || gear.Length <= 3) return;

                IGear throwable = player.ThrowableGear;
                UnityEngine.Object unityGear = throwable as UnityEngine.Object;
                // A reference that is non-null in C# but equal to null under Unity's operator
                // points to a destroyed object, so the refund stops here.
                if ((object)unityGear != null && unityGear == null) return; // destroyed gear

                IActivatedAbility ability = throwable as IActivatedAbility;
                if (ability == null) return;

                float recharge = ability.CooldownData.rechargeDuration;
                // A zero, negative or NaN recharge duration would make the division meaningless,
                // so it returns.
                if (!(recharge > 0f)) return;

                ability.AddCharge(seconds / recharge);
                KatanaPlugin.Verbose(string.Format("[Katana] ability refund {0:0.##}s", seconds));
            }
            catch (Exception ex) { LogOnce(ref loggedRefund, "RefundAbility", ex); }
        }

        // ---------- shockwave / lightning ----------

        public const float AreaTriggerCooldown = 1f;

        /// <summary>
        /// Keys from KatanaCombat.KeyOf, shared by Explode and AreaDamage to count distinct enemies
        /// and grant knockback once per key.
        /// </summary>
        private static readonly HashSet<object> area = new HashSet<object>();
        /// <summary>
        /// Fork endpoints for LightningStrike. AreaDamage fills unused slots with NaN in x, which
        /// marks them empty.
        /// </summary>
        private static readonly Vector3[] boltTargets = new Vector3[3];
        /// <summary>
        /// Starts far in the past so the first shockwave passes the one-second cooldown.
        /// </summary>
        private static float lastShockwaveTime = -100f;
        /// <summary>
        /// Time of the last Raijin strike; with turbo, the cooldown is measured from the strike
        /// before it instead.
        /// </summary>
        private static float raijinLastTime = -100f;
        private static float raijinPrevTime = -100f;

        /// <summary>
        /// Fires one area hit around a point, on a one-second cooldown shared by all guns. It
        /// reports as source 1.
        /// </summary>
        public static void Shockwave(Gun gun, Vector3 center, float damage)
        {
            try
            {
                if (gun == null || !gun.IsOwner || !(damage > 0f) || float.IsInfinity(damage)) return;

                float now = Time.time;
                // A call during the cooldown is dropped, not delayed, and does not move the
                // timestamp.
                if (now - lastShockwaveTime < AreaTriggerCooldown)
                {
                    KatanaPlugin.Verbose("[Katana] shockwave on internal cooldown");
                    return;
                }
                lastShockwaveTime = now;

                Pigeon.Movement.Player player = gun.Player;
                // The sphere centre is raised 0.9 m so it covers enemy bodies rather than the
                // floor.
                Vector3 at = center + Vector3.up * 0.9f;
                DamageData data = new DamageData(damage, EffectType.None, 0f, DamageFlags.TargetMultiplier1);

                int hits, kills, precision;
                // Radius 3.5 m and knockback 6; no fork points are collected.
                int struck = AreaDamage(gun, at, 3.5f, data, 6f, null, out hits, out kills, out precision);
                Report(gun, 1, hits, kills, precision);

                // The visual radius is 1.25 times the 3.5 m damage radius.
                SendExplosionVisual(center + Vector3.up * 0.4f, 4.375f, EffectType.None);
                Shake(player, struck > 0 ? 1f : 0.6f);

                KatanaPlugin.Verbose(string.Format("[Katana] shockwave: {0} hit(s), {1:0.#} dmg", struck, damage));
            }
            catch (Exception ex) { LogOnce(ref loggedShock, "Shockwave", ex); }
        }

        /// <summary>
        /// Lightning area hit with optional shock effect. It draws a bolt from the sky, forks to up
        /// to three struck enemies, and reports as source 2.
        /// </summary>
        public static void LightningStrike(Gun gun, Vector3 center, float damage)
        {
            try
            {
                if (gun == null || !gun.IsOwner || !(damage > 0f) || float.IsInfinity(damage)) return;

                float now = Time.time;
                KatanaStats stats = StatsOf(gun);
                // With turbo, the cooldown is measured from the strike before last, so two strikes
                // may land within a second. Trace from idle: t = 0 passes, t = 0.3 passes (checked
                // against -100), t = 0.6 is blocked (checked against 0), t = 1.0 passes.
                float last = stats != null && stats.raijinTurbo > 0 ? raijinPrevTime : raijinLastTime;
                if (now - last < AreaTriggerCooldown)
                {
                    KatanaPlugin.Verbose("[Katana] Raijin on internal cooldown");
                    return;
                }
                // Shifts the history only on a strike that passed, so blocked calls never push the
                // window forward.
                raijinPrevTime = raijinLastTime;
                raijinLastTime = now;

                Pigeon.Movement.Player player = gun.Player;
                // Shock build-up is 10 × the element amount multiplier. With a multiplier of 0,
                // the plain non-element DamageData is used.
                float shockAmount = 10f * ElementMult(stats);
                DamageData data = shockAmount > 0f
                    ? new DamageData(damage, EffectType.Shock, shockAmount, DamageFlags.TargetMultiplier1)
                    : new DamageData(damage, EffectType.None, 0f, DamageFlags.TargetMultiplier1);

                int forks = 0;
                int hits, kills, precision;
                // Radius 4 m, light knockback 1.5; boltTargets receives the healthbar positions of
                // the first distinct enemies struck.
                int struck = AreaDamage(gun, center + Vector3.up * 0.9f, 4f, data, 1.5f, boltTargets,
                    out hits, out kills, out precision);
                Report(gun, 2, hits, kills, precision);

                GameManager gm = GameManager.Instance;
                if (gm != null)
                {
                    Vector3 sky = center + Vector3.up * 12f;
                    gm.SpawnLightningEffect_Rpc(sky, center);
                    // Forks are limited by both the three slots and the distinct-enemy count, and
                    // NaN slots are skipped.
                    for (int i = 0; i < boltTargets.Length && i < hits; i++)
                    {
                        if (float.IsNaN(boltTargets[i].x)) continue;
                        gm.SpawnLightningEffect_Rpc(center + Vector3.up * 1.2f, boltTargets[i]);
                        forks++;
                    }
                }

                SendExplosionVisual(center + Vector3.up * 0.3f, 4f, EffectType.Shock);
                Shake(player, 1.2f);
                // A short controller rumble accompanies the strike.
                Rumble.TimedPulse(5f, 5f, 0.12f);

                KatanaPlugin.Verbose(string.Format("[Katana] Raijin: {0} hit(s), {1} fork(s), {2:0.#} dmg",
                    struck, forks, damage));
            }
            catch (Exception ex) { LogOnce(ref loggedRaijin, "LightningStrike", ex); }
        }

        /// <summary>Strikes every enemy inside the sphere once. Returns the strikes landed; enemiesHit
        /// counts distinct enemies, firstPoints (optional) receives their healthbar positions.</summary>
        private static int AreaDamage(Gun gun, Vector3 center, float radius, DamageData data, float knockback,
                                      Vector3[] firstPoints, out int enemiesHit, out int enemyKills, out int precision)
        {
            // struck counts landed strikes per distinct ITarget, and unique counts first strikes
            // per KeyOf key. They differ only when two targets share a key.
            int struck = 0;
            int unique = 0;
            int points = 0;
            enemyKills = 0;
            precision = 0;

            KatanaCombat.SecondaryState ss = KatanaCombat.SecondaryState.New;
            // Each call opens its own batch; the finally below always closes it, even if the query
            // throws.
            KatanaCombat.BeginSecondary(gun, KatanaCombat.SecondaryFx.Area, 1f, -1, ref ss);

            if (firstPoints != null)
            {
                // Every slot is marked empty first, so a caller can tell how many points were
                // filled by checking x for NaN.
                for (int i = 0; i < firstPoints.Length; i++)
                    firstPoints[i] = new Vector3(float.NaN, 0f, 0f);
            }

            // Both shared sets are cleared on entry and again in the finally, so keys from another
            // caller never carry over.
            trailHit.Clear();
            area.Clear();
            try
            {
                int mask = Global.GetDamageLayerMask(TargetType.Enemy);
                int n = Physics.OverlapSphereNonAlloc(center, radius, colliderBuffer, mask);
                for (int i = 0; i < n; i++)
                {
                    Collider hit = colliderBuffer[i];
                    colliderBuffer[i] = null;
                    if (hit == null) continue;

                    try
                    {
                        ITarget target = IDamageSource.GetTarget(hit);
                        if (!KatanaCombat.IsValidTarget(target) || !target.SharesType(TargetType.Enemy)) continue;
                        if (!trailHit.Add(target)) continue;

                        // The impact is the point on the collider's bounds nearest the sphere
                        // centre.
                        Vector3 impact = hit.bounds.ClosestPoint(center);
                        object key = KatanaCombat.KeyOf(target);
                        bool first = area.Add(key);
                        // Only the first strike on a key gets a push, and only with positive
                        // knockback.
                        bool push = first && knockback > 0f;
                        Vector3 force = Vector3.zero;
                        if (push)
                        {
                            // The push is horizontal, away from the centre, plus an upward 40 %.
                            // Example: knockback 6 gives a 6 outward and 2.4 up. An enemy exactly
                            // at the centre is pushed along world forward.
                            Vector3 away = impact - center;
                            away.y = 0f;
                            away = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.forward;
                            force = away * knockback + Vector3.up * (knockback * 0.4f);
                        }

                        // No collider is passed here, unlike Explode and CrescentDamage.
                        int outcome = KatanaCombat.SecondaryStrike(target, null, impact, data, push, force);
                        if (outcome < 0) continue;

                        struck++;
                        if (first)
                        {
                            unique++;
                            // Points are written in strike order until firstPoints is full; later
                            // enemies are struck but get no fork.
                            if (firstPoints != null && points < firstPoints.Length)
                                firstPoints[points++] = KatanaCombat.SafeHealthbarPosition(target, impact);
                        }
                        if (outcome == 1) enemyKills++;
                    }
                    catch (Exception exTarget) { LogOnce(ref loggedShock, "area target", exTarget); }
                }
            }
            finally
            {
                // Precision comes from the batch close in the finally, so it is set even when the
                // loop exits early.
                precision = KatanaCombat.EndSecondary(ref ss);
                trailHit.Clear();
                area.Clear();
            }

            enemiesHit = unique;
            return struck;
        }

        // ---------- sword wave: invisible slashfx projectile ----------

        private const int MaxCrescents = 14; // wave(s) in flight at once (combo + fan + turbo volleys)
        /// <summary>
        /// Fixed pool of wave objects. Slots are created on first use and reused; they are never
        /// destroyed.
        /// </summary>
        private static readonly Crescent[] crescents = new Crescent[MaxCrescents];

        private const int GhostCount = 3;          // trailing echoes following the head
        private const float GhostGap = 0.5f;       // metres between each echo and the one ahead
        private static readonly float[] GhostAlpha = { 0.5f, 0.3f, 0.15f };
        private static readonly float[] GhostScale = { 0.93f, 0.85f, 0.77f }; // each echo a touch smaller
        /// <summary>
        /// Seconds for the mesh wave to fade in, and the base seconds it takes to fade once
        /// stopped.
        /// </summary>
        private const float CrescentFadeIn = 0.03f;
        private const float CrescentFadeOut = 0.12f;
        /// <summary>
        /// Seconds the visual takes to grow from its start span to its full span.
        /// </summary>
        private const float CrescentGrowTime = 0.16f;
        /// <summary>
        /// Spans are uniform local scales of the arc mesh; the end span is not read in this class.
        /// </summary>
        private const float CrescentStartSpan = 0.5f;
        private const float CrescentFullSpan = 2.2f;
        private const float CrescentEndSpan = 2.45f;
        /// <summary>
        /// The mesh is drawn this many metres ahead of the wave's logical position.
        /// </summary>
        private const float CrescentVisualLead = 0.2f;
        /// <summary>
        /// Seconds over which the visual slides from the blade to the aim line.
        /// </summary>
        private const float BladeOffsetTime = 0.12f;
        /// <summary>
        /// Sphere radius in metres for the wall probes in LaunchBlocked and WorldHit.
        /// </summary>
        private const float CrescentWorldProbe = 0.12f;
        /// <summary>
        /// Arc divisions in BuildArcMesh; each mesh has 23 vertex columns.
        /// </summary>
        private const int ArcSegments = 22;
        /// <summary>
        /// Sphere-cast results for WorldHit; at most 16 hits per step are examined.
        /// </summary>
        private static readonly RaycastHit[] rayBuffer = new RaycastHit[16];
        /// <summary>
        /// The four cr lists are index-aligned: entry i of each describes one candidate key in
        /// CrescentDamage.
        /// </summary>
        private static readonly List<ITarget> crTargets = new List<ITarget>(16);
        private static readonly List<object> crKeys = new List<object>(16);
        private static readonly List<Collider> crCols = new List<Collider>(16);
        private static readonly List<float> crDist = new List<float>(16);
        /// <summary>
        /// Last attack-group id handed out; 0 is never returned.
        /// </summary>
        private static int nextCrescentGroup;
        /// <summary>
        /// Count of active pool slots. TickCrescents returns early at 0, and Runner disables itself
        /// when this and the trail queue are both empty.
        /// </summary>
        private static int activeCrescents;

        /// <summary>
        /// Shared arc meshes and material, built once by EnsureCrescentFx and used by every wave.
        /// </summary>
        private static Mesh coreMesh;
        private static Mesh glowMesh;
        private static Material crescentMat;
        /// <summary>
        /// Set on the first setup attempt, so a failed setup is not retried and later waves fly
        /// without a visual.
        /// </summary>
        private static bool crescentFxTried;
        /// <summary>
        /// A single property block reused for every renderer by SetColor.
        /// </summary>
        private static MaterialPropertyBlock crescentMpb;
        private static int colorId;
        private static int baseColorId;
        private static int rendererColorId;
        private static bool loggedLaunch;
        private static bool loggedEnd;
        private static bool loggedBlocked;
        private static bool loggedFallback;
        /// <summary>
        /// Tried in order by MakeCrescentMaterial; the first supported shader wins.
        /// </summary>
        private static readonly string[] CrescentShaders =
            { "Sprites/Default", "Universal Render Pipeline/Particles/Unlit", "Universal Render Pipeline/Unlit" };

        /// <summary>
        /// Vertex colours captured from the shared meshes after they are built; WriteRainbow keeps
        /// their alphas.
        /// </summary>
        private static Color32[] coreBaseColors;
        private static Color32[] glowBaseColors;
        /// <summary>
        /// Reusable arrays, the same length as the base colours, that WriteRainbow fills before
        /// assigning them to a wave's own mesh.
        /// </summary>
        private static Color32[] coreScratch;
        private static Color32[] glowScratch;
        /// <summary>
        /// Row counts must match the length of the row arrays passed to BuildArcMesh, which are 4
        /// and 5.
        /// </summary>
        private const int CoreRows = 4;
        private const int GlowRows = 5;

        /// <summary>
        /// Multiplies a wave's element share when the kit has crescent turbo: 1.8 becomes 2.7 on a
        /// move-2 wave.
        /// </summary>
        public const float CrescentTurboElementBonus = 1.5f;
        /// <summary>
        /// Launch whooshes closer than 0.05 s apart are merged, separately for local and remote
        /// waves.
        /// </summary>
        private static float lastWhoosh = -100f;
        private static float lastRemoteWhoosh = -100f;
        private static bool loggedRemoteLaunch;

        /// <summary>Next attack-group id for a volley of waves; wraps back to 1.</summary>
        public static int NewCrescentGroup()
        {
            // Counts 1, 2, … up to 1000000 and then wraps to 1, so a returned id is never 0, the
            // lone-wave value.
            nextCrescentGroup = nextCrescentGroup >= 1000000 ? 1 : nextCrescentGroup + 1;
            return nextCrescentGroup;
        }

        /// <summary>Exempts a struck object from every wave of the same attack group, so a struck enemy
        /// takes one hit per volley. Lone waves (group 0) never match anything.</summary>
        private static bool GroupHit(Crescent c, object key)
        {
            // Lone waves never share hits, so only their own hit set applies.
            if (c.group <= 0) return false;

            for (int i = 0; i < crescents.Length; i++)
            {
                Crescent o = crescents[i];
                // Only other active local waves in the same group are checked; remote waves deal
                // no damage and are ignored.
                if (o == null || o == c || !o.active || o.remote || o.group != c.group) continue;
                if (o.hit.Contains(key)) return true;
            }

            return false;
        }

        /// <summary>Wave size per move kind: a turbo swing casts a bigger slash. 1 keeps the default.</summary>
        private static float WaveSize(int move)
        {
            // Move 2 is the turbo swing; every other move keeps size 1.
            return move == 2 ? 1.5f : 1f;
        }

        /// <summary>Tint used when a wave has no theme — the per-element palette.</summary>
        private static Color WaveTint(EffectType e)
        {
            // The default arm covers EffectType.None and any element not listed.
            switch (e)
            {
                case EffectType.Burning: return new Color(1.0f, 0.52f, 0.12f);
                case EffectType.Shock: return new Color(0.30f, 0.88f, 1.0f);
                case EffectType.Poison: return new Color(0.55f, 1.0f, 0.15f);
                case EffectType.Freeze: return new Color(0.72f, 0.32f, 1.0f);
                case EffectType.Luminous: return new Color(0.40f, 0.62f, 1.0f);
                default: return new Color(0.15f, 1.0f, 0.68f);
            }
        }

        /// <summary>Launches the sword wave in the direction the player was aiming; a wall stops it.
        /// rollDegrees tilts the slash. The move is derived from the element multiplier and roll.</summary>
        public static void LaunchCrescent(Gun gun, Vector3 origin, Vector3 dir,
                                          float damage, float elementMultiplier, float rollDegrees)
        {
            // Move -1 makes the full overload derive the move from element multiplier and roll.
            LaunchCrescent(gun, origin, dir, damage, elementMultiplier, rollDegrees, -1);
        }

        /// <summary>Move-aware overload (see the six-arg one for the shared contract).</summary>
        public static void LaunchCrescent(Gun gun, Vector3 origin, Vector3 dir,
                                          float damage, float elementMultiplier, float rollDegrees, int move)
        {
            // Group 0 launches a lone wave.
            LaunchCrescent(gun, origin, dir, damage, elementMultiplier, rollDegrees, move, 0);
        }

        /// <summary>Grouped overload: waves sharing a positive non-zero `group` share one per-target
        /// hit set, so a stacked combo volley strikes a struck enemy once instead of once per wave.
        /// 0 / negative keeps the lone, ungrouped wave.</summary>
        public static void LaunchCrescent(Gun gun, Vector3 origin, Vector3 dir,
                                          float damage, float elementMultiplier, float rollDegrees,
                                          int move, int group)
        {
            try
            {
                // Only the owner launches damaging waves; invalid damage is refused.
                if (gun == null || !gun.IsOwner || !(damage > 0f) || float.IsInfinity(damage)) return;
                // A NaN origin or direction, or a direction too short to normalise, is refused
                // before any pool slot is taken.
                if (float.IsNaN(origin.x) || float.IsNaN(dir.x) || dir.sqrMagnitude < 1e-6f) return;
                dir.Normalize();

                KatanaStats stats = StatsOf(gun);
                EffectType element = stats != null ? stats.element : EffectType.None;
                float elemMult = Sane(elementMultiplier, 0f);
                float roll = Sane(rollDegrees, 0f);
                // Derived move: an element multiplier of 1.782 or more, or a roll within 1° of
                // ±90°, gives move 2. Example: roll -89.5 gives |89.5 - 90| = 0.5 < 1, so move 2.
                if (move < 0)
                    move = (elemMult >= 1.782f) || Mathf.Abs(Mathf.Abs(roll) - 90f) < 1f ? 2 : 0;

                // Element share passed to BeginSecondary: 1 normally, 1.8 on move 2, and ×1.5 more
                // with turbo.
                float share = move == 2 ? 1.8f : 1f;
                if (stats != null && stats.crescentTurbo > 0) share *= CrescentTurboElementBonus;
                // The SlashFX wave and the net message carry the element only when the kit has an
                // element with a positive amount.
                bool elemental = stats != null && element != EffectType.None && stats.elementAmount > 0f;

                // With all slots in flight this recycles one, so a local launch never fails for
                // lack of room.
                Crescent c = AcquireCrescent();
                if (c == null) return;
                // A recycled wave that is still active reports its hits and kills before its
                // fields are overwritten.
                if (c.active) ReportCrescent(c);
                StopWaveFx(c, c.pos);

                c.gun = gun;
                c.pos = origin;
                c.dir = dir;
                // When aiming within about 11° of straight up or down, world forward becomes the
                // up hint, because LookRotation degenerates when forward and up align.
                Vector3 longGlobal = Mathf.Abs(Vector3.Dot(dir, Vector3.up)) > 0.98f ? Vector3.forward : Vector3.up;
                // The roll turns the slash around its own flight axis.
                c.rot = Quaternion.LookRotation(dir, longGlobal) * Quaternion.Euler(0f, 0f, Sane(rollDegrees, 0f));
                c.bladeOffset = BladeOffset(gun, origin, dir);
                c.tint = WaveTint(element);
                c.theme = KatanaSlashThemes.Get(gun);
                c.seed = UnityEngine.Random.value * 100f;
                c.traveled = 0f;
                c.range = 20f;
                c.damage = damage;
                c.elementShare = share;
                c.move = move;
                c.precision = 0;
                c.strike = KatanaCombat.SecondaryState.New;
                c.age = 0f;
                c.fade = 0f;
                c.stopped = false;
                c.hits = 0;
                c.kills = 0;
                c.reported = false;
                c.hit.Clear();
                c.remote = false;
                c.speed = 36f;
                c.sizeMul = WaveSize(move);
                c.radius = 0.9f * c.sizeMul;
                // A negative group is stored as 0, a lone wave.
                c.group = Mathf.Max(0, group);

                // Only a slot that was free adds to the active count; a recycled active slot was
                // already counted.
                if (!c.active)
                {
                    c.active = true;
                    activeCrescents++;
                }

                try
                {
                    // Peers are told about the launch so they can draw a replica; a failure here
                    // does not stop the local wave.
                    KatanaNetDetect.QueueWave(gun, origin, dir, Sane(rollDegrees, 0f), move,
                        elemental ? element : EffectType.None, c.speed, c.range);
                }
                catch (Exception exNet) { LogOnce(ref loggedCrescentFx, "wave net sync", exNet); }

                // If SlashFX draws the wave, the pool object's own mesh is hidden. A non-elemental
                // wave passes an element multiplier of 0.
                c.fxHandle = LaunchWaveFx(gun, origin, dir, Sane(rollDegrees, 0f), elemental ? share : 0f, c.sizeMul);
                c.fxWave = c.fxHandle >= 0;
                if (c.fxHandle < 0)
                {
                    if (!loggedFallback)
                    {
                        loggedFallback = true;
                        KatanaPlugin.Logger?.LogWarning("[Katana] Slash Wave: KatanaSlashFX.LaunchWave unavailable (-1), using the world-mesh wave.");
                    }
                }
                else if (c.go != null && c.go.activeSelf) c.go.SetActive(false);

                Collider blocker;
                // A wave launched inside geometry is stopped at once. On the next tick a SlashFX
                // wave is deactivated, while a mesh wave fades in place.
                if (LaunchBlocked(gun, origin, out blocker))
                {
                    c.stopped = true;
                    StopWaveFx(c, origin);
                    if (!loggedBlocked)
                    {
                        loggedBlocked = true;
                        KatanaPlugin.Logger?.LogInfo(string.Format(
                            "[Katana] Slash Wave: wave launched inside geometry ('{0}', layer {1}) — dissipated",
                            blocker != null ? blocker.name : "?", blocker != null ? blocker.gameObject.layer : -1));
                    }
                }

                // The mesh path places and colours the visual immediately, so it appears this
                // frame rather than one tick later.
                if (!c.fxWave) UpdateCrescentVisual(c);
                EnsureRunner();
                Whoosh(gun);

                if (!loggedLaunch)
                {
                    loggedLaunch = true;
                    KatanaPlugin.Logger?.LogInfo(string.Format(
                        "[Katana] Slash Wave: wave launched (dmg {0:0.#}, element {1} ×{2:0.##}, move {3}, fx {4}, runner {5})",
                        damage, elemental ? element : EffectType.None, share, move,
                        c.fxWave ? "SlashFX wave" : "world mesh", runner != null && runner.isActiveAndEnabled ? "on" : "OFF"));
                }
            }
            catch (Exception ex) { LogOnce(ref loggedCrescent, "LaunchCrescent", ex); }
        }

        /// <summary>Draws another katana player's sword wave from the launch facts the owner sent. The
        /// replica deals no damage; speed and range come from the sender and are clamped to sane bounds.
        /// Called by the net-sync hook.</summary>
        internal static void LaunchRemoteCrescent(Gun gun, Vector3 origin, Vector3 dir,
                                                  float rollDegrees, int move, EffectType element,
                                                  float speed, float range)
        {
            try
            {
                // Only waves from guns owned elsewhere are replicated here.
                if (gun == null || gun.IsOwner) return; // owner's own wave uses LaunchCrescent
                if (float.IsNaN(origin.x) || float.IsNaN(dir.x) || dir.sqrMagnitude < 1e-6f) return;
                dir.Normalize();

                // Returns null when every slot holds an active local wave; the replica is then
                // dropped.
                Crescent c = AcquireRemoteCrescent();
                if (c == null) return;
                StopWaveFx(c, c.pos);
                c.gun = gun;
                c.remote = true;
                c.pos = origin;
                c.dir = dir;
                Vector3 longGlobal = Mathf.Abs(Vector3.Dot(dir, Vector3.up)) > 0.98f ? Vector3.forward : Vector3.up;
                c.rot = Quaternion.LookRotation(dir, longGlobal) * Quaternion.Euler(0f, 0f, Sane(rollDegrees, 0f));
                c.bladeOffset = RemoteBladeOffset(gun, origin, dir);
                c.tint = WaveTint(element);
                c.theme = KatanaSlashThemes.Get(gun);
                c.seed = UnityEngine.Random.value * 100f;
                c.traveled = 0f;
                // The sender's values are clamped: range 0.5..100 m with fallback 20, and speed
                // 1..200 m/s with fallback 36. Example: a range of 500 becomes 100.
                c.range = Mathf.Clamp(Sane(range, 20f), 0.5f, 100f);
                c.speed = Mathf.Clamp(Sane(speed, 36f), 1f, 200f);
                c.sizeMul = WaveSize(move);
                c.radius = 0.9f * c.sizeMul;
                c.group = 0;
                c.damage = 0f;
                c.elementShare = 0f; // replicated waves never deal damage
                c.move = move;
                c.precision = 0;
                c.strike = KatanaCombat.SecondaryState.New;
                c.age = 0f;
                c.fade = 0f;
                c.stopped = false;
                c.hits = 0;
                c.kills = 0;
                c.reported = true; // never write owner-side kill/highscore stats remotely
                c.hit.Clear();
                c.fxHandle = -1;
                c.fxWave = false; // remote waves are drawn with the world mesh
                if (!c.active)
                {
                    c.active = true;
                    activeCrescents++;
                }

                Collider blocker;
                // A blocked replica still gets its visual update and fades in place, with no log.
                if (LaunchBlocked(gun, origin, out blocker)) c.stopped = true;
                UpdateCrescentVisual(c);
                EnsureRunner();

                if (!loggedRemoteLaunch)
                {
                    loggedRemoteLaunch = true;
                    KatanaPlugin.Logger?.LogInfo(string.Format(
                        "[Katana] Slash Wave: first teammate wave drawn (move {0}, element {1}, {2:0.#} m/s, {3:0.#} m)",
                        move, element, c.speed, c.range));
                }
            }
            catch (Exception ex) { LogOnce(ref loggedCrescent, "LaunchRemoteCrescent", ex); }
        }

        /// <summary>One whoosh per peer launch, anchored at the wave's own origin.</summary>
        internal static void RemoteWaveWhoosh(Vector3 at)
        {
            // Plays the game's throw sound at a world point, at most once per 0.05 s across all
            // peers.
            try
            {
                float now = Time.time;
                if (now - lastRemoteWhoosh < 0.05f) return;
                lastRemoteWhoosh = now;
                Global g = Global.Instance;
                AK.Wwise.Event snd = g != null ? g.ThrowSound : null;
                if (snd != null && snd.IsValid()) KatanaAudio.PlayAt(snd, at, true);
            }
            catch (Exception ex) { LogOnce(ref loggedCrescentFx, "remote wave whoosh", ex); }
        }

        /// <summary>Free wave object, else recycle the farthest-travelled remote wave (never a local one),
        /// so a teammate's wave never cuts ours short.</summary>
        private static Crescent AcquireRemoteCrescent()
        {
            // Ranking adds 1000 for stopped waves, so any stopped remote wave is recycled before a
            // flying one. Among flying waves, the one that has travelled farthest goes first.
            Crescent recycle = null;
            for (int i = 0; i < crescents.Length; i++)
            {
                Crescent existing = crescents[i];
                if (existing == null)
                {
                    existing = crescents[i] = new Crescent();
                    CreateCrescentVisual(existing, i);
                    return existing;
                }

                // A free slot is returned at once, even if a recyclable remote wave was found
                // earlier in the scan.
                if (!existing.active) return existing;

                if (existing.remote
                    && (recycle == null || existing.traveled + (existing.stopped ? 1000f : 0f)
                        > recycle.traveled + (recycle.stopped ? 1000f : 0f)))
                {
                    recycle = existing;
                }
            }

            return recycle;
        }

        /// <summary>Same geometry as BladeOffset, but from the sent origin/dir (the replica has no local
        /// gun aim to read): anchors on the katana model when it is visible, else a fixed side offset.</summary>
        private static Vector3 RemoteBladeOffset(Gun gun, Vector3 origin, Vector3 dir)
        {
            // Starts at zero, so any failure below leaves the wave without a blade offset.
            Vector3 offset = Vector3.zero;
            try
            {
                Transform model = KatanaBehaviour.TryGet(gun, out var kb) && kb != null ? kb.ModelRoot : null;
                if (model != null && model.gameObject.activeInHierarchy)
                {
                    // Anchors on a point 0.451 along the katana model's local z axis.
                    offset = model.TransformPoint(0f, 0f, 0.451f) - origin;
                }
                else
                {
                    Pigeon.Movement.Player owner = gun.Player;
                    if (owner != null)
                    {
                        // Cross(up, dir) is a horizontal vector to the right of the aim; a
                        // vertical aim falls back to the owner's right. The offset sits 0.30 right
                        // and 0.25 down.
                        Vector3 side = Vector3.Cross(Vector3.up, dir);
                        side = side.sqrMagnitude > 0.0001f ? side.normalized : owner.transform.right;
                        offset = side * 0.30f - Vector3.up * 0.25f;
                    }
                }
            }
            catch { offset = Vector3.zero; }

            // The component along the flight direction is removed so the offset only shifts the
            // wave sideways. The clamp is 0.6 here, against 0.45 locally.
            offset -= dir * Vector3.Dot(offset, dir); // lateral only
            if (!float.IsNaN(offset.x)) offset = Vector3.ClampMagnitude(offset, 0.6f);
            else offset = Vector3.zero;
            return offset;
        }

        /// <summary>Launches the SlashFX wave. Returns a handle for StopWave, or -1 when it is unavailable —
        /// the caller then falls back to its own mesh.</summary>
        private static int LaunchWaveFx(Gun gun, Vector3 origin, Vector3 dir, float roll,
                                        float elementMultiplier, float sizeMul)
        {
            // Speed 36 and range 20 are passed as constants; they match the values LaunchCrescent
            // stores on the wave.
            try
            {
                Pigeon.Movement.Player player = gun.Player;
                Transform look = player != null && player.PlayerLook != null ? player.PlayerLook.transform : null;
                // Without the owner's camera transform, SlashFX cannot be used and the mesh
                // fallback takes over.
                if (look == null) return -1;
                Transform gunModel = gun.GunModel;
                // The blade may be null; it is passed to SlashFX as it is.
                Transform blade = gunModel != null ? gunModel.Find("[Katana] model") : null;
                return KatanaSlashFX.LaunchWave(look, blade, origin, dir, roll,
                    36f, 20f, Sane(elementMultiplier, 0f), Sane(sizeMul, 1f));
            }
            catch (Exception ex) { LogOnce(ref loggedCrescentFx, "SlashFX.LaunchWave", ex); return -1; }
        }

        /// <summary>
        /// The handle is cleared before StopWave, so repeat calls, and calls after a throwing
        /// StopWave, do nothing.
        /// </summary>
        private static void StopWaveFx(Crescent c, Vector3 at)
        {
            int h = c.fxHandle;
            if (h < 0) return;
            c.fxHandle = -1;
            try { KatanaSlashFX.StopWave(h, at); }
            catch (Exception ex) { LogOnce(ref loggedCrescentFx, "SlashFX.StopWave", ex); }
        }

        /// <summary>A wave launched inside real geometry dissipates immediately rather than hitting
        /// that wall's face.</summary>
        private static bool LaunchBlocked(Gun gun, Vector3 origin, out Collider blocker)
        {
            // Reports the first collider within 0.12 m of the origin on the 8193 layer mask,
            // ignoring triggers, the owner's own hierarchy and anything that resolves to a damage
            // target.
            blocker = null;
            int hits = Physics.OverlapSphereNonAlloc(origin, CrescentWorldProbe, colliderBuffer,
                8193, QueryTriggerInteraction.Ignore);
            Pigeon.Movement.Player owner = gun != null ? gun.Player : null;
            for (int i = 0; i < hits; i++)
            {
                Collider col = colliderBuffer[i];
                colliderBuffer[i] = null;
                // Once a blocker is found, the loop keeps running only to null the remaining
                // buffer slots.
                if (blocker != null || col == null) continue;

                try
                {
                    // Colliders under the owner's transform, such as its own body and gear, never
                    // block.
                    if (owner != null && col.transform.IsChildOf(owner.transform)) continue;
                    if (IDamageSource.GetTarget(col) != null) continue;
                    blocker = col;
                }
                catch { /* a blocker probe must never stop the launch */ }
            }
            return blocker != null;
        }

        private static void LogWaveEnd(Crescent c, string reason)
        {
            // Only the first wave end per session is logged, whatever the reason.
            if (loggedEnd) return;
            loggedEnd = true; // one-time, like the other mechanic logs
            KatanaPlugin.Logger?.LogInfo(string.Format(
                "[Katana] Slash Wave: first wave ended ({0}) after {1:0.#} m / {2:0.00} s, {3} hit(s)",
                reason, c.traveled, c.age, c.hits));
        }

        /// <summary>Offset from the wave origin to the blade, so the visual spawns at the blade, not the
        /// player. Kept lateral (perpendicular to the aim) and clamped.</summary>
        private static Vector3 BladeOffset(Gun gun, Vector3 origin, Vector3 dir)
        {
            // Starts at zero, so a failure falls back to launching from the origin.
            Vector3 offset = Vector3.zero;
            try
            {
                Transform model = gun.GunModel;
                Transform blade = model != null ? model.Find("[Katana] model") : null;
                if (blade != null)
                {
                    // The blade model is found by name under the gun model; if it is missing, a
                    // fixed offset to the right and below the camera is used.
                    offset = blade.position - origin;
                }
                else
                {
                    Pigeon.Movement.Player owner = gun.Player;
                    Transform look = owner != null && owner.PlayerLook != null ? owner.PlayerLook.transform : null;
                    if (look != null) offset = look.right * 0.25f - look.up * 0.15f;
                }
            }
            catch
            {
                offset = Vector3.zero;
            }

            // As in RemoteBladeOffset, only the sideways part is kept, then clamped to 0.45. A NaN
            // result becomes zero.
            offset -= dir * Vector3.Dot(offset, dir);
            return float.IsNaN(offset.x) ? Vector3.zero : Vector3.ClampMagnitude(offset, 0.45f);
        }

        /// <summary>Sword-wave launch whoosh: the game's throw sound, posted on the player's camera.</summary>
        private static void Whoosh(Gun gun)
        {
            // Posts the throw sound on the owner's camera object, throttled to one per 0.05 s.
            try
            {
                float now = Time.time;
                if (now - lastWhoosh < 0.05f) return;
                lastWhoosh = now;

                Global g = Global.Instance;
                Pigeon.Movement.Player player = gun.Player;
                if (g == null || player == null || player.PlayerLook == null) return;
                AK.Wwise.Event snd = g.ThrowSound;
                if (snd != null && snd.IsValid()) snd.Post(player.PlayerLook.gameObject);
            }
            catch (Exception ex) { LogOnce(ref loggedCrescentFx, "crescent whoosh", ex); }
        }

        /// <summary>Free wave object, else recycle the farthest-travelled one (stopped waves first).</summary>
        private static Crescent AcquireCrescent()
        {
            // Unlike the remote variant, any active wave, local or remote, can be recycled.
            // Example: a flying wave at 12 m scores 12, a stopped one at 3 m scores 1003, so the
            // stopped one is taken.
            Crescent recycle = null;
            for (int i = 0; i < crescents.Length; i++)
            {
                Crescent existing = crescents[i];
                if (existing == null)
                {
                    existing = crescents[i] = new Crescent();
                    CreateCrescentVisual(existing, i);
                    return existing;
                }

                if (!existing.active)
                {
                    return existing; // wave objects are never destroyed — just reuse a free slot
                }

                // The first active slot always sets recycle, so with a full pool this never
                // returns null.
                if (recycle == null || existing.traveled + (existing.stopped ? 1000f : 0f)
                    > recycle.traveled + (recycle.stopped ? 1000f : 0f))
                {
                    recycle = existing;
                }
            }

            return recycle;
        }

        // ---------- sword wave: advance + damage, once per frame ----------

        private static void TickCrescents()
        {
            // Advances every active wave by one frame: move, wall check, damage for local waves,
            // range check, reporting and visual update.
            if (activeCrescents == 0) return;
            float dt = Time.deltaTime;

            for (int ci = 0; ci < crescents.Length; ci++)
            {
                Crescent c = crescents[ci];
                if (c == null || !c.active) continue;

                try
                {
                    c.age += dt;

                    // A stopped SlashFX wave has no fade of its own, so it is ended and freed at
                    // once.
                    if (c.stopped && c.fxWave)
                    {
                        StopWaveFx(c, c.pos);
                        DeactivateCrescent(c);
                        continue;
                    }

                    if (c.stopped)
                    {
                        // A mesh wave fades over 0.12 s, scaled by the theme's linger clamped to
                        // 0.5..3. Example: linger 2 fades over 0.24 s.
                        c.fade += dt / (c.theme != null ? CrescentFadeOut * Mathf.Clamp(Sane(c.theme.linger, 1f), 0.5f, 3f) : CrescentFadeOut);
                        if (c.fade >= 1f)
                        {
                            DeactivateCrescent(c);
                            continue;
                        }

                        UpdateCrescentVisual(c);
                        continue;
                    }

                    Gun gun = c.gun;
                    if (c.remote)
                    {
                        // A replica stops when its gun is gone or has become locally owned.
                        if (gun == null || gun.IsOwner)
                        {
                            c.stopped = true;
                            continue;
                        }
                    }
                    else if (gun == null || !gun.IsOwner)
                    {
                        // owner gone/disarmed — dissipate in place
                        c.stopped = true;
                        LogWaveEnd(c, "owner lost");
                        StopWaveFx(c, c.pos);
                        continue;
                    }

                    // The step is speed × dt, capped by the range left. Example: 36 m/s at dt
                    // 0.016 gives 0.576 m, but with 0.3 m of range left the step is 0.3 m.
                    float step = Mathf.Min((c.speed > 0f ? c.speed : 36f) * dt, c.range - c.traveled);

                    Vector3 from = c.pos;
                    Vector3 to = from + c.dir * Mathf.Max(0f, step);

                    float wallDist;
                    RaycastHit wall;
                    // A wall inside the step shortens it to the wall distance and stops the wave
                    // there.
                    if (step > 0f && WorldHit(gun, from, c.dir, step, out wallDist, out wall))
                    {
                        to = from + c.dir * wallDist;
                        c.stopped = true;
                        if (!loggedEnd && !c.remote) LogWaveEnd(c, "wall '" + (wall.collider != null ? wall.collider.name : "?") + "'");
                        StopWaveFx(c, to);
                        if (wall.collider != null)
                            KatanaCombat.PlayImpact(wall.collider, wall.point, wall.normal, c.dir, 1f, null);
                    }

                    // Damage uses the shortened segment, so enemies beyond a wall are not struck.
                    // Replicas never deal damage.
                    if (!c.remote) CrescentDamage(c, from, to);
                    c.traveled += (to - from).magnitude;
                    c.pos = to;

                    // A 1 mm tolerance absorbs float error in the accumulated distance.
                    if (c.traveled >= c.range - 0.001f)
                    {
                        c.stopped = true;
                        if (!c.remote) LogWaveEnd(c, "max range");
                        // The handle is dropped without calling StopWave, because SlashFX ends its
                        // own wave at the range limit.
                        c.fxHandle = -1; // SlashFX ends its own wave at the range cap
                    }

                    // Results are reported on the frame the wave stops; the reported flag keeps
                    // DeactivateCrescent from reporting twice.
                    if (c.stopped) ReportCrescent(c);
                    if (!c.fxWave) UpdateCrescentVisual(c);
                }
                catch (Exception ex)
                {
                    // A failing wave is removed from the pool instead of throwing again every
                    // frame.
                    LogOnce(ref loggedCrescent, "crescent tick", ex);
                    StopWaveFx(c, c.pos);
                    DeactivateCrescent(c);
                }
            }
        }

        /// <summary>Sphere sweep against world geometry. Returns the nearest wall the wave must stop
        /// against and fills `dist` (travel distance). Targets are handled by CrescentDamage instead.</summary>
        private static bool WorldHit(Gun gun, Vector3 from, Vector3 dir, float step, out float dist, out RaycastHit wall)
        {
            // dist starts at the full step and only shrinks, so the nearest accepted hit wins
            // whatever order the results come in.
            dist = step;
            wall = default(RaycastHit);

            int hits = Physics.SphereCastNonAlloc(from, CrescentWorldProbe, dir, rayBuffer, step,
                8193, QueryTriggerInteraction.Ignore);
            Pigeon.Movement.Player owner = gun != null ? gun.Player : null;
            bool found = false;

            for (int i = 0; i < hits; i++)
            {
                RaycastHit h = rayBuffer[i];
                rayBuffer[i] = default(RaycastHit);
                Collider col = h.collider;
                // Hits farther than the nearest wall found so far are skipped.
                if (col == null || h.distance > dist) continue;
                // Never our own player's gear.
                if (owner != null && col.transform.IsChildOf(owner.transform)) continue;
                // Skipping damage targets here lets the wave pass through enemies; CrescentDamage
                // strikes them instead.
                if (IDamageSource.GetTarget(col) != null) continue; // target geometry is CrescentDamage's, not a wall

                dist = h.distance;
                wall = h;
                found = true;
            }

            return found;
        }

        /// <summary>Strikes every enemy the wave swept through this frame, each once per wave (and once
        /// per attack group), using the collider closest to the wave's path.</summary>
        private static void CrescentDamage(Crescent c, Vector3 from, Vector3 to)
        {
            // Works in two passes. First it gathers one candidate per KeyOf key from the capsule
            // this frame, choosing the collider nearest the sweep line; then it strikes each
            // candidate. opened records whether a batch needs closing.
            bool opened = false;
            crTargets.Clear();
            crKeys.Clear();
            crCols.Clear();
            crDist.Clear();

            try
            {
                int mask = Global.GetDamageLayerMask(TargetType.Enemy);
                // The capsule radius is 0.9 × the size multiplier; a non-positive radius falls
                // back to 0.9.
                float radius = c.radius > 0f ? c.radius : 0.9f;
                int n = Physics.OverlapCapsuleNonAlloc(from, to, radius, colliderBuffer, mask);
                Vector3 segment = to - from;
                float segmentSqr = segment.sqrMagnitude;

                for (int i = 0; i < n; i++)
                {
                    Collider col = colliderBuffer[i];
                    colliderBuffer[i] = null;
                    if (col == null) continue;

                    try
                    {
                        ITarget target = IDamageSource.GetTarget(col);
                        if (!KatanaCombat.IsValidTarget(target) || !target.SharesType(TargetType.Enemy)) continue;

                        object key = KatanaCombat.KeyOf(target);
                        // Keys already struck by this wave, or by another wave in its attack
                        // group, are skipped.
                        if (c.hit.Contains(key) || GroupHit(c, key)) continue;

                        Bounds b = col.bounds;
                        Vector3 onSegment = segmentSqr > 1e-8f
                            ? from + segment * Mathf.Clamp01(Vector3.Dot(b.center - from, segment) / segmentSqr)
                            : from;
                        // Squared distance from the segment to the collider's bounds, used to
                        // choose among several colliders of one enemy.
                        float distSqr = (b.ClosestPoint(onSegment) - onSegment).sqrMagnitude;

                        int index = crKeys.IndexOf(key);
                        if (index >= 0)
                        {
                            // A nearer collider of the same key replaces the stored one, so the
                            // strike lands on the body part closest to the blade's path.
                            if (distSqr < crDist[index])
                            {
                                crTargets[index] = target;
                                crCols[index] = col;
                                crDist[index] = distSqr;
                            }
                            continue;
                        }

                        crTargets.Add(target);
                        crKeys.Add(key);
                        crCols.Add(col);
                        crDist.Add(distSqr);
                    }
                    catch (Exception exCandidate) { LogOnce(ref loggedCrescent, "crescent candidate", exCandidate); }
                }

                // No batch is opened when nothing new was swept, so EndSecondary is skipped in the
                // finally.
                if (crTargets.Count == 0) return;

                KatanaCombat.SecondaryFx fx = KatanaCombat.SecondaryFx.Wave;
                // Move 2 adds the Harvest effect and passes 2 to BeginSecondary; other moves pass
                // -1.
                if (c.move == 2) fx |= KatanaCombat.SecondaryFx.Harvest;
                // The batch state lives on the wave, so batches over several frames all carry into
                // c.strike.
                KatanaCombat.BeginSecondary(c.gun, fx, c.elementShare, c.move == 2 ? 2 : -1, ref c.strike);
                opened = true;

                // Every wave target is pushed 2.5 along the flight direction and 0.6 up.
                Vector3 knockback = c.dir * 2.5f + Vector3.up * 0.6f;
                Pigeon.Movement.Player player = c.gun != null ? c.gun.Player : null;
                Transform look = player != null && player.PlayerLook != null ? player.PlayerLook.transform : null;
                Transform blade = null;
                try
                {
                    Transform model = c.gun.GunModel;
                    blade = model != null ? model.Find("[Katana] model") : null;
                }
                catch { blade = null; }

                for (int i = 0; i < crTargets.Count; i++)
                {
                    ITarget target = crTargets[i];
                    // The key is marked hit before the strike, so a strike that fails or throws
                    // still counts as this wave's one attempt on that enemy.
                    c.hit.Add(crKeys[i]);

                    try
                    {
                        // Validity is checked again here, after the strikes earlier in this loop.
                        if (!KatanaCombat.IsValidTarget(target)) continue;

                        Collider col = crCols[i];
                        Bounds b = col.bounds;
                        Vector3 onSegment = segmentSqr > 1e-8f
                            ? from + segment * Mathf.Clamp01(Vector3.Dot(b.center - from, segment) / segmentSqr)
                            : from;
                        Vector3 impact = b.ClosestPoint(onSegment);

                        float dmg = c.damage;
                        // The wave's element share goes to BeginSecondary; this DamageData itself
                        // carries no effect.
                        DamageData data = new DamageData(dmg, EffectType.None, 0f, DamageFlags.Melee);
                        int outcome = KatanaCombat.SecondaryStrike(target, col, impact, data, true, knockback);
                        if (outcome < 0) continue;

                        c.hits++;
                        KatanaPlugin.Verbose(string.Format("[Katana] Slash Wave hit {0} for {1:0.#} at {2:0.#} m",
                            col.name, dmg, c.traveled));
                        KatanaCombat.PlayImpact(col, impact, -c.dir, c.dir, 1f, null);
                        // The hit flash needs both the camera and the blade transform; without
                        // either, only the impact effect plays.
                        if (look != null && blade != null)
                            KatanaSlashFX.HitFlash(look, blade, impact, -c.dir, true);
                        if (outcome == 1) c.kills++;
                    }
                    catch (Exception exHit) { LogOnce(ref loggedCrescent, "crescent hit", exHit); }
                }
            }
            finally
            {
                // Each frame's precision is added to the wave's total, which is reported once when
                // the wave ends.
                if (opened) c.precision += KatanaCombat.EndSecondary(ref c.strike);
                crTargets.Clear();
                crKeys.Clear();
                crCols.Clear();
                crDist.Clear();
            }
        }

        /// <summary>
        /// Reports a wave's totals as source 0, at most once per launch. A wave whose gun is gone
        /// is marked reported without sending.
        /// </summary>
        private static void ReportCrescent(Crescent c)
        {
            if (c == null || c.reported) return;
            c.reported = true;

            Gun gun = c.gun;
            if (gun == null) return;
            Report(gun, 0, c.hits, c.kills, c.precision);
        }

        /// <summary>
        /// Reports before clearing gun, because Report needs it. The slot stays in the pool for
        /// reuse.
        /// </summary>
        private static void DeactivateCrescent(Crescent c)
        {
            if (c.active) ReportCrescent(c);

            if (c.active)
            {
                c.active = false;
                // Clamped so the counter can never go negative.
                activeCrescents = Mathf.Max(0, activeCrescents - 1);
            }

            StopWaveFx(c, c.pos);
            c.gun = null;
            c.theme = null;
            c.hit.Clear();

            try
            {
                // Only the pool object is hidden; its meshes and renderers are kept for the next
                // launch.
                if (c.go != null) c.go.SetActive(false);
            }
            catch { }
        }

        /// <summary>
        /// Deactivates every slot and then forces the count to 0, so Runner can disable itself even
        /// if the count had drifted.
        /// </summary>
        private static void StopAllCrescents()
        {
            for (int i = 0; i < crescents.Length; i++)
            {
                if (crescents[i] != null) DeactivateCrescent(crescents[i]);
            }

            activeCrescents = 0;
        }

        /// <summary>
        /// Places, scales and colours the mesh wave and its ghost echoes. Slots without a visual
        /// object return at once.
        /// </summary>
        private static void UpdateCrescentVisual(Crescent c)
        {
            if (c.go == null) return;

            try
            {
                // The mesh fades in over the first 0.03 s.
                float mainAlpha = Mathf.Clamp01(c.age / CrescentFadeIn);
                float t = Mathf.Clamp01(c.age / CrescentGrowTime); // arrive in ~0.16 s ("pop outward")
                // Cubic ease-out: t = 0.5 becomes 1 - 0.125 = 0.875, so most of the growth happens
                // early.
                t = 1f - (1f - t) * (1f - t) * (1f - t);
                float sizeMul = c.sizeMul;
                // The span grows from 0.5 to 2.2 × sizeMul, plus up to 0.25 × sizeMul over the
                // range. Example: a fully grown size-1 wave halfway along has span 2.2 + 0.125 =
                // 2.325.
                float span = Mathf.Lerp(CrescentStartSpan, CrescentFullSpan * sizeMul, t) + 0.25f * sizeMul
                    * Mathf.Clamp01(c.traveled / Mathf.Max(0.1f, c.range));
                float trailAlpha = 1f;

                if (c.stopped)
                {
                    // At fade f = 0.5 the alpha is × 0.75, the span × 1.225, and the ghosts sit at
                    // half their gap.
                    float f = Mathf.Clamp01(c.fade);
                    mainAlpha *= 1f - f * f;
                    span *= 1f + 0.45f * f;
                    trailAlpha = 1f - f; // ghosts pull in as the wave fades
                }

                // A nearly transparent wave is hidden instead of drawn.
                if (mainAlpha <= 0.003f)
                {
                    if (c.go.activeSelf) c.go.SetActive(false);
                    return;
                }

                if (!c.go.activeSelf) c.go.SetActive(true);

                float near = Mathf.Clamp01(c.age / BladeOffsetTime);
                // Smoothstep weight: 1 at launch, 0 after 0.12 s, so the visual slides from the
                // blade onto the aim line.
                float weight = 1f - near * near * (3f - 2f * near);
                Vector3 at = c.pos + c.dir * CrescentVisualLead + c.bladeOffset * weight;
                c.tr.SetPositionAndRotation(at, c.rot);
                c.tr.localScale = new Vector3(span, span, span);

                Color glow = c.tint;
                KatanaSlashTheme th = c.theme;
                Color core;
                if (th == null)
                {
                    UseSharedMeshes(c);
                    // Without a theme, the core is white tinted 18 % toward the element colour, on
                    // the shared meshes.
                    core = Color.Lerp(Color.white, glow, 0.18f);
                }
                else
                {
                    ThemeColors(c, th, out glow, out core);
                }

                SetColor(c.glow, new Color(glow.r, glow.g, glow.b, mainAlpha));
                core.a = mainAlpha;
                SetColor(c.core, core);

                // A ghost only shows once the wave has travelled past its place behind the head.
                float travelSoFar = c.traveled + CrescentVisualLead;
                for (int g = 0; g < GhostCount; g++)
                {
                    Transform tr = c.ghostTr[g];
                    MeshRenderer mr = c.ghostMr[g];
                    if (tr == null || mr == null) continue;

                    // Ghost g sits 0.5 × (g + 1) m behind the head, shrinking as the wave fades.
                    // Example: the second ghost is 1.0 m back and stays hidden until 1.0 m has
                    // been covered.
                    float gap = GhostGap * (g + 1) * trailAlpha;
                    if (gap > travelSoFar || gap < 0.02f)
                    {
                        if (mr.enabled) mr.enabled = false; // not emitted yet, or wave is stopping
                        continue;
                    }

                    if (!mr.enabled) mr.enabled = true;
                    float s = GhostScale[g];
                    // The local z offset is divided by the parent's span scale, so the world gap
                    // stays in metres whatever the span.
                    tr.localPosition = new Vector3(0f, 0f, -gap / Mathf.Max(0.05f, span));
                    tr.localScale = new Vector3(s, s, s);
                    SetColor(mr, new Color(glow.r, glow.g, glow.b, mainAlpha * GhostAlpha[g]));
                }

            }
            catch (Exception ex) { LogOnce(ref loggedCrescentFx, "crescent visual", ex); }
        }

        /// <summary>The painted theme's wave colours, modulated by flicker (noise plus a random flash) and
        /// shimmer (a sine). With hue scrolling the wave switches to its own mesh copies whose vertex
        /// colours cycle through the rainbow; otherwise the shared meshes are tinted.</summary>
        private static void ThemeColors(Crescent c, KatanaSlashTheme th, out Color glow, out Color core)
        {
            // Starts from the theme's painted colours; flicker, shimmer and hue scrolling then
            // change them each frame.
            glow = th.waveGlow;
            core = th.waveCore;

            float scroll = Sane(th.hueScroll, 0f); // hue turns per second
            float flicker = Mathf.Clamp01(Sane(th.flicker, 0f));
            float shimmer = Mathf.Clamp01(Sane(th.shimmer, 0f));

            float bright = 1f;
            float whiten = 0f;

            if (flicker > 0f)
            {
                // Perlin noise gives a jitter in -0.5..0.5, so brightness swings by up to ±0.45 ×
                // flicker. The seed gives each wave its own phase.
                float jitter = Mathf.PerlinNoise(c.age * 38f, c.seed) - 0.5f; // per-wave phase offset
                bright *= 1f + flicker * 0.9f * jitter;

                // An integer hash of the frame count and seed picks flash frames.
                int h = Time.frameCount * unchecked((int)0x9E3779B1) ^ (int)(uint)(c.seed * 1000f) * 40503;
                int m = (h ^ (int)((uint)h >> 15)) * unchecked((int)0x85EBCA77);
                // A 10-bit slice of the hash is mapped to 0..1; below flicker × 0.16 the frame
                // flashes at 1 + 1.1 × flicker brightness with 0.6 × flicker whitening. Example:
                // flicker 1 flashes about one frame in six at × 2.1.
                if ((float)(uint)((m ^ (int)((uint)m >> 13)) & 1023) / 1023f < flicker * 0.16f) { bright *= 1f + 1.1f * flicker; whiten = 0.6f * flicker; }
            }

            if (shimmer > 0f)
            {
                // Shimmer adds a sine swing of up to ±22 % × shimmer in brightness.
                bright *= 1f + shimmer * 0.22f * Mathf.Sin(c.age * 17f + c.seed);
            }

            bool gating = scroll > 0f;
            // Hue scrolling needs the wave's own mesh copies. If they cannot be made, the shared
            // meshes are tinted instead.
            if (gating && UseOwnMeshes(c))
            {
                // rainbow cycles per vertex, starting from the painted glow hue
                float gh, gs, gv;
                // The rainbow starts from the hue of the painted glow colour, clamped to 0..1
                // first.
                Color.RGBToHSV(new Color(Mathf.Clamp01(glow.r), Mathf.Clamp01(glow.g), Mathf.Clamp01(glow.b)), out gh, out gs, out gv);
                float offset = scroll * c.age;
                WriteRainbow(c.ownGlow, glowBaseColors, glowScratch, GlowRows, gh + offset, 0.85f, 0f);
                // The core's hue leads the glow's by 0.04, with lower saturation, and takes the
                // flash whitening.
                WriteRainbow(c.ownCore, coreBaseColors, coreScratch, CoreRows, gh + offset + 0.04f, 0.40f, whiten);

                // The renderer colour becomes a grey of at least 1 times the brightness, so the
                // vertex colours carry the hue. Example: glow (0.3, 0.88, 1) at brightness 1
                // becomes (1, 1, 1).
                float bg = Mathf.Max(1f, Mathf.Max(glow.r, Mathf.Max(glow.g, glow.b))) * bright;
                float bc = Mathf.Max(1f, Mathf.Max(core.r, Mathf.Max(core.g, core.b))) * bright;
                glow = new Color(bg, bg, bg, 1f);
                core = new Color(bc, bc, bc, 1f);
                return;
            }

            UseSharedMeshes(c);
            // A flash blends the core toward white scaled to its brightest channel, so HDR theme
            // colours stay as bright.
            if (whiten > 0f) core = Color.Lerp(core, Color.white * Mathf.Max(1f, core.maxColorComponent), whiten);
            glow = new Color(glow.r * bright, glow.g * bright, glow.b * bright, 1f);
            core = new Color(core.r * bright, core.g * bright, core.b * bright, 1f);
        }

        // Recolours each arc column of the mesh with a hue that shifts along the arc, keeping the base
        // vertex alphas captured when the gradient meshes were built.
        private static void WriteRainbow(Mesh mesh, Color32[] baseCols, Color32[] scratch,
                                         int rows, float hue, float sat, float whiten)
        {
            // Does nothing unless the mesh, base colours and scratch are present and the same
            // length.
            if (mesh == null || baseCols == null || scratch == null || scratch.Length != baseCols.Length) return;

            // Vertices are laid out column by column, rows inside each column, as BuildArcMesh
            // writes them: index = column × rows + row.
            int arcCount = baseCols.Length / rows;
            for (int a = 0; a < arcCount; a++)
            {
                // The hue shifts by 0.55 from the first column to the last; subtracting the floor
                // wraps it into 0..1.
                float h = hue + 0.55f * a / Mathf.Max(1, arcCount - 1); // hue shifts along the arc
                Color rgb = Color.HSVToRGB(h - Mathf.Floor(h), sat * (1f - whiten), 1f);
                // Channels are truncated, not rounded, to bytes; each vertex keeps its original
                // alpha.
                byte r = (byte)(rgb.r * 255f), gg = (byte)(rgb.g * 255f), b = (byte)(rgb.b * 255f);
                for (int row = 0; row < rows; row++)
                {
                    int i = a * rows + row;
                    scratch[i] = new Color32(r, gg, b, baseCols[i].a);
                }
            }

            // The scratch array is assigned back to the mesh each call, so the colours change
            // every frame the wave is themed.
            mesh.colors32 = scratch;
        }

        /// <summary>
        /// Switches a wave onto its own mesh copies, making them on first use. It returns false
        /// when the filters or base colours are missing.
        /// </summary>
        private static bool UseOwnMeshes(Crescent c)
        {
            if (c.glowMf == null || c.coreMf == null || glowBaseColors == null || coreBaseColors == null)
                return false;

            // lazily duplicated the first time a themed wave flies; meshes are never destroyed
            if (c.ownGlow == null)
            {
                // The copies are hidden from the scene and marked dynamic, since their colours are
                // rewritten each frame.
                c.ownGlow = UnityEngine.Object.Instantiate(glowMesh);
                c.ownGlow.hideFlags = HideFlags.HideAndDontSave;
                c.ownGlow.MarkDynamic();
            }

            if (c.ownCore == null)
            {
                c.ownCore = UnityEngine.Object.Instantiate(coreMesh);
                c.ownCore.hideFlags = HideFlags.HideAndDontSave;
                c.ownCore.MarkDynamic();
            }

            if (c.ownGlow == null || c.ownCore == null) return false;

            // The filters are swapped only once per switch. The ghosts share the wave's own glow
            // copy, so they follow its colours.
            if (!c.usingOwnMeshes)
            {
                c.usingOwnMeshes = true;
                c.glowMf.sharedMesh = c.ownGlow;
                c.coreMf.sharedMesh = c.ownCore;
                for (int g = 0; g < GhostCount; g++)
                    if (c.ghostMf[g] != null) c.ghostMf[g].sharedMesh = c.ownGlow;
            }

            return true;
        }

        /// <summary>
        /// Puts the shared meshes back; the wave's own copies are kept for a later themed launch.
        /// </summary>
        private static void UseSharedMeshes(Crescent c)
        {
            if (!c.usingOwnMeshes) return;
            c.usingOwnMeshes = false;

            if (c.glowMf != null) c.glowMf.sharedMesh = glowMesh;
            if (c.coreMf != null) c.coreMf.sharedMesh = coreMesh;
            for (int g = 0; g < GhostCount; g++)
                if (c.ghostMf[g] != null) c.ghostMf[g].sharedMesh = glowMesh;
        }

        /// <summary>
        /// Sets _Color and _BaseColor so whichever shader was chosen reads the colour, and sets
        /// _RendererColor to white for sprite shaders.
        /// </summary>
        private static void SetColor(MeshRenderer r, Color c)
        {
            if (r == null || crescentMpb == null) return;
            crescentMpb.SetColor(colorId, c);          // Sprites/Default
            crescentMpb.SetColor(baseColorId, c);      // URP
            crescentMpb.SetColor(rendererColorId, Color.white); // sprite shaders multiply by this
            r.SetPropertyBlock(crescentMpb);
        }

        /// <summary>
        /// Builds one pool object: a glow and a core renderer plus three ghost renderers. If the
        /// shared FX failed, c.go stays null and the wave flies unseen but still deals damage.
        /// </summary>
        private static void CreateCrescentVisual(Crescent c, int index)
        {
            try
            {
                if (!EnsureCrescentFx()) return;
                EnsureRunner();

                GameObject go = new GameObject("[Katana] sword wave " + index);
                go.hideFlags = HideFlags.HideAndDontSave;
                go.layer = 0;
                // Parented under the runner so it lives as long as the runner; without a runner it
                // is kept across scene loads by itself.
                if (runner != null) go.transform.SetParent(runner.transform, false);
                else UnityEngine.Object.DontDestroyOnLoad(go);

                c.go = go;
                c.tr = go.transform;
                c.glow = MakeWaveRenderer(c.tr, "glow", glowMesh, 0);
                c.core = MakeWaveRenderer(c.tr, "core", coreMesh, 2);
                c.glowMf = c.glow != null ? c.glow.GetComponent<MeshFilter>() : null;
                c.coreMf = c.core != null ? c.core.GetComponent<MeshFilter>() : null;

                for (int g = 0; g < GhostCount; g++)
                {
                    // Ghosts use sorting orders -1, -2 and -3, behind the glow (0) and core (2).
                    c.ghostMr[g] = MakeWaveRenderer(c.tr, "ghost " + g, glowMesh, -1 - g);
                    c.ghostTr[g] = c.ghostMr[g] != null ? c.ghostMr[g].transform : null;
                    c.ghostMf[g] = c.ghostMr[g] != null ? c.ghostMr[g].GetComponent<MeshFilter>() : null;
                }

                // The object starts hidden; UpdateCrescentVisual shows it once its alpha is high
                // enough.
                go.SetActive(false);
            }
            catch (Exception ex) { LogOnce(ref loggedCrescentFx, "crescent object", ex); }
        }

        /// <summary>
        /// Child renderer with shadows, probes and motion vectors off, using the shared wave
        /// material.
        /// </summary>
        private static MeshRenderer MakeWaveRenderer(Transform parent, string name, Mesh mesh, int sortingOrder)
        {
            GameObject go = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave, layer = 0 };
            go.transform.SetParent(parent, false);
            MeshFilter f = go.AddComponent<MeshFilter>();
            f.sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = crescentMat;
            r.renderingLayerMask = 1u;
            r.sortingOrder = sortingOrder;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            r.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            r.allowOcclusionWhenDynamic = false;
            return r;
        }

        /// <summary>
        /// Returns true once the shared meshes and material exist. After one failed attempt it
        /// returns false for good.
        /// </summary>
        private static bool EnsureCrescentFx()
        {
            if (coreMesh != null && glowMesh != null && crescentMat != null) return true;
            if (crescentFxTried) return false;
            crescentFxTried = true;

            try
            {
                colorId = Shader.PropertyToID("_Color");
                baseColorId = Shader.PropertyToID("_BaseColor");
                rendererColorId = Shader.PropertyToID("_RendererColor");
                crescentMpb = new MaterialPropertyBlock();
                crescentMat = MakeCrescentMaterial();
                if (crescentMat == null)
                {
                    KatanaPlugin.Logger?.LogWarning("[KatanaMechanics] no usable transparent shader; sword waves fly invisible.");
                    return false;
                }

                // Core: 4 rows, with alphas fading to 0 on the outer edge. Glow: 5 wider rows,
                // transparent on both edges.
                coreMesh = BuildArcMesh("[Katana] wave core", 0.15f, 1.0f,
                    new[] { 0.5f, 0.3f, 0f, -0.5f },
                    new[] { new Color32(255, 255, 255, 150), new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 230), new Color32(255, 255, 255, 0) });
                glowMesh = BuildArcMesh("[Katana] wave glow", 0.36f, 1.12f,
                    new[] { 0.5f, 0.22f, 0f, -0.25f, -0.5f },
                    new[] { new Color32(255, 255, 255, 0), new Color32(255, 255, 255, 170), new Color32(255, 255, 255, 210), new Color32(255, 255, 255, 110), new Color32(255, 255, 255, 0) });

                if (coreMesh != null && glowMesh != null)
                {
                    // Base colours and scratch arrays are captured only when both meshes exist;
                    // UseOwnMeshes and WriteRainbow check for them.
                    coreBaseColors = coreMesh.colors32;
                    glowBaseColors = glowMesh.colors32;
                    coreScratch = new Color32[coreBaseColors.Length];
                    glowScratch = new Color32[glowBaseColors.Length];
                }

                return coreMesh != null && glowMesh != null;
            }
            catch (Exception ex) { LogOnce(ref loggedCrescentFx, "crescent FX setup", ex); return false; }
        }

        /// <summary>
        /// Makes a material from the first supported shader in CrescentShaders, or returns null
        /// when none is supported.
        /// </summary>
        private static Material MakeCrescentMaterial()
        {
            foreach (string n in CrescentShaders)
            {
                Shader sh = Shader.Find(n);
                if (sh == null || !sh.isSupported) continue;

                Material m = new Material(sh) { name = "[Katana] sword wave", hideFlags = HideFlags.HideAndDontSave };
                // URP shaders are set to a transparent surface with SrcAlpha/One additive blending
                // and culling off, so the arc shows from both sides.
                if (n.StartsWith("Universal"))
                {
                    m.SetFloat("_Surface", 1f);
                    if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 2f);
                    m.SetOverrideTag("RenderType", "Transparent");
                    m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
                    if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);
                    m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    m.DisableKeyword("_ALPHATEST_ON");
                    m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
                }

                if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
                if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
                // A queue of 3040 places the wave in Unity's transparent range, after the default
                // transparent queue of 3000.
                m.renderQueue = 3040;
                return m;
            }

            return null;
        }

        // (segments + 1) × rows vertices across the arc θ ∈ [−0.9075712, 0.9075712] (±52°), bowed back
        // along z. Each row sits at its radial offset; the body tapers to nothing at both tips.
        private static Mesh BuildArcMesh(string name, float thicknessFall, float chord,
                                         float[] rowOffset, Color32[] rowColor)
        {
            int rows = rowOffset.Length;
            const int segments = ArcSegments;
            // The radius follows from chord = 2R sin(θmax). Example: chord 1 gives R = 0.5 / sin
            // 52° ≈ 0.634.
            float R = chord * 0.5f / Mathf.Sin(0.9075712f);
            float dip = 0.28f * chord; // z depth at the tips
            int segmentCount = segments + 1;

            Vector3[] verts = new Vector3[segmentCount * rows];
            Color32[] cols = new Color32[segmentCount * rows];
            float minCos = Mathf.Cos(0.9075712f);
            for (int k = 0; k <= segments; k++)
            {
                float frac = k / (float)segments;
                float theta = Mathf.Lerp(-0.9075712f, 0.9075712f, frac);
                float s = Mathf.Sin(theta), cth = Mathf.Cos(theta);
                // y runs from +R(1 - cos θmax)/2 at the middle to the negative of that at the
                // tips, so the arc is centred on 0. z is 0 at the middle and -dip at the tips.
                Vector3 c = new Vector3(R * s, R * cth - R * (1f + minCos) * 0.5f,
                                        -dip * (1f - cth) / (1f - minCos));
                Vector3 radial = new Vector3(s, cth, 0f);

                // Thickness is sin(π × frac) to the power 0.65, which is zero at both ends and
                // largest at the middle.
                float fall = thicknessFall * chord
                    * Mathf.Pow(Mathf.Sin(Mathf.PI * (k / (float)(segments))), 0.65f);

                for (int j = 0; j < rows; j++)
                {
                    // Each row sits along the arc's outward radial direction, at its row offset
                    // times the local thickness.
                    verts[k * rows + j] = c + radial * (rowOffset[j] * fall);
                    cols[k * rows + j] = rowColor[j];
                }
            }

            // Each pair of neighbouring columns and rows forms a quad of two triangles.
            int[] tris = new int[segments * (rows - 1) * 6];
            int t = 0;
            for (int k = 0; k < segments; k++)
                for (int j = 0; j < rows - 1; j++)
                {
                    int v = k * rows + j;
                    int right = v + 1, under = v + rows, underRight = under + 1;
                    tris[t++] = v; tris[t++] = under; tris[t++] = right;
                    tris[t++] = right; tris[t++] = under; tris[t++] = underRight;
                }

            Mesh mesh = new Mesh { name = name, hideFlags = HideFlags.HideAndDontSave };
            mesh.vertices = verts;
            mesh.colors32 = cols;
            mesh.triangles = tris;
            mesh.RecalculateBounds();
            Bounds b = mesh.bounds;
            // Bounds are padded by 0.25 to allow for vertex positions changing.
            b.Expand(0.25f);
            mesh.bounds = b;
            return mesh;
        }

        /// <summary>
        /// Hidden behaviour that drives the per-frame work; it is created and re-enabled by
        /// EnsureRunner.
        /// </summary>
        private sealed class Runner : MonoBehaviour
        {
            void Update()
            {
                try
                {
                    Tick();
                    TickCrescents();

                    // Goes idle once both queues are empty; the next queue or launch call enables
                    // it again.
                    if (pending.Count == 0 && activeCrescents == 0)
                        enabled = false;
                }
                catch (Exception ex)
                {
                    LogOnce(ref loggedRunner, "runner tick", ex);
                    // After an unexpected error, all pending explosions and waves are dropped and
                    // the runner stops.
                    pending.Clear();
                    StopAllCrescents();
                    enabled = false;
                }
            }
        }

        // One sword wave: a glow and a core arc mesh plus trailing ghost echoes.
        private sealed class Crescent
        {
            public GameObject go;
            public Transform tr;
            public MeshRenderer glow;
            public MeshRenderer core;
            public MeshFilter glowMf;    // each gets its own mesh copy the first time a themed wave paints it
            public MeshFilter coreMf;
            public Mesh ownGlow;         // per-wave gradient meshes, recoloured per frame while themed
            public Mesh ownCore;
            public bool usingOwnMeshes;
            public KatanaSlashTheme theme;
            public int hits;
            public int kills;
            /// <summary>
            /// Set once the wave's totals have gone to Report; replicas start with it set, so they
            /// never report.
            /// </summary>
            public bool reported;
            /// <summary>
            /// True while SlashFX draws the wave; the pool mesh is then hidden and not updated.
            /// </summary>
            public bool fxWave;
            public float seed;           // per-wave phase offset for flicker
            /// <summary>
            /// Occupies a pool slot and counts toward activeCrescents.
            /// </summary>
            public bool active;
            /// <summary>
            /// The wave has stopped moving and dealing damage; it fades (mesh) or is freed
            /// (SlashFX) on the following ticks.
            /// </summary>
            public bool stopped;
            public Gun gun;
            public Vector3 pos;
            public Vector3 dir;
            public Vector3 bladeOffset;
            public Quaternion rot;
            public Color tint;                                    // per-element colour
            public readonly MeshRenderer[] ghostMr = new MeshRenderer[GhostCount];
            public readonly Transform[] ghostTr = new Transform[GhostCount];
            public readonly MeshFilter[] ghostMf = new MeshFilter[GhostCount];
            public float sizeMul = 1f;   // 1 = default size, 1.5 = turbo
            public int fxHandle = -1;                          // SlashFX wave handle (-1 = inert/own mesh)
            /// <summary>
            /// KatanaCombat keys struck by this wave. Cleared on launch and deactivation, and read
            /// by GroupHit for other waves.
            /// </summary>
            public readonly HashSet<object> hit = new HashSet<object>();
            public float traveled;
            public float range;
            public float damage;
            public float age;
            public float fade;
            public float elementShare;
            public int move;
            // Local strike batch carried across wave-tick frames.
            public int precision;
            /// <summary>
            /// Secondary batch state carried across the frames in which this wave strikes.
            /// </summary>
            public KatanaCombat.SecondaryState strike;
            public bool remote;   // another katana player's wave: no damage loop (owner deals damage)
            public float speed;   // m/s
            public float radius;  // capsule-sweep hit radius
            /// <summary>
            /// Only local waves ever get a group; replicas are always lone.
            /// </summary>
            public int group;     // attack group (0 = lone): waves sharing a positive non-zero group
                                  // share one per-target hit set
        }

        /// <summary>
        /// One queued trail explosion, held by value in the pending list.
        /// </summary>
        private struct PendingTrail
        {
            public Gun gun;
            public Vector3 from;
            public Vector3 to;
            public float damage;
            /// <summary>
            /// Time.time at or after which Tick fires this entry.
            /// </summary>
            public float at;
        }
    }
}
