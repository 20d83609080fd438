// Stand-in for the game host's drawing API (Graphics, GraphicsEventArgs, Texture) plus HostFrame: the frame is a System.Drawing
// bitmap that the runner paints each frame and `screenshot` saves.
using System;
using System.Collections.Generic;
using System.Drawing;
using SD = System.Drawing;
namespace Rage
{
    /// <summary>Stand-in extra: the GDI+ surface of the frame being painted (non-null while frame handlers run).</summary>
    public static class HostFrame
    {
        public static SD.Graphics Current { get; internal set; }
        public static Size Size { get; } = new Size(1920, 1080);
    }

    public class GraphicsEventArgs : EventArgs
    {
        public GraphicsEventArgs(Graphics g) { Graphics = g; }
        public Graphics Graphics { get; }
    }

    public sealed class Texture
    {
        internal readonly Image Image;
        internal Texture(Image img) { Image = img; }
        public Size Size => Image.Size;
    }

    public sealed class Graphics
    {
        static readonly Dictionary<(string, float), Font> fonts = new Dictionary<(string, float), Font>();
        internal Graphics(SD.Graphics g) { G = g; }
        internal SD.Graphics G { get; }
        static Font F(string name, float size)
        {
            lock (fonts)
            {
                if (!fonts.TryGetValue((name, size), out var f))
                    fonts[(name, size)] = f = new Font(string.IsNullOrEmpty(name) ? "Arial" : name, Math.Max(size, 1f), GraphicsUnit.Pixel);
                return f;
            }
        }
        public void DrawRectangle(RectangleF r, Color c) { using (var b = new SolidBrush(c)) G.FillRectangle(b, r); }
        public void DrawFilledCircle(Vector2 center, float radius, Color c) { using (var b = new SolidBrush(c)) G.FillEllipse(b, center.X - radius, center.Y - radius, radius * 2, radius * 2); }
        public void DrawText(string text, string fontName, float fontSize, PointF p, Color c) { using (var b = new SolidBrush(c)) G.DrawString(text ?? "", F(fontName, fontSize), b, p); }
        public void DrawTexture(Texture t, RectangleF r) { if (t != null) G.DrawImage(t.Image, r); }
    }
}
