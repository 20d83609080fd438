/*
 * Native fallback actions for dispatch requests. Each one plays a radio sound, spawns units
 * through the LSPDFR backup API at a position taken from the player or their vehicle, and passes
 * the spawned vehicles to BackupHandler.AddVehicle. Several actions call GameFiber.Sleep, which
 * blocks the calling fiber, so they must run on a game fiber. Air and Code3 read the active
 * pursuit and steer the new unit onto its first suspect. OfficerDown spawns nothing itself and
 * instead fires named action events.
 */
using LSPD_First_Response;
using LSPD_First_Response.Mod.API;
using NexusDispatch.Handlers;
using NexusDispatch.Util;
using Rage;
using System;

namespace NexusDispatch.ExternalFunctions
{
    /// <summary>
    /// native NexusDispatch fallback functions
    /// </summary>
    internal class NexusDispatchFunctions
    {
        /// <summary>
        /// Requires an active pursuit. Without one it only shows a subtitle and logs a warning, so
        /// no sound plays and no unit is requested.
        /// </summary>
        public static void Air()
        {
            LHandle pursuit = Functions.GetActivePursuit();
            if (pursuit == null)
            {
                Game.DisplaySubtitle("You must be in a pursuit to call for air support.");
                Logging.Warning("player attempted to call air support while not in pursuit", "NexusDispatchFunctions");
                return;
            }

            SoundHandler.Play("air", false, true);

            Logging.Debug("requesting air support", "NexusDispatchFunctions");

            GameFiber.Sleep(500);

            // The helicopter spawns at a point from Vectors.GetRandomSpawnPoint(200, 300). That
            // point is not snapped to a street, unlike the ground units in the other actions.
            Vehicle bvehVehicle = Functions.RequestBackup(Vectors.GetRandomSpawnPoint(200, 300), EBackupResponseType.Pursuit,
                EBackupUnitType.AirUnit);

            Ped[] peds = Functions.GetPursuitPeds(pursuit);

            // Only the first pursuit ped is targeted. With no suspects in the array, the
            // helicopter keeps whatever task the backup request gave it.
            if (peds.Length > 0)
            {
                // A driver is created when the helicopter has none, so ChaseWithHelicopter always
                // has a ped to task. Clearing tasks first drops any existing task so the chase
                // takes over, and Vector3.Zero gives no offset from the target.
                Ped driver = bvehVehicle.HasDriver ? bvehVehicle.Driver : bvehVehicle.CreateRandomDriver();
                driver.Tasks.Clear();
                driver.Tasks.ChaseWithHelicopter(peds[0], Vector3.Zero);
            }

            BackupHandler.AddVehicle(bvehVehicle);

            // The follow-up backup offer only happens when OfferBackupAir is set, and it passes
            // 10000 and the "attention_offer_backup" audio key.
            if (ConfigHandler.OfferBackupAir)
            {
                DispatchHandler.OfferBackup(DispatchHandler.BackupRequestType.Pursuit, 10000, "attention_offer_backup");
            }
        }

        public static void Code2(bool isState)
        {
            Logging.Debug("calling native code 2 backup", "NexusDispatchFunctions");

            SoundHandler.Play("code_2", false, true);

            // Falls back to the last vehicle, so a player standing beside their car still gets
            // backup placed relative to it.
            Vehicle vehicle = Game.LocalPlayer.Character.CurrentVehicle;

            if (vehicle == null)
            {
                vehicle = Game.LocalPlayer.Character.LastVehicle;
            }

            // A negative front offset places the point behind the vehicle: for a 5 m car, Length *
            // -2 is a spot 10 m behind, which GetNextPositionOnStreet then snaps to the road. With
            // no vehicle at all, the spawn is within 10 m of the player.
            Vector3 spawnpoint = vehicle == null
                ? Game.LocalPlayer.Character.Position.Around(10.0f)
                : vehicle.GetOffsetPositionFront(vehicle.Length * -2);

            Vehicle bvehVehicle = Functions.RequestBackup(World.GetNextPositionOnStreet(spawnpoint), EBackupResponseType.Code2,
                isState ? EBackupUnitType.StateUnit : EBackupUnitType.LocalUnit);

            // The spawned code 2 unit has its siren silenced right after the request.
            bvehVehicle.IsSirenSilent = true;

            BackupHandler.AddVehicle(bvehVehicle);
        }

        public static void Code3(bool isState)
        {
            Logging.Debug("calling native code 3 backup", "NexusDispatchFunctions");

            SoundHandler.Play("code_3", false, true);

            //get copypasta ai backup if there is a pursuit
            LHandle pursuit = Functions.GetActivePursuit();
            // With a pursuit active, the unit spawns within 10 m of the player and is fed into the
            // chase. isState chooses state or local only in this branch, because the no-pursuit
            // branch requests LocalUnit.
            if (pursuit != null)
            {
                Vector3 position = Game.LocalPlayer.Character.Position;
                Vector3 spawnposition = position.Around(10.0f);

                Vehicle bvehVehicle = Functions.RequestBackup(World.GetNextPositionOnStreet(spawnposition),
                    EBackupResponseType.Pursuit, isState ? EBackupUnitType.StateUnit : EBackupUnitType.LocalUnit);

                // Joining only happens when the vehicle arrived with a driver. Cops are allowed to
                // join before AddCopToPursuit, and the driver then chases the first pursuit ped
                // when one exists.
                if (bvehVehicle.HasDriver)
                {
                    Functions.SetPursuitCopsCanJoin(pursuit, true);
                    Functions.AddCopToPursuit(pursuit, bvehVehicle.Driver);

                    Ped[] peds = Functions.GetPursuitPeds(pursuit);
                    if (peds.Length > 0)
                    {
                        bvehVehicle.Driver.Tasks.ChaseWithGroundVehicle(peds[0]);
                    }
                }

                BackupHandler.AddVehicle(bvehVehicle);
            }
            else
            {
                Vehicle vehicle = Game.LocalPlayer.Character.CurrentVehicle;
                if (vehicle == null)
                {
                    vehicle = Game.LocalPlayer.Character.LastVehicle;
                }

                Vector3 position;
                if (vehicle == null)
                {
                    position = Game.LocalPlayer.Character.Position;
                    position = position.Around(10.0f);
                }
                else
                {
                    // The spawn sits 1.5 vehicle lengths behind (7.5 m for a 5 m car), closer than
                    // the 2 lengths used by Code2.
                    position = vehicle.GetOffsetPositionFront(vehicle.Length * -1.5f);
                }

                Vehicle vehicle2 = Functions.RequestBackup(World.GetNextPositionOnStreet(position), EBackupResponseType.Code3,
                    EBackupUnitType.LocalUnit);

                BackupHandler.AddVehicle(vehicle2);
            }
        }

        public static void EMS()
        {
            Logging.Warning("calling native EMS", "NexusDispatchFunctions");

            SoundHandler.Play("ems", false, true);

            Vector3 position = Game.LocalPlayer.Character.Position;
            Vector3 spawnposition = position.Around(10.0f);

            // Scans up to 16 nearby peds and moves the ambulance spawn to within 10 m of the first
            // injured one. With none injured, it spawns within 10 m of the player.
            var peds = Game.LocalPlayer.Character.GetNearbyPeds(16);
            foreach (var ped in peds)
            {
                if (ped.IsInjured)
                {
                    position = ped.Position;
                    spawnposition = position.Around(10.0f);
                    break;
                }
            }

            BackupHandler.AddVehicle(Functions.RequestBackup(World.GetNextPositionOnStreet(spawnposition), EBackupResponseType.Code3,
                EBackupUnitType.Ambulance));
        }

        public static void NOOSE()
        {
            SoundHandler.Play("swat", false, true);

            GameFiber.Sleep(500);

            Logging.Info("spawning NOOSE backup vehicles", "Backup");

            // Two units spawn 10 m ahead of the player, snapped to the street, 2 s apart. The
            // second position is read after the pause, so it follows the player's new location,
            // and neither vehicle is registered until both exist.
            Vehicle bvehVehicle = Functions.RequestBackup(World.GetNextPositionOnStreet(Game.LocalPlayer.Character.GetOffsetPositionFront(10.0f)),
                EBackupResponseType.Code3, EBackupUnitType.NooseTeam);

            GameFiber.Sleep(2000);

            Vehicle bvehVehicle2 = Functions.RequestBackup(World.GetNextPositionOnStreet(Game.LocalPlayer.Character.GetOffsetPositionFront(10.0f)),
                EBackupResponseType.Code3, EBackupUnitType.NooseTeam);

            BackupHandler.AddVehicle(bvehVehicle);

            BackupHandler.AddVehicle(bvehVehicle2);
        }

        /// <summary>
        /// send request for an officer down
        /// </summary>
        public static void OfficerDown()
        {
            // Fires the "code3" and then the "ems" action events half a second apart, so whichever
            // handlers are registered for those names answer the call.
            SoundHandler.Play("officerdown", false, true);

            GameFiber.Sleep(500);

            API.Events.FireActionEvent("code3");

            GameFiber.Sleep(500);

            API.Events.FireActionEvent("ems");
        }

        /// <summary>
        /// spawn random backup units near player
        /// </summary>
        public static void Panic()
        {
            SoundHandler.PlayAudio(SoundHandler.Audio.Panic);

            GameFiber.Sleep(2000);

            // The panic status is set only after the panic audio and a 2 s pause.
            StatusHandler.SetStatus(IPT.Common.PlayerStatus.Panic, true, true);

            Random generator = new Random();

            Logging.Info("spawning backup units", "Backup");

            // Spawns ConfigHandler.PanicResponse units, or none when that value is zero or
            // negative. Each unit waits a random 1000 to 3999 ms (Next excludes its upper bound),
            // so a value of 3 takes about 3 to 12 s in total. One draw in three (Next(3) == 0)
            // picks a state unit, otherwise local, placed within 20 m of the player's position at
            // that moment.
            for (int count = 0; count < ConfigHandler.PanicResponse; ++count)
            {
                GameFiber.Sleep(generator.Next(1000, 4000));

                var unittype = generator.Next(3) == 0 ? EBackupUnitType.StateUnit : EBackupUnitType.LocalUnit;

                BackupHandler.AddVehicle(Functions.RequestBackup(World.GetNextPositionOnStreet(Game.LocalPlayer.Character.Position.Around(20.0f)), EBackupResponseType.Code3,
                    unittype));
            }
        }

        public static void PedCheck()
        {
            // Sends the nearest ped to the Callout Interface records computer tagged
            // "nexusdispatch.radio". When no ped is found, it only informs the player and logs a
            // warning.
            Ped nped = Peds.GetNearestPed();
            if (nped != null)
            {
                Logging.Debug("running ped check", "NexusDispatchFunctions");
                CalloutInterfaceAPI.Records.Computer.PedCheck(nped, "nexusdispatch.radio");
            }
            else
            {
                Game.DisplaySubtitle("Cannot find a nearby pedestrian.");
                Logging.Warning("nearest ped doesn't exist!", "NexusDispatchFunctions");
            }
        }

        public static void PlateCheck()
        {
            // The vehicle comes from TargetHandler. When none is found, only a subtitle is shown,
            // with no log entry.
            var vehicle = TargetHandler.GetVehicle();

            if (vehicle != null)
            {
                Logging.Debug("running plate check: " + vehicle.LicensePlate, "NexusDispatchFunctions");
                CalloutInterfaceAPI.Records.Computer.PlateCheck(vehicle, "nexusdispatch.radio");
                return;
            }

            Game.DisplaySubtitle("Cannot find a nearby vehicle.");
        }

        public static void SWAT()
        {
            // Same staggered two-unit pattern as NOOSE, with SWAT team units.
            SoundHandler.Play("swat", false, true);

            GameFiber.Sleep(500);

            Logging.Info("spawning SWAT backup vehicles", "Backup");

            Vehicle bvehVehicle = Functions.RequestBackup(World.GetNextPositionOnStreet(Game.LocalPlayer.Character.GetOffsetPositionFront(10.0f)),
                EBackupResponseType.Code3, EBackupUnitType.SwatTeam);

            GameFiber.Sleep(2000);

            Vehicle bvehVehicle2 = Functions.RequestBackup(World.GetNextPositionOnStreet(Game.LocalPlayer.Character.GetOffsetPositionFront(10.0f)),
                EBackupResponseType.Code3, EBackupUnitType.SwatTeam);

            BackupHandler.AddVehicle(bvehVehicle);

            BackupHandler.AddVehicle(bvehVehicle2);
        }

        /// <summary>
        /// missing handler
        /// </summary>
        public static void MissingHandler()
        {
            // Logs and tells the player that no plugin could serve the request, and spawns
            // nothing.
            Logging.Info("No suitable handlers were available", "NexusDispatchFunctions");
            Game.DisplaySubtitle("That feature requires a plugin that is not currently installed or running.");
        }
    }
}
