using System.Collections.Generic;

namespace EltaRen.Data
{
    /// <summary>Terms of a parole or probation order.</summary>
    internal class SupervisionDetails
    {
        /// <summary>"Parole" or "Probation".</summary>
        public string Type { get; set; }
        public string Offense { get; set; }
        public string Reason { get; set; }
        public List<string> Conditions { get; set; } = new List<string>();
        /// <summary>True when the terms came from the AI service rather than the built-in generator.</summary>
        public bool AiGenerated { get; set; }
    }
}
