/*
 * Plain data classes that hold one commercial vehicle inspection, its checklist items and its
 * final outcome, with no behaviour of their own. An inspection links to its items through a list
 * and to one final record, and nothing here enforces status, order or consistency between fields.
 */
using System;
using System.Collections.Generic;
using EltaRen.Reports;

namespace EltaRen.Data
{
    internal class CommercialInspection
    {
        public string Id { get; set; }
        public string ReportNumber { get; set; }
        public string Status { get; set; }

        public uint VehicleHandle { get; set; }
        public string Plate { get; set; }
        public string Make { get; set; }
        public string Model { get; set; }
        public string VehicleClass { get; set; }
        public string OwnerName { get; set; }

        public string DriverName { get; set; }
        public string DriverId { get; set; }

        public CargoManifest Manifest { get; set; }

        public string DriverBac { get; set; }
        /// <summary>
        /// Starts as an empty dictionary, so it can be enumerated without a null check unless a
        /// caller assigns null.
        /// </summary>
        public Dictionary<string, string> DrugPanel { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Starts empty for the same reason.
        /// </summary>
        public List<CommercialInspectionItem> Items { get; set; } = new List<CommercialInspectionItem>();

        public DateTime StartedAt { get; set; }
        /// <summary>
        /// Left null until set, whereas StartedAt is a plain DateTime that reads as
        /// DateTime.MinValue if never assigned.
        /// </summary>
        public DateTime? FiledAt { get; set; }
        public string OfficerCallsign { get; set; }
        public string OfficerName { get; set; }

        public CommercialInspectionFinal Final { get; set; }

        public string ReviewStatus { get; set; }
        public DateTime? ReviewDueAt { get; set; }
        public DateTime? ReviewedAt { get; set; }
        public string SupervisorId { get; set; }
        public string SupervisorName { get; set; }
        public string SupervisorRank { get; set; }
        public SupervisorReview Review { get; set; }

        /// <summary>
        /// Starts at zero, and nothing here bounds it or keeps it in step with LastReviewAttemptAt.
        /// </summary>
        public int ReviewAttempts { get; set; }
        public DateTime? LastReviewAttemptAt { get; set; }
        public string LastReviewError { get; set; }
    }

    internal class CommercialInspectionItem
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Kind { get; set; }

        public bool Checked { get; set; }
        public string Outcome { get; set; }
        public string Notes { get; set; }
        public DateTime? CheckedAt { get; set; }
    }

    internal class CommercialInspectionFinal
    {
        public string Outcome { get; set; }
        /// <summary>
        /// Starts empty, so an outcome with no violations is an empty list rather than null.
        /// </summary>
        public List<string> Violations { get; set; } = new List<string>();
        /// <summary>
        /// A final record created without setting this field reports level "II".
        /// </summary>
        public string InspectionLevel { get; set; } = "II";
        public string Narrative { get; set; }
        public string OfficerSignature { get; set; }
    }
}
