/*
 * Drives one scope view: it reads cursor values and min/max for each chart signal from the
 * highlighted measurement record, and adds or removes signals and charts while keeping 1-based
 * chart indices and default titles in step. It turns the charts' named signals into a flat
 * variable list with a row map and starts a cyclic controller data collection sized from the
 * configured period, with optional internal, external and pretrigger handling. StopCollection
 * tears the session down in a fixed order, then saves, keeps or discards a record and may restart
 * at once for continuous runs. The same start/stop path also backs a non-modal single run for a
 * report generator, which waits on a task completion source that StopCollection resolves.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DevExpress.Xpf.Grid;
using MathNet.Numerics.LinearAlgebra.Double;
using JalviNor.RtScope.Services;
using JalviNor.RtScope.ViewModels;
using Visibility = System.Windows.Visibility;

namespace JalviNor.RtScope.Views
{
    public partial class RtScopeView : UserControl, INotifyPropertyChanged, IScopeMeasurementRunner
    {
        #region 커서 / 통계
        /// <summary>
        /// Signals whose data cannot be resolved show 0 on both cursors. R1 and R2 are passed as
        /// times in seconds, so the record period is converted from ms first: PeriodMs 0.5 gives
        /// 0.0005 s, and R1 = 0.01 s reads sample 20.
        /// </summary>
        private void UpdateCursorValues(RtScopeViewModel vm)
        {
            var record = GetHighlightedRecord();
            foreach (var sig in vm.Signals)
            {
                if (!TryResolveSignalData(vm, sig, record, out var data))
                { sig.CursorA = 0; sig.CursorB = 0; continue; }
                double periodSec = record.PeriodMs / 1000.0;
                sig.CursorA = GetValueAtTime(data, periodSec, vm.R1);
                sig.CursorB = GetValueAtTime(data, periodSec, vm.R2);
            }
        }

        /// <summary>
        /// The chart's position in ChartViewModels is used directly as the index into the record's
        /// per-chart arrays, so this only finds data when the record was saved with the same chart
        /// order. Returns false for a chart not in the list, a blank variable name, missing
        /// per-chart data or a name that is not found.
        /// </summary>
        private bool TryResolveSignalData(RtScopeViewModel vm, RtScopeSignal sig,
                                          RtMeasurementRecord record, out double[] data)
        {
            data = null;
            int ci = ChartViewModels.IndexOf(vm);
            if (ci < 0) return false;
            if (string.IsNullOrWhiteSpace(sig.VariableName)) return false;
            if (record?.ChartSignalData == null ||
                ci >= record.ChartSignalData.Length ||
                record.ChartSignalData[ci] == null) return false;

            int si = -1;
            // If the name appears more than once in a chart, the first match wins. Missing name
            // lists leave si at -1, which fails the check below.
            if (record.ChartSignalNames != null && ci < record.ChartSignalNames.Length &&
                record.ChartSignalNames[ci] != null)
                si = record.ChartSignalNames[ci].IndexOf(sig.VariableName);

            // The upper bound guards against a name list that is longer than the data list for
            // that chart.
            if (si < 0 || si >= record.ChartSignalData[ci].Count) return false;
            data = record.ChartSignalData[ci][si];
            return true;
        }

        private static double GetValueAtTime(double[] data, double periodSec, double timeSec)
        {
            // A result of -1 means there is nothing to read, and the cursor then shows 0.0 rather
            // than throwing.
            int idx = SnapToSampleIndex(data, periodSec, timeSec);
            return idx >= 0 ? data[idx] : 0.0;
        }

        private static int SnapToSampleIndex(double[] data, double periodSec, double timeSec)
        {
            // Empty data or a non-positive period gives -1. Otherwise the time is rounded to the
            // nearest sample and clamped, so times before zero read the first sample and times
            // past the end read the last one.
            if (data == null || data.Length == 0 || periodSec <= 0) return -1;
            // Math.Round rounds halves to even: 0.0125 s at a 0.001 s period is 12.5, which gives
            // index 12, while 12.6 gives 13.
            int idx = (int)Math.Round(timeSec / periodSec);
            return Math.Max(0, Math.Min(data.Length - 1, idx));
        }

        /// <summary>
        /// Uses the same lookup as the cursor readout, so a signal without data in the highlighted
        /// record gets min and max of 0.
        /// </summary>
        private void UpdateSignalStats(RtScopeViewModel vm)
        {
            var record = GetHighlightedRecord();
            foreach (var sig in vm.Signals)
            {
                ApplySignalMinMax(sig, TryResolveSignalData(vm, sig, record, out var data) ? data : null);
            }
        }

        private static void ApplySignalMinMax(RtScopeSignal sig, double[] data)
        {
            if (data == null || data.Length == 0)
            { sig.MaxValue = 0; sig.MinValue = 0; return; }
            // A single pass seeded with the first sample. If that sample is NaN, both results stay
            // NaN, because every comparison against NaN is false.
            double mx = data[0], mn = data[0];
            for (int i = 1; i < data.Length; i++)
            { if (data[i] > mx) mx = data[i]; if (data[i] < mn) mn = data[i]; }
            sig.MaxValue = mx; sig.MinValue = mn;
        }
        #endregion

        #region ContextMenu: Delete Signal / Delete Chart
        private void RtMnuDeleteSignal_Click(object sender, RoutedEventArgs e)
        {
            // Acts on the grid's current row, so nothing happens when no signal row is current.
            if (RtSignalGrid.CurrentItem is RtScopeSignal sig)
                RemoveSignal(sig);
        }

        private void RemoveSignal(RtScopeSignal sig)
        {
            // The owning chart is found by searching every chart's list. A signal not found in any
            // chart is ignored.
            var vm = ChartViewModels.FirstOrDefault(v => v.Signals.Contains(sig));
            if (vm == null) return;

            vm.Signals.Remove(sig);
            // Emptying a chart removes it only while another chart remains, so the last chart is
            // kept even with no signals.
            if (vm.Signals.Count == 0 && ChartViewModels.Count > 1)
                RemoveChart(vm);
        }

        private void RemoveChart(RtScopeViewModel vm)
        {
            // This repeats the at-least-one-chart rule, so direct callers cannot remove the final
            // chart either.
            if (vm == null || ChartViewModels.Count <= 1) return;
            // Handlers are detached before removal so the dropped view model no longer calls back
            // into this view.
            vm.Signals.CollectionChanged -= OnSignalsCollectionChanged;
            vm.PropertyChanged -= OnChartVmPropertyChanged;
            _liveLayer.Forget(vm);

            ChartViewModels.Remove(vm);
            // Renumbering comes after removal so the remaining signals' 1-based ChartIndex matches
            // their new positions.
            RenumberChartIndices();
            RenumberDefaultChartTitles();

            OnPropertyChanged(nameof(ChartNumbers));
            OnPropertyChanged(nameof(LayoutCount));

            // AddSignalTargetChart is compared with Count as a 1-based number. It is clamped so it
            // cannot point past the last chart.
            if (AddSignalTargetChart > ChartViewModels.Count)
                AddSignalTargetChart = ChartViewModels.Count;
            if (!ChartViewModels.Contains(SelectedChart))
                SelectedChart = ChartViewModels.FirstOrDefault();

            // The config, grid and toolbar are rebuilt only after the list, indices, titles and
            // selection are all consistent.
            UpdateMasterConfig();
            RebuildChartGrid();
            UpdateRecordCheckability();
            UpdateToolbarConnectionState();
        }

        private void RenumberChartIndices()
        {
            // The flag stays true while ChartIndex values are rewritten and is cleared in finally,
            // even if a setter throws.
            _renumberingChartIndices = true;
            try
            {
                for (int chartIndex = 0; chartIndex < ChartViewModels.Count; chartIndex++)
                    foreach (var s in ChartViewModels[chartIndex].Signals)
                        s.ChartIndex = chartIndex + 1;
            }
            finally { _renumberingChartIndices = false; }
        }

        private void RenumberDefaultChartTitles()
        {
            for (int i = 0; i < ChartViewModels.Count; i++)
            {
                var vm = ChartViewModels[i];
                // Only titles that exactly match "Chart <digits>" are renamed to their position;
                // custom titles are kept. For example, "Chart 1", "Chart 3", "Speed" becomes
                // "Chart 1", "Chart 2", "Speed". A null title is treated as empty and left alone.
                if (Regex.IsMatch(vm.Title ?? "", @"^Chart \d+$"))
                    vm.Title = $"Chart {i + 1}";
            }
        }
        #endregion

        #region 시그널 추가 / 차트 관리
        private void AddSignal(RtScopeViewModel vm)
        {
            int n = vm.Signals.Count;
            // Colours cycle by the chart's current signal count, so the ninth signal (n = 8)
            // reuses the first colour.
            string[] colors = { "#FF4444","#FFDD00","#44CC44","#44DDFF",
                                 "#FF88FF","#FF8800","#AAAAFF","#44FFAA" };
            // The chart number is 1-based. A view model that is not in the list gets 0.
            int chartIdx = ChartViewModels.IndexOf(vm) + 1;
            // New signals start with an empty variable name, so collection plans skip them until a
            // variable is set.
            vm.Signals.Add(new RtScopeSignal
            {
                ColorHex = colors[n % colors.Length], IsActive = true,
                VariableName = "", LineWidth = 2, VariableType = "Real",
                ChartIndex = chartIdx
            });
        }

        private static void ApplySignalStyle(ScottPlot.Plottables.Signal sig, RtScopeSignal signal)
        {
            ScopeVisuals.ApplySignalColor(sig, signal.ColorHex);
            sig.LineWidth = signal.LineWidth;
        }

        private ScottPlot.IYAxis GetOrCreateYRAxis(RtScopeCanvasLayer layer, RtScopeViewModel vm)
        {
            // Each chart's right axis is themed once and cached in the layer. Later calls return
            // the cached axis untouched.
            if (layer.YrAxes.TryGetValue(vm, out var existing)) return existing;
            var ax = vm.PlotControl.Plot.Axes.Right;
            ScopeVisuals.ApplyAxisThemeColor(ax, _currentTheme);
            layer.YrAxes[vm] = ax;
            return ax;
        }

        private static string GetRecordSignalYAxis(RtMeasurementRecord record, int ci, int si)
        {
            // Falls back to "Y-Left" when the record has no axis array, no entry for the chart, a
            // shorter list or an empty value.
            var perChart = ci < (record.ChartSignalYAxis?.Length ?? 0) ? record.ChartSignalYAxis[ci] : null;
            return (perChart != null && si < perChart.Count && !string.IsNullOrEmpty(perChart[si]))
                   ? perChart[si] : "Y-Left";
        }

        private void RepaintYRAxes(RtScopeCanvasLayer layer)
        {
            // Applies the current theme to every cached right axis.
            foreach (var ax in layer.YrAxes.Values)
                ScopeVisuals.ApplyAxisThemeColor(ax, _currentTheme);
        }
        #endregion

        #region 데이터 수집 (RTD 사용)
        private void ApplyDcPeriod()
        {
            // A missing or non-positive setting falls back to DC_PERIOD_MS_BASE.
            _dcPeriodMs = (GlobalSettings != null && GlobalSettings.DcPeriodMs > 0)
                              ? GlobalSettings.DcPeriodMs : DC_PERIOD_MS_BASE;
            // With the period in ms, this is samples per millisecond: a 0.25 ms period gives 4, so
            // both the chunk size and the poll maximum become four times their base constants,
            // rounded up.
            double sampleRateHz = 1.0 / _dcPeriodMs;
            _chunkSize     = CalcChunkSize();
            _pollSamplesMax = (int)Math.Ceiling(POLL_SAMPLES_MAX_BASE * sampleRateHz); // 300ms drain poll
        }

        private int CalcChunkSize()
        {
            // Recomputes the rate from the settings alone. Without a positive period it uses a
            // rate of 1, which returns CHUNK_SIZE_BASE itself.
            double sampleRateHz = GlobalSettings != null && GlobalSettings.DcPeriodMs > 0
                                      ? 1.0 / GlobalSettings.DcPeriodMs : 1.0;
            return (int)Math.Ceiling(CHUNK_SIZE_BASE * sampleRateHz);
        }

        private void BuildDcCollectionPlan(out List<string> varList,
                                           out List<(int, int, int)> sigMap,
                                           out List<List<RtScopeSignal>> snap)
        {
            // Produces three parallel outputs. varList holds the variable names in chart order.
            // sigMap holds tuples of (chart index, index within that chart's filtered list, row in
            // varList). snap holds one filtered signal list per chart, including empty ones.
            varList = new List<string>();
            sigMap  = new List<(int, int, int)>();
            snap    = new List<List<RtScopeSignal>>();
            int row = 0;
            for (int ci = 0; ci < ChartViewModels.Count; ci++)
            {
                // The filter means si counts only named signals. Chart 0 with A, "", B and chart 1
                // with C gives varList [A, B, C] and sigMap (0,0,0), (0,1,1), (1,0,2).
                var sigs = ChartViewModels[ci].Signals
                                              .Where(s => !string.IsNullOrWhiteSpace(s.VariableName))
                                              .ToList();
                snap.Add(sigs);
                for (int si = 0; si < sigs.Count; si++)
                {
                    sigMap.Add((ci, si, row));
                    varList.Add(sigs[si].VariableName);
                    row++;
                }
            }
        }

        private bool IsInternalTriggerActive =>
            _triggerSettings.Enabled && _triggerSettings.Mode == RtScopeTriggerMode.Internal;

        private bool IsExternalTriggerActive =>
            _triggerSettings.Enabled && _triggerSettings.Mode == RtScopeTriggerMode.External;

        private static int MergeTriggerVar(List<string> varList, string trigVar)
        {
            // The match ignores case, so a trigger variable that is already plotted reuses its
            // row. With [Pos, Vel], "vel" returns 1, while "Acc" is appended and returns 2.
            int idx = varList.FindIndex(v => string.Equals(v, trigVar, StringComparison.OrdinalIgnoreCase));
            if (idx < 0)
            {
                varList.Add(trigVar);
                idx = varList.Count - 1;
            }
            return idx;
        }

        /// <summary>
        /// DataCollection 선언 문자열(예: "RTDC(5)(100)")을 만든다.
        /// </summary>
        private string BuildDcVarDecl()
        {
            // Rebuilds the same variable list StartCollection would use, including the internal
            // trigger row, so the declaration checked beforehand matches the one started.
            BuildDcCollectionPlan(out var varList, out _, out _);
            if (varList.Count == 0) return null;
            if (IsInternalTriggerActive)
            {
                string trigVarName = AllSignals.FirstOrDefault(s => s.ChannelIndex == _triggerSettings.Channel)
                                               ?.VariableName?.Trim();
                if (!string.IsNullOrWhiteSpace(trigVarName)) MergeTriggerVar(varList, trigVarName);
            }
            // The +1 reserves the TIME row that StartCollection puts ahead of the variables: three
            // signals plus one appended trigger variable declare 5 rows.
            return $"{_dcName}({varList.Count + 1})({CalcChunkSize()})";
        }

        // ── 시작/정지 이벤트 ─────────────────────────────
        private void BtnRtStart_Click(object sender, RoutedEventArgs e)
        {
            // The continuous flag comes from the settings for this run only and is cleared again
            // if the start fails, so no stale repeat state remains.
            _continuousActive       = GlobalSettings.ContinuousRun;
            _pendingContinuousRecord = null;
            _continuousSweepCount   = 0;
            if (!StartCollection(false))
                _continuousActive = false;
        }

        private string BuildRepeatStatusPrefix()
        {
            // For example, after two finished sweeps the label starts "Continue #3 - ".
            if (!_continuousActive) return "";
            return $"Continue #{_continuousSweepCount + 1} - ";
        }

        private bool StartCollection(bool isRepeatContinuation)
        {
            // Every early return below leaves the buttons, timer and session flag unchanged, so a
            // failed start keeps the view idle.
            if (_acsManager == null || !_acsManager.IsConnected)
            {
                MessageBox.Show("컨트롤러에 연결되어 있지 않습니다.", "오류",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            double durationSec;
            // A runner-supplied duration skips the text box. The text is parsed with the invariant
            // culture, so only "." works as the decimal separator.
            if (_durationOverrideSec.HasValue)
                durationSec = _durationOverrideSec.Value;
            else if (!double.TryParse(TxtRtDuration.Text, NumberStyles.Float,
                                 CultureInfo.InvariantCulture, out durationSec) || durationSec <= 0)
            {
                MessageBox.Show("유효한 Duration 값을 입력하세요. (양의 실수, sec 단위)\n예: 1.000", "입력 오류",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            // Truncates to whole ms: 1.0005 s becomes 1000 ms.
            _durationMs = (int)(durationSec * 1000);
            int durationMs = _durationMs;

            BuildDcCollectionPlan(out var varList, out var sigMap, out var snap);
            if (varList.Count == 0)
            {
                MessageBox.Show("수집할 시그널이 없습니다.\nSignal Configuration에서 Variable을 설정하세요.", "오류",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // DB가 선택되어 있지 않으면 하나를 자동 생성한다 (측정이 설정에 막히지 않도록)
            if (!RtScopeRecordDbService.Instance.IsDatabaseSelected)
            {
                try
                {
                    RtScopeRecordDbService.SelectAutoCreatedDatabase();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("DB 자동 생성 실패(측정은 계속 진행됩니다):\n" + ex.Message,
                                    "RT-Scope(MPU)", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            // A step's own duration leaves the tab setting as it is.
            if (!_durationOverrideSec.HasValue)
                GlobalSettings.Duration = durationSec;
            // The config is saved only when a connection target is set.
            if (!string.IsNullOrEmpty(IpAddress) && Port > 0)
                SaveCurrentConfig();
            UpdateRecordCheckability();

            // ── Trigger 설정 ───────────────────────────────
            ResetExternalTriggerState();
            // The trigger variable is found by channel across all signals. If it is not already in
            // the list, it becomes an extra row after the plotted rows.
            if (IsInternalTriggerActive)
            {
                string trigVarName = AllSignals.FirstOrDefault(s => s.ChannelIndex == _triggerSettings.Channel)
                                               ?.VariableName?.Trim();
                if (string.IsNullOrWhiteSpace(trigVarName))
                {
                    MessageBox.Show("Trigger가 활성화되어 있지만 선택된 Channel에 Variable이 설정되어 있지 않습니다.\nSignal Configuration에서 Channel의 Variable을 확인하세요.", "오류",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                _triggerDcRow    = MergeTriggerVar(varList, trigVarName); // append trigger as extra DC row
                _triggerArmed    = true;
                _triggerPrevVal  = null;
            }
            else if (IsExternalTriggerActive)
            {
                // External mode keeps its own variable outside the row map, and the sweep flag
                // below later decides whether the poller starts.
                if (string.IsNullOrWhiteSpace(_triggerSettings.External.VariableName))
                {
                    MessageBox.Show("Trigger(External)가 활성화되어 있지만 변수명이 비어 있습니다.\nTrigger Option에서 폴링할 변수를 입력하세요.", "오류",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                _triggerDcRow                    = -1;          // external — not in DC row mapping
                _triggerArmed                    = true;
                _triggerPrevVal                  = null;
                _extTriggerSweepActive           = true;
            }
            else
            {
                _triggerDcRow   = -1;
                _triggerArmed   = false;
                _triggerPrevVal = null;
            }
            // ───────────────────────────────────────────────

            ApplyDcPeriod();
            // Post-trigger samples are truncated: 1000 ms at 0.5 ms gives 2000.
            _postTriggerTargetSamples = (int)(durationMs / _dcPeriodMs);
            // Pretrigger capacity applies only to an armed trigger and rounds up: 10 ms at 0.3 ms
            // gives ceil(33.3) = 34 samples.
            _pretrigCapacity = (_triggerArmed && _triggerSettings.PretriggerEnabled && _triggerSettings.PretriggerMs > 0)
                                   ? (int)Math.Ceiling(_triggerSettings.PretriggerMs / _dcPeriodMs) : 0;
            _pretrigHoldActive = _pretrigCapacity > 0 && _triggerSettings.PretriggerRequireFull;
            _nVars    = varList.Count;
            _sigMap   = sigMap;
            _activeSnap = snap;
            _dcName   = "RTDC";
            // Every buffer below is sized to post-trigger plus pretrigger samples, so the two
            // parts fit in one allocation.
            _targetSamples = _postTriggerTargetSamples + _pretrigCapacity;

            _totalAccumulated = 0;
            _tail             = 0;
            // NaN marks that no TIME tick has been seen yet in this session.
            _initialTimeTick  = double.NaN;
            _lastTimeTick     = double.NaN;
            _dcDiscontinuityCount = 0;
            _plotTickCount    = 0;
            _lastPlottedCount = 0;
            _collectCompleted = false;
            _actualPeriodMs   = _dcPeriodMs;
            _periodVerified   = false;

            // _nVars already counts an appended trigger row, so that row gets its own buffer too.
            _accBuf  = new double[_nVars][];
            for (int r = 0; r < _nVars; r++) _accBuf[r] = new double[_targetSamples];
            _timeBuf = new double[_targetSamples];
            _gapBuf  = new bool[_targetSamples];

            _pretrigBuffer.Reset(_pretrigCapacity, _nVars);

            // ── DataCollection 시작 ──
            string dcDecl = $"{_dcName}({_nVars + 1})({_chunkSize})";
            // Declares one more row than there are variables, for TIME.
            if (!EnsureDcBuffer(dcDecl, _nVars + 1, _chunkSize)) return false;
            // TIME comes first and the variables follow in varList order, the order that sigMap
            // rows and _triggerDcRow were built against.
            string varDecl = "TIME\r" + string.Join("\r", varList);
            if (!_acsManager.StartDataCollectionCyclic(_dcName, _chunkSize, _dcPeriodMs, varDecl))
            {
                MessageBox.Show("DataCollection 시작 실패:\n" + _acsManager.GetLastErrorString(),
                                "오류", MessageBoxButton.OK, MessageBoxImage.Stop);
                return false;
            }

            // The stop flag is cleared only once the collection has really started, so a failed
            // start does not disturb it.
            _stopRequestedByUser = false;
            BtnRtStart.IsEnabled = false;
            BtnRtStop.IsEnabled  = true;
            EllRtStatus.Fill = new SolidColorBrush(Color.FromRgb(0, 170, 80));
            if (_triggerArmed)
                SetTriggerWaitStatus();
            else
                SetCollectingStatus();

            // ── 수집 스레드 + UI 타이머 시작 ──────────────────
            _collectSessionActive = true;
            // The session flag is set before the thread starts, so StopCollection will act on this
            // session.
            StartCollectThread();

            // The timer and its Tick handler are created once and reused across runs, so the
            // handler is never attached twice.
            if (_uiRefreshTimer == null)
            {
                _uiRefreshTimer      = new DispatcherTimer();
                _uiRefreshTimer.Interval = TimeSpan.FromMilliseconds(TIMER_INTERVAL_MS); // 5 Hz UI refresh
                _uiRefreshTimer.Tick += UiRefreshTimer_Tick;
            }
            _uiRefreshTimer.Start();

            // external-trigger 폴링: pretrigger 보류 중이면 나중에 시작한다
            if (_extTriggerSweepActive)
            {
                if (_pretrigHoldActive) _extPollPending = true;
                else StartExternalTriggerPoller();
            }

            // 측정 중에는 DB 전환을 잠근다
            AcquireDbSwitchLock();

            // 공유 버퍼 코디네이터에 RT 수집 시작을 등록
            RtBufferCoordinator.Instance.TryBeginCollection(RtBufferOwner.RT, out _);

            // The callback is cleared before it is invoked, so a continuous restart through
            // StartCollection cannot fire it a second time.
            var cb = _runOnceStartedCallback;
            _runOnceStartedCallback = null;     // 한 번만 실행
            cb?.Invoke();
            return true;
        }

        private void BtnRtStop_Click(object sender, RoutedEventArgs e)
        {
            _stopRequestedByUser = true;
            StopCollection(false);
        }

        private void AcquireDbSwitchLock()
        {
            // The flag pairs each lock with exactly one unlock, however many times these helpers
            // are called.
            if (_dbSwitchLockHeld) return;
            _dbSwitchLockHeld = true;
            RtScopeRecordDbService.Instance.LockDatabaseSwitch();
        }

        private void ReleaseDbSwitchLock()
        {
            if (!_dbSwitchLockHeld) return;
            _dbSwitchLockHeld = false;
            RtScopeRecordDbService.Instance.UnlockDatabaseSwitch();
        }

        private void StopCollection(bool abnormal)
        {
            // Repeated or late calls do nothing once the session flag is cleared.
            if (!_collectSessionActive) return;
            _collectSessionActive = false;

            // The thread, timer, trigger and poller stop first, so no new samples arrive while the
            // record is being built.
            StopCollectThread();
            _uiRefreshTimer?.Stop();
            _triggerArmed = false;
            CancelExternalTriggerPoller();
            ReleaseDbSwitchLock();

            // The session id is read before EndCollection, which may change it.
            _finalizingSessionId = RtBufferCoordinator.Instance.CurrentRtSessionId;
            RtBufferCoordinator.Instance.EndCollection(RtBufferOwner.RT);

            if (_acsManager != null && _acsManager.IsConnected)
            {
                // Errors from the controller stop are ignored so the teardown always finishes. The
                // 50 ms sleep runs on the calling thread.
                try { _acsManager.StopDataCollection(_dcName); } catch { }
                Thread.Sleep(50);
            }

            // ── Stop 시점 처리 ────────────────────────────────
            bool userStop           = _stopRequestedByUser && !_collectCompleted;
            _stopRequestedByUser    = false;
            bool hasData            = !abnormal && _accBuf != null && _totalAccumulated > 0;
            // Starts at zero for this stop; the status text below reads it after the record step.
            _lastRecordGapCount     = 0;

            if (_continuousActive)
            {
                // An interrupted or failed sweep is not counted or kept. Without save-every-run,
                // each new record replaces the pending one, so only the last sweep is committed.
                if (hasData && !userStop)
                {
                    _continuousSweepCount++;
                    var rec = BuildRecord();
                    if (GlobalSettings.ContinuousSaveEveryRun)
                        CommitRecord(rec);           // save every run immediately
                    else
                        _pendingContinuousRecord = rec; // commit only on final exit
                }
                // The buffers are released before restarting; StartCollection allocates fresh
                // ones.
                _accBuf      = null;
                _activeSnap  = null;

                // A successful restart returns here, leaving the buttons, status and any run-once
                // task as they are for the next sweep.
                if (!abnormal && !userStop && StartCollection(true))
                    return; // next iteration started

                // Final exit
                _continuousActive = false;
                // Commits the pending record, or only replots if there is none.
                CommitPendingContinuousRecord();
            }
            else
            {
                // In a single run, a user stop still saves whatever was collected.
                if (hasData) FinalizeRecord();
                else PlotAllRecords(true);
                _accBuf      = null;
                _activeSnap  = null;
            }

            BtnRtStop.IsEnabled = false;
            UpdateToolbarConnectionState();

            if (abnormal)
            {
                EllRtStatus.Fill = new SolidColorBrush(Color.FromRgb(204, 51, 51));
                SetRtStatus("Error");
            }
            else
            {
                EllRtStatus.Fill = new SolidColorBrush(Color.FromRgb(136, 136, 136));
                string gapSuffix   = BuildGapText(_lastRecordGapCount);
                string gapNotice   = _lastRecordGapCount > 0
                                         ? $" — 저장된 레코드에 gap(유실) {_lastRecordGapCount}개, 위치는 Data View의 Gap Index 참고" : "";
                // The sweep count is read here before it is reset below.
                if (_continuousSweepCount > 0)
                {
                    string saveNote = GlobalSettings.ContinuousSaveEveryRun ? "전 회차 저장됨" : "마지막 회차만 저장됨";
                    SetRtStatus($"Continue 정지 — {_continuousSweepCount}회 측정, {saveNote}{gapSuffix}", $"Continue 정지 — {_continuousSweepCount}회 측정, {saveNote}{gapNotice}");
                }
                else if (_lastRecordGapCount > 0)
                    SetRtStatus("Idle" + gapSuffix, "측정 완료" + gapNotice);
                else
                    SetRtStatus("Idle");
            }

            _continuousSweepCount = 0;

            // Any non-abnormal stop, including a user stop, completes a pending run as successful.
            CompleteRunOnce(!abnormal);
        }
        #endregion

        #region 산출 리포트 생성기용 비모달 측정 (IScopeMeasurementRunner)
        public string DisplayName => "RT-Scope(MPU)";
        /// <summary>
        /// Busy while collecting, or while a single run is waiting to finish.
        /// </summary>
        bool IScopeMeasurementRunner.IsBusy => BtnRtStop.IsEnabled || _runOnceTcs != null;

        bool IScopeMeasurementRunner.CanStart(out string reason)
        {
            if (!IsConnected)
            { reason = "RT-Scope(MPU): 통신 미연결"; return false; }
            if (BtnRtStop.IsEnabled)
            { reason = "RT-Scope(MPU): 이미 수집 중"; return false; }
            if (_runOnceTcs != null)
            { reason = "RT-Scope(MPU): 이미 수집 중"; return false; }
            // The declaration built here also serves as the key passed to the buffer coordinator's
            // check.
            var declCheck = BuildDcVarDecl();                                       // 보조: 수집할 시그널이 없으면 즉시 중단
            if (declCheck == null)
            { reason = "RT-Scope(MPU): 수집할 시그널이 없습니다"; return false; }
            if (IsExternalTriggerActive && string.IsNullOrWhiteSpace(_triggerSettings.External.VariableName))
            { reason = "RT-Scope(MPU): Trigger(External) 변수명이 비어 있습니다"; return false; }

            // 공유 버퍼 동시 사용 검사
            if (!RtBufferCoordinator.Instance.CanStart(RtBufferOwner.RT, declCheck, out var declReason))
            { reason = "RT-Scope(MPU): " + declReason; return false; }
            reason = null;
            return true;
        }

        async Task<bool> IScopeMeasurementRunner.RunOnceAsync(double durationSec, Action onStarted,
                                                              CancellationToken ct)
        {
            // Overlapping runs and already-cancelled tokens are refused before any state is
            // touched.
            if (_runOnceTcs != null) return false;            // 방어: 이미 런이 진행 중
            if (ct.IsCancellationRequested) return false;

            _continuousActive = false; // 외부 스윕 런은 자체 연속 측정을 우회
            _pendingContinuousRecord = null;
            _continuousSweepCount    = 0;
            // A non-positive duration falls back to the tab's text box value.
            _durationOverrideSec     = durationSec > 0 ? durationSec : (double?)null;
            _runOnceStartedCallback  = onStarted;
            _runOnceTcs              = new TaskCompletionSource<bool>();
            // Cancellation can arrive on any thread, so the stop is queued onto the dispatcher.
            _runOnceCtReg            = ct.Register(() =>
                Dispatcher.BeginInvoke((Action)RequestStopInternal));

            try
            {
                // When the start fails, CompleteRunOnce still disposes the registration and clears
                // the task before returning.
                if (!StartCollection(false))
                { CompleteRunOnce(false); return false; }

                // Finishes when StopCollection calls CompleteRunOnce, after any record has been
                // handled.
                return await _runOnceTcs.Task;
            }
            finally
            {
                // Cleared only after the run ends, so a continuous restart can never reuse the
                // override.
                _durationOverrideSec    = null;
                _runOnceStartedCallback = null;
            }
        }

        void IScopeMeasurementRunner.RequestStop()
        {
            RequestStopInternal();
        }

        private void RequestStopInternal()
        {
            // A disabled stop button means nothing is collecting, so the call does nothing.
            if (!BtnRtStop.IsEnabled) return;   // 이미 정지됨
            // Marking the stop as a user stop means a continuous run is not restarted and its
            // interrupted sweep is not kept.
            _stopRequestedByUser = true;
            StopCollection(false);
        }

        private void CompleteRunOnce(bool success)
        {
            // The field is swapped to null first, so repeat calls return early and the
            // registration is disposed once.
            var tcs = _runOnceTcs;
            if (tcs == null) return;
            _runOnceTcs = null;
            _runOnceCtReg.Dispose();
            tcs.TrySetResult(success);
        }
        #endregion

        #region 연속 측정 헬퍼 (Continuous measurement helpers)
        private void CommitPendingContinuousRecord()
        {
            // With no pending record, only the plot is refreshed.
            if (_pendingContinuousRecord == null) { PlotAllRecords(true); return; }
            CommitRecord(_pendingContinuousRecord);
            _pendingContinuousRecord = null;
        }
        #endregion

        #region 상태 표시 (Status display)
        private string BuildElapsedText()
        {
            // Uses the measured period: 3000 samples at 0.5 ms shows 1.50 s.
            double elapsedSec = _totalAccumulated * _actualPeriodMs / 1000.0;
            double targetSec  = _targetSamples   * _actualPeriodMs / 1000.0;
            return $"{elapsedSec:F2} / {targetSec:F2} s";
        }

        private string BuildPeriodMismatchText()
        {
            // Shown only after the period has been verified and only when it differs by at least
            // 1e-9 ms.
            if (!_periodVerified || Math.Abs(_actualPeriodMs - _dcPeriodMs) < 1e-9)
                return "";
            return $" [주기 {_dcPeriodMs:0.###}ms 요청 → 실제 {_actualPeriodMs:0.###}ms]";
        }

        /// <summary>
        /// 짧은 라벨 + 전체 내용 툴팁.
        /// </summary>
        private void SetRtStatus(string shortText, string detail = null)
        {
            // Guards against calls made before the text element exists.
            if (TxtRtStatus == null) return;
            TxtRtStatus.Text    = shortText;
            // The tooltip is set only when the detail is non-blank and differs from the label.
            TxtRtStatus.ToolTip = string.IsNullOrWhiteSpace(detail) || detail == shortText ? null : detail;
        }

        private void SetCollectingStatus()
        {
            string prefix = BuildRepeatStatusPrefix();
            // For example: "Continue #2 - Collecting 1500/2000 (0.75 / 1.00 s) [!1 gap]".
            SetRtStatus(
                $"{prefix}Collecting {_totalAccumulated}/{_targetSamples}" +
                " (" + BuildElapsedText() + ")" + BuildGapText(_dcDiscontinuityCount) + BuildPeriodMismatchText());
        }

        private static string BuildGapText(int gapCount)
        {
            // For example, 3 gives " [!3 gap]"; zero gives an empty string.
            return gapCount > 0 ? $" [!{gapCount} gap]" : "";
        }
        #endregion
    }
}
