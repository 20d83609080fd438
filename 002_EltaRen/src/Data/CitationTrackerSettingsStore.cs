using System.Web.Script.Serialization;
using EltaRen.Core;

namespace EltaRen.Data
{
    // One per-charge override. `Enabled` defaults to true.
    internal class ChargeOverride
    {
        /// <summary>
        /// An override deserialized without this field keeps the charge enabled.
        /// </summary>
        public bool Enabled { get; set; } = true;
        public int Weight { get; set; }
        public string Severity { get; set; }
        public bool Citable { get; set; }
        // Per-charge base citation fine.
        public int CitationFine { get; set; }
    }

    // One fully-resolved charge for the browser editor: every field concrete,
    // with IsBuiltIn marking which rows are the stock catalogue vs. custom.
    internal class EffectiveCharge
    {
        public string Id { get; set; }
        public string Group { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// True marks a stock catalogue row. False marks a custom charge.
        /// </summary>
        public bool IsBuiltIn { get; set; }
        public bool Enabled { get; set; }
        public int Weight { get; set; }
        public string Severity { get; set; }
        public bool Citable { get; set; }
        public int CitationFine { get; set; }
    }
}
