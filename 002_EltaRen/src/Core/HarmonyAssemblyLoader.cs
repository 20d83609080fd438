using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace EltaRen.Core
{
    /// <summary>
    /// Loads the 0Harmony shipped beside EltaRen.dll. When another plug-in already put an older
    /// 0Harmony in the game, <see cref="EnsureLoaded"/> throws and the caller goes on without the
    /// Harmony patches.
    /// </summary>
    internal static class HarmonyAssemblyLoader
    {
        private const string HarmonyName = "0Harmony";
        private static bool _installed;

        public static void InstallResolver()
        {
            if (_installed) return;
            _installed = true;
            AppDomain.CurrentDomain.AssemblyResolve += OnResolve;
        }

        /// <summary>Loads 0Harmony now; throws when the loaded one is older than the one EltaRen was built against.</summary>
        public static void EnsureLoaded()
        {
            var asm = HarmonyAssembly();
            var have = asm.GetName().Version;
            var need = typeof(HarmonyAssemblyLoader).Assembly.GetReferencedAssemblies().FirstOrDefault(a => a.Name == HarmonyName)?.Version;
            if (need != null && have < need)
                throw new InvalidOperationException("0Harmony " + have + " is already loaded (" + asm.Location + "); EltaRen needs " + need + ".");
            Log.Info("HarmonyAssemblyLoader: 0Harmony " + have + " from " + asm.Location + ".");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Assembly HarmonyAssembly() => typeof(HarmonyLib.Harmony).Assembly;

        private static Assembly OnResolve(object sender, ResolveEventArgs e)
        {
            if (!new AssemblyName(e.Name).Name.Equals(HarmonyName, StringComparison.OrdinalIgnoreCase)) return null;
            string path = Path.Combine(Path.GetDirectoryName(typeof(HarmonyAssemblyLoader).Assembly.Location), HarmonyName + ".dll");
            if (!File.Exists(path)) return null;
            Log.Info("HarmonyAssemblyLoader: loading " + path + ".");
            return Assembly.LoadFrom(path);
        }
    }
}
