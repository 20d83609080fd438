// Stand-in for the CommonDataFramework library's vehicle database: per-vehicle make/model/colours, registration,
// insurance, VIN, stolen/BOLO flags and owner type, rolled once per vehicle from its plate.
using System;
using System.Collections.Generic;
using Rage;

namespace CommonDataFramework.Modules.VehicleDatabase
{
    public enum EDocumentStatus { Valid, Expired, Revoked, None }
    public enum EVinStatus { Valid, Scratched }
    public enum EVehicleOwnerType { Private, Company, Government, Rental }

    public class VehicleDocument
    {
        public EDocumentStatus Status { get; internal set; }
        public DateTime? ExpirationDate { get; internal set; }
    }

    public class VehicleIdentificationNumber
    {
        public string Number { get; internal set; }
        public EVinStatus Status { get; internal set; }
    }

    public class VehicleData
    {
        public string Make { get; internal set; }
        public string Model { get; internal set; }
        public string PrimaryColor { get; internal set; }
        public string SecondaryColor { get; internal set; }
        public bool IsStolen { get; internal set; }
        public bool HasAnyBOLOs { get; internal set; }
        public VehicleDocument Registration { get; internal set; }
        public VehicleDocument Insurance { get; internal set; }
        public VehicleIdentificationNumber Vin { get; internal set; }
        public EVehicleOwnerType OwnerType { get; internal set; }
    }

    public static class VehicleDataController
    {
        private static readonly Dictionary<uint, VehicleData> Cache = new Dictionary<uint, VehicleData>();
        private static readonly Dictionary<string, (string Make, string Model)> Models = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
        {
            ["POLICE"] = ("Vapid", "Stanier"), ["POLICE2"] = ("Bravado", "Buffalo"), ["POLICE3"] = ("Vapid", "Interceptor"), ["POLICE4"] = ("Vapid", "Unmarked Cruiser"),
            ["SULTAN"] = ("Karin", "Sultan"), ["ASEA"] = ("Declasse", "Asea"), ["EMPEROR"] = ("Albany", "Emperor"), ["PREMIER"] = ("Declasse", "Premier"),
            ["BISON"] = ("Bravado", "Bison"), ["SPEEDO"] = ("Vapid", "Speedo"), ["MULE"] = ("Maibatsu", "Mule"), ["FLATBED"] = ("MTL", "Flatbed"),
        };
        private static readonly string[] Colors = { "Black", "White", "Silver", "Grey", "Red", "Blue", "Dark Blue", "Green", "Beige", "Brown", "Yellow", "Orange" };

        /// <summary>The vehicle's record, null for a vehicle that does not exist.</summary>
        public static VehicleData GetVehicleData(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists()) return null;
            lock (Cache)
            {
                if (Cache.TryGetValue(vehicle.Handle.Value, out var d)) return d;
                string name = vehicle.Model.Name ?? "";
                var r = new Random(((vehicle.LicensePlate ?? "").Trim() + name).GetHashCode());
                bool gov = vehicle.Model.IsEmergencyVehicle;
                Models.TryGetValue(name, out var mm);
                d = new VehicleData
                {
                    Make = mm.Make,
                    Model = mm.Model ?? (name.Length > 1 ? name.Substring(0, 1).ToUpperInvariant() + name.Substring(1).ToLowerInvariant() : name),
                    PrimaryColor = Colors[r.Next(Colors.Length)],
                    SecondaryColor = Colors[r.Next(Colors.Length)],
                    IsStolen = (!gov && r.Next(20) == 0) || vehicle.IsStolen,
                    HasAnyBOLOs = !gov && r.Next(25) == 0,
                    Registration = Document(r, gov),
                    Insurance = Document(r, gov),
                    Vin = new VehicleIdentificationNumber { Number = Vin(r), Status = !gov && r.Next(30) == 0 ? EVinStatus.Scratched : EVinStatus.Valid },
                    OwnerType = gov ? EVehicleOwnerType.Government : (EVehicleOwnerType)(r.Next(10) < 8 ? 0 : r.Next(2) == 0 ? 1 : 3),
                };
                return Cache[vehicle.Handle.Value] = d;
            }
        }

        private static VehicleDocument Document(Random r, bool gov)
        {
            int k = gov ? 0 : r.Next(20);
            var st = k < 16 ? EDocumentStatus.Valid : k < 18 ? EDocumentStatus.Expired : k < 19 ? EDocumentStatus.Revoked : EDocumentStatus.None;
            DateTime? exp = st == EDocumentStatus.None ? (DateTime?)null
                : st == EDocumentStatus.Valid ? DateTime.Today.AddDays(r.Next(30, 730)) : DateTime.Today.AddDays(-r.Next(1, 400));
            return new VehicleDocument { Status = st, ExpirationDate = exp };
        }

        private static string Vin(Random r)
        {
            const string chars = "ABCDEFGHJKLMNPRSTUVWXYZ0123456789";
            var c = new char[17];
            for (int i = 0; i < c.Length; i++) c[i] = chars[r.Next(chars.Length)];
            return new string(c);
        }
    }
}
