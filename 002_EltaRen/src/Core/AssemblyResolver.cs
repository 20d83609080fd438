using System;
using System.IO;
using System.Reflection;

namespace EltaRen.Core
{
    /// <summary>
    /// Resolves the managed DLLs EltaRen ships (the WebView2 assemblies and the like) from the
    /// folder EltaRen.dll sits in and from the plug-in folder, or reuses one already loaded at the
    /// same or a newer version. 0Harmony is left to <see cref="HarmonyAssemblyLoader"/>.
    /// </summary>
    internal static class AssemblyResolver
    {
        private static bool _installed;

        public static void Install()
        {
            if (_installed) return;
            _installed = true;
            AppDomain.CurrentDomain.AssemblyResolve += OnResolve;
            Log.Info("AssemblyResolver: installed.");
        }

        private static Assembly OnResolve(object sender, ResolveEventArgs e)
        {
            var wanted = new AssemblyName(e.Name);
            string name = wanted.Name;
            if (name.Equals("0Harmony", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".resources", StringComparison.OrdinalIgnoreCase)) return null;
            foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
            {
                var n = loaded.GetName();
                if (n.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && (wanted.Version == null || n.Version >= wanted.Version)) return loaded;
            }
            foreach (var dir in new[] { Path.GetDirectoryName(typeof(AssemblyResolver).Assembly.Location), PluginPaths.PluginRoot })
            {
                string path = Path.Combine(dir, name + ".dll");
                if (!File.Exists(path)) continue;
                Log.Info("AssemblyResolver: loading " + name + " from " + path + ".");
                return Assembly.LoadFrom(path);
            }
            return null;
        }
    }
}
