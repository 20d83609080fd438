/*
 * Holds a fixed table from zone codes to prose describing each area's character and usual
 * incidents, and returns the prose for a code. The first call to For builds the table through
 * EnsureBuilt under a lock; after that it is only read. A blank or unlisted code gets the
 * "__fallback__" text, so For returns a string whenever that entry is present.
 */
using System;
using System.Collections.Generic;
using Rage;
using EltaRen.Core;

namespace EltaRen.Callouts.Llm
{
    internal static class ZoneContextRegistry
    {
        /// <summary>
        /// Case-insensitive keys, so "downt" and "DOWNT" find the same prose.
        /// </summary>
        private static readonly Dictionary<string, string> _byZone =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set only after Build finishes, so a Build that threw would run again on the next call.
        /// </summary>
        private static bool _initialized;
        private static readonly object _initLock = new object();

        public static void EnsureBuilt()
        {
            // Unlocked fast path; the repeat check under the lock keeps a thread that waited on
            // the lock from building again.
            if (_initialized) return;
            lock (_initLock)
            {
                if (_initialized) return;
                Build();
                _initialized = true;
            }
        }

        private static void Build()
        {
            // Each prose value joins literals with + into one string; every piece but the last
            // ends in a space, and dropping it would run two words together.
            Add("DOWNT",
                "Dense high-rise commercial core. Skyscrapers, office workers, financial district. " +
                "Common at day: panhandlers, lunchtime petty theft, valet disputes, jaywalkers, " +
                "shoplifters from upscale storefronts, white-collar incidents. At night: homeless " +
                "population, drunk patrons from rooftop bars, parking-garage assaults.");

            Add("VINE",
                "Tourist + entertainment corridor. Walk-of-Fame foot traffic, theaters, nightclubs " +
                "(like Bahama Mamas / Tequi-La-La), souvenir shops, tour-bus chaos. Common: drunk " +
                "club patrons, prostitution, paparazzi disputes, pickpockets, valet incidents, " +
                "panhandlers harassing tourists, lost tourists, drug deals near alleyway bars.");

            Add("WVINE",
                "Entertainment-adjacent upscale residential. Producer homes, agencies, talent offices. " +
                "Common: domestic disputes at affluent residences, stalker complaints, drug overdoses, " +
                "DUI from industry parties, vehicle break-ins on residential streets.");

            Add("ROCKF",
                "Beverly Hills equivalent — wealthy hillside residential + boutique shopping (Rodeo-style " +
                "strip). Common: high-end shoplifting, vehicle break-ins targeting luxury cars, " +
                "domestic disputes (often gun-involved), tourist fraud, panhandlers harassing patrons, " +
                "mental-health calls.");

            Add("RICHM",
                "Affluent gated residential. Common: vehicle thefts (luxury cars), home alarms, " +
                "domestic disputes at large homes, intoxicated party-goers, suspicious vehicles in " +
                "residential streets.");

            // Codes are not checked against any list here, so a misspelled code never matches and
            // that zone gets the fallback prose.
            Add("HAWICK",
                "Mid-tier residential + small commercial strips. Common: noise complaints, package " +
                "thefts, neighbor disputes, suspicious persons on residential streets.");

            Add("ALTA",
                "Mid-tier residential apartment district. Common: noise complaints, domestic disputes in " +
                "apartments, parking disputes, drug calls, vehicle break-ins.");

            Add("MIRR",
                "Trendy gentrified residential — hipster cafes, walk streets. Common: bike thefts, " +
                "vehicle break-ins, package thefts, noise complaints from bars, domestics.");

            // Adding this code again anywhere later in Build would silently replace this text,
            // since Add overwrites.
            Add("DAVIS",
                "Lower-income urban residential — historically high-crime. Common: gang activity, " +
                "drive-by shootings, robberies, narcotics, fights at corners, public intoxication, " +
                "stolen vehicles, prostitution, domestic disputes.");

            Add("CHAMH",
                "Lower-income hillside residential — Davis-adjacent, similar profile. Common: gang " +
                "calls, robberies, narcotics, suspicious persons, fights, drive-bys.");

            Add("STRAW",
                "Lower-middle residential + small commercial. Common: liquor-store robberies, domestic " +
                "disputes, narcotics, fights, public intoxication, vehicle thefts.");

            // Industrial and port areas follow; like every entry, the text is returned exactly as
            // written.
            Add("ELYSIAN",
                "Industrial port area. Common: cargo thefts, vehicle break-ins, prostitution near the " +
                "docks, drug deals, vagrancy, trespassing, suspicious vehicles parked overnight.");

            Add("CYPRE",
                "Industrial + warehouse area. Common: vehicle thefts, scrap-metal thefts, gang activity " +
                "in warehouses, narcotics, illegal dumping, suspicious vehicles parked overnight, fights " +
                "at industrial bars.");

            Add("LMESA",
                "Industrial transition area. Common: stolen vehicles, narcotics, fights at bars, " +
                "domestics in nearby apartments, prostitution.");

            // Coastal entries; lookups ignore case, so "delp" finds this one too.
            Add("DELP",
                "Beachfront + Promenade — tourists, bars, retail. Common: tourist incidents, beach " +
                "disturbances, pier panhandlers, drunk pedestrians, theft from beachgoers, bicycle " +
                "thefts on the boardwalk.");

            Add("VESP",
                "Beach community — tourist + local mix. Common: drunk beachgoers, fights at the canals, " +
                "vehicle break-ins, theft from tourists, drug deals on the boardwalk, domestic disputes " +
                "in apartments.");

            Add("PUERT",
                "Marina district. Common: boat thefts, theft from yachts, fights at marina bars, drunk " +
                "boaters returning to vehicles, vehicle break-ins.");

            Add("LSIA",
                "Airport area. Common: transient thefts, taxi disputes, suspicious persons, lost-luggage " +
                "scams, drunk arriving passengers.");

            // The only entry whose text says the scene almost always involves a vehicle; nothing
            // here parses or enforces that.
            Add("SANAND",
                "Highway corridor — state freeway or rural state route. Common: suspected DUI, reckless " +
                "driving, road rage, hit-and-run, stranded motorists, broken-down vehicles, vehicles " +
                "parked on shoulders, wrong-way drivers, drag-racing, debris in roadway, stolen vehicles " +
                "on highway, fleeing felons. Almost always involves a vehicle scene.");

            // Small towns and rural areas follow; each is reached only through its exact code,
            // ignoring case.
            Add("SANDY",
                "Desert trailer-park town. Meth-affected population, low income. Common: meth labs in " +
                "trailers, domestic disputes, public intoxication outside the Yellow Jack bar, stolen " +
                "vehicles, illegal hunting / shooting, ATV crashes, suspicious persons near abandoned " +
                "trailers, theft from auto.");

            Add("GRAPES",
                "Small farm town. Common: livestock issues, neighbor disputes, intoxicated subjects " +
                "outside the Big Top bar, suspicious vehicles, theft from farms, agricultural-equipment " +
                "thefts, domestics.");

            Add("PALETO",
                "Small coastal town — quiet logging community. Common: bar fights (Hen House), tourist " +
                "disturbances, fishing disputes, beach issues, vehicle break-ins, domestic disputes, " +
                "intoxicated subjects, stolen items from boats.");

            Add("HARM",
                "Tiny crossroads town. Common: junkyard thefts, suspicious persons, broken-down vehicles " +
                "needing assistance, intoxicated subjects, trespassing.");

            Add("MORN",
                "Hillside affluent residential. Common: domestic disputes, package thefts, vehicle " +
                "break-ins, suspicious vehicles, stalker complaints.");

            Add("CHIL",
                "Mountain wilderness. Common: hikers in distress, illegal camping, suspicious vehicles " +
                "at trailheads, ATV trespassing, hunting violations, hikers attacked by wildlife, lost " +
                "subjects, fires.");

            Add("ZP_ORT",
                "Wilderness + sparse rural. Common: suspicious vehicles, trespassing, ATV use, hunting " +
                "calls, broken-down motorists on remote roads, illegal dumping.");

            Add("LACT",
                "Reservoir + wilderness. Common: trespassing, illegal fishing, suspicious vehicles, " +
                "drunk subjects at the dam, lost hikers.");

            Add("GREATC",
                "Sparse rural + small ranches. Common: livestock issues, neighbor disputes, trespassing, " +
                "suspicious vehicles, ATV calls, domestic disputes at ranches.");

            // Must stay: For indexes this key directly, so removing or renaming it, or giving it
            // blank prose that Add would skip, makes any unlisted code throw KeyNotFoundException.
            Add("__fallback__",
                "Mixed urban Los Angeles area — neighborhood character not specifically catalogued. " +
                "Use generic LA-style patrol context: residential and small-commercial mix with the " +
                "usual range of dispatches.");
        }

        private static void Add(string code, string prose)
        {
            // Blank codes or prose are dropped silently; a repeated code replaces the earlier
            // prose.
            if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(prose)) return;
            _byZone[code] = prose;
        }

        /// <summary>
        /// For("vesp") returns the VESP entry, while For(null), For("") or an unlisted code return
        /// the fallback text.
        /// </summary>
        public static string For(string zoneCode)
        {
            EnsureBuilt();
            string s;
            // The whitespace check comes first because TryGetValue throws on a null key.
            if (!string.IsNullOrWhiteSpace(zoneCode) && _byZone.TryGetValue(zoneCode, out s)) return s;
            return _byZone["__fallback__"];
        }
    }
}
