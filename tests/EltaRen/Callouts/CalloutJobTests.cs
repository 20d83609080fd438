using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using EltaRen.Callouts;
using EltaRen.Callouts.Llm;
using EltaRen.Callouts.Llm.Spawning;
using EltaRen.Data;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.StandIn;
using Rage;
using Tests.Bridges;
using Xunit;

namespace Tests.EltaRen.Callouts
{
    /// <summary>Callout jobs: the callouts in the runner, and the LLM callout with both parts on duty in-process (<see cref="HostDomain"/>).</summary>
    [Collection("servers")]
    public class CalloutJobTests : IClassFixture<HostDomain>
    {
        private readonly HostDomain host;
        public CalloutJobTests(HostDomain host) { this.host = host; }

        /// <summary>
        /// With a key for the AI stand-in. NexusDispatch starts the player Busy (not available for calls) until a radio
        /// status change, which is behind its licence; its HandleAvailability setting is turned off so a callout can be offered.
        /// The LLM callout is offered only with a plan cached, so either callout may be the one accepted.
        /// </summary>
        [Fact]
        public void InTheRunnerDutyRegistersBothCalloutsAndAnAcceptedCalloutLandsInTheHistory()
        {
            string er = Path.Combine(Repo.Game, "plugins", "LSPDFR", "EltaRen"), history = Path.Combine(er, "callout-history.json");
            var files = new[] { Path.Combine(er, "secrets.ini"), Path.Combine(Repo.Game, "plugins", "LSPDFR", "NexusDispatch", "custom.ini"), history };
            var saved = files.ToDictionary(f => f, f => File.Exists(f) ? File.ReadAllBytes(f) : null);
            try
            {
                File.WriteAllText(files[0], "ApiKey=test-key\nModel=local\n");
                File.WriteAllText(files[1], "[Immersion]\nHandleAvailability=false\n");
                File.Delete(history);
                var commands = new List<string> { "duty on", "wait 2000" };
                for (int i = 0; i < 10; i++) commands.AddRange(new[] { "callout accept", "wait 700" });
                commands.AddRange(new[] { "wait 1500", "callout end", "wait 1500", "quit" });

                string output = Repo.RunGame(60000, commands.ToArray());

                Assert.Contains("✓ Functions.RegisterCallout(PhaseZeroSuspiciousPerson)", output);
                Assert.Contains("✓ Functions.RegisterCallout(LlmDynamic)", output);
                Assert.Matches(@"\[callout\] accepted: ", output);
                Assert.Matches(@"PhaseZeroSuspiciousPersonCallout: accepted, suspect spawned|WorldBuilder: scenario_type=.* spawned [1-9]", output);
                Assert.Contains("[callout] ended: ", output);
                var finished = Regex.Match(output, @"CalloutTracker: callout '(.+)' finished\.");
                Assert.True(finished.Success, output);
                var newest = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(history))[0];
                Assert.Equal((finished.Groups[1].Value, "Finished"), ((string)newest["Name"], (string)newest["Status"]));
            }
            finally
            {
                foreach (var f in saved) { if (f.Value == null) File.Delete(f.Key); else File.WriteAllBytes(f.Key, f.Value); }
            }
        }

        [Fact]
        public void GeneratedPlanIsOfferedSpawnedOnAcceptCleanedUpAndKeptInTheHistory() => host.Run<object>(typeof(CalloutSteps), nameof(CalloutSteps.LlmCallout));

        [Fact]
        public void CalloutEndedWithoutBeingAcceptedIsKeptAsNotAccepted() => host.Run<object>(typeof(CalloutSteps), nameof(CalloutSteps.NotAccepted));

        /// <summary>A caller sent across the road: the node of a north-south street (heading 0) puts the spot 20 m to its side, not along it.</summary>
        [Fact]
        public void CallerAcrossTheRoadStandsBesideTheStreetNotDownIt()
        {
            var across = (Vector3)typeof(WorldBuilder).GetMethod("ComputeAcrossRoadHint", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { new Vector3(101f, 120f, 30f), 20f });
            Assert.Equal((120f, 120f), (across.X, across.Y));
        }
    }

    /// <summary>Test steps that run inside the host domain, where EltaRen's duty phase registered the callouts.</summary>
    internal static class CalloutSteps
    {
        private const string Llm = "Dispatch Call (LLM)", PhaseZero = "Suspicious Persons Report (Phase 0)";

        public static object LlmCallout()
        {
            PreGenScheduler.Stop();   // the steps fill the cache themselves; a scheduled plan landing would be offered instead
            try { HostAgent.Until(() => PreGenScheduler.InFlightCount == 0, 30000); return LlmCalloutSteps(); }
            finally { HostCommands.Callout("end"); PreGenScheduler.Start(); }
        }

        private static object LlmCalloutSteps()
        {
            // With nothing cached the offer is declined (and a background generation kicked off).
            PreGenCache.Drain();
            HostAgent.ClearLines();
            Functions.StartCallout(Llm);
            Assert.NotNull(HostAgent.WaitFor(5000, "[callout] " + Llm + " not offered"));

            // Pre-generation as PreGenScheduler does it: the generator's plan (through the AI stand-in) into the cache.
            ScenarioPlan plan = null;
            for (int i = 0; i < 300 && plan == null; i++) plan = ScenarioGenerator.TryGenerate(null, ScenarioContextSnapshot.Capture(PreGenCache.RecentGeneratedTypes()));
            Assert.NotNull(plan);
            PreGenCache.Drain();
            PreGenCache.Push(plan);

            var peds = World.GetAllPeds();
            var vehicles = World.GetAllVehicles();
            Functions.StartCallout(Llm);
            Assert.NotNull(HostAgent.WaitFor(5000, "[callout] offered: " + plan.scenario_display_name));
            HostCommands.Callout("accept");
            Assert.NotNull(HostAgent.WaitFor(10000, "LlmDynamicCallout: accepted."));
            var spawned = World.GetAllPeds().Except(peds).Where(p => p.IsPersistent).ToArray();
            var cars = World.GetAllVehicles().Except(vehicles).Where(v => v.IsPersistent).ToArray();
            Assert.InRange(spawned.Length, Math.Max(1, plan.peds.Count), 99);
            Assert.InRange(cars.Length, plan.vehicles.Count, 99);

            Assert.True(HostAgent.Until(() => CalloutTracker.Current?.InternalName == Llm && CalloutTracker.Current.AcceptedAt != null, 3000), HostAgent.Tail());
            int before = CalloutHistoryStore.Snapshot().Count;   // a declined offer the tracker saw is kept too
            HostCommands.Callout("end");
            Assert.True(HostAgent.Until(() => CalloutHistoryStore.Snapshot().Count == before + 1, 3000), HostAgent.Tail());
            var entry = CalloutHistoryStore.Snapshot()[0];
            var at = new Vector3(entry.LocationX, entry.LocationY, entry.LocationZ);
            Assert.Equal(("Finished", plan.scenario_display_name, plan.scenario_display_name, plan.dispatch_text), (entry.Status, entry.Name, entry.Messages.Single(), entry.Description));
            Assert.Equal((World.GetStreetName(at), ZoneDefinitions.FriendlyNameFor(Functions.GetZoneAtPosition(at).GameName)), (entry.StreetName, entry.Area));
            Assert.InRange(spawned.Min(p => p.DistanceTo2D(at)), 0f, 60f);   // level: the stand-in world is flat, a location keeps its map height
            Assert.True(entry.AcceptedAtUtc > DateTime.MinValue && entry.FinishedAtUtc >= entry.AcceptedAtUtc);

            // The scene stays until the player is far away, then it is released.
            Assert.All(spawned, p => Assert.True(p.IsPersistent));
            var me = Game.LocalPlayer.Character;
            var back = me.Position;
            me.Position = back + new Vector3(2000f, 0f, 0f);
            try { Assert.True(HostAgent.Until(() => spawned.Concat<Entity>(cars).All(e => !e.Exists() || !e.IsPersistent), 25000), HostAgent.Tail()); }
            finally { me.Position = back; }
            return null;
        }

        public static object NotAccepted()
        {
            HostCommands.Callout("end");
            HostAgent.Until(() => CalloutTracker.Current == null, 3000);   // the tracker has kept the ended one
            int before = CalloutHistoryStore.Snapshot().Count;
            Functions.StartCallout(PhaseZero);
            Assert.True(HostAgent.Until(() => CalloutTracker.Current?.Name == PhaseZero, 5000), HostAgent.Tail());
            HostAgent.Until(() => false, 1200);   // a few of the tracker's polls while it is on offer
            Functions.StopCurrentCallout();
            Assert.True(HostAgent.Until(() => CalloutHistoryStore.Snapshot().Count == before + 1, 5000));
            var entry = CalloutHistoryStore.Snapshot()[0];
            Assert.Equal((PhaseZero, "Not accepted", DateTime.MinValue), (entry.Name, entry.Status, entry.AcceptedAtUtc));
            return null;
        }
    }
}
