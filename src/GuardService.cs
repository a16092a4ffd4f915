/*
 * Runs the Remote Desktop guard as a Windows service: OnStart loads the trial licence and
 * configuration, builds a GuardEngine and starts a background thread that calls Tick once per
 * polling interval. OnStop and OnShutdown clear the shared _running flag, wait for that thread,
 * and then restore Remote Desktop if the state file still records it as disabled by the guard.
 */
using System;
using System.ServiceProcess;
using System.Threading;

namespace Alnoza.Warden
{
    /// <summary>
    /// Windows 服务入口。
    /// 后台线程按轮询间隔驱动防护引擎, 服务停止时恢复仍处于临时关闭状态的远程桌面。
    /// </summary>
    public class GuardService : ServiceBase
    {
        private GuardEngine _engine;
        private Thread _worker;
        private volatile bool _running;
        /// <summary>
        /// Holds 10 only until OnStart replaces it from the configuration; it is then the fallback
        /// sleep when the engine's config cannot be read.
        /// </summary>
        private int _tickSeconds = 10;

        public GuardService()
        {
            ServiceName = "3389wardenAgent";
            CanStop = true;
            CanShutdown = true;
            CanPauseAndContinue = false;
            AutoLog = true;
        }

        protected override void OnStart(string[] args)
        {
            AppLog.Info("防护服务开始启动...");
            try
            {
                LicenseManager.EnsureTrialInitialized();
                GuardConfig cfg = GuardConfig.Load(ProductInfo.ConfigFile);
                // Intervals below 3 seconds are raised to 3, so a configured PollSeconds of 1
                // still waits 3 seconds between ticks.
                _tickSeconds = Math.Max(3, cfg.Monitor.PollSeconds);
                _engine = new GuardEngine(cfg);
                // Set before the thread starts so WorkerLoop does not see false and exit at once.
                _running = true;

                _worker = new Thread(WorkerLoop);
                _worker.IsBackground = true;
                _worker.Name = "3389warden-Worker";
                _worker.Start();
                AppLog.Info("防护服务已启动, 轮询间隔 " + _tickSeconds.ToString() + " 秒");
            }
            catch (Exception ex)
            {
                AppLog.Error("防护服务启动失败", ex);
                // Rethrown so the service control manager records the start as failed, instead of
                // a service running without an engine.
                throw;
            }
        }

        private void WorkerLoop()
        {
            while (_running)
            {
                int sleepSeconds = _tickSeconds;
                try
                {
                    _engine.Tick();
                }
                catch (Exception ex)
                {
                    AppLog.Error("防护循环异常", ex);
                }

                try
                {
                    // Re-read on each pass, so a changed interval in the engine's config applies
                    // from the next sleep.
                    sleepSeconds = Math.Max(3, _engine.Config.Monitor.PollSeconds);
                }
                catch { }

                // Sleeps in 100 ms slices so a stop request is noticed within about 100 ms;
                // PollSeconds 10 gives 100 slices.
                for (int i = 0; i < sleepSeconds * 10 && _running; i++) Thread.Sleep(100);
            }
        }

        protected override void OnStop()
        {
            AppLog.Info("防护服务收到停止请求");
            _running = false;
            try
            {
                if (_worker != null) _worker.Join(TimeSpan.FromSeconds(10));
            }
            catch { }

            try
            {
                // 服务停止时若仍处于临时关闭状态, 立即恢复,
                // 避免远程桌面在无人值守时被遗留关闭。
                GuardStateFile st = GuardStateFile.Load();
                if (st.DisabledByGuard)
                {
                    AppLog.Warn("服务停止时远程桌面仍处于临时关闭状态, 立即恢复以免影响远程管理");
                    GuardConfig cfg = GuardConfig.Load(ProductInfo.ConfigFile);
                    string detail;
                    RemoteDesktop.Restore(st, cfg, out detail);
                    // The state is cleared whatever the result of Restore.
                    GuardStateFile.Clear();
                    AppLog.Info("服务停止前的恢复结果: " + detail);
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("服务停止前恢复远程桌面失败", ex);
            }
        }

        protected override void OnShutdown()
        {
            // Shutdown goes through the same stop path, so Remote Desktop is also restored before
            // the machine goes down.
            OnStop();
            base.OnShutdown();
        }
    }
}
