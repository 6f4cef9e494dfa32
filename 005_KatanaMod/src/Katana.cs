/*
 * Katana upgrade properties roll their values from seeded ranges that the upgrade's pattern size
 * rescales. Each one records the result as a KatanaStatDelta in a per-KatanaStats ledger, and the
 * delta folds into the stats by multiplying the fields that default to one and adding the rest.
 * Applying the same property and instance again replaces its delta and rebuilds the stats.
 * Removing an upgrade drops its entry and replays the remaining deltas onto freshly reset stats.
 * GetStatData draws in the same order as Apply, so the preview rows line up with the applied
 * values. KatanaProp holds the shared roll, stacking and display-line helpers, and failures are
 * swallowed and reported once through KatanaUpgradeLedger.LogOnce.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace KatanaMod
{
    /// <summary>
    /// One upgrade's change to KatanaStats. Every field starts at the neutral value for how ApplyTo
    /// folds it (1 for multiplied fields, 0 for added ones), so a delta only changes the fields an
    /// upgrade sets.
    /// </summary>
    internal sealed class KatanaStatDelta
    {
        /// <summary>
        /// Fields initialised to 1f are multiplied into the stats, and the rest of the floats are
        /// added.
        /// </summary>
        public float damageMult = 1f;
        public float normalSwingDamageMult = 1f;
        public float finisherDamageMult = 1f;
        public float swingSpeedMult = 1f;
        public float rangeMult = 1f;
        public float rangeAddMeters;
        public float arcAddDegrees;
        public float dashCooldownMult = 1f;
        public float dashRefundOnDashKill;
        public float dashRefundOnFinisherKill;
        public float dashDamageMult = 1f;
        public float dashSpeedMult = 1f;
        public float issenTrailFraction;
        public float elementAmount;
        public float elementAmountMult = 1f;
        public float iaidoBonus;
        public float rhythmBonusPerStack;
        public float echoFraction;
        public float lightningDamageFraction;
        public float thousandCutsBurstDamage;
        public float muramasaMissDamage;
        public float muramasaDecayBelowHalf;
        public float executeBonus;
        public float moveSpeedBonus;
        public float counterBonus;
        public float guardDamageReduction;
        public float abilityRefundSeconds;
        public float flowSpeedBonus;
        public float shockwaveDamage;
        public float killSpeedPerStack;
        public float precisionDashRefund;
        public float kaitenFraction;
        public float resonanceBonus;
        public float raijinDamage;
        public float crescentFraction;
        public float chaosAmount;
        public float parryDamageFraction;
        /// <summary>
        /// This int sits among the floats but is summed like the other int fields.
        /// </summary>
        public int parry;
        public float muramasaRegen;

        /// <summary>
        /// Int fields are summed, so two upgrades that each grant 1 give a total of 2.
        /// </summary>
        public int whirlwindFinisher;
        public int noFinisherKnockback;
        public int dashExtraCharges;
        public int dashKillInstantRefund;
        public int harvestChunks;
        public int lightningRod;
        public int lightningTargets;
        public int thousandCuts;
        public int thousandCutsChain;
        public int muramasa;
        public int finisherOnKill;
        public int raijinTurbo;
        public int crescentTurbo;
        /// <summary>
        /// EffectType.None leaves the stats' element alone. Otherwise this element replaces the
        /// current one.
        /// </summary>
        public EffectType element;

        /// <summary>
        /// Products and sums give the same total in any order, so only the element depends on the
        /// order of deltas. Example: damageMult deltas of 1.1 and 1.2 give 1.32 either way, while
        /// the last non-None element applied wins.
        /// </summary>
        public void ApplyTo(KatanaStats s)
        {
            s.damageMult *= damageMult;
            s.normalSwingDamageMult *= normalSwingDamageMult;
            s.finisherDamageMult *= finisherDamageMult;
            s.swingSpeedMult *= swingSpeedMult;
            s.rangeMult *= rangeMult;
            s.rangeAddMeters += rangeAddMeters;
            s.arcAddDegrees += arcAddDegrees;
            s.dashCooldownMult *= dashCooldownMult;
            s.dashRefundOnDashKill += dashRefundOnDashKill;
            s.dashRefundOnFinisherKill += dashRefundOnFinisherKill;
            s.dashDamageMult *= dashDamageMult;
            s.dashSpeedMult *= dashSpeedMult;
            s.issenTrailFraction += issenTrailFraction;
            s.elementAmount += elementAmount;
            s.elementAmountMult *= elementAmountMult;
            s.iaidoBonus += iaidoBonus;
            s.rhythmBonusPerStack += rhythmBonusPerStack;
            s.echoFraction += echoFraction;
            s.lightningDamageFraction += lightningDamageFraction;
            s.thousandCutsBurstDamage += thousandCutsBurstDamage;
            s.muramasaMissDamage += muramasaMissDamage;
            s.muramasaDecayBelowHalf += muramasaDecayBelowHalf;
            s.executeBonus += executeBonus;
            s.moveSpeedBonus += moveSpeedBonus;
            s.counterBonus += counterBonus;
            s.guardDamageReduction += guardDamageReduction;
            s.abilityRefundSeconds += abilityRefundSeconds;
            s.flowSpeedBonus += flowSpeedBonus;
            s.shockwaveDamage += shockwaveDamage;
            s.killSpeedPerStack += killSpeedPerStack;
            s.precisionDashRefund += precisionDashRefund;
            s.kaitenFraction += kaitenFraction;
            s.resonanceBonus += resonanceBonus;
            s.raijinDamage += raijinDamage;
            s.crescentFraction += crescentFraction;
            s.chaosAmount += chaosAmount;

            s.whirlwindFinisher += whirlwindFinisher;
            s.noFinisherKnockback += noFinisherKnockback;
            s.dashExtraCharges += dashExtraCharges;
            s.dashKillInstantRefund += dashKillInstantRefund;
            s.harvestChunks += harvestChunks;
            s.lightningRod += lightningRod;
            s.lightningTargets += lightningTargets;
            s.thousandCuts += thousandCuts;
            s.thousandCutsChain += thousandCutsChain;
            s.muramasa += muramasa;
            s.finisherOnKill += finisherOnKill;
            s.raijinTurbo += raijinTurbo;
            s.crescentTurbo += crescentTurbo;
            s.parry += parry;
            s.parryDamageFraction += parryDamageFraction;
            s.muramasaRegen += muramasaRegen;
            // The element is overwritten rather than combined, which makes it the one field where
            // a later delta hides an earlier one.
            if (element != EffectType.None) s.element = element;
        }
    }

    /// <summary>
    /// Tracks which upgrade deltas are folded into each KatanaStats object, so one upgrade can be
    /// replaced or removed without recomputing the others from their sources.
    /// </summary>
    internal static class KatanaUpgradeLedger
    {
        /// <summary>
        /// Pairs a property and an instance with the delta they produced. The pair is the key that
        /// Find matches on.
        /// </summary>
        private sealed class Entry
        {
            public UpgradeProperty property;
            public UpgradeInstance instance;
            public KatanaStatDelta delta;
        }

        /// <summary>
        /// Lists are keyed by KatanaStats object identity. The weak table does not keep a stats
        /// object alive, and its list is released together with it.
        /// </summary>
        private static readonly ConditionalWeakTable<KatanaStats, List<Entry>> ledgers =
            new ConditionalWeakTable<KatanaStats, List<Entry>>();

        /// <summary>
        /// A single flag shared by every LogOnce caller, so after the first error anywhere in these
        /// helpers all later ones are silent.
        /// </summary>
        private static bool loggedError;

        /// <summary>Optional resolver for the KatanaStats of gear that the
        /// KatanaBehaviour lookup doesn't cover; tried first.</summary>
        internal static Func<IGear, KatanaStats> ScratchResolver;

        /// <summary>
        /// Forgets all recorded deltas for these stats but leaves the stat values as they are. Null
        /// or unknown stats do nothing.
        /// </summary>
        public static void Clear(KatanaStats stats)
        {
            try
            {
                List<Entry> list;
                if (stats != null && ledgers.TryGetValue(stats, out list)) list.Clear();
            }
            catch (Exception ex) { LogOnce("Clear", ex); }
        }

        /// <summary>
        /// Finds the KatanaStats behind a gear. The optional resolver is asked first, and the
        /// KatanaBehaviour attached to a Gun is the fallback. Returns false for other gear, for
        /// gear without a behaviour, or on an exception.
        /// </summary>
        public static bool TryGetStats(IGear gear, out KatanaStats stats)
        {
            stats = null;
            try
            {
                var resolver = ScratchResolver;
                // A resolver that returns null falls through to the Gun lookup instead of ending
                // the search.
                if (resolver != null && (stats = resolver(gear)) != null) return true;
                var g = gear as Gun;
                if (g != null && g != null && KatanaBehaviour.TryGet(g, out var b) && b != null)
                {
                    stats = b.Stats;
                    return stats != null;
                }
            }
            catch (Exception ex) { LogOnce("TryGetStats", ex); }
            return false;
        }

        /// <summary>
        /// A new property and instance pair is applied incrementally on top of the current stats. A
        /// pair already in the ledger has its delta swapped and the stats rebuilt, because the old
        /// delta cannot be divided or subtracted back out in place. A null delta or unresolvable
        /// gear is a no-op.
        /// </summary>
        public static void Apply(IGear gear, UpgradeProperty property, UpgradeInstance instance, KatanaStatDelta delta)
        {
            try
            {
                KatanaStats s;
                if (delta == null || !TryGetStats(gear, out s)) return;
                var list = ledgers.GetOrCreateValue(s);
                int i = Find(list, property, instance);
                // Applying the same pair again, for example with a new roll, replaces its delta
                // instead of stacking it twice.
                if (i >= 0)
                {
                    list[i].delta = delta;
                    Rebuild(s, list);
                }
                else
                {
                    list.Add(new Entry { property = property, instance = instance, delta = delta });
                    // Only the new delta is folded in. The earlier entries are already reflected
                    // in the stats.
                    delta.ApplyTo(s);
                }
                // The null-conditional keeps a null property from throwing while logging.
                KatanaPlugin.Verbose("[Katana] upgrade property " + property?.GetType().Name + " applied");
            }
            catch (Exception ex) { LogOnce("Apply", ex); }
        }

        /// <summary>
        /// Unknown gear, stats without a ledger and pairs that were never applied all return
        /// without touching the stats.
        /// </summary>
        public static void Remove(IGear gear, UpgradeProperty property, UpgradeInstance instance)
        {
            try
            {
                KatanaStats s;
                if (!TryGetStats(gear, out s)) return;
                List<Entry> list;
                if (!ledgers.TryGetValue(s, out list)) return;
                int i = Find(list, property, instance);
                if (i < 0) return;
                list.RemoveAt(i);
                // Rebuilding from Reset is the only way to take one delta's product and sum
                // contributions back out.
                Rebuild(s, list);
            }
            catch (Exception ex) { LogOnce("Remove", ex); }
        }

        /// <summary>
        /// Matches the first entry by reference equality on both the property and the instance.
        /// Returns -1 if there is none.
        /// </summary>
        private static int Find(List<Entry> list, UpgradeProperty property, UpgradeInstance instance)
        {
            for (int i = 0; i < list.Count; i++)
                if (list[i].property == property && list[i].instance == instance) return i;
            return -1;
        }

        /// <summary>
        /// Rebuilds the stats from defaults plus every remaining delta in ledger order.
        /// </summary>
        private static void Rebuild(KatanaStats s, List<Entry> list)
        {
            // These two runtime values are not part of any delta, so they are saved across Reset
            // and restored.
            float dmg = s.runtimeDamageMult;
            bool precision = s.runtimePrecision;
            s.Reset();
            s.runtimeDamageMult = dmg;
            s.runtimePrecision = precision;
            for (int i = 0; i < list.Count; i++)
            {
                // Each entry has its own try, so one failing delta is logged and skipped while the
                // rest still apply.
                try { list[i].delta?.ApplyTo(s); }
                catch (Exception ex) { LogOnce("Rebuild", ex); }
            }
        }

        /// <summary>
        /// Reports only the first failure. Every later call returns at once because loggedError
        /// never resets.
        /// </summary>
        public static void LogOnce(string where, Exception ex)
        {
            if (loggedError) return;
            loggedError = true;
            KatanaPlugin.Logger?.LogError($"[KatanaUpgradeProperties] {where} failed (further errors suppressed): {ex}");
        }
    }

    /// <summary>
    /// Shared helpers for the upgrade properties: rolling with pattern-size scaling, stacking
    /// reduction, localisation and building StatData rows.
    /// </summary>
    internal static class KatanaProp
    {
        /// <summary>
        /// Rescales the range for the instance's pattern size, then draws one value. That draw
        /// advances rand, so callers must roll in a fixed order. If rescaling throws, the unscaled
        /// range is used.
        /// </summary>
        public static KatanaRoll Mult(Range<float> range, ref Pigeon.Math.Random rand, UpgradeInstance u, bool lowerIsBetter = false)
        {
            var r = range;
            try { r = UpgradeProperty.ModifyOneBasedMultiplierFromPatternSizeSmart(range, u, out _, lowerIsBetter); }
            catch (Exception ex) { r = range; KatanaUpgradeLedger.LogOnce("pattern size (mult)", ex); }
            // With lowerIsBetter the boost is MinIsBetter so that boosting favours the low end.
            // Otherwise the default boost is used.
            BoostParams boost = lowerIsBetter ? BoostParams.MinIsBetter : default;
            float value = r.GetValue(ref rand, u, boost);
            return new KatanaRoll { value = value, range = r, boost = boost, ratio = Ratio(u) };
        }

        /// <summary>
        /// Same as Mult, but the range is rescaled as an additive value rather than a one-based
        /// multiplier.
        /// </summary>
        public static KatanaRoll Add(Range<float> range, ref Pigeon.Math.Random rand, UpgradeInstance u, bool lowerIsBetter = false)
        {
            var r = range;
            try { r = UpgradeProperty.ModifyAdditiveRangeFromPatternSize(range, u, out _, lowerIsBetter); }
            catch (Exception ex) { r = range; KatanaUpgradeLedger.LogOnce("pattern size (add)", ex); }
            BoostParams boost = lowerIsBetter ? BoostParams.MinIsBetter : default;
            float value = r.GetValue(ref rand, u, boost);
            return new KatanaRoll { value = value, range = r, boost = boost, ratio = Ratio(u) };
        }

        /// <summary>
        /// No random draw happens here, so rand is not advanced. The value is the scaled range's
        /// min and is marked as not boostable.
        /// </summary>
        public static KatanaRoll FixedMult(float value, UpgradeInstance u, bool lowerIsBetter = false)
        {
            var r = new Range<float>(value, value);
            try { r = UpgradeProperty.ModifyOneBasedMultiplierFromPatternSizeSmart(r, u, out _, lowerIsBetter); }
            catch (Exception ex) { r = new Range<float>(value, value); KatanaUpgradeLedger.LogOnce("pattern size (fixed)", ex); }
            return new KatanaRoll { value = r.min, range = r, boost = BoostParams.CannotBoost, ratio = Ratio(u) };
        }

        /// <summary>
        /// The additive counterpart of FixedMult, with lowerIsBetter always false.
        /// </summary>
        public static KatanaRoll FixedAdd(float value, UpgradeInstance u)
        {
            var r = new Range<float>(value, value);
            try { r = UpgradeProperty.ModifyAdditiveRangeFromPatternSize(r, u, out _, false); }
            catch (Exception ex) { r = new Range<float>(value, value); KatanaUpgradeLedger.LogOnce("pattern size (fixed add)", ex); }
            return new KatanaRoll { value = r.min, range = r, boost = BoostParams.CannotBoost, ratio = Ratio(u) };
        }

        /// <summary>
        /// A null instance or a failing lookup gives a ratio of 1.
        /// </summary>
        public static float Ratio(UpgradeInstance u)
        {
            try { return u == null ? 1f : UpgradeProperty.GetPatternSizeRatio(u, false); } catch { return 1f; }
        }

        public static bool IsTurbo(UpgradeInstance u)
        {
            try { return u != null && u.IsTurbocharged; } catch { return false; }
        }

        /// <summary>
        /// The stacking divisor for this property on this gear. A coefficient of 0 or less, or any
        /// null argument, gives 1, meaning no reduction. Results are floored at 1 so that dividing
        /// by them never increases a bonus.
        /// </summary>
        public static float Stack(UpgradeProperty p, IUpgradable gear, UpgradeInstance u, float coef)
        {
            if (coef <= 0f || p == null || gear == null || u == null) return 1f;
            try { return Mathf.Max(1f, p.GetStackingModifier(gear, u, coef)); }
            catch (Exception ex) { KatanaUpgradeLedger.LogOnce("stacking", ex); return 1f; }
        }

        /// <summary>
        /// Returns the reciprocal of the stacking divisor for display, together with the stack
        /// count. On failure it returns 1 with a count of 0.
        /// </summary>
        public static float StackDisplay(UpgradeProperty p, IUpgradable gear, UpgradeInstance u, float coef, out int count)
        {
            count = 0;
            if (coef <= 0f || p == null || gear == null || u == null) return 1f;
            try { return 1f / Mathf.Max(1f, p.GetStackingModifier(gear, u, coef, true, ref count)); }
            catch { count = 0; return 1f; }
        }

        /// <summary>
        /// StackMult divides only the part of a multiplier away from 1. With mod 2, a multiplier of
        /// 1.2 becomes 1.1 and 0.9 becomes 0.95. StackAdd divides the whole additive value, so 0.8
        /// becomes 0.4.
        /// </summary>
        public static float StackMult(float m, float mod) => mod != 1f ? 1f + (m - 1f) / mod : m;
        public static float StackAdd(float v, float mod) => mod != 1f ? v / mod : v;

        /// <summary>
        /// The game's own text block for the key when it fits the mod's language,
        /// otherwise the mod's Russian or English string.
        /// </summary>
        public static string Tb(string key, string ru, string en)
        {
            // Game text is tried only when the game's language index matches the mod's selected
            // language.
            if (VanillaTextFits)
            {
                try
                {
                    var t = TextBlocks.GetString(key);
                    // An empty result, or one equal to the key itself, counts as no text found and
                    // falls back to the mod string.
                    if (!string.IsNullOrEmpty(t) && t != key) return t;
                }
                catch { /* keep the selected mod language */ }
            }
            return KatanaLoc.Ru ? ru : en;
        }

        /// <summary>The game's own text is used only when the game's language
        /// matches the mod's selected language.</summary>
        public static bool VanillaTextFits
        {
            get
            {
                int l = KatanaLoc.GameLanguageIndex;
                return KatanaLoc.Ru ? l == 4
                                    : l == 0;
            }
        }

        /// <summary>
        /// If the game formatter throws, the fallback prints up to two decimals (1.5 gives "1.5")
        /// and ignores digits.
        /// </summary>
        public static string Num(float v, int digits = 2)
        {
            try { return StatData.GetValueString(OverrideType.Fixed, v, digits); }
            catch { return v.ToString("0.##"); }
        }

        /// <summary>
        /// Falls back to the plain value format when the range format throws.
        /// </summary>
        private static string RangeStr(OverrideType t, float v)
        {
            try { return StatData.GetRangeValueString(t, v); }
            catch { return StatData.GetValueString(t, v); }
        }

        /// <summary>
        /// Builds a multiplier row with the rolled value and both range bounds, then applies the
        /// stacking multiplier and count, then the pattern ratio.
        /// </summary>
        public static StatData MultLine(string label, KatanaRoll r, float stackMult = 1f, int count = 0)
        {
            var d = new StatData(label,
                StatData.GetValueString(OverrideType.Mult, r.value),
                RangeStr(OverrideType.Mult, r.range.min),
                RangeStr(OverrideType.Mult, r.range.max),
                OverrideType.Mult, StatData.LabelType.Normal, r.boost);
            d = d.WithMultiplier(stackMult, count);
            return d.WithPatternRatio(r.ratio, false);
        }

        // Shows a fractional bonus as the multiplier 1 + fraction.
        public static StatData FractionLine(string label, KatanaRoll r, float stackMult = 1f, int count = 0)
        {
            // Example: a value of 0.25 rolled from 0.2..0.3 is shown as the multiplier 1.25, with
            // bounds 1.2 and 1.3.
            var d = new StatData(label,
                StatData.GetValueString(OverrideType.Mult, 1f + r.value),
                RangeStr(OverrideType.Mult, 1f + r.range.min),
                RangeStr(OverrideType.Mult, 1f + r.range.max),
                OverrideType.Mult, StatData.LabelType.Normal, r.boost);
            d = d.WithMultiplier(stackMult, count);
            return d.WithPatternRatio(r.ratio, false);
        }

        public static StatData ShareLine(string label, KatanaRoll r, float stackMult = 1f, int count = 0)
        {
            // Shown as percentages of the raw fraction, so 0.35 is shown as 35 percent. The row
            // type is Fixed rather than Mult.
            var d = new StatData(label, Pct(r.value), Pct(r.range.min), Pct(r.range.max),
                OverrideType.Fixed, StatData.LabelType.Normal, r.boost);
            d = d.WithMultiplier(stackMult, count);
            return d.WithPatternRatio(r.ratio, false);
        }

        public static StatData AddLine(string label, KatanaRoll r, string suffix = null, float stackMult = 1f, int count = 0)
        {
            // The suffix is appended to the value and both bounds. A null suffix adds nothing.
            var d = new StatData(label,
                StatData.GetValueString(OverrideType.Add, r.value) + suffix,
                RangeStr(OverrideType.Add, r.range.min) + suffix,
                RangeStr(OverrideType.Add, r.range.max) + suffix,
                OverrideType.Add, StatData.LabelType.Normal, r.boost);
            d = d.WithMultiplier(stackMult, count);
            return d.WithPatternRatio(r.ratio, false);
        }

        public static StatData ValueLine(string label, KatanaRoll r, string suffix = null, float stackMult = 1f, int count = 0)
        {
            // Like AddLine, but the value uses Num and the row type is Fixed, so no sign is
            // implied.
            var d = new StatData(label,
                Num(r.value) + suffix,
                RangeStr(OverrideType.Fixed, r.range.min) + suffix,
                RangeStr(OverrideType.Fixed, r.range.max) + suffix,
                OverrideType.Fixed, StatData.LabelType.Normal, r.boost);
            d = d.WithMultiplier(stackMult, count);
            return d.WithPatternRatio(r.ratio, false);
        }

        /// <summary>
        /// A label and a preformatted value with no range, marked as not boostable.
        /// </summary>
        public static StatData Fixed(string label, string value)
            => new StatData(label, value, OverrideType.Fixed, StatData.LabelType.Normal, BoostParams.CannotBoost);
        public static StatData Text(string text) => new StatData(text);

        /// <summary>
        /// Scales the fraction by 100 and asks Num for zero digits.
        /// </summary>
        public static string Pct(float f) => Num(f * 100f, 0) + "%";

        /// <summary>
        /// Uses the game's coloured effect name when game text fits. Otherwise it returns a
        /// built-in coloured name, or a generic label for any other effect.
        /// </summary>
        public static string ElementName(EffectType e)
        {
            if (VanillaTextFits)
            {
                try
                {
                    var g = Global.GetEffect(e);
                    if (!string.IsNullOrEmpty(g?.ColoredEffectName)) return g.ColoredEffectName;
                }
                catch { /* keep our own name */ }
            }
            bool ru = KatanaLoc.Ru;
            switch (e)
            {
                case EffectType.Fire: return ru ? "<color=#FF642A>Огонь</color>" : "<color=#FF642A>Fire</color>";
                case EffectType.Shock: return ru ? "<color=#6BD7FF>Ток</color>" : "<color=#6BD7FF>Shock</color>";
                case EffectType.Acid: return ru ? "<color=#91E915>Кислота</color>" : "<color=#91E915>Acid</color>";
                case EffectType.Decay: return ru ? "<color=#D78FFF>Распад</color>" : "<color=#D78FFF>Decay</color>";
                case EffectType.Cryo: return ru ? "<color=#6B89FF>Крио</color>" : "<color=#6B89FF>Cryo</color>";
                default: return ru ? "Стихия" : "Element";
            }
        }
        /// <summary>
        /// These labels are re-evaluated on every access, so they follow a language change without
        /// caching. Only Damage and Element try the game's text blocks.
        /// </summary>
        public static string LDamage => Tb("damage", "Урон", "Damage");
        public static string LSwingSpeed => KatanaLoc.Tr("Скорость ударов", "Swing speed");
        public static string LNormalSwingDamage => KatanaLoc.Tr("Урон обычных ударов", "Strike damage");
        public static string LDashCooldown => KatanaLoc.Tr("Перезарядка рывка", "Dash cooldown");
        public static string LDashDamage => KatanaLoc.Tr("Урон рывка", "Dash damage");
        public static string LReach => KatanaLoc.Tr("Дальность удара", "Reach");
        public static string LElement => Tb("element", "Стихия", "Element");
        public static string LFinisherDamage => KatanaLoc.Tr("Урон финишера", "Finisher damage");
        public static string LMaxStacks => KatanaLoc.Tr("Макс. зарядов", "Max stacks");
        public static string M => KatanaLoc.Meters;
        public static string S => KatanaLoc.Seconds;

        /// <summary>Shows a reduction coefficient as 1 - value, with the range
        /// bounds and the boost direction flipped to match.</summary>
        public static StatData ReductionLine(string label, KatanaRoll r, float stackMult = 1f, int count = 0)
        {
            // The displayed value is 1 minus the raw value, so a higher raw value shows lower.
            // Flipping minIsBetter keeps the boost direction matched to the shown number.
            var boost = new BoostParams
            {
                cannotBeBoosted = r.boost.cannotBeBoosted,
                minIsBetter = !r.boost.minIsBetter
            };
            // Example: a value of 0.2 from 0.1..0.3 is shown as 0.8, with min 0.7 taken from the
            // raw max and max 0.9 from the raw min, so the shown min is still the smaller number.
            var d = new StatData(label,
                StatData.GetValueString(OverrideType.Mult, 1f - r.value),
                RangeStr(OverrideType.Mult, 1f - r.range.max),
                RangeStr(OverrideType.Mult, 1f - r.range.min),
                OverrideType.Mult, StatData.LabelType.Normal, boost);
            d = d.WithMultiplier(stackMult, count);
            return d.WithPatternRatio(r.ratio, false);
        }

        /// <summary>Shows a negative additive value (e.g. a max-stack loss) as its own
        /// value - "-1 stack" instead of the raw "+-1".</summary>
        public static StatData NegAddLine(string label, KatanaRoll r, string suffix = null,
            float stackMult = 1f, int count = 0)
        {
            // Each of the value and bounds is negated before formatting. The boost is passed
            // through unchanged.
            var d = new StatData(label,
                StatData.GetValueString(OverrideType.Add, -r.value) + suffix,
                RangeStr(OverrideType.Add, -r.range.min) + suffix,
                RangeStr(OverrideType.Add, -r.range.max) + suffix,
                OverrideType.Add, StatData.LabelType.Normal, r.boost);
            d = d.WithMultiplier(stackMult, count);
            return d.WithPatternRatio(r.ratio, false);
        }
    }

    /// <summary>+8..16% katana damage.</summary>
    [Serializable]
    public class UpgradeProperty_KatanaDamage : UpgradeProperty
    {
        /// <summary>
        /// A one-based damage multiplier range, rescaled by pattern size when rolled.
        /// </summary>
        public Range<float> multiplier = new Range<float>(1.08f, 1.16f);
        /// <summary>
        /// A coefficient of 0 makes Stack return 1 and StackDisplay return 1 with a count of 0, so
        /// repeated copies are not reduced.
        /// </summary>
        private const float StackCoef = 0f; // bare slashes are never stackable

        private KatanaRoll Roll(ref Pigeon.Math.Random rand, UpgradeInstance u)
            => KatanaProp.Mult(multiplier, ref rand, u);

        /// <summary>
        /// rand is passed by value here, so the preview draws from a copy and does not advance the
        /// caller's generator.
        /// </summary>
        public override IEnumerator<StatData> GetStatData(Pigeon.Math.Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            var r = Roll(ref rand, upgrade);
            float sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out int c);
            yield return KatanaProp.MultLine(KatanaProp.LDamage, r, sm, c);
        }

        public override void Apply(IGear gear, UpgradeInstance upgrade, ref Pigeon.Math.Random rand)
        {
            try
            {
                // Non-katana gear returns before rolling, so rand is left unadvanced for it.
                if (!KatanaUpgradeLedger.TryGetStats(gear, out _)) return;
                var r = Roll(ref rand, upgrade);
                float flooded = KatanaProp.Stack(this, gear, upgrade, StackCoef);
                // A fresh delta on each Apply. The ledger replaces any earlier delta for the same
                // property and instance.
                KatanaUpgradeLedger.Apply(gear, this, upgrade,
                    new KatanaStatDelta { damageMult = KatanaProp.StackMult(r.value, flooded) });
            }
            catch (Exception ex) { KatanaUpgradeLedger.LogOnce(GetType().Name, ex); }
        }

        /// <summary>
        /// No roll is needed on removal, because the ledger already holds the delta that was
        /// applied.
        /// </summary>
        public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Pigeon.Math.Random rand)
            => KatanaUpgradeLedger.Remove(gear, this, upgrade);
    }

    /// <summary>Faster swings, traded for reduced strike damage.</summary>
    [Serializable]
    public class UpgradeProperty_KatanaSwingSpeed : UpgradeProperty
    {
        /// <summary>
        /// Speed is a gain above 1. Damage is a loss below 1 and only scales normal swings, not
        /// finishers.
        /// </summary>
        public Range<float> speed = new Range<float>(1.12f, 1.18f);
        public Range<float> damage = new Range<float>(0.93f, 0.97f);
        private const float StackCoef = 0f; // bare slashes are never stackable

        /// <summary>
        /// Speed is always drawn before damage, in both the preview and Apply, so the two rows show
        /// the values that get applied.
        /// </summary>
        private void Roll(ref Pigeon.Math.Random rand, UpgradeInstance u,
            out KatanaRoll s, out KatanaRoll d)
        {
            s = KatanaProp.Mult(speed, ref rand, u);
            d = KatanaProp.Mult(damage, ref rand, u);
        }

        public override IEnumerator<StatData> GetStatData(Pigeon.Math.Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            Roll(ref rand, upgrade, out var s, out var d);
            // Both rows share one stacking modifier and count.
            float sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out int c);
            yield return KatanaProp.MultLine(KatanaProp.LSwingSpeed, s, sm, c);
            yield return KatanaProp.MultLine(KatanaProp.LNormalSwingDamage, d, sm, c);
        }

        public override void Apply(IGear gear, UpgradeInstance upgrade, ref Pigeon.Math.Random rand)
        {
            try
            {
                if (!KatanaUpgradeLedger.TryGetStats(gear, out _)) return;
                Roll(ref rand, upgrade, out var s, out var d);
                float flooded = KatanaProp.Stack(this, gear, upgrade, StackCoef);
                // StackMult shrinks both sides toward 1 alike, the speed gain and the damage loss.
                KatanaUpgradeLedger.Apply(gear, this, upgrade, new KatanaStatDelta
                {
                    swingSpeedMult = KatanaProp.StackMult(s.value, flooded),
                    normalSwingDamageMult = KatanaProp.StackMult(d.value, flooded)
                });
            }
            catch (Exception ex) { KatanaUpgradeLedger.LogOnce(GetType().Name, ex); }
        }

        public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Pigeon.Math.Random rand)
            => KatanaUpgradeLedger.Remove(gear, this, upgrade);
    }

    /// <summary>
    /// Adds flat reach in meters, added to rangeAddMeters rather than multiplying range.
    /// </summary>
    [Serializable]
    public class UpgradeProperty_KatanaReach : UpgradeProperty
    {
        public Range<float> meters = new Range<float>(0.5f, 0.8f);
        private const float StackCoef = 0f; // bare slashes are never stackable

        /// <summary>
        /// The additive roll, so pattern size rescales it as a flat amount.
        /// </summary>
        private KatanaRoll Roll(ref Pigeon.Math.Random rand, UpgradeInstance u)
            => KatanaProp.Add(meters, ref rand, u);

        public override IEnumerator<StatData> GetStatData(Pigeon.Math.Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            var r = Roll(ref rand, upgrade);
            float sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out int c);
            yield return KatanaProp.AddLine(KatanaProp.LReach, r, KatanaProp.M, sm, c);
        }

        public override void Apply(IGear gear, UpgradeInstance upgrade, ref Pigeon.Math.Random rand)
        {
            try
            {
                if (!KatanaUpgradeLedger.TryGetStats(gear, out _)) return;
                var r = Roll(ref rand, upgrade);
                float flooded = KatanaProp.Stack(this, gear, upgrade, StackCoef);
                // The flat meters are divided directly by the stacking divisor, which is 1 here
                // because StackCoef is 0.
                KatanaUpgradeLedger.Apply(gear, this, upgrade,
                    new KatanaStatDelta { rangeAddMeters = KatanaProp.StackAdd(r.value, flooded) });
            }
            catch (Exception ex) { KatanaUpgradeLedger.LogOnce(GetType().Name, ex); }
        }

        public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Pigeon.Math.Random rand)
            => KatanaUpgradeLedger.Remove(gear, this, upgrade);
    }

    /// <summary>
    /// Shortens dash cooldown. This is the one property in this document that uses a stacking
    /// coefficient.
    /// </summary>
    [Serializable]
    public class UpgradeProperty_KatanaDashCooldown : UpgradeProperty
    {
        /// <summary>
        /// Multipliers below 1, where lower is better, so the roll boosts toward the low end.
        /// </summary>
        public Range<float> multiplier = new Range<float>(0.87f, 0.93f);
        /// <summary>
        /// A coefficient above 0 turns on stacking reduction through GetStackingModifier, with the
        /// divisor floored at 1.
        /// </summary>
        private const float StackCoef = 1.4f;

        private KatanaRoll Roll(ref Pigeon.Math.Random rand, UpgradeInstance u)
            => KatanaProp.Mult(multiplier, ref rand, u, lowerIsBetter: true);

        public override IEnumerator<StatData> GetStatData(Pigeon.Math.Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            var r = Roll(ref rand, upgrade);
            float sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out int c);
            yield return KatanaProp.MultLine(KatanaProp.LDashCooldown, r, sm, c);
        }

        public override void Apply(IGear gear, UpgradeInstance upgrade, ref Pigeon.Math.Random rand)
        {
            try
            {
                if (!KatanaUpgradeLedger.TryGetStats(gear, out _)) return;
                var r = Roll(ref rand, upgrade);
                float flooded = KatanaProp.Stack(this, gear, upgrade, StackCoef);
                // Example: a roll of 0.9 with a divisor of 2 gives 1 + (0.9 - 1) / 2 = 0.95, half
                // the cooldown reduction.
                KatanaUpgradeLedger.Apply(gear, this, upgrade,
                    new KatanaStatDelta { dashCooldownMult = KatanaProp.StackMult(r.value, flooded) });
            }
            catch (Exception ex) { KatanaUpgradeLedger.LogOnce(GetType().Name, ex); }
        }

        public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Pigeon.Math.Random rand)
            => KatanaUpgradeLedger.Remove(gear, this, upgrade);
    }

    /// <summary>Gives the katana an element with a rolled amount and, when
    /// configured, a swing speed multiplier.</summary>
    [Serializable]
    public class UpgradeProperty_KatanaElement : UpgradeProperty
    {
        /// <summary>
        /// The element written into the stats. Each ApplyTo replaces the previous element instead
        /// of mixing them.
        /// </summary>
        public EffectType element = EffectType.Fire;
        public Range<float> amount = new Range<float>(2.8f, 3.4f);
        /// <summary>
        /// The default of 1..1 means no swing speed change. The roll still happens so the draw
        /// sequence stays the same.
        /// </summary>
        public Range<float> swingSpeed = new Range<float>(1f, 1f);

        /// <summary>
        /// Approximately tolerates float noise around 1 on either bound.
        /// </summary>
        private bool HasSpeed => !Mathf.Approximately(swingSpeed.min, 1f) ||
                                 !Mathf.Approximately(swingSpeed.max, 1f);
        private const float StackCoef = 0f; // bare slashes are never stackable

        // Fixed parameter order, so the roll sequence never depends on which
        // rows print.
        private void Roll(ref Pigeon.Math.Random rand, UpgradeInstance u,
            out KatanaRoll a, out KatanaRoll s)
        {
            // The amount is drawn before swing speed, whether or not the speed row is shown.
            a = KatanaProp.Add(amount, ref rand, u);
            s = KatanaProp.Mult(swingSpeed, ref rand, u);
        }

        public override IEnumerator<StatData> GetStatData(Pigeon.Math.Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            Roll(ref rand, upgrade, out var a, out var s);
            float sm = KatanaProp.StackDisplay(this, gear, upgrade, StackCoef, out int c);
            yield return KatanaProp.AddLine(KatanaProp.ElementName(element), a, stackMult: sm, count: c);
            // Without a configured speed range the speed row is left out, even though it was
            // rolled.
            if (HasSpeed)
                yield return KatanaProp.MultLine(KatanaProp.LSwingSpeed, s, sm, c);
            if (element == EffectType.Cryo)
            {
                yield return KatanaProp.Fixed(KatanaLoc.Tr("Удар по замороженной цели", "Hit on a frozen target"),
                    KatanaLoc.Tr("раскалывает её", "shatters it"));
                // Follows the current SlashDamage setting.
                float sd = 62f;
                // The shown number follows the live config value when there is one. It stays at 62
                // if the entry is missing or throws.
                try { if (KatanaPlugin.SlashDamage != null) sd = KatanaPlugin.SlashDamage.Value; }
                catch { /* keep the setting's default */ }
                // Example: with the default of 62 the bonus part is 3.2 × 62 = 198.4 before
                // zero-digit formatting.
                yield return KatanaProp.Fixed(KatanaLoc.Tr("Урон раскола", "Shatter damage"),
                    "200 + " + KatanaProp.Num(3.2f * sd, 0) + KatanaLoc.Tr(" (× урон катаны)", " (× katana damage)"));
            }
            else if (element == EffectType.Decay)
                yield return KatanaProp.Fixed(KatanaLoc.Tr("По распавшимся целям", "Vs decayed targets"),
                    KatanaLoc.Tr("+20% урона, точный удар", "+20% damage, precision hit"));
        }

        public override void Apply(IGear gear, UpgradeInstance upgrade, ref Pigeon.Math.Random rand)
        {
            try
            {
                if (!KatanaUpgradeLedger.TryGetStats(gear, out _)) return;
                Roll(ref rand, upgrade, out var a, out var s);
                float flooded = KatanaProp.Stack(this, gear, upgrade, StackCoef);
                KatanaUpgradeLedger.Apply(gear, this, upgrade, new KatanaStatDelta
                {
                    element = element,
                    elementAmount = KatanaProp.StackAdd(a.value, flooded),
                    swingSpeedMult = HasSpeed ? KatanaProp.StackMult(s.value, flooded) : 1f
                });
            }
            catch (Exception ex) { KatanaUpgradeLedger.LogOnce(GetType().Name, ex); }
        }

        /// <summary>
        /// The ledger rebuild also clears the element that this delta set, unless another remaining
        /// delta sets one.
        /// </summary>
        public override void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Pigeon.Math.Random rand)
            => KatanaUpgradeLedger.Remove(gear, this, upgrade);
    }
}
