/*
 * Adds a KeyValuePair deconstructor and two text forms of a PlayerStatus. The first form carries a
 * game text color token and the second is plain. The deconstructor is what lets Vehicles unpack
 * its (vehicle, distance) pairs directly in a foreach.
 */
using System.Collections.Generic;
using IPT.Common;

namespace NexusDispatch.Util
{
    internal static class Extensions
    {
        /// <summary>
        /// Gives the pair the tuple-style Deconstruct shape, so `foreach (var (key, value) in
        /// pairs)` compiles for any list or dictionary of KeyValuePair.
        /// </summary>
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }

        /// <summary>
        /// Prefixes the label with a color token grouped by status: ~g~ for Available and On
        /// Patrol, ~y~ for Investigating and On Scene, ~r~ for Panic, En Route and In Pursuit, ~o~
        /// for the break and busy states, and ~w~ for Traffic Stop. For example, MealBreak gives
        /// "~o~Meal Break".
        /// </summary>
        public static string ToColorString(this PlayerStatus status)
        {
            switch (status)
            {
                case PlayerStatus.Available:
                    return "~g~" + "Available";
                case PlayerStatus.Busy:
                    return "~o~" + "Busy";
                case PlayerStatus.Panic:
                    return "~r~" + "Panic";
                case PlayerStatus.EnRoute:
                    return "~r~" + "En Route";
                case PlayerStatus.Investigating:
                    return "~y~" + "Investigating";
                case PlayerStatus.MealBreak:
                    return "~o~" + "Meal Break";
                case PlayerStatus.OnPatrol:
                    return "~g~" + "On Patrol";
                case PlayerStatus.OnScene:
                    return "~y~" + "On Scene";
                case PlayerStatus.OutOfService:
                    return "~o~" + "Out Of Service";
                case PlayerStatus.InPursuit:
                    return "~r~" + "In Pursuit";
                case PlayerStatus.Returning:
                    return "~o~" + "Returning";
                case PlayerStatus.TrafficStop:
                    return "~w~" + "Traffic Stop";
                // Any status value not listed above, including values added to the enum later,
                // shows as white "Unknown".
                default:
                    return "~w~" + "Unknown";
            }
        }

        /// <summary>
        /// Not declared with `this`, so it is called as Extensions.ToPlainString(status). Its
        /// labels match ToColorString without the color token.
        /// </summary>
        public static string ToPlainString(PlayerStatus status)
        {
            switch (status)
            {
                case PlayerStatus.Available:
                    return "Available";
                case PlayerStatus.Busy:
                    return "Busy";
                case PlayerStatus.Panic:
                    return "Panic";
                case PlayerStatus.EnRoute:
                    return "En Route";
                case PlayerStatus.Investigating:
                    return "Investigating";
                case PlayerStatus.MealBreak:
                    return "Meal Break";
                case PlayerStatus.OnPatrol:
                    return "On Patrol";
                case PlayerStatus.OnScene:
                    return "On Scene";
                case PlayerStatus.OutOfService:
                    return "Out Of Service";
                case PlayerStatus.InPursuit:
                    return "In Pursuit";
                case PlayerStatus.Returning:
                    return "Returning";
                case PlayerStatus.TrafficStop:
                    return "Traffic Stop";
                default:
                    return "Unknown";
            }
        }
    }
}
