using System.Collections.Generic;

namespace EltaRen.Data
{
    /// <summary>
    /// A personality / advisory flag a person can carry. "History" flags only roll when a charge on
    /// the record contains one of the trigger keywords; "Probability" flags roll for anyone.
    /// </summary>
    internal class PedFlag
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>"Critical", "Warning" or "Info".</summary>
        public string Severity { get; set; }
        public int DefaultProbability { get; set; }
        public string TriggerType { get; set; } = "Probability";
        public List<string> TriggerKeywords { get; set; } = new List<string>();

        public PedFlag Clone()
        {
            var c = (PedFlag)MemberwiseClone();
            c.TriggerKeywords = new List<string>(TriggerKeywords ?? new List<string>());
            return c;
        }
    }
}
