/*
 * Boots and checks log timing: the version banner is written at once, while the full log gains the
 * per-mod summary, each faltered mod's reason and the totals only later, with no exception text
 * before the first failed load.
 */
using Xunit;

namespace NorriDor.Tests
{
    public class LoadTests
    {
        [Fact]
        public void AwakeWritesTheBannerAtOnceAndTheSummaryAfterTheFirstFrame()
        {
            Boot.Up();
            Assert.NotNull(Boot.Info.Instance);
            Assert.Contains("NorriDor 1.7.1", Boot.LogAfterAwake);
            Assert.DoesNotContain("the Bravilor mods  ◊", Boot.LogAfterAwake);
            var log = Boot.Read("LogOutput_full.log");
            Assert.Matches(@"NorriDor\s+1\.7\.1\s*\n", log);
            Assert.Matches(@"Broken\s+0\.1\.0\s+faltered: did not load", log);
            Assert.Matches(@"Grumpy\s+0\.2\.0\s+faltered: 1 error while loading", log);
            Assert.Contains("3 mods  ·  2 faltered  ·  3 plugins", log);
            Assert.DoesNotContain("Exception", log.Substring(0, log.IndexOf("Loading [Broken")));
        }
    }
}
