/*
 * Holds jurisdiction checks for LSPDFR callouts, keyed to the department's zone list from
 * CalloutZoneSettingsStore. Prefix and Postfix follow Harmony's __instance/__result convention and
 * veto a callout by setting __result to false. Prefix tests the player's zone, and Postfix tests
 * the callout's own position. A highway-type department also accepts any zone in the Highway
 * region, and SANAND. With the experimental NPCAI integration on in llm_only mode, callouts whose
 * type is not LlmDynamicCallout are refused, and Prefix asks TryForceStartLlmCallout to start a
 * replacement. CalloutZoneGate holds a handler on an LHandle that uses the same zone test but ends
 * the callout through StopCurrentCallout.
 */
using System;
using System.Reflection;
using HarmonyLib;
using LSPD_First_Response.Mod.API;
using Rage;
using System.Collections.Concurrent;
using System.Threading;
using EltaRen.Core;
using EltaRen.Data;

namespace EltaRen.Integration
{
    /// <summary>
    /// Callout jurisdiction filter hooks (prefix/postfix on callout start).
    /// The strict filter is no longer installed: <see cref="Install"/> only logs,
    /// so LSPDFR offers every callout it rolls and out-of-zone calls can be
    /// declined manually.
    /// </summary>
    internal static class CalloutDisplayPatch
    {
        /// <summary>
        /// Uninstall passes this ID to UnpatchAll, so only patches registered under it are removed.
        /// </summary>
        private const string HarmonyId = "com.nortabex.eltaren.callout-jurisdiction";

        /// <summary>
        /// Uninstall returns at once unless this is true.
        /// </summary>
        private static bool _installed;
        private static Harmony _harmony;
        private static MethodBase _targetMethod;
        /// <summary>
        /// Postfix reads the callout's position through this property by reflection and expects a
        /// Vector3.
        /// </summary>
        private static PropertyInfo _calloutPositionProp;

        /// <summary>
        /// TotalSeen counts Postfix calls, and Blocked counts vetoes from both Prefix and Postfix;
        /// both use plain ++ rather than Interlocked.
        /// </summary>
        public static int TotalSeen;
        public static int Blocked;
        public static string LastBlockReason;

        /// <summary>Name of the NPCAI LLM callout started by the defensive trigger.</summary>
        private const string OurCalloutName = "Dispatch Call (LLM)";
        /// <summary>
        /// Ten seconds is 100,000,000 ticks. If the last forced start was at T, a request at T+5s
        /// returns early and one at T+11s goes ahead.
        /// </summary>
        private static readonly long ForceStartCooldownTicks = TimeSpan.FromSeconds(10).Ticks;
        /// <summary>
        /// Holds UTC ticks of the last forced start and starts at 0, so the first request passes
        /// the cooldown. It is read with Interlocked because a 64-bit read is not atomic on a
        /// 32-bit runtime.
        /// </summary>
        private static long _lastForceStartUtcTicks;

        /// <summary>No-op apart from logging; the strict jurisdiction filter is not installed.</summary>
        public static void Install()
        {
            // Only logs; nothing sets _installed or creates _harmony here.
            Log.Info("CalloutDisplayPatch: strict jurisdiction filter REMOVED in this build. " +
                     "LSPDFR will offer every callout it would naturally roll; out-of-zone calls can be declined manually. " +
                     "Setting EnableCalloutFilterPatch is now inert.");
        }

        public static void Uninstall()
        {
            if (!_installed) return;
            try
            {
                // The null-conditional call skips the unpatch when no Harmony instance exists.
                _harmony?.UnpatchAll(HarmonyId);
                _installed = false;
                _harmony = null;
                Log.Info("CalloutDisplayPatch: uninstalled.");
            }
            catch (Exception ex)
            {
                Log.Warn("CalloutDisplayPatch.Uninstall threw — " + ex.Message);
            }
        }

        /// <summary>
        /// Gives at most one start attempt per cooldown window, run on its own fiber so the caller
        /// is not blocked by the wait.
        /// </summary>
        private static void TryForceStartLlmCallout()
        {
            try
            {
                long now = DateTime.UtcNow.Ticks;
                long last = Interlocked.Read(ref _lastForceStartUtcTicks);
                if (now - last < ForceStartCooldownTicks) return;
                // The compare-exchange succeeds only if no other caller has stamped a newer time
                // since the read, so one caller claims the window and the rest return.
                if (Interlocked.CompareExchange(ref _lastForceStartUtcTicks, now, last) != last) return;

                GameFiber.StartNew(delegate
                {
                    try
                    {
                        // Waits 150 ms before checking whether a callout is already running. If
                        // that check throws, it counts as not running.
                        GameFiber.Sleep(150);
                        bool running = false;
                        try { running = LSPD_First_Response.Mod.API.Functions.IsCalloutRunning(); }
                        catch { }
                        if (running) return;
                        // Starts the LLM callout by its registered name; any throw is logged by
                        // the fiber's catch.
                        LSPD_First_Response.Mod.API.Functions.StartCallout(OurCalloutName);
                        Log.Info("CalloutDisplayPatch.TryForceStartLlmCallout: triggered '" +
                                 OurCalloutName + "' to replace the suppressed non-LLM callout.");
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("CalloutDisplayPatch.TryForceStartLlmCallout fiber threw — " + ex.Message);
                    }
                }, "EltaRen.ForceLlmCallout");
            }
            catch (Exception ex)
            {
                Log.Warn("CalloutDisplayPatch.TryForceStartLlmCallout threw — " + ex.Message);
            }
        }

        /// <summary>
        /// Returning false skips the original method, and the caller sees __result as false. Each
        /// early return true, including on any exception, lets the original run unfiltered.
        /// </summary>
        private static bool Prefix(object __instance, ref bool __result)
        {
            try
            {
                if (__instance == null) return true;
                var settings = UserSettingsStore.Snapshot();
                if (settings == null) return true;
                // Without the experimental integration flag, no filtering happens before the body.
                if (!settings.ExperimentalNpcaiCalloutIntegration) return true;

                string ourCtorName = __instance.GetType().FullName ?? "";
                // Ordinal suffix match on the full type name: "A.B.LlmDynamicCallout" matches,
                // while "A.B.LlmDynamicCalloutV2" does not.
                bool isLlmEngine = ourCtorName.EndsWith(".LlmDynamicCallout", StringComparison.Ordinal);

                // The mode compare ignores case, so "LLM_ONLY" also counts.
                if (string.Equals(settings.LlmCalloutCoexistenceMode, "llm_only", StringComparison.OrdinalIgnoreCase)
                    && !isLlmEngine)
                {
                    __result = false;
                    Blocked++;
                    LastBlockReason = "non-LLM '" + __instance.GetType().Name + "' (llm_only, pre-body)";
                    Log.Info("CalloutDisplayPatch.Prefix: SILENTLY suppressed '" + __instance.GetType().Name +
                             "' before body — llm_only mode.");
                    // Called after the veto so an LLM callout can take the suppressed slot,
                    // subject to the cooldown.
                    TryForceStartLlmCallout();
                    return false;
                }

                Vector3 pos;
                try
                {
                    // Any failure to read the player's position lets the callout through.
                    Ped player = Game.LocalPlayer?.Character;
                    if (player == null || !player.Exists()) return true;
                    pos = player.Position;
                }
                catch { return true; }

                string zoneName = null;
                try { zoneName = LSPD_First_Response.Mod.API.Functions.GetZoneAtPosition(pos)?.GameName; }
                catch { }
                // With no zone name, the zone cannot be judged, so the callout is allowed.
                if (string.IsNullOrEmpty(zoneName)) return true;

                string department = settings.Department;
                if (string.IsNullOrWhiteSpace(department)) return true;
                DepartmentZoneConfig cfg = CalloutZoneSettingsStore.EffectiveFor(department);
                // A department with no zone list is treated as unrestricted.
                if (cfg == null || cfg.Zones == null || cfg.Zones.Count == 0) return true;

                // Zone names are matched ignoring case against the department list.
                foreach (string z in cfg.Zones)
                    if (string.Equals(z, zoneName, StringComparison.OrdinalIgnoreCase)) return true;
                // Highway departments also accept any Highway-region zone and SANAND, even when
                // those are absent from their list.
                if (cfg.IsHighwayType)
                {
                    ZoneInfo playerInfoHw = ZoneDefinitions.TryGet(zoneName);
                    if (playerInfoHw != null && playerInfoHw.Region == ZoneRegion.Highway) return true;
                    if (string.Equals(zoneName, "SANAND", StringComparison.OrdinalIgnoreCase)) return true;
                }

                __result = false;
                Blocked++;
                string friendlyHw = ZoneDefinitions.FriendlyNameFor(zoneName);
                LastBlockReason = __instance.GetType().Name + " — player in " + friendlyHw + " (pre-body)";
                Log.Info("CalloutDisplayPatch.Prefix: SILENTLY suppressed '" + __instance.GetType().Name +
                         "' before body — player out of zone (" + friendlyHw + ").");
                return false;
            }
            catch (Exception ex)
            {
                Log.Warn("CalloutDisplayPatch.Prefix threw — " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Acts only on a true result from the original, and can turn it to false after the body
        /// has run.
        /// </summary>
        private static void Postfix(object __instance, ref bool __result)
        {
            try
            {
                // Counted before any check, so callouts the original already refused are included
                // too.
                TotalSeen++;
                if (!__result) return;
                if (__instance == null) return;

                // Any exception in the llm_only check is swallowed, and the zone check still runs.
                try
                {
                    var nexusSettings = UserSettingsStore.Snapshot();
                    if (nexusSettings != null
                        && nexusSettings.ExperimentalNpcaiCalloutIntegration
                        && string.Equals(nexusSettings.LlmCalloutCoexistenceMode, "llm_only", StringComparison.OrdinalIgnoreCase))
                    {
                        string ourCtorName = __instance.GetType().FullName ?? "";
                        bool isLlmEngine = ourCtorName.EndsWith(".LlmDynamicCallout", StringComparison.Ordinal);
                        if (!isLlmEngine)
                        {
                            __result = false;
                            Blocked++;
                            LastBlockReason = "non-LLM '" + __instance.GetType().Name + "' (llm_only mode)";
                            Log.Info("CalloutDisplayPatch: BLOCKED non-LLM callout in llm_only mode — " + __instance.GetType().Name + ".");
                            return;
                        }
                    }
                }
                catch { }

                object posRaw;
                // Any exception while reading the position leaves the result unchanged.
                try { posRaw = _calloutPositionProp.GetValue(__instance); }
                catch { return; }

                Vector3 pos;
                if (posRaw is Vector3) pos = (Vector3)posRaw;
                else return;

                // A position of exactly (0,0,0) is treated as unset, and the callout is allowed.
                if (pos.X == 0 && pos.Y == 0 && pos.Z == 0) return;

                string zoneName = null;
                try { zoneName = LSPD_First_Response.Mod.API.Functions.GetZoneAtPosition(pos)?.GameName; }
                catch { }
                if (string.IsNullOrEmpty(zoneName)) return;

                // Takes a fresh settings snapshot, because the earlier one is scoped to the inner
                // try.
                string department = UserSettingsStore.Snapshot()?.Department;
                if (string.IsNullOrWhiteSpace(department)) return;

                DepartmentZoneConfig cfg = CalloutZoneSettingsStore.EffectiveFor(department);
                if (cfg == null || cfg.Zones == null || cfg.Zones.Count == 0) return;

                foreach (string z in cfg.Zones)
                    if (string.Equals(z, zoneName, StringComparison.OrdinalIgnoreCase)) return;
                // Same highway exceptions as in Prefix, applied to the callout's zone instead of
                // the player's.
                if (cfg.IsHighwayType)
                {
                    ZoneInfo calloutInfoHw = ZoneDefinitions.TryGet(zoneName);
                    if (calloutInfoHw != null && calloutInfoHw.Region == ZoneRegion.Highway) return;
                    if (string.Equals(zoneName, "SANAND", StringComparison.OrdinalIgnoreCase)) return;
                }

                // Zone is NOT in jurisdiction → reject for ALL callout engines.
                __result = false;
                Blocked++;
                string calloutTypeName = __instance.GetType().Name;
                string friendly = ZoneDefinitions.FriendlyNameFor(zoneName);
                // The reason takes the form "<TypeName> in <friendly zone> (dept=<department>)"
                // and is also the text of the log line.
                LastBlockReason = calloutTypeName + " in " + friendly + " (dept=" + department + ")";
                Log.Info("CalloutDisplayPatch: BLOCKED out-of-zone callout — " + LastBlockReason + ".");
            }
            catch (Exception ex)
            {
                Log.Warn("CalloutDisplayPatch.Postfix threw — " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Superseded by CalloutDisplayPatch; Install is a no-op.
    /// </summary>
    internal static class CalloutZoneGate
    {
        /// <summary>
        /// The counters are written only by OnBeforeCalloutDisplayed and exposed read-only below.
        /// </summary>
        private static volatile bool _installed;
        private static int _totalSeen;
        private static int _silentlyDeclined;
        private static string _lastDeclineReason;

        public static int TotalSeen { get { return _totalSeen; } }
        public static int SilentlyDeclined { get { return _silentlyDeclined; } }
        public static string LastDeclineReason { get { return _lastDeclineReason; } }

        public static void Install()
        {
            Log.Info("CalloutZoneGate.Install: superseded by CalloutDisplayPatch — no-op.");
        }

        public static void Uninstall()
        {
        }

        /// <summary>
        /// Counts each call, then compares the player's zone with the department list. On a
        /// mismatch it records a reason and ends the current callout.
        /// </summary>
        private static void OnBeforeCalloutDisplayed(LSPD_First_Response.Mod.API.LHandle handle)
        {
            try
            {
                // Counted before any early return, including the ones for a missing player or
                // missing settings.
                _totalSeen++;

                Vector3 pos;
                try
                {
                    Ped player = Game.LocalPlayer?.Character;
                    if (player == null || !player.Exists()) return;
                    pos = player.Position;
                }
                catch { return; }

                string zoneName = null;
                try
                {
                    zoneName = LSPD_First_Response.Mod.API.Functions.GetZoneAtPosition(pos)?.GameName;
                }
                catch { zoneName = null; }

                string department = UserSettingsStore.Snapshot()?.Department;
                if (string.IsNullOrWhiteSpace(department)) return;
                DepartmentZoneConfig cfg = CalloutZoneSettingsStore.EffectiveFor(department);
                if (cfg == null || cfg.Zones == null || cfg.Zones.Count == 0) return;

                // A missing zone name only skips the list match here. It does not return early, so
                // it falls through to the highway test and can end in a decline.
                if (!string.IsNullOrEmpty(zoneName))
                {
                    foreach (string z in cfg.Zones)
                        if (string.Equals(z, zoneName, StringComparison.OrdinalIgnoreCase)) return;
                }
                if (cfg.IsHighwayType)
                {
                    ZoneInfo info = ZoneDefinitions.TryGet(zoneName);
                    if (info != null && info.Region == ZoneRegion.Highway) return;
                    if (string.Equals(zoneName, "SANAND", StringComparison.OrdinalIgnoreCase)) return;
                }

                string friendlyZone = ZoneDefinitions.FriendlyNameFor(zoneName);
                string calloutName = "(unknown)";
                // Falls back to "(unknown)" when the name lookup returns null or throws, so the
                // log line is still written.
                try { calloutName = LSPD_First_Response.Mod.API.Functions.GetCalloutName(handle) ?? "(unknown)"; }
                catch { }

                // Counter and reason are updated before the stop attempt, so they are recorded
                // even if StopCurrentCallout throws.
                _silentlyDeclined++;
                _lastDeclineReason = "out-of-jurisdiction (player in " + friendlyZone + ", dept=" + department + ")";
                Log.Info("CalloutZoneGate: silently declining '" + calloutName + "' — " + _lastDeclineReason);

                try { LSPD_First_Response.Mod.API.Functions.StopCurrentCallout(); }
                catch (Exception ex) { Log.Warn("CalloutZoneGate: StopCurrentCallout threw — " + ex.Message); }
            }
            catch (Exception ex)
            {
                Log.Warn("CalloutZoneGate.OnBeforeCalloutDisplayed threw — " + ex.Message);
            }
        }
    }
}
