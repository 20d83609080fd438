using System.Collections.Generic;

namespace EltaRen.Callouts.Llm
{
    /// <summary>The live patrol situation the scenario prompt is built from; captured by <see cref="ScenarioContextSnapshot"/>.</summary>
    internal class ScenarioContext
    {
        public string Department { get; set; } = "";
        public List<string> ActivePatrolZones { get; set; } = new List<string>();
        /// <summary>Game zone code, e.g. "DOWNT"; null when unknown.</summary>
        public string CurrentZoneCode { get; set; }
        public string CurrentZoneFriendly { get; set; } = "";
        public LocationKind CurrentLocationKind { get; set; }
        public int InGameHour { get; set; }
        public int InGameMinute { get; set; }
        public TimeOfDayKind CurrentTimeOfDay { get; set; }
        public string Weather { get; set; } = "";
        /// <summary>Recent callout names and generated scenario types, newest first.</summary>
        public List<string> RecentCallouts { get; set; } = new List<string>();
        public string OfficerTitle { get; set; } = "Officer";
        /// <summary>Location-pack categories with spots near the player.</summary>
        public List<string> AvailableLocationCategories { get; set; } = new List<string>();
        /// <summary>Scene shapes of recently generated plans, newest first.</summary>
        public List<string> RecentSceneShapes { get; set; } = new List<string>();
        public string CurrentStreet { get; set; } = "";
        public int NearbyPedCount { get; set; }
        public int NearbyVehicleCount { get; set; }
    }
}
