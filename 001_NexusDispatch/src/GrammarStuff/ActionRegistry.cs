/*
 * Builds the table that ties each spoken grammar key to the game action it runs. All lazily yields
 * name and delegate pairs, and Map only packs each pair. Nothing is invoked here: the delegates
 * are created and handed to whoever enumerates the sequence, which decides when to call them.
 * Because All is an iterator, every enumeration runs it again from the top and creates fresh
 * delegate instances.
 */
using NexusDispatch.Actions;
using System;
using System.Collections.Generic;

namespace NexusDispatch.GrammarStuff
{
    using Staging = NexusDispatch.Actions.Staging;

    internal static class ActionRegistry
    {
        /// <summary>
        /// Each key below appears exactly once. Keep new keys distinct, because this sequence sets
        /// no rule for which of two equal keys would win. Several keys may still lead to the same
        /// action.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, Action>> All()
        {
            yield return Map("available", Status.Available);
            yield return Map("busy", Status.Busy);
            yield return Map("code4", Status.Code4);
            // clear is a second spoken name for the same Status.Code4 action as code4, so saying
            // either word ends in one and the same status change.
            yield return Map("clear", Status.Code4);
            yield return Map("mealbreak", Status.MealBreak);
            yield return Map("onpatrol", Status.OnPatrol);
            yield return Map("outofservice", Status.OutOfService);
            yield return Map("pursuit", Status.InPursuit);
            yield return Map("scene", Status.Scene);
            yield return Map("investigating", Status.Investigating);
            yield return Map("startpatrol", Status.StartPatrol);
            yield return Map("station", Status.ReturnToStation);
            yield return Map("preface", Status.Preface);
            yield return Map("advise", Status.Advise);
            yield return Map("radiocheck", Status.RadioCheck);
            // The answer_ keys go to Dispatcher. The plain yes and no keys further down go to
            // Interactions, so they are separate actions despite the similar words.
            yield return Map("answer_yes", Dispatcher.AnswerYes);
            yield return Map("answer_no", Dispatcher.AnswerNo);
            yield return Map("answer_standby_yes", Dispatcher.StandbyThenYes);
            yield return Map("answer_standby_no", Dispatcher.StandbyThenNo);
            // Passing Status.TrafficStop as a method group binds to its parameterless overload.
            // The occupied_ entries below must pass a value, so they wrap the int overload in
            // lambdas instead.
            yield return Map("traffic", Status.TrafficStop);
            yield return Map("outwithped", Status.OutWithPed);
            // Each lambda captures only a literal, so occupied_1 always calls TrafficStop(1)
            // whenever the delegate is invoked.
            yield return Map("occupied_1", () => Status.TrafficStop(1));
            yield return Map("occupied_2", () => Status.TrafficStop(2));
            yield return Map("occupied_3", () => Status.TrafficStop(3));
            yield return Map("backup", Backup.RequestBackupCode);
            yield return Map("supervisor", Backup.Supervisor);
            yield return Map("code1", Backup.Code1);
            yield return Map("code2", Backup.Code2);
            yield return Map("code3", Backup.Code3);
            yield return Map("code2state", Backup.Code2State);
            yield return Map("code3state", Backup.Code3State);
            yield return Map("air", Backup.Air);
            yield return Map("animal", Backup.Animal);
            yield return Map("coroner", Backup.Coroner);
            yield return Map("ems", Backup.EMS);
            yield return Map("felonystopbackup", Backup.FelonyStopBackup);
            yield return Map("female", Backup.Female);
            yield return Map("fire", Backup.Fire);
            yield return Map("k9", Backup.K9);
            yield return Map("noose", Backup.NOOSE);
            yield return Map("officerdown", Backup.OfficerDown);
            yield return Map("panic", Backup.Panic);
            yield return Map("pit", Backup.Pit);
            yield return Map("roadblock", Backup.Roadblock);
            yield return Map("spikestrips", Backup.Spikestrips);
            yield return Map("swat", Backup.Swat);
            yield return Map("tow", Backup.Tow);
            yield return Map("trafficstopbackup", Backup.TrafficStopBackup);
            yield return Map("transport", Backup.Transport);
            yield return Map("vehicle", Backup.Vehicle);
            yield return Map("insurance", Backup.Insurance);
            yield return Map("cancel_backup", Backup.CancelBackup);
            yield return Map("accept", Callout.Accept);
            yield return Map("pedcheck", Computer.Pedcheck);
            yield return Map("platecheck", Computer.Platecheck);
            // Staging resolves through the alias in this namespace to
            // NexusDispatch.Actions.Staging. The stage_ and bring_ keys come in pairs over the
            // same seven names: ems, fire, tow, coroner, swat, k9 and code3.
            yield return Map("stage_ems", Staging.StageEms);
            yield return Map("stage_fire", Staging.StageFire);
            yield return Map("stage_tow", Staging.StageTow);
            yield return Map("stage_coroner", Staging.StageCoroner);
            yield return Map("stage_swat", Staging.StageSwat);
            yield return Map("stage_k9", Staging.StageK9);
            yield return Map("stage_code3", Staging.StageCode3);
            yield return Map("bring_ems", Staging.BringEms);
            yield return Map("bring_fire", Staging.BringFire);
            yield return Map("bring_tow", Staging.BringTow);
            yield return Map("bring_coroner", Staging.BringCoroner);
            yield return Map("bring_swat", Staging.BringSwat);
            yield return Map("bring_k9", Staging.BringK9);
            yield return Map("bring_code3", Staging.BringCode3);
            yield return Map("bring_all_staged", Staging.BringAllStaged);
            yield return Map("cancel_staging", Staging.CancelStaging);
            yield return Map("fight", Advisory.Fight);
            yield return Map("person_deceased", Advisory.PersonDeceased);
            yield return Map("person_injured", Advisory.PersonInjured);
            yield return Map("priority_tone", Advisory.PriorityTone);
            yield return Map("suspect_custody", Advisory.SuspectCustody);
            yield return Map("suspect_lost", Advisory.SuspectLost);
            yield return Map("visual", Advisory.Visual);
            yield return Map("copy", Interactions.Copy);
            yield return Map("yes", Interactions.Yes);
            yield return Map("no", Interactions.No);
            yield return Map("normal", Interactions.Normal);
            yield return Map("taser", Interactions.Taser);
            yield return Map("ticketnumber", Interactions.TicketNumber);
            yield return Map("cancel_checks", Interactions.Cancel_Checks);
            // These four keys share the traffic prefix but call Traffic methods, not
            // Status.TrafficStop like the traffic key above.
            yield return Map("traffic_control", Traffic.Control);
            yield return Map("traffic_control_slow", Traffic.Slow);
            yield return Map("traffic_control_stop", Traffic.Stop);
            yield return Map("traffic_control_clear", Traffic.Clear);
        }

        /// <summary>
        /// Map only wraps the pair. It neither checks the name nor calls the delegate, so a null
        /// action would pass straight through.
        /// </summary>
        private static KeyValuePair<string, Action> Map(string name, Action invoke) => new KeyValuePair<string, Action>(name, invoke);
    }

}
