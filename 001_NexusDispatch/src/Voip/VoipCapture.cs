using System;
using NAudio.Wave;
using NexusDispatch.Signal;
using NexusDispatch.Util;

namespace NexusDispatch.Voip {

    /// <summary>
    /// Captures 20-ms mono 16 kHz PCM from the configured microphone, runs the
    /// radio FX chain on it, encodes to Opus, and hands the packet and its
    /// signal-level byte to the caller's callback.
    /// </summary>
    /// <remarks>
    /// Opens a <see cref="NAudio.Wave.WaveInEvent"/> on the device whose name
    /// matches <c>preferredDeviceName</c>; if no match exists we fall through
    /// to device 0. Failures in <see cref="Start"/> are logged and capture stays off.
    /// </remarks>
    internal sealed class VoipCapture : IDisposable {

        /// <summary>
        /// One Opus frame, matching the encoder's 320-sample input.
        /// </summary>
        private const int FrameBytes = 320 * sizeof(short);   // 320 samples × 16-bit mono = 640 B

        private readonly Action<byte[], byte> _onFrame;
        private readonly OpusEncoderWrap      _enc       = new OpusEncoderWrap();
        private readonly RadioProcessor       _processor = new RadioProcessor(16_000);
        private readonly byte[]               _accum     = new byte[FrameBytes];
        private int                           _accumLen;
        private WaveInEvent                   _waveIn;
        private volatile bool                 _running;

        public VoipCapture(Action<byte[], byte> onFrame) { _onFrame = onFrame; }

        public void Start(string preferredDeviceName) {
            if (_running) return;
            try {
                _waveIn = new WaveInEvent {
                    DeviceNumber       = ResolveDevice(preferredDeviceName),
                    WaveFormat         = new WaveFormat(16_000, 16, 1),
                    BufferMilliseconds = 20,
                    NumberOfBuffers    = 3,
                };
                _accumLen = 0;
                // Handler attached before StartRecording so the first buffer is not missed.
                _waveIn.DataAvailable += OnData;
                _waveIn.StartRecording();
                // Set only after recording starts, so a failed Start leaves capture off and Start
                // can be retried.
                _running = true;
            } catch (Exception x) {
                Logging.Warning("VoIP capture start failed: " + x.Message, "VoipCapture");
                Cleanup();
            }
        }

        public void Stop() {
            if (!_running) return;
            // Cleared first so OnData callbacks still in flight return early.
            _running = false;
            try { _waveIn?.StopRecording(); } catch { /* the device may already be gone — Cleanup() handles it */ }
            Cleanup();
        }

        public void Dispose() { Cleanup(); }

        // ----- internals -----

        private void OnData(object sender, WaveInEventArgs e) {
            if (!_running) return;
            try {
                int pos = 0;
                while (pos < e.BytesRecorded) {
                    // Device buffers need not align to 640 bytes; leftovers stay in _accum for the
                    // next callback.
                    int toCopy = Math.Min(FrameBytes - _accumLen, e.BytesRecorded - pos);
                    Buffer.BlockCopy(e.Buffer, pos, _accum, _accumLen, toCopy);
                    _accumLen += toCopy;
                    pos       += toCopy;

                    if (_accumLen < FrameBytes) continue;

                    // A full 20 ms frame is ready - process + encode + hand off.
                    var pcm = new short[320];
                    Buffer.BlockCopy(_accum, 0, pcm, 0, FrameBytes);
                    _accumLen = 0;

                    float sq = SignalQuality01();
                    _processor.Process(pcm, sq);
                    var    encoded   = _enc.Encode(pcm);
                    // Strength is quantised to a byte, rounded: 0.5 becomes 128.
                    _onFrame?.Invoke(encoded, (byte)(sq * 255f + 0.5f));
                }
            } catch (Exception x) {
                Logging.Debug("VoIP capture frame failed: " + x.Message, "VoipCapture");
            }
        }

        private void Cleanup() {
            // Detaches before Dispose so a late callback does not run against a disposed device.
            try { if (_waveIn != null) _waveIn.DataAvailable -= OnData; } catch { /* idempotent detach */ }
            try { _waveIn?.Dispose(); }                                   catch { /* safe to double-dispose */ }
            _waveIn   = null;
            _accumLen = 0;
        }

        /// <summary>0..1 signal level stamped into every outgoing voice packet.</summary>
        private static float SignalQuality01() {
            try {
                float raw = SignalMonitor.Latest.Strength;
                return raw < 0f ? 0f : (raw > 1f ? 1f : raw);
            } catch { return 1f; }   // a failed signal read must never break the mic chain
        }

        /// <summary>
        /// Find a capture device whose name contains <paramref name="name"/>;
        /// return device 0 if not found or <paramref name="name"/> is empty.
        /// </summary>
        private static int ResolveDevice(string name) {
            try {
                int n = WaveInEvent.DeviceCount;
                // Empty name or no devices selects device 0 without enumeration.
                if (n == 0 || string.IsNullOrWhiteSpace(name)) return 0;
                for (int i = 0; i < n; i++) {
                    var cap = WaveInEvent.GetCapabilities(i);
                    // Substring, case-insensitive match; the first matching device wins.
                    if (cap.ProductName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) return i;
                }
            } catch { /* enumeration failure → fall through to device 0 */ }
            return 0;
        }
    }
}
