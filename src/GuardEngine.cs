/*
 * Watches failed-logon records read from the Windows Security log and, when their count inside a
 * sliding time window reaches the active policy's threshold, switches remote desktop off for a set
 * time and turns it back on later. A service thread calls Tick repeatedly. Each tick reloads
 * config and licence on their own timers, ends expired locks, notices a manual reopen, scans new
 * records, evaluates the trigger and saves status. Fields shared with readers on other threads are
 * guarded by _sync. The persisted GuardStateFile records what was changed, so an unfinished lock
 * survives a restart and RestoreNow can undo it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Alnoza.Warden
{
    /// <summary>
    /// 日志审核防护核心引擎。
    /// 判定依据: Windows 安全日志 4625(审核失败登录事件, 含详细的登录类型、端口络)。
    /// 防护手段: 临时停用或禁止 RDP 连接功能。
    /// </summary>
    public class GuardEngine : IDisposable
    {
        // 共享状态(由锁保护; UI 线程只读)
        private readonly object _sync = new object();
        /// <summary>
        /// Replaced as a whole under the lock when a newer config file is loaded; the engine does
        /// not change its fields.
        /// </summary>
        private GuardConfig _config;
        /// <summary>
        /// Persisted record of the current lock and of what Disable changed; replaced by a fresh
        /// instance and saved on every restore or detected reopen.
        /// </summary>
        private GuardStateFile _state = new GuardStateFile();
        /// <summary>
        /// Status object that readers get through Status and that WriteStatus saves to disk at the
        /// end of each tick.
        /// </summary>
        private GuardStatus _status = new GuardStatus();
        /// <summary>
        /// Failed logons collected so far; entries are dropped by ScanAndRecord once their event
        /// Time is more than 24 hours old, so no window can count older failures.
        /// </summary>
        private List<FailedLogon> _failures = new List<FailedLogon>();
        private LicenseInfo _license;
        /// <summary>
        /// MinValue means no lock is held. A future value means remote desktop is being kept off. A
        /// past value other than MinValue means the lock has expired but CheckExpiry has not yet
        /// restored it.
        /// </summary>
        private DateTime _lockedUntil = DateTime.MinValue;
        /// <summary>
        /// Throttles ReloadConfigIfChanged to one file check every 5 seconds.
        /// </summary>
        private DateTime _lastConfigCheck = DateTime.MinValue;
        /// <summary>
        /// Throttles RefreshLicenseIfNeeded to one licence query every 15 seconds; RefreshLicense
        /// also resets it.
        /// </summary>
        private DateTime _lastLicenseCheck = DateTime.MinValue;
        /// <summary>
        /// Time the lock was last set or extended; ExtendLock needs at least 60 seconds since this
        /// before extending again.
        /// </summary>
        private DateTime _lastExtendTime = DateTime.MinValue;

        private readonly DateTime _engineStarted = DateTime.Now;

        // 人工恢复后的"抑制期": 在此期间即便仍有历史失败记录, 也不再自动关闭 RDP
        // (否则手工恢复后, 下一轮扫描仍会把滑动窗口内的旧失败记录算进去, 3 分钟内立刻又被关掉)
        private DateTime _suppressUntil = DateTime.MinValue;
        /// <summary>
        /// With _suppressLogged, limits the suppression warning to one log entry every 10 minutes
        /// while attacks continue during a suppression period.
        /// </summary>
        private DateTime _suppressLoggedAt = DateTime.MinValue;
        private bool _suppressLogged;

        // 扫描游标: 只扫描 RecordId 大于此值的记录 (RecordId 是安全日志的严格单调递增序号)
        //   使用记录序号而非事件时间作游标的原因: 事件 Time 只有秒级精度,
        //   攻击常以每秒数次的速度打入, 事件时间无法区分两次连点发生的同一秒内的去别失败,
        //   会导致漏计数。记录序号则可以精确去重。
        private long _lastRecordId = 0;
        // 首次扫描只记录游标(启动前的存量记录一律视为"已知"), 不立刻纳入统计
        private bool _startupHandled;

        /// <summary>
        /// Usability from the latest licence query; while false, Tick skips every protection step
        /// and takes the no-licence path.
        /// </summary>
        private bool _lastLicenseValid;
        /// <summary>
        /// Triggers counted since _triggerDate; TriggerLock resets the count when the calendar date
        /// changes.
        /// </summary>
        private int _todayTriggers;
        private DateTime _triggerDate = DateTime.MinValue;

        /// <summary>
        /// Details of the latest trigger, reused by the expiry reason text and the recovery mail.
        /// </summary>
        private int _lastDisableMinutes;
        private int _lastIncidentCount;
        private DateTime _lastIncidentAt = DateTime.MinValue;
        /// <summary>
        /// Time of the last early-warning mail; SendAttackMail sends at most one per window length.
        /// </summary>
        private DateTime _lastAttackMailAt = DateTime.MinValue;

        // UI 线程读取 Status / State 的快照
        public GuardConfig Config { get { lock (_sync) return _config; } }
        public GuardStatus Status { get { lock (_sync) return _status; } }
        public GuardStateFile State { get { lock (_sync) return _state; } }
        /// <summary>
        /// Compares against the current time, so an expired lock reads false here even before
        /// CheckExpiry has restored remote desktop.
        /// </summary>
        public bool IsLockedNow { get { lock (_sync) return _lockedUntil > DateTime.Now; } }
        public DateTime LockedUntil { get { lock (_sync) return _lockedUntil; } }
        /// <summary>
        /// Copies the list under the lock so a caller can iterate it while scanning adds or prunes
        /// entries; the FailedLogon items themselves are shared.
        /// </summary>
        public List<FailedLogon> FailureSnapshot() { lock (_sync) return new List<FailedLogon>(_failures); }

        // 日志扫描起点
        private DateTime _scanStart = DateTime.MinValue;
        /// <summary>
        /// Defaults until the first EvaluateTrigger, which overwrites these three from
        /// ResolvePolicy; mails, snapshots and status messages read them afterwards.
        /// </summary>
        private int _threshold = 5;
        private int _windowSeconds = 300;
        private string _policyName = "默认策略";

        // 引擎内部事件(供服务日志记录, 亦供界面线程经 GetStatus 间接感知)
        public event Action<string, bool> Trace; // (消息, 是否需要立即落盘醒目记录)

        /// <summary>
        /// Writes to AppLog at Warn or Info level and then raises Trace. The handler is copied to a
        /// local first, and its exceptions are swallowed so a subscriber cannot break a tick.
        /// </summary>
        private void Log(string message, bool highlight)
        {
            if (highlight) AppLog.Warn(message);
            else AppLog.Info(message);
            var handler = Trace;
            if (handler != null)
            {
                try { handler(message, highlight); } catch { }
            }
        }

        /// <summary>
        /// A null config falls back to the built-in defaults.
        /// </summary>
        public GuardEngine(GuardConfig config)
        {
            _config = config ?? GuardConfig.CreateDefault();
        }

        // -----------------------------------------------------------------
        // 主循环(由服务线程调用)
        // -----------------------------------------------------------------
        public void Tick()
        {
            // Any exception ends the current tick and is stored in the status with state "error".
            // WriteStatus is not reached on this path. The next Tick starts again from the first
            // step.
            try
            {
                // The flag is set before OnStartup runs, so startup work happens once on the
                // service thread even if it throws.
                if (!_startupHandled)
                {
                    _startupHandled = true;
                    OnStartup();
                }

                // Both calls return at once while their throttle interval has not passed, so
                // calling them every tick is cheap.
                ReloadConfigIfChanged();
                RefreshLicenseIfNeeded();

                // 授权不可用时不做任何防护判定(但不会误锁用户)
                if (!_lastLicenseValid)
                {
                    // Keeps reporting status and lifts any lock left in place, but does no
                    // detection.
                    TickWithoutLicense();
                    return;
                }

                // 1. 到期检查 / 自动恢复
                CheckExpiry();

                // 2. 同步检测: 若 RDP 端口已被管理员重新打开(人工恢复或 Windows Update 自动重置),
                //    立即清退内部的"已关闭"状态, 避免误判"守护仍在关闭"造成攻击积压或事后恢复混乱
                SyncIfRemoteDesktopReopened();

                // 3. 日志扫描
                ScanAndRecord();

                // 4. 判定触发
                EvaluateTrigger();

                // 5. 状态输出
                WriteStatus();
            }
            catch (Exception ex)
            {
                AppLog.Error("防护引擎运行异常", ex);
                lock (_sync)
                {
                    _status.LastError = ex.Message;
                    _status.State = "error";
                    _status.Message = "防护引擎内部错误: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Loads the persisted lock and the previous status file, chooses where log scanning
        /// starts, then either ends or resumes a lock left by the last run. It finishes by
        /// initialising the trial and forcing a licence refresh, which sets _lastLicenseValid
        /// before the first licence check in Tick.
        /// </summary>
        private void OnStartup()
        {
            _state = GuardStateFile.Load();
            var prevStatus = GuardStatus.Load();

            // 启动时从"当前"开始计数, 不回溯存量记录(防止老安全日志里已有的大量失败记录导致重启即杀)
            _lastRecordId = 0;
            // With no previous status, scanning starts 10 minutes back.
            _scanStart = DateTime.Now.AddMinutes(-10);
            if (prevStatus != null && prevStatus.Updated != DateTime.MinValue)
            {
                // With a saved status, scanning starts 60 seconds before its last update so
                // records logged just before shutdown are still read; an update at 10:00:00 gives
                // a start of 09:59:00.
                _scanStart = prevStatus.Updated.AddSeconds(-60);
                if (prevStatus.ProcessedEvents > 0) _lastRecordId = 0;
            }

            Log("防护引擎启动, 安全日志扫描起点 " + _scanStart.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), false);

            // 上次关机/崩溃时若处于"已关闭"状态
            if (_state.DisabledByGuard)
            {
                // The saved recovery time has already passed while the service was down, so remote
                // desktop is restored at once.
                if (_state.DisabledUntil <= DateTime.Now)
                {
                    Log("检测到程序上次关闭了远程桌面且已到恢复时间, 立即恢复远程桌面连接", true);
                    RestoreNow("服务启动时发现临时关闭周期已结束");
                }
                else
                {
                    // Otherwise the remaining lock is adopted in memory, and the recovery task is
                    // recreated for the same time; its result message is ignored.
                    _lockedUntil = _state.DisabledUntil;
                    Log("检测到仍有未结束的临时关闭周期: 恢复时间 " + _lockedUntil.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), true);
                    // 兜底: 确保计划任务仍在
                    if (_config.Response.UseRecoveryTask)
                    {
                        string msg;
                        RemoteDesktop.CreateRecoveryTask(_lockedUntil, out msg);
                    }
                }
            }
            else if (!RemoteDesktop.IsEnabled())
            {
                // Remote desktop is off with no lock record from this engine; it is only logged
                // and left off.
                Log("当前远程桌面连接处于关闭状态(非本程序所为), 本程序不会擅自开启", false);
            }

            LicenseManager.EnsureTrialInitialized();
            RefreshLicense(true);
        }

        /// <summary>
        /// At most every 5 seconds, checks whether the config file's write time is later than the
        /// loaded config's LastSaved. If it is, the file is loaded and swapped in when its revision
        /// or content differs. Any failure is logged at debug level, the old config stays active,
        /// and the check repeats after the next 5 seconds.
        /// </summary>
        private void ReloadConfigIfChanged()
        {
            if ((DateTime.Now - _lastConfigCheck).TotalSeconds < 5) return;
            _lastConfigCheck = DateTime.Now;
            try
            {
                if (!File.Exists(ProductInfo.ConfigFile)) return;
                DateTime mtime = File.GetLastWriteTime(ProductInfo.ConfigFile);
                if (mtime <= _config.LastSaved) return;

                GuardConfig fresh = GuardConfig.Load(ProductInfo.ConfigFile);
                if (fresh.Revision != _config.Revision || !fresh.IsEquivalentTo(_config))
                {
                    lock (_sync)
                    {
                        _config = fresh;
                    }
                    Log("检测到配置更新(修订 " + fresh.Revision + "), 已热加载", false);
                }
            }
            catch (Exception ex)
            {
                AppLog.Debug("热加载配置失败: " + ex.Message);
            }
        }

        private void RefreshLicenseIfNeeded()
        {
            if ((DateTime.Now - _lastLicenseCheck).TotalSeconds < 15) return;
            RefreshLicense(false);
        }

        /// <summary>
        /// Queries the licence and logs only transitions: becoming unusable is highlighted,
        /// becoming usable and other state or code changes are logged normally. _lastLicenseValid
        /// is updated last so the comparisons see the previous value.
        /// </summary>
        public void RefreshLicense(bool force)
        {
            _lastLicenseCheck = DateTime.Now;
            LicenseInfo info = LicenseManager.GetInfo();
            bool changed = _license == null || _license.State != info.State || _license.RegistrationCode != info.RegistrationCode;
            _license = info;

            if (_lastLicenseValid && !info.IsUsable)
                Log("授权状态变为不可用: " + info.ModeText, true);
            else if (!_lastLicenseValid && info.IsUsable)
                Log("授权状态可用: " + info.ModeText, false);
            else if (changed)
                Log("授权状态: " + info.ModeText, false);

            _lastLicenseValid = info.IsUsable;
        }

        /// <summary>
        /// Marks the status as not monitoring. If a lock is known from the persisted flag or from
        /// memory, remote desktop is restored at once so a licence problem never leaves it switched
        /// off. RestoreNow clears both markers, so later ticks do not restore again.
        /// </summary>
        private void TickWithoutLicense()
        {
            lock (_sync)
            {
                _status.State = _license != null && _license.State == LicenseState.Tampered ? "license-tampered" : "license-invalid";
                _status.Message = _license == null ? "未取得授权信息" : _license.Message;
                _status.Monitoring = false;
                _status.LicenseValid = false;
                _status.LicenseMode = _license == null ? "未授权" : _license.ModeText;
                _status.LicenseDaysLeft = _license == null ? 0 : _license.TrialDaysLeft;
                _status.RdpEnabled = RemoteDesktop.IsEnabled();
                _status.DisabledByGuard = false;
                _status.DisabledUntil = DateTime.MinValue;
                _status.LastError = "";
            }
            // 若之前处于关闭状态, 授权不可用时立即恢复(防止误锁用户)
            if (_state.DisabledByGuard || _lockedUntil > DateTime.MinValue)
            {
                Log("授权不可用, 但检测到远程桌面仍处于本程序关闭的状态, 立即恢复以免影响管理", true);
                RestoreNow("授权不可用, 让远程桌面保持可用");
            }
            WriteStatus();
        }

        // -----------------------------------------------------------------
        // 日志扫描
        // -----------------------------------------------------------------
        private void ScanAndRecord()
        {
            // Filter switches come from the Monitor section of the current config on every scan,
            // so hot-reloaded settings apply at once.
            LogonFilter filter = new LogonFilter();
            filter.RemoteLogonTypesOnly = _config.Monitor.RemoteLogonTypesOnly;
            filter.IgnoreLocalhost = _config.Monitor.IgnoreLocalhost;
            filter.UnknownAccountsOnly = _config.Monitor.CountUnknownUsersOnly;

            // The per-scan record limit is never below 50; a configured 10 becomes 50.
            int cap = Math.Max(50, _config.Monitor.MaxRecordsPerScan);
            LogScanResult scan = SecurityLogReader.Scan(_scanStart, filter, cap);

            // On a failed scan only access-denied errors reach the status. _scanStart is left
            // unchanged, so the next tick reads the same range again.
            if (!scan.Success)
            {
                if (scan.AccessDenied)
                {
                    lock (_sync)
                    {
                        _status.LastError = scan.Error;
                        _status.Message = "无法读取安全日志, 防护未生效。" + scan.Error;
                    }
                }
                return;
            }

            int newCount = 0;
            lock (_sync)
            {
                // Counts every record returned, including ones skipped below as already seen.
                _status.ProcessedEvents += scan.Records.Count;
                foreach (FailedLogon rec in scan.Records)
                {
                    // 去重: 基于记录序号(RecordId)去重, 比 Time 秒级更精确。
                    //   高速攻击一秒内可多次审核失败; 若只按 Time 去重会漏计。
                    if (rec.RecordId > 0 && rec.RecordId <= _lastRecordId) continue;
                    // 额外保险: 同一 RecordId+EventId 不重复记录
                    if (ContainsRecord(rec)) continue;
                    _failures.Add(rec);
                    newCount++;
                }

                // 更新游标到本次扫描的最大记录序号
                if (scan.MaxRecordId > _lastRecordId)
                    _lastRecordId = scan.MaxRecordId;

                _scanStart = DateTime.Now;

                // 清理 24 小时前失败记录
                DateTime cutoff = DateTime.Now.AddHours(-24);
                // Pruning goes by event Time, not by when a record was read.
                _failures.RemoveAll(f => f.Time < cutoff);
            }

            if (newCount > 0)
                AppLog.Info("本轮新增审核失败记录 " + newCount + " 条(命中过滤后共 " + scan.Records.Count + " 条, 扫描耗时 " + (int)scan.ElapsedMs + "ms)");
        }

        /// <summary>
        /// Linear search over all stored failures; only records with a positive RecordId can match,
        /// compared on both RecordId and EventId.
        /// </summary>
        private bool ContainsRecord(FailedLogon record)
        {
            foreach (FailedLogon f in _failures)
            {
                if (record.RecordId > 0 && f.RecordId == record.RecordId && f.EventId == record.EventId) return true;
            }
            return false;
        }

        // -----------------------------------------------------------------
        // 触发判定
        // -----------------------------------------------------------------
        private void EvaluateTrigger()
        {
            // Resolves the policy for the current time into the threshold, window, lock length and
            // policy-name fields, counts the failures in the window, and then either warns,
            // extends, suppresses or triggers a lock. Status fields are filled before any branch,
            // so the UI sees the current count even when nothing happens.
            DateTime now = DateTime.Now;
            int disableMinutes;
            _config.ResolvePolicy(now, out _threshold, out _windowSeconds, out disableMinutes, out _policyName);

            List<FailedLogon> incident;
            lock (_sync)
            {
                // With a 300-second window at 10:05:00, failures with Time at or after 10:00:00
                // are counted.
                DateTime from = now.AddSeconds(-_windowSeconds);
                incident = _failures.FindAll(f => f.Time >= from);
                _status.FailuresInWindow = incident.Count;
                _status.CurrentThreshold = _threshold;
                _status.CurrentWindowSeconds = _windowSeconds;
                _status.CurrentDisableMinutes = disableMinutes;
                _status.PolicyName = _policyName;
            }

            // Below the threshold nothing is switched off; at most an early-warning mail goes out.
            // The status fields above are still refreshed for the UI.
            if (incident.Count < _threshold)
            {
                // SendAttackMail applies its own enable flags and per-window throttle.
                if (incident.Count > 0) SendAttackMail(incident, now);
                return;
            }

            // 当前已处于"关闭"状态 -> 是否延长
            if (_lockedUntil > now)
            {
                // While locked, reaching the threshold only extends the lock or logs; no second
                // Disable call is made.
                if (_config.Response.ExtendOnContinuedAttack)
                    ExtendLock(incident, disableMinutes, now);
                else
                    Log("临时关闭期间仍检测到 " + incident.Count + " 次失败登录, 按配置不延长时间", true);
                return;
            }

            // 人工恢复后的抑制期内: 即便仍有历史失败记录也不再自动关闭
            if (_suppressUntil > now)
            {
                // Logs when suppression first blocks a trigger and then at most every 10 minutes.
                if (!_suppressLogged || (now - _suppressLoggedAt).TotalMinutes >= 10)
                {
                    _suppressLogged = true;
                    _suppressLoggedAt = now;
                    Log("检测到攻击(" + incident.Count + " 次 / 阈值 " + _threshold + " 次), 但当前处于\"人工恢复抑制期\", 暂不自动关闭远程桌面; 抑制期至 "
                        + _suppressUntil.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " 结束, 之后将恢复正常自动防护", true);
                }
                return;
            }
            // Cleared once suppression no longer applies, so the next suppression period logs its
            // first message at once.
            _suppressLogged = false;

            TriggerLock(incident, disableMinutes, now);
        }

        /// <summary>
        /// Clamps the requested length to 1..10080 minutes, switches remote desktop off, saves what
        /// was changed, and then verifies, falls back, schedules recovery, writes logs and a
        /// snapshot, and sends mail. The persisted state is saved twice, so a later power loss
        /// still leaves the lock on disk.
        /// </summary>
        private void TriggerLock(List<FailedLogon> incident, int disableMinutes, DateTime now)
        {
            if (disableMinutes < 1) disableMinutes = 1;
            if (disableMinutes > 10080) disableMinutes = 10080; // 最长 7 天

            // 计算实际关闭时间: 是否对齐到整/半点
            int actual = disableMinutes;
            // Alignment applies only when enabled and the active policy name starts with the
            // default policy name. At 10:07 a 15-minute request becomes 23 minutes, ending near
            // 10:30.
            if (_config.Monitor.AlignToHour && _policyName != null && _policyName.StartsWith("默认策略"))
                actual = AlignToHalfHour(disableMinutes);

            _lastDisableMinutes = actual;
            _lastIncidentCount = incident.Count;
            _lastIncidentAt = now;

            // 1. 执行关闭动作
            RdpToggleResult toggle = RemoteDesktop.Disable(_config);

            // 2. 保存状态(多次写入, 确保断电前生效)
            lock (_sync)
            {
                _lockedUntil = now.AddMinutes(actual);
                _lastExtendTime = now;

                _state.DisabledByGuard = true;
                _state.DisabledAt = now;
                _state.DisabledUntil = _lockedUntil;
                _state.DisableMinutes = actual;
                _state.OriginalRdpDeny = toggle.OriginalDeny;
                _state.ChangedRdpValue = toggle.ChangedDeny;
                _state.OriginalListenerEnabled = toggle.OriginalListenerEnabled;
                _state.ChangedListener = toggle.ChangedListener;
                _state.StoppedTermService = toggle.StoppedService;
                _state.ServiceWasRunning = toggle.OriginalServiceRunning;
                _state.TriggerCount++;
                // The window is shown in whole minutes truncated by the int cast, so 90 seconds
                // reads as 1 here, while the log message below formats it as 1.5.
                _state.LastTriggerReason = "窗口 " + (int)(_windowSeconds / 60.0) + " 分钟内失败 " + incident.Count + " 次(阈值 " + _threshold + ", 策略 " + _policyName + ")";
                _state.Save();

                // Resets the daily counter on the first trigger of a new calendar day.
                if (_triggerDate.Date != now.Date) { _triggerDate = now.Date; _todayTriggers = 0; }
                _todayTriggers++;
                _status.TriggerCountToday = _todayTriggers;
                _status.LastDisableDurationMinutes = actual;
            }

            string msg = "【已触发防护】窗口 " + (_windowSeconds / 60.0).ToString("0.#", CultureInfo.InvariantCulture)
                         + " 分钟内审核失败 " + incident.Count + " 次(阈值 " + _threshold + ", 策略 " + _policyName + "), 已关闭远程桌面连接 "
                         + actual + " 分钟, 预计 " + _lockedUntil.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " 自动恢复";
            if (actual != disableMinutes) msg += "(已对齐到整/半点)";
            Log(msg, true);
            Log("处置细节: " + toggle.Message, true);

            // Even when Disable reports failure, the lock and its timer are kept, so expiry still
            // runs RestoreNow.
            if (!toggle.Disabled)
                Log("警告: 未能关闭远程桌面连接功能(可能权限不足或远程桌面原本已关闭)! " + toggle.Message, true);

            // 3. "板框" 验证: 若关闭动作执行后端口仍然可连, 立即升级到彻底措施, 并向管理员报错
            if (toggle.Disabled && !toggle.VerifiedClosed)
            {
                // Disable reported success but a probe still found the port open. If stopping the
                // service is not already configured, it is stopped now. Only a probe that is both
                // detected and not listening counts as success. When StopTermService is
                // configured, no further measure is taken here.
                Log("【重要】关闭动作已执行, 但实测 3389 端口仍可连接, 攻击可能仍能得手。验证明细: " + toggle.VerifyDetail, true);

                if (!_config.Response.StopTermService)
                {
                    Log("正在自动补救: 改为停止远程桌面服务以彻底阻断连接", true);
                    string stopErr;
                    if (RemoteDesktop.StopTermService(out stopErr))
                    {
                        // Gives the service time to release the port before the second probe.
                        Thread.Sleep(1200);
                        ListenerState verify2 = RdpListener.CheckPort(RemoteDesktop.GetConfiguredPort());
                        if (verify2.Detected && !verify2.Listening)
                        {
                            // Updating the toggle lets step 7 store the service stop in the
                            // persisted state, which RestoreNow later passes to
                            // RemoteDesktop.Restore.
                            toggle.VerifiedClosed = true;
                            toggle.VerifyDetail = "补救成功(已停止远程桌面服务): " + verify2.Detail;
                            toggle.StoppedService = true;
                            Log("补救成功: 停止远程桌面服务后 3389 已无法连接", true);
                        }
                        else
                        {
                            Log("补救后仍可连接: " + verify2.Detail, true);
                        }
                    }
                    else
                    {
                        Log("补救失败: " + stopErr, true);
                    }
                }
            }

            // 4. 创建计划任务兜底恢复(防止服务在恢复时间点前意外中断)
            string taskMsg;
            // A recovery task that fails is only logged when it returned a message; the service's
            // own expiry check still restores at the due time.
            if (_config.Response.UseRecoveryTask && !RemoteDesktop.CreateRecoveryTask(_lockedUntil, out taskMsg) && !string.IsNullOrEmpty(taskMsg))
                Log("提示: " + taskMsg + " (不影响服务自身的自动恢复)", true);

            // 5. Windows 事件日志记录
            WriteWindowsEventLog(msg, EventLogEntryType.Warning);

            // 6. 事件快照
            SaveIncidentSnapshot(incident, disableMinutes, toggle);

            // 7. 把"是否已真正阻断"的结果写入共享状态, 供界面醒目展示
            lock (_sync)
            {
                _status.DisarmVerified = toggle.VerifiedClosed;
                _status.DisarmVerifyDetail = toggle.VerifyDetail;
                // Keeps a service stop recorded either by Disable or by the fallback above, then
                // saves again.
                _state.StoppedTermService = _state.StoppedTermService || toggle.StoppedService;
                _state.Save();
            }

            // 8. 邮件告警
            SendDisableMail(incident, actual, toggle);

            WriteStatus();
        }

        /// <summary>
        /// Sends the lock alert when mail is enabled and alerting on disable is ticked. Each
        /// outcome, including each reason for skipping, is written to LastMailTestResult so the UI
        /// can show why no mail arrived.
        /// </summary>
        private void SendDisableMail(List<FailedLogon> incident, int disableMinutes, RdpToggleResult toggle)
        {
            if (_config.Email == null || !_config.Email.Enabled)
            {
                Log("未发送告警邮件: 邮件告警未启用(请在\"邮件告警\"页勾选启用并保存)", false);
                SetMailResult("未启用", DateTime.Now);
                return;
            }
            if (!_config.Email.NotifyOnDisable)
            {
                Log("未发送告警邮件: \"触发防护时发送告警邮件\"未勾选", false);
                SetMailResult("未勾选触发告警", DateTime.Now);
                return;
            }

            MailResult r = EmailSender.SendDisableAlert(_config, Environment.MachineName, incident,
                _threshold, _windowSeconds, disableMinutes, _lockedUntil, _policyName, toggle);
            if (r.Success)
            {
                Log("告警邮件已发送至: " + _config.Email.ToText, false);
                SetMailResult("触发告警已发送成功 -> " + _config.Email.ToText, DateTime.Now);
            }
            else
            {
                Log("告警邮件发送失败: " + r.Error, true);
                SetMailResult("触发告警发送失败: " + r.Error, DateTime.Now);
            }
        }

        /// <summary>检测到攻击但尚未达到阈值时的预警邮件, 每个统计窗口最多一封。</summary>
        private void SendAttackMail(List<FailedLogon> incident, DateTime now)
        {
            // Sends nothing while a lock is active.
            if (_config.Email == null || !_config.Email.Enabled || !_config.Email.NotifyOnAttack) return;
            // 临时关闭期间不发预警: 此时只剩引发关闭的失败记录在逐条移出窗口
            if (_lockedUntil > now) return;
            // One warning per window length: with a 300-second window and a mail at 10:00:00, the
            // next is possible from 10:05:00. The time is stored before sending, so a failed send
            // also waits a full window.
            if ((now - _lastAttackMailAt).TotalSeconds < _windowSeconds) return;
            _lastAttackMailAt = now;

            MailResult r = EmailSender.SendAttackNotice(_config, Environment.MachineName, incident, _threshold, _windowSeconds);
            if (r.Success)
            {
                Log("攻击预警邮件已发送至: " + _config.Email.ToText, false);
                SetMailResult("攻击预警已发送成功 -> " + _config.Email.ToText, now);
            }
            else
            {
                Log("攻击预警邮件发送失败: " + r.Error, true);
                SetMailResult("攻击预警发送失败: " + r.Error, now);
            }
        }

        /// <summary>
        /// Writes under the lock because the UI reads these fields.
        /// </summary>
        private void SetMailResult(string text, DateTime when)
        {
            lock (_sync)
            {
                _status.LastMailTestResult = text;
                _status.LastMailTestTime = when;
            }
        }

        /// <summary>
        /// Extends an active lock only when the remaining time is no more than the larger of 30
        /// seconds and half the policy length, and at least 60 seconds have passed since the last
        /// set or extend.
        /// </summary>
        private void ExtendLock(List<FailedLogon> incident, int disableMinutes, DateTime now)
        {
            // 距离恢复时间较近才延长, 另外至少 60 秒没延长过, 避免高频延长
            TimeSpan remain = _lockedUntil - now;
            TimeSpan total = TimeSpan.FromMinutes(disableMinutes);
            // For a 60-minute length, extension starts once 30 minutes or less remain; for a
            // 1-minute length the limit is 30 seconds.
            if (remain > TimeSpan.FromSeconds(Math.Max(30, total.TotalSeconds * 0.5)))
                return; // 距恢复时间还长, 不延长
            if ((now - _lastExtendTime).TotalSeconds < 60) return;

            // The new end is counted from now, not from the old end. The 24-hour cap only matters
            // for lengths over 1440 minutes: 10080 becomes 1440.
            DateTime newUntil = now.AddMinutes(disableMinutes);
            // 安全顶线: 顺延后的恢复时间最多为当前时间起 24 小时, 防止累积过长影响正常业务;
            //   若确有超长持续攻击, 管理员可随时手工关闭或立即恢复
            DateTime maxUntil = now.AddHours(24);
            if (newUntil > maxUntil) newUntil = maxUntil;

            _lastExtendTime = now;
            _lastIncidentCount = incident.Count;
            _lastIncidentAt = now;
            lock (_sync)
            {
                _lockedUntil = newUntil;
                _state.DisabledUntil = newUntil;
                _state.LastTriggerReason = "临时关闭期间持续遭受攻击(" + incident.Count + " 次), 已顺延恢复时间";
                _state.Save();
            }
            string msg = "攻击仍在持续(" + incident.Count + " 次失败登录), 临时关闭时间顺延至 "
                         + newUntil.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            Log(msg, true);

            // 同步更新计划任务兜底恢复点, 防止服务中断错过恢复时机
            if (_config.Response.UseRecoveryTask)
            {
                string taskMsg;
                // The recovery task is moved to the new end; its result message is ignored.
                RemoteDesktop.CreateRecoveryTask(newUntil, out taskMsg);
            }
        }

        // -----------------------------------------------------------------
        // 到期恢复
        // -----------------------------------------------------------------
        private void CheckExpiry()
        {
            // Restores once the lock end has passed; MinValue means there is nothing to restore.
            DateTime now = DateTime.Now;
            if (_lockedUntil == DateTime.MinValue) return;
            if (now < _lockedUntil) return;

            RestoreNow("临时关闭周期结束(" + _lastDisableMinutes + " 分钟)");
        }

        // -----------------------------------------------------------------
        // 与人工/系统恢复的同步
        //   当 RDP 连接功能已被别人打开(例如管理员远程后手动点了开启按钮, 或 Windows Update 自动重置),
        //   立即清退内部的"已关闭"状态, 避免误判"守护仍在关闭"导致攻击积压演变成事后恢复混乱。
        // -----------------------------------------------------------------
        private void SyncIfRemoteDesktopReopened()
        {
            // 内部认为已关闭才有同步意义
            if (_lockedUntil == DateTime.MinValue) return;

            // 实测端口是否已被打开(这比只读注册表更权威)
            ListenerState ls = RdpListener.CheckPort(RemoteDesktop.GetConfiguredPort());
            // An undetermined probe or a closed port leaves the lock as it is.
            if (!ls.Detected) return;
            if (!ls.Listening) return; // 仍未恢复, 维持现状
            // A port that listens while the switches are still off means the lock never took
            // effect, not that someone reopened remote desktop; the lock and its state are kept.
            if (!RemoteDesktop.IsEnabled()) return;

            // 向前滚 "暂不再自动关闭" 的抑制期. 管理员/系统刚恢复了 RDP, 不要马上又被顶掉
            int suppressMin = _config != null && _config.Response != null ? Math.Max(1, _config.Response.ManualRecoverySuppressMinutes) : 30;
            // The suppression length comes from config with a minimum of 1 minute, or 30 minutes
            // when the Response section is missing.
            DateTime suppressUntil = DateTime.Now.AddMinutes(suppressMin);

            // 清退状态并落盘
            lock (_sync)
            {
                // The lock and its saved record are cleared without calling RemoteDesktop.Restore,
                // because remote desktop is already back on; this also discards the saved original
                // settings.
                _lockedUntil = DateTime.MinValue;
                _state = new GuardStateFile();
                _state.Save();
                _suppressUntil = suppressUntil;
                _status.DisabledByGuard = false;
                _status.DisabledUntil = DateTime.MinValue;
                _status.RdpEnabled = RemoteDesktop.IsEnabled();
                _status.PortListening = true;
                _status.PortDetail = ls.Detail;
                _status.DisarmVerified = false;
                _status.DisarmVerifyDetail = "";
                _status.State = "monitoring";
                _status.Message = "远程桌面连接已恢复开启(检测到被人工开启)。为避免与您的手动操作冲突, 从现在起 "
                    + suppressMin + " 分钟内不再自动关闭远程桌面(至 " + suppressUntil.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + ")。";
            }

            Log("检测到远程桌面已被人工恢复(实测: " + ls.Detail + "), 已清除临时关闭标记并同步界面状态; 为避免与管理员操作冲突, "
                + suppressMin + " 分钟内不再自动关闭远程桌面(至 " + suppressUntil.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + ")", true);
        }

        /// <summary>
        /// Undoes the recorded changes through RemoteDesktop.Restore, clears the lock in memory and
        /// on disk, logs, writes to the Windows event log, and optionally mails. DisabledAt and
        /// DisabledByGuard are read before _state is replaced because the mail needs them. It runs
        /// even with no lock recorded; then no mail is sent.
        /// </summary>
        public void RestoreNow(string reason)
        {
            DateTime startAt = _state.DisabledAt;
            DateTime now = DateTime.Now;

            Log("开始恢复远程桌面连接, 原因: " + reason, true);
            string err;
            // err holds the result text in both outcomes and is reused in the note below.
            bool ok = RemoteDesktop.Restore(_state, _config, out err);
            Log("恢复结果: " + err, !ok);

            bool shouldNotify = _state.DisabledByGuard;
            int incidentCount = _lastIncidentCount;

            lock (_sync)
            {
                _lockedUntil = DateTime.MinValue;
                _state = new GuardStateFile();
                _state.Save();

                _status.DisabledByGuard = false;
                _status.DisabledUntil = DateTime.MinValue;
                _status.RdpEnabled = RemoteDesktop.IsEnabled();
            }

            string note = "【已恢复】远程桌面连接功能已于 " + now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " 重新开启(" + err + ")";
            if (ok) Log(note, true);
            else Log(note + " —— 存在未能恢复的项目, 请人工确认!", true);

            WriteWindowsEventLog(note, EventLogEntryType.Information);

            if (shouldNotify && _config.Email != null && _config.Email.Enabled && _config.Email.NotifyOnRecover)
            {
                MailResult r = EmailSender.SendRecoverNotice(_config, Environment.MachineName, startAt, now, incidentCount);
                if (!r.Success) Log("恢复通知邮件发送失败: " + r.Error, true);
            }

            WriteStatus();
        }

        /// <summary>手动强制关闭(界面按钮调用)。仍严格受授权约束。</summary>
        public bool ForceDisable(int minutes, out string message)
        {
            // Checks the cached licence before refreshing it. The lower bound is 1 minute here,
            // and TriggerLock applies the 7-day cap. All stored failures from the last 24 hours
            // become the incident. Suppression and any current lock are not consulted.
            if (_license == null || !_license.IsUsable)
            {
                message = "授权不可用, 无法执行防护动作。";
                return false;
            }
            if (minutes < 1) minutes = 1;

            RefreshLicense(true);
            // 用当前已有的失败记录快照
            List<FailedLogon> incident = FailureSnapshot();
            TriggerLock(incident, minutes, DateTime.Now);
            // Reports the requested minutes; the actual end time can be later when default-policy
            // alignment applies.
            message = "已手动关闭远程桌面连接 " + minutes + " 分钟, 预计 " + _lockedUntil.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " 自动恢复。";
            return true;
        }

        // -----------------------------------------------------------------
        // 事件快照 / Windows 事件日志 / 状态输出
        // -----------------------------------------------------------------
        private void SaveIncidentSnapshot(List<FailedLogon> incident, int disableMinutes, RdpToggleResult toggle)
        {
            // Writes one indented JSON file per trigger with the policy, the lock settings and
            // every failure of the incident. disableMinutes is the value before alignment. Any
            // error is only logged as a warning so a trigger never fails because of the snapshot.
            try
            {
                string dir = ProductInfo.IncidentLogDir;
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                var dict = new Dictionary<string, object>();
                dict["host"] = Environment.MachineName;
                dict["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                dict["policy"] = _policyName;
                dict["threshold"] = _threshold;
                dict["windowSeconds"] = _windowSeconds;
                dict["disableMinutes"] = disableMinutes;
                dict["recoverAt"] = _lockedUntil.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                dict["action"] = toggle == null ? "" : toggle.Message;

                var list = new List<object>();
                foreach (FailedLogon f in incident)
                {
                    var e = new Dictionary<string, object>();
                    e["time"] = f.Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    e["user"] = f.UserText;
                    e["sourceIp"] = f.SourceIp;
                    e["sourcePort"] = f.SourcePort;
                    e["workstation"] = f.Workstation;
                    e["logonType"] = f.LogonType;
                    e["logonTypeText"] = f.LogonTypeText;
                    e["eventId"] = f.EventId;
                    e["recordId"] = f.RecordId;
                    e["status"] = f.Status;
                    e["subStatus"] = f.SubStatus;
                    e["unknownUser"] = f.UnknownUser;
                    list.Add(e);
                }
                dict["failures"] = list;

                // File names have one-second resolution.
                string path = Path.Combine(dir, "incident-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".json");
                File.WriteAllText(path, Json.WriteIndented(dict), Encoding.UTF8);
                AppLog.Info("事件快照已保存: " + path);
            }
            catch (Exception ex)
            {
                AppLog.Warn("保存事件快照失败: " + ex.Message);
            }
        }

        private static void WriteWindowsEventLog(string message, EventLogEntryType type)
        {
            try
            {
                // Registering the event source needs administrative rights; any failure here is
                // logged at debug level and otherwise ignored.
                if (!EventLog.SourceExists("3389warden"))
                    EventLog.CreateEventSource("3389warden", "Application");
                // Every entry from this engine uses event ID 1000.
                EventLog.WriteEntry("3389warden", message, type, 1000);
            }
            catch (Exception ex)
            {
                AppLog.Debug("写入系统事件日志失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Refreshes and saves the status. The probe runs before taking the lock. Priority order:
        /// active lock, then licence problem, then remote desktop turned off by someone else, then
        /// suppression, then normal monitoring. Port fields change only when the probe was
        /// conclusive, otherwise the last known values stay.
        /// </summary>
        private void WriteStatus()
        {
            // 实测当前 3389 端口状态(可能为"未知", 可能为"守护有意关闭", 也可能是"处置未生效")
            //   区分的意义: 不要把"按配置应当被关闭"误报成"处置失效", 避免管理员误解
            int port = RemoteDesktop.GetConfiguredPort();
            ListenerState ls = RdpListener.CheckPort(port);

            GuardStatus snapshot;
            lock (_sync)
            {
                _status.ServiceVersion = "1.0.0";
                _status.Monitoring = _lastLicenseValid;
                _status.LicenseValid = _lastLicenseValid;
                _status.LicenseMode = _license == null ? "未授权" : _license.ModeText;
                _status.LicenseDaysLeft = _license == null ? 0 : _license.TrialDaysLeft;
                bool rdpOn = RemoteDesktop.IsEnabled();
                _status.RdpEnabled = rdpOn;
                // Derived from the lock end rather than from _state, so an expired but not yet
                // restored lock already reads as not disabled.
                _status.DisabledByGuard = _lockedUntil > DateTime.Now;
                _status.DisabledUntil = _lockedUntil;
                if (ls.Detected)
                {
                    _status.PortListening = ls.Listening;
                    _status.PortDetail = ls.Detail;
                }
                if (_lockedUntil > DateTime.Now)
                {
                    _status.State = "protecting";
                    string what = ls.Detected
                        ? (ls.Listening
                            ? "  ⚠ 实测 " + port + " 端口仍可连接, 处置可能未生效!"
                            : "  实测 " + port + " 端口已无法连接(处置生效)")
                        : "  (端口状态未能自动确认)";
                    _status.Message = "检测到攻击, 远程桌面连接已临时关闭, 将在 "
                        + _lockedUntil.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                        + " 自动恢复(剩余 " + DescribeRemaining(_lockedUntil) + ")" + what;
                }
                else if (!_lastLicenseValid)
                {
                    _status.State = _license != null && _license.State == LicenseState.Tampered ? "license-tampered" : "license-invalid";
                    _status.Message = _license == null ? "未取得授权信息" : _license.Message;
                }
                else if (!rdpOn)
                {
                    _status.State = "rdp-off-external";
                    _status.Message = "远程桌面连接当前处于关闭状态, 但不是本程序关闭的(不会擅自开启)";
                }
                else if (_suppressUntil > DateTime.Now)
                {
                    _status.State = "suppressed";
                    _status.Message = "人工恢复抑制期: 您刚才手工开启了远程桌面, 为避免与您冲突, 程序在 "
                        + _suppressUntil.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
                        + " 之前不会自动关闭它(攻击记录仍在统计中, 抑制期结束后恢复自动防护)。";
                }
                else
                {
                    _status.State = "monitoring";
                    _status.Message = "正在监控安全日志中的审核失败记录(当前窗口 "
                        + _status.FailuresInWindow + "/" + _threshold + " 次, 策略 " + _policyName + ")";
                }
                // Keeps only the newest 20 failures; with 35 stored, items 15 to 34 are shown.
                _status.RecentFailures = _failures.Count > 20 ? _failures.GetRange(_failures.Count - 20, 20) : new List<FailedLogon>(_failures);
                snapshot = _status;
            }
            snapshot.Save(); // 外部 IO 放到锁外, 避免把其他线程阻塞在 IO 上
        }

        /// <summary>
        /// Whole hours are truncated and only the minute part is added, so 1 h 5 min 30 s shows 1
        /// hour 5 minutes; under an hour the minutes round up, so 4 min 10 s shows 5 minutes.
        /// </summary>
        private static string DescribeRemaining(DateTime until)
        {
            TimeSpan ts = until - DateTime.Now;
            if (ts <= TimeSpan.Zero) return "0 分钟";
            if (ts.TotalHours >= 1) return ((int)ts.TotalHours) + " 小时 " + ts.Minutes + " 分钟";
            return ((int)Math.Ceiling(ts.TotalMinutes)) + " 分钟";
        }

        /// <summary>若开启对齐到整点/半点, 把当前关闭时间顺延到下一个整/半点(至少保留 minutes 分钟)。</summary>
        private static int AlignToHalfHour(int minutes)
        {
            // Works in minutes of the day from a fresh clock read. At 23:45, cur is 1425, the next
            // multiple of 30 is 1440, so 15 minutes are added unless the request is longer.
            // Seconds are ignored, so a lock started at 10:07:40 with 23 minutes ends at 10:30:40.
            if (minutes <= 0) return minutes;
            DateTime now = DateTime.Now;
            int cur = now.Hour * 60 + now.Minute;
            int next = ((cur / 30) + 1) * 30;  // 下一个 0 或 30 分
            int added = next - cur;             // 加上几分钟才到整/半点
            if (added <= 0) added += 30;
            return Math.Max(minutes, added);      // 保底用户原始时长
        }

        // -----------------------------------------------------------------
        // 测试/调试辅助
        // -----------------------------------------------------------------
        public void InjectForTest(List<FailedLogon> records)
        {
            // Appends without the RecordId cursor or duplicate check; the records count at the
            // next EvaluateTrigger if their Time lies within the window.
            lock (_sync) { foreach (var r in records) _failures.Add(r); }
        }

        /// <summary>
        /// Holds no resources needing release; the method does nothing.
        /// </summary>
        public void Dispose()
        {
            // 本引擎无需释放非托管资源, 预留接口
        }
    }
}
