using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace EltaRen.Core
{
    /// <summary>Which MDT front end is built on duty.</summary>
    internal enum UiMode
    {
        Html,
        Canvas
    }

    /// <summary>
    /// Plug-in settings from EltaRen.ini beside the plug-in (plain <c>Key=Value</c> lines;
    /// [sections] and ;/# comments are ignored). Missing keys keep their defaults.
    /// </summary>
    internal static class Config
    {
        public const string FileName = "EltaRen.ini";

        public static UiMode UiMode { get; private set; } = UiMode.Html;
        public static Keys ToggleKey { get; private set; } = Keys.F10;
        public static Keys TabletModifierKey { get; private set; } = Keys.LShiftKey;
        public static bool TabletEnabled { get; private set; } = true;
        public static Keys CitationHandKey { get; private set; } = Keys.Y;
        /// <summary>Base address of the chat-completions API (…/v1).</summary>
        public static string OpenAiBaseUrl { get; private set; } = "https://api.openai.com/v1";

        /// <summary>Reads EltaRen.ini under <paramref name="root"/>; never throws.</summary>
        public static void Load(string root)
        {
            var path = Path.Combine(root ?? "", FileName);
            var v = ReadIni(path);
            if (v == null)
            {
                Log.Info("Config: no " + FileName + " at " + path + " — using defaults.");
                return;
            }
            if (v.TryGetValue("UiMode", out var s) && Enum.TryParse(s, true, out UiMode m)) UiMode = m;
            ToggleKey = KeyOr(v, "ToggleKey", ToggleKey);
            TabletModifierKey = KeyOr(v, "TabletModifierKey", TabletModifierKey);
            CitationHandKey = KeyOr(v, "CitationHandKey", CitationHandKey);
            if (v.TryGetValue("TabletEnabled", out s) && bool.TryParse(s, out var b)) TabletEnabled = b;
            if (v.TryGetValue("OpenAiBaseUrl", out s) && !string.IsNullOrWhiteSpace(s)) OpenAiBaseUrl = s.TrimEnd('/');
            Log.Info($"Config: loaded {path} — UiMode={UiMode}, ToggleKey={ToggleKey}, TabletModifierKey={TabletModifierKey}, TabletEnabled={TabletEnabled}, CitationHandKey={CitationHandKey}.");
        }

        private static Keys KeyOr(Dictionary<string, string> v, string key, Keys fallback)
        {
            if (v.TryGetValue(key, out var s) && Enum.TryParse(s, true, out Keys k)) return k;
            if (s != null) Log.Warn("Config: unknown key name '" + s + "' for " + key + " — keeping " + fallback + ".");
            return fallback;
        }

        /// <summary>Key=Value pairs of an ini file (keys case-insensitive); null when the file is missing or unreadable.</summary>
        internal static Dictionary<string, string> ReadIni(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.Length == 0 || line[0] == ';' || line[0] == '#' || line[0] == '[' || eq <= 0) continue;
                    d[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
                return d;
            }
            catch (Exception ex)
            {
                Log.Error("Config: could not read " + path + ".", ex);
                return null;
            }
        }
    }
}
