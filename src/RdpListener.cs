/*
 * Gives two views of remote desktop listening: a TCP probe of a local port, and the terminal
 * services listener API reached through wtsapi32 platform calls. CheckPort reports whether a
 * loopback connection succeeds, is refused or cannot be decided. EnumerateListeners and
 * SetListenerEnabled each allocate an unmanaged buffer and free it in a finally block.
 * ListenerState and RdpToggleResult only carry results; Disabled is true when any of its four
 * change flags is set.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Alnoza.Warden
{
    /// <summary>端口实测结果。</summary>
    public class ListenerState
    {
        /// <summary>探测是否得出了结论(连上或被拒绝); 超时或其它错误时为 false。</summary>
        public bool Detected;
        public bool Listening;
        public string Detail = "";
    }

    /// <summary>RemoteDesktop.Disable 的处置结果。</summary>
    public class RdpToggleResult
    {
        public bool OriginalDeny;
        public bool ChangedDeny;
        public bool OriginalListenerEnabled;
        public bool ChangedListener;
        public bool OriginalServiceRunning;
        public bool StoppedService;
        public bool RestartedService;
        public bool WtsListenerApplied;
        public string WtsError = "";
        public bool Success;
        public string Message = "";
        public bool VerifiedClosed;
        public string VerifyDetail = "";

        /// <summary>本次调用是否确实关闭了某个开关(功能开关、监听器、WTS 监听器或服务)。</summary>
        public bool Disabled
        {
            get { return ChangedDeny || ChangedListener || WtsListenerApplied || StoppedService; }
        }
    }

    /// <summary>
    /// 远程桌面监听器: 本机端口实测, 以及通过终端服务接口(wtsapi32)枚举与开关监听器。
    /// </summary>
    public static class RdpListener
    {
        private const int ProbeTimeoutMs = 1500;
        /// <summary>
        /// Each enumerated name occupies this many UTF-16 characters, so one slot is 66 bytes.
        /// </summary>
        private const int ListenerNameLength = 33;      // WTS_LISTENER_NAME_LENGTH + 1
        private const int ListenerConfigSize = 4096;    // 足以容纳 WTSLISTENERCONFIGW
        private const int EnableListenerOffset = 4;     // fEnableListener 紧跟在 version 之后
        private const uint WTS_LISTENER_UPDATE = 0x10;

        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WTSEnumerateListenersW(IntPtr hServer, IntPtr pReserved, uint reserved,
            IntPtr pListeners, ref uint pCount);

        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WTSQueryListenerConfigW(IntPtr hServer, IntPtr pReserved, uint reserved,
            string listenerName, IntPtr pBuffer);

        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WTSCreateListenerW(IntPtr hServer, IntPtr pReserved, uint reserved,
            string listenerName, IntPtr pBuffer, uint flag);

        /// <summary>实测本机端口: 能连上即监听中, 被拒绝即未监听, 超时或其它错误为无法确定。</summary>
        public static ListenerState CheckPort(int port)
        {
            ListenerState state = new ListenerState();
            string target = "127.0.0.1:" + port;
            try
            {
                using (TcpClient client = new TcpClient(AddressFamily.InterNetwork))
                {
                    IAsyncResult ar = client.BeginConnect(IPAddress.Loopback, port, null, null);
                    // If the connect does not finish within 1500 ms, the method returns with
                    // Detected false; leaving the using block disposes the client and abandons the
                    // pending connect.
                    if (!ar.AsyncWaitHandle.WaitOne(ProbeTimeoutMs, false))
                    {
                        state.Detail = "连接 " + target + " 超时, 无法确定端口状态";
                        return state;
                    }
                    // EndConnect rethrows a failed connect as a SocketException, which the catch
                    // sorts by error code.
                    client.EndConnect(ar);
                    state.Detected = true;
                    state.Listening = true;
                    state.Detail = "端口 " + target + " 可以连接(正在监听)";
                }
            }
            catch (SocketException ex)
            {
                // Only a refusal is a definite answer; other socket errors, like any other
                // exception, leave Detected and Listening false.
                if (ex.SocketErrorCode == SocketError.ConnectionRefused)
                {
                    state.Detected = true;
                    state.Listening = false;
                    state.Detail = "端口 " + target + " 拒绝连接(未监听)";
                }
                else
                {
                    state.Detail = "探测 " + target + " 失败: " + ex.Message;
                }
            }
            catch (Exception ex)
            {
                state.Detail = "探测 " + target + " 失败: " + ex.Message;
            }
            return state;
        }

        /// <summary>枚举终端服务监听器名称; 系统没有该接口时返回空列表。</summary>
        public static List<string> EnumerateListeners()
        {
            List<string> names = new List<string>();
            IntPtr buffer = IntPtr.Zero;
            try
            {
                uint count = 0;
                // The first call with no buffer only reports how many listeners there are.
                WTSEnumerateListenersW(IntPtr.Zero, IntPtr.Zero, 0, IntPtr.Zero, ref count);
                if (count == 0) return names;
                // Each character takes two bytes: with 2 listeners the buffer is 2 * 33 * 2 = 132
                // bytes, and listener 1 starts at byte 66.
                int size = (int)count * ListenerNameLength * 2;
                buffer = Marshal.AllocHGlobal(size);
                // If this second call fails, the empty list is returned.
                if (!WTSEnumerateListenersW(IntPtr.Zero, IntPtr.Zero, 0, buffer, ref count)) return names;
                for (int i = 0; i < count; i++)
                {
                    string name = Marshal.PtrToStringUni(new IntPtr(buffer.ToInt64() + i * ListenerNameLength * 2));
                    // Empty slots are skipped, so the list can hold fewer names than count.
                    if (!string.IsNullOrEmpty(name)) names.Add(name);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including the DLL or its exports being absent, ends enumeration
                // with the names gathered so far.
                AppLog.Debug("枚举终端服务监听器失败: " + ex.Message);
            }
            finally
            {
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            }
            return names;
        }

        /// <summary>通过终端服务接口打开或关闭一个监听器(读取配置, 改 fEnableListener, 以更新方式写回)。</summary>
        public static bool SetListenerEnabled(string name, bool enabled, out string error)
        {
            error = null;
            IntPtr config = IntPtr.Zero;
            try
            {
                config = Marshal.AllocHGlobal(ListenerConfigSize);
                // The buffer is zeroed first, so any bytes the query does not fill are zero rather
                // than leftover memory when the buffer is written back.
                for (int i = 0; i < ListenerConfigSize; i++) Marshal.WriteByte(config, i, 0);
                if (!WTSQueryListenerConfigW(IntPtr.Zero, IntPtr.Zero, 0, name, config))
                {
                    // GetLastWin32Error is meaningful here because the imports are declared with
                    // SetLastError.
                    error = "读取监听器 " + name + " 配置失败, Win32 错误码 " + Marshal.GetLastWin32Error();
                    return false;
                }
                // Only the 32-bit enable flag at byte offset 4 is changed; every other field from
                // the query is written back as read.
                Marshal.WriteInt32(config, EnableListenerOffset, enabled ? 1 : 0);
                if (!WTSCreateListenerW(IntPtr.Zero, IntPtr.Zero, 0, name, config, WTS_LISTENER_UPDATE))
                {
                    error = "更新监听器 " + name + " 失败, Win32 错误码 " + Marshal.GetLastWin32Error();
                    return false;
                }
                AppLog.Info("已通过 WTS 接口" + (enabled ? "开启" : "关闭") + "监听器 " + name);
                return true;
            }
            catch (Exception ex)
            {
                // Reached when a call itself throws, for example when wtsapi32 or its listener
                // functions cannot be loaded; error stays null only on success.
                error = "WTS 监听器接口不可用: " + ex.Message;
                return false;
            }
            finally
            {
                if (config != IntPtr.Zero) Marshal.FreeHGlobal(config);
            }
        }
    }
}
