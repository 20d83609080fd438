/*
 * Provides heading and position math over Rage vectors. It gives the heading from one point to
 * another, the smallest angle between two headings, a point snapped to the ground, and street
 * positions at a distance from the player.
 */
using Rage;
using System;

namespace NexusDispatch.Util
{
    internal class Vectors
    {
        /// <summary>
        /// Atan2 measures the angle counter-clockwise from +X, and subtracting 90 makes 0 point
        /// along +Y. The result lies in [0, 360). For example, from (0,0) to (-1,0): atan2 gives
        /// 180, and 180 - 90 = 90.
        /// </summary>
        public static float CalculateHeading(Vector3 start, Vector3 finish)
        {
            double answer = Math.Atan2(finish.Y - start.Y, finish.X - start.X) * 180 / Math.PI;
            answer -= 90.0;
            if (answer < 0.0)
            {
                answer += 360.0;
            }
            return Convert.ToSingle(answer);
        }

        /// <summary>
        /// Folds the raw difference into 0..180 for headings in 0..360. For example, headings 350
        /// and 10 differ by 340, which gives 360 - 340 = 20.
        /// </summary>
        public static double GetHeadingOffset(float heading1, float heading2)
        {
            var headingOffset = Math.Abs(heading1 - heading2);
            if (headingOffset <= 180)
            {
                return headingOffset;
            }

            return 360 - headingOffset;
        }

        public static Vector3 GetGroundedPosition(Vector3 position)
        {
            // Keeps the original Z when the ground lookup returns null.
            return new Vector3(position.X, position.Y, World.GetGroundZ(position, true, false) ?? position.Z);
        }

        public static Vector3 GetRandomSpawnPoint(int minimum = 100, int maximum = 500)
        {
            // Random.Next excludes the maximum, so the offset is minimum to maximum - 1.
            var offset = new Random().Next(minimum, maximum);

            return World.GetNextPositionOnStreet(Game.LocalPlayer.Character.Position.Around(offset));
        }

        public static Vector3 GetSpawnPoint(int distance = 100)
        {
            return World.GetNextPositionOnStreet(Game.LocalPlayer.Character.Position.Around(distance));
        }
    }
}
