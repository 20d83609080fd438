/*
 * Plugin entry point that starts a NexusDispatchCore only when the player goes on duty and every
 * listed dependency is present at or above its minimum version. Initialize subscribes to the duty
 * event and builds the core, and Finally stops the core only if a start succeeded. The isRunning
 * flag is the state shared between the duty handler and Finally.
 */
using System;
using System.IO;
using System.Reflection;
using Rage;
using LSPD_First_Response.Mod.API;
using NexusDispatch.Cloud;
using NexusDispatch.Handlers;
using NexusDispatch.Staging;
using NexusDispatch.UI;
using NexusDispatch.UI.Cursor;
using NexusDispatch.UI.Radio;
using NexusDispatch.Util;
using NexusDispatch.Voip;

namespace NexusDispatch {
    internal class Main : Plugin {
        #region Fields
        private bool isRunning = false;

        private NexusDispatchCore core;
        #endregion Fields

        #region Methods
        public override void Initialize() {
            Functions.OnOnDutyStateChanged += NexusDispatch_OnOnDutyStateChanged;
            core = new NexusDispatchCore();
        }

        // Called when the plugin is terminated
        public override void Finally() {
            if (isRunning) {
                core.Stop();
                isRunning = false;
            }
        }

        private bool CheckDependencies() {
            // Stops at the first missing or too-old assembly, so later entries are neither checked
            // nor logged.
            foreach ((string assemblyName, string version) in Constants.Dependencies) {
                if (!IsAssemblyAvailable(assemblyName, version)) {
                    return false;
                }
            }

            return true;
        }

        private void NexusDispatch_OnOnDutyStateChanged(bool onDuty) {
            // Going off duty does nothing here; a started core keeps running until Finally.
            if (!onDuty) {
                return;
            }

            if (CheckDependencies()) {
                // Only FileNotFoundException is caught; any other exception from Start leaves this
                // handler unhandled and isRunning unchanged.
                try {
                    core.Start();
                    isRunning = true;
                } catch (FileNotFoundException e) {
                    Logging.Error("Cannot start", "Main", e);
                    isRunning = false;
                }
            }
            else {
                Game.DisplayNotification("new_editor", "warningtriangle", "NexusDispatch", "~r~Initialization Failure",
                                         "~y~NexusDispatch could not start.  You are missing required libraries.");
            }
        }

        private static bool IsAssemblyAvailable(string assemblyName, string version) {
            try {
                // Reads only the file's assembly metadata from the game's base directory; a
                // missing file or a non-.NET file throws and is caught below.
                AssemblyName name = AssemblyName.GetAssemblyName(AppDomain.CurrentDomain.BaseDirectory + "/" + assemblyName);

                // Versions compare field by field: with a minimum of 1.4.4, a file at 1.4.10
                // passes and one at 1.4.3 fails.
                if (name.Version >= new Version(version)) {
                    Game.LogTrivial($"NexusDispatch dependency {assemblyName} is available ({name.Version}).");
                    return true;
                }
                else {
                    Game.LogTrivial($"NexusDispatch dependency {assemblyName} does not meet minimum requirements ({name.Version} < {version}).");
                    return false;
                }
            } catch (Exception e) when (e is FileNotFoundException || e is BadImageFormatException) {
                Game.LogTrivial($"NexusDispatch dependency {assemblyName} is not available.");
                return false;
            }
        }
        #endregion Methods
    }
}
