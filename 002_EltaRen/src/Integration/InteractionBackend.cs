namespace EltaRen.Integration
{
    /// <summary>Which police-interaction plug-in feeds the records (UserSettings.InteractionBackend, by name).</summary>
    internal enum InteractionBackend
    {
        StopThePed,
        PolicingRedefined,
        Both
    }
}
