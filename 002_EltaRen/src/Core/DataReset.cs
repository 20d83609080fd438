using System;
using System.IO;

namespace EltaRen.Core
{
    /// <summary>Factory reset: deletes the JSON state files the plug-in writes under PluginRoot.</summary>
    internal static class DataReset
    {
        /// <summary>Shipped data that is not user state.</summary>
        private static readonly string[] Keep = { "callout-locations.json" };

        /// <summary>Deletes every *.json / *.tmp state file; returns how many were deleted. Stores start empty on the next load.</summary>
        public static int WipeEverything()
        {
            int n = 0;
            string root = PluginPaths.PluginRoot;
            foreach (var pattern in new[] { "*.json", "*.tmp" })
            {
                foreach (var file in Directory.GetFiles(root, pattern, SearchOption.TopDirectoryOnly))
                {
                    if (Array.Exists(Keep, k => string.Equals(k, Path.GetFileName(file), StringComparison.OrdinalIgnoreCase))) continue;
                    try { File.Delete(file); n++; }
                    catch (Exception ex) { Log.Warn("DataReset: could not delete " + file + " — " + ex.Message); }
                }
            }
            Log.Warn($"DataReset: deleted {n} state file(s) under {root}; reload EltaRen to start fresh.");
            return n;
        }
    }
}
