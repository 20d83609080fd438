// Stand-in for the IPT.Common library: the player's duty status and callsign, their change event, dispatch messages.
using System;

namespace IPT.Common
{
    // Every name the plug-ins write (their files use different sets); each has its own value.
    public enum PlayerStatus
    {
        Available, Busy, EnRoute, OnScene, Investigating, MealBreak, OnPatrol, OutOfService, Panic, InPursuit, Returning,
        TrafficStop, ReturnToStation, AtScene, Arriving, Code4, Dispatched, FortyTwo, OffDuty, Pursuit, Responding, Transport,
        BackupDelayed, Code6, OnDuty, PursuitBackup, PursuitInitiated, Scene, Stop, WithColleague, ApproachingScene, Arrived,
        Backup, CallForBackup, EnrouteToBackup, NotEnrolled, Training, Transporting,
        AVAILABLE, BUSY, INVESTIGATION, ON_PATROL, PANIC, PURSUIT, RETURN_TO_STATION, SCENE, TRAFFIC_STOP,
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
                LSPD_First_Response.Mod.API.Functions.SetPlayerAvailableForCalls(status is PlayerStatus.Available or PlayerStatus.AVAILABLE
                    or PlayerStatus.OnPatrol or PlayerStatus.ON_PATROL or PlayerStatus.OnDuty or PlayerStatus.WithColleague);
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
