// Stand-in for Unity's rendering data types: textures, shaders, materials, meshes, sprites and the
// renderer components. Nothing is drawn; each type only holds the data it is given so that it can
// be read back. Written from how the plug-in calls them.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        EmissiveIsBlack = 4,
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
    }

    // Pixels are kept as raw bytes in the texture's format (RGBA32/ARGB32: 4 a pixel, RGB24: 3,
    // Alpha8: 1), row 0 at the bottom as in Unity.
    public class Texture2D : Texture
    {
        private byte[] _data;
        public TextureFormat format { get; private set; }
        // How many times Apply uploaded the pixels (a stand-in read-back).
        public int applyCount { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D needs a positive size");
            this.width = width; this.height = height;
            format = textureFormat;
            // mipChain and linear are ignored and only the top level is stored, so
            // GetRawTextureData returns fewer bytes than Unity gives for a texture with a mip
            // chain; a 4x4 RGBA32 texture holds 64 bytes here whatever mipChain says.
            _data = new byte[width * height * BytesPerPixel(textureFormat)];
        }

        private static int BytesPerPixel(TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.Alpha8: return 1;
                case TextureFormat.ARGB4444: return 2;
                case TextureFormat.RGB24: return 3;
                default: return 4;
            }
        }

        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);
        /// <summary>
        /// miplevel is ignored, so the colours always go to the top level, whereas Unity writes the
        /// named mip level.
        /// </summary>
        public void SetPixels32(Color32[] colors, int miplevel)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length != width * height)
                throw new ArgumentException("SetPixels32 needs width*height colours");
            // A new buffer each time, so a copy made by Instantiate never shares pixels.
            _data = new byte[_data.Length];
            for (int i = 0; i < colors.Length; i++) Put(i, colors[i]);
        }

        private void Put(int i, Color32 c)
        {
            switch (format)
            {
                case TextureFormat.Alpha8: _data[i] = c.a; break;
                case TextureFormat.ARGB4444:
                    _data[i * 2] = (byte)((c.a & 0xF0) | (c.r >> 4));
                    _data[i * 2 + 1] = (byte)((c.g & 0xF0) | (c.b >> 4)); break;
                case TextureFormat.RGB24: _data[i * 3] = c.r; _data[i * 3 + 1] = c.g; _data[i * 3 + 2] = c.b; break;
                case TextureFormat.ARGB32:
                    _data[i * 4] = c.a; _data[i * 4 + 1] = c.r; _data[i * 4 + 2] = c.g; _data[i * 4 + 3] = c.b; break;
                default:
                    _data[i * 4] = c.r; _data[i * 4 + 1] = c.g; _data[i * 4 + 2] = c.b; _data[i * 4 + 3] = c.a; break;
            }
        }

        private Color32 Get(int i)
        {
            switch (format)
            {
                case TextureFormat.Alpha8: return new Color32(0, 0, 0, _data[i]);
                case TextureFormat.ARGB4444:
                {
                    int a = _data[i * 2] & 0xF0, r = (_data[i * 2] & 0x0F) << 4;
                    int g = _data[i * 2 + 1] & 0xF0, b = (_data[i * 2 + 1] & 0x0F) << 4;
                    return new Color32((byte)(r | r >> 4), (byte)(g | g >> 4), (byte)(b | b >> 4), (byte)(a | a >> 4));
                }
                case TextureFormat.RGB24: return new Color32(_data[i * 3], _data[i * 3 + 1], _data[i * 3 + 2], 255);
                case TextureFormat.ARGB32: return new Color32(_data[i * 4 + 1], _data[i * 4 + 2], _data[i * 4 + 3], _data[i * 4]);
                default: return new Color32(_data[i * 4], _data[i * 4 + 1], _data[i * 4 + 2], _data[i * 4 + 3]);
            }
        }

        public Color GetPixel(int x, int y)
        {
            // Coordinates are always clamped, whatever wrapMode says, whereas Unity repeats them
            // when the wrap mode is Repeat; for a texture 4 wide, x = 5 reads column 3 here where
            // Unity would read column 1.
            x = Math.Max(0, Math.Min(width - 1, x)); y = Math.Max(0, Math.Min(height - 1, y));
            Color32 c = Get(y * width + x);
            return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        }

        // Raw bytes in the texture's format; the mip chain is not kept, so the top level is enough.
        public void LoadRawTextureData(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (data.Length < _data.Length)
                throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            var copy = new byte[_data.Length];
            Buffer.BlockCopy(data, 0, copy, 0, copy.Length);
            _data = copy;
        }

        public byte[] GetRawTextureData() => (byte[])_data.Clone();

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Only the counter changes, since updateMipmaps and makeNoLongerReadable are ignored; the
        /// pixels stay readable afterwards, while in Unity GetPixel and GetRawTextureData fail once
        /// makeNoLongerReadable was true.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { applyCount++; }
    }

    // Every name is a stock shader here: Find hands out one Shader per name.
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_byName = new Dictionary<string, Shader>(StringComparer.Ordinal);

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (s_byName.TryGetValue(name, out Shader s) && s != null) return s;
            // Unity's Shader.Find returns null for a name that has no shader; here any non-empty
            // name gets a new Shader, and later calls with that name return the same one.
            s = new Shader { name = name };
            s_byName[name] = s;
            return s;
        }
    }

    // The stand-in's shaders have every property, so HasProperty is always true; a texture that was
    // set can be read back with GetTexture.
    public class Material : Object
    {
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        private int _renderQueue = -1;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
            name = shader.name;
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader; name = source.name; _renderQueue = source._renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            foreach (var kv in source._textures) _textures[kv.Key] = kv.Value;
            foreach (var kv in source._colors) _colors[kv.Key] = kv.Value;
            foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
            _keywords.UnionWith(source._keywords);
        }

        public Shader shader { get; set; }
        // -1 means "the shader's own queue", which the stand-in takes as Geometry (2000).
        public int renderQueue { get => _renderQueue < 0 ? 2000 : _renderQueue; set => _renderQueue = value; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>
        /// Unity answers false for a property the shader does not have.
        /// </summary>
        public bool HasProperty(string name) => true;
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out Texture t) ? t : null;
        public void SetColor(string name, Color value) => _colors[name] = value;
        public void SetFloat(string name, float value) => _floats[name] = value;
        public void SetInt(string name, int value) => _floats[name] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }

    // Vertex data is stored as given and handed back as copies, as Unity does.
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private int[] _triangles = new int[0];
        private Vector2[][] _uvs = new Vector2[8][];
        private Color32[] _colors;
        private Matrix4x4[] _bindposes = new Matrix4x4[0];
        // The one bone each vertex follows (the stand-in's single-weight skinning), or null.
        internal int[] BoneOfVertex;

        public bool isReadable { get; set; } = true;
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;

        public Vector3[] vertices
        {
            get { if (!isReadable) throw new InvalidOperationException("Not allowed to access vertices on mesh '" + name + "'"); return (Vector3[])_vertices.Clone(); }
            set { _vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; RecalculateBounds(); }
        }
        public int[] triangles
        {
            get => (int[])_triangles.Clone();
            set { int[] t = value ?? new int[0]; Check(t, 0, t.Length); _triangles = (int[])t.Clone(); RecalculateBounds(); }
        }
        public Color32[] colors32 { get => _colors != null ? (Color32[])_colors.Clone() : new Color32[0]; set => _colors = value != null ? (Color32[])value.Clone() : null; }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])_bindposes.Clone(); set => _bindposes = value != null ? (Matrix4x4[])value.Clone() : new Matrix4x4[0]; }

        public void MarkDynamic() { }

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            _vertices = new Vector3[0]; _triangles = new int[0]; _colors = null; BoneOfVertex = null;
            _uvs = new Vector2[8][];
            bounds = default(Bounds);
        }

        public void SetVertices(Vector3[] inVertices) => SetVertices(inVertices, 0, inVertices?.Length ?? 0);
        public void SetVertices(Vector3[] inVertices, int start, int length)
        {
            _vertices = Slice(inVertices, start, length);
            RecalculateBounds();
        }
        public void SetVertices(List<Vector3> inVertices) => SetVertices(inVertices?.ToArray());

        public void SetUVs(int channel, Vector2[] uvs, int start, int length)
        {
            if (channel < 0 || channel >= _uvs.Length) throw new ArgumentOutOfRangeException(nameof(channel));
            SameCount(length, "uv");
            var all = (Vector2[][])_uvs.Clone();
            all[channel] = Slice(uvs, start, length);
            _uvs = all;
        }

        public void SetColors(Color32[] inColors) => SetColors(inColors, 0, inColors?.Length ?? 0);
        public void SetColors(Color32[] inColors, int start, int length)
        {
            SameCount(length, "colors");
            _colors = Slice(inColors, start, length);
        }

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, 0, triangles?.Length ?? 0, submesh, true, 0);
        public void SetTriangles(int[] triangles, int trianglesStart, int trianglesLength, int submesh,
            bool calculateBounds = true, int baseVertex = 0)
        {
            // Unity accepts any submesh below subMeshCount; this stub allows only 0.
            if (submesh != 0) throw new ArgumentOutOfRangeException(nameof(submesh), "the stand-in mesh has one submesh");
            int[] t = Slice(triangles, trianglesStart, trianglesLength);
            for (int i = 0; i < t.Length; i++) t[i] += baseVertex;
            Check(t, 0, t.Length);
            _triangles = t;
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default(Bounds); return; }
            Bounds b = new Bounds(_vertices[0], Vector3.zero);
            for (int i = 1; i < _vertices.Length; i++) b.Encapsulate(_vertices[i]);
            bounds = b;
        }

        private void SameCount(int length, string what)
        {
            if (length != _vertices.Length)
                throw new ArgumentException("Mesh." + what + " needs as many entries as the mesh has vertices (" + _vertices.Length + "), got " + length);
        }

        private void Check(int[] t, int start, int length)
        {
            if (length % 3 != 0) throw new ArgumentException("Failed setting triangles: the index count must be a multiple of 3");
            for (int i = start; i < start + length; i++)
                if (t[i] < 0 || t[i] >= _vertices.Length)
                    throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
        }

        private static T[] Slice<T>(T[] source, int start, int length)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (start < 0 || length < 0 || start + length > source.Length) throw new ArgumentOutOfRangeException(nameof(length));
            T[] result = new T[length];
            Array.Copy(source, start, result, 0, length);
            return result;
        }

        // Copies everything into target (used by SkinnedMeshRenderer.BakeMesh).
        internal void CopyTo(Mesh target, Vector3[] vertices)
        {
            target.Clear();
            target._vertices = vertices;
            target._triangles = (int[])_triangles.Clone();
            target._uvs = (Vector2[][])_uvs.Clone();
            target._colors = _colors != null ? (Color32[])_colors.Clone() : null;
            target.RecalculateBounds();
        }
    }

    public sealed class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
                throw new ArgumentException("Could not create sprite: the rectangle lies outside the texture");
            // Only the texture is stored: rect is checked against it, and pivot and pixelsPerUnit
            // are ignored, whereas Unity's Sprite keeps all three.
            return new Sprite { texture = texture };
        }

        public Texture2D texture { get; private set; }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];

        public bool enabled { get; set; } = true;
        // Drawn when enabled on an active object: the stand-in has no camera culling.
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public string sortingLayerName { get; set; } = "Default";
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                Material[] m = _materials.Length > 0 ? (Material[])_materials.Clone() : new Material[1];
                m[0] = value;
                _materials = m;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value != null ? (Material[])value.Clone() : new Material[0];
        }
    }

    public class MeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] _bones = new Transform[0];
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Transform[] bones { get => (Transform[])_bones.Clone(); set => _bones = value != null ? (Transform[])value.Clone() : new Transform[0]; }

        // The mesh in its current pose, in this renderer's space. A vertex that follows a bone
        // (each follows at most one in the stand-in) is carried by that bone's move since the
        // bind pose; any other keeps its rest position.
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            Mesh source = sharedMesh;
            if (source == null) { mesh.Clear(); return; }
            Vector3[] v = source.vertices;
            int[] boneOf = source.BoneOfVertex;
            Matrix4x4[] binds = source.bindposes;
            if (boneOf != null && binds.Length == _bones.Length)
            {
                Matrix4x4 toLocal = transform.worldToLocalMatrix;
                for (int i = 0; i < v.Length && i < boneOf.Length; i++)
                {
                    int b = boneOf[i];
                    if (b < 0 || b >= _bones.Length || _bones[b] == null) continue;
                    v[i] = (toLocal * _bones[b].localToWorldMatrix * binds[b]).MultiplyPoint3x4(v[i]);
                }
            }
            source.CopyTo(mesh, v);
        }
    }
}
