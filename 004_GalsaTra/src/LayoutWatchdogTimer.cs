/*
 * Polls an injected check, on a thread-pool timer, for whether a UI panel is collapsed, and
 * escalates step by step on the UI thread through an injected marshaller. Init must supply the
 * callbacks before Start creates the timer. Each Tick emits a heartbeat and runs the check. On
 * recovery it clears the escalation state; otherwise it marshals a reflow, and reflows are at
 * least 30 seconds apart. After three reflows it marshals one emergency show and then does nothing
 * until the panel recovers. All state is static and changes inside Tick under an interlocked
 * guard.
 */
using System;
using System.Threading;

namespace GalsaTra
{
    /// <summary>
    /// ThreadPool timer + UI marshal reflow.
    ///
    /// 動作:
    ///   - 5 秒間隔 tick (ThreadPool、 UI 呼出は Init() で注入された marshaller 経由)
    ///   - task panel collapsed 検知 → reflow を UI thread に marshal
    ///     → cooldown 30 秒 (= 連続 trigger 防止)
    ///     → reflow 3 回 後も collapsed → emergency Show marshal (1 回)
    ///     → 5 連続 Invoke timeout で UI dead alert file 書込
    ///   - 60 秒毎 heartbeat (log + diagnostics file)
    ///   - reentrancy guard (= Interlocked.CompareExchange 使用)
    ///   - dispose: System.Threading.Timer.Dispose() + handle wait (= 二重 dispose 耐性)
    /// </summary>
    public static class LayoutWatchdogTimer
    {
        // === tunable values ===

        /// <summary>timer tick間隔 (= ms)</summary>
        public const int CHECK_INTERVAL_MS    = 5000;

        /// <summary>reflow 連続 trigger 防止 cooldown (= 30 秒)</summary>
        public const int REFLOW_COOLDOWN_MS   = 30000;

        /// <summary>Control.Invoke 待機 最大時間 (= ms)</summary>
        public const int INVOKE_TIMEOUT_MS    = 5000;

        /// <summary>Dispose 待機 最大時間 (= ms)</summary>
        public const int DISPOSE_TIMEOUT_MS   = 2000;

        /// <summary>生存 signal 出力 間隔 (= ms、 60 秒 = 1 分)</summary>
        public const int HEARTBEAT_INTERVAL_MS = 60000;

        /// <summary>reflow 上限 回数 (= 到達後 emergency show)</summary>
        public const int MAX_REFLOW_ATTEMPTS  = 3;

        /// <summary>UI dead alert 発動 閾値 (= 連続 Invoke timeout 閾値 = 5)</summary>
        public const int UI_DEAD_ALERT_AFTER_CONSECUTIVE_TIMEOUTS = 5;

        // === delegate 定義 ===
        public delegate bool IsTaskPCollapsedFn();
        public delegate void UiMarshalReflowFn();
        public delegate void UiMarshalShowEmergencyFn();
        public delegate double GetUptimeSecondsFn();
        public delegate bool IsFormClosingFn();
        /// <summary>
        /// TryInvoke blocks its own thread until the queued action finishes or times out; a
        /// marshaller that throws counts as a failed invoke.
        /// </summary>
        public delegate void BeginInvokeMarshallerFn(System.Action action);

        // === dependency injection (= Init() で 注入) ===
        private static IsTaskPCollapsedFn     _isCollapsed;
        private static UiMarshalReflowFn      _marshalReflow;
        private static UiMarshalShowEmergencyFn _marshalShowEmergency;
        private static GetUptimeSecondsFn     _getUptimeSec;
        private static IsFormClosingFn        _isFormClosing;
        private static BeginInvokeMarshallerFn _beginInvokeMarshaller;

        // === 内部状態 ===
        private static System.Threading.Timer _timer;
        /// <summary>
        /// 0 means no tick is running and 1 means one is; Tick claims it with CompareExchange and
        /// always releases it in its finally block.
        /// </summary>
        private static int _tickGuard = 0;                 // reentrancy guard (Interlocked)
        private static int _reflowAttempts = 0;
        private static long _lastReflowMarshaledTick = 0;  // monotonic = MonoClock.NowMs
        private static long _lastHeartbeatTick = 0;        // monotonic
        /// <summary>
        /// Counts only reflow invokes that did not complete in time; a reflow that completes resets
        /// it, and emergency-show invokes never touch it.
        /// </summary>
        private static int _consecutiveInvokeTimeouts = 0;
        private static bool _emergencyMarshaled = false;
        private static int _tickCounter = 0;               // diagnostic 用 tick 数

        private static readonly object _lock = new object();

        /// <summary>
        /// delegate 依存 injection
        /// </summary>
        public static void Init(
            IsTaskPCollapsedFn isCollapsed,
            UiMarshalReflowFn marshalReflow,
            UiMarshalShowEmergencyFn marshalShowEmergency,
            GetUptimeSecondsFn getUptimeSec,
            IsFormClosingFn isFormClosing,
            BeginInvokeMarshallerFn beginInvokeMarshaller)
        {
            // These are plain assignments with no lock or checks, so calling Init while the timer
            // runs swaps the callbacks that the next tick sees.
            _isCollapsed = isCollapsed;
            _marshalReflow = marshalReflow;
            _marshalShowEmergency = marshalShowEmergency;
            _getUptimeSec = getUptimeSec;
            _isFormClosing = isFormClosing;
            _beginInvokeMarshaller = beginInvokeMarshaller;
        }

        /// <summary>
        /// timer start (= 二重起動防止 guard)
        /// </summary>
        public static void Start()
        {
            lock (_lock)
            {
                if (_timer != null) return;  // 冪等 (= 既起動 時 no-op)

                // Only these three are required; the uptime, form-closing and emergency callbacks
                // are optional because each is null-checked where it is used.
                if (_isCollapsed == null || _marshalReflow == null || _beginInvokeMarshaller == null)
                {
                    try { FO.Log("LAYOUT_WATCHDOG_TP_INIT_SKIPPED reason=callbacks_null"); } catch { }
                    return;
                }

                _timer = new System.Threading.Timer(
                    _ => Tick(),
                    null,
                    CHECK_INTERVAL_MS,
                    CHECK_INTERVAL_MS);

                try { FO.Log("LAYOUT_WATCHDOG_TP_STARTED interval_ms=" + CHECK_INTERVAL_MS); } catch { }
            }
        }

        /// <summary>
        /// timer stop + dispose
        /// 二重 dispose 耐性 + 2 秒限時 wait.
        /// </summary>
        public static void Stop()
        {
            System.Threading.Timer t;
            // The timer is detached under the lock and disposed outside it, so a repeated Stop
            // finds null and returns, and a concurrent Start can create a fresh timer while the
            // old one winds down.
            lock (_lock)
            {
                t = _timer;
                _timer = null;
            }
            if (t == null) return;

            using (var done = new System.Threading.ManualResetEvent(false))
            {
                // Dispose with a wait handle signals it once callbacks already running have
                // finished; the wait is capped at two seconds, so Stop returns within about that
                // time even if a tick is still waiting on a five-second invoke.
                try { t.Dispose(done); } catch { /* dispose 失敗無視 */ }
                try { done.WaitOne(DISPOSE_TIMEOUT_MS); } catch { }
            }

            // Counters and the cooldown stamp are left as they are, so a later Start resumes the
            // previous escalation state.
            try { FO.Log("LAYOUT_WATCHDOG_TP_STOPPED tick_count=" + _tickCounter); } catch { }
        }

        /// <summary>
        /// 定期 tick (= ThreadPool 呼出)
        /// _tickGuard で reentrancy 防止
        /// </summary>
        private static void Tick()
        {
            // A tick blocked in TryInvoke can run past the next timer period; that overlapping
            // callback sees the guard at 1 and returns without counting a tick.
            if (System.Threading.Interlocked.CompareExchange(ref _tickGuard, 1, 0) != 0)
            {
                return;
            }

            try
            {
                // form closing 検知 = 早期 abort
                if (_isFormClosing != null)
                {
                    // The early return still runs the finally block and releases the guard. A
                    // throwing closing check is ignored and the tick goes on. A closing form also
                    // suppresses heartbeats, which are emitted after this check.
                    try { if (_isFormClosing()) return; } catch { /* 例外無視 */ }
                }

                _tickCounter++;

                MaybeEmitHeartbeat();

                bool collapsed = false;
                try
                {
                    // The check runs directly on the pool thread, not through the marshaller; a
                    // throw ends the tick with nothing marshaled and the counters unchanged.
                    if (_isCollapsed != null) collapsed = _isCollapsed();
                }
                catch (Exception ex)
                {
                    try { FO.Log("LAYOUT_WATCHDOG_TP_DETECT_EX ex=" + ex.Message); } catch { }
                    return;
                }

                if (!collapsed)
                {
                    // 復帰検知 → attempts reset
                    if (_reflowAttempts > 0 || _consecutiveInvokeTimeouts > 0 || _emergencyMarshaled)
                    {
                        // This branch runs only when some escalation state is non-zero, so a
                        // healthy panel logs nothing on each tick; the counts are logged before
                        // the resets below clear them.
                        try { FO.Log("LAYOUT_WATCHDOG_TP_RECOVERED previous_attempts=" + _reflowAttempts
                            + " previous_invoke_timeouts=" + _consecutiveInvokeTimeouts); } catch { }
                        try
                        {
                            var fields = new System.Collections.Generic.Dictionary<string, object>();
                            fields["previous_reflow_attempts"] = _reflowAttempts;
                            fields["previous_invoke_timeouts"] = _consecutiveInvokeTimeouts;
                            SnLog.Emit("ui", "layout_watchdog_recovered",
                                EventClass.Decided, EventLevel.Info,
                                decision: "task_panel_back_to_renderable",
                                context: fields);
                        }
                        catch { /* log 失敗無視 */ }
                        // The cooldown stamp is not reset, so a panel that collapses again within
                        // 30 seconds of the last reflow still waits out the cooldown.
                        _reflowAttempts = 0;
                        _consecutiveInvokeTimeouts = 0;
                        _emergencyMarshaled = false;
                    }
                    return;
                }

                // cooldown 判定
                long elapsedSinceLast = MonoClock.NowMs - _lastReflowMarshaledTick;
                // A zero stamp means no reflow has happened yet, so the first collapse reflows at
                // once. A stamp at t=10000 holds off the next reflow until elapsed reaches 30000,
                // around t=40000, or until the tick after that if it falls just short.
                if (_lastReflowMarshaledTick != 0 && elapsedSinceLast < REFLOW_COOLDOWN_MS)
                {
                    try { FO.Log("LAYOUT_WATCHDOG_TP collapsed_within_cooldown since_ms="
                        + elapsedSinceLast + " cooldown_ms=" + REFLOW_COOLDOWN_MS); } catch { }
                    return;
                }

                // emergency 判定 (= reflow 上限 到達)
                if (_reflowAttempts >= MAX_REFLOW_ATTEMPTS)
                {
                    // This check follows the cooldown, so with reflows at roughly 0, 30 and 60
                    // seconds the emergency show lands near 90 seconds. Once the flag is set,
                    // further collapsed ticks return here and do nothing until recovery.
                    if (!_emergencyMarshaled)
                    {
                        MarshalShowEmergency();
                        // The flag is set whether or not the UI completed the show, because the
                        // invoke result is discarded.
                        _emergencyMarshaled = true;
                        // continue — emergency Show 後 も timer 継続 (= 念のため)
                    }
                    // emergency 後 はさらに Reflow 発動せず
                    return;
                }

                // Reflow marshal 発動
                MarshalReflow();
            }
            catch (Exception ex)
            {
                // Any unexpected exception is logged and swallowed, so the timer keeps firing; the
                // finally below releases the guard either way.
                try { FO.Log("LAYOUT_WATCHDOG_TP_TICK_ERR ex=" + ex.Message); } catch { }
            }
            finally
            {
                System.Threading.Interlocked.Exchange(ref _tickGuard, 0);
            }
        }

        private static void MarshalReflow()
        {
            // The stamp and count are updated before invoking, so a reflow that times out or
            // throws still starts the cooldown; a failed invoke is taken back from the
            // three-attempt count below, so reflows keep coming while the UI thread is stuck.
            _lastReflowMarshaledTick = MonoClock.NowMs;
            _reflowAttempts++;
            int attempt = _reflowAttempts;

            try { FO.Log("LAYOUT_WATCHDOG_TP_MARSHAL_REFLOW attempt=" + attempt); } catch { }

            // The reflow callback's own exception is caught inside the work, so the invoke still
            // completes and counts as success; ok is false only on a timeout or a marshaller
            // failure.
            bool ok = TryInvoke(() =>
            {
                try
                {
                    if (_marshalReflow != null) _marshalReflow();
                }
                catch (Exception ex)
                {
                    try { FO.Log("LAYOUT_WATCHDOG_TP_REFLOW_UI_EX ex=" + ex.Message); } catch { }
                }
            }, INVOKE_TIMEOUT_MS);

            if (!ok)
            {
                _consecutiveInvokeTimeouts++;
                _reflowAttempts--;

                // Critical = UI unresponsive、 例外安全 return 値 ignore
                try
                {
                    var fields = new System.Collections.Generic.Dictionary<string, object>();
                    fields["timeout_ms"] = INVOKE_TIMEOUT_MS;
                    fields["consecutive_timeouts"] = _consecutiveInvokeTimeouts;
                    fields["reflow_attempt"] = attempt;
                    SnLog.Emit("ui", "layout_watchdog_invoke_timeout",
                        EventClass.Decided, EventLevel.Critical,
                        decision: "ui_thread_unresponsive",
                        context: fields);
                }
                catch { /* log 失敗無視 */ }

                try { FO.Log("LAYOUT_WATCHDOG_TP_INVOKE_TIMEOUT consecutive=" + _consecutiveInvokeTimeouts); }
                catch { }

                // Uses >=, so once the threshold is reached every further timeout appends another
                // alert block until a completed invoke resets the count.
                if (_consecutiveInvokeTimeouts >= UI_DEAD_ALERT_AFTER_CONSECUTIVE_TIMEOUTS)
                {
                    WriteUiDeadAlert();
                }
                // reflow failure でも cooldown 後 の tick で再 attempt
            }
            else
            {
                _consecutiveInvokeTimeouts = 0;
            }
        }

        private static void MarshalShowEmergency()
        {
            try { FO.Log("LAYOUT_WATCHDOG_TP_MARSHAL_EMERGENCY after_attempts=" + _reflowAttempts); }
            catch { }

            // Warn = recovery 失敗 emergency 経路、 例外安全 return 値 ignore
            try
            {
                var fields = new System.Collections.Generic.Dictionary<string, object>();
                fields["max_attempts"] = MAX_REFLOW_ATTEMPTS;
                SnLog.Emit("ui", "layout_watchdog_emergency_show_marshal",
                    EventClass.Decided, EventLevel.Warn,
                    decision: "reflow_attempts_exhausted",
                    context: fields);
            }
            catch { }

            // The result is ignored, so an emergency invoke that times out neither adds to the
            // timeout count nor changes the flag that the caller sets.
            TryInvoke(() =>
            {
                try
                {
                    if (_marshalShowEmergency != null) _marshalShowEmergency();
                }
                catch (Exception ex)
                {
                    try { FO.Log("LAYOUT_WATCHDOG_TP_EMERGENCY_UI_EX ex=" + ex.Message); } catch { }
                }
            }, INVOKE_TIMEOUT_MS);
        }

        /// <summary>
        /// UI marshal 安全化 = ManualResetEventSlim + timeout
        /// </summary>
        private static bool TryInvoke(Action work, int timeoutMs)
        {
            if (_beginInvokeMarshaller == null || work == null) return false;

            using (var done = new System.Threading.ManualResetEventSlim(false))
            {
                try
                {
                    // done.Set is guarded because after a timeout this method has already left its
                    // using block and disposed the event before the UI thread finishes the work.
                    _beginInvokeMarshaller(() =>
                    {
                        try { work(); }
                        finally { try { done.Set(); } catch { } }
                    });
                }
                catch (Exception ex)
                {
                    try { FO.Log("LAYOUT_WATCHDOG_TP_BEGIN_INVOKE_FAIL ex=" + ex.Message); } catch { }
                    return false;
                }

                bool waited = false;
                // Blocks the calling pool thread for up to timeoutMs; true means the work ran to
                // its end, even if the work threw.
                try { waited = done.Wait(timeoutMs); }
                catch { }
                return waited;
            }
        }

        /// <summary>
        /// 生存 signal 出力 (= 60 秒 = 1 分 interval)
        /// </summary>
        private static void MaybeEmitHeartbeat()
        {
            long now = MonoClock.NowMs;
            // The zero starting stamp makes the first tick emit at once; later ticks emit only
            // after 60000 ms have passed since the last emission.
            if (_lastHeartbeatTick != 0 && (now - _lastHeartbeatTick) < HEARTBEAT_INTERVAL_MS)
            {
                return;
            }
            _lastHeartbeatTick = now;

            int uptimeSec = 0;
            // The cast truncates, so an uptime of 125.9 seconds is recorded as 125; a missing or
            // throwing callback leaves 0.
            try { uptimeSec = (int)(_getUptimeSec != null ? _getUptimeSec() : 0); } catch { }

            // Observed = 定期 alive 確認
            try
            {
                var fields = new System.Collections.Generic.Dictionary<string, object>();
                fields["tick_count"] = _tickCounter;
                fields["uptime_s"] = uptimeSec;
                fields["reflow_attempts"] = _reflowAttempts;
                fields["consecutive_invoke_timeouts"] = _consecutiveInvokeTimeouts;
                SnLog.Emit("ui", "layout_watchdog_tick_alive",
                    EventClass.Observed, EventLevel.Info,
                    context: fields);
            }
            catch { }

            // disk artifact (= log 全滅 想定対応)
            try
            {
                string diagDir = System.IO.Path.Combine(AppPaths.BaseDir, "diagnostics");
                if (!System.IO.Directory.Exists(diagDir))
                {
                    System.IO.Directory.CreateDirectory(diagDir);
                }
                string path = System.IO.Path.Combine(diagDir, "layout_watchdog_last_tick.txt");
                string content = DateTime.UtcNow.ToString("o") + "\n"
                    + "tick_count=" + _tickCounter + "\n"
                    + "uptime_s=" + uptimeSec + "\n"
                    + "reflow_attempts=" + _reflowAttempts + "\n"
                    + "consecutive_invoke_timeouts=" + _consecutiveInvokeTimeouts + "\n";
                // Writing a temporary file and then moving it keeps readers from seeing a partly
                // written file; the old file is deleted first because Move without overwrite fails
                // when the target exists.
                string tmp = path + ".tmp";
                System.IO.File.WriteAllText(tmp, content);
                try
                {
                    if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                }
                catch { }
                System.IO.File.Move(tmp, path);
            }
            catch (Exception ex)
            {
                try { FO.Log("LAYOUT_WATCHDOG_TP_HEARTBEAT_FILE_EX ex=" + ex.Message); } catch { }
            }
        }

        /// <summary>
        /// UI dead alert file 書込 (= 最終 防衛層 / 連続 5 timeout)
        /// </summary>
        private static void WriteUiDeadAlert()
        {
            try
            {
                string diagDir = System.IO.Path.Combine(AppPaths.BaseDir, "diagnostics");
                if (!System.IO.Directory.Exists(diagDir))
                {
                    System.IO.Directory.CreateDirectory(diagDir);
                }
                string path = System.IO.Path.Combine(diagDir, "layout_watchdog_ui_dead_alert.txt");
                // Unlike the heartbeat file, this file is appended to, so repeated alerts build up
                // as blocks separated by three dashes.
                string content = "UI dead alert\n"
                    + "timestamp_utc=" + DateTime.UtcNow.ToString("o") + "\n"
                    + "consecutive_invoke_timeouts=" + _consecutiveInvokeTimeouts + "\n"
                    + "threshold=" + UI_DEAD_ALERT_AFTER_CONSECUTIVE_TIMEOUTS + "\n"
                    + "reflow_attempts=" + _reflowAttempts + "\n"
                    + "tick_count=" + _tickCounter + "\n"
                    + "---\n";
                // append (= 持続 audit trail)
                System.IO.File.AppendAllText(path, content);

                try { FO.Log("LAYOUT_WATCHDOG_TP_UI_DEAD_ALERT_WRITTEN path=" + path); }
                catch { }

                // Critical = dead judgment alert
                try
                {
                    var fields = new System.Collections.Generic.Dictionary<string, object>();
                    fields["consecutive_timeouts"] = _consecutiveInvokeTimeouts;
                    fields["threshold"] = UI_DEAD_ALERT_AFTER_CONSECUTIVE_TIMEOUTS;
                    SnLog.Emit("ui", "layout_watchdog_ui_dead_alert_emitted",
                        EventClass.Decided, EventLevel.Critical,
                        decision: "consecutive_invoke_timeouts_threshold_reached",
                        context: fields);
                }
                catch { /* log 失敗無視 */ }
            }
            catch (Exception ex)
            {
                // A failure to create the directory or to append lands here, and the log and event
                // calls above are then skipped for this alert.
                try { FO.Log("LAYOUT_WATCHDOG_TP_UI_DEAD_ALERT_FILE_EX ex=" + ex.Message); } catch { }
            }
        }
    }
}
