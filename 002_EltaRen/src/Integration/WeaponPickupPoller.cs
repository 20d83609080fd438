using System;
using System.Collections.Generic;
using System.Linq;
using Rage;
using Rage.Native;
using EltaRen.Activity;
using EltaRen.Core;
using EltaRen.Data;
using EltaRen.Weapons;

namespace EltaRen.Integration
{
    /// <summary>
    /// Polling-based pickup detector.
    ///
    /// Why polling instead of detours? Two reasons:
    ///
    /// 1. Whichever native we detour, we still need to resolve the
    ///    weapon hash to a name to classify it and to dedupe against
    ///    our catalog. There is no hash-to-name native, so we keep
    ///    our own hash-to-name table and diff the inventory instead.
    ///
    /// 2. Detours are a maintenance burden when the game updates.
    ///    A polling diff that reads inventory every 750 ms is
    ///    resilient against native renames or new weapon types.
    ///
    /// Algorithm per tick (every 750 ms):
    ///   a. Snapshot the player's current firearm hashes via
    ///      HAS_PED_GOT_WEAPON over the known-asset table, plus the
    ///      inventory's weapon descriptors.
    ///   b. Diff against the previous tick's snapshot — new hashes
    ///      are pickups; gone hashes are ignored.
    ///   c. For each new hash:
    ///      - skip it if it was minted within the refire window,
    ///      - resolve to asset name via the in-process table,
    ///        falling back to the inventory descriptor,
    ///      - skip non-firearms,
    ///      - determine the most likely dropper — the closest
    ///        dead or ragdolled NPC within 5 m; if none,
    ///        the gun is recorded as unattached,
    ///      - look up WeaponCatalog.Entry from the asset name,
    ///      - synthesize status and serial via WeaponSerialPool,
    ///      - resolve the owner, persist the gun, log activity.
    ///
    /// Cost: one inventory check + one HashSet diff every
    /// 750 ms. Negligible in steady state; spikes only when the
    /// player actually picks something up.
    /// </summary>
    internal static class WeaponPickupPoller
    {
        private const int PollIntervalMs = 750;
        /// <summary>
        /// Radius in metres around the player. Only downed human peds inside it can count as the
        /// dropper.
        /// </summary>
        private const float DropperScanRadius = 5.0f;
        /// <summary>
        /// Same-hash pickups within 30 seconds of the last one are dropped. This covers a gun that
        /// leaves the inventory and comes back.
        /// </summary>
        private const int RefireWindowSeconds = 30;

        private static GameFiber _fiber;
        /// <summary>
        /// Written by Start/Stop and read by the poll fiber on every loop pass, so the loop sees a
        /// Stop without caching the flag.
        /// </summary>
        private static volatile bool _running;
        private static bool _baselineSeeded;

        public static void Start()
        {
            if (_running) return;
            _running = true;
            _baselineSeeded = false;
            // Clearing both sets here means a restart neither inherits the old baseline nor stays
            // blocked by refire timestamps from the previous run.
            lock (_lock) { _lastSeen.Clear(); _recentMints.Clear(); }
            _fiber = GameFiber.StartNew(PollLoop, "EltaRen.WeaponPickupPoller");
            Log.Info("WeaponPickupPoller: started (polling player inventory for ground pickups).");
        }

        public static void Stop()
        {
            _running = false;
            // The fiber isn't joined or aborted; it leaves the loop the next time it checks
            // _running, after its current tick or sleep.
            _fiber = null;
            _baselineSeeded = false;
            lock (_lock) { _lastSeen.Clear(); _recentMints.Clear(); }
            Log.Info("WeaponPickupPoller: stopped.");
        }

        // ---- Poll loop ---------------------------------------

        private static void PollLoop()
        {
            while (_running)
            {
                try { Tick(); }
                catch (Exception ex)
                {
                    // Throttle — roughly one warning per 10 s so spam doesn't drown the log.
                    if (Environment.TickCount % 10000 < PollIntervalMs)
                        Log.Warn("WeaponPickupPoller.Tick: " + ex.GetType().Name + ": " + ex.Message);
                }
                // A sleep that throws during shutdown is swallowed, and the loop then re-checks
                // _running.
                try { GameFiber.Sleep(PollIntervalMs); }
                catch { /* shutdown race */ }
            }
        }

        private static int _lastDiagLogTick;
        private const int DiagLogIntervalMs = 15000;

        private static void Tick()
        {
            Ped player = null;
            // Reading the local player can fail during load or teardown. The tick just skips
            // instead of throwing into the warning throttle.
            try { player = Game.LocalPlayer?.Character; } catch { }
            if (player == null) return;
            // Exists() can throw on a stale handle, and that case is treated the same as a missing
            // player.
            try { if (!player.Exists()) return; } catch { return; }

            var current = SnapshotPlayerFirearms(player);
            if (current == null) return;

            // Throttled diagnostic: tells us we're actually doing work, even when no
            // pickups happen. Logged every 15 s.
            int now = Environment.TickCount;
            // Subtracting the two TickCount values still gives the elapsed time after TickCount
            // wraps to negative, because int arithmetic is unchecked by default.
            if (now - _lastDiagLogTick > DiagLogIntervalMs)
            {
                _lastDiagLogTick = now;
                // Only the first 8 hashes are listed to keep the log line short. HashSet order
                // isn't defined, so which 8 appear can vary.
                string sample = current.Count == 0 ? "(empty)" :
                    string.Join(", ", current.Take(8).Select(h => "0x" + h.ToString("X8")));
                Log.Info($"WeaponPickupPoller: tick OK — {current.Count} firearm hash(es) in inventory: {sample}.");
            }

            // First tick after Start: seed the baseline without firing pickups —
            // otherwise the player's existing inventory mints records on startup.
            if (!_baselineSeeded)
            {
                lock (_lock)
                {
                    _lastSeen.Clear();
                    foreach (var h in current) _lastSeen.Add(h);
                }
                // The flag is set after the lock, on the fiber that alone reads it during polling.
                // Start and Stop reset it so the first tick after a restart seeds again.
                _baselineSeeded = true;
                Log.Info($"WeaponPickupPoller: baseline seeded with {current.Count} firearm(s).");
                return;
            }

            List<uint> newcomers;
            lock (_lock)
            {
                newcomers = new List<uint>();
                foreach (uint h in current)
                    if (!_lastSeen.Contains(h)) newcomers.Add(h);

                // Replace baseline. (We don't care about drops/holsters — holstering
                // an existing gun is the *common* case, and we explicitly want to
                // ignore it — but we DO need to consume the diff so the next tick's
                // newcomers don't keep retriggering the same hash.)
                _lastSeen.Clear();
                foreach (uint h in current) _lastSeen.Add(h);
            }

            if (newcomers.Count == 0) return;
            Log.Info($"WeaponPickupPoller: detected {newcomers.Count} new firearm hash(es): " +
                     string.Join(", ", newcomers.Select(h => $"0x{h:X8}")));

            foreach (uint hash in newcomers)
            {
                // Each pickup is isolated, so one throwing hash doesn't stop the others in the
                // same tick. Its refire timestamp is already set and the baseline has already
                // taken it in, so it is not retried on the next tick.
                try { ProcessPickup(player, hash); }
                catch (Exception ex) { Log.Warn("WeaponPickupPoller: ProcessPickup threw — " + ex.Message); }
            }
        }

        // ---- Per-pickup processing ---------------------------

        private static void ProcessPickup(Ped player, uint hash)
        {
            // De-dupe: in-process recent-mint guard.
            lock (_lock)
            {
                // Refire guard. The timestamp is written before the asset name is resolved, so
                // even a hash later rejected as a non-firearm blocks itself for the window. For
                // example, a hash minted at t=0 that shows up as new again at t=20 s is skipped,
                // but at t=31 s it is processed and the timestamp resets.
                if (_recentMints.TryGetValue(hash, out var when))
                    if ((DateTime.Now - when).TotalSeconds < RefireWindowSeconds) return;
                _recentMints[hash] = DateTime.Now;
            }

            // Resolve to asset name. Try the known-hash table first, then fall
            // back to the player's inventory descriptor.
            string assetName = TryGetAssetName(hash);
            if (!IsFirearmAssetName(assetName)) return;

            string pretty = PrettyFromAssetName(assetName);

            // Catalog lookup or fallback to name-based classifier.
            var entry = WeaponCatalog.LookupByAssetName(assetName)
                        ?? WeaponCatalog.ClassifyByName(pretty, assetName);

            // Resolve nearest downed NPC as the dropper.
            var dropper = ResolveLikelyDropper(player);

            // Synthesize serial off the dropper's identity key, or "ground" without a dropper.
            string seedDropper = dropper?.IdentityKey ?? "ground";
            string seed = WeaponSerialPool.BuildSeed(seedDropper, pretty, "Ground Pickup");
            var status = WeaponSerialPool.SynthesizeStatus(seed);
            // A scratched-serial status leaves SerialNumber null. The log then prints "—", and the
            // activity detail shows only the status.
            string serial = status == WeaponStatus.ScratchedSN
                ? null : WeaponSerialPool.SynthesizeSerial(seed);

            var owner = WeaponOwnerResolver.Resolve(dropper, status, seed);

            var record = new WeaponRecord
            {
                Id                 = Guid.NewGuid().ToString("N"),
                SerialNumber       = serial,
                Status             = status,
                Make               = entry.Make,
                Model              = entry.Model,
                Type               = entry.Type,
                Caliber            = entry.Caliber,
                OwnerName          = owner.OwnerName,
                OwnerDob           = owner.OwnerDob,
                OwnerHasCcw        = owner.OwnerHasCcw,
                OwnerIsCarrier     = owner.OwnerIsCarrier,
                DiscoveredAt       = DateTime.Now,
                DiscoveredFromPedId = dropper?.IdentityKey,
                DiscoveredFromName  = dropper?.FullName,
                DiscoveredVia      = "Ground Pickup",
                Notes              = dropper == null
                                   ? "Picked up off the ground (no nearby dropper)"
                                   : "Picked up off the ground near " + dropper.FullName,
            };
            // The owner ID is assigned after the record is built because EnsureOwnerRecord takes
            // the finished record.
            record.OwnerPedId = WeaponOwnerResolver.EnsureOwnerRecord(record);

            var upserted = WeaponsStore.Add(record);
            // A null result from Add means nothing was stored, so neither the log line nor the
            // activity entry is written.
            if (upserted == null) return;

            string gunLabel = (record.Make + " " + record.Model).Trim();
            string holding  = dropper != null ? " near " + dropper.FullName : " (unattached)";
            Log.Info($"Ground pickup catalogued: {gunLabel} (SN {serial ?? "—"}){holding}.");
            ActivityLog.Log(
                category:  "id_check",
                headline:  "Picked up firearm: " + gunLabel,
                detail:    serial != null ? $"SN {serial} · {status}" : status.ToString(),
                pedId:     dropper?.IdentityKey,
                pedName:   dropper?.FullName);
        }

        // ---- Inventory snapshot + asset resolution ------------

        private static HashSet<uint> SnapshotPlayerFirearms(Ped player)
        {
            var hashes = new HashSet<uint>();

            // Path A (preferred): native HAS_PED_GOT_WEAPON against each firearm
            // hash in our known-asset table. Tried first with an int return and a
            // bool argument, then with a bool return and an int argument; a hash
            // for which both fail is skipped.
            bool nativeSucceeded = false;
            try
            {
                // Only hashes in the known-asset table can be found this way. Path B catches
                // anything outside the table.
                foreach (uint testHash in _hashToAssetName.Keys)
                {
                    bool has;
                    try
                    {
                        // The first call shape reads the result as int and passes the last
                        // argument as bool. If that throws, the second shape reads bool and passes
                        // int.
                        int r = NativeFunction.CallByName<int>("HAS_PED_GOT_WEAPON",
                            (NativeArgument)player,
                            (NativeArgument)testHash,
                            (NativeArgument)false);
                        has = r != 0;
                    }
                    catch
                    {
                        try
                        {
                            bool b = NativeFunction.CallByName<bool>("HAS_PED_GOT_WEAPON",
                                (NativeArgument)player,
                                (NativeArgument)testHash,
                                (NativeArgument)0);
                            has = b;
                        }
                        catch { continue; }
                    }
                    if (has) hashes.Add(testHash);
                }
                // Set only if the whole loop finishes. Hashes that fail both call shapes are
                // skipped without failing the path.
                nativeSucceeded = true;
            }
            catch (Exception ex)
            {
                Log.Warn("SnapshotPlayerFirearms native path failed: " + ex.Message);
            }

            // Path B: walk Inventory.Weapons and add each descriptor's asset hash.
            bool sdkSucceeded = false;
            try
            {
                var inv = player.Inventory;
                if (inv != null)
                {
                    var collection = inv.Weapons;
                    if (collection != null)
                    {
                        foreach (var wd in collection)
                        {
                            if (wd == null) continue;
                            try
                            {
                                uint h = wd.Asset.Hash;
                                // A zero asset hash is left out so it can never show up as a
                                // newcomer.
                                if (h != 0) hashes.Add(h);
                            }
                            catch { /* descriptor shape unknown */ }
                        }
                    }
                }
                sdkSucceeded = true;
            }
            catch (Exception ex)
            {
                Log.Warn("SnapshotPlayerFirearms SDK path failed: " + ex.Message);
            }

            // Null, rather than an empty set, means neither path could read the inventory. Tick
            // then returns before touching _lastSeen, so a failed read can't empty the baseline
            // and make every gun the player holds look new on the next tick.
            if (!nativeSucceeded && !sdkSucceeded) return null;
            return hashes;
        }

        internal static string TryHashToAssetName(uint hash) =>
            _hashToAssetName.TryGetValue(hash, out var n) ? n : null;

        private static string TryGetAssetName(uint hash)
        {
            // A table hit returns without going back to the inventory. Inventory descriptors are
            // only searched for hashes found by path B.
            if (_hashToAssetName.TryGetValue(hash, out var known)) return known;

            // Try the player inventory descriptor — gives us the asset
            // directly, no hash-to-name lookup needed.
            try
            {
                var player = Game.LocalPlayer?.Character;
                if (player == null || !player.Exists()) return null;
                foreach (var wd in player.Inventory.Weapons)
                {
                    if (wd == null) continue;
                    try
                    {
                        // The descriptor's own asset name is used for hashes outside the table, so
                        // those are classified by that name.
                        if (wd.Asset.Hash == hash) return wd.Asset.ToString();
                    }
                    catch { }
                }
            }
            catch { }

            return null;
        }

        private static bool IsFirearmAssetName(string assetName)
        {
            if (string.IsNullOrEmpty(assetName)) return false;
            string lower = assetName.ToLowerInvariant();
            // The "weapon_" prefix check is case-insensitive because the name is lowered first. An
            // inventory descriptor name without that prefix is never treated as a firearm.
            if (!lower.StartsWith("weapon_")) return false;
            // Skip non-firearms outright.
            string[] skipTokens = new[]
            {
                "unarmed", "dagger", "weapon_bat", "bottle", "crowbar", "flashlight",
                "golfclub", "hammer", "hatchet", "knuckle", "knife", "machete",
                "switchblade", "nightstick", "wrench", "battleaxe", "poolcue",
                "stone_hatchet", "grenade", "bzgas", "molotov", "stickybomb",
                "proxmine", "snowball", "pipebomb", "ball", "smokegrenade",
                "flare", "fireextinguisher", "petrolcan", "hazardcan",
                "fertilizercan", "firework", "rpg", "stinger", "homingrifle",
                "compactlauncher", "rayminigun", "rayrifle", "raypistol",
                "emplauncher", "grenadelauncher", "minigun", "railgun",
                "digiscanner", "gadget", "parachute", "nightvision"
            };
            // The skip tokens must run before the firearm tokens. For example, "weapon_raypistol"
            // contains "pistol" and would pass otherwise, and "weapon_grenadelauncher" is only
            // rejected here.
            foreach (var skip in skipTokens)
                if (lower.Contains(skip)) return false;
            // Plain substring matching, so "weapon_combatpdw" passes on "pdw" and
            // "weapon_gusenberg" passes on "gusenberg".
            return lower.Contains("pistol") || lower.Contains("revolver") ||
                   lower.Contains("rifle") || lower.Contains("smg") ||
                   lower.Contains("shotgun") || lower.Contains("sniper") ||
                   lower.Contains("carbine") || lower.Contains("musket") ||
                   lower.Contains("gusenberg") || lower.Contains("mg") ||
                   lower.Contains("pdw");
        }

        private static string PrettyFromAssetName(string assetName)
        {
            // "Firearm" is only a fallback, and ProcessPickup never reaches it because empty names
            // are rejected first.
            if (string.IsNullOrEmpty(assetName)) return "Firearm";
            string s = assetName;
            // Worked example: "weapon_pistol_mk2" becomes "pistol_mk2", then "pistol Mk2", then
            // "pistol mk2", and finally "Pistol Mk2". The prefix strip is case-sensitive, so
            // "WEAPON_PISTOL" would keep its "Weapon " prefix.
            if (s.StartsWith("weapon_")) s = s.Substring("weapon_".Length);
            s = s.Replace("_mk2", " Mk2");
            s = s.Replace("_", " ");
            // The name is lowered first because ToTitleCase leaves all-caps words unchanged.
            return System.Globalization.CultureInfo.InvariantCulture.TextInfo
                       .ToTitleCase(s.ToLowerInvariant());
        }

        private static PedRecord ResolveLikelyDropper(Ped player)
        {
            try
            {
                var here = player.Position;
                var entities = World.GetEntities(here, DropperScanRadius,
                    GetEntitiesFlags.ConsiderHumanPeds | GetEntitiesFlags.ExcludePlayerPed);
                // No downed ped nearby means the gun is recorded as unattached. The serial seed
                // then uses "ground" instead of an identity key.
                if (entities == null || entities.Length == 0) return null;

                Ped best = null;
                float bestDist = float.MaxValue;
                foreach (var e in entities)
                {
                    var ped = e as Ped;
                    if (ped == null) continue;
                    bool exists;
                    try { exists = ped.Exists(); } catch { exists = false; }
                    if (!exists) continue;
                    bool downed = false;
                    // If either read throws, the ped counts as not downed and is ignored.
                    try { downed = ped.IsDead || ped.IsRagdoll; } catch { }
                    if (!downed) continue;

                    Vector3 pp;
                    try { pp = ped.Position; } catch { continue; }
                    float dx = pp.X - here.X, dy = pp.Y - here.Y, dz = pp.Z - here.Z;
                    // Squared distance is enough to find the closest ped, so no square root is
                    // taken. Within the 5 m radius the value stays at or below about 25.
                    float d = dx * dx + dy * dy + dz * dz;
                    if (d < bestDist) { bestDist = d; best = ped; }
                }
                if (best == null) return null;

                // Persist the dropper and keep tracking the live ped.
                var body = PedRecord.SnapshotFrom(best, "Dropped Firearm");
                RecordsStore.Add(body);
                LivePedTracker.Track(body.IdentityKey, best);
                return body;
            }
            catch (Exception ex)
            {
                // Any failure here is logged and degrades to "no dropper", so the pickup is still
                // catalogued.
                Log.Warn("WeaponPickupPoller: ResolveLikelyDropper failed — " + ex.Message);
                return null;
            }
        }

        // ---- State ------------------------------------------

        private static readonly HashSet<uint> _lastSeen = new HashSet<uint>();
        private static readonly Dictionary<uint, DateTime> _recentMints = new Dictionary<uint, DateTime>();
        private static readonly object _lock = new object();

        // Hash → asset name table covering every firearm we can mint, so the
        // diff path doesn't depend on a hash-to-name native.
        private static readonly Dictionary<uint, string> _hashToAssetName = new Dictionary<uint, string>
        {
            { 453432689,   "weapon_pistol"            },
            { 3219281620,  "weapon_pistol_mk2"       },
            { 1593441988,  "weapon_combatpistol"     },
            { 584646201,   "weapon_appistol"         },
            { 2578377531,  "weapon_pistol50"         },
            { 3218215474,  "weapon_snspistol"        },
            { 2285322324,  "weapon_snspistol_mk2"    },
            { 3523564046,  "weapon_heavypistol"      },
            { 137902532,   "weapon_vintagepistol"    },
            { 727643628,   "weapon_ceramicpistol"    },
            { 3696079510,  "weapon_marksmanpistol"   },
            { 2548703416,  "weapon_doubleaction"     },
            { 3249783761,  "weapon_revolver"         },
            { 3415619887,  "weapon_revolver_mk2"     },
            { 2441047180,  "weapon_navyrevolver"     },
            { 324215364,   "weapon_microsmg"         },
            { 736523883,   "weapon_smg"              },
            { 2024373456,  "weapon_smg_mk2"          },
            { 4024951519,  "weapon_assaultsmg"       },
            { 171789620,   "weapon_combatpdw"        },
            { 3675956304,  "weapon_machinepistol"    },
            { 3173288789,  "weapon_minismg"          },
            { 3220176749,  "weapon_assaultrifle"     },
            { 961495388,   "weapon_assaultrifle_mk2" },
            { 2210333304,  "weapon_carbinerifle"     },
            { 4208062921,  "weapon_carbinerifle_mk2" },
            { 2937143193,  "weapon_advancedrifle"    },
            { 3231910285,  "weapon_specialcarbine"   },
            { 2526821735,  "weapon_specialcarbine_mk2"},
            { 2132975508,  "weapon_bullpuprifle"     },
            { 2228681469,  "weapon_bullpuprifle_mk2" },
            { 1649403952,  "weapon_compactrifle"     },
            { 2640438543,  "weapon_militaryrifle"    },
            { 3347935668,  "weapon_heavyrifle"       },
            { 487013001,   "weapon_pumpshotgun"      },
            { 1432025498,  "weapon_pumpshotgun_mk2"  },
            { 2017895192,  "weapon_sawnoffshotgun"   },
            { 3800352039,  "weapon_assaultshotgun"   },
            { 2227010557,  "weapon_bullpupshotgun"   },
            { 984333226,   "weapon_heavyshotgun"     },
            { 317205821,   "weapon_autoshotgun"      },
            { 94989220,    "weapon_combatshotgun"    },
            { 2828843422,  "weapon_musket"           },
            { 2828843417,  "weapon_musket"           },
            { 100416529,   "weapon_sniperrifle"      },
            { 205991906,   "weapon_heavysniper"      },
            { 177293209,   "weapon_heavysniper_mk2"  },
            { 3342088282,  "weapon_marksmanrifle"    },
            { 1785463520,  "weapon_marksmanrifle_mk2"},
            { 2634544996,  "weapon_mg"               },
            { 2144741730,  "weapon_combatmg"         },
            { 3686625920,  "weapon_combatmg_mk2"     },
            { 1627465347,  "weapon_gusenberg"        }
        };
    }
}
