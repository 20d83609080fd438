using System.Collections.Generic;

namespace EltaRen.Data
{
    /// <summary>
    /// Phone settings the player can edit: the area codes that new numbers are minted
    /// from, and whether phone numbers show on ped lookups. Numbers that were already
    /// minted keep their area codes; every NEW mint uses the current settings.
    /// </summary>
    internal class PhoneSettings
    {
        // Active area codes for new mints. When unset, PhonePool.DefaultAreaCodes is used.
        public List<string> AreaCodes { get; set; }

        // Master toggle — if the player just doesn't want phone lookups at all, skip them.
        // Defaults on.
        public bool ShowOnPedLookup { get; set; } = true;
    }
}
