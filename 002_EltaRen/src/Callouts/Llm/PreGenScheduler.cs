using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EltaRen.Core;
using Rage;

namespace EltaRen.Callouts.Llm
{
    /// <summary>
    /// Keeps <see cref="PreGenCache"/> filled: a fiber captures the scenario context on the game
    /// side whenever the cache has room, and the LLM call runs on a Task. One generation at a
    /// time; failures back off (30 s per consecutive failure, at most 5 min).
    /// </summary>
    internal static class PreGenScheduler
    {
        private const int PollMs = 5000;
        private static volatile bool _running;
        private static int _inFlight;

        public static bool IsRunning => _running;
        public static int InFlightCount => _inFlight;
        public static int ConsecutiveFailures { get; private set; }
        public static string LastErrorMessage { get; private set; }
        public static long LastAttemptUtcTicks { get; private set; }
        public static long LastSuccessUtcTicks { get; private set; }
        /// <summary>Why the last poll did not generate; null after a poll that did.</summary>
        public static string LastSkipReason { get; private set; }
        public static string LastContextLocationKind { get; private set; }
        public static string LastContextTimeOfDay { get; private set; }
        public static string LastContextZone { get; private set; }

        public static void Start()
        {
            if (_running) return;
            _running = true;
            GameFiber.StartNew(() =>
            {
                while (_running)
                {
                    try { Tick(); }
                    catch (Exception ex) { Log.Warn("PreGenScheduler.Tick threw — " + ex.Message); }
                    try { GameFiber.Sleep(PollMs); } catch { return; }
                }
            }, "EltaRen.PreGenScheduler");
            Log.Info("PreGenScheduler: started.");
        }

        /// <summary>Ends the loop after its current sleep; a generation in flight still pushes its plan.</summary>
        public static void Stop()
        {
            _running = false;
            Log.Info("PreGenScheduler: stopped.");
        }

        private static void Tick()
        {
            string skip = SkipReason();
            LastSkipReason = skip;
            if (skip != null) return;

            var recent = PreGenCache.RecentGeneratedTypes();
            foreach (var n in (CalloutHistoryStore.Snapshot() ?? new List<CalloutHistoryEntry>())
                .Select(e => e?.Name).Where(s => !string.IsNullOrEmpty(s)).Take(5))
            {
                if (!recent.Contains(n)) recent.Add(n);
            }
            ScenarioContext ctx = ScenarioContextSnapshot.Capture(recent);
            LastContextLocationKind = ctx.CurrentLocationKind.ToString();
            LastContextTimeOfDay = ctx.CurrentTimeOfDay.ToString();
            LastContextZone = ctx.CurrentZoneCode;
            LastAttemptUtcTicks = DateTime.UtcNow.Ticks;
            Interlocked.Increment(ref _inFlight);
            Task.Run(() =>
            {
                try
                {
                    ScenarioPlan plan = ScenarioGenerator.TryGenerate(null, ctx);
                    if (plan == null) throw new InvalidOperationException("generator returned no plan (see llm-scenario-cost.log)");
                    PreGenCache.Push(plan);
                    LastSuccessUtcTicks = DateTime.UtcNow.Ticks;
                    ConsecutiveFailures = 0;
                    LastErrorMessage = null;
                }
                catch (Exception ex)
                {
                    ConsecutiveFailures++;
                    LastErrorMessage = ex.Message;
                    Log.Warn("PreGenScheduler: generation failed (" + ConsecutiveFailures + " in a row) — " + ex.Message);
                }
                finally { Interlocked.Decrement(ref _inFlight); }
            });
        }

        private static string SkipReason()
        {
            if (_inFlight > 0) return "generation in flight";
            var settings = UserSettingsStore.Snapshot();
            string mode = (settings?.LlmCalloutCoexistenceMode ?? "vanilla_only").Trim().ToLowerInvariant();
            if (settings == null || mode == "vanilla_only") return "LLM callouts off (vanilla_only)";
            if (!Secrets.IsConfigured) return "OpenAI key not configured";
            if (PreGenCache.Count >= PreGenCache.Capacity) return "cache full";
            long backoff = TimeSpan.FromSeconds(Math.Min(300, 30 * ConsecutiveFailures)).Ticks;
            if (ConsecutiveFailures > 0 && DateTime.UtcNow.Ticks - LastAttemptUtcTicks < backoff) return "backing off after failures";
            return null;
        }
    }
}
