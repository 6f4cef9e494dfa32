/*
 * Plain data classes for a captured character, filled by other code through their public fields. A
 * DumpCharacter owns lists of models, materials, textures and clips. A model holds transforms and
 * renderers, which point at other entries by integer index: parent, transform, rootBone, material
 * numbers and a track's t. Where an index field starts at -1, that value stands until a real index
 * is assigned. MainTexture and BaseColor pick one representative entry from a material's lists by
 * walking a fixed list of preferred property names.
 */
using System;
using System.Collections.Generic;

namespace KatanaMod
{
    /// <summary>A transform captured from a live hierarchy.</summary>
    internal sealed class DumpTransform
    {
        public string name, uname, path;
        /// <summary>
        /// Defaults to -1; readers must treat it as unset rather than as an index.
        /// </summary>
        public int parent = -1;
        /// <summary>
        /// Defaults are a zero local position, rotation (0,0,0,1) as x,y,z,w, and unit scale. wm
        /// stays null until assigned.
        /// </summary>
        public float[] lp = new float[3], lr = new float[] { 0, 0, 0, 1 }, ls = new float[] { 1, 1, 1 }, wm;
        public bool active = true, isBone;
        public string[] components;
    }

    internal sealed class DumpMatTex
    {
        public string prop;     // _BaseMap, _MetallicGlossMap...
        public string texture;
        public string format, file;
        /// <summary>
        /// texIndex starts at -1 and keeps that value unless set.
        /// </summary>
        public int w, h, texIndex = -1;
        public bool srgb;
    }

    internal sealed class DumpMaterial
    {
        public string name, shader, mtlName;
        public int renderQueue;
        public string[] keywords;
        public List<DumpMatTex> textures = new List<DumpMatTex>();
        public List<KeyValuePair<string, float[]>> colors = new List<KeyValuePair<string, float[]>>();
        public List<KeyValuePair<string, float[]>> vectors = new List<KeyValuePair<string, float[]>>();
        public List<KeyValuePair<string, float>> floats = new List<KeyValuePair<string, float>>();

        /// <summary>Texture a viewer or importer should show: a known albedo slot,
        /// else the first color texture, else the first one found.</summary>
        public DumpMatTex MainTexture()
        {
            // The preferred list is the outer loop, so its order decides, not the order of
            // textures. With _MainTex and _BaseMap both present with files, _BaseMap wins. The
            // match ignores case. In all three passes, entries whose file is null are skipped, so
            // a material whose textures all lack files returns null.
            string[] preferred = { "_BaseMap", "_MainTex", "_BaseColorMap", "_BaseColorTexture",
                                   "_Albedo", "_AlbedoMap", "_ColorMap", "_Diffuse", "_Texture" };
            foreach (var p in preferred)
                foreach (var t in textures)
                    if (t.file != null && string.Equals(t.prop, p, StringComparison.OrdinalIgnoreCase)) return t;
            foreach (var t in textures) if (t.file != null && t.srgb) return t;
            foreach (var t in textures) if (t.file != null) return t;
            return null;
        }

        /// <summary>The first of a few known base color properties the material has; null if none.</summary>
        public float[] BaseColor()
        {
            // Uses ordinal, case-sensitive ==, unlike MainTexture. The stored array itself is
            // returned, so writing into the result changes the material's color entry.
            string[] preferred = { "_BaseColor", "_Color", "_MainColor", "_Tint" };
            foreach (var p in preferred)
                foreach (var c in colors)
                    if (c.Key == p) return c.Value;
            return null;
        }
    }

    internal sealed class DumpTexture
    {
        public string name, file, format, status;
        public int w, h, outW, outH;
        public bool srgb;
        public long bytes;
    }

    /// <summary>Mesh payload filled by MeshReader.</summary>
    internal sealed class DumpMeshData
    {
        public float[] v, n, uv;                 // v:3/vertex; n,uv null when missing
        public List<int[]> tris = new List<int[]>();
        public int[] w4i; public float[] w4w;    // packed by CharDumpFormat.PackTop4
        public int VertexCount
        {
            // Three floats per vertex, so a v of length 9 gives 3. A null v gives 0.
            get { return v == null ? 0 : v.Length / 3; }
        }
    }

    internal sealed class DumpRenderer
    {
        /// <summary>
        /// kind defaults to "rigid" unless replaced.
        /// </summary>
        public string kind = "rigid", name, file, meshName, note;
        public int[] bones;
        public float[][] bindposes;
        public float[] meshToModel, boundsCenter, boundsSize;
        public int vertexCount, triCount, subMeshCount, blendShapes;
        public bool enabled = true, readable, written;
        public string meshSource = "none";       // what produced the payload: "cpu", "gpu" or "none"
        /// <summary>
        /// Both default to -1 until an index is assigned.
        /// </summary>
        public int transform = -1, rootBone = -1;
        public List<int> materials = new List<int>();
        public DumpMeshData mesh;
    }

    /// <summary>One model in the dump.</summary>
    internal sealed class DumpModel
    {
        public string id, kind, source, folder, note;
        public bool sampled;
        public List<DumpTransform> transforms = new List<DumpTransform>();
        public List<DumpRenderer> renderers = new List<DumpRenderer>();
        public List<KeyValuePair<string, string>> refs = new List<KeyValuePair<string, string>>();
        public List<KeyValuePair<string, string>> info = new List<KeyValuePair<string, string>>();
    }

    internal sealed class DumpKeySource
    {
        public string source, role, state;
        public float speed = 1f, walkSpeedMultiplier = 1f, fadeDuration, autoTransitionAtTime;
        public bool hasKey;
        public int priority;
    }

    internal sealed class DumpEvent
    {
        public float time;
        public string function, str, obj;
        public float f;
        public int i;
    }

    internal sealed class DumpTrack
    {
        public int t;                                  // transform index in DumpModel.transforms
        public string name;
        public float[] p0, r0, s0;
        public float[] p, r, s;
    }

    internal sealed class DumpClip
    {
        public string name, file, model, sampler, wrapMode, error, hint;
        public int instanceId;
        public int frames;
        public float length, frameRate;
        public bool legacy, human, looping, rootMotion, genericRoot;
        public bool motionCurves, rootCurves, empty;
        /// <summary>
        /// Defaults to 30 when not set.
        /// </summary>
        public float fps = 30f;
        public float[] boundsCenter, boundsSize;
        public List<DumpTrack> tracks;
        public long bytes;
        public List<DumpKeySource> sources = new List<DumpKeySource>();
        public List<DumpEvent> events = new List<DumpEvent>();
        public List<string> animated = new List<string>();
    }

    internal sealed class DumpCharacter
    {
        public int index;
        public string name, apiName, folder;
        public List<KeyValuePair<string, string>> info = new List<KeyValuePair<string, string>>();
        public List<DumpModel> models = new List<DumpModel>();
        public List<DumpMaterial> materials = new List<DumpMaterial>();
        public List<DumpTexture> textures = new List<DumpTexture>();
        public List<DumpClip> clips = new List<DumpClip>();
        public List<string> notes = new List<string>();
        public long bytes;
        public int errors;
    }
}
