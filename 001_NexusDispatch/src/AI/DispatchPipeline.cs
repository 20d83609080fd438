using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using NexusDispatch.API;
using NexusDispatch.ExternalFunctions;
using NexusDispatch.Handlers;
using NexusDispatch.Signal;
using NexusDispatch.UI.Radio;
using NexusDispatch.Util;
using NexusDispatch.Voip;

namespace NexusDispatch.AI
{
    /// <summary>
    /// PTT released=&gt; signal gate=&gt; transcribe=&gt; classify=&gt; gate=&gt; fire action events.
    /// Silence or garbled captures are ignored, and a transmission that can't be classified just triggers
    /// an in-game prompt to re-transmit. Network work runs asynchronously in the background.
    /// </summary>
    internal sealed class DispatchPipeline : IDisposable
    {
        private readonly IReadOnlyList<string> _actionNames;
        private readonly HashSet<string> _validActions;
        private readonly HttpClient _http;
        private readonly WhisperClient _whisper;
        private readonly IntentClient _intent;
        private int _inflight;                // reentrancy guard

        private const int BlockToneDelayMs = 500;
        private readonly Random _dropRng = new Random();

        public DispatchPipeline(IReadOnlyList<string> actionNames)
        {
            _actionNames  = actionNames;
            // Case-insensitive, so the model can return "Copy" or "copy" and both are accepted.
            _validActions = new HashSet<string>(actionNames, StringComparer.OrdinalIgnoreCase);
            // One HttpClient is shared by both clients. Disposing the pipeline disposes it under
            // any work still in flight.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(ConfigHandler.RequestTimeoutSeconds) };
            _whisper = new WhisperClient(_http);
            _intent  = new IntentClient(_http);
        }

        public void Start()
        {
        }

        public void Dispose()
        {
            _http.Dispose();
        }

        /// <summary>PTT captured → kick off the dispatch pipeline in the background and return immediately.
        /// Fire-and-forget: not awaited from the caller's thread. A capture arriving while a previous
        /// dispatch is still in flight is dropped.</summary>
        public void OnPttCaptured(byte[] wav)
        {
            // Only one dispatch runs at a time. A swap from 0 to 1 claims the slot, and any
            // capture that arrives while the slot is held is dropped rather than queued.
            if (Interlocked.CompareExchange(ref _inflight, 1, 0) != 0)
            {
                Logging.Warning("Dropping new PTT capture - previous dispatch still in flight", "DispatchPipeline");
                return;
            }
            Task.Run(async () =>
            {
                try { await Process(wav).ConfigureAwait(false); }
                catch (Exception e) { Logging.Error("Pipeline crashed: " + e.Message, "DispatchPipeline", e); }
                finally
                {
                    // The slot is released in finally, so a crash or a timeout cancellation still
                    // frees the pipeline for the next capture.
                    Interlocked.Exchange(ref _inflight, 0);
                }
            });
        }

        /// <summary>Another unit's clean VoIP transmission → transcribe it (moderation only, no dispatch) so
        /// the toxicity meter covers every caller, not just the player. Never classifies or fires actions.</summary>
        public void OnUnitTalkCaptured(byte[] wav)
        {
            Task.Run(async () =>
            {
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(ConfigHandler.RequestTimeoutSeconds * 2));
                    string transcript = await _whisper.TranscribeAsync(wav, cts.Token).ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(transcript)) return;
                    // Normalize the transcript the same way the player path does, so "Thank you."
                    // matches the "thank you" entry in the set.
                    string norm = transcript.Trim().TrimEnd('.', '!', '?').Trim();
                    if (WhisperHallucinations.Contains(norm)) return;
                    Logging.Info("Unit-talk transcript (moderation only, no dispatch): \"" + transcript + "\"", "DispatchPipeline");
                    // Moderation is best-effort. A failure here never stops the transmission from
                    // being processed.
                    try { VoipEngine.SubmitOutgoingTranscript(transcript); } catch { }
                }
                catch (Exception e) { Logging.Debug("Unit-talk moderation transcribe failed: " + e.Message, "DispatchPipeline"); }
            });
        }

        // Radio signal gate first (jammed / no signal / weak-signal drop), then transcription. An empty or
        // unusable capture is skipped; an unclassifiable one asks the caller to re-transmit.
        private async Task Process(byte[] wav)
        {
            SignalCalculator.Reading sig = SignalMonitor.Latest;
            if (ConfigHandler.EnableRadio)
            {
                // A jammed channel or a zero signal level always blocks the call, with no random
                // chance involved.
                if (sig.Jammed || sig.Level <= 0)
                {
                    Logging.Info(sig.Jammed ? "PTT blocked by jammer — playing blocked tone" : "PTT dropped — no signal on " + ChannelHandler.Active.ToString(), "DispatchPipeline");
                    // The short pause lets the blocked tone sound like a reply after the key-up
                    // rather than playing at the same instant.
                    await Task.Delay(BlockToneDelayMs).ConfigureAwait(false);
                    SoundHandler.PlaySignalBlocked();
                    return;
                }

                // Weak signal: drop chance grows quadratically below 0.85 strength, capped at 95%.
                float deficit = 0.85f - sig.Strength;
                // Strength at or above 0.85 means zero deficit, so the transmission is never
                // dropped.
                if (deficit < 0f) deficit = 0f;
                float dropChance = deficit * deficit * 1.3f;
                if (dropChance > 0.95f) dropChance = 0.95f;
                if (dropChance > 0f && _dropRng.NextDouble() < dropChance)
                {
                    Logging.Info($"Transmission dropped pre-transcribe — strength={sig.Strength:0.00}  dropChance={dropChance:P0}", "DispatchPipeline");
                    await Task.Delay(BlockToneDelayMs).ConfigureAwait(false);
                    SoundHandler.PlaySignalBlocked();
                    return;
                }
            }

            // One token covers transcription, classification and the delays between actions. When
            // it expires, the whole sequence is abandoned.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(ConfigHandler.RequestTimeoutSeconds * 2));

            string transcript = await _whisper.TranscribeAsync(wav, cts.Token).ConfigureAwait(false);
            // Null means the transcription call failed, which is a different case from an empty or
            // silent result.
            if (transcript == null) { Notify("~r~Dispatch unreachable."); return; }                // transcription failed

            // An empty/silent capture (or the junk Whisper hears in PTT noise) is skipped quietly.
            if (WhisperHallucinations.Contains(transcript.Trim().TrimEnd('.', '!', '?').Trim()))
            {
                Logging.Info("Ignoring likely silence: \"" + transcript + "\"", "DispatchPipeline");
                return;
            }
            Logging.Info("Transcript: \"" + transcript + "\"", "DispatchPipeline");
            // Feed the moderation meters (toxicity badge) with the player's own transmission.
            try { VoipEngine.SubmitOutgoingTranscript(transcript); } catch { }

            // Intent classification requires an activated mod.
            if (!NexusDispatch.Cloud.NexusAuth.IsEntitled)
            {
                // The flag is static, so the activation prompt appears at most once per process,
                // even across instances.
                if (Interlocked.Exchange(ref _notActivatedNotified, 1) == 0)
                {
                    Logging.Warning("EltaRen not activated — intent AI disabled. Get a code at eltaren.com (one code unlocks the MDT + Dispatch).", "DispatchPipeline");
                    NotifyActivation();
                }
                return;
            }
            bool peersActive = false;
            // If the peer check throws, it counts as no peer activity.
            try { peersActive = VoipEngine.PeerTalkedRecently(10d); } catch { }   // another unit talked within the last 10 s
            // The local fast path is tried first. The network classifier runs only when the fast
            // path returns null.
            IntentResult intent = IntentFastPath.TryClassify(transcript, peersActive, ConfigHandler.Callsign, _validActions);
            if (intent != null)
            {
                Logging.Info("Intent resolved locally (fast-path, no LLM call): \"" + transcript + "\" -> " + string.Join(", ", intent.ValidActions), "DispatchPipeline");
            }
            else
            {
                intent = await _intent.ClassifyAsync(transcript, _actionNames, cts.Token, peersActive).ConfigureAwait(false);
            }
            if (intent == null) { Notify("~r~Dispatch unreachable."); return; }

            var actions = intent.ValidActions.ToList();
            Logging.Info($"Intent: [{string.Join(", ", actions)}] (conf={intent.Confidence:0.00}) reason: {intent.Reason}", "DispatchPipeline");

            // Unit-to-unit chatter (a duty member addressing another responder, not dispatch) is a
            // classified action — recognize it BEFORE the generic unrecognized fallback, so it's ignored
            // deliberately rather than lumped in with anything else the model couldn't place.
            if (actions.Count == 1 && string.Equals(actions[0], "unit_chatter", StringComparison.OrdinalIgnoreCase)
                && intent.Confidence >= ConfigHandler.IntentConfidenceThreshold)
            {
                Logging.Info("Ignoring unit-to-unit chatter (not addressed to dispatch): \"" + transcript + "\"", "DispatchPipeline");
                return;
            }

            bool lowConfidence = intent.Confidence < ConfigHandler.IntentConfidenceThreshold;

            // Optional cleanup for chatter with no real action while other units are talking.
            // See SilenceDispatchDuringChatter.
            if (ConfigHandler.SilenceDispatchDuringChatter && ShouldSilenceForChatter(peersActive, actions, intent.IsNone, lowConfidence, intent.Note, transcript))
            {
                Logging.Info("Silencing unit-to-unit chatter during live VoIP conversation (model said " + (actions.Count > 0 ? "'" + string.Join(",", actions) + "'" : "none") + "): \"" + transcript + "\"", "DispatchPipeline");
                return;
            }

            // Reject any action name we don't recognize (keeps unknown/hallucinated actions off the pipeline)
            var rejected = actions.Where(a => !_validActions.Contains(a)).ToList();
            if (rejected.Count > 0)
            {
                Logging.Warning("Ignoring unknown action(s): " + string.Join(", ", rejected), "DispatchPipeline");
                actions = actions.Where(a => _validActions.Contains(a)).ToList();
            }

            // An intent that is none, low in confidence, or empty after filtering never fires
            // anything. The player is asked to repeat.
            if (intent.IsNone || lowConfidence || actions.Count == 0)
            {
                Notify("Didn't catch that, " + ConfigHandler.Callsign + ".");
                return; // nothing actionable — press to talk again and repeat yourself
            }

            // Record the model's note in the dispatch panel and, when Callout Interface is present, on the callout.
            if (!string.IsNullOrWhiteSpace(intent.Note))
            {
                // The note is recorded even when posting it to the callout fails afterwards.
                DispatchNoteTracker.RecordNote(intent.Note);
                if (CalloutInterfaceBridge.IsAvailable)
                {
                    try
                    {
                        string note = FormatCalloutNote(intent.Note!);
                        CalloutInterfaceBridge.TryAppendNote(note);
                        Logging.Debug("CI note posted: " + note, "DispatchPipeline");
                    }
                    catch (Exception e) { Logging.Warning("CI note post failed: " + e.Message, "DispatchPipeline"); }
                }
            }
            else
            {
                Logging.Debug("Intent model returned no note — transmission not logged to dispatch panel", "DispatchPipeline");
            }

            // Keep the latest transcript, then fold a spoken backup code into the action list.
            BackupCodeHandler.LastTranscript = transcript;
            // The backup-code step can change the action list, so the static length and the firing
            // loop use the list it returns.
            actions = BackupCodeHandler.Process(actions, transcript);

            // Transmitting reads as static on the player's radio — scaled across the whole fire sequence.
            if (ConfigHandler.EnableRadio)
            {
                // Static length covers every action plus the gaps between them. For 3 actions with
                // a 2 s delay: 3×2700 + 2×2000 = 12100 ms.
                SignalStaticPlayer.BeginStatic(actions.Count * 2700 + Math.Max(0, actions.Count - 1) * (ConfigHandler.MultiActionDelaySeconds * 1000), sig.Strength);
            }

            for (int i = 0; i < actions.Count; i++)
            {
                // The delay shares the pipeline token. Cancelling it throws, so the remaining
                // actions are not fired and the outer catch logs the crash.
                if (i > 0) await Task.Delay(ConfigHandler.MultiActionDelaySeconds * 1000, cts.Token).ConfigureAwait(false);
                Logging.Info("Firing action: " + actions[i], "DispatchPipeline");
                Events.FireActionEvent(actions[i]);
            }
        }

        /// <summary>
        /// Subtitles must be shown from a GameFiber, because this method is called from a
        /// thread-pool task.
        /// </summary>
        private static void Notify(string msg)
        {
            // Shown as an in-game subtitle from a GameFiber.
            Rage.GameFiber.StartNew(() => { Rage.Game.DisplaySubtitle(msg, 3000); }, "nexusdispatch-notify");
        }

        // Matches transcripts that address the dispatcher by name/role — e.g. "unit 42 to dispatch",
        // "dispatcher this is...", "dispatch can you...".
        // "control" is deliberately narrower than "dispatch": phrases like "out of our control" or
        // "control the radio" must NOT match. Only directed uses count: "... to control", "hey control …".
        private static readonly System.Text.RegularExpressions.Regex _addressesDispatch =
            new System.Text.RegularExpressions.Regex(@"\b(dispatch|dispatcher)\b|(?:^|\bhey\s+|\bto\s+)control\b(?!\s+(?:of|over|the))",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        private static bool AddressesDispatch(string? transcript)
        {
            // A null or empty transcript never counts as addressing dispatch.
            return !string.IsNullOrEmpty(transcript) && _addressesDispatch.IsMatch(transcript);
        }

        /// <summary>
        /// Optional (<see cref="ConfigHandler.SilenceDispatchDuringChatter"/>): swallow routine unit-to-unit chatter while other units are talking.
        /// </summary>
        private static bool ShouldSilenceForChatter(bool peersActive, List<string> validActions, bool isNone, bool lowConfidence, string? note, string? transcript)
        {
            // Silencing only applies while another unit talked within the last 10 s.
            if (!peersActive) return false; // nothing going on
            // A low-confidence result is never silenced; it gets the "didn't catch that" prompt
            // instead.
            if (lowConfidence) return false;
            // A transcript that names dispatch or control is always worked, even in the middle of
            // chatter.
            if (AddressesDispatch(transcript)) return false; // actually called the dispatcher — real dispatch work

            // Only silence when the action is nothing BUT routine back-and-forth — no note and nothing else.
            // This way a real call-up that happens to land mid-conversation still gets worked.
            if (!string.IsNullOrWhiteSpace(note)) return false;   // a noted transmission is never silenced
            // A noteless "none" or empty action list is swallowed quietly while peers are talking.
            if (isNone || validActions == null || validActions.Count == 0) return true;  // noteless "none" → swallow
            // Otherwise silence only if every action is advise or unit_chatter. Any other action
            // keeps the call.
            return validActions.All(a =>
                string.Equals(a, "advise", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(a, "unit_chatter", StringComparison.OrdinalIgnoreCase));
        }

        private static int _notActivatedNotified;   // one-time prompt when the voice path is used but the mod isn't activated

        /// <summary>One-time prompt (once per session) when the player's first dispatch request arrives but the
        /// mod isn't activated — otherwise the intent AI silently fails.</summary>
        private static void NotifyActivation()
        {
            Rage.GameFiber.StartNew(() =>
            {
                try
                {
                    Rage.Game.DisplayNotification("3dtextures", "mpgroundlogo_cops", "NexusDispatch", "~y~Not activated",
                                                  "EltaRen not activated — get your code at~n~~b~eltaren.com~s~~n~(one code unlocks the MDT + Dispatch).~n~Then run ~y~NexusActivate <code>~s~ in the RPH console.");
                }
                catch { }
            }, "nexusdispatch-activate-notify");
        }

        // ---- Callout note formatting ----

        private static string FormatCalloutNote(string transcript)
        {
            // Produces a note such as "(stamp) Officer: text", falling back to "Officer" when no
            // callsign is set.
            string stamp = Util.GameClock.Stamp;
            string who = string.IsNullOrWhiteSpace(ConfigHandler.Callsign) ? "Officer" : ConfigHandler.Callsign;
            return "(" + stamp + ") " + who + ": " + transcript.Trim();
        }

        // Transcripts that are empty or the junk Whisper commonly hears from PTT noise/silence.
        private static readonly HashSet<string> WhisperHallucinations = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "", ".", "..", "...", "you", "thank you", "thanks for watching", "thanks for watching!", "thank you for watching", "bye", "bye.",
        };

        // Single mundane actions that aren't considered noteworthy.
        private static readonly HashSet<string> NonNoteworthyActions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "accept", "preface", "copy", "yes", "no", "radiocheck", "cancel_checks",
        };
    }
}
