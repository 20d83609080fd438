using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using EltaRen.Core;
using Rage;

namespace EltaRen.Data
{
    /// <summary>An in-person meeting a ped agreed to by phone.</summary>
    internal class ScheduledMeetup
    {
        public string Id { get; set; }
        public string OfficerName { get; set; }
        public string PedIdentityKey { get; set; }
        public string PedFullName { get; set; }
        public string Phone { get; set; }
        public string LandmarkId { get; set; }
        public string LandmarkLabel { get; set; }
        public float LocationX { get; set; }
        public float LocationY { get; set; }
        public float LocationZ { get; set; }
        public string Reason { get; set; }
        /// <summary>Pending, Arrived, Engaged, Met, Missed, Cancelled or Declined.</summary>
        public string Status { get; set; }
        public DateTime RequestedAt { get; set; }
        public DateTime ScheduledFor { get; set; }
        public DateTime? ArrivedAt { get; set; }
        public DateTime? EngagedAt { get; set; }
        public bool FollowUpSent { get; set; }

        [ScriptIgnore]
        public Vector3 LocationVec => new Vector3(LocationX, LocationY, LocationZ);

        internal ScheduledMeetup Copy() => (ScheduledMeetup)MemberwiseClone();
    }

    /// <summary>Phone meetups, kept in meetups.json.</summary>
    internal static class MeetupStore
    {
        private static readonly string[] ActiveStatuses = { "Pending", "Arrived", "Engaged" };
        private static readonly object _lock = new object();
        private static List<ScheduledMeetup> _meetups = new List<ScheduledMeetup>();
        private static string _path;

        public static event Action MeetupsChanged;

        /// <summary>Loads the file; a missing or bad file starts empty. Times come back as local time.</summary>
        public static void Initialize(string filePath)
        {
            _path = filePath;
            var loaded = JsonFile.Load<List<ScheduledMeetup>>(_path, "MeetupStore") ?? new List<ScheduledMeetup>();
            foreach (var m in loaded)
            {
                m.RequestedAt = m.RequestedAt.ToLocalTime();
                m.ScheduledFor = m.ScheduledFor.ToLocalTime();
                m.ArrivedAt = m.ArrivedAt?.ToLocalTime();
                m.EngagedAt = m.EngagedAt?.ToLocalTime();
            }
            lock (_lock) _meetups = loaded;
            JsonFile.Raise(MeetupsChanged, "MeetupStore.MeetupsChanged");
        }

        /// <summary>Copies of the officer's meetups, soonest first.</summary>
        public static IEnumerable<ScheduledMeetup> AllForOfficer(string officer)
        {
            lock (_lock) return _meetups.Where(m => string.Equals(m.OfficerName, officer, StringComparison.OrdinalIgnoreCase)).OrderBy(m => m.ScheduledFor).Select(m => m.Copy()).ToList();
        }

        /// <summary>Copies of every Pending, Arrived or Engaged meetup.</summary>
        public static List<ScheduledMeetup> AllActive()
        {
            lock (_lock) return _meetups.Where(m => ActiveStatuses.Contains(m.Status)).Select(m => m.Copy()).ToList();
        }

        public static ScheduledMeetup ById(string id)
        {
            lock (_lock) return _meetups.FirstOrDefault(m => m.Id == id)?.Copy();
        }

        /// <summary>Stores a new meetup (Id filled in when empty) and returns it.</summary>
        public static ScheduledMeetup Add(ScheduledMeetup meetup)
        {
            if (string.IsNullOrEmpty(meetup.Id)) meetup.Id = Guid.NewGuid().ToString("N");
            lock (_lock)
            {
                _meetups.Add(meetup.Copy());
                JsonFile.Save(_path, _meetups, "MeetupStore");
            }
            JsonFile.Raise(MeetupsChanged, "MeetupStore.MeetupsChanged");
            return meetup;
        }

        public static void SetStatus(string id, string status) => Update(id, m => m.Status = status);

        /// <summary>Changes one meetup in place, saves and raises the change event; an unknown id does nothing.</summary>
        public static void Update(string id, Action<ScheduledMeetup> mutate)
        {
            lock (_lock)
            {
                var m = _meetups.FirstOrDefault(x => x.Id == id);
                if (m == null || mutate == null) return;
                mutate(m);
                JsonFile.Save(_path, _meetups, "MeetupStore");
            }
            JsonFile.Raise(MeetupsChanged, "MeetupStore.MeetupsChanged");
        }
    }
}
