using System;
using System.Linq;
using EltaRen.Core;
using Rage;

namespace EltaRen.Integration
{
    /// <summary>
    /// Dispatches a Code 2 backup unit through whichever backend the game has
    /// loaded. Backend order:
    ///   1. Ultimate Backup  - called through reflection on UB's Functions API.
    ///   2. Policing Redefined - called through its BackupDispatchAPI.
    ///   3. LSPDFR native dispatch - last-resort fallback using LSPDFR's
    ///      Functions.RequestBackup(...) entry point.
    /// If every backend fails, no backup unit is dispatched.
    /// </summary>
    internal static class BackupRequestService
    {
        public enum BackupSource { None, UltimateBackup, PolicingRedefined, LspdfrNative }

        /// <summary>
        /// Used for supervisor requests; this is the only path whose unit type depends on the
        /// department setting.
        /// </summary>
        public static BackupSource RequestSupervisor()
        {
            // Highway Patrol departments dispatch the STATE flavor (SAHP unit);
            // everyone else dispatches the LOCAL flavor.
            return Dispatch(useStateUnit: IsHighwayPatrolDepartment());
        }

        public static BackupSource RequestCode2()
        {
            // Officer-initiated Code 2 from the MDT is always a LOCAL backup
            // request.
            return Dispatch(useStateUnit: false);
        }

        // Maps the profile Department string to the state/local backup flavor.
        // "SAHP" is the only department that uses the state flavor. Defaults to
        // LOCAL on any settings exception.
        private static bool IsHighwayPatrolDepartment()
        {
            try
            {
                var dept = UserSettingsStore.Snapshot()?.Department ?? "";
                // The match is exact apart from case, so "SAHP " with a trailing space or "SA
                // Highway Patrol" gets a local unit.
                return string.Equals(dept, "SAHP", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Log.Warn("BackupRequestService: department lookup threw — " + ex.Message + ". Defaulting to LOCAL unit.");
                return false;
            }
        }

        private static BackupSource Dispatch(bool useStateUnit)
        {
            // Each backend has its own try, so an exception falls through to the next backend
            // instead of ending the request.
            try { if (TryRequestViaUltimateBackup(useStateUnit)) return BackupSource.UltimateBackup; }
            catch (Exception ex) { Log.Warn("BackupRequestService: Ultimate Backup dispatch threw — " + ex.Message); }

            try { if (TryRequestViaPolicingRedefined(useStateUnit)) return BackupSource.PolicingRedefined; }
            catch (Exception ex) { Log.Warn("BackupRequestService: Policing Redefined dispatch threw — " + ex.Message); }

            try { if (TryRequestViaLspdfrNative(useStateUnit)) return BackupSource.LspdfrNative; }
            catch (Exception ex) { Log.Warn("BackupRequestService: LSPDFR native dispatch threw — " + ex.Message); }

            Log.Warn("BackupRequestService: every backend failed; no unit was dispatched.");
            return BackupSource.None;
        }

        private static bool TryRequestViaUltimateBackup(bool useStateUnit)
        {
            var ub = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a =>
                {
                    // GetName can throw on some dynamic assemblies; treating that as no match
                    // keeps the scan going.
                    try { return string.Equals(a.GetName().Name, "UltimateBackup", StringComparison.OrdinalIgnoreCase); }
                    catch { return false; }
                });
            if (ub == null) return false;

            var fns = ub.GetType("UltimateBackup.API.Functions");
            if (fns == null)
            {
                Log.Info("BackupRequestService: UB assembly loaded but Functions type missing.");
                return false;
            }

            // callCode2Backup(bool, bool) — the second argument selects a
            // state unit (true) or a local unit (false).
            var method = fns.GetMethod("callCode2Backup",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                null,
                new[] { typeof(bool), typeof(bool) },
                null);

            if (method == null)
            {
                Log.Info("BackupRequestService: UB callCode2Backup(bool,bool) not found.");
                return false;
            }

            // The first argument is always true; only the second changes between state and local
            // units.
            method.Invoke(null, new object[] { true, useStateUnit });
            Log.Info("BackupRequestService: requested " + (useStateUnit ? "state patrol" : "local patrol") + " Code 2 via Ultimate Backup.");
            return true;
        }

        private static bool TryRequestViaPolicingRedefined(bool useStateUnit)
        {
            // Referenced directly, not through reflection, so reaching this method needs Policing
            // Redefined loadable. A missing assembly surfaces as an exception that Dispatch
            // catches.
            if (useStateUnit)
                PolicingRedefined.API.BackupDispatchAPI.RequestStateCode2Backup();
            else
                PolicingRedefined.API.BackupDispatchAPI.RequestCode2Backup();
            Log.Info("BackupRequestService: requested " + (useStateUnit ? "state patrol" : "local patrol") + " Code 2 via Policing Redefined.");
            // Returns true whenever the call does not throw, so the LSPDFR fallback runs only
            // after an exception here.
            return true;
        }

        // Native LSPDFR backup dispatch as the last backend. Fires only when
        // both UB and PR paths throw or no-op.
        private static bool TryRequestViaLspdfrNative(bool useStateUnit)
        {
            Vector3 playerPos;
            LSPD_First_Response.EBackupUnitType unitType;
            try
            {
                var ped = Game.LocalPlayer?.Character;
                if (ped == null || !ped.Exists()) return false;
                playerPos = ped.Position;
            }
            catch (Exception ex)
            {
                Log.Warn("BackupRequestService: couldn't read player position — " + ex.Message);
                return false;
            }

            unitType = useStateUnit
                ? LSPD_First_Response.EBackupUnitType.StateUnit
                : LSPD_First_Response.EBackupUnitType.LocalUnit;

            LSPD_First_Response.Mod.API.Functions.RequestBackup(
                playerPos,
                LSPD_First_Response.EBackupResponseType.Code2,
                unitType);

            Log.Info("BackupRequestService: requested " + (useStateUnit ? "state patrol" : "local patrol") + " Code 2 via LSPDFR native dispatch.");
            return true;
        }

        public static string Label(BackupSource source)
        {
            switch (source)
            {
                case BackupSource.UltimateBackup: return "Ultimate Backup";
                case BackupSource.PolicingRedefined: return "Policing Redefined";
                // Shown to the user as plain "dispatch", not by backend name.
                case BackupSource.LspdfrNative: return "dispatch";
                default: return "(none)";
            }
        }
    }
}
