/*
 * Builds street-level scenes for each scenario family by placing peds and vehicles around an
 * anchor point and returning how many were spawned. Each method first checks the plan's ped and
 * vehicle lists, then spawns through shared helpers: SpawnPedRaw, SpawnPedAt or SpawnPed for peds,
 * and SceneDressing.SpawnParked or SpawnAtExact for vehicles. Vehicles are added to
 * result.Vehicles by hand. Vehicle scenes spawn the car first, and most then place their peds
 * relative to it. Native calls and property writes sit in empty try/catch blocks, so one failing
 * call does not stop the rest of the scene.
 */
using System;
using Rage;
using Rage.Native;

namespace EltaRen.Callouts.Llm.Spawning
{
    internal static partial class WorldBuilder
    {
        // Spawns N peds centered on the anchor at living-normal spacing, each playing the
        // scenario anim. Used by bystanders / witnesses / crowds — anywhere the player walks
        // up to a cluster around the anchor rather than one spec at a specific point.
        private static int SpawnPedsActingAt(ScenarioPlan plan, Vector3 anchor, string calloutId, WorldBuildResult result, string scenarioName)
        {
            int spawned = 0;
            if (plan.peds == null) return 0;
            // The peds form a single line along X, centred on the anchor, 1.2 apart. The float
            // division keeps even counts centred: for n=3 the offsets are -1.2, 0 and +1.2, and
            // for n=2 they are -0.6 and +0.6.
            int n = plan.peds.Count;
            for (int i = 0; i < n; i++)
            {
                var spec = plan.peds[i];
                // A null spec is skipped but keeps its slot, so it leaves a gap in the line rather
                // than closing it up.
                if (spec == null) continue;
                Vector3 at = new Vector3(anchor.X + (i - (n - 1) / 2f) * 1.2f, anchor.Y, anchor.Z);
                var p = SpawnPedRaw(spec, at, plan, calloutId, result);
                if (p == null) continue;
                // Writes the computed point back after spawning, so each ped ends up on its slot;
                // a failure here is ignored and the ped still counts.
                try { p.Position = at; } catch { }
                ApplyScenarioAnim(p, scenarioName);
                spawned++;
            }
            return spawned;
        }

        // Aggravated assault family: the assailant stands engaged/aggressive, the victim
        // will be put on the ground by HandleScenario afterwards. Spawn both close together
        // so the player walks straight up to a visible struggle, not a distant tiny dot.
        private static int SpawnAssaultWithAssailant(ScenarioPlan plan, Vector3 anchor, string calloutId, WorldBuildResult result)
        {
            // With fewer than two specs nothing is spawned at all. With two or more, the victim
            // and the assailant succeed or fail independently, so the count can be 0, 1 or 2.
            if (plan.peds == null || plan.peds.Count < 2) return 0;
            int spawned = 0;
            var victim = SpawnPedRaw(plan.peds[0], anchor, plan, calloutId, result);
            if (victim != null)
            {
                ApplyOnGroundBehavior(victim);
                spawned++;
            }
            // The assailant stands 1 unit along +X from the victim. Its heading below is a fixed
            // 270 degrees and is not computed from where the victim is.
            Vector3 assailAt = new Vector3(anchor.X + 1.0f, anchor.Y, anchor.Z);
            var assailant = SpawnPedAt(plan.peds[1], assailAt, 1, plan, calloutId, result);
            if (assailant != null)
            {
                try { assailant.Heading = 270f; } catch { }
                spawned++;
            }
            return spawned;
        }

        // Brandishing family: one central subject, several armed peds at a respectful safe
        // distance around them. They're spread out at distinct bearings so the player sees
        // all the brandishers, not a tangle of stacked peds.
        private static int SpawnBrandishingWeapon(ScenarioPlan plan, Vector3 anchor, string calloutId, WorldBuildResult result)
        {
            int spawned = 0;
            if (plan.peds == null || plan.peds.Count == 0) return 0;
            // Subject at the anchor.
            if (SpawnPedAt(plan.peds[0], anchor, 0, plan, calloutId, result) != null) spawned++;
            // Armed peds ringed around the subject at distinct angles.
            for (int i = 1; i < plan.peds.Count && i < 4; i++)
            {
                // Only indices 1 to 3 are placed, so at most three armed peds appear around the
                // subject, and any further specs are ignored.
                var spec = plan.peds[i]; if (spec == null) continue;
                // The angles run 135, 180 and 225 degrees for i = 1, 2 and 3, so the peds form an
                // arc on the -X side of the subject rather than a full ring.
                double angle = (i / 4.0) * Math.PI + Math.PI / 2.0;
                // The radius alternates with the index: odd i sits at 6.5 and even i at 5.5, which
                // staggers neighbours in depth.
                float radius = 5.5f + (i % 2) * 1.0f;
                Vector3 at = new Vector3(
                    anchor.X + (float)(Math.Cos(angle) * radius),
                    anchor.Y + (float)(Math.Sin(angle) * radius),
                    anchor.Z);
                if (SpawnPedAt(spec, at, i, plan, calloutId, result) != null) spawned++;
            }
            return spawned;
        }

        // Homeless Person: pedestrians seated/idling around the anchor in a loose
        // ring, each on seat/idle scenario so the camp looks occupied without anyone
        // pacing. Uses SpawnPedsActingAt? No — those would stack on top of each other;
        // spread them out instead.
        private static int SpawnHomelessCamp(ScenarioPlan plan, Vector3 anchor, string calloutId, WorldBuildResult result)
        {
            int spawned = 0;
            if (plan.peds == null) return 0;
            int n = plan.peds.Count;
            string[] scenarios = new[] {
                "WORLD_HUMAN_BUM_SLUMPED", "WORLD_HUMAN_BUM_STANDING",
                "WORLD_HUMAN_DRINKING", "WORLD_HUMAN_SMOKING"
            };
            for (int i = 0; i < n; i++)
            {
                var spec = plan.peds[i];
                if (spec == null) continue;
                // The angles split a full circle by n. For n=4 they are 0, 90, 180 and 270
                // degrees.
                double ang = ((double)i / Math.Max(1, n)) * Math.PI * 2.0;
                // The radius cycles 3.0, 4.2, 5.4, so the n=4 example gives radii 3.0, 4.2, 5.4
                // and 3.0.
                float radius = 3.0f + (i % 3) * 1.2f;
                Vector3 at = new Vector3(
                    anchor.X + (float)(Math.Cos(ang) * radius),
                    anchor.Y + (float)(Math.Sin(ang) * radius),
                    anchor.Z);
                var p = SpawnPedRaw(spec, at, plan, calloutId, result);
                if (p == null) continue;
                try { p.Position = at; } catch { }
                // The scenario names cycle by index, so a fifth ped gets the first name again.
                ApplyScenarioAnim(p, scenarios[i % scenarios.Length]);
                spawned++;
            }
            return spawned;
        }

        /// <summary>
        /// Places up to two caller peds at points from CallerSpawnFor, one for each index.
        /// </summary>
        private static int SpawnOptionalCallerOnly(ScenarioPlan plan, Vector3 anchor, string calloutId, WorldBuildResult result)
        {
            int spawned = 0;
            if (plan.peds == null) return 0;
            for (int i = 0; i < plan.peds.Count && i < 2; i++)
            {
                var spec = plan.peds[i]; if (spec == null) continue;
                Vector3 at = CallerSpawnFor(anchor, i);
                if (SpawnPedAt(spec, at, i, plan, calloutId, result) != null) spawned++;
            }
            // Once the ped list exists, the result is at least 1 even when no ped spawned. Only a
            // null list returns 0.
            return spawned == 0 ? 1 : spawned;
        }

        private static int SpawnAbandonedVehicle(ScenarioPlan plan, Vector3 anchor, string calloutId, WorldBuildResult result)
        {
            if (plan.vehicles == null || plan.vehicles.Count < 1) return 0;
            string category = plan.vehicles[0]?.model_category;
            // Only the first vehicle spec's category is used, and it is null when that spec is
            // null. An empty list from SpawnParked makes the method return 0, and no doors are
            // touched.
            var spawned = SceneDressing.SpawnParked(anchor, 1, category);
            var v = spawned.Count > 0 ? spawned[0] : null;
            if (v == null) return 0;
            result.Vehicles.Add(v);
            // Sets door lock state 0 on the parked car, the same state the blocking-traffic scene
            // uses.
            try { NativeFunction.Natives.SET_VEHICLE_DOORS_LOCKED(v, 0); } catch { }
            return 1;
        }

        private static int SpawnVehicleBlockingTraffic(ScenarioPlan plan, Vector3 anchor, string calloutId, WorldBuildResult result)
        {
            if (plan.vehicles == null || plan.vehicles.Count < 1) return 0;
            string category = plan.vehicles[0]?.model_category;
            var spawned = SceneDressing.SpawnParked(anchor, 1, category);
            var v = spawned.Count > 0 ? spawned[0] : null;
            if (v == null) return 0;
            result.Vehicles.Add(v);
            // Front doors open and left unlocked.
            try { NativeFunction.Natives.SET_VEHICLE_DOOR_OPEN(v, 0, false, false); } catch { }
            try { NativeFunction.Natives.SET_VEHICLE_DOOR_OPEN(v, 1, false, false); } catch { }
            try { NativeFunction.Natives.SET_VEHICLE_DOORS_LOCKED(v, 0); } catch { }
            return 1;
        }

        private static int SpawnVehicleFire(ScenarioPlan plan, Vector3 anchor, string calloutId, WorldBuildResult result)
        {
            if (plan.vehicles == null || plan.vehicles.Count < 1) return 0;
            string category = plan.vehicles[0]?.model_category;
            var spawned = SceneDressing.SpawnParked(anchor, 1, category);
            var v = spawned.Count > 0 ? spawned[0] : null;
            if (v == null) return 0;
            result.Vehicles.Add(v);
            // Engine and body health are lowered before the fire is started, and both writes can
            // fail silently.
            try { v.EngineHealth = 50f; } catch { }
            try { v.Health = 400; } catch { }
            try { NativeFunction.Natives.SET_VEHICLE_DOOR_OPEN(v, 4, false, false); } catch { }
            try { NativeFunction.Natives.START_ENTITY_FIRE(v); } catch { }
            // The count starts at 1 for the vehicle, and the witness adds one more.
            int returned = 1;
            // One nearby witness so it isn't a vehicle fire in an empty driveway.
            if (plan.peds != null && plan.peds.Count > 0)
            {
                // The witness is offset 6 units along -X from the anchor, not from v.Position as
                // in the broken-down scenes below.
                Vector3 witnessAt = new Vector3(anchor.X - 6f, anchor.Y, anchor.Z);
                if (SpawnPedAt(plan.peds[0], witnessAt, 0, plan, calloutId, result) != null) returned++;
            }
            return returned;
        }

        private static int SpawnBrokenDownMotoristOutside(ScenarioPlan plan, Vector3 anchor, string calloutId, WorldBuildResult result)
        {
            if (plan.vehicles == null || plan.vehicles.Count < 1) return 0;
            string category = plan.vehicles[0]?.model_category;
            var spawned = SceneDressing.SpawnParked(anchor, 1, category);
            var v = spawned.Count > 0 ? spawned[0] : null;
            if (v == null) return 0;
            result.Vehicles.Add(v);
            // A negative engine health, plus the engine turned off and the car marked undriveable,
            // keeps the car from being driven away.
            try { v.EngineHealth = -200f; } catch { }
            try { v.IsEngineOn = false; } catch { }
            try { NativeFunction.Natives.SET_VEHICLE_UNDRIVEABLE(v, true); } catch { }
            try { NativeFunction.Natives.SET_VEHICLE_DOOR_OPEN(v, 4, false, false); } catch { }
            int returned = 1;
            if (plan.peds != null && plan.peds.Count > 0)
            {
                // The motorist is placed from the car's actual position, 2.5 units along -X and
                // 1.5 along +Y, and plays a phone-standing scenario.
                Vector3 motoristAt = new Vector3(v.Position.X - 2.5f, v.Position.Y + 1.5f, v.Position.Z);
                var ped = SpawnPedAt(plan.peds[0], motoristAt, 0, plan, calloutId, result);
                if (ped != null) { ApplyScenarioAnim(ped, "WORLD_HUMAN_STAND_MOBILE"); returned++; }
            }
            return returned;
        }

        private static int SpawnStrandedFamilyWithVehicle(ScenarioPlan plan, Vector3 anchor, string calloutId, WorldBuildResult result)
        {
            if (plan.vehicles == null || plan.vehicles.Count < 1) return 0;
            string category = plan.vehicles[0]?.model_category;
            var spawned = SceneDressing.SpawnParked(anchor, 1, category);
            var v = spawned.Count > 0 ? spawned[0] : null;
            if (v == null) return 0;
            result.Vehicles.Add(v);
            try { v.EngineHealth = -200f; } catch { }
            try { NativeFunction.Natives.SET_VEHICLE_UNDRIVEABLE(v, true); } catch { }
            try { NativeFunction.Natives.SET_VEHICLE_DOOR_OPEN(v, 4, false, false); } catch { }
            int returned = 1;
            if (plan.peds != null)
            {
                for (int i = 0; i < plan.peds.Count && i < 4; i++)
                {
                    var spec = plan.peds[i]; if (spec == null) continue;
                    // At most four family members are placed. The offsets are (-2.5,+1.5),
                    // (-1.7,0), (-0.9,+1.5) and (-0.1,0) for i = 0 to 3, giving a zig-zag beside
                    // the car. The vehicle counts once, so the maximum is 5.
                    Vector3 at = new Vector3(v.Position.X - 2.5f + i * 0.8f, v.Position.Y + 1.5f - (i % 2) * 1.5f, v.Position.Z);
                    if (SpawnPedAt(spec, at, i, plan, calloutId, result) != null) returned++;
                }
            }
            return returned;
        }

        private static int SpawnRollingDispute(ScenarioPlan plan, Vector3 anchor, string calloutId, WorldBuildResult result)
        {
            if (plan.peds == null || plan.peds.Count < 2) return 0;
            // The scene needs two peds and two vehicle specs; if either list is short, nothing
            // spawns.
            if (plan.vehicles == null || plan.vehicles.Count < 2) return 0;
            var spawned = SceneDressing.SpawnParked(anchor, 1, plan.vehicles[0]?.model_category);
            var a = spawned.Count > 0 ? spawned[0] : null;
            if (a == null) return 0;
            result.Vehicles.Add(a);
            // The heading is converted to radians to step 7 units behind car a. At heading 0 this
            // is (X, Y-7), and at heading 90 it is (X+7, Y).
            double rad = a.Heading * Math.PI / 180.0;
            Vector3 behind = new Vector3(
                a.Position.X + (float)(Math.Sin(rad) * 7),
                a.Position.Y - (float)(Math.Cos(rad) * 7),
                a.Position.Z);
            // The raw point behind the car is passed through FindClearSpotNear before the second
            // car spawns there. The second car then takes a's heading so both face the same way.
            Vector3 bSpot = FindClearSpotNear(behind, 6.0f, result, 25f);
            var b = SceneDressing.SpawnAtExact(bSpot, a.Heading, plan.vehicles[1]?.model_category);
            if (b != null) result.Vehicles.Add(b);
            // If car b failed to spawn, the midpoint falls back to a's own position, and both peds
            // are then placed at car a.
            Vector3 mid = new Vector3((a.Position.X + (b != null ? b.Position.X : a.Position.X)) / 2f,
                                      (a.Position.Y + (b != null ? b.Position.Y : a.Position.Y)) / 2f,
                                      a.Position.Z);
            int returned = 0;
            // Both peds get the same midpoint and differ only by index. The count here covers peds
            // only, unlike the other vehicle scenes, which also count their car.
            if (SpawnPed(plan.peds[0], mid, 0, plan, calloutId, result) != null) returned++;
            if (SpawnPed(plan.peds[1], mid, 1, plan, calloutId, result) != null) returned++;
            return returned;
        }
    }
}
