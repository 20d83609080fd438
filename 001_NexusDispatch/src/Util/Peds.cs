/*
 * Looks up peds and their LSPD First Response personas around the player. It formats license and
 * owner flags as colored text and resolves a vehicle's owner persona. It also gives the audio name
 * of the zone the player or a given ped is standing in.
 */
using System.Linq;

using LSPD_First_Response.Engine.Scripting.Entities;
using LSPD_First_Response.Mod.API;
using Rage;

namespace NexusDispatch.Util
{
    internal class Peds
    {
        public static string GetLicenseStatus(Persona persona)
        {
            // Any state other than Expired, None, Unlicensed or Suspended counts as a green VALID.
            switch (persona.ELicenseState)
            {
                case ELicenseState.Expired:
                    return "~o~" + "EXPIRED";
                case ELicenseState.None:
                case ELicenseState.Unlicensed:
                    return "~r~" + "NO LICENSE";
                case ELicenseState.Suspended:
                    return "~r~" + "SUSPENDED";
                default:
                    return "~g~" + "VALID";
            }
        }

        public static Ped GetNearestPed()
        {
            // Takes at most 16 nearby peds. It returns the first one in the returned order that is
            // human and outside the COP and PRCOP relationship groups, or null if there is none.
            var nearbyPeds = Game.LocalPlayer.Character.GetNearbyPeds(16);
            foreach (var ped in nearbyPeds)
            {
                if (ped.IsHuman && ped.RelationshipGroup != "COP" & ped.RelationshipGroup != "PRCOP")
                {
                    return ped;
                }
            }

            return null;
        }

        public static Ped GetNearestSuspect()
        {
            var nearbyPeds = Game.LocalPlayer.Character.GetNearbyPeds(12);

            // Picks the first cuffed ped among up to 12 nearby, or null.
            return nearbyPeds.FirstOrDefault(ped => ped.IsCuffed);
        }

        /// <summary>
        /// Builds one ~n~-separated line per flag, license state first and then warrant. For
        /// example, a suspended, wanted owner gives "~n~~r~SUSPENDED LICENSE~n~~r~OUTSTANDING
        /// WARRANT". A null owner or one with no flags gives a green "NONE".
        /// </summary>
        public static string GetOwnerFlags(Persona owner)
        {
            var ownerFlags = "";
            if (owner != null)
            {
                switch (owner.ELicenseState)
                {
                    case ELicenseState.Expired:
                        ownerFlags += "~n~" + "~o~" + "EXPIRED LICENSE";
                        break;
                    case ELicenseState.None:
                    case ELicenseState.Unlicensed:
                        ownerFlags += "~n~" + "~r~" + "NO LICENSE";
                        break;
                    case ELicenseState.Suspended:
                        ownerFlags += "~n~" + "~r~" + "SUSPENDED LICENSE";
                        break;
                }

                if (owner.Wanted)
                {
                    ownerFlags += "~n~" + "~r~" + "OUTSTANDING WARRANT";
                }
            }

            if (string.IsNullOrEmpty(ownerFlags))
            {
                ownerFlags = "~n~" + "~g~" + "NONE";
            }

            return ownerFlags;
        }

        public static Persona GetPersonaByName(string name)
        {
            foreach (var ped in World.EnumeratePeds())
            {
                var persona = Functions.GetPersonaForPed(ped);

                // Compares case-insensitively through ToLower and returns the first match in world
                // enumeration order, or null when no ped's persona carries the name.
                if (persona.FullName.ToLower() == name.ToLower())
                {
                    return persona;
                }
            }

            return null;
        }

        /// <summary>
        /// Resolves the owner in three steps. First it takes the driver, if the driver's persona
        /// name matches the registered owner name. Next it takes any ped in the world whose persona
        /// has that name. Failing both, it logs a warning and adopts the first persona in the world
        /// that is not the same reference as the driver's persona; with no driver, that is simply
        /// the first persona.
        /// </summary>
        public static Persona GetVehicleOwner(Vehicle vehicle)
        {
            Persona owner = null;
            var ownerName = Functions.GetVehicleOwnerName(vehicle).ToLower();
            if (vehicle.HasDriver && vehicle.Driver.Exists())
            {
                owner = Functions.GetPersonaForPed(vehicle.Driver);
                if (owner.FullName.ToLower() == ownerName)
                {
                    return owner;
                }
            }

            var personaByName = GetPersonaByName(ownerName);
            if (personaByName != null)
            {
                return personaByName;
            }

            Logging.Warning("could not find owner named " + ownerName + " for vehicle " + vehicle.LicensePlate + ", adopting nearby persona", nameof(Peds));
            foreach (var ped in World.EnumeratePeds())
            {
                var persona = Functions.GetPersonaForPed(ped);
                if (persona != owner)
                {
                    return persona;
                }
            }

            return null;
        }

        public static string GetZoneAudioName(Ped ped = null)
        {
            if (ped == null)
            {
                ped = Game.LocalPlayer.Character;
            }

            // Defaults to the player character when no ped is given.
            return Functions.GetZoneAtPosition(ped.Position).AudioName;
        }
    }
}
