using System;
using System.Collections.Generic;
using System.Linq;
using LSPD_First_Response.Engine.Scripting.Entities;

namespace EltaRen.Data
{
    /// <summary>Why a plate read is a hit.</summary>
    internal enum AlprFlag
    {
        Stolen,
        BoloMatch,
        ExpiredRegistration,
        NoInsurance,
        SuspendedLicense,
    }

    /// <summary>One plate the reader saw, with what was shown about the vehicle and any hits.</summary>
    internal class AlprRead
    {
        public string Id { get; set; }
        public string Plate { get; set; }
        public DateTime ReadAt { get; set; }
        public string Street { get; set; }
        public string DisplayMake { get; set; }
        public string DisplayModel { get; set; }
        public string DisplayColor { get; set; }
        public string DisplayOwner { get; set; }
        public string VehicleIdentityKey { get; set; }
        public List<AlprFlag> Flags { get; set; } = new List<AlprFlag>();

        public bool HasHits => Flags != null && Flags.Count > 0;

        /// <summary>
        /// Hits for a vehicle snapshot: stolen, BOLO, registration or insurance not valid, and an
        /// owner on file with a suspended licence.
        /// </summary>
        public static List<AlprFlag> FlagsFor(VehicleRecord rec)
        {
            var flags = new List<AlprFlag>();
            if (rec == null) return flags;
            if (rec.IsStolen) flags.Add(AlprFlag.Stolen);
            if (rec.HasBolo) flags.Add(AlprFlag.BoloMatch);
            if (!string.IsNullOrEmpty(rec.RegistrationStatus) && rec.RegistrationStatus != "Valid") flags.Add(AlprFlag.ExpiredRegistration);
            if (!string.IsNullOrEmpty(rec.InsuranceStatus) && rec.InsuranceStatus != "Valid") flags.Add(AlprFlag.NoInsurance);
            var owner = string.IsNullOrWhiteSpace(rec.OwnerName) ? null : RecordsStore.GetRecent()
                .FirstOrDefault(r => string.Equals(r.FullName, rec.OwnerName.Trim(), StringComparison.OrdinalIgnoreCase));
            if (owner != null && owner.LicenseState == ELicenseState.Suspended) flags.Add(AlprFlag.SuspendedLicense);
            return flags;
        }
    }
}
