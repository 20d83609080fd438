/*
 * Lists the assembly file names with the minimum version strings that Main checks on going on
 * duty, plus a fixed callsign string.
 */
using System.Collections.Generic;

namespace NexusDispatch {
    public static class Constants {
        public static readonly List<(string assemblyName, string version)> Dependencies = new List<(string assemblyName, string version)> {
            ("CalloutInterfaceAPI.dll", "1.0.3"),
            ("IPT.Common.dll", "1.4.4"),
            ("RAGENativeUI.dll", "1.9.2"),
        };

        public static readonly string Callsign = "1-LINCOLN-18";
    }
}
