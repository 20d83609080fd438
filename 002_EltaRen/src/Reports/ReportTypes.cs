using System.Collections.Generic;

namespace EltaRen.Reports
{
    /// <summary>The report kinds the MDT files, with their display labels.</summary>
    internal static class ReportTypes
    {
        private static readonly Dictionary<string, string> Labels = new Dictionary<string, string>
        {
            ["incident"] = "Incident Report",
            ["accident"] = "Traffic Collision Report",
            ["use_of_force"] = "Use of Force Report",
            ["robbery_theft"] = "Robbery / Theft Report",
            ["field_interview"] = "Field Interview Card",
            ["impound"] = "Vehicle Impound Report",
            ["death_certificate"] = "Death Report",
        };

        /// <summary>The type ids (case-sensitive).</summary>
        public static readonly List<string> All = new List<string>(Labels.Keys);

        /// <summary>The label for a type; unknown types read as "Report".</summary>
        public static string Label(string type)
        {
            return type != null && Labels.TryGetValue(type, out var label) ? label : "Report";
        }
    }
}
