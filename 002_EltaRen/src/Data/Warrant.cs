using System;

namespace EltaRen.Data
{
    /// <summary>How a wanted person treats their warrant when confronted.</summary>
    internal enum WarrantAwareness
    {
        Open,
        Defensive,
        Unaware,
    }

    /// <summary>An outstanding warrant on a wanted person.</summary>
    internal class Warrant
    {
        public string Charge { get; set; }
        public string Type { get; set; }
        public string Severity { get; set; }
        public string Reason { get; set; }
        public string BondAmount { get; set; }
        public string IssuingCourt { get; set; }
        public string IssuingCounty { get; set; }
        public string Extradition { get; set; }
        public DateTime IssuedAt { get; set; }
        public WarrantAwareness Awareness { get; set; }
    }
}
