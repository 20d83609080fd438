using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using NexusDispatch.Handlers;

namespace NexusDispatch.AI
{
    /// <summary>
    /// Local classifier for bare one-keyword transmissions ("code 4", "copy"), used only with [OpenAI] UseIntentFastPath.
    /// Anything longer, or any keyword while other units are talking, goes to the classifier service.
    /// </summary>
    internal static class IntentFastPath
    {
        /// <summary>The single action the whole transcript names, or null.</summary>
        public static IntentResult TryClassify(string transcript, bool peersActive, string callsign, HashSet<string> validActions)
        {
            if (!ConfigHandler.UseIntentFastPath || peersActive || string.IsNullOrWhiteSpace(transcript)) return null;
            string text = transcript.ToLowerInvariant();
            if (!string.IsNullOrEmpty(callsign)) text = text.Replace(callsign.ToLowerInvariant(), " ");
            text = Regex.Replace(Regex.Replace(text, @"\b(dispatch|control)\b", " "), @"[^a-z0-9]+", "");
            string hit = validActions.FirstOrDefault(a => a.Replace("_", "") == text);
            if (hit == null) return null;
            return new IntentResult { ValidActions = new List<string> { hit }, Confidence = 1d, Reason = "fast-path keyword" };
        }
    }
}
