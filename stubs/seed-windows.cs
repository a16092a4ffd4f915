// Stand-in for what a Windows machine already has: seeds Mono's registry and event log (the
// folders that stubs/host.sh names) with the Terminal Server keys remote desktop keeps and a
// Security log with the logon auditing source. Run once by host.sh when its state folder is new.
using System;
using System.Diagnostics;
using Microsoft.Win32;

class SeedWindows
{
    const string TsKey = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
    const string AuditSource = "Microsoft-Windows-Security-Auditing";

    static void Main()
    {
        using (RegistryKey ts = Registry.LocalMachine.CreateSubKey(TsKey))
        {
            ts.SetValue("fDenyTSConnections", 0, RegistryValueKind.DWord);
        }
        using (RegistryKey rdp = Registry.LocalMachine.CreateSubKey(TsKey + @"\WinStations\RDP-Tcp"))
        {
            rdp.SetValue("fEnableWinStation", 1, RegistryValueKind.DWord);
            rdp.SetValue("PortNumber", 3389, RegistryValueKind.DWord);
        }
        if (!EventLog.SourceExists(AuditSource))
        {
            EventLog.CreateEventSource(new EventSourceCreationData(AuditSource, "Security"));
        }
        Console.WriteLine("seeded: Terminal Server keys (fDenyTSConnections=0, fEnableWinStation=1, PortNumber=3389), Security log");
    }
}
