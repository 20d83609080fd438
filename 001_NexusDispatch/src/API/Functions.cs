using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using NexusDispatch.Actions;
using NexusDispatch.Handlers;
using Rage;

namespace NexusDispatch.API
{
    /// <summary>
    /// Public entry points for other plugins; each status change goes through StatusHandler with
    /// the caller's sound and notification flags.
    /// </summary>
    public static class Functions
    {
        /// <summary>
        /// Changes player status to available.
        /// </summary>
        public static void Available(bool playDefaultSound, bool playDefaultNotification)
        {
            StatusHandler.SetStatus(IPT.Common.PlayerStatus.AVAILABLE, playDefaultSound, playDefaultNotification);
        }

        /// <summary>
        /// Changes player status to busy.
        /// </summary>
        public static void Busy(bool playDefaultSound, bool playDefaultNotification)
        {
            StatusHandler.SetStatus(IPT.Common.PlayerStatus.BUSY, playDefaultSound, playDefaultNotification);
        }

        /// <summary>
        /// Changes player status to in pursuit.
        /// </summary>
        public static void InPursit(bool playDefaultSound, bool playDefaultNotification)
        {
            StatusHandler.SetStatus(IPT.Common.PlayerStatus.PURSUIT, playDefaultSound, playDefaultNotification);
        }

        /// <summary>
        /// Changes player status to investigating.
        /// </summary>
        public static void Investigating(bool playDefaultSound, bool playDefaultNotification)
        {
            StatusHandler.SetStatus(IPT.Common.PlayerStatus.INVESTIGATION, playDefaultSound, playDefaultNotification);
        }

        /// <summary>
        /// Checks to see if the player is currently speaking to dispatch.
        /// </summary>
        public static bool IsListening()
        {
            // Reflects the flag the push-to-talk listener sets during a dispatch press; unit-talk
            // presses never set it.
            return SpeechHandler.IsListening;
        }

        /// <summary>
        /// Initiates a panic call request.
        /// </summary>
        public static void Panic()
        {
            Backup.Panic();
        }

        /// <summary>
        /// Changes player status to panic.
        /// </summary>
        public static void SetPanicStatus(bool playDefaultSound, bool playDefaultNotification)
        {
            StatusHandler.SetStatus(IPT.Common.PlayerStatus.PANIC, playDefaultSound, playDefaultNotification);
        }

        /// <summary>
        /// Changes player status to returning to station.
        /// </summary>
        public static void ReturnToStation(bool playDefaultSound, bool playDefaultNotification)
        {
            StatusHandler.SetStatus(IPT.Common.PlayerStatus.RETURN_TO_STATION, playDefaultSound, playDefaultNotification);
        }

        /// <summary>
        /// Changes player status to on scene.
        /// </summary>
        public static void Scene(bool playDefaultSound, bool playDefaultNotification)
        {
            StatusHandler.SetStatus(IPT.Common.PlayerStatus.SCENE, playDefaultSound, playDefaultNotification);
        }

        /// <summary>
        /// Changes player status to on patrol.
        /// </summary>
        public static void StartPatrol(bool playDefaultSound, bool playDefaultNotification)
        {
            // Unlike the other status methods, the default status sound is always suppressed here
            // and the "startpatrol" clip is played instead when a sound is requested.
            StatusHandler.SetStatus(IPT.Common.PlayerStatus.ON_PATROL, false, playDefaultNotification);
            if (playDefaultSound)
                SoundHandler.Play("startpatrol", false, false);
        }

        /// <summary>
        /// Changes player status to traffic stop.
        /// </summary>
        public static void TrafficStop(bool playDefaultSound, bool playDefaultNotification)
        {
            StatusHandler.SetStatus(IPT.Common.PlayerStatus.TRAFFIC_STOP, playDefaultSound, playDefaultNotification);
        }
    }
}
