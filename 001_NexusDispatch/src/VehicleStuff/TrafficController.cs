using System.Collections.Generic;
using Rage;

namespace NexusDispatch.VehicleStuff
{
    /// <summary>
    /// Stop-mode traffic control: brings each vehicle inside the radius to a halt once (the player's
    /// and police vehicles excepted) and lets them all go on Release.
    /// </summary>
    internal class TrafficController
    {
        private readonly Vector3 _position;
        private readonly float _radius;
        private readonly Dictionary<PoolHandle, VehicleWrapper> _held = new Dictionary<PoolHandle, VehicleWrapper>();

        public TrafficController(Vector3 position, float radius)
        {
            _position = position;
            _radius = radius;
        }

        public void Control(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists() || _held.ContainsKey(vehicle.Handle)) return;
            if (vehicle.IsPoliceVehicle || vehicle == Game.LocalPlayer.Character.CurrentVehicle) return;
            if (vehicle.DistanceTo(_position) > _radius) return;
            var wrapper = new VehicleWrapper(vehicle);
            _held[vehicle.Handle] = wrapper;
            wrapper.Stop();
        }

        public void Release()
        {
            foreach (var wrapper in _held.Values) wrapper.Release();
            _held.Clear();
        }
    }
}
