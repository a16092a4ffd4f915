using System.Diagnostics;
using System.IO;
using Xunit;

namespace Alnoza.Warden.Tests
{
    /// <summary>
    /// The tests run under stubs/host.sh: Mono's registry and Security log are the stand-ins',
    /// and audit-failures and schtasks.exe are on PATH.
    /// </summary>
    internal static class TestHost
    {
        /// <summary>No config, state, status or incident file, an empty Security log, both switches on.</summary>
        public static void Reset()
        {
            foreach (string f in new[] { ProductInfo.ConfigFile, ProductInfo.StateFile, ProductInfo.StatusFile })
            {
                if (File.Exists(f)) File.Delete(f);
            }
            if (Directory.Exists(ProductInfo.IncidentLogDir))
            {
                foreach (string f in Directory.GetFiles(ProductInfo.IncidentLogDir, "incident-*.json")) File.Delete(f);
            }
            ClearSecurityLog();
            string error;
            Assert.True(RemoteDesktop.SetDeny(false, out error), error);
            Assert.True(RemoteDesktop.SetListener(true, out error), error);
            RemoteDesktop.DeleteRecoveryTask();
        }

        public static void ClearSecurityLog()
        {
            new EventLog("Security").Clear();
        }

        /// <summary>Runs the program's own command line in a process of its own; gives the exit code.</summary>
        public static int Run(out string output, params string[] args)
        {
            string exe = Path.Combine(ProductInfo.AppDir, "3389wardenService.exe");
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>Failed logons written by the logon-auditing stand-in.</summary>
        public static void AuditFailures(int count, string source = "198.51.100.7")
        {
            Tool("audit-failures", count + " administrator " + source);
        }

        /// <summary>Runs a stand-in command from PATH that must succeed; gives its output.</summary>
        public static string Tool(string file, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }

        public static GuardConfig Config(int threshold)
        {
            GuardConfig c = GuardConfig.CreateDefault();
            c.Monitor.Threshold = threshold;
            return c;
        }
    }
}
