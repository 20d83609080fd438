using System;
using System.Collections.Generic;
using System.Windows.Forms;
using NexusDispatch.API;
using NexusDispatch.Handlers;
using NexusDispatch.Util;
using NexusDispatch.Voip;
using NexusDispatch.UI.Radio;
using Rage;

namespace NexusDispatch.Audio
{
    /// <summary>
    /// Polls for the configured Push-to-Talk bindings on a dedicated GameFiber and drives
    /// MicCapture start/stop. On press: VoIP engine is told the player is talking, the radio
    /// animation starts, and mic capture starts. On release: VoIP stops sending, the
    /// animation stops, and the capture is finalised into WAV bytes handed to
    /// <see cref="_onCaptured"/>.
    ///
    /// Input is sampled on the game-simulation thread via `GameThread.Post`; the listener
    /// fiber only reads the sampled snapshot.
    /// </summary>
    internal sealed class PttListener
    {
        /// <summary>
        /// Invoked with the finished WAV bytes of a dispatch press; called without a null check, so
        /// the constructor's onCaptured must not be null.
        /// </summary>
        private readonly Action<byte[]> _onCaptured;
        /// <summary>
        /// Optional; only invoked when unit-talk moderation was active at press time, and a null
        /// value is skipped.
        /// </summary>
        private readonly Action<byte[]> _onUnitTalkCaptured;

        private GameFiber _fiber;
        private MicCapture _capture;
        /// <summary>
        /// Only one press is tracked at a time; while a mode is active the other bind is ignored
        /// until release.
        /// </summary>
        private PttMode _mode = PttMode.None;
        private bool _unitTalkCapturing = false;
        /// <summary>
        /// Set on press if the push was suppressed because no radio is in play (the radio
        /// was left in the vehicle, or the radio is switched off). While this is set the
        /// matching release is a no-op — no VoIP packets, no mic capture, no dispatch.
        /// </summary>
        private bool _pressSuppressed = false;
        private volatile bool _shouldRun = false;
        /// <summary>
        /// Written on the game thread by SampleInputOnGameThread and read on the listener fiber;
        /// volatile keeps the fiber from reusing a stale value.
        /// </summary>
        private volatile bool _dispatchDownSnapshot;
        private volatile bool _unitTalkDownSnapshot;

        // Raw OS key-state probe, used for the mouse buttons that the managed
        // Rage.Game key API can miss.
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        public PttListener(Action<byte[]> onCaptured, Action<byte[]> onUnitTalkCaptured = null)
        {
            _onCaptured = onCaptured;
            _onUnitTalkCaptured = onUnitTalkCaptured;
        }

        public void Start()
        {
            // A second Start while running is ignored, so only one loop fiber exists.
            if (_shouldRun) return;
            _shouldRun = true;
            _fiber = GameFiber.StartNew(() => RunLoop(), "nexusdispatch-ptt-loop");
            Logging.Info("PttListener started — binding: " + DescribeBindings(), "PttListener");
        }

        private static string DescribeBindings()
        {
            var parts = new System.Collections.Generic.List<string>();
            if (ConfigHandler.DispatchKey != Keys.None)
                parts.Add("key " + ConfigHandler.DispatchKey.ToString());
            if (ConfigHandler.DispatchPrimaryButton != ControllerButtons.None)
            {
                if (ConfigHandler.DispatchSecondaryButton != ControllerButtons.None)
                    parts.Add("controller " + ConfigHandler.DispatchSecondaryButton.ToString() +
                              "+" + ConfigHandler.DispatchPrimaryButton.ToString());
                else
                    parts.Add("controller " + ConfigHandler.DispatchPrimaryButton.ToString());
            }
            // With neither a key nor a controller button, the log shows how to bind one instead of
            // an empty list.
            var dispatch = parts.Count == 0
                ? "(NONE — no PTT key or controller button configured; set DispatchKey or DispatchPrimaryButton)"
                : string.Join(" OR ", parts);

            var unit = new System.Collections.Generic.List<string>();
            if (ConfigHandler.UnitTalkKey != Keys.None)
                unit.Add("key " + ConfigHandler.UnitTalkKey.ToString());
            if (ConfigHandler.UnitTalkButton != ControllerButtons.None)
                unit.Add("controller " + ConfigHandler.UnitTalkButton.ToString());
            var unitTalk = unit.Count == 0 ? "(unbound)" : string.Join(" OR ", unit);

            return "dispatch=" + dispatch + " ; unit-talk=" + unitTalk;
        }

        public void Stop()
        {
            // Clearing this ends RunLoop after its current sleep; the fiber is not aborted.
            _shouldRun = false;
            // Stop and discard any in-flight capture; the audio is not handed on at shutdown.
            if (_capture != null) { try { _capture.StopAndGetWav(); } catch { } _capture = null; }
            _mode = PttMode.None;
            _unitTalkCapturing = false;
            _pressSuppressed = false;
            // Reset here as well, since a press that is still held never reaches EndCapture.
            SpeechHandler.IsListening = false;
            Logging.Info("PttListener stopped", "PttListener");
        }

        private void RunLoop()
        {
            // Each pass posts a sample and then runs Tick, so Tick may see the previous pass's
            // snapshot; a press or release is picked up one pass later, roughly 30 ms.
            while (_shouldRun)
            {
                // Sample input and refresh the cached game state on the game-simulation thread.
                GameThread.Post(() =>
                {
                    NexusDispatch.Util.GameClock.RefreshFromGameThread();
                    NexusDispatch.Audio.RxMonitor.RefreshFromGameThread();
                    SampleInputOnGameThread();
                });

                // A throw from a handler is logged and the loop keeps going, so one bad press does
                // not end push-to-talk for the session.
                try
                {
                    Tick(); // managed CPU only; no game API touched
                }
                catch (Exception ex)
                {
                    Logging.Error("PttListener tick threw: " + ex.Message, "PttListener", ex);
                }

                // Polling interval; a tap shorter than this can be missed entirely.
                GameFiber.Sleep(30);
            }
        }

        private void Tick()
        {
            bool keyboardConfigured = ConfigHandler.DispatchKey != Keys.None
                || ConfigHandler.UnitTalkKey != Keys.None;
            bool controllerConfigured = ConfigHandler.DispatchPrimaryButton != ControllerButtons.None
                || ConfigHandler.UnitTalkButton != ControllerButtons.None;

            // With nothing bound the listener stays idle and the snapshots stay false.
            if (!keyboardConfigured && !controllerConfigured)
                return;

            bool dispatchDown = _dispatchDownSnapshot;
            bool unitTalkDown = _unitTalkDownSnapshot;

            if (_mode == PttMode.None)
            {
                // Dispatch takes precedence if both binds are held on the same tick.
                if (dispatchDown) BeginPress(PttMode.Dispatch);
                else if (unitTalkDown) BeginPress(PttMode.UnitTalk);
            }
            else
            {
                // Release is judged only on the bind that started the press; holding the other
                // bind does not keep it open.
                bool stillDown = (_mode == PttMode.Dispatch) ? dispatchDown : unitTalkDown;
                if (!stillDown) EndPress();
            }
        }

        private void SampleInputOnGameThread()
        {
            // Sample keyboard and controller-button state on the simulation thread.
            bool keyboardConfigured = ConfigHandler.DispatchKey != Keys.None
                || ConfigHandler.UnitTalkKey != Keys.None;
            bool controllerConfigured = ConfigHandler.DispatchPrimaryButton != ControllerButtons.None
                || ConfigHandler.UnitTalkButton != ControllerButtons.None;

            if (!keyboardConfigured && !controllerConfigured)
            {
                _dispatchDownSnapshot = false;
                _unitTalkDownSnapshot = false;
                return;
            }

            // Each bind checks BOTH its keyboard key and its controller button(s).
            _dispatchDownSnapshot = IsBindDown(ConfigHandler.DispatchKey,
                ConfigHandler.DispatchPrimaryButton, ConfigHandler.DispatchSecondaryButton);
            // Unit-talk binds a single controller button, so no secondary button is passed.
            _unitTalkDownSnapshot = IsBindDown(ConfigHandler.UnitTalkKey,
                ConfigHandler.UnitTalkButton, ControllerButtons.None);
        }

        /// <summary>True when either the configured keyboard key or the configured controller
        /// button(s) are physically held — same hold-to-press semantics as the controller
        /// path, so a keyboard push-to-talk behaves identically (press, hold, release).</summary>
        private static bool IsBindDown(Keys key, ControllerButtons primary, ControllerButtons secondary)
        {
            bool keyDown = key != Keys.None && IsKeyHeld(key);
            bool ctrlDown = false;
            if (primary != ControllerButtons.None)
            {
                bool p = Game.IsControllerButtonDownRightNow(primary);
                // With a secondary button set, both must be held at once; the primary alone does
                // not count.
                ctrlDown = (secondary != ControllerButtons.None)
                    ? (p && Game.IsControllerButtonDownRightNow(secondary))
                    : p;
            }
            return keyDown || ctrlDown;
        }

        /// <summary>
        /// Raw OS key-state probe for the mouse buttons; every other key stays on
        /// Rage.Game.IsKeyDownRightNow.
        /// </summary>
        private static bool IsKeyHeld(Keys key)
        {
            switch (key)
            {
                case Keys.LButton: case Keys.RButton: case Keys.MButton:
                case Keys.XButton1: case Keys.XButton2:
                    // Bit 0x8000 of GetAsyncKeyState is set while the key is physically down.
                    return (GetAsyncKeyState((int)key) & 0x8000) != 0;
                default:
                    return Game.IsKeyDownRightNow(key);
            }
        }

        private void BeginPress(PttMode mode)
        {
            // The mode is set even for a suppressed press, so Tick still waits for the matching
            // release before another press can begin.
            _mode = mode;

            // When the radio feature is enabled, a push is suppressed if the radio is not
            // with the player or is switched off. Nothing in VoIP / mic / dispatch fires
            // for a suppressed push.
            bool noRadio    = !DockController.IsRadioWithPlayer;
            bool powerOff   = !RadioPower.IsOn;
            // With EnableRadio off, the radio location and power state are never consulted.
            _pressSuppressed = ConfigHandler.EnableRadio && (noRadio || powerOff);
            if (_pressSuppressed)
            {
                // Captured in a local so the posted lambda reads the value from this press.
                bool noRadioMsg = noRadio;
                GameThread.Post(() =>
                {
                    Game.DisplaySubtitle(noRadioMsg
                        ? "~c~You left your radio in the vehicle."
                        : "~c~Your radio is switched off.", 2500);
                });
                return;
            }

            if (mode == PttMode.Dispatch) StartCapture();
            else StartUnitTalk();
        }

        private void EndPress()
        {
            var endingMode = _mode;
            // Cleared first so a release that returns early still leaves the listener ready for
            // the next press.
            _mode = PttMode.None;

            // If the press was suppressed, the release is also a no-op for capture/VoIP purposes.
            if (_pressSuppressed) { _pressSuppressed = false; return; }

            // Keeps recording for HoldToTalkDelay ms after release so the end of the speech is not
            // cut off; this blocks the listener fiber for that time.
            if (ConfigHandler.HoldToTalkDelay > 0)
                GameFiber.Sleep(ConfigHandler.HoldToTalkDelay);

            if (endingMode == PttMode.Dispatch) EndCapture();
            else EndUnitTalk();
        }

        private void StartCapture()
        {
            Logging.Debug("PTT pressed - starting mic capture", "PttListener");
            // Both paths share the same order: VoIP, click, animation, then the mic.
            try { VoipEngine.SetTalking(true); } catch { /* UDP may be down */ }
            PlayPttSfx("push", ConfigHandler.PTTPushSound);
            RadioAnimationHandler.Start();
            SpeechHandler.IsListening = true;

            // Refresh player-target info on the simulation thread.
            GameThread.Post(() =>
            {
                try { TargetHandler.Update(); }
                catch (Exception ex)
                {
                    Logging.Debug("TargetHandler.Update threw: " + ex.Message, "PttListener");
                }
            });

            Events.FireListenChangeEvent(true);

            try
            {
                // If the device cannot open, _capture stays null and the release still plays its
                // click and stops the animation, but hands nothing on.
                _capture = new MicCapture(ConfigHandler.MicDevice, ConfigHandler.MaxRecordingSeconds);
                _capture.Start();
            }
            catch (Exception ex)
            {
                Logging.Error("Could not start mic capture: " + ex.Message, "PttListener", ex);
                _capture = null;
            }
        }

        private void EndCapture()
        {
            Logging.Debug("PTT released - stopping mic capture", "PttListener");
            try { VoipEngine.SetTalking(false); } catch { }
            PlayPttSfx("release", ConfigHandler.PTTReleaseSound);
            RadioAnimationHandler.Stop();
            SpeechHandler.IsListening = false;

            Events.FireListenChangeEvent(false);

            if (_capture == null)
            {
                return;
            }

            byte[] wav = null;
            try
            {
                wav = _capture.StopAndGetWav();
            }
            catch (Exception ex)
            {
                Logging.Error("StopAndGetWav threw: " + ex.Message, "PttListener", ex);
            }
            finally
            {
                _capture = null;
            }

            // Captures under 1024 bytes are dropped; a WAV header alone fills part of that, so a
            // very short tap never reaches dispatch.
            if (wav == null || wav.Length < 1024)
            {
                Logging.Info("Captured audio too short (" + (wav != null ? wav.Length : 0) + " bytes) - ignoring", "PttListener");
                return;
            }

            try
            {
                _onCaptured(wav);
            }
            catch (Exception ex)
            {
                Logging.Error("onCaptured handler threw: " + ex.Message, "PttListener", ex);
            }
        }

        // ---- Unit-talk PTT (open comms with nearby NPC cops) ----

        private void StartUnitTalk()
        {
            Logging.Debug("Unit-talk PTT pressed - VoIP only (no dispatch)", "PttListener");
            try { VoipEngine.SetTalking(true); } catch { }
            PlayPttSfx("push", ConfigHandler.PTTPushSound);
            RadioAnimationHandler.Start();
            // Reset on every press so a flag left over from an earlier press cannot make
            // EndUnitTalk finalise the wrong capture.
            _unitTalkCapturing = false;

            bool moderationOn = false;
            try { moderationOn = VoipEngine.ModerationActive; } catch { }
            // Mic capture for unit talk only happens when VoIP moderation is on; otherwise the
            // speech goes out through VoIP alone.
            if (!moderationOn) return; // nothing to moderate — packets still flow through VoIP

            try
            {
                _capture = new MicCapture(ConfigHandler.MicDevice, ConfigHandler.MaxRecordingSeconds);
                _capture.Start();
                _unitTalkCapturing = true;
            }
            catch (Exception ex)
            {
                Logging.Error("Unit-talk mic capture failed: " + ex.Message, "PttListener", ex);
                _capture = null;
            }
        }

        private void EndUnitTalk()
        {
            Logging.Debug("Unit-talk PTT released", "PttListener");
            try { VoipEngine.SetTalking(false); } catch { }
            PlayPttSfx("release", ConfigHandler.PTTReleaseSound);
            RadioAnimationHandler.Stop();

            // Covers both the unmoderated press and a failed capture start; either way nothing is
            // handed on.
            if (_capture == null || !_unitTalkCapturing)
            {
                _capture = null;
                _unitTalkCapturing = false;
                return;
            }

            byte[] wav = null;
            try { wav = _capture.StopAndGetWav(); }
            catch (Exception ex) { Logging.Error("Unit-talk StopAndGetWav threw: " + ex.Message, "PttListener", ex); }
            finally { _capture = null; _unitTalkCapturing = false; }

            if (wav == null || wav.Length < 1024) return;
            try { _onUnitTalkCaptured?.Invoke(wav); }
            catch (Exception ex) { Logging.Error("onUnitTalkCaptured handler threw: " + ex.Message, "PttListener", ex); }
        }

        /// <summary>
        /// Plays the PTT click (PTTPushSound / PTTReleaseSound) from the audio folder as
        /// kind_NN.wav. An index of 0 or below disables the click.
        /// </summary>
        private static void PlayPttSfx(string kind, int index)
        {
            if (index <= 0) return;
            // Example: kind "push" with index 3 gives push_03.wav; indexes of 100 and above give
            // three digits.
            string path = System.IO.Path.Combine(ConfigHandler.AudioPath, kind + "_" + index.ToString("00") + ".wav");

            if (!System.IO.File.Exists(path))
            {
                // Log once per unique file so an install missing this bank doesn't flood the
                // log every PTT press.
                lock (_warnedMissingPaths)
                {
                    // HashSet.Add returns false for a path already warned about, so each missing
                    // file is logged once per process.
                    if (_warnedMissingPaths.Add(path))
                        Logging.Warning("PTT sfx not found: " + path + " — confirm the NexusDispatch/audio folder is present in plugins\\LSPDFR\\NexusDispatch\\, or set PTTPushSound=0 / PTTReleaseSound=0 in custom.ini to silence the click.", "PttListener");
                }
                return;
            }

            // Playback runs on a ThreadPool worker so engine probing never blocks the caller.
            System.Threading.ThreadPool.QueueUserWorkItem(_ => PlayWithCascade(path));
        }

        /// <summary>
        /// Probes WASAPI, then WaveOut, then SoundPlayer, and caches the first engine that works so
        /// later clicks skip the failing ones.
        /// </summary>
        private static void PlayWithCascade(string path)
        {
            switch (_preferredEngine)
            {
                case 0:
                    if (TryPlayWasapi(path)) return;
                    if (TryPlayWaveOut(path)) return;
                    TryPlaySoundPlayer(path);
                    return;
                case 1:
                    if (TryPlayWaveOut(path)) return;
                    TryPlaySoundPlayer(path);
                    return;
                case 2:
                    TryPlaySoundPlayer(path);
                    return;
                default:
                    if (TryPlayWasapi(path)) { _preferredEngine = 0; return; }
                    if (TryPlayWaveOut(path)) { _preferredEngine = 1; return; }
                    TryPlaySoundPlayer(path);
                    // Set even when SoundPlayer also fails, so later clicks go straight to
                    // SoundPlayer without probing again.
                    _preferredEngine = 2;
                    return;
            }
        }

        private static bool TryPlayWasapi(string path)
        {
            NAudio.Wave.WasapiOut output = null;
            NAudio.Wave.WaveFileReader reader = null;
            try
            {
                reader = new NAudio.Wave.WaveFileReader(path);
                output = new NAudio.Wave.WasapiOut(NAudio.CoreAudioApi.AudioClientShareMode.Shared, 100);
                // The handler disposes the output and reader once playback ends, because the
                // method returns while the click is still playing.
                EventHandler<NAudio.Wave.StoppedEventArgs> handler = null;
                handler = (s, e) =>
                {
                    output.PlaybackStopped -= handler;
                    try { output.Dispose(); } catch { }
                    try { reader.Dispose(); } catch { }
                };
                output.PlaybackStopped += handler;
                output.Init(reader);
                output.Play();
                return true;
            }
            catch (Exception ex)
            {
                Logging.Debug("WASAPI playback unavailable: " + ex.Message, "PttListener");
                // On failure both objects are disposed here, since the stopped handler never runs.
                try { output?.Dispose(); } catch { }
                try { reader?.Dispose(); } catch { }
                return false;
            }
        }

        private static bool TryPlayWaveOut(string path)
        {
            NAudio.Wave.WaveOutEvent output = null;
            NAudio.Wave.WaveFileReader reader = null;
            try
            {
                reader = new NAudio.Wave.WaveFileReader(path);
                output = new NAudio.Wave.WaveOutEvent();
                EventHandler<NAudio.Wave.StoppedEventArgs> handler = null;
                handler = (s, e) =>
                {
                    output.PlaybackStopped -= handler;
                    try { output.Dispose(); } catch { }
                    try { reader.Dispose(); } catch { }
                };
                output.PlaybackStopped += handler;
                output.Init(reader);
                output.Play();
                return true;
            }
            catch (Exception ex)
            {
                Logging.Debug("WaveOut playback unavailable: " + ex.Message, "PttListener");
                try { output?.Dispose(); } catch { }
                try { reader?.Dispose(); } catch { }
                return false;
            }
        }

        private static void TryPlaySoundPlayer(string path)
        {
            try
            {
                // SoundPlayer.Play is asynchronous; disposing the player right after the call does
                // not wait for the sound to finish.
                using (var player = new System.Media.SoundPlayer(path))
                {
                    player.Play();
                }
            }
            catch (Exception ex)
            {
                Logging.Warning("PTT sfx playback failed (all engines): " + ex.Message + " (path: " + path + ")", "PttListener");
            }
        }

        /// <summary>
        /// Shared across threads because clicks play on ThreadPool workers; access goes through a
        /// lock.
        /// </summary>
        private static readonly HashSet<string> _warnedMissingPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Cached index of which playback engine succeeded on the first probe.
        /// Per-process — the chosen engine is then tried first on every subsequent PTT.
        /// -1 = unprobed.
        /// </summary>
        private static int _preferredEngine = -1;

        private enum PttMode
        {
            None,
            Dispatch,
            UnitTalk
        }
    }
}
