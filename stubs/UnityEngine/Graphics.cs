// Stand-in for Unity's textures, sprites, shaders, materials and Graphics.Blit (not the real engine): CPU pixel buffers, sampling and property bags.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FilterMode { Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Texture : Object
    {
        internal Color32[] m_pixels = new Color32[0];
        internal int m_width, m_height;
        public int width => m_width;
        public int height => m_height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        internal void Allocate(int w, int h) { m_width = w; m_height = h; m_pixels = new Color32[w * h]; }

        internal Color Texel(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % m_width) + m_width) % m_width; y = ((y % m_height) + m_height) % m_height; }
            else { x = Math.Max(0, Math.Min(m_width - 1, x)); y = Math.Max(0, Math.Min(m_height - 1, y)); }
            return m_pixels[y * m_width + x];
        }
        /// <summary>
        /// Always bilinear from the full-size pixels: filterMode is not read, and there are no mip
        /// levels for Unity's Trilinear filtering to blend between.
        /// </summary>
        internal Color Sample(float u, float v)
        {
            if (m_width == 0 || m_height == 0) return Color.clear;
            float fx = u * m_width - 0.5f, fy = v * m_height - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = Color.Lerp(Texel(x0, y0), Texel(x0 + 1, y0), tx), b = Color.Lerp(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), tx);
            return Color.Lerp(a, b, ty);
        }
        internal override Object CloneObject()
        {
            var c = (Texture)base.CloneObject();
            c.m_pixels = (Color32[])m_pixels.Clone();
            return c;
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Allocate(width, height);
        }
        public bool isReadable { get; private set; } = true;
        void CheckReadable() { if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts."); }
        public Color32[] GetPixels32() { CheckReadable(); return (Color32[])m_pixels.Clone(); }
        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != m_pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data available in the source array.");
            Array.Copy(colors, m_pixels, colors.Length);
        }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            RenderTexture rt = RenderTexture.active;
            // With no active render texture nothing is read here; Unity then reads from the
            // screen.
            if (rt == null) return;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int px = sx + x, py = sy + y, dx = destX + x, dy = destY + y;
                    if (px < 0 || py < 0 || px >= rt.m_width || py >= rt.m_height || dx < 0 || dy < 0 || dx >= m_width || dy >= m_height) continue;
                    m_pixels[dy * m_width + dx] = rt.m_pixels[py * rt.m_width + px];
                }
        }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> s_pool = new List<RenderTexture>();
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { Allocate(width, height); this.format = format; }
        public RenderTextureFormat format { get; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            RenderTexture rt = s_pool.FirstOrDefault(r => r && r.m_width == width && r.m_height == height && r.format == format);
            // A reused buffer is cleared in this stub; Unity gives no promise about what a
            // temporary texture holds.
            if (rt != null) { s_pool.Remove(rt); Array.Clear(rt.m_pixels, 0, rt.m_pixels.Length); return rt; }
            return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp && !s_pool.Contains(temp)) s_pool.Add(temp); }
    }

    public static class Graphics
    {
        // Each destination pixel samples the source at uv * scale + offset.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // A null dest does nothing here, where Unity's Blit draws to the screen; this stub
            // also leaves RenderTexture.active alone, while Unity makes dest the active render
            // target.
            if (dest == null || source == null) return;
            for (int y = 0; y < dest.m_height; y++)
                for (int x = 0; x < dest.m_width; x++)
                {
                    float u = (x + 0.5f) / dest.m_width * scale.x + offset.x, v = (y + 0.5f) / dest.m_height * scale.y + offset.y;
                    dest.m_pixels[y * dest.m_width + x] = source.Sample(u, v);
                }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError("Could not create a sprite: the rect lies outside the texture.");
                return null;
            }
            return new Sprite { texture = texture, textureRect = rect };
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, string[]> s_known = new Dictionary<string, string[]>
        {
            // The shaders asked for here, with the properties asked about.
            ["Standard"] = new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_SpecularHighlights", "_GlossyReflections" },
            ["UI/Default"] = new[] { "_MainTex", "_Color" },
        };
        internal HashSet<string> m_properties;
        Shader(string name, IEnumerable<string> props) { this.name = name; m_properties = new HashSet<string>(props); }
        public bool isSupported => true;
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (s_shaders.TryGetValue(name, out Shader s) && s) return s;
            // Only Standard and UI/Default are found here, each with a fixed list for HasProperty;
            // Unity finds any shader in the build and uses its real properties.
            if (!s_known.TryGetValue(name, out string[] props)) return null;
            return s_shaders[name] = new Shader(name, props);
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        readonly HashSet<string> m_keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            foreach (var kv in source.m_values) m_values[kv.Key] = kv.Value;
            m_keywords.UnionWith(source.m_keywords);
        }
        public Shader shader { get; set; }
        public bool HasProperty(string name) => shader != null && shader.m_properties.Contains(name);
        T Get<T>(string name, T fallback) => m_values.TryGetValue(name, out object v) && v is T t ? t : fallback;
        public void SetColor(string name, Color value) => m_values[name] = value;
        public Color GetColor(string name) => Get(name, name == "_Color" && HasProperty(name) ? Color.white : new Color(0, 0, 0, 0));
        public void SetFloat(string name, float value) => m_values[name] = value;
        public float GetFloat(string name) => Get(name, 0f);
        public void SetTexture(string name, Texture value) => m_values[name] = value;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        internal override Object CloneObject() => new Material(this);
    }

    public class Font : Object
    {
        public Font(string name) { this.name = name; }
    }
}
