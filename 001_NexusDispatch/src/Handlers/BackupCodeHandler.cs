/*
 * Sits between the parsed action list for one voice turn and the rest of the dispatcher, pulling
 * out unit and code actions when Policing Redefined is running. Process either fires FireBackup at
 * once or stores a pending unit, count and deadline and prompts the player. A later turn's code
 * action claims that pending request through TakePendingIfAwaiting. The three pending fields are
 * read and written only under _gate. FireBackup spaces repeated requests on a separate GameFiber
 * and posts each one to the game thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using NexusDispatch.ExternalFunctions;
using NexusDispatch.Util;
using Rage;

namespace NexusDispatch.Handlers
{
    /// <summary>
    /// First-backup codes for Policing Redefined.
    ///
    /// This intercepts a unit action (backup / ems / fire / k9 / swat / etc.)
    /// and requests it with a response code. The code is taken from a code
    /// action in the same turn or from "code N" in the transcript; when there
    /// is none, the player is asked and a code given in a follow-up turn
    /// within the waiting window fires the pending request.
    ///
    /// With more than one unit requested, each unit is requested sequentially
    /// (~700ms between) in a GameFiber.
    /// </summary>
    internal static class BackupCodeHandler
    {
        /// <summary>Last transcript text seen by the dispatcher.</summary>
        public static string LastTranscript;

        /// <summary>
        /// Case-insensitive, so "K9" and "k9" both map to BackupUnit.K9.
        /// </summary>
        private static readonly Dictionary<string, BackupUnit> UnitActions =
            new Dictionary<string, BackupUnit>(StringComparer.OrdinalIgnoreCase)
            {
                { "backup", BackupUnit.LocalPatrol },
                { "ems", BackupUnit.Ambulance },
                { "coroner", BackupUnit.Coroner },
                { "fire", BackupUnit.Fire },
                { "animal", BackupUnit.Animal },
                { "k9", BackupUnit.K9 },
                { "swat", BackupUnit.SWAT },
                { "noose", BackupUnit.NOOSE },
                { "female", BackupUnit.Female },
            };

        private static readonly object _gate = new object();
        private static BackupUnit? _pendingUnit;
        private static int _pendingCount = 1;   // how many of _pendingUnit the user asked for
        private static long _awaitUntilTicks;
        /// <summary>
        /// 250,000,000 ticks of 100 ns each is 25 seconds.
        /// </summary>
        private const long AwaitWindowTicks = 250_000_000L; // ~25s at 10,000 ticks/ms

        public static bool AwaitingCode
        {
            // Expiry never clears the stored unit; once the deadline passes it is ignored here and
            // in TakePendingIfAwaiting until overwritten.
            get { lock (_gate) return _pendingUnit.HasValue && _awaitUntilTicks > DateTime.UtcNow.Ticks; }
        }

        /// <summary>
        /// Matches "code 2", "Code3" or "code three"; the trailing \b rejects "code 30", because a
        /// digit follows the 3.
        /// </summary>
        private static readonly Regex _codeRx = new Regex(
            @"\bcode\s*(?:(1|2|3)|(one|two|three))\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static List<string> Process(List<string> actions, string transcript)
        {
            if (actions == null || actions.Count == 0) return actions;
            // With Policing Redefined not running, the list passes through untouched and no
            // pending state is read or changed.
            if (!ExternalPluginHandler.IsPolicingRedefinedRunning) return actions;

            // Only the first unit action in the list is handled; a different unit action in the
            // same turn stays in the returned list.
            var unitAction = actions.FirstOrDefault(a => UnitActions.ContainsKey(a));
            int codeInActions = FindCode(actions);

            if (unitAction != null)
            {
                var unit = UnitActions[unitAction];
                // Repeats of the same unit set the count: ["backup", "backup", "code3"] gives
                // unitCount 2 and code 3, fires two requests and returns an empty list.
                int unitCount = actions.Count(a => string.Equals(a, unitAction, StringComparison.OrdinalIgnoreCase));
                // A code action outranks any code spoken in the transcript.
                int codeHere = codeInActions > 0 ? codeInActions : ParseCodeFromTranscript(transcript);
                if (codeHere > 0)
                {
                    // A request that completes in one turn discards any older pending request.
                    ClearPending();
                    FireBackup(unit, codeHere, unitCount);
                    return actions.Where(a => !string.Equals(a, unitAction, StringComparison.OrdinalIgnoreCase)
                                           && !IsCodeAction(a)).ToList();
                }
                // Replaces any earlier pending unit and restarts the 25-second window.
                SetPending(unit, unitCount);
                Ask(unit, unitCount);
                return actions.Where(a => !string.Equals(a, unitAction, StringComparison.OrdinalIgnoreCase)
                                       && !IsCodeAction(a)).ToList();
            }

            // Follow-up turns only accept a code action; a code spoken in the transcript alone
            // does not fire the pending request.
            if (codeInActions > 0)
            {
                // Reads and clears the state in one locked step, so a pending request fires at
                // most once.
                var pending = TakePendingIfAwaiting();
                if (pending.HasValue)
                {
                    FireBackup(pending.Value.unit, codeInActions, pending.Value.count);
                    return actions.Where(a => !IsCodeAction(a)).ToList();
                }
            }

            // A code action with nothing pending is left in the list for later handling.
            return actions;
        }

        private static void FireBackup(BackupUnit unit, int code, int count)
        {
            if (count < 1) count = 1;
            Logging.Info($"PR backup: {count}x {unit} at code {code}", "BackupCodeHandler");
            var n = count;
            // A fiber lets the 700 ms gaps sleep without blocking the caller; for count 3 the
            // requests are posted at about 0, 700 and 1400 ms.
            GameFiber.StartNew(() =>
            {
                for (int i = 0; i < n; i++)
                {
                    if (i > 0) GameFiber.Sleep(700);
                    GameThread.Post(() =>
                    {
                        // A failed request is logged and the loop continues with the remaining
                        // units.
                        try { PolicingRedefinedFunctions.RequestBackupWithCode(unit, code); }
                        catch (Exception ex) { Logging.Warning("RequestBackupWithCode failed: " + ex.Message, "BackupCodeHandler"); }
                    });
                }
            }, "nexusdispatch-backup-code");
        }

        private static void Ask(BackupUnit unit, int count)
        {
            string label = UnitLabel(unit);
            string qty = count > 1 ? $" ({count} units)" : "";
            GameThread.Post(() =>
            {
                Game.DisplayNotification("~b~Dispatch~s~: what code do you need for " + label + qty + "? Respond ~y~Code 1~s~, ~y~2~s~, or ~y~3~s~.");
            });
            // The notification is posted to the game thread, but the sound is started directly
            // from the calling thread.
            SoundHandler.PlayBackupCodeQuery();
        }

        private static void SetPending(BackupUnit u, int count)
        {
            lock (_gate)
            {
                _pendingUnit = u;
                // Counts below 1 are stored as 1, so a pending request always asks for at least
                // one unit.
                _pendingCount = count < 1 ? 1 : count;
                _awaitUntilTicks = DateTime.UtcNow.Ticks + AwaitWindowTicks;
            }
        }

        private static void ClearPending()
        {
            lock (_gate) { _pendingUnit = null; _pendingCount = 1; _awaitUntilTicks = 0; }
        }

        private static (BackupUnit unit, int count)? TakePendingIfAwaiting()
        {
            lock (_gate)
            {
                // An expired request returns null here and is left stored until SetPending or
                // ClearPending overwrites it.
                if (!_pendingUnit.HasValue || _awaitUntilTicks <= DateTime.UtcNow.Ticks)
                    return null;
                var r = (_pendingUnit.Value, _pendingCount < 1 ? 1 : _pendingCount);
                _pendingUnit = null;
                _pendingCount = 1;
                _awaitUntilTicks = 0;
                return r;
            }
        }

        private static int ParseCodeFromTranscript(string t)
        {
            if (string.IsNullOrEmpty(t)) return 0;
            var m = _codeRx.Match(t);
            if (!m.Success) return 0;
            // Group 1 can only hold 1, 2 or 3, so the parse gives the code directly.
            if (m.Groups[1].Success) return int.Parse(m.Groups[1].Value);
            switch (m.Groups[2].Value.ToLowerInvariant())
            {
                case "one":   return 1;
                case "two":   return 2;
                case "three": return 3;
                default:      return 0;
            }
        }

        /// <summary>
        /// The first code action in list order wins: ["code3", "code1"] gives 3.
        /// </summary>
        private static int FindCode(IEnumerable<string> actions)
        {
            foreach (var a in actions)
            {
                if (string.Equals(a, "code1", StringComparison.OrdinalIgnoreCase)) return 1;
                if (string.Equals(a, "code2", StringComparison.OrdinalIgnoreCase)) return 2;
                if (string.Equals(a, "code3", StringComparison.OrdinalIgnoreCase)) return 3;
            }
            return 0;
        }

        private static bool IsCodeAction(string a) =>
            string.Equals(a, "code1", StringComparison.OrdinalIgnoreCase)
         || string.Equals(a, "code2", StringComparison.OrdinalIgnoreCase)
         || string.Equals(a, "code3", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Builds the wording for the prompt in Ask; LocalPatrol and any unlisted unit fall through
        /// to "backup".
        /// </summary>
        private static string UnitLabel(BackupUnit u)
        {
            switch (u)
            {
                case BackupUnit.Ambulance: return "the ambulance";
                case BackupUnit.Coroner:   return "the coroner";
                case BackupUnit.Fire:      return "fire";
                case BackupUnit.Animal:    return "animal control";
                case BackupUnit.K9:        return "the K9 unit";
                case BackupUnit.SWAT:      return "SWAT";
                case BackupUnit.NOOSE:     return "NOOSE";
                case BackupUnit.Female:    return "the unit";
                case BackupUnit.Tow:       return "the tow truck";
                default:                   return "backup";
            }
        }
    }
}
