/*
 * Persists two JSON documents through JsonFile: GuardStateFile, the record of what was switched
 * off and the original values, and GuardStatus, a snapshot the service writes for other readers.
 * Both map fields to dictionaries by hand and read them back with per-key defaults. Times are
 * stored as second-precision invariant text, with DateTime.MinValue stored as an empty string.
 * Writes go to a temporary file that then replaces the target, and read or write failures are
 * logged as warnings and never thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Alnoza.Warden
{
    /// <summary>
    /// 防护改动记录: 记下本程序关闭了哪些开关及其原始值,
    /// 服务重启、--force-enable、兜底计划任务与卸载据此只恢复本程序改动过的部分。
    /// </summary>
    public class GuardStateFile
    {
        public bool DisabledByGuard;
        /// <summary>
        /// MinValue means not set; it is saved as an empty string and read back as MinValue.
        /// </summary>
        public DateTime DisabledAt = DateTime.MinValue;
        public DateTime DisabledUntil = DateTime.MinValue;
        public int DisableMinutes;
        public bool OriginalRdpDeny;
        public bool ChangedRdpValue;
        /// <summary>
        /// Defaults to true, and Load uses the same default, so a missing key is taken to mean the
        /// listener was enabled.
        /// </summary>
        public bool OriginalListenerEnabled = true;
        public bool ChangedListener;
        public bool StoppedTermService;
        public bool ServiceWasRunning;
        public int TriggerCount;
        public string LastTriggerReason = "";

        public void Save()
        {
            Dictionary<string, object> m = new Dictionary<string, object>();
            m["disabledByGuard"] = DisabledByGuard;
            m["disabledAt"] = JsonFile.FormatTime(DisabledAt);
            m["disabledUntil"] = JsonFile.FormatTime(DisabledUntil);
            m["disableMinutes"] = DisableMinutes;
            m["originalRdpDeny"] = OriginalRdpDeny;
            m["changedRdpValue"] = ChangedRdpValue;
            m["originalListenerEnabled"] = OriginalListenerEnabled;
            m["changedListener"] = ChangedListener;
            m["stoppedTermService"] = StoppedTermService;
            m["serviceWasRunning"] = ServiceWasRunning;
            m["triggerCount"] = TriggerCount;
            m["lastTriggerReason"] = LastTriggerReason;
            // Any write failure is logged inside JsonFile.Write and not reported back to this
            // caller.
            JsonFile.Write(ProductInfo.StateFile, m, "保存防护状态失败");
        }

        /// <summary>文件不存在或无法读取时返回空状态, 从不返回 null。</summary>
        public static GuardStateFile Load()
        {
            GuardStateFile s = new GuardStateFile();
            IDictionary<string, object> m = JsonFile.Read(ProductInfo.StateFile, "读取防护状态失败");
            // A missing or unreadable file yields the field defaults, so callers see
            // DisabledByGuard false and no changes flagged for restoring.
            if (m == null) return s;
            s.DisabledByGuard = Json.GetBool(m, "disabledByGuard", false);
            s.DisabledAt = JsonFile.ParseTime(Json.GetString(m, "disabledAt", ""));
            s.DisabledUntil = JsonFile.ParseTime(Json.GetString(m, "disabledUntil", ""));
            s.DisableMinutes = Json.GetInt(m, "disableMinutes", 0);
            s.OriginalRdpDeny = Json.GetBool(m, "originalRdpDeny", false);
            s.ChangedRdpValue = Json.GetBool(m, "changedRdpValue", false);
            // Each default here matches the field initialiser, so a missing key and a freshly
            // constructed object agree.
            s.OriginalListenerEnabled = Json.GetBool(m, "originalListenerEnabled", true);
            s.ChangedListener = Json.GetBool(m, "changedListener", false);
            s.StoppedTermService = Json.GetBool(m, "stoppedTermService", false);
            s.ServiceWasRunning = Json.GetBool(m, "serviceWasRunning", false);
            s.TriggerCount = Json.GetInt(m, "triggerCount", 0);
            s.LastTriggerReason = Json.GetString(m, "lastTriggerReason", "");
            return s;
        }

        public static void Clear()
        {
            try
            {
                if (File.Exists(ProductInfo.StateFile)) File.Delete(ProductInfo.StateFile);
            }
            catch (Exception ex)
            {
                // Failure is logged, not thrown; a state file that survives will be picked up
                // again by the next Load.
                AppLog.Warn("清除防护状态失败: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// 服务回写的实时状态, 供 --status、--diagnose 与图形界面读取。
    /// </summary>
    public class GuardStatus
    {
        public DateTime Updated = DateTime.MinValue;
        public string State = "";
        public string Message = "";
        public string LastError = "";
        public bool Monitoring;
        public bool LicenseValid;
        public string LicenseMode = "";
        public int LicenseDaysLeft;
        public bool RdpEnabled;
        public bool DisabledByGuard;
        public DateTime DisabledUntil = DateTime.MinValue;
        public int ProcessedEvents;
        public int FailuresInWindow;
        public int CurrentThreshold;
        public int CurrentWindowSeconds;
        public int CurrentDisableMinutes;
        public string PolicyName = "";
        public int TriggerCountToday;
        public int LastDisableDurationMinutes;
        public bool DisarmVerified;
        public string DisarmVerifyDetail = "";
        public string LastMailTestResult = "";
        public DateTime LastMailTestTime = DateTime.MinValue;
        public string ServiceVersion = "";
        public bool PortListening;
        public string PortDetail = "";
        public List<FailedLogon> RecentFailures = new List<FailedLogon>();

        /// <summary>写入状态文件, 并把 Updated 记为当前时间。</summary>
        public void Save()
        {
            // Updated is stamped before serialising, so the stored time and this object's field
            // match and give readers the time of the last write.
            Updated = DateTime.Now;
            Dictionary<string, object> m = new Dictionary<string, object>();
            m["updated"] = JsonFile.FormatTime(Updated);
            m["state"] = State;
            m["message"] = Message;
            m["lastError"] = LastError;
            m["monitoring"] = Monitoring;
            m["licenseValid"] = LicenseValid;
            m["licenseMode"] = LicenseMode;
            m["licenseDaysLeft"] = LicenseDaysLeft;
            m["rdpEnabled"] = RdpEnabled;
            m["disabledByGuard"] = DisabledByGuard;
            m["disabledUntil"] = JsonFile.FormatTime(DisabledUntil);
            m["processedEvents"] = ProcessedEvents;
            m["failuresInWindow"] = FailuresInWindow;
            m["currentThreshold"] = CurrentThreshold;
            m["currentWindowSeconds"] = CurrentWindowSeconds;
            m["currentDisableMinutes"] = CurrentDisableMinutes;
            m["policyName"] = PolicyName;
            m["triggerCountToday"] = TriggerCountToday;
            m["lastDisableDurationMinutes"] = LastDisableDurationMinutes;
            m["disarmVerified"] = DisarmVerified;
            m["disarmVerifyDetail"] = DisarmVerifyDetail;
            m["lastMailTestResult"] = LastMailTestResult;
            m["lastMailTestTime"] = JsonFile.FormatTime(LastMailTestTime);
            m["serviceVersion"] = ServiceVersion;
            m["portListening"] = PortListening;
            m["portDetail"] = PortDetail;
            List<object> list = new List<object>();
            // A null list is written as an empty array rather than as null.
            foreach (FailedLogon f in RecentFailures ?? new List<FailedLogon>()) list.Add(f.ToMap());
            m["recentFailures"] = list;
            JsonFile.Write(ProductInfo.StatusFile, m, "保存实时状态失败");
        }

        /// <summary>状态文件不存在或无法读取时返回 null。</summary>
        public static GuardStatus Load()
        {
            IDictionary<string, object> m = JsonFile.Read(ProductInfo.StatusFile, "读取实时状态失败");
            // Unlike GuardStateFile.Load, absence is reported as null, so callers can tell "no
            // snapshot yet" apart from a snapshot holding default values.
            if (m == null) return null;
            GuardStatus s = new GuardStatus();
            s.Updated = JsonFile.ParseTime(Json.GetString(m, "updated", ""));
            s.State = Json.GetString(m, "state", "");
            s.Message = Json.GetString(m, "message", "");
            s.LastError = Json.GetString(m, "lastError", "");
            s.Monitoring = Json.GetBool(m, "monitoring", false);
            s.LicenseValid = Json.GetBool(m, "licenseValid", false);
            s.LicenseMode = Json.GetString(m, "licenseMode", "");
            s.LicenseDaysLeft = Json.GetInt(m, "licenseDaysLeft", 0);
            s.RdpEnabled = Json.GetBool(m, "rdpEnabled", false);
            s.DisabledByGuard = Json.GetBool(m, "disabledByGuard", false);
            s.DisabledUntil = JsonFile.ParseTime(Json.GetString(m, "disabledUntil", ""));
            s.ProcessedEvents = Json.GetInt(m, "processedEvents", 0);
            s.FailuresInWindow = Json.GetInt(m, "failuresInWindow", 0);
            s.CurrentThreshold = Json.GetInt(m, "currentThreshold", 0);
            s.CurrentWindowSeconds = Json.GetInt(m, "currentWindowSeconds", 0);
            s.CurrentDisableMinutes = Json.GetInt(m, "currentDisableMinutes", 0);
            s.PolicyName = Json.GetString(m, "policyName", "");
            s.TriggerCountToday = Json.GetInt(m, "triggerCountToday", 0);
            s.LastDisableDurationMinutes = Json.GetInt(m, "lastDisableDurationMinutes", 0);
            s.DisarmVerified = Json.GetBool(m, "disarmVerified", false);
            s.DisarmVerifyDetail = Json.GetString(m, "disarmVerifyDetail", "");
            s.LastMailTestResult = Json.GetString(m, "lastMailTestResult", "");
            s.LastMailTestTime = JsonFile.ParseTime(Json.GetString(m, "lastMailTestTime", ""));
            s.ServiceVersion = Json.GetString(m, "serviceVersion", "");
            s.PortListening = Json.GetBool(m, "portListening", false);
            s.PortDetail = Json.GetString(m, "portDetail", "");
            // A missing key or a non-array value leaves RecentFailures empty; entries that are not
            // objects are skipped one by one.
            List<object> list = Json.AsList(m.ContainsKey("recentFailures") ? m["recentFailures"] : null);
            if (list != null)
            {
                foreach (object o in list)
                {
                    IDictionary<string, object> fm = Json.AsMap(o);
                    if (fm != null) s.RecentFailures.Add(FailedLogon.FromMap(fm));
                }
            }
            return s;
        }
    }

    /// <summary>状态文件的读写: 先写临时文件再替换, 读失败时返回 null。</summary>
    internal static class JsonFile
    {
        /// <summary>
        /// Second precision only; FormatTime and ParseTime share this pattern, so FormatTime's
        /// output always parses back.
        /// </summary>
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        public static string FormatTime(DateTime t)
        {
            // MinValue becomes an empty string, the marker ParseTime turns back into MinValue.
            return t == DateTime.MinValue ? "" : t.ToString(TimeFormat, CultureInfo.InvariantCulture);
        }

        public static DateTime ParseTime(string text)
        {
            DateTime t;
            // Any text not in exactly this format, for example one with milliseconds or a time
            // zone suffix, gives MinValue instead of an exception.
            if (!string.IsNullOrEmpty(text) && DateTime.TryParseExact(text, TimeFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out t))
            {
                return t;
            }
            return DateTime.MinValue;
        }

        public static void Write(string path, object value, string errorText)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // The temporary file sits next to the target so the replace stays on one volume; a
                // leftover .tmp from an earlier failed write is simply overwritten.
                string tmp = path + ".tmp";
                // Encoding.UTF8 writes a byte-order mark; Read decodes with UTF-8 as well, which
                // skips it.
                File.WriteAllText(tmp, Json.WriteIndented(value), Encoding.UTF8);
                // Replace swaps the files in one step, so a reader never finds the file missing.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, without the stack trace.
                AppLog.Warn(errorText + ": " + ex.Message);
            }
        }

        public static IDictionary<string, object> Read(string path, string errorText)
        {
            try
            {
                // A missing file is the normal "nothing saved yet" case and returns null without a
                // warning.
                if (!File.Exists(path)) return null;
                // Malformed JSON throws and is logged, while valid JSON whose top level is not an
                // object quietly gives null through AsMap.
                return Json.AsMap(Json.Parse(File.ReadAllText(path, Encoding.UTF8)));
            }
            catch (Exception ex)
            {
                AppLog.Warn(errorText + ": " + ex.Message);
                return null;
            }
        }
    }
}
