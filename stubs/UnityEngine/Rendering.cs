// Stand-in for UnityEngine's rendering pieces: Renderer and MeshRenderer (materials), Material, Shader, Texture and
// Texture2D (pixels really stored), Light and RenderSettings (sun, fog), Terrain and TerrainData. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        Material instance;
        bool isEnabled = true;

        public bool enabled
        {
            get { return isEnabled; }
            set { isEnabled = value; }
        }

        public Material sharedMaterial
        {
            get { return shared.Length > 0 ? shared[0] : null; }
            set
            {
                shared = new Material[] { value };
                instance = null;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])shared.Clone(); }
            set
            {
                shared = value == null ? new Material[0] : (Material[])value.Clone();
                instance = null;
            }
        }

        // Like Unity, the first read makes this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                if (instance is null && !(sharedMaterial is null))
                {
                    instance = new Material(sharedMaterial);
                    shared[0] = instance;
                }
                return instance;
            }
            set
            {
                sharedMaterial = value;
                instance = value;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        // The material properties a shader offers: the Standard shader's smoothness and metallic besides the colour
        // and main texture every shader here has.
        internal readonly HashSet<string> Properties = new HashSet<string> { "_Color", "_MainTex" };

        // Every named shader is taken as present, one instance per name.
        public static Shader Find(string name)
        {
            // Unlike Unity, whose Shader.Find returns null for a shader it cannot find, any name
            // gives a shader here, so a misspelt name still yields a material with the colour and
            // main texture properties.
            Shader s;
            if (!shaders.TryGetValue(name, out s))
            {
                s = new Shader { name = name };
                if (name == "Standard" || name == "Standard (Specular setup)")
                {
                    s.Properties.UnionWith(new[] { "_Glossiness", "_Metallic", "_BumpMap", "_EmissionColor" });
                }
                shaders[name] = s;
            }
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            color = source.color;
            mainTexture = source.mainTexture;
            name = source.name;
            foreach (KeyValuePair<string, float> pair in source.floats)
            {
                floats[pair.Key] = pair.Value;
            }
        }

        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }

        public bool HasProperty(string name)
        {
            return !(shader is null) && shader.Properties.Contains(name);
        }

        public void SetFloat(string name, float value)
        {
            floats[name] = value;
        }
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    // Pixels are kept row by row from the bottom row up, as Unity orders them.
    public class Texture2D : Texture
    {
        readonly Color32[] pixels;
        readonly int w;
        readonly int h;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// mipChain is ignored: unlike Unity, no mipmap levels are made, and the format only
        /// decides how LoadRawTextureData reads its bytes.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            w = width;
            h = height;
            format = textureFormat;
            pixels = new Color32[width * height];
        }

        public override int width { get { return w; } set { throw new NotSupportedException("Texture2D width is fixed."); } }
        public override int height { get { return h; } set { throw new NotSupportedException("Texture2D height is fixed."); } }
        public TextureFormat format { get; }

        public void SetPixel(int x, int y, Color color)
        {
            // Unity's SetPixel clamps or repeats a coordinate outside the texture by its wrap
            // mode; this stub drops the write instead, so SetPixel(-1, 0, c) on a 4x4 texture
            // changes nothing.
            if (x >= 0 && x < w && y >= 0 && y < h)
            {
                pixels[y * w + x] = color;
            }
        }

        // Raw bytes in the texture's format: 4 a pixel for RGBA32 and ARGB32, 3 for RGB24, 1 for Alpha8.
        public void LoadRawTextureData(byte[] data)
        {
            int stride = format == TextureFormat.RGB24 ? 3 : format == TextureFormat.Alpha8 ? 1 : 4;
            if (data.Length < pixels.Length * stride)
            {
                throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            }
            for (int i = 0; i < pixels.Length; i++)
            {
                int o = i * stride;
                switch (format)
                {
                    case TextureFormat.RGB24:
                        pixels[i] = new Color32(data[o], data[o + 1], data[o + 2], 255);
                        break;
                    case TextureFormat.Alpha8:
                        pixels[i] = new Color32(255, 255, 255, data[o]);
                        break;
                    case TextureFormat.ARGB32:
                        pixels[i] = new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]);
                        break;
                    default:
                        pixels[i] = new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]);
                        break;
                }
            }
        }

        public void Apply()
        {
            Apply(true, false);
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // Nothing to upload; the pixels stay readable here so tests can look at them.
        }
    }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
    }

    public static class RenderSettings
    {
        public static Light sun { get; set; }
        public static bool fog { get; set; }
        public static float fogDensity { get; set; }
    }

    public class TerrainData : Object
    {
    }

    public class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
    }
}
