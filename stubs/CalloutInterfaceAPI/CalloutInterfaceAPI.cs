// Stand-in for the CalloutInterfaceAPI library: the callout description attribute and the records computer, whose checks print their result.
using System;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;

namespace CalloutInterfaceAPI
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CalloutInterfaceAttribute : Attribute
    {
        public CalloutInterfaceAttribute(string name, CalloutProbability probability, string description, string priority, string agency)
        {
            Name = name; Description = description; Priority = priority; Agency = agency;
        }

        public string Name { get; }
        public string Description { get; }
        public string Priority { get; }
        public string Agency { get; }
    }
}

namespace CalloutInterfaceAPI.Records
{
    public static class Computer
    {
        /// <summary>Runs the ped's persona (name, birthday, licence, warrant) and shows the result.</summary>
        public static void PedCheck(Ped ped, string source)
        {
            if (ped == null || !ped.Exists()) return;
            var p = Functions.GetPersonaForPed(ped);
            if (p == null) return;
            Game.DisplayNotification($"~b~Ped check~w~ ({source}): {p.FullName}, DOB {p.Birthday:yyyy-MM-dd}, licence {p.ELicenseState}, "
                + (p.Wanted ? "~r~active warrant" : "no warrants"));
        }

        /// <summary>Runs the vehicle's plate (model, registered owner) and shows the result.</summary>
        public static void PlateCheck(Vehicle vehicle, string source)
        {
            if (vehicle == null || !vehicle.Exists()) return;
            Game.DisplayNotification($"~b~Plate check~w~ ({source}): {vehicle.LicensePlate}, {vehicle.Model.Name}, owner {Functions.GetVehicleOwnerName(vehicle)}");
        }
    }
}
