/*
 * Katana upgrade properties each roll their stats from ranges, list them as stat lines for
 * display, and write them into the gear through KatanaUpgradeLedger. Every property class has one
 * Roll helper that both GetStatData and Apply call, so the tooltip and the applied delta draw
 * their values in the same order from the random source. Apply first checks
 * KatanaUpgradeLedger.TryGetStats and returns without change when it fails, then builds a
 * KatanaStatDelta whose values are scaled by a per-class stack coefficient. Remove passes the same
 * gear, property and upgrade to KatanaUpgradeLedger.Remove. KatanaV17 holds the guarded apply path
 * shared by the single-roll properties.
 */
using System;
using System.Collections.Generic;
using Pigeon.Math;
using UnityEngine;
using Random = Pigeon.Math.Random;

namespace KatanaMod;

/// <summary>
/// Dash property: scales dash cooldown and dash damage by rolled multipliers, scales normal swing
/// damage by a fixed factor, marks that a dash kill refunds the dash and, only when turbocharged,
/// adds a trail burst worth a rolled fraction of dash damage.
/// </summary>
[Serializable]
public class UpgradeProperty_KatanaIssen : UpgradeProperty
{
    /// <summary>
    /// Passed to both KatanaProp.StackDisplay in the tooltip and KatanaProp.Stack in Apply, so the
    /// shown and applied stack scaling use the same coefficient; changing it changes both.
    /// </summary>
    private const float StackCoef = 0.5f;

    /// <summary>
    /// Dash cooldown multiplier range; Roll passes the flag that treats a lower result as the
    /// stronger roll.
    /// </summary>
    public Range<float> cooldown = new Range<float>(0.4f, 0.5f);
    public Range<float> dashDamage = new Range<float>(1.3f, 1.5f);
    /// <summary>
    /// Fixed factor with no range; Roll reads it through FixedMult, which takes no random draw.
    /// </summary>
    public float swingDamage = 0.6f;
    /// <summary>
    /// Fraction of dash damage dealt by the trail burst; Apply uses it only when the upgrade is
    /// turbocharged.
    /// </summary>
    public Range<float> trail = new Range<float>(0.4f, 0.5f);

    /// <summary>
    /// Tr takes the Russian text first and the English text second, as everywhere in this file.
    /// </summary>
    private static string TrailLabel =>
        KatanaLoc.Tr("Урон взрыва (от урона рывка)", "Burst damage (of dash damage)");

    /// <summary>
    /// Cooldown, dash damage and trail each consume a draw from rand in that order, while swing
    /// damage does not. Reordering the rand-consuming calls changes which draw each stat receives,
    /// and since GetStatData and Apply share this method, both would shift together.
    /// </summary>
    private void Roll(ref Random rand, UpgradeInstance? u, out KatanaRoll c, out KatanaRoll dd, out KatanaRoll sd, out KatanaRoll t)
    {
        c  = KatanaProp.Mult(cooldown, ref rand, u, true);     // lower value = stronger roll
        dd = KatanaProp.Mult(dashDamage, ref rand, u, false);
        sd = KatanaProp.FixedMult(swingDamage, u, false);
        t  = KatanaProp.Add(trail, ref rand, u, false);
    }

    /// <summary>
    /// The 0.6 s delay is a literal in the text only; no delta field here carries it.
    /// </summary>
    private static string TurboHeader => KatanaLoc.Ru
        ? "След рывка взрывается через " + KatanaProp.Num(0.6f, 2) + " с."
        : "The dash trail explodes after " + KatanaProp.Num(0.6f, 2) + " s.";

    /// <summary>
    /// StackDisplay also returns the count each line uses to show stacking. The turbo header and
    /// trail share are listed only when IsTurbo is true, matching Apply, which writes a trail
    /// fraction only in that case.
    /// </summary>
    public override IEnumerator<StatData> GetStatData(Random rand, IUpgradable gear, UpgradeInstance upgrade)
    {
        Roll(ref rand, upgrade, out var c, out var dd, out var sd, out var t);
        var sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out var count);
        yield return KatanaProp.MultLine(KatanaProp.LDashCooldown, c, sm, count);
        yield return KatanaProp.MultLine(KatanaProp.LDashDamage, dd, sm, count);
        yield return KatanaProp.MultLine(KatanaProp.LNormalSwingDamage, sd, sm, count);
        // Shown as a fixed line with no roll; Apply expresses it as dashKillInstantRefund = 1.
        yield return KatanaProp.Fixed(KatanaLoc.Tr("Убийство врага рывком", "Dash kill"), KatanaLoc.Tr("рывок восстанавливается", "restores the dash"));
        if (KatanaProp.IsTurbo(upgrade))
        {
            yield return UpgradeProperty.AddTurbochargedProperty(upgrade);
            yield return KatanaProp.Text(TurboHeader);
            yield return KatanaProp.ShareLine(TrailLabel, t, sm, count);
        }
    }

    /// <summary>
    /// The trail share is shown with a stack factor of 1 and a count of 0, which is the single-copy
    /// view without stacking. Any exception falls back to the header text alone, so this text never
    /// throws to the caller.
    /// </summary>
    public override string GetTurbochargedInfo(Random rand, IUpgradable gear, UpgradeInstance upgrade)
    {
        try { Roll(ref rand, upgrade, out _, out _, out _, out var t); return TurboHeader + "\n" + KatanaProp.ShareLine(TrailLabel, t, 1f, 0).ToString(upgrade, true); }
        catch { return TurboHeader; }
    }

    public override void Apply(IGear gear, UpgradeInstance upgrade, ref Random rand)
    {
        // Every exception inside is caught and sent to LogOnce under the class name instead of
        // reaching the caller.
        try {
            // The guard comes before Roll, so when the gear has no katana stats nothing is rolled
            // and rand is not advanced.
            if (!KatanaUpgradeLedger.TryGetStats(gear, out _)) return;
            Roll(ref rand, upgrade, out var c, out var dd, out var sd, out var t);
            var sm = KatanaProp.Stack(this, gear, upgrade, StackCoef);
            // All three multipliers go through StackMult with the same stack factor. The trail
            // fraction goes through StackAdd and is 0 unless turbocharged, and the refund flag is
            // a plain 1 that is not scaled.
            KatanaUpgradeLedger.Apply(gear, this, upgrade, new KatanaStatDelta
            {
                dashCooldownMult      = KatanaProp.StackMult(c.value, sm),
                dashDamageMult        = KatanaProp.StackMult(dd.value, sm),
                normalSwingDamageMult = KatanaProp.StackMult(sd.value, sm),
                dashKillInstantRefund = 1,
                issenTrailFraction    = KatanaProp.IsTurbo(upgrade) ? KatanaProp.StackAdd(t.value, sm) : 0f,
            });
        } catch (Exception ex) { KatanaUpgradeLedger.LogOnce(GetType().Name, ex); }
    }

    /// <summary>
    /// Undoing is left to the ledger, keyed by this property and upgrade; prefab and rand are not
    /// used here.
    /// </summary>
    public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Random rand) => KatanaUpgradeLedger.Remove(gear, this, upgrade);
}

/// <summary>
/// Raises attack damage, damages the wielder on each miss, and grants regeneration stacks on kills;
/// when turbocharged, strikes below a health threshold also apply decay.
/// </summary>
[Serializable]
public class UpgradeProperty_KatanaMuramasa : UpgradeProperty
{
    private const float StackCoef = 0.5f;

    public Range<float> damage = new Range<float>(1.6f, 1.75f);
    /// <summary>
    /// Self-damage per miss; Roll passes the flag that treats a lower result as the stronger roll.
    /// </summary>
    public Range<float> missDamage = new Range<float>(1.3f, 1.8f);
    public Range<float> regen = new Range<float>(1.5f, 2f);
    /// <summary>
    /// Fixed decay amount read through FixedAdd, so it takes no random draw and is not blended
    /// toward an average.
    /// </summary>
    public float decay = 3f;

    // v3.6: formerly bare-rolled fields now declared Range<float>.
    private void Roll(ref Random rand, UpgradeInstance? u, out KatanaRoll d, out KatanaRoll m, out KatanaRoll h, out KatanaRoll dec)
    {
        d   = KatanaProp.Mult(damage, ref rand, u, false);
        m   = KatanaProp.Add(missDamage, ref rand, u, true);
        h   = KatanaProp.Add(regen, ref rand, u, false);
        dec = KatanaProp.FixedAdd(decay, u); // v4.0.1: fixed stat, doesn't average-blend
    }

    /// <summary>
    /// The 35% threshold is a literal in the text; Link wraps the decay word with the decay
    /// keyword.
    /// </summary>
    private static string TurboHeader => KatanaLoc.Ru
        ? "При здоровье ниже " + KatanaProp.Pct(0.35f) + " удары катаны подвергают " + KatanaLoc.Link(KatanaLoc.Kw.Decay, "распаду") + "."
        : "Below " + KatanaProp.Pct(0.35f) + " health, katana strikes inflict " + KatanaLoc.Link(KatanaLoc.Kw.Decay, "decay") + ".";

    // A regen stack per katana kill (strike, dash, wave, lightning, ice shatter, element); every kill
    // refreshes the timer, the stacks hold while it runs, then fall off one by one.
    private static string StackText => KatanaLoc.Ru
        ? "Любое убийство катаной (удар, рывок, волна, молния, раскол льда, стихия) даёт заряд регенерации (до " + 5 + "). Заряды держатся " + KatanaProp.Num(6f, 2) + " с и обновляются при убийстве, затем спадают по одному."
        : "Every katana kill (strike, dash, wave, lightning, ice shatter, element) grants a regeneration stack (up to " + 5 + "). Stacks last " + KatanaProp.Num(6f, 2) + " s, refresh on each kill, then fall off one by one.";

    /// <summary>
    /// The lines follow Roll's values. The decay line is added only under IsTurbo, matching Apply,
    /// which writes 0 decay otherwise.
    /// </summary>
    public override IEnumerator<StatData> GetStatData(Random rand, IUpgradable gear, UpgradeInstance upgrade)
    {
        Roll(ref rand, upgrade, out var d, out var m, out var h, out var dec);
        var sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out var count);
        yield return KatanaProp.MultLine(KatanaProp.LDamage, d, sm, count); // v4.8: attack damage
        // Passed with a stack factor of 1 and a count of 0, so unlike the other lines it is shown
        // unscaled; Apply also stores m.value without StackAdd.
        yield return KatanaProp.ValueLine(KatanaLoc.Tr("Урон себе за промах", "Self-damage per miss"), m, null, 1f, 0);
        yield return KatanaProp.AddLine(KatanaLoc.Tr("Регенерация за заряд", "Regen per stack"), h, KatanaLoc.Tr("% здоровья/с", "% health/s"), sm, count);
        // Fixed text line; the stack cap is not enforced anywhere in this class.
        yield return KatanaProp.Fixed(KatanaLoc.Tr("Зарядов регенерации", "Regen stacks"), KatanaLoc.Tr("до ", "up to ") + 5);
        yield return KatanaProp.Text(StackText);
        if (KatanaProp.IsTurbo(upgrade))
        {
            yield return UpgradeProperty.AddTurbochargedProperty(upgrade);
            yield return KatanaProp.Text(TurboHeader);
            // ElementName supplies the label from EffectType.Decay, so the line reads as the
            // element name.
            yield return KatanaProp.AddLine(KatanaProp.ElementName(EffectType.Decay), dec, null, sm, count);
        }
    }

    public override string GetTurbochargedInfo(Random rand, IUpgradable gear, UpgradeInstance upgrade)
    {
        // Single-copy view of the decay amount; on any exception only the header is returned.
        try { Roll(ref rand, upgrade, out _, out _, out _, out var dec); return TurboHeader + "\n" + KatanaProp.AddLine(KatanaProp.ElementName(EffectType.Decay), dec, null, 1f, 0).ToString(upgrade, true); }
        catch { return TurboHeader; }
    }

    public override void Apply(IGear gear, UpgradeInstance upgrade, ref Random rand)
    {
        try {
            // Returns before rolling when the gear has no katana stats, so rand is left unchanged.
            if (!KatanaUpgradeLedger.TryGetStats(gear, out _)) return;
            Roll(ref rand, upgrade, out var d, out var m, out var h, out var dec);
            var sm = KatanaProp.Stack(this, gear, upgrade, StackCoef);
            // muramasa = 1 marks the property as present. Damage is stack-scaled through StackMult
            // and regen through StackAdd, miss damage goes in raw, and decay is 0 unless
            // turbocharged.
            KatanaUpgradeLedger.Apply(gear, this, upgrade, new KatanaStatDelta
            {
                muramasa       = 1,
                damageMult     = KatanaProp.StackMult(d.value, sm),
                muramasaMissDamage = m.value,
                muramasaRegen  = KatanaProp.StackAdd(h.value, sm),
                muramasaDecayBelowHalf = KatanaProp.IsTurbo(upgrade) ? KatanaProp.StackAdd(dec.value, sm) : 0f,
            });
        } catch (Exception ex) { KatanaUpgradeLedger.LogOnce(GetType().Name, ex); }
    }

    /// <summary>
    /// Rolled values are not needed to remove; the ledger finds the entry by property and upgrade.
    /// </summary>
    public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Random rand) => KatanaUpgradeLedger.Remove(gear, this, upgrade);
}

// v1.7 contract rolls — the +x% (Plus) / -x% rolls for the remaining vanilla talents.
internal static class KatanaV17
{
    /// <summary>
    /// build is a deferred factory: it runs only after TryGetStats succeeds, so stack lookups
    /// inside it are skipped for gear without katana stats. A null delta skips the ledger call.
    /// Exceptions, including any thrown by build, are logged once under the property's type name,
    /// or under a fixed label when p is null.
    /// </summary>
    public static void Apply(UpgradeProperty p, IGear gear, UpgradeInstance u, Func<KatanaStatDelta> build)
    {
        try { if (!KatanaUpgradeLedger.TryGetStats(gear, out _)) return; var d = build(); if (d != null) KatanaUpgradeLedger.Apply(gear, p, u, d); }
        catch (Exception ex) { KatanaUpgradeLedger.LogOnce(p?.GetType().Name ?? "v1.7 property", ex); }
    }
}

/// <summary>
/// Single multiplier on finisher damage, rolled once and scaled through StackMult.
/// </summary>
[Serializable]
// v1.7: +% finisher damage.
public class UpgradeProperty_KatanaFinisherDamage : UpgradeProperty
{
    /// <summary>
    /// A coefficient of 0 is passed to both stack helpers, the same value used by the other three
    /// multiplier properties below and the move speed property.
    /// </summary>
    private const float StackCoef = 0f;

    public Range<float> multiplier = new Range<float>(1.15f, 1.22f);

    private KatanaRoll Roll(ref Random rand, UpgradeInstance? u) => KatanaProp.Mult(multiplier, ref rand, u, false);

    public override IEnumerator<StatData> GetStatData(Random rand, IUpgradable gear, UpgradeInstance upgrade)
    {
        var r = Roll(ref rand, upgrade);
        var sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out var count);
        yield return KatanaProp.MultLine(KatanaProp.LFinisherDamage, r, sm, count);
    }

    /// <summary>
    /// Roll runs here, before KatanaV17.Apply, so rand advances even when the guard later returns;
    /// only the stack lookup and delta building are deferred into the lambda, which captures r.
    /// </summary>
    public override void Apply(IGear gear, UpgradeInstance upgrade, ref Random rand)
    {
        var r = Roll(ref rand, upgrade);
        KatanaV17.Apply(this, gear, upgrade, () => { var sm = KatanaProp.Stack(this, gear, upgrade, StackCoef); return new KatanaStatDelta { finisherDamageMult = KatanaProp.StackMult(r.value, sm) }; });
    }

    public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Random rand) => KatanaUpgradeLedger.Remove(gear, this, upgrade);
}

/// <summary>
/// Extra dash damage multiplier; writes the same dashDamageMult field that the Issen property also
/// sets.
/// </summary>
[Serializable]
// v1.7: +% dash damage.
public class UpgradeProperty_KatanaDashDamage : UpgradeProperty
{
    private const float StackCoef = 0f;

    public Range<float> multiplier = new Range<float>(1.25f, 1.35f);

    private KatanaRoll Roll(ref Random rand, UpgradeInstance? u) => KatanaProp.Mult(multiplier, ref rand, u, false);

    public override IEnumerator<StatData> GetStatData(Random rand, IUpgradable gear, UpgradeInstance upgrade)
    {
        var r = Roll(ref rand, upgrade);
        var sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out var count);
        yield return KatanaProp.MultLine(KatanaProp.LDashDamage, r, sm, count);
    }

    public override void Apply(IGear gear, UpgradeInstance upgrade, ref Random rand)
    {
        // Same pattern as the finisher property: roll now, build the delta only after the guard
        // passes.
        var r = Roll(ref rand, upgrade);
        KatanaV17.Apply(this, gear, upgrade, () => { var sm = KatanaProp.Stack(this, gear, upgrade, StackCoef); return new KatanaStatDelta { dashDamageMult = KatanaProp.StackMult(r.value, sm) }; });
    }

    public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Random rand) => KatanaUpgradeLedger.Remove(gear, this, upgrade);
}

/// <summary>
/// Labelled as dash distance in the tooltip, while the value is written into dashSpeedMult.
/// </summary>
[Serializable]
// v1.7: +% dash speed (longer dash).
public class UpgradeProperty_KatanaDashDistance : UpgradeProperty
{
    private const float StackCoef = 0f;

    public Range<float> multiplier = new Range<float>(1.15f, 1.25f);

    private KatanaRoll Roll(ref Random rand, UpgradeInstance? u) => KatanaProp.Mult(multiplier, ref rand, u, false);

    public override IEnumerator<StatData> GetStatData(Random rand, IUpgradable gear, UpgradeInstance upgrade)
    {
        var r = Roll(ref rand, upgrade);
        var sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out var count);
        // Label text is given inline here rather than taken from a shared KatanaProp label.
        yield return KatanaProp.MultLine(KatanaLoc.Tr("Дальность рывка", "Dash distance"), r, sm, count);
    }

    public override void Apply(IGear gear, UpgradeInstance upgrade, ref Random rand)
    {
        var r = Roll(ref rand, upgrade);
        KatanaV17.Apply(this, gear, upgrade, () => { var sm = KatanaProp.Stack(this, gear, upgrade, StackCoef); return new KatanaStatDelta { dashSpeedMult = KatanaProp.StackMult(r.value, sm) }; });
    }

    public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Random rand) => KatanaUpgradeLedger.Remove(gear, this, upgrade);
}

/// <summary>
/// Multiplier on the katana's element amount, written into elementAmountMult.
/// </summary>
[Serializable]
// v1.7: +% element application amount (universal booster, recommended with the Edge weapon type).
public class UpgradeProperty_KatanaElementBoost : UpgradeProperty
{
    private const float StackCoef = 0f;

    public Range<float> multiplier = new Range<float>(1.2f, 1.3f);

    private KatanaRoll Roll(ref Random rand, UpgradeInstance? u) => KatanaProp.Mult(multiplier, ref rand, u, false);

    public override IEnumerator<StatData> GetStatData(Random rand, IUpgradable gear, UpgradeInstance upgrade)
    {
        var r = Roll(ref rand, upgrade);
        var sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out var count);
        yield return KatanaProp.MultLine(KatanaProp.LElement, r, sm, count);
        // Both fixed lines are descriptive text only and add no value to the delta.
        yield return KatanaProp.Fixed(KatanaLoc.Tr("Действует на", "Affects"), KatanaLoc.Tr("всю стихию катаны", "every katana element"));
        yield return KatanaProp.Fixed(KatanaLoc.Tr("Рекомендуется", "Best with"), KatanaLoc.Tr("кромка", "an edge"));
    }

    public override void Apply(IGear gear, UpgradeInstance upgrade, ref Random rand)
    {
        var r = Roll(ref rand, upgrade);
        KatanaV17.Apply(this, gear, upgrade, () => { var sm = KatanaProp.Stack(this, gear, upgrade, StackCoef); return new KatanaStatDelta { elementAmountMult = KatanaProp.StackMult(r.value, sm) }; });
    }

    public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Random rand) => KatanaUpgradeLedger.Remove(gear, this, upgrade);
}

/// <summary>
/// Additive movement speed bonus, rolled with Add rather than Mult.
/// </summary>
[Serializable]
// v1.7: +% movement speed.
public class UpgradeProperty_KatanaMoveSpeed : UpgradeProperty
{
    private const float StackCoef = 0f;

    public Range<float> amount = new Range<float>(0.05f, 0.08f);

    private KatanaRoll Roll(ref Random rand, UpgradeInstance? u) => KatanaProp.Add(amount, ref rand, u, false);

    public override IEnumerator<StatData> GetStatData(Random rand, IUpgradable gear, UpgradeInstance upgrade)
    {
        var r = Roll(ref rand, upgrade);
        var sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out var count);
        // FractionLine is used because the value is an added fraction, not a multiplier.
        yield return KatanaProp.FractionLine(KatanaLoc.Tr("Скорость передвижения", "Movement speed"), r, sm, count);
    }

    public override void Apply(IGear gear, UpgradeInstance upgrade, ref Random rand)
    {
        var r = Roll(ref rand, upgrade);
        // StackAdd is used to match the additive roll; the result goes into moveSpeedBonus.
        KatanaV17.Apply(this, gear, upgrade, () => { var sm = KatanaProp.Stack(this, gear, upgrade, StackCoef); return new KatanaStatDelta { moveSpeedBonus = KatanaProp.StackAdd(r.value, sm) }; });
    }

    public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Random rand) => KatanaUpgradeLedger.Remove(gear, this, upgrade);
}

/// <summary>
/// Damage bonus for swings in a short window after a dash, stored as a bonus above 1 rather than as
/// a multiplier.
/// </summary>
[Serializable]
// B2: Counter — damage bonus on swings within a short window after a dash.
public class UpgradeProperty_KatanaCounter : UpgradeProperty
{
    private const float StackCoef = 1f;

    public Range<float> multiplier = new Range<float>(1.4f, 1.6f);

    private KatanaRoll Roll(ref Random rand, UpgradeInstance? u) => KatanaProp.Mult(multiplier, ref rand, u, false);

    public override IEnumerator<StatData> GetStatData(Random rand, IUpgradable gear, UpgradeInstance upgrade)
    {
        var r = Roll(ref rand, upgrade);
        var sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out var count);
        yield return KatanaProp.MultLine(KatanaLoc.Tr("Урон после рывка", "Damage after a dash"), r, sm, count);
        // The 1.5 s window and the rule against stacking with Iaido are text lines only; neither
        // appears in the delta.
        yield return KatanaProp.Fixed(KatanaLoc.Tr("Окно после рывка", "Window after a dash"), KatanaProp.Num(1.5f, 2) + KatanaProp.S);
        yield return KatanaProp.Fixed(KatanaLoc.Tr("С Иайдо", "With Iaido"), KatanaLoc.Tr("не суммируется, действует больший", "doesn't stack, the bigger applies"));
    }

    public override void Apply(IGear gear, UpgradeInstance upgrade, ref Random rand)
    {
        var r = Roll(ref rand, upgrade);
        // Subtracting 1 turns the stacked multiplier into a bonus: a stacked result of 1.5 stores
        // a counterBonus of 0.5.
        KatanaV17.Apply(this, gear, upgrade, () => { var sm = KatanaProp.Stack(this, gear, upgrade, StackCoef); return new KatanaStatDelta { counterBonus = KatanaProp.StackMult(r.value, sm) - 1f }; });
    }

    public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Random rand) => KatanaUpgradeLedger.Remove(gear, this, upgrade);
}

/// <summary>
/// Additive damage reduction while guarding.
/// </summary>
[Serializable]
// v1.7: bonus damage reduction while guarding, up to a cap.
public class UpgradeProperty_KatanaGuard : UpgradeProperty
{
    private const float StackCoef = 1f;

    public Range<float> reduction = new Range<float>(0.07f, 0.1f);

    private KatanaRoll Roll(ref Random rand, UpgradeInstance? u) => KatanaProp.Add(reduction, ref rand, u, false);

    public override IEnumerator<StatData> GetStatData(Random rand, IUpgradable gear, UpgradeInstance upgrade)
    {
        var r = Roll(ref rand, upgrade);
        var sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out var count);
        yield return KatanaProp.ReductionLine(KatanaLoc.Tr("Получаемый урон", "Damage taken"), r, sm, count);
        // The 35% cap is displayed here but is not applied by this class; the delta carries only
        // the stacked reduction.
        yield return KatanaProp.Fixed(KatanaLoc.Tr("Предел снижения", "Reduction cap"), KatanaProp.Pct(0.35f));
    }

    public override void Apply(IGear gear, UpgradeInstance upgrade, ref Random rand)
    {
        var r = Roll(ref rand, upgrade);
        // StackAdd of the rolled fraction goes into guardDamageReduction.
        KatanaV17.Apply(this, gear, upgrade, () => { var sm = KatanaProp.Stack(this, gear, upgrade, StackCoef); return new KatanaStatDelta { guardDamageReduction = KatanaProp.StackAdd(r.value, sm) }; });
    }

    public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Random rand) => KatanaUpgradeLedger.Remove(gear, this, upgrade);
}

/// <summary>
/// Extra damage against enemies below a health threshold, stored as a bonus above 1.
/// </summary>
[Serializable]
// v1.7: deals more damage to enemies below a health threshold (per hit).
public class UpgradeProperty_KatanaExecute : UpgradeProperty
{
    private const float StackCoef = 1f;

    public Range<float> multiplier = new Range<float>(1.25f, 1.35f);

    private KatanaRoll Roll(ref Random rand, UpgradeInstance? u) => KatanaProp.Mult(multiplier, ref rand, u, false);

    public override IEnumerator<StatData> GetStatData(Random rand, IUpgradable gear, UpgradeInstance upgrade)
    {
        var r = Roll(ref rand, upgrade);
        var sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out var count);
        yield return KatanaProp.MultLine(KatanaLoc.Tr("Урон по ослабленным", "Damage to weakened"), r, sm, count);
        // The 30% threshold is a display value only; the delta holds just the bonus.
        yield return KatanaProp.Fixed(KatanaLoc.Tr("Порог здоровья", "Health threshold"), KatanaProp.Pct(0.3f));
    }

    public override void Apply(IGear gear, UpgradeInstance upgrade, ref Random rand)
    {
        var r = Roll(ref rand, upgrade);
        // Same multiplier-to-bonus step as Counter: a stacked 1.3 stores an executeBonus of 0.3.
        KatanaV17.Apply(this, gear, upgrade, () => { var sm = KatanaProp.Stack(this, gear, upgrade, StackCoef); return new KatanaStatDelta { executeBonus = KatanaProp.StackMult(r.value, sm) - 1f }; });
    }

    public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Random rand) => KatanaUpgradeLedger.Remove(gear, this, upgrade);
}

// ---- v1.8.1 / v3.5: ability-linked rolls ----

[Serializable]
// v1.8: refunds a rolled number of seconds of the gear ability cooldown.
public class UpgradeProperty_KatanaAbilityRefund : UpgradeProperty
{
    private const float StackCoef = 1f;

    public Range<float> seconds = new Range<float>(0.6f, 1f);

    private KatanaRoll Roll(ref Random rand, UpgradeInstance? u) => KatanaProp.Add(seconds, ref rand, u, false);

    public override IEnumerator<StatData> GetStatData(Random rand, IUpgradable gear, UpgradeInstance upgrade)
    {
        var r = Roll(ref rand, upgrade);
        var sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out var count);
        // NegAddLine shows the rolled seconds as a reduction, with the seconds unit from
        // KatanaProp.S.
        yield return KatanaProp.NegAddLine(KatanaLoc.Tr("Перезарядка снаряжения", "Ability cooldown"), r, KatanaProp.S, sm, count);
    }

    public override void Apply(IGear gear, UpgradeInstance upgrade, ref Random rand)
    {
        var r = Roll(ref rand, upgrade);
        // Seconds are added through StackAdd into abilityRefundSeconds.
        KatanaV17.Apply(this, gear, upgrade, () => { var sm = KatanaProp.Stack(this, gear, upgrade, StackCoef); return new KatanaStatDelta { abilityRefundSeconds = KatanaProp.StackAdd(r.value, sm) }; });
    }

    public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Random rand) => KatanaUpgradeLedger.Remove(gear, this, upgrade);
}

/// <summary>
/// Attack speed bonus after a finisher, stored as a bonus above 1.
/// </summary>
[Serializable]
// B3: Flow — katana attack speed bonus for the next strikes after a finisher.
public class UpgradeProperty_KatanaFlow : UpgradeProperty
{
    private const float StackCoef = 1f;

    public Range<float> speed = new Range<float>(1.15f, 1.22f);

    private KatanaRoll Roll(ref Random rand, UpgradeInstance? u) => KatanaProp.Mult(speed, ref rand, u, false);

    public override IEnumerator<StatData> GetStatData(Random rand, IUpgradable gear, UpgradeInstance upgrade)
    {
        var r = Roll(ref rand, upgrade);
        var sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out var count);
        yield return KatanaProp.MultLine(KatanaLoc.Tr("Скорость после финишера", "Speed after a finisher"), r, sm, count);
        // The strike count of 2 is text only and is not part of the delta.
        yield return KatanaProp.Fixed(KatanaLoc.Tr("Ударов", "Strikes"), 2.ToString());
    }

    public override void Apply(IGear gear, UpgradeInstance upgrade, ref Random rand)
    {
        var r = Roll(ref rand, upgrade);
        // A stacked multiplier of 1.2 stores a flowSpeedBonus of 0.2.
        KatanaV17.Apply(this, gear, upgrade, () => { var sm = KatanaProp.Stack(this, gear, upgrade, StackCoef); return new KatanaStatDelta { flowSpeedBonus = KatanaProp.StackMult(r.value, sm) - 1f }; });
    }

    public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Random rand) => KatanaUpgradeLedger.Remove(gear, this, upgrade);
}

/// <summary>
/// Flat area damage added to the Wave attack.
/// </summary>
[Serializable]
// v1.8.1: +flat area damage on the katana Wave attack.
public class UpgradeProperty_KatanaShockwave : UpgradeProperty
{
    private const float StackCoef = 1f;

    public Range<float> damage = new Range<float>(40f, 55f);

    private KatanaRoll Roll(ref Random rand, UpgradeInstance? u) => KatanaProp.Add(damage, ref rand, u, false);

    public override IEnumerator<StatData> GetStatData(Random rand, IUpgradable gear, UpgradeInstance upgrade)
    {
        var r = Roll(ref rand, upgrade);
        var sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out var count);
        // ValueLine shows a flat amount with no unit, scaled by the same stack factor Apply uses.
        yield return KatanaProp.ValueLine(KatanaLoc.Tr("Урон волны", "Wave damage"), r, null, sm, count);
        // The 3.5 m radius is text only.
        yield return KatanaProp.Fixed(KatanaLoc.Tr("Радиус волны", "Wave radius"), KatanaProp.Num(3.5f, 2) + KatanaProp.M);
    }

    public override void Apply(IGear gear, UpgradeInstance upgrade, ref Random rand)
    {
        var r = Roll(ref rand, upgrade);
        // The flat damage is stack-scaled through StackAdd into shockwaveDamage.
        KatanaV17.Apply(this, gear, upgrade, () => { var sm = KatanaProp.Stack(this, gear, upgrade, StackCoef); return new KatanaStatDelta { shockwaveDamage = KatanaProp.StackAdd(r.value, sm) }; });
    }

    public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Random rand) => KatanaUpgradeLedger.Remove(gear, this, upgrade);
}

/// <summary>
/// Picks one element and adds a flat amount of it; element and amount come from the same Roll call.
/// </summary>
[Serializable]
// v1.8: rolls one random element (shock/poison/spark/decay), sets the StatDelta element slot, and adds a flat amount.
public class UpgradeProperty_KatanaRandomElement : UpgradeProperty
{
    private const float StackCoef = 1f;

    public Range<float> amount = new Range<float>(2.5f, 3f);

    // v1.9: deterministic & inspectable; equal chance among shock/poison/spark/decay.
    public static EffectType RollElement(ref Random rand) => rand.Next(1, 5) switch
    {
        1 => EffectType.Shock,
        2 => EffectType.Poison,
        3 => EffectType.Spark,
        _ => EffectType.Decay,
    };

    /// <summary>
    /// The element is drawn before the amount, so reordering these two calls changes both the
    /// chosen element and the rolled amount.
    /// </summary>
    private void Roll(ref Random rand, UpgradeInstance? u, out EffectType e, out KatanaRoll a)
    {
        e = RollElement(ref rand);
        a = KatanaProp.Add(amount, ref rand, u, false);
    }

    public override IEnumerator<StatData> GetStatData(Random rand, IUpgradable gear, UpgradeInstance upgrade)
    {
        Roll(ref rand, upgrade, out var e, out var a);
        var sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out var count);
        // The first line names the chosen element; the second shows its amount under that
        // element's name.
        yield return KatanaProp.Fixed(KatanaProp.LElement, KatanaProp.ElementName(e));
        yield return KatanaProp.AddLine(KatanaProp.ElementName(e), a, null, sm, count);
    }

    public override void Apply(IGear gear, UpgradeInstance upgrade, ref Random rand)
    {
        Roll(ref rand, upgrade, out var e, out var a);
        // Sets the element slot together with its stack-scaled flat amount in one delta.
        KatanaV17.Apply(this, gear, upgrade, () => { var sm = KatanaProp.Stack(this, gear, upgrade, StackCoef); return new KatanaStatDelta { element = e, elementAmount = KatanaProp.StackAdd(a.value, sm) }; });
    }

    /// <summary>
    /// The ledger removes the entry by property and upgrade; the element is not re-rolled.
    /// </summary>
    public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Random rand) => KatanaUpgradeLedger.Remove(gear, this, upgrade);
}
