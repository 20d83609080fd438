using System;
using System.Collections.Generic;

namespace EltaRen.Data
{
    /// <summary>A commercial driver's Medical Examiner's Certificate.</summary>
    internal class MedicalCertRecord
    {
        public string DriverName { get; set; }
        public string CertificateNumber { get; set; }
        /// <summary>Both dates stay default when the driver has no certificate.</summary>
        public DateTime ExamDate { get; set; }
        public DateTime ExpiresOn { get; set; }
        public string ExaminerName { get; set; }
        public string ExaminerNationalRegistryNumber { get; set; }
        public List<string> Restrictions { get; set; } = new List<string>();
        /// <summary>"Valid", "Expired" or "None".</summary>
        public string Status { get; set; }
        public string StatusReason { get; set; }
    }

    /// <summary>
    /// Repeatable medical certificates seeded from the driver name; a CDL downgraded for a withdrawn
    /// medical certificate always comes with an expired one.
    /// </summary>
    internal static class MedicalCertPool
    {
        private static readonly string[] Restrictions =
        {
            "Wearing corrective lenses", "Wearing hearing aid", "Accompanied by a waiver/exemption",
            "Driving within an exempt intracity zone", "Accompanied by a Skill Performance Evaluation Certificate",
        };

        public static MedicalCertRecord Lookup(string driverName)
        {
            if (string.IsNullOrWhiteSpace(driverName)) return null;
            var name = driverName.Trim();
            var rng = PedRecord.SeededRandom(name.ToLowerInvariant() + "|medcert");
            var cdlReason = CdlPool.Lookup(name)?.StatusReason ?? "";
            int roll = rng.Next(100);
            string status = cdlReason.StartsWith("Medical certificate") ? "Expired" : roll < 85 ? "Valid" : roll < 95 ? "Expired" : "None";
            var rec = new MedicalCertRecord { DriverName = name, Status = status };
            if (status == "None")
            {
                rec.StatusReason = "No medical certificate on file";
                return rec;
            }

            // Most certificates run two years; a monitored condition shortens that to one.
            bool shortTerm = rng.Next(100) < 20;
            var exam = status == "Valid"
                ? DateTime.Today.AddDays(-rng.Next(10, shortTerm ? 350 : 700))
                : DateTime.Today.AddDays(-rng.Next(shortTerm ? 400 : 760, 1400));
            rec.ExamDate = exam;
            rec.ExpiresOn = exam.AddYears(shortTerm ? 1 : 2);
            rec.StatusReason = status == "Expired" ? "Certificate expired " + rec.ExpiresOn.ToString("yyyy-MM-dd")
                : shortTerm ? "1-year certificate — monitored condition (hypertension)" : null;
            rec.CertificateNumber = "MEC-" + rng.Next(100000, 999999) + rng.Next(100, 999);
            rec.ExaminerName = StrangerPool.FemaleNames[rng.Next(StrangerPool.FemaleNames.Length)].Substring(0, 1) + ". "
                + StrangerPool.Surnames[rng.Next(StrangerPool.Surnames.Length)] + new[] { ", MD", ", DO", ", PA-C", ", NP" }[rng.Next(4)];
            rec.ExaminerNationalRegistryNumber = rng.Next(1000000, 9999999).ToString() + rng.Next(100, 999);
            if (rng.Next(100) < 25) rec.Restrictions.Add(Restrictions[rng.Next(Restrictions.Length)]);
            return rec;
        }
    }
}
