using System;
using EltaRen.Core;

namespace EltaRen.Customization
{
    /// <summary>The selected desktop wallpaper (wallpaper.json).</summary>
    internal static class WallpaperStore
    {
        private class FileShape
        {
            public string SelectedId { get; set; }
        }

        public const string DefaultId = "builtin:midnight-blue";
        private static string _path;
        private static volatile string _selectedId = DefaultId;

        public static event Action SelectionChanged;
        public static event Action LibraryChanged;

        /// <summary>Loads the selection; one that no longer exists falls back to the default.</summary>
        public static void Initialize(string filePath)
        {
            _path = filePath;
            string id = JsonFile.Load<FileShape>(_path, "WallpaperStore")?.SelectedId;
            _selectedId = Exists(id) ? id : DefaultId;
            JsonFile.Raise(SelectionChanged, "WallpaperStore.SelectionChanged");
        }

        public static string SelectedId => _selectedId;

        public static void SetSelectedId(string id)
        {
            if (string.IsNullOrWhiteSpace(id) || id == _selectedId) return;
            _selectedId = id;
            JsonFile.Save(_path, new FileShape { SelectedId = id }, "WallpaperStore");
            JsonFile.Raise(SelectionChanged, "WallpaperStore.SelectionChanged");
        }

        /// <summary>Tells listeners the set of user wallpapers changed.</summary>
        public static void NotifyLibraryChanged() => JsonFile.Raise(LibraryChanged, "WallpaperStore.LibraryChanged");

        private static bool Exists(string id) =>
            id != null && (WallpaperPool.FindBuiltin(id) != null || UserWallpaperScanner.ResolvePath(id) != null);
    }
}
