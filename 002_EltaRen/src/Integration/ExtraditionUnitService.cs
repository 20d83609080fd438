using System;
using System.Collections.Concurrent;
using EltaRen.Activity;
using EltaRen.Core;
using EltaRen.Data;
using Rage;

namespace EltaRen.Integration
{
    /// <summary>
    /// Sends a county sheriff's unit to collect a subject the county agreed to extradite. The unit is
    /// spawned a few hundred metres away, drives to the player and waits on scene; on handover the
    /// prisoner is put in the back and the unit drives off and is removed.
    ///   Dispatched → EnRoute → OnScene → Transporting → Completed (Cancelled if the unit is lost).
    /// </summary>
    internal static class ExtraditionUnitService
    {
        private const int TickMs = 1000;
        private const float DriveSpeed = 18f;
        private const float OnSceneRange = 20f;
        private const float GoneRange = 200f;
        private const int DepartTimeoutSec = 90;

        private class LiveUnit
        {
            public Vehicle Vehicle;
            public Ped Driver;
            public Blip Blip;
            public Ped Prisoner;
            public Vector3 Target;
            public volatile bool HandoverRequested;
            public DateTime DepartedAt;
        }

        private static readonly ConcurrentDictionary<string, LiveUnit> _live = new ConcurrentDictionary<string, LiveUnit>();
        private static volatile bool _running;

        public static void Start()
        {
            if (_running) return;
            _running = true;
            GameFiber.StartNew(Loop, "EltaRen.ExtraditionUnitService");
            Log.Info("ExtraditionUnitService: started.");
        }

        /// <summary>Stops the loop and removes every unit from the world; units still on their way are cancelled.</summary>
        public static void Stop()
        {
            if (!_running) return;
            _running = false;
            foreach (var u in ExtraditionUnitStore.AllActive()) Finish(u.Id, u.Status == "Transporting" ? "Completed" : "Cancelled");
            Log.Info("ExtraditionUnitService: stopped.");
        }

        /// <summary>Queues a unit for the subject; the loop spawns it. Does nothing if the subject already has one.</summary>
        public static void Dispatch(string identityKey, string fullName, string county, string sergeant)
        {
            if (ExtraditionUnitStore.ActiveForPed(identityKey) != null)
            {
                Log.Info($"ExtraditionUnitService: '{fullName}' already has a unit on the way.");
                return;
            }
            ExtraditionUnitStore.Add(new ExtraditionUnit
            {
                Id = Guid.NewGuid().ToString("N"), PedIdentityKey = identityKey, PedName = fullName, County = county,
                SergeantName = sergeant, Backend = "Custom", Status = "Dispatched", DispatchedAt = DateTime.Now,
            });
            Log.Info($"ExtraditionUnitService: {county} unit dispatched for '{fullName}'.");
        }

        /// <summary>Asks an on-scene unit to take the prisoner; false unless the unit is OnScene.</summary>
        public static bool RequestHandover(string unitId)
        {
            if (ExtraditionUnitStore.ById(unitId)?.Status != "OnScene" || !_live.TryGetValue(unitId, out var live)) return false;
            live.HandoverRequested = true;
            return true;
        }

        private static void Loop()
        {
            while (_running)
            {
                foreach (var u in ExtraditionUnitStore.AllActive())
                {
                    try { Tick(u); }
                    catch (Exception ex) { Log.Warn($"ExtraditionUnitService.Tick({u.Id}): {ex.GetType().Name}: {ex.Message}"); }
                }
                GameFiber.Sleep(TickMs);
            }
        }

        private static void Tick(ExtraditionUnit u)
        {
            var player = Game.LocalPlayer.Character;
            if (player == null || !player.Exists()) return;
            if (u.Status == "Dispatched")
            {
                Spawn(u, player);
                return;
            }
            if (!_live.TryGetValue(u.Id, out var live) || !live.Vehicle.Exists() || !live.Driver.Exists() || live.Driver.IsDead)
            {
                Log.Warn($"ExtraditionUnitService: unit for '{u.PedName}' was lost.");
                Finish(u.Id, "Cancelled");
                return;
            }
            float dist = live.Vehicle.DistanceTo(player);
            switch (u.Status)
            {
                case "EnRoute":
                    if (dist <= OnSceneRange)
                    {
                        live.Driver.Tasks.Clear();
                        ExtraditionUnitStore.Update(u.Id, x => { x.Status = "OnScene"; x.OnSceneAt = DateTime.Now; x.EtaSecondsRemaining = 0; });
                        Game.DisplayNotification($"~b~Extradition:~s~ Sgt. {u.SergeantName}'s {u.County} unit is on scene for {u.PedName}.");
                        return;
                    }
                    if (player.DistanceTo(live.Target) > 25f) DriveTo(live, player.Position);
                    int eta = (int)(dist / DriveSpeed);
                    if (Math.Abs(eta - u.EtaSecondsRemaining) >= 5) ExtraditionUnitStore.Update(u.Id, x => x.EtaSecondsRemaining = eta);
                    break;
                case "OnScene":
                    if (live.HandoverRequested) HandOver(u, live, player);
                    break;
                case "Transporting":
                    if (dist > GoneRange || (DateTime.Now - live.DepartedAt).TotalSeconds > DepartTimeoutSec) Finish(u.Id, "Completed");
                    break;
            }
        }

        private static void Spawn(ExtraditionUnit u, Ped player)
        {
            var pos = World.GetNextPositionOnStreet(player.Position.Around(300f));
            float heading = (player.Position - pos).ToHeading();
            var veh = new Vehicle("sheriff2", pos, heading) { IsPersistent = true };
            var driver = new Ped("s_m_y_sheriff_01", pos, heading) { IsPersistent = true, BlockPermanentEvents = true };
            driver.WarpIntoVehicle(veh, -1);
            var blip = veh.AttachBlip();
            blip.Color = System.Drawing.Color.LimeGreen;
            blip.Name = "Extradition unit";
            var live = new LiveUnit { Vehicle = veh, Driver = driver, Blip = blip };
            _live[u.Id] = live;
            DriveTo(live, player.Position);
            ExtraditionUnitStore.Update(u.Id, x => { x.Status = "EnRoute"; x.EtaSecondsRemaining = (int)(veh.DistanceTo(player) / DriveSpeed); });
            Log.Info($"ExtraditionUnitService: unit for '{u.PedName}' spawned {veh.DistanceTo(player):F0} m out.");
        }

        private static void DriveTo(LiveUnit live, Vector3 target)
        {
            live.Target = target;
            live.Driver.Tasks.DriveToPosition(live.Vehicle, target, DriveSpeed, VehicleDrivingFlags.Normal, OnSceneRange / 2);
        }

        /// <summary>Puts the prisoner (when their ped is known) in the back and sends the unit away.</summary>
        private static void HandOver(ExtraditionUnit u, LiveUnit live, Ped player)
        {
            live.HandoverRequested = false;
            var prisoner = LivePedTracker.TryGet(u.PedIdentityKey);
            if (prisoner != null && prisoner.Exists())
            {
                prisoner.Tasks.Clear();
                prisoner.WarpIntoVehicle(live.Vehicle, 1);
                live.Prisoner = prisoner;
            }
            else Log.Info($"ExtraditionUnitService: no live ped for '{u.PedName}' — paperwork-only handover.");
            live.DepartedAt = DateTime.Now;
            DriveTo(live, live.Vehicle.Position + (live.Vehicle.Position - player.Position).ToNormalized() * 1000f);
            ExtraditionUnitStore.Update(u.Id, x => x.Status = "Transporting");
            ActivityLog.Log("extradition", $"Prisoner handed to {u.County} unit", "Sgt. " + u.SergeantName, u.PedIdentityKey, u.PedName);
            Game.DisplayNotification($"~b~Extradition:~s~ {u.PedName} handed over to the {u.County} unit.");
        }

        /// <summary>Removes the unit (and a prisoner it carries) from the world and sets its final status.</summary>
        private static void Finish(string unitId, string status)
        {
            if (_live.TryRemove(unitId, out var live))
            {
                try { if (live.Blip != null && live.Blip.Exists()) live.Blip.Delete(); } catch { }
                try { if (live.Prisoner != null && live.Prisoner.Exists()) live.Prisoner.Delete(); } catch { }
                try { if (live.Driver != null && live.Driver.Exists()) live.Driver.Delete(); } catch { }
                try { if (live.Vehicle != null && live.Vehicle.Exists()) live.Vehicle.Delete(); } catch { }
            }
            ExtraditionUnitStore.Update(unitId, x => x.Status = status);
        }
    }
}
