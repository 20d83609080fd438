namespace EltaRen.Weapons
{
    /// <summary>What a serial check says about a firearm.</summary>
    internal enum WeaponStatus
    {
        Clean,
        Stolen,
        ScratchedSN,
    }
}
