/*
 * Holds the outcome of one scan of the Windows security log for failed logons (event 4625) and the
 * rules that decide which failed-logon records are kept. LogonFilter.Accept checks one FailedLogon
 * against each enabled rule in turn.
 */
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;

namespace Alnoza.Warden {
    /// <summary>
    /// Windows 安全日志登录失败(事件 4625)查询结果。
    /// </summary>
    public class LogScanResult {
        public bool Success;
        public List<FailedLogon> Records = new List<FailedLogon>();
        /// <summary>查询到的最大事件 RecordId(存在权限时), 用于下次增量查询基线.</summary>
        public long MaxRecordId;
        /// <summary>是否因权限不足无法读取安全日志.</summary>
        public bool AccessDenied;
        public double ElapsedMs;
        /// <summary>本次扫描被过滤器剔除的记录数(便于诊断).</summary>
        public int FilteredOut;
        public string Error = "";
    }


    /// <summary>
    /// 登录失败记录的过滤条件.
    /// </summary>
    public class LogonFilter {
        public bool RemoteLogonTypesOnly = true;
        public bool IgnoreLocalhost = true;
        public bool RequireSource = false;
        public bool UnknownAccountsOnly = false;

        /// <summary>
        /// All fields are bools, so the shallow MemberwiseClone gives a copy that can be changed
        /// independently.
        /// </summary>
        public LogonFilter Clone() { return (LogonFilter)MemberwiseClone(); }

        /// <summary>
        /// A null record is rejected. Each switched-on rule can only reject a record. A record is
        /// accepted when no enabled rule rejects it, so with every switch off any non-null record
        /// passes.
        /// </summary>
        public bool Accept(FailedLogon record) {
            if (record == null) {
                return false;
            }
            if (RemoteLogonTypesOnly && !FailedLogon.IsRemoteLogonType(record.LogonType)) {
                return false;
            }
            if (IgnoreLocalhost && record.IsFromLocalMachine) {
                return false;
            }
            if (RequireSource && string.IsNullOrEmpty(record.SourceIp)) {
                return false;
            }
            if (UnknownAccountsOnly && !record.UnknownUser) {
                return false;
            }
            return true;
        }
    }
}
