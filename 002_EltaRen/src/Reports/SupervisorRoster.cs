using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Chat;
using EltaRen.Core;

namespace EltaRen.Reports
{
    /// <summary>The review desk a report category goes to (see <see cref="SupervisorSlots"/>); the value is the roster slot index.</summary>
    internal enum SupervisorSlot
    {
        MajorCrimes,
        Property,
        General,
    }

    /// <summary>One review desk on an officer's roster.</summary>
    internal class ReviewSlot
    {
        public string PersonaId { get; set; }
        public bool Enabled { get; set; } = true;
    }

    /// <summary>
    /// Which sergeant reviews an officer's paperwork (supervisors.json): one <see cref="SupervisorPool"/>
    /// persona per <see cref="SupervisorSlot"/>, drawn once per officer; slots can be disabled or re-rolled.
    /// </summary>
    internal static class SupervisorRoster
    {
        private static readonly int SlotCount = Enum.GetValues(typeof(SupervisorSlot)).Length;
        private static readonly object _lock = new object();
        private static Dictionary<string, List<ReviewSlot>> _rosters = ChatRoster.NewMap<ReviewSlot>();
        private static string _path;

        public static event Action RosterChanged;

        public static void Initialize(string filePath)
        {
            _path = filePath;
            var loaded = JsonFile.Load<Dictionary<string, List<ReviewSlot>>>(_path, "SupervisorRoster");
            lock (_lock) _rosters = ChatRoster.NewMap(loaded);
            JsonFile.Raise(RosterChanged, "SupervisorRoster.RosterChanged");
        }

        public static List<(int slotIndex, string label, string personaId, bool enabled)> SnapshotFor(string officer)
        {
            lock (_lock) return Ensure(officer).Select((s, i) => (i, SupervisorSlots.Label((SupervisorSlot)i), s.PersonaId, s.Enabled)).ToList();
        }

        /// <summary>The reviewer for a kind of paperwork ("arrest_review", "cve" or a report type). Never null.</summary>
        public static SupervisorPersona Supervise(string officer, string kind) => Supervise(officer, kind, null);

        /// <summary>
        /// As <see cref="Supervise(string,string)"/>, but the enabled sergeant named most often in
        /// <paramref name="weightSupervisorIds"/> (who handled the linked cases) takes it when there is one.
        /// </summary>
        public static SupervisorPersona Supervise(string officer, string type, List<string> weightSupervisorIds)
        {
            string id;
            lock (_lock)
            {
                var roster = Ensure(officer);
                var enabled = roster.Where(s => s.Enabled).Select(s => s.PersonaId).ToList();
                id = weightSupervisorIds?.Where(enabled.Contains).GroupBy(x => x).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();
                if (id == null)
                {
                    var routed = roster[(int)SupervisorSlots.ForReportType(type)];
                    id = routed.Enabled ? routed.PersonaId : enabled.FirstOrDefault() ?? routed.PersonaId;
                }
            }
            return SupervisorPool.ById(id) ?? SupervisorPool.All[0];
        }

        public static bool SetSlotEnabled(string officer, int slotIndex, bool enabled)
        {
            return Change(officer, slotIndex, (roster, s) => s.Enabled = enabled);
        }

        /// <summary>Moves the slot to the next pool persona not already on the officer's roster.</summary>
        public static bool CycleSlot(string officer, int slotIndex)
        {
            return Change(officer, slotIndex, (roster, s) =>
            {
                int at = Array.FindIndex(SupervisorPool.All, p => p.Id == s.PersonaId);
                for (int n = 1; n <= SupervisorPool.All.Length; n++)
                {
                    var next = SupervisorPool.All[(at + n + SupervisorPool.All.Length) % SupervisorPool.All.Length];
                    if (roster.Any(r => r.PersonaId == next.Id)) continue;
                    s.PersonaId = next.Id;
                    return;
                }
            });
        }

        private static bool Change(string officer, int slotIndex, Action<List<ReviewSlot>, ReviewSlot> change)
        {
            lock (_lock)
            {
                var roster = Ensure(officer);
                if (slotIndex < 0 || slotIndex >= roster.Count) return false;
                change(roster, roster[slotIndex]);
                JsonFile.Save(_path, _rosters, "SupervisorRoster");
            }
            JsonFile.Raise(RosterChanged, "SupervisorRoster.RosterChanged");
            return true;
        }

        /// <summary>Caller holds _lock. Draws the officer's three reviewers on first use.</summary>
        private static List<ReviewSlot> Ensure(string officer)
        {
            officer = officer ?? "";
            if (_rosters.TryGetValue(officer, out var list) && list != null && list.Count == SlotCount) return list;
            var rng = new Random(ChatRoster.Seed("review|" + officer));
            list = SupervisorPool.All.OrderBy(p => rng.Next()).Take(SlotCount).Select(p => new ReviewSlot { PersonaId = p.Id }).ToList();
            _rosters[officer] = list;
            JsonFile.Save(_path, _rosters, "SupervisorRoster");
            return list;
        }
    }
}
