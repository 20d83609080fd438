/*
 * Builds a two-level ID lookup screen inside a host-supplied body widget: a list of up to six
 * recent records from RecordsStore, and a detail view with Identity, Licensing and Criminal
 * History tabs for one record. Every view is redrawn from scratch by clearing the body and adding
 * labels and buttons at absolute positions computed from the body's cached origin and size. The
 * class observes its own buttons, and OnUpdated routes each click through lookup dictionaries that
 * map button objects to a record, a tab name or an arrest index. Those dictionaries are rebuilt
 * whenever the widgets they refer to are rebuilt.
 */
using LSPD_First_Response.Engine.Scripting.Entities;
using EltaRen.Data;
using EltaRen.UI.Theme;
using RawCanvasUI;
using RawCanvasUI.Elements;
using RawCanvasUI.Interfaces;
using RawCanvasUI.Widgets;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace EltaRen.UI.Apps
{
    /// <summary>
    /// PED Lookup — lists the most recently run IDs. Click a record to drill into the
    /// sub-tabbed detail view:
    ///   Identity      — name, DOB, gender, address, mugshot
    ///   Licensing     — license state, wanted status, expiration
    ///   Criminal History — list of past citations and arrests
    /// </summary>
    internal class PedLookupApp : IApp, IObserver
    {
        public string DisplayName => "PED LOOKUP";

        /// <summary>
        /// Container that all views draw into; it is cleared and refilled on every view change.
        /// </summary>
        private RectangleWidget _body;
        private Canvas _canvas;
        /// <summary>
        /// Body geometry cached in Open; every widget position below is an offset from these
        /// values.
        /// </summary>
        private int _bodyX, _bodyY, _bodyW, _bodyH;

        /// <summary>
        /// Maps each list-row button to the record it shows, so a click can be resolved to that
        /// record. Only ShowList and Close reset it.
        /// </summary>
        private readonly Dictionary<IObservable, PedRecord> _rowToRecord = new Dictionary<IObservable, PedRecord>();
        /// <summary>
        /// Maps each tab button to its tab name; the names must match the case labels in
        /// RenderActiveTab exactly.
        /// </summary>
        private readonly Dictionary<IObservable, string> _tabButtons = new Dictionary<IObservable, string>();
        /// <summary>
        /// Maps each "additional charges" button to the index of its arrest in ArrestHistory order.
        /// </summary>
        private readonly Dictionary<IObservable, int> _expandToggles = new Dictionary<IObservable, int>();
        private readonly Dictionary<int, IDrawable> _expandedAdditional = new Dictionary<int, IDrawable>();
        private IObservable _backButton;
        private PedRecord _activeRecord;
        /// <summary>
        /// Neither ShowList nor Close resets this, so the tab last chosen stays selected when
        /// another record is opened.
        /// </summary>
        private string _activeTab = "Identity";

        public void Open(RectangleWidget body, Canvas canvas)
        {
            // Geometry is read once here, so the layout uses the body's position and size as they
            // were when the app was opened.
            _body = body;
            _canvas = canvas;
            _bodyX = body.Position.X;
            _bodyY = body.Position.Y;
            _bodyW = body.Width;
            _bodyH = body.Height;

            // The app always starts on the list view, never on a record.
            ShowList();
        }

        public void Close()
        {
            // Dropping the button keys releases every reference to the widgets of the last view;
            // the body itself is not cleared here.
            _rowToRecord.Clear();
            _tabButtons.Clear();
            _expandToggles.Clear();
            _expandedAdditional.Clear();
            _backButton = null;
            _activeRecord = null;
        }

        // === Render list view ===================================================

        private void ShowList()
        {
            // Clearing the body discards the previous view's buttons, so the row map is emptied
            // too, leaving no stale button keys.
            _body.Clear();
            _rowToRecord.Clear();
            _activeRecord = null;

            _body.Add(new Label("Recent IDs",
                _bodyX + 24, _bodyY + 18)
            { FontFamily = "Segoe UI", FontSize = 18f, FontColor = MdtColors.TextPrimary });
            _body.Add(new Label("Click a record to view full details.",
                _bodyX + 24, _bodyY + 46)
            { FontFamily = "Segoe UI", FontSize = 10f, FontColor = MdtColors.TextMuted });

            var recent = RecordsStore.GetRecent();
            // With no records the view shows only the headers and this hint, and no rows are
            // created.
            if (recent.Count == 0)
            {
                _body.Add(new Label("(no recent IDs — run someone's ID via StopThePed)",
                    _bodyX + 24, _bodyY + 90)
                { FontFamily = "Segoe UI", FontSize = 11, FontColor = MdtColors.TextMuted });
                return;
            }

            // Rows span the body width minus a 24 px margin on each side.
            int rowW = _bodyW - 48;
            int rowYTop = _bodyY + 80;
            int shown = 0;
            int id = 0;
            foreach (var rec in recent)
            {
                // Caps the list at six rows. Rows sit 54 px apart and are 48 px tall, so row five
                // (shown = 5) starts at _bodyY + 350 and ends at _bodyY + 398.
                if (shown >= 6) return;
                // The id only makes each row button's name unique; it counts up in step with
                // shown.
                AddListRow(rec, _bodyX + 24, rowYTop + shown * 54, rowW, 48, id++);
                shown++;
            }
        }

        private void AddListRow(PedRecord rec, int x, int y, int w, int h, int id)
        {
            // Trimming commas and spaces removes the separator when a part is missing: surname
            // "Doe" with a null forename becomes "Doe", a null surname with forename "Ana" becomes
            // "Ana", and both null leaves an empty string.
            string name = ((rec.Surname ?? "") + ", " + (rec.Forename ?? "")).Trim(',', ' ');
            if (string.IsNullOrEmpty(name)) name = "Unknown";

            // The button has no caption; the name and details are added as separate labels placed
            // inside its bounds.
            var btn = new RectangleButton($"pl-row-{id}", w, h, "")
            {
                BackgroundColor = MdtColors.Panel,
                BorderColor = MdtColors.Border,
                BorderWidth = 1f
            };
            btn.MoveTo(new Point(x, y));
            btn.AddObserver(this);
            _body.Add(btn);
            // Registering the button here is what makes the row clickable through OnUpdated.
            _rowToRecord[btn] = rec;

            _body.Add(new Label(name, x + 14, y + 8)
            { FontFamily = "Segoe UI", FontSize = 14, FontColor = MdtColors.TextPrimary });
            _body.Add(new Label($"{rec.ContactType}  ·  DOB {rec.Birthday:yyyy-MM-dd}", x + 14, y + 28)
            { FontFamily = "Segoe UI", FontSize = 9, FontColor = MdtColors.TextMuted });
            // The relative contact time is right-aligned by offsetting it 100 px in from the row's
            // right edge.
            _body.Add(new Label(rec.ContactedRelative(), x + w - 100, y + 16)
            { FontFamily = "Segoe UI", FontSize = 10, FontColor = MdtColors.TextAccent });
        }

        // === Render detail view =================================================

        private void ShowDetail(PedRecord rec)
        {
            // Called every time the detail view is built, including on each tab switch, and before
            // any tab reads the record's history lists.
            rec.EnsureHistoryGenerated();
            _activeRecord = rec;
            _body.Clear();
            // All three maps refer to widgets of the previous detail view, which the Clear above
            // discarded, so they are emptied before new buttons are registered.
            _tabButtons.Clear();
            _expandToggles.Clear();
            _expandedAdditional.Clear();

            // Header row — name + back button
            _body.Add(new Label(rec.FullName ?? "Unknown",
                _bodyX + 24, _bodyY + 16)
            { FontFamily = "Segoe UI", FontSize = 18f, FontColor = MdtColors.TextPrimary });
            _body.Add(new Label($"{rec.ContactType}  ·  {rec.ContactedRelative()}",
                _bodyX + 24, _bodyY + 44)
            { FontFamily = "Segoe UI", FontSize = 10f, FontColor = MdtColors.TextMuted });

            var back = new RectangleButton("pl-back", 90, 28, "< Back")
            {
                BackgroundColor = MdtColors.AppButton,
                BorderColor = MdtColors.Border,
                BorderWidth = 1f
            };
            back.FontFamily = "Segoe UI";
            back.FontSize = 10f;
            back.FontColor = MdtColors.TextPrimary;
            // Placed 110 px in from the right edge; with its 90 px width this leaves a 20 px right
            // margin.
            back.MoveTo(new Point(_bodyX + _bodyW - 110, _bodyY + 20));
            back.AddObserver(this);
            _body.Add(back);
            // Kept so OnUpdated can recognise the back button by reference.
            _backButton = back;

            // Tabs are built before content so their styling reflects the current _activeTab.
            BuildTabButtons();
            RenderActiveTab();
        }

        private void BuildTabButtons()
        {
            // These strings are shown as captions, used as map values and compared against
            // _activeTab, so all three uses must stay identical.
            string[] tabs = { "Identity", "Licensing", "Criminal History" };
            int tabW = 160, tabH = 30, gap = 4;
            int x = _bodyX + 24;
            int y = _bodyY + 80;
            int i = 0;
            foreach (var t in tabs)
            {
                // Active styling is fixed when each button is built, which is why switching tabs
                // rebuilds the whole view.
                bool active = t == _activeTab;
                var b = new RectangleButton($"pl-tab-{i++}", tabW, tabH, t)
                {
                    BackgroundColor = active ? MdtColors.Panel : MdtColors.Sidebar,
                    BorderColor = active ? MdtColors.Accent : MdtColors.Border,
                    BorderWidth = active ? 2f : 1f
                };
                b.FontFamily = "Segoe UI";
                b.FontSize = 11f;
                b.FontColor = active ? MdtColors.TextAccent : MdtColors.TextMuted;
                b.MoveTo(new Point(x, y));
                b.AddObserver(this);
                _body.Add(b);
                _tabButtons[b] = t;
                // Tabs are laid out left to right 164 px apart: x offsets 24, 188 and 352 from the
                // body's left edge.
                x += tabW + gap;
            }
        }

        private void SwitchTab(string tab)
        {
            // Clicking the tab that is already active does nothing, which avoids a needless
            // rebuild.
            if (_activeTab == tab) return;
            _activeTab = tab;
            // Requires _activeRecord to be set; OnUpdated only reaches this through tab buttons,
            // which exist only in the detail view.
            ShowDetail(_activeRecord); // re-render with new tab active
        }

        private void RenderActiveTab()
        {
            // Content starts at +120, just below the tab strip, which runs from +80 to +110.
            int contentY = _bodyY + 120;

            // A tab name that matches no case renders an empty content area.
            switch (_activeTab)
            {
                case "Identity":
                    RenderIdentity(contentY);
                    break;
                case "Licensing":
                    RenderLicensing(contentY);
                    break;
                case "Criminal History":
                    RenderCriminalHistory(contentY);
                    break;
            }
        }

        // --- Sub-tab renderers -----------------------------------------------

        private void RenderIdentity(int yStart)
        {
            var r = _activeRecord;
            int x = _bodyX + 24;
            int photoW = 120;
            int photoH = 120;

            // Mugshot placeholder
            var photo = new RectangleWidget(photoW, photoH) { BackgroundColor = MdtColors.Panel };
            photo.MoveTo(new Point(x, yStart));
            _body.Add(photo);
            _body.Add(new Label("(mugshot)", x + 32, yStart + 52)
            { FontFamily = "Segoe UI", FontSize = 10f, FontColor = MdtColors.TextMuted });

            // Fields start to the right of the 120 px photo box with a 32 px gap, and values are
            // 90 px further right: fieldX = x + 152 and valueX = x + 242.
            int fieldX = x + photoW + 32;
            int valueX = fieldX + 90;
            int y = yStart + 4;
            AddIdentityField(fieldX, valueX, ref y, "Name", r.FullName);
            AddIdentityField(fieldX, valueX, ref y, "DOB", $"{r.Birthday:yyyy-MM-dd}  (age {r.Age})");
            AddIdentityField(fieldX, valueX, ref y, "Gender", r.Gender.ToString());
            // Address and Advisory rows appear only when they have non-blank text, so the rows
            // below them do not leave gaps.
            if (!string.IsNullOrWhiteSpace(r.AddressArea))
                AddIdentityField(fieldX, valueX, ref y, "Address", r.AddressArea);
            if (!string.IsNullOrWhiteSpace(r.AdvisoryText))
                AddIdentityField(fieldX, valueX, ref y, "Advisory", r.AdvisoryText, MdtColors.TextWarning);
        }

        /// <summary>
        /// Shared by the Identity and Licensing tabs. It writes an upper-cased muted caption and a
        /// larger value, and moves the caller's y cursor down 26 px.
        /// </summary>
        private void AddIdentityField(int labelX, int valueX, ref int y, string label, string value, Color? valueColor = null)
        {
            _body.Add(new Label(label.ToUpperInvariant(), labelX, y)
            { FontFamily = "Segoe UI", FontSize = 9f, FontColor = MdtColors.TextMuted });
            // A null value is shown as a dash. The value is raised 2 px so its larger font lines
            // up with the caption.
            _body.Add(new Label(value ?? "—", valueX, y - 2)
            { FontFamily = "Segoe UI", FontSize = 12f, FontColor = valueColor ?? MdtColors.TextPrimary });
            y += 26;
        }

        private void RenderLicensing(int yStart)
        {
            var r = _activeRecord;
            int x = _bodyX + 24;
            // The value column is 140 px in, wider than on the Identity tab, to fit longer
            // captions such as "Total Citations".
            int valueX = x + 140;
            int y = yStart + 4;

            AddIdentityField(x, valueX, ref y, "License State", r.LicenseState.ToString(),
                valueColor: ColorForLicense(r.LicenseState));
            // The Expiration row is left out entirely when the record has no expiration date.
            if (r.LicenseExpiration.HasValue)
                AddIdentityField(x, valueX, ref y, "Expiration", r.LicenseExpiration.Value.ToString("yyyy-MM-dd"));
            AddIdentityField(x, valueX, ref y, "Times Stopped", r.TimesStopped.ToString());
            AddIdentityField(x, valueX, ref y, "Total Citations", r.Citations.ToString());
            AddIdentityField(x, valueX, ref y, "Wanted", r.Wanted ? "YES" : "no",
                valueColor: r.Wanted ? MdtColors.TextDanger : MdtColors.TextPrimary);
            AddIdentityField(x, valueX, ref y, "Parole", r.OnParole ? "YES" : "no",
                valueColor: r.OnParole ? MdtColors.TextWarning : MdtColors.TextPrimary);
            AddIdentityField(x, valueX, ref y, "Probation", r.OnProbation ? "YES" : "no",
                valueColor: r.OnProbation ? MdtColors.TextWarning : MdtColors.TextPrimary);
        }

        private void RenderCriminalHistory(int yStart)
        {
            var r = _activeRecord;
            int x = _bodyX + 24;
            int w = _bodyW - 48;
            int y = yStart;

            // --- Citations section
            AddSectionHeader(x, ref y, $"CITATIONS  ({r.CitationHistory?.Count ?? 0})", w);
            if (r.CitationHistory == null || r.CitationHistory.Count == 0)
            {
                AddEmptyState(x, ref y, "No citations on record.");
            }
            else
            {
                foreach (var c in r.CitationHistory)
                    AddCitationRow(x, ref y, w, c);
            }

            // --- Arrests section
            y += 12;
            AddSectionHeader(x, ref y, $"ARRESTS  ({r.ArrestHistory?.Count ?? 0})", w);
            if (r.ArrestHistory == null || r.ArrestHistory.Count == 0)
            {
                AddEmptyState(x, ref y, "No arrests on record.");
            }
            else
            {
                // The running index follows ArrestHistory order and becomes each toggle's name
                // suffix and map value.
                int arrestIdx = 0;
                foreach (var a in r.ArrestHistory)
                    AddArrestRow(x, ref y, w, a, arrestIdx++);
            }
        }

        /// <summary>
        /// Draws the caption with a 1 px divider 20 px below it, then moves y 30 px down so the
        /// first row starts under the divider.
        /// </summary>
        private void AddSectionHeader(int x, ref int y, string text, int width)
        {
            _body.Add(new Label(text, x, y)
            {
                FontFamily = "Segoe UI",
                FontSize = 11f,
                FontColor = MdtColors.TextAccent
            });
            var divider = new RectangleWidget(width, 1) { BackgroundColor = MdtColors.Border };
            divider.MoveTo(new Point(x, y + 20));
            _body.Add(divider);
            y += 30;
        }

        private void AddEmptyState(int x, ref int y, string text)
        {
            _body.Add(new Label(text, x + 8, y)
            { FontFamily = "Segoe UI", FontSize = 10f, FontColor = MdtColors.TextMuted });
            y += 22;
        }

        private void AddCitationRow(int x, ref int y, int width, Citation c)
        {
            _body.Add(new Label(c.IssuedAt.ToString("yyyy-MM-dd"), x + 8, y)
            { FontFamily = "Segoe UI", FontSize = 10f, FontColor = MdtColors.TextMuted });
            _body.Add(new Label(c.Charge, x + 110, y)
            { FontFamily = "Segoe UI", FontSize = 11f, FontColor = MdtColors.TextPrimary });
            // A literal dollar sign is prefixed to the fine's default string form.
            _body.Add(new Label($"${c.Fine}", x + width - 180, y)
            { FontFamily = "Segoe UI", FontSize = 10f, FontColor = MdtColors.TextAccent });
            // Fine and status sit in fixed columns 180 px and 90 px in from the right edge of the
            // section.
            _body.Add(new Label(c.Status, x + width - 90, y)
            { FontFamily = "Segoe UI", FontSize = 10f, FontColor = ColorForCitationStatus(c.Status) });
            y += 22;
        }

        private void AddArrestRow(int x, ref int y, int width, Arrest a, int arrestIdx)
        {
            // Each arrest uses 64 px plus a 4 px gap, so n arrests take 68 × n px.
            int rowH = 64;
            // row background
            var bg = new RectangleWidget(width, rowH) { BackgroundColor = MdtColors.Sidebar };
            bg.MoveTo(new Point(x, y));
            _body.Add(bg);

            // Date
            _body.Add(new Label(a.ArrestedAt.ToString("yyyy-MM-dd"), x + 12, y + 8)
            { FontFamily = "Segoe UI", FontSize = 10f, FontColor = MdtColors.TextMuted });

            // Primary charge
            _body.Add(new Label(a.PrimaryCharge, x + 12, y + 26)
            { FontFamily = "Segoe UI", FontSize = 12f, FontColor = MdtColors.TextPrimary });

            // Severity chip
            _body.Add(new Label(SeverityLabel(a.Severity), x + 12, y + 46)
            { FontFamily = "Segoe UI", FontSize = 9f, FontColor = ColorForSeverity(a.Severity) });

            // Outcome
            _body.Add(new Label(a.Outcome, x + width - 100, y + 26)
            { FontFamily = "Segoe UI", FontSize = 11f, FontColor = ColorForArrestOutcome(a.Outcome) });

            // Additional charges toggle (only if more than 1 charge)
            if (a.AllCharges != null && a.AllCharges.Count > 1)
            {
                int extra = a.AllCharges.Count - 1;
                var toggle = new RectangleButton($"pl-arrest-{arrestIdx}-toggle", 200, 18, $"+ {extra} additional")
                {
                    BackgroundColor = MdtColors.Sidebar,
                    BorderColor = MdtColors.AppButton,
                    BorderWidth = 0
                };
                toggle.FontFamily = "Segoe UI";
                toggle.FontSize = 9f;
                toggle.FontColor = MdtColors.TextAccent;
                toggle.MoveTo(new Point(x + 120, y + 46));
                toggle.AddObserver(this);
                _body.Add(toggle);
                // Keyed by the button object, so OnUpdated can map a click back to the arrest's
                // index.
                _expandToggles[toggle] = arrestIdx;
            }

            y += rowH + 4;
        }

        // === Observer ============================================================

        public void OnUpdated(IObservable observable)
        {
            // The checks run in a fixed order and each match returns, so a click triggers at most
            // one action. A row button is found only while it is still a key in _rowToRecord.
            if (observable == _backButton) { ShowList(); return; }
            if (_rowToRecord.TryGetValue(observable, out var rec)) { ShowDetail(rec); return; }
            if (_tabButtons.TryGetValue(observable, out var tab)) { SwitchTab(tab); return; }
            // The toggle branch also requires a record to be open.
            if (_expandToggles.TryGetValue(observable, out int idx) && _activeRecord != null)
                ToggleAdditionalCharges(idx);
        }

        private void ToggleAdditionalCharges(int arrestIdx)
        {
            if (_expandedAdditional.ContainsKey(arrestIdx))
                _expandedAdditional.Remove(arrestIdx);
            else
                _expandedAdditional[arrestIdx] = null; // marker
        }

        // === Color helpers =======================================================

        private static Color ColorForLicense(ELicenseState s) => s switch
        {
            ELicenseState.Valid => MdtColors.TextSuccess,
            ELicenseState.Suspended => MdtColors.TextDanger,
            ELicenseState.Expired => MdtColors.TextWarning,
            _ => MdtColors.TextMuted
        };

        /// <summary>
        /// Matching is exact and case-sensitive; any other status, including a null one, falls
        /// through to the primary text color.
        /// </summary>
        private static Color ColorForCitationStatus(string status) => status switch
        {
            "Paid" => MdtColors.TextSuccess,
            "Pending" => MdtColors.TextWarning,
            "Overdue" => MdtColors.TextDanger,
            "Dismissed" => MdtColors.TextMuted,
            _ => MdtColors.TextPrimary
        };

        /// <summary>
        /// Outcomes are matched as exact strings; unlisted ones use the primary text color.
        /// </summary>
        private static Color ColorForArrestOutcome(string outcome) => outcome switch
        {
            "Convicted" => MdtColors.TextDanger,
            "Pled Down" => MdtColors.TextWarning,
            "Pending" => MdtColors.TextAccent,
            "Dismissed" => MdtColors.TextMuted,
            _ => MdtColors.TextPrimary
        };

        /// <summary>
        /// Expects lower-case severity strings; "infraction" and anything unmatched both render
        /// muted.
        /// </summary>
        private static Color ColorForSeverity(string severity) => severity switch
        {
            "felony" => MdtColors.TextDanger,
            "misdemeanor" => MdtColors.TextWarning,
            "infraction" => MdtColors.TextMuted,
            _ => MdtColors.TextMuted
        };
        /// <summary>
        /// Null or empty severity gives an empty label; otherwise it is upper-cased for display, so
        /// "felony" shows as "FELONY" while its color is still chosen from the lower-case string.
        /// </summary>
        private static string SeverityLabel(string s) => string.IsNullOrEmpty(s) ? "" : s.ToUpperInvariant();
    }
}
