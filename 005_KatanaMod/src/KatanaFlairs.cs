/*
 * Turns eight collectible katana styles into cosmetic definitions and keeps each Gun's chosen
 * style in step with its effects object. Applying a KatanaFlair property calls SetPending, which
 * records the style, sets the slash theme and attaches a KatanaFlairFx if the gun already has a
 * model root. The ModelBuilt event caches layer, mask and first-person data, then attaches again
 * when a style is pending. Swing, Hit and Kill events go only to the fx attached to that gun. The
 * state lives in static dictionaries keyed by Gun, and Purge prunes them about every five seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KatanaMod
{
    // Катана — «засветки»: коллекционные стили с редкостью.
    // Каждая даёт только визуал, сама по себе ничего не меняет.
    internal static class KatanaFlairs
    {
        /// <summary>
        /// Ids are consecutive, so style i has id FirstId + i; style 3 gets 940424. Names, NamesEn
        /// and Rarities are indexed by style and must each hold Count entries.
        /// </summary>
        public const int FirstId = 940421;
        public const int Count = 8;

        private static readonly string[] Names =
        {
            "Тлеющие угольки", "Пыльца", "Лепестки", "Иней",
            "Грозовой разряд", "Светлячки", "Призма", "Разлом пустоты",
        };
        private static readonly string[] NamesEn =
        {
            "Smoldering Embers", "Pollen", "Petals", "Hoarfrost",
            "Storm Discharge", "Fireflies", "Prism", "Void Rift",
        };
        /// <summary>
        /// Two styles per tier, in style order: 0–1 Common, 2–3 Rare, 4–5 Epic, 6–7 Legendary.
        /// </summary>
        private static readonly Rarity[] Rarities =
        {
            Rarity.Common, Rarity.Common,
            Rarity.Rare, Rarity.Rare,
            Rarity.Epic, Rarity.Epic,
            Rarity.Legendary, Rarity.Legendary,
        };

        /// <summary>
        /// Both arrays are filled lazily by Icon and Theme and are indexed by style.
        /// </summary>
        private static Texture2D[] icons;
        private static KatanaSlashTheme[] themes;
        /// <summary>
        /// Set on the first EnsureHooks call so the event handlers are added only once.
        /// </summary>
        private static bool hooked;

        // gun → стиль.
        private static readonly Dictionary<Gun, int> pending = new Dictionary<Gun, int>();
        /// <summary>
        /// Holds the live fx per gun. Entries whose value compares equal to null are dropped by
        /// Purge and ClearPending.
        /// </summary>
        private static readonly Dictionary<Gun, KatanaFlairFx> attached = new Dictionary<Gun, KatanaFlairFx>();
        // слои из ModelBuilt.
        private static readonly Dictionary<Gun, BuildInfo> builds = new Dictionary<Gun, BuildInfo>();
        /// <summary>
        /// Unscaled time before which a non-forced Purge returns at once.
        /// </summary>
        private static float nextPurge;
        /// <summary>
        /// Shared by every LogError caller, so only the first failure of any kind is ever written.
        /// </summary>
        private static bool loggedError;

        /// <summary>
        /// Layer, rendering layer mask and first-person flag passed on to KatanaFlairFx.Create.
        /// </summary>
        private struct BuildInfo
        {
            public int layer;
            public uint mask;
            public bool fp;
        }

        /// <summary>
        /// Hooks, KatanaFxLevel and FlairTex are prepared before any definition exists, so a style
        /// applied through these defs already finds the handlers subscribed.
        /// </summary>
        public static KatanaCosmeticDef[] Defs()
        {
            EnsureHooks();
            KatanaFxLevel.Bind();
            FlairTex.Begin();
            var defs = new KatanaCosmeticDef[Count];
            for (int i = 0; i < Count; i++)
            {
                // A per-iteration copy. The for variable is shared across iterations, so lambdas
                // capturing i would all see Count once the loop ends.
                int style = i;
                defs[i] = new KatanaCosmeticDef
                {
                    id = FirstId + i,
                    nameRu = Names[i],
                    nameEn = NamesEn[i],
                    rarity = Rarities[i],
                    type = SkinType.Model,
                    properties = () => new UpgradeProperty[] { new KatanaFlair { style = style } },
                    icon = () => Icon(style),
                };
            }
            return defs;
        }

        /// <summary>
        /// Out-of-range styles are clamped, so 9 gives 7 and -1 gives 0. If painting fails, the
        /// slot stays null, null is returned and the next call tries again.
        /// </summary>
        public static Texture2D Icon(int style)
        {
            style = Mathf.Clamp(style, 0, Count - 1);
            if (icons == null) icons = new Texture2D[Count];
            if (icons[style] != null) return icons[style];
            try
            {
                int size = 128;
                var px = FlairArt.PaintIcon(style, size);
                var t = new Texture2D(size, size, TextureFormat.RGBA32, false)
                {
                    name = "katana_flair_icon_" + (FirstId + style),
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                    hideFlags = HideFlags.DontUnloadUnusedAsset,
                };
                t.SetPixels(px);
                // Uploads the pixels to the GPU. The texture was created without a mip chain, so
                // no mipmaps are generated.
                t.Apply(false);
                icons[style] = t;
            }
            catch (Exception ex)
            {
                KatanaPlugin.Logger?.LogError($"[Katana] flair icon {style} failed: {ex}");
            }
            return icons[style];
        }

        /// <summary>
        /// All eight themes are built together on first use and shared from then on. The index is
        /// clamped as in Icon.
        /// </summary>
        public static KatanaSlashTheme Theme(int style)
        {
            if (themes == null) themes = BuildThemes();
            return themes[Mathf.Clamp(style, 0, Count - 1)];
        }

        private static Color C(float r, float g, float b) { return new Color(r, g, b, 1f); }
        /// <summary>
        /// Every gradient is built with the same second argument, so only the colour or core keys
        /// differ between themes.
        /// </summary>
        private static Gradient G(string colors) { return FxUtil.Grad(colors, "0:1 1:1"); }

        /// <summary>
        /// Entry order must match style indices. Components above 1 in C are kept as given, because
        /// the Color constructor does not clamp.
        /// </summary>
        private static KatanaSlashTheme[] BuildThemes()
        {
            return new KatanaSlashTheme[]
            {
                // 0 — Тлеющие угольки.
                new KatanaSlashTheme
                {
                    name = "embers",
                    core = G("0:0 .3:.15 .7:.85 1:0"),
                    tint = G("0:#0a0200 .3:#3a0d02 .55:#a8350f .78:#e2701c .93:#ffb45a 1:#fff0d2"),
                    ink = C(0.17f, 0.05f, 0.02f), shimmer = 0.5f, flicker = 0.08f, linger = 1.1f,
                    flashCore = C(2.3f, 1.75f, 0.9f), flashTint = C(2.1f, 0.75f, 0.15f),
                    flashInk = C(0.2f, 0.05f, 0.02f),
                    waveCore = C(2.1f, 1.5f, 0.8f), waveGlow = C(2.3f, 0.6f, 0.1f),
                },
                // 1 — Пыльца.
                new KatanaSlashTheme
                {
                    name = "pollen",
                    core = G("0:0 .4:.25 .8:.65 1:0"),
                    tint = G("0:#2e2108 .3:#6e5420 .55:#b08b3c .78:#d8b79a .93:#fff3e0 1:#fffbf2"),
                    ink = C(0.62f, 0.46f, 0.16f), shimmer = 0.3f, width = 0.9f, linger = 1.15f,
                    flashCore = C(1.9f, 1.75f, 1.35f), flashTint = C(1.7f, 1.25f, 0.5f),
                    flashInk = C(0.45f, 0.32f, 0.1f),
                    waveCore = C(1.9f, 1.75f, 1.4f), waveGlow = C(1.6f, 1.1f, 0.4f),
                },
                // 2 — Лепестки: розовые.
                new KatanaSlashTheme
                {
                    name = "petals",
                    core = G("0:0 .4:.25 .8:.65 1:0"),
                    tint = G("0:#2e0418 .3:#6e1038 .55:#b03066 .78:#e2a0bf .93:#ffd9e6 1:#fff4f8"),
                    ink = C(0.62f, 0.06f, 0.38f), shimmer = 0.15f, width = 1.05f, linger = 1.2f,
                    flashCore = C(2.1f, 1.75f, 1.9f), flashTint = C(2.1f, 0.8f, 1.35f),
                    flashInk = C(0.42f, 0.03f, 0.25f),
                    waveCore = C(2.1f, 1.8f, 1.95f), waveGlow = C(2.1f, 0.6f, 1.25f),
                },
                // 3 — Иней: холод, синий + белый.
                new KatanaSlashTheme
                {
                    name = "frost",
                    core = G("0:0 .35:.35 .7:.9 1:0"),
                    tint = G("0:#00050f .3:#021a42 .55:#0644a0 .78:#3aa0e6 .93:#a6e0ff 1:#ebf9ff"),
                    ink = C(0.04f, 0.16f, 0.42f), shimmer = 0.7f, linger = 1.25f,
                    flashCore = C(1.9f, 2.15f, 2.5f), flashTint = C(0.7f, 1.55f, 2.5f),
                    flashInk = C(0.03f, 0.12f, 0.35f),
                    waveCore = C(1.9f, 2.15f, 2.5f), waveGlow = C(0.45f, 1.35f, 2.5f),
                },
                // 4 — Грозовой разряд: уже линии, больше ряби, короткий жизненный цикл.
                new KatanaSlashTheme
                {
                    name = "storm",
                    core = G("0:0 .2:.5 .45:.15 .7:.75 .9:.25 1:0"),
                    tint = G("0:#02030d .3:#0a0f46 .55:#3026b3 .75:#7f4ef5 .9:#c9b0ff 1:#f1ebff"),
                    ink = C(0.24f, 0.11f, 0.7f), flicker = 0.9f, shimmer = 0.25f, width = 0.95f, linger = 0.85f,
                    flashCore = C(2.3f, 2.5f, 3f), flashTint = C(0.8f, 1.5f, 3f),
                    flashInk = C(0.15f, 0.06f, 0.45f),
                    waveCore = C(2.1f, 2.4f, 3f), waveGlow = C(0.6f, 1.2f, 3f),
                },
                // 5 — Светлячки: зелёный, мягкий, медленный.
                new KatanaSlashTheme
                {
                    name = "fireflies",
                    core = G("0:0 .35:.2 .7:.85 1:0"),
                    tint = G("0:#011005 .3:#0a2612 .55:#1e7a2a .78:#5fcf3a .93:#b9ff8a 1:#f0ffe5"),
                    ink = C(0.04f, 0.2f, 0.04f), shimmer = 0.4f, linger = 1.15f,
                    flashCore = C(2f, 2.25f, 1.1f), flashTint = C(1.1f, 2.1f, 0.4f),
                    flashInk = C(0.03f, 0.16f, 0.03f),
                    waveCore = C(1.9f, 2.25f, 1f), waveGlow = C(0.9f, 2.25f, 0.35f),
                },
                // 6 — Призма: ходит радугой.
                new KatanaSlashTheme
                {
                    name = "prism",
                    core = G("0:1 .25:.25 .5:1 .75:0 1:1"),
                    tint = G("0:#ff3b3b .15:#ff9330 .32:#ffe433 .5:#46ffb6 .67:#3ca0ff .83:#8f3bff 1:#ff3b3b"),
                    ink = C(1.3f, 1.2f, 1.55f), hueScroll = 0.6f, shimmer = 0.35f, width = 1.05f, linger = 1.1f,
                    flashCore = C(2.5f, 2.5f, 2.5f), flashTint = C(1.1f, 1.7f, 2.5f),
                    flashInk = C(1f, 0.45f, 1.5f),
                    waveCore = C(2.5f, 2.5f, 2.5f), waveGlow = C(1.7f, 0.8f, 2.3f),
                },
                // 7 — Разлом пустоты: шлейф фиолетово-чёрный.
                new KatanaSlashTheme
                {
                    name = "void",
                    core = G("0:1 .25:.25 .5:1 .75:0 1:1"),
                    tint = G("0:#7b06ff .15:#2f0a6e .35:#0b0512 .55:#17032e .75:#4a0ab4 .88:#7400e6 1:#d16bff"),
                    ink = C(1.1f, 0.35f, 2.4f), flicker = 0.2f, shimmer = 0.25f, width = 1.1f, linger = 1.4f,
                    flashCore = C(1.6f, 1.1f, 2.5f), flashTint = C(1.2f, 0.3f, 2.3f),
                    flashInk = C(0.05f, 0f, 0.1f),
                    waveCore = C(1.4f, 0.9f, 2.5f), waveGlow = C(1f, 0.2f, 2.3f),
                },
            };
        }

        internal static void EnsureHooks()
        {
            // The flag is set before subscribing, so a re-entrant call cannot subscribe twice.
            if (hooked) return;
            hooked = true;
            // Подписки живут весь сеанс: стиля, которого нет, просто нет в словаре.
            KatanaCosmetics.ModelBuilt += OnModelBuilt;
            KatanaCosmetics.Swing += OnSwing;
            KatanaCosmetics.Hit += OnHit;
            KatanaCosmetics.Kill += OnKill;
        }

        /// <summary>
        /// The theme is set even when the model root is missing, so a later ModelBuilt for this gun
        /// finds the pending style and attaches. Without cached build info, layer and mask come
        /// from the "blade" child's renderer, falling back to the root's layer and mask 1. This
        /// derived info is not stored in builds.
        /// </summary>
        internal static void SetPending(Gun gun, int style, Pigeon.Movement.Player owner)
        {
            EnsureHooks();
            Purge(false);
            pending[gun] = style;
            KatanaSlashThemes.Set(gun, Theme(style));
            Transform model = KatanaCosmetics.GetModelRoot(gun);
            if (model == null) return;

            BuildInfo info;
            if (!builds.TryGetValue(gun, out info))
            {
                Transform blade = model.Find("blade");
                Renderer r = blade != null ? blade.GetComponent<Renderer>() : null;
                info.layer = r != null ? r.gameObject.layer : model.gameObject.layer;
                info.mask = r != null ? r.renderingLayerMask : 1u;
                bool fp = false;
                try
                {
                    // With no owner, gun.IsOwner decides. Any exception from these properties
                    // leaves fp false.
                    fp = owner != null ? owner.IsLocalPlayer : gun.IsOwner;
                }
                catch { }
                info.fp = fp;
            }
            Attach(gun, model, info, style);
        }

        /// <summary>
        /// Pending is dropped only when it still holds this style, so removing an older style does
        /// not wipe one applied after it. The fx is killed only when its Style matches.
        /// </summary>
        internal static void ClearPending(Gun gun, int style)
        {
            // Tests only for a null reference. An object that compares equal to null through an
            // overloaded operator still goes on.
            if ((object)gun == null) return;
            int cur;
            if (pending.TryGetValue(gun, out cur) && cur == style)
                pending.Remove(gun);
            KatanaSlashThemes.Clear(gun, Theme(style));
            KatanaFlairFx old;
            if (attached.TryGetValue(gun, out old))
            {
                // A stale entry is removed and nothing is killed.
                if (old == null)
                {
                    attached.Remove(gun);
                    return;
                }
                if (old.Style == style)
                {
                    attached.Remove(gun);
                    old.Kill();
                }
            }
        }

        /// <summary>
        /// An fx on the same root with the same style is kept as is. Anything else is removed and
        /// killed before a new one is created. If Create returns null, no entry is left, and any
        /// exception is logged once.
        /// </summary>
        private static void Attach(Gun gun, Transform root, BuildInfo info, int style)
        {
            try
            {
                KatanaFlairFx cur;
                if (attached.TryGetValue(gun, out cur))
                {
                    if (cur != null && cur.Root == root && cur.Style == style)
                        return;
                    attached.Remove(gun);
                    if (cur != null) cur.Kill();
                }
                KatanaFlairFx fx = KatanaFlairFx.Create(gun, root, style, info.layer, info.mask, info.fp);
                if (fx != null) attached[gun] = fx;
                KatanaPlugin.Verbose($"[Katana] flair {FirstId + style} attached to {gun.name} (fp={info.fp}, layer={info.layer}, mask={info.mask})");
            }
            catch (Exception ex)
            {
                LogError("attach", ex);
            }
        }

        /// <summary>
        /// Removes the entry only when it is this exact instance, so a replaced fx being torn down
        /// cannot remove its successor.
        /// </summary>
        internal static void Detached(KatanaFlairFx fx)
        {
            if ((object)fx == null || (object)fx.Gun == null) return;
            KatanaFlairFx cur;
            if (attached.TryGetValue(fx.Gun, out cur) && (object)cur == (object)fx)
                attached.Remove(fx.Gun);
        }

        /// <summary>
        /// Build info is overwritten on every build. A rebuilt model gives a new root, so Attach
        /// replaces the old fx instead of reusing it.
        /// </summary>
        private static void OnModelBuilt(Gun gun, Transform root, int layer, uint mask, bool ownerFP)
        {
            if ((object)gun == null || root == null) return;
            Purge(false);
            BuildInfo info = new BuildInfo { layer = layer, mask = mask, fp = ownerFP };
            builds[gun] = info;
            int style;
            if (pending.TryGetValue(gun, out style))
            {
                KatanaSlashThemes.Set(gun, Theme(style));
                Attach(gun, root, info, style);
            }
        }

        /// <summary>
        /// Swing, Hit and Kill events reach only guns with a non-null attached fx. Other guns are
        /// ignored.
        /// </summary>
        private static void OnSwing(Gun gun, int move)
        {
            KatanaFlairFx fx;
            if ((object)gun != null && attached.TryGetValue(gun, out fx) && fx != null)
                fx.OnSwing(move);
        }

        private static void OnHit(Gun gun, Vector3 point, bool heavy)
        {
            KatanaFlairFx fx;
            if ((object)gun != null && attached.TryGetValue(gun, out fx) && fx != null)
                fx.OnHit(point, heavy);
        }

        private static void OnKill(Gun gun, int kills)
        {
            KatanaFlairFx fx;
            if ((object)gun != null && attached.TryGetValue(gun, out fx) && fx != null)
                fx.OnKill(kills);
        }

        /// <summary>
        /// A reused buffer, because dictionary entries cannot be removed while they are being
        /// enumerated.
        /// </summary>
        private static readonly List<Gun> purgeList = new List<Gun>();

        /// <summary>
        /// Throttled to once per five seconds of unscaled time unless forced. A Dictionary cannot
        /// hold a null reference as a key, so the key checks catch only keys that compare equal to
        /// null through an overloaded operator.
        /// </summary>
        private static void Purge(bool force)
        {
            if (!force && Time.unscaledTime < nextPurge) return;
            nextPurge = Time.unscaledTime + 5f;
            purgeList.Clear();
            foreach (var kv in pending)
                if (kv.Key == null) purgeList.Add(kv.Key);
            foreach (Gun g in purgeList)
            {
                int style;
                // The theme of a dropped pending gun is cleared too, so it does not outlive the
                // entry.
                if (pending.TryGetValue(g, out style))
                    KatanaSlashThemes.Clear(g, Theme(style));
                pending.Remove(g);
            }
            purgeList.Clear();
            foreach (var kv in attached)
                if (kv.Key == null || kv.Value == null) purgeList.Add(kv.Key);
            foreach (Gun g in purgeList)
                attached.Remove(g);
            purgeList.Clear();
            foreach (var kv in builds)
                if (kv.Key == null) purgeList.Add(kv.Key);
            foreach (Gun g in purgeList)
                builds.Remove(g);
            purgeList.Clear();
        }

        internal static void LogError(string what, Exception ex)
        {
            // Stays true for the rest of the session. Later failures of any kind are not written.
            if (loggedError) return;
            loggedError = true;
            KatanaPlugin.Logger?.LogError($"[Katana] flair {what} failed (logged once): {ex}");
        }
    }

    [Serializable]
    internal sealed class KatanaFlair : SkinUpgradeProperty
    {
        /// <summary>
        /// The style index (0..Count-1) that Apply and Remove pass to KatanaFlairs.
        /// </summary>
        public int style;

        /// <summary>
        /// Chance and GetPropertyChance both return 1, so the property is never rolled away.
        /// </summary>
        public override float Chance { get { return 1f; } }

        public override float GetPropertyChance(Pigeon.Math.Random rand, IUpgradable gear)
        {
            return 1f;
        }

        public override void Apply(IUpgradable gear, Upgrade upgrade, int seed, ref Pigeon.Math.Random rand,
                                   Pigeon.Movement.Player owner, ref bool modifiedSkin, List<SkinOverrideMaterial> overrideMaterials)
        {
            // Calls that pass a material override list do nothing. Only calls without one reach
            // SetPending.
            if (overrideMaterials != null) return;
            try
            {
                Gun gun = gear as Gun;
                // Gear that is not a Gun is ignored.
                if ((object)gun != null) KatanaFlairs.SetPending(gun, style, owner);
            }
            catch (Exception ex)
            {
                KatanaFlairs.LogError("apply", ex);
            }
        }

        public override void Remove(IUpgradable gear, IUpgradable prefab, Upgrade upgrade, int seed, ref Pigeon.Math.Random rand, Pigeon.Movement.Player owner)
        {
            try
            {
                Gun gun = gear as Gun;
                // Passes this property's style, so ClearPending undoes only its own style.
                if ((object)gun != null) KatanaFlairs.ClearPending(gun, style);
            }
            catch (Exception ex)
            {
                KatanaFlairs.LogError("remove", ex);
            }
        }
    }
}
