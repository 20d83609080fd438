/*
 * Answers requests from the HTML UI for profile edits and deletes, department overrides,
 * progression and setup-wizard resets, callout triggers and catalogs, pre-generation cache
 * diagnostics, scenario previews and evidence lookups. It also pushes change events back to the
 * page. Most handlers read arguments from a "params" dictionary inside the message, check them,
 * call one store or registry, and return a dictionary with an "ok" flag plus either data or an
 * "error" string. Exceptions are logged and turned into that same error shape, except in evidence
 * lookup, which returns a list. The callout triggers check the experimental setting and LSPDFR's
 * running-callout flag, then start the callout on a GameFiber so the handler returns at once. The
 * LLM trigger may first fill PreGenCache from a background generation task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LSPD_First_Response.Mod.API;
using EltaRen.Callouts;
using EltaRen.Callouts.Llm;
using EltaRen.Core;
using EltaRen.Customization;
using EltaRen.Evidence;
using EltaRen.Integration;
using EltaRen.Progression;
using Rage;

namespace EltaRen.UI.Html {
    internal partial class BridgeApi : IDisposable {

        /// <summary>
        /// Applies a partial edit to one stored profile, identified by params.id. The reply is ok
        /// only when ProfilesStore.Update reports that the id matched.
        /// </summary>
        private object HandleUpdateProfile(Dictionary<string, object> msg) {
            try {
                object paramsObj;
                // A message with no "params" key, or a value that is not a string-keyed
                // dictionary, is rejected before any field is read.
                if (!msg.TryGetValue("params", out paramsObj) ||
                    !(paramsObj is Dictionary<string, object> p)) {
                    return new Dictionary<string, object> {
                        { "ok", false }, { "error", "Missing params." }
                    };
                }
                // The "as string" cast makes a non-string id null, so a numeric id fails the blank
                // check below in the same way as a missing one.
                string id = p.TryGetValue("id", out var idObj) ? idObj as string : null;
                if (string.IsNullOrWhiteSpace(id)) {
                    return new Dictionary<string, object> {
                        { "ok", false }, { "error", "id required." }
                    };
                }

                // Optional fields; only the ones present are applied.
                string newName    = p.TryGetValue("displayName", out var nO) ? nO as string : null;
                // Each field stays null when it is absent or not a string, and null means "leave
                // unchanged". An empty string is still applied, because only null is skipped.
                string newDept    = p.TryGetValue("department",  out var dO) ? dO as string : null;
                string newOfficer = p.TryGetValue("officerName", out var oO) ? oO as string : null;
                string newUnit    = p.TryGetValue("unitNumber",  out var uO) ? uO as string : null;
                string newWall    = p.TryGetValue("defaultWallpaperId", out var wO) ? wO as string : null;

                // manualRankIndex may arrive as int, double, decimal or a
                // string, so coerce defensively. Missing or null leaves the
                // rank unchanged.
                int? newRank = null;
                // The numeric branches are tried in order. For example, 3.6 as a double rounds to
                // 4, and "7" as a string parses to 7. Math.Round uses banker's rounding, so 2.5
                // becomes 2. An unparsable string such as "abc" leaves newRank null and the rank
                // untouched.
                if (p.TryGetValue("manualRankIndex", out var rO) && rO != null) {
                    if      (rO is int ri)     newRank = ri;
                    else if (rO is double rd)  newRank = (int)Math.Round(rd);
                    else if (rO is decimal rd2) newRank = (int)Math.Round(rd2);
                    else if (int.TryParse(rO.ToString(), out int rParsed)) newRank = rParsed;
                }

                // All present fields are written inside one Update callback. A false return,
                // meaning no profile with that id, skips the writes and produces the "Unknown
                // profile id." error.
                bool matched = ProfilesStore.Update(id, prof => {
                    // Name, officer, unit and wallpaper values are trimmed before storing.
                    // Department is stored exactly as sent.
                    if (newName    != null) prof.DisplayName       = newName.Trim();
                    if (newDept    != null) prof.Department        = newDept;
                    if (newOfficer != null) prof.OfficerName       = newOfficer.Trim();
                    if (newUnit    != null) prof.UnitNumber        = newUnit.Trim();
                    if (newWall    != null) prof.DefaultWallpaperId = newWall.Trim();
                    // Clamping happens after coercion. A value of -3 becomes 0, and anything above
                    // Ranks.MaxRankIndex becomes Ranks.MaxRankIndex.
                    if (newRank != null) {
                        // Clamp to the rank ladder range 0..9.
                        prof.ManualRankIndex = Math.Max(0, Math.Min(Ranks.MaxRankIndex, newRank.Value));
                    }
                });

                if (!matched) {
                    return new Dictionary<string, object> {
                        { "ok", false }, { "error", "Unknown profile id." }
                    };
                }

                return new Dictionary<string, object> { { "ok", true } };
            } catch (Exception ex) {
                // The exception message goes back to the UI verbatim as the error text.
                Log.Error("BridgeApi.HandleUpdateProfile threw.", ex);
                return new Dictionary<string, object> {
                    { "ok", false }, { "error", ex.Message }
                };
            }
        }

        /// <summary>
        /// Removes one profile by params.id. The default profile is refused before Delete is
        /// attempted, so it gets its own error message rather than "not found".
        /// </summary>
        private object HandleDeleteProfile(Dictionary<string, object> msg) {
            try {
                object paramsObj;
                if (!msg.TryGetValue("params", out paramsObj) ||
                    !(paramsObj is Dictionary<string, object> p)) {
                    return new Dictionary<string, object> {
                        { "ok", false }, { "error", "Missing params." }
                    };
                }
                string id = p.TryGetValue("id", out var idObj) ? idObj as string : null;
                if (string.IsNullOrWhiteSpace(id)) {
                    return new Dictionary<string, object> {
                        { "ok", false }, { "error", "id required." }
                    };
                }
                // This check must come before Delete. A false from Delete is reported as "Profile
                // not found.", which would hide why the default survived.
                if (ProfilesStore.IsDefaultId(id)) {
                    return new Dictionary<string, object> {
                        { "ok", false }, { "error", "The default profile can't be deleted." }
                    };
                }
                // Delete returning false means nothing was removed, and the UI gets an error
                // instead of ok.
                if (!ProfilesStore.Delete(id)) {
                    return new Dictionary<string, object> {
                        { "ok", false }, { "error", "Profile not found." }
                    };
                }
                return new Dictionary<string, object> { { "ok", true } };
            } catch (Exception ex) {
                Log.Error("BridgeApi.HandleDeleteProfile threw.", ex);
                return new Dictionary<string, object> {
                    { "ok", false }, { "error", ex.Message }
                };
            }
        }

        // ----- Department overrides -----------------------------

        // Serialise the full DepartmentOverridesStore map as a
        // {dept-name → {displayName, ranks, badgeArt}} dictionary.
        private static object SerialiseDepartmentOverrides() {
            // Null fields become "" or an empty list, so the UI always receives strings and an
            // array for every department key, even when an override sets only one field.
            return DepartmentOverridesStore.AllSnapshot().ToDictionary(
                kv => kv.Key,
                kv => (object)new Dictionary<string, object> {
                    { "displayName", kv.Value.DisplayName ?? "" },
                    { "ranks",       kv.Value.Ranks       ?? new List<string>() },
                    { "badgeArt",    kv.Value.BadgeArt    ?? "" }
                });
        }

        /// <summary>
        /// Stores an override of display name, rank titles and badge art for one department named
        /// in params.department. Each call builds a whole new DepartmentOverride from this request,
        /// so any field not sent ends up null in the stored override.
        /// </summary>
        private object HandleSetDepartmentOverride(Dictionary<string, object> msg) {
            try {
                object paramsObj;
                if (!msg.TryGetValue("params", out paramsObj) ||
                    !(paramsObj is Dictionary<string, object> p)) {
                    return new Dictionary<string, object> {
                        { "ok", false }, { "error", "Missing params." }
                    };
                }
                string dept = p.TryGetValue("department", out var dO) ? dO as string : null;
                if (string.IsNullOrWhiteSpace(dept)) {
                    return new Dictionary<string, object> {
                        { "ok", false }, { "error", "department required." }
                    };
                }
                string displayName = p.TryGetValue("displayName", out var nO) ? nO as string : null;
                string badgeArt    = p.TryGetValue("badgeArt",    out var bO) ? bO as string : null;
                List<string> ranks = null;
                // Any enumerable value is accepted for ranks, and each element is stringified. A
                // null element becomes "", so ["Officer", null] stores ["Officer", ""]. A missing
                // or non-enumerable ranks value leaves Ranks null.
                if (p.TryGetValue("ranks", out var rO) && rO is System.Collections.IEnumerable enumR) {
                    ranks = new List<string>();
                    foreach (var item in enumR) ranks.Add((item ?? "").ToString());
                }

                // Blank or whitespace-only display name and badge art are stored as null rather
                // than "", and non-blank values are trimmed.
                var ov = new DepartmentOverride {
                    DisplayName = string.IsNullOrWhiteSpace(displayName) ? null : displayName.Trim(),
                    Ranks       = ranks,
                    BadgeArt    = string.IsNullOrWhiteSpace(badgeArt)    ? null : badgeArt.Trim(),
                };

                // A false from Set is reported with a message directing the user to the separate
                // custom-department editor.
                bool ok = DepartmentOverridesStore.Set(dept, ov);
                if (!ok) {
                    return new Dictionary<string, object> {
                        { "ok", false },
                        { "error", "Department is not a built-in. Edit custom departments via Customization → Departments." }
                    };
                }
                return new Dictionary<string, object> { { "ok", true } };
            } catch (Exception ex) {
                Log.Error("BridgeApi.HandleSetDepartmentOverride threw.", ex);
                return new Dictionary<string, object> {
                    { "ok", false }, { "error", ex.Message }
                };
            }
        }

        /// <summary>
        /// Clears stored progression through ProgressionStore.Reset. It takes no parameters, and a
        /// reply of ok means only that Reset did not throw.
        /// </summary>
        private object HandleResetProgression() {
            try {
                ProgressionStore.Reset();
                return new Dictionary<string, object> { { "ok", true } };
            } catch (Exception ex) {
                Log.Error("BridgeApi.HandleResetProgression threw.", ex);
                return new Dictionary<string, object> {
                    { "ok", false }, { "error", ex.Message }
                };
            }
        }

        /// <summary>
        /// Removes the override for params.department. Reset's outcome is not inspected, so ok is
        /// returned for any non-blank department name as long as Reset does not throw.
        /// </summary>
        private object HandleResetDepartmentOverride(Dictionary<string, object> msg) {
            try {
                object paramsObj;
                if (!msg.TryGetValue("params", out paramsObj) ||
                    !(paramsObj is Dictionary<string, object> p)) {
                    return new Dictionary<string, object> {
                        { "ok", false }, { "error", "Missing params." }
                    };
                }
                string dept = p.TryGetValue("department", out var dO) ? dO as string : null;
                if (string.IsNullOrWhiteSpace(dept)) {
                    return new Dictionary<string, object> {
                        { "ok", false }, { "error", "department required." }
                    };
                }
                DepartmentOverridesStore.Reset(dept);
                return new Dictionary<string, object> { { "ok", true } };
            } catch (Exception ex) {
                Log.Error("BridgeApi.HandleResetDepartmentOverride threw.", ex);
                return new Dictionary<string, object> {
                    { "ok", false }, { "error", ex.Message }
                };
            }
        }

        // Onboarding: completeSetupWizard persists the completed flag,
        // restartSetupWizard clears it so the wizard shows again.

        private object HandleCompleteSetupWizard() {
            try {
                // Both wizard handlers change only this one flag through UserSettingsStore.Update,
                // leaving all other settings as they were.
                UserSettingsStore.Update(s => {
                    s.SetupWizardCompleted = true;
                });
                return new Dictionary<string, object> { { "ok", true } };
            } catch (Exception ex) {
                Log.Error("BridgeApi.HandleCompleteSetupWizard threw.", ex);
                return new Dictionary<string, object> {
                    { "ok", false }, { "error", ex.Message }
                };
            }
        }

        private object HandleRestartSetupWizard() {
            try {
                UserSettingsStore.Update(s => {
                    s.SetupWizardCompleted = false;
                });
                return new Dictionary<string, object> { { "ok", true } };
            } catch (Exception ex) {
                Log.Error("BridgeApi.HandleRestartSetupWizard threw.", ex);
                return new Dictionary<string, object> {
                    { "ok", false }, { "error", ex.Message }
                };
            }
        }

        // Phase 0 — pause-menu-triggered Suspicious Persons Report callout,
        // started through LSPDFR's StartCallout flow. The name passed must
        // match the callout's registered name.
        private object HandleTriggerPhaseZeroCallout() {
            // The snapshot is read once. A null snapshot is treated the same as the experimental
            // integration being switched off.
            try {
                UserSettings snap = UserSettingsStore.Snapshot();
                if (snap == null || !snap.ExperimentalNpcaiCalloutIntegration) {
                    return new Dictionary<string, object> {
                        { "ok", false },
                        { "error", "Experimental NPCAI Callout Integration is off — enable it in Settings first." }
                    };
                }
                bool lspdBusy = false;
                // If the IsCalloutRunning query throws, the empty catch leaves lspdBusy false and
                // the trigger goes ahead.
                try { lspdBusy = Functions.IsCalloutRunning(); } catch { }
                if (lspdBusy) {
                    return new Dictionary<string, object> {
                        { "ok", false },
                        { "error", "Another callout is already running. End it first." }
                    };
                }
                // StartCallout runs on its own fiber so the caller is not
                // held up while the dispatch prompt waits.
                GameFiber.StartNew(delegate {
                    try {
                        Functions.StartCallout("Suspicious Persons Report (Phase 0)");
                        Log.Info("BridgeApi.HandleTriggerPhaseZeroCallout: StartCallout dispatched.");
                    } catch (Exception ex) {
                        Log.Warn("BridgeApi.HandleTriggerPhaseZeroCallout fiber threw — " + ex.Message);
                    }
                });
                return new Dictionary<string, object> { { "ok", true } };
            } catch (Exception ex) {
                Log.Error("BridgeApi.HandleTriggerPhaseZeroCallout threw.", ex);
                return new Dictionary<string, object> {
                    { "ok", false }, { "error", ex.Message }
                };
            }
        }

        // Plugin-side callout catalog. The webview cannot read C# types
        // directly, so it calls listCalloutTemplates to populate the
        // scenario-picker dropdown. Pure projection over the registry.
        private object HandleListCalloutTemplates() {
            // Each template is reduced to six plain fields: id, display name, dispatch category,
            // ped count range and vehicle flag. The reply therefore carries scalar values only,
            // not the template objects.
            try {
                var arr = new List<Dictionary<string, object>>();
                foreach (var t in CalloutTemplateRegistry.All()) {
                    arr.Add(new Dictionary<string, object> {
                        { "id",              t.Id },
                        { "displayName",     t.DisplayName },
                        { "dispatchCategory", t.DispatchCategory },
                        { "minPeds",         t.MinPeds },
                        { "maxPeds",         t.MaxPeds },
                        { "requiresVehicle", t.RequiresVehicle },
                    });
                }
                return new Dictionary<string, object> {
                    { "ok", true },
                    { "templates", arr },
                };
            } catch (Exception ex) {
                Log.Error("BridgeApi.HandleListCalloutTemplates threw.", ex);
                return new Dictionary<string, object> {
                    { "ok", false }, { "error", ex.Message }
                };
            }
        }

        // Snapshot of the active callout-world cast from
        // CalloutCastTracker: each actor with its callout context
        // (scenarioName, role, hiddenTruth, behaviorHint, speechStyle).
        private object HandleGetCalloutCast() {
            try {
                // A null result from the tracker is treated as an empty cast, so the reply still
                // has an empty array and a count of 0.
                List<CalloutCastEntry> trackerList = CalloutCastTracker.SnapshotActive();
                if (trackerList == null) trackerList = new List<CalloutCastEntry>();

                var arr = new List<Dictionary<string, object>>();
                foreach (var e in trackerList) {
                    // Null entries are skipped. "count" is taken from the built array, so it
                    // counts only the entries actually sent.
                    if (e == null) continue;
                    // String fields fall back to "". RegisteredAt uses the round-trip "o" format,
                    // which keeps the full timestamp and its kind information.
                    arr.Add(new Dictionary<string, object> {
                        { "pedHandle",   e.PedHandle },
                        { "calloutId",   e.CalloutId    ?? "" },
                        { "scenarioName",e.ScenarioName ?? "" },
                        { "role",        e.Role         ?? "" },
                        { "hiddenTruth", e.HiddenTruth  ?? "" },
                        { "behaviorHint",e.BehaviorHint ?? "" },
                        { "speechStyle", e.SpeechStyle  ?? "" },
                        { "registeredAt",e.RegisteredAt.ToString("o") },
                    });
                }

                return new Dictionary<string, object> {
                    { "ok",    true },
                    { "cast",  arr },
                    { "count", arr.Count },
                };
            } catch (Exception ex) {
                Log.Error("BridgeApi.HandleGetCalloutCast threw.", ex);
                return new Dictionary<string, object> {
                    { "ok", false }, { "error", ex.Message }
                };
            }
        }

        // Read-only snapshot of the pre-gen prefetch scheduler + cache.
        // Returns the same shape as PreGenCache.Stats with lastAttempt /
        // lastSuccess / lastPush ages converted to seconds-since-now (or
        // -1 when the timestamp is unset).
        private object HandleGetPreGenStats() {
            try {
                // Cache figures come from one PreGenCache.Stats call, while the scheduler fields
                // are read live afterwards, so the two groups are not taken at exactly the same
                // moment.
                PreGenCache.StatsSnapshot stats = PreGenCache.Stats();
                // Each age runs through AgeSeconds. A timestamp set 30 seconds ago gives about
                // 30.0, and an unset one (0) gives -1.
                double attemptAge = AgeSeconds(PreGenScheduler.LastAttemptUtcTicks);
                double successAge = AgeSeconds(PreGenScheduler.LastSuccessUtcTicks);
                double pushAge    = AgeSeconds(stats.LastPushUtcTicks);
                return new Dictionary<string, object> {
                    { "ok",                  true },
                    { "total",               stats.Total },
                    { "capacity",            stats.Capacity },
                    { "byTemplate",          stats.ByTemplate },
                    { "schedulerRunning",    PreGenScheduler.IsRunning },
                    { "inFlight",            PreGenScheduler.InFlightCount },
                    { "consecutiveFailures", PreGenScheduler.ConsecutiveFailures },
                    { "lastErrorMessage",    PreGenScheduler.LastErrorMessage },
                    { "lastAttemptAgeSec",   attemptAge },
                    { "lastSuccessAgeSec",   successAge },
                    { "lastPushAgeSec",      pushAge },
                    { "lastSkipReason",      PreGenScheduler.LastSkipReason },
                    { "lastLocationKind",    PreGenScheduler.LastContextLocationKind },
                    { "lastTimeOfDay",       PreGenScheduler.LastContextTimeOfDay },
                    { "lastZone",            PreGenScheduler.LastContextZone },
                };
            } catch (Exception ex) {
                Log.Error("BridgeApi.HandleGetPreGenStats threw.", ex);
                return new Dictionary<string, object> {
                    { "ok", false }, { "error", ex.Message }
                };
            }
        }

        // Empty the pregen cache and report how many entries were dropped.
        private object HandleDrainPreGenCache() {
            try {
                // Drain returns the number of entries removed, and that number is passed straight
                // back to the UI as "drained".
                int drained = PreGenCache.Drain();
                return new Dictionary<string, object> {
                    { "ok", true },
                    { "drained", drained },
                };
            } catch (Exception ex) {
                Log.Error("BridgeApi.HandleDrainPreGenCache threw.", ex);
                return new Dictionary<string, object> {
                    { "ok", false }, { "error", ex.Message }
                };
            }
        }

        // Pause-menu-triggered dispatch of "Dispatch Call (LLM)".
        //
        // Two paths depending on cache state:
        //
        //   A) Cache has entries: StartCallout right away.
        //
        //   B) Cache empty: generate a scenario in the background first,
        //      wait up to 12 s for the cache to fill, THEN StartCallout so
        //      the callout picks up the freshly-pushed entry. The wait
        //      runs on a fiber, so the handler returns immediately.
        private object HandleTriggerLlmCallout(Dictionary<string, object> msg) {
            try {
                UserSettings snap = UserSettingsStore.Snapshot();
                if (snap == null || !snap.ExperimentalNpcaiCalloutIntegration) {
                    return new Dictionary<string, object> {
                        { "ok", false },
                        { "error", "Experimental NPCAI Callout Integration is off — enable it in Settings first." }
                    };
                }
                // A failed running-callout query counts as not busy, the same as in the Phase 0
                // trigger.
                bool lspdBusy = false;
                try { lspdBusy = Functions.IsCalloutRunning(); } catch { }
                if (lspdBusy) {
                    return new Dictionary<string, object> {
                        { "ok", false },
                        { "error", "Another callout is already running. End it first." }
                    };
                }
                // StartCallout selects the callout by this name, so it has to match the name the
                // LLM callout is registered under.
                string calloutName = "Dispatch Call (LLM)";
                GameFiber.StartNew(delegate {
                    try {
                        // The cache is checked on the fiber, not when the request arrives, so an
                        // entry pushed in between leads straight to path A.
                        if (PreGenCache.Count == 0) {
                            // B: cache cold — pregen-first. Keep the pause
                            // menu responsive by doing the wait on a fiber
                            // instead of inside the menu callback.
                            //
                            // Compute the full ScenarioContext here so the
                            // background task only does generation.
                            Log.Info("BridgeApi.HandleTriggerLlmCallout: cache cold — generating before StartCallout.");

                            // Build context on the FIBER thread.
                            List<CalloutHistoryEntry> historySnap
                                = CalloutHistoryStore.Snapshot();
                            // Null entries and empty names are dropped, and then the first five
                            // remaining history names are kept, in the order the snapshot returns
                            // them.
                            List<string> recentCallouts = historySnap?.Select(e => e?.Name)
                                .Where(s => !string.IsNullOrEmpty(s))
                                .Take(5)
                                .ToList() ?? new List<string>();

                            List<string> cachedTypes
                                = PreGenCache.RecentGeneratedTypes();
                            // Cached types come first, and history names are appended only if not
                            // already present. For example, cached [A, B] and recent [B, C] give
                            // [A, B, C]. Duplicates already inside cachedTypes are kept.
                            List<string> mergedTypes = new List<string>();
                            mergedTypes.AddRange(cachedTypes);
                            foreach (string n in recentCallouts) {
                                if (!mergedTypes.Contains(n)) mergedTypes.Add(n);
                            }

                            // Capture runs on the game fiber before the background task starts.
                            // The task therefore only receives a finished context and calls the
                            // generator.
                            var context = ScenarioContextSnapshot
                                .Capture(mergedTypes);

                            // Background task: generate and push.
                            System.Threading.Tasks.Task.Run(delegate {
                                try {
                                    // The template argument is null, which leaves the choice of
                                    // scenario type to TryGenerate. A null plan pushes nothing,
                                    // and the fiber then waits out the full timeout.
                                    ScenarioPlan plan = ScenarioGenerator.TryGenerate(
                                        null,
                                        context);
                                    if (plan != null) {
                                        PreGenCache.Push(plan);
                                    }
                                }
                                catch (Exception ex) {
                                    Log.Warn("BridgeApi.HandleTriggerLlmCallout: bg gen threw — " + ex.Message);
                                }
                            });
                            int waited;
                            // The loop polls every 200 ms and stops as soon as the cache holds
                            // anything. That can include an entry pushed by some other source,
                            // such as the scheduler. At most 60 sleeps happen (12000 / 200),
                            // giving roughly the 12-second limit.
                            for (waited = 0; PreGenCache.Count == 0 && waited < 12000; waited += 200) {
                                GameFiber.Sleep(200);
                            }
                            // On timeout the background task is not cancelled. If it finishes
                            // later, its plan still lands in the cache and is available to the
                            // next trigger.
                            if (PreGenCache.Count == 0) {
                                Log.Warn("BridgeApi.HandleTriggerLlmCallout: gen timed out after 12s — aborting StartCallout.");
                                try {
                                    // The notification is best-effort. A failure to show it is
                                    // swallowed, so the fiber still ends quietly.
                                    Rage.Game.DisplayNotification(
                                        "~b~EltaRen~s~~n~Could not generate a callout — try again.");
                                } catch { }
                                // This return leaves only the fiber delegate. The handler itself
                                // has already replied ok to the UI.
                                return;
                            }
                        }
                        // A (after gen if needed): cache is populated, fire
                        // StartCallout.
                        Functions.StartCallout(calloutName);
                        // This line is reached either directly on a warm cache or after a
                        // successful wait. It is logged as dispatched, not as started.
                        Log.Info("BridgeApi.HandleTriggerLlmCallout: StartCallout('" + calloutName + "') dispatched.");
                    }
                    catch (Exception ex) {
                        Log.Warn("BridgeApi.HandleTriggerLlmCallout fiber threw — " + ex.Message);
                    }
                });
                return new Dictionary<string, object> { { "ok", true } };
            } catch (Exception ex) {
                Log.Error("BridgeApi.HandleTriggerLlmCallout threw.", ex);
                return new Dictionary<string, object> {
                    { "ok", false }, { "error", ex.Message }
                };
            }
        }

        // Returns -1 (sentinel meaning "never") when ticks <= 0.
        private static double AgeSeconds(long utcTicks) {
            // Zero or negative ticks mean the timestamp was never set. A tick value later than now
            // would give a negative age rather than -1.
            if (utcTicks <= 0) return -1.0;
            DateTime then = new DateTime(utcTicks, DateTimeKind.Utc);
            return (DateTime.UtcNow - then).TotalSeconds;
        }

        // Generate a scenario plan from the in-game LLM and return it for
        // rendering in the scenario planner panel.
        //
        // Generation runs on a background task and this handler blocks
        // until it finishes, so the panel receives the finished plan.
        private object HandleGenerateScenarioPreview(Dictionary<string, object> msg) {
            try {
                UserSettings snap = UserSettingsStore.Snapshot();
                if (snap == null || !snap.ExperimentalNpcaiCalloutIntegration) {
                    return new Dictionary<string, object> {
                        { "ok", false },
                        { "error", "Experimental NPCAI Callout Integration is off — enable it in Settings first." }
                    };
                }

                object paramsObj;
                // This handler also guards against a null message before looking up params.
                if (msg == null || !msg.TryGetValue("params", out paramsObj) ||
                    !(paramsObj is Dictionary<string, object> p)) {
                    return new Dictionary<string, object> {
                        { "ok", false }, { "error", "Missing params." }
                    };
                }
                string templateId = p.TryGetValue("templateId", out var tObj) ? tObj as string : null;
                if (string.IsNullOrWhiteSpace(templateId)) {
                    return new Dictionary<string, object> {
                        { "ok", false }, { "error", "templateId required." }
                    };
                }

                // The id must resolve to a registered template. Unlike the LLM trigger, generation
                // here always targets one named template.
                CalloutTemplate template = CalloutTemplateRegistry.FindById(templateId);
                if (template == null) {
                    return new Dictionary<string, object> {
                        { "ok", false }, { "error", "Unknown templateId '" + templateId + "'." }
                    };
                }

                // Capture context inline. Empty default keeps the
                // generator usable if the snapshot throws.
                ScenarioContext context = null;
                try {
                    // Only the first five history names are passed to Capture, not merged with
                    // PreGenCache's recent types as in the LLM trigger.
                    List<CalloutHistoryEntry> historySnap = CalloutHistoryStore.Snapshot();
                    List<string> recentCallouts = historySnap?.Select(e => e?.Name)
                        .Where(s => !string.IsNullOrEmpty(s))
                        .Take(5)
                        .ToList() ?? new List<string>();
                    context = ScenarioContextSnapshot.Capture(recentCallouts);
                } catch (Exception ctxEx) {
                    Log.Warn("HandleGenerateScenarioPreview: context capture threw — using empty defaults: " + ctxEx.Message);
                    // A blank ScenarioContext replaces a failed capture, so the generator always
                    // receives a non-null context.
                    context = new ScenarioContext();
                }

                ScenarioPlan plan = null;
                // Wait blocks the calling thread until generation completes, with no timeout. The
                // generator's exceptions are caught and logged inside the task, so Wait returns
                // normally and the failure shows up only as a null plan.
                System.Threading.Tasks.Task.Run(delegate {
                    try {
                        plan = ScenarioGenerator.TryGenerate(template, context);
                    }
                    catch (Exception ex) {
                        Log.Warn("ScenarioGenerator.TryGenerate threw — " + ex.Message);
                    }
                }).Wait();

                // A null plan covers both a generator that returned null and one that threw. In
                // either case the UI gets the same error message.
                if (plan == null) {
                    return new Dictionary<string, object> {
                        { "ok", false },
                        { "error", "Generator returned null — see llm-scenario-cost.log for the reason." }
                    };
                }

                // The ScenarioPlan object is placed in the reply as it is, and turning it into
                // something the page can read is left to whatever sends the reply.
                return new Dictionary<string, object> {
                    { "ok", true },
                    { "plan", plan },
                };
            } catch (Exception ex) {
                Log.Error("BridgeApi.HandleGenerateScenarioPreview threw.", ex);
                return new Dictionary<string, object> {
                    { "ok", false }, { "error", ex.Message }
                };
            }
        }

        /// <summary>
        /// This handler, like OnEvidenceChanged below, can run on any thread. It queues the send
        /// onto the UI dispatcher with BeginInvoke, so the handler does not wait for delivery.
        /// </summary>
        private void OnExtraditionUnitsChanged() {
            try {
                _uiDispatcher.BeginInvoke((Action)delegate {
                    // The event carries a null payload. The inner catch logs send failures on the
                    // dispatcher, while the outer catch covers failures to queue the work.
                    try { SendEvent("extraditionUnitsUpdated", null); } catch (Exception ex) { Log.Error("BridgeApi.PushExtraditionUnits failed.", ex); }
                });
            } catch (Exception ex) {
                Log.Error("BridgeApi.OnExtraditionUnitsChanged marshal failed.", ex);
            }
        }

        // ---------- Evidence change push ----------

        private void OnEvidenceChanged() {
            try {
                _uiDispatcher.BeginInvoke((Action)delegate {
                    // The same two-layer pattern as the extradition push: the inner catch handles
                    // SendEvent errors on the UI thread, and the outer catch handles BeginInvoke
                    // failures.
                    try { SendEvent("evidenceUpdated", null); } catch (Exception ex) { Log.Error("BridgeApi.PushEvidence failed.", ex); }
                });
            } catch (Exception ex) {
                Log.Error("BridgeApi.OnEvidenceChanged marshal failed.", ex);
            }
        }

        // Shape one EvidenceItem as the dictionary the JS list expects.
        private static object SerialiseEvidenceItem(EltaRen.Evidence.EvidenceItem e) {
            // Null string fields become "" and FoundAt uses the round-trip "o" format, so every
            // item has the same field types in the JS list.
            return new Dictionary<string, object> {
                { "id",        e.Id },
                { "pedId",     e.PedId ?? "" },
                { "itemName",  e.ItemName ?? "" },
                { "category",  e.Category ?? "" },
                { "quantity",  e.Quantity ?? "" },
                { "source",    e.Source ?? "" },
                { "foundAt",   e.FoundAt.ToString("o") },
                { "notes",     e.Notes ?? "" }
            };
        }

        // Read the full evidence list scoped to one subject.
        private object HandleGetEvidence(Dictionary<string, object> msg) {
            // Unlike the other handlers, this one returns a bare list with no ok flag. Missing
            // params, a blank pedId, no matches and exceptions all produce an empty list.
            try {
                string pedId = null;
                object paramsObj;
                if (msg.TryGetValue("params", out paramsObj) &&
                    paramsObj is Dictionary<string, object> p) {
                    pedId = p.TryGetValue("pedId", out var pObj) ? pObj as string : null;
                }
                if (string.IsNullOrWhiteSpace(pedId)) {
                    // Empty pedId here is almost always a UI bug, so log it
                    // at WARN instead of silently returning nothing.
                    Log.Warn(
                        "HandleGetEvidence: called with empty pedId — returning " +
                        "empty list. UI bug: ArrestForm probably has subject.id " +
                        "unset.");
                    return new List<object>();
                }
                List<EvidenceItem> items = EvidenceStore.ForPed(pedId);
                int totalCount;
                // The total is read only for the diagnostic log. If reading it throws, -1 is
                // logged instead of failing the request.
                try { totalCount = EvidenceStore.Count; }
                catch { totalCount = -1; }
                // A null result from ForPed is treated as zero items. The log then compares
                // against the store total so the zero can be diagnosed.
                if (items == null || items.Count == 0) {
                    Log.Info(
                        "HandleGetEvidence: pedId='" + pedId + "' returned 0 items " +
                        $"(EvidenceStore total={totalCount}). If total>0 but this " +
                        "returned 0, the UI is requesting under a different pedId " +
                        "than the search pipeline stored under — check ArrestForm " +
                        "subject.id.");
                } else {
                    Log.Info($"HandleGetEvidence: pedId='{pedId}' returned {items.Count} item(s).");
                }
                // Each item is mapped through SerialiseEvidenceItem, in the order ForPed returned
                // them.
                return items.Select(SerialiseEvidenceItem).ToList();
            } catch (Exception ex) {
                Log.Error("HandleGetEvidence threw.", ex);
                // Errors are logged but the UI receives the same empty list as for a subject with
                // no evidence.
                return new List<object>();
            }
        }

    }
}
