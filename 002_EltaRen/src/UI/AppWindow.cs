using System;
using RawCanvasUI;
using RawCanvasUI.Elements;
using RawCanvasUI.Widgets;
using RawCanvasUI.Interfaces;
using System.Drawing;

namespace EltaRen.UI
{
    /// <summary>
    /// Wraps a RawCanvasUI <see cref="RectangleWidget"/> frame + title bar + close button.
    /// The content area (everything below the 32 px title bar) is exposed as
    /// <see cref="Body"/>.
    /// </summary>
    /// <remarks>
    /// The close button notifies its observers; this window observes it and asks the
    /// owning <see cref="MdtCanvas"/> to close the active window. The close button is a
    /// small 14 px red dot at the right edge of the title bar, and the title is shifted
    /// right by the same dot-width.
    /// </remarks>
    internal class AppWindow : IObserver
    {
        private RectangleWidget _frame;
        private RectangleWidget _titleBar;
        private RectangleWidget _body;
        private RectangleButton _closeButton;
        private Label _titleLabel;
        private readonly MdtCanvas _owner;

        /// <summary>Title bar height in pixels. The body region is the rest of the frame.</summary>
        public const int TitleBarH = 32;

        private const int CloseDotSize = 14;   // diameter of the red close indicator
        private const int CloseDotMargin = 9;  // inset from right / top edge

        public string Title { get; }
        public RectangleWidget Body { get { return _body; } }

        /// <summary>
        /// Top-left of the body region in absolute canvas coordinates (excluding the title bar).
        /// Set by <see cref="AddToCanvas"/> from the frame position.
        /// </summary>
        public Point BodyOrigin { get; private set; }

        public int BodyWidth { get; }
        public int BodyHeight { get; }

        public AppWindow(string title, int width, int height, MdtCanvas owner)
        {
            Title = title;
            _owner = owner;

            BodyWidth = width;
            // The body gets the frame height minus the 32 px title bar; a height under 32 makes
            // this negative.
            BodyHeight = height - TitleBarH;

            _frame = new RectangleWidget(width, height)
            {
                BackgroundColor = Theme.MdtColors.Sidebar
            };
            _titleBar = new RectangleWidget(width, TitleBarH)
            {
                BackgroundColor = Theme.MdtColors.Taskbar
            };
            _body = new RectangleWidget(width, BodyHeight)
            {
                BackgroundColor = Theme.MdtColors.Sidebar
            };

            ((BaseWidget)_frame).Add(_titleBar);
            ((BaseWidget)_frame).Add(_body);
            // Don't pre-Add _closeButton here — AddToCanvas needs the absolute frame position
            // before positioning it inside the title bar.
        }

        /// <summary>Add this window's frame to the canvas at <paramref name="position"/>.</summary>
        public void AddToCanvas(RawCanvasUI.Canvas canvas, Point position)
        {
            int x = position.X;
            int y = position.Y;

            ((BaseWidget)_frame).MoveTo(new Point(x, y));
            ((BaseWidget)_titleBar).MoveTo(new Point(x, y));
            ((BaseWidget)_body).MoveTo(new Point(x, y + TitleBarH));

            // Kept in absolute coordinates so callers can place body content without adding the
            // title bar height themselves.
            BodyOrigin = new Point(x, y + TitleBarH);

            // Shifted right by one dot width, leaving room equal to the close dot at the left; y +
            // 8 roughly centres 11 pt text in 32 px.
            _titleLabel = new Label(Title, x + CloseDotSize, y + 8)
            {
                FontFamily = "Segoe UI",
                FontSize = 11f,
                FontColor = Theme.MdtColors.TextPrimary
            };
            ((BaseWidget)_titleBar).Add(_titleLabel);

            // For a 400 px frame at x 0 the dot starts at 377.
            int closeX = x + ((BaseWidget)_frame).Width - CloseDotSize - CloseDotMargin;
            int closeY = y + CloseDotMargin;

            // The name comes from the title, so two windows with the same title share a button
            // name.
            _closeButton = new RectangleButton(Title + "-close", CloseDotSize, CloseDotSize, "")
            {
                BackgroundColor = System.Drawing.Color.FromArgb(255, 235, 90, 90),
                BorderColor = System.Drawing.Color.FromArgb(255, 200, 60, 60),
                BorderWidth = 1f
            };
            ((BaseElement)_closeButton).MoveTo(new Point(closeX, closeY));
            // The window watches its own button; OnUpdated compares the source so other
            // observables are ignored.
            _closeButton.AddObserver(this);
            ((BaseWidget)_titleBar).Add(_closeButton);

            // Calling this a second time builds a second label and close button.
            canvas.Add(_frame);
        }

        /// <summary>Hide the frame. Idempotent.</summary>
        public void RemoveFromCanvas(RawCanvasUI.Canvas canvas)
        {
            // Only hides the frame; it stays on the canvas and the button keeps this observer.
            if (_frame != null)
                ((BaseWidget)_frame).IsVisible = false;
        }

        /// <summary>Show the frame again after <see cref="RemoveFromCanvas"/>.</summary>
        public void Show()
        {
            ((BaseWidget)_frame).IsVisible = true;
        }

        /// <summary>IObserver callback. Closes the owning <see cref="MdtCanvas"/>'s active window.</summary>
        public void OnUpdated(IObservable observable)
        {
            if (observable == _closeButton)
                _owner?.CloseActiveWindow();
        }
    }
}
