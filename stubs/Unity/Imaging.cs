// Stand-in for the Unity engine (textures, sprites, fonts; PNG/JPG through StbImageSharp/StbImageWriteSharp), written for this project.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public int width { get; private set; }
        public int height { get; private set; }
        public bool isReadable { get; private set; } = true;

        /// <summary>
        /// textureFormat and mipChain are ignored: pixels are always held as float Color values
        /// with no mip levels, whereas Unity stores the texture in the requested format and can
        /// allocate a mip chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height;
            pixels = new Color[width * height];
        }

        void CheckReadable() { if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable."); }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != pixels.Length) throw new UnityException("Texture2D.SetPixels: size of data to be filled was larger than the size of data available in the texture.");
            Array.Copy(colors, pixels, pixels.Length);
        }
        public Color[] GetPixels() { CheckReadable(); return (Color[])pixels.Clone(); }
        public void Apply() => Apply(true, false);
        /// <summary>
        /// Apply only clears isReadable when asked; Unity's Apply also uploads the pixel data to
        /// the GPU and can rebuild mipmaps.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }

        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            if (data == null || data.Length == 0) return false;
            ImageResult image;
            try { image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image?.Data == null || image.Width <= 0 || image.Height <= 0) return false;
            width = image.Width; height = image.Height;
            pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
            {
                int src = (height - 1 - y) * width * 4;
                for (int x = 0; x < width; x++, src += 4)
                    pixels[y * width + x] = new Color32(image.Data[src], image.Data[src + 1], image.Data[src + 2], image.Data[src + 3]);
            }
            isReadable = !markNonReadable;
            return true;
        }

        public byte[] EncodeToPNG()
        {
            CheckReadable();
            var bytes = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            {
                int dst = (height - 1 - y) * width * 4;
                for (int x = 0; x < width; x++, dst += 4)
                {
                    Color32 c = pixels[y * width + x];
                    bytes[dst] = c.r; bytes[dst + 1] = c.g; bytes[dst + 2] = c.b; bytes[dst + 3] = c.a;
                }
            }
            using var stream = new MemoryStream();
            new ImageWriter().WritePng(bytes, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        /// <summary>
        /// pivot, pixelsPerUnit, extrude, meshType and border are accepted but dropped, so the
        /// sprite keeps only its texture and rect, whereas Unity's sprite keeps these settings.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) { Debug.LogError("Sprite.Create: texture is null"); return null; }
            if (rect.x < 0f || rect.y < 0f || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError("Could not create sprite (" + rect + ") from a " + texture.width + "x" + texture.height + " texture.");
                return null;
            }
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public sealed class Font : Object { }
}
