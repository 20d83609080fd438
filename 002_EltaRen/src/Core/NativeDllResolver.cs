using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace EltaRen.Core
{
    /// <summary>
    /// Points the Windows DLL search at the native folder shipped beside EltaRen.dll
    /// (runtimes/win-x64|x86/native, else x64|x86, else the folder itself) and preloads native
    /// DLLs from it, so later DllImports bind to them. Off Windows each call only logs.
    /// </summary>
    internal static class NativeDllResolver
    {
        private static string _dir;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string path);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string path);

        private static string LibDirectory
        {
            get
            {
                if (_dir != null) return _dir;
                string root = Path.GetDirectoryName(typeof(NativeDllResolver).Assembly.Location);
                string arch = Environment.Is64BitProcess ? "x64" : "x86";
                return _dir = new[] { Path.Combine(root, "runtimes", "win-" + arch, "native"), Path.Combine(root, arch), root }.First(Directory.Exists);
            }
        }

        public static void RegisterLibDirectory()
        {
            try
            {
                if (SetDllDirectory(LibDirectory)) Log.Info("NativeDllResolver: native DLL folder " + LibDirectory + ".");
                else Log.Warn("NativeDllResolver: SetDllDirectory failed (error " + Marshal.GetLastWin32Error() + ").");
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                Log.Info("NativeDllResolver: no Windows loader here (" + ex.GetType().Name + ") — native folder not registered.");
            }
        }

        public static void Preload(string dllName)
        {
            string path = Path.Combine(LibDirectory, dllName);
            if (!File.Exists(path))
            {
                Log.Warn("NativeDllResolver: " + dllName + " not found at " + path + ".");
                return;
            }
            try
            {
                if (LoadLibrary(path) == IntPtr.Zero) Log.Warn("NativeDllResolver: LoadLibrary(" + path + ") failed (error " + Marshal.GetLastWin32Error() + ").");
                else Log.Info("NativeDllResolver: preloaded " + path + ".");
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                Log.Info("NativeDllResolver: no Windows loader here (" + ex.GetType().Name + ") — " + dllName + " not preloaded.");
            }
        }
    }
}
