/*
 * Katana upgrade properties: each is a serializable UpgradeProperty that rolls values from its
 * ranges, shows them as tooltip stat lines and applies them as a KatanaStatDelta. Each class's
 * private Roll draws through KatanaProp with rand passed by ref. GetStatData and Apply both call
 * Roll first, so the tooltip and the effect consume rand in the same order. Apply gives
 * KatanaV17.Apply a delegate that reads the current stack count through KatanaProp.Stack and
 * builds the delta from the captured rolls. Remove hands the same gear, property and upgrade to
 * KatanaUpgradeLedger.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Pigeon.Movement;
using UnityEngine;

namespace KatanaMod
{
    // ---------- Разрез ----------
    [Serializable]
    public class UpgradeProperty_KatanaKillSpeed : UpgradeProperty
    {
        /// <summary>
        /// Passed to both StackDisplay and Stack, so the tooltip's stack math and the applied stack
        /// math use the same coefficient; changing one call but not the other would make them
        /// disagree.
        /// </summary>
        private const float StackCoef = 1f;
        /// <summary>
        /// Bounds the per-kill speed roll; Add draws the value from it and FractionLine renders it.
        /// </summary>
        public Range<float> perStack = new Range<float>(0.04f, 0.06f);

        /// <summary>
        /// Draws the additive roll and advances rand. The false flag is what every roll in this
        /// file passes except the dash cooldown rolls of Raijin and Chaos, which pass true.
        /// </summary>
        private KatanaRoll Roll(ref Pigeon.Math.Random rand, UpgradeInstance u)
        {
            return KatanaProp.Add(perStack, ref rand, u, false);
        }

        public override IEnumerator<StatData> GetStatData(Pigeon.Math.Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            // Rolls before anything else, matching the draw Apply makes first, so the displayed
            // value comes from the same position in the random sequence as the applied one.
            var r = Roll(ref rand, upgrade);
            int n;
            // StackDisplay returns a display factor sm and, through n, the stack count; both feed
            // the line builder so the row can reflect stacking.
            float sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out n);
            yield return KatanaProp.FractionLine(KatanaLoc.Tr("Скорость за убийство врага", "Speed per kill"), r, sm, n);
            // Max stacks and duration are fixed text here; the delta built in Apply carries only
            // killSpeedPerStack.
            yield return KatanaProp.Fixed(KatanaProp.LMaxStacks, 5.ToString());
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Длительность", "Duration"), KatanaProp.Num(4f) + KatanaProp.S);
        }

        public override void Apply(IGear gear, UpgradeInstance upgrade, ref Pigeon.Math.Random rand)
        {
            var r = Roll(ref rand, upgrade);
            // The roll is taken once, outside the delegate, and captured; only the stack count is
            // recomputed each time the delegate runs.
            KatanaV17.Apply(this, gear, upgrade, delegate
            {
                float n = KatanaProp.Stack(this, gear, upgrade, StackCoef);
                // StackAdd merges the captured roll with the current stack count n into the
                // additive field.
                return new KatanaStatDelta { killSpeedPerStack = KatanaProp.StackAdd(r.value, n) };
            });
        }

        public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Pigeon.Math.Random rand)
        {
            // Undoes the upgrade with the gear, property and upgrade that Apply passed to
            // KatanaV17.Apply; prefab and rand are not used.
            KatanaUpgradeLedger.Remove(gear, this, upgrade);
        }
    }

    [Serializable]
    public class UpgradeProperty_KatanaPrecisionRefund : UpgradeProperty
    {
        private const float StackCoef = 1f;
        /// <summary>
        /// Share of the dash restored per precision hit; ShareLine formats it as a portion rather
        /// than a raw number.
        /// </summary>
        public Range<float> fraction = new Range<float>(0.06f, 0.1f);

        private KatanaRoll Roll(ref Pigeon.Math.Random rand, UpgradeInstance u)
        {
            return KatanaProp.Add(fraction, ref rand, u, false);
        }

        public override IEnumerator<StatData> GetStatData(Pigeon.Math.Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            var r = Roll(ref rand, upgrade);
            int n;
            float sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out n);
            // The only row: this property has no fixed companion lines.
            yield return KatanaProp.ShareLine(KatanaLoc.Tr("Возврат рывка за точный удар", "Dash refund per precision hit"), r, sm, n);
        }

        public override void Apply(IGear gear, UpgradeInstance upgrade, ref Pigeon.Math.Random rand)
        {
            var r = Roll(ref rand, upgrade);
            KatanaV17.Apply(this, gear, upgrade, delegate
            {
                float n = KatanaProp.Stack(this, gear, upgrade, StackCoef);
                // Same pattern as the kill-speed property: captured roll, live stack count,
                // additive combine.
                return new KatanaStatDelta { precisionDashRefund = KatanaProp.StackAdd(r.value, n) };
            });
        }

        public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Pigeon.Math.Random rand)
        {
            KatanaUpgradeLedger.Remove(gear, this, upgrade);
        }
    }

    [Serializable]
    public class UpgradeProperty_KatanaKaiten : UpgradeProperty
    {
        private const float StackCoef = 1f;
        /// <summary>
        /// Share of finisher damage dealt by the spin slash, rolled between 0.7 and 0.85.
        /// </summary>
        public Range<float> fraction = new Range<float>(0.7f, 0.85f);

        private KatanaRoll Roll(ref Pigeon.Math.Random rand, UpgradeInstance u)
        {
            return KatanaProp.Add(fraction, ref rand, u, false);
        }

        public override IEnumerator<StatData> GetStatData(Pigeon.Math.Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            var r = Roll(ref rand, upgrade);
            int n;
            float sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out n);
            yield return KatanaProp.ShareLine(KatanaLoc.Tr("Урон кругового разреза (от финишера)", "Spin slash damage (of finisher)"), r, sm, n);
            // The arc and scaling rows are fixed text; only kaitenFraction reaches the delta.
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Дуга разреза", "Slash arc"), "360°");
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Усиливают", "Scales with"), KatanaLoc.Tr("урон финишера и рывка; штрафы к урону ударов не действуют", "finisher and dash damage; no strike penalties"));
        }

        public override void Apply(IGear gear, UpgradeInstance upgrade, ref Pigeon.Math.Random rand)
        {
            var r = Roll(ref rand, upgrade);
            KatanaV17.Apply(this, gear, upgrade, delegate
            {
                float n = KatanaProp.Stack(this, gear, upgrade, StackCoef);
                return new KatanaStatDelta { kaitenFraction = KatanaProp.StackAdd(r.value, n) };
            });
        }

        public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Pigeon.Math.Random rand)
        {
            KatanaUpgradeLedger.Remove(gear, this, upgrade);
        }
    }

    // ---------- Стихия ----------
    [Serializable]
    public class UpgradeProperty_KatanaResonance : UpgradeProperty
    {
        private const float StackCoef = 1f;
        private const int ResonanceTargets = 4; // the spread's own per-enemy cap, per jump
        /// <summary>
        /// A factor rather than an addend: a roll of 1.3 reads as 30% more damage to saturated
        /// enemies.
        /// </summary>
        public Range<float> multiplier = new Range<float>(1.25f, 1.35f);

        private KatanaRoll Roll(ref Pigeon.Math.Random rand, UpgradeInstance u)
        {
            // Uses Mult rather than Add because the value is a factor, and Apply combines it with
            // StackMult.
            return KatanaProp.Mult(multiplier, ref rand, u, false);
        }

        public override IEnumerator<StatData> GetStatData(Pigeon.Math.Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            var r = Roll(ref rand, upgrade);
            int n;
            float sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out n);
            yield return KatanaProp.MultLine(KatanaLoc.Tr("Урон по насыщенным", "Damage to saturated"), r, sm, n);
            // Threshold, spread radius, jump cap and second-jump share are display constants;
            // ResonanceTargets is used only in this text, and the delta carries only
            // resonanceBonus.
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Порог насыщения", "Saturation threshold"), KatanaProp.Pct(0.7f));
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Распространение стихии", "Element spread"), "+" + KatanaProp.Num(3f) + KatanaLoc.Tr(" в радиусе ", " within ") + KatanaProp.Num(7f) + KatanaProp.M);
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Врагов за перескок", "Enemies per jump"), KatanaLoc.Tr("до ", "up to ") + ResonanceTargets);
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Второй перескок", "Second jump"), KatanaProp.Pct(0.6f) + KatanaLoc.Tr(" стихии", " of the element"));
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Требуется", "Requires"), KatanaLoc.Tr("кромка", "an edge"));
        }

        public override void Apply(IGear gear, UpgradeInstance upgrade, ref Pigeon.Math.Random rand)
        {
            var r = Roll(ref rand, upgrade);
            KatanaV17.Apply(this, gear, upgrade, delegate
            {
                float n = KatanaProp.Stack(this, gear, upgrade, StackCoef);
                // Worked case: if StackMult yields 1.3, resonanceBonus is 0.3; a neutral factor of
                // 1 gives 0.
                return new KatanaStatDelta { resonanceBonus = KatanaProp.StackMult(r.value, n) - 1f }; // x -> 1 + power
            });
        }

        public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Pigeon.Math.Random rand)
        {
            KatanaUpgradeLedger.Remove(gear, this, upgrade);
        }
    }

    [Serializable]
    public class UpgradeProperty_KatanaFinisherOnKill : UpgradeProperty
    {
        /// <summary>
        /// No roll and no stack display: nothing here is random, so rand is never drawn.
        /// </summary>
        public override IEnumerator<StatData> GetStatData(Pigeon.Math.Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Убийство врага", "Kill"), KatanaLoc.Tr("следующий удар — финишер", "next strike is a finisher"));
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Перезарядка эффекта", "Effect cooldown"), KatanaProp.Num(1f) + KatanaProp.S);
        }

        public override void Apply(IGear gear, UpgradeInstance upgrade, ref Pigeon.Math.Random rand)
        {
            KatanaV17.Apply(this, gear, upgrade, delegate
            {
                // The flag is 1 whatever the stack count, since this delegate never calls Stack
                // and the class has no StackCoef.
                return new KatanaStatDelta { finisherOnKill = 1 };
            });
        }

        public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Pigeon.Math.Random rand)
        {
            KatanaUpgradeLedger.Remove(gear, this, upgrade);
        }
    }

    // ---------- Раскол ----------
    [Serializable]
    public class UpgradeProperty_KatanaParry : UpgradeProperty
    {
        private const float StackCoef = 1f;
        public Range<float> damage = new Range<float>(1f, 1.3f);

        /// <summary>
        /// Formats a percent with zero decimal places passed to Num, then appends "%"; used for the
        /// gauge drain text, G(40f).
        /// </summary>
        private static string G(float v)
        {
            return KatanaProp.Num(v, 0) + "%";
        }

        private KatanaRoll Roll(ref Pigeon.Math.Random rand, UpgradeInstance u)
        {
            // The range is 1 to 1.3, a share of the deflected shot's damage that ShareLine
            // displays.
            return KatanaProp.Add(damage, ref rand, u, false);
        }

        public override IEnumerator<StatData> GetStatData(Pigeon.Math.Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            var r = Roll(ref rand, upgrade);
            int n;
            float sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out n);
            // The dash-replacement note is yielded first, so it heads the tooltip above the rolled
            // row.
            yield return KatanaProp.Text(KatanaLoc.Tr("Заменяет рывок: держите ПКМ", "Replaces the dash: hold RMB"));
            yield return KatanaProp.ShareLine(KatanaLoc.Tr("Урон отражённого снаряда", "Deflected shot damage"), r, sm, n);
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Шкала", "Gauge"), "−" + G(40f) + KatanaLoc.Tr("/с в стойке, полная за ", "/s in stance, full in ") + KatanaProp.Num(3f) + KatanaProp.S);
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Идеально (первые ", "Perfect (first ") + KatanaProp.Num(0.2f) + KatanaProp.S + ")", KatanaLoc.Tr("урон ×", "damage ×") + KatanaProp.Num(2f) + KatanaLoc.Tr(", шкала не тратится", ", no gauge cost"));
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Урон спереди", "Frontal damage"), "−" + KatanaProp.Pct(0.5f));
        }

        public override void Apply(IGear gear, UpgradeInstance upgrade, ref Pigeon.Math.Random rand)
        {
            var r = Roll(ref rand, upgrade);
            KatanaV17.Apply(this, gear, upgrade, delegate
            {
                float n = KatanaProp.Stack(this, gear, upgrade, StackCoef);
                // parry = 1 switches the mechanic on regardless of stacks; only
                // parryDamageFraction combines with n.
                return new KatanaStatDelta { parry = 1, parryDamageFraction = KatanaProp.StackAdd(r.value, n) };
            });
        }

        public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Pigeon.Math.Random rand)
        {
            KatanaUpgradeLedger.Remove(gear, this, upgrade);
        }
    }

    // ---------- Накладные ----------
    [Serializable]
    public class UpgradeProperty_KatanaRaijin : UpgradeProperty
    {
        /// <summary>
        /// Half the coefficient used by most properties here, passed to both Stack and
        /// StackDisplay.
        /// </summary>
        private const float StackCoef = 0.5f;
        public Range<float> damage = new Range<float>(125f, 155f);
        public Range<float> dashCooldown = new Range<float>(1.2f, 1.3f);

        /// <summary>
        /// Draw order matters: damage is drawn before cooldown, and both callers rely on this
        /// method, so reordering these lines would swap which random draw each value gets.
        /// </summary>
        private void Roll(ref Pigeon.Math.Random rand, UpgradeInstance u, out KatanaRoll d, out KatanaRoll c)
        {
            d = KatanaProp.Add(damage, ref rand, u, false);
            c = KatanaProp.Mult(dashCooldown, ref rand, u, true); // faster recharge
        }

        private static string TurboText
        {
            get { return KatanaLoc.Tr("Молния бьёт и в начале рывка.", "Lightning also strikes at the start of the dash."); }
        }

        public override IEnumerator<StatData> GetStatData(Pigeon.Math.Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            KatanaRoll c, a;
            // a receives the damage roll and c the cooldown roll, because Roll's out order is
            // damage then cooldown; Apply names the same pair d and c.
            Roll(ref rand, upgrade, out a, out c);
            int n;
            float sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out n);
            yield return KatanaProp.ValueLine(KatanaLoc.Tr("Урон молнии", "Lightning damage"), a, null, sm, n);
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Радиус молнии", "Lightning radius"), KatanaProp.Num(4f) + KatanaProp.M);
            yield return KatanaProp.Fixed(KatanaProp.LElement, KatanaProp.ElementName(EffectType.lightning));
            yield return KatanaProp.MultLine(KatanaProp.LDashCooldown, c, sm, n);
            // Turbo rows appear only when IsTurbo holds; Apply sets raijinTurbo from the same
            // check, so the text and the effect agree.
            if (KatanaProp.IsTurbo(upgrade))
            {
                yield return UpgradeProperty.AddTurbochargedProperty(upgrade);
                yield return KatanaProp.Text(TurboText);
            }
        }

        /// <summary>
        /// Returns the same text the tooltip appends, so both places that describe the turbo effect
        /// match.
        /// </summary>
        public override string GetTurbochargedInfo(Pigeon.Math.Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            return TurboText;
        }

        public override void Apply(IGear gear, UpgradeInstance upgrade, ref Pigeon.Math.Random rand)
        {
            KatanaRoll d, c;
            Roll(ref rand, upgrade, out d, out c);
            KatanaV17.Apply(this, gear, upgrade, delegate
            {
                float n = KatanaProp.Stack(this, gear, upgrade, StackCoef);
                // Damage combines additively and cooldown multiplicatively with the same n;
                // raijinTurbo is 1 or 0 from IsTurbo, independent of stacks.
                return new KatanaStatDelta
                {
                    raijinDamage = KatanaProp.StackAdd(d.value, n),
                    dashCooldownMult = KatanaProp.StackMult(c.value, n),
                    raijinTurbo = KatanaProp.IsTurbo(upgrade) ? 1 : 0
                };
            });
        }

        public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Pigeon.Math.Random rand)
        {
            KatanaUpgradeLedger.Remove(gear, this, upgrade);
        }
    }

    [Serializable]
    public class UpgradeProperty_KatanaCrescent : UpgradeProperty
    {
        private const float StackCoef = 0.5f;
        public Range<float> fraction = new Range<float>(0.8f, 0.95f);
        /// <summary>
        /// A plain number, not a range: FixedMult wraps it without a rand argument, so in this
        /// class only fraction draws from rand.
        /// </summary>
        public float swingDamage = 0.9f;

        private void Roll(ref Pigeon.Math.Random rand, UpgradeInstance u, out KatanaRoll f, out KatanaRoll sd)
        {
            f = KatanaProp.Add(fraction, ref rand, u, false);
            // FixedMult takes no rand, so changing this line does not shift the fraction roll made
            // just above.
            sd = KatanaProp.FixedMult(swingDamage, u, false);
        }

        private static string TurboText
        {
            // Uses KatanaLoc.Ru directly because the sentence embeds a formatted number; both
            // branches carry that number and must be edited together.
            get { return KatanaLoc.Ru ? "Каждый удар выпускает три волны веером (враг получает урон от одной), стихия кромки на волнах ×" + KatanaProp.Num(1.5f) + "." : "Every strike fires three waves in a fan (an enemy is hit by one), edge element on waves ×" + KatanaProp.Num(1.5f) + "."; }
        }

        private static string HitText
        {
            // Lists the on-hit effects that waves share with strikes; static text with no effect
            // on the delta.
            get { return KatanaLoc.Tr("Волна бьёт как удар: стихия кромки, Громоотвод, Резонанс, метки Тысячи порезов, Кайсяку.", "Waves hit like strikes: edge element, Lightning Rod, Resonance, Thousand Cuts marks, Kaishaku."); }
        }

        public override IEnumerator<StatData> GetStatData(Pigeon.Math.Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            KatanaRoll f, sd;
            Roll(ref rand, upgrade, out f, out sd);
            int n;
            float sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out n);
            yield return KatanaProp.ShareLine(KatanaLoc.Tr("Урон волны (от урона удара без штрафов)", "Wave damage (of unpenalized strike)"), f, sm, n);
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Волна финишера", "Finisher wave"), "×" + KatanaProp.Num(1.3f) + KatanaLoc.Tr(" урона, ×", " damage, ×") + KatanaProp.Num(1.5f) + KatanaLoc.Tr(" шире", " wider"));
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Дальность волны", "Wave range"), KatanaProp.Num(20f) + KatanaProp.M);
            yield return KatanaProp.Fixed(KatanaLoc.Tr("Пробивание", "Pierces"), KatanaLoc.Tr("все враги на пути", "every enemy in its path"));
            yield return KatanaProp.Text(HitText);
            // The normal swing factor is shown with the same sm and n as the wave share, matching
            // Apply, which combines both with one stack count.
            yield return KatanaProp.MultLine(KatanaProp.LNormalSwingDamage, sd, sm, n);
            if (KatanaProp.IsTurbo(upgrade))
            {
                yield return UpgradeProperty.AddTurbochargedProperty(upgrade);
                yield return KatanaProp.Text(TurboText);
            }
        }

        public override string GetTurbochargedInfo(Pigeon.Math.Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            return TurboText;
        }

        public override void Apply(IGear gear, UpgradeInstance upgrade, ref Pigeon.Math.Random rand)
        {
            KatanaRoll f, sd;
            Roll(ref rand, upgrade, out f, out sd);
            KatanaV17.Apply(this, gear, upgrade, delegate
            {
                float n = KatanaProp.Stack(this, gear, upgrade, StackCoef);
                // crescentFraction combines additively and normalSwingDamageMult multiplicatively;
                // crescentTurbo follows IsTurbo like Raijin's flag.
                return new KatanaStatDelta
                {
                    crescentFraction = KatanaProp.StackAdd(f.value, n),
                    normalSwingDamageMult = KatanaProp.StackMult(sd.value, n),
                    crescentTurbo = KatanaProp.IsTurbo(upgrade) ? 1 : 0
                };
            });
        }

        public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Pigeon.Math.Random rand)
        {
            KatanaUpgradeLedger.Remove(gear, this, upgrade);
        }
    }

    [Serializable]
    public class UpgradeProperty_KatanaChaos : UpgradeProperty
    {
        // A damage value of 1.00 adds nothing, so its row is left out and the damage line is not applied.
        private bool HasDamage
        {
            // Approximately absorbs float error, so a serialized value a hair off 1 still counts
            // as neutral.
            get { return !Mathf.Approximately(damage, 1f); }
        }

        private const float StackCoef = 1f;
        public Range<float> amount = new Range<float>(2.2f, 2.8f);
        /// <summary>
        /// Defaults to 1, so unless it is set otherwise HasDamage is false.
        /// </summary>
        public float damage = 1f;
        public float dashCooldown = 1.2f;

        /// <summary>
        /// Only the amount roll is passed rand; damage and cooldown go through FixedMult, which has
        /// no rand argument.
        /// </summary>
        private void Roll(ref Pigeon.Math.Random rand, UpgradeInstance u, out KatanaRoll a, out KatanaRoll d, out KatanaRoll c)
        {
            a = KatanaProp.Add(amount, ref rand, u, false);
            d = KatanaProp.FixedMult(damage, u, false);
            c = KatanaProp.FixedMult(dashCooldown, u, true);
        }

        public override IEnumerator<StatData> GetStatData(Pigeon.Math.Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            KatanaRoll a, d, c;
            Roll(ref rand, upgrade, out a, out d, out c);
            int n;
            float sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out n);
            // The element row is fixed text; the element chosen per strike is not part of this
            // delta.
            yield return KatanaProp.Fixed(KatanaProp.LElement, KatanaLoc.Tr("случайная за удар", "random per strike"));
            yield return KatanaProp.AddLine(KatanaLoc.Tr("Накопление стихии", "Element buildup"), a, null, sm, n);
            // The criticals row is fixed text; the delta has no separate field for it.
            yield return KatanaProp.Fixed(KatanaProp.ElementName(EffectType.criticals), KatanaLoc.Tr("⅓ накопления", "⅓ buildup"));
            // Same check as Apply, so the damage row is shown only when damageMult is stacked
            // rather than fixed at 1.
            if (HasDamage)
            {
                yield return KatanaProp.MultLine(KatanaProp.LDamage, d, sm, n);
            }

            yield return KatanaProp.MultLine(KatanaProp.LDashCooldown, c, sm, n);
        }

        public override void Apply(IGear gear, UpgradeInstance upgrade, ref Pigeon.Math.Random rand)
        {
            KatanaRoll a, d, c;
            Roll(ref rand, upgrade, out a, out d, out c);
            KatanaV17.Apply(this, gear, upgrade, delegate
            {
                float n = KatanaProp.Stack(this, gear, upgrade, StackCoef);
                // When HasDamage is false, damageMult is a neutral 1 instead of a stacked d;
                // chaosAmount and dashCooldownMult always combine with n.
                return new KatanaStatDelta
                {
                    chaosAmount = KatanaProp.StackAdd(a.value, n),
                    damageMult = HasDamage ? KatanaProp.StackMult(d.value, n) : 1f,
                    dashCooldownMult = KatanaProp.StackMult(c.value, n)
                };
            });
        }

        public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Pigeon.Math.Random rand)
        {
            KatanaUpgradeLedger.Remove(gear, this, upgrade);
        }
    }
}
