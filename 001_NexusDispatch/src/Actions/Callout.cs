using IPT.Common;
using LSPD_First_Response.Mod.API;
using NexusDispatch.Handlers;
using NexusDispatch.Util;
using Rage;

namespace NexusDispatch.Actions
{
    /// <summary>
    /// Radio replies to a callout from dispatch.
    /// </summary>
    public static class Callout
    {
        /// <summary>Accepts the callout on offer (a running one stays as it is), acknowledges it ("10-4" and callsign) and sets the status to en route.</summary>
        public static void Accept()
        {
            LHandle callout = Functions.GetCurrentCallout();
            if (callout == null)
            {
                Logging.Warning("accept heard but no callout is on offer", "Callout");
                Game.DisplaySubtitle("There is no callout to accept.");
                return;
            }
            Functions.AcceptPendingCallout(callout);
            SoundHandler.Play("accept");
            StatusHandler.SetStatus(PlayerStatus.EnRoute, playSound: false);
        }
    }
}
