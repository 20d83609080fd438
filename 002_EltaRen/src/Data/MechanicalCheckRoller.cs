using System;
using System.Collections.Generic;

namespace EltaRen.Data
{
    /// <summary>
    /// Outcome of one simulated mechanical inspection item: the same plate and item always give the
    /// same "Pass"/"Fail" result and detail, so re-running a check can't change the answer.
    /// </summary>
    internal static class MechanicalCheckRoller
    {
        private const int FailPercent = 12;

        private static readonly Dictionary<string, string[]> Defects = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["seatbelts"] = new[] { "Driver seatbelt latch does not engage", "Seatbelt webbing frayed and cut" },
            ["brakes"] = new[] { "Pushrod stroke beyond adjustment limit (axle 2, right)", "Audible air leak at brake chamber", "Brake lining contaminated with oil" },
            ["coupling"] = new[] { "Fifth-wheel locking jaws not fully closed", "Safety chains missing on trailer", "Kingpin plate cracked" },
            ["exhaust"] = new[] { "Exhaust leak forward of the cab", "Exhaust pipe loose, contacting wiring" },
            ["lighting"] = new[] { "Left rear brake light inoperative", "Right headlamp out", "Clearance lamps inoperative on trailer" },
            ["cargo"] = new[] { "Insufficient tiedowns for cargo length", "Load shifted against the headboard", "Damaged strap with a cut through" },
            ["steering"] = new[] { "Steering wheel lash beyond limit", "Loose steering box mounting bolts" },
            ["tires"] = new[] { "Tread depth below 4/32\" on steer tire", "Sidewall bulge on drive tire", "Exposed cord on trailer tire" },
        };

        public static (string outcome, string detail) Roll(string plate, string itemId)
        {
            var rng = PedRecord.SeededRandom((plate ?? "").Trim().ToUpperInvariant() + "|cve|" + (itemId ?? "").ToLowerInvariant());
            switch ((itemId ?? "").ToLowerInvariant())
            {
                case "fuel":
                    int fuel = 10 + rng.Next(91);
                    return (fuel > 25 ? "Pass" : "Fail", $"Fuel level at {fuel}%.");
                case "tire-pressure":
                    int psi = rng.Next(100) < FailPercent ? 24 + rng.Next(8) : 32 + rng.Next(9);
                    return (psi >= 32 ? "Pass" : "Fail", $"Lowest tire measured at {psi} psi.");
            }
            if (!Defects.TryGetValue(itemId ?? "", out var defects) || rng.Next(100) >= FailPercent)
                return ("Pass", "No defects found.");
            return ("Fail", defects[rng.Next(defects.Length)] + ".");
        }
    }
}
