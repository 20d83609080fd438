using System;
using System.Collections.Generic;
using System.Linq;

namespace EltaRen.Reports
{
    /// <summary>A report the officer filed; a supervisor reviews it when <see cref="ReviewDueAt"/> passes.</summary>
    internal class Report
    {
        public string Id { get; set; }
        public string ReportNumber { get; set; }
        /// <summary>One of <see cref="ReportTypes.All"/>.</summary>
        public string Type { get; set; }
        public string Title { get; set; }
        public string OfficerName { get; set; }
        public string OfficerSignature { get; set; }
        public DateTime FiledAt { get; set; }
        /// <summary>"Pending Review" or "Reviewed".</summary>
        public string Status { get; set; }
        public DateTime? PhaseStartedAt { get; set; }
        public DateTime? ReviewDueAt { get; set; }
        public DateTime? ReviewedAt { get; set; }
        public string SupervisorId { get; set; }
        public string SupervisorName { get; set; }
        public string SupervisorRank { get; set; }
        public SupervisorReview Review { get; set; }
        /// <summary>The last AI failure while reviewing; the fallback review was used.</summary>
        public string LastError { get; set; }
        /// <summary>First subject, kept for reports filed before <see cref="LinkedSubjects"/>.</summary>
        public string LinkedPedId { get; set; }
        public string LinkedPedName { get; set; }
        public List<LinkedSubject> LinkedSubjects { get; set; }
        public List<string> LinkedCitationIds { get; set; }
        public List<string> LinkedArrestIds { get; set; }
        public List<string> LinkedReportIds { get; set; }
        public Dictionary<string, string> Fields { get; set; }
        public string Narrative { get; set; }

        /// <summary>Whether the ped (IdentityKey, case-insensitive) is a subject of the report.</summary>
        public bool ReferencesPed(string pedId)
        {
            return string.Equals(LinkedPedId, pedId, StringComparison.OrdinalIgnoreCase)
                || (LinkedSubjects != null && LinkedSubjects.Any(s => string.Equals(s.PedId, pedId, StringComparison.OrdinalIgnoreCase)));
        }
    }

    /// <summary>A person linked to a report and their role in it.</summary>
    internal class LinkedSubject
    {
        public string PedId { get; set; }
        public string PedName { get; set; }
        /// <summary>"Subject", "Victim", "Witness", ...</summary>
        public string Role { get; set; }
    }

    /// <summary>A supervisor's review of a report, arrest or inspection, in the shape the inbox shows.</summary>
    internal class SupervisorReview
    {
        public string Greeting { get; set; }
        public List<string> Wins { get; set; } = new List<string>();
        public List<string> Improvements { get; set; } = new List<string>();
        public string Take { get; set; }
        /// <summary>Optional personal remark; null when the supervisor has none.</summary>
        public string Banter { get; set; }
        public string Signature { get; set; }
    }
}
