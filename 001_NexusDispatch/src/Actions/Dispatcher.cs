using System;
using NexusDispatch.Handlers;
using NexusDispatch.Util;
using Rage;

namespace NexusDispatch.Actions
{
    /// <summary>
    /// Dispatcher answers to unit requests. Some answers are a causal exchange:
    /// dispatcher says "Standby" (plays immediately) → after a uniformly-random
    /// <see cref="ThinkMinMs"/>–<see cref="ThinkMaxMs"/> ms think delay, plays the answer.
    /// </summary>
    public static class Dispatcher
    {
        // One shared RNG for the think delays.
        private static readonly Random _rng = new Random();

        private const int ThinkMinMs = 5000;
        private const int ThinkMaxMs = 10000;

        /// <summary>Immediate "Yes."</summary>
        public static void AnswerYes()
        {
            SoundHandler.PlayDispatcherTransmission("Yes");
        }

        /// <summary>Immediate "No."</summary>
        public static void AnswerNo()
        {
            SoundHandler.PlayDispatcherTransmission("No");
        }

        /// <summary>
        /// Standby → think delay → "Yes."
        /// </summary>
        public static void StandbyThenYes()
        {
            StandbyThenAnswer("Yes");
        }

        /// <summary>
        /// Standby → think delay → "No."
        /// </summary>
        public static void StandbyThenNo()
        {
            StandbyThenAnswer("No");
        }

        /// <summary>
        /// Blocks the calling fiber for the whole think delay, so it must run on a fiber that may
        /// sleep.
        /// </summary>
        private static void StandbyThenAnswer(string answerFolder)
        {
            try
            {
                SoundHandler.PlayDispatcherTransmission("Standby");
                // The upper bound of Next is exclusive, so +1 makes 10000 ms reachable: delays
                // span 5000–10000 ms inclusive.
                int delayMs = _rng.Next(ThinkMinMs, ThinkMaxMs + 1);
                Logging.Debug("dispatch standby → answering '" + answerFolder + "' in " + delayMs + " ms", "Dispatcher");
                GameFiber.Sleep(delayMs);
            }
            catch (Exception ex)
            {
                // A failed standby or an interrupted sleep is only logged; the answer below still
                // plays, possibly early.
                Logging.Warning("standby sequence hiccup: " + ex.Message, "Dispatcher");
            }
            // Outside the try so the answer is always attempted, even after a standby failure.
            SoundHandler.PlayDispatcherTransmission(answerFolder);
        }
    }
}
