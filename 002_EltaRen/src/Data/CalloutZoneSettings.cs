using System;
using System.Collections.Generic;

namespace EltaRen.Data
{
    /// <summary>
    /// callout-zones.json: per-department zone overrides. The setter rebuilds the dictionary so ids
    /// match ignoring case after a JSON load too.
    /// </summary>
    internal class CalloutZoneSettings
    {
        private Dictionary<string, DepartmentZoneConfig> _departments = new Dictionary<string, DepartmentZoneConfig>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, DepartmentZoneConfig> Departments
        {
            get { return _departments; }
            set { _departments = new Dictionary<string, DepartmentZoneConfig>(value ?? new Dictionary<string, DepartmentZoneConfig>(), StringComparer.OrdinalIgnoreCase); }
        }
    }
}
