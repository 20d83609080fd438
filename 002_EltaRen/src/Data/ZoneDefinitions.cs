using System;
using System.Collections.Generic;
using System.Linq;

namespace EltaRen.Data
{
    /// <summary>Which part of the map a zone belongs to; departments cover regions.</summary>
    internal enum ZoneRegion
    {
        LosSantos,
        Industrial,
        Airport,
        LSCounty,
        Wilderness,
        BlaineCounty,
        Highway,
    }

    /// <summary>One game map zone: its game code, a readable name and its region.</summary>
    internal class ZoneInfo
    {
        public string Code { get; set; }
        public string FriendlyName { get; set; }
        public ZoneRegion Region { get; set; }
    }

    /// <summary>The game's map zones by code (the names the game's zone lookup returns).</summary>
    internal static class ZoneDefinitions
    {
        public static readonly IReadOnlyList<ZoneInfo> All = Build(
            (ZoneRegion.LosSantos, "ALTA:Alta|BEACH:Vespucci Beach|BURTON:Burton|CHAMH:Chamberlain Hills|CHIL:Vinewood Hills|DAVIS:Davis|DELBE:Del Perro Beach|"
                + "DELPE:Del Perro|DELSOL:Puerto Del Sol|DOWNT:Downtown|DTVINE:Downtown Vinewood|EAST_V:East Vinewood|GOLF:GWC and Golfing Society|HAWICK:Hawick|"
                + "HORS:Vinewood Racetrack|KOREAT:Little Seoul|LEGSQU:Legion Square|LOSPUER:La Puerta|MIRR:Mirror Park|MORN:Morningwood|MOVIE:Richards Majestic|"
                + "PBOX:Pillbox Hill|RANCHO:Rancho|RGLEN:Richman Glen|RICHM:Richman|ROCKF:Rockford Hills|SKID:Mission Row|STAD:Maze Bank Arena|STRAW:Strawberry|"
                + "TEXTI:Textile City|VCANA:Vespucci Canals|VESP:Vespucci|VINE:Vinewood|WVINE:West Vinewood"),
            (ZoneRegion.Industrial, "BANNING:Banning|CYPRE:Cypress Flats|EBURO:El Burro Heights|ELYSIAN:Elysian Island|LMESA:La Mesa|MURRI:Murrieta Heights|"
                + "TERMINA:Terminal|ZP_ORT:Port of South Los Santos"),
            (ZoneRegion.Airport, "AIRP:Los Santos International Airport"),
            (ZoneRegion.LSCounty, "BHAMCA:Banham Canyon|CHU:Chumash|GREATC:Great Chaparral|LACT:Land Act Reservoir|LDAM:Land Act Dam|NOOSE:N.O.O.S.E.|"
                + "PALHIGH:Palomino Highlands|PALMPOW:Palmer-Taylor Power Station|PBLUFF:Pacific Bluffs|RTRAK:Redwood Lights Track|TATAMO:Tataviam Mountains|"
                + "TONGVAH:Tongva Hills|TONGVAV:Tongva Valley|WINDF:Ron Alternates Wind Farm"),
            (ZoneRegion.Wilderness, "CANNY:Raton Canyon|CCREAK:Cassidy Creek|CMSW:Chiliad Mountain State Wilderness|MTCHIL:Mount Chiliad|MTGORDO:Mount Gordo|"
                + "MTJOSE:Mount Josiah|PALFOR:Paleto Forest|SANCHIA:San Chianski Mountain Range|ZANCUDO:Zancudo River"),
            (ZoneRegion.BlaineCounty, "ALAMO:Alamo Sea|ARMYB:Fort Zancudo|DESRT:Grand Senora Desert|ELGORL:El Gordo Lighthouse|GALFISH:Galilee|GRAPES:Grapeseed|"
                + "HARMO:Harmony|HUMLAB:Humane Labs and Research|JAIL:Bolingbroke Penitentiary|LAGO:Lago Zancudo|NCHU:North Chumash|PALCOV:Paleto Cove|"
                + "PALETO:Paleto Bay|PROCOB:Procopio Beach|SANDY:Sandy Shores|SLAB:Stab City|ZQ_UAR:Davis Quartz"),
            (ZoneRegion.Highway, "BANHAMC:Banham Canyon Drive|BRADP:Braddock Pass|BRADT:Braddock Tunnel|CALAFB:Calafia Bridge"));

        private static readonly Dictionary<string, ZoneInfo> ByCode = All.ToDictionary(z => z.Code, StringComparer.OrdinalIgnoreCase);

        /// <summary>The zone for a game zone code, or null when unknown or empty.</summary>
        public static ZoneInfo TryGet(string code)
        {
            return !string.IsNullOrWhiteSpace(code) && ByCode.TryGetValue(code.Trim(), out var z) ? z : null;
        }

        /// <summary>Readable zone name; an unknown code comes back as given, an empty one as "Unknown".</summary>
        public static string FriendlyNameFor(string code)
        {
            return TryGet(code)?.FriendlyName ?? (string.IsNullOrWhiteSpace(code) ? "Unknown" : code);
        }

        private static IReadOnlyList<ZoneInfo> Build(params (ZoneRegion Region, string Zones)[] groups)
        {
            return groups.SelectMany(g => g.Zones.Split('|').Select(z => z.Split(':'))
                .Select(p => new ZoneInfo { Code = p[0], FriendlyName = p[1], Region = g.Region })).ToList();
        }
    }
}
