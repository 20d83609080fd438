using System;
using System.Linq;
using EltaRen.Chat;
using EltaRen.Core;
using EltaRen.Integration;
using EltaRen.UI.Html;
using Rage;

namespace EltaRen.Api
{
    /// <summary>
    /// What the dispatch plug-in reaches by name (reflection, no compile-time reference): ped and
    /// plate lookups into <see cref="DispatchQueue"/>, a supervisor request through the chat
    /// supervisor, and game-thread work, each piece in a fiber of its own. Every call returns at once.
    /// </summary>
    public static class DispatchBridge
    {
        /// <summary>Queues a ped for an MDT lookup; false when the ped is gone.</summary>
        public static bool QueuePedLookup(Ped ped)
        {
            return DispatchQueue.QueuePed(ped);
        }

        /// <summary>Queues a vehicle (its plate) for an MDT lookup; false when the vehicle is gone.</summary>
        public static bool QueueVehicleLookup(Vehicle vehicle)
        {
            return DispatchQueue.QueueVehicle(vehicle);
        }

        /// <summary>
        /// Asks the officer's on-shift chat supervisor (else the first on the roster) to come to the
        /// scene, which also dispatches the supervisor unit; with no roster the unit is dispatched
        /// directly. True when the request was taken.
        /// </summary>
        public static bool RequestSupervisor(string reason)
        {
            string officer = BridgeApi.CachedOfficerNameForExternal();
            var roster = ChatRoster.ForOfficer(officer);
            var sup = roster.FirstOrDefault(s => ChatRoster.StatusOf(s.Slot, DateTime.Now) == ChatSupervisorStatus.Active) ?? roster.FirstOrDefault();
            if (sup == null)
            {
                var source = BackupRequestService.RequestSupervisor();
                Log.Info("DispatchBridge.RequestSupervisor: no chat supervisor — dispatch via " + BackupRequestService.Label(source) + ".");
                return source != BackupRequestService.BackupSource.None;
            }
            string why = string.IsNullOrWhiteSpace(reason) ? "requested over the radio" : reason;
            var sent = SupervisorOnSceneService.RequestOnScene(officer, sup.PersonaId, why);
            Log.Info("DispatchBridge.RequestSupervisor: asked " + sup.PersonaId + " on scene for " + officer + " (" + why + ").");
            return sent != null;
        }

        /// <summary>
        /// Runs the work in a fiber of its own ("EltaRen Game Thread"), so work that waits holds up no other.
        /// False only for null work.
        /// </summary>
        public static bool PostToGameThread(Action work)
        {
            if (work == null) return false;
            GameFiber.StartNew(() =>
            {
                try { work(); }
                catch (Exception ex) { Log.Warn("DispatchBridge: posted work threw — " + ex.GetType().Name + ": " + ex.Message); }
            }, "EltaRen Game Thread");
            return true;
        }
    }
}
