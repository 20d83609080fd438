using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Data;
using EltaRen.Reports;

namespace EltaRen.Court
{
    /// <summary>
    /// One court case: an arrest or a single citation charge, with the court's phases, ruling,
    /// sentence and transcripts. Persisted by <see cref="CourtCaseStore"/>.
    /// </summary>
    internal class FiledCase
    {
        public string Id { get; set; }
        public string ReportNumber { get; set; }
        /// <summary>"arrest" or "citation".</summary>
        public string Type { get; set; }
        /// <summary>The ped's IdentityKey.</summary>
        public string PedId { get; set; }
        public string PedName { get; set; }
        public string PedDob { get; set; }
        public DateTime FiledAt { get; set; }
        public string OfficerName { get; set; }
        public string OfficerSignature { get; set; }
        public string SupervisorId { get; set; }
        public string Narrative { get; set; }

        // Citation fields.
        public string Charge { get; set; }
        public int Fine { get; set; }
        public bool IsWarning { get; set; }
        /// <summary>Citation state: "Pending", "Paid", "Dismissed", "Overdue", "Warning Issued".</summary>
        public string Status { get; set; }

        // Arrest fields.
        public string PrimaryCharge { get; set; }
        public List<string> AllCharges { get; set; } = new List<string>();
        public string Severity { get; set; }
        /// <summary>Arrest state: "Pending", "Pending Trial", then a final outcome.</summary>
        public string Outcome { get; set; }
        public List<ArrestEvidence> Evidence { get; set; } = new List<ArrestEvidence>();

        // Court.
        public string CourtRuling { get; set; }
        public int? JailDays { get; set; }
        public int? CommunityServiceHours { get; set; }
        public int? ProbationMonths { get; set; }
        public DateTime? PhaseStartedAt { get; set; }
        public DateTime? ResolutionDueAt { get; set; }
        public DateTime? ResolvedAt { get; set; }
        public string PresidingJudgeId { get; set; }
        public string PresidingJudgeName { get; set; }
        public List<ChargeVerdict> PerChargeVerdicts { get; set; } = new List<ChargeVerdict>();
        public CourtroomTranscript InitialTranscript { get; set; }
        public CourtroomTranscript TrialTranscript { get; set; }
        public string SentenceReasoning { get; set; }
        public bool LlmGenerated { get; set; }
        public bool LlmFailed { get; set; }

        // Supervision: the arrest's case-strength review and the pending review times.
        public SupervisorReview Review { get; set; }
        public DateTime? ReviewDueAt { get; set; }
        public DateTime? OutcomeReviewDueAt { get; set; }

        /// <summary>The case as a line of the ped's citation history.</summary>
        public Citation ToCitation()
        {
            return new Citation
            {
                IssuedAt = FiledAt, Charge = Charge, Fine = Fine, Status = Status,
                ResolutionDueAt = ResolutionDueAt, ResolvedAt = ResolvedAt,
                CourtRuling = CourtRuling, CommunityServiceHours = CommunityServiceHours,
            };
        }

        /// <summary>The case as a line of the ped's arrest history.</summary>
        public Arrest ToArrest()
        {
            return new Arrest
            {
                ArrestedAt = FiledAt, PrimaryCharge = PrimaryCharge,
                AllCharges = AllCharges?.ToList() ?? new List<string>(), Severity = Severity, Outcome = Outcome,
                ResolutionDueAt = ResolutionDueAt, ResolvedAt = ResolvedAt, CourtRuling = CourtRuling,
                JailDays = JailDays, Fine = Fine, CommunityServiceHours = CommunityServiceHours,
                ProbationMonths = ProbationMonths,
            };
        }
    }

    /// <summary>An evidence item offered with an arrest, and the charges it supports.</summary>
    internal class ArrestEvidence
    {
        public string Id { get; set; }
        public string ItemName { get; set; }
        public string Category { get; set; }
        public string Quantity { get; set; }
        public string Source { get; set; }
        public string Notes { get; set; }
        public List<string> SupportedCharges { get; set; } = new List<string>();
    }

    /// <summary>The court's ruling on one count.</summary>
    internal class ChargeVerdict
    {
        public string Charge { get; set; }
        public string Verdict { get; set; }
        public string Reasoning { get; set; }
    }

    /// <summary>The five sections of a courtroom transcript; defense and sentencing may be null.</summary>
    internal class CourtroomTranscript
    {
        public string Opening { get; set; }
        public string Evidence { get; set; }
        public string Defense { get; set; }
        public string Ruling { get; set; }
        public string Sentencing { get; set; }
    }
}
