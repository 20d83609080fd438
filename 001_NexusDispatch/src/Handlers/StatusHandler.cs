/*
 * Changes the player's duty status through IPT.Common by calling non-public members found with
 * reflection. It then mirrors the change into LSPDFR call availability, a radio sound and the MDT
 * status publish. Reflection targets are bound once, lazily, by whichever method first needs them;
 * a member that cannot be bound turns its feature into a no-op instead of an error. Start binds
 * eagerly and, when availability handling is configured, silently puts the player into Busy. Stop
 * does nothing.
 */
using System;
using System.Reflection;
using IPT.Common;
using IPT.Common.Handlers;
using NexusDispatch.Util;

namespace NexusDispatch.Handlers
{
    internal static class StatusHandler
    {
        /// <summary>
        /// Bound to PlayerStateManager.SetStatus(PlayerStatus, bool, bool); while null, status
        /// changes through IPT.Common are skipped.
        /// </summary>
        private static MethodInfo _setStatus;
        private static MethodInfo _setCallsign;
        /// <summary>
        /// Static FirePlayerStatusChange(PlayerStatus) on the first type named Events in
        /// PlayerStatus's assembly that declares one; stays null if none is found or the scan
        /// throws.
        /// </summary>
        private static MethodInfo _fireStatusChange;
        /// <summary>
        /// Set at the start of the first binding attempt, so a failed lookup is never retried for
        /// the rest of the session.
        /// </summary>
        private static bool _resolved;

        private const BindingFlags InstanceNonPublic = BindingFlags.Instance | BindingFlags.NonPublic;
        private const BindingFlags StaticPublic = BindingFlags.Static | BindingFlags.Public;
        private const BindingFlags StaticNonPublic = BindingFlags.Static | BindingFlags.NonPublic;

        public static void Start()
        {
            ResolveReflection();
            Logging.Info(
                _setStatus != null
                    ? "StatusHandler ready (status changes via PlayerStateManager)"
                    : "StatusHandler: PlayerStateManager.SetStatus not found - status changes disabled",
                nameof(StatusHandler));

            if (ConfigHandler.HandleAvailability)
            {
                // Busy also goes through ApplyAvailability, so the player starts unavailable for
                // calls; sound and notification are suppressed for this initial change.
                SetStatus(PlayerStatus.Busy, playSound: false, showNotification: false);
            }
        }

        public static void Stop()
        {
        }

        /// <summary>
        /// The status change runs in this order: IPT.Common status, LSPDFR availability, radio
        /// sound, then the MDT publish. With setBackOnDuty false the LSPDFR availability is left as it is.
        /// </summary>
        public static void SetStatus(PlayerStatus status, bool playSound = true, bool showNotification = true, bool setBackOnDuty = true)
        {
            // The availability flag needs both the config setting and setBackOnDuty; the same flag
            // goes to the IPT.Common call and gates ApplyAvailability below. A notification needs
            // both ShowNotifications and the showNotification argument.
            bool handleAvailability = ConfigHandler.HandleAvailability && setBackOnDuty;
            ApplyStatus(status, ConfigHandler.ShowNotifications && showNotification, handleAvailability);

            if (handleAvailability)
            {
                ApplyAvailability(status);
            }

            // Maps the status to a sound action name; a status with no case here leaves it null,
            // so no sound plays. For example, Code6 plays busy, and with availability handling on
            // it also marks the player unavailable.
            string actionName = null;
            switch (status)
            {
                case PlayerStatus.OnDuty:
                case PlayerStatus.WithColleague:
                    actionName = "available";
                    break;
                case PlayerStatus.EnRoute:
                case PlayerStatus.Busy:
                case PlayerStatus.Code6:
                    actionName = "busy";
                    break;
                case PlayerStatus.PursuitInitiated:
                case PlayerStatus.BackupDelayed:
                    actionName = "copy";
                    break;
                case PlayerStatus.PursuitBackup:
                    actionName = "accept";
                    break;
                case PlayerStatus.Scene:
                    actionName = "scene";
                    break;
                case PlayerStatus.Stop:
                    actionName = "trafficstop";
                    break;
                case PlayerStatus.Transport:
                    actionName = "copy";
                    break;
                case PlayerStatus.Panic:
                    actionName = "panic";
                    break;
            }

            if (playSound && !string.IsNullOrEmpty(actionName))
            {
                SoundHandler.Play(actionName, false, false);
            }

            // Published on every call, even when the reflection binding failed or the status has
            // no sound.
            MdtStatusWriter.PublishStatus((int)status);
        }

        public static void SetCallsign(string callsign, int priority = 100)
        {
            // The priority defaults to 100 and is passed straight to the bound SetCallsign;
            // without that binding the call does nothing.
            ResolveReflection();
            if (_setCallsign == null)
            {
                return;
            }

            try
            {
                _setCallsign.Invoke(PlayerStateManager.Instance, new object[] { callsign, priority });
            }
            catch (Exception ex)
            {
                Logging.Warning("Failed to set callsign via PlayerStateManager: " + ex.Message, nameof(StatusHandler));
            }
        }

        private static void ApplyAvailability(PlayerStatus status)
        {
            // Only OnDuty and WithColleague make the player available; every other status, Panic
            // and Code6 included, marks them unavailable.
            bool available = status == PlayerStatus.OnDuty || status == PlayerStatus.WithColleague;
            try
            {
                LSPD_First_Response.Mod.API.Functions.SetPlayerAvailableForCalls(available);
                Logging.Info("SetPlayerAvailableForCalls(" + available + ") for status " + (int)status, nameof(StatusHandler));
            }
            catch (Exception ex)
            {
                Logging.Warning("SetPlayerAvailableForCalls failed: " + ex.Message, nameof(StatusHandler));
            }
        }

        private static void ApplyStatus(PlayerStatus status, bool sendNotification, bool handleAvailability)
        {
            ResolveReflection();

            // Returning here also skips the status-change event, so it fires only when SetStatus
            // was bound. It still fires if the SetStatus invocation itself threw, because that
            // exception is caught above it.
            if (_setStatus == null)
            {
                return;
            }

            try
            {
                _setStatus.Invoke(PlayerStateManager.Instance, new object[] { status, sendNotification, handleAvailability });
            }
            catch (Exception ex)
            {
                Logging.Error("Failed to set player status via PlayerStateManager: " + ex.Message, nameof(StatusHandler), ex);
            }

            if (_fireStatusChange != null)
            {
                try
                {
                    // Invoked with a null target because the bound method is static.
                    _fireStatusChange.Invoke(null, new object[] { status });
                    Logging.Debug("FirePlayerStatusChange(" + status + ") fired - CI should sync", nameof(StatusHandler));
                }
                catch (Exception ex)
                {
                    Logging.Warning("FirePlayerStatusChange invocation failed: " + ex.Message, nameof(StatusHandler));
                }
            }
        }

        private static void ResolveReflection()
        {
            if (_resolved)
            {
                return;
            }

            _resolved = true;

            // Looks only for a non-public instance overload with exactly these parameter types;
            // any other signature leaves the field null.
            _setStatus = typeof(PlayerStateManager).GetMethod(
                "SetStatus",
                InstanceNonPublic,
                null,
                new Type[] { typeof(PlayerStatus), typeof(bool), typeof(bool) },
                null);

            if (_setStatus == null)
            {
                Logging.Error(
                    "Could not bind PlayerStateManager.SetStatus(PlayerStatus,bool,bool) - IPT.Common API may have changed. Status changes are disabled.",
                    nameof(StatusHandler));
            }

            _setCallsign = typeof(PlayerStateManager).GetMethod(
                "SetCallsign",
                InstanceNonPublic,
                null,
                new Type[] { typeof(string), typeof(int) },
                null);

            try
            {
                // GetTypes can throw when some types in the assembly fail to load; the catch below
                // reports that and leaves the event unbound, while the two bindings above are
                // kept.
                foreach (Type t in typeof(PlayerStatus).Assembly.GetTypes())
                {
                    if (t.Name != "Events")
                    {
                        continue;
                    }

                    MethodInfo m = t.GetMethod(
                        "FirePlayerStatusChange",
                        StaticPublic,
                        null,
                        new Type[] { typeof(PlayerStatus) },
                        null);

                    // The public static overload is preferred; the non-public one is tried only
                    // when this type has no public match.
                    if (m == null)
                    {
                        m = t.GetMethod(
                            "FirePlayerStatusChange",
                            StaticNonPublic,
                            null,
                            new Type[] { typeof(PlayerStatus) },
                            null);
                    }

                    if (m != null)
                    {
                        _fireStatusChange = m;
                        Logging.Info(
                            "Bound " + t.FullName + "." + m.Name + "(PlayerStatus) - CalloutInterface will sync on status changes",
                            nameof(StatusHandler));
                        break;
                    }
                }

                if (_fireStatusChange == null)
                {
                    Logging.Warning(
                        "No IPT.Common Events.FirePlayerStatusChange(PlayerStatus) found - CalloutInterface may not sync on status changes. IPT.Common API drift.",
                        nameof(StatusHandler));
                }
            }
            catch (Exception ex)
            {
                Logging.Warning("Could not scan IPT.Common for FirePlayerStatusChange: " + ex.Message, nameof(StatusHandler));
            }
        }
    }
}
