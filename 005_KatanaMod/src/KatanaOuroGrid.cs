/*
 * Two Harmony patches on OuroObjective feed this helper. The Setup postfix passes the objective to
 * OnSetup, which reads the objective's private grid stealer field by reflection and registers it
 * with KatanaUpgrades, warning when a different boot-time stealer is already shared. The
 * ModifyGearGridSize prefix keeps the incoming width in Harmony's __state, and the postfix hands
 * the before and after widths to AfterModify for a verbose log line. Reflection handles are
 * resolved lazily, once, into shared static fields. A lookup that fails leaves its field null, and
 * the callers then return early.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace KatanaMod;

/// <summary>
/// Ouroboros interop for the shared grid stealer: after the objective's Setup the run's grid
/// stealer is put on the katana's upgrade list, and the katana's widened grid is logged verbosely.
/// </summary>
internal static class KatanaOuroGrid
{
    private static FieldInfo stealerField;
    private static MethodInfo countMethod;       // IUpgradable-based count
    private static MethodInfo equippedGearMethod;
    /// <summary>
    /// Guards Resolve so the reflection lookups run at most once per session.
    /// </summary>
    private static bool resolved;
    /// <summary>
    /// Last verbose line written, kept so an identical repeat is not logged again.
    /// </summary>
    private static string lastLog;

    private static void Resolve()
    {
        if (resolved) return;
        // Set before the lookups, so a missing member is not searched for again; its field simply
        // stays null from then on.
        resolved = true;
        stealerField = AccessTools.Field(typeof(OuroObjective), "gridStealerUpgrade");
        // The overload taking an IUpgradable is chosen explicitly, and it is invoked per gear item
        // in AfterModify.
        countMethod = AccessTools.Method(typeof(OuroObjective), "GetGridStealerCount",
            new Type[] { typeof(IUpgradable) });
        // Invoked with a null target in AfterModify, so it is used as a static method taking a
        // slot index.
        equippedGearMethod = AccessTools.Method(typeof(OuroObjective), "GetEquippedGear", new Type[] { typeof(int) });
    }

    internal static Upgrade GetStealer(OuroObjective objective)
    {
        Resolve();
        if (objective == null || stealerField == null) return null;
        // Yields null when the field holds something that is not an Upgrade.
        return stealerField.GetValue(objective) as Upgrade;
    }

    /// <summary>After Setup: make sure the run's grid stealer is on the katana's upgrade list.</summary>
    internal static void OnSetup(OuroObjective objective)
    {
        Upgrade stealer = GetStealer(objective);
        if (stealer == null) return;
        var shared = KatanaUpgrades.SharedGridStealer;
        // The casts to object compare references directly, bypassing any overloaded equality
        // operator; a null shared stealer is not warned about.
        if (shared != null && (object)shared != (object)stealer)
        {
            KatanaPlugin.Logger.LogWarning($"[Katana] Boot-time grid stealer '{shared.Name}' (id {shared.NumberID}) is not the run's " +
                $"'{stealer.Name}' (id {stealer.NumberID}); adding the run's one to the katana.");
        }
        // The run's stealer is registered whatever the warning above said; only a false return
        // from EnsureSharedGridStealer is reported.
        if (!KatanaUpgrades.EnsureSharedGridStealer(stealer))
            KatanaPlugin.Logger.LogWarning("[Katana] Could not put the Ouroboros grid stealer on the katana list.");
    }

    /// <summary>Verbose log of the katana's widened grid.</summary>
    internal static void AfterModify(OuroObjective objective, PlayerData.GearData data, int widthBefore, int widthAfter)
    {
        // The config entry can be null, so that case counts as verbose logging being off; gear
        // that is not a katana is ignored.
        if (KatanaPlugin.VerboseLogging == null || !KatanaPlugin.VerboseLogging.Value
            || data == null || !KatanaRegistry.IsKatana(data.Gear)) return;
        Resolve();
        if (countMethod == null || equippedGearMethod == null) return;
        // Number of stealers counted against the katana itself.
        int own = (int)countMethod.Invoke(objective, new object[] { data.Gear });
        int ownOthers = 0;                       // stealers sitting on OTHER equipped gear
        // Equipped gear slots 0 to 3 are walked, and the katana is skipped by reference so it is
        // not counted twice.
        for (int i = 0; i < 4; i++)
        {
            if (equippedGearMethod.Invoke(null, new object[] { i }) is IUpgradable other && (object)other != (object)data.Gear)
                ownOthers += (int)countMethod.Invoke(objective, new object[] { other });
        }
        // KatanaUpgrades' own computation of the width, compared against what the game produced.
        int mirrored = KatanaUpgrades.StolenGridWidth(widthBefore, own, ownOthers);
        // A negative result is shown as 0.
        int actual = Mathf.Max(0, widthAfter);
        // The 3 is a literal in the message. Example: before 4, own 1, others 0 and actual 7 gives
        // "katana width 4 +3×1 own −0 from other gear → 7", with a "mirror expects" suffix only
        // when the mirrored value differs.
        string line = $"[Katana] Ouroboros grid stealer: katana width {widthBefore} +{3}×{own} own −{ownOthers} " +
                      $"from other gear → {actual}" +
                      (mirrored != actual ? $" (mirror expects {mirrored}!)" : "");
        // Repeated calls with the same numbers produce the same string and so log only once.
        if (line == lastLog) return;             // skip repeats
        lastLog = line;
        KatanaPlugin.Verbose(line);
    }
}

[HarmonyPatch(typeof(OuroObjective), "Setup")]
internal static class OuroObjectiveSetupPatch
{
    [HarmonyPostfix]
    private static void Postfix(OuroObjective __instance)
    {
        // The exception is caught and logged, so a failure here never propagates out of Setup's
        // postfix.
        try { KatanaOuroGrid.OnSetup(__instance); }
        catch (Exception ex) { KatanaPlugin.Logger.LogWarning("[Katana] OuroObjective.Setup hook: " + ex.Message); }
    }
}

[HarmonyPatch(typeof(OuroObjective), "ModifyGearGridSize")]
internal static class OuroObjectiveModifyGearGridSizePatch
{
    [HarmonyPrefix]
    private static void Prefix(ref int width, out int __state)
    {
        // Records the width before the original method can change it through the ref parameter.
        __state = width;
    }

    [HarmonyPostfix]
    private static void Postfix(OuroObjective __instance, PlayerData.GearData data, ref int width, int __state)
    {
        // The width reaching the postfix is the value after the original method ran; __state
        // carries the value from before.
        try { KatanaOuroGrid.AfterModify(__instance, data, __state, width); }
        catch (Exception ex) { KatanaPlugin.Verbose("[Katana] Ouroboros grid stealer log failed: " + ex.Message); }
    }
}
