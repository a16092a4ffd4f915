/*
 * Parses the command line of the service executable. With no arguments it either prints usage on a
 * desktop session or hands control to the service control manager through GuardService. With
 * arguments it dispatches to install, uninstall, start, stop, status, diagnose, forced restore,
 * forced disable or a foreground run of GuardEngine. Output goes to a console borrowed from the
 * calling shell by TryAttachParentConsole, and most commands end in PauseIfInteractive. The status
 * view, the diagnostic report and the force commands read the same state and config files the
 * running service uses.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace Alnoza.Warden
{
    /// <summary>
    /// 命令行入口；无参数且被 SCM 调用时作为服务运行，
    /// 带参数时执行安装、监控、状态查询、紧急恢复等管理操作。
    /// </summary>
    public static class ServiceHost
    {
        private const string ServiceExeName = "3389wardenService.exe";

        public static int Main(string[] args)
        {
            // 本程序是 GUI 子系统, Windows 不会把它的控制台输出附加到父进程(命令行/控制台)。
            // 不挂接时 --status / --about / --install 在 PowerShell 与 cmd 里看不到任何执行结果,
            // 因此必须在做任何事之前先挂接父控制台。
            TryAttachParentConsole();
            ConsoleHelper.Initialize();

            // A null or empty argument list is the only path into service mode; any argument at
            // all is treated as a command.
            if (args == null || args.Length == 0)
            {
                // 双击本程序不带参数: 应当看得到说明, 而不是一闪而过的空窗口;
                // 真正的防护引擎运行在服务会话(SessionId 0)里, 桌面会话只给说明。
                if (Environment.UserInteractive && !IsServiceContext())
                {
                    PrintBanner();
                    Console.WriteLine();
                    Console.WriteLine("本程序是 3389门卫 的后台防护服务, 请通过图形界面 3389warden.exe 进行操作。");
                    Console.WriteLine("常用命令:");
                    Console.WriteLine("  3389wardenService.exe --install        安装并启动防护服务(需管理员)");
                    Console.WriteLine("  3389wardenService.exe --uninstall      停止并卸载防护服务(需管理员)");
                    Console.WriteLine("  3389wardenService.exe --status         查看当前防护状态与授权信息");
                    Console.WriteLine("  3389wardenService.exe --diagnose       生成诊断报告(排查\"关了却仍能连\")");
                    Console.WriteLine("  3389wardenService.exe --force-enable   立即恢复远程桌面连接");
                    Console.WriteLine("  3389wardenService.exe --force-disable 20  立即关闭远程桌面连接 20 分钟");
                    Console.WriteLine("  3389wardenService.exe --console        前台运行(调试用, 关闭窗口即停止)");
                    Console.WriteLine();
                    PauseIfInteractive();
                    return 0;
                }

                // 服务会话: 以服务方式启动。
                ServiceBase.Run(new GuardService());
                return 0;
            }

            // Scanned before dispatch so any command's PauseIfInteractive sees the flag; it is
            // found in any position, but as the first argument the switch below treats it as an
            // unknown command.
            RequestPauseIfAsked(args);

            // Only the first argument picks the command, after trimming and lower-casing, so "
            // --STATUS" matches "--status"; later arguments are read by the individual commands.
            switch (args[0].Trim().ToLowerInvariant())
            {
                case "--install":
                case "/install":
                    return ServiceInstaller.Install();

                case "--remove":
                case "--uninstall":
                case "/uninstall":
                    return ServiceInstaller.Uninstall();

                case "--start":
                    return ServiceInstaller.Start();

                case "--stop":
                    return ServiceInstaller.Stop(false);

                case "--console":
                case "/console":
                case "--test":
                    return RunConsole();

                case "--status":
                case "/status":
                    return ShowStatus();

                case "/diagnose":
                case "--diagnose":
                case "--diag":
                    return RunDiagnose();

                case "--force-enable":
                case "/force-enable":
                    return ForceEnable(args);

                case "/force-disable":
                case "--force-disable":
                    return ForceDisable(args);

                case "--about":
                    PrintBanner();
                    Console.WriteLine();
                    Console.WriteLine(PlatformCheck.Inspect().Summary);
                    Console.WriteLine();
                    Console.WriteLine(MachineCode.GetHardwareSummary());
                    PauseIfInteractive();
                    return 0;

                case "--help":
                case "/?":
                case "-h":
                    PrintHelp();
                    return 0;

                default:
                    Console.WriteLine("未知命令: " + args[0]);
                    PrintHelp();
                    // Exit code 2 marks an unknown command, distinct from 1 for a partial restore
                    // and 3 for an unusable licence returned by the force commands.
                    return 2;
            }
        }

        private static bool IsServiceContext()
        {
            try
            {
                // 服务会话(Session 0)不是控制台会话、没有可交互窗口;
                // 安装后的服务以 LocalSystem 在会话 0 运行。
                return Process.GetCurrentProcess().SessionId == 0;
            }
            catch
            {
                // If the session id cannot be read, the process counts as a desktop session, so an
                // interactive launch shows usage rather than starting the service.
                return false;
            }
        }

        /// <summary>
        /// Set only by RequestPauseIfAsked; it forces the closing prompt even when the process is
        /// not running in interactive mode.
        /// </summary>
        private static bool _pauseRequested;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(uint processId);

        /// <summary>
        /// The Win32 value that tells AttachConsole to use the parent process, equal to (DWORD)-1.
        /// </summary>
        private const uint ATTACH_PARENT_PROCESS = 0xFFFFFFFF;

        /// <summary>
        /// 本程序是 GUI 子系统, Windows 不会把它的标准输出写到父进程的控制台, PowerShell 因而拿不到任何结果。
        /// 这里先 AttachConsole(父进程) 再重定向 Console 输出, 输出才能显示出来。
        /// </summary>
        private static void TryAttachParentConsole()
        {
            try
            {
                // Fails when the parent has no console, for example under the service control
                // manager; Console output is then left unchanged.
                if (!AttachConsole(ATTACH_PARENT_PROCESS)) return;
                var stdout = Console.OpenStandardOutput();
                // AutoFlush makes each line reach the parent console immediately instead of
                // waiting in the writer's buffer until exit.
                Console.SetOut(new StreamWriter(stdout) { AutoFlush = true });
            }
            catch { }
        }

        private static void RequestPauseIfAsked(string[] args)
        {
            if (args == null) return;
            foreach (var a in args)
            {
                // Both dash and slash spellings are accepted, compared without regard to case; the
                // first match ends the scan.
                if (string.Equals(a, "--ui-pause", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(a, "/ui-pause", StringComparison.OrdinalIgnoreCase))
                {
                    _pauseRequested = true;
                    return;
                }
            }
        }

        /// <summary>交互式运行时让窗口停留, 好让用户看清结果与出错信息。</summary>
        private static void PauseIfInteractive()
        {
            try
            {
                // Pauses on any interactive run, not only when asked; the flag matters only when
                // UserInteractive is false. Failures such as closed input are swallowed so the
                // command still returns its exit code.
                if (_pauseRequested || Environment.UserInteractive)
                {
                    Console.WriteLine();
                    Console.Write("按回车键退出...");
                    Console.ReadLine();
                }
            }
            catch { }
        }

        private static void PrintHelp()
        {
            PrintBanner();
            Console.WriteLine();
            Console.WriteLine("用法: 3389wardenService.exe <命令>");
            Console.WriteLine();
            Console.WriteLine("  --install              安装防护服务(自动启动, 失败自动重启)并立即启动");
            Console.WriteLine("  --uninstall            停止并卸载防护服务(不删除授权与配置记录)");
            Console.WriteLine("  --start / --stop       启动 / 停止防护服务");
            Console.WriteLine("  --console              在前台运行防护引擎, 便于观察调试");
            Console.WriteLine("  --status               显示防护状态、授权状态与最近失败记录");
            Console.WriteLine("  --force-enable         立即恢复远程桌面连接功能(管理员在本机应急使用)");
            Console.WriteLine("  --force-enable --if-expired  仅在临时关闭周期已结束时恢复(供兜底计划任务调用)");
            Console.WriteLine("  --force-disable <分钟> 立即关闭远程桌面连接功能并设定自动恢复时间");
            Console.WriteLine("  --about                显示版权信息与硬件标识");
            Console.WriteLine("  --help                 显示本帮助");
        }

        private static void PrintBanner()
        {
            Console.WriteLine("3389门卫 - 远程桌面攻击防护卫士 v1.0.0");
            Console.WriteLine("Copyright (c) alnoza.example   https://www.alnoza.example");
            Console.WriteLine(new string('=', 64));
        }

        private static int ShowStatus()
        {
            PrintBanner();
            Console.WriteLine();

            PlatformReport platform = PlatformCheck.Inspect();
            // An unsupported platform prints the problem but does not stop the report; the warning
            // is shown only when the platform is supported.
            if (!platform.Supported)
            {
                Console.WriteLine("【运行环境】不满足要求");
                Console.WriteLine(platform.Problem);
                Console.WriteLine();
            }
            else if (!string.IsNullOrEmpty(platform.Warning))
            {
                Console.WriteLine("【运行环境】" + platform.Warning);
                Console.WriteLine();
            }

            LicenseInfo info = LicenseManager.GetInfo();
            Console.WriteLine("【授权信息】");
            Console.WriteLine("  机器码    : " + info.MachineCode);
            Console.WriteLine("  授权状态  : " + info.ModeText);
            // A trial expiry of DateTime.MinValue is taken as unknown and not printed.
            if (info.State == LicenseState.Trial && info.TrialExpires != DateTime.MinValue)
            {
                Console.WriteLine("  试用到期  : " + info.TrialExpires.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            }
            if (!string.IsNullOrEmpty(info.Message))
            {
                Console.WriteLine("  说明      : " + info.Message);
            }
            Console.WriteLine();

            Console.WriteLine("【远程桌面状态】");
            Console.WriteLine("  " + RemoteDesktop.DescribeCurrentState());
            Console.WriteLine("  服务状态  : " + (RemoteDesktop.IsTermServiceRunning() ? "运行中" : "已停止"));
            Console.WriteLine("  监听端口  : " + RemoteDesktop.GetConfiguredPort().ToString());
            Console.WriteLine();

            Console.WriteLine("【防护服务】");
            ServiceControllerStatus sc;
            string scText;
            if (ServiceInstaller.TryGetServiceStatus(out sc, out scText))
            {
                Console.WriteLine("  服务 3389wardenAgent : " + scText);
            }
            else
            {
                Console.WriteLine("  服务 3389wardenAgent : 未安装(" + scText + ")");
            }
            Console.WriteLine();

            GuardStateFile state = GuardStateFile.Load();
            // Printed only while the state file says the guard itself disabled Remote Desktop.
            if (state.DisabledByGuard)
            {
                Console.WriteLine("【临时关闭状态】");
                Console.WriteLine("  原因      : " + state.LastTriggerReason);
                Console.WriteLine("  开始时间  : " + state.DisabledAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                Console.WriteLine("  恢复时间  : " + state.DisabledUntil.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                Console.WriteLine();
            }

            // 实时状态(由服务回写)。这里得到的才是"防护服务真正在做什么", 而不是注册表表象。
            GuardStatus status = GuardStatus.Load();
            // A null status, or one whose Updated is still DateTime.MinValue, means the service
            // has written nothing, so the whole real-time block including recent failures is
            // skipped.
            if (status != null && status.Updated != DateTime.MinValue)
            {
                Console.WriteLine("【实时状态】(更新于 " + status.Updated.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + ")");
                Console.WriteLine("  " + status.Message);
                Console.WriteLine("  统计窗口失败次数: " + status.FailuresInWindow.ToString() + " / 阈值 " + status.CurrentThreshold.ToString() + "   今日触发: " + status.TriggerCountToday.ToString() + " 次");
                if (!string.IsNullOrEmpty(status.LastError))
                {
                    Console.WriteLine("  最近错误  : " + status.LastError);
                }
                Console.WriteLine();

                if (status.RecentFailures.Count > 0)
                {
                    Console.WriteLine("【最近审核失败记录(最多 20 条)】");
                    foreach (FailedLogon f in status.RecentFailures)
                    {
                        Console.WriteLine("  " + f.Time.ToString("MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                            + "  用户=" + f.UserText + "  来源=" + f.SourceText + "  类型=" + f.LogonTypeText + "  事件=" + f.EventId.ToString());
                    }
                    Console.WriteLine();
                }
            }

            Console.WriteLine("日志目录: " + ProductInfo.IncidentLogDir);
            PauseIfInteractive();
            return 0;
        }

        /// <summary>
        /// 诊断报告 —— 排查"远程桌面关了, 但地址仍然连得通"的根本手段。
        /// 只做读取, 不改动任何配置。
        /// </summary>
        private static int RunDiagnose()
        {
            PrintBanner();
            Console.WriteLine("正在生成诊断报告, 请稍候(约 5 秒)...");
            Console.WriteLine();

            // The report is collected in one buffer so the same text is printed to the console and
            // saved to a file at the end.
            var report = new StringBuilder();
            report.AppendLine("3389门卫 (3389warden) 诊断报告");
            report.AppendLine("生成时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            report.AppendLine("计算机名: " + Environment.MachineName);
            report.AppendLine(new string('=', 72));
            report.AppendLine();

            report.AppendLine("【1】运行环境");
            report.AppendLine(PlatformCheck.Inspect().Summary);
            report.AppendLine("程序目录: " + ProductInfo.AppDir);
            report.AppendLine();

            report.AppendLine("【2】授权状态");
            LicenseInfo lic = LicenseManager.GetInfo();
            report.AppendLine(lic.Describe().TrimEnd());
            report.AppendLine();

            report.AppendLine("【3】远程桌面配置(注册表实际值)");
            report.AppendLine("  fDenyTSConnections (HKLM\\" + RemoteDesktop.DenyKeyPath + ")");
            // Each registry value is reduced to a boolean by the RemoteDesktop helpers, so the 1
            // or 0 shown is derived from that boolean, not printed raw.
            report.AppendLine("      = " + (RemoteDesktop.IsDenied() ? "1 (已禁止远程桌面)" : "0 (允许远程桌面)"));
            report.AppendLine("  fEnableWinStation (HKLM\\" + RemoteDesktop.ListenerKeyPath + ")");
            report.AppendLine("      = " + (RemoteDesktop.IsListenerEnabled() ? "1 (监听器开关打开)" : "0 (监听器开关关闭)"));
            report.AppendLine("  监听端口 PortNumber = " + RemoteDesktop.GetConfiguredPort().ToString());
            report.AppendLine();

            report.AppendLine("【4】终端服务监听器(WTS 官方接口枚举)");
            System.Collections.Generic.List<string> listeners = RdpListener.EnumerateListeners();
            if (listeners.Count == 0)
            {
                report.AppendLine("  未能枚举到监听器(WTS 接口不可用或没有监听器)");
            }
            else
            {
                foreach (string l in listeners)
                {
                    report.AppendLine("  " + l);
                }
            }
            report.AppendLine();

            report.AppendLine("【5】3389 端口实际可达性测试(关键判据)");
            // Probes the configured port rather than a fixed 3389, so a moved RDP port is tested
            // where it is configured to listen.
            ListenerState check = RdpListener.CheckPort(RemoteDesktop.GetConfiguredPort());
            report.AppendLine("  " + check.Detail);
            // Three outcomes: Listening means still reachable, Detected without Listening means
            // the probe worked and found it closed, and neither means the probe could not decide.
            report.AppendLine("  结论: " + (check.Listening ? "端口仍在接受连接 —— 攻击者仍可尝试远程桌面登录"
                : check.Detected ? "端口已不接受连接 —— 远程桌面已被有效阻断" : "无法确定"));
            report.AppendLine();

            report.AppendLine("【6】服务与进程状态");
            report.AppendLine("  远程桌面服务 TermService: " + (RemoteDesktop.IsTermServiceRunning() ? "正在运行" : "已停止"));
            ServiceControllerStatus scSt;
            string scTxt;
            if (ServiceInstaller.TryGetServiceStatus(out scSt, out scTxt))
            {
                report.AppendLine("  防护服务 3389wardenAgent: " + scTxt);
            }
            else
            {
                report.AppendLine("  防护服务 3389wardenAgent: 未安装(" + scTxt + ")");
            }
            report.AppendLine("  兜底恢复计划任务: " + (RemoteDesktop.RecoveryTaskExists() ? "存在" : "不存在"));
            report.AppendLine();

            report.AppendLine("【7】当前值守状态");
            GuardStateFile state = GuardStateFile.Load();
            report.AppendLine("  是否处于临时关闭: " + (state.DisabledByGuard ? "是" : "否"));
            if (state.DisabledByGuard)
            {
                report.AppendLine("  触发时间: " + state.DisabledAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                report.AppendLine("  恢复时间: " + state.DisabledUntil.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                report.AppendLine("  触发原因: " + state.LastTriggerReason);
                report.AppendLine("  已改动项: 功能开关=" + state.ChangedRdpValue.ToString() + " 监听器=" + state.ChangedListener.ToString() + " 停止服务=" + state.StoppedTermService.ToString());
            }
            GuardStatus runStatus = GuardStatus.Load();
            if (runStatus != null && runStatus.Updated != DateTime.MinValue)
            {
                report.AppendLine("  服务上报: " + runStatus.Message);
                report.AppendLine("  处置实测: " + (runStatus.DisarmVerified ? "已验证生效" : "未验证生效") + " | " + runStatus.DisarmVerifyDetail);
                report.AppendLine("  邮件: " + (string.IsNullOrEmpty(runStatus.LastMailTestResult) ? "(无记录)" : runStatus.LastMailTestResult));
            }
            report.AppendLine();

            report.AppendLine("【8】邮件告警配置");
            GuardConfig cfg = GuardConfig.Load(ProductInfo.ConfigFile);
            report.AppendLine("  启用: " + cfg.Email.Enabled.ToString() + " | 触发告警: " + cfg.Email.NotifyOnDisable.ToString() + " | 恢复通知: " + cfg.Email.NotifyOnRecover.ToString());
            report.AppendLine("  SMTP: " + cfg.Email.SmtpHost + ":" + cfg.Email.SmtpPort.ToString() + " SSL=" + cfg.Email.EnableSsl.ToString());
            // The password itself never enters the report; only whether it is set and its length,
            // so an 8-character password shows as set with 8.
            report.AppendLine("  账号: " + (string.IsNullOrEmpty(cfg.Email.UserName) ? "(空)" : cfg.Email.UserName)
                + " 密码: " + (string.IsNullOrEmpty(cfg.Email.Password) ? "(空)" : "已设置(" + cfg.Email.Password.Length.ToString() + " 位)"));
            report.AppendLine("  收件人: " + (cfg.Email.To.Count == 0 ? "(未配置)" : cfg.Email.ToText));
            report.AppendLine();

            report.AppendLine("【9】检测与处置配置");
            // WindowSeconds is shown in whole minutes by integer division, so a 90-second window
            // prints as 1 minute.
            report.AppendLine("  阈值=" + cfg.Monitor.Threshold.ToString() + " 次 / 统计窗口=" + (cfg.Monitor.WindowSeconds / 60).ToString() + " 分钟 / 临时关闭=" + cfg.Monitor.DisableMinutes.ToString() + " 分钟");
            report.AppendLine("  只统计远程类型=" + cfg.Monitor.RemoteLogonTypesOnly.ToString() + " 忽略本机=" + cfg.Monitor.IgnoreLocalhost.ToString() + " 仅异常账户=" + cfg.Monitor.CountUnknownUsersOnly.ToString());
            report.AppendLine("  处置动作: 关闭功能=" + cfg.Response.DisableRemoteDesktop.ToString() + " 关闭监听器=" + cfg.Response.DisableListenWinStation.ToString() + " 重启服务生效=" + cfg.Response.RestartServiceToApply.ToString() + " 停止服务=" + cfg.Response.StopTermService.ToString());
            report.AppendLine();

            report.AppendLine("【10】最近 24 小时审核失败记录(抽样, 最多 30 条)");
            LogonFilter filter = new LogonFilter();
            // Both filters are switched off so the sample includes local and non-remote logon
            // types that the live monitor may ignore.
            filter.RemoteLogonTypesOnly = false;
            filter.IgnoreLocalhost = false;
            // Looks back 24 hours from now and asks for at most 30 records.
            LogScanResult recent = SecurityLogReader.Scan(DateTime.Now.AddHours(-24), filter, 30);
            report.AppendLine("  读取成功=" + recent.Success.ToString() + " 命中=" + recent.Records.Count.ToString() + " 错误=" + (string.IsNullOrEmpty(recent.Error) ? "无" : recent.Error));
            int shown = 0;
            // Walks Records from its last element backwards, printing at most 30; shown counts the
            // printed lines.
            for (int i = recent.Records.Count - 1; i >= 0 && shown < 30; i--, shown++)
            {
                FailedLogon f = recent.Records[i];
                report.AppendLine("  " + f.Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    + " 账户=" + f.UserText + " 来源=" + f.SourceText + " 登录类型=" + f.LogonType.ToString() + "(" + f.LogonTypeText + ") 事件=" + f.EventId.ToString() + " 子状态=" + f.SubStatus);
            }
            report.AppendLine();
            report.AppendLine(new string('=', 72));
            report.AppendLine("Copyright (c) alnoza.example");

            string reportPath = null;
            try
            {
                string dir = ProductInfo.IncidentLogDir;
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // The timestamp in the name, down to seconds, keeps each run's report in its own
                // file.
                reportPath = Path.Combine(dir, "diagnose-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt");
                File.WriteAllText(reportPath, report.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // The fallback path has a fixed name, so each failed write to the log directory
                // overwrites the previous temporary report.
                reportPath = Path.Combine(Path.GetTempPath(), "3389warden-diagnose.txt");
                try { File.WriteAllText(reportPath, report.ToString(), Encoding.UTF8); }
                catch { AppLog.Warn("写出诊断报告失败: " + ex.Message); reportPath = null; }
            }

            // The report is printed even when it could not be saved.
            Console.WriteLine(report.ToString());
            Console.WriteLine(reportPath != null ? "诊断报告已保存: " + reportPath : "诊断报告保存失败, 详见日志");
            PauseIfInteractive();
            return 0;
        }

        private static int ForceEnable(string[] args)
        {
            bool onlyIfExpired = false;
            foreach (string a in args)
            {
                // The flag is accepted anywhere in the arguments, including after other options.
                if (string.Equals(a, "--if-expired", StringComparison.OrdinalIgnoreCase)) onlyIfExpired = true;
            }

            GuardStateFile state = GuardStateFile.Load();
            GuardConfig cfg = GuardConfig.Load(ProductInfo.ConfigFile);

            // The expiry checks apply only with --if-expired; a plain --force-enable restores even
            // when no temporary disable is recorded.
            if (onlyIfExpired)
            {
                if (!state.DisabledByGuard)
                {
                    // Returns 0 before printing anything, so a scheduled run leaves only a log
                    // line.
                    AppLog.Info("兜底恢复任务: 当前不处于临时关闭状态, 无需处理");
                    return 0;
                }
                // A period still running is left alone: with DisabledUntil five minutes ahead
                // nothing happens, and the same call made after that moment restores.
                if (state.DisabledUntil > DateTime.Now)
                {
                    AppLog.Info("兜底恢复任务: 临时关闭周期尚未结束(" + state.DisabledUntil.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "), 不处理");
                    return 0;
                }
            }

            PrintBanner();
            Console.WriteLine();
            Console.WriteLine("正在恢复远程桌面连接功能...");
            string detail;
            bool ok = RemoteDesktop.Restore(state, cfg, out detail);
            Console.WriteLine(ok ? "恢复完成: " : "恢复存在未完成项: ");
            Console.WriteLine("  " + detail);

            // The state is cleared only when the restore is complete. After a partial restore (ok
            // is false) it keeps the original values, so the service can retry the restore.
            if (ok) GuardStateFile.Clear();
            AppLog.Info("命令行执行 --force-enable 完成: " + detail);
            // Exit code 1 tells the caller that some items were not restored.
            return ok ? 0 : 1;
        }

        private static int ForceDisable(string[] args)
        {
            // Defaults to 20 minutes; args[1] replaces it only if it parses as a positive integer,
            // so "--force-disable 45" gives 45 while "0", "-5" or "abc" keep 20.
            int minutes = 20;
            if (args.Length > 1)
            {
                int v;
                if (int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v > 0)
                {
                    minutes = v;
                }
            }

            GuardConfig cfg = GuardConfig.Load(ProductInfo.ConfigFile);
            LicenseInfo lic = LicenseManager.GetInfo();
            // Checked before any change is made, so an unusable licence returns 3 with Remote
            // Desktop untouched.
            if (!lic.IsUsable)
            {
                Console.WriteLine("授权不可用(" + lic.ModeText + "), 无法执行防护动作。");
                PauseIfInteractive();
                return 3;
            }

            PrintBanner();
            Console.WriteLine();
            // Disable returns both what it changed and the prior values; they are copied into a
            // fresh state file that the later restore paths load.
            RdpToggleResult rd = RemoteDesktop.Disable(cfg);
            GuardStateFile state = new GuardStateFile();
            state.DisabledByGuard = true;
            state.DisabledAt = DateTime.Now;
            // For example, 30 minutes requested at 14:00 gives DisabledUntil 14:30; DisabledAt and
            // DisabledUntil each read the clock separately.
            state.DisabledUntil = DateTime.Now.AddMinutes(minutes);
            state.DisableMinutes = minutes;
            state.OriginalRdpDeny = rd.OriginalDeny;
            state.ChangedRdpValue = rd.ChangedDeny;
            state.OriginalListenerEnabled = rd.OriginalListenerEnabled;
            state.ChangedListener = rd.ChangedListener;
            state.StoppedTermService = rd.StoppedService;
            state.ServiceWasRunning = rd.OriginalServiceRunning;
            state.LastTriggerReason = "命令行手动关闭 " + minutes.ToString() + " 分钟";
            // Saved before the recovery task is created, so the state is on disk even if task
            // creation fails.
            state.Save();
            if (cfg.Response.UseRecoveryTask)
            {
                string dummy;
                // The task is scheduled at DisabledUntil; its detail text is not shown.
                RemoteDesktop.CreateRecoveryTask(state.DisabledUntil, out dummy);
            }
            Console.WriteLine("处置结果: " + rd.Message);
            Console.WriteLine("远程桌面连接将在 " + state.DisabledUntil.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " 自动恢复(如服务正在运行则由服务恢复)。");
            AppLog.Warn("命令行手动关闭远程桌面连接 " + minutes.ToString() + " 分钟");
            PauseIfInteractive();
            return 0;
        }

        private static int RunConsole()
        {
            PrintBanner();
            Console.WriteLine("前台调试模式: 关闭本窗口即停止防护(不会影响已安装的服务)。");
            Console.WriteLine();

            LicenseManager.EnsureTrialInitialized();
            LicenseInfo lic = LicenseManager.GetInfo();
            Console.WriteLine("机器码   : " + lic.MachineCode);
            Console.WriteLine("授权状态 : " + lic.ModeText);
            if (lic.State == LicenseState.Trial)
            {
                Console.WriteLine("试用到期 : " + lic.TrialExpires.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            }
            Console.WriteLine();

            GuardConfig cfg = GuardConfig.Load(ProductInfo.ConfigFile);
            var engine = new GuardEngine(cfg);
            // Engine trace messages go to the console with a timestamp, highlighted ones in
            // yellow.
            engine.Trace += delegate(string message, bool highlight)
            {
                WriteConsoleLine(message, highlight);
            };

            // Shared between the key loop and the worker thread; q clears it and both loops end.
            bool running = true;
            var worker = new Thread(delegate()
            {
                while (running)
                {
                    // Same interval rule as the service: at least 3 seconds, re-read after every
                    // tick, slept in 100 ms slices so q takes effect quickly.
                    engine.Tick();
                    int seconds = Math.Max(3, engine.Config.Monitor.PollSeconds);
                    for (int i = 0; i < seconds * 10 && running; i++) Thread.Sleep(100);
                }
            });
            worker.IsBackground = true;
            worker.Start();

            Console.WriteLine("命令: r=立即恢复远程桌面  d=立即关闭远程桌面  s=打印状态  q=退出");
            while (running)
            {
                // Keys are read only from a real, non-redirected console; otherwise, and while no
                // key is waiting, the loop sleeps 200 ms.
                if (!Console.IsInputRedirected && Console.KeyAvailable)
                {
                    ConsoleKeyInfo key = Console.ReadKey(true);
                    switch (char.ToLowerInvariant(key.KeyChar))
                    {
                        case 'q':
                            running = false;
                            break;
                        case 'r':
                            engine.RestoreNow("控制台手动恢复");
                            break;
                        case 'd':
                            string detail;
                            // d disables for a fixed 20 minutes through the engine, unlike
                            // --force-disable, which takes a count.
                            engine.ForceDisable(20, out detail);
                            Console.WriteLine(detail);
                            break;
                        case 's':
                            Console.WriteLine("状态: " + engine.Status.Message);
                            break;
                    }
                }
                else
                {
                    Thread.Sleep(200);
                }
            }

            // Cleared again for the worker; then up to 5 seconds are allowed for its current tick
            // to finish before returning.
            running = false;
            try { worker.Join(5000); }
            catch { }
            Console.WriteLine("已停止前台调试运行。");
            return 0;
        }

        private static void WriteConsoleLine(string message, bool highlight)
        {
            // The previous colour is saved and put back so only this line is highlighted.
            ConsoleColor old = Console.ForegroundColor;
            if (highlight) Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("[" + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "] " + message);
            Console.ForegroundColor = old;
        }
    }
}
