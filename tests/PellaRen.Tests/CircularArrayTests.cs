using System.Linq;
using PellaRen.Common.Models;
using Xunit;

namespace PellaRen.Tests
{
    public class CircularArrayTests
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
    }
}
