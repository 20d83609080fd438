using System;
using System.IO;
using System.Linq;
using System.Reflection;
using LSPD_First_Response.StandIn;
using Rage;

namespace Tests.NexusDispatch
{
    /// <summary>Starts NexusDispatch once per test run, with the PolicingRedefined stand-in present, as the host would.</summary>
    public sealed class NexusFixture
    {
        private static readonly object Gate = new object();
        private static bool started;

        public NexusFixture()
        {
            lock (Gate)
            {
                if (started) return;
                started = true;
                // The runner loads every DLL in plugins/LSPDFR before any plug-in goes on duty; ExternalPluginHandler finds
                // PolicingRedefined among those (Functions.GetAllUserPlugins), so load it from there first.
                var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins", "LSPDFR");
                var pr = Path.Combine(dir, "PolicingRedefined.dll");
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PolicingRedefined.dll"), pr, true);
                Assembly.LoadFrom(pr);
                new global::NexusDispatch.Main().Initialize();
                HostCommands.Duty(true);
            }
        }

        /// <summary>Vehicles in the host's world that are not in <paramref name="before"/>.</summary>
        internal static Vehicle[] NewVehicles(Vehicle[] before) => World.GetAllVehicles().Where(v => !before.Contains(v)).ToArray();
    }
}
