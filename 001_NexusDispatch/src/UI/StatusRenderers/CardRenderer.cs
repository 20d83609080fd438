/*
 * Draws a compact two-line card: the callsign on top, and either the unit status or a flagged
 * plate below it, with a coloured accent bar on the left. Build lays out the elements once from
 * the anchor and scale, Refresh updates captions and colours from a StatusUIState, and Draw paints
 * them. Build must run before the other two.
 */
using IPT.Common;
using RAGENativeUI.Elements;
using System.Drawing;
using Rectangle = RAGENativeUI.Elements.Rectangle;

namespace NexusDispatch.UI.StatusRenderers
{
    /// <summary>
    /// Card — 260x68px panel with a hard-edged 5px color accent bar on the left.
    /// Two lines of text: callsign at the top, status below in a color that
    /// tracks the unit status.
    /// </summary>
    internal sealed class CardRenderer : IStatusUIRenderer
    {
        private ResRectangle _panel;
        private ResRectangle _accentBar;
        private ResText _callsignValue;
        private ResText _statusValue;

        public void Build(int anchorX, int anchorY, float scale)
        {
            const float cardWidth = 260f;
            const float cardHeight = 68f;
            const float accentWidth = 5f;

            int width = (int)(cardWidth * scale / 0.45f);
            int height = (int)(cardHeight * scale / 0.45f);
            int accent = (int)(accentWidth * scale / 0.45f);

            _panel = new ResRectangle(new Point(anchorX, anchorY), new Size(width, height), StatusColors.PanelBg);
            _accentBar = new ResRectangle(new Point(anchorX, anchorY), new Size(accent, height), StatusColors.LabelGray);

            int textX = anchorX + accent + 10;
            int callsignY = anchorY + 4;
            // The status line sits 30 scaled pixels below the callsign line, which at scale 0.45
            // puts it at anchorY + 34.
            int statusY = anchorY + 4 + (int)(30f * scale / 0.45f);

            _callsignValue = new ResText("", new Point(textX, callsignY),
                scale * 1.05f, StatusColors.ValueWhite, RAGENativeUI.Common.EFont.ChaletComprimeCologne, ResText.Alignment.Left) { Outline = false };
            _statusValue = new ResText("", new Point(textX, statusY),
                scale * 0.85f, StatusColors.ValueWhite, RAGENativeUI.Common.EFont.ChaletComprimeCologne, ResText.Alignment.Left) { Outline = false };
        }

        public void Refresh(StatusUIState s)
        {
            _callsignValue.Caption = s.Callsign ?? "—";

            // A flagged plate takes precedence over the status. The caption and the accent bar
            // turn plate yellow, and the method returns before any status colour or override is
            // applied.
            if (s.PlateOverride != null)
            {
                _statusValue.Caption = "PLATE: " + s.PlateOverride;
                _statusValue.Color = StatusColors.PlateYellow;
                _accentBar.Color = StatusColors.PlateYellow;
                return;
            }

            // The override colour is used first, then the status table, and the accent bar and the
            // text share that colour.
            Color color = s.StatusColorOverride ?? StatusColors.ForStatus(s.Status);
            _statusValue.Caption = s.StatusDisplay;
            _statusValue.Color = color;
            _accentBar.Color = color;
        }

        public void Draw()
        {
            _panel.Draw();
            _accentBar.Draw();
            _callsignValue.Draw();
            _statusValue.Draw();
        }
    }
}
