/*
 * Handles settings, license and profile messages from the web front-end and builds the plain
 * dictionaries and lists that are sent back to it. Each handler reads a "params" dictionary from
 * the message, checks the shape of the fields it needs, calls one of the static stores
 * (LicenseSettingsStore, UserSettingsStore, ProgressionStore, ProfilesStore), and answers with an
 * "ok" flag plus an "error" text. The serialisers take store snapshots and flatten them into
 * key/value maps, and option lists travel alongside the chosen values. Settings updates are
 * partial: only keys that are present and of the expected type are written, all in one
 * UserSettingsStore.Update pass. After that pass the progression store is brought back into line
 * with the saved department and manual rank.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using EltaRen.Chat;
using EltaRen.Core;
using EltaRen.Data;
using EltaRen.Integration;
using EltaRen.Progression;

namespace EltaRen.UI.Html
{
    // JS bridge API. Messages from the front-end arrive at their handlers here.
    //
    // Every handler wraps its body in try/catch defensively and reports the
    // error back to the front-end instead of letting it propagate.

    internal partial class BridgeApi : IDisposable
    {
        // Remove a house-added (non-baseline) custom license from the
        // LicenseSettingsStore. Built-in rows are refused; this is the
        // authoritative gate.
        private object HandleRemoveCustomLicense(Dictionary<string, object> msg)
        {
            try
            {
                // A message without a dictionary under "params" is rejected before any store is
                // touched.
                if (!msg.TryGetValue("params", out object p) || !(p is Dictionary<string, object> d))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                // The id must be a non-blank string; a numeric or null id is answered as missing,
                // not passed on to the store.
                if (!d.TryGetValue("id", out object idObj) || !(idObj is string id) || string.IsNullOrWhiteSpace(id))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing license id." };

                // The store's boolean alone decides the reply: true gives ok with a null error,
                // and false always gives the built-in refusal text, whatever made the store return
                // false.
                bool removed = LicenseSettingsStore.RemoveCustom(id);
                return new Dictionary<string, object>
                {
                    ["ok"] = removed,
                    ["error"] = removed ? null : "Built-in licenses can't be removed."
                };
            }
            catch (Exception ex) { Log.Error("BridgeApi.HandleRemoveCustomLicense threw.", ex); return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>
        /// Builds the progression payload from two snapshots, the earned progression and the user
        /// settings, so the front-end can show both the earned rank and the rank it should display.
        /// </summary>
        private static object SerialiseProgression()
        {
            var p = ProgressionStore.Snapshot();
            var s = UserSettingsStore.Snapshot();
            // With progression on, the displayed rank is the earned rank; with it off, the
            // manually chosen one. Example: enabled false, CurrentRankIndex 3, ManualRankIndex 1
            // gives displayedRankIndex 1, while currentRankIndex stays 3.
            int displayedRank = s.ProgressionEnabled ? p.CurrentRankIndex : s.ManualRankIndex;

            // Promotion thresholds are looked up for the earned rank index, not the displayed one,
            // so with progression off they still describe the earned rank's next step.
            int hoursNeeded = EltaRen.Progression.Ranks.HoursToPromote(p.CurrentRankIndex);
            int actionsNeeded = EltaRen.Progression.Ranks.ActionsToPromote(p.CurrentRankIndex);
            // Integer division truncates toward zero: 7199 seconds at the rank reports 1 hour, and
            // anything under 3600 reports 0.
            long hoursAtRank = p.SecondsAtCurrentRank / 3600L;
            int actionsAtRank = p.ActionsAtCurrentRank;

            // Roster with thresholds for the staff page picker.
            var roster = new List<object>();
            // Roster names come from the current department's rank list, while the per-row
            // thresholds are looked up by index alone, so every department uses the same threshold
            // for a given index.
            var ranks = EltaRen.Progression.Ranks.RanksFor(p.Department);
            for (int i = 0; i < ranks.Count; i++)
            {
                roster.Add(new Dictionary<string, object>
                {
                    ["index"] = i,
                    ["name"] = ranks[i],
                    ["hoursToPromote"] = EltaRen.Progression.Ranks.HoursToPromote(i),
                    ["actionsToPromote"] = EltaRen.Progression.Ranks.ActionsToPromote(i)
                });
            }

            var history = new List<object>();
            // Each history entry resolves its rank names with its own Department, so promotions
            // earned under an earlier department keep that department's titles. Timestamps use the
            // "o" round-trip format, an ISO 8601 string that the front-end can parse.
            foreach (var pm in p.PromotionHistory)
            {
                history.Add(new Dictionary<string, object>
                {
                    ["fromRankIndex"] = pm.FromRankIndex,
                    ["toRankIndex"] = pm.ToRankIndex,
                    ["fromRankName"] = EltaRen.Progression.Ranks.RankName(pm.Department, pm.FromRankIndex),
                    ["toRankName"] = EltaRen.Progression.Ranks.RankName(pm.Department, pm.ToRankIndex),
                    ["at"] = pm.At.ToString("o"),
                    ["onDutyHoursAt"] = pm.OnDutyHoursAt,
                    ["actionsAt"] = pm.ActionsAt
                });
            }

            // Both the earned rank (current*) and the shown rank (displayed*) are sent, together
            // with the progressionEnabled flag that decides between them.
            return new Dictionary<string, object>
            {
                ["department"] = p.Department,
                ["departmentDisplayName"] = EltaRen.Progression.Ranks.DisplayName(p.Department),
                ["currentRankIndex"] = p.CurrentRankIndex,
                ["currentRankName"] = EltaRen.Progression.Ranks.RankName(p.Department, p.CurrentRankIndex),
                ["displayedRankIndex"] = displayedRank,
                ["displayedRankName"] = EltaRen.Progression.Ranks.RankName(p.Department, displayedRank),
                ["isMaxRank"] = p.IsMaxRank,
                ["onDutyTotalSeconds"] = p.OnDutyTotalSeconds,
                ["actionsTotal"] = p.ActionsTotal,
                ["secondsAtCurrentRank"] = p.SecondsAtCurrentRank,
                ["actionsAtCurrentRank"] = actionsAtRank,
                ["hoursAtCurrentRank"] = hoursAtRank,
                ["hoursToPromote"] = hoursNeeded,
                ["actionsToPromote"] = actionsNeeded,
                ["rankStartedAt"] = p.RankStartedAt.ToString("o"),
                ["careerStartedAt"] = p.CareerStartedAt.ToString("o"),
                ["roster"] = roster,
                ["history"] = history,
                ["progressionEnabled"] = s.ProgressionEnabled
            };
        }

        /// <summary>
        /// Flattens the saved user settings for the settings page. Fixed option arrays are sent
        /// next to each choice so the front-end can build its pickers, and null strings fall back
        /// to a default ("both", "balanced", "lenient", "current", "high") or to an empty string.
        /// </summary>
        private static object SerialiseSettings()
        {
            // A snapshot is read once, so every field in the reply comes from the same saved
            // state.
            var s = UserSettingsStore.Snapshot();
            return new Dictionary<string, object>
            {
                ["department"] = s.Department,
                ["progressionEnabled"] = s.ProgressionEnabled,
                ["manualRankIndex"] = s.ManualRankIndex,
                ["departments"] = Ranks.AllDepartments,
                ["interactionBackend"] = s.InteractionBackend,
                ["interactionBackends"] = new[] { EltaRen.Integration.InteractionBackend.StopThePed.ToString(),
                                                  EltaRen.Integration.InteractionBackend.PolicingRedefined.ToString(),
                                                  EltaRen.Integration.InteractionBackend.Both.ToString() },
                ["mdtScale"] = s.MdtScale,
                ["mdtOffsetXFraction"] = s.MdtOffsetXFraction,
                ["mdtOffsetYFraction"] = s.MdtOffsetYFraction,
                ["criminalRecordLayout"] = s.CriminalRecordLayout,
                ["criminalRecordLayouts"] = new[] { "classic", "ncic" },
                ["uiFontScale"] = s.UiFontScale,
                ["uiIconScale"] = s.UiIconScale,
                ["uiWindowScale"] = s.UiWindowScale,
                ["tabletAllowScan"] = s.TabletAllowScan,
                ["alprEnabled"] = s.AlprEnabled,
                ["alprBlipFlagged"] = s.AlprBlipFlagged,
                ["alprHitRateMultiplier"] = s.AlprHitRateMultiplier,
                ["trafficStopAssistEnabled"] = s.TrafficStopAssistEnabled,
                ["mugshotExtractionEnabled"] = s.MugshotExtractionEnabled,
                ["autoFillEvidenceWhenEmpty"] = s.AutoFillEvidenceWhenEmpty,
                ["experimentalNpcaiCalloutIntegration"] = s.ExperimentalNpcaiCalloutIntegration,
                // 2026-05-28: radio-coexistence preset triple. Default "both".
                ["llmCalloutCoexistenceMode"] = s.LlmCalloutCoexistenceMode ?? "both",
                // v1.6.21b: render-path quality escape hatch (experimental).
                ["mdtSoftwareRendering"] = s.MdtSoftwareRendering,
                // v1.6.51: reactive pursuit-memory actions (experimental).
                ["experimentalNpcaiPursuitMemory"] = s.ExperimentalNpcaiPursuitMemory,
                ["unitNumber"] = s.UnitNumber ?? "",
                ["setupWizardCompleted"] = s.SetupWizardCompleted,
                // Advanced Court feature flag, surfaced so the Court tab's
                // lock gate reflects the saved setting.
                ["advancedCourtEnabled"] = s.AdvancedCourtEnabled,
                // Optional AI pursuit-criticality knob. Default "balanced".
                ["aiCriticality"] = s.AiCriticality ?? "balanced",
                ["aiCriticalityOptions"] = new[] { "lenient", "balanced", "strict" },
                ["syncPersonalityWithBehavior"] = s.SyncPersonalityWithBehavior,
                // Officer-title vocabulary layer.
                // officerTitleOverride is the raw user override (empty = derive
                // from the department); officerTitleEffective is the resolved
                // string the front-end uses in live copy.
                ["officerTitleOverride"] = s.OfficerTitleOverride ?? "",
                ["officerTitleEffective"] = OfficerTitle.Effective(),
                // Abbreviation of the EFFECTIVE title (override if set, else
                // dept-derived).
                ["officerTitleAbbreviation"] = OfficerTitle.EffectiveAbbreviation(),
                ["officerTitleFromDepartment"] = OfficerTitle.FromDepartment(s.Department),
                ["officerTitleSuggestions"] = OfficerTitle.Suggestions,
                // Motorpool settings: locking tier, spawn location,
                // maintenance, auto-destroy and fleet budget.
                ["motorpoolLockingTier"] = s.MotorpoolLockingTier ?? "lenient",
                ["motorpoolLockingTiers"] = new[] { "strict", "lenient", "off" },
                ["motorpoolSpawnLocation"] = s.MotorpoolSpawnLocation ?? "current",
                ["motorpoolSpawnLocations"] = new[] { "current", "precinct", "fixed" },
                ["motorpoolSpawnX"] = s.MotorpoolSpawnX,
                ["motorpoolSpawnY"] = s.MotorpoolSpawnY,
                ["motorpoolSpawnZ"] = s.MotorpoolSpawnZ,
                ["motorpoolSpawnHeading"] = s.MotorpoolSpawnHeading,
                ["motorpoolAutoMaintenance"] = s.MotorpoolAutoMaintenance,
                ["motorpoolMaintenanceThresholdPct"] = s.MotorpoolMaintenanceThresholdPct,
                ["motorpoolAutoDestroy"] = s.MotorpoolAutoDestroy,
                ["motorpoolFleetBudget"] = s.MotorpoolFleetBudget ?? "high",
                ["motorpoolFleetBudgets"] = new[] { "high", "mid", "low" }
            };
        }

        /// <summary>
        /// Applies a partial settings change in two phases. First every recognised key is parsed
        /// into a local that stays null when the key is absent or has the wrong type. Then a single
        /// Update call writes only the non-null values. Unknown keys are ignored, and keys of the
        /// wrong type are dropped silently without failing the request.
        /// </summary>
        private object HandleUpdateSettings(Dictionary<string, object> msg)
        {
            try
            {
                if (!msg.TryGetValue("params", out object p) || !(p is Dictionary<string, object> d))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };

                // Nullable locals mean "leave unchanged" when null, which lets the front-end send
                // only the fields the user touched.
                bool? newEnabled = null;
                int? newManualRank = null;
                bool? newTabletAllowScan = null;
                bool? newExpCallout = null;
                bool? newExpPursuit = null;
                bool? newMdtSoftRender = null;
                bool? newAdvancedCourt = null;
                bool? newSyncPersonality = null;
                bool? newMpAutoMaint = null;
                bool? newMpAutoDestroy = null;
                bool? newAlprEnabled = null;
                bool? newAlprBlipFlagged = null;
                double? newAlprHitRateMultiplier = null;
                bool? newTrafficStopAssist = null;
                bool? newMugshotEnabled = null;
                bool? newAutoFillEvidence = null;

                // A blank department is treated as absent, so it cannot clear the saved
                // department.
                string newDept = null;
                if (d.TryGetValue("department", out object deptObj) && deptObj is string deptStr && !string.IsNullOrWhiteSpace(deptStr))
                    newDept = deptStr;
                // Only a real JSON boolean is accepted here; a string such as "true" leaves the
                // setting unchanged.
                if (d.TryGetValue("progressionEnabled", out object enObj) && enObj is bool b)
                    newEnabled = b;
                if (d.TryGetValue("manualRankIndex", out object rkObj))
                {
                    // The JSON layer may deliver a number as int, decimal or double, so all three
                    // are accepted. The casts truncate toward zero, so 2.9 becomes rank 2, and any
                    // other type (such as long or string) is ignored.
                    if (rkObj is int i) newManualRank = i;
                    else if (rkObj is decimal dec) newManualRank = (int)dec;
                    else if (rkObj is double dbl) newManualRank = (int)dbl;
                }
                // Any non-blank string is passed through as the backend name as is; it is not
                // matched against the enum names in this method.
                string newBackend = null;
                if (d.TryGetValue("interactionBackend", out object beObj) && beObj is string be && !string.IsNullOrWhiteSpace(be))
                    newBackend = be;
                string newLayout = null;
                if (d.TryGetValue("criminalRecordLayout", out object lyObj) && lyObj is string ly && !string.IsNullOrWhiteSpace(ly))
                    newLayout = ly;

                // MDT scale + drag offsets (v1.2). Numbers arrive as either
                // int (when a literal 0 / 1) or double from JS.
                double? newScale = TryReadDouble(d, "mdtScale");
                // Each offset is read on its own, so a drag that only moves one axis can send just
                // that axis and the other keeps its saved value.
                double? newOffX = TryReadDouble(d, "mdtOffsetXFraction");
                double? newOffY = TryReadDouble(d, "mdtOffsetYFraction");

                // Independent UI text + icon sizing (v1.6).
                double? newFont = TryReadDouble(d, "uiFontScale");
                double? newIcon = TryReadDouble(d, "uiIconScale");
                // v1.6.50: independent MDT window size scale.
                double? newWin = TryReadDouble(d, "uiWindowScale");

                // Tablet scan-autostart flag (v1.6.0).
                if (d.TryGetValue("tabletAllowScan", out object asObj) && asObj is bool asb)
                    newTabletAllowScan = asb;

                // Experimental NPCAI callout integration opt-in (v1.5.28).
                if (d.TryGetValue("experimentalNpcaiCalloutIntegration", out object expObj) && expObj is bool expb)
                    newExpCallout = expb;

                // 2026-05-28: callout-radio coexistence preset. Validated and
                // normalised when applied below.
                string newCoexistMode = null;
                // Blank or odd-cased strings are accepted at this stage; trimming, lower-casing
                // and the allowed-value check happen inside the Update pass.
                if (d.TryGetValue("llmCalloutCoexistenceMode", out object coexObj) && coexObj is string coexStr)
                    newCoexistMode = coexStr;

                // Experimental live NPCAI pursuit memory opt-in (v1.5.30).
                if (d.TryGetValue("experimentalNpcaiPursuitMemory", out object pursuitObj) && pursuitObj is bool pursuitb)
                    newExpPursuit = pursuitb;

                // v1.6.21b: render-path quality escape hatch (experimental).
                if (d.TryGetValue("mdtSoftwareRendering", out object swObj) && swObj is bool swb)
                    newMdtSoftRender = swb;

                // Unit number from the officer card.
                string newUnitNumber = null;
                // Unlike department, an empty or whitespace unit number is accepted; it is trimmed
                // when applied, so sending "  " clears the saved unit number.
                if (d.TryGetValue("unitNumber", out object unObj) && unObj is string unStr)
                    newUnitNumber = unStr;

                // Advanced Court complexity toggle.
                if (d.TryGetValue("advancedCourtEnabled", out object courtObj)
                    && courtObj is bool courtb)
                    newAdvancedCourt = courtb;

                // AI pursuit-criticality knob (lenient/balanced/strict).
                string newCriticality = null;
                // A blank value is treated as absent, and a non-blank value is stored without
                // being checked against the lenient/balanced/strict list.
                if (d.TryGetValue("aiCriticality", out object critObj)
                    && critObj is string critStr
                    && !string.IsNullOrWhiteSpace(critStr))
                    newCriticality = critStr;

                // SyncPersonalityWithBehavior flag (v1.x).
                if (d.TryGetValue("syncPersonalityWithBehavior", out object syncObj)
                    && syncObj is bool syncb)
                    newSyncPersonality = syncb;

                // A separate presence flag is kept because an empty string is meaningful here: it
                // clears the override so the effective title falls back to the department-derived
                // one. The null value alone could not tell "absent" from "cleared".
                string newOfficerTitleOverride = null;
                bool newOfficerTitleOverridePresent = false;
                if (d.TryGetValue("officerTitleOverride", out object titleObj)
                    && titleObj is string titleStr)
                {
                    newOfficerTitleOverride = titleStr;
                    newOfficerTitleOverridePresent = true;
                }

                // Motorpool settings round-trips.
                string newMpLockingTier = TryGetString(d, "motorpoolLockingTier");
                string newMpSpawnLoc = TryGetString(d, "motorpoolSpawnLocation");
                // Spawn coordinates and heading are independent optional numbers, so any subset
                // can be updated without touching the others.
                double? newMpSpawnX = TryReadDouble(d, "motorpoolSpawnX");
                double? newMpSpawnY = TryReadDouble(d, "motorpoolSpawnY");
                double? newMpSpawnZ = TryReadDouble(d, "motorpoolSpawnZ");
                double? newMpHeading = TryReadDouble(d, "motorpoolSpawnHeading");
                if (d.TryGetValue("motorpoolAutoMaintenance", out object mamObj) && mamObj is bool mambv)
                    newMpAutoMaint = mambv;
                double? newMpThreshold = TryReadDouble(d, "motorpoolMaintenanceThresholdPct");
                if (d.TryGetValue("motorpoolAutoDestroy", out object mamdObj) && mamdObj is bool mamdb)
                    newMpAutoDestroy = mamdb;
                string newMpBudget = TryGetString(d, "motorpoolFleetBudget");

                // v1.6.48: ALPR / LPR Engine settings.
                if (d.TryGetValue("alprEnabled", out object alprEnObj) && alprEnObj is bool alprEnBv) newAlprEnabled = alprEnBv;
                if (d.TryGetValue("alprBlipFlagged", out object alprBlipObj) && alprBlipObj is bool alprBlipBv) newAlprBlipFlagged = alprBlipBv;
                if (d.TryGetValue("alprHitRateMultiplier", out object alprRateObj))
                {
                    try { newAlprHitRateMultiplier = Convert.ToDouble(alprRateObj); } catch { }
                }
                if (d.TryGetValue("trafficStopAssistEnabled", out object tsaObj) && tsaObj is bool tsaBv) newTrafficStopAssist = tsaBv;
                if (d.TryGetValue("mugshotExtractionEnabled", out object mugObj) && mugObj is bool mugBv) newMugshotEnabled = mugBv;
                if (d.TryGetValue("autoFillEvidenceWhenEmpty", out object afeObj) && afeObj is bool afeBv) newAutoFillEvidence = afeBv;

                // All changes are written inside one Update delegate, so the store sees a single
                // change set instead of one write per field. Each assignment runs only when the
                // matching local was set.
                UserSettingsStore.Update(s =>
                {
                    if (newDept != null) s.Department = newDept;
                    if (newEnabled.HasValue) s.ProgressionEnabled = newEnabled.Value;
                    if (newManualRank.HasValue) s.ManualRankIndex = newManualRank.Value;
                    if (newBackend != null) s.InteractionBackend = newBackend;
                    if (newLayout != null) s.CriminalRecordLayout = newLayout;
                    if (newScale.HasValue) s.MdtScale = newScale.Value;
                    if (newOffX.HasValue) s.MdtOffsetXFraction = newOffX.Value;
                    if (newOffY.HasValue) s.MdtOffsetYFraction = newOffY.Value;
                    if (newFont.HasValue) s.UiFontScale = newFont.Value;
                    if (newIcon.HasValue) s.UiIconScale = newIcon.Value;
                    if (newWin.HasValue) s.UiWindowScale = newWin.Value;
                    if (newTabletAllowScan.HasValue) s.TabletAllowScan = newTabletAllowScan.Value;
                    if (newExpCallout.HasValue) s.ExperimentalNpcaiCalloutIntegration = newExpCallout.Value;
                    if (newCoexistMode != null)
                    {
                        // The mode is normalised before checking: " LLM_Only " becomes "llm_only"
                        // and is saved. A value outside both, llm_only and vanilla_only is
                        // dropped, and the request still reports ok.
                        string c = newCoexistMode.Trim().ToLowerInvariant();
                        if (c == "both" || c == "llm_only" || c == "vanilla_only")
                            s.LlmCalloutCoexistenceMode = c;
                    }
                    if (newExpPursuit.HasValue) s.ExperimentalNpcaiPursuitMemory = newExpPursuit.Value;
                    if (newMdtSoftRender.HasValue) s.MdtSoftwareRendering = newMdtSoftRender.Value;
                    if (newUnitNumber != null) s.UnitNumber = newUnitNumber.Trim();
                    if (newAdvancedCourt.HasValue) s.AdvancedCourtEnabled = newAdvancedCourt.Value;
                    if (newCriticality != null) s.AiCriticality = newCriticality;
                    if (newSyncPersonality.HasValue) s.SyncPersonalityWithBehavior = newSyncPersonality.Value;
                    // An empty override is stored as an empty string, which is what "derive from
                    // department" means for the serialiser.
                    if (newOfficerTitleOverridePresent) s.OfficerTitleOverride = newOfficerTitleOverride ?? "";
                    if (newMpLockingTier != null) s.MotorpoolLockingTier = newMpLockingTier;
                    if (newMpSpawnLoc != null) s.MotorpoolSpawnLocation = newMpSpawnLoc;
                    if (newMpSpawnX.HasValue) s.MotorpoolSpawnX = newMpSpawnX.Value;
                    if (newMpSpawnY.HasValue) s.MotorpoolSpawnY = newMpSpawnY.Value;
                    if (newMpSpawnZ.HasValue) s.MotorpoolSpawnZ = newMpSpawnZ.Value;
                    if (newMpHeading.HasValue) s.MotorpoolSpawnHeading = newMpHeading.Value;
                    if (newMpAutoMaint.HasValue) s.MotorpoolAutoMaintenance = newMpAutoMaint.Value;
                    if (newMpThreshold.HasValue) s.MotorpoolMaintenanceThresholdPct = newMpThreshold.Value;
                    if (newMpAutoDestroy.HasValue) s.MotorpoolAutoDestroy = newMpAutoDestroy.Value;
                    if (newMpBudget != null) s.MotorpoolFleetBudget = newMpBudget;
                    // v1.6.48: ALPR / LPR Engine settings.
                    if (newAlprEnabled.HasValue) s.AlprEnabled = newAlprEnabled.Value;
                    if (newAlprBlipFlagged.HasValue) s.AlprBlipFlagged = newAlprBlipFlagged.Value;
                    if (newAlprHitRateMultiplier.HasValue) s.AlprHitRateMultiplier = newAlprHitRateMultiplier.Value;
                    if (newTrafficStopAssist.HasValue) s.TrafficStopAssistEnabled = newTrafficStopAssist.Value;
                    if (newMugshotEnabled.HasValue) s.MugshotExtractionEnabled = newMugshotEnabled.Value;
                    if (newAutoFillEvidence.HasValue) s.AutoFillEvidenceWhenEmpty = newAutoFillEvidence.Value;
                });

                // Department follows UserSettings as the source of truth so
                // ProgressionStore doesn't drift.
                if (newDept != null) ProgressionStore.SetDepartment(newDept);

                // If the officer flipped progression OFF, immediately apply the
                // manual rank. If they bumped manual rank while progression is off,
                // apply the new value too. Otherwise leave progression alone.
                if (newEnabled == false || newManualRank.HasValue)
                {
                    // Settings are re-read after the update, so the check uses the saved state,
                    // not only the request. Example: sending only manualRankIndex 2 while the
                    // saved progression is off sets the rank to 2; with progression on, nothing
                    // changes.
                    var snapshotS = UserSettingsStore.Snapshot();
                    if (!snapshotS.ProgressionEnabled)
                        ProgressionStore.SetRankIndex(snapshotS.ManualRankIndex);
                }

                // Only department, enabled flag, manual rank and backend are logged; other fields
                // change without a log line.
                Log.Info("Settings updated: dept=" + (newDept ?? "(unchanged)") +
                         ", enabled=" + (newEnabled?.ToString() ?? "(unchanged)") +
                         ", manualRank=" + (newManualRank?.ToString() ?? "(unchanged)") +
                         ", backend=" + (newBackend ?? "(unchanged)") + ".");
                // ok is true whenever no exception was thrown, even if some fields were ignored as
                // malformed or out of the allowed set.
                return new Dictionary<string, object> { ["ok"] = true };
            }
            catch (Exception ex) { Log.Error("BridgeApi.HandleUpdateSettings threw.", ex); return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message }; }
        }

        // Full UserProfile list (read-only). Active id included so the picker
        // honours the current selection without an extra round-trip.
        private static object SerialiseProfiles()
        {
            // The list and the active profile are read as two separate calls to the store.
            var all = ProfilesStore.All();
            // With no active profile, the reply carries an empty activeProfileId rather than null.
            var active = ProfilesStore.Active;
            return new Dictionary<string, object>
            {
                ["activeProfileId"] = active?.Id ?? "",
                ["profiles"] = all.Select(p => (object)new Dictionary<string, object>
                {
                    // Null text fields become empty strings so the front-end never receives null,
                    // and isDefault is asked of the store for each id.
                    ["id"] = p.Id,
                    ["displayName"] = p.DisplayName ?? "",
                    ["department"] = p.Department ?? "",
                    ["officerName"] = p.OfficerName ?? "",
                    ["unitNumber"] = p.UnitNumber ?? "",
                    ["manualRankIndex"] = p.ManualRankIndex,
                    ["defaultWallpaperId"] = p.DefaultWallpaperId ?? "",
                    ["isDefault"] = ProfilesStore.IsDefaultId(p.Id)
                }).ToList()
            };
        }

        /// <summary>
        /// Switches the active profile; the store's boolean result decides between success and
        /// "Unknown profile id."
        /// </summary>
        private object HandleSetActiveProfile(Dictionary<string, object> msg)
        {
            try
            {
                if (!msg.TryGetValue("params", out object p) || !(p is Dictionary<string, object> d))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                // The "as string" cast turns a non-string id into null, which then gets the same
                // "id required." reply as a missing or blank id.
                string id = d.TryGetValue("id", out object v2) ? v2 as string : null;
                if (string.IsNullOrWhiteSpace(id))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "id required." };
                // A false from SetActive is reported as an unknown id, and on that path nothing
                // else is changed by this handler.
                if (!ProfilesStore.SetActive(id))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Unknown profile id." };
                return new Dictionary<string, object> { ["ok"] = true };
            }
            catch (Exception ex) { Log.Error("BridgeApi.HandleSetActiveProfile threw.", ex); return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>
        /// Creates a profile from an optional display name and department and returns the new
        /// profile's id so the front-end can select it.
        /// </summary>
        private object HandleCreateProfile(Dictionary<string, object> msg)
        {
            try
            {
                if (!msg.TryGetValue("params", out object p) || !(p is Dictionary<string, object> d))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                // Absent or non-string values reach Create as null, and how a missing name or
                // department is filled in is left to the store.
                string name = d.TryGetValue("displayName", out object v2) ? v2 as string : null;
                string deptRaw = d.TryGetValue("department", out object v3) ? v3 as string : null;
                var created = ProfilesStore.Create(name, deptRaw);
                // The reply carries the created id so a follow-up call to set the active profile
                // can use it directly.
                return new Dictionary<string, object> { ["ok"] = true, ["id"] = created.Id };
            }
            catch (Exception ex) { Log.Error("BridgeApi.HandleCreateProfile threw.", ex); return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message }; }
        }
    }
}
