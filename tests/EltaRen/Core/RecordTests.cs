using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using EltaRen.Core;
using EltaRen.Data;
using EltaRen.Evidence;
using EltaRen.Integration;
using LSPD_First_Response;
using LSPD_First_Response.Engine.Scripting.Entities;
using LSPD_First_Response.Mod.API;
using Rage;
using Xunit;

namespace Tests.EltaRen.Core
{
    public class RecordTests
    {
        private readonly string dir = Tmp.Dir();

        public RecordTests()
        {
            RecordPool.LoadFrom(PluginPaths.PluginRoot);
            EvidencePool.LoadFrom(PluginPaths.PluginRoot);
            EvidenceStore.Initialize(dir.In("evidence.json"));
            ChargeSettingsStore.Initialize(dir.In("charges-custom.json"));
            CitationSettingsStore.Initialize(dir.In("citations-custom.json"));
            CustomPedFlagsStore.Initialize(dir.In("pedflags-custom.json"));
            PedFlagSettingsStore.Initialize(dir.In("pedflags.json"));
            LicenseSettingsStore.Initialize(dir.In("licenses.json"));
            PhoneRegistry.Initialize(dir.In("phone-registry.json"));
            UserSettingsStore.Initialize(dir.In("settings.json"));
        }

        private static Ped Met(string first, string last, DateTime dob, bool wanted, ELicenseState licence = ELicenseState.Valid)
        {
            var ped = new Ped(new Vector3(430f, -975f, 30f));
            Functions.SetPersonaForPed(ped, new Persona(first, last, Gender.Female, dob) { Wanted = wanted, ELicenseState = licence });
            return ped;
        }

        private static string Content(PedRecord r)
        {
            r.ContactedAt = default(DateTime);
            r.ContactType = null;
            return System.Text.RegularExpressions.Regex.Replace(new JavaScriptSerializer().Serialize(r), @"Date\(-?\d+\)", "Date");
        }

        [Fact]
        public void PedMetGetsARecordThatIsKeptAndComesBackTheSame()
        {
            var ped = Met("Dana", "Whitlock", new DateTime(1988, 4, 2), false);
            var rec = PedRecord.SnapshotFrom(ped, "Traffic Stop");
            RecordsStore.Add(rec);
            Assert.Equal("Dana Whitlock|1988-04-02", rec.IdentityKey);
            Assert.Equal(("Dana", "Whitlock", ELicenseState.Valid), (rec.Forename, rec.Surname, rec.LicenseState));
            Assert.Same(rec, RecordsStore.FindByPed(ped));
            var phone = PhoneRegistry.LookupByIdentity(rec.IdentityKey);
            Assert.NotNull(phone);

            RecordPool.LoadFrom(PluginPaths.PluginRoot);
            PhoneRegistry.Initialize(dir.In("phone-registry.json"));
            var again = PedRecord.SnapshotFrom(ped, "Search");
            RecordsStore.Add(again);
            Assert.Same(again, RecordsStore.GetAt(0));
            Assert.Single(RecordsStore.GetRecent(), r => r.IdentityKey == rec.IdentityKey);
            Assert.Equal(phone, PhoneRegistry.LookupByIdentity(rec.IdentityKey));
            Assert.Equal(Content(rec), Content(again));
        }

        [Fact]
        public void RecordsStoreKeepsTheLatestTwentyAndAppendsToTheRightPerson()
        {
            RecordsStore.Clear();
            var recs = Enumerable.Range(0, 21).Select(i => PedRecord.FromIdentity("Kept Person" + i, new DateTime(1980, 1, 1), Gender.Male, "Lookup")).ToList();
            recs.ForEach(RecordsStore.Add);
            Assert.Equal(20, RecordsStore.Count);
            Assert.Null(RecordsStore.FindByIdentityKey(recs[0].IdentityKey));
            Assert.True(RecordsStore.AppendCitations(recs[5].IdentityKey.ToUpperInvariant(), new[] { new Citation(), new Citation() }));
            Assert.Equal(2, recs[5].CitationHistory.Count(c => c.Charge == null));
            Assert.False(RecordsStore.AppendArrest(recs[0].IdentityKey, new Arrest()));
            Assert.Null(RecordsStore.GetAt(20));
        }

        [Fact]
        public void WantedPedGetsAWarrantAndTheFlagsItsRulesGive()
        {
            PedFlagSettingsStore.SetOverride("cop-hater", null, 50, null);
            PedFlagSettingsStore.SetOverride("known-gang-member", false, 100, null);
            var dob = new DateTime(1979, 11, 23);
            var wanted = PedRecord.SnapshotFrom(Met("Rosa", "Quintero", dob, true), "Traffic Stop");
            var clean = PedRecord.SnapshotFrom(Met("Rosa", "Quintero", dob, false), "Traffic Stop");

            Assert.True(wanted.Wanted);
            Assert.NotEmpty(wanted.ArrestHistory);
            Assert.NotNull(wanted.Warrant);
            Assert.Contains(wanted.Warrant.Type, new[] { "Arrest Warrant", "Bench Warrant" });
            Assert.EndsWith(" Superior Court", wanted.Warrant.IssuingCourt);
            Assert.Contains("cop-hater", wanted.PersonalityFlags);
            Assert.Contains("Hostile to Police", wanted.AdvisoryText);
            Assert.DoesNotContain("known-gang-member", wanted.PersonalityFlags);

            Assert.Null(clean.Warrant);
            Assert.DoesNotContain("cop-hater", clean.PersonalityFlags);
        }

        [Fact]
        public void HistoryFlagNeedsAMatchingCharge()
        {
            var dob = new DateTime(1979, 11, 23);
            PedFlagSettingsStore.SetOverride("violent", null, 100, new List<string> { "No Such Charge" });
            var rec = PedRecord.SnapshotFrom(Met("Rosa", "Quintero", dob, true), "Search");
            Assert.DoesNotContain("violent", rec.PersonalityFlags);

            PedFlagSettingsStore.SetOverride("violent", null, null, new List<string> { rec.ArrestHistory[0].PrimaryCharge });
            rec = PedRecord.SnapshotFrom(Met("Rosa", "Quintero", dob, true), "Search");
            Assert.Contains("violent", rec.PersonalityFlags);
        }

        [Fact]
        public void AlprReadOfAStolenPlateIsFlaggedAndRaisesTheHit()
        {
            var hits = new List<AlprRead>();
            Action<AlprRead> onHit = r => { lock (hits) hits.Add(r); };
            var me = Game.LocalPlayer.Character;
            var squad = new Vehicle("police", me.Position, 0f);
            var stolen = new Vehicle("sultan", squad.Position + squad.ForwardVector * 8f, 0f) { IsStolen = true };
            AlprStore.HitFound += onHit;
            try
            {
                me.WarpIntoVehicle(squad, -1);
                AlprPoller.Start();
                var sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < 10000 && !hits.Any(h => h.Plate == stolen.LicensePlate)) Thread.Sleep(100);
            }
            finally
            {
                AlprPoller.Stop();
                AlprStore.HitFound -= onHit;
                squad.Delete();
                stolen.Delete();
            }
            var hit = Assert.Single(hits, h => h.Plate == stolen.LicensePlate);
            Assert.Contains(AlprFlag.Stolen, hit.Flags);
            Assert.Same(hit, AlprStore.GetAll().First(r => r.Plate == stolen.LicensePlate));
            Assert.DoesNotContain(AlprStore.GetAll(), r => r.Plate == squad.LicensePlate);
        }

        [Fact]
        public void AlprStoreRulesForFlagsRepeatsAndCleanReads()
        {
            RecordsStore.Add(PedRecord.SnapshotFrom(Met("Owen", "Suspendo", new DateTime(1990, 5, 5), false, ELicenseState.Suspended), "Lookup"));
            var flags = AlprRead.FlagsFor(new VehicleRecord { Plate = "ALPR1", OwnerName = " owen suspendo ", RegistrationStatus = "Expired", InsuranceStatus = "Valid" });
            Assert.Equal("ExpiredRegistration,SuspendedLicense", string.Join(",", flags));

            int hitCount = 0;
            Action<AlprRead> onHit = r => hitCount++;
            AlprStore.HitFound += onHit;
            try
            {
                string plate = "T" + Environment.TickCount;
                Assert.True(AlprStore.Add(new AlprRead { Plate = plate, ReadAt = DateTime.Now }));
                Assert.False(AlprStore.Add(new AlprRead { Plate = plate.ToLowerInvariant(), ReadAt = DateTime.Now.AddSeconds(30), Flags = flags }));
                Assert.False(AlprStore.Add(new AlprRead { Plate = " " }));
                Assert.Equal(0, hitCount);
                Assert.True(AlprStore.Add(new AlprRead { Plate = plate, ReadAt = DateTime.Now.AddSeconds(61), Flags = flags }));
                Assert.Equal(1, hitCount);
            }
            finally { AlprStore.HitFound -= onHit; }
        }

        [Fact]
        public void EvidenceGeneratedForAPedIsStoredAndListedForThatPed()
        {
            var rec = PedRecord.SnapshotFrom(Met("Emily", "Brown", new DateTime(1979, 11, 23), true), "Search");
            var other = PedRecord.SnapshotFrom(Met("Linda", "Crane", new DateTime(1970, 7, 1), false), "Search");
            var items = EvidencePool.GenerateFor(rec.IdentityKey, rec.FullName, rec.Birthday, "STP Pat-down", rec.Wanted, rec.OnParole, rec.OnProbation);
            Assert.NotEmpty(items);
            foreach (var i in items) Assert.NotNull(EvidenceStore.Add(i));
            EvidenceStore.Add(new EvidenceItem { PedId = other.IdentityKey, ItemName = "Wallet", Source = "Manual" });

            EvidenceStore.Initialize(dir.In("evidence.json"));
            Assert.Equal(items.Select(i => i.ItemName).OrderBy(n => n), EvidenceStore.ForPed(rec.IdentityKey.ToLowerInvariant()).Select(i => i.ItemName).OrderBy(n => n));
            Assert.All(EvidenceStore.ForPed(rec.IdentityKey), i => Assert.Equal("Found during STP Pat-down of Emily Brown", i.Notes));

            var repeat = EvidencePool.GenerateFor(rec.IdentityKey, rec.FullName, rec.Birthday, "STP Pat-down", rec.Wanted, rec.OnParole, rec.OnProbation);
            Assert.Equal(items.Select(i => i.ItemName), repeat.Select(i => i.ItemName));
            Assert.All(repeat, i => Assert.Null(EvidenceStore.Add(i)));
            Assert.Null(EvidenceStore.Add(new EvidenceItem { PedId = rec.IdentityKey, ItemName = " " }));
            Assert.Equal(items.Count + 1, EvidenceStore.Count);
        }
    }
}
