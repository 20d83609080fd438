using System;

namespace EltaRen.Data
{
    /// <summary>Made-up vehicle paperwork numbers, fixed per plate/VIN.</summary>
    internal static class IdentifierPool
    {
        private static readonly string[] Insurers = { "MZB", "LSI", "GLD", "BCI" };

        public static string GenerateRegistrationNumber(string plate, string vin)
        {
            var rng = Seed(plate, vin, "reg");
            return "SA-" + rng.Next(0, 100000000).ToString("D8");
        }

        public static string GeneratePolicyNumber(string plate, string vin)
        {
            var rng = Seed(plate, vin, "policy");
            return Insurers[rng.Next(Insurers.Length)] + "-" + rng.Next(100000, 1000000) + "-" + rng.Next(100, 1000);
        }

        /// <summary>Work vehicles carry commercial cover; others mostly liability or full cover.</summary>
        public static string GenerateCoverageType(string plate, string vin, string vehicleClass)
        {
            string c = (vehicleClass ?? "").ToLowerInvariant();
            if (c.Contains("commercial") || c.Contains("industrial") || c.Contains("utility") || c.Contains("service")) return "Commercial Auto";
            int roll = Seed(plate, vin, "coverage").Next(100);
            return roll < 45 ? "Liability Only" : roll < 85 ? "Full Coverage" : "Comprehensive";
        }

        private static Random Seed(string plate, string vin, string salt)
            => PedRecord.SeededRandom((plate ?? "").Trim().ToUpperInvariant() + "|" + (vin ?? "").Trim().ToUpperInvariant() + "|" + salt);
    }
}
