// Stand-in for Godot's images and the renderer. Image is a real RGBA buffer; SavePng and SaveJpg
// hand on to StbImageWriteSharp. The renderer is a stand-in: a viewport's texture is a blank image
// of the viewport's size (the clear colour), and RenderingServer raises FramePostDraw once a frame.
using System;
using System.IO;

namespace Godot
{
    public partial class Image : Resource
    {
        public enum Format { L8 = 0, La8 = 1, R8 = 2, Rg8 = 3, Rgb8 = 4, Rgba8 = 5 }
        public enum Interpolation { Nearest, Bilinear, Cubic, Trilinear, Lanczos }

        private int _width, _height;
        private Format _format = Format.Rgba8;
        private float[] _px = Array.Empty<float>(); // RGBA, row-major

        /// <summary>
        /// useMipmaps is ignored and no mipmaps are ever made, where Godot builds them when it is
        /// true.
        /// </summary>
        public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format) =>
            new() { _width = width, _height = height, _format = format, _px = Blank(width, height, format) };

        private static float[] Blank(int w, int h, Format format)
        {
            var px = new float[w * h * 4];
            if (format != Format.Rgba8 && format != Format.La8)
                for (int i = 3; i < px.Length; i += 4) px[i] = 1f;
            return px;
        }

        public int GetWidth() => _width;
        public int GetHeight() => _height;

        /// <summary>
        /// No bounds check: an x past the width reads into the next row and anything outside the
        /// buffer throws, where Godot reports an error and returns an empty Color; SetPixel does
        /// the same when writing.
        /// </summary>
        public Color GetPixel(int x, int y)
        {
            int i = (y * _width + x) * 4;
            return new Color(_px[i], _px[i + 1], _px[i + 2], _px[i + 3]);
        }

        public void SetPixel(int x, int y, Color color)
        {
            int i = (y * _width + x) * 4;
            bool alpha = _format == Format.Rgba8 || _format == Format.La8;
            _px[i] = Clamp(color.R); _px[i + 1] = Clamp(color.G); _px[i + 2] = Clamp(color.B);
            _px[i + 3] = alpha ? Clamp(color.A) : 1f;
        }

        private static float Clamp(float v) => Math.Clamp(MathF.Round(v * 255f) / 255f, 0f, 1f);

        public void Fill(Color color)
        {
            for (int y = 0; y < _height; y++)
                for (int x = 0; x < _width; x++) SetPixel(x, y, color);
        }

        public void FillRect(Rect2I rect, Color color)
        {
            for (int y = Math.Max(0, rect.Position.Y); y < Math.Min(_height, rect.Position.Y + rect.Size.Y); y++)
                for (int x = Math.Max(0, rect.Position.X); x < Math.Min(_width, rect.Position.X + rect.Size.X); x++)
                    SetPixel(x, y, color);
        }

        /// <summary>Copies src's rect to dst, replacing the pixels (alpha included).</summary>
        public void BlitRect(Image src, Rect2I srcRect, Vector2I dst) => Copy(src, srcRect, dst, false);

        /// <summary>Alpha-blends src's rect over the pixels at dst.</summary>
        public void BlendRect(Image src, Rect2I srcRect, Vector2I dst) => Copy(src, srcRect, dst, true);

        private void Copy(Image src, Rect2I r, Vector2I dst, bool blend)
        {
            for (int y = 0; y < r.Size.Y; y++)
                for (int x = 0; x < r.Size.X; x++)
                {
                    int sx = r.Position.X + x, sy = r.Position.Y + y, dx = dst.X + x, dy = dst.Y + y;
                    if (sx < 0 || sy < 0 || sx >= src._width || sy >= src._height || dx < 0 || dy < 0 || dx >= _width || dy >= _height) continue;
                    Color s = src.GetPixel(sx, sy);
                    if (blend)
                    {
                        Color d = GetPixel(dx, dy);
                        float a = s.A + d.A * (1 - s.A);
                        s = a <= 0 ? new Color(0, 0, 0, 0) : new Color(
                            (s.R * s.A + d.R * d.A * (1 - s.A)) / a, (s.G * s.A + d.G * d.A * (1 - s.A)) / a,
                            (s.B * s.A + d.B * d.A * (1 - s.A)) / a, a);
                    }
                    SetPixel(dx, dy, s);
                }
        }

        public void Convert(Format format)
        {
            _format = format;
            // Only alpha is changed: all three colour channels are kept even for L8, R8 and Rg8,
            // where Godot's conversion drops or merges the channels the target format lacks.
            if (format != Format.Rgba8 && format != Format.La8)
                for (int i = 3; i < _px.Length; i += 4) _px[i] = 1f;
        }

        /// <summary>
        /// The interpolation argument is ignored; every resize box-filters, whatever mode Godot
        /// would use.
        /// </summary>
        public void Resize(int width, int height, Interpolation interpolation = Interpolation.Bilinear)
        {
            var px = new float[width * height * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // Box filter over the source pixels this one covers.
                    int x0 = x * _width / width, x1 = Math.Max(x0 + 1, (x + 1) * _width / width);
                    int y0 = y * _height / height, y1 = Math.Max(y0 + 1, (y + 1) * _height / height);
                    int n = (x1 - x0) * (y1 - y0);
                    for (int c = 0; c < 4; c++)
                    {
                        float sum = 0;
                        for (int sy = y0; sy < y1; sy++)
                            for (int sx = x0; sx < x1; sx++) sum += _px[(sy * _width + sx) * 4 + c];
                        px[(y * width + x) * 4 + c] = sum / n;
                    }
                }
            _px = px; _width = width; _height = height;
        }

        public override Resource Duplicate(bool subresources = false)
        {
            var copy = (Image)MemberwiseClone();
            copy._px = (float[])_px.Clone();
            return copy;
        }

        private byte[] Bytes(int channels)
        {
            var b = new byte[_width * _height * channels];
            for (int p = 0; p < _width * _height; p++)
                for (int c = 0; c < channels; c++) b[p * channels + c] = (byte)MathF.Round(_px[p * 4 + c] * 255f);
            return b;
        }

        public Error SavePng(string path) => Write(path, (s, w) =>
            w.WritePng(Bytes(4), _width, _height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, s));

        public Error SaveJpg(string path, float quality = 0.75f) => Write(path, (s, w) =>
            w.WriteJpg(Bytes(3), _width, _height, StbImageWriteSharp.ColorComponents.RedGreenBlue, s, (int)(quality * 100)));

        private Error Write(string path, Action<Stream, StbImageWriteSharp.ImageWriter> write)
        {
            if (_width == 0 || _height == 0) return Error.InvalidData;
            try
            {
                using var stream = File.Create(ProjectSettings.GlobalizePath(path));
                write(stream, new StbImageWriteSharp.ImageWriter());
                return Error.Ok;
            }
            catch (IOException) { return Error.FileCantWrite; }
            catch (UnauthorizedAccessException) { return Error.FileNoPermission; }
        }
    }

    public partial class Texture2D : Resource
    {
        public virtual Image GetImage() => null;
    }

    public partial class ImageTexture : Texture2D
    {
        private Image _image;
        /// <summary>
        /// A null image throws here and an empty one is accepted, where Godot reports an error and
        /// returns null for both.
        /// </summary>
        public static ImageTexture CreateFromImage(Image image) => new() { _image = (Image)image.Duplicate() };
        public override Image GetImage() => (Image)_image.Duplicate();
    }

    public partial class ViewportTexture : Texture2D
    {
        private readonly Viewport _viewport;
        internal ViewportTexture(Viewport viewport) { _viewport = viewport; }
        /// <summary>What an empty frame shows: Godot's default clear colour.</summary>
        public override Image GetImage()
        {
            var image = Image.CreateEmpty(_viewport.Size.X, _viewport.Size.Y, false, Image.Format.Rgb8);
            image.Fill(new Color(0.3f, 0.3f, 0.3f));
            return image;
        }
    }

    public static class RenderingServer
    {
        private sealed class Server : GodotObject { }
        public static GodotObject Singleton { get; } = new Server();
        public class SignalName { public static readonly StringName FramePostDraw = "frame_post_draw"; }
        internal static void EmitFramePostDraw() => Singleton.EmitSignal(SignalName.FramePostDraw);
    }
}
