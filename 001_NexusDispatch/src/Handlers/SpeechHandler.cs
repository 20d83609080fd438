/*
 * Starts and stops the voice dispatch chain. Start checks configuration, builds a pipeline from
 * the action catalog's names, and creates a push-to-talk listener whose two capture callbacks feed
 * that pipeline. It also records a status label that the radio check notification displays. Every
 * early exit in Start still marks the handler as running, so Stop always removes the radio check
 * subscription. Stop tears down the listener and pipeline and resets the running and listening
 * flags.
 */
using System;
using NexusDispatch.Audio;
using NexusDispatch.AI;
using NexusDispatch.GrammarStuff;
using NexusDispatch.Util;

namespace NexusDispatch.Handlers
{
    internal class SpeechHandler
    {
        public static bool IsListening { get; internal set; } = false;

        /// <summary>
        /// Read through a static reference that each constructor overwrites, so it reflects the
        /// callsign of the most recently created instance; with no callsign it returns an empty
        /// array.
        /// </summary>
        public static string[] CallsignAudio
        {
            get { return _callsignRef?.Audio ?? Array.Empty<string>(); }
        }

        /// <summary>
        /// Status text shown in the radio check; each outcome of Start replaces this default with
        /// its own label.
        /// </summary>
        public string Language { get; private set; } = "~r~UNKNOWN";

        private readonly ActionHandler _actionHandler;
        private readonly Callsign _callsign;
        private DispatchPipeline _pipeline;
        private PttListener _ptt;
        private bool _isRunning;
        private static Callsign _callsignRef;

        public SpeechHandler(ActionHandler actionHandler, Callsign callsign)
        {
            _actionHandler = actionHandler;
            _callsign = callsign;
            _callsignRef = callsign;
        }

        internal void Start()
        {
            if (_isRunning)
            {
                return;
            }

            Logging.Info("starting...", nameof(SpeechHandler));

            // Subscribed before the configuration checks so the radio check still answers when
            // recognition is disabled or misconfigured.
            API.Events.OnRadioCheck += OnRadioCheck;

            if (!ConfigHandler.EnableSpeechRecognition)
            {
                Language = "~o~Disabled";
                Logging.Info("speech recognition disabled in config", nameof(SpeechHandler));
                _isRunning = true;
                return;
            }

            string key = ConfigHandler.WhisperApiKey;
            // A blank key, or one containing the text PASTE in any letter case, counts as not
            // configured.
            if (string.IsNullOrWhiteSpace(key) || key.IndexOf("PASTE", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Language = "~r~NO WHISPER KEY";
                Logging.Warning("Whisper API key is not configured - get a free Groq key", nameof(SpeechHandler));

                // The notification runs on its own fiber after a 5000 ms sleep, so Start returns
                // without waiting.
                Rage.GameFiber.StartNew(() =>
                {
                    Rage.GameFiber.Sleep(5000);
                    Rage.Game.DisplayNotification(
                        "3dtextures",
                        "mpgroundlogo_cops",
                        "NexusDispatch",
                        "~r~Whisper key needed",
                        "Get a FREE Groq key at~n~~b~console.groq.com/keys~s~~n~and paste it into~n~~b~plugins/LSPDFR/NexusDispatch/custom.ini~s~~n~under ~y~[OpenAI] WhisperApiKey=~s~, then restart.");
                }, "nexusdispatch-nokey-notify");

                _isRunning = true;
                return;
            }

            ApiKeyDiagnostics.PreflightCheck();

            var actionNames = new System.Collections.Generic.List<string>(_actionHandler.Actions().Keys);
            if (actionNames.Count == 0)
            {
                Language = "~r~NO ACTIONS";
                Logging.Error("Action catalog is empty - cannot classify intent", nameof(SpeechHandler));
                _isRunning = true;
                return;
            }

            try
            {
                // The pipeline is started before the listener, so each capture the listener hands
                // to the pipeline reaches one that is already running.
                _pipeline = new DispatchPipeline(actionNames);
                _ptt = new PttListener(
                    wav => _pipeline.OnPttCaptured(wav), 
                    wav => _pipeline.OnUnitTalkCaptured(wav)
                );

                _pipeline.Start();
                _ptt.Start();

                Language = "~g~OpenAI " + ConfigHandler.WhisperModel;
                Logging.Info($"loaded {actionNames.Count} actions; ready on key {ConfigHandler.DispatchKey}", nameof(SpeechHandler));
            }
            catch (Exception ex)
            {
                // On failure the label shows the error but the handler is still marked running, so
                // Stop later disposes whatever was created before the exception.
                Language = "~r~ERROR";
                Logging.Error("could not start NexusDispatch pipeline: " + ex.Message, nameof(SpeechHandler), ex);
            }

            _isRunning = true;
        }

        internal void Stop()
        {
            if (!_isRunning)
            {
                return;
            }

            Logging.Info("stopping...", nameof(SpeechHandler));
            API.Events.OnRadioCheck -= OnRadioCheck;

            // The listener is stopped before the pipeline is disposed, since its callbacks feed
            // the pipeline; each step swallows its own exception so the other still runs.
            try
            {
                _ptt?.Stop();
            }
            catch
            {
            }

            try
            {
                _pipeline?.Dispose();
            }
            catch
            {
            }

            _ptt = null;
            _pipeline = null;
            _isRunning = false;
            IsListening = false;
        }

        private void OnRadioCheck()
        {
            Rage.Game.DisplayNotification(
                "3dtextures",
                "mpgroundlogo_cops",
                "Dispatch",
                "~b~Radio Check",
                "Engine: " + Language + "~n~Callsign: ~g~" + ConfigHandler.Callsign);
        }
    }
}
