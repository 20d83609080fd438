/*
 * Builds a fake cargo manifest for a driver and rig from one seeded Random, so the same driver
 * name, plate and trailer type always give the same manifest, apart from the dates, which are
 * offsets from today. Generate derives the seed and picks a commodity from a trailer-specific
 * pool. It looks that commodity up in the hazmat table, then draws cities, weight, packaging, a
 * BOL number, dates and a fraud roll in a fixed order. PickWeight and PackagingFor draw from that
 * same Random, so adding, removing or reordering any draw shifts every later value for every
 * driver. Shipper and consignee names are derived from the commodity and city by ordered substring
 * rules.
 */
using System;
using System.Collections.Generic;
using EltaRen.Core;

namespace EltaRen.Data
{
    /// <summary>
    /// Generates a BOL-style cargo manifest for a commercial driver. AI-flavored
    /// stub: real manifest data would come from the carrier system, but we
    /// generate plausible shippers, commodities, weights, and an occasional
    /// fraud mismatch — "manifest says X, real cargo is Y" is the kind of
    /// fact pattern that makes a CVSA Level V interesting.
    ///
    /// Keyed on driver name + plate so the same driver+rig combo gets the
    /// same manifest for the shift.
    /// </summary>
    internal static class CargoManifestPool
    {
        /// <summary>
        /// Chance out of 100 that a non-hazmat manifest is flagged as fraudulent; hazmat loads use
        /// a hard-coded 16 in Generate instead.
        /// </summary>
        private const int FraudPercent = 12;

        /// <summary>
        /// Shared by origin and destination. With fourteen entries and up to four rerolls, a
        /// same-city pair survives with odds of about 1 in 14^5.
        /// </summary>
        private static readonly string[] OriginCities = new[] {
            "Paleto Bay","Sandy Shores","Grapeseed","Harmony","Port of Los Santos",
            "Cypress Flats","El Burro Heights","Murrieta Heights","La Mesa","Davis",
            "Banning","Strawberry","Vinewood","Vespucci"
        };

        // (commodity, hazmat class string, hazmat UN number). Class strings omitted
        // when not hazmat.
        private static readonly Dictionary<string, (string hazmatClass, string un)> HazmatTable =
            new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
            {
                // Lookup is by whole commodity name, ignoring case, so keys must match the strings
                // in CommodityPoolFor; any commodity missing here counts as non-hazmat. Seven of
                // the ten tanker commodities and the flatbed battery packs are hazmat.
                ["Gasoline, regular unleaded"]       = ("Class 3 — Flammable Liquids", "UN 1203"),
                ["Diesel fuel"]                      = ("Class 3 — Flammable Liquids", "UN 1202"),
                ["Liquid propane"]                   = ("Class 2.1 — Flammable Gas",   "UN 1075"),
                ["Anhydrous ammonia"]                = ("Class 2.3 — Toxic Gas",      "UN 1005"),
                ["Sulfuric acid, industrial"]        = ("Class 8 — Corrosive",        "UN 1830"),
                ["Sodium hydroxide solution"]        = ("Class 8 — Corrosive",        "UN 1824"),
                ["Compressed industrial oxygen"]     = ("Class 2.2 — Non-Flammable Gas","UN 1072"),
                ["Lithium-ion battery packs"]        = ("Class 9 — Misc. Hazardous",  "UN 3480"),
            };

        /// <summary>
        /// Drawn only for manifests flagged as fraudulent; the chosen entry becomes
        /// HiddenCargoDescription, which stays null otherwise.
        /// </summary>
        private static readonly string[] HiddenCargo = new[] {
            "~320 lbs of marijuana stashed behind the legitimate cargo",
            "two crates of unregistered semi-automatic rifles under the false floor",
            "~14 kg of cocaine sealed inside hollowed-out pallets",
            "120 cartons of untaxed cigarettes hidden under the top layer",
            "counterfeit luxury handbags worth six figures, mixed in with the legit goods",
            "five drums of unmanifested industrial solvent (illegal disposal run)",
            "stolen construction equipment — a skid-steer and two generators",
            "human cargo: three undocumented people in the front of the trailer",
            "$180k cash, vacuum-sealed, hidden in the sleeper compartment behind the load",
        };

        /// <summary>
        /// A null or blank trailerType becomes "Dry Van", which lands in the default branch of
        /// every trailer switch below.
        /// </summary>
        public static CargoManifest Generate(string driverName, string plate, string trailerType)
        {
            // The seed uses only driver name and plate, so a different trailer type changes which
            // pool the draws index into, but not the random sequence itself.
            var rng = new Random(DeterministicSeed(driverName, plate));
            // Trimming matters because the helper switches compare exact lowercase strings; "
            // tanker " untrimmed would fall into the default branches.
            var trailer = string.IsNullOrWhiteSpace(trailerType) ? "Dry Van" : trailerType.Trim();

            // Commodity matches trailer type. Tanker → liquids, flatbed → oversize, etc.
            var pool = CommodityPoolFor(trailer);
            // Every pool holds at least four entries, so Next always gets a positive bound.
            var commodity = pool[rng.Next(pool.Length)];

            (string hazmatClass, string un) haz;
            // On a miss TryGetValue leaves haz as the default tuple with both fields null, which
            // is what makes isHazmat false and leaves the manifest's hazmat fields null.
            HazmatTable.TryGetValue(commodity, out haz);
            bool isHazmat = !string.IsNullOrEmpty(haz.hazmatClass);

            var origin = OriginCities[rng.Next(OriginCities.Length)];
            var dest = OriginCities[rng.Next(OriginCities.Length)];
            // Rerolls at most four times. After that a matching origin and destination are kept,
            // which keeps the number of draws bounded.
            for (int i = 0; i < 4 && dest == origin; i++) dest = OriginCities[rng.Next(OriginCities.Length)];

            // Neither name helper draws from rng, so they do not move the sequence. Example:
            // "Frozen beef, boxed" first matches "beef" and becomes "<origin> Meat Packing Co.".
            var shipper = ShipperNameFor(commodity, origin, rng);
            var consignee = ConsigneeNameFor(commodity, dest, rng);

            // Upper bounds in PickWeight are one past the limit because Random.Next excludes its
            // maximum; a tanker can therefore weigh exactly 80,000 lbs.
            var weight = PickWeight(trailer, rng);
            var pkg = PackagingFor(trailer, rng);

            // Next(10_000_000, 100_000_000) always yields exactly eight digits, so every BOL
            // number is "BOL-" plus eight digits.
            var bol = "BOL-" + rng.Next(10_000_000, 100_000_000).ToString();

            // Pickup 1-3 days ago; delivery 0-2 days from now. Avoid future pickup /
            // past delivery weirdness in the demo.
            var pickupOffset = -rng.Next(1, 4);
            var deliveryOffset = rng.Next(0, 3);
            var pickup = DateTime.Today.AddDays(pickupOffset);
            var delivery = DateTime.Today.AddDays(deliveryOffset);

            // Roll 0–99 against the threshold: 16 of 100 values flag a hazmat load, 12 of 100 flag
            // any other load. The hidden-cargo draw below consumes an rng value only when the load
            // is flagged.
            bool isFraud = rng.Next(100) < (isHazmat ? 16 : FraudPercent);
            string hidden = isFraud ? HiddenCargo[rng.Next(HiddenCargo.Length)] : null;

            return new CargoManifest
            {
                BillOfLadingNumber = bol,
                ShipperName = shipper,
                ShipperCity = origin,
                ConsigneeName = consignee,
                ConsigneeCity = dest,
                Commodity = commodity,
                PackageDescription = pkg,
                WeightLbs = weight,
                IsHazmat = isHazmat,
                HazmatClass = haz.hazmatClass,
                HazmatUnNumber = haz.un,
                PickupDate = pickup,
                DeliveryDate = delivery,
                TrailerType = trailer,
                IsManifestFraud = isFraud,
                HiddenCargoDescription = hidden,
            };
        }

        /// <summary>
        /// Matched on the lowercased name, so "Tanker" and "tanker" pick the same pool.
        /// Unrecognised names such as "Dry Van" or "Broadcast Equipment" get the general-freight
        /// pool, the same one as "straight truck body". A fresh array is built on every call.
        /// </summary>
        private static string[] CommodityPoolFor(string trailerType)
        {
            switch ((trailerType ?? "").ToLowerInvariant())
            {
                case "refrigerated van":
                case "reefer":
                    return new[] {
                        "Frozen seafood","Fresh produce, mixed","Dairy products",
                        "Frozen poultry","Frozen beef, boxed","Fresh strawberries",
                        "Frozen pizza, pallet","Refrigerated pharmaceutical product",
                    };
                case "tanker":
                    return new[] {
                        "Gasoline, regular unleaded","Diesel fuel","Liquid propane",
                        "Anhydrous ammonia","Sulfuric acid, industrial",
                        "Sodium hydroxide solution","Compressed industrial oxygen",
                        "Bulk milk","Vegetable oil, bulk","Drinking water, potable",
                    };
                case "flatbed":
                    return new[] {
                        "Steel coils","Lumber, dimensional","Pre-cast concrete panels",
                        "Construction machinery, palletized","Steel pipe, bundled",
                        "Glass panels, A-frame crated","Lithium-ion battery packs",
                        "Wind turbine blade, oversize",
                    };
                case "intermodal container":
                case "container":
                    return new[] {
                        "Auto parts, import","Textiles + apparel, container",
                        "Consumer electronics, container","Furniture, flat-pack import",
                        "Industrial tooling, container",
                    };
                case "military transport":
                    return new[] {
                        "Military equipment, non-sensitive","MRE rations, palletized",
                        "Vehicle replacement parts","Field generator units",
                    };
                case "straight truck body":
                default:
                    return new[] {
                        "Canned goods, palletized","Paper products, bulk","Beverage delivery, mixed",
                        "Packaged dry goods","Building supplies, retail","Furniture, residential",
                        "General freight, mixed","Packaged consumer goods",
                    };
            }
        }

        /// <summary>
        /// Each range includes both ends, e.g. flatbed 20,000–50,000 and straight truck
        /// 6,000–22,000. Anything unlisted, including Dry Van, uses 15,000–42,000.
        /// </summary>
        private static int PickWeight(string trailerType, Random rng)
        {
            // Loaded-truck gross weight, lbs. Federal max for a 5-axle combo is ~80k.
            switch ((trailerType ?? "").ToLowerInvariant())
            {
                case "tanker":             return rng.Next(35_000, 80_001);
                case "flatbed":            return rng.Next(20_000, 50_001);
                case "intermodal container":
                case "container":          return rng.Next(28_000, 60_001);
                case "reefer":
                case "refrigerated van":   return rng.Next(20_000, 45_001);
                case "military transport": return rng.Next(15_000, 50_001);
                case "straight truck body":return rng.Next( 6_000, 22_001);
                default:                   return rng.Next(15_000, 42_001); // dry van
            }
        }

        /// <summary>
        /// Tanker and container return fixed text without touching rng. For those trailers, the
        /// BOL, date and fraud draws in Generate come one step earlier in the sequence than for
        /// other types.
        /// </summary>
        private static string PackagingFor(string trailerType, Random rng)
        {
            switch ((trailerType ?? "").ToLowerInvariant())
            {
                case "tanker":             return "1 tank load";
                case "intermodal container":
                case "container":          return "1 intermodal container, sealed";
                case "flatbed":
                    int bundles = rng.Next(2, 12);
                    return bundles + (bundles == 1 ? " bundle, strapped" : " bundles, strapped");
                case "reefer":
                case "refrigerated van":
                    int palletsR = rng.Next(10, 28);
                    return palletsR + " pallets, temperature-controlled";
                case "military transport":
                    int crates = rng.Next(4, 18);
                    return crates + " crates, government-sealed";
                default:
                    int pallets = rng.Next(8, 26);
                    return pallets + (pallets == 1 ? " pallet" : " pallets");
            }
        }

        /// <summary>
        /// First match wins, so rule order decides the result. "Vegetable oil, bulk" hits "oil" and
        /// gives "&lt;city&gt; Bulk Beverage Co-op", and "Field generator units" reaches the
        /// military rule and gives "&lt;city&gt; Federal Logistics Depot". Unmatched commodities
        /// such as "General freight, mixed" get "&lt;city&gt; Distribution Co.".
        /// </summary>
        private static string ShipperNameFor(string commodity, string city, Random rng)
        {
            var lc = (commodity ?? "").ToLowerInvariant();
            if (lc.Contains("seafood") || lc.Contains("salmon") || lc.Contains("fish")) return city + " Cold Storage";
            if (lc.Contains("produce") || lc.Contains("dairy") || lc.Contains("strawber") || lc.Contains("pizza")) return city + " Food Processing";
            if (lc.Contains("beef") || lc.Contains("poultry")) return city + " Meat Packing Co.";
            if (lc.Contains("gasoline") || lc.Contains("diesel") || lc.Contains("propane")) return city + " Petroleum Terminal";
            if (lc.Contains("ammonia") || lc.Contains("sulfuric") || lc.Contains("sodium") || lc.Contains("oxygen")) return city + " Industrial Chemicals";
            if (lc.Contains("milk") || lc.Contains("oil") || lc.Contains("water")) return city + " Bulk Beverage Co-op";
            if (lc.Contains("steel") || lc.Contains("pipe") || lc.Contains("concrete") || lc.Contains("lumber")) return city + " Industrial Supply";
            if (lc.Contains("glass")) return city + " Glass Works";
            if (lc.Contains("machinery")) return city + " Heavy Machinery Outfitters";
            if (lc.Contains("battery")) return city + " Battery Manufacturing";
            if (lc.Contains("wind")) return city + " Renewable Energy Components";
            if (lc.Contains("auto parts") || lc.Contains("textiles") || lc.Contains("electronics") || lc.Contains("furniture") || lc.Contains("tooling") || lc.Contains("container")) return city + " Import Distribution Center";
            if (lc.Contains("military") || lc.Contains("mre") || lc.Contains("generator")) return city + " Federal Logistics Depot";
            if (lc.Contains("pharmaceutical")) return city + " Medical Distribution";
            if (lc.Contains("paper")) return city + " Paper Mill";
            if (lc.Contains("beverage")) return city + " Beverage Co.";
            if (lc.Contains("furniture")) return city + " Furniture Manufacturing";
            return city + " Distribution Co.";
        }

        /// <summary>
        /// Same first-match scheme, applied to the destination city. "Building supplies, retail"
        /// passes every earlier rule and reaches "building", giving "&lt;city&gt; Hardware Outlet".
        /// Commodities that match nothing get "&lt;city&gt; Receiving Warehouse".
        /// </summary>
        private static string ConsigneeNameFor(string commodity, string city, Random rng)
        {
            var lc = (commodity ?? "").ToLowerInvariant();
            if (lc.Contains("seafood") || lc.Contains("salmon") || lc.Contains("fish") ||
                lc.Contains("beef") || lc.Contains("poultry") || lc.Contains("dairy") ||
                lc.Contains("produce") || lc.Contains("pizza") || lc.Contains("strawber"))
                return city + " Foods Distribution";
            if (lc.Contains("gasoline") || lc.Contains("diesel") || lc.Contains("propane")) return city + " Fuel Wholesale";
            if (lc.Contains("ammonia") || lc.Contains("sulfuric") || lc.Contains("sodium") || lc.Contains("oxygen")) return city + " Industrial Receiving";
            if (lc.Contains("milk") || lc.Contains("oil") || lc.Contains("water")) return city + " Beverage Wholesale";
            if (lc.Contains("steel") || lc.Contains("pipe") || lc.Contains("concrete") || lc.Contains("lumber") || lc.Contains("glass") || lc.Contains("battery") || lc.Contains("wind") || lc.Contains("machinery")) return city + " Construction Supply";
            if (lc.Contains("auto parts") || lc.Contains("electronics") || lc.Contains("textiles") || lc.Contains("furniture") || lc.Contains("tooling") || lc.Contains("container")) return city + " Retail Distribution Hub";
            if (lc.Contains("military") || lc.Contains("mre") || lc.Contains("generator")) return city + " Base Receiving";
            if (lc.Contains("pharmaceutical")) return city + " Hospital Receiving";
            if (lc.Contains("paper") || lc.Contains("packaged") || lc.Contains("canned") || lc.Contains("beverage") || lc.Contains("dry goods") || lc.Contains("consumer goods") || lc.Contains("freight")) return city + " Wholesale Distribution";
            if (lc.Contains("building")) return city + " Hardware Outlet";
            return city + " Receiving Warehouse";
        }

        /// <summary>
        /// FNV-1a over the UTF-16 characters of driver name, a '|' separator, plate and a fixed
        /// suffix. The separator keeps ("ab","c") and ("a","bc") from hashing the same input.
        /// Unlike string.GetHashCode, the result is stable across runs, and case or spacing
        /// differences in name or plate give a different seed.
        /// </summary>
        private static int DeterministicSeed(string driverName, string plate)
        {
            var raw = (driverName ?? "") + "|" + (plate ?? "") + "|nortabex-eltaren-2026";
            // unchecked lets the multiply wrap modulo 2^32 instead of throwing, and the final cast
            // to int may come out negative, which Random's constructor accepts.
            unchecked
            {
                uint h = 2166136261;
                foreach (var ch in raw) { h ^= ch; h *= 16777619; }
                // Changing this constant or the suffix reshuffles every driver's manifest at once.
                h ^= 0xCA260F11;
                return (int)h;
            }
        }
    }
}
