/*
 * Runs the engine and EmailSender against SmtpListener on loopback, and checks which mails go out
 * and what they contain. An early warning below the threshold depends on NotifyOnAttack and is
 * sent once per window. An alert is sent on a lock. In Auto mode the test and connection checks
 * probe the encryption and write the working mode back into the config. A missing recipient fails
 * before any connection is made.
 */
using System.Text.RegularExpressions;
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
                // Two failures under a threshold of 5 can trigger only the early warning.
                TestHost.AuditFailures(2);
                GuardEngine engine = new GuardEngine(config);

                engine.Tick();
                // The second tick sees the same failures in the same window, so Single proves that
                // no second warning is sent.
                engine.Tick();

                string mail = Assert.Single(smtp.Messages);
                Assert.Contains("【安全提醒】", mail);
                Assert.Contains("198.51.100.7", mail);
                Assert.False(engine.IsLockedNow);
                // LastMailTestResult also carries the outcome of the engine's own mails, not only
                // of manual tests.
                Assert.StartsWith("攻击预警已发送成功", engine.Status.LastMailTestResult);
            }
        }

        [Fact]
        public void NoEarlyWarningWhileLockedWhenTheFailuresFallBelowTheThreshold()
        {
            using (SmtpListener smtp = new SmtpListener())
            {
                TestHost.Reset();
                GuardConfig config = smtp.MailConfig(5);
                config.Email.NotifyOnAttack = true;
                TestHost.AuditFailures(6);
                GuardEngine engine = new GuardEngine(config);
                engine.Tick();

                // The policy changes during the lock, so the same failures are now below its threshold.
                config.Monitor.Threshold = 10;
                // The count is now below the threshold, but the locked engine sends no warning, so
                // only the first tick's alert is there.
                engine.Tick();

                Assert.True(engine.IsLockedNow);
                Assert.Contains("【安全告警】", Assert.Single(smtp.Messages));
            }
        }

        [Fact]
        public void AlertMailListsTheSourceAndEveryFailure()
        {
            using (SmtpListener smtp = new SmtpListener())
            {
                TestHost.Reset();
                TestHost.AuditFailures(6, "203.0.113.9");
                GuardEngine engine = new GuardEngine(smtp.MailConfig(5));

                engine.Tick();

                string mail = Assert.Single(smtp.Messages);
                Assert.Contains("【安全告警】", mail);
                // The source table row pairs the address with its count of 6, and every failure is
                // listed with event id 4625, six rows in all.
                Assert.Contains("<td>203.0.113.9</td><td>6</td>", mail);
                Assert.Equal(6, Regex.Matches(mail, "<td>4625</td>").Count);
                Assert.StartsWith("触发告警已发送成功", engine.Status.LastMailTestResult);
            }
        }

        [Fact]
        public void TestMailFindsThePlainServerAndWritesTheModeBack()
        {
            using (SmtpListener smtp = new SmtpListener())
            {
                GuardConfig config = smtp.MailConfig(5);
                // Auto lets SendTest try several modes. The listener refuses STARTTLS, so plain
                // mode on the listener's own port is the one that works, and it is written back
                // with EnableSsl off.
                config.Email.Encryption = "Auto";
                string applied;

                MailResult result = EmailSender.SendTest(config, out applied);

                Assert.True(result.Success, result.Error + result.Diagnostics);
                Assert.Equal("None", config.Email.Encryption);
                Assert.Equal(smtp.Port, config.Email.SmtpPort);
                Assert.False(config.Email.EnableSsl);
                // applied is the readable description of the mode that was found, ending in the
                // port number.
                Assert.Equal("不加密 / 端口 " + smtp.Port, applied);
                Assert.Contains("【3389门卫】邮件配置测试成功", Assert.Single(smtp.Messages));
            }
        }

        [Fact]
        public void ConnectionTestFailsWithARefusedLoginOrNoServerAndFindsThePlainOne()
        {
            GuardConfig config;
            int port;
            using (SmtpListener smtp = new SmtpListener())
            {
                config = smtp.MailConfig(5);
                config.Email.Encryption = "Auto";

                MailResult result = EmailSender.TestConnection(config);

                Assert.True(result.Success, result.Error + result.Diagnostics);
                Assert.Equal("None", config.Email.Encryption);
                Assert.False(config.Email.EnableSsl);
                port = smtp.Port;

                // The server answers, but turns the login down.
                smtp.RefuseLogin = true;
                config.Email.UserName = "warden";
                // The listener now advertises AUTH and answers 535, so a configured user name
                // makes the check fail.
                Assert.False(EmailSender.TestConnection(config).Success);
                config.Email.UserName = "";
            }

            // The listener is gone: nothing answers on its port any more.
            config.Email.Encryption = "Auto";
            Assert.False(EmailSender.TestConnection(config).Success);
            // A failed Auto probe leaves SmtpPort at its earlier value rather than at some other
            // port it tried.
            Assert.Equal(port, config.Email.SmtpPort);
        }

        [Fact]
        public void AMissingRecipientIsRefusedBeforeAnyConnection()
        {
            using (SmtpListener smtp = new SmtpListener())
            {
                GuardConfig config = smtp.MailConfig(5);
                // With an empty To list the call fails with the error asserted below, and the
                // connection count proves no socket was opened.
                config.Email.To.Clear();
                string applied;

                MailResult result = EmailSender.SendTest(config, out applied);

                Assert.False(result.Success);
                Assert.Equal("未配置收件人邮箱", result.Error);
                Assert.Equal(0, smtp.Connections);
            }
        }

        [Fact]
        public void NoEarlyWarningWhenTheSettingIsOff()
        {
            using (SmtpListener smtp = new SmtpListener())
            {
                TestHost.Reset();
                TestHost.AuditFailures(2);
                // MailConfig leaves NotifyOnAttack as CreateDefault set it, and zero connections
                // show that the warning is off.
                GuardEngine engine = new GuardEngine(smtp.MailConfig(5));

                engine.Tick();

                Assert.Equal(0, smtp.Connections);
            }
        }
    }
}
