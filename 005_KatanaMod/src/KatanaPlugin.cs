using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace KatanaMod
{
    /// <summary>
    /// The plug-in the host loads. Awake binds the settings, applies the attribute patches under
    /// the mod's Harmony owner and starts the parts nothing else starts; the patches do the rest
    /// (registration, equip, network).
    /// </summary>
    [BepInPlugin(Guid, "Katana", Version)]
    public sealed class KatanaPlugin : BaseUnityPlugin
    {
        /// <summary>Mod GUID and Harmony owner; KatanaSelfTest.CheckPatches expects patches from this owner.</summary>
        public const string Guid = "katana.mycopunk.melee";
        /// <summary>
        /// Shown in the load line at the end of Awake.
        /// </summary>
        public const string Version = "2.1.1";

        /// <summary>
        /// Set first thing in Awake and null until then.
        /// </summary>
        internal static KatanaPlugin Instance { get; private set; }
        /// <summary>
        /// A static copy hides the inherited instance Logger so static helpers can log; it is null
        /// before Awake, hence the ?. in Verbose.
        /// </summary>
        internal static new ManualLogSource Logger;

        // [General]
        internal static ConfigEntry<string> DisplayName;
        internal static ConfigEntry<string> Description;
        internal static ConfigEntry<string> TextLanguage;
        internal static ConfigEntry<string> BaseWeapon;
        internal static ConfigEntry<string> TunerKey;

        // [Combat]
        internal static ConfigEntry<float> SlashDamage;
        internal static ConfigEntry<float> SlashRange;
        internal static ConfigEntry<float> SlashArc;
        internal static ConfigEntry<float> SwingSpeed;
        internal static ConfigEntry<float> FinisherMultiplier;
        internal static ConfigEntry<float> FinisherKnockback;
        internal static ConfigEntry<float> ComboResetTime;

        // [Dash]
        internal static ConfigEntry<bool> DashEnabled;
        internal static ConfigEntry<float> DashCooldown;
        internal static ConfigEntry<float> DashDamage;
        internal static ConfigEntry<float> DashDuration;
        internal static ConfigEntry<float> DashRadius;
        internal static ConfigEntry<float> DashSpeed;
        internal static ConfigEntry<float> DashKillRefund;
        internal static ConfigEntry<bool> DashHud;
        internal static ConfigEntry<float> DashHudOffset;

        // [Feel]
        internal static ConfigEntry<float> HitStop;
        internal static ConfigEntry<float> CameraKick;
        internal static ConfigEntry<bool> FeelRumble;

        // [Visuals]
        internal static ConfigEntry<float> ModelScale;
        internal static ConfigEntry<float> FirstPersonScale;
        internal static ConfigEntry<float> FirstPersonHandleThickness;
        internal static ConfigEntry<bool> ShowTrail;
        internal static ConfigEntry<bool> BladeGlow;
        internal static ConfigEntry<Color> BladeColor;
        internal static ConfigEntry<Color> HandleColor;
        internal static ConfigEntry<Color> GuardColor;
        internal static ConfigEntry<Color> TrailColor;

        // [Animation]
        internal static ConfigEntry<bool> ArmsIK;
        internal static ConfigEntry<bool> HideArms;
        internal static ConfigEntry<bool> SwordGrip;
        internal static ConfigEntry<bool> TwoHandedGrip;
        internal static ConfigEntry<bool> AnchorToHands;
        internal static ConfigEntry<Vector3> GripPosition;
        internal static ConfigEntry<Vector3> RestAngles;
        internal static ConfigEntry<Vector3> ViewOffset;
        internal static ConfigEntry<float> MotionScale;
        internal static ConfigEntry<float> MovementSway;
        internal static ConfigEntry<float> LeftHandOffset;
        internal static ConfigEntry<bool> InspectAnimation;

        // [Sound]
        internal static ConfigEntry<string> SoundHeavySwing;
        internal static ConfigEntry<string> SoundHit;
        internal static ConfigEntry<string> SoundKill;
        internal static ConfigEntry<float> SoundDistance;

        // [Network]
        internal static ConfigEntry<bool> SyncSwingsToOthers;

        // [Debug]
        internal static ConfigEntry<bool> VerboseLogging;
        internal static ConfigEntry<bool> DumpVanillaUpgrades;
        /// <summary>
        /// These stay private; other code reads them only through the ...On properties, which
        /// return false until BindConfig has run.
        /// </summary>
        private static ConfigEntry<bool> unlockEverything;
        private static ConfigEntry<bool> grantAll;
        private static ConfigEntry<bool> grantAllCosmetics;

        /// <summary>[Debug] UnlockEverything: the katana counts as bought without a gun token.</summary>
        internal static bool DebugUnlockOn => unlockEverything != null && unlockEverything.Value;
        /// <summary>[Debug] GrantAll: every katana upgrade the save lacks is granted once per session.</summary>
        internal static bool GrantUpgradesOn => grantAll != null && grantAll.Value;
        /// <summary>[Debug] GrantAllCosmetics: the same for the katana cosmetics.</summary>
        internal static bool GrantCosmeticsOn => grantAllCosmetics != null && grantAllCosmetics.Value;

        /// <summary>Logs only with [Debug] VerboseLogging on.</summary>
        internal static void Verbose(string message)
        {
            // The null check lets this run before BindConfig without throwing; nothing is logged
            // then.
            if (VerboseLogging != null && VerboseLogging.Value) Logger?.LogInfo(message);
        }

        private void Awake()
        {
            // Instance and Logger are set and the settings bound before patching and before any
            // Begin call, so whatever those start finds them ready.
            Instance = this;
            Logger = base.Logger;
            BindConfig();

            // A patching failure is logged, not rethrown, so the plug-in still loads; patch
            // classes applied before the failing one stay in place.
            try
            {
                // PatchAll applies every Harmony patch class in this assembly, with the Guid as
                // owner.
                new Harmony(Guid).PatchAll(typeof(KatanaPlugin).Assembly);
            }
            catch (Exception e)
            {
                Logger.LogError("[Katana] Harmony patching failed: " + e);
            }

            KatanaSelfTest.Begin(this);
            KatanaCharacterDump.Begin(this);
            KatanaIconRenderer.Begin();
            KatanaUpgradeDump.Begin();
            // Added to the plug-in's own GameObject, so they live and die with it.
            gameObject.AddComponent<KatanaTuner>();
            gameObject.AddComponent<KatanaDashHud>();

            Logger.LogInfo("[Katana] " + Version + " loaded.");
        }

        /// <summary>
        /// Bind returns the value already in the config file. A default here applies only when the
        /// key is missing, so changing one leaves existing files as they are. Section and key names
        /// are what the file stores, not the field names, so renaming a key drops the user's saved
        /// value.
        /// </summary>
        private void BindConfig()
        {
            DisplayName = Config.Bind("General", "DisplayName", "auto",
                "Name of the katana in the gear lists; auto = Катана / Katana in the mod's text language.");
            Description = Config.Bind("General", "Description", "auto",
                "Description of the katana; auto = the built-in text in the mod's text language.");
            // With AcceptableValueList, a value other than auto, ru or en is replaced by the first
            // entry, auto.
            TextLanguage = Config.Bind("General", "TextLanguage", "auto", new ConfigDescription(
                "Language of the mod's texts: auto = Russian when the game is in Russian, else English; ru; en. Applied live.",
                new AcceptableValueList<string>("auto", "ru", "en")));
            // Empty means the automatic choice, not a missing value.
            BaseWeapon = Config.Bind("General", "BaseWeapon", "",
                "API name or class name of the vanilla primary the katana is cloned from; empty = chosen automatically.");
            TunerKey = Config.Bind("General", "TunerKey", "F7",
                "Input System key name that opens the in-game tuner (grip, pose, scale); empty = off.");

            // Per the descriptions, the finisher is the third strike at SlashDamage ×
            // FinisherMultiplier, which is 62 × 1.8 = 111.6 with the defaults.
            SlashDamage = Config.Bind("Combat", "SlashDamage", 62f, "Damage of a normal strike; the combo steps and the finisher scale from it.");
            SlashRange = Config.Bind("Combat", "SlashRange", 3.2f, "Reach of a strike (m).");
            SlashArc = Config.Bind("Combat", "SlashArc", 120f, "Width of a strike (degrees).");
            SwingSpeed = Config.Bind("Combat", "SwingSpeed", 1f, "Swing speed multiplier.");
            FinisherMultiplier = Config.Bind("Combat", "FinisherMultiplier", 1.8f, "Damage multiplier of the third strike of the combo.");
            FinisherKnockback = Config.Bind("Combat", "FinisherKnockback", 8f, "Knockback of the finisher.");
            ComboResetTime = Config.Bind("Combat", "ComboResetTime", 0.6f, "Seconds without a swing after which the combo starts over.");

            // Keys in this section drop the Dash prefix of the fields, and KillCooldownRefund
            // differs from DashKillRefund.
            DashEnabled = Config.Bind("Dash", "Enabled", true, "RMB dash slash.");
            DashCooldown = Config.Bind("Dash", "Cooldown", 5f, "Seconds between dashes.");
            DashDamage = Config.Bind("Dash", "Damage", 120f, "Damage along the dash path.");
            // At the defaults, the dash covers about 32 × 0.28 ≈ 9 m if that speed holds
            // throughout; five kills take 5 × 0.4 = 2 s off the 5 s cooldown.
            DashDuration = Config.Bind("Dash", "Duration", 0.28f, "Length of the dash (s).");
            DashRadius = Config.Bind("Dash", "Radius", 1.6f, "Radius of the dash path that is cut (m).");
            DashSpeed = Config.Bind("Dash", "Speed", 32f, "Dash impulse (m/s).");
            DashKillRefund = Config.Bind("Dash", "KillCooldownRefund", 0.4f, "Seconds taken off the dash cooldown per katana kill.");
            DashHud = Config.Bind("Dash", "Hud", true, "Show the dash cooldown (or the parry gauge) under the crosshair.");
            // The -0.45..0.45 range is only in the text; no acceptable-value range is attached, so
            // the file takes any float. At 0.09 on a 1080-pixel-high screen, the readout sits
            // about 97 pixels below centre.
            DashHudOffset = Config.Bind("Dash", "HudOffset", 0.09f, "Height of that readout below the screen centre, as a fraction of the screen height (-0.45..0.45).");

            HitStop = Config.Bind("Feel", "HitStop", 0.05f, "Seconds the swing pauses on a hit.");
            CameraKick = Config.Bind("Feel", "CameraKick", 1f, "Strength of the camera kick on swings and hits (0 = off).");
            // The key is Rumble, not FeelRumble.
            FeelRumble = Config.Bind("Feel", "Rumble", true, "Controller rumble on katana hits and dashes.");

            ModelScale = Config.Bind("Visuals", "ModelScale", 1f, "Size of the katana model.");
            FirstPersonScale = Config.Bind("Visuals", "FirstPersonScale", 0.55f, "Extra size factor of the katana in first person.");
            // The 0.3..1 range is stated, not enforced.
            FirstPersonHandleThickness = Config.Bind("Visuals", "FirstPersonHandleThickness", 0.6f, "Thickness of the handle in first person (0.3..1), so it fits the hands.");
            ShowTrail = Config.Bind("Visuals", "ShowTrail", true, "Trail behind the blade tip.");
            BladeGlow = Config.Bind("Visuals", "BladeGlow", false, "Emissive blade.");
            BladeColor = Config.Bind("Visuals", "BladeColor", new Color(0.80f, 0.82f, 0.86f, 1f), "Colour of the blade.");
            HandleColor = Config.Bind("Visuals", "HandleColor", new Color(0.10f, 0.08f, 0.10f, 1f), "Colour of the handle wrap (also tints the scabbard cord).");
            GuardColor = Config.Bind("Visuals", "GuardColor", new Color(0.72f, 0.55f, 0.24f, 1f), "Colour of the guard and the fittings.");
            // The default alpha of 0.6 starts the trail at 60% opacity at the blade.
            TrailColor = Config.Bind("Visuals", "TrailColor", new Color(0.85f, 0.92f, 1f, 0.6f), "Colour of the trail; alpha = its opacity at the blade.");

            ArmsIK = Config.Bind("Animation", "ArmsIK", true, "Bend the first-person arms so both hands hold the handle.");
            HideArms = Config.Bind("Animation", "HideArms", false, "Hide the first-person arms while the katana is held.");
            SwordGrip = Config.Bind("Animation", "SwordGrip", true, "Turn the hands into a sword grip around the handle.");
            TwoHandedGrip = Config.Bind("Animation", "TwoHandedGrip", true, "The left hand holds the handle too.");
            AnchorToHands = Config.Bind("Animation", "AnchorToHands", true, "Attach the katana to the animated hand; off = to the camera.");
            GripPosition = Config.Bind("Animation", "GripPosition", new Vector3(0.16f, -0.26f, 0.40f), "Idle position of the grip relative to the camera (m: right, up, forward).");
            RestAngles = Config.Bind("Animation", "RestAngles", new Vector3(-14f, -6f, 4f), "Idle rotation of the katana (degrees: pitch, yaw, roll).");
            ViewOffset = Config.Bind("Animation", "ViewOffset", Vector3.zero, "Extra offset of the whole first-person view model (m: right, up, forward).");
            // The 0..2 range is advisory only, like the other ranges in these texts.
            MotionScale = Config.Bind("Animation", "MotionScale", 0.6f, "Size of the swing motions about the grip (0..2).");
            MovementSway = Config.Bind("Animation", "MovementSway", 1f, "Strength of the sway while moving (0 = none).");
            LeftHandOffset = Config.Bind("Animation", "LeftHandOffset", 0f, "Extra distance of the left hand along the handle (m).");
            InspectAnimation = Config.Bind("Animation", "InspectAnimation", true, "The inspect key plays the katana's own inspect motion.");

            // The keys here drop the Sound prefix of the fields.
            SoundHeavySwing = Config.Bind("Sound", "HeavySwing", "", "Wwise event name of the heavy swing sound; empty = none.");
            SoundHit = Config.Bind("Sound", "Hit", "", "Wwise event name of the hit sound; empty = none.");
            SoundKill = Config.Bind("Sound", "Kill", "", "Wwise event name of the kill sound; empty = none.");
            SoundDistance = Config.Bind("Sound", "Distance", 20f, "Distance (m) at which the katana's sounds fade to silence (2..500).");

            SyncSwingsToOthers = Config.Bind("Network", "SyncSwingsToOthers", true, "Send your swings to the other players, so they see and hear them.");

            VerboseLogging = Config.Bind("Debug", "VerboseLogging", false, "Detailed log lines.");
            DumpVanillaUpgrades = Config.Bind("Debug", "DumpVanillaUpgrades", false,
                "Write every vanilla upgrade to BepInEx/katana_vanilla_upgrades.txt once the game data has loaded.");
            unlockEverything = Config.Bind("Debug", "UnlockEverything", false, "The katana is unlocked without a gun token.");
            grantAll = Config.Bind("Debug", "GrantAll", false, "Grant every katana upgrade the save does not have yet.");
            grantAllCosmetics = Config.Bind("Debug", "GrantAllCosmetics", false, "Grant every katana cosmetic the save does not have yet.");
        }
    }
}
