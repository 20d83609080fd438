/*
 * Second-order IIR filter whose coefficients are divided by a0 once at construction, so each
 * Process call needs only five multiplies. The static factories turn cutoff fc, sample rate fs and
 * Q into high-pass, low-pass or peaking coefficients. Each instance keeps its own sample history,
 * so one instance filters one continuous stream.
 */
using System;

namespace NexusDispatch.Voip {

    /// <summary>
    /// Direct-form-I biquad filter. <see cref="Process"/> filters one sample at a
    /// time and keeps the filter state between calls.
    /// </summary>
    internal sealed class Biquad {

        private readonly double _a1;
        private readonly double _a2;
        private readonly double _b0, _b1, _b2;
        private double _x1, _x2;
        private double _y1, _y2;

        private Biquad(double b0, double b1, double b2, double a0, double a1, double a2) {
            _b0 = b0 / a0;
            _b1 = b1 / a0;
            _b2 = b2 / a0;
            _a1 = a1 / a0;
            _a2 = a2 / a0;
        }

        public double Process(double x) {
            // Computes y[n] = b0·x[n] + b1·x[n−1] + b2·x[n−2] − a1·y[n−1] − a2·y[n−2], with the
            // history starting at zero.
            double y = _b0 * x + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
            _x2 = _x1;
            _x1 = x;
            _y2 = _y1;
            _y1 = y;
            return y;
        }

        // RBJ Audio EQ Cookbook -- https://www.w3.org/TR/audio-eq-cookbook/

        public static Biquad HighPass(double fc, double fs, double q) {
            // w0 is the cutoff in radians per sample: fc 300 at fs 16000 gives about 0.118.
            double w0    = 2 * Math.PI * fc / fs;
            double alpha = Math.Sin(w0) / (2 * q);
            double cos   = Math.Cos(w0);
            return new Biquad((1 + cos) / 2, -(1 + cos), (1 + cos) / 2, 1 + alpha, -2 * cos, 1 - alpha);
        }

        public static Biquad LowPass(double fc, double fs, double q) {
            double w0    = 2 * Math.PI * fc / fs;
            double alpha = Math.Sin(w0) / (2 * q);
            double cos   = Math.Cos(w0);
            return new Biquad((1 - cos) / 2, 1 - cos, (1 - cos) / 2, 1 + alpha, -2 * cos, 1 - alpha);
        }

        public static Biquad Peaking(double fc, double fs, double q, double gainDb) {
            // Converts gainDb to an amplitude factor by dividing it by 40: gainDb 5 gives a ≈
            // 1.33, and the gain at fc is a² ≈ 1.78.
            double a     = Math.Pow(10, gainDb / 40);
            double w0    = 2 * Math.PI * fc / fs;
            double cos   = Math.Cos(w0);
            double alpha = Math.Sin(w0) / (2 * q);
            return new Biquad(1 + alpha * a, -2 * cos, 1 - alpha * a, 1 + alpha / a, -2 * cos, 1 - alpha / a);
        }
    }
}
