using KatanaMod;
using Xunit;

namespace KatanaMod.Tests
{
    // The pure rules behind the dash slot, the parry gauge and the Muramasa stacks.
    public class DashParryMuramasaTests
    {
        [Fact]
        public void DashChargeRechargesAfterTheCooldown()
        {
            var core = new KatanaDashCore { charges = 2, cooldownTotal = 5f };
            core.SpendCharge(2, 10f);
            core.SpendCharge(2, 11f);
            Assert.Equal(0, core.charges);
            Assert.Equal(15f, core.readyTime);        // the recharge started from full, at 10
            core.TickCharge(2, 14.9f, 5f);
            Assert.Equal(0, core.charges);
            core.TickCharge(2, 15f, 5f);
            Assert.Equal(1, core.charges);
            Assert.Equal(20f, core.readyTime);        // the second charge starts recharging
        }

        [Fact]
        public void RefundLandsTheChargeAndCarriesTheRest()
        {
            var core = new KatanaDashCore { charges = 0, cooldownTotal = 5f, readyTime = 12f };
            // 0.6 of a 5 s charge is 3 s: 2 s land the charge, 1 s comes off the next one.
            Assert.True(core.Refund(0.6f, 2, 10f, 5f));
            Assert.Equal(1, core.charges);
            Assert.Equal(14f, core.readyTime, 3);
            core.charges = 2;
            Assert.False(core.Refund(0.5f, 2, 10f, 5f));
        }

        [Fact]
        public void DashRefundsStayInsideTheirBudgets()
        {
            var core = new KatanaDashCore { charges = 0, cooldownTotal = 10f, readyTime = 20f };
            core.BeginBudget(1.2f);
            core.scope = true;
            // Kill refund: 5 kills × 0.4 s is capped at 1.2 s per dash.
            core.BaseKillRefund(0.4f, 5, 1.2f, 1, 10f, 10f);
            core.BaseKillRefund(0.4f, 5, 1.2f, 1, 10f, 10f);
            Assert.Equal(18.8f, core.readyTime, 3);
            // Dash kills: Issen restores the charge once; the per-kill refund counts two kills,
            // and the dash refunds itself at most 0.6 of a charge.
            core.DashKillRefunds(3, true, 0.2f, 2, 10f, 10f);
            Assert.Equal(1, core.charges);
            Assert.Equal(0, core.windStepKillsLeft);
            Assert.Equal(0.2f, core.selfRefundLeft, 3);
            Assert.True(core.issenUsed);
            Assert.Equal(0.2f, KatanaDashCore.FinisherWindStepFraction(0.1f, 5), 3);
        }

        [Fact]
        public void GuardFeeRisesForQuickReRaises()
        {
            var g = new KatanaParryGauge();
            Assert.True(g.CanRaise(0f));
            g.Raise(0f, 1.2f);
            Assert.Equal(90f, g.value);
            Assert.Equal(ParryGaugeEvent.Released, g.Tick(0.5f, false, 100f, 1f));
            Assert.Equal(70f, g.value, 3);             // 0.5 s of drain at 40/s
            Assert.True(g.ReRaiseLocked(0.6f));
            Assert.Equal(20f, g.FeeAt(0.8f));          // within 0.6 s of the release
            Assert.Equal(10f, g.FeeAt(2f));
        }

        [Fact]
        public void EmptyGaugeBreaksThenRefillsAndRecovers()
        {
            var g = new KatanaParryGauge();
            g.Raise(0f, 1.2f);
            Assert.Equal(ParryGaugeEvent.None, g.Tick(1f, true, 100f, 1f));
            Assert.Equal(ParryGaugeEvent.Broken, g.Tick(3f, true, 100f, 1f));
            Assert.True(g.broken);
            Assert.False(g.CanRaise(10f));
            // The refill waits 0.4 s after the break, then fills 100 in 3 s: 30 after 0.9 s.
            Assert.Equal(ParryGaugeEvent.None, g.Tick(3.4f, false, 100f, 1f));
            Assert.Equal(ParryGaugeEvent.None, g.Tick(3.4f + 0.8f, false, 100f, 1f));
            Assert.Equal(ParryGaugeEvent.Recovered, g.Tick(3.4f + 0.95f, false, 100f, 1f));
            Assert.True(g.CanRaise(5f));
        }

        [Fact]
        public void ParriesCostAndRefundTheGauge()
        {
            var g = new KatanaParryGauge();
            g.Raise(0f, 1.2f);
            g.OnParried(2, 0, 0.1f, 100f);
            Assert.Equal(74f, g.value);
            g.OnParried(0, 1, 0.2f, 100f);
            Assert.Equal(84f, g.value);
            Assert.Equal(10f, g.RefundCharge(0.2f, 100f, false));
            Assert.Equal(100f, KatanaParryGauge.Capacity(0));
            Assert.Equal(200f, KatanaParryGauge.Capacity(2));
            Assert.True(KatanaParryLogic.IsPerfect(0.2f));
            Assert.False(KatanaParryLogic.IsPerfect(0.21f));
        }

        [Fact]
        public void MuramasaStacksHoldThenFallOffOneBySecond()
        {
            int stacks = 0;
            for (int i = 0; i < 7; i++) stacks = KatanaMuramasaLogic.AddKill(stacks);
            Assert.Equal(5, stacks);
            float next = KatanaMuramasaLogic.NextDropAfterKill(100f);
            Assert.Equal(5, KatanaMuramasaLogic.Decay(stacks, ref next, 105.9f));
            Assert.Equal(4, KatanaMuramasaLogic.Decay(stacks, ref next, 106f));
            Assert.Equal(1, KatanaMuramasaLogic.Decay(4, ref next, 109.5f));
            // 1.5% of 200 health per stack: 3 stacks heal 9 per second.
            Assert.Equal(9f, KatanaMuramasaLogic.HealPerSecond(1.5f, 200f, 3), 3);
        }
    }
}
