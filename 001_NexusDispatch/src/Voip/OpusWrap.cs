using System;
using Concentus.Enums;
using Concentus.Structs;

namespace NexusDispatch.Voip {

    /// <summary>
    /// Mono 16 kHz Opus encoder tuned for short voice packets: 20 ms frames at 20 kbps.
    /// </summary>
    internal sealed class OpusEncoderWrap {

        private readonly OpusEncoder _enc;
        /// <summary>
        /// 1500 bytes is far above any 20 ms packet at 20 kbps, which averages 50 bytes.
        /// </summary>
        private readonly byte[]      _buf = new byte[1500];

        public OpusEncoderWrap() {
            // 16 kHz mono with 20 ms frames means exactly 320 samples per Encode call.
            _enc         = new OpusEncoder(16_000, 1, OpusApplication.OPUS_APPLICATION_VOIP);
            _enc.Bitrate = 20_000;
        }

        public void SetBitrate(int bps) {
            try { _enc.Bitrate = bps; } catch { /* encoder errors are non-fatal; the prior bitrate stays */ }
        }

        /// <summary>Encode one 320-sample frame. Returns a fresh byte[] sized exactly to the Opus payload.</summary>
        public byte[] Encode(short[] pcm) {
            // pcm must hold at least 320 samples; only the first 320 are encoded.
            int n = _enc.Encode(pcm, 0, 320, _buf, 0, _buf.Length);
            var outBytes = new byte[n];
            Buffer.BlockCopy(_buf, 0, outBytes, 0, n);
            return outBytes;
        }
    }

    /// <summary>
    /// Mono 16 kHz Opus decoder. <see cref="Decode"/> returns one decoded
    /// frame; <see cref="DecodePlc"/> generates plausible filler for a lost packet
    /// so the playback loop never starves.
    /// </summary>
    internal sealed class OpusDecoderWrap {

        private readonly OpusDecoder _dec;
        /// <summary>
        /// Six frames of room, up to 120 ms, so one packet longer than 20 ms still fits.
        /// </summary>
        private readonly short[]     _buf = new short[320 * 6];

        public OpusDecoderWrap() { _dec = new OpusDecoder(16_000, 1); }

        public short[] Decode(byte[] data, int offset, int len) {
            int n     = _dec.Decode(data, offset, len, _buf, 0, _buf.Length, false);
            var frame = new short[n];
            // BlockCopy counts bytes, hence n * sizeof(short).
            Buffer.BlockCopy(_buf, 0, frame, 0, n * sizeof(short));
            return frame;
        }

        public short[] DecodePlc() {
            // A null payload asks Opus for loss concealment of one 320-sample frame.
            int n     = _dec.Decode(null, 0, 0, _buf, 0, 320, false);
            var frame = new short[n];
            Buffer.BlockCopy(_buf, 0, frame, 0, n * sizeof(short));
            return frame;
        }
    }
}
