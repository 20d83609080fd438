namespace EltaRen.Chat
{
    /// <summary>A fellow officer in the squad chat (see <see cref="OfficerPool"/>).</summary>
    internal class OfficerPersona
    {
        public string Id { get; set; }
        public string FullName { get; set; }
        public string LastName { get; set; }
        public string UnitTag { get; set; }
        /// <summary>How the persona texts; fed to the AI as the voice.</summary>
        public string Style { get; set; }

        /// <summary>Example: "FTO | Ricardo Vargas".</summary>
        public string Title => UnitTag + " | " + FullName;
    }
}
