// Plain stand-in for the Unity engine's animation, playables, audio, immediate-mode GUI and Input System types, written
// for the KatanaMod plug-in: data holders and no-ops with only the members it uses. Nothing is animated, heard or drawn;
// key state is set by the host through Keyboard.SetKey.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }

    public class AnimationEvent
    {
        public float time { get; set; }
        public string functionName { get; set; } = "";
        public string stringParameter { get; set; } = "";
        public float floatParameter { get; set; }
        public int intParameter { get; set; }
        public Object objectReferenceParameter { get; set; }
    }

    public class AnimationClip : Object
    {
        public float length { get; set; }
        public float frameRate { get; set; } = 60f;
        public bool legacy { get; set; }
        public bool isLooping { get; set; }
        public bool empty { get; set; } = true;
        public bool humanMotion { get; set; }
        public bool hasGenericRootTransform { get; set; }
        public bool hasMotionCurves { get; set; }
        public bool hasRootCurves { get; set; }
        public WrapMode wrapMode { get; set; }
        public Bounds localBounds { get; set; }
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];

        // The stand-in holds no curves, so sampling leaves the pose as it is.
        public void SampleAnimation(GameObject go, float time) { }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public struct HumanBone
    {
        public string humanName { get; set; }
        public string boneName { get; set; }
    }

    public struct HumanDescription
    {
        public HumanBone[] human { get; set; }
        public float upperArmTwist { get; set; }
        public float lowerArmTwist { get; set; }
        public float armStretch { get; set; }
        public float legStretch { get; set; }
        public bool hasTranslationDoF { get; set; }
    }

    public class Avatar : Object
    {
        public bool isValid { get; set; } = true;
        public bool isHuman { get; set; }
        public HumanDescription humanDescription { get; set; }
    }

    public class Animator : Behaviour
    {
        public Avatar avatar { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool fireEvents { get; set; } = true;
    }

    public class AudioClip : Object
    {
        private float[] data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] src, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (start < 0 || start > data.Length) return false;
            Array.Copy(src, 0, data, start, Math.Min(src.Length, data.Length - start));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }

        public void Play() { }
        public void Stop() { }
    }

    public class AudioListener : Behaviour { }

    public struct AudioConfiguration
    {
        public AudioSpeakerMode speakerMode;
        public int dspBufferSize;
    }

    public static class AudioSettings
    {
        /// <summary>
        /// Tied to Time.realtimeSinceStartup, so it moves only when the host runs a frame. In Unity
        /// it is the audio system's own clock, counted from the samples it has processed.
        /// </summary>
        public static double dspTime => Time.realtimeSinceStartup;
        public static int outputSampleRate { get; set; } = 48000;

        /// <summary>
        /// Fixed values whatever the device or outputSampleRate, whereas Unity reports the audio
        /// system's actual setup.
        /// </summary>
        public static AudioConfiguration GetConfiguration() =>
            new AudioConfiguration { speakerMode = AudioSpeakerMode.Stereo, dspBufferSize = 1024 };
    }

    public class Event
    {
        public static Event current { get; internal set; }

        public EventType type { get; set; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.white;
    }

    public class GUIContent
    {
        public string text { get; set; } = "";
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        /// <summary>
        /// The copy shares the normal, padding and margin objects with the source, so changing one
        /// style's text colour or padding changes both. In Unity the copy's settings are its own.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; normal = other.normal; padding = other.padding; margin = other.margin;
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();

        // A fixed-advance text measure: half the font size per character, 1.2 lines high, plus padding.
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            var lines = (content?.text ?? "").Split('\n');
            float w = lines.Max(l => l.Length) * size * 0.5f, h = lines.Length * size * 1.2f;
            return new Vector2(w + padding.left + padding.right, h + padding.top + padding.bottom);
        }
    }

    public class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle { fontSize = 13 };
    }

    public class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static GUISkin skin { get; set; } = new GUISkin { hideFlags = HideFlags.HideAndDontSave };

        // What was drawn during the last OnGUI pass, for a host that wants to look.
        public static readonly List<string> Drawn = new List<string>();

        public static void DrawTexture(Rect position, Texture image) => Drawn.Add("texture " + image?.name);
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add("label " + text);
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }

    public interface IPlayable { }

    public interface IPlayableOutput { }

    public struct PlayableGraph
    {
        private object handle;
        internal List<(UnityEngine.Animations.AnimationPlayableOutput output, UnityEngine.Animations.AnimationClipPlayable source)> outputs;

        public static PlayableGraph Create(string name) => new PlayableGraph { handle = name ?? "", outputs = new List<(UnityEngine.Animations.AnimationPlayableOutput, UnityEngine.Animations.AnimationClipPlayable)>() };

        public bool IsValid() => handle != null;
        public void Destroy() { handle = null; }
        public void Play() { }
        public void SetTimeUpdateMode(DirectorUpdateMode mode) { }

        // Samples each output's clip at its playable's time onto the output's animator.
        public void Evaluate(float deltaTime)
        {
            // deltaTime is ignored here, so playable times change only through SetTime. Unity
            // advances every playable by deltaTime before evaluating.
            if (outputs == null) return;
            foreach (var o in outputs)
                if (o.source.clip != null && o.output.animator != null)
                    o.source.clip.SampleAnimation(o.output.animator.gameObject, (float)o.source.state.time);
        }
    }

    public static class PlayableExtensions
    {
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable
        {
            if (playable is UnityEngine.Animations.AnimationClipPlayable p) p.state.time = value;
        }
    }

    public static class PlayableOutputExtensions
    {
        /// <summary>
        /// Each call adds another output-source pair instead of replacing the output's source as
        /// Unity does, so a second call makes Evaluate sample both clips.
        /// </summary>
        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable
        {
            if (output is UnityEngine.Animations.AnimationPlayableOutput o && value is UnityEngine.Animations.AnimationClipPlayable p && o.graph.outputs != null)
                o.graph.outputs.Add((o, p));
        }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable : IPlayable
    {
        internal AnimationClip clip;
        internal State state;

        internal class State
        {
            public double time;
        }

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable { clip = clip, state = new State() };

        public void SetApplyFootIK(bool value) { }
    }

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        internal PlayableGraph graph;
        internal Animator animator;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput { graph = graph, animator = target };
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    // The keyboard whose key state the host sets: SetKey(key, true) before a frame makes the key pressed from that frame
    // on and "pressed this frame" during it.
    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public Keyboard()
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
                if (k != Key.None) keys[k] = new KeyControl();
        }

        public static Keyboard current { get; set; } = new Keyboard();

        public KeyControl this[Key key] => keys.TryGetValue(key, out var c) ? c : null;

        public KeyControl backspaceKey => keys[Key.Backspace];
        public KeyControl enterKey => keys[Key.Enter];
        public KeyControl numpadEnterKey => keys[Key.NumpadEnter];
        public KeyControl escapeKey => keys[Key.Escape];
        public KeyControl f8Key => keys[Key.F8];
        public KeyControl f9Key => keys[Key.F9];
        public KeyControl shiftKey => new KeyControl(keys[Key.LeftShift], keys[Key.RightShift]);
        public KeyControl ctrlKey => new KeyControl(keys[Key.LeftCtrl], keys[Key.RightCtrl]);

        public void SetKey(Key key, bool down) => keys[key].Set(down);
    }

    // An action bound to one button; the host presses it with Set.
    public class InputAction
    {
        private readonly ButtonControl control = new ButtonControl();

        public bool IsPressed() => control.isPressed;
        public bool WasPressedThisFrame() => control.wasPressedThisFrame;
        public void Set(bool down) => control.Set(down);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private bool pressed;
        private int pressFrame = -1;

        public virtual bool isPressed => pressed;
        public virtual bool wasPressedThisFrame => pressed && pressFrame == Time.frameCount;

        // The press counts for the next frame the host runs.
        internal void Set(bool down)
        {
            if (down && !pressed) pressFrame = Time.frameCount + 1;
            pressed = down;
        }
    }

    public class KeyControl : ButtonControl
    {
        private readonly KeyControl[] parts;

        internal KeyControl(params KeyControl[] parts) => this.parts = parts;

        public override bool isPressed => parts.Length > 0 ? parts.Any(p => p.isPressed) : base.isPressed;
        public override bool wasPressedThisFrame => parts.Length > 0 ? parts.Any(p => p.wasPressedThisFrame) : base.wasPressedThisFrame;
    }
}
