// Stand-in for the police-mod layer's ("LSPD First Response") API class Functions: duty, callouts, pursuits,
// pullovers, personas, backup, scanner audio and zones, answered from the runner's world.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using LSPD_First_Response.Engine.Scripting.Entities;
using LSPD_First_Response.Mod.Zones;
using LSPD_First_Response.StandIn;
using Rage;

namespace LSPD_First_Response.Mod.API
{
    public static class Functions
    {
        public static event Action<bool> OnOnDutyStateChanged;
        internal static void RaiseOnDuty(bool onDuty)
        {
            foreach (Action<bool> h in OnOnDutyStateChanged?.GetInvocationList() ?? new Delegate[0])
                try { h(onDuty); } catch (Exception e) { Host.Say("[lspdfr] on-duty handler threw: " + e); }
        }

        public static Version GetVersion() => typeof(Functions).Assembly.GetName().Version;

        /// <summary>The assemblies loaded from the game folder's plugins/LSPDFR directory.</summary>
        public static Assembly[] GetAllUserPlugins()
        {
            string dir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins", "LSPDFR")) + Path.DirectorySeparatorChar;
            return AppDomain.CurrentDomain.GetAssemblies().Where(a =>
            {
                try { return !a.IsDynamic && a.Location != "" && Path.GetFullPath(a.Location).StartsWith(dir, StringComparison.OrdinalIgnoreCase); }
                catch { return false; }
            }).ToArray();
        }

        private static volatile bool availableForCalls = true;
        public static bool IsPlayerAvailableForCalls() => availableForCalls;
        public static void SetPlayerAvailableForCalls(bool available) => availableForCalls = available;

        #region Callouts
        public static void RegisterCallout(Type calloutType) => CalloutHost.Register(calloutType);
        public static void StartCallout(string calloutName) => GameFiber.StartNew(() => CalloutHost.Offer(calloutName), "LSPDFR callout offer");
        public static void StopCurrentCallout() => CalloutHost.Stop(false);
        public static void AcceptPendingCallout(LHandle handle) { if (handle is CalloutHandle h && h.Callout == CalloutHost.Current) CalloutHost.Accept(); }
        public static bool IsCalloutRunning() => CalloutHost.Running;
        public static LHandle GetCurrentCallout() => CalloutHost.Current?.Handle;
        public static string GetCalloutName(LHandle handle) => (handle as CalloutHandle)?.Name;
        #endregion

        #region Pursuits
        private static readonly List<Pursuit> Pursuits = new List<Pursuit>();
        public static LHandle CreatePursuit() { var p = new Pursuit(); lock (Pursuits) Pursuits.Add(p); return p; }
        public static LHandle GetActivePursuit() { lock (Pursuits) return Pursuits.LastOrDefault(p => p.ActiveForPlayer && IsPursuitStillRunning(p)); }
        public static void AddPedToPursuit(LHandle pursuit, Ped ped) { lock (Pursuits) P(pursuit).Suspects.Add(ped); }
        public static void AddCopToPursuit(LHandle pursuit, Ped ped) => Host.Say("[pursuit] unit joined: " + ped);
        public static Ped[] GetPursuitPeds(LHandle pursuit) { lock (Pursuits) return P(pursuit).Suspects.Where(s => s != null && s.Exists()).ToArray(); }
        public static void SetPursuitCopsCanJoin(LHandle pursuit, bool canJoin) => P(pursuit).CopsCanJoin = canJoin;
        public static void SetPursuitTacticsEnabled(LHandle pursuit, bool enabled) => P(pursuit).Tactics = enabled;
        public static void SetPursuitAsCalledIn(LHandle pursuit, bool calledIn)
        {
            var p = P(pursuit);
            if (calledIn && !p.CalledIn) PlayScannerAudioUsingPosition("SUSPECT_IN_PURSUIT", GetPursuitPeds(p).FirstOrDefault()?.Position ?? Game.LocalPlayer.Character.Position);
            p.CalledIn = calledIn;
        }
        public static void SetPursuitIsActiveForPlayer(LHandle pursuit, bool active)
        {
            var p = P(pursuit);
            if (active && !p.ActiveForPlayer) Host.Say("[pursuit] started: " + GetPursuitPeds(p).Length + " suspect(s)" + (p.Tactics ? ", tactics on" : ""));
            p.ActiveForPlayer = active;
        }
        /// <summary>Running until forced off, or until every suspect is gone, dead or arrested.</summary>
        public static bool IsPursuitStillRunning(LHandle pursuit)
        {
            var p = P(pursuit);
            lock (Pursuits)
            {
                if (p.Running && p.Suspects.Count > 0 && !p.Suspects.Any(s => s != null && s.Exists() && s.IsAlive && !IsPedArrested(s))) EndPursuit(p, "no suspect left");
                return p.Running;
            }
        }
        public static void ForceEndPursuit(LHandle pursuit) { lock (Pursuits) EndPursuit(P(pursuit), "forced"); }
        private static void EndPursuit(Pursuit p, string why) { if (!p.Running) return; p.Running = false; if (p.ActiveForPlayer) Host.Say("[pursuit] ended: " + why); }
        private static Pursuit P(LHandle h) => h as Pursuit ?? throw new ArgumentException("not a pursuit handle");
        public static bool IsPedArrested(Ped ped) => ped != null && ped.Exists() && ped.IsCuffed;
        #endregion

        #region Pullovers
        private static Pullover pullover;
        internal static void StartPullover(Vehicle vehicle)
        {
            pullover = new Pullover { Vehicle = vehicle, Suspect = vehicle.Driver };
            vehicle.Speed = 0;
            Host.Say("[pullover] " + vehicle.Model.Name + " plate " + vehicle.LicensePlate + " pulls over, driver " + GetPersonaForPed(vehicle.Driver).FullName);
        }
        internal static bool EndPullover()
        {
            if (GetCurrentPullover() is Pullover p) { pullover = null; Host.Say("[pullover] ended: " + p.Vehicle.Model.Name + " plate " + p.Vehicle.LicensePlate); return true; }
            return false;
        }
        /// <summary>The pullover in progress; it ends once its vehicle or driver is gone.</summary>
        public static LHandle GetCurrentPullover()
        {
            var p = pullover;
            if (p != null && (!p.Vehicle.Exists() || p.Suspect == null || !p.Suspect.Exists())) { pullover = null; Host.Say("[pullover] ended"); return null; }
            return p;
        }
        public static bool IsPlayerPerformingPullover() => GetCurrentPullover() != null;
        public static Ped GetPulloverSuspect(LHandle handle) => (handle as Pullover)?.Suspect;
        #endregion

        #region Personas
        private static readonly Dictionary<uint, Persona> Personas = new Dictionary<uint, Persona>();
        private static readonly Dictionary<uint, string> Owners = new Dictionary<uint, string>();
        private static readonly Random Rng = new Random();
        private static readonly string[] Male = { "James", "Michael", "Carlos", "David", "Tyrone", "Kevin", "Luis", "Daniel" },
            Female = { "Maria", "Jessica", "Ashley", "Tanya", "Emily", "Rosa", "Linda", "Keisha" },
            Last = { "Johnson", "Garcia", "Smith", "Nguyen", "Brown", "Martinez", "Wilson", "Lee", "Davis", "Lopez" };

        /// <summary>The ped's persona, made once per ped and kept.</summary>
        public static Persona GetPersonaForPed(Ped ped)
        {
            lock (Personas)
            {
                if (Personas.TryGetValue(ped.Handle.Value, out var p)) return p;
                return Personas[ped.Handle.Value] = NewPersona(ped.IsMale);
            }
        }
        public static void SetPersonaForPed(Ped ped, Persona persona) { lock (Personas) Personas[ped.Handle.Value] = persona; }

        private static Persona NewPersona(bool male)
        {
            int r = Rng.Next(100);
            return new Persona((male ? Male : Female)[Rng.Next(8)], Last[Rng.Next(Last.Length)], male ? Gender.Male : Gender.Female,
                DateTime.Today.AddYears(-18 - Rng.Next(60)).AddDays(-Rng.Next(365)))
            {
                ELicenseState = r < 80 ? ELicenseState.Valid : r < 87 ? ELicenseState.Suspended : r < 93 ? ELicenseState.Expired : r < 97 ? ELicenseState.Unlicensed : ELicenseState.None,
                Wanted = Rng.Next(100) < 5,
            };
        }

        /// <summary>Kept per vehicle: mostly the driver at first ask, else someone else.</summary>
        public static string GetVehicleOwnerName(Vehicle vehicle)
        {
            lock (Personas)
            {
                if (Owners.TryGetValue(vehicle.Handle.Value, out var n)) return n;
                var d = vehicle.Driver;
                return Owners[vehicle.Handle.Value] = d != null && Rng.Next(100) < 75 ? GetPersonaForPed(d).FullName : NewPersona(Rng.Next(2) == 0).FullName;
            }
        }
        #endregion

        #region Backup
        /// <summary>Spawns the unit's vehicle with its driver at the position; a pursuit unit joins the active pursuit when cops may join.</summary>
        public static Vehicle RequestBackup(Vector3 position, EBackupResponseType responseType, EBackupUnitType unitType)
        {
            string car, crew;
            switch (unitType)
            {
                case EBackupUnitType.StateUnit: car = "police4"; crew = "s_m_y_hwaycop_01"; break;
                case EBackupUnitType.AirUnit: car = "polmav"; crew = "s_m_y_pilot_01"; position += new Vector3(0, 0, 60); break;
                case EBackupUnitType.Ambulance: car = "ambulance"; crew = "s_m_m_paramedic_01"; break;
                case EBackupUnitType.NooseTeam: car = "riot"; crew = "s_m_y_swat_01"; break;
                case EBackupUnitType.SwatTeam: car = "fbi2"; crew = "s_m_y_swat_01"; break;
                default: car = "police"; crew = "s_m_y_cop_01"; break;
            }
            var player = Game.LocalPlayer.Character;
            float heading = (player.Position - position).ToHeading();
            var v = new Vehicle(car, position, heading) { IsPersistent = true, IsSirenOn = responseType != EBackupResponseType.Code2 };
            var d = new Ped(crew, position, heading) { IsPersistent = true, BlockPermanentEvents = true };
            d.WarpIntoVehicle(v, -1);
            Host.Say($"[backup] {unitType} responding {responseType}: {car} at {position.X:0},{position.Y:0},{position.Z:0} ({v.DistanceTo(player):0} m)");
            var p = GetActivePursuit() as Pursuit;
            if (responseType == EBackupResponseType.Pursuit && p != null && p.CopsCanJoin) AddCopToPursuit(p, d);
            return v;
        }
        #endregion

        #region Audio and zones
        private static DateTime audioBusyUntil;
        /// <summary>Prints the scanner line; the engine is busy for about a third of a second per word.</summary>
        public static void PlayScannerAudio(string soundNames)
        {
            Host.Say("[scanner] " + soundNames);
            lock (Rng)
            {
                var start = audioBusyUntil > DateTime.UtcNow ? audioBusyUntil : DateTime.UtcNow;
                audioBusyUntil = start.AddMilliseconds(350 * (soundNames ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length);
            }
        }
        public static void PlayScannerAudioUsingPosition(string soundNames, Vector3 position) => PlayScannerAudio(soundNames + " AREA_" + WorldZone.At(position).AudioName);
        public static bool GetIsAudioEngineBusy() { lock (Rng) return DateTime.UtcNow < audioBusyUntil; }
        public static WorldZone GetZoneAtPosition(Vector3 position) => WorldZone.At(position);
        public static string GetCurrentAgencyScriptName() => WorldZone.At(Game.LocalPlayer.Character.Position).Agency;
        #endregion
    }
}

namespace LSPD_First_Response.StandIn
{
    using LSPD_First_Response.Mod.API;

    internal sealed class Pursuit : LHandle
    {
        internal readonly List<Ped> Suspects = new List<Ped>();
        internal volatile bool Running = true, ActiveForPlayer, CopsCanJoin, CalledIn, Tactics;
    }

    internal sealed class Pullover : LHandle
    {
        internal Vehicle Vehicle;
        internal Ped Suspect;
    }
}
