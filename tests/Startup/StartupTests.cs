using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using IPT.Common;
using IPT.Common.Handlers;
using Xunit;
using Functions = global::NexusDispatch.API.Functions;

namespace Tests.Startup
{
    /// <summary>The runner and NexusDispatch from its start, asserted on one run of the real runner.</summary>
    public class StartupTests : IClassFixture<GameRun>
    {
        // Where the default settings put the status HUD (StatusTextPosX/Y) and the handset radio (RadioPosX/Y), 1920x1080.
        private static readonly Rectangle Hud = new Rectangle(20, 500, 240, 60), Radio = new Rectangle(1640, 330, 270, 720);
        private readonly GameRun run;

        public StartupTests(GameRun run) { this.run = run; }

        #region The runner
        [Fact]
        public void DutyOnStartsBothPlugins()
        {
            int duty = run.Find("[lspdfr] on duty");
            Assert.True(duty > run.Find("[runner] ready"));
            Assert.True(run.Find("[EltaRen]", "Player went on duty") > duty);
            Assert.True(run.Find("NexusDispatch: [Start] starting...") > duty);
            // StatusHandler starts the player Busy before the notification, so calls are off; no Whisper key in the shipped settings.
            Assert.True(run.Find("[notify] NexusDispatch | ~b~Version", "Callsign: ~g~1-LINCOLN-18", "Available For Calls: ~r~FALSE", "Language: ~r~NO WHISPER KEY") >= 0, run.Output);
            // Without a token the activation nudge follows.
            Assert.True(run.Find("[NexusAuth] not activated") >= 0);
            int nudge = run.Find("[notify] NexusDispatch | ~y~Activate AI Dispatch", "LCtrl + F2", "~y~Activation");
            Assert.True(nudge > run.Find("[notify] NexusDispatch | ~b~Version") && nudge < run.Find("[Stop] stopping NexusDispatch"), run.Output);
        }

        [Fact]
        public void QuitRunsEachPluginsFinally()
        {
            int quit = run.Find("[runner] quit");
            Assert.True(quit > 0 && !run.Output.Contains("[test] runner timed out"));
            Assert.InRange(run.Find("[EltaRen]", "EltaRen cleaned up"), 0, quit);
            Assert.InRange(run.Find("NexusDispatch: [Stop] stopping NexusDispatch"), 0, quit);
        }
        #endregion

        #region NexusDispatch from its start
        [Fact]
        public void NumPad5ShowsTheHandsetRadio()
        {
            Assert.True(GameRun.Painted(run.RadioClosed, Radio) < 0.01);
            Assert.True(GameRun.Painted(run.RadioOpen, Radio) > 0.3);
        }

        [Fact]
        public void StatusHudDraws() => Assert.True(GameRun.Painted(run.RadioClosed, Hud) > 0.5);

        [Fact]
        public void SettingsMenuSavesTheChangedValueToCustomIni()
        {
            Assert.True(run.Find("[SettingsMenuUI] opened") >= 0, run.Output);
            int start = run.Logged("BabbleTimeout")[0];
            Assert.Contains("[Advanced]", run.CustomIni);
            Assert.Contains("BabbleTimeout=" + (start + 250), run.CustomIni.Replace(" ", ""));
        }

        [Fact]
        public void SettingsMenuSaveKeepsTheOtherCustomIniKeys() => Assert.Contains("DefaultLobbyName=Night shift", run.CustomIni);

        [Fact]
        public void SettingsMenuReloadTakesCustomIniBack()
        {
            int start = run.Logged("BabbleTimeout")[0];
            Assert.True(run.Find("[SettingsMenuUI] BabbleTimeout = " + (start + 500)) >= 0, run.Output);
            Assert.Equal(start + 250, run.Logged("BabbleTimeout").Last());
        }

        [Fact]
        public void SettingsMenuActivationPointsToTheCodeCommand() =>
            Assert.True(run.Find("[notify] NexusDispatch | ~y~Activation |", "NexusActivate <code>") >= 0, run.Output);

        [Fact]
        public void QuitStopsNexusDispatchAndSavesTheRadioState()
        {
            Assert.True(run.Find("[SettingsMenuUI] stopped") > run.Find("[Stop] stopping NexusDispatch"));
            Assert.True(run.RadioStateWritten >= run.Started.AddSeconds(-2));
            Assert.Contains("[RadioState]", run.RadioState);
            Assert.Matches(new Regex(@"PowerOn\s*=\s*true", RegexOptions.IgnoreCase), run.RadioState);
            Assert.Matches(@"BatteryPct\s*=\s*100", run.RadioState);
        }
        #endregion
    }

    /// <summary>The public API changes the player's status (NexusDispatch started in-process).</summary>
    public class ApiStatusTests : IClassFixture<Tests.NexusDispatch.NexusFixture>
    {
        [Fact]
        public void ApiCallsChangeTheStatusAndNotifyOnlyWhenAsked()
        {
            Lines.Clear();
            Functions.Available(false, true);
            Assert.Equal(PlayerStatus.AVAILABLE, PlayerHandler.GetStatus());
            Assert.NotNull(Lines.WaitFor(1000, "[notify]", "AVAILABLE"));
            Lines.Clear();
            Functions.Busy(false, false);
            Assert.Equal(PlayerStatus.BUSY, PlayerHandler.GetStatus());
            Assert.DoesNotContain(Lines.All, l => l.Contains("[notify]") && l.Contains("BUSY"));
        }
    }
}
