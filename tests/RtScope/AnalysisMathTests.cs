/*
 * Checks AnalysisMath's FFT scaling and its preprocessing and scale/offset steps against small
 * signals with known answers.
 */
using System;
using System.Linq;
using JalviNor.RtScope.Services;
using Xunit;

namespace JalviNor.Tests.RtScope
{
    public class AnalysisMathTests
    {
        [Fact]
        public void Fft_OfASine_PeaksAtItsFrequencyWithItsAmplitude()
        {
            // 1000 samples at 1 kHz: a 50 Hz sine of amplitude 2 on a DC level of 5.
            double[] data = Enumerable.Range(0, 1000).Select(i => 5 + 2 * Math.Sin(2 * Math.PI * 50 * i / 1000.0)).ToArray();

            // 1000 samples at dt 0.001 give 501 bins spaced 1 Hz apart, so bin 50 is 50 Hz. With
            // the flag set and a Hann window, the peak reads the sine's amplitude 2 and the DC bin
            // reads 0.
            AnalysisMath.Fft(data, 0.001, true, AnalysisMath.FftWindowType.Hann, out double[] freq, out double[] mag);
            Assert.Equal(501, freq.Length);
            int peak = Array.IndexOf(mag, mag.Max());
            Assert.Equal(50.0, freq[peak], 9);
            Assert.Equal(2.0, mag[peak], 6);
            Assert.Equal(0.0, mag[0], 9);

            // Unset and unwindowed, bin 0 keeps the DC level 5 and bin 50 the amplitude 2.
            AnalysisMath.Fft(data, 0.001, false, AnalysisMath.FftWindowType.None, out _, out double[] raw);
            Assert.Equal(5.0, raw[0], 9);
            Assert.Equal(2.0, raw[50], 9);
        }

        [Fact]
        public void Preprocess_ThenScaleAndOffset()
        {
            double[] data = { 0, 1, 4 };
            // With nothing to do, both helpers return the input array itself.
            Assert.Same(data, AnalysisMath.ApplyPreprocess(data, 0.5, AnalysisMath.SignalPreprocessType.None));
            // With dt 0.5, the ends use one-sided differences, (1-0)/0.5 = 2 and (4-1)/0.5 = 6.
            // The middle is central, (4-0)/(2*0.5) = 4.
            double[] slope = AnalysisMath.ApplyPreprocess(data, 0.5, AnalysisMath.SignalPreprocessType.Derivative);
            Assert.Equal(new[] { 2.0, 4.0, 6.0 }, slope);
            // Each value becomes 2x+1, so 2, 4, 6 map to 5, 9, 13.
            Assert.Equal(new[] { 5.0, 9.0, 13.0 }, AnalysisMath.ApplyScaleOffset(slope, 2, 1));
            Assert.Same(slope, AnalysisMath.ApplyScaleOffset(slope, 1, 0));
            // A dt of 0 yields an empty result.
            Assert.Empty(AnalysisMath.ApplyPreprocess(data, 0, AnalysisMath.SignalPreprocessType.Derivative));
        }
    }
}
