using System;
using System.Collections.Generic;
using EltaRen.Core;
using LSPD_First_Response.Mod.API;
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
    /// <see cref="Current"/>, a running one is marked accepted, and one that goes away is finished
    /// and written to <see cref="CalloutHistoryStore"/>. <see cref="MostRecent"/> keeps the last one.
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
                    Log.Info("CalloutTracker: callout '" + name + "' displayed.");
                    JsonFile.Raise(SnapshotChanged, "CalloutTracker.SnapshotChanged");
                }
            }
            var cur = _current;
            if (cur != null && cur.AcceptedAt == null && Functions.IsCalloutRunning())
            {
                cur.AcceptedAt = DateTime.UtcNow;
                cur.Status = "Accepted";
                JsonFile.Raise(SnapshotChanged, "CalloutTracker.SnapshotChanged");
            }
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
