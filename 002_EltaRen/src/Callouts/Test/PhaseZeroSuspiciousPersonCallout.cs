using System;
using EltaRen.Callouts.Llm.Spawning;
using EltaRen.Core;
using EltaRen.Integration;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;

namespace EltaRen.Callouts.Test
{
    /// <summary>
    /// Fixed test callout: one suspicious person on a sidewalk near the player, registered with
    /// <see cref="CalloutCastTracker"/> so the NPC dialogue side knows its hidden truth. Ends when
    /// the person is gone, dead or arrested, or when the player ends it.
    /// </summary>
    [CalloutInfo("Suspicious Persons Report (Phase 0)", CalloutProbability.Medium)]
    internal sealed class PhaseZeroSuspiciousPersonCallout : Callout
    {
        private static readonly string[] HiddenTruths =
        {
            "I'm waiting for a date who hasn't shown up and I'm embarrassed about it.",
            "I'm casing the parked cars here; I have a slim jim in my jacket.",
            "I'm lost and my phone is dead; I'm off my medication and confused.",
        };
        private static readonly Random Rng = new Random();
        private readonly string _calloutId = Guid.NewGuid().ToString("N");
        private Vector3 _spawn;
        private Ped _suspect;
        private Blip _areaBlip;

        public override bool OnBeforeCalloutDisplayed()
        {
            _spawn = SpawnLocationFinder.FindPedestrianSpawn();
            if (_spawn == Vector3.Zero) return false;
            CalloutMessage = "Suspicious Persons Report";
            CalloutPosition = _spawn;
            CalloutAdvisory = "Caller reports a person loitering and looking into parked cars.";
            AddMinimumDistanceCheck(8f, _spawn);
            ShowCalloutAreaBlipBeforeAccepting(_spawn, 40f);
            try { Functions.PlayScannerAudioUsingPosition("ATTENTION_ALL_UNITS WE_HAVE CRIMES_SUSPICIOUS_PERSON IN_OR_ON_POSITION", _spawn); }
            catch (Exception ex) { Log.Warn("PhaseZeroSuspiciousPersonCallout: scanner audio threw — " + ex.Message); }
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            try
            {
                _suspect = new Ped(_spawn) { IsPersistent = true, BlockPermanentEvents = true };
                if (!_suspect.Exists()) return false;
                _suspect.Tasks.Wander();
                CalloutCastTracker.Register(_suspect.Handle.Value, _calloutId, "Suspicious Persons Report",
                    "person_of_interest", HiddenTruths[Rng.Next(HiddenTruths.Length)],
                    "Defensive but not hostile; answers questions if the officer stays calm.");
                _areaBlip = new Blip(_spawn, 40f) { Color = System.Drawing.Color.Yellow, Alpha = 0.4f };
                Log.Info("PhaseZeroSuspiciousPersonCallout: accepted, suspect spawned.");
                return base.OnCalloutAccepted();
            }
            catch (Exception ex)
            {
                Log.Warn("PhaseZeroSuspiciousPersonCallout.OnCalloutAccepted threw — " + ex.Message);
                return false;
            }
        }

        public override void Process()
        {
            base.Process();
            if (_suspect == null || !_suspect.Exists() || _suspect.IsDead || Functions.IsPedArrested(_suspect))
            {
                End();
                return;
            }
            if (_areaBlip != null && _areaBlip.Exists() && Game.LocalPlayer.Character.DistanceTo(_suspect) < 10f) _areaBlip.Delete();
        }

        public override void End()
        {
            try
            {
                if (_areaBlip != null && _areaBlip.Exists()) _areaBlip.Delete();
                CalloutCastTracker.UnregisterCallout(_calloutId);
                if (_suspect != null && _suspect.Exists()) _suspect.Dismiss();
            }
            catch (Exception ex) { Log.Warn("PhaseZeroSuspiciousPersonCallout.End threw — " + ex.Message); }
            base.End();
        }
    }
}
