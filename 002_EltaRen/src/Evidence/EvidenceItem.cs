using System;

namespace EltaRen.Evidence
{
    /// <summary>One item found on or with a person and booked into the evidence locker.</summary>
    internal class EvidenceItem
    {
        public string Id { get; set; }
        /// <summary>Identity key of the person it was found on.</summary>
        public string PedId { get; set; }
        public string ItemName { get; set; }
        /// <summary>Weapon, Drug, Currency, Paraphernalia, Property or Other.</summary>
        public string Category { get; set; }
        public string Quantity { get; set; }
        /// <summary>How it was found, e.g. "STP Pat-down", "Manual".</summary>
        public string Source { get; set; }
        public DateTime FoundAt { get; set; }
        public string Notes { get; set; }
    }
}
