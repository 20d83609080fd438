// Stand-in for the Policing Redefined plug-in's interaction assets: search items, ped mood, resistance actions.
namespace PolicingRedefined.Interaction.Assets
{
    public enum EFirearmState { REGISTERED, UNREGISTERED, MISSING_SERIAL }
    public enum EDrugType { NONE, MARIJUANA, COCAINE, HEROIN, METH }

    public class SearchItem
    {
        public string Value { get; set; }
        public override string ToString() => Value;
    }
    public class WeaponItem : SearchItem { }
    public class FirearmItem : WeaponItem
    {
        public bool IsStolen { get; set; }
        public EFirearmState FirearmState { get; set; }
        public string FirearmSn { get; set; }
    }
    public class DrugItem : SearchItem
    {
        public EDrugType DrugType { get; set; }
    }
}

namespace PolicingRedefined.Interaction.Assets.PedAttributes
{
    public enum EPedMood { Cooperative, Neutral }
}

namespace PolicingRedefined.Interaction.Modules.Resistance
{
    public enum EResistanceAction { None, Uncooperative, Attack, Flee }
}
