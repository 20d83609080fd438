using System;
using EltaRen.Core;

namespace EltaRen.Reports
{
    /// <summary>
    /// The shared tone block appended to AI prompts: how critical to be (the AiCriticality setting)
    /// plus one randomly drawn delivery nudge so replies don't all read alike.
    /// </summary>
    internal static class AiToneGuidance
    {
        private static readonly Random _rng = new Random();

        private static readonly string[] Nudges =
        {
            "This time, keep it noticeably shorter than usual.",
            "This time, open with the most important point, no warm-up.",
            "This time, let a little personality or dry humor show.",
            "This time, be plain and matter-of-fact.",
            "This time, mention one concrete detail from what you were given.",
            "This time, vary your sentence length more than usual.",
        };

        public static string BuildPromptBlock()
        {
            string level = "balanced";
            try { level = UserSettingsStore.Snapshot()?.AiCriticality ?? level; }
            catch (Exception ex) { Log.Warn("AiToneGuidance: settings read failed — " + ex.Message); }
            string stance;
            switch (level)
            {
                case "lenient": stance = "Be forgiving: give the benefit of the doubt, lead with what went right and flag only serious problems."; break;
                case "strict": stance = "Be demanding: hold the officer to a high standard, call out every gap and weakness, praise only what is earned."; break;
                default: stance = "Be fair: credit what is solid, name real weaknesses, don't nitpick."; break;
            }
            string nudge;
            lock (_rng) nudge = Nudges[_rng.Next(Nudges.Length)];
            return "=== TONE ===\n" + stance + "\n" + nudge;
        }
    }
}
