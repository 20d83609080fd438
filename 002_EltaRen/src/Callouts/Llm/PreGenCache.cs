using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Core;

namespace EltaRen.Callouts.Llm
{
    /// <summary>
    /// Bounded FIFO of ready scenario plans, filled in the background and taken when a callout is
    /// offered. Also remembers the scenario types and scene shapes pushed lately, newest first, so
    /// the prompt can ask for variety. Thread-safe.
    /// </summary>
    internal static class PreGenCache
    {
        /// <summary>Counts and last push time at one moment.</summary>
        internal class StatsSnapshot
        {
            public int Total;
            public int Capacity;
            /// <summary>Cached plans per template id (scenario_type when a plan has none).</summary>
            public IDictionary<string, int> ByTemplate;
            public long LastPushUtcTicks;
        }

        private const int RecentLimit = 10;
        private static readonly object _lock = new object();
        private static readonly List<ScenarioPlan> _plans = new List<ScenarioPlan>();
        private static readonly List<string> _recentTypes = new List<string>();
        private static readonly List<string> _recentShapes = new List<string>();
        private static long _lastPushUtcTicks;

        /// <summary>Most plans held at once.</summary>
        public static int Capacity => 3;

        public static int Count { get { lock (_lock) return _plans.Count; } }

        /// <summary>Adds a plan; when full the oldest is dropped.</summary>
        public static void Push(ScenarioPlan plan)
        {
            if (plan == null) return;
            lock (_lock)
            {
                if (_plans.Count >= Capacity) _plans.RemoveAt(0);
                _plans.Add(plan);
                Remember(_recentTypes, plan.scenario_type);
                Remember(_recentShapes, plan.scene_shape);
                _lastPushUtcTicks = DateTime.UtcNow.Ticks;
            }
            Log.Info("PreGenCache: pushed '" + plan.scenario_type + "' (" + plan.scene_shape + ").");
        }

        /// <summary>
        /// Removes and returns the oldest plan, or with a template id the oldest plan of that
        /// template; null when none matches.
        /// </summary>
        public static ScenarioPlan TryTake(string templateId)
        {
            lock (_lock)
            {
                int i = templateId == null ? (_plans.Count > 0 ? 0 : -1)
                    : _plans.FindIndex(p => string.Equals(KeyOf(p), templateId, StringComparison.OrdinalIgnoreCase));
                if (i < 0) return null;
                var plan = _plans[i];
                _plans.RemoveAt(i);
                return plan;
            }
        }

        /// <summary>Empties the cache; returns how many plans were dropped.</summary>
        public static int Drain()
        {
            lock (_lock)
            {
                int n = _plans.Count;
                _plans.Clear();
                return n;
            }
        }

        /// <summary>Scenario types pushed lately, newest first.</summary>
        public static List<string> RecentGeneratedTypes() { lock (_lock) return _recentTypes.ToList(); }

        /// <summary>Scene shapes pushed lately, newest first.</summary>
        public static List<string> RecentSceneShapes() { lock (_lock) return _recentShapes.ToList(); }

        public static StatsSnapshot Stats()
        {
            lock (_lock)
            {
                return new StatsSnapshot
                {
                    Total = _plans.Count,
                    Capacity = Capacity,
                    ByTemplate = _plans.GroupBy(KeyOf).ToDictionary(g => g.Key, g => g.Count()),
                    LastPushUtcTicks = _lastPushUtcTicks,
                };
            }
        }

        private static string KeyOf(ScenarioPlan p) => p.template_id ?? p.scenario_type ?? "";

        private static void Remember(List<string> list, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            list.Insert(0, value);
            if (list.Count > RecentLimit) list.RemoveAt(list.Count - 1);
        }
    }
}
