/*
 * Registers the katana's cosmetics as SkinUpgrade assets on the catalogue gun, adds them to
 * PlayerData's id map, can grant uncollected ones once per session, and paints per-weapon material
 * copies onto live models. RegisterAll subscribes to the KatanaCosmetics events once. It then
 * gathers definitions from four providers and, for each id, reuses or creates an upgrade, giving
 * up on an id after three failures. ApplyLive and ApplyPreview build painted copies of three part
 * materials (blade, handle, fittings) from textures cached in Textures. Attach puts those copies
 * onto four renderers, with the wrap sharing the handle's copy. The shared states list ties each
 * gear to its look, material copies, original materials and effect component. Release puts the
 * original materials back before destroying the copies.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;

namespace KatanaMod
{
    // Registers the katana's cosmetics as SkinUpgrade instances on the catalogue
    // gun, optionally grants them, and paints per-weapon material instances onto
    // the live blade, handle, wrap and fittings renderers.
    internal static class KatanaSkins
    {
        /// <summary>
        /// Lets Alias find PlayerData's static upgradeIDs field whether it is public or not.
        /// </summary>
        private const BindingFlags AnyStatic = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

        /// <summary>
        /// Keyed by definition id. An id enters only once an upgrade was found or created for it,
        /// so later registration passes skip it.
        /// </summary>
        private static readonly Dictionary<int, SkinUpgrade> registered = new Dictionary<int, SkinUpgrade>();
        /// <summary>
        /// The definition behind each registered upgrade, read back by RefreshTexts.
        /// </summary>
        private static readonly Dictionary<int, KatanaCosmeticDef> defsById = new Dictionary<int, KatanaCosmeticDef>();
        /// <summary>
        /// Failed creation count per id; RegisterCore stops trying an id once it reaches 3.
        /// </summary>
        private static readonly Dictionary<int, int> attempts = new Dictionary<int, int>();
        public static IEnumerable<SkinUpgrade> All { get { return registered.Values; } }

        // Safe to call repeatedly.
        public static void RegisterAll()
        {
            try
            {
                // Hook runs first and guards itself with the hooked flag, so repeated calls do not
                // subscribe the event handlers twice. Any exception from either step is logged and
                // not rethrown.
                Hook();
                RegisterCore();
            }
            catch (Exception e)
            {
                if (KatanaPlugin.Logger != null)
                    KatanaPlugin.Logger.LogError("[Katana] Cosmetic registration failed: " + e);
            }
        }

        private static void RegisterCore()
        {
            var catalog = KatanaRegistry.Catalog;
            // Returns without doing anything until the catalogue, PlayerData with its collected
            // gear, and Global all exist. A later call, such as the one in AfterPlayerDataAwake,
            // does the work then.
            if (catalog == null || PlayerData.Instance == null ||
                PlayerData.Instance.collectedGear == null || Global.Instance == null)
                return;
            KatanaRegistry.EnsureGearData();

            var gear = PlayerData.GetGearData(catalog);
            if (gear == null) return;
            // Gear data without a gear reference is pointed at the catalogue gun.
            if (gear.Gear == null) gear.Gear = catalog;
            var existing = catalog.Info != null ? catalog.Info.Upgrades : null;
            if (existing == null) return;

            // 24 is only the starting capacity; the list grows if the providers return more.
            var defs = new List<KatanaCosmeticDef>(24);
            Collect(defs, "skins", KatanaSkinLooks.Defs);
            Collect(defs, "crabs", KatanaCrabs.Defs);
            Collect(defs, "flairs", KatanaFlairs.Defs);
            Collect(defs, "motions", KatanaMotions.Defs);
            // The total of the latest pass, used as the denominator in the "registered x/y" logs;
            // null and failed definitions are counted too.
            defCount = defs.Count;

            int added = 0;
            foreach (var def in defs)
            {
                // Because an id goes into registered inside this loop, a second definition with
                // the same id in the same pass is skipped. A repeated pass only handles ids that
                // earlier passes missed.
                if (def == null || registered.ContainsKey(def.id)) continue;
                // TryGetValue leaves tried at 0 for an unseen id. For example, a definition that
                // fails on three calls reaches 3 and is skipped for the rest of the session.
                int tried; attempts.TryGetValue(def.id, out tried);
                if (tried >= 3) continue;  // do not retry a bad def forever

                // An upgrade with this id and the katana GUID that is already in the catalogue's
                // list is reused. Only when there is none is a new one created.
                SkinUpgrade s = FindExisting(existing, def.id) ?? Create(catalog, def);
                if (s == null) { attempts[def.id] = tried + 1; continue; }

                Alias(s);
                registered[def.id] = s;
                defsById[def.id] = def;
                // A reused upgrade may carry an older name, so it is renamed to the definition's
                // name.
                if (s.Name != def.name)
                    KatanaRegistry.SetMember(s, "_name", def.name);
                added++;
            }

            // The crab location is recomputed and the skin worker started on every pass that gets
            // this far, even when nothing new was added.
            UpdateCatalogCrabLocation();
            KatanaSkinWorker.Start();
            if (added > 0) KatanaPlugin.Verbose("[Katana] Cosmetics: registered " + added +
                " (total " + registered.Count + "/" + defCount + ").");
        }

        // Re-applies the definitions' names to the registered cosmetics.
        public static void RefreshTexts()
        {
            foreach (var kv in registered)
            {
                if (kv.Value == null) continue;
                KatanaCosmeticDef def;
                if (!defsById.TryGetValue(kv.Key, out def)) continue;
                // Definitions with an empty or null name leave the current name untouched.
                if (!string.IsNullOrEmpty(def.name)) KatanaRegistry.SetMember(kv.Value, "_name", def.name);
            }
        }

        // One failing def provider must not cost the others.
        private static void Collect(List<KatanaCosmeticDef> into, string what, Func<KatanaCosmeticDef[]> source)
        {
            try
            {
                var defs = source();
                // A provider returning null adds nothing. An exception is logged with the
                // provider's label and leaves the list as filled by the other providers.
                if (defs != null) into.AddRange(defs);
            }
            catch (Exception e)
            {
                if (KatanaPlugin.Logger != null)
                    KatanaPlugin.Logger.LogError("[Katana] Cosmetic defs (" + what + ") failed: " + e);
            }
        }

        // A cosmetic of ours already sitting in the catalogue's upgrade list is reused.
        private static SkinUpgrade FindExisting(List<Upgrade> list, int id)
        {
            for (int i = 0; i < list.Count; i++)
            {
                var s = list[i] as SkinUpgrade;
                // Matches on both the numeric id and the GUID string that Create passes to
                // PlayerData.RegisterUpgrade. An upgrade of another mod with the same id is
                // therefore not picked up.
                if (s != null && s.NumberID == id && s.ModGUID == "katana.mycopunk.melee") return s;
            }
            return null;
        }

        private static SkinUpgrade Create(Gun gear, KatanaCosmeticDef def)
        {
            try
            {
                // The properties delegate is called once here. A definition without properties
                // returns null, which RegisterCore counts as a failed attempt.
                var props = def.properties != null ? def.properties() : null;
                if (props == null || props.Length == 0)
                {
                    if (KatanaPlugin.Logger != null)
                        KatanaPlugin.Logger.LogWarning("[Katana] Cosmetic " + def.id + " '" + def.name +
                            "' has no properties; skipped.");
                    return null;
                }

                // An icon failure must not cost the cosmetic.
                Sprite icon = null;
                try
                {
                    var tex = def.icon != null ? def.icon() : null;
                    if (tex != null)
                    {
                        // The texture and sprite are flagged so unused-asset unloading keeps them.
                        // The sprite covers the whole texture, is centred, uses 100 pixels per
                        // unit and has a full-rect mesh.
                        tex.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                        icon = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                            new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
                        icon.name = "katana_cosmetic_icon_" + def.id;
                        icon.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                    }
                }
                catch (Exception e)
                {
                    if (KatanaPlugin.Logger != null)
                        KatanaPlugin.Logger.LogWarning("[Katana] Cosmetic " + def.id + " icon failed: " + e.Message);
                }

                var s = ScriptableObject.CreateInstance<SkinUpgrade>();
                s.name = "katana_cosmetic_" + def.id;
                s.hideFlags |= HideFlags.DontUnloadUnusedAsset;

                // The non-short-circuit & runs every SetMember even after one fails, so ok is
                // false if any write failed. Rarity and Flags are written through their
                // compiler-generated backing field names.
                bool ok = KatanaRegistry.SetMember(s, "id", def.id)
                    & KatanaRegistry.SetMember(s, "_name", def.name ?? ("katana_cosmetic_" + def.id))
                    & KatanaRegistry.SetMember(s, "<Rarity>k__BackingField", def.rarity)
                    & KatanaRegistry.SetMember(s, "<Flags>k__BackingField", default(Upgrade.UpgradeFlags))
                    & KatanaRegistry.SetMember(s, "skinType", def.type)
                    & KatanaRegistry.SetMember(s, "colorIcon", false);
                if (icon != null)
                    ok &= KatanaRegistry.SetMember(s, "icon", icon);
                // NumberID and SkinType are read back to confirm that the reflected writes took
                // effect. On failure, the half-built asset is destroyed.
                if (!ok || s.NumberID != def.id || s.SkinType != def.type)
                {
                    if (KatanaPlugin.Logger != null)
                        KatanaPlugin.Logger.LogWarning("[Katana] Cosmetic " + def.id +
                            ": could not set SkinUpgrade fields; skipped.");
                    UnityEngine.Object.Destroy(s);
                    return null;
                }

                s.SetProperties(props);
                PlayerData.RegisterUpgrade(s, gear, "katana.mycopunk.melee");
                // Registration is judged by whether the upgrade now appears in the catalogue's own
                // list. If it is missing, the id is reported as taken by another upgrade.
                if (!gear.Info.Upgrades.Contains(s))
                {
                    if (KatanaPlugin.Logger != null)
                        KatanaPlugin.Logger.LogWarning("[Katana] Cosmetic id " + def.id +
                            " is taken by another upgrade; skipped.");
                    return null;
                }
                return s;
            }
            catch (Exception e)
            {
                if (KatanaPlugin.Logger != null)
                    KatanaPlugin.Logger.LogError("[Katana] Creating cosmetic " + def.id + " '" + def.name + "' failed: " + e);
                return null;
            }
        }

        // Adds the cosmetic to PlayerData's upgrade id map so lookups by id find it.
        // Skipped on an id collision rather than shadowing another entry.
        private static FieldInfo upgradeIdsField;
        private static void Alias(SkinUpgrade s)
        {
            try
            {
                // The FieldInfo is looked up once and cached. If the lookup finds nothing, it
                // stays null and is tried again on the next call.
                if (upgradeIdsField == null)
                    upgradeIdsField = typeof(PlayerData).GetField("upgradeIDs", AnyStatic);
                var map = upgradeIdsField?.GetValue(null) as Dictionary<UpgradeID, Upgrade>;
                if (map == null)
                {
                    if (KatanaPlugin.Logger != null)
                        KatanaPlugin.Logger.LogWarning("[Katana] PlayerData.upgradeIDs not found: katana cosmetics " +
                            "cannot sync or be removed.");
                    return;
                }
                // The key uses the numeric id with a null second part, which the collision log
                // reports as "no mod".
                var key = new UpgradeID(s.NumberID, null);
                Upgrade existing;
                // A different non-null upgrade under this key keeps its place. Only a missing
                // entry, a null entry or s itself gets overwritten.
                if (map.TryGetValue(key, out existing) && existing != null && existing != s)
                {
                    if (KatanaPlugin.Logger != null)
                        KatanaPlugin.Logger.LogWarning("[Katana] Cosmetic id " + s.NumberID + " collides with '" +
                            ((UnityEngine.Object)existing).name + "' (no mod); alias skipped.");
                    return;
                }
                map[key] = s;
            }
            catch (Exception e)
            {
                if (KatanaPlugin.Logger != null)
                    KatanaPlugin.Logger.LogWarning("[Katana] Cosmetic alias " + s.NumberID + " failed: " + e.Message);
            }
        }

        public static void AfterPlayerDataAwake()
        {
            // Registration runs first so that GrantMissing sees the registered set. A grant
            // exception is logged and leaves the count at 0.
            RegisterAll();
            int granted = 0;
            try
            {
                granted = GrantMissing();
            }
            catch (Exception e)
            {
                if (KatanaPlugin.Logger != null)
                    KatanaPlugin.Logger.LogError("[Katana] Granting katana cosmetics failed: " + e);
            }
            // The summary is logged on the first call, and afterwards only when a call granted
            // something.
            if (!summaryLogged || granted > 0)
            {
                summaryLogged = true;
                bool grantOn = KatanaPlugin.GrantCosmeticsOn;
                if (KatanaPlugin.Logger != null)
                    KatanaPlugin.Logger.LogInfo("[Katana] Cosmetics: registered " + registered.Count + "/" + defCount +
                        ", granted " + granted + (grantOn ? "." : " (GrantAllCosmetics off)."));
            }
        }

        // Unlocks every registered cosmetic the player has never collected, once per session.
        public static int GrantMissing()
        {
            // The session flag is set only after every precondition passes. A call that returns
            // early because the catalogue or gear data is not ready, or because nothing is
            // registered yet, does not use up the grant. Once the flag is set, every later call
            // returns 0.
            if (grantedThisSession || registered.Count == 0) return 0;
            if (!KatanaPlugin.GrantCosmeticsOn) return 0;
            var catalog = KatanaRegistry.Catalog;
            if (catalog == null || PlayerData.Instance == null || PlayerData.GetGearData(catalog) == null)
                return 0;
            grantedThisSession = true;

            int granted = 0;
            foreach (var s in registered.Values)
            {
                try
                {
                    var info = PlayerData.GetUpgradeInfo(catalog, s);
                    if (info == null) continue;
                    // Cosmetics collected before, or with any instances, are left alone. Each of
                    // the rest is collected silently and unlocked if the new instance is still
                    // locked. Only successful collections are counted, and one failure is logged
                    // without stopping the loop.
                    if (info.TotalInstancesCollected > 0 || info.Instances != null && info.Instances.Count > 0) continue;
                    var instance = PlayerData.CollectInstance(catalog, s, PlayerData.UnlockFlags.Silent);
                    if (instance == null) continue;
                    if (!instance.IsUnlocked) instance.Unlock(true);
                    granted++;
                }
                catch (Exception e)
                {
                    if (KatanaPlugin.Logger != null)
                        KatanaPlugin.Logger.LogWarning("[Katana] Granting cosmetic " + s.NumberID + " failed: " + e.Message);
                }
            }
            return granted;
        }

        // Moves the catalogue gun's crab location onto the model's tsuba anchor.
        public static void UpdateCatalogCrabLocation()
        {
            try
            {
                var catalog = KatanaRegistry.Catalog;
                if (catalog == null) return;
                // Falls back to the catalogue's own transform when no crab parent is set.
                var parent = catalog.GunCrabParent != null ? catalog.GunCrabParent : catalog.transform;
                var model = FindModelRoot(catalog);
                var anchor = model != null ? model.Find("anchor_tsuba") : null;
                if (anchor == null || parent == null) return;

                // Expresses the tsuba anchor's pose in the parent's local space: the position
                // through InverseTransformPoint, and the rotation by pre-multiplying the inverse
                // of the parent's rotation.
                var position = parent.InverseTransformPoint(anchor.position);
                var rotation = Quaternion.Inverse(parent.rotation) * anchor.rotation;
                float parentScale = Mathf.Abs(parent.lossyScale.x);
                // The scale is the ratio of the x lossy scales. For example, an anchor at 0.5
                // under a parent at 2 gives 0.25. A parent scale at or below 1e-5 gives 1 instead
                // of dividing.
                float scale = parentScale > 1e-05f ? Mathf.Abs(anchor.lossyScale.x) / parentScale : 1f;
                KatanaRegistry.SetMember(catalog, "gunCrabLocation", new TransformData(position, rotation));
                KatanaRegistry.SetMember(catalog, "gunCrabScaleOverride", scale);
            }
            catch (Exception e)
            {
                if (KatanaPlugin.Logger != null)
                    KatanaPlugin.Logger.LogWarning("[Katana] Catalog crab location: " + e.Message);
            }
        }

        private static FieldInfo hooksField;

        private static void Hook()
        {
            if (hooked) return;
            hooked = true;
            // Swing, hit and kill events reach the effect component of each skin state on the gun.
            // Hit forwards only the heavy flag, and the point is not used.
            KatanaCosmetics.ModelBuilt += OnModelBuilt;
            KatanaCosmetics.Swing += (gun, move) => ForFx(gun, fx => fx.OnSwing(move));
            KatanaCosmetics.Hit += (gun, point, heavy) => ForFx(gun, fx => fx.OnHit(heavy));
            KatanaCosmetics.Kill += (gun, kills) => ForFx(gun, fx => fx.OnKill(kills));
        }

        private static void ForFx(Gun gun, Action<KatanaSkinFx> act)
        {
            // A gun without a skin state, or whose state has no effect component, ignores the
            // event.
            for (int i = 0; i < states.Count; i++)
                if (states[i].gear == gun && states[i].fx != null) act(states[i].fx);
        }

        private static void OnModelBuilt(Gun gun, Transform root, int layer, uint mask, bool owner)
        {
            // States of destroyed gear are released first. Each state of this gun is then attached
            // to the newly built root, which re-applies its materials even when the root is
            // unchanged.
            PurgeDead();
            for (int i = 0; i < states.Count; i++)
                if (states[i].gear == gun) Attach(states[i], root);
        }

        private static SkinState Find(IUpgradable gear, int lookId)
        {
            // Returns the first state matching both the gear and the look id, or null.
            for (int i = 0; i < states.Count; i++)
                if (states[i].gear == gear && states[i].look.id == lookId) return states[i];
            return null;
        }

        // The cord and fittings colours of the newest skin on this gun. Returns false
        // when the gun has no skin or the skin lacks a handle or fittings recipe.
        internal static bool TryTrimColours(Gun gun, out Color cord, out Color fitting)
        {
            // The out colours are white on every false return.
            cord = fitting = Color.white;
            if ((object)gun == null) return false;
            // Walking backwards makes the most recently added state for the gun win. If that state
            // lacks a handle or fittings recipe, the result is false and older states are not
            // consulted.
            for (int i = states.Count - 1; i >= 0; i--)
            {
                var s = states[i];
                if (s == null || s.gear != gun || s.look == null) continue;
                var h = s.look.handle;
                var f = s.look.fittings;
                if (h == null || f == null) return false;
                // The cord is plain ito when the accent is metal or fully transparent; otherwise
                // it is 35% of the way toward the accent. For example, ito (0,0,0) with accent
                // (1,0,0,1) gives (0.35,0,0).
                cord = h.accentIsMetal || h.itoAccent.a <= 0f
                    ? h.ito
                    : Color.Lerp(h.ito, h.itoAccent, 0.35f);
                fitting = f.metal;
                return true;
            }
            return false;
        }

        // Our model root on a gun: asked from KatanaCosmetics first, then found as a
        // "[Katana] model" child of the gun model, directly or one level deeper.
        internal static Transform FindModelRoot(Gun gun)
        {
            if (gun == null) return null;
            Transform root = null;
            // Exceptions from GetModelRoot are swallowed so the search by name still runs.
            try { root = KatanaCosmetics.GetModelRoot(gun); } catch { }
            if (root != null) return root;

            var anchor = gun.GunModel != null ? gun.GunModel : gun.transform;
            if (anchor == null) return null;
            var direct = anchor.Find("[Katana] model");
            if (direct != null) return direct;
            // Only one level below the direct children is searched, and the first match in child
            // order wins.
            for (int i = 0; i < anchor.childCount; i++)
            {
                var f = anchor.GetChild(i).Find("[Katana] model");
                if (f != null) return f;
            }
            return null;
        }

        // The catalogue model's material for a part, with the renderer memoised per
        // part. Null if unavailable.
        internal static Material CatalogPartMaterial(int index)
        {
            // Index 0 is the blade, 1 the handle and 2 the fittings; any other index gives null.
            if (index < 0 || index > 2) return null;
            try
            {
                var renderer = catalogRenderers[index];
                // A cached renderer that is null or destroyed triggers a new search. Lookups
                // therefore keep retrying until the catalogue model exists.
                if (renderer == null)
                {
                    var model = FindModelRoot(KatanaRegistry.Catalog);
                    if (model == null) return null;
                    var go = model.Find(index == 0 ? "blade" : index == 1 ? "handle" : "fittings");
                    renderer = go != null ? go.GetComponent<Renderer>() : null;
                    catalogRenderers[index] = renderer;
                }
                return renderer != null ? renderer.sharedMaterial : null;
            }
            catch { return null; }
        }

        // Painted copies of the three catalogue part materials for the preview.
        // Any missing master leaves the preview untouched.
        internal static void ApplyPreview(KatanaSkinLook look, int variant, List<SkinOverrideMaterial> overrideMaterials)
        {
            var cat = new Material[3];
            for (int p = 0; p < 3; p++)
            {
                cat[p] = CatalogPartMaterial(p);
                // All three masters are checked before any copy is made, so the list never gets a
                // partial set.
                if (cat[p] == null || cat[p].shader == null) return;
            }

            for (int p = 0; p < 3; p++)
            {
                // Each copy comes from SkinUpgrade.GetMaterial for the master's shader, takes the
                // master's properties, is painted, and is added paired with its master.
                var inst = SkinUpgrade.GetMaterial(cat[p].shader);
                inst.CopyPropertiesFromMaterial(cat[p]);
                inst.name = "[Katana] skin " + look.id + " " + SlotPart[p] + " (preview)";
                PaintMaterial(inst, cat[p], look, variant, SlotPart[p]);
                overrideMaterials.Add(new SkinOverrideMaterial(inst, cat[p]));
            }
        }

        // Replaces any skin already on this gear with painted copies of the gun's
        // current part materials (or the catalogue's) and attaches them to its model.
        internal static void ApplyLive(IUpgradable gear, KatanaSkinLook look, int variant)
        {
            if (gear == null) return;
            PurgeDead();
            // Walking backwards keeps indices valid while removing. Every earlier state of this
            // gear is released, so ApplyLive leaves one state per gear.
            for (int i = states.Count - 1; i >= 0; i--)
                if (states[i].gear == gear) { Release(states[i]); states.RemoveAt(i); }

            var s = new SkinState { gear = gear, look = look, variant = variant };
            var fg = gear as Gun;
            var root = fg != null ? FindModelRoot(fg) : null;

            for (int p = 0; p < 3; p++)
            {
                Material m = null;
                // The live model's material, unless it is already one of our instances.
                if (root != null)
                {
                    // Parts map to renderer names by index: 0 blade, 1 handle, 3 fittings. The
                    // wrap at 2 is not read here because it shares the handle's slot.
                    int rendererIndex = p == 0 ? 0 : p == 1 ? 1 : 3;
                    var go = root.Find(RendererNames[rendererIndex]);
                    var r = go != null ? go.GetComponent<Renderer>() : null;
                    m = r != null ? r.sharedMaterial : null;
                    // Our own painted copy is rejected as a source, so the new skin starts from
                    // the original material or the catalogue's, not from another skin's paint.
                    if (m != null && IsInstance(m)) m = null;
                }
                if (m == null) m = CatalogPartMaterial(p);
                // A part without any material keeps a null slot, which Attach and AddInstances
                // skip.
                if (m == null) continue;

                // new Material(m) copies the source, so the painting below does not change the
                // source material.
                var inst = new Material(m) { name = "[Katana] skin " + look.id + " " + SlotPart[p] };
                inst.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                PaintMaterial(inst, m, look, variant, SlotPart[p]);
                s.inst[p] = inst;
            }
            // The state is recorded even without a model root; OnModelBuilt attaches it once the
            // model is built.
            states.Add(s);

            if (root != null) Attach(s, root);
        }

        private static bool IsInstance(Material m)
        {
            // Scans every slot of every state, so the cost grows with the number of live skins.
            for (int i = 0; i < states.Count; i++)
                for (int p = 0; p < 3; p++)
                    if (states[i].inst[p] == m) return true;
            return false;
        }

        private static void Attach(SkinState s, Transform root)
        {
            if (root == null) return;
            try
            {
                // Renderers are captured only when the root changes. The old root's renderers are
                // restored and its effect destroyed first. The new renderers are then found by
                // name, and their current materials are saved as defaults unless they are already
                // our copies.
                if (s.root != root)
                {
                    if (s.root != null) RestoreRenderers(s);
                    if (s.fx != null) { UnityEngine.Object.Destroy(s.fx.gameObject); s.fx = null; }
                    for (int i = 0; i < 4; i++)
                    {
                        var t = root.Find(RendererNames[i]);
                        var r = t != null ? t.GetComponent<Renderer>() : null;
                        s.renderers[i] = r;
                        s.defaults[i] = r != null && !IsInstance(r.sharedMaterial) ? r.sharedMaterial : null;
                    }
                    s.root = root;
                }

                // Re-applied on every build, also for the same model.
                for (int i = 0; i < 4; i++)
                {
                    // RendererSlot maps the four renderers onto the three copies; a missing
                    // renderer or copy is skipped.
                    var r = s.renderers[i];
                    var mat = s.inst[RendererSlot[i]];
                    if (r == null || mat == null) continue;
                    // Our instance takes over the original material's shader.
                    var baseShader = s.defaults[i] != null ? s.defaults[i].shader : null;
                    if (baseShader != null && mat.shader != baseShader) mat.shader = baseShader;
                    if (r.sharedMaterial != mat) r.sharedMaterial = mat;
                }

                // The effect is created only for animated looks, and only once per root, since a
                // root change destroys the previous one.
                if (s.fx == null && s.look.Animated)
                {
                    bool owner = false;
                    // Ownership is read through NetworkBehaviour.IsOwner. Any exception, or gear
                    // that is not a Gun, leaves owner false.
                    try { owner = (s.gear as Gun) != null && ((NetworkBehaviour)(Gun)s.gear).IsOwner; } catch { }
                    s.fx = KatanaSkinFx.Attach(root, s.look, s.variant, s.inst[0], owner);
                }
            }
            catch (Exception e)
            {
                if (KatanaPlugin.Logger != null)
                    KatanaPlugin.Logger.LogWarning("[Katana] Skin " + s.look.id + " attach failed: " + e.Message);
            }
        }

        private static void RestoreRenderers(SkinState s)
        {
            for (int i = 0; i < 4; i++)
            {
                var r = s.renderers[i];
                if (r == null) continue;
                var mat = s.inst[RendererSlot[i]];
                // Only put the original back if the renderer still wears our instance.
                if (r.sharedMaterial == mat && s.defaults[i] != null) r.sharedMaterial = s.defaults[i];
                // Captured renderers and defaults are cleared even when nothing was restored, so
                // the next Attach captures them afresh.
                s.renderers[i] = null;
                s.defaults[i] = null;
            }
            s.root = null;
        }

        // Undoes everything this skin changed. Renderers are restored before the
        // instances they reference are destroyed.
        private static void Release(SkinState s)
        {
            try
            {
                RestoreRenderers(s);

                if (s.fx != null) UnityEngine.Object.Destroy(s.fx.gameObject);
                s.fx = null;

                for (int p = 0; p < 3; p++)
                {
                    if (s.inst[p] != null) UnityEngine.Object.Destroy(s.inst[p]);
                    // Slots are nulled so that IsInstance and AddInstances no longer see the
                    // destroyed copies.
                    s.inst[p] = null;
                }
            }
            catch (Exception e)
            {
                if (KatanaPlugin.Logger != null)
                    KatanaPlugin.Logger.LogWarning("[Katana] Skin release failed: " + e.Message);
            }
        }

        // Removes one skin from a live weapon: restores its renderers and frees it.
        internal static void RemoveLive(IUpgradable gear, int lookId)
        {
            var s = Find(gear, lookId);
            // Nothing happens when the gear has no state with this look id.
            if (s == null) return;
            Release(s);
            states.Remove(s);
        }

        private static void PurgeDead()
        {
            for (int i = states.Count - 1; i >= 0; i--)
            {
                var go = states[i].gear as UnityEngine.Object;
                // A non-null reference that compares equal to null is a destroyed Unity object.
                // Gear that is not a UnityEngine.Object is never purged here.
                if ((object)go != null && go == null) { Release(states[i]); states.RemoveAt(i); }
            }
        }

        // Adds this skin's three instances to the list, only those whose running
        // index falls inside the range; the index advances by three either way.
        internal static void AddInstances(IUpgradable gear, int lookId, List<Material> into, Range<int>? range, ref int index)
        {
            var s = Find(gear, lookId);
            for (int p = 0; p < 3; p++)
            {
                // A null range counts every index as inside, and the bounds are inclusive. For
                // example, with index 3 and range 4..5, slot 0 is skipped and slots 1 and 2 are
                // added, leaving index at 6. A missing state still advances the index by three.
                bool inRange = !range.HasValue || index >= range.Value.min && index <= range.Value.max;
                if (s != null && inRange && s.inst[p] != null) into.Add(s.inst[p]);
                index += 1;
            }
        }

        // Lazy cache of the albedo, spec and trim textures per look, texture variant and part.
        private static Texture2D[] Textures(KatanaSkinLook look, int variant, KatanaVisual.Part part)
        {
            int v = KatanaSkinWorker.TextureVariant(look, variant, part);
            // The key is built from the resolved texture variant, so skin variants that resolve to
            // the same texture variant share one set of textures.
            long key = KatanaSkinWorker.Key(look, v, part);
            Texture2D[] t;
            // A cached set is reused only while all three textures are still alive; otherwise it
            // is painted again and replaces the entry.
            if (textures.TryGetValue(key, out t) && t[0] != null && t[1] != null && t[2] != null) return t;

            var paint = KatanaSkinWorker.TakeOrPaint(look, v, part);

            t = new[]
            {
                NewTexture("katana_skin" + look.id + "_" + part + "_v" + v + "_albedo",
                    paint.w, paint.h, paint.wu, paint.wv, paint.albedo),
                NewTexture("katana_skin" + look.id + "_" + part + "_v" + v + "_spec",
                    paint.w, paint.h, paint.wu, paint.wv, paint.spec),
                NewTexture("katana_skin" + look.id + "_" + part + "_v" + v + "_trim",
                    paint.w, paint.h, paint.wu, paint.wv, paint.trim)
            };
            textures[key] = t;
            return t;
        }

        private static Texture2D NewTexture(string name, int w, int h, TextureWrapMode wu, TextureWrapMode wv, Color32[] px)
        {
            // RGBA32 with mipmaps. Apply(true, true) builds the mipmaps and makes the texture
            // non-readable. px must hold w times h pixels.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = name };
            t.wrapModeU = wu;
            t.wrapModeV = wv;
            t.filterMode = FilterMode.Bilinear;
            t.anisoLevel = 4;
            t.SetPixels32(px);
            t.Apply(true, true);
            t.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return t;
        }

        // Puts the look's textures and colours onto a material instance. Textures
        // already named "katana_*" are swapped by suffix; otherwise the common
        // albedo and specular slots are used.
        private static void PaintMaterial(Material m, Material source, KatanaSkinLook look, int variant, KatanaVisual.Part part)
        {
            var tex = Textures(look, variant, part);
            bool painted = false;
            // Only textures named "katana_" are swapped. An "_albedo" suffix receives the albedo
            // and counts as painted, while "_spec" receives the specular texture without counting.
            foreach (var prop in m.GetTexturePropertyNames())
            {
                var current = m.GetTexture(prop);
                if (current == null || current.name == null || !current.name.StartsWith("katana_")) continue;
                if (current.name.EndsWith("_albedo"))
                {
                    m.SetTexture(prop, tex[0]);
                    painted = true;
                }
                else if (current.name.EndsWith("_spec"))
                {
                    m.SetTexture(prop, tex[1]);
                }
            }
            if (!painted)
            {
                // Without a katana albedo slot, every present slot among _MainTex and _BaseMap
                // gets the albedo, and _SpecularMap gets the specular texture.
                foreach (var prop in new[] { "_MainTex", "_BaseMap" })
                {
                    if (m.HasProperty(prop))
                    {
                        m.SetTexture(prop, tex[0]);
                        painted = true;
                    }
                }
                if (m.HasProperty("_SpecularMap")) m.SetTexture("_SpecularMap", tex[1]);
            }

            // The shadow colour is derived from the source material and the look's base colour for
            // this part.
            if (m.HasProperty("_ShadowColor") && source != null)
                m.SetColor("_ShadowColor", KatanaVisual.ToonShadowColor(source, look.BaseColor(part)));
            if (m.HasProperty("_HueShift")) m.SetFloat("_HueShift", 0f);
            // Blade emission is set to the steel colour times 1.6, only when the copy already has
            // emission enabled.
            if (part == KatanaVisual.Part.Blade && m.IsKeywordEnabled("_EMISSION") && m.HasProperty("_EmissionColor"))
                m.SetColor("_EmissionColor", look.blade.steel * 1.6f);

            if (m.HasProperty("_OverlayTex"))
            {
                // The trim texture goes into the overlay slot, with overlay intensity, triplanar
                // and trim set to 0 and the tile set to 1.
                m.SetTexture("_OverlayTex", tex[2]);
                if (m.HasProperty("_OverlayIntensity")) m.SetFloat("_OverlayIntensity", 0f);
                if (m.HasProperty("_OverlayTile")) m.SetFloat("_OverlayTile", 1f);
                if (m.HasProperty("_Triplanar")) m.SetFloat("_Triplanar", 0f);
                if (m.HasProperty("_Trim")) m.SetFloat("_Trim", 0f);
            }

            // Spectral is set only on the blade and only when positive; otherwise the value copied
            // from the source stays.
            float spectral = look.Variant(variant).spectral;
            if (part == KatanaVisual.Part.Blade && spectral > 0f && m.HasProperty("_Spectral"))
                m.SetFloat("_Spectral", spectral);

            if (!painted && !loggedPaint)
            {
                // Warns once per session, for the first material that had no slot to paint.
                loggedPaint = true;
                if (KatanaPlugin.Logger != null)
                    KatanaPlugin.Logger.LogWarning("[Katana] Skin material '" + m.name + "' (shader " + m.shader?.name +
                        ") has no texture slot to paint; colours only.");
            }
        }

        /// <summary>
        /// Indices here are the ones used by SkinState.renderers, SkinState.defaults and
        /// RendererSlot.
        /// </summary>
        private static readonly string[] RendererNames = { "blade", "handle", "wrap", "fittings" };
        // The wrap shares the handle's material.
        private static readonly int[] RendererSlot = { 0, 1, 1, 2 };
        /// <summary>
        /// Indexed by copy slot: 0 blade, 1 handle, 2 fittings.
        /// </summary>
        private static readonly KatanaVisual.Part[] SlotPart =
            { KatanaVisual.Part.Blade, KatanaVisual.Part.Handle, KatanaVisual.Part.Fittings };
        private static readonly List<SkinState> states = new List<SkinState>();
        /// <summary>
        /// Renderer cache for CatalogPartMaterial, indexed by part.
        /// </summary>
        private static readonly Renderer[] catalogRenderers = new Renderer[3];
        private static readonly Dictionary<long, Texture2D[]> textures = new Dictionary<long, Texture2D[]>();

        /// <summary>
        /// Process-wide flags; nothing in this class resets them.
        /// </summary>
        private static bool hooked, grantedThisSession, summaryLogged;
        private static int defCount;
        private static bool loggedPaint;

        /// <summary>
        /// One per skinned gear. root stays null until Attach finds a model.
        /// </summary>
        private sealed class SkinState
        {
            public IUpgradable gear;
            public KatanaSkinLook look;
            public int variant;
            // Painted instances for blade, handle and fittings.
            public readonly Material[] inst = new Material[3];

            public Transform root;
            public KatanaSkinFx fx;
            // The renderers we swapped and the materials they wore before, restored
            // on rebuild/release.
            public readonly Renderer[] renderers = new Renderer[4];
            public readonly Material[] defaults = new Material[4];
        }
    }
}
