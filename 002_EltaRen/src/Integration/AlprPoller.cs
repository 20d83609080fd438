using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Core;
using EltaRen.Data;
using Rage;

namespace EltaRen.Integration
{
    /// <summary>
    /// Passive in-vehicle ALPR. Polls every ~4 s while the local player is
    /// seated in a vehicle, scans vehicles within 18 m that lie inside a 60°
    /// cone along the squad's heading (front or rear), reads each vehicle's
    /// <c>LicensePlate</c>, snapshots flagged metadata, and pushes the reading
    /// to <see cref="AlprStore"/>.
    ///
    /// Constraints:
    ///   - Default rate = 4 s.
    ///   - 18 m primary radius, narrowed by the antenna cone.
    ///   - 30-s recent-handle dedupe so a parked patrol car doesn't spam.
    /// </summary>
    internal static class AlprPoller
    {
        /// <summary>
        /// Together with the 30 s dedupe window, one vehicle is read at most about once per 30 s,
        /// not once per 4 s tick.
        /// </summary>
        private const int PollIntervalMs = 4000;
        private const float ScanRadiusMeters = 18f;
        /// <summary>
        /// This is a half-angle, tested against the absolute dot product, so two opposite 120°
        /// wedges (front and rear) are read.
        /// </summary>
        private const float ConeHalfAngleDegrees = 60f;
        private const int RecentHandleWindowSeconds = 30;

        private static GameFiber _fiber;
        private static volatile bool _running;

        // Recent vehicle handles already snapshotted. Cleared as a set every
        // RecentHandleWindowSeconds rather than per-handle bookkeeping.
        private static readonly HashSet<int> _recentHandles = new HashSet<int>();
        /// <summary>
        /// MinValue makes the first tick clear the set, even if Start was never called.
        /// </summary>
        private static DateTime _lastHandleClear = DateTime.MinValue;

        public static void Start()
        {
            if (_running) return;
            _running = true;
            // A restart forgets earlier reads, so nearby vehicles can be read again right away.
            _recentHandles.Clear();
            _lastHandleClear = DateTime.Now;
            _fiber = GameFiber.StartNew(PollLoop, "EltaRen.AlprPoller");
            Log.Info($"AlprPoller: started — scanning vehicles within {ScanRadiusMeters}m every {PollIntervalMs}ms.");
        }

        public static void Stop()
        {
            _running = false;
            _fiber = null;
            _recentHandles.Clear();
            Log.Info("AlprPoller: stopped.");
        }

        private static void PollLoop()
        {
            while (_running)
            {
                try { Tick(); }
                catch (Exception ex) { if (Environment.TickCount % 10000 < PollIntervalMs) Log.Warn("AlprPoller.Tick: " + ex.GetType().Name + ": " + ex.Message); }

                try { GameFiber.Sleep(PollIntervalMs); } catch { }
            }
        }

        private static void Tick()
        {
            // Setting gate — fast read; cheap to check every tick rather than
            // keep a subscriber.
            try
            {
                var s = UserSettingsStore.Snapshot();
                if (s == null || !s.AlprEnabled) return;
            }
            catch { return; }

            Ped player = null;
            try { player = Game.LocalPlayer?.Character; } catch { }
            if (player == null) return;
            try { if (!player.Exists()) return; } catch { return; }

            // Refresh the recent-handle window opportunistically.
            if ((DateTime.Now - _lastHandleClear).TotalSeconds > RecentHandleWindowSeconds)
            {
                _recentHandles.Clear();
                _lastHandleClear = DateTime.Now;
            }

            Vehicle playerVehicle = null;
            try { playerVehicle = player.CurrentVehicle; } catch { }
            if (playerVehicle == null)
            {
                // LastVehicle lets the scan use the car just left, but the IsInAnyVehicle check
                // below still ends the tick when the player is on foot.
                try { playerVehicle = player.LastVehicle; } catch { }
            }
            if (playerVehicle == null) return;             // not in / not near a vehicle
            try { if (!playerVehicle.Exists()) return; } catch { return; }
            try { if (!player.IsInAnyVehicle(false)) return; } catch { return; }

            var origin = playerVehicle.Position;
            var forward = playerVehicle.ForwardVector;
            float playerHandle;
            // Kept as a float and compared with the uint handle below; handles above 2^24 may not
            // survive the float conversion exactly.
            try { playerHandle = (float)playerVehicle.Handle.Value; } catch { playerHandle = 0f; }

            Vehicle[] nearby = null;
            try
            {
                // The player vehicle is not excluded by these flags; the handle comparison in the
                // loop skips it.
                nearby = World.GetEntities(origin, ScanRadiusMeters, GetEntitiesFlags.ConsiderAllEntities | GetEntitiesFlags.ExcludePlayerPed)
                    .OfType<Vehicle>().ToArray();
            }
            catch { return; }

            if (nearby == null || nearby.Length == 0) return;

            // Looked up once per tick, so every read in this scan gets the patrol car's street,
            // not the target's.
            var street = SafeGetStreet(origin);

            foreach (var veh in nearby)
            {
                try { if (veh == null || !veh.Exists()) continue; } catch { continue; }
                uint h;
                try { h = veh.Handle.Value; } catch { continue; }
                // The dedupe set stores handles as int; unchecked keeps handles above int.MaxValue
                // from throwing and maps them one-to-one.
                int hi = unchecked((int)h);

                if (_recentHandles.Contains(hi)) continue;
                if (h == playerHandle) continue;                         // skip our own car
                if (!IsWithinCone(origin, forward, veh.Position)) continue;

                // The handle is marked as seen before the plate and snapshot steps, so a vehicle
                // with a blank plate or a failed snapshot is still skipped for the rest of the
                // window.
                _recentHandles.Add(hi);

                string plate = null;
                try { plate = veh.LicensePlate; } catch { }
                if (string.IsNullOrWhiteSpace(plate)) continue;

                VehicleRecord rec;
                try { rec = VehicleRecord.SnapshotFrom(veh, "ALPR Read"); }
                catch { continue; }
                if (rec == null) continue;

                var read = new AlprRead
                {
                    Id                 = Guid.NewGuid().ToString("N"),
                    Plate              = (plate ?? "").Trim(),
                    ReadAt             = DateTime.Now,
                    Street             = street,
                    DisplayMake        = rec.Make,
                    DisplayModel       = rec.Model,
                    DisplayColor       = string.IsNullOrWhiteSpace(rec.PrimaryColor) ? rec.SecondaryColor : rec.PrimaryColor,
                    DisplayOwner       = rec.OwnerName,
                    VehicleIdentityKey = rec.IdentityKey,
                    Flags              = AlprRead.FlagsFor(rec),
                };

                // A rejected add skips saving, logging and the blip, so all three happen only for
                // reads the store accepts.
                if (!AlprStore.Add(read)) continue;

                // Auto-export the matching vehicle record so the operator can
                // flag it later via VehiclesStore. Best-effort — fail silently.
                try { VehiclesStore.Add(rec); } catch { }

                if (read.HasHits)
                    Log.Info($"AlprPoller: HIT — plate='{read.Plate}' flags=[{string.Join(",", read.Flags)}] street='{street}'.");

                // Attach an entity-tracked map blip on hit so the trooper sees
                // flagged vehicles on the GTA radar at distance.
                if (read.HasHits)
                {
                    try { AlprBlipAttacher.Attach(veh, read); }
                    catch (Exception ex) { Log.Info("AlprPoller: blip attach threw — " + ex.Message); }
                }
            }
        }

        private static string SafeGetStreet(Vector3 pos)
        {
            try { return World.GetStreetName(pos); }
            catch { return null; }
        }

        /// <summary>
        /// Returns true if the target lies within 60° of the squad's heading
        /// axis, either ahead of or behind the car. Cars off to the sides
        /// aren't read even when within 18m.
        /// </summary>
        private static bool IsWithinCone(Vector3 origin, Vector3 forward, Vector3 target)
        {
            // 2D normalize (ignore Z drift).
            float dx = target.X - origin.X;
            float dy = target.Y - origin.Y;
            float len2 = dx * dx + dy * dy;
            // Within about 0.7 m (squared 0.5) the direction is unreliable, so the car counts as
            // inside the cone.
            if (len2 < 0.5f) return true;                          // co-located car; trust the radius
            float len = (float)System.Math.Sqrt(len2);
            float tx = dx / len;
            float ty = dy / len;

            float fx = forward.X, fy = forward.Y;
            float fLen = (float)System.Math.Sqrt(fx * fx + fy * fy);
            // A vertical forward vector has no usable 2D heading, so nothing is filtered out.
            if (fLen < 0.0001f) return true;
            fx /= fLen; fy /= fLen;

            float dot = tx * fx + ty * fy;
            // Clamp before acos for floating-point safety.
            float clamped = System.Math.Abs(dot);
            double angleDeg = System.Math.Acos(System.Math.Min(1.0, System.Math.Max(-1.0, clamped))) * 180.0 / System.Math.PI;
            return angleDeg <= ConeHalfAngleDegrees;
        }
    }
}
