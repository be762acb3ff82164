/*
 * Checks the pretrigger ring. After Reset(capacity, variable count), Push adds one sample row with
 * its time and gap flag, and DrainTo copies what is kept, oldest first, into caller arrays at an
 * offset and returns how many samples it wrote.
 */
using JalviNor.RtScope.Services;
using Xunit;

namespace JalviNor.Tests.RtScope
{
    public class PretriggerBufferTests
    {
        // One row a sample: column 0 is TIME, the next columns the variables.
        private static double[,] Samples(int count)
        {
            var raw = new double[count, 3];
            // Values encode the row, so sample 3 carries TIME 3 and the variables 13 and 23.
            for (int s = 0; s < count; s++) { raw[s, 0] = s; raw[s, 1] = 10 + s; raw[s, 2] = 20 + s; }
            return raw;
        }

        [Fact]
        public void KeepsTheLastCapacitySamples_AndDrainsThemOldestFirst()
        {
            var buffer = new PretriggerBuffer();
            var raw = Samples(5);
            buffer.Reset(3, 2);
            // Sample 3 carries the only gap flag.
            for (int s = 0; s < 5; s++) buffer.Push(raw[s, 0], s == 3, raw, s);
            Assert.Equal(3, buffer.Count);

            var values = new[] { new double[5], new double[5] };
            var times = new double[5];
            var gaps = new bool[5];
            // Rows 2, 3 and 4 survive; written from index 1, they fill indices 1 to 3 and leave
            // both ends at 0.
            Assert.Equal(3, buffer.DrainTo(values, times, gaps, 1));
            Assert.Equal(new[] { 0.0, 2, 3, 4, 0 }, times);
            Assert.Equal(new[] { 0.0, 12, 13, 14, 0 }, values[0]);
            Assert.Equal(new[] { 0.0, 22, 23, 24, 0 }, values[1]);
            Assert.Equal(new[] { false, false, true, false, false }, gaps);

            // A capacity of zero keeps no sample, so the drain returns 0.
            buffer.Reset(0, 2);
            buffer.Push(1, false, raw, 1);
            Assert.Equal(0, buffer.DrainTo(values, times, gaps, 0));
        }
    }
}
