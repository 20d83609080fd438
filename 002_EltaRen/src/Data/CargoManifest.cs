/*
 * Plain data record for one generated bill of lading, filled by CargoManifestPool.Generate.
 * HazmatClass and HazmatUnNumber are null when IsHazmat is false, and HiddenCargoDescription is
 * set only when IsManifestFraud is true.
 */
using System;

namespace EltaRen.Data
{
    internal class CargoManifest
    {
        public string BillOfLadingNumber { get; set; }
        public string ShipperName { get; set; }
        public string ShipperCity { get; set; }
        public string ConsigneeName { get; set; }
        public string ConsigneeCity { get; set; }
        public string Commodity { get; set; }
        public string PackageDescription { get; set; }
        public int WeightLbs { get; set; }
        public bool IsHazmat { get; set; }
        public string HazmatClass { get; set; }
        public string HazmatUnNumber { get; set; }
        public DateTime PickupDate { get; set; }
        public DateTime DeliveryDate { get; set; }
        public string TrailerType { get; set; }
        public bool IsManifestFraud { get; set; }
        public string HiddenCargoDescription { get; set; }
    }
}
