/*
 * Holds the katana's tuning numbers in one mutable object: float multipliers that start at 1,
 * additive bonuses and int counters that start at 0, an EffectType element, and many constants for
 * timings, radii, caps and damage shares. Other code reads and writes the public fields directly.
 * Two read-only properties turn raw multipliers into bounded values. Reset returns every instance
 * field to its starting value so one object can be reused, and leaves the constants as they are.
 */
namespace KatanaMod;

// Plain container of multipliers and card bonuses. Pure value type: no services, no game objects.
internal sealed class KatanaStats
{
    /// <summary>
    /// These seven multipliers start at 1, which leaves a value unchanged when it is multiplied.
    /// Reset writes 1 back to each, not 0.
    /// </summary>
    public float damageMult = 1f;
    public float normalSwingDamageMult = 1f;
    public float finisherDamageMult = 1f;
    public float swingSpeedMult = 1f;
    public float rangeMult = 1f;
    public float dashCooldownMult = 1f;
    public float dashDamageMult = 1f;

    // ---- Mobility cards: Dash launch speed, and ability-driven element intensity. ----
    public float dashSpeedMult = 1f;
    /// <summary>
    /// Like dashSpeedMult, this starts at 1 and Reset restores 1. The weapon-card fields below
    /// start at 0 instead.
    /// </summary>
    public float elementAmountMult = 1f;

    // ---- Weapon cards ----
    public float rangeAddMeters;
    /// <summary>
    /// Fields with no initializer start at 0, 0f or false by C# default, and Reset writes the same
    /// values back. A new object and a reset one therefore match field for field.
    /// </summary>
    public float arcAddDegrees;
    public int whirlwindFinisher;
    public int noFinisherKnockback;
    public int dashExtraCharges;
    public float dashRefundOnDashKill;
    public float dashRefundOnFinisherKill;
    public int dashKillInstantRefund;
    public float issenTrailFraction;
    /// <summary>
    /// A const is fixed at compile time and shared by every instance, so Reset never touches it.
    /// Only the instance fields carry per-run card bonuses.
    /// </summary>
    public const float IaidoIdleSeconds = 1.5f;
    /// <summary>
    /// With no initializer, a new object holds the enum's zero value, but Reset assigns
    /// EffectType.None explicitly. The strength is kept separately in elementAmount, which is reset
    /// to 0.
    /// </summary>
    public EffectType element;
    public float elementAmount;
    public const float ExecuteThreshold = 0.3f;
    public float iaidoBonus;
    public int harvestChunks;
    public float rhythmBonusPerStack;
    public const int RhythmMaxStacks = 5;
    public const float RhythmStackSeconds = 3f;
    public const float EchoDelay = 0.15f;
    public const float EchoElementMult = 0.5f;
    public float echoFraction;
    public const float FinisherElementMult = 1.8f;
    public const float DashElementMult = 2f;
    public int lightningRod;
    public const float LightningRadius = 6f;
    public int lightningTargets;
    public float lightningDamageFraction;
    public float executeBonus;
    public float healOnKill;
    public int thousandCuts;
    public const int ThousandCutsMax = 8;
    public const float ThousandCutsMarkSeconds = 4f;
    public float thousandCutsBurstDamage;
    public int thousandCutsChain;
    public const float ThousandCutsChainRadius = 5f;
    public int muramasa;
    public float muramasaMissDamage;
    public float muramasaDecayBelowHalf;
    public float muramasaRegen;
    public const int MuramasaMaxStacks = 5;
    public const float MuramasaStackSeconds = 6f;
    public const float MuramasaStackDecay = 1f;
    public const float CryoShatterBonus = 3.2f;
    public const float IssenTrailDelay = 0.6f;
    public const float MuramasaLowHealth = 0.35f;

    // ---- Movement cards ----
    public float moveSpeedBonus;
    public float counterBonus;
    public float guardDamageReduction;
    public const float CounterWindow = 1.5f;
    public const float GuardReductionCap = 0.35f;

    // ---- Ability cards ----
    public float abilityRefundSeconds;
    public float flowSpeedBonus;
    public float shockwaveDamage;
    public float killSpeedPerStack;
    public float precisionDashRefund;
    public const int FlowSwings = 2;
    public const float ShockwaveRadius = 3.5f;
    public const float ShockwaveKnockback = 6f;
    public const int KillSpeedMaxStacks = 5;
    public const float KillSpeedSeconds = 4f;

    // ---- Signature cards ----
    public const int JudgmentTicks = 10;
    public const float JudgmentDuration = 0.5f;
    public const float JudgmentFinalDelay = 0.12f;
    public const float JudgmentRadius = 2.5f;
    public const float JudgmentTickShare = 0.05f;
    public const float JudgmentFinalShare = 0.5f;
    public const float JudgmentTotalShare = 1f;
    public const float JudgmentTickElement = 0.3f;
    public float kaitenFraction;
    public float resonanceBonus;
    public int finisherOnKill;
    public float raijinDamage;
    public int raijinTurbo;
    public float crescentFraction;
    public int crescentTurbo;
    public float chaosAmount;
    public const float ResonanceSpreadAmount = 3f;
    public const float ResonanceSpreadRadius = 7f;
    public const float ResonanceHopShare = 0.6f;
    public const float ResonanceSaturation = 0.7f;
    public const float FinisherOnKillCooldown = 1f;
    public const float RaijinRadius = 4f;
    public const float CrescentRange = 20f;
    public const float CrescentSpeed = 36f;
    public const float CrescentRadius = 0.9f;
    public const float CrescentFinisherWidth = 1.5f;
    public const float CrescentFinisherDamage = 1.3f;

    // ---- Refund caps ----
    public const float AbilityRefundCooldown = 0.5f;
    public const float KillRefundCapDefault = 1.2f;
    public const float DashSelfRefundCap = 0.6f;
    public const int WindStepMaxKills = 2;

    // ---- Parry ----
    public int parry;
    public float parryDamageFraction;
    public const float ParryStanceMinTime = 0.25f;
    public const float ParryPerfectWindow = 0.2f;
    public const float ParryPerfectDamageMult = 2f;
    public const float ParryGaugeBase = 100f;
    public const float ParryGaugeGhostBonus = 0.5f;
    public const float ParryGaugeDrain = 40f;
    public const float ParryGaugeEntryFee = 10f;
    public const float ParryGaugeRapidWindow = 0.6f;
    public const int ParryGaugeRapidMaxSteps = 2;
    public const float ParryGaugeReRaiseDelay = 0.25f;
    public const float ParryGaugeParryCost = 8f;
    public const float ParryGaugePerfectRefund = 10f;
    public const float ParryGaugeRefillDelay = 0.12f;
    public const float ParryGaugeRefillTime = 3f;
    public const float ParryGaugeRefillSpeedMax = 3f;
    public const float ParryGaugeRefillSpeedMin = 0.5f;
    public const float ParryGaugeBreakDelay = 0.4f;
    public const float ParryGaugeBreakThreshold = 30f;
    public const float ParryGaugePerCharge = 50f;
    public const float ParryGaugePerRefundSecond = 8.333333f;
    public const float ParryStanceHalfArc = 55f;
    public const float ParryStanceReach = 3.2f;
    public const float ParryStanceCloseRadius = 0.5f;
    public const int ParryStanceBurst = 6;
    public const float ParryStanceRate = 8f;
    public const float ParryStanceMoveMult = 0.6f;
    public const float ParryStanceFrontReduction = 0.5f;
    public const float ParryStanceDamageHalfArc = 65f;
    public const float ParryRiposteRange = 40f;

    // ---- Runtime state ----
    public float runtimeDamageMult = 1f;
    /// <summary>
    /// Runtime fields sit apart from the card bonuses, but Reset still restores them: the damage
    /// multiplier to 1 and the precision flag to false.
    /// </summary>
    public bool runtimePrecision;

    public float EffectiveDashCooldownMult
    {
        // Floors the raw multiplier at 0.15, the value of EchoDelay, with no upper bound. For
        // example, a dashCooldownMult of 0.1 yields 0.15, while 0.8 or 2.5 pass through unchanged.
        get { return UnityEngine.Mathf.Max(EchoDelay, dashCooldownMult); }
    }
    public float EffectiveSwingSpeedMult
    {
        // Bounds the swing-speed multiplier to the range 0.3 to 3. For example, a raw 4.2 yields
        // 3, a raw 0.1 yields 0.3, and 1.4 is returned as is; the raw field itself keeps its
        // value.
        get { return UnityEngine.Mathf.Clamp(swingSpeedMult, 0.3f, 3f); }
    }

    public void Reset()
    {
        // Chained assignment gives every name in the chain the value on the right. Here all five
        // multipliers become 1f in one statement.
        damageMult = normalSwingDamageMult = finisherDamageMult = swingSpeedMult = rangeMult = 1f;
        dashCooldownMult = dashDamageMult = 1f;
        rangeAddMeters = arcAddDegrees = 0f;
        // Checked against the declarations, these statements cover every instance field in the
        // class. A field added to the class must also be added here, or it keeps its old value
        // across resets.
        whirlwindFinisher = noFinisherKnockback = dashExtraCharges = dashKillInstantRefund = 0;
        dashRefundOnDashKill = dashRefundOnFinisherKill = issenTrailFraction = 0f;
        element = EffectType.None;
        elementAmount = 0f;
        iaidoBonus = rhythmBonusPerStack = echoFraction = lightningDamageFraction = executeBonus = healOnKill = 0f;
        harvestChunks = lightningRod = lightningTargets = thousandCuts = thousandCutsChain = muramasa = 0;
        thousandCutsBurstDamage = muramasaMissDamage = muramasaDecayBelowHalf = muramasaRegen = 0f;
        // These two multipliers are grouped apart from the zeroed bonuses because their neutral
        // value is 1, not 0.
        dashSpeedMult = elementAmountMult = 1f;
        moveSpeedBonus = counterBonus = guardDamageReduction = abilityRefundSeconds = flowSpeedBonus = shockwaveDamage = 0f;
        killSpeedPerStack = precisionDashRefund = kaitenFraction = resonanceBonus = raijinDamage = crescentFraction = chaosAmount = 0f;
        finisherOnKill = raijinTurbo = crescentTurbo = parry = 0;
        parryDamageFraction = 0f;
        runtimeDamageMult = 1f;
        runtimePrecision = false;
    }
}
