using System;
using System.IO;
using System.Reflection;
using Rage;
using LSPD_First_Response.Mod.API;
using NexusDispatch.GrammarStuff;
using NexusDispatch.Handlers;
using NexusDispatch.Signal;
using NexusDispatch.Staging;
using NexusDispatch.UI;
using NexusDispatch.UI.Cursor;
using NexusDispatch.UI.Radio;
using NexusDispatch.Util;
using NexusDispatch.Cloud;
using NexusDispatch.Voip;

namespace NexusDispatch {
    /// <summary>
    /// Owns startup and shutdown order of every radio subsystem; Start and Stop are guarded by
    /// isRunning so repeated calls are no-ops.
    /// </summary>
    internal class NexusDispatchCore {
        #region Fields
        private bool isRunning = false;

        private readonly ActionHandler _actionHandler;

        private readonly Callsign _callsign;

        private readonly DispatchHandler _dispatchHandler;

        private readonly SpeechHandler _speechHandler;
        #endregion Fields

        #region Methods
        /// <summary>Loud warning if more than one copy of RAGENativeUI.dll is present.</summary>
        /// <remarks>Two copies (GTA root + plugins\LSPDFR) make the library load twice, which hangs the game when a menu scrolls.
        /// Detect it and tell the user to delete the plugins\LSPDFR copy.</remarks>
        private static void WarnIfDuplicateRageNativeUI() {
            // The check only warns, so any file system error is logged at debug level and startup
            // continues.
            try {
                string gtaRoot     = AppDomain.CurrentDomain.BaseDirectory;
                string copyGtaRoot = Path.Combine(gtaRoot, "RAGENativeUI.dll");
                string copyPlugins = Path.Combine(gtaRoot, "plugins", "LSPDFR", "RAGENativeUI.dll");
                if (File.Exists(copyGtaRoot) && File.Exists(copyPlugins)) {
                    Logging.Error("DUPLICATE RAGENativeUI.dll detected: one at the GTA root AND one in plugins\\LSPDFR. This loads RNUI twice and HARD-HANGS the game when any menu scrolls. DELETE plugins\\LSPDFR\\RAGENativeUI.dll (keep the GTA-root copy).");
                    Game.DisplayNotification("new_editor", "warningtriangle", "NexusDispatch", "~r~Duplicate RAGENativeUI.dll!", "~w~Delete ~y~plugins\\LSPDFR\\RAGENativeUI.dll~w~ (keep the GTA-root copy) or the game will ~r~freeze~w~ when menus scroll.");
                }
            }
            catch (Exception dupEx) {
                Logging.Debug("duplicate-RNUI check threw: " + dupEx.Message);
            }
        }

        public NexusDispatchCore() {
            _actionHandler   = new ActionHandler();
            _callsign        = new Callsign();
            _dispatchHandler = new DispatchHandler(_actionHandler);
            _speechHandler   = new SpeechHandler(_actionHandler, _callsign);
        }

        internal void Start() {
            if (!isRunning) {
                Logging.Info("starting...");

                // If external plugins fail to start, Start returns before isRunning is set, so a
                // later duty change retries the whole sequence.
                if (!ExternalPluginHandler.Start()) {
                    return;
                }

                WarnIfDuplicateRageNativeUI();

                // Config must load before NexusAuth, the callsign and the handlers, which read
                // ConfigHandler values.
                ConfigHandler.Initialize();
                NexusAuth.Start();

                VerifyScannerAudio();

                // The callsign is loaded before the speech handler starts because the speech
                // handler holds this Callsign instance.
                _callsign.Load(ConfigHandler.Callsign);

                _dispatchHandler.Start();
                _speechHandler.Start();
                MdtStatusWriter.Start();
                StatusHandler.Start();
                ControlHandler.Start();
                PlayerStatusUI.Start();
                RadioUI.Start();
                RadioListUI.Start();
                SettingsMenuUI.Start();

                StagingHandler.Start();
                SignalMonitor.Start();
                CursorHandler.Start();

                // Restore radio state from disk before VOIP starts so the
                // first VOIP join uses the user's last channel/power rather than
                // the fresh-install defaults.
                RadioStateStore.LoadAndApply();

                // VOIP engine starts last so the rest of the radio system
                // is fully wired before the microphone is opened.
                VoipEngine.Start();

                // Save state on every change going forward.
                ChannelHandler.OnChannelChanged += _onChannelChangedForSfx;
                // Handlers are attached after LoadAndApply so restoring state from disk does not
                // trigger a save and a channel-switch sound.
                RadioPower.OnPowerChanged       += _onPowerChangedForSave;

                string mdtAvailableForCalls = Functions.IsPlayerAvailableForCalls() ? "~g~TRUE" : "~r~FALSE";
                string text                 = "~w~Callsign: ~g~" + _callsign.Text + "~n~~w~Available For Calls: " + mdtAvailableForCalls + "~n~~w~Language: " + _speechHandler.Language;
                Game.DisplayNotification("3dtextures", "mpgroundlogo_cops", "NexusDispatch", $"~b~Version {Assembly.GetExecutingAssembly().GetName().Version}", text);

                // First-run nudge: a non-blocking reminder to activate. Skipped once activated.
                if (!NexusAuth.HasToken) {
                    // Runs on its own fiber so the 8 second delay does not block startup; it is
                    // shown once per Start.
                    GameFiber.StartNew(delegate {
                        GameFiber.Sleep(8000);
                        Game.DisplayNotification("3dtextures", "mpgroundlogo_cops", "NexusDispatch", "~y~Activate AI Dispatch", "Link your ~b~Patreon~s~ to Discord, get a code at ~b~dispatch-codes.example~s~,~n~then press ~g~" + ConfigHandler.SettingsKeyHint() + "~s~ and open ~y~Activation~s~.");
                    }, "nexusdispatch-activation-nudge");
                }
            }
            // Also reached when Start was already running, leaving the flag unchanged.
            isRunning = true;
        }

        internal void Stop() {
            if (isRunning) {
                Logging.Info("stopping NexusDispatch");

                // Tear down voice first; everything below it is the radio's own cleanup.
                try { VoipEngine.Stop(); } catch { }
                // Saved before the event handlers are removed, so the final state is written even
                // if no change event fires during shutdown.
                RadioStateStore.Save();
                ChannelHandler.OnChannelChanged -= _onChannelChangedForSfx;
                RadioPower.OnPowerChanged       -= _onPowerChangedForSave;
                CursorHandler.Stop();
                SignalMonitor.Stop();
                // SignalStaticPlayer is stopped here even though Start never starts it directly;
                // it may be started by SignalMonitor.
                SignalStaticPlayer.Stop();
                StagingHandler.Stop();
                SettingsMenuUI.Stop();
                RadioListUI.Stop();
                RadioUI.Stop();
                PlayerStatusUI.Stop();
                _dispatchHandler.Stop();
                _speechHandler.Stop();
                ControlHandler.Stop();
                MdtStatusWriter.Stop();
                ExternalPluginHandler.Stop();
            }


            // Reset unconditionally so a Stop after a partial Start leaves the core ready to Start
            // again.
            isRunning = false;
        }

        public bool IsRunning() {
            return isRunning;
        }

        /// <summary>Surface a missing scanner-audio folder so voice responses (which play silently on Grammar's
        /// scanner path when audio isn't installed) don't leave users wondering why dispatch is "mute".</summary>
        private static void VerifyScannerAudio() {
            // Only logs; a missing folder does not block startup.
            string audioPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lspdfr", "audio", "scanner", "GrammarPolice Audio");
            if (Directory.Exists(audioPath)) {
                Logging.Info("Scanner audio folder present: " + audioPath);
            }
            else {
                Logging.Warning("Scanner audio folder NOT found at: " + audioPath + " - dispatch voice responses will be silent. Reinstall GrammarPolice's audio bundle to fix.");
            }
        }

        /// <summary>Play the channel-switch sound and save the radio state on every channel change.</summary>
        private static readonly Action<DispatchChannel> _onChannelChangedForSfx = new Action<DispatchChannel>((_) => {
            // Shared static delegate so the same instance can be detached in Stop; a new lambda
            // there would not unsubscribe.
            SoundHandler.PlayChannelSwitched();
            RadioStateStore.Save();
        });

        /// <summary>Save the radio state on power transitions.</summary>
        private static readonly Action<bool> _onPowerChangedForSave = new Action<bool>((_) => RadioStateStore.Save());

        #endregion Methods
    }
}
