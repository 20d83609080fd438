using System;
using System.IO;
using EltaRen.Core;

namespace EltaRen.Integration
{
    /// <summary>
    /// Appends every dossier <see cref="NpcaiContextPusher"/> pushes to npcai-push.log under the
    /// plug-in root, one block per push, behind a banner per session.
    /// </summary>
    internal static class NpcaiPushLog
    {
        private static readonly object _lock = new object();
        private static string _path;

        public static void Initialize()
        {
            if (_path != null) return;
            _path = Path.Combine(PluginPaths.PluginRoot, "npcai-push.log");
            Append(Environment.NewLine + "######## SESSION START — " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ########");
            Log.Info("NpcaiPushLog: writing to " + _path);
        }

        /// <summary>One push: who, why, and the dossier text.</summary>
        public static void Write(string name, string reason, bool forced, string dossier)
        {
            Append("---- " + DateTime.Now.ToString("HH:mm:ss") + " push '" + name + "' (" + reason + (forced ? ", forced" : "") + ")" + Environment.NewLine + dossier);
        }

        private static void Append(string text)
        {
            if (_path == null) return;
            try
            {
                lock (_lock) File.AppendAllText(_path, text + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Log.Warn("NpcaiPushLog: write failed — " + ex.Message);
            }
        }
    }
}
