// Shared renderer state and color tables.

using IPT.Common;
using System;
using System.Drawing;

namespace NexusDispatch.UI.StatusRenderers
{
    /// <summary>
    /// A mutable carrier that callers fill in and pass to the renderers' Refresh methods. Callsign,
    /// StatusDisplay and PlateOverride may be null, and the renderers treat any non-null
    /// PlateOverride as a flagged plate.
    /// </summary>
    internal sealed class StatusUIState
    {
        public string? Callsign;
        public PlayerStatus Status;
        public string? StatusDisplay;
        public string? PlateOverride;
        public TimeSpan OnDutyDuration;

        // When set, renderers prefer this color over the status color
        public Color? StatusColorOverride;
    }

    /// <summary>
    /// Colours are given in ARGB order, alpha first, so PanelBg is a dark, partly transparent fill
    /// at alpha 190 of 255. ForStatus puts NotEnrolled and Training under blue, and returns light
    /// grey for any status it does not list.
    /// </summary>
    internal static class StatusColors
    {
        // ---- Shared - dark flat base ----------------------------------------
        public static readonly Color PanelBg = Color.FromArgb(190, 18, 22, 28);
        public static readonly Color PanelBorder = Color.FromArgb(140, 80, 90, 100);
        public static readonly Color LabelGray = Color.FromArgb(170, 180, 190, 200);
        public static readonly Color ValueWhite = Color.FromArgb(255, 240, 245, 250);
        public static readonly Color Divider = Color.FromArgb(80, 200, 210, 220);

        /// <summary>
        /// This is fully opaque yellow, used for flagged-plate text and, in some renderers, the
        /// accent.
        /// </summary>
        public static readonly Color PlateYellow = Color.FromArgb(255, 255, 220, 80);

        // ---- Status → color -------------------------------------------------
        //
        //   Available / backup        → green
        //   Busy / special            → blue
        //   Call for backup           → orange
        //   Out of service            → red
        //   On scene / en route       → yellow
        public static Color ForStatus(PlayerStatus status) => status switch
        {
            PlayerStatus.Available
            or PlayerStatus.Backup
                => Color.FromArgb(255, 90, 220, 100),     // green

            PlayerStatus.Busy
            or PlayerStatus.NotEnrolled
            or PlayerStatus.Training
                => Color.FromArgb(255, 80, 165, 235),     // blue

            PlayerStatus.CallForBackup
                => Color.FromArgb(255, 240, 150, 60),     // orange

            PlayerStatus.OutOfService
                => Color.FromArgb(255, 235, 75, 75),      // red

            PlayerStatus.OnScene
            or PlayerStatus.Arrived
            or PlayerStatus.Transporting
            or PlayerStatus.ApproachingScene
            or PlayerStatus.EnrouteToBackup
                => Color.FromArgb(255, 235, 200, 80),     // yellow (in-action)

            _ => Color.FromArgb(255, 180, 180, 180),
        };

        /// <summary>
        /// Returns a tick for Available and Backup, a cross for OutOfService, and a plain dot for
        /// every other status, including the ones that ForStatus colours.
        /// </summary>
        public static string IconForStatus(PlayerStatus status) => status switch
        {
            PlayerStatus.Available
            or PlayerStatus.Backup
                => "✓",

            PlayerStatus.OutOfService
                => "✕",

            _ => "●",
        };
    }
}
