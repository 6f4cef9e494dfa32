/*
 * Registers the katana's own upgrades with the catalog gear, adds copies of two vanilla
 * grid-growing upgrades and one shared vanilla upgrade, and can grant all of them to the player
 * once per session. RegisterAll calls RegisterCore, which waits until the catalog gear, PlayerData
 * and Global exist. It then reuses or creates each definition from BuildDefs, gives element-slot
 * upgrades a shared limit provider, ports the grid growers, attaches the shared piece, mirrors
 * vanilla unlock costs and rebuilds the combined list. Static flags and lists persist between
 * calls, so later calls only retry what is still missing. AfterPlayerDataAwake registers first and
 * then runs GrantMissing over that combined list, while Shape, ConnectionBits and Neighbour turn
 * flat coordinate lists into hex patterns.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace KatanaMod
{
    /// <summary>
    /// All state is static. RegisterCore clears and refills the lists, but flags such as
    /// grantedThisSession, sharedSearched and unlockCostsMirrored are only ever set to true here,
    /// so their effect lasts as long as the loaded assembly.
    /// </summary>
    internal static class KatanaUpgrades
    {
        /// <summary>
        /// Id of the first definition, Tempered Steel. The other ids are written out literally
        /// rather than computed from this one, and they are not in array order (d[4] is 940325), so
        /// Total is a count and not an id span.
        /// </summary>
        public const int FirstId = 940301;
        /// <summary>
        /// Must equal the number of entries BuildDefs fills. registered becomes true only when
        /// exactly this many upgrades end up in the upgrades list.
        /// </summary>
        public const int Total   = 43;
        public const int RetiredGridGrowOddityId = 940330;
        /// <summary>
        /// Id given to the port of the rarity-5 vanilla grid grower. No Def uses it, so it cannot
        /// collide with the katana's own upgrades.
        /// </summary>
        public const int GridGrowContrabandId = 940331;
        /// <summary>
        /// Id given to the port of the rarity-4 vanilla grid grower, which TryPort looks up after
        /// the rarity-5 one.
        /// </summary>
        public const int GridGrowOddityId = 940349;

        /// <summary>
        /// The katana's own upgrades, in BuildDefs order. A definition whose creation failed is
        /// simply absent, which keeps registered false.
        /// </summary>
        private static readonly List<Upgrade> upgrades = new List<Upgrade>(Total);
        /// <summary>
        /// Ported grid growers, in the order PortGridGrowers tries them. A full count of PortCount
        /// stops later port attempts.
        /// </summary>
        private static readonly List<Upgrade> ports = new List<Upgrade>(2);
        /// <summary>
        /// The own upgrades followed by the ports. It is rebuilt at the end of every RegisterCore
        /// call that gets past the readiness checks, and GrantMissing grants from it. The shared
        /// vanilla piece is not included.
        /// </summary>
        private static readonly List<Upgrade> all   = new List<Upgrade>(Total + 2);
        /// <summary>
        /// Vanilla grid stealers that were found already in, or added to, the katana's upgrade
        /// list. AttachSharedVanilla adds at most one; EnsureSharedGridStealer can add more, and
        /// SharedGridStealer reports only the first.
        /// </summary>
        private static readonly List<Upgrade> shared = new List<Upgrade>(1);

        /// <summary>
        /// Number of entries ports must hold before RegisterCore and PortGridGrowers stop retrying.
        /// </summary>
        private const int PortCount = 2;

        /// <summary>
        /// True for either port id. Both are outside the katana's own definition ids.
        /// </summary>
        public static bool IsPortId(int id) { return id == GridGrowContrabandId || id == GridGrowOddityId; }

        /// <summary>
        /// Default flags for each Def; a definition may override it through its own flags
        /// initializer. The value is passed unchanged to CustomUpgradeParams.flags.
        /// </summary>
        private const Upgrade.UpgradeFlags Mission = (Upgrade.UpgradeFlags)16384u;

        /// <summary>
        /// registered means all Total upgrades exist. grantedThisSession blocks a second grant.
        /// summaryLogged and portMissLogged limit the summary and missing-port messages to their
        /// first occurrence.
        /// </summary>
        private static bool registered, grantedThisSession, summaryLogged, portMissLogged;
        /// <summary>
        /// Created lazily by GetElementLimit and attached to every element-slot upgrade. Sharing
        /// one instance is what makes those upgrades exclude each other.
        /// </summary>
        private static UpgradeLimitProvider elementLimit;
        /// <summary>
        /// Set before the mirroring work starts, so the costs are mirrored at most once even if
        /// that attempt throws.
        /// </summary>
        private static bool unlockCostsMirrored;

        /// <summary>
        /// Returns the live list rather than a snapshot. Its contents change whenever RegisterCore
        /// clears and refills it.
        /// </summary>
        public static IReadOnlyList<Upgrade> All { get { return all; } }
        public static bool IsRegistered { get { return registered; } }
        /// <summary>
        /// Exposes the shared element-slot limit. It is null until GetElementLimit has succeeded.
        /// </summary>
        public static UpgradeLimitProvider ElementLimitProvider { get { return elementLimit; } }

        /// <summary>
        /// Shorthand for a min/max range. For example, R(1.08f, 1.16f) is Tempered Steel's damage
        /// multiplier.
        /// </summary>
        private static Range<float> R(float min, float max) { return new Range<float>(min, max); }
        /// <summary>
        /// Returns the params array unchanged, so each properties lambda reads as a plain list of
        /// property objects.
        /// </summary>
        private static UpgradeProperty[] P(params UpgradeProperty[] p) { return p; }

        // Sets a numeric field that the property type does not expose publicly.
        private static T Scalar<T>(T prop, string field, float value) where T : UpgradeProperty
        {
            // Uses reflection on the static type T, which here is the concrete property class. A
            // matching float is set directly, an int is rounded (0.6f becomes 1), and a
            // Range<float> collapses to (value, value). Anything else, or any exception, is only
            // logged and prop is returned untouched, so the caller never sees a failure.
            try
            {
                // GetField with these flags does not return private fields declared on a base
                // class. Such a field ends up in the not-found warning below, and its default is
                // kept.
                FieldInfo f = typeof(T).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f == null)
                    KatanaPlugin.Logger?.LogWarning("[Katana] " + typeof(T).Name + "." + field + " not found; keeping its default.");
                else if (f.FieldType == typeof(float))
                    f.SetValue(prop, value);
                else if (f.FieldType == typeof(int))
                    f.SetValue(prop, (int)Math.Round((double)value));
                else if (f.FieldType == typeof(Range<float>))
                    f.SetValue(prop, new Range<float>(value, value));
                else
                    KatanaPlugin.Logger?.LogWarning("[Katana] " + typeof(T).Name + "." + field + " has unexpected type " + f.FieldType.Name + ".");
            }
            catch (Exception e) { KatanaPlugin.Logger?.LogWarning("[Katana] Setting " + typeof(T).Name + "." + field + " failed: " + e.Message); }
            // Returning the same instance lets calls nest, as Chaos Edge does when it sets two
            // fields on one property.
            return prop;
        }

        /// <summary>
        /// Builds an element-slot definition with priority -10. The element goes both into
        /// Def.element and into the property, so the upgrade's relevant element matches what the
        /// property applies. The four basic edges all pass R(1f, 1f) for swing speed.
        /// </summary>
        private static Def Edge(int id, string nameRu, string nameEn, Rarity rarity, EffectType element, string descRu, string descEn,
            Func<HexMap> pattern, Range<float> amount, Range<float> swingSpeed)
        {
            // properties is a lambda, so a new UpgradeProperty_KatanaElement is built each time
            // Create invokes it.
            return new Def
            {
                id = id, nameRu = nameRu, nameEn = nameEn, rarity = rarity, priority = -10, element = element, elementSlot = true,
                descRu = descRu, descEn = descEn, pattern = pattern,
                properties = () => P(new UpgradeProperty_KatanaElement { element = element, amount = amount, swingSpeed = swingSpeed })
            };
        }

        /// <summary>
        /// These helpers, through the Cryo and Water ones below, wrap a word in a KatanaLoc keyword
        /// link for its keyword. Descriptions are concatenated when BuildDefs runs, so the links
        /// are rebuilt on each call, for example by RefreshTexts.
        /// </summary>
        private static string Fire(string text)  { return KatanaLoc.Link(KatanaLoc.Kw.Fire, text); }
        private static string Shock(string text) { return KatanaLoc.Link(KatanaLoc.Kw.Shock, text); }
        private static string Acid(string text)  { return KatanaLoc.Link(KatanaLoc.Kw.Acid, text); }
        private static string Decay(string text) { return KatanaLoc.Link(KatanaLoc.Kw.Decay, text); }
        private static string Cryo(string text)  { return KatanaLoc.Link(KatanaLoc.Kw.Cryo, text); }
        private static string Core(string text)  { return KatanaLoc.Link(KatanaLoc.Kw.Core, text); }
        private static string Water(string text) { return KatanaLoc.Link(KatanaLoc.Kw.Water, text); }

        /// <summary>
        /// Returns a new array on every call. Patterns and properties stay lambdas, so HexMaps and
        /// property objects are only built when Create invokes them. The array order is only the
        /// registration order; ids are not sorted.
        /// </summary>
        private static Def[] BuildDefs()
        {
            // A single delegate shared by Elemental Blade and the four basic edges; each call
            // still yields a new HexMap. It produces cells (0,0), (1,0) and (0,1) in a 2x2 map
            // with connection bits 12, 16 and 0, as traced under Neighbour.
            Func<HexMap> edgePattern = () => Shape(0, 0, 1, 0, 0, 1);
            // Each slot 0..Total-1 must be filled. A null entry would throw inside RegisterCore's
            // loop, which RegisterAll catches and logs.
            Def[] d = new Def[Total];

            // The first nine entries share rarity 0 and keep the default Mission flags. Each one
            // uses a single property with ranged values.
            d[0] = new Def { id = FirstId, nameRu = "Закалённая сталь", nameEn = "Tempered Steel", rarity = (Rarity)0,
                descRu = "Урон катаны увеличивается.", descEn = "Increases katana damage.",
                pattern = () => Shape(0, 0, 1, 0, 2, 1),
                properties = () => P(new UpgradeProperty_KatanaDamage { multiplier = R(1.08f, 1.16f) }) };
            // The speed gain comes paired with a damage range below 1, which matches the
            // description's trade-off.
            d[1] = new Def { id = 940302, nameRu = "Облегчённая рукоять", nameEn = "Light Handle", rarity = (Rarity)0,
                descRu = "Удары наносятся быстрее, но урон ударов комбо немного уменьшается (рывок не затрагивается).",
                descEn = "Strikes are faster, but combo damage is slightly lower (the dash is unaffected).",
                pattern = () => Shape(0, 0, 0, 1, 1, 1),
                properties = () => P(new UpgradeProperty_KatanaSwingSpeed { speed = R(1.12f, 1.18f), damage = R(0.93f, 0.97f) }) };
            d[2] = new Def { id = 940303, nameRu = "Нодати", nameEn = "Nodachi", rarity = (Rarity)0,
                descRu = "Дальность ударов катаны увеличивается.", descEn = "Increases katana reach.",
                pattern = () => Shape(0, 0, 0, 1, 0, 2),
                properties = () => P(new UpgradeProperty_KatanaReach { meters = R(0.5f, 0.8f) }) };
            d[3] = new Def { id = 940304, nameRu = "Быстрые ножны", nameEn = "Quick Sheath", rarity = (Rarity)0,
                descRu = "Время перезарядки рывка уменьшается.", descEn = "Shortens the dash cooldown.",
                pattern = () => Shape(0, 0, 1, 0, 2, 0),
                properties = () => P(new UpgradeProperty_KatanaDashCooldown { multiplier = R(0.87f, 0.93f) }) };
            d[4] = new Def { id = 940325, nameRu = "Тяжёлое навершие", nameEn = "Heavy Pommel", rarity = (Rarity)0,
                descRu = "Финишер бьёт сильнее.", descEn = "The finisher hits harder.",
                pattern = () => Shape(1, 0, 0, 1, 1, 1),
                properties = () => P(new UpgradeProperty_KatanaFinisherDamage { multiplier = R(1.15f, 1.22f) }) };
            d[5] = new Def { id = 940326, nameRu = "Острая заточка", nameEn = "Keen Edge", rarity = (Rarity)0,
                descRu = "Рывок наносит больше урона.", descEn = "The dash deals more damage.",
                pattern = () => Shape(0, 1, 1, 0, 2, 0),
                properties = () => P(new UpgradeProperty_KatanaDashDamage { multiplier = R(1.25f, 1.35f) }) };
            d[6] = new Def { id = 940327, nameRu = "Порыв", nameEn = "Gust", rarity = (Rarity)0,
                descRu = "Рывок уносит дальше.", descEn = "The dash carries you farther.",
                pattern = () => Shape(0, 1, 1, 0, 2, 1),
                properties = () => P(new UpgradeProperty_KatanaDashDistance { multiplier = R(1.15f, 1.25f) }) };
            d[7] = new Def { id = 940328, nameRu = "Насечки на кромке", nameEn = "Notched Edge", rarity = (Rarity)0,
                descRu = "Вся стихия катаны накапливается быстрее. Лучше всего работает вместе с кромкой.",
                descEn = "All katana elements build up faster. Works best with an edge.",
                pattern = () => Shape(1, 0, 1, 1, 0, 2),
                properties = () => P(new UpgradeProperty_KatanaElementBoost { multiplier = R(1.2f, 1.3f) }) };
            d[8] = new Def { id = 940329, nameRu = "Сагэо", nameEn = "Sageo", rarity = (Rarity)0,
                descRu = "Пока катана в руках, вы двигаетесь быстрее.", descEn = "You move faster while holding the katana.",
                pattern = () => Shape(0, 0, 0, 1, 0, 2),
                properties = () => P(new UpgradeProperty_KatanaMoveSpeed { amount = R(0.05f, 0.08f) }) };

            // The four basic edges share the rarity, pattern, amount range and neutral swing
            // speed. They differ only in element and wording.
            d[9] = Edge(940305, "Пламенная кромка", "Flame Edge", (Rarity)1, (EffectType)1,
                "Удары катаны " + Fire("поджигают") + ".", "Katana strikes " + Fire("ignite") + ".",
                edgePattern, R(2.8f, 3.4f), R(1f, 1f));
            d[10] = Edge(940306, "Грозовая кромка", "Storm Edge", (Rarity)1, (EffectType)2,
                "Удары катаны " + Shock("бьют током") + ".", "Katana strikes " + Shock("shock") + ".",
                edgePattern, R(2.8f, 3.4f), R(1f, 1f));
            d[11] = Edge(940307, "Едкая кромка", "Caustic Edge", (Rarity)1, (EffectType)3,
                "Удары катаны " + Acid("разъедают") + ".", "Katana strikes " + Acid("corrode") + ".",
                edgePattern, R(2.8f, 3.4f), R(1f, 1f));
            d[12] = Edge(940316, "Кромка распада", "Decay Edge", (Rarity)1, (EffectType)4,
                "Удары катаны подвергают " + Decay("распаду") + ". Удары по распавшимся целям наносят повышенный урон и считаются точными.",
                "Katana strikes inflict " + Decay("decay") + ". Hits on decayed targets deal bonus damage and count as precision hits.",
                edgePattern, R(2.8f, 3.4f), R(1f, 1f));

            // Iaido and Kaeshi (d[18]) describe a non-stacking rule between them. Their properties
            // are separate types here, so that rule is not visible in this method.
            d[13] = new Def { id = 940308, nameRu = "Иайдо", nameEn = "Iaido", rarity = (Rarity)1,
                descRu = "Первый удар после паузы наносит повышенный урон и считается точным. С Каэси не суммируется: действует больший бонус.",
                descEn = "The first strike after a pause deals bonus damage and counts as a precision hit. Doesn't stack with Kaeshi: the bigger bonus applies.",
                pattern = () => Shape(0, 0, 0, 1, 0, 2, 0, 3),
                properties = () => P(new UpgradeProperty_KatanaIaido { multiplier = R(1.6f, 1.85f) }) };
            d[14] = new Def { id = 940317, nameRu = "Шаг ветра", nameEn = "Wind Step", rarity = (Rarity)1,
                descRu = "Убийства врагов рывком или финишером частично восстанавливают рывок (учитываются до 2 убийств за удар).",
                descEn = "Dash and finisher kills partly restore the dash (up to 2 kills per strike).",
                pattern = () => Shape(0, 0, 0, 1, 1, 1, 2, 1),
                properties = () => P(new UpgradeProperty_KatanaDashRefund { dashKill = R(0.15f, 0.22f), finisherKill = R(0.08f, 0.12f) }) };
            // Overrides the default flags. Scalar sets the chunks field to 1 whatever its default
            // is; if the field's type is int, 1f rounds to 1.
            d[15] = new Def { id = 940310, nameRu = "Жатва", nameEn = "Harvest", rarity = (Rarity)1, flags = (Upgrade.UpgradeFlags)16416,
                descRu = "Уничтожение " + Core("ядра") + " финишером или рывком даёт фрагмент здоровья.",
                descEn = "Destroying a " + Core("core") + " with the finisher or the dash drops a health chunk.",
                pattern = () => Shape(0, 0, 1, 0, 1, 1, 1, 2),
                properties = () => P(Scalar(new UpgradeProperty_KatanaHarvest(), "chunks", 1f)) };
            d[16] = new Def { id = 940309, nameRu = "Широкий замах", nameEn = "Wide Arc", rarity = (Rarity)1,
                descRu = "Ширина замаха увеличивается, но урон ударов комбо немного уменьшается (рывок не затрагивается).",
                descEn = "Swings are wider, but combo damage is slightly lower (the dash is unaffected).",
                pattern = () => Shape(0, 1, 1, 0, 2, 1, 1, 1),
                properties = () => P(new UpgradeProperty_KatanaWideArc { degrees = R(35f, 50f), damage = R(0.91f, 0.95f) }) };
            // An element-slot upgrade without an element. It is bound by the shared element limit
            // like the edges, but its relevant element stays the enum default.
            d[17] = new Def { id = 940338, nameRu = "Стихийный клинок", nameEn = "Elemental Blade", rarity = (Rarity)1, priority = -10, elementSlot = true,
                descRu = "Удары катаны накладывают случайную стихию.", descEn = "Katana strikes apply a random element.",
                pattern = edgePattern,
                properties = () => P(new UpgradeProperty_KatanaRandomElement { amount = R(2.5f, 3f) }) };
            d[18] = new Def { id = 940332, nameRu = "Каэси", nameEn = "Kaeshi", rarity = (Rarity)1,
                descRu = "Первый удар после рывка наносит повышенный урон и считается точным. С Иайдо не суммируется: действует больший бонус.",
                descEn = "The first strike after a dash deals bonus damage and counts as a precision hit. Doesn't stack with Iaido: the bigger bonus applies.",
                pattern = () => Shape(1, 2, 1, 1, 1, 0, 0, 0),
                properties = () => P(new UpgradeProperty_KatanaCounter { multiplier = R(1.4f, 1.6f) }) };
            d[19] = new Def { id = 940333, nameRu = "Стальная стойка", nameEn = "Steel Stance", rarity = (Rarity)1,
                descRu = "Во время взмаха и рывка вы получаете меньше урона.", descEn = "You take less damage while swinging and dashing.",
                pattern = () => Shape(0, 0, 1, 0, 0, 1, 1, 1),
                properties = () => P(new UpgradeProperty_KatanaGuard { reduction = R(0.07f, 0.1f) }) };
            d[20] = new Def { id = 940334, nameRu = "Кайсяку", nameEn = "Kaishaku", rarity = (Rarity)1,
                descRu = "Катана наносит больше урона ослабленным целям (ниже 30 % здоровья).",
                descEn = "The katana deals more damage to weakened targets (below 30% health).",
                pattern = () => Shape(1, 0, 1, 1, 1, 2, 0, 2),
                properties = () => P(new UpgradeProperty_KatanaExecute { multiplier = R(1.25f, 1.35f) }) };
            d[21] = new Def { id = 940335, nameRu = "Сосредоточение", nameEn = "Focus", rarity = (Rarity)1,
                descRu = "Уничтожение " + Core("ядра") + " катаной сокращает перезарядку снаряжения.",
                descEn = "Destroying a " + Core("core") + " with the katana shortens your ability cooldown.",
                pattern = () => Shape(0, 0, 0, 1, 0, 2, 0, 3),
                properties = () => P(new UpgradeProperty_KatanaAbilityRefund { seconds = R(0.6f, 1f) }) };
            d[22] = new Def { id = 940336, nameRu = "Поток", nameEn = "Flow", rarity = (Rarity)1,
                descRu = "После попадания финишером следующие 2 удара быстрее.", descEn = "After a finisher hit, the next 2 strikes are faster.",
                pattern = () => Shape(0, 0, 1, 0, 1, 1),
                properties = () => P(new UpgradeProperty_KatanaFlow { speed = R(1.15f, 1.22f) }) };
            d[23] = new Def { id = 940337, nameRu = "Ударная волна", nameEn = "Shockwave", rarity = (Rarity)1,
                descRu = "В конце рывка вас окружает ударная волна, отбрасывающая врагов.",
                descEn = "The dash ends with a shockwave around you that knocks enemies back.",
                pattern = () => Shape(0, 0, 1, 0, 2, 0, 1, 1),
                properties = () => P(new UpgradeProperty_KatanaShockwave { damage = R(40f, 55f) }) };
            d[24] = new Def { id = 940339, nameRu = "Кураж", nameEn = "Momentum", rarity = (Rarity)1,
                descRu = "Убийства врагов катаной ускоряют удары (до 5 раз, 4 с).", descEn = "Katana kills speed up your strikes (up to 5 times, 4 s).",
                pattern = () => Shape(1, 0, 1, 1, 0, 2, 0, 3),
                properties = () => P(new UpgradeProperty_KatanaKillSpeed { perStack = R(0.04f, 0.06f) }) };
            d[25] = new Def { id = 940340, nameRu = "Чутьё", nameEn = "Instinct", rarity = (Rarity)1,
                descRu = "Точные попадания катаной ускоряют перезарядку рывка.", descEn = "Precision hits with the katana speed up the dash cooldown.",
                pattern = () => Shape(0, 0, 1, 0, 2, 1),
                properties = () => P(new UpgradeProperty_KatanaPrecisionRefund { fraction = R(0.06f, 0.1f) }) };
            // Built inline rather than through Edge because its swing speed is 0.85 instead of 1.
            // It still gets priority -10 and the element slot, like the edges.
            d[26] = new Def { id = 940318, nameRu = "Ледяная кромка", nameEn = "Frost Edge", rarity = (Rarity)2, priority = -10, element = (EffectType)10, elementSlot = true,
                descRu = "Удары катаны " + Cryo("замораживают") + ", но наносятся медленнее. Удар по полностью замороженной цели раскалывает её с огромным уроном.",
                descEn = "Katana strikes " + Cryo("freeze") + ", but swing slower. Hitting a fully frozen target shatters it for massive damage.",
                pattern = () => Shape(0, 0, 1, 0, 0, 1, 1, 1),
                properties = () => P(new UpgradeProperty_KatanaElement { element = (EffectType)10, amount = R(1f, 1.2f), swingSpeed = R(0.85f, 0.85f) }) };
            d[27] = new Def { id = 940319, nameRu = "Ритм клинка", nameEn = "Blade Rhythm", rarity = (Rarity)2,
                descRu = "Попадания катаной дают накапливаемый бонус к урону. Промах сбрасывает бонус.",
                descEn = "Katana hits build a stacking damage bonus. A miss resets it.",
                pattern = () => Shape(0, 0, 0, 1, 1, 1, 1, 2),
                properties = () => P(new UpgradeProperty_KatanaRhythm { perStack = R(0.05f, 0.07f) }) };
            d[28] = new Def { id = 940311, nameRu = "Эхо клинка", nameEn = "Blade Echo", rarity = (Rarity)2,
                descRu = "Финишер повторяется призрачным разрезом, наносящим часть урона.",
                descEn = "The finisher repeats as a ghostly slash that deals part of its damage.",
                pattern = () => Shape(0, 1, 1, 0, 2, 1, 3, 0, 4, 1),
                properties = () => P(new UpgradeProperty_KatanaEcho { fraction = R(0.35f, 0.45f) }) };
            // Has an element but no elementSlot, so it takes no part in the element limit and can
            // sit alongside an edge.
            d[29] = new Def { id = 940320, nameRu = "Громоотвод", nameEn = "Lightning Rod", rarity = (Rarity)2, element = (EffectType)2,
                descRu = "Удары по целям, полностью насыщенным " + Shock("током") + " или " + Water("промокшим") + ", вызывают электрическую дугу. По промокшим целям дуга бьёт на одну цель больше.",
                descEn = "Hitting a target fully charged with " + Shock("shock") + " or " + Water("soaked") + " sets off an electric arc. On soaked targets the arc hits one more enemy.",
                pattern = () => Shape(0, 0, 0, 1, 0, 2, 1, 0),
                properties = () => P(new UpgradeProperty_KatanaLightningRod { targets = R(2f, 3f), fraction = R(0.3f, 0.4f) }) };
            d[30] = new Def { id = 940312, nameRu = "Призрачный шаг", nameEn = "Ghost Step", rarity = (Rarity)2,
                descRu = "Вы получаете второй заряд рывка. Время перезарядки немного увеличивается.",
                descEn = "Gives the dash a second charge. The cooldown is slightly longer.",
                pattern = () => Shape(1, 1, 1, 0, 2, 1, 2, 2, 1, 2, 0, 2, 0, 1),
                properties = () => P(Scalar(new UpgradeProperty_KatanaDashCharge { cooldownPenalty = R(1.05f, 1.16f) }, "charges", 1f)) };
            // Overrides the default flags with a value of its own; the pattern is two stacked
            // cells, (0,0) and (0,1).
            d[31] = new Def { id = 940321, nameRu = "Пустота", nameEn = "Void", rarity = (Rarity)2, flags = (Upgrade.UpgradeFlags)540672,
                descRu = "Урон катаны увеличивается за каждую пустую ячейку вокруг этого улучшения.",
                descEn = "Katana damage increases for each empty cell around this upgrade.",
                pattern = () => Shape(0, 0, 0, 1),
                properties = () => P(new UpgradeProperty_KatanaVoid { perEmptyCell = R(0.06f, 0.09f) }) };
            // Flags explicitly 0, which drops the Mission default that other definitions inherit.
            d[32] = new Def { id = 940313, nameRu = "Вихрь", nameEn = "Whirlwind", rarity = (Rarity)2, flags = (Upgrade.UpgradeFlags)0,
                descRu = "Финишер рассекает всё вокруг вас, но его урон уменьшается.",
                descEn = "The finisher cuts everything around you, but deals less damage.",
                pattern = () => Shape(1, 1, 1, 0, 2, 0, 2, 2, 0, 2),
                properties = () => P(new UpgradeProperty_KatanaWhirlwind { finisherDamage = R(0.8f, 0.85f) }) };
            // Uses the same five-cell pattern as Thousand Cuts, minus that pattern's (0,1) cell.
            d[33] = new Def { id = 940341, nameRu = "Кайтэн-гири", nameEn = "Kaiten-giri", rarity = (Rarity)2,
                descRu = "Рывок завершается круговым разрезом.", descEn = "The dash ends with a spinning slash.",
                pattern = () => Shape(1, 0, 2, 1, 2, 2, 1, 2, 0, 2),
                properties = () => P(new UpgradeProperty_KatanaKaiten { fraction = R(0.7f, 0.85f) }) };
            d[34] = new Def { id = 940342, nameRu = "Резонанс стихий", nameEn = "Elemental Resonance", rarity = (Rarity)2,
                descRu = "Удары по целям, почти насыщенным (от 70 %) стихией вашей кромки, наносят больше урона и распространяют стихию на врагов вокруг. Стихия перескакивает дважды.",
                descEn = "Hits on targets nearly saturated (70%+) with your edge's element deal more damage and spread the element to nearby enemies. The element jumps twice.",
                pattern = () => Shape(1, 0, 0, 1, 0, 2, 1, 2),
                properties = () => P(new UpgradeProperty_KatanaResonance { multiplier = R(1.25f, 1.35f) }) };
            d[35] = new Def { id = 940343, nameRu = "Нить смерти", nameEn = "Death Thread", rarity = (Rarity)2, flags = (Upgrade.UpgradeFlags)32,
                descRu = "Убийство врага катаной делает следующий удар финишером.",
                descEn = "A katana kill turns your next strike into a finisher.",
                pattern = () => Shape(0, 0, 1, 0, 2, 0, 3, 0),
                properties = () => P(new UpgradeProperty_KatanaFinisherOnKill()) };
            d[36] = new Def { id = 940347, nameRu = "Отражение", nameEn = "Deflect", rarity = (Rarity)2,
                descRu = "Заменяет рывок. Держите ПКМ, чтобы отражать снаряды во врагов. Стойка тратит шкалу, которая восполняется, когда вы её отпускаете.",
                descEn = "Replaces the dash. Hold RMB to deflect projectiles back at enemies. The stance drains a gauge that refills once you let go.",
                pattern = () => Shape(0, 0, 1, 0, 2, 0, 2, 1, 2, 2),
                properties = () => P(new UpgradeProperty_KatanaParry { damage = R(1f, 1.3f) }) };
            // Scalar forces swingDamage to exactly 0.85, so that part of the trade-off is a fixed
            // value rather than a range.
            d[37] = new Def { id = 940322, nameRu = "Тысяча порезов", nameEn = "Thousand Cuts", rarity = (Rarity)3, flags = (Upgrade.UpgradeFlags)24576,
                descRu = "Удары оставляют порезы. На восьмом порезе вершится Суд клинка: вихрь молниеносных разрезов рассекает цель и врагов рядом, а финальный разрез наносит огромный урон. Удары наносятся быстрее, но слабее.",
                descEn = "Strikes leave cuts. The eighth cut triggers Judgment Cut: a flurry of lightning-fast slashes carves through the target and enemies nearby, and the final slash deals massive damage. Strikes are faster but weaker.",
                pattern = () => Shape(1, 0, 2, 1, 2, 2, 1, 2, 0, 2, 0, 1),
                properties = () => P(Scalar(new UpgradeProperty_KatanaThousandCuts { burst = R(205f, 240f), speed = R(1.15f, 1.2f) }, "swingDamage", 0.85f)) };
            // As with Thousand Cuts, the normal-strike penalty is set through Scalar, here to 0.6.
            d[38] = new Def { id = 940323, nameRu = "Иссэн", nameEn = "Issen", rarity = (Rarity)3, flags = (Upgrade.UpgradeFlags)24576,
                descRu = "Рывок перезаряжается гораздо быстрее и наносит больше урона, а убийство врага рывком сразу восстанавливает его. Обычные удары слабее.",
                descEn = "The dash recharges much faster and deals more damage, and a dash kill restores it instantly. Normal strikes are weaker.",
                pattern = () => Shape(0, 0, 1, 0, 2, 0, 3, 0, 4, 0, 2, 1),
                properties = () => P(Scalar(new UpgradeProperty_KatanaIssen { cooldown = R(0.4f, 0.5f), dashDamage = R(1.3f, 1.5f), trail = R(0.4f, 0.5f) }, "swingDamage", 0.6f)) };
            // Scalar sets the decay field to 3.
            d[39] = new Def { id = 940324, nameRu = "Клинок Мурамасы", nameEn = "Muramasa Blade", rarity = (Rarity)3, flags = (Upgrade.UpgradeFlags)24576,
                descRu = "Урон катаны значительно увеличивается, но промахи ранят вас. Любое убийство катаной — комбо, рывок, волны, молнии, раскол льда, стихии — даёт заряд регенерации здоровья (до 5).",
                descEn = "Katana damage is greatly increased, but misses hurt you. Every katana kill (combo, dash, waves, lightning, ice shatter, elements) grants a health regeneration stack (up to 5).",
                pattern = () => Shape(1, 0, 1, 1, 0, 2, 2, 2, 1, 2),
                properties = () => P(Scalar(new UpgradeProperty_KatanaMuramasa { damage = R(1.6f, 1.75f), missDamage = R(1.3f, 1.8f), regen = R(1.5f, 2f) }, "decay", 3f)) };
            // Carries an element without elementSlot, so like Lightning Rod it is not excluded by
            // edges.
            d[40] = new Def { id = 940344, nameRu = "Райдзин", nameEn = "Raijin", rarity = (Rarity)3, element = (EffectType)2, flags = (Upgrade.UpgradeFlags)24576,
                descRu = "В конце рывка в вас бьёт молния, поражая врагов вокруг " + Shock("током") + ". Рывок перезаряжается дольше.",
                descEn = "At the end of the dash, lightning strikes you and " + Shock("shocks") + " enemies around you. The dash recharges slower.",
                pattern = () => Shape(2, 0, 2, 1, 1, 1, 0, 2, 1, 2, 1, 3),
                properties = () => P(new UpgradeProperty_KatanaRaijin { damage = R(125f, 155f), dashCooldown = R(1.2f, 1.3f) }) };
            d[41] = new Def { id = 940345, nameRu = "Волна разреза", nameEn = "Slash Wave", rarity = (Rarity)3, flags = (Upgrade.UpgradeFlags)24576,
                descRu = "Каждый удар катаны отправляет вперёд волну разреза, прорезающую всех врагов на пути почти с полным уроном удара. Волна финишера больше и сильнее. Волна несёт стихию кромки и эффекты удара. Удары клинком немного слабее.",
                descEn = "Every katana strike sends a slash wave forward that cuts through all enemies in its path for almost full strike damage. The finisher's wave is bigger and stronger. Waves carry the edge's element and strike effects. Blade strikes are slightly weaker.",
                pattern = () => Shape(0, 2, 0, 1, 1, 0, 2, 0, 3, 0, 3, 1),
                properties = () => P(Scalar(new UpgradeProperty_KatanaCrescent { fraction = R(0.8f, 0.95f) }, "swingDamage", 0.9f)) };
            // The only entry with rarity 5, and a single-cell pattern. The inner Scalar sets
            // damage to 1 and the outer one sets dashCooldown to 1.2 on the same instance.
            d[42] = new Def { id = 940346, nameRu = "Хаос-кромка", nameEn = "Chaos Edge", rarity = (Rarity)5,
                descRu = "Каждый удар накладывает случайную стихию, но рывок перезаряжается дольше.",
                descEn = "Every strike applies a random element, but the dash recharges slower.",
                pattern = () => Shape(0, 0),
                properties = () => P(Scalar(Scalar(new UpgradeProperty_KatanaChaos { amount = R(2.2f, 2.8f) }, "damage", 1f), "dashCooldown", 1.2f)) };
            // The caller iterates every slot, so all Total entries must be set before returning.
            return d;
        }

        /// <summary>
        /// Safe to call repeatedly: RegisterCore returns early when everything is already in place.
        /// Any exception is logged here, so skin registration still runs.
        /// </summary>
        public static void RegisterAll()
        {
            try { RegisterCore(); }
            catch (Exception e) { KatanaPlugin.Logger?.LogError(string.Format("[Katana] Upgrade registration failed: {0}", e)); }
            KatanaSkins.RegisterAll();
        }

        private static void RegisterCore()
        {
            // Skips only when all own upgrades and both ports exist. A missing port causes a full
            // re-run, but the shared-piece scan and cost mirroring have their own once-only
            // guards.
            if (registered && ports.Count == PortCount) return;
            Gun gear = KatanaRegistry.Catalog;
            // Each deferral returns before touching the all list, so it keeps its previous
            // contents until a later call gets through.
            if (gear == null) { KatanaPlugin.Verbose("[Katana] Upgrades: catalog gear not ready — deferring."); return; }
            if (PlayerData.Instance == null || PlayerData.Instance.collectedGear == null || Global.Instance == null)
            {
                KatanaPlugin.Verbose("[Katana] Upgrades: PlayerData not ready — deferring.");
                return;
            }
            // Makes sure gear data exists before it is fetched. The null check below still defers
            // if it does not.
            KatanaRegistry.EnsureGearData();
            PlayerData.GearData data = PlayerData.GetGearData(gear);
            if (data == null) { KatanaPlugin.Verbose("[Katana] Upgrades: katana GearData missing — deferring."); return; }
            // Links the gear data back to the catalog gear when that reference is missing.
            if (data.Gear == null) data.Gear = gear;

            GearInfo info = gear.Info;
            // Every later step registers into or searches this list, so without it nothing can
            // proceed and the method stops with a warning.
            List<Upgrade> list = info != null ? info.Upgrades : null;
            if (list == null) { KatanaPlugin.Logger.LogWarning("[Katana] Upgrades: katana GearInfo has no upgrade list."); return; }

            // On a retry the list is cleared and rebuilt. FindExisting reuses upgrades created by
            // earlier attempts, so ids already taken by this mod are not created twice.
            if (!registered)
            {
                upgrades.Clear();
                foreach (Def def in BuildDefs())
                {
                    // Create returns null when the id is taken or creation throws. That definition
                    // is skipped, which leaves the count below Total.
                    Upgrade u = FindExisting(list, def.id) ?? Create(gear, def);
                    if (u == null) continue;
                    // Attached even to upgrades found by FindExisting, so an earlier attempt that
                    // failed to attach gets another try.
                    if (def.elementSlot) AttachElementLimit(u);
                    upgrades.Add(u);
                }
                // Partial success leaves registered false, so the next call runs this loop again.
                registered = upgrades.Count == Total;
                if (!registered)
                    KatanaPlugin.Logger.LogWarning(string.Format("[Katana] Upgrades: registered {0}/{1} (will retry).", upgrades.Count, Total));
                else
                    KatanaPlugin.Verbose(string.Format("[Katana] Upgrades: registered {0}/{1}.", upgrades.Count, Total));
            }

            // Ports and the shared piece are attached on every pass that reaches this point. Cost
            // mirroring waits until registered is true.
            PortGridGrowers(gear, list);
            AttachSharedVanilla(gear, list);
            MirrorVanillaUnlockCosts();
            // Rebuilt last so it reflects both the own upgrades and the ports as they stand after
            // this pass.
            all.Clear();
            all.AddRange(upgrades);
            all.AddRange(ports);
        }

        // Re-applies names and descriptions in the current language.
        public static void RefreshTexts()
        {
            // Nothing has been registered yet, so there is nothing to rename. Ports and the shared
            // piece are never touched by this method.
            if (upgrades.Count == 0) return;
            Dictionary<int, Def> byId = new Dictionary<int, Def>(Total);
            // A fresh BuildDefs call rebuilds descriptions with the current KatanaLoc links. The
            // name and description properties pick Russian or English at the moment they are read.
            foreach (Def def in BuildDefs()) byId[def.id] = def;
            foreach (Upgrade u in upgrades)
            {
                Def def;
                if (u != null && byId.TryGetValue(u.NumberID, out def))
                {
                    // The fields are written by member name through KatanaRegistry, bypassing
                    // whatever public setters the Upgrade type has.
                    KatanaRegistry.SetMember(u, "_name", def.name);
                    KatanaRegistry.SetMember(u, "_description", def.description);
                }
            }
        }

        // Gives each katana upgrade the unlock cost most common among vanilla primary upgrades of its rarity.
        private static void MirrorVanillaUnlockCosts()
        {
            // Requires full registration, because costs are applied only to the upgrades list. The
            // guard is set before the try block, so a throw inside does not cause a retry.
            if (unlockCostsMirrored || !registered) return;
            unlockCostsMirrored = true;
            try
            {
                // Maps rarity to cost signature to a pair of (number of vanilla upgrades with that
                // signature, first cost array seen for it).
                Dictionary<Rarity, Dictionary<string, KeyValuePair<int, ResourceCost[]>>> byRarity =
                    new Dictionary<Rarity, Dictionary<string, KeyValuePair<int, ResourceCost[]>>>();
                // Without gear the tally stays empty, nothing is chosen, and the log reports that
                // the katana upgrades already match.
                IUpgradable[] gears = Global.Instance != null ? Global.Instance.AllGear : null;
                if (gears != null)
                    foreach (IUpgradable g in gears)
                    {
                        // Only vanilla primary gear counts, so other gear types do not skew the
                        // majority.
                        if (!IsVanillaPrimary(g)) continue;
                        List<Upgrade> lst = SafeUpgrades(g);
                        if (lst == null) continue;
                        foreach (Upgrade u in lst)
                        {
                            // Modded upgrades, skins and anything that is not a GearUpgrade are
                            // left out of the tally.
                            if (u == null || u.IsModded || u.IsSkin() || !(u is GearUpgrade)) continue;
                            ResourceCost[] cost = KatanaRegistry.GetMember(u, "additionalUnlockCost") as ResourceCost[];
                            string sig = CostSignature(cost);
                            Dictionary<string, KeyValuePair<int, ResourceCost[]>> seen;
                            if (!byRarity.TryGetValue(u.Rarity, out seen))
                                byRarity[u.Rarity] = seen = new Dictionary<string, KeyValuePair<int, ResourceCost[]>>();
                            KeyValuePair<int, ResourceCost[]> prev;
                            seen.TryGetValue(sig, out prev);
                            // A missing key leaves prev as (0, null), so the first sighting stores
                            // count 1 with its array. For example, three rarity-1 upgrades costing
                            // A:5 and one with no cost give {A:5×3, none×1}.
                            seen[sig] = new KeyValuePair<int, ResourceCost[]>(prev.Key + 1, prev.Value ?? cost);
                        }
                    }

                StringBuilder sb = new StringBuilder("[Katana] Vanilla primary unlock costs by rarity:");
                Dictionary<Rarity, ResourceCost[]> chosen = new Dictionary<Rarity, ResourceCost[]>();
                // For each rarity, picks the signature with the highest count.
                foreach (KeyValuePair<Rarity, Dictionary<string, KeyValuePair<int, ResourceCost[]>>> kv in byRarity)
                {
                    string best = null;
                    int bestCount = -1;
                    sb.Append(' ').Append(kv.Key).Append('{');
                    bool first = true;
                    foreach (KeyValuePair<string, KeyValuePair<int, ResourceCost[]>> e in kv.Value)
                    {
                        if (!first) sb.Append(", ");
                        first = false;
                        sb.Append(e.Key).Append('×').Append(e.Value.Key);
                        // Uses a strict greater-than, so a tie keeps whichever signature the
                        // enumeration yields first.
                        if (e.Value.Key > bestCount) { bestCount = e.Value.Key; best = e.Key; }
                    }
                    sb.Append('}');
                    // The stored array is the first one seen for the winning signature. It is null
                    // when the winner is "none".
                    if (best != null) chosen[kv.Key] = kv.Value[best].Value;
                }

                int applied = 0;
                foreach (Upgrade u in upgrades)
                {
                    ResourceCost[] cost;
                    if (u == null || !chosen.TryGetValue(u.Rarity, out cost)) continue;
                    // Comparing by signature ignores array identity and element order, so a katana
                    // upgrade that already matches is left alone and not counted.
                    if (CostSignature(KatanaRegistry.GetMember(u, "additionalUnlockCost") as ResourceCost[]) == CostSignature(cost)) continue;
                    // A winning "none" cost writes null. Otherwise a shallow copy of the array is
                    // written, so the katana upgrade does not hold the vanilla array instance
                    // itself.
                    KatanaRegistry.SetMember(u, "additionalUnlockCost", cost == null || cost.Length == 0 ? null : (ResourceCost[])cost.Clone());
                    applied++;
                }
                sb.Append(applied > 0 ? string.Format(" → applied to {0} katana upgrades.", applied) : " → katana upgrades already match.");
                KatanaPlugin.Logger.LogInfo(sb.ToString());
            }
            catch (Exception e) { KatanaPlugin.Logger.LogWarning("[Katana] Mirroring vanilla unlock costs failed: " + e.Message); }
        }

        /// <summary>
        /// Produces an order-independent key: entries become resource:count, are sorted ordinally
        /// and joined with '+'. For example, [B:2, A:5] gives "A:5+B:2", and a null resource shows
        /// as "?".
        /// </summary>
        private static string CostSignature(ResourceCost[] cost)
        {
            // Null and empty arrays share the "none" key, so they count as the same cost.
            if (cost == null || cost.Length == 0) return "none";
            List<string> parts = new List<string>(cost.Length);
            foreach (ResourceCost c in cost)
                parts.Add((c.resource != null ? c.resource.name : "?") + ":" + c.count);
            parts.Sort(StringComparer.Ordinal);
            return string.Join("+", parts);
        }

        private static bool IsVanillaPrimary(IUpgradable g)
        {
            try
            {
                // The cast to UnityEngine.Object uses Unity's overloaded equality, so a destroyed
                // object counts as null. The katana itself is never treated as vanilla gear.
                if (g == null || g is UnityEngine.Object && ((UnityEngine.Object)g) == null || KatanaRegistry.IsKatana(g)) return false;
                // Requires gear type 0 and universal-upgrade support. Any exception from these
                // members is treated as "not primary".
                return g.GearType == (GearType)0 && g.ReceivesUniversalUpgrades();
            }
            catch { return false; }
        }

        /// <summary>
        /// The first vanilla grid stealer recorded for the katana, or null if none was found.
        /// </summary>
        public static Upgrade SharedGridStealer { get { return shared.Count > 0 ? shared[0] : null; } }

        /// <summary>
        /// Columns the katana's grid gains for each copy of the stealer it owns.
        /// </summary>
        public const int StealerColumnsGained = 3;

        /// <summary>
        /// Adds 3 columns per own copy and takes away one per copy on other gear. For example,
        /// width 5, own 2 and other 1 gives 5 + 6 - 1 = 10. Negative counts are treated as 0 and
        /// the result never drops below 0.
        /// </summary>
        public static int StolenGridWidth(int width, int ownCopies, int otherGearCopies)
        {
            int w = width + StealerColumnsGained * Math.Max(0, ownCopies) - Math.Max(0, otherGearCopies);
            return w < 0 ? 0 : w;
        }

        internal static bool EnsureSharedGridStealer(Upgrade real)
        {
            // The object cast checks the plain reference, not Unity's overloaded null test.
            if ((object)real == null) return false;
            Gun gear = KatanaRegistry.Catalog;
            List<Upgrade> list = (gear != null && gear.Info != null) ? gear.Info.Upgrades : null;
            if (list == null) return false;
            // Already on the katana's list, for example from AttachSharedVanilla. It only needs
            // recording in shared, without duplicating it there.
            if (list.Contains(real))
            {
                if (!shared.Contains(real)) shared.Add(real);
                return true;
            }
            // A failed late registration is only logged. The Contains check below then decides
            // whether it worked.
            try { PlayerData.RegisterUpgrade(real, gear, null); }
            catch (Exception e) { KatanaPlugin.Logger.LogWarning("[Katana] Adding the Ouroboros grid stealer '" + real.Name + "' late failed: " + e.Message); }
            // Success is judged by membership in the gear's list, not by the registration call
            // returning normally.
            if (!list.Contains(real)) return false;
            shared.Add(real);
            KatanaPlugin.Logger.LogInfo(string.Format(
                "[Katana] Ouroboros grid stealer '{0}' (id {1}) added to the katana when the run started.",
                real.Name, real.NumberID));
            return true;
        }

        /// <summary>
        /// Set by AttachSharedVanilla before it scans, so the vanilla search runs at most once,
        /// whether or not it succeeds.
        /// </summary>
        private static bool sharedSearched;

        private static void AttachSharedVanilla(Gun gear, List<Upgrade> list)
        {
            if (sharedSearched) return;       // one scan only
            // Set before the try block, so an exception during the search also prevents any
            // rescan.
            sharedSearched = true;
            try
            {
                Upgrade v = FindVanillaGridStealer();
                if (v == null) { KatanaPlugin.Logger.LogInfo("[Katana] Vanilla Ouroboros grid stealer not found; the katana gets none."); return; }
                // Registers the upgrade on the katana only when it is not already listed.
                // Membership is rechecked afterwards, and only a confirmed member goes into
                // shared.
                if (!list.Contains(v)) PlayerData.RegisterUpgrade(v, gear, null);
                if (list.Contains(v)) { shared.Add(v); KatanaPlugin.Verbose(string.Format("[Katana] Shared vanilla upgrade '{0}' (id {1}) added to the katana.", v.Name, v.NumberID)); }
            }
            catch (Exception e) { KatanaPlugin.Logger.LogWarning("[Katana] Adding the vanilla Ouroboros grid stealer failed: " + e.Message); }
        }

        // The vanilla upgrade of rarity 5 with flag 32768 and no grid-growing property that the
        // most vanilla primary gear lists hold (at least two).
        private static Upgrade FindVanillaGridStealer()
        {
            // Keyed by Upgrade reference, so the same asset seen on several gear lists is counted
            // once per list.
            Dictionary<Upgrade, int> tally = new Dictionary<Upgrade, int>();
            IUpgradable[] gears = Global.Instance != null ? Global.Instance.AllGear : null;
            if (gears != null)
                foreach (IUpgradable g in gears)
                {
                    if (!IsVanillaPrimary(g)) continue;
                    List<Upgrade> lst = SafeUpgrades(g);
                    if (lst == null) continue;
                    foreach (Upgrade u in lst)
                    {
                        if (u == null || u.IsModded || u.IsSkin()) continue;
                        // Keeps only rarity 5 with the 32768 flag bit set. Upgrades that also grow
                        // the grid are excluded next, so the grid growers handled by
                        // PortGridGrowers are not picked here.
                        if (u.Rarity != (Rarity)5 || ((int)u.Flags & 32768) == 0) continue;
                        UpgradeProperty_GrowGrid g0;
                        if (u.Properties.HasProperty(out g0)) continue;
                        int c; tally.TryGetValue(u, out c); tally[u] = c + 1;
                    }
                }
            Upgrade best = null;
            // Starting at 1 means a candidate needs at least two appearances. Among equal counts,
            // the first one enumerated wins.
            int bc = 1;
            foreach (KeyValuePair<Upgrade, int> kv in tally)
                if (kv.Value > bc) { best = kv.Key; bc = kv.Value; }
            return best;
        }

        private static Upgrade FindExisting(List<Upgrade> list, int id)
        {
            for (int i = 0; i < list.Count; i++)
            {
                Upgrade u = list[i];
                // Matches on both number id and this mod's GUID string, so another mod's upgrade
                // with the same id is never reused as a katana upgrade.
                if ((object)u == null || u.NumberID != id || u.ModGUID != "katana.mycopunk.melee") continue;
                return u;
            }
            return null;
        }

        private static Upgrade Create(Gun gear, Def def)
        {
            try
            {
                // The lambdas are invoked here, so each creation gets its own property objects and
                // HexMap.
                UpgradeProperty[] props = def.properties();
                HexMap pattern = def.pattern();
                // The icon is looked up by id. Whatever KatanaUpgradeIcons returns, including
                // null, is passed on unchanged.
                Sprite icon = KatanaUpgradeIcons.Get(def.id);

                PlayerData.CustomUpgradeParams pm = PlayerData.CustomUpgradeParams.Create(
                    gear, def.id, def.name, def.description, def.rarity, icon);
                pm.flags = def.flags;
                pm.priority = def.priority;
                pm.collectionSource = (Upgrade.CollectionSource)0;
                // Element-slot definitions get type 1, and all others get type 3.
                pm.upgradeType = def.elementSlot ? (Upgrade.Type)1 : (Upgrade.Type)3;
                // Uses the game's default unlock cost at creation. MirrorVanillaUnlockCosts may
                // later overwrite additionalUnlockCost.
                pm.useDefaultUnlockCost = true;
                // The parameter name is spelled as the API defines it. It carries the definition's
                // element, which is the enum default when none was set.
                pm.revelantElement = def.element;
                pm.pattern = pattern;

                Upgrade u = PlayerData.CreateUpgrade("katana.mycopunk.melee", pm, props);
                if ((object)u == null) { KatanaPlugin.Logger.LogWarning("[Katana] CreateUpgrade returned null for " + def.id + "."); return null; }

                // Keeps the runtime-created asset from being unloaded as unused, since only script
                // references hold it.
                u.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                u.name = "katana_upgrade_" + def.id;

                // An upgrade that was returned but is absent from the gear list is taken to mean
                // the id was already in use. Returning null here leaves the count short and
                // registered false.
                if (!gear.Info.Upgrades.Contains(u))
                {
                    KatanaPlugin.Logger.LogWarning("[Katana] Upgrade id " + def.id + " is taken by another upgrade; skipped.");
                    return null;
                }
                return u;
            }
            catch (Exception e) { KatanaPlugin.Logger.LogError("[Katana] Creating upgrade " + def.id + " '" + def.name + "' failed: " + e); return null; }
        }

        // Element-slot upgrades share one limit provider, so they exclude each other.
        private static void AttachElementLimit(Upgrade u)
        {
            // If the provider cannot be created, upgrades are left without one and nothing is
            // logged here beyond GetElementLimit's own warning.
            UpgradeLimitProvider limit = GetElementLimit();
            if (limit == null) return;
            UpgradeLimitProvider existing;
            // Already attached to the shared instance, so there is nothing to do.
            if (u.HasUpgradeLimitProvider(out existing) && existing == limit) return;
            // Written by member name because the provider is set through reflection rather than a
            // public setter.
            KatanaRegistry.SetMember(u, "upgradeLimitProvider", limit);
            // Reads the value back to confirm the reflective write actually took effect.
            if (!u.HasUpgradeLimitProvider(out existing) || existing != limit)
                KatanaPlugin.Logger.LogWarning("[Katana] Could not attach the element limit to upgrade " + u.NumberID + "; edges won't exclude each other.");
        }

        private static UpgradeLimitProvider GetElementLimit()
        {
            // Created once and reused. If creation fails, the field is reset to null so the next
            // call tries again.
            if (elementLimit != null) return elementLimit;
            try
            {
                elementLimit = ScriptableObject.CreateInstance<UpgradeLimitProvider>();
                elementLimit.name = "katana_element_limit";
                // The same protection as for created upgrades, for a ScriptableObject that no
                // asset references.
                elementLimit.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                // Take the UI material from a vanilla limit provider, with the rarity's own mat as a fallback.
                Material uiMat = FindVanillaLimitMaterial();
                // Used when no vanilla upgrade with a limit provider has a UI material. If this
                // lookup also yields null, the provider keeps its default material.
                if (uiMat == null) uiMat = Global.GetRarity((Rarity)1).uiMat;
                if (uiMat != null) KatanaRegistry.SetMember(elementLimit, "uiMaterial", uiMat);
                KatanaPlugin.Verbose("[Katana] Element limit provider created (UI material: " + (uiMat != null ? uiMat.name : "none") + ").");
            }
            catch (Exception e) { KatanaPlugin.Logger.LogWarning("[Katana] Creating the element limit provider failed: " + e.Message); elementLimit = null; }
            return elementLimit;
        }

        private static Material FindVanillaLimitMaterial()
        {
            IUpgradable[] gears = Global.Instance != null ? Global.Instance.AllGear : null;
            if (gears == null) return null;
            // Remembers the first material found on any vanilla limit provider, and returns
            // immediately on one whose upgrade has a non-default element. Gear of every type is
            // scanned, not only primaries.
            Material any = null;
            foreach (IUpgradable g in gears)
            {
                List<Upgrade> list = SafeUpgrades(g);
                if (list == null) continue;
                foreach (Upgrade u in list)
                {
                    if (u == null || u.IsModded) continue;
                    UpgradeLimitProvider p;
                    if (!u.HasUpgradeLimitProvider(out p) || p == null || p.UIMaterial == null) continue;
                    // The first element-bearing match ends the whole scan, so its order depends on
                    // the AllGear order.
                    if (u.EffectType != (EffectType)0) return p.UIMaterial;    // an element upgrade - ideal
                    if (any == null) any = p.UIMaterial;
                }
            }
            return any;
        }

        private static List<Upgrade> SafeUpgrades(IUpgradable g)
        {
            try
            {
                // Returns null for null or destroyed gear, for the katana itself, and for gear
                // whose members throw. Callers just skip those.
                if (g == null || g is UnityEngine.Object && ((UnityEngine.Object)g) == null || KatanaRegistry.IsKatana(g)) return null;
                return g.Info != null ? g.Info.Upgrades : null;
            }
            catch { return null; }
        }

        private static void PortGridGrowers(Gun gear, List<Upgrade> list)
        {
            if (ports.Count == PortCount) return;        // already succeeded; only retry when missing
            // Cleared so a retry does not duplicate a port that succeeded before. TryPort finds
            // that earlier port again through FindExisting.
            ports.Clear();
            List<string> missing = new List<string>(PortCount);
            // The rarity-5 port is tried before the rarity-4 one, and this order is the order of
            // entries in ports.
            TryPort(gear, list, GridGrowContrabandId, (Rarity)5, missing);
            TryPort(gear, list, GridGrowOddityId, (Rarity)4, missing);
            // Each missing source adds its rarity name. The message is logged only on the first
            // pass that has any missing.
            if (missing.Count > 0 && !portMissLogged)
            {
                portMissLogged = true;
                KatanaPlugin.Logger.LogInfo("[Katana] Vanilla grid grower not found (" + string.Join(", ", missing) + "); katana port skipped.");
            }
        }

        private static void TryPort(Gun gear, List<Upgrade> list, int id, Rarity rarity, List<string> missing)
        {
            // Reuses a port created on an earlier pass. Only when none exists is a vanilla source
            // searched for and copied.
            Upgrade u = FindExisting(list, id);
            if (u == null)
            {
                Upgrade src = FindVanillaGridGrower(rarity);
                // Only a missing source is reported. A failed Port call neither adds to ports nor
                // to missing, and the next RegisterCore call retries it.
                if (src == null) { missing.Add(rarity.ToString()); return; }
                u = Port(gear, src, id);
            }
            if (u != null) ports.Add(u);
        }

        private static Upgrade FindVanillaGridGrower(Rarity rarity)
        {
            Global g = Global.Instance;
            if (g == null) return null;
            // A vanilla grower that has other properties besides growing the grid is remembered
            // here in case no pure one turns up.
            Upgrade loose = null;      // fallback if nothing else matched at this rarity
            // The Global arrays are read by member name, the universal lists first. Per-gear
            // upgrade lists are searched only if those arrays hold no pure grower.
            string[] lists = { "upgradesForAllGear", "upgradesForPrimaryWeapons" };
            for (int k = 0; k < lists.Length; k++)
            {
                Upgrade[] arr = KatanaRegistry.GetMember(g, lists[k]) as Upgrade[];
                // IsGridGrower returns true only after setting loose to the pure grower it
                // matched, so returning loose returns that match.
                if (arr != null) foreach (Upgrade u in arr) if (IsGridGrower(u, rarity, ref loose)) return loose;
            }
            if (g.AllGear != null)
                foreach (IUpgradable gear in g.AllGear)
                {
                    List<Upgrade> gl = SafeUpgrades(gear);
                    if (gl != null) foreach (Upgrade u in gl) if (IsGridGrower(u, rarity, ref loose)) return loose;
                }
            // Either the first impure grower seen, or null when no grower of this rarity exists
            // anywhere.
            return loose;
        }

        private static bool IsGridGrower(Upgrade u, Rarity rarity, ref Upgrade loose)
        {
            // Skips modded upgrades, skins, other rarities and references that are truly null.
            if ((object)u == null || u.IsModded || u.Rarity != rarity || u.IsSkin()) return false;
            UpgradePropertyList props = u.Properties;
            UpgradeProperty_GrowGrid g;
            if (!props.HasProperty(out g)) return false;
            // A grower with exactly one property counts as pure and ends the search. It replaces
            // any impure fallback stored earlier.
            if (props.Count == 1) { loose = u; return true; }
            // Only the first impure grower is kept as the fallback.
            if (loose == null) loose = u;
            return false;
        }

        private static Upgrade Port(Gun gear, Upgrade src, int id)
        {
            try
            {
                UpgradePropertyList vp = src.Properties;
                // Sized to the list's count, or 0 when the list reports no properties, so the
                // array is always non-null.
                UpgradeProperty[] props = new UpgradeProperty[vp.HasProperties ? vp.Count : 0];
                for (int k = 0; k < props.Length; k++) props[k] = vp[k];

                PlayerData.CustomUpgradeParams pm = PlayerData.CustomUpgradeParams.Create(
                    gear, id, src.Name, src.Description, src.Rarity, src.Icon);
                pm.flags = src.Flags;
                pm.priority = src.Priority;
                pm.upgradeType = src.UpgradeType;
                pm.revelantElement = src.EffectType;
                // Copies the source's pattern through its GetPattern(null, false) overload.
                pm.pattern = src.GetPattern(null, false);
                object udu = KatanaRegistry.GetMember(src, "useDefaultUnlockCost");
                // Falls back to the default unlock cost when the member is missing or is not a
                // bool.
                pm.useDefaultUnlockCost = udu is bool ? (bool)udu : true;
                pm.additionalUnlockCost = KatanaRegistry.GetMember(src, "additionalUnlockCost") as ResourceCost[];
                object cs = KatanaRegistry.GetMember(src, "collectionSource");
                // Leaves the parameter's own default in place when the member is absent or has
                // another type.
                if (cs is Upgrade.CollectionSource) pm.collectionSource = (Upgrade.CollectionSource)cs;

                Upgrade u = PlayerData.CreateUpgrade("katana.mycopunk.melee", pm, props);
                // The same id-collision test as in Create: the result must actually appear in the
                // katana's list.
                if ((object)u == null || !gear.Info.Upgrades.Contains(u))
                {
                    KatanaPlugin.Logger.LogWarning("[Katana] Porting grid grower " + id + " failed (id taken or CreateUpgrade null).");
                    return null;
                }
                u.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                u.name = "katana_upgrade_" + id;

                // Copies extra presentation members by name. CopyMember skips any that are null on
                // the source.
                CopyMember(src, u, "collectionSourceContext");
                CopyMember(src, u, "descriptionParameter");
                CopyMember(src, u, "title");
                object dl = KatanaRegistry.GetMember(src, "dontLocalize");
                // Localization members are copied only when the source is localized and has an API
                // name, and the copy is then marked as localized too. Otherwise it keeps the plain
                // name and description it was created with.
                if (dl is bool && !(bool)dl && !string.IsNullOrEmpty(src.APIName))
                {
                    CopyMember(src, u, "_name");
                    CopyMember(src, u, "_description");
                    KatanaRegistry.SetMember(u, "dontLocalize", false);
                }
                // For type-1 sources, the port reuses the source's limit provider object.
                if (src.UpgradeType == (Upgrade.Type)1) CopyMember(src, u, "upgradeLimitProvider");

                KatanaPlugin.Verbose(string.Format("[Katana] Ported vanilla grid grower '{0}' ({1}, id {2}) as {3}.",
                    src.Name, src.Rarity, src.NumberID, id));
                return u;
            }
            catch (Exception e) { KatanaPlugin.Logger.LogWarning("[Katana] Porting grid grower " + id + " failed: " + e.Message); return null; }
        }

        private static void CopyMember(object from, object to, string name)
        {
            // Null values are not copied, so the target keeps its own value in that case.
            object v = KatanaRegistry.GetMember(from, name);
            if (v != null) KatanaRegistry.SetMember(to, name, v);
        }

        public static void AfterPlayerDataAwake()
        {
            // Registers first, so all is current before granting.
            RegisterAll();
            int n = 0;
            // A grant failure is logged and leaves n at 0. Skins still run afterwards.
            try { n = GrantMissing(); }
            catch (Exception e) { KatanaPlugin.Logger?.LogError("[Katana] Granting katana upgrades failed: " + e); }

            // Logs the summary the first time, and again on any call that granted something.
            if (!summaryLogged || n > 0)
            {
                summaryLogged = true;
                bool g = KatanaPlugin.GrantUpgradesOn;
                KatanaPlugin.Logger?.LogInfo("[Katana] Upgrades: registered " + upgrades.Count + "/" + Total
                    + " + " + ports.Count + "/" + PortCount + " grid growers + "
                    + shared.Count + " shared vanilla Ouroboros piece, granted " + n
                    + (g ? "." : " (GrantAll off)."));
            }
            // Skin setup runs after the upgrade grant on every call.
            KatanaSkins.AfterPlayerDataAwake();
        }

        public static int GrantMissing()
        {
            // Grants only once per session, and only after all own upgrades exist. Ports are
            // granted too, but only through all.
            if (grantedThisSession || !registered) return 0;
            // Checked before the session flag is set, so turning granting on later still allows a
            // grant in the same session.
            if (!KatanaPlugin.GrantUpgradesOn) return 0;
            Gun gear = KatanaRegistry.Catalog;
            PlayerData data = PlayerData.Instance;
            // Skips without setting the flag when gear or player data is missing, so a later call
            // can retry.
            if (gear == null || data == null || PlayerData.GetGearData(gear) == null) return 0;
            // Set before the loop, so an exception part-way still blocks a second attempt.
            grantedThisSession = true;

            // The collection counters are restored afterwards so granting leaves no trace in them.
            int s0 = data.standardUpgradesCollected, r0 = data.rareUpgradesCollected,
                p0 = data.epicUpgradesCollected, e0 = data.exoticUpgradesCollected, o0 = data.oddityUpgradesCollected;
            // Read by member name. It is restored only if it was an int, so a missing member is
            // left untouched.
            object uic0 = KatanaRegistry.GetMember(data, "upgradesCollectedSinceExotic");
            int granted = 0;
            try
            {
                // Temporarily raised to 1 while collecting when it was 0. The finally block
                // restores the saved value, so the raise lasts only for this loop.
                if (data.exoticUpgradesCollected == 0) data.exoticUpgradesCollected = 1;
                foreach (Upgrade u in all)
                {
                    UpgradeInfo ui = PlayerData.GetUpgradeInfo(gear, u);
                    // Grants only upgrades never collected that have no instances. Anything
                    // already owned is skipped, so repeat calls add nothing.
                    if (ui != null && ui.TotalInstancesCollected <= 0 && (ui.Instances == null || ui.Instances.Count <= 0))
                    {
                        UpgradeInstance inst = PlayerData.CollectInstance(gear, u, (PlayerData.UnlockFlags)1);
                        // Only a non-null instance is counted, and it is unlocked if collection
                        // left it locked.
                        if (inst != null) { if (!inst.IsUnlocked) inst.Unlock(true); granted++; }
                    }
                }
            }
            finally
            {
                // Runs even when collection throws, so the counters are never left changed by a
                // partial grant.
                data.standardUpgradesCollected = s0; data.rareUpgradesCollected = r0;
                data.epicUpgradesCollected = p0; data.exoticUpgradesCollected = e0; data.oddityUpgradesCollected = o0;
                if (uic0 is int) KatanaRegistry.SetMember(data, "upgradesCollectedSinceExotic", uic0);
            }
            return granted;
        }

        // xy: (x,y) cell pairs. Adjacent pairs (hex neighbours) get connectors.
        internal static HexMap Shape(params int[] xy)
        {
            // The width and height start at 1, so Shape() still makes a 1x1 map. An odd trailing
            // value is ignored because n is Length/2.
            int n = xy.Length / 2, w = 1, h = 1;
            // The map size is one past the largest x and largest y. For example,
            // Shape(0,0,1,0,0,1) gives a 2x2 map.
            for (int i = 0; i < n; i++) { w = Math.Max(w, xy[2 * i] + 1); h = Math.Max(h, xy[2 * i + 1] + 1); }
            HexMap m = new HexMap(w, h);
            // All cells are enabled before connections are set. Connection bits depend only on the
            // coordinate list, not on the enabled state.
            for (int i = 0; i < n; i++) m[xy[2 * i], xy[2 * i + 1]].enabled = true;
            // The six direction bits fit in a byte. Each cell's mask comes from ConnectionBits.
            for (int i = 0; i < n; i++) m[xy[2 * i], xy[2 * i + 1]].connections = (HexMap.Direction)(byte)ConnectionBits(xy, i);
            return m;
        }

        internal static int ConnectionBits(int[] xy, int i)
        {
            // Returns a six-bit mask over the Neighbour directions, looking only at cells listed
            // after cell i. Each adjacent pair is therefore marked once, on its earlier cell.
            int n = xy.Length / 2, x = xy[2 * i], y = xy[2 * i + 1], bits = 0;
            for (int d = 0; d < 6; d++)
            {
                int nx, ny;
                Neighbour(x, y, d, out nx, out ny);
                for (int j = i + 1; j < n; j++)
                    if (xy[2 * j] == nx && xy[2 * j + 1] == ny) { bits |= 1 << d; break; }
            }
            return bits;
        }
        internal static void Neighbour(int x, int y, int dir, out int nx, out int ny)
        {
            // Direction 0 is up and the numbers go clockwise. Even and odd columns differ only in
            // the y of the diagonal neighbours.
            bool even = (x & 1) == 0;
            switch (dir)
            {
                case 0: nx = x;     ny = y - 1; break;
                // For (0,0), direction 2 gives (1,0) and direction 3 gives (0,1), so its mask is
                // 4|8 = 12. For (1,0), which is odd, direction 4 gives (0,1), so its mask is 16.
                case 1: nx = x + 1; ny = even ? y - 1 : y;   break;
                case 2: nx = x + 1; ny = even ? y     : y + 1; break;
                case 3: nx = x;     ny = y + 1; break;
                case 4: nx = x - 1; ny = even ? y     : y + 1; break;
                default: nx = x - 1; ny = even ? y - 1 : y;  break;
            }
        }

        /// <summary>
        /// Holds one definition's data. BuildDefs fills it, and Create and RefreshTexts read it.
        /// </summary>
        private sealed class Def
        {
            public int id;
            public string nameRu;
            public string nameEn;
            public string descRu;
            public string descEn;
            public Rarity rarity;
            public int priority;
            public EffectType element;
            public bool elementSlot;
            public Func<HexMap> pattern;
            public Func<UpgradeProperty[]> properties;
            /// <summary>
            /// Every definition starts with the Mission flags unless its initializer overrides
            /// them, as Harvest, Void and the rarity-3 entries do.
            /// </summary>
            public Upgrade.UpgradeFlags flags = Mission;

            /// <summary>
            /// Evaluated on each read, so name and description follow KatanaLoc.Ru at the time of
            /// access.
            /// </summary>
            public string name { get { return KatanaLoc.Ru ? nameRu : nameEn; } }
            public string description { get { return KatanaLoc.Ru ? descRu : descEn; } }
        }
    }
}
