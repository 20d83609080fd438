/*
 * Entry point that the LSPDFR plugin host drives through Initialize and Finally. Initialize
 * installs exception logging and dependency resolvers, attempts an optional Harmony patch, loads
 * every JSON store under PluginPaths.PluginRoot, sets up the StopThePed/PolicingRedefined bridges
 * from user settings, and subscribes to duty changes. Going on duty starts each service in
 * isolation through TryPhase. It then builds the HTML or canvas MDT host on a new GameFiber and
 * runs MainLoop on that same fiber. MainLoop polls hotkeys and pullovers, ticks the host and logs
 * a heartbeat until the volatile _onDuty flag drops. Toggle requests from any source share one
 * cooldown, and Finally stops services before shutting down the UI hosts.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using LSPD_First_Response.Mod.API;
using EltaRen.Activity;
using EltaRen.Callouts;
using EltaRen.Callouts.Llm;
using EltaRen.Callouts.Llm.Spawning;
using EltaRen.Callouts.Test;
using EltaRen.Chat;
using EltaRen.Core;
using EltaRen.Court;
using EltaRen.Data;
using EltaRen.Evidence;
using EltaRen.Inbox;
using EltaRen.Integration;
using EltaRen.Integration.Overlay;
using EltaRen.Reports;
using EltaRen.Motorpool;
using EltaRen.Customization;
using EltaRen.Progression;
using EltaRen.UI;
using EltaRen.UI.Html;
using EltaRen.Weapons;
using Rage;
using Rage.Attributes;

namespace EltaRen
{
    /// <summary>
    /// Static-only plugin class: every field is static, so Initialize, the duty handler, the
    /// main-loop fiber, console commands and other callers of TriggerToggle all share one set of
    /// host references, flags and timestamps.
    /// </summary>
    public class Main : Plugin
    {
        /// <summary>
        /// Written by the duty handler and by Finally, and read by MainLoop at the top of each
        /// iteration; clearing it lets the loop finish its current pass and then exit.
        /// </summary>
        private static volatile bool _onDuty;
        /// <summary>
        /// Canvas UI host, built on duty only when Config.UiMode is not Html; MainLoop ticks it and
        /// TriggerToggle opens it only when _htmlHost is null.
        /// </summary>
        private static MdtCanvas _canvas;
        /// <summary>
        /// HTML UI host, built on duty when Config.UiMode is Html and rebuilt by ReloadEltaRen;
        /// wherever both hosts are checked, this one takes precedence.
        /// </summary>
        private static MdtHtmlHost _htmlHost;
        /// <summary>
        /// Composition host, mutually exclusive with <see cref="_htmlHost"/>.
        /// Currently never constructed; it is only shut down and queried.
        /// </summary>
        private static WebView2CompositionHost _compositionHost;
        /// <summary>
        /// Guards only the read and update of _lastToggleMs, so two toggle sources arriving
        /// together cannot both pass the cooldown.
        /// </summary>
        private static readonly object _toggleLock = new object();
        /// <summary>
        /// True only after StopThePedBridge initialised without throwing; a disable request skips
        /// Shutdown unless this is set.
        /// </summary>
        private static bool _stpBridgeInitialized;
        /// <summary>
        /// Same role as the STP flag, for PolicingRedefinedBridge plus VehicleSearchPoller.
        /// </summary>
        private static bool _prBridgeInitialized;
        /// <summary>
        /// Keeps the SettingsChanged subscription single, because InitInteractionBridges also runs
        /// again from OnUserSettingsChanged on every settings change.
        /// </summary>
        private static bool _settingsBound;
        /// <summary>
        /// Environment.TickCount of the last heartbeat log; Heartbeat compares it against a 30 000
        /// ms interval.
        /// </summary>
        private static int _lastHeartbeatMs;
        /// <summary>
        /// Minimum gap between accepted toggles; for example, a toggle at 10 300 ms after one at 10
        /// 000 ms gives 300 &lt; 500 and is ignored.
        /// </summary>
        private const int ToggleKeyCooldownMs = 500;
        /// <summary>
        /// TickCount of the last accepted toggle, shared by every toggle source.
        /// </summary>
        private static int _lastToggleMs;
        /// <summary>
        /// Toggle-key state from the previous PollHotkeys call; a press counts only on the
        /// up-to-down edge, so holding the key fires once.
        /// </summary>
        private static bool _wasToggleKeyDown;
        /// <summary>
        /// Citation hand-off key state from the previous poll, tracked only while a citation prop
        /// is active.
        /// </summary>
        private static bool _wasHandKeyDown;

        /// <summary>
        /// Win32 key-code translation, used only by Heartbeat: map type 0 turns a virtual-key code
        /// into a scan code, and map type 1 turns a scan code back into a virtual-key code.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint MapVirtualKey(uint uCode, uint uMapType);
        /// <summary>
        /// Win32 call returning the keyboard layout handle of a thread; 0 selects the calling
        /// thread.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetKeyboardLayout(uint idThread);
        /// <summary>
        /// Win32 async key query; the high bit (0x8000) of the result is set while the key is
        /// physically down, and PollHotkeys tests only that bit.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// Read-only view of the duty flag for other EltaRen code.
        /// </summary>
        internal static bool IsOnDuty => _onDuty;

        /// <summary>
        /// Setup order matters: the global exception handlers come first so later failures get
        /// logged, resolvers come before anything that loads dependency types, and stores load
        /// before the bridges and services that read them. Any throw lands in the outer catch,
        /// which logs and returns, so the steps after the failing one never run. Because the duty
        /// handler is subscribed near the end, an early failure also means going on duty never
        /// starts the main loop.
        /// </summary>
        public override void Initialize()
        {
            try
            {
                // Both handlers are process-wide and stay subscribed; Finally does not remove
                // them.
                AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandled;
                TaskScheduler.UnobservedTaskException += OnTaskUnobserved;
                Version v = typeof(Main).Assembly.GetName().Version;
                Log.Info($"v{v} initialised.");
                Log.Info("EltaRen by NORTABEX · © 2026 (build=nortabex-eltaren-2026).");

                // Diagnostic: log current GTA display mode so the user can
                // self-diagnose the "overlay won't show in fullscreen"
                // limitation — borderless is the only working option.
                var displayMode = EltaRen.Integration.DisplayModeHelper.ReadCurrentMode();
                // Appends a warning only when DisplayModeHelper.WillBlockOverlay reports that the
                // current display mode hides the overlay; otherwise the line just ends with a
                // period.
                Log.Info("GTA display mode: " + EltaRen.Integration.DisplayModeHelper.Label(displayMode)
                    + (EltaRen.Integration.DisplayModeHelper.WillBlockOverlay(displayMode)
                        ? " — WARNING: overlay won't display. Switch to Borderless Windowed." : "."));

                // Runs before the Harmony block and the store loads, so whatever these resolvers
                // register is in place before those types are first loaded.
                AssemblyResolver.Install();
                NativeDllResolver.RegisterLibDirectory();
                // The native loader is preloaded here, long before an HTML host is built on duty.
                NativeDllResolver.Preload("WebView2Loader.dll");

                // ----- HARMONY RUNTIME + NPCAI WEBSOCKET PATCH -----
                // Wrapped: Harmony can fail on a version conflict with another
                // plugin; the NPCAI patch is optional and the rest of the
                // plugin keeps initialising without it.
                try
                {
                    // InstallResolver must come before EnsureLoaded, and both before
                    // NpciHarmonyPatch.Install, which needs Harmony available; any throw in the
                    // three skips the rest of them but not the plugin.
                    HarmonyAssemblyLoader.InstallResolver();
                    HarmonyAssemblyLoader.EnsureLoaded();
                    NpciHarmonyPatch.Install();
                }
                catch (Exception harmonyEx)
                {
                    Log.Warn("Harmony setup failed (likely a version conflict with"
                        + " another LSPDFR plugin bundling 0Harmony at a different"
                        + " version). NPCAI WebSocket splice will be unavailable, but"
                        + " the rest of EltaRen continues normally. Detail: "
                        + harmonyEx.GetType().Name + ": " + harmonyEx.Message);
                }
                // Called outside the Harmony try, so these two initialise even when the patch
                // could not be installed.
                NpcaiPushLog.Initialize();
                NpciPromptCapture.Initialize();

                // ----- STORES -----
                Config.Load(PluginPaths.PluginRoot);
                // Secrets and the two pools read from the plugin root folder itself; every store
                // below gets its own JSON file path under that folder.
                Secrets.Load(PluginPaths.PluginRoot);
                RecordPool.LoadFrom(PluginPaths.PluginRoot);
                EvidencePool.LoadFrom(PluginPaths.PluginRoot);
                ReportNumberStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "report-numbers.json"));
                CourtCaseStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "courtcases.json"));
                ActivityLog.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "activity.json"));
                ReportStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "reports.json"));
                InboxStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "inbox.json"));
                EvidenceStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "evidence.json"));
                WeaponsStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "weapons.json"));
                SupervisorRoster.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "supervisors.json"));
                // Department-to-department chat stores.
                ChatRoster.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "chat-roster.json"));
                ChatOfficerRoster.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "chat-officer-roster.json"));
                ChatThreadStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "chat-threads.json"));
                JudgeRoster.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "judge-roster.json"));
                CustomDepartmentsStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "custom-departments.json"));
                // Must be initialised before InitInteractionBridges, which reads
                // UserSettingsStore.Snapshot() to pick the backend.
                UserSettingsStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "settings.json"));
                ProgressionStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "progression.json"));
                CustomPedFlagsStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "pedflags-custom.json"));
                PedFlagSettingsStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "pedflags.json"));
                LicenseSettingsStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "licenses.json"));
                ChargeSettingsStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "charges-custom.json"));
                CitationSettingsStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "citations-custom.json"));
                CommercialInspectionStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "cve-inspections.json"));
                PoThreadStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "po-threads.json"));
                OwnerThreadStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "owner-threads.json"));
                // Phone subsidiary modules
                PhoneSettingsStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "phone-settings.json"));
                PhoneRegistry.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "phone-registry.json"));
                PhoneThreadStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "phone-threads.json"));
                MeetupStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "meetups.json"));
                CapturedPedAppearanceStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "captured-peds.json"));
                IconLayoutStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "icon-layout.json"));
                // User wallpapers are scanned before the wallpaper store loads.
                UserWallpaperScanner.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "UserWallpapers"));
                WallpaperStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "wallpaper.json"));
                CustomSpecialtiesStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "custom-specialties.json"));
                // Motorpool unit-type catalog, player fleet and mechanic threads.
                MotorpoolUnitTypeStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "motorpool-unit-types.json"));
                MotorpoolFleetStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "motorpool-fleet.json"));
                MechanicThreadStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "mechanic-threads.json"));
                // Unlike most services, which start only on duty, the motorpool service and
                // tracker start here, after the three motorpool stores they follow have loaded;
                // Finally stops both.
                MotorpoolService.Start();
                MotorpoolRuntimeTracker.Start();
                DepartmentOverridesStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "department-overrides.json"));
                ProfilesStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "profiles.json"));
                CalloutZoneSettingsStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "callout-zones.json"));

                // ----- INTERACTION BACKEND (STP / PR / Dual) -----
                InitInteractionBridges();

                // Paired with KeyboardSuppressor.Uninstall in Finally.
                KeyboardSuppressor.Install();

                // The only path that starts the main loop; it runs each time LSPDFR reports a duty
                // change, in either direction.
                Functions.OnOnDutyStateChanged += OnOnDutyStateChangedHandler;

                // Given its own try so an overlay failure is only a warning and the completion log
                // lines still run.
                try { OverlayController.Start(); }
                catch (Exception ocEx) { Log.Warn("Native overlay Start failed (mugshot extraction will be unavailable): " + ocEx.Message); }

                Log.Info("Initialize() completed successfully — all stores ready, OnDuty handler registered.");
                Log.Info($"Go on duty to fully load EltaRen (UI backend: {Config.UiMode}, toggle key: {Config.ToggleKey}).");
            }
            catch (Exception ex)
            {
                // The message names the exception type, since a type-load failure from a
                // mismatched dependency would surface here; subscriptions made before the failure
                // remain in place.
                Log.Error($"Fatal error during Initialize() — the MDT will NOT work until this is fixed. If this is a beta dependency mismatch (NPCAI / NPCI / etc), the stack trace below points at the bad type. {ex.GetType().Name}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Teardown order: clearing _onDuty makes MainLoop exit on its next check, unsubscribing
        /// stops new duty starts and bridge re-inits, and then services stop before the UI hosts
        /// are shut down last. Stops without their own try share the outer catch, so one that
        /// throws ends the sequence at that point.
        /// </summary>
        public override void Finally()
        {
            try
            {
                _onDuty = false;
                Functions.OnOnDutyStateChanged -= OnOnDutyStateChangedHandler;
                UserSettingsStore.SettingsChanged -= OnUserSettingsChanged;

                OverlayController.Stop();

                // A bridge that was never initialised returns false at once, so a missing host
                // plugin does not get loaded just to be shut down.
                TryToggleStpBridge(enable: false);
                TryTogglePrBridge(enable: false);

                NpcaiBridge.Stop();
                KeyboardSuppressor.Uninstall();
                CitationProp.Despawn();
                LivePedTracker.Clear();
                VehiclesStore.Clear();
                CourtResolver.Stop();
                SupervisorReviewService.Stop();
                ChatService.Stop();
                JudgeService.Stop();
                SupervisorOnSceneService.Stop();
                ProgressionService.Stop();
                NpcaiKeybindWatcher.Stop();
                CalloutTracker.Stop();
                try { PreGenScheduler.Stop(); } catch { }
                try { PreGenCache.Drain(); } catch { }
                try { LlmOnlyCalloutBlocker.Uninstall(); } catch { }
                try { JurisdictionDispatcher.Stop(); } catch { }
                try { CalloutCastTracker.Clear(); } catch { }
                CommercialVehicleTracker.Stop();
                MotorpoolRuntimeTracker.Stop();
                MotorpoolService.Stop();
                PlayerStanceTracker.Stop();
                PursuitTracker.Stop();
                TrafficStopAssist.Stop();
                PatrolPingService.Uninstall();
                PatrolZoneTracker.Stop();
                WeaponPickupPoller.Stop();
                AlprPoller.Stop();
                AlprNotifier.Stop();
                AlprBlipAttacher.Stop();
                PedHeadshotProvider.Stop();
                try { GtaWgcCapture.Stop(); } catch { }
                ExtraditionUnitService.Stop();
                PrPickupLogTail.Stop();
                NpcaiComplianceBridge.Stop();
                PedAttributeWriter.Uninstall();
                MeetupSpawnTracker.Uninstall();
                CalloutDisplayPatch.Uninstall();

                // Hosts are shut down only after every service has stopped, and each reference is
                // nulled so nothing can tick or toggle a disposed host.
                _canvas?.Shutdown();
                _canvas = null;
                _htmlHost?.Shutdown();
                _htmlHost = null;
                // Given its own try so a composition-host failure still lets the field be cleared
                // and the completion line be logged.
                try { _compositionHost?.Shutdown(); }
                catch (Exception compEx) { Log.Warn("Finally: composition host shutdown threw — " + compEx.Message); }
                _compositionHost = null;
                Log.Info("EltaRen cleaned up.");
            }
            catch (Exception ex)
            {
                Log.Error("Error during Finally().", ex);
            }
        }

        // ------------------------------------------------------------
        // Interaction backend wiring (STP / PR / Dual).
        //
        // The host-plugin bridges (StopThePed / PolicingRedefined) reference
        // their host DLLs. The actual host calls sit in separate
        // [MethodImpl(NoInlining)] Impl methods so a missing host assembly
        // only fails when that Impl is first invoked, inside the try/catch.
        // ------------------------------------------------------------
        private static void InitInteractionBridges()
        {
            // First call subscribes; calls that come through OnUserSettingsChanged skip this.
            if (!_settingsBound)
            {
                UserSettingsStore.SettingsChanged += OnUserSettingsChanged;
                _settingsBound = true;
            }
            InteractionBackend backend;
            // A null, empty or unrecognised setting fails TryParse (ignoring case) and falls back
            // to Both; for example, "policingredefined" parses to PolicingRedefined.
            if (!Enum.TryParse(UserSettingsStore.Snapshot().InteractionBackend, ignoreCase: true, out backend))
                backend = InteractionBackend.Both;

            // Example: backend StopThePed gives wantSTP true and wantPR false, so the STP bridge
            // is enabled and the PR bridge is disabled if it was on.
            bool wantSTP = backend == InteractionBackend.StopThePed
                        || backend == InteractionBackend.Both;
            bool wantPR  = backend == InteractionBackend.PolicingRedefined
                        || backend == InteractionBackend.Both;

            // Each call returns whether that bridge is active afterwards: true only when an enable
            // succeeded, and false for any disable or failure.
            bool stpActive = wantSTP ? TryToggleStpBridge(enable: true)  : TryToggleStpBridge(enable: false);
            bool prActive  = wantPR  ? TryTogglePrBridge(enable: true)   : TryTogglePrBridge(enable: false);

            // "off/missing" covers both a backend that was not selected and a host plugin that
            // could not be loaded.
            Log.Info($"Interaction backend: {backend} (STP={(stpActive ? "on" : "off/missing")}, PR={(prActive ? "on" : "off/missing")}).");
        }

        /// <summary>
        /// Returns the bridge's active state after the call. Disabling a bridge that was never
        /// initialised does nothing. Enabling calls Init again even if the bridge is already on. A
        /// missing or unloadable StopThePed assembly, or any TypeLoadException, is logged as an
        /// optional backend and clears the flag; any other exception is logged as an error and
        /// leaves the flag as it was.
        /// </summary>
        private static bool TryToggleStpBridge(bool enable)
        {
            // Skipping here avoids calling StpBridgeShutdownImpl, and so loading the host
            // assembly, when there is nothing to shut down.
            if (!enable && !_stpBridgeInitialized) return false;
            try
            {
                if (enable)
                {
                    StpBridgeInitImpl();
                    _stpBridgeInitialized = true;
                }
                else
                {
                    StpBridgeShutdownImpl();
                    _stpBridgeInitialized = false;
                }
                // Reached only if the Impl call did not throw, so the result matches the new
                // state: true after enabling, false after disabling.
                return enable;
            }
            catch (System.IO.FileNotFoundException ex) when (IsMissingAssembly(ex, "StopThePed"))
            {
                // Host plugin not present — STP is now an OPTIONAL backend.
                Log.Info("STP host plugin not present — STP integration is OPTIONAL and remains inactive for this session.");
                _stpBridgeInitialized = false;
                return false;
            }
            catch (System.IO.FileLoadException fle) when (IsMissingAssembly(fle, "StopThePed"))
            {
                Log.Info("STP host plugin failed to load — STP integration is OPTIONAL and remains inactive (" + fle.Message + ").");
                _stpBridgeInitialized = false;
                return false;
            }
            catch (System.TypeLoadException tle)
            {
                Log.Info("STP host-plugin types unavailable — STP integration is OPTIONAL and remains inactive (" + tle.Message + ").");
                _stpBridgeInitialized = false;
                return false;
            }
            catch (Exception ex)
            {
                Log.Error("STP bridge toggle failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Same pattern as TryToggleStpBridge, but for PolicingRedefined, whose Impl methods also
        /// start and stop VehicleSearchPoller.
        /// </summary>
        private static bool TryTogglePrBridge(bool enable)
        {
            if (!enable && !_prBridgeInitialized) return false;
            try
            {
                if (enable)
                {
                    PrBridgeInitImpl();
                    _prBridgeInitialized = true;
                }
                else
                {
                    PrBridgeShutdownImpl();
                    _prBridgeInitialized = false;
                }
                return enable;
            }
            catch (System.IO.FileNotFoundException ex) when (IsMissingAssembly(ex, "PolicingRedefined"))
            {
                // Host plugin not present — PR is now an OPTIONAL backend.
                Log.Info("PR host plugin not present — PR integration is OPTIONAL and remains inactive for this session.");
                _prBridgeInitialized = false;
                return false;
            }
            catch (System.IO.FileLoadException fle) when (IsMissingAssembly(fle, "PolicingRedefined"))
            {
                Log.Info("PR host plugin failed to load — PR integration is OPTIONAL and remains inactive (" + fle.Message + ").");
                _prBridgeInitialized = false;
                return false;
            }
            catch (System.TypeLoadException tle)
            {
                Log.Info("PR host-plugin types unavailable — PR integration is OPTIONAL and remains inactive (" + tle.Message + ").");
                _prBridgeInitialized = false;
                return false;
            }
            catch (Exception ex)
            {
                Log.Error("PR bridge toggle failed.", ex);
                return false;
            }
        }

        // Separate MethodImpl(NoInlining) entries so neither the STP nor the
        // PR assembly load is forced when the OTHER host is the only one
        // installed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StpBridgeInitImpl()
        {
            EltaRen.Integration.StopThePedBridge.Initialize();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StpBridgeShutdownImpl()
        {
            EltaRen.Integration.StopThePedBridge.Shutdown();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void PrBridgeInitImpl()
        {
            // The bridge initialises before the poller starts; if Initialize throws, the poller is
            // not started.
            EltaRen.Integration.PolicingRedefinedBridge.Initialize();
            EltaRen.Integration.VehicleSearchPoller.Start();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void PrBridgeShutdownImpl()
        {
            // Reverse of init: the poller stops before the bridge it relies on shuts down.
            EltaRen.Integration.VehicleSearchPoller.Stop();
            EltaRen.Integration.PolicingRedefinedBridge.Shutdown();
        }

        /// <summary>
        /// Two case-insensitive tests: the message containing a quote followed by the name (as in
        /// "...'StopThePed..."), or FileName starting with the name. A null message counts as
        /// empty, and a null FileName fails the second test.
        /// </summary>
        private static bool IsMissingAssembly(System.IO.FileNotFoundException ex, string asmNameStartsWith)
        {
            if (ex == null) return false;
            var msg = ex.Message ?? "";
            if (msg.IndexOf("'" + asmNameStartsWith, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (ex.FileName?.StartsWith(asmNameStartsWith, StringComparison.OrdinalIgnoreCase) == true) return true;
            return false;
        }

        /// <summary>
        /// Duplicate of the overload above, because FileNotFoundException and FileLoadException
        /// expose FileName separately rather than through a shared base type.
        /// </summary>
        private static bool IsMissingAssembly(System.IO.FileLoadException ex, string asmNameStartsWith)
        {
            if (ex == null) return false;
            var msg = ex.Message ?? "";
            if (msg.IndexOf("'" + asmNameStartsWith, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (ex.FileName?.StartsWith(asmNameStartsWith, StringComparison.OrdinalIgnoreCase) == true) return true;
            return false;
        }

        /// <summary>
        /// Any settings change re-runs the full backend selection; an exception is caught here
        /// because it would otherwise reach whatever raised SettingsChanged.
        /// </summary>
        private static void OnUserSettingsChanged()
        {
            try { InitInteractionBridges(); }
            catch (Exception ex) { Log.Error("Re-init interaction bridges after settings change failed.", ex); }
        }

        /// <summary>
        /// Runs on every LSPDFR duty change. Going on duty sets the flag, runs each start phase in
        /// order and then spawns one fiber that rebuilds the UI host and runs MainLoop. Going off
        /// duty only clears the flag, so the loop exits while services started on duty keep running
        /// until Finally stops them.
        /// </summary>
        private static void OnOnDutyStateChangedHandler(bool onDuty)
        {
            try
            {
                // Set before any phase starts, so the new fiber's loop condition is already true
                // when MainLoop begins.
                _onDuty = onDuty;
                if (onDuty)
                {
                    Log.Info("Player went on duty — starting main loop.");
                    ActivityLog.Log("duty_on", "On duty");
                    // Each phase is wrapped in its own try/catch so a single
                    // Start() failing doesn't take the rest of the chain with it.
                    TryPhase("CourtResolver.Start", () => CourtResolver.Start());
                    TryPhase("NpcaiBridge.Start", () => NpcaiBridge.Start());
                    TryPhase("SupervisorReviewService.Start", () => SupervisorReviewService.Start());
                    TryPhase("ChatService.Start", () => ChatService.Start());
                    TryPhase("JudgeService.Start", () => JudgeService.Start());
                    TryPhase("SupervisorOnSceneService.Start", () => SupervisorOnSceneService.Start());
                    TryPhase("ProgressionService.Start", () => ProgressionService.Start());
                    TryPhase("CalloutHistoryStore.Initialize", () => CalloutHistoryStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "callout-history.json")));
                    TryPhase("VehicleUserFlagsStore.Initialize", () => VehicleUserFlagsStore.Initialize(System.IO.Path.Combine(PluginPaths.PluginRoot, "vehicle-user-flags.json")));
                    TryPhase("CalloutTracker.Start", () => CalloutTracker.Start());
                    // The callout types are registered with LSPDFR on each on-duty transition, not
                    // during Initialize.
                    TryPhase("Functions.RegisterCallout(PhaseZeroSuspiciousPerson)", () => Functions.RegisterCallout(typeof(PhaseZeroSuspiciousPersonCallout)));
                    TryPhase("DepartmentContextRegistry.EnsureBuilt", () => DepartmentContextRegistry.EnsureBuilt());
                    TryPhase("ZoneContextRegistry.EnsureBuilt", () => ZoneContextRegistry.EnsureBuilt());
                    TryPhase("PedModelCategoryRegistry.EnsureBuilt", () => PedModelCategoryRegistry.EnsureBuilt());
                    TryPhase("LocationPackStore.EnsureLoaded", () => LocationPackStore.EnsureLoaded());
                    TryPhase("ScenarioCostLog.Initialize", () => ScenarioCostLog.Initialize());
                    TryPhase("Functions.RegisterCallout(LlmDynamic)", () => Functions.RegisterCallout(typeof(LlmDynamicCallout)));
                    TryPhase("PreGenScheduler.Start", () => PreGenScheduler.Start());
                    TryPhase("LlmOnlyCalloutBlocker.Install", () => LlmOnlyCalloutBlocker.Install());
                    TryPhase("CommercialVehicleTracker.Start", () => CommercialVehicleTracker.Start());
                    TryPhase("PlayerStanceTracker.Start", () => PlayerStanceTracker.Start());
                    TryPhase("PursuitTracker.Start", () => PursuitTracker.Start());
                    TryPhase("TrafficStopAssist.Start", () => TrafficStopAssist.Start());
                    TryPhase("CalloutDisplayPatch.Install", () => CalloutDisplayPatch.Install());
                    TryPhase("JurisdictionDispatcher.Start", () => JurisdictionDispatcher.Start());
                    TryPhase("PatrolZoneTracker.Start", () => PatrolZoneTracker.Start());
                    TryPhase("PatrolPingService.Install", () => PatrolPingService.Install());
                    TryPhase("WeaponPickupPoller.Start", () => WeaponPickupPoller.Start());
                    TryPhase("AlprPoller.Start", () => AlprPoller.Start());
                    TryPhase("AlprNotifier.Start", () => AlprNotifier.Start());
                    TryPhase("AlprBlipAttacher.Start", () => AlprBlipAttacher.Start());
                    TryPhase("ExtraditionUnitService.Start", () => ExtraditionUnitService.Start());
                    // Only an explicit false setting skips the headshot provider; a null settings
                    // snapshot still starts it.
                    TryPhase("PedHeadshotProvider.Start", () =>
                    {
                        var settings = UserSettingsStore.Snapshot();
                        if (settings != null && !settings.MugshotExtractionEnabled)
                        {
                            Log.Info("OnDuty: live mugshot extraction is OFF — using procedural cards.");
                            return;
                        }
                        PedHeadshotProvider.Start();
                    });
                    TryPhase("PrPickupLogTail.Start", () => PrPickupLogTail.Start());
                    TryPhase("NpcaiComplianceBridge.Start", () => NpcaiComplianceBridge.Start());
                    TryPhase("PedAttributeWriter.Install", () => PedAttributeWriter.Install());
                    TryPhase("MeetupSpawnTracker.Install", () => MeetupSpawnTracker.Install());
                    TryPhase("NpcaiKeybindWatcher.Start", () => NpcaiKeybindWatcher.Start());
                    Log.Info("OnDuty: all service phases attempted. Building UI host next.");

                    // The UI host is built on the new fiber, not in the event handler, and that
                    // fiber then becomes the main loop.
                    GameFiber.StartNew(() =>
                    {
                        try
                        {
                            // Tears down hosts left from an earlier duty session before building
                            // fresh ones; each shutdown is caught on its own so the field is still
                            // nulled.
                            try { _htmlHost?.Shutdown(); }
                            catch (Exception shutdownEx) { Log.Warn("OnDuty: previous _htmlHost.Shutdown threw — " + shutdownEx.Message); }
                            _htmlHost = null;
                            try { _canvas?.Shutdown(); }
                            catch (Exception shutdownEx) { Log.Warn("OnDuty: previous _canvas.Shutdown threw — " + shutdownEx.Message); }
                            _canvas = null;
                            // Config.UiMode decides which single host exists after this block; the
                            // other stays null.
                            if (Config.UiMode == UiMode.Html)
                            {
                                Log.Info("OnDuty: constructing MdtHtmlHost…");
                                _htmlHost = new MdtHtmlHost();
                                _htmlHost.Initialize();
                                Log.Info("OnDuty: MdtHtmlHost ready — press the toggle key to open.");
                                // Cleared so TriggerToggle's composition-input branch is skipped
                                // in HTML mode.
                                _compositionHost = null;
                            }
                            else
                            {
                                Log.Info("OnDuty: constructing MdtCanvas…");
                                _canvas = new MdtCanvas();
                                _canvas.Initialize();
                                Log.Info("OnDuty: MdtCanvas ready — press the toggle key to open.");
                            }
                        }
                        catch (Exception uiEx)
                        {
                            Log.Error("OnDuty: UI host construction FAILED. Toggle key will do nothing until this is fixed. Detail: " + uiEx.GetType().Name + ": " + uiEx.Message, uiEx);
                        }
                        // Runs even when UI construction failed, so pullover capture and the
                        // heartbeat continue while toggles find no host to open.
                        MainLoop();
                    }, "EltaRen Main Loop");
                }
                else
                {
                    Log.Info("Player went off duty — main loop will exit on next tick.");
                    ActivityLog.Log("duty_off", "Off duty");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error handling duty state change.", ex);
            }
        }

        /// <summary>
        /// Runs on the duty fiber. Each pass yields first so the game keeps advancing, then polls
        /// keys and pullovers, ticks whichever host exists, and runs the two timed tasks. The duty
        /// flag is checked only at the top, so a pass that has begun always finishes.
        /// </summary>
        private static void MainLoop()
        {
            Log.Info($"Main loop started. Press {Config.ToggleKey} in your vehicle to open the MDT.");
            // Starting the timer here puts the first heartbeat 30 seconds after the loop starts
            // rather than at once.
            _lastHeartbeatMs = Environment.TickCount;
            while (_onDuty)
            {
                GameFiber.Yield();
                PollHotkeys();
                PollPullover();
                _canvas?.Tick();
                _htmlHost?.Tick();
                Heartbeat();
                RefreshOfficerNameCache();
            }
            Log.Info("Main loop exited.");
        }

        /// <summary>
        /// Starts at 0, so the first RefreshOfficerNameCache call normally refreshes straight away.
        /// </summary>
        private static int _lastOfficerNameRefreshMs;
        private const int OfficerRefreshIntervalMs = 2000;

        // Refreshes the cached officer name every ~2 000 ms from the game
        // thread so the bridge can read a snapshot.
        private static void RefreshOfficerNameCache()
        {
            int now = Environment.TickCount;
            // Example: with the last refresh at 5 000 ms, a call at 6 500 ms gives 1 500 < 2 000
            // and returns, while a call at 7 000 ms refreshes.
            if (now - _lastOfficerNameRefreshMs < OfficerRefreshIntervalMs) return;
            _lastOfficerNameRefreshMs = now;
            try { BridgeApi.RefreshOfficerNameFromGameThread(); }
            catch (Exception ex) { Log.Warn("RefreshOfficerNameCache threw — " + ex.Message); }
        }

        // Pull-over edge detection — captures the stopped vehicle once per stop.
        private static bool _wasPullingOver;

        /// <summary>
        /// Captures only on the false-to-true transition of IsPlayerPerformingPullover, so each
        /// stop is snapshotted once however many passes it lasts. If the query throws, the previous
        /// state is kept and the edge can still fire on a later pass.
        /// </summary>
        private static void PollPullover()
        {
            try
            {
                bool nowPulling = Functions.IsPlayerPerformingPullover();
                if (nowPulling && !_wasPullingOver)
                {
                    CapturePulloverVehicle();
                }
                _wasPullingOver = nowPulling;
            }
            catch (Exception ex) { Log.Warn("PollPullover failed: " + ex.Message); }
        }

        private static void CapturePulloverVehicle()
        {
            try
            {
                // With no current pullover handle, or a suspect that no longer exists, nothing is
                // stored.
                LHandle h = Functions.GetCurrentPullover();
                if (h == null) return;
                Ped suspect = Functions.GetPulloverSuspect(h);
                if (suspect == null || !suspect.Exists()) return;
                // Prefers the vehicle the suspect is sitting in and falls back to LastVehicle if
                // they have already left it; each getter is wrapped because it can throw on a ped
                // in a bad state.
                Vehicle v = null;
                try { v = suspect.CurrentVehicle; } catch { }
                if (v == null || !v.Exists())
                {
                    try { v = suspect.LastVehicle; } catch { }
                }
                if (v == null || !v.Exists()) return;

                // The snapshot is tagged "Traffic Stop" as its contact type before it is added to
                // VehiclesStore.
                var record = VehicleRecord.SnapshotFrom(v, contactType: "Traffic Stop");
                VehiclesStore.Add(record);
                Log.Info($"Pullover started — vehicle captured: plate={record.Plate}, owner={record.OwnerName ?? "?"}");

                // Hand the vehicle record and the suspect's persona name to
                // the STP bridge.
                string personaName = null;
                try
                {
                    var persona = Functions.GetPersonaForPed(suspect);
                    if (persona != null) personaName = persona.FullName;
                }
                catch { /* persona may be unattached to the ped */ }
                // personaName stays null when the ped has no persona or the lookup threw; the
                // bridge still receives the vehicle record.
                EltaRen.Integration.StopThePedBridge.CaptureVehicleOwner(record, personaName);
            }
            catch (Exception ex) { Log.Warn("CapturePulloverVehicle failed: " + ex.Message); }
        }

        /// <summary>
        /// At most every 30 000 ms, logs a diagnostic line: the toggle key's virtual-key code, its
        /// scan code, the current keyboard layout, the code that scan maps back to, and which UI
        /// host exists. A round trip that does not return the original code shows up directly in
        /// the log.
        /// </summary>
        private static void Heartbeat()
        {
            int now = Environment.TickCount;
            if (now - _lastHeartbeatMs < 30000) return;
            _lastHeartbeatMs = now;

            int vk = (int)Config.ToggleKey;
            // Map type 0: virtual-key code to scan code.
            uint scan = MapVirtualKey((uint)vk, 0u);
            IntPtr layout = GetKeyboardLayout(0u);
            // Map type 1: scan code back to virtual-key code, as a check on the layout mapping.
            uint backToVk = MapVirtualKey(scan, 1u);
            Log.Info($"Heartbeat: main loop alive, polling {Config.ToggleKey} (VK=0x{vk:X2}, "
                + $"scan=0x{scan:X2}, layout=0x{layout.ToInt64():X8}, vsc→vk=0x{backToVk:X2}). "
                + "Active UI = " + (_htmlHost != null ? "Html" : _canvas != null ? "Canvas" : "none") + ".");
        }

        /// <summary>
        /// Only the HTML host supports dragging; in canvas mode, or with no host, this does
        /// nothing.
        /// </summary>
        internal static void BeginWindowDrag()
        {
            try { _htmlHost?.BeginWindowDrag(); }
            catch (Exception ex) { Log.Warn("Main.BeginWindowDrag: " + ex.Message); }
        }

        /// <summary>
        /// Shorthand for a laptop-mode toggle; it goes through the same cooldown as every other
        /// source.
        /// </summary>
        internal static void TriggerToggle(string source)
        {
            TriggerToggle(source, tabletMode: false);
        }

        /// <summary>
        /// RPH console command: tears down the HTML host and rebuilds it.
        /// </summary>
        [ConsoleCommand("Tear down + rebuild the EltaRen host. Use when the MDT shows a blank panel or stops responding mid-session, instead of restarting LSPDFR.")]
        public static void ReloadEltaRen()
        {
            if (Config.UiMode != UiMode.Html)
            {
                Log.Info($"ReloadMdtHost: UI backend is {Config.UiMode}, not Html — rescue reload skipped.");
                try { Rage.Game.DisplayNotification("~y~EltaRen~s~~n~Rescue reload only supported in HTML mode."); }
                catch { /* best-effort */ }
                return;
            }

            Log.Warn("ReloadEltaRen: rescue reload requested via RPH console command. Tearing down HTML host + rebuilding.");
            try { Rage.Game.DisplayNotification("~y~EltaRen~s~~n~Rescue reload in progress…"); }
            catch { /* best-effort */ }

            // Stop the tablet animator before the host is rebuilt.
            try { TabletAnimation.Stop(); }
            catch (Exception animEx) { Log.Warn("ReloadMdtHost: TabletAnimation.Stop threw — " + animEx.Message); }
            // Tablet mode is reset so the rebuilt host opens in laptop mode.
            try { BridgeApi.SetTabletMode(false); } catch { /* bridge may be mid-shutdown */ }
            try { ElsScrollLockGate.ForceRelease(); } catch { /* best-effort scroll-lock release */ }

            try { _htmlHost?.Shutdown(); }
            catch (Exception shutdownEx) { Log.Warn("ReloadMdtHost: _htmlHost.Shutdown threw — " + shutdownEx.Message); }
            _htmlHost = null;

            // Rebuild from scratch.
            try
            {
                // Assigned before Initialize, so a throw inside Initialize leaves a half-built
                // object here until the catch clears it.
                _htmlHost = new MdtHtmlHost();
                _htmlHost.Initialize();
                Log.Info("ReloadMdtHost: rebuild complete. Press the toggle key to open the MDT.");
                try { Rage.Game.DisplayNotification("~g~EltaRen~s~~n~Rescue reload complete. Press your toggle key."); }
                catch { /* best-effort */ }
            }
            catch (Exception reinitEx)
            {
                Log.Error("ReloadMdtHost: rebuild FAILED.", reinitEx);
                // Clearing the field keeps MainLoop from ticking, and TriggerToggle from toggling,
                // a host whose Initialize threw.
                _htmlHost = null;
                try { Rage.Game.DisplayNotification("~r~EltaRen~s~~n~Rescue reload failed — see RagePluginHook.log."); }
                catch { /* best-effort */ }
            }
        }

        /// <summary>
        /// Four cases once past the cooldown. Open with a different mode: switch modes and return
        /// without closing. Closed and tablet requested: set tablet mode, start the animation, then
        /// open. Closed and laptop: clear tablet mode, then open. Open in the same mode: stop the
        /// animation, clear tablet mode, then close. For example, with the MDT open as a tablet, a
        /// plain-key toggle switches to laptop instead of closing.
        /// </summary>
        internal static void TriggerToggle(string source, bool tabletMode)
        {
            // Shared throttle for every toggle source.
            lock (_toggleLock)
            {
                int now = Environment.TickCount;
                // Only the timestamp check sits inside the lock; the open/close work below runs
                // outside it.
                if (now - _lastToggleMs < ToggleKeyCooldownMs) return;
                _lastToggleMs = now;
            }
            // Captured before the host is toggled; the composition-input step below also uses it
            // to tell opening from closing.
            bool wasOpen = (_htmlHost != null && _htmlHost.IsOpen) || (_canvas != null && _canvas.IsOpen);
            // With Config.TabletEnabled off, every request is treated as laptop mode, whatever the
            // modifier key says.
            bool wantTablet = tabletMode && Config.TabletEnabled;
            bool currentlyTablet = BridgeApi.TabletMode;
            Log.Info($"{Config.ToggleKey} → toggle ({source}, tabletMode={tabletMode}, wasOpen={wasOpen}, currentlyTablet={currentlyTablet}).");

            // Mode SWITCH while open: swap between laptop and tablet without
            // closing the overlay.
            if (wasOpen && wantTablet != currentlyTablet)
            {
                Log.Info($"Mode switch: tablet {currentlyTablet} → {wantTablet}. Overlay stays open.");
                BridgeApi.SetTabletMode(wantTablet);
                if (wantTablet) TabletAnimation.Start();
                else TabletAnimation.Stop();
                return;
            }

            if (!wasOpen && wantTablet)
            {
                // Mode set before opening.
                BridgeApi.SetTabletMode(true);
                TabletAnimation.Start();
            }
            else if (!wasOpen)
            {
                BridgeApi.SetTabletMode(false);
            }
            else
            {
                // Closing — stop any animator in flight and reset the mode.
                TabletAnimation.Stop();
                BridgeApi.SetTabletMode(false);
            }

            // The HTML host is preferred; with neither host built, the mode changes above still
            // take effect but nothing opens.
            if (_htmlHost != null) _htmlHost.Toggle();
            else _canvas?.Toggle();

            // Composition host input toggle: enable input on open, disable on close.
            try
            {
                // Input mode is enabled when this call opens the MDT and disabled when it closes
                // it, and only if the composition host reports ready.
                if (_compositionHost != null && _compositionHost.IsReady)
                {
                    if (!wasOpen) _compositionHost.EnableInputMode();
                    else _compositionHost.DisableInputMode();
                }
            }
            catch (Exception compToggleEx)
            {
                Log.Warn("TriggerToggle: composition input toggle threw — " + compToggleEx.Message);
            }
        }

        /// <summary>
        /// Called once per main-loop pass. Edge state is updated before the gates are checked, so a
        /// press dropped by a gate is not retried while the key stays held. Any exception is logged
        /// and the next pass polls again.
        /// </summary>
        private static void PollHotkeys()
        {
            try
            {
                bool down = (GetAsyncKeyState((int)Config.ToggleKey) & 0x8000) != 0;
                bool toggleEdge = down && !_wasToggleKeyDown;
                _wasToggleKeyDown = down;

                if (toggleEdge)
                {
                    // Gates: the toggle only fires while GTA or our overlay is
                    // in the foreground, and never while typing in an MDT input.
                    bool modifierDown = (GetAsyncKeyState((int)Config.TabletModifierKey) & 0x8000) != 0;
                    bool wantTablet = modifierDown && Config.TabletEnabled;
                    // With no HTML host (canvas mode) the foreground gate always passes.
                    bool foregroundOk = _htmlHost == null || _htmlHost.IsForegroundOurs;
                    // Stored inverted: focusOk is true when no MDT text input has focus.
                    bool focusOk = !BridgeApi.IsInputFocused;
                    Log.Info($"{Config.ToggleKey} edge detected: modifier={modifierDown}, tablet={wantTablet}, "
                        + $"gate.foreground={foregroundOk}, gate.inputFocused={!focusOk}");
                    if (!foregroundOk)
                    {
                        Log.Info($"{Config.ToggleKey} dropped — GTA/overlay not foreground (alt-tab gate).");
                    }
                    else if (!focusOk)
                    {
                        Log.Info($"{Config.ToggleKey} suppressed — typing in MDT input.");
                    }
                    else
                    {
                        TriggerToggle("GameFiber", tabletMode: wantTablet);
                    }
                }

                // Citation hand-off key, only while a citation prop is active.
                if (CitationProp.HasActiveProp)
                {
                    bool handDown = (GetAsyncKeyState((int)Config.CitationHandKey) & 0x8000) != 0;
                    bool handEdge = handDown && !_wasHandKeyDown;
                    _wasHandKeyDown = handDown;
                    if (handEdge)
                    {
                        Log.Info($"Citation hand-off key ({Config.CitationHandKey}) pressed.");
                        CitationProp.TryHandOver();
                    }
                }
                else
                {
                    _wasHandKeyDown = false;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error polling hotkeys.", ex);
            }
        }

        /// <summary>
        /// Only logs: a thread, a name and, when the object is an Exception, its stack. A
        /// non-Exception object leaves the type and message empty. The handler cannot stop
        /// termination, so the terminating flag is logged for context.
        /// </summary>
        private static void OnAppDomainUnhandled(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                var ex = e.ExceptionObject as Exception;
                string tid = Thread.CurrentThread.ManagedThreadId.ToString();
                string name = Thread.CurrentThread.Name ?? "(unnamed)";
                Log.Error($"!! UnhandledException (terminating={e.IsTerminating}) on thread {tid}/{name}: {ex?.GetType().Name}: {ex?.Message}");
                if (ex != null) Log.Error("Stack: " + ex.ToString());
            }
            catch { /* never throw from the AppDomain handler */ }
        }

        // ------------------------------------------------------------
        // Per-phase wrapper used by OnOnDutyStateChangedHandler so a
        // single Start() throw can't take down its siblings.
        // ------------------------------------------------------------
        private static void TryPhase(string phaseLabel, Action phase)
        {
            // Runs the phase synchronously on the calling thread; success logs a tick and failure
            // logs a warning with the exception type and message, so the caller always continues
            // to its next phase.
            try
            {
                phase();
                Log.Info("OnDuty:   ✓ " + phaseLabel);
            }
            catch (Exception ex)
            {
                Log.Warn("OnDuty:   ✗ " + phaseLabel + " threw — "
                    + ex.GetType().Name + ": " + ex.Message
                    + ". Continuing with the rest of the chain.");
            }
        }

        /// <summary>
        /// Logs every unobserved task exception with an owner tag and then marks it observed, so
        /// the runtime does not escalate it. The tag depends only on whether the full exception
        /// text, which includes inner exceptions, contains "EltaRen."; for example, a frame in
        /// EltaRen.Chat.ChatService gives [EltaRen].
        /// </summary>
        private static void OnTaskUnobserved(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // Marks unobserved task exceptions as observed so they can't tear
            // down the host process. Stacks without any EltaRen.* frame are
            // tagged as coming from another plugin.
            try
            {
                // An empty string stands in for a null exception, which classifies the stack as
                // having no EltaRen frame.
                string stackText = e.Exception?.ToString() ?? "";
                // A plain substring test, matched case-sensitively, over the whole text.
                bool hasNexusFrame = stackText.Contains("EltaRen.");
                string ownerTag = hasNexusFrame ? "[EltaRen]" : "[third-party plugin]";
                Log.Error($"!! UnobservedTaskException {ownerTag}: {e.Exception?.GetType().Name}: {e.Exception?.Message}");
                if (!hasNexusFrame)
                {
                    Log.Error("    ↑ stack contains no EltaRen.* frames — likely another LSPDFR plugin");
                    Log.Error("      (NPCAI / NPCI / STP / PR / UB / etc). We caught it defensively to");
                    Log.Error("      keep the finalizer from killing the game; this is NOT a EltaRen bug.");
                }
                // The stack line is skipped when the exception is null, since stackText is then
                // empty.
                if (e.Exception != null) Log.Error("Stack: " + stackText);
                // Runs only if logging above did not throw, because the surrounding catch swallows
                // everything.
                e.SetObserved();
            }
            catch { /* swallow — must never throw from a finalizer-thread callback */ }
        }
    }
}
