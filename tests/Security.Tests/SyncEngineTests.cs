using PELDEBEX.ServerCluster.Common;
using Xunit;

namespace PELDEBEX.ServerCluster.Sync.Tests
{
    public class SyncEngineTests
    {
        [Theory]
        [InlineData("E10", SyncMode.Bidirectional)]
        [InlineData("E9", SyncMode.TwoWay)]
        [InlineData("E7", SyncMode.TwoWayForceSrc)]
        public void TwoWaySyncAddsEachSidesNewRecordAndTheChangedOne(string kind, SyncMode mode)
        {
            var h = new Harness().Adds();
            h.Src.Put("C", "c2", 2, true);
            h.Dest.Put("C", "c1", 1);

            h.Engine(kind, mode).Sync();

            Assert.Equal("A=a,B=b,C=c2", h.Src.ToString());
            Assert.Equal("A=a,B=b,C=c2", h.Dest.ToString());
        }
    }
}
