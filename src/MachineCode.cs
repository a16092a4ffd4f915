/*
 * Derives a short, repeatable machine code from a system identifier plus the machine name, the
 * logical processor count and the PROCESSOR_IDENTIFIER variable. ReadSystemId supplies the
 * identifier, preferring the registry MachineGuid and falling back to /etc/machine-id. Compute
 * hashes all four facts with SHA-256 and formats the leading bytes. Get returns only the code,
 * while GetHardwareSummary also reports where the identifier came from; both read the identifier
 * afresh on each call.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Alnoza.Warden
{
    /// <summary>
    /// 机器码: 由本机稳定的硬件与系统标识计算, 同一台机器每次得到相同的值。
    /// </summary>
    public static class MachineCode
    {
        /// <summary>形如 XXXX-XXXX-XXXX-XXXX 的机器码。</summary>
        public static string Get()
        {
            string source;
            return Compute(ReadSystemId(out source));
        }

        /// <summary>--about 显示的硬件标识摘要。</summary>
        public static string GetHardwareSummary()
        {
            string source;
            string systemId = ReadSystemId(out source);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("【硬件标识】");
            sb.AppendLine("  计算机名  : " + Environment.MachineName);
            sb.AppendLine("  处理器    : " + Environment.ProcessorCount + " 个逻辑处理器 " + (Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? ""));
            sb.AppendLine("  系统标识  : " + (string.IsNullOrEmpty(systemId) ? "未能读取" : "已读取(" + source + ")"));
            sb.Append("  机器码    : " + Compute(systemId));
            return sb.ToString();
        }

        private static string Compute(string systemId)
        {
            // The identifier may be empty, and a code is still produced from the other three
            // facts. The code changes if the machine is renamed or its processor details change,
            // but not if only the case of the name changes, since the name is upper-cased.
            string facts = systemId + "|" + Environment.MachineName.ToUpperInvariant() + "|"
                + Environment.ProcessorCount + "|" + (Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "");
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(facts));
            }
            StringBuilder sb = new StringBuilder();
            // Only the first 8 of the 32 hash bytes are used, at two hex digits each, with a dash
            // before bytes 2, 4 and 6. This gives four groups of four, e.g. 1A2B-3C4D-5E6F-7081.
            for (int i = 0; i < 8; i++)
            {
                if (i > 0 && i % 2 == 0) sb.Append('-');
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>Windows 的 MachineGuid; 其它系统上为 /etc/machine-id。</summary>
        private static string ReadSystemId(out string source)
        {
            // Stays empty unless a source is found; an exception from either read is logged at
            // debug level and the next source is tried.
            source = "";
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false))
                {
                    string guid = key == null ? null : key.GetValue("MachineGuid") as string;
                    if (!string.IsNullOrEmpty(guid))
                    {
                        source = "MachineGuid";
                        return guid.Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Debug("读取 MachineGuid 失败: " + ex.Message);
            }
            try
            {
                if (File.Exists("/etc/machine-id"))
                {
                    source = "machine-id";
                    return File.ReadAllText("/etc/machine-id").Trim();
                }
            }
            catch (Exception ex)
            {
                AppLog.Debug("读取 machine-id 失败: " + ex.Message);
            }
            return "";
        }
    }
}
