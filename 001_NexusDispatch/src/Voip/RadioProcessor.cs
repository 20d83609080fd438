using System;

namespace NexusDispatch.Voip {

    /// <summary>
    /// Radio voice chain: 2nd-order 300 Hz HP + 3 kHz LP, a 1.5 kHz presence
    /// peak, an envelope compressor with makeup gain, tanh saturation, a
    /// bit-crusher with decimation and a final 3.4 kHz LP. Saturation, crush
    /// and decimation grow as the signal level drops.
    /// </summary>
    internal sealed class RadioProcessor {

        private readonly Biquad _hp1, _hp2, _lp, _presence;
        private readonly Biquad _postLp;   // output-stage LP: tames HF artifacts from the saturation/crush stages
        private readonly double _atk, _rel, _thresh, _slope, _makeup;
        private double _env;
        private double _held;
        private int    _decim;

        public RadioProcessor(int fs) {
            // Two cascaded 2nd-order high-passes give a steeper 4th-order roll-off below 300 Hz.
            _hp1      = Biquad.HighPass(300, fs, 0.707);
            _hp2      = Biquad.HighPass(300, fs, 0.707);
            _lp       = Biquad.LowPass(3000, fs, 0.707);
            _presence = Biquad.Peaking(1500, fs, 1.0, 5.0);
            _postLp   = Biquad.LowPass(3400, fs, 0.707);

            // One-pole coefficients: at fs 16000 attack is about 3 ms (exp(-1/48)) and release
            // about 80 ms.
            _atk    = Math.Exp(-1.0 / (0.003 * fs));
            _rel    = Math.Exp(-1.0 / (0.080 * fs));
            _thresh = Db(-22);
            // Gain exponent -0.875 is about an 8:1 ratio above threshold.
            _slope  = -0.875;
            _makeup = Db(12);
        }

        /// <summary>
        /// Process <paramref name="pcm"/> in-place for a signal level
        /// <paramref name="strength"/> (1 full signal … 0 no signal).
        /// Drive, crush and decimation all interpolate continuously with the level,
        /// so the voice degrades smoothly as the signal weakens.
        /// </summary>
        public void Process(short[] pcm, float strength) {
            // Strength is clamped to 0..1 so out-of-range readings cannot push the bit depth or
            // decimation past their ends.
            float s = strength < 0f ? 0f : (strength > 1f ? 1f : strength);
            float a = 1f - s;                      // 0 = full signal, 1 = no signal

            // Drive: 3 at full signal → 6 at no signal.
            double drive   = 3.0 + 3.0 * a;
            // Dividing by tanh(drive) maps input 1.0 to output 1.0, so drive changes tone but not
            // peak level.
            double tanhDrv = Math.Tanh(drive);

            // Crush: 10-bit at full signal → 6-bit at no signal; decimation: 1 → 3 samples.
            int    crushBits  = (int)Math.Round(10 - 4 * a);
            if (crushBits < 4) crushBits = 4;
            double crushStep  = 2.0 / Math.Pow(2, crushBits);
            // Hold length in samples; 1 means every sample is kept.
            int    decim      = 1 + (int)Math.Round(2 * a);
            if (decim < 1) decim = 1;

            for (int i = 0; i < pcm.Length; i++) {
                double x = pcm[i] / 32768.0;

                // 300 Hz 2nd-order HP + 3 kHz LP + presence peak.
                x = _presence.Process(_lp.Process(_hp2.Process(_hp1.Process(x))));

                // Envelope-follower compressor with makeup gain.
                double ax  = Math.Abs(x);
                _env       = ax > _env ? _atk * _env + (1.0 - _atk) * ax
                                       : _rel * _env + (1.0 - _rel) * ax;
                // Above threshold gain = (env/thresh)^-0.875, for example env twice thresh gives
                // about 0.545.
                double gain = _env > _thresh ? Math.Pow(_env / _thresh, _slope) : 1.0;
                x          = x * gain * _makeup;

                // Saturation, blended 70/30 with the dry signal.
                double fuzz = Math.Tanh(drive * x) / tanhDrv;
                x = 0.7 * fuzz + 0.3 * x;

                // Bit-crusher with level-dependent bit depth + decimation.
                double crushed = Math.Round(x / crushStep) * crushStep;
                // Sample-and-hold decimation; _decim persists across calls so holds span frame
                // boundaries.
                if (_decim == 0) _held = crushed;
                _decim = (_decim + 1) % decim;
                x = _held;

                // Constant output 3.4 kHz LP over everything.
                x = _postLp.Process(x);

                // Clamped below 1.0 so x * 32768 cannot overflow short.
                if      (x >  0.97) x =  0.97;
                else if (x < -0.97) x = -0.97;

                pcm[i] = (short)(x * 32768.0);
            }
        }

        private static double Db(double db) => Math.Pow(10.0, db / 20.0);
    }
}
