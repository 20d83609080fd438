using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using EltaRen.Core;
using EltaRen.Customization;
using EltaRen.Inbox;
using EltaRen.Motorpool;
using EltaRen.Progression;
using Xunit;

namespace Tests.EltaRen.Core
{
    /// <summary>A fresh folder per test, so each store is initialised the way Main does it, on its own file.</summary>
    internal static class Tmp
    {
        public static string Dir()
        {
            var d = Path.Combine(Path.GetTempPath(), "eltaren-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static string In(this string dir, string file) => Path.Combine(dir, file);
    }

    public class CoreStoreTests
    {
        [Fact]
        public void SettingsSavedComeBackClampedAfterReload()
        {
            var dir = Tmp.Dir();
            CustomDepartmentsStore.Initialize(dir.In("custom-departments.json"));
            UserSettingsStore.Initialize(dir.In("settings.json"));
            UserSettingsStore.Update(s =>
            {
                s.MdtScale = 3; s.ManualRankIndex = 12; s.Department = "NOPE"; s.AiCriticality = "  STRICT ";
                s.OfficerTitleOverride = "  " + new string('x', 30); s.MotorpoolMaintenanceThresholdPct = 2;
                s.UiFontScale = 0.1; s.AlprHitRateMultiplier = 7; s.CriminalRecordLayout = "weird";
                s.InteractionBackend = "policingredefined"; s.MotorpoolFleetBudget = "LOW"; s.UnitNumber = "1-ADAM-12";
            });

            UserSettingsStore.Initialize(dir.In("settings.json"));
            var r = UserSettingsStore.Snapshot();
            Assert.Equal(1.0, r.MdtScale);
            Assert.Equal(9, r.ManualRankIndex);
            Assert.Equal("LSPD", r.Department);
            Assert.Equal("strict", r.AiCriticality);
            Assert.Equal(new string('x', 24), r.OfficerTitleOverride);
            Assert.Equal(5, r.MotorpoolMaintenanceThresholdPct);
            Assert.Equal(0.7, r.UiFontScale);
            Assert.Equal(3, r.AlprHitRateMultiplier);
            Assert.Equal("classic", r.CriminalRecordLayout);
            Assert.Equal("PolicingRedefined", r.InteractionBackend);
            Assert.Equal("low", r.MotorpoolFleetBudget);
            Assert.Equal("1-ADAM-12", r.UnitNumber);
        }

        [Fact]
        public void SettingsFileWrittenOutsideTheStoreIsClampedOnLoadAndABadFileGivesDefaults()
        {
            var dir = Tmp.Dir();
            CustomDepartmentsStore.Initialize(dir.In("custom-departments.json"));
            File.WriteAllText(dir.In("settings.json"), "{\"Department\":\"SAHP\",\"MdtScale\":0.1,\"MdtOffsetXFraction\":-2,\"ManualRankIndex\":-3,\"MotorpoolLockingTier\":\"OFF\"}");
            UserSettingsStore.Initialize(dir.In("settings.json"));
            var r = UserSettingsStore.Snapshot();
            Assert.Equal(("SAHP", 0.4, -0.4, 0, "off"), (r.Department, r.MdtScale, r.MdtOffsetXFraction, r.ManualRankIndex, r.MotorpoolLockingTier));

            File.WriteAllText(dir.In("settings.json"), "{ not json");
            UserSettingsStore.Initialize(dir.In("settings.json"));
            r = UserSettingsStore.Snapshot();
            Assert.Equal(("LSPD", 1.0, "lenient"), (r.Department, r.MdtScale, r.MotorpoolLockingTier));
        }

        [Fact]
        public void ActiveProfileSwitchesTheMotorpoolFleetFile()
        {
            var dir = Tmp.Dir();
            MotorpoolUnitTypeStore.Initialize(dir.In("motorpool-unit-types.json"));
            ProfilesStore.Initialize(dir.In("profiles.json"));
            MotorpoolFleetStore.Initialize(dir.In("motorpool-fleet.json"));
            MotorpoolService.Start();
            var seeded = MotorpoolFleetStore.Snapshot();
            var gone = seeded[0].Config.Id;
            Assert.True(MotorpoolFleetStore.Remove(gone));

            var p = ProfilesStore.Create("Night Shift", "sahp");
            Assert.Equal("SAHP", p.Department);
            Assert.True(ProfilesStore.SetActive(p.Id));
            Assert.True(File.Exists(dir.In("motorpool-fleet." + p.Id + ".json")));
            Assert.Equal(seeded.Count, MotorpoolFleetStore.Snapshot().Count);
            Assert.NotNull(MotorpoolFleetStore.Find(gone));

            ProfilesStore.Initialize(dir.In("profiles.json"));
            Assert.Equal(p.Id, ProfilesStore.Active.Id);
            Assert.True(ProfilesStore.SetActive("default"));
            Assert.Null(MotorpoolFleetStore.Find(gone));
            Assert.Equal(seeded.Count - 1, MotorpoolFleetStore.Snapshot().Count);
            Assert.False(ProfilesStore.SetActive("no-such-profile"));
            Assert.False(ProfilesStore.Delete("default"));
        }

        [Fact]
        public void UnreadableFleetFileIsKeptAsideBeforeTheDefaultFleetIsSeeded()
        {
            var dir = Tmp.Dir();
            MotorpoolUnitTypeStore.Initialize(dir.In("motorpool-unit-types.json"));
            ProfilesStore.Initialize(dir.In("profiles.json"));
            File.WriteAllText(dir.In("motorpool-fleet.json"), "{\"records\":{\"unit-1\":");
            MotorpoolFleetStore.Initialize(dir.In("motorpool-fleet.json"));
            Assert.NotEmpty(MotorpoolFleetStore.Snapshot());
            Assert.Equal("{\"records\":{\"unit-1\":", File.ReadAllText(dir.In("motorpool-fleet.json.unreadable")));
        }

        [Fact]
        public void CustomDepartmentAppearsWithItsRanks()
        {
            var dir = Tmp.Dir();
            CustomDepartmentsStore.Initialize(dir.In("custom-departments.json"));
            UserSettingsStore.Initialize(dir.In("settings.json"));
            Assert.Equal("K9", CustomDepartmentsStore.Add(" k9 ", "Canine Unit", new List<string> { "Handler", " ", "Senior Handler" }, "dogs", out var err));

            CustomDepartmentsStore.Initialize(dir.In("custom-departments.json"));
            Assert.Equal("K9", Ranks.AllDepartments.Last());
            Assert.Equal("Canine Unit", Ranks.DisplayName("K9"));
            var ranks = Ranks.RanksFor("K9");
            Assert.Equal(new[] { "Handler", "Rank 2", "Senior Handler", "Rank 4" }, ranks.Take(4));
            Assert.Equal(10, ranks.Count);
            Assert.Equal("Rank 10", Ranks.RankName("K9", 42));
            UserSettingsStore.Update(s => s.Department = "K9");
            Assert.Equal("K9", UserSettingsStore.Snapshot().Department);
        }

        [Theory]
        [InlineData("lspd", "Dup of a built-in")]
        [InlineData("K-9", "Bad code")]
        [InlineData("THIRTEENCHARS", "Too long")]
        [InlineData("OK1", " ")]
        public void CustomDepartmentIsRefused(string code, string name)
        {
            CustomDepartmentsStore.Initialize(Tmp.Dir().In("custom-departments.json"));
            Assert.Null(CustomDepartmentsStore.Add(code, name, null, null, out var err));
            Assert.False(string.IsNullOrEmpty(err));
            Assert.Equal(Ranks.BuiltinDepartments, Ranks.AllDepartments);
        }

        [Fact]
        public void ReturnReportIsListedAndMarkedRead()
        {
            var dir = Tmp.Dir();
            InboxStore.Initialize(dir.In("inbox.json"));
            var rec = new MotorpoolVehicleRecord { Config = new MotorpoolVehicle { Id = "u12", DisplayName = "Unit 12", PlateText = "12LSPD" } };
            var start = new MotorpoolVehicleStateSnapshot { OdometerMiles = 100 };
            var end = new MotorpoolVehicleStateSnapshot { OdometerMiles = 112.5, EngineHealth = 880, CollisionCount = 2 };
            VehicleReturnReportComposer.Compose(rec, start, end, MotorpoolStatus.Available, "Ofc. Reyes");

            var item = Assert.Single(InboxStore.All());
            Assert.Equal("Vehicle Return Report — Unit 12 (12LSPD)", item.Subject);
            Assert.Equal("Unit 12 returned by Ofc. Reyes — 12.5 mi on this shift.", item.Greeting);
            Assert.Equal(new[] { "Engine took 120 HP of damage.", "2 collisions reported." }, item.Improvements);
            Assert.StartsWith("That was a rough shift on Unit 12.", item.Take);
            Assert.False(item.IsRead);

            Assert.True(InboxStore.MarkRead(item.Id, true));
            Assert.False(InboxStore.MarkRead("nope", true));
            InboxStore.Initialize(dir.In("inbox.json"));
            Assert.True(InboxStore.ById(item.Id).IsRead);

            VehicleReturnReportComposer.Compose(new MotorpoolVehicleRecord(), null, null, MotorpoolStatus.Available, null);
            Assert.Single(InboxStore.All());
        }

        [Theory]
        [InlineData("Destroyed", 0.0, "Unit is a total loss. Insurance paperwork incoming.", "Unit 12's on the trade-in pile.")]
        [InlineData("Maintenance", 40.0, "Auto-flagged for Maintenance — damage past the threshold.", "Pulled Unit 12 for service")]
        [InlineData("Available", 40.0, null, "Clean return — 40 miles")]
        [InlineData("Available", 0.05, null, "Quick turn-around on Unit 12.")]
        public void ReturnReportTakeFollowsTheOutcome(string status, double miles, string improvement, string take)
        {
            InboxStore.Initialize(Tmp.Dir().In("inbox.json"));
            var rec = new MotorpoolVehicleRecord { Config = new MotorpoolVehicle { Id = "u12", DisplayName = "Unit 12", PlateText = "12LSPD" } };
            VehicleReturnReportComposer.Compose(rec, new MotorpoolVehicleStateSnapshot(), new MotorpoolVehicleStateSnapshot { OdometerMiles = miles },
                (MotorpoolStatus)Enum.Parse(typeof(MotorpoolStatus), status), "");
            var item = Assert.Single(InboxStore.All());
            Assert.StartsWith(take, item.Take);
            if (improvement != null) Assert.Contains(improvement, item.Improvements);
            else Assert.Empty(item.Improvements);
            if (miles < 0.1) Assert.Equal("Unit 12 returned — stationary or very short shift.", item.Greeting);
        }
    }

    [Collection("servers")]
    public class MechanicReplyTests
    {
        private static List<MechanicMessage> Exchange(string key, string baseUrl, params string[] bodies)
        {
            var dir = Tmp.Dir();
            File.WriteAllText(dir.In("secrets.ini"), "ApiKey=" + key + "\nModel=test-model\n");
            if (baseUrl != null) File.WriteAllText(dir.In("EltaRen.ini"), "OpenAiBaseUrl=" + baseUrl + "\n");
            try
            {
                Config.Load(baseUrl != null ? dir : PluginPaths.PluginRoot);
                Secrets.Load(dir);
                MotorpoolUnitTypeStore.Initialize(dir.In("motorpool-unit-types.json"));
                ProfilesStore.Initialize(dir.In("profiles.json"));
                MotorpoolFleetStore.Initialize(dir.In("motorpool-fleet.json"));
                MechanicThreadStore.Initialize(dir.In("mechanic-threads.json"));
                var vid = MotorpoolFleetStore.Snapshot()[0].Config.Id;
                foreach (var b in bodies)
                {
                    int want = MechanicThreadStore.Messages("default", vid).Count + 2;
                    MechanicService.OnPlayerMessage("default", vid, b);
                    var sw = Stopwatch.StartNew();
                    while (MechanicThreadStore.Messages("default", vid).Count < want && sw.ElapsedMilliseconds < 15000) Thread.Sleep(50);
                }
                return MechanicThreadStore.Messages("default", vid);
            }
            finally
            {
                File.WriteAllText(dir.In("secrets.ini"), "ApiKey=\n");
                Secrets.Load(dir);
                Config.Load(PluginPaths.PluginRoot);
            }
        }

        [Fact]
        public void MechanicAnswersThroughTheChatServiceWhenAKeyIsSet()
        {
            var m = Exchange("test-key", null, "Engine is smoking");
            Assert.Equal(new[] { "officer", "mechanic" }, m.Select(x => x.From));
            Assert.Equal("Copy: Engine is smoking", m[1].Body);
            Assert.Null(m[1].Action);
        }

        [Theory]
        [InlineData("", null)]
        [InlineData("test-key", "http://127.0.0.1:9/v1")]
        public void MechanicFallsBackToCannedLinesThatRotate(string key, string baseUrl)
        {
            var m = Exchange(key, baseUrl, "Engine is smoking", "Still smoking");
            Assert.Equal(new[] { "officer", "mechanic", "officer", "mechanic" }, m.Select(x => x.From));
            Assert.All(new[] { m[1].Body, m[3].Body }, b => Assert.False(string.IsNullOrWhiteSpace(b) || b.StartsWith("Copy:")));
            Assert.NotEqual(m[1].Body, m[3].Body);
        }
    }
}
