/*
 * Writes plain-text reports of the game's built-in gear and enemy data to two files in the BepInEx
 * root folder. Begin checks the plugin's config switch and starts Run as a coroutine on the plugin
 * instance. Run waits for the game's global data, writes the upgrade and skin report, and then
 * calls DumpBaseStats. DumpBaseStats overwrites the stats file and only then starts
 * RunPlayerStats, which waits for a live local player and appends to that same file. Reflection
 * reads many non-public fields, and most reads are wrapped so that a single bad item becomes a "?"
 * value or a "!" line instead of stopping the report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using Pigeon.Movement;
using UnityEngine;

namespace KatanaMod;

/// <summary>
/// Reflection dump of every vanilla upgrade (name, desc, props) into
/// BepInEx/katana_vanilla_upgrades.txt.
/// </summary>
internal static class KatanaUpgradeDump
{
    /// <summary>
    /// Covers public and non-public instance fields; the loops below add DeclaredOnly and walk base
    /// types themselves, so each declared field is visited once per level.
    /// </summary>
    private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    public static void Begin()
    {
        try
        {
            // A missing config entry counts the same as a disabled one, so nothing is dumped.
            if (KatanaPlugin.DumpVanillaUpgrades == null || !KatanaPlugin.DumpVanillaUpgrades.Value)
                return;
            // The dump has to wait across frames, so it runs as a coroutine hosted by the plugin's
            // MonoBehaviour instead of running inline.
            KatanaPlugin.Instance.StartCoroutine(Run());
        }
        catch (Exception e)
        {
            // Only failures while starting the coroutine land here; errors inside Run are logged
            // by Run itself.
            KatanaPlugin.Logger?.LogWarning("[Katana] upgrade dump not started: " + e.Message);
        }
    }

    private static IEnumerator Run()
    {
        // Yielding null waits one frame per check; the 30-frame floor adds a short settle time
        // after the global gear list and player data appear.
        while (Global.Instance == null || Global.Instance.AllGear == null || PlayerData.Instance == null || Time.frameCount < 30)
            yield return null;
        string path = Path.Combine(Paths.BepInExRootPath, "katana_vanilla_upgrades.txt");
        try
        {
            // Starts with room for 1<<20 (1,048,576) characters, because the full upgrade listing
            // is large and should not need repeated regrowth.
            StringBuilder sb = new StringBuilder(1 << 20);
            sb.AppendLine("Mycopunk " + Application.version + " — vanilla upgrade dump by Katana 2.1.1");
            int gearCount = 0, upgradeCount = 0;
                    foreach (IUpgradable g in Global.Instance.AllGear)
                    {
                        // Skips null entries, gear without Info, and any gear that
                        // KatanaRegistry.IsKatana reports, so the report holds only built-in gear.
                        if (g == null || g.Info == null || KatanaRegistry.IsKatana(g)) continue;
                        List<Upgrade> ups = null;
                        // If the Upgrades getter throws, the list stays null and that gear is
                        // skipped like gear with no upgrades.
                        try { ups = g.Info.Upgrades; } catch { }
                        if (ups == null || ups.Count == 0) continue;
                        gearCount++;
                        sb.AppendLine();
                        // Each gear header line also records the upgrade count, which includes
                        // skins even though skins are left out of the lines below it.
                        sb.AppendLine($"=== {SafeName(g)} [{g.Info.APIName}] type={g.GearType} class={g.GetType().Name} upgrades={ups.Count}");
                        foreach (Upgrade u in ups)
                        {
                            if (u == null) continue;
                            try
                            {
                                // Skins are listed separately by DumpSkins.
                                if (u.IsSkin()) continue;
                                // The counter goes up only for non-skin upgrades, so the logged
                                // total matches the entries written in this section.
                                upgradeCount++;
                                string desc = "";
                                // Newlines are replaced with spaces so that each description stays
                                // on its single "desc:" line.
                                try { desc = (u.Description ?? "").Replace('\n', ' '); } catch { }
                                // A value of -1 means the pattern could not be read; 0 means a
                                // pattern exists with no enabled cells.
                                int cells = CountCells(u);
                                sb.AppendLine($"- {SafeUpgradeName(u)} | {u.Rarity} | cells={cells} | flags={u.Flags} | type={u.UpgradeType} | elem={u.EffectType} | prio={u.Priority}");
                                if (desc.Length > 0) sb.AppendLine("    desc: " + desc);
                                foreach (UpgradeProperty p in GetProperties(u))
                                {
                                    if (p == null) continue;
                                    sb.Append("    * ").Append(p.GetType().Name).Append(": ");
                                    DumpObject(sb, p, 0);
                                    sb.AppendLine();
                                }
                            }
                            catch (Exception e2)
                            {
                                // An error inside one upgrade is written inline and the loop
                                // continues with the next upgrade.
                                sb.AppendLine("  ! " + e2.GetType().Name + ": " + e2.Message);
                            }
                        }
                    }
            int skinCount = DumpSkins(sb);
            // The upgrade file is written before the stats pass, so a failure in DumpBaseStats
            // cannot lose it.
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            KatanaPlugin.Logger?.LogInfo($"[Katana] Dumped {upgradeCount} vanilla upgrades of {gearCount} gear (+{skinCount} skins) to {path}");
            // The stats pass has its own catch, so its failure logs a separate warning instead of
            // the upgrade-dump failure message.
            try { DumpBaseStats(); }
            catch (Exception e3) { KatanaPlugin.Logger?.LogWarning($"[Katana] base stats dump failed: {e3}"); }
        }
        catch (Exception e)
        {
            KatanaPlugin.Logger?.LogWarning($"[Katana] vanilla upgrade dump failed: {e}");
        }
    }

    /// <summary>Skins (SkinUpgrade: Skin, Crab, Flair, Motion) are skipped by the main dump;
    /// this lists them per gear and the shared global info, with counts per type and rarity.</summary>
    private static int DumpSkins(StringBuilder sb)
    {
        int skinCount = 0;
        // Each source pairs a printable label with a GearInfo, and the shared global info is added
        // last, so global skins follow the per-gear ones.
        var sources = new List<KeyValuePair<string, GearInfo>>();
        foreach (IUpgradable g in Global.Instance.AllGear)
            if (g != null && g.Info != null && !KatanaRegistry.IsKatana(g))
                sources.Add(new KeyValuePair<string, GearInfo>(SafeName(g) + " [" + g.Info.APIName + "] " + g.GetType().Name, g.Info));
        // A failure while reading the global info only drops that one source.
        try { if (Global.Instance.Info != null) sources.Add(new KeyValuePair<string, GearInfo>("Global (shared)", Global.Instance.Info)); }
        catch { }
        sb.AppendLine();
        sb.AppendLine("############ SKINS (SkinUpgrade: Skin, Crab, Flair, Motion)");
        foreach (KeyValuePair<string, GearInfo> src in sources)
        {
            List<Upgrade> ups = null;
            try { ups = src.Value.Upgrades; } catch { }
            if (ups == null) continue;
            // The sorted keys keep the summary order stable; for example, two skins keyed "A/B"
            // and one keyed "A/C" give " A/B=2 A/C=1".
            var byType = new SortedDictionary<string, int>();
            // Entries go into a separate buffer so the summary header can be written before them,
            // and sources with no skins print nothing.
            var sb2 = new StringBuilder();
            foreach (Upgrade u in ups)
            {
                // Only SkinUpgrade instances count here, which is the opposite of the filter used
                // in Run.
                SkinUpgrade su = u as SkinUpgrade;
                if (su == null) continue;
                try
                {
                    skinCount++;
                    string key = $"{su.SkinType}/{su.Rarity}";
                    byType[key] = byType.TryGetValue(key, out int c) ? c + 1 : 1;
                    sb2.AppendLine($"- {SafeUpgradeName(su)} | {su.SkinType} | {su.Rarity} | id={su.NumberID} | flags={su.Flags} | poolRemove={su.ChanceToRemoveFromPool} | colorIcon={su.ColorIcon()}");
                    foreach (UpgradeProperty p in GetProperties(su))
                    {
                        if (p == null) continue;
                        sb2.Append("    * ").Append(p.GetType().Name).Append(": ");
                        DumpObject(sb2, p, 0);
                        sb2.AppendLine();
                    }
                }
                catch (Exception e2)
                {
                    sb2.AppendLine("  ! " + e2.GetType().Name + ": " + e2.Message);
                }
            }
            // A source whose upgrades list has no skins adds no lines, not even an empty header.
            if (byType.Count > 0)
            {
                sb.AppendLine();
                var summary = new StringBuilder();
                foreach (KeyValuePair<string, int> kv in byType) summary.Append(' ').Append(kv.Key).Append('=').Append(kv.Value);
                sb.AppendLine($"=== skins of {src.Key}:{summary}");
                sb.Append(sb2);
            }
        }
        return skinCount;
    }

    // ------------------------------------------------------------------ vanilla
    // base stats report (gear prefab GunData/CooldownData, characters,
    // enemies, threat scaling)

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Formats with at most three decimals using invariant culture, so 1.23456 becomes "1.235" and
    /// 2.0 becomes "2", whatever the system locale.
    /// </summary>
    private static string N(float v) => v.ToString("0.###", Inv);

    /// <summary>
    /// Read by both DumpBaseStats, which overwrites the file, and RunPlayerStats, which appends to
    /// it later.
    /// </summary>
    private static string StatsPath => Path.Combine(Paths.BepInExRootPath, "katana_vanilla_stats.txt");

    private static void DumpBaseStats()
    {
        var sb = new StringBuilder(1 << 16);
        sb.AppendLine("Mycopunk " + Application.version + " — vanilla base stats by Katana 2.1.1");
        sb.AppendLine("Prefab GunData (before upgrades; character/player fire-rate modifiers NOT applied).");
        sb.AppendLine("burstDPS = dmg*pellets / time-per-shot; sustDPS adds one reload per magazine (approximation: ignores charge-up, doesEachBulletInShotRemoveAmmo, ammo gen).");

        sb.AppendLine();
        sb.AppendLine("############ GEAR");
        foreach (IUpgradable g in Global.Instance.AllGear)
        {
            try
            {
                if (g == null || g.Info == null || KatanaRegistry.IsKatana(g)) continue;
                // Gun is tested first, and Throwable is tried only when the cast to Gun fails;
                // gear that is neither is left out of this section.
                Gun gun = g as Gun;
                if (gun != null)
                {
                    // GunData is passed by reference, so DumpGun reads the field directly on the
                    // component.
                    DumpGun(sb, g, ref gun.GunData, gun);
                }
                else
                {
                    Throwable th = g as Throwable;
                    if (th != null)
                    {
                        DumpGun(sb, g, ref th.GunData, th);
                        CooldownData cd = th.CooldownData;
                        // The cooldown line follows the Throwable's gun line; MeleeGear entries
                        // also get a note on how to read the cooldown as a punch rate.
                        sb.AppendLine($"    cooldown={N(cd.rechargeDuration)} s, charges={cd.maxCharges}" + (th is MeleeGear ? "  (MeleeGear: punch = 1 / cooldown per s)" : ""));
                    }
                }
            }
            catch (Exception e) { sb.AppendLine("  ! " + SafeName(g) + ": " + e.GetType().Name + ": " + e.Message); }
        }

        sb.AppendLine();
        sb.AppendLine("############ CHARACTERS (asset values)");
        try
        {
            // One try covers the whole loop, so an exception here stops the character list at that
            // point and prints a single "!" line.
            foreach (Character ch in Global.Instance.Characters)
            {
                if (ch == null) continue;
                string api = "?";
                // The API name comes from Info when present and from the object name otherwise;
                // "?" remains if reading either one throws.
                try { api = ch.Info != null ? ch.Info.APIName : ch.name; } catch { }
                sb.AppendLine($"- {api}: MeleeHitStopDuration={N(ch.MeleeHitStopDuration)}");
            }
        }
        catch (Exception e) { sb.AppendLine("  ! characters: " + e.Message); }

        DumpEnemies(sb);

        DumpThreatScaling(sb, "EnemyHealthScaling", Global.Instance.EnemyHealthScaling);
        // The single damage-scaling value is wrapped in a one-element array so DumpThreatScaling
        // can treat it like the per-type health array; if this throws, the section is skipped
        // without any message.
        try { DumpThreatScaling(sb, "EnemyDamageScaling", new ThreatModifier<PlayerModifier<float>>[] { Global.Instance.EnemyDamageScaling }); } catch { }

        File.WriteAllText(StatsPath, sb.ToString(), Encoding.UTF8);
        KatanaPlugin.Logger?.LogInfo("[Katana] Dumped vanilla base stats to " + StatsPath);
        // The player-stats coroutine starts only after the stats file has been written, because it
        // appends to that file instead of creating it.
        KatanaPlugin.Instance.StartCoroutine(RunPlayerStats());
    }

    private static void DumpGun(StringBuilder sb, IUpgradable g, ref GunData d, object component)
    {
        // A bulletsPerShot or burstSize of zero or less counts as 1, so the damage products below
        // are never zeroed by a bad value.
        int pellets = Math.Max(1, d.bulletsPerShot);
        int burst = Math.Max(1, d.burstSize);
        // The small floor keeps a zero fire interval from producing a division by zero or an
        // infinite DPS.
        float interval = Math.Max(0.0001f, d.fireInterval);
        // Spreads one burst cycle across its shots: burst 3, interval 0.1 and burstFireInterval
        // 0.5 give (2*0.1 + 0.5)/3 ≈ 0.233 s per shot, and a burst of 1 gives just the interval.
        float timePerShot = (burst > 1 ? (burst - 1) * interval + Math.Max(interval, d.burstFireInterval) : interval) / burst;
        float burstDps = d.damage * pellets / timePerShot;
        // Magazines of 100000 or more, or with no ammo cost per shot, count as unlimited, so
        // sustained DPS then equals burst DPS.
        bool limited = d.useAmmoOnFire > 0 && d.magazineSize > 0 && d.magazineSize < 100000;
        float shotsPerMag = limited ? (float)d.magazineSize / d.useAmmoOnFire : 0f;
        // Adds one reload per magazine: damage 10, 1 pellet, 30 shots, 0.1 s per shot and a 2 s
        // reload give 10*30/(3+2) = 60, against a burst DPS of 100.
        float sustDps = shotsPerMag > 0 ? d.damage * pellets * shotsPerMag / (shotsPerMag * timePerShot + Math.Max(0f, d.reloadDuration)) : burstDps;
        RangeData r = d.rangeData;
        sb.AppendLine($"=== {SafeName(g)} [{g.Info.APIName}] {g.GearType} {component.GetType().Name}");
        sb.AppendLine($"    dmg={N(d.damage)} x{pellets} flags={d.damageFlags} effect={d.damageEffect}:{N(d.damageEffectAmount)} | interval={N(d.fireInterval)} auto={d.automatic} burst={d.burstSize}@{N(d.burstFireInterval)} | burstDPS={N(burstDps)} sustDPS={N(sustDps)}");
        sb.AppendLine($"    mag={d.magazineSize} ammoPerShot={d.useAmmoOnFire} reload={N(d.reloadDuration)} limited={d.hasLimitedAmmo} capacity={d.ammoCapacity} gen={N(d.ammoGenerationEfficiency)} | range falloff {N(r.falloffStartDistance)}→{N(r.falloffEndDistance)} max={N(r.maxDamageRange)} minMult={N(r.maxFalloffDamageMultiplier)}");
        sb.AppendLine($"    charge={N(d.chargeData.duration)} spread={d.spreadData.spreadSize} firstShotSpread×{N(d.firstShotSpreadMultiplier)} magnetism target={N(d.bulletMagnetismTarget)} surface={N(d.bulletMagnetismSurface)}" +
                      $" bulletSpeed={N(d.bulletSpeed)} bounces={d.maxBounces} hitForce={N(d.hitForce)} hitVFX={N(d.hitVFXSize)}");
        // Walks from the concrete component type up to, but not including, Gun or Throwable, so
        // only subclass fields are listed here.
        for (Type t = component.GetType(); t != null && t != typeof(Gun) && t != typeof(Throwable); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | Fields))
            {
                // Keeps only instance struct fields; primitives and enums are value types too, so
                // they are excluded by name.
                if (f.IsStatic || !f.FieldType.IsValueType || f.FieldType.IsPrimitive || f.FieldType.IsEnum) continue;
                // Only fields whose name ends in "Data", in any letter case, are printed.
                if (!f.Name.EndsWith("Data", StringComparison.OrdinalIgnoreCase) && !f.Name.EndsWith("data", StringComparison.Ordinal)) continue;
                sb.Append("    ").Append(t.Name).Append('.').Append(f.Name).Append(" = ");
                object v;
                // A field that cannot be read prints its exception type name in place of the
                // value.
                try { v = f.GetValue(component); } catch (Exception e) { v = e.GetType().Name; }
                // Starts at depth 1, so nested structs here get one level less of recursion than
                // upgrade properties do.
                DumpObject(sb, v, 1);
                sb.AppendLine();
            }
    }

    private static void DumpEnemies(StringBuilder sb)
    {
        sb.AppendLine();
        sb.AppendLine("############ ENEMIES (prefab max health; ×shell/leg multipliers, ×EnemyHealthScaling[type] per threat/players, ×1.25×overclock mult when overclocked)");
        EnemyClass[] cs = null;
        try { cs = Global.Instance.EnemyClasses; } catch { }
        // A missing or unreadable EnemyClasses array prints a placeholder line and ends the enemy
        // section.
        if (cs == null) { sb.AppendLine("  (no EnemyClasses)"); return; }
        foreach (EnemyClass c in cs)
        {
            if (c == null) continue;
            try
            {
                sb.AppendLine($"=== {c.APIName} type={c.config.enemyType} shell×{N(c.shellHealthMultiplier)} legs×{N(c.legHealthMultiplier)} overclockChance={N(c.overclockChance)} legs {c.minLegs}-{c.maxLegs}@{N(c.legChance)} armChance={N(c.armChance)}");
                DumpPartList(sb, "core", c.cores);
                DumpPartList(sb, "leg", c.legs);
                DumpPartList(sb, "arm", c.arms);
                // The label for each attachment group includes its chance and its min-max count,
                // so the part lines show where they came from.
                if (c.attachmentGroups != null)
                    for (int i = 0; i < c.attachmentGroups.Length; i++)
                        DumpPartList(sb, $"attach[{i}] chance={N(c.attachmentGroups[i].chance)} {c.attachmentGroups[i].min}-{c.attachmentGroups[i].max}", c.attachmentGroups[i].parts);
            }
            catch (Exception e) { sb.AppendLine("  ! " + e.GetType().Name + ": " + e.Message); }
        }
    }

    private static void DumpPartList(StringBuilder sb, string label, Pigeon.WeightedArray<GameObject> arr)
    {
        if (arr == null) return;
        int n = 0;
        // If the length cannot be read, the whole list is skipped.
        try { n = arr.Length; } catch { return; }
        for (int i = 0; i < n; i++)
        {
            GameObject go = null;
            try { go = arr[i]; } catch { }
            if (go == null) continue;
            var line = new StringBuilder();
            line.Append("    ").Append(label).Append(": ").Append(go.name).Append(" w=").Append(SafeWeight(arr, i));
            // Passing true includes inactive children, so parts disabled on the prefab are listed
            // as well.
            foreach (EnemyPart part in go.GetComponentsInChildren<EnemyPart>(true))
            {
                float hp = 0f;
                // If a part's max-health call throws, it is listed with hp=0.
                try { hp = part.GetCurrentMaxHealth(); } catch { }
                line.Append(" | ").Append(part.GetType().Name).Append(' ').Append(part.name).Append(" hp=").Append(N(hp));
            }
            var wps = go.GetComponentsInChildren<Weakpoint>(true);
            if (wps.Length > 0)
            {
                line.Append(" | weakpoints×");
                // At most eight weakpoint multipliers are printed per part, separated by commas.
                for (int x = 0; x < wps.Length && x < 8; x++) line.Append(x > 0 ? "," : "").Append(N(wps[x].DamageMultiplier));
            }
            sb.AppendLine(line.ToString());
        }
    }

    private static string SafeWeight(Pigeon.WeightedArray<GameObject> arr, int i)
    {
        // Prints "?" when the weight for this index cannot be read.
        try { int w = arr.GetWeight(i); return w.ToString(Inv); } catch { return "?"; }
    }

    private static void DumpThreatScaling(StringBuilder sb, string label, Array scaling)
    {
        sb.AppendLine();
        // The header text explains the column layout: one bracket of values per threat level,
        // followed by the per-extra-player increment.
        sb.AppendLine("############ " + label + " [index = EnemyType: 0 Grunt, 1 Brute, 2 Abomination, 3 Boss]  per threat level: [1p,2p,3p,4p](+per extra player)");
        if (scaling == null) { sb.AppendLine("  (null)"); return; }
        for (int e = 0; e < scaling.Length; e++)
        {
            // Elements are read through the non-generic Array API, so both the health array and
            // the wrapped damage value pass through the same code.
            var tm = scaling.GetValue(e);
            if (tm == null) continue;
            var line = new StringBuilder($"  [{e}]");
            try
            {
                // The threats, values and multiplier fields are read by name through reflection,
                // so a missing field yields null instead of an exception.
                Array threats = tm.GetType().GetField("threats", BindingFlags.Instance | Fields)?.GetValue(tm) as Array;
                // An entry without a threats array still gets a row, marked "(no threats)".
                if (threats == null) { sb.AppendLine(line + " (no threats)"); continue; }
                for (int t = 0; t < threats.Length; t++)
                {
                    var th = threats.GetValue(t);
                    float[] vals = th?.GetType().GetField("values", BindingFlags.Instance | Fields)?.GetValue(th) as float[];
                    object mult = th?.GetType().GetField("multiplier", BindingFlags.Instance | Fields)?.GetValue(th);
                    line.Append(" T").Append(t + 1).Append('[');
                    if (vals != null) for (int i = 0; i < vals.Length; i++) line.Append(i > 0 ? "," : "").Append(N(vals[i]));
                    // A threat with values 1, 1.5, 2, 2.5 and multiplier 0.5 prints as "
                    // T1[1,1.5,2,2.5](+0.5)"; a multiplier that is not a float prints "?".
                    line.Append("](+").Append(mult is float mf ? N(mf) : "?").Append(')');
                }
            }
            catch (Exception ex) { line.Append(" ! ").Append(ex.Message); }
            // The row is written even after an exception, so the partial values and the error
            // message stay together on one line.
            sb.AppendLine(line.ToString());
        }
    }

    /// <summary>Appends the live local player values (including equipped character upgrades),
    /// each gear slot's current stats with GetDPS(), and the character's abilities.</summary>
    private static IEnumerator RunPlayerStats()
    {
        // Sets a real-time deadline 1800 s (30 minutes) ahead, so the wait cannot go on forever if
        // no player ever spawns.
        float dead = Time.realtimeSinceStartup + 1800f;
        // Polls once per second until the local player, its character, its gear array and gear
        // slot 4 all exist, or until the deadline passes.
        while ((Pigeon.Movement.Player.LocalPlayer == null || Pigeon.Movement.Player.LocalPlayer.Character == null
            || Pigeon.Movement.Player.LocalPlayer.Gear == null || Pigeon.Movement.Player.LocalPlayer.Gear[4] == null)
            && Time.realtimeSinceStartup < dead)
        {
            yield return new WaitForSeconds(1f);
        }
        // Waits two more seconds after everything is present before reading any live values.
        yield return new WaitForSeconds(2f);
        Player p = Pigeon.Movement.Player.LocalPlayer;
        // If the deadline passed with no local player, nothing is appended to the stats file.
        if (p == null) yield break;
        var sb = new StringBuilder();
        sb.AppendLine();
        sb.AppendLine("############ LOCAL PLAYER (live values: include equipped character upgrades)");
        try
        {
            // Each name is looked up as a Player field; a missing or unreadable field prints "?"
            // and floats go through N.
            foreach (string name in new[] { "moveSpeed", "walkSpeed", "initialMoveSpeed", "crouchWalkSpeed", "slideSpeed", "jumpSpeed", "airJumps", "airJumpUpSpeed", "slideCooldown", "maxHealth", "noDamageTimeBeforeHealthRegenMultiplier" })
            {
                FieldInfo f = typeof(Player).GetField(name, BindingFlags.Instance | Fields);
                object v = null;
                try { v = f != null ? f.GetValue(p) : null; } catch { }
                sb.Append(name).Append('=').Append(v is float fv ? N(fv) : v?.ToString() ?? "?").Append("  ");
            }
            sb.AppendLine();
            Character ch = p.Character;
            sb.AppendLine("character=" + (ch != null && ch.Info != null ? ch.Info.APIName : "?") + " MeleeHitStop=" + N(ch != null ? ch.MeleeHitStopDuration : 0f));
            MeleeGear mg = p.Melee;
            if (mg != null)
                sb.AppendLine($"melee: dmg={N(mg.GunData.damage)} effect={mg.GunData.damageEffect}:{N(mg.GunData.damageEffectAmount)} range={N(mg.GunData.rangeData.maxDamageRange)} magnet={N(mg.GunData.bulletMagnetismTarget)} cooldown={N(mg.CooldownData.rechargeDuration)} s → {N(mg.GunData.damage / Math.Max(0.05f, mg.CooldownData.rechargeDuration))} DPS spam");
            for (int i = 0; i < p.Gear.Length; i++)
            {
                IGear gear = p.Gear[i];
                if (gear == null) continue;
                string api = "?";
                // Gear that does not implement IUpgradable throws on the cast, which is caught,
                // and the label stays "?".
                try { api = ((IUpgradable)gear).Info != null ? ((IUpgradable)gear).Info.APIName : gear.GetType().Name; } catch { }
                string extra = "";
                IActivatedAbility aa = gear as IActivatedAbility;
                // The cooldown and charge count are added only for gear that implements
                // IActivatedAbility.
                if (aa != null) extra = $" cooldown={N(aa.CooldownData.rechargeDuration)} charges={aa.MaxCharges}";
                Gun gun = gear as Gun;
                if (gun != null)
                {
                    float liveDps = 0f;
                    // GetDPS reflects the live state of the gun; if it throws, the line shows 0.
                    try { liveDps = gun.GetDPS(); } catch { }
                    extra += " liveDmg=" + N(gun.GunData.damage) + " liveInterval=" + N(gun.FireInterval) + " GetDPS=" + N(liveDps);
                }
                sb.AppendLine($"gear[{i}] {api} ({gear.GetType().Name}){extra}");
            }

            // Movement and utility abilities come from the character.
            if (ch != null)
            {
                try
                {
                    IActivatedAbility movAb = ch.GetMovementAbility();
                    if (movAb != null) sb.AppendLine($"movement ability: cooldown={N(movAb.CooldownData.rechargeDuration)} charges={movAb.MaxCharges}");
                }
                catch (Exception e) { sb.AppendLine("movement ability ! " + e.Message); }
                try
                {
                    IActivatedAbility utilAb = ch.GetUtilAbility();
                    if (utilAb != null) sb.AppendLine($"utility ability: cooldown={N(utilAb.CooldownData.rechargeDuration)} charges={utilAb.MaxCharges}");
                }
                catch (Exception e) { sb.AppendLine("utility ability ! " + e.Message); }
            }
            // Appends rather than overwrites, so the base stats written earlier stay at the top of
            // the file.
            File.AppendAllText(StatsPath, sb.ToString(), Encoding.UTF8);
            KatanaPlugin.Logger?.LogInfo("[Katana] Appended local player stats to " + StatsPath);
        }
        catch (Exception e) { KatanaPlugin.Logger?.LogWarning($"[Katana] player stats dump failed: {e}"); }
    }

    private static string SafeName(IUpgradable g)
    {
        try { return g.Info.Name; } catch { return "?"; }
    }

    private static string SafeUpgradeName(Upgrade u)
    {
        // Falls back to APIName when reading the display name throws.
        try { return u.Name; } catch { return u.APIName; }
    }

    private static int CountCells(Upgrade u)
    {
        try
        {
            // Counts enabled cells over the full Width×Height grid, so a 2×3 pattern with four
            // enabled cells gives 4; a null pattern or any exception gives -1.
            var hm = u.GetPattern(null, false);
            if (hm == null) return -1;
            int cells = 0;
            for (int y = 0; y < hm.Height; y++)
                for (int x = 0; x < hm.Width; x++)
                    if (hm[x, y].enabled) cells++;
            return cells;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// A lazy iterator that reads the non-public "properties" array from the upgrade's property set
    /// by reflection; a missing set or field yields nothing.
    /// </summary>
    private static IEnumerable<UpgradeProperty> GetProperties(Upgrade u)
    {
        object set = null;
        try { set = u.Properties; } catch { }
        if (set == null) yield break;
        UpgradeProperty[] arr = set.GetType().GetField("properties", BindingFlags.Instance | Fields)?.GetValue(set) as UpgradeProperty[];
        if (arr != null)
            foreach (UpgradeProperty p in arr)
                yield return p;
    }

    private static void DumpObject(StringBuilder sb, object o, int depth)
    {
        // Leaf types come first: primitives, enums and strings print in invariant culture, and
        // Unity objects print by name.
        if (o == null) { sb.Append("null"); return; }
        Type t = o.GetType();
        if (t.IsPrimitive || t.IsEnum || o is string) { sb.Append(Convert.ToString(o, CultureInfo.InvariantCulture)); return; }
        UnityEngine.Object uo = o as UnityEngine.Object;
        // Unity's bool operator is false for destroyed objects, so a destroyed reference prints
        // "null" instead of throwing on its name.
        if (uo != null) { sb.Append(uo ? uo.name : "null"); return; }
        if (o is Vector2 || o is Vector3 || o is Color) { sb.Append(o); return; }
        if (o is AnimationCurve curve)
        {
            sb.Append("curve[");
            Keyframe[] kf = curve.keys;
            // Only the first six keyframes are printed, each as time:value.
            for (int i = 0; i < kf.Length && i < 6; i++) sb.Append(i > 0 ? " " : "").Append(kf[i].time.ToString("0.##", CultureInfo.InvariantCulture)).Append(':').Append(kf[i].value.ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append(']');
            return;
        }
        // The depth limit is checked after the leaf cases, so scalars still print at any depth
        // while deeper objects and lists become "…".
        if (depth >= 4) { sb.Append("…"); return; }
        if (o is System.Collections.IList list && o is not string)
        {
            sb.Append('[');
            // At most eight items are printed, and ", …" marks any list that is longer.
            for (int i = 0; i < list.Count && i < 8; i++) { if (i > 0) sb.Append(", "); DumpObject(sb, list[i], depth + 1); }
            if (list.Count > 8) sb.Append(", …");
            sb.Append(']');
            return;
        }
        sb.Append('{');
        bool first = true;
        // Walks up the type hierarchy and stops at object or UpgradeProperty, so fields declared
        // on the UpgradeProperty base class itself are left out.
        for (Type st = t; st != null && st != typeof(object) && st != typeof(UpgradeProperty); st = st.BaseType)
        {
            foreach (FieldInfo f in st.GetFields(BindingFlags.DeclaredOnly | Fields))
            {
                if (f.IsStatic) continue;
                if (f.Name.Contains("k__") && f.FieldType.IsSubclassOf(typeof(Delegate))) continue;
                // All delegate-typed fields are skipped, including auto-property backing fields,
                // so event handlers and callbacks do not clutter the output.
                if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                if (!first) sb.Append(", ");
                first = false;
                sb.Append(f.Name).Append('=');
                object v;
                // A field that cannot be read prints "?" and does not end the object dump.
                try { v = f.GetValue(o); } catch { v = "?"; }
                DumpObject(sb, v, depth + 1);
            }
        }
        sb.Append('}');
    }
}
