/*
 * Tracks a trial period with two registry values under the local-machine hive: a start time and a
 * SHA-256 check value computed over a fixed prefix, the machine code and that exact start text.
 * EnsureTrialInitialized writes both values once. GetInfo reads them and classifies the result as
 * not yet started, running, expired or tampered, filling a LicenseInfo that Describe turns into
 * report text. A mismatched check, a half-present pair, a clock earlier than the start or an
 * unreadable key all lead to the tampered state, which, like expiry, marks protection as unusable.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Alnoza.Warden
{
    public enum LicenseState
    {
        Trial,
        TrialExpired,
        Tampered
    }

    /// <summary>授权(试用)信息。</summary>
    public class LicenseInfo
    {
        public LicenseState State = LicenseState.Trial;
        public bool IsUsable;
        public string ModeText = "";
        public string Message = "";
        public int TrialDaysLeft;
        /// <summary>DateTime.MinValue 表示试用尚未开始计时。</summary>
        public DateTime TrialExpires = DateTime.MinValue;
        public string MachineCode = "";
        public string RegistrationCode = "";

        /// <summary>多行文本, 用于诊断报告。</summary>
        public string Describe()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("  机器码    : " + MachineCode);
            sb.AppendLine("  授权状态  : " + ModeText + (IsUsable ? "" : " (防护不可用)"));
            if (TrialExpires != DateTime.MinValue)
            {
                sb.AppendLine("  试用到期  : " + TrialExpires.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    + " (剩余 " + TrialDaysLeft + " 天)");
            }
            if (!string.IsNullOrEmpty(Message)) sb.AppendLine("  说明      : " + Message);
            return sb.ToString();
        }
    }

    /// <summary>
    /// 试用期管理。试用开始时间记录在本机注册表中, 并带有与机器码绑定的校验值;
    /// 卸载不会删除该记录, 重新安装不会重置试用期。
    /// </summary>
    public static class LicenseManager
    {
        public const int TrialDays = 30;
        private const string KeyPath = @"SOFTWARE\Alnoza\3389warden";
        private const string StartValue = "TrialStart";
        private const string CheckValue = "TrialCheck";
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>首次调用时记录试用开始时间; 已有记录(无论是否有效)时不做任何改动。</summary>
        public static void EnsureTrialInitialized()
        {
            try
            {
                // CreateSubKey opens the key when it already exists; writing under the
                // local-machine hive needs administrative rights, and any failure is only logged,
                // leaving the trial unstarted.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
                {
                    // Either value alone counts as an existing record, so a half-deleted pair is
                    // never rewritten here and GetInfo reports it as tampered.
                    if (key.GetValue(StartValue) != null || key.GetValue(CheckValue) != null) return;
                    string start = DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture);
                    key.SetValue(StartValue, start, RegistryValueKind.String);
                    // The check is computed from the exact start string just stored, so GetInfo
                    // must hash the stored text rather than a reformatted date.
                    key.SetValue(CheckValue, ComputeCheck(Warden.MachineCode.Get(), start), RegistryValueKind.String);
                    AppLog.Info("试用期开始计时: " + start + ", 共 " + TrialDays + " 天");
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn("初始化试用记录失败: " + ex.Message);
            }
        }

        public static LicenseInfo GetInfo()
        {
            LicenseInfo info = new LicenseInfo();
            info.MachineCode = Warden.MachineCode.Get();

            string start = null;
            string check = null;
            try
            {
                // Opened read-only; a missing key leaves both values null and is treated as a
                // trial not yet started.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath, false))
                {
                    if (key != null)
                    {
                        start = key.GetValue(StartValue) as string;
                        check = key.GetValue(CheckValue) as string;
                    }
                }
            }
            catch (Exception ex)
            {
                // An unreadable record must not pass for a machine that has none.
                AppLog.Warn("读取试用记录失败: " + ex.Message);
                return Tampered(info, "无法读取试用记录(" + ex.Message + "), 防护功能已停用");
            }

            // Only when both values are absent; one without the other falls into the tampered
            // branch below.
            if (start == null && check == null)
            {
                info.State = LicenseState.Trial;
                info.IsUsable = true;
                info.TrialDaysLeft = TrialDays;
                info.ModeText = "试用版(尚未开始计时)";
                info.Message = "试用期将在防护服务首次启动时开始计时, 共 " + TrialDays + " 天";
                return info;
            }

            DateTime started;
            if (start == null || check == null
                || !DateTime.TryParseExact(start, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out started)
                || !string.Equals(check, ComputeCheck(info.MachineCode, start), StringComparison.Ordinal))
            {
                return Tampered(info, "试用记录已被修改或与本机不符, 防护功能已停用");
            }

            DateTime now = DateTime.Now;
            // A current time earlier than the recorded start, as after setting the clock back, is
            // treated as tampering rather than as a fresh trial.
            if (now < started)
            {
                return Tampered(info, "系统时间早于试用开始时间(时钟可能被调回), 防护功能已停用");
            }

            info.TrialExpires = started.AddDays(TrialDays);
            // Expiry is exact to the second: the start time plus TrialDays whole days.
            if (now >= info.TrialExpires)
            {
                info.State = LicenseState.TrialExpired;
                info.IsUsable = false;
                info.TrialDaysLeft = 0;
                info.ModeText = "试用已到期";
                info.Message = TrialDays + " 天试用期已于 " + info.TrialExpires.ToString(TimeFormat, CultureInfo.InvariantCulture)
                    + " 结束, 防护功能已停用";
                return info;
            }

            info.State = LicenseState.Trial;
            info.IsUsable = true;
            // Rounded up, so any part of a day counts as a whole one: 29.2 days remaining shows
            // 30, and 10 minutes remaining shows 1.
            info.TrialDaysLeft = (int)Math.Ceiling((info.TrialExpires - now).TotalDays);
            info.ModeText = "试用版(剩余 " + info.TrialDaysLeft + " 天)";
            return info;
        }

        /// <summary>
        /// Overwrites state, usability, days left, mode and message but keeps the machine code
        /// already filled in.
        /// </summary>
        private static LicenseInfo Tampered(LicenseInfo info, string message)
        {
            info.State = LicenseState.Tampered;
            info.IsUsable = false;
            info.TrialDaysLeft = 0;
            info.ModeText = "授权记录异常";
            info.Message = message;
            return info;
        }

        /// <summary>试用记录的校验值, 与机器码和开始时间绑定。</summary>
        private static string ComputeCheck(string machineCode, string start)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes("3389warden-trial|" + machineCode + "|" + start));
                StringBuilder sb = new StringBuilder();
                // Lowercase hex, two characters per byte, giving the 64-character text stored in
                // and compared with the registry.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
