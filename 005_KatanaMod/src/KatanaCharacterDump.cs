/*
 * Exports every character in the game's roster to files under the BepInEx config folder: models,
 * materials, textures and sampled animation clips. Begin starts a coroutine only once. Run waits
 * for the game data and a local player, then drives a Job, running its steps until about 6 ms have
 * passed in a frame. Each character step clones the models under an inactive holder and records
 * the hierarchy, renderers and materials. It then inserts follow-up steps right after itself: mesh
 * writes, ability and preview meshes, textures, stripping, clip collection and the character
 * files. ClipWalker finds the clips, and ClipJob and Sampler play each one on the stripped copies.
 * Ser, Raw and SerializedFields turn game objects into JSON text by reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.Rendering;

namespace KatanaMod
{
    /// <summary>
    /// Exports all playable characters so their models and animations can be opened in 3D tools:
    /// one .obj + materials + PNG textures per mesh, the rest-pose hierarchy with bind poses and skin bone lists, and
    /// one .anim.json per animation clip it can find (sampled at 30 fps on parked copies of the rigs).
    ///
    /// Read-only while the game runs (no gameplay writes, no network calls). The instantiated copies live under
    /// an inactive DontDestroyOnLoad holder, are stripped of their scripts and moved to an unused layer so they stay invisible.
    /// Samplers restore the rest pose when they are disposed.
    /// </summary>
    internal static class KatanaCharacterDump
    {
        /// <summary>Bound in Begin. Default off.</summary>
        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Static guard: once a coroutine has been started, later Begin calls in the same session
        /// return early.
        /// </summary>
        private static bool started;
        /// <summary>
        /// Per-frame time budget for Run. The check comes after each step, so one long step can run
        /// past it before Run yields.
        /// </summary>
        private const double BudgetMs = 6.0;
        /// <summary>
        /// ClipJob.Run samples at most this many frames per call, then returns so the step loop can
        /// check the time budget.
        /// </summary>
        private const int FramesPerStep = 12;
        /// <summary>
        /// Once this many distinct clips are queued, AddClip ignores new clips for the character.
        /// Clips it already knows still collect extra sources.
        /// </summary>
        private const int MaxClipsPerCharacter = 400;
        /// <summary>
        /// Textures past this count are still listed in their material's entry but are never queued
        /// for PNG export.
        /// </summary>
        private const int MaxTexturesPerCharacter = 96;
        /// <summary>
        /// Cap on the prefab list in CaptureAbilities. The utility item, which is added first,
        /// counts toward it.
        /// </summary>
        private const int MaxExtraPrefabs = 6;
        /// <summary>
        /// Node counter shared by every Ser call. Callers reset it to zero (CharacterJson does so
        /// per section). Past 60000, Ser returns a placeholder string instead of more nodes.
        /// </summary>
        internal static int serNodes;

        /// <summary>
        /// Per-type cache of the fields SerializedFields accepts. It is static, so it outlives a
        /// single Job and also serves ClipWalker and CaptureAbilities.
        /// </summary>
        private static readonly Dictionary<Type, List<FieldInfo>> fieldCache = new Dictionary<Type, List<FieldInfo>>();

        /// <summary>
        /// Binds the config entry even when it is off, so the switch shows up in the config file.
        /// It starts the coroutine only when enabled and not yet started. A failure is logged,
        /// never thrown to the plugin.
        /// </summary>
        public static void Begin(KatanaPlugin plugin)
        {
            try
            {
                Enabled = plugin.Config.Bind("Debug", "DumpCharacters", false,
                    "Once per session (after the game data loads; main menu or hub) export the skeletons, meshes, weights, textures and sampled animations of ALL playable characters to BepInEx/config/katana_characters/ (for Blender: tools/import_characters_blender.py). Read-only, takes ~10-60 s in the background; leave off for normal play.");
                if (!Enabled.Value || started) return;
                started = true;
                plugin.StartCoroutine(Run());
            }
            catch (Exception e)
            {
                KatanaPlugin.Logger?.LogWarning("[Katana] DumpCharacters could not start: " + e.Message);
            }
        }

        /// <summary>
        /// Output root. Every character gets a subfolder here, and summary.txt and README.txt are
        /// written at this level.
        /// </summary>
        private static string RootDir
        {
            get { return Path.Combine(BepInEx.Paths.ConfigPath, "katana_characters"); }
        }

        /// <summary>
        /// Any exception while reading the roster counts as not ready, so Run keeps waiting instead
        /// of failing.
        /// </summary>
        private static bool GlobalReady()
        {
            try { return Global.Instance != null && Global.Instance.Characters != null && Global.Instance.Characters.Length > 0; }
            catch { return false; }
        }

        /// <summary>
        /// The shared animation sets and first-person refs are read from the local player's
        /// animator, so both the player and its Animator must exist.
        /// </summary>
        private static bool HasLocalPlayer()
        {
            try { return Pigeon.Movement.Player.LocalPlayer != null && Pigeon.Movement.Player.LocalPlayer.Animator != null; }
            catch { return false; }
        }

        /// <summary>
        /// Coroutine driver. It first polls each frame until the roster exists. The local-player
        /// wait then gives up after 90 s of real time and continues without one.
        /// </summary>
        private static IEnumerator Run()
        {
            while (!GlobalReady()) yield return null;
            // wait (up to 90 s) for a local player so the shared animation sets can be read
            float t0 = Time.realtimeSinceStartup;
            while (!HasLocalPlayer() && Time.realtimeSinceStartup - t0 < 90f) yield return null;
            // After the player wait, whether it succeeded or timed out, two more seconds of real
            // time pass before any work starts.
            float t1 = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - t1 < 2f) yield return null;

            Job job;
            // If Job construction or Start throws, the whole dump is abandoned; no step has been
            // queued.
            try { job = new Job(); job.Start(); }
            catch (Exception e)
            {
                KatanaPlugin.Logger?.LogWarning("[Katana] DumpCharacters failed to start: " + e);
                yield break;
            }
            // Measures the work done since the last yield. It is restarted after each yielded
            // frame.
            var sw = Stopwatch.StartNew();
            while (true)
            {
                bool more;
                // Step already catches exceptions from the step function itself, so this catch
                // only sees failures in Step's own bookkeeping or logging.
                try { more = job.Step(); }
                catch (Exception e)
                {
                    KatanaPlugin.Logger?.LogWarning("[Katana] DumpCharacters step crashed: " + e);
                    // Advances past the failing step so a single broken step cannot stall the loop
                    // forever.
                    more = job.SkipCurrent();
                }
                if (!more) break;
                // Example: with steps of 2 ms each, three steps leave the watch at 6 ms, which is
                // not over budget. The fourth brings it to 8 ms, so Run yields.
                if (sw.Elapsed.TotalMilliseconds > BudgetMs)
                {
                    yield return null;
                    sw.Restart();
                }
            }
        }

        // ================================================================ reflection / serialization

        private static List<FieldInfo> SerializedFields(Type t)
        {
            // A cached list is shared by every caller and must not be modified.
            if (fieldCache.TryGetValue(t, out List<FieldInfo> list)) return list;
            list = new List<FieldInfo>();
            // Walks from the concrete type up through its base types. For A : B : MonoBehaviour it
            // collects A's fields, then B's, and stops at MonoBehaviour.
            for (Type b = t; b != null && b != typeof(object) && b != typeof(MonoBehaviour) && b != typeof(ScriptableObject) && b != typeof(UnityEngine.Object); b = b.BaseType)
            {
                string asm = b.Assembly.GetName().Name;
                // Also stops at the first base class that lives in a Unity or Netcode assembly, so
                // engine and networking internals never enter the list.
                if (asm.StartsWith("UnityEngine") || asm.StartsWith("Unity.Netcode")) break;
                foreach (FieldInfo f in b.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                {
                    // Follows Unity's serialization rules: [NonSerialized] fields are dropped even
                    // when public, and private fields count only with [SerializeField] or
                    // [SerializeReference].
                    if (f.IsNotSerialized) continue;
                    if (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null || f.GetCustomAttribute<SerializeReference>() != null)
                        list.Add(f);
                }
            }
            fieldCache[t] = list;
            return list;
        }

        /// <summary>
        /// Strips compiler-generated backing-field names. "&lt;Speed&gt;k__BackingField" becomes
        /// "Speed". A name starting with "&lt;&gt;" (end == 1) or having no '&gt;' is returned
        /// unchanged.
        /// </summary>
        private static string CleanName(string n)
        {
            if (n.StartsWith("<"))
            {
                int end = n.IndexOf('>');
                if (end > 1) return n.Substring(1, end - 1);
            }
            return n;
        }

        /// <summary>
        /// Turns any value into JSON text by reflection. depth counts nesting from the caller's
        /// root; containers stop expanding past 6, and references to Unity objects are only
        /// expanded at depth 0.
        /// </summary>
        internal static string Ser(object v, int depth)
        {
            // The counter increments before any other check, so even null values use up the
            // budget.
            if (++serNodes > 60000) return "\"…(size budget)\"";
            try
            {
                if (v == null) return "null";
                // Curves become at most 32 keys of [time,value,inTangent,outTangent], plus the
                // pre- and post-wrap modes as strings.
                if (v is AnimationCurve curve)
                {
                    var sb = new StringBuilder("{\"curve\":[");
                    Keyframe[] keys = curve.keys;
                    for (int k = 0; k < keys.Length && k < 32; k++)
                        sb.Append(k > 0 ? "," : "").Append('[').Append(JsonW.Num(keys[k].time, 5)).Append(',').Append(JsonW.Num(keys[k].value, 5))
                            .Append(',').Append(JsonW.Num(keys[k].inTangent, 4)).Append(',').Append(JsonW.Num(keys[k].outTangent, 4)).Append(']');
                    return sb.Append("],\"pre\":").Append(JsonW.Quote(curve.preWrapMode.ToString())).Append(",\"post\":").Append(JsonW.Quote(curve.postWrapMode.ToString())).Append('}').ToString();
                }
                if (v is UnityEngine.Object uo)
                {
                    // Unity's overloaded == reports destroyed objects as null even though the C#
                    // reference is still set.
                    if (uo == null) return "null";
                    // Nested Unity objects become a {ref,type} stub. At depth 0 the object falls
                    // through and its fields are expanded below.
                    if (depth > 0) return "{\"ref\":" + JsonW.Quote(uo.name) + ",\"type\":" + JsonW.Quote(uo.GetType().Name) + "}";
                }
                else if (v is string || v is bool || v is int || v is float || v is double || v is Vector2 || v is Vector3 || v is Vector4 || v is Quaternion || v is Color)
                {
                    // Common leaf types go to Raw, which writes them as numbers, booleans, strings
                    // or float arrays.
                    return Raw(v);
                }

                Type t = v.GetType();
                if (t.IsEnum) return JsonW.Quote(v.ToString());
                // Other primitives such as long or byte go through an invariant-culture string. If
                // that parses as a number it is written as one; a char such as 'A' does not parse
                // and is quoted.
                if (t.IsPrimitive)
                {
                    string s = Convert.ToString(v, CultureInfo.InvariantCulture);
                    return s != null && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double num) ? JsonW.Num(num, 6) : JsonW.Quote(v.ToString());
                }
                // Arrays and lists. Example: 100 items writes the first 64 followed by the string
                // "… +36".
                if (v is IList list)
                {
                    if (depth > 6) return "\"[…]\"";
                    var items = new List<string>();
                    for (int k = 0; k < list.Count && k < 64; k++) items.Add(Ser(list[k], depth + 1));
                    if (list.Count > 64) items.Add(JsonW.Quote("… +" + (list.Count - 64)));
                    return "[" + string.Join(",", items) + "]";
                }
                // Only Unity objects and types from the game assembly or Animancer get their
                // fields expanded. A type from anywhere else is written as its type name, except
                // generic value types, which Raw expands.
                bool unity = v is UnityEngine.Object;
                string asm = t.Assembly.GetName().Name;
                bool game = asm == "Assembly-CSharp" || asm.StartsWith("Animancer");
                if (!unity && !game)
                {
                    if (t.IsValueType && t.IsGenericType) return Raw(v);
                    return JsonW.Quote(t.Name);
                }
                if (depth > 6) return "\"{…}\"";
                var parts = new List<string>();
                // $type and $name come first so a reader can tell which Unity object the field
                // block belongs to.
                if (unity) parts.Add("\"$type\":" + JsonW.Quote(t.Name) + ",\"$name\":" + JsonW.Quote(((UnityEngine.Object)v).name));
                foreach (FieldInfo f in SerializedFields(t))
                {
                    object fv;
                    // A field whose getter throws is skipped rather than failing the whole object.
                    try { fv = f.GetValue(v); } catch { continue; }
                    parts.Add(JsonW.Quote(CleanName(f.Name)) + ":" + Ser(fv, depth + 1));
                    // After 400 fields the object is closed with a "$truncated" marker.
                    if (parts.Count > 400)
                    {
                        parts.Add("\"$truncated\":true");
                        break;
                    }
                }
                return "{" + string.Join(",", parts) + "}";
            }
            catch (Exception e)
            {
                // Errors become a quoted string value, so the surrounding JSON stays well formed.
                return JsonW.Quote("error: " + e.Message);
            }
        }

        /// <summary>
        /// Vector3 as [x,y,z]; Q and C below follow the same pattern with [x,y,z,w] and [r,g,b,a].
        /// </summary>
        internal static float[] V(Vector3 v) { return new[] { v.x, v.y, v.z }; }

        internal static float[] Q(Quaternion q) { return new[] { q.x, q.y, q.z, q.w }; }

        internal static float[] C(Color c) { return new[] { c.r, c.g, c.b, c.a }; }

        /// <summary>
        /// Row-major flattening: element (row r, column c) goes to index r*4+c, so a transform's
        /// translation ends up at indices 3, 7 and 11.
        /// </summary>
        internal static float[] M(Matrix4x4 m)
        {
            var a = new float[16];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    a[r * 4 + c] = m[r, c];
            return a;
        }

        /// <summary>
        /// Writes a single value as JSON without using the Ser node budget. depth limits how far
        /// structs are expanded: only two nested levels of public fields, after which ToString is
        /// quoted.
        /// </summary>
        internal static string Raw(object o, int depth = 0)
        {
            if (o == null) return "null";
            if (o is float f) return JsonW.Num(f, 6);
            if (o is double d) return JsonW.Num(d, 6);
            if (o is int i) return i.ToString();
            if (o is bool b) return b ? "true" : "false";
            if (o is string s) return JsonW.Quote(s);
            if (o is Vector2 v2) return "[" + JsonW.Num(v2.x, 6) + "," + JsonW.Num(v2.y, 6) + "]";
            if (o is Vector3 v3) return "[" + JsonW.Num(v3.x, 6) + "," + JsonW.Num(v3.y, 6) + "," + JsonW.Num(v3.z, 6) + "]";
            if (o is Vector4 v4) return "[" + JsonW.Num(v4.x, 6) + "," + JsonW.Num(v4.y, 6) + "," + JsonW.Num(v4.z, 6) + "," + JsonW.Num(v4.w, 6) + "]";
            if (o is Quaternion q) return "[" + JsonW.Num(q.x, 6) + "," + JsonW.Num(q.y, 6) + "," + JsonW.Num(q.z, 6) + "," + JsonW.Num(q.w, 6) + "]";
            if (o is Color c) return "[" + JsonW.Num(c.r, 6) + "," + JsonW.Num(c.g, 6) + "," + JsonW.Num(c.b, 6) + "," + JsonW.Num(c.a, 6) + "]";
            // Unity objects are written as their quoted name only; destroyed ones become null.
            if (o is UnityEngine.Object uo) return uo != null ? JsonW.Quote(uo.name) : "null";
            Type t = o.GetType();
            if (t.IsEnum) return JsonW.Quote(o.ToString());
            // A struct such as a custom range type becomes an object of its public instance
            // fields, each written through Raw again.
            if (t.IsValueType && depth < 2)
            {
                var parts = new List<string>();
                foreach (FieldInfo fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public))
                    parts.Add(JsonW.Quote(fi.Name) + ":" + Raw(fi.GetValue(o), depth + 1));
                return "{" + string.Join(",", parts) + "}";
            }
            // Fallback for reference types: the quoted ToString text.
            return JsonW.Quote(o.ToString());
        }

        // ================================================================ job

        private sealed class Step
        {
            /// <summary>
            /// Used in the failure log and in the ERROR note.
            /// </summary>
            public string name;
            /// <summary>
            /// Character context the step belongs to; null for the per-character entry steps and
            /// the final step, so their failures only reach the log.
            /// </summary>
            public CharCtx ctx;
            /// <summary>
            /// Returns true when finished. False keeps the cursor on this step, so it runs again on
            /// the next Step call; ClipJob relies on this to sample over many calls.
            /// </summary>
            public Func<bool> fn;
        }

        private sealed class ModelCtx
        {
            /// <summary>
            /// The serializable record written to disk; the other fields are live objects used only
            /// while the character is processed.
            /// </summary>
            public DumpModel model;
            /// <summary>
            /// The parked instance for tp/fp, or the prefab asset itself for ability models. It
            /// stays null for preview and loose-mesh models, which have no scene hierarchy.
            /// </summary>
            public GameObject root;
            /// <summary>
            /// Live transforms in depth-first pre-order. Index i here matches model.transforms[i]
            /// and block i of rest.
            /// </summary>
            public List<Transform> ts = new List<Transform>();
            /// <summary>
            /// Rest pose, 10 floats per transform: position 0–2, rotation x,y,z,w 3–6, scale 7–9.
            /// Example: transform 2's rotation w sits at 2*10+6 = 26.
            /// </summary>
            public float[] rest;
            /// <summary>
            /// Meshes still waiting for MeshStep, keyed by the renderer record they belong to.
            /// </summary>
            public Dictionary<DumpRenderer, Mesh> meshes = new Dictionary<DumpRenderer, Mesh>();
            /// <summary>
            /// Skinned renderers of the live copy, kept so MeshStep can bake a mesh whose vertex
            /// data cannot be read.
            /// </summary>
            public Dictionary<DumpRenderer, SkinnedMeshRenderer> smrs = new Dictionary<DumpRenderer, SkinnedMeshRenderer>();
            /// <summary>
            /// Set when capturing and again in StripAndActivate, which adds an Animator if the copy
            /// has none. The playable sampler needs it.
            /// </summary>
            public Animator animator;
            /// <summary>
            /// False once the GameObject has been destroyed, because of Unity's overloaded
            /// comparison with null.
            /// </summary>
            public bool alive { get { return root != null; } }
        }

        /// <summary>
        /// Per-character working state, shared by all of that character's steps through their
        /// closures.
        /// </summary>
        private sealed class CharCtx
        {
            /// <summary>
            /// The roster entry that the character's models, animation sets and upgrade are read
            /// from.
            /// </summary>
            public Character character;
            public DumpCharacter dump;
            /// <summary>
            /// Absolute output folder of this character. Models, textures and anims are written
            /// below it.
            /// </summary>
            public string dir;
            /// <summary>
            /// Inactive, hidden parent of the instantiated copies. FinishCharacter destroys it and
            /// sets it to null.
            /// </summary>
            public GameObject holder;
            /// <summary>
            /// The third-person and first-person clones. Either one stays null when its prefab is
            /// missing or cloning failed.
            /// </summary>
            public ModelCtx tp, fp;
            /// <summary>
            /// Every captured model, including abilities, previews and loose meshes.
            /// </summary>
            public List<ModelCtx> models = new List<ModelCtx>();

            // materials / textures (one entry per distinct material or texture)
            public Dictionary<Material, int> matIndex = new Dictionary<Material, int>();
            /// <summary>
            /// Names already used for .mtl entries, so two materials with the same name get
            /// distinct names.
            /// </summary>
            public HashSet<string> matNames = new HashSet<string>();
            /// <summary>
            /// Texture object to index into texObjs and dump.textures. Both lists grow together, so
            /// one index addresses both.
            /// </summary>
            public Dictionary<Texture, int> texIndex = new Dictionary<Texture, int>();
            public HashSet<string> texNames = new HashSet<string>();
            /// <summary>
            /// Live textures waiting for TextureStep. Cleared in FinishCharacter to release the
            /// references.
            /// </summary>
            public List<Texture> texObjs = new List<Texture>();

            // animation clips (one DumpClip per distinct clip asset)
            public Dictionary<AnimationClip, DumpClip> clipById = new Dictionary<AnimationClip, DumpClip>();
            /// <summary>
            /// Insertion order of distinct clips; CollectClips queues one sampling step per entry
            /// in this order.
            /// </summary>
            public List<AnimationClip> clipObjs = new List<AnimationClip>();
            /// <summary>
            /// Keeps .anim.json file names unique inside this character's anims folder.
            /// </summary>
            public HashSet<string> clipFiles = new HashSet<string>();
            /// <summary>
            /// Shared by every Capture call and the preview and loose-mesh builders, so model ids
            /// and folders never collide within a character.
            /// </summary>
            public HashSet<string> modelIds = new HashSet<string>();
            /// <summary>
            /// Started when the context is created; its time is appended to the character's summary
            /// line.
            /// </summary>
            public Stopwatch sw = Stopwatch.StartNew();
        }

        /// <summary>
        /// Holds the ordered step list and the counters shared across characters: total bytes
        /// written, rig signatures and the summary lines.
        /// </summary>
        private sealed class Job
        {
            /// <summary>
            /// Run in order by Step. Steps may insert more steps while they run.
            /// </summary>
            private readonly List<Step> steps = new List<Step>();
            /// <summary>
            /// One line per roster entry, written to summary.txt by Finish.
            /// </summary>
            private readonly List<string> summary = new List<string>();
            /// <summary>
            /// Pairs of ("tp" or "fp", description line) collected in FinishCharacter to compare
            /// rigs across characters.
            /// </summary>
            private readonly List<KeyValuePair<string, string>> rigSigs = new List<KeyValuePair<string, string>>();
            private readonly Stopwatch sw = Stopwatch.StartNew();
            /// <summary>
            /// cursor is the step to run next. insertAt is where Add places new steps; Step sets it
            /// to cursor + 1 before each step runs.
            /// </summary>
            private int cursor, insertAt;
            /// <summary>
            /// Bytes written in total. Once past 1610612736 (1.5 GiB), mesh, texture and clip
            /// exports are skipped with a note.
            /// </summary>
            private long totalBytes;
            /// <summary>
            /// Layer the stripped copies are moved to; it stays -1 when every layer in 8–31 has a
            /// name.
            /// </summary>
            private int hiddenLayer = -1;
            private string hiddenLayerName;
            /// <summary>
            /// Per-type results of Resources.FindObjectsOfTypeAll, so the repeated lookups in
            /// CollectClips and CharacterJson do not scan all objects again for each character.
            /// </summary>
            private readonly Dictionary<Type, UnityEngine.Object[]> assetCache = new Dictionary<Type, UnityEngine.Object[]>();

            /// <summary>
            /// Inserting at insertAt and then advancing it keeps the new steps in call order.
            /// Example: a step at cursor 4 that adds A, B, C gets positions 5, 6, 7, and the
            /// previously queued step at 5 moves to 8.
            /// </summary>
            private void Add(string name, CharCtx ctx, Func<bool> fn)
            {
                steps.Insert(insertAt++, new Step { name = name, ctx = ctx, fn = fn });
            }

            public void Start()
            {
                // Creates the output root before anything is written. A failure here aborts the
                // whole job in Run.
                Directory.CreateDirectory(KatanaCharacterDump.RootDir);
                // Searches downward from 31 for a layer with no name, so the copies end up on a
                // layer nothing else names. Layers below 8 are never chosen.
                for (int l = 31; l >= 8; l--)
                {
                    if (string.IsNullOrEmpty(LayerMask.LayerToName(l))) { hiddenLayer = l; break; }
                }
                // Only used in the summary header.
                hiddenLayerName = hiddenLayer >= 0 ? hiddenLayer.ToString() : "unchanged";
                Character[] roster = Global.Instance.Characters;
                KatanaPlugin.Logger?.LogInfo("[Katana] DumpCharacters: exporting " + roster.Length + " characters to " + KatanaCharacterDump.RootDir + " (in the background)…");
                // Reset so the initial steps are queued in roster order, followed by the single
                // final step.
                insertAt = 0;
                for (int i = 0; i < roster.Length; i++)
                {
                    // Copies the loop index so each closure keeps its own character index.
                    int idx = i;
                    Add("character " + i, null, () => { BeginCharacter(idx); return true; });
                }
                Add("finish", null, () => { Finish(); return true; });
            }

            /// <summary>One unit of work; returns false when the job is done.</summary>
            public bool Step()
            {
                // Returns false once every step, including those inserted on the way, has run.
                if (cursor >= steps.Count) return false;
                Step st = steps[cursor];
                insertAt = cursor + 1; // sub-steps the step adds run before the next scheduled step
                bool done;
                // An exception inside a step counts as finished: it is logged through Fail and the
                // cursor moves on.
                try { done = st.fn(); }
                catch (Exception e) { done = true; Fail(st.ctx, st.name, e); }
                // A step that returns false stays at the cursor and runs again on the next call.
                if (done) cursor++;
                return cursor < steps.Count;
            }

            /// <summary>Moves past a step that crashed.</summary>
            public bool SkipCurrent()
            {
                // Skips without logging, because Run has already logged the exception.
                cursor++;
                return cursor < steps.Count;
            }

            /// <summary>
            /// With a context, the error is also counted in the character's dump and added to its
            /// notes, so it ends up in the exported files. The full stack trace goes only to the
            /// verbose log.
            /// </summary>
            private static void Fail(CharCtx ctx, string what, Exception ex)
            {
                string line = what + ": " + ex.GetType().Name + ": " + ex.Message;
                if (ctx != null) { ctx.dump.errors++; ctx.dump.notes.Add("ERROR " + line); }
                KatanaPlugin.Logger?.LogWarning("[Katana] DumpCharacters " + line);
                KatanaPlugin.Verbose(ex.ToString());
            }

            /// <summary>
            /// Adds to the job total and the character total. It returns the byte count so callers
            /// can store it in the same expression.
            /// </summary>
            private long Count(CharCtx ctx, long bytes)
            {
                totalBytes += bytes;
                if (ctx != null) ctx.dump.bytes += bytes;
                return bytes;
            }

            /// <summary>
            /// Sets up one character and queues its follow-up steps, which run before the next
            /// character's entry step.
            /// </summary>
            private void BeginCharacter(int i)
            {
                Character ch = Global.Instance.Characters[i];
                // A null roster slot only adds a summary line. No folder is created and no steps
                // are queued.
                if (ch == null) { summary.Add("[" + i + "] (null character)"); return; }
                var dump = new DumpCharacter { index = i, name = ch.name };
                // APIName may throw; in that case the asset name is used for the folder.
                try { dump.apiName = ch.APIName; } catch { }
                // Folder names start with the roster index, so two characters that sanitize to the
                // same name still get distinct folders.
                dump.folder = i + "_" + CharDumpFormat.SafeName(string.IsNullOrEmpty(dump.apiName) ? ch.name : dump.apiName, 40);
                var ctx = new CharCtx { character = ch, dump = dump, dir = Path.Combine(KatanaCharacterDump.RootDir, dump.folder) };
                Directory.CreateDirectory(ctx.dir);
                CaptureCharacterInfo(ctx);

                // The holder is deactivated before anything is instantiated under it, so the
                // clones' scripts stay inactive until StripAndActivate has removed them and turned
                // the holder on again.
                ctx.holder = new GameObject("KatanaCharDump_" + i);
                // Hidden in the hierarchy and never saved with a scene.
                ctx.holder.hideFlags = HideFlags.HideAndDontSave;
                ctx.holder.SetActive(false);
                // Parks the copies far below the origin.
                ctx.holder.transform.position = new Vector3(0f, -500f, 0f);
                // Keeps the holder alive across scene loads while the character's steps are still
                // pending.
                try { UnityEngine.Object.DontDestroyOnLoad(ctx.holder); } catch { }

                // Each clone is tried separately, so a failing third-person model still leaves the
                // first-person one to export.
                try { ctx.tp = Clone(ctx, ch.ThirdPersonModel, "tp", "third-person body (Character.ThirdPersonModel)", "Character.ThirdPersonModel"); }
                catch (Exception e) { Fail(ctx, "[" + i + "] tp clone", e); }
                try { ctx.fp = Clone(ctx, ch.FirstPersonModel, "fp", "first-person arms, camera space (Character.FirstPersonModel)", "Character.FirstPersonModel"); }
                catch (Exception e) { Fail(ctx, "[" + i + "] fp clone", e); }
                // Refs can only be resolved after Capture has built the transform list they
                // search.
                try { if (ctx.tp != null) CaptureThirdPersonRefs(ctx, ctx.tp); } catch (Exception e) { Fail(ctx, "[" + i + "] tp refs", e); }
                try { if (ctx.fp != null) CaptureFirstPersonRefs(ctx, ctx.fp); } catch (Exception e) { Fail(ctx, "[" + i + "] fp refs", e); }

                // Queuing mesh steps here puts them directly after this step, ahead of the ability
                // and preview steps below.
                foreach (ModelCtx mc in new[] { ctx.tp, ctx.fp })
                {
                    if (mc == null) continue;
                    AddMeshSteps(ctx, mc);
                }

                // Later steps depend on this order. The texture step must come after the ability
                // and preview steps, whose materials add more textures. The stripping step must
                // come before clip collection, which samples on the stripped copies. The finish
                // step comes last so it can write everything collected.
                Add("[" + i + "] ability prefabs", ctx, () => { CaptureAbilities(ctx); return true; });
                Add("[" + i + "] previews", ctx, () => { CapturePreviews(ctx); return true; });
                Add("[" + i + "] textures", ctx, () => { AddTextureSteps(ctx); return true; });
                Add("[" + i + "] strip clones", ctx, () => { StripAndActivate(ctx); return true; });
                Add("[" + i + "] clips", ctx, () => { CollectClips(ctx); return true; });
                Add("[" + i + "] finish", ctx, () => { FinishCharacter(ctx); return true; });
            }

            // ---------------------------------------------------------------- capture

            private void CaptureCharacterInfo(CharCtx ctx)
            {
                // Records basic roster fields as preformatted JSON values for the character's info
                // block.
                Character ch = ctx.character;
                List<KeyValuePair<string, string>> info = ctx.dump.info;

                // Each getter runs under its own try, so a property that throws only drops its own
                // key. The name shadows the outer Raw, which is why the calls below name
                // KatanaCharacterDump.Raw in full.
                void Raw(string k, Func<string> raw) { try { info.Add(new KeyValuePair<string, string>(k, raw())); } catch { } }

                Raw("assetName", () => JsonW.Quote(ch.name));
                Raw("apiName", () => JsonW.Quote(ch.APIName));
                Raw("className", () => JsonW.Quote(ch.ClassName));
                Raw("index", () => ctx.dump.index.ToString());
                Raw("isPlayable", () => ch.IsPlayable ? "true" : "false");
                Raw("uiColor", () => KatanaCharacterDump.Raw(ch.UIColor));
                Raw("primaryColor", () => KatanaCharacterDump.Raw(ch.PrimaryColor));
                Raw("particleColor", () => KatanaCharacterDump.Raw(ch.ParticleColor));
                Raw("headAngleBounds", () => KatanaCharacterDump.Raw(ch.HeadAngleBounds));
                Raw("waistAngleOffset", () => KatanaCharacterDump.Raw(ch.WaistAngleOffset));
                Raw("headAngleOffset", () => KatanaCharacterDump.Raw(ch.HeadAngleOffset));
                Raw("followUIWorldOffset", () => KatanaCharacterDump.Raw(ch.FollowUIWorldOffset));
                Raw("holoPopupOffset", () => KatanaCharacterDump.Raw(ch.HoloPopupOffset));
                Raw("meleeHitStopDuration", () => KatanaCharacterDump.Raw(ch.MeleeHitStopDuration));
                Raw("thirdAbilityName", () => JsonW.Quote(ch.ThirdAbilityName));
                Raw("firstPersonModel", () => JsonW.Quote(ch.FirstPersonModel != null ? ch.FirstPersonModel.name : null));
                Raw("thirdPersonModel", () => JsonW.Quote(ch.ThirdPersonModel != null ? ch.ThirdPersonModel.name : null));
                Raw("thirdPersonAnimationSet", () => JsonW.Quote(ch.ThirdPersonAnimationSet != null ? ch.ThirdPersonAnimationSet.name : null));
                Raw("thirdPersonCrouchAnimationSet", () => JsonW.Quote(ch.ThirdPersonCrouchAnimationSet != null ? ch.ThirdPersonCrouchAnimationSet.name : null));
                Raw("meleeAnimationFirstPerson", () => JsonW.Quote(ch.MeleeAnimationFirstPerson != null ? ch.MeleeAnimationFirstPerson.name : null));
                Raw("meleeAnimationThirdPerson", () => JsonW.Quote(ch.MeleeAnimationThirdPerson != null ? ch.MeleeAnimationThirdPerson.name : null));
                // The upgrade is referenced by name and runtime type only. CharacterJson writes
                // its fields later.
                Raw("defaultUpgrade", () => ch.DefaultUpgrade == null ? "null" : "{\"name\":" + JsonW.Quote(ch.DefaultUpgrade.name) + ",\"type\":" + JsonW.Quote(ch.DefaultUpgrade.GetType().Name) + "}");
                // Lists the type names of the MonoBehaviours on the utility item's root object,
                // not on its children.
                Raw("utilityItem", () =>
                {
                    if (ch.UtilityItem == null) return "null";
                    var parts = new List<string>();
                    foreach (MonoBehaviour mb in ch.UtilityItem.GetComponents<MonoBehaviour>())
                        if (mb != null) parts.Add(JsonW.Quote(mb.GetType().Name));
                    return "{\"name\":" + JsonW.Quote(ch.UtilityItem.name) + ",\"components\":[" + string.Join(",", parts) + "]}";
                });
                Raw("deadPartPrefab", () => JsonW.Quote(ch.DeadPartPrefab != null ? ch.DeadPartPrefab.name : null));
                Raw("skillTree", () => JsonW.Quote(ch.SkillTree != null ? ch.SkillTree.name : null));
                // A null list counts as zero.
                Raw("quips", () => { int n = ch.Quips?.Count ?? 0; return n.ToString(); });
                Raw("defaultEmotes", () => { int n = ch.DefaultEmotes?.Count ?? 0; return n.ToString(); });
            }

            /// <summary>Instantiate a prefab copy under the parked holder (inactive until the clones are stripped) and capture its transform hierarchy.</summary>
            private ModelCtx Clone(CharCtx ctx, GameObject prefab, string id, string note, string source)
            {
                // A missing prefab is noted and leaves the model slot null, so later steps skip
                // it.
                if (prefab == null) { ctx.dump.notes.Add(id + ": no prefab"); return null; }
                // worldPositionStays is false, so the copy keeps the prefab's local values under
                // the parked holder.
                GameObject go = UnityEngine.Object.Instantiate(prefab, ctx.holder.transform, false);
                go.name = prefab.name;
                ModelCtx mc = Capture(ctx, go, id, "instance", source, note);
                // Only instantiated copies are marked sampled. MeshStep's bake fallback checks
                // this flag, so prefab-asset models never get baked.
                mc.model.sampled = true;
                return mc;
            }

            /// <summary>
            /// Records a hierarchy as a model: transforms, renderers with bones and bind poses,
            /// materials and Animator facts. The model is added to the character's lists.
            /// </summary>
            private ModelCtx Capture(CharCtx ctx, GameObject root, string id, string kind, string source, string note)
            {
                var mc = new ModelCtx { root = root };
                // Makes the id file-safe (at most 48 characters) and unique among this character's
                // models. The id is also the model's folder name.
                id = CharDumpFormat.Unique(CharDumpFormat.SafeName(id, 48), ctx.modelIds, 48);
                var model = new DumpModel { id = id, kind = kind, source = source, folder = id, note = note };
                mc.model = model;
                var index = new Dictionary<Transform, int>();

                // Depth-first pre-order walk, so a parent's index is always lower than its
                // children's. Example: root 0, its first child 1, that child's child 2, the root's
                // second child 3 with parent 0.
                void Walk(Transform t, int parent, string path)
                {
                    // The index this transform gets in ts and model.transforms.
                    int mine = mc.ts.Count;
                    index[t] = mine;
                    mc.ts.Add(t);
                    var dt = new DumpTransform
                    {
                        name = t.name,
                        parent = parent,
                        path = path,
                        lp = KatanaCharacterDump.V(t.localPosition),
                        lr = KatanaCharacterDump.Q(t.localRotation),
                        ls = KatanaCharacterDump.V(t.localScale),
                        active = t.gameObject.activeSelf,
                    };
                    // component type names (Transform left out, at most 16)
                    try
                    {
                        // At most 16 component type names per transform; a missing script is
                        // recorded as "(missing script)".
                        var comps = new List<string>();
                        foreach (Component cp in t.GetComponents<Component>())
                        {
                            if (cp == null) { comps.Add("(missing script)"); continue; }
                            if (cp is Transform) continue;
                            comps.Add(cp.GetType().Name);
                            if (comps.Count >= 16) break;
                        }
                        dt.components = comps.ToArray();
                    }
                    catch { }
                    model.transforms.Add(dt);
                    for (int c = 0; c < t.childCount; c++)
                    {
                        Transform ch = t.GetChild(c);
                        Walk(ch, mine, path + "/" + ch.name);
                    }
                }
                // The root's path is its own name; every child path extends it with "/name".
                Walk(root.transform, -1, root.name);
                // Runs before anything reads a transform's uname; the refs and clip tracks use it
                // later.
                CharDumpFormat.AssignUniqueNames(model.transforms);
                // Fills the per-transform matrices that the renderer loop copies into meshToModel,
                // so this call must come first.
                CharDumpMath.ComputeModelMatrices(model.transforms);

                // Snapshot of the captured local TRS, used to restore the pose and to detect which
                // transforms a clip moves.
                mc.rest = new float[mc.ts.Count * 10];
                for (int i = 0; i < mc.ts.Count; i++)
                {
                    DumpTransform dt = model.transforms[i];
                    Array.Copy(dt.lp, 0, mc.rest, i * 10, 3);
                    Array.Copy(dt.lr, 0, mc.rest, i * 10 + 3, 4);
                    Array.Copy(dt.ls, 0, mc.rest, i * 10 + 7, 3);
                }

                var fileNames = new HashSet<string>();
                // Includes inactive objects, so hidden parts of the model are exported too.
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                {
                    try
                    {
                        // Only renderers whose transform was indexed by Walk are exported.
                        if (r == null || !index.TryGetValue(r.transform, out int tIdx)) continue;
                        Mesh mesh = null;
                        var dr = new DumpRenderer { name = r.name, transform = tIdx, enabled = r.enabled };
                        if (r is SkinnedMeshRenderer smr)
                        {
                            mesh = smr.sharedMesh;
                            dr.kind = "skinned";
                            Transform[] bones = smr.bones;
                            // A renderer without a bones array gets an empty list.
                            dr.bones = new int[bones != null ? bones.Length : 0];
                            for (int i = 0; i < dr.bones.Length; i++)
                            {
                                // A bone that is null or lies outside this hierarchy becomes -1.
                                // Every bone found is flagged, and the rig signature counts these
                                // flags.
                                dr.bones[i] = bones[i] != null && index.TryGetValue(bones[i], out int bi) ? bi : -1;
                                if (dr.bones[i] >= 0) model.transforms[dr.bones[i]].isBone = true;
                            }
                            // rootBone keeps its default when it is unset or lies outside the
                            // hierarchy.
                            if (smr.rootBone != null && index.TryGetValue(smr.rootBone, out int rb)) dr.rootBone = rb;
                            if (mesh != null)
                            {
                                // One flattened 4×4 matrix per bind pose, in the order of
                                // mesh.bindposes.
                                Matrix4x4[] bp = mesh.bindposes;
                                dr.bindposes = new float[bp.Length][];
                                for (int i = 0; i < bp.Length; i++) dr.bindposes[i] = KatanaCharacterDump.M(bp[i]);
                            }
                            mc.smrs[dr] = smr;
                        }
                        else if (r is MeshRenderer)
                        {
                            var mf = r.GetComponent<MeshFilter>();
                            mesh = mf != null ? mf.sharedMesh : null;
                            dr.kind = "rigid";
                        }
                        else continue;
                        // The renderer transform's matrix from ComputeModelMatrices; a later bake
                        // may replace it.
                        dr.meshToModel = model.transforms[tIdx].wm;
                        // File names are unique within one model, so renderers with the same name
                        // do not overwrite each other's files.
                        dr.file = CharDumpFormat.Unique(CharDumpFormat.SafeName(r.name, 48), fileNames, 48);
                        FillMeshInfo(dr, mesh);
                        AddMaterials(ctx, dr, r.sharedMaterials);
                        // Only renderers with a mesh get written; the rest stay in the model
                        // record with "no mesh".
                        if (mesh != null) mc.meshes[dr] = mesh;
                        model.renderers.Add(dr);
                    }
                    catch (Exception e) { Fail(ctx, id + " renderer " + r?.name, e); }
                }

                try
                {
                    // Only an Animator on the root object is recorded. A failure here drops the
                    // animator info but keeps the model.
                    Animator anim = root.GetComponent<Animator>();
                    if (anim != null)
                    {
                        mc.animator = anim;
                        var clips = new List<string>();
                        RuntimeAnimatorController rac = anim.runtimeAnimatorController;
                        if (rac != null) foreach (AnimationClip c in rac.animationClips) if (c != null) clips.Add(JsonW.Quote(c.name));
                        model.info.Add(new KeyValuePair<string, string>("animator", "{\"avatar\":" + JsonW.Quote(anim.avatar != null ? anim.avatar.name : null)
                            + ",\"isHuman\":" + (anim.avatar != null && anim.avatar.isHuman ? "true" : "false")
                            + ",\"controller\":" + JsonW.Quote(rac != null ? rac.name : null)
                            + ",\"applyRootMotion\":" + (anim.applyRootMotion ? "true" : "false")
                            + ",\"controllerClips\":[" + string.Join(",", clips) + "]}"));
                    }
                }
                catch { }
                // The model is registered only after every renderer has been processed.
                ctx.dump.models.Add(model);
                ctx.models.Add(mc);
                return mc;
            }

            /// <summary>
            /// Mesh statistics only; the vertex data is read later in MeshStep.
            /// </summary>
            private static void FillMeshInfo(DumpRenderer dr, Mesh mesh)
            {
                if (mesh == null) { dr.note = "no mesh"; return; }
                dr.meshName = mesh.name;
                dr.readable = mesh.isReadable;
                dr.vertexCount = mesh.vertexCount;
                dr.subMeshCount = mesh.subMeshCount;
                long tris = 0;
                // Index counts are summed over all submeshes and divided by 3. Example: submeshes
                // with 300 and 600 indices give 300 triangles.
                for (int s = 0; s < mesh.subMeshCount; s++) { try { tris += mesh.GetIndexCount(s); } catch { } }
                dr.triCount = (int)(tris / 3);
                try { dr.blendShapes = mesh.blendShapeCount; } catch { }
                try { Bounds b = mesh.bounds; dr.boundsCenter = KatanaCharacterDump.V(b.center); dr.boundsSize = KatanaCharacterDump.V(b.size); } catch { }
            }

            /// <summary>
            /// A null slot keeps its position as -1, so slot order still matches the submesh order.
            /// </summary>
            private void AddMaterials(CharCtx ctx, DumpRenderer dr, Material[] mats)
            {
                if (mats == null) return;
                foreach (Material m in mats)
                {
                    if (m == null) { dr.materials.Add(-1); continue; }
                    // Materials are shared by reference across all models of the character, so a
                    // material used by both tp and fp is recorded once.
                    if (!ctx.matIndex.TryGetValue(m, out int mi))
                    {
                        mi = ctx.dump.materials.Count;
                        ctx.matIndex[m] = mi;
                        ctx.dump.materials.Add(CaptureMaterial(ctx, m));
                    }
                    dr.materials.Add(mi);
                }
            }

            /// <summary>
            /// Reads the shader's property list and records textures, colors, vectors and scalar
            /// values by property name.
            /// </summary>
            private DumpMaterial CaptureMaterial(CharCtx ctx, Material mat)
            {
                // The .mtl name is sanitized and unique within the character.
                var dm = new DumpMaterial { name = mat.name, mtlName = CharDumpFormat.Unique(CharDumpFormat.SafeName(mat.name, 48), ctx.matNames, 48) };
                try { dm.shader = mat.shader != null ? mat.shader.name : null; } catch { }
                try { dm.renderQueue = mat.renderQueue; } catch { }
                try { dm.keywords = mat.shaderKeywords; } catch { }
                Shader sh = mat.shader;
                // Without a shader there is no property list; only the name and header fields are
                // recorded.
                if (sh == null) return dm;
                int count = 0;
                // A shader that refuses to report its properties leaves count at 0, so the
                // material keeps its header fields only.
                try { count = sh.GetPropertyCount(); } catch { }
                for (int i = 0; i < count; i++)
                {
                    try
                    {
                        string p = sh.GetPropertyName(i);
                        switch (sh.GetPropertyType(i))
                        {
                            // A texture property without a texture is left out entirely.
                            case ShaderPropertyType.Texture:
                                Texture tex = mat.GetTexture(p);
                                if (tex == null) break;
                                var mt = new DumpMatTex { prop = p, texture = tex.name, w = tex.width, h = tex.height };
                                // The sRGB flag picks the read/write mode and the linear flag of
                                // the PNG in TextureStep.
                                try { mt.format = tex.graphicsFormat.ToString(); mt.srgb = UnityEngine.Experimental.Rendering.GraphicsFormatUtility.IsSRGBFormat(tex.graphicsFormat); } catch { }
                                // Only plain 2D textures are exported as PNG; cubemaps, arrays and
                                // render textures keep just their metadata.
                                if (tex is Texture2D && tex.dimension == TextureDimension.Tex2D)
                                {
                                    Texture k = tex;
                                    // A texture is registered once per character and only while
                                    // under MaxTexturesPerCharacter. Later new textures get no
                                    // index and no file.
                                    if (!ctx.texIndex.TryGetValue(k, out int ti) && ctx.texObjs.Count < KatanaCharacterDump.MaxTexturesPerCharacter)
                                    {
                                        ti = ctx.texObjs.Count;
                                        ctx.texIndex[k] = ti;
                                        ctx.texObjs.Add(tex);
                                        ctx.dump.textures.Add(new DumpTexture
                                        {
                                            name = tex.name, w = tex.width, h = tex.height, format = mt.format, srgb = mt.srgb,
                                            status = "pending",
                                            file = CharDumpFormat.Unique(CharDumpFormat.SafeName(tex.name, 56), ctx.texNames, 56) + ".png",
                                        });
                                    }
                                    // Links the property to the PNG whenever the texture has an
                                    // index, including one registered earlier by another material.
                                    if (ctx.texIndex.TryGetValue(k, out ti)) { mt.texIndex = ti; mt.file = ctx.dump.textures[ti].file; }
                                }
                                dm.textures.Add(mt);
                                break;
                            case ShaderPropertyType.Color:
                                dm.colors.Add(new KeyValuePair<string, float[]>(p, KatanaCharacterDump.C(mat.GetColor(p))));
                                break;
                            case ShaderPropertyType.Vector:
                                Vector4 v = mat.GetVector(p);
                                dm.vectors.Add(new KeyValuePair<string, float[]>(p, new[] { v.x, v.y, v.z, v.w }));
                                break;
                            // Every remaining property type is read with GetFloat.
                            default:
                                float f = mat.GetFloat(p);
                                dm.floats.Add(new KeyValuePair<string, float>(p, f));
                                break;
                        }
                    }
                    catch { }
                }
                return dm;
            }

            private void CaptureThirdPersonRefs(CharCtx ctx, ModelCtx m)
            {
                // Resolves a rig field to the copy's unique transform name. A transform outside
                // the copy, or null, is left out.
                void Ref(string role, Transform t) { int i = t != null ? m.ts.IndexOf(t) : -1; if (i >= 0) m.model.refs.Add(new KeyValuePair<string, string>(role, m.model.transforms[i].uname)); }
                ThirdPersonRig rig = m.root.GetComponent<ThirdPersonRig>();
                // Models without a ThirdPersonRig get no refs.
                if (rig == null) return;
                Ref("WeaponRootThirdPerson", rig.WeaponRootThirdPerson);
                Ref("ThirdPersonHead", rig.ThirdPersonHead);
                Ref("ThirdPersonWaist", rig.ThirdPersonWaist);
                Ref("ArmRotator", rig.ArmRotator);
                Ref("HeadBone", rig.HeadBone);
                // Depth 0 expands the rig component's own serialized fields.
                try { m.model.info.Add(new KeyValuePair<string, string>("rigComponent", KatanaCharacterDump.Ser(rig, 0))); } catch { }
                try
                {
                    var sr = new List<string>();
                    if (rig.SkinRenderers != null) foreach (Renderer r in rig.SkinRenderers) sr.Add(JsonW.Quote(r != null ? r.name : null));
                    // The inGameLocalPosition value is a fixed literal.
                    m.model.info.Add(new KeyValuePair<string, string>("thirdPersonRig", "{\"hatOffset\":" + KatanaCharacterDump.Raw(rig.HatOffset)
                        + ",\"hatRotation\":" + KatanaCharacterDump.Raw(rig.HatRotation)
                        + ",\"hatScaleOverride\":" + KatanaCharacterDump.Raw(rig.HatScaleOverride)
                        + ",\"skinRenderers\":[" + string.Join(",", sr) + "]"
                        + ",\"mainRendererIndex\":" + rig.MainRendererIndex
                        + ",\"lightRenderer\":" + JsonW.Quote(rig.LightRenderer != null ? rig.LightRenderer.name : null)
                        + ",\"lightRendererIndex\":" + rig.LightRendererIndex
                        + ",\"inGameLocalPosition\":[0,-1,0]}"));
                }
                catch { }
            }

            /// <summary>
            /// The first-person copy has no rig component to read, so the live local player's
            /// transforms are matched by name instead.
            /// </summary>
            private void CaptureFirstPersonRefs(CharCtx ctx, ModelCtx m)
            {
                var refs = new List<KeyValuePair<string, string>>();
                try
                {
                    // Without a local player or PlayerLook, the list stays empty and only the
                    // space note is added.
                    PlayerAnimation anim = Pigeon.Movement.Player.LocalPlayer != null ? Pigeon.Movement.Player.LocalPlayer.Animator : null;
                    if (anim != null)
                    {
                        if (anim.WeaponRoot != null) refs.Add(new KeyValuePair<string, string>("WeaponRoot", anim.WeaponRoot.name));
                        if (anim.MagRoot != null) refs.Add(new KeyValuePair<string, string>("MagRoot", anim.MagRoot.name));
                        if (anim.Mag1Root != null) refs.Add(new KeyValuePair<string, string>("Mag1Root", anim.Mag1Root.name));
                        if (anim.LeftHand != null) refs.Add(new KeyValuePair<string, string>("LeftHand", anim.LeftHand.name));
                    }
                    if (Pigeon.Movement.PlayerLook.Instance != null)
                    {
                        if (Pigeon.Movement.PlayerLook.Instance.HeadAnimation != null) refs.Add(new KeyValuePair<string, string>("HeadAnimation", Pigeon.Movement.PlayerLook.Instance.HeadAnimation.name));
                        if (Pigeon.Movement.PlayerLook.Instance.ArmsModelParent != null) refs.Add(new KeyValuePair<string, string>("ArmsModelParent", Pigeon.Movement.PlayerLook.Instance.ArmsModelParent.name));
                    }
                }
                catch { }
                // map the live player's transform names onto this copy's transforms
                foreach (KeyValuePair<string, string> rf in refs)
                {
                    // The first transform with that name in pre-order wins, so duplicate names
                    // resolve to the one nearest the top.
                    for (int i = 0; i < m.ts.Count; i++)
                    {
                        if (m.ts[i].name == rf.Value) { m.model.refs.Add(new KeyValuePair<string, string>(rf.Key, m.model.transforms[i].uname)); break; }
                    }
                }
                m.model.info.Add(new KeyValuePair<string, string>("space", JsonW.Quote("camera space: in game the model is parented to the player camera (+Z = view direction)")));
            }

            /// <summary>
            /// Queues one write step per renderer, inserted after the currently running step.
            /// </summary>
            private void AddMeshSteps(CharCtx ctx, ModelCtx m)
            {
                foreach (DumpRenderer dr in m.model.renderers)
                {
                    DumpRenderer rr = dr;
                    Add("[" + ctx.dump.index + "] mesh " + m.model.id + "/" + dr.name, ctx, () => { MeshStep(ctx, m, rr); return true; });
                }
            }

            /// <summary>
            /// Reads or bakes one renderer's mesh, writes its files and releases the vertex data.
            /// </summary>
            private void MeshStep(CharCtx ctx, ModelCtx m, DumpRenderer r)
            {
                // Renderers without a mesh had nothing registered in meshes and finish
                // immediately.
                if (!m.meshes.TryGetValue(r, out Mesh mesh) || mesh == null) return;
                // Once 1.5 GiB has been written in total, meshes are skipped with a note in their
                // place.
                if (totalBytes > 1610612736L) { r.note = "skipped: dump size cap"; return; }
                string source;
                // Skinned meshes are read with their skin data; source names the read path used
                // and err any problem.
                r.mesh = MeshReader.Read(mesh, r.kind == "skinned", out source, out string err);
                r.meshSource = source;
                if (err != null) r.note = err;

                // unreadable geometry (no Read/Write): bake the current pose so the mesh still exports as an OBJ
                if (r.mesh == null && r.kind == "skinned" && m.model.sampled && ctx.holder != null && m.smrs.TryGetValue(r, out SkinnedMeshRenderer smr) && smr != null)
                {
                    float[] mtm;
                    // Bakes relative to the holder. The baked vertices already carry the pose, so
                    // meshToModel is replaced with the matrix the bake returns and kind becomes
                    // "baked".
                    r.mesh = MeshReader.Bake(smr, ctx.holder.transform, out mtm);
                    if (r.mesh != null)
                    {
                        r.meshSource = "bake";
                        r.kind = "baked";
                        r.meshToModel = mtm;
                        r.note = (r.note != null ? r.note + "; " : "") + "vertex data unreadable: rest-pose bake only, no weights";
                    }
                }
                if (r.mesh == null) return;

                // A skinned mesh without bind poses is still written, with a note.
                if (r.kind == "skinned")
                {
                    if (r.bindposes == null || r.bindposes.Length == 0) r.note = (r.note != null ? r.note + "; " : "") + "no bind poses";
                }
                // The byte count returned is added to the totals that drive the size cap.
                long put = CharDumpFormat.WriteRendererFiles(Path.Combine(ctx.dir, m.model.folder), ctx.dump, m.model, r, ctx.dump.notes);
                Count(ctx, put);
                // Drops the vertex data right after writing so only one mesh is held at a time.
                r.mesh = null;
            }

            /// <summary>
            /// Exports the utility item and any prefabs or meshes found one field deep in the
            /// default upgrade and the utility item's scripts.
            /// </summary>
            private void CaptureAbilities(CharCtx ctx)
            {
                Character ch = ctx.character;
                var prefabs = new List<KeyValuePair<string, GameObject>>();
                var meshes = new List<KeyValuePair<string, Mesh>>();
                var seen = new HashSet<UnityEngine.Object>();

                // Only one field level is scanned: GameObjects, components other than Transform,
                // and single meshes or mesh arrays. Nothing is followed further.
                void Scan(object o, string path)
                {
                    if (o == null) return;
                    foreach (FieldInfo f in SerializedFields(o.GetType()))
                    {
                        object v;
                        try { v = f.GetValue(o); } catch { continue; }
                        string p = path + "." + CleanName(f.Name);
                        if (v is GameObject go) AddPrefab(p, go);
                        else if (v is Component cp && !(cp is Transform)) AddPrefab(p, cp.gameObject);
                        else if (v is Mesh m) meshes.Add(new KeyValuePair<string, Mesh>(p, m));
                        else if (v is Mesh[] ms) for (int i = 0; i < ms.Length; i++) if (ms[i] != null) meshes.Add(new KeyValuePair<string, Mesh>(p + "[" + i + "]", ms[i]));
                    }
                }
                void AddPrefab(string path, GameObject go)
                {
                    // Skips nulls, duplicates, and anything after the list has passed
                    // MaxExtraPrefabs.
                    if (go == null || prefabs.Count > KatanaCharacterDump.MaxExtraPrefabs || !seen.Add(go)) return;
                    // Parts of the utility item are already covered by exporting the whole item.
                    if (ch.UtilityItem != null && go.transform.IsChildOf(ch.UtilityItem.transform)) return; // already dumped
                    // A prefab asset has no valid scene, so a valid scene means a live object.
                    if (go.scene.IsValid()) return; // a live scene object, not an asset
                    // Prefabs without any MeshFilter or SkinnedMeshRenderer have nothing to
                    // export.
                    if (go.GetComponentsInChildren<MeshFilter>(true).Length == 0 && go.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length == 0) return;
                    prefabs.Add(new KeyValuePair<string, GameObject>(path, go));
                }

                // The utility item goes first and bypasses the AddPrefab filters. Marking it as
                // seen keeps Scan from adding it again.
                if (ch.UtilityItem != null) { prefabs.Add(new KeyValuePair<string, GameObject>("Character.UtilityItem", ch.UtilityItem)); seen.Add(ch.UtilityItem); }
                if (ch.DefaultUpgrade != null) Scan(ch.DefaultUpgrade, "Character.DefaultUpgrade(" + ch.DefaultUpgrade.GetType().Name + ")");
                if (ch.UtilityItem != null)
                    foreach (MonoBehaviour mb in ch.UtilityItem.GetComponentsInChildren<MonoBehaviour>(true))
                        if (mb != null) Scan(mb, "Character.UtilityItem/" + mb.name + "(" + mb.GetType().Name + ")");

                foreach (KeyValuePair<string, GameObject> pr in prefabs)
                {
                    try
                    {
                        // The prefab asset is captured directly, not instantiated. It is not
                        // marked sampled, so no bake fallback applies and clips never play on it.
                        ModelCtx mc = Capture(ctx, pr.Value, "ability_" + pr.Value.name, "prefab", pr.Key,
                            "movement/utility prefab, read from the asset (not instantiated)");
                        AddMeshSteps(ctx, mc);
                    }
                    catch (Exception e) { Fail(ctx, "ability " + pr.Value.name, e); }
                }
                // All loose meshes go into one model with each mesh at the origin.
                if (meshes.Count > 0) CaptureLooseMeshes(ctx, meshes, "ability_meshes", "meshes referenced by the movement upgrade / utility gear fields (each at the origin)");
            }

            /// <summary>
            /// Builds a model from the menu preview entries. Each preview gets its own transform
            /// under one root, and the mesh steps are queued.
            /// </summary>
            private void CapturePreviews(CharCtx ctx)
            {
                Character ch = ctx.character;
                MeshPreview[] prvs = ch.ThirdPersonMeshPreviews;
                // No previews means no model is created.
                if (prvs == null || prvs.Length == 0) return;
                var model = new DumpModel { id = CharDumpFormat.Unique("preview", ctx.modelIds, 48), kind = "previews", source = "Character.thirdPersonMeshPreviews", note = "menu preview meshes with their Position/Rotation/Scale" };
                model.folder = model.id;
                var mc = new ModelCtx { model = model };
                // one root holder so the meshes can all be children of the model
                model.transforms.Add(new DumpTransform { name = "previews", parent = -1, path = "previews" });
                var fileNames = new HashSet<string>();
                for (int i = 0; i < prvs.Length; i++)
                {
                    MeshPreview pr = prvs[i];
                    if (pr.Mesh == null) continue;
                    // A zero scale is treated as 1. Example: Scale 0 gives ls [1,1,1], Scale 2
                    // gives [2,2,2].
                    float sc = pr.Scale == 0f ? 1f : pr.Scale;
                    Quaternion rot = pr.Rotation;
                    // An all-zero quaternion is not a valid rotation, so identity is used in its
                    // place.
                    if (rot.x == 0f && rot.y == 0f && rot.z == 0f && rot.w == 0f) rot = Quaternion.identity;
                    int tIdx = model.transforms.Count;
                    // Every preview transform is a direct child of root index 0.
                    var dt = new DumpTransform { name = "preview_" + i + "_" + pr.Mesh.name, parent = 0, path = "previews/" + i,
                        lp = KatanaCharacterDump.V(pr.Position), lr = KatanaCharacterDump.Q(rot), ls = new[] { sc, sc, sc } };
                    model.transforms.Add(dt);
                    var dr = new DumpRenderer { name = dt.name, kind = "rigid", transform = tIdx };
                    dr.file = CharDumpFormat.Unique(CharDumpFormat.SafeName(dt.name, 48), fileNames, 48);
                    FillMeshInfo(dr, pr.Mesh);
                    // Override materials take priority; otherwise the referenced renderer's shared
                    // materials are used.
                    if (pr.OverrideMaterials != null && pr.OverrideMaterials.Count > 0) AddMaterials(ctx, dr, pr.OverrideMaterials.ToArray());
                    else if (pr.Renderer != null) AddMaterials(ctx, dr, pr.Renderer.sharedMaterials);
                    mc.meshes[dr] = pr.Mesh;
                    model.renderers.Add(dr);
                }
                // Unique names and matrices are computed once all transforms exist; meshToModel is
                // filled afterwards from those matrices.
                CharDumpFormat.AssignUniqueNames(model.transforms);
                CharDumpMath.ComputeModelMatrices(model.transforms);
                foreach (DumpRenderer dr in model.renderers) dr.meshToModel = model.transforms[dr.transform].wm;
                ctx.dump.models.Add(model);
                ctx.models.Add(mc);
                // The mesh steps run right after this previews step and before the textures step.
                AddMeshSteps(ctx, mc);
            }

            /// <summary>
            /// Bundles loose meshes into one model under a single root transform, each mesh at the
            /// origin.
            /// </summary>
            private void CaptureLooseMeshes(CharCtx ctx, List<KeyValuePair<string, Mesh>> meshes, string id, string note)
            {
                var model = new DumpModel { id = CharDumpFormat.Unique(id, ctx.modelIds, 48), kind = "meshes", source = "fields", note = note };
                model.folder = model.id;
                var mc = new ModelCtx { model = model };
                model.transforms.Add(new DumpTransform { name = id, parent = -1, path = id });
                var fileNames = new HashSet<string>();
                var seen = new HashSet<UnityEngine.Object>();
                foreach (KeyValuePair<string, Mesh> pr in meshes)
                {
                    // Duplicates are skipped and at most 16 meshes are taken; the rest are
                    // ignored.
                    if (pr.Value == null || !seen.Add(pr.Value) || model.renderers.Count >= 16) continue;
                    int tIdx = model.transforms.Count;
                    var dt = new DumpTransform { name = pr.Value.name, parent = 0, path = pr.Key };
                    model.transforms.Add(dt);
                    // The note keeps the field path where the mesh was found.
                    var dr = new DumpRenderer { name = pr.Value.name, kind = "rigid", transform = tIdx, note = pr.Key };
                    dr.file = CharDumpFormat.Unique(CharDumpFormat.SafeName(pr.Value.name, 48), fileNames, 48);
                    FillMeshInfo(dr, pr.Value);
                    mc.meshes[dr] = pr.Value;
                    model.renderers.Add(dr);
                }
                // When every mesh was null or a duplicate, no model is registered.
                if (model.renderers.Count == 0) return;
                CharDumpFormat.AssignUniqueNames(model.transforms);
                CharDumpMath.ComputeModelMatrices(model.transforms);
                foreach (DumpRenderer dr in model.renderers) dr.meshToModel = model.transforms[dr.transform].wm;
                ctx.dump.models.Add(model);
                ctx.models.Add(mc);
                AddMeshSteps(ctx, mc);
            }

            /// <summary>
            /// Runs after the ability and preview steps, so texObjs already holds the textures of
            /// every material captured for this character.
            /// </summary>
            private void AddTextureSteps(CharCtx ctx)
            {
                for (int i = 0; i < ctx.texObjs.Count; i++)
                {
                    // Copies the index so each queued closure exports its own texture.
                    int ti = i;
                    Add("[" + ctx.dump.index + "] texture " + ctx.dump.textures[i].name, ctx, () => { TextureStep(ctx, ti); return true; });
                }
            }

            /// <summary>
            /// Copies one texture to PNG through a temporary RenderTexture, so compressed or
            /// non-readable source textures can still be read back.
            /// </summary>
            private void TextureStep(CharCtx ctx, int i)
            {
                DumpTexture dt = ctx.dump.textures[i];
                Texture tex = ctx.texObjs[i];
                // Unity's overloaded == catches textures destroyed since they were registered.
                if (tex == null) { dt.status = "destroyed"; return; }
                if (totalBytes > 1610612736L) { dt.status = "skipped: dump size cap"; return; }
                int w = tex.width, h = tex.height;
                // Scales the longest side down to at most 2048 and never scales up. Example:
                // 4096×1024 gives s = 0.5, so 2048×512; 512×512 gives s = 1.
                float s = Mathf.Min(1f, 2048f / Mathf.Max(1, Mathf.Max(w, h)));
                int ow = Mathf.Max(1, Mathf.RoundToInt(w * s)), oh = Mathf.Max(1, Mathf.RoundToInt(h * s));
                // In linear projects the render texture uses the texture's own sRGB flag, so
                // colors are not converted twice; otherwise the default mode is used.
                RenderTextureReadWrite rw = QualitySettings.activeColorSpace == ColorSpace.Linear
                    ? (dt.srgb ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear)
                    : RenderTextureReadWrite.Default;
                RenderTexture rt = RenderTexture.GetTemporary(ow, oh, 0, RenderTextureFormat.ARGB32, rw);
                // The previously active render texture is restored in finally, so other rendering
                // is not left pointed at the temporary.
                RenderTexture prev = RenderTexture.active;
                Texture2D dst = null;
                try
                {
                    // Blit also does the resize when the output size differs from the source.
                    Graphics.Blit(tex, rt);
                    RenderTexture.active = rt;
                    // The last argument marks the texture as linear, the opposite of the sRGB
                    // flag.
                    dst = new Texture2D(ow, oh, TextureFormat.RGBA32, false, !dt.srgb);
                    // ReadPixels copies from the active render texture, which is why rt was made
                    // active first.
                    dst.ReadPixels(new Rect(0, 0, ow, oh), 0, 0, false);
                    dst.Apply(false, false);
                    byte[] png = dst.EncodeToPNG();
                    // A failed encode leaves the status set and no file; finally still releases
                    // the resources.
                    if (png == null || png.Length == 0) { dt.status = "encode failed"; return; }
                    string path = Path.Combine(ctx.dir, "textures", dt.file);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, png);
                    // The stored byte count is the PNG size, and it adds to the size cap.
                    dt.bytes = Count(ctx, png.Length);
                    dt.outW = ow;
                    dt.outH = oh;
                    dt.status = "ok";
                }
                finally
                {
                    // Cleanup happens on every path, including the early return after a failed
                    // encode.
                    RenderTexture.active = prev;
                    RenderTexture.ReleaseTemporary(rt);
                    if (dst != null) UnityEngine.Object.Destroy(dst);
                }
            }

            /// <summary>
            /// Turns the two parked clones into bare rigs for sampling. They are moved to the
            /// hidden layer, given an idle Animator, then activated and reset to rest.
            /// </summary>
            private void StripAndActivate(CharCtx ctx)
            {
                foreach (ModelCtx mc in new[] { ctx.tp, ctx.fp })
                {
                    if (mc == null || mc.root == null) continue;
                    // Scripts are removed while the holder is still inactive, before anything can
                    // run on activation.
                    Strip(mc.root);
                    // Every captured transform moves to the hidden layer; with no free layer
                    // found, layers stay as they were.
                    if (hiddenLayer >= 0)
                        foreach (Transform t in mc.ts) if (t != null) t.gameObject.layer = hiddenLayer;
                    Animator anim = mc.root.GetComponent<Animator>();
                    // Adds an Animator where the prefab had none, so the playable sampler can
                    // still be tried.
                    if (anim == null) anim = mc.root.AddComponent<Animator>();
                    mc.animator = anim;
                    // No controller, root motion or events; culling is AlwaysAnimate. The Animator
                    // stays disabled until a playable Sampler turns it on.
                    anim.runtimeAnimatorController = null;
                    anim.applyRootMotion = false;
                    anim.fireEvents = false;
                    anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    anim.enabled = false;
                }
                // Activating the holder is the first moment the copies are active.
                ctx.holder.SetActive(true);
                foreach (ModelCtx mc in new[] { ctx.tp, ctx.fp })
                    if (mc != null && mc.root != null) ResetRest(mc);
            }

            /// <summary>Remove every scripted gameplay component from a parked copy (their RPCs depend on the NetworkManager and their state must not be reused).</summary>
            private static void Strip(GameObject root)
            {
                // First pass: every MonoBehaviour, from the end of the list backwards. A single
                // failure is ignored so the rest still go.
                Component[] all = root.GetComponentsInChildren<Component>(true);
                for (int i = all.Length - 1; i >= 0; i--)
                {
                    if (all[i] is MonoBehaviour mb && mb != null) { try { UnityEngine.Object.DestroyImmediate(mb); } catch { } }
                }
                // Second pass over a fresh list: every remaining component except Transform, the
                // mesh renderers, MeshFilter and Animator.
                all = root.GetComponentsInChildren<Component>(true);
                for (int i = all.Length - 1; i >= 0; i--)
                {
                    Component c = all[i];
                    if (c == null || c is Transform || c is SkinnedMeshRenderer || c is MeshRenderer || c is MeshFilter || c is Animator) continue;
                    try { UnityEngine.Object.DestroyImmediate(c); } catch { }
                }
                // the dumper never draws anything off these copies: no skin updates, no culling tests (GC / CPU)
                foreach (Component c in root.GetComponentsInChildren<Component>(true))
                {
                    // Third pass: renderers are forced off and disabled, and any other Behaviour
                    // except the Animator is disabled.
                    if (c == null) continue;
                    try
                    {
                        if (c is Renderer rend)
                        {
                            rend.forceRenderingOff = true;
                            rend.enabled = false;
                            if (rend is SkinnedMeshRenderer smr) smr.updateWhenOffscreen = false;
                        }
                        else if (c is Behaviour b && !(c is Animator)) b.enabled = false;
                    }
                    catch { }
                }
            }

            /// <summary>
            /// Writes the 10-float rest snapshot back onto every live transform. Transforms
            /// destroyed in the meantime are skipped.
            /// </summary>
            private static void ResetRest(ModelCtx m)
            {
                float[] rest = m.rest;
                for (int i = 0; i < m.ts.Count; i++)
                {
                    Transform t = m.ts[i];
                    if (t == null) continue;
                    int o = i * 10;
                    t.localPosition = new Vector3(rest[o], rest[o + 1], rest[o + 2]);
                    t.localRotation = new Quaternion(rest[o + 3], rest[o + 4], rest[o + 5], rest[o + 6]);
                    t.localScale = new Vector3(rest[o + 7], rest[o + 8], rest[o + 9]);
                }
            }

            /// <summary>Local TRS of a model as a 10·n float array (sampled per frame for animation tracks).</summary>
            private static void Read(ModelCtx m, float[] dst, int offset)
            {
                // Writes the pose of transform i to dst[offset + i*10], in the same layout as
                // rest.
                for (int i = 0; i < m.ts.Count; i++)
                {
                    int o = offset + i * 10;
                    Transform t = m.ts[i];
                    // A destroyed transform reports its rest values, so the frame still has full
                    // width.
                    if (t == null) { Array.Copy(m.rest, i * 10, dst, o, 10); continue; }
                    Vector3 p = t.localPosition;
                    Quaternion r = t.localRotation;
                    Vector3 s = t.localScale;
                    dst[o] = p.x; dst[o + 1] = p.y; dst[o + 2] = p.z;
                    dst[o + 3] = r.x; dst[o + 4] = r.y; dst[o + 5] = r.z; dst[o + 6] = r.w;
                    dst[o + 7] = s.x; dst[o + 8] = s.y; dst[o + 9] = s.z;
                }
            }

            /// <summary>
            /// Counts the transforms whose current pose differs from rest; Probe uses this to
            /// choose a model and sampler.
            /// </summary>
            private static int CountMoved(ModelCtx m, float[] cur)
            {
                int moved = 0;
                for (int i = 0; i < m.ts.Count; i++)
                {
                    int o = i * 10;
                    bool mv = false;
                    // Position and scale count as moved when any component differs by more than
                    // 1e-4.
                    for (int k = 0; k < 3; k++) if (Mathf.Abs(cur[o + k] - m.rest[o + k]) > 1e-4f) { mv = true; break; }
                    if (!mv) for (int k = 7; k < 10; k++) if (Mathf.Abs(cur[o + k] - m.rest[o + k]) > 1e-4f) { mv = true; break; }
                    if (!mv)
                    {
                        // Rotations are compared by |dot|: q and -q are the same rotation and give
                        // |d| = 1. A difference above 1e-6 from 1 counts as moved.
                        float d = cur[o + 3] * m.rest[o + 3] + cur[o + 4] * m.rest[o + 4] + cur[o + 5] * m.rest[o + 5] + cur[o + 6] * m.rest[o + 6];
                        if (1f - Mathf.Abs(d) > 1e-6f) mv = true;
                    }
                    if (mv) moved++;
                }
                return moved;
            }

            // ------------------------------------------------------------- animation clips

            /// <summary>Walks every known animation root of the character and queues one ClipJob per distinct AnimationClip asset.</summary>
            private void CollectClips(CharCtx ctx)
            {
                // The character's roster index; it selects this character's entry in each gun's
                // per-character data.
                Character ch = ctx.character;
                int idx = ctx.dump.index;
                // One walker serves every root below, so its seen set stops an asset that is
                // reachable from several roots from being visited twice.
                var walker = new ClipWalker(ctx.character, (clip, src, hint) => AddClip(ctx, clip, src, hint));
                // The third element is the default model hint ("tp", "fp" or null). HintFrom may
                // override it from the path.
                walker.Walk(ch.ThirdPersonAnimationSet, "Character.ThirdPersonAnimationSet", "tp", 0);
                walker.Walk(ch.ThirdPersonCrouchAnimationSet, "Character.ThirdPersonCrouchAnimationSet", "tp", 0);
                walker.Walk(ch.MeleeAnimationFirstPerson, "Character.MeleeAnimationFirstPerson", "fp", 0);
                walker.Walk(ch.MeleeAnimationThirdPerson, "Character.MeleeAnimationThirdPerson", "tp", 0);
                // Quips and emotes get no default hint; Probe then tries tp before fp.
                walker.Walk(ch.Quips, "Character.Quips", null, 0);
                walker.Walk(ch.DefaultEmotes, "Character.DefaultEmotes", null, 0);
                if (ch.DefaultUpgrade != null) walker.Walk(ch.DefaultUpgrade, "Character.DefaultUpgrade(" + ch.DefaultUpgrade.GetType().Name + ")", null, 0);
                if (ch.UtilityItem != null)
                    foreach (MonoBehaviour mb in ch.UtilityItem.GetComponentsInChildren<MonoBehaviour>(true))
                        if (mb != null) walker.Walk(mb, "Character.UtilityItem/" + mb.name + "(" + mb.GetType().Name + ")", null, 0);

                // the prefab Animators' controllers and the prefab scripts
                foreach (ModelCtx mc in new[] { ctx.tp, ctx.fp })
                {
                    if (mc == null) continue;
                    try
                    {
                        // The original prefabs are searched, not the stripped copies, whose
                        // controllers and scripts have been removed.
                        GameObject prefab = mc == ctx.tp ? ch.ThirdPersonModel : ch.FirstPersonModel;
                        foreach (Animator an in prefab.GetComponentsInChildren<Animator>(true))
                        {
                            RuntimeAnimatorController rac = an.runtimeAnimatorController;
                            if (rac == null) continue;
                            // Clips from prefab controllers are hinted to the model they came
                            // from.
                            foreach (AnimationClip clip in rac.animationClips) AddClip(ctx, clip, new DumpKeySource { source = mc.model.id + " prefab Animator '" + an.name + "' controller '" + rac.name + "'", role = "controller" }, mc.model.id);
                        }
                        foreach (MonoBehaviour mb in prefab.GetComponentsInChildren<MonoBehaviour>(true))
                            if (mb != null) walker.Walk(mb, mc.model.id + " prefab/" + mb.name + "(" + mb.GetType().Name + ")", mc.model.id, 0);
                    }
                    catch (Exception e) { Fail(ctx, "prefab clips", e); }
                }

                // the shared PlayerAnimation sets
                try
                {
                    // The shared sets are private fields, read by name. A field that does not
                    // exist gives null, which Walk ignores.
                    PlayerAnimation pa = Pigeon.Movement.Player.LocalPlayer != null ? Pigeon.Movement.Player.LocalPlayer.Animator : null;
                    if (pa != null)
                    {
                        foreach (string n in new[] { "defaultAnimationSet", "defaultAimAnimationSet" })
                            walker.Walk(AccessTools.Field(typeof(PlayerAnimation), n)?.GetValue(pa), "PlayerAnimation." + n + " (shared)", "fp", 0);
                        foreach (string n in new[] { "defaultAnimationSetThirdPerson", "defaultAnimationSetThirdPersonLayer1", "defaultThirdPersonClip" })
                            walker.Walk(AccessTools.Field(typeof(PlayerAnimation), n)?.GetValue(pa), "PlayerAnimation." + n + " (shared)", "tp", 0);
                        walker.Walk(AccessTools.Field(typeof(PlayerAnimation), "stow")?.GetValue(pa), "PlayerAnimation.stow (shared)", "fp", 0);
                    }
                    else ctx.dump.notes.Add("no local player yet: the shared PlayerAnimation sets were not exported (run the dump in the hub to get them)");
                }
                catch (Exception e) { Fail(ctx, "shared sets", e); }

                // the sit animations (CharacterAnimationKey assets) and anything assigned to the characters' guns
                try
                {
                    // Every loaded CharacterAnimationKey is walked. Through GetKey, the walker
                    // only follows this character's entry.
                    foreach (CharacterAnimationKey ck in LoadedAssets<CharacterAnimationKey>())
                        walker.Walk(ck, "CharacterAnimationKey", "tp", 0);
                }
                catch (Exception e) { Fail(ctx, "sit keys", e); }
                try
                {
                    // Gun.thirdPersonData is indexed by character
                    FieldInfo tpd = AccessTools.Field(typeof(Gun), "thirdPersonData");
                    // Element idx is walked at depth 1, so a plain Unity object stored there is
                    // not expanded, only wrappers such as animation sets.
                    if (tpd != null && Global.Instance.AllGear != null)
                        foreach (IUpgradable up in Global.Instance.AllGear)
                        {
                            if (!(up is Gun g) || g == null) continue;
                            Array arr = tpd.GetValue(g) as Array;
                            if (arr != null && idx < arr.Length)
                                walker.Walk(arr.GetValue(idx), "gear '" + g.name + "' Gun.thirdPersonData[" + idx + "]", "tp", 1);
                        }
                }
                catch (Exception e) { Fail(ctx, "gun third-person sets", e); }

                // One sampling step per distinct clip, in discovery order, all queued ahead of the
                // character's finish step.
                foreach (AnimationClip clip in ctx.clipObjs)
                {
                    AnimationClip c = clip;
                    DumpClip dc = ctx.clipById[c];
                    // Kept in the closure, so the same ClipJob survives the repeated calls while
                    // the step keeps returning false.
                    ClipJob job = null;
                    Add("[" + idx + "] clip " + clip.name, ctx, () =>
                    {
                        try
                        {
                            // If Run throws, the sampler is disposed and the exception rethrown.
                            // Step then records the failure and moves on with the copy back at
                            // rest.
                            if (job == null) job = new ClipJob(this, ctx, c, dc);
                            bool done = job.Run();
                            if (done) job.Dispose();
                            return done;
                        }
                        catch { job?.Dispose(); throw; }
                    });
                }
            }

            /// <summary>
            /// Registers a clip once per character and attaches every place it was found as a
            /// source.
            /// </summary>
            private void AddClip(CharCtx ctx, AnimationClip clip, DumpKeySource src, string hint = null)
            {
                if (clip == null) return;
                AnimationClip key = clip;
                if (!ctx.clipById.TryGetValue(key, out DumpClip dc))
                {
                    // Past the clip cap a new clip is dropped entirely, including this source.
                    if (ctx.clipObjs.Count >= KatanaCharacterDump.MaxClipsPerCharacter) return;
                    dc = new DumpClip { name = clip.name, hint = hint };
                    try
                    {
                        dc.length = clip.length;
                        dc.frameRate = clip.frameRate;
                        dc.wrapMode = clip.wrapMode.ToString();
                        dc.legacy = clip.legacy;
                        dc.human = clip.humanMotion;
                        dc.looping = clip.isLooping;
                        dc.empty = clip.empty;
                        dc.genericRoot = clip.hasGenericRootTransform;
                        dc.motionCurves = clip.hasMotionCurves;
                        dc.rootCurves = clip.hasRootCurves;
                        // The clip counts as having root motion if it has either motion curves or
                        // root curves.
                        dc.rootMotion = dc.motionCurves || dc.rootCurves;
                        Bounds b = clip.localBounds;
                        dc.boundsCenter = KatanaCharacterDump.V(b.center);
                        dc.boundsSize = KatanaCharacterDump.V(b.size);
                        foreach (AnimationEvent ev in clip.events)
                            dc.events.Add(new DumpEvent { time = ev.time, function = ev.functionName, str = ev.stringParameter, f = ev.floatParameter, i = ev.intParameter, obj = ev.objectReferenceParameter != null ? ev.objectReferenceParameter.name : null });
                    }
                    catch (Exception e) { dc.error = "metadata: " + e.Message; }
                    ctx.clipById[key] = dc;
                    ctx.clipObjs.Add(clip);
                    ctx.dump.clips.Add(dc);
                }
                // The first non-null hint sticks; later sources cannot change it.
                if (dc.hint == null && hint != null) dc.hint = hint;
                // At most 32 sources are stored per clip.
                if (dc.sources.Count < 32) dc.sources.Add(src);
            }

            // ------------------------------------------------------------- animation sampling (per frame, pooled models)

            /// <summary>Evaluates one clip on a parked copy, either with <see cref="AnimationClip.SampleAnimation"/> or through a manual PlayableGraph.</summary>
            private sealed class Sampler : IDisposable
            {
                /// <summary>
                /// The parked copy this sampler poses.
                /// </summary>
                private readonly ModelCtx m;
                private readonly AnimationClip clip;
                /// <summary>
                /// True for a PlayableGraph on the copy's Animator, false for
                /// AnimationClip.SampleAnimation on the root.
                /// </summary>
                public readonly bool playable;
                private PlayableGraph graph;
                private AnimationClipPlayable cp;

                /// <summary>
                /// A playable sampler enables the Animator and builds a manually updated graph.
                /// Dispose must be called to destroy it and disable the Animator again.
                /// </summary>
                public Sampler(ModelCtx m, AnimationClip clip, bool playable)
                {
                    this.m = m;
                    this.clip = clip;
                    this.playable = playable;
                    if (playable)
                    {
                        if (m.animator == null) throw new InvalidOperationException("no Animator for the playable sampler");
                        m.animator.enabled = true; // the parked copies keep their Animator disabled
                        graph = PlayableGraph.Create("KatanaCharDump");
                        // Manual update mode: the graph only advances when Evaluate is called.
                        graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
                        var output = AnimationPlayableOutput.Create(graph, "dump", m.animator);
                        cp = AnimationClipPlayable.Create(graph, clip);
                        // Foot IK is turned off, so the sampled pose is the clip alone.
                        cp.SetApplyFootIK(false);
                        output.SetSourcePlayable(cp);
                        graph.Play();
                    }
                }

                /// <summary>
                /// Poses the copy at clip time t, starting from rest, so channels left over from an
                /// earlier frame or clip do not leak in.
                /// </summary>
                public void Sample(float t)
                {
                    // back to the rest pose first: channels (Animation) and properties (Animator) persist between frames
                    KatanaCharacterDump.Job.ResetRest(m);
                    if (playable)
                    {
                        cp.SetTime(t);
                        cp.SetTime(t);
                        // Evaluating with a zero delta applies the pose at the time just set
                        // without advancing it.
                        graph.Evaluate(0f);
                    }
                    else
                    {
                        // The non-playable path drives the root directly through the clip's
                        // bindings.
                        clip.SampleAnimation(m.root, t);
                    }
                }

                /// <summary>
                /// Each part runs under its own try, so one failure cannot leave the Animator
                /// enabled or the pose off rest.
                /// </summary>
                public void Dispose()
                {
                    try { if (playable && graph.IsValid()) graph.Destroy(); } catch { }
                    try { if (playable && m.animator != null) m.animator.enabled = false; } catch { } // leave the pooled copy in its rest state
                    try { KatanaCharacterDump.Job.ResetRest(m); } catch { }                          // the next clip starts from rest again
                }
            }

            /// <summary>Samples one clip frame by frame on the copy it moves most; SampleAnimation first, a PlayableGraph as fallback.</summary>
            private sealed class ClipJob : IDisposable
            {
                /// <summary>
                /// The owning job, for the byte totals and the size cap.
                /// </summary>
                private readonly Job job;
                private readonly CharCtx ctx;
                private readonly AnimationClip clip;
                private readonly DumpClip dc;
                /// <summary>
                /// The copy chosen by Probe; null until the first Run call.
                /// </summary>
                private ModelCtx m;
                private Sampler sampler;
                /// <summary>
                /// frames × transforms × 10 floats, filled frame by frame and freed in Finish.
                /// </summary>
                private float[] data;
                /// <summary>
                /// frame is the next frame to sample; frames is the total count at 30 fps.
                /// </summary>
                private int frame, frames;

                public ClipJob(Job job, CharCtx ctx, AnimationClip clip, DumpClip dc)
                {
                    this.job = job;
                    this.ctx = ctx;
                    this.clip = clip;
                    this.dc = dc;
                }

                /// <summary>
                /// The first call only probes and allocates. Later calls sample up to FramesPerStep
                /// frames each. Returns true when the clip is finished or cannot be sampled.
                /// </summary>
                public bool Run()
                {
                    if (sampler == null)
                    {
                        // Checked once, before probing; a clip that has started keeps sampling
                        // even if the total passes the cap meanwhile.
                        if (job.totalBytes > 1610612736L) { dc.error = "skipped: dump size cap"; return true; }
                        if (!Probe()) return true; // error recorded
                        // ceil(length × 30) + 1 frames, clamped to 1–1800. Example: 1.0 s gives 31
                        // frames, and 2.02 s gives ceil(60.6) + 1 = 62.
                        frames = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(0f, dc.length) * 30f) + 1, 1, 1800);
                        // Only reports clips longer than the cap. Example: a 70 s clip would need
                        // 2101 frames and is sampled only up to 1799/30 ≈ 60 s.
                        if (frames == 1800 && dc.length * 30f + 1f > frames)
                            ctx.dump.notes.Add("clip " + dc.name + ": " + dc.length.ToString("0.0") + " s sampled only up to " + ((frames - 1) / 30f).ToString("0") + " s (frame cap)");
                        // Example: 62 frames on a 150-transform copy allocate 62 × 150 × 10 =
                        // 93000 floats.
                        data = new float[frames * m.ts.Count * 10];
                        frame = 0;
                        // Returning false keeps the step at the cursor, so sampling starts on the
                        // next call.
                        return false;
                    }
                    // Samples at most FramesPerStep frames, then returns so the step loop can
                    // check the time budget.
                    int until = Math.Min(frames, frame + KatanaCharacterDump.FramesPerStep);
                    while (frame < until)
                    {
                        // The last frame time can pass the clip end and is clamped to length.
                        // Example: frame 61 of a 2.02 s clip would be 2.033 s and becomes 2.02 s.
                        float t = Mathf.Min(frame / 30f, dc.length);
                        sampler.Sample(t);
                        // Each frame's block starts at frame × transforms × 10.
                        Read(m, data, frame * m.ts.Count * 10);
                        frame++;
                    }
                    // Returns false until every frame has been sampled; the last call writes the
                    // file.
                    if (frame < frames) return false;
                    Finish();
                    return true;
                }

                /// <summary>Picks the parked copy (the hinted one first) and the sampler with which the clip moves the most transforms.</summary>
                private bool Probe()
                {
                    // Only the two parked clones are candidates; ability and preview models are
                    // never sampled.
                    var cands = new List<ModelCtx>();
                    foreach (ModelCtx mc in new[] { ctx.tp, ctx.fp }) if (mc != null && mc.root != null) cands.Add(mc);
                    if (cands.Count == 0) { dc.error = "no model to sample on"; return false; }
                    // Moves the model whose id equals the clip's hint to the front. Ties below
                    // then go to the hinted model, because only a strictly larger count replaces
                    // the best.
                    cands.Sort((a, b) => (((b.model.id == dc.hint) ? 1 : 0) - ((a.model.id == dc.hint) ? 1 : 0)));

                    // Scratch pose buffer, grown to the larger candidate.
                    float[] cur = new float[0];
                    ModelCtx best = null;
                    bool bestPlayable = false;
                    int bestMoved = 0;
                    // SampleAnimation is tried on every candidate first. The PlayableGraph pass
                    // runs only when no candidate moved under SampleAnimation.
                    foreach (bool playable in new[] { false, true })
                    {
                        if (playable && best != null) break;
                        foreach (ModelCtx mc in cands)
                        {
                            // The playable pass needs an Animator.
                            if (playable && mc.animator == null) continue;
                            int moved = 0;
                            try
                            {
                                using (var s = new Sampler(mc, clip, playable))
                                {
                                    if (cur.Length < mc.ts.Count * 10) cur = new float[mc.ts.Count * 10];
                                    // Probes at 0%, 33%, 67% and 100% of the clip length and keeps
                                    // the largest number of moved transforms.
                                    foreach (float t in new[] { 0f, 0.33f, 0.67f, 1f }) { s.Sample(t * Mathf.Max(0f, dc.length)); Read(mc, cur, 0); moved = Math.Max(moved, CountMoved(mc, cur)); }
                                }
                            }
                            catch (Exception e) { if (playable) dc.error = "playable sampler: " + e.Message; }
                            // A model that moves nothing is never chosen, so best stays null
                            // unless some sampler moved at least one transform.
                            if (moved > bestMoved) { best = mc; bestMoved = moved; bestPlayable = playable; }
                        }
                    }
                    // Keeps any earlier sampler error, appends the reason, and records the hinted
                    // model as the clip's model.
                    if (best == null)
                    {
                        dc.error = (dc.error != null ? dc.error + "; " : "") + "the clip moves no transform of the tp/fp models (non-transform curves only, or bindings for another rig)";
                        dc.model = dc.hint;
                        return false;
                    }
                    // Clears errors from candidates that failed before a working one was found.
                    dc.error = null;
                    m = best;
                    dc.model = m.model.id;
                    dc.sampler = bestPlayable ? "PlayableGraph" : "SampleAnimation";
                    // A fresh sampler for the chosen pair; the probe samplers were disposed when
                    // their using blocks ended.
                    sampler = new Sampler(m, clip, bestPlayable);
                    return true;
                }

                /// <summary>
                /// Turns the sampled buffer into tracks, writes the .anim.json and drops the large
                /// arrays.
                /// </summary>
                private void Finish()
                {
                    var names = new List<string>(m.ts.Count);
                    foreach (DumpTransform t in m.model.transforms) names.Add(t.uname);
                    // The rest pose is passed along with the samples; what BuildTracks does with
                    // it is up to that method.
                    dc.tracks = CharDumpFormat.BuildTracks(m.ts.Count, frames, data, m.rest, names);
                    data = null;
                    dc.frames = frames;
                    dc.fps = 30f;

                    // which components (position / rotation / scale) each track animates
                    for (int i = 0; i < dc.tracks.Count; i++)
                    {
                        DumpTrack tr = dc.tracks[i];
                        // Example: a track with position and rotation data but no scale data adds
                        // "Hips:pr".
                        dc.animated.Add(tr.name + ":" + (tr.p != null || tr.p0 != null ? "p" : "") + (tr.r != null || tr.r0 != null ? "r" : "") + (tr.s != null || tr.s0 != null ? "s" : ""));
                    }

                    // File names are sanitized to 56 characters and unique within the character,
                    // and get the .anim.json extension.
                    string file = CharDumpFormat.Unique(CharDumpFormat.SafeName(dc.name, 56), ctx.clipFiles, 56) + ".anim.json";
                    long wrote = CharDumpFormat.WriteText(Path.Combine(ctx.dir, "anims", file), CharDumpFormat.AnimJson(ctx.dump, m.model, dc), ctx.dump.notes);
                    // A write of zero bytes counts as refused by the size cap, and the clip
                    // records that as its error.
                    if (wrote > 0) { dc.file = "anims/" + file; dc.bytes = job.Count(ctx, wrote); }
                    else dc.error = "not written (size cap)";
                    // The clip record keeps only metadata; the written file holds the tracks.
                    dc.tracks = null; // the JSON is the record
                }

                public void Dispose()
                {
                    try { sampler?.Dispose(); } catch { }
                    sampler = null;
                }
            }

            // ------------------------------------------------------------------ json

            private string CharacterJson(CharCtx ctx)
            {
                // Builds character.json: a header followed by one key per section, each section
                // produced by reflection with its own error handling.
                Character ch = ctx.character;
                int idx = ctx.dump.index;
                // Initial buffer capacity of 65536.
                var j = new JsonW(1 << 16);

                // Resets the Ser node budget, so each section gets its own 60000 nodes. A section
                // that throws becomes an {"error": ...} object instead of aborting the file.
                void Add(string key, Func<string> raw)
                {
                    KatanaCharacterDump.serNodes = 0;
                    string value;
                    try { value = raw(); }
                    catch (Exception e) { value = "{\"error\":" + JsonW.Quote(e.GetType().Name + ": " + e.Message) + "}"; }
                    j.Key(key).Raw(value).Nl();
                }

                // Header fields come before the sections so a reader can identify the file first.
                j.Obj().KInt("version", 1).KInt("index", idx).KStr("name", ctx.dump.name).KStr("apiName", ctx.dump.apiName)
                    .KStr("note", "serialized data read by reflection: numbers/bools/strings/enums/vectors as values, references to Unity objects as {ref,type}; AnimationCurves as keys").Nl();
                Add("info", () =>
                {
                    var sb = new StringBuilder("{");
                    for (int i = 0; i < ctx.dump.info.Count; i++)
                        sb.Append(i > 0 ? "," : "").Append(JsonW.Quote(ctx.dump.info[i].Key)).Append(':').Append(ctx.dump.info[i].Value);
                    return sb.Append('}').ToString();
                });
                // Depth 0 expands the character asset's own serialized fields.
                Add("character", () => KatanaCharacterDump.Ser(ch, 0));
                // Reads the Animator on each original prefab root, not on the stripped copies.
                Add("avatars", () =>
                {
                    var parts = new List<string>();
                    foreach (KeyValuePair<string, GameObject> mp in new[] { new KeyValuePair<string, GameObject>("tp", ch.ThirdPersonModel), new KeyValuePair<string, GameObject>("fp", ch.FirstPersonModel) })
                    {
                        if (mp.Value == null) continue;
                        Animator an = mp.Value.GetComponent<Animator>();
                        parts.Add(JsonW.Quote(mp.Key) + ":" + AvatarJson(an));
                    }
                    return "{" + string.Join(",", parts) + "}";
                });
                Add("defaultUpgrade", () => KatanaCharacterDump.Ser(ch.DefaultUpgrade, 0));
                Add("utilityItem", () =>
                {
                    if (ch.UtilityItem == null) return "null";
                    var parts = new List<string>();
                    foreach (MonoBehaviour mb in ch.UtilityItem.GetComponentsInChildren<MonoBehaviour>(true))
                    {
                        if (mb == null || parts.Count >= 24) continue;
                        parts.Add("{\"object\":" + JsonW.Quote(mb.name) + ",\"fields\":" + KatanaCharacterDump.Ser(mb, 0) + "}");
                    }
                    return "{\"name\":" + JsonW.Quote(ch.UtilityItem.name) + ",\"components\":[" + string.Join(",\n", parts) + "]}";
                });
                Add("playerPrefab", () =>
                {
                    // shared by all characters (movement values + upgrade defaults); reset on every upgrade apply
                    GameObject prefab = null;
                    // The player prefab comes from the network config. Without a NetworkManager
                    // the section reports an error instead.
                    try { prefab = NetworkManager.Singleton != null ? NetworkManager.Singleton.NetworkConfig.PlayerPrefab : null; } catch { }
                    if (prefab == null) return "{\"error\":\"no NetworkManager / PlayerPrefab yet\"}";
                    Pigeon.Movement.Player pl = prefab.GetComponent<Pigeon.Movement.Player>();
                    return "{\"name\":" + JsonW.Quote(prefab.name) + ",\"note\":\"shared by all characters (movement values, upgradeVariables defaults; the live player is reset from this on every ApplyUpgrades)\",\"player\":" + KatanaCharacterDump.Ser(pl, 0) + "}";
                });
                // The melee entries start at depth 1, so a melee asset that is a Unity object is
                // written as a {ref,type} stub; the animation sets start at 0 and are expanded.
                Add("animationSets", () =>
                {
                    var parts = new List<string>
                    {
                        "\"thirdPerson\":" + KatanaCharacterDump.Ser(ch.ThirdPersonAnimationSet, 0),
                        "\"thirdPersonCrouch\":" + KatanaCharacterDump.Ser(ch.ThirdPersonCrouchAnimationSet, 0),
                        "\"meleeFirstPerson\":" + KatanaCharacterDump.Ser(ch.MeleeAnimationFirstPerson, 1),
                        "\"meleeThirdPerson\":" + KatanaCharacterDump.Ser(ch.MeleeAnimationThirdPerson, 1),
                        "\"meleeHitStopDuration\":" + KatanaCharacterDump.Raw(ch.MeleeHitStopDuration),
                    };
                    PlayerAnimation pa = null;
                    try { pa = Pigeon.Movement.Player.LocalPlayer != null ? Pigeon.Movement.Player.LocalPlayer.Animator : null; } catch { }
                    if (pa != null)
                    {
                        var shared = new List<string>();
                        // The same private PlayerAnimation fields that CollectClips walks; missing
                        // fields are skipped.
                        foreach (string n in new[] { "defaultAnimationSet", "defaultAimAnimationSet", "defaultAnimationSetThirdPerson", "defaultAnimationSetThirdPersonLayer1", "defaultThirdPersonClip", "stow" })
                        {
                            FieldInfo f = AccessTools.Field(typeof(PlayerAnimation), n);
                            if (f != null) shared.Add(JsonW.Quote(n) + ":" + KatanaCharacterDump.Ser(f.GetValue(pa), 0));
                        }
                        parts.Add("\"shared\":{" + string.Join(",\n", shared) + "}");
                    }
                    else parts.Add("\"shared\":null");
                    // Writes each gun's per-character entry at this character's index, plus that
                    // entry's animationSet field when the element type has one.
                    var guns = new List<string>();
                    FieldInfo tpd = AccessTools.Field(typeof(Gun), "thirdPersonData");
                    if (tpd != null && Global.Instance.AllGear != null)
                        foreach (IUpgradable up in Global.Instance.AllGear)
                        {
                            if (!(up is Gun g) || g == null) continue;
                            Array arr = tpd.GetValue(g) as Array;
                            if (arr != null && idx < arr.Length)
                                guns.Add("{\"gear\":" + JsonW.Quote(g.name) + ",\"thirdPersonData\":" + KatanaCharacterDump.Ser(arr.GetValue(idx), 1)
                                    + ",\"animationSet\":" + KatanaCharacterDump.Ser(AccessTools.Field(arr.GetType().GetElementType(), "animationSet")?.GetValue(arr.GetValue(idx)), 0) + "}");
                        }
                    parts.Add("\"guns\":[" + string.Join(",\n", guns) + "]");
                    return "{" + string.Join(",\n", parts) + "}";
                });
                Add("emotes", () =>
                {
                    var quips = new List<string>();
                    if (ch.Quips != null) foreach (QuipData q in ch.Quips) if (q != null) quips.Add(KatanaCharacterDump.Ser(q, 0));
                    var emotes = new List<string>();
                    if (ch.DefaultEmotes != null) foreach (QuipData q in ch.DefaultEmotes) if (q != null) emotes.Add(JsonW.Quote(q.name));
                    return "{\"quips\":[" + string.Join(",\n", quips) + "],\"defaultEmotes\":[" + string.Join(",", emotes) + "]}";
                });
                // Each entry is looked up for this character; an asset that throws records "no
                // entry" and its exception type.
                Add("sitAnimations", () =>
                {
                    var parts = new List<string>();
                    foreach (CharacterAnimationKey ck in LoadedAssets<CharacterAnimationKey>())
                    {
                        string key;
                        try { key = KatanaCharacterDump.Ser(ck.GetKey(ch), 1); } catch (Exception e) { key = JsonW.Quote("no entry: " + e.GetType().Name); }
                        parts.Add("{\"asset\":" + JsonW.Quote(ck.name) + ",\"key\":" + key + "}");
                    }
                    return "[" + string.Join(",\n", parts) + "]";
                });
                // Same pattern for seat offsets: one entry per loaded SeatPositions asset.
                Add("seatOffsets", () =>
                {
                    var parts = new List<string>();
                    foreach (SeatPositions sp in LoadedAssets<SeatPositions>())
                    {
                        string o;
                        try { o = KatanaCharacterDump.Ser(sp.GetOffset(ch), 1); } catch (Exception e) { o = JsonW.Quote("no entry: " + e.GetType().Name); }
                        parts.Add("{\"asset\":" + JsonW.Quote(sp.name) + ",\"offset\":" + o + "}");
                    }
                    return "[" + string.Join(",\n", parts) + "]";
                });
                // Summarizes only the tp and fp models: their signature, transform count, flagged
                // bone count and bone-list length per skinned renderer.
                Add("rigs", () =>
                {
                    var parts = new List<string>();
                    foreach (DumpModel dm in ctx.dump.models)
                    {
                        if (dm.id != "tp" && dm.id != "fp") continue;
                        int bones = 0;
                        foreach (DumpTransform t in dm.transforms) if (t.isBone) bones++;
                        var meshes = new List<string>();
                        foreach (DumpRenderer r in dm.renderers)
                            if (r.kind == "skinned") meshes.Add(JsonW.Quote(r.name) + ":" + (r.bones?.Length ?? 0));
                        parts.Add(JsonW.Quote(dm.id) + ":{\"signature\":" + JsonW.Quote(CharDumpFormat.RigSignature(dm)) + ",\"transforms\":" + dm.transforms.Count + ",\"skinBones\":" + bones + ",\"root\":" + JsonW.Quote(dm.transforms.Count > 0 ? dm.transforms[0].name : null) + ",\"skinnedRenderers\":{" + string.Join(",", meshes) + "}}");
                    }
                    return "{" + string.Join(",", parts) + (parts.Count > 0 ? "," : "") + "\"note\":\"same signature = same transform paths, bone flags and per-renderer bone lists (see summary.txt for all characters)\"}";
                });
                j.EndObj().Nl();
                return j.ToString();
            }

            /// <summary>
            /// The first call per type scans all loaded objects once and caches the array for the
            /// rest of the job, so assets loaded later are not seen.
            /// </summary>
            private IEnumerable<T> LoadedAssets<T>() where T : UnityEngine.Object
            {
                if (!assetCache.TryGetValue(typeof(T), out UnityEngine.Object[] found))
                {
                    try { found = Resources.FindObjectsOfTypeAll(typeof(T)); }
                    catch { found = new UnityEngine.Object[0]; }
                    assetCache[typeof(T)] = found;
                }
                foreach (UnityEngine.Object o in found)
                {
                    T asset = o as T;
                    if (asset != null) yield return asset;
                }
            }

            /// <summary>
            /// Describes an Animator's avatar. For humanoid avatars it adds the human-bone to
            /// transform-name map and the muscle settings.
            /// </summary>
            private static string AvatarJson(Animator an)
            {
                if (an == null) return "{\"animator\":false}";
                Avatar av = an.avatar;
                if (av == null) return "{\"animator\":true,\"avatar\":null,\"type\":\"Generic (no avatar)\"}";
                var sb = new StringBuilder();
                sb.Append("{\"animator\":true,\"avatar\":").Append(JsonW.Quote(av.name))
                    .Append(",\"isValid\":").Append(av.isValid ? "true" : "false")
                    .Append(",\"isHuman\":").Append(av.isHuman ? "true" : "false")
                    .Append(",\"type\":").Append(JsonW.Quote(av.isHuman ? "Humanoid" : "Generic"));
                if (av.isHuman)
                {
                    try
                    {
                        HumanDescription hd = av.humanDescription;
                        sb.Append(",\"humanBones\":{");
                        bool first = true;
                        foreach (HumanBone hb in hd.human)
                        {
                            sb.Append(first ? "" : ",").Append(JsonW.Quote(hb.humanName)).Append(':').Append(JsonW.Quote(hb.boneName));
                            first = false;
                        }
                        sb.Append("},\"armStretch\":").Append(JsonW.Num(hd.armStretch, 6))
                            .Append(",\"legStretch\":").Append(JsonW.Num(hd.legStretch, 6))
                            .Append(",\"upperArmTwist\":").Append(JsonW.Num(hd.upperArmTwist, 6))
                            .Append(",\"lowerArmTwist\":").Append(JsonW.Num(hd.lowerArmTwist, 6))
                            .Append(",\"hasTranslationDoF\":").Append(hd.hasTranslationDoF ? "true" : "false");
                    }
                    catch (Exception e)
                    {
                        sb.Append(",\"humanBonesError\":").Append(JsonW.Quote(e.Message));
                    }
                }
                return sb.Append('}').ToString();
            }

            /// <summary>
            /// Writes character.json and the index files, records rig signatures, then frees the
            /// parked copies. As the last queued step of the character, every mesh, texture and
            /// clip step has run by now.
            /// </summary>
            private void FinishCharacter(CharCtx ctx)
            {
                try { Count(ctx, CharDumpFormat.WriteText(Path.Combine(ctx.dir, "character.json"), CharacterJson(ctx), ctx.dump.notes)); }
                catch (Exception e) { Fail(ctx, "character.json", e); }
                try { Count(ctx, CharDumpFormat.WriteCharacterIndex(ctx.dir, ctx.dump)); }
                catch (Exception e) { Fail(ctx, "index files", e); }
                // Only the tp and fp models count toward the cross-character rig comparison.
                foreach (DumpModel dm in ctx.dump.models)
                    if (dm.id == "tp" || dm.id == "fp")
                        rigSigs.Add(new KeyValuePair<string, string>(dm.id, "[" + ctx.dump.index + "] " + ctx.dump.name + ": " + CharDumpFormat.RigSignature(dm)));
                // free the parked copies before the next character is instantiated (the clip jobs are all done)
                try { if (ctx.holder != null) UnityEngine.Object.Destroy(ctx.holder); } catch { }
                // Destroy runs later, at the end of the frame. Clearing the reference also stops
                // any later step of this context from touching the holder.
                ctx.holder = null;
                // Releasing these references lets the textures and clips be unloaded even though
                // the context is still held by the step closures.
                ctx.texObjs.Clear();
                ctx.clipObjs.Clear();
                string line = CharDumpFormat.SummaryLine(ctx.dump) + ", " + ctx.sw.Elapsed.TotalSeconds.ToString("0.0") + " s";
                summary.Add(line);
                KatanaPlugin.Logger?.LogInfo("[Katana] DumpCharacters " + line);
            }

            /// <summary>
            /// Writes summary.txt and README.txt at the output root, then logs the totals. It runs
            /// as the last step whatever happened to the characters.
            /// </summary>
            private void Finish()
            {
                try
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("Katana 2.1.1 DumpCharacters (format v1) — " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ", Unity " + Application.unityVersion + ", "
                        + "color space " + QualitySettings.activeColorSpace + ", hidden layer " + hiddenLayerName);
                    foreach (string l in summary) sb.AppendLine(l);
                    // Groups the signature lines by rig and counts distinct signatures. Example:
                    // five characters with two distinct signatures give "2 distinct of 5".
                    foreach (string rigName in new[] { "fp", "tp" })
                    {
                        var sigs = new List<string>();
                        foreach (KeyValuePair<string, string> r in rigSigs) if (r.Key == rigName) sigs.Add(r.Value);
                        var distinct = new HashSet<string>();
                        // The signature is taken as the first space-separated word after the last
                        // ": " in each line.
                        foreach (string l in sigs) distinct.Add(l.Substring(l.LastIndexOf(": ", StringComparison.Ordinal) + 2).Split(' ')[0]);
                        sb.AppendLine(rigName + " rig signatures (" + distinct.Count + " distinct of " + sigs.Count + "; identical hierarchy + skin bone lists ⇔ same signature):");
                        foreach (string l in sigs) sb.AppendLine("  " + l);
                    }
                    // Total size in MiB (bytes / 1048576) and the job's elapsed time.
                    sb.AppendLine("TOTAL: " + (totalBytes / 1048576.0).ToString("0.0") + " MB in " + sw.Elapsed.TotalSeconds.ToString("0.0") + " s");
                    CharDumpFormat.WriteText(Path.Combine(KatanaCharacterDump.RootDir, "summary.txt"), sb.ToString(), null);
                    CharDumpFormat.WriteText(Path.Combine(KatanaCharacterDump.RootDir, "README.txt"), CharDumpFormat.Readme(), null);
                }
                catch (Exception e)
                {
                    KatanaPlugin.Logger?.LogWarning("[Katana] DumpCharacters summary failed: " + e.Message);
                }
                KatanaPlugin.Logger?.LogInfo("[Katana] DumpCharacters done: " + summary.Count + " characters, " + (totalBytes / 1048576.0).ToString("0.0") + " MB in " + sw.Elapsed.TotalSeconds.ToString("0.0") + " s → " + KatanaCharacterDump.RootDir);
            }
        }

        /// <summary>
        /// Finds AnimationClips by following serialized fields from a starting object and reports
        /// each one, with its field path and hint, to the callback.
        /// </summary>
        private sealed class ClipWalker
        {
            private readonly Character character;
            private readonly Action<AnimationClip, DumpKeySource, string> add;
            /// <summary>
            /// Identity-based visited set shared across every Walk call of the walker, so cycles
            /// and shared assets are followed only once.
            /// </summary>
            private readonly HashSet<object> seen = new HashSet<object>(ReferenceComparer.Instance);
            /// <summary>
            /// Counts Walk calls that reach the checks; past 20000 every further call returns at
            /// once.
            /// </summary>
            private int visits;

            public ClipWalker(Character c, Action<AnimationClip, DumpKeySource, string> add) { character = c; this.add = add; }

            private void Emit(AnimationClip clip, DumpKeySource s, string hint) { add(clip, s, hint); }

            /// <summary>
            /// Copies the key's playback settings into the source record, so the export keeps how
            /// the game plays the clip.
            /// </summary>
            private static DumpKeySource FromKey(PlayerAnimation.Key k, string path, string role)
            {
                return new DumpKeySource { source = path, role = role, hasKey = true, state = k.state.ToString(), speed = k.speed,
                    fadeDuration = k.fadeDuration, walkSpeedMultiplier = k.walkSpeedMultiplier, autoTransitionAtTime = k.autoTransitionAtTime, priority = k.priority };
            }

            /// <summary>
            /// Looks at the last dotted segment of the path. Example:
            /// "Character.MeleeAnimationFirstPerson" gives "fp"; a leaf naming neither gives null
            /// and the inherited hint stays.
            /// </summary>
            private static string HintFrom(string path)
            {
                int d = path.LastIndexOf('.');
                string leaf = d >= 0 ? path.Substring(d + 1) : path;
                if (leaf.IndexOf("FirstPerson", StringComparison.OrdinalIgnoreCase) >= 0) return "fp";
                if (leaf.IndexOf("ThirdPerson", StringComparison.OrdinalIgnoreCase) >= 0) return "tp";
                return null;
            }

            /// <summary>
            /// Same assembly test as in Ser: the game's own assembly or Animancer.
            /// </summary>
            private static bool IsGameType(Type t)
            {
                string asm = t.Assembly.GetName().Name;
                return asm == "Assembly-CSharp" || asm.StartsWith("Animancer");
            }

            /// <summary>
            /// Decides from the declared field type alone whether a field is worth following.
            /// Arrays and single-argument generic lists are checked by their element type.
            /// </summary>
            private static bool MayHoldClips(Type ft)
            {
                if (typeof(AnimationClip).IsAssignableFrom(ft) || ft == typeof(PlayerAnimation.Key)) return true;
                if (ft.IsArray) return MayHoldClips(ft.GetElementType());
                if (ft.IsGenericType && typeof(IList).IsAssignableFrom(ft))
                {
                    Type[] args = ft.GetGenericArguments();
                    return args.Length == 1 && MayHoldClips(args[0]);
                }
                if (typeof(UnityEngine.Object).IsAssignableFrom(ft))
                {
                    return typeof(PlayerAnimationSet).IsAssignableFrom(ft) || typeof(AnimationKey).IsAssignableFrom(ft)
                        || typeof(CharacterAnimationKey).IsAssignableFrom(ft) || typeof(QuipData).IsAssignableFrom(ft)
                        || ((ft.Namespace ?? "").StartsWith("Animancer") && typeof(ScriptableObject).IsAssignableFrom(ft))
                        || ft == typeof(ScriptableObject) || ft == typeof(UnityEngine.Object);
                }
                // Any game type, or a field typed as object, may hold clips.
                return IsGameType(ft) || ft == typeof(object);
            }

            /// <summary>
            /// depth starts at 0 for a root. Past 7 the walk stops, and Unity objects deeper than
            /// the root are only entered when they are animation wrappers.
            /// </summary>
            public void Walk(object o, string path, string hint, int depth)
            {
                if (o == null || depth > 7 || visits > 20000) return;
                visits++;
                var uo = o as UnityEngine.Object;
                // A C# reference to a destroyed Unity object is skipped.
                if ((object)uo != null && uo == null) return; // destroyed Unity object
                // A hint found in the path overrides the inherited one and passes to everything
                // below.
                hint = HintFrom(path) ?? hint;

                // Clips are always reported; AddClip removes duplicates, so the walker does not
                // track them.
                if (o is AnimationClip clip) { Emit(clip, new DumpKeySource { source = path, role = "clip" }, hint); return; }
                if (o is PlayerAnimation.Key pk)
                {
                    if (!seen.Add(pk)) return;
                    if (pk.clip != null) Emit(pk.clip, FromKey(pk, path, "clip"), hint);
                    // The walking clip is reported only when it differs from the main clip.
                    if (pk.walkingClip != null && pk.walkingClip != pk.clip) Emit(pk.walkingClip, FromKey(pk, path, "walkingClip"), hint);
                    // Follows the auto-transition chain, so keys reached only through transitions
                    // are found too.
                    if (pk.autoTransitionToKey != null) Walk(pk.autoTransitionToKey, path + ".autoTransitionToKey", hint, depth + 1);
                    return;
                }
                if (o is CharacterAnimationKey cak)
                {
                    if (!seen.Add(cak)) return;
                    // Only this character's entry is walked; GetKey may throw for characters
                    // without one.
                    try { Walk(cak.GetKey(character), path + "(" + cak.name + ")[this character]", hint, depth + 1); } catch { }
                    return;
                }
                if (o is string) return;
                Type t = o.GetType();
                bool isUnityObject = (object)uo != null;
                if (isUnityObject)
                {
                    if (!seen.Add(uo)) return;
                    // only chase into the animation set / key / quip wrappers past the root
                    bool pull = depth == 0 || o is PlayerAnimationSet || o is AnimationKey || o is QuipData || (o is ScriptableObject && (t.Namespace ?? "").StartsWith("Animancer"));
                    // Other Unity objects below the root are only noted in the seen set, never
                    // entered.
                    if (!pull) return;
                    if (depth > 0) path = path + "(" + uo.name + ")";
                }
                else if (o is System.Collections.IList list)
                {
                    int n = Math.Min(list.Count, 512);
                    // At most 512 elements per list are walked.
                    for (int i = 0; i < n; i++) Walk(list[i], path + "[" + i + "]", hint, depth + 1);
                    return;
                }
                else if (t.IsPrimitive || t.IsEnum || !IsGameType(t)) return;
                else if (!t.IsValueType && !seen.Add(o)) return;

                // Only serialized fields whose declared type may hold clips are followed;
                // primitives, enums and strings are skipped.
                foreach (FieldInfo f in SerializedFields(t))
                {
                    Type ft = f.FieldType;
                    if (ft.IsPrimitive || ft.IsEnum || ft == typeof(string) || !MayHoldClips(ft)) continue;
                    object v;
                    try { v = f.GetValue(o); } catch { continue; }
                    Walk(v, path + "." + CleanName(f.Name), hint, depth + 1);
                }
            }
        }

        /// <summary>Compares by reference identity, also for types that override Equals.</summary>
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            /// <summary>
            /// Shared instance, used for ClipWalker's visited set.
            /// </summary>
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            /// <summary>
            /// Both parameters are typed as object, so == compares references and never calls an
            /// overridden Equals. The new keyword hides the static object.Equals of the same shape.
            /// </summary>
            public new bool Equals(object a, object b) { return a == b; }
            /// <summary>
            /// The identity hash ignores any overridden GetHashCode, matching the reference
            /// comparison above.
            /// </summary>
            public int GetHashCode(object o) { return RuntimeHelpers.GetHashCode(o); }
        }
    }
}
