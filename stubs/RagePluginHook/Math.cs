// Stand-in for the game host's managed math types (Vector2, Vector3, Rotator, MathHelper) in namespace Rage.
using System;
namespace Rage
{
    public struct Vector2
    {
        public float X, Y;
        public Vector2(float x, float y) { X = x; Y = y; }
        public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() * 31;
        public override string ToString() => $"X:{X} Y:{Y}";
    }

    public struct Vector3
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static readonly Vector3 Zero = new Vector3(0, 0, 0);
        public static readonly Vector3 WorldUp = new Vector3(0, 0, 1), RelativeBack = new Vector3(0, -1, 0), RelativeRight = new Vector3(1, 0, 0);
        public float Length() => (float)Math.Sqrt(LengthSquared());
        public float LengthSquared() => X * X + Y * Y + Z * Z;
        public float DistanceTo(Vector3 o) => Distance(this, o);
        public float DistanceTo2D(Vector3 o) => Distance2D(this, o);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).Length();
        public static float Distance2D(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        public static float Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public Vector3 ToNormalized() { var l = Length(); return l > 0 ? this / l : Zero; }
        /// <summary>Heading in degrees (0 = north, counter-clockwise).</summary>
        public float ToHeading() => MathHelper.NormalizeHeading((float)(Math.Atan2(-X, Y) * 180 / Math.PI));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.X * f, a.Y * f, a.Z * f);
        public static Vector3 operator /(Vector3 a, float f) => new Vector3(a.X / f, a.Y / f, a.Z / f);
        public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() * 31 ^ Z.GetHashCode() * 17;
        public override string ToString() => $"X:{X} Y:{Y} Z:{Z}";
    }

    public static class Vector3Extensions
    {
        public static Vector3 Around(this Vector3 v, float distance) => Around(v, distance, distance);
        public static Vector3 Around(this Vector3 v, float min, float max)
        {
            double a = MathHelper.R.NextDouble() * Math.PI * 2, d = min + MathHelper.R.NextDouble() * (max - min);
            return new Vector3(v.X + (float)(Math.Cos(a) * d), v.Y + (float)(Math.Sin(a) * d), v.Z);
        }
        public static Vector3 Around2D(this Vector3 v, float min, float max) => Around(v, min, max);
    }

    public struct Rotator
    {
        public float Pitch, Roll, Yaw;
        public Rotator(float pitch, float roll, float yaw) { Pitch = pitch; Roll = roll; Yaw = yaw; }
        public override string ToString() => $"Pitch:{Pitch} Roll:{Roll} Yaw:{Yaw}";
    }

    public static class MathHelper
    {
        internal static readonly Random R = new Random();
        public static int GetRandomInteger(int max) { lock (R) return R.Next(max); }
        public static int GetRandomInteger(int min, int max) { lock (R) return R.Next(min, max); }
        public static float NormalizeHeading(float h) { h %= 360f; return h < 0 ? h + 360f : h; }
        public static Vector3 ConvertHeadingToDirection(float h)
        {
            double r = h * Math.PI / 180;
            return new Vector3((float)-Math.Sin(r), (float)Math.Cos(r), 0);
        }
    }
}
