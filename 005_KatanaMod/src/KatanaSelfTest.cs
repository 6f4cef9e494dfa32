/*
 * Runs a one-time diagnostic of the katana mod's registration and runtime behaviour, records every
 * check as a status line, and writes a text report plus a log summary. Begin binds the config
 * switch and, when it is on, starts Run on the plugin. Run waits for registration and runs the
 * game-systems checks, then writes the report. It then waits for the local katana to be equipped,
 * runs the network, audio, animation and arm-IK checks, and writes again. All checks share static
 * counters, the phase label and the line list through Line and its wrappers, and Safe turns a
 * thrown exception into a single FAIL line so the rest of the run continues.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AK.Wwise;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Pigeon.Math;
using Unity.Netcode;
using UnityEngine;
using Random = Pigeon.Math.Random;

namespace KatanaMod
{
    // ======================================================================
    // Built-in self-test.
    //
    // Switched on by [Debug] SelfTest; writes BepInEx/config/katana_selftest.txt.
    //
    // Checks the whole gear list:
    //   * catalog / upgrades / cosmetics exist, are in the game's lists, have GearData / UpgradeInfo, TextBlocks, ids;
    //   * every upgrade's Apply → Remove leaves the gear's defaults unchanged (scratch KatanaStats);
    //   * every Harmony patch class is attached and comes from the katana owner;
    //   * every registered animation clip plays without jumps and settles on the idle pose;
    //   * both hands stay on the grip within reach, and the elbows stay in range;
    //   * the katana's own network message handlers are registered;
    //   * the toon source material and the flair materials are resolvable;
    //   * the configured Wwise events resolve, a vanilla dash event is valid, and an audio listener exists.
    // ======================================================================
    internal static class KatanaSelfTest
    {
        // ==================================================================
        // Report
        // ==================================================================

        private static readonly System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>(256);
        /// <summary>
        /// Phase label stamped into every line and into the summary. Run sets it before each batch,
        /// so a line always names the batch that produced it.
        /// </summary>
        private static string phase = "";
        /// <summary>
        /// The counters and the line list are never reset, so the second Write reports both phases
        /// together, and its totals include the registration results.
        /// </summary>
        private static int pass;
        private static int fail;
        private static int warn;
        private static int skip;

        /// <summary>
        /// Counts the line under its status; any status other than PASS, FAIL or WARN counts as a
        /// skip. Example output: "FAIL  [registration] gear icon — none".
        /// </summary>
        private static void Line(string status, string what, string detail = null)
        {
            switch (status)
            {
                case "PASS": pass++; break;
                case "FAIL": fail++; break;
                case "WARN": warn++; break;
                default: skip++; break;
            }
            // A null or empty detail leaves off the " — detail" suffix entirely.
            lines.Add(status + "  [" + phase + "] " + what + (string.IsNullOrEmpty(detail) ? "" : " — " + detail));
        }

        private static void Pass(string what, string detail = null) { Line("PASS", what, detail); }
        private static void Fail(string what, string detail = null) { Line("FAIL", what, detail); }
        private static void Warn(string what, string detail = null) { Line("WARN", what, detail); }
        private static void Skip(string what, string detail = null) { Line("SKIP", what, detail); }

        /// <summary>
        /// Turns a boolean into PASS or FAIL under the same label, so a check states its condition
        /// once.
        /// </summary>
        private static void Expect(bool ok, string what, string detail = null)
        {
            if (ok) Pass(what, detail);
            else Fail(what, detail);
        }

        /// <summary>
        /// Catches any exception from a check and records it as FAIL with the exception type and
        /// message. Lines the check added before throwing are kept, so one check can show passes
        /// followed by this failure.
        /// </summary>
        private static void Safe(string what, Action check)
        {
            try { check(); }
            catch (Exception e) { Fail(what, "threw " + e.GetType().Name + ": " + e.Message); }
        }

        /// <summary>
        /// The phase in the summary is whichever batch ran last. The pointer to the report file is
        /// added only when at least one check failed.
        /// </summary>
        private static string Summary()
        {
            return string.Format(
                "[Katana] self-test {0}: {1} pass, {2} fail, {3} warn, {4} skip", phase, pass, fail, warn, skip
            ) + (fail > 0 ? " — see BepInEx/config/katana_selftest.txt" : "");
        }

        /// <summary>
        /// Rebuilds and overwrites the whole report on each call from the accumulated lines. The
        /// two separate try blocks let the log summary still appear when the file cannot be
        /// written.
        /// </summary>
        private static void Write()
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                // The header carries the mod version string, the local time and the running Unity
                // version.
                sb.AppendLine(string.Format("Katana {0} self-test — {1:yyyy-MM-dd HH:mm:ss}, Unity {2}",
                    "2.1.1", DateTime.Now, Application.unityVersion));
                foreach (var l in lines) sb.AppendLine(l);
                sb.AppendLine(string.Format("SUMMARY: {0} pass, {1} fail, {2} warn, {3} skip (phase: {4})",
                    pass, fail, warn, skip, phase));
                // Paths.ConfigPath is BepInEx's config folder, matching the path named in the
                // summary and the setting text.
                File.WriteAllText(Path.Combine(Paths.ConfigPath, "katana_selftest.txt"), sb.ToString());
            }
            catch (Exception e)
            {
                KatanaPlugin.Logger?.LogWarning("[Katana] self-test report could not be written: " + e.Message);
            }

            try
            {
                // The summary goes to the log as a warning when anything failed, and as info
                // otherwise.
                if (fail > 0) KatanaPlugin.Logger?.LogWarning(Summary()); else KatanaPlugin.Logger?.LogInfo(Summary());
            }
            catch { /* best effort */ }
        }

        // ==================================================================
        // Discovery
        // ==================================================================

        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Static guard so a second Begin in the same process cannot start a second coroutine.
        /// </summary>
        private static bool started;

        /// <summary>Binds the config switch and starts the self-test once per session.</summary>
        public static void Begin(KatanaPlugin plugin)
        {
            try
            {
                // The setting is bound before the enabled check, so it appears in the config file
                // even while the test is off.
                Enabled = plugin.Config.Bind("Debug", "SelfTest", false,
                    "Run the katana self-test once per session (after registration and on the first equip) and write " +
                    "BepInEx/config/katana_selftest.txt. Changes nothing in the game; leave off for normal play.");
                // When the switch is off nothing else happens. The test never runs mid-session if
                // the value is changed later, because this is the only place Run is started.
                if (!Enabled.Value || started) return;
                started = true;
                plugin.StartCoroutine(Run());
            }
            catch (Exception e)
            {
                KatanaPlugin.Logger?.LogWarning("[Katana] self-test could not start: " + e.Message);
            }
        }

        /// <summary>
        /// All three conditions must hold: the catalog gear exists, the upgrades are registered,
        /// and PlayerData exists. An exception while reading them counts as not registered, so the
        /// wait loop keeps polling.
        /// </summary>
        private static bool Registered()
        {
            try { return KatanaRegistry.Catalog != null && KatanaUpgrades.IsRegistered && PlayerData.Instance != null; }
            catch { return false; }
        }

        /// <summary>
        /// Builds the failure detail from the same three flags, e.g. "catalog True, upgrades False,
        /// PlayerData True". If reading them throws, it returns the exception message instead.
        /// </summary>
        private static string RegistrationState()
        {
            try
            {
                return string.Format("catalog {0}, upgrades {1}, PlayerData {2}",
                    KatanaRegistry.Catalog != null, KatanaUpgrades.IsRegistered, PlayerData.Instance != null);
            }
            catch (Exception e) { return e.Message; }
        }

        /// <summary>
        /// Polls once per real-time second for up to 600 seconds. WaitForSecondsRealtime keeps the
        /// wait unaffected by Time.timeScale.
        /// </summary>
        private static IEnumerator Run()
        {
            // ---- 1. registration ---------------------------------------
            for (float waited = 0f; !Registered() && waited < 600f; waited += 1f)
                yield return new WaitForSecondsRealtime(1f);
            // One more frame passes after registration is first seen, before any check runs.
            yield return null;
            phase = "registration";

            // On timeout the run records the failure and still goes on, so each later check
            // records its own failures or skips against the missing pieces.
            if (!Registered())
                Fail("katana registered within 10 minutes", RegistrationState());

            // Each check is wrapped separately, so an exception in one still lets the following
            // checks run.
            Safe("catalog gear", CheckCatalog);
            Safe("texts", CheckTexts);
            Safe("upgrades", CheckUpgrades);
            Safe("cosmetics", CheckCosmetics);
            Safe("scratch Apply/Remove", CheckScratchStats);
            Safe("Harmony patches", CheckPatches);
            Safe("shaders", CheckShaders);
            Safe("Wwise", CheckWwise);
            // The first report is written before equipping, so registration results exist even if
            // the katana is never held.
            Write();

            // ---- 2. wait for the first equip ---------------------------
            while (KatanaBehaviour.LocalActive == null)
                yield return new WaitForSecondsRealtime(1f);
            // A further 1.5 real-time seconds pass after equipping before the equipped phase
            // starts.
            yield return new WaitForSecondsRealtime(1.5f);
            phase = "equipped";

            Safe("network handlers", CheckNetwork);
            Safe("audio listener", CheckListener);
            // Sixteen clips are checked, one per frame, to spread the simulation cost across
            // frames.
            var clips = ClipCount;
            for (int i = 0; i < clips; i++)
            {
                // Copies the loop index so each lambda keeps its own clip number.
                var c = i;
                Safe("animation clip " + c, () => CheckClip(c));
                yield return null;
            }

            // The sample list is cleared first. It then collects at most one sample per frame over
            // 90 frames, and FinishIk judges them all at the end.
            ikSamples.Clear();
            for (int i = 0; i < 90; i++)
            {
                yield return null;
                Safe("arm IK sample", SampleIk);
            }
            Safe("arm IK", FinishIk);

            Write();
        }

        // ==================================================================
        // Game-systems checks
        // ==================================================================

        private static void CheckCatalog()
        {
            // When the catalog gear is missing, this records the failure and returns, because
            // every later check here reads from it.
            var gun = KatanaRegistry.Catalog;
            Expect(gun != null, "catalog gear exists");
            if (gun == null) return;

            var info = gun.Info;
            // Expects a fixed numeric id and API name. The detail always shows the actual values,
            // or "no GearInfo".
            Expect(info != null && info.ID == 940231 && info.APIName == "katana_melee",
                "GearInfo id / api name", info != null ? info.ID + " / " + info.APIName : "no GearInfo");
            Expect(info != null && info.Icon != null, "gear icon", info?.Icon != null ? info.Icon.name : "none");
            // A negative CatalogIndex means the gear was not found in the game's global gear list.
            Expect(KatanaRegistry.CatalogIndex >= 0, "catalog in Global.AllGear", "index " + KatanaRegistry.CatalogIndex);
            Expect(KatanaRegistry.BasePrefab != null, "network base prefab", KatanaRegistry.BasePrefab != null ? KatanaRegistry.BasePrefab.name : "none");
            Expect(PlayerData.GetGearData(gun) != null, "PlayerData GearData for the katana");

            // The game's damage/fire-interval readouts are computed from GunData — it must be set.
            var ri = gun.GunData.fireInterval;
            // Damage must equal the configured slash damage within 0.001, and the fire interval
            // must be positive. The detail prints both values.
            Expect(ri > 0f && Mathf.Abs(gun.GunData.damage - KatanaPlugin.SlashDamage.Value) < 0.001f,
                "GunData (damage / UI fire interval)", string.Format("damage {0}, fireInterval {1:0.###}",
                    gun.GunData.damage, ri));
        }

        /// <summary>
        /// Reads the gear's text group, expecting blocks 0, 1 and 2 to hold the name, type and
        /// description.
        /// </summary>
        private static void CheckTexts()
        {
            // ---- TextBlocks ---------------------------------------------
            TextBlocks.TextBlockGroup gun;
            // TryGetValue leaves gun null when the group is missing. The guard below then returns
            // after the FAIL has been recorded.
            Expect(TextBlocks.strings.TryGetValue("katana_melee", out gun)
                && gun?.blocks != null && gun.blocks.Length >= 3, "TextBlocks group 'katana_melee'");
            if (gun == null || gun.blocks == null || gun.blocks.Length < 3) return;

            var name = gun.blocks[0].text;
            var type = gun.blocks[1].text;
            var description = gun.blocks[2].text;
            Expect(!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(type) && !string.IsNullOrWhiteSpace(description),
                "gear name / type / description", "«" + name + "» / «" + type + "»");

            // ---- language -------------------------
            // "auto" follows the game's language: the mod's choice must match the Russian letters in the text.
            var ru = KatanaLoc.Ru;
            // True when the name or description contains any character in the Unicode Cyrillic
            // block U+0400–U+04FF.
            var hasRuLetters = (name + description).Any(c => c >= 0x0400 && c <= 0x04FF);
            var expectation = (ru ? "Russian" : "English")
                + " (TextLanguage " + (KatanaPlugin.TextLanguage?.Value ?? "?") + ", game language "
                + TextBlocks.LanguageIndex + ")";
            // Fails only when both the name and description settings are on auto and the detected
            // letters disagree with KatanaLoc.Ru. A manual override in either setting always
            // passes. Example: Ru true but an all-Latin name gives a FAIL.
            if (IsAuto(KatanaPlugin.DisplayName) && IsAuto(KatanaPlugin.Description) && ru != hasRuLetters)
                Fail("gear texts in the mod's language", "«" + name + "»: expected " + expectation);
            else
                Pass("texts follow the language", expectation);

            // Samples the first non-port upgrade. Its name must contain Cyrillic letters exactly
            // when Ru is set; if no such upgrade exists, no line is written.
            var upgrade = KatanaUpgrades.All.FirstOrDefault(u => u != null && !KatanaUpgrades.IsPortId(u.NumberID));
            if (upgrade != null)
                Expect((upgrade.Name ?? "").Any(c => c >= 0x0400 && c <= 0x04FF) == ru,
                    "upgrade names in the mod's language", "«" + upgrade.Name + "»");
        }

        /// <summary>
        /// A missing entry, a blank value, or "auto" in any letter case with surrounding spaces all
        /// count as automatic.
        /// </summary>
        private static bool IsAuto(ConfigEntry<string> entry)
        {
            return entry == null || string.IsNullOrWhiteSpace(entry.Value) || entry.Value.Trim().Equals("auto", StringComparison.OrdinalIgnoreCase);
        }

        private static void CheckUpgrades()
        {
            var gun = KatanaRegistry.Catalog;
            var list = gun != null && gun.Info != null ? gun.Info.Upgrades : null;
            var all = KatanaUpgrades.All;
            int own = all.Count(u => u != null && !KatanaUpgrades.IsPortId(u.NumberID));
            // Counts only non-null, non-port upgrades; exactly 43 are expected.
            Expect(own == 43, "katana upgrades registered", own + "/43");

            // Missing ports are reported as WARN rather than FAIL, since they depend on upgrades
            // the game itself provides.
            if (all.Any(u => u != null && u.NumberID == 940331))
                Pass("grid-grower port 940331");
            else
                Warn("grid-grower port 940331", "vanilla Contraband grid grower not found in this game version");
            // This port must also carry the Oddity rarity to pass.
            if (all.Any(u => u != null && u.NumberID == 940349 && u.Rarity == Rarity.Oddity))
                Pass("grid-grower port 940349");
            else
                Warn("grid-grower port 940349", "vanilla Oddity grid grower not found in this game version");

            var shared = KatanaUpgrades.SharedGridStealer;
            // The shared grid stealer passes only if it is in the katana's upgrade list and is not
            // flagged as modded. Otherwise the result is a warning.
            if (shared != null && list != null && list.Contains(shared) && !shared.IsModded)
                Pass("Ouroboros grid stealer on the katana",
                    string.Format("'{0}' vanilla id {1}, flags {2}", shared.Name, shared.NumberID, shared.Flags));
            else
                Warn("Ouroboros grid stealer on the katana",
                    "vanilla Ouroboros grid stealer not found at boot (re-checked when an Ouroboros run starts)");

            var problems = new List<string>();
            int elementUpgrades = 0, sharedProvider = 0;
            // Unlike the count above, this loop covers port upgrades too. Every entry must be in
            // the gear list, have UpgradeInfo, survive an id round trip, and have both a name and
            // a description.
            foreach (var u in all)
            {
                if (u == null) continue;
                if (list == null || !list.Contains(u)) problems.Add(u.NumberID + " not in the gear list");
                if (PlayerData.GetUpgradeInfo(gun, u) == null) problems.Add(u.NumberID + " has no UpgradeInfo");
                // Looking up an UpgradeID built from the number and the mod's id string must
                // return this same instance, not just an equal one.
                if (PlayerData.GetUpgradeFromID(new UpgradeID(u.NumberID, "katana.mycopunk.melee")) != u) problems.Add(u.NumberID + " id lookup");
                if (string.IsNullOrWhiteSpace(u.Name) || string.IsNullOrWhiteSpace(u.Description)) problems.Add(u.NumberID + " empty name/description");

                // Only non-port element upgrades are counted. Each must use the shared
                // ElementLimitProvider, and exactly six of both counts are expected.
                if (u.UpgradeType == Upgrade.Type.Element && !KatanaUpgrades.IsPortId(u.NumberID))
                {
                    elementUpgrades++;
                    UpgradeLimitProvider provider;
                    if (u.HasUpgradeLimitProvider(out provider) && provider != null && provider == KatanaUpgrades.ElementLimitProvider)
                        sharedProvider++;
                }
            }
            // Each problem begins with the upgrade's number. At most the first twelve problems
            // appear in the detail.
            Expect(problems.Count == 0, "upgrades in the gear list / PlayerData", problems.Count == 0 ? null : string.Join("; ", problems.Take(12)));
            Expect(elementUpgrades == 6 && sharedProvider == 6, "element edges share the limit provider",
                string.Format("{0}/{1} of {2}", sharedProvider, elementUpgrades, 6));
        }

        /// <summary>First id of each cosmetic family; the family occupies 8 ids from there.</summary>
        private static readonly int[] CosmeticFirst = { 940401, 940411, 940421, 940431 };

        /// <summary>
        /// Indexes registered skins by number. A later skin with the same number replaces the
        /// earlier one in byId.
        /// </summary>
        private static void CheckCosmetics()
        {
            var gun = KatanaRegistry.Catalog;
            var list = gun != null && gun.Info != null ? gun.Info.Upgrades : null;
            var byId = new Dictionary<int, SkinUpgrade>();
            foreach (var s in KatanaSkins.All)
                if (s != null) byId[s.NumberID] = s;

            // Four families of eight ids each, 32 in total. For example, the first family spans
            // 940401 through 940408.
            var ids = CosmeticFirst.SelectMany(f => Enumerable.Range(f, 8)).ToList();
            var problems = new List<string>();
            IDictionary upgradeIds = null;
            // Reads the game's static id pool by reflection. If the field is missing or is not an
            // IDictionary, upgradeIds stays null and every id reports a missing no-mod alias.
            try { upgradeIds = typeof(PlayerData).GetField("upgradeIDs", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(null) as IDictionary; }
            catch { /* the pool is internal to the game; left unchecked */ }

            foreach (var id in ids)
            {
                SkinUpgrade s;
                if (!byId.TryGetValue(id, out s)) { problems.Add(id + " not registered"); continue; }
                if (list == null || !list.Contains(s)) problems.Add(id + " not in the gear list");
                if (string.IsNullOrWhiteSpace(s.Name)) problems.Add(id + " no name");
                if (s.Icon == null) problems.Add(id + " no icon");
                if (PlayerData.GetUpgradeInfo(gun, s) == null) problems.Add(id + " no UpgradeInfo");
                object aliased = null;
                try
                {
                    // The key uses a null mod string, so this looks for an entry that resolves the
                    // bare number.
                    var noModId = new UpgradeID(id, null);
                    if (upgradeIds != null && upgradeIds.Contains(noModId)) aliased = upgradeIds[noModId];
                }
                catch { /* ignored */ }
                // The alias must be the very same skin instance; a missing key leaves aliased null
                // and fails here.
                if (!ReferenceEquals(aliased, s)) problems.Add(id + " no-mod alias missing");
            }
            Expect(problems.Count == 0, "cosmetics registered (32 ids, gear list, icon, UpgradeInfo, no-mod alias)",
                problems.Count == 0 ? byId.Count + " cosmetics" : string.Join("; ", problems.Take(12)));

            // For each family: 8 items, two per rarity.
            foreach (var type in new[] { SkinType.Dragon, SkinType.Gasmask, SkinType.Darkforce, SkinType.Bifurcation })
            {
                // Groups all registered skins by family, not only the 32 ids above. Each family
                // needs exactly eight skins and exactly two of each of the four rarities. The
                // detail lists the first two letters of each rarity, e.g. "Co,Co,Ra,Ra,…".
                var of = byId.Values.Where(s => s.SkinType == type).ToList();
                Expect(of.Count == 8 && new[] { Rarity.Common, Rarity.Rare, Rarity.Epic, Rarity.Exotic }
                    .All(r => of.Count(s => s.Rarity == r) == 2),
                    type + ": 8 items, 2 per rarity", string.Join(",", of.Select(s => s.Rarity.ToString()[..2])));
            }
        }

        /// <summary>
        /// Only public instance fields take part in comparisons; properties and private fields are
        /// not compared.
        /// </summary>
        private static readonly FieldInfo[] StatFields = typeof(KatanaStats)
            .GetFields(BindingFlags.Public | BindingFlags.Instance);

        /// <summary>
        /// Returns the space-separated names of fields whose values differ, and an empty string
        /// when all match. Boxed values are compared with object.Equals, so floats must match
        /// exactly.
        /// </summary>
        private static string Diff(KatanaStats a, KatanaStats b)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var f in StatFields)
                if (!Equals(f.GetValue(a), f.GetValue(b))) sb.Append(f.Name).Append(' ');
            return sb.ToString();
        }

        /// <summary>
        /// Every property Applies onto a scratch <see cref="KatanaStats"/> and Removes again, and compares with
        /// the gear's defaults.
        /// </summary>
        private static void CheckScratchStats()
        {
            var gun = KatanaRegistry.Catalog;
            if (gun == null) { Skip("scratch Apply/Remove", "no catalog gear"); return; }

            // scratch receives every Apply and Remove. defaults is a fresh instance that is never
            // touched and serves as the reference.
            var scratch = new KatanaStats();
            var defaults = new KatanaStats();
            var problems = new List<string>();
            int properties = 0;
            // The previous resolver is saved so the finally block can restore it. While it is
            // swapped, only this catalog gear resolves to scratch and any other gear resolves to
            // null.
            var oldResolver = KatanaUpgradeLedger.ScratchResolver;
            KatanaUpgradeLedger.ScratchResolver = g => g == gun ? scratch : null;
            try
            {
                var applied = new List<UpgradeProperty>();
                foreach (var u in KatanaUpgrades.All)
                {
                    if (u == null || KatanaUpgrades.IsPortId(u.NumberID)) continue;
                    var props = u.Properties;
                    for (int i = 0; props.HasProperties && i < props.Count; i++)
                    {
                        var p = props[i];
                        // Seeds are deterministic per upgrade and property index. For example,
                        // property 2 of upgrade N uses seed N*31+2.
                        var rng = new Pigeon.Math.Random(u.NumberID * 31 + i);
                        p.Apply(gun, null, ref rng);
                        // Apply must change at least one field. Upgrade 940321 is exempt from this
                        // no-change check.
                        if (u.NumberID != 940321 && Diff(defaults, scratch).Length == 0)
                            problems.Add(u.NumberID + " Apply changed nothing");
                        p.Remove(gun, gun, null, ref rng);
                        var left = Diff(defaults, scratch);
                        // After a leftover is reported, the ledger and scratch are reset so the
                        // next property starts from defaults and the same leftover is not blamed
                        // on later upgrades.
                        if (left.Length > 0) { problems.Add(u.NumberID + " Remove left " + left); KatanaUpgradeLedger.Clear(scratch); scratch.Reset(); }
                        applied.Add(p);
                        properties++;
                    }
                }
                // all at once, then all in reverse
                for (int i = 0; i < applied.Count; i++) { var rng = new Pigeon.Math.Random(i); applied[i].Apply(gun, null, ref rng); }
                for (int i = applied.Count - 1; i >= 0; i--) { var rng = new Pigeon.Math.Random(0); applied[i].Remove(gun, gun, null, ref rng); }
                var all = Diff(defaults, scratch);
                if (all.Length > 0) problems.Add("all applied then removed: " + all);
            }
            finally
            {
                // Runs even if a property throws, so the scratch resolver never stays installed
                // after this check.
                KatanaUpgradeLedger.ScratchResolver = oldResolver;
                KatanaUpgradeLedger.Clear(scratch);
            }
            // The pass detail is the number of properties tested. On failure it lists at most ten
            // problems.
            Expect(problems.Count == 0, "Apply → Remove of every upgrade restores the defaults",
                problems.Count == 0 ? properties + " properties" : string.Join("; ", problems.Take(10)));
        }

        /// <summary>
        /// Patch classes are the types in the mod's assembly that carry a HarmonyPatch attribute,
        /// inherited ones included.
        /// </summary>
        private static void CheckPatches()
        {
            var asm = typeof(KatanaPlugin).Assembly;
            var classes = AccessTools.GetTypesFromAssembly(asm)
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0).ToList();

            // Which classes are actually on at least one method, and by whom —
            // «0 classes attached» must not read as «every class missing».
            var attached = new HashSet<Type>();
            var owners = new Dictionary<Type, List<string>>();
            // Walks every method patched by any Harmony instance and keeps only the prefixes,
            // postfixes, transpilers and finalizers owned by the katana's Harmony id.
            foreach (var method in Harmony.GetAllPatchedMethods())
            {
                var info = Harmony.GetPatchInfo(method);
                if (info == null) continue;
                foreach (var p in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                {
                    if (p.owner != "katana.mycopunk.melee") continue;
                    if (p.PatchMethod?.DeclaringType == null) continue;
                    attached.Add(p.PatchMethod.DeclaringType);
                    List<string> into;
                    if (!owners.TryGetValue(p.PatchMethod.DeclaringType, out into)) owners[p.PatchMethod.DeclaringType] = into = new List<string>();
                    // Records the patched target as "DeclaringType.Method" under the class that
                    // supplied the patch.
                    into.Add(method.DeclaringType?.Name + "." + method.Name);
                }
            }

            // Reports by name each attributed class that supplied no owned patch.
            var missing = classes.Where(t => !attached.Contains(t)).Select(t => t.Name).ToList();
            Expect(missing.Count == 0, "Harmony patch classes attached",
                missing.Count == 0
                    ? attached.Count + " classes on " + owners.Values.SelectMany(x => x).Distinct().Count() + " methods"
                    : "not attached: " + string.Join(", ", missing));
            // Writes one PASS per attached attributed class, listing that class's distinct target
            // methods.
            foreach (var t in classes.Where(attached.Contains).OrderBy(t => t.Name))
                Pass("patch " + t.Name, string.Join(", ", owners[t].Distinct()));
        }

        private static void CheckShaders()
        {
            // Tries the names in order and passes on the first shader that is both found and
            // supported. If none qualifies, a single FAIL lists every name; exceptions from
            // Shader.Find count as not found.
            void Need(string what, params string[] names)
            {
                foreach (var name in names)
                {
                    Shader s = null;
                    try { s = Shader.Find(name); } catch { /* ignored */ }
                    if (s != null && s.isSupported) { Pass(what, name); return; }
                }
                Fail(what, "none of " + string.Join(", ", names));
            }

            Need("flair particle shader", "Universal Render Pipeline/Particles/Unlit", "Sprites/Default");
            Need("slash FX shader", "Sprites/Default", "Universal Render Pipeline/Particles/Unlit", "Universal Render Pipeline/Unlit");
            Need("fallback model shader", "Universal Render Pipeline/Lit", "Universal Render Pipeline/Simple Lit", "Universal Render Pipeline/Unlit");

            // The toon source material is looked up on the base gun's renderers.
            bool toon = false;
            try
            {
                // Scans every renderer under the base prefab, inactive ones included, for a
                // supported material that has a _ShadowColor property.
                var host = KatanaRegistry.BasePrefab;
                if (host != null)
                    foreach (var r in host.GetComponentsInChildren<Renderer>(true))
                        foreach (var m in r.sharedMaterials)
                            if (m != null && m.shader != null && m.shader.isSupported && m.HasProperty("_ShadowColor"))
                            { toon = true; break; }
            }
            catch { /* best effort */ }
            // Without such a material, a supported "Shader Graphs/Equipment Pastel" lowers the
            // result to a warning; without either, the result is a failure.
            if (toon) Pass("toon source material (base gun, _ShadowColor)");
            else
            {
                Shader bodyShader = null;
                try { bodyShader = Shader.Find("Shader Graphs/Equipment Pastel"); } catch { /* ignored */ }
                if (bodyShader != null && bodyShader.isSupported) Warn("toon source material", "base gun has no _ShadowColor material; using 'Shader Graphs/Equipment Pastel'");
                else Fail("toon source material", "no toon material and no 'Shader Graphs/Equipment Pastel'");
            }
            // Flair materials only produce a line when FlairMaterials.Failed is set; there is no
            // PASS line for them.
            if (FlairMaterials.Failed) Fail("flair materials", "FlairMaterials.Failed (see the log)");
        }

        /// <summary>The configured sounds are Wwise event names; each must resolve to an event id.</summary>
        private static void CheckWwise()
        {
            // The three configurable sounds are checked in turn.
            var entries = new[]
            { KatanaPlugin.SoundHeavySwing, KatanaPlugin.SoundHit, KatanaPlugin.SoundKill };
            foreach (var entry in entries)
            {
                // A null entry means the setting was never bound, and an empty value switches that
                // sound off; both are reported as skips.
                if (entry == null) { Skip("Wwise event", "config not bound"); continue; }
                var name = entry.Value;
                if (string.IsNullOrWhiteSpace(name)) { Skip("Wwise event [" + entry.Definition.Key + "]", "empty = off"); continue; }
                // The name is trimmed before conversion. An id of zero counts as failure, and the
                // detail shows the id as eight hex digits.
                var id = AkUnitySoundEngine.GetIDFromString(name.Trim());
                Expect(id != 0u, "Wwise event id [" + entry.Definition.Key + "] '" + name + "'", "0x" + id.ToString("X8"));
            }

            // Spot-check one vanilla Wwise event.
            try
            {
                // A missing Global instance leaves eventRef null, which fails the check.
                var eventRef = Global.Instance != null ? Global.Instance.PlayerAirDashSound : null;
                Expect(eventRef != null && eventRef.IsValid(), "vanilla dash sound event (Global.PlayerAirDashSound)");
            }
            catch (Exception e) { Fail("vanilla dash sound event", e.Message); }
        }

        /// <summary>
        /// Outside a running network session there is nothing to inspect, so the check is skipped.
        /// The detail notes whether this peer is the host or a client.
        /// </summary>
        private static void CheckNetwork()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening) { Skip("network message handlers", "not in a network session"); return; }
            Expect(KatanaNetDetect.HandlersRegistered(nm), "network message handlers registered",
                "katana.equip, katana.query, katana.swing, katana.wave (" + (nm.IsServer ? "host" : "client") + ")");
        }

        /// <summary>
        /// A missing listener is only a warning.
        /// </summary>
        private static void CheckListener()
        {
            var l = KatanaAudio.ListenerTransform();
            if (l != null) Pass("KatanaAudio listener", l.name);
            else Warn("KatanaAudio listener", "no AkAudioListener / main camera found");
        }

        // ==================================================================
        // Animation clips and the arm IK
        // ==================================================================

        private struct IkSample
        {
            /// <summary>
            /// reachUse is the fraction of full arm reach used, where 1 means fully extended.
            /// </summary>
            public float reachUseR, reachUseL;
            /// <summary>
            /// Reach error magnitudes in metres; FinishIk shows them in centimetres.
            /// </summary>
            public float errR, errL;
            /// <summary>
            /// Elbow angles in degrees, or -1 when the arm transforms are missing.
            /// </summary>
            public float elbowR, elbowL;
            /// <summary>
            /// True only when the solver is a KatanaArmsIK that reports Valid.
            /// </summary>
            public bool valid;
        }

        /// <summary>
        /// Filled by SampleIk with up to 90 entries, one per frame of the IK pass.
        /// </summary>
        private static readonly System.Collections.Generic.List<IkSample> ikSamples = new System.Collections.Generic.List<IkSample>(96);

        /// <summary>
        /// Four swings, then equip, plunge, guard, the default inspect, and eight inspect styles:
        /// sixteen clips in total.
        /// </summary>
        private static int ClipCount { get { return 4 + 1 + 1 + 1 + 1 + 8; } } // swings + equip + plunge + guard + default inspect + inspect styles

        private static void CheckClip(int c)
        {
            // a is driven by the clip script. settled receives the same ticks and input but no
            // triggers, so it provides the idle reference pose.
            var a = new KatanaAnimator();
            var settled = new KatanaAnimator();
            var input = new KatanaMotionInput { grounded = true };

            string name;
            int dur;
            Action<int> script;
            // Index layout: 0–3 swings, 4 equip, 5 plunge, 6 guard, 7–15 inspects.
            const int swings = 4, equip = swings, plunge = swings + 1, guard = swings + 2;
            bool isEquip = false;

            if (c < swings)
            {
                var move = c;
                name = "swing " + move;
                dur = 120;
                // Swing progress runs from 0 to 1 over frames 0–48, 0.4 s at 120 Hz, and the swing
                // ends on frame 48. Frames 49–119 idle.
                script = f =>
                {
                    if (f == 0) a.BeginSwing(move);
                    if (f <= 48) a.SetSwingProgress(f / 48f);
                    if (f == 48) a.EndSwing();
                };
            }
            else if (c == equip)
            {
                name = "equip"; dur = 120; isEquip = true;
                script = f => { if (f == 0) a.TriggerEquip(); };
            }
            else if (c == plunge)
            {
                name = "plunge"; dur = 200;
                // Impact comes 60 frames, 0.5 s, after the plunge begins.
                script = f => { if (f == 0) a.BeginPlunge(); if (f == 60) a.PlungeImpact(0.12f); };
            }
            else if (c == guard)
            {
                name = "guard"; dur = 120;
                // The guard is held for 70 frames before it is released.
                script = f => { if (f == 0) a.BeginGuard(); if (f == 70) a.EndGuard(); };
            }
            else
            {
                // Clip 7 gives style -1, the default inspect; clips 8–15 give styles 0–7.
                var style = c - swings - 4;
                name = style < 0 ? "inspect (default)" : "inspect motion " + style;
                dur = 1100;
                script = f => { if (f == 0) a.TriggerInspect(style, 1f); };
            }

            // Fixed 120 Hz ticks make the results independent of the game's frame rate.
            const float tick = 1f / 120f;
            float maxStep = 0f;
            int nan = 0;
            Vector3 prev = Vector3.zero;
            bool have = false;
            // Runs 150 extra frames, 1.25 s, after the script ends so the pose has time to return
            // to idle.
            for (int f = 0; f < dur + 150; f++)
            {
                if (f < dur) script(f);
                a.Update(tick, input);
                settled.Update(tick, input);

                Vector3 p; Quaternion q;
                a.Evaluate(out p, out q);
                // Any NaN component makes the sum NaN, which catches it; the infinity test covers
                // position only. Bad frames are counted and do not update prev.
                if (float.IsNaN(p.x + p.y + p.z + q.x + q.y + q.z + q.w) || float.IsInfinity(p.x + p.y + p.z)) { nan++; continue; }
                // The first measured frame has no previous pose. The equip clip also ignores the
                // step on frame 0.
                if (have && !(isEquip && f == 0))
                {
                    var step = (p - prev).magnitude;
                    if (step > maxStep) maxStep = step;
                }
                prev = p;
                have = true;
            }
            // Compare the end pose with an animator that only idled.
            a.Evaluate(out var endP, out var endQ);
            settled.Evaluate(out var idP, out var idQ);
            var endErr = (endP - idP).magnitude;
            var endAng = Quaternion.Angle(endQ, idQ);
            var measure = string.Format("max step {0:0.0} mm / {1:0.#} ms, end Δ {2:0.0} mm {3:0.0}°",
                maxStep * 1000f, tick * 1000f, endErr * 1000f, endAng);
            // NaN frames fail first. A step over 70 mm within one tick counts as a jump. An end
            // pose more than 5 mm or 2° from idle only warns. Example: a 0.08 m step prints "max
            // step 80.0 mm / 8.3 ms" and fails.
            if (nan > 0) Fail("clip " + name, nan + " NaN frames");
            else if (maxStep > 0.070f) Fail("clip " + name, "jump: " + measure);
            else if (endErr > 0.005f || endAng > 2f) Warn("clip " + name, "does not settle on the idle pose: " + measure);
            else Pass("clip " + name, measure);
        }

        /// <summary>
        /// Includes both public and non-public instance fields, so private solver state can be
        /// read.
        /// </summary>
        private static readonly BindingFlags Inst = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Returns null for a null object or an unknown field name. The unboxing casts in SampleIk
        /// throw in those cases, and Safe records the throw as a failed sample.
        /// </summary>
        private static object F(object o, string name)
        {
            return o?.GetType().GetField(name, Inst)?.GetValue(o);
        }

        /// <summary>Angle at the elbow (degrees).</summary>
        private static float Elbow(object chain)
        {
            var upper = F(chain, "upper") as Transform;
            var fore = F(chain, "fore") as Transform;
            var hand = F(chain, "hand") as Transform;
            // Returns -1 when any of the three bones is missing; FinishIk drops negative angles.
            if (upper == null || fore == null || hand == null) return -1f;
            // The angle at the forearm joint between the directions to the upper arm and to the
            // hand: 180° is a straight arm.
            return Vector3.Angle(upper.position - fore.position, hand.position - fore.position);
        }

        /// <summary>
        /// Reads the private "ik" field of the locally held katana. When there is no behaviour or
        /// solver, no sample is added, so fewer than 90 samples, or none, is possible.
        /// </summary>
        private static void SampleIk()
        {
            var b = KatanaBehaviour.LocalActive;
            var ik = b != null ? typeof(KatanaBehaviour).GetField("ik", Inst)?.GetValue(b) : null;
            if (ik == null) return;
            var sample = new IkSample { valid = ik is KatanaArmsIK iv && iv.Valid };
            var r = F(ik, "right");
            var l = F(ik, "left");
            if (r == null || l == null) return;
            // Each arm chain must expose a float reachUse and a Vector3 reachError.
            sample.reachUseR = (float)F(r, "reachUse");
            sample.reachUseL = (float)F(l, "reachUse");
            sample.errR = ((Vector3)F(r, "reachError")).magnitude;
            sample.errL = ((Vector3)F(l, "reachError")).magnitude;
            sample.elbowR = Elbow(r);
            sample.elbowL = Elbow(l);
            ikSamples.Add(sample);
        }

        private static void FinishIk()
        {
            // A null ArmsIK setting is treated as on; only an explicit false skips the check.
            if (KatanaPlugin.ArmsIK != null && !KatanaPlugin.ArmsIK.Value) { Skip("arm IK", "[Animation] ArmsIK is off"); return; }
            // No samples at all means no solver was found on any of the 90 frames.
            if (ikSamples.Count == 0) { Warn("arm IK", "no IK solver on the held katana (rig not resolved?)"); return; }

            int valid = ikSamples.Count(x => x.valid);
            Expect(valid == ikSamples.Count, "arm IK solver valid", valid + "/" + ikSamples.Count + " frames");

            // Reach and error are judged by their worst frame, not by an average.
            float rU = ikSamples.Max(x => x.reachUseR), lU = ikSamples.Max(x => x.reachUseL);
            float rE = ikSamples.Max(x => x.errR), lE = ikSamples.Max(x => x.errL);
            var elbows = ikSamples.SelectMany(x => new[] { x.elbowR, x.elbowL }).Where(e => e >= 0f).ToList();
            // Allows 0.1 % above full reach for rounding.
            Expect(rU <= 1.001f && lU <= 1.001f, "arm reach ≤ max", string.Format("right {0:0.000}, left {1:0.000} of full reach", rU, lU));
            // The right hand may miss by up to 1 cm and the left by up to 2 cm. Example: a left
            // error of 0.015 m shows as "1.50 cm" and passes.
            if (rE <= 0.010f && lE <= 0.020f)
                Pass("hand to handle", string.Format("right {0:0.00} cm, left {1:0.00} cm (reach clamp)", rE * 100f, lE * 100f));
            else
                Warn("hand to handle", string.Format("target out of reach by right {0:0.00} cm, left {1:0.00} cm", rE * 100f, lE * 100f));
            // Ends the check when no arm had all three bones, since there are no angles to judge.
            if (elbows.Count == 0) { Skip("elbow angle", "no arm transforms"); return; }
            // Elbow angles across both arms and all frames must stay between 15° and 179.5°, that
            // is, never folded tighter than 15° and never fully straight.
            Expect(elbows.Min() >= 15f && elbows.Max() <= 179.5f, "elbow angle range",
                string.Format("{0:0}°–{1:0}°", elbows.Min(), elbows.Max()));
        }
    }
}
