using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using EltaRen.Core;
using EltaRen.Reports;

namespace EltaRen.Chat
{
    /// <summary>Whether a chat persona is on shift right now.</summary>
    internal enum ChatSupervisorStatus
    {
        Active,
        OffDuty,
    }

    /// <summary>
    /// One supervisor slot on an officer's chat roster: a <see cref="SupervisorPool"/> persona with a
    /// specialty and the officer's optional overrides.
    /// </summary>
    internal class ChatSupervisor
    {
        public string PersonaId { get; set; }
        public int Slot { get; set; }
        public string Specialty { get; set; }
        public string OverrideFullName { get; set; }
        public string OverrideLastName { get; set; }
        public string OverrideRank { get; set; }
        public string OverrideStyle { get; set; }
        public string OverrideSpecialty { get; set; }
        public bool ReviewsReports { get; set; } = true;

        [ScriptIgnore]
        public bool HasOverrides => OverrideFullName != null || OverrideLastName != null || OverrideRank != null
                                    || OverrideStyle != null || OverrideSpecialty != null || !ReviewsReports;

        public string ResolvedSpecialty() => OverrideSpecialty ?? Specialty ?? "";
        public string ResolvedFullName(SupervisorPersona p) => OverrideFullName ?? p?.FullName ?? "";
        public string ResolvedLastName(SupervisorPersona p) => OverrideLastName ?? p?.LastName ?? "";
        public string ResolvedRank(SupervisorPersona p) => OverrideRank ?? p?.Rank ?? "Sergeant";
        public string ResolvedStyle(SupervisorPersona p) => OverrideStyle ?? p?.Style ?? "";
    }

    /// <summary>
    /// Per-officer squad-chat supervisors (chat-roster.json): four slots, each with its own
    /// 10-hour shift, drawn once per officer from <see cref="SupervisorPool"/>.
    /// </summary>
    internal static class ChatRoster
    {
        private static readonly string[] SlotSpecialties = { "Patrol", "Training", "Watch Commander", "Investigations" };
        private static readonly int[] SlotShiftStart = { 6, 14, 22, 10 };
        private const int ShiftHours = 10;

        private static readonly object _lock = new object();
        private static Dictionary<string, List<ChatSupervisor>> _rosters = NewMap<ChatSupervisor>();
        private static string _path;
        private static readonly Random _rng = new Random();

        public static event Action RosterChanged;

        public static void Initialize(string filePath)
        {
            _path = filePath;
            var loaded = JsonFile.Load<Dictionary<string, List<ChatSupervisor>>>(_path, "ChatRoster");
            lock (_lock) _rosters = NewMap(loaded);
            JsonFile.Raise(RosterChanged, "ChatRoster.RosterChanged");
        }

        /// <summary>The officer's slots (created on first use), ordered by slot.</summary>
        public static List<ChatSupervisor> ForOfficer(string officer)
        {
            lock (_lock) return Ensure(officer).ToList();
        }

        public static ChatSupervisorStatus StatusOf(int slot, DateTime now)
        {
            return OnShift(now, SlotShiftStart[Math.Abs(slot) % SlotShiftStart.Length], ShiftHours) ? ChatSupervisorStatus.Active : ChatSupervisorStatus.OffDuty;
        }

        public static DateTime NextActiveAt(int slot, DateTime now)
        {
            return NextShiftStart(now, SlotShiftStart[Math.Abs(slot) % SlotShiftStart.Length], ShiftHours);
        }

        /// <summary>Sets the given overrides on a slot; null leaves a field as is, blank clears it.</summary>
        public static bool UpdateOverrides(string officer, int slot, string fullName, string lastName, string rank, string specialty, string style, bool? reviewsReports)
        {
            return Change(officer, slot, s =>
            {
                if (fullName != null) s.OverrideFullName = Blank(fullName);
                if (lastName != null) s.OverrideLastName = Blank(lastName);
                if (rank != null) s.OverrideRank = Blank(rank);
                if (specialty != null) s.OverrideSpecialty = Blank(specialty);
                if (style != null) s.OverrideStyle = Blank(style);
                if (reviewsReports.HasValue) s.ReviewsReports = reviewsReports.Value;
                return true;
            });
        }

        public static bool ResetSlotOverrides(string officer, int slot)
        {
            return Change(officer, slot, s =>
            {
                s.OverrideFullName = s.OverrideLastName = s.OverrideRank = s.OverrideStyle = s.OverrideSpecialty = null;
                s.ReviewsReports = true;
                return true;
            });
        }

        /// <summary>Swaps a new persona not on the officer's roster into the slot; false when none is left.</summary>
        public static bool RegenerateSlot(string officer, int slot)
        {
            string pick;
            lock (_lock)
            {
                var used = Ensure(officer).Select(s => s.PersonaId).ToList();
                var free = SupervisorPool.All.Where(p => !used.Contains(p.Id)).ToList();
                if (free.Count == 0) return false;
                pick = free[_rng.Next(free.Count)].Id;
            }
            return Change(officer, slot, s =>
            {
                s.PersonaId = pick;
                s.OverrideFullName = s.OverrideLastName = s.OverrideRank = s.OverrideStyle = null;
                return true;
            });
        }

        private static bool Change(string officer, int slot, Func<ChatSupervisor, bool> change)
        {
            lock (_lock)
            {
                var s = Ensure(officer).FirstOrDefault(e => e.Slot == slot);
                if (s == null || !change(s)) return false;
                JsonFile.Save(_path, _rosters, "ChatRoster");
            }
            JsonFile.Raise(RosterChanged, "ChatRoster.RosterChanged");
            return true;
        }

        /// <summary>Caller holds _lock. Draws a fixed roster for a new officer and saves it.</summary>
        private static List<ChatSupervisor> Ensure(string officer)
        {
            officer = officer ?? "";
            if (_rosters.TryGetValue(officer, out var list) && list != null && list.Count > 0) return list;
            var rng = new Random(Seed(officer));
            list = SupervisorPool.All.OrderBy(p => rng.Next()).Take(SlotSpecialties.Length)
                .Select((p, i) => new ChatSupervisor { PersonaId = p.Id, Slot = i, Specialty = SlotSpecialties[i] }).ToList();
            _rosters[officer] = list;
            JsonFile.Save(_path, _rosters, "ChatRoster");
            return list;
        }

        private static string Blank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        /// <summary>A case-insensitive officer map, copied from a loaded one when given.</summary>
        internal static Dictionary<string, List<T>> NewMap<T>(Dictionary<string, List<T>> from = null)
        {
            var map = new Dictionary<string, List<T>>(StringComparer.OrdinalIgnoreCase);
            if (from != null) foreach (var kv in from) if (kv.Value != null) map[kv.Key] = kv.Value;
            return map;
        }

        /// <summary>FNV-1a over the text: a seed that stays the same across runs and runtimes.</summary>
        internal static int Seed(string s)
        {
            uint h = 2166136261;
            foreach (char c in (s ?? "").ToLowerInvariant()) h = (h ^ c) * 16777619;
            return (int)(h & 0x7fffffff);
        }

        /// <summary>Whether a shift starting at <paramref name="startHour"/> (local) covers <paramref name="now"/>.</summary>
        internal static bool OnShift(DateTime now, int startHour, int hours)
        {
            var local = now.Kind == DateTimeKind.Utc ? now.ToLocalTime() : now;
            return (local.Hour - startHour + 24) % 24 < hours;
        }

        /// <summary><paramref name="now"/> when on shift, else the next shift start, in the same Kind as <paramref name="now"/>.</summary>
        internal static DateTime NextShiftStart(DateTime now, int startHour, int hours)
        {
            if (OnShift(now, startHour, hours)) return now;
            var local = now.Kind == DateTimeKind.Utc ? now.ToLocalTime() : now;
            var start = local.Date.AddHours(startHour);
            if (start <= local) start = start.AddDays(1);
            return now.Kind == DateTimeKind.Utc ? start.ToUniversalTime() : start;
        }
    }
}
