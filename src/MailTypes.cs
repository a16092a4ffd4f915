/*
 * Plain data types for sending mail over SMTP: the encryption choice, the outcome of a send or
 * connection test, and one port-and-encryption attempt made while probing automatically. Helpers
 * show an encryption mode as text and parse it from configuration text.
 */
using System;

namespace Alnoza.Warden
{
    /// <summary>SMTP 连接的加密方式。</summary>
    public enum MailEncryption
    {
        Auto,
        None,
        StartTls,
        ImplicitSsl
    }

    /// <summary>一次发信或连接测试的结果。</summary>
    public class MailResult
    {
        public bool Success;
        public string Error = "";
        public string Diagnostics = "";
        public MailEncryption UsedEncryption = MailEncryption.Auto;
        public int UsedPort;
        /// <summary>实际成功的组合由自动探测得到, 需要写回配置。</summary>
        public bool ConfigShouldUpdate;
    }

    /// <summary>自动探测中对一个 端口 + 加密方式 组合的尝试。</summary>
    public class MailAttempt
    {
        public int Port;
        public MailEncryption Encryption;
        public string Stage = "";
        public bool Success;
        public string Error = "";

        /// <summary>
        /// Produces one line per attempt, adding the error text only when the attempt failed.
        /// </summary>
        public string Describe()
        {
            return "端口 " + Port + " / " + EncryptionName(Encryption) + " [" + Stage + "]: "
                + (Success ? "成功" : "失败 - " + Error);
        }

        public static string EncryptionName(MailEncryption encryption)
        {
            switch (encryption)
            {
                case MailEncryption.None: return "不加密";
                case MailEncryption.StartTls: return "STARTTLS";
                case MailEncryption.ImplicitSsl: return "SSL/TLS";
                // Auto and any value outside the enum both show as automatic.
                default: return "自动";
            }
        }

        /// <summary>
        /// 读取配置中的加密方式: Auto / StartTls / Ssl / None, 以及写回配置的枚举名 ImplicitSsl,
        /// 不区分大小写; 其它内容返回 fallback。
        /// </summary>
        public static MailEncryption ParseEncryption(string text, MailEncryption fallback)
        {
            // Null becomes an empty string, and surrounding spaces and letter case are ignored, so
            // " SSL " parses as ImplicitSsl, while an unknown word or empty text gives the
            // fallback.
            switch ((text ?? "").Trim().ToLowerInvariant())
            {
                case "auto": return MailEncryption.Auto;
                case "none": return MailEncryption.None;
                case "starttls": return MailEncryption.StartTls;
                case "ssl":
                case "implicitssl": return MailEncryption.ImplicitSsl;
                default: return fallback;
            }
        }
    }
}
