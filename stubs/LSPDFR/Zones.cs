// Stand-in for the police-mod layer's ("LSPD First Response") world zones: the zone a position lies in, with its
// game name, scanner audio name and the agency that patrols it, laid coarsely over the runner's world coordinates.
using Rage;

namespace LSPD_First_Response.Mod.Zones
{
    public sealed class WorldZone
    {
        internal WorldZone(string gameName, string audioName, string agency) { GameName = gameName; AudioName = audioName; Agency = agency; }
        public string GameName { get; }
        public string AudioName { get; }
        internal string Agency { get; }

        static readonly WorldZone Downtown = new WorldZone("DOWNT", "DOWNTOWN", "lspd"), Vinewood = new WorldZone("VINE", "VINEWOOD", "lspd"),
            Davis = new WorldZone("DAVIS", "DAVIS", "lspd"), Mirror = new WorldZone("MIRR", "MIRROR_PARK", "lspd"), Rockford = new WorldZone("ROCKF", "ROCKFORD_HILLS", "lspd"),
            Sandy = new WorldZone("SANDY", "SANDY_SHORES", "lssd"), Paleto = new WorldZone("PALETO", "PALETO_BAY", "lssd"), State = new WorldZone("SANAND", "SAN_ANDREAS", "sahp");

        /// <summary>A coarse map: the county north of y 1000, state land around the city, downtown near the player's start.</summary>
        internal static WorldZone At(Vector3 p)
        {
            if (p.Y > 1000) return p.Y > 5000 ? Paleto : Sandy;
            if (p.X > 1500 || p.X < -2500 || p.Y < -3500) return State;
            if (System.Math.Abs(p.X) <= 500 && p.Y <= -500 && p.Y >= -1100) return Downtown;
            return p.X > 500 ? Mirror : p.X < -500 ? Rockford : p.Y > -500 ? Vinewood : Davis;
        }
    }
}
