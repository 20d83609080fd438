using Rage;

namespace NexusDispatch.Signal
{
    /// <summary>
    /// HARD-gate lockout sphere: inside it the allowed channel keeps normal signal
    /// and every other channel is 0 (total silence). Fort Zancudo is the shipped
    /// default entry (see SignalConfig).
    /// </summary>
    internal sealed class JammerZone
    {
        public JammerZone(string name, Vector3 center, float radius, DispatchChannel allowedChannel)
        {
            Name = name ?? "";
            Center = center;
            Radius = radius;
            AllowedChannel = allowedChannel;
        }

        public string Name { get; }
        public Vector3 Center { get; }
        public float Radius { get; }
        public DispatchChannel AllowedChannel { get; }

        public bool Contains(Vector3 worldPos)
        {
            // Distance is measured in 3D, so the zone is a sphere and height counts; a point
            // exactly on the radius counts as inside.
            return Center.DistanceTo(worldPos) <= Radius;
        }
    }
}
