using LSPD_First_Response.Mod.API;
using Rage;
using NexusDispatch.Handlers;
using NexusDispatch.Util;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace NexusDispatch.ExternalFunctions
{
    /// <summary>
    /// Soft, reflection-based bridge into EltaRen (the MDT plugin) so the
    /// dispatcher can fire off a ped or vehicle lookup, request a supervisor and
    /// hook up the radio panel.
    ///
    ///   - The foreign assembly is found by SCANNING
    ///     Functions.GetAllUserPlugins() by assembly name (NOT Type.GetType).
    ///     Method calls are null-guarded, resolved once and cached, and done via
    ///     reflection — EltaRen is a separate, optional plugin and there is no
    ///     compile-time reference to it. Resolve is retried until the MDT
    ///     assembly is visible.
    ///   - Every invocation runs synchronously on the caller's fiber and is
    ///     TIMED; calls that exceed the slow-call threshold are logged.
    /// </summary>
    internal static class MdtBridge
    {
        private const string AssemblyName = "EltaRen";
        // Dispatcher->MDT queue-API host type.
        private const string TypeFullName = "EltaRen.Api.DispatchBridge";
        private const string PedMethod = "QueuePedLookup";
        private const string VehicleMethod = "QueueVehicleLookup";
        private const string SupervisorMethod = "RequestSupervisor";

        // Radio UI <-> MDT RadioBridge (the MDT owns the radio room state; this
        // plugin owns only the panel). The MDT exposes a RadioBridge the
        // dispatcher reaches via reflection (soft dependency — no compile-time
        // ref to EltaRen):
        //   RegisterRosterProvider(Func<string>)   -> roster JSON
        //   RegisterMuteHandler(Action<string,bool>) -> mute(roomName, mute)
        //   RegisterVolumeHandler(Action<string,float>) -> volume(roomName, level)
        private const string RadioTypeFullName = "EltaRen.Api.RadioBridge";
        private const string RadioProviderMethod = "RegisterRosterProvider";
        private const string RadioMuteMethod = "RegisterMuteHandler";
        private const string RadioVolumeMethod = "RegisterVolumeHandler";
        // Lobby-model methods. All best-effort: an older EltaRen that lacks
        // them leaves the radio panel's lobby features inactive rather than
        // breaking the panel.
        private const string RadioLobbyListProviderMethod = "RegisterLobbyListProvider"; // Func<string> -> lobby-list JSON
        private const string RadioCreateLobbyMethod = "RegisterCreateLobbyHandler";      // Action<string name,int maxPlayers,string password>
        private const string RadioJoinLobbyMethod = "RegisterJoinLobbyHandler";          // Action<string lobbyId,string password>
        private const string RadioLeaveLobbyMethod = "RegisterLeaveLobbyHandler";        // Action
        private const string RadioRequestLobbyListMethod = "RegisterRequestLobbyListHandler"; // Action (force a fresh discovery sync)
        //   RegisterKickPeerHandler(Action<int serverId, string reason>) -> kick
        //   RaiseLobbyError(string code, string context, string detail)  -> MDT error surface
        private const string RadioKickPeerMethod = "RegisterKickPeerHandler";
        private const string RadioRaiseLobbyErrorMethod = "RaiseLobbyError";
        // Moderation hooks. The create handler here also carries a persistent flag.
        private const string RadioCreateLobbyModMethod = "RegisterCreateLobbyModHandler"; // Action<name,max,pw,persistent>
        private const string RadioRenameLobbyMethod = "RegisterRenameLobbyHandler";       // Action<name>
        private const string RadioSetPasswordMethod = "RegisterSetLobbyPasswordHandler";  // Action<pw>
        private const string RadioTransferOwnerMethod = "RegisterTransferOwnerHandler";   // Action<int serverId>
        private const string RadioDeleteLobbyMethod = "RegisterDeleteLobbyHandler";       // Action

        /// <summary>
        /// A null field here means that member was not found or did not match. Every Try method
        /// checks it first and returns false.
        /// </summary>
        private static MethodInfo _pedMethod;
        private static MethodInfo _vehicleMethod;
        private static MethodInfo _supervisorMethod;
        private static MethodInfo _radioProviderMethod;
        private static MethodInfo _radioMuteMethod;
        private static MethodInfo _radioVolumeMethod;
        private static MethodInfo _radioLobbyListProviderMethod;
        private static MethodInfo _radioCreateLobbyMethod;
        private static MethodInfo _radioJoinLobbyMethod;
        private static MethodInfo _radioLeaveLobbyMethod;
        private static MethodInfo _radioRequestLobbyListMethod;
        private static MethodInfo _radioKickPeerMethod;
        private static MethodInfo _radioRaiseLobbyErrorMethod;
        private static MethodInfo _radioCreateLobbyModMethod;
        private static MethodInfo _radioRenameLobbyMethod;
        private static MethodInfo _radioSetPasswordMethod;
        private static MethodInfo _radioTransferOwnerMethod;
        private static MethodInfo _radioDeleteLobbyMethod;

        // Compiled delegates for the two queue methods. The dispatch path uses
        // these as a direct delegate call with no per-call reflection object
        // allocations. Resolved once (same lifecycle as the MethodInfos above).
        // The supervisor path stays on MethodInfo.
        private static Func<Ped, bool> _pedInvoke;
        private static Func<Vehicle, bool> _vehicleInvoke;

        /// <summary>
        /// This stays false until a full pass completes or the bridge type is confirmed absent.
        /// IsAvailable does not read it.
        /// </summary>
        private static bool _resolved;

        // A single MDT call that takes longer than this is logged as SLOW.
        private const long SlowCallWarnMs = 50;

        /// <summary>
        /// True only if EltaRen is running AND at least one lookup method was
        /// successfully resolved.
        /// </summary>
        public static bool IsAvailable
        {
            // IsEltaRenRunning is read on every access, so this turns false if the MDT stops,
            // even though the cached MethodInfos remain.
            get { return ExternalPluginHandler.IsEltaRenRunning && (_pedMethod != null || _vehicleMethod != null); }
        }

        /// <summary>
        /// True if EltaRen is running AND its optional RequestSupervisor method
        /// resolved. An older MDT build leaves this false gracefully.
        /// </summary>
        public static bool IsSupervisorBridgeAvailable
        {
            // Like IsAvailable, this needs the MDT to be running now, not just to have resolved
            // earlier.
            get { return ExternalPluginHandler.IsEltaRenRunning && _supervisorMethod != null; }
        }

        /// <summary>
        /// Exception-safe supervisor request.
        /// MDT.RequestSupervisor(string reason) -> bool. Timed like the lookup
        /// calls. Returns false on any failure without throwing into the
        /// dispatcher.
        /// </summary>
        public static bool TryRequestSupervisor(string reason)
        {
            if (_supervisorMethod == null) return false;
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                // A null reason is passed as an empty string, so the MDT never receives null here.
                object result = _supervisorMethod.Invoke(null, new object[] { reason ?? "" });
                // A null or non-bool return counts as refusal. The bool is read before the
                // stopwatch stops, so the cast is included in the timing.
                bool ok = result is bool && (bool)result;
                sw.Stop();
                // The threshold is inclusive. A call of exactly 50 ms is logged as SLOW, and 49 ms
                // is not.
                if (sw.ElapsedMilliseconds >= SlowCallWarnMs)
                {
                    Logging.Warning("EltaRen.RequestSupervisor took " + sw.ElapsedMilliseconds + "ms (SLOW)", "MdtBridge");
                }
                Logging.Info("EltaRen.RequestSupervisor returned " + ok, "MdtBridge");
                return ok;
            }
            catch (TargetInvocationException tie)
            {
                // Exceptions thrown inside the MDT method arrive wrapped. The inner exception is
                // logged so the MDT-side cause is shown, and the outer one is used only when there
                // is no inner exception.
                Logging.Error("MDT RequestSupervisor threw: " + (tie.InnerException != null ? tie.InnerException.Message : tie.Message), "MdtBridge", tie.InnerException ?? tie);
                return false;
            }
            catch (Exception ex)
            {
                // This catch covers reflection failures such as argument or binding errors, which
                // are not raised by the MDT code itself.
                Logging.Warning("RequestSupervisor invoke failed: " + ex.Message, "MdtBridge");
                return false;
            }
        }

        /// <summary>
        /// Idempotent resolve-once. Scans all user plugins for the EltaRen
        /// assembly, loads the bridge type, and resolves the
        /// QueuePedLookup/QueueVehicleLookup static methods. Safe to call
        /// repeatedly; after the first successful pass it is a no-op.
        /// </summary>
        public static void Resolve()
        {
            // _resolved latches only when the bridge type is missing or when the radio block has
            // finished. A missing assembly or an outer exception leaves it false, so a later call
            // scans the plugins again.
            if (_resolved) return;

            // If EltaRen isn't visible yet, defer to the next call rather than
            // latching "unavailable" forever.
            if (!ExternalPluginHandler.IsEltaRenRunning)
            {
                Logging.Debug("EltaRen not visible yet — Resolve deferred (retryable)", "MdtBridge");
                return;
            }

            try
            {
                // Matching is case-insensitive, and the first plugin whose assembly name matches
                // wins.
                Assembly mdtAssembly = Functions.GetAllUserPlugins()
                    .FirstOrDefault(a => a.GetName().Name.Equals(AssemblyName, StringComparison.OrdinalIgnoreCase));

                if (mdtAssembly == null)
                {
                    Logging.Warning("EltaRen reported as running but assembly not found in GetAllUserPlugins()", "MdtBridge");
                    // IsEltaRenRunning and the plugin list can disagree for a moment, so this
                    // case stays retryable.
                    return; // don't mark resolved — might appear next tick
                }

                // Soft-dependency type lookup: if the MDT side hasn't implemented
                // the bridge, the type simply won't exist and we stay inert.
                Type bridgeType = mdtAssembly.GetType(TypeFullName, throwOnError: false, ignoreCase: false);
                if (bridgeType == null)
                {
                    Logging.Warning("EltaRen assembly loaded but type 'EltaRen.Api.DispatchBridge' missing. MDT-side contract not implemented. See MdtBridge.cs for the expected shape.", "MdtBridge");
                    // Still mark resolved — no point re-scanning the plugins every tick.
                    _resolved = true;
                    // Because this returns before the radio block, an MDT without DispatchBridge
                    // also leaves every radio hook null for the rest of the session.
                    return;
                }

                _pedMethod = ResolveMethod(bridgeType, PedMethod, typeof(Ped));
                _vehicleMethod = ResolveMethod(bridgeType, VehicleMethod, typeof(Vehicle));

                // Optional supervisor hookup — RequestSupervisor(string reason)
                // -> bool. A missing/mismatched method here is NOT fatal: an older
                // MDT build simply doesn't offer it, and we just leave
                // _supervisorMethod null (IsSupervisorBridgeAvailable = false).
                try
                {
                    _supervisorMethod = bridgeType.GetMethod(SupervisorMethod, BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                    // A RequestSupervisor with the right parameter but a non-bool return is
                    // dropped. This keeps the (bool) reading in TryRequestSupervisor meaningful.
                    if (_supervisorMethod != null && _supervisorMethod.ReturnType != typeof(bool))
                        _supervisorMethod = null;
                    Logging.Debug("MDT supervisor bridge resolved: " + (_supervisorMethod != null), "MdtBridge");
                }
                catch (Exception supEx)
                {
                    Logging.Warning("supervisor bridge resolve threw: " + supEx.Message, "MdtBridge");
                }

                // Cache the hot-path delegates, guarded. If binding fails the
                // MethodInfo.Invoke path stays live.
                if (_pedMethod != null)
                {
                    // CreateDelegate needs an exact match with Func<Ped, bool>. ResolveMethod has
                    // already required a static method with a Ped parameter and a bool return, so
                    // this binding normally succeeds.
                    try { _pedInvoke = (Func<Ped, bool>)Delegate.CreateDelegate(typeof(Func<Ped, bool>), _pedMethod); }
                    catch (Exception dpx) { Logging.Warning("Could not bind delegate for QueuePedLookup: " + dpx.Message + " (will fall back to MethodInfo.Invoke)", "MdtBridge"); }
                }
                if (_vehicleMethod != null)
                {
                    // This binding is guarded the same way. A failure here only leaves
                    // _vehicleInvoke null, and _vehicleMethod stays usable through Invoke.
                    try { _vehicleInvoke = (Func<Vehicle, bool>)Delegate.CreateDelegate(typeof(Func<Vehicle, bool>), _vehicleMethod); }
                    catch (Exception dvx) { Logging.Warning("Could not bind delegate for QueueVehicleLookup: " + dvx.Message + " (will fall back to MethodInfo.Invoke)", "MdtBridge"); }
                }

                if (_pedMethod == null && _vehicleMethod == null)
                {
                    Logging.Warning("EltaRen type 'EltaRen.Api.DispatchBridge' found but neither QueuePedLookup nor QueueVehicleLookup resolved. Bridge is inert.", "MdtBridge");
                }
                else
                {
                    Logging.Info("MDT bridge ready: ped=" + (_pedMethod != null) + " (delegate=" + (_pedInvoke != null) + ") vehicle=" + (_vehicleMethod != null) + " (delegate=" + (_vehicleInvoke != null) + ")", "MdtBridge");
                }

                // Radio bridge. All optional: a missing/mismatched method just
                // leaves that hook null; never fatal.
                try
                {
                    // The radio type is looked up in the same assembly, case-sensitively. If it is
                    // missing, every radio hook stays null.
                    Type radioType = mdtAssembly.GetType(RadioTypeFullName, throwOnError: false, ignoreCase: false);
                    if (radioType == null)
                    {
                        Logging.Debug("EltaRen lacks EltaRen.Api.RadioBridge (older MDT?) — RADIO panel will be inactive.", "MdtBridge");
                    }
                    else
                    {
                        // Each GetMethod call uses the exact delegate type as the parameter. An
                        // MDT method declared with any other delegate shape does not match, and
                        // that hook stays null without throwing.
                        _radioProviderMethod = radioType.GetMethod(RadioProviderMethod, BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Func<string>) }, null);
                        _radioMuteMethod = radioType.GetMethod(RadioMuteMethod, BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Action<string, bool>) }, null);
                        _radioVolumeMethod = radioType.GetMethod(RadioVolumeMethod, BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Action<string, float>) }, null);
                        _radioLobbyListProviderMethod = radioType.GetMethod(RadioLobbyListProviderMethod, BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Func<string>) }, null);
                        // The three-argument create and the four-argument moderation create are
                        // resolved independently. Either one, both or neither may be present.
                        _radioCreateLobbyMethod = radioType.GetMethod(RadioCreateLobbyMethod, BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Action<string, int, string>) }, null);
                        _radioJoinLobbyMethod = radioType.GetMethod(RadioJoinLobbyMethod, BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Action<string, string>) }, null);
                        _radioLeaveLobbyMethod = radioType.GetMethod(RadioLeaveLobbyMethod, BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Action) }, null);
                        _radioRequestLobbyListMethod = radioType.GetMethod(RadioRequestLobbyListMethod, BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Action) }, null);
                        // Kick hook
                        _radioKickPeerMethod = radioType.GetMethod(RadioKickPeerMethod, BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Action<int, string>) }, null);
                        // Moderation hooks (older MDT lacks them; never fatal)
                        _radioCreateLobbyModMethod = radioType.GetMethod(RadioCreateLobbyModMethod, BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Action<string, int, string, bool>) }, null);
                        _radioRenameLobbyMethod = radioType.GetMethod(RadioRenameLobbyMethod, BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Action<string>) }, null);
                        _radioSetPasswordMethod = radioType.GetMethod(RadioSetPasswordMethod, BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Action<string>) }, null);
                        _radioTransferOwnerMethod = radioType.GetMethod(RadioTransferOwnerMethod, BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Action<int>) }, null);
                        _radioDeleteLobbyMethod = radioType.GetMethod(RadioDeleteLobbyMethod, BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Action) }, null);
                        // RaiseLobbyError is matched by three string parameters only. Its return
                        // type is not checked, because the caller ignores the result.
                        _radioRaiseLobbyErrorMethod = radioType.GetMethod(RadioRaiseLobbyErrorMethod, BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string), typeof(string), typeof(string) }, null);
                        Logging.Info(
                            "MDT RadioBridge resolved: provider=" + (_radioProviderMethod != null) +
                            " mute=" + (_radioMuteMethod != null) +
                            " volume=" + (_radioVolumeMethod != null) +
                            " lobbyList=" + (_radioLobbyListProviderMethod != null) +
                            " create=" + (_radioCreateLobbyMethod != null) +
                            " join=" + (_radioJoinLobbyMethod != null) +
                            " leave=" + (_radioLeaveLobbyMethod != null) +
                            " refresh=" + (_radioRequestLobbyListMethod != null) +
                            " kick=" + (_radioKickPeerMethod != null) +
                            " raiseError=" + (_radioRaiseLobbyErrorMethod != null) +
                            " createMod=" + (_radioCreateLobbyModMethod != null) +
                            " rename=" + (_radioRenameLobbyMethod != null) +
                            " setPwd=" + (_radioSetPasswordMethod != null) +
                            " transfer=" + (_radioTransferOwnerMethod != null) +
                            " delete=" + (_radioDeleteLobbyMethod != null),
                            "MdtBridge");
                    }
                }
                catch (Exception rex)
                {
                    Logging.Warning("RadioBridge resolve threw: " + rex.Message, "MdtBridge");
                }

                // Radio resolve failures are caught above, so they never stop this latch. After
                // this point a newer MDT loaded later is not picked up.
                _resolved = true;
            }
            catch (Exception ex)
            {
                // The flag is not set here, so the next Resolve call retries the whole scan. Any
                // hooks assigned before the throw stay assigned.
                Logging.Error("Resolve() threw: " + ex.Message, "MdtBridge", ex);
            }
        }

        /// <summary>True once the MDT RadioBridge (provider + mute + volume) resolved. False on an older MDT or before the bridge assembly is visible.</summary>
        public static bool IsRadioBridgeAvailable
        {
            // All three hooks are required. With only provider and mute resolved, for example,
            // this stays false even though the individual Try methods would still register.
            get { return ExternalPluginHandler.IsEltaRenRunning && _radioProviderMethod != null && _radioMuteMethod != null && _radioVolumeMethod != null; }
        }

        /// <summary>True once the optional lobby-model contract resolved (lobby list + create/join/leave/refresh + kick + error). False on an older MDT.</summary>
        public static bool IsRadioLobbyApiAvailable
        {
            get
            {
                // The moderation hooks (createMod, rename, setPwd, transfer, delete) are not part
                // of this check. Each is probed separately through its own Try method.
                return ExternalPluginHandler.IsEltaRenRunning
                    && _radioLobbyListProviderMethod != null
                    && _radioCreateLobbyMethod != null
                    && _radioJoinLobbyMethod != null
                    && _radioLeaveLobbyMethod != null
                    && _radioRequestLobbyListMethod != null
                    && _radioKickPeerMethod != null
                    && _radioRaiseLobbyErrorMethod != null;
            }
        }

        /// <summary>Hands the room-snapshot provider (returns the roster JSON) to the MDT. Returns false on any failure so the caller can log/fall back.</summary>
        public static bool TryRegisterRadioRosterProvider(Func<string> getRosterJson)
        {
            // If the hook is unresolved, this returns without calling anything, so the caller can
            // tell an absent hook from a rejected registration only by checking availability.
            if (_radioProviderMethod == null) return false;
            try
            {
                object result = _radioProviderMethod.Invoke(null, new object[] { getRosterJson });
                // False covers both a failed call and an MDT that declined the registration by
                // returning false or a non-bool.
                return result is bool && (bool)result;
            }
            catch (Exception ex)
            {
                Logging.Warning("RegisterRadioRosterProvider invoke failed: " + ex.Message, "MdtBridge");
                return false;
            }
        }

        /// <summary>Hands the MDT the per-room mute callback. Returns false on any failure.</summary>
        public static bool TryRegisterRadioMuteHandler(Action<string, bool> handler)
        {
            if (_radioMuteMethod == null) return false;
            try
            {
                object result = _radioMuteMethod.Invoke(null, new object[] { handler });
                return result is bool && (bool)result;
            }
            catch (Exception ex)
            {
                Logging.Warning("RegisterRadioMuteHandler invoke failed: " + ex.Message, "MdtBridge");
                return false;
            }
        }

        /// <summary>Hands the MDT the per-room volume callback. Returns false on any failure.</summary>
        public static bool TryRegisterRadioVolumeHandler(Action<string, float> handler)
        {
            if (_radioVolumeMethod == null) return false;
            try
            {
                object result = _radioVolumeMethod.Invoke(null, new object[] { handler });
                return result is bool && (bool)result;
            }
            catch (Exception ex)
            {
                Logging.Warning("RegisterRadioVolumeHandler invoke failed: " + ex.Message, "MdtBridge");
                return false;
            }
        }

        /// <summary>Hands the MDT the lobby-list provider (returns the lobby-list JSON), so the panel can render existing lobbies. Returns false if the MDT lacks the method (older EltaRen) or on any failure.</summary>
        public static bool TryRegisterRadioLobbyListProvider(Func<string> getLobbyListJson)
        {
            if (_radioLobbyListProviderMethod == null) return false;
            try
            {
                object result = _radioLobbyListProviderMethod.Invoke(null, new object[] { getLobbyListJson });
                return result is bool && (bool)result;
            }
            catch (Exception ex)
            {
                Logging.Warning("RegisterRadioLobbyListProvider invoke failed: " + ex.Message, "MdtBridge");
                return false;
            }
        }

        /// <summary>Hands the MDT the create-lobby command handler (name, maxPlayers, password-or-""). Returns false if unavailable.</summary>
        public static bool TryRegisterRadioCreateLobbyHandler(Action<string, int, string> handler)
        {
            if (_radioCreateLobbyMethod == null) return false;
            try
            {
                object result = _radioCreateLobbyMethod.Invoke(null, new object[] { handler });
                return result is bool && (bool)result;
            }
            catch (Exception ex)
            {
                Logging.Warning("RegisterRadioCreateLobbyHandler invoke failed: " + ex.Message, "MdtBridge");
                return false;
            }
        }

        /// <summary>Hands the MDT the join-lobby command handler (lobbyId, password-or-""). Returns false if unavailable.</summary>
        public static bool TryRegisterRadioJoinLobbyHandler(Action<string, string> handler)
        {
            if (_radioJoinLobbyMethod == null) return false;
            try
            {
                object result = _radioJoinLobbyMethod.Invoke(null, new object[] { handler });
                return result is bool && (bool)result;
            }
            catch (Exception ex)
            {
                Logging.Warning("RegisterRadioJoinLobbyHandler invoke failed: " + ex.Message, "MdtBridge");
                return false;
            }
        }

        /// <summary>Create-lobby handler that also carries the persistent flag.
        /// Returns false if unavailable — callers may keep the older handler
        /// registered as a fallback.</summary>
        public static bool TryRegisterRadioCreateLobbyModHandler(Action<string, int, string, bool> handler)
        {
            // Callers may keep the three-argument create handler registered as well, because this
            // may fail on an MDT without the moderation hooks.
            if (_radioCreateLobbyModMethod == null) return false;
            try
            {
                object result = _radioCreateLobbyModMethod.Invoke(null, new object[] { handler });
                return result is bool && (bool)result;
            }
            catch (Exception ex)
            {
                Logging.Warning("RegisterCreateLobbyModHandler invoke failed: " + ex.Message, "MdtBridge");
                return false;
            }
        }

        /// <summary>Owner renames their lobby (name string). Returns false if unavailable.</summary>
        public static bool TryRegisterRadioRenameLobbyHandler(Action<string> handler)
        {
            if (_radioRenameLobbyMethod == null) return false;
            try
            {
                object result = _radioRenameLobbyMethod.Invoke(null, new object[] { handler });
                return result is bool && (bool)result;
            }
            catch (Exception ex)
            {
                Logging.Warning("RegisterRenameLobbyHandler invoke failed: " + ex.Message, "MdtBridge");
                return false;
            }
        }

        /// <summary>Owner changes/sets/removes the password (string). Returns false if unavailable.</summary>
        public static bool TryRegisterRadioSetLobbyPasswordHandler(Action<string> handler)
        {
            if (_radioSetPasswordMethod == null) return false;
            try
            {
                object result = _radioSetPasswordMethod.Invoke(null, new object[] { handler });
                return result is bool && (bool)result;
            }
            catch (Exception ex)
            {
                Logging.Warning("RegisterSetLobbyPasswordHandler invoke failed: " + ex.Message, "MdtBridge");
                return false;
            }
        }

        /// <summary>Owner hands the lobby to a member (server id int). Returns false if unavailable.</summary>
        public static bool TryRegisterRadioTransferOwnerHandler(Action<int> handler)
        {
            if (_radioTransferOwnerMethod == null) return false;
            try
            {
                object result = _radioTransferOwnerMethod.Invoke(null, new object[] { handler });
                return result is bool && (bool)result;
            }
            catch (Exception ex)
            {
                Logging.Warning("RegisterTransferOwnerHandler invoke failed: " + ex.Message, "MdtBridge");
                return false;
            }
        }

        /// <summary>Owner deletes their lobby. Returns false if unavailable.</summary>
        public static bool TryRegisterRadioDeleteLobbyHandler(Action handler)
        {
            if (_radioDeleteLobbyMethod == null) return false;
            try
            {
                object result = _radioDeleteLobbyMethod.Invoke(null, new object[] { handler });
                return result is bool && (bool)result;
            }
            catch (Exception ex)
            {
                Logging.Warning("RegisterDeleteLobbyHandler invoke failed: " + ex.Message, "MdtBridge");
                return false;
            }
        }

        /// <summary>Hands the MDT the leave-lobby command handler (no args). Returns false if unavailable.</summary>
        public static bool TryRegisterRadioLeaveLobbyHandler(Action handler)
        {
            if (_radioLeaveLobbyMethod == null) return false;
            try
            {
                object result = _radioLeaveLobbyMethod.Invoke(null, new object[] { handler });
                return result is bool && (bool)result;
            }
            catch (Exception ex)
            {
                Logging.Warning("RegisterRadioLeaveLobbyHandler invoke failed: " + ex.Message, "MdtBridge");
                return false;
            }
        }

        /// <summary>Hands the MDT the force-refresh-lobby-list command handler (no args). Returns false if unavailable.</summary>
        public static bool TryRegisterRadioRequestLobbyListHandler(Action handler)
        {
            if (_radioRequestLobbyListMethod == null) return false;
            try
            {
                object result = _radioRequestLobbyListMethod.Invoke(null, new object[] { handler });
                return result is bool && (bool)result;
            }
            catch (Exception ex)
            {
                Logging.Warning("RegisterRadioRequestLobbyListHandler invoke failed: " + ex.Message, "MdtBridge");
                return false;
            }
        }

        /// <summary>Hands the MDT the kick handler (Action(int serverId, string reason)).
        /// Returns false if unavailable (older MDT).</summary>
        public static bool TryRegisterRadioKickPeerHandler(Action<int, string> handler)
        {
            if (_radioKickPeerMethod == null) return false;
            try
            {
                object result = _radioKickPeerMethod.Invoke(null, new object[] { handler });
                return result is bool && (bool)result;
            }
            catch (Exception ex)
            {
                Logging.Warning("RegisterRadioKickPeerHandler invoke failed: " + ex.Message, "MdtBridge");
                return false;
            }
        }

        /// <summary>Passes a lobby error (code, context, detail) to the MDT's
        /// RaiseLobbyError. Returns false if unavailable (older MDT) or the call
        /// failed.</summary>
        public static bool TryRaiseRadioLobbyError(string code, string context, string detail)
        {
            if (_radioRaiseLobbyErrorMethod == null) return false;
            try
            {
                // Nulls become empty strings. True means only that the call did not throw, since
                // any value the MDT returns is discarded.
                _radioRaiseLobbyErrorMethod.Invoke(null, new object[] { code ?? "", context ?? "", detail ?? "" });
                return true;
            }
            catch (Exception ex)
            {
                Logging.Warning("RaiseLobbyError invoke failed: " + ex.Message, "MdtBridge");
                return false;
            }
        }

        /// <summary>
        /// Exact-signature resolve: method must exist, be Public+Static, take
        /// exactly one parameter of paramType, return bool. Anything else logs and
        /// yields null (caller stays inert for that method).
        /// </summary>
        private static MethodInfo ResolveMethod(Type type, string name, Type paramType)
        {
            try
            {
                // The lookup requires exactly one parameter of paramType and public static
                // visibility. Instance or non-public overloads are ignored.
                MethodInfo m = type.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, new[] { paramType }, null);
                if (m == null)
                {
                    Logging.Warning("MDT method not found: " + type.FullName + "." + name + "(" + paramType.Name + ") -> bool", "MdtBridge");
                    return null;
                }
                // A bool return is required because both the compiled Func<..., bool> and the
                // (bool) reading on the hot path depend on it.
                if (m.ReturnType != typeof(bool))
                {
                    Logging.Warning("MDT method " + name + " has wrong return type: " + m.ReturnType.Name + " (want bool)", "MdtBridge");
                    return null;
                }
                Logging.Debug("resolved: " + m.DeclaringType.FullName + "." + m.Name + "(" + paramType.Name + ")", "MdtBridge");
                return m;
            }
            catch (Exception ex)
            {
                // Reflection errors here yield null for this method only. Resolve continues with
                // the other method.
                Logging.Error("ResolveMethod(" + name + ") threw: " + ex.Message, "MdtBridge", ex);
                return null;
            }
        }
        /// <summary>
        /// Invoke EltaRen.QueuePedLookup(ped) — exception-safe and TIMED. Returns
        /// true if the MDT reports it accepted the request. Never throws into the
        /// dispatcher. Calls over the slow-call threshold are logged as SLOW.
        /// Returns false when the MDT is unavailable/unresolved.
        /// </summary>
        public static bool TryQueuePedLookup(Ped ped)
        {
            // The running check comes first, so a stopped MDT short-circuits before any entity
            // check.
            if (!ExternalPluginHandler.IsEltaRenRunning)
            {
                Logging.Debug("TryQueuePedLookup: MDT not running -> false", "MdtBridge");
                return false;
            }
            if (_pedMethod == null)
            {
                Logging.Debug("TryQueuePedLookup: pedMethod unresolved -> false", "MdtBridge");
                return false;
            }
            // An entity can be non-null but already deleted in the game. Exists() catches that
            // before a stale ped is handed across.
            if (ped == null || !ped.Exists())
            {
                Logging.Warning("TryQueuePedLookup: ped null/invalid -> false", "MdtBridge");
                return false;
            }

            try
            {
                // The handle is logged before the stopwatch starts, so log I/O is not counted
                // against the slow-call threshold.
                Logging.Info("calling EltaRen.QueuePedLookup(handle=" + ped.Handle + ")", "MdtBridge");
                Stopwatch sw = Stopwatch.StartNew();
                // The compiled delegate is the main path, and its exceptions come back unwrapped,
                // so they reach the general catch below rather than the TargetInvocationException
                // one. When the delegate is null, ok starts false and only a bool result from the
                // reflection call can change it.
                bool ok = _pedInvoke != null ? _pedInvoke(ped) : false;
                // Fallback only if the delegate didn't bind.
                if (_pedInvoke == null && _pedMethod.Invoke(null, new object[] { ped }) is bool b) ok = b;
                sw.Stop();

                // The path is reported only for diagnostics. "Invoke" means the delegate failed to
                // bind during Resolve.
                string path = (_pedInvoke != null) ? "delegate" : "Invoke";
                if (sw.ElapsedMilliseconds >= SlowCallWarnMs)
                {
                    Logging.Warning("EltaRen.QueuePedLookup returned " + ok + " in " + sw.ElapsedMilliseconds + "ms via " + path + " (SLOW - blocks the action fiber; MDT-side work should be O(stash-ref) only)", "MdtBridge");
                }
                else
                {
                    Logging.Info("EltaRen.QueuePedLookup returned " + ok + " in " + sw.ElapsedMilliseconds + "ms via " + path, "MdtBridge");
                }
                return ok;
            }
            catch (TargetInvocationException tie)
            {
                Logging.Error("MDT QueuePedLookup threw: " + (tie.InnerException != null ? tie.InnerException.Message : tie.Message), "MdtBridge", tie.InnerException ?? tie);
                return false;
            }
            catch (Exception ex)
            {
                Logging.Error("MDT QueuePedLookup invocation failed: " + ex.Message, "MdtBridge", ex);
                return false;
            }
        }

        /// <summary>
        /// Invoke EltaRen.QueueVehicleLookup(vehicle) — exception-safe and TIMED.
        /// Same contract as TryQueuePedLookup.
        /// </summary>
        public static bool TryQueueVehicleLookup(Vehicle vehicle)
        {
            if (!ExternalPluginHandler.IsEltaRenRunning)
            {
                Logging.Debug("TryQueueVehicleLookup: MDT not running -> false", "MdtBridge");
                return false;
            }
            if (_vehicleMethod == null)
            {
                Logging.Debug("TryQueueVehicleLookup: vehicleMethod unresolved -> false", "MdtBridge");
                return false;
            }
            // As on the ped path, a deleted vehicle is refused here, so LicensePlate is only read
            // from a live entity.
            if (vehicle == null || !vehicle.Exists())
            {
                Logging.Warning("TryQueueVehicleLookup: vehicle null/invalid -> false", "MdtBridge");
                return false;
            }

            try
            {
                // The plate is read before timing starts, so its cost is not counted in the
                // measured MDT time.
                Logging.Info("calling EltaRen.QueueVehicleLookup(plate=" + vehicle.LicensePlate + ")", "MdtBridge");
                Stopwatch sw = Stopwatch.StartNew();
                // This mirrors the ped path. A bound delegate is called directly, and any
                // exception it throws is caught by the general catch rather than as a
                // TargetInvocationException.
                bool ok = _vehicleInvoke != null ? _vehicleInvoke(vehicle) : false;
                // Fallback only if the delegate didn't bind.
                if (_vehicleInvoke == null && _vehicleMethod.Invoke(null, new object[] { vehicle }) is bool b) ok = b;
                sw.Stop();

                string path = (_vehicleInvoke != null) ? "delegate" : "Invoke";
                if (sw.ElapsedMilliseconds >= SlowCallWarnMs)
                {
                    Logging.Warning("EltaRen.QueueVehicleLookup returned " + ok + " in " + sw.ElapsedMilliseconds + "ms via " + path + " (SLOW - blocks the action fiber; MDT-side work should be O(stash-ref) only)", "MdtBridge");
                }
                else
                {
                    Logging.Info("EltaRen.QueueVehicleLookup returned " + ok + " in " + sw.ElapsedMilliseconds + "ms via " + path, "MdtBridge");
                }
                return ok;
            }
            catch (TargetInvocationException tie)
            {
                Logging.Error("MDT QueueVehicleLookup threw: " + (tie.InnerException != null ? tie.InnerException.Message : tie.Message), "MdtBridge", tie.InnerException ?? tie);
                return false;
            }
            catch (Exception ex)
            {
                Logging.Error("MDT QueueVehicleLookup invocation failed: " + ex.Message, "MdtBridge", ex);
                return false;
            }
        }
    }
}
