// Stand-in for the IPT.Common library: the player's duty status and callsign, their change event, dispatch messages.
using System;

namespace IPT.Common
{
    // Every name the plug-ins write (their files use different sets); the names one status goes by, as the files pair
    // them (StatusHandler's sound table: OnDuty is "available"; API/Functions.cs and Actions/Status.cs by method), share its value.
    // Within a status the names stand so that Mono's ToString (a binary search over the declared values) gives the name
    // RadioUI's labels and colours match (Available, OnScene, Pursuit, ...).
    public enum PlayerStatus
    {
        OnDuty, AVAILABLE = OnDuty, Available = OnDuty, Busy, BUSY = Busy, EnRoute, AtScene, Scene = AtScene, OnScene = AtScene,
        SCENE = AtScene, INVESTIGATION, Investigating = INVESTIGATION, MealBreak, ON_PATROL, OnPatrol = ON_PATROL, OutOfService,
        PANIC, Panic = PANIC, InPursuit, PURSUIT = InPursuit, Pursuit = InPursuit, Returning, RETURN_TO_STATION = Returning,
        ReturnToStation = Returning, Stop, TRAFFIC_STOP = Stop, TrafficStop = Stop, Arriving, Code4, Dispatched, FortyTwo, OffDuty,
        Responding, Transport, BackupDelayed, Code6, PursuitBackup, PursuitInitiated, WithColleague, ApproachingScene, Arrived,
        Backup, CallForBackup, EnrouteToBackup, NotEnrolled, Training, Transporting,
    }
}

namespace IPT.Common.Events
{
    public static class Events
    {
        public static event Action<PlayerStatus> OnPlayerStatusChange;

        public static void FirePlayerStatusChange(PlayerStatus status) => OnPlayerStatusChange?.Invoke(status);
    }
}

namespace IPT.Common.Handlers
{
    public class PlayerStateManager
    {
        public static PlayerStateManager Instance { get; } = new PlayerStateManager();
        internal volatile PlayerStatus Status = PlayerStatus.Available;
        internal volatile string Callsign;

        internal void SetStatus(PlayerStatus status, bool sendNotification, bool handleAvailability)
        {
            Status = status;
            if (sendNotification) Rage.Game.DisplayNotification("~b~Status~w~: " + status);
            if (handleAvailability)
                LSPD_First_Response.Mod.API.Functions.SetPlayerAvailableForCalls(status is PlayerStatus.Available or PlayerStatus.WithColleague);
        }

        internal void SetCallsign(string callsign, int priority) => Callsign = callsign;
    }

    public static class PlayerHandler
    {
        public static PlayerStatus GetStatus() => PlayerStateManager.Instance.Status;

        public static string GetCallsign() => PlayerStateManager.Instance.Callsign;
    }
}

namespace IPT.Common.API
{
    public static class Notifications
    {
        public static void DispatchMessage(string message) => Rage.Game.DisplayNotification("~b~Dispatch~w~: " + message);
    }
}
