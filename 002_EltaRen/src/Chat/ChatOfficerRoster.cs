using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using EltaRen.Core;

namespace EltaRen.Chat
{
    /// <summary>One squad-mate on an officer's DM roster, with optional hand-set overrides.</summary>
    internal class ChatOfficer
    {
        public string PersonaId { get; set; }
        public int Slot { get; set; }
        public string OverrideFullName { get; set; }
        public string OverrideLastName { get; set; }
        public string OverrideUnitTag { get; set; }

        [ScriptIgnore]
        public bool HasOverrides => OverrideFullName != null || OverrideLastName != null || OverrideUnitTag != null;

        public string ResolvedFullName(OfficerPersona p) => OverrideFullName ?? p?.FullName ?? "";
        public string ResolvedLastName(OfficerPersona p) => OverrideLastName ?? p?.LastName ?? "";
        public string ResolvedUnitTag(OfficerPersona p) => OverrideUnitTag ?? p?.UnitTag ?? "";
    }

    /// <summary>
    /// Per-officer squad-mates for direct messages (chat-officer-roster.json): six
    /// <see cref="OfficerPool"/> personas drawn once per officer, each slot on its own 10-hour shift.
    /// </summary>
    internal static class ChatOfficerRoster
    {
        private const int RosterSize = 6, ShiftHours = 10;

        private static readonly object _lock = new object();
        private static Dictionary<string, List<ChatOfficer>> _rosters = ChatRoster.NewMap<ChatOfficer>();
        private static string _path;

        public static event Action RosterChanged;

        public static void Initialize(string filePath)
        {
            _path = filePath;
            var loaded = JsonFile.Load<Dictionary<string, List<ChatOfficer>>>(_path, "ChatOfficerRoster");
            lock (_lock) _rosters = ChatRoster.NewMap(loaded);
            JsonFile.Raise(RosterChanged, "ChatOfficerRoster.RosterChanged");
        }

        /// <summary>The officer's squad-mates (created on first use), ordered by slot.</summary>
        public static List<ChatOfficer> ForOfficer(string officer)
        {
            officer = officer ?? "";
            lock (_lock)
            {
                if (!_rosters.TryGetValue(officer, out var list) || list == null || list.Count == 0)
                {
                    var rng = new Random(ChatRoster.Seed("squad|" + officer));
                    list = OfficerPool.All.OrderBy(p => rng.Next()).Take(RosterSize)
                        .Select((p, i) => new ChatOfficer { PersonaId = p.Id, Slot = i }).ToList();
                    _rosters[officer] = list;
                    JsonFile.Save(_path, _rosters, "ChatOfficerRoster");
                }
                return list.ToList();
            }
        }

        /// <summary>Slots start their shifts four hours apart from 07:00.</summary>
        public static ChatSupervisorStatus StatusOf(int slot, DateTime now)
        {
            return ChatRoster.OnShift(now, StartHour(slot), ShiftHours) ? ChatSupervisorStatus.Active : ChatSupervisorStatus.OffDuty;
        }

        public static DateTime NextActiveAt(int slot, DateTime now) => ChatRoster.NextShiftStart(now, StartHour(slot), ShiftHours);

        private static int StartHour(int slot) => (7 + Math.Abs(slot) * 4) % 24;
    }
}
