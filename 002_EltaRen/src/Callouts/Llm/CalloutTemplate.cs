namespace EltaRen.Callouts.Llm
{
    /// <summary>A fixed callout template: its catalogue data and the prompt fragment it adds.</summary>
    internal class CalloutTemplate
    {
        public CalloutTemplate(string id, string name, string category, CalloutPriority priority, int minPeds, int maxPeds,
            bool hasVehicle, LocationKind[] applicableLocations, TimeOfDayKind[] applicableTimes, string promptFragment)
        {
            Id = id;
            DisplayName = name;
            DispatchCategory = category;
            Priority = priority;
            MinPeds = minPeds;
            MaxPeds = maxPeds;
            RequiresVehicle = hasVehicle;
            ApplicableLocations = applicableLocations ?? new LocationKind[0];
            ApplicableTimes = applicableTimes ?? new TimeOfDayKind[0];
            PromptFragment = promptFragment ?? "";
        }

        public string Id { get; }
        public string DisplayName { get; }
        public string DispatchCategory { get; }
        public CalloutPriority Priority { get; }
        public int MinPeds { get; }
        public int MaxPeds { get; }
        public bool RequiresVehicle { get; }
        /// <summary>Where the template fits; empty means anywhere.</summary>
        public LocationKind[] ApplicableLocations { get; }
        /// <summary>When the template fits; empty means any time.</summary>
        public TimeOfDayKind[] ApplicableTimes { get; }
        public string PromptFragment { get; }
    }
}
