using Xunit;

namespace Alnoza.Warden.Tests
{
    public class CommandTests
    {
        [Fact]
        public void HelpReturnsZeroAndUnknownCommandReturnsTwo()
        {
            Assert.Equal(0, ServiceHost.Main(new[] { "--help" }));
            Assert.Equal(2, ServiceHost.Main(new[] { "--no-such-command" }));
        }
    }
}
