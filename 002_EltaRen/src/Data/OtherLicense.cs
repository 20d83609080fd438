using System;

namespace EltaRen.Data
{
    /// <summary>A licence or permit held besides the driver licence (firearms, hunting, pilot...).</summary>
    internal class OtherLicense
    {
        public string Kind { get; set; }
        public string Class { get; set; }
        public string Number { get; set; }
        public string Status { get; set; }
        public DateTime ExpirationDate { get; set; }
    }
}
