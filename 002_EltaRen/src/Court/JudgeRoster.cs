using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Chat;
using EltaRen.Core;

namespace EltaRen.Court
{
    /// <summary>
    /// The judges an officer's cases and messages go to (judge-roster.json): two day-docket and two
    /// night-docket judges per officer, drawn once from <see cref="JudgePool"/>.
    /// </summary>
    internal static class JudgeRoster
    {
        private const int DayStartHour = 7, BenchHours = 12, PerShift = 2;

        private static readonly object _lock = new object();
        private static Dictionary<string, List<string>> _rosters = ChatRoster.NewMap<string>();
        private static string _path;

        public static void Initialize(string filePath)
        {
            _path = filePath;
            var loaded = JsonFile.Load<Dictionary<string, List<string>>>(_path, "JudgeRoster");
            lock (_lock) _rosters = ChatRoster.NewMap(loaded);
        }

        /// <summary>The officer's judges, day docket first (created on first use).</summary>
        public static List<JudgePersona> ForOfficer(string officer)
        {
            officer = officer ?? "";
            lock (_lock)
            {
                if (!_rosters.TryGetValue(officer, out var ids) || ids == null || ids.Count == 0)
                {
                    var rng = new Random(ChatRoster.Seed(officer));
                    ids = JudgePool.All.OrderBy(j => rng.Next()).GroupBy(j => j.Shift).OrderBy(g => g.Key)
                        .SelectMany(g => g.Take(PerShift)).Select(j => j.Id).ToList();
                    _rosters[officer] = ids;
                    JsonFile.Save(_path, _rosters, "JudgeRoster");
                }
                return ids.Select(JudgePool.ById).Where(j => j != null).ToList();
            }
        }

        /// <summary>Whether the judge's docket is sitting now (day 07:00–19:00, night the rest).</summary>
        public static bool IsActive(JudgePersona p)
        {
            return p != null && ChatRoster.OnShift(DateTime.Now, StartHour(p), BenchHours);
        }

        public static DateTime NextActiveAt(JudgePersona p, DateTime now)
        {
            return ChatRoster.NextShiftStart(now, StartHour(p), BenchHours);
        }

        private static int StartHour(JudgePersona p) => p?.Shift == JudgeShift.Night ? DayStartHour + BenchHours : DayStartHour;
    }
}
