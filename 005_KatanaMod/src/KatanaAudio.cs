using System;
using BepInEx.Configuration;
using UnityEngine;

namespace KatanaMod
{
    /// <summary>
    /// Distance-limited one-shot mod sounds.
    ///
    /// Posts go through a small pool of emitter objects positioned at the
    /// sound's origin, with a per-emitter output-bus volume taken from a
    /// distance falloff curve, and sounds whose origin is past SOUND DISTANCE
    /// are skipped. The listener is found through the `AkAudioListener`
    /// component type, looked up by name via reflection, with Camera.main as
    /// the fallback.
    /// </summary>
    internal static class KatanaAudio
    {
        /// <summary>Concurrent emitters, reused round-robin.</summary>
        private const int PoolSize = 12;

        private static GameObject[] pool;
        private static int next;
        private static bool loggedError;

        /// <summary>Type of the game's listener component, resolved by name
        /// across loaded assemblies when first needed; null when the type
        /// isn't present — Camera fallback then.</summary>
        private static Type listenerType;
        private static bool listenerTypeSearched;

        private static GameObject cachedListener;
        private static float nextListenerSearch;

        /// <summary>Per-slot targets an emitter keeps following, and until when.</summary>
        private static Transform[] followTarget;
        private static float[] followUntil;

        /// <summary>SOUND DISTANCE in metres: the radius at which sounds
        /// fade to silence.</summary>
        internal static float MaxDistance => Mathf.Clamp(KatanaPlugin.SoundDistance != null ? KatanaPlugin.SoundDistance.Value : 20f,
            2f, 500f);

        /// <summary>The listener object: an alive AkAudioListener component
        /// (searched for at most once per second), else the main camera, else
        /// null (every sound then plays at full volume).</summary>
        private static GameObject Listener()
        {
            // Unity's null test also covers a destroyed listener; an inactive one is dropped too
            // so a fresh search can happen.
            if (cachedListener != null && cachedListener.activeInHierarchy) return cachedListener;
            cachedListener = null;
            try
            {
                if (!listenerTypeSearched)
                {
                    // Set before the search so that a type missing from every assembly is never
                    // searched for again.
                    listenerTypeSearched = true;
                    var types = AppDomain.CurrentDomain.GetAssemblies();
                    for (int a = 0; a < types.Length && listenerType == null; a++)
                    {
                        Type t = types[a].GetType("AkAudioListener", false);
                        if (t != null) listenerType = t;
                    }
                }
                // The throttle applies only to the object search, not to the type lookup; the
                // camera covers the gaps between searches.
                if (listenerType != null && Time.unscaledTime >= nextListenerSearch)
                {
                    nextListenerSearch = Time.unscaledTime + 1f;
                    var comp = UnityEngine.Object.FindAnyObjectByType(listenerType) as Component;
                    if (comp != null) cachedListener = comp.gameObject;
                }
            }
            catch { }
            if (cachedListener != null) return cachedListener;
            Camera cam = Camera.main;
            return cam != null ? cam.gameObject : null;
        }

        /// <summary>1.0 within min(5 m, a quarter of the gate distance) of the
        /// listener, 0.0 at or beyond the gate distance, squared falloff
        /// between; 1.0 when there is no listener.</summary>
        internal static float Gain(Vector3 at, GameObject listener)
        {
            if (listener == null) return 1f;
            float dist = Vector3.Distance(listener.transform.position, at);
            float max = MaxDistance;
            if (dist >= max) return 0f;
            // The full-volume radius shrinks for short gates, e.g. a 2 m gate gives 0.5 m, so some
            // falloff always remains.
            float full = Mathf.Min(5f, max * 0.25f);
            if (dist <= full) return 1f;
            // Example with a 20 m gate: full = 5 m, so at 12.5 m f = 1 - 7.5/15 = 0.5 and the gain
            // is 0.25.
            float f = 1f - (dist - full) / (max - full);
            return f * f;
        }

        private static GameObject Emitter()
        {
            pool ??= new GameObject[PoolSize];
            int slot = next;
            // Round-robin with no check for a still-playing sound: a thirteenth post within a
            // sound's length takes over the oldest emitter, which can end that sound's follow
            // early.
            next = (next + 1) % PoolSize;
            GameObject go = pool[slot];
            if (go == null)
            {
                go = new GameObject("[Katana] sound emitter " + slot);
                // Hidden, not saved and kept across scene loads, so one registered emitter per
                // slot lasts the whole session.
                go.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(go);
                // Registered once, when the slot's object is created; reused emitters are never
                // registered again.
                AkUnitySoundEngine.RegisterGameObj(go);
                pool[slot] = go;
            }
            return go;
        }

        /// <summary>A one-shot positional cue: posts <paramref name="ev"/> at a
        /// point through the emitter pool, with the distance falloff applied.
        /// <paramref name="teammate"/> selects the teammate rather than the
        /// player variant of the sound.</summary>
        internal static void PlayAt(AK.Wwise.Event ev, Vector3 at, bool teammate) =>
            Post(ev, at, teammate, default, surface: false);

        /// <summary>
        /// The live falloff gain for a point — the same curve applied to
        /// actual posts (0..1).
        /// </summary>
        internal static float GainAt(Vector3 at) => Gain(at, Listener());

        /// <summary>Posts the Wwise event a [Sound] setting names on the
        /// listener, as the player's own sound; an empty setting posts
        /// nothing.</summary>
        internal static void PostSetting(ConfigEntry<string> setting)
        {
            string name = setting != null ? setting.Value : null;
            GameObject listener = string.IsNullOrWhiteSpace(name) ? null : Listener();
            if (listener != null) AkUnitySoundEngine.PostEvent(name.Trim(), listener);
        }

        /// <summary>
        /// The listener's transform; <c>null</c> when there's no listener object.
        /// </summary>
        internal static Transform ListenerTransform()
        {
            GameObject listener = Listener();
            return listener != null ? listener.transform : null;
        }

        /// <summary>
        /// Plays a per-surface sound: the surface switch of <paramref name="mat"/>
        /// is set on the emitter before <paramref name="ev"/> is posted at
        /// <paramref name="at"/>.
        /// </summary>
        internal static void PlaySurface(AK.Wwise.Event ev, SurfaceMaterial mat, Vector3 at) =>
            Post(ev, at, teammate: false, mat, surface: true);

        /// <summary>
        /// Plays a one-shot at <paramref name="target"/> and keeps the emitter
        /// on it for up to <paramref name="seconds"/> (at most 5 s); the
        /// following is done by <see cref="Tick"/>.
        /// </summary>
        internal static void PlayFollow(AK.Wwise.Event ev, Transform target, bool teammate, float seconds)
        {
            if (target == null) return;
            int slot = Post(ev, target.position, teammate, default, surface: false);
            if (slot < 0) return;
            if (followTarget == null)
            {
                followTarget = new Transform[PoolSize];
                followUntil = new float[PoolSize];
            }
            followTarget[slot] = target;
            // A negative time clamps to 0, so the follow ends on the next Tick after this frame.
            followUntil[slot] = Time.unscaledTime + Mathf.Clamp(seconds, 0f, 5f);
        }

        /// <summary>Moves following emitters onto their targets; a follow ends
        /// when its target or emitter is gone or its time is up.</summary>
        internal static void Tick()
        {
            if (followTarget == null || pool == null) return;
            float now = Time.unscaledTime;
            for (int i = 0; i < PoolSize; i++)
            {
                Transform target = followTarget[i];
                // The cast to object tests for a truly empty slot; the Unity null test below also
                // catches a target destroyed since the follow began, which must still clear the
                // slot.
                if ((object)target == null) continue;
                GameObject go = pool[i];
                // The end time is inclusive, since only now strictly greater than it ends the
                // follow.
                if (target == null || go == null || now > followUntil[i])
                {
                    followTarget[i] = null;
                    continue;
                }
                try
                {
                    Vector3 pos = target.position;
                    go.transform.position = pos;
                    AkUnitySoundEngine.SetObjectPosition(go, pos, Vector3.forward, Vector3.up);
                }
                catch
                {
                    // A failure ends only this slot's follow; the other slots keep updating.
                    followTarget[i] = null;
                }
            }
        }

        /// <summary>
        /// Posts <paramref name="ev"/> on a pooled emitter at <paramref name="at"/>
        /// with the falloff gain as the emitter's output-bus volume; skipped
        /// when the gain is near zero. Returns the pool slot used, or -1.
        /// </summary>
        private static int Post(AK.Wwise.Event ev, Vector3 at, bool teammate, SurfaceMaterial mat, bool surface)
        {
            try
            {
                if (ev == null || !ev.IsValid()) return -1;
                GameObject listener = Listener();
                float gain = Gain(at, listener);
                // Gains at or below 1% are treated as inaudible and not posted at all, so no
                // emitter slot is taken.
                if (gain <= 0.01f) return -1;
                // Read before Emitter() advances the index, so this is the slot that will be
                // reused and the value returned to the caller.
                int slot = next; // the emitter Emitter() is about to reuse
                // a slot being reused: the previous one-shot's follow ends here
                if (followTarget != null) followTarget[slot] = null;
                GameObject go = Emitter();
                go.transform.position = at;
                AkUnitySoundEngine.SetObjectPosition(go, at, Vector3.forward, Vector3.up);
                if (surface)
                {
                    try
                    {
                        // A lookup failure just leaves the previous switch value on the emitter
                        // and the sound still posts.
                        Global.GetSurfaceData(mat).surfaceSoundSwitch.SetValue(go);
                    }
                    catch { }
                }
                // A switch group of zero means no player/teammate group is set up, so the call is
                // skipped.
                if (Global.Client_Switch != 0u)
                {
                    AkUnitySoundEngine.SetSwitch(Global.Client_Switch,
                        teammate ? Global.Client_Switch_Teammate : Global.Client_Switch_Player, go);
                }
                if (listener != null)
                {
                    // With no listener the gain is always 1 and no per-listener volume can be set.
                    AkUnitySoundEngine.SetGameObjectOutputBusVolume(go, listener, gain);
                }
                ev.Post(go);
                return slot;
            }
            catch (Exception e)
            {
                // a missing Wwise setup changes nothing — the sounds just stay silent
                if (!loggedError)
                {
                    // Only the first failure is logged, so a missing sound engine can't flood the
                    // log on every post.
                    loggedError = true;
                    KatanaPlugin.Logger?.LogWarning("[Katana] distance-limited sound failed (logged once): " + e.Message);
                }
                return -1;
            }
        }
    }
}
