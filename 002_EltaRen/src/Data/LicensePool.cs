using System;
using System.Collections.Generic;
using System.Linq;
using LSPD_First_Response;

namespace EltaRen.Data
{
    /// <summary>What the person was driving when met; a motorcyclist always holds a motorcycle licence.</summary>
    internal enum DriverVehicleHint
    {
        Unknown,
        Motorcycle,
    }

    /// <summary>Rolls the other licences and permits a person holds.</summary>
    internal static class LicensePool
    {
        /// <summary>
        /// One roll per enabled licence kind the person is old enough for. A felony arrest or a
        /// dangerous flag revokes a carry permit.
        /// </summary>
        public static List<OtherLicense> GenerateFor(string fullName, DateTime dob, Gender gender, List<Arrest> arrests,
            List<string> personalityFlags, DriverVehicleHint hint)
        {
            var rng = PedRecord.SeededRandom(fullName + "|" + dob.ToString("yyyy-MM-dd") + "|licenses");
            int age = DateTime.Today.Year - dob.Year;
            bool barred = (arrests ?? new List<Arrest>()).Any(a => a.Severity == "felony")
                          || (personalityFlags ?? new List<string>()).Any(f => f == "violent" || f == "armed-and-dangerous");
            var result = new List<OtherLicense>();
            foreach (var l in LicenseSettingsStore.EffectiveSettings())
            {
                int roll = rng.Next(100), days = rng.Next(-400, 4 * 365), status = rng.Next(100);
                string number = (l.Prefix ?? "LIC") + "-" + rng.Next(0, 10000000).ToString("D7");
                string cls = l.Classes != null && l.Classes.Count > 0 ? l.Classes[rng.Next(l.Classes.Count)] : "";
                bool forced = hint == DriverVehicleHint.Motorcycle && l.Id == "motorcycle";
                if (!l.Enabled || age < l.MinAge || (!forced && roll >= l.Probability)) continue;
                var expires = DateTime.Today.AddDays(days);
                result.Add(new OtherLicense
                {
                    Kind = l.Name,
                    Class = cls,
                    Number = number,
                    ExpirationDate = expires,
                    Status = l.Id == "ccw" && barred ? "Revoked" : expires < DateTime.Today ? "Expired" : status < 5 ? "Suspended" : "Valid",
                });
            }
            return result;
        }
    }
}
