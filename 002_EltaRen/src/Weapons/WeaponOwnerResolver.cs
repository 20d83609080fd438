using System;
using System.Globalization;
using System.Linq;
using EltaRen.Data;

namespace EltaRen.Weapons
{
    /// <summary>
    /// Decides who a firearm is registered to. A clean gun usually belongs to whoever carried it; a
    /// stolen one to someone else (the theft victim); a scratched one to nobody traceable.
    /// </summary>
    internal static class WeaponOwnerResolver
    {
        /// <summary>The registered owner as the weapon record stores it.</summary>
        internal class Resolution
        {
            public string OwnerName { get; set; }
            public string OwnerDob { get; set; }
            public bool OwnerHasCcw { get; set; }
            public bool OwnerIsCarrier { get; set; }
        }

        /// <summary>Owner for a gun found on <paramref name="carrier"/> (may be null); the seed fixes the outcome.</summary>
        public static Resolution Resolve(PedRecord carrier, WeaponStatus status, string seed)
        {
            if (status == WeaponStatus.ScratchedSN) return new Resolution();
            var rng = PedRecord.SeededRandom((seed ?? "") + "|owner");
            if (carrier != null && status == WeaponStatus.Clean && rng.Next(100) < 80)
                return new Resolution { OwnerName = carrier.FullName, OwnerDob = carrier.Birthday.ToString("yyyy-MM-dd"), OwnerHasCcw = HasCcw(carrier), OwnerIsCarrier = true };
            bool female = rng.Next(2) == 0;
            string name = (female ? StrangerPool.FemaleNames[rng.Next(StrangerPool.FemaleNames.Length)] : StrangerPool.MaleNames[rng.Next(StrangerPool.MaleNames.Length)])
                          + " " + StrangerPool.Surnames[rng.Next(StrangerPool.Surnames.Length)];
            var owner = OwnerRecord(name, PedRecord.SynthesizeDob(name));
            return new Resolution { OwnerName = owner.FullName, OwnerDob = owner.Birthday.ToString("yyyy-MM-dd"), OwnerHasCcw = HasCcw(owner), OwnerIsCarrier = false };
        }

        /// <summary>Identity key of the owner's person record, creating a search-only one if needed; null without an owner.</summary>
        public static string EnsureOwnerRecord(WeaponRecord weapon)
        {
            if (weapon == null || string.IsNullOrWhiteSpace(weapon.OwnerName)) return null;
            if (weapon.OwnerIsCarrier && !string.IsNullOrEmpty(weapon.DiscoveredFromPedId)) return weapon.DiscoveredFromPedId;
            var dob = DateTime.TryParseExact(weapon.OwnerDob, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                ? d : PedRecord.SynthesizeDob(weapon.OwnerName);
            var owner = OwnerRecord(weapon.OwnerName, dob);
            if (RecordsStore.FindByIdentityKey(owner.IdentityKey) == null) RecordsStore.Add(owner);
            return owner.IdentityKey;
        }

        private static PedRecord OwnerRecord(string name, DateTime dob)
        {
            var existing = RecordsStore.FindByIdentityKey(name + "|" + dob.ToString("yyyy-MM-dd"));
            if (existing != null) return existing;
            var rec = PedRecord.FromIdentity(name, dob, PedRecord.SynthesizeGender(name), "Firearm Owner");
            rec.SearchableOnly = true;
            return rec;
        }

        private static bool HasCcw(PedRecord p)
        {
            p.EnsureOtherLicensesGenerated();
            return p.OtherLicenses.Any(l => (l.Kind ?? "").Contains("CCW") && l.Status == "Valid");
        }
    }
}
