using System.Drawing;

namespace EltaRen.UI.Theme
{
    /// <summary>Palette of the in-game canvas MDT (dark blue-grey with accent colours).</summary>
    internal static class MdtColors
    {
        public static readonly Color Taskbar = Color.FromArgb(235, 14, 18, 26);
        public static readonly Color Sidebar = Color.FromArgb(235, 22, 28, 38);
        public static readonly Color Panel = Color.FromArgb(235, 30, 37, 50);
        public static readonly Color Border = Color.FromArgb(255, 58, 68, 86);
        public static readonly Color AppButton = Color.FromArgb(255, 40, 49, 66);
        public static readonly Color Accent = Color.FromArgb(255, 46, 125, 220);
        public static readonly Color TextPrimary = Color.FromArgb(255, 232, 236, 242);
        public static readonly Color TextMuted = Color.FromArgb(255, 142, 152, 168);
        public static readonly Color TextAccent = Color.FromArgb(255, 110, 170, 245);
        public static readonly Color TextSuccess = Color.FromArgb(255, 92, 200, 120);
        public static readonly Color TextWarning = Color.FromArgb(255, 240, 180, 60);
        public static readonly Color TextDanger = Color.FromArgb(255, 235, 90, 90);
    }
}
