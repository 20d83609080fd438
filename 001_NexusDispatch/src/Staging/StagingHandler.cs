using System;
using System.Collections.Generic;
using System.Linq;
using NexusDispatch.Actions;
using NexusDispatch.Handlers;
using NexusDispatch.Util;
using Rage;
using Rage.Native;

namespace NexusDispatch.Staging
{
    /// <summary>
    /// Owns the active-play staging system. One entry-point per operator
    /// action; maintains a Dictionary of staged-unit lists
    /// (one slot per <see cref="StagedUnitType"/>) and a maintenance
    /// fiber that monitors them between calls.
    ///
    /// Lifecycle:
    ///   <see cref="Start"/> - kick off the maintenance fiber
    ///   <see cref="Stop"/>  - tear down everything
    ///
    /// In-mission API:
    ///   <see cref="Stage"/>     - spawn a peaceful unit at perimeter, park
    ///   <see cref="BringIn"/>   - swap a staged unit for a real backup response
    ///   <see cref="CancelType"/> - dismiss all staged units of a given type
    ///   <see cref="CancelAll"/> - dismiss every staged unit (mission end, etc.)
    /// </summary>
    internal static class StagingHandler
    {
        // Guards _units against any cross-thread reads/writes. The maintenance
        // fiber runs on its own RAGE fiber; the operator actions also fire on
        // RAGE fibers. Locking is cheap at this rate.
        private static readonly object _gate = new object();
        private static readonly Dictionary<StagedUnitType, List<StagedUnit>> _units =
            new Dictionary<StagedUnitType, List<StagedUnit>>();

        private static volatile bool _running;
        private static Rage.GameFiber _maintFiber;

        // Used to jitter the perimeter spawn angle so consecutive Stage calls
        // for the same type don't all land on the same bearing from the player.
        private static readonly Random _random = new Random();

        // ────────────────────────────────────────────────────────────────
        //  Public lifecycle
        // ────────────────────────────────────────────────────────────────

        public static void Start()
        {
            // _running is set before the fiber starts. A second Start call returns early and does
            // not launch a second loop.
            if (_running) return;
            _running = true;
            // Start clears the dictionary without dismissing anything. Any units still listed are
            // dropped without being released.
            lock (_gate) { _units.Clear(); }
            _maintFiber = Rage.GameFiber.StartNew(MaintenanceLoop, "nexusdispatch-staging-maint");
            Logging.Info("StagingHandler started", "StagingHandler");
        }

        public static void Stop()
        {
            if (!_running) return;
            // The flag is cleared before CancelAll. Any Stage or BringIn arriving during teardown
            // is turned away.
            _running = false;
            CancelAll();
            // Maintenance fiber exits on its own at the next tick check.
            Logging.Info("StagingHandler stopped", "StagingHandler");
        }

        /// <summary>Total staged + arriving units across all types.</summary>
        public static int CountAll()
        {
            lock (_gate)
            {
                // The count includes units of any state, including Defunct ones not yet pruned.
                return _units.Values.Sum(l => l.Count);
            }
        }

        /// <summary>
        /// Locked snapshot of every non-Defunct staged unit, across all
        /// types. Returned list is a fresh copy - callers can iterate it
        /// without holding the staging gate.
        ///
        /// Defunct units are excluded - a defunct unit has no driver to sample.
        /// </summary>
        internal static IReadOnlyList<StagedUnit> SnapshotAllUnits()
        {
            lock (_gate)
            {
                // ToList copies under the lock. The list returned is separate from the live lists,
                // but the StagedUnit objects are shared.
                return _units.Values
                    .SelectMany(l => l)
                    .Where(u => u.State != StagedState.Defunct)
                    .ToList();
            }
        }

        /// <summary>Count of staged units of a given type (any state).</summary>
        public static int CountStaged(StagedUnitType type)
        {
            lock (_gate)
            {
                // Defunct units waiting to be pruned still count here, so the Stage cap can stay
                // full for up to one tick after a dismissal.
                return _units.TryGetValue(type, out var list) ? list.Count : 0;
            }
        }

        /// <summary>
        /// Count of staged units of a type that are ready to respond -
        /// i.e. in <see cref="StagedState.Staged"/> or
        /// <see cref="StagedState.Arriving"/>.
        /// </summary>
        public static int CountAvailable(StagedUnitType type)
        {
            lock (_gate)
            {
                if (!_units.TryGetValue(type, out var list)) return 0;
                return list.Count(u => u.State == StagedState.Staged || u.State == StagedState.Arriving);
            }
        }

        // ────────────────────────────────────────────────────────────────
        //  Stage / BringIn / Cancel (operator-facing actions)
        // ────────────────────────────────────────────────────────────────

        /// <summary>
        /// Spawn a peaceful unit of the requested type at a perimeter point
        /// (distance from <c>ConfigHandler.StagingDistance</c>), send it
        /// there and register it as a staged unit. The maintenance loop
        /// takes over parking / age-based despawn from here.
        /// </summary>
        public static void Stage(StagedUnitType type)
        {
            if (!_running)
            {
                Logging.Warning("Stage called while handler stopped", "StagingHandler");
                return;
            }

            // Cap check first - refuse to spawn if there are already N
            // units of this type staged. The operator can always dismiss
            // that type to free up a slot.
            int existing = CountStaged(type);
            // A configured cap below 1 is raised to 1, so at least one unit per type can always be
            // staged.
            int cap      = Math.Max(1, ConfigHandler.MaxStagedPerType);
            if (existing >= cap)
            {
                Notify("~y~Staging cap reached",
                    $"{UnitSpawner.Label(type)}: {existing}/{cap} already staged.");
                return;
            }

            // Marshal the actual spawn through GameThread.Post and return
            // from the caller immediately.
            GameThread.Post(() =>
            {
                try
                {
                    Vector3 perimeter = PickStagingPosition();
                    Logging.Info($"Staging {type} at {perimeter}", "StagingHandler");

                    var (vehicle, driver) = UnitSpawner.Spawn(type, perimeter);
                    if (vehicle == null || driver == null)
                    {
                        Notify("~r~Staging failed", $"Could not spawn {UnitSpawner.Label(type)}.");
                        return;
                    }

                    // Task the AI to drive to the perimeter position now;
                    // the maintenance loop parks it once it arrives.
                    try
                    {
                        // Speed 18f and stopping range 8f. The stopping range is below the 18f
                        // arrival radius in Tick, so a unit that stops counts as arrived.
                        driver.Tasks.DriveToPosition(
                            vehicle,
                            perimeter,
                            18f,
                            (VehicleDrivingFlags)(1 | 2 | 4 | 16 | 32 | 128),
                            8f);
                    }
                    catch (Exception dex)
                    {
                        Logging.Warning($"Initial DriveToPosition failed: {dex.Message}", "StagingHandler");
                    }

                    // A new StagedUnit is assumed to start in Arriving. That is the state Tick
                    // watches to park it.
                    var unit = new StagedUnit(type, vehicle, driver, perimeter);

                    // Optional faint map blip.
                    if (ConfigHandler.ShowStagingBlips)
                    {
                        try
                        {
                            // The blip is fixed at the perimeter point, not attached to the
                            // vehicle. It marks the spot even while the unit is still driving
                            // there.
                            var blip = new Blip(perimeter, 30f)
                            {
                                Color = UnitSpawner.BlipColorFor(type),
                                Alpha = 0.35f,
                                IsRouteEnabled = false,
                            };
                            unit.MapBlip = blip;
                        }
                        catch (Exception blipEx)
                        {
                            Logging.Debug($"Blip creation failed: {blipEx.Message}", "StagingHandler");
                        }
                    }

                    // The unit is registered only after a successful spawn, so a failed spawn
                    // never takes up a cap slot.
                    lock (_gate)
                    {
                        if (!_units.TryGetValue(type, out var list))
                        {
                            list = new List<StagedUnit>();
                            _units[type] = list;
                        }
                        list.Add(unit);
                    }

                    // Radio confirmation.
                    SoundHandler.Play("copy");
                    Notify("~b~Staging",
                        $"{UnitSpawner.Label(type)} en route to perimeter ({existing + 1} staged).");
                }
                catch (Exception ex)
                {
                    Logging.Error($"Stage({type}) crashed: {ex.Message}", "StagingHandler", ex);
                }
            });
        }

        /// <summary>
        /// Promote a staged unit to a "bring-in" response: fade the staged
        /// decoration out, dispatch a real Backup unit of the matching type
        /// to the player's location, and swap the arriving unit in at the
        /// decoration's position.
        /// </summary>
        public static void BringIn(StagedUnitType type)
        {
            if (!_running) return;

            // Pick ONE staged unit under the lock - prefer a parked one,
            // fall back to one still arriving.
            StagedUnit toDismiss = null;
            lock (_gate)
            {
                if (_units.TryGetValue(type, out var list))
                {
                    // The selected unit is not marked or taken out of the list here. Two BringIn
                    // calls in quick succession can pick the same decoration.
                    toDismiss = list.FirstOrDefault(u => u.State == StagedState.Staged)
                             ?? list.FirstOrDefault(u => u.State == StagedState.Arriving);
                }
            }

            if (toDismiss == null)
            {
                Notify("~y~Nothing staged", $"No {UnitSpawner.Label(type)} units are staged.");
                return;
            }
            var decoration = toDismiss;

            // Three concurrent fibers:
            //   (1) Alpha-fade the decoration vehicle + driver 255→0
            //       over ~1.5s.
            //   (2) Watch the world vehicle pool for a new vehicle of the
            //       requested type, move it to the decoration's position
            //       and dismiss the decoration.
            //   (3) Call the matching Backup.* method.

            // Fire-and-forget fiber for the fade-out visual.
            GameFiber.StartNew(() =>
            {
                FadeOutDecoration(decoration, durationMs: 1500);
            }, $"nexusdispatch-bringin-fade-{type}");

            // Detection runs on its own fiber because it polls the world
            // vehicle pool for several seconds waiting for the backup call
            // to produce a matching vehicle.
            GameFiber.StartNew(() =>
            {
                SwapInArrivingUnit(type, decoration);
            }, $"nexusdispatch-bringin-swap-{type}");

            // The dispatch starts after the swap fiber, so the swap's pre-snapshot of vehicles is
            // usually taken first. If the backup vehicle shows up in that snapshot, the swap never
            // matches and times out.
            GameFiber.StartNew(() =>
            {
                try
                {
                    DispatchProperBackup(type);
                }
                catch (Exception ex)
                {
                    Logging.Error($"BringIn dispatch crashed: {ex.Message}", "StagingHandler", ex);
                }
            }, $"nexusdispatch-bringin-{type}");

            Notify("~g~Responding",
                $"{UnitSpawner.Label(type)} dispatched to your location.");
        }

        /// <summary>
        /// Decrement the staged decoration's alpha from 255 → 0 over
        /// <paramref name="durationMs"/> in 15 steps. Runs on its own
        /// fiber so it never blocks the main dispatch operation. Stops
        /// early once the unit is defunct.
        /// </summary>
        private static void FadeOutDecoration(StagedUnit unit, int durationMs)
        {
            try
            {
                int steps = 15;
                // Worked example: 1500ms over 15 steps gives 100ms per step. The 50ms floor keeps
                // very short fades from stepping every frame.
                int stepMs = Math.Max(50, durationMs / steps);
                for (int step = 1; step <= steps; step++)
                {
                    // The state is read outside any lock. A unit dismissed mid-fade can still get
                    // one more alpha update.
                    if (unit.State == StagedState.Defunct) return;
                    // Worked example: step 1 gives alpha 238 and step 15 gives 0, so the last step
                    // leaves the entity fully transparent.
                    int alpha = 255 - (int)(255.0 * step / steps);
                    GameThread.Post(() =>
                    {
                        try
                        {
                            if (unit.IsVehicleAlive)
                            {
                                NativeFunction.Natives.SET_ENTITY_ALPHA(
                                    unit.Vehicle, alpha, false);
                            }
                            if (unit.IsDriverAlive)
                            {
                                NativeFunction.Natives.SET_ENTITY_ALPHA(
                                    unit.Driver, alpha, false);
                            }
                        }
                        catch { /* never block the dispatch op */ }
                    });
                    GameFiber.Sleep(stepMs);
                }
            }
            catch (Exception ex)
            {
                Logging.Warning($"FadeOutDecoration threw: {ex.Message}", "StagingHandler");
            }
        }

        /// <summary>
        /// Watch the world vehicle pool for a freshly spawned vehicle of
        /// the requested type, move it to the decoration's position, and
        /// dismiss the decoration. Any new vehicle of the type within
        /// 1500m of the player or of the decoration is treated as the
        /// arrival.
        ///
        /// Filtering:
        ///   1. NEW-VEHICLE FILTER: snapshot every vehicle handle in
        ///      the world BEFORE detection starts; only consider
        ///      vehicles whose handle wasn't in the snapshot.
        ///   2. All native invocations run on the main RAGE fiber
        ///      via GameThread.Post.
        ///
        /// If nothing matches within 8 seconds the decoration is
        /// dismissed anyway.
        /// </summary>
        private static void SwapInArrivingUnit(StagedUnitType type, StagedUnit decoration)
        {
            try
            {
                Vector3 stagingPos = decoration.StagingPosition;

                // INIT - snapshot existing vehicles, decoration position, and
                // player position so the detection tick has everything
                // local without needing to hit the main fiber for those.
                bool[] initDone = { false };
                // One-element arrays act as shared boxes, so the posted lambda can hand results
                // back to this fiber.
                Vector3[] initBox = new Vector3[2]; // [0]=decorationPos, [1]=playerPos
                HashSet<PoolHandle> existingHandles = null;

                GameThread.Post(() =>
                {
                    try
                    {
                        initBox[0] = (decoration.Vehicle != null && decoration.Vehicle.Exists())
                            ? decoration.Vehicle.Position
                            : decoration.StagingPosition;
                        initBox[1] = Game.LocalPlayer.Character?.Position ?? initBox[0];
                        existingHandles = SnapshotVehicleHandles();
                    }
                    catch (Exception initEx)
                    {
                        Logging.Warning($"Swap init failed: {initEx.Message}", "StagingHandler");
                    }
                    finally { initDone[0] = true; }
                });

                // Wait for init, but time out after 3s and proceed with
                // empty handles (every vehicle of the type then counts as new).
                var initDeadline = DateTime.UtcNow.AddSeconds(3.0);
                while (!initDone[0] && DateTime.UtcNow < initDeadline)
                {
                    GameFiber.Sleep(50);
                }
                // If init timed out or threw, the snapshot is empty and every vehicle of this type
                // counts as new. An ambient vehicle can then be taken as the arrival.
                if (existingHandles == null) existingHandles = new HashSet<PoolHandle>();

                // If init never ran, initBox[0] is still the default zero vector. Both the staging
                // and player positions then fall back to the world origin.
                stagingPos = initBox[0];
                Vector3 playerPos     = initBox[1];

                // DETECTION - sleep on the fiber, but each tick's main-
                // fiber work is bounded to a 2-second wait so we can't
                // get stuck. Total detection budget is 8 seconds.
                var deadline = DateTime.UtcNow.AddSeconds(8.0);
                while (DateTime.UtcNow < deadline)
                {
                    GameFiber.Sleep(250);

                    bool[] tickDone = { false };
                    Vehicle[] matched = { null };

                    GameThread.Post(() =>
                    {
                        try
                        {
                            foreach (var v in World.GetAllVehicles())
                            {
                                if (v == null || !v.Exists()) continue;
                                if (existingHandles.Contains(v.Handle)) continue;
                                if (decoration.Vehicle != null && v == decoration.Vehicle) continue;
                                if (!MatchesType(v, type)) continue;

                                float dPlayer   = v.Position.DistanceTo(playerPos);
                                float dStaging  = v.Position.DistanceTo(stagingPos);
                                // A vehicle is skipped only when it is more than 1500m from both
                                // points. Being near either one is enough.
                                if (dPlayer > 1500f && dStaging > 1500f) continue;

                                Logging.Info(
                                    $"Fade-swap: matched {type} → {v.Model.Name} (handle={v.Handle}, " +
                                    $"spawn={v.Position}, target={stagingPos}, dist={dStaging:F0}m)",
                                    "StagingHandler");
                                matched[0] = v;
                                break;
                            }
                        }
                        catch (Exception detEx)
                        {
                            Logging.Warning($"Swap detection tick failed: {detEx.Message}", "StagingHandler");
                        }
                        finally { tickDone[0] = true; }
                    });

                    // Each tick waits at most 2s for the game thread. A late result is dropped,
                    // and the next tick posts a new scan.
                    var tickWait = DateTime.UtcNow.AddSeconds(2.0);
                    while (!tickDone[0] && DateTime.UtcNow < tickWait)
                    {
                        GameFiber.Sleep(25);
                    }

                    // The first match ends detection. Later vehicles from the same backup call are
                    // left where they are.
                    if (matched[0] != null)
                    {
                        TeleportNewUnit(matched[0], stagingPos);
                        DismissUnit(decoration);
                        return;
                    }
                }

                Logging.Debug($"Fade-swap: detection timed out for {type}; dismissing decoration anyway",
                    "StagingHandler");
                DismissUnit(decoration);
            }
            catch (Exception ex)
            {
                Logging.Error($"SwapInArrivingUnit crashed: {ex.Message}", "StagingHandler", ex);
                // The decoration is dismissed even after a crash, so it is never left parked once
                // a real unit was called.
                try { DismissUnit(decoration); } catch { }
            }
        }

        /// <summary>
        /// Move an existing in-world vehicle to the staging position
        /// without touching AI tasks. The driver and vehicle are briefly
        /// set non-visible during the move and re-shown after a 150ms
        /// delay. Marshals all native calls through GameThread.Post.
        /// </summary>
        private static void TeleportNewUnit(Vehicle newUnit, Vector3 stagingPos)
        {
            // The driver found during the hide pass is kept here so the
            // reveal pass can show it again.
            Ped[] driverBox = new Ped[1];

            try
            {
                // Hide vehicle + driver and move the vehicle via the main fiber.
                GameThread.Post(() =>
                {
                    try
                    {
                        // The driver is read before the move so the same ped can be shown again in
                        // the reveal pass.
                        Ped d = newUnit.HasDriver && newUnit.Driver != null && newUnit.Driver.Exists()
                            ? newUnit.Driver
                            : null;
                        driverBox[0] = d;
                        try { newUnit.IsVisible = false; } catch { }
                        if (d != null)
                        {
                            try { d.IsVisible = false; } catch { }
                        }
                        try { newUnit.Position = stagingPos; }
                        catch (Exception po)
                        {
                            Logging.Warning($"Teleport: vehicle Position assignment threw: {po.Message}",
                                "StagingHandler");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Warning($"TeleportNewUnit hide/move threw: {ex.Message}",
                            "StagingHandler");
                    }
                });

                // Wait a beat for the engine to process the position
                // assignment, then re-show.
                GameFiber.Sleep(150);

                GameThread.Post(() =>
                {
                    try
                    {
                        Ped d = driverBox[0];
                        try { newUnit.IsVisible = true; } catch { }
                        if (d != null)
                        {
                            try { d.IsVisible = true; } catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Warning($"TeleportNewUnit reveal threw: {ex.Message}",
                            "StagingHandler");
                    }
                });
            }
            catch (Exception ex)
            {
                Logging.Warning($"TeleportNewUnit threw: {ex.Message}", "StagingHandler");
            }
        }

        /// <summary>
        /// Enumerate all world vehicles and capture their handles (used by
        /// the fade-swap to diff before/after BringIn and detect the newly
        /// spawned arrival). Returns what was collected on error - callers
        /// tolerate the empty case because the filter just becomes
        /// "match-all" instead of "match-new".
        /// </summary>
        private static HashSet<PoolHandle> SnapshotVehicleHandles()
        {
            var set = new HashSet<PoolHandle>();
            try
            {
                foreach (var v in World.GetAllVehicles())
                {
                    if (v != null && v.Exists())
                    {
                        set.Add(v.Handle);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Warning($"SnapshotVehicleHandles threw: {ex.Message}", "StagingHandler");
            }
            return set;
        }

        /// <summary>
        /// Match a vehicle's model name against a staging unit type's
        /// signature models. Loose prefix / substring matching.
        /// </summary>
        private static bool MatchesType(Vehicle v, StagedUnitType type)
        {
            string name;
            try
            {
                // A model name that throws, or is empty, never matches any type.
                name = (v.Model.Name ?? "").ToLowerInvariant();
            }
            catch
            {
                return false;
            }
            if (string.IsNullOrEmpty(name)) return false;

            switch (type)
            {
                case StagedUnitType.EMS:
                    return name.StartsWith("ambulance");
                case StagedUnitType.Fire:
                    // Contains("fire") matches any model with "fire" in its name, not only fire
                    // trucks.
                    return name.StartsWith("firetruk") || name.Contains("fire");
                case StagedUnitType.Tow:
                    return name.StartsWith("flatbed") || name.StartsWith("towtruck");
                case StagedUnitType.Coroner:
                    return name.StartsWith("pranger") || name.Contains("coroner");
                case StagedUnitType.SWAT:
                    // "polmav" is a prefix match against a helicopter model, so an aerial unit can
                    // count as the SWAT arrival.
                    return name.StartsWith("riot") || name.StartsWith("fbi") ||
                           name.StartsWith("polmav") || name.Contains("noose");
                case StagedUnitType.K9:
                    return name.StartsWith("policet") || name.Contains("k9") ||
                           name.Contains("kuro");
                case StagedUnitType.Code3:
                    // Accept any model starting with `police` or `sheriff`.
                    return name.StartsWith("police") || name.StartsWith("sheriff");
                default:
                    return false;
            }
        }

        /// <summary>
        /// Fire the Backup.* call that sends a real unit of the requested
        /// type to the player's location.
        /// </summary>
        private static void DispatchProperBackup(StagedUnitType type)
        {
            switch (type)
            {
                case StagedUnitType.EMS:     Backup.EMS();    break;
                case StagedUnitType.Fire:    Backup.Fire();   break;
                case StagedUnitType.Tow:     Backup.Tow();    break;
                case StagedUnitType.Coroner: Backup.Coroner();break;
                case StagedUnitType.SWAT:    Backup.Swat();   break;
                case StagedUnitType.K9:      Backup.K9();     break;
                case StagedUnitType.Code3:   Backup.Code3();  break;
                // Unknown types dispatch nothing. BringIn still dismisses the decoration and
                // reports that a unit responded.
                default: break;
            }
        }

        /// <summary>Bring in staged units across all types. Useful as a
        /// "everyone show up" emergency option from the staging menu.</summary>
        public static void BringAllIn()
        {
            if (!_running) return;
            // Collect the types that have an available unit first.
            List<StagedUnitType> typesWithUnits;
            lock (_gate)
            {
                typesWithUnits = _units
                    .Where(kvp => kvp.Value.Any(u =>
                        u.State == StagedState.Staged || u.State == StagedState.Arriving))
                    .Select(kvp => kvp.Key)
                    .ToList();
            }

            if (typesWithUnits.Count == 0)
            {
                Notify("~y~Nothing staged", "No staged units to bring in.");
                return;
            }

            // Single-shot per type - one decoration per type is dismissed
            // and one matched backup is dispatched.
            int dispatched = 0;
            foreach (var type in typesWithUnits)
            {
                StagedUnit decoration = null;
                lock (_gate)
                {
                    if (_units.TryGetValue(type, out var list))
                    {
                        // Parked units are preferred over arriving ones, the same rule BringIn
                        // uses.
                        var candidate = list.FirstOrDefault(u => u.State == StagedState.Staged)
                                     ?? list.FirstOrDefault(u => u.State == StagedState.Arriving);
                        decoration = candidate;
                    }
                }
                // The type list was built under an earlier lock, so a unit can be gone by now. The
                // re-check handles that.
                if (decoration == null) continue;

                // BringAllIn dismisses the decoration right away, with no fade and no swap. The
                // arriving backup shows up wherever the backup call spawns it.
                DismissUnit(decoration);
                var typeCopy = type;
                GameFiber.StartNew(() =>
                {
                    try { DispatchProperBackup(typeCopy); }
                    catch (Exception ex)
                    {
                        Logging.Error($"BringAllIn dispatch crashed: {ex.Message}", "StagingHandler", ex);
                    }
                }, $"nexusdispatch-bringall-{typeCopy}");
                dispatched++;
            }

            if (dispatched > 0)
            {
                Notify("~g~All staged responding",
                    $"{dispatched} staged unit(s) dispatched to your location.");
            }
        }

        /// <summary>Dismiss all staged units of a type. Idempotent; safe if
        /// no staged units exist.</summary>
        public static void CancelType(StagedUnitType type)
        {
            List<StagedUnit> toDismiss;
            lock (_gate)
            {
                // An empty list can stay in the dictionary after pruning. Empty is treated the
                // same as a missing type.
                if (!_units.TryGetValue(type, out var list) || list.Count == 0)
                {
                    Notify("~y~Nothing staged", $"No {UnitSpawner.Label(type)} units to dismiss.");
                    return;
                }
                // The list is copied so that DismissUnit, and Tick's list rebuild, cannot change
                // what is being looped over.
                toDismiss = list.ToList();
            }
            foreach (var unit in toDismiss) DismissUnit(unit);
            Notify("~b~Dismissed", $"{UnitSpawner.Label(type)} units released.");
        }

        /// <summary>Tear down every staged unit across all types. Called from
        /// <see cref="Stop"/>.</summary>
        public static void CancelAll()
        {
            List<StagedUnit> all;
            lock (_gate)
            {
                // The dictionary is cleared under the lock, so units dismissed here are never left
                // behind in lists for Tick to prune.
                all = _units.Values.SelectMany(l => l).ToList();
                _units.Clear();
            }
            foreach (var unit in all) DismissUnit(unit);
            if (all.Count > 0) Notify("~b~All staged units released", $"{all.Count} unit(s) dismissed.");
        }

        private static void DismissUnit(StagedUnit unit)
        {
            // Dismissal is posted and returns right away. Callers can see the unit still
            // non-Defunct for a short time afterwards.
            GameThread.Post(() =>
            {
                try
                {
                    if (unit.MapBlip != null && unit.MapBlip.Exists()) unit.MapBlip.Delete();

                    // Dismiss (release to the engine) rather than Delete():
                    // the entities are un-persisted and handed back to the
                    // world.
                    if (unit.Vehicle != null && unit.Vehicle.Exists())
                    {
                        // Persistence is dropped before Dismiss. If Dismiss throws, the engine can
                        // still clean the entity up.
                        unit.Vehicle.IsPersistent = false;
                        try { unit.Vehicle.Dismiss(); } catch { /* fall through to flags */ }
                    }
                    if (unit.Driver != null && unit.Driver.Exists())
                    {
                        unit.Driver.IsPersistent = false;
                        // Re-enabling permanent events lets a released driver react to the world
                        // again, like normal ambient traffic.
                        unit.Driver.BlockPermanentEvents = false;
                        try { unit.Driver.Dismiss(); } catch { /* fall through to flags */ }
                    }
                    // The unit is marked Defunct even if both entities are already gone, so the
                    // next Tick always prunes it.
                    unit.Transition(StagedState.Defunct);
                }
                catch (Exception ex)
                {
                    Logging.Warning($"DismissUnit failed: {ex.Message}", "StagingHandler");
                }
            });
        }

        // ────────────────────────────────────────────────────────────────
        //  Maintenance loop
        // ────────────────────────────────────────────────────────────────

        private static void MaintenanceLoop()
        {
            while (_running)
            {
                try { Tick(); }
                catch (Exception ex) { Logging.Error($"Maintenance tick crashed: {ex.Message}", "StagingHandler", ex); }
                // 1 Hz cadence - slow enough to not eat the frame budget,
                // fast enough that the timeout minutes are approximately correct.
                GameFiber.Sleep(1000);
            }
        }

        private static void Tick()
        {
            // Snapshot under the lock so we don't iterate while other
            // handlers (which also need the lock) may be running.
            List<StagedUnit> snapshot;
            lock (_gate) { snapshot = _units.Values.SelectMany(l => l).ToList(); }

            DateTime nowUtc = DateTime.UtcNow;
            // A timeout of 0 or less turns the age timeout off. Negative config values are clamped
            // to 0.
            int timeoutMin = Math.Max(0, ConfigHandler.StagingTimeoutMinutes);

            // The per-unit checks call natives, so they run on the game thread. Their timing is
            // not tied to the pruning below.
            GameThread.Post(() =>
            {
                try
                {
                    foreach (var u in snapshot)
                    {
                        // Vanished (wrecked / deleted elsewhere): clean up.
                        if (!u.IsVehicleAlive || !u.IsDriverAlive)
                        {
                            // Units already Defunct are skipped so a dead entity is not dismissed
                            // twice while it waits to be pruned.
                            if (u.State != StagedState.Defunct)
                            {
                                Logging.Info($"{u.Type} unit went defunct (wrecked/missing); cleaning up", "StagingHandler");
                                DismissUnit(u);
                            }
                            continue;
                        }

                        // Per-unit age timeout.
                        if (timeoutMin > 0 && (u.State == StagedState.Staged || u.State == StagedState.Arriving))
                        {
                            // Age is measured from LastStateChange, not from spawn. A unit that
                            // goes from Arriving to Staged starts its timeout over.
                            if ((nowUtc - u.LastStateChange).TotalMinutes > timeoutMin)
                            {
                                Logging.Info($"{u.Type} unit timed out after {timeoutMin}m; dismissing", "StagingHandler");
                                DismissUnit(u);
                                continue;
                            }
                        }

                        // Transition Arriving → Staged when the unit has reached
                        // the staging position, and park it there.
                        if (u.State == StagedState.Arriving)
                        {
                            // 18f matches the 18f passed to DriveToPosition in Stage. The check is
                            // 2D, so a height difference between road and vehicle does not stop
                            // arrival.
                            if (u.Vehicle.DistanceTo2D(u.StagingPosition) < 18f)
                            {
                                // Parking comes before the state change. A unit counts as Staged
                                // only once it has been told to stand by.
                                ParkAndGuard(u);
                                u.Transition(StagedState.Staged);
                                Logging.Info($"{u.Type} arrived at staging perimeter", "StagingHandler");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.Warning($"Maintenance native pass failed: {ex.Message}", "StagingHandler");
                }
            });

            // Remove defunct entries. This runs on the maintenance fiber
            // under the gate, not inside the posted game-thread work.
            lock (_gate)
            {
                // The key list is copied with ToList because the dictionary is written inside the
                // loop.
                foreach (var key in _units.Keys.ToList())
                {
                    // Each list is rebuilt, not edited in place. Any snapshot taken earlier stays
                    // valid to iterate.
                    _units[key] = _units[key].Where(u => u.State != StagedState.Defunct).ToList();
                }
            }
        }

        private static void ParkAndGuard(StagedUnit unit)
        {
            try
            {
                // Tasks are cleared first so the pending DriveToPosition does not fight the exit
                // and stand tasks.
                unit.Driver.Tasks.Clear();
                if (unit.IsVehicleAlive)
                {
                    unit.Vehicle.IsSirenOn = false;
                }
                // Stand-by posture: siren off, driver leaves the vehicle and
                // stands next to it.
                unit.Driver.Tasks.LeaveVehicle(unit.Vehicle, LeaveVehicleFlags.None);
                if (unit.IsDriverAlive)
                {
                    // StandStill(-1) has no end time. The driver waits until dismissed, or until
                    // the timeout dismisses it.
                    unit.Driver.Tasks.StandStill(-1);
                }
            }
            catch (Exception ex)
            {
                Logging.Warning($"ParkAndGuard failed: {ex.Message}", "StagingHandler");
            }
        }

        // ────────────────────────────────────────────────────────────────
        //  Position picker
        // ────────────────────────────────────────────────────────────────

        /// <summary>
        /// Pick a holding position around the player that's:
        ///   - Between 85% and 140% of <c>ConfigHandler.StagingDistance</c>
        ///     (at least 100m) from the player.
        ///   - Snapped to the nearest road so it can be reached by the
        ///     vanilla driver AI.
        ///   - Not an overpass or tunnel - the snapped road must lie within
        ///     10m of the ground height at that spot.
        ///
        /// Algorithm: sample 8 candidate angles evenly across the circle,
        /// starting from a random angle, and pick the valid one whose
        /// distance is closest to the target distance.
        ///
        /// Falls back to a single-sample pick if all 8 candidates fail
        /// validation (sparse road network outside city limits).
        /// </summary>
        private static Vector3 PickStagingPosition()
        {
            Vector3 player = Game.LocalPlayer.Character.Position;
            float target   = Math.Max(100f, ConfigHandler.StagingDistance);
            float minD     = target * 0.85f;
            // Worked example: StagingDistance 300 gives target 300, minD 255 and maxD 420. Any
            // StagingDistance below 100 is raised to 100, so the window is 85m to 140m.
            float maxD     = target * 1.4f;

            // Sample 8 candidates evenly spaced around the circle, starting
            // from a fresh random angle so we don't always bias toward the
            // same compass direction. Score each candidate by closeness to
            // the target distance.
            Vector3? best      = null;
            float bestScore    = float.MaxValue;
            float baseAngle    = (float)(_random.NextDouble() * 360.0);
            const int SAMPLES  = 8;

            for (int s = 0; s < SAMPLES; s++)
            {
                // Eight samples put the candidates 45 degrees apart. Only the starting bearing is
                // random, so the spacing is always even.
                float angleDeg = baseAngle + (360f / SAMPLES) * s;
                double angleRad = angleDeg * Math.PI / 180.0;
                // The anchor keeps the player's Z. The street lookup does the snapping, so the
                // height check below is the only vertical filter.
                Vector3 anchor = new Vector3(
                    player.X + target * (float)Math.Cos(angleRad),
                    player.Y + target * (float)Math.Sin(angleRad),
                    player.Z);

                Vector3 candidate;
                try { candidate = World.GetNextPositionOnStreet(anchor); }
                catch { continue; /* road lookup failed - skip this sample */ }

                float actualDist = player.DistanceTo2D(candidate);
                if (actualDist < minD || actualDist > maxD)
                {
                    Logging.Debug($"Staging angle {(int)angleDeg}°: snapped to {actualDist:F0}m " +
                          $"(want {minD:F0}-{maxD:F0}m), rejecting", "StagingHandler");
                    continue;
                }

                // Ground-Z sanity: if the snapped road is more than ~10m
                // from the ground reference at that XY, we picked an
                // overpass or a tunnel.
                var roadGround = World.GetGroundZ(candidate, true, false);
                // A null ground Z is not treated as a rejection. The candidate is still scored.
                if (roadGround.HasValue && Math.Abs(candidate.Z - roadGround.Value) > 10f)
                {
                    Logging.Debug($"Staging angle {(int)angleDeg}°: road Z={candidate.Z:F0} vs " +
                          $"ground Z={roadGround.Value:F0}, looks like overpass/tunnel, rejecting",
                          "StagingHandler");
                    continue;
                }

                // The score is the distance from the target, not from the window edges. The
                // candidate closest to the configured distance wins, whichever side of it it falls
                // on.
                float score = Math.Abs(actualDist - target);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }

            if (best.HasValue)
            {
                Logging.Info($"Staging position chosen: {player.DistanceTo2D(best.Value):F0}m from " +
                             $"player (target {target:F0}m)", "StagingHandler");
                return best.Value;
            }

            // Fallback: no candidate in the sample set passed the road
            // sanity checks. Drop back to a single-sample pick - even
            // an unchecked unit is better than no unit at all.
            Logging.Warning("No staging candidate passed validation across 8 samples; " +
                            "falling back to single uncurated sample", "StagingHandler");
            // The fallback result is not checked for distance or ground height. It can land
            // outside the 85%-140% window, or on an overpass or in a tunnel.
            return World.GetNextPositionOnStreet(player.Around2D(target * 0.95f, target * 1.15f));
        }

        // ────────────────────────────────────────────────────────────────
        //  Notification helper
        // ────────────────────────────────────────────────────────────────

        private static void Notify(string title, string body)
        {
            GameThread.Post(() =>
            {
                try
                {
                    // Notifications are posted, so they can show after a state change or failure
                    // that happened later.
                    Game.DisplayNotification("3dtextures", "mpgroundlogo_cops", "Dispatch", title, body);
                }
                catch { }
            });
        }
    }
}
