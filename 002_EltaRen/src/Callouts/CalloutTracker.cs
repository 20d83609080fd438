using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EltaRen.Callouts.Llm;
using EltaRen.Core;
using EltaRen.Data;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;

namespace EltaRen.Callouts
{
    /// <summary>A note added to a callout.</summary>
    internal class CalloutNoteEntry
    {
        public string Text { get; set; }
        public string Source { get; set; }
        public DateTime Timestamp { get; set; }
    }

    /// <summary>The state of one callout as the tracker last saw it (times in UTC).</summary>
    internal class CalloutSnapshot
    {
        public string Name { get; set; }
        public string InternalName { get; set; }
        /// <summary>"Displayed", "Accepted", "Finished" or "Not accepted".</summary>
        public string Status { get; set; }
        public DateTime DisplayedAt { get; set; }
        public DateTime? AcceptedAt { get; set; }
        public DateTime? FinishedAt { get; set; }
        public string StreetName { get; set; } = "";
        public string Area { get; set; } = "";
        public float LocationX { get; set; }
        public float LocationY { get; set; }
        public float LocationZ { get; set; }
        public bool HasCalloutInterfaceData { get; set; }
        public string Description { get; set; } = "";
        public string Priority { get; set; } = "";
        public string CalloutAddress { get; set; } = "";
        public string County { get; set; } = "";
        public string Agency { get; set; } = "";
        public string Unit { get; set; } = "";
        public string IncidentStatus { get; set; } = "";
        public string[] Messages { get; set; } = new string[0];
        public List<CalloutNoteEntry> Notes { get; set; } = new List<CalloutNoteEntry>();
    }

    /// <summary>
    /// Follows LSPDFR's current callout on a fiber (every 500 ms): a new callout becomes
    /// <see cref="Current"/>, described from the callout and CalloutInterface on each poll, a running one
    /// is marked accepted, and one that goes away is finished and written to <see cref="CalloutHistoryStore"/>.
    /// <see cref="MostRecent"/> keeps the last one.
    /// </summary>
    internal static class CalloutTracker
    {
        private const int PollMs = 500;
        private static volatile bool _running;
        private static LHandle _handle;
        private static volatile CalloutSnapshot _current, _mostRecent;

        /// <summary>The callout on offer or running, or null.</summary>
        public static CalloutSnapshot Current => _current;
        /// <summary>The current or last callout, or null when none has been seen.</summary>
        public static CalloutSnapshot MostRecent => _mostRecent;

        public static event Action SnapshotChanged;

        public static void Start()
        {
            if (_running) return;
            _running = true;
            GameFiber.StartNew(() =>
            {
                while (_running)
                {
                    try { Tick(); }
                    catch (Exception ex) { Log.Warn("CalloutTracker.Tick threw — " + ex.Message); }
                    try { GameFiber.Sleep(PollMs); } catch { return; }
                }
            }, "EltaRen.CalloutTracker");
            Log.Info("CalloutTracker: started.");
        }

        public static void Stop()
        {
            _running = false;
            Log.Info("CalloutTracker: stopped.");
        }

        private static void Tick()
        {
            LHandle h = Functions.GetCurrentCallout();
            if (h != _handle)
            {
                if (_current != null) Finish();
                _handle = h;
                if (h != null)
                {
                    string name = Functions.GetCalloutName(h) ?? "Callout";
                    _current = _mostRecent = new CalloutSnapshot { Name = name, InternalName = name, Status = "Displayed", DisplayedAt = DateTime.UtcNow };
                    Describe(_current, h);
                    Log.Info("CalloutTracker: callout '" + _current.Name + "' displayed.");
                    JsonFile.Raise(SnapshotChanged, "CalloutTracker.SnapshotChanged");
                }
            }
            else if (_current != null) Describe(_current, h);
            var cur = _current;
            if (cur != null && cur.AcceptedAt == null && Functions.IsCalloutRunning())
            {
                cur.AcceptedAt = DateTime.UtcNow;
                cur.Status = "Accepted";
                JsonFile.Raise(SnapshotChanged, "CalloutTracker.SnapshotChanged");
            }
        }

        /// <summary>
        /// Fills the snapshot from the callout behind the handle (its message, advisory, position, street and zone; an LLM call
        /// is named by its message) and, when CalloutInterface runs, from the callout's CalloutInterface attribute (priority,
        /// agency, description) and CalloutInterface's incident for it (status, notes).
        /// </summary>
        private static void Describe(CalloutSnapshot s, LHandle h)
        {
            var c = h?.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Select(f => f.GetValue(h)).OfType<Callout>().FirstOrDefault();
            if (c == null) return;
            if (c is LlmDynamicCallout && !string.IsNullOrWhiteSpace(c.CalloutMessage)) s.Name = c.CalloutMessage;
            Vector3 p = c.CalloutPosition;
            (s.LocationX, s.LocationY, s.LocationZ, s.Description) = (p.X, p.Y, p.Z, c.CalloutAdvisory ?? "");
            s.StreetName = World.GetStreetName(p) ?? "";
            s.Area = ZoneDefinitions.FriendlyNameFor(Functions.GetZoneAtPosition(p)?.GameName);
            s.Messages = new[] { c.CalloutMessage }.Where(m => !string.IsNullOrWhiteSpace(m)).ToArray();

            var ci = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "CalloutInterface");
            var attr = c.GetType().GetCustomAttributes(false).FirstOrDefault(a => a.GetType().Name == "CalloutInterfaceAttribute");
            var items = Member(Member(Member(Member(ci?.GetType("CalloutInterface.CalloutInterface")?.GetProperty("Instance")?.GetValue(null),
                "terminal"), "IncidentViewController"), "Model"), "Items") as IList;
            object inc = null;
            if (items != null) lock (items) inc = items.Cast<object>().LastOrDefault(i => Member(i, "FriendlyName") as string == c.CalloutMessage);
            if (ci == null || attr == null && inc == null) return;
            s.HasCalloutInterfaceData = true;
            s.Priority = Member(attr, "Priority") as string ?? "";
            s.Agency = Member(attr, "Agency") as string ?? "";
            if (s.Description.Length == 0) s.Description = Member(attr, "Description") as string ?? "";
            s.IncidentStatus = Member(inc, "Status")?.ToString() ?? "";
            if (inc != null) lock (items) s.Messages = s.Messages.Concat(((IEnumerable)Member(inc, "Messages")).Cast<string>()).ToArray();
        }

        /// <summary>An instance property's or field's value (public or not), or null.</summary>
        private static object Member(object o, string name)
        {
            const BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            return o == null ? null : o.GetType().GetProperty(name, any)?.GetValue(o) ?? o.GetType().GetField(name, any)?.GetValue(o);
        }

        private static void Finish()
        {
            var s = _current;
            _current = null;
            s.FinishedAt = DateTime.UtcNow;
            s.Status = s.AcceptedAt.HasValue ? "Finished" : "Not accepted";
            Log.Info("CalloutTracker: callout '" + s.Name + "' " + s.Status.ToLowerInvariant() + ".");
            CalloutHistoryStore.Add(new CalloutHistoryEntry
            {
                Id = Guid.NewGuid().ToString("N"), Name = s.Name, InternalName = s.InternalName, Status = s.Status,
                DisplayedAtUtc = s.DisplayedAt, AcceptedAtUtc = s.AcceptedAt ?? DateTime.MinValue, FinishedAtUtc = s.FinishedAt.Value,
                StreetName = s.StreetName, Area = s.Area, LocationX = s.LocationX, LocationY = s.LocationY, LocationZ = s.LocationZ,
                HasCalloutInterfaceData = s.HasCalloutInterfaceData, Description = s.Description, Priority = s.Priority,
                CalloutAddress = s.CalloutAddress, County = s.County, Agency = s.Agency, Unit = s.Unit,
                IncidentStatus = s.IncidentStatus, Messages = s.Messages,
            });
            JsonFile.Raise(SnapshotChanged, "CalloutTracker.SnapshotChanged");
        }
    }
}
