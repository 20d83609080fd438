using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using EltaRen.Core;
using Rage;

namespace EltaRen.Integration
{
    /// <summary>
    /// Reads the NPC conversation plug-in (an assembly whose name starts with "NPCAI") by
    /// reflection, matching members by shape: its mood reader is the public static
    /// <c>string …Mood…(Ped)</c>, its talk key the public static <see cref="Keys"/> field or
    /// property (one named …Talk… first). Looked up at most every 10 s until found.
    /// </summary>
    internal static class NpcaiInterop
    {
        private const int ReprobeMs = 10000;
        private static readonly object _lock = new object();
        private static bool _found;
        private static int _lastProbe;
        private static MethodInfo _readMood;
        private static Func<Keys> _talkKey;

        /// <summary>True once the plug-in and its mood reader are found.</summary>
        public static bool IsAvailable
        {
            get { Probe(); return _readMood != null; }
        }

        /// <summary>The plug-in's mood word for the ped, or null.</summary>
        public static string ReadMood(Ped ped)
        {
            Probe();
            if (_readMood == null || ped == null) return null;
            return _readMood.Invoke(null, new object[] { ped }) as string;
        }

        /// <summary>The plug-in's talk key, or null when it exposes none.</summary>
        public static Keys? TalkKey
        {
            get { Probe(); return _talkKey?.Invoke(); }
        }

        private static void Probe()
        {
            lock (_lock)
            {
                int now = Environment.TickCount;
                if (_found || (_lastProbe != 0 && now - _lastProbe < ReprobeMs)) return;
                _lastProbe = now == 0 ? 1 : now;
                var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => !a.IsDynamic && a.GetName().Name.StartsWith("NPCAI", StringComparison.OrdinalIgnoreCase));
                if (asm == null) return;
                _found = true;
                Type[] types;
                try { types = asm.GetExportedTypes(); }
                catch (Exception ex) { Log.Warn("NpcaiInterop: types of " + asm.GetName().Name + " unreadable — " + ex.Message); return; }
                const BindingFlags PublicStatic = BindingFlags.Public | BindingFlags.Static;
                _readMood = types.SelectMany(t => t.GetMethods(PublicStatic)).FirstOrDefault(m =>
                    m.Name.IndexOf("Mood", StringComparison.OrdinalIgnoreCase) >= 0 && m.ReturnType == typeof(string)
                    && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(Ped));
                var keys = types.SelectMany(t => t.GetMembers(PublicStatic))
                    .Where(m => (m as FieldInfo)?.FieldType == typeof(Keys) || ((m as PropertyInfo)?.PropertyType == typeof(Keys) && ((PropertyInfo)m).GetIndexParameters().Length == 0))
                    .OrderBy(m => m.Name.IndexOf("Talk", StringComparison.OrdinalIgnoreCase) >= 0 ? 0 : 1).FirstOrDefault();
                if (keys is FieldInfo f) _talkKey = () => (Keys)f.GetValue(null);
                else if (keys is PropertyInfo p) _talkKey = () => (Keys)p.GetValue(null);
                Log.Info("NpcaiInterop: found " + asm.GetName().Name + " — mood reader " + (_readMood != null ? _readMood.DeclaringType.Name + "." + _readMood.Name : "none")
                    + ", talk key " + (keys != null ? keys.DeclaringType.Name + "." + keys.Name : "none") + ".");
            }
        }
    }
}
