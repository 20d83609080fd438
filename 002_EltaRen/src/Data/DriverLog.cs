using System;
using System.Linq;

namespace EltaRen.Data
{
    /// <summary>
    /// Driver's logbook for the Fatigue Error Analysis.
    /// Tracks driving and on-duty hours over a 7-day window.
    /// </summary>
    internal class DriverLog
    {
        public string DriverName { get; set; }
        public DateTime WeekStartDate { get; set; }

        /// <summary>
        /// Driving-hours summary helpers — derived from the per-day records so a single
        /// source of truth lives in <see cref="Days"/>.
        /// </summary>
        public double WeeklyDrivingHours => Days?.Sum(d => d.DrivingHours) ?? 0;
        public double WeeklyOnDutyHours => Days?.Sum(d => d.OnDutyHours) ?? 0;
        public double LongestShiftDrivingHours => (Days == null || Days.Count == 0) ? 0 : Days.Max(d => d.DrivingHours);

        /// <summary>
        /// The check is strictly greater than, so exactly 11.0 driving hours in a day does not
        /// violate.
        /// </summary>
        public bool Violates11HourRule => LongestShiftDrivingHours > 11;
        /// <summary>
        /// This uses on-duty hours, not driving hours. For example, 61 on-duty hours with 40
        /// driving hours still violates.
        /// </summary>
        public bool Violates60HourRule => WeeklyOnDutyHours > 60;

        /// <summary>
        /// The setter accepts null, and the sums above then return 0.
        /// </summary>
        public System.Collections.Generic.List<DriverLogDay> Days { get; set; } = new System.Collections.Generic.List<DriverLogDay>();
    }
}
