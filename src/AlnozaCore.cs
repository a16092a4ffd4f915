/*
 * Defines the settings for a guard that watches failed remote logons: detection thresholds, the
 * response when one is crossed, mail alerts, and time windows that swap in their own thresholds by
 * time of day. GuardConfig owns one of each section and converts itself to and from a nested
 * dictionary of maps, lists and scalars, which the Json helper turns into text. Loading goes text,
 * then map, then FromMap, which starts from CreateDefault, clamps every range and normalizes
 * times. Saving goes ToMap, then indented text written to a temporary file that then replaces the
 * target. ResolvePolicy picks the thresholds in force for a given moment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Alnoza.Warden
{
    // ===================================================================
    //  配置模型
    // ===================================================================
    public class TimeWindowConfig
    {
        /// <summary>
        /// Defaults are used when a window entry omits a field; the same literals appear as
        /// fallbacks in GuardConfig.FromMap.
        /// </summary>
        public string Name = "时间窗";
        public string Start = "20:00";
        public string End = "08:00";
        public bool Enabled = false;
        public int Threshold = 3;
        public int WindowSeconds = 600;
        public int DisableMinutes = 120;

        /// <summary>
        /// A window whose start or end does not parse is skipped by GuardConfig.ResolvePolicy
        /// rather than causing an error.
        /// </summary>
        public bool IsValid
        {
            get { return ParseTime(Start) >= 0 && ParseTime(End) >= 0; }
        }

        /// <summary>
        /// Compares minutes since midnight and ignores seconds. For 20:00-08:00, start is 1200 and
        /// end is 480, so the wrap branch applies: 23:30 (1410) and 07:59 (479) are inside, but
        /// 08:00 (480) is not. The start is inclusive and the end exclusive.
        /// </summary>
        public bool Contains(DateTime when)
        {
            int start = ParseTime(Start);
            int end = ParseTime(End);
            if (start < 0 || end < 0) return false;
            int now = when.Hour * 60 + when.Minute;
            // Equal start and end count as the whole day rather than an empty window.
            if (start == end) return true;
            if (start < end) return now >= start && now < end;
            return now >= start || now < end;
        }

        /// <summary>
        /// Returns minutes since midnight, or -1 for anything unusable, so callers test for a
        /// negative value. Example: " 8:05 " trims to "8" and "05", giving 485. "24:00", "12:60",
        /// "12" and "1:2:3" all give -1.
        /// </summary>
        public static int ParseTime(string text)
        {
            if (string.IsNullOrEmpty(text)) return -1;
            string[] parts = text.Trim().Split(':');
            if (parts.Length != 2) return -1;
            int h;
            int m;
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out h)) return -1;
            if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out m)) return -1;
            // Negative values survive TryParse because NumberStyles.Integer allows a sign, so the
            // range check is what rejects them.
            if (h < 0 || h > 23 || m < 0 || m > 59) return -1;
            return h * 60 + m;
        }

        /// <summary>
        /// Rewrites a valid time in zero-padded HH:mm form, so "8:5" becomes "08:05". Any invalid
        /// input is replaced with the fallback as given, without checking the fallback.
        /// </summary>
        public static string NormalizeTime(string text, string fallback)
        {
            int v = ParseTime(text);
            if (v < 0) return fallback;
            return (v / 60).ToString("00", CultureInfo.InvariantCulture) + ":" +
                   (v % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Integer division turns WindowSeconds into whole minutes, floored at 1, so 90 seconds
        /// shows as 1 and 30 seconds also shows as 1.
        /// </summary>
        public string Describe()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "{0} {1}-{2} 阈值{3}次/{4}分钟 禁用{5}分钟",
                Name, Start, End, Threshold, Math.Max(1, WindowSeconds / 60), DisableMinutes);
        }

        /// <summary>
        /// All fields are strings or value types, so the shallow copy shares nothing that can be
        /// changed in place.
        /// </summary>
        public TimeWindowConfig Clone()
        {
            return (TimeWindowConfig)this.MemberwiseClone();
        }
    }

    public class EmailConfig
    {
        public bool Enabled = false;
        public bool EnableSsl = true;
        /// <summary>
        /// FromMap does not keep this "Auto" default when the key is absent; it derives the value
        /// from EnableSsl instead.
        /// </summary>
        public string Encryption = "Auto"; // Auto / StartTls / Ssl / None
        public string SmtpHost = "smtp.example.com";
        public int SmtpPort = 465;
        public string UserName = "";
        public string Password = "";
        public string From = "";
        public string FromDisplayName = "3389门卫 安全告警";
        public List<string> To = new List<string>();
        public bool NotifyOnDisable = true;
        public bool NotifyOnRecover = true;
        public bool NotifyOnAttack = false;
        public int MaxFailuresInMail = 200;

        /// <summary>
        /// The getter joins addresses with ';'. The setter replaces the list and accepts ';', ',',
        /// whitespace or newlines as separators.
        /// </summary>
        public string ToText
        {
            get { return string.Join(";", To.ToArray()); }
            set
            {
                To = new List<string>();
                if (string.IsNullOrEmpty(value)) return;
                string[] parts = value.Split(new char[] { ';', ',', ' ', '\n', '\r', '\t' },
                    StringSplitOptions.RemoveEmptyEntries);
                foreach (string p in parts)
                {
                    string trimmed = p.Trim();
                    if (trimmed.Length > 5 && trimmed.IndexOf('@') > 0) To.Add(trimmed);
                }
            }
        }
    }

    /// <summary>
    /// These are the fallback thresholds, used when no enabled time window covers the current
    /// moment.
    /// </summary>
    public class MonitorConfig
    {
        public int PollSeconds = 10;
        public int Threshold = 5;
        public int WindowSeconds = 300;
        public int DisableMinutes = 120;
        public bool RemoteLogonTypesOnly = true;
        public bool IgnoreLocalhost = true;
        public bool CountUnknownUsersOnly = false;
        public bool AlignToHour = true;
        public int MaxRecordsPerScan = 500;
        public int IgnoreFirstMinutesAfterBoot = 5;
    }

    public class ResponseConfig
    {
        public bool DisableRemoteDesktop = true;
        public bool DisableListenWinStation = true;
        public bool RestartServiceToApply = true;

        public bool StopTermService = false;

        public bool UseRecoveryTask = true;

        public bool ExtendOnContinuedAttack = true;

        public int ManualRecoverySuppressMinutes = 30;

        /// <summary>可选强制断开活动会话，默认 false。</summary>
        public bool DisconnectActiveSessions = false;
    }

    public class GuardConfig
    {
        public MonitorConfig Monitor = new MonitorConfig();
        public ResponseConfig Response = new ResponseConfig();
        public EmailConfig Email = new EmailConfig();
        public List<TimeWindowConfig> TimeWindows = new List<TimeWindowConfig>();
        public DateTime LastSaved = DateTime.MinValue;

        /// <summary>每次保存时自增。</summary>
        public int Revision = 0;

        /// <summary>
        /// Fields not set in the initializers keep their declaration defaults, for example
        /// CountUnknownUsersOnly, RestartServiceToApply, ManualRecoverySuppressMinutes and
        /// DisconnectActiveSessions.
        /// </summary>
        public static GuardConfig CreateDefault()
        {
            GuardConfig c = new GuardConfig();
            c.Monitor = new MonitorConfig
            {
                PollSeconds = 10, Threshold = 5, WindowSeconds = 300,
                DisableMinutes = 120, RemoteLogonTypesOnly = true,
                IgnoreLocalhost = true, AlignToHour = true, MaxRecordsPerScan = 500,
                IgnoreFirstMinutesAfterBoot = 5
            };
            c.Response = new ResponseConfig
            {
                DisableRemoteDesktop = true, DisableListenWinStation = true,
                StopTermService = false, UseRecoveryTask = true,
                ExtendOnContinuedAttack = true
            };
            c.Email = new EmailConfig();
            // The two built-in windows, 20:00-08:00 and 08:00-20:00, together cover the whole day.
            // If both are enabled, the Monitor thresholds never apply.
            c.TimeWindows.Add(new TimeWindowConfig
            {
                Enabled = false, Name = "夜间时段", Start = "20:00", End = "08:00",
                Threshold = 3, WindowSeconds = 600, DisableMinutes = 120
            });
            c.TimeWindows.Add(new TimeWindowConfig
            {
                Enabled = false, Name = "工作时段", Start = "08:00", End = "20:00",
                Threshold = 5, WindowSeconds = 300, DisableMinutes = 20
            });
            return c;
        }

        /// <summary>
        /// Scans TimeWindows in list order, and the first enabled, valid window containing now
        /// wins, so when windows overlap the earlier entry takes precedence. Otherwise it falls
        /// back to Monitor. Both paths apply the same floors: threshold at least 1, window at least
        /// 30 seconds, disable at least 1 minute. This means a value of 0 in a hand-built config
        /// still yields usable numbers.
        /// </summary>
        public void ResolvePolicy(DateTime now, out int threshold, out int windowSeconds,
                                  out int disableMinutes, out string policyName)
        {
            foreach (TimeWindowConfig tw in TimeWindows)
            {
                // Null entries are skipped here, but ToMap does not skip them.
                if (tw == null || !tw.Enabled || !tw.IsValid) continue;
                if (tw.Contains(now))
                {
                    threshold = Math.Max(1, tw.Threshold);
                    windowSeconds = Math.Max(30, tw.WindowSeconds);
                    disableMinutes = Math.Max(1, tw.DisableMinutes);
                    policyName = tw.Name + "(时间窗)";
                    return;
                }
            }
            threshold = Math.Max(1, Monitor.Threshold);
            windowSeconds = Math.Max(30, Monitor.WindowSeconds);
            disableMinutes = Math.Max(1, Monitor.DisableMinutes);
            policyName = "默认策略(非时间窗时段)";
        }

        /// <summary>
        /// The key names here must match those read in FromMap. Renaming one on only one side
        /// silently resets that setting to its default on the next load.
        /// </summary>
        public Dictionary<string, object> ToMap()
        {
            Dictionary<string, object> root = new Dictionary<string, object>();

            Dictionary<string, object> mon = new Dictionary<string, object>();
            mon["pollSeconds"] = Monitor.PollSeconds;
            mon["threshold"] = Monitor.Threshold;
            mon["windowSeconds"] = Monitor.WindowSeconds;
            mon["disableMinutes"] = Monitor.DisableMinutes;
            mon["remoteLogonTypesOnly"] = Monitor.RemoteLogonTypesOnly;
            mon["ignoreLocalhost"] = Monitor.IgnoreLocalhost;
            mon["countUnknownUsersOnly"] = Monitor.CountUnknownUsersOnly;
            mon["alignToHour"] = Monitor.AlignToHour;
            mon["maxRecordsPerScan"] = Monitor.MaxRecordsPerScan;
            mon["ignoreFirstMinutesAfterBoot"] = Monitor.IgnoreFirstMinutesAfterBoot;
            root["monitor"] = mon;

            Dictionary<string, object> resp = new Dictionary<string, object>();
            resp["disableRemoteDesktop"] = Response.DisableRemoteDesktop;
            resp["disableListenWinStation"] = Response.DisableListenWinStation;
            resp["restartServiceToApply"] = Response.RestartServiceToApply;
            resp["stopTermService"] = Response.StopTermService;
            resp["useRecoveryTask"] = Response.UseRecoveryTask;
            resp["extendOnContinuedAttack"] = Response.ExtendOnContinuedAttack;
            resp["manualRecoverySuppressMinutes"] = Response.ManualRecoverySuppressMinutes;
            resp["disconnectActiveSessions"] = Response.DisconnectActiveSessions;
            root["response"] = resp;

            Dictionary<string, object> email = new Dictionary<string, object>();
            email["enabled"] = Email.Enabled;
            email["enableSsl"] = Email.EnableSsl;
            email["encryption"] = Email.Encryption;
            email["smtpHost"] = Email.SmtpHost;
            email["smtpPort"] = Email.SmtpPort;
            email["userName"] = Email.UserName;
            email["password"] = Email.Password;
            email["from"] = Email.From;
            email["fromDisplayName"] = Email.FromDisplayName;
            List<object> toList = new List<object>();
            foreach (string a in Email.To) toList.Add(a);
            email["to"] = toList;
            email["notifyOnDisable"] = Email.NotifyOnDisable;
            email["notifyOnRecover"] = Email.NotifyOnRecover;
            email["notifyOnAttack"] = Email.NotifyOnAttack;
            email["maxFailuresInMail"] = Email.MaxFailuresInMail;
            root["email"] = email;

            List<object> tws = new List<object>();
            foreach (TimeWindowConfig t in TimeWindows)
            {
                Dictionary<string, object> m = new Dictionary<string, object>();
                m["enabled"] = t.Enabled;
                m["name"] = t.Name;
                m["start"] = t.Start;
                m["end"] = t.End;
                m["threshold"] = t.Threshold;
                m["windowSeconds"] = t.WindowSeconds;
                m["disableMinutes"] = t.DisableMinutes;
                tws.Add(m);
            }
            root["timeWindows"] = tws;

            // An unset LastSaved is written as an empty string. FromMap reads an empty or
            // unparseable value back as DateTime.MinValue, so the round trip is stable. The format
            // keeps whole seconds only.
            root["lastSaved"] = LastSaved == DateTime.MinValue ? "" : LastSaved.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            root["revision"] = Revision;
            // FromMap does not read product and version back; they only appear in the saved text.
            root["product"] = "ALNOZA-3389WARDEN";
            root["version"] = "1.0.0";
            return root;
        }

        /// <summary>
        /// Starting from CreateDefault means a missing section or key keeps its default. The
        /// current value is passed to each Json getter as the fallback argument. A null root
        /// returns plain defaults.
        /// </summary>
        public static GuardConfig FromMap(IDictionary<string, object> root)
        {
            GuardConfig c = CreateDefault();
            if (root == null) return c;

            IDictionary<string, object> mon = Json.AsMap(Get(root, "monitor"));
            if (mon != null)
            {
                // Each numeric setting is clamped into a fixed inclusive range, so an out-of-range
                // file value is pulled to the nearest bound rather than rejected. For example,
                // pollSeconds 1 becomes 3.
                c.Monitor.PollSeconds = Clamp(Json.GetInt(mon, "pollSeconds", c.Monitor.PollSeconds), 3, 600);
                c.Monitor.Threshold = Clamp(Json.GetInt(mon, "threshold", c.Monitor.Threshold), 1, 100000);
                c.Monitor.WindowSeconds = Clamp(Json.GetInt(mon, "windowSeconds", c.Monitor.WindowSeconds), 30, 86400);
                c.Monitor.DisableMinutes = Clamp(Json.GetInt(mon, "disableMinutes", c.Monitor.DisableMinutes), 1, 10080);
                c.Monitor.RemoteLogonTypesOnly = Json.GetBool(mon, "remoteLogonTypesOnly", c.Monitor.RemoteLogonTypesOnly);
                c.Monitor.IgnoreLocalhost = Json.GetBool(mon, "ignoreLocalhost", c.Monitor.IgnoreLocalhost);
                c.Monitor.CountUnknownUsersOnly = Json.GetBool(mon, "countUnknownUsersOnly", c.Monitor.CountUnknownUsersOnly);
                c.Monitor.AlignToHour = Json.GetBool(mon, "alignToHour", c.Monitor.AlignToHour);
                c.Monitor.MaxRecordsPerScan = Clamp(Json.GetInt(mon, "maxRecordsPerScan", c.Monitor.MaxRecordsPerScan), 20, 5000);
                c.Monitor.IgnoreFirstMinutesAfterBoot = Clamp(Json.GetInt(mon, "ignoreFirstMinutesAfterBoot", c.Monitor.IgnoreFirstMinutesAfterBoot), 0, 1440);
            }

            IDictionary<string, object> resp = Json.AsMap(Get(root, "response"));
            if (resp != null)
            {
                c.Response.DisableRemoteDesktop = Json.GetBool(resp, "disableRemoteDesktop", c.Response.DisableRemoteDesktop);
                c.Response.DisableListenWinStation = Json.GetBool(resp, "disableListenWinStation", c.Response.DisableListenWinStation);
                c.Response.RestartServiceToApply = Json.GetBool(resp, "restartServiceToApply", c.Response.RestartServiceToApply);
                c.Response.StopTermService = Json.GetBool(resp, "stopTermService", c.Response.StopTermService);
                c.Response.UseRecoveryTask = Json.GetBool(resp, "useRecoveryTask", c.Response.UseRecoveryTask);
                c.Response.ExtendOnContinuedAttack = Json.GetBool(resp, "extendOnContinuedAttack", c.Response.ExtendOnContinuedAttack);
                c.Response.ManualRecoverySuppressMinutes = Clamp(Json.GetInt(resp, "manualRecoverySuppressMinutes", c.Response.ManualRecoverySuppressMinutes), 1, 1440);
                c.Response.DisconnectActiveSessions = Json.GetBool(resp, "disconnectActiveSessions", c.Response.DisconnectActiveSessions);
            }

            IDictionary<string, object> em = Json.AsMap(Get(root, "email"));
            if (em != null)
            {
                c.Email.Enabled = Json.GetBool(em, "enabled", c.Email.Enabled);
                c.Email.EnableSsl = Json.GetBool(em, "enableSsl", c.Email.EnableSsl);
                // An empty or absent encryption key is derived from enableSsl: true gives
                // "StartTls" and false gives "None".
                c.Email.Encryption = Json.GetString(em, "encryption", "");
                if (string.IsNullOrEmpty(c.Email.Encryption))
                {
                    c.Email.Encryption = c.Email.EnableSsl ? "StartTls" : "None";
                }
                c.Email.SmtpHost = Json.GetString(em, "smtpHost", c.Email.SmtpHost);
                c.Email.SmtpPort = Clamp(Json.GetInt(em, "smtpPort", c.Email.SmtpPort), 1, 65535);
                c.Email.UserName = Json.GetString(em, "userName", c.Email.UserName);
                c.Email.Password = Json.GetString(em, "password", c.Email.Password);
                c.Email.From = Json.GetString(em, "from", c.Email.From);
                c.Email.FromDisplayName = Json.GetString(em, "fromDisplayName", c.Email.FromDisplayName);
                List<string> toL = Json.GetStringList(em, "to");
                // An empty or absent "to" list keeps the current recipient list instead of
                // clearing it.
                if (toL.Count > 0) c.Email.To = toL;
                c.Email.NotifyOnDisable = Json.GetBool(em, "notifyOnDisable", c.Email.NotifyOnDisable);
                c.Email.NotifyOnRecover = Json.GetBool(em, "notifyOnRecover", c.Email.NotifyOnRecover);
                c.Email.NotifyOnAttack = Json.GetBool(em, "notifyOnAttack", c.Email.NotifyOnAttack);
                c.Email.MaxFailuresInMail = Clamp(Json.GetInt(em, "maxFailuresInMail", c.Email.MaxFailuresInMail), 1, 5000);
            }

            // When the key holds a list, it replaces both built-in windows, even if the list is
            // empty, which leaves no windows at all. Entries that are not maps are skipped.
            List<object> tws = Json.AsList(Get(root, "timeWindows"));
            if (tws != null)
            {
                c.TimeWindows = new List<TimeWindowConfig>();
                foreach (object o in tws)
                {
                    IDictionary<string, object> m = Json.AsMap(o);
                    if (m == null) continue;
                    TimeWindowConfig t = new TimeWindowConfig();
                    t.Enabled = Json.GetBool(m, "enabled", false);
                    t.Name = Json.GetString(m, "name", "时间窗");
                    // Bad times fall back to 20:00 or 08:00 instead of being dropped, so a
                    // malformed entry still produces a usable window.
                    t.Start = TimeWindowConfig.NormalizeTime(Json.GetString(m, "start", "20:00"), "20:00");
                    t.End = TimeWindowConfig.NormalizeTime(Json.GetString(m, "end", "08:00"), "08:00");
                    t.Threshold = Clamp(Json.GetInt(m, "threshold", 3), 1, 100000);
                    t.WindowSeconds = Clamp(Json.GetInt(m, "windowSeconds", 600), 30, 86400);
                    t.DisableMinutes = Clamp(Json.GetInt(m, "disableMinutes", 120), 1, 10080);
                    c.TimeWindows.Add(t);
                }
            }

            string ts = Json.GetString(root, "lastSaved", "");
            DateTime parsed;
            if (!string.IsNullOrEmpty(ts) && DateTime.TryParseExact(ts, "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            {
                c.LastSaved = parsed;
            }
            // Revision is read without clamping, unlike the other numbers.
            c.Revision = Json.GetInt(root, "revision", 0);

            return c;
        }

        /// <summary>
        /// Returns null for a missing key or a null map; Json.AsMap and AsList receive that null.
        /// </summary>
        private static object Get(IDictionary<string, object> map, string key)
        {
            object v;
            if (map != null && map.TryGetValue(key, out v)) return v;
            return null;
        }

        /// <summary>
        /// Both bounds are inclusive, and min is checked first, so the result is always min when
        /// min is greater than max.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Never throws. A missing file, a blank file or any exception during reading or parsing
        /// all return CreateDefault, and only the exception case is logged as an error.
        /// </summary>
        public static GuardConfig Load(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    AppLog.Info("未找到配置文件, 使用默认配置: " + path);
                    return CreateDefault();
                }
                string json = File.ReadAllText(path);
                if (string.IsNullOrEmpty(json.Trim())) return CreateDefault();
                GuardConfig c = GuardConfig.FromMap(Json.AsMap(Json.Parse(json)));
                AppLog.Info("已加载配置: " + path + " (修订 " + c.Revision + ")");
                return c;
            }
            catch (Exception ex)
            {
                AppLog.Error("加载配置失败, 使用默认配置", ex);
                return CreateDefault();
            }
        }

        /// <summary>
        /// Ignores this instance and returns a fresh object, so callers must use the return value.
        /// </summary>
        public GuardConfig Load()
        {
            return Load(ProductInfo.ConfigFile);
        }

        /// <summary>
        /// LastSaved and Revision are updated before anything is written, so the in-memory object
        /// carries the new revision even if a later step throws and false is returned. Any
        /// exception is logged and reported as false rather than thrown.
        /// </summary>
        public bool Save(string path)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                LastSaved = DateTime.Now;
                Revision++;
                string json = Json.WriteIndented(ToMap());
                // The text is written to a sibling ".tmp" file first, so a failed write leaves the
                // existing config in place.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, json, Encoding.UTF8);
                // File.Move throws if the destination exists, so the old file is deleted first. A
                // crash between these two calls leaves only the .tmp file.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                AppLog.Info("配置已保存: " + path + " (修订 " + Revision + ")");
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Error("保存配置失败", ex);
                return false;
            }
        }

        public bool Save()
        {
            return Save(ProductInfo.ConfigFile);
        }

        /// <summary>
        /// Round-tripping through the map produces a deep copy, but it also applies FromMap's
        /// clamping and time normalization, drops LastSaved below whole seconds, and turns null
        /// time-window entries into exceptions from ToMap.
        /// </summary>
        public GuardConfig Clone()
        {
            return GuardConfig.FromMap(ToMap());
        }

        /// <summary>
        /// Compares the serialized text, so revision, lastSaved, list order and every password
        /// character all count. Two configs with the same settings but different save counts are
        /// not equivalent.
        /// </summary>
        public bool IsEquivalentTo(GuardConfig other)
        {
            if (other == null) return false;
            string a = Json.Write(ToMap());
            string b = Json.Write(other.ToMap());
            return string.Equals(a, b, StringComparison.Ordinal);
        }
    }
}
