// Stand-in for the police-mod layer's ("LSPD First Response") own player controls (going on duty, pulling a car over,
// accepting and ending callouts), driven by the runner's typed commands through reflection.
using System;
using System.Linq;
using LSPD_First_Response.Mod.API;
using Rage;

namespace LSPD_First_Response.StandIn
{
    internal static class Host
    {
        /// <summary>One line of what the player would see or hear.</summary>
        internal static void Say(string line) { lock (Console.Out) { Console.Out.WriteLine((line ?? "").Replace("\r", "").Replace("\n", "\\n")); Console.Out.Flush(); } }
    }

    public static class HostCommands
    {
        /// <summary>Goes on or off duty and raises Functions.OnOnDutyStateChanged.</summary>
        public static void Duty(bool on)
        {
            Host.Say(on ? "[lspdfr] on duty" : "[lspdfr] off duty");
            Functions.RaiseOnDuty(on);
        }

        /// <summary>Ends the pullover in progress; else pulls over the nearest vehicle within 50 m (given a driver if it has none), or one spawned 10 m in front.</summary>
        public static void Pullover()
        {
            if (Functions.EndPullover()) return;
            var me = Game.LocalPlayer.Character;
            var v = World.GetAllVehicles().Where(x => x != me.CurrentVehicle && x.DistanceTo(me) < 50f).OrderBy(x => x.DistanceTo(me)).FirstOrDefault()
                ?? new Vehicle("premier", World.GetNextPositionOnStreet(me.GetOffsetPositionFront(10f)), me.Heading);
            if (v.Driver == null) v.CreateRandomDriver();
            Functions.StartPullover(v);
        }

        /// <summary>"offer [NAME]": offers the named callout, or one chosen by probability; "accept": accepts the callout on offer,
        /// offering one first if none is; "end": ends the callout.</summary>
        public static void Callout(string action, string name = null)
        {
            switch ((action ?? "").Trim().ToLowerInvariant())
            {
                case "offer": CalloutHost.Offer(name); break;
                case "accept": CalloutHost.Accept(); break;
                case "end": CalloutHost.Stop(true); break;
                default: Host.Say("[callout] unknown action: " + action + " (offer [NAME]|accept|end)"); break;
            }
        }
    }
}
