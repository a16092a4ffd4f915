/*
 * Holds one failed-logon record read from the security log and turns its raw fields into display
 * text: the user, the source, a logon-type label and a local-machine check. Both "-" and empty
 * count as missing. ToMap and FromMap convert the record to and from the plain dictionary form the
 * Json class reads and writes, which is how recent failures are stored in the status file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;

namespace Alnoza.Warden
{
    /// <summary>
    /// 一条登录失败记录(安全日志事件 4625 / 4771 / 4740)。
    /// </summary>
    public class FailedLogon
    {
        /// <summary>
        /// ToMap stores this only to the second, so a round trip through the dictionary form drops
        /// milliseconds.
        /// </summary>
        public DateTime Time;
        public int EventId;
        /// <summary>安全日志中的记录序号, 用于去重; 0 表示没有序号。</summary>
        public long RecordId;
        public string UserName = "";
        public string Domain = "";
        public string SourceIp = "";
        public string SourcePort = "";
        public string Workstation = "";
        public int LogonType;
        public string ProcessName = "";
        public string AuthPackage = "";
        public string Status = "";
        public string SubStatus = "";
        public bool UnknownUser;
        public bool RemoteDesktop;

        /// <summary>"域\账户", 账户为空时显示为未知账户。</summary>
        public string UserText
        {
            get
            {
                // Example: UserName "admin" with Domain "-" gives just "admin"; with Domain "CORP"
                // it gives "CORP\admin".
                if (!HasValue(UserName)) return "(未知账户)";
                return HasValue(Domain) ? Domain + "\\" + UserName : UserName;
            }
        }

        /// <summary>来源 IP, 没有 IP 时用来源工作站名。</summary>
        public string SourceText
        {
            get
            {
                // An IP wins over the workstation name; when both are missing or "-" the
                // placeholder text is returned.
                if (HasValue(SourceIp)) return SourceIp;
                if (HasValue(Workstation)) return Workstation;
                return "(未知来源)";
            }
        }

        public string LogonTypeText
        {
            get
            {
                // Unlisted codes, including 0 from a record without a type, fall through to the
                // numbered default text.
                switch (LogonType)
                {
                    case 2: return "本地交互";
                    case 3: return "网络";
                    case 4: return "批处理";
                    case 5: return "服务";
                    case 7: return "解锁";
                    case 8: return "网络明文";
                    case 9: return "新凭据";
                    case 10: return "远程桌面";
                    case 11: return "缓存交互";
                    default: return "类型 " + LogonType.ToString(CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>来源为回环地址, 或没有来源地址且工作站就是本机。</summary>
        public bool IsFromLocalMachine
        {
            get
            {
                // Once an IP is present the workstation is ignored, so a non-loopback IP counts as
                // remote even if the workstation is this machine's name.
                if (HasValue(SourceIp))
                {
                    IPAddress ip;
                    if (string.Equals(SourceIp, "localhost", StringComparison.OrdinalIgnoreCase)) return true;
                    // Loopback covers 127.x.x.x and ::1; text that does not parse as an address,
                    // other than "localhost", counts as not local.
                    return IPAddress.TryParse(SourceIp, out ip) && IPAddress.IsLoopback(ip);
                }
                return HasValue(Workstation)
                    && string.Equals(Workstation, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>网络(3)、网络明文(8)、远程交互(10)属于远程登录类型。</summary>
        public static bool IsRemoteLogonType(int logonType)
        {
            // Interactive (2), unlock (7), service and all other types return false.
            return logonType == 3 || logonType == 8 || logonType == 10;
        }

        /// <summary>事件里以 "-" 表示没有值。</summary>
        private static bool HasValue(string text)
        {
            // Whitespace around the dash is ignored, so " - " also counts as empty, while
            // whitespace-only text counts as present.
            return !string.IsNullOrEmpty(text) && text.Trim() != "-";
        }

        public Dictionary<string, object> ToMap()
        {
            Dictionary<string, object> m = new Dictionary<string, object>();
            // Written as invariant text at second precision, the exact format FromMap parses back.
            m["time"] = Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            m["eventId"] = EventId;
            m["recordId"] = RecordId;
            m["userName"] = UserName;
            m["domain"] = Domain;
            m["sourceIp"] = SourceIp;
            m["sourcePort"] = SourcePort;
            m["workstation"] = Workstation;
            m["logonType"] = LogonType;
            m["processName"] = ProcessName;
            m["authPackage"] = AuthPackage;
            m["status"] = Status;
            m["subStatus"] = SubStatus;
            m["unknownUser"] = UnknownUser;
            m["remoteDesktop"] = RemoteDesktop;
            return m;
        }

        public static FailedLogon FromMap(IDictionary<string, object> m)
        {
            FailedLogon f = new FailedLogon();
            DateTime t;
            // A missing or malformed time leaves Time at default(DateTime) instead of failing the
            // whole record.
            if (DateTime.TryParseExact(Json.GetString(m, "time", ""), "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out t))
            {
                f.Time = t;
            }
            f.EventId = Json.GetInt(m, "eventId", 0);
            object rid;
            // Only a long is accepted, which is what Json.Parse produces for an integer; any other
            // form leaves RecordId at 0, meaning no record number.
            if (m.TryGetValue("recordId", out rid) && rid is long) f.RecordId = (long)rid;
            f.UserName = Json.GetString(m, "userName", "");
            f.Domain = Json.GetString(m, "domain", "");
            f.SourceIp = Json.GetString(m, "sourceIp", "");
            f.SourcePort = Json.GetString(m, "sourcePort", "");
            f.Workstation = Json.GetString(m, "workstation", "");
            // GetInt also accepts a fractional number and truncates it toward zero.
            f.LogonType = Json.GetInt(m, "logonType", 0);
            f.ProcessName = Json.GetString(m, "processName", "");
            f.AuthPackage = Json.GetString(m, "authPackage", "");
            f.Status = Json.GetString(m, "status", "");
            f.SubStatus = Json.GetString(m, "subStatus", "");
            f.UnknownUser = Json.GetBool(m, "unknownUser", false);
            f.RemoteDesktop = Json.GetBool(m, "remoteDesktop", false);
            return f;
        }
    }
}
