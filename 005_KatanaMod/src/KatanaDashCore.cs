namespace KatanaMod
{
    /// <summary>
    /// Dash charges, the recharge clock and the kill-refund budgets, with no game-state access;
    /// the behaviour passes in the time, the charge count and the length of a fresh recharge, so
    /// the rules can be unit-tested without a running game.
    /// </summary>
    internal sealed class KatanaDashCore
    {
        // A fresh core has one charge ready and no recharge running.
        public int charges = 1;
        /// <summary>Time the recharging charge lands; at or before now while full.</summary>
        public float readyTime;
        /// <summary>Length of the recharge now running, for the HUD pie wedge.</summary>
        public float cooldownTotal;

        // ---- per-dash budget (BeginBudget) ----
        /// <summary>True while a dash or stance refund scope is open.</summary>
        public bool scope;
        /// <summary>Seconds of kill refund the open dash may still take off the cooldown.</summary>
        public float baseRefundLeft;
        /// <summary>Charge fraction the dash may still refund to itself.</summary>
        public float selfRefundLeft;
        /// <summary>Dash kills still counted for the dash-kill refund.</summary>
        public int windStepKillsLeft;
        /// <summary>The Issen instant refund was paid this dash.</summary>
        public bool issenUsed;

        /// <summary>
        /// Spends one charge. From full, the recharge starts now with the current cooldownTotal;
        /// otherwise the recharge already running continues.
        /// </summary>
        public void SpendCharge(int max, float now)
        {
            if (charges <= 0) return;
            if (charges >= max) readyTime = now + cooldownTotal;
            charges--;
        }

        /// <summary>Lands the recharging charge once its time has come and starts the next one.</summary>
        public void TickCharge(int max, float now, float total)
        {
            if (charges >= max || now < readyTime) return;
            charges++;
            if (charges < max)
            {
                cooldownTotal = total;
                readyTime = now + total;
            }
            else
            {
                readyTime = now;
            }
        }

        /// <summary>
        /// Takes fraction × total off the running recharge; a refund past the ready time lands the
        /// charge and carries the rest into the next one. Returns false when nothing changed (full,
        /// or a fraction of zero or less).
        /// </summary>
        public bool Refund(float fraction, int max, float now, float total)
        {
            // The !(> 0) form also rejects NaN.
            if (!(fraction > 0f) || charges >= max) return false;
            float left = fraction * (cooldownTotal > 0f ? cooldownTotal : total);
            // Example: 2 s left on a 5 s recharge and a 0.6 refund (3 s) lands the charge and
            // takes 1 s off the next one.
            while (left > 0f && charges < max)
            {
                float remaining = readyTime - now;
                if (left < remaining)
                {
                    readyTime -= left;
                    return true;
                }
                left -= UnityEngine.Mathf.Max(0f, remaining);
                charges++;
                cooldownTotal = total;
                readyTime = now + (charges < max ? total : 0f);
                if (total <= 0f) break;
            }
            return true;
        }

        /// <summary>
        /// Inside an open scope the refund draws on the dash's self-refund budget; outside it is a
        /// plain Refund.
        /// </summary>
        public bool RefundScoped(float fraction, int max, float now, float total)
        {
            if (!(fraction > 0f)) return false;
            if (scope)
            {
                fraction = UnityEngine.Mathf.Min(fraction, selfRefundLeft);
                if (!(fraction > 0f)) return false;
                selfRefundLeft -= fraction;
            }
            return Refund(fraction, max, now, total);
        }

        /// <summary>
        /// Base kill refund: secondsPerKill × kills off the cooldown, at most cap seconds per strike;
        /// inside a scope the dash's whole budget (BeginBudget) is the cap.
        /// </summary>
        public bool BaseKillRefund(float secondsPerKill, int kills, float cap, int max, float now, float total)
        {
            if (kills <= 0 || !(secondsPerKill > 0f)) return false;
            float seconds = UnityEngine.Mathf.Min(secondsPerKill * kills, cap);
            if (scope)
            {
                seconds = UnityEngine.Mathf.Min(seconds, baseRefundLeft);
                baseRefundLeft -= UnityEngine.Mathf.Max(0f, seconds);
            }
            float length = cooldownTotal > 0f ? cooldownTotal : total;
            if (!(seconds > 0f) || !(length > 0f)) return false;
            return Refund(seconds / length, max, now, total);
        }

        /// <summary>
        /// Dash kills: the Issen card restores a whole charge once per dash; the dash-kill refund
        /// pays its fraction for at most WindStepMaxKills kills per dash, within the self budget.
        /// </summary>
        public void DashKillRefunds(int kills, bool instant, float fractionPerKill, int max, float now, float total)
        {
            if (kills <= 0) return;
            if (instant && !issenUsed)
            {
                issenUsed = true;
                Refund(1f, max, now, total);
            }
            int counted = UnityEngine.Mathf.Min(kills, windStepKillsLeft);
            if (counted <= 0 || !(fractionPerKill > 0f)) return;
            windStepKillsLeft -= counted;
            RefundScoped(fractionPerKill * counted, max, now, total);
        }

        /// <summary>Opens a fresh per-dash budget: kill refund up to cap seconds, self refund up to DashSelfRefundCap.</summary>
        public void BeginBudget(float cap)
        {
            baseRefundLeft = UnityEngine.Mathf.Max(0f, cap);
            selfRefundLeft = KatanaStats.DashSelfRefundCap;
            windStepKillsLeft = KatanaStats.WindStepMaxKills;
            issenUsed = false;
        }

        /// <summary>Wind Step: the finisher refunds its fraction for at most WindStepMaxKills kills.</summary>
        public static float FinisherWindStepFraction(float fractionPerKill, int kills)
        {
            return fractionPerKill * UnityEngine.Mathf.Clamp(kills, 0, KatanaStats.WindStepMaxKills);
        }
    }
}
