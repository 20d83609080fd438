/*
 * Holds one issued citation as plain data: charge, fine and status, plus nullable due, resolution,
 * ruling and community-service fields that stay empty until they apply.
 */
using System;
using System.Web.Script.Serialization;
using EltaRen.Core;

namespace EltaRen.Data
{
    internal class Citation
    {
        public DateTime IssuedAt { get; set; }
        public string Charge { get; set; }
        public int Fine { get; set; }
        public string Status { get; set; }
        public DateTime? ResolutionDueAt { get; set; }
        public DateTime? ResolvedAt { get; set; }
        public string CourtRuling { get; set; }
        public int? CommunityServiceHours { get; set; }
    }
}
