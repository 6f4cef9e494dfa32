/*
 * Reduces incoming damage and movement speed for the local owning player while that player's
 * katana stance is active. Hook subscribes two cached handlers to the player's events and stores
 * the player in a static field. Both handlers go through ActiveStance, which accepts only a stance
 * whose gun belongs to that stored player. A hit is halved, or cancelled in the perfect window,
 * only when it is non-DOT positive damage from a non-player source inside a frontal cone. Unhook
 * clears the stored player before detaching, so the field is reset even if detaching throws.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Pigeon.Animation;
using Pigeon.Movement;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;
using Unity.Netcode;
using Action = System.Action;
using AK.Wwise;
using Object = System.Object;

namespace KatanaMod
{
    internal static class KatanaParryGuard
    {
        private static Player hooked; // the player whose OnBeforeTakeDamage we subscribed to
        /// <summary>
        /// The handlers are cached in fields so that the same delegate instances are used for +=
        /// and -=, which lets Unhook remove them later.
        /// </summary>
        private static RefAction<DamageData, IDamageSource> damageHandler;
        private static RefAction<float> moveHandler;

        // Subscribe to OnBeforeTakeDamage + OnSetMovementSpeed for the local player (its `ref` params are the
        // damage-reduction + move-slow hooks). Idempotent.
        public static void Hook(Player player)
        {
            try
            {
                if (player == null || !player.IsOwner) return;
                // Hooking the already stored player returns early, so its events never get a
                // second subscription.
                if (ReferenceEquals(hooked, player)) return;
                // Detaches from any previously hooked player before switching to the new one.
                Unhook();
                if (damageHandler == null) damageHandler = OnBeforeTakeDamage;
                if (moveHandler == null) moveHandler = OnSetMovementSpeed;
                player.OnBeforeTakeDamage += damageHandler;
                player.OnSetMovementSpeed += moveHandler;
                hooked = player;
            }
            catch (Exception ex) { LogOnce("hook", ex); }
        }

        public static void Unhook()
        {
            Player h = hooked;
            hooked = null;
            // A field that was never set returns here without entering the try. The == check below
            // goes through the type's equality operator instead.
            if (ReferenceEquals(h, null)) return;
            try
            {
                if (h == null) return;
                if (damageHandler != null) h.OnBeforeTakeDamage -= damageHandler;
                if (moveHandler != null) h.OnSetMovementSpeed -= moveHandler;
            }
            catch (Exception ex) { LogOnce("unhook", ex); }
        }

        private static KatanaBehaviour ActiveStance()
        {
            KatanaBehaviour s = KatanaBehaviour.LocalActive;
            if (s == null || !s.StanceActive) return null;
            Gun g = s.Gun;
            if (g == null || !ReferenceEquals(g.Player, hooked)) return null; // must be the hooked player's own katana stance
            return s;
        }

        // Slower movement while the stance is held.
        private static void OnSetMovementSpeed(ref float speed)
        {
            // For example, a speed of 10 becomes 6 while the stance is held.
            if (ActiveStance() != null) speed = speed * 0.6f;
        }

        private static void OnBeforeTakeDamage(ref DamageData data, ref IDamageSource source)
        {
            try
            {
                KatanaBehaviour s = ActiveStance();
                if (s == null) return;
                if (data.IsDOT || data.damage <= 0f) return; // damage-over-time and empty hits pass
                Player self = hooked;
                if (source == null) return;
                // damage from the player's own body or own weapon is not blocked.
                bool selfDmg = ReferenceEquals(source, self);
                if (!selfDmg && source is Gun og && ReferenceEquals(og.Player, self)) selfDmg = true;
                if (selfDmg) return;
                IDamageSource b = source.GetBase();
                // Hits pass unreduced when the base source is this player or any other Player.
                if (ReferenceEquals(b, self) || b is Player) return; // player-sourced hits pass
                if (!IsFrontal(self, source, b)) return;
                // In the perfect window the multiplier is 0, so the hit is fully cancelled.
                // Otherwise it is 0.5, so 40 damage becomes 20.
                float part = s.InPerfectWindow ? 0f : 0.5f;
                data.damage *= part;
                data.effectAmount *= part; // keep the damage type/effects aligned to the reduced hit
            }
            catch (Exception ex) { LogOnce("damage reduction", ex); }
        }

        // Whether the hit comes from within the view cone in front of the player (or from very close).
        private static bool IsFrontal(Player self, IDamageSource source, IDamageSource b)
        {
            Transform look = self.PlayerLook != null ? self.PlayerLook.transform : self.transform;
            Vector3 pos;
            // The direct source's position is tried first and the base source's position is the
            // fallback. If neither has a position, the hit counts as not frontal and is not
            // reduced.
            if (!TryPosition(source, out pos) && !TryPosition(b, out pos)) return false;
            // Measured from one unit above the interpolated position. Zeroing y keeps only the
            // horizontal bearing.
            Vector3 toSource = pos - (self.InterpolatedPosition + Vector3.up);
            toSource.y = 0f;
            // 0.36 is 0.6 squared, so anything within 0.6 units horizontally counts as frontal
            // regardless of angle.
            if (toSource.sqrMagnitude < 0.36f) return true;
            Vector3 forward = look.forward;
            forward.y = 0f;
            // Looking straight up or down leaves no horizontal forward, so every hit is treated as
            // frontal.
            if (forward.sqrMagnitude < 0.0001f) return true;
            // 65 degrees on either side gives a 130 degree cone.
            return Vector3.Angle(forward, toSource) <= 65f;
        }

        private static bool TryPosition(IDamageSource s, out Vector3 pos)
        {
            pos = default(Vector3);
            // Any exception while reading the transform yields false with pos left at its default.
            try
            {
                if (s == null) return false;
                Transform t = s.transform;
                if (t == null) return false;
                pos = t.position;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// One flag shared by every caller, so only the first failure from hook, unhook or damage
        /// handling is logged.
        /// </summary>
        private static bool loggedError;
        private static void LogOnce(string where, Exception ex)
        {
            if (loggedError) return;
            loggedError = true;
            KatanaPlugin.Logger?.LogError("[KatanaParryGuard] " + where + " failed (further errors suppressed): " + ex);
        }
    }
}
