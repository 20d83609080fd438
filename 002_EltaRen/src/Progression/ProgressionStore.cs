using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using EltaRen.Core;

namespace EltaRen.Progression
{
    /// <summary>One promotion in the officer's career.</summary>
    internal class Promotion
    {
        public int FromRankIndex { get; set; }
        public int ToRankIndex { get; set; }
        public string Department { get; set; }
        public DateTime At { get; set; }
        public double OnDutyHoursAt { get; set; }
        public int ActionsAt { get; set; }
    }

    /// <summary>The officer's career: rank, time and actions at rank and in total.</summary>
    internal class ProgressionState
    {
        public string Department { get; set; } = "LSPD";
        public int CurrentRankIndex { get; set; }
        public long SecondsAtCurrentRank { get; set; }
        public int ActionsAtCurrentRank { get; set; }
        public long OnDutyTotalSeconds { get; set; }
        public int ActionsTotal { get; set; }
        public DateTime RankStartedAt { get; set; } = DateTime.Now;
        public DateTime CareerStartedAt { get; set; } = DateTime.Now;
        public List<Promotion> PromotionHistory { get; set; } = new List<Promotion>();

        [ScriptIgnore]
        public bool IsMaxRank => CurrentRankIndex >= Ranks.MaxRankIndex;
    }

    /// <summary>
    /// Career state (progression.json). Duty time and actions accrue through
    /// <see cref="ProgressionService"/>; a rank is earned once both the hours and the actions of
    /// <see cref="Ranks.HoursToPromote"/> / <see cref="Ranks.ActionsToPromote"/> are met.
    /// </summary>
    internal static class ProgressionStore
    {
        private static readonly object _lock = new object();
        private static readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private static ProgressionState _state = new ProgressionState();
        private static string _path;

        public static event Action StateChanged;

        public static void Initialize(string filePath)
        {
            _path = filePath;
            var loaded = JsonFile.Load<ProgressionState>(_path, "ProgressionStore");
            lock (_lock)
            {
                _state = loaded ?? NewState();
                if (_state.PromotionHistory == null) _state.PromotionHistory = new List<Promotion>();
                _state.CurrentRankIndex = Math.Max(0, Math.Min(Ranks.MaxRankIndex, _state.CurrentRankIndex));
            }
            Log.Info($"ProgressionStore: {_state.Department} rank {_state.CurrentRankIndex}, {_state.OnDutyTotalSeconds / 3600}h on duty, {_state.ActionsTotal} action(s).");
            Notify();
        }

        /// <summary>A copy of the current state.</summary>
        public static ProgressionState Snapshot()
        {
            lock (_lock) return _json.Deserialize<ProgressionState>(_json.Serialize(_state));
        }

        public static void SetDepartment(string department)
        {
            if (string.IsNullOrWhiteSpace(department)) return;
            Mutate(s => s.Department = department.Trim());
        }

        /// <summary>Puts the officer at a rank directly (manual rank); the counters at rank restart.</summary>
        public static void SetRankIndex(int rankIndex)
        {
            int idx = Math.Max(0, Math.Min(Ranks.MaxRankIndex, rankIndex));
            Mutate(s =>
            {
                if (s.CurrentRankIndex == idx) return;
                s.CurrentRankIndex = idx;
                s.SecondsAtCurrentRank = 0;
                s.ActionsAtCurrentRank = 0;
                s.RankStartedAt = DateTime.Now;
            });
        }

        /// <summary>Starts a new career at rank 0 in the settings' department.</summary>
        public static void Reset()
        {
            var fresh = NewState();
            lock (_lock)
            {
                _state = fresh;
                JsonFile.Save(_path, _state, "ProgressionStore");
            }
            Notify();
            Log.Info("ProgressionStore: career reset.");
        }

        /// <summary>Adds on-duty seconds and actions; counts at rank and promotes only when <paramref name="atRank"/>.</summary>
        internal static void Accrue(long seconds, int actions, bool atRank)
        {
            Mutate(s =>
            {
                s.OnDutyTotalSeconds += seconds;
                s.ActionsTotal += actions;
                if (!atRank) return;
                s.SecondsAtCurrentRank += seconds;
                s.ActionsAtCurrentRank += actions;
                int hours = Ranks.HoursToPromote(s.CurrentRankIndex), needed = Ranks.ActionsToPromote(s.CurrentRankIndex);
                if (s.IsMaxRank || hours < 0 || s.SecondsAtCurrentRank < hours * 3600L || s.ActionsAtCurrentRank < needed) return;
                s.PromotionHistory.Add(new Promotion
                {
                    FromRankIndex = s.CurrentRankIndex,
                    ToRankIndex = s.CurrentRankIndex + 1,
                    Department = s.Department,
                    At = DateTime.Now,
                    OnDutyHoursAt = Math.Round(s.OnDutyTotalSeconds / 3600.0, 2),
                    ActionsAt = s.ActionsTotal,
                });
                s.CurrentRankIndex++;
                s.SecondsAtCurrentRank = 0;
                s.ActionsAtCurrentRank = 0;
                s.RankStartedAt = DateTime.Now;
                Log.Info("ProgressionStore: promoted to " + Ranks.RankName(s.Department, s.CurrentRankIndex) + ".");
            });
        }

        private static ProgressionState NewState()
        {
            string dept = "LSPD";
            try { dept = UserSettingsStore.Snapshot()?.Department ?? dept; } catch { }
            return new ProgressionState { Department = dept };
        }

        private static void Mutate(Action<ProgressionState> change)
        {
            lock (_lock)
            {
                change(_state);
                JsonFile.Save(_path, _state, "ProgressionStore");
            }
            Notify();
        }

        private static void Notify() => JsonFile.Raise(StateChanged, "ProgressionStore.StateChanged");
    }
}
