using System;
using System.IO;
using System.Web.Script.Serialization;

namespace EltaRen.Core
{
    /// <summary>
    /// Shared JSON persistence for the small stores: read a file (missing or bad → null, logged),
    /// write through a .tmp file swapped into place, and raise change events safely.
    /// </summary>
    internal static class JsonFile
    {
        private static readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };

        /// <summary>Reads <paramref name="path"/> as T; null when the path is empty, the file is missing, or it fails to parse.</summary>
        public static T Load<T>(string path, string owner) where T : class
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (!File.Exists(path))
            {
                Log.Info(owner + ": no file at " + path + " — starting empty.");
                return null;
            }
            try { return _json.Deserialize<T>(File.ReadAllText(path)); }
            catch (Exception ex)
            {
                Log.Error(owner + ".Load failed for " + path + " — starting empty.", ex);
                return null;
            }
        }

        /// <summary>Writes <paramref name="value"/> to <paramref name="path"/>; failures are only logged.</summary>
        public static void Save(string path, object value, string owner)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, _json.Serialize(value));
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception ex) { Log.Error(owner + ".Save failed.", ex); }
        }

        /// <summary>Raises a change event; a throwing subscriber is logged.</summary>
        public static void Raise(Action handlers, string name)
        {
            try { handlers?.Invoke(); }
            catch (Exception ex) { Log.Error(name + " subscriber threw.", ex); }
        }
    }
}
