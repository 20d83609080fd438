namespace EltaRen.Customization
{
    /// <summary>How a wallpaper is drawn.</summary>
    internal enum WallpaperKind
    {
        SolidGradient,
        Image
    }

    /// <summary>One desktop wallpaper: a built-in CSS background or a user image.</summary>
    internal class Wallpaper
    {
        /// <summary>"builtin:&lt;name&gt;" or "user:&lt;file name&gt;".</summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public WallpaperKind Kind { get; set; }
        public string CssBackground { get; set; }
        public string ImageUrl { get; set; }
        public bool IsUserUploaded { get; set; }
    }
}
