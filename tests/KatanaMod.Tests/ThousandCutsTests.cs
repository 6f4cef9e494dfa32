using KatanaMod;
using Xunit;

namespace KatanaMod.Tests
{
    // The pure rules behind Thousand Cuts: Mark stacking, the chain cap and the strike timing and split.
    public class ThousandCutsTests
    {
        [Theory]
        [InlineData(true, 10f, 14f, 4)]     // re-applied exactly 4 s later: still stacks
        [InlineData(true, 10f, 14.1f, 1)]   // too late: starts again
        [InlineData(false, 10f, 11f, 1)]    // no mark on the target: starts again
        public void MarksStackOnlyWhileFresh(bool hasMark, float lastTime, float now, int expected)
        {
            Assert.Equal(expected, KatanaThousandCutsLogic.NextMarkCount(hasMark, 3, lastTime, now));
        }

        [Fact]
        public void EightMarksOpenTheChannelButAChainNeverDoes()
        {
            Assert.False(KatanaThousandCutsLogic.Opens(7));
            Assert.True(KatanaThousandCutsLogic.Opens(8));
            Assert.Equal(7, KatanaThousandCutsLogic.ChainedMarkCount(true, 6, 10f, 11f, 5));
            Assert.Equal(5, KatanaThousandCutsLogic.ChainedMarkCount(true, 6, 10f, 20f, 5));
        }

        [Fact]
        public void TenStrikesThenTheFinaleCarryTheDamage()
        {
            Assert.Equal(1, KatanaThousandCutsLogic.TicksDue(0f));
            Assert.Equal(10, KatanaThousandCutsLogic.TicksDue(5f));
            Assert.False(KatanaThousandCutsLogic.FinalDue(0.61f));
            Assert.True(KatanaThousandCutsLogic.FinalDue(0.62f));
            Assert.Equal(10f * 0.05f * 100f + 0.5f * 100f, 10 * KatanaThousandCutsLogic.StrikeDamage(100f, false) + KatanaThousandCutsLogic.StrikeDamage(100f, true), 3);
        }
    }
}
