using System;

namespace EltaRen.Weapons
{
    /// <summary>
    /// One weapon logged in the MDT weapons database.
    /// <see cref="IdentityKey"/> uses <c>SerialNumber</c> when populated and falls
    /// back to <c>Id</c> when it isn't, so records without a readable serial
    /// don't collide with each other.
    /// </summary>
    internal class WeaponRecord
    {
        /// <summary>
        /// Internal record id (GUID). The user-facing identity of a firearm is its
        /// <see cref="SerialNumber"/>.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Logical identity used for lookup. Prefers the SerialNumber
        /// (trimmed, upper-cased) and falls back to Id when the gun has no
        /// readable SN. Never null.
        /// </summary>
        public string IdentityKey
        {
            // The prefix keeps a fallback key from ever equalling a real serial that happens to
            // match an id.
            get
            {
                // Whitespace-only serials count as missing, the same test Add uses to pick its
                // dedupe path.
                if (!string.IsNullOrWhiteSpace(SerialNumber))
                    return SerialNumber.Trim().ToUpperInvariant();
                // With a null Id each read builds a new GUID, so the key is stable only once Id is
                // set (Add sets it before storing).
                return "WPN:" + (Id ?? Guid.NewGuid().ToString("N")).ToUpperInvariant();
            }
        }

        /// <summary>
        /// Serial number on the firearm, e.g. <c>ABC1234567</c>. Empty when the
        /// serial has been removed.
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>SN-state flag of the firearm.</summary>
        public WeaponStatus Status { get; set; }

        /// <summary>Manufacturer brand.</summary>
        public string Make { get; set; }

        /// <summary>Model designation.</summary>
        public string Model { get; set; }

        /// <summary>Weapon category.</summary>
        public string Type { get; set; }

        /// <summary>Round the firearm is chambered for.</summary>
        public string Caliber { get; set; }

        /// <summary>Registered owner's name.</summary>
        public string OwnerName { get; set; }

        /// <summary>Owner's date of birth.</summary>
        public string OwnerDob { get; set; }

        /// <summary>Whether the owner has a CCW.</summary>
        public bool OwnerHasCcw { get; set; }

        /// <summary>Whether the owner is the ped the gun was found on.</summary>
        public bool OwnerIsCarrier { get; set; }

        /// <summary>Ped id of the registered owner, when known.</summary>
        public string OwnerPedId { get; set; }

        /// <summary>When the firearm was last logged.</summary>
        public DateTime DiscoveredAt { get; set; }

        /// <summary>Ped id of the person the weapon was found on.</summary>
        public string DiscoveredFromPedId { get; set; }

        /// <summary>Display name at the time of discovery.</summary>
        public string DiscoveredFromName { get; set; }

        /// <summary>Source of discovery.</summary>
        public string DiscoveredVia { get; set; }

        /// <summary>Free-form notes.</summary>
        public string Notes { get; set; }
    }
}
