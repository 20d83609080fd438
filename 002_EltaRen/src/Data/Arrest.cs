using System;
using System.Collections.Generic;

namespace EltaRen.Data
{
    /// <summary>One arrest on a person's record; the court fields stay null until a case resolves.</summary>
    internal class Arrest
    {
        public DateTime ArrestedAt { get; set; }
        public string PrimaryCharge { get; set; }
        public List<string> AllCharges { get; set; } = new List<string>();
        public string Severity { get; set; }
        public string Outcome { get; set; }
        public DateTime? ResolutionDueAt { get; set; }
        public DateTime? ResolvedAt { get; set; }
        public string CourtRuling { get; set; }
        public int? JailDays { get; set; }
        public int? Fine { get; set; }
        public int? CommunityServiceHours { get; set; }
        public int? ProbationMonths { get; set; }
    }
}
