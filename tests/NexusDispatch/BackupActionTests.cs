using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IPT.Common;
using IPT.Common.Handlers;
using NexusDispatch.Handlers;
using Rage;
using Xunit;
using Events = global::NexusDispatch.API.Events;

namespace Tests.NexusDispatch
{
    public class BackupActionTests : IClassFixture<NexusFixture>
    {
        private static string Fire(string action, int ms, params string[] fragments)
        {
            Events.FireActionEvent(action);
            return Lines.WaitFor(ms, fragments);
        }

        #region Jobs
        [Theory]
        [InlineData(0, "[backup] LocalUnit responding Code2", "[PolicingRedefined]")]
        [InlineData(2, "[PolicingRedefined] Local patrol: Local patrol responding Code2", "[backup]")]
        public void Code2ReachesTheBackupSourceItsSettingNames(int handleCode2, string reached, string notReached)
        {
            int old = ConfigHandler.HandleCode2;
            ConfigHandler.HandleCode2 = handleCode2;
            try
            {
                Lines.Clear();
                Assert.NotNull(Fire("code2", 5000, reached));
                Thread.Sleep(300);
                Assert.DoesNotContain(Lines.All, l => l.StartsWith(notReached) || l.Contains("] " + notReached));
            }
            finally { ConfigHandler.HandleCode2 = old; }
        }

        [Fact]
        public void AdvisoryPlaysItsScannerLine()
        {
            Lines.Clear();
            Assert.NotNull(Fire("suspect_lost", 5000, "[scanner]", "GP_SUSPECT_LOST"));
        }

        [Theory]
        [InlineData("traffic_control_stop", "Traffic Control: Stop")]
        [InlineData("traffic_control_slow", "Traffic Control: Slow")]
        public void TrafficControlActionStartsItsOwnMode(string action, string banner)
        {
            Lines.Clear();
            try { Assert.NotNull(Fire(action, 5000, banner)); }
            finally { TrafficHandler.Stop(); }
        }

        /// <summary>The staged unit is released once the real unit responds (moved to its spot when the swap sees it spawn).</summary>
        [Fact]
        public void StageThenBringSpawnsAUnitAndBringsAResponder()
        {
            var before = World.GetAllVehicles();
            Lines.Clear();
            Assert.NotNull(Fire("stage_ems", 5000, "EMS en route to perimeter"));
            var staged = NexusFixture.NewVehicles(before).Single(v => v.Model.Name.Equals("ambulance", StringComparison.OrdinalIgnoreCase));
            Assert.True(staged.IsPersistent);

            before = World.GetAllVehicles();
            Assert.NotNull(Fire("bring_ems", 5000, "EMS dispatched to your location"));
            for (int i = 0; i < 120 && staged.IsPersistent; i++) Thread.Sleep(100);
            Assert.False(staged.IsPersistent);
            Assert.Contains(NexusFixture.NewVehicles(before), v => v.Model.Name.Equals("ambulance", StringComparison.OrdinalIgnoreCase) && v.IsPersistent);
        }

        [Fact]
        public void Code4ClearsStatusAndDismissesUnits()
        {
            int old = ConfigHandler.HandleCode2;
            ConfigHandler.HandleCode2 = 0;
            try
            {
                Lines.Clear();
                Assert.NotNull(Fire("busy", 5000, "Status", "Busy"));
                var before = World.GetAllVehicles();
                Assert.NotNull(Fire("code2", 5000, "[backup] LocalUnit"));
                var unit = NexusFixture.NewVehicles(before).Single(v => v.IsPersistent);

                Assert.NotNull(Fire("code4", 5000, "All backup units dismissed"));
                Assert.NotNull(Lines.WaitFor(2000, "[scanner]", "GP_CODE4"));
                Assert.Equal(PlayerStatus.Available, PlayerHandler.GetStatus());
                Assert.False(unit.IsPersistent);
            }
            finally { ConfigHandler.HandleCode2 = old; }
        }

        /// <summary>The names the files give one status share its rules: the pursuit action (InPursuit) starts the pursuit check-in,
        /// the "available" action is available for calls with the "available" sound, Functions.Busy (BUSY) starts the officer check-in.</summary>
        [Fact]
        public void EachNameOfAStatusTakesThatStatusRules()
        {
            Lines.Clear();
            Assert.NotNull(Fire("pursuit", 5000, "starting pursuit check"));
            Assert.NotNull(Fire("available", 5000, "[scanner]", "GP_AVAILABLE"));
            Assert.True(LSPD_First_Response.Mod.API.Functions.IsPlayerAvailableForCalls());
            Lines.Clear();
            global::NexusDispatch.API.Functions.Busy(false, false);
            Assert.NotNull(Lines.WaitFor(5000, "starting officer check"));
        }

        /// <summary>Busy ends the pursuit: its check-in stops, so the next pursuit starts a fresh one.</summary>
        [Fact]
        public void BusyEndsThePursuitCheckIn()
        {
            Assert.NotNull(Fire("available", 5000, "detected player status: Available"));
            try
            {
                Lines.Clear();
                Assert.NotNull(Fire("pursuit", 5000, "starting pursuit check"));
                Assert.NotNull(Fire("busy", 5000, "detected player status: Busy"));
                Lines.Clear();
                Assert.NotNull(Fire("pursuit", 5000, "starting pursuit check"));
            }
            finally { Fire("available", 5000, "detected player status: Available"); }
        }
        #endregion Jobs

        #region Rules
        /// <summary>Preferred source first (an unknown index means native); on failure PR, then UltimateBackup (absent here), then native.</summary>
        [Theory]
        [InlineData(2, "", "pr")]
        [InlineData(2, "pr", "pr native")]
        [InlineData(0, "native", "native pr")]
        [InlineData(1, "", "pr")]
        [InlineData(9, "", "native")]
        public void RouteToSourceFallsBackInOrder(int handler, string failing, string expected)
        {
            var calls = new List<string>();
            Action Call(string name) => () => { calls.Add(name); if (failing == name) throw new InvalidOperationException(name); };
            SourceHandler.RouteToSource(handler, Call("native"), Call("bejo"), Call("pr"));
            Assert.Equal(expected, string.Join(" ", calls));
        }

        [Theory]
        [InlineData("1 Adam 12 dispatch requesting a sergeant for a complaint", "1-ADAM-12", "complaint")]
        [InlineData("Nexus 9 need a supervisor to my location because of a use of force", "NEXUS-9", "a use of force")]
        [InlineData("Nexus 9 send me a supervisor", "NEXUS-9", "")]
        [InlineData("Nexus 9 need a sergeant to meet the victim", "NEXUS-9", "to meet the victim")]
        [InlineData("   ", "NEXUS-9", "")]
        public void SupervisorReasonIsWhatFollowsTheRequest(string transcript, string callsign, string reason)
        {
            Assert.Equal(reason, SupervisorReason.Extract(transcript, callsign));
        }

        [Fact]
        public void BackupWithoutCodeAsksAndTheNextCodeSendsIt()
        {
            Lines.Clear();
            Assert.Empty(BackupCodeHandler.Process(new List<string> { "k9" }, "send me a K9"));
            Assert.NotNull(Lines.WaitFor(3000, "what code do you need for the K9 unit"));
            Assert.True(BackupCodeHandler.AwaitingCode);

            Assert.Empty(BackupCodeHandler.Process(new List<string> { "code3" }, "code three"));
            Assert.NotNull(Lines.WaitFor(5000, "[PolicingRedefined]", "K9 unit responding Code3"));
            Assert.False(BackupCodeHandler.AwaitingCode);
            // Nothing pending any more: a code passes through to the other handlers.
            Assert.Equal(new[] { "code2" }, BackupCodeHandler.Process(new List<string> { "code2" }, "code two"));
        }

        [Fact]
        public void RepeatedUnitWithSpokenCodeSendsThatManyWithoutAsking()
        {
            Lines.Clear();
            Assert.Equal(new[] { "copy" }, BackupCodeHandler.Process(new List<string> { "ems", "copy", "ems" }, "two ambulances code 2"));
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (Lines.All.Count(l => l.Contains("Ambulance responding Code2")) < 2 && sw.ElapsedMilliseconds < 5000) Thread.Sleep(50);
            Assert.Equal(2, Lines.All.Count(l => l.Contains("Ambulance responding Code2")));
            Assert.DoesNotContain(Lines.All, l => l.Contains("what code"));
        }
        #endregion Rules
    }
}
