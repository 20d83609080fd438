using System;
using System.IO;

namespace EltaRen.Core
{
    /// <summary>Folders the plug-in reads and writes under the game folder.</summary>
    internal static class PluginPaths
    {
        /// <summary>plugins/LSPDFR/EltaRen under the game folder; created on first use.</summary>
        public static string PluginRoot
        {
            get
            {
                var root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins", "LSPDFR", "EltaRen");
                try { Directory.CreateDirectory(root); } catch { }
                return root;
            }
        }
    }
}
