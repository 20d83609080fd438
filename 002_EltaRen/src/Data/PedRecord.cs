using System;
using System.Collections.Generic;
using System.Linq;
using LSPD_First_Response;
using LSPD_First_Response.Engine.Scripting.Entities;
using LSPD_First_Response.Mod.API;
using Rage;
using EltaRen.Core;
using EltaRen.Weapons;

namespace EltaRen.Data
{
    /// <summary>
    /// One person the officer met or looked up. Name, birthday, warrant flag and licence state come
    /// from the ped's persona; everything else is generated from name and birthday, so the same
    /// person always gets the same record. The heavy parts fill in lazily through the Ensure* methods.
    /// </summary>
    internal class PedRecord
    {
        private static readonly string[] LosSantosAreas = { "Davis", "Strawberry", "Rancho", "Vespucci", "Del Perro", "Mirror Park", "Little Seoul", "Rockford Hills", "Chamberlain Hills", "Vinewood", "La Mesa", "Burton", "Morningwood", "El Burro Heights" };
        private static readonly string[] BlaineAreas = { "Sandy Shores", "Grapeseed", "Paleto Bay", "Harmony" };
        private static readonly string[] Streets = { "Grove Street", "Forum Drive", "Vespucci Boulevard", "Alta Street", "Palomino Avenue", "Carson Avenue", "Jamestown Street", "Power Street", "Bay City Avenue", "Mirror Park Boulevard", "Algonquin Boulevard", "Niland Avenue", "Paleto Boulevard", "Zancudo Avenue" };

        private DriverVehicleHint _vehicleHint = DriverVehicleHint.Unknown;

        public string FullName { get; set; }
        public string Forename { get; set; }
        public string Surname { get; set; }
        public DateTime Birthday { get; set; }
        public Gender Gender { get; set; }

        /// <summary>"FullName|yyyy-MM-dd", the key every store and lookup matches on.</summary>
        public string IdentityKey => FullName + "|" + Birthday.ToString("yyyy-MM-dd");

        public int Age
        {
            get
            {
                var today = DateTime.Today;
                int age = today.Year - Birthday.Year;
                return Birthday.Date > today.AddYears(-age) ? age - 1 : age;
            }
        }

        public string ContactType { get; set; }
        /// <summary>UTC time of the contact.</summary>
        public DateTime ContactedAt { get; set; }
        public string AddressArea { get; set; }
        public string FullAddressLine { get; set; }
        public string AdvisoryText { get; set; }

        public ELicenseState LicenseState { get; set; }
        public DateTime? LicenseExpiration { get; set; }
        public string LicenseIssuingState { get; set; }
        public string LicenseNumber { get; set; }
        public List<string> LicenseRestrictions { get; set; } = new List<string>();

        public int TimesStopped { get; set; }
        public int Citations { get; set; }
        public bool Wanted { get; set; }
        public bool OnParole { get; set; }
        public bool OnProbation { get; set; }
        /// <summary>Looked up but never met in person (owner lookups, name searches).</summary>
        public bool SearchableOnly { get; set; }

        public List<Citation> CitationHistory { get; set; }
        public List<Arrest> ArrestHistory { get; set; }
        public List<string> PersonalityFlags { get; set; }
        public Warrant Warrant { get; set; }
        public SupervisionDetails Supervision { get; set; }
        public List<OtherLicense> OtherLicenses { get; set; }
        /// <summary>What the ped did during contacts, newest last.</summary>
        public List<string> InteractionNotes { get; set; } = new List<string>();

        /// <summary>
        /// Record of a live ped from its persona. With <paramref name="generateHistory"/> or
        /// <paramref name="generateProfile"/> off, that part waits for <see cref="FinalizePopulation"/>.
        /// </summary>
        public static PedRecord SnapshotFrom(Ped ped, string contactType, bool generateHistory = true, bool generateProfile = true)
        {
            Persona persona = null;
            try { persona = Functions.GetPersonaForPed(ped); }
            catch (Exception ex) { Log.Warn("PedRecord.SnapshotFrom: persona lookup threw — " + ex.Message); }

            string name = persona?.FullName;
            if (string.IsNullOrWhiteSpace(name)) name = "Unknown Person";
            var rec = new PedRecord
            {
                FullName = name,
                Birthday = persona != null ? persona.Birthday : SynthesizeDob(name),
                Gender = SynthesizeGender(name),
                ContactType = contactType ?? "Contact",
                ContactedAt = DateTime.UtcNow,
            };
            try { rec.Gender = ped.IsMale ? Gender.Male : Gender.Female; } catch { }
            try
            {
                var veh = ped.CurrentVehicle ?? ped.LastVehicle;
                if (veh != null && veh.Exists() && veh.Model.IsBike) rec._vehicleHint = DriverVehicleHint.Motorcycle;
            }
            catch { }
            rec.FillIdentity(persona != null && persona.Wanted);
            if (persona != null) rec.ApplyLicenseState(persona.ELicenseState);
            if (generateHistory) rec.EnsureHistoryGenerated();
            if (generateProfile) rec.FinalizePopulation();
            return rec;
        }

        /// <summary>Record of a person known only by name and birthday (registered owners, name searches).</summary>
        public static PedRecord FromIdentity(string fullName, DateTime dob, Gender gender, string contactType)
        {
            var rec = new PedRecord
            {
                FullName = (fullName ?? "").Trim(),
                Birthday = dob.Date,
                Gender = gender,
                ContactType = contactType ?? "Contact",
                ContactedAt = DateTime.UtcNow,
            };
            var rng = SeededRandom(rec.IdentityKey + "|persona");
            rec.FillIdentity(rng.Next(100) < 3);
            int l = rng.Next(100);
            rec.ApplyLicenseState(l < 85 ? ELicenseState.Valid : l < 91 ? ELicenseState.Expired : l < 96 ? ELicenseState.Suspended : ELicenseState.Unlicensed);
            rec.FinalizePopulation();
            return rec;
        }

        /// <summary>Birthday made from the name alone: the same name always gives the same day, 1950–2004.</summary>
        public static DateTime SynthesizeDob(string fullName)
        {
            uint h = WeaponCatalog.WeaponHash((fullName ?? "").Trim().ToLowerInvariant() + "|dob");
            return new DateTime(1950, 1, 1).AddDays(h % (55u * 365u));
        }

        /// <summary>Gender from the first name when the name pools know it, else from the name's hash.</summary>
        public static Gender SynthesizeGender(string fullName)
        {
            string first = (fullName ?? "").Trim().Split(' ')[0];
            if (StrangerPool.FemaleNames.Contains(first, StringComparer.OrdinalIgnoreCase)) return Gender.Female;
            if (StrangerPool.MaleNames.Contains(first, StringComparer.OrdinalIgnoreCase)) return Gender.Male;
            return (WeaponCatalog.WeaponHash((fullName ?? "").Trim().ToLowerInvariant() + "|gender") & 1u) == 0 ? Gender.Male : Gender.Female;
        }

        /// <summary>Random that always rolls the same for the same key.</summary>
        internal static Random SeededRandom(string key) => new Random((int)(WeaponCatalog.WeaponHash(key) & 0x7FFFFFFF));

        /// <summary>Runs every lazy generator; used after a deferred snapshot.</summary>
        public void FinalizePopulation()
        {
            EnsureHistoryGenerated();
            EnsurePersonalityFlagsGenerated();
            EnsureWarrantGenerated();
            EnsureSupervisionGenerated();
            EnsureOtherLicensesGenerated();
        }

        public void EnsureHistoryGenerated()
        {
            if (CitationHistory != null && ArrestHistory != null) return;
            var (citations, arrests) = RecordPool.GenerateHistory(FullName, Birthday, OnProbation, OnParole, Wanted);
            if (CitationHistory == null) { CitationHistory = citations; Citations = Math.Max(Citations, citations.Count); }
            if (ArrestHistory == null) ArrestHistory = arrests;
        }

        public void EnsurePersonalityFlagsGenerated()
        {
            if (PersonalityFlags != null) return;
            EnsureHistoryGenerated();
            PersonalityFlags = PedFlagPool.GenerateFor(FullName, Birthday, Wanted, OnParole, OnProbation, CitationHistory, ArrestHistory);
            var critical = PersonalityFlags.Select(PedFlagDefinitions.CatalogById)
                .Where(f => f != null && f.Severity == "Critical").Select(f => f.Name).ToList();
            if (critical.Count > 0 && string.IsNullOrEmpty(AdvisoryText)) AdvisoryText = "Caution: " + string.Join(", ", critical);
        }

        /// <summary>Wanted people get a warrant built from a pending arrest or a rolled charge.</summary>
        public void EnsureWarrantGenerated()
        {
            if (!Wanted || Warrant != null) return;
            EnsureHistoryGenerated();
            var rng = SeededRandom(IdentityKey + "|warrant");
            string charge = null, severity = null;
            var pending = ArrestHistory.FirstOrDefault(a => a.Outcome == "Pending");
            if (pending != null) { charge = pending.PrimaryCharge; severity = pending.Severity; }
            else
            {
                var options = RecordPool.GetChargeOptions();
                if (options.Count > 0) { var o = options[rng.Next(options.Count)]; charge = o.Name; severity = o.Severity; }
            }
            bool felony = severity == "felony";
            bool bench = !felony && rng.Next(100) < 40;
            string county = BlaineAreas.Contains(AddressArea) ? "Blaine County" : "Los Santos County";
            int awareness = rng.Next(100);
            Warrant = new Warrant
            {
                Charge = bench ? "Failure to Appear" : charge ?? "Failure to Appear",
                Severity = severity ?? "misdemeanor",
                Type = bench ? "Bench Warrant" : "Arrest Warrant",
                Reason = bench ? "Failed to appear for a scheduled court date on " + (charge ?? "a prior charge") + "."
                               : "Probable cause established for " + (charge ?? "the listed offense") + ".",
                BondAmount = (felony ? rng.Next(10, 101) * 1000 : rng.Next(5, 51) * 100).ToString("$#,0"),
                IssuingCounty = county,
                IssuingCourt = county + " Superior Court",
                IssuedAt = DateTime.Now.AddDays(-rng.Next(3, 720)),
                Extradition = felony ? (rng.Next(2) == 0 ? "Statewide" : "Nationwide") : "County only",
                Awareness = awareness < 50 ? WarrantAwareness.Open : awareness < 80 ? WarrantAwareness.Defensive : WarrantAwareness.Unaware,
            };
        }

        /// <summary>Parole and probation terms built from the conviction behind them.</summary>
        public void EnsureSupervisionGenerated()
        {
            if ((!OnParole && !OnProbation) || Supervision != null) return;
            EnsureHistoryGenerated();
            var rng = SeededRandom(IdentityKey + "|supervision");
            var arrest = ArrestHistory.FirstOrDefault(a => a.Outcome == "Convicted") ?? ArrestHistory.FirstOrDefault();
            string type = OnParole ? "Parole" : "Probation";
            string offense = arrest?.PrimaryCharge ?? "Unspecified offense";
            var conditions = new List<string>
            {
                "Report to the assigned supervision officer as directed",
                "Reside at the approved address and report any change within 72 hours",
                "Submit person, vehicle and residence to search at any time",
            };
            string o = offense.ToLowerInvariant();
            if (o.Contains("substance") || o.Contains("drug") || o.Contains("marijuana") || o.Contains("influence")) conditions.Add("Submit to random drug and alcohol testing");
            if (o.Contains("assault") || o.Contains("battery") || o.Contains("robbery") || o.Contains("domestic")) conditions.Add("No contact with the victim");
            if (o.Contains("theft") || o.Contains("burglary") || o.Contains("stolen") || o.Contains("vandalism")) conditions.Add("Pay restitution as ordered by the court");
            if (o.Contains("weapon") || o.Contains("firearm")) conditions.Add("Do not own, possess or have access to any firearm");
            conditions.Add("Obey all laws");
            Supervision = new SupervisionDetails
            {
                Type = type,
                Offense = offense,
                Reason = $"Convicted {(arrest?.ArrestedAt ?? DateTime.Now.AddYears(-1)):yyyy} of {offense}; {rng.Next(12, 61)}-month {type.ToLowerInvariant()} term.",
                Conditions = conditions,
                AiGenerated = false,
            };
        }

        public void EnsureOtherLicensesGenerated()
        {
            if (OtherLicenses != null) return;
            EnsurePersonalityFlagsGenerated();
            OtherLicenses = LicensePool.GenerateFor(FullName, Birthday, Gender, ArrestHistory, PersonalityFlags, _vehicleHint);
        }

        /// <summary>Notes what the ped did during a contact (kind is a short tag such as "intended_to_flee").</summary>
        public void NoteInteraction(string kind, string text)
        {
            if (InteractionNotes == null) InteractionNotes = new List<string>();
            InteractionNotes.Add(DateTime.Now.ToString("HH:mm") + " " + (text ?? kind));
            Log.Info("PedRecord: " + FullName + " " + kind + ".");
        }

        /// <summary>How long ago the contact was, compactly for the UI.</summary>
        public string ContactedRelative()
        {
            var delta = DateTime.UtcNow - ContactedAt;
            if (delta.TotalSeconds < 60) return $"{(int)delta.TotalSeconds}s ago";
            if (delta.TotalMinutes < 60) return $"{(int)delta.TotalMinutes}m ago";
            if (delta.TotalHours < 24) return $"{(int)delta.TotalHours}h ago";
            return ContactedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        }

        /// <summary>Name parts, address, parole/probation and stop count, all rolled from the identity.</summary>
        private void FillIdentity(bool wanted)
        {
            int space = FullName.IndexOf(' ');
            Forename = space > 0 ? FullName.Substring(0, space) : FullName;
            Surname = space > 0 ? FullName.Substring(space + 1) : "";
            Wanted = wanted;
            var rng = SeededRandom(IdentityKey + "|identity");
            bool blaine = rng.Next(100) < 15;
            AddressArea = blaine ? BlaineAreas[rng.Next(BlaineAreas.Length)] : LosSantosAreas[rng.Next(LosSantosAreas.Length)];
            FullAddressLine = $"{rng.Next(100, 9999)} {Streets[rng.Next(Streets.Length)]}, {AddressArea}, San Andreas {(blaine ? 92300 : 90000) + rng.Next(0, 99):D5}";
            int s = rng.Next(100);
            OnParole = s < 4;
            OnProbation = s >= 4 && s < 11;
            TimesStopped = rng.Next(0, 4) + (OnParole || OnProbation ? 2 : 0);
            LicenseIssuingState = "San Andreas";
            LicenseNumber = (char)('A' + rng.Next(26)) + rng.Next(0, 10000000).ToString("D7");
            if (rng.Next(100) < 20) LicenseRestrictions.Add("Corrective lenses");
        }

        private void ApplyLicenseState(ELicenseState state)
        {
            LicenseState = state;
            var rng = SeededRandom(IdentityKey + "|license");
            if (state == ELicenseState.None || state == ELicenseState.Unlicensed) { LicenseExpiration = null; LicenseNumber = null; LicenseRestrictions.Clear(); }
            else if (state == ELicenseState.Expired) LicenseExpiration = DateTime.Today.AddDays(-rng.Next(30, 900));
            else LicenseExpiration = DateTime.Today.AddDays(rng.Next(30, 5 * 365));
        }
    }
}
