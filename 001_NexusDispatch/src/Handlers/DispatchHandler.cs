/*
 * Runs a one-second dispatcher loop on its own game fiber that turns radio actions and player
 * status changes into dispatcher replies, backup requests and escalating check-ins.
 * Events_OnAction and a status handler bound through reflection only enqueue work into two
 * concurrent queues, and the Dispatcher loop drains them on each tick. After draining, the loop
 * advances the officer and pursuit check-in timers, which step from report requests to a backup
 * offer and finally a panic call if the player never answers. Game state such as pause and player
 * health is read inside delegates handed to GameThread.Post and shared through volatile snapshot
 * fields. Start must run before any event arrives, because it creates the queues the handlers
 * write to.
 */
using IPT.Common;
using IPT.Common.API;
using IPT.Common.Handlers;
using NexusDispatch.Actions;
using NexusDispatch.API;
using NexusDispatch.Util;
using Rage;
using Rage.Native;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using Events = NexusDispatch.API.Events;
using Logging = NexusDispatch.Util.Logging;

namespace NexusDispatch.Handlers
{
    internal class DispatchHandler
    {
        /// <summary>
        /// Reset to false by Start and not otherwise written in this class.
        /// </summary>
        internal bool IsPursuitActive { get; private set; } = false;

        internal bool IsRunning { get; private set; }

        /// <summary>
        /// Counts unpaused dispatcher ticks, each about one second, since officer check-ins were
        /// armed or last answered; it is compared by modulo against the interval converted to
        /// seconds.
        /// </summary>
        private int OfficerCheckTimer;

        /// <summary>
        /// Escalation step reached: 0 before the first report request, 1 and 2 after the two report
        /// requests, 3 after the backup offer and 4 after the panic call.
        /// </summary>
        private int OfficerCheckAttempts;

        /// <summary>
        /// Armed by a Code4 or Busy status or by an interval reset, and cleared by other statuses,
        /// by cancel_checks or by the panic step.
        /// </summary>
        private bool IsOfficerChecksRunning;

        /// <summary>
        /// Static so the static ResetOfficerCheckInterval can raise it without an instance; the
        /// dispatcher fiber lowers it once it has handled the reset.
        /// </summary>
        private static bool IsOfficerCheckIntervalReset;

        /// <summary>
        /// Last alive state the dispatcher acted on; a difference from _isPlayerAliveSnapshot marks
        /// a death or revival that has not been handled yet.
        /// </summary>
        internal bool IsPlayerAlive { get; private set; } = true;

        /// <summary>
        /// Pursuit counterpart of OfficerCheckTimer, driven by PursuitCheckInInterval instead.
        /// </summary>
        private int PursuitCheckInTimer;

        /// <summary>
        /// Pursuit counterpart of OfficerCheckAttempts, with the same step numbering.
        /// </summary>
        private int PursuitCheckInAttempts;

        /// <summary>
        /// Armed by a Pursuit status or a pursuit interval reset, and cleared by most other
        /// statuses, cancel_checks, a "no" answer or the panic step.
        /// </summary>
        private bool IsPursuitCheckInRunning;

        private static bool IsPursuitCheckInIntervalReset;

        /// <summary>
        /// Handle returned by ActionHandler.Initialize and passed to every InvokeAction call; it is
        /// created once and kept across Stop and Start.
        /// </summary>
        private System.Guid _actionGuid;

        /// <summary>
        /// Filled by Events_OnAction and drained by the dispatcher fiber; the concurrent queue lets
        /// both sides use it without a lock.
        /// </summary>
        private ConcurrentQueue<string> ActionQueue;

        /// <summary>
        /// Filled by Events_OnPlayerStatusChange and drained by the dispatcher fiber on its next
        /// unpaused tick.
        /// </summary>
        private ConcurrentQueue<PlayerStatus> StatusQueue;

        /// <summary>
        /// The offer that the next "yes" or "no" answers; None means nothing is pending. It is
        /// static so the static OfferBackup can set it from its own fiber.
        /// </summary>
        private static BackupRequestType BackupType;

        private readonly ActionHandler _actionHandler;

        /// <summary>
        /// Written by the posted delegate and read by the dispatcher fiber; volatile so the fiber
        /// sees the latest write.
        /// </summary>
        private volatile bool _isPausedSnapshot;

        /// <summary>
        /// Starts as true so no death is detected before the first refresh has run.
        /// </summary>
        private volatile bool _isPlayerAliveSnapshot = true;

        /// <summary>
        /// Kept with the handler below so Stop can remove exactly what Start added; both are null
        /// when subscribing failed.
        /// </summary>
        private EventInfo _playerStatusEvent;

        private System.Delegate _playerStatusHandler;

        /// <summary>
        /// The dispatcher loop exits when it is not running on this fiber, so after a Stop followed
        /// by a quick Start the older fiber ends and only the new one keeps ticking.
        /// </summary>
        private GameFiber _dispatcherFiber;

        public DispatchHandler(ActionHandler actionHandler)
        {
            this._actionHandler = actionHandler;
        }

        /// <summary>
        /// Does nothing while already running; otherwise it resets all check-in state, subscribes
        /// to events and starts a fresh dispatcher fiber.
        /// </summary>
        internal void Start()
        {
            if (!IsRunning)
            {
                Logging.Info("starting...", nameof(DispatchHandler));

                // Only the first Start initializes the action handler; later restarts reuse the
                // same guid.
                if (_actionGuid == System.Guid.Empty)
                {
                    _actionGuid = _actionHandler.Initialize();
                }

                // The player is read inside a delegate handed to GameThread.Post, and both the
                // tracked state and the snapshot get the same value so the loop starts with no
                // pending death or revival.
                GameThread.Post(delegate ()
                {
                    IsPlayerAlive = ((Entity)Game.LocalPlayer.Character).IsAlive;
                    _isPlayerAliveSnapshot = IsPlayerAlive;
                });

                IsPursuitActive = false;
                // The queues are created before the subscriptions below, so an event handler never
                // enqueues into a missing queue.
                ActionQueue = new ConcurrentQueue<string>();
                StatusQueue = new ConcurrentQueue<PlayerStatus>();
                IsRunning = true;
                IsOfficerChecksRunning = false;
                IsOfficerCheckIntervalReset = false;
                // Clears any pending offer; since BackupType is static, this also drops an offer
                // set by an OfferBackup fiber.
                BackupType = BackupRequestType.None;
                OfficerCheckTimer = 0;
                OfficerCheckAttempts = 0;
                IsPursuitCheckInRunning = false;
                IsPursuitCheckInIntervalReset = false;
                PursuitCheckInTimer = 0;
                PursuitCheckInAttempts = 0;
                Events.OnAction += Events_OnAction;
                SubscribeToPlayerStatusChange();

                // Started last, after all state is reset; the Guid in the name keeps fiber names
                // distinct across restarts.
                _dispatcherFiber = GameFiber.StartNew(Dispatcher, string.Format("nexusdispatch-dispatch-{0}", System.Guid.NewGuid()));
            }
        }

        /// <summary>
        /// Does not abort the fiber: the loop leaves after its current one-second sleep, when it
        /// sees IsRunning false. The queues are left as they are and replaced on the next Start.
        /// </summary>
        internal void Stop()
        {
            Logging.Info("stopping...", nameof(DispatchHandler));
            IsRunning = false;
            Events.OnAction -= Events_OnAction;
            UnsubscribeFromPlayerStatusChange();
        }

        /// <summary>
        /// Subscribes to IPT.Common.Events.OnPlayerStatusChange, which drives the officer / pursuit
        /// check-in timers. The event is looked up and subscribed via reflection.
        /// Guarded for graceful degradation: if the assembly layout can't be resolved the checks simply
        /// stay disabled instead of throwing.
        /// </summary>
        private void SubscribeToPlayerStatusChange()
        {
            try
            {
                // Takes the first type named Events in the assembly that defines PlayerStatus,
                // whatever its namespace.
                System.Type eventsType = typeof(PlayerStatus).Assembly.GetTypes()
                    .FirstOrDefault(t => t.Name == "Events");

                if (eventsType == null)
                {
                    Logging.Warning("IPT.Common Events type not found - officer/pursuit checks disabled", nameof(DispatchHandler));
                    return;
                }

                // Public static is tried first, then non-public static; an instance event with
                // that name is not found.
                _playerStatusEvent = eventsType.GetEvent("OnPlayerStatusChange", BindingFlags.Public | BindingFlags.Static)
                    ?? eventsType.GetEvent("OnPlayerStatusChange", BindingFlags.NonPublic | BindingFlags.Static);

                if (_playerStatusEvent == null)
                {
                    Logging.Warning("OnPlayerStatusChange event not found on " + eventsType.FullName + " - officer/pursuit checks disabled", nameof(DispatchHandler));
                    return;
                }

                System.Type handlerType = _playerStatusEvent.EventHandlerType;
                // Binds this instance's Events_OnPlayerStatusChange to the event's own delegate
                // type; a signature mismatch throws and is handled by the catch below.
                _playerStatusHandler = System.Delegate.CreateDelegate(handlerType, this, nameof(Events_OnPlayerStatusChange));
                // The target is null because the event is static.
                _playerStatusEvent.AddEventHandler(null, _playerStatusHandler);
                Logging.Info("Subscribed to " + eventsType.FullName + ".OnPlayerStatusChange - officer & pursuit check-ins armed", nameof(DispatchHandler));
            }
            catch (System.Exception ex)
            {
                Logging.Warning("Could not subscribe to OnPlayerStatusChange: " + ex.Message + " - officer/pursuit checks disabled", nameof(DispatchHandler));
                // Clearing both fields makes UnsubscribeFromPlayerStatusChange return at once
                // after a failed subscription.
                _playerStatusEvent = null;
                _playerStatusHandler = null;
            }
        }

        private void UnsubscribeFromPlayerStatusChange()
        {
            // Nothing was subscribed, so there is nothing to remove.
            if (_playerStatusEvent == null || _playerStatusHandler == null)
                return;

            try
            {
                _playerStatusEvent.RemoveEventHandler(null, _playerStatusHandler);
            }
            catch (System.Exception ex)
            {
                Logging.Warning("Could not unsubscribe from OnPlayerStatusChange: " + ex.Message, nameof(DispatchHandler));
            }
        }

        /// <summary>
        /// Acknowledges the player with a message and the "copy" sound; it is called after each
        /// answer the dispatcher accepts.
        /// </summary>
        internal static void Copy()
        {
            Notifications.DispatchMessage("Copy.");
            SoundHandler.Play("copy", false, true);
        }

        /// <summary>
        /// Runs on a new fiber so the optional wait, in milliseconds, does not block the caller. It
        /// records the offer in the static BackupType for the next "yes" or "no" and shows a
        /// question that depends on its type; None shows nothing. The override audio is played only
        /// when it is non-empty, and no sound plays otherwise.
        /// </summary>
        internal static void OfferBackup(BackupRequestType backupType, int wait, string overrideAudio = null)
        {
            GameFiber.StartNew(delegate ()
            {
                if (wait > 0)
                {
                    GameFiber.Sleep(wait);
                }

                // Set only after the wait, so an answer given during the wait does not apply to
                // this offer.
                BackupType = backupType;
                switch (backupType)
                {
                    case BackupRequestType.Armed:
                        Notifications.DispatchMessage("Is the suspect armed?");
                        break;
                    case BackupRequestType.Code2:
                    case BackupRequestType.Code3:
                    case BackupRequestType.Fight:
                    case BackupRequestType.Pursuit:
                    case BackupRequestType.Traffic:
                        Notifications.DispatchMessage("Is backup required?");
                        break;
                    case BackupRequestType.Transport:
                        Notifications.DispatchMessage("Is transport required?");
                        break;
                    case BackupRequestType.Death:
                    case BackupRequestType.Injury:
                        Notifications.DispatchMessage("Is medical aid required?");
                        break;
                }

                if (!string.IsNullOrEmpty(overrideAudio))
                {
                    SoundHandler.Play(overrideAudio, false, true);
                }
            }, string.Format("nexusdispatch-offerbackup-{0}", System.Guid.NewGuid()));
        }

        /// <summary>
        /// Only raises a flag; the dispatcher fiber performs the reset on its next unpaused tick,
        /// which keeps all timer changes on one fiber.
        /// </summary>
        internal static void ResetOfficerCheckInterval()
        {
            IsOfficerCheckIntervalReset = true;
        }

        /// <summary>
        /// Same deferred reset as ResetOfficerCheckInterval, for pursuit check-ins.
        /// </summary>
        internal static void ResetPursuitCheckInInterval()
        {
            IsPursuitCheckInIntervalReset = true;
        }

        /// <summary>
        /// Each unpaused tick runs these steps in order: refresh snapshots, drain actions, drain
        /// statuses, handle an officer reset, advance officer check-ins, advance pursuit check-ins,
        /// handle a pursuit reset and react to death or revival.
        /// </summary>
        private void Dispatcher()
        {
            while (IsRunning)
            {
                GameFiber.Sleep(1000);

                // Also stops when a later Start has replaced _dispatcherFiber.
                if (!IsRunning || GameFiber.CurrentFiber != _dispatcherFiber)
                {
                    break;
                }

                // Game reads stay inside the posted delegate, and only their results reach this
                // loop through the volatile fields read below.
                GameThread.Post(delegate()
                {
                    try
                    {
                        // A tick counts as paused when the game is paused or the pause menu is
                        // open.
                        _isPausedSnapshot = Game.IsPaused || (bool)NativeFunction.Natives.IS_PAUSE_MENU_ACTIVE<bool>();
                        _isPlayerAliveSnapshot = ((Entity)Game.LocalPlayer.Character).IsAlive;
                    }
                    catch (System.Exception ex)
                    {
                        // On failure the previous snapshot values stay in use.
                        Logging.Warning("native snapshot refresh failed: " + ex.Message, nameof(DispatchHandler));
                    }
                });

                // A paused tick skips everything below, including timer increments, so time spent
                // paused does not count toward check-ins and queued input waits until play
                // resumes.
                if (_isPausedSnapshot)
                {
                    continue;
                }

                if (ActionQueue.Count > 0)
                {
                    string action;
                    while (ActionQueue.TryDequeue(out action))
                    {
                        Logging.Debug("detected action: " + action, nameof(DispatchHandler));
                        // An action that matches none of these cases still runs the reply block
                        // after the switch, which clears the offer and restarts the running
                        // timers.
                        switch (action)
                        {
                            case "cancel_checks":
                                // Stops both kinds of check-in; Copy is sent only when one of them
                                // was actually running.
                                if (IsOfficerChecksRunning || IsPursuitCheckInRunning)
                                {
                                    Logging.Debug("player has canceled checks, setting IsOfficerChecksRunning and IsPursuitCheckInRunning to false", nameof(DispatchHandler));
                                    IsOfficerChecksRunning = false;
                                    IsPursuitCheckInRunning = false;
                                    Copy();
                                }
                                else
                                {
                                    Logging.Debug("player issued canceled checks but no check ins were running", nameof(DispatchHandler));
                                }
                                break;
                            case "no":
                                // Declines the pending offer. During a pursuit check-in it also
                                // calls Status.Code4 and ends pursuit check-ins.
                                if (BackupType == BackupRequestType.None)
                                {
                                    Logging.Debug("player has denied a non-existent offer of assistance", nameof(DispatchHandler));
                                }
                                else
                                {
                                    Logging.Debug("player has denied backup offer, setting BackupType to None", nameof(DispatchHandler));
                                    BackupType = BackupRequestType.None;
                                    Copy();
                                }
                                if (IsPursuitCheckInRunning)
                                {
                                    Logging.Debug("player has informed it is not safe to continue the pursuit", nameof(DispatchHandler));
                                    Copy();
                                    Status.Code4();
                                    IsPursuitCheckInRunning = false;
                                }
                                break;
                            case "normal":
                                // Only acknowledges; the reply block below is what restarts the
                                // check-in timers.
                                Logging.Debug("player has reported their situation as normal", nameof(DispatchHandler));
                                Copy();
                                break;
                            case "yes":
                                // During a pursuit check-in a "yes" is acknowledged and clears
                                // BackupType before the backup switch below.
                                if (IsPursuitCheckInRunning)
                                {
                                    Logging.Debug("player has informed it is safe to continue the pursuit", nameof(DispatchHandler));
                                    Copy();
                                    BackupType = BackupRequestType.None;
                                }
                                // Maps the pending offer to a backup call. For example, the offer
                                // made after two unanswered officer report requests is Code3, so
                                // "yes" calls Backup.Code3.
                                switch (BackupType)
                                {
                                    case BackupRequestType.Code2:
                                    case BackupRequestType.Fight:
                                        Backup.Code2();
                                        break;
                                    case BackupRequestType.Armed:
                                    case BackupRequestType.Code3:
                                    case BackupRequestType.Pursuit:
                                        Backup.Code3();
                                        break;
                                    case BackupRequestType.Death:
                                        Backup.Coroner();
                                        break;
                                    case BackupRequestType.Injury:
                                        Backup.EMS();
                                        break;
                                    case BackupRequestType.Traffic:
                                        Backup.TrafficStopBackup();
                                        break;
                                    case BackupRequestType.Transport:
                                        Backup.Transport();
                                        break;
                                    default:
                                        Logging.Debug("player has accepted assistance that was never offered", nameof(DispatchHandler));
                                        break;
                                }
                                break;
                        }
                        // Any action counts as hearing from the player. For example, with a
                        // 5-minute interval and a reply at tick 330, the timer and attempts go
                        // back to 0 and the next report request comes 300 ticks later.
                        if (BackupType != BackupRequestType.None)
                        {
                            Logging.Debug("since we heard from the player, we're setting BackupType to None", nameof(DispatchHandler));
                            BackupType = BackupRequestType.None;
                        }
                        if (IsOfficerChecksRunning)
                        {
                            Logging.Debug("since we heard from the player, we're resetting the officer check ins", nameof(DispatchHandler));
                            OfficerCheckAttempts = 0;
                            OfficerCheckTimer = 0;
                        }
                        if (IsPursuitCheckInRunning)
                        {
                            Logging.Debug("since we heard from the player, we're resetting the pursuit check ins", nameof(DispatchHandler));
                            PursuitCheckInAttempts = 0;
                            PursuitCheckInTimer = 0;
                        }
                    }
                }

                // start or cancel the check-ins from queued player-status changes
                if (StatusQueue.Count > 0)
                {
                    PlayerStatus playerStatus;
                    while (StatusQueue.TryDequeue(out playerStatus))
                    {
                        Logging.Debug(string.Format("detected player status: {0}", playerStatus), nameof(DispatchHandler));
                        // A status change only starts or stops the check-ins; a cycle that is
                        // already running keeps its timer.
                        switch (playerStatus)
                        {
                            // Code4 and Busy end pursuit check-ins and arm officer check-ins when
                            // the interval is positive.
                            case PlayerStatus.Code4:
                            case PlayerStatus.Busy:
                                IsPursuitCheckInRunning = false;
                                if (ConfigHandler.OfficerCheckInterval > 0 && !IsOfficerChecksRunning)
                                {
                                    Logging.Debug(string.Format("starting officer check with interval set to {0}", ConfigHandler.OfficerCheckInterval * 60), nameof(DispatchHandler));
                                    IsOfficerChecksRunning = true;
                                    IsOfficerCheckIntervalReset = false;
                                    OfficerCheckAttempts = 0;
                                    OfficerCheckTimer = 0;
                                }
                                break;
                            // Arms pursuit check-ins but leaves officer check-ins as they are.
                            case PlayerStatus.Pursuit:
                                if (ConfigHandler.PursuitCheckInInterval > 0 && !IsPursuitCheckInRunning)
                                {
                                    Logging.Debug(string.Format("starting pursuit check with interval set to {0}", ConfigHandler.PursuitCheckInInterval * 60), nameof(DispatchHandler));
                                    IsPursuitCheckInRunning = true;
                                    IsPursuitCheckInIntervalReset = false;
                                    PursuitCheckInAttempts = 0;
                                    PursuitCheckInTimer = 0;
                                }
                                break;
                            // Each listed status cancels both kinds of check-in; a status not
                            // listed here changes neither.
                            case PlayerStatus.Available:
                            case PlayerStatus.Dispatched:
                            case PlayerStatus.OnScene:
                            case PlayerStatus.Transport:
                            case PlayerStatus.FortyTwo:
                            case PlayerStatus.OffDuty:
                            case PlayerStatus.Panic:
                            case PlayerStatus.Arriving:
                            case PlayerStatus.Responding:
                                IsOfficerChecksRunning = false;
                                IsPursuitCheckInRunning = false;
                                break;
                        }
                    }
                }

                // Handled before the officer tick, so counting starts again from zero on this same
                // tick. It also drops any pending offer and re-arms the check-ins only while the
                // status is Code4 or Busy.
                if (IsOfficerCheckIntervalReset)
                {
                    Logging.Debug(string.Format("detected change to OfficerCheckInterval to {0}, resetting timer", ConfigHandler.OfficerCheckInterval * 60), nameof(DispatchHandler));
                    IsOfficerCheckIntervalReset = false;
                    BackupType = BackupRequestType.None;
                    OfficerCheckTimer = 0;
                    OfficerCheckAttempts = 0;
                    if (!IsOfficerChecksRunning && ConfigHandler.OfficerCheckInterval > 0)
                    {
                        PlayerStatus status = PlayerHandler.GetStatus();
                        if (status == PlayerStatus.Code4 || status == PlayerStatus.Busy)
                        {
                            Logging.Debug(string.Format("starting officer check with interval set to {0}", ConfigHandler.OfficerCheckInterval * 60), nameof(DispatchHandler));
                            IsOfficerChecksRunning = true;
                        }
                    }
                }

                // With an interval of 5: a report request at tick 300, a second at 360, a Code3
                // backup offer at 420 and a panic call at 480, unless the player answers in
                // between.
                if (ConfigHandler.OfficerCheckInterval > 0 && IsOfficerChecksRunning)
                {
                    OfficerCheckTimer++;
                    // The interval modulo matters only while attempts is 0; after the first
                    // request, each further step follows every 60 ticks.
                    if (OfficerCheckAttempts == 0 && OfficerCheckTimer % (ConfigHandler.OfficerCheckInterval * 60) == 0)
                    {
                        // initial check in at ConfigHandler.OfficerCheckInterval * 60
                        Logging.Debug("making initial request for check in", nameof(DispatchHandler));
                        RequestOfficerReport();
                        OfficerCheckAttempts++;
                    }
                    else if (OfficerCheckAttempts > 0 && OfficerCheckTimer % 60 == 0)
                    {
                        // The counter increments after each step. At step 3 the check-ins stop, so
                        // step 4 is never reached while they are running.
                        switch (OfficerCheckAttempts)
                        {
                            case 1:
                                // second check in at ConfigHandler.OfficerCheckInterval * 60 + 60
                                Logging.Debug("making second request for check in", nameof(DispatchHandler));
                                RequestOfficerReport();
                                break;
                            case 2:
                                // offer backup at ConfigHandler.OfficerCheckInterval * 60 + 120
                                Logging.Debug("offering backup due to lack of response", nameof(DispatchHandler));
                                OfferBackup(BackupRequestType.Code3, 0, "attention_offer_backup");
                                break;
                            case 3:
                                // no response, send Panic at ConfigHandler.OfficerCheckInterval * 60 + 180
                                Logging.Debug("no response from player, sending Panic", nameof(DispatchHandler));
                                Backup.Panic();
                                // After the panic call, officer check-ins stay off until a status
                                // change or an interval reset arms them again.
                                IsOfficerChecksRunning = false;
                                BackupType = BackupRequestType.None;
                                break;
                        }
                        OfficerCheckAttempts++;
                    }
                }

                // Same schedule as the officer check-ins, using PursuitCheckInInterval, with a
                // Pursuit-type backup offer at step 2.
                if (ConfigHandler.PursuitCheckInInterval > 0 && IsPursuitCheckInRunning)
                {
                    PursuitCheckInTimer++;
                    if (PursuitCheckInAttempts == 0 && PursuitCheckInTimer % (ConfigHandler.PursuitCheckInInterval * 60) == 0)
                    {
                        Logging.Debug("making initial request for Pursuit check in", nameof(DispatchHandler));
                        RequestPursuitReport();
                        PursuitCheckInAttempts++;
                    }
                    else if (PursuitCheckInAttempts > 0 && PursuitCheckInTimer % 60 == 0)
                    {
                        switch (PursuitCheckInAttempts)
                        {
                            case 1:
                                // second check in
                                Logging.Debug("making second request for pursuit check in", nameof(DispatchHandler));
                                RequestPursuitReport();
                                break;
                            case 2:
                                // offer backup
                                Logging.Debug("offering pursuit backup due to lack of response", nameof(DispatchHandler));
                                OfferBackup(BackupRequestType.Pursuit, 0, "attention_offer_backup");
                                break;
                            case 3:
                                // no response, send Panic
                                Logging.Debug("no response from player, sending Panic", nameof(DispatchHandler));
                                Backup.Panic();
                                IsPursuitCheckInRunning = false;
                                BackupType = BackupRequestType.None;
                                break;
                        }
                        PursuitCheckInAttempts++;
                    }
                }

                // Runs after the pursuit tick, so that tick's increment is thrown away. Check-ins
                // are re-armed only when the current status is Pursuit.
                if (IsPursuitCheckInIntervalReset)
                {
                    Logging.Debug(string.Format("detected change to PursuitCheckInInterval to {0}, resetting timer", ConfigHandler.PursuitCheckInInterval * 60), nameof(DispatchHandler));
                    IsPursuitCheckInIntervalReset = false;
                    BackupType = BackupRequestType.None;
                    PursuitCheckInTimer = 0;
                    PursuitCheckInAttempts = 0;
                    if (!IsPursuitCheckInRunning && ConfigHandler.PursuitCheckInInterval > 0 && PlayerHandler.GetStatus() == PlayerStatus.Pursuit)
                    {
                        Logging.Debug(string.Format("starting Pursuit check in's with interval set to {0}", ConfigHandler.PursuitCheckInInterval * 60), nameof(DispatchHandler));
                        IsPursuitCheckInRunning = true;
                    }
                }

                // Acts only on a change between the snapshot and the last handled state. Flipping
                // IsPlayerAlive means each death or revival is handled once. While HandleDeath is
                // off, IsPlayerAlive is not updated.
                if (ConfigHandler.HandleDeath && _isPlayerAliveSnapshot != IsPlayerAlive)
                {
                    IsPlayerAlive = !IsPlayerAlive;
                    if (IsPlayerAlive)
                    {
                        // Revival sets the status to Arriving.
                        StatusHandler.SetStatus(PlayerStatus.Arriving, false, true);
                    }
                    else
                    {
                        // Death fires a "clear" action event.
                        Events.FireActionEvent("clear");
                    }
                }
            }
        }

        /// <summary>
        /// Shown at both officer report steps, with the "report" sound.
        /// </summary>
        private static void RequestOfficerReport()
        {
            Notifications.DispatchMessage("Report.");
            SoundHandler.Play("report", false, true);
        }

        /// <summary>
        /// Pursuit version of the report request, with the same sound.
        /// </summary>
        private static void RequestPursuitReport()
        {
            Notifications.DispatchMessage("Is it safe to continue the current pursuit?");
            SoundHandler.Play("report", false, true);
        }

        /// <summary>
        /// Runs on whatever thread raises the event. "garbled" is answered at once and is neither
        /// invoked nor queued. Any other action goes to ActionHandler with the stored guid and is
        /// then queued for the dispatcher's next unpaused tick.
        /// </summary>
        private void Events_OnAction(string action)
        {
            Logging.Debug("received action: " + action + ", invoking ActionHandler", nameof(DispatchHandler));

            if (object.Equals(action, "garbled"))
            {
                // With the generic response on, only the copy sound plays, in place of a "Say
                // again." message.
                if (ConfigHandler.UseGenericResponse)
                {
                    SoundHandler.Play("copy", false, true);
                }
                else
                {
                    Notifications.DispatchMessage("Say again.");
                }
            }
            else
            {
                _actionHandler.InvokeAction(action, _actionGuid);

                Logging.Debug("adding to dispatcher queue", nameof(DispatchHandler));
                ActionQueue.Enqueue(action);
            }
        }

        /// <summary>
        /// OnPlayerStatusChange handler. Cached into a field and subscribed via
        /// Delegate.CreateDelegate. Enqueues the new status for the dispatcher thread,
        /// which starts/cancels the officer & pursuit check-in timers.
        /// </summary>
        private void Events_OnPlayerStatusChange(PlayerStatus playerStatus)
        {
            StatusQueue.Enqueue(playerStatus);
        }

        /// <summary>
        /// Values are fixed explicitly; None is 0, the default, and means no offer is pending.
        /// </summary>
        public enum BackupRequestType
        {
            None = 0,
            Armed = 1,
            Code2 = 2,
            Code3 = 3,
            Death = 4,
            Fight = 5,
            Injury = 6,
            Pursuit = 7,
            Traffic = 8,
            Transport = 9,
        }
    }
}
