// Stand-in for the Windows remote desktop service (TermService): listens on 127.0.0.1 at the
// registry's PortNumber while fDenyTSConnections is 0 and fEnableWinStation is not 0, and closes
// the port while either forbids connections, checking four times a second. It accepts a
// connection and closes it at once; it speaks no RDP. Run it through stubs/host.sh; Ctrl+C stops it.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;

class TermService
{
    const string TsKey = @"SYSTEM\CurrentControlSet\Control\Terminal Server";

    static void Main()
    {
        TcpListener listener = null;
        int listeningPort = 0;
        while (true)
        {
            int port;
            bool allowed = ReadAllowed(out port);
            if (listener != null && (!allowed || port != listeningPort))
            {
                listener.Stop();
                listener = null;
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " port " + listeningPort + " closed");
            }
            if (listener == null && allowed)
            {
                try
                {
                    listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();
                    listeningPort = port;
                    new Thread(AcceptLoop) { IsBackground = true }.Start(listener);
                    Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " listening on 127.0.0.1:" + port);
                }
                catch (SocketException ex)
                {
                    listener = null;
                    Console.WriteLine("cannot listen on " + port + ": " + ex.Message);
                }
            }
            Thread.Sleep(250);
        }
    }

    static bool ReadAllowed(out int port)
    {
        using (RegistryKey ts = Registry.LocalMachine.OpenSubKey(TsKey, false))
        using (RegistryKey rdp = Registry.LocalMachine.OpenSubKey(TsKey + @"\WinStations\RDP-Tcp", false))
        {
            object deny = ts == null ? null : ts.GetValue("fDenyTSConnections");
            object enable = rdp == null ? null : rdp.GetValue("fEnableWinStation");
            object p = rdp == null ? null : rdp.GetValue("PortNumber");
            port = p == null ? 3389 : Convert.ToInt32(p);
            return (deny == null || Convert.ToInt32(deny) == 0) && (enable == null || Convert.ToInt32(enable) != 0);
        }
    }

    static void AcceptLoop(object state)
    {
        TcpListener listener = (TcpListener)state;
        try
        {
            while (true)
            {
                listener.AcceptTcpClient().Close();
            }
        }
        catch (Exception)
        {
            // Stop() ends the loop.
        }
    }
}
