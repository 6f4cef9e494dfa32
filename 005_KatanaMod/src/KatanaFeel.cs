using System;
using Pigeon.Movement;
using UnityEngine;

namespace KatanaMod
{
    /// <summary>
    /// Game feel of the owner's katana: camera shake and rumble on swings, impacts, dashes and the
    /// iaido draw, a short blade shake after contact (camera-space offset added to the grip), and
    /// the hit-stop multiplier of the last impact.
    /// </summary>
    internal sealed class KatanaFeel
    {
        /// <summary>Camera-space offset added to the blade while it shakes after contact.</summary>
        public Vector3 BladeShake { get; private set; }

        /// <summary>Scales the configured hit stop: heavier for the finisher and for kills, 0 after a miss.</summary>
        public float HitStopMultiplier { get; private set; } = 1f;

        private float shakeAmp;
        private float shakeTime;
        private bool loggedError;

        // Shake decays to about 5% in 0.2 s.
        private const float ShakeDecay = 15f;
        private const float ShakeFrequency = 47f;

        public void Tick(Gun gun, float dt)
        {
            if (!(dt > 0f)) return;
            shakeTime += dt;
            shakeAmp *= Mathf.Exp(-ShakeDecay * dt);
            if (shakeAmp < 0.0002f)
            {
                shakeAmp = 0f;
                BladeShake = Vector3.zero;
                return;
            }
            // Two detuned sines per axis give an irregular but smooth jitter.
            float t = shakeTime * ShakeFrequency;
            BladeShake = new Vector3(
                Mathf.Sin(t) + 0.5f * Mathf.Sin(t * 2.3f + 1.1f),
                Mathf.Sin(t * 1.3f + 2.0f) + 0.5f * Mathf.Sin(t * 3.1f),
                0.3f * Mathf.Sin(t * 0.7f + 0.5f)) * (shakeAmp * 0.67f);
        }

        public void Reset()
        {
            shakeAmp = 0f;
            shakeTime = 0f;
            BladeShake = Vector3.zero;
            HitStopMultiplier = 1f;
        }

        public void OnSwingStart(Gun gun, int move)
        {
            // The finisher winds up with a low rumble; the light slashes only with a tick.
            Rumble(move == 2 ? 0.4f : 0.2f, move == 2 ? 1.2f : 0.6f, 0.05f);
        }

        /// <summary>One swing's contact: move 0–2 combo (2 = finisher), 3 dash; struck targets and kills.</summary>
        public void OnSwingImpact(Gun gun, int move, int struck, int kills)
        {
            if (struck <= 0)
            {
                HitStopMultiplier = 0f;
                return;
            }
            bool heavy = move == 2;
            // Example: a finisher with 2 kills stops 1 + 0.5 + 0.5 = 2× the configured hit stop.
            HitStopMultiplier = Mathf.Min(2.5f, 1f + (heavy ? 0.5f : 0f) + 0.25f * Mathf.Min(Mathf.Max(0, kills), 4));
            shakeAmp = Mathf.Max(shakeAmp, (heavy ? 0.012f : 0.007f) + 0.002f * Mathf.Min(struck, 4));
            shakeTime = 0f;
            Shake(gun, (heavy ? 0.45f : 0.25f) + 0.1f * Mathf.Min(kills, 3));
            Rumble(heavy ? 2f : 1f, heavy ? 4f : 2.5f, heavy ? 0.12f : 0.07f);
        }

        public void OnDashStart(Gun gun)
        {
            Shake(gun, 0.35f);
            Rumble(1f, 2f, 0.1f);
        }

        public void OnIaidoDraw(Gun gun)
        {
            shakeAmp = Mathf.Max(shakeAmp, 0.01f);
            shakeTime = 0f;
            Shake(gun, 0.5f);
            Rumble(3f, 5f, 0.12f);
        }

        public void OnIaidoClack(Gun gun)
        {
            shakeAmp = Mathf.Max(shakeAmp, 0.004f);
            shakeTime = 0f;
            Rumble(0.5f, 1f, 0.04f);
        }

        private void Shake(Gun gun, float amount)
        {
            try
            {
                PlayerLook look = gun != null && gun.Player != null ? gun.Player.PlayerLook : null;
                if (look == null) return;
                look.ShakeTranslateMin(amount);
                look.ShakeRotationMin(amount);
            }
            catch (Exception ex) { LogOnce(ex); }
        }

        private void Rumble(float low, float high, float seconds)
        {
            try
            {
                // A missing entry counts as on, like the other FeelRumble readers.
                if (KatanaPlugin.FeelRumble != null && !KatanaPlugin.FeelRumble.Value) return;
                global::Rumble.TimedPulse(low, high, seconds);
            }
            catch (Exception ex) { LogOnce(ex); }
        }

        private void LogOnce(Exception ex)
        {
            if (loggedError) return;
            loggedError = true;
            KatanaPlugin.Logger?.LogError("[Katana] feel failed (logged once): " + ex);
        }
    }
}
