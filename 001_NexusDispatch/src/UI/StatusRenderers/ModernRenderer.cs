/*
 * Draws a large card with a tinted halo, a giant callsign on the left, and a status or plate
 * readout inside a shaded box on the right. Build scales every size and offset by scale / 0.45 and
 * fixes all positions once. Refresh picks one accent colour and applies it to the accent bar, the
 * outer halo, the dot and the text. Draw paints the halo layers first, then the panel, then the
 * content, so each layer covers the one before it. Build must run before Refresh or Draw.
 */
using IPT.Common;
using RAGENativeUI.Elements;
using System.Drawing;
using Rectangle = RAGENativeUI.Elements.Rectangle;


namespace NexusDispatch.UI.StatusRenderers
{
    /// <summary>
    /// Modern card renderer — 560x150px panel with a soft glow behind it (built from
    /// two offset rectangles) and a 4px left accent bar that takes its color from the
    /// status. The callsign on the left is set in Pricedown at a huge size (4x scale),
    /// with a thin vertical divider on its right separating it from the status pill,
    /// which holds an LED glyph and the status text.
    /// </summary>

    internal sealed class ModernRenderer : IStatusUIRenderer
    {
        private ResRectangle _glowOuter;
        private ResRectangle _glowInner;

        private ResRectangle _panel;
        private ResRectangle _accentBar;

        private ResRectangle _divider;
        private ResRectangle _statusPill;
        private ResRectangle _statusPillBg;

        private ResText _callsignValue;

        private ResText _statusDot;
        private ResText _statusValue;

        public void Build(int anchorX, int anchorY, float scale)
        {
            const float cardWidth = 560f;
            const float cardHeight = 150f;
            const float accentWidth = 4f;
            const float glowSpread = 6f;

            int width = (int)(cardWidth * scale / 0.45f);
            int height = (int)(cardHeight * scale / 0.45f);
            int accent = (int)(accentWidth * scale / 0.45f);
            // At scale 0.45 these give a 560x150 card, a 4-pixel accent and a 6-pixel glow spread.
            int glow = (int)(glowSpread * scale / 0.45f);

            // --- Glow (built with two offset rects) ----------------------
            _glowOuter = new ResRectangle(
                new Point(anchorX - glow, anchorY - glow),
                new Size(width + glow * 2, height + glow * 2),
                Color.FromArgb(40, 90, 220, 100));

            // The outer halo extends the glow spread on every side: 6 pixels at scale 0.45, giving
            // 572x162 from the anchor minus 6. The inner halo uses half that, giving 566x156 from
            // the anchor minus 3. An odd glow value rounds the inner offset down.
            _glowInner = new ResRectangle(
                new Point(anchorX - glow / 2, anchorY - glow / 2),
                new Size(width + glow, height + glow),
                Color.FromArgb(60, 60, 80, 90));

            // --- Main panel ----------------------------------------------
            _panel = new ResRectangle(
                new Point(anchorX, anchorY),
                new Size(width, height),
                Color.FromArgb(210, 20, 26, 34));

            _accentBar = new ResRectangle(
                new Point(anchorX, anchorY),
                new Size(accent, height),
                StatusColors.LabelGray);

            // The callsign offsets are scaled too, giving 40 and 18 pixels at scale 0.45.
            int callsignX = anchorX + (int)(40f * scale / 0.45f);
            int callsignY = anchorY + (int)(18f * scale / 0.45f);

            _callsignValue = new ResText("", new Point(callsignX, callsignY),
                scale * 4.0f, StatusColors.ValueWhite, RAGENativeUI.Common.EFont.Pricedown, ResText.Alignment.Left) { Outline = false };

            int dividerX = anchorX + (int)(width * 0.45f);
            int dividerY = anchorY + (int)(30f * scale / 0.45f);
            // The divider sits at 45% of the width and is inset by 30 scaled pixels at the top and
            // bottom. At scale 0.45 it is at x 252 and runs from 30 to 120 of the 150-pixel
            // height.
            int dividerHeight = height - (int)(60f * scale / 0.45f);

            _divider = new ResRectangle(
                new Point(dividerX, dividerY),
                new Size(1, dividerHeight),
                StatusColors.Divider);

            int pillWidth = (int)(240f * scale / 0.45f);
            int pillHeight = (int)(60f * scale / 0.45f);
            int pillX = anchorX + (int)(width * 0.52f);
            // The box is placed at 52% of the width and centred vertically. At scale 0.45, x = 291
            // and y = (150 - 60) / 2 = 45.
            int pillY = anchorY + (height - pillHeight) / 2;

            _statusPill = new ResRectangle(new Point(pillX, pillY),
                new Size(pillWidth, pillHeight), Color.FromArgb(0, 0, 0, 0));

            _statusPillBg = new ResRectangle(new Point(pillX, pillY),
                new Size(pillWidth, pillHeight), Color.FromArgb(80, 30, 40, 35));

            int dotOffsetX = pillX + (int)(20f * scale / 0.45f);
            int dotOffsetY = pillY + (int)(8f * scale / 0.45f);
            _statusDot  = new ResText("●", new Point(dotOffsetX, dotOffsetY), scale * 1.4f,
                StatusColors.LabelGray, RAGENativeUI.Common.EFont.ChaletLondon, ResText.Alignment.Left) { Outline = false };

            int valOffsetX = pillX + (int)(60f * scale / 0.45f);
            int valOffsetY = pillY + (int)(10f * scale / 0.45f);
            _statusValue = new ResText("", new Point(valOffsetX, valOffsetY),
                scale * 1.4f, StatusColors.ValueWhite, RAGENativeUI.Common.EFont.ChaletComprimeCologne, ResText.Alignment.Left) { Outline = false };
        }

        public void Refresh(StatusUIState s)
        {
            _callsignValue.Caption = s.Callsign ?? "—";

            Color accent = s.PlateOverride != null
                ? StatusColors.PlateYellow
                : (s.StatusColorOverride ?? StatusColors.ForStatus(s.Status));

            _accentBar.Color = accent;
            // The outer halo keeps the accent's RGB but at alpha 40, so it follows status changes.
            // The inner halo keeps the fixed colour set in Build.
            _glowOuter.Color = Color.FromArgb(40, accent);
            _statusDot.Color = accent;
            _statusValue.Color = accent;

            // Only the caption depends on the plate here, because the colours were already set
            // from the same plate-or-status choice above.
            if (s.PlateOverride != null)
            {
                _statusValue.Caption = "PLATE " + s.PlateOverride;
            }
            else
            {
                _statusValue.Caption = (s.StatusDisplay ?? "").ToUpper();
            }
        }

        public void Draw()
        {
            _glowOuter.Draw();
            _glowInner.Draw();
            _panel.Draw();
            _accentBar.Draw();
            _callsignValue.Draw();
            _divider.Draw();
            _statusPillBg.Draw();
            _statusDot.Draw();
            _statusValue.Draw();
        }
    }
}
