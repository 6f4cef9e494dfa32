/*
 * Synthesises three short katana sounds in memory and plays them through a small pool of Unity
 * AudioSources while the plugin's config switch is on. The entry points for owner swing, remote
 * swing, hit and sheath check the lazily bound config and apply their own rate limits. They then
 * pass a sound kind and loudness to Play, which on first use builds the clips, the voice pool and
 * a Runner component through EnsureReady. The Runner ticks each frame to manage a fallback
 * AudioListener and, once, to check that the DSP clock moved after the first sound. Any exception
 * or a stalled clock goes through Fail, whose static flag silences everything for the rest of the
 * session.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace KatanaMod
{
    // ─────────────────────────────────────────────────────────────────────────────
    // Own sounds through Unity audio, layered on the usual game sounds: a steel
    // "shing" when a swing starts, a metallic clang when it connects, and a sheath
    // click — synthesised with code (no audio files on disk: the clips are built in
    // memory at first use).
    //
    // OFF by default. If this build has Unity audio disabled (AudioSettings.dspTime
    // does not advance after the first sound), it turns itself off for the session
    // and logs it.
    //
    // NON-AUTHORITATIVE presentation: nothing here affects damage or game state.
    // ─────────────────────────────────────────────────────────────────────────────
    internal static class KatanaCustomSound
    {
        private static ConfigEntry<bool> enabledCfg;
        private static ConfigEntry<float> volumeCfg;
        /// <summary>
        /// Set once binding has been tried. It stays false while the plugin instance is null, so
        /// the config is bound on a later call instead.
        /// </summary>
        private static bool bound;
        /// <summary>
        /// Once true, nothing plays again this session: Enabled, EnsureReady and the Runner all
        /// check it first.
        /// </summary>
        private static bool failed;

        /// <summary>
        /// Binds both config entries on first read. bound is set before Bind, so a throwing Bind is
        /// not retried and leaves enabledCfg null, which reads as disabled.
        /// </summary>
        private static bool Enabled
        {
            get
            {
                if (!bound)
                {
                    try
                    {
                        KatanaPlugin plugin = KatanaPlugin.Instance;
                        if (plugin != null)
                        {
                            bound = true;
                            enabledCfg = plugin.Config.Bind("Feel", "CustomSounds", false,
                                "EXPERIMENTAL: the katana's own synthesised sounds through Unity audio (steel 'shing' on swings, "
                                + "metallic clang on hits, sheath click on draw), layered on the usual game sounds. "
                                + "If the game build has Unity audio disabled, a warning is logged and nothing plays.");
                            volumeCfg = plugin.Config.Bind("Feel", "CustomSoundsVolume", 0.7f,
                                new ConfigDescription("Volume of the CustomSounds (0..1).", new AcceptableValueRange<float>(0f, 1f)));
                        }
                    }
                    catch { bound = true; }
                }
                return !failed && enabledCfg != null && enabledCfg.Value;
            }
        }

        /// <summary>
        /// Falls back to 0.7 before binding, and clamps again in case the config file holds a value
        /// outside 0..1.
        /// </summary>
        private static float Volume => volumeCfg == null ? 0.7f : Mathf.Clamp01(volumeCfg.Value);

        /// <summary>
        /// Non-spatial, so it plays at the listener as a flat 2D sound.
        /// </summary>
        internal static void OwnerSwing()
        {
            if (!Enabled) return;
            // Calls within 40 ms of the last accepted swing are dropped. lastSwing starts at -100,
            // so the first call always passes.
            if (Time.unscaledTime - lastSwing < 0.04f) return;       // once per swing, not per tick
            lastSwing = Time.unscaledTime;
            Play(Kind.Shing, Vector3.zero, false, 0.75f);
        }

        // the swing action started ON ANOTHER PLAYER (heard at its body)
        internal static void RemoteSwing(Vector3 at)
        {
            if (!Enabled) return;
            Play(Kind.Shing, at, true, 0.75f);
        }

        /// <summary>
        /// Allows at most two clangs per burst of hits closer than 60 ms. For example, hits at
        /// 10.00, 10.03 and 10.05 s play at 0.8, then 0.45, then nothing. Skipped hits do not move
        /// lastHit, so a hit at 10.10 s (0.07 s after 10.03) starts a new burst.
        /// </summary>
        internal static void Hit(Vector3 at)
        {
            if (!Enabled) return;
            float now = Time.unscaledTime;
            if (now - lastHit > 0.06f) hitsThisBurst = 0;
            if (hitsThisBurst >= 2) return;                          // AoE hits of one swing: first louder, rest soft
            hitsThisBurst++;
            lastHit = now;
            Play(Kind.Clang, at, false, hitsThisBurst == 1 ? 0.8f : 0.45f);
        }

        internal static void Sheath()
        {
            if (!Enabled) return;
            Play(Kind.Sheath, Vector3.zero, false, 0.7f);
        }

        // ───────────────────────── playback ─────────────────────────

        private enum Kind { Shing, Clang, Sheath }

        /// <summary>
        /// The size of the round-robin pool: an 11th overlapping sound reuses and cuts off the
        /// oldest voice.
        /// </summary>
        private const int Voices = 10;
        private const int Rate = 48000;

        private static AudioClip shing;
        private static AudioClip clang;
        private static AudioClip sheath;
        private static AudioSource[] voices;
        private static int nextVoice;
        private static GameObject root;
        private static AudioListener ownListener;
        /// <summary>
        /// Start far in the past so the first swing and the first hit are never treated as repeats.
        /// </summary>
        private static float lastHit = -100f, lastSwing = -100f;
        private static int hitsThisBurst;
        /// <summary>
        /// Drives only the per-play pitch jitter. The clip noise uses the separate Rng struct.
        /// </summary>
        private static System.Random rng = new System.Random(1234);

        /// <summary>
        /// The shared path for all four entry points. Any exception here goes through Fail, so a
        /// single playback error turns the feature off for the session.
        /// </summary>
        private static void Play(Kind kind, Vector3 at, bool spatial, float baseVolume)
        {
            try
            {
                if (!EnsureReady()) return;
                float gain = 1f;
                if (spatial)
                {
                    // Spatial sounds below 0.01 gain are skipped rather than played on a voice.
                    gain = KatanaAudio.GainAt(at);                            // hearing range + LOS + distance
                    if (gain <= 0.01f) return;
                }

                AudioClip clip = kind == Kind.Shing ? shing : (kind == Kind.Clang ? clang : sheath);
                if (clip == null) return;

                // Advances the ring index before the null check, so a missing source still moves
                // on to the next slot. With 10 voices, index 9 wraps to 0.
                AudioSource src = voices[nextVoice];
                nextVoice = (nextVoice + 1) % voices.Length;
                if (src == null) return;
                // Stops whatever this voice was playing so the new clip starts from its beginning.
                src.Stop();
                // Non-spatial sounds are put at the listener with spatialBlend 0, so they play at
                // full 2D level with no distance rolloff.
                src.transform.position = spatial ? at : ListenerPos();
                src.spatialBlend = spatial ? 0.85f : 0f;
                // Random pitch in 0.94..1.06, so repeated sounds don't sound identical.
                src.pitch = 0.94f + (float)rng.NextDouble() * 0.12f;
                // For example, a first hit (0.8) at the default volume 0.7 with gain 1 gives 0.56.
                src.volume = Mathf.Clamp01(baseVolume * Volume * gain);
                src.clip = clip;
                src.Play();

                // Records the DSP and real clocks only at the first successful play. The Runner
                // compares against these once to tell whether Unity audio is actually running.
                if (firstDsp < 0) { firstDsp = AudioSettings.dspTime; firstReal = Time.unscaledTime; }
            }
            catch (Exception e)
            {
                Fail("playback failed: " + e.Message);
            }
        }

        private static Vector3 ListenerPos()
        {
            Transform listener = KatanaAudio.ListenerTransform();
            return listener != null ? listener.position : Vector3.zero;
        }

        /// <summary>
        /// Runs only once. Destroying root also removes the voices, the Runner and any own
        /// listener, since they are its children or components. The built clips stay in their
        /// fields.
        /// </summary>
        private static void Fail(string why)
        {
            if (failed) return;
            failed = true;
            KatanaPlugin.Logger?.LogWarning("[Katana] [Feel] CustomSounds turned off for this session: " + why);
            try { if (root != null) UnityEngine.Object.Destroy(root); } catch { }
            root = null;
            voices = null;
            ownListener = null;
        }

        // ───────────────────────── audio pipeline ─────────────────────────

        // Creates the voices + clips (once) and reports what it finds: output rate,
        // speaker mode, DSP buffer, DSP time, and how many AudioListeners this scene
        // has. Re-checks the listener later.
        private static bool EnsureReady()
        {
            if (failed) return false;
            // Ready means both the root object and the pool exist. After Fail clears them, the
            // failed check above stops a rebuild.
            if (root != null && voices != null) return true;

            try
            {
                int outRate = AudioSettings.outputSampleRate;
                AudioConfiguration cfg = AudioSettings.GetConfiguration();
                KatanaPlugin.Logger?.LogInfo(string.Format(
                    "[Katana] CustomSounds: Unity audio output {0} Hz, {1}, dsp buffer {2}, dspTime {3:0.###}, listeners in scene {4}",
                    outRate, cfg.speakerMode, cfg.dspBufferSize, AudioSettings.dspTime, CountListeners()));

                // Each clip is synthesised only while its field is null.
                if (shing == null) shing = MakeClip("[Katana] shing", SynthShing());
                if (clang == null) clang = MakeClip("[Katana] clang", SynthClang());
                if (sheath == null) sheath = MakeClip("[Katana] sheath", SynthSheath());

                root = new GameObject("[Katana] custom audio");
                // Hidden, not saved and kept across scene loads, so the pool outlives level
                // changes until Fail destroys it.
                root.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(root);

                voices = new AudioSource[Voices];
                for (int i = 0; i < Voices; i++)
                {
                    GameObject child = new GameObject("voice " + i) { hideFlags = HideFlags.HideAndDontSave };
                    child.transform.SetParent(root.transform, false);
                    AudioSource src = child.AddComponent<AudioSource>();
                    src.playOnAwake = false;
                    src.loop = false;
                    // No doppler and linear rolloff out to 10000 units, so the distance handling
                    // here is mostly left to the gain from GainAt.
                    src.dopplerLevel = 0f;
                    src.rolloffMode = AudioRolloffMode.Linear;
                    src.minDistance = 1f;
                    src.maxDistance = 10000f;
                    src.spread = 0f;
                    src.priority = 64;
                    voices[i] = src;
                }
                // The Runner is added only after the pool exists, because its LateUpdate uses the
                // static fields set up here.
                root.AddComponent<Runner>();
                // Forced so the listener check runs right away, ignoring the 2 s throttle.
                CheckListener(force: true);
                return true;
            }
            catch (Exception e)
            {
                Fail("init failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// One channel at 48 kHz with streaming off. A null clip or a failed SetData throws, which
        /// EnsureReady's catch turns into Fail.
        /// </summary>
        private static AudioClip MakeClip(string name, float[] data)
        {
            AudioClip clip = AudioClip.Create(name, data.Length, 1, Rate, false);
            if (clip == null) throw new InvalidOperationException("AudioClip.Create returned null");
            clip.hideFlags = HideFlags.HideAndDontSave;
            if (!clip.SetData(data, 0)) throw new InvalidOperationException("AudioClip.SetData failed");
            return clip;
        }

        /// <summary>
        /// Used only for the startup log. It counts enabled listeners on active objects and returns
        /// -1 if the search throws.
        /// </summary>
        private static int CountListeners()
        {
            try
            {
                int count = 0;
                foreach (AudioListener l in UnityEngine.Object.FindObjectsByType<AudioListener>())
                    if (l != null && l.enabled && l.gameObject.activeInHierarchy) count++;
                return count;
            }
            catch { return -1; }
        }

        // If the scene has no enabled AudioListener, add one on our own object so the
        // clips are heard. If the scene already has one, drop ours.
        private static void CheckListener(bool force)
        {
            float now = Time.unscaledTime;
            // Runs at most every 2 s unless forced.
            if (!force && now < nextListenerCheck) return;
            nextListenerCheck = now + 2f;

            bool sceneHasListener = false;
            // Our own listener is left out here, so it never counts as proof that the scene
            // already has one.
            foreach (AudioListener l in UnityEngine.Object.FindObjectsByType<AudioListener>())
                if (l != null && l != ownListener && l.enabled && l.gameObject.activeInHierarchy) { sceneHasListener = true; break; }

            if (sceneHasListener)
            {
                if (ownListener != null) { UnityEngine.Object.Destroy(ownListener.gameObject); ownListener = null; }
                return;
            }
            if (ownListener == null && root != null)
            {
                GameObject lObj = new GameObject("[Katana] audio listener") { hideFlags = HideFlags.HideAndDontSave };
                lObj.transform.SetParent(root.transform, false);
                ownListener = lObj.AddComponent<AudioListener>();
                KatanaPlugin.Verbose("[Katana] CustomSounds: no AudioListener in the scene, added a temporary one.");
            }
        }

        private static float nextListenerCheck;
        private static double firstDsp = -1;
        private static float firstReal;
        private static bool verified;

        private sealed class Runner : MonoBehaviour
        {
            /// <summary>
            /// Runs on the root object once per frame after EnsureReady, and stops when Fail
            /// destroys root.
            /// </summary>
            private void LateUpdate()
            {
                try
                {
                    if (failed) return;
                    // If the switch is turned off mid-session, our listener is removed but the
                    // pool is kept, ready for the switch to be turned back on.
                    if (enabledCfg != null && !enabledCfg.Value)
                    {
                        if (ownListener != null) { UnityEngine.Object.Destroy(ownListener.gameObject); ownListener = null; }
                        return;
                    }
                    CheckListener(force: false);

                    // keep our listener on the player so the clips sound local when near
                    if (ownListener != null)
                    {
                        Transform anchor = KatanaAudio.ListenerTransform();
                        if (anchor != null) ownListener.transform.SetPositionAndRotation(anchor.position, anchor.rotation);
                    }

                    // Runs once, at least 1.5 s of real time after the first play. If dspTime
                    // moved less than 0.5 s in that span, the audio clock is taken as stalled. For
                    // example, a move of 1.6 s in 1.6 s passes, and a move of 0 fails.
                    if (!verified && firstDsp >= 0 && Time.unscaledTime - firstReal > 1.5f)
                    {
                        verified = true;
                        double dsp = AudioSettings.dspTime;
                        double adv = dsp - firstDsp;
                        if (adv < 0.5)
                            Fail(string.Format("Unity audio does not run in this game build (AudioSettings.dspTime {0:0.###} -> {1:0.###}, output {2} Hz) — the project has Unity audio disabled; only the Wwise sounds are available.",
                                firstDsp, dsp, AudioSettings.outputSampleRate));
                        else
                            KatanaPlugin.Logger?.LogInfo(string.Format(
                                "[Katana] CustomSounds: Unity audio is running (dspTime advanced {0:0.##} s in {1:0.##} s).", adv, Time.unscaledTime - firstReal));
                    }
                }
                catch (Exception e) { Fail("tick failed: " + e.Message); }
            }
        }

        // Deterministic noise so a clip is identical every run.
        private struct Rng
        {
            private uint s;
            /// <summary>
            /// A zero seed is replaced by 1 because xorshift never leaves the all-zero state.
            /// </summary>
            public Rng(uint seed) { s = seed == 0 ? 1u : seed; }
            public double Next()
            {
                // xorshift32 step. Dividing the uint by 2^31 and subtracting 1 maps it to [-1, 1).
                s ^= s << 13; s ^= s >> 17; s ^= s << 5;
                return (s / 2147483648.0) - 1.0;
            }
        }

        // RBJ biquad bandpass (constant 0 dB peak), run one sample at a time.
        private struct Biquad
        {
            private double b0, b2, a1, a2, x1, x2, y1, y2;
            public void Set(double f, double q)
            {
                // Caps the centre frequency at 0.45 × Rate (21600 Hz) so w stays below Nyquist.
                // Set can be called every sample without resetting the filter history.
                double w = 2 * Math.PI * Math.Min(f, Rate * 0.45) / Rate;
                double alpha = Math.Sin(w) / (2 * q);
                double cw = Math.Cos(w), a0 = 1 + alpha;
                b0 = alpha / a0; b2 = -alpha / a0; a1 = -2 * cw / a0; a2 = (1 - alpha) / a0;
            }
            public double Run(double x)
            {
                // The bandpass has b1 = 0, so the x1 term is dropped. Only the history is shifted.
                double y = b0 * x + b2 * x2 - a1 * y1 - a2 * y2;
                x2 = x1; x1 = x; y2 = y1; y1 = y;
                return y;
            }
        }

        // First-order high-pass: y = a*(y + x - x1).
        private struct OnePoleHP
        {
            private double a, px, py;
            /// <summary>
            /// With f = 300, a = exp(-2π·300/48000) ≈ 0.961.
            /// </summary>
            public OnePoleHP(double f) { a = Math.Exp(-2 * Math.PI * f / Rate); px = 0; py = 0; }
            public double Run(double x)
            {
                double y = a * (py + x - px);
                px = x; py = y;
                return y;
            }
        }

        // Ringing modes: (base Hz, amp, decay s) glide a touch upward on strike.
        private static readonly double[] ShingRing = { 3150, 1.0, 0.100, 4720, 0.7, 0.075, 6380, 0.45, 0.055, 8150, 0.30, 0.040, 2210, 0.35, 0.130 };
        /// <summary>
        /// Each array is a flat list of triples read by Modes. Close frequency pairs within one
        /// array beat against each other as they ring.
        /// </summary>
        private static readonly double[] ClangModes = { 523, 0.5, 0.130, 1187, 1.0, 0.100, 1196, 0.6, 0.090, 1873, 0.7, 0.075, 2650, 0.55, 0.060, 2671, 0.35, 0.050, 3498, 0.4, 0.045, 4710, 0.30, 0.035, 812, 0.35, 0.110 };
        private static readonly double[] SheathRing = { 4180, 1.0, 0.035, 6230, 0.6, 0.025, 2900, 0.4, 0.050 };

        // t seconds from strike: sum of amp * exp(-t/decay) * sin(2π f t)
        private static double Modes(double t, double[] p, double glide)
        {
            double y = 0;
            // A pitch factor that rises from 1 toward 1 + glide with a 50 ms time constant. With
            // glide 0.025 the modes end up 2.5% sharp.
            double f = 1 + glide * (1 - Math.Exp(-t / 0.050));
            int m = 0;
            // Reads one triple per pass. An incomplete trailing triple is ignored. The phase
            // offset m·1.3 keeps the modes from all starting at zero crossings together.
            for (int i = 0; i + 2 < p.Length; i += 3, m++)
                y += p[i + 1] * Math.Exp(-t / p[i + 2]) * Math.Sin(2 * Math.PI * p[i] * f * t + m * 1.3);
            return y;
        }

        /// <summary>
        /// Scales the buffer so its largest absolute sample equals peak. The 1e-9 floor avoids
        /// dividing by zero on a silent buffer.
        /// </summary>
        private static float[] Finish(double[] x, double peak)
        {
            double m = 1e-9;
            for (int i = 0; i < x.Length; i++) m = Math.Max(m, Math.Abs(x[i]));
            float[] o = new float[x.Length];
            for (int i = 0; i < x.Length; i++) o[i] = (float)(x[i] * peak / m);
            int fade = 384;                                      // 8 ms tail so the clip never ends on a step
            // A linear ramp across the last 384 samples: the final sample is multiplied by 0, and
            // the one 384 from the end by nearly 1.
            for (int i = 0; i < fade && i < o.Length; i++) o[o.Length - 1 - i] *= (float)i / fade;
            return o;
        }

        // Steel "shing": bright noise band whose centre rises over 0.3 s, into a
        // modal ring — the rising band IS the "shing", the ring sells the steel.
        private static float[] SynthShing()
        {
            // 0.42 s at 48 kHz gives 20160 samples. Seed 1 makes the noise the same on every build
            // of the clip.
            int N = (int)(Rate * 0.42);
            Rng rng = new Rng(1);
            Biquad b1 = new Biquad(), b2 = new Biquad();
            OnePoleHP hp = new OnePoleHP(300);
            double[] y = new double[N];
            for (int i = 0; i < N; i++)
            {
                double t = i / (double)Rate;
                double sweep = Math.Min(1, t / 0.30);
                // Rises with a 35 ms attack, holds until 60 ms, then decays with a 90 ms time
                // constant.
                double env = (1 - Math.Exp(-t / 0.035)) * Math.Exp(-Math.Max(0, t - 0.060) / 0.090);
                double f = 900 + 3300 * Math.Pow(sweep, 0.7);
                // The centre goes from 900 to 4200 Hz over 0.3 s, and the second band tracks it at
                // 1.9× (up to 7980 Hz).
                b1.Set(f, 1.6); b2.Set(f * 1.9, 3);
                double n = rng.Next();
                double band = (b1.Run(n) * 0.9 + b2.Run(n) * 0.35) * env;
                // A Gaussian bump centred at 45 ms with a 30 ms width. It shapes the noise burst
                // on the ring and the high-passed sweetening.
                double r = (t - 0.045) / 0.030;
                double atk = Math.Exp(-r * r);
                double ring = Modes(Math.Max(0, t - 0.030), ShingRing, 0.025)
                    * (0.55 + 0.45 * (1 - Math.Exp(-t / 0.040)))
                    * 0.32 * (t > 0.030 ? 1 : t / 0.030) * (1 + 0.25 * n * atk);
                double sweetening = hp.Run(n) * atk * 0.12;            // light sweetening
                y[i] = (band * 1.25) + ring + sweetening;
            }
            return Finish(y, 0.8);
        }

        // Blade clang: sharp metallic impact + a fundamental that pitch-drops + a
        // rich inharmonic ring — the strongest player-desired cue.
        private static float[] SynthClang()
        {
            // 0.55 s gives 26400 samples. The filter is set once, since its centre does not move.
            int N = (int)(Rate * 0.55);
            Rng rng = new Rng(2);
            Biquad lp = new Biquad();
            lp.Set(3800, 0.8);
            double[] y = new double[N];
            for (int i = 0; i < N; i++)
            {
                double t = i / (double)Rate;
                double n = rng.Next();
                // A 4 ms noise spike plus a quieter 30 ms tail.
                double strike = lp.Run(n) * (Math.Exp(-t / 0.004) * 1.6 + Math.Exp(-t / 0.030) * 0.18);
                // The body sine slides from 155 Hz down toward 95 Hz with a 20 ms time constant,
                // fading over 45 ms.
                double body = Math.Sin(2 * Math.PI * (95 + 60 * Math.Exp(-t / 0.020)) * t) * Math.Exp(-t / 0.045) * 0.75;
                double ring = Modes(t, ClangModes, 0) * 0.42 * (1 - Math.Exp(-t / 0.0015));
                ring *= 1 + 0.12 * Math.Sin(2 * Math.PI * 7 * t);
                y[i] = strike + body + ring;
            }
            return Finish(y, 0.85);
        }

        // Quick blade-into-scabbard click: a little friction then a short metallic ping.
        private static float[] SynthSheath()
        {
            // 0.22 s gives 10560 samples. Both filters are fixed, and hip only starts running once
            // the ping begins.
            int N = (int)(Rate * 0.22);
            Rng rng = new Rng(3);
            Biquad lp = new Biquad(); lp.Set(2300, 2.5);
            Biquad hip = new Biquad(); hip.Set(5200, 3);
            double[] y = new double[N];
            for (int i = 0; i < N; i++)
            {
                double t = i / (double)Rate;
                double n = rng.Next();
                double slide = lp.Run(n) * Math.Exp(-t / 0.006) * 0.8 + Math.Sin(2 * Math.PI * 420 * t) * Math.Exp(-t / 0.012) * 0.35;
                double u = t - 0.045;
                double ping = 0;
                // The ping starts 45 ms in. Before that, only the friction slide sounds.
                if (u >= 0)
                    ping = hip.Run(n) * Math.Exp(-u / 0.0025) * 1.4
                         + Modes(u, SheathRing, 0) * 0.5;
                y[i] = slide + ping;
            }
            return Finish(y, 0.75);
        }
    }
}
