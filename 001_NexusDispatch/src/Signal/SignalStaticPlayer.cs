using System;
using System.Threading;
using System.Threading.Tasks;
using NexusDispatch.Handlers;
using NexusDispatch.Util;
using NAudio.Dsp;
using NAudio.Wave;

// NexusDispatch - ambient radio static generator for SIGNAL.
//
// Plays a low-volume burst of band-limited white noise while the player's
// signal is weak. Nothing plays at a strength of 0.65 or above. Each run fades
// in and out, ends after its duration, and is cut short by Stop() or by a new
// run.
namespace NexusDispatch.Signal
{
    internal static class SignalStaticPlayer
    {
        private static readonly object _lock = new object();
        private static IWavePlayer _currentOutput;
        private static CancellationTokenSource _currentCts;

        // -------------------------------------------------------------------
        // Ambience noise generator
        // -------------------------------------------------------------------

        /// <summary>
        /// Generative radio-static source: a 44.1kHz mono white-noise source that
        /// is band-shaped to a 1.2-3.5kHz window (the classic "old radio" band),
        /// with an envelope that fades in at the start and out at the end of the
        /// playback.
        ///
        /// Volume rises as signal strength drops and is capped at 0.05 before
        /// the user's volume is applied.
        /// </summary>
        private sealed class AmbienceProvider : IWaveProvider
        {
            public const int SAMPLE_RATE = 44100;
            /// <summary>
            /// 8820 / 44100 = 0.2 s.
            /// </summary>
            private const int FADE_IN_SAMPLES = 8820;   // ~200ms
            /// <summary>
            /// 17640 / 44100 = 0.4 s.
            /// </summary>
            private const int FADE_OUT_SAMPLES = 17640; // ~400ms

            private readonly System.Random _rng;
            private readonly float _strength;
            private readonly int _totalSamples;
            private readonly float _userVol;
            private readonly BiQuadFilter _hpf;
            private readonly BiQuadFilter _lpf;
            private int _elapsed;

            /// <summary>
            /// 16-bit mono, so every sample takes 2 bytes in the Read buffer.
            /// </summary>
            public WaveFormat WaveFormat { get; } = new WaveFormat(SAMPLE_RATE, 16, 1); // mono

            public AmbienceProvider(float strength, int totalSamples, float userVol)
            {
                _rng = new System.Random();
                _strength = strength;
                _totalSamples = totalSamples;
                _userVol = userVol;
                _hpf = BiQuadFilter.HighPassFilter(SAMPLE_RATE, 1200f, 0.707f);
                _lpf = BiQuadFilter.LowPassFilter(SAMPLE_RATE, 3500f, 0.707f);
            }

            public int Read(byte[] buffer, int offset, int count)
            {
                // Loudness is quadratic in how far strength is below 0.65. Strength 0.35 gives
                // 0.3² × 0.12 = 0.0108; strength 0 gives 0.65² × 0.12 ≈ 0.0507, capped to 0.05.
                float thrPresence = 0.65f - _strength;
                if (thrPresence < 0f) thrPresence = 0f;

                float staticVol = 0.12f * thrPresence * thrPresence;
                if (staticVol > 0.05f) staticVol = 0.05f;

                // An odd byte count leaves the last byte unwritten; the return value reports only
                // the bytes written.
                int samples = count / 2;
                int writeIdx = 0;
                for (int i = 0; i < samples; i++)
                {
                    float envelope = 1f;
                    // Fade-in takes priority over fade-out, so a run shorter than the fade-in
                    // never fades out.
                    if (_elapsed < FADE_IN_SAMPLES)
                    {
                        envelope = (float)_elapsed / FADE_IN_SAMPLES;
                    }
                    else if (_totalSamples > 0)
                    {
                        int remaining = _totalSamples - _elapsed;
                        if (remaining < FADE_OUT_SAMPLES)
                        {
                            // Past the end the envelope stays at 0, so the provider keeps
                            // returning silent full buffers rather than ending the stream.
                            if (remaining < 0) remaining = 0;
                            envelope = (float)remaining / FADE_OUT_SAMPLES;
                        }
                    }

                    float raw = (float)(_rng.NextDouble() * 2.0 - 1.0);
                    // A 1.2 kHz high-pass then a 3.5 kHz low-pass. The filters keep state, so a
                    // provider must not be shared between runs.
                    float shaped = _lpf.Transform(_hpf.Transform(raw));
                    float sample = shaped * staticVol * envelope * _userVol;

                    if (sample > 1f) sample = 1f;
                    if (sample < -1f) sample = -1f;

                    // Little-endian 16-bit PCM: low byte first, then high byte.
                    short s = (short)(sample * short.MaxValue);
                    buffer[offset + writeIdx] = (byte)(s & 0xFF);
                    buffer[offset + writeIdx + 1] = (byte)((s >> 8) & 0xFF);
                    writeIdx += 2;

                    _elapsed++;
                }
                return writeIdx;
            }
        }

        // -------------------------------------------------------------------
        // Public API
        // -------------------------------------------------------------------

        /// <param name="durationMs">How long the static should be audible.</param>
        /// <param name="strength">Signal strength; lower = louder static, 0.65 or above = none.</param>
        public static void BeginStatic(int durationMs, float strength)
        {
            // Matches the 0.65 threshold in AmbienceProvider; at or above it the volume would be
            // zero, so no device is opened.
            if (strength >= 0.65f) return;
            if (durationMs <= 0) return;

            // Playback blocks for the whole duration, so it runs on a pool thread instead of the
            // caller's.
            Task.Run(() => Run(durationMs, strength));
        }

        // -------------------------------------------------------------------
        // Internal
        // -------------------------------------------------------------------

        private static void Run(int durationMs, float strength)
        {
            // Stop any prior run before starting a new one. Without this we'd
            // pile up simultaneous static loops on rapid hang-up/dial cycles.
            StopInternal();

            var cts = new CancellationTokenSource();
            IWavePlayer output = null;
            try
            {
                // Integer division first: 44100 / 1000 = 44, so 1000 ms gives 44000 samples,
                // slightly under one second.
                var totalSamples = AmbienceProvider.SAMPLE_RATE / 1000 * durationMs;

                var provider = new AmbienceProvider(strength, totalSamples, EffectiveStaticVolume());
                output = new WasapiOut(NAudio.CoreAudioApi.AudioClientShareMode.Shared, 100);
                output.Init(provider);

                // Register so a later run or Stop() can cancel us.
                lock (_lock)
                {
                    _currentOutput = output;
                    _currentCts = cts;
                }

                // Sleeping in 50 ms slices lets a cancel end the wait within about 50 ms.
                output.Play();

                int elapsed = 0;
                while (elapsed < durationMs && !cts.IsCancellationRequested)
                {
                    int chunk = Math.Min(50, durationMs - elapsed);
                    Thread.Sleep(chunk);
                    elapsed += chunk;
                }
            }
            catch (Exception ex)
            {
                Logging.Warning("ambience playback failed: " + ex.Message, "SignalStaticPlayer");
            }
            finally
            {
                try { output?.Stop(); } catch { }
                try { output?.Dispose(); } catch { }
                lock (_lock)
                {
                    // Clear the slots only if they still hold this run; a newer run may have
                    // replaced them already.
                    if (ReferenceEquals(_currentCts, cts))
                    {
                        _currentOutput = null;
                        _currentCts = null;
                    }
                }
            }
        }

        private static void StopInternal()
        {
            IWavePlayer output;
            CancellationTokenSource cts;
            // Take and clear under the lock, then stop outside it, so Run's finally and this path
            // never hold the lock while calling into the device.
            lock (_lock)
            {
                output = _currentOutput;
                cts = _currentCts;
                _currentOutput = null;
                _currentCts = null;
            }

            try { cts?.Cancel(); } catch { }
            try { output?.Stop(); } catch { }
            try { output?.Dispose(); } catch { }
        }

        /// <summary>Immediately stops any running static. Safe to call multiple times.</summary>
        public static void Stop() => StopInternal();

        private static float EffectiveStaticVolume()
        {
            float master = ConfigHandler.MasterVolume;
            float stat = ConfigHandler.SignalStaticVolume;
            // Both settings are clamped to 0..1, so the product is also in 0..1.
            master = master < 0f ? 0f : master > 1f ? 1f : master;
            stat = stat < 0f ? 0f : stat > 1f ? 1f : stat;
            return master * stat;
        }
    }
}
