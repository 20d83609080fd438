namespace NexusDispatch.Staging
{
    /// <summary>
    /// Unit type for staged responders.
    /// </summary>
    internal enum StagedUnitType
    {
        EMS,
        Fire,
        Tow,
        Coroner,
        SWAT,
        K9,
        Code3
    }

    /// <summary>
    /// Lifecycle of a staged responder.
    /// </summary>
    internal enum StagedState
    {
        Arriving,
        Staged,
        Defunct
    }
}
