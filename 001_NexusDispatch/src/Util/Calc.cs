/*
 * Clamps a float or an int into the inclusive range from min to max.
 */
using System;

namespace NexusDispatch.Util
{
    internal class Calc
    {
        public static float Clamp(float value, float min, float max)
        {
            if (value < min)
            {
                return min;
            }

            return value > max ? max : value;
        }

        /// <summary>
        /// When min exceeds max this returns max, while the float overload returns min for any
        /// value below min.
        /// </summary>
        public static int Clamp(int value, int min, int max)
        {
            return Math.Min(max, Math.Max(min, value));
        }
    }
}
