// Stand-in for the police-mod layer's ("LSPD First Response") plain types: Plugin, LHandle, Gender, backup enums, Persona, ELicenseState.
using System;

namespace LSPD_First_Response
{
    public enum Gender { Male, Female }
    public enum EBackupResponseType { Code2, Code3, Pursuit }
    public enum EBackupUnitType { LocalUnit, StateUnit, AirUnit, Ambulance, NooseTeam, SwatTeam }
}

namespace LSPD_First_Response.Mod.API
{
    /// <summary>Base of every plug-in the host loads: Initialize at load, Finally at unload.</summary>
    public abstract class Plugin
    {
        public abstract void Initialize();
        public abstract void Finally();
    }

    /// <summary>Opaque handle to a callout, pursuit or pullover.</summary>
    public class LHandle { internal LHandle() { } }
}

namespace LSPD_First_Response.Engine.Scripting.Entities
{
    public enum ELicenseState { Valid, Suspended, Expired, None, Unlicensed }

    /// <summary>The identity the mod gives a ped: name, birthday, licence, warrant.</summary>
    public class Persona
    {
        private readonly string first, last;
        public Persona(string first, string last, Gender gender, DateTime birthday) { this.first = first; this.last = last; Birthday = birthday; }
        public string FullName => (first + " " + last).Trim();
        public DateTime Birthday { get; }
        public ELicenseState ELicenseState { get; set; }
        public bool Wanted { get; set; }
    }
}
