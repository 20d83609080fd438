/*
 * Routes dispatch requests to the Policing Redefined plugin API. Most public actions pass a method
 * group and its arguments to a CallPolicingRedefined overload, which logs the call and swallows
 * any exception. Plain unit requests go through CallPolicingRedefinedBackup with a unit and a
 * response code. Several requests check Functions.GetCurrentPullover first and switch to
 * traffic-stop backup or a felony stop when a pullover is active. The on-foot traffic stop queries
 * check ExternalPluginHandler.IsPolicingRedefinedRunning first and turn every failure into false
 * or null.
 */
using PolicingRedefined.API;
using PolicingRedefined.Backup.Entities;
using PolicingRedefined.Engine.Entities;
using PolicingRedefined.Incidents.Entities;
using System;
using LSPD_First_Response.Mod.API;
using NexusDispatch.Handlers;
using NexusDispatch.Util;
using System.Runtime.ExceptionServices;
using System.Security;

namespace NexusDispatch.ExternalFunctions
{
    /// <summary>
    /// Policing Redefined wrapper functions
    /// </summary>
    internal static class PolicingRedefinedFunctions
    {
        /// <summary>
        /// There is one overload per arity so each API method can be passed as a method group.
        /// action.Method.Name puts the target method's name in the log, and any exception is logged
        /// and swallowed, so the caller continues normally.
        /// </summary>
        private static void CallPolicingRedefined(Action action)
        {
            try
            {
                Logging.Info("calling PolicingRedefined: " + action.Method.Name, "PolicingRedefined");
                action();
            }
            catch (Exception ex)
            {
                Logging.Error("failed to call action: " + ex.Message, "PolicingRedefined", ex);
            }
        }

        private static void CallPolicingRedefined<T1>(Action<T1> action, T1 param1)
        {
            try
            {
                // Arguments are interpolated into the log through their ToString, so enum values
                // appear by name.
                Logging.Info($"calling PolicingRedefined: {action.Method.Name} with param {param1}", "PolicingRedefined");
                action(param1);
            }
            catch (Exception ex)
            {
                Logging.Error("failed to call action: " + ex.Message, "PolicingRedefined", ex);
            }
        }

        private static void CallPolicingRedefined<T1, T2>(Action<T1, T2> action, T1 param1, T2 param2)
        {
            try
            {
                Logging.Info($"calling PolicingRedefined: {action.Method.Name} with params {param1} {param2}", "PolicingRedefined");
                action(param1, param2);
            }
            catch (Exception ex)
            {
                Logging.Error("failed to call action: " + ex.Message, "PolicingRedefined", ex);
            }
        }

        private static void CallPolicingRedefined(Func<bool> func)
        {
            try
            {
                Logging.Info("calling PolicingRedefined: " + func.Method.Name, "PolicingRedefined");
                // The boolean result is discarded, so true and false returns are treated alike.
                func();
            }
            catch (Exception ex)
            {
                Logging.Error("failed to call action: " + ex.Message, "PolicingRedefined", ex);
            }
        }

        private static void CallPolicingRedefined<T1, T2, TResult>(Func<T1, T2, TResult> func, T1 param1, T2 param2)
        {
            try
            {
                Logging.Info($"calling PolicingRedefined: {func.Method.Name} with parameters: {param1} {param2}", "PolicingRedefined");
                // This overload logs the returned value but still returns nothing to its caller.
                var result = func(param1, param2);
                Logging.Info($"result: {result}", "PolicingRedefined");
            }
            catch (Exception ex)
            {
                Logging.Error("failed to call action: " + ex.Message, "PolicingRedefined", ex);
            }
        }

        private static TResult CallPolicingRedefined<T1, T2, T3, TResult>(Func<T1, T2, T3, TResult> func, T1 param1, T2 param2, T3 param3)
        {
            try
            {
                Logging.Info($"calling PolicingRedefined: {func.Method.Name} with parameters: {param1} {param2} {param3}", "PolicingRedefined");
                // From three parameters up, the result is returned. On an exception, the caller
                // gets default(TResult): null for reference types, false for bool, zero for
                // numbers.
                return func(param1, param2, param3);
            }
            catch (Exception ex)
            {
                Logging.Error("failed to call action: " + ex.Message, "PolicingRedefined", ex);
                return default;
            }
        }

        private static TResult CallPolicingRedefined<T1, T2, T3, T4, TResult>(Func<T1, T2, T3, T4, TResult> func, T1 param1, T2 param2, T3 param3, T4 param4)
        {
            try
            {
                Logging.Info($"calling PolicingRedefined: {func.Method.Name} with parameters: {param1} {param2} {param3} {param4}", "PolicingRedefined");
                return func(param1, param2, param3, param4);
            }
            catch (Exception ex)
            {
                Logging.Error("failed to call action: " + ex.Message, "PolicingRedefined", ex);
                return default;
            }
        }

        private static TResult CallPolicingRedefined<T1, T2, T3, T4, T5, TResult>(Func<T1, T2, T3, T4, T5, TResult> func, T1 param1, T2 param2, T3 param3, T4 param4, T5 param5)
        {
            try
            {
                Logging.Info($"calling PolicingRedefined: {func.Method.Name} with parameters: {param1} {param2} {param3} {param4} {param5}", "PolicingRedefined");
                return func(param1, param2, param3, param4, param5);
            }
            catch (Exception ex)
            {
                Logging.Error("failed to call action: " + ex.Message, "PolicingRedefined", ex);
                return default;
            }
        }

        private static void CallPolicingRedefinedBackup(EBackupUnit unit, EBackupResponseCode code)
        {
            Logging.Info($"calling policing redefined for unit: {unit} code: {code}", "PolicingRedefined");
            // Unlike the wrappers, this has no try/catch, so an exception from
            // BackupAPI.RequestBackup reaches the caller. Notifications follow
            // ConfigHandler.ShowNotifications, and the two remaining flags are fixed at false and
            // true.
            BackupAPI.RequestBackup(unit, code, ConfigHandler.ShowNotifications, false, true);
        }

        public static void Air()
        {
            CallPolicingRedefined(BackupDispatchAPI.RequestAirPursuitBackup);
        }

        public static void Animal()
        {
            CallPolicingRedefinedBackup(EBackupUnit.AnimalServiceUnit, EBackupResponseCode.Code1);
        }

        public static void Code1Local()
        {
            CallPolicingRedefinedBackup(EBackupUnit.LocalUnit, EBackupResponseCode.Code1);
        }

        public static void RequestBackupWithCode(BackupUnit unit, int code)
        {
            // Any code of 1 or lower, including 0 and negatives, maps to Code1, exactly 2 maps to
            // Code2, and anything above 2 maps to Code3, so code 5 becomes Code3.
            EBackupResponseCode responseCode = code <= 1
                ? EBackupResponseCode.Code1
                : code == 2 ? EBackupResponseCode.Code2 : EBackupResponseCode.Code3;

            EBackupUnit backupUnit;
            // Each listed BackupUnit maps to one EBackupUnit, and any value not listed falls to
            // LocalUnit in the default branch.
            switch (unit)
            {
                case BackupUnit.Ambulance:
                    backupUnit = EBackupUnit.Ambulance;
                    break;
                case BackupUnit.Coroner:
                    backupUnit = EBackupUnit.CoronerUnit;
                    break;
                case BackupUnit.Fire:
                    backupUnit = EBackupUnit.FireDepartment;
                    break;
                case BackupUnit.Animal:
                    backupUnit = EBackupUnit.AnimalServiceUnit;
                    break;
                case BackupUnit.K9:
                    backupUnit = EBackupUnit.K9Unit;
                    break;
                case BackupUnit.SWAT:
                    backupUnit = EBackupUnit.SWATUnit;
                    break;
                case BackupUnit.NOOSE:
                    backupUnit = EBackupUnit.NooseUnit;
                    break;
                case BackupUnit.Female:
                    backupUnit = EBackupUnit.LocalFemaleUnit;
                    break;
                case BackupUnit.Tow:
                    backupUnit = EBackupUnit.TowTruck;
                    break;
                default:
                    backupUnit = EBackupUnit.LocalUnit;
                    break;
            }

            // Only a local request during an active pullover becomes traffic-stop backup with the
            // chosen code. This call bypasses the logging wrapper, so it is neither logged nor
            // guarded.
            if (backupUnit == EBackupUnit.LocalUnit && Functions.GetCurrentPullover() != null)
            {
                BackupAPI.RequestTrafficStopBackup(EBackupUnit.LocalUnit, responseCode, ConfigHandler.ShowNotifications, false, true);
                return;
            }

            CallPolicingRedefinedBackup(backupUnit, responseCode);
        }

        public static void Code2Local()
        {
            // During a pullover, code 2 becomes traffic-stop backup for the same unit type;
            // otherwise a normal code 2 request is made.
            if (Functions.GetCurrentPullover() != null)
            {
                BackupAPI.RequestTrafficStopBackup(EBackupUnit.LocalUnit, EBackupResponseCode.Code2, ConfigHandler.ShowNotifications, false, true);
                return;
            }

            CallPolicingRedefinedBackup(EBackupUnit.LocalUnit, EBackupResponseCode.Code2);
        }

        public static void Code2State()
        {
            if (Functions.GetCurrentPullover() != null)
            {
                BackupAPI.RequestTrafficStopBackup(EBackupUnit.StateUnit, EBackupResponseCode.Code2, ConfigHandler.ShowNotifications, false, true);
                return;
            }

            CallPolicingRedefinedBackup(EBackupUnit.StateUnit, EBackupResponseCode.Code2);
        }

        public static void Code3Local()
        {
            // During a pullover, code 3 becomes a felony stop, which takes no unit, so Code3Local
            // and Code3State behave the same there.
            if (Functions.GetCurrentPullover() != null)
            {
                CallPolicingRedefined(BackupAPI.InitiateFelonyStop);
                return;
            }

            CallPolicingRedefinedBackup(EBackupUnit.LocalUnit, EBackupResponseCode.Code3);
        }

        public static void Code3State()
        {
            if (Functions.GetCurrentPullover() != null)
            {
                CallPolicingRedefined(BackupAPI.InitiateFelonyStop);
                return;
            }

            CallPolicingRedefinedBackup(EBackupUnit.StateUnit, EBackupResponseCode.Code3);
        }

        public static void Coroner()
        {
            CallPolicingRedefinedBackup(EBackupUnit.CoronerUnit, EBackupResponseCode.Code1);
        }

        public static void Dismiss()
        {
            // Passes false as the single argument of DismissAllBackupUnits through the
            // one-parameter wrapper.
            CallPolicingRedefined(BackupAPI.DismissAllBackupUnits, false);
        }

        public static void EMSCode2()
        {
            CallPolicingRedefinedBackup(EBackupUnit.Ambulance, EBackupResponseCode.Code2);
        }

        public static void EMSCode3()
        {
            CallPolicingRedefinedBackup(EBackupUnit.Ambulance, EBackupResponseCode.Code3);
        }

        public static void FelonyStop()
        {
            CallPolicingRedefined(BackupAPI.InitiateFelonyStop);
        }

        /// <summary>
        /// Female and K9 units are always requested at Code2, while Animal and Coroner use Code1.
        /// </summary>
        public static void FemaleLocal()
        {
            CallPolicingRedefinedBackup(EBackupUnit.LocalFemaleUnit, EBackupResponseCode.Code2);
        }

        public static void FemaleState()
        {
            CallPolicingRedefinedBackup(EBackupUnit.StateFemaleUnit, EBackupResponseCode.Code2);
        }

        public static void FireCode2()
        {
            CallPolicingRedefinedBackup(EBackupUnit.FireDepartment, EBackupResponseCode.Code2);
        }

        public static void FireCode3()
        {
            CallPolicingRedefinedBackup(EBackupUnit.FireDepartment, EBackupResponseCode.Code3);
        }

        public static void Group()
        {
            // RequestGroupBackup takes three arguments, so it resolves to the three-parameter
            // overload and its result is dropped here.
            CallPolicingRedefined(BackupAPI.RequestGroupBackup, ConfigHandler.ShowNotifications, false, true);
        }

        public static void K9Local()
        {
            CallPolicingRedefinedBackup(EBackupUnit.K9Unit, EBackupResponseCode.Code2);
        }

        public static void K9State()
        {
            CallPolicingRedefinedBackup(EBackupUnit.StateK9Unit, EBackupResponseCode.Code2);
        }

        public static void NOOSE()
        {
            CallPolicingRedefinedBackup(EBackupUnit.NooseUnit, EBackupResponseCode.Code3);
        }

        public static void OfficerDown()
        {
            CallPolicingRedefined(BackupDispatchAPI.RequestOfficerDownBackup);
        }

        public static void Panic()
        {
            // Passes ShowNotifications and true through the two-parameter overload; no unit count
            // or delay is set here, unlike the native panic.
            CallPolicingRedefined(BackupAPI.RequestPanicBackup, ConfigHandler.ShowNotifications, true);
        }

        public static void PedCheck()
        {
            // Ped and plate checks use the plugin's own nearest-ped and nearest-vehicle lookups
            // rather than Peds or TargetHandler.
            CallPolicingRedefined(InfoDispatchAPI.RunNearestPedThroughDispatch);
        }

        public static void PlateCheck()
        {
            CallPolicingRedefined(InfoDispatchAPI.RunNearestVehiclePlateThroughDispatch);
        }

        public static void SpikeStrips()
        {
            CallPolicingRedefined(BackupAPI.RequestSpikeStripsBackup, ConfigHandler.ShowNotifications, false, true);
        }

        public static void SWAT()
        {
            CallPolicingRedefinedBackup(EBackupUnit.SWATUnit, EBackupResponseCode.Code3);
        }

        public static void Tow()
        {
            CallPolicingRedefined(BackupAPI.RequestTowServiceBackup);
        }

        public static void Transport()
        {
            // Transport is fixed at Code2 and goes through the four-parameter overload, with its
            // result discarded.
            CallPolicingRedefined(BackupAPI.RequestPoliceTransport, EBackupResponseCode.Code2, ConfigHandler.ShowNotifications, false, true);
        }

        public static void TrafficStop()
        {
            // Unlike Code2Local, this requests traffic-stop backup without checking for an active
            // pullover, via the five-parameter overload.
            CallPolicingRedefined(BackupAPI.RequestTrafficStopBackup, EBackupUnit.LocalUnit, EBackupResponseCode.Code2, ConfigHandler.ShowNotifications, false, true);
        }

        // ───── on-foot traffic stop queries ──────────────────────────────────

        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static bool IsOnAnyFootTrafficStop()
        {
            // HandleProcessCorruptedStateExceptions with SecurityCritical lets this method catch
            // an AccessViolationException raised inside the plugin, which the .NET Framework would
            // otherwise not deliver to a catch block. The running check comes first, so the plugin
            // API is not called when IsPolicingRedefinedRunning is false.
            try
            {
                if (!ExternalPluginHandler.IsPolicingRedefinedRunning)
                {
                    return false;
                }

                return OnFootTrafficStopAPI.IsOnAnyFootTrafficStop();
            }
            catch (AccessViolationException)
            {
                // An access violation returns false without logging; other exceptions are logged
                // at debug level and also return false.
                return false;
            }
            catch (Exception ex)
            {
                Logging.Debug("PR.IsOnAnyFootTrafficStop threw: " + ex.Message, "PolicingRedefined");
                return false;
            }
        }

        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static Rage.Ped GetOnFootTrafficStopSuspect()
        {
            try
            {
                if (!ExternalPluginHandler.IsPolicingRedefinedRunning)
                {
                    return null;
                }

                // The suspect is read through the current on-foot stop's handle. Plugin not
                // running, no current stop, an access violation or any other exception all yield
                // null.
                PRHandle handle = OnFootTrafficStopAPI.GetCurrentOnFootTrafficStop();

                if (handle == null)
                {
                    return null;
                }

                return OnFootTrafficStopAPI.GetOnFootTrafficStopSuspect(handle);
            }
            catch (AccessViolationException)
            {
                // Access violations return null silently, while other exceptions get a debug log
                // entry.
                return null;
            }
            catch (Exception ex)
            {
                Logging.Debug("PR.GetOnFootTrafficStopSuspect threw: " + ex.Message, "PolicingRedefined");
                return null;
            }
        }

        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static Rage.Vehicle GetOnFootTrafficStopVehicle()
        {
            try
            {
                if (!ExternalPluginHandler.IsPolicingRedefinedRunning)
                {
                    return null;
                }

                // Same guarded pattern as the suspect lookup, returning the stopped vehicle
                // instead.
                PRHandle handle = OnFootTrafficStopAPI.GetCurrentOnFootTrafficStop();

                if (handle == null)
                {
                    return null;
                }

                return OnFootTrafficStopAPI.GetOnFootTrafficStopVehicle(handle);
            }
            catch (AccessViolationException)
            {
                // As above, an access violation gives null without a log entry.
                return null;
            }
            catch (Exception ex)
            {
                Logging.Debug("PR.GetOnFootTrafficStopVehicle threw: " + ex.Message, "PolicingRedefined");
                return null;
            }
        }
    }
}
