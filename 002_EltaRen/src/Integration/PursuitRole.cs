namespace EltaRen.Integration
{
    /// <summary>Where a pursuit suspect sat: driving, or riding along.</summary>
    internal enum PursuitRole
    {
        Driver,
        Passenger
    }
}
