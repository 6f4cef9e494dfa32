/*
 * Runs a melee katana on a gun. For the owner, Update reads fire and aim input and steps, in a
 * fixed order, the plunge, inspect cues, dash recharge, parry guard, dash, delayed echo, pending
 * crescent misses, slash combo, feel, camera kick, motion and HUD. LateUpdate builds the blade
 * under the gun model and poses it, with arm IK for the owner when available and in third person
 * for others. Strikes pass multipliers to KatanaCombat through Stats and reset them afterwards.
 * Kills from each strike run one handler, feeding refunds to the dash core or the guard gauge.
 * Remote copies get move ids and play visuals only.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Netcode;
using Pigeon.Movement;
using AK.Wwise;

namespace KatanaMod
{
    /// <summary>
    /// Execution order 1000 makes Update and LateUpdate run after scripts with a lower order in the
    /// same frame, so the blade pose written in LateUpdate is applied after their transform changes
    /// for that frame.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    internal sealed class KatanaBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance. It maps each gun to its behaviour so network and
        /// secondary-effect callbacks can find it without GetComponent. An entry goes stale when
        /// either side is destroyed: TryGet removes a dead value on lookup, and OnDestroy prunes
        /// null keys, null values and keys still pointing at the dying behaviour.
        /// </summary>
        private static readonly Dictionary<Gun, KatanaBehaviour> live = new Dictionary<Gun, KatanaBehaviour>();
        /// <summary>
        /// Set by Attach or, failing that, by Awake from the same GameObject. Update and LateUpdate
        /// return early while it is null, so an unbound component does nothing.
        /// </summary>
        public Gun Gun { get; private set; }

        /// <summary>
        /// Per-behaviour bonus values. runtimeDamageMult and runtimePrecision are written just
        /// before a KatanaCombat strike and set back to 1 and false right after it, so the next
        /// strike starts from neutral values unless it sets its own.
        /// </summary>
        public KatanaStats Stats { get; } = new KatanaStats();

        // Secondary result sources (OnSecondaryResult).
        public const int SecondaryWave = 0;
        /// <summary>
        /// HandleSecondary tests the literal values 1, 2 and 3, which equal Shockwave, Raijin and
        /// IssenTrail, to open the dash refund scope. Wave (0) instead credits a pending crescent
        /// miss, while LightningArc and ThousandCutsBurst get neither treatment.
        /// </summary>
        public const int SecondaryShockwave = 1;
        public const int SecondaryRaijin = 2;
        public const int SecondaryIssenTrail = 3;
        public const int SecondaryLightningArc = 4;
        public const int SecondaryThousandCutsBurst = 5;

        /// <summary>
        /// Template index of the dash sweep. Indices at or above it get no attack-speed, iaido,
        /// counter or tier bonuses, skip the swing sounds and feel, and make no hit of their own.
        /// </summary>
        private const int DashSwing = 3;
        /// <summary>
        /// Swing progress is normalised to 0..1. Up to this fraction the blade eases into the
        /// template's start pose, from here to SweepEnd it sweeps across, and the rest of the swing
        /// returns it to rest.
        /// </summary>
        private const float AnticipationEnd = 0.14f;
        private const float SweepEnd = 0.5f;
        private const float HitSweepFraction = 0.35f;
        /// <summary>
        /// Impact lands at AnticipationEnd plus HitSweepFraction of the sweep window: 0.14 + 0.35 ×
        /// (0.5 − 0.14) = 0.266.
        /// </summary>
        private const float HitProgress = 0.266f;
        private const float MaxGripOffset = 0.1f;
        /// <summary>
        /// Cap on misses waiting for a crescent result. Queuing a fifth resolves the oldest as a
        /// miss at once, so the list never grows past four.
        /// </summary>
        private const int MaxPendingWhiffs = 4;
        /// <summary>
        /// Extra seconds a pending miss waits beyond the crescent travel time before it counts as a
        /// miss, giving a late wave result time to arrive.
        /// </summary>
        private const float PendingWhiffGrace = 0.1f;
        /// <summary>
        /// Move id sent over the network while the parry guard is raised. OnRemoteSwing treats it
        /// as a pose flag for the remote blade rather than a slash.
        /// </summary>
        internal const int NetMoveGuard = 4;
        /// <summary>
        /// While the guard stays up, the guard move id is re-sent at this interval so remote copies
        /// keep showing the stance.
        /// </summary>
        private const float GuardNetResend = 0.25f;
        /// <summary>
        /// Minimum gap between two "cannot raise guard" error sounds, so holding or repeatedly
        /// pressing aim with an empty gauge does not stack beeps.
        /// </summary>
        private const float GuardDenySoundGap = 0.35f;

        // Model / style
        private Transform modelRoot;
        /// <summary>
        /// Trail on the blade model. Its emitting flag is matched to the swinging flag each owner
        /// frame, and it is cleared at each swing start so separate swings do not join.
        /// </summary>
        private TrailRenderer trail;
        /// <summary>
        /// Counts down in LateUpdate; at zero the gun's own renderers are rescanned and hidden,
        /// then it is set back to 2 seconds.
        /// </summary>
        private float rescanTimer;
        /// <summary>
        /// Layer, rendering mask, shadow mode and renderer are read once from the gun model and
        /// reused for the blade, the trail and the saya so they draw like the gun did.
        /// </summary>
        private bool styleCaptured;
        private int styleLayer;
        private Renderer styleRenderer;
        private uint styleMask = 1u;
        private ShadowCastingMode styleShadows = ShadowCastingMode.On;
        /// <summary>
        /// Cleared whenever the blade or the gun model is reparented, so the remote overlay path
        /// recomputes its muzzle placement and rest rotation.
        /// </summary>
        private bool placedThirdPerson;
        /// <summary>
        /// Compared by reference each LateUpdate to detect the gun model moving under a different
        /// parent.
        /// </summary>
        private Transform lastGunModelParent;
        /// <summary>
        /// Stops LateUpdate from calling AddTrail every frame once an attempt has been made.
        /// </summary>
        private bool trailAttempted;
        /// <summary>
        /// Passed to HideRenderers: cleared before each full rescan and reused in between while it
        /// holds entries, so the hide is repeated without searching the hierarchy.
        /// </summary>
        private readonly List<Renderer> hideCache = new List<Renderer>();

        // Arms
        private SkinnedMeshRenderer armL;
        private SkinnedMeshRenderer armR;
        /// <summary>
        /// Enabled state captured when the arms were hidden, so RestoreArms re-enables only the
        /// arms that were visible before.
        /// </summary>
        private bool armLWasEnabled;
        private bool armRWasEnabled;
        /// <summary>
        /// True while this behaviour has taken the arm renderers; UpdateArms and RestoreArms use it
        /// so each hide is paired with one restore.
        /// </summary>
        private bool armsHidden;

        // Swing state
        private bool swinging;
        /// <summary>
        /// Template index of the running swing: 0 to 2 are combo steps, 3 is the dash sweep.
        /// </summary>
        private int swingIndex;
        /// <summary>
        /// Index the next swing will use. StartSwing advances it 0→1→2→0, QueueFinisherOnKill can
        /// force it to 2, and NextComboIndex resets it to 0 after a pause.
        /// </summary>
        private int comboIndex;
        /// <summary>
        /// Normalised 0..1 through the running swing, advanced by dt / swingDuration. It can
        /// overshoot 1 for one frame until AdvanceSwing pins it.
        /// </summary>
        private float progress;
        /// <summary>
        /// Set at swing start for the dash sweep, which has no slash, and once the impact has
        /// resolved, so each swing strikes at most once.
        /// </summary>
        private bool hitDone;
        /// <summary>
        /// Seconds of freeze left after a connecting hit; AdvanceSwing holds progress still while
        /// it is positive.
        /// </summary>
        private float hitStopTimer;
        /// <summary>
        /// A fire press made mid-swing. It lets the next combo step start at the cancel point even
        /// if fire is released, and is dropped whenever input is locked.
        /// </summary>
        private bool buffered;
        private float swingDuration = 0.32f;
        /// <summary>
        /// Starts far in the past so the first swing after spawn counts as a fresh combo and starts
        /// at step 0.
        /// </summary>
        private float lastSwingEndTime = -100f;
        /// <summary>
        /// Blade pose captured at swing start; the anticipation phase blends from it to the
        /// template's start pose.
        /// </summary>
        private Quaternion swingFromRot = Quaternion.identity;
        private Vector3 swingFromPos;
        private SwingDef current;
        /// <summary>
        /// Screen-plane direction of the swing, used to slide the blade about 7 cm back at the
        /// start and 7 cm forward at the end of the sweep.
        /// </summary>
        private Vector3 gripDir;
        private Quaternion poseRot = Quaternion.identity;
        private Vector3 posePos;
        /// <summary>
        /// Set once EvaluatePose has filled poseRot and posePos; ResetSwingState clears it so the
        /// next StartSwing recomputes them first.
        /// </summary>
        private bool poseValid;
        /// <summary>
        /// Makes the slash effect play once per swing, when progress first passes the end of
        /// anticipation.
        /// </summary>
        private bool sweepFxPlayed;

        // Animation / feel
        private readonly KatanaAnimator motion = new KatanaAnimator();
        private readonly KatanaFeel feel = new KatanaFeel();
        private readonly ThirdPersonSwing tpSwing = new ThirdPersonSwing();
        private readonly KatanaThirdPerson tp = new KatanaThirdPerson();
        /// <summary>
        /// Rest rotation of the remote swing overlay, captured after placing the blade along the
        /// muzzle and tilted 55° back when sword grip is on.
        /// </summary>
        private Quaternion tpRestLocalRot = Quaternion.identity;
        private KatanaArmsIK ik;
        /// <summary>
        /// Seconds left before EnsureIK tries to build the arm solver again after a failed attempt.
        /// </summary>
        private float ikRetryTimer;
        /// <summary>
        /// Sword-grip setting the grip frame was last calibrated for; a different live value
        /// triggers recalibration in PoseFirstPerson.
        /// </summary>
        private bool calibratedSwordGrip;

        // Bonuses
        private readonly KatanaDashCore dashCore = new KatanaDashCore();
        /// <summary>
        /// Time of the last combo swing. Starting far back makes the first swing qualify for the
        /// iaido bonus, which needs 1.5 s since the previous attack.
        /// </summary>
        private float lastAttackTime = -100f;
        private bool iaidoThisSwing;
        /// <summary>
        /// Time the echo slash fires, or −1 when none is pending; Update compares it with Time.time
        /// every frame.
        /// </summary>
        private float echoAt = -1f;
        private SlashParams echoParams;
        private float echoRuntimeMult = 1f;
        /// <summary>
        /// Expiry times of up to five rhythm stacks. A slot counts while its time is in the future;
        /// zero means empty.
        /// </summary>
        private readonly float[] rhythmExpiry = new float[5];
        /// <summary>
        /// Chest position at dash start; together with the last chest sample it gives the two ends
        /// of the Issen trail explosion.
        /// </summary>
        private Vector3 dashStartChest;
        /// <summary>
        /// Armed by a dash or by a stance that parried. The next combo swing during the dash or
        /// within 1.5 s of its end consumes it for the counter bonus.
        /// </summary>
        private bool counterAvailable;
        private bool counterThisSwing;
        private float lastDashEndTime = -100f;
        /// <summary>
        /// Expiry times of swings that missed but launched a crescent, oldest first. A wave hit
        /// removes the head as a hit; reaching the expiry turns it into a miss.
        /// </summary>
        private readonly List<float> pendingWhiffs = new List<float>(MaxPendingWhiffs);
        /// <summary>
        /// Expiry times of up to five kill-speed stacks, each lasting 4 s from the kill that
        /// claimed it.
        /// </summary>
        private readonly float[] killSpeedExpiry = new float[5];
        /// <summary>
        /// Combo swings left that get the flow speed bonus; a finisher that hits sets it to 2.
        /// </summary>
        private int flowSwingsLeft;
        /// <summary>
        /// Limits the precision refund to one per dash, and, because BeginParryStance clears it
        /// too, to one per guard stance.
        /// </summary>
        private bool precisionRefundedThisDash;
        private bool whirlThisSwing;
        /// <summary>
        /// Deadline for the Death Thread finisher, or −1 when none is queued. NextComboIndex
        /// consumes it on the next swing start whether or not it is still valid.
        /// </summary>
        private float forcedFinisherUntil = -1f;
        /// <summary>
        /// Enforces at most one finisher queue per second, however many kill events arrive.
        /// </summary>
        private float lastForcedFinisherTime = -100f;

        // Dash
        private float dashTimer;
        private Vector3 dashDir;
        /// <summary>
        /// Chest position from the previous dash tick, start of the next swept segment.
        /// </summary>
        private Vector3 dashPrevChest;
        /// <summary>
        /// Targets already cut by the current dash. Passed to DashCut so each target is cut once
        /// per dash; cleared at dash start.
        /// </summary>
        private readonly HashSet<ITarget> dashHits = new HashSet<ITarget>();

        // HUD
        private readonly char[] hudBuffer = new char[16];
        private readonly object[] hudArgs = new object[2];
        /// <summary>
        /// Packed value from HudValue last sent to the HUD. int.MinValue is never produced by
        /// HudValue, so setting it forces the next UpdateHud to redraw.
        /// </summary>
        private int lastHudValue = int.MinValue;

        /// <summary>
        /// Equipped state seen by the previous owner Update; the false→true edge runs the equip
        /// animation and sound, the true→false edge runs OnUnequipped.
        /// </summary>
        private bool wasActive;
        /// <summary>
        /// Each error kind logs once per behaviour, so an exception thrown every frame cannot flood
        /// the log.
        /// </summary>
        private bool loggedUpdateError;
        private bool loggedLateError;
        private bool loggedCombatError;

        // Saya
        private Transform sayaModel;
        /// <summary>
        /// Blade the saya was built against. A rebuilt blade no longer matches, so EnsureSaya
        /// destroys and rebuilds the saya.
        /// </summary>
        private Transform sayaBuiltFor;

        // Parry stance
        private bool stanceOn;
        /// <summary>
        /// Time the guard was raised; StanceAge and the 0.2 s perfect window count from it.
        /// </summary>
        private float stanceStart;
        /// <summary>
        /// Parries in the current stance. EndParryStance arms the counter only when it is above
        /// zero.
        /// </summary>
        private int stanceParried;
        private int stancePerfects;
        /// <summary>
        /// Lets a perfect parry fire the dash-end effects once per stance rather than once per
        /// sweep.
        /// </summary>
        private bool stancePerfectFx;
        private bool stanceCounterArmed;
        /// <summary>
        /// Parry budget refilled by KatanaParryLogic over time. Each sweep can parry at most the
        /// whole tokens available, and each parried shot spends one.
        /// </summary>
        private float stanceTokens;
        /// <summary>
        /// Time of the next guard rebroadcast while the stance is up.
        /// </summary>
        private float stanceNextNet;
        /// <summary>
        /// An aim press that could not raise the guard yet because a dash or plunge was running; it
        /// stays set while aim is held and raises as soon as allowed.
        /// </summary>
        private bool guardRaiseQueued;
        /// <summary>
        /// Timestamps exposed for HUD and effects; starting at −100 means none has happened yet.
        /// </summary>
        private float lastPerfectParryTime = -100f;
        private float lastStanceParryTime = -100f;
        private float lastGuardBreakTime = -100f;
        private float lastGuardDenyTime = -100f;
        private float lastGuardFullTime = -100f;
        /// <summary>
        /// Guard gauge that replaces dash charges in parry mode; raise, release, break, refill and
        /// refunds all go through it.
        /// </summary>
        private readonly KatanaParryGauge parryGauge = new KatanaParryGauge();

        // Plunge
        private bool plunging;
        private float plungeTime;
        private float plungeStartY;
        private float plungeLastY;
        /// <summary>
        /// Seconds of landing recovery left after an impact; TickPlunge swallows attack input while
        /// it is positive.
        /// </summary>
        private float plungeRecover;
        /// <summary>
        /// Consecutive ticks with almost no downward progress; four in a row count as a landing.
        /// </summary>
        private int plungeStuck;
        /// <summary>
        /// Dive direction: straight down bent 40% toward the look direction.
        /// </summary>
        private Vector3 plungeDir;
        /// <summary>
        /// Earliest time another plunge may start; set longer after an impact than after a fizzle.
        /// </summary>
        private float plungeReadyTime = -100f;

        /// <summary>
        /// Returns the existing behaviour for the gun or adds one, and records it in the lookup; a
        /// null gun returns null. Repeated calls for the same gun return the same instance.
        /// </summary>
        public static KatanaBehaviour Attach(Gun gun)
        {
            if (gun == null)
            {
                return null;
            }
            KatanaBehaviour existing;
            // The second test uses Unity's overloaded null check, so a destroyed behaviour still
            // in the map is replaced instead of returned.
            if (live.TryGetValue(gun, out existing) && existing != null)
            {
                return existing;
            }
            // A component already on the GameObject but missing from the map is reused rather than
            // duplicated.
            KatanaBehaviour attached = gun.GetComponent<KatanaBehaviour>();
            if (attached == null)
            {
                attached = gun.gameObject.AddComponent<KatanaBehaviour>();
                KatanaPlugin.Verbose(string.Format(
                    "[Katana] behaviour attached to {0} (owner={1})",
                    gun.name, SafeIsOwner(gun)));
            }
            // Assigned explicitly so the behaviour is bound to this gun whatever Awake found.
            attached.Gun = gun;
            live[gun] = attached;
            return attached;
        }

        // Lookup without creating.
        public static bool TryGet(Gun gun, out KatanaBehaviour k)
        {
            // Returns false without creating anything. A stale entry whose behaviour was destroyed
            // is removed so later lookups miss at once.
            k = null;
            // ReferenceEquals tests for a true null only, so a destroyed gun that is still a key
            // can be found and its entry pruned.
            if (ReferenceEquals(gun, null))
            {
                return false;
            }
            if (live.TryGetValue(gun, out k))
            {
                if (k != null)
                {
                    return true;
                }
                live.Remove(gun);
                k = null;
            }
            return false;
        }

        // Remote swing without a move id.
        public void OnRemoteSwing()
        {
            // −1 means no move id: the remote path plays a generic swing and cosmetics receive
            // move 0.
            OnRemoteSwing(-1);
        }

        // Remote swing: moves 5 and up are specials, 4 is the guard stance.
        public void OnRemoteSwing(int move)
        {
            // OnRemoteSpecial returns true for every move it gets, so ids 5 and above never reach
            // the slash path below.
            if (move >= 5 && OnRemoteSpecial(move))
            {
                return;
            }
            // The guard id only updates the remote pose; it plays no swing overlay and raises no
            // cosmetic swing.
            if (move == KatanaBehaviour.NetMoveGuard)
            {
                // Parry stance flag from a remote katana - drives its idle pose.
                try
                {
                    // Each remote call sits in its own empty catch, so a failure in one visual
                    // does not stop the others.
                    tp.TriggerSwing(move);
                }
                catch
                {
                }
                return;
            }
            try
            {
                // Starts the overlay that LateUpdate evaluates on the muzzle-placed path; the call
                // after it serves the sword-grip path, so both paths react whichever one is in
                // use.
                tpSwing.Trigger();
            }
            catch
            {
            }
            try
            {
                tp.TriggerSwing(move);
            }
            catch
            {
            }
            // Cosmetics see the remote attack.
            KatanaCosmetics.RaiseSwing(Gun, move < 0 ? 0 : move);
        }

        // Results of this player's own secondary effects (see the Secondary* sources).
        public static void OnSecondaryResult(Gun gun, int source, int hits, int kills)
        {
            // Entry point for secondary effects; exceptions are swallowed so an error here cannot
            // break the caller's own effect.
            try
            {
                KatanaBehaviour k;
                if (gun != null && TryGet(gun, out k))
                {
                    // HandleSecondary applies its own equipped and owner checks, so non-owner
                    // copies ignore the result.
                    k.HandleSecondary(source, hits, kills);
                }
            }
            catch
            {
            }
        }

        private void HandleSecondary(int source, int hits, int kills)
        {
            // Only while equipped and only on the owner.
            if (!wasActive || !SafeIsOwner(Gun))
            {
                return;
            }
            // The previous scope is saved and restored in finally, so a nested call or an
            // exception leaves the scope as it was.
            bool savedScope = dashRefundScope;
            // Shockwave, lightning and trail kills refund inside the dash scope.
            if (source == 1 || source == 2 || source == 3)
            {
                // Refunds made while the scope is set are treated as part of the dash's
                // kill-refund budget kept in KatanaDashCore.
                dashRefundScope = true;
            }
            try
            {
                // A wave hit credits the oldest pending crescent whiff.
                if (source == 0 && hits > 0)
                {
                    // Only the oldest pending miss is credited per call, however many targets the
                    // wave hit.
                    CreditPendingWhiff();
                }
                if (kills > 0)
                {
                    // Kills go through the shared handler; hits without kills matter here only for
                    // the crescent credit.
                    OnKatanaKills(kills);
                }
                // Reads KatanaCombat.LastSecondaryPrecisionHits and is throttled to once per 0.5
                // s, so a burst of secondary results in one moment refunds once.
                if (Stats.precisionDashRefund > 0f
                    && KatanaCombat.LastSecondaryPrecisionHits > 0
                    && Time.time - lastSecondaryPrecisionRefund >= 0.5f)
                {
                    lastSecondaryPrecisionRefund = Time.time;
                    RefundDashScoped(Stats.precisionDashRefund);
                }
            }
            finally
            {
                dashRefundScope = savedScope;
            }
        }

        // Cosmetic/ability extensions read this to parent cosmetics on the model.
        public Transform ModelRoot
        {
            get { return modelRoot; }
        }

        // Inspect: plays a motion style once no slash, dash, plunge or guard is running.
        public void OnInspectRequested()
        {
            try
            {
                // Inspect is refused while any action runs, so its motion cannot overlap a slash,
                // dash, plunge or raised guard.
                if (swinging || dashTimer > 0f || IsPlungingNow || stanceOn)
                {
                    return;
                }
                // false marks a player-requested inspect, which plays even when the gun has no
                // motion style and at the normal rate of 1.
                BeginInspectMotion(false);
            }
            catch
            {
            }
        }

        // HUD text (cold path, avoid allocations).
        public int GetHudText(char[] buffer)
        {
            // Writes the secondary HUD text into buffer and returns its length; a null or empty
            // buffer gets nothing and returns 0.
            if (buffer == null || buffer.Length == 0)
            {
                return 0;
            }
            // In parry mode the slot shows the gauge percentage instead of dash charges.
            if (ParryReplacesDash)
            {
                return ParryHudText(buffer);
            }
            float rem = DashRechargeRemaining;
            // Seconds are rounded up and capped at 9999: 2.1 s left shows 3.
            int remSeconds = rem > 0f ? Mathf.Min(9999, Mathf.CeilToInt(rem)) : 0;
            int max = DashMaxCharges;
            int w = 0;
            // Several charges with at least one ready: count, 'x', then the seconds to the next
            // charge if any. With 2 charges and 2.4 s left the text is "2x 3"; the time part is
            // dropped when fewer than two cells remain.
            if (max > 1 && dashCharges > 0)
            {
                w = WriteNumber(buffer, w, Mathf.Clamp(dashCharges, 0, 99));
                if (w < buffer.Length)
                {
                    buffer[w++] = 'x';
                }
                if (remSeconds > 0 && w + 1 < buffer.Length)
                {
                    buffer[w++] = ' ';
                    w = WriteNumber(buffer, w, remSeconds);
                }
                return w;
            }
            // One charge or an empty pool: an infinity sign when ready, otherwise just the seconds
            // to the next charge.
            if (remSeconds <= 0)
            {
                buffer[0] = '∞';
                return 1;
            }
            return WriteNumber(buffer, 0, remSeconds);
        }

        /// <summary>
        /// Writes v in decimal starting at index at and returns the index after it; negatives
        /// become 0. When the buffer is too short only the lowest digits fit: 1234 with two cells
        /// left writes "34".
        /// </summary>
        private static int WriteNumber(char[] buffer, int at, int v)
        {
            if (v < 0)
            {
                v = 0;
            }
            int digits = 1;
            // Counts decimal digits; 0 still takes one digit.
            for (int t = v / 10; t > 0; t /= 10)
            {
                digits++;
            }
            if (at + digits > buffer.Length)
            {
                digits = buffer.Length - at;
            }
            if (digits <= 0)
            {
                return at;
            }
            for (int i = at + digits - 1; i >= at; i--)
            {
                buffer[i] = (char)('0' + (v % 10));
                v /= 10;
            }
            return at + digits;
        }

        /// <summary>
        /// Accessors into Gun's private members, looked up once by InitReflection. Either stays
        /// null if its lookup fails, and the callers then skip the feature that needs it.
        /// </summary>
        private static AccessTools.FieldRef<Gun, PlayerAnimation> animatorRef;
        private static MethodInfo invokeSecondaryHud;
        private static bool reflectionInit;

        private static void InitReflection()
        {
            if (reflectionInit)
            {
                return;
            }
            // Marked before trying, so a failed lookup is not retried by later behaviours.
            reflectionInit = true;
            try
            {
                animatorRef = AccessTools.FieldRefAccess<Gun, PlayerAnimation>("animator");
            }
            catch (Exception e)
            {
                KatanaPlugin.Logger?.LogWarning("[Katana] Gun.animator not accessible: " + e.Message);
            }
            try
            {
                // UpdateHud invokes it with the text length and the buffer, matching the (int,
                // char[]) signature requested here.
                invokeSecondaryHud = AccessTools.Method(
                    typeof(Gun), "InvokeOnUpdateSecondaryHUDText", new Type[] { typeof(int), typeof(char[]) });
            }
            catch (Exception e)
            {
                KatanaPlugin.Logger?.LogWarning(
                    "[Katana] InvokeOnUpdateSecondaryHUDText lookup failed: " + e.Message);
            }
            if (invokeSecondaryHud == null)
            {
                KatanaPlugin.Logger?.LogWarning(
                    "[Katana] InvokeOnUpdateSecondaryHUDText not found; dash HUD will not update.");
            }
        }

        /// <summary>
        /// Returns null when reflection failed, the gun is gone or the read throws; callers treat
        /// null as "no rig available".
        /// </summary>
        private PlayerAnimation Animator
        {
            get
            {
                if (animatorRef == null || ReferenceEquals(Gun, null))
                {
                    return null;
                }
                try
                {
                    return animatorRef(Gun);
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Ownership read that never throws; a null or failing gun counts as not owned, which makes
        /// Update skip its gameplay logic.
        /// </summary>
        private static bool SafeIsOwner(Gun g)
        {
            try
            {
                return g != null && g.IsOwner;
            }
            catch
            {
                return false;
            }
        }

        // Swing templates (0..2 = combo slashes, 3 = dash): euler keyframes.
        private struct SwingDef
        {
            /// <summary>
            /// Euler angles of the blade at the sweep's start and end; EvaluatePose lerps these per
            /// component.
            /// </summary>
            public Vector3 start;
            public Vector3 end;
            /// <summary>
            /// Seconds at swing speed 1; StartSwing divides it by the effective speed.
            /// </summary>
            public float duration;
            /// <summary>
            /// Multipliers fed into SlashParams: damage and reach relative to the configured slash,
            /// arc relative to the configured base arc.
            /// </summary>
            public float damage;
            public float range;
            public float arc;
            public float knockback;
            /// <summary>
            /// Progress after which a held or buffered input chains straight into the next swing.
            /// </summary>
            public float cancelAt;
            /// <summary>
            /// False for the dash sweep: StartSwing marks its hit as done, so AdvanceSwing makes no
            /// strike for it.
            /// </summary>
            public bool slash;
        }

        /// <summary>
        /// Builds a fresh template per call, so finisher damage, finisher knockback and the
        /// dash-sweep duration follow live config values.
        /// </summary>
        private static SwingDef GetSwing(int index)
        {
            switch (index)
            {
                case 0: // horizontal slash
                    return new SwingDef
                    {
                        start = new Vector3(-55f, 55f, -45f),
                        end = new Vector3(35f, -55f, -45f),
                        duration = 0.36f, damage = 1f, range = 1f, arc = 1f, knockback = 0f, cancelAt = 0.62f,
                        slash = true
                    };
                case 1: // reverse diagonal slash
                    return new SwingDef
                    {
                        start = new Vector3(0f, -80f, 90f),
                        end = new Vector3(8f, 75f, 90f),
                        duration = 0.36f, damage = 1f, range = 1f, arc = 1f, knockback = 0f, cancelAt = 0.62f,
                        slash = true
                    };
                case 2: // finisher
                    return new SwingDef
                    {
                        start = new Vector3(-95f, 5f, 0f),
                        end = new Vector3(55f, 0f, 0f),
                        duration = 0.52f, damage = Cfg(KatanaPlugin.FinisherMultiplier, 1.8f),
                        range = 1.15f, arc = 0.6f, knockback = Cfg(KatanaPlugin.FinisherKnockback, 8f),
                        cancelAt = 0.75f,
                        slash = true
                    };
                default: // dash sweep: no hit of its own
                    // The sweep lasts 1.6× the dash, clamped to 0.22–0.5 s: the 0.28 s default
                    // gives 0.448 s, a 0.4 s dash gives 0.64, clamped to 0.5.
                    float dashDuration = Mathf.Clamp(Cfg(KatanaPlugin.DashDuration, 0.28f) * 1.6f, 0.22f, 0.50f);
                    return new SwingDef
                    {
                        start = new Vector3(8f, -80f, -90f),
                        end = new Vector3(-6f, 75f, -90f),
                        duration = dashDuration, damage = 0f, range = 1f, arc = 1f, knockback = 0f,
                        cancelAt = 0.62f, slash = false
                    };
            }
        }

        /// <summary>
        /// A missing config entry falls back to the given default, so this code also works before
        /// the plugin has bound its settings.
        /// </summary>
        private static float Cfg(ConfigEntry<float> e, float fallback)
        {
            return e != null ? e.Value : fallback;
        }

        private static bool Cfg(ConfigEntry<bool> e, bool fallback)
        {
            return e != null ? e.Value : fallback;
        }

        // Dash state lives in the shared KatanaDashCore.
        private float dashReadyTime { get { return dashCore.readyTime; } set { dashCore.readyTime = value; } }
        // Pie-wedge maximum for the current recharge, see KatanaDashCore.cooldownTotal.
        private float dashCooldownTotal { get { return dashCore.cooldownTotal; } set { dashCore.cooldownTotal = value; } }

        /// <summary>
        /// Owner behaviour whose gun is currently equipped; set on each active owner frame and
        /// cleared on unequip or destroy.
        /// </summary>
        public static KatanaBehaviour LocalActive { get; private set; }

        // Remaining cooldown seconds for HUD.
        public float DashCooldownRemaining
        {
            // Clamped at 0, so a ready time in the past reads as no cooldown.
            get { return Mathf.Max(0f, dashReadyTime - Time.time); }
        }

        // Seconds until the next charge lands (0 when full).
        public float DashRechargeRemaining
        {
            get
            {
                // Returns 0 at full charges even if the stored ready time is still ahead.
                return dashCharges < DashMaxCharges ? Mathf.Max(0f, dashReadyTime - Time.time) : 0f;
            }
        }

        public int DashCharges { get { return dashCharges; } }

        public int DashMaxCharges
        {
            get
            {
                // Negative extra charges are ignored, so the pool holds at least one charge.
                return 1 + Mathf.Max(0, Stats.dashExtraCharges);
            }
        }
        private int dashCharges { get { return dashCore.charges; } set { dashCore.charges = value; } }

        // Length of one fresh recharge: base cooldown scaled by the effective cooldown multiplier.
        private float FreshDashCooldownTotal
        {
            get
            {
                // Example: a 5 s base cooldown with an effective multiplier of 0.8 gives 4 s; a
                // negative config value gives 0.
                return Mathf.Max(0f, Cfg(KatanaPlugin.DashCooldown, 5f)) * Stats.EffectiveDashCooldownMult;
            }
        }

        private bool issenRefundedThisDash { get { return dashCore.issenUsed; } set { dashCore.issenUsed = value; } }

        // Kill speed stacks (up to 5, 4 s each).
        public int KillSpeedStacks
        {
            // Counts slots whose expiry is still ahead; expired slots stay in the array until
            // AddKillSpeedStacks reuses them.
            get
            {
                int n = 0;
                float now = Time.time;
                for (int i = 0; i < killSpeedExpiry.Length; i++)
                {
                    if (killSpeedExpiry[i] > now)
                    {
                        n++;
                    }
                }
                return n;
            }
        }

        public int RhythmStacks
        {
            get
            {
                // Same counting as KillSpeedStacks over the rhythm slots; RhythmMult turns the
                // count into a damage multiplier.
                int n = 0;
                float now = Time.time;
                for (int i = 0; i < rhythmExpiry.Length; i++)
                {
                    if (rhythmExpiry[i] > now)
                    {
                        n++;
                    }
                }
                return n;
            }
        }

        // Total of the current recharge for the HUD pie wedge.
        public float DashCooldownTotal
        {
            get { return dashCooldownTotal; }
        }

        /// <summary>
        /// Registers even a component added without Attach, binding it to the Gun on the same
        /// GameObject when none was set.
        /// </summary>
        private void Awake()
        {
            // Reflection is set up once for all instances.
            InitReflection();
            if (Gun == null)
            {
                Gun = GetComponent<Gun>();
            }
            if (Gun != null)
            {
                live[Gun] = this;
            }
        }

        private void Update()
        {
            // Read once so the whole frame works on the same gun reference.
            Gun gun = Gun;
            if (gun == null)
            {
                return;
            }
            try
            {
                // Remote copies do no gameplay here; their visuals come from LateUpdate and
                // OnRemoteSwing.
                if (!SafeIsOwner(gun))
                {
                    return;
                }
                // Unequip is seen on the first inactive frame; the reset runs once because
                // wasActive goes false right after.
                if (!gun.Active)
                {
                    if (wasActive)
                    {
                        OnUnequipped();
                    }
                    wasActive = false;
                    if (LocalActive == this)
                    {
                        LocalActive = null;
                    }
                    return;
                }
                // Set on every active frame, so the owner katana that is equipped is the one
                // exposed.
                LocalActive = this;  // equipped now
                if (!wasActive)
                {
                    wasActive = true;
                    lastHudValue = int.MinValue;  // force HUD redraw on re-equip
                    // Fresh animation on each equip.
                    motion.Reset();
                    motion.TriggerEquip();
                    // Equip sound.
                    KatanaCustomSound.Sheath();
                }

                Player player = gun.Player;
                if (player == null)
                {
                    return;
                }
                bool menuOpen = Menu.Instance != null && Menu.Instance.IsOpen;
                // A fire lock or an open menu blocks new actions; running swings, dashes and
                // timers still tick.
                bool canAct = !player.IsFireLocked && !menuOpen;
                float dt = Time.deltaTime;

                bool firePressed = false;
                bool fireStarted = false;
                bool aimPressed = false;
                PlayerControls pc = PlayerInput.Controls;
                // Input is sampled only when the player can act, so locked frames read as no input
                // at all.
                if (pc != null && canAct)
                {
                    PlayerControls.PlayerActions act = pc.Player;
                    // IsPressed lets a held button keep chaining swings; WasPressedThisFrame marks
                    // a fresh press for buffering, the plunge and the guard.
                    firePressed = act.Fire.IsPressed();
                    fireStarted = act.Fire.WasPressedThisFrame();
                    // Aim drives the dash or, in parry mode, the guard.
                    aimPressed = act.Aim.WasPressedThisFrame();
                }

                if (!canAct)
                {
                    // A buffered press made before a lock is discarded rather than firing when the
                    // lock lifts.
                    buffered = false;
                }

                // Guard damage reduction applies while swinging, dashing or in stance.
                KatanaMechanics.GuardActive = Stats.guardDamageReduction > 0f
                    && (swinging || dashTimer > 0f || stanceOn);
                // Held move speed is pushed every active frame; a failure is logged once and the
                // rest of the frame still runs.
                try
                {
                    // Held move speed bonus.
                    KatanaMechanics.SetHeldMoveSpeed(player, Stats.moveSpeedBonus);
                }
                catch (Exception e)
                {
                    LogCombatError(e);
                }
                // Muramasa ticks with this frame's delta; OnUnequipped calls KatanaMuramasa.Clear
                // to undo its state.
                KatanaMuramasa.Tick(gun, player, Stats, dt);

                // Plunge: attack in mid-air while looking down to dive into an area slam on
                // landing. Runs before the attack logic so a plunging/recovering katana ignores slashes.
                if (TickPlunge(gun, player, dt, canAct, fireStarted))
                {
                    // Swallow this frame's inputs.
                    aimPressed = false;
                    // Clearing the pressed and buffered flags keeps the guard, dash and slash
                    // logic below from reacting to the input that started or continued the dive.
                    fireStarted = false;
                    firePressed = false;
                    buffered = false;
                }
                // Runs before new actions start, so inspect cues and the equip flourish see this
                // frame's motion state.
                TickMotionCues(gun);
                // Recharging before the dash check lets a charge that matures this frame be spent
                // at once.
                TickDashCharges();

                // Parry mode: the dash slot becomes a held guard.
                if (TickParryStance(gun, player, dt, canAct, aimPressed, fireStarted))
                {
                    // When the guard handled this frame, fire input is cleared so no slash starts
                    // under the raised guard.
                    firePressed = fireStarted = false;
                    buffered = false;
                }

                // Aim dashes unless parry mode holds the slot.
                if (Stats.parry <= 0 & aimPressed
                    && Cfg(KatanaPlugin.DashEnabled, true)
                    && dashCharges > 0
                    && dashTimer <= 0f)
                {
                    // Spends a charge and starts the dash sweep. It needs a fresh aim press, a
                    // ready charge, no dash already running and parry mode off.
                    StartDash(gun, player);
                }

                // Sweeps the chest path and ends the dash, with its end effects, once the timer
                // runs out.
                if (dashTimer > 0f)
                {
                    TickDash(gun, player, dt);
                }

                // Echo slash fires 0.15s after the finisher.
                if (echoAt > 0f && Time.time >= echoAt)
                {
                    // FireEcho clears echoAt before striking, so a failing echo is not retried
                    // each frame.
                    FireEcho(gun);
                }

                if (pendingWhiffs.Count > 0)
                {
                    // Resolves misses whose wait has expired, clearing rhythm stacks or applying
                    // the Muramasa penalty for each.
                    TickPendingWhiffs();
                }
                // Buffer the next swing input.
                if (swinging && fireStarted)
                {
                    buffered = true;
                }

                if (swinging)
                {
                    // Holding fire keeps chaining: wantsNext is true while fire is held or
                    // buffered and the player can act.
                    AdvanceSwing(gun, dt, canAct && (firePressed || buffered));
                }
                else if (canAct)
                {
                    if (firePressed || fireStarted || buffered)
                    {
                        // Idle with fire held, pressed or buffered: start the next combo step, or
                        // step 0 after a pause.
                        StartSwing(gun, NextComboIndex());
                    }
                }
                if (trail != null)
                {
                    // Written only on change, to avoid touching the trail renderer every frame.
                    if (trail.emitting != swinging)
                    {
                        trail.emitting = swinging;
                    }
                }

                try
                {
                    // Feel ticks after the swing, so it already sees this frame's impact.
                    feel.Tick(gun, dt);
                }
                catch (Exception e)
                {
                    LogCombatError(e);
                }

                if (swinging)
                {
                    // Runs after AdvanceSwing, so the kick uses this frame's progress.
                    ApplyCameraKick(player);
                }

                // Procedural draw/walk/sprint/slide/air/landing motion.
                motion.Update(dt, new KatanaMotionInput
                {
                    planarSpeed = new Vector2(player.Velocity.x, player.Velocity.z).magnitude,
                    yVelocity = player.YVelocity,
                    grounded = player.Grounded,
                    sprinting = player.IsSprinting,
                    sliding = player.Sliding,
                    crouching = player.Crouching
                });
                // UpdateHud redraws only when the packed HUD value changes.
                UpdateHud(gun);
            }
            catch (Exception e)
            {
                // Logged once; a repeating error would otherwise log every frame.
                if (!loggedUpdateError)
                {
                    loggedUpdateError = true;
                    KatanaPlugin.Logger?.LogError("[Katana] Update error (logged once): " + e);
                }
            }
        }

        private void LateUpdate()
        {
            Gun gun = Gun;
            if (gun == null)
            {
                return;
            }
            try
            {
                // Nothing is drawn until the gun has a model to parent the blade to.
                Transform gunModel = gun.GunModel;
                if (gunModel == null)
                {
                    return;
                }
                bool owner = SafeIsOwner(gun);
                // The owner sees the camera-space blade only while equipped; a holstered owner gun
                // gets neither first- nor third-person posing below.
                bool firstPersonView = owner && gun.Active;

                // Style is captured from the first gun model seen and is not refreshed when the
                // model is rebuilt.
                if (!styleCaptured)
                {
                    CaptureStyle(gunModel);
                }

                // Rebuild when GunModel is recreated.
                if (modelRoot == null)
                {
                    // Builds the blade under the current gun model; the null check also catches a
                    // blade destroyed together with an old gun model.
                    BuildModel(gunModel, owner);
                }
                else if (modelRoot.parent != gunModel)
                {
                    // Moving with worldPositionStays false keeps the blade's local pose under a
                    // recreated gun model.
                    modelRoot.SetParent(gunModel, false);
                    placedThirdPerson = false;
                }
                // Redo the third-person placement whenever the GunModel is reparented.
                Transform parent = gunModel.parent;
                if (!ReferenceEquals(parent, lastGunModelParent))
                {
                    lastGunModelParent = parent;
                    placedThirdPerson = false;
                }

                // Late trail attempt for a blade that has none; the attempt flag limits it to one
                // try.
                if (modelRoot != null && trail == null && !trailAttempted
                    && Cfg(KatanaPlugin.ShowTrail, true))
                {
                    trailAttempted = true;
                    trail = KatanaVisual.AddTrail(modelRoot, styleLayer, styleMask);
                }

                // Rescan and hide the gun's own renderers every 2s; reapply the cache in between.
                rescanTimer -= Time.deltaTime;
                // A full rescan every 2 s catches renderers added later; in between, the cached
                // list is re-hidden without searching.
                if (rescanTimer <= 0f)
                {
                    rescanTimer = 2f;
                    hideCache.Clear();
                    KatanaVisual.HideRenderers(gun, hideCache);
                }
                else if (hideCache.Count > 0)
                {
                    KatanaVisual.HideRenderers(gun, hideCache);
                }

                if (modelRoot == null)
                {
                    return;
                }

                if (firstPersonView)
                {
                    // First-person pose first, then the arms: hidden while HideArms is on,
                    // otherwise left alone or restored.
                    PoseFirstPerson(gun);
                    UpdateArms(true);
                }
                else
                {
                    // Third person never hides the first-person arm meshes, and restores them if
                    // they were taken.
                    UpdateArms(false);
                    if (!owner && Cfg(KatanaPlugin.SwordGrip, true))
                    {
                        // Remote holder: full 3rd-person animation.
                        tp.Pose(gun, gunModel, modelRoot, Time.deltaTime);
                        // The saya pose comes from the same third-person animation, after the
                        // blade is posed.
                        ApplyThirdPersonSaya(gun);
                    }
                    else if (!owner)
                    {
                        // Placed once along the barrel, swing overlay only.
                        if (!placedThirdPerson)
                        {
                            // Muzzle placement and rest rotation are computed once per reparent;
                            // each later frame only applies the swing overlay on top.
                            KatanaVisual.PlaceAlongMuzzle(gun, gunModel, modelRoot);
                            tpRestLocalRot = modelRoot.localRotation;
                            if (Cfg(KatanaPlugin.SwordGrip, true))
                            {
                                // Tilts the rest pose 55° about local x for the sword grip.
                                tpRestLocalRot *= Quaternion.Euler(-55f, 0f, 0f);
                            }
                            placedThirdPerson = true;
                        }
                        // The overlay is multiplied after the rest rotation, so it turns the blade
                        // in its own local frame.
                        modelRoot.localRotation = tpRestLocalRot * tpSwing.Evaluate(Time.deltaTime);
                    }
                }
            }
            catch (Exception e)
            {
                if (!loggedLateError)
                {
                    loggedLateError = true;
                    KatanaPlugin.Logger?.LogError("[Katana] LateUpdate error (logged once): " + e);
                }
            }
        }

        private void OnDisable()
        {
            try
            {
                // Clear the guard flag and the held move speed a disable would otherwise leave behind.
                if (wasActive)
                {
                    // GuardActive and the held move speed outlive this component's frame logic, so
                    // a disable while equipped must clear them; OnUnequipped does the same on a
                    // normal holster.
                    KatanaMechanics.GuardActive = false;
                    try
                    {
                        if (Gun != null && Gun.Player != null)
                        {
                            KatanaMechanics.SetHeldMoveSpeed(Gun.Player, 0f);
                        }
                    }
                    catch
                    {
                    }
                }
                // Runs on every disable, equipped or not; RestoreArms does nothing if the arms
                // were not taken.
                RestoreArms();
                // Also drops a plunge, the cue state and a raised guard.
                ResetSwingState();
                KatanaSaya.Hide(sayaModel);
                dashTimer = 0f;
                pendingWhiffs.Clear();
                // The next enabled frame counts as a fresh equip and replays the equip animation
                // and sound.
                wasActive = false;
            }
            catch
            {
            }
        }

        private void OnDestroy()
        {
            // Cleared first, so nothing reaches the destroyed behaviour through the static
            // pointer.
            if (LocalActive == this)
            {
                LocalActive = null;
            }
            try
            {
                RestoreArms();
                KatanaBehaviour current;
                // The entry is removed only while it still points here; another behaviour
                // registered for the same gun is left alone.
                if (!ReferenceEquals(Gun, null) && live.TryGetValue(Gun, out current) && current == this)
                {
                    live.Remove(Gun);
                }
                if (modelRoot != null)
                {
                    // Destroys the blade hierarchy built under the gun model.
                    UnityEngine.Object.Destroy(modelRoot.gameObject);
                }
                DestroySaya();
                modelRoot = null;
                trail = null;
                dashHits.Clear();
            }
            catch
            {
            }
            // Second pass in its own try, so a failure above does not skip the pruning.
            try
            {
                // Prune stale entries and any other key still pointing at this behaviour.
                List<Gun> dead = null;
                foreach (KeyValuePair<Gun, KatanaBehaviour> kv in live)
                {
                    // kv.Key == null uses Unity's null test, so guns destroyed since they were
                    // registered are pruned too.
                    if (kv.Key == null || kv.Value == null || kv.Value == this)
                    {
                        (dead ??= new List<Gun>()).Add(kv.Key);
                    }
                }
                if (dead != null)
                {
                    foreach (Gun g in dead)
                    {
                        live.Remove(g);
                    }
                }
            }
            catch
            {
            }
        }

        private void CaptureStyle(Transform gunModel)
        {
            // Marked first, so a throw below does not cause a new capture attempt every frame.
            styleCaptured = true;
            // The gun model's first renderer gives layer, rendering mask and shadow mode; with
            // none, the model's own layer, mask 1 and shadows on are used.
            Renderer r = KatanaVisual.FirstRenderer(gunModel);
            styleRenderer = r;
            if (r != null)
            {
                styleLayer = r.gameObject.layer;
                styleMask = r.renderingLayerMask;
                styleShadows = r.shadowCastingMode;
            }
            else
            {
                styleLayer = gunModel.gameObject.layer;
                styleMask = 1u;
                styleShadows = ShadowCastingMode.On;
            }
        }

        private void BuildModel(Transform gunModel, bool owner)
        {
            // First-person owner view: no shadow. Other players: world shadows.
            ShadowCastingMode shadows = owner ? ShadowCastingMode.Off : styleShadows;
            // Returns null if the blade could not be built; the next LateUpdate tries again
            // because modelRoot stays null.
            modelRoot = KatanaVisual.Build(gunModel, styleLayer, styleRenderer, shadows);
            if (modelRoot == null)
            {
                return;
            }
            // Includes inactive children, so parts enabled later also match the gun's rendering
            // mask.
            foreach (Renderer r in modelRoot.GetComponentsInChildren<Renderer>(true))
            {
                r.renderingLayerMask = styleMask;
            }
            trail = KatanaVisual.AddTrail(modelRoot, styleLayer, styleMask);
            // With no trail and ShowTrail on, the flag is set so LateUpdate does not retry; with
            // ShowTrail off it stays clear, so turning the option on later adds a trail.
            trailAttempted = trail != null || Cfg(KatanaPlugin.ShowTrail, true);
            placedThirdPerson = false;
            try
            {
                tp.Reset(); // new model: capture fresh references on first TP pose
            }
            catch
            {
            }
            // Forces a full renderer rescan on the next LateUpdate.
            hideCache.Clear();
            rescanTimer = 0f;
            if (owner)
            {
                // Only the owner's blade takes the configured world scale and thin handle here;
                // remote blades are not scaled in this method.
                KatanaVisual.SetWorldScale(modelRoot, Cfg(KatanaPlugin.ModelScale, 1f));
                // Thinner first-person handle.
                float thin = Mathf.Clamp(Cfg(KatanaPlugin.FirstPersonHandleThickness, 0.6f), 0.3f, 1f);
                // Children searched by name directly under the blade root; a missing child is
                // skipped. Width and height shrink to the clamped thickness while length stays 1.
                string[] handleQuads = { "handle", "wrap" };
                for (int i = 0; i < handleQuads.Length; i++)
                {
                    Transform t = modelRoot.Find(handleQuads[i]);
                    if (t != null)
                    {
                        t.localScale = new Vector3(thin, thin, 1f);
                    }
                }
            }
            KatanaPlugin.Verbose(string.Format(
                "[Katana] model built on {0} (firstPerson={1}, layer={2}, mask={3}, trail={4})",
                Gun.name, owner, styleLayer, styleMask, trail != null));
            // Cosmetics/abilities hang off the model (after sizing, so they inherit world scale).
            KatanaCosmetics.RaiseModelBuilt(Gun, modelRoot, styleLayer, styleMask, owner);
        }

        // ---------------------------------------------------------------------
        // Transforms
        // ---------------------------------------------------------------------

        private void PoseFirstPerson(Gun gun)
        {
            Player player = gun.Player;
            if (player == null)
            {
                return;
            }
            // Without a player look the blade keeps its previous pose this frame.
            PlayerLook look = player.PlayerLook;
            if (look == null)
            {
                return;
            }
            Transform cam = look.transform;
            Quaternion camRot = cam.rotation;

            // Procedural motion, scaled by the configurable response.
            Vector3 moveOffset;
            Quaternion moveRot;
            // Motion output is in camera space: an offset near the grip and a rotation applied
            // after the camera rotation.
            motion.Evaluate(out moveOffset, out moveRot);
            // Scale the motion about the idle grip position, not about zero.
            Vector3 idleGrip = KatanaPlugin.GripPosition != null
                ? KatanaPlugin.GripPosition.Value
                : moveOffset;
            // Example: idle grip x 0.16, motion x 0.20 and scale 0.6 give 0.16 + 0.04 × 0.6 =
            // 0.184; scale 0 pins the blade at the grip. Without a grip setting the idle grip
            // equals the motion offset and scaling has no effect.
            float ms = Cfg(KatanaPlugin.MotionScale, 0.6f);
            moveOffset = idleGrip + (moveOffset - idleGrip) * Mathf.Clamp(ms, 0f, 2f);

            Vector3 idle = KatanaPlugin.ViewOffset != null ? KatanaPlugin.ViewOffset.Value : Vector3.zero;
            // Example: model scale 1 and first-person scale 0.55 give a world scale of 0.55.
            float scale = Cfg(KatanaPlugin.ModelScale, 1f)
                          * Mathf.Clamp(Cfg(KatanaPlugin.FirstPersonScale, 0.55f), 0.05f, 5f);

            // The solver is wanted only when IK is on and the arms are shown; EnsureIK may still
            // return null while the rig is not ready.
            KatanaArmsIK solver = Cfg(KatanaPlugin.ArmsIK, true) && !Cfg(KatanaPlugin.HideArms, false)
                ? EnsureIK() : null;

            if (solver != null)
            {
                // Calibrates on first use and again after the sword-grip option changes, because
                // the grip frame depends on it.
                if (!solver.GripFrameCalibrated || calibratedSwordGrip != Cfg(KatanaPlugin.SwordGrip, true))
                {
                    CalibrateGripFrame(gun, solver, cam);
                }
                // Capture the animated pose before this frame's hand cues overwrite it.
                try
                {
                    // Order matters: the animated pose is captured before hand cues are set, and
                    // detach runs after the solve so it moves the blade from its placed pose.
                    solver.CaptureAnimatedPose();
                }
                catch
                {
                }
                // Blade position is the camera plus the rotated sum of view offset, motion offset
                // and blade shake.
                modelRoot.SetPositionAndRotation(
                    cam.position + camRot * (idle + moveOffset + feel.BladeShake),
                    camRot * moveRot);
                KatanaVisual.SetWorldScale(modelRoot, scale);
                // Hand cues share the blade's anchor and offsets, so the hands follow the same
                // motion.
                ApplyMotionHands(solver, cam.position, camRot, idleGrip, idle + feel.BladeShake);
                try
                {
                    // Weight 1 asks for full IK toward the placed blade.
                    solver.Solve(modelRoot, 1f);
                }
                catch
                {
                }
                ApplyMotionDetach(camRot);
                ApplyMotionSaya(gun, cam.position, camRot, idleGrip, idle + feel.BladeShake);
                return;
            }

            // Fallback when IK is unavailable: no cues.
            Transform weapon = null;
            // Without IK the blade can anchor to the animated weapon root while AnchorToHands is
            // on.
            if (Cfg(KatanaPlugin.AnchorToHands, true))
            {
                PlayerAnimation anim = Animator;
                if (anim != null)
                {
                    try
                    {
                        weapon = anim.WeaponRoot;
                    }
                    catch
                    {
                        weapon = null;
                    }
                }
            }

            // The grip offset, or a built-in default, is the camera-space spot the weapon root is
            // assumed to occupy.
            Vector3 offset = KatanaPlugin.GripPosition != null
                ? KatanaPlugin.GripPosition.Value
                : new Vector3(0.16f, -0.26f, 0.40f);

            // Anchor to animated hands; camera offset fallback when unresolved or disabled.
            Vector3 anchor = weapon != null ? weapon.position : cam.position + camRot * offset;
            // moveOffset − offset keeps only the motion's deviation from the grip. With no weapon
            // root the result equals camera + rotated (view offset + motion offset), the IK
            // placement without shake.
            modelRoot.SetPositionAndRotation(
                anchor + camRot * (idle + (moveOffset - offset)),
                camRot * moveRot);
            KatanaVisual.SetWorldScale(modelRoot, scale);
            KatanaSaya.Hide(sayaModel); // no animated sheath without IK
        }

        // One-time: read actual hand directions at runtime and record the grip frame.
        private void CalibrateGripFrame(Gun gun, KatanaArmsIK solver, Transform cam)
        {
            // Marked before any work, so a failed or abandoned calibration is not repeated every
            // frame; only a sword-grip change triggers another.
            solver.GripFrameCalibrated = true;
            calibratedSwordGrip = Cfg(KatanaPlugin.SwordGrip, true);
            try
            {
                // All directions below are expressed in the weapon root's local space.
                Transform weaponRoot = solver.WeaponRootTransform;
                if (weaponRoot == null || cam == null)
                {
                    return;
                }
                Vector3 fwd = Vector3.zero;
                // Prefer the real muzzle offset.
                Transform fp = gun.GunData.firePoint;
                Transform gm = gun.GunModel;
                // The muzzle direction is used only when the fire point is a distinct child of the
                // gun model.
                if (fp != null && gm != null && fp != gm && fp.IsChildOf(gm))
                {
                    Vector3 d = fp.position - gm.position;
                    // At least 5 cm apart (0.05² = 0.0025), so the direction is meaningful.
                    if (d.sqrMagnitude >= 0.0025f)
                    {
                        Vector3 fCand = weaponRoot.InverseTransformDirection(d.normalized);
                        // Snapped to the nearest local axis within 25°; otherwise the raw
                        // normalised direction is kept.
                        fwd = SnapToAxis(fCand, 25f);
                    }
                }
                // Fallback when no usable fire point exists: camera forward, snapped to the
                // nearest axis within 90°.
                if (fwd == Vector3.zero)
                {
                    Vector3 camFwd = weaponRoot.InverseTransformDirection(cam.forward);
                    fwd = SnapToAxis(camFwd, 90f);
                    KatanaPlugin.Verbose("[Katana] grip frame: barrel axis taken from camera forward.");
                }
                Vector3 upCand = weaponRoot.InverseTransformDirection(cam.up);
                // Up is chosen among axes not aligned with fwd, so it cannot land on the barrel
                // axis.
                Vector3 up = SnapToAxis(upCand, 90f, fwd);
                // Gives up when forward and up are less than about 18° apart (cos 18° ≈ 0.95),
                // leaving the previous grip frame in place.
                if (Mathf.Abs(Vector3.Dot(fwd.normalized, up.normalized)) > 0.95f)
                {
                    return;
                }
                if (Cfg(KatanaPlugin.SwordGrip, true))
                {
                    // Sword grip: blade along the up axis, tilted slightly forward.
                    Vector3 shear = up.normalized + fwd.normalized * 0.3f;
                    // Example: up (0,1,0) and fwd (0,0,1) give shear (0,1,0.3), normalised to
                    // about (0,0.958,0.287), a tilt of roughly 17° toward fwd.
                    Vector3 upTarget = shear.normalized;
                    // The blade looks along the tilted up axis, with the reversed barrel as its
                    // up.
                    solver.GripFrame = Quaternion.LookRotation(upTarget, -fwd);
                }
                else
                {
                    // Gun grip: blade along the barrel, up matching the camera's.
                    solver.GripFrame = Quaternion.LookRotation(fwd, up);
                }
                KatanaPlugin.Verbose(string.Format(
                    "[Katana] grip frame calibrated: fwd={0} up={1} euler={2}",
                    fwd, up, solver.GripFrame.eulerAngles));
            }
            catch (Exception e)
            {
                KatanaPlugin.Verbose("[Katana] grip frame calibration failed: " + e.Message);
            }
        }

        /// <summary>
        /// Candidate directions for SnapToAxis: the six signed unit axes.
        /// </summary>
        private static readonly Vector3[] Axes =
        {
            Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back
        };

        /// <summary>
        /// Returns the axis closest to v within maxAngle, else v normalised; a near-zero v comes
        /// back unchanged. Example: maxAngle 25° sets the threshold at cos 25° ≈ 0.906; v = (0.95,
        /// 0.31, 0) has dot 0.95 with right and snaps to right.
        /// </summary>
        private static Vector3 SnapToAxis(Vector3 v, float maxAngle, Vector3 exclude = default)
        {
            if (v.sqrMagnitude < 1e-8f)
            {
                return v;
            }
            v.Normalize();
            Vector3 best = v;
            // The small subtraction lets an axis at exactly maxAngle still qualify.
            float bestDot = Mathf.Cos(maxAngle * Mathf.Deg2Rad) - 0.0001f;
            for (int i = 0; i < Axes.Length; i++)
            {
                // Axes with |dot| above 0.7 against exclude, within about 46° of it either way,
                // are skipped.
                if (exclude != Vector3.zero && Mathf.Abs(Vector3.Dot(Axes[i], exclude.normalized)) > 0.7f)
                {
                    continue;
                }
                float d = Vector3.Dot(Axes[i], v);
                if (d > bestDot)
                {
                    bestDot = d;
                    best = Axes[i];
                }
            }
            return best;
        }

        // Small camera kick during the strike window.
        // CameraKick trims amplitude; 0 disables it.
        private static readonly Vector2[] KickDir =
        {
            new Vector2(1.1f, -1.3f),   // horizontal slash
            new Vector2(-0.4f, 1.6f),   // reverse diagonal
            new Vector2(2.6f, 0f),      // finisher
            new Vector2(-0.4f, 1.7f)    // dash
        };

        private void ApplyCameraKick(Player player)
        {
            // Gain scales the kick; 0 or a negative value turns it off.
            float gain = Cfg(KatanaPlugin.CameraKick, 1f);
            if (gain <= 0f)
            {
                return;
            }
            PlayerLook look = player.PlayerLook;
            if (look == null)
            {
                return;
            }
            // Only during the strike window.
            float at = (progress - AnticipationEnd) / (SweepEnd - AnticipationEnd);
            // at maps progress onto the sweep window, 0 at 0.14 and 1 at 0.5. The kick runs until
            // at reaches 1.6, that is progress 0.14 + 1.6 × 0.36 ≈ 0.716.
            if (at <= 0f || at >= 1.6f)
            {
                return;
            }
            // Peaks early, then eases out.
            float curve = at < 0.35f
                ? Mathf.Sin(at / 0.35f * Mathf.PI * 0.5f)
                : Mathf.Clamp01(1f - (at - 0.35f) / 1.25f);
            // Squaring sharpens the curve: at = 0.175 gives sin 45° ≈ 0.707, squared 0.5.
            curve *= curve;
            // Direction row by template index, clamped so any index maps to a row; the third
            // rotation argument is −0.35 times the second.
            Vector2 dir = KickDir[Mathf.Clamp(swingIndex, 0, KickDir.Length - 1)] * (gain * curve);
            look.AddRotation(dir.x, dir.y, -dir.y * 0.35f);
        }

        // ---------------------------------------------------------------------
        // Arms IK
        // ---------------------------------------------------------------------

        private KatanaArmsIK EnsureIK()
        {
            // A built solver is reused while valid; an invalid one is dropped and a rebuild is
            // tried at once with the retry timer zeroed.
            if (ik != null)
            {
                if (ik.Valid)
                {
                    return ik;
                }
                ik = null;
                ikRetryTimer = 0f;
            }
            // While the retry timer runs there is no IK and no creation attempt; it counts down in
            // frame time.
            if (ikRetryTimer > 0f)
            {
                ikRetryTimer -= Time.deltaTime;
                return null;
            }
            PlayerAnimation a = Animator;
            if (a == null)
            {
                return null;
            }
            try
            {
                // Creation can throw or return an invalid solver; either way the next attempt
                // waits 5 s.
                ik = KatanaArmsIK.Create(a);
            }
            catch (Exception e)
            {
                KatanaPlugin.Logger?.LogWarning("[Katana] arms IK setup failed: " + e.Message);
                ik = null;
            }
            if (ik == null || !ik.Valid)
            {
                ik = null;
                ikRetryTimer = 5f; // FP rig not ready yet - retry later
            }
            else
            {
                KatanaPlugin.Verbose("[Katana] arms IK ready");
            }
            return ik;
        }

        // ---------------------------------------------------------------------
        // Pose evaluation (idle + swing overlay)
        // ---------------------------------------------------------------------

        private static Quaternion RestRotation()
        {
            // Rest angles come from config, with a built-in fallback when the setting is missing.
            return Quaternion.Euler(KatanaPlugin.RestAngles != null
                ? KatanaPlugin.RestAngles.Value
                : new Vector3(-14f, -6f, 4f));
        }

        /// <summary>
        /// Smoothstep on a clamped t: t = 0.25 gives 0.0625 × 2.5 ≈ 0.156.
        /// </summary>
        private static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Fast start, slow finish: t = 0.5 gives 1 − 0.125 = 0.875.
        /// </summary>
        private static float EaseOutCubic(float t)
        {
            t = Mathf.Clamp01(t);
            float inv = 1f - t;
            return 1f - inv * inv * inv;
        }

        /// <summary>
        /// Computes the idle or swing pose from progress and caches it in poseRot and posePos;
        /// StartSwing reads this cache as the blend start.
        /// </summary>
        private void EvaluatePose(out Quaternion rot, out Vector3 offset)
        {
            Quaternion rest = RestRotation();
            if (!swinging)
            {
                rot = rest;
                offset = Vector3.zero;
            }
            else
            {
                // Slide along the screen-plane swing direction: about 7 cm back at the start, 7 cm
                // forward at the end.
                Vector3 dStart = -gripDir * 0.07f;
                Vector3 dEnd = gripDir * 0.07f;
                float p = progress;
                if (p < AnticipationEnd)
                {
                    // Anticipation: ease into the swing's start pose.
                    float i = Smooth(p / AnticipationEnd);
                    // Blends from wherever the blade was at swing start, so chained swings flow
                    // without snapping.
                    rot = Quaternion.Slerp(swingFromRot, Quaternion.Euler(current.start), i);
                    offset = Vector3.Lerp(swingFromPos, dStart, i);
                }
                else if (p < SweepEnd)
                {
                    // The sweep window is 0.36 wide (0.14 to 0.5), so s runs 0..1 across it.
                    float s = EaseOutCubic((p - AnticipationEnd) / 0.36f);
                    rot = Quaternion.Euler(Vector3.Lerp(current.start, current.end, s));
                    // Euler angles are lerped per component, so the blade follows the authored
                    // angles; a forward bulge of up to 5 cm peaks mid-sweep.
                    offset = Vector3.Lerp(dStart, dEnd, s) + Vector3.forward * (0.05f * Mathf.Sin(s * Mathf.PI));
                }
                else
                {
                    // Recovery eases from the end pose back to rest over the last half of
                    // progress.
                    float r = Smooth((p - SweepEnd) / (1f - SweepEnd));
                    rot = Quaternion.Slerp(Quaternion.Euler(current.end), rest, r);
                    offset = Vector3.Lerp(dEnd, Vector3.zero, r);
                }
                // Hard cap: the blade must never leave the view.
                if (offset.sqrMagnitude > (0.1f * 0.1f))
                {
                    // Offset is shortened to 10 cm while keeping its direction.
                    offset = offset.normalized * 0.1f;
                }
            }
            poseRot = rot;
            posePos = offset;
            poseValid = true;
        }

        // ---------------------------------------------------------------------
        // Gun-arms control (optional)
        // ---------------------------------------------------------------------

        private void UpdateArms(bool hideWanted)
        {
            // Arms are taken only in first person with HideArms on; any other call restores them.
            if (hideWanted && Cfg(KatanaPlugin.HideArms, false))
            {
                // If both cached renderers were destroyed, the hide is treated as lost and they
                // are fetched again; one survivor keeps the cache.
                if (armsHidden)
                {
                    // Cached renderers may have been destroyed; reclaim next pass.
                    bool leftDead = armL == null;
                    bool rightDead = armR == null;
                    if (leftDead && rightDead)
                    {
                        armsHidden = false;
                        armL = null;
                        armR = null;
                    }
                }
                if (!armsHidden)
                {
                    PlayerAnimation anim = Animator;
                    if (anim == null)
                    {
                        return;
                    }
                    Transform fpRoot;
                    try
                    {
                        fpRoot = anim.FirstPersonRoot;
                    }
                    catch
                    {
                        fpRoot = null;
                    }
                    // Needs at least three children under the first-person root; otherwise nothing
                    // is hidden this frame.
                    if (fpRoot == null || fpRoot.childCount < 3)
                    {
                        return;
                    }
                    // Child order: 0 gun, 1 left hand, 2 right hand.
                    armL = fpRoot.GetChild(1).GetComponent<SkinnedMeshRenderer>();
                    // A child without a SkinnedMeshRenderer yields null and is skipped by the
                    // checks below.
                    armR = fpRoot.GetChild(2).GetComponent<SkinnedMeshRenderer>();
                    // Recorded before disabling, so RestoreArms returns each arm to its prior
                    // state.
                    armLWasEnabled = armL != null && armL.enabled;
                    armRWasEnabled = armR != null && armR.enabled;
                    armsHidden = true;
                }
                // Disabled again every frame in case something turned them back on.
                if (armL != null && armL.enabled)
                {
                    armL.enabled = false;
                }
                if (armR != null && armR.enabled)
                {
                    armR.enabled = false;
                }
            }
            else if (armsHidden)
            {
                RestoreArms();
            }
        }

        private void RestoreArms()
        {
            // Nothing to do unless the arms were taken.
            if (!armsHidden)
            {
                return;
            }
            // Cleared first, so even a throw below leaves the behaviour ready to take the arms
            // again.
            armsHidden = false;
            try
            {
                if (armL != null && armLWasEnabled)
                {
                    armL.enabled = true;
                }
                if (armR != null && armRWasEnabled)
                {
                    armR.enabled = true;
                }
            }
            catch
            {
            }
            armL = null;
            armR = null;
        }

        // ---------------------------------------------------------------------
        // Swing state machine
        // ---------------------------------------------------------------------

        private int NextComboIndex()
        {
            // One-shot: drop the pending finisher forcing after it has been consumed or expired.
            if (forcedFinisherUntil > 0f)
            {
                // The forcing is consumed by the first swing start after queueing, in time or
                // late; a late press falls back to the normal resume rule.
                bool stillValid = Time.time <= forcedFinisherUntil;
                forcedFinisherUntil = -1f;
                if (stillValid)
                {
                    comboIndex = 2; // next press is the finisher
                    return comboIndex;
                }
                // window elapsed: fall through to the normal resume rule
            }
            // A pause longer than ComboResetTime (0.6 s by default) since the last swing ended
            // restarts at step 0.
            if (Time.time - lastSwingEndTime > Cfg(KatanaPlugin.ComboResetTime, 0.6f))
            {
                comboIndex = 0;
            }
            return comboIndex;
        }

        // Death Thread: a kill makes the next swing the finisher (at most once a second),
        // valid for a short ready window.
        private void QueueFinisherOnKill(int kills)
        {
            // No kills or no Death Thread bonus: nothing is queued.
            if (kills <= 0 || Stats.finisherOnKill <= 0)
            {
                return;
            }
            if (Time.time - lastForcedFinisherTime < 1f)
            {
                return;
            }
            lastForcedFinisherTime = Time.time;
            // Setting comboIndex directly also covers a swing chained in AdvanceSwing, which reads
            // comboIndex rather than calling NextComboIndex.
            comboIndex = 2;
            // The ready window is at least 1.2 s, or twice the combo reset time if that is longer:
            // ComboResetTime 1 gives 2 s.
            forcedFinisherUntil = Time.time + Mathf.Max(1.2f, Cfg(KatanaPlugin.ComboResetTime, 0.6f) * 2f);
            KatanaPlugin.Verbose("[Katana] Death Thread: next swing is a finisher");
        }

        private void AddKillSpeedStacks(int kills)
        {
            // No kills or the bonus off: nothing. Kills beyond five in one call add no further
            // stacks.
            if (kills <= 0 || Stats.killSpeedPerStack <= 0f)
            {
                return;
            }
            // Each kill claims one slot: an expired slot first, else the one expiring soonest.
            // With five live stacks a new kill replaces the oldest, keeping five but refreshing
            // one to 4 s.
            for (int i = 0; i < kills && i < killSpeedExpiry.Length; i++)
            {
                float now = Time.time;
                int slot = 0;
                float earliest = float.MaxValue;
                for (int j = 0; j < killSpeedExpiry.Length; j++)
                {
                    // Reuse an expired slot first.
                    if (killSpeedExpiry[j] <= now)
                    {
                        slot = j;
                        break;
                    }
                    if (killSpeedExpiry[j] < earliest)
                    {
                        earliest = killSpeedExpiry[j];
                        slot = j;
                    }
                }
                killSpeedExpiry[slot] = now + 4f;
            }
        }

        // One handler for every kill source: cosmetics, kill sound, base refund, speed stacks and finisher queue.
        private void OnKatanaKills(int kills)
        {
            // Every kill source goes through here, so the five effects below can never be applied
            // for only some of the sources.
            if (kills <= 0)
            {
                return;
            }
            // Order: cosmetics and the kill sound first, then the base refund, speed stacks and
            // the finisher queue.
            KatanaCosmetics.RaiseKill(Gun, kills);
            KatanaAudio.PostSetting(KatanaPlugin.SoundKill);
            BaseKillRefund(kills);
            AddKillSpeedStacks(kills);
            QueueFinisherOnKill(kills);
        }

        // Base kill refund: to the parry gauge in parry mode, otherwise to the dash cooldown.
        private void BaseKillRefund(int kills)
        {
            if (kills <= 0)
            {
                return;
            }
            // Parry mode sends the kill refund to the guard gauge; dash charges are untouched.
            if (ParryReplacesDash)
            {
                ParryGaugeBaseKillRefund(kills);
                return;
            }
            // Refund per kill from DashKillRefund, capped per strike by KillRefundCap; the core
            // also gets the charge limit, the time and the fresh recharge length.
            dashCore.BaseKillRefund(Cfg(KatanaPlugin.DashKillRefund, 0.4f), kills, KillRefundCap, DashMaxCharges, Time.time, FreshDashCooldownTotal);
            // Forces a HUD redraw, because charges or the timer may have changed.
            lastHudValue = int.MinValue;
        }

        // Cap on the kill refund per strike, in seconds; bound lazily once the plugin instance exists.
        private static ConfigEntry<float> killRefundCapCfg;
        private static bool killRefundCapBound;

        private static float KillRefundCap
        {
            get
            {
                // Binds on the first read after the plugin instance exists; until then the getter
                // returns the 1.2 s default and tries again next read.
                if (!killRefundCapBound)
                {
                    try
                    {
                        KatanaPlugin kp = KatanaPlugin.Instance;
                        if (kp != null)
                        {
                            killRefundCapBound = true;
                            killRefundCapCfg = kp.Config.Bind(
                                "Dash",
                                "KillCooldownRefundCap",
                                1.2f,
                                "Most seconds KillCooldownRefund can take off the dash cooldown per strike: one swing, one dash (together with its end effects) or one secondary effect (wave, arc, burst…). 0 = no kill refund.");
                        }
                    }
                    catch
                    {
                        // A failed bind is not retried; the default applies from then on.
                        killRefundCapBound = true;
                    }
                }
                float v = killRefundCapCfg != null ? killRefundCapCfg.Value : 1.2f;
                // NaN or infinity falls back to 1.2; a negative value becomes 0, which disables
                // the kill refund.
                return (!float.IsNaN(v) && !float.IsInfinity(v)) ? Mathf.Max(0f, v) : 1.2f;
            }
        }

        /// <summary>
        /// Example: 55 base × 1.8 finisher template × 1 × 1 = 99.
        /// </summary>
        private float FinalSwingDamage(float moveDamage, float runtimeMult)
        {
            return Cfg(KatanaPlugin.SlashDamage, 55f) * moveDamage * Stats.damageMult * runtimeMult;
        }

        // Crescent Edge: launches travelling crescents carrying a fraction of the swing's damage.
        private bool LaunchCrescents(Gun gun, int move, float moveDamage, float runtimeMult)
        {
            // No Crescent Edge bonus, or no player look below, launches nothing and returns false.
            if (Stats.crescentFraction <= 0f)
            {
                return false;
            }
            Player p = gun.Player;
            Transform look = p != null && p.PlayerLook != null ? p.PlayerLook.transform : null;
            if (look == null)
            {
                return false;
            }
            // Example: a 99-damage finisher with a 0.3 fraction gives 29.7, then ×1.3 = 38.6 for
            // the finisher.
            float dmg = FinalSwingDamage(moveDamage, runtimeMult) * Stats.crescentFraction;
            if (move == 2)
            {
                dmg *= 1.3f;
            }
            // Speed argument: 0 without turbo; with turbo 1.8 for the finisher and 1 for other
            // moves.
            float speed = Stats.crescentTurbo > 0 ? (move == 2 ? 1.8f : 1f) : 0f;
            // Reach per move: 16 for step 1, 31 for step 0 and 90 for any other move, including
            // the finisher.
            float range = move == 1 ? 16f
                        : move == 0 ? 31f
                        : 90f;
            // Launched 0.6 m ahead of the camera.
            Vector3 origin = look.position + look.forward * 0.6f;
            if (Stats.crescentTurbo > 0)
            {
                // Three crescents fanning out together, each its own hit.
                int group = KatanaMechanics.NewCrescentGroup();
                // Turbo fires three crescents at −spread, 0 and +spread degrees about the camera's
                // up axis, sharing one group id.
                float spread = move == 2 ? 15f : 10f;
                for (int i = -1; i <= 1; i++)
                {
                    KatanaMechanics.LaunchCrescent(gun, origin, Quaternion.AngleAxis(i * spread, look.up) * look.forward, dmg, speed, range, move, group);
                }
            }
            else
            {
                KatanaMechanics.LaunchCrescent(gun, origin, look.forward, dmg, speed, range, move);
            }
            // True tells AdvanceSwing a crescent may still land, so a missed swing waits in the
            // pending queue instead of counting as a miss at once.
            return true;
        }

        private void ApplyWhiff()
        {
            // A miss wipes every rhythm stack at once.
            if (Stats.rhythmBonusPerStack > 0f)
            {
                ClearRhythm();
            }
            // Muramasa drawback: self damage on a miss.
            if (Stats.muramasa > 0 && Stats.muramasaMissDamage > 0f && Gun != null)
            {
                KatanaMechanics.SelfDamage(Gun, Stats.muramasaMissDamage);
            }
        }

        private void ApplySwingHit()
        {
            // A hit adds one rhythm stack.
            if (Stats.rhythmBonusPerStack > 0f)
            {
                AddRhythmStack();
            }
        }

        private void QueuePendingWhiff()
        {
            // A full queue resolves its oldest entry as a miss to make room.
            if (pendingWhiffs.Count >= MaxPendingWhiffs)
            {
                pendingWhiffs.RemoveAt(0);
                ApplyWhiff();
            }
            // Fixed travel time of 20 / 36 ≈ 0.556 s; with the 0.1 s grace an entry expires about
            // 0.656 s after the swing.
            float age = 20f / Mathf.Max(1f, 36f); // crescent travel time
            pendingWhiffs.Add(Time.time + age + PendingWhiffGrace);
        }

        private void CreditPendingWhiff()
        {
            if (pendingWhiffs.Count == 0)
            {
                return;
            }
            // Removes the head, which is the oldest entry because every entry uses the same delay.
            pendingWhiffs.RemoveAt(0);
            ApplySwingHit();
        }

        private void TickPendingWhiffs()
        {
            float now = Time.time;
            // Stops at the first unexpired entry; later entries expire later because all share one
            // delay.
            while (pendingWhiffs.Count > 0 && pendingWhiffs[0] <= now)
            {
                pendingWhiffs.RemoveAt(0);
                ApplyWhiff();
            }
        }

        private void StartSwing(Gun gun, int index)
        {
            // A slash starts wherever the blade currently is.
            if (!poseValid)
            {
                // Fills the pose cache if none exists; the out values are discarded.
                Quaternion r0;
                Vector3 p0;
                EvaluatePose(out r0, out p0);
            }
            swingFromRot = poseRot;
            swingFromPos = posePos;

            // Template built here, so config changes apply from the next swing.
            current = GetSwing(index);
            swingIndex = index;
            // Counts every swing start, dash sweeps included.
            swingSerial++;
            swinging = true;
            progress = 0f;
            // The dash sweep starts with its hit already done.
            hitDone = !current.slash;
            hitStopTimer = 0f;
            buffered = false;
            sweepFxPlayed = false;

            // Config speed, floored at 0.05, times the Stats multiplier.
            float speed = Mathf.Max(0.05f, Cfg(KatanaPlugin.SwingSpeed, 1f)) * Stats.EffectiveSwingSpeedMult;
            // Attack speed bonuses apply only to the combo slashes.
            if (index < 3)
            {
                // Example: 3 kill stacks at 0.1 each give ×1.3.
                if (Stats.killSpeedPerStack > 0f)
                {
                    speed *= 1f + (KillSpeedStacks * Stats.killSpeedPerStack);
                }
                // A flow swing is used up by any combo swing, whether or not the bonus is
                // positive.
                if (flowSwingsLeft > 0)
                {
                    flowSwingsLeft--;
                    if (Stats.flowSpeedBonus > 0f)
                    {
                        speed *= 1f + Stats.flowSpeedBonus;
                    }
                }
                // Combo swing speed is capped at 3.5×; the dash sweep is exempt.
                speed = Mathf.Min(speed, 3.5f);
            }
            // Example: a 0.36 s step at ×1.3 lasts about 0.277 s; the floor is 0.05 s.
            swingDuration = Mathf.Max(0.05f, current.duration / speed);

            whirlThisSwing = index == 2 && Stats.whirlwindFinisher > 0;

            if (index < 3)
            {
                // Iaido: previous attack at least 1.5s old.
                iaidoThisSwing = Stats.iaidoBonus > 0f && (Time.time - lastAttackTime) >= 1.5f;
                // Updated for every combo swing, so rapid swings restart the 1.5 s iaido wait.
                lastAttackTime = Time.time;
                // Counter: a swing during or within 1.5s after a dash.
                counterThisSwing = Stats.counterBonus > 0f && counterAvailable
                    && (dashTimer > 0f || (Time.time - lastDashEndTime) <= 1.5f);
                // The counter is spent when used, or dropped once 1.5 s have passed since the dash
                // or stance ended.
                if (counterThisSwing || (dashTimer <= 0f && (Time.time - lastDashEndTime) > 1.5f))
                {
                    counterAvailable = false;
                }
            }
            else
            {
                iaidoThisSwing = false;
                counterThisSwing = false;
            }

            // Difference between the start and end forward directions, flattened to the screen
            // plane; a swing that turns only about the view axis gives no slide.
            Vector3 d0 = Quaternion.Euler(current.start) * Vector3.forward;
            Vector3 d1 = (Quaternion.Euler(current.end) * Vector3.forward) - d0;
            d1.z = 0f;
            gripDir = d1.sqrMagnitude > 1e-4f ? d1.normalized : Vector3.zero;

            // Next step: 0→1, 1→2, 2→0; the dash sweep resets the combo to 0.
            comboIndex = index < 3 ? (index + 1) % 3 : 0;
            if (index == 2)
            {
                // A finisher clears any queued forcing.
                forcedFinisherUntil = -1f;
            }

            if (index < 3)
            {
                try
                {
                    // Feel, cosmetics and swing sounds are skipped for the dash sweep; StartDash
                    // does its own.
                    feel.OnSwingStart(gun, index);
                }
                catch (Exception e)
                {
                    LogCombatError(e);
                }
                KatanaCosmetics.RaiseSwing(gun, index);
            }

            // The whirlwind finisher plays motion 3 instead of 2.
            motion.BeginSwing(Mathf.Clamp(whirlThisSwing ? 3 : index, 0, 3));
            motion.SetSwingProgress(0f);
            try
            {
                // The swing index is sent to other clients; the dash sweep sends 3.
                KatanaNetSync.SendSwing(gun, index);
            }
            catch (Exception e)
            {
                LogCombatError(e);
            }
            // Clearing the trail drops points from the previous swing, so trails do not connect
            // across swings.
            if (trail != null)
            {
                trail.emitting = false;
                trail.Clear();
            }

            if (index < 3)
            {
                // Katana swing sound.
                try
                {
                    KatanaCombat.PlaySwingSound(gun);
                    if (index == 2) KatanaAudio.PostSetting(KatanaPlugin.SoundHeavySwing);
                }
                catch (Exception e)
                {
                    LogCombatError(e);
                }
            }

            KatanaPlugin.Verbose(string.Format("[Katana] swing {0} ({1:F2}s)", index, swingDuration));
        }

        private void AdvanceSwing(Gun gun, float dt, bool wantsNext)
        {
            // Freezes progress, animation and effects; the frame time is spent on the freeze, not
            // carried over.
            if (hitStopTimer > 0f)
            {
                // Hit stop - freeze on the impact pose.
                hitStopTimer -= dt;
                return;
            }

            // Example: 16 ms of a 0.32 s swing adds 0.05.
            progress += dt / swingDuration;
            motion.SetSwingProgress(Mathf.Clamp01(progress));

            // Sweep cue at sweep start (after anticipation window).
            if (!sweepFxPlayed && progress >= AnticipationEnd)
            {
                sweepFxPlayed = true;
                try
                {
                    Transform look = gun.Player != null && gun.Player.PlayerLook != null
                        ? gun.Player.PlayerLook.transform : null;
                    if (look != null && modelRoot != null)
                    {
                        // Effect length is the sweep window in seconds: 0.277 × 0.36 ≈ 0.1 s.
                        float sweepDuration = swingDuration * (SweepEnd - AnticipationEnd);
                        if (whirlThisSwing)
                        {
                            KatanaSlashFX.PlayWhirl(look, modelRoot, sweepDuration);
                        }
                        else
                        {
                            KatanaSlashFX.PlaySwing(look, modelRoot, Mathf.Clamp(swingIndex, 0, 3), sweepDuration);
                        }
                    }
                }
                catch (Exception e)
                {
                    LogCombatError(e);
                }
            }

            // Impact part way through the sweep.
            if (!hitDone && progress >= HitProgress)
            {
                // Marked first, so an exception in the strike cannot repeat it next frame.
                hitDone = true;
                int struck = 0;
                float hitStop;
                try
                {
                    SlashParams p = BuildSlashParams();
                    // Tier multiplier times rhythm bonus.
                    float stepMult = MoveDamageMult(swingIndex) * RhythmMult();
                    // Iaido/Counter: the larger of the two bonuses applies to every hit of this swing.
                    bool boost = iaidoThisSwing || counterThisSwing;
                    // Iaido or counter also marks the hit as precision.
                    p.precision = boost;
                    Stats.runtimePrecision = boost;
                    float atkBonus = Mathf.Max(iaidoThisSwing ? Stats.iaidoBonus : 0f, counterThisSwing ? Stats.counterBonus : 0f);
                    // Example: iaido 0.5 with tier and rhythm at 1 gives 1.5; with iaido 0.5 and
                    // counter 0.3 both active the larger, 0.5, applies.
                    float runtimeMult = (1f + Mathf.Max(0f, atkBonus)) * stepMult;
                    // Stats carries these values into KatanaCombat.Slash; they are set back right
                    // after it returns.
                    Stats.runtimeDamageMult = runtimeMult;
                    bool sweptAir;
                    struck = KatanaCombat.Slash(gun, p, out sweptAir);
                    // Kills, part breaks and precision hits count as 0 when nothing was struck.
                    int kills = struck > 0 ? KatanaCombat.LastKills : 0;
                    int partBreaks = struck > 0 ? KatanaCombat.LastPartBreaks : 0;
                    int precisionHits = struck > 0 ? KatanaCombat.LastPrecisionHits : 0;
                    Stats.runtimePrecision = false;
                    Stats.runtimeDamageMult = 1f;
                    feel.OnSwingImpact(gun, swingIndex, struck, kills + partBreaks);
                    if (whirlThisSwing)
                    {
                        KatanaPlugin.Verbose(string.Format(
                            "[Katana] Whirlwind: 360° finisher struck {0} target(s)", struck));
                    }
                    // Crescents use the derived move multiplier instead of the swing tier.
                    float crescentRuntimeMult = (1f + Mathf.Max(0f, atkBonus)) * DerivedMoveMult(swingIndex) * RhythmMult();
                    // Crescent damage starts from the template damage multiplier and the
                    // crescent-specific runtime multiplier.
                    bool launchedRealCrescent = LaunchCrescents(gun, swingIndex, p.damageMultiplier, crescentRuntimeMult);
                    if (swingIndex == 2 && struck > 0 && Stats.flowSpeedBonus > 0f)
                    {
                        // Flow: the two combo steps after the finisher are faster.
                        flowSwingsLeft = 2;
                    }
                    // In a normal swing the precision refund is unscoped and not limited to once.
                    if (precisionHits > 0 && Stats.precisionDashRefund > 0f)
                    {
                        RefundDash(Stats.precisionDashRefund);
                    }
                    // Kills run the shared handler before the hit or miss bookkeeping.
                    OnKatanaKills(kills);
                    // A hit adds rhythm; a miss that launched a crescent waits for its result; any
                    // other miss resolves now.
                    if (struck > 0)
                    {
                        ApplySwingHit();
                    }
                    else if (launchedRealCrescent)
                    {
                        QueuePendingWhiff();
                    }
                    else
                    {
                        ApplyWhiff();
                    }
                    // The Wind Step fraction comes from KatanaDashCore based on the kill count.
                    if (swingIndex == 2 && Stats.dashRefundOnFinisherKill > 0f && kills > 0)
                    {
                        // Wind Step: finisher kills refund part of the dash.
                        RefundDash(KatanaDashCore.FinisherWindStepFraction(Stats.dashRefundOnFinisherKill, kills));
                    }
                    if (swingIndex == 2 && Stats.echoFraction > 0f)
                    {
                        // Copy of the finisher's parameters: move 4, no precision, scaled damage,
                        // element multiplier 0.9 and no knockback; Update fires it 0.15 s later.
                        echoParams = p;
                        echoParams.move = 4;
                        echoParams.precision = false;
                        echoParams.damageMultiplier = p.damageMultiplier * Stats.echoFraction;
                        echoParams.elementMultiplier = 0.9f;
                        echoParams.knockback = 0f;
                        // The echo leaves out iaido, counter and the normal-swing tier.
                        echoRuntimeMult = DerivedMoveMult(2) * RhythmMult();
                        echoAt = Time.time + 0.15f;
                    }
                }
                catch (Exception e)
                {
                    LogCombatError(e);
                }
                // Hit stop scales the configured seconds by the feel multiplier and applies only
                // when something was struck.
                hitStop = Cfg(KatanaPlugin.HitStop, 0.05f) * Mathf.Max(0f, feel.HitStopMultiplier);
                if (struck > 0 && hitStop > 0f)
                {
                    hitStopTimer = hitStop;
                }
                KatanaPlugin.Verbose(string.Format("[Katana] slash {0}: {1} hit(s)", swingIndex, struck));
            }

            // Chaining wins over ending: past cancelAt with input, the next swing starts from the
            // current pose.
            if (wantsNext && progress >= current.cancelAt)
            {
                // Stamping the end time first keeps NextComboIndex from treating the chain as a
                // pause.
                lastSwingEndTime = Time.time;
                // After the dash sweep the combo resumes through NextComboIndex; otherwise
                // comboIndex already holds the next step.
                StartSwing(gun, swingIndex >= 3 ? NextComboIndex() : comboIndex);
            }
            else if (progress >= 1f)
            {
                // Finished without chaining: progress pinned to 1 and the end time recorded for
                // the combo reset window.
                progress = 1f;
                swinging = false;
                lastSwingEndTime = Time.time;
                motion.EndSwing();
                if (trail != null)
                {
                    trail.emitting = false;
                }
            }
        }

        private void ResetSwingState()
        {
            // Each reset group sits in its own catch, so one failure does not skip the rest.
            try
            {
                ResetPlunge();
                ResetMotionCues();
            }
            catch
            {
            }
            try
            {
                ResetParryStance();
                motion.EndGuard();
            }
            catch
            {
            }
            try
            {
                motion.Reset();
            }
            catch
            {
            }
            swinging = false;
            progress = 0f;
            hitDone = false;
            hitStopTimer = 0f;
            buffered = false;
            // Combo restarts at step 0 and the pose cache is dropped.
            comboIndex = 0;
            poseValid = false;
            if (trail != null)
            {
                trail.emitting = false;
                trail.Clear();
            }
        }

        // Slash parameters for the current swing; the whirlwind finisher sweeps a full circle.
        private SlashParams BuildSlashParams()
        {
            // C is the base arc in degrees, at least 1. Example: 120° plus 30 bonus degrees on a
            // template arc of 1 gives 150 / 120 = 1.25.
            float C = Mathf.Max(1f, Cfg(KatanaPlugin.SlashArc, 120f));
            // Arc bonuses add degrees on top of the base arc.
            float arcMult = current.arc * (C + Stats.arcAddDegrees) / C;
            // Whirlwind overrides the template arc: with C = 120 the multiplier is 3, a full
            // circle.
            if (swingIndex == 2 && Stats.whirlwindFinisher > 0)
            {
                arcMult = 360f / C; // the finisher sweeps the whole circle
            }
            // Range bonuses: multiplier plus additive meters on the base.
            float range0 = Mathf.Max(0.5f, Cfg(KatanaPlugin.SlashRange, 3.2f));
            // Example: 3.2 m base, ×1.1 and +0.5 m give (3.52 + 0.5) / 3.2 ≈ 1.26; the result is
            // at least 0.2.
            float rangeMult = Mathf.Max(0.2f, (range0 * Stats.rangeMult + Stats.rangeAddMeters) / range0);
            float knockback = current.knockback;
            if (swingIndex == 2 && Stats.noFinisherKnockback > 0)
            {
                knockback = 0f;
            }
            // The finisher gets element multiplier 1.8, other moves 1; move is clamped to 0–3.
            return new SlashParams
            {
                damageMultiplier = current.damage,
                rangeMultiplier = current.range * rangeMult,
                arcMultiplier = arcMult,
                knockback = knockback,
                move = Mathf.Clamp(swingIndex, 0, 3),
                elementMultiplier = swingIndex == 2 ? 1.8f : 1f,
                precision = false
            };
        }

        // Kaiten-giri: one full spin with the finisher's template at a fraction of its damage.
        private void KaitenSlash(Gun gun)
        {
            try
            {
                // Reuses the finisher template for damage and knockback: 60% of its knockback, or
                // none with the no-knockback bonus.
                SwingDef d = GetSwing(2); // the finisher template
                float C = Mathf.Max(1f, Cfg(KatanaPlugin.SlashArc, 120f));
                float range0 = Mathf.Max(0.5f, Cfg(KatanaPlugin.SlashRange, 3.2f));
                float rangeMult = Mathf.Max(0.2f, (range0 * Stats.rangeMult + Stats.rangeAddMeters) / range0);
                // Template damage times kaitenFraction, a full circle, marked as an extra strike.
                SlashParams p = new SlashParams
                {
                    damageMultiplier = d.damage * Stats.kaitenFraction,
                    rangeMultiplier = rangeMult,
                    arcMultiplier = 360f / C,
                    knockback = Stats.noFinisherKnockback > 0 ? 0f : d.knockback * 0.6f,
                    move = 2,
                    elementMultiplier = 1.8f,
                    precision = false,
                    extraStrike = true
                };
                // Multiplier is finisher tier × dash damage × rhythm, without the normal-swing
                // tier or iaido and counter; a negative product clamps to 0.
                Stats.runtimeDamageMult = Mathf.Max(0f, Stats.finisherDamageMult * Stats.dashDamageMult) * RhythmMult();
                bool sweptAir;
                int hits = KatanaCombat.Slash(gun, p, out sweptAir);
                int kills = hits > 0 ? KatanaCombat.LastKills : 0;
                int partBreaks = hits > 0 ? KatanaCombat.LastPartBreaks : 0;
                Stats.runtimeDamageMult = 1f;
                // Visual: a spin sweep, reusing the existing slash FX.
                Transform look = gun.Player != null && gun.Player.PlayerLook != null
                    ? gun.Player.PlayerLook.transform : null;
                if (look != null && modelRoot != null)
                {
                    // A fixed 0.12 s whirl effect.
                    KatanaSlashFX.PlayWhirl(look, modelRoot, 0.12f);
                }
                if (hits > 0)
                {
                    feel.OnSwingImpact(gun, 2, hits, kills + partBreaks);
                }
                // Kaiten kills count like any other source.
                OnKatanaKills(kills);
                KatanaPlugin.Verbose(string.Format(
                    "[Katana] Kaiten-giri: {0} hit(s)", hits));
            }
            catch (Exception e)
            {
                LogCombatError(e);
            }
        }

        // Tier multiplier for this melee hit.
        private float MoveDamageMult(int index)
        {
            // The dash sweep and higher indices get no tier multiplier.
            if (index >= DashSwing)
            {
                return 1f;
            }
            // Normal-swing tier, times the finisher tier on step 2, clamped at 0. Example: 1.1 ×
            // 1.5 = 1.65 for a finisher.
            float mult = Stats.normalSwingDamageMult;
            if (index == 2)
            {
                mult *= Stats.finisherDamageMult;
            }
            return Mathf.Max(0f, mult);
        }

        /// <summary>
        /// Like MoveDamageMult without the normal-swing tier; used for crescents and the echo.
        /// </summary>
        private float DerivedMoveMult(int index)
        {
            if (index >= DashSwing)
            {
                return 1f;
            }
            return index == 2 ? Mathf.Max(0f, Stats.finisherDamageMult) : 1f;
        }

        /// <summary>
        /// Example: 3 live stacks at 0.05 each give 1.15.
        /// </summary>
        private float RhythmMult()
        {
            if (Stats.rhythmBonusPerStack <= 0f)
            {
                return 1f;
            }
            return 1f + (RhythmStacks * Stats.rhythmBonusPerStack);
        }

        /// <summary>
        /// Same slot rule as kill speed: an expired slot first, else the soonest-expiring one; each
        /// stack lasts 3 s.
        /// </summary>
        private void AddRhythmStack()
        {
            float now = Time.time;
            int slot = 0;
            float earliest = float.MaxValue;
            for (int i = 0; i < rhythmExpiry.Length; i++)
            {
                if (rhythmExpiry[i] <= now)
                {
                    slot = i;
                    earliest = float.MinValue;
                    break;
                }
                if (rhythmExpiry[i] < earliest)
                {
                    earliest = rhythmExpiry[i];
                    slot = i;
                }
            }
            rhythmExpiry[slot] = now + 3f;
        }

        private void ClearRhythm()
        {
            for (int i = 0; i < rhythmExpiry.Length; i++)
            {
                rhythmExpiry[i] = 0f;
            }
        }

        /// <summary>
        /// Time of the last secondary precision refund, for the 0.5 s throttle in HandleSecondary.
        /// </summary>
        private float lastSecondaryPrecisionRefund = -100f;

        // Per-dash kill-refund budget - canonical in KatanaDashCore; these forwarders keep call sites readable.
        private bool dashRefundScope {
            // Set while dash, stance or secondary effects run; refunds made inside it are counted
            // against the dash's refund budget.
            get { return dashCore.scope; }
            set { dashCore.scope = value; }
        }

        private float dashBaseRefundLeft {
            get { return dashCore.baseRefundLeft; }
            set { dashCore.baseRefundLeft = value; }
        }

        private float dashSelfRefundLeft {
            get { return dashCore.selfRefundLeft; }
            set { dashCore.selfRefundLeft = value; }
        }

        private int windStepKillsLeft {
            get { return dashCore.windStepKillsLeft; }
            set { dashCore.windStepKillsLeft = value; }
        }

        // Refund a fraction inside the current refund scope.
        private void RefundDashScoped(float fraction)
        {
            // The negated test also rejects NaN.
            if (!(fraction > 0f)) return;
            if (ParryReplacesDash)
            {
                ParryGaugeRefundCharge(fraction, scoped: true);
                return;
            }
            // Passed to the core's scoped refund, which works within the current dash budget.
            dashCore.RefundScoped(fraction, DashMaxCharges, Time.time, FreshDashCooldownTotal);
            lastHudValue = int.MinValue;
        }

        private void RefundDash(float fraction)
        {
            if (ParryReplacesDash)
            {
                ParryGaugeRefundCharge(fraction, scoped: false);
                return;
            }
            int max = DashMaxCharges;
            // When the core reports no change, the HUD redraw and log are skipped.
            if (!dashCore.Refund(fraction, max, Time.time, FreshDashCooldownTotal))
            {
                return;
            }
            lastHudValue = int.MinValue;
            KatanaPlugin.Verbose(string.Format("[Katana] dash refund {0:P0} → charges {1}/{2}", fraction, dashCharges, max));
        }

        // The echo slash 0.15s after the finisher.
        private void FireEcho(Gun gun)
        {
            // Cleared before the strike, so an exception does not fire it again each frame.
            echoAt = -1f;
            try
            {
                // The stored multiplier replaces the live swing multipliers for this strike.
                Stats.runtimeDamageMult = echoRuntimeMult;
                bool sweptAir;
                int hits = KatanaCombat.Slash(gun, echoParams, out sweptAir);
                Stats.runtimeDamageMult = 1f;
                Transform look = gun.Player != null && gun.Player.PlayerLook != null
                    ? gun.Player.PlayerLook.transform : null;
                if (look != null && modelRoot != null)
                {
                    // Short finisher-style effect of 0.09 s.
                    KatanaSlashFX.PlaySwing(look, modelRoot, 2, 0.09f);
                }
                // Echo kills count like the finisher's own.
                if (hits > 0)
                {
                    int kills = KatanaCombat.LastKills;
                    feel.OnSwingImpact(gun, 2, hits, kills + KatanaCombat.LastPartBreaks);
                    OnKatanaKills(kills);
                }
                KatanaPlugin.Verbose(string.Format("[Katana] echo: {0} hit(s)", hits));
            }
            catch (Exception e)
            {
                LogCombatError(e);
            }
        }

        private void OnUnequipped()
        {
            // Stack-based and pending bonuses are dropped, so a re-equip starts clean.
            ClearRhythm();
            for (int i = 0; i < killSpeedExpiry.Length; i++)
            {
                killSpeedExpiry[i] = 0f;
            }
            flowSwingsLeft = 0;
            counterAvailable = false;
            forcedFinisherUntil = -1f;
            // Drop the guard gate before anything below can re-throw.
            KatanaMechanics.GuardActive = false;
            try
            {
                if (Gun != null && Gun.Player != null)
                {
                    KatanaMechanics.SetHeldMoveSpeed(Gun.Player, 0f);
                }
            }
            catch
            {
            }
            // Pending echo and crescent misses are dropped without being resolved.
            echoAt = -1f;
            pendingWhiffs.Clear();
            // Muramasa and parry state held outside this component are cleared too.
            KatanaMuramasa.Clear(Gun);
            try
            {
                KatanaParry.Clear();
            }
            catch
            {
            }
            // End a running dash without its end effects.
            if (dashTimer > 0f)
            {
                // silent stops the dash timer without shockwave, lightning, kaiten or trail
                // effects.
                EndDash(Gun, silent: true);
            }
            try
            {
                feel.Reset();
            }
            catch
            {
            }
            // Also ends a raised guard and a plunge.
            ResetSwingState();
            dashTimer = 0f;
            dashHits.Clear();
            RestoreArms();
            lastHudValue = int.MinValue;
            KatanaPlugin.Verbose("[Katana] unequipped, state reset");
        }

        private void LogCombatError(Exception ex)
        {
            // One flag for every combat path, so only the first combat error of this behaviour is
            // logged.
            if (loggedCombatError)
            {
                return;
            }
            loggedCombatError = true;
            KatanaPlugin.Logger?.LogError("[Katana] combat error (logged once): " + ex);
        }

        /// <summary>
        /// Chest point 1 m above the interpolated position; dash sweeps and the Issen trail use it.
        /// </summary>
        private static Vector3 Chest(Player player)
        {
            return player.InterpolatedPosition + Vector3.up * 1f;
        }

        // ---------------------------------------------------------------------
        // Dash
        // ---------------------------------------------------------------------

        private void StartDash(Gun gun, Player player)
        {
            PlayerLook look = player.PlayerLook;
            // Camera forward when a look exists, else the body's forward.
            Vector3 dir = look != null ? look.transform.forward : player.transform.forward;
            // Keep a grounded dash close to the horizon.
            if (player.Grounded)
            {
                // On the ground the dash cannot aim down and rises at most 0.25 before
                // normalising; looking straight down or up falls back to the body's forward.
                dir.y = Mathf.Clamp(dir.y, 0f, 0.25f);
                if (new Vector2(dir.x, dir.z).sqrMagnitude < 0.0001f)
                {
                    dir = player.transform.forward;
                }
            }
            // Guards against a zero vector before normalising.
            if (dir.sqrMagnitude < 1e-6f)
            {
                dir = Vector3.forward;
            }
            dir.Normalize();
            dashDir = dir;

            // At least 0.02 s.
            float duration = Mathf.Max(0.02f, Cfg(KatanaPlugin.DashDuration, 0.28f));
            dashTimer = duration;
            // The pie total is the recharge this charge starts.
            dashCooldownTotal = FreshDashCooldownTotal;
            // Spends one charge; the recharge total is stored first so the HUD pie shows the
            // recharge this spend starts.
            dashCore.SpendCharge(DashMaxCharges, Time.time);
            dashHits.Clear();
            dashPrevChest = Chest(player);
            dashStartChest = dashPrevChest;

            // Opens a fresh per-dash kill-refund budget of KillRefundCap seconds.
            dashCore.BeginBudget(KillRefundCap);

            // Dash impulse.
            player.AddImpulseForce(dir * Cfg(KatanaPlugin.DashSpeed, 32f) * Mathf.Clamp(Stats.dashSpeedMult, 0.3f, 3f));

            // Each dash arms the counter while the bonus exists.
            counterAvailable = Stats.counterBonus > 0f;
            precisionRefundedThisDash = false;

            // Thunderbolt dash (turbo): one strike at the dash's origin.
            if (Stats.raijinDamage > 0f && Stats.raijinTurbo > 0)
            {
                try
                {
                    // The turbo strike hits the start position at once; the regular lightning
                    // comes at dash end.
                    KatanaMechanics.LightningStrike(gun, player.transform.position,
                        Stats.raijinDamage * Stats.damageMult);
                }
                catch (Exception e)
                {
                    LogCombatError(e);
                }
            }

            // Native dash sound and effect.
            try
            {
                // Native sound and effect are best effort; a failure is only logged verbosely.
                Global g = Global.Instance;
                AK.Wwise.Event dashSfx = g != null ? g.PlayerAirDashSound : null;
                if (dashSfx != null)
                {
                    dashSfx.Post(player.gameObject);
                }
                GameManager gm = GameManager.Instance;
                if (gm != null)
                {
                    // The effect lasts as long as the dash.
                    gm.SpawnDashEffect_Rpc(0, duration, (uint)player.OwnerClientId, default(EffectType), 0u);
                }
            }
            catch (Exception e)
            {
                KatanaPlugin.Verbose("[Katana] dash effect failed: " + e.Message);
            }

            try
            {
                feel.OnDashStart(gun);
            }
            catch (Exception e)
            {
                LogCombatError(e);
            }

            // The dash plays swing 3.
            KatanaCosmetics.RaiseSwing(gun, DashSwing);
            // Dash sweep animation; StartSwing also resets the combo to step 0 and sends move 3 to
            // others.
            StartSwing(gun, DashSwing);
            lastHudValue = int.MinValue;
            KatanaPlugin.Verbose(string.Format("[Katana] dash dir={0}", dir));
        }

        // Sweeps the chest path each frame and cuts what it passes.
        private void TickDash(Gun gun, Player player, float dt)
        {
            // Chest sample this tick; the cut covers the segment from the previous sample to 1.2 m
            // ahead of this one.
            Vector3 now = Chest(player);
            try
            {
                // Swing bonuses must not scale the dash.
                Stats.runtimeDamageMult = 1f;
                // Neutral multipliers, so a leftover iaido or counter value does not scale dash
                // damage.
                Stats.runtimePrecision = false;
                // Dash hits and their refunds run inside the dash refund scope.
                dashRefundScope = true;
                // DashCut gets dashHits so already-cut targets are skipped; radius and damage come
                // from config.
                int dashHitCount = KatanaCombat.DashCut(
                    gun, dashPrevChest, now + dashDir * 1.2f,
                    Cfg(KatanaPlugin.DashRadius, 1.6f),
                    Cfg(KatanaPlugin.DashDamage, 120f),
                    dashHits);
                if (dashHitCount > 0)
                {
                    int dashKills = KatanaCombat.LastKills;
                    int dashPrecisionHits = KatanaCombat.LastPrecisionHits;
                    feel.OnSwingImpact(gun, DashSwing, dashHitCount,
                        dashKills + KatanaCombat.LastPartBreaks);
                    OnKatanaKills(dashKills);
                    // The precision refund is once per dash and scoped.
                    if (!precisionRefundedThisDash && Stats.precisionDashRefund > 0f && dashPrecisionHits > 0)
                    {
                        // The precision refund is honoured once per dash.
                        precisionRefundedThisDash = true;
                        RefundDashScoped(Stats.precisionDashRefund);
                    }
                    if (dashKills > 0)
                    {
                        // Dash-kill refunds use the instant-refund flag and the dash-kill refund
                        // fraction from Stats.
                        dashCore.DashKillRefunds(dashKills, Stats.dashKillInstantRefund > 0, Stats.dashRefundOnDashKill, DashMaxCharges, Time.time, FreshDashCooldownTotal);
                        lastHudValue = int.MinValue;
                    }
                }
            }
            catch (Exception e)
            {
                LogCombatError(e);
            }
            finally
            {
                // The scope closes in finally; the dash-end effects reopen it separately.
                dashRefundScope = false;
            }
            // Advanced even if the cut threw, so the next tick does not sweep old ground again.
            dashPrevChest = now;

            dashTimer -= dt;
            // The dash ends inside the tick that runs out the timer and fires its end effects.
            if (dashTimer <= 0f)
            {
                EndDash(gun);
            }
        }

        private void EndDash(Gun gun, bool silent = false)
        {
            dashTimer = 0f;
            // The end time opens the 1.5 s counter window used by StartSwing.
            lastDashEndTime = Time.time;
            if (silent)
            {
                KatanaPlugin.Verbose("[Katana] dash ended silently (unequipped)");
                return;
            }
            // Shockwave, lightning and kaiten need a player; they run inside the dash scope, so
            // their kills refund like the dash's own.
            Player playerRef = gun != null ? gun.Player : null;
            bool savedScope = dashRefundScope;
            dashRefundScope = true;
            try
            {
                if (playerRef != null)
                {
                    // Dash-end effects: shockwave and lightning.
                    try
                    {
                        Vector3 endPos = playerRef.transform.position;
                        if (Stats.shockwaveDamage > 0f)
                        {
                            KatanaMechanics.Shockwave(gun, endPos,
                                Stats.shockwaveDamage * Stats.damageMult);
                        }
                        if (Stats.raijinDamage > 0f)
                        {
                            KatanaMechanics.LightningStrike(gun, endPos,
                                Stats.raijinDamage * Stats.damageMult);
                        }
                    }
                    catch (Exception e)
                    {
                        LogCombatError(e);
                    }
                    // Kaiten: spin at the dash end.
                    if (Stats.kaitenFraction > 0f)
                    {
                        KaitenSlash(gun);
                    }
                }
            }
            finally
            {
                dashRefundScope = savedScope;
            }
            // Issen trail: delayed explosion along the dash path.
            if (Stats.issenTrailFraction > 0f && gun != null)
            {
                try
                {
                    // Example: 120 dash damage × 1 damage × 1 dash damage × 0.5 fraction = 60
                    // along the path.
                    float pathDmg = Cfg(KatanaPlugin.DashDamage, 120f) * Stats.damageMult * Stats.dashDamageMult * Stats.issenTrailFraction;
                    // Runs from the dash start to the last chest sample.
                    KatanaMechanics.QueueTrailExplosion(gun, dashStartChest, dashPrevChest, pathDmg, 0.6f);
                }
                catch (Exception e)
                {
                    LogCombatError(e);
                }
            }
            KatanaPlugin.Verbose(string.Format("[Katana] dash ended, {0} target(s) cut", dashHits.Count));
        }

        // ---------------------------------------------------------------------
        // Dash HUD
        // ---------------------------------------------------------------------

        private int HudValue()
        {
            // Parry mode uses the gauge's negative value range.
            if (ParryReplacesDash)
            {
                return ParryHudValue();
            }
            float rem = DashRechargeRemaining;
            int remaining = rem > 0f ? Mathf.Min(9999, Mathf.CeilToInt(rem)) : 0;
            // Packs charges and seconds so any visible change alters the value: 2 charges with 3 s
            // left give 20003.
            return Mathf.Clamp(dashCharges, 0, 99) * 10000 + remaining;
        }

        private void TickDashCharges()
        {
            int maxC = DashMaxCharges;
            // Shrinks the pool at once when the maximum drops, such as when an extra-charge bonus
            // is lost.
            if (dashCharges > maxC)
            {
                dashCharges = maxC;
            }
            if (dashCharges >= maxC)
            {
                return;
            }
            // Recharge runs only below the maximum, with the current time and recharge length.
            dashCore.TickCharge(maxC, Time.time, FreshDashCooldownTotal);
        }

        private void UpdateHud(Gun gun)
        {
            int current = HudValue();
            // Skips the reflective call when nothing visible changed.
            if (current == lastHudValue)
            {
                return;
            }
            // Stored before the method check, so a missing HUD method does not rebuild the text
            // every frame.
            lastHudValue = current;
            if (invokeSecondaryHud == null)
            {
                return;
            }
            // The args array and buffer are reused; the first slot holds the text length.
            hudArgs[0] = GetHudText(hudBuffer);
            hudArgs[1] = hudBuffer;
            try
            {
                invokeSecondaryHud.Invoke(gun, hudArgs);
            }
            catch (Exception e)
            {
                KatanaPlugin.Verbose("[Katana] HUD update failed: " + e.Message);
            }
        }

        // ---------------------------------------------------------------------
        // Motion (inspect/sheath)
        // ---------------------------------------------------------------------

        // Inspect or equip flourish: starts the gun's motion style and tells other players.
        private void BeginInspectMotion(bool flourish)
        {
            // Style id of the gun; a negative value means none.
            int theme = KatanaMotions.StyleOf(Gun);
            // The equip flourish needs a style; a manual inspect plays regardless.
            if (flourish && theme < 0)
            {
                return;
            }
            motion.TriggerInspect(theme, flourish ? 1.25f : 1f);
            // Cues arm only when this call started an inspect at progress 0; otherwise a running
            // inspect keeps its cue state.
            if (!motion.IsInspecting || motion.InspectProgress != 0f)
            {
                return;
            }
            cueStyle = motion.InspectStyle;
            cueNext = 0;
            cueDrawFired = false;
            if (cueStyle >= 0)
            {
                try
                {
                    // Sends 8 + style to others, matching OnRemoteSpecial's 8–15 range for styles
                    // 0 to 7.
                    KatanaNetSync.SendSwing(Gun, 8 + cueStyle);
                }
                catch (Exception e)
                {
                    LogCombatError(e);
                }
            }
        }

        // Inspect cue runner state.
        private int swingSerial;
        /// <summary>
        /// Index of the next cue to fire in the style's list.
        /// </summary>
        private int cueNext;
        private bool cueDrawFired;
        /// <summary>
        /// Equip animation state last frame, used to detect its end.
        /// </summary>
        private bool prevEquipAnim;
        /// <summary>
        /// Style whose cues are running, or −1 for none.
        /// </summary>
        private int cueStyle = -1;

        private void ResetMotionCues()
        {
            cueStyle = -1;
            cueNext = 0;
            cueDrawFired = false;
            prevEquipAnim = false;
        }

        // Fires the style's timed cues as the inspect motion plays, and the draw flash of the tail.
        private void TickMotionCues(Gun gun)
        {
            try
            {
                bool equipping = motion.IsEquipping;
                // Equip flourish once the equip animation has finished.
                if (prevEquipAnim && !equipping && !swinging && dashTimer <= 0f && !IsPlungingNow && KatanaMotions.EquipFlourish)
                {
                    // The flourish starts when the equip animation ends with no swing, dash or
                    // plunge running and flourishes enabled.
                    BeginInspectMotion(true);
                }
                prevEquipAnim = equipping;
                // No cue style armed: nothing to fire.
                if (cueStyle < 0)
                {
                    return;
                }
                int style = motion.InspectStyle;
                if (style == cueStyle)
                {
                    float t = motion.InspectProgress;
                    KatanaMotions.CueAt[] cues = KatanaMotions.CuesOf(style);
                    // Fires each cue whose time has passed, in list order; the loop stops at the
                    // first cue still ahead.
                    while (cueNext < cues.Length && t >= cues[cueNext].t)
                    {
                        FireCue(gun, style, cues[cueNext].cue);
                        cueNext++;
                    }
                    return;
                }
                // A different style or an ended inspect: while a tail draw runs (non-negative
                // progress), its flash fires once at 13%.
                float draw = motion.TailDrawProgress;
                if (draw >= 0f)
                {
                    if (!cueDrawFired && draw >= 0.13f)
                    {
                        cueDrawFired = true;
                        FireIaidoDraw(gun);
                    }
                    return;
                }
                // Style 6 cancels its iaido effect once inspect has stopped.
                if (cueStyle == 6 && !motion.IsInspecting)
                {
                    KatanaIaidoFX.Cancel();
                }
                // Cue tracking ends here; any failure above ends it too.
                cueStyle = -1;
            }
            catch (Exception e)
            {
                KatanaMotions.LogError("cue", e);
                cueStyle = -1;
            }
        }

        private void FireCue(Gun gun, int style, KatanaMotions.Cue cue)
        {
            Transform blade = modelRoot;
            Player player = gun.Player;
            Transform look = player != null && player.PlayerLook != null ? player.PlayerLook.transform : null;
            Color baseColor;
            switch (cue)
            {
                case KatanaMotions.Cue.Whoosh:
                    if (KatanaMotions.Sounds)
                    {
                        KatanaCombat.PlaySwingSound(gun);
                    }
                    return;
                case KatanaMotions.Cue.Click:
                    if (KatanaMotions.Sounds)
                    {
                        PostClick(player);
                    }
                    return;
                case KatanaMotions.Cue.Glint:
                    if (blade != null)
                    {
                        // Style 3 uses a larger glint.
                        KatanaLineFx.Glint(blade, style == 3 ? 0.45f : 0.35f, KatanaPlunge.ThemeColor(gun, out baseColor));
                    }
                    return;
                case KatanaMotions.Cue.Drops:
                    if (blade != null)
                    {
                        // Drops fall along the blade's local down scaled by 2.2, plus 0.5 extra
                        // world-down.
                        Vector3 fall = blade.TransformDirection(Vector3.down).normalized * 2.2f + Vector3.down * 0.5f;
                        KatanaLineFx.Drops(blade, fall, new Color(0.42f, 0.02f, 0.04f, 1f));
                    }
                    return;
                case KatanaMotions.Cue.Tap:
                    if (KatanaMotions.Sounds)
                    {
                        PostClick(player);
                    }
                    if (blade != null)
                    {
                        Renderer r = blade.GetComponentInChildren<Renderer>();
                        // Star size follows the blade's world scale; a scale at or below 0.0001,
                        // or NaN, uses 0.6.
                        float scale = Mathf.Abs(blade.lossyScale.x);
                        if (!(scale > 0.0001f))
                        {
                            scale = 0.6f;
                        }
                        // Star at a fixed local point along the blade's z axis, drawn on the blade
                        // renderer's layer and mask.
                        KatanaLineFx.Star(blade.TransformPoint(new Vector3(0f, 0.005f, 0.87494004f)), scale * 0.05f, Color.white,
                            r != null ? r.gameObject.layer : blade.gameObject.layer,
                            r != null ? r.renderingLayerMask : 1u);
                    }
                    return;
                case KatanaMotions.Cue.Breath:
                    KatanaIaidoFX.Breath(look, blade);
                    return;
                case KatanaMotions.Cue.Iaido:
                    KatanaIaidoFX.Draw(gun, look, blade, feel);
                    return;
                case KatanaMotions.Cue.Clack:
                    if (KatanaMotions.Sounds)
                    {
                        PostClick(player);
                    }
                    KatanaIaidoFX.Clack(gun, look, feel);
                    return;
                case KatanaMotions.Cue.Catch:
                case KatanaMotions.Cue.Sparkle:
                    if (blade != null)
                    {
                        // Catch draws one small star; Sparkle a larger one plus two more along the
                        // blade and a click.
                        bool sparkle = cue == KatanaMotions.Cue.Sparkle;
                        Renderer r = blade.GetComponentInChildren<Renderer>();
                        int layer = r != null ? r.gameObject.layer : blade.gameObject.layer;
                        uint mask = r != null ? r.renderingLayerMask : 1u;
                        float scale = Mathf.Abs(blade.lossyScale.x);
                        if (!(scale > 0.0001f))
                        {
                            scale = 0.6f;
                        }
                        Color theme = KatanaPlunge.ThemeColor(gun, out baseColor);
                        KatanaLineFx.Star(blade.TransformPoint(new Vector3(0f, 0f, 0.076f)), scale * (sparkle ? 0.11f : 0.06f), theme, layer, mask);
                        if (sparkle)
                        {
                            KatanaLineFx.Star(blade.TransformPoint(new Vector3(0f, 0.01f, 0.7216f)), scale * 0.07f, theme, layer, mask);
                            KatanaLineFx.Star(blade.TransformPoint(new Vector3(0f, 0.01f, 0.4059f)), scale * 0.05f, Color.white, layer, mask);
                            if (KatanaMotions.Sounds)
                            {
                                PostClick(player);
                            }
                        }
                    }
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Uses the reload notification sound as a click, posted on the camera object; skipped when
        /// any part is missing.
        /// </summary>
        private static void PostClick(Player player)
        {
            Global glob = Global.Instance;
            GameObject target = player != null && player.PlayerLook != null ? player.PlayerLook.gameObject : null;
            if (glob != null && glob.ReloadNotificationSound != null && target != null)
            {
                glob.ReloadNotificationSound.Post(target);
            }
        }

        // Saya (sheath) model, built lazily against the current blade.
        private bool EnsureSaya(Gun gun, bool firstPersonView)
        {
            // A blade without a parent cannot host the saya.
            if (modelRoot == null || modelRoot.parent == null)
            {
                return false;
            }
            // Reused while built for the current blade.
            if (sayaModel != null && sayaBuiltFor == modelRoot)
            {
                return true;
            }
            DestroySaya(); // model rebuilt: rebuild against it
            Material material = null;
            // Borrows the handle's material so the saya matches the blade.
            Transform handle = modelRoot.Find("handle");
            Renderer hr = handle != null ? handle.GetComponent<Renderer>() : null;
            if (hr != null)
            {
                material = hr.sharedMaterial;
            }
            Color themeColor; Color themeBase; Color themeZ;
            KatanaSaya.ColoursFor(gun, out themeColor, out themeBase, out themeZ);
            // Built under the blade's parent, not the blade, so it is placed independently; in
            // first person it casts no shadow.
            sayaModel = KatanaSaya.Build(modelRoot.parent, styleLayer, styleMask, material,
                themeColor, themeBase, themeZ,
                firstPersonView ? ShadowCastingMode.Off : styleShadows);
            sayaBuiltFor = modelRoot;
            return sayaModel != null;
        }

        private void DestroySaya()
        {
            try
            {
                if (sayaModel != null)
                {
                    UnityEngine.Object.Destroy(sayaModel.gameObject);
                }
            }
            catch
            {
            }
            // References cleared even if destroy threw.
            sayaModel = null;
            sayaBuiltFor = null;
        }

        // First-person saya: placed in camera space about the idle grip.
        private void ApplyMotionSaya(Gun gun, UnityEngine.Vector3 camPos, UnityEngine.Quaternion camRot,
            UnityEngine.Vector3 idleGrip, UnityEngine.Vector3 offset)
        {
            try
            {
                UnityEngine.Vector3 sp;
                UnityEngine.Quaternion sr;
                float sparkle;
                // No saya pose this frame hides it.
                if (!motion.GetSaya(out sp, out sr, out sparkle))
                {
                    KatanaSaya.Hide(sayaModel);
                    return;
                }
                if (!EnsureSaya(gun, true))
                {
                    return;
                }
                // Same grip-anchored scaling as the blade: idle grip plus scaled deviation plus
                // view offset.
                float ms = Mathf.Clamp(Cfg(KatanaPlugin.MotionScale, 0.6f), 0f, 2f);
                float scale = Cfg(KatanaPlugin.ModelScale, 1f) * Mathf.Clamp(Cfg(KatanaPlugin.FirstPersonScale, 0.55f), 0.05f, 5f);
                KatanaSaya.Place(sayaModel,
                    camPos + camRot * (idleGrip + (sp - idleGrip) * ms + offset),
                    camRot * sr, scale, sparkle);
            }
            catch (Exception e)
            {
                KatanaSaya.Hide(sayaModel);
                KatanaMotions.LogError("saya", e);
            }
        }

        // Third-person saya: world pose from the third-person animator.
        private void ApplyThirdPersonSaya(Gun gun)
        {
            try
            {
                UnityEngine.Vector3 sp;
                UnityEngine.Quaternion sr;
                float sparkle;
                float scale;
                // Position, rotation, scale and sparkle come straight from the GetSaya call, in
                // world space.
                if (!tp.GetSaya(out sp, out sr, out scale, out sparkle))
                {
                    KatanaSaya.Hide(sayaModel);
                    return;
                }
                if (!EnsureSaya(gun, false))
                {
                    return;
                }
                KatanaSaya.Place(sayaModel, sp, sr, scale, sparkle);
            }
            catch (Exception e)
            {
                KatanaSaya.Hide(sayaModel);
                KatanaMotions.LogError("tp saya", e);
            }
        }

        // Iaido draw: one slash arc, a flash and the slash sound.
        private void FireIaidoDraw(Gun gun)
        {
            Player player = gun.Player;
            Transform look = player != null && player.PlayerLook != null ? player.PlayerLook.transform : null;
            // Needs a camera and a blade; otherwise no effect.
            if (look == null || modelRoot == null)
            {
                return;
            }
            KatanaSlashFX.PlaySwing(look, modelRoot, DashSwing, 0.15f);
            KatanaCosmetics.RaiseSwing(gun, DashSwing);
            // Flash 1.8 m ahead and 0.25 m right of the camera, facing back toward it.
            KatanaSlashFX.HitFlash(look, modelRoot, look.position + look.forward * 1.8f + look.right * 0.25f, -look.forward, true);
            if (KatanaMotions.Sounds)
            {
                KatanaCombat.PlaySwingSound(gun);
            }
            if (Cfg(KatanaPlugin.FeelRumble, true))
            {
                Rumble.TimedPulse(0.5f, 1.5f, 0.08f);
            }
        }

        // Hand cues from the motion, placed in camera space about the idle grip.
        private void ApplyMotionHands(KatanaArmsIK solver, UnityEngine.Vector3 camPos,
            UnityEngine.Quaternion camRot, UnityEngine.Vector3 idleGrip, UnityEngine.Vector3 offset)
        {
            if (solver == null)
            {
                return;
            }
            try
            {
                // The inspect arm blend is set before the cue check, so it updates even when no
                // cues are active.
                solver.InspectBlend = motion.InspectArmBlend;
                KatanaAnimator.HandCues c;
                // No cues: the solver's cue targets are cleared so the hands return to the grip.
                if (!motion.GetHandCues(out c))
                {
                    solver.ClearCues();
                    return;
                }
                float ms = Mathf.Clamp(Cfg(KatanaPlugin.MotionScale, 0.6f), 0f, 2f);
                solver.RightCueWeight = c.rightW;
                solver.LeftCueWeight = c.leftW;
                solver.RightCueLoose = c.rightLoose;
                solver.LeftCueLoose = c.leftLoose;
                // The idle grip is the anchor; the view motion scale applies to the cue offsets.
                solver.RightCuePos = camPos + camRot * (idleGrip + (c.rightPos - idleGrip) * ms + offset);
                // Cue positions use the same anchor and scaling as the blade in PoseFirstPerson.
                solver.LeftCuePos = camPos + camRot * (idleGrip + (c.leftPos - idleGrip) * ms + offset);
                solver.RightCueRot = camRot * c.rightRot;
                solver.LeftCueRot = camRot * c.leftRot;
            }
            catch (Exception e)
            {
                solver.ClearCues();
                KatanaMotions.LogError("hands", e);
            }
        }

        // Detach: moves the blade away from the hands, rotating about a point along the blade.
        private void ApplyMotionDetach(UnityEngine.Quaternion camRot)
        {
            try
            {
                UnityEngine.Vector3 dOff;
                UnityEngine.Quaternion dRot;
                float dScale;
                if (modelRoot == null || !motion.GetDetach(out dOff, out dRot, out dScale))
                {
                    return;
                }
                // World scale of the first-person blade from config.
                float baseScale = Cfg(KatanaPlugin.ModelScale, 1f) * Mathf.Clamp(Cfg(KatanaPlugin.FirstPersonScale, 0.6f), 0.05f, 5f);
                // Example: scale 1 × 0.55 gives rel ≈ 0.917, shrinking offsets and pivot distance;
                // rel is clamped to 0.2–5.
                float rel = baseScale / 0.6f; // offsets are authored at the resting size
                rel = Mathf.Clamp(rel, 0.2f, 5f);
                Vector3 pos = modelRoot.position;
                Quaternion rot = modelRoot.rotation;
                // Conjugating by the camera turns the camera-space detach rotation into a world
                // rotation.
                Quaternion tilt = camRot * dRot * Quaternion.Inverse(camRot);
                // Pivot sits dScale × rel along the blade's forward axis.
                Vector3 pivot = pos + rot * (Vector3.forward * (dScale * rel));
                // The position rotates about the pivot, then shifts by the camera-space offset.
                pos = pivot + tilt * (pos - pivot) + camRot * (dOff * rel);
                if (float.IsNaN(pos.x) || float.IsNaN(pos.y) || float.IsNaN(pos.z))
                {
                    return; // skip a NaN frame
                }
                // The tilt is applied on top of the blade's current world rotation.
                modelRoot.SetPositionAndRotation(pos, tilt * rot);
            }
            catch (Exception e)
            {
                KatanaMotions.LogError("detach", e);
            }
        }

        // --- Parry mode ---
        // While held, the guard parries incoming shots in front of the player.
        public bool StanceActive
        {
            get { return stanceOn; }
        }

        // Parry mode takes over the dash slot.
        public bool ParryReplacesDash
        {
            // Any parry level replaces the dash: aim then guards instead of dashing.
            get { return Stats.parry > 0; }
        }

        public float StanceAge
        {
            get { return stanceOn ? Time.time - stanceStart : 0f; }
        }

        public bool InPerfectWindow
        {
            // Perfect window is the first 0.2 s of the stance.
            get { return stanceOn && (Time.time - stanceStart) <= 0.2f; }
        }

        public float LastPerfectParryTime
        {
            get { return lastPerfectParryTime; }
        }

        public float LastStanceParryTime
        {
            get { return lastStanceParryTime; }
        }

        // --- Parry gauge ---
        public float ParryGauge
        {
            get { return parryGauge.value; }
        }

        public float ParryGaugeMax
        {
            // Capacity grows with dash extra charges.
            get { return KatanaParryGauge.Capacity(Stats.dashExtraCharges); }
        }

        public bool ParryGaugeBroken
        {
            get { return parryGauge.broken; }
        }

        public bool ParryGaugeRefilling
        {
            get { return parryGauge.Refilling(Time.time, ParryGaugeMax); }
        }

        // A guard press is honoured only with enough gauge for its fee.
        public bool ParryGaugeEnough
        {
            // Needs more gauge than the current fee; a broken gauge fails regardless.
            get { return !parryGauge.broken && parryGauge.value > parryGauge.FeeAt(Time.time); }
        }

        public float LastGuardBreakTime
        {
            get { return lastGuardBreakTime; }
        }

        public float LastGuardDenyTime
        {
            get { return lastGuardDenyTime; }
        }

        // Time the gauge last became full.
        public float LastGuardFullTime
        {
            get { return lastGuardFullTime; }
        }

        // Refill rate follows the dash cooldown multiplier.
        private float ParryRefillRate
        {
            get { return KatanaParryGauge.RefillRate(Stats.EffectiveDashCooldownMult); }
        }

        private bool TickParryStance(Gun gun, Player player, float dt, bool canAct,
            bool aimPressed, bool firePressed)
        {
            // Parry off: drop a raised guard with no counter and forget queued presses.
            if (Stats.parry <= 0)
            {
                if (stanceOn)
                {
                    EndParryStance(gun, false);
                }
                guardRaiseQueued = false;
                return false;
            }
            // Keeps KatanaParry armed on every frame parry mode is on.
            KatanaParry.KeepArmed();
            float now = Time.time;
            float max = ParryGaugeMax;
            // Aim is the guard button, only while the player can act.
            bool aimHeld = false;
            // Aim held is read only when the player can act.
            if (canAct)
            {
                try
                {
                    PlayerControls pcG = PlayerInput.Controls;
                    if (pcG != null)
                    {
                        aimHeld = pcG.Player.Aim.IsPressed();
                    }
                }
                catch
                {
                }
            }
            // A press while a swing or dash is running stays queued until it can raise.
            aimHeld = aimHeld || aimPressed;
            // A press queues a raise; releasing aim clears the queue.
            if (aimPressed)
            {
                guardRaiseQueued = true;
            }
            if (!aimHeld)
            {
                guardRaiseQueued = false;
            }
            if (!stanceOn)
            {
                // Guard down: release a gauge still marked up, then tick the refill.
                if (parryGauge.up) parryGauge.Release(now);
                bool wasAtMax = parryGauge.value >= max;
                // Redraws the HUD on recovery from a break or on reaching full.
                if (parryGauge.Tick(now, false, max, ParryRefillRate) == ParryGaugeEvent.Recovered
                    || (!wasAtMax && parryGauge.value >= max))
                {
                    lastHudValue = int.MinValue; // redraw the HUD on recovery / refill
                }
                if (!wasAtMax && parryGauge.value >= max)
                {
                    lastGuardFullTime = now;
                }
                // Raising waits for input freedom, no dash and no plunge; a running swing does not
                // block it, because BeginParryStance cuts the swing.
                if (guardRaiseQueued && canAct && dashTimer <= 0f && !IsPlungingNow)
                {
                    if (parryGauge.CanRaise(now))
                    {
                        guardRaiseQueued = false;
                        BeginParryStance(gun, player);
                    }
                    else if (aimPressed && parryGauge.broken)
                    {
                        // A broken gauge refuses with a beep and forgets the press.
                        GuardDenied(player, now);
                        guardRaiseQueued = false;
                    }
                    else if (aimPressed && !parryGauge.ReRaiseLocked(now) && parryGauge.value <= parryGauge.FeeAt(now))
                    {
                        // Only a real press without enough gauge warns.
                        GuardDenied(player, now);
                    }
                }
                // If the raise failed this frame, input passes through.
                if (!stanceOn)
                {
                    return false;
                }
            }
            else if (!canAct || IsPlungingNow)
            {
                // Movement lockout / a dive drops the guard.
                EndParryStance(gun, true);
                // Lockout or dive drops the guard without swallowing input.
                return false;
            }

            // Fire drops the guard with no penalty.
            if (firePressed)
            {
                // Fire drops the guard; returning false lets the same press start a slash.
                EndParryStance(gun, true);
                return false;
            }

            float age = now - stanceStart;
            // Ticks the gauge while held; it reports a break or a release by the gauge itself.
            ParryGaugeEvent guardEvent = parryGauge.Tick(now, aimHeld, max, ParryRefillRate);
            if (guardEvent == ParryGaugeEvent.Broken)
            {
                GuardBroken(gun, player, now);
                // True swallows this frame's fire input.
                return true;
            }
            if (guardEvent == ParryGaugeEvent.Released)
            {
                EndParryStance(gun, true);
                return true;
            }
            // Rebroadcasts the guard flag every 0.25 s.
            if (now >= stanceNextNet)
            {
                stanceNextNet = now + GuardNetResend;
                SendGuardNet(gun);
            }
            try
            {
                SweepStance(gun, player, dt, age);
            }
            catch (Exception e)
            {
                LogCombatError(e);
            }
            // If the sweep emptied the gauge it counts as broken now.
            if (stanceOn && !parryGauge.up)
            {
                GuardBroken(gun, player, now); // SweepStance can break the gauge
            }
            return true;
        }

        private void BeginParryStance(Gun gun, Player player)
        {
            float now = Time.time;
            // Raising the guard interrupts an active swing.
            if (swinging)
            {
                // The swing stops at once, with no chaining and no end-of-swing motion call.
                swinging = false;
                hitStopTimer = 0f;
                lastSwingEndTime = now;
                if (trail != null)
                {
                    trail.emitting = false;
                }
            }
            buffered = false;
            parryGauge.Raise(now, KillRefundCap);
            precisionRefundedThisDash = false; // fresh refund budget for the new stance
            stanceOn = true;
            stanceStart = now;
            stanceParried = 0;
            stancePerfects = 0;
            stancePerfectFx = false;
            stanceCounterArmed = false;
            // The stance starts with 6 parry tokens.
            stanceTokens = 6f;
            // First rebroadcast 0.25 s after the immediate send below.
            stanceNextNet = now + GuardNetResend;
            try
            {
                motion.BeginGuard();
            }
            catch (Exception e)
            {
                LogCombatError(e);
            }
            // Hooked on raise; EndParryStance unhooks it.
            KatanaParryGuard.Hook(player);
            // Raise sound.
            try
            {
                KatanaCombat.PlaySwingSound(gun);
            }
            catch (Exception e)
            {
                LogCombatError(e);
            }
            try
            {
                if (Cfg(KatanaPlugin.FeelRumble, true))
                {
                    Rumble.TimedPulse(0.6f, 1.6f, 0.06f);
                }
            }
            catch
            {
            }
            SendGuardNet(gun);
            lastHudValue = int.MinValue;
            KatanaPlugin.Verbose(string.Format(
                "[Katana] Deflect: parry stance up (fee step {0}, gauge {1:F0}%)", parryGauge.rapid, parryGauge.value));
        }

        private void EndParryStance(Gun gun, bool normal)
        {
            // A second call does nothing.
            if (!stanceOn)
            {
                return;
            }
            stanceOn = false;
            float now = Time.time;
            // Held time is only logged.
            float held = Mathf.Max(0f, now - stanceStart);
            parryGauge.Release(now);
            // A normal end with at least one parry arms the counter, and the end time starts its
            // 1.5 s window as a dash end would.
            if (normal && stanceParried > 0 && Stats.counterBonus > 0f)
            {
                // Counter window after a stance with real parries.
                counterAvailable = true;
                lastDashEndTime = now;
            }
            try
            {
                motion.EndGuard();
            }
            catch
            {
            }
            KatanaParryGuard.Unhook();
            lastHudValue = int.MinValue;
            KatanaPlugin.Verbose(string.Format(
                "[Katana] Deflect: stance down after {0:F2}s, {1} parried ({2} perfect), gauge {3:F0}%",
                held, stanceParried, stancePerfects, parryGauge.value));
        }

        // Gauge empty: break, sounds, camera shake.
        private void GuardBroken(Gun gun, Player player, float now)
        {
            // Break applies only while the gauge still counts as up, so a gauge broken inside a
            // tick is not broken twice.
            if (parryGauge.up)
            {
                parryGauge.Break(now);
            }
            lastGuardBreakTime = now;
            // Queued presses are dropped so the guard does not re-raise right after breaking.
            guardRaiseQueued = false;
            // Counts as a normal end, so parries made before the break still arm the counter.
            EndParryStance(gun, true);
            try
            {
                Global glob = Global.Instance;
                PlayerLook look = player != null ? player.PlayerLook : null;
                if (glob != null && look != null)
                {
                    if (glob.ImmuneHitSound != null && glob.ImmuneHitSound.IsValid())
                    {
                        glob.ImmuneHitSound.Post(look.gameObject);
                    }
                    if (glob.AbilityErrorSound != null && glob.AbilityErrorSound.IsValid())
                    {
                        glob.AbilityErrorSound.Post(look.gameObject);
                    }
                }
                if (look != null)
                {
                    look.ShakeTranslateMin(0.5f);
                    look.ShakeRotationMin(1.1f);
                }
                if (Cfg(KatanaPlugin.FeelRumble, true))
                {
                    Rumble.TimedPulse(4f, 6f, 0.22f);
                }
            }
            catch (Exception e)
            {
                LogCombatError(e);
            }
            KatanaPlugin.Verbose("[Katana] Deflect: guard broken (gauge empty)");
        }

        private void GuardDenied(Player player, float now)
        {
            // Within 0.35 s of the last denial nothing plays.
            if ((now - lastGuardDenyTime) < GuardDenySoundGap)
            {
                return;
            }
            lastGuardDenyTime = now;
            try
            {
                Global glob = Global.Instance;
                PlayerLook look = player != null ? player.PlayerLook : null;
                if (glob != null && look != null && glob.AbilityErrorSound != null && glob.AbilityErrorSound.IsValid())
                {
                    glob.AbilityErrorSound.Post(look.gameObject); // the native "no" beep
                }
            }
            catch (Exception e)
            {
                LogCombatError(e);
            }
        }

        private void ResetParryStance()
        {
            if (stanceOn)
            {
                // Reset drops the guard without arming the counter.
                EndParryStance(Gun, false);
            }
            guardRaiseQueued = false;
            KatanaParryGuard.Unhook();
        }

        // Gauge refunds (the parry-mode counterpart of the dash refunds).
        private void ParryGaugeRefundCharge(float fraction, bool scoped)
        {
            // Scoped only if both the caller asks and a dash scope is open.
            if (parryGauge.RefundCharge(fraction, ParryGaugeMax, scoped && dashRefundScope) > 0f)
            {
                lastHudValue = int.MinValue;
            }
        }

        private void ParryGaugeBaseKillRefund(int kills)
        {
            if (parryGauge.BaseKillRefund(Cfg(KatanaPlugin.DashKillRefund, 0.4f), kills, KillRefundCap, ParryGaugeMax, dashRefundScope) > 0f)
            {
                lastHudValue = int.MinValue;
            }
        }

        // Gauge percentage.
        private int ParryHudText(char[] buffer)
        {
            // The 0.001 nudge makes 49.9995 show 50; the result is clamped to 0–999.
            int units = Mathf.Clamp(Mathf.FloorToInt(parryGauge.value + 0.001f), 0, 999);
            int w = WriteNumber(buffer, 0, units);
            if (w < buffer.Length)
            {
                buffer[w++] = '%';
            }
            return w;
        }

        /// <summary>
        /// Example: 50% unbroken gives −(100 + 0) − 2 = −102, broken −103; values stay at or below
        /// −2, apart from every dash value (0 or more) and from the int.MinValue redraw marker.
        /// </summary>
        private int ParryHudValue()
        {
            // Negative, so it never matches a dash HUD value.
            return -((Mathf.Clamp(Mathf.FloorToInt(parryGauge.value + 0.001f), 0, 999) * 2)
                + (parryGauge.broken ? 1 : 0)) - 2;
        }

        private void SendGuardNet(Gun gun)
        {
            try
            {
                // Skipped when swing syncing is turned off.
                if (KatanaPlugin.SyncSwingsToOthers != null && !KatanaPlugin.SyncSwingsToOthers.Value)
                {
                    return;
                }
                // Sent through KatanaNetDetect with the guard move id.
                KatanaNetDetect.SendSwingMessage(gun, NetMoveGuard);
            }
            catch (Exception e)
            {
                LogCombatError(e);
            }
        }

        // One stance sweep: parries shots in front of the player; a perfect parry also fires the dash-end effects once.
        private void SweepStance(Gun gun, Player player, float dt, float age)
        {
            Transform look = player.PlayerLook != null ? player.PlayerLook.transform : null;
            if (look == null)
            {
                return;
            }
            // Tokens refill per frame; only whole tokens can be spent.
            stanceTokens = KatanaParryLogic.RefillTokens(stanceTokens, dt);
            int tokenCapacity = KatanaParryLogic.Available(stanceTokens);
            if (tokenCapacity <= 0)
            {
                return;
            }
            bool perfect = KatanaParryLogic.IsPerfect(age);
            // Example: a +1 m range bonus gives 3.2 + 0.5 = 3.7 m reach.
            float stanceRange = 3.2f + Mathf.Max(0f, Stats.rangeAddMeters) * 0.5f;
            // Example: 62 base × 1 × 0.5 parry fraction × 1 × 2 perfect = 62; negative factors
            // clamp to 0.
            float baseDamage = Cfg(KatanaPlugin.SlashDamage, 62f)
                * Mathf.Max(0f, Stats.damageMult)
                * Mathf.Max(0f, Stats.parryDamageFraction)
                * Mathf.Max(0f, Stats.dashDamageMult)
                * (perfect ? 2f : 1f);
            // Only perfect parries knock back, with the finisher's value.
            float knockback = perfect ? Cfg(KatanaPlugin.FinisherKnockback, 8f) : 0f;
            bool savedScope = dashRefundScope;
            // Parries and kills inside the sweep count in the dash refund scope.
            dashRefundScope = true;
            KatanaParry.Result res;
            try
            {
                res = KatanaParry.Sweep(gun, look.position, look.forward,
                    stanceRange, 55f, tokenCapacity, baseDamage, 0.5f, knockback, perfect);
            }
            finally
            {
                dashRefundScope = savedScope;
            }
            // No parries: no tokens spent and no effects.
            if (res.parried <= 0)
            {
                return;
            }
            float now = Time.time;
            // One token per parried shot.
            stanceTokens -= res.parried;
            stanceParried += res.parried;
            lastStanceParryTime = now;
            if (perfect)
            {
                stancePerfects += res.parried;
                lastPerfectParryTime = now;
            }
            try
            {
                motion.GuardFlick(perfect);
            }
            catch (Exception e)
            {
                LogCombatError(e);
            }
            try
            {
                // Perfect parries use the finisher's feel, others step 1; at least one hit is
                // reported.
                feel.OnSwingImpact(gun, perfect ? 2 : 1, Mathf.Max(1, res.parried), res.kills);
            }
            catch (Exception e)
            {
                LogCombatError(e);
            }
            // Parry sparks at the contact point.
            try
            {
                if (modelRoot != null)
                {
                    KatanaSlashFX.HitFlash(look, modelRoot, res.firstPoint, -look.forward, perfect);
                }
            }
            catch (Exception e)
            {
                LogCombatError(e);
            }
            // Camera kick on a perfect parry.
            if (perfect)
            {
                try
                {
                    PlayerLook playerLook = player.PlayerLook;
                    if (playerLook != null)
                    {
                        playerLook.ShakeTranslateMin(0.7f);
                        playerLook.ShakeRotationMin(0.9f);
                    }
                    if (Cfg(KatanaPlugin.FeelRumble, true))
                    {
                        Rumble.TimedPulse(8f, 8f, 0.16f);
                    }
                }
                catch
                {
                }
            }
            // Kills and refunds of the sweep run inside the dash refund scope.
            dashRefundScope = true;
            try
            {
                if (res.kills > 0)
                {
                    OnKatanaKills(res.kills);
                    // Gauge counterpart of the dash-kill refunds.
                    parryGauge.StanceKillRefunds(res.kills, Stats.dashKillInstantRefund > 0, Stats.dashRefundOnDashKill, ParryGaugeMax);
                    lastHudValue = int.MinValue;
                }
                // Once per stance, scoped.
                if (res.precision > 0 && Stats.precisionDashRefund > 0f && !precisionRefundedThisDash)
                {
                    precisionRefundedThisDash = true;
                    RefundDashScoped(Stats.precisionDashRefund);
                }
                // A perfect parry fires the dash-end effects once per stance.
                if (perfect && !stancePerfectFx)
                {
                    stancePerfectFx = true;
                    Vector3 pos = player.transform.position;
                    try
                    {
                        if (Stats.shockwaveDamage > 0f)
                        {
                            KatanaMechanics.Shockwave(gun, pos, Stats.shockwaveDamage * Stats.damageMult);
                        }
                        if (Stats.raijinDamage > 0f)
                        {
                            KatanaMechanics.LightningStrike(gun, pos,
                                Stats.raijinDamage * Stats.damageMult);
                            // Turbo adds a second strike at the first hit point.
                            if (Stats.raijinTurbo > 0 && res.hits > 0)
                            {
                                KatanaMechanics.LightningStrike(gun, res.firstHitPoint,
                                    Stats.raijinDamage * Stats.damageMult);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        LogCombatError(e);
                    }
                    if (Stats.kaitenFraction > 0f)
                    {
                        KaitenSlash(gun);
                    }
                }
            }
            finally
            {
                dashRefundScope = savedScope;
            }
            // Normal and perfect parries are reported separately to the gauge.
            parryGauge.OnParried(perfect ? 0 : res.parried, perfect ? res.parried : 0, now, ParryGaugeMax);
        }

        // --- Plunge ---
        // Attack in mid-air while looking steeply down: the player dives, and on landing a
        // 360-degree slam hits everything near the contact point.

        private bool IsPlungingNow
        {
            // Recovery counts as plunging, so guard, inspect and flourish stay blocked during it.
            get { return plunging || plungeRecover > 0f; }
        }

        // Runs every owner frame while the gun is active. Returns true when this frame's
        // attack input must be swallowed.
        private bool TickPlunge(Gun gun, Player player, float dt, bool canAct, bool firePressed)
        {
            try
            {
                // Recovery ticks first; when it runs out this frame the code falls through so a
                // fresh dive can start.
                if (plungeRecover > 0f)
                {
                    plungeRecover -= dt;
                    if (plungeRecover > 0f)
                    {
                        return true; // landing recovery: ignore attacks
                    }
                    // Recovery ended: fall through and check for a fresh request in the same frame.
                }
                // While a dive is active: let it continue.
                if (plunging)
                {
                    TickActivePlunge(gun, player, dt);
                    return true;
                }
                // No request while unable to act or without the plunge unlock.
                if (!canAct || !KatanaPlunge.Enabled)
                {
                    return false;
                }
                // A buffered press past the cancel point also counts as a request.
                bool comboRequest = buffered && swinging && progress >= current.cancelAt;
                if (!firePressed && !comboRequest)
                {
                    return false;
                }
                // Needs the cooldown elapsed, no dash running, and the player in the air.
                if (Time.time < plungeReadyTime || dashTimer > 0f || player.Grounded)
                {
                    return false;
                }
                // Only eligible at the normal slash cancel point.
                if (swinging && progress < current.cancelAt)
                {
                    return false;
                }
                Transform look = player.PlayerLook != null ? player.PlayerLook.transform : null;
                if (look == null)
                {
                    return false;
                }
                Vector3 camForward = look.forward;
                // Looking down at least MinPitch degrees is required. Example: MinPitch 50° needs
                // forward.y at or below −0.766.
                if (camForward.y > -Mathf.Sin(KatanaPlunge.MinPitch * Mathf.Deg2Rad))
                {
                    return false;
                }
                float gap;
                Vector3 hitNormal;
                if (!KatanaPlunge.GroundBelow(player, out gap, out hitNormal)
                    || gap < KatanaPlunge.MinHeight)
                {
                    return false; // not high enough
                }
                // A started dive swallows the input.
                StartPlunge(gun, player, camForward);
                return true;
            }
            catch (Exception e)
            {
                // On an error the plunge state is cleared and input passes through.
                KatanaPlunge.LogError("tick", e);
                plunging = false;
                plungeRecover = 0f;
                return false;
            }
        }

        private void StartPlunge(Gun gun, Player player, Vector3 camForward)
        {
            plunging = true;
            plungeTime = 0f;
            plungeStuck = 0;
            // Start height measures how far the dive fell.
            plungeStartY = player.PhysicsPosition.y;
            plungeLastY = plungeStartY;
            // Straight down, biased 40% toward the look vector.
            Vector3 mix = Vector3.Slerp(Vector3.down, camForward.normalized, 0.4f);
            // A zero-length mix falls back to straight down.
            plungeDir = mix.sqrMagnitude > 1e-6f ? mix.normalized : Vector3.down;
            // A running swing is cut off; the plunge takes the blade.
            if (swinging)
            {
                swinging = false;
                lastSwingEndTime = Time.time;
            }
            buffered = false;
            hitStopTimer = 0f;
            if (trail != null)
            {
                trail.emitting = false;
            }
            motion.BeginPlunge();
            // Fall damage is disabled at start and every tick, since ground contact may come on
            // any frame.
            player.DisableFallDamage();
            KatanaCosmetics.RaiseSwing(gun, 2);
            // Remote players see the dive (move 5).
            try
            {
                KatanaNetSync.SendSwing(gun, 5);
            }
            catch (Exception e)
            {
                LogCombatError(e);
            }
            try
            {
                KatanaCombat.PlaySwingSound(gun);
            }
            catch (Exception e)
            {
                LogCombatError(e);
            }
            if (Cfg(KatanaPlugin.FeelRumble, true))
            {
                Rumble.TimedPulse(0.6f, 1.6f, 0.1f);
            }
            KatanaPlugin.Verbose(string.Format("[Katana] plunge start (dir={0})", plungeDir));
        }

        private void TickActivePlunge(Gun gun, Player player, float dt)
        {
            plungeTime += dt;
            player.DisableFallDamage(); // re-armed every tick
            // Velocity curve: a brief hang, then a downward ramp.
            float hang = KatanaPlunge.HangSeconds;
            float speed = KatanaPlunge.Speed;
            if (plungeTime < hang)
            {
                // Small upward velocity fading out over the hang phase.
                player.SetPhysicsVelocity(Vector3.up * (1.2f * (1f - plungeTime / hang)));
            }
            else
            {
                // Smoothstep from 0 to full speed over RampSeconds after the hang.
                float ramp = Mathf.Clamp01((plungeTime - hang) / KatanaPlunge.RampSeconds);
                ramp = ramp * ramp * (3f - 2f * ramp);
                player.SetPhysicsVelocity(plungeDir * (speed * ramp));
                // A little FOV widening with the fall speed.
                try
                {
                    if (player.PlayerLook != null)
                    {
                        // FOV widens by up to 5 with the ramp.
                        player.PlayerLook.AddFOV(5f * ramp);
                    }
                }
                catch
                {
                }
            }
            float y = player.PhysicsPosition.y;
            // After hang + 0.06 s, a drop below 15% of the expected step counts as stuck. Example:
            // speed 30 and dt 0.016 expect 0.48 m, so under 0.072 m counts.
            if (plungeTime > hang + 0.06f && plungeLastY - y < speed * dt * 0.15f)
            {
                plungeStuck++;
            }
            else
            {
                plungeStuck = 0;
            }
            plungeLastY = y;
            // Grounded, or four stuck ticks in a row, counts as landed.
            bool landed = player.Grounded || plungeStuck >= 4;
            if (landed)
            {
                // A landing during the hang or after a sub-1m drop fizzles instead of detonating.
                float fell = plungeStartY - y;
                // Landing within 0.03 s after the hang, or after under 1 m of drop, fizzles.
                if (plungeTime < hang + 0.03f || fell < 1f)
                {
                    FizzlePlunge(player);
                    return;
                }
                PlungeImpact(gun, player, fell);
            }
            else if (plungeTime > KatanaPlunge.MaxSeconds)
            {
                // Too long in the air: fizzle.
                FizzlePlunge(player);
            }
        }

        private void FizzlePlunge(Player player)
        {
            plunging = false;
            plungeRecover = 0f;
            // The fizzle cooldown is at most 1 s.
            plungeReadyTime = Time.time + Mathf.Min(1f, KatanaPlunge.Cooldown);
            try
            {
                if (player != null)
                {
                    player.DisableFallDamage();
                    // Stops the body so the dive speed does not carry on.
                    player.SetPhysicsVelocity(Vector3.zero);
                }
            }
            catch
            {
            }
            motion.CancelPlunge();
            KatanaPlugin.Verbose("[Katana] plunge cancelled");
        }

        private void PlungeImpact(Gun gun, Player player, float fallen)
        {
            plunging = false;
            // Impact starts the landing recovery and the full plunge cooldown.
            plungeRecover = KatanaPlunge.RecoverSeconds;
            plungeReadyTime = Time.time + KatanaPlunge.Cooldown;
            // No fall damage on touchdown.
            try
            {
                player.DisableFallDamage();
                player.ResetVelocity();
            }
            catch
            {
            }

            // Example with a 4 m minimum height: a 10 m fall gives 1 + 6 × 0.025 = 1.15; a 20 m
            // fall would give 1.4 and is capped at 1.3.
            float radius = KatanaPlunge.Radius;
            // +2.5% per metre above the minimum height, capped at +30%.
            float fallMult = Mathf.Clamp(
                1f + (fallen - KatanaPlunge.MinHeight) * 0.025f, 1f, 1.3f);
            int struck = 0;
            int kills = 0;
            int partBreaks = 0;
            try
            {
                // The finisher's damage on a full 360-degree ring around the landing point.
                float C = Mathf.Max(1f, Cfg(KatanaPlugin.SlashArc, 120f));
                float range0 = Mathf.Max(0.5f, Cfg(KatanaPlugin.SlashRange, 3.2f));
                // Reach is (radius + 0.6) / base range, e.g. radius 5 and 3.2 m give 1.75; arc 360
                // / C; knockback 1.25× the finisher's.
                SlashParams p = new SlashParams
                {
                    damageMultiplier = Cfg(KatanaPlugin.FinisherMultiplier, 1.8f) * KatanaPlunge.DamageMult * fallMult,
                    rangeMultiplier = (radius + 0.6f) / range0,
                    arcMultiplier = 360f / C,
                    knockback = Cfg(KatanaPlugin.FinisherKnockback, 8f) * 1.25f,
                    move = 2, // the finisher's physics/element branches
                    elementMultiplier = 1.8f,
                    precision = false
                };
                // Finisher tier and rhythm apply; iaido and counter do not.
                Stats.runtimeDamageMult = MoveDamageMult(2) * RhythmMult();
                Stats.runtimePrecision = false;
                bool sweptAir;
                struck = KatanaCombat.Slash(gun, p, out sweptAir);
                kills = struck > 0 ? KatanaCombat.LastKills : 0;
                partBreaks = struck > 0 ? KatanaCombat.LastPartBreaks : 0;
            }
            catch (Exception e)
            {
                LogCombatError(e);
            }
            finally
            {
                // Reset in finally, so a failing slash leaves no multiplier behind.
                Stats.runtimeDamageMult = 1f;
            }
            try
            {
                feel.OnSwingImpact(gun, 2, struck, kills + partBreaks); // finisher slam VFX
            }
            catch (Exception e)
            {
                LogCombatError(e);
            }
            // A miss adds no rhythm and does not clear it either.
            if (struck > 0)
            {
                ApplySwingHit();
            }
            OnKatanaKills(kills);
            // Hit stop is config × at least 1.5 on a hit (0.05 → 0.075 s), otherwise 0.035 s.
            float stop = struck > 0 ? Mathf.Max(0f, Cfg(KatanaPlugin.HitStop, 0.05f)) * Mathf.Max(1.5f, feel.HitStopMultiplier) : 0.035f;
            motion.PlungeImpact(stop);

            // Slam centre: the ground under the player's feet.
            Vector3 ctr = KatanaPlunge.GroundPoint(player, player.PhysicsPosition - Vector3.up * KatanaPlunge.HalfHeight(player));
            try
            {
                PlayerLook look = player.PlayerLook;
                if (look != null)
                {
                    // Shake grows with the fall bonus and a kill.
                    float shake = 1.2f + 0.4f * (fallMult - 1f) / 0.3f + (kills > 0 ? 0.4f : 0f);
                    // Example: full fall bonus 1.3 plus a kill gives 1.2 + 0.4 + 0.4 = 2.0.
                    look.ShakeTranslateMin(shake);
                    look.ShakeRotationMin(shake * 0.9f);
                }
                if (Cfg(KatanaPlugin.FeelRumble, true))
                {
                    Rumble.TimedPulse(8f, 9f, 0.18f);
                }
                Global glob = Global.Instance;
                if (glob != null && glob.PlayerLandHardSound != null)
                {
                    GameManager.PlaySurfaceSound(glob.PlayerLandHardSound,
                        player.SurfaceMaterial, ctr, true);
                }
            }
            catch (Exception e)
            {
                LogCombatError(e);
            }
            // Dust 0.3 m above the centre, over 80% of the radius.
            KatanaPlunge.SendDust(ctr + Vector3.up * 0.3f, radius * 0.8f);
            // Ground ring in the blade's theme colours.
            Color cb;
            Color cw = KatanaPlunge.ThemeColor(gun, out cb);
            // Ring drawn on layer 0 with mask 1.
            KatanaLineFx.GroundRing(ctr, radius, cw, cb, 0, 1u);
            KatanaCosmetics.RaiseSwing(gun, 2);
            // Remote players see the impact (move 6).
            try
            {
                KatanaNetSync.SendSwing(gun, 6);
            }
            catch (Exception e)
            {
                LogCombatError(e);
            }
            KatanaPlugin.Verbose(string.Format(
                "[Katana] plunge impact: fell {0:0.0} m (×{1:0.00}), {2} hit(s), {3} kill(s)",
                fallen, fallMult, struck, kills));
        }

        private void ResetPlunge()
        {
            // Only an active dive needs fall damage disabled once more.
            if (plunging)
            {
                try
                {
                    if (Gun != null && Gun.Player != null)
                    {
                        Gun.Player.DisableFallDamage();
                    }
                }
                catch
                {
                }
            }
            plunging = false;
            plungeRecover = 0f;
            plungeStuck = 0;
        }

        // Remote specials: animation and visuals only, never damage.
        private bool OnRemoteSpecial(int move)
        {
            try
            {
                if (move == 5)
                {
                    // Remote plunge dive.
                    try
                    {
                        tp.TriggerSwing(move);
                    }
                    catch
                    {
                    }
                    KatanaCosmetics.RaiseSwing(Gun, 2);
                }
                else if (move == 6)
                {
                    // Remote plunge impact: slam animation and ground ring.
                    try
                    {
                        tp.TriggerSwing(move);
                    }
                    catch
                    {
                    }
                    Player p = Gun != null ? Gun.Player : null;
                    if (p != null)
                    {
                        // The remote ring centre comes from the player's transform, not its
                        // physics position.
                        Vector3 ctr = KatanaPlunge.GroundPoint(p, p.transform.position);
                        Color cb;
                        Color cw = KatanaPlunge.ThemeColor(Gun, out cb);
                        KatanaLineFx.GroundRing(ctr, KatanaPlunge.Radius, cw, cb, 0, 1u);
                    }
                }
                else if (move >= 8 && move < 16)
                {
                    // Remote inspect motion styles.
                    try
                    {
                        tp.TriggerSwing(move);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception e)
            {
                KatanaPlunge.LogError("remote", e);
            }
            // Every move id is consumed, including 7 and 16 and above, which do nothing.
            return true;
        }
    }
}
