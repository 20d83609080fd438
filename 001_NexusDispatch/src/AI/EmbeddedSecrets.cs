namespace NexusDispatch.AI
{
    /// <summary>
    /// No secret is embedded — this returns null.
    /// </summary>
    internal static class EmbeddedSecrets
    {
        /// <summary>
        /// Always returns null, so callers must handle a missing key.
        /// </summary>
        public static string? GetApiKey() => null;
    }
}
