using EltaRen.Core;
using Rage;
using System;
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;

namespace EltaRen.Integration
{
    /// <summary>
    /// Helper for the GTA V Fullscreen + EltaRen overlay incompatibility.
    /// When the game runs in <b>Fullscreen exclusive</b> mode, the overlay can't be
    /// composited over the game, so it doesn't display properly.
    ///
    /// <para>
    /// This helper owns two operations:
    /// </para>
    /// <list type="bullet">
    ///   <item><b>Detect</b> the current mode from GTA's <c>settings.xml</c>.</item>
    ///   <item><b>Persist</b> the fix — the Windowed value → BorderlessWindowed in GTA's
    ///         <c>settings.xml</c> (the on-disk source of truth), effective on the next
    ///         game launch.</item>
    /// </list>
    /// </summary>
    internal static class DisplayModeHelper
    {
        /// <summary>Values of the <c>Windowed</c> element in GTA's settings.xml.</summary>
        public enum DisplayMode
        {
            /// <summary>
            /// The numbers match the Windowed values in settings.xml; Unknown (-1) is never
            /// written.
            /// </summary>
            Unknown = -1,
            Fullscreen = 0,
            Windowed = 1,
            BorderlessWindowed = 2
        }

        /// <summary>
        /// Session flag — once we've shown the toast for Fullscreen this session, never
        /// show it again.
        /// </summary>
        private static volatile bool _warnedThisSession;

        /// <summary>
        /// One-shot guard for the auto-fix attempt — we flip the Fullscreen flag once per
        /// session at most. If the attempt fails, the toast falls back to the
        /// manual-instructions variant.
        /// </summary>
        private static volatile bool _autoFixAttempted;

        /// <summary>
        /// Resolve the GTA V <c>settings.xml</c> path under
        /// <c>Documents\Rockstar Games\GTA V\settings.xml</c>. Returns null when the
        /// Documents folder can't be resolved.
        /// </summary>
        public static string ResolveSettingsXmlPath()
        {
            try
            {
                // Personal resolves to the user's Documents folder; an empty result means it is
                // unavailable.
                string docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (string.IsNullOrEmpty(docs)) return null;
                return Path.Combine(docs, "Rockstar Games", "GTA V", "settings.xml");
            }
            catch (Exception ex)
            {
                Log.Warn("DisplayModeHelper.ResolveSettingsXmlPath: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Read the current display mode from <c>settings.xml</c>. Returns
        /// <see cref="DisplayMode.Unknown"/> when the file is missing / unreadable / lacks
        /// the <c>&lt;Windowed&gt;</c> element or holds an unrecognised value.
        /// </summary>
        public static DisplayMode ReadCurrentMode()
        {
            string path = ResolveSettingsXmlPath();
            // A missing file gives Unknown, which WillBlockOverlay treats as not blocking, so no
            // warning is shown.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return DisplayMode.Unknown;

            try
            {
                XDocument doc = XDocument.Load(path);
                XElement windowed = doc.Root?.Element("video")?.Element("Windowed");
                if (windowed == null) return DisplayMode.Unknown;

                int value;
                string raw = (string)windowed.Attribute("value") ?? "";
                // A missing value attribute becomes "", fails to parse and gives Unknown.
                if (!int.TryParse(raw, out value)) return DisplayMode.Unknown;

                if (value == (int)DisplayMode.Fullscreen) return DisplayMode.Fullscreen;
                if (value == (int)DisplayMode.Windowed)   return DisplayMode.Windowed;
                if (value == (int)DisplayMode.BorderlessWindowed) return DisplayMode.BorderlessWindowed;
                return DisplayMode.Unknown;
            }
            catch (Exception ex)
            {
                Log.Warn("DisplayModeHelper.ReadCurrentMode: failed to parse settings.xml — " + ex.Message);
                return DisplayMode.Unknown;
            }
        }

        /// <summary>
        /// Persist a new display mode to <c>settings.xml</c>. GTA only picks the value up
        /// on its next launch.
        ///
        /// <para>
        /// Returns true on a successful write or when the file already holds the target
        /// mode, false on any failure path:
        /// </para>
        /// <list type="bullet">
        ///   <item>Missing settings.xml → file untouched.</item>
        ///   <item>No <c>&lt;video&gt;</c> or <c>&lt;Windowed&gt;</c> element → file
        ///         untouched.</item>
        ///   <item>Mode is <see cref="DisplayMode.Unknown"/> → no-op, returns false.</item>
        ///   <item>Disk read or write fails → logs and returns false.</item>
        /// </list>
        /// </summary>
        public static bool TryWriteMode(DisplayMode mode)
        {
            if (mode == DisplayMode.Unknown) return false;

            string path = ResolveSettingsXmlPath();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Log.Warn("DisplayModeHelper.TryWriteMode: settings.xml not found at '" + path + "'.");
                return false;
            }

            try
            {
                XDocument doc = XDocument.Load(path);
                XElement windowed = doc.Root?.Element("video")?.Element("Windowed");
                if (windowed == null)
                {
                    Log.Warn("DisplayModeHelper.TryWriteMode: <video>/<Windowed> element missing from settings.xml.");
                    return false;
                }

                int targetValue = (int)mode;
                // "?" for a missing attribute can never equal a number, so a missing value is
                // always written.
                string currentRaw = (string)windowed.Attribute("value") ?? "?";

                // No-op short-circuit. If GTA's already in the target mode there's nothing
                // to do — saves a file write.
                if (currentRaw == targetValue.ToString())
                {
                    Log.Info("DisplayModeHelper.TryWriteMode: already " + Label(mode) + " (" + targetValue + "). No-op.");
                    return true;
                }

                windowed.SetAttributeValue("value", targetValue.ToString());
                // Saves through XDocument, which can reformat whitespace in the rest of the file.
                doc.Save(path);

                Log.Info("DisplayModeHelper.TryWriteMode: settings.xml Windowed " + currentRaw
                    + " → " + targetValue + " (" + Label(mode) + "). Effective on next GTA launch.");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("DisplayModeHelper.TryWriteMode failed.", ex);
                return false;
            }
        }

        /// <summary>Human-readable label for an enum value — used in log lines.</summary>
        public static string Label(DisplayMode m)
        {
            switch (m)
            {
                case DisplayMode.Fullscreen:          return "Fullscreen";
                case DisplayMode.Windowed:            return "Windowed";
                case DisplayMode.BorderlessWindowed:  return "Borderless Windowed";
                default:                              return "Unknown";
            }
        }

        /// <summary>
        /// True when the overlay will visibly fail in this mode — only Fullscreen.
        /// </summary>
        public static bool WillBlockOverlay(DisplayMode m)
        {
            return m == DisplayMode.Fullscreen;
        }

        /// <summary>
        /// One-shot notification announcing that Fullscreen blocks the MDT. Only fires the
        /// first time in a session, and on that first call also tries to save Borderless
        /// Windowed to settings.xml; the toast text depends on whether that worked.
        /// </summary>
        public static void ShowFullscreenWarningOnce()
        {
            if (_warnedThisSession) return;
            // Set before the write is attempted, so even a failing write or toast never repeats
            // this session.
            _warnedThisSession = true;

            // Auto-fix on first detection: flip settings.xml from Fullscreen → Borderless
            // Windowed so the player doesn't have to find the setting themselves. On
            // success, the toast tells the user what happened; on failure, it falls back
            // to the manual steps.
            bool autoFixed = false;
            // Always true on the first call, since _warnedThisSession already blocks any second
            // one.
            if (!_autoFixAttempted)
            {
                _autoFixAttempted = true;
                autoFixed = TryWriteMode(DisplayMode.BorderlessWindowed);
            }

            // The auto-fixed text still gives in-game steps, since the saved setting only takes
            // effect on the next launch.
            string toast = autoFixed
                ? "~r~EltaRen can't display in Fullscreen mode~s~~n~" +
                  "~g~Auto-saved Borderless Windowed for next launch.~s~~n~" +
                  "For now: ~y~Esc~s~ → Settings → Graphics → Display Mode"
                : "~r~EltaRen can't display in Fullscreen mode~s~~n~" +
                  "Press ~y~Esc~s~ → Settings → Graphics → set ~y~Display Mode = Borderless Windowed~s~";

            try { Game.DisplayNotification(toast); }
            catch (Exception ex) { Log.Warn("DisplayModeHelper: DisplayNotification failed: " + ex.Message); }
        }
    }
}
