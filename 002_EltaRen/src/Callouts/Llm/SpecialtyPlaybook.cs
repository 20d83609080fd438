/*
 * Plain data holders: a playbook pairs a department code and mission statement with a list of
 * shells, each carrying identity, text, hints, priority and tags.
 */
using System.Collections.Generic;
using Rage;

namespace EltaRen.Callouts.Llm
{
    internal sealed class SpecialtyShell
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Synopsis { get; set; }
        /// <summary>
        /// Until set, both hints read "any", priority is 2, and lists start empty, not null.
        /// </summary>
        public string LocationHint { get; set; } = "any";
        public string TimeHint { get; set; } = "any";
        public int PriorityCode { get; set; } = 2;
        public List<string> Tags { get; set; } = new List<string>();
    }

    internal sealed class SpecialtyPlaybook
    {
        public string DepartmentCode { get; set; }
        public string MissionStatement { get; set; }
        public List<SpecialtyShell> Shells { get; set; } = new List<SpecialtyShell>();
    }
}
