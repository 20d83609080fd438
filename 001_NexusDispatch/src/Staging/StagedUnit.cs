/*
 * Tracks one responder unit's vehicle, driver, staging point, map blip and state, starting in
 * Arriving with both timestamps set to the same UTC instant at creation.
 */
using System;
using Rage;

namespace NexusDispatch.Staging
{
    /// <summary>
    /// One staged or dispatched responder unit. Carries Type + Vehicle + Driver
    /// + the state machine.
    /// </summary>
    internal sealed class StagedUnit
    {
        public StagedUnitType Type;
        public Vehicle Vehicle;
        public Ped Driver;
        public Vector3 StagingPosition;
        public Blip MapBlip;
        public StagedState State;
        public DateTime SpawnedAt;
        public DateTime LastStateChange;

        public StagedUnit(StagedUnitType type, Vehicle vehicle, Ped driver, Vector3 stagingPosition)
        {
            Type = type;
            Vehicle = vehicle;
            Driver = driver;
            StagingPosition = stagingPosition;
            State = StagedState.Arriving;
            SpawnedAt = DateTime.UtcNow;
            LastStateChange = SpawnedAt;
        }

        /// <summary>
        /// Any state may follow any other, and re-entering the current state still resets
        /// LastStateChange.
        /// </summary>
        public void Transition(StagedState newState)
        {
            State = newState;
            LastStateChange = DateTime.UtcNow;
        }

        /// <summary>
        /// Short-circuits on a null reference before calling Exists, then checks death.
        /// </summary>
        public bool IsVehicleAlive
            => (Entity)Vehicle != null && Vehicle.Exists() && !Vehicle.IsDead;

        public bool IsDriverAlive
            => (Entity)Driver != null && Driver.Exists() && Driver.IsAlive;
    }
}
