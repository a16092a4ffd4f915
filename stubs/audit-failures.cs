// Stand-in for Windows logon auditing: writes N failed-logon events (4625, FailureAudit) into the
// Security log that stubs/host.sh points Mono at, each a message of "字段名: 值" lines as the
// program's legacy reader parses them (the subject, this machine's account, before the account
// whose logon failed, as Windows writes it; domain, source address, logon type 10, status,
// sub-status).
// Usage: audit-failures <count> [account] [source address]
using System;
using System.Diagnostics;
using System.Globalization;

class AuditFailures
{
    const string AuditSource = "Microsoft-Windows-Security-Auditing";

    static int Main(string[] args)
    {
        int count;
        if (args.Length < 1 || !int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out count) || count < 1)
        {
            Console.Error.WriteLine("usage: audit-failures <count> [account] [source address]");
            return 2;
        }
        string account = args.Length > 1 ? args[1] : "administrator";
        string source = args.Length > 2 ? args[2] : "198.51.100.7";
        if (!EventLog.SourceExists(AuditSource))
        {
            EventLog.CreateEventSource(new EventSourceCreationData(AuditSource, "Security"));
        }
        for (int i = 0; i < count; i++)
        {
            string message = "帐户登录失败。\n"
                + "使用者:\n"
                + "账户名: " + Environment.MachineName + "$\n"
                + "账户域: WORKGROUP\n"
                + "登录失败的帐户:\n"
                + "账户名: " + account + "\n"
                + "账户域: WORKGROUP\n"
                + "失败信息:\n"
                + "状态: 0xC000006D\n"
                + "子状态: 0xC0000064\n"
                + "登录类型: 10\n"
                + "网络信息:\n"
                + "源网络地址: " + source + "\n"
                + "源端口: " + (50000 + i).ToString(CultureInfo.InvariantCulture) + "\n";
            EventLog.WriteEntry(AuditSource, message, EventLogEntryType.FailureAudit, 4625);
        }
        Console.WriteLine("wrote " + count + " failed logons (4625) for " + account + " from " + source);
        return 0;
    }
}
