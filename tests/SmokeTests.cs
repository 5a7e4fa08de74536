using Xunit;
namespace VoyageRecorder.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Loads()
        {
            var host = TestWorld.Fresh();
            host.Play("press J");
            Assert.Single(host.Typed("session"));
        }
    }
}
