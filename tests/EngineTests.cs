using Xunit;

namespace Alnoza.Warden.Tests
{
    public class EngineTests
    {
        [Fact]
        public void FailuresReadAgainOnLaterTicksAreCountedOnce()
        {
            TestHost.Reset();
            TestHost.AuditFailures(3);
            GuardEngine engine = new GuardEngine(TestHost.Config(5));

            for (int i = 0; i < 4; i++) engine.Tick();

            Assert.Equal(3, engine.Status.FailuresInWindow);
            Assert.False(engine.IsLockedNow);
            Assert.False(RemoteDesktop.IsDenied());
        }
    }
}
