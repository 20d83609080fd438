// Stand-in for the game host's managed math types (Vector2, Vector3, Rotator, MathHelper) in namespace Rage.
using System;
namespace Rage
{
    public struct Vector2
    {
        public float X, Y;
        public Vector2(float x, float y) { X = x; Y = y; }
        public static readonly Vector2 Zero = new Vector2(0, 0);
        public float Length() => (float)Math.Sqrt(X * X + Y * Y);
        public float DistanceTo(Vector2 o) => (this - o).Length();
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.X + b.X, a.Y + b.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.X - b.X, a.Y - b.Y);
        public static Vector2 operator *(Vector2 a, float f) => new Vector2(a.X * f, a.Y * f);
        public static Vector2 operator /(Vector2 a, float f) => new Vector2(a.X / f, a.Y / f);
        public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator System.Drawing.PointF(Vector2 v) => new System.Drawing.PointF(v.X, v.Y);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() * 31;
        public override string ToString() => $"X:{X} Y:{Y}";
    }

    public struct Vector3
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public Vector3(Vector2 v, float z) : this(v.X, v.Y, z) { }
        public static readonly Vector3 Zero = new Vector3(0, 0, 0), One = new Vector3(1, 1, 1);
        public static readonly Vector3 WorldUp = new Vector3(0, 0, 1), WorldDown = new Vector3(0, 0, -1),
            WorldNorth = new Vector3(0, 1, 0), WorldSouth = new Vector3(0, -1, 0), WorldEast = new Vector3(1, 0, 0), WorldWest = new Vector3(-1, 0, 0),
            RelativeFront = new Vector3(0, 1, 0), RelativeBack = new Vector3(0, -1, 0), RelativeLeft = new Vector3(-1, 0, 0),
            RelativeRight = new Vector3(1, 0, 0), RelativeTop = new Vector3(0, 0, 1), RelativeBottom = new Vector3(0, 0, -1);
        public float Length() => (float)Math.Sqrt(LengthSquared());
        public float LengthSquared() => X * X + Y * Y + Z * Z;
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public float DistanceTo(Vector3 o) => Distance(this, o);
        public float DistanceTo2D(Vector3 o) => Distance2D(this, o);
        public float DistanceTo(ISpatial o) => Distance(this, o.Position);
        public float DistanceTo2D(ISpatial o) => Distance2D(this, o.Position);
        public float TravelDistanceTo(Vector3 o) => Distance(this, o);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).Length();
        public static float DistanceSquared(Vector3 a, Vector3 b) => (a - b).LengthSquared();
        public static float Distance2D(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        public static float Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public Vector3 ToNormalized() { var l = Length(); return l > 0 ? this / l : Zero; }
        public void Normalize() => this = ToNormalized();
        public static Vector3 Normalize(Vector3 v) => v.ToNormalized();
        /// <summary>Heading in degrees (0 = north, counter-clockwise).</summary>
        public float ToHeading() => MathHelper.NormalizeHeading((float)(Math.Atan2(-X, Y) * 180 / Math.PI));
        public Vector2 ToVector2() => new Vector2(X, Y);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.X, -a.Y, -a.Z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.X * f, a.Y * f, a.Z * f);
        public static Vector3 operator *(float f, Vector3 a) => a * f;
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
        public static Vector3 Around2D(this Vector3 v, float distance) => Around(v, distance, distance);
        public static Vector3 Around2D(this Vector3 v, float min, float max) => Around(v, min, max);
        public static float GetHeadingTowards(this Vector3 v, Vector3 target) => (target - v).ToHeading();
        public static float GetHeadingTowards(this Vector3 v, ISpatial target) => (target.Position - v).ToHeading();
    }

    public struct Rotator
    {
        public float Pitch, Roll, Yaw;
        public Rotator(float pitch, float roll, float yaw) { Pitch = pitch; Roll = roll; Yaw = yaw; }
        public static readonly Rotator Zero = new Rotator();
        public Vector3 ToVector() => MathHelper.ConvertHeadingToDirection(Yaw);
        public override string ToString() => $"Pitch:{Pitch} Roll:{Roll} Yaw:{Yaw}";
    }

    public static class MathHelper
    {
        internal static readonly Random R = new Random();
        public static int GetRandomInteger(int max) { lock (R) return R.Next(max); }
        public static int GetRandomInteger(int min, int max) { lock (R) return R.Next(min, max); }
        public static float GetRandomSingle(float min, float max) { lock (R) return min + (float)R.NextDouble() * (max - min); }
        public static double GetRandomDouble(double min, double max) { lock (R) return min + R.NextDouble() * (max - min); }
        public static float NormalizeHeading(float h) { h %= 360f; return h < 0 ? h + 360f : h; }
        public static float ConvertDirectionToHeading(Vector3 d) => d.ToHeading();
        public static Vector3 ConvertHeadingToDirection(float h)
        {
            double r = h * Math.PI / 180;
            return new Vector3((float)-Math.Sin(r), (float)Math.Cos(r), 0);
        }
        public static float ConvertDegreesToRadians(float d) => (float)(d * Math.PI / 180);
        public static float ConvertRadiansToDegrees(float r) => (float)(r * 180 / Math.PI);
        public static T Clamp<T>(T v, T min, T max) where T : IComparable<T> => v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;
    }
}
