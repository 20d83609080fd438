/*
 * Draws a two-row dispatch card. The header strip holds a fixed title and a coloured dot; the body
 * holds a large callsign left of a divider, with a labelled status or a flagged plate to its
 * right. Build derives all positions once from the anchor and scale, mostly as fixed offsets plus
 * fractions of the scaled width. Refresh recolours and recaptions the elements from a
 * StatusUIState, and Draw paints the background first, then the header, then the body. Build must
 * run before Refresh or Draw.
 */
using IPT.Common;
using RAGENativeUI.Elements;
using System.Drawing;
using Rectangle = RAGENativeUI.Elements.Rectangle;

namespace NexusDispatch.UI.StatusRenderers
{
    /// <summary>
    /// Radio dispatch card:
    ///   • 500 × 150px panel with 5px accent bar on the left
    ///   • Header row (~34px):  radio glyph + "DISPATCH UPDATE"  + status dot
    ///                          with a horizontal divider underneath
    ///   • Body:  big Pricedown callsign on the left
    ///            vertical divider in the middle
    ///            "UNIT STATUS" label + colored glyph + colored status value on the right
    /// </summary>
    internal sealed class DispatchCardRenderer : IStatusUIRenderer
    {
        private ResRectangle _panel;
        private ResRectangle _accentBar;
        private ResRectangle _headerSeparator;
        private ResRectangle _divider;

        private ResText _radioGlyph;
        private ResText _headerText;
        private ResText _headerDot;

        private ResText _callsignValue;

        private ResText _statusLabel;
        private ResText _statusGlyph;
        private ResText _statusValue;

        public void Build(int anchorX, int anchorY, float scale)
        {
            const float cardWidth = 500f;
            const float cardHeight = 150f;
            const float accentWidth = 5f;
            const float headerHeight = 34f;

            // Each base size is scaled by scale / 0.45. At scale 0.45 the card is 500x150 with a
            // 5-pixel accent and a 34-pixel header; the traces below use these figures.
            int width = (int)(cardWidth * scale / 0.45f);
            int height = (int)(cardHeight * scale / 0.45f);
            int accent = (int)(accentWidth * scale / 0.45f);
            int headerH = (int)(headerHeight * scale / 0.45f);

            _panel = new ResRectangle(
                new Point(anchorX, anchorY),
                new Size(width, height),
                StatusColors.PanelBg);

            _accentBar = new ResRectangle(
                new Point(anchorX, anchorY),
                new Size(accent, height),
                StatusColors.LabelGray);

            // A one-pixel line runs under the header, from the accent bar to the right edge.
            _headerSeparator = new ResRectangle(
                new Point(anchorX + accent, anchorY + headerH),
                new Size(width - accent, 1),
                StatusColors.Divider);

            // ---- Header row -----------------------------------------
            int headerLeft = anchorX + accent + 12;
            int headerTextY = anchorY + 6;

            _radioGlyph = new ResText("◧", new Point(headerLeft, headerTextY + 2),
                scale * 0.85f, StatusColors.LabelGray, RAGENativeUI.Common.EFont.ChaletLondon, ResText.Alignment.Left)
            { Outline = false };

            _headerText = new ResText("DISPATCH UPDATE",
                new Point(headerLeft + 24, headerTextY + 2),
                scale * 0.78f, StatusColors.LabelGray, RAGENativeUI.Common.EFont.ChaletLondon, ResText.Alignment.Left)
            { Outline = false };

            // The dot is placed 30 pixels in from the card's right edge, so it stays right-aligned
            // whatever the width.
            _headerDot = new ResText("●",
                new Point(anchorX + width - 30, headerTextY + 2),
                scale * 0.85f, StatusColors.LabelGray, RAGENativeUI.Common.EFont.ChaletLondon, ResText.Alignment.Left)
            { Outline = false };

            // ---- Body row -------------------------------------------
            int bodyY = anchorY + headerH + 14;
            int callsignX = anchorX + accent + 18;

            _callsignValue = new ResText("",
                new Point(callsignX, bodyY),
                scale * 3.0f, StatusColors.ValueWhite, RAGENativeUI.Common.EFont.Pricedown, ResText.Alignment.Left){ Outline = false };

            // The divider and the status column are placed by fraction of the width. At 500 pixels
            // the divider is 180 pixels in and the status column starts at 200, so the gap between
            // them scales with the card.
            int dividerX = anchorX + (int)(width * 0.36f);
            int dividerY = anchorY + headerH + 20;
            // The divider starts 20 pixels below the header and is shortened by 36 in total, which
            // leaves 16 pixels below it. At scale 0.45 it runs from 54 to 134 within the 150-pixel
            // card.
            int dividerHeight = height - headerH - 36;

            _divider = new ResRectangle(
                new Point(dividerX, dividerY),
                new Size(1, dividerHeight),
                StatusColors.Divider);

            int statusX = anchorX + (int)(width * 0.40f);
            int statusLabelY = anchorY + headerH + 16;
            int statusValueY = anchorY + headerH + 38;

            _statusLabel = new ResText("UNIT STATUS",
                new Point(statusX, statusLabelY),
                scale * 0.70f, StatusColors.LabelGray, RAGENativeUI.Common.EFont.ChaletLondon, ResText.Alignment.Left)
            { Outline = false };

            // The glyph sits 2 pixels higher than the status value, which is 32 pixels to its
            // right.
            _statusGlyph = new ResText("●",
                new Point(statusX, statusValueY - 2),
                scale * 1.6f, StatusColors.LabelGray, RAGENativeUI.Common.EFont.ChaletLondon, ResText.Alignment.Left)
            { Outline = false };

            _statusValue = new ResText("",
                new Point(statusX + 32, statusValueY),
                scale * 1.6f, StatusColors.ValueWhite, RAGENativeUI.Common.EFont.ChaletComprimeCologne, ResText.Alignment.Left)
            { Outline = false };
        }

        public void Refresh(StatusUIState s)
        {
            _callsignValue.Caption = s.Callsign ?? "—";

            // A flagged plate forces plate yellow; otherwise the override colour is used, then the
            // status table. This one colour feeds the accent bar, the header dot, the glyph and
            // the value.
            Color accent = s.PlateOverride != null
                ? StatusColors.PlateYellow
                : (s.StatusColorOverride ?? StatusColors.ForStatus(s.Status));

            _accentBar.Color = accent;
            _headerDot.Color = accent;
            _statusGlyph.Color = accent;
            _statusValue.Color = accent;

            if (s.PlateOverride != null)
            {
                _statusLabel.Caption = "TARGET PLATE";
                // The glyph is reset to a plain dot because an earlier status refresh may have
                // left a tick or a cross in it. In the same way, the status branch sets the label
                // back to "UNIT STATUS".
                _statusGlyph.Caption = "●";
                _statusValue.Caption = s.PlateOverride;
                return;
            }

            _statusLabel.Caption = "UNIT STATUS";
            _statusGlyph.Caption = StatusColors.IconForStatus(s.Status);
            // Null display text becomes an empty caption instead of failing on ToUpper.
            _statusValue.Caption = (s.StatusDisplay ?? "").ToUpper();
        }

        public void Draw()
        {
            _panel.Draw();
            _accentBar.Draw();
            _headerSeparator.Draw();
            _radioGlyph.Draw();
            _headerText.Draw();
            _headerDot.Draw();
            _callsignValue.Draw();
            _divider.Draw();
            _statusLabel.Draw();
            _statusGlyph.Draw();
            _statusValue.Draw();
        }
    }
}
