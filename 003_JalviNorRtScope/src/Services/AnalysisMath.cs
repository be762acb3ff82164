/*
 * Signal math for the analysis charts: optional derivative preprocessing, scale and offset, and a
 * windowed single-sided amplitude spectrum with optional decibel conversion. All functions are
 * static and take the sample period in seconds. Most return empty arrays for null or invalid input
 * rather than throwing.
 */
using System;
using System.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace JalviNor.RtScope.Services {
    public static class AnalysisMath {
        public enum SignalPreprocessType {
            None = 0,
            Derivative = 1,
        }

        /// <summary>
        /// Uses central differences inside and one-sided differences at both ends, so the output
        /// keeps the input length and stays aligned with its time axis; data {0, 1, 4} at 0.5 s
        /// gives {2, 4, 6}.
        /// </summary>
        public static double[] Derivative(double[] data, double periodSec) {
            if (data == null || data.Length == 0 || periodSec <= 0) {
                return new double[0];
            }

            double[] result = new double[data.Length];
            // A single sample has no neighbour to difference against, so its slope is reported as
            // 0.
            if (data.Length == 1) {
                result[0] = 0;
                return result;
            }

            result[0] = (data[1] - data[0]) / periodSec;
            for (int i = 1; i < data.Length - 1; ++i) {
                result[i] = (data[i + 1] - data[i - 1]) / (2 * periodSec);
            }
            result[data.Length - 1] = (data[data.Length - 1] - data[data.Length - 2]) / periodSec;
            return result;
        }

        /// <summary>
        /// Any type other than Derivative returns the caller's array itself, not a copy.
        /// </summary>
        public static double[] ApplyPreprocess(double[] data, double periodSec, SignalPreprocessType type) {
            if (type == SignalPreprocessType.Derivative) {
                return Derivative(data, periodSec);
            }
            return data;
        }

        public static double[] ApplyScaleOffset(double[] data, double scale, double offset) {
            if (data == null) {
                return new double[0];
            }
            // The identity case returns the input array itself, so callers must not modify the
            // result in place as if it were a fresh array.
            if (scale == 1.0 && offset == 0.0) {
                return data;
            }

            double[] result = new double[data.Length];
            for (int i = 0; i < data.Length; ++i) {
                result[i] = data[i] * scale + offset;
            }
            return result;
        }

        public enum FftWindowType {
            None = 0,
            Hann = 1,
            BlackmanHarris = 2,
            FlatTop = 3,
        }

        /// <summary>
        /// Dividing by n rather than n - 1 gives the periodic form of each window, which suits the
        /// FFT; unknown types fall back to 1, the rectangular window.
        /// </summary>
        private static double WindowValue(FftWindowType window, int i, int n) {
            double x = 2 * Math.PI * i / n;
            switch (window) {
                case FftWindowType.Hann:
                    return 0.5 * (1 - Math.Cos(x));
                case FftWindowType.BlackmanHarris:
                    return 0.35875 - 0.48829 * Math.Cos(x) + 0.14128 * Math.Cos(2 * x) - 0.01168 * Math.Cos(3 * x);
                case FftWindowType.FlatTop:
                    return 0.21557895 - 0.41663158 * Math.Cos(x) + 0.27726316 * Math.Cos(2 * x) - 0.08357895 * Math.Cos(3 * x) + 0.00694737 * Math.Cos(4 * x);
                default:
                    return 1.0;
            }
        }

        /// <summary>
        /// Returns bins 0 to n/2 with frequency i/(n·period), scaled so that a sine of amplitude A
        /// centred on a bin reads A. For example, n = 8 at 0.001 s gives bins at 0, 125, 250, 375
        /// and 500 Hz.
        /// </summary>
        public static void Fft(double[] data, double periodSec, bool removeDc, FftWindowType window, out double[] frequencies, out double[] magnitudes) {
            if (data == null || data.Length < 2 || periodSec <= 0) {
                frequencies = new double[0];
                magnitudes = new double[0];
                return;
            }

            int n = data.Length;

            double mean = 0;
            // The mean is subtracted before windowing, so a constant offset does not dominate bin
            // 0.
            if (removeDc) {
                for (int i = 0; i < n; ++i) {
                    mean += data[i];
                }
                mean /= n;
            }

            Complex[] spectrum = new Complex[n];
            double windowSum = 0;
            for (int i = 0; i < n; ++i) {
                double w = WindowValue(window, i, n);
                windowSum += w;
                spectrum[i] = new Complex((data[i] - mean) * w, 0.0);
            }
            // Keeps the divisor positive; dividing by the window sum compensates for the window's
            // coherent gain.
            if (windowSum <= 0) {
                windowSum = n;
            }

            // The Matlab option leaves the forward transform unscaled, so the raw sums are
            // normalized below by the window sum.
            Fourier.Forward(spectrum, FourierOptions.Matlab);

            double samplingRate = 1.0 / periodSec;
            int half = n / 2 + 1;
            frequencies = new double[half];
            magnitudes = new double[half];
            for (int i = 0; i < half; ++i) {
                frequencies[i] = i * samplingRate / n;
                // 양측 스펙트럼 → 단측 스펙트럼으로 변환. DC(0Hz)와 짝수 길이의
                // 나이퀴스트(n/2)항은 자기 자신이 대칭 짝이 없어 2배 하지 않는다.
                bool selfSymmetric = i == 0 || (n % 2 == 0 && i == n / 2);
                magnitudes[i] = (spectrum[i].Magnitude / windowSum) * (selfSymmetric ? 1.0 : 2.0);
            }
        }

        /// <summary>
        /// Converts with 20·log10 and floors values at 1e-12, so zero or negative input gives -240
        /// dB instead of negative infinity or NaN.
        /// </summary>
        public static double[] ToDecibel(double[] magnitudes) {
            if (magnitudes == null) {
                return new double[0];
            }

            double[] result = new double[magnitudes.Length];
            for (int i = 0; i < magnitudes.Length; ++i) {
                result[i] = 20 * Math.Log10(Math.Max(magnitudes[i], 1e-12));
            }
            return result;
        }
    }
}
