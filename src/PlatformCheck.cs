/*
 * Decides whether this machine can run the program and builds a printable environment summary.
 * Inspect runs its checks in a fixed order: Windows NT platform, version 6.1 or later, runtime
 * major version 4 or more, the terminal server registry key, then the Security event log. Only the
 * first failure is recorded as Problem. Supported is then just whether Problem is empty, and the
 * summary is built whether or not a check failed. The .NET version shown comes from the registry
 * release number when it can be read.
 */
using System;
using System.Diagnostics;
using System.Text;
using Microsoft.Win32;

namespace Alnoza.Warden
{
    /// <summary>运行环境检查结果。</summary>
    public class PlatformReport
    {
        public bool Supported;
        /// <summary>不满足运行条件的原因; Supported 为 true 时为空。</summary>
        public string Problem = "";
        /// <summary>可以运行但需要注意的事项。</summary>
        public string Warning = "";
        public string Summary = "";
        public string OsText = "";
        public string FrameworkVersion = "";
    }

    /// <summary>
    /// 检查本机是否满足运行条件: Windows 7 / Windows Server 2008 R2 及以上(有安全日志、服务与终端服务配置),
    /// 以及 .NET Framework 4.x。
    /// </summary>
    public static class PlatformCheck
    {
        public static PlatformReport Inspect()
        {
            PlatformReport r = new PlatformReport();
            OperatingSystem os = Environment.OSVersion;
            r.OsText = os.VersionString;
            r.FrameworkVersion = ReadFrameworkVersion();

            if (os.Platform != PlatformID.Win32NT)
            {
                r.Problem = "当前操作系统(" + r.OsText + ")不是 Windows。本程序依赖 Windows 安全日志、服务与远程桌面, 只能运行在 Windows 7 / Windows Server 2008 R2 及以上版本。";
            }
            else if (os.Version < new Version(6, 1))
            {
                // Version 6.1 is the minimum: 6.0 fails here, while 6.1 or 10.0 passes.
                r.Problem = "当前 Windows 版本过低(" + r.OsText + "), 需要 Windows 7 / Windows Server 2008 R2 及以上版本。";
            }
            else if (Environment.Version.Major < 4)
            {
                r.Problem = "需要 .NET Framework 4.x, 当前运行时为 " + Environment.Version + "。";
            }
            else if (!HasTerminalServerKey())
            {
                r.Problem = "未找到远程桌面(终端服务)配置项, 本机可能不支持远程桌面(例如家庭版 Windows)。";
            }
            else if (!SecurityLogExists())
            {
                r.Problem = "未找到 Windows 安全日志(Security), 无法监控登录失败记录。";
            }
            // Each check sits in an else-if chain, so later checks never run once one fails, and a
            // machine with several problems shows only the earliest.
            r.Supported = r.Problem.Length == 0;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("【运行环境】");
            sb.AppendLine("  操作系统  : " + r.OsText + (Environment.Is64BitOperatingSystem ? " (64 位)" : " (32 位)"));
            sb.AppendLine("  .NET      : " + r.FrameworkVersion);
            sb.Append("  检查结果  : " + (r.Supported ? "满足运行要求" : "不满足运行要求 —— " + r.Problem));
            r.Summary = sb.ToString();
            return r;
        }

        /// <summary>从注册表读取已安装的 .NET Framework 4.x 版本; 读不到时给出当前运行时版本。</summary>
        private static string ReadFrameworkVersion()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", false))
                {
                    object release = key == null ? null : key.GetValue("Release");
                    // Release must be stored as an integer; any other type, or a missing key,
                    // falls through to the runtime version.
                    if (release is int)
                    {
                        int v = (int)release;
                        // Thresholds are tested from highest down, so the first one met wins. A
                        // release of 461900 is below 528040 but at least 461808, giving 4.7.2;
                        // anything under 379893 reports 4.5.
                        if (v >= 528040) return "4.8 或更高";
                        if (v >= 461808) return "4.7.2";
                        if (v >= 460798) return "4.7";
                        if (v >= 394802) return "4.6.2";
                        if (v >= 393295) return "4.6";
                        if (v >= 379893) return "4.5.2";
                        return "4.5";
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Debug("读取 .NET Framework 版本失败: " + ex.Message);
            }
            return "运行时 " + Environment.Version;
        }

        private static bool HasTerminalServerKey()
        {
            try
            {
                // Opened read-only; any exception while opening counts the same as a missing key.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RemoteDesktop.DenyKeyPath, false))
                {
                    return key != null;
                }
            }
            catch
            {
                return false;
            }
        }

        private static bool SecurityLogExists()
        {
            try
            {
                // An exception from the log lookup is treated as the log not existing.
                return EventLog.Exists("Security");
            }
            catch
            {
                return false;
            }
        }
    }
}
