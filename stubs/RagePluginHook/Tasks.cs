// Stand-in for the game host's ped task API (Ped.Tasks, Task): movement tasks move the ped (or its vehicle) over time on a
// background thread; other tasks just run for their duration.
using System;
using System.Threading;
namespace Rage
{
    public sealed class PedTask
    {
        internal readonly ManualResetEvent done = new ManualResetEvent(false);
        internal volatile bool cancel;
        public void WaitForCompletion() => done.WaitOne();
        public void WaitForCompletion(int timeout) => done.WaitOne(timeout);
    }

    public sealed class TaskInvoker
    {
        readonly Ped ped; PedTask current; internal volatile float moveSpeed;
        internal TaskInvoker(Ped p) { ped = p; }

        PedTask Run(Action<PedTask> body)
        {
            Clear();
            var t = current = new PedTask();
            new Thread(() => { try { body(t); } catch { } finally { moveSpeed = 0; t.done.Set(); } }) { IsBackground = true, Name = "task " + ped }.Start();
            return t;
        }
        PedTask Wait(int ms) => Run(t => { for (int i = 0; (ms < 0 || i < ms) && !t.cancel; i += 50) Thread.Sleep(50); });
        /// <summary>Moves the ped (its vehicle when driving) toward a target at speed m/s until within stopRange.</summary>
        PedTask Move(Func<Vector3> target, float speed, float stopRange, bool follow = false) => Run(t =>
        {
            moveSpeed = speed;
            while (!t.cancel && EntityExtensions.Exists(ped))
            {
                ISpatial mover = EntityExtensions.Exists(ped.CurrentVehicle) ? (ISpatial)ped.CurrentVehicle : ped;
                var d = target() - mover.Position; float len = d.Length();
                if (len <= Math.Max(stopRange, 0.1f)) { if (!follow) break; Thread.Sleep(50); continue; }
                float step = Math.Min(len, Math.Max(speed, 0.5f) * 0.05f);
                mover.Position += d / len * step;
                if (mover is Entity e) e.Heading = d.ToHeading();
                Thread.Sleep(50);
            }
        });
        public void Clear() { if (current != null) current.cancel = true; moveSpeed = 0; }
        public void ClearSecondary() { }
        public PedTask DriveToPosition(Vehicle v, Vector3 pos, float speed, VehicleDrivingFlags flags, float acceptedDistance)
        { if (v != null && ped.CurrentVehicle != v) ped.WarpIntoVehicle(v, -1); return Move(() => pos, speed, acceptedDistance); }
        public PedTask GoStraightToPosition(Vector3 pos, float speed, float heading, float distanceToSlide, int timeout) => Move(() => pos, speed, distanceToSlide);
        public PedTask GoToOffsetFromEntity(Entity e, int duration, float distance, float angle, float speed)
            => Move(() => EntityExtensions.Exists(e) ? e.Position + MathHelper.ConvertHeadingToDirection(e.Heading + angle) * distance : ped.Position, speed, 0.5f);
        public PedTask ChaseWithGroundVehicle(Ped target) => Move(() => EntityExtensions.Exists(target) ? target.Position : ped.Position, 30f, 10f, true);
        public PedTask ChaseWithHelicopter(Ped target, Vector3 offset) => Move(() => EntityExtensions.Exists(target) ? target.Position + offset : ped.Position, 40f, 5f, true);
        public PedTask FightAgainst(Ped target) => Move(() => EntityExtensions.Exists(target) ? target.Position : ped.Position, 5f, 1.5f, true);
        public PedTask ReactAndFlee(Ped from) => Move(() => EntityExtensions.Exists(from) ? ped.Position + (ped.Position - from.Position).ToNormalized() * 50f : ped.Position, 6f, 1f, true);
        public PedTask Wander() => Move(() => ped.Position.Around(20f), 1.5f, 1f);
        public PedTask CruiseWithVehicle(Vehicle v, float speed, VehicleDrivingFlags flags) { var to = (v ?? (ISpatial)ped).Position + MathHelper.ConvertHeadingToDirection(v?.Heading ?? ped.Heading) * 500f; return Move(() => to, speed, 5f); }
        public PedTask AimWeaponAt(Entity e, int duration) => Wait(duration);
        public PedTask StandStill(int duration) => Wait(duration);
        public PedTask AchieveHeading(float heading) => AchieveHeading(heading, 1000);
        public PedTask AchieveHeading(float heading, int timeout) { ped.Heading = heading; return Wait(Math.Min(timeout, 500)); }
        public PedTask PlayAnimation(AnimationDictionary dict, string name, float blendIn, AnimationFlags flags) => Wait((flags & AnimationFlags.Loop) != 0 ? -1 : 2000);
        public PedTask PlayAnimation(AnimationDictionary dict, string name, int timeout, float blendIn, float blendOut, float startPhase, AnimationFlags flags) => Wait(timeout);
        public PedTask EnterVehicle(Vehicle v, int seat) => EnterVehicle(v, -1, seat, 2f);
        public PedTask EnterVehicle(Vehicle v, int timeout, int seat, float speed) => Run(t =>
        {
            while (!t.cancel && EntityExtensions.Exists(v) && ped.DistanceTo(v) > 2f) { var d = v.Position - ped.Position; ped.Position += d.ToNormalized() * Math.Min(d.Length(), speed * 0.05f); Thread.Sleep(50); }
            if (!t.cancel && EntityExtensions.Exists(v)) ped.WarpIntoVehicle(v, seat);
        });
        public PedTask LeaveVehicle(LeaveVehicleFlags flags) => LeaveVehicle(ped.CurrentVehicle, flags);
        public PedTask LeaveVehicle(Vehicle v, LeaveVehicleFlags flags) => Run(t => { if ((flags & LeaveVehicleFlags.WarpOut) == 0) Thread.Sleep(800); if (!t.cancel) ped.LeaveCurrentVehicle(); });
        public PedTask ParkVehicle(Vector3 pos, float heading) => Move(() => pos, 5f, 1f);
    }

    public sealed class AnimationDictionary
    {
        public AnimationDictionary(string name) { }
        public bool IsLoaded => true;
        public void LoadAndWait() { }
        public static implicit operator AnimationDictionary(string name) => new AnimationDictionary(name);
    }
}
