/*
 * Maps department codes to display names and ten-entry rank rosters, and gives the promotion
 * thresholds for each rank index. Built-in codes use the fixed names and rosters here, with the
 * result passed through DepartmentOverridesStore; if that call throws, the fixed value is returned
 * instead. Any other code is looked up in CustomDepartmentsStore. Codes that match nothing get the
 * LSPD roster for ranks and the code itself as a name. RankName clamps any index into the roster
 * it gets, so callers may pass out-of-range values.
 */
using System;
using System.Collections.Generic;
using EltaRen.Customization;

namespace EltaRen.Progression
{
    /// <summary>
    /// Per-department 10-tier rank ladder. Promoting out of rank N takes 5 * (N + 1)
    /// hours and actions; the top rank (index 9) has no further promotion.
    /// </summary>
    internal static class Ranks
    {
        public static class Departments
        {
            public const string LSPD = "LSPD";
            public const string SAHP = "SAHP";
            public const string BCSO = "BCSO";
            public const string LSSD = "LSSD";
            public const string FBI  = "FBI";
            public const string MP   = "MP";
            public const string USMS = "USMS";
        }

        /// <summary>
        /// The two constants go together: custom rosters are padded or cut to RanksPerDepartment
        /// entries, so index MaxRankIndex always exists in them.
        /// </summary>
        public const int MaxRankIndex = 9;       // 0..9 = 10 ranks
        public const int RanksPerDepartment = 10;

        public static readonly string[] BuiltinDepartments =
        {
            Departments.LSPD, Departments.SAHP, Departments.BCSO, Departments.LSSD,
            Departments.FBI,  Departments.MP,   Departments.USMS
        };

        /// <summary>
        /// This dictionary uses the default case-sensitive comparer, unlike IsBuiltin. A lowercase
        /// "lspd" is not found here, so RanksFor goes on to the custom-department lookup.
        /// </summary>
        private static readonly Dictionary<string, string[]> _rosters =
            new Dictionary<string, string[]>
            {
                [Departments.LSPD] = new[] { "Police Officer I","Police Officer II","Senior Police Officer","Corporal","Senior Corporal",
                                             "Sergeant","Staff Sergeant","Master Sergeant","Lieutenant","Captain" },
                [Departments.SAHP] = new[] { "Trooper I","Trooper II","Senior Trooper","Corporal","Senior Corporal",
                                             "Sergeant","Staff Sergeant","Master Sergeant","Lieutenant","Captain" },
                [Departments.BCSO] = new[] { "Deputy Sheriff I","Deputy Sheriff II","Senior Deputy Sheriff","Corporal","Senior Corporal",
                                             "Sergeant","Staff Sergeant","Master Sergeant","Lieutenant","Captain" },
                [Departments.LSSD] = new[] { "Deputy Sheriff I","Deputy Sheriff II","Senior Deputy Sheriff","Corporal","Senior Corporal",
                                             "Sergeant","Staff Sergeant","Master Sergeant","Lieutenant","Captain" },
                [Departments.FBI]  = new[] { "Agent Trainee","Special Agent","Senior Special Agent","Supervisory Special Agent","Staff Supervisory Agent",
                                             "Assistant Special Agent in Charge","Deputy Special Agent in Charge","Special Agent in Charge","Deputy Director","Director" },
                [Departments.MP]   = new[] { "Private","Private First Class","Specialist","Corporal","Sergeant","Staff Sergeant",
                                             "Sergeant First Class","Master Sergeant","First Sergeant","Captain" },
                [Departments.USMS] = new[] { "Deputy Marshal Trainee","Deputy U.S. Marshal","Senior Deputy U.S. Marshal","Supervisory Deputy U.S. Marshal","Senior Supervisory Deputy",
                                             "Chief Deputy U.S. Marshal","Assistant U.S. Marshal","Deputy U.S. Marshal Commander","Deputy Director","Director" },
            };

        /// <summary>Built-in portal departments plus any custom agencies the user has created.</summary>
        public static IReadOnlyList<string> AllDepartments
        {
            get
            {
                // A new list is built on every read, with built-ins first and custom codes after
                // them in store order. Duplicate codes are not removed.
                var all = new List<string>(BuiltinDepartments);
                all.AddRange(CustomDepartmentsStore.Codes);
                return all;
            }
        }

        /// <summary>True for a fixed portal department (LSPD/SAHP/BCSO/LSSD/FBI/MP/USMS); false for a custom agency.</summary>
        public static bool IsBuiltin(string dept)
        {
            // The match is case-insensitive, so "fbi" counts as built in.
            if (string.IsNullOrEmpty(dept)) return false;
            foreach (var b in BuiltinDepartments)
                if (string.Equals(b, dept, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static string DisplayName(string dept)
        {
            string builtin;
            // A string switch matches exactly and case-sensitively. A null code falls to default.
            switch (dept)
            {
                case Departments.LSPD: builtin = "Los Santos Police Department"; break;
                case Departments.SAHP: builtin = "San Andreas Highway Patrol";   break;
                case Departments.BCSO: builtin = "Blaine County Sheriff's Office"; break;
                case Departments.LSSD: builtin = "Los Santos Sheriff's Department"; break;
                case Departments.FBI:  builtin = "Federal Bureau of Investigation"; break;
                case Departments.MP:   builtin = "Military Police";              break;
                case Departments.USMS: builtin = "U.S. Marshals Service";        break;
                default:               builtin = null; break;
            }
            if (builtin != null)
            {
                try { return DepartmentOverridesStore.EffectiveDisplayName(dept, builtin); }
                catch { return builtin; }
            }
            var custom = CustomDepartmentsStore.Find(dept);
            if (custom != null && !string.IsNullOrWhiteSpace(custom.DisplayName)) return custom.DisplayName;
            // An unmatched code is returned unchanged. "Unknown Department" appears only when dept
            // is null.
            return dept ?? "Unknown Department";
        }

        public static IReadOnlyList<string> RanksFor(string department)
        {
            if (department != null && _rosters.TryGetValue(department, out var roster))
            {
                try { return DepartmentOverridesStore.EffectiveRanks(department, roster); }
                catch { return roster; }
            }

            var custom = CustomDepartmentsStore.Find(department);
            if (custom != null && custom.Ranks != null && custom.Ranks.Count > 0)
            {
                // A list of exactly ten is returned as is. Any other length is rebuilt into ten
                // slots. For example, ["Cadet", "", "Sgt"] becomes Cadet, Rank 2, Sgt, Rank 4 …
                // Rank 10. A blank first slot becomes "Officer", and entries past the tenth are
                // dropped.
                if (custom.Ranks.Count == RanksPerDepartment) return custom.Ranks;
                var padded = new List<string>(RanksPerDepartment);
                for (int i = 0; i < RanksPerDepartment; i++)
                {
                    if (i < custom.Ranks.Count && !string.IsNullOrWhiteSpace(custom.Ranks[i])) padded.Add(custom.Ranks[i]);
                    else padded.Add(i == 0 ? "Officer" : "Rank " + (i + 1));
                }
                return padded;
            }
            // A null or unknown code, or a custom department with no ranks, gets the LSPD ladder.
            return _rosters[Departments.LSPD];
        }

        public static string RankName(string department, int rankIndex)
        {
            var roster = RanksFor(department);
            int idx = rankIndex;
            if (idx < 0) idx = 0;
            // Out-of-range indexes are clamped. With ten ranks, -3 becomes 0 and 12 becomes 9.
            if (idx >= roster.Count) idx = roster.Count - 1;
            return roster[idx];
        }

        /// <summary>
        /// Hours and actions use the same formula. Rank 3 needs 5 × 4 = 20 and rank 8 needs 45.
        /// From MaxRankIndex upward the result is -1, meaning no promotion. A negative index is not
        /// guarded, so rank -1 gives 0.
        /// </summary>
        public static int HoursToPromote(int rankIndex)   { return rankIndex >= MaxRankIndex ? -1 : 5 * (rankIndex + 1); }
        public static int ActionsToPromote(int rankIndex) { return rankIndex >= MaxRankIndex ? -1 : 5 * (rankIndex + 1); }
    }
}
