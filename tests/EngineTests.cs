/*
 * Drives GuardEngine.Tick against failed logons written to the Security log, and checks the
 * effects on Remote Desktop: the deny switch, the listener, the saved state, the recovery task and
 * the incident snapshot. Each test starts with TestHost.Reset. AuditFailures then writes the
 * failures, and Config(n) sets the lock threshold.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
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

            // Four ticks re-read the same three events, yet the count stays 3, so events already
            // seen are not added again. Three is also below the threshold of 5.
            for (int i = 0; i < 4; i++) engine.Tick();

            Assert.Equal(3, engine.Status.FailuresInWindow);
            Assert.False(engine.IsLockedNow);
            Assert.False(RemoteDesktop.IsDenied());
        }

        [Fact]
        public void PastTheThresholdRemoteDesktopIsSwitchedOffAndARestartAfterTheTimeRestoresIt()
        {
            TestHost.Reset();
            TestHost.AuditFailures(6);
            GuardEngine engine = new GuardEngine(TestHost.Config(5));

            // Six failures pass the threshold of 5, so a single tick locks.
            engine.Tick();

            Assert.True(engine.IsLockedNow);
            Assert.True(RemoteDesktop.IsDenied());
            Assert.False(RemoteDesktop.IsListenerEnabled());
            // The state file records each change the guard made, and Restore later uses these
            // flags to undo only those changes.
            GuardStateFile state = GuardStateFile.Load();
            Assert.True(state.DisabledByGuard);
            Assert.True(state.ChangedRdpValue);
            Assert.True(state.ChangedListener);
            Assert.Equal("protecting", GuardStatus.Load().State);
            Assert.True(RemoteDesktop.RecoveryTaskExists());
            // Single asserts that one lock produced exactly one incident file, and its failures
            // array holds all six events.
            string snapshot = Directory.GetFiles(ProductInfo.IncidentLogDir, "incident-*.json").Single();
            var failures = Json.AsList(Json.AsMap(Json.Parse(File.ReadAllText(snapshot)))["failures"]);
            Assert.Equal(6, failures.Count);

            // The service comes back after the restore time, with the attack long past.
            state.DisabledUntil = DateTime.Now.AddMinutes(-1);
            state.Save();
            TestHost.ClearSecurityLog();
            // With DisabledUntil moved into the past and the log cleared, the first tick of a
            // fresh engine restores both switches and deletes the recovery task without locking
            // again.
            new GuardEngine(TestHost.Config(5)).Tick();

            Assert.False(RemoteDesktop.IsDenied());
            Assert.True(RemoteDesktop.IsListenerEnabled());
            Assert.False(GuardStateFile.Load().DisabledByGuard);
            Assert.False(RemoteDesktop.RecoveryTaskExists());
        }

        [Fact]
        public void APortThatStillListensAfterTheLockIsNotTakenForAManualReopen()
        {
            TestHost.Reset();
            // A remote desktop service that ignores both switches: its port stays open.
            TcpListener service = new TcpListener(IPAddress.Loopback, 0);
            service.Start();
            // Points the listener's registry port at this open socket, so the engine still finds
            // something listening after its lock.
            SetPort(((IPEndPoint)service.LocalEndpoint).Port);
            try
            {
                TestHost.AuditFailures(6);
                GuardEngine engine = new GuardEngine(TestHost.Config(5));

                engine.Tick();
                // A second tick runs while the port is still open. The lock and DisabledByGuard
                // both hold, so the open port is not read as a manual reopen.
                engine.Tick();

                Assert.True(engine.IsLockedNow);
                Assert.True(GuardStateFile.Load().DisabledByGuard);
            }
            finally
            {
                service.Stop();
                // Puts the port back to 3389 for later tests, even when an assertion has failed.
                SetPort(3389);
            }
        }

        private static void SetPort(int port)
        {
            // Opens the key RemoteDesktop exposes for writing and stores PortNumber as a DWORD.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RemoteDesktop.ListenerKeyPath, true))
            {
                key.SetValue("PortNumber", port, RegistryValueKind.DWord);
            }
        }
    }
}
