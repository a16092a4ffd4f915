/*
 * Unit checks of rules that need no engine: time-window membership across midnight, choosing a
 * policy from the windows, reading the older email setting, the logon filter, the Security log
 * reader and the selective restore of Remote Desktop. Day is a midnight, so each checked time is
 * an exact hour and minute of that day.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Alnoza.Warden.Tests
{
    public class RuleTests
    {
        private static readonly DateTime Day = new DateTime(2026, 12, 13);

        [Fact]
        public void AWindowAcrossMidnightContainsBothEndsOfTheNightButNotItsEnd()
        {
            // When End is earlier than Start, the window wraps past midnight. So 23:30 and 07:59
            // fall inside, while 08:00 is outside because the end is exclusive, and noon is
            // outside too.
            TimeWindowConfig night = new TimeWindowConfig { Start = "20:00", End = "08:00" };

            Assert.True(night.Contains(Day.AddHours(23).AddMinutes(30)));
            Assert.True(night.Contains(Day.AddHours(7).AddMinutes(59)));
            Assert.False(night.Contains(Day.AddHours(8)));
            Assert.False(night.Contains(Day.AddHours(12)));
        }

        [Fact]
        public void TheFirstEnabledMatchingWindowDecidesTheOtherwiseTheDefaultPolicy()
        {
            GuardConfig c = GuardConfig.CreateDefault();
            // Windows are tried in order and disabled ones are skipped. At 02:00 the night window
            // is reached before the all-day one; at noon only the all-day window matches.
            c.TimeWindows = new List<TimeWindowConfig>
            {
                new TimeWindowConfig { Name = "关闭的", Enabled = false, Start = "00:00", End = "00:00", Threshold = 9 },
                new TimeWindowConfig { Name = "夜间", Enabled = true, Start = "20:00", End = "08:00", Threshold = 3, WindowSeconds = 600, DisableMinutes = 60 },
                new TimeWindowConfig { Name = "全天", Enabled = true, Start = "00:00", End = "00:00", Threshold = 8, WindowSeconds = 10, DisableMinutes = 0 }
            };
            int threshold, windowSeconds, disableMinutes;
            string name;

            c.ResolvePolicy(Day.AddHours(2), out threshold, out windowSeconds, out disableMinutes, out name);
            Assert.Equal("夜间(时间窗)", name);
            Assert.Equal(3, threshold);

            c.ResolvePolicy(Day.AddHours(12), out threshold, out windowSeconds, out disableMinutes, out name);
            Assert.Equal("全天(时间窗)", name);
            Assert.Equal(8, threshold);
            // When Start equals End the window covers the whole day. Its values come back clamped:
            // WindowSeconds 10 becomes 30, and DisableMinutes 0 becomes 1.
            Assert.Equal(30, windowSeconds);
            Assert.Equal(1, disableMinutes);

            // With the all-day window removed nothing matches noon, so the Monitor values apply.
            c.TimeWindows.RemoveAt(2);
            c.ResolvePolicy(Day.AddHours(12), out threshold, out windowSeconds, out disableMinutes, out name);
            Assert.Equal("默认策略(非时间窗时段)", name);
            Assert.Equal(c.Monitor.Threshold, threshold);
        }

        [Fact]
        public void AnOlderFileWithoutEncryptionTakesItFromEnableSsl()
        {
            // Without an encryption key, enableSsl true maps to StartTls and false maps to None.
            // An explicit encryption value wins over enableSsl.
            Assert.Equal("StartTls", FromEmailJson("{\"enableSsl\":true}").Encryption);
            Assert.Equal("None", FromEmailJson("{\"enableSsl\":false}").Encryption);
            Assert.Equal("Ssl", FromEmailJson("{\"enableSsl\":false,\"encryption\":\"Ssl\"}").Encryption);
        }

        private static EmailConfig FromEmailJson(string email)
        {
            // Wraps the email object in a top-level document and reads it back through FromMap.
            return GuardConfig.FromMap(Json.AsMap(Json.Parse("{\"email\":" + email + "}"))).Email;
        }

        [Fact]
        public void TheFilterPassesRemoteLogonsFromOtherMachinesOnly()
        {
            LogonFilter filter = new LogonFilter();

            // Logon types 10 and 3 pass from a remote address and type 2 is refused. IPv4 and IPv6
            // loopback are refused, and so is a dash source whose workstation is this machine.
            Assert.True(filter.Accept(new FailedLogon { LogonType = 10, SourceIp = "198.51.100.7" }));
            Assert.True(filter.Accept(new FailedLogon { LogonType = 3, SourceIp = "198.51.100.7" }));
            Assert.False(filter.Accept(new FailedLogon { LogonType = 2, SourceIp = "198.51.100.7" }));
            Assert.False(filter.Accept(new FailedLogon { LogonType = 10, SourceIp = "127.0.0.1" }));
            Assert.False(filter.Accept(new FailedLogon { LogonType = 10, SourceIp = "::1" }));
            Assert.False(filter.Accept(new FailedLogon { LogonType = 10, SourceIp = "-", Workstation = Environment.MachineName }));

            // With both switches off, even a local type 2 logon from loopback passes.
            filter.IgnoreLocalhost = false;
            filter.RemoteLogonTypesOnly = false;
            Assert.True(filter.Accept(new FailedLogon { LogonType = 2, SourceIp = "127.0.0.1" }));
        }

        [Fact]
        public void TheLogReaderTakesTheAccountWhoseLogonFailedAndNoDashAsSource()
        {
            TestHost.Reset();
            TestHost.AuditFailures(1, "-");

            FailedLogon record = Assert.Single(SecurityLogReader.Scan(DateTime.Now.AddMinutes(-1), new LogonFilter(), 10).Records);

            Assert.Equal("administrator", record.UserName);
            // A dash source is stored as an empty string rather than taken as an address.
            Assert.Equal("", record.SourceIp);
        }

        [Fact]
        public void RestoreUndoesOnlyWhatTheStateSaysWasChanged()
        {
            TestHost.Reset();
            string error;
            // The guard switched only the listener off; an administrator has denied connections since.
            RemoteDesktop.SetDeny(true, out error);
            RemoteDesktop.SetListener(false, out error);
            // Only ChangedListener is set, so Restore turns the listener back on and leaves the
            // deny switch set.
            GuardStateFile state = new GuardStateFile { DisabledByGuard = true, ChangedListener = true, OriginalListenerEnabled = true };
            GuardConfig config = GuardConfig.CreateDefault();
            config.Response.DisableRemoteDesktop = false;

            RemoteDesktop.Restore(state, config, out error);
            Assert.True(RemoteDesktop.IsListenerEnabled());
            Assert.True(RemoteDesktop.IsDenied());

            // A state with only ChangedRdpValue set now clears the deny switch.
            state = new GuardStateFile { DisabledByGuard = true, ChangedRdpValue = true };
            RemoteDesktop.Restore(state, config, out error);
            Assert.False(RemoteDesktop.IsDenied());
        }
    }
}
