using System.Collections.Generic;

namespace EltaRen.Callouts.Llm.Spawning
{
    /// <summary>Everything <see cref="WorldBuilder.Spawn"/> put into the world for one callout.</summary>
    internal class WorldBuildResult
    {
        public string CalloutId { get; set; }
        public List<Rage.Ped> Peds = new List<Rage.Ped>();
        /// <summary>The plan's vehicles; Vehicles[0] is the focal one.</summary>
        public List<Rage.Vehicle> Vehicles = new List<Rage.Vehicle>();
        /// <summary>Background cars parked at the curb; deleted on cleanup.</summary>
        public List<Rage.Vehicle> DressingVehicles = new List<Rage.Vehicle>();
        public List<Rage.Object> Props = new List<Rage.Object>();
        public List<SceneEffects.EffectHandle> Effects = new List<SceneEffects.EffectHandle>();
        public List<Rage.Blip> Blips = new List<Rage.Blip>();
        /// <summary>Peds that placed the call (also listed in Peds).</summary>
        public List<Rage.Ped> CallerPeds = new List<Rage.Ped>();

        /// <summary>True when at least one ped or plan vehicle was spawned.</summary>
        public bool AnythingSpawned => Peds.Count > 0 || Vehicles.Count > 0;
    }
}
