using System;
using System.Drawing;
using LSPD_First_Response;
using LSPD_First_Response.Mod.API;
using NexusDispatch.Util;
using Rage;

namespace NexusDispatch.Staging
{
    /// <summary>
    /// Wraps <see cref="Functions.RequestBackup"/> and the fallback raw-spawn path for units
    /// that need to be staged for a scene beat. The LSPDFR API is used where a backup type
    /// exists (EMS / SWAT / Code3); Fire / Tow / Coroner / K9 fall back to a direct
    /// <see cref="Vehicle"/> / <see cref="Ped"/> spawn.
    ///
    /// Blip colors and labels for the staged units live here as well.
    /// </summary>
    internal static class UnitSpawner
    {
        // Raw-spawn fallback model pool. Kept here rather than ConfigHandler because these are
        // implementation details; config only exposes enable flags.
        private const string FireModel     = "firetruk";
        /// <summary>
        /// Model and ped names are passed straight to the Vehicle and Ped constructors; an unknown
        /// name makes the constructor throw, which TryRawSpawn catches and turns into a failed
        /// spawn.
        /// </summary>
        private const string TowModel      = "flatbed";
        private const string CoronerModel  = "pranger";
        private const string K9Model       = "policet";
        private const string FiremanPed     = "s_m_y_fireman_01";
        private const string TowDriverPed   = "s_m_m_lathandy_01";
        private const string CoronerPed     = "s_m_y_sheriff_01";
        private const string K9CopPed       = "s_m_y_cop_01";

        /// <summary>
        /// Spawn a unit near the given world position. Returns null vehicle + ped if the request
        /// failed entirely; callers should null-check before doing anything downstream.
        /// </summary>
        public static (Vehicle vehicle, Ped ped) Spawn(StagedUnitType type, Vector3 stagingPos)
        {
            // Exceptions from either spawn path are caught here, so the result is always a tuple,
            // with both parts null on any failure.
            try
            {
                Vehicle veh;
                Ped drv;
                // Prefer LSPDFR's native backup response — most immersive (responder NPCs, correct
                // pathing through the traffic graph) and the preferred path for LSPDFR-native units.
                if (TryNativeSpawn(type, stagingPos, out veh, out drv))
                {
                    // The native path returns only once both vehicle and driver exist and are
                    // marked persistent.
                    return (veh, drv);
                }
                // Fall back to a direct world-space spawn for types LSPDFR's backup pool doesn't cover.
                if (TryRawSpawn(type, stagingPos, out veh, out drv))
                {
                    return (veh, drv);
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"Spawn failed for {type}: {ex.Message}", "UnitSpawner", ex);
            }
            // Both parts are null together: neither path ever returns true with only one of them
            // set.
            return (null, null);
        }

        /// <summary>
        /// Requests an LSPDFR backup unit for EMS / SWAT / Code3. Null checks are essential
        /// here — on failure the scene falls through without the unit.
        /// </summary>
        private static bool TryNativeSpawn(StagedUnitType type, Vector3 stagingPos, out Vehicle vehicle, out Ped driver)
        {
            vehicle = null;
            driver = null;

            // Only EMS, SWAT and Code3 map to an LSPDFR backup type; every other type returns
            // false so Spawn moves on to the raw path.
            int? unitType;
            switch (type)
            {
                case StagedUnitType.EMS:    unitType = (int?)EBackupUnitType.Ambulance;    break;
                case StagedUnitType.SWAT:   unitType = (int?)EBackupUnitType.SwatTeam;     break;
                case StagedUnitType.Code3:  unitType = (int?)EBackupUnitType.LocalUnit;    break;
                default:                    unitType = null;                                break;
            }
            if (!unitType.HasValue) return false;

            // Every native request is made as Code 2, whatever the staged type.
            var responseType = EBackupResponseType.Code2;

            // LSPDFR's RequestBackup expects coordinates near a road node and returns the
            // spawned vehicle.
            var target = World.GetNextPositionOnStreet(stagingPos);
            // The vehicle is requested at the nearest street position to stagingPos, not at
            // stagingPos itself.
            vehicle = Functions.RequestBackup(target, responseType, (EBackupUnitType)unitType.Value);
            if (vehicle == null || !vehicle.Exists())
            {
                Logging.Warning($"Functions.RequestBackup returned null for {type}", "UnitSpawner");
                return false;
            }

            // Give LSPDFR a few frames to actually populate the driver.
            for (int i = 0; i < 20; i++)
            {
                // The wait lasts at most 20 × 150 ms = 3 s; the loop stops early as soon as a live
                // driver sits in the seat.
                if (vehicle.HasDriver && vehicle.Driver != null && vehicle.Driver.Exists()) break;
                GameFiber.Sleep(150);
            }
            driver = vehicle.Driver;
            if (driver == null || !driver.Exists())
            {
                Logging.Warning($"Native spawn for {type} had no driver", "UnitSpawner");
                // A vehicle with no driver is deleted so no empty persistent vehicle is left in
                // the world; a failed delete is ignored because the unit is dropped either way.
                try { vehicle.Delete(); } catch { }
                vehicle = null;
                return false;
            }

            // Persistence keeps the game from despawning the unit while the scene still refers to
            // it.
            vehicle.IsPersistent = true;
            driver.IsPersistent = true;
            return true;
        }

        /// <summary>
        /// Fallback for Fire / Tow / Coroner / K9 — LSPDFR has no native spawner for these. We
        /// pick a street position 250–350m from the player, spawn the vehicle + ped with the
        /// siren off, and warp the ped into the driver seat.
        /// </summary>
        private static bool TryRawSpawn(StagedUnitType type, Vector3 stagingPos, out Vehicle vehicle, out Ped driver)
        {
            vehicle = null;
            driver = null;

            string model;
            string pedModel;
            switch (type)
            {
                case StagedUnitType.Fire:    model = FireModel;    pedModel = FiremanPed;    break;
                case StagedUnitType.Tow:     model = TowModel;     pedModel = TowDriverPed;  break;
                case StagedUnitType.Coroner:   model = CoronerModel; pedModel = CoronerPed;     break;
                case StagedUnitType.K9:        model = K9Model;      pedModel = K9CopPed;       break;
                default:                       return false;
            }

            // Raw units spawn on a street 250–350 m from the player, not at stagingPos, so they do
            // not pop in next to the scene.
            var target = World.GetNextPositionOnStreet(Game.LocalPlayer.Character.Position.Around2D(250f, 350f));

            try
            {
                vehicle = new Vehicle(model, target);
                vehicle.IsPersistent = true;
                // The siren is only written when it is on, which avoids a needless property set on
                // models without one.
                if (vehicle.IsSirenOn) vehicle.IsSirenOn = false;  // start quiet

                driver = new Ped(pedModel, target, 0f);
                driver.IsPersistent = true;
                // Blocking permanent events keeps the ped from reacting to the world and leaving
                // the vehicle before it is driven.
                driver.BlockPermanentEvents = true;
                // Seat index -1 is the driver seat.
                driver.WarpIntoVehicle(vehicle, -1);
                return true;
            }
            catch (Exception ex)
            {
                Logging.Error($"Raw spawn failed for {type} ({model}/{pedModel}): {ex.Message}", "UnitSpawner", ex);
                // Anything created before the exception is deleted, so a half-built unit never
                // stays persistent in the world.
                try { vehicle?.Delete(); } catch { }
                try { driver?.Delete(); } catch { }
                vehicle = null;
                driver = null;
                return false;
            }
        }

        /// <summary>Map a staging type to its blip color.</summary>
        public static System.Drawing.Color BlipColorFor(StagedUnitType type)
        {
            // Types not listed here get White.
            switch (type)
            {
                case StagedUnitType.EMS:     return Color.LightPink;
                case StagedUnitType.Fire:    return Color.OrangeRed;
                case StagedUnitType.Tow:     return Color.Goldenrod;
                case StagedUnitType.Coroner:   return Color.DimGray;
                case StagedUnitType.SWAT:    return Color.SteelBlue;
                case StagedUnitType.K9:      return Color.MediumPurple;
                case StagedUnitType.Code3:   return Color.DodgerBlue;
                default: return Color.White;
            }
        }

        /// <summary>
        /// Human-readable label for a staging type (e.g. "EMS", "Fire", "Coroner").
        /// </summary>
        public static string Label(StagedUnitType type)
        {
            switch (type)
            {
                case StagedUnitType.EMS:     return "EMS";
                case StagedUnitType.Fire:    return "Fire";
                case StagedUnitType.Tow:     return "Tow";
                case StagedUnitType.Coroner:   return "Coroner";
                case StagedUnitType.SWAT:    return "SWAT";
                case StagedUnitType.K9:      return "K9";
                case StagedUnitType.Code3:   return "Code 3 backup";
                default: return type.ToString();
            }
        }
    }
}
