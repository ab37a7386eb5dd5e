// Stand-in for the parts of UnityEngine that the mod calls: plain value types, a pixel-array
// Texture2D whose JPEG/PNG encoding is done by the StbImage packages, and a recorded GUI colour.
// It is not Unity; nothing is drawn on a screen.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin { get => x; set { width += x - value; x = value; } }
        public float yMin { get => y; set { height += y - value; y = value; } }
        public float xMax { get => x + width; set => width = value - x; }
        public float yMax { get => y + height; set => height = value - y; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextureFormat { RGBA32 }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Time
    {
        private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Reads a running stopwatch, so the value changes within a frame; Unity's Time.time stays
        /// fixed for the whole frame.
        /// </summary>
        public static float time => (float)clock.Elapsed.TotalSeconds;
    }

    public class Object
    {
        /// <summary>
        /// Only sets the destroyed flag, at once; unlike Unity, the object still compares unequal
        /// to null afterwards, where Unity's overloaded equality reports a destroyed object as
        /// null.
        /// </summary>
        public static void Destroy(Object obj) { if (obj != null) obj.destroyed = true; }
        public bool destroyed;
    }

    public class Texture : Object
    {
        public int width, height;
    }

    /// <summary>Pixel buffer standing in for a GPU render target; the active one is read by ReadPixels.</summary>
    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public Color[] pixels;
        public RenderTexture(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;
        /// <summary>
        /// The format and mipChain arguments are ignored here; every texture holds Color values.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Resize(width, height); }
        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        /// <summary>
        /// Empty here; Unity uploads pixel changes to the GPU in Apply.
        /// </summary>
        public void Apply() { }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            // Throws when no RenderTexture is active, where Unity reads from the screen instead.
            var src = RenderTexture.active ?? throw new InvalidOperationException("no active RenderTexture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < src.width && sy < src.height && dx < width && dy < height)
                        pixels[dy * width + dx] = src.pixels[sy * src.width + sx];
                }
        }

        internal byte[] ToRgba()
        {
            var bytes = new byte[pixels.Length * 4];
            for (int i = 0; i < pixels.Length; i++)
            {
                bytes[i * 4] = (byte)(Mathf.Clamp(pixels[i].r, 0f, 1f) * 255);
                bytes[i * 4 + 1] = (byte)(Mathf.Clamp(pixels[i].g, 0f, 1f) * 255);
                bytes[i * 4 + 2] = (byte)(Mathf.Clamp(pixels[i].b, 0f, 1f) * 255);
                bytes[i * 4 + 3] = (byte)(Mathf.Clamp(pixels[i].a, 0f, 1f) * 255);
            }
            return bytes;
        }

        public byte[] EncodeToJPG(int quality)
        {
            using (var ms = new MemoryStream())
            {
                new ImageWriter().WriteJpg(ToRgba(), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms, quality);
                return ms.ToArray();
            }
        }

        internal void LoadRgba(ImageResult img)
        {
            Resize(img.Width, img.Height);
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color(img.Data[i * 4] / 255f, img.Data[i * 4 + 1] / 255f, img.Data[i * 4 + 2] / 255f, img.Data[i * 4 + 3] / 255f);
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG or JPEG bytes into the texture, resizing it; false when unreadable.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try { tex.LoadRgba(ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha)); return true; }
            catch (Exception) { return false; }
        }
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static void DrawTexture(Rect position, Texture image) => Verse.Widgets.Record("[image " + image?.width + "x" + image?.height + "]");
    }

    /// <summary>
    /// A plain field, not the system clipboard that Unity's property reads and writes.
    /// </summary>
    public static class GUIUtility { public static string systemCopyBuffer = ""; }

    public static class ColorUtility
    {
        private static string Hex(float v) => ((int)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255)).ToString("X2");
        public static string ToHtmlStringRGB(Color c) => Hex(c.r) + Hex(c.g) + Hex(c.b);
    }
}
