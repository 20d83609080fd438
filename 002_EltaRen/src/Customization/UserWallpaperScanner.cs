using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EltaRen.Core;

namespace EltaRen.Customization
{
    /// <summary>Image wallpapers the user drops into (or imports to) the UserWallpapers folder.</summary>
    internal static class UserWallpaperScanner
    {
        private const long MaxBytes = 16L * 1024 * 1024;
        private static readonly string[] Extensions = { ".jpg", ".jpeg", ".png", ".webp", ".bmp", ".gif" };

        /// <summary>The scanned folder; null before Initialize.</summary>
        public static string FolderPath { get; private set; }

        public static void Initialize(string folderPath)
        {
            FolderPath = folderPath;
            try { Directory.CreateDirectory(folderPath); }
            catch (Exception ex) { Log.Warn("UserWallpaperScanner: could not create " + folderPath + " — " + ex.Message); }
            Log.Info($"UserWallpaperScanner: {ScanAll().Count} user wallpaper(s) in {folderPath}.");
        }

        /// <summary>Every image file in the folder (up to 16 MiB each), by name.</summary>
        public static List<Wallpaper> ScanAll()
        {
            if (string.IsNullOrEmpty(FolderPath) || !Directory.Exists(FolderPath)) return new List<Wallpaper>();
            return Directory.GetFiles(FolderPath)
                .Where(IsUsable)
                .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
                .Select(ToWallpaper)
                .ToList();
        }

        /// <summary>Full path of a "user:&lt;file&gt;" id when that file exists, else null.</summary>
        public static string ResolvePath(string id)
        {
            if (string.IsNullOrEmpty(FolderPath) || id == null || !id.StartsWith("user:")) return null;
            string name = Path.GetFileName(id.Substring(5));
            string path = Path.Combine(FolderPath, name);
            return name.Length > 0 && File.Exists(path) && IsUsable(path) ? path : null;
        }

        /// <summary>Copies an image into the folder (a free name is picked on clashes); null with <paramref name="err"/> on failure.</summary>
        public static Wallpaper Import(string sourcePath, out string err)
        {
            err = null;
            try
            {
                if (string.IsNullOrEmpty(FolderPath)) { err = "Wallpaper folder not initialised."; return null; }
                if (!File.Exists(sourcePath)) { err = "File not found."; return null; }
                if (!Extensions.Contains(Path.GetExtension(sourcePath).ToLowerInvariant())) { err = "Unsupported image type."; return null; }
                if (new FileInfo(sourcePath).Length > MaxBytes) { err = "Image is larger than 16 MB."; return null; }
                Directory.CreateDirectory(FolderPath);
                string stem = Path.GetFileNameWithoutExtension(sourcePath), ext = Path.GetExtension(sourcePath);
                string dest = Path.Combine(FolderPath, stem + ext);
                for (int i = 2; File.Exists(dest); i++) dest = Path.Combine(FolderPath, stem + " (" + i + ")" + ext);
                File.Copy(sourcePath, dest);
                Log.Info("UserWallpaperScanner: imported " + sourcePath + " as " + Path.GetFileName(dest) + ".");
                return ToWallpaper(dest);
            }
            catch (Exception ex)
            {
                err = ex.Message;
                Log.Warn("UserWallpaperScanner.Import failed for " + sourcePath + " — " + ex.Message);
                return null;
            }
        }

        /// <summary>Deletes the file behind a "user:" id; false when it is missing or can't be deleted.</summary>
        public static bool Delete(string id)
        {
            string path = ResolvePath(id);
            if (path == null) return false;
            try { File.Delete(path); return true; }
            catch (Exception ex) { Log.Warn("UserWallpaperScanner.Delete failed for " + path + " — " + ex.Message); return false; }
        }

        private static bool IsUsable(string path)
        {
            try { return Extensions.Contains(Path.GetExtension(path).ToLowerInvariant()) && new FileInfo(path).Length <= MaxBytes; }
            catch { return false; }
        }

        private static Wallpaper ToWallpaper(string path) => new Wallpaper
        {
            Id = "user:" + Path.GetFileName(path),
            Name = Path.GetFileNameWithoutExtension(path),
            Kind = WallpaperKind.Image,
            ImageUrl = new Uri(path).AbsoluteUri,
            IsUserUploaded = true,
        };
    }
}
