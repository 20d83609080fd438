using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using EltaRen.Callouts;
using EltaRen.Callouts.Llm;
using EltaRen.Core;
using Xunit;

namespace Tests.EltaRen.Callouts
{
    /// <summary>The scenario generator's checks, as it applies them to the JSON it gets back.</summary>
    [Collection("servers")]
    public class ScenarioGeneratorTests
    {
        private static readonly string[] KeptShapes = { "pedestrian_only", "vehicle_with_driver", "pedestrian_and_parked_vehicle", "multi_party_no_vehicle" };

        /// <summary>A plan as JSON in the schema's shape, deserialised as the generator does; <paramref name="field"/> ("key" or "peds.N.key") set to <paramref name="value"/>, or removed when null.</summary>
        private static ScenarioPlan Plan(string shape, int peds, int vehicles, string field, object value)
        {
            Dictionary<string, object> Ped(int i) => new Dictionary<string, object>
            {
                ["role"] = "subject", ["first_name"] = "Ann" + i, ["last_name"] = "Lee", ["age"] = 30, ["gender"] = "female", ["model_category"] = "casual",
                ["mood"] = "calm", ["compliance_tier"] = "high", ["hidden_truth"] = "waiting for a friend", ["behavior_hint"] = "stands still",
            };
            var plan = new Dictionary<string, object>
            {
                ["scenario_type"] = "loitering", ["scenario_display_name"] = "Loitering", ["scene_shape"] = shape, ["location_category"] = "parking_lot",
                ["dispatch_text"] = "Caller reports a loiterer.", ["dispatch_audio_tag"] = "UNITS_RESPOND", ["scenario_summary"] = "Loiterer",
                ["peds"] = Enumerable.Range(0, peds).Select(Ped).ToList(),
                ["vehicles"] = Enumerable.Range(0, vehicles).Select(_ => new Dictionary<string, object> { ["role"] = "car", ["model_category"] = "sedan" }).ToList(),
            };
            if (field != null)
            {
                var parts = field.Split('.');
                var target = parts.Length == 1 ? plan : ((List<Dictionary<string, object>>)plan[parts[0]])[int.Parse(parts[1])];
                if (value == null) target.Remove(parts.Last()); else target[parts.Last()] = value;
            }
            var json = new JavaScriptSerializer();
            return json.Deserialize<ScenarioPlan>(json.Serialize(plan));
        }

        private static string Check(ScenarioPlan plan) =>
            (string)typeof(ScenarioGenerator).GetMethod("SanityCheck", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { plan });

        [Theory]
        [InlineData("pedestrian_only", 3, 0, null, null, null)]
        [InlineData("vehicle_with_driver", 1, 1, "peds.0.age", 90, null)]
        [InlineData("pedestrian_and_parked_vehicle", 2, 1, "peds.1.age", 16, null)]
        [InlineData("multi_party_no_vehicle", 4, 0, null, null, null)]
        [InlineData("pedestrian_only", 4, 0, null, null, "pedestrian_only requires 1-3 peds, got 4")]
        [InlineData("pedestrian_only", 1, 1, null, null, "pedestrian_only requires 0 vehicles, got 1")]
        [InlineData("vehicle_with_driver", 2, 1, null, null, "vehicle_with_driver requires exactly 1 ped, got 2")]
        [InlineData("pedestrian_and_parked_vehicle", 1, 0, null, null, "pedestrian_and_parked_vehicle requires exactly 1 vehicle, got 0")]
        [InlineData("multi_party_no_vehicle", 1, 0, null, null, "multi_party_no_vehicle requires 2-4 peds, got 1")]
        [InlineData("street_fight", 2, 0, null, null, "unknown scene_shape 'street_fight'")]
        [InlineData("pedestrian_only", 1, 0, "dispatch_text", "  ", "dispatch_text empty")]
        [InlineData("pedestrian_only", 1, 0, "scene_shape", null, "scene_shape empty")]
        [InlineData("multi_party_no_vehicle", 2, 0, "peds.1.hidden_truth", "", "peds[1].hidden_truth empty")]
        [InlineData("pedestrian_only", 1, 0, "peds.0.age", null, "peds[0].age 0 out of range")]
        [InlineData("pedestrian_only", 1, 0, "peds.0.age", 91, "peds[0].age 91 out of range")]
        public void PlanIsKeptOrRejectedWithItsReason(string shape, int peds, int vehicles, string field, object value, string reason)
        {
            Assert.Equal(reason, Check(Plan(shape, peds, vehicles, field, value)));
        }

        private static string[] Rows(string log) =>
            File.Exists(log) ? File.ReadAllLines(log).Where(l => Regex.IsMatch(l, @"^\d\d:\d\d:\d\d \| ")).ToArray() : new string[0];

        private static string Settings(string key)
        {
            var dir = Path.Combine(Path.GetTempPath(), "er-gen-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "EltaRen.ini"), "OpenAiBaseUrl=http://127.0.0.1:18080/v1\n");
            File.WriteAllText(Path.Combine(dir, "secrets.ini"), "ApiKey=" + key + "\nModel=local\n");
            Config.Load(dir);
            Secrets.Load(dir);
            ScenarioCostLog.Initialize();
            return Path.Combine(PluginPaths.PluginRoot, "llm-scenario-cost.log");
        }

        /// <summary>Through the AI stand-in (which picks any scene shape of the schema): what comes back passed the checks, and every call makes one retry at most, each attempt a cost-log row.</summary>
        [Fact]
        public void GeneratorKeepsOnlyCheckedPlansAndRetriesOnce()
        {
            string log = Settings("test-key");
            try
            {
                ScenarioPlan plan = null;
                for (int i = 0; i < 300 && plan == null; i++)
                {
                    int before = Rows(log).Length;
                    plan = ScenarioGenerator.TryGenerate(null, new ScenarioContext());
                    var rows = Rows(log).Skip(before).ToArray();
                    if (plan == null)
                    {
                        Assert.Equal(2, rows.Length);
                        Assert.All(rows, r => Assert.Matches(@" \| \(failed\) \| .* \| FAIL \| Sanity check: ", r));
                    }
                    else
                    {
                        Assert.InRange(rows.Length, 1, 2);
                        Assert.EndsWith(" | OK | ", rows.Last());
                        if (rows.Length == 2) Assert.Contains(" | FAIL | ", rows[0]);
                    }
                }
                Assert.NotNull(plan);
                Assert.Contains(plan.scene_shape, KeptShapes);
                Assert.Null(Check(plan));
            }
            finally { Settings(""); }
        }

        [Fact]
        public void WithoutAKeyOrAContextNothingIsAsked()
        {
            string log = Settings("");
            int before = Rows(log).Length;
            Assert.Null(ScenarioGenerator.TryGenerate(null, new ScenarioContext()));
            Settings("test-key");
            try { Assert.Null(ScenarioGenerator.TryGenerate(null, null)); }
            finally { Settings(""); }
            Assert.Equal(before, Rows(log).Length);
        }
    }

    public class PreGenCacheTests
    {
        private static ScenarioPlan P(string type, string shape = "pedestrian_only", string template = null) =>
            new ScenarioPlan { scenario_type = type, scene_shape = shape, template_id = template };

        [Fact]
        public void CacheHoldsThreePlansDroppingTheOldestAndHandsThemOutOldestFirst()
        {
            PreGenCache.Drain();
            foreach (var t in new[] { "a", "b", "c", "d" }) PreGenCache.Push(P(t));
            PreGenCache.Push(null);
            Assert.Equal((3, 3), (PreGenCache.Count, PreGenCache.Stats().Capacity));
            Assert.Equal(new[] { "b", "c", "d", null }, Enumerable.Range(0, 4).Select(_ => PreGenCache.TryTake(null)?.scenario_type));

            PreGenCache.Push(P("e"));
            PreGenCache.Push(P("f"));
            Assert.Equal(2, PreGenCache.Drain());
            Assert.Equal((0, 0), (PreGenCache.Count, PreGenCache.Drain()));
        }

        [Fact]
        public void TakingByTemplateMatchesTemplateIdElseScenarioTypeAndRecentPushesAreRememberedNewestFirst()
        {
            PreGenCache.Drain();
            long start = DateTime.UtcNow.Ticks;
            PreGenCache.Push(P("noise", "pedestrian_only", "tmpl-x"));
            PreGenCache.Push(P("dui", "vehicle_with_driver"));
            PreGenCache.Push(P("fight", "", "tmpl-x"));
            var stats = PreGenCache.Stats();
            Assert.Equal(new Dictionary<string, int> { ["tmpl-x"] = 2, ["dui"] = 1 }, stats.ByTemplate);
            Assert.True(stats.LastPushUtcTicks >= start);
            Assert.Equal(new[] { "fight", "dui", "noise" }, PreGenCache.RecentGeneratedTypes().Take(3));
            Assert.Equal(new[] { "vehicle_with_driver", "pedestrian_only" }, PreGenCache.RecentSceneShapes().Take(2));   // a blank shape is not remembered

            Assert.Equal("noise", PreGenCache.TryTake("TMPL-X").scenario_type);
            Assert.Equal("dui", PreGenCache.TryTake("dui").scenario_type);
            Assert.Null(PreGenCache.TryTake("other"));
            Assert.Equal("fight", PreGenCache.TryTake(null).scenario_type);

            for (int i = 0; i < 12; i++) { PreGenCache.Push(P("t" + i)); PreGenCache.TryTake(null); }
            Assert.Equal(Enumerable.Range(2, 10).Reverse().Select(i => "t" + i), PreGenCache.RecentGeneratedTypes());
        }
    }

    public class CalloutHistoryStoreTests
    {
        private static string NewFile() => Path.Combine(Path.GetTempPath(), "callout-history-" + Guid.NewGuid().ToString("N") + ".json");

        private static CalloutHistoryEntry Entry(string name, string status, DateTime accepted) => new CalloutHistoryEntry
        {
            Id = Guid.NewGuid().ToString("N"), Name = name, InternalName = name, Status = status, DisplayedAtUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc),
            AcceptedAtUtc = accepted, FinishedAtUtc = new DateTime(2026, 1, 2, 3, 9, 0, DateTimeKind.Utc), LocationX = 12.5f, Messages = new[] { "on scene" },
        };

        [Fact]
        public void FinishedCalloutsAreKeptNewestFirstAndSurviveAReload()
        {
            var path = NewFile();
            CalloutHistoryStore.Initialize(path);
            CalloutHistoryStore.Add(Entry("First", "Not accepted", DateTime.MinValue));
            CalloutHistoryStore.Add(Entry("Second", "Finished", new DateTime(2026, 1, 2, 3, 5, 0, DateTimeKind.Utc)));
            CalloutHistoryStore.Add(null);

            CalloutHistoryStore.Initialize(path);
            var h = CalloutHistoryStore.Snapshot();
            Assert.Equal(new[] { "Second|Finished", "First|Not accepted" }, h.Select(e => e.Name + "|" + e.Status));
            Assert.Equal((new DateTime(2026, 1, 2, 3, 5, 0), 12.5f, "on scene"), (h[0].AcceptedAtUtc, h[0].LocationX, h[0].Messages.Single()));
        }

        [Fact]
        public void HistoryKeepsTheNewest200AndABadFileStartsItEmpty()
        {
            var path = NewFile();
            File.WriteAllText(path, "{ not json");
            CalloutHistoryStore.Initialize(path);
            Assert.Empty(CalloutHistoryStore.Snapshot());

            for (int i = 0; i < 205; i++) CalloutHistoryStore.Add(Entry("C" + i, "Finished", DateTime.MinValue));
            CalloutHistoryStore.Initialize(path);
            var h = CalloutHistoryStore.Snapshot();
            Assert.Equal((200, "C204", "C5"), (h.Count, h.First().Name, h.Last().Name));
        }
    }
}
