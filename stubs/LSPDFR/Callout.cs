// Stand-in for the police-mod layer's ("LSPD First Response") callout framework: Callout, CalloutInfoAttribute,
// CalloutProbability, and the host side that offers, accepts, ticks and ends callouts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.StandIn;
using Rage;

namespace LSPD_First_Response.Mod.Callouts
{
    public enum CalloutProbability { Medium = 2, High = 3 }

    [AttributeUsage(AttributeTargets.Class)]
    public class CalloutInfoAttribute : Attribute
    {
        public CalloutInfoAttribute(string name, CalloutProbability probability) { Name = name; Probability = probability; }
        internal string Name { get; }
        internal CalloutProbability Probability { get; }
    }

    /// <summary>A callout: OnBeforeCalloutDisplayed, OnCalloutDisplayed, OnCalloutAccepted / OnCalloutNotAccepted, Process each tick, End.</summary>
    public abstract class Callout
    {
        internal readonly CalloutHandle Handle;
        internal volatile bool Ended, EndRequested;
        private float minDistance = -1;
        private Vector3 minDistancePos;
        private Blip areaBlip;

        protected Callout() { Handle = new CalloutHandle(this); }
        public string CalloutMessage { get; set; }
        public Vector3 CalloutPosition { get; set; }
        public string CalloutAdvisory { get; set; }

        public void AddMinimumDistanceCheck(float minimumDistance, Vector3 position) { minDistance = minimumDistance; minDistancePos = position; }
        public void ShowCalloutAreaBlipBeforeAccepting(Vector3 position, float radius) { RemoveAreaBlip(); areaBlip = new Blip(position, radius); }

        public virtual bool OnBeforeCalloutDisplayed() => true;
        public virtual void OnCalloutDisplayed() { }
        public virtual bool OnCalloutAccepted() => true;
        public virtual void OnCalloutNotAccepted() { }
        public virtual void Process() { }
        public virtual void End() { Ended = true; }

        internal bool PlayerTooClose => minDistance >= 0 && Game.LocalPlayer.Character.Position.DistanceTo(minDistancePos) < minDistance;
        internal void RemoveAreaBlip() { if (areaBlip != null && areaBlip.Exists()) areaBlip.Delete(); areaBlip = null; }
    }
}

namespace LSPD_First_Response.StandIn
{
    using LSPD_First_Response.Mod.Callouts;

    internal sealed class CalloutHandle : LHandle
    {
        internal readonly Callout Callout;
        internal CalloutHandle(Callout c) { Callout = c; }
        internal string Name => CalloutHost.NameOf(Callout.GetType());
    }

    /// <summary>The host side of callouts: the registered types, the one offered or running, its fiber.</summary>
    internal static class CalloutHost
    {
        private static readonly object Gate = new object();
        private static readonly List<Type> Registered = new List<Type>();
        private static readonly Random Rng = new Random();
        internal static volatile Callout Current;
        private static volatile bool accepted;
        internal static bool Running => Current != null && accepted;

        internal static string NameOf(Type t) => t.GetCustomAttribute<CalloutInfoAttribute>()?.Name ?? t.Name;
        internal static void Register(Type t) { lock (Gate) Registered.Add(t); }

        /// <summary>Offers the named callout, or with no name one chosen by probability; true when one is on offer.</summary>
        internal static bool Offer(string name)
        {
            lock (Gate)
            {
                if (Current != null) { Host.Say("[callout] busy: " + NameOf(Current.GetType()) + " is " + (accepted ? "running" : "on offer")); return false; }
                Type t = name != null ? Registered.FirstOrDefault(x => NameOf(x) == name) : Pick();
                if (t == null) { Host.Say(name != null ? "[callout] unknown callout: " + name : "[callout] none to offer"); return false; }
                var c = (Callout)Activator.CreateInstance(t, true);
                Current = c; accepted = false;
                bool ok = false;
                try
                {
                    ok = c.OnBeforeCalloutDisplayed() && !c.EndRequested;
                    if (ok && c.PlayerTooClose) { ok = false; Host.Say("[callout] " + NameOf(t) + " not offered: player too close"); }
                }
                catch (Exception e) { ok = false; Host.Say("[callout] " + t.Name + ".OnBeforeCalloutDisplayed threw: " + e.Message); }
                if (!ok) { c.RemoveAreaBlip(); Current = null; Host.Say("[callout] " + NameOf(t) + " not offered"); return false; }
                Host.Say("[callout] offered: " + c.CalloutMessage);
                if (!string.IsNullOrEmpty(c.CalloutAdvisory)) Host.Say("[callout] advisory: " + c.CalloutAdvisory);
                try { c.OnCalloutDisplayed(); } catch (Exception e) { Host.Say("[callout] OnCalloutDisplayed threw: " + e.Message); }
                return true;
            }
        }

        private static Type Pick()
        {
            int total = Registered.Sum(Weight);
            if (total == 0) return null;
            int r = Rng.Next(total);
            foreach (var t in Registered) { r -= Weight(t); if (r < 0) return t; }
            return null;
        }

        private static int Weight(Type t) => (int)(t.GetCustomAttribute<CalloutInfoAttribute>()?.Probability ?? CalloutProbability.Medium);

        /// <summary>Accepts the callout on offer (offering one first if none is) and runs it on its own fiber until it ends.</summary>
        internal static void Accept()
        {
            Callout c;
            lock (Gate)
            {
                if (Current == null && !Offer(null)) return;
                if (accepted) { Host.Say("[callout] already running: " + Current.CalloutMessage); return; }
                c = Current; accepted = true;
                c.RemoveAreaBlip();
            }
            Host.Say("[callout] accepted: " + c.CalloutMessage);
            GameFiber.StartNew(() =>
            {
                bool ok = false;
                try { ok = c.OnCalloutAccepted(); } catch (Exception e) { Host.Say("[callout] OnCalloutAccepted threw: " + e.Message); }
                if (!ok) Host.Say("[callout] aborted: " + c.CalloutMessage);
                while (ok && !c.Ended && !c.EndRequested)
                {
                    try { c.Process(); } catch (Exception e) { Host.Say("[callout] Process threw: " + e.Message); break; }
                    GameFiber.Yield();
                }
                if (!c.Ended) { try { c.End(); } catch (Exception e) { Host.Say("[callout] End threw: " + e.Message); } }
                c.Ended = true;
                lock (Gate) if (Current == c) Current = null;
                Host.Say("[callout] ended: " + c.CalloutMessage);
            }, "LSPDFR callout");
        }

        /// <summary>Ends the callout on offer (not accepted) or running; with wait, until its fiber has called End.</summary>
        internal static void Stop(bool wait)
        {
            Callout c;
            lock (Gate)
            {
                c = Current;
                if (c == null) { if (wait) Host.Say("[callout] none running"); return; }
                c.EndRequested = true;
                if (!accepted)
                {
                    c.RemoveAreaBlip(); Current = null;
                    try { c.OnCalloutNotAccepted(); } catch (Exception e) { Host.Say("[callout] OnCalloutNotAccepted threw: " + e.Message); }
                    Host.Say("[callout] not accepted: " + c.CalloutMessage);
                    return;
                }
            }
            for (int i = 0; wait && !c.Ended && i < 100; i++) Thread.Sleep(50);
        }
    }
}
