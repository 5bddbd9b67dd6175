using System.Linq;
using PellaRen.Common.Models;
using PellaRen.Common.Utilites;
using Xunit;

namespace PellaRen.Tests
{
    public class UtilityRuleTests
    {
        // CaptureController keeps its recent task periods in a CircularArray: Prev() is the latest
        // period and Buffer.Min() the shortest of the last eight.
        [Fact]
        public void AddOverwritesTheOldestAndPrevIsTheLatest()
        {
            var periods = new CircularArray<double>(3, 20);
            Assert.Equal(20, periods.Prev());

            foreach (var period in new double[] { 5, 7, 9, 11 })
                periods.Add(period);

            Assert.Equal(11, periods.Prev());
            Assert.Equal(7, periods.Buffer.Min());
        }

        // Rule: HardwareInterface smooths frame times over 10 samples from 0, so each frame moves the average by 2/11 of the difference.
        [Fact]
        public void FrameTimeAverageMovesByTwoOverNPlusOneOfTheDifference()
        {
            var frameTime = new ExponentialMovingAverage(0, 10);
            Assert.Equal(10, frameTime.NumSamples, 9);

            Assert.Equal(2.0, frameTime.AddSample(11), 9);
            Assert.Equal(2.0 + 9.0 * 2 / 11, frameTime.AddSample(11), 9);

            var immediate = new ExponentialMovingAverage(5);
            Assert.Equal(8.0, immediate.AddSample(8), 9);
        }
    }
}
