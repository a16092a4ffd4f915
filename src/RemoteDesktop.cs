/*
 * Turns incoming Remote Desktop connections off and back on using three things: two HKLM registry
 * DWORDs, the listeners reached through RdpListener, and the TermService service. It can also
 * schedule a one-off schtasks job as a fallback. Disable captures the original switch and service
 * state, then applies the requested steps in order: deny switch, listener switch, WTS listener
 * call, and a service stop or restart. It then probes the configured port to check the result.
 * Restore works from a saved GuardStateFile, undoing what it records as changed and falling back
 * to current registry values when nothing was recorded; it then restarts the service and deletes
 * the fallback task. The registry, service and schtasks helpers catch exceptions and report
 * through return values, error strings and AppLog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using System.ServiceProcess;

namespace Alnoza.Warden {
    /// <summary>
    /// 远程桌面/RDP 连接管理 (临时关闭 / 恢复)。
    ///
    /// 三个相互独立的开关, 关闭时组合使用:
    /// 1. 功能开关 HKLM\...\Terminal Server\fDenyTSConnections
    ///    1 = 禁止该计算机接收传入(RDP)连接 —— 首要、最直接的开关。
    /// 2. 连接监听器 HKLM\...\WinStations\RDP-Tcp\fEnableWinStation
    ///    0 = 监听关闭 —— 第二开关。
    /// 3. (可选) 停止 TermService —— 远程桌面服务本身, 最彻底。
    ///
    /// 恢复时把之前改动过的键恢复到关闭前的值, 必要时按需启动服务。
    /// </summary>
    public static class RemoteDesktop {
        /// <summary>
        /// Read-only views of the private key path constants below.
        /// </summary>
        public static string DenyKeyPath { get { return TsKeyPath; } }
        public static string ListenerKeyPath { get { return RdpTcpKeyPath; } }

        // 功能开关位于 Terminal Server 根键, 监听开关位于 RDP-Tcp 监听器子项
        const string TsKeyPath = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
        const string RdpTcpKeyPath = @"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp";
        const string DenyValue = "fDenyTSConnections";
        const string ListenValue = "fEnableWinStation";
        const string PortValue = "PortNumber";
        const string TsServiceName = "TermService";
        const string DefaultListenerName = "RDP-Tcp";
        /// <summary>
        /// Fixed task name: CreateRecoveryTask, DeleteRecoveryTask and RecoveryTaskExists all
        /// address the task by it, so at most one fallback task of this name exists.
        /// </summary>
        const string TaskName = "3389warden_AutoRecover";

        /// <summary>功能开关 fDenyTSConnections 是否已关闭远程桌面.</summary>
        public static bool IsDenied() {
            // ReadValue returns null for a missing key, a missing value or a read error, and all
            // three count as allowed. A value that cannot convert to an integer also counts as
            // allowed. Any non-zero number counts as denied.
            object v = ReadValue(TsKeyPath, DenyValue);
            if (v == null) {
                return false; // 未设置 = 默认允许
            }
            try {
                return Convert.ToInt32(v, CultureInfo.InvariantCulture) != 0;
            } catch {
                return false;
            }
        }

        /// <summary>远程桌面连接是否可用(两个开关均开启).</summary>
        public static bool IsEnabled() {
            return !IsDenied() && IsListenerEnabled();
        }

        /// <summary>监听器开关(fEnableWinStation)是否开启. 不存在时视为开启.</summary>
        public static bool IsListenerEnabled() {
            // Mirror of IsDenied with the opposite default: missing, unreadable or unconvertible
            // values count as enabled, and only a numeric 0 counts as the listener being off.
            object v = ReadValue(RdpTcpKeyPath, ListenValue);
            if (v == null) {
                return true;
            }
            try {
                return Convert.ToInt32(v, CultureInfo.InvariantCulture) != 0;
            } catch {
                return true;
            }
        }

        /// <summary>当前配置的 RDP 监听端口(优先读监听器下的 PortNumber, 再读根键, 默认 3389).</summary>
        public static int GetConfiguredPort() {
            // The listener's PortNumber wins over the root key's. A value outside 1..65535, or one
            // that is not a number, falls back to 3389. For example, 0 or 70000 gives 3389, while
            // 3390 is returned as is.
            object v = ReadValue(RdpTcpKeyPath, PortValue);
            if (v == null) {
                v = ReadValue(TsKeyPath, PortValue);
            }
            if (v == null) {
                return 3389;
            }
            try {
                int p = Convert.ToInt32(v, CultureInfo.InvariantCulture);
                return p > 0 && p <= 65535 ? p : 3389;
            } catch {
                return 3389;
            }
        }

        /// <summary>描述当前远程桌面状态, 用于事件/日志.</summary>
        public static string DescribeCurrentState() {
            // Each check runs once. Open requires all three conditions, and both switches off is
            // reported before either one alone. The last case means both switches are on but the
            // service is not reported as running.
            bool deny = IsDenied();
            bool listen = IsListenerEnabled();
            bool serviceRunning = IsTermServiceRunning();
            if (!deny && listen && serviceRunning) {
                return "远程桌面连接: 开启";
            }
            if (deny && !listen) {
                return "远程桌面连接: 已关闭(功能开关 + 连接监听器均已关闭)";
            }
            if (deny) {
                return "远程桌面连接: 已关闭(功能开关)";
            }
            if (!listen) {
                return "远程桌面连接: 已关闭(连接监听器)";
            }
            return "远程桌面连接: 部分受限(服务未运行)";
        }

        /// <summary>设置功能开关 fDenyTSConnections.</summary>
        public static bool SetDeny(bool deny, out string error) {
            error = null;
            // Writes 1 to deny or 0 to allow. The error text comes from WriteValue, and only a
            // successful write is logged.
            if (WriteValue(TsKeyPath, DenyValue, deny ? 1 : 0, out error)) {
                AppLog.Info("已" + (deny ? "关闭" : "开启") + "远程桌面连接功能 (fDenyTSConnections=" + (deny ? 1 : 0) + ")");
                return true;
            }
            return false;
        }

        /// <summary>设置连接监听器开关 fEnableWinStation.</summary>
        public static bool SetListener(bool enabled, out string error) {
            error = null;
            // fEnableWinStation has the opposite sense to fDenyTSConnections: 1 lets the listener
            // accept connections and 0 closes it.
            if (WriteValue(RdpTcpKeyPath, ListenValue, enabled ? 1 : 0, out error)) {
                AppLog.Info("已" + (enabled ? "开启" : "关闭") + "远程桌面连接监听器 (fEnableWinStation=" + (enabled ? 1 : 0) + ")");
                return true;
            }
            return false;
        }

        // ------------------------------------------------------------------
        // 注册表底层读写
        // ------------------------------------------------------------------

        /// <summary>读取 HKLM 子项值; 不存在返回 null.</summary>
        static object ReadValue(string subKey, string name) {
            try {
                // Both keys are opened read-only in the default registry view and disposed by the
                // using blocks. A missing subkey, a missing value and any exception all return
                // null, so callers cannot tell these cases apart.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                using (RegistryKey key = baseKey.OpenSubKey(subKey, false)) {
                    if (key == null) {
                        return null;
                    }
                    object v = key.GetValue(name);
                    key.Close();
                    return v;
                }
            } catch (Exception ex) {
                AppLog.Warn("读取注册表 " + name + " 失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>写入 HKLM 子项 DWORD 值.</summary>
        static bool WriteValue(string subKey, string name, int value, out string error) {
            error = null;
            try {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                using (RegistryKey key = baseKey.OpenSubKey(subKey, true)) {
                    if (key == null) {
                        error = "无法打开注册表项 HKLM\\" + subKey + " (权限不足, 请确认服务以本地系统账户运行)";
                        AppLog.Error(error);
                        return false;
                    }
                    // WriteValue stores the value only as a REG_DWORD, replacing any existing
                    // value of that name.
                    key.SetValue(name, value, RegistryValueKind.DWord);
                    key.Close();
                    return true;
                }
            } catch (Exception ex) {
                error = "写入注册表 " + name + " 失败: " + ex.Message;
                AppLog.Error(error);
                return false;
            }
        }

        // ------------------------------------------------------------------
        // 远程桌面服务 (TermService) 控制
        // ------------------------------------------------------------------

        /// <summary>远程桌面服务是否正在运行.</summary>
        public static bool IsTermServiceRunning() {
            try {
                using (ServiceController sc = new ServiceController(TsServiceName)) {
                    return sc.Status == ServiceControllerStatus.Running;
                }
            } catch (Exception ex) {
                AppLog.Debug("查询远程桌面服务状态失败: " + ex.Message);
                // A failed status query counts as running. Disable then records the service as
                // originally running, and DescribeCurrentState does not report it as stopped.
                return true;
            }
        }

        /// <summary>停止远程桌面服务. 注意会断开当前所有 RDP 会话.</summary>
        public static bool StopTermService(out string error) {
            error = null;
            try {
                using (ServiceController sc = new ServiceController(TsServiceName)) {
                    // An already stopped service returns success with nothing logged, so Disable
                    // sets StoppedService even when the service was not running beforehand.
                    if (sc.Status == ServiceControllerStatus.Stopped) {
                        return true;
                    }
                    sc.Stop();
                    // WaitForStatus throws after 20 seconds without reaching Stopped. The catch
                    // turns that into false with an error, even though the stop request has
                    // already been sent.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                    AppLog.Info("已停止远程桌面服务(TermService)");
                    return true;
                }
            } catch (Exception ex) {
                error = "停止远程桌面服务失败: " + ex.Message;
                AppLog.Warn(error);
                return false;
            }
        }

        /// <summary>启动远程桌面服务.</summary>
        public static bool EnsureTermServiceRunning(out string error) {
            error = null;
            try {
                using (ServiceController sc = new ServiceController(TsServiceName)) {
                    // Only a service that is not Running is started. A start failure, or a timeout
                    // after 30 seconds, lands in the catch.
                    if (sc.Status != ServiceControllerStatus.Running) {
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                        AppLog.Info("已启动远程桌面服务(TermService)");
                    }
                }
                return true;
            } catch (Exception ex) {
                error = "启动远程桌面服务失败: " + ex.Message;
                AppLog.Warn(error);
                return false;
            }
        }

        // ------------------------------------------------------------------
        // 高层组合操作: 临时关闭 / 恢复
        // ------------------------------------------------------------------

        /// <summary>
        /// 临时关闭远程桌面连接。按 config.Response 中的开关组合使用注册表与服务。
        /// </summary>
        public static RdpToggleResult Disable(GuardConfig config) {
            RdpToggleResult r = new RdpToggleResult();
            // The original state is captured before any change, so the result can tell what was
            // already off apart from what this call changed.
            r.OriginalDeny = IsDenied();
            r.OriginalListenerEnabled = IsListenerEnabled();
            r.OriginalServiceRunning = IsTermServiceRunning();

            List<string> done = new List<string>();
            List<string> failed = new List<string>();

            // With a null config, the deny switch, listener switch and restart default to on, and
            // the service stop defaults to off.
            bool doDeny = config == null || config.Response.DisableRemoteDesktop;
            bool doListener = config == null || config.Response.DisableListenWinStation;
            bool doService = config != null && config.Response.StopTermService;
            bool doRestart = config == null || config.Response.RestartServiceToApply;

            // 关闭前先探测端口状态(用于关闭后实测验证)
            ListenerState before = RdpListener.CheckPort(GetConfiguredPort());

            // 1) 功能开关 —— 首要、最直接
            if (doDeny || doListener) {
                // This block runs when either the deny or the listener option is on, so a
                // listener-only request still sets fDenyTSConnections. An already denied switch is
                // left untouched and ChangedDeny stays false.
                if (r.OriginalDeny) {
                    done.Add("远程桌面功能原本已禁用");
                } else {
                    string e;
                    if (SetDeny(true, out e)) {
                        r.ChangedDeny = true;
                        done.Add("已关闭远程桌面功能");
                    } else {
                        failed.Add(e);
                    }
                }
            }

            // 2) 监听开关 —— 第二开关
            if (doListener) {
                // Same pattern: ChangedListener is set only when this call turned an enabled
                // listener off.
                if (!r.OriginalListenerEnabled) {
                    done.Add("连接监听器原本已关闭");
                } else {
                    string e;
                    if (SetListener(false, out e)) {
                        r.ChangedListener = true;
                        done.Add("已关闭 RDP-Tcp 监听开关");
                    } else {
                        failed.Add(e);
                    }
                }
            }

            // 2b) 通过终端服务接口关闭 RDP-Tcp 监听器 —— 即使服务没重启, 该调用也能让
            //     正在运行的监听器拒绝新连接 (不影响已建立的会话).
            if (doListener) {
                // A WTS failure is kept in WtsError and logged at debug level only. It is not
                // added to failed, so it never appears in the message's failure list.
                string werr;
                if (DisableListenerByWts(out werr)) {
                    r.WtsListenerApplied = true;
                    done.Add("已通过 WTS 接口关闭监听器");
                } else {
                    r.WtsError = werr;
                    AppLog.Debug("WTS 监听器接口不可用(不影响其它手段): " + werr);
                }
            }

            // 3) 停止终端服务 —— 最彻底
            if (doService) {
                // Only errors with text are listed; StopTermService sets one whenever it returns
                // false.
                string e;
                if (StopTermService(out e)) {
                    r.StoppedService = true;
                    done.Add("已停止远程桌面服务");
                } else if (!string.IsNullOrEmpty(e)) {
                    failed.Add(e);
                }
            }

            // 4) (关键) 重启终端服务, 让注册表改动立即生效, 无需注销.
            //    当配置要求“停止服务”时已经停止, 由上面分支覆盖, 无需再重启一次.
            if (doListener && doRestart && !r.StoppedService) {
                // This also needs doListener, so a deny-only request never restarts the service.
                string e;
                if (RestartTermService(out e)) {
                    r.RestartedService = true;
                    done.Add("已重启远程桌面服务使设置立即生效");
                } else if (!string.IsNullOrEmpty(e)) {
                    failed.Add(e);
                }
            }

            // Success is taken from r.Disabled rather than from the failed list.
            r.Success = r.Disabled;
            // Example: done = [a, b] and failed = [c] gives "a; b; 失败: c". With no done entries,
            // 未做任何改动 comes first and the failures follow.
            if (done.Count > 0) {
                r.Message = string.Join("; ", done.ToArray());
            } else {
                r.Message = "未做任何改动";
            }
            if (failed.Count > 0) {
                r.Message += "; 失败: " + string.Join("; ", failed.ToArray());
            }

            // 等待服务完成重启/停止后再实测端口, 确认远程桌面真的无法连接
            Thread.Sleep(1200);
            // The port is probed again after the wait. VerifiedClosed needs a probe that detected
            // the state and found nothing listening. When detection fails, VerifiedClosed is false
            // and the verification-failed text below is appended.
            ListenerState after = RdpListener.CheckPort(GetConfiguredPort());
            r.VerifiedClosed = after.Detected && !after.Listening;
            if (after.Detected) {
                r.VerifyDetail = "关闭前: " + before.Detail + "; 关闭后: " + after.Detail;
            } else {
                r.VerifyDetail = "无法自动确认端口状态(" + after.Detail + "), 请用其他电脑尝试连接 3389 验证";
            }

            // 失败说明远程桌面(3389)仍然可以连接 —— 这里给出明确结论, 避免误以为已生效
            if (r.VerifiedClosed) {
                r.Message += "; 验证通过: 3389 端口已无法连接";
                AppLog.Info("临时关闭远程桌面连接完成并已实测验证: " + r.Message);
            } else {
                r.Message += "; 【验证失败】关闭动作已执行, 但本机 3389 端口仍可连接: " + r.VerifyDetail;
                AppLog.Warn("【处置未生效】" + r.Message);
            }
            return r;
        }

        /// <summary>通过 WTS 接口关闭所有终端服务监听器.</summary>
        static bool DisableListenerByWts(out string error) {
            error = null;
            // Every listener name RdpListener returns is tried. An empty list falls back to
            // RDP-Tcp, and empty names are skipped.
            List<string> names = RdpListener.EnumerateListeners();
            if (names.Count == 0) {
                names.Add(DefaultListenerName);
            }
            List<string> parts = new List<string>();
            bool any = false;
            foreach (string name in names) {
                if (string.IsNullOrEmpty(name)) {
                    continue;
                }
                string e;
                if (RdpListener.SetListenerEnabled(name, false, out e)) {
                    any = true;
                } else if (!string.IsNullOrEmpty(e)) {
                    parts.Add(e);
                }
            }
            // The call succeeds if at least one listener was switched. Errors are reported only
            // when none was, joined with "; ", or replaced by a generic message when no attempt
            // returned error text.
            if (!any) {
                error = parts.Count > 0 ? string.Join("; ", parts.ToArray()) : "未找到可操作的终端服务监听器";
            }
            return any;
        }

        /// <summary>通过 WTS 接口重新启用所有终端服务监听器.</summary>
        static bool EnableListenerByWts(out string error) {
            // Same loop as DisableListenerByWts with enabled set to true, including the RDP-Tcp
            // fallback and the at-least-one success rule.
            error = null;
            List<string> names = RdpListener.EnumerateListeners();
            if (names.Count == 0) {
                names.Add(DefaultListenerName);
            }
            List<string> parts = new List<string>();
            bool any = false;
            foreach (string name in names) {
                if (string.IsNullOrEmpty(name)) {
                    continue;
                }
                string e;
                if (RdpListener.SetListenerEnabled(name, true, out e)) {
                    any = true;
                } else if (!string.IsNullOrEmpty(e)) {
                    parts.Add(e);
                }
            }
            if (!any) {
                error = parts.Count > 0 ? string.Join("; ", parts.ToArray()) : "未找到可操作的终端服务监听器";
            }
            return any;
        }

        /// <summary>停止远程桌面服务后再启动, 用于强制刷新其对注册表的配置.</summary>
        public static bool RestartTermService(out string error) {
            error = null;
            try {
                using (ServiceController sc = new ServiceController(TsServiceName)) {
                    // Stop is skipped for a service already Stopped. The stop waits up to 25
                    // seconds and the start up to 35; either timeout throws into the catch.
                    if (sc.Status != ServiceControllerStatus.Stopped) {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(25));
                    }
                    // Reloads the controller's cached status before Start is issued.
                    sc.Refresh();
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(35));
                    AppLog.Info("已重启远程桌面服务, 使设置立即生效");
                    return true;
                }
            } catch (Exception ex) {
                error = "重启远程桌面服务失败: " + ex.Message;
                AppLog.Warn(error);
                return false;
            }
        }

        /// <summary>
        /// 恢复远程桌面连接至处置前状态。以 state 中保存的原始值为准,
        /// 对应能力缺失时再按配置幂等恢复。
        /// </summary>
        public static bool Restore(GuardStateFile state, GuardConfig config, out string message) {
            List<string> done = new List<string>();
            List<string> failed = new List<string>();
            message = "";

            // A null state is replaced with a new GuardStateFile, so the field reads below need no
            // null checks.
            if (state == null) {
                state = new GuardStateFile();
            }

            // 恢复终端服务 (若处置时停止过则重新启动)
            if (state.StoppedTermService) {
                string e;
                if (EnsureTermServiceRunning(out e)) {
                    done.Add("已重新启动远程桌面服务");
                } else if (!string.IsNullOrEmpty(e)) {
                    failed.Add(e);
                }
            }

            // 恢复监听开关
            bool needListener = state.ChangedListener && state.OriginalListenerEnabled;
            // Fallback when no listener change was recorded: a listener that is off now is
            // reopened, but only while the deny switch is currently off.
            if (!state.ChangedListener && !IsListenerEnabled()) {
                // 记录缺失但当前是关闭状态, 说明发生过处置 —— 视为需要恢复
                if (!IsDenied()) {
                    needListener = true;
                }
            }
            if (needListener) {
                string e;
                if (SetListener(true, out e)) {
                    done.Add("已重新开启 RDP-Tcp 监听开关");
                } else if (!string.IsNullOrEmpty(e)) {
                    failed.Add(e);
                }
                // 通过终端服务接口再次下发启用, 让正在运行的监听器接受新连接
                string we;
                // A WTS failure here is logged at debug level only and does not affect the return
                // value.
                if (EnableListenerByWts(out we)) {
                    done.Add("已通过 WTS 接口恢复监听器连接权限");
                } else if (!string.IsNullOrEmpty(we)) {
                    AppLog.Debug("WTS 恢复监听器失败: " + we);
                }
            }

            // 恢复功能开关
            bool needDeny = state.ChangedRdpValue && !state.OriginalRdpDeny;
            // Without a record, a currently denied switch is reopened only when a config is given
            // and its DisableRemoteDesktop option is on. With a null config the switch stays
            // denied.
            if (!state.ChangedRdpValue && IsDenied() && config != null && config.Response.DisableRemoteDesktop) {
                needDeny = true;
            }
            if (needDeny) {
                string e;
                if (SetDeny(false, out e)) {
                    done.Add("已重新开启远程桌面连接功能");
                } else if (!string.IsNullOrEmpty(e)) {
                    failed.Add(e);
                }
            }

            // (关键) 重启一次终端服务, 使注册表恢复立即生效, 无需注销
            if (needListener || needDeny) {
                string e;
                if (RestartTermService(out e)) {
                    done.Add("已重启远程桌面服务使恢复立即生效");
                } else if (!string.IsNullOrEmpty(e)) {
                    failed.Add(e);
                }

                // 恢复后实测一次端口是否可监听, 给出明确结论
                Thread.Sleep(1200);
                // An undetected probe adds nothing. A listening port is counted as done, while a
                // detected but idle port is counted as a failure, which makes Restore return
                // false.
                ListenerState after = RdpListener.CheckPort(GetConfiguredPort());
                if (after.Detected) {
                    if (after.Listening) {
                        done.Add("实测 3389 已恢复监听, 可以重新远程登录");
                    } else {
                        failed.Add("实测 3389 仍未监听, 请手动在\"系统属性-远程\"中开启远程桌面");
                    }
                }
            }

            // When nothing was needed and nothing failed, a single note is added so the message
            // has content.
            if (done.Count == 0 && failed.Count == 0) {
                done.Add("无需恢复(远程桌面本为开启)");
            }

            // 无论成功与否都尝试清理兜底任务
            DeleteRecoveryTask();

            message = string.Join("; ", done.ToArray());
            if (failed.Count > 0) {
                message += "; 失败: " + string.Join("; ", failed.ToArray());
            }
            AppLog.Info("远程桌面恢复结果: " + message);
            // Returns true only when nothing was added to failed; WTS errors never are.
            return failed.Count == 0;
        }

        // ------------------------------------------------------------------
        // 兜底恢复: 计划任务
        // ------------------------------------------------------------------

        /// <summary>
        /// 创建一个一次性计划任务, 在指定时间以 SYSTEM 账户运行本程序恢复远程桌面。
        /// 用途: 程序失控/无法工作时, 封禁到期后自动恢复远程桌面连接。
        /// </summary>
        public static bool CreateRecoveryTask(DateTime dueTime, out string error) {
            error = null;
            try {
                // Location is this assembly's path on disk. An empty value or a missing file stops
                // here before any task is touched.
                string exe = Assembly.GetExecutingAssembly().Location;
                if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) {
                    error = "无法定位程序文件";
                    return false;
                }

                // 计划任务需要本地时间, 且只精确到分钟: 向上取整到整分钟, 任务不会早于到期时间运行
                dueTime = dueTime.AddTicks((TimeSpan.TicksPerMinute - dueTime.Ticks % TimeSpan.TicksPerMinute) % TimeSpan.TicksPerMinute);
                // Invariant culture keeps the digits and separators of the time and date fixed,
                // whatever the machine's culture settings.
                string st = dueTime.ToString("HH:mm", CultureInfo.InvariantCulture);
                string sd = dueTime.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);

                // 先删除可能存在的旧任务
                RunSchtasks("/Delete /TN \"" + TaskName + "\" /F", 15000);

                // The task runs this executable once at the rounded time, passing --force-enable
                // --if-expired, as SYSTEM at the highest run level. The escaped inner quotes keep
                // a path with spaces intact inside /TR.
                string args = "/Create /TN \"" + TaskName + "\""
                    + " /TR \"\\\"" + exe + "\\\" --force-enable --if-expired\""
                    + " /SC ONCE /ST " + st + " /SD " + sd
                    + " /RU SYSTEM /RL HIGHEST /F";

                string output, stderr;
                if (!RunSchtasks(args, 30000, out output, out stderr)) {
                    // The error text uses stderr, falling back to stdout when stderr is empty.
                    error = "创建兜底恢复任务失败: " + (string.IsNullOrEmpty(stderr) ? output : stderr);
                    AppLog.Warn(error);
                    return false;
                }
                AppLog.Info("已创建兜底恢复任务 " + TaskName + ", 计划于 " + sd + " " + st + " 自动恢复远程桌面");
                return true;
            } catch (Exception ex) {
                error = "创建兜底恢复任务异常: " + ex.Message;
                AppLog.Warn(error);
                return false;
            }
        }

        /// <summary>删除兜底恢复任务.</summary>
        public static void DeleteRecoveryTask() {
            string output, stderr;
            // A failed delete is silent; only success is logged.
            if (RunSchtasks("/Delete /TN \"" + TaskName + "\" /F", 20000, out output, out stderr)) {
                AppLog.Info("已删除兜底恢复任务");
            }
        }

        /// <summary>检查兜底恢复任务是否存在.</summary>
        public static bool RecoveryTaskExists() {
            string output, stderr;
            // The task counts as existing only when the exit code is zero and the task name
            // appears in the output, compared without regard to case.
            if (!RunSchtasks("/Query /TN \"" + TaskName + "\"", 20000, out output, out stderr)) {
                return false;
            }
            return output != null && output.IndexOf(TaskName, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>执行 schtasks 并返回输出.</summary>
        static bool RunSchtasks(string arguments, int timeoutMs) {
            string output, stderr;
            return RunSchtasks(arguments, timeoutMs, out output, out stderr);
        }

        static bool RunSchtasks(string arguments, int timeoutMs, out string output, out string error) {
            output = "";
            error = null;
            try {
                // Uses the full path in the system folder when the file exists, otherwise the bare
                // file name.
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "schtasks.exe");
                if (!File.Exists(path)) {
                    path = "schtasks.exe";
                }
                // Runs with no shell and no window. Both streams are redirected so their text can
                // be returned to the caller.
                ProcessStartInfo psi = new ProcessStartInfo(path, arguments);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi)) {
                    // 先读输出再判断退出, 避免管道阻塞
                    output = p.StandardOutput.ReadToEnd();
                    error = p.StandardError.ReadToEnd();
                    // The timeout only starts once both streams have reached end of file. On
                    // timeout the process is killed, and a fixed message replaces any stderr text.
                    if (!p.WaitForExit(timeoutMs)) {
                        try { p.Kill(); } catch { }
                        error = "schtasks 执行超时";
                        return false;
                    }
                    // Success means exit code 0; the captured output is returned either way.
                    return p.ExitCode == 0;
                }
            } catch (Exception ex) {
                error = ex.Message;
                return false;
            }
        }
    }
}
