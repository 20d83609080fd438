namespace EltaRen.Motorpool
{
    /// <summary>A fleet vehicle's state. Stored as a number, so <see cref="Available"/> must stay 0.</summary>
    internal enum MotorpoolStatus
    {
        Available,
        Assigned,
        InService,
        Maintenance,
        OutOfService,
        Impounded,
        PendingInspection,
        Destroyed,
    }
}
