// Stand-in for the Unity engine: textures, sprites, ImageConversion (PNG header), materials and shaders.
namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Clamp = 1 }
    public class Texture : Object { public int width { get; internal set; } public int height { get; internal set; } public FilterMode filterMode; public TextureWrapMode wrapMode; }
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
    }
    public static class ImageConversion
    {
        /// <summary>
        /// Unity's LoadImage decodes the pixels and also accepts JPG; this stub only checks the
        /// header bytes and sets width and height.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != sig[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            tex.width = Be(data, 16); tex.height = Be(data, 20); return true;
        }
        static int Be(byte[] d, int o) => d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3];
    }
    public sealed class Sprite : Object
    {
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { rect = rect, pixelsPerUnit = pixelsPerUnit };
    }
    /// <summary>
    /// Unity returns null for an unknown shader name; this stub always returns a new shader.
    /// </summary>
    public class Shader : Object { public static Shader Find(string name) => new Shader { name = name }; }
    public class Material : Object
    {
        public Color color = Color.white;
        public Material(Shader shader) { }
        public Material(Material source) { color = source.color; name = source.name; }
    }
}
