/*
 * Installs, removes, starts, stops and queries the Windows service named 3389wardenAgent. It uses
 * raw advapi32 calls to create, update, delete and configure the service, and ServiceController to
 * start, stop and read its status. Install and Uninstall are console flows that check
 * administrator rights first and quietly stop any running instance. They then work through a
 * Service Control Manager handle and a service handle, each closed in a finally block. After
 * creating or updating the service, Install sets its description, delayed auto-start and
 * restart-on-failure actions, initializes trial state and the default config, and then starts it.
 * The public entry points report results as small integer exit codes.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;

namespace Alnoza.Warden
{
    /// <summary>
    /// 服务安装器：安装 / 卸载 / 启动 / 停止防护服务。
    /// 直接通过 Win32 Service Control Manager 创建服务, 不依赖 InstallUtil。
    /// </summary>
    public static class ServiceInstaller
    {
        #region Win32 API

        /// <summary>
        /// Standard required rights (0x000F0000) combined with the six manager-specific access
        /// bits, enough for Install to create a service and for both flows to open one.
        /// </summary>
        private const uint SC_MANAGER_ALL_ACCESS = 0x000F0000 | 0x0001 | 0x0002 | 0x0004 | 0x0008 | 0x0010 | 0x0020;
        /// <summary>
        /// The same standard rights plus nine service-specific bits, so one handle can be
        /// reconfigured, started, stopped and deleted.
        /// </summary>
        private const uint SERVICE_ALL_ACCESS = 0x000F0000 | 0x0001 | 0x0002 | 0x0004 | 0x0008 | 0x0010 | 0x0020 | 0x0040 | 0x0080 | 0x0100;
        private const uint SERVICE_WIN32_OWN_PROCESS = 0x00000010;
        private const uint SERVICE_AUTO_START = 0x00000002;
        private const uint SERVICE_ERROR_NORMAL = 0x00000001;
        /// <summary>
        /// Info levels for ChangeServiceConfig2, each choosing the struct the info pointer must
        /// point at: 1 SERVICE_DESCRIPTION, 2 SERVICE_FAILURE_ACTIONS, 3
        /// SERVICE_DELAYED_AUTO_START_INFO.
        /// </summary>
        private const uint SERVICE_CONFIG_DELAYED_AUTO_START_INFO = 0x00000003;
        private const uint SERVICE_CONFIG_FAILURE_ACTIONS = 0x00000002;
        private const uint SERVICE_CONFIG_DESCRIPTION = 0x00000001;
        private const uint SERVICE_CONTROL_STOP = 0x00000001;
        private const uint SERVICE_STOPPED = 0x00000001;
        private const uint SERVICE_RUNNING = 0x00000004;
        private const uint SC_ACTION_RESTART = 0x00000001;
        private const uint SC_ACTION_NONE = 0x00000000;

        /// <summary>
        /// Compared against Marshal.GetLastWin32Error. When CreateService fails with 1073, Install
        /// updates the existing service instead, and when OpenService fails with 1060, Uninstall
        /// finishes successfully with nothing to delete.
        /// </summary>
        private const int ERROR_SERVICE_EXISTS = 1073;
        private const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;

        /// <summary>
        /// SetLastError = true on the imports is what lets Marshal.GetLastWin32Error report the
        /// failing call's code. CharSet.Unicode binds the wide-character entry points, so the
        /// Chinese display name and paths pass unchanged.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint access);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateService(IntPtr hSCManager, string serviceName, string displayName,
            uint desiredAccess, uint serviceType, uint startType, uint errorControl, string binaryPathName,
            string loadOrderGroup, IntPtr tagId, string dependencies, string serviceStartName, string password);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenService(IntPtr hSCManager, string serviceName, uint desiredAccess);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DeleteService(IntPtr hService);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool StartService(IntPtr hService, int numArgs, IntPtr args);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ControlService(IntPtr hService, uint control, ref SERVICE_STATUS status);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool QueryServiceStatus(IntPtr hService, ref SERVICE_STATUS status);

        /// <summary>
        /// Takes an untyped pointer; each caller marshals the struct matching the info level into
        /// unmanaged memory and frees it after the call returns.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ChangeServiceConfig2(IntPtr hService, uint infoLevel, IntPtr info);

        /// <summary>
        /// Used only on the already-exists path, to rewrite the service type, start type, binary
        /// path and display name; null string arguments leave those settings as they are.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ChangeServiceConfig(IntPtr hService, uint serviceType, uint startType,
            uint errorControl, string binaryPathName, string loadOrderGroup, IntPtr tagId, string dependencies,
            string serviceStartName, string password, string displayName);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        /// <summary>
        /// Layout for info level 1: a single pointer to a UTF-16 string that the caller allocates
        /// and must keep alive until ChangeServiceConfig2 returns.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SERVICE_DESCRIPTION
        {
            public IntPtr lpDescription;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SERVICE_DELAYED_AUTO_START_INFO
        {
            /// <summary>
            /// Marshalled as a 4-byte Win32 BOOL rather than a 1-byte value, so the struct size
            /// matches what the API reads.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool fDelayedAutostart;
        }

        /// <summary>
        /// Layout for info level 2. dwResetPeriod is in seconds, and lpsaActions points at cActions
        /// SC_ACTION entries laid out back to back.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SERVICE_FAILURE_ACTIONS
        {
            public uint dwResetPeriod;
            public IntPtr lpRebootMsg;
            public IntPtr lpCommand;
            public uint cActions;
            public IntPtr lpsaActions;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SC_ACTION
        {
            public uint Type;
            public uint Delay;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SERVICE_STATUS
        {
            public uint dwServiceType;
            public uint dwCurrentState;
            public uint dwControlsAccepted;
            public uint dwWin32ExitCode;
            public uint dwServiceSpecificExitCode;
            public uint dwCheckPoint;
            public uint dwWaitHint;
        }

        #endregion

        /// <summary>检测当前进程是否拥有管理员权限。</summary>
        public static bool IsElevated()
        {
            // Any failure reading the current Windows identity counts as not elevated, so callers
            // stop with a message rather than crash.
            try
            {
                using (System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent())
                {
                    System.Security.Principal.WindowsPrincipal principal = new System.Security.Principal.WindowsPrincipal(identity);
                    return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Exit codes: 0 when the service is registered, even if starting it afterwards fails; 5
        /// not elevated; 6 unsupported platform or service executable not found; 7 SCM not opened;
        /// 8 existing service not opened; 9 creation failed for a reason other than already
        /// existing.
        /// </summary>
        public static int Install()
        {
            // UTF-8 output so the Chinese messages render correctly in the console.
            Console.OutputEncoding = Encoding.UTF8;
            Console.WriteLine("3389门卫 - 远程桌面攻击防护卫士 服务安装");
            Console.WriteLine(new string('-', 60));

            if (!IsElevated())
            {
                Console.WriteLine("错误: 安装服务需要管理员权限。请右键以管理员身份运行。");
                Pause();
                return 5;
            }

            // The platform check runs before anything touches the SCM. An unsupported system stops
            // here, while a non-empty Warning is only printed.
            PlatformReport env = PlatformCheck.Inspect();
            Console.WriteLine("运行环境: " + env.OsText + " | .NET " + env.FrameworkVersion);
            if (!env.Supported)
            {
                Console.WriteLine();
                Console.WriteLine("错误: 当前计算机不满足运行条件, 安装已中止。");
                Console.WriteLine(env.Problem);
                Console.WriteLine();
                Pause();
                return 6;
            }
            if (!String.IsNullOrEmpty(env.Warning))
            {
                Console.WriteLine("提示: " + env.Warning);
            }

            // Resolved before stopping or creating anything, so a missing executable leaves the
            // installed state untouched.
            string serviceExe = ResolveServiceExecutable();
            if (serviceExe == null)
            {
                Console.WriteLine("错误: 未找到 3389wardenService.exe, 请确认程序文件完整。");
                Pause();
                return 6;
            }

            // 先停止可能存在的旧实例, 释放文件占用
            Stop(true);

            // The quiet Stop call above ignores its result, so a missing service or a stop timeout
            // does not block installation.
            IntPtr scManager = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (scManager == IntPtr.Zero)
            {
                Console.WriteLine("错误: 无法打开服务控制管理器, Win32 错误码 " + Marshal.GetLastWin32Error());
                Pause();
                return 7;
            }
            try
            {
                // binaryPathName 带双引号, 防止路径中含有空格导致服务无法启动
                string binPath = "\"" + serviceExe + "\"";
                // The service name must match the one used by OpenService and ServiceController
                // elsewhere. Creating with SERVICE_ALL_ACCESS returns a handle usable by the
                // configuration calls below.
                IntPtr service = CreateService(scManager, "3389wardenAgent", "3389门卫 远程桌面防护服务",
                    SERVICE_ALL_ACCESS, SERVICE_WIN32_OWN_PROCESS, SERVICE_AUTO_START, SERVICE_ERROR_NORMAL,
                    binPath, null, IntPtr.Zero, null, null, null);
                if (service == IntPtr.Zero)
                {
                    int err = Marshal.GetLastWin32Error();
                    // An existing registration is updated rather than treated as an error, so
                    // Install can be rerun and rewrites the binary path to the newly resolved
                    // executable.
                    if (err == ERROR_SERVICE_EXISTS)
                    {
                        Console.WriteLine("服务已存在, 更新其配置...");
                        service = OpenService(scManager, "3389wardenAgent", SERVICE_ALL_ACCESS);
                        if (service == IntPtr.Zero)
                        {
                            Console.WriteLine("错误: 无法打开已存在的服务, Win32 错误码 " + Marshal.GetLastWin32Error());
                            Pause();
                            // Returning here still closes the SCM handle through the outer finally
                            // block.
                            return 8;
                        }
                        if (!ChangeServiceConfig(service, SERVICE_WIN32_OWN_PROCESS, SERVICE_AUTO_START,
                            SERVICE_ERROR_NORMAL, binPath, null, IntPtr.Zero, null, null, null, "3389门卫 远程桌面防护服务"))
                        {
                            // A failed update is only a warning; the description, delayed start
                            // and failure actions are still applied through the opened handle.
                            Console.WriteLine("警告: 更新服务路径失败, Win32 错误码 " + Marshal.GetLastWin32Error());
                        }
                    }
                    else
                    {
                        Console.WriteLine("错误: 创建服务失败, Win32 错误码 " + err);
                        Pause();
                        return 9;
                    }
                }
                else
                {
                    Console.WriteLine("服务已创建: 3389wardenAgent");
                }

                // Each of the three setters catches and logs its own errors, so one failure
                // neither skips the others nor aborts the install. The service handle is closed in
                // every case.
                try
                {
                    SetDescription(service);
                    SetDelayedAutoStart(service);
                    SetFailureActions(service);
                }
                finally
                {
                    CloseServiceHandle(service);
                }
            }
            finally
            {
                CloseServiceHandle(scManager);
            }

            // 初始化试用期与默认配置 (默认配置仅在文件不存在时创建)
            try
            {
                // Runs after registration and before the start, so the service finds trial state
                // and a config file on its first run. An existing config file is never
                // overwritten, and any exception here is only printed as a hint.
                LicenseManager.EnsureTrialInitialized();
                if (!System.IO.File.Exists(ProductInfo.ConfigFile))
                {
                    GuardConfig.CreateDefault().Save(ProductInfo.ConfigFile);
                    Console.WriteLine("已生成默认配置: " + ProductInfo.ConfigFile);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("提示: 初始化配置失败 -> " + ex.Message);
            }

            Console.WriteLine();
            // A start failure is reported, but the method still returns 0 because registration
            // succeeded.
            string startError = StartServiceByName();
            if (startError != null)
            {
                Console.WriteLine("警告: 服务安装成功但启动失败 -> " + startError);
                Console.WriteLine("       可在服务管理器(services.msc)中手动启动 3389门卫 远程桌面防护服务");
            }
            else
            {
                Console.WriteLine("防护服务已启动, 正在后台监控远程桌面登录失败记录。");
            }

            Console.WriteLine();
            Console.WriteLine("提示: 服务已在系统启动时自动运行, 并配置了失败自动重启。");
            Console.WriteLine("      图形界面: 3389warden.exe   配置文件: " + ProductInfo.ConfigFile);
            Pause();
            return 0;
        }

        /// <summary>
        /// Exit codes: 0 when deleted or when no such service exists; 5 not elevated; 7 SCM not
        /// opened; 8 service not opened for another reason; 9 DeleteService failed.
        /// </summary>
        public static int Uninstall()
        {
            Console.OutputEncoding = Encoding.UTF8;
            Console.WriteLine("3389门卫 - 远程桌面攻击防护卫士 服务卸载");
            Console.WriteLine(new string('-', 60));

            if (!IsElevated())
            {
                Console.WriteLine("错误: 卸载服务需要管理员权限。请右键以管理员身份运行。");
                Pause();
                return 5;
            }

            // 卸载前如果护卫系统关闭了远程桌面, 先尝试恢复, 避免服务删除后无人接管而一直处于关闭状态
            try
            {
                GuardStateFile st = GuardStateFile.Load();
                // Restoration runs when the saved state says the guard disabled remote desktop, or
                // when remote desktop is off right now for any reason. The state file is then
                // cleared, and any exception only prints a warning so uninstall continues.
                if (st.DisabledByGuard || !RemoteDesktop.IsEnabled())
                {
                    GuardConfig cfg = GuardConfig.Load(ProductInfo.ConfigFile);
                    string rsText;
                    RemoteDesktop.Restore(st, cfg, out rsText);
                    GuardStateFile.Clear();
                    Console.WriteLine("已恢复远程桌面连接: " + rsText);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("警告: 恢复远程桌面时出错 -> " + ex.Message);
            }

            // The stop result is not checked, so a stop timeout still proceeds to deletion.
            Stop(true);

            IntPtr scManager = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (scManager == IntPtr.Zero)
            {
                Console.WriteLine("错误: 无法打开服务控制管理器, Win32 错误码 " + Marshal.GetLastWin32Error());
                Pause();
                return 7;
            }
            try
            {
                IntPtr service = OpenService(scManager, "3389wardenAgent", SERVICE_ALL_ACCESS);
                if (service == IntPtr.Zero)
                {
                    int err = Marshal.GetLastWin32Error();
                    if (err == ERROR_SERVICE_DOES_NOT_EXIST)
                    {
                        Console.WriteLine("服务未安装, 无需卸载。");
                        Pause();
                        return 0;
                    }
                    Console.WriteLine("错误: 无法打开服务, Win32 错误码 " + err);
                    Pause();
                    return 8;
                }
                try
                {
                    // DeleteService marks the service for deletion; the SCM removes it once it has
                    // stopped and its open handles, including this one, are closed.
                    if (!DeleteService(service))
                    {
                        Console.WriteLine("错误: 删除服务失败, Win32 错误码 " + Marshal.GetLastWin32Error());
                        Pause();
                        return 9;
                    }
                }
                finally
                {
                    CloseServiceHandle(service);
                }
            }
            finally
            {
                CloseServiceHandle(scManager);
            }

            Console.WriteLine("服务已卸载。");
            Console.WriteLine("说明: 试用记录与授权信息仍保留在系统中, 重新安装不会重置试用期。");
            Pause();
            return 0;
        }

        /// <summary>
        /// Returns 0 when the service is running afterwards, including when it already was;
        /// otherwise prints the error and returns 10.
        /// </summary>
        public static int Start()
        {
            string error = StartServiceByName();
            if (error == null)
            {
                Console.WriteLine("服务 3389wardenAgent 已启动。");
                return 0;
            }
            Console.WriteLine("启动失败: " + error);
            return 10;
        }

        /// <summary>
        /// Returns 0 when already stopped or stopping, or once Stopped is observed. Returns 11 if
        /// still not stopped after the wait, 12 for InvalidOperationException (which
        /// ServiceController raises for an unknown service) and 13 for other errors. quiet
        /// suppresses all console output for the Install and Uninstall flows.
        /// </summary>
        public static int Stop(bool quiet = false)
        {
            try
            {
                using (ServiceController controller = new ServiceController("3389wardenAgent"))
                {
                    // StopPending counts as already stopped, so the method returns at once without
                    // waiting for the stop to complete.
                    if (controller.Status == ServiceControllerStatus.Stopped ||
                        controller.Status == ServiceControllerStatus.StopPending)
                    {
                        if (!quiet) Console.WriteLine("服务已是停止状态。");
                        return 0;
                    }
                    controller.Stop();
                    if (!quiet) Console.Write("正在停止服务");
                    // Polls every 700 ms for up to 40 seconds. Refresh is needed because the
                    // controller caches Status between reads.
                    DateTime deadline = DateTime.Now.AddSeconds(40);
                    while (DateTime.Now < deadline)
                    {
                        controller.Refresh();
                        if (controller.Status == ServiceControllerStatus.Stopped) break;
                        if (!quiet) Console.Write(".");
                        System.Threading.Thread.Sleep(700);
                    }
                    if (!quiet) Console.WriteLine();
                    // A final refresh covers the service reaching Stopped after the last poll but
                    // before the deadline check ended the loop.
                    controller.Refresh();
                    if (controller.Status != ServiceControllerStatus.Stopped)
                    {
                        if (!quiet) Console.WriteLine("警告: 服务未在预期时间内停止, 当前状态 " + controller.Status);
                        return 11;
                    }
                    if (!quiet) Console.WriteLine("服务已停止。");
                    return 0;
                }
            }
            catch (InvalidOperationException ex)
            {
                if (!quiet) Console.WriteLine("服务未安装或不可用: " + ex.Message);
                return 12;
            }
            catch (Exception ex)
            {
                if (!quiet) Console.WriteLine("停止服务失败: " + ex.Message);
                return 13;
            }
        }

        /// <summary>
        /// Returns null on success (including already Running) or the exception message on failure.
        /// WaitForStatus throws if Running is not reached within 40 seconds, and that timeout
        /// message is returned like any other error.
        /// </summary>
        private static string StartServiceByName()
        {
            try
            {
                using (ServiceController controller = new ServiceController("3389wardenAgent"))
                {
                    if (controller.Status == ServiceControllerStatus.Running)
                    {
                        return null;
                    }
                    controller.Start();
                    controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(40));
                    return null;
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// status is assigned before the start type is read, so if only DescribeStartType throws,
        /// the caller still gets the real status, false, and the exception message as text. A
        /// missing service yields Stopped, false and the not-installed text.
        /// </summary>
        public static bool TryGetServiceStatus(out ServiceControllerStatus status, out string text)
        {
            status = ServiceControllerStatus.Stopped;
            text = "";
            try
            {
                using (ServiceController controller = new ServiceController("3389wardenAgent"))
                {
                    status = controller.Status;
                    text = DescribeStatus(controller.Status) + "(启动类型: " + DescribeStartType(controller) + ")";
                    return true;
                }
            }
            catch (Exception ex)
            {
                text = ex is InvalidOperationException ? "未安装" : ex.Message;
                return false;
            }
        }

        /// <summary>
        /// StartType is read in its own method: a runtime that lacks the property (Mono) then
        /// fails this call inside the caller's try block, not the whole caller.
        /// </summary>
        private static string DescribeStartType(ServiceController controller)
        {
            return controller.StartType.ToString();
        }

        private static string DescribeStatus(ServiceControllerStatus status)
        {
            // Maps the five common states to Chinese labels; other states such as ContinuePending
            // or PausePending fall back to the enum name.
            switch (status)
            {
                case ServiceControllerStatus.Running: return "正在运行";
                case ServiceControllerStatus.Stopped: return "已停止";
                case ServiceControllerStatus.StartPending: return "正在启动";
                case ServiceControllerStatus.StopPending: return "正在停止";
                case ServiceControllerStatus.Paused: return "已暂停";
                default: return status.ToString();
            }
        }

        /// <summary>
        /// Tries three places in order: the exact file name in the application directory, the
        /// running process's own path when it is that executable, then a case-insensitive scan of
        /// the directory's .exe files. Returns null when none matches, which Install turns into
        /// exit code 6.
        /// </summary>
        private static string ResolveServiceExecutable()
        {
            string path = System.IO.Path.Combine(ProductInfo.AppDir, "3389wardenService.exe");
            if (System.IO.File.Exists(path)) return path;
            // 兜底: 若当前进程就是服务可执行文件, 直接使用自身路径
            string self = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            if (!String.IsNullOrEmpty(self) &&
                System.IO.Path.GetFileName(self).Equals("3389wardenService.exe", StringComparison.OrdinalIgnoreCase))
            {
                return self;
            }
            // 大小写不敏感的保底查找
            string[] files = System.IO.Directory.GetFiles(ProductInfo.AppDir, "*.exe");
            foreach (string f in files)
            {
                if (System.IO.Path.GetFileName(f).Equals("3389wardenService.exe", StringComparison.OrdinalIgnoreCase))
                {
                    return f;
                }
            }
            return null;
        }

        /// <summary>
        /// The description string and the struct buffer are separate unmanaged allocations. The
        /// struct only holds a pointer to the string, so the string is freed last, in the outer
        /// finally, after ChangeServiceConfig2 has read it.
        /// </summary>
        private static void SetDescription(IntPtr service)
        {
            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.StringToHGlobalUni("3389门卫: 监控 Windows 安全日志中的远程桌面审核失败记录, "
                    + "达到阈值后自动关闭远程桌面连接功能, 到期自动恢复, 并邮件通知管理员以便事后溯源。"
                    + "版权 Copyright (c) alnoza.example");
                SERVICE_DESCRIPTION desc = new SERVICE_DESCRIPTION { lpDescription = ptr };
                IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SERVICE_DESCRIPTION)));
                try
                {
                    // fDeleteOld is false because the buffer is freshly allocated and holds no
                    // earlier structure to release.
                    Marshal.StructureToPtr(desc, buffer, false);
                    ChangeServiceConfig2(service, SERVICE_CONFIG_DESCRIPTION, buffer);
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            catch (Exception ex)
            {
                AppLog.Debug("设置服务描述失败: " + ex.Message);
            }
            finally
            {
                if (ptr != IntPtr.Zero) Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Delays the automatic start until after the initial boot-time auto-start services,
        /// together with the SERVICE_AUTO_START type set at creation. Errors are only logged at
        /// debug level.
        /// </summary>
        private static void SetDelayedAutoStart(IntPtr service)
        {
            try
            {
                SERVICE_DELAYED_AUTO_START_INFO info = new SERVICE_DELAYED_AUTO_START_INFO { fDelayedAutostart = true };
                IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SERVICE_DELAYED_AUTO_START_INFO)));
                try
                {
                    Marshal.StructureToPtr(info, buffer, false);
                    ChangeServiceConfig2(service, SERVICE_CONFIG_DELAYED_AUTO_START_INFO, buffer);
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            catch (Exception ex)
            {
                AppLog.Debug("设置延迟自动启动失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds three restart actions and the SERVICE_FAILURE_ACTIONS block pointing at them.
        /// Both buffers stay allocated until ChangeServiceConfig2 returns, and actionsBuffer is
        /// freed last because the outer struct refers to it.
        /// </summary>
        private static void SetFailureActions(IntPtr service)
        {
            try
            {
                // 失败后 5 秒、30 秒、60 秒各重启一次, 失败计数 1 天后重置
                SC_ACTION[] actions = new SC_ACTION[3];
                actions[0].Type = SC_ACTION_RESTART;
                actions[0].Delay = 5000;
                actions[1].Type = SC_ACTION_RESTART;
                actions[1].Delay = 30000;
                actions[2].Type = SC_ACTION_RESTART;
                actions[2].Delay = 60000;

                int actionSize = Marshal.SizeOf(typeof(SC_ACTION));
                IntPtr actionsBuffer = Marshal.AllocHGlobal(actionSize * actions.Length);
                try
                {
                    for (int i = 0; i < actions.Length; i++)
                    {
                        // Each SC_ACTION takes 8 bytes, so the entries land at offsets 0, 8 and
                        // 16. ToInt64 keeps the address arithmetic valid in 64-bit processes.
                        Marshal.StructureToPtr(actions[i], new IntPtr(actionsBuffer.ToInt64() + i * actionSize), false);
                    }
                    SERVICE_FAILURE_ACTIONS failureActions = new SERVICE_FAILURE_ACTIONS();
                    // The reset period is in seconds (24 × 60 × 60 = 86400), while the action
                    // delays above are in milliseconds.
                    failureActions.dwResetPeriod = 86400; // 1 天
                    failureActions.lpRebootMsg = IntPtr.Zero;
                    failureActions.lpCommand = IntPtr.Zero;
                    // Matches the number of entries written above; the API reads exactly that many
                    // SC_ACTION structs from lpsaActions.
                    failureActions.cActions = (uint)actions.Length;
                    failureActions.lpsaActions = actionsBuffer;

                    IntPtr failureBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SERVICE_FAILURE_ACTIONS)));
                    try
                    {
                        Marshal.StructureToPtr(failureActions, failureBuffer, false);
                        ChangeServiceConfig2(service, SERVICE_CONFIG_FAILURE_ACTIONS, failureBuffer);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(failureBuffer);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(actionsBuffer);
                }
            }
            catch (Exception ex)
            {
                AppLog.Debug("设置服务失败重启策略失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Waits for Enter only in an interactive session, so an unattended run does not block; any
        /// console exception is ignored.
        /// </summary>
        private static void Pause()
        {
            try
            {
                if (!Environment.UserInteractive) return;
                Console.WriteLine();
                Console.Write("按回车键退出...");
                Console.ReadLine();
            }
            catch
            {
            }
        }
    }
}
