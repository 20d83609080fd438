/*
 * Checks at startup whether LSPDFR meets a minimum version and whether several optional plugins
 * are loaded at or above their own minimum versions, storing each result in a static flag for
 * other code to read. Start probes, logs the results, and then either creates a separate AppDomain
 * rooted at the LSPDFR plugins folder or shows an error notification. Its return value tells the
 * caller whether loading should continue. Stop unloads the domain if one was created.
 */
using NexusDispatch.Util;
using LSPD_First_Response.Mod.API;
using Rage;
using System;
using System.Reflection;
using System.Security.Policy;

namespace NexusDispatch.Handlers
{
    internal static class ExternalPluginHandler
    {
        /// <summary>
        /// Each minimum is parsed with System.Version when probed, so a string that does not parse
        /// makes UpdatePluginStatus throw.
        /// </summary>
        public static readonly string LSPDFRVersion = "0.4.9";

        public static readonly string PolicingRedefinedVersion = "0.0.7.0";

        public static readonly string StopThePedVersion = "4.9.1.8";

        public static readonly string UltimateBackupVersion = "1.8.5.1";

        /// <summary>
        /// An all-zero minimum means any loaded version of that plugin passes the check.
        /// </summary>
        public static readonly string EltaRenVersion = "0.0.0.0";

        /// <summary>
        /// Stays null unless Start found LSPDFR at or above its minimum version.
        /// </summary>
        public static AppDomain LSPDFRAppDomain = null;

        public static bool IsLSPDFRUpdated;

        public static bool IsPolicingRedefinedRunning;

        public static bool IsStopThePedRunning;

        public static bool IsUltimateBackupRunning;

        public static bool IsEltaRenRunning;

        public static bool Start()
        {
            Logging.Info("starting...", nameof(ExternalPluginHandler));

            UpdatePluginStatus();
            LogStatus();

            if (IsLSPDFRUpdated)
            {
                LSPDFRAppDomain = CreateLSPDFRAppDomain();
            }
            else
            {
                Game.DisplayNotification("~r~ERROR: ~b~NexusDispatch ~w~unable to load.~n~Please update LSPDFR to " + LSPDFRVersion + " or greater.");
            }

            // False tells the caller that LSPDFR is too old.
            return IsLSPDFRUpdated;
        }

        public static void Stop()
        {
            Logging.Info("stopping...", nameof(ExternalPluginHandler));
            if (LSPDFRAppDomain != null)
            {
                AppDomain.Unload(LSPDFRAppDomain);
            }
        }

        private static AppDomain CreateLSPDFRAppDomain()
        {
            AppDomainSetup setup = new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory + "/plugins/LSPDFR"
            };
            // The new domain gets a copy of the current domain's evidence.
            Evidence evidence = new Evidence(AppDomain.CurrentDomain.Evidence);
            // unique friendly name so concurrent domains / re-creates can't collide
            return AppDomain.CreateDomain(string.Format("nexusdispatch-lspdfrdomain-{0}", Guid.NewGuid()), evidence, setup);
        }

        private static void UpdatePluginStatus()
        {
            IsLSPDFRUpdated = IsExternalPluginRunning("LSPDFR", new Version(ExternalPluginHandler.LSPDFRVersion));
            IsPolicingRedefinedRunning = IsExternalPluginRunning("PolicingRedefined", new Version(ExternalPluginHandler.PolicingRedefinedVersion));
            IsStopThePedRunning = IsExternalPluginRunning("StopThePed", new Version(ExternalPluginHandler.StopThePedVersion));
            IsUltimateBackupRunning = IsExternalPluginRunning("UltimateBackup", new Version(ExternalPluginHandler.UltimateBackupVersion));
            IsEltaRenRunning = IsExternalPluginRunning("EltaRen", new Version(ExternalPluginHandler.EltaRenVersion));

            // resolve the MDT and CalloutInterface bridges after the plugin probes above
            ExternalFunctions.MdtBridge.Resolve();
            ExternalFunctions.CalloutInterfaceBridge.Resolve();
        }

        private static void LogStatus()
        {
            Logging.Info("external plugin status", nameof(ExternalPluginHandler));
            Logging.Info("-------------------------------------------------------------------------------------------", nameof(ExternalPluginHandler));
            Logging.Info(string.Format("    LSPDFR Updated     : {0}", IsLSPDFRUpdated), nameof(ExternalPluginHandler));
            Logging.Info(string.Format("    PolicingRedefined  : {0}", IsPolicingRedefinedRunning), nameof(ExternalPluginHandler));
            Logging.Info(string.Format("    StopThePed         : {0}", IsStopThePedRunning), nameof(ExternalPluginHandler));
            Logging.Info(string.Format("    UltimateBackup     : {0}", IsUltimateBackupRunning), nameof(ExternalPluginHandler));
            Logging.Info(string.Format("    EltaRen           : {0}", IsEltaRenRunning), nameof(ExternalPluginHandler));
            Logging.Info("-------------------------------------------------------------------------------------------", nameof(ExternalPluginHandler));
        }

        private static bool IsExternalPluginRunning(string plugin, Version minimumVersion)
        {
            if (plugin == "LSPDFR")
            {
                // LSPDFR is judged by its reported version; for example, 0.4.8 compared with 0.4.9
                // is negative, so the flag is false.
                return Functions.GetVersion().CompareTo(minimumVersion) >= 0;
            }
            else
            {
                Assembly[] plugins = Functions.GetAllUserPlugins();
                foreach (Assembly assembly in plugins)
                {
                    AssemblyName name = assembly.GetName();
                    // The name match ignores case, and the first matching assembly decides the
                    // result.
                    if (name.Name.Equals(plugin, StringComparison.OrdinalIgnoreCase))
                    {
                        return name.Version.CompareTo(minimumVersion) >= 0;
                    }
                }

                // A plugin that is not loaded counts as not running.
                return false;
            }
        }
    }
}
