/*
 * Holds a department's zone names and a highway-type flag.
 */
using System.Collections.Generic;

namespace EltaRen.Data
{
    internal class DepartmentZoneConfig
    {
        public List<string> Zones { get; set; } = new List<string>();
        public bool IsHighwayType { get; set; }
    }
}
