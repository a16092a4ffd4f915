/*
 * Reads failed-logon, Kerberos pre-authentication failure and lockout events from the Windows
 * Security log and turns each one into a FailedLogon. Scan first runs an XPath query through
 * EventLogReader, reading newest first and parsing each record's XML with a filler chosen by event
 * ID. If that throws anything other than UnauthorizedAccessException, Scan falls back to
 * enumerating EventLog entries and parsing their message text. Both paths stop at the since bound,
 * pass items through the caller's LogonFilter, return them oldest first and write their counts
 * into the shared LogScanResult. CanRead is an independent probe that needs no prior call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Xml;

namespace Alnoza.Warden
{
    /// <summary>
    /// 事件日志读取与解析。
    /// 数据来自 Security 审计日志：
    ///   4625 账户登录失败   4771 Kerberos 预身份验证失败   4740 账户被锁定
    /// </summary>
    public static class SecurityLogReader
    {
        private const string SecurityLogName = "Security";
        // 覆盖三种关键事件：失败登录、Kerberos 失败、账户锁定
        private const string EventQuery = "*[System[(EventID=4625 or EventID=4771 or EventID=4740)]]";

        /// <summary>探测当前进程是否有权读取安全日志</summary>
        public static bool CanRead(out string error)
        {
            error = null;
            try
            {
                var q = new EventLogQuery(SecurityLogName, PathType.LogName, "*[System[(EventID=4625)]]");
                q.TolerateQueryErrors = true;
                using (var reader = new EventLogReader(q))
                {
                    // Only one 4625 event is read. An empty log makes ReadEvent return null and
                    // still counts as readable, so true means the query opened, not that any
                    // events exist.
                    var first = reader.ReadEvent();
                    if (first != null) first.Dispose();
                }
                return true;
            }
            catch (UnauthorizedAccessException ex)
            {
                // An access denial gets its own message. Any other exception lands in the next
                // branch.
                error = "访问安全日志被拒绝: " + ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                error = "读取安全日志失败: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 读取安全日志中的关键事件, 结构化解析后返回。
        /// </summary>
        public static LogScanResult Scan(DateTime since, LogonFilter filter, int maxRecords)
        {
            var result = new LogScanResult();
            // The start time is taken before the try, so ElapsedMs covers the fallback attempt too
            // and is set on every outcome.
            var started = DateTime.Now;
            try
            {
                result.Records = ScanStructured(since, filter, maxRecords, result);
                result.Success = true;
            }
            catch (UnauthorizedAccessException ex)
            {
                // An access denial skips the legacy fallback. Success is not assigned here, and
                // AccessDenied lets callers tell this case apart from other errors.
                result.AccessDenied = true;
                result.Error = "无权读取安全日志: " + ex.Message +
                               " (请确认程序以管理员或本地系统账户运行)";
                AppLog.Warn(result.Error);
            }
            catch (Exception ex)
            {
                // Any other failure, even one after some records were read, rescans from scratch.
                // ScanStructured writes MaxRecordId and FilteredOut only at its end, so nothing
                // partial reaches the result.
                AppLog.Warn("结构化日志查询失败, 尝试兼容模式: " + ex.Message);
                // 降级方案：旧式枚举
                try
                {
                    result.Records = ScanLegacy(since, filter, maxRecords, result);
                    result.Success = true;
                    // The fallback sets Error to an empty string on success, while the structured
                    // path leaves Error unassigned.
                    result.Error = "";
                }
                catch (Exception ex2)
                {
                    result.Error = "读取安全日志失败: " + ex2.Message;
                    // A fallback that also fails for lack of rights still flags AccessDenied.
                    if (ex2 is UnauthorizedAccessException) result.AccessDenied = true;
                    AppLog.Error(result.Error);
                }
            }
            result.ElapsedMs = (DateTime.Now - started).TotalMilliseconds;
            return result;
        }

        // ------------------------------------------------------------------ 结构化 (主方案)

        private static List<FailedLogon> ScanStructured(
            DateTime since, LogonFilter filter, int maxRecords, LogScanResult result)
        {
            var list = new List<FailedLogon>();
            // scanned counts every record read, including dropped ones, so maxRecords caps reads
            // rather than results. A maxRecords of 0 or less reads nothing.
            int scanned = 0, dropped = 0;
            long maxId = 0;

            var query = new EventLogQuery(SecurityLogName, PathType.LogName, EventQuery);
            query.TolerateQueryErrors = true;
            // Newest-first order is what makes the early break on since valid.
            query.ReverseDirection = true;   // 从新到旧

            using (var reader = new EventLogReader(query))
            {
                while (scanned < maxRecords)
                {
                    var record = reader.ReadEvent();
                    if (record == null) break;
                    try
                    {
                        scanned++;
                        // A missing RecordId counts as 0. maxId is updated before the time check,
                        // so it includes the first record older than since that ends the loop, and
                        // also records later dropped by parsing or by the filter.
                        long rid = record.RecordId.HasValue ? record.RecordId.Value : 0;
                        if (rid > maxId) maxId = rid;

                        var created = record.TimeCreated.HasValue ? record.TimeCreated.Value : DateTime.MinValue;
                        // 已按时间倒序, 一旦早于水位即可停止
                        if (created != DateTime.MinValue && created < since) break;

                        var item = ParseRecord(record);
                        if (item == null) { dropped++; continue; }

                        item.RecordId = rid;
                        if (item.Time == DateTime.MinValue) item.Time = created;
                        // This second check uses the XML-derived time, which can differ from
                        // TimeCreated. A time still at MinValue is below any since except
                        // MinValue, so undated records are dropped.
                        if (item.Time < since) { dropped++; continue; }

                        if (!filter.Accept(item)) { dropped++; continue; }
                        list.Add(item);
                    }
                    finally { record.Dispose(); }
                }
            }

            // Reading newest first left the list in reverse order.
            list.Reverse();                  // 恢复时间正序, 便于界面/报告展示
            // These are written only when the loop completes; an exception leaves them untouched.
            result.MaxRecordId = maxId;
            result.FilteredOut = dropped;
            return list;
        }

        private static FailedLogon ParseRecord(EventRecord record)
        {
            var item = new FailedLogon();
            item.EventId = record.Id;
            item.Time = record.TimeCreated.HasValue ? record.TimeCreated.Value : DateTime.MinValue;

            string xml = record.ToXml();
            // Empty XML yields null, which the caller counts as dropped.
            if (string.IsNullOrEmpty(xml)) return null;

            var doc = new XmlDocument();
            doc.LoadXml(xml);

            // 以事件 XML 中的 EventID 为准
            string idText = SelectText(doc, "*/System/EventID");
            int eventIdTag;
            // The XML EventID replaces record.Id only when it parses as an integer; otherwise
            // record.Id stays.
            if (!string.IsNullOrEmpty(idText) && int.TryParse(idText, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out eventIdTag))
            {
                item.EventId = eventIdTag;
            }

            string createdText = SelectText(doc, "*/System/TimeCreated/@SystemTime");
            DateTime created;
            // SystemTime is read as UTC, assumed so when the text has no offset, then converted to
            // local time, the same kind of value record.TimeCreated gives.
            if (!string.IsNullOrEmpty(createdText) && DateTime.TryParse(
                createdText, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out created))
            {
                item.Time = created.ToLocalTime();
            }

            switch (item.EventId)
            {
                case 4625: FillFrom4625(doc, item); break;
                case 4771: FillFrom4771(doc, item); break;
                case 4740: FillFrom4740(doc, item); break;
                // Any other ID returns null and is counted as dropped by the caller.
                default: return null;
            }

            // LogonType 0 = 未指定, 按来源 IP 推断: 有来源 IP 则 3, 无则 2
            if (item.LogonType == 0 && item.EventId == 4625)
            {
                // Only 4625 needs this, because the 4771 and 4740 fillers set 3 themselves. A
                // LogonType that ToInt could not parse also arrives here as 0.
                item.LogonType = string.IsNullOrEmpty(item.SourceIp) ? 2 : 3;
            }
            item.RemoteDesktop = FailedLogon.IsRemoteLogonType(item.LogonType);
            return item;
        }

        private static void FillFrom4625(XmlDocument doc, FailedLogon item)
        {
            // local-name() matching ignores the event XML namespace. If a Name appears twice, the
            // last value wins.
            var nodes = doc.SelectNodes("//*[local-name()='EventData']/*[local-name()='Data']");
            if (nodes != null)
            foreach (XmlNode node in nodes)
            {
                string name = Attr(node, "Name");
                string val = node.InnerText == null ? "" : node.InnerText.Trim();
                // Data elements without a Name attribute are skipped.
                if (name == null) continue;
                switch (name)
                {
                    case "TargetUserName": item.UserName = val; break;
                    case "TargetDomainName": item.Domain = val; break;
                    // SubjectUserName fills Domain only while no domain has been seen, so the
                    // result depends on element order: a TargetDomainName that comes later
                    // overwrites it.
                    case "SubjectUserName": if (string.IsNullOrEmpty(item.Domain)) item.Domain = val; break;
                    case "IpAddress": item.SourceIp = CleanPlaceholder(val); break;
                    case "IpPort": item.SourcePort = CleanPlaceholder(val); break;
                    case "WorkstationName": item.Workstation = CleanPlaceholder(val); break;
                    case "LogonType": item.LogonType = ToInt(val); break;
                    case "ProcessName": item.ProcessName = val; break;
                    case "AuthenticationPackageName": item.AuthPackage = val; break;
                    // Status / SubStatus 为十六进制文本, 如 "0xc0000064"
                    case "Status":    item.Status    = val; break;
                    case "SubStatus": item.SubStatus = val; break;
                }
            }
            // Only SubStatus decides UnknownUser; Status is stored but not consulted.
            item.UnknownUser = ComputeUnknownUser(item);
        }

        private static void FillFrom4771(XmlDocument doc, FailedLogon item)
        {
            var nodes = doc.SelectNodes("//*[local-name()='EventData']/*[local-name()='Data']");
            if (nodes != null)
            foreach (XmlNode node in nodes)
            {
                string name = Attr(node, "Name");
                string val = node.InnerText == null ? "" : node.InnerText.Trim();
                if (name == null) continue;
                switch (name)
                {
                    // 用户: TargetUserName; Domain 为空时以 TargetSid 代替
                    case "TargetUserName": item.UserName = val; break;
                    case "TargetSid": if (string.IsNullOrEmpty(item.Domain)) item.Domain = val; break;
                    case "IpAddress": item.SourceIp = CleanPlaceholder(val); break;
                    // 4771 没有 SubStatus, 只取 Status
                    case "Status": item.Status = val; break;
                }
            }
            // Kerberos 预身份验证按网络登录计, LogonType 记为 3
            item.LogonType = 3;
            if (string.IsNullOrEmpty(item.Workstation)) item.Workstation = "";
            // The comparison ignores case, so "0X18" matches. A Status missing from the event also
            // counts as unknown.
            item.UnknownUser = string.IsNullOrEmpty(item.Status)
                                || item.Status.Equals("0x6", StringComparison.OrdinalIgnoreCase)
                                || item.Status.Equals("0x18", StringComparison.OrdinalIgnoreCase);
        }

        private static void FillFrom4740(XmlDocument doc, FailedLogon item)
        {
            var nodes = doc.SelectNodes("//*[local-name()='EventData']/*[local-name()='Data']");
            if (nodes != null)
            foreach (XmlNode node in nodes)
            {
                string name = Attr(node, "Name");
                string val = node.InnerText == null ? "" : node.InnerText.Trim();
                if (name == null) continue;
                switch (name)
                {
                    case "TargetUserName": item.UserName = val; break;
                    case "TargetDomainName": item.Domain = val; break;
                    // A "-" placeholder becomes an empty Workstation. The break runs whether or
                    // not the if assigned a value.
                    case "SubjectUserName":      // 锁定动作发起者
                        if (string.IsNullOrEmpty(item.Workstation))
                            item.Workstation = CleanPlaceholder(val); break;
                }
            }
            // With LogonType 3, IsRemoteLogonType in ParseRecord decides RemoteDesktop for
            // lockouts.
            item.LogonType = 3;
            item.UnknownUser = true;   // 锁定事件一律标记
        }

        /// <summary>
        /// 按 Windows 子状态码判定 UnknownUser:
        ///   0xC0000064 USER_NOT_FOUND
        ///   0xC0000234 ACCOUNT_LOCKED_OUT
        ///   0xC0000072 ACCOUNT_DISABLED
        ///   0xC000006F INVALID_LOGON_HOURS
        ///   0xC0000070 INVALID_WORKSTATION
        /// </summary>
        private static bool ComputeUnknownUser(FailedLogon item)
        {
            // A null SubStatus becomes "" and gives false. Uppercasing lets lowercase text such as
            // "0xc0000064" match "0XC0000064".
            string sub = (item.SubStatus ?? "").Trim().ToUpperInvariant();
            return sub == "0XC0000064"
                || sub == "0XC0000234"
                || sub == "0XC0000072"
                || sub == "0XC000006F"
                || sub == "0XC0000070";
        }

        private static string Attr(XmlNode node, string name)
        {
            // A null return makes every caller skip the node.
            if (node.Attributes == null) return null;
            var attr = node.Attributes[name];
            return attr == null ? null : attr.Value;
        }

        /// <summary>从事件 XML 中按 XPath 取文本值; XPath 不含前缀。</summary>
        private static string SelectText(XmlDocument doc, string xpath)
        {
            try
            {
                var node = doc.SelectSingleNode(xpath);
                // Attribute nodes return Value. Element nodes have a null Value, so their
                // InnerText is used instead. XPath exceptions are swallowed and return null, the
                // same as no match.
                return node == null ? null : (node.Value ?? node.InnerText);
            }
            catch { return null; }
        }

        /// <summary>空值与 "-" 占位符转为空串, 其余去掉首尾空白</summary>
        private static string CleanPlaceholder(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            string v = value.Trim();
            // For example, " - " becomes "" and " WS1 " becomes "WS1".
            return v == "-" ? "" : v;
        }

        private static int ToInt(string value)
        {
            int n;
            // Empty, non-numeric or overflowing text gives 0, which ParseRecord treats as an
            // unspecified logon type.
            return int.TryParse(value, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out n) ? n : 0;
        }

        // ------------------------------------------------------------------ 兼容模式

        /// <summary>
        /// 旧式枚举 EventLog 对象: 仅用于结构化查询不可用时的降级。
        /// 从最新日志倒序读取, 读够 maxRecords*4 或命中下界即停。
        /// </summary>
        private static List<FailedLogon> ScanLegacy(
            DateTime since, LogonFilter filter, int maxRecords, LogScanResult result)
        {
            var list = new List<FailedLogon>();

            var log = new EventLog(SecurityLogName);
            var entries = log.Entries;
            int total = entries.Count;
            int scanned = 0;
            int dropped = 0;

            // scanned counts only entries with the three IDs, so up to four times maxRecords
            // matching entries are parsed, and other entries do not count against the cap.
            for (int i = total - 1; i >= 0 && scanned < maxRecords * 4; i--)
            {
                var entry = entries[i];
                if (entry == null) continue;
                // Entries up to one minute older than since pass here. No later comparison with
                // since follows, so such entries can be returned.
                if (entry.TimeGenerated < since.AddMinutes(-1)) break; // 已倒序到水位之前一分钟

                // The InstanceId, cast to int, is compared directly with the event IDs.
                int tag = (int)entry.InstanceId;
                switch (tag)
                {
                    case 4625:
                    case 4771:
                    case 4740:
                        break;
                    default:
                        continue;
                }
                scanned++;

                var item = ParseLegacyEntry(entry);
                if (item == null) { dropped++; continue; }
                // Message parsing sets no time, so TimeGenerated always supplies it.
                item.Time = entry.TimeGenerated;
                // The entry's index is its record number, so the engine's de-duplication by record
                // number also holds here; MaxRecordId is left untouched.
                item.RecordId = entry.Index;

                if (!filter.Accept(item)) { dropped++; continue; }
                list.Add(item);
            }
            log.Dispose();
            list.Reverse();
            result.FilteredOut = dropped;
            return list;
        }

        /// <summary>
        /// 解析旧式 EventLog 条目的消息文本。
        /// </summary>
        private static FailedLogon ParseLegacyEntry(EventLogEntry entry)
        {
            // EventId is set before the try, so an empty or unparseable message still returns an
            // item carrying its ID. Parse errors are logged at debug level and the partly filled
            // item is returned.
            var item = new FailedLogon { EventId = (int)entry.InstanceId };
            try
            {
                string msg = entry.Message;
                // An empty message returns early, skipping the LogonType inference and the
                // UnknownUser check below.
                if (string.IsNullOrEmpty(msg)) return item;

                // 消息按行解析 "字段名: 值"，兼容中英文冒号
                string[] lines = msg.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string raw in lines)
                {
                    // The split happens only at the first ASCII or full-width colon, so values
                    // that contain colons, such as times, stay whole.
                    string[] kv = raw.Split(new[] { ':', '：' }, 2);
                    if (kv.Length != 2) continue;
                    string key = kv[0].Trim();
                    string val = kv[1].Trim();
                    // Lowercasing lets English keys match regardless of case. Chinese keys are
                    // unaffected.
                    string k = key.ToLowerInvariant();

                    // 账户名: 取最后一个不含 "安全" 的账户名字段
                    if (k.Contains("账户名") || k.Contains("account name"))
                    {
                        // The message lists the subject's account before the account whose logon
                        // failed. Names whose key contains "安全" are skipped, and the last
                        // remaining one is kept.
                        if (!k.Contains("安全"))
                            item.UserName = val;
                        continue;
                    }
                    // The last domain field is kept, for the same reason as the account name.
                    if (k.Contains("域") || k.Contains("domain"))
                    {
                        item.Domain = val;
                        continue;
                    }
                    if (k.Contains("源网络地址") || k.Contains("source network address"))
                    {
                        item.SourceIp = CleanPlaceholder(val);
                        continue;
                    }
                    if (k.Contains("源工作站") || k.Contains("source workstation"))
                    {
                        item.Workstation = CleanPlaceholder(val);
                        continue;
                    }
                    if (k.Contains("登录类型") || k.Contains("logon type"))
                    {
                        int lt;
                        // "3" gives 3, and text such as "10 - x" keeps only what comes before the
                        // first space or hyphen. This TryParse uses the current culture, unlike
                        // ToInt.
                        if (int.TryParse(val.Split(' ', '-')[0].Trim(), out lt)) item.LogonType = lt;
                        continue;
                    }
                    // This must come before the status check because "子状态" contains "状态" and would
                    // otherwise be stored as Status.
                    if (k.Contains("子状态") || k.Contains("sub status") || k.Contains("substatus"))
                    {
                        item.SubStatus = val;
                        continue;
                    }
                    // In English, only a key exactly equal to "status" matches here.
                    if (k.Contains("状态") || k == "status")
                    {
                        item.Status = val;
                        continue;
                    }
                }

                // Unlike ParseRecord, this inference applies to all three IDs, and UnknownUser
                // comes from SubStatus for 4771 and 4740 too, so legacy results for those events
                // can differ from structured ones.
                if (item.LogonType == 0)
                    item.LogonType = string.IsNullOrEmpty(item.SourceIp) ? 2 : 3;
                item.RemoteDesktop = FailedLogon.IsRemoteLogonType(item.LogonType);
                item.UnknownUser = ComputeUnknownUser(item);
            }
            catch (Exception ex)
            {
                AppLog.Debug("兼容模式解析事件失败: " + ex.Message);
            }
            return item;
        }
    }
}
