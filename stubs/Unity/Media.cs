// Stand-in for Unity's rendering and sound, kept as plain data: nothing is drawn or heard. Shaders
// declare their properties, materials hold values by name, PNGs are read for their size only.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        public readonly List<AudioMixerGroup> groups = new();
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => groups.Where(g => g.name.Contains(subPath)).ToArray();
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer;
    }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum AudioRolloffMode { Logarithmic, Linear }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new();
        readonly (string name, ShaderPropertyType type)[] props;

        static Shader()
        {
            new Shader("Standard", "_Color _EmissionColor", "_MainTex _BumpMap _MetallicGlossMap _EmissionMap",
                       "_Metallic _Glossiness _GlossMapScale _SmoothnessTextureChannel _BumpScale _Mode _SrcBlend _DstBlend _ZWrite");
            new Shader("Sprites/Default", "_Color", "_MainTex", "");
            new Shader("Unlit/Color", "_Color", "", "");
            new Shader("Particles/Standard Unlit", "_Color _EmissionColor", "_MainTex", "_Mode _SrcBlend _DstBlend _ZWrite");
        }

        // The host's part: a shader by name, with its colour, texture and number properties.
        public Shader(string name, string colors, string textures, string floats)
        {
            IEnumerable<(string, ShaderPropertyType)> Of(string list, ShaderPropertyType t)
                => list.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(p => (p, t));
            this.name = name;
            props = Of(colors, ShaderPropertyType.Color).Concat(Of(textures, ShaderPropertyType.Texture))
                    .Concat(Of(floats, ShaderPropertyType.Float)).ToArray();
            known[name] = this;
            persistent = true;
        }

        public static Shader Find(string name) => known.TryGetValue(name, out var s) ? s : null;
        /// <summary>
        /// Always true here, whereas Unity reports whether the shader can run on the current
        /// graphics hardware.
        /// </summary>
        public bool isSupported => true;
        public int GetPropertyCount() => props.Length;
        public string GetPropertyName(int i) => props[i].name;
        public ShaderPropertyType GetPropertyType(int i) => props[i].type;
        internal bool Has(string p) => props.Any(x => x.name == p);
    }

    public class Material : Object
    {
        public Shader shader;
        public int renderQueue = 2000;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;
        readonly Dictionary<string, object> values = new();
        readonly HashSet<string> keywords = new();

        public Material(Shader shader) => this.shader = shader;
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public bool HasProperty(string p) => shader && shader.Has(p);
        /// <summary>
        /// A property never set gives the type's default here (0, a zero colour, null), whereas
        /// Unity gives the default value declared by the shader.
        /// </summary>
        T Get<T>(string p) => values.TryGetValue(p, out var v) ? (T)v : default;
        public void SetFloat(string p, float v) => values[p] = v;
        public float GetFloat(string p) => Get<float>(p);
        public void SetColor(string p, Color v) => values[p] = v;
        public Color GetColor(string p) => Get<Color>(p);
        public void SetTexture(string p, Texture v) => values[p] = v;
        public Texture GetTexture(string p) => Get<Texture>(p);
        public void SetTextureScale(string p, Vector2 v) => values[p + "_Scale"] = v;
        public void SetTextureOffset(string p, Vector2 v) => values[p + "_Offset"] = v;
        public void SetOverrideTag(string tag, string v) => values["Tag " + tag] = v;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
    }

    public class Texture : Object
    {
        public int width, height, anisoLevel = 1;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    public class RenderTexture : Texture { }

    public class Texture2D : Texture
    {
        Color32[] pixels;
        /// <summary>
        /// The format, mip chain and linear flags are ignored here, unlike Unity, which builds the
        /// texture with them.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true, bool linear = false)
        { this.width = width; this.height = height; }
        public void SetPixels32(Color32[] colors) => pixels = colors;
        /// <summary>
        /// Does nothing here, unlike Unity, which compresses the texture's pixels.
        /// </summary>
        public void Compress(bool highQuality) { }
        // Dropping the copy in memory leaves nothing to read back.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) pixels = null; }
    }

    public static class ImageConversion
    {
        // Takes a PNG's size from its header; the pixels themselves are not decoded here.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Anything but PNG data returns false here, unlike Unity, which also loads JPG.
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G') return false;
            tex.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            tex.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0], normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public IndexFormat indexFormat;
        public Bounds bounds;
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (var v in vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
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
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        bool own;

        // The renderer's own copy, made on first use, as the engine does.
        public Material material
        {
            get
            {
                if (!own && sharedMaterial) { sharedMaterial = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" }; own = true; }
                return sharedMaterial;
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f, intensity = 1f;
        public LightShadows shadows;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// The aspect is fixed at 16:9 here, whereas Unity derives it from the screen or render
        /// target.
        /// </summary>
        public float fieldOfView = 60f, nearClipPlane = 0.3f, aspect = 16f / 9f;

        public static Camera main => Object.live.OfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy && c.gameObject.tag == "MainCamera");

        // x and y from 0 to 1 across the view, z the depth in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            var h = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * v.z;
            return new Vector3(0.5f + v.x / (2f * h * aspect), 0.5f + v.y / (2f * h), v.z);
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public float pixelsPerUnit;
        public Bounds bounds => new(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
        /// <summary>
        /// The pivot is ignored here, so bounds are always centred on the origin, unlike Unity,
        /// where the pivot shifts the bounds' centre.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new() { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };
    }

    public class AudioClip : Object
    {
        public int samples, channels, frequency;
        float[] data;
        public float length => (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] d, int offsetSamples) { Array.Copy(d, 0, data, offsetSamples, Math.Min(d.Length, data.Length - offsetSamples)); return true; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, time;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;
        public bool loop, isPlaying;
        /// <summary>
        /// Playing stays true here even after a non-looping clip would have ended, unlike Unity,
        /// which clears it then.
        /// </summary>
        public void Play() => isPlaying = clip;
    }
}
