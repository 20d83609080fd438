/*
 * Answers person and plate checks from the radio menu, sending some of them to an MDT plugin
 * instead of reading them out. Pedcheck and Platecheck each call TryPushToMdt first and return at
 * once if it reports a push; otherwise they hand the check to SourceHandler.RouteToSource with the
 * config selector and one check function per source. TryPushToMdt rolls the shared dice against a
 * clamped chance, finds a target, and queues the lookup through MdtBridge. Only after a successful
 * queue does it start AnnounceMdtPush on its own GameFiber. Every miss along that path returns
 * false, so the radio path runs instead.
 */
using System;
using System.Diagnostics;
using NexusDispatch.ExternalFunctions;
using NexusDispatch.Handlers;
using NexusDispatch.Util;
using Rage;

namespace NexusDispatch.Actions
{
    /// <summary>
    /// Radio actions for person and plate checks; each check may be handed to EltaRen instead of
    /// being answered over the radio.
    /// </summary>
    public static class Computer
    {
        // One shared RNG for all dice rolls.
        private static readonly Random _dice = new Random();

        public static void Pedcheck()
        {
            // A true result means the lookup was queued and acknowledged, so the radio dispatch
            // below must not also run.
            if (TryPushToMdt(isVehicle: false)) return;

            SourceHandler.RouteToSource(
                ConfigHandler.HandlePedCheck,
                NexusDispatchFunctions.PedCheck,
                StopThePedFunctions.PedCheck,
                PolicingRedefinedFunctions.PedCheck,
                true);
        }

        public static void Platecheck()
        {
            if (TryPushToMdt(isVehicle: true)) return;

            SourceHandler.RouteToSource(
                ConfigHandler.HandlePlateCheck,
                NexusDispatchFunctions.PlateCheck,
                StopThePedFunctions.PlateCheck,
                PolicingRedefinedFunctions.PlateCheck,
                true);
        }

        /// <summary>
        /// Roll against <see cref="ConfigHandler.MdtPushChance"/>; if it wins AND a
        /// valid target is in front, push the check to EltaRen and announce instead.
        /// Any miss falls through to <c>false</c>, letting the caller run its normal
        /// source-routed dispatch path — i.e. nothing changes when MDT isn't running.
        /// </summary>
        private static bool TryPushToMdt(bool isVehicle)
        {
            string kind = isVehicle ? "platecheck" : "pedcheck";
            // This timer runs for the whole call and is only read by the logs on the failed-queue
            // and success paths.
            var total = Stopwatch.StartNew();

            if (!ExternalPluginHandler.IsEltaRenRunning)
            {
                Logging.Info(kind + ": EltaRen not running -> normal dispatch", "Computer");
                return false;
            }
            // Clamps the config value to 0..100, so 150 acts as 100 and -5 acts as 0.
            int chance = Math.Max(0, Math.Min(100, ConfigHandler.MdtPushChance));
            // Returning here skips the roll, so no dice value is drawn while pushing is off.
            if (chance <= 0)
            {
                Logging.Info(kind + ": MdtPushChance=0 -> normal dispatch", "Computer");
                return false;
            }
            // Next(0, 100) yields 0..99, so roll < chance wins chance times in 100. With chance
            // 30, rolls 0–29 push and 30–99 do not, and chance 100 always pushes.
            int roll = _dice.Next(0, 100);
            bool pushed = roll < chance;
            Logging.Info(string.Format("{0}: dice roll {1} vs chance {2} -> {3}",
                kind, roll, chance, pushed ? "PUSH TO MDT" : "normal dispatch (over the radio)"), "Computer");
            if (!pushed) return false;

            // Times only the target lookup; each branch stops it right after the lookup, so the
            // bridge call is not included.
            var acquireSw = Stopwatch.StartNew();
            bool ok;
            string label;
            if (isVehicle)
            {
                var vehicle = TargetHandler.GetVehicle();
                acquireSw.Stop();
                // A missing or despawned vehicle falls back to the radio path instead of queuing a
                // lookup with no subject.
                if (vehicle == null || !vehicle.Exists())
                {
                    Logging.Warning("platecheck push: no targeted vehicle, falling back to normal dispatch", "Computer");
                    return false;
                }
                label = "plate " + vehicle.LicensePlate;
                Logging.Info(string.Format("{0} acquire: {1}ms ({2})", kind, acquireSw.ElapsedMilliseconds, label), "Computer");

                var callSw = Stopwatch.StartNew();
                ok = MdtBridge.TryQueueVehicleLookup(vehicle);
                callSw.Stop();
                Logging.Info(string.Format("{0} bridge-call: {1}ms queued={2}", kind, callSw.ElapsedMilliseconds, ok), "Computer");
            }
            else
            {
                // The ped branch uses the nearest ped rather than a targeted one, unlike the
                // vehicle branch.
                var ped = Util.Peds.GetNearestPed();
                acquireSw.Stop();
                if (ped == null || !ped.Exists())
                {
                    Logging.Warning("pedcheck push: no nearby ped, falling back to normal dispatch", "Computer");
                    return false;
                }
                label = "ped handle=" + ped.Handle;
                Logging.Info(string.Format("{0} acquire: {1}ms ({2})", kind, acquireSw.ElapsedMilliseconds, label), "Computer");

                var callSw = Stopwatch.StartNew();
                ok = MdtBridge.TryQueuePedLookup(ped);
                callSw.Stop();
                Logging.Info(string.Format("{0} bridge-call: {1}ms queued={2}", kind, callSw.ElapsedMilliseconds, ok), "Computer");
            }

            // A refused or failed queue returns false before any acknowledgement, so the unit
            // never hears of a push that did not happen.
            if (!ok)
            {
                Logging.Warning(kind + " push: MDT refused or threw for " + label +
                    "; falling back to normal dispatch " +
                    "(total " + total.ElapsedMilliseconds + "ms in TryPushToMdt before fallback)", "Computer");
                return false;
            }

            // This measures only the fiber start, since AnnounceMdtPush returns without waiting
            // for playback.
            var announceSw = Stopwatch.StartNew();
            AnnounceMdtPush(kind);
            announceSw.Stop();

            total.Stop();
            Logging.Info(kind + " pushed to EltaRen (" + label + ") -- " +
                "total=" + total.ElapsedMilliseconds + "ms " +
                "acquire=" + acquireSw.ElapsedMilliseconds + "ms " +
                "announce-spawn=" + announceSw.ElapsedMilliseconds + "ms", "Computer");
            return true;
        }

        /// <summary>
        /// Play the "I'll push that to your box" acknowledgement WITHOUT blocking
        /// the menu item's GameFiber.
        /// </summary>
        private static void AnnounceMdtPush(string kind)
        {
            // MdtPushAudio = "auto"/"pushtomdt"/"" (bundled pushtomdt transmission) | a SoundHandler
            // scanner audio key played over the radio to the unit.
            string audioCfg = (ConfigHandler.MdtPushAudio ?? "").Trim();
            // kind is only ever "platecheck" or "pedcheck" here, so every other case gets the
            // generic wording.
            string body = kind == "platecheck"
                ? "Copy - I'll push that plate to your box."
                : "Copy - I'll push that to your box.";

            // audioCfg and body are captured before the fiber starts, and playing on a new fiber
            // keeps the caller from blocking on audio.
            GameFiber.StartNew(delegate
            {
                try
                {
                    // A blank value, "auto" and "pushtomdt" (in any case) pick the bundled clip;
                    // any other text is passed on as a scanner audio key.
                    if (string.IsNullOrWhiteSpace(audioCfg) ||
                        audioCfg.Equals("auto", StringComparison.OrdinalIgnoreCase) ||
                        audioCfg.Equals("pushtomdt", StringComparison.OrdinalIgnoreCase))
                    {
                        Logging.Info("MDT-push audio: playing pushtomdt WAV (config='" + audioCfg + "')", "Computer");
                        SoundHandler.PlayPushToMdt(0);
                    }
                    else
                    {
                        Logging.Info("MDT-push audio: scanner audio key '" + audioCfg +
                            "' (set MdtPushAudio=auto in custom.ini to get the bundled pushtomdt voice clips)", "Computer");
                        SoundHandler.Play(audioCfg, false, true);
                    }
                }
                catch (Exception ex)
                {
                    Logging.Warning("MDT-push audio play failed: " + ex.Message, "Computer");
                }
                // The notification has its own try, so a failed audio play does not skip it, and
                // neither failure escapes the fiber.
                try { Game.DisplayNotification("3dtextures", "mpgroundlogo_cops", "Dispatch", "~b~MDT", body); }
                catch (Exception ex) { Logging.Warning("MDT-push notification failed: " + ex.Message, "Computer"); }
            }, "nexusdispatch-mdt-push-ack");
        }
    }
}
