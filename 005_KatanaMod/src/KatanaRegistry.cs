/*
 * Registers a melee katana as an extra primary gear entry by cloning a vanilla primary gun, giving
 * the clone its own GearInfo and GunData, and appending it to Global.Instance.AllGear. TryRegister
 * is the entry point: it reuses a katana already present in AllGear or calls Build, and either
 * path ends in EnsureGearData so PlayerData has a GearData for the entry. The unlock rules and
 * upgrade grid are chosen by a vote over the installed vanilla primaries. The static Catalog,
 * BasePrefab and Info hold the result, and IsKatana, CatalogIndex and BaseIndex are read against
 * them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace KatanaMod
{
    internal static class KatanaRegistry
    {
        /// <summary>
        /// Used only to find the private _allGear field on Global in AppendToAllGear.
        /// </summary>
        private const BindingFlags AnyInstance =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        // GunData.burstFireInterval value written into our catalog clone only.
        public const float NetMarker = -940231f;

        /// <summary>
        /// Inactive parent that survives scene loads; created on the first Build and reused, so
        /// clones parented to it stay inactive in the hierarchy.
        /// </summary>
        private static GameObject holder;
        /// <summary>
        /// Cache for the generated icon, used only while KatanaIconRenderer has no rendered sprite.
        /// </summary>
        private static Sprite icon;
        /// <summary>
        /// Set for the duration of a TryRegister run so that a nested call returns at once instead
        /// of building a second clone.
        /// </summary>
        private static bool registering;

        /// <summary>
        /// Null until a registration succeeds; Build assigns it only after every step that can
        /// throw has passed.
        /// </summary>
        public static Gun Catalog { get; private set; }
        public static Gun BasePrefab { get; private set; }
        public static GearInfo Info { get; private set; }

        // --- identification --------------------------------------------------

        // All katana code asks this instead of comparing to Catalog: the stable identity of the catalog entry is its GearInfo.
        public static bool IsKatana(IUpgradable gear)
        {
            // The object casts below compare plain references and skip UnityEngine.Object's
            // overloaded equality.
            if (gear == null) return false;
            if (Catalog != null && (object)gear == (object)Catalog) return true;
            GearInfo gi = null;
            // A throwing Info getter counts as "not a katana" rather than failing the caller.
            try { gi = gear.Info; } catch { }
            // Either the fixed ID or the API name is enough, so an entry with only one of them
            // still matches.
            return gi != null && (gi.ID == 940231 || gi.APIName == "katana_melee");
        }

        public static int CatalogIndex
        {
            // Linear reference scan; -1 when nothing is registered yet or the entry is missing
            // from AllGear.
            get
            {
                if (Catalog == null || Global.Instance?.AllGear == null) return -1;
                IUpgradable[] all = Global.Instance.AllGear;
                for (int i = 0; i < all.Length; i++)
                    if ((object)all[i] == (object)Catalog) return i;
                return -1;
            }
        }

        public static int BaseIndex
        {
            get
            {
                if (BasePrefab == null || Global.Instance?.AllGear == null) return -1;
                return Array.IndexOf<IUpgradable>(Global.Instance.AllGear, BasePrefab);
            }
        }

        // --- build -----------------------------------------------------------

        public static void TryRegister(string reason)
        {
            // A nested call leaves the flag alone; the outer call's finally clears it.
            if (registering) return;
            // Returning here leaves all state untouched, so a later call with another reason can
            // retry.
            if (Global.Instance == null || Global.Instance.AllGear == null || Global.Instance.AllGear.Length == 0)
            {
                KatanaPlugin.Verbose("[Katana] AllGear not ready (" + reason + ").");
                return;
            }
            registering = true;
            try
            {
                // Runs on every call, before any early return, so the text pool always reflects
                // the current name, description and language settings.
                RegisterTexts();

                // If AllGear was replaced after registration and lost the entry, the existing
                // clone is appended again instead of building another.
                if (Catalog != null)
                {
                    if (CatalogIndex < 0) AppendToAllGear(Catalog);
                    EnsureGearData();
                    return;
                }

                // Adopts a katana that is already in AllGear but not in the static state, and
                // re-picks the base for BaseIndex and logging.
                foreach (IUpgradable g in Global.Instance.AllGear)
                {
                    if (g is Gun gun && IsKatana(gun))
                    {
                        Catalog = gun;
                        Info = gun.Info;
                        BasePrefab = PickBase();
                        EnsureGearData();
                        KatanaPlugin.Logger.LogInfo("[Katana] Reusing existing catalog entry.");
                        return;
                    }
                }

                Build(reason);
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed; Catalog remains null, so the next call
                // starts over.
                KatanaPlugin.Logger.LogError("[Katana] Registration failed (" + reason + "): " + e);
            }
            finally
            {
                registering = false;
            }
        }

        private static void Build(string reason)
        {
            // When no base is found, nothing is created and Catalog stays null.
            BasePrefab = PickBase();
            if (BasePrefab == null)
            {
                KatanaPlugin.Logger.LogError("[Katana] No vanilla primary gun found to use as a base. The katana is disabled.");
                return;
            }

            if (holder == null)
            {
                holder = new GameObject("[Katana] catalog holder");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }

            // Instantiated under the inactive holder, so the clone never becomes active in the
            // hierarchy.
            GameObject clone = UnityEngine.Object.Instantiate(BasePrefab.gameObject, holder.transform);
            clone.name = "[Katana] " + LocalName();

            Gun consumer;
            try
            {
                NetworkObject no = clone.GetComponent<NetworkObject>();
                // Without a NetworkObject the clone no longer meets PickBase's candidate test, so
                // it can never be chosen as a base itself.
                if (no != null) UnityEngine.Object.DestroyImmediate(no);

                consumer = clone.GetComponent<Gun>();
                if (consumer == null) throw new InvalidOperationException("clone has no Gun component");

                GearInfo gi = CreateGearInfo(BasePrefab.Info);
                // Info is written by its backing field name and then read back; a missing field or
                // a wrong ID or API name throws, and the catch below destroys the clone.
                if (!SetMember(consumer, "<Info>k__BackingField", gi) || consumer.Info != gi
                    || consumer.Info.ID != 940231 || consumer.Info.APIName != "katana_melee")
                    throw new InvalidOperationException("could not assign the katana GearInfo to the clone");
                // The entry must sit in the primary slot; any other type aborts the build.
                if (consumer.GearType != GearType.Primary)
                    throw new InvalidOperationException("clone GearType is " + consumer.GearType + ", expected Primary");
                Info = gi;

                KatanaLevels.Apply(gi, BasePrefab.Info, consumer);
                ConfigureGunData(consumer);
                // Ammo is set to the same value as magazineSize in ConfigureGunData.
                SetMember(consumer, "_remainingAmmo", 7777777f);
            }
            catch
            {
                // Cleans up the half-built clone and clears Info so no partial state remains, then
                // rethrows to TryRegister's catch.
                UnityEngine.Object.DestroyImmediate(clone);
                Info = null;
                throw;
            }

            // A failure here only warns; the entry is still registered with the base gun's look.
            try { KatanaVisual.DressCatalog(consumer); } catch (Exception e) { KatanaPlugin.Logger.LogWarning("[Katana] Could not dress catalog model: " + e.Message); }

            // Assigned only now, so a failed build never leaves a Catalog behind.
            Catalog = consumer;
            AppendToAllGear(consumer);
            EnsureGearData();

            KatanaPlugin.Logger.LogInfo(
                $"[Katana] Registered '{KatanaPlugin.DisplayName.Value}' (id={Info.ID}, index={CatalogIndex}) " +
                $"on base {BasePrefab.GetType().Name}/{BasePrefab.Info?.APIName} (index={BaseIndex}) via {reason}.");
        }

        // --- GunData ---------------------------------------------------------

        public static void ConfigureGunData(Gun gun)
        {
            // Taken by reference so every assignment below lands on the gun's own data.
            ref GunData d = ref gun.GunData;
            d.damage = KatanaPlugin.SlashDamage.Value;
            d.damageEffect = EffectType.None;
            d.damageEffectAmount = 0f;
            // With the Instakill flag, the hit uses the instakill damage flag rather than relying
            // on the damage number alone.
            d.damageFlags = DamageFlags.Instakill;
            // The finisher multiplier is clamped to at least 0.5, so moveSpeed is at least 2.5.
            // Example: multiplier 1.5 gives 3.5.
            float moveSpeed = 2f + Mathf.Max(0.5f, KatanaPlugin.FinisherMultiplier.Value);
            // Example: moveSpeed 3.5 and SwingSpeed 1 give 1.02/3.5 ≈ 0.29 s. SwingSpeed is
            // clamped to at least 0.1, so a zero setting gives 2.91 s instead of dividing by zero.
            d.fireInterval = (1.02f / moveSpeed) / Mathf.Max(0.1f, KatanaPlugin.SwingSpeed.Value);
            d.automatic = 1;
            d.bulletsPerShot = 1;
            d.burstSize = 1;
            // Firing spends no ammo, and the huge magazine together with no reload keeps the
            // weapon always ready.
            d.useAmmoOnFire = 0;
            d.useAmmoWhileFiringInterval = 0f;
            d.magazineSize = 7777777;
            d.hasLimitedAmmo = false;
            d.autoReloadWhenEmpty = false;
            d.chargeData.duration = 0f;
            // All three range values are equal and the multiplier is 1, so damage stays full up to
            // the slash range with no falloff band.
            d.rangeData.maxDamageRange = KatanaPlugin.SlashRange.Value;
            d.rangeData.falloffStartDistance = KatanaPlugin.SlashRange.Value;
            d.rangeData.falloffEndDistance = KatanaPlugin.SlashRange.Value;
            d.rangeData.maxFalloffDamageMultiplier = 1f;
            // Swings are blocked while sprinting or sliding but allowed in both kinds of jump.
            d.fireConstraints.canFireWhileSprinting = FireConstraints.ActionFireMode.Never;
            d.fireConstraints.canFireWhileJumping = true;
            d.fireConstraints.canFireWhileAirJumping = true;
            d.fireConstraints.canFireWhileSliding = FireConstraints.ActionFireMode.Never;
            // HasNetMarker reads this value back to recognise katana data.
            d.burstFireInterval = NetMarker;
        }

        public static bool HasNetMarker(Gun gun)
        {
            try
            {
                // The value is compared within 0.5 rather than exactly, and any exception reads as
                // "no marker".
                return gun != null && Mathf.Abs(gun.GunData.burstFireInterval - NetMarker) < 0.5f;
            }
            catch { return false; }
        }

        private static Gun PickBase()
        {
            IUpgradable[] all = Global.Instance.AllGear;
            List<Gun> primaries = new List<Gun>();
            for (int i = 0; i < all.Length; i++)
            {
                // Candidates are non-katana primary guns that still carry a NetworkObject, which
                // excludes the catalog clone.
                if (all[i] is Gun g && !IsKatana(g) && g.GearType == GearType.Primary &&
                    g.GetComponent<NetworkObject>() != null)
                    primaries.Add(g);
            }

            if (KatanaPlugin.VerboseLogging.Value)
                foreach (Gun g in primaries)
                    KatanaPlugin.Logger.LogInfo("[Katana] primary candidate: " + g.GetType().Name + " api=" + g.Info?.APIName);

            // The configured BaseWeapon is matched case-insensitively against either the API name
            // or the class name, and the first match wins. A name that matches nothing falls
            // through to automatic choice with a warning.
            string want = KatanaPlugin.BaseWeapon.Value?.Trim();
            if (!string.IsNullOrEmpty(want))
            {
                foreach (Gun g in primaries)
                    if (string.Equals(g.Info?.APIName, want, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(g.GetType().Name, want, StringComparison.OrdinalIgnoreCase))
                        return g;
                KatanaPlugin.Logger.LogWarning("[Katana] BaseWeapon '" + want + "' not found, choosing automatically.");
            }

            // Guns whose unlock behaviour lives in an override are only used as a base when no plain primary exists.
            primaries.RemoveAll(g => HasOwnUnlockRule(g.GetType()) &&
                                     primaries.Exists(o => !HasOwnUnlockRule(o.GetType())));

            // Preference order: the plain Gun type first, then a subclass declaring none of the
            // four firing methods, then the first remaining candidate. Returns null when the list
            // is empty.
            foreach (Gun g in primaries)
                if (g.GetType() == typeof(Gun)) return g;
            foreach (Gun g in primaries)
                if (!Overrides(g.GetType(), "Fire") && !Overrides(g.GetType(), "FireBullet")
                 && !Overrides(g.GetType(), "Update") && !Overrides(g.GetType(), "OnFirePressed"))
                    return g;
            return primaries.Count > 0 ? primaries[0] : null;
        }

        // True when the gun type overrides one of the methods involved in unlocking it.
        internal static bool HasOwnUnlockRule(Type t)
        {
            // Uses Overrides, so any method with one of these names declared below Gun counts.
            return Overrides(t, "HasUnlockSource")
                || Overrides(t, "HasUnlockDirective")
                || Overrides(t, "OnGearCollected");
        }

        // Unlock data taken over from a vanilla primary.
        internal sealed class UnlockProfile
        {
            /// <summary>
            /// Used in ToString and, in ChooseUnlockProfile, as the final ordinal tie break inside
            /// a bucket.
            /// </summary>
            public string Source;                 // where the facts come from, for the log
            public PlayerData.UnlockState State;
            public ResourceCost[] Cost;
            public int MinLevel;
            public bool Auto;
            public bool Hide;
            /// <summary>
            /// True when the profile came from the base gun's GearInfo; it wins ties in
            /// ChooseUnlockProfile.
            /// </summary>
            public bool IsBase;
            public bool OwnRule;                  // the gun type overrides an unlock method

            /// <summary>
            /// A profile can be copied only when it is purchasable: not already collected, not
            /// automatic, no own unlock rule, and with at least one cost entry.
            /// </summary>
            public bool Buyable => State != PlayerData.UnlockState.Collected && !Auto && !OwnRule
                                   && Cost != null && Cost.Length > 0;

            public string CostText
            {
                get
                {
                    // Example: two of resource "a" plus one entry with no resource gives
                    // "2xa+1x?".
                    if (Cost == null || Cost.Length == 0) return "free";
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    foreach (ResourceCost c in Cost)
                    {
                        if (sb.Length > 0) sb.Append('+');
                        string id = null;
                        // An unreadable resource ID is shown as "?" rather than failing the whole
                        // text.
                        try { id = c.resource != null ? c.resource.ID : null; } catch { }
                        sb.Append(c.count).Append('x').Append(id ?? "?");
                    }
                    return sb.ToString();
                }
            }

            /// <summary>
            /// Leaves out Source, IsBase and OwnRule, so guns with identical unlock rules fall into
            /// one bucket.
            /// </summary>
            public string Signature => $"{State}|{CostText}|L{MinLevel}|auto={Auto}|hide={Hide}";

            public override string ToString()
                => $"{(string.IsNullOrEmpty(Source) ? "fallback" : Source)}: {State}, cost {CostText}, "
                 + $"min player level {MinLevel}, auto={Auto}, hiddenUntilCollected={Hide}";

            /// <summary>
            /// Copies the gun's unlock fields by reference, including the cost array;
            /// ApplyUnlockProfile clones that array when it writes it back.
            /// </summary>
            public static UnlockProfile From(GearInfo gi, bool isBase, bool ownRule) => new UnlockProfile
            {
                Source = gi.APIName, State = gi.UnlockState, Cost = gi.UnlockCost,
                MinLevel = gi.MinUnlockLevel, Auto = gi.UnlockAutomatically,
                Hide = gi.HideWhenNotCollected, IsBase = isBase, OwnRule = ownRule
            };
        }

        internal static UnlockProfile FallbackUnlockProfile()
        {
            // If the token resource cannot be found, the cost is left empty.
            PlayerResource token = null;
            try { token = PlayerResource.GetResource("guntoken"); } catch { }
            return new UnlockProfile
            {
                Source = "",
                State = PlayerData.UnlockState.ResourcesOnly,   // buy with the gun token
                Cost = token != null ? new[] { new ResourceCost(token, 1) } : Array.Empty<ResourceCost>(),
                MinLevel = 0,
                Auto = false,
                Hide = false
            };
        }

        // Picks the unlock profile shared by the most buyable vanilla primaries.
        internal static UnlockProfile ChooseUnlockProfile(IList<UnlockProfile> primaries)
        {
            // A null list gives null; so does a list with no buyable profile, and the caller then
            // uses the fallback.
            if (primaries == null) return null;

            Dictionary<string, List<UnlockProfile>> bySig = new Dictionary<string, List<UnlockProfile>>();
            foreach (UnlockProfile p in primaries)
            {
                // Non-buyable and null profiles cast no vote.
                if (p == null || !p.Buyable) continue;
                if (!bySig.TryGetValue(p.Signature, out List<UnlockProfile> bucket))
                    bySig[p.Signature] = bucket = new List<UnlockProfile>();
                bucket.Add(p);
            }
            if (bySig.Count == 0) return null;

            // Majority first; the base gun breaks a tie, then the signature order:
            List<UnlockProfile> best = null;
            // A larger bucket always replaces best. On equal size, the bucket containing the base
            // gun wins. If both or neither contain it, the ordinally smaller signature wins, so
            // the result does not depend on dictionary order. Example: buckets X (2 guns) and Y (2
            // guns, one being the base) choose Y.
            foreach (KeyValuePair<string, List<UnlockProfile>> kv in bySig)
            {
                List<UnlockProfile> bucket = kv.Value;
                if (best != null)
                {
                    if (bucket.Count < best.Count) continue;
                    if (bucket.Count == best.Count)
                    {
                        bool aBase = bucket.Exists(x => x.IsBase), bBase = best.Exists(x => x.IsBase);
                        if (aBase != bBase ? !aBase : string.CompareOrdinal(kv.Key, best[0].Signature) >= 0) continue;
                    }
                }
                best = bucket;
            }

            // Within the winning bucket, the base gun's profile is used. Otherwise the profile
            // whose Source sorts first ordinally is used, with null treated as empty.
            UnlockProfile chosen = best.Find(x => x.IsBase);
            if (chosen == null) { best.Sort((a, b) => string.CompareOrdinal(a.Source ?? "", b.Source ?? "")); chosen = best[0]; }
            return chosen;
        }

        private static UnlockProfile PickUnlockProfile(GearInfo template)
        {
            try
            {
                List<UnlockProfile> primaries = new List<UnlockProfile>();
                foreach (IUpgradable o in Global.Instance.AllGear)
                {
                    // Every non-katana primary with an Info is collected, buyable or not;
                    // ChooseUnlockProfile does the filtering.
                    if (!(o is Gun g) || IsKatana(g) || g.GearType != GearType.Primary) continue;
                    GearInfo gi = g.Info;
                    if ((object)gi == null) continue;
                    // IsBase is a reference match against the template GearInfo passed from Build.
                    primaries.Add(UnlockProfile.From(gi, (object)gi == (object)template, HasOwnUnlockRule(g.GetType())));
                }

                UnlockProfile chosen = ChooseUnlockProfile(primaries);
                if (KatanaPlugin.VerboseLogging != null && KatanaPlugin.VerboseLogging.Value)
                    foreach (UnlockProfile p in primaries)
                        KatanaPlugin.Logger.LogInfo($"[Katana] vanilla primary unlock {p}{(p.OwnRule ? " (own unlock rule)" : "")}");

                if (chosen == null)
                {
                    chosen = FallbackUnlockProfile();
                    KatanaPlugin.Logger.LogWarning("[Katana] No vanilla primary is unlocked with a cost; using the gun-token fallback (" + chosen + ").");
                    return chosen;
                }

                // Counted only for the log message.
                int matching = primaries.FindAll(p => p.Buyable && p.Signature == chosen.Signature).Count;
                KatanaPlugin.Logger.LogInfo($"[Katana] Unlock like the vanilla primary {chosen} (shared by {matching} vanilla primaries).");
                return chosen;
            }
            catch (Exception e)
            {
                // Any failure while reading vanilla data degrades to the gun-token fallback rather
                // than aborting the build.
                KatanaPlugin.Logger.LogWarning("[Katana] Reading the vanilla unlock data failed (" + e.Message + "); using the gun-token fallback.");
                return FallbackUnlockProfile();
            }
        }

        internal static void ApplyUnlockProfile(GearInfo info, UnlockProfile p)
        {
            info.UnlockState = p.State;
            // The cost array is cloned, so the katana and the vanilla gun do not share one array
            // instance.
            info.UnlockCost = p.Cost != null ? (ResourceCost[])p.Cost.Clone() : Array.Empty<ResourceCost>();
            info.MinUnlockLevel = p.MinLevel;
            info.UnlockAutomatically = p.Auto;
            info.HideWhenNotCollected = p.Hide;
        }

        private static bool Overrides(Type t, string method)
        {
            // Walks from t up to, but not including, Gun, and matches any instance method declared
            // under that name at any access level. Gun itself and types that declare nothing of
            // that name return false.
            for (Type c = t; c != null && c != typeof(Gun); c = c.BaseType)
                foreach (MethodInfo mi in c.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (mi.Name == method) return true;
            return false;
        }

        private static GearInfo CreateGearInfo(GearInfo template)
        {
            // Unity's DontUnloadUnusedAsset flag keeps this runtime-created asset from being
            // unloaded as unused.
            GearInfo gi = ScriptableObject.CreateInstance<GearInfo>();
            gi.name = "katana_melee";
            gi.hideFlags |= HideFlags.DontUnloadUnusedAsset;

            // ID, internal name and localized name are set through private members by name;
            // SetMember only logs when one is missing.
            SetMember(gi, "<ID>k__BackingField", 940231);
            SetMember(gi, "_name", "katana_melee");
            SetMember(gi, "_localizedName", LocalName());

            // With a null template, only the identity, icon, unlock data and empty upgrade lists
            // are set.
            if (template != null)
            {
                // Use the upgrade grid shared by most installed vanilla primaries.
                object grid = PickPrimaryGrid(template);
                if (grid != null) SetMember(gi, "grid", grid);
                object profile = GetMember(template, "colorProfile");
                if (profile != null) SetMember(gi, "colorProfile", profile);
                object skinIcon = GetMember(template, "skinIcon");
                if (skinIcon != null) SetMember(gi, "skinIcon", skinIcon);
                gi.CanGainXP = template.CanGainXP;
                gi.XPGainMultilier = template.XPGainMultilier;
                gi.MaxLevel = template.MaxLevel;
                gi.DirectiveKillsMultiplier = template.DirectiveKillsMultiplier;
            }

            // Icon order: the rendered sprite, then the generated one, then the template's icon.
            Sprite icn = GetIcon() ?? template?.Icon;
            if (icn != null) SetMember(gi, "<Icon>k__BackingField", icn);

            ApplyUnlockProfile(gi, PickUnlockProfile(template));
            // Upgrades, skins and the combined list are set to empty collections rather than left
            // null, and no default skin is set.
            SetMember(gi, "upgrades", Array.Empty<Upgrade>());
            SetMember(gi, "skins", Array.Empty<SkinUpgrade>());
            SetMember(gi, "combinedUpgradeList", new List<Upgrade>());
            SetMember(gi, "defaultSkin", null);
            // Reads the Upgrades property once and discards the result, so its getter runs here,
            // inside Build's try.
            _ = gi.Upgrades;
            return gi;
        }

        // Which upgrade grid a katana should show: a vote over the installed vanilla primaries by grid signature.
        // The representative of a bucket is its first member, or the template's grid when the template is in it.
        // Returns the template's grid when grids cannot be read.
        private static object PickPrimaryGrid(GearInfo template)
        {
            // The template's grid, used when no vote is possible; the UnityEngine.Object cast
            // makes a destroyed template count as null.
            object fallback = (UnityEngine.Object)template != null ? GetMember(template, "grid") : null;
            try
            {
                Dictionary<string, int> votes = new Dictionary<string, int>();
                Dictionary<string, object> representative = new Dictionary<string, object>();
                foreach (IUpgradable o in Global.Instance.AllGear)
                {
                    if (!(o is Gun g) || IsKatana(g) || g.GearType != GearType.Primary) continue;
                    GearInfo gi = g.Info;
                    object grid = (UnityEngine.Object)gi != null ? GetMember(gi, "grid") : null;
                    string sig = GridSignature(gi);
                    // Guns without a grid or with no readable grid sizes cast no vote.
                    if (grid == null || sig == null) continue;
                    votes.TryGetValue(sig, out int n); votes[sig] = n + 1;
                    // Each signature keeps the first grid seen, but the template's grid replaces
                    // it when the template votes for that signature.
                    if (!representative.ContainsKey(sig) || (object)gi == (object)template) representative[sig] = grid;
                }

                string winner = null; int best = 0;
                foreach (KeyValuePair<string, int> kv in votes)
                    if (kv.Value > best) { winner = kv.Key; best = kv.Value; }

                if (winner == null) return fallback;

                string baseSig = GridSignature(template);
                // Example: three primaries share "[1:3x3]" and the base alone has "[1:4x3]". The
                // winner is "[1:3x3]" with 3 votes, its representative grid is used, and the log
                // names the base's different grid.
                object chosen = (baseSig == winner && fallback != null) ? fallback : representative[winner];
                KatanaPlugin.Logger.LogInfo($"[Katana] Upgrade grid {winner} (shared by {best} vanilla primaries" +
                    (baseSig == winner ? ", same as the base gun)." : "; base gun has " + (baseSig ?? "none") + ")."));
                return chosen;
            }
            catch (Exception e)
            {
                KatanaPlugin.Logger.LogWarning("[Katana] Picking the vanilla primary grid failed (" + e.Message + "); using the base gun's.");
                return fallback;
            }
        }

        // Stable text description of a GearInfo's upgrade grid: level:widthxheight per profile, in order.
        private static string GridSignature(GearInfo gi)
        {
            GridProfile.GridSize[] sizes = null;
            try { sizes = gi?.GetUpgradeGridSizes(); } catch { }
            if (sizes == null || sizes.Length == 0) return null;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (GridProfile.GridSize gs in sizes)
                sb.Append('[').Append(gs.level).Append(':').Append(gs.width).Append('x').Append(gs.height).Append(']');
            return sb.ToString();
        }

        private static Sprite GetIcon()
        {
            // A rendered sprite always takes priority, even over an already cached generated icon.
            if (KatanaIconRenderer.Rendered != null) return KatanaIconRenderer.Rendered;
            if (icon == null)
            {
                // A failed generation leaves the cache null, so the next call tries again.
                try { icon = KatanaVisual.CreateIcon(); }
                catch (Exception e) { KatanaPlugin.Logger.LogWarning("[Katana] Icon generation failed: " + e.Message); }
            }
            return icon;
        }

        // --- localized strings -------------------------------------------------

        private static bool Russian => KatanaLoc.Ru;
        /// <summary>
        /// Null, blank or "auto" in any case, with surrounding spaces, means "use the built-in
        /// localized text".
        /// </summary>
        private static bool IsAuto(string v) => string.IsNullOrWhiteSpace(v) || v.Trim().Equals("auto", StringComparison.OrdinalIgnoreCase);

        internal static string LocalName()
        {
            string v = KatanaPlugin.DisplayName?.Value;
            return IsAuto(v) ? (Russian ? "Катана" : "Katana") : v;
        }

        internal static string LocalDescription()
        {
            string v = KatanaPlugin.Description?.Value;
            if (!IsAuto(v)) return v;
            return Russian
                ? "ЛКМ — три удара, третий — финишер. ПКМ — рывок-разрез, убийства ускоряют его перезарядку. В прыжке, глядя вниз, ЛКМ — нисходящий удар."
                : "LMB: three strikes, the third is a finisher. RMB: dash slash, kills shorten its cooldown. In the air, looking down, LMB: plunging strike.";
        }

        public static void RegisterTexts()
        {
            try
            {
                // The pool is keyed by the same string as the gear's API name, with blocks in
                // order: name, category line, description.
                string pool = "katana_melee";
                // Assigning by key overwrites any earlier group, so calling again updates the
                // language or names in place.
                TextBlocks.strings[pool] = new TextBlocks.TextBlockGroup(0)
                {
                    blocks = new[]
                    {
                        new TextBlocks.TextBlock(LocalName(), pool),
                        new TextBlocks.TextBlock(Russian ? "Оружие ближнего боя" : "Melee Weapon", pool),
                        new TextBlocks.TextBlock(LocalDescription(), pool)
                    }
                };
                // Each skin trim text is registered under its own key in the current language.
                foreach (KatanaLoc.KeyedText st in KatanaLoc.SkinTrims)
                    TextBlocks.strings[st.key] = new TextBlocks.TextBlockGroup(0) { blocks = new[] { new TextBlocks.TextBlock(Russian ? st.ru : st.en, st.key) } };
            }
            catch (Exception e)
            {
                KatanaPlugin.Logger.LogWarning("[Katana] TextBlocks registration failed: " + e.Message);
            }
        }

        internal static void RefreshGearName()
        {
            // Does nothing before an Info exists; otherwise it rewrites only the localized name,
            // not the text pool.
            if (Info != null) SetMember(Info, "_localizedName", LocalName());
        }

        private static void AppendToAllGear(Gun gun)
        {
            IUpgradable[] arr = Global.Instance.AllGear;
            // A new array one longer is built, because arrays cannot grow; assigning it back
            // replaces the reference other code reads.
            IUpgradable[] grown = new IUpgradable[arr.Length + 1];
            Array.Copy(arr, grown, arr.Length);
            grown[arr.Length] = gun;
            Global.Instance.AllGear = grown;

            FieldInfo f = typeof(Global).GetField("_allGear", AnyInstance);
            // If _allGear exists and holds UnityEngine.Object items, the gun's GameObject is
            // appended there too, unless the gun or its GameObject is already present.
            if (f != null && f.GetValue(Global.Instance) is UnityEngine.Object[] objs)
            {
                bool present = false;
                foreach (UnityEngine.Object o in objs)
                    if (o == (UnityEngine.Object)gun.gameObject || o == (UnityEngine.Object)gun) { present = true; break; }
                if (!present)
                {
                    UnityEngine.Object[] grownObjs = new UnityEngine.Object[objs.Length + 1];
                    Array.Copy(objs, grownObjs, objs.Length);
                    grownObjs[objs.Length] = gun.gameObject;
                    f.SetValue(Global.Instance, grownObjs);
                }
            }
        }

        /// <summary>
        /// Make sure code that iterates Global.Instance.AllGear finds the catalog entry with a
        /// PlayerData.GearData.
        /// </summary>
        public static void EnsureGearData()
        {
            // Needs both a built catalog and loaded player data; otherwise it returns and can be
            // called again later.
            if (Catalog == null || PlayerData.Instance == null) return;
            try
            {
                Dictionary<int, PlayerData.GearData> dict = PlayerData.Instance.collectedGear;
                if (dict == null) return;

                // Entries are keyed by the katana's fixed ID. A missing or null entry is created
                // with the Info's unlock state, or ResourcesOnly when Info is null.
                if (!dict.TryGetValue(940231, out PlayerData.GearData data) || data == null)
                {
                    PlayerData.UnlockState state = Info != null ? Info.UnlockState : PlayerData.UnlockState.ResourcesOnly;
                    data = new PlayerData.GearData(Catalog, state);
                    dict[940231] = data;
                }
                if (data != null)
                {
                    // Always repoints the entry at the current Catalog, even when the entry was
                    // created for an earlier object.
                    data.Gear = Catalog;
                    // The comparison uses enum order: every state at or above ResourcesOnly is
                    // marked collected once.
                    if (Info != null && Info.UnlockState >= PlayerData.UnlockState.ResourcesOnly && !data.IsCollected) data.Collect();
                    // Collected is not Unlocked: unlock it explicitly when the debug unlock option is on.
                    if (KatanaPlugin.DebugUnlockOn && !data.IsUnlocked)
                    {
                        data.Unlock();
                        KatanaPlugin.Logger.LogInfo("[Katana] [Debug] UnlockEverything: katana unlocked without a gun token.");
                    }
                }
            }
            catch (Exception e)
            {
                KatanaPlugin.Logger.LogWarning("[Katana] EnsureGearData: " + e.Message);
            }
        }

        // --- reflection helpers ------------------------------------------------

        internal static bool SetMember(object target, string name, object value)
        {
            // Searches the runtime type and then each base type with DeclaredOnly, so private
            // members declared on base classes are found too. At each level a field is tried
            // before a property, and a read-only property is skipped.
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (f != null) { f.SetValue(target, value); return true; }
                PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (p != null && p.CanWrite) { p.SetValue(target, value); return true; }
            }
            // Failure is reported only through the verbose log; callers that need the write, such
            // as Build, check the return value.
            KatanaPlugin.Verbose("[Katana] member '" + name + "' not found on " + target.GetType().Name);
            return false;
        }

        /// <summary>
        /// Same search order as SetMember, reading instead of writing.
        /// </summary>
        internal static object GetMember(object target, string name)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (f != null) return f.GetValue(target);
                PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (p != null && p.CanRead) return p.GetValue(target);
            }
            // A missing member and a member holding null both return null, so callers treat null
            // as "nothing to copy".
            return null;
        }
    }
}
