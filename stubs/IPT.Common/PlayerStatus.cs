// Stand-in for the IPT.Common library: the player's duty status and callsign, their change event, dispatch messages.
using System;

namespace IPT.Common
{
    // Every name the plug-ins write (their files use different sets); the names one status goes by, as the files pair
    // them (StatusHandler's sound table: OnDuty is "available"; API/Functions.cs and Actions/Status.cs by method), share its value.
    public enum PlayerStatus
    {
        Available, OnDuty = Available, AVAILABLE = Available, Busy, BUSY = Busy, EnRoute, OnScene, AtScene = OnScene, Scene = OnScene,
        SCENE = OnScene, Investigating, INVESTIGATION = Investigating, MealBreak, OnPatrol, ON_PATROL = OnPatrol, OutOfService,
        Panic, PANIC = Panic, Pursuit, InPursuit = Pursuit, PURSUIT = Pursuit, ReturnToStation, Returning = ReturnToStation,
        RETURN_TO_STATION = ReturnToStation, TrafficStop, Stop = TrafficStop, TRAFFIC_STOP = TrafficStop, Arriving, Code4, Dispatched,
        FortyTwo, OffDuty, Responding, Transport, BackupDelayed, Code6, PursuitBackup, PursuitInitiated, WithColleague,
        ApproachingScene, Arrived, Backup, CallForBackup, EnrouteToBackup, NotEnrolled, Training, Transporting,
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
