namespace EltaRen.Callouts.Llm
{
    /// <summary>What kind of place the player is in; callout templates say where they fit.</summary>
    internal enum LocationKind
    {
        CityStreet,
        CommercialDistrict,
        Residential,
        Highway,
        Industrial,
        Rural,
    }
}
