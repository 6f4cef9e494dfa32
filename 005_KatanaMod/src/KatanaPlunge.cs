/*
 * Holds the plunging strike's tunable settings, read from the plugin's config with clamped
 * fallbacks, and the helpers used around it: ground ray queries under the player, a networked dust
 * burst, and theme colours for the line effects. Config entries are bound lazily on the first
 * getter call once the plugin instance exists, and every getter still returns a usable value if
 * binding or reading fails. Ground queries use the player's own ground layer mask and capsule
 * half-height, read from a private field through Harmony, with fixed fallbacks when those are
 * unavailable.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Pigeon.Movement;
using UnityEngine;

namespace KatanaMod;

/// <summary>Plunging strike: settings, ground queries and landing effects.</summary>
internal static class KatanaPlunge
{
    public const int MoveStart = 5;
    public const int MoveImpact = 6;
    public const int MotionMoveBase = 8;
    public const int FirstSpecialMove = 5;

    private const float HangTime = 0.1f;
    private const float RampTime = 0.08f;
    private const float MaxPlungeTime = 3f;
    private const float RecoverLock = 0.22f;

    private static bool bound;
    private static ConfigEntry<bool> cEnabled, cDust;
    private static ConfigEntry<float> cDamage, cCooldown, cMinHeight, cMinPitch, cSpeed, cRadius;
    private static AccessTools.FieldRef<Player, float> halfHeightRef;   // private float halfHeight
    private static bool refsInit;

    /// <summary>
    /// Leaves bound false while the plugin or its config is missing, so a later getter retries; an
    /// exception marks it bound and is not retried, leaving unbound entries null so the getters use
    /// their defaults.
    /// </summary>
    private static void Bind()
    {
        if (bound)
            return;
        try
        {
            ConfigFile cfg = KatanaPlugin.Instance != null ? KatanaPlugin.Instance.Config : null;
            if (cfg == null)
                return;                           // retried next call once plugin exists
            bound = true;

            cEnabled = cfg.Bind("Plunge", "Enabled", true,
                "Plunging strike: in the air, high enough and looking down, LMB plunges down with the blade point-down and strikes everything around the landing point.");
            cDamage = cfg.Bind("Plunge", "DamageMultiplier", 1.2f,
                "Plunge damage as a multiple of the finisher (Combo.FinisherMultiplier); a long fall adds up to +30%.");
            cCooldown = cfg.Bind("Plunge", "Cooldown", 3f, "Seconds between plunges.");
            cMinHeight = cfg.Bind("Plunge", "MinHeight", 2.5f, "Minimum height above the ground (m) to start a plunge.");
            cMinPitch = cfg.Bind("Plunge", "MinPitch", 50f, "Minimum downward look angle (degrees below the horizon) to start a plunge.");
            cSpeed = cfg.Bind("Plunge", "Speed", 40f, "Plunge speed (m/s).");
            cRadius = cfg.Bind("Plunge", "Radius", 3.5f, "Radius of the landing strike (m).");
            cDust = cfg.Bind("Plunge", "DustBurst", true, "Networked dust burst at the landing point (the vanilla explosion visual, no damage).");
        }
        catch (Exception ex)
        {
            bound = true;
            KatanaPlugin.Logger?.LogWarning("[Katana] [Plunge] config bind failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads a float entry, replacing a missing, throwing, NaN or infinite value with the fallback
    /// and then clamping; for example a configured Speed of 100 becomes 69.
    /// </summary>
    private static float F(ConfigEntry<float> e, float fallback, float min, float max)
    {
        Bind();
        float v = fallback;
        try
        {
            if (e != null)
                v = e.Value;
        }
        catch
        {
        }

        if (float.IsNaN(v) || float.IsInfinity(v))
            v = fallback;
        return Mathf.Clamp(v, min, max);
    }

    public static bool Enabled
    {
        get
        {
            Bind();
            try
            {
                // A missing entry or a read failure counts as enabled.
                return cEnabled == null || cEnabled.Value;
            }
            catch
            {
                return true;
            }
        }
    }

    public static bool DustBurst
    {
        get
        {
            Bind();
            try
            {
                return cDust == null || cDust.Value;
            }
            catch
            {
                return true;
            }
        }
    }

    public static float DamageMult => F(cDamage, 1.2f, 0f, 10f);
    public static float Cooldown => F(cCooldown, 3f, 0f, 60f);
    public static float MinHeight => F(cMinHeight, 2.5f, 0.5f, 50f);
    public static float MinPitch => F(cMinPitch, 50f, 0f, 89f);
    public static float Speed => F(cSpeed, 40f, 5f, 69f);
    public static float Radius => F(cRadius, 3.5f, 0.5f, 12f);

    /// <summary>Hang duration in seconds.</summary>
    public static float HangSeconds => HangTime;
    /// <summary>Charge ramp duration in seconds.</summary>
    public static float RampSeconds => RampTime;
    /// <summary>Longest a plunge may last, in seconds.</summary>
    public static float MaxSeconds => MaxPlungeTime;
    /// <summary>Landing lock, movement held.</summary>
    public static float RecoverSeconds => RecoverLock;

    /// <summary>
    /// The field reference is looked up once; if the lookup throws, it stays null and HalfHeight
    /// uses its 1 m fallback.
    /// </summary>
    private static void InitRefs()
    {
        if (refsInit)
            return;
        refsInit = true;
        try
        {
            halfHeightRef = AccessTools.FieldRefAccess<Player, float>("halfHeight");
        }
        catch
        {
            halfHeightRef = null;
        }
    }

    /// <summary>Ground mask the player walks on (Player.GroundLayerMask), with
    /// layers 0 and 13 as fallback.</summary>
    internal static int GroundMask(Player p)
    {
        try
        {
            if (p != null)
            {
                // A zero mask would hit nothing, so it falls through to the fixed mask.
                int mask = p.GroundLayerMask.value;
                if (mask != 0)
                    return mask;
            }
        }
        catch
        {
        }

        return 8193;                          // layer 0 (Default) | layer 13 (Ground)
    }

    internal static float HalfHeight(Player p)
    {
        InitRefs();
        try
        {
            if (halfHeightRef != null && p != null)
            {
                float hh = halfHeightRef(p);
                // Only values strictly between 0.2 and 5 are accepted; anything else gives 1 m.
                if (hh > 0.2f && hh < 5f)
                    return hh;
            }
        }
        catch
        {
        }

        return 1f;                            // fallback below the capsule center
    }

    /// <summary>Ground ray from the player's physics position straight down, up to
    /// 120 m: the height of the feet above the ground and the surface point.</summary>
    internal static bool GroundBelow(Player p, out float height, out Vector3 ground)
    {
        height = 0f;
        ground = Vector3.zero;
        if (p == null)
            return false;
        // The ray starts at the physics position and the half-height is subtracted to measure from
        // the feet: a hit 4 m down with half-height 1 gives height 3, above the default 2.5 m
        // MinHeight; the result is never below zero.
        Vector3 d = p.PhysicsPosition;
        float hh = HalfHeight(p);
        if (Physics.Raycast(d, Vector3.down, out RaycastHit gh, 120f, GroundMask(p), QueryTriggerInteraction.Ignore))
        {
            height = Mathf.Max(0f, gh.distance - hh);
            ground = gh.point;
            return true;
        }

        return false;
    }

    /// <summary>Ground point under a player: ray from 1.2 m above the player's
    /// position down 6 m; falls back to the given position.</summary>
    internal static Vector3 GroundPoint(Player p, Vector3 fallback)
    {
        try
        {
            if (p == null)
                return fallback;
            // Starting 1.2 m above lets the ray find ground the player stands on or is slightly
            // sunk into, and reaches 4.8 m below the position.
            if (Physics.Raycast(p.transform.position + Vector3.up * 1.2f, Vector3.down, out RaycastHit gh, 6f, GroundMask(p), QueryTriggerInteraction.Ignore))
                return gh.point;
        }
        catch
        {
        }

        return fallback;
    }

    /// <summary>Networked dust burst via the vanilla explosion visual.</summary>
    internal static void SendDust(Vector3 pos, float radius)
    {
        if (!DustBurst)
            return;
        try
        {
            GameManager gm = GameManager.Instance;
            if (gm == null)
                return;
            // The host runs the client RPC directly; a client asks the server to broadcast it.
            if (gm.IsServer)
                gm.SpawnExplosionVisual_ClientRpc(pos, radius, EffectType.Boomerang);
            else
                gm.SpawnExplosionVisual_ServerRpc(pos, radius, EffectType.Boomerang);
        }
        catch (Exception ex)
        {
            KatanaPlugin.Verbose("[Katana] plunge dust failed: " + ex.Message);
        }
    }

    /// <summary>The player's theme glow and core colours for the line effects,
    /// both scaled down to LDR.</summary>
    internal static Color ThemeColor(Gun gun, out Color core)
    {
        KatanaSlashTheme t = null;
        try
        {
            t = KatanaSlashThemes.Get(gun);
        }
        catch
        {
        }

        // Without a theme, or if the lookup throws, the glow is a pale blue and the core white.
        if (t == null)
        {
            core = new Color(1f, 1f, 1f, 1f);
            return new Color(0.62f, 0.82f, 1f, 1f);
        }

        core = Ldr(t.waveCore);
        return Ldr(t.waveGlow);
    }

    /// <summary>The colour divided by its own max channel (when above 1), at full
    /// alpha.</summary>
    internal static Color Ldr(Color c)
    {
        // Dividing by the brightest channel keeps the hue: (2, 1, 0.5) becomes (1, 0.5, 0.25),
        // while colours already within 0–1 stay as they are apart from alpha set to 1.
        float m = Mathf.Max(1f, Mathf.Max(c.r, Mathf.Max(c.g, c.b)));
        return new Color(
            Mathf.Clamp01(c.r / m),
            Mathf.Clamp01(c.g / m),
            Mathf.Clamp01(c.b / m),
            1f);
    }

    private static bool loggedError;

    /// <summary>
    /// One flag covers every caller, so only the first plunge failure is logged whatever its
    /// `where` label.
    /// </summary>
    internal static void LogError(string where, Exception ex)
    {
        if (loggedError)
            return;
        loggedError = true;
        KatanaPlugin.Logger?.LogError($"[Katana] plunge {where} failed (logged once): {ex}");
    }
}
