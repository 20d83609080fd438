using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Security;
using NexusDispatch.Handlers;
using NexusDispatch.Util;
using NexusDispatch.Voip;
using Rage;

namespace NexusDispatch.UI.Radio
{
    /// <summary>
    /// Radio channel roster — a quiet monitoring panel tucked against the top-right of the screen.
    /// </summary>
    internal static class RadioListUI
    {
        // ---- lifecycle ----
        private static bool _running;
        /// <summary>
        /// This frame counter wraps at int overflow, and since % keeps the sign a negative counter
        /// still rebuilds when the remainder is zero.
        /// </summary>
        private static int _frame;
        private static bool _renderFaultLogged;

        public static void Start()
        {
            if (_running) return;
            // The _running flag guards this so the handler cannot be subscribed twice and draw the
            // panel twice each frame.
            Game.RawFrameRender += OnRawFrameRender;
            _running = true;
            Logging.Info("RadioListUI started", "RadioListUI");
        }

        public static void Stop()
        {
            if (!_running) return;
            Game.RawFrameRender -= OnRawFrameRender;
            _running = false;
            // A new list is assigned instead of clearing the old one, so a frame still holding the
            // old list is not changed under it.
            _rows = new List<Row>();
            _visible = false;
            _expanded = false;
        }

        // ---- frame state — ONLY written by Rebuild() ----
        private static List<Row> _rows = new List<Row>();
        /// <summary>
        /// Every frame field below is written only by Rebuild, and the render code reads them.
        /// </summary>
        private static bool _visible;       // panel has something to show
        private static bool _expanded;      // false = collapsed chip (all-quiet auto-hide state)
        private static bool _anyTalkingNow; // someone (or me) talking — drives the header's live dot
        private static int _count;          // channel size, self included
        private static int _lastTalkTick;   // when the channel last carried voice (linger clock)

        private const int LingerMs = 4000;  // expanded for this long after the channel falls quiet

        /// <summary>
        /// These attributes let the catch below also stop corrupted-state exceptions from escaping
        /// the render callback on .NET Framework.
        /// </summary>
        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        private static void OnRawFrameRender(object sender, GraphicsEventArgs e)
        {
            try
            {
                OnRawFrameRenderImpl(e);
            }
            catch (Exception ex)
            {
                // Only the first fault is logged, because a fault that repeats every frame would
                // otherwise flood the log.
                if (!_renderFaultLogged)
                {
                    _renderFaultLogged = true;
                    try { Logging.Warning($"RadioListUI render fault (suppressed, logged once): {ex.Message}", "RadioListUI"); }
                    catch { }
                }
            }
        }

        private static void OnRawFrameRenderImpl(GraphicsEventArgs e)
        {
            // Roster rebuilt every 5th frame; the talk-dot blink runs per frame off Environment.TickCount.
            if (_frame++ % 5 == 0) Rebuild();

            if (!_visible) return;

            // Hide while paused or with the console open.
            try { if (Game.IsPaused || Game.Console.IsOpen) return; } catch { }

            float ui = ResScale();
            float rightEdge = SafeResWidth() - MarginX * ui;   // panel's right margin (chip + expanded share it)
            float topY = TopY * ui;

            if (!_expanded) { DrawChip(e, ui, rightEdge, topY); return; }

            // The list reference is copied once, so the row count and the row loop use the same
            // list even if Rebuild replaces it.
            var rows = _rows;
            float panelW = PanelW * ui;
            float panelX = rightEdge - panelW;
            float headerH = HeaderH * ui;
            float rowH = RowH * ui;
            // For example, at ui = 1 with three rows the panel is 21 + 3 × 23 + 6 = 96 px tall.
            float panelH = headerH + rows.Count * rowH + 6f * ui;

            e.Graphics.DrawRectangle(new RectangleF(panelX, topY, panelW, panelH), ColPanelBg);
            // thin inner hairline along the panel's top edge
            e.Graphics.DrawRectangle(new RectangleF(panelX, topY, panelW, 1.4f * ui), ColHairline);

            float headPx = Px(HeaderPx * ui);
            e.Graphics.DrawText("RADIO", Font, headPx,
                new PointF(panelX + TextXOff * ui, topY + (headerH - headPx) * 0.5f), ColLabel);
            var chanDot = _anyTalkingNow ? ColTalkDot : ColLiveDim;
            e.Graphics.DrawFilledCircle(new Vector2(panelX + panelW - 16f * ui, topY + headerH * 0.5f), 3f * ui, chanDot);
            e.Graphics.DrawText(_count.ToString(), Font, headPx,
                new PointF(panelX + panelW - 30f * ui, topY + (headerH - headPx) * 0.5f), ColCount);

            // Talk-dot blink — Environment.TickCount only, sine-smoothed so nobody looks like they're flickering static
            double ts = Environment.TickCount / 1000.0;
            // The alpha swings between 80 and 210 twice a second, so the clamps below never
            // actually trigger.
            int glowA = (int)(145 + 65 * Math.Sin(ts * Math.PI * 4.0));
            if (glowA < 0) glowA = 0;
            if (glowA > 255) glowA = 255;

            float rowFontPx = Px(RowPx * ui);
            float rowY = topY + headerH;
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                float cy = rowY + rowH * 0.5f;

                // A talking row gets the green tint even when it is your own row, so speaking wins
                // over self.
                if (r.Talking) e.Graphics.DrawRectangle(new RectangleF(panelX, rowY, panelW, rowH), ColTalkTint);
                else if (r.Self) e.Graphics.DrawRectangle(new RectangleF(panelX, rowY, panelW, rowH), ColSelfTint);

                if (r.Talking)
                {
                    e.Graphics.DrawFilledCircle(new Vector2(panelX + DotXOff * ui, cy), 7f * ui, Color.FromArgb(glowA, 60, 222, 118));
                    e.Graphics.DrawFilledCircle(new Vector2(panelX + DotXOff * ui, cy), 3.6f * ui, ColTalkDot);
                    e.Graphics.DrawRectangle(new RectangleF(panelX + panelW - 5.5f * ui, rowY + rowH * 0.28f, 3f * ui, rowH * 0.44f), ColTalkDot);
                }
                else
                {
                    e.Graphics.DrawFilledCircle(new Vector2(panelX + DotXOff * ui, cy), 3.2f * ui, ColIdleDot);
                }

                Color textCol = r.Talking ? ColTalkText : r.Self ? ColSelfText : ColNormal;
                e.Graphics.DrawText(r.Callsign, Font, rowFontPx,
                    new PointF(panelX + TextXOff * ui, rowY + (rowH - rowFontPx) * 0.5f), textCol);
                if (r.Self && !r.Talking)
                {
                    float tagPx = Px(10.5f * ui);
                    e.Graphics.DrawText("(You)", Font, tagPx,
                        new PointF(panelX + panelW - 38f * ui, rowY + (rowH - tagPx) * 0.5f), ColSelfTag);
                }
                rowY += rowH;
            }
        }

        /// <summary>
        /// Collapsed state — a small "RADIO ● count" pill in the panel's OWN dark-glass style and Segoe
        /// Semibold, with a LIVE dot so it never reads as dead chrome.
        /// </summary>
        private static void DrawChip(GraphicsEventArgs e, float ui, float rightEdge, float topY)
        {
            float chipW = ChipW * ui;
            float chipH = ChipH * ui;
            float panelX = rightEdge - chipW;

            e.Graphics.DrawRectangle(new RectangleF(panelX, topY, chipW, chipH), ColChipBg);
            e.Graphics.DrawRectangle(new RectangleF(panelX, topY, chipW, 1.4f * ui), ColHairline);

            e.Graphics.DrawFilledCircle(new Vector2(panelX + DotXOff * ui, topY + chipH * 0.5f), 3.2f * ui, ColLiveDim);

            float labPx = Px(12.5f * ui);
            e.Graphics.DrawText("RADIO", Font, labPx, new PointF(panelX + TextXOff * ui, topY + (chipH - labPx) * 0.5f), ColLabel);
            // right-anchored count, shifted LEFT once it reaches two digits so "12" never clips the frame
            float rightInset = _count >= 10 ? HeaderH : 14f;
            e.Graphics.DrawText(_count.ToString(), Font, labPx,
                new PointF(panelX + chipW - rightInset * ui, topY + (chipH - labPx) * 0.5f), ColCount);
        }

        // ===================== roster rebuild =====================

        private static void Rebuild()
        {
            try
            {
                // Whole-feature gate: flag off, opted out, or not connected -> hide; no work done anywhere.
                if (!ConfigHandler.EnableVoip || !ConfigHandler.ShowRadioList || !VoipEngine.IsConnected)
                {
                    _visible = false;
                    return;
                }

                var snap = VoipEngine.Snapshot();
                if (snap.Count == 0) { _visible = false; return; }

                bool selfTalking = VoipEngine.IsTransmitting;
                var rows = new List<Entry>(snap.Count + 1);
                int mySlot = VoipEngine.MySlot;
                // A blank callsign shows as "ME" and is also the name used by the self-match
                // fallback below.
                string mine = string.IsNullOrWhiteSpace(ConfigHandler.Callsign) ? "ME" : ConfigHandler.Callsign;

                // ---- self ALWAYS first — the top row is never a peer. ----
                rows.Add(new Entry { Slot = mySlot, Callsign = mine, Talking = selfTalking, Self = true });
                bool anyTalking = selfTalking;

                foreach (var p in snap)
                {
                    // A negative slot means the engine has not assigned one yet, so self is
                    // matched by callsign without regard to case; any peer with the same name is
                    // then dropped too.
                    bool isSelf = mySlot >= 0 ? p.Slot == mySlot                                                   // primary id: the engine's own slot
                                              : string.Equals(p.Callsign, mine, StringComparison.OrdinalIgnoreCase); // fallback while my slot is still unset
                    if (isSelf) continue;   // defensive: a stale engine mapping (self reported twice) cannot double the row
                    if (p.Talking) anyTalking = true;
                    rows.Add(new Entry
                    {
                        Slot = p.Slot,
                        Callsign = string.IsNullOrWhiteSpace(p.Callsign) ? "?" : p.Callsign,
                        Talking = p.Talking,
                        Self = false
                    });
                }

                // The self row is always added, so a count of one means no peers are left after
                // self-filtering.
                if (rows.Count <= 1) { _visible = false; return; }   // engine up but empty — nothing to show

                // PEERS ORDERED BY SLOT — never call-frequency: how often you key up must not
                // shuffle the channel under your eye. Self stays on row 1 above them.
                rows.Sort((a, b) => a.Self != b.Self ? (a.Self ? -1 : 1) : a.Slot.CompareTo(b.Slot));

                // translate to the Render-read mirror
                var localRows = new List<Row>(rows.Count);
                foreach (var er in rows)
                    localRows.Add(new Row { Callsign = er.Callsign, Talking = er.Talking, Self = er.Self });

                _rows = localRows;
                // The count includes the self row.
                _count = rows.Count;
                _anyTalkingNow = anyTalking;

                int now = Environment.TickCount;
                // Because _lastTalkTick is only updated while someone talks, the linger window
                // below is measured from the last rebuild that heard voice.
                if (anyTalking) _lastTalkTick = now;

                // auto-hide: expanded while someone talks and for LingerMs after; otherwise the collapsed chip
                _expanded = !ConfigHandler.RadioListAutoHide || _lastTalkTick != 0
                            && (now - _lastTalkTick) <= LingerMs;
                _visible = true;
            }
            catch (Exception ex)
            {
                Logging.Debug($"RadioListUI rebuild failed: {ex.Message}", "RadioListUI");
                _visible = false;
            }
        }

        // ===================== helpers =====================

        private static float ResScale()
        {
            // Safe native call — return 1.0 if Resolution.Height would throw during edge cases
            try
            {
                var h = Game.Resolution.Height;
                // The layout is scaled to a 1080 px design height, so 1440 px gives 1.333 and 720
                // px gives 0.667.
                if (h > 0) return h / 1080f;
            }
            catch { }
            return 1f;
        }

        private static float SafeResWidth()
        {
            // Guarded so a frame during a resolution/window-mode change falls back instead of throwing
            try
            {
                var w = Game.Resolution.Width;
                if (w > 0) return w;
            }
            catch { }
            return 1920f;
        }

        /// <summary>
        /// Design-px layout metrics, scaled by ui at render time. Text sizes are clamped to TextFloor
        /// so small resolutions keep legible letters while the layout stays compressed.
        /// </summary>
        private const float MarginX = 22f, TopY = 40f;   // design-px margins (× ui later)
        private const float PanelW = 196f;               // design-px panel width
        private const float RowH = 23f, HeaderH = 21f;   // design-px row/header heights
        private const float ChipW = 96f, ChipH = 25f;    // design-px collapsed-chip size
        private const float DotXOff = 13f, TextXOff = 26f; // design-px: status dot x, callsign x (from panel left)
        private const float HeaderPx = 12.5f, RowPx = 13.5f, ChipPx = 12.5f; // design font sizes
        private const float TextFloor = 11f;             // render-time clamp; layout stays compressed
        // every DrawText call site uses the same Semibold face
        private const string Font = "Segoe UI Semibold";

        /// <summary>
        /// This only raises sizes that fall below the floor, so at ui = 0.667 a 13.5 px row font
        /// becomes 11 rather than 9.
        /// </summary>
        private static float Px(float v) { return v < TextFloor ? TextFloor : v; }

        // ---------------- panel colors — NEXUS palette, calm, low-chroma ----------------
        /* deep blue-charcoal glass, translucent so the gameplay scene breathes through */
        private static readonly Color ColPanelBg   = Color.FromArgb(150, 10, 14, 20);  // panel glass
        private static readonly Color ColChipBg    = Color.FromArgb(168, 12, 16, 22);  // collapsed chip (needs its own glass)
        private static readonly Color ColHairline  = Color.FromArgb(120, 90, 102, 118);  // 1px hairline — faint steel (panel and chip top edge)
        private static readonly Color ColLabel     = Color.FromArgb(255, 150, 168, 188);  // "RADIO" label
        private static readonly Color ColCount     = Color.FromArgb(255, 124, 142, 162);  // count number
        private static readonly Color ColNormal    = Color.FromArgb(255, 196, 206, 220);  // normal row
        private static readonly Color ColIdleDot   = Color.FromArgb(255,  92, 102, 116);  // quiet status dot
        private static readonly Color ColTalkDot   = Color.FromArgb(255,  60, 222, 118);  // "on the air" NEXUS green
        private static readonly Color ColTalkText  = Color.FromArgb(255, 236, 255, 242);  // subtle green-white when speaking
        private static readonly Color ColTalkTint  = Color.FromArgb(42, 60, 222, 118);    // the tiny cool highlight, no bright wash
        private static readonly Color ColSelfText  = Color.FromArgb(255, 150, 195, 255);  // "You" — muted cool blue against the calm panel
        private static readonly Color ColSelfTint  = Color.FromArgb(26, 90, 150, 230);  // faint cool tint on the "You" row
        private static readonly Color ColSelfTag   = Color.FromArgb(255, 120, 158, 210);  // "(You)" tag in cool blue
        private static readonly Color ColLiveDim   = Color.FromArgb(255,  78, 150, 100);  // green-dim steady dot (live, not loud)

        // ---------------- data structures ----------------

        private struct Entry   // worker scratch → produced into Rows
        {
            public int Slot;
            public string Callsign;
            public bool Talking;
            public bool Self;
        }

        /// <summary>One display row — Render-read; NO Rage references.</summary>
        private struct Row
        {
            public string Callsign;
            public bool Talking;
            public bool Self;
        }
    }
}
