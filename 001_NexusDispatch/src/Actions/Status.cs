/*
 * Turns each dispatch radio command into a player status change, a spoken or text reply, or both,
 * mostly through StatusHandler.SetStatus and DispatchHandler. Several commands share one pattern:
 * if the player already holds the status, only an acknowledgement plays; otherwise the status is
 * set, sometimes with setBackOnDuty false and a backup offer. Code4 does its teardown on a new
 * GameFiber and posts each game-state change to the main thread through GameThread.Post, pausing
 * 500 ms between ending the pursuit and stopping the callout. TrafficStop calls GameFiber.Sleep
 * directly, so its caller must be running on a fiber that may yield. The static Random is the only
 * state the class keeps.
 */
using Rage;
using IPT.Common;
using NexusDispatch.Handlers;
using LSPD_First_Response.Mod.API;
using NexusDispatch.Util;
using System;

namespace NexusDispatch.Actions
{
    public static class Status
    {
        /// <summary>
        /// One generator shared by the whole class and used only by Preface for its random reply,
        /// so successive picks continue one sequence instead of each call building its own.
        /// </summary>
        private static readonly Random rand = new Random();

        /// <summary>
        /// Plays the dispatcher's copy reply only; the player's status is left as it is.
        /// </summary>
        public static void Advise()
        {
            DispatchHandler.Copy();
        }

        public static void Available()
        {
            StatusHandler.SetStatus(PlayerStatus.Available);
            // Cancel any pending CI ad-hoc preview — they are back on duty / going into service.
            ExternalFunctions.CalloutInterfaceBridge.TryCloseActiveAdHoc();
        }

        public static void Busy()
        {
            StatusHandler.SetStatus(PlayerStatus.Busy);
        }

        /// <summary>
        /// Uses "code_4" as the sound key when the caller gives none.
        /// </summary>
        public static void Code4()
        {
            Code4("code_4");
        }

        /// <summary>
        /// Returns at once because all the work runs on a newly started fiber, so the caller is not
        /// held by the 500 ms pause inside. The status is resolved from config and the audio is
        /// played on that fiber, while every game-state change is posted.
        /// </summary>
        public static void Code4(string audio)
        {
            Rage.GameFiber.StartNew(delegate ()
            {
                // Status change runs on the main game thread.
                var code4Status = ResolveCode4Status();
                // A null result means the config asked to keep the current status, so no status
                // change is posted at all. A resolved status is set with setBackOnDuty false.
                if (code4Status != null)
                    GameThread.Post(() => StatusHandler.SetStatus(code4Status.Value, setBackOnDuty: false));

                GameThread.Post(() => BackupHandler.Code4());
                SoundHandler.Play(audio);

                // Posted as one unit: ends any active pursuit, dismisses units only from the
                // external backup plugins reported as running, and cancels every staged responder.
                GameThread.Post(() =>
                {
                    LSPD_First_Response.Mod.API.LHandle pursuit = LSPD_First_Response.Mod.API.Functions.GetActivePursuit();
                    if (pursuit != null)
                        LSPD_First_Response.Mod.API.Functions.ForceEndPursuit(pursuit);
                    if (ExternalPluginHandler.IsUltimateBackupRunning)
                        ExternalFunctions.UltimateBackupFunctions.Dismiss();
                    if (ExternalPluginHandler.IsPolicingRedefinedRunning)
                        ExternalFunctions.PolicingRedefinedFunctions.Dismiss();
                    NexusDispatch.Staging.StagingHandler.CancelAll();
                });

                // Give other plugins a short beat to react to the pursuit-end before we kill the callout
                // and silence the priority tone.
                Rage.GameFiber.Sleep(500);

                GameThread.Post(() =>
                {
                    if (LSPD_First_Response.Mod.API.Functions.GetCurrentCallout() != null)
                    {
                        // The callout stop is guarded so that a failure is logged and the tone
                        // stop and ad-hoc close on the following lines still run.
                        try { LSPD_First_Response.Mod.API.Functions.StopCurrentCallout(); }
                        catch (Exception e) { Logging.Error("LSPDFR function StopCurrentCallout failed", "Status", e); }
                    }
                    PriorityToneHandler.Stop();
                    NexusDispatch.ExternalFunctions.CalloutInterfaceBridge.TryCloseActiveAdHoc();
                });
            }, $"nexusdispatch-code4-{Guid.NewGuid()}");
        }

        // [Immersion] Code4Status controls what status the player is set to on Code 4.
        // Empty/unchanged/current/keep/none/same means preserve the current state; otherwise we parse the string as a PlayerStatus enum member name (case-insensitive). Bad
        // input logs a warning and falls back to Available.
        private static PlayerStatus? ResolveCode4Status()
        {
            // A null setting is treated as empty, and trimming lets " keep " match the keyword
            // list.
            string raw = (ConfigHandler.Code4Status ?? string.Empty).Trim();
            // Lowercasing is only for the keyword match. TryParse receives raw with its original
            // case and relies on ignoreCase instead.
            switch (raw.ToLowerInvariant())
            {
                case "": case "unchanged": case "current": case "keep": case "none": case "same":
                    return null;
                default:
                    // IsDefined is needed because Enum.TryParse also accepts numeric text. For
                    // example, "99" parses to (PlayerStatus)99 even when no member has that value;
                    // IsDefined rejects it, so the input falls through to the warning and
                    // Available. A number equal to a defined member passes.
                    if (Enum.TryParse<PlayerStatus>(raw, ignoreCase: true, out var parsed) && Enum.IsDefined(typeof(PlayerStatus), parsed))
                        return parsed;
                    Logging.Warning(
                        $"Unknown [Immersion] Code4Status '{raw}' — defaulting to Available. Use a PlayerStatus name (Available, Busy, OnPatrol, OutOfService, MealBreak, Investigating, ReturnToStation) or Unchanged/Current/Keep/None.",
                        "Status");
                    return PlayerStatus.Available;
            }
        }

        public static void OutWithPed()
        {
            // Open a Subject Stop incident — see TrafficStop() for rationale.
            NexusDispatch.ExternalFunctions.CalloutInterfaceBridge.TryOpenSubjectStopIncident();
            // The subject stop incident is opened before the status becomes Busy; setBackOnDuty is
            // not passed here.
            StatusHandler.SetStatus(PlayerStatus.Busy);
        }

        public static void InPursuit()
        {
            // Open a CalloutInterface self-initiated incident the moment the pursuit is confirmed.
            NexusDispatch.ExternalFunctions.CalloutInterfaceBridge.TryOpenPursuitIncident();

            // With pursuit authority enabled and the player in a vehicle, only acknowledge the
            // request and leave the status untouched.
            if (ConfigHandler.PursuitAuthorityEnabled && Rage.Game.LocalPlayer.Character.CurrentVehicle != null)
            {
                SoundHandler.Play("copy");
            }
            else
            {
                StatusHandler.SetStatus(PlayerStatus.InPursuit);
            }

            // This check runs after either branch above, so with both tone settings on, the tone
            // starts whether or not the status changed.
            if (ConfigHandler.EnablePriorityTone && ConfigHandler.EnableAutoPriorityTone)
                Handlers.PriorityToneHandler.Start(500);
        }

        /// <summary>
        /// There are three outcomes. If the player is already Investigating, only a copy reply
        /// plays. If backup offers are enabled, the status is set with setBackOnDuty false and a
        /// Code 2 backup offer follows with 2000 and the combined copy/offer audio. Otherwise, only
        /// the status is set.
        /// </summary>
        public static void Investigating()
        {
            if (IPT.Common.Handlers.PlayerHandler.GetStatus() == PlayerStatus.Investigating)
            {
                DispatchHandler.Copy();
            }
            else if (ConfigHandler.OfferBackupInvestigating)
            {
                StatusHandler.SetStatus(PlayerStatus.Investigating, setBackOnDuty: false);
                DispatchHandler.OfferBackup(DispatchHandler.BackupRequestType.Code2, 2000,
                    overrideAudio: "copy_offer_backup");
            }
            else
            {
                StatusHandler.SetStatus(PlayerStatus.Investigating);
            }
        }

        public static void MealBreak()
        {
            StatusHandler.SetStatus(PlayerStatus.MealBreak);
        }

        public static void OnPatrol()
        {
            StatusHandler.SetStatus(PlayerStatus.OnPatrol);
        }

        public static void OutOfService()
        {
            StatusHandler.SetStatus(PlayerStatus.OutOfService);
        }

        public static void Preface()
        {
            // PrefaceResponse 1 to 3 picks a fixed reply and 4 picks one at random. Any other
            // value still reaches SoundHandler.PrefaceResponse but leaves chat empty, so no text
            // notification is shown.
            int chosenResponse = ConfigHandler.PrefaceResponse;

            // Random: pick one of the three responses.
            if (chosenResponse == 4)
                chosenResponse = rand.Next(1, 4);

            // rand.Next(1, 4) excludes its upper bound, so the random pick is 1, 2 or 3. A pick of
            // 2, for example, plays reply 2 and shows "Go ahead."
            SoundHandler.PrefaceResponse(chosenResponse);

            string chat = string.Empty;

            switch (chosenResponse)
            {
                case 1: chat = "This is dispatch."; break;
                case 2: chat = "Go ahead."; break;
                // Reply 3 shows the configured callsign; if that is null or empty, the check below
                // skips the notification.
                case 3: chat = ConfigHandler.Callsign; break;
            }

            if (!string.IsNullOrEmpty(chat))
                IPT.Common.API.Notifications.DispatchMessage(chat);
        }

        /// <summary>
        /// When authorized, this shows a notification, plays audio, sets InPursuit and starts the
        /// same optional priority tone as InPursuit. When not authorized, any active pursuit is
        /// force-ended, errors are logged rather than thrown, and the status is left unchanged.
        /// </summary>
        public static void PursuitAuthorized(Boolean isAuthorized)
        {
            if (isAuthorized)
            {
                IPT.Common.API.Notifications.DispatchMessage("Pursuit Authorized");

                SoundHandler.Play("PursuitAuthorized");
                StatusHandler.SetStatus(PlayerStatus.InPursuit);

                Logging.Debug("Pursuit has been authorized", "Pursuit Authority");

                if (ConfigHandler.EnablePriorityTone && ConfigHandler.EnableAutoPriorityTone)
                    PriorityToneHandler.Start(500);
            }
            else
            {
                IPT.Common.API.Notifications.DispatchMessage("Pursuit ~r~NOT ~b~Authorized, Stand Down and Terminate");
                SoundHandler.Play("PursuitNotAuthorized");

                try
                {
                    var pursuit = Functions.GetActivePursuit();
                    if (pursuit != null)
                        Functions.ForceEndPursuit(pursuit);
                }
                catch (Exception e)
                {
                    Logging.Error("error while ending pursuit", "Status", e);
                }
            }
        }

        // User-requested radio check. Plays the "copy" acknowledgement only — no
        // dispatch phrase, no notification and no status change — and fires the
        // radio check event.
        public static void RadioCheck()
        {
            SoundHandler.Play("copy");
            API.Events.FireRadioCheckEvent();
        }

        public static void ReturnToStation()
        {
            StatusHandler.SetStatus(PlayerStatus.ReturnToStation);
        }

        public static void Roger()
        {
            // Only writes a debug log entry; there is no sound, notification or status change.
            Logging.Debug("the dispatcher acknowledges that the player said something but didn't want a response", "Status");
        }

        /// <summary>
        /// Follows the same three-way pattern as Investigating, using AtScene and the on-scene
        /// backup setting.
        /// </summary>
        public static void Scene()
        {
            if (IPT.Common.Handlers.PlayerHandler.GetStatus() == PlayerStatus.AtScene)
            {
                DispatchHandler.Copy();
            }
            else if (ConfigHandler.OfferBackupOnScene)
            {
                StatusHandler.SetStatus(PlayerStatus.AtScene, setBackOnDuty: false);
                DispatchHandler.OfferBackup(DispatchHandler.BackupRequestType.Code2, 2000,
                    overrideAudio: "copy_offer_backup");
            }
            else
            {
                StatusHandler.SetStatus(PlayerStatus.AtScene);
            }
        }

        public static void StartPatrol()
        {
            StatusHandler.SetStatus(PlayerStatus.OnPatrol, setBackOnDuty: false);
            SoundHandler.Play("startpatrol", false, false);
        }

        public static void TrafficStop()
        {
            TrafficStop(0);
        }

        /// <summary>
        /// code selects the stage: 0 is the first call, 1 a backup offer, 2 the wrap-up, and any
        /// other value (3, for example) a wait followed by a traffic stop backup request. Case 0
        /// and the default case call GameFiber.Sleep(2000), holding the calling fiber for two
        /// seconds.
        /// </summary>
        public static void TrafficStop(int code)
        {
            // Only open a CalloutInterface incident on the INITIAL entry to traffic stop
            // (code 0). Later calls belong to the same already-open stop.
            if (code == 0) NexusDispatch.ExternalFunctions.CalloutInterfaceBridge.TryOpenTrafficStopIncident();

            // The incident above is opened even when EnableTrafficStop is off. With the feature
            // off, every code only sets the TrafficStop status.
            if (ConfigHandler.EnableTrafficStop)
            {
                switch (code)
                {
                    case 0: // Initial call made by player
                        StatusHandler.SetStatus(PlayerStatus.TrafficStop, setBackOnDuty: false);
                        GameFiber.Sleep(2000);
                        SoundHandler.Play("preface_2");
                        IPT.Common.API.Notifications.DispatchMessage("Go ahead.");
                        break;
                    case 1: // 90% of time waiting, pkg prompted for backup
                        // The status is set only when it is not already TrafficStop, so a repeated
                        // prompt leaves an existing stop status alone before making the offer.
                        if (IPT.Common.Handlers.PlayerHandler.GetStatus() != PlayerStatus.TrafficStop)
                        {
                            StatusHandler.SetStatus(PlayerStatus.TrafficStop, setBackOnDuty: false);
                        }
                        DispatchHandler.OfferBackup(DispatchHandler.BackupRequestType.Traffic, 2000,
                            overrideAudio: "copy_offer_backup");
                        break;
                    case 2: // Done, wrap it up
                        // For the wrap-up, if the stop status was lost it is set again without
                        // passing setBackOnDuty; if the player is still in the stop, only a copy
                        // reply plays.
                        if (IPT.Common.Handlers.PlayerHandler.GetStatus() != PlayerStatus.TrafficStop)
                        {
                            StatusHandler.SetStatus(PlayerStatus.TrafficStop);
                        }
                        else
                        {
                            DispatchHandler.Copy();
                        }
                        break;
                    default: // catch all
                        if (IPT.Common.Handlers.PlayerHandler.GetStatus() != PlayerStatus.TrafficStop)
                        {
                            StatusHandler.SetStatus(PlayerStatus.TrafficStop, setBackOnDuty: false);
                        }
                        GameFiber.Sleep(2000);
                        Backup.TrafficStopBackup();
                        break;
                }
            }
            else
            {
                StatusHandler.SetStatus(PlayerStatus.TrafficStop);
            }
        }
    }
}
