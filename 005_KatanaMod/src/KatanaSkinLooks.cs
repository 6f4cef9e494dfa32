/*
 * Builds, once and on first use, a table of eight katana skin looks with ids 940401 to 940408.
 * Each look pairs blade, handle and fittings recipes with optional effects, variants and a lazily
 * called factory of upgrade modifiers. Get and All read the table directly. Defs walks the id
 * range in order and wraps each look in a KatanaCosmeticDef whose properties and icon are lambdas,
 * run only when the caller invokes them. Ensure builds the whole table under a lock and publishes
 * it in one assignment, while VanillaPreset keeps its own lazily filled cache of presets harvested
 * from other gear.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KatanaMod
{
    // =====================================================================
    // Облики катаны: у каждого скина свой рецепт клинка, рукояти и фурнитуры,
    // свои эффекты и варианты, а также статовые модификаторы апгрейда.
    // =====================================================================
    internal static class KatanaSkinLooks
    {
        /// <summary>
        /// The first look's id comes from this constant, but the other seven use literal ids. Those
        /// literals must stay within FirstId+1 to FirstId+Count-1, or Defs will not list them,
        /// although Get and All still will.
        /// </summary>
        public const int FirstId = 940401;
        /// <summary>
        /// This is both the width of the id range Defs walks and the initial capacity of its list.
        /// With FirstId 940401 the range is 940401 through 940408 inclusive.
        /// </summary>
        public const int Count = 8;
        /// <summary>
        /// Stays null until Ensure assigns the finished dictionary, and it is never reassigned
        /// after that. Readers outside the lock rely on that single assignment.
        /// </summary>
        static Dictionary<int, KatanaSkinLook> looks;

        /// <summary>
        /// Trim identifiers are passed as trimID to the trim properties. The looks below use
        /// TrimGilt with GoldTrim and TrimStarSilver with SilverTrim.
        /// </summary>
        public const string TrimGilt = "katana_trim_gilt";
        public const string TrimChrome = "katana_trim_chrome";
        public const string TrimStarSilver = "katana_trim_starsilver";

        /// <summary>
        /// Lock object that serialises the first build of looks in Ensure.
        /// </summary>
        static readonly object gate = new object();

        /// <summary>
        /// Returns null for any id with no look, including ids outside the FirstId range.
        /// </summary>
        public static KatanaSkinLook Get(int id)
        {
            Ensure();
            // TryGetValue avoids an exception on unknown ids, and the ternary turns a miss into
            // null.
            return looks.TryGetValue(id, out var v) ? v : null;
        }

        /// <summary>
        /// Exposes the dictionary's value collection itself. Its enumeration order is the
        /// Dictionary's order, not an id order, so use Defs when an ordered listing is needed.
        /// </summary>
        public static IEnumerable<KatanaSkinLook> All
        {
            get { Ensure(); return looks.Values; }
        }

        /// <summary>
        /// Builds a new array on every call, ordered by ascending id. Ids in the range with no look
        /// are skipped, so the result may be shorter than Count.
        /// </summary>
        public static KatanaCosmeticDef[] Defs()
        {
            Ensure();
            var r = new List<KatanaCosmeticDef>(Count);
            // Walks i = 940401 up to 940408, because the bound FirstId + Count is exclusive.
            for (int i = FirstId; i < FirstId + Count; i++)
            {
                // Skips gaps in the id range instead of adding a null def.
                if (!looks.TryGetValue(i, out var look)) continue;
                // The `out var look` declared inside the loop body is a fresh variable on each
                // pass. The properties and icon lambdas therefore each capture their own look, not
                // the last one.
                r.Add(new KatanaCosmeticDef
                {
                    id = look.id,
                    nameRu = look.name,
                    nameEn = look.nameEn,
                    rarity = look.rarity,
                    type = SkinType.Colour,
                    properties = () =>
                    {
                        // The KatanaSkinMaterial entry that links the def back to its look by id
                        // is always first. It is present even when the modifiers are missing or
                        // fail.
                        var ps = new List<UpgradeProperty> { new KatanaSkinMaterial { lookId = look.id } };
                        // Looks with no modifiers factory yield just the material property.
                        if (look.modifiers != null)
                        {
                            // The modifier lambdas below build their whole array before the
                            // foreach starts. A throw therefore stops before any modifier is
                            // added, leaving only the material entry.
                            try
                            {
                                // The factory runs again on every properties call, so each call
                                // gets new property objects and a fresh VanillaPreset lookup. Null
                                // entries are dropped, which is how a preset that was not found
                                // disappears from the result.
                                foreach (var p in look.modifiers())
                                    if (p != null) ps.Add(p);
                            }
                            catch (Exception e)
                            {
                                // The warning names the look id and the exception message, and the
                                // def is still returned.
                                KatanaPlugin.Logger?.LogWarning($"[Katana] skin {look.id} modifiers failed: {e.Message}");
                            }
                        }
                        // Returns material first, followed by the non-null modifiers in the order
                        // the look lists them.
                        return ps.ToArray();
                    },
                    icon = () => KatanaSkinIcons.Create(look),
                });
            }
            // One def per look found in the id range, in id order.
            return r.ToArray();
        }

        // --- сборщики статовых модификаторов ---

        static AnimationCurve Lin(float a, float b) => AnimationCurve.Linear(0f, a, 1f, b);

        /// <summary>
        /// Symmetric curve around zero. For example, Hue(0.25f, 0.05f) gives chance 0.25 with a
        /// linear curve from -0.05 at 0 to 0.05 at 1.
        /// </summary>
        static SkinUpgradeProperty_Hue Hue(float chance, float range) => new SkinUpgradeProperty_Hue
        {
            chance = chance, curve = Lin(-range, range),
        };

        /// <summary>
        /// The curve runs from lo to hi. For example, Saturation(0.3f, 0.65f, 1.35f) gives chance
        /// 0.3 with a curve from 0.65 at 0 to 1.35 at 1.
        /// </summary>
        static SkinUpgradeProperty_Saturation Saturation(float chance, float lo, float hi) => new SkinUpgradeProperty_Saturation
        {
            chance = chance, curve = Lin(lo, hi),
        };

        // Золотая окантовка: статовый цвет #fcad03, тёплый тинт и лёгкий сдвиг оттенка.
        static SkinUpgradeProperty_Trim GoldTrim(float chance, string id) => new SkinUpgradeProperty_Trim
        {
            chance = chance,
            curve = Lin(0.6f, 1f),
            trimID = id,
            statColor = "fcad03",
            trimColor = new Color(0.255f, 0.11f, 0.012f, 0f),
            trimSpecular = new Color(77.874f, 25.483f, 3.669f, 1f),
            hueChance = 1f,
            maxHue = 0.02f,
        };

        // Серебряная окантовка: холодный статовый цвет; оттенок сдвигается только при maxHue > 0.
        static SkinUpgradeProperty_Trim SilverTrim(float chance, string id, float maxHue = 0f) => new SkinUpgradeProperty_Trim
        {
            chance = chance,
            curve = Lin(0.6f, 1f),
            trimID = id,
            statColor = "c8d4ff",
            trimColor = new Color(0.16f, 0.17f, 0.2f, 0f),
            trimSpecular = new Color(30f, 32f, 40f, 1f),
            hueChance = maxHue > 0f ? 1f : 0f,
            maxHue = maxHue,
        };

        // Ванильный UpgradePreset берётся из скин-апгрейдов существующего
        // снаряжения (кроме катаны), а не из собственного ассета.
        static SkinUpgradeProperty_Preset VanillaPreset(string name, float chance)
        {
            // Any exception during the harvest or the lookup makes this return null. The
            // properties lambda in Defs then drops that null.
            try
            {
                // The cache is filled only on the first call. If Global.Instance or its AllGear is
                // null at that moment, the dictionary stays empty and every later call returns
                // null.
                if (presets == null)
                {
                    presets = new Dictionary<string, UpgradePreset>();
                    if (Global.Instance?.AllGear != null)
                        foreach (var g in Global.Instance.AllGear)
                        {
                            // Skips null gear, gear without Info, and any gear KatanaRegistry
                            // reports as a katana.
                            if (g == null || g.Info == null || KatanaRegistry.IsKatana(g)) continue;
                            foreach (var u in g.Info.Upgrades)
                            {
                                // Only SkinUpgrade entries carry the property lists searched here.
                                if (!(u is SkinUpgrade su)) continue;
                                foreach (var p in su.Properties)
                                {
                                    // Keeps only preset properties that have a preset and are not
                                    // flagged randomContainer.
                                    if (!(p is SkinUpgradeProperty_Preset pp) || pp.preset == null || pp.randomContainer) continue;
                                    // On duplicate names the first preset met in AllGear order
                                    // wins, and later ones are ignored.
                                    if (!presets.ContainsKey(pp.preset.name))
                                        presets[pp.preset.name] = pp.preset;
                                }
                            }
                        }
                }
                // Looks up by UpgradePreset.name and builds a new property with the requested
                // chance on each call. An unknown name yields null.
                return presets.TryGetValue(name, out var pr) && pr != null
                    ? new SkinUpgradeProperty_Preset { chance = chance, preset = pr }
                    : null;
            }
            catch { return null; }
        }
        /// <summary>
        /// Shared preset cache, keyed by preset name. It is filled by VanillaPreset outside the
        /// gate lock, not by Ensure.
        /// </summary>
        static Dictionary<string, UpgradePreset> presets;

        /// <summary>
        /// Opaque colour shorthand with alpha fixed at 1. The three-argument new Color calls used
        /// in some looks also give alpha 1.
        /// </summary>
        static Color C(float r, float g, float b) => new Color(r, g, b, 1f);

        /// <summary>
        /// Double-checked initialisation. The first caller builds the table, and every caller
        /// afterwards returns on the null check.
        /// </summary>
        static void Ensure()
        {
            // Fast path taken after the table exists, with no lock.
            if (looks != null) return;
            lock (gate)
            {
                // Rechecks after acquiring the lock, so a second thread that waited here does not
                // build a second table.
                if (looks != null) return;
                // The table is built into a local dictionary and assigned to looks only at the
                // very end. No reader can see a partly filled table.
                var d = new Dictionary<int, KatanaSkinLook>();
                // Indexer assignment means a repeated id silently replaces the earlier look
                // instead of throwing.
                void Add(KatanaSkinLook l) => d[l.id] = l;

                // Blued Steel is COMMON and has no fx or variants. Its modifiers give a Hue curve
                // from -0.05 to 0.05 at chance 0.25, plus a Glittering preset at chance 0.01 when
                // that preset exists.
                Add(new KatanaSkinLook
                {
                    id = FirstId, name = "Воронёная сталь", nameEn = "Blued Steel", rarity = Rarity.COMMON,
                    blade = new BladeRecipe
                    {
                        steel = C(0.27f, 0.33f, 0.47f), shinogi = C(0.16f, 0.20f, 0.31f), mune = C(0.55f, 0.62f, 0.76f),
                        yakiba = C(0.80f, 0.86f, 0.95f), nioi = C(0.93f, 0.97f, 1.00f),
                        hamon = HamonStyle.Notare, hamonBase = 0.68f, hamonAmp = 0.045f, seed = 11,
                        nie = 0.25f, ashi = 0.30f, hada = HadaStyle.Itame, hadaStrength = 0.08f,
                        hori = Horimono.Bohi,
                    },
                    handle = new HandleRecipe
                    {
                        ito = C(0.08f, 0.08f, 0.10f), itoAccent = C(0.20f, 0.22f, 0.28f), pattern = ItoPattern.Plain,
                        same = C(0.90f, 0.89f, 0.84f), sameNodule = C(0.97f, 0.96f, 0.92f), sameGloss = 0.35f,
                    },
                    fittings = new FittingsRecipe
                    {
                        metal = C(0.80f, 0.82f, 0.87f), finish = MetalFinish.Nanako,
                        plate = C(0.20f, 0.23f, 0.30f), plateFinish = MetalFinish.Hammered,
                        rim = C(0.70f, 0.73f, 0.80f), seppa = C(0.78f, 0.80f, 0.86f),
                    },
                    // Небольшой сдвиг оттенка + редкий пресет Glittering.
                    modifiers = () => new UpgradeProperty[]
                    {
                        Hue(0.25f, 0.05f),
                        VanillaPreset("Glittering", 0.01f),
                    },
                });

                // Sand Wanderer sets no hamonAmp, hori or polish, so those fields keep the
                // recipe's defaults. metalIsTrim is explicitly false here.
                Add(new KatanaSkinLook
                {
                    id = 940402, name = "Песчаный путник", nameEn = "Sand Wanderer", rarity = Rarity.COMMON,
                    blade = new BladeRecipe
                    {
                        steel = C(0.70f, 0.71f, 0.72f), shinogi = C(0.50f, 0.51f, 0.53f), mune = C(0.86f, 0.86f, 0.86f),
                        yakiba = C(0.95f, 0.94f, 0.90f), nioi = C(1.00f, 0.99f, 0.95f),
                        hamon = HamonStyle.Suguha, hamonBase = 0.70f, seed = 22,
                        nie = 0.15f, ashi = 0.15f, hada = HadaStyle.Masame, hadaStrength = 0.06f,
                    },
                    handle = new HandleRecipe
                    {
                        ito = C(0.72f, 0.61f, 0.42f), itoAccent = C(0.44f, 0.31f, 0.19f), pattern = ItoPattern.EdgeStripe,
                        same = C(0.70f, 0.56f, 0.34f), sameNodule = C(0.86f, 0.74f, 0.50f), sameGloss = 0.65f,
                        sameSparkle = true,
                    },
                    fittings = new FittingsRecipe
                    {
                        metal = C(0.91f, 0.87f, 0.75f), finish = MetalFinish.Polished,
                        plate = C(0.66f, 0.53f, 0.35f), plateFinish = MetalFinish.Sand,
                        rim = C(0.42f, 0.30f, 0.19f), seppa = C(0.88f, 0.83f, 0.70f),
                        metalIsTrim = false,
                    },
                    // Только разброс насыщенности.
                    modifiers = () => new UpgradeProperty[]
                    {
                        Saturation(0.3f, 0.65f, 1.35f),
                    },
                });

                // Copper Scale has a Coppertone curve from 0.35 to 1 at chance 0.35, a Hue curve
                // from -0.04 to 0.04 at chance 0.15, and a Gilded preset at chance 0.04.
                Add(new KatanaSkinLook
                {
                    id = 940403, name = "Медная окалина", nameEn = "Copper Scale", rarity = Rarity.UNCOMMON,
                    blade = new BladeRecipe
                    {
                        steel = C(0.72f, 0.50f, 0.33f), shinogi = C(0.44f, 0.27f, 0.17f), mune = C(0.88f, 0.70f, 0.52f),
                        yakiba = C(0.99f, 0.87f, 0.63f), nioi = C(1.00f, 0.95f, 0.78f), polish = C(1.00f, 0.97f, 0.88f),
                        hamon = HamonStyle.Gunome, hamonBase = 0.66f, hamonAmp = 0.075f, seed = 33,
                        nie = 0.50f, ashi = 0.65f, hada = HadaStyle.Mokume, hadaStrength = 0.12f,
                    },
                    handle = new HandleRecipe
                    {
                        ito = C(0.30f, 0.17f, 0.10f), itoAccent = C(0.86f, 0.50f, 0.28f), pattern = ItoPattern.CenterStripe,
                        accentIsMetal = true,
                        same = C(0.84f, 0.74f, 0.56f), sameNodule = C(0.93f, 0.85f, 0.68f), sameGloss = 0.45f,
                    },
                    fittings = new FittingsRecipe
                    {
                        metal = C(0.88f, 0.50f, 0.29f), finish = MetalFinish.WaveLines,
                        plate = C(0.62f, 0.34f, 0.20f), plateFinish = MetalFinish.Hammered, motif = TsubaMotif.Seigaiha,
                        rim = C(0.90f, 0.55f, 0.32f), seppa = C(0.86f, 0.52f, 0.30f),
                        patina = C(0.30f, 0.64f, 0.53f), patinaAmount = 0.30f,
                    },
                    // Медный тон + сдвиг оттенка + редкий пресет Gilded.
                    modifiers = () => new UpgradeProperty[]
                    {
                        new SkinUpgradeProperty_Coppertone { chance = 0.35f, curve = Lin(0.35f, 1f) },
                        Hue(0.15f, 0.04f),
                        VanillaPreset("Gilded", 0.04f),
                    },
                });

                // Crimson Temper has a Bloodmetal curve from 0.4 to 1 at chance 0.35, a Saturation
                // curve from 0.85 to 1.3 at chance 0.2, and Gilded at chance 0.04. Like Sand
                // Wanderer it sets metalIsTrim to false.
                Add(new KatanaSkinLook
                {
                    id = 940404, name = "Багровая закалка", nameEn = "Crimson Temper", rarity = Rarity.UNCOMMON,
                    blade = new BladeRecipe
                    {
                        steel = C(0.19f, 0.17f, 0.19f), shinogi = C(0.12f, 0.10f, 0.12f), mune = C(0.42f, 0.38f, 0.40f),
                        yakiba = C(0.70f, 0.12f, 0.14f), nioi = C(1.00f, 0.38f, 0.32f), polish = C(1.00f, 0.80f, 0.76f),
                        hamon = HamonStyle.Choji, hamonBase = 0.64f, hamonAmp = 0.09f, seed = 44,
                        nie = 0.55f, ashi = 0.50f, hada = HadaStyle.Itame, hadaStrength = 0.10f,
                    },
                    handle = new HandleRecipe
                    {
                        ito = C(0.09f, 0.07f, 0.08f), itoAccent = C(0.72f, 0.10f, 0.12f), pattern = ItoPattern.EdgeStripe,
                        same = C(0.62f, 0.08f, 0.10f), sameNodule = C(0.82f, 0.18f, 0.18f), sameGloss = 0.80f,
                    },
                    fittings = new FittingsRecipe
                    {
                        metal = C(0.22f, 0.18f, 0.22f), finish = MetalFinish.Nanako,
                        plate = C(0.15f, 0.13f, 0.15f), plateFinish = MetalFinish.Hammered, motif = TsubaMotif.Sakura,
                        inlay = C(0.88f, 0.16f, 0.20f), rim = C(0.30f, 0.26f, 0.29f), seppa = C(0.78f, 0.56f, 0.26f),
                        metalIsTrim = false,
                    },
                    // Кровавый металл + насыщенность + редкий пресет Gilded.
                    modifiers = () => new UpgradeProperty[]
                    {
                        new SkinUpgradeProperty_Bloodmetal { chance = 0.35f, curve = Lin(0.4f, 1f) },
                        Saturation(0.2f, 0.85f, 1.3f),
                        VanillaPreset("Gilded", 0.04f),
                    },
                });

                // nn is reused for three looks. It is reassigned to a new object before each Add,
                // and the dictionary keeps a reference to whichever object was added.
                var nn = new KatanaSkinLook
                {
                    id = 940405, name = "Неоновая ночь", nameEn = "Neon Night", rarity = Rarity.RARE,
                    // Сдвиг оттенка варианта распространяется и на неоновые акценты.
                    hueShiftsAccents = true,
                    blade = new BladeRecipe
                    {
                        steel = C(0.24f, 0.26f, 0.32f), shinogi = C(0.14f, 0.15f, 0.20f), mune = C(0.48f, 0.52f, 0.62f),
                        yakiba = C(0.30f, 0.34f, 0.42f), nioi = C(0.20f, 0.95f, 1.00f), polish = C(0.75f, 0.85f, 1.00f),
                        hamon = HamonStyle.Midare, hamonBase = 0.66f, hamonAmp = 0.06f, seed = 55,
                        nie = 0.20f, ashi = 0f, hada = HadaStyle.Masame, hadaStrength = 0.05f,
                        hori = Horimono.Circuit, horiInlay = C(0.20f, 0.95f, 1f),
                        special = BladeSpecial.NeonHamon, accent = C(0.15f, 0.95f, 1.00f),
                    },
                    handle = new HandleRecipe
                    {
                        ito = C(0.06f, 0.06f, 0.08f), itoAccent = C(0.15f, 0.95f, 1.00f), pattern = ItoPattern.CenterStripe,
                        same = C(0.09f, 0.09f, 0.12f), sameNodule = C(0.16f, 0.17f, 0.22f), sameGloss = 0.85f,
                    },
                    fittings = new FittingsRecipe
                    {
                        metal = C(0.16f, 0.17f, 0.21f), finish = MetalFinish.WaveLines,
                        plate = C(0.08f, 0.08f, 0.11f), plateFinish = MetalFinish.Polished, motif = TsubaMotif.Circuit,
                        inlay = C(0.15f, 0.95f, 1.00f), rim = C(0.45f, 0.49f, 0.57f), seppa = C(0.40f, 0.43f, 0.50f),
                    },
                    fx = new SkinFxSpec
                    {
                        glow = GlowStyle.HamonLine, glowColor = C(0.15f, 0.95f, 1.00f), glowIntensity = 2.6f,
                        pulsePeriod = 2.6f, pulseDepth = 0.40f,
                        sheen = true, sheenOnSwing = true, sheenPeriod = 0f, sheenColor = C(0.6f, 1f, 1f),
                        swingBurst = 6,
                        moteColor = C(0.15f, 0.95f, 1.00f), moteColor2 = C(0.80f, 1f, 1f),
                    },
                    variants = new[]
                    {
                        new SkinVariant { weight = 0.55f },
                        new SkinVariant { weight = 0.20f, hue = 0.40f, suffix = "пурпурный неон", suffixEn = "purple neon" },
                        new SkinVariant { weight = 0.15f, hue = 0.78f, suffix = "кислотный неон", suffixEn = "acid neon" },
                        new SkinVariant { weight = 0.10f, hue = 0.58f, suffix = "янтарный неон", suffixEn = "amber neon" },
                    },
                    iconGlow = C(0.15f, 0.95f, 1.00f),
                    modifiers = () => new UpgradeProperty[]
                    {
                        GoldTrim(0.2f, TrimGilt),
                        Saturation(0.2f, 0.75f, 1.30f),
                        VanillaPreset("Glittering", 0.03f),
                    },
                };
                // Stores the Neon Night object. The variant weights 0.55, 0.20, 0.15 and 0.10 sum
                // to 1.00, and only the first variant has no hue or suffix.
                Add(nn);

                // Damascus Waves has no variants, and its modifiers match Neon Night's.
                // GoldTrim(0.2f, TrimGilt) gives chance 0.2, a curve from 0.6 to 1, hueChance 1
                // and maxHue 0.02.
                Add(new KatanaSkinLook
                {
                    id = 940406, name = "Волны дамаска", nameEn = "Damascus Waves", rarity = Rarity.RARE,
                    blade = new BladeRecipe
                    {
                        steel = C(0.60f, 0.62f, 0.66f), shinogi = C(0.42f, 0.44f, 0.49f), mune = C(0.82f, 0.84f, 0.88f),
                        yakiba = C(0.93f, 0.94f, 0.97f), nioi = C(1.00f, 1.00f, 1.00f),
                        hamon = HamonStyle.Notare, hamonBase = 0.72f, hamonAmp = 0.04f, seed = 66,
                        nie = 0.35f, ashi = 0.20f, hada = HadaStyle.Damascus, hadaStrength = 0.60f,
                        hadaDark = C(0.26f, 0.28f, 0.34f), hadaLight = C(0.86f, 0.88f, 0.92f),
                        hori = Horimono.Waves, horiInlay = C(1.00f, 0.80f, 0.34f),
                    },
                    handle = new HandleRecipe
                    {
                        ito = C(0.10f, 0.12f, 0.26f), itoAccent = C(1.00f, 0.80f, 0.36f), pattern = ItoPattern.EdgeStripe,
                        accentIsMetal = true,
                        same = C(0.93f, 0.90f, 0.80f), sameNodule = C(1.00f, 0.97f, 0.88f), sameGloss = 0.45f,
                    },
                    fittings = new FittingsRecipe
                    {
                        metal = C(1.00f, 0.80f, 0.34f), finish = MetalFinish.Vine,
                        plate = C(0.20f, 0.19f, 0.21f), plateFinish = MetalFinish.Hammered, motif = TsubaMotif.Seigaiha,
                        inlay = C(1.00f, 0.80f, 0.34f), rim = C(1.00f, 0.82f, 0.38f), seppa = C(1.00f, 0.82f, 0.38f),
                    },
                    fx = new SkinFxSpec
                    {
                        sheen = true, sheenOnSwing = true, sheenColor = new Color(1f, 0.92f, 0.70f),
                        sheenPeriod = 4.2f,
                        motes = 3, moteColor = C(1.00f, 0.85f, 0.45f), moteColor2 = C(1.00f, 0.97f, 0.80f),
                        swingBurst = 5,
                    },
                    iconGlow = C(1.00f, 0.82f, 0.40f),
                    // Золотая окантовка + насыщенность + редкий пресет Glittering.
                    modifiers = () => new UpgradeProperty[]
                    {
                        GoldTrim(0.2f, TrimGilt),
                        Saturation(0.2f, 0.75f, 1.30f),
                        VanillaPreset("Glittering", 0.03f),
                    },
                });

                // Northern Lights is LEGENDARY. Its two variants weigh 0.75 and 0.25, summing to
                // 1.00. Its modifiers give Chroma on a curve from 0.3 to 0.7 at chance 0.3,
                // GoldTrim at chance 0.3, and Sapphire at chance 0.03.
                nn = new KatanaSkinLook
                {
                    id = 940407, name = "Северное сияние", nameEn = "Northern Lights", rarity = Rarity.LEGENDARY,
                    hueShiftsAccents = true,
                    blade = new BladeRecipe
                    {
                        steel = C(0.13f, 0.17f, 0.30f), shinogi = C(0.08f, 0.10f, 0.20f), mune = C(0.45f, 0.55f, 0.75f),
                        yakiba = C(0.32f, 0.52f, 0.66f), nioi = C(0.70f, 1.00f, 0.92f), polish = C(0.85f, 1f, 1f),
                        hamon = HamonStyle.Notare, hamonBase = 0.74f, hamonAmp = 0.04f, seed = 77,
                        nie = 0.60f, ashi = 0.30f, hada = HadaStyle.Itame, hadaStrength = 0.06f,
                        special = BladeSpecial.Aurora, accent = C(0.25f, 1.00f, 0.55f), accent2 = C(0.62f, 0.36f, 1.00f),
                    },
                    handle = new HandleRecipe
                    {
                        ito = C(0.08f, 0.10f, 0.24f), itoAccent = C(0.55f, 0.95f, 0.85f), pattern = ItoPattern.EdgeStripe,
                        same = C(0.88f, 0.92f, 0.97f), sameNodule = C(0.97f, 1f, 1f), sameGloss = 0.6f,
                        sameSparkle = true,
                    },
                    fittings = new FittingsRecipe
                    {
                        metal = C(1.00f, 0.83f, 0.40f), finish = MetalFinish.WaveLines,
                        plate = C(0.09f, 0.12f, 0.24f), plateFinish = MetalFinish.Polished, motif = TsubaMotif.Clouds,
                        inlay = C(1.00f, 0.84f, 0.42f), rim = C(1.00f, 0.84f, 0.42f), seppa = C(1.00f, 0.84f, 0.42f),
                    },
                    fx = new SkinFxSpec
                    {
                        glow = GlowStyle.Edge, glowColor = C(0.35f, 1.00f, 0.75f), glowIntensity = 2.0f,
                        pulsePeriod = 1.7f, pulseDepth = 0.20f, auroraColors = true,
                        auroraBand = true,
                        // Оттенок медленно циклически плывёт во времени.
                        hueCycleAmplitude = 0.10f, hueCyclePeriod = 16f,
                        sparkles = 12, sparkleColor = new Color(0.55f, 1f, 0.80f), sparkleColor2 = new Color(0.75f, 0.55f, 1f),
                        sparkleSpeed = 0.03f,
                        sheen = true, sheenOnSwing = true, sheenPeriod = 0f, sheenColor = new Color(0.75f, 1f, 0.95f),
                        motes = 5, moteColor = C(0.35f, 1f, 0.70f), moteColor2 = C(0.65f, 0.45f, 1f),
                        swingBurst = 10, killBurst = 24,
                        trail = true, reactsToKills = true,
                    },
                    variants = new[]
                    {
                        new SkinVariant { weight = 0.75f },
                        new SkinVariant { weight = 0.25f, hue = 0.22f, suffix = "лиловое сияние", suffixEn = "lilac glow" },
                    },
                    iconGlow = new Color(0.35f, 1.00f, 0.72f),
                    // Хрома + золотая окантовка + редкий пресет Sapphire.
                    modifiers = () => new UpgradeProperty[]
                    {
                        new SkinUpgradeProperty_Chroma { chance = 0.3f, curve = Lin(0.3f, 0.7f) },
                        GoldTrim(0.3f, TrimGilt),
                        VanillaPreset("Sapphire", 0.03f),
                    },
                };
                // Adding nn here stores the Northern Lights object. The next assignment replaces
                // only the local variable, not the stored entry.
                Add(nn);

                // Star Abyss uses HadaStyle.None and its variants weigh 0.6 and 0.4.
                // SilverTrim(0.30f, TrimStarSilver, 0.10f) has maxHue 0.10, which is greater than
                // zero, so hueChance becomes 1. With the default maxHue of 0, hueChance would be
                // 0.
                nn = new KatanaSkinLook
                {
                    id = 940408, name = "Звёздная бездна", nameEn = "Star Abyss", rarity = Rarity.LEGENDARY,
                    blade = new BladeRecipe
                    {
                        steel = C(0.15f, 0.10f, 0.28f), shinogi = C(0.08f, 0.05f, 0.16f), mune = C(0.55f, 0.48f, 0.75f),
                        yakiba = C(0.62f, 0.50f, 0.90f), nioi = C(0.90f, 0.78f, 1f), polish = C(0.95f, 0.90f, 1f),
                        hamon = HamonStyle.Suguha, hamonBase = 0.80f, seed = 88,
                        nie = 0.8f, ashi = 0f, hada = HadaStyle.None,
                        special = BladeSpecial.Starfield,
                        hori = Horimono.Constellation, horiInlay = new Color(0.92f, 0.92f, 1f),
                        accent = new Color(0.85f, 0.35f, 0.95f), accent2 = new Color(0.30f, 0.45f, 1f),
                    },
                    handle = new HandleRecipe
                    {
                        ito = C(0.10f, 0.06f, 0.16f), itoAccent = C(0.82f, 0.82f, 0.94f), pattern = ItoPattern.TwoTone,
                        accentIsMetal = true,
                        same = C(0.24f, 0.15f, 0.40f), sameNodule = C(0.45f, 0.34f, 0.66f), sameGloss = 0.8f,
                        sameSparkle = true,
                    },
                    fittings = new FittingsRecipe
                    {
                        metal = C(0.84f, 0.84f, 0.94f), finish = MetalFinish.Nanako,
                        plate = C(0.07f, 0.05f, 0.13f), plateFinish = MetalFinish.Polished, motif = TsubaMotif.Stars,
                        inlay = C(0.92f, 0.92f, 1f), rim = C(0.8f, 0.8f, 0.92f), seppa = C(0.8f, 0.8f, 0.92f),
                    },
                    fx = new SkinFxSpec
                    {
                        glow = GlowStyle.Edge, glowColor = new Color(0.7f, 0.45f, 1f), glowIntensity = 1.5f,
                        pulsePeriod = 3.4f, pulseDepth = 0.55f,
                        sparkles = 34, sparkleColor = new Color(1f, 0.97f, 1f),
                        sparkleColor2 = new Color(0.75f, 0.6f, 1f), sparkleSpeed = 0.02f,
                        sheen = true, sheenOnSwing = true, sheenPeriod = 0f, sheenColor = new Color(0.9f, 0.8f, 1f),
                        motes = 4, moteColor = C(1f, 0.95f, 1f), moteColor2 = C(0.7f, 0.5f, 1f),
                        swingBurst = 10, killBurst = 28,
                        reactsToKills = true,
                    },
                    variants = new[]
                    {
                        new SkinVariant { weight = 0.6f },
                        new SkinVariant { weight = 0.4f, spectral = 0.6f, suffix = "призрачная", suffixEn = "spectral" },
                    },
                    iconGlow = new Color(0.7f, 0.45f, 1f),
                    // Сдвиг оттенка + серебряная окантовка + редкий пресет Glittering.
                    modifiers = () => new UpgradeProperty[]
                    {
                        Hue(0.2f, 0.05f),
                        SilverTrim(0.30f, TrimStarSilver, 0.10f),
                        VanillaPreset("Glittering", 0.04f),
                    },
                };
                // Last look added, so the dictionary now holds ids 940401 through 940408.
                Add(nn);

                // Publishes the finished table in one assignment. After this, every Ensure call
                // returns on the first check.
                looks = d;
            }
        }
    }
}
