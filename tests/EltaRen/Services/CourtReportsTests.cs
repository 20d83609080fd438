using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Web.Script.Serialization;
using EltaRen.Chat;
using EltaRen.Core;
using EltaRen.Court;
using EltaRen.Inbox;
using EltaRen.Motorpool;
using EltaRen.Reports;
using EltaRen.UI.Html;
using Rage;
using Xunit;

namespace Tests.EltaRen.Services
{
    /// <summary>Court, reports and supervision, squad chat, motorpool.</summary>
    [Collection("servers")]
    public class CourtReportsTests
    {
        private static readonly string[] FinalOutcomes = { "Dismissed", "Diverted", "Pled Down", "Convicted" };

        public CourtReportsTests() { Er.Init(); }

        /// <summary>Files an arrest the way the arrest handler does: scheduled with the court and the supervisor, then stored.</summary>
        private static FiledCase FileArrest(string tag)
        {
            var ped = Er.Person(tag, r => true);
            string officer = "Ofc. " + tag;
            var c = new FiledCase
            {
                Id = Guid.NewGuid().ToString("N"), Type = "arrest", PedId = ped.IdentityKey, PedName = ped.FullName,
                PedDob = ped.Birthday.ToString("yyyy-MM-dd"), FiledAt = DateTime.Now, PrimaryCharge = "Burglary",
                AllCharges = new List<string> { "Burglary", "Resisting arrest" }, Severity = "felony", Outcome = "Pending",
                Narrative = "Suspect seen leaving the store through a broken window with a bag of tools.", OfficerName = officer,
                SupervisorId = SupervisorRoster.Supervise(officer, "arrest_review")?.Id,
            };
            CourtResolver.Schedule(c);
            SupervisorReviewService.ScheduleArrestReview(c);
            CourtCaseStore.Add(c);
            return c;
        }

        private static InboxItem Mail(Func<InboxItem, bool> match, int ms)
        {
            InboxItem hit = null;
            Er.Until(() => (hit = InboxStore.All().FirstOrDefault(match)) != null, ms);
            return hit;
        }

        [Fact]
        public void ArrestCaseIsResolvedByTheCourtAfterItsDueTime()
        {
            Er.Key(false);
            var due = FileArrest("Court");
            var notDue = FileArrest("Court");
            Assert.StartsWith("A-" + DateTime.Now.Year + "-", due.ReportNumber);
            Assert.InRange((due.ResolutionDueAt.Value - DateTime.Now).TotalMinutes, 19.9, 30.1);
            Assert.NotNull(due.PresidingJudgeName);
            due.ResolutionDueAt = DateTime.Now.AddSeconds(-1);
            CourtResolver.Start();
            Assert.True(Er.Until(() => due.ResolvedAt != null || (due.Outcome == "Pending Trial" && due.ResolutionDueAt > DateTime.Now), 20000), "court never sat");
            Assert.Equal("Pending", notDue.Outcome);
            if (due.ResolvedAt == null)
            {
                Assert.InRange((due.ResolutionDueAt.Value - DateTime.Now).TotalMinutes, 29.9, 45.1);   // trial date set
                Assert.True(CourtResolver.ResolveNow(due.Id));
            }
            Assert.NotNull(due.ResolvedAt);
            Assert.Contains(due.Outcome, FinalOutcomes);
            Assert.False(string.IsNullOrEmpty(due.CourtRuling));
            Assert.False(due.LlmGenerated || due.LlmFailed);
            Assert.InRange((due.OutcomeReviewDueAt.Value - DateTime.Now).TotalMinutes, 0.9, 3.1);
        }

        [Fact]
        public void WithAKeyTheCourtAppliesTheAiVerdictFromThePhaseVocabulary()
        {
            Er.Key(true);
            var c = FileArrest("CourtAi");
            Assert.True(CourtResolver.ResolveNow(c.Id));
            Assert.Equal((false, true), (c.LlmFailed, c.LlmGenerated));
            Assert.Contains(c.Outcome, FinalOutcomes.Concat(new[] { "Pending Trial" }));
            Assert.NotNull(c.InitialTranscript);
            Assert.Contains(c.PerChargeVerdicts.Single().Verdict, new[] { "Survived to Trial", "Dismissed at Arraignment", "Pled Down", "Diverted" });
        }

        [Fact]
        public void JudgeOnTheBenchSignsAWarrantOnlyWhenTheOfficerAsksForOne()
        {
            Er.Key(true);
            JudgeService.Start();
            const string officer = "Ofc. Warrant";
            var judge = JudgeRoster.ForOfficer(officer).First(JudgeRoster.IsActive);
            var ped = Er.Person("Bench", r => true);
            bool Replied(int n) => Er.Until(() => ChatThreadStore.GetThread(officer, judge.Id).Count == n, 15000);
            JudgeService.OnOfficerMessage(officer, judge.Id, "Good evening, Your Honor. Quiet night on Grove Street so far.");
            Assert.True(Replied(2), "no reply");
            JudgeService.OnOfficerMessage(officer, judge.Id, "Requesting a search warrant for " + ped.FullName + ": stolen tools seen in his car on Grove Street.");
            Assert.True(Replied(4), "no reply");
            var w = Mail(i => i.WarrantPayload?.IssuingJudge == judge.HonorificTitle, 2000).WarrantPayload;
            Assert.Equal(("Search", ped.FullName, ped.IdentityKey), (w.WarrantType, w.Subject, w.PedId));
            Assert.Contains("stolen tools seen in his car", w.ProbableCause);
            Assert.Single(InboxStore.All(), i => i.WarrantPayload?.IssuingJudge == judge.HonorificTitle);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SubmittedReportGetsANumberAndItsReviewLandsInTheInbox(bool ai)
        {
            Er.Key(ai);
            string officer = "Ofc. Reports " + ai, expected = ReportNumberStore.Peek("R");
            var sup = SupervisorRoster.Supervise(officer, "incident", new List<string>());
            var r = new Report
            {
                Id = Guid.NewGuid().ToString("N"), Type = "incident", Title = "Shoplifting at the LTD", OfficerName = officer,
                FiledAt = DateTime.Now, Fields = new Dictionary<string, string> { ["location"] = "Grove St" }, Narrative = "Took a statement.",
                LinkedSubjects = new List<LinkedSubject>(), SupervisorId = sup.Id, SupervisorName = sup.Title, SupervisorRank = sup.Rank,
            };
            SupervisorReviewService.Schedule(r);
            ReportStore.Add(r);
            Assert.Equal((expected, "Pending Review"), (r.ReportNumber, r.Status));
            Assert.InRange((r.ReviewDueAt.Value - DateTime.Now).TotalMinutes, 2.9, 8.1);
            r.ReviewDueAt = DateTime.Now.AddSeconds(-1);
            var mail = Mail(i => i.RelatedReportId == r.Id, 8000);
            Assert.NotNull(mail);
            Assert.Equal(("Report Review — " + r.ReportNumber + " (Incident Report)", sup.FullName), (mail.Subject, mail.From));
            Assert.Equal(("Reviewed", mail.Take), (ReportStore.ById(r.Id).Status, r.Review.Take));
            if (ai) Assert.Equal((true, null), (mail.Take.StartsWith("Copy: Incident Report " + r.ReportNumber + ": Shoplifting"), r.LastError));
            else Assert.Equal(new[] { "The narrative is thin; cover who, what, when, where and why.", "No subject linked; link the people involved.",
                "Fill in the form fields; the narrative can't carry everything.", "Sign your paperwork." }, mail.Improvements);
        }

        [Fact]
        public void UnreadableReportFileIsKeptAsideBeforeTheEmptyListIsSaved()
        {
            string path = Path.Combine(Tests.EltaRen.Core.Tmp.Dir(), "reports.json");
            File.WriteAllText(path, "[{\"Id\":\"r1\",");
            try
            {
                ReportStore.Initialize(path);
                Assert.Equal(0, ReportStore.Count);
                var copy = Directory.GetFiles(Path.GetDirectoryName(path), "reports.json.unreadable-*");
                Assert.Equal("[{\"Id\":\"r1\",", File.ReadAllText(Assert.Single(copy)));
            }
            finally { ReportStore.Initialize(Er.Store("reports.json")); }
        }

        [Fact]
        public void EditOfAPendingReportKeepsItsLinksUnlessItSendsNewOnes()
        {
            var r = new Report
            {
                Id = Guid.NewGuid().ToString("N"), Type = "incident", Title = "Linked", Status = "Pending Review", LinkedSubjects = new List<LinkedSubject>(),
                LinkedCitationIds = new List<string> { "cit-1" }, LinkedArrestIds = new List<string> { "arr-1" }, LinkedReportIds = new List<string> { "rep-1" },
            };
            ReportStore.Add(r);
            // The page's updateReport message, as the bridge receives it.
            var bridge = FormatterServices.GetUninitializedObject(typeof(BridgeApi));
            var handler = typeof(BridgeApi).GetMethod("HandleUpdateReport", BindingFlags.NonPublic | BindingFlags.Instance);
            object Edit(string p) => handler.Invoke(bridge, new object[] { new JavaScriptSerializer().Deserialize<Dictionary<string, object>>("{\"params\":{\"id\":\"" + r.Id + "\"," + p + "}}") });

            Assert.True((bool)((Dictionary<string, object>)Edit("\"narrative\":\"Added a witness.\""))["ok"]);
            Assert.Equal(("Added a witness.", "cit-1 arr-1 rep-1"), (r.Narrative, string.Join(" ", r.LinkedCitationIds.Concat(r.LinkedArrestIds).Concat(r.LinkedReportIds))));
            Edit("\"linkedCitationIds\":[],\"linkedArrestIds\":[],\"linkedReportIds\":[]");
            Assert.Empty(r.LinkedCitationIds.Concat(r.LinkedArrestIds).Concat(r.LinkedReportIds));
        }

        [Fact]
        public void ArrestAndCourtOutcomeReviewsReachTheInboxWhenDue()
        {
            Er.Key(false);
            var c = FileArrest("Review");
            Assert.InRange((c.ReviewDueAt.Value - DateTime.Now).TotalMinutes, 1.9, 5.1);
            c.ReviewDueAt = DateTime.Now.AddSeconds(-1);
            var review = Mail(i => i.RelatedReportId == c.Id && i.Subject == "Arrest Review — " + c.PedName + " (Burglary)", 8000);
            Assert.Contains("No evidence logged with the arrest.", review.Improvements);
            Assert.Equal(review.Take, c.Review.Take);
            while (c.ResolvedAt == null) Assert.True(CourtResolver.ResolveNow(c.Id));
            c.OutcomeReviewDueAt = DateTime.Now.AddSeconds(-1);
            var outcome = Mail(i => i.RelatedReportId == c.Id && i.Subject == "Case Outcome — " + c.PedName + ": " + c.Outcome, 8000);
            Assert.StartsWith("Court came back " + c.Outcome + " on Burglary", outcome.Take);
            Assert.Null(c.OutcomeReviewDueAt);
        }

        [Fact]
        public void ReportNumbersRunPerPrefixAndSurviveARestart()
        {
            int Seq(string n) { Assert.True(ReportNumberStore.TryParse(n, out _, out _, out int s)); return s; }
            string peek = ReportNumberStore.Peek("R");
            Assert.Equal(peek, ReportNumberStore.Allocate("r"));
            ReportNumberStore.Initialize(Er.Store("report-numbers.json"));
            Assert.Equal(Seq(peek) + 1, Seq(ReportNumberStore.Allocate("R")));
            Assert.False(ReportNumberStore.TryParse("R-25-1", out _, out _, out _));
            // A case already on file with a later number moves the counter past it when the store loads.
            string year = DateTime.Now.Year.ToString();
            CourtCaseStore.Add(new FiledCase { Type = "citation", Status = "Paid", ReportNumber = "C-" + year + "-90000", FiledAt = DateTime.Now });
            CourtCaseStore.Initialize(Er.Store("courtcases.json"));
            Assert.Equal("C-" + year + "-90001", ReportNumberStore.Allocate("C"));
        }

        [Fact]
        public void ReviewerFollowsTheDeskTheLinkedCasesAndDisabledSlots()
        {
            const string officer = "Ofc. Roster";
            var desks = SupervisorRoster.SnapshotFor(officer);
            Assert.Equal(desks[(int)SupervisorSlot.MajorCrimes].personaId, SupervisorRoster.Supervise(officer, "use_of_force").Id);
            Assert.Equal(desks[(int)SupervisorSlot.Property].personaId, SupervisorRoster.Supervise(officer, "impound").Id);
            string general = desks[(int)SupervisorSlot.General].personaId;
            Assert.Equal(general, SupervisorRoster.Supervise(officer, "impound", new List<string> { general, "nobody", general }).Id);
            Assert.True(SupervisorRoster.SetSlotEnabled(officer, (int)SupervisorSlot.Property, false));
            Assert.Equal(desks[(int)SupervisorSlot.MajorCrimes].personaId, SupervisorRoster.Supervise(officer, "impound").Id);
        }

        [Fact]
        public void MessageToASquadSupervisorGetsAReplyInItsThread()
        {
            Er.Key(true);   // the chat handler refuses to send without a key
            const string officer = "Ofc. Chat";
            var sup = ChatRoster.ForOfficer(officer).First();
            var sent = ChatService.OnOfficerMessage(officer, sup.PersonaId, "Need a supervisor at Grove St.");
            Assert.Equal(sent.Id, ChatThreadStore.GetThread(officer, sup.PersonaId).Single().Id);
            Assert.True(Er.Until(() => ChatThreadStore.GetThread(officer, sup.PersonaId).Count == 2, 15000), "no reply");
            var reply = ChatThreadStore.GetThread(officer, sup.PersonaId)[1];
            Assert.Equal((sup.PersonaId, "Copy: Need a supervisor at Grove St.", false), (reply.From, reply.Body, reply.IsRead));
            Assert.Equal(1, ChatThreadStore.Summaries(officer, new[] { sup.PersonaId }).Single().UnreadCount);
        }

        [Fact]
        public void ChatRejectsUnknownSupervisorsAndFallsBackWithoutTheAi()
        {
            Er.Key(false);
            const string officer = "Ofc. Chat Rule";
            Assert.Throws<InvalidOperationException>(() => ChatService.OnOfficerMessage(officer, "nobody", "hi"));
            Assert.Empty(ChatThreadStore.GetThread(officer, "nobody"));
            string persona = ChatRoster.ForOfficer(officer).First().PersonaId;
            ChatService.PostOfficerMessage(officer, persona, "hi");
            Assert.Null(ChatService.Reply(officer, persona, "system", new[] { "fallback one" }));
            Assert.Equal("fallback one", ChatThreadStore.GetThread(officer, persona).Last().Body);
        }

        [Fact]
        public void MotorpoolVehicleChecksOutIntoTheWorldAndBackInWithAReturnReport()
        {
            const string officer = "Ofc. Motorpool";
            string profile = ProfilesStore.Active?.Id ?? "default";
            var car = MotorpoolFleetStore.Snapshot().First(r => r.Status == MotorpoolStatus.Available);
            Assert.True(MotorpoolService.CheckOut(car.Config.Id, officer, profile, out var err), err);
            var veh = World.GetAllVehicles().Single(v => v.LicensePlate == car.Config.PlateText);
            Assert.Equal((car.Config.ModelName, veh), (veh.Model.Name, Er.Player.CurrentVehicle));
            var held = MotorpoolFleetStore.ActiveForProfile(profile);
            Assert.Equal((car.Config.Id, MotorpoolStatus.Assigned, officer), (held.Config.Id, held.Status, held.CurrentOperator));
            // A drive, stored as the runtime tracker stores it.
            MotorpoolFleetStore.MutateRecord(car.Config.Id, r => { r.LastSnapshot.OdometerMiles += 12.5; r.LastSnapshot.OilLifePct -= 2; });

            Assert.True(MotorpoolService.CheckIn(profile, out err), err);
            var back = MotorpoolFleetStore.Find(car.Config.Id).LastSnapshot;
            Assert.Equal((held.LastSnapshot.OdometerMiles + 12.5, held.LastSnapshot.OilLifePct - 2), (back.OdometerMiles, back.OilLifePct));
            Assert.False(veh.Exists());
            Assert.Null(MotorpoolFleetStore.ActiveForProfile(profile));
            Assert.Equal(MotorpoolStatus.Available, MotorpoolFleetStore.Find(car.Config.Id).Status);
            var mail = InboxStore.All().First(i => i.Subject == "Vehicle Return Report — " + car.Config.DisplayName + " (" + car.Config.PlateText + ")");
            Assert.StartsWith(car.Config.DisplayName + " returned by " + officer + " — 12.5 mi on this shift.", mail.Greeting);
        }

        [Fact]
        public void WreckedReturnIsDestroyedAndCannotGoOutAgain()
        {
            string profile = ProfilesStore.Active?.Id ?? "default";
            var car = MotorpoolFleetStore.Snapshot().Last(r => r.Status == MotorpoolStatus.Available);
            Assert.True(MotorpoolService.CheckOut(car.Config.Id, "Ofc. Wreck", profile, out var err), err);
            Er.Player.CurrentVehicle.EngineHealth = 0f;
            Assert.True(MotorpoolService.CheckIn(profile, out err), err);
            Assert.Equal(MotorpoolStatus.Destroyed, MotorpoolFleetStore.Find(car.Config.Id).Status);
            Assert.Contains(InboxStore.All().First(i => i.Subject.Contains("(" + car.Config.PlateText + ")")).Improvements, s => s.StartsWith("Engine took"));
            Assert.False(MotorpoolService.CheckOut(car.Config.Id, "Ofc. Wreck", profile, out err));
            Assert.StartsWith("This vehicle is destroyed", err);
        }

        [Fact]
        public void MotorpoolVehicleWithAPlateOverEightCharactersIsFoundAtCheckIn()
        {
            string profile = ProfilesStore.Active?.Id ?? "default";
            var unit = MotorpoolFleetStore.Snapshot().First(r => r.Status == MotorpoolStatus.Available).Config;
            string id = MotorpoolFleetStore.Add(new MotorpoolVehicle { DisplayName = "Long Plate 1", ModelName = unit.ModelName, UnitTypeName = unit.UnitTypeName, PlateText = "LONGPLATE1" }, out var err);
            Assert.True(MotorpoolService.CheckOut(id, "Ofc. Long Plate", profile, out err), err);
            var veh = Er.Player.CurrentVehicle;
            Assert.Equal("LONGPLAT", veh.LicensePlate);
            Assert.True(MotorpoolService.CheckIn(profile, out err), err);
            Assert.False(veh.Exists());
            Assert.True(MotorpoolFleetStore.Remove(id));
        }

        [Fact]
        public void ShopRepairRestoresTheUnitLinearlyOverItsEta()
        {
            var start = new DateTime(2026, 1, 1, 8, 0, 0, DateTimeKind.Utc);
            var rec = new MotorpoolVehicleRecord { LastSnapshot = new MotorpoolVehicleStateSnapshot { EngineHealth = 400f, DirtLevel = 10f, CapturedAtUtc = start } };
            MotorpoolRepairPlanner.StartRepair(rec, "high", start);   // 600 points to restore: 8 h + 10 h
            Assert.False(MotorpoolRepairPlanner.Tick(rec, start.AddHours(4.5)));
            Assert.False(MotorpoolRepairPlanner.Tick(rec, start.AddHours(9)));
            Assert.Equal((700.0, 5.0), (Math.Round(rec.LastSnapshot.EngineHealth, 2), Math.Round(rec.LastSnapshot.DirtLevel, 2)));
            Assert.True(MotorpoolRepairPlanner.Tick(rec, start.AddHours(18)));
            Assert.Equal(1000f, rec.LastSnapshot.EngineHealth);
        }

        [Fact]
        public void FleetVehiclesNeedARegisteredUnitType()
        {
            var cfg = new MotorpoolVehicle { DisplayName = "Harbor 1", ModelName = "predator", UnitTypeName = "Marine Unit" };
            Assert.Null(MotorpoolFleetStore.Add(cfg, out var err));
            Assert.Equal("Unit type 'Marine Unit' isn't registered.", err);
            Assert.Equal("Marine Unit", MotorpoolUnitTypeStore.Add(" Marine Unit ", "Boats", out err));
            Assert.Null(MotorpoolUnitTypeStore.Add("MARINE UNIT", "again", out err));
            Assert.False(MotorpoolUnitTypeStore.Update("patrol", "x", out err));
            Assert.Equal("Built-in unit types can't be edited.", err);
            Assert.False(MotorpoolUnitTypeStore.Remove("K-9"));
            MotorpoolUnitTypeStore.Initialize(Er.Store("motorpool-unit-types.json"));
            string id = MotorpoolFleetStore.Add(cfg, out err);
            Assert.Equal(MotorpoolStatus.Available, MotorpoolFleetStore.Find(id).Status);
            Assert.True(MotorpoolFleetStore.Remove(id) && MotorpoolUnitTypeStore.Remove("marine unit"));
            Assert.Null(MotorpoolUnitTypeStore.Find("Marine Unit"));
        }
    }
}
