using System;
using System.Collections.Generic;

namespace EltaRen.UI.Html
{
    /// <summary>
    /// Sole bridge between the React bundle (running inside the web host) and
    /// the C# plugin backend. No business rule lives here — every method is a
    /// thin adapter over an existing core service.
    ///
    /// <para>Pipeline:</para>
    /// <code>
    ///   JS:  __nexus_bridge.request('getRecords').then(r =&gt; draw(r))
    ///   C#:  CoreWebView2.WebMessageReceived
    ///           → JSON deserialise envelope
    ///           → switch on method
    ///           → respond(id, payload) → CoreWebView2.PostWebMessageAsJson
    ///   JS:  _pending.get(id).resolve(response.payload)
    /// </code>
    /// </summary>
    internal partial class BridgeApi : IDisposable
    {
        private readonly Microsoft.Web.WebView2.Core.CoreWebView2 _core;
        private readonly System.Windows.Threading.Dispatcher _uiDispatcher;
        private bool _disposed;

        /// <summary>
        /// True while a React input/textarea/select inside the MDT owns
        /// keyboard focus, so a backspace typed inside a free-text field is
        /// not treated as a back action.
        ///
        /// <para>Driven by the React side, which posts
        /// <c>setInputFocused</c> on every focus transition.</para>
        ///
        /// <para>Marked <c>volatile</c> because it's written from the WebView2
        /// message thread and read from another thread.</para>
        /// </summary>
        public static volatile bool IsInputFocused;

        /// <summary>
        /// True while the MDT is displayed as a tablet instead of the
        /// full-screen laptop window. The C# backend pushes a
        /// <c>tabletModeChanged</c> event whenever it flips.
        /// </summary>
        public static volatile bool TabletMode;

        /// <summary>
        /// Current live instance — assigned in the ctor so the static
        /// mutators (<see cref="SetTabletMode"/>) can push events
        /// through it without a back-reference.
        /// </summary>
        private static BridgeApi _current;

        /// <summary>True once the underlying core has been torn down — lets callers
        /// avoid touching a disposed core.</summary>
        public bool IsCoreDisposed => _coreDisposed;

        /// <summary>
        /// Push a tablet-mode change to the React side as a
        /// <c>tabletModeChanged</c> event. Safe to call before the bridge is
        /// constructed — it just sets the flag.
        /// </summary>
        public static void SetTabletMode(bool on)
        {
            // The flag is set before the push. getTabletMode therefore returns the new value even
            // when no bridge exists yet or the push fails.
            TabletMode = on;
            // With no live instance, _current is null and only the flag changes. React then learns
            // the mode on its next getTabletMode call.
            try { _current?.SendEvent("tabletModeChanged", new Dictionary<string, object> { ["tablet"] = on }); }
            catch (Exception ex)
            {
                // A failed push is logged and never thrown, so callers flipping the mode are not
                // interrupted.
                Core.Log.Warn("BridgeApi.SetTabletMode push failed — " + ex.Message);
            }
        }

        /// <summary>
        /// Checked by background pushers before posting to the WebView2 core,
        /// since posting to a torn-down core throws.
        /// </summary>
        private volatile bool _coreDisposed;

        /// <summary>
        /// Cached player callsign. Static so it survives BridgeApi disposal.
        /// </summary>
        private static volatile string _cachedOfficerName;

        /// <summary>
        /// One serializer is shared by incoming message parsing and by the serialise helpers, so
        /// the length and depth limits set in the constructor govern both.
        /// </summary>
        private readonly System.Web.Script.Serialization.JavaScriptSerializer _json
            = new System.Web.Script.Serialization.JavaScriptSerializer();

        public BridgeApi(Microsoft.Web.WebView2.Core.CoreWebView2 core,
                         System.Windows.Threading.Dispatcher uiDispatcher)
        {
            // Both dependencies are required. Failing here, before _current is set, means no
            // half-built instance ever receives static pushes.
            _core = core ?? throw new ArgumentNullException(nameof(core));
            _uiDispatcher = uiDispatcher ?? throw new ArgumentNullException(nameof(uiDispatcher));
            // The most recently constructed bridge becomes the target of SetTabletMode. If a
            // second instance is created, static pushes go to it rather than the first.
            _current = this;

            // Some payloads (activity logs, court cases) can outgrow the
            // serializer's default length cap, so raise it.
            _json.MaxJsonLength = 4 * 1024 * 1024;
            // Messages nested deeper than 16 levels make Deserialize throw. That lands in the
            // catch while id is still 0, so no reply is sent.
            _json.RecursionLimit = 16;

            _core.WebMessageReceived += OnWebMessageReceived;
            // These are static events, so each subscription keeps this instance reachable and
            // keeps it pushing. Every += here needs a matching -= in Dispose; adding a store here
            // without the removal leaves a live handler behind.
            Data.RecordsStore.RecordsChanged += OnRecordsChanged;
            Court.CourtCaseStore.CasesChanged += OnCourtCasesChanged;
            Activity.ActivityLog.LogChanged += OnActivityLogChanged;
            // Live-update listeners. Without these, the React side only
            // saw new data on tab remount (e.g. clicking Reports) — anyone with the
            // tab already open had to manually re-navigate. Pushing on save means
            // the user sees rows the moment a save completes regardless of tab.
            Reports.ReportStore.ReportsChanged += OnReportsChanged;
            Inbox.InboxStore.InboxChanged += OnInboxChanged;
            Data.VehiclesStore.VehiclesChanged += OnVehiclesChanged;
            Data.AlprStore.ReadsChanged += OnAlprReadsChanged;
            Progression.ProgressionStore.StateChanged += OnProgressionChanged;
            Core.UserSettingsStore.SettingsChanged += OnSettingsChanged;
            Core.ProfilesStore.ProfilesChanged += OnProfilesChanged;
            Customization.DepartmentOverridesStore.OverridesChanged += OnDepartmentOverridesChanged;
            Evidence.EvidenceStore.EvidenceChanged += OnEvidenceChanged;
            Data.ExtraditionUnitStore.UnitsChanged += OnExtraditionUnitsChanged;
            // Weapons store change-notifier — the Weapons tab refreshes from this push.
            Weapons.WeaponsStore.WeaponsChanged += OnWeaponsChanged;
            Data.PedFlagSettingsStore.PedFlagSettingsChanged += OnPedFlagSettingsChanged;
            // License + Charge settings — change-notifiers. Without listeners, the React tab
            // didn't refresh after the user edited a warrant/charge from the MDT, and stale
            // data lingered until tab re-mount.
            Data.LicenseSettingsStore.LicenseSettingsChanged += OnLicenseSettingsChanged;
            Data.ChargeSettingsStore.ChargeSettingsChanged += OnChargeSettingsChanged;
            // Citation settings — change-notifier; follows the same event-driven refresh
            // as License/Charge.
            Data.CitationSettingsStore.CitationSettingsChanged += OnCitationSettingsChanged;
            // Dispatch lookup queue — server-pushed pending request.
            Integration.DispatchQueue.LookupQueued += OnDispatchLookupQueued;
            // Active callout snapshot — change-notifier so the React panel reflects
            // what's playing without waiting for the next poll tick.
            Callouts.CalloutTracker.SnapshotChanged += OnCalloutSnapshotChanged;
            // Callout-history change-notifier — push so the React panel reflects new
            // records without manual refresh.
            Callouts.CalloutHistoryStore.Changed += OnCalloutHistoryChanged;
            // Per-vehicle custom-flag store — the live-lookup panel re-renders on change.
            Data.VehicleUserFlagsStore.Changed += OnVehicleUserFlagsChanged;
            // CVE inspection bridge handlers — commercial-vehicle / inspection store
            // changes push to the CVE panel.
            Integration.CommercialVehicleTracker.SnapshotChanged += OnCommercialVehicleChanged;
            Data.CommercialInspectionStore.InspectionChanged += OnInspectionChanged;
            // Player-stance changes so the MDT refreshes when the player enters / exits
            // a vehicle.
            Integration.PlayerStanceTracker.StanceChanged += OnPlayerStanceChanged;
            // PO ↔ driver threads on the Officers tab.
            Data.PoThreadStore.ThreadsChanged += OnPoThreadsChanged;
            // Vehicle-owner threads ride the same Officers tab; their own change-stream
            // so the React tab refreshes on either.
            Data.OwnerThreadStore.ThreadsChanged += OnOwnerThreadsChanged;
            // Cell-owner threads on the Phone tab.
            Data.PhoneThreadStore.ThreadsChanged += OnPhoneThreadsChanged;
            Data.PhoneSettingsStore.PhoneSettingsChanged += OnPhoneSettingsChanged;
            Data.MeetupStore.MeetupsChanged += OnMeetupsChanged;
            // MDT chat — pushes to the Chat tab on every change so the React side
            // re-renders without polling.
            Chat.ChatThreadStore.ChatChanged += OnChatChanged;
            // Icon layout + wallpaper — push the new state to the desktop UI.
            Core.IconLayoutStore.LayoutChanged += OnIconLayoutChanged;
            Customization.WallpaperStore.SelectionChanged += OnWallpaperChanged;
            // SelectionChanged and LibraryChanged both feed one handler, so either change pushes
            // the same wallpaper state. Each subscription is removed separately in Dispose.
            Customization.WallpaperStore.LibraryChanged += OnWallpaperChanged;
            // Chat officer roster — push the Chat tab to redraw when a teammate appears /
            // departs so presence never waits on a tab re-mount.
            Chat.ChatRoster.RosterChanged += OnChatChanged;
            // Chat DM roster — full officer directory changed so the Chat tab's
            // "new message" picker refreshes live.
            Chat.ChatOfficerRoster.RosterChanged += OnOfficerRosterChanged;
            // Editable department list — an Add / Edit / Remove shows up live.
            Customization.CustomDepartmentsStore.Changed += OnDepartmentsChanged;
            // Custom specialties — feeds the Add/Edit Officer specialty picker live.
            Customization.CustomSpecialtiesStore.Changed += OnCustomSpecialtiesChanged;
            // Patrol Unit Motorpool — fleet + unit types + mechanic threads.
            Motorpool.MotorpoolFleetStore.Changed += OnMotorpoolFleetChanged;
            Motorpool.MotorpoolUnitTypeStore.Changed += OnMotorpoolUnitTypesChanged;
            Motorpool.MechanicThreadStore.ThreadsChanged += OnMechanicThreadsChanged;
            // Reports-review supervisor roster changes → push so the settings
            // tab and the supervisor-pick combo refresh live.
            Reports.SupervisorRoster.RosterChanged += OnReviewRosterChanged;
            Core.Log.Info("BridgeApi: hooked WebMessageReceived + all store events.");
        }

        public void Dispose()
        {
            // The guard makes Dispose safe to call more than once. A repeated call would otherwise
            // run every -= again.
            if (_disposed) return;
            _disposed = true;
            // Only this unsubscribe is wrapped in a try, because it touches the WebView2 core
            // object, which may already be gone. The remaining removals touch only static events.
            try { _core.WebMessageReceived -= OnWebMessageReceived; } catch { }
            Data.RecordsStore.RecordsChanged -= OnRecordsChanged;
            Court.CourtCaseStore.CasesChanged -= OnCourtCasesChanged;
            Activity.ActivityLog.LogChanged -= OnActivityLogChanged;
            Reports.ReportStore.ReportsChanged -= OnReportsChanged;
            Inbox.InboxStore.InboxChanged -= OnInboxChanged;
            Data.VehiclesStore.VehiclesChanged -= OnVehiclesChanged;
            Data.AlprStore.ReadsChanged -= OnAlprReadsChanged;
            Progression.ProgressionStore.StateChanged -= OnProgressionChanged;
            Core.UserSettingsStore.SettingsChanged -= OnSettingsChanged;
            Core.ProfilesStore.ProfilesChanged -= OnProfilesChanged;
            Customization.DepartmentOverridesStore.OverridesChanged -= OnDepartmentOverridesChanged;
            Evidence.EvidenceStore.EvidenceChanged -= OnEvidenceChanged;
            Data.ExtraditionUnitStore.UnitsChanged -= OnExtraditionUnitsChanged;
            Weapons.WeaponsStore.WeaponsChanged -= OnWeaponsChanged;
            Data.PedFlagSettingsStore.PedFlagSettingsChanged -= OnPedFlagSettingsChanged;
            Data.LicenseSettingsStore.LicenseSettingsChanged -= OnLicenseSettingsChanged;
            Data.ChargeSettingsStore.ChargeSettingsChanged -= OnChargeSettingsChanged;
            Data.CitationSettingsStore.CitationSettingsChanged -= OnCitationSettingsChanged;
            Integration.DispatchQueue.LookupQueued -= OnDispatchLookupQueued;
            Callouts.CalloutTracker.SnapshotChanged -= OnCalloutSnapshotChanged;
            Callouts.CalloutHistoryStore.Changed -= OnCalloutHistoryChanged;
            Data.VehicleUserFlagsStore.Changed -= OnVehicleUserFlagsChanged;
            Integration.CommercialVehicleTracker.SnapshotChanged -= OnCommercialVehicleChanged;
            Data.CommercialInspectionStore.InspectionChanged -= OnInspectionChanged;
            Integration.PlayerStanceTracker.StanceChanged -= OnPlayerStanceChanged;
            Data.PoThreadStore.ThreadsChanged -= OnPoThreadsChanged;
            Data.OwnerThreadStore.ThreadsChanged -= OnOwnerThreadsChanged;
            Data.PhoneThreadStore.ThreadsChanged -= OnPhoneThreadsChanged;
            Data.PhoneSettingsStore.PhoneSettingsChanged -= OnPhoneSettingsChanged;
            Data.MeetupStore.MeetupsChanged -= OnMeetupsChanged;
            Chat.ChatThreadStore.ChatChanged -= OnChatChanged;
            Core.IconLayoutStore.LayoutChanged -= OnIconLayoutChanged;
            Customization.WallpaperStore.SelectionChanged -= OnWallpaperChanged;
            Customization.WallpaperStore.LibraryChanged -= OnWallpaperChanged;
            // This removes the second OnChatChanged subscription. Both -= lines for that handler
            // are needed, because each one removes only a single subscription.
            Chat.ChatRoster.RosterChanged -= OnChatChanged;
            Chat.ChatOfficerRoster.RosterChanged -= OnOfficerRosterChanged;
            Customization.CustomDepartmentsStore.Changed -= OnDepartmentsChanged;
            Customization.CustomSpecialtiesStore.Changed -= OnCustomSpecialtiesChanged;
            Motorpool.MotorpoolFleetStore.Changed -= OnMotorpoolFleetChanged;
            Motorpool.MotorpoolUnitTypeStore.Changed -= OnMotorpoolUnitTypesChanged;
            Motorpool.MechanicThreadStore.ThreadsChanged -= OnMechanicThreadsChanged;
            Reports.SupervisorRoster.RosterChanged -= OnReviewRosterChanged;
            Core.Log.Info("BridgeApi: disposed.");
        }

        /// <summary>
        /// Dispatches a JSON envelope from React.
        /// </summary>
        private void OnWebMessageReceived(object sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
        {
            // These are declared outside the try so the catch block can log the method and reply
            // to the id. If deserialisation throws, id is still 0 at that point, so the caller
            // gets no error reply, only a log line.
            int id = 0;
            string method = null;
            try
            {
                string json = e.WebMessageAsJson;
                // An empty message is dropped before any id is known, so it never gets a reply.
                if (string.IsNullOrEmpty(json)) return;

                System.Collections.Generic.Dictionary<string, object> envelope =
                    _json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
                // A body that deserialises to null, such as the JSON literal null, is dropped the
                // same way, with no reply.
                if (envelope == null) return;

                object idObj;
                envelope.TryGetValue("id", out idObj);
                object methodObj;
                envelope.TryGetValue("method", out methodObj);

                // The serializer surfaces ints as `int` or `decimal` depending
                // on size — cover both so JS numbers round-trip cleanly.
                if (idObj is int) id = (int)idObj;
                else if (idObj is decimal) id = (int)(decimal)idObj;

                // A missing or non-string method becomes null. A C# switch on a null string
                // matches no case and falls to default, which logs it as unknown.
                method = methodObj as string;

                // Bridge-traffic diagnostic: records which methods the JS side
                // was calling, so every request leaves an attribution trail in the log.
                Core.Log.Info($"Bridge ← JS: id={id} method={method}");

                object payload = null;
                switch (method)
                {
                    case "ping":
                        payload = "pong";
                        break;

                    case "getRecords":
                        payload = SerialiseRecords(Data.RecordsStore.GetRecent());
                        break;

                    case "searchPed":
                        payload = HandleSearchPed(envelope);
                        break;

                    case "noticePedRecord":
                        payload = HandleNoticePedRecord(envelope);
                        break;

                    case "clearRecords":
                        Data.RecordsStore.Clear();
                        // Clearing the store is expected to raise RecordsChanged, which then
                        // pushes recordsUpdated separately from this reply.
                        payload = new Dictionary<string, object> { { "ok", true } };
                        break;

                    // Charge + Citation pool endpoints. Both front the
                    // IssueDialog's combo box.
                    case "getCitationsPool":
                        payload = SerialiseCitationsPool();
                        break;

                    case "getChargesPool":
                        payload = SerialiseChargesPool();
                        break;

                    case "issueCitation":
                        payload = HandleIssueCitation(envelope);
                        break;

                    case "issueArrest":
                        payload = HandleIssueArrest(envelope);
                        break;

                    // Court Cases.
                    case "getCourtCases":
                        payload = SerialiseCourtCases();
                        break;

                    case "revealCourtCase":
                        payload = HandleRevealCourtCase(envelope);
                        break;

                    case "setInputFocused":
                        // This case sets no payload, so a request with an id is answered with
                        // null. It exists to drive IsInputFocused.
                        HandleSetInputFocused(envelope);
                        break;

                    // Native MDT window drag, started from the React title bar.
                    case "beginWindowDrag":
                        Main.BeginWindowDrag();
                        break;

                    case "closeMdt":
                        // This goes through the same toggle used elsewhere to show or hide the
                        // MDT. The string argument is the source tag passed to Main.TriggerToggle.
                        Main.TriggerToggle("react-click-off");
                        break;

                    case "getActivityLog":
                        payload = SerialiseActivityLog();
                        break;

                    // ── Reports endpoints ──
                    case "getReports":
                        payload = SerialiseReports();
                        break;

                    case "getAllReports":
                        // Pulls the full on-disk archive. React only calls this when the
                        // user asks to load or search the whole archive.
                        payload = SerialiseAllReports();
                        break;

                    case "peekReportNumber":
                        payload = HandlePeekReportNumber(envelope);
                        break;

                    case "submitReport":
                        payload = HandleSubmitReport(envelope);
                        break;

                    case "updateReport":
                        payload = HandleUpdateReport(envelope);
                        break;

                    case "reviewReportNow":
                        payload = HandleReviewReportNow(envelope);
                        break;

                    // ── Pending-lookup queue ──
                    case "takePendingLookup":
                        payload = HandleTakePendingLookup();
                        break;

                    // ── Callouts tab endpoints — read-only mirrors of the CalloutTracker
                    //    snapshot + CalloutHistoryStore. The snapshot is also pushed via
                    //    the SnapshotChanged event so an open panel updates live.
                    case "getCurrentCallout":
                        payload = SerialiseCalloutSnapshot();
                        break;

                    case "getCalloutHistory":
                        payload = SerialiseCalloutHistory();
                        break;

                    case "requestLlmCallout":
                        payload = HandleRequestLlmCallout();
                        break;

                    // ── Inbox endpoints ──
                    case "getInbox":
                        payload = SerialiseInbox();
                        break;

                    case "markInboxRead":
                        payload = HandleMarkInboxRead(envelope);
                        break;

                    case "deleteInboxItem":
                        payload = HandleDeleteInboxItem(envelope);
                        break;

                    // ── Live lookup endpoints ──
                    case "getRecentVehicles":
                        payload = SerialiseRecentVehicles();
                        break;

                    case "searchPlate":
                        // HandleSearchPlateAsync is async, so it owns its own bridge send
                        // and the single sync SendResponse below must NOT also fire,
                        // or the JS receives two messages with the same id.
                        HandleSearchPlateAsync(id, envelope);
                        // This return skips the shared SendResponse at the bottom.
                        // HandleSearchPlateAsync already has the id and replies by itself later;
                        // falling through would send a second message with the same id.
                        return;

                    case "getAlprReads":
                        payload = SerialiseAlprReads();
                        break;

                    case "clearAlprReads":
                        Data.AlprStore.Clear();
                        // This case replies with a bare true. clearRecords replies with { ok: true
                        // }, so callers must not assume one reply shape across methods.
                        payload = true;
                        break;

                    case "addVehicleUserFlag":
                        payload = HandleAddVehicleUserFlag(envelope);
                        break;

                    case "removeVehicleUserFlag":
                        payload = HandleRemoveVehicleUserFlag(envelope);
                        break;

                    // ── Progression ──
                    case "getProgression":
                        payload = SerialiseProgression();
                        break;

                    // ── Settings endpoints ──
                    case "getSettings":
                        payload = SerialiseSettings();
                        break;

                    case "updateSettings":
                        payload = HandleUpdateSettings(envelope);
                        break;

                    case "completeSetupWizard":
                        payload = HandleCompleteSetupWizard();
                        break;

                    case "restartSetupWizard":
                        payload = HandleRestartSetupWizard();
                        break;

                    // ── Dev/operator: simulate a single phase-zero callout ──
                    case "triggerPhaseZeroCallout":
                        payload = HandleTriggerPhaseZeroCallout();
                        break;
                    // Scenario preview for the setup wizard.
                    case "generateScenarioPreview":
                        payload = HandleGenerateScenarioPreview(envelope);
                        break;
                    case "listCalloutTemplates":
                        payload = HandleListCalloutTemplates();
                        break;

                    // ── Pre-gen cache controls ──
                    case "getPreGenStats":
                        payload = HandleGetPreGenStats();
                        break;
                    case "drainPreGenCache":
                        payload = HandleDrainPreGenCache();
                        break;
                    case "triggerLlmCallout":
                        payload = HandleTriggerLlmCallout(envelope);
                        break;
                    // Dispatch cast diagnostic.
                    case "getCalloutCast":
                        payload = HandleGetCalloutCast();
                        break;

                    // ── Settings profiles ──
                    case "getProfiles":
                        payload = SerialiseProfiles();
                        break;

                    case "setActiveProfile":
                        payload = HandleSetActiveProfile(envelope);
                        break;

                    case "createProfile":
                        payload = HandleCreateProfile(envelope);
                        break;

                    case "updateProfile":
                        payload = HandleUpdateProfile(envelope);
                        break;

                    case "deleteProfile":
                        payload = HandleDeleteProfile(envelope);
                        break;

                    // ── Department overrides ──
                    case "getDepartmentOverrides":
                        payload = SerialiseDepartmentOverrides();
                        break;

                    case "setDepartmentOverride":
                        payload = HandleSetDepartmentOverride(envelope);
                        break;

                    case "resetDepartmentOverride":
                        payload = HandleResetDepartmentOverride(envelope);
                        break;

                    case "resetProgression":
                        payload = HandleResetProgression();
                        break;

                    // ── Evidence locker ──
                    case "getEvidence":
                        payload = HandleGetEvidence(envelope);
                        break;

                    case "addEvidence":
                        payload = HandleAddEvidence(envelope);
                        break;

                    case "removeEvidence":
                        payload = HandleRemoveEvidence(envelope);
                        break;

                    // ── Weapons Repository ──
                    case "getRecentWeapons":
                        payload = SerialiseRecentWeapons();
                        break;

                    case "getWeapon":
                        payload = HandleGetWeapon(envelope);
                        break;

                    case "runSerial":
                        payload = HandleRunSerial(envelope);
                        break;

                    case "addWeapon":
                        payload = HandleAddWeapon(envelope);
                        break;

                    case "removeWeapon":
                        payload = HandleRemoveWeapon(envelope);
                        break;

                    case "getPedWeapons":
                        payload = HandleGetPedWeapons(envelope);
                        break;

                    // ── Ped Flag settings ──
                    case "getPedFlagSettings":
                        payload = SerialisePedFlagSettings();
                        break;

                    case "updatePedFlagSetting":
                        payload = HandleUpdatePedFlagSetting(envelope);
                        break;

                    case "resetPedFlagSettings":
                        payload = HandleResetPedFlagSettings();
                        break;

                    case "addPedFlag":
                        payload = HandleAddPedFlag(envelope);
                        break;

                    case "removePedFlag":
                        payload = HandleRemovePedFlag(envelope);
                        break;

                    // ── React reads tablet mode ──
                    case "getTabletMode":
                        // This reads the volatile flag that SetTabletMode writes, so it returns
                        // the latest value written from any thread.
                        payload = new Dictionary<string, object> { ["tablet"] = TabletMode };
                        break;

                    // ── Whether the player is on foot ──
                    case "getPlayerOnFoot":
                        payload = new Dictionary<string, object> { ["onFoot"] = Integration.PlayerStanceTracker.IsOnFoot };
                        break;

                    // ── Commercial Vehicle Enforcement bridge ──
                    case "getCommercialVehicle":
                        payload = SerialiseCommercialVehicle();
                        break;

                    case "setCveManualActivate":
                        payload = HandleSetCveManualActivate(envelope);
                        break;

                    case "getActiveInspection":
                        // Active is passed straight to SerialiseInspection, which receives
                        // whatever Active holds, including when no inspection is in progress.
                        payload = SerialiseInspection(Data.CommercialInspectionStore.Active);
                        break;

                    case "startInspection":
                        payload = HandleStartInspection(envelope);
                        break;

                    case "cancelInspection":
                        payload = HandleCancelInspection();
                        break;

                    case "searchCdl":
                        payload = HandleSearchCdl(envelope);
                        break;

                    case "getMedicalCert":
                        payload = HandleGetMedicalCert(envelope);
                        break;

                    case "getDriverLogs":
                        payload = HandleGetDriverLogs(envelope);
                        break;

                    case "runMechanicalCheck":
                        payload = HandleRunMechanicalCheck(envelope);
                        break;

                    case "updateInspectionItem":
                        payload = HandleUpdateInspectionItem(envelope);
                        break;

                    case "setChemicalTesting":
                        payload = HandleSetChemicalTesting(envelope);
                        break;

                    case "fileInspection":
                        payload = HandleFileInspection(envelope);
                        break;

                    case "clearFiledInspection":
                        payload = HandleClearFiledInspection();
                        break;

                    case "getInspectionHistory":
                        payload = SerialiseInspectionHistory();
                        break;

                    // Parole officer communication thread.
                    case "getParoleOfficer":
                        payload = HandleGetParoleOfficer(envelope);
                        break;

                    case "getPoThread":
                        payload = HandleGetPoThread(envelope);
                        break;

                    case "sendPoMessage":
                        payload = HandleSendPoMessage(envelope);
                        break;

                    case "markPoThreadRead":
                        payload = HandleMarkPoThreadRead(envelope);
                        break;

                    case "getPoContactReasons":
                        // The shared list from Data.PoContactReasons.All is returned as-is and
                        // serialised by SendResponse.
                        payload = Data.PoContactReasons.All;
                        break;

                    case "getVehicleOwnerPersona":
                        payload = HandleGetVehicleOwnerPersona(envelope);
                        break;

                    // Vehicle Owner communication thread.
                    case "getOwnerThread":
                        payload = HandleGetOwnerThread(envelope);
                        break;

                    case "sendOwnerMessage":
                        payload = HandleSendOwnerMessage(envelope);
                        break;

                    case "markOwnerThreadRead":
                        payload = HandleMarkOwnerThreadRead(envelope);
                        break;

                    case "getOwnerContactReasons":
                        payload = Data.OwnerContactReasons.All;
                        break;

                    // ── Unified MDT Phone app ──
                    case "getPhoneThreads":
                        payload = HandleGetPhoneThreads();
                        break;
                    case "getPhoneThread":
                        payload = HandleGetPhoneThread(envelope);
                        break;
                    case "sendPhoneMessage":
                        payload = HandleSendPhoneMessage(envelope);
                        break;
                    case "markPhoneThreadRead":
                        payload = HandleMarkPhoneThreadRead(envelope);
                        break;
                    case "validatePhoneNumber":
                        payload = HandleValidatePhoneNumber(envelope);
                        break;
                    // Resolve a ped's cell number so the intel modal can show it
                    // without opening Messages.
                    case "lookupPhoneForPed":
                        payload = HandleLookupPhoneForPed(envelope);
                        break;

                    // ── MDT Phone Settings ──
                    case "getPhoneSettings":
                        payload = SerialisePhoneSettings();
                        break;
                    case "updatePhoneSettings":
                        payload = HandleUpdatePhoneSettings(envelope);
                        break;
                    case "requestPhoneMeetup":
                        payload = HandleRequestPhoneMeetup(envelope);
                        break;
                    case "getMeetups":
                        payload = HandleGetMeetups();
                        break;
                    case "cancelMeetup":
                        payload = HandleCancelMeetup(envelope);
                        break;

                    // ── License / Charge / Citation editors ──
                    // License settings
                    case "getLicenseSettings":
                        payload = SerialiseLicenseSettings();
                        break;

                    // Charge settings
                    case "getChargeSettings":
                        payload = SerialiseChargeSettings();
                        break;

                    // Citation settings
                    case "getCitationSettings":
                        payload = SerialiseCitationSettings();
                        break;

                    case "updateChargeSetting":
                        payload = HandleUpdateChargeSetting(envelope);
                        break;

                    case "resetChargeSettings":
                        payload = HandleResetChargeSettings();
                        break;

                    case "addCustomCharge":
                        payload = HandleAddCustomCharge(envelope);
                        break;

                    case "removeCustomCharge":
                        payload = HandleRemoveCustomCharge(envelope);
                        break;

                    case "updateCitationSetting":
                        payload = HandleUpdateCitationSetting(envelope);
                        break;

                    case "resetCitationSettings":
                        payload = HandleResetCitationSettings();
                        break;

                    case "addCustomCitation":
                        payload = HandleAddCustomCitation(envelope);
                        break;

                    case "removeCustomCitation":
                        payload = HandleRemoveCustomCitation(envelope);
                        break;

                    case "updateLicenseSetting":
                        payload = HandleUpdateLicenseSetting(envelope);
                        break;

                    case "resetLicenseSettings":
                        payload = HandleResetLicenseSettings();
                        break;

                    case "addCustomLicense":
                        payload = HandleAddCustomLicense(envelope);
                        break;

                    case "removeCustomLicense":
                        payload = HandleRemoveCustomLicense(envelope);
                        break;

                    // Async — the handler delivers its own reply so the JS request
                    // promise doesn't wait on the round-trip here.
                    case "regenerateSupervisionWithAi":
                        HandleRegenerateSupervisionAsync(id, envelope);
                        // Same rule as searchPlate. The async handler owns the reply for this id,
                        // so the synchronous SendResponse below must not run.
                        return;   // reply delivered asynchronously — skip the sync SendResponse

                    // ── MDT chat ──
                    case "getChatRoster":
                        payload = SerialiseChatRoster();
                        break;

                    case "getChatThread":
                        payload = HandleGetChatThread(envelope);
                        break;

                    case "sendChatMessage":
                        payload = HandleSendChatMessage(envelope);
                        break;

                    case "getOfficerRoster":
                        payload = SerialiseOfficerRoster();
                        break;

                    case "sendOfficerChat":
                        payload = HandleSendOfficerChat(envelope);
                        break;

                    case "requestSupervisorOnScene":
                        payload = HandleRequestSupervisorOnScene(envelope);
                        break;

                    // ── Icon layout + wallpaper ──
                    case "getIconLayout":
                        payload = SerialiseIconLayout();
                        break;

                    case "setIconPosition":
                        payload = HandleSetIconPosition(envelope);
                        break;

                    case "resetIconLayout":
                        payload = HandleResetIconLayout();
                        break;

                    case "markChatThreadRead":
                        payload = HandleMarkChatThreadRead(envelope);
                        break;

                    case "printWarrant":
                        payload = HandlePrintWarrant(envelope);
                        break;

                    // ── Judge warrant chat + Print Warrant ──
                    case "getJudgeRoster":
                        payload = SerialiseJudgeRoster();
                        break;

                    case "sendJudgeMessage":
                        payload = HandleSendJudgeMessage(envelope);
                        break;

                    case "printJudgeWarrant":
                        payload = HandlePrintJudgeWarrant(envelope);
                        break;

                    // ── Request Extradition ──
                    case "requestExtradition":
                        payload = HandleRequestExtradition(envelope);
                        break;

                    case "getExtraditionUnit":
                        payload = HandleGetExtraditionUnit(envelope);
                        break;

                    case "handoverSuspect":
                        payload = HandleHandoverSuspect(envelope);
                        break;

                    case "getWallpaperState":
                        payload = SerialiseWallpaperState();
                        break;

                    case "setWallpaper":
                        payload = HandleSetWallpaper(envelope);
                        break;

                    case "uploadWallpaper":
                        payload = HandleUploadWallpaper();
                        break;

                    case "deleteUserWallpaper":
                        payload = HandleDeleteUserWallpaper(envelope);
                        break;

                    case "openUserWallpapersFolder":
                        payload = HandleOpenUserWallpapersFolder();
                        break;

                    // ── Supervisor per-slide customization editor ──
                    case "getSupervisorCustomization":
                        payload = SerialiseSupervisorCustomization();
                        break;

                    case "updateSupervisorOverride":
                        payload = HandleUpdateSupervisorOverride(envelope);
                        break;

                    case "resetSupervisorOverride":
                        payload = HandleResetSupervisorOverride(envelope);
                        break;

                    case "regenerateSupervisorSlot":
                        payload = HandleRegenerateSupervisorSlot(envelope);
                        break;

                    // ── Reports-review supervisor roster ──
                    case "getReviewRoster":
                        payload = SerialiseReviewRoster();
                        break;
                    case "setReviewSlotEnabled":
                        payload = HandleSetReviewSlotEnabled(envelope);
                        break;
                    case "cycleReviewSlot":
                        payload = HandleCycleReviewSlot(envelope);
                        break;

                    // ── Editable department list ──
                    case "getDepartmentCustomization":
                        payload = SerialiseDepartmentCustomization();
                        break;
                    case "addCustomDepartment":
                        payload = HandleAddCustomDepartment(envelope);
                        break;
                    case "updateCustomDepartment":
                        payload = HandleUpdateCustomDepartment(envelope);
                        break;
                    case "removeCustomDepartment":
                        payload = HandleRemoveCustomDepartment(envelope);
                        break;

                    // ── Custom officer specialties ──
                    case "getCustomSpecialties":
                        payload = SerialiseCustomSpecialties();
                        break;

                    // ── Patrol Unit Motorpool ──
                    case "getMotorpoolFleet":
                        payload = SerialiseMotorpoolFleet();
                        break;
                    case "getMotorpoolUnitTypes":
                        payload = SerialiseMotorpoolUnitTypes();
                        break;
                    case "getMotorpoolVehicleHistory":
                        payload = HandleGetMotorpoolVehicleHistory(envelope);
                        break;
                    case "checkOutMotorpoolVehicle":
                        payload = HandleCheckOutMotorpoolVehicle(envelope);
                        break;
                    case "checkInMotorpoolVehicle":
                        payload = HandleCheckInMotorpoolVehicle();
                        break;
                    case "addMotorpoolVehicle":
                        payload = HandleAddMotorpoolVehicle(envelope);
                        break;
                    case "updateMotorpoolVehicle":
                        payload = HandleUpdateMotorpoolVehicle(envelope);
                        break;
                    case "removeMotorpoolVehicle":
                        payload = HandleRemoveMotorpoolVehicle(envelope);
                        break;
                    case "previewMotorpoolVehicle":
                        payload = HandlePreviewMotorpoolVehicle(envelope);
                        break;
                    case "setMotorpoolVehicleStatus":
                        payload = HandleSetMotorpoolVehicleStatus(envelope);
                        break;
                    case "sendMotorpoolVehicleToShop":
                        payload = HandleSendMotorpoolVehicleToShop(envelope);
                        break;
                    case "fixMotorpoolVehicleNow":
                        payload = HandleFixMotorpoolVehicleNow(envelope);
                        break;
                    case "addMotorpoolUnitType":
                        payload = HandleAddMotorpoolUnitType(envelope);
                        break;
                    case "updateMotorpoolUnitType":
                        payload = HandleUpdateMotorpoolUnitType(envelope);
                        break;
                    case "removeMotorpoolUnitType":
                        payload = HandleRemoveMotorpoolUnitType(envelope);
                        break;
                    case "resetMotorpoolFleet":
                        payload = HandleResetMotorpoolFleet();
                        break;
                    case "getMotorpoolResumePrompt":
                        payload = SerialiseMotorpoolResumePrompt();
                        break;
                    case "respawnMotorpoolVehicle":
                        payload = HandleRespawnMotorpoolVehicle();
                        break;
                    case "getMechanicThread":
                        payload = HandleGetMechanicThread(envelope);
                        break;
                    case "sendMechanicMessage":
                        payload = HandleSendMechanicMessage(envelope);
                        break;
                    case "markMechanicThreadRead":
                        payload = HandleMarkMechanicThreadRead(envelope);
                        break;

                    case "addCustomSpecialty":
                        payload = HandleAddCustomSpecialty(envelope);
                        break;
                    case "updateCustomSpecialty":
                        payload = HandleUpdateCustomSpecialty(envelope);
                        break;
                    case "removeCustomSpecialty":
                        payload = HandleRemoveCustomSpecialty(envelope);
                        break;

                    // ── Callout Zones ──
                    // Operator-defined location pools that shape where department callouts fire.
                    case "getCalloutZones":
                        payload = SerialiseCalloutZones();
                        break;
                    case "setDepartmentZones":
                        payload = HandleSetDepartmentZones(envelope);
                        break;
                    case "resetDepartmentZones":
                        payload = HandleResetDepartmentZones(envelope);
                        break;

                    // ── wipe all local MDT data ──
                    case "wipeAllData":
                        payload = HandleWipeAllData(envelope);
                        break;

                    // An unknown method still answers its id, with a null payload rather than an
                    // ok=false envelope. The caller sees a resolved promise with no data.
                    default:
                        Core.Log.Warn("Bridge: unknown method '" + method + "'.");
                        payload = null;
                        break;
                }

                // A reply is sent only when the request carried a non-zero id, so an id of 0 or a
                // missing id makes the call fire-and-forget. The JS side must send a non-zero id
                // for any call whose promise it awaits, or that promise never resolves.
                if (id != 0) SendResponse(id, payload);
            }
            catch (Exception ex)
            {
                // The log line carries the method and id so a failed request can be matched to its
                // JS caller.
                Core.Log.Error($"BridgeApi.OnWebMessageReceived failed (method='{method}', id={id}).", ex);
                // Errors are reported as a normal response of the form { ok: false, error }. The
                // JS promise resolves instead of hanging, and callers must check ok.
                if (id != 0)
                {
                    // SendResponse can itself throw here, for example once the core is torn down.
                    // That second failure is swallowed so nothing escapes the WebView2 event
                    // handler.
                    try
                    {
                        SendResponse(id, new Dictionary<string, object>
                        {
                            ["ok"] = false,
                            ["error"] = "Handler threw: " + ex.GetType().Name + " — " + ex.Message
                        });
                    }
                    catch { }
                }
            }
        }

        // ── records store glue ────────────────────────────────────────────────

        private void OnRecordsChanged()
        {
            // Marshal back to the UI dispatcher before re-serialising and pushing.
            try
            {
                // BeginInvoke queues the work and returns at once, so serialisation runs later on
                // the UI thread. The push therefore carries the store's state at that later
                // moment, not at the instant of the change event.
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    // This inner try catches failures inside the queued callback. Without it, an
                    // exception here would surface on the UI dispatcher rather than in this log.
                    try
                    {
                        // The whole recent list is re-serialised on every change rather than
                        // sending a diff. React replaces its list with this payload.
                        object payload = SerialiseRecords(Data.RecordsStore.GetRecent());
                        SendEvent("recordsUpdated", payload);
                    }
                    catch (Exception ex)
                    {
                        Core.Log.Error("BridgeApi.PushRecords failed.", ex);
                    }
                }));
            }
            catch (Exception ex)
            {
                Core.Log.Error("BridgeApi.OnRecordsChanged marshal failed.", ex);
            }
        }

        private void OnActivityLogChanged()
        {
            // Same UI-dispatcher marshalling as OnRecordsChanged.
            try
            {
                // Same two-level pattern as OnRecordsChanged: the outer try guards queuing onto
                // the dispatcher, and the inner try guards serialise-and-send on the UI thread.
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // The full activity log is re-sent on each change. This is one of the
                        // payloads the 4 MB MaxJsonLength was raised for.
                        SendEvent("activityLogUpdated", SerialiseActivityLog());
                    }
                    catch (Exception ex)
                    {
                        Core.Log.Error("BridgeApi.PushActivityLog failed.", ex);
                    }
                }));
            }
            catch (Exception ex)
            {
                Core.Log.Error("BridgeApi.OnActivityLogChanged marshal failed.", ex);
            }
        }
    }
}
