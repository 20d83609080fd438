using System;
using System.Collections.Generic;
using System.Linq;

namespace NexusDispatch.AI
{
    /// <summary>Classifier answer: the actions to fire, how sure it is, why, and the dispatcher's log line.</summary>
    internal sealed class IntentResult
    {
        public IEnumerable<string> ValidActions { get; set; } = new List<string>();
        public double Confidence { get; set; }
        public string Reason { get; set; } = "";
        public bool IsNone { get; set; }
        public string? Note { get; set; }

        /// <summary>Reads {"actions":[..],"confidence":n,"reason":s,"note":s|null,"none":b}.</summary>
        public static IntentResult From(Dictionary<string, object> d)
        {
            if (d == null) return null;
            object v;
            var actions = (d.TryGetValue("actions", out v) ? v as object[] : null)?.OfType<string>().ToList() ?? new List<string>();
            return new IntentResult
            {
                ValidActions = actions,
                Confidence = d.TryGetValue("confidence", out v) && v != null ? Convert.ToDouble(v) : 0d,
                Reason = d.TryGetValue("reason", out v) ? v as string ?? "" : "",
                Note = d.TryGetValue("note", out v) ? v as string : null,
                IsNone = (d.TryGetValue("none", out v) && v is bool b && b) || actions.Count == 0,
            };
        }
    }
}
