using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using LSPD_First_Response.Mod.API;
using EltaRen.Core;
using EltaRen.Data;
using Rage;
using Rage.Native;

namespace EltaRen.Integration
{
    internal static class PedAttributeWriter
    {
        // Tick interval for re-applying attributes.
        private const int TickIntervalMs = 2000;

        // How long an entry can go untouched before it's auto-removed.
        // 60 s — covers the tail of a recent engagement without holding
        // attribute pinning past combat end.
        private const int EngagementWindowSec = 60;

        // SET_PED_COMBAT_ATTRIBUTES flag values.
        private const int CA_CanUseCover = 0;
        /// <summary>
        /// Attribute indices passed to SET_PED_COMBAT_ATTRIBUTES; their meaning is the game's,
        /// taken from these names.
        /// </summary>
        private const int CA_CanUseVehicles = 1;
        private const int CA_CanInvestigate = 3;
        private const int CA_CanFightArmedPedsWhenNotArmed = 5;
        private const int CA_AlwaysFlee = 17;
        private const int CA_CanChaseTargetOnFoot = 21;
        private const int CA_AlwaysFight = 46;
        private const int CA_DisableFleeFromIndirectThreats = 58;

        // SET_PED_COMBAT_ABILITY argument: 0/1/2 = poor/average/professional.
        private const int CombatAbility_Poor = 0;
        private const int CombatAbility_Average = 1;
        private const int CombatAbility_Professional = 2;

        private static GameFiber _tickFiber;
        private static volatile bool _running;

        public static void Install()
        {
            if (_running) return;
            // Not atomic with the check above; two simultaneous Install calls could start two
            // fibers.
            _running = true;
            _tickFiber = GameFiber.StartNew(TickLoop, "EltaRen.PedAttributeWriter");
            Log.Info("PedAttributeWriter: installed.");
        }

        public static void Uninstall()
        {
            if (!_running) return;
            _running = false;
            _tickFiber = null;
            // Clearing stops re-application only; attributes already written to peds stay on them.
            _tracked.Clear();
            Log.Info("PedAttributeWriter: uninstalled.");
        }

        // Apply a profile derived from the ped's record. Safe to call
        // repeatedly; the most recent record wins. No-op when the user
        // hasn't opted in or the record maps to the neutral profile.
        public static void Apply(Ped ped, PedRecord record)
        {
            try
            {
                if (!IsEnabled()) return;
                if (ped == null || record == null) return;
                if (!ped.Exists()) return;
                // Player and emergency-service peds are never altered or tracked.
                if (IsPlayerOrCop(ped)) return;

                var profile = ResolveProfile(record);
                // A ped whose record now resolves to Neutral keeps any earlier tracked profile
                // until it goes stale or is forgotten.
                if (profile == Profile.Neutral) return; // nothing to write — let natural ped logic run

                // Keyed by game handle; if a handle is reused by a new ped, an entry not yet
                // culled is re-applied to that new ped.
                uint handle = ped.Handle.Value;
                _tracked.AddOrUpdate(handle, _ =>
                    new TrackedPed { Ped = ped, Profile = profile, LastEngagedAt = DateTime.UtcNow },
                    (_, existing) =>
                    {
                        existing.Ped = ped;
                        existing.Profile = profile;
                        // Each Apply restarts the 60 s window, so repeated lookups keep the ped
                        // pinned.
                        existing.LastEngagedAt = DateTime.UtcNow;
                        return existing;
                    });

                ApplyProfile(ped, profile);
                Log.Info(string.Format(
                    "PedAttributeWriter: applied profile={0} to '{1}' (handle 0x{2:X}).",
                    profile, record.FullName, handle));
            }
            catch (Exception ex)
            {
                Log.Warn("PedAttributeWriter.Apply threw — " + ex.Message);
            }
        }

        // Drop tracking state for a ped so we stop re-applying to it.
        // Safe no-op for unknown handles.
        public static void Forget(Ped ped)
        {
            try
            {
                if (ped == null) return;
                // A ped that no longer exists is not removed here; the tick cull drops it.
                if (!ped.Exists()) return;
                _tracked.TryRemove(ped.Handle.Value, out _);
            }
            catch { }
        }

        private static void TickLoop()
        {
            while (_running)
            {
                try { Tick(); }
                catch (Exception ex)
                {
                    // Same log-throttle as the zone tracker: roughly one warning per 10 s.
                    if (Environment.TickCount % 10000 < TickIntervalMs)
                        Log.Warn("PedAttributeWriter.Tick: " + ex.GetType().Name + ": " + ex.Message);
                }
                try { GameFiber.Sleep(TickIntervalMs); }
                catch { }
            }
        }

        private static void Tick()
        {
            if (!IsEnabled())
            {
                // If the user toggled the feature off mid-session, drop
                // all tracked state quickly. The next engagement will
                // start fresh on re-enable.
                if (_tracked.Count > 0) _tracked.Clear();
                return;
            }

            // Cull stale + dead entries so the loop doesn't set
            // attributes on a ped that's about to be removed.
            var staleCutoff = DateTime.UtcNow.AddSeconds(-EngagementWindowSec);
            var toRemove = new List<uint>();
            foreach (var kw in _tracked)
            {
                var tp = kw.Value;
                // Staleness is checked first, so expired entries go without touching the ped.
                if (tp.LastEngagedAt < staleCutoff) { toRemove.Add(kw.Key); continue; }
                bool alive = false;
                try { alive = tp.Ped != null && tp.Ped.Exists() && tp.Ped.IsAlive; }
                catch { alive = false; }
                if (!alive) { toRemove.Add(kw.Key); continue; }

                // Re-apply every tick to keep the ped in its assigned
                // behavior for the entire engagement window.
                try { ApplyProfile(tp.Ped, tp.Profile); }
                catch (Exception ex)
                {
                    Log.Info("PedAttributeWriter: re-apply skipped — " + ex.Message);
                }
            }
            // Removal runs after the enumeration; the concurrent dictionary tolerates concurrent
            // Apply calls during it.
            foreach (var key in toRemove) _tracked.TryRemove(key, out _);
        }

        /// <summary>
        /// Order is priority: danger flags beat mental-state, flight and warrant checks, so a
        /// violent flight-risk ped is Hostile. A wanted ped with no warrant is treated as Open and
        /// falls through to Compliant.
        /// </summary>
        private static Profile ResolveProfile(PedRecord r)
        {
            // Flag matching is exact and case-sensitive.
            var flags = r.PersonalityFlags ?? new List<string>();

            // Hostile profile triggers when the ped has any "this person
            // is dangerous" flag.
            if (flags.Contains("violent") || flags.Contains("cop-hater") ||
                flags.Contains("known-gang-member") || flags.Contains("armed-and-dangerous") ||
                flags.Contains("resists-arrest"))
            {
                return Profile.Hostile;
            }

            if (flags.Contains("mentally-unstable"))
                return Profile.Erratic;

            if (flags.Contains("flight-risk"))
                return Profile.Evasive;

            if (r.Wanted)
            {
                var aware = r.Warrant != null
                    ? r.Warrant.Awareness
                    : WarrantAwareness.Open;
                if (aware == WarrantAwareness.Defensive)
                    return Profile.Evasive;
            }

            if (flags.Contains("sovereign-citizen") || flags.Contains("diplomatic-immunity"))
                return Profile.Defensive;

            // Runs after the Defensive check, so a sovereign-citizen on parole is Defensive, not
            // Compliant.
            if (r.Wanted || r.OnParole || r.OnProbation)
                return Profile.Compliant;

            // Plain, non-flagged ped (witness, next-of-kin, etc.) —
            // don't override GTA's default combat behavior.
            return Profile.Neutral;
        }

        private static void ApplyProfile(Ped ped, Profile profile)
        {
            if (ped == null) return;
            try { if (!ped.Exists()) return; } catch { return; }

            // Each profile only sets the attributes it names, so anything an earlier profile set
            // on the same ped and this one leaves out carries over.
            switch (profile)
            {
                case Profile.Compliant:
                    // Won't fight, won't flee — stays put and lets cuffing
                    // happen. Low accuracy so any rare return fire is
                    // disincentive-to-fight rather than threatening.
                    SetCombatAbility(ped, CombatAbility_Poor);
                    SetAccuracy(ped, 5);
                    SetCombatAttr(ped, CA_AlwaysFight, false);
                    SetCombatAttr(ped, CA_AlwaysFlee, false);
                    SetCombatAttr(ped, CA_CanUseCover, false);
                    SetCombatAttr(ped, CA_CanFightArmedPedsWhenNotArmed, false);
                    SetCombatAttr(ped, CA_CanChaseTargetOnFoot, false);
                    SetFleeAttrs(ped, 0);
                    break;

                case Profile.Defensive:
                    // Doesn't initiate, will respond if put in a corner.
                    SetCombatAbility(ped, CombatAbility_Poor);
                    SetAccuracy(ped, 10);
                    SetCombatAttr(ped, CA_AlwaysFight, false);
                    SetCombatAttr(ped, CA_AlwaysFlee, false);
                    SetCombatAttr(ped, CA_CanFightArmedPedsWhenNotArmed, false);
                    SetCombatAttr(ped, CA_CanChaseTargetOnFoot, false);
                    break;

                case Profile.Evasive:
                    // Flees rather than fights. Not armed enough to be a
                    // shooter; the threat is the vehicle / on-foot chase.
                    SetCombatAbility(ped, CombatAbility_Poor);
                    SetAccuracy(ped, 15);
                    SetCombatAttr(ped, CA_AlwaysFight, false);
                    SetCombatAttr(ped, CA_AlwaysFlee, true);
                    SetCombatAttr(ped, CA_CanFightArmedPedsWhenNotArmed, false);
                    SetFleeAttrs(ped, 1);
                    break;

                case Profile.Erratic:
                    // Mostly non-aggressive but unpredictable.
                    SetCombatAbility(ped, CombatAbility_Average);
                    SetAccuracy(ped, 25);
                    SetCombatAttr(ped, CA_AlwaysFlee, false);
                    SetCombatAttr(ped, CA_AlwaysFight, false);
                    break;

                case Profile.Hostile:
                    // Will draw and fire. Professional ability + high
                    // accuracy makes the threat real.
                    SetCombatAbility(ped, CombatAbility_Professional);
                    // Accuracy is a 0-100 percentage, from 5 for Compliant to 50 here.
                    SetAccuracy(ped, 50);
                    SetCombatAttr(ped, CA_CanUseCover, true);
                    SetCombatAttr(ped, CA_CanFightArmedPedsWhenNotArmed, true);
                    SetCombatAttr(ped, CA_CanChaseTargetOnFoot, true);
                    SetCombatAttr(ped, CA_AlwaysFlee, false);
                    // Hostile never calls SetFleeAttrs, so any earlier flee attributes are kept.
                    SetCombatAttr(ped, CA_DisableFleeFromIndirectThreats, true);
                    break;
            }
        }

        // ---- Native wrappers ---------------------------------------

        private static void SetCombatAttr(Ped ped, int attrIndex, bool value)
        {
            try
            {
                // Every native wrapper swallows failures, so one failed call does not skip the
                // rest of a profile.
                NativeFunction.CallByName<int>("SET_PED_COMBAT_ATTRIBUTES",
                    (NativeArgument)ped, (NativeArgument)attrIndex, (NativeArgument)value);
            }
            catch { }
        }

        private static void SetCombatAbility(Ped ped, int ability)
        {
            try
            {
                NativeFunction.CallByName<int>("SET_PED_COMBAT_ABILITY",
                    (NativeArgument)ped, (NativeArgument)ability);
            }
            catch { }
        }

        private static void SetAccuracy(Ped ped, int accuracy)
        {
            try
            {
                NativeFunction.CallByName<int>("SET_PED_ACCURACY",
                    (NativeArgument)ped, (NativeArgument)accuracy);
            }
            catch { }
        }

        private static void SetFleeAttrs(Ped ped, int flags)
        {
            try
            {
                // The flags argument is used as a bitmask; 0 clears all flee attributes.
                NativeFunction.CallByName<int>("SET_PED_FLEE_ATTRIBUTES",
                    (NativeArgument)ped, (NativeArgument)flags, (NativeArgument)true);
            }
            catch { }
        }

        // ---- Filters -----------------------------------------------

        private static bool IsEnabled()
        {
            try
            {
                var s = UserSettingsStore.Snapshot();
                // Reads live settings each call, so toggling takes effect on the next Apply or
                // tick.
                return s != null && s.SyncPersonalityWithBehavior;
            }
            catch { return false; }
        }

        private static bool IsPlayerOrCop(Ped ped)
        {
            try
            {
                // Any exception here falls through to false, which lets the profile apply.
                if (ped == Game.LocalPlayer?.Character) return true;
                var rg = ped.RelationshipGroup;
                if (rg == new RelationshipGroup("COP")) return true;
                if (rg == new RelationshipGroup("ARMY")) return true;
                if (rg == new RelationshipGroup("MEDIC")) return true;
                if (rg == new RelationshipGroup("FIREMAN")) return true;
            }
            catch { }
            return false;
        }

        // ---- Internal types ----------------------------------------

        private class TrackedPed
        {
            public Ped Ped;
            public Profile Profile;
            public DateTime LastEngagedAt;
        }

        private enum Profile
        {
            Neutral = 0,
            Compliant = 1,
            Defensive = 2,
            Evasive = 3,
            Erratic = 4,
            Hostile = 5,
        }

        private static readonly ConcurrentDictionary<uint, TrackedPed> _tracked =
            new ConcurrentDictionary<uint, TrackedPed>();
    }
}
