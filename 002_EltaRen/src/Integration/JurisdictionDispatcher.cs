using System;
using EltaRen.Callouts.Llm;
using EltaRen.Core;
using EltaRen.Data;
using LSPD_First_Response.Mod.API;
using Rage;

namespace EltaRen.Integration
{
    /// <summary>
    /// Dispatches "Dispatch Call (LLM)" to the player while they patrol their department's zones.
    /// A fiber checks every 5 s and starts the callout when it is ready (see <see cref="WhyNot"/>),
    /// the first time 30 s after Start and then at most every 3 minutes. A manual request
    /// dispatches at once when ready.
    /// </summary>
    internal static class JurisdictionDispatcher
    {
        private const string LlmCalloutName = "Dispatch Call (LLM)";
        private static volatile bool _running;
        private static DateTime _nextAutoUtc;

        public static void Start()
        {
            if (_running) return;
            _running = true;
            _nextAutoUtc = DateTime.UtcNow.AddSeconds(30);
            GameFiber.StartNew(() =>
            {
                while (_running)
                {
                    try
                    {
                        if (DateTime.UtcNow >= _nextAutoUtc && WhyNot() == null) Dispatch("patrol");
                    }
                    catch (Exception ex) { Log.Warn("JurisdictionDispatcher.Tick threw — " + ex.Message); }
                    try { GameFiber.Sleep(5000); } catch { return; }
                }
            }, "EltaRen.JurisdictionDispatcher");
            Log.Info("JurisdictionDispatcher: started.");
        }

        public static void Stop()
        {
            _running = false;
            Log.Info("JurisdictionDispatcher: stopped.");
        }

        /// <summary>Starts the LLM callout now if the dispatcher is running and ready; false when it did not engage.</summary>
        public static bool TriggerManualRequest(string source)
        {
            string why = _running ? WhyNot() : "not running";
            if (why != null)
            {
                Log.Info("JurisdictionDispatcher: manual request from " + source + " declined — " + why + ".");
                return false;
            }
            Dispatch(source);
            return true;
        }

        private static void Dispatch(string source)
        {
            _nextAutoUtc = DateTime.UtcNow.AddMinutes(3);
            GameFiber.StartNew(() => Functions.StartCallout(LlmCalloutName), "EltaRen.JurisdictionDispatcher.Start");
            Log.Info("JurisdictionDispatcher: dispatched '" + LlmCalloutName + "' (" + source + ").");
        }

        /// <summary>Why no callout can be dispatched now, or null when one can.</summary>
        private static string WhyNot()
        {
            var s = UserSettingsStore.Snapshot();
            if (s == null || !s.ExperimentalNpcaiCalloutIntegration) return "NPCAI callout integration off";
            if ((s.LlmCalloutCoexistenceMode ?? "vanilla_only").Trim().ToLowerInvariant() == "vanilla_only") return "LLM callouts off";
            if (!Secrets.IsConfigured) return "OpenAI key not configured";
            if (PreGenCache.Count == 0) return "no scenario cached";
            if (Functions.IsCalloutRunning()) return "a callout is running";
            if (!Functions.IsPlayerAvailableForCalls()) return "player unavailable";
            Ped me = Game.LocalPlayer?.Character;
            if (me == null || !me.Exists()) return "no player";
            string zone = Functions.GetZoneAtPosition(me.Position)?.GameName;
            DepartmentZoneConfig cfg = CalloutZoneSettingsStore.EffectiveFor(s.Department);
            if (string.IsNullOrEmpty(zone) || cfg?.Zones == null || cfg.Zones.Count == 0) return null;
            if (cfg.Zones.Exists(z => string.Equals(z, zone, StringComparison.OrdinalIgnoreCase))) return null;
            if (cfg.IsHighwayType && (ZoneDefinitions.TryGet(zone)?.Region == ZoneRegion.Highway || zone == "SANAND")) return null;
            return "player out of jurisdiction (" + zone + ")";
        }
    }
}
