// Stand-in for Unity's engine (UnityEngine): shaders, materials, textures, meshes, renderers, cameras, lights, text and fonts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32, ARGB32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum LightType { Spot, Directional, Point }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> registered = new();
        internal readonly HashSet<string> properties = new();
        public bool isSupported { get; internal set; } = true;

        // The host registers the shaders the game has, with the properties each declares.
        internal static Shader Register(string name, params string[] props)
        {
            var s = new Shader { name = name };
            s.properties.UnionWith(props);
            registered[name] = s;
            return s;
        }
        public static Shader Find(string name) => name != null && registered.TryGetValue(name, out var s) ? s : null;
    }

    public class Material : Object
    {
        internal readonly Dictionary<string, object> values = new();
        public Shader shader;
        public Color color = Color.white;
        public Texture mainTexture;

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : "Material"; }
        public Material(Material source)
        {
            shader = source.shader; color = source.color; mainTexture = source.mainTexture; name = source.name;
            foreach (var p in source.values) values[p.Key] = p.Value;
        }
        public bool HasProperty(string n) => shader != null && shader.properties.Contains(n);
        public void SetFloat(string n, float v) => values[n] = v;
        public void SetColor(string n, Color v) => values[n] = v;
        public void SetTexture(string n, Texture v) => values[n] = v;
        public void SetVector(string n, Vector4 v) => values[n] = v;
        internal override Object CloneAsset() => new Material(this);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        internal Color[] pixels;
        static Texture2D white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// Format and mipChain are ignored here, and pixels are always kept as Color values, unlike
        /// Unity, which stores the requested format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
            pixels = new Color[width * height];
        }
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4) { name = "white" }; Array.Fill(white.pixels, Color.white); }
                return white;
            }
        }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        /// <summary>
        /// Out-of-range coordinates are always clamped here, whatever wrapMode says, while Unity
        /// repeats them when the wrap mode is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixels32(Color32[] c) { for (int i = 0; i < pixels.Length && i < c.Length; i++) pixels[i] = c[i]; }
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            Color a = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx);
            Color b = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx);
            return Color.Lerp(a, b, fy);
        }
        /// <summary>
        /// Empty here, because pixels are read straight from the array; in Unity, Apply uploads the
        /// changes to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
    }

    public class RenderTexture : Texture
    {
        internal readonly byte[] buffer;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width; this.height = height;
            buffer = new byte[width * height * 4];
        }
        public void Release() { }
    }

    public struct AsyncGPUReadbackRequest
    {
        internal byte[] data;
        public bool hasError => data == null;
        /// <summary>
        /// The layer argument is ignored here, and the bytes come back as a Span over the copied
        /// array instead of Unity's NativeArray.
        /// </summary>
        public Span<T> GetData<T>(int layer) where T : struct => MemoryMarshal.Cast<byte, T>(data.AsSpan());
    }

    public static class AsyncGPUReadback
    {
        internal static readonly List<(byte[] data, Action<AsyncGPUReadbackRequest> done)> pending = new();

        // The copy is taken now and handed back after the next frame's rendering.
        public static void Request(RenderTexture rt, int mip, TextureFormat format, Action<AsyncGPUReadbackRequest> done) =>
            pending.Add(((byte[])rt.buffer.Clone(), done));

        internal static void Complete()
        {
            var ready = pending.ToList();
            pending.Clear();
            foreach (var r in ready) r.done(new AsyncGPUReadbackRequest { data = r.data });
        }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Vector3[] normals { get; private set; } = new Vector3[0];
        public void MarkDynamic() { }
        /// <summary>
        /// Empty here, whereas Unity computes the mesh bounds from its vertices.
        /// </summary>
        public void RecalculateBounds() { }
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
                Vector3 f = Vector3.Cross(b - a, c - a);
                n[triangles[i]] += f; n[triangles[i + 1]] += f; n[triangles[i + 2]] += f;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        bool ownCopy;

        // Like Unity: the first read hands out a copy owned by this renderer.
        public Material material
        {
            get
            {
                if (!ownCopy && sharedMaterial != null) { sharedMaterial = new Material(sharedMaterial); ownCopy = true; }
                return sharedMaterial;
            }
            set { sharedMaterial = value; ownCopy = true; }
        }
        /// <summary>
        /// A renderer holds only one material here, so this has at most one entry, while Unity's
        /// renderers can hold several.
        /// </summary>
        public Material[] materials => sharedMaterial == null ? new Material[0] : new[] { material };
        internal override Object CloneAsset() { var r = (Renderer)base.CloneAsset(); r.ownCopy = false; return r; }
    }

    public class MeshRenderer : Renderer { }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float farClipPlane = 1000f;
        public float depth;
        public RenderTexture targetTexture;

        public static Camera[] allCameras =>
            FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();
        public static Camera main => allCameras.FirstOrDefault(c => c.tag == "MainCamera");

        /// <summary>
        /// Only field of view, far clip plane, depth, target texture and the transform are copied
        /// here, while Unity copies all of the camera's settings.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; farClipPlane = other.farClipPlane;
            depth = other.depth; targetTexture = other.targetTexture;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }

        // Perspective projection onto a screen of Screen.width x Screen.height; z is the depth in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float z = local.z;
            // The screen size is always Screen's here, even with a targetTexture set, whereas
            // Unity uses the camera's own pixel size.
            float t = MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2f), aspect = (float)Screen.width / Screen.height;
            float d = Mathf.Abs(z) < 1e-6f ? 1e-6f : z;
            return new Vector3((local.x / (d * t * aspect) + 1f) / 2f * Screen.width, (local.y / (d * t) + 1f) / 2f * Screen.height, z);
        }
    }

    public class Light : Behaviour
    {
        public LightType type;
        public float range = 10f;
        public float intensity = 1f;
        public Color color = Color.white;
    }

    public class Font : Object
    {
        public Material material { get; private set; }
        /// <summary>
        /// The size argument is ignored here, and only the first name is kept.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] names, int size) =>
            new Font { name = names.Length > 0 ? names[0] : "Arial", material = new Material(Shader.Find("GUI/Text Shader")) };
    }

    public class TextMesh : Component
    {
        public string text;
        public Font font;
        public int fontSize;
        public float characterSize = 1f;
        public TextAnchor anchor;
        public Color color = Color.white;
    }
}
