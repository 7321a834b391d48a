// Stand-in for the Unity engine's assets: meshes with real combining, the two shaders the plug-in
// meets (Standard and the game's gear shader) with their property names, materials, textures, and
// PNG decoding through StbImageSharp. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] positions = Array.Empty<Vector3>();
        private Vector3[] normalList = Array.Empty<Vector3>();
        private Vector2[] uvList = Array.Empty<Vector2>();
        private List<int[]> subMeshes = new List<int[]>();

        /// <summary>
        /// Stored only: no vertex limit is checked, whereas Unity's 16-bit index format caps a mesh
        /// at 65535 vertices.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; private set; } = true;
        public Bounds bounds { get; private set; }
        public int vertexCount => positions.Length;
        public int subMeshCount => subMeshes.Count;

        public Vector3[] vertices
        {
            get
            {
                if (!isReadable) throw new InvalidOperationException($"Not allowed to access vertices on mesh '{name}' (isReadable is false)");
                return (Vector3[])positions.Clone();
            }
            set { positions = (Vector3[])value.Clone(); }
        }
        public Vector3[] normals { get { return (Vector3[])normalList.Clone(); } set { normalList = (Vector3[])value.Clone(); } }
        public Vector2[] uv { get { return (Vector2[])uvList.Clone(); } set { uvList = (Vector2[])value.Clone(); } }

        /// <summary>One submesh; setting it recalculates the bounds, as Unity does.</summary>
        public int[] triangles
        {
            get { return subMeshes.SelectMany(s => s).ToArray(); }
            set
            {
                // Only the index range is checked; Unity also rejects an index count that is not a
                // multiple of three.
                if (value.Any(i => i < 0 || i >= positions.Length)) throw new ArgumentException("triangle index out of range");
                subMeshes = new List<int[]> { (int[])value.Clone() };
                RecalculateBounds();
            }
        }

        public uint GetIndexCount(int submesh) { return (uint)subMeshes[submesh].Length; }

        public void RecalculateBounds()
        {
            if (positions.Length == 0) { bounds = default; return; }
            var b = new Bounds(positions[0], Vector3.zero);
            foreach (var p in positions) b.Encapsulate(p);
            bounds = b;
        }

        /// <summary>With markNoLongerReadable the vertices can no longer be read back.</summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        /// <summary>Concatenates the instances' submeshes, each moved by its matrix when useMatrices
        /// is set; without mergeSubMeshes every instance becomes one submesh.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData)
        {
            // Only positions, normals and the first UV set are carried over, and hasLightmapData
            // is ignored; Unity also combines tangents, colors and the other UV sets.
            var p = new List<Vector3>(); var n = new List<Vector3>(); var u = new List<Vector2>(); var subs = new List<int[]>();
            foreach (var c in combine)
            {
                var m = useMatrices ? c.transform : Matrix4x4.identity;
                int offset = p.Count;
                p.AddRange(c.mesh.positions.Select(m.MultiplyPoint3x4));
                n.AddRange(c.mesh.normalList.Select(v => m.MultiplyVector(v).normalized));
                u.AddRange(c.mesh.uvList);
                var indices = c.mesh.subMeshes[c.subMeshIndex].Select(i => i + offset).ToArray();
                if (mergeSubMeshes && subs.Count == 1) subs[0] = subs[0].Concat(indices).ToArray();
                else subs.Add(indices);
            }
            positions = p.ToArray(); normalList = n.ToArray(); uvList = u.ToArray(); subMeshes = subs;
            RecalculateBounds();
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> known = new[] {
            new Shader("Standard", 5, "_Color _MainTex _Glossiness _Metallic _Mode _Cutoff _BumpMap _MetallicGlossMap _EmissionColor _EmissionMap"),
            new Shader("Cell/Player/CustomGearShader", 3, "_Color _MainTex _BumpMap _MetallicGlossMap _SupportsFPSRendering "
                + "_EnableFPSRendering _FPSWeight _EmissiveMap _EmissiveColor _EnableEmissive"),
        }.ToDictionary(s => s.name);

        internal readonly HashSet<string> properties;

        private Shader(string name, int passes, string declared)
        {
            this.name = name;
            passCount = passes;
            properties = new HashSet<string>(declared.Split(' '));
        }

        /// <summary>
        /// Always true here; Unity reports whether the shader runs on the current graphics device.
        /// </summary>
        public bool isSupported => true;
        public int passCount { get; }

        /// <summary>
        /// Only the two shaders listed above can be found; Unity finds any shader included in the
        /// build.
        /// </summary>
        public static Shader Find(string name) { return known.TryGetValue(name ?? "", out var s) ? s : null; }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, float> floats = new();
        private readonly Dictionary<string, Color> colors = new();
        private readonly Dictionary<string, Texture> textures = new();
        private readonly Dictionary<string, string> tags = new();
        private readonly HashSet<string> keywords = new();

        public Material(Shader shader) { this.shader = shader; }

        /// <summary>A copy of the source's shader, values, keywords and name.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            floats = new(source.floats); colors = new(source.colors); textures = new(source.textures);
            tags = new(source.tags); keywords = new(source.keywords);
            renderQueue = source.renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }

        public bool HasProperty(string property) { return shader != null && shader.properties.Contains(property); }
        public void SetFloat(string property, float value) { floats[property] = value; }
        public float GetFloat(string property) { return floats.TryGetValue(property, out var v) ? v : 0f; }
        public void SetColor(string property, Color value) { colors[property] = value; }
        public Color GetColor(string property) { return colors.TryGetValue(property, out var v) ? v : default; }
        public void SetTexture(string property, Texture value) { textures[property] = value; }
        public Texture GetTexture(string property) { return textures.TryGetValue(property, out var v) ? v : null; }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return keywords.Contains(keyword); }
        public void SetOverrideTag(string tag, string value) { tags[tag] = value; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public virtual bool isReadable => false;
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] pixels;
        private bool readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        /// <summary>
        /// The format, mip chain and linear flag are ignored; pixels are held as Color32 and start
        /// all zero.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width; this.height = height;
            pixels = new Color32[width * height];
        }

        public override bool isReadable => readable;

        public Color32[] GetPixels32()
        {
            if (!readable) throw new InvalidOperationException($"Texture '{name}' is not readable");
            return (Color32[])pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            if (!readable) throw new InvalidOperationException($"Texture '{name}' is not readable");
            if (colors.Length != width * height) throw new ArgumentException("SetPixels32 called with invalid number of pixels");
            pixels = (Color32[])colors.Clone();
        }

        /// <summary>
        /// Nothing is uploaded and updateMipmaps is ignored; only the readable flag changes,
        /// whereas Unity sends the pixels to the graphics device.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) readable = false; }

        internal void Replace(int w, int h, Color32[] data) { width = w; height = h; pixels = data; }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG into the texture, rows bottom first as Unity stores them; false when
        /// the bytes are no image.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null) return false;
            int w = image.Width, h = image.Height;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = (y * w + x) * 4;
                    px[(h - 1 - y) * w + x] = new Color32(image.Data[s], image.Data[s + 1], image.Data[s + 2], image.Data[s + 3]);
                }
            tex.Replace(w, h, px);
            tex.Apply(true, markNonReadable);
            return true;
        }
    }
}
