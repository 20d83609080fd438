/*
 * Holds a stranger persona's identity and profile as settable strings with no logic or validation,
 * so every field stays null until a caller assigns it.
 */
using Rage;
using LSPD_First_Response;
using LSPD_First_Response.Mod.API;
using EltaRen.Core;

namespace EltaRen.Data
{
    /// <summary>
    /// Plain data holder describing a stranger persona.
    /// </summary>
    internal class StrangerPersona
    {
        public string Id { get; set; }
        public string Phone { get; set; }
        public string FullName { get; set; }
        /// <summary>
        /// Nothing here derives LastName from FullName, so whoever fills them must keep the two
        /// consistent.
        /// </summary>
        public string LastName { get; set; }
        public string Gender { get; set; }
        public string Archetype { get; set; }
        public string ArchetypeDescription { get; set; }
        public string OccupationHint { get; set; }
    }

}
