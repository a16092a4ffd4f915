using Xunit;

namespace Alnoza.Warden.Tests
{
    public class MailTests
    {
        [Fact]
        public void EarlyWarningGoesOutOncePerWindowBelowTheThreshold()
        {
            using (SmtpListener smtp = new SmtpListener())
            {
                TestHost.Reset();
                GuardConfig config = smtp.MailConfig(5);
                config.Email.NotifyOnAttack = true;
                TestHost.AuditFailures(2);
                GuardEngine engine = new GuardEngine(config);

                engine.Tick();
                engine.Tick();

                string mail = Assert.Single(smtp.Messages);
                Assert.Contains("【安全提醒】", mail);
                Assert.Contains("198.51.100.7", mail);
                Assert.False(engine.IsLockedNow);
                Assert.StartsWith("攻击预警已发送成功", engine.Status.LastMailTestResult);
            }
        }

        [Fact]
        public void NoEarlyWarningWhenTheSettingIsOff()
        {
            using (SmtpListener smtp = new SmtpListener())
            {
                TestHost.Reset();
                TestHost.AuditFailures(2);
                GuardEngine engine = new GuardEngine(smtp.MailConfig(5));

                engine.Tick();

                Assert.Equal(0, smtp.Connections);
            }
        }
    }
}
