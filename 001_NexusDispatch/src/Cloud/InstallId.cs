using System;
using System.IO;
using NexusDispatch.Handlers;
using NexusDispatch.Util;

namespace NexusDispatch.Cloud
{
    /// <summary>
    /// One stable per-install GUID stored in %APPDATA%\EltaRen\install_key, with the plugin
    /// folder as fallback. Cached for the process lifetime; never throws.
    /// </summary>
    internal static class InstallId
    {
        private static readonly object _lock = new object();
        private static string _cached;

        /// <summary>Stable install key. Never null/throws.</summary>
        public static string Get()
        {
            // The whole lookup runs under the lock so concurrent first calls cannot mint and write
            // two different keys.
            lock (_lock)
            {
                if (!string.IsNullOrEmpty(_cached)) return _cached;

                // Order matters: AppData comes first and the plugin folder second. A key present
                // only in the plugin folder is not used if AppData works, since a new one is
                // created there instead.
                _cached = LoadOrCreate(SafeCombine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EltaRen"));
                if (!string.IsNullOrEmpty(_cached)) return _cached;

                // Plugin-folder fallback after the AppData home.
                _cached = LoadOrCreate(ConfigHandler.PluginPath);
                if (!string.IsNullOrEmpty(_cached)) return _cached;

                // Absolute floor: fresh identity that cannot be persisted this session.
                _cached = NewKey();
                // A key used for the rest of this process only; a restart mints a different one.
                Logging.Warning("could NOT persist install key anywhere — using ephemeral " + Short(_cached) + " (activation won't survive a restart).", "InstallId");
                return _cached;
            }
        }

        public static string Short(string key)
        {
            // Gives at most the first 8 characters, e.g. the first group of a GUID, and a
            // placeholder for null or empty.
            if (!string.IsNullOrEmpty(key)) return key.Substring(0, Math.Min(8, key.Length));
            return "????????";
        }

        /// <summary>Existing install_key at <paramref name="dir"/>, else mint one.</summary>
        private static string LoadOrCreate(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return null;
            try
            {
                string file = Path.Combine(dir, "install_key");
                if (File.Exists(file))
                {
                    string stored = (File.ReadAllText(file) ?? "").Trim();
                    // Stored keys are lowercased so the same GUID always gives the same string.
                    // Guid.TryParse also accepts other GUID formats, which are returned as stored
                    // apart from case.
                    if (IsUuid(stored)) return stored.ToLowerInvariant();
                    // Corrupt/truncated — replace with a fresh valid key.
                }
                Directory.CreateDirectory(dir);
                string key = NewKey();
                // This overwrites an unparseable file with a new key, so the old contents are
                // lost.
                File.WriteAllText(file, key);
                Logging.Info("install key " + Short(key) + " created at " + file + ".", "InstallId");
                return key;
            }
            catch (Exception ex)
            {
                // Folder unavailable or not writable — not fatal; try the next location in the chain.
                Logging.Info("install key not usable at '" + dir + "' — " + ex.Message, "InstallId");
                return null;
            }
        }

        private static string SafeCombine(string a, string b)
        {
            try { return string.IsNullOrEmpty(a) ? null : Path.Combine(a, b); }
            catch { return null; }
        }

        /// <summary>
        /// The "D" format is 36 characters, with hyphens and lowercase hex.
        /// </summary>
        private static string NewKey() { return Guid.NewGuid().ToString("D"); }
        private static bool IsUuid(string s) { Guid g; return Guid.TryParse(s, out g); }
    }
}
