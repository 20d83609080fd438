using System;
using Rage;

// NexusDispatch - SIGNAL.
namespace NexusDispatch.Signal
{
    /// <summary>
    /// A world position with a strong/max range that drives signal strength at a
    /// given pos. The coverage area can be stretched east-west and separately to
    /// the south and to the north.
    /// </summary>
    internal sealed class SignalTower
    {
        public SignalTower(string name, Vector3 position, float strongRange, float maxRange, float widthStretch = 1f, float southStretch = 1f, float northStretch = 1f)
        {
            Name = name ?? "";
            Position = position;
            StrongRange = strongRange;
            MaxRange = maxRange;
            // A stretch of zero or less falls back to 1 to avoid dividing by zero or flipping the
            // axis.
            WidthStretch = widthStretch <= 0f ? 1f : widthStretch;
            SouthStretch = southStretch <= 0f ? 1f : southStretch;
            NorthStretch = northStretch <= 0f ? 1f : northStretch;
        }

        public string Name { get; }
        public Vector3 Position { get; }
        public float StrongRange { get; }
        public float MaxRange { get; }
        public float WidthStretch { get; }
        public float SouthStretch { get; }
        public float NorthStretch { get; }

        /// <summary>0.0 (out of range) - 1.0 (strong). Uses a linear ramp between
        /// strong and max, clamped at both ends. The X offset is divided by the
        /// width stretch and the Y offset by the south or north stretch.</summary>
        public float StrengthAt(Vector3 worldPos)
        {
            float dx = (worldPos.X - Position.X) / WidthStretch;
            // South uses SouthStretch and north, including equal Y, uses NorthStretch. A stretch
            // of 2 makes 200 m in that direction count as 100 m.
            float dy = (worldPos.Y - Position.Y) / (worldPos.Y < Position.Y ? SouthStretch : NorthStretch);
            // Height is never stretched.
            float dz = worldPos.Z - Position.Z;
            float dist = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);

            // Checked before MaxRange, so when StrongRange ≥ MaxRange the result is only 1 or 0
            // and the ramp's division is never reached.
            if (dist <= StrongRange)
            {
                return 1.0f;
            }
            if (dist >= MaxRange)
            {
                return 0.0f;
            }
            // Strong 100, max 300, distance 200 gives 1 − 100/200 = 0.5.
            return 1.0f - ((dist - StrongRange) / (MaxRange - StrongRange));
        }
    }
}
