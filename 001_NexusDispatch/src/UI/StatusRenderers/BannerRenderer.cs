/*
 * Builds and draws a wide, single-row status strip from one StatusUIState. Build computes every
 * rectangle and text element once from an anchor point and a scale, and stores them in fields.
 * Refresh copies the callsign, the status text and colour, the on-duty time and the plate into
 * those elements. Draw paints them in a fixed back-to-front order. Refresh and Draw use the fields
 * that Build assigns, so Build must run before either of them, and must run again if the anchor or
 * scale changes.
 */
using RAGENativeUI.Elements;
using IPT.Common;
using System;
using System.Drawing;
using Rectangle = RAGENativeUI.Elements.Rectangle;


namespace NexusDispatch.UI.StatusRenderers
{
    /// <summary>
    /// Banner renderer — 760x56px strip with a 4px left accent bar that takes its
    /// color from the status. Thin vertical dividers split it into four sections:
    /// unit callsign, status dot and text, on-duty time, and flagged plate.
    /// </summary>

    internal sealed class BannerRenderer : IStatusUIRenderer
    {
        private ResRectangle _panel;
        private ResRectangle _accentBar;

        private ResRectangle _divider1;
        private ResRectangle _divider2;
        private ResRectangle _divider3;

        private ResText _unitLabel;
        private ResText _unitValue;

        private ResText _statusDot;
        private ResText _statusValue;

        private ResText _timeLabel;
        private ResText _timeValue;

        private ResText _plateLabel;
        private ResText _plateValue;

        public void Build(int anchorX, int anchorY, float scale)
        {
            // These base sizes are in pixels, and each is multiplied by scale and divided by 0.45.
            // A scale of 0.45 keeps them as written, and a scale of 0.9 doubles them: 760x56
            // becomes 1520x112, and the 4-pixel accent becomes 8.
            const float bannerWidth = 760f;
            const float bannerHeight = 56f;
            const float accentWidth = 4f;

            int width = (int)(bannerWidth * scale / 0.45f);
            int height = (int)(bannerHeight * scale / 0.45f);
            int accent = (int)(accentWidth * scale / 0.45f);

            _panel = new ResRectangle(
                new Point(anchorX, anchorY),
                new Size(width, height),
                StatusColors.PanelBg);

            // The bar starts grey, and Refresh recolours it to the status colour on every update.
            _accentBar = new ResRectangle(
                new Point(anchorX, anchorY),
                new Size(accent, height),
                StatusColors.LabelGray);

            int innerX = anchorX + accent;
            // The space right of the accent bar is split into four equal columns. At scale 0.45
            // that is (760 - 4) / 4 = 189 with integer division, so the dividers sit 189, 378 and
            // 567 pixels past innerX. Text offsets such as +16 and +70 are added as fixed pixels
            // and do not grow with scale.
            int sectionWidth = (width - accent) / 4;

            _unitLabel = new ResText("UNIT", new Point(innerX + 16, anchorY + 8),
                scale * 0.65f, StatusColors.LabelGray, RAGENativeUI.Common.EFont.ChaletLondon, ResText.Alignment.Left) { Outline = false };
            _unitValue = new ResText("", new Point(innerX + 70, anchorY + 6),
                scale * 1.3f, StatusColors.ValueWhite, RAGENativeUI.Common.EFont.ChaletComprimeCologne, ResText.Alignment.Left) { Outline = false };

            // Each divider is 1 pixel wide and inset 8 pixels at the top and bottom, which is why
            // its height is height - 16.
            _divider1 = new ResRectangle(
                new Point(innerX + sectionWidth, anchorY + 8),
                new Size(1, height - 16),
                StatusColors.Divider);

            int x2 = innerX + sectionWidth + 16;
            _statusDot = new ResText("●", new Point(x2, anchorY + 12),
                scale * 1.0f, StatusColors.LabelGray, RAGENativeUI.Common.EFont.ChaletLondon, ResText.Alignment.Left) { Outline = false };
            _statusValue = new ResText("", new Point(x2 + 22, anchorY + 14),
                scale * 1.0f, StatusColors.ValueWhite, RAGENativeUI.Common.EFont.ChaletComprimeCologne, ResText.Alignment.Left) { Outline = false };

            _divider2 = new ResRectangle(
                new Point(innerX + sectionWidth * 2, anchorY + 8),
                new Size(1, height - 16),
                StatusColors.Divider);

            int x3 = innerX + sectionWidth * 2 + 16;
            _timeLabel = new ResText("TIME", new Point(x3, anchorY + 8),
                scale * 0.65f, StatusColors.LabelGray, RAGENativeUI.Common.EFont.ChaletLondon, ResText.Alignment.Left) { Outline = false };
            _timeValue = new ResText("00:00", new Point(x3 + 56, anchorY + 14),
                scale * 1.0f, StatusColors.ValueWhite, RAGENativeUI.Common.EFont.ChaletComprimeCologne, ResText.Alignment.Left) { Outline = false };

            _divider3 = new ResRectangle(
                new Point(innerX + sectionWidth * 3, anchorY + 8),
                new Size(1, height - 16),
                StatusColors.Divider);

            int x4 = innerX + sectionWidth * 3 + 16;
            _plateLabel = new ResText("PLATE", new Point(x4, anchorY + 8),
                scale * 0.65f, StatusColors.LabelGray, RAGENativeUI.Common.EFont.ChaletLondon, ResText.Alignment.Left) { Outline = false };
            // A dim, semi-transparent grey dash is shown when no plate is flagged, and Refresh
            // restores this exact colour in that case.
            _plateValue = new ResText("—", new Point(x4 + 64, anchorY + 14),
                scale * 1.0f, Color.FromArgb(120, 200, 200, 200), RAGENativeUI.Common.EFont.ChaletComprimeCologne, ResText.Alignment.Left) { Outline = false };
        }

        public void Refresh(StatusUIState s)
        {
            _unitValue.Caption = s.Callsign ?? "—";

            // An explicit override colour wins; otherwise the colour comes from the status table.
            // That one colour drives the dot, the text and the accent bar, and a flagged plate
            // does not change it in this renderer.
            Color statusColor = s.StatusColorOverride ?? StatusColors.ForStatus(s.Status);
            _statusDot.Color = statusColor;
            _statusValue.Color = statusColor;
            _statusValue.Caption = (s.StatusDisplay ?? "").ToUpper();
            _accentBar.Color = statusColor;

            TimeSpan dur = s.OnDutyDuration;
            // Minutes are total minutes and do not wrap at 60, so 1 h 5 min 7 s shows as "65:07".
            _timeValue.Caption = $"{(int)dur.TotalMinutes:D2}:{dur.Seconds:D2}";

            // Each branch sets both the caption and the colour, so a plate that is cleared after
            // being shown goes back to the dim dash.
            if (s.PlateOverride != null)
            {
                _plateValue.Caption = s.PlateOverride;
                _plateValue.Color = StatusColors.PlateYellow;
            }
            else
            {
                _plateValue.Caption = "—";
                _plateValue.Color = Color.FromArgb(120, 200, 200, 200);
            }
        }

        public void Draw()
        {
            // The panel is drawn first so that every later element paints over the background.
            _panel.Draw();
            _accentBar.Draw();

            _unitLabel.Draw();
            _unitValue.Draw();

            _divider1.Draw();
            _statusDot.Draw();
            _statusValue.Draw();

            _divider2.Draw();
            _timeLabel.Draw();
            _timeValue.Draw();

            _divider3.Draw();
            _plateLabel.Draw();
            _plateValue.Draw();
        }
    }
}
