// Stand-in for the Unity engine's rendering, audio and input types: meshes, materials with named
// properties, shaders of the HD render pipeline by name, textures (PNG through the StbImageSharp and
// StbImageWriteSharp packages), sprites, lights, cameras, colliders, audio clips and sources, and the
// input system's mouse. Nothing is drawn or played: they only hold what the plug-in sets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point }
    public enum AudioRolloffMode { Logarithmic, Linear }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        public Vector3[] vertices { get => _vertices; set { _vertices = value; RecalculateBounds(); } }
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Bounds bounds;
        public void RecalculateBounds()
        {
            bounds = new Bounds(_vertices.Length > 0 ? _vertices[0] : Vector3.zero, Vector3.zero);
            foreach (var v in _vertices) bounds.Encapsulate(v);
        }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which computes normals from the triangles.
        /// </summary>
        public void RecalculateNormals() { }

        static readonly Dictionary<PrimitiveType, Mesh> Primitives = new Dictionary<PrimitiveType, Mesh>();
        // Every primitive is a plain octahedron of radius 0.5.
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (!Primitives.TryGetValue(type, out var m))
                Primitives[type] = m = new Mesh
                {
                    name = type.ToString(),
                    vertices = new[] { Vector3.right * 0.5f, Vector3.right * -0.5f, Vector3.up * 0.5f, Vector3.up * -0.5f, Vector3.forward * 0.5f, Vector3.forward * -0.5f },
                    triangles = new[] { 0, 2, 4, 2, 1, 4, 1, 3, 4, 3, 0, 4, 2, 0, 5, 1, 2, 5, 3, 1, 5, 0, 3, 5 },
                };
            return m;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        [NonSerialized] bool _ownMaterial;
        // The first read gives this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                if (!_ownMaterial && sharedMaterial != null) sharedMaterial = new Material(sharedMaterial);
                _ownMaterial = true;
                return sharedMaterial;
            }
            set { sharedMaterial = value; _ownMaterial = true; }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Shader : Object
    {
        internal string[] properties;
        internal string mainColor, mainTexture;
        static readonly Dictionary<string, Shader> Pipeline = new Dictionary<string, Shader>
        {
            ["HDRP/Lit"] = new Shader
            {
                name = "HDRP/Lit", mainColor = "_BaseColor", mainTexture = "_BaseColorMap",
                properties = new[] { "_BaseColor", "_BaseColorMap", "_Metallic", "_Smoothness", "_DoubleSidedEnable", "_EmissiveColor", "_EmissiveColorMap", "_NormalMap", "_NormalScale" },
            },
            ["HDRP/Unlit"] = new Shader
            {
                name = "HDRP/Unlit", mainColor = "_UnlitColor", mainTexture = "_UnlitColorMap",
                properties = new[] { "_UnlitColor", "_UnlitColorMap" },
            },
        };
        /// <summary>
        /// Only the two HDRP shaders above are known here, so any other name gives null.
        /// </summary>
        public static Shader Find(string name) => Pipeline.TryGetValue(name, out var s) ? s : null;
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        int _queue = -1;
        public Shader shader { get; }

        public Material(Shader shader) { this.shader = shader ?? throw new ArgumentNullException(nameof(shader)); }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _queue = source._queue;
            foreach (var kv in source._values) _values[kv.Key] = kv.Value;
            _keywords.UnionWith(source._keywords);
        }

        // An opaque material of the pipeline draws in queue 2000.
        public int renderQueue { get => _queue >= 0 ? _queue : 2000; set => _queue = value; }
        public bool HasProperty(string n) => shader.properties.Contains(n);
        public void SetColor(string n, Color c) => _values[n] = c;
        public Color GetColor(string n) => _values.TryGetValue(n, out var v) && v is Color c ? c : default;
        public void SetFloat(string n, float f) => _values[n] = f;
        public float GetFloat(string n) => _values.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public void SetTexture(string n, Texture t) => _values[n] = t;
        public Texture GetTexture(string n) => _values.TryGetValue(n, out var v) ? v as Texture : null;
        public void EnableKeyword(string k) => _keywords.Add(k);
        public Color color { get => GetColor(shader.mainColor); set => SetColor(shader.mainColor, value); }
        public Texture mainTexture { get => GetTexture(shader.mainTexture); set => SetTexture(shader.mainTexture, value); }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
    }

    // Pixels are stored bottom row first, as in the engine.
    public sealed class Texture2D : Texture
    {
        internal Color32[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// format and mipChain are ignored in this stub, unlike Unity, which uses them for storage
        /// and mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        /// <summary>
        /// Does nothing here, unlike Unity, which uploads the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true) { }

        internal void Resize(int w, int h, Func<int, Color32> topDownPixel)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = topDownPixel((h - 1 - i / w) * w + i % w);
        }
    }

    public static class ImageConversion
    {
        // False, with the texture untouched, when the bytes are not an image.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            var d = img.Data;
            tex.Resize(img.Width, img.Height, i => new Color32(d[i * 4], d[i * 4 + 1], d[i * 4 + 2], d[i * 4 + 3]));
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var data = new byte[w * h * 4];
            for (int i = 0; i < w * h; i++)
            {
                var c = tex.pixels[(h - 1 - i / w) * w + i % w];
                data[i * 4] = c.r; data[i * 4 + 1] = c.g; data[i * 4 + 2] = c.b; data[i * 4 + 3] = c.a;
            }
            using (var ms = new MemoryStream())
            {
                new ImageWriter().WritePng(data, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
                return ms.ToArray();
            }
        }
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// Keeps only the texture's name and ignores rect and pivot, unlike Unity, whose sprite
        /// holds the texture, rect and pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { name = texture.name };
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float range = 10f, intensity = 1f;
        public Color color = Color.white;
    }

    public sealed class Camera : Behaviour { }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
    }

    public sealed class AudioClip : Object
    {
        float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f;
        public bool loop, playOnAwake = true;
        public AudioRolloffMode rolloffMode;
        public bool isPlaying { get; private set; }
        // Not in the engine: the last clip given to PlayOneShot, for the host program to show.
        public AudioClip lastOneShot { get; private set; }

        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        /// <summary>
        /// volumeScale is ignored and nothing plays, unlike Unity, which plays the clip at that
        /// scaled volume.
        /// </summary>
        public void PlayOneShot(AudioClip c, float volumeScale = 1f) => lastOneShot = c;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.InputSystem
{
    public sealed class Mouse
    {
        /// <summary>
        /// Always a mouse here, unlike the input system, which gives null when no mouse is
        /// connected.
        /// </summary>
        public static Mouse current { get; } = new Mouse();
        public Controls.ButtonControl leftButton { get; } = new Controls.ButtonControl();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public sealed class ButtonControl
    {
        int _frame = -1;
        public bool wasPressedThisFrame => _frame == Time.frameCount;
        // Not in the input system: the host program presses the button for the next frame.
        public void PressNextFrame() => _frame = Time.frameCount + 1;
    }
}
