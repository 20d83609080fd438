namespace EltaRen.Integration
{
    /// <summary>
    /// Snapshot of the suspect's most recent vehicle during an active pullover, with
    /// whether it counts as commercial — either auto (vehicle class is Commercial /
    /// Industrial / Service) or manually marked by the officer via the popup toggle.
    /// The tracker reports null when no pullover is active or the suspect can't be
    /// resolved.
    /// </summary>
    internal class CommercialVehicleSnapshot
    {
        /// <summary>The RAGE vehicle handle — stable across reads while the stop runs.</summary>
        public uint Handle { get; set; }

        public string Plate { get; set; } = "";
        public string Make { get; set; } = "";
        public string Model { get; set; } = "";
        public string VehicleClass { get; set; } = "";
        /// <summary>
        /// Null when no stored vehicle record supplies an owner.
        /// </summary>
        public string OwnerName { get; set; }
        /// <summary>
        /// Null when neither a trailer nor the straight-truck default applies.
        /// </summary>
        public string TrailerType { get; set; }

        /// <summary>
        /// True when the game's native vehicle class put this vehicle in the commercial pool.
        /// Distinct from <see cref="IsManuallyMarked"/> — an officer can mark a non-eligible
        /// vehicle as commercial for one stop, and that override is local only (see
        /// <see cref="CommercialVehicleTracker.MarkManuallyEligible"/>).
        /// </summary>
        public bool IsAutoEligible { get; set; }

        /// <summary>True when the officer has opted this vehicle in for the current pullover.</summary>
        public bool IsManuallyMarked { get; set; }

        /// <summary>
        /// True when the vehicle counts as commercial — either auto-classified or manually
        /// marked.
        /// </summary>
        public bool IsEligible { get; set; }
    }
}
