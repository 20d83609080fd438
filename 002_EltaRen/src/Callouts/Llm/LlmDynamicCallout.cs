using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using EltaRen.Callouts.Llm.Spawning;
using EltaRen.Core;
using Rage;
using static Rage.Native.NativeFunction;

namespace EltaRen.Callouts.Llm
{
    [CalloutInfo("Dispatch Call (LLM)", CalloutProbability.Medium)]
    internal sealed class LlmDynamicCallout : Callout
    {
        private ScenarioPlan _plan;
        private string _calloutId;
        private WorldBuildResult _world;
        private Vector3 _spawnPoint;
        private Blip _areaBlip;
        private bool _sceneReached;
        /// <summary>Tracks whether the idle moving vehicle has yielded
        /// to the player's emergency lights. Once true, we stop trying.</summary>
        private bool _pulloverYielded;
        /// <summary>Periodic check for the "smoke should disappear when
        /// fire goes out" rule. Throttled to every 2 s inside Process().</summary>
        private DateTime _lastSmokeFireCheck = DateTime.MinValue;

        public override bool OnBeforeCalloutDisplayed()
        {
            try
            {
                UserSettings settings = UserSettingsStore.Snapshot();
                if (settings == null) return false;

                // A null setting counts as "vanilla_only", so LLM callouts stay off unless a mode
                // is set explicitly. Comparison is trimmed and ignores case.
                string coexistMode = (settings.LlmCalloutCoexistenceMode ?? "vanilla_only").Trim().ToLowerInvariant();
                if (coexistMode == "vanilla_only") return false;

                if (!Secrets.IsConfigured) return false;

                // Cache-first: the cached plan already ships a category +
                // location, so we trust the plan's location_category here.
                // A miss is quick — we decline this offer and kick off a
                // background gen so the next offer has a cached scenario.
                _plan = PreGenCache.TryTake(null);
                // TryTake removes the plan from the cache. A declined offer later in this method
                // still consumes that cached plan.
                if (_plan == null)
                {
                    Log.Info("LlmDynamicCallout: cache miss — kicking off background gen, declining this offer.");
                    KickoffBackgroundGen();
                    return false;
                }

                _spawnPoint = PickSpawnPoint();
                // Vector3.Zero means no spawn point was found, whether from the curated path or
                // the generic finder, so the offer is declined.
                if (_spawnPoint == Vector3.Zero) return false;

                CalloutMessage = string.IsNullOrWhiteSpace(_plan.scenario_display_name)
                    ? string.IsNullOrWhiteSpace(_plan.scenario_summary) ? "Dispatch Call" : _plan.scenario_summary
                    : _plan.scenario_display_name;
                CalloutPosition = _spawnPoint;
                CalloutAdvisory = _plan.dispatch_text ?? "";

                // Prevents the offer when the player is already within 8 m of the spawn point.
                AddMinimumDistanceCheck(8f, _spawnPoint);
                ShowCalloutAreaBlipBeforeAccepting(_spawnPoint, 40f);

                if (!string.IsNullOrWhiteSpace(_plan.dispatch_audio_tag))
                {
                    try
                    {
                        Functions.PlayScannerAudioUsingPosition(_plan.dispatch_audio_tag, _spawnPoint);
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("LlmDynamicCallout: scanner audio threw — " + ex.Message);
                    }
                }

                Log.Info("LlmDynamicCallout: offered. scenario_type='" + _plan.scenario_type
                    + "', " + $"scene_shape='{_plan.scene_shape}', peds={_plan.peds?.Count ?? 0}, "
                    + $"vehicles={_plan.vehicles?.Count ?? 0}.");
                return base.OnBeforeCalloutDisplayed();
            }
            catch (Exception ex)
            {
                Log.Warn("LlmDynamicCallout.OnBeforeCalloutDisplayed threw — " + ex.Message);
                return false;
            }
        }

        public override bool OnCalloutAccepted()
        {
            try
            {
                // Guards against acceptance when no plan was taken during the offer stage, for
                // example after an earlier exception.
                if (_plan == null) return false;

                _calloutId = Guid.NewGuid().ToString("N");
                _world = WorldBuilder.Spawn(_plan, _spawnPoint, _calloutId);
                // Returning false from acceptance makes LSPDFR abort the callout. Nothing is
                // cleaned up here, because nothing spawned.
                if (!_world.AnythingSpawned)
                {
                    Log.Warn("LlmDynamicCallout: WorldBuilder spawned nothing — aborting.");
                    return false;
                }

                _areaBlip = new Blip(_spawnPoint, 40f)
                {
                    Color = System.Drawing.Color.Yellow,
                    Alpha = 0.4f
                };

                // Set GTA's native GPS waypoint at the spawn. SET_NEW_WAYPOINT
                // only accepts X/Y (it snaps waypoint height to ground
                // automatically).
                try
                {
                    Natives.SET_NEW_WAYPOINT(_spawnPoint.X, _spawnPoint.Y);
                }
                catch (Exception ex)
                {
                    Log.Warn("LlmDynamicCallout: SET_NEW_WAYPOINT threw — " + ex.Message);
                }

                // Attach a visible blip directly to the moving suspect
                // vehicle. Game's standard "SUSPECT VEHICLE" blip color (red,
                // sprite 225 = SPRITE_CAR) so the player can pick it out and
                // chase. Only for moving-scene plans, since static
                // scenes already advertise their position via the area blip.
                if (_world.Vehicles.Count > 0 && _plan != null
                    && IsMovingScenePlan(_plan))
                {
                    try
                    {
                        // By convention Vehicles[0] is the focal or suspect vehicle.
                        // TickPulloverYield relies on the same index.
                        Vehicle suspect = _world.Vehicles[0];
                        if (suspect != null && suspect.Exists())
                        {
                            Blip suspectBlip = suspect.AttachBlip();
                            suspectBlip.Color = System.Drawing.Color.Red;
                            suspectBlip.Scale = 1f;
                            // Each cosmetic native sits in its own try so that one failure does
                            // not skip the others or the registration below.
                            try { Natives.SET_BLIP_SPRITE(suspectBlip, 225); } catch { }
                            try { Natives.SET_BLIP_AS_FRIENDLY(suspectBlip, false); } catch { }
                            try
                            {
                                Natives.BEGIN_TEXT_COMMAND_SET_BLIP_NAME("STRING");
                                Natives.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME("SUSPECT VEHICLE");
                                Natives.END_TEXT_COMMAND_SET_BLIP_NAME(suspectBlip);
                            }
                            catch { }
                            // The blip goes into _world.Blips, so the world cleanup owns its
                            // removal rather than this class.
                            _world.Blips.Add(suspectBlip);
                            Log.Info("LlmDynamicCallout: attached moving-vehicle blip.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("LlmDynamicCallout: vehicle blip attach threw — " + ex.Message);
                    }
                }

                Log.Info("LlmDynamicCallout: accepted. calloutId=" + _calloutId + ", "
                    + $"peds={_world.Peds.Count}, vehicles={_world.Vehicles.Count}.");
                return base.OnCalloutAccepted();
            }
            catch (Exception ex)
            {
                Log.Warn("LlmDynamicCallout.OnCalloutAccepted threw — " + ex.Message);
                return false;
            }
        }

        private static void KickoffBackgroundGen()
        {
            // Snapshot the recent callout state on the main Rage thread
            // (cheap), then do the LLM call inside a background Task.Run — the
            // main fiber must never block on an HTTP round trip. No-op if the
            // cache is full.
            if (PreGenCache.Count >= PreGenCache.Capacity) return;

            ScenarioContext ctx;
            try
            {
                List<string> recentNames = CalloutHistoryStore.Snapshot()?
                    .Select(e => e?.Name)
                    .Where(s => !string.IsNullOrEmpty(s))
                    .Take(5)
                    .ToList() ?? new List<string>();

                // Also seed the LLM with the recently generated
                // scenario_types from the cache. Without this signal the LLM
                // happily regenerates the same category from call to call.
                List<string> cachedRecent = PreGenCache.RecentGeneratedTypes();
                // Cached scenario types come first, then up to 5 recent callout names not already
                // present. The duplicate check is case-sensitive.
                var mergedRecent = new List<string>();
                mergedRecent.AddRange(cachedRecent);
                foreach (string n in recentNames)
                {
                    if (!mergedRecent.Contains(n)) mergedRecent.Add(n);
                }

                ctx = ScenarioContextSnapshot.Capture(mergedRecent);
            }
            catch (Exception ex)
            {
                Log.Warn("LlmDynamicCallout.KickoffBackgroundGen: context capture threw — " + ex.Message);
                return;
            }

            // The context is captured before this point on the game thread, and only the LLM round
            // trip runs on the thread pool. Nothing here touches game natives off the main fiber,
            // and the task is not awaited.
            Task.Run(() =>
            {
                try
                {
                    ScenarioPlan plan = ScenarioGenerator.TryGenerate(null, ctx);
                    if (plan != null) PreGenCache.Push(plan);
                }
                catch (Exception ex)
                {
                    Log.Warn("LlmDynamicCallout.KickoffBackgroundGen: gen threw — " + ex.Message);
                }
            });
        }

        private Vector3 PickSpawnPoint()
        {
            // If the LLM nominated a curated location_category AND we
            // have pack coords for it near the player, use those coordinates
            // first. Falls back to the generic road/ped finder if the pack
            // lookup misses or the candidate position fails the safety nets.
            try
            {
                Ped player = Game.LocalPlayer?.Character;
                if (player != null && player.Exists() && !string.IsNullOrWhiteSpace(_plan?.location_category))
                {
                    // Policy snap. Runs unconditionally over the
                    // scenario_type. The LLM may have shipped a
                    // trespass/break-in plan with a public location_category
                    // like "downtown_ls". Coerce to a nearby private property
                    // instead.
                    CoerceLocationCategoryForScenario(_plan, player.Position);

                    Vector3 curatedHint = LocationPackStore.FindNearby(_plan.location_category, player.Position, 1500f);
                    if (curatedHint != Vector3.Zero)
                    {
                        // Push the hint away from any road centerline first so
                        // the snap-after-push never lands back on tarmac.
                        curatedHint = PushOffRoad(curatedHint);
                        Vector3 sane = TryMakeSpawnable(curatedHint);
                        if (sane != Vector3.Zero)
                        {
                            Vector3 result = PushOffRoad(sane);
                            Log.Info("LlmDynamicCallout: using curated '" + _plan.location_category + "' "
                                + $"spawn — raw=({curatedHint.X:F1},{curatedHint.Y:F1},{curatedHint.Z:F1}) "
                                + $"snapped=({sane.X:F1},{sane.Y:F1},{sane.Z:F1}) "
                                + $"final=({result.X:F1},{result.Y:F1},{result.Z:F1}) "
                                + $"distFromPlayer={Vector3.Distance(result, player.Position):F0}m.");
                            return result;
                        }
                        Log.Warn("LlmDynamicCallout: curated '" + _plan.location_category + "' coord "
                            + $"({curatedHint.X:F1},{curatedHint.Y:F1},{curatedHint.Z:F1}) didn't validate as "
                            + "a pedestrian-safe point — falling back to generic finder.");
                    }
                    else
                    {
                        Log.Warn("LlmDynamicCallout: location_category='" + _plan.location_category
                            + "' had no in-range coord — falling back to generic finder.");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("LlmDynamicCallout.PickSpawnPoint: curated lookup threw — " + ex.Message);
            }

            Vector3 sanePoint = SpawnLocationFinder.FindPedestrianSpawn();
            // Same road-push treatment for the generic finder path —
            // GET_SAFE_COORD_FOR_PED sometimes returns coords right on the
            // road centerline.
            if (sanePoint != Vector3.Zero) sanePoint = PushOffRoad(sanePoint);
            return sanePoint;
        }

        /// <summary>
        /// Override LLM-chosen location_category to a private-property
        /// category when scenario_type indicates a trespass / break-in /
        /// prowler class. Public streets are NEVER the right answer for
        /// trespass dispatches.
        /// Picks the first PP category with nearby coords; otherwise leaves
        /// the LLM's category alone (logs a warning).
        /// </summary>
        private static void CoerceLocationCategoryForScenario(ScenarioPlan plan, Vector3 playerPos)
        {
            if (plan == null) return;

            string scenarioType = (plan.scenario_type ?? "").ToLowerInvariant();
            string chosenCategory = (plan.location_category ?? "").ToLowerInvariant();

            // These are substring matches on the lowercased type. For example, "alarm" also
            // matches any type containing that word, such as "car_alarm".
            bool isTrespassClass =
                scenarioType.Contains("trespass")        ||
                scenarioType.Contains("burglary")        ||
                scenarioType.Contains("breaking_and_entering") ||
                scenarioType.Contains("break_in")        ||
                scenarioType.Contains("breakin")         ||
                scenarioType.Contains("prowler")         ||
                scenarioType.Contains("prowling")        ||
                scenarioType.Contains("shoplift")        ||
                scenarioType.Contains("retail_theft")    ||
                scenarioType.Contains("unauthorized_entry") ||
                scenarioType.Contains("loitering_at_business") ||
                scenarioType.Contains("vandalism_at")    ||
                scenarioType.Contains("alarm");

            if (!isTrespassClass) return;

            // Already a private property category → trust it.
            foreach (string pp in PrivatePropertyCategories)
            {
                // Any private-property category already chosen is kept as is. The match ignores
                // case, and an empty or null category never matches, so it falls through to the
                // substitution.
                if (string.Equals(chosenCategory, pp, StringComparison.OrdinalIgnoreCase)) return;
            }

            // Pick the first private-property category with nearby pack coords.
            IReadOnlyList<string> nearby = LocationPackStore.CategoriesNear(playerPos, 1500f);
            // With no pack categories within 1500 m, coercion is skipped silently and the original
            // category stays.
            if (nearby == null || nearby.Count == 0) return;
            var nearbySet = new HashSet<string>(nearby, StringComparer.OrdinalIgnoreCase);
            // Order of PrivatePropertyCategories sets priority: the first listed category that has
            // coords nearby wins, so reordering the array changes which property type is chosen.
            foreach (string pp in PrivatePropertyCategories)
            {
                if (nearbySet.Contains(pp))
                {
                    Log.Info("LlmDynamicCallout: coerced location_category '" + plan.location_category
                        + "' → '" + pp + "' for trespass-class scenario_type='" + plan.scenario_type + "' (P23 location policy).");
                    plan.location_category = pp;
                    return;
                }
            }
            Log.Warn("LlmDynamicCallout: scenario_type='" + plan.scenario_type
                + "' wanted private property but no PP category had nearby coords. "
                + "Keeping LLM's '" + plan.location_category + "'.");
        }

        // Snaps a hint to a ped-safe coord so the curated-pack path keeps
        // safety nets even though it bypasses SpawnLocationFinder.
        private static Vector3 TryMakeSpawnable(Vector3 hint)
        {
            try
            {
                Vector3 safe;
                // The x_-prefixed native is tried first and any exception is swallowed. The
                // plain-named native is then tried with the same arguments, so either binding can
                // succeed.
                bool got = Natives.x_GET_SAFE_COORD_FOR_PED<bool>(hint.X, hint.Y, hint.Z, true, out safe, 16);
                if (got && PassesSanity(hint, safe))
                {
                    return safe;
                }
            }
            catch { /* fall through */ }

            try
            {
                Vector3 safe;
                bool got = Natives.GET_SAFE_COORD_FOR_PED<bool>(hint.X, hint.Y, hint.Z, true, out safe, 16);
                if (got && PassesSanity(hint, safe))
                {
                    return safe;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("LlmDynamicCallout.TryMakeSpawnable: native threw — " + ex.Message);
            }

            // Vector3.Zero is the failure sentinel that PickSpawnPoint checks. A real spawn at the
            // exact origin would be treated as a failure.
            return Vector3.Zero;
        }

        private static bool PassesSanity(Vector3 hint, Vector3 candidate)
        {
            // Reject points far below sea level, since those are treated as a failed or under-map
            // result. Also reject snaps that drifted more than 25 m from the hint, because that
            // would leave the curated location.
            if (candidate.Z < -10f) return false;
            float drift = Vector3.Distance(hint, candidate);
            if (drift > 25f) return false;
            return true;
        }

        /// <summary>
        /// Pulls a coord off the road centerline by querying the nearest
        /// vehicle node (with its heading) and pushing the position to one
        /// side perpendicular to the road. Skipped if no road node is within
        /// SEARCH_RADIUS.
        ///
        /// <para>Why this is needed: GET_SAFE_COORD_FOR_PED sometimes returns
        /// positions right on the road centerline. Pushing 6 m off the
        /// centerline gets us into the parking strip / sidewalk.</para>
        /// </summary>
        private static Vector3 PushOffRoad(Vector3 coord)
        {
            try
            {
                const float SEARCH_RADIUS = 3.0f;
                const int NODE_FLAGS = 1; // vehicle-driveable
                const float PUSH_M = 6.0f;

                Vector3 nodePos;
                float nodeHeading;
                int found = Natives.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING<int>(
                    coord.X, coord.Y, coord.Z, out nodePos, out nodeHeading, NODE_FLAGS, SEARCH_RADIUS, 0);

                // A zero return means no driveable node was found, so the input comes back
                // untouched and the caller's point is used as is.
                if (found == 0) return coord; // no road within search radius — keep original

                float d = Vector3.Distance(nodePos, coord);
                // A node found but more than 4 m away (3 m search radius plus 1 m slack) means the
                // coord is not on the centerline, so it is returned unchanged.
                if (d > SEARCH_RADIUS + 1f) return coord; // node too far — coord may already be safe

                // Push perpendicular to road heading.
                // Pick whichever side puts us further from the road node.
                double rad = nodeHeading * Math.PI / 180.0;
                // Unit vector perpendicular to the road heading in degrees: heading 0 gives (0,
                // 1), heading 90 gives (-1, 0). Adding or subtracting it moves the point sideways
                // across the road, not along it.
                float perpX = (float)-Math.Sin(rad);
                float perpY = (float)Math.Cos(rad);

                // Try both directions, pick the larger displacement from node
                Vector3 dirA = new Vector3(coord.X + perpX * PUSH_M, coord.Y + perpY * PUSH_M, coord.Z);
                Vector3 dirB = new Vector3(coord.X - perpX * PUSH_M, coord.Y - perpY * PUSH_M, coord.Z);
                // Of the two 6 m offsets, keep the one farther from the node, so the push always
                // moves away from the road instead of across it. On a tie dirA wins.
                Vector3 chosen = Vector3.Distance(dirA, nodePos) >= Vector3.Distance(dirB, nodePos) ? dirA : dirB;

                Log.Info($"LlmDynamicCallout.PushOffRoad: spawn was {d:F1}m from road — pushed +{PUSH_M:F0}m perpendicular.");
                return chosen;
            }
            catch (Exception ex)
            {
                Log.Warn("LlmDynamicCallout.PushOffRoad threw — " + ex.Message);
                return coord;
            }
        }

        public override void Process()
        {
            try
            {
                base.Process();

                // Arrival is measured against Peds[0] only. Other peds being closer does not
                // trigger it, and it fires only once per callout.
                if (!_sceneReached && _world != null && _world.Peds.Count > 0
                    && _world.Peds[0] != null && _world.Peds[0].Exists())
                {
                    if (Game.LocalPlayer?.Character != null
                        && Game.LocalPlayer.Character.DistanceTo(_world.Peds[0]) < 10f)
                    {
                        _sceneReached = true;
                        if (_areaBlip != null && _areaBlip.Exists()) _areaBlip.Delete();

                        // Release only standing scenarios on arrival. Peds
                        // already in a vehicle are left locked and hold their
                        // seat posture.
                        foreach (Ped p in _world.Peds)
                        {
                            if (p == null) continue;
                            try { if (!p.Exists()) continue; } catch { continue; }
                            bool inVeh = false;
                            try { inVeh = p.IsInAnyVehicle(false); } catch { }
                            // Release runs only for peds on foot. In-vehicle peds keep their
                            // locked seat behaviour through arrival.
                            if (!inVeh) PedBehaviorAssigner.Release(p);
                        }

                        Log.Info("LlmDynamicCallout: scene reached — standing scenarios released, in-vehicle peds left locked.");
                    }
                }

                // Continuous clear for caller peds within 6 m of the player,
                // re-issued every callout Process tick.
                if (_world?.CallerPeds != null && _world.CallerPeds.Count > 0)
                {
                    Ped player = Game.LocalPlayer?.Character;
                    if (player != null)
                    {
                        foreach (Ped caller in _world.CallerPeds)
                        {
                            if (caller == null) continue;
                            try
                            {
                                if (!caller.Exists()) continue;
                                if (player.DistanceTo(caller) > 6f) continue;
                                try { caller.Tasks.ClearSecondary(); } catch { }
                                try { caller.Tasks.Clear(); } catch { }
                            }
                            catch { }
                        }
                    }
                }

                // Per-callout escalation state machine.
                EscalationDriver.Tick(_world);

                // Pull-over-yield for moving scenes. If the player is
                // close with their siren on, clear the suspect driver's task.
                TickPulloverYield();

                // When a paired fire dies, also remove the smoke plume
                // so the cop doesn't see "no fire + smoke" floating in midair.
                TickSmokeAfterFireCleanup();
            }
            catch (Exception ex)
            {
                Log.Warn("LlmDynamicCallout.Process threw — " + ex.Message);
            }
        }

        public override void End()
        {
            try
            {
                // The area blip is deleted here as well as on arrival, because End can be reached
                // before the scene was ever reached.
                if (_areaBlip != null && _areaBlip.Exists()) _areaBlip.Delete();

                // Hand off rather than destroy: soft-clean the scene now and
                // schedule a delayed hard cleanup so the scene disappears
                // after 15 min OR once the player is >750m from the scene
                // anchor.
                if (_world != null)
                {
                    // Only a soft cleanup runs at End, and the entities stay in the world.
                    // HardCleanup is deferred to the fiber, so End returns without waiting.
                    WorldBuilder.SoftCleanup(_world);
                    ScheduleDelayedHardCleanup(_world);
                }
                Log.Info("LlmDynamicCallout: soft-ended (scene continues).");
            }
            catch (Exception ex)
            {
                Log.Warn("LlmDynamicCallout.End threw — " + ex.Message);
            }
            base.End();
        }

        /// <summary>
        /// After End, schedule a fiber that will hard-cleanup the
        /// world entities after either 15 minutes OR when the player drives
        /// 750m away from the scene anchor — whichever comes first.
        /// </summary>
        private void ScheduleDelayedHardCleanup(WorldBuildResult world)
        {
            try
            {
                // The anchor is copied into a local so the fiber holds no dependency on this
                // callout instance's fields after End.
                Vector3 anchor = _spawnPoint;
                GameFiber.StartNew(() =>
                {
                    try
                    {
                        const int MAX_WAIT_MS = 15 * 60 * 1000;
                        const int FAR_RANGE_M = 750;
                        DateTime stopAt = DateTime.UtcNow.AddMilliseconds(MAX_WAIT_MS);
                        while (DateTime.UtcNow < stopAt)
                        {
                            // The player's distance is sampled every 15 s. Cleanup happens after
                            // at most 15 minutes plus up to one interval, or within 15 s of going
                            // beyond 750 m. If the sleep throws, the fiber returns without running
                            // HardCleanup.
                            try { GameFiber.Sleep(15_000); } catch { return; }
                            try
                            {
                                Ped p = Game.LocalPlayer?.Character;
                                if (p != null && p.Exists())
                                {
                                    float d = Vector3.Distance(p.Position, anchor);
                                    if (d > FAR_RANGE_M)
                                    {
                                        Log.Info($"LlmDynamicCallout: HardCleanup early — player {d:F0}m from scene.");
                                        break;
                                    }
                                }
                            }
                            catch { /* keep waiting */ }
                        }

                        // This runs both on timeout and on the early break, so HardCleanup runs
                        // once per scheduled fiber unless the sleep aborted it.
                        WorldBuilder.HardCleanup(world);
                        Log.Info("LlmDynamicCallout: HardCleanup completed.");
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("LlmDynamicCallout: delayed HardCleanup fiber threw — " + ex.Message);
                    }
                }, "EltaRen LlmDynamicCallout.HardCleanup");
            }
            catch (Exception ex)
            {
                Log.Warn("LlmDynamicCallout.ScheduleDelayedHardCleanup threw — " + ex.Message);
            }
        }

        /// <summary>
        /// Detection helper: determines if a plan should trigger the
        /// "put a suspect blip on the moving vehicle" path. Triggers on
        /// either the explicit <c>scene_motion=moving_focal_vehicle</c>
        /// declaration or the legacy scenario_type substring detection
        /// (wrong-way / reckless / speeding / drag-racing / high-speed /
        /// fleeing / chase / street-takeover).
        /// </summary>
        private static bool IsMovingScenePlan(ScenarioPlan plan)
        {
            if (plan == null) return false;
            // An explicit scene_motion wins. The substring list is a fallback for plans without
            // it, and "racing" alone also covers "drag_racing".
            if (string.Equals(plan.scene_motion, "moving_focal_vehicle", StringComparison.OrdinalIgnoreCase))
                return true;
            string sc = (plan.scenario_type ?? "").ToLowerInvariant();
            return sc.Contains("wrong_way") || sc.Contains("wrongway")
                || sc.Contains("reckless") || sc.Contains("speeding")
                || sc.Contains("drag_racing") || sc.Contains("racing")
                || sc.Contains("high_speed") || sc.Contains("highspeed")
                || sc.Contains("fleeing") || sc.Contains("eluding")
                || sc.Contains("pursuit") || sc.Contains("chase")
                || sc.Contains("street_takeover") || sc.Contains("burnout")
                || sc.Contains("careless_driver") || sc.Contains("erratic_driver")
                || sc.Contains("swerving_driver");
        }

        /// <summary>
        /// Remove paired smoke plumes when their co-located fire vanishes.
        /// Polled every 2 s: if any tracked PairedWithFire smoke handle has no
        /// burning fire within 5 m, release it — so the player stops seeing
        /// "smoke in mid-air with no fire".
        /// </summary>
        private void TickSmokeAfterFireCleanup()
        {
            if (_world == null) return;
            if (_world.Effects == null || _world.Effects.Count == 0) return;
            DateTime now = DateTime.UtcNow;
            // Starting at DateTime.MinValue means the first call always runs the check. After that
            // it runs at most every 2 s. Timing uses UTC.
            if ((now - _lastSmokeFireCheck).TotalSeconds < 2.0) return;
            _lastSmokeFireCheck = now;

            try
            {
                // Releases are collected first and applied after the loop, so ReleaseOne cannot
                // modify _world.Effects while it is being enumerated.
                var toRelease = new List<EltaRen.Callouts.Llm.Spawning.SceneEffects.EffectHandle>();
                foreach (var effect in _world.Effects)
                {
                    if (effect == null) continue;
                    if (!effect.PairedWithFire) continue;
                    // A handle of -1 marks smoke that was never started or was already released,
                    // so it is skipped.
                    if (effect.ParticleHandle == -1) continue;
                    if (EltaRen.Callouts.Llm.Spawning.SceneEffects.IsFireAtPoint(effect.Position, 5f)) continue;
                    toRelease.Add(effect);
                }
                foreach (var effect in toRelease)
                {
                    EltaRen.Callouts.Llm.Spawning.SceneEffects.ReleaseOne(effect);
                    Log.Info("LlmDynamicCallout: removed paired smoke '" + effect.Type + "' — fire extinguished.");
                }
            }
            catch (Exception ex)
            {
                Log.Warn("LlmDynamicCallout.TickSmokeAfterFireCleanup threw — " + ex.Message);
            }
        }

        /// <summary>
        /// When a moving-scene plan is active and the player pulls up
        /// within 35 m of the suspect vehicle with the siren on, clear the
        /// driver's drive task and let GTA AI react. Fires once.
        /// </summary>
        private void TickPulloverYield()
        {
            if (_pulloverYielded) return;
            if (_world == null) return;
            if (_plan == null || !IsMovingScenePlan(_plan)) return;

            try
            {
                Ped player = Game.LocalPlayer?.Character;
                if (player == null || !player.Exists()) return;
                Vehicle playerCar = player.CurrentVehicle;
                if (playerCar == null || !playerCar.Exists()) return;
                // The siren is required, not just proximity, so the player driving near the
                // suspect without lights never triggers the yield.
                if (!playerCar.IsSirenOn) return; // need visible/audible emergency posture
                if (_world.Vehicles.Count == 0) return;

                Vehicle suspect = _world.Vehicles[0];
                if (suspect == null || !suspect.Exists()) return;
                float dist = player.DistanceTo(suspect.Position);
                if (dist > 35f) return; // not yet close enough to dramatize as a pull-over

                Ped driver = suspect.Driver;
                if (driver != null && driver.Exists())
                {
                    // Clear the drive task and let the driver react to events again.
                    try { driver.Tasks.Clear(); } catch { }
                    // Turning off BlockPermanentEvents lets the driver's AI respond to the
                    // pursuing police car again.
                    try { driver.BlockPermanentEvents = false; } catch { }

                    Log.Info(string.Format("LlmDynamicCallout: pullover yield fired — cleared drive task on ped 0x{0:X} (player lights on, dist={1:F0}m).", driver.Handle.Value, dist));
                }
                // The flag is set even when the vehicle has no live driver, so the yield is
                // attempted once per callout and never retried.
                _pulloverYielded = true;
            }
            catch (Exception ex)
            {
                Log.Warn("LlmDynamicCallout.TickPulloverYield threw — " + ex.Message);
            }
        }

        /// <summary>
        /// Categories that mark a location_category as private property. Used by
        /// CoerceLocationCategoryForScenario as the substitution candidate set
        /// for trespass-class scenario_types.
        /// </summary>
        private static readonly string[] PrivatePropertyCategories = new[]
        {
            "business_front", "industrial_warehouse", "construction_site",
            "parking_lot", "motel_or_hotel", "bank_or_financial",
            "bar_or_nightclub", "hospital_or_clinic", "school_or_campus",
            "alley_or_backlot", "gas_station"
        };

        /// <summary>
        /// This set is not read anywhere in this class. Membership here has no effect on coercion,
        /// which only checks PrivatePropertyCategories.
        /// </summary>
        private static readonly HashSet<string> PublicSpaceCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "residential_curb", "highway_shoulder", "park_or_beach",
            "wilderness_trail", "general_scene", "other", "unknown",
            "downtown_ls", "east_ls", "sandy_shores", "paleto_bay",
            "rockford_hills", "chumash_richman", "grand_senora_desert",
            "vinewood_west_ls", "vespucci_del_perro", "mountain",
            "mountain_chiliad", "mt_chiliad_north", "chiliad_north",
            "lsia_elysian", "lspd_west_richmond", "water_or_canal"
        };
    }
}
