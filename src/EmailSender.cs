/*
 * Builds HTML alert, recovery, warning and test emails about failed remote-desktop logons and
 * delivers them over SMTP, returning a MailResult that carries a per-attempt diagnostic log. Each
 * public builder renders its body with Row, Escape, TopN and BuildFooter, then calls Send. Send
 * validates the config, normalizes the recipients and wraps the body in a full HTML page. It tries
 * the configured encryption and port first unless the encryption is Auto, then may fall back to
 * RunAutoDetect. Each attempt runs through TrySend or TryConnect: SmtpClient handles plain and
 * STARTTLS, and the nested ImplicitSslMailClient handles implicit TLS. A combination found by the
 * sweep is written back into the passed config by ApplyDetectedSettings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace Alnoza.Warden
{
    /// <summary>
    /// SMTP 邮件发送模块。明文与 STARTTLS 使用 .NET 的 SmtpClient, 隐式 SSL 用原生套接字自行实现(认证使用 LOGIN),
    /// 兼容 QQ、163、阿里云、Exchange 等常见邮箱。
    /// 发送顺序: 先按用户配置的方式与端口发送; 若失败且允许自动探测, 再按常见组合依次尝试,
    /// 直到发出为止, 实际成功的组合会写回配置, 实现"程序自动找到可用方式"。
    /// </summary>
    public static class EmailSender
    {
        /// <summary>
        /// Converted to milliseconds for SmtpClient.Timeout and for the implicit-TLS client's
        /// connect wait and stream timeouts. A failing combination can wait about this long, so a
        /// full sweep of 4 or 5 ports with up to 3 modes each can run for several minutes.
        /// </summary>
        private const int SmtpTimeoutSeconds = 25;

        #region 对外主入口

        /// <summary>发送一封测试邮件, 验证配置与网络。</summary>
        public static MailResult SendTest(GuardConfig config, out string appliedMode)
        {
            appliedMode = null;
            StringBuilder body = new StringBuilder();
            body.Append("<p>这是一封来自 <b>" + Escape("3389门卫 - 远程桌面攻击防护卫士") + "</b> 的测试邮件。</p>");
            body.Append("<p>如果您收到本邮件, 说明告警邮箱配置正确, 攻击事件与恢复通知都能正常送达。</p>");
            body.Append(BuildFooter());

            // allowAutoDetect is true here, so if the configured mode fails, the full port and
            // mode sweep runs. A working combination then reaches ApplyDetectedSettings.
            MailResult result = Send(config, "【3389门卫】邮件配置测试成功", body.ToString(), true);
            if (result.Success)
            {
                appliedMode = MailAttempt.EncryptionName(result.UsedEncryption) + " / 端口 " + result.UsedPort;
                // Writes only when the success came from the sweep (ConfigShouldUpdate). A success
                // with the configured mode leaves the config untouched because it already matches.
                ApplyDetectedSettings(config, result);
            }
            return result;
        }

        /// <summary>
        /// 仅测试连接与账号认证, 不向真实收件人发信。
        /// 它只证明 服务器 + 账号 + 授权码 三者是否可用。
        /// </summary>
        public static MailResult TestConnection(GuardConfig config)
        {
            // Unlike Send, this never delivers mail and skips the separate first try of the
            // configured mode. The configured port still leads the sweep's port list, or 465 leads
            // when that is the configured port.
            MailResult result = new MailResult();
            if (config == null || config.Email == null)
            {
                result.Error = "邮件配置为空";
                return result;
            }
            string validateError;
            if (!Validate(config, out validateError))
            {
                result.Error = validateError;
                result.Diagnostics = validateError;
                return result;
            }

            StringBuilder log = new StringBuilder();
            log.AppendLine("连接测试(只验证服务器连通与账号认证, 不发送邮件)");
            log.AppendLine("SMTP 服务器: " + config.Email.SmtpHost);
            log.AppendLine("登录账号   : " + (string.IsNullOrEmpty(config.Email.UserName) ? "(空)" : config.Email.UserName));
            // Only the password length goes into the log, never its text.
            log.AppendLine("密码/授权码: " + (string.IsNullOrEmpty(config.Email.Password) ? "(空)" : "已填写(" + config.Email.Password.Length + " 位)"));
            log.AppendLine();

            MailAttempt okAttempt = RunAutoDetect(config, log, false, null, null, null);
            result.Diagnostics = log.ToString();

            if (okAttempt != null)
            {
                result.Success = true;
                result.UsedEncryption = okAttempt.Encryption;
                result.UsedPort = okAttempt.Port;
                // Set unconditionally because any success here came from the sweep, so the found
                // mode and port are written back even when they equal the configured ones.
                result.ConfigShouldUpdate = true;
                ApplyDetectedSettings(config, result);
                return result;
            }

            result.Error = "所有加密方式与端口组合都无法连接或认证";
            return result;
        }

        #endregion

        #region 组装邮件

        /// <summary>触发阻断时发送详细告警。</summary>
        public static MailResult SendDisableAlert(GuardConfig config, string machineName,
            List<FailedLogon> failures, int threshold, int windowSeconds,
            int disableMinutes, DateTime disabledUntil, string policyName, RdpToggleResult toggle)
        {
            // failures must not be null, since its Count is read directly. The body runs in this
            // order: header box, summary table, top-10 source and account tables, time range, the
            // tail of the failure list, and recovery instructions. It is then sent without the
            // fallback sweep.
            StringBuilder html = new StringBuilder();
            html.Append("<div style=\"border-left:5px solid #c0392b;background:#fdf2f2;padding:12px 16px;margin-bottom:16px;\">");
            html.Append("<h2 style=\"margin:0;color:#c0392b;font-size:18px;\">检测到远程桌面暴力破解攻击, 已自动关闭远程桌面连接</h2>");
            html.Append("</div>");

            html.Append("<table cellpadding=\"6\" cellspacing=\"0\" style=\"border-collapse:collapse;font-size:13px;\">");
            html.Append(Row("受保护主机", Escape(machineName)));
            html.Append(Row("触发时间", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
            html.Append(Row("命中策略", Escape(policyName)));
            // The window is shown in whole minutes with a floor of 1. For example, 30 seconds
            // divides to 0 and becomes 1, and 150 seconds gives 2 because integer division drops
            // the remainder.
            html.Append(Row("判定阈值", threshold + " 次失败登录 / " + Math.Max(1, windowSeconds / 60) + " 分钟"));
            html.Append(Row("实际统计", failures.Count + " 次审核失败"));
            html.Append(Row("处置动作", Escape(toggle == null ? "已关闭远程桌面连接功能" : toggle.Message)));
            html.Append(Row("临时关闭时长", disableMinutes + " 分钟"));
            html.Append(Row("预计自动恢复", disabledUntil.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
            // With no toggle result this cell shows a dash. Otherwise VerifiedClosed chooses
            // between the success text and the escaped VerifyDetail.
            html.Append(Row("处置效果实测", toggle == null ? "-" : (toggle.VerifiedClosed ? "已生效(3389 端口已无法连接)" : "未生效, 已自动补救: " + Escape(toggle.VerifyDetail))));
            html.Append("</table>");

            // 按来源 IP 与按账户聚合。
            Dictionary<string, int> sourceCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Both maps ignore case, so "Admin" and "admin" count as one key. The spelling
            // inserted first is the one displayed, because the indexer setter keeps the stored
            // key.
            Dictionary<string, int> userCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // The sentinels stay unchanged only when the list is empty, which the check below uses
            // to omit the time range.
            DateTime begin = DateTime.MaxValue, end = DateTime.MinValue;
            foreach (FailedLogon f in failures)
            {
                string src = f.SourceText;
                // Seeding a new key with 0 lets the increment below use the indexer without a
                // KeyNotFoundException.
                if (!sourceCount.ContainsKey(src)) { sourceCount[src] = 0; }
                sourceCount[src]++;
                string usr = f.UserText;
                if (!userCount.ContainsKey(usr)) { userCount[usr] = 0; }
                userCount[usr]++;
                if (f.Time < begin) { begin = f.Time; }
                if (f.Time > end) { end = f.Time; }
            }

            html.Append("<h3 style=\"font-size:15px;margin:20px 0 8px 0;\">攻击来源统计(TOP 10)</h3>");
            html.Append("<table cellpadding=\"6\" cellspacing=\"0\" style=\"border-collapse:collapse;font-size:13px;\">");
            html.Append("<tr style=\"background:#34495e;color:#fff;\"><th align=\"left\">来源 IP / 主机</th><th align=\"left\">失败次数</th></tr>");
            // TopN orders by count descending and breaks ties alphabetically ignoring case,
            // keeping at most 10 rows.
            foreach (KeyValuePair<string, int> kv in TopN(sourceCount, 10))
            {
                html.Append("<tr><td>" + Escape(kv.Key) + "</td><td>" + kv.Value + "</td></tr>");
            }
            html.Append("</table>");

            html.Append("<h3 style=\"font-size:15px;margin:20px 0 8px 0;\">被尝试的账户(TOP 10)</h3>");
            html.Append("<table cellpadding=\"6\" cellspacing=\"0\" style=\"border-collapse:collapse;font-size:13px;\">");
            html.Append("<tr style=\"background:#34495e;color:#fff;\"><th align=\"left\">账户</th><th align=\"left\">失败次数</th></tr>");
            foreach (KeyValuePair<string, int> kv in TopN(userCount, 10))
            {
                html.Append("<tr><td>" + Escape(kv.Key) + "</td><td>" + kv.Value + "</td></tr>");
            }
            html.Append("</table>");

            if (begin != DateTime.MaxValue)
            {
                html.Append("<p style=\"font-size:13px;\">攻击时间范围: <b>"
                    + begin.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "</b> 至 <b>"
                    + end.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "</b></p>");
            }

            // A missing email config and a configured value below 1 both fall back to 200 detail
            // rows.
            int maxInMail = (config != null && config.Email != null) ? config.Email.MaxFailuresInMail : 200;
            if (maxInMail < 1) { maxInMail = 200; }
            html.Append("<h3 style=\"font-size:15px;margin:20px 0 8px 0;\">审核失败明细(共 "
                + failures.Count + " 条, 展示最近 " + Math.Min(maxInMail, failures.Count) + " 条)</h3>");
            html.Append("<table cellpadding=\"5\" cellspacing=\"0\" style=\"border-collapse:collapse;font-size:12px;width:100%;\">");
            html.Append("<tr style=\"background:#34495e;color:#fff;\"><th align=\"left\">时间</th><th align=\"left\">账户</th><th align=\"left\">来源</th><th align=\"left\">登录类型</th><th align=\"left\">事件</th><th align=\"left\">记录号</th></tr>");

            // Renders the tail of the list. With 350 failures and a limit of 200, start is 150 and
            // indexes 150 to 349 are shown. With 40 failures, start is 0 and all are shown.
            int start = Math.Max(0, failures.Count - maxInMail);
            for (int i = start; i < failures.Count; i++)
            {
                FailedLogon item = failures[i];
                // Striping counts from start, so the first rendered row is always white whatever
                // its index in the full list.
                string rowBg = ((i - start) % 2 == 0) ? "#ffffff" : "#f5f6f7";
                html.Append("<tr style=\"background:" + rowBg + ";\">");
                html.Append("<td>" + item.Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "</td>");
                html.Append("<td>" + Escape(item.UserText) + "</td>");
                html.Append("<td>" + Escape(item.SourceText) + "</td>");
                html.Append("<td>" + Escape(item.LogonTypeText) + "</td>");
                html.Append("<td>" + item.EventId + "</td>");
                html.Append("<td>" + item.RecordId + "</td>");
                html.Append("</tr>");
            }
            html.Append("</table>");

            html.Append("<p style=\"font-size:13px;background:#fef9e7;border-left:4px solid #f1c40f;padding:10px;\">"
                + "<b>如何提前恢复远程桌面:</b> 结束攻击后, 可在服务器本机打开本程序点击\"立即恢复远程桌面连接\", 或在本机以管理员身份执行: "
                + "<code>3389wardenService.exe --force-enable</code>。也可以在\"系统属性 - 远程\"中把\"远程桌面\"重新勾选为允许。到期后系统会自动恢复。</p>");
            html.Append(BuildFooter());

            // The subject stays plain text here. WrapHtml escapes it where it lands in the HTML
            // title.
            string subject = "【安全告警】" + machineName + " 遭遇远程桌面攻击, 已关闭远程桌面 " + disableMinutes + " 分钟";
            // allowAutoDetect is false, so if a non-Auto configured mode fails, the alert is
            // reported failed at once. With Auto, step 1 is skipped and the sweep still runs.
            MailResult result = Send(config, subject, html.ToString(), false);
            // Writes back only after a sweep success, which here can only happen when the
            // configured encryption is Auto.
            ApplyDetectedSettings(config, result);
            return result;
        }

        /// <summary>临时关闭到期、远程桌面恢复后发送的通知。</summary>
        public static MailResult SendRecoverNotice(GuardConfig config, string machineName,
            DateTime disabledAt, DateTime recoveredAt, int failureCount)
        {
            // Builds a short status table from the given timestamps and count. No failure list is
            // needed, and the send follows the same no-fallback rules as the disable alert.
            StringBuilder html = new StringBuilder();
            html.Append("<div style=\"border-left:5px solid #27ae60;background:#f1faf3;padding:12px 16px;margin-bottom:16px;\">");
            html.Append("<h2 style=\"margin:0;color:#1e8449;font-size:18px;\">临时关闭时间已到, 远程桌面连接已自动恢复</h2>");
            html.Append("</div>");
            html.Append("<table cellpadding=\"6\" cellspacing=\"0\" style=\"border-collapse:collapse;font-size:13px;\">");
            html.Append(Row("受保护主机", Escape(machineName)));
            html.Append(Row("关闭开始", disabledAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
            html.Append(Row("恢复时间", recoveredAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
            html.Append(Row("本次攻击失败次数", failureCount.ToString(CultureInfo.InvariantCulture)));
            html.Append("</table>");
            html.Append("<p style=\"font-size:13px;\">远程桌面连接功能已恢复正常, 可以继续远程管理该主机。建议核查上述来源 IP, 必要时在防火墙或安全组中封禁, 并为账户启用强口令与登录失败锁定策略。</p>");
            html.Append(BuildFooter());

            MailResult result = Send(config, "【恢复通知】" + machineName + " 远程桌面连接已自动恢复", html.ToString(), false);
            ApplyDetectedSettings(config, result);
            return result;
        }

        /// <summary>
        /// 检测到攻击但尚未达到阻断阈值时发送的预警邮件。
        /// </summary>
        public static MailResult SendAttackNotice(GuardConfig config, string machineName,
            List<FailedLogon> failures, int threshold, int windowSeconds)
        {
            // failures must not be null. An empty list yields a detail table with only its header
            // row, because show becomes 0.
            StringBuilder html = new StringBuilder();
            html.Append("<div style=\"border-left:5px solid #e67e22;background:#fdf6ec;padding:12px 16px;margin-bottom:16px;\">");
            html.Append("<h2 style=\"margin:0;color:#b9770e;font-size:18px;\">检测到远程桌面登录失败, 次数尚未达到处置阈值</h2>");
            html.Append("</div>");

            html.Append("<table cellpadding=\"6\" cellspacing=\"0\" style=\"border-collapse:collapse;font-size:13px;\">");
            html.Append(Row("受保护主机", Escape(machineName)));
            html.Append(Row("统计窗口", Math.Max(1, windowSeconds / 60) + " 分钟"));
            html.Append(Row("当前失败次数", failures.Count.ToString(CultureInfo.InvariantCulture)));
            html.Append(Row("处置阈值", threshold.ToString(CultureInfo.InvariantCulture)));
            html.Append(Row("说明", "达到阈值后将自动关闭远程桌面连接"));
            html.Append("</table>");

            html.Append("<table cellpadding=\"5\" cellspacing=\"0\" style=\"border-collapse:collapse;font-size:12px;width:100%;\">");
            html.Append("<tr style=\"background:#34495e;color:#fff;\"><th align=\"left\">时间</th><th align=\"left\">账户</th><th align=\"left\">来源</th><th align=\"left\">登录类型</th></tr>");
            // Caps the detail table at the last 50 entries. With 80 failures, the loop covers
            // indexes 30 to 79.
            int show = Math.Min(50, failures.Count);
            for (int i = failures.Count - show; i < failures.Count; i++)
            {
                FailedLogon item = failures[i];
                html.Append("<tr><td>" + item.Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "</td>");
                html.Append("<td>" + Escape(item.UserText) + "</td>");
                html.Append("<td>" + Escape(item.SourceText) + "</td>");
                html.Append("<td>" + Escape(item.LogonTypeText) + "</td></tr>");
            }
            html.Append("</table>");
            html.Append(BuildFooter());

            string subject = "【安全提醒】" + machineName + " 出现远程桌面登录失败 " + failures.Count + " 次";
            MailResult result = Send(config, subject, html.ToString(), false);
            ApplyDetectedSettings(config, result);
            return result;
        }
        #endregion
        #region 探测实际可用的发送方式

        /// 自动探测时使用的常见 SMTP 端口优先级。
        private static readonly int[] AutoPorts = { 465, 587, 25, 994 };

        /// <summary>
        /// Records a sweep result in the in-memory config so later sends start with the working
        /// mode. The encryption enum's name is stored as text, and EnableSsl is true for both TLS
        /// modes and false for None.
        /// </summary>
        private static void ApplyDetectedSettings(GuardConfig config, MailResult result)
        {
            // Failures and successes from the configured mode are skipped, since the latter carry
            // ConfigShouldUpdate false.
            if (result == null || !result.Success || !result.ConfigShouldUpdate) { return; }
            if (config == null || config.Email == null) { return; }
            config.Email.Encryption = result.UsedEncryption.ToString();
            config.Email.SmtpPort = result.UsedPort;
            config.Email.EnableSsl = result.UsedEncryption == MailEncryption.StartTls
                || result.UsedEncryption == MailEncryption.ImplicitSsl;
        }


        /// <summary>发送一封邮件, 返回结果与诊断信息(诊断写日志, 便于排查)。</summary>
        public static MailResult Send(GuardConfig config, string subject, string htmlBody, bool allowAutoDetect)
        {
            // Checks run in order: null config, Validate, then recipient normalization. Each
            // failure returns early with Error set, and Diagnostics is set where there is text to
            // show.
            MailResult result = new MailResult();
            StringBuilder log = new StringBuilder();
            if (config == null || config.Email == null)
            {
                result.Error = "邮件配置为空";
                return result;
            }
            string validateError;
            if (!Validate(config, out validateError))
            {
                result.Error = validateError;
                result.Diagnostics = validateError;
                return result;
            }

            log.AppendLine("SMTP 服务器: " + config.Email.SmtpHost + ":" + config.Email.SmtpPort);
            log.AppendLine("发件人     : " + ResolveFrom(config));
            // Logs the raw configured list. Entries that do not parse are reported separately by
            // ValidateRecipients next.
            log.AppendLine("收件人     : " + string.Join(", ", config.Email.To.ToArray()));
            log.AppendLine("本机 TLS 支持: " + DescribeTls());
            log.AppendLine();

            // Recipients are reduced to bare addresses. If every entry is blank or unparsable, the
            // send stops here without opening any connection.
            List<string> recipients = ValidateRecipients(config, log);
            if (recipients.Count == 0)
            {
                result.Error = "没有有效的收件人邮箱地址";
                result.Diagnostics = log.ToString();
                return result;
            }

            // The full HTML page is built once and reused by every attempt in the sweep.
            string wrapped = WrapHtml(subject, htmlBody);
            // With Auto, step 1 is skipped and the sweep runs even when allowAutoDetect is false.
            MailEncryption preferred = MailAttempt.ParseEncryption(config.Email.Encryption, MailEncryption.Auto);

            // 1) 先按用户选择的方式试。
            if (preferred != MailEncryption.Auto)
            {
                MailAttempt first = TrySend(config, config.Email.SmtpPort, preferred, recipients, subject, wrapped);
                log.AppendLine("  " + first.Describe());
                if (first.Success)
                {
                    result.Success = true;
                    // ConfigShouldUpdate stays false because the configured mode and port already
                    // match what worked.
                    result.UsedEncryption = preferred;
                    result.UsedPort = config.Email.SmtpPort;
                    result.Diagnostics = log.ToString();
                    AppLog.Info("告警邮件已发送(" + MailAttempt.EncryptionName(preferred) + " 端口 " + config.Email.SmtpPort + ") -> " + string.Join(",", recipients.ToArray()));
                    return result;
                }
                // Keeps the first error so it is reported when the sweep is not allowed. If the
                // sweep runs and fails, the generic message replaces it.
                result.Error = first.Error;
                if (!allowAutoDetect)
                {
                    result.Diagnostics = log.ToString();
                    AppLog.Error("告警邮件发送失败: " + first.Error);
                    return result;
                }
                log.AppendLine("按配置的方式未成功, 开始自动尝试其它方式...");
            }

            // 2) 自动探测: 端口 × 加密方式 全组合轮询。
            MailAttempt okAttempt = RunAutoDetect(config, log, true, recipients, subject, wrapped);
            // Diagnostics are captured before the result is checked, so both outcomes carry the
            // full per-attempt log.
            result.Diagnostics = log.ToString();
            if (okAttempt != null)
            {
                result.Success = true;
                result.UsedEncryption = okAttempt.Encryption;
                result.UsedPort = okAttempt.Port;
                // Marks the result so that ApplyDetectedSettings, run by the callers, writes the
                // found mode and port back.
                result.ConfigShouldUpdate = true;
                AppLog.Info("告警邮件已发送(自动选择 " + MailAttempt.EncryptionName(okAttempt.Encryption)
                    + " 端口 " + okAttempt.Port + ") -> " + string.Join(",", recipients.ToArray()));
                return result;
            }

            result.Error = "所有加密方式与端口组合均发送失败";
            AppLog.Error("告警邮件发送失败: " + result.Error);
            return result;
        }

        /// <summary>
        /// 按"配置端口优先(465 除外), 然后 465/587/25/994"的顺序探测, 每个端口按 ModesForPort 给出的加密方式依次尝试,
        /// 第一个成功的组合即返回。
        /// </summary>
        private static MailAttempt RunAutoDetect(GuardConfig config, StringBuilder log, bool sendMail,
            List<string> recipients, string subject, string body)
        {
            // Port order examples: configured 587 gives 587, 465, 25, 994; configured 2525 gives
            // 2525, 465, 587, 25, 994; configured 465 gives 465, 587, 25, 994. In the last case
            // 465 is held back here and then comes first from AutoPorts. Contains keeps each port
            // once.
            List<int> ports = new List<int>();
            if (config.Email.SmtpPort > 0 && config.Email.SmtpPort != 465) { ports.Add(config.Email.SmtpPort); }
            foreach (int p in AutoPorts)
            {
                if (!ports.Contains(p)) { ports.Add(p); }
            }
            if (config.Email.SmtpPort > 0 && !ports.Contains(config.Email.SmtpPort))
            {
                ports.Add(config.Email.SmtpPort);
            }

            // 需要登录时, 明文方式只在用户明确选择"不加密"时参与探测, 避免账号密码在未加密连接上发送。
            bool allowPlain = string.IsNullOrEmpty(config.Email.UserName)
                || MailAttempt.ParseEncryption(config.Email.Encryption, MailEncryption.Auto) == MailEncryption.None;

            // ModesForPort yields three modes per port, and plain is dropped when not allowed, so
            // each port gets at most 3 attempts, or 2 without plain. Every attempt is logged, and
            // the first success ends the sweep.
            foreach (int port in ports)
            {
                foreach (MailEncryption mode in ModesForPort(port))
                {
                    if (mode == MailEncryption.None && !allowPlain) { continue; }
                    // sendMail chooses real delivery, used by Send, or the
                    // connect-and-authenticate probe, used by TestConnection. Recipients, subject
                    // and body are read only on the sending path.
                    MailAttempt attempt = sendMail
                        ? TrySend(config, port, mode, recipients, subject, body)
                        : TryConnect(config, port, mode);
                    log.AppendLine("  " + attempt.Describe());
                    if (attempt.Success)
                    {
                        log.AppendLine();
                        log.AppendLine("可用组合: " + MailAttempt.EncryptionName(attempt.Encryption) + " + 端口 " + attempt.Port
                            + (sendMail ? "(邮件已发出)" : "(连接与认证成功)"));
                        return attempt;
                    }
                }
            }

            // Reached only when every combination failed. The hints go into the caller's log, and
            // null tells the caller to report failure.
            log.AppendLine();
            log.AppendLine("没有找到可用组合。常见原因:");
            log.AppendLine("  1) 服务器地址写错(应为 smtp.exmail.qq.com 这类, 不要带 http:// 或空格);");
            log.AppendLine("  2) 账号或密码错误: 163/QQ 邮箱必须填写\"授权码\"而不是登录密码;");
            log.AppendLine("  3) 本机无法访问外网 25/465/587 端口(云服务器安全组、机房策略或本地防火墙拦截);");
            log.AppendLine("  4) 发件人地址与登录账号不属于同一域名(部分企业邮要求一致);");
            log.AppendLine("  5) 邮箱服务商侧尚未开启 SMTP 服务(需登录网页邮箱设置开启)。");
            return null;
        }

        /// <summary>根据端口推荐的加密方式顺序。</summary>
        private static List<MailEncryption> ModesForPort(int port)
        {
            // Ports 465 and 994 expect TLS from the first byte, so implicit TLS leads there; every
            // other port tries STARTTLS first. Each list still holds all three modes, so an
            // unusual server setup can still be found.
            List<MailEncryption> list = new List<MailEncryption>();
            if (port == 465 || port == 994)
            {
                list.Add(MailEncryption.ImplicitSsl);
                list.Add(MailEncryption.None);
                list.Add(MailEncryption.StartTls);
            }
            else
            {
                list.Add(MailEncryption.StartTls);
                list.Add(MailEncryption.None);
                list.Add(MailEncryption.ImplicitSsl);
            }
            return list;
        }

        /// <summary>连接+认证探测(用于自动探测阶段)。</summary>
        private static MailAttempt TryConnect(GuardConfig config, int port, MailEncryption mode)
        {
            // Every failure path, thrown or returned, leaves Success false and fills Error, so
            // RunAutoDetect can simply move to the next combination.
            MailAttempt attempt = new MailAttempt();
            attempt.Port = port;
            attempt.Encryption = mode;
            try
            {
                if (mode == MailEncryption.ImplicitSsl)
                {
                    attempt.Stage = "隐式SSL连接与认证";
                    // Constructing the client already connects, reads the greeting and runs AUTH
                    // LOGIN when a user name is set. Reaching the end of this block therefore
                    // means the probe passed.
                    using (ImplicitSslMailClient probe = new ImplicitSslMailClient(
                        config.Email.SmtpHost, port, config.Email.UserName, config.Email.Password,
                        TimeSpan.FromSeconds(SmtpTimeoutSeconds)))
                    {
                        // 仅认证成功, 不额外发送。
                    }
                    attempt.Success = true;
                    return attempt;
                }
                attempt.Stage = "连接与认证";
                using (SmtpClient client = BuildClient(config, port, mode))
                using (MailMessage probe = new MailMessage())
                {
                    // Uses the same sender fallback as real mail, through ResolveFrom.
                    probe.From = new MailAddress(ResolveFrom(config));
                    probe.To.Add(new MailAddress("no-reply@example.invalid"));
                    probe.Subject = "connection probe";
                    probe.Body = "probe";
                    // SmtpClient 没有"只握手不发送"的公开入口, 这里向不存在的地址发送探针, 根据返回码判断连接与认证是否可用。
                    try
                    {
                        client.Send(probe);
                        // A plain success means the server accepted the probe message itself.
                        attempt.Success = true;
                        return attempt;
                    }
                    catch (SmtpException ex)
                    {
                        // 只有收件人被拒是服务器对探针的应答, 视为连接与认证可用; 其它 SMTP 错误(连不上、
                        // 超时、认证失败、要求先 STARTTLS、服务器不支持 STARTTLS 等): 当前组合不可用。
                        if (!(ex is SmtpFailedRecipientException))
                        {
                            attempt.Error = Flatten(ex);
                            return attempt;
                        }
                        attempt.Success = true;
                        return attempt;
                    }
                }
            }
            catch (Exception ex)
            {
                // Also catches failures outside the SMTP send, such as a From value that
                // MailAddress cannot parse.
                attempt.Error = Flatten(ex);
                return attempt;
            }
        }

        /// <summary>实际投递一封邮件。</summary>
        private static MailAttempt TrySend(GuardConfig config, int port, MailEncryption mode,
            List<string> recipients, string subject, string body)
        {
            // Implicit TLS uses the nested socket client; every other mode goes through SmtpClient
            // with a MailMessage. Both clients are disposed before Success is set, so an exception
            // during disposal also counts as a failed attempt.
            MailAttempt attempt = new MailAttempt();
            attempt.Port = port;
            attempt.Encryption = mode;
            try
            {
                if (mode == MailEncryption.ImplicitSsl)
                {
                    attempt.Stage = "隐式SSL投递";
                    using (ImplicitSslMailClient client = new ImplicitSslMailClient(
                        config.Email.SmtpHost, port, config.Email.UserName, config.Email.Password,
                        TimeSpan.FromSeconds(SmtpTimeoutSeconds)))
                    {
                        // Recipients arrive already reduced to bare addresses by
                        // ValidateRecipients, so each RCPT carries a plain address.
                        client.Send(ResolveFrom(config), ResolveFromName(config), recipients, subject, body);
                    }
                    attempt.Success = true;
                    return attempt;
                }
                attempt.Stage = "投递";
                using (SmtpClient client = BuildClient(config, port, mode))
                using (MailMessage message = BuildMessage(config, recipients, subject, body))
                {
                    client.Send(message);
                }
                attempt.Success = true;
                return attempt;
            }
            catch (Exception ex)
            {
                // Flatten keeps up to four levels of inner exceptions, so the underlying socket or
                // TLS error shows in the log.
                attempt.Error = Flatten(ex);
                return attempt;
            }
        }

        /// <summary>构建用内置 .NET SmtpClient 的客户端(用于非隐式SSL模式)。</summary>
        private static SmtpClient BuildClient(GuardConfig config, int port, MailEncryption mode)
        {
            // Sets the process-wide TLS versions before this client connects.
            EnableModernTls();

            SmtpClient client = new SmtpClient(config.Email.SmtpHost, port);
            client.DeliveryMethod = SmtpDeliveryMethod.Network;
            client.Timeout = SmtpTimeoutSeconds * 1000;
            // STARTTLS 由 EnableSsl 表示; 用户名为空时不设置凭据。
            client.EnableSsl = (mode == MailEncryption.StartTls);
            if (!string.IsNullOrEmpty(config.Email.UserName))
            {
                // Set to false in both branches so the process's own Windows credentials are never
                // offered to the mail server.
                client.UseDefaultCredentials = false;
                // A null password is sent as an empty string.
                client.Credentials = new NetworkCredential(config.Email.UserName, config.Email.Password ?? "");
            }
            else
            {
                client.UseDefaultCredentials = false;
            }
            return client;
        }

        /// <summary>
        /// Called before every SmtpClient and implicit-TLS connection. The setting is process-wide,
        /// and a failure to set it is only logged at debug level, so sending proceeds with whatever
        /// protocols were already in effect.
        /// </summary>
        private static void EnableModernTls()
        {
            // 同时启用 TLS1.0/1.1/1.2, 兼容仍在使用 TLS1.0 的老旧服务器。
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                    | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch (Exception ex)
            {
                AppLog.Debug("设置 TLS 协议版本失败: " + ex.Message);
            }
        }
        #endregion

        #region 组装邮件本体
        /// 把一封邮件组装成 MailMessage, 统一处理 UTF-8 编码、发件人显示名、X-Mailer 头。
        private static MailMessage BuildMessage(GuardConfig config, List<string> recipients,
            string subject, string body)
        {
            // Used only on the SmtpClient path. The implicit-TLS client writes its own headers,
            // including a different X-Mailer value.
            MailMessage message = new MailMessage();
            message.From = new MailAddress(ResolveFrom(config), ResolveFromName(config), Encoding.UTF8);
            foreach (string to in recipients)
            {
                // MailAddress throws on a bad address, but every entry here has already parsed
                // once in ValidateRecipients.
                message.To.Add(new MailAddress(to));
            }
            message.Subject = subject;
            message.SubjectEncoding = Encoding.UTF8;
            message.Body = body;
            message.BodyEncoding = Encoding.UTF8;
            message.IsBodyHtml = true;
            message.Headers.Add("X-Mailer", "3389门卫 - 远程桌面攻击防护卫士 v1.0.0");
            return message;
        }

        /// <summary>
        /// Fallback order: the configured From, then the login user name, then a local sender built
        /// from SafeDomain. For example, a machine named SRV01 yields the domain SRV01.local.
        /// </summary>
        private static string ResolveFrom(GuardConfig config)
        {
            string from = config.Email.From;
            if (string.IsNullOrEmpty(from)) { from = config.Email.UserName; }
            if (string.IsNullOrEmpty(from)) { from = "3389warden@" + SafeDomain(); }
            return from;
        }

        /// <summary>
        /// An empty display name falls back to the fixed program name.
        /// </summary>
        private static string ResolveFromName(GuardConfig config)
        {
            if (!string.IsNullOrEmpty(config.Email.FromDisplayName)) { return config.Email.FromDisplayName; }
            return "3389门卫";
        }

        /// <summary>
        /// Blank entries are skipped silently, and unparsable ones are logged and skipped. Each
        /// kept entry is reduced to MailAddress.Address, which drops any display-name part.
        /// Duplicates are not removed.
        /// </summary>
        private static List<string> ValidateRecipients(GuardConfig config, StringBuilder log)
        {
            List<string> list = new List<string>();
            foreach (string raw in config.Email.To)
            {
                string to = (raw ?? "").Trim();
                if (to.Length == 0) { continue; }
                try
                {
                    list.Add(new MailAddress(to).Address);
                }
                catch (Exception ex)
                {
                    log.AppendLine("收件人地址无效, 已跳过: " + to + " (" + ex.Message + ")");
                    AppLog.Warn("收件人地址无效: " + to);
                }
            }
            return list;
        }

        /// <summary>
        /// Checks only the host, a port in 1 to 65535 and a non-empty To list; user name, password
        /// and From may be empty. It assumes config and config.Email are non-null, which both
        /// callers check first.
        /// </summary>
        private static bool Validate(GuardConfig config, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(config.Email.SmtpHost))
            {
                error = "未填写 SMTP 服务器地址";
                return false;
            }
            if (config.Email.SmtpPort < 1 || config.Email.SmtpPort > 65535)
            {
                error = "SMTP 端口不合法: " + config.Email.SmtpPort;
                return false;
            }
            if (config.Email.To == null || config.Email.To.Count == 0)
            {
                error = "未配置收件人邮箱";
                return false;
            }
            return true;
        }

        /// <summary>把异常链拼成易读的多行文本, 便于定位是网络、证书还是认证问题。</summary>
        private static string Flatten(Exception ex)
        {
            // Walks at most four exceptions, outer to inner, joined by " <- ". For example, a
            // SmtpException wrapping an IOException wrapping a SocketException becomes
            // "SmtpException: ... <- IOException: ... <- SocketException: ...".
            StringBuilder sb = new StringBuilder();
            Exception cur = ex;
            int depth = 0;
            while (cur != null && depth < 4)
            {
                if (depth > 0) { sb.Append(" <- "); }
                sb.Append(cur.GetType().Name).Append(": ").Append(cur.Message);
                cur = cur.InnerException;
                depth++;
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Reports the current process-wide value, which reflects any earlier EnableModernTls call
        /// in this process. The first send of a run therefore logs the value before its own client
        /// sets it.
        /// </summary>
        private static string DescribeTls()
        {
            try
            {
                return ServicePointManager.SecurityProtocol.ToString();
            }
            catch
            {
                return "(未知)";
            }
        }

        /// <summary>
        /// Supplies the EHLO name and the last-resort sender domain. An empty machine name becomes
        /// localhost.local, and an exception yields plain localhost.
        /// </summary>
        private static string SafeDomain()
        {
            try
            {
                string name = Environment.MachineName;
                if (string.IsNullOrEmpty(name)) { name = "localhost"; }
                return name + ".local";
            }
            catch { return "localhost"; }
        }
        #endregion
        #region 邮件内容渲染

        /// <summary>
        /// Neither cell is escaped here. Callers pass text that is already escaped or built by the
        /// program, so any outside value must go through Escape first.
        /// </summary>
        private static string Row(string name, string value)
        {
            return "<tr><td style=\"background:#f0f3f5;border:1px solid #dde2e6;\"><b>" + name
                 + "</b></td><td style=\"border:1px solid #dde2e6;\">" + value + "</td></tr>";
        }

        /// <summary>
        /// Copies the map into a list, sorts it by count descending with ties broken by
        /// case-insensitive key, then trims it to n. Example with n of 2: counts a=3, B=5, c=3 sort
        /// to B 5, a 3, c 3, and B and a are kept.
        /// </summary>
        private static List<KeyValuePair<string, int>> TopN(Dictionary<string, int> map, int n)
        {
            List<KeyValuePair<string, int>> list = new List<KeyValuePair<string, int>>(map);
            list.Sort(delegate(KeyValuePair<string, int> a, KeyValuePair<string, int> b)
            {
                int cmp = b.Value.CompareTo(a.Value);
                if (cmp != 0) { return cmp; }
                return string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase);
            });
            if (list.Count > n) { list.RemoveRange(n, list.Count - n); }
            return list;
        }

        /// <summary>
        /// Only the subject is escaped. The body is inserted as-is because the builders produce it
        /// as HTML with each value escaped individually.
        /// </summary>
        private static string WrapHtml(string subject, string body)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>");
            sb.Append(Escape(subject));
            sb.Append("</title></head><body style=\"font-family:'Microsoft YaHei',Segoe UI,Arial,sans-serif;color:#2c3e50;margin:0;padding:0;\">");
            sb.Append("<div style=\"max-width:980px;margin:0 auto;padding:18px;\">");
            sb.Append(body);
            sb.Append("</div></body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// A shared closing block that every builder appends before Send wraps the page.
        /// </summary>
        private static string BuildFooter()
        {
            return "<hr style=\"border:none;border-top:1px solid #dde2e6;margin:22px 0 10px 0;\">"
                 + "<p style=\"font-size:12px;color:#7f8c8d;line-height:1.7;\">本邮件由 <b>" + Escape("3389门卫 - 远程桌面攻击防护卫士") + " v1.0.0</b> 自动发送, 请勿直接回复。<br>"
                 + Escape("Copyright (c) vendor.example") + " | " + Escape("https://www.vendor.example") + "<br>"
                 + "技术支持: " + Escape("support@vendor.example") + "</p>";
        }

        /// <summary>
        /// Ampersand is replaced first so the entities produced by the later replacements are not
        /// escaped again; "a&lt;b&amp;c" becomes "a&amp;lt;b&amp;amp;c". Null and empty both return
        /// empty, so missing values render as blank cells.
        /// </summary>
        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text)) { return ""; }
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        #endregion
        #region 隐式 SSL(SSL/TLS) SMTP 客户端

        /// <summary>
        /// A minimal SMTP client whose TLS handshake runs right after the TCP connect. The
        /// constructor does all connecting, greeting and optional authentication, so a new instance
        /// is ready for Send. Send ends the session with QUIT, which allows one message per
        /// instance.
        /// </summary>
        private sealed class ImplicitSslMailClient : IDisposable
        {
            /// <summary>
            /// Connection settings kept for Connect and for the text of timeout errors.
            /// </summary>
            private readonly string _host;
            private readonly int _port;
            private readonly string _user;
            private readonly string _password;
            /// <summary>
            /// Bounds both the TCP connect wait and every read and write on the TLS stream.
            /// </summary>
            private readonly TimeSpan _timeout;
            /// <summary>
            /// These are created in Connect in the order declared and released by Dispose in
            /// reverse order.
            /// </summary>
            private TcpClient _tcp;
            private SslStream _ssl;
            private StreamReader _reader;
            private StreamWriter _writer;

            /// <summary>
            /// Stores the settings and connects at once, so any connect, TLS or authentication
            /// failure surfaces as an exception from the constructor.
            /// </summary>
            public ImplicitSslMailClient(string host, int port, string user, string password, TimeSpan timeout)
            {
                _host = host;
                _port = port;
                _user = user;
                _password = password;
                _timeout = timeout;
                Connect();
            }

            /// <summary>
            /// The order matters: TCP connect, TLS handshake, the 220 greeting read over the
            /// encrypted stream, then authentication when a user name is set.
            /// </summary>
            private void Connect()
            {
                EnableModernTls();
                _tcp = new TcpClient();
                // BeginConnect with a timed wait bounds the connect time, which a plain
                // TcpClient.Connect call does not.
                IAsyncResult ar = _tcp.BeginConnect(_host, _port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne((int)_timeout.TotalMilliseconds, false))
                {
                    throw new TimeoutException("连接 " + _host + ":" + _port + " 超时(可能是网络不通, 或安全组/防火墙不允许该端口出网)");
                }
                // EndConnect rethrows a refused or failed connection as a SocketException.
                _tcp.EndConnect(ar);
                _ssl = new SslStream(_tcp.GetStream(), false);
                _ssl.ReadTimeout = (int)_timeout.TotalMilliseconds;
                _ssl.WriteTimeout = (int)_timeout.TotalMilliseconds;
                // No validation callback is passed, so the server certificate must pass the
                // default checks for _host or the handshake throws.
                _ssl.AuthenticateAsClient(_host);
                _reader = new StreamReader(_ssl, Encoding.UTF8);
                // UTF8Encoding(false) keeps a byte order mark out of the first command. AutoFlush
                // sends each line immediately, so Expect never waits on data still in the buffer.
                _writer = new StreamWriter(_ssl, new UTF8Encoding(false));
                _writer.AutoFlush = true;
                Expect("220");

                if (!string.IsNullOrEmpty(_user))
                {
                    Authenticate();
                }
            }

            /// <summary>
            /// A null line means the server closed the stream. Turning it into an IOException stops
            /// Expect from looping on nulls.
            /// </summary>
            private string ReadLine()
            {
                string line = _reader.ReadLine();
                if (line == null) { throw new IOException("SMTP 服务器意外断开连接"); }
                return line;
            }

            /// <summary>
            /// Reads a possibly multi-line reply and checks only its final line. For an EHLO reply
            /// of "250-host", "250-AUTH LOGIN", "250 OK", it reads three lines and matches the
            /// third. Another code throws with the server's text, and 200 continuation lines with
            /// no final line also throw.
            /// </summary>
            private string Expect(string expectedCode)
            {
                string line = null;
                for (int i = 0; i < 200; i++)
                {
                    line = ReadLine();
                    // 最后一行无连接符 "-", 前三位即为本次响应码。
                    if (line.Length >= 3 && !(line.Length > 3 && line[3] == '-'))
                    {
                        if (!line.StartsWith(expectedCode, StringComparison.Ordinal))
                        {
                            throw new InvalidOperationException("SMTP 返回: " + line.Trim() + " (期望 " + expectedCode + ")");
                        }
                        return line;
                    }
                }
                throw new InvalidOperationException("SMTP 响应行过多: " + line);
            }

            /// <summary>
            /// WriteLine ends the command with Environment.NewLine, which is CRLF on Windows, as
            /// SMTP requires.
            /// </summary>
            private void Command(string text, string expectedCode)
            {
                _writer.WriteLine(text);
                Expect(expectedCode);
            }

            /// <summary>
            /// Sends EHLO, then AUTH LOGIN. The server prompts with 334 for the user name and the
            /// password, each sent as base64 of its UTF-8 bytes (user "bob" becomes "Ym9i"), and
            /// 235 confirms login. Any other reply throws, which TryConnect and TrySend record as a
            /// failed combination.
            /// </summary>
            private void Authenticate()
            {
                Command("EHLO " + SafeDomain(), "250");
                // 使用 AUTH LOGIN 认证。
                Command("AUTH LOGIN", "334");
                Command(Convert.ToBase64String(Encoding.UTF8.GetBytes(_user)), "334");
                Command(Convert.ToBase64String(Encoding.UTF8.GetBytes(_password ?? "")), "235");
            }

            /// <summary>
            /// EHLO is sent here only when no login took place, since Authenticate already sent it.
            /// Each recipient must get 250; a rejected one throws before DATA, so the message goes
            /// to none of them.
            /// </summary>
            public void Send(string from, string fromName, List<string> recipients, string subject, string body)
            {
                if (string.IsNullOrEmpty(_user))
                {
                    Command("EHLO " + SafeDomain(), "250");
                }
                Command("MAIL FROM:<" + from + ">", "250");
                foreach (string to in recipients)
                {
                    Command("RCPT TO:<" + to + ">", "250");
                }
                Command("DATA", "354");

                // 组装邮件头 + 主题/发件人人名的 UTF-8 MIME 编码, 避免部分服务器不支持 SMTPUTF8 时的编码报错。
                StringBuilder data = new StringBuilder();
                // The display name and subject go through EncodeHeader, while the addresses are
                // written as given.
                data.Append("From: " + EncodeHeader(fromName) + " <" + from + ">\r\n");
                data.Append("To: " + string.Join(", ", recipients.ToArray()) + "\r\n");
                data.Append("Subject: " + EncodeHeader(subject) + "\r\n");
                data.Append("Date: " + DateTime.Now.ToString("r", CultureInfo.InvariantCulture) + "\r\n");
                data.Append("MIME-Version: 1.0\r\n");
                data.Append("Content-Type: text/html; charset=UTF-8\r\n");
                data.Append("Content-Transfer-Encoding: base64\r\n");
                data.Append("X-Mailer: 3389warden 1.0.0\r\n");
                data.Append("\r\n");
                // The body is sent as base64 of its UTF-8 bytes, split into lines of at most 76
                // characters. For example, a 200-character encoding becomes lines of 76, 76 and
                // 48.
                string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(body));
                for (int i = 0; i < b64.Length; i += 76)
                {
                    data.Append(b64.Substring(i, Math.Min(76, b64.Length - i))).Append("\r\n");
                }
                // 单独一行的 "." 表示数据终止, 文本里的 "\r\n." 需要双写转义为 "..", 这里统一处理一遍确保安全。
                string payload = data.ToString().Replace("\r\n.", "\r\n..");
                _writer.Write(payload);
                // Writes the end-of-data sequence after the payload, which already ends in CRLF.
                // The 250 that follows confirms the server accepted the message.
                _writer.Write("\r\n.\r\n");
                Expect("250");
                try { Command("QUIT", "221"); } catch { /* 邮件已发出, QUIT 失败无碍 */ }
            }

            /// <summary>
            /// Pure ASCII text is returned unchanged. Any character above 127 turns the whole value
            /// into one UTF-8 base64 encoded word of the form =?UTF-8?B?...?=.
            /// </summary>
            private static string EncodeHeader(string text)
            {
                if (string.IsNullOrEmpty(text)) { return ""; }
                bool ascii = true;
                foreach (char c in text) { if (c > 127) { ascii = false; break; } }
                if (!ascii)
                {
                    return "=?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) + "?=";
                }
                return text;
            }

            /// <summary>
            /// Each release sits in its own try, so a failure, for instance on a stream the writer
            /// already closed, does not skip the remaining releases.
            /// </summary>
            public void Dispose()
            {
                try { if (_writer != null) { _writer.Dispose(); } } catch { }
                try { if (_reader != null) { _reader.Dispose(); } } catch { }
                try { if (_ssl != null) { _ssl.Dispose(); } } catch { }
                try { if (_tcp != null) { _tcp.Close(); } } catch { }
            }
        }
        #endregion
    }
}
