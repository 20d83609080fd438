using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using EltaRen.Activity;
using EltaRen.Core;
using EltaRen.Data;
using EltaRen.Weapons;

namespace EltaRen.Integration
{
    /// <summary>
    /// Tails the RagePluginHook log for PolicingRedefined's
    /// <c>OnNetworkPlayerCollectedAmbientPickup: Collected 'Pistol9' (-1045183535)</c>
    /// events and catalogues the matching weapon into EltaRen's WeaponsStore.
    ///
    /// <para>The logged hash is resolved to an asset name where possible, the pickup is
    /// checked to be a firearm, and a weapon record with a synthesized status, serial
    /// and owner is stored.</para>
    ///
    /// <para>The log line doesn't name the ped that dropped the weapon, so the nearest
    /// dead or ragdolled ped within 5 m of the player is used as the likely dropper.</para>
    /// </summary>
    internal static class PrPickupLogTail
    {
        // Pickup events aren't latency-sensitive, and trailing the log file with
        // FileShare.ReadWrite means we don't compete with the log writer.
        private const int PollIntervalMs = 500;

        // Mute re-entry on the SAME hash within a window, so a duplicate
        // <c>Collected</c> log line a few ms apart doesn't create two records.
        private const int SameHashCooldownMs = 2000;

        // Radius around the player in which a dead or ragdolled ped is taken as the dropper.
        private const float DropperScanRadius = 5.0f;

        private static Rage.GameFiber _fiber;
        private static volatile bool _running;
        private static long _lastReadPosition;
        private static string _logPath;

        // Cooldown state — keeps a duplicate-fire from creating two records.
        private static uint _lastCaptureHash;
        private static int _lastCaptureTickMs;

        public static void Start()
        {
            if (_running)
            {
                return;
            }

            _logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RagePluginHook.log");
            if (!File.Exists(_logPath))
            {
                Log.Warn("PrPickupLogTail: log not found at " + _logPath + " — pickup capture disabled.");
                return;
            }

            // Skip ahead to the end of the file at start. We only want NEW events;
            // historical pickups from earlier in the session would create garbage
            // records pointing at long-gone peds.
            try
            {
                // Starting at the current length means only lines written after Start are scanned;
                // if the length can't be read, the whole existing log is rescanned from offset 0.
                _lastReadPosition = new FileInfo(_logPath).Length;
            }
            catch (Exception ex)
            {
                Log.Error("PrPickupLogTail: couldn't get initial log length.", ex);
                _lastReadPosition = 0;
            }

            // _running is set before the fiber starts, because PollLoop exits at once while it is
            // false.
            _running = true;
            _fiber = Rage.GameFiber.StartNew(PollLoop, "EltaRen PR Pickup Log Tail");
            Log.Info(string.Format("PrPickupLogTail started ({0}, polling {1}ms).", _logPath, PollIntervalMs));
        }

        public static void Stop()
        {
            if (!_running)
            {
                return;
            }
            // Stop only clears the flag; the poll loop ends on its next wake-up, up to
            // PollIntervalMs later, and a ScanForNewEvents already running is allowed to finish.
            _running = false;
            _fiber = null;
            Log.Info("PrPickupLogTail stopped.");
        }

        // Matches:
        //   [<ts>] LogMessage: [PolicingRedefined.Policing] OnNetworkPlayerCollectedAmbientPickup: Collected 'Pistol9' (-1045183535)
        private static readonly Regex _pickupRegex = new Regex(
            @"OnNetworkPlayerCollectedAmbientPickup:\s*Collected\s*'([^']+)'\s*\((-?\d+|0x[0-9a-fA-F]+)\)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Tracks which hashes we've already failed to parse, so a persistent
        // format change doesn't spam the log line on every Collected event.
        private static readonly HashSet<string> _loggedParseFailHashes = new HashSet<string>(StringComparer.Ordinal);

        private static void PollLoop()
        {
            while (_running)
            {
                // Sleeping comes before the first scan, so nothing is read until 500 ms after
                // Start. If the fiber is aborted during Sleep, the catch ends the loop even while
                // _running is still true.
                try { Rage.GameFiber.Sleep(PollIntervalMs); }
                catch { break; }

                try { ScanForNewEvents(); }
                catch (Exception ex) { Log.Warn("PrPickupLogTail tick failed: " + ex.Message); }
            }
        }

        private static void ScanForNewEvents()
        {
            if (!File.Exists(_logPath))
            {
                return;
            }

            long len;
            try { len = new FileInfo(_logPath).Length; }
            catch { return; }

            // A file shorter than the saved offset is taken as truncated or replaced, and the new
            // file is read from the start.
            if (len < _lastReadPosition)
            {
                Log.Info("PrPickupLogTail: log truncated; resetting read position.");
                _lastReadPosition = 0;
            }
            if (len == _lastReadPosition)
            {
                return;
            }

            string chunk;
            try
            {
                chunk = LogTail.ReadCompleteLines(_logPath, ref _lastReadPosition, len);
            }
            catch (Exception ex)
            {
                Log.Warn("PrPickupLogTail: log read failed — " + ex.Message);
                return;
            }
            // Only complete lines are consumed, so a partially written line is read whole on the
            // next tick. The offset only moves forward after a successful read, so a failed read is
            // retried in full.
            if (chunk == null)
            {
                return;
            }

            foreach (string raw in chunk.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Length == 0)
                {
                    continue;
                }
                // Cheap pre-filter — skip the regex for lines that are nowhere
                // near the pickup handler, and skip our own MDT log lines.
                if (line.IndexOf("OnNetworkPlayerCollectedAmbientPickup", StringComparison.Ordinal) < 0)
                {
                    continue;
                }
                // Lines written by this MDT can quote the pickup handler name, for example the
                // Info line in TryHandleLine, and they must not be handled as new pickups.
                if (line.IndexOf("[EltaRen]", StringComparison.Ordinal) >= 0)
                {
                    continue;
                }
                TryHandleLine(line);
            }
        }

        private static void TryHandleLine(string line)
        {
            Match m = _pickupRegex.Match(line);
            if (!m.Success)
            {
                return;
            }

            string displayName = m.Groups[1].Value.Trim();
            string hashStr = m.Groups[2].Value;
            uint hash;
            try
            {
                // The regex accepts either a signed decimal or a 0x hex hash.
                if (hashStr.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    hash = Convert.ToUInt32(hashStr.Substring(2), 16);
                }
                else
                {
                    // The value is parsed as long and then cast unchecked, so a negative signed
                    // hash maps to the same uint. For example, -1045183535 becomes 3249783761
                    // (0xC1B3C3D1).
                    hash = unchecked((uint)long.Parse(hashStr, System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            catch
            {
                // Log once per unique unparseable hash, so a persistent
                // format change doesn't spam the log line on every event.
                if (_loggedParseFailHashes.Add(hashStr))
                {
                    Log.Warn("PrPickupLogTail: couldn't parse hash '" + hashStr + "' (further duplicates of this hash will be silent).");
                }
                return;
            }

            // Same-hash dedupe within the cooldown window — a second "Collected"
            // with the same hash inside 2 s is treated as a log double-fire.
            int nowMs = Environment.TickCount;
            // Only the most recent hash is remembered, so pickups alternating A, B, A are all
            // recorded. The subtraction stays correct when Environment.TickCount wraps past
            // int.MaxValue, because it is done in wrapping int arithmetic.
            if (hash == _lastCaptureHash && (nowMs - _lastCaptureTickMs) < SameHashCooldownMs)
            {
                return;
            }
            _lastCaptureHash = hash;
            _lastCaptureTickMs = nowMs;

            Log.Info(string.Format("PrPickupLogTail: PR reported pickup of '{0}' (hash 0x{1:X8}).", displayName, hash));

            // Processing runs on its own fiber so that world queries and store writes don't block
            // the log scan. Several pickups can therefore be processed at the same time.
            Rage.GameFiber.StartNew(delegate
            {
                try { ProcessPickup(displayName, hash); }
                catch (Exception ex) { Log.Error("PrPickupLogTail.ProcessPickup threw.", ex); }
            }, "EltaRen PR Pickup Process");
        }

        private static void ProcessPickup(string displayName, uint hash)
        {
            // Resolve the asset name from the hash, falling back to a guess
            // derived from the display name.
            string assetName = ResolveAssetName(hash, displayName);

            // Not a known firearm asset and the display name doesn't look like a
            // firearm → bail before allocating a record.
            if (!IsFirearmName(assetName, displayName))
            {
                Log.Info("PrPickupLogTail: skipped non-firearm pickup '" + displayName + "' (asset " + (assetName ?? "?") + ").");
                return;
            }

            // If the asset name guessed from the display name misses the catalog, the display name
            // and the 8-digit hex hash are classified instead.
            WeaponCatalog.Entry entry = WeaponCatalog.LookupByAssetName(assetName)
                                        ?? WeaponCatalog.ClassifyByName(displayName, hash.ToString("X8"));

            PedRecord dropper = ResolveLikelyDropper();
            // The seed is built from the dropper identity (or "ground"), the display name and the
            // source. Status, serial and owner all come from the same seed, so they stay
            // consistent with each other.
            string seed = WeaponSerialPool.BuildSeed(dropper?.IdentityKey ?? "ground", displayName, "Ground Pickup");
            WeaponStatus status = WeaponSerialPool.SynthesizeStatus(seed);
            // A weapon with a scratched serial gets no serial number. The log and activity lines
            // then show "—" or only the status.
            string serial = status == WeaponStatus.ScratchedSN
                ? null
                : WeaponSerialPool.SynthesizeSerial(seed);

            WeaponOwnerResolver.Resolution owner = WeaponOwnerResolver.Resolve(dropper, status, seed);
            var record = new WeaponRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                SerialNumber = serial,
                Status = status,
                Make = entry.Make,
                Model = entry.Model,
                Type = entry.Type,
                Caliber = entry.Caliber,
                OwnerName = owner.OwnerName,
                OwnerDob = owner.OwnerDob,
                OwnerHasCcw = owner.OwnerHasCcw,
                OwnerIsCarrier = owner.OwnerIsCarrier,
                DiscoveredAt = DateTime.Now,
                DiscoveredFromPedId = dropper?.IdentityKey,
                DiscoveredFromName = dropper?.FullName,
                DiscoveredVia = "Ground Pickup",
                Notes = dropper == null
                    ? "Picked up off the ground (PR-reported as '" + displayName + "'; no nearby dropper)"
                    : "Picked up off the ground near " + dropper.FullName + " (PR-reported as '" + displayName + "')"
            };
            // Mint the owner record.
            record.OwnerPedId = WeaponOwnerResolver.EnsureOwnerRecord(record);
            var stored = WeaponsStore.Add(record);
            if (stored == null)
            {
                // When WeaponsStore.Add returns null, the pickup is neither logged nor added to
                // the activity log.
                return;
            }

            string weaponLabel = (record.Make + " " + record.Model).Trim();
            if (string.IsNullOrWhiteSpace(weaponLabel))
            {
                weaponLabel = displayName;
            }
            string whoSegment = dropper != null ? " near " + dropper.FullName : " (unattached)";
            Log.Info("Ground pickup catalogued: " + weaponLabel + " (SN " + (serial ?? "—") + ")" + whoSegment + ".");
            ActivityLog.Log("id_check",
                "Picked up firearm: " + weaponLabel,
                serial != null ? string.Format("SN {0} · {1}", serial, status) : status.ToString(),
                pedId: dropper?.IdentityKey, pedName: dropper?.FullName);
        }

        /// <summary>
        /// Map the reported hash to a canonical asset name when possible.
        /// 1) Try WeaponPickupPoller's hash-to-asset lookup.
        /// 2) Fallback: derive a guess from the display name ("weapon_" + the
        ///    lowercased name without spaces).
        /// Returns null only when the hash is unknown and the display name is blank.
        /// </summary>
        private static string ResolveAssetName(uint hash, string displayName)
        {
            // The poller lookup wins over the display-name guess. The guess is used only when the
            // lookup returns null or empty.
            string fromPoller = WeaponPickupPoller.TryHashToAssetName(hash);
            if (!string.IsNullOrEmpty(fromPoller))
            {
                return fromPoller;
            }
            if (string.IsNullOrWhiteSpace(displayName))
            {
                return null;
            }
            // Display names lack the "weapon_" prefix — strip spaces and lowercase
            // as a best-effort. If the catalog misses, the caller falls through to
            // ClassifyByName(displayName).
            string compact = displayName.ToLowerInvariant().Replace(" ", "");
            // For example, "Pistol 50" becomes "weapon_pistol50". This guess may name no real
            // asset.
            string guess = "weapon_" + compact;
            return guess;
        }

        private static bool IsFirearmName(string assetName, string displayName)
        {
            // Catalog hit is the strongest signal — a known asset name short-circuits to true.
            if (!string.IsNullOrEmpty(assetName) && WeaponCatalog.LookupByAssetName(assetName) != null)
            {
                return true;
            }
            // Fallback heuristic on the display name.
            return StopThePedBridge.IsLikelyFirearm((displayName ?? "").ToLowerInvariant());
        }

        private static PedRecord ResolveLikelyDropper()
        {
            try
            {
                Rage.Ped localPed = Rage.Game.LocalPlayer?.Character;
                if (localPed == null || !localPed.Exists())
                {
                    return null;
                }
                Rage.Vector3 here = localPed.Position;
                // The radius is 5 m around the player. The candidates are filtered to peds below,
                // so other entity types are ignored.
                Rage.Entity[] entities = Rage.World.GetEntities(here, DropperScanRadius, Rage.GetEntitiesFlags.ConsiderAllPeds);
                if (entities == null || entities.Length == 0)
                {
                    return null;
                }
                Rage.Ped best = null;
                float bestDist = float.MaxValue;
                foreach (Rage.Entity e in entities)
                {
                    var ped = e as Rage.Ped;
                    if (ped == null)
                    {
                        continue;
                    }
                    try { if (!ped.Exists()) continue; } catch { continue; }
                    bool readable;
                    // Only dead or ragdolled peds count as droppers. Standing peds nearby are
                    // never blamed.
                    try { readable = ped.IsDead || ped.IsRagdoll; }
                    catch { readable = false; }
                    if (!readable)
                    {
                        continue;
                    }
                    Rage.Vector3 p;
                    try { p = ped.Position; }
                    catch { continue; }
                    float dx = p.X - here.X;
                    float dy = p.Y - here.Y;
                    float dz = p.Z - here.Z;
                    // The squared distance is compared directly, which gives the same nearest ped
                    // without taking a square root.
                    float d = dx * dx + dy * dy + dz * dz;
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = ped;
                    }
                }
                if (best == null)
                {
                    return null;
                }
                // Each resolved dropper adds a new snapshot to RecordsStore and starts live
                // tracking for it.
                PedRecord snapshot = PedRecord.SnapshotFrom(best, "Dropped Firearm");
                RecordsStore.Add(snapshot);
                LivePedTracker.Track(snapshot.IdentityKey, best);
                return snapshot;
            }
            catch (Exception ex)
            {
                Log.Warn("PrPickupLogTail: ResolveLikelyDropper failed — " + ex.Message);
                return null;
            }
        }
    }
}
