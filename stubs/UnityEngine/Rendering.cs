// Plain stand-in for the Unity engine's rendering types (Mesh, Material, Shader, textures, renderers, lights, cameras,
// gradients, curves), written for the KatanaMod plug-in: data holders with only the members it uses. Nothing is drawn;
// textures keep their pixels and EncodeToPNG writes a real PNG.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }
    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8 }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal readonly List<(string name, ShaderPropertyType type)> properties = new List<(string, ShaderPropertyType)>();

        /// <summary>
        /// Always true in this stub; in Unity it depends on the graphics hardware.
        /// </summary>
        public bool isSupported => true;

        // Every shader name resolves to a shader that declares the main texture and colour (Material.mainTexture,
        // Material.color); it learns its other properties from the materials that set them.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (byName)
            {
                // Any non-empty name gives a shader here, made on first use; Unity returns null
                // for a name it has no shader for. Only a null or empty name gives null in this
                // stub.
                if (!byName.TryGetValue(name, out var s) || s == null)
                {
                    s = new Shader { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
                    s.Declare("_MainTex", ShaderPropertyType.Texture);
                    s.Declare("_Color", ShaderPropertyType.Color);
                    byName[name] = s;
                }
                return s;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }

        internal static string IdToName(int id)
        {
            lock (ids) return ids.FirstOrDefault(p => p.Value == id).Key;
        }

        internal void Declare(string name, ShaderPropertyType type)
        {
            if (!properties.Any(p => p.name == name)) properties.Add((name, type));
        }

        public int GetPropertyCount() => properties.Count;
        public string GetPropertyName(int index) => properties[index].name;
        public ShaderPropertyType GetPropertyType(int index) => properties[index].type;
    }

    public class Material : Object
    {
        private Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private Dictionary<string, float> floats = new Dictionary<string, float>();
        private Dictionary<string, int> ints = new Dictionary<string, int>();
        private Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        private Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private Dictionary<string, (Vector2 offset, Vector2 scale)> textureST = new Dictionary<string, (Vector2, Vector2)>();
        private HashSet<string> keywords = new HashSet<string>();
        private Dictionary<string, string> tags = new Dictionary<string, string>();
        private Shader m_Shader;
        private int m_RenderQueue = -1;

        public Material(Shader shader) { m_Shader = shader; name = shader?.name ?? ""; }

        public Material(Material source)
        {
            m_Shader = source.m_Shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
            m_RenderQueue = source.m_RenderQueue;
        }

        public Shader shader { get => m_Shader; set => m_Shader = value; }
        /// <summary>
        /// With no queue set, this gives 2000 whatever the shader, unlike Unity, which then gives
        /// the shader's own queue.
        /// </summary>
        public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : 2000; set => m_RenderQueue = value; }
        public string[] shaderKeywords { get => keywords.ToArray(); set => keywords = new HashSet<string>(value ?? new string[0]); }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        internal override void OnCloned()
        {
            colors = new Dictionary<string, Color>(colors);
            floats = new Dictionary<string, float>(floats);
            ints = new Dictionary<string, int>(ints);
            vectors = new Dictionary<string, Vector4>(vectors);
            textures = new Dictionary<string, Texture>(textures);
            textureST = new Dictionary<string, (Vector2, Vector2)>(textureST);
            keywords = new HashSet<string>(keywords);
            tags = new Dictionary<string, string>(tags);
        }

        public void CopyPropertiesFromMaterial(Material m)
        {
            colors = new Dictionary<string, Color>(m.colors);
            floats = new Dictionary<string, float>(m.floats);
            ints = new Dictionary<string, int>(m.ints);
            vectors = new Dictionary<string, Vector4>(m.vectors);
            textures = new Dictionary<string, Texture>(m.textures);
            textureST = new Dictionary<string, (Vector2, Vector2)>(m.textureST);
            keywords = new HashSet<string>(m.keywords);
            tags = new Dictionary<string, string>(m.tags);
        }

        private void Declare(string n, ShaderPropertyType t) => m_Shader?.Declare(n, t);

        public bool HasProperty(string n) =>
            colors.ContainsKey(n) || floats.ContainsKey(n) || ints.ContainsKey(n) || vectors.ContainsKey(n) || textures.ContainsKey(n) ||
            (m_Shader != null && m_Shader.properties.Any(p => p.name == n));

        public bool HasProperty(int id) => HasProperty(Shader.IdToName(id) ?? "");
        public bool HasFloat(string n) => floats.ContainsKey(n) || (m_Shader != null && m_Shader.properties.Any(p => p.name == n && (p.type == ShaderPropertyType.Float || p.type == ShaderPropertyType.Range)));

        public void SetColor(string n, Color c) { colors[n] = c; Declare(n, ShaderPropertyType.Color); }
        public void SetColor(int id, Color c) => SetColor(Shader.IdToName(id) ?? id.ToString(), c);
        public Color GetColor(string n) => colors.TryGetValue(n, out var c) ? c : vectors.TryGetValue(n, out var v) ? (Color)v : new Color(0f, 0f, 0f, 0f);
        public void SetFloat(string n, float f) { floats[n] = f; Declare(n, ShaderPropertyType.Float); }
        public float GetFloat(string n) => floats.TryGetValue(n, out var f) ? f : ints.TryGetValue(n, out var i) ? i : 0f;
        public void SetInt(string n, int i) { floats[n] = i; Declare(n, ShaderPropertyType.Float); }
        public int GetInteger(string n) => ints.TryGetValue(n, out var i) ? i : (int)GetFloat(n);
        public Vector4 GetVector(string n) => vectors.TryGetValue(n, out var v) ? v : colors.TryGetValue(n, out var c) ? (Vector4)c : new Vector4();
        public void SetTexture(string n, Texture t) { textures[n] = t; Declare(n, ShaderPropertyType.Texture); }
        public Texture GetTexture(string n) => textures.TryGetValue(n, out var t) ? t : null;
        public string[] GetTexturePropertyNames() => textures.Keys.Union(m_Shader?.properties.Where(p => p.type == ShaderPropertyType.Texture).Select(p => p.name) ?? new string[0]).ToArray();
        public void SetTextureOffset(string n, Vector2 o) => textureST[n] = (o, textureST.TryGetValue(n, out var st) ? st.scale : Vector2.one);
        public void SetTextureScale(string n, Vector2 s) => textureST[n] = (textureST.TryGetValue(n, out var st) ? st.offset : Vector2.zero, s);
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        public void SetOverrideTag(string tag, string val) => tags[tag] = val;
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();

        public void Clear() => colors.Clear();
        public void SetColor(int id, Color c) => colors[id] = c;
        public void SetColor(string n, Color c) => colors[Shader.PropertyToID(n)] = c;
        public Color GetColor(int id) => colors.TryGetValue(id, out var c) ? c : new Color(0f, 0f, 0f, 0f);
    }

    public class Texture : Object
    {
        internal int m_Width;
        internal int m_Height;

        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; } }
        public TextureDimension dimension => TextureDimension.Tex2D;
        public virtual GraphicsFormat graphicsFormat => GraphicsFormat.R8G8B8A8_SRGB;

        // The pixels, bottom row first, as the engine stores them.
        internal Color32[] pixels = new Color32[0];

        internal Color32 Sample(float u, float v)
        {
            if (m_Width <= 0 || m_Height <= 0 || pixels.Length == 0) return new Color32(0, 0, 0, 0);
            int x = Mathf.Clamp((int)(u * m_Width), 0, m_Width - 1), y = Mathf.Clamp((int)(v * m_Height), 0, m_Height - 1);
            return pixels[y * m_Width + x];
        }
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        private readonly bool linear;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Width = width;
            m_Height = height;
            format = textureFormat;
            this.linear = linear;
            pixels = new Color32[Math.Max(0, width * height)];
            isReadable = true;
        }

        public TextureFormat format { get; }
        public bool isReadable { get; private set; }
        public override GraphicsFormat graphicsFormat => linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite", hideFlags = HideFlags.HideAndDontSave };
                    for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = new Color32(255, 255, 255, 255);
                }
                return white;
            }
        }

        internal override void OnCloned() => pixels = (Color32[])pixels.Clone();

        private void CheckReadable()
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < colors.Length; i++) pixels[i] = colors[i];
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, pixels, colors.Length);
        }


        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // Only the readable flag changes here and nothing is uploaded; in Unity, Apply sends
            // the pixels to the GPU.
            if (makeNoLongerReadable) isReadable = false;
        }

        // Copies from the active render texture into this texture, at the destination pixel.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            var rt = RenderTexture.active;
            if (rt == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= rt.width || sy >= rt.height || dx < 0 || dy < 0 || dx >= m_Width || dy >= m_Height) continue;
                    pixels[dy * m_Width + dx] = rt.pixels[sy * rt.width + sx];
                }
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            m_Width = width;
            m_Height = height;
            pixels = new Color32[width * height];
        }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Always a new texture in this stub: format and readWrite are ignored and nothing is
        /// pooled. Unity reuses released temporaries with matching settings.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height, depthBuffer);

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null) DestroyImmediate(temp);
        }
    }

    public static class ImageConversion
    {
        // A real PNG (8-bit RGBA, rows written top first) of the texture's pixels.
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (!tex.isReadable) throw new ArgumentException("Texture '" + tex.name + "' is not readable.");
            int w = tex.width, h = tex.height;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            {
                var row = new byte[1 + w * 4];
                for (int y = h - 1; y >= 0; y--)
                {
                    row[0] = 0;
                    for (int x = 0; x < w; x++)
                    {
                        var p = tex.pixels[y * w + x];
                        row[1 + x * 4] = p.r; row[2 + x * 4] = p.g; row[3 + x * 4] = p.b; row[4 + x * 4] = p.a;
                    }
                    z.Write(row, 0, row.Length);
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new byte[13];
            WriteBE(ihdr, 0, (uint)w);
            WriteBE(ihdr, 4, (uint)h);
            ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void WriteBE(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            WriteBE(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = Crc(head, 4, 4, 0xFFFFFFFFu);
            crc = Crc(data, 0, data.Length, crc) ^ 0xFFFFFFFFu;
            var c = new byte[4];
            WriteBE(c, 0, crc);
            s.Write(c, 0, 4);
        }

        private static uint[] crcTable;

        private static uint Crc(byte[] b, int o, int n, uint crc)
        {
            if (crcTable == null)
            {
                var t = new uint[256];
                for (uint i = 0; i < 256; i++)
                {
                    uint c = i;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[i] = c;
                }
                crcTable = t;
            }
            for (int i = o; i < o + n; i++) crc = crcTable[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }
    }

    public static class Graphics
    {
        // Copies the source's pixels into the destination, resampled to its size.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
        }
    }

    public struct RenderParams
    {
        public RenderParams(Material mat) { material = mat; }

        public Material material { get; set; }
    }

    public class GraphicsBuffer : IDisposable
    {
        private readonly byte[] data;

        internal GraphicsBuffer(byte[] data) { this.data = data; }

        public int count => data.Length;

        public void GetData(Array dest) => Buffer.BlockCopy(data, 0, dest, 0, Math.Min(data.Length, Buffer.ByteLength(dest)));

        public void Dispose() { }
        public void Release() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture?.name ?? "" };
    }

    public class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector4[] m_Tangents = new Vector4[0];
        private Vector2[] m_UV = new Vector2[0];
        private Color32[] m_Colors = new Color32[0];
        private List<(int[] indices, MeshTopology topology)> m_SubMeshes = new List<(int[], MeshTopology)> { (new int[0], MeshTopology.Triangles) };
        private BoneWeight[] m_BoneWeights = new BoneWeight[0];
        private Matrix4x4[] m_Bindposes = new Matrix4x4[0];

        public Mesh() { isReadable = true; }

        public bool isReadable { get; internal set; }
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public int vertexCount => m_Vertices.Length;
        /// <summary>
        /// Always 0 in this stub; Unity gives the mesh's blend shape count.
        /// </summary>
        public int blendShapeCount => 0;

        internal override void OnCloned()
        {
            m_Vertices = (Vector3[])m_Vertices.Clone();
            m_Normals = (Vector3[])m_Normals.Clone();
            m_Tangents = (Vector4[])m_Tangents.Clone();
            m_UV = (Vector2[])m_UV.Clone();
            m_Colors = (Color32[])m_Colors.Clone();
            m_SubMeshes = m_SubMeshes.Select(s => ((int[])s.indices.Clone(), s.topology)).ToList();
            m_BoneWeights = (BoneWeight[])m_BoneWeights.Clone();
            m_Bindposes = (Matrix4x4[])m_Bindposes.Clone();
        }

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => m_UV = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        public Color32[] colors32 { get => (Color32[])m_Colors.Clone(); set => m_Colors = (Color32[])(value ?? new Color32[0]).Clone(); }
        public Color[] colors { get => m_Colors.Select(c => (Color)c).ToArray(); set => m_Colors = (value ?? new Color[0]).Select(c => (Color32)c).ToArray(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_BoneWeights.Clone(); set => m_BoneWeights = (BoneWeight[])(value ?? new BoneWeight[0]).Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_Bindposes.Clone(); set => m_Bindposes = (Matrix4x4[])(value ?? new Matrix4x4[0]).Clone(); }

        public int[] triangles
        {
            get => m_SubMeshes.SelectMany(s => s.indices).ToArray();
            set
            {
                m_SubMeshes = new List<(int[], MeshTopology)> { ((int[])value.Clone(), MeshTopology.Triangles) };
                CheckIndices(value);
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count < value) m_SubMeshes.Add((new int[0], MeshTopology.Triangles));
                if (value < m_SubMeshes.Count) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
            }
        }

        private void CheckIndices(IEnumerable<int> idx)
        {
            foreach (int i in idx)
                if (i < 0 || i >= m_Vertices.Length)
                    throw new ArgumentException("Mesh.triangles: index " + i + " is out of bounds (vertex count " + m_Vertices.Length + ")");
        }

        public void Clear()
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Tangents = new Vector4[0]; m_UV = new Vector2[0];
            m_Colors = new Color32[0]; m_BoneWeights = new BoneWeight[0];
            m_SubMeshes = new List<(int[], MeshTopology)> { (new int[0], MeshTopology.Triangles) };
            bounds = new Bounds();
        }

        public void SetVertices(List<Vector3> v) => m_Vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => m_Normals = n.ToArray();
        public void SetColors(List<Color32> c) => m_Colors = c.ToArray();
        public void SetColors(Color32[] c) => m_Colors = (Color32[])c.Clone();

        /// <summary>
        /// Channels other than 0 are dropped here, unlike Unity, which keeps UVs for each channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0) m_UV = uvs.ToArray();
        }

        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris, submesh, true);

        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count) throw new ArgumentException("Failed setting triangles. Submesh index is out of bounds.");
            CheckIndices(tris);
            m_SubMeshes[submesh] = (tris.ToArray(), MeshTopology.Triangles);
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].indices.Clone();
        public MeshTopology GetTopology(int submesh) => m_SubMeshes[submesh].topology;
        public uint GetIndexCount(int submesh) => (uint)m_SubMeshes[submesh].indices.Length;

        public SubMeshDescriptor GetSubMesh(int index)
        {
            int start = 0;
            for (int i = 0; i < index; i++) start += m_SubMeshes[i].indices.Length;
            return new SubMeshDescriptor(start, m_SubMeshes[index].indices.Length, m_SubMeshes[index].topology);
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 lo = m_Vertices[0], hi = m_Vertices[0];
            foreach (var v in m_Vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        // Tangents along the u direction of UV0, orthogonalised against the normal.
        public void RecalculateTangents()
        {
            int nv = m_Vertices.Length;
            var t = new Vector4[nv];
            if (m_UV.Length == nv && m_Normals.Length == nv)
            {
                var acc = new Vector3[nv];
                foreach (var s in m_SubMeshes)
                    for (int i = 0; i + 2 < s.indices.Length; i += 3)
                    {
                        int a = s.indices[i], b = s.indices[i + 1], c = s.indices[i + 2];
                        Vector3 e1 = m_Vertices[b] - m_Vertices[a], e2 = m_Vertices[c] - m_Vertices[a];
                        Vector2 d1 = m_UV[b] - m_UV[a], d2 = m_UV[c] - m_UV[a];
                        float det = d1.x * d2.y - d2.x * d1.y;
                        if (MathF.Abs(det) < 1e-12f) continue;
                        var dir = (e1 * d2.y - e2 * d1.y) / det;
                        acc[a] += dir; acc[b] += dir; acc[c] += dir;
                    }
                for (int i = 0; i < nv; i++)
                {
                    var tt = Vector3.ProjectOnPlane(acc[i], m_Normals[i]).normalized;
                    t[i] = new Vector4(tt.x, tt.y, tt.z, 1f);
                }
            }
            m_Tangents = t;
        }

        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        public NativeArray<byte> GetBonesPerVertex()
        {
            if (m_BoneWeights.Length == 0) return new NativeArray<byte>(new byte[0]);
            return new NativeArray<byte>(m_BoneWeights.Select(w => (byte)(w.weight3 > 0 ? 4 : w.weight2 > 0 ? 3 : w.weight1 > 0 ? 2 : 1)).ToArray());
        }

        public NativeArray<BoneWeight1> GetAllBoneWeights()
        {
            var list = new List<BoneWeight1>();
            foreach (var w in m_BoneWeights)
            {
                list.Add(new BoneWeight1 { boneIndex = w.boneIndex0, weight = w.weight0 });
                if (w.weight1 > 0) list.Add(new BoneWeight1 { boneIndex = w.boneIndex1, weight = w.weight1 });
                if (w.weight2 > 0) list.Add(new BoneWeight1 { boneIndex = w.boneIndex2, weight = w.weight2 });
                if (w.weight3 > 0) list.Add(new BoneWeight1 { boneIndex = w.boneIndex3, weight = w.weight3 });
            }
            return new NativeArray<BoneWeight1>(list.ToArray());
        }

        // GPU-side layout: one interleaved stream 0 of Float32 position, normal and UV0 (those present).
        public bool HasVertexAttribute(VertexAttribute a) =>
            a == VertexAttribute.Position ? m_Vertices.Length > 0 :
            a == VertexAttribute.Normal ? m_Normals.Length == m_Vertices.Length && m_Normals.Length > 0 :
            a == VertexAttribute.TexCoord0 ? m_UV.Length == m_Vertices.Length && m_UV.Length > 0 : false;

        public int GetVertexAttributeStream(VertexAttribute a) => HasVertexAttribute(a) ? 0 : -1;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute a) => VertexAttributeFormat.Float32;
        public int GetVertexAttributeDimension(VertexAttribute a) => !HasVertexAttribute(a) ? 0 : a == VertexAttribute.TexCoord0 ? 2 : 3;

        public int GetVertexAttributeOffset(VertexAttribute a)
        {
            if (!HasVertexAttribute(a)) return -1;
            int off = 0;
            foreach (var x in new[] { VertexAttribute.Position, VertexAttribute.Normal, VertexAttribute.TexCoord0 })
            {
                if (x == a) return off;
                if (HasVertexAttribute(x)) off += GetVertexAttributeDimension(x) * 4;
            }
            return -1;
        }

        public int GetVertexBufferStride(int stream) =>
            stream != 0 ? 0 : new[] { VertexAttribute.Position, VertexAttribute.Normal, VertexAttribute.TexCoord0 }.Sum(a => HasVertexAttribute(a) ? GetVertexAttributeDimension(a) * 4 : 0);

        public GraphicsBuffer GetVertexBuffer(int stream)
        {
            if (stream != 0 || m_Vertices.Length == 0) return null;
            int stride = GetVertexBufferStride(0);
            var b = new byte[stride * m_Vertices.Length];
            bool hn = HasVertexAttribute(VertexAttribute.Normal), hu = HasVertexAttribute(VertexAttribute.TexCoord0);
            for (int i = 0; i < m_Vertices.Length; i++)
            {
                int o = i * stride;
                Put(b, ref o, m_Vertices[i].x); Put(b, ref o, m_Vertices[i].y); Put(b, ref o, m_Vertices[i].z);
                if (hn) { Put(b, ref o, m_Normals[i].x); Put(b, ref o, m_Normals[i].y); Put(b, ref o, m_Normals[i].z); }
                if (hu) { Put(b, ref o, m_UV[i].x); Put(b, ref o, m_UV[i].y); }
            }
            return new GraphicsBuffer(b);
        }

        private static void Put(byte[] b, ref int o, float f)
        {
            BitConverter.TryWriteBytes(new Span<byte>(b, o, 4), f);
            o += 4;
        }

        public GraphicsBuffer GetIndexBuffer()
        {
            var all = triangles;
            bool u16 = indexFormat == IndexFormat.UInt16;
            var b = new byte[all.Length * (u16 ? 2 : 4)];
            for (int i = 0; i < all.Length; i++)
            {
                if (u16) BitConverter.TryWriteBytes(new Span<byte>(b, i * 2, 2), (ushort)all[i]);
                else BitConverter.TryWriteBytes(new Span<byte>(b, i * 4, 4), (uint)all[i]);
            }
            return new GraphicsBuffer(b);
        }
    }

    public class Renderer : Component
    {
        private Material[] m_Materials = new Material[0];

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])(value ?? new Material[0]).Clone(); }

        // The engine copies the shared material on first access of .material; so does the stand-in.
        public Material material
        {
            get
            {
                var m = sharedMaterial;
                // Instancing is detected here by the name suffix, so a shared material whose name
                // already ends in " (Instance)" is returned without a copy. Unity tracks this per
                // renderer, not by name.
                if (m != null && !m.name.EndsWith(" (Instance)")) { m = new Material(m) { name = m.name + " (Instance)" }; sharedMaterial = m; }
                return m;
            }
            set => sharedMaterial = value;
        }

        /// <summary>
        /// Gives copies of the shared material references without instancing them, unlike Unity,
        /// where reading materials instances every one the way material does.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public int sortingOrder { get; set; }
        internal MaterialPropertyBlock propertyBlock;

        internal override void OnCloned() => m_Materials = (Material[])m_Materials.Clone();

        public void SetPropertyBlock(MaterialPropertyBlock block) => propertyBlock = block;

        public Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                var mesh = this is SkinnedMeshRenderer smr ? smr.sharedMesh : mf?.sharedMesh;
                var t = transform;
                if (mesh == null) return new Bounds(t.position, Vector3.zero);
                var b = mesh.bounds;
                var result = new Bounds(t.TransformPoint(b.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    result.Encapsulate(t.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return result;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Returns the shared mesh itself, so edits reach every holder. Unity copies it into an
        /// instance for this object on first access.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        // No skinning runs in the stand-in, so the baked mesh is the bind-pose mesh (scaled when asked).
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (sharedMesh == null || mesh == null) return;
            mesh.Clear();
            var v = sharedMesh.vertices;
            if (useScale)
            {
                var s = transform.lossyScale;
                for (int i = 0; i < v.Length; i++) v[i] = Vector3.Scale(v[i], s);
            }
            mesh.vertices = v;
            mesh.normals = sharedMesh.normals;
            mesh.uv = sharedMesh.uv;
            mesh.colors32 = sharedMesh.colors32;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetTriangles(sharedMesh.GetTriangles(i).ToList(), i);
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = new Vector3[0];

        internal override void OnCloned()
        {
            base.OnCloned();
            m_Positions = (Vector3[])m_Positions.Clone();
        }

        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;

        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < Math.Min(positions.Length, m_Positions.Length); i++) m_Positions[i] = positions[i];
        }

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public bool generateLightingData { get; set; }
    }

    public class TrailRenderer : Renderer
    {
        public bool emitting { get; set; } = true;
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Gradient colorGradient { get; set; }
        public LineAlignment alignment { get; set; }
        public void Clear() { }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
    }

    public class Camera : Behaviour
    {
        // The first active, enabled camera tagged MainCamera, or else the first active camera.
        public static Camera main
        {
            get
            {
                var all = FindObjectsByType<Camera>().Where(c => c.isActiveAndEnabled).ToList();
                // Unity gives null when no active camera is tagged MainCamera; this stub falls
                // back to the first active camera.
                return all.FirstOrDefault(c => c.gameObject.tag == "MainCamera") ?? all.FirstOrDefault();
            }
        }
    }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Fixed at Vulkan in this stub; Unity reports the device actually in use.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Vulkan;
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys.OrderBy(k => k.time).ToArray();
            this.alphaKeys = alphaKeys.OrderBy(k => k.time).ToArray();
        }

        // Linear blend between the keys around t.
        public Color Evaluate(float time)
        {
            Color c = Blend(colorKeys.Select(k => (k.time, k.color)).ToArray(), time, Color.Lerp, Color.white);
            float a = Blend(alphaKeys.Select(k => (k.time, k.alpha)).ToArray(), time, Mathf.Lerp, 1f);
            return new Color(c.r, c.g, c.b, a);
        }

        private static T Blend<T>((float t, T v)[] keys, float time, Func<T, T, float, T> lerp, T fallback)
        {
            if (keys.Length == 0) return fallback;
            if (time <= keys[0].t) return keys[0].v;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].t)
                    return lerp(keys[i - 1].v, keys[i].v, Mathf.InverseLerp(keys[i - 1].t, keys[i].t, time));
            return keys[keys.Length - 1].v;
        }
    }

    public class AnimationCurve
    {
        private Keyframe[] m_Keys;

        public AnimationCurve(params Keyframe[] keys) { m_Keys = (keys ?? new Keyframe[0]).OrderBy(k => k.time).ToArray(); }

        public Keyframe[] keys { get => (Keyframe[])m_Keys.Clone(); set => m_Keys = value.OrderBy(k => k.time).ToArray(); }
        public int length => m_Keys.Length;
        public Keyframe this[int index] => m_Keys[index];
        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float s = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, s), new Keyframe(timeEnd, valueEnd, s, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);

        // Tangents from the neighbouring keys, blended by weight (0 gives a Catmull-Rom slope).
        public void SmoothTangents(int index, float weight)
        {
            if (index < 0 || index >= m_Keys.Length) return;
            var k = m_Keys[index];
            float slope = 0f;
            if (index > 0 && index < m_Keys.Length - 1)
            {
                var p = m_Keys[index - 1];
                var n = m_Keys[index + 1];
                float s0 = (k.value - p.value) / Math.Max(1e-6f, k.time - p.time), s1 = (n.value - k.value) / Math.Max(1e-6f, n.time - k.time);
                slope = (s0 + s1) * 0.5f * (1f - weight) + weight * (s0 + s1) * 0.5f;
            }
            k.inTangent = slope;
            k.outTangent = slope;
            m_Keys[index] = k;
        }

        // Cubic Hermite evaluation between the keys, clamped outside them.
        public float Evaluate(float time)
        {
            // preWrapMode and postWrapMode are ignored here, so Loop and PingPong still clamp,
            // unlike Unity, which wraps by them.
            if (m_Keys.Length == 0) return 0f;
            if (time <= m_Keys[0].time) return m_Keys[0].value;
            var last = m_Keys[m_Keys.Length - 1];
            if (time >= last.time) return last.value;
            for (int i = 1; i < m_Keys.Length; i++)
            {
                var a = m_Keys[i - 1];
                var b = m_Keys[i];
                if (time > b.time) continue;
                float dt = b.time - a.time;
                if (dt <= 0f) return b.value;
                float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
                return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * dt * a.outTangent + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * dt * b.inTangent;
            }
            return last.value;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Vulkan = 21 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, Transparent = 3000, Overlay = 4000 }
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum TextureDimension { Unknown = -1, None = 0, Tex2D = 2, Tex3D = 3, Cube = 4 }
    public enum VertexAttribute { Position = 0, Normal = 1, Tangent = 2, Color = 3, TexCoord0 = 4, TexCoord1 = 5, BlendWeight = 12, BlendIndices = 13 }
    public enum VertexAttributeFormat { Float32 = 0, Float16 = 1, UNorm8 = 2, SNorm8 = 3, UNorm16 = 4, SNorm16 = 5, UInt8 = 6, SInt8 = 7, UInt16 = 8, SInt16 = 9, UInt32 = 10, SInt32 = 11 }

    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
            baseVertex = 0;
        }

        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
        public MeshTopology topology { get; set; }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4, R16G16B16A16_SFloat = 48 }

    public static class GraphicsFormatUtility
    {
        public static bool IsSRGBFormat(GraphicsFormat format) => format.ToString().EndsWith("_SRGB");
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        private readonly T[] items;

        public NativeArray(T[] array) { items = array; }
        public NativeArray(int length, Allocator allocator) { items = new T[length]; }

        public int Length => items?.Length ?? 0;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public T[] ToArray() => (T[])items.Clone();
        public void Dispose() { }
    }
}
