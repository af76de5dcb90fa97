using EPiServer.Integration.Models;
using Xunit;

namespace EPiServer.Integration.Tests
{
    public class JobMessageTests
    {
        [Theory]
        [InlineData(2, 4, 5, 10, 0.625)]  // halfway through the third of four stages
        [InlineData(7, 4, 10, 10, 1.0)]   // an index past the last stage is clamped to it
        [InlineData(-1, 4, 3, 4, 0.75)]   // no stage: the whole job is one stage
        [InlineData(1, 2, 20, 10, 1.0)]   // progress beyond the total is capped
        [InlineData(1, 2, 5, 0, 0.5)]     // an unknown total counts as no progress in the stage
        public void GetOverallProgress_SpreadsStagesEvenly(int index, int count, int progress, int total, double expected)
        {
            var message = new JobMessage { StageIndex = index, StageCount = count, StageProgress = progress, StageTotalProgress = total };
            Assert.Equal(expected, message.GetOverallProgress(), 6);
        }
    }
}
