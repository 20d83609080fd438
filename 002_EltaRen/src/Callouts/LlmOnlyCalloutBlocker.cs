using System;
using EltaRen.Core;
using LSPD_First_Response.Mod.API;
using Rage;

namespace EltaRen.Callouts
{
    /// <summary>
    /// In "llm_only" coexistence mode, stops every callout LSPDFR offers other than
    /// "Dispatch Call (LLM)" as soon as it appears (checked on a fiber every 250 ms).
    /// </summary>
    internal static class LlmOnlyCalloutBlocker
    {
        private const string LlmCalloutName = "Dispatch Call (LLM)";
        private static volatile bool _installed;
        private static LHandle _lastChecked;

        public static void Install()
        {
            if (_installed) return;
            _installed = true;
            GameFiber.StartNew(() =>
            {
                while (_installed)
                {
                    try { Tick(); }
                    catch (Exception ex) { Log.Warn("LlmOnlyCalloutBlocker.Tick threw — " + ex.Message); }
                    try { GameFiber.Sleep(250); } catch { return; }
                }
            }, "EltaRen.LlmOnlyCalloutBlocker");
            Log.Info("LlmOnlyCalloutBlocker: installed.");
        }

        public static void Uninstall()
        {
            _installed = false;
            _lastChecked = null;
        }

        private static void Tick()
        {
            LHandle h = Functions.GetCurrentCallout();
            if (h == null || h == _lastChecked) return;
            _lastChecked = h;
            string mode = UserSettingsStore.Snapshot()?.LlmCalloutCoexistenceMode;
            if (!string.Equals(mode?.Trim(), "llm_only", StringComparison.OrdinalIgnoreCase)) return;
            string name = Functions.GetCalloutName(h);
            if (name == LlmCalloutName) return;
            Log.Info("LlmOnlyCalloutBlocker: stopped non-LLM callout '" + name + "' (llm_only mode).");
            Functions.StopCurrentCallout();
        }
    }
}
