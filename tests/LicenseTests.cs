/*
 * Checks the trial record kept under the product key in HKLM, and what the engine does once that
 * record has been edited. Both tests start from a deleted key. The second test also resets the
 * host, and deletes the key again at the end so later tests begin a fresh trial.
 */
using System;
using System.Globalization;
using Microsoft.Win32;
using Xunit;

namespace Alnoza.Warden.Tests
{
    public class LicenseTests
    {
        private const string KeyPath = @"SOFTWARE\Alnoza\3389warden";

        [Fact]
        public void AFreshMachineIsInItsTrialAndTheRecordStays()
        {
            Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);

            // On a missing key this writes a new trial, and the info then reports the full trial
            // days and the current machine code.
            LicenseManager.EnsureTrialInitialized();
            LicenseInfo info = LicenseManager.GetInfo();

            Assert.Equal(LicenseState.Trial, info.State);
            Assert.True(info.IsUsable);
            Assert.Equal(LicenseManager.TrialDays, info.TrialDaysLeft);
            Assert.Equal(MachineCode.Get(), info.MachineCode);
            string start = (string)Registry.LocalMachine.OpenSubKey(KeyPath).GetValue("TrialStart");
            // A second call leaves TrialStart unchanged, so running it again never restarts the
            // trial.
            LicenseManager.EnsureTrialInitialized();
            Assert.Equal(start, Registry.LocalMachine.OpenSubKey(KeyPath).GetValue("TrialStart"));
        }

        [Fact]
        public void AnEditedTrialRecordStopsProtectionAndGivesRemoteDesktopBack()
        {
            TestHost.Reset();
            Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);
            // Five failures against a threshold of 5 are enough to lock, so reaching the threshold
            // locks and there is no need to pass it.
            TestHost.AuditFailures(5);
            GuardEngine engine = new GuardEngine(TestHost.Config(5));
            engine.Tick();
            Assert.True(RemoteDesktop.IsDenied());

            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath, true))
                {
                    // Moving TrialStart one day earlier, in the same format, is detected as
                    // tampering.
                    DateTime start = DateTime.ParseExact((string)key.GetValue("TrialStart"), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    key.SetValue("TrialStart", start.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                }
                Assert.Equal(LicenseState.Tampered, LicenseManager.GetInfo().State);
                Assert.False(LicenseManager.GetInfo().IsUsable);

                // RefreshLicense(true) re-reads the license at once. The next tick gives Remote
                // Desktop back and reports license-tampered.
                engine.RefreshLicense(true);
                engine.Tick();
                Assert.False(RemoteDesktop.IsDenied());
                Assert.True(RemoteDesktop.IsListenerEnabled());
                Assert.Equal("license-tampered", engine.Status.State);

                // Fresh failures after the tampering no longer lead to a lock.
                TestHost.AuditFailures(5);
                engine.Tick();
                Assert.False(engine.IsLockedNow);
                Assert.False(RemoteDesktop.IsDenied());

                string output;
                // The command-line forced disable is turned down with exit code 3 and leaves the
                // deny switch off.
                Assert.Equal(3, TestHost.Run(out output, "--force-disable", "5"));
                Assert.False(RemoteDesktop.IsDenied());
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);
            }
        }
    }
}
