using RawCanvasUI;
using RawCanvasUI.Widgets;

namespace EltaRen.UI.Apps
{
    /// <summary>An app of the canvas MDT, drawn inside an <see cref="AppWindow"/> body.</summary>
    internal interface IApp
    {
        /// <summary>Name on the launcher button and the window title.</summary>
        string DisplayName { get; }

        /// <summary>Draws the app into <paramref name="body"/>, already placed on <paramref name="canvas"/>.</summary>
        void Open(RectangleWidget body, Canvas canvas);

        /// <summary>Drops the app's view state when its window closes.</summary>
        void Close();
    }
}
