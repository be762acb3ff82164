using JalviNor.RtScope.ViewModels;
using Xunit;

namespace JalviNor.Tests.RtScope
{
    public class SpBurstSelectionTests
    {
        [Fact]
        public void KeepsTheFirstSamplesAtOrAfterT0_InTimeOrder()
        {
            // A wrapped ring (row 0 TIME, row 1 a signal): one column from before t0, one never written.
            var ring = new double[,]
            {
                { 103, 104, 0, 99, 101, 102 },
                { 13, 14, 0, 9, 11, 12 },
            };

            var columns = RtSpMeasurementRecord.SelectBurstColumns(ring, 3, 100);

            Assert.Equal(new[] { 4, 5, 0 }, columns);
            // t0 not read (NaN): every written column, still without the one FILL left at 0.
            Assert.Equal(new[] { 3, 4, 5, 0, 1 }, RtSpMeasurementRecord.SelectBurstColumns(ring, 6, double.NaN));
        }
    }
}
