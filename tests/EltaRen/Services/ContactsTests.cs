using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Data;
using EltaRen.Integration;
using LSPD_First_Response.Mod.API;
using Rage;
using Xunit;

namespace Tests.EltaRen.Services
{
    /// <summary>Phone, parole officers, vehicle owners, meetups, commercial-driver papers, extradition.</summary>
    [Collection("servers")]
    public class ContactsTests
    {
        public ContactsTests() { Er.Init(); }

        private static string NumberOf(PedRecord p) => PhoneRegistry.LookupByIdentity(p.IdentityKey);

        /// <summary>Asks for a meetup until the ped agrees (a ped declines now and then); the open meetup, or null.</summary>
        private static ScheduledMeetup AgreedMeetup(string officer, string number)
        {
            for (int i = 0; i < 20; i++)
            {
                MeetupService.OnOfficerRequest(officer, number, "the break-in");
                var m = MeetupStore.AllActive().FirstOrDefault(x => x.Phone == number);
                if (m != null) return m;
            }
            return null;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TextToAPedsPhoneIsStoredInItsThreadAndAnswered(bool ai)
        {
            Er.Key(ai);
            var ped = Er.Person("Phone" + ai, r => !r.Wanted);
            string number = NumberOf(ped), officer = "Ofc. Phone " + ai;
            var sent = PhoneService.OnOfficerMessage(officer, PhonePool.Display(number), "Where were you last night?");
            var t = PhoneThreadStore.GetThread(officer, number);
            Assert.Equal(sent.Id, t.Messages.Single().Id);
            Assert.Equal(("ped", ped.FullName), (t.Kind, t.ContactLabel));
            Assert.True(Er.Until(() => PhoneThreadStore.GetThread(officer, number).Messages.Count == 2, 15000), "no reply");
            var reply = PhoneThreadStore.GetThread(officer, number).Messages[1];
            Assert.Equal(("ped", false), (reply.From, reply.IsRead));
            if (ai) Assert.Equal("Copy: Where were you last night?", reply.Body);   // the stand-in answers the officer's latest words
            else Assert.Equal("Yeah? Who is this?", reply.Body);
        }

        [Fact]
        public void ParoleOfficerIsFoundForAParoleeAndAnswers()
        {
            Er.Key(false);
            var ped = Er.Person("Parolee", r => r.OnParole);
            var po = ParoleOfficerPool.ForPed(ped.FullName, ped.OnParole, ped.OnProbation);
            Assert.Equal(("Parole", "San Andreas Dept. of Corrections — Division of Adult Parole"), (po.SupervisionType, po.Agency));
            const string officer = "Ofc. Parole";
            var sent = PoService.OnOfficerMessage(officer, ped, "Your supervisee was stopped tonight.", PoContactReasons.All[0]);
            Assert.Equal(PoContactReasons.All[0], sent.Reason);
            Assert.True(Er.Until(() => PoThreadStore.GetThread(officer, ped.IdentityKey).Messages.Count == 2, 15000), "no reply");
            var t = PoThreadStore.GetThread(officer, ped.IdentityKey);
            Assert.Equal((po.Id, po.Name, "po"), (t.PoId, t.PoName, t.Messages[1].From));
            Assert.False(string.IsNullOrWhiteSpace(t.Messages[1].Body));
        }

        [Fact]
        public void VehicleOwnerIsContactedByPlate()
        {
            Er.Key(false);
            var car = new Vehicle("premier", Er.Player.Position + new Vector3(6f, 0f, 0f), 0f);
            car.CreateRandomDriver();
            VehiclesStore.Add(VehicleRecord.SnapshotFrom(car, "Traffic Stop"));
            // The owner popup's lookup: the plate as typed, trimmed and upper-cased.
            string plateKey = (" " + car.LicensePlate.ToLowerInvariant() + " ").Trim().ToUpperInvariant();
            var rec = VehiclesStore.GetRecent().First(v => v.IdentityKey == plateKey);
            var persona = VehicleOwnerPool.ForOwner(rec.OwnerName);
            Assert.Equal(Functions.GetVehicleOwnerName(car), persona.FullName);
            const string officer = "Ofc. Owner";
            VehicleOwnerService.OnOfficerMessage(officer, rec, "Your car was found running on Grove St.", OwnerContactReasons.All[1]);
            Assert.True(Er.Until(() => OwnerThreadStore.GetThread(officer, plateKey)?.Messages.Count == 2, 15000), "no reply");
            var t = OwnerThreadStore.GetThread(officer, plateKey);
            Assert.Equal((persona.Id, "officer", "owner"), (t.OwnerPersonaId, t.Messages[0].From, t.Messages[1].From));
        }

        [Fact]
        public void MeetupScheduledByPhoneChangesStatusWhenThePlayerArrives()
        {
            Er.Key(false);
            var ped = Er.Person("Meetup", r => !r.Wanted);
            var home = Er.Player.Position;
            var m = AgreedMeetup("Ofc. Meetup", NumberOf(ped));
            Assert.Equal(("Pending", ped.FullName), (m.Status, m.PedFullName));
            Assert.True(home.DistanceTo(m.LocationVec) >= 400f, "meetup picked too close");
            try
            {
                Er.MovePlayer(m.LocationVec);
                Assert.True(Er.Until(() => MeetupStore.ById(m.Id).Status == "Arrived", 6000), "not Arrived");
                Assert.NotNull(Lines.WaitFor(1000, "Phone meet:", ped.FullName, "is waiting at"));
                var met = World.GetAllPeds().First(p => p != Er.Player && Functions.GetPersonaForPed(p)?.FullName == ped.FullName);
                Er.MovePlayer(met.Position);
                Assert.True(Er.Until(() => MeetupStore.ById(m.Id).Status == "Engaged", 6000), "not Engaged");
            }
            finally { Er.MovePlayer(home); }
        }

        [Fact]
        public void DriverLogAndMedicalCertificateAreProducedForACommercialDriver()
        {
            CommercialInspectionStore.Cancel();
            Assert.NotNull(CommercialInspectionStore.Start(77u, "TRK123", "Jobuilt", "Phantom", "Commercial", ownerName: "Test Freight"));
            string driver = Enumerable.Range(0, 100).Select(i => "Trucker Person" + i).First(n => CdlPool.Lookup(n).Status != "None");
            CommercialInspectionStore.SetDriver(driver, CdlPool.Lookup(driver).LicenseNumber);   // what the CDL search hands on
            string name = CommercialInspectionStore.Active.DriverName;

            var cert = MedicalCertPool.Lookup(name);
            Assert.Equal(name, cert.DriverName);
            Assert.Contains(cert.Status, new[] { "Valid", "Expired", "None" });

            var log = DriverLogGenerator.Generate(name, DateTime.Today);
            var now = DateTime.Now;
            Assert.Equal((name, DateTime.Today.AddDays(-6), 7), (log.DriverName, log.WeekStartDate, log.Days.Count));
            foreach (var day in log.Days.Take(6))
                Assert.Equal(24.0, day.OnDutyHours + day.SleeperHours + day.OffDutyHours, 6);
            var today = log.Days[6];
            Assert.All(today.Segments, s => Assert.True(s.EndTime <= now && s.StartTime < s.EndTime));
            Assert.InRange((now - DateTime.Today).TotalHours - (today.OnDutyHours + today.SleeperHours + today.OffDutyHours), 0.0, 0.01);
        }

        [Fact]
        public void InspectionWithAnAnswerClearedAgainCannotBeFiled()
        {
            CommercialInspectionStore.Cancel();
            Assert.NotNull(CommercialInspectionStore.Start(78u, "TRK456", "Jobuilt", "Hauler", "Commercial", ownerName: "Test Freight"));
            try
            {
                foreach (var item in CommercialInspectionStore.Active.Items) Assert.True(CommercialInspectionStore.UpdateItem(item.Id, "Pass", null));
                Assert.Equal("ReadyToFile", CommercialInspectionStore.Active.Status);
                Assert.True(CommercialInspectionStore.UpdateItem("brakes", "", null));
                Assert.Null(CommercialInspectionStore.Finalize(new CommercialInspectionFinal { Outcome = "Pass" }));
                Assert.Equal("InProgress", CommercialInspectionStore.Active.Status);
            }
            finally { CommercialInspectionStore.Cancel(); }
        }

        [Fact]
        public void ExtraditionUnitIsDispatchedForAPedWithAnExtraditableWarrant()
        {
            var rec = Er.Person("Fugitive", r => r.Warrant != null && r.Warrant.Extradition != "County only");
            var home = Er.Player.Position;
            var prisoner = new Ped("a_m_y_skater_01", home + new Vector3(2f, 0f, 0f), 0f);
            LivePedTracker.Track(rec.IdentityKey, prisoner);
            var before = World.GetAllVehicles();
            // What the extradition request does once the county confirms pickup (twice: the second is ignored).
            ExtraditionUnitService.Dispatch(rec.IdentityKey, rec.FullName, rec.Warrant.IssuingCounty, "Hale");
            ExtraditionUnitService.Dispatch(rec.IdentityKey, rec.FullName, rec.Warrant.IssuingCounty, "Hale");
            var unit = ExtraditionUnitStore.ActiveForPed(rec.IdentityKey);
            Assert.Single(ExtraditionUnitStore.AllActive(), u => u.PedIdentityKey == rec.IdentityKey);
            Assert.Equal((rec.Warrant.IssuingCounty, "Custom"), (unit.County, unit.Backend));
            try
            {
                Assert.True(Er.Until(() => ExtraditionUnitStore.ById(unit.Id).Status == "EnRoute", 4000), "never spawned");
                var car = World.GetAllVehicles().Except(before).Single(v => v.GetAttachedBlips().Any(b => b.Name == "Extradition unit"));
                Assert.Equal("sheriff2", car.Model.Name);
                Assert.Equal("s_m_y_sheriff_01", car.Driver.Model.Name);
                Assert.InRange(car.DistanceTo(home), 100f, 400f);
                Assert.False(ExtraditionUnitService.RequestHandover(unit.Id));   // not on scene yet
                Er.MovePlayer(car.Position + car.ForwardVector * 10f);
                Assert.True(Er.Until(() => ExtraditionUnitStore.ById(unit.Id).Status == "OnScene", 4000), "never on scene");
                Assert.True(ExtraditionUnitService.RequestHandover(unit.Id));
                Assert.True(Er.Until(() => ExtraditionUnitStore.ById(unit.Id).Status == "Transporting", 4000), "no handover");
                Assert.Equal(car, prisoner.CurrentVehicle);
            }
            finally { Er.MovePlayer(home); }
        }

        // ---- rules the jobs rest on ----

        [Fact]
        public void ReservedNumberGetsTheCarrierReplyAndJunkIsRefused()
        {
            Er.Key(true);
            const string officer = "Ofc. Carrier";
            Assert.Null(PhoneService.OnOfficerMessage(officer, "12345", "hello"));
            PhoneService.OnOfficerMessage(officer, "+1 (310) 555-0123", "hello");
            Assert.True(Er.Until(() => PhoneThreadStore.GetThread(officer, "3105550123")?.Messages.Count == 2, 3000), "no carrier reply");
            var t = PhoneThreadStore.GetThread(officer, "3105550123");
            Assert.Equal(("not-in-service", "Not in service"), (t.Kind, t.ContactLabel));
            Assert.StartsWith("The number you have dialed — (310) 555-0123 — is not in service.", t.Messages[1].Body);
        }

        [Fact]
        public void NewNumbersUseThePlayersAreaCodes()
        {
            try
            {
                PhoneSettingsStore.Update(s => s.AreaCodes = new List<string> { " 702 ", "1x" });
                Assert.StartsWith("702", NumberOf(Er.Person("AreaCode", r => true)));
                PhoneSettingsStore.Update(s => s.AreaCodes = new List<string> { "abc" });
                Assert.Equal(PhonePool.DefaultAreaCodes, PhoneSettingsStore.EffectiveAreaCodes());
            }
            finally { PhoneSettingsStore.Update(s => s.AreaCodes = null); }
        }

        [Fact]
        public void OnlySupervisedPedsHaveAnOfficerToText()
        {
            var probationer = Er.Person("Probationer", r => r.OnProbation);
            var po = ParoleOfficerPool.ForPed(probationer.FullName, false, true);
            Assert.Equal(("Probation", po.County + " Probation Department"), (po.SupervisionType, po.Agency));
            var free = Er.Person("Unsupervised", r => !r.OnParole && !r.OnProbation);
            Assert.Null(ParoleOfficerPool.ForPed(free.FullName, false, false));
            Assert.Null(PoService.OnOfficerMessage("Ofc. Po Rule", free, "hi", null));
            Assert.Null(PoThreadStore.GetThread("Ofc. Po Rule", free.IdentityKey));
        }

        [Fact]
        public void OwnerTextsNeedAnOwnerAndShareOneThreadPerPlate()
        {
            Er.Key(false);
            const string officer = "Ofc. Owner Rule";
            Assert.Null(VehicleOwnerService.OnOfficerMessage(officer, new VehicleRecord { Plate = "NOOWNER1" }, "hi", null));
            Assert.Null(OwnerThreadStore.GetThread(officer, "NOOWNER1"));
            var rec = new VehicleRecord { Plate = " ab12cd3 ", OwnerName = "Dana Whitfield" };
            VehicleOwnerService.OnOfficerMessage(officer, rec, "first", null);
            VehicleOwnerService.OnOfficerMessage(officer, rec, "second", null);
            Assert.Equal(new[] { "first", "second" }, OwnerThreadStore.GetThread(officer, "AB12CD3").Messages.Select(m => m.Body));
        }

        [Fact]
        public void MeetupsAreReplacedFollowedUpAndMissed()
        {
            Er.Key(false);
            const string officer = "Ofc. Meetup Rule";
            Assert.Null(MeetupService.OnOfficerRequest(officer, "(213) 867-5309", null));   // nobody has this number
            string number = NumberOf(Er.Person("MeetupRule", r => !r.Wanted));
            var first = AgreedMeetup(officer, number);
            var m = AgreedMeetup(officer, number);
            Assert.NotEqual(first.Id, m.Id);
            Assert.Equal("Cancelled", MeetupStore.ById(first.Id).Status);

            MeetupStore.Update(m.Id, x => x.ScheduledFor = DateTime.Now.AddMinutes(-11));
            Assert.True(Er.Until(() => MeetupStore.ById(m.Id).FollowUpSent, 6000), "no follow-up");
            Assert.Contains(PhoneThreadStore.GetThread(officer, number).Messages, x => x.Body.StartsWith("Hey, you still coming?"));
            Assert.Equal("Pending", MeetupStore.ById(m.Id).Status);
            MeetupStore.Update(m.Id, x => x.ScheduledFor = DateTime.Now.AddMinutes(-31));
            Assert.True(Er.Until(() => MeetupStore.ById(m.Id).Status == "Missed", 6000), "not Missed");
        }

        [Fact]
        public void ValidCdlExpiresInTheFuture()
        {
            foreach (var c in Enumerable.Range(0, 60).Select(i => CdlPool.Lookup("Cdl Person" + i)).Where(c => c.Status == "Valid"))
                Assert.True(c.ExpiresOn > DateTime.Today, c.DriverName + " expires " + c.ExpiresOn.ToString("yyyy-MM-dd"));
        }

        [Fact]
        public void MedicalCertificatesMatchTheCdlAndChecksRepeat()
        {
            var names = Enumerable.Range(0, 20000).Select(i => "Medcert Person" + i);
            string withdrawn = names.First(n => (CdlPool.Lookup(n).StatusReason ?? "").StartsWith("Medical certificate"));
            Assert.Equal("Expired", MedicalCertPool.Lookup(withdrawn).Status);
            foreach (var c in names.Take(60).Select(MedicalCertPool.Lookup))
            {
                if (c.Status == "None") Assert.Null(c.CertificateNumber);
                else Assert.Equal(c.Status == "Valid", c.ExpiresOn >= DateTime.Today);
            }
            Assert.Equal(MechanicalCheckRoller.Roll("ab12", "Brakes"), MechanicalCheckRoller.Roll(" AB12 ", "brakes"));
            Assert.Equal(("Pass", "No defects found."), MechanicalCheckRoller.Roll("AB12", "paint"));
        }
    }
}
