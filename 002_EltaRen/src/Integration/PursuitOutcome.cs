namespace EltaRen.Integration
{
    /// <summary>How a pursuit ended for one suspect.</summary>
    internal enum PursuitOutcome
    {
        Apprehended,
        Escaped
    }
}
