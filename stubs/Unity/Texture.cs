// Stand-in for UnityEngine's textures (Texture, Texture2D, RenderTexture), Graphics.Blit and
// ImageConversion.LoadImage: real pixel arrays, row y = 0 at the bottom, PNG/JPEG decoding through
// StbImageSharp. Written from the mod's calls only; no GPU.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1
    }

    public class Texture : Object
    {
        /// <summary>Pixels row by row, starting with the bottom row.</summary>
        internal Color[] pixels = new Color[0];
        private int pixelWidth;
        private int pixelHeight;

        public int width { get { return pixelWidth; } }
        public int height { get { return pixelHeight; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        /// <summary>Gives the texture a new size with all pixels clear.</summary>
        internal void Resize(int w, int h)
        {
            pixelWidth = w;
            pixelHeight = h;
            pixels = new Color[w * h];
        }

        /// <summary>The pixel at (x, y), with coordinates clamped to the edges.</summary>
        internal Color PixelAt(int x, int y)
        {
            if (pixelWidth == 0 || pixelHeight == 0) return Color.clear;
            x = Math.Clamp(x, 0, pixelWidth - 1);
            y = Math.Clamp(y, 0, pixelHeight - 1);
            return pixels[y * pixelWidth + x];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        /// <summary>Out-of-range coordinates are ignored.</summary>
        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels[y * width + x] = color;
        }

        public Color GetPixel(int x, int y)
        {
            return PixelAt(x, y);
        }

        /// <summary>Replaces every pixel; colors are row by row from the bottom and must cover the texture.</summary>
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels needs width * height colors.");
            Array.Copy(colors, pixels, pixels.Length);
        }

        public Color32[] GetPixels32()
        {
            Color32[] result = new Color32[pixels.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                result[i] = Color32.From(pixels[i]);
            }
            return result;
        }

        /// <summary>Nothing to upload: pixels are used as set.</summary>
        public void Apply()
        {
        }

        /// <summary>Copies the source area of RenderTexture.active into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            if (from == null) throw new InvalidOperationException("ReadPixels needs an active RenderTexture.");
            int x0 = (int)source.x;
            int y0 = (int)source.y;
            int w = (int)source.width;
            int h = (int)source.height;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int sx = x0 + x;
                    int sy = y0 + y;
                    if (sx < 0 || sy < 0 || sx >= from.width || sy >= from.height) continue;
                    SetPixel(destX + x, destY + y, from.pixels[sy * from.width + sx]);
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        /// <summary>The render texture ReadPixels reads from.</summary>
        public static RenderTexture active { get; set; }

        private RenderTexture(int width, int height)
        {
            Resize(width, height);
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            return new RenderTexture(width, height);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            EngineRuntime.DestroyNow(temp);
        }
    }

    public static class Graphics
    {
        /// <summary>Copies source into dest, sampling the nearest pixel when the sizes differ.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
            {
                int sy = (int)((y + 0.5f) * source.height / dest.height);
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = (int)((x + 0.5f) * source.width / dest.width);
                    dest.pixels[y * dest.width + x] = source.PixelAt(sx, sy);
                }
            }
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Decodes an image file (PNG, JPEG, ...) into the texture, resizing it to the image.
        /// Returns false and leaves the texture as it was when the bytes are not an image.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data == null || data.Length == 0) return false;
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (image == null || image.Data == null) return false;

            int w = image.Width;
            int h = image.Height;
            tex.Resize(w, h);
            // The file's first row is the top one; the texture's row 0 is the bottom.
            for (int row = 0; row < h; row++)
            {
                int y = h - 1 - row;
                for (int x = 0; x < w; x++)
                {
                    int i = (row * w + x) * 4;
                    tex.pixels[y * w + x] = new Color(image.Data[i] / 255f, image.Data[i + 1] / 255f, image.Data[i + 2] / 255f, image.Data[i + 3] / 255f);
                }
            }
            return true;
        }
    }
}
