using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using LSPD_First_Response.Mod.API;

namespace NexusDispatch.ExternalFunctions
{
    // CalloutInterface's plugin API (Functions.SendMessage) appends a note line
    // to the currently-active CI incident in the player's CAD. We expose it so
    // Nexus can write call notes automatically.
    //
    // CalloutInterface has shipped its Functions type under two names:
    //   • namespace CalloutInterface.API , assembly CalloutInterface
    //   • namespace CalloutInterfaceAPI  , assembly CalloutInterfaceAPI
    //
    // We locate it via reflection so a missing plugin degrades to a no-op
    // bridge instead of crashing Nexus.
    internal static class CalloutInterfaceBridge
    {
        // Candidate (assembly-name, fully-qualified-type) pairs to try, in order.
        // Add a new row here if a future CI release moves these APIs again.
        private static readonly (string asm, string type)[] CandidateLocations =
        {
            ("CalloutInterface",     "CalloutInterface.API.Functions"),
            ("CalloutInterfaceAPI",  "CalloutInterfaceAPI.Functions"),
        };

        private static MethodInfo _sendMessage;
        private static MethodInfo _getFromHandle;

        // ---- Ad-hoc incident creation ----
        // The note-append path through SendMessage only works if an incident is
        // already active. For officer-initiated events no CI incident exists yet,
        // so we create one via reflection into the internal
        // CalloutInterface.CalloutInterface class.
        private static PropertyInfo _calloutInterfaceInstanceProp; // .CalloutInterface.CalloutInterface.Instance
        private static FieldInfo    _terminalField;                // .terminal (internal field)
        private static PropertyInfo _incidentViewControllerProp;   // .IncidentViewController
        private static MethodInfo   _createIncidentMethod;         // .CreateIncident(parent, attribute, status)
        private static PropertyInfo _modelProp;                    // .Model on ViewController
        private static PropertyInfo _itemsProp;                    // .Items on TerminalModel
        private static MethodInfo   _addMessageMethod;             // .AddMessage(string) on Incident
        private static MethodInfo   _closeMethod;                  // .Close() on Incident
        private static PropertyInfo _friendlyNameProp;             // .FriendlyName on Incident (used to find it post-create)
        private static PropertyInfo _statusProp;                   // .Status on Incident

        private static Type _incidentStatusEnumType;               // CalloutInterface.Incident+IncidentStatus

        // Tracks the currently-active CI incident we opened. We only ever open
        // one at a time — a second open request during an open incident is
        // skipped and notes attach to the existing one. Lock-protected
        // because notes can come off non-fiber threads.
        private static readonly object _adHocLock = new object();
        private static object _activeAdHocIncident;
        private static string _activeAdHocName;

        // ---- Terminal auto-pulse ----
        // CalloutInterface keeps the in-game terminal hidden in many situations,
        // so notes we append may not be visible to the player. We briefly set
        // Config.MDTToggledOn=true + MDTOnlyInVehicle=false after each note so
        // the panel renders, then restore the original values.
        private static object _mdtToggledOnSetting;
        private static object _mdtOnlyInVehicleSetting;
        private static MethodInfo _settingSetValue;        // SettingBool .SetValue(object)
        private static MethodInfo _settingGetValue;        // SettingBool .GetValue()

        private static readonly object _pulseLock = new object();
        private static bool _pulseFiberRunning;
        private static DateTime _pulseUntilUtc = DateTime.MinValue;
        private static object _origToggledOn;
        private static object _origOnlyInVehicle;
        private const int PulseSeconds = 3;

        private static bool _resolved;

        // ---- Pending-note fallback ----
        // A note that arrives with no incident to attach to is stashed and
        // drained into the next ad-hoc incident that opens.
        // - Stale: drop anything older than 10s.
        // - Last write wins: a fresher post replaces the older pending line
        //   rather than queueing.
        private const int PendingNoteFreshSeconds = 10;
        private static string _pendingNoteText;
        private static DateTime _pendingNoteUtc;

        // State-transition signal for PulloverEndMonitor. The pullover state is
        // game-thread only, so the read is marshaled through GameThread.Post; the
        // sequence number tells the monitor whether a fresh read has landed since
        // its last check.
        private static volatile bool _pulloverSnapActive = true;
        private static long _pulloverSnapSeq;

        // PursuitEndMonitor mirrors the pullover snapshot pattern.
        private static volatile bool _pursuitSnapActive;
        private static long _pursuitSnapSeq;

        public static bool IsAvailable
        {
            // Both halves are needed: SendMessage needs the Callout object that
            // GetCalloutFromHandle produces.
            get { return _sendMessage != null && _getFromHandle != null; }
        }

        public static bool CanCreateAdHoc
        {
            // Close, FriendlyName and Status are not required here, so ad-hoc opening can be
            // enabled while those stay null.
            get { return _createIncidentMethod != null && _addMessageMethod != null; }
        }

        public static bool HasActiveAdHoc
        {
            get
            {
                lock (_adHocLock)
                {
                    return _activeAdHocIncident != null;
                }
            }
        }

        private static void Info(string message) => Util.Logging.Info(message, "CalloutInterfaceBridge", null);
        private static void Debug(string message) => Util.Logging.Debug(message, "CalloutInterfaceBridge", null);
        private static void Warning(string message) => Util.Logging.Warning(message, "CalloutInterfaceBridge", null);
        private static void Error(string message, Exception e) => Util.Logging.Error(message, "CalloutInterfaceBridge", e);

        // Runs once per session; later calls are no-ops.
        public static void Resolve()
        {
            // The flag is set before any lookup, so a failed or throwing resolve is not retried
            // later in the session.
            if (_resolved) return;
            _resolved = true;
            try
            {
                var plugins = Functions.GetAllUserPlugins();
                foreach (var (asmName, typeName) in CandidateLocations)
                {
                    // Assembly names are compared case-insensitively, while the type name below
                    // must match exactly.
                    var asm = plugins.FirstOrDefault(a => a.GetName().Name.Equals(asmName, StringComparison.OrdinalIgnoreCase));
                    if (asm == null) continue;

                    var fnType = asm.GetType(typeName, throwOnError: false, ignoreCase: false);
                    if (fnType == null) continue;

                    // The first candidate that binds wins, and only that assembly is searched for
                    // the ad-hoc and pulse members.
                    if (TryBindFunctions(fnType))
                    {
                        Info($"CalloutInterface SendMessage bridge ready: {fnType.FullName}");
                        // Ad-hoc and pulse binding only run after SendMessage is bound, so with no
                        // SendMessage binding CanCreateAdHoc stays false.
                        TryBindAdHocChain(fnType.Assembly);
                        Info(CanCreateAdHoc
                            ? $"CalloutInterface ad-hoc incident chain bound — traffic stops can open a CI incident"
                            : $"CalloutInterface ad-hoc chain NOT bound — traffic-stop incident creation disabled");
                        TryBindTerminalPulse(fnType.Assembly);
                        Info(_settingSetValue != null
                            ? $"CalloutInterface terminal-pulse bound — panel auto-shows for {PulseSeconds}s after each note (on-foot too)"
                            : $"CalloutInterface terminal-pulse NOT bound — panel won't auto-show");
                        return;
                    }
                }
                Info("CalloutInterface not loaded — note + ad-hoc systems disabled");
            }
            catch (Exception e)
            {
                Error($"Resolve() threw: {e.Message}", e);
            }
        }

        private static bool TryBindFunctions(Type type)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly;

            // Candidate SendMessage overloads: (Callout, string) — keep first.
            var sendCandidates = type.GetMethods(flags)
                .Where(m => m.Name == "SendMessage"
                            && m.GetParameters().Length == 2
                            && m.GetParameters()[1].ParameterType == typeof(string))
                .ToList();

            if (sendCandidates.Count == 0)
                return false;

            // When several overloads match, only the first is used, and its first parameter type
            // becomes the Callout type that GetCalloutFromHandle must return.
            var send = sendCandidates[0];
            var calloutType = send.GetParameters()[0].ParameterType;

            // GetCalloutFromHandle(LHandle) returning that same Callout type.
            var fromHandle = type.GetMethods(flags)
                .FirstOrDefault(m => m.Name == "GetCalloutFromHandle"
                                     && m.GetParameters().Length == 1
                                     && m.GetParameters()[0].ParameterType == typeof(LHandle)
                                     && m.ReturnType == calloutType);

            if (fromHandle == null)
                return false;

            // Both fields are assigned together, so IsAvailable is never true with only one of
            // them bound.
            _sendMessage = send;
            _getFromHandle = fromHandle;
            return true;
        }

        // ---- Ad-hoc incident chain ----
        //
        // The internal class is `CalloutInterface.CalloutInterface` in the same
        // assembly as the Functions API. Each reflection step is null-checked so
        // a layout change degrades to "ad-hoc disabled, note-append still works"
        // rather than a hard crash.
        private static void TryBindAdHocChain(Assembly ciAssembly)
        {
            try
            {
                var ciType = ciAssembly.GetType("CalloutInterface.CalloutInterface", throwOnError: false, ignoreCase: false);
                if (ciType == null)
                {
                    Debug("CalloutInterface internal class not found");
                    return;
                }

                _calloutInterfaceInstanceProp = ciType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                if (_calloutInterfaceInstanceProp == null)
                {
                    Debug("Instance property not found");
                    return;
                }

                _terminalField = ciType.GetField("terminal", BindingFlags.NonPublic | BindingFlags.Instance);
                if (_terminalField == null)
                {
                    Debug("terminal field not found");
                    return;
                }

                // IncidentViewController is looked up on the terminal field's
                // declared type so we don't need a second GetType call.
                var terminalType = _terminalField.FieldType;
                _incidentViewControllerProp = terminalType.GetProperty("IncidentViewController", BindingFlags.Public | BindingFlags.Instance);
                if (_incidentViewControllerProp == null)
                {
                    Debug("IncidentViewController property not found");
                    return;
                }

                var viewControllerType = _incidentViewControllerProp.PropertyType;
                _createIncidentMethod = viewControllerType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == "CreateIncident" && m.GetParameters().Length == 3);
                if (_createIncidentMethod == null)
                {
                    Debug("CreateIncident not found");
                    return;
                }

                var createParams = _createIncidentMethod.GetParameters();
                // The third CreateIncident parameter's type is taken as the status enum that
                // ResolveStatusValue parses names against.
                _incidentStatusEnumType = createParams[2].ParameterType; // IncidentStatus

                // Walk up the inheritance chain to find Model
                Type t = viewControllerType;
                while (t != null && _modelProp == null)
                {
                    // DeclaredOnly checks each level on its own, so the most-derived declaration
                    // of Model wins and duplicate names on a base type can't make GetProperty
                    // throw.
                    _modelProp = t.GetProperty("Model", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                    t = t.BaseType;
                }
                if (_modelProp == null)
                {
                    Debug("Model property not found");
                    return;
                }

                // Items lives on the model — same walk pattern
                var modelType = _modelProp.PropertyType;
                t = modelType;
                while (t != null && _itemsProp == null)
                {
                    // The same most-derived-first walk is used for Items on the model type.
                    _itemsProp = t.GetProperty("Items", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                    t = t.BaseType;
                }
                if (_itemsProp == null)
                {
                    Debug("Items property not found");
                    return;
                }

                // Items is a generic collection of Incident; take the element
                // type from the property type's generic arguments.
                var incidentType = ResolveItemsElementType(_itemsProp.PropertyType);
                if (incidentType == null)
                {
                    Debug("Could not determine Incident type from Items");
                    return;
                }

                // AddMessage must take exactly one string, and Close must take no arguments; other
                // overloads are ignored.
                _addMessageMethod = incidentType.GetMethod("AddMessage", BindingFlags.Public | BindingFlags.Instance, null,
                    new[] { typeof(string) }, null);
                _closeMethod = incidentType.GetMethod("Close", BindingFlags.Public | BindingFlags.Instance, null,
                    Type.EmptyTypes, null);
                _friendlyNameProp = incidentType.GetProperty("FriendlyName", BindingFlags.Public | BindingFlags.Instance);
                _statusProp = incidentType.GetProperty("Status", BindingFlags.Public | BindingFlags.Instance);
            }
            catch (Exception e)
            {
                Warning($"TryBindAdHocChain threw: {e.Message}");
            }
        }

        // ---- Terminal auto-pulse binding ----
        // Grab the SettingBool objects behind Config.MDTToggledOn and
        // Config.MDTOnlyInVehicle, plus their GetValue/SetValue methods, so
        // PulseShowTerminal can flip and restore them.
        private static void TryBindTerminalPulse(Assembly ciAssembly)
        {
            try
            {
                var configType = ciAssembly.GetType("CalloutInterface.Config", throwOnError: false, ignoreCase: false);
                if (configType == null)
                {
                    Debug("CalloutInterface.Config not found");
                    return;
                }

                var instProp = configType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                if (instProp == null)
                {
                    Debug("Config.Instance property not found");
                    return;
                }

                object instance = instProp.GetValue(null);
                if (instance == null)
                {
                    Debug("Config.Instance returned null");
                    return;
                }

                // Both settings are public instance fields on Config.
                var onField = configType.GetField("MDTToggledOn", BindingFlags.Public | BindingFlags.Instance);
                var vehField = configType.GetField("MDTOnlyInVehicle", BindingFlags.Public | BindingFlags.Instance);
                if (onField == null || vehField == null)
                {
                    Debug("MDTToggledOn / MDTOnlyInVehicle field(s) not found");
                    return;
                }

                _mdtToggledOnSetting = onField.GetValue(instance);
                _mdtOnlyInVehicleSetting = vehField.GetValue(instance);
                if (_mdtToggledOnSetting == null || _mdtOnlyInVehicleSetting == null)
                {
                    Debug("Config SettingBool instances were null");
                    return;
                }

                // SetValue/GetValue are taken off the setting's runtime type.
                var sbType = _mdtToggledOnSetting.GetType();
                _settingSetValue = sbType.GetMethod("SetValue", BindingFlags.Public | BindingFlags.Instance, null,
                    new[] { typeof(object) }, null);
                _settingGetValue = sbType.GetMethod("GetValue", BindingFlags.Public | BindingFlags.Instance, null,
                    Type.EmptyTypes, null);

                if (_settingSetValue == null || _settingGetValue == null)
                {
                    Debug("SettingBool SetValue/GetValue methods not found");
                    // Disable the pulse path so PulseShowTerminal no-ops
                    _settingSetValue = null;
                    _settingGetValue = null;
                    _mdtToggledOnSetting = null;
                    _mdtOnlyInVehicleSetting = null;
                    return;
                }
            }
            catch (Exception e)
            {
                Warning($"TryBindTerminalPulse threw: {e.Message}");
            }
        }

        // Pulse the CalloutInterface terminal panel visible for PulseSeconds so
        // the update we're appending shows up: set MDTToggledOn=true +
        // MDTOnlyInVehicle=false, wait on a separate GameFiber, then restore.
        private static void PulseShowTerminal()
        {
            if (_settingSetValue == null)
                return;

            // Single-flight gate: if a pulse is already in progress, just extend
            // its deadline so the panel stays visible a bit longer; don't start
            // a second fiber.
            lock (_pulseLock)
            {
                // The deadline moves forward on every call, even while a pulse is running. Notes
                // at t=0s and t=2s keep the panel up until about t=5s.
                _pulseUntilUtc = DateTime.UtcNow.AddSeconds(PulseSeconds);
                if (_pulseFiberRunning)
                    return;

                _pulseFiberRunning = true;
                try
                {
                    // The original values are captured only when a new pulse starts. An extended
                    // pulse never reads back the forced true/false values, so the restore returns
                    // to the pre-pulse state.
                    _origToggledOn = _settingGetValue.Invoke(_mdtToggledOnSetting, null);
                    _origOnlyInVehicle = _settingGetValue.Invoke(_mdtOnlyInVehicleSetting, null);

                    _settingSetValue.Invoke(_mdtToggledOnSetting, new object[] { true });
                    _settingSetValue.Invoke(_mdtOnlyInVehicleSetting, new object[] { false });
                }
                catch (Exception e)
                {
                    Warning($"PulseShowTerminal init failed: {e.Message}");
                    // If capturing or forcing fails, the running flag is cleared so a later note
                    // can try again, and no fiber is started to restore anything.
                    _pulseFiberRunning = false;
                    return;
                }
            }

            // The wait fiber is started outside the lock, so only the flag set above keeps a
            // second caller from starting another one.
            Rage.GameFiber.StartNew(delegate
            {
                try
                {
                    do
                    {
                        DateTime until;
                        // The deadline is re-read on every pass, so extensions made by later notes
                        // are picked up. Polling every 200 ms means the restore can run up to
                        // about 200 ms late.
                        lock (_pulseLock) { until = _pulseUntilUtc; }

                        if (DateTime.UtcNow >= until)
                            break;

                        Rage.GameFiber.Sleep(200);
                    } while (true);
                }
                finally
                {
                    // The restore and clearing the flag happen under the same lock as the start,
                    // so a new pulse cannot capture values while this one is putting the old ones
                    // back.
                    lock (_pulseLock)
                    {
                        try
                        {
                            _settingSetValue.Invoke(_mdtToggledOnSetting, new object[] { _origToggledOn });
                            _settingSetValue.Invoke(_mdtOnlyInVehicleSetting, new object[] { _origOnlyInVehicle });
                        }
                        catch (Exception e)
                        {
                            Warning($"PulseShowTerminal restore failed: {e.Message}");
                        }
                        _pulseFiberRunning = false;
                    }
                }
            }, "nexus-ci-terminal-pulse");
        }

        // Items is a closed generic collection; pull GenericArguments[0] off
        // it. If the property type isn't generic, walk the interface list for
        // IEnumerable<T>.
        private static Type ResolveItemsElementType(Type itemsType)
        {
            // For a closed generic type such as List<Incident>, the first generic argument is
            // taken as the element type.
            if (itemsType.IsGenericType)
            {
                var args = itemsType.GetGenericArguments();
                if (args.Length > 0) return args[0];
            }
            foreach (var iface in itemsType.GetInterfaces())
            {
                // Only the first IEnumerable<T> in interface order is used.
                if (iface.IsGenericType
                    && iface.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IEnumerable<>))
                {
                    return iface.GetGenericArguments()[0];
                }
            }
            return null;
        }

        // ---- Public API ----

        // Append a note to the current CalloutInterface incident. Resolution order:
        //   1. If an ad-hoc CI incident is already running for us, AddMessage on it directly
        //   2. Else call SendMessage on the current callout; with no current callout
        //      the note is stashed for the next ad-hoc incident
        // Returns false if the bridge isn't available at all.
        //
        // The actual work is marshaled onto the game fiber.
        public static bool TryAppendNote(string text)
        {
            // Blank or whitespace-only notes are rejected here, before any fiber hop.
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Bridge must be reachable in some form — direct SendMessage or ad-hoc create.
            // Otherwise the note can never land, so skip the fiber hop.
            if (!IsAvailable && !CanCreateAdHoc)
                return false;

            // The note is captured in the closure, and all CI access happens later on the game
            // thread.
            Util.GameThread.Post(() => AppendNoteOnFiber(text));
            return true;
        }

        private static void AppendNoteOnFiber(string text)
        {
            // 1. Prefer attaching to an ad-hoc incident we already opened
            lock (_adHocLock)
            {
                // AddMessage runs while holding _adHocLock, so the incident cannot be cleared by
                // TryCloseActiveAdHoc in the middle of appending.
                if (_activeAdHocIncident != null && _addMessageMethod != null)
                {
                    try
                    {
                        _addMessageMethod.Invoke(_activeAdHocIncident, new object[] { text });
                        PulseShowTerminal();
                        Handlers.MdtStatusWriter.RecordNote(text);
                        return;
                    }
                    catch (Exception e)
                    {
                        // After a failed AddMessage, the note goes to the SendMessage path below
                        // rather than being lost.
                        Warning($"AddMessage on ad-hoc incident failed: {e.Message}");
                        // fall through to API path below
                    }
                }
            }

            // 2. Fall through to the SendMessage path
            if (_sendMessage == null || _getFromHandle == null)
            {
                // No direct API binding — stash for the next ad-hoc incident to drain.
                StashPendingNote(text);
                return;
            }

            try
            {
                var handle = Functions.GetCurrentCallout();
                // With no current callout, the note is kept for at most PendingNoteFreshSeconds,
                // waiting for an ad-hoc open.
                if (handle == null)
                {
                    StashPendingNote(text);
                    return;
                }

                var chi = _getFromHandle.Invoke(null, new object[] { handle });
                if (chi == null)
                {
                    StashPendingNote(text);
                    return;
                }

                _sendMessage.Invoke(null, new object[] { chi, text });
                PulseShowTerminal();
                // Only set CurrentCall here when we're NOT inside an ad-hoc
                // incident — opening the ad-hoc incident already set the right
                // status, and overwriting here would clobber it on every note.
                if (!HasActiveAdHoc)
                    Handlers.MdtStatusWriter.SetCurrentCall("On a callout");
                Handlers.MdtStatusWriter.RecordNote(text);
            }
            catch (System.Reflection.TargetInvocationException tie)
            {
                // Reflection wraps any exception SendMessage throws; surface the
                // inner exception so the real failure is debuggable.
                Warning($"CI SendMessage threw: {tie.InnerException?.Message ?? tie.Message}");
            }
            catch (Exception e)
            {
                Warning($"CI SendMessage failed: {e.Message}");
            }
        }

        // ---- Pending-note stash (ad-hoc fallback) ----
        // Store the latest note when there is no incident to carry it. Only the
        // latest is kept.
        private static void StashPendingNote(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            lock (_adHocLock)
            {
                _pendingNoteText = text;
                _pendingNoteUtc = DateTime.UtcNow;
            }
        }

        // Consume a pending note if it's fresh enough to be useful. Returns
        // null if either nothing is pending or the pending note aged out —
        // either way the pending slot is cleared, so a non-fresh note can't
        // ride along into a future ad-hoc incident.
        private static string TakeFreshPendingNote()
        {
            lock (_adHocLock)
            {
                var text = _pendingNoteText;
                // The slot is cleared before the age check, so a stale note is also discarded.
                _pendingNoteText = null;
                if (text == null) return null;
                // A note stashed at 12:00:00 and taken at 12:00:10 is returned, since 10 <= 10.
                // Taken at 12:00:11, it is dropped.
                return (DateTime.UtcNow - _pendingNoteUtc).TotalSeconds <= PendingNoteFreshSeconds
                    ? text
                    : null;
            }
        }

        // Open a CalloutInterface incident for the current traffic stop, post
        // the stopped vehicle's plate, and watch the pullover so the incident
        // closes when the stop ends.
        // Returns false if the chain isn't bound or the open failed.
        public static bool TryOpenTrafficStopIncident()
        {
            return OpenAdHocIncident(
                baseName:    "Traffic Stop",
                description: "Officer-initiated traffic stop",
                priority:    "Code 2",
                postOpen:    () => TryPostPlateForCurrentPullover(),
                monitor:     PulloverEndMonitor);
        }

        // Shared CI ad-hoc-incident open:
        // build name, open the incident, track it, set CurrentCall, attach a
        // fresh pending note, run postOpen, optionally start a state monitor.
        // Returns false if the ad-hoc chain isn't bound or the open failed;
        // returns true without opening if an incident is already active.
        private static bool OpenAdHocIncident(string baseName, string description, string priority,
                                              Action postOpen, ThreadStart monitor)
        {
            if (!CanCreateAdHoc)
            {
                Debug($"Ad-hoc chain not bound — skipping {baseName} incident open");
                return false;
            }
            lock (_adHocLock)
            {
                // Only one ad-hoc incident is tracked at a time. The check and the later
                // assignment are separate lock sections.
                if (_activeAdHocIncident != null)
                {
                    Debug($"Ad-hoc incident '{_activeAdHocName}' already active — skipping {baseName} open");
                    // Returning true here tells callers an incident already exists, even though
                    // nothing new was opened.
                    return true;
                }
            }

            try
            {
                var ciInstance = _calloutInterfaceInstanceProp.GetValue(null);
                if (ciInstance == null) { Warning("CalloutInterface.Instance was null"); return false; }

                var terminal = _terminalField.GetValue(ciInstance);
                if (terminal == null) { Warning("terminal field was null"); return false; }

                var viewController = _incidentViewControllerProp.GetValue(terminal);
                if (viewController == null) { Warning("IncidentViewController was null"); return false; }

                // Unique name so we can find the instance we just created in
                // Items. HHmmss keeps the incident row glanceable.
                var stamp = Util.GameClock.Now.ToString("HHmmss");
                var name = $"{baseName} {stamp}";

                var attr = new CalloutInterfaceAPI.CalloutInterfaceAttribute(
                    name,
                    LSPD_First_Response.Mod.Callouts.CalloutProbability.High,
                    description,
                    priority,
                    "");

                // Status: Accepted, falling back to Active.
                var statusValue = ResolveStatusValue("Accepted") ?? ResolveStatusValue("Active");

                // The parent argument is passed as null, so the incident is created without a
                // parent.
                _createIncidentMethod.Invoke(viewController, new object[] { /* parent */ null, attr, statusValue });

                // Fetch Items and find the incident we just registered by FriendlyName.
                var model = _modelProp.GetValue(viewController);
                var items = _itemsProp.GetValue(model) as System.Collections.IEnumerable;
                object instance = null;
                if (items != null)
                {
                    foreach (var inc in items)
                    {
                        if (inc == null) continue;
                        // If FriendlyName did not bind, friendly is always null, nothing matches,
                        // and the open returns false.
                        var friendly = _friendlyNameProp?.GetValue(inc) as string;
                        if (friendly == name) { instance = inc; break; }
                    }
                }

                if (instance == null)
                {
                    // In this case the incident exists in the terminal but is not tracked, so
                    // nothing here will close it.
                    Warning($"CreateIncident succeeded but couldn't find new Incident by FriendlyName='{name}'");
                    return false;
                }

                lock (_adHocLock)
                {
                    _activeAdHocIncident = instance;
                    _activeAdHocName = name;
                }
                // Status is set only after tracking, so a failed lookup never leaves a
                // current-call status behind.
                Handlers.MdtStatusWriter.SetCurrentCall(baseName);

                // Drain a fresh pending note into the incident BEFORE postOpen
                // runs, so the CAD list shows entries in chronological order.
                // postOpen may AddMessage after this point (e.g. the plate
                // readout), which naturally lands below the drained note.
                var pendingNote = TakeFreshPendingNote();
                if (pendingNote != null)
                {
                    // A failed drain only logs a message. The pending note is already consumed and
                    // is not re-stashed.
                    try { _addMessageMethod.Invoke(instance, new object[] { pendingNote }); }
                    catch (Exception pe) { Debug($"pending-note post failed: {pe.Message}"); }
                }

                try { postOpen?.Invoke(); }
                catch (Exception pe) { Debug($"{baseName} postOpen threw: {pe.Message}"); }

                if (monitor != null)
                    Rage.GameFiber.StartNew(monitor, $"nexus-adhoc-{baseName.ToLower().Replace(' ', '-')}-monitor");

                Info($"Opened ad-hoc CI incident '{name}'");
                return true;
            }
            catch (System.Reflection.TargetInvocationException tie)
            {
                // The inner exception carries the real error thrown inside CreateIncident or the
                // property getters.
                Warning($"Open ad-hoc {baseName} threw: {tie.InnerException?.Message ?? tie.Message}");
                return false;
            }
            catch (Exception e)
            {
                Warning($"Open ad-hoc {baseName} failed: {e.Message}");
                return false;
            }
        }

        // ---------- Pursuit ad-hoc incident ----------

        // Mirrors TryOpenTrafficStopIncident — same ad-hoc CI mechanism, distinct name
        // so the CAD reads "Pursuit" rather than "Traffic Stop".
        public static bool TryOpenPursuitIncident()
        {
            return OpenAdHocIncident(
                baseName:    "Pursuit",
                description: "Active pursuit",
                priority:    "Code 3",
                postOpen:    null,
                monitor:     PursuitEndMonitor);
        }

        // ---------- Subject stop ad-hoc incident ----------

        // Same ad-hoc mechanism, distinct name/description/priority so the CAD
        // reads "Subject Stop". No plate readout and no state monitor here.
        public static bool TryOpenSubjectStopIncident()
        {
            return OpenAdHocIncident(
                baseName:    "Subject Stop",
                description: "Officer out with a subject",
                priority:    "Code 2",
                postOpen:    null,
                monitor:     null);
        }

        // Game-thread hop: read the current pullover's vehicle plate and post
        // it on the active ad-hoc incident as "LICENSE PLATE: <plate>".
        private static void TryPostPlateForCurrentPullover()
        {
            // postOpen runs inside the open call, but the plate read is posted to the game thread,
            // so it lands after the drained pending note.
            Util.GameThread.Post(() =>
            {
                try
                {
                    var ph = Functions.GetCurrentPullover();
                    if (ph == null) return;

                    var suspect = Functions.GetPulloverSuspect(ph);
                    // Ped and Vehicle are compared with default before Exists, so neither call is
                    // made on an empty handle.
                    if (suspect == default(Rage.Ped) || !suspect.Exists()) return;

                    var car = suspect.CurrentVehicle;
                    if (car == default(Rage.Vehicle) || !car.Exists()) return;

                    var plate = car.LicensePlate;
                    if (string.IsNullOrEmpty(plate)) return;

                    object instance;
                    lock (_adHocLock)
                    {
                        instance = _activeAdHocIncident;
                    }
                    // The incident is re-read at post time, so a stop that closed in the meantime
                    // gets no plate line.
                    if (instance == null) return;

                    // AddMessage is called outside _adHocLock, so it can reach an incident that
                    // was closed just after it was read.
                    _addMessageMethod.Invoke(instance, new object[] { $"LICENSE PLATE: " + plate });
                }
                catch (Exception e)
                {
                    Debug($"plate auto-post failed: {e.Message}");
                }
            });
        }

        // ---------- Pursuit-end monitor ----------

        // Polls the pursuit state through GameThread.Post once a second. Posts
        // the suspect vehicles once the pursuit is seen running, closes the
        // incident when the pursuit ends, and gives up after 60s if no pursuit
        // ever registered.
        private static void PursuitEndMonitor()
        {
            try
            {
                // The 3 s delay plus the 60 s window below means a pursuit that never starts
                // closes the incident about 63 s after the open.
                Rage.GameFiber.Sleep(3000);

                bool seenOnFiber = false;
                var giveUpUtc = DateTime.UtcNow.AddSeconds(60);
                // The snapshot starts false and the sequence baseline is taken after it, so only
                // reads posted from this run can mark the pursuit as seen.
                _pursuitSnapActive = false;
                long lastSeq = Interlocked.Read(ref _pursuitSnapSeq);
                bool platesPosted = false;

                while (true)
                {
                    bool active;
                    lock (_adHocLock)
                    {
                        active = _activeAdHocIncident != null;
                    }
                    // If another path closed the incident, the monitor exits without calling
                    // TryCloseActiveAdHoc again.
                    if (!active) return;   // some other path closed the incident

                    Util.GameThread.Post(() =>
                    {
                        try
                        {
                            LSPD_First_Response.Mod.API.LHandle p;
                            try { p = Functions.GetActivePursuit(); }
                            catch { p = null; }

                            bool running = false;
                            if (p != null)
                            {
                                try { running = Functions.IsPursuitStillRunning(p); }
                                catch { running = false; }
                            }

                            // platesPosted is shared by every posted tick of this monitor run, so
                            // suspect vehicles are posted once, on the first running read.
                            if (running && !platesPosted)
                            {
                                platesPosted = true;
                                TryPostPursuitVehicles(p);
                            }

                            _pursuitSnapActive = running;
                            Interlocked.Increment(ref _pursuitSnapSeq);
                        }
                        catch (Exception e)
                        {
                            Warning($"PursuitEndMonitor game-thread tick threw: {e.Message}");
                        }
                    });

                    // The posted read may not have run yet, so this value can come from an earlier
                    // tick. gtAdvanced says whether any new read landed since the last loop.
                    bool nowActive = _pursuitSnapActive;
                    long newSeq = Interlocked.Read(ref _pursuitSnapSeq);
                    bool gtAdvanced = newSeq != lastSeq;
                    lastSeq = newSeq;

                    if (nowActive)
                    {
                        // The pursuit counts as seen only on a fresh read, not on the value left
                        // over from before.
                        if (gtAdvanced) seenOnFiber = true;
                    }
                    else
                    {
                        // Ending needs a fresh false after a seen true. A false that was never
                        // preceded by a true only leads to the 60 s give-up.
                        if (seenOnFiber && gtAdvanced) break;  // true→false observed
                        if (!seenOnFiber && DateTime.UtcNow > giveUpUtc)
                        {
                            Info("Pursuit never registered within 60s window — closing incident");
                            break;
                        }
                    }

                    Rage.GameFiber.Sleep(1000);
                }

                TryCloseActiveAdHoc();
            }
            catch (Exception e)
            {
                Warning($"PursuitEndMonitor threw: {e.Message}");
            }
        }

        // ---------- Suspect-vehicle posting ----------

        // Post the plate of every pursuit ped's current vehicle to the active
        // ad-hoc incident as "SUSPECT VEHICLE: <plate>", each plate once.
        private static void TryPostPursuitVehicles(LSPD_First_Response.Mod.API.LHandle pursuit)
        {
            try
            {
                var peds = Functions.GetPursuitPeds(pursuit);
                if (peds == null) return;

                // The set removes duplicate plates. Two peds in one car give a single "SUSPECT
                // VEHICLE" line.
                var plates = new HashSet<string>();
                foreach (var ped in peds)
                {
                    if (ped == default(Rage.Ped) || !ped.Exists()) continue;
                    var car = ped.CurrentVehicle;
                    if (car == default(Rage.Vehicle) || !car.Exists()) continue;

                    string plate = car.LicensePlate;
                    if (string.IsNullOrWhiteSpace(plate)) continue;
                    plates.Add(plate);
                }
                // If no ped is in an existing vehicle with a plate, nothing is posted and the flag
                // set by the caller stays true.
                if (plates.Count == 0) return;

                object instance;
                lock (_adHocLock)
                {
                    instance = _activeAdHocIncident;
                }
                if (instance == null) return;

                foreach (var plate in plates)
                {
                    // A throw partway through leaves earlier plates posted and skips the rest.
                    _addMessageMethod.Invoke(instance, new object[] { $"SUSPECT VEHICLE: " + plate });
                }
            }
            catch (Exception e)
            {
                Debug($"post-pursuit-vehicles failed: {e.Message}");
            }
        }

        // Watch Functions.IsPlayerPerformingPullover and close the CI incident
        // when the player's traffic stop ends. We wait a couple of seconds first
        // so the pullover has registered before we start checking.
        // The game-thread-bound read goes through GameThread.Post with a snapshot
        // sequence counter — see the comment on _pulloverSnapActive above.
        private static void PulloverEndMonitor()
        {
            try
            {
                // The 2 s wait lets the pullover register before the first read, so the stop is
                // not closed right after opening.
                Rage.GameFiber.Sleep(2000);

                // The snapshot starts true, so only a fresh false from a read posted by this loop
                // can end the stop.
                _pulloverSnapActive = true;
                long lastSeq = Interlocked.Read(ref _pulloverSnapSeq);

                while (true)
                {
                    Util.GameThread.Post(() =>
                    {
                        bool active;
                        // A throwing pullover query counts as not performing a pullover, which
                        // ends the stop on the next fresh read.
                        try { active = Functions.IsPlayerPerformingPullover(); }
                        catch { active = false; }
                        _pulloverSnapActive = active;
                        Interlocked.Increment(ref _pulloverSnapSeq);
                    });

                    bool adhocOpen;
                    lock (_adHocLock)
                    {
                        adhocOpen = _activeAdHocIncident != null;
                    }
                    // The monitor exits without closing if another path already cleared the
                    // incident.
                    if (!adhocOpen) return;   // some other path closed the incident

                    long newSeq = Interlocked.Read(ref _pulloverSnapSeq);
                    bool gtAdvanced = newSeq != lastSeq;
                    lastSeq = newSeq;

                    // Both conditions are needed: a false left over from a previous monitor run,
                    // with no new read, must not close a new stop.
                    if (gtAdvanced && !_pulloverSnapActive)
                        break;   // fresh read says the pullover ended

                    Rage.GameFiber.Sleep(1000);
                }

                TryCloseActiveAdHoc();
            }
            catch (Exception e)
            {
                Warning($"PulloverEndMonitor threw: {e.Message}");
            }
        }

        public static void TryCloseActiveAdHoc()
        {
            object inst;
            string nm;
            lock (_adHocLock)
            {
                // Take-and-clear under the lock means only one caller gets the instance, so Close
                // runs at most once per incident.
                inst = _activeAdHocIncident;
                nm = _activeAdHocName;
                _activeAdHocIncident = null;
                _activeAdHocName = null;
            }
            // The current-call status is cleared even when no ad-hoc incident was open.
            Handlers.MdtStatusWriter.SetCurrentCall(""); // Clear the current-call status.
            if (inst == null) return;
            try
            {
                // If Close did not bind, the incident is only forgotten locally and stays open in
                // the terminal.
                _closeMethod?.Invoke(inst, null);
                Info($"Closed ad-hoc CI incident '{nm}'");
            }
            catch (Exception e)
            {
                Warning($"Close ad-hoc incident failed: {e.Message}");
            }
        }

        // Look up an IncidentStatus enum value by name through reflection.
        // Returns null if the enum or member is missing.
        private static object ResolveStatusValue(string name)
        {
            if (_incidentStatusEnumType == null) return null;
            // Matching is case-sensitive, so "accepted" would not match Accepted. Any parse
            // failure returns null, which lets the caller fall back to another name.
            try { return Enum.Parse(_incidentStatusEnumType, name, ignoreCase: false); }
            catch { return null; }
        }
    }
}
