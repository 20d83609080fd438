// Stand-in for the RAGENativeUI library: text and rectangles placed in a 1920x1080 virtual screen, painted on the host's frame.
using System.Collections.Generic;
using System.Drawing;
using RAGENativeUI.Common;

namespace RAGENativeUI.Common
{
    public enum EFont { ChaletLondon, ChaletComprimeCologne, Pricedown }
}

namespace RAGENativeUI.Elements
{
    public abstract class Rectangle
    {
        public Point Position { get; set; }
        public Size Size { get; set; }
        public Color Color { get; set; }

        public abstract void Draw();

        /// <summary>The frame being painted and its scale from the virtual 1920x1080 screen; false outside a frame handler.</summary>
        internal static bool Frame(out Graphics g, out float sx, out float sy)
        {
            g = Rage.HostFrame.Current;
            var size = Rage.HostFrame.Size;
            sx = size.Width / 1920f;
            sy = size.Height / 1080f;
            return g != null;
        }
    }

    public class ResRectangle : Rectangle
    {
        public ResRectangle(Point position, Size size, Color color) { Position = position; Size = size; Color = color; }

        public override void Draw()
        {
            if (!Frame(out var g, out float sx, out float sy) || Color.A == 0) return;
            using var b = new SolidBrush(Color);
            g.FillRectangle(b, Position.X * sx, Position.Y * sy, Size.Width * sx, Size.Height * sy);
        }
    }

    public class ResText
    {
        public enum Alignment { Left }

        public sealed class TextFont
        {
            internal TextFont(EFont font) { Font = font; }
            internal EFont Font { get; }
            public string Name => Font.ToString();
        }

        private static readonly Dictionary<(EFont, int), Font> Fonts = new Dictionary<(EFont, int), Font>();

        public ResText(string caption, Point position, float scale, Color color, EFont font, Alignment justify)
        {
            Caption = caption; Position = position; Scale = scale; Color = color; Font = new TextFont(font);
        }

        public string Caption { get; set; }
        public Point Position { get; set; }
        public float Scale { get; set; }
        public Color Color { get; set; }
        public TextFont Font { get; set; }
        public bool Outline { get; set; } = true;

        /// <summary>Scale 1.0 is a 42 px (virtual) em; the display face is drawn narrower.</summary>
        public void Draw()
        {
            if (string.IsNullOrEmpty(Caption) || !Rectangle.Frame(out var g, out float sx, out float sy)) return;
            EFont ef = Font?.Font ?? EFont.ChaletLondon;
            int px = (int)(Scale * 42f * sy * (ef == EFont.Pricedown ? 0.6f : 1f) + 0.5f);
            if (px < 1) return;
            Font f;
            lock (Fonts)
                if (!Fonts.TryGetValue((ef, px), out f))
                    Fonts[(ef, px)] = f = new Font(ef == EFont.ChaletLondon ? "DejaVu Sans" : "DejaVu Sans Condensed", px,
                        ef == EFont.Pricedown ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
            float x = Position.X * sx, y = Position.Y * sy;
            if (Outline)
                using (var ob = new SolidBrush(Color.FromArgb(Color.A, Color.Black)))
                    foreach (var (dx, dy) in new[] { (-1, 0), (1, 0), (0, -1), (0, 1) }) g.DrawString(Caption, f, ob, x + dx, y + dy);
            using var b = new SolidBrush(Color);
            g.DrawString(Caption, f, b, x, y);
        }
    }
}
