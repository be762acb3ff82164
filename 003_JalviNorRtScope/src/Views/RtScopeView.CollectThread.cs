/*
 * Runs the acquisition side of the scope view: a background thread polls a circular DC buffer on
 * the controller about every 200 ms and feeds the samples into preallocated per-variable arrays.
 * Reads start at `_tail` and stop at the ring wrap. Each sample's time tick is checked for
 * continuity, and arming or pre-trigger logic decides whether the sample is kept, buffered or ends
 * the arming. UI work always goes back through the Dispatcher, while a UI timer refreshes the
 * status text and preview plots and starts the external-trigger poller. When collection finishes,
 * the buffers are copied into a measurement record, saved, listed and shown, and can be flattened
 * into a DataTable for the grid.
 */
namespace JalviNor.RtScope.Views
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Threading;
    using DevExpress.Xpf.Grid;
    using JalviNor.Controller;
    using JalviNor.RtScope.Services;
    using JalviNor.RtScope.ViewModels;
    using JalviNor.RtScope.Views;
    using WpfColor = System.Windows.Media.Color;

    public partial class RtScopeView : UserControl, INotifyPropertyChanged, IScopeMeasurementRunner
    {
        /// <summary>
        /// Picks the status line for the armed state. While the pre-trigger hold is active it shows
        /// how full the buffer is, for example 300/1000. Otherwise it shows the summary of the
        /// external or internal trigger condition, chosen by `_extTriggerSweepActive`.
        /// </summary>
        private void SetTriggerWaitStatus()
        {
            var repeatPrefix = BuildRepeatStatusPrefix();
            if (IsPretriggerHolding())
            {
                var text = $"{repeatPrefix}Arming (Pre-trigger) {_pretrigBuffer.Count}/{_pretrigCapacity}";
                SetRtStatus(text,
                    $"{repeatPrefix}Trigger Armed 준비 중... {_pretrigBuffer.Count} / {_pretrigCapacity} 샘플" +
                    " — Pre-trigger 구간이 다 찰 때까지의 트리거는 무시하고 다음 트리거를 기다립니다");
                return;
            }

            var triggerSummary = _extTriggerSweepActive
                ? _triggerSettings.External.BuildSummary()
                : _triggerSettings.BuildInternalSummary();
            SetRtStatus(
                $"{repeatPrefix}Trigger Armed ({(_extTriggerSweepActive ? "Ext" : "Int")}) — {triggerSummary}",
                $"{repeatPrefix}{BuildTriggerWaitText()}");
        }

        /// <summary>
        /// Each thread gets its own stop signal, captured by the lambda. A later StopCollectThread
        /// or StartCollectThread that replaces the fields still leaves the running loop watching
        /// the signal it was started with.
        /// </summary>
        private void StartCollectThread()
        {
            var stopSignal = new ManualResetEventSlim(false);
            _collectStopSignal = stopSignal;
            _collectThread = new Thread(() => CollectLoop(stopSignal))
            {
                IsBackground = true,
                Priority = ThreadPriority.AboveNormal,
                Name = "RtScope DC Poll",
            };
            _collectThread.Start();
        }

        /// <summary>
        /// The fields are cleared before the signal is set, so a new start can follow at once. Join
        /// is limited to 2000 ms and returns even if the loop is still inside a poll. The thread is
        /// a background thread, so a stuck loop does not keep the process alive.
        /// </summary>
        private void StopCollectThread()
        {
            var thread = _collectThread;
            var stopSignal = _collectStopSignal;
            _collectThread = null;
            _collectStopSignal = null;
            if (thread == null)
            {
                return;
            }

            stopSignal?.Set();
            thread.Join(2000);
        }

        /// <summary>
        /// Polls on a fixed 200 ms schedule measured with a Stopwatch. It exits when the stop
        /// signal is set, when PollOnce returns false, or after an exception, which is reported to
        /// the UI as an abnormal stop with its message.
        /// </summary>
        private void CollectLoop(ManualResetEventSlim stopSignal)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            long nextTickMs = 0;
            try
            {
                while (true)
                {
                    // On the first pass nextTickMs is 0, so the wait is zero or negative and the
                    // first poll runs at once. A poll that takes longer than 200 ms also gives a
                    // non-positive wait, and the next poll then starts immediately.
                    var wait = (int)(nextTickMs - sw.ElapsedMilliseconds);
                    if (wait > 0 && stopSignal.Wait(wait))
                    {
                        return;
                    }

                    // Needed because Wait is skipped when the wait is not positive, so a stop
                    // requested during a long poll is only seen here.
                    if (stopSignal.IsSet)
                    {
                        return;
                    }

                    // The next tick is set before polling, so poll time counts toward the period.
                    // A 50 ms poll is followed by about a 150 ms wait.
                    nextTickMs = sw.ElapsedMilliseconds + 200;

                    var continueLoop = this.PollOnce();
                    if (!continueLoop)
                    {
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                this.PostAbnormalStop("수집 스레드 오류: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads one batch from the ring, validates it and accumulates it. It returns false to end
        /// the loop on disconnect, on read failure or when the target is reached. Stops are posted
        /// to the UI thread and never run here.
        /// </summary>
        private bool PollOnce()
        {
            if (_acsManager == null || !_acsManager.IsConnected)
            {
                this.PostAbnormalStop(null);
                return false;
            }

            var remaining = _targetSamples - _totalAccumulated;
            // For example, with a target of 5000, 4900 already stored and a batch maximum of 500,
            // only 100 samples are requested.
            var batchSize = Math.Min(_pollSamplesMax, remaining);
            // Nothing is left to read, so the loop keeps ticking without touching the controller.
            if (batchSize <= 0)
            {
                return true;
            }

            // The end index wraps around the ring. With a chunk size of 1000, tail 950 and a batch
            // of 100, head becomes 50, and the read is split in two.
            var head = (_tail + batchSize) % _chunkSize;

            if (!this.ReadIncrementalDcData(_tail, head, batchSize, out var allRaw))
            {
                this.PostAbnormalStop(null);
                return false;
            }

            var accepted = this.ValidateAndAccumulate(allRaw, batchSize);
            // The tail moves by the accepted count, not the requested count. Samples after a
            // validation break stay unread and are fetched again on the next poll.
            _tail = (_tail + accepted) % _chunkSize;

            if (_totalAccumulated >= _targetSamples)
            {
                _collectCompleted = true;
                // StopCollection(false) marks a normal stop and runs on the UI thread. The return
                // of false ends the loop right away, without waiting for that stop to be
                // processed.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.StopCollection(false);
                }));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs StopCollection(true) on the UI thread. The Error status is written only when a
        /// reason is given, so the disconnect and read-failure paths keep whatever status
        /// StopCollection leaves.
        /// </summary>
        private void PostAbnormalStop(string reason)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.StopCollection(true);
                if (reason != null)
                {
                    this.SetRtStatus("Error", reason);
                }
            }));
        }

        /// <summary>
        /// Runs on each UI refresh tick. It starts any deferred external-trigger poll, refreshes
        /// the status line and redraws the preview at a throttled rate.
        /// </summary>
        private void UiRefreshTimer_Tick(object sender, EventArgs e)
        {
            // An external poll request is held back until the pre-trigger buffer has filled, so a
            // fire cannot arrive while triggers are still being ignored.
            if (_extPollPending && !IsPretriggerHolding())
            {
                _extPollPending = false;
                StartExternalTriggerPoller();
            }

            if (_triggerArmed)
            {
                SetTriggerWaitStatus();
            }
            else
            {
                SetCollectingStatus();
            }

            var current = _totalAccumulated;
            // `_plotTickCount` only advances on ticks that found new samples, because of
            // short-circuit evaluation. The preview is redrawn on every fourth such tick. The
            // count is read once into current, so the value saved as last plotted matches what was
            // drawn.
            if (current > _lastPlottedCount && ++_plotTickCount >= 4)
            {
                PlotAccumulatedPreview();
                _lastPlottedCount = current;
                _plotTickCount = 0;
            }
        }

        /// <summary>
        /// Declares the DC variable through the buffer coordinator and zero-fills it. If the fill
        /// fails, it forgets the declaration, declares again and fills once more. After a second
        /// failure it forgets the declaration, so the next attempt starts clean. Returns false
        /// after showing an error box.
        /// </summary>
        private bool EnsureDcBuffer(string varDecl, int rows, int cols)
        {
            if (!RtBufferCoordinator.Instance.EnsureDeclared(RtBufferOwner.RT, varDecl, false, out var detail))
            {
                MessageBox.Show(detail, "RT-Scope(MPU)", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // Fill bounds are inclusive, so rows - 1 and cols - 1 cover the whole rows × cols
            // array.
            if (!_acsManager.FillArray(0.0, _dcName, 0, rows - 1, 0, cols - 1))
            {
                RtBufferCoordinator.Instance.ForgetDeclaration(RtBufferOwner.RT);
                var retryOk = RtBufferCoordinator.Instance.EnsureDeclared(RtBufferOwner.RT, varDecl, false, out var retryDetail);
                if (!retryOk)
                {
                    MessageBox.Show(
                        "DC 버퍼 초기화(FILL) 실패 → 재선언 시도\n" + retryDetail,
                        "RT-Scope(MPU)",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return false;
                }

                if (!_acsManager.FillArray(0.0, _dcName, 0, rows - 1, 0, cols - 1))
                {
                    MessageBox.Show(
                        "DC 버퍼 초기화(FILL) 실패 — 재선언 후에도 실패(" + varDecl + ")\n" + _acsManager.GetLastErrorString(),
                        "RT-Scope(MPU)",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    RtBufferCoordinator.Instance.ForgetDeclaration(RtBufferOwner.RT);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Stops the refresh timer and the collect thread during teardown. Any exception is
        /// swallowed, so shutdown can go on.
        /// </summary>
        internal void ShutdownCleanup()
        {
            try
            {
                _uiRefreshTimer?.Stop();
                this.StopCollectThread();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the samples from tail up to head (exclusive) and returns them as [sample, column],
        /// with column 0 the time tick and columns 1.._nVars the variables. Returns false if any
        /// read or conversion fails.
        /// </summary>
        private bool ReadIncrementalDcData(int tail, int head, int readCount, out double[,] raw)
        {
            raw = null;

            // No wrap: a single read of columns tail..head-1 across rows 0.._nVars.
            if (tail < head)
            {
                if (!_acsManager.ReadVariableAsMatrix(_dcName, 0, _nVars, tail, head - 1, out var allObj))
                {
                    return false;
                }

                raw = ExtractRaw(allObj);
            }
            else
            {
                // Wrapped: with a chunk size of 1000, tail 950 and head 50, part 1 covers 950..999
                // (50 samples) and part 2 covers 0..49 (50 samples).
                var count1 = _chunkSize - tail;
                var count2 = head;

                if (!_acsManager.ReadVariableAsMatrix(_dcName, 0, _nVars, tail, _chunkSize - 1, out var part1Obj))
                {
                    return false;
                }

                var part1 = ExtractRaw(part1Obj);
                if (part1 == null)
                {
                    return false;
                }

                // When head is 0, the batch ends exactly at the ring end and the first part is the
                // whole result.
                if (count2 > 0)
                {
                    if (!_acsManager.ReadVariableAsMatrix(_dcName, 0, _nVars, 0, head - 1, out var part2Obj))
                    {
                        return false;
                    }

                    var part2 = ExtractRaw(part2Obj);
                    if (part2 == null)
                    {
                        return false;
                    }

                    raw = ConcatSamples(part1, count1, part2, count2);
                }
                else
                {
                    raw = part1;
                }
            }

            return raw != null;
        }

        /// <summary>
        /// Turns a [row, column] matrix from the controller into [column, row]. Callers can then
        /// index by sample first, as ValidateAndAccumulate does with raw[s, 0]. Returns null for
        /// null or non-2-D input.
        /// </summary>
        private static double[,] ExtractRaw(object obj)
        {
            if (obj == null)
            {
                return null;
            }

            if (obj is double[,] rawArr)
            {
                var rows = rawArr.GetLength(0);
                var cols = rawArr.GetLength(1);
                var transposed = new double[cols, rows];
                for (var r = 0; r < rows; r++)
                {
                    for (var c = 0; c < cols; c++)
                    {
                        transposed[c, r] = rawArr[r, c];
                    }
                }

                return transposed;
            }

            if (!(obj is Array arr) || arr.Rank != 2)
            {
                return null;
            }

            var rows2 = arr.GetLength(0);
            var cols2 = arr.GetLength(1);
            var flipped = new double[cols2, rows2];
            for (var r = 0; r < rows2; r++)
            {
                for (var c = 0; c < cols2; c++)
                {
                    flipped[c, r] = Convert.ToDouble(arr.GetValue(r, c));
                }
            }

            return flipped;
        }

        /// <summary>
        /// Stacks part2's rows under part1's. The column count comes from part1, and only count1
        /// and count2 rows are copied. For example, 50 + 50 samples give a 100-row result.
        /// </summary>
        private static double[,] ConcatSamples(double[,] part1, int count1, double[,] part2, int count2)
        {
            var cols = part1.GetLength(1);
            var result = new double[count1 + count2, cols];
            for (var s = 0; s < count1; s++)
            {
                for (var c = 0; c < cols; c++)
                {
                    result[s, c] = part1[s, c];
                }
            }

            for (var s = 0; s < count2; s++)
            {
                for (var c = 0; c < cols; c++)
                {
                    result[count1 + s, c] = part2[s, c];
                }
            }

            return result;
        }

        /// <summary>
        /// Walks the samples in time order and returns how many were consumed. A sample counts as
        /// consumed whether it goes to the pre-trigger buffer or to the main buffers. The walk
        /// stops early at a sample that is out of sequence or when the target is reached.
        /// </summary>
        private int ValidateAndAccumulate(double[,] raw, int readCount)
        {
            if (raw == null || readCount == 0)
            {
                return 0;
            }

            var accepted = 0;
            for (var s = 0; s < readCount; s++)
            {
                var actualTimeTick = raw[s, 0];

                // On the first sample ever, `_lastTimeTick` is set one period back so that this
                // sample's difference from the expected time is exactly zero.
                if (double.IsNaN(_initialTimeTick))
                {
                    _initialTimeTick = actualTimeTick;
                    _lastTimeTick = actualTimeTick - _actualPeriodMs;
                }
                else if (!_periodVerified)
                {
                    // On the second sample, the real period is measured. It is kept only if it
                    // lies between 0.9 and 5 times the nominal period. For example, with a nominal
                    // 1 ms, a step of 2 ms becomes the period and a step of 10 ms is ignored. The
                    // check runs only once either way.
                    var elapsed = actualTimeTick - _initialTimeTick;
                    if (elapsed >= _dcPeriodMs * 0.9 && elapsed <= _dcPeriodMs * 5)
                    {
                        _actualPeriodMs = elapsed;
                    }

                    _periodVerified = true;
                    this.RecalcTargetForActualPeriod();
                }

                var expectedTime = _lastTimeTick + _actualPeriodMs;
                var diffMs = actualTimeTick - expectedTime;
                var isGap = false;

                // A sample that is off by more than half a period is handled specially. With a
                // period of 1 ms and a chunk size of 1000, a jump of 600 ms or more is treated as
                // a discontinuity: the sample is kept and flagged as a gap. A smaller offset, or
                // any negative one, ends the batch.
                if (Math.Abs(diffMs) > _actualPeriodMs / 2)
                {
                    if (diffMs > _chunkSize * _actualPeriodMs / 2)
                    {
                        _dcDiscontinuityCount++;
                        _lastTimeTick = actualTimeTick - _actualPeriodMs;
                        isGap = true;
                    }
                    else
                    {
                        // Stopping here leaves this sample and the rest unconsumed. The tail stays
                        // on this sample, so the poll after the next 200 ms wait reads it again.
                        break;
                    }
                }

                _lastTimeTick = actualTimeTick;
                accepted++;

                // While armed, each sample either completes the trigger or goes to the pre-trigger
                // ring and is skipped here.
                if (_triggerArmed)
                {
                    bool crossing;
                    if (_extTriggerSweepActive)
                    {
                        // External mode fires on the first sample at or after the fire time
                        // reported by the poller. If no time was reported, it fires on the first
                        // sample processed after the fire is seen.
                        crossing = _extFired &&
                                   (double.IsNaN(_extFireTimeTick) || actualTimeTick >= _extFireTimeTick);
                    }
                    else
                    {
                        // Column 0 is time, so DC row n is column n + 1. The previous value is
                        // updated on every sample, so a crossing compares neighbouring samples,
                        // and the very first sample cannot trigger.
                        var cur = raw[s, _triggerDcRow + 1];
                        crossing = _triggerPrevVal.HasValue && this.IsTriggerCrossing(_triggerPrevVal.Value, cur);
                        _triggerPrevVal = cur;
                    }

                    // A crossing found before the pre-trigger buffer is full is ignored, so every
                    // capture has a complete pre-trigger window.
                    if (crossing && this.IsPretriggerHolding())
                    {
                        crossing = false;
                    }

                    if (!crossing)
                    {
                        _pretrigBuffer.Push(actualTimeTick, isGap, raw, s);
                        continue;
                    }

                    // The pre-trigger samples are drained into the main buffers first. The
                    // crossing sample is then stored below as the first post-trigger sample.
                    _triggerArmed = false;
                    this.DrainPretrigBuffer();
                }

                _timeBuf[_totalAccumulated] = actualTimeTick;
                _gapBuf[_totalAccumulated] = isGap;
                for (var i = 0; i < _nVars; i++)
                {
                    _accBuf[i][_totalAccumulated] = raw[s, i + 1];
                }

                _totalAccumulated++;
                // Stopping at the target leaves the remaining samples in the batch unconsumed.
                if (_totalAccumulated >= _targetSamples)
                {
                    break;
                }
            }

            return accepted;
        }

        /// <summary>
        /// Shortens the post-trigger target when the measured period is longer than nominal, so the
        /// capture still spans `_durationMs`. It only ever lowers the target.
        /// </summary>
        private void RecalcTargetForActualPeriod()
        {
            if (_actualPeriodMs <= _dcPeriodMs || _durationMs <= 0)
            {
                return;
            }

            // For example, a duration of 1000 ms, a nominal period of 1 ms and a measured period
            // of 2 ms give 500 instead of 1000, and `_targetSamples` drops by 500.
            var newPostTrigger = (int)(_durationMs / _actualPeriodMs);
            if (newPostTrigger <= 0 || newPostTrigger >= _postTriggerTargetSamples)
            {
                return;
            }

            _targetSamples -= _postTriggerTargetSamples - newPostTrigger;
            _postTriggerTargetSamples = newPostTrigger;
        }

        /// <summary>
        /// True while the hold is active and the pre-trigger buffer has not reached capacity.
        /// </summary>
        private bool IsPretriggerHolding()
        {
            return _pretrigHoldActive && _pretrigBuffer.Count < _pretrigCapacity;
        }

        private void DrainPretrigBuffer()
        {
            // Appends the buffered samples at the current fill position. The target then becomes
            // everything stored so far plus the post-trigger count.
            _totalAccumulated += _pretrigBuffer.DrainTo(_accBuf, _timeBuf, _gapBuf, _totalAccumulated);
            _targetSamples = _totalAccumulated + _postTriggerTargetSamples;
        }

        /// <summary>
        /// A falling slope needs prev ≥ level and cur &lt; level. Any other slope is treated as
        /// rising. For example, with level 1.0 and a rising slope, 1.0→1.2 fires but 0.8→1.0 does
        /// not.
        /// </summary>
        private bool IsTriggerCrossing(double prev, double cur)
        {
            var level = _triggerSettings.Level;
            return _triggerSettings.Slope == RtScopeTriggerSlope.Falling
                ? prev >= level && cur < level
                : prev <= level && cur > level;
        }

        /// <summary>
        /// Cancels any poll in flight and clears the fire flag, the fire time, the progress text
        /// and the pending flag, ready for a new sweep.
        /// </summary>
        private void ResetExternalTriggerState()
        {
            this.CancelExternalTriggerPoller();
            _extFired = false;
            _extFireTimeTick = double.NaN;
            _extStatusText = null;
            _extTriggerSweepActive = false;
            _extPollPending = false;
        }

        private void CancelExternalTriggerPoller()
        {
            var cts = _extPollCts;
            if (cts == null)
            {
                return;
            }

            // The field is cleared before cancelling, so the completion for this token fails the
            // reference check in OnExternalTriggerCompleted and is ignored.
            _extPollCts = null;
            try
            {
                cts.Cancel();
            }
            catch
            {
            }

            cts.Dispose();
        }

        /// <summary>
        /// In external mode, the latest text reported by the poller wins. The fixed wait text is
        /// used until the first report arrives.
        /// </summary>
        private string BuildTriggerWaitText()
        {
            if (!_extTriggerSweepActive)
            {
                return "Trigger Armed (Int) — 트리거 대기 중... " + _triggerSettings.BuildInternalSummary();
            }

            return _extStatusText
                   ?? "Trigger Armed (Ext) — 트리거 대기 중... " + _triggerSettings.External.BuildSummary();
        }

        /// <summary>
        /// Stores a new token source as the current poll. The condition is cloned so that edits to
        /// the trigger settings during the poll do not change it. Progress&lt;T&gt; posts each
        /// report to the synchronization context captured when it is created.
        /// </summary>
        private void StartExternalTriggerPoller()
        {
            var cts = new CancellationTokenSource();
            _extPollCts = cts;

            var condition = _triggerSettings.External.Clone();
            var progress = new Progress<string>(text => _extStatusText = text);

            this.RunExternalTriggerPollAsync(condition, progress, cts);
        }

        /// <summary>
        /// Exceptions are turned into a ReadError result, so none escape this async void method.
        /// Every outcome goes through OnExternalTriggerCompleted.
        /// </summary>
        private async void RunExternalTriggerPollAsync(
            ExternalTriggerCondition condition,
            IProgress<string> progress,
            CancellationTokenSource cts)
        {
            ExternalTriggerResult result;
            try
            {
                result = await ExternalTriggerPoller.WaitAsync(
                    _acsManager,
                    condition,
                    progress,
                    cts.Token,
                    "Trigger Armed (Ext)");
            }
            catch (Exception ex)
            {
                result = new ExternalTriggerResult
                {
                    Outcome = ExternalTriggerOutcome.ReadError,
                    Message = "External 트리거 폴링 중 오류: " + ex.Message,
                };
            }

            this.OnExternalTriggerCompleted(result, cts);
        }

        private void OnExternalTriggerCompleted(ExternalTriggerResult result, CancellationTokenSource cts)
        {
            // A result from a poll that has since been cancelled or replaced is dropped.
            if (!ReferenceEquals(_extPollCts, cts))
            {
                return;
            }

            switch (result.Outcome)
            {
                case ExternalTriggerOutcome.Fired:
                    // The fire time is stored before the flag that the collect thread tests.
                    // Timeout aborts quietly, a read error also shows a dialog, and cancellation
                    // does nothing.
                    _extFireTimeTick = result.FireTimeTick;
                    _extFired = true;
                    if (!string.IsNullOrEmpty(result.Message))
                    {
                        _extStatusText = result.Message;
                    }

                    break;
                case ExternalTriggerOutcome.Timeout:
                    this.AbortSweepForExternalTrigger(result.Message, showDialog: false);
                    break;
                case ExternalTriggerOutcome.ReadError:
                    this.AbortSweepForExternalTrigger(result.Message, showDialog: true);
                    break;
                case ExternalTriggerOutcome.Cancelled:
                    break;
            }
        }

        /// <summary>
        /// Aborts a running sweep when an external trigger times out or fails to read. Nothing
        /// happens if the stop button is disabled. The error dialog is suppressed when
        /// `_runOnceTcs` was set on entry.
        /// </summary>
        private void AbortSweepForExternalTrigger(string reason, bool showDialog)
        {
            if (!BtnRtStop.IsEnabled)
            {
                return;
            }

            var wasRunOnce = _runOnceTcs != null;
            // Clearing this flag before StopCollection(abnormal: true) means the stop is handled
            // as not requested by the user.
            _stopRequestedByUser = false;
            this.StopCollection(abnormal: true);

            if (!string.IsNullOrEmpty(reason))
            {
                // Newlines are flattened so the reason fits the single-line status.
                SetRtStatus("Trigger 오류", reason.Replace("\n", " "));
            }

            if (showDialog && !wasRunOnce && !string.IsNullOrEmpty(reason))
            {
                MessageBox.Show(reason, "RT-Scope(MPU)", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void FinalizeRecord()
        {
            this.CommitRecord(this.BuildRecord());
        }

        /// <summary>
        /// Copies the first `_totalAccumulated` entries of the shared buffers into a new record, so
        /// later sweeps can reuse the buffers.
        /// </summary>
        private RtMeasurementRecord BuildRecord()
        {
            // The colour cycles through the palette by record count. With 8 colours, the 11th
            // record (10 already in the list) gets index 2.
            var color = _recPalette[MeasurementRecords.Count % _recPalette.Length];
            var record = new RtMeasurementRecord
            {
                ColorHex = color,
                PeriodMs = _actualPeriodMs,
                TotalSamples = _totalAccumulated,
            };
            record.Note = record.RecordedAt.ToString("MM/dd HH:mm:ss");
            record.TimeTicks = new double[_totalAccumulated];
            Array.Copy(_timeBuf, record.TimeTicks, _totalAccumulated);
            record.GapFlags = new bool[_totalAccumulated];
            Array.Copy(_gapBuf, record.GapFlags, _totalAccumulated);

            record.ChartSignalData = new List<double[]>[ChartViewModels.Count];
            record.ChartSignalNames = new List<string>[ChartViewModels.Count];
            record.ChartSignalColors = new List<string>[ChartViewModels.Count];
            record.ChartSignalLineWidths = new List<int>[ChartViewModels.Count];
            record.ChartSignalTypes = new List<string>[ChartViewModels.Count];
            record.ChartSignalYAxis = new List<string>[ChartViewModels.Count];
            record.ChartSignalScales = new List<double>[ChartViewModels.Count];
            record.ChartSignalOffsets = new List<double>[ChartViewModels.Count];

            record.ChartTitles = ChartViewModels.Select(vm => vm.Title).ToArray();
            for (var ci = 0; ci < ChartViewModels.Count; ci++)
            {
                record.ChartSignalData[ci] = new List<double[]>();
                // Signal metadata comes from the active snapshot of each chart. A chart with no
                // snapshot entry gets empty lists.
                record.ChartSignalNames[ci] = _activeSnap != null && ci < _activeSnap.Count
                    ? _activeSnap[ci].Select(s => s.VariableName).ToList()
                    : new List<string>();
                record.ChartSignalColors[ci] = _activeSnap != null && ci < _activeSnap.Count
                    ? _activeSnap[ci].Select(s => s.ColorHex).ToList()
                    : new List<string>();
                record.ChartSignalLineWidths[ci] = _activeSnap != null && ci < _activeSnap.Count
                    ? _activeSnap[ci].Select(s => s.LineWidth).ToList()
                    : new List<int>();
                record.ChartSignalTypes[ci] = _activeSnap != null && ci < _activeSnap.Count
                    ? _activeSnap[ci].Select(s => s.VariableType).ToList()
                    : new List<string>();
                record.ChartSignalYAxis[ci] = _activeSnap != null && ci < _activeSnap.Count
                    ? _activeSnap[ci].Select(s => s.YAxis).ToList()
                    : new List<string>();
                // Every signal starts with a scale of 1 and an offset of 0.
                var sigCount = _activeSnap != null && ci < _activeSnap.Count ? _activeSnap[ci].Count : 0;
                record.ChartSignalScales[ci] = Enumerable.Repeat(1.0, sigCount).ToList();
                record.ChartSignalOffsets[ci] = Enumerable.Repeat(0.0, sigCount).ToList();

                // `_sigMap` entries for this chart are taken in Item2 order, and Item3 selects the
                // accumulation buffer. Entries whose index is beyond `_accBuf` are skipped, so a
                // chart's data list can be shorter than its name list.
                foreach (var m in _sigMap
                             .Where(m => m.Item1 == ci)
                             .OrderBy(m => m.Item2))
                {
                    var dcIdx = m.Item3;
                    if (dcIdx < _accBuf.Length)
                    {
                        var data = new double[_totalAccumulated];
                        Array.Copy(_accBuf[dcIdx], data, _totalAccumulated);
                        record.ChartSignalData[ci].Add(data);
                    }
                }
            }

            record.ComputeStats();
            record.SessionId = _finalizingSessionId;
            return record;
        }

        /// <summary>
        /// Saves the record, adds it to the list and makes it the only visible record. A database
        /// error only shows a warning, and the record is still added and plotted.
        /// </summary>
        private void CommitRecord(RtMeasurementRecord record)
        {
            if (record == null)
            {
                return;
            }

            try
            {
                RtScopeRecordDbService.Instance.SaveRecord(record, IpAddress, Port);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "레코드 DB 저장 실패:\n" + ex.Message,
                    "RT-Scope(MPU)",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            // Counts the samples flagged as gaps in this record. A missing flag array gives 0.
            _lastRecordGapCount = record.GapFlags?.Count(g => g) ?? 0;

            MeasurementRecords.Add(record);
            SelectedRecord = record;

            // Every other record is hidden, so only the new capture is drawn after the auto-fit
            // plot.
            foreach (var r in MeasurementRecords)
            {
                if (!ReferenceEquals(r, record) && r.IsVisible)
                {
                    r.IsVisible = false;
                }
            }

            PlotAllRecords(autoFit: true);
            RefreshRecordSignalsView(autoFit: true);
        }

        /// <summary>
        /// Setting the selection also rebuilds the group signal summary from the new source record.
        /// </summary>
        public RtMeasurementRecord SelectedRecord
        {
            get => _selectedRecord;
            set
            {
                _selectedRecord = value;
                OnPropertyChanged(nameof(SelectedRecord));
                this.UpdateSelectedGroupSignalInfo();
            }
        }

        /// <summary>
        /// When a configuration group row has focus in the grid, the most recently added record of
        /// that group is used. Otherwise the selected record is used. Either may be null.
        /// </summary>
        private RtMeasurementRecord GetSignalInfoSourceRecord()
        {
            var groupKey = RecordGridHelper.GetFocusedConfigGroupKey(RecordsGrid);
            if (groupKey != null)
            {
                return MeasurementRecords.LastOrDefault(r => r.GroupKey == groupKey);
            }

            return SelectedRecord;
        }

        private void UpdateSelectedGroupSignalInfo()
        {
            SelectedGroupSignalInfo = BuildGroupSignalInfo(GetSignalInfoSourceRecord());
        }

        /// <summary>
        /// Fills the properties of RecordGroupSignalInfo by position, in the order GetProperties
        /// returns them. Chart i's names are joined with commas, and blanks are dropped. Charts
        /// beyond the property count are ignored, and a null record gives an empty info.
        /// </summary>
        private static RecordGroupSignalInfo BuildGroupSignalInfo(RtMeasurementRecord record)
        {
            var info = new RecordGroupSignalInfo();
            if (record?.ChartSignalNames == null)
            {
                return info;
            }

            var properties = typeof(RecordGroupSignalInfo).GetProperties();
            for (var i = 0; i < record.ChartSignalNames.Length && i < properties.Length; i++)
            {
                var names = record.ChartSignalNames[i] ?? new List<string>();
                var joined = string.Join(", ", names.Where(n => !string.IsNullOrWhiteSpace(n)));
                properties[i].SetValue(info, joined);
            }

            return info;
        }

        public RecordGroupSignalInfo SelectedGroupSignalInfo
        {
            get => _selectedGroupSignalInfo;
            private set
            {
                _selectedGroupSignalInfo = value;
                this.OnPropertyChanged(nameof(this.SelectedGroupSignalInfo));
            }
        }

        /// <summary>
        /// Setting the view also raises a change for RawDataView, which returns the same view, and
        /// then refreshes the grid.
        /// </summary>
        public DataView SelectedRecordDataView
        {
            get => _selectedRecordDataView;
            set
            {
                _selectedRecordDataView = value;
                OnPropertyChanged(nameof(SelectedRecordDataView));
                OnPropertyChanged(nameof(RawDataView));
                RefreshDataView();
            }
        }

        public DataView RawDataView => SelectedRecordDataView;

        /// <summary>
        /// Setting the index also moves grid focus to that row. A null value is passed through to
        /// FocusDataRow.
        /// </summary>
        public int? FocusedDataRowIndex
        {
            get => _focusedDataRowIndex;
            private set
            {
                _focusedDataRowIndex = value;
                OnPropertyChanged(nameof(FocusedDataRowIndex));
                FocusDataRow(value);
            }
        }

        /// <summary>
        /// Flattens all charts, in chart order, into parallel name, data and type lists. Names and
        /// data are paired by position up to the shorter list. The display-adjusted series is used
        /// when GetDisplaySignalData returns one, otherwise the raw series. An empty or missing
        /// type becomes "Real".
        /// </summary>
        internal static void FlattenRecord(
            RtMeasurementRecord record,
            out List<string> names,
            out List<double[]> data,
            out List<string> types)
        {
            names = new List<string>();
            data = new List<double[]>();
            types = new List<string>();
            if (record.ChartSignalNames == null || record.ChartSignalData == null)
            {
                return;
            }

            for (var ci = 0; ci < record.ChartSignalNames.Length; ci++)
            {
                var ns = record.ChartSignalNames[ci];
                var ds = record.ChartSignalData[ci];
                // A record without a types array, or one shorter than the chart count, gets null
                // here, and its signals default to "Real".
                var ts = ci < (record.ChartSignalTypes?.Length ?? 0) ? record.ChartSignalTypes[ci] : null;
                if (ns == null || ds == null)
                {
                    continue;
                }

                for (var k = 0; k < ns.Count && k < ds.Count; k++)
                {
                    names.Add(ns[k]);
                    data.Add(record.GetDisplaySignalData(ci, k) ?? ds[k]);
                    types.Add(ts != null && k < ts.Count && !string.IsNullOrEmpty(ts[k])
                        ? ts[k]
                        : "Real");
                }
            }
        }

        /// <summary>
        /// Uses the first record flagged for the data view. If none is flagged, the current view is
        /// left unchanged.
        /// </summary>
        private void RebuildDataView()
        {
            var rec = MeasurementRecords.FirstOrDefault(r => r.IsSelectedForDataView);
            if (rec == null)
            {
                return;
            }

            SelectedRecordDataView = BuildDataTable(rec, this.IsTimeCompensationOn).DefaultView;
        }

        /// <summary>
        /// Builds one row per time tick, with the columns Index, TIME, one column per flattened
        /// signal, and IsGap. Signal column c sits at position c + 2.
        /// </summary>
        internal static DataTable BuildDataTable(
            RtMeasurementRecord record,
            bool compensateTime)
        {
            var dt = new DataTable();
            dt.Columns.Add("Index", typeof(int));
            dt.Columns.Add("TIME", typeof(double));

            FlattenRecord(record, out var names, out var data, out var types);
            // Signal names are made unique and kept clear of the reserved Index and TIME names
            // before they become column names.
            var safeNames = RtScopeDataTableHelper.DedupeColumnNames(names, new[] { "Index", "TIME" });
            for (var i = 0; i < safeNames.Count; i++)
            {
                var col = dt.Columns.Add(safeNames[i], typeof(double));
                col.ExtendedProperties["VariableType"] = i < types.Count ? types[i] : "Real";
            }

            dt.Columns.Add("IsGap", typeof(bool));

            var total = record.TimeTicks?.Length ?? 0;
            // With compensation on, times are shown relative to the first tick. For example, 5000
            // and 5001 become 0 and 1.
            var offset = compensateTime && total > 0 ? record.TimeTicks[0] : 0.0;
            // BeginLoadData turns off notifications, index maintenance and constraints during the
            // bulk load. EndLoadData turns them back on.
            dt.BeginLoadData();
            for (var idx = 0; idx < total; idx++)
            {
                var row = dt.NewRow();
                row[0] = idx;
                row[1] = record.TimeTicks[idx] - offset;
                for (var c = 0; c < data.Count; c++)
                {
                    // A signal shorter than the time axis fills the remaining rows with DBNull.
                    row[c + 2] = idx < data[c].Length ? data[c][idx] : (object)DBNull.Value;
                }

                // Rows past the end of the gap array, or a record with no gap flags, are marked as
                // not gaps.
                row["IsGap"] = record.GapFlags != null && idx < record.GapFlags.Length && record.GapFlags[idx];
                dt.Rows.Add(row);
            }

            dt.EndLoadData();
            return dt;
        }
    }
}
