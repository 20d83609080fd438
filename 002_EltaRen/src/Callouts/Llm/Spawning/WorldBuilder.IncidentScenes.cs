using System;
using System.Collections.Generic;
using Rage;
using Rage.Native;

namespace EltaRen.Callouts.Llm.Spawning
{
    internal static partial class WorldBuilder
    {
        // Placement for an effect prop. The renderer emits offset_x/y in
        // metres from the scene anchor; Z is snapped to the ground below a
        // point 5 m above the anchor when the native finds one, otherwise
        // the anchor's Z is kept.
        private static Vector3 ComputeEffectPlacement(Vector3 anchor, EffectSpec spec)
        {
            // Offsets are added on the world X/Y axes, not rotated by any heading. Offsets of (2,
            // -1) put the prop 2 m east and 1 m south of the anchor.
            Vector3 p = new Vector3(
                anchor.X + (float)spec.offset_x_meters,
                anchor.Y + (float)spec.offset_y_meters,
                anchor.Z);

            try
            {
                float groundZ = 0f;
                // The probe starts 5 m above the anchor, so ground slightly above the anchor's Z
                // is still found. The native fills groundZ only when it returns true. On false or
                // an exception, the anchor's Z stays.
                if ((bool)NativeFunction.Natives.GET_GROUND_Z_FOR_3D_COORD(p.X, p.Y, p.Z + 5f, out groundZ, false))
                {
                    p.Z = groundZ;
                }
            }
            catch { /* native unavailable — keep anchor.Z */ }

            return p;
        }

        // ---- scenario-specific spawners beyond the existing two ----

        // Vehicle pursuit: 2 cars, P1 driver in lead car, P2 driver chases. No
        // tasking from us — PursuitCallout, the callout that fired, runs the
        // chase via Functions.CreatePursuit.
        private static int SpawnVehiclePursuit(
            ScenarioPlan plan, Vector3 anchor, string calloutId, WorldBuildResult result)
        {
            // The pursuit needs two ped specs and two vehicle specs. With fewer, nothing is
            // spawned and 0 is returned.
            if (plan.peds == null || plan.peds.Count < 2) return 0;
            if (plan.vehicles == null || plan.vehicles.Count < 2) return 0;

            string cat0 = plan.vehicles[0]?.model_category;
            string cat1 = plan.vehicles[1]?.model_category;

            // Lead car — parked by SceneDressing. The chaser goes to a clear
            // spot within ~25 m behind it so it can actually drive off when
            // the pursuit starts.
            List<Vehicle> leadList = SceneDressing.SpawnParked(anchor, 1, cat0);
            Vehicle leadCar = leadList.Count > 0 ? leadList[0] : null;
            // Without a lead car there is nothing to pursue, so the whole scene is abandoned
            // before any ped spawns.
            if (leadCar == null || !leadCar.Exists()) return 0;
            result.Vehicles.Add(leadCar);

            // Heading is in degrees and Math.Sin/Cos take radians. A heading of 90 gives about
            // 1.571 rad, so sx = 18 and sy ≈ 0.
            double leadHdgRad = leadCar.Heading * Math.PI / 180.0;
            float sx = (float)(Math.Sin(leadHdgRad) * 18.0);
            float sy = (float)(-Math.Cos(leadHdgRad) * 18.0);
            // The spot 18 m from the lead car is only a seed. FindClearSpotNear may move it up to
            // 25 m, keeping 6 m of clearance from what is already in result.
            Vector3 chaserSpot = FindClearSpotNear(
                new Vector3(leadCar.Position.X + sx, leadCar.Position.Y + sy, leadCar.Position.Z),
                6f, result, maxSearchMeters: 25f);

            Vehicle chaserCar = SceneDressing.SpawnAtExact(
                chaserSpot, leadCar.Heading, cat1);
            // A failed chaser spawn is tolerated. The lead car and its driver still count, and P2
            // is simply skipped below.
            if (chaserCar != null && chaserCar.Exists()) result.Vehicles.Add(chaserCar);

            int spawned = 0;
            // P1 in lead, P2 in chaser.
            Ped p1 = SpawnPedRaw(plan.peds[0], leadCar.Position, plan, calloutId, result);
            if (p1 != null)
            {
                // Seat -1 is the driver's seat. Clearing tasks after the warp leaves the driver
                // idle until the pursuit logic takes over.
                try { p1.WarpIntoVehicle(leadCar, -1); } catch { }
                try { p1.Tasks.Clear(); } catch { }
                spawned++;
            }

            // P2 is only spawned when the chaser exists, so a pursuit can return 1 instead of 2.
            if (chaserCar != null && chaserCar.Exists())
            {
                Ped p2 = SpawnPedRaw(plan.peds[1], chaserCar.Position, plan, calloutId, result);
                if (p2 != null)
                {
                    try { p2.WarpIntoVehicle(chaserCar, -1); } catch { }
                    try { p2.Tasks.Clear(); } catch { }
                    spawned++;
                }
            }
            return spawned;
        }

        // Road rage: 2 parked cars ~9 m apart with driver-arguing facing. We
        // park them on RPH streets so the anchor is already on a road; small
        // sideways offset keeps them from sharing one parking node.
        private static int SpawnRoadRageConfrontation(
            ScenarioPlan plan, Vector3 anchor, string calloutId, WorldBuildResult result)
        {
            if (plan.peds == null || plan.peds.Count < 2) return 0;
            if (plan.vehicles == null || plan.vehicles.Count < 2) return 0;

            // Pick a clear paved-road spot for the primary, then offset the
            // second perpendicular to its heading by 9 m.
            List<Vehicle> car1List = SceneDressing.SpawnParked(anchor, 1,
                plan.vehicles[0]?.model_category);
            Vehicle car1 = car1List.Count > 0 ? car1List[0] : null;
            // Only a null check here. A vehicle that no longer exists would still be recorded and
            // used for positions below.
            if (car1 == null) return 0;
            result.Vehicles.Add(car1);

            double h = car1.Heading * Math.PI / 180.0;
            // Perpendicular to the facing direction by 9 m.
            float perpX = (float)(-Math.Sin(h) * 9.0);
            // (-sin h, cos h) scaled by 9. With heading 0 this is (0, 9), so the second car's seed
            // is 9 m along +Y before the jitter.
            float perpY = (float)( Math.Cos(h) * 9.0);
            // Tiny forward jitter so the second car isn't a perfect lateral twin
            // of the first (which feels staged when both face each other).
            float jitterX = (float)( Math.Cos(h) * 2.0);
            // With heading 0 the jitter is (2, 0), so car2's seed becomes (+2, +9) from car1.
            float jitterY = (float)( Math.Sin(h) * 2.0);
            Vector3 car2Anchor = new Vector3(
                car1.Position.X + perpX + jitterX,
                car1.Position.Y + perpY + jitterY,
                car1.Position.Z);

            // The seed is moved to a clear spot up to 25 m away, so the final gap between the cars
            // is not guaranteed to be 9 m.
            Vector3 car2Spot = FindClearSpotNear(car2Anchor, 6f, result,
                maxSearchMeters: 25f);
            Vehicle car2 = SceneDressing.SpawnAtExact(car2Spot, car1.Heading,
                plan.vehicles[1]?.model_category);
            if (car2 != null && car2.Exists()) result.Vehicles.Add(car2);

            // If car2 failed, both coordinates fall back to car1, so the peds gather at car1
            // itself.
            Vector3 midpoint = new Vector3(
                (car1.Position.X + (car2 != null ? car2.Position.X : car1.Position.X)) / 2f,
                (car1.Position.Y + (car2 != null ? car2.Position.Y : car1.Position.Y)) / 2f,
                car1.Position.Z);

            int spawned = 0;
            // The third argument is the ped's slot index, 0 and 1. Both peds start from the same
            // midpoint.
            if (SpawnPed(plan.peds[0], midpoint, 0, plan, calloutId, result) != null) spawned++;
            if (SpawnPed(plan.peds[1], midpoint, 1, plan, calloutId, result) != null) spawned++;
            return spawned;
        }

        // Traffic accident: one parked car + one rotated 90° crumpled in place +
        // any involved peds standing near. No fire, no real damage modeling — the
        // visual is "two cars not parallel parked" with peds walking around. That
        // reads as a staged scene without us having to actually crash anything.
        private static int SpawnTrafficAccident(
            ScenarioPlan plan, Vector3 anchor, string calloutId, WorldBuildResult result)
        {
            if (plan.peds == null || plan.peds.Count < 1) return 0;
            if (plan.vehicles == null || plan.vehicles.Count < 2) return 0;

            List<Vehicle> u1List = SceneDressing.SpawnParked(anchor, 1,
                plan.vehicles[0]?.model_category);
            Vehicle u1 = u1List.Count > 0 ? u1List[0] : null;
            if (u1 == null) return 0;
            result.Vehicles.Add(u1);

            // Spawn u2 ~the same place as u1 but rotated 90°. Heavy engine damage
            // + some body damage so the second car reads as "crumpled" instead
            // of just "another parked car next door."
            double h = u1.Heading * Math.PI / 180.0;
            // Anchor the second car ~4.5 m forward and offset perpendicular to
            // u1's heading. Otherwise both crumpled cars sit on the same parking
            // node and z-fight in the same box.
            float perpX = (float)(-Math.Sin(h) * 3.5);
            // Perpendicular 3.5 m plus 4.5 m along (cos h, sin h). With heading 0 the seed is
            // (+4.5, +3.5) from u1.
            float perpY = (float)( Math.Cos(h) * 3.5);
            float fwdX = (float)( Math.Cos(h) * 4.5);
            float fwdY = (float)( Math.Sin(h) * 4.5);
            Vector3 u2Anchor = new Vector3(
                u1.Position.X + perpX + fwdX,
                u1.Position.Y + perpY + fwdY,
                u1.Position.Z);
            Vector3 u2Spot = FindClearSpotNear(u2Anchor, 5f, result, maxSearchMeters: 25f);

            // Perpendicular heading vs u1: 90° rotation = clearly "T-boned" without
            // being so diagonal that the cars overlap.
            float u2Heading = (u1.Heading + 90f) % 360f;
            Vehicle u2 = SceneDressing.SpawnAtExact(u2Spot, u2Heading,
                plan.vehicles[1]?.model_category);
            // u2 is only damaged and recorded when it actually exists. Otherwise the accident goes
            // on with u1 alone.
            if (u2 != null && u2.Exists())
            {
                // Engine damage 200/1000 = visibly crumpled hood but not totaled.
                try { u2.EngineHealth = 200f; } catch { }
                // Standard GTA V body health is 1000; 600 reads as "moderate hit"
                // without making the car fall apart on first touch.
                try { u2.Health = 600; } catch { }
                result.Vehicles.Add(u2);
            }

            // u1 also takes some damage from the impact. Engine 200 + body 600
            // matches u2 so they read as "both crashed."
            try { u1.EngineHealth = 200f; } catch { }
            // u1 is damaged even when u2 failed, so a single crashed car can still be staged.
            try { u1.Health = 600; } catch { }

            // One door of u1 hangs open so the scene reads "dynamic" from
            // across the street rather than abandoned.
            try
            {
                // SET_VEHICLE_DOOR_OPEN(vehicle, doorIndex, loose=false, instantly=false)
                NativeFunction.Natives.SET_VEHICLE_DOOR_OPEN(u1, 4, false, false);
            }
            catch { }

            // Up to two pedestrians near the accident, without specific tasks.
            int spawned = 0;
            // At most the first two ped specs are used, even if the plan lists more.
            for (int i = 0; i < plan.peds.Count && i < 2; i++)
            {
                // The positions come from the anchor, not from the cars. Slot 0 sits at (-1, +2)
                // and slot 1 at (+1.2, -2).
                Vector3 pedSpot = new Vector3(
                    anchor.X + i * 2.2f - 1f,
                    anchor.Y + (i % 2 == 0 ? 2f : -2f),
                    anchor.Z);
                if (SpawnPed(plan.peds[i], pedSpot, i, plan, calloutId, result) != null) spawned++;
            }
            return spawned;
        }

        // Suspicious person in a vehicle (or vehicle parked): 1-2 peds in one
        // car, slumped in the driver's seat if the scenario type suggests
        // unresponsive occupants. Vehicle is conceptually a lookalike vs the
        // typical case — PlateLookup is what backs that flag.
        private static int SpawnVehicleWithOccupants(
            ScenarioPlan plan, Vector3 anchor, string calloutId, WorldBuildResult result)
        {
            // Two ped specs are required even though the passenger spawn below may fail on its
            // own.
            if (plan.peds == null || plan.peds.Count < 2) return 0;
            if (plan.vehicles == null || plan.vehicles.Count < 1) return 0;

            string category = plan.vehicles[0]?.model_category;

            // SceneDressing picks the parking spot on a street near the anchor.
            List<Vehicle> carList = SceneDressing.SpawnParked(anchor, 1, category);
            Vehicle car = carList.Count > 0 ? carList[0] : null;
            if (car == null || !car.Exists())
            {
                EltaRen.Core.Log.Warn("WorldBuilder.SpawnVehicleWithOccupants: vehicle spawn failed.");
                return 0;
            }
            result.Vehicles.Add(car);

            // Vehicle condition follows the scenario type; a worst-case damaged
            // car also gets a slumped driver, since a visibly crashed car with
            // an upright driver reads as a staged tableau.
            bool worstCaseDamaged = ApplyVehicleConditionFromScenarioType(car, plan.scenario_type);

            int spawned = 0;
            // Driver — slumped if flagged.
            Ped driver = SpawnPedRaw(plan.peds[0], car.Position, plan, calloutId, result);
            if (driver != null)
            {
                try { driver.WarpIntoVehicle(car, -1); } catch { }
                try { driver.Tasks.Clear(); } catch { }
                // A slumped driver follows from either heavy damage or a scenario type that
                // implies an unresponsive occupant.
                if (worstCaseDamaged || IsDriverIncapacitatedScenario(plan.scenario_type))
                {
                    ApplySlumpedDriverBehavior(driver);
                }
                spawned++;
            }

            // Passenger in the front seat from the second ped slot.
            Ped passenger = SpawnPedRaw(plan.peds[1], car.Position, plan, calloutId, result);
            if (passenger != null)
            {
                // Seat 0 is the front passenger seat. The driver was warped in first, so seat -1
                // is already taken.
                try { passenger.WarpIntoVehicle(car, 0); } catch { }
                try { passenger.Tasks.Clear(); } catch { }
                spawned++;
            }
            EltaRen.Core.Log.Info($"WorldBuilder.SpawnVehicleWithOccupants: '{car.Model.Name}' with {spawned} occupants.");
            return spawned;
        }

        // Crowd of people standing around: each ped gets an offset angle around
        // the anchor and faces inward, with slightly varied radii so a
        // still-image screenshot doesn't show a phalanx. The ambient ped
        // generator may add more — that's fine, the effect is "populated" not
        // "bizarrely empty."
        private static int SpawnCrowdDisturbance(
            ScenarioPlan plan, Vector3 anchor, string calloutId, WorldBuildResult result)
        {
            int spawned = 0;
            if (plan.peds == null) return 0;
            int count = plan.peds.Count;
            for (int i = 0; i < count; i++)
            {
                PedSpec spec = plan.peds[i];
                if (spec == null) continue;
                // Math.Max guards against division by zero, though the loop cannot run when count
                // is 0. The extra i*0.3 rad skews the even spacing. With count 4, i = 1 gives
                // about 1.571 + 0.3 ≈ 1.871 rad.
                double angle = ((double)i / Math.Max(1, count)) * 2.0 * Math.PI + (i * 0.3);
                // The radius cycles through 2.5, 3.1 and 3.7 m by slot, so neighbours stand at
                // different distances.
                float radius = 2.5f + (i % 3) * 0.6f;
                Vector3 p = new Vector3(
                    anchor.X + (float)(Math.Cos(angle) * radius),
                    anchor.Y + (float)(Math.Sin(angle) * radius),
                    anchor.Z);
                Ped ped = SpawnPedAt(spec, p, i, plan, calloutId, result);
                if (ped != null)
                {
                    // The angle is turned to degrees and 90 is added, so the heading points back
                    // at the anchor. Values can exceed 360.
                    try { ped.Heading = (float)((angle * 180.0 / Math.PI) + 90.0); } catch { }
                    spawned++;
                }
            }
            return spawned;
        }

        // Subject down: a single ped prone in the middle of the street, with
        // a couple of standers nearby. The "blocking the road" framing comes
        // from the dressing the LLM picks; we just need a body on the ground.
        private static int SpawnSubjectDown(
            ScenarioPlan plan, Vector3 anchor, string calloutId, WorldBuildResult result)
        {
            int spawned = 0;
            // The victim always takes slot 0 and lies exactly on the anchor.
            if (plan.peds == null || plan.peds.Count < 1) return 0;

            Ped victim = SpawnPedRaw(plan.peds[0], anchor, plan, calloutId, result);
            if (victim != null)
            {
                ApplyOnGroundBehavior(victim);
                spawned++;
            }

            // Only slots 1 and 2 become standers, at 120° and 240° on a 2 m ring. Any later specs
            // are ignored.
            for (int i = 1; i < plan.peds.Count && i < 3; i++)
            {
                PedSpec spec = plan.peds[i];
                if (spec == null) continue;
                double angle = (i / 3.0) * 2.0 * Math.PI;
                Vector3 p = new Vector3(
                    anchor.X + (float)(Math.Cos(angle) * 2.0),
                    anchor.Y + (float)(Math.Sin(angle) * 2.0),
                    anchor.Z);
                Ped stander = SpawnPedAt(spec, p, i, plan, calloutId, result);
                if (stander != null)
                {
                    try { stander.Heading = (float)((angle * 180.0 / Math.PI) + 90.0); } catch { }
                    spawned++;
                }
            }
            return spawned;
        }

        // Loitering: peds standing in a loose line at the anchor. LLM-picked
        // dressing decides what "loitering" looks like (standing against the
        // wall vs leaning vs sitting).
        private static int SpawnLoiterAtStorefront(
            ScenarioPlan plan, Vector3 anchor, string calloutId, WorldBuildResult result)
        {
            int spawned = 0;
            if (plan.peds == null) return 0;

            int count = plan.peds.Count;
            for (int i = 0; i < count; i++)
            {
                PedSpec spec = plan.peds[i];
                if (spec == null) continue;
                // This centres the line on the anchor along X. With count 3 the offsets are -1.5,
                // 0 and +1.5 m.
                float offset = (i - (count - 1) / 2f) * 1.5f;
                Vector3 p = new Vector3(anchor.X + offset, anchor.Y, anchor.Z);
                if (SpawnPedAt(spec, p, i, plan, calloutId, result) != null) spawned++;
            }
            return spawned;
        }

        // Multi-ped fight: peds in a tight ring around the anchor, each
        // tasked with combat against the next ped in the ring. Predictable
        // staging vs. random mosh-pit placement the older playtests produced.
        private static int SpawnStreetFight(
            ScenarioPlan plan, Vector3 anchor, string calloutId, WorldBuildResult result)
        {
            int spawned = 0;
            if (plan.peds == null || plan.peds.Count < 2) return 0;

            var spawnedPeds = new List<Ped>();
            int count = plan.peds.Count;
            for (int i = 0; i < count; i++)
            {
                PedSpec spec = plan.peds[i];
                if (spec == null) continue;
                // The ring radius is 1.2 m. Null specs still keep their angle slot, so gaps can
                // appear in the ring.
                double angle = ((double)i / count) * 2.0 * Math.PI;
                Vector3 p = new Vector3(
                    anchor.X + (float)(Math.Cos(angle) * 1.2),
                    anchor.Y + (float)(Math.Sin(angle) * 1.2),
                    anchor.Z);
                Ped ped = SpawnPedAt(spec, p, i, plan, calloutId, result);
                if (ped != null)
                {
                    spawnedPeds.Add(ped);
                    spawned++;
                }
            }

            // Task each ped to combat the next in the ring. GTA V's
            // task combat ped is the standard native for this.
            for (int i = 0; i < spawnedPeds.Count; i++)
            {
                Ped a = spawnedPeds[i];
                // The modulo wraps the last ped onto the first, closing the ring. With two peds,
                // each targets the other.
                Ped b = spawnedPeds[(i + 1) % spawnedPeds.Count];
                if (a == null || b == null) continue;
                // Permanent events are unblocked here so the combat task can react to the world.
                try { a.BlockPermanentEvents = false; } catch { }
                try
                {
                    // TASK_COMBAT_PED(ped, target, flags, 16)
                    NativeFunction.Natives.TASK_COMBAT_PED(a, b, 0, 16);
                }
                catch (Exception ex)
                {
                    EltaRen.Core.Log.Warn($"WorldBuilder.SpawnStreetFight: combat task threw — {ex.Message}");
                }
            }
            return spawned;
        }

        // Vehicle in ditch: a single vehicle (sometimes with a slumped driver)
        // sitting at an angle to the road well outside the intended drivable
        // area. Doors open, engine off-line for tow visual.
        private static int SpawnVehicleInDitch(
            ScenarioPlan plan, Vector3 anchor, string calloutId, WorldBuildResult result)
        {
            if (plan.vehicles == null || plan.vehicles.Count < 1) return 0;

            string category = plan.vehicles[0]?.model_category;
            // Putting it 6+ m away from pavement so we think it landed off
            // the road. Spawned with a tilted heading so it doesn't read as
            // parked-at-the-side.
            Vector3 offset = new Vector3(anchor.X + 6f, anchor.Y + 3f, anchor.Z);
            // Ticks / 1000 % 360 gives a heading of 0–359 that depends on the spawn moment, with
            // no RNG state.
            float tilt = ((DateTime.UtcNow.Ticks / 1000L) % 360L);  // pseudo-random tilt
            Vehicle veh = SceneDressing.SpawnAtExact(offset, tilt, category);
            if (veh == null || !veh.Exists())
            {
                EltaRen.Core.Log.Warn("WorldBuilder.SpawnVehicleInDitch: vehicle spawn failed.");
                return 0;
            }
            result.Vehicles.Add(veh);

            try { veh.EngineHealth = 200f; } catch { }
            // The vehicle is damaged before the doors open, and it stays damaged even when no
            // driver spawns.
            try { veh.Health = 500; } catch { }

            // Open front + rear doors so the scene reads "abandoned".
            try { NativeFunction.Natives.SET_VEHICLE_DOOR_OPEN(veh, 0, false, false); } catch { }
            try { NativeFunction.Natives.SET_VEHICLE_DOOR_OPEN(veh, 1, false, false); } catch { }

            // Plenty of ditch crashes leave the drivers not hurt at all — they
            // walked to a phone or called someone. Driver present ~50% of the
            // time. Tagged as occupant or just nearby.
            int spawned = 0;
            if (plan.peds != null && plan.peds.Count > 0)
            {
                // Ped specs are optional here. A ditch scene with no peds still returns 0 but
                // keeps the vehicle.
                Ped driver = SpawnPedRaw(plan.peds[0], veh.Position, plan, calloutId, result);
                if (driver != null)
                {
                    // A parity check on Ticks / 100 splits the two outcomes roughly 50/50. It is a
                    // different divisor from the tilt, so the two are not locked together.
                    if ((DateTime.UtcNow.Ticks / 100L) % 2 == 0)
                    {
                        try { driver.WarpIntoVehicle(veh, -1); } catch { }
                        try { driver.Tasks.Clear(); } catch { }
                        ApplySlumpedDriverBehavior(driver);
                    }
                    else
                    {
                        // Place right outside the driver door, facing the
                        // wreck — makes it obvious the driver got out.
                        try { driver.Position = new Vector3(veh.Position.X - 2f, veh.Position.Y, veh.Position.Z); } catch { }
                    }
                    spawned++;
                }
            }
            return spawned;
        }

        // Welfare check: exactly 1 ped at the anchor with a scenario-script
        // doing the visual work. Used for sitters, walk_wander, and any other
        // single-ped-with-animation scenario type. SpawnPedRaw does the actual
        // model load + place + dressing apply; then we bolt the scenario on
        // top so the existing dressing still gets to flavour the variation.
        // Don't call SpawnPedAt first — that would double-spawn an NPC at the
        // same place and produce two peds standing on top of each other.
        private static int SpawnSinglePedWithScenario(
            ScenarioPlan plan, Vector3 anchor, string calloutId,
            WorldBuildResult result, string scenarioName)
        {
            if (plan.peds == null || plan.peds.Count == 0) return 0;
            Ped ped = SpawnPedRaw(plan.peds[0], anchor, plan, calloutId, result);
            // When the ped fails, 0 is returned and no scenario is attempted.
            if (ped == null) return 0;
            // The position is set again after SpawnPedRaw so the scenario plays exactly on the
            // anchor.
            try { ped.Position = anchor; } catch { }
            ApplyScenarioAnim(ped, scenarioName);
            return 1;
        }

        // Tight-cluster spawn — peds evenly spaced on a small ring around the
        // anchor so a crowd around an empty spot reads as a real cluster, not
        // a randomly-scattered mob. Each ped faces inward per its angle so
        // they actually look like a huddle rather than a roster.
        private static int SpawnTightHuddle(
            ScenarioPlan plan, Vector3 anchor, string calloutId,
            WorldBuildResult result, float radius)
        {
            int spawned = 0;
            if (plan.peds == null) return 0;
            int count = plan.peds.Count;
            for (int i = 0; i < count; i++)
            {
                PedSpec spec = plan.peds[i];
                if (spec == null) continue;
                // This spaces the peds evenly on the given radius with no skew. With count 4 the
                // angles are 0°, 90°, 180° and 270°.
                double angle = ((double)i / Math.Max(1, count)) * 2.0 * Math.PI;
                Vector3 p = new Vector3(
                    anchor.X + (float)(Math.Cos(angle) * radius),
                    anchor.Y + (float)(Math.Sin(angle) * radius),
                    anchor.Z);
                Ped ped = SpawnPedAt(spec, p, i, plan, calloutId, result);
                if (ped != null)
                {
                    // Adding 90° turns each ped to face the ring's centre.
                    try { ped.Heading = (float)((angle * 180.0 / Math.PI) + 90.0); } catch { }
                    spawned++;
                }
            }
            return spawned;
        }

        // Tight-cluster spawn with a shared scenario applied to each ped.
        // Used for herds of seniors sitting on a bench, sitters clustered in
        // a hide, etc. — every ped runs the same scenario so the whole
        // cluster visibly performs the same action.
        // SpawnPedRaw (no scenario) + explicit Position so the ring offsets
        // are kept as computed instead of being re-snapped per ped.
        private static int SpawnTightHuddleWithScenario(
            ScenarioPlan plan, Vector3 anchor, string calloutId,
            WorldBuildResult result, float radius, string scenarioName)
        {
            int spawned = 0;
            if (plan.peds == null) return 0;
            int count = plan.peds.Count;
            for (int i = 0; i < count; i++)
            {
                PedSpec spec = plan.peds[i];
                if (spec == null) continue;
                double angle = ((double)i / Math.Max(1, count)) * 2.0 * Math.PI;
                Vector3 p = new Vector3(
                    anchor.X + (float)(Math.Cos(angle) * radius),
                    anchor.Y + (float)(Math.Sin(angle) * radius),
                    anchor.Z);
                // SpawnPedRaw is used instead of SpawnPedAt so only one ped exists per slot before
                // the scenario is applied.
                Ped ped = SpawnPedRaw(spec, p, plan, calloutId, result);
                if (ped != null)
                {
                    // The computed ring position is re-applied so each offset survives any
                    // placement done during the spawn.
                    try { ped.Position = p; } catch { }
                    try { ped.Heading = (float)((angle * 180.0 / Math.PI) + 90.0); } catch { }
                    // The scenario is applied last, after position and heading, so it starts from
                    // the final pose.
                    ApplyScenarioAnim(ped, scenarioName);
                    spawned++;
                }
            }
            return spawned;
        }
    }
}
