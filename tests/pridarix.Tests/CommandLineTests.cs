using Belmeto.CommandLine;
using Xunit;

namespace pridarix.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void SplitKeepsQuotedPathsTogether()
        {
            Assert.Equal(new[] { "/a b/x.exe", "start", "say \"hi\"" },
                CommandLineParser.Split("\"/a b/x.exe\"  start \"say \\\"hi\\\"\""));
        }
    }
}
