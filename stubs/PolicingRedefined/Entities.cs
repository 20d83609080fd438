// Stand-in for the Policing Redefined plug-in's entity types: backup units/codes, the engine handle and the on-foot stop incident.
using Rage;

namespace PolicingRedefined.Backup.Entities
{
    public enum EBackupUnit { LocalUnit, StateUnit, LocalFemaleUnit, StateFemaleUnit, K9Unit, StateK9Unit, SWATUnit, NooseUnit, Ambulance, FireDepartment, CoronerUnit, AnimalServiceUnit, TowTruck }
    public enum EBackupResponseCode { Code1, Code2, Code3 }
}

namespace PolicingRedefined.Engine.Entities
{
    public sealed class PRHandle
    {
        private static int _next;
        internal readonly int Id = System.Threading.Interlocked.Increment(ref _next);
        public override string ToString() => "PRHandle#" + Id;
    }
}

namespace PolicingRedefined.Incidents.Entities
{
    /// <summary>An on-foot traffic stop: the suspect who left the vehicle, and that vehicle.</summary>
    public sealed class OnFootTrafficStop
    {
        public Engine.Entities.PRHandle Handle { get; } = new Engine.Entities.PRHandle();
        public Ped Suspect { get; internal set; }
        public Vehicle Vehicle { get; internal set; }
    }
}
