/*
 * Runs the program's command line end to end in the test host. It covers help and unknown-command
 * exit codes, a timed force-disable followed by enable attempts, status and diagnose output with a
 * seeded lock record, and install refusing on an unsupported platform. Tests that touch state call
 * TestHost.Reset first, because they share the program's files in its directory.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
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

        [Fact]
        public void ForceDisableLocksUntilForceEnableAndIfExpiredLeavesAnUnexpiredLock()
        {
            TestHost.Reset();
            string output;

            // Disabling for 5 minutes must deny connections, turn the listener off, record the
            // lock with its length and schedule the recovery task.
            Assert.Equal(0, TestHost.Run(out output, "--force-disable", "5"));
            Assert.True(RemoteDesktop.IsDenied());
            Assert.False(RemoteDesktop.IsListenerEnabled());
            GuardStateFile state = GuardStateFile.Load();
            Assert.True(state.DisabledByGuard);
            Assert.Equal(5, state.DisableMinutes);
            Assert.True(RemoteDesktop.RecoveryTaskExists());
            // Task Scheduler keeps whole minutes; the task must not be due before the lock ends.
            string query = TestHost.Tool("schtasks.exe", "/Query /TN 3389warden_AutoRecover");
            // The due time is cut from the schtasks output as the first yyyy/MM/dd HH:mm match,
            // and it must fall between the lock end and one minute after it.
            DateTime due = DateTime.ParseExact(Regex.Match(query, @"\d{4}/\d\d/\d\d \d\d:\d\d").Value, "yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture);
            Assert.InRange(due, state.DisabledUntil, state.DisabledUntil.AddMinutes(1));

            // The lock has not run out, so the conditional enable exits 0 and changes nothing.
            Assert.Equal(0, TestHost.Run(out output, "--force-enable", "--if-expired"));
            Assert.True(RemoteDesktop.IsDenied());
            Assert.True(GuardStateFile.Load().DisabledByGuard);

            // Restarting TermService fails here, so the restore is partial and its record stays
            // for a retry.
            Assert.Equal(1, TestHost.Run(out output, "--force-enable"));
            Assert.Contains("已重新开启远程桌面连接功能", output);
            Assert.False(RemoteDesktop.IsDenied());
            Assert.True(RemoteDesktop.IsListenerEnabled());
            Assert.True(GuardStateFile.Load().DisabledByGuard);
            Assert.False(RemoteDesktop.RecoveryTaskExists());
        }

        [Fact]
        public void StatusShowsTheLicenceAndTheLockAndDiagnoseSavesItsReport()
        {
            TestHost.Reset();
            // The lock record is written directly, so status and diagnose have an active lock to
            // report without a disable being run.
            GuardStateFile state = new GuardStateFile();
            state.DisabledByGuard = true;
            state.DisabledAt = DateTime.Now;
            state.DisabledUntil = DateTime.Now.AddMinutes(30);
            state.LastTriggerReason = "窗口 5 分钟内失败 6 次";
            state.Save();
            string output;

            Assert.Equal(0, TestHost.Run(out output, "--status"));
            Assert.Contains("【授权信息】", output);
            Assert.Contains("机器码    : " + MachineCode.Get(), output);
            Assert.Contains("授权状态  : 试用版", output);
            Assert.Contains("【临时关闭状态】", output);
            Assert.Contains("窗口 5 分钟内失败 6 次", output);

            Assert.Equal(0, TestHost.Run(out output, "--diagnose"));
            string marker = "诊断报告已保存: ";
            // The report path is whatever follows the marker, up to the end of the output.
            string path = output.Substring(output.IndexOf(marker, StringComparison.Ordinal) + marker.Length).Trim();
            Assert.StartsWith(ProductInfo.IncidentLogDir, path);
            Assert.Contains("是否处于临时关闭: 是", File.ReadAllText(path));
        }

        [Fact]
        public void InstallStopsAtThePlatformCheckHere()
        {
            Assert.False(PlatformCheck.Inspect().Supported);
            // With the platform check failing, install is expected to exit with 6.
            Assert.Equal(6, ServiceHost.Main(new[] { "--install" }));
        }
    }
}
