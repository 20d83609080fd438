using System;
using System.Collections.Generic;
using NAudio.Wave;
using NexusDispatch.Handlers;
using NexusDispatch.Util;

namespace NexusDispatch.Voip {
    /// <summary>
    /// Plays the lobby's voices: per-slot Opus decoder, a two-frame start buffer with loss concealment on underrun,
    /// optional radio FX driven by each packet's quality byte, per-slot mute/volume, mixed to one 16 kHz mono output.
    /// </summary>
    internal sealed class VoipPlayback : IWaveProvider {
        private sealed class Peer {
            public readonly OpusDecoderWrap Dec = new OpusDecoderWrap();
            public readonly RadioProcessor Fx = new RadioProcessor(16_000);
            public readonly Queue<short[]> Frames = new Queue<short[]>();
            public bool Playing;
            public int Concealed;
            public bool Muted;
            public float Volume = 1f;
        }

        private const int Slots = 15, FrameSamples = 320, StartFrames = 2, MaxFrames = 10, MaxConcealed = 3;
        private readonly object _lock = new object();
        private readonly Peer[] _peers = new Peer[Slots];
        private readonly byte[] _mix = new byte[FrameSamples * 2];
        private int _mixPos = FrameSamples * 2;
        private IWavePlayer _out;
        private float _volume = 1f;
        private volatile bool _rxMuted;

        public VoipPlayback() { for (int i = 0; i < Slots; i++) _peers[i] = new Peer(); }

        public WaveFormat WaveFormat { get; } = new WaveFormat(16_000, 16, 1);

        public void Start() {
            try {
                var o = new WaveOutEvent { DesiredLatency = 120 };
                _out = o;
                o.Init(this);
                o.Play();
            }
            catch (Exception e) {
                Logging.Warning("VoIP playback: no audio output (" + e.Message + ")", "VoipPlayback");
                try { _out?.Dispose(); } catch { }
                _out = null;
            }
        }

        public void Stop() {
            try { _out?.Stop(); _out?.Dispose(); } catch { }
            _out = null;
            ConfigureLobby(0);
        }

        public void SetVolume(float v) { _volume = Clamp01(v); }

        /// <summary><paramref name="buf"/>[off] is the quality byte, the Opus packet follows; the buffer is reused by the caller.</summary>
        public void Feed(int slot, byte[] buf, int off, int len) {
            if (slot < 0 || slot >= Slots || len < 2 || _rxMuted) return;
            lock (_lock) {
                var p = _peers[slot];
                short[] pcm = p.Dec.Decode(buf, off + 1, len - 1);
                if (ConfigHandler.VoipRadioFxEnabled) p.Fx.Process(pcm, buf[off] / 255f);
                p.Frames.Enqueue(pcm);
                while (p.Frames.Count > MaxFrames) p.Frames.Dequeue();
            }
        }

        public void ConfigureLobby(int capacity) {
            lock (_lock) {
                for (int i = Math.Max(0, capacity); i < Slots; i++) { _peers[i].Frames.Clear(); _peers[i].Playing = false; }
            }
        }

        public void SetReceiveMuted(bool muted) {
            _rxMuted = muted;
            if (muted) ConfigureLobby(0);
        }

        public void SetPeerMute(int slot, bool muted) { if (slot >= 0 && slot < Slots) _peers[slot].Muted = muted; }
        public void SetPeerVolume(int slot, float v) { if (slot >= 0 && slot < Slots) _peers[slot].Volume = Clamp01(v); }
        public bool GetPeerMuted(int slot) => slot >= 0 && slot < Slots && _peers[slot].Muted;
        public float GetPeerVolume(int slot) => slot >= 0 && slot < Slots ? _peers[slot].Volume : 1f;

        /// <summary>Output side: always fills the request, with silence when nobody talks.</summary>
        public int Read(byte[] buffer, int offset, int count) {
            for (int done = 0; done < count;) {
                if (_mixPos >= _mix.Length) MixFrame();
                int n = Math.Min(count - done, _mix.Length - _mixPos);
                Buffer.BlockCopy(_mix, _mixPos, buffer, offset + done, n);
                _mixPos += n;
                done += n;
            }
            return count;
        }

        private void MixFrame() {
            var acc = new float[FrameSamples];
            lock (_lock) {
                foreach (var p in _peers) {
                    short[] f = NextFrame(p);
                    if (f == null || p.Muted || _rxMuted) continue;
                    for (int i = 0; i < f.Length && i < FrameSamples; i++) acc[i] += f[i] * p.Volume;
                }
            }
            for (int i = 0; i < FrameSamples; i++) {
                int s = (int)Math.Max(short.MinValue, Math.Min(short.MaxValue, acc[i] * _volume));
                _mix[2 * i] = (byte)s;
                _mix[2 * i + 1] = (byte)(s >> 8);
            }
            _mixPos = 0;
        }

        private static short[] NextFrame(Peer p) {
            if (!p.Playing && p.Frames.Count >= StartFrames) p.Playing = true;
            if (!p.Playing) return null;
            if (p.Frames.Count > 0) { p.Concealed = 0; return p.Frames.Dequeue(); }
            if (++p.Concealed > MaxConcealed) { p.Playing = false; p.Concealed = 0; return null; }
            return p.Dec.DecodePlc();
        }

        private static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);
    }
}
