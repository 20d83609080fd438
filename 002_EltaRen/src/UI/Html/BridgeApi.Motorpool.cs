/*
 * Serves the Motorpool page's bridge requests by turning fleet and unit-type store data into
 * dictionaries of strings, numbers and lists, and by running the page's fleet actions: check-out,
 * check-in, add, update, remove, preview, status change, send-to-shop, instant fix and adding a
 * unit type. Reads come from store Snapshot and Find calls. Writes go through MotorpoolFleetStore
 * (MutateRecord, Add, Update, Remove), MotorpoolService or MotorpoolUnitTypeStore, and
 * AppendHistory logs successful status and shop changes. Each Handle method checks its required
 * inputs first and answers with an "ok" flag plus "error" text on failure; any exception is logged
 * and returned as such a failure instead of being thrown. The repair planner is started with the
 * current Motorpool Fleet Budget tier, defaulting to "high", both when an admin sets Maintenance
 * and lazily while the fleet is serialised.
 */
#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Core;

namespace EltaRen.UI.Html
{
    internal partial class BridgeApi : IDisposable
    {
        // Motorpool / Fleet Manager. All work delegates to MotorpoolFleetStore +
        // MotorpoolService; the helpers below just shape the data for the
        // page, turning enums and DateTimes into strings and applying the
        // lenient/strict rank gate.

        // Serialises the catalogue. Reads a fresh snapshot on every call, so
        // newly-added vehicles show up without a restart.
        private static object SerialiseMotorpoolFleet()
        {
            // The snapshot is iterated twice: once to find vehicles that need a lazy repair
            // started, then again to build the rows. It is replaced by a fresh read if the first
            // pass changed anything.
            IReadOnlyList<EltaRen.Motorpool.MotorpoolVehicleRecord> snap = EltaRen.Motorpool.MotorpoolFleetStore.Snapshot();

            // Lazy-repair tripwire. For any vehicle whose status is
            // Maintenance but has no repair start or ETA, start the lazy
            // repair now using the current Motorpool Fleet Budget. Lets an
            // admin set Maintenance in the editor and have the cap apply
            // without any extra plumbing.
            string budgetTier = Core.UserSettingsStore.Snapshot()?.MotorpoolFleetBudget ?? "high";
            // One timestamp is shared by every lazy repair started in this pass, so vehicles
            // flipped together get the same start time.
            DateTime nowUtc = DateTime.UtcNow;
            bool mutatedAny = false;
            foreach (EltaRen.Motorpool.MotorpoolVehicleRecord rec in snap)
            {
                // Null records or records without Config are skipped here and again in the row
                // loop, so they never reach the page.
                if (rec == null || rec.Config == null) continue;
                if (rec.Status != EltaRen.Motorpool.MotorpoolStatus.Maintenance) continue;
                // Only a record holding both a start time and an ETA counts as already planned. A
                // Maintenance record that holds just one of the two gets a new StartRepair call.
                if (rec.RepairStartedAtUtc.HasValue && rec.RepairEtaUtc.HasValue) continue;
                // The change goes through the store by vehicle id rather than by editing the
                // snapshot element, so the store owns the write.
                EltaRen.Motorpool.MotorpoolFleetStore.MutateRecord(rec.Config.Id, r =>
                    EltaRen.Motorpool.MotorpoolRepairPlanner.StartRepair(r, budgetTier, nowUtc));
                mutatedAny = true;
            }
            // Re-reading after any mutation lets the rows below show the store's state after the
            // new repair plans were set. Without the re-read, the first fleet response after
            // setting Maintenance could show an empty ETA.
            if (mutatedAny) snap = EltaRen.Motorpool.MotorpoolFleetStore.Snapshot();
            int currentRank = 0;
            // A null progression snapshot or an exception leaves the rank at 0. With rank 0, every
            // vehicle with RankRequired above 0 is flagged rankLocked; for example, RankRequired 2
            // gives 0 < 2, which is true.
            try { currentRank = Progression.ProgressionStore.Snapshot()?.CurrentRankIndex ?? 0; }
            catch { /* keep 0 */ }
            string currentDept = Core.UserSettingsStore.Snapshot()?.Department ?? "LSPD";
            // The active profile id, or "default" when there is no active profile, is what
            // operatorIsMine compares against. It must match the fallback used by check-out and
            // check-in.
            string currentProfileId = Core.ProfilesStore.Active?.Id ?? "default";

            // Overlay AI driver assignments + synthetic "InService" status for
            // fleet vehicles driven by an AI officer. The assignment table is
            // rebuilt on every call.
            Dictionary<string, string> aiAssignments;
            try
            {
                // The overlay maps vehicle ids to AI officer names. The current officer's name is
                // passed along with the snapshot.
                aiAssignments = EltaRen.Motorpool.MotorpoolAiAssignments.Build(snap, CurrentOfficerName());
            }
            catch (Exception ex)
            {
                EltaRen.Core.Log.Warn("BridgeApi: AI assignment build threw, using empty overlay: " + ex.Message);
                // If Build fails, an empty case-insensitive map keeps the row loop working. No row
                // then takes the AI branch, and the fleet still renders with stored statuses.
                aiAssignments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            // Capacity is the snapshot size, but null records are skipped, so the list can end up
            // shorter.
            var fleet = new List<object>(snap.Count);
            foreach (EltaRen.Motorpool.MotorpoolVehicleRecord rec in snap)
            {
                if (rec == null || rec.Config == null) continue;
                // A vehicle that has never been captured gets a default-constructed state
                // snapshot. Its health, dirt and odometer fields then show that type's defaults
                // instead of failing on null.
                EltaRen.Motorpool.MotorpoolVehicleStateSnapshot dyn = rec.LastSnapshot ?? new EltaRen.Motorpool.MotorpoolVehicleStateSnapshot();

                string displayOperator = rec.CurrentOperator ?? "";
                bool displayOperatorIsPlayer = rec.CurrentOperatorIsPlayer;
                string displayStatus = rec.Status.ToString();

                // The AI overlay applies only when no operator is stored and the stored status is
                // Available. A vehicle in Maintenance, or one held by a player, never shows an AI
                // driver even if the assignment map lists it.
                if (string.IsNullOrWhiteSpace(displayOperator) &&
                    rec.Status == EltaRen.Motorpool.MotorpoolStatus.Available &&
                    aiAssignments.TryGetValue(rec.Config.Id, out string aiName))
                {
                    // AI driver branch: shown as InService with the AI's name
                    // as operator, while realStatus keeps the stored status.
                    displayOperator = aiName;
                    displayOperatorIsPlayer = false;
                    displayStatus = EltaRen.Motorpool.MotorpoolStatus.InService.ToString();
                }

                // Per-row "yours" flag: operatorIsMine is true only when the
                // row is currently checked out by THIS officer on THIS profile.
                bool operatorIsMine = rec.CurrentOperatorIsPlayer
                                   && string.Equals(rec.OperatorProfileId, currentProfileId, StringComparison.OrdinalIgnoreCase);

                // These keys are what the page reads. "status" may be the synthetic InService,
                // while "realStatus" always holds the stored value. "operatorIsAi" becomes true in
                // the AI branch because the displayed operator is then filled in while the stored
                // operator is blank. Missing timestamps become "" and present ones use the
                // round-trip "o" format.
                fleet.Add(new Dictionary<string, object>
                {
                    ["id"]               = rec.Config.Id ?? "",
                    ["displayName"]      = rec.Config.DisplayName ?? "",
                    ["modelName"]        = rec.Config.ModelName ?? "",
                    ["unitTypeName"]     = rec.Config.UnitTypeName ?? "",
                    ["rankRequired"]     = rec.Config.RankRequired,
                    ["rankRequiredName"] = RankNameOrEmpty(rec.Config.RankRequired),
                    ["rankLocked"]       = currentRank < rec.Config.RankRequired,
                    ["livery"]           = rec.Config.Livery,
                    ["primaryColor"]     = rec.Config.PrimaryColor,
                    ["secondaryColor"]   = rec.Config.SecondaryColor,
                    ["extras"]           = rec.Config.Extras ?? new List<int>(),
                    ["plate"]            = rec.Config.PlateText ?? "",
                    ["status"]           = displayStatus,
                    ["realStatus"]       = rec.Status.ToString(),
                    ["currentOperator"]  = displayOperator,
                    ["operatorIsPlayer"] = displayOperatorIsPlayer,
                    ["operatorIsMine"]   = operatorIsMine,
                    ["operatorIsAi"]     = !string.IsNullOrEmpty(displayOperator) && !displayOperatorIsPlayer && string.IsNullOrWhiteSpace(rec.CurrentOperator),
                    ["lastCheckOutAt"]   = rec.LastCheckOutAtUtc?.ToString("o") ?? "",
                    ["lastCheckInAt"]    = rec.LastCheckInAtUtc?.ToString("o")  ?? "",
                    ["engineHealth"]     = dyn.EngineHealth,
                    ["bodyHealth"]       = dyn.BodyHealth,
                    ["tankHealth"]       = dyn.TankHealth,
                    ["dirtLevel"]        = dyn.DirtLevel,
                    ["odometerMiles"]    = dyn.OdometerMiles,
                    ["oilLifePct"]       = dyn.OilLifePct,
                    ["collisionCount"]   = dyn.CollisionCount,
                    ["ticketsIssued"]    = dyn.TicketsIssued,
                    ["snapshotAt"]       = dyn.CapturedAtUtc.ToString("o"),
                    // Per-vehicle repair plan. progress is
                    // computed server-side, so a refresh mid-repair picks up
                    // wherever the shop actually is.
                    ["repairProgress"]     = EltaRen.Motorpool.MotorpoolRepairPlanner.Progress(rec, DateTime.UtcNow),
                    ["repairStartedAtUtc"] = rec.RepairStartedAtUtc?.ToString("o") ?? "",
                    ["repairEtaUtc"]       = rec.RepairEtaUtc?.ToString("o") ?? "",
                    ["repairCapPct"]       = rec.RepairCapPct,
                    ["repairTargetEngineHp"] = rec.RepairTargetEngineHp,
                    ["repairTargetBodyHp"]   = rec.RepairTargetBodyHp,
                    ["repairTargetTankHp"]   = rec.RepairTargetTankHp
                });
            }

            // The officer's rank, rank name and profile id are sent once at the top level beside
            // the row list. The page can compare them with each row's rankRequired and
            // operatorIsMine.
            var response = new Dictionary<string, object>
            {
                ["currentUserRank"]     = currentRank,
                ["currentUserRankName"] = CurrentUserRankName(),
                ["currentProfileId"]    = currentProfileId,
                ["fleet"]               = fleet
            };

            return response;
        }

        /// <summary>Rank name for a fleet rank requirement in the officer's department; "" when none is needed or the lookup fails.</summary>
        private static string RankNameOrEmpty(int rankIndex)
        {
            // A requirement of 0 or below means no rank is needed, so the name stays blank instead
            // of naming rank 0.
            if (rankIndex <= 0) return "";
            // The department falls back to "LSPD" when settings are missing. Any exception from
            // the rank lookup becomes "" so a single bad row cannot break serialisation.
            try { return Progression.Ranks.RankName(Core.UserSettingsStore.Snapshot()?.Department ?? "LSPD", rankIndex); }
            catch { return ""; }
        }

        /// <summary>The officer's current rank name (the progression store's rank, manual when progression is off).</summary>
        private static string CurrentUserRankName()
        {
            try
            {
                // Unlike RankNameOrEmpty, rank 0 is still looked up, so an officer at the lowest
                // rank gets a real name.
                int rank = Progression.ProgressionStore.Snapshot()?.CurrentRankIndex ?? 0;
                return Progression.Ranks.RankName(Core.UserSettingsStore.Snapshot()?.Department ?? "LSPD", rank);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Built-in and custom unit types go into separate lists with the same three keys. The
        /// isBuiltin flag is repeated per entry so the page can treat either list uniformly; null
        /// names and descriptions become "".
        /// </summary>
        private static object SerialiseMotorpoolUnitTypes()
        {
            var builtCopy = new List<object>();
            foreach (EltaRen.Motorpool.MotorpoolUnitType b in EltaRen.Motorpool.MotorpoolUnitTypeStore.Builtin)
            {
                builtCopy.Add(new Dictionary<string, object>
                {
                    ["name"]        = b.Name ?? "",
                    ["description"] = b.Description ?? "",
                    ["isBuiltin"]   = true
                });
            }
            var customCopy = new List<object>();
            foreach (EltaRen.Motorpool.MotorpoolUnitType c in EltaRen.Motorpool.MotorpoolUnitTypeStore.Customs())
            {
                customCopy.Add(new Dictionary<string, object>
                {
                    ["name"]        = c.Name ?? "",
                    ["description"] = c.Description ?? "",
                    ["isBuiltin"]   = false
                });
            }
            return new Dictionary<string, object>
            {
                ["builtins"] = builtCopy,
                ["customs"]  = customCopy
            };
        }

        /// <summary>
        /// Returns one vehicle's service history for the page. Failures come back as ok=false with
        /// a message rather than an exception.
        /// </summary>
        private object HandleGetMotorpoolVehicleHistory(Dictionary<string, object> msg)
        {
            try
            {
                // Requests must carry a "params" dictionary. A missing or wrongly typed params
                // value is rejected before any store access.
                if (!msg.TryGetValue("params", out object p) || !(p is Dictionary<string, object> d))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                string id = TryGetString(d, "vehicleId");
                if (string.IsNullOrWhiteSpace(id))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "vehicleId required." };
                EltaRen.Motorpool.MotorpoolVehicleRecord rec = EltaRen.Motorpool.MotorpoolFleetStore.Find(id);
                if (rec == null)
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Vehicle not found." };
                var entries = new List<object>();
                // A record with a null History returns ok=true with an empty entries list, not an
                // error.
                if (rec.History != null)
                {
                    // Newest-first.
                    foreach (EltaRen.Motorpool.ServiceHistoryEntry e in rec.History.OrderByDescending(x => x.AtUtc))
                    {
                        // A null Kind is reported as "Note", and a null operator or message as "".
                        entries.Add(new Dictionary<string, object>
                        {
                            ["atUtc"]    = e.AtUtc.ToString("o"),
                            ["kind"]     = e.Kind ?? "Note",
                            ["operator"] = e.Operator ?? "",
                            ["message"]  = e.Message ?? ""
                        });
                    }
                }
                return new Dictionary<string, object>
                {
                    ["ok"]      = true,
                    ["entries"] = entries
                };
            }
            catch (Exception ex)
            {
                Core.Log.Error("BridgeApi.HandleGetMotorpoolVehicleHistory threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Checks run in this order: one vehicle per profile, then the strict rank gate, then
        /// MotorpoolService.CheckOut, which has the final say and supplies its own error.
        /// </summary>
        private object HandleCheckOutMotorpoolVehicle(Dictionary<string, object> msg)
        {
            try
            {
                if (!msg.TryGetValue("params", out object p) || !(p is Dictionary<string, object> d))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                string id = TryGetString(d, "vehicleId");
                if (string.IsNullOrWhiteSpace(id))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "vehicleId required." };
                // The checkout is recorded under the current officer name and the active profile
                // id, with the same "default" fallback as the fleet serialiser.
                string callSign    = CurrentOfficerName();
                string profileId   = Core.ProfilesStore.Active?.Id ?? "default";
                EltaRen.Motorpool.MotorpoolVehicleRecord active = EltaRen.Motorpool.MotorpoolFleetStore.ActiveForProfile(profileId);
                // Asking for the vehicle the profile already holds is not blocked here; the id
                // comparison ignores case. The request then passes through to CheckOut. Any other
                // held vehicle is refused, and its id is returned so the page can point at it.
                if (active != null && active.Config != null
                    && !string.Equals(active.Config.Id, id, StringComparison.OrdinalIgnoreCase))
                    return new Dictionary<string, object>
                    {
                        ["ok"]              = false,
                        ["error"]           = "You already have '" + active.Config.DisplayName + "' checked out — return it first.",
                        ["activeVehicleId"] = active.Config.Id
                    };

                // When the id is unknown or has no Config, the rank gate is skipped, and CheckOut
                // is left to report the problem.
                EltaRen.Motorpool.MotorpoolVehicleRecord target = EltaRen.Motorpool.MotorpoolFleetStore.Find(id);
                if (target != null && target.Config != null)
                {
                    Core.UserSettings s = Core.UserSettingsStore.Snapshot();
                    // Only the tier "strict" (case-insensitive) blocks on rank; "lenient" or any
                    // other value lets a lower-ranked officer check out. Under strict, an officer
                    // at rank 1 asking for a rank-3 vehicle gets an error naming both ranks.
                    string tier = (s.MotorpoolLockingTier ?? "lenient").ToLowerInvariant();
                    int playerRank = 0;
                    // As in the fleet serialiser, an unreadable progression store counts as rank
                    // 0. Under strict, that blocks every vehicle requiring rank above 0.
                    try { playerRank = Progression.ProgressionStore.Snapshot()?.CurrentRankIndex ?? 0; }
                    catch { /* keep 0 */ }
                    if (tier == "strict" && playerRank < target.Config.RankRequired)
                    {
                        string dept = s.Department ?? "LSPD";
                        string gateName = Progression.Ranks.RankName(dept, target.Config.RankRequired);
                        string heldName = Progression.Ranks.RankName(dept, playerRank);
                        return new Dictionary<string, object>
                        {
                            ["ok"]    = false,
                            ["error"] = $"This vehicle requires {gateName} or higher. You're currently {heldName}."
                        };
                    }
                }

                string err;
                // CheckOut reports its reason through err. If it fails without one, a generic
                // message is used.
                bool success = EltaRen.Motorpool.MotorpoolService.CheckOut(id, callSign, profileId, out err);
                var result = new Dictionary<string, object> { ["ok"] = success };
                if (!success)
                    result["error"] = err ?? "Check-out failed.";
                return result;
            }
            catch (Exception ex)
            {
                Core.Log.Error("BridgeApi.HandleCheckOutMotorpoolVehicle threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private object HandleCheckInMotorpoolVehicle()
        {
            try
            {
                // Check-in needs no vehicle id. The service finds whatever the active profile
                // holds.
                string profileId = Core.ProfilesStore.Active?.Id ?? "default";
                string err;
                bool success = EltaRen.Motorpool.MotorpoolService.CheckIn(profileId, out err);
                var result = new Dictionary<string, object> { ["ok"] = success };
                if (!success)
                    result["error"] = err ?? "Check-in failed.";
                return result;
            }
            catch (Exception ex)
            {
                Core.Log.Error("BridgeApi.HandleCheckInMotorpoolVehicle threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private object HandleAddMotorpoolVehicle(Dictionary<string, object> msg)
        {
            try
            {
                // The vehicle config is read from the message. A null result means the request
                // carried no usable config.
                EltaRen.Motorpool.MotorpoolVehicle v = ReadVehicleConfig(msg);
                if (v == null)
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing vehicle config." };
                string id, err;
                // Add returns the stored vehicle's id on success and null on failure, with err
                // explaining why. That id is returned so the page can select the new row.
                id = EltaRen.Motorpool.MotorpoolFleetStore.Add(v, out err);
                var result = new Dictionary<string, object> { ["ok"] = id != null };
                if (id != null)
                    result["id"] = id;
                else
                    result["error"] = err ?? "Could not add vehicle.";
                return result;
            }
            catch (Exception ex)
            {
                Core.Log.Error("BridgeApi.HandleAddMotorpoolVehicle threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private object HandleUpdateMotorpoolVehicle(Dictionary<string, object> msg)
        {
            try
            {
                EltaRen.Motorpool.MotorpoolVehicle v = ReadVehicleConfig(msg);
                // Updates are matched by the config's Id, so a config without one is rejected
                // before reaching the store.
                if (v == null || string.IsNullOrWhiteSpace(v.Id))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Vehicle id required." };
                string err;
                bool success = EltaRen.Motorpool.MotorpoolFleetStore.Update(v, out err);
                var result = new Dictionary<string, object> { ["ok"] = success };
                if (!success)
                    result["error"] = err ?? "Could not update vehicle.";
                return result;
            }
            catch (Exception ex)
            {
                Core.Log.Error("BridgeApi.HandleUpdateMotorpoolVehicle threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private object HandleRemoveMotorpoolVehicle(Dictionary<string, object> msg)
        {
            try
            {
                if (!msg.TryGetValue("params", out object p) || !(p is Dictionary<string, object> d))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                string id = TryGetString(d, "id");
                if (string.IsNullOrWhiteSpace(id))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "id required." };
                // Remove gives only true or false, so every failure is reported as "Vehicle not
                // found.".
                bool ok = EltaRen.Motorpool.MotorpoolFleetStore.Remove(id);
                var result = new Dictionary<string, object> { ["ok"] = ok };
                if (!ok)
                    result["error"] = "Vehicle not found.";
                return result;
            }
            catch (Exception ex)
            {
                Core.Log.Error("BridgeApi.HandleRemoveMotorpoolVehicle threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private object HandlePreviewMotorpoolVehicle(Dictionary<string, object> msg)
        {
            try
            {
                EltaRen.Motorpool.MotorpoolVehicle v = ReadVehicleConfig(msg);
                // A preview needs only a model name; other config fields are passed to
                // SpawnPreview as they are.
                if (v == null || string.IsNullOrWhiteSpace(v.ModelName))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Model name required." };
                bool ok = EltaRen.Motorpool.MotorpoolService.SpawnPreview(v);
                var result = new Dictionary<string, object> { ["ok"] = ok };
                if (!ok)
                    result["error"] = "Preview spawn failed (model invalid or pathing blocked).";
                return result;
            }
            catch (Exception ex)
            {
                Core.Log.Error("BridgeApi.HandlePreviewMotorpoolVehicle threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private object HandleSetMotorpoolVehicleStatus(Dictionary<string, object> msg)
        {
            try
            {
                if (!msg.TryGetValue("params", out object p) || !(p is Dictionary<string, object> d))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                string id = TryGetString(d, "id");
                string statusStr = TryGetString(d, "status");
                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(statusStr))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "id + status required." };
                // Parsing ignores case, so "maintenance" and "Maintenance" both match.
                if (!Enum.TryParse<EltaRen.Motorpool.MotorpoolStatus>(statusStr, true, out EltaRen.Motorpool.MotorpoolStatus newStatus))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Unknown status." };
                // Route the Maintenance transition through the lazy-repair
                // planner so the per-vehicle drift target picks up the active
                // Motorpool Fleet Budget the moment the status flips. Any other
                // transition clears any prior plan.
                string budgetTier = Core.UserSettingsStore.Snapshot()?.MotorpoolFleetBudget ?? "high";
                bool ok = EltaRen.Motorpool.MotorpoolFleetStore.MutateRecord(id, r =>
                {
                    // Setting the current status again changes nothing, so an existing repair plan
                    // and operator are kept.
                    if (r.Status == newStatus) return;
                    r.Status = newStatus;
                    // Available always releases anyone holding the slot.
                    if (newStatus == EltaRen.Motorpool.MotorpoolStatus.Available)
                    {
                        // Clearing all three operator fields and the repair plan lets the vehicle
                        // be checked out again at once.
                        r.CurrentOperator = "";
                        r.CurrentOperatorIsPlayer = false;
                        r.OperatorProfileId = "";
                        EltaRen.Motorpool.MotorpoolRepairPlanner.Clear(r);
                        return;
                    }
                    if (newStatus == EltaRen.Motorpool.MotorpoolStatus.Maintenance)
                    {
                        // Entering Maintenance starts a plan from the current budget and time. The
                        // operator fields are left as they are here, unlike in send-to-shop.
                        EltaRen.Motorpool.MotorpoolRepairPlanner.StartRepair(r, budgetTier, DateTime.UtcNow);
                        return;
                    }
                    // Any other status, such as InService or Destroyed, drops the repair plan but
                    // keeps the current operator.
                    EltaRen.Motorpool.MotorpoolRepairPlanner.Clear(r);
                });
                if (ok)
                    EltaRen.Motorpool.MotorpoolFleetStore.AppendHistory(id, "StatusChange", "admin", $"Status changed to {newStatus}");
                return new Dictionary<string, object> { ["ok"] = ok };
            }
            catch (Exception ex)
            {
                Core.Log.Error("BridgeApi.HandleSetMotorpoolVehicleStatus threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // Send To Shop. Takes a vehicle out of service for
        // repair. The caller specifies only the vehicle id; the planner is
        // responsible for caps + ETA. Refuses while the player has the
        // vehicle checked out and when the vehicle is Destroyed.
        private object HandleSendMotorpoolVehicleToShop(Dictionary<string, object> msg)
        {
            try
            {
                if (!msg.TryGetValue("params", out object p) || !(p is Dictionary<string, object> d))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                string id = TryGetString(d, "id");
                if (string.IsNullOrWhiteSpace(id))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "id required." };
                EltaRen.Motorpool.MotorpoolVehicleRecord rec = EltaRen.Motorpool.MotorpoolFleetStore.Find(id);
                if (rec == null || rec.Config == null)
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Vehicle not found." };
                // Only a player checkout blocks the shop. An AI driver exists only in the
                // serialised overlay and is not stored on the record, so it is not checked here.
                if (rec.CurrentOperatorIsPlayer)
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Check the vehicle in before sending it to the shop." };
                if (rec.Status == EltaRen.Motorpool.MotorpoolStatus.Destroyed)
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Vehicle is destroyed — not repairable through the shop." };
                // Maintenance with an ETA already set is reported as success with
                // alreadyInProgress and left untouched. Maintenance without an ETA falls through
                // and gets a new plan below.
                if (rec.Status == EltaRen.Motorpool.MotorpoolStatus.Maintenance)
                {
                    // Already in Maintenance — treat as idempotent. If a plan
                    // exists, leave it; if not, start one now.
                    if (rec.RepairEtaUtc.HasValue)
                        return new Dictionary<string, object> { ["ok"] = true, ["alreadyInProgress"] = true };
                }
                string budgetTier = Core.UserSettingsStore.Snapshot()?.MotorpoolFleetBudget ?? "high";
                // The mutation forces Maintenance, clears any non-player operator and starts a
                // plan from the budget read just above. This covers both fresh sends and
                // Maintenance records that had no plan.
                bool ok = EltaRen.Motorpool.MotorpoolFleetStore.MutateRecord(id, r =>
                {
                    r.Status = EltaRen.Motorpool.MotorpoolStatus.Maintenance;
                    r.CurrentOperator = "";
                    r.CurrentOperatorIsPlayer = false;
                    r.OperatorProfileId = "";
                    EltaRen.Motorpool.MotorpoolRepairPlanner.StartRepair(r, budgetTier, DateTime.UtcNow);
                });
                if (ok)
                    EltaRen.Motorpool.MotorpoolFleetStore.AppendHistory(id, "StatusChange", "shop", $"Sent to shop — repair scheduled (budget cap {EltaRen.Motorpool.MotorpoolRepairPlanner.CapPercentForBudget(budgetTier)}%).");
                return new Dictionary<string, object> { ["ok"] = ok };
            }
            catch (Exception ex)
            {
                Core.Log.Error("BridgeApi.HandleSendMotorpoolVehicleToShop threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // Admin "Fix Now" — bypasses the repair timer and applies the
        // budget's cap-percent restore to the saved snapshot immediately,
        // re-applies the saved cosmetics, and returns the vehicle to
        // Available.
        private object HandleFixMotorpoolVehicleNow(Dictionary<string, object> msg)
        {
            try
            {
                if (!msg.TryGetValue("params", out object p) || !(p is Dictionary<string, object> d))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                string id = TryGetString(d, "id");
                if (string.IsNullOrWhiteSpace(id))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "id required." };
                EltaRen.Motorpool.MotorpoolVehicleRecord rec = EltaRen.Motorpool.MotorpoolFleetStore.Find(id);
                if (rec == null || rec.Config == null)
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Vehicle not found." };
                if (rec.CurrentOperatorIsPlayer)
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Check the vehicle in before requesting an instant fix." };
                if (rec.Status == EltaRen.Motorpool.MotorpoolStatus.Destroyed)
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Vehicle is destroyed — cannot be fixed through the shop." };
                // Instant fixes use the same budget tier as timed repairs, so the finish level is
                // the same either way.
                string budgetTier = Core.UserSettingsStore.Snapshot()?.MotorpoolFleetBudget ?? "high";
                int capPct = EltaRen.Motorpool.MotorpoolRepairPlanner.CapPercentForBudget(budgetTier);
                // The cap percent is scaled to a health value; for example, a cap of 75 gives 1000
                // × 0.75 = 750.
                float capHp = 1000f * (capPct / 100f);
                bool ok = EltaRen.Motorpool.MotorpoolFleetStore.MutateRecord(id, r =>
                {
                    // A record with no saved state snapshot has nothing to restore, so it is left
                    // as it is, including its status.
                    if (r == null || r.LastSnapshot == null) return;
                    // Top every bar up to the cap. Use Math.Max so a vehicle that
                    // somehow has higher-than-cap health isn't dropped down —
                    // the cap is "you can finish at most this much", not "you
                    // can't have more".
                    r.LastSnapshot.EngineHealth = Math.Max(r.LastSnapshot.EngineHealth, capHp);
                    // Body and tank follow the same rule as engine: raised to the cap, never
                    // lowered. For example, body at 400 with a cap of 750 becomes 750, while body
                    // at 900 stays 900.
                    r.LastSnapshot.BodyHealth   = Math.Max(r.LastSnapshot.BodyHealth,   capHp);
                    r.LastSnapshot.TankHealth   = Math.Max(r.LastSnapshot.TankHealth,   capHp);
                    // Dirt is cleared and oil life reset to full whatever the budget, and the
                    // capture time moves to now so the row shows a fresh snapshot.
                    r.LastSnapshot.DirtLevel    = 0f;
                    r.LastSnapshot.OilLifePct   = 100d;
                    r.LastSnapshot.CapturedAtUtc = DateTime.UtcNow;
                    EltaRen.Motorpool.MotorpoolRepairPlanner.RestoreCosmetics(r.LastSnapshot);
                    // The vehicle returns to Available and its plan is cleared. Operator fields
                    // are not touched here because player-held vehicles were refused above.
                    r.Status = EltaRen.Motorpool.MotorpoolStatus.Available;
                    EltaRen.Motorpool.MotorpoolRepairPlanner.Clear(r);
                });
                if (ok)
                    EltaRen.Motorpool.MotorpoolFleetStore.AppendHistory(id, "Maintenance", "shop", $"Instant fix applied — restored to {capPct}% (budget {budgetTier}).");
                // capPct and budgetTier are sent back even when ok is false, so the page can show
                // which budget was applied.
                return new Dictionary<string, object>
                {
                    ["ok"]         = ok,
                    ["capPct"]     = capPct,
                    ["budgetTier"] = budgetTier
                };
            }
            catch (Exception ex)
            {
                Core.Log.Error("BridgeApi.HandleFixMotorpoolVehicleNow threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Name and description are passed to the store as read from params. Checks for empty or
        /// duplicate names are left to MotorpoolUnitTypeStore.Add.
        /// </summary>
        private object HandleAddMotorpoolUnitType(Dictionary<string, object> msg)
        {
            try
            {
                if (!msg.TryGetValue("params", out object p) || !(p is Dictionary<string, object> d))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                string name = TryGetString(d, "name");
                string description = TryGetString(d, "description");
                string saved, err;
                // On success the store returns the name it saved, which is echoed back as "name".
                // A null return means failure, with err giving the reason.
                saved = EltaRen.Motorpool.MotorpoolUnitTypeStore.Add(name, description, out err);
                var result = new Dictionary<string, object> { ["ok"] = saved != null };
                if (saved != null)
                    result["name"] = saved;
                else
                    result["error"] = err ?? "Could not add unit type.";
                return result;
            }
            catch (Exception ex)
            {
                Core.Log.Error("BridgeApi.HandleAddMotorpoolUnitType threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }
    }
}
