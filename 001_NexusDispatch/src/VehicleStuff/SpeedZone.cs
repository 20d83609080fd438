using Rage;
using Rage.Native;

namespace NexusDispatch.VehicleStuff
{
    /// <summary>
    /// A road-node speed zone: traffic inside the radius keeps to the speed (0 = stop) until Clear.
    /// </summary>
    internal class SpeedZone
    {
        private readonly int _handle;
        private bool _cleared;

        public SpeedZone(Vector3 position, float radius, float speed)
        {
            _handle = NativeFunction.Natives.ADD_ROAD_NODE_SPEED_ZONE<int>(position.X, position.Y, position.Z, radius, speed, false);
        }

        public void Clear()
        {
            if (_cleared) return;
            _cleared = true;
            NativeFunction.Natives.REMOVE_ROAD_NODE_SPEED_ZONE(_handle);
        }
    }
}
