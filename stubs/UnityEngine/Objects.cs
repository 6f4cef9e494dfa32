// Plain stand-in for the Unity engine's object model (Object, GameObject, Component, Transform, Behaviour, MonoBehaviour,
// ScriptableObject, coroutines, Time and the other globals), written for the KatanaMod plug-in: only the members it uses.
// Frames are driven by whoever hosts the plug-in through EngineLoop.RunFrame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeReference : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }

        public int order { get; }
    }

    public class Object
    {
        // Every live object, so that the Find* queries see what exists.
        internal static readonly List<Object> live = new List<Object>();
        internal bool destroyed;
        internal bool dontDestroyOnLoad;
        private string m_Name = "";

        public Object() { lock (live) live.Add(this); }

        // A component carries the name of its GameObject.
        public string name
        {
            get => this is Component c && c.gameObjectInternal is not null ? c.gameObjectInternal.name : m_Name;
            set
            {
                if (this is Component c && c.gameObjectInternal is not null) c.gameObjectInternal.name = value;
                else m_Name = value ?? "";
            }
        }
        public HideFlags hideFlags { get; set; }

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object o) => o is Object other ? this == other : o is null && destroyed;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        /// <summary>
        /// Destroys at once. Unity defers destruction to the end of the current frame's update, so
        /// there the object still works for the rest of that frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void Destroy(Object obj, float t) => EngineLoop.DestroyLater(obj, t);

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            // Destroying a Transform here takes its whole GameObject with it, while Unity refuses
            // to destroy a Transform and logs an error.
            if (obj is GameObject go) go.DestroyHierarchy();
            else if (obj is Transform tr) tr.gameObject.DestroyHierarchy();
            else if (obj is Component c) c.DestroyComponent();
            else obj.MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            lock (live) live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (target is Component c) target = c.gameObject;
            if (target is GameObject go) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        internal static List<Object> Snapshot() { lock (live) return live.Where(o => !o.destroyed).ToList(); }

        // Objects in a hierarchy that is active, the way the engine's scene queries see them.
        private static bool IsSceneVisible(Object o) =>
            o is GameObject g ? g.activeInHierarchy : o is Behaviour b ? b.isActiveAndEnabled : o is Component c ? c.gameObject.activeInHierarchy : false;

        public static T[] FindObjectsByType<T>() where T : Object =>
            Snapshot().OfType<T>().Where(IsSceneVisible).ToArray();

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>().FirstOrDefault();

        public static Object FindAnyObjectByType(Type type) =>
            Snapshot().Where(o => type.IsInstanceOfType(o) && IsSceneVisible(o)).FirstOrDefault();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T clone = Instantiate(original, null, false);
            if (clone is GameObject g) g.transform.SetPositionAndRotation(position, rotation);
            else if (clone is Component c) c.transform.SetPositionAndRotation(position, rotation);
            return clone;
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return (T)(Object)Cloner.CloneHierarchy(go, parent, instantiateInWorldSpace, out _);
            if (original is Component comp)
            {
                Cloner.CloneHierarchy(comp.gameObject, parent, instantiateInWorldSpace, out var map);
                return (T)map[comp];
            }
            var copy = (T)original.MemberwiseClone();
            copy.destroyed = false;
            copy.dontDestroyOnLoad = false;
            copy.name = original.name + "(Clone)";
            copy.OnCloned();
            lock (live) live.Add(copy);
            return copy;
        }

        // Lets data holders copy their own arrays and tables after a shallow clone.
        internal virtual void OnCloned() { }
    }

    // Deep-ish copy of a GameObject hierarchy: every GameObject and component is copied field by field, and references
    // that point into the copied hierarchy are redirected to the copies.
    internal static class Cloner
    {
        internal static GameObject CloneHierarchy(GameObject src, Transform parent, bool worldStays, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var root = Copy(src, map);
            root.name = src.name + "(Clone)";
            // Without a parent, or when asked, the copy keeps the original's world pose; otherwise its local one.
            if (parent != null) root.transform.SetParent(parent, false);
            if (parent == null || worldStays)
            {
                root.transform.SetPositionAndRotation(src.transform.position, src.transform.rotation);
                if (parent == null) root.transform.localScale = src.transform.lossyScale;
            }
            foreach (var c in map.Values.OfType<Component>().Where(c => !(c is Transform)))
                Remap(c, map);
            root.SendAwakeAndEnable();
            return root;
        }

        private static GameObject Copy(GameObject src, Dictionary<Object, Object> map)
        {
            var dst = new GameObject(src.name, false);
            dst.layer = src.layer;
            dst.hideFlags = src.hideFlags;
            dst.activeSelfInternal = src.activeSelf;
            map[src] = dst;
            var st = src.transform;
            var dt = dst.transform;
            dt.localPosition = st.localPosition;
            dt.localRotation = st.localRotation;
            dt.localScale = st.localScale;
            map[st] = dt;
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                // This is a shallow copy of every field, serialized or not, so lists and other
                // reference fields stay shared with the original unless OnCloned copies them.
                // Unity copies only serialized fields and gives the clone its own collections.
                var cc = (Component)c.MemberwiseCloneInternal();
                cc.destroyed = false;
                cc.gameObjectInternal = dst;
                if (cc is MonoBehaviour mb) mb.ResetLifecycle();
                cc.OnCloned();
                Object.live.Add(cc);
                dst.components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in st.children.ToList())
            {
                var cg = Copy(child.gameObject, map);
                cg.transform.SetParent(dt, false);
            }
            return dst;
        }

        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly) continue;
                    var v = f.GetValue(c);
                    // Only fields typed as an Object or an Object array are redirected. References
                    // held in lists or other containers still point into the original hierarchy.
                    if (v is Object o && map.TryGetValue(o, out var n)) f.SetValue(c, n);
                    else if (v is Object[] arr && arr.Any(e => !(e is null) && map.ContainsKey(e)))
                    {
                        var copy = (Object[])arr.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (!(copy[i] is null) && map.TryGetValue(copy[i], out var m)) copy[i] = m;
                        f.SetValue(c, copy);
                    }
                }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfInternal = true;
        private readonly Transform m_Transform;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool _)
        {
            this.name = name;
            m_Transform = new Transform();
            m_Transform.gameObjectInternal = this;
            components.Add(m_Transform);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelfInternal;
        public bool activeInHierarchy => !destroyed && activeSelfInternal && (m_Transform.parent is null || m_Transform.parent.gameObject.activeInHierarchy);
        public SceneManagement.Scene scene => new SceneManagement.Scene(destroyed ? 0 : dontDestroyOnLoad || transform.root.gameObject.dontDestroyOnLoad ? 2 : 1);

        public void SetActive(bool value)
        {
            if (activeSelfInternal == value) return;
            bool was = activeInHierarchy;
            activeSelfInternal = value;
            bool now = activeInHierarchy;
            if (!was && now) SendAwakeAndEnable();
            else if (was && !now) SendDisable();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return m_Transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObjectInternal = this;
            components.Add(c);
            // A particle system always comes with its renderer, as in the engine.
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) AddComponent(typeof(ParticleSystemRenderer));
            if (c is MonoBehaviour mb && activeInHierarchy) mb.SendAwake();
            if (c is MonoBehaviour mb2 && activeInHierarchy && mb2.enabled) mb2.SendEnable();
            return c;
        }

        public T GetComponent<T>() => m_Transform.GetComponent<T>();
        public Component GetComponent(Type type) => m_Transform.GetComponent(type);
        public T[] GetComponents<T>() => m_Transform.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_Transform.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_Transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_Transform.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_Transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_Transform.GetComponentInParent<T>();
        public bool TryGetComponent<T>(out T component) => m_Transform.TryGetComponent(out component);

        internal IEnumerable<GameObject> SelfAndDescendants()
        {
            yield return this;
            foreach (var ch in m_Transform.children.ToList())
                foreach (var g in ch.gameObject.SelfAndDescendants())
                    yield return g;
        }

        internal void SendAwakeAndEnable()
        {
            foreach (var g in SelfAndDescendants().ToList())
            {
                if (!g.activeInHierarchy) continue;
                foreach (var c in g.components.ToList())
                    if (c is MonoBehaviour mb && !mb.destroyed)
                    {
                        mb.SendAwake();
                        if (mb.enabled) mb.SendEnable();
                    }
            }
        }

        internal void SendDisable()
        {
            foreach (var g in SelfAndDescendants().ToList())
                foreach (var c in g.components.ToList())
                    if (c is MonoBehaviour mb && mb.enabledSent) mb.SendDisableMessage();
        }

        internal void DestroyHierarchy()
        {
            if (destroyed) return;
            var all = SelfAndDescendants().ToList();
            foreach (var g in all)
                foreach (var c in g.components.ToList())
                    if (c is MonoBehaviour mb)
                    {
                        if (mb.enabledSent) mb.SendDisableMessage();
                        if (mb.awoken) mb.Send("OnDestroy");
                    }
            m_Transform.DetachFromParent();
            foreach (var g in all)
            {
                foreach (var c in g.components) c.MarkDestroyed();
                g.MarkDestroyed();
            }
        }
    }

    public class Component : Object
    {
        internal GameObject gameObjectInternal;

        public GameObject gameObject => gameObjectInternal;
        public Transform transform => gameObjectInternal?.transform;
        public string tag => gameObjectInternal?.tag;

        internal object MemberwiseCloneInternal() => MemberwiseClone();

        internal void DestroyComponent()
        {
            if (this is MonoBehaviour mb)
            {
                if (mb.enabledSent) mb.SendDisableMessage();
                if (mb.awoken) mb.Send("OnDestroy");
            }
            gameObjectInternal?.components.Remove(this);
            MarkDestroyed();
        }

        private static bool Matches<T>(Component c) => c is T && !c.destroyed;

        public T GetComponent<T>()
        {
            foreach (var c in gameObjectInternal.components)
                if (c is T t && !c.destroyed) return t;
            return default;
        }

        public Component GetComponent(Type type) =>
            gameObjectInternal.components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);

        public T[] GetComponents<T>() => gameObjectInternal.components.Where(Matches<T>).Cast<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            Collect(transform, includeInactive, result);
            return result.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (var c in t.gameObject.components)
                if (c is T x && !c.destroyed) result.Add(x);
            foreach (var ch in t.children)
                Collect(ch, includeInactive, result);
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform m_Parent;
        private Vector3 m_LocalPosition;
        private Quaternion m_LocalRotation = Quaternion.identity;
        private Vector3 m_LocalScale = Vector3.one;

        internal Transform() { }

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                var t = this;
                while (t.m_Parent != null) t = t.m_Parent;
                return t;
            }
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = Quaternion.Normalize(value); }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => m_LocalPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => m_LocalRotation = Quaternion.Normalize(m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value);
        }

        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        // Inverse of the chain: undo this transform's scale, rotation and translation, then the parent's.
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Vector3 s = m_LocalScale;
                var invS = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(Inv(s.x), Inv(s.y), Inv(s.z)));
                var invR = Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(m_LocalRotation), Vector3.one);
                var invT = Matrix4x4.TRS(-m_LocalPosition, Quaternion.identity, Vector3.one);
                var local = invS * invR * invT;
                return m_Parent == null ? local : local * m_Parent.worldToLocalMatrix;
            }
        }

        private static float Inv(float f) => f == 0f ? 0f : 1f / f;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = m_LocalRotation * Vector3.Scale(m_LocalScale, p) + m_LocalPosition;
            return m_Parent == null ? v : m_Parent.TransformPoint(v);
        }

        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = m_Parent == null ? p : m_Parent.InverseTransformPoint(p);
            v = Quaternion.Inverse(m_LocalRotation) * (v - m_LocalPosition);
            return new Vector3(v.x * Inv(m_LocalScale.x), v.y * Inv(m_LocalScale.y), v.z * Inv(m_LocalScale.z));
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            m_LocalPosition = localPosition;
            this.localRotation = localRotation;
        }

        public void GetLocalPositionAndRotation(out Vector3 localPosition, out Quaternion localRotation)
        {
            localPosition = m_LocalPosition;
            localRotation = m_LocalRotation;
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p is not null && p.destroyed) p = null;
            if (ReferenceEquals(p, m_Parent)) return;
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 wp = position;
            Quaternion wr = rotation;
            Vector3 ws = lossyScale;
            DetachFromParent();
            m_Parent = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                rotation = wr;
                position = wp;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                m_LocalScale = new Vector3(ws.x * Inv(ps.x), ws.y * Inv(ps.y), ws.z * Inv(ps.z));
            }
            bool nowActive = gameObject.activeInHierarchy;
            if (!wasActive && nowActive) gameObject.SendAwakeAndEnable();
            else if (wasActive && !nowActive) gameObject.SendDisable();
        }

        internal void DetachFromParent()
        {
            m_Parent?.children.Remove(this);
            m_Parent = null;
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.m_Parent)
                if (ReferenceEquals(t, p)) return true;
            return false;
        }

        // Finds a descendant by name, or by a slash-separated path of names.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb && gameObject != null && gameObject.activeInHierarchy)
                {
                    if (value) { mb.SendAwake(); mb.SendEnable(); }
                    else if (mb.enabledSent) mb.SendDisableMessage();
                }
            }
        }

        public bool isActiveAndEnabled => m_Enabled && !destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal object waiting;
        internal double waitUntil;
        internal bool realtime;
        internal bool done;
        internal int lastStepFrame;
    }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class WaitForSecondsRealtime
    {
        internal readonly float seconds;

        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;
        internal bool enabledSent;
        internal List<Coroutine> coroutines = new List<Coroutine>();

        internal void ResetLifecycle()
        {
            awoken = false;
            started = false;
            enabledSent = false;
            coroutines = new List<Coroutine>();
        }

        internal void SendAwake()
        {
            if (awoken) return;
            awoken = true;
            Send("Awake");
        }

        internal void SendEnable()
        {
            if (enabledSent || destroyed) return;
            enabledSent = true;
            Send("OnEnable");
        }

        internal void SendDisableMessage()
        {
            enabledSent = false;
            // Coroutines stop here whenever the behaviour is disabled, including by setting
            // enabled to false. In Unity, disabling a behaviour leaves its coroutines running;
            // deactivating the GameObject or destroying the behaviour stops them.
            coroutines.Clear();
            Send("OnDisable");
        }

        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo FindMessage(Type type, string message)
        {
            lock (messages)
            {
                if (messages.TryGetValue((type, message), out var m)) return m;
                for (var t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = m;
                return m;
            }
        }

        // Calls the message method if this behaviour's class declares one; its exceptions are logged and swallowed,
        // as the engine does.
        internal void Send(string message)
        {
            var m = FindMessage(GetType(), message);
            if (m == null) return;
            try
            {
                var r = m.Invoke(this, null);
                if (r is IEnumerator e && message == "Start") StartCoroutine(e);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // This starts even on an inactive behaviour, where Unity refuses with an error when
            // the GameObject is inactive.
            var co = new Coroutine { owner = this };
            co.stack.Push(routine);
            coroutines.Add(co);
            EngineLoop.Step(co);
            return co;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            var awake = type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            // Only Awake is called, whereas Unity also sends OnEnable to a newly created
            // ScriptableObject.
            awake?.Invoke(so, null);
            return so;
        }
    }

    internal static class Debug
    {
        public static event Action<string> Logged;

        public static void Log(object message) => Write("Log", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Exception", exception);

        private static void Write(string level, object message)
        {
            string line = "[" + level + "] " + message;
            Console.Error.WriteLine(line);
            Logged?.Invoke(line);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static class Application
    {
        public static string version { get; set; } = "1.0";
        public static string unityVersion => "6000.0.0f1-standin";
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Snapshot().Where(type.IsInstanceOfType).ToArray();

    }

    // Drives the stand-in engine: the host calls RunFrame once per frame. It advances Time, then runs Start (first frame
    // of a behaviour), Update, the coroutines, LateUpdate and OnGUI (one Repaint event) on every active, enabled
    // behaviour, ordered by [DefaultExecutionOrder].
    public static class EngineLoop
    {
        private static readonly List<(Object obj, float at)> pendingDestroys = new List<(Object, float)>();

        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;

            var behaviours = Object.Snapshot().OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled)
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToList();
            foreach (var b in behaviours)
                if (!b.started && b.isActiveAndEnabled)
                {
                    b.started = true;
                    b.Send("Start");
                }
            foreach (var b in behaviours)
                if (b.isActiveAndEnabled) b.Send("Update");
            foreach (var b in behaviours)
                foreach (var co in b.coroutines.ToList())
                    if (b.isActiveAndEnabled && !co.done && Ready(co)) Step(co);
            ParticleSystem.StepAll(Time.deltaTime);
            foreach (var b in behaviours)
                if (b.isActiveAndEnabled) b.Send("LateUpdate");
            Event.current = new Event { type = EventType.Repaint };
            foreach (var b in behaviours)
                if (b.isActiveAndEnabled) b.Send("OnGUI");
            Event.current = null;

            for (int i = pendingDestroys.Count - 1; i >= 0; i--)
                if (pendingDestroys[i].at <= Time.time)
                {
                    var o = pendingDestroys[i].obj;
                    pendingDestroys.RemoveAt(i);
                    Object.DestroyImmediate(o);
                }
        }

        // Runs frames until the given simulated time has passed.
        public static void RunFor(float seconds, float deltaTime = 1f / 60f)
        {
            for (float t = 0f; t < seconds; t += deltaTime) RunFrame(deltaTime);
        }

        internal static void DestroyLater(Object obj, float t)
        {
            if (t <= 0f) Object.DestroyImmediate(obj);
            else pendingDestroys.Add((obj, Time.time + t));
        }

        private static bool Ready(Coroutine co)
        {
            // A coroutine resumes at most once a frame, and not in the frame it last ran.
            if (co.lastStepFrame == Time.frameCount) return false;
            if (co.waiting is Coroutine inner) return inner.done;
            if (co.waitUntil > 0) return (co.realtime ? Time.realtimeSinceStartup : Time.time) >= co.waitUntil;
            return true;
        }

        // Advances a coroutine to its next yield; a yielded IEnumerator runs nested, a yielded Coroutine is awaited.
        internal static void Step(Coroutine co)
        {
            co.lastStepFrame = Time.frameCount;
            co.waiting = null;
            co.waitUntil = 0;
            while (co.stack.Count > 0)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    more = false;
                    co.stack.Clear();
                    break;
                }
                if (!more) { co.stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                if (y is WaitForSeconds ws) { co.waitUntil = Time.time + ws.seconds; co.realtime = false; }
                else if (y is WaitForSecondsRealtime wr) { co.waitUntil = Time.realtimeSinceStartup + wr.seconds; co.realtime = true; }
                else if (y is Coroutine c) co.waiting = c;
                return;
            }
            co.done = true;
            co.owner?.coroutines.Remove(co);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        public bool IsValid() => m_Handle != 0;
        public string name => m_Handle == 2 ? "DontDestroyOnLoad" : m_Handle == 1 ? "SampleScene" : "";
    }
}
