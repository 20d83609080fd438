using System;
using System.Linq;
using LSPD_First_Response.Mod.API;
using NexusDispatch.ExternalFunctions;
using NexusDispatch.Handlers;
using NexusDispatch.Util;
using Rage;
using NDF = NexusDispatch.ExternalFunctions.NexusDispatchFunctions;
using UB = NexusDispatch.ExternalFunctions.UltimateBackupFunctions;
using STP = NexusDispatch.ExternalFunctions.StopThePedFunctions;
using PR = NexusDispatch.ExternalFunctions.PolicingRedefinedFunctions;

namespace NexusDispatch.Actions
{
    /// <summary>
    /// Backup requests. Each goes to the source its [BackupHandler] HandleX setting names (0 native,
    /// 1 UltimateBackup/StopThePed, 2 PolicingRedefined); SourceHandler falls back when that plugin is absent.
    /// A source with no implementation throws NotSupported, or for native tells the player a plugin is needed.
    /// </summary>
    public static class Backup
    {
        private static readonly Action None = SourceHandler.NotSupported;
        private static readonly Action Missing = NDF.MissingHandler;
        private static readonly int PreferPlugin = (int)HandlerSource.BejoIjo;

        private static void Route(int handler, Action native, Action bejo, Action pr, bool useStopThePed = false)
        {
            SourceHandler.RouteToSource(handler, native, bejo, pr, useStopThePed);
        }

        /// <summary>"backup" with no code: a local code 2 unit. With PR running the voice path asks for a code first.</summary>
        public static void RequestBackupCode() => Code2();

        public static void Code1() => Route(ConfigHandler.HandleCode2, () => NDF.Code2(false), None, PR.Code1Local);
        public static void Code2() => Route(ConfigHandler.HandleCode2, () => NDF.Code2(false), UB.Code2, PR.Code2Local);
        public static void Code2State() => Route(ConfigHandler.HandleCode2, () => NDF.Code2(true), UB.Code2State, PR.Code2State);
        public static void Code3() => Route(ConfigHandler.HandleCode3, () => NDF.Code3(false), UB.Code3, PR.Code3Local);
        public static void Code3State() => Route(ConfigHandler.HandleCode3, () => NDF.Code3(true), UB.Code3State, PR.Code3State);
        public static void TrafficStopBackup() => Route(ConfigHandler.HandleTrafficStop, () => NDF.Code2(false), UB.TrafficStopBackup, PR.TrafficStop);
        public static void FelonyStopBackup() => Route(ConfigHandler.HandleFelonyStop, () => NDF.Code3(false), UB.FelonyStopBackup, PR.FelonyStop);
        public static void Female() => Route(ConfigHandler.HandleFemale, Missing, UB.CallFemaleBackup, PR.FemaleLocal);
        public static void K9() => Route(ConfigHandler.HandleK9, Missing, UB.CallK9Backup, PR.K9Local);
        public static void NOOSE() => Route(ConfigHandler.HandleSWAT, NDF.NOOSE, UB.NOOSE, PR.NOOSE);
        public static void Swat() => Route(ConfigHandler.HandleSWAT, NDF.SWAT, UB.SWAT, PR.SWAT);
        public static void OfficerDown() => Route(ConfigHandler.HandleOfficerDown, NDF.OfficerDown, None, PR.OfficerDown);
        public static void Panic() => Route(ConfigHandler.HandlePanic, NDF.Panic, UB.Panic, PR.Panic);
        public static void Air() => Route(ConfigHandler.HandleAir, NDF.Air, None, PR.Air);
        public static void Spikestrips() => Route(ConfigHandler.HandleSpikeStrips, Missing, UB.SpikeStrips, PR.SpikeStrips);
        public static void Roadblock() => Route(PreferPlugin, Missing, UB.Roadblock, None);
        public static void Pit() => Route(PreferPlugin, NativePit, STP.Pit, None, true);

        public static void EMS() => Route(ConfigHandler.HandleEMS, NDF.EMS, UB.EMS, PR.EMSCode3);
        public static void Fire() => Route(ConfigHandler.HandleFire, Missing, UB.CallFireDepartment, PR.FireCode3);
        public static void Animal() => Route(ConfigHandler.HandleAnimal, Missing, STP.Animal, PR.Animal, true);
        public static void Coroner() => Route(ConfigHandler.HandleCoroner, Missing, STP.Coroner, PR.Coroner, true);
        public static void Tow() => Route(ConfigHandler.HandleTow, Missing, STP.Tow, PR.Tow, true);
        public static void Transport() => Route(ConfigHandler.HandleTransport, Missing, STP.Transport, PR.Transport, true);
        public static void Insurance() => Route(PreferPlugin, Missing, STP.Insurance, None, true);

        /// <summary>Relief car of the player's last vehicle model (a patrol car when there is none).</summary>
        public static void Vehicle()
        {
            var last = Game.LocalPlayer.Character.LastVehicle;
            BackupHandler.VehicleService(last != null && last.Exists() ? last.Model : new Model("police"));
        }

        /// <summary>Asks a supervisor through the MDT with the reason taken from the last transmission.</summary>
        public static void Supervisor()
        {
            string reason = SupervisorReason.Extract(BackupCodeHandler.LastTranscript, ConfigHandler.Callsign);
            bool viaMdt = MdtBridge.TryRequestSupervisor(reason);
            Logging.Info($"supervisor requested (reason '{reason}', via MDT: {viaMdt})", "Backup");
            if (!viaMdt) IPT.Common.API.Notifications.DispatchMessage("Copy, notifying a supervisor" + (reason.Length > 0 ? " re: " + reason : "") + ".");
            SoundHandler.PlaySupervisorVoice();
        }

        /// <summary>Dismisses the units this plugin tracks and those of UltimateBackup and PolicingRedefined.</summary>
        public static void CancelBackup()
        {
            BackupHandler.Code4();
            if (ExternalPluginHandler.IsUltimateBackupRunning) UB.Dismiss();
            if (ExternalPluginHandler.IsPolicingRedefinedRunning) PR.Dismiss();
            DispatchHandler.Copy();
        }

        /// <summary>Authorises a PIT when at most PitMaxPeds peds on foot and PitMaxVehicles other vehicles are near the suspect.</summary>
        private static void NativePit()
        {
            LHandle pursuit = Functions.GetActivePursuit();
            Ped suspect = pursuit == null ? null : Functions.GetPursuitPeds(pursuit).FirstOrDefault(p => p != null && p.Exists());
            if (suspect == null)
            {
                Game.DisplaySubtitle("You must be in a pursuit to request a PIT.");
                return;
            }
            Ped player = Game.LocalPlayer.Character;
            int peds = suspect.GetNearbyPeds(16).Count(p => p.Exists() && p != player && !p.IsInAnyVehicle(false)
                && p.DistanceTo(suspect.Position) <= ConfigHandler.PitPedDistance);
            int vehicles = suspect.GetNearbyVehicles(16).Count(v => v.Exists() && v != suspect.CurrentVehicle && v != player.CurrentVehicle
                && v.DistanceTo(suspect.Position) <= ConfigHandler.PitVehicleDistance);
            bool authorized = peds <= ConfigHandler.PitMaxPeds && vehicles <= ConfigHandler.PitMaxVehicles;
            Logging.Info($"PIT {(authorized ? "authorized" : "denied")}: {peds} peds, {vehicles} vehicles near the suspect", "Backup");
            SoundHandler.Play(authorized ? "pit_yes" : "pit_no");
            IPT.Common.API.Notifications.DispatchMessage(authorized ? "PIT authorized." : "PIT ~r~not~w~ authorized.");
        }
    }
}
