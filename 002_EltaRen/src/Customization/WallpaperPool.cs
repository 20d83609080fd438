using System;
using System.Collections.Generic;
using System.Linq;

namespace EltaRen.Customization
{
    /// <summary>The built-in gradient wallpapers.</summary>
    internal static class WallpaperPool
    {
        public static readonly IReadOnlyList<Wallpaper> Builtins = new[]
        {
            Make("midnight-blue", "Midnight Blue", "linear-gradient(135deg, #0b1a33 0%, #16345f 100%)"),
            Make("graphite", "Graphite", "linear-gradient(135deg, #1b1e23 0%, #3a3f47 100%)"),
            Make("patrol-night", "Patrol Night", "linear-gradient(160deg, #050b14 0%, #1d2b44 60%, #3b1d2b 100%)"),
            Make("slate-teal", "Slate Teal", "linear-gradient(135deg, #10262b 0%, #2a5a60 100%)"),
            Make("dusk", "Dusk", "linear-gradient(180deg, #2b1a3d 0%, #a0523d 100%)"),
        };

        /// <summary>The built-in with this id, or null.</summary>
        public static Wallpaper FindBuiltin(string id) =>
            Builtins.FirstOrDefault(w => string.Equals(w.Id, id, StringComparison.OrdinalIgnoreCase));

        private static Wallpaper Make(string slug, string name, string css) =>
            new Wallpaper { Id = "builtin:" + slug, Name = name, Kind = WallpaperKind.SolidGradient, CssBackground = css };
    }
}
