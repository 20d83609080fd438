using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace NexusDispatch.Cloud
{
    /// <summary>
    /// Stable per-machine fingerprint. Hyphenless 32-char hex built from the registry MachineGuid,
    /// the machine name and the serial of the system volume. Cached for the process lifetime.
    /// </summary>
    internal static class HardwareId
    {
        private static readonly object _gate = new object();
        private static string _cached;

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetVolumeInformation(
            string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize,
            out uint volumeSerialNumber, out uint maximumComponentLength,
            out uint fileSystemFlags, StringBuilder fileSystemNameBuffer, int fileSystemNameSize);

        /// <summary>The 32-char lowercase hex identity. Never throws; never empty.</summary>
        public static string Value
        {
            get
            {
                // Double-checked cache, where the unlocked read is a fast path and the lock
                // ensures Compute runs once.
                if (_cached != null) return _cached;
                lock (_gate)
                {
                    if (_cached == null) _cached = Compute();
                    return _cached;
                }
            }
        }

        private static string Compute()
        {
            try
            {
                // Each part falls back to a fixed token, so a missing source still gives a stable
                // hash, but machines missing the same parts share those tokens.
                string raw = SafeMachineGuid() + "|" + SafeMachineName() + "|" + SafeVolumeSerial();
                using (var sha = SHA256.Create())
                {
                    byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                    var sb = new StringBuilder(64);
                    foreach (byte b in h) sb.Append(b.ToString("x2"));
                    // SHA-256 gives 32 bytes, i.e. 64 hex characters, and only the first 32, or 16
                    // bytes, are kept.
                    return sb.ToString().Substring(0, 32);
                }
            }
            catch
            {
                // Absolute last resort: a fixed id rather than an exception.
                return "00000000000000000000000000000000";
            }
        }

        /// <summary>Registry MachineGuid (64-bit view); "no-guid" fallback.</summary>
        private static string SafeMachineGuid()
        {
            try
            {
                // The 64-bit registry view is used so that a 32-bit process reads the same
                // MachineGuid as a 64-bit one rather than the WOW64-redirected key.
                using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using (var k = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    string v = k?.GetValue("MachineGuid") as string;
                    if (!string.IsNullOrWhiteSpace(v)) return v;
                }
            }
            catch { }
            return "no-guid";
        }

        /// <summary>Computer name; "no-name" fallback.</summary>
        private static string SafeMachineName()
        {
            try { return Environment.MachineName ?? "no-name"; }
            catch { return "no-name"; }
        }

        /// <summary>Serial of the system volume as 8 hex digits; "no-vol" fallback.</summary>
        private static string SafeVolumeSerial()
        {
            try
            {
                string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
                // The root of the system folder, e.g. "C:\" from "C:\Windows\System32", is used,
                // and "C:\" is used when the path or its root is unavailable.
                string root = Path.GetPathRoot(string.IsNullOrEmpty(windowsDir) ? "C:\\" : windowsDir) ?? "C:\\";
                uint serial, maxComp, flags;
                if (GetVolumeInformation(root, null, 0, out serial, out maxComp, out flags, null, 0))
                    return serial.ToString("x8");
            }
            catch { }
            return "no-vol";
        }
    }
}
