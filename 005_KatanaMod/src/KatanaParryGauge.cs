namespace KatanaMod
{
    /// <summary>What one gauge tick reports to the stance.</summary>
    internal enum ParryGaugeEvent
    {
        None,
        Broken,
        Recovered,
        Released
    }

    /// <summary>
    /// The parry stance gauge: raising pays an entry fee, holding drains it, parries cost or refund
    /// points, an empty gauge breaks, and once down it refills after a short delay. Pure rules with
    /// no game-state access; the tuning values are the Parry* constants of KatanaStats.
    /// </summary>
    internal sealed class KatanaParryGauge
    {
        public float value = KatanaStats.ParryGaugeBase;
        /// <summary>The guard is raised.</summary>
        public bool up;
        /// <summary>Emptied; no raise until it refills to ParryGaugeBreakThreshold.</summary>
        public bool broken;
        /// <summary>Fee step of the last raise: 0 normal, up to ParryGaugeRapidMaxSteps for quick re-raises.</summary>
        public int rapid;

        private float lastTick;
        private float lastRelease = -100f;
        private float refillAt;
        // Per-stance refund budget, opened by Raise.
        private float baseRefundLeft;
        private float selfRefundLeft;
        private int stanceKillsLeft;
        private bool instantUsed;

        /// <summary>Gauge size: the base plus ParryGaugePerCharge per extra dash charge.</summary>
        public static float Capacity(int extraCharges)
        {
            return KatanaStats.ParryGaugeBase + KatanaStats.ParryGaugePerCharge * UnityEngine.Mathf.Max(0, extraCharges);
        }

        /// <summary>Refill speed follows the dash cooldown: a 0.5 multiplier refills twice as fast.</summary>
        public static float RefillRate(float cooldownMult)
        {
            float m = cooldownMult > 0f ? cooldownMult : 1f;
            return UnityEngine.Mathf.Clamp(1f / m, KatanaStats.ParryGaugeRefillSpeedMin, KatanaStats.ParryGaugeRefillSpeedMax);
        }

        private int StepAt(float now)
        {
            // A raise within the rapid window of the last release costs one more fee step.
            return now - lastRelease <= KatanaStats.ParryGaugeRapidWindow
                ? UnityEngine.Mathf.Min(rapid + 1, KatanaStats.ParryGaugeRapidMaxSteps)
                : 0;
        }

        /// <summary>Entry fee of a raise now: 10, then 20 and 30 for quick re-raises.</summary>
        public float FeeAt(float now)
        {
            return KatanaStats.ParryGaugeEntryFee * (1 + StepAt(now));
        }

        /// <summary>A new raise is blocked for ParryGaugeReRaiseDelay after a release.</summary>
        public bool ReRaiseLocked(float now)
        {
            return now - lastRelease < KatanaStats.ParryGaugeReRaiseDelay;
        }

        public bool CanRaise(float now)
        {
            return !up && !broken && !ReRaiseLocked(now) && value > FeeAt(now);
        }

        /// <summary>Raises the guard: pays the fee and opens the stance's refund budget (cap seconds of kill refund).</summary>
        public void Raise(float now, float killRefundCap)
        {
            rapid = StepAt(now);
            value = UnityEngine.Mathf.Max(0f, value - KatanaStats.ParryGaugeEntryFee * (1 + rapid));
            up = true;
            lastTick = now;
            baseRefundLeft = UnityEngine.Mathf.Max(0f, killRefundCap);
            selfRefundLeft = KatanaStats.DashSelfRefundCap;
            stanceKillsLeft = KatanaStats.WindStepMaxKills;
            instantUsed = false;
        }

        /// <summary>Lowers the guard; the refill starts after ParryGaugeRefillDelay. Does nothing when down.</summary>
        public void Release(float now)
        {
            if (!up) return;
            up = false;
            lastRelease = now;
            lastTick = now;
            refillAt = now + KatanaStats.ParryGaugeRefillDelay;
        }

        /// <summary>Empties and breaks the gauge; the refill waits ParryGaugeBreakDelay.</summary>
        public void Break(float now)
        {
            up = false;
            broken = true;
            value = 0f;
            lastRelease = now;
            lastTick = now;
            refillAt = now + KatanaStats.ParryGaugeBreakDelay;
        }

        /// <summary>
        /// Up: drains ParryGaugeDrain per second, reports Released when the input is let go and
        /// Broken when empty. Down: refills the whole gauge in ParryGaugeRefillTime / rate and
        /// reports Recovered when a broken gauge reaches the threshold.
        /// </summary>
        public ParryGaugeEvent Tick(float now, bool held, float max, float rate)
        {
            float since = lastTick;
            lastTick = now;
            if (up)
            {
                // The drain up to now is paid before the release, so letting go never saves it.
                value -= KatanaStats.ParryGaugeDrain * UnityEngine.Mathf.Max(0f, now - since);
                if (value <= 0f)
                {
                    Break(now);
                    return ParryGaugeEvent.Broken;
                }
                if (!held)
                {
                    Release(now);
                    return ParryGaugeEvent.Released;
                }
                return ParryGaugeEvent.None;
            }
            if (value > max) value = max;
            // Only the time past the refill delay fills the gauge.
            float fill = now - UnityEngine.Mathf.Max(since, refillAt);
            if (fill > 0f && value < max)
                value = UnityEngine.Mathf.Min(max, value + max / KatanaStats.ParryGaugeRefillTime * rate * fill);
            if (broken && value >= UnityEngine.Mathf.Min(KatanaStats.ParryGaugeBreakThreshold, max))
            {
                broken = false;
                return ParryGaugeEvent.Recovered;
            }
            return ParryGaugeEvent.None;
        }

        public bool Refilling(float now, float max)
        {
            return !up && value < max && now >= refillAt;
        }

        /// <summary>Normal parries cost ParryGaugeParryCost each, perfect ones refund ParryGaugePerfectRefund; an empty gauge breaks.</summary>
        public void OnParried(int normal, int perfect, float now, float max)
        {
            value -= KatanaStats.ParryGaugeParryCost * UnityEngine.Mathf.Max(0, normal);
            value = UnityEngine.Mathf.Min(max, value + KatanaStats.ParryGaugePerfectRefund * UnityEngine.Mathf.Max(0, perfect));
            if (up && value <= 0f) Break(now);
        }

        private float Add(float points, float max)
        {
            float before = value;
            value = UnityEngine.Mathf.Min(max, value + points);
            return UnityEngine.Mathf.Max(0f, value - before);
        }

        /// <summary>A dash refund of fraction charges as gauge points; scoped refunds draw on the stance's self budget. Returns the points added.</summary>
        public float RefundCharge(float fraction, float max, bool scoped)
        {
            if (!(fraction > 0f)) return 0f;
            if (scoped)
            {
                fraction = UnityEngine.Mathf.Min(fraction, selfRefundLeft);
                if (!(fraction > 0f)) return 0f;
                selfRefundLeft -= fraction;
            }
            return Add(fraction * KatanaStats.ParryGaugePerCharge, max);
        }

        /// <summary>The base kill refund in seconds, capped like the dash's, paid as ParryGaugePerRefundSecond points per second.</summary>
        public float BaseKillRefund(float secondsPerKill, int kills, float cap, float max, bool scoped)
        {
            if (kills <= 0 || !(secondsPerKill > 0f)) return 0f;
            float seconds = UnityEngine.Mathf.Min(secondsPerKill * kills, cap);
            if (scoped)
            {
                seconds = UnityEngine.Mathf.Min(seconds, baseRefundLeft);
                baseRefundLeft -= UnityEngine.Mathf.Max(0f, seconds);
            }
            if (!(seconds > 0f)) return 0f;
            return Add(seconds * KatanaStats.ParryGaugePerRefundSecond, max);
        }

        /// <summary>Stance kills: the counterpart of KatanaDashCore.DashKillRefunds, in gauge points.</summary>
        public void StanceKillRefunds(int kills, bool instant, float fractionPerKill, float max)
        {
            if (kills <= 0) return;
            if (instant && !instantUsed)
            {
                instantUsed = true;
                Add(KatanaStats.ParryGaugePerCharge, max);
            }
            int counted = UnityEngine.Mathf.Min(kills, stanceKillsLeft);
            if (counted <= 0 || !(fractionPerKill > 0f)) return;
            stanceKillsLeft -= counted;
            RefundCharge(fractionPerKill * counted, max, true);
        }
    }
}
