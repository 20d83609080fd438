using System;
using System.IO;
using NAudio.Wave;
using NexusDispatch.Util;

namespace NexusDispatch.Audio
{
    /// <summary>
    /// One push-to-talk recording: 16 kHz 16-bit mono from the microphone whose name contains <c>deviceName</c>
    /// (device 0 when none matches), capped at <c>maxSeconds</c>, handed back as WAV bytes.
    /// </summary>
    internal sealed class MicCapture
    {
        private static readonly WaveFormat Format = new WaveFormat(16_000, 16, 1);
        private readonly WaveInEvent _waveIn;
        private readonly MemoryStream _pcm = new MemoryStream();
        private readonly int _maxBytes;

        public MicCapture(string deviceName, int maxSeconds)
        {
            _maxBytes = Format.AverageBytesPerSecond * Math.Max(1, maxSeconds);
            _waveIn = new WaveInEvent { DeviceNumber = ResolveDevice(deviceName), WaveFormat = Format, BufferMilliseconds = 50 };
            _waveIn.DataAvailable += OnData;
        }

        public void Start() { _waveIn.StartRecording(); }

        public byte[] StopAndGetWav()
        {
            _waveIn.DataAvailable -= OnData;
            try { _waveIn.StopRecording(); } catch (Exception e) { Logging.Debug("StopRecording: " + e.Message, "MicCapture"); }
            try { _waveIn.Dispose(); } catch { }
            var wav = new MemoryStream();
            lock (_pcm)
            {
                using (var w = new WaveFileWriter(wav, Format)) w.Write(_pcm.GetBuffer(), 0, (int)_pcm.Length);
            }
            return wav.ToArray();
        }

        private void OnData(object sender, WaveInEventArgs e)
        {
            lock (_pcm)
            {
                int n = Math.Min(e.BytesRecorded, _maxBytes - (int)_pcm.Length);
                if (n > 0) _pcm.Write(e.Buffer, 0, n);
            }
        }

        private static int ResolveDevice(string name)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(name)) return 0;
                for (int i = 0; i < WaveInEvent.DeviceCount; i++)
                    if (WaveInEvent.GetCapabilities(i).ProductName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) return i;
            }
            catch { }
            return 0;
        }
    }
}
