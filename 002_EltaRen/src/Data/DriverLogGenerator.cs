using System;
using System.Collections.Generic;
using System.Linq;

namespace EltaRen.Data
{
    /// <summary>One duty-status block of a log day.</summary>
    internal class DriverLogSegment
    {
        /// <summary>"OFF", "SB" (sleeper berth), "D" (driving) or "ON" (on duty, not driving).</summary>
        public string Status { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string Location { get; set; }
        public string Remarks { get; set; }
    }

    /// <summary>One day of a driver's hours-of-service log.</summary>
    internal class DriverLogDay
    {
        public DateTime Date { get; set; }
        public string StartLocation { get; set; }
        public string EndLocation { get; set; }
        public double DrivingHours { get; set; }
        /// <summary>Driving plus other on-duty time.</summary>
        public double OnDutyHours { get; set; }
        public double SleeperHours { get; set; }
        public double OffDutyHours { get; set; }
        public List<DriverLogSegment> Segments { get; set; } = new List<DriverLogSegment>();
    }

    /// <summary>
    /// Builds a repeatable 7-day log seeded from the driver name and week. Most drivers keep to the
    /// 11-hour and 60-hour rules; some have one over-long driving day, some work the whole week.
    /// Today's log runs up to the current time.
    /// </summary>
    internal static class DriverLogGenerator
    {
        private static readonly string[] Places =
        {
            "Port of Los Santos", "Elysian Island", "Cypress Flats", "La Mesa", "Murrieta Heights", "Davis",
            "LSIA Cargo", "Banning", "Harmony", "Sandy Shores", "Grapeseed", "Paleto Bay", "Chumash", "Route 68 truck stop",
        };

        /// <summary>The log for the week ending on <paramref name="weekOf"/>; null for a blank name.</summary>
        public static DriverLog Generate(string driverName, DateTime weekOf)
        {
            if (string.IsNullOrWhiteSpace(driverName)) return null;
            var name = driverName.Trim();
            var start = weekOf.Date.AddDays(-6);
            var rng = PedRecord.SeededRandom(name.ToLowerInvariant() + "|hos|" + start.ToString("yyyy-MM-dd"));
            bool longDay = rng.Next(100) < 15, fullWeek = rng.Next(100) < 12;
            int longDayIndex = rng.Next(7);
            string loc = Places[rng.Next(Places.Length)];
            var log = new DriverLog { DriverName = name, WeekStartDate = start };
            for (int i = 0; i < 7; i++)
            {
                var date = start.AddDays(i);
                var day = new DriverLogDay { Date = date, StartLocation = loc };
                var t = date;
                // A negative length runs the segment to midnight.
                void Add(string status, double hours, string where, string remarks)
                {
                    var end = hours < 0 ? date.AddDays(1) : t.AddMinutes(Math.Round(hours * 4) * 15);
                    day.Segments.Add(new DriverLogSegment { Status = status, StartTime = t, EndTime = end, Location = where, Remarks = remarks });
                    t = end;
                }
                bool rest = !fullWeek && (i == 1 || i == 4) && date != DateTime.Today;
                if (rest) Add("OFF", -1, loc, "Off duty");
                else
                {
                    Add(rng.Next(2) == 0 ? "SB" : "OFF", 4 + rng.Next(9) * 0.5, loc, "");
                    Add("ON", 0.5, loc, "Pre-trip inspection");
                    string mid = Places[rng.Next(Places.Length)], end = Places[rng.Next(Places.Length)];
                    double d1 = 3 + rng.Next(11) * 0.25, d2 = 2.5 + rng.Next(11) * 0.25;
                    if (longDay && i == longDayIndex) d2 = 11.5 - d1 + rng.Next(7) * 0.25;
                    Add("D", d1, loc, "En route to " + mid);
                    Add("ON", 0.5 + rng.Next(5) * 0.25, mid, "Loading / unloading");
                    Add("OFF", 0.5, mid, "30-minute break");
                    Add("D", d2, mid, "En route to " + end);
                    Add("ON", 0.25 + rng.Next(2) * 0.25, end, "Post-trip inspection");
                    Add(rng.Next(2) == 0 ? "SB" : "OFF", -1, end, "");
                    loc = end;
                }
                if (date == DateTime.Today)
                {
                    day.Segments.RemoveAll(s => s.StartTime >= DateTime.Now);
                    if (day.Segments.Count > 0) day.Segments[day.Segments.Count - 1].EndTime = DateTime.Now;
                }
                day.EndLocation = day.Segments.LastOrDefault()?.Location ?? loc;
                double Hours(params string[] st) => day.Segments.Where(s => st.Contains(s.Status)).Sum(s => (s.EndTime - s.StartTime).TotalHours);
                day.DrivingHours = Hours("D");
                day.OnDutyHours = Hours("D", "ON");
                day.SleeperHours = Hours("SB");
                day.OffDutyHours = Hours("OFF");
                log.Days.Add(day);
            }
            return log;
        }
    }
}
