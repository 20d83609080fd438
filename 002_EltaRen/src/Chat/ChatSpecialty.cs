using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Customization;

namespace EltaRen.Chat
{
    /// <summary>Built-in supervisor specialties and the brief each gives the AI; custom ones come from <see cref="CustomSpecialtiesStore"/>.</summary>
    internal static class ChatSpecialty
    {
        private static readonly Dictionary<string, string> Briefs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Patrol"] = "Runs the patrol squad day to day: calls for service, beat coverage, officer welfare and staying in the assigned area.",
            ["Training"] = "Field training sergeant: coaches tactics, report writing and procedure, and turns mistakes into lessons.",
            ["Watch Commander"] = "Commands the shift: staffing, major incidents, pursuits, use of force notifications and anything that reaches the brass.",
            ["Investigations"] = "Detective sergeant: follow-up, evidence handling, warrants, witness work and building cases that hold up in court.",
            ["Traffic"] = "Traffic unit sergeant: collisions, DUI enforcement, commercial vehicles and traffic-stop safety.",
            ["K-9"] = "K-9 unit sergeant: searches, tracks, building clears and the rules for deploying a dog.",
        };

        /// <summary>The built-in specialty names.</summary>
        public static readonly List<string> All = Briefs.Keys.ToList();

        /// <summary>Built-in names followed by the custom ones.</summary>
        public static List<string> AllAvailable()
        {
            return All.Concat(CustomSpecialtiesStore.Snapshot().Select(s => s.Name)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>The brief for a built-in or custom specialty; "" when unknown.</summary>
        public static string Brief(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            if (Briefs.TryGetValue(name, out var b)) return b;
            return CustomSpecialtiesStore.Snapshot().FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))?.Brief ?? "";
        }
    }
}
