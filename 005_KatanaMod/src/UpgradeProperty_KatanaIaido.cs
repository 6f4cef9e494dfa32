/*
 * Defines katana upgrade properties that each turn rolled ranges into one KatanaStatDelta recorded
 * in KatanaUpgradeLedger. Most classes follow one shape. A private Roll draws their ranges in a
 * fixed order through KatanaProp. GetStatData calls Roll plus KatanaProp.StackDisplay to build
 * tooltip lines, and Apply calls Roll plus KatanaProp.Stack with the class's StackCoef before
 * passing the delta to KatanaUpgradeLedger.Apply. In every class but Harvest, Apply returns early
 * when KatanaUpgradeLedger.TryGetStats fails and sends caught exceptions to LogOnce instead of
 * throwing. Remove always hands the same gear, property and upgrade triple to
 * KatanaUpgradeLedger.Remove, so undoing what Apply added is left to the ledger.
 */
namespace KatanaMod
{
    using System;
    using System.Collections.Generic;
    using Pigeon.Math;
    using Random = Pigeon.Math.Random;
    using Mathf = UnityEngine.Mathf;

    // Iaido: the post-pause (draw) swing hits harder.
    [Serializable]
    public class UpgradeProperty_KatanaIaido : UpgradeProperty
    {
        /// <summary>
        /// Rolled per upgrade instance through KatanaProp.Mult as a damage multiplier; Apply turns
        /// it into a bonus fraction by subtracting 1.
        /// </summary>
        public Range<float> multiplier = new Range<float>(1.6f, 1.85f);

        /// <summary>
        /// Coefficient handed to both KatanaProp.StackDisplay and KatanaProp.Stack, so the tooltip
        /// and Apply use the same stacking setting; each class sets its own.
        /// </summary>
        private const float StackCoef = 1f;

        /// <summary>
        /// Shared by GetStatData and Apply, so both draw the multiplier from rand and the upgrade
        /// instance in the same way.
        /// </summary>
        private KatanaRoll Roll(ref Random rand, UpgradeInstance u)
        {
            return KatanaProp.Mult(this.multiplier, ref rand, u, false);
        }

        public override IEnumerator<StatData> GetStatData(Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            KatanaRoll r = this.Roll(ref rand, upgrade);
            int count;
            // count comes back from StackDisplay as an out value and goes with sm into the line
            // builder.
            float sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out count);
            yield return KatanaProp.MultLine(KatanaLoc.Tr("Урон удара после паузы", "Damage after a pause"), r, sm, count);
            // The 1.5 s pause is display text only; no pause length is part of the delta built in
            // Apply.
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Пауза", "Pause"), KatanaProp.Num(1.5f, 2) + KatanaProp.S);
            // the Iaido damage and the Kaeshi damage do not stack
            yield return KatanaProp.Fixed(KatanaLoc.Tr("С Каэси", "With Kaeshi"), KatanaLoc.Tr("не суммируется, действует больший", "doesn't stack, the bigger applies"));
        }

        public override void Apply(IGear gear, UpgradeInstance upgrade, ref Random rand)
        {
            // Any exception from rolling, stacking or recording is caught, passed to LogOnce under
            // the class name, and not rethrown.
            try
            {
                // Gear with no ledger stats is skipped before Roll runs, so rand is not advanced
                // in that case.
                if (!KatanaUpgradeLedger.TryGetStats(gear, out _))
                {
                    return;
                }
                KatanaRoll r = this.Roll(ref rand, upgrade);
                float sm = KatanaProp.Stack(this, gear, upgrade, StackCoef);
                // StackMult yields a multiplier, and the ledger field holds only the extra part: a
                // stacked multiplier of 1.7 is stored as iaidoBonus 0.7.
                KatanaUpgradeLedger.Apply(gear, this, upgrade, new KatanaStatDelta { iaidoBonus = KatanaProp.StackMult(r.value, sm) - 1f });
            }
            catch (Exception e) { KatanaUpgradeLedger.LogOnce(this.GetType().Name, e); }
        }

        /// <summary>
        /// Keyed by gear, property and upgrade, the same triple Apply passed; prefab and rand are
        /// not used.
        /// </summary>
        public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Random rand)
        {
            KatanaUpgradeLedger.Remove(gear, this, upgrade);
        }
    }

    // Dash cashflow: dash kills and finisher kills each refund a fraction of the dash
    // cooldown. The dash's refund to itself is capped.
    [Serializable]
    public class UpgradeProperty_KatanaDashRefund : UpgradeProperty
    {
        /// <summary>
        /// Fraction of the dash cooldown refunded per dash kill, rolled additively through
        /// KatanaProp.Add.
        /// </summary>
        public Range<float> dashKill = new Range<float>(0.15f, 0.22f);
        /// <summary>
        /// Fraction refunded per finisher kill, from a lower range than dash kills.
        /// </summary>
        public Range<float> finisherKill = new Range<float>(0.08f, 0.12f);

        private const float StackCoef = 1f;

        /// <summary>
        /// Draws dash first, then finisher; swapping these lines changes which value each stat gets
        /// in both the tooltip and Apply.
        /// </summary>
        private void Roll(ref Random rand, UpgradeInstance u, out KatanaRoll d, out KatanaRoll f)
        {
            d = KatanaProp.Add(this.dashKill, ref rand, u, false);
            f = KatanaProp.Add(this.finisherKill, ref rand, u, false);
        }

        public override IEnumerator<StatData> GetStatData(Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            this.Roll(ref rand, upgrade, out KatanaRoll dash, out KatanaRoll fin);
            int count;
            float sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out count);
            yield return KatanaProp.ShareLine(KatanaLoc.Tr("Возврат рывка за убийство врага рывком", "Dash refund per dash kill"), dash, sm, count);
            yield return KatanaProp.ShareLine(KatanaLoc.Tr("Возврат рывка за убийство врага финишером", "Dash refund per finisher kill"), fin, sm, count);
            // The two-kill limit here and the 60% self-refund cap on the next line are display
            // text only; neither number is part of the delta Apply builds.
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Учитывается убийств", "Kills counted"), KatanaLoc.Tr("до ", "up to ") + 2.ToString() + KatanaLoc.Tr(" за рывок или финишер", " per dash or finisher"));
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Рывок возвращает себе", "Dash self-refund"), KatanaLoc.Tr("не больше ", "at most ") + KatanaProp.Pct(0.6f) + KatanaLoc.Tr(" перезарядки", " of the cooldown"));
        }

        public override void Apply(IGear gear, UpgradeInstance upgrade, ref Random rand)
        {
            try
            {
                if (!KatanaUpgradeLedger.TryGetStats(gear, out _))
                {
                    return;
                }
                this.Roll(ref rand, upgrade, out KatanaRoll dash, out KatanaRoll fin);
                float sm = KatanaProp.Stack(this, gear, upgrade, StackCoef);
                // Both refunds are scaled by the same stack factor sm through StackAdd.
                KatanaUpgradeLedger.Apply(gear, this, upgrade, new KatanaStatDelta
                {
                    dashRefundOnDashKill = KatanaProp.StackAdd(dash.value, sm),
                    dashRefundOnFinisherKill = KatanaProp.StackAdd(fin.value, sm)
                });
            }
            catch (Exception e) { KatanaUpgradeLedger.LogOnce(this.GetType().Name, e); }
        }

        public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Random rand)
        {
            KatanaUpgradeLedger.Remove(gear, this, upgrade);
        }
    }

    /// <summary>
    /// Grants a fixed count of health chunks; nothing is rolled and rand is never read.
    /// </summary>
    [Serializable]
    public class UpgradeProperty_KatanaHarvest : UpgradeProperty
    {
        /// <summary>
        /// Clamped to at least 0 wherever it is read, so -2 shows as +0 and applies 0.
        /// </summary>
        public int chunks = 1;

        public override IEnumerator<StatData> GetStatData(Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Фрагменты здоровья", "Health chunks"), "+" + Mathf.Max(0, this.chunks));
        }

        public override void Apply(IGear gear, UpgradeInstance upgrade, ref Random rand)
        {
            // Unlike the other properties here, this calls the ledger with no TryGetStats check
            // and no try/catch, so an exception from the ledger reaches the caller.
            KatanaUpgradeLedger.Apply(gear, this, upgrade, new KatanaStatDelta { harvestChunks = Mathf.Max(0, this.chunks) });
        }

        public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Random rand)
        {
            KatanaUpgradeLedger.Remove(gear, this, upgrade);
        }
    }

    // ---- Wide Arc ----------------------------------------------------------

    /// <summary>Wide Arc: wider swing, lighter hits.</summary>
    [Serializable]
    public class UpgradeProperty_KatanaWideArc : UpgradeProperty
    {
        /// <summary>
        /// Degrees added to the swing arc, rolled additively.
        /// </summary>
        public Range<float> degrees = new Range<float>(35f, 50f);
        /// <summary>
        /// Multiplier below 1 on normal swing damage, the cost of the wider arc.
        /// </summary>
        public Range<float> damage = new Range<float>(0.91f, 0.95f);

        /// <summary>
        /// Set to 0, unlike Iaido's 1; it still goes to Stack and StackDisplay as in the other
        /// classes.
        /// </summary>
        private const float StackCoef = 0f;

        /// <summary>
        /// Draws degrees before damage; GetStatData and Apply both rely on this order to pair each
        /// roll with its stat.
        /// </summary>
        private void Roll(ref Random rand, UpgradeInstance u, out KatanaRoll a, out KatanaRoll d)
        {
            a = KatanaProp.Add(this.degrees, ref rand, u, false);
            d = KatanaProp.Mult(this.damage, ref rand, u, false);
        }

        public override IEnumerator<StatData> GetStatData(Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            this.Roll(ref rand, upgrade, out KatanaRoll deg, out KatanaRoll dmg);
            int count;
            float sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out count);
            // The degree sign is passed as the unit shown after the added value.
            yield return KatanaProp.AddLine(KatanaLoc.Tr("Ширина замаха", "Swing width"), deg, "°", sm, count);
            yield return KatanaProp.MultLine(KatanaProp.LNormalSwingDamage, dmg, sm, count);
        }

        public override void Apply(IGear gear, UpgradeInstance upgrade, ref Random rand)
        {
            try
            {
                if (!KatanaUpgradeLedger.TryGetStats(gear, out _))
                {
                    return;
                }
                this.Roll(ref rand, upgrade, out KatanaRoll deg, out KatanaRoll dmg);
                float sm = KatanaProp.Stack(this, gear, upgrade, StackCoef);
                // One delta carries both the arc widening and the damage multiplier in a single
                // Apply call.
                KatanaUpgradeLedger.Apply(gear, this, upgrade, new KatanaStatDelta
                {
                    arcAddDegrees = KatanaProp.StackAdd(deg.value, sm),
                    normalSwingDamageMult = KatanaProp.StackMult(dmg.value, sm)
                });
            }
            catch (Exception e) { KatanaUpgradeLedger.LogOnce(this.GetType().Name, e); }
        }

        public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Random rand)
        {
            KatanaUpgradeLedger.Remove(gear, this, upgrade);
        }
    }

    // ---- Rhythm stacks -----------------------------------------------------

    // Rhythm: a stacking buff on kills. Per-hit damage bonus that decays.
    [Serializable]
    public class UpgradeProperty_KatanaRhythm : UpgradeProperty
    {
        /// <summary>
        /// Damage fraction added per Rhythm stack.
        /// </summary>
        public Range<float> perStack = new Range<float>(0.05f, 0.07f);

        private const float StackCoef = 1f;

        private KatanaRoll Roll(ref Random rand, UpgradeInstance u)
        {
            return KatanaProp.Add(this.perStack, ref rand, u, false);
        }

        public override IEnumerator<StatData> GetStatData(Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            KatanaRoll r = this.Roll(ref rand, upgrade);
            int count;
            float sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out count);
            // Shows the per-stack value; the 5-stack cap and 3 s duration below are fixed text and
            // are not part of the delta.
            yield return KatanaProp.FractionLine(KatanaLoc.Tr("Урон за заряд", "Damage per stack"), r, sm, count);
            yield return KatanaProp.Fixed(KatanaProp.LMaxStacks, 5.ToString());
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Длительность заряда", "Stack duration"), KatanaProp.Num(3f, 2) + KatanaProp.S);
        }

        public override void Apply(IGear gear, UpgradeInstance upgrade, ref Random rand)
        {
            try
            {
                if (!KatanaUpgradeLedger.TryGetStats(gear, out _))
                {
                    return;
                }
                KatanaRoll r = this.Roll(ref rand, upgrade);
                float sm = KatanaProp.Stack(this, gear, upgrade, StackCoef);
                // Only the per-stack bonus is recorded; counting stacks and their decay are not
                // done in this class.
                KatanaUpgradeLedger.Apply(gear, this, upgrade, new KatanaStatDelta { rhythmBonusPerStack = KatanaProp.StackAdd(r.value, sm) });
            }
            catch (Exception e) { KatanaUpgradeLedger.LogOnce(this.GetType().Name, e); }
        }

        public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Random rand)
        {
            KatanaUpgradeLedger.Remove(gear, this, upgrade);
        }
    }

    // ---- Echo: delayed second finisher strike ------------------------------

    // Echo: after your finisher, a delayed second strike (pre-rolled damage).
    [Serializable]
    public class UpgradeProperty_KatanaEcho : UpgradeProperty
    {
        /// <summary>
        /// Share of the finisher's damage dealt by the echo strike.
        /// </summary>
        public Range<float> fraction = new Range<float>(0.35f, 0.45f);

        private const float StackCoef = 1f;

        private KatanaRoll Roll(ref Random rand, UpgradeInstance u)
        {
            return KatanaProp.Add(this.fraction, ref rand, u, false);
        }

        public override IEnumerator<StatData> GetStatData(Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            KatanaRoll r = this.Roll(ref rand, upgrade);
            int count;
            float sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out count);
            yield return KatanaProp.ShareLine(KatanaLoc.Tr("Урон эха (от финишера)", "Echo damage (of finisher)"), r, sm, count);
            // The 50% element share and the note about strike penalties are display text only.
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Стихия эха", "Echo element"), KatanaProp.Pct(0.5f));
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Штрафы к урону ударов", "Strike damage penalties"), KatanaLoc.Tr("не действуют", "don't apply"));
        }

        public override void Apply(IGear gear, UpgradeInstance upgrade, ref Random rand)
        {
            try
            {
                if (!KatanaUpgradeLedger.TryGetStats(gear, out _))
                {
                    return;
                }
                KatanaRoll r = this.Roll(ref rand, upgrade);
                float sm = KatanaProp.Stack(this, gear, upgrade, StackCoef);
                // Stacks the echo share additively into echoFraction.
                KatanaUpgradeLedger.Apply(gear, this, upgrade, new KatanaStatDelta { echoFraction = KatanaProp.StackAdd(r.value, sm) });
            }
            catch (Exception e) { KatanaUpgradeLedger.LogOnce(this.GetType().Name, e); }
        }

        public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Random rand)
        {
            KatanaUpgradeLedger.Remove(gear, this, upgrade);
        }
    }

    // ---- Lightning Rod: chain arcs to a random enemy ----------------------

    // Lightning Rod: finisher chains arcs to random enemies - a capped multi-target clear.
    [Serializable]
    public class UpgradeProperty_KatanaLightningRod : UpgradeProperty
    {
        /// <summary>
        /// Target count rolled as a float; display and Apply both round it to a whole count of at
        /// least 1.
        /// </summary>
        public Range<float> targets = new Range<float>(2f, 3f);
        /// <summary>
        /// Share of finisher damage dealt by each arc.
        /// </summary>
        public Range<float> fraction = new Range<float>(0.3f, 0.4f);

        /// <summary>
        /// The largest StackCoef in this file; it goes to Stack and StackDisplay as in the other
        /// classes.
        /// </summary>
        private const float StackCoef = 2f;

        /// <summary>
        /// Targets are drawn before fraction, and both callers depend on that order.
        /// </summary>
        private void Roll(ref Random rand, UpgradeInstance u, out KatanaRoll t, out KatanaRoll f)
        {
            t = KatanaProp.Add(this.targets, ref rand, u, false);
            f = KatanaProp.Add(this.fraction, ref rand, u, false);
        }

        public override IEnumerator<StatData> GetStatData(Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            this.Roll(ref rand, upgrade, out KatanaRoll t, out KatanaRoll f);
            int count;
            float sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out count);
            // Built directly rather than through a KatanaProp helper so that current, min and max
            // all pass through Count and show as whole numbers; a rolled 2.6 shows as 3.
            yield return new StatData(KatanaLoc.Tr("Цели дуги", "Arc targets"), Count(t.value), Count(t.range.min), Count(t.range.max), OverrideType.Strong, StatData.LabelType.Default, t.boost).WithMultiplier(sm, count).WithPatternRatio(t.ratio, false);
            yield return KatanaProp.ShareLine(KatanaLoc.Tr("Урон дуги", "Arc damage"), f, sm, count);
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Радиус дуги", "Arc radius"), KatanaProp.Num(6f, 2) + KatanaProp.M);
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Условие", "Trigger"), KatanaLoc.Tr("цель полностью насыщена током или промокла", "target fully shocked or soaked"));
        }

        /// <summary>
        /// Rounds to the nearest integer and floors at 1: 0.3 rounds to 0 and is raised to 1.
        /// </summary>
        private static string Count(float v) => Mathf.Max(1, Mathf.RoundToInt(v)).ToString();

        public override void Apply(IGear gear, UpgradeInstance upgrade, ref Random rand)
        {
            try
            {
                if (!KatanaUpgradeLedger.TryGetStats(gear, out _))
                {
                    return;
                }
                this.Roll(ref rand, upgrade, out KatanaRoll t, out KatanaRoll f);
                float sm = KatanaProp.Stack(this, gear, upgrade, StackCoef);
                // lightningRod = 1 marks the effect as present; targets are stacked first and then
                // rounded, so a StackAdd result of 3.4 becomes 3 targets.
                KatanaUpgradeLedger.Apply(gear, this, upgrade, new KatanaStatDelta
                {
                    lightningRod = 1,
                    lightningTargets = Mathf.Max(1, Mathf.RoundToInt(KatanaProp.StackAdd(t.value, sm))),
                    lightningDamageFraction = KatanaProp.StackAdd(f.value, sm)
                });
            }
            catch (Exception e) { KatanaUpgradeLedger.LogOnce(this.GetType().Name, e); }
        }

        public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Random rand)
        {
            KatanaUpgradeLedger.Remove(gear, this, upgrade);
        }
    }

    // ---- Dash charge -------------------------------------------------------

    // Dash charge: extra dash charges at the cost of a longer dash cooldown.
    [Serializable]
    public class UpgradeProperty_KatanaDashCharge : UpgradeProperty
    {
        /// <summary>
        /// Extra dash charges, clamped to at least 0 where read.
        /// </summary>
        public int charges = 1;
        /// <summary>
        /// Cooldown multiplier above 1, the price of the extra charges.
        /// </summary>
        public Range<float> cooldownPenalty = new Range<float>(1.05f, 1.16f);

        private const float StackCoef = 0f;

        private KatanaRoll Roll(ref Random rand, UpgradeInstance u)
        {
            // Unlike the other Mult rolls in this file, this one passes true as the last argument.
            return KatanaProp.Mult(this.cooldownPenalty, ref rand, u, true);
        }

        public override IEnumerator<StatData> GetStatData(Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            KatanaRoll r = this.Roll(ref rand, upgrade);
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Заряды рывка", "Dash charges"), "+" + Mathf.Max(0, this.charges));
            // Passes sm 1 and count 0 instead of calling StackDisplay, while Apply still goes
            // through Stack with StackCoef 0.
            yield return KatanaProp.MultLine(KatanaProp.LDashCooldown, r, 1f, 0);
        }

        public override void Apply(IGear gear, UpgradeInstance upgrade, ref Random rand)
        {
            try
            {
                if (!KatanaUpgradeLedger.TryGetStats(gear, out _))
                {
                    return;
                }
                KatanaRoll r = this.Roll(ref rand, upgrade);
                float sm = KatanaProp.Stack(this, gear, upgrade, StackCoef);
                // The charge count is a flat integer that sm does not touch; only the cooldown
                // multiplier is stacked.
                KatanaUpgradeLedger.Apply(gear, this, upgrade, new KatanaStatDelta
                {
                    dashExtraCharges = Mathf.Max(0, this.charges),
                    dashCooldownMult = KatanaProp.StackMult(r.value, sm)
                });
            }
            catch (Exception e) { KatanaUpgradeLedger.LogOnce(this.GetType().Name, e); }
        }

        public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Random rand)
        {
            KatanaUpgradeLedger.Remove(gear, this, upgrade);
        }
    }

    // ---- Void: per-empty-cell damage ---------------------------------------

    /// <summary>Void: more empty cells = more damage, recomputed live as the grid changes.</summary>
    [Serializable]
    public class UpgradeProperty_KatanaVoid : UpgradeProperty
    {
        /// <summary>
        /// Damage fraction per empty cell touching this upgrade.
        /// </summary>
        public Range<float> perEmptyCell = new Range<float>(0.06f, 0.09f);

        private const float StackCoef = 1f;

        // The same pre-rolled data the Apply draws from - GetStatData mirrors Apply.
        private KatanaRoll Roll(ref Random rand, UpgradeInstance u)
        {
            // Reads the range directly rather than through KatanaProp, so boost stays at its
            // default and ratio is fixed at 1.
            float v = this.perEmptyCell.GetValue(ref rand, u);
            return new KatanaRoll
            {
                value = v,
                range = this.perEmptyCell,
                boost = default(BoostParams),
                ratio = 1f
            };
        }

        /// <summary>
        /// Returns 0 for a null gear or upgrade and clamps negative counts to 0. On an exception it
        /// logs once and returns 0, so ModifyProperties then shows a multiplier of 1.
        /// </summary>
        private static int EmptyCells(IUpgradable gear, UpgradeInstance u)
        {
            try
            {
                return gear == null || u == null
                    ? 0
                    : Mathf.Max(0, UpgradeProperty.GetNumEmptyCellsTouchingThis(gear, u));
            }
            catch (Exception e) { KatanaUpgradeLedger.LogOnce("Void empty cells", e); return 0; }
        }

        /// <summary>
        /// Shows only the per-cell rate; the live cell count and the resulting multiplier come from
        /// ModifyProperties.
        /// </summary>
        public override IEnumerator<StatData> GetStatData(Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            KatanaRoll r = this.Roll(ref rand, upgrade);
            int count;
            float sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out count);
            yield return KatanaProp.FractionLine(KatanaLoc.Tr("Урон за пустую ячейку", "Damage per empty cell"), r, sm, count);
        }

        public override void ModifyProperties(ref string properties, Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            try
            {
                // Only equipped upgrades get live values; otherwise properties is left unchanged.
                if (upgrade == null || gear == null || !upgrade.IsEquippedFast(gear))
                {
                    return;
                }
                KatanaRoll r = this.Roll(ref rand, upgrade);
                int cells = EmptyCells(gear, upgrade);
                // Uses the raw roll with no stack factor: 0.07 per cell with 4 empty cells gives 1
                // + 0.28 = 1.28.
                float mult = 1f + r.value * cells;
                // Both dynamic entries get a true flag only when at least one cell is empty.
                UpgradeProperty.AddDynamicProperty(ref properties, KatanaLoc.Tr("Пустые ячейки", "Empty cells"), cells, cells > 0);
                UpgradeProperty.AddDynamicProperty(ref properties, KatanaProp.LDamage, mult, cells > 0, OverrideType.Weak);
            }
            catch (Exception e) { KatanaUpgradeLedger.LogOnce("Void ModifyProperties", e); }
        }

        public override void Apply(IGear gear, UpgradeInstance upgrade, ref Random rand)
        {
            try
            {
                if (!KatanaUpgradeLedger.TryGetStats(gear, out _))
                {
                    return;
                }
                KatanaRoll r = this.Roll(ref rand, upgrade);
                int cells = EmptyCells(gear, upgrade);
                float sm = KatanaProp.Stack(this, gear, upgrade, StackCoef);
                // Multiplies the roll by the cell count before stacking, then floors the result at
                // 0.01 so the damage multiplier never reaches 0 or goes negative.
                float mult = Mathf.Max(0.01f, 1f + KatanaProp.StackAdd(r.value * cells, sm));
                KatanaUpgradeLedger.Apply(gear, this, upgrade, new KatanaStatDelta { damageMult = mult });
                // Logs the cell count and the multiplier that this Apply call used.
                KatanaPlugin.Verbose($"[Katana] Void: {cells} empty cells -> damage x{mult:0.###}");
            }
            catch (Exception e) { KatanaUpgradeLedger.LogOnce(this.GetType().Name, e); }
        }

        public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Random rand)
        {
            KatanaUpgradeLedger.Remove(gear, this, upgrade);
        }
    }

    // ---- Whirlwind finisher ------------------------------------------------

    // Whirlwind: the drop spins out a 360 attack (pre-rolled damage).
    [Serializable]
    public class UpgradeProperty_KatanaWhirlwind : UpgradeProperty
    {
        /// <summary>
        /// Multiplier below 1 on finisher damage, traded for the 360° finisher.
        /// </summary>
        public Range<float> finisherDamage = new Range<float>(0.8f, 0.85f);

        /// <summary>
        /// Used by Stack in Apply only; GetStatData does not call StackDisplay.
        /// </summary>
        private const float StackCoef = 0f;

        private KatanaRoll Roll(ref Random rand, UpgradeInstance u)
        {
            return KatanaProp.Mult(this.finisherDamage, ref rand, u, false);
        }

        public override IEnumerator<StatData> GetStatData(Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            KatanaRoll r = this.Roll(ref rand, upgrade);
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Дуга финишера", "Finisher arc"), "360°");
            // Shown with sm 1 and count 0, as in DashCharge.
            yield return KatanaProp.MultLine(KatanaProp.LFinisherDamage, r, 1f, 0);
        }

        public override void Apply(IGear gear, UpgradeInstance upgrade, ref Random rand)
        {
            try
            {
                if (!KatanaUpgradeLedger.TryGetStats(gear, out _))
                {
                    return;
                }
                KatanaRoll r = this.Roll(ref rand, upgrade);
                float sm = KatanaProp.Stack(this, gear, upgrade, StackCoef);
                // whirlwindFinisher = 1 flags the 360° finisher, and the finisher damage
                // multiplier travels in the same delta.
                KatanaUpgradeLedger.Apply(gear, this, upgrade, new KatanaStatDelta
                {
                    whirlwindFinisher = 1,
                    finisherDamageMult = KatanaProp.StackMult(r.value, sm)
                });
            }
            catch (Exception e) { KatanaUpgradeLedger.LogOnce(this.GetType().Name, e); }
        }

        public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Random rand)
        {
            KatanaUpgradeLedger.Remove(gear, this, upgrade);
        }
    }

    // ---- Thousand Cuts finisher ---------------------------------------------

    /// <summary>
    /// Thousand Cuts: the finisher becomes a tight burst of rapid body hits.
    /// Speed, swing damage and burst damage share one stack multiplier.
    /// </summary>
    [Serializable]
    public class UpgradeProperty_KatanaThousandCuts : UpgradeProperty
    {
        /// <summary>
        /// Total burst damage of the finisher, rolled as a flat added value.
        /// </summary>
        public Range<float> burst = new Range<float>(205f, 240f);
        /// <summary>
        /// Swing speed multiplier.
        /// </summary>
        public Range<float> speed = new Range<float>(1.15f, 1.20f);
        /// <summary>
        /// Fixed normal swing damage multiplier; it is not rolled, but it still passes through
        /// FixedMult and StackMult.
        /// </summary>
        public float swingDamage = 0.85f;

        /// <summary>
        /// Half of Iaido's coefficient; the one sm it produces scales burst, speed and swing
        /// damage.
        /// </summary>
        private const float StackCoef = 0.5f;

        // Cuts the turbocharged Judgment Cut spreads to nearby enemies.
        private const int ChainMarks = 3;

        /// <summary>
        /// Draws burst and then speed from rand; the swing damage takes no rand, so only the first
        /// two depend on draw order.
        /// </summary>
        private void Roll(ref Random rand, UpgradeInstance u,
            out KatanaRoll b, out KatanaRoll s, out KatanaRoll d)
        {
            b = KatanaProp.Add(this.burst, ref rand, u, false);
            s = KatanaProp.Mult(this.speed, ref rand, u, false);
            d = KatanaProp.FixedMult(this.swingDamage, u, false);
        }

        /// <summary>
        /// Picks the Russian or English format from KatanaLoc.Ru and fills in ChainMarks and a 5 m
        /// radius, rebuilding the string on every access.
        /// </summary>
        private static string TurboText =>
            KatanaLoc.Ru
                ? string.Format("Суд клинка переносит {0} пореза на врагов в радиусе {1} м.", ChainMarks, KatanaProp.Num(5f, 2))
                : string.Format("Judgment Cut spreads {0} cuts to enemies within {1} m.", ChainMarks, KatanaProp.Num(5f, 2));

        public override IEnumerator<StatData> GetStatData(Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            this.Roll(ref rand, upgrade, out KatanaRoll whole, out KatanaRoll spd,
                out KatanaRoll dmg);
            int count;
            float sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out count);
            // A null unit is passed, so the burst total is shown with no unit.
            yield return KatanaProp.ValueLine(KatanaLoc.Tr("Урон Суда клинка (всего)", "Judgment Cut damage (total)"), whole, null, sm, count);
            // The 10 slashes, 0.5 s and final 50% are display text only and are not part of the
            // delta.
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Серия", "Flurry"), 10.ToString() + KatanaLoc.Tr(" разрезов за ", " slashes in ") + KatanaProp.Num(0.5f, 2) + KatanaProp.S + KatanaLoc.Tr(" + финальный (", " + final (") + KatanaProp.Pct(0.5f) + ")");
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Радиус Суда клинка", "Judgment Cut radius"), KatanaProp.Num(2.5f, 2) + KatanaProp.M);
            yield return KatanaProp.MultLine(KatanaProp.LSwingSpeed, spd, sm, count);
            yield return KatanaProp.MultLine(KatanaProp.LNormalSwingDamage, dmg, sm, count);
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Отбрасывание финишером", "Finisher knockback"), KatanaLoc.Tr("нет", "none"));
            // Turbo lines are added only for a turbocharged upgrade, the same IsTurbo check Apply
            // uses for thousandCutsChain.
            if (KatanaProp.IsTurbo(upgrade))
            {
                yield return UpgradeProperty.AddTurbochargedProperty(upgrade);
                yield return KatanaProp.Text(TurboText);
            }
        }

        /// <summary>
        /// Returns the same TurboText as the tooltip, or null if building it throws.
        /// </summary>
        public override string GetTurbochargedInfo(Random rand, IUpgradable gear,
            UpgradeInstance upgrade)
        { try { return TurboText; } catch { return null; } }

        public override void Apply(IGear gear, UpgradeInstance upgrade, ref Random rand)
        {
            try
            {
                if (!KatanaUpgradeLedger.TryGetStats(gear, out _))
                {
                    return;
                }
                this.Roll(ref rand, upgrade, out KatanaRoll whole, out KatanaRoll spd,
                    out KatanaRoll dmg);
                float sm = KatanaProp.Stack(this, gear, upgrade, StackCoef);
                // noFinisherKnockback is always 1, and thousandCutsChain follows IsTurbo at Apply
                // time: 1 when turbocharged, 0 otherwise.
                KatanaUpgradeLedger.Apply(gear, this, upgrade, new KatanaStatDelta
                {
                    thousandCuts = 1,
                    thousandCutsBurstDamage = KatanaProp.StackAdd(whole.value, sm),
                    swingSpeedMult = KatanaProp.StackMult(spd.value, sm),
                    normalSwingDamageMult = KatanaProp.StackMult(dmg.value, sm),
                    noFinisherKnockback = 1,
                    thousandCutsChain = KatanaProp.IsTurbo(upgrade)
                        ? 1 : 0
                });
            }
            catch (Exception e) { KatanaUpgradeLedger.LogOnce(this.GetType().Name, e); }
        }

        public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Random rand)
        {
            KatanaUpgradeLedger.Remove(gear, this, upgrade);
        }
    }
}
