using Xunit;

namespace Galdalix.Tests
{
    public class ClientTests
    {
        [Fact]
        public void SelfTestPassesTheUrlRules()
        {
            Assert.Equal(0, Program.Main(new[] { "--self-test" }));
        }
    }
}
