// Stand-in for the RawCanvasUI library: a canvas of widgets (rectangles) and elements (labels, buttons) painted on the
// host's frame bitmap each RawFrameRender; every position is absolute on the canvas. Buttons notify observers when clicked.
using System.Collections.Generic;
using Graphics = System.Drawing.Graphics;
using System.Drawing;
using System.Linq;
using Rage;
using Rage.Attributes;
using RawCanvasUI.Elements;
using RawCanvasUI.Interfaces;
using RawCanvasUI.Widgets;

namespace RawCanvasUI
{
    public class Canvas
    {
        /// <summary>Guards every widget tree: fibers edit it while the frame thread paints it.</summary>
        internal static readonly object Sync = new object();
        private static Canvas _interacting;
        private readonly List<IWidget> _widgets = new List<IWidget>();

        public bool IsInteracting => _interacting == this;

        /// <summary>Starts painting this canvas on every frame.</summary>
        public void Load(string texturePath)
        {
            Game.RawFrameRender -= OnFrame;
            Game.RawFrameRender += OnFrame;
        }

        public void Unload() { Game.RawFrameRender -= OnFrame; StopInteracting(); }
        /// <summary>Takes the cursor: clicks now go to this canvas.</summary>
        public void Interact() => _interacting = this;
        public void StopInteracting() { if (_interacting == this) _interacting = null; }
        public void Add(IWidget widget) { lock (Sync) _widgets.Add(widget); }
        public void Remove(IWidget widget) { lock (Sync) _widgets.Remove(widget); }

        /// <summary>A click at a canvas point: the topmost visible button there notifies its observers. False when nothing was hit.</summary>
        public bool Click(Point p)
        {
            if (!IsInteracting) return false;
            RectangleButton hit;
            lock (Sync)
            {
                var buttons = new List<RectangleButton>();
                Collect(_widgets, buttons);
                hit = buttons.LastOrDefault(b => new Rectangle(b.Position, new Size(b.Width, b.Height)).Contains(p));
            }
            hit?.Notify();
            return hit != null;
        }

        [ConsoleCommand("RawCanvasUI: click at canvas point X Y on the canvas that has the cursor")]
        public static void CanvasClick(int x, int y) => Game.LogTrivial($"[RawCanvasUI] click {x},{y}: " + (_interacting?.Click(new Point(x, y)) == true ? "button" : "nothing"));

        private static void Collect(IEnumerable<IDrawable> items, List<RectangleButton> acc)
        {
            foreach (var d in items)
            {
                if (!d.IsVisible) continue;
                if (d is BaseWidget w) Collect(w.Items, acc);
                else if (d is RectangleButton b) acc.Add(b);
            }
        }

        private void OnFrame(object sender, GraphicsEventArgs e)
        {
            var g = HostFrame.Current;
            if (g == null) return;
            lock (Sync) foreach (var w in _widgets) w.Draw(g);
        }
    }
}

namespace RawCanvasUI.Interfaces
{
    public interface IDrawable
    {
        bool IsVisible { get; set; }
        void Draw(Graphics g);
    }
    public interface IWidget : IDrawable { void Add(IDrawable item); }
    public interface IObservable { void AddObserver(IObserver observer); }
    public interface IObserver { void OnUpdated(IObservable observable); }
}

namespace RawCanvasUI.Widgets
{
    public abstract class BaseWidget : IWidget
    {
        internal readonly List<IDrawable> Items = new List<IDrawable>();
        protected BaseWidget(int width, int height) { Width = width; Height = height; }
        public Point Position { get; private set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool IsVisible { get; set; } = true;
        public void Add(IDrawable item) { lock (Canvas.Sync) Items.Add(item); }
        public void Clear() { lock (Canvas.Sync) Items.Clear(); }
        /// <summary>Moves this widget only: children keep their own absolute positions.</summary>
        public void MoveTo(Point position) => Position = position;
        public void Draw(Graphics g)
        {
            if (!IsVisible) return;
            DrawSelf(g);
            foreach (var d in Items) d.Draw(g);
        }
        protected abstract void DrawSelf(Graphics g);
    }

    public class RectangleWidget : BaseWidget
    {
        public RectangleWidget(int width, int height) : base(width, height) { }
        public Color BackgroundColor { get; set; } = Color.FromArgb(200, 30, 30, 30);
        protected override void DrawSelf(Graphics g) { using (var b = new SolidBrush(BackgroundColor)) g.FillRectangle(b, Position.X, Position.Y, Width, Height); }
    }
}

namespace RawCanvasUI.Elements
{
    public abstract class BaseElement : IDrawable
    {
        private static readonly Dictionary<(string, float), Font> Fonts = new Dictionary<(string, float), Font>();
        public Point Position { get; private set; }
        public bool IsVisible { get; set; } = true;
        public string FontFamily { get; set; } = "Arial";
        public float FontSize { get; set; } = 10f;
        public Color FontColor { get; set; } = Color.White;
        public void MoveTo(Point position) => Position = position;
        public abstract void Draw(Graphics g);

        internal Font Font
        {
            get
            {
                lock (Fonts)
                {
                    var key = (FontFamily ?? "Arial", FontSize > 0 ? FontSize : 1f);
                    if (!Fonts.TryGetValue(key, out var f)) Fonts[key] = f = new Font(key.Item1, key.Item2, FontStyle.Regular, GraphicsUnit.Point);
                    return f;
                }
            }
        }
    }

    public class Label : BaseElement
    {
        public Label(string text, int x, int y) { Text = text; MoveTo(new Point(x, y)); }
        public string Text { get; set; }
        public override void Draw(Graphics g)
        {
            if (IsVisible) using (var b = new SolidBrush(FontColor)) g.DrawString(Text ?? "", Font, b, Position);
        }
    }

    public class RectangleButton : BaseElement, IObservable
    {
        private readonly List<IObserver> _observers = new List<IObserver>();
        public RectangleButton(string id, int width, int height, string text) { Width = width; Height = height; Text = text; }
        public string Text { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public Color BackgroundColor { get; set; } = Color.DimGray;
        public Color BorderColor { get; set; } = Color.Gray;
        public float BorderWidth { get; set; }
        public void AddObserver(IObserver observer) { lock (_observers) _observers.Add(observer); }

        internal void Notify()
        {
            IObserver[] list;
            lock (_observers) list = _observers.ToArray();
            foreach (var o in list) o.OnUpdated(this);
        }

        public override void Draw(Graphics g)
        {
            if (!IsVisible) return;
            var r = new Rectangle(Position, new Size(Width, Height));
            using (var b = new SolidBrush(BackgroundColor)) g.FillRectangle(b, r);
            if (BorderWidth > 0) using (var p = new Pen(BorderColor, BorderWidth)) g.DrawRectangle(p, r);
            if (string.IsNullOrEmpty(Text)) return;
            using (var b = new SolidBrush(FontColor))
            using (var f = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(Text, Font, b, r, f);
        }
    }
}
