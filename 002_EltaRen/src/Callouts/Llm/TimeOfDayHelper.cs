namespace EltaRen.Callouts.Llm
{
    /// <summary>Broad time-of-day bucket of the in-game clock.</summary>
    internal enum TimeOfDayKind
    {
        Morning,
        Afternoon,
        Evening,
        Night,
        LateNight,
    }

    /// <summary>Buckets an in-game hour.</summary>
    internal static class TimeOfDayHelper
    {
        /// <summary>5–11 morning, 12–16 afternoon, 17–20 evening, 21–23 night, 0–4 late night.</summary>
        public static TimeOfDayKind Classify(int hour)
        {
            hour = ((hour % 24) + 24) % 24;
            if (hour < 5) return TimeOfDayKind.LateNight;
            if (hour < 12) return TimeOfDayKind.Morning;
            if (hour < 17) return TimeOfDayKind.Afternoon;
            return hour < 21 ? TimeOfDayKind.Evening : TimeOfDayKind.Night;
        }
    }
}
