/*
 * Runs SP burst measurements and shows the resulting records. Signal rows choose SP variables.
 * RunAsync checks readiness, asks RtBufferCoordinator to declare and reserve SPDCBUF, then loops
 * over CollectOnceAsync, which fills the buffer, optionally waits for a trigger, starts cyclic
 * collection, waits the burst out, stops and reads the matrix into a record. CommitRecord stores a
 * record and lists it, and PlotRecords draws the visible records, cursors and Preview. Settings
 * are copied to and from RtScopeConfigService per IP and port, with _settingsReloadDepth blocking
 * saves while a reload is in progress. _running and _runCts are shared by the run, StopRun and the
 * toolbar.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JalviNor.Controller;
using JalviNor.RtScope.Models;
using JalviNor.RtScope.Services;
using JalviNor.RtScope.ViewModels;

namespace JalviNor.RtScope.Views
{
    /// <summary>
    /// RT-Scope(SP): 신호 행이 고른 SP 변수(axes[N].key)를 SPDCBUF 버퍼에 한 번(버스트)씩 수집한다.
    /// 버퍼 선언은 RtBufferCoordinator 가, 레코드 저장은 RtScopeRecordDbService 가 맡는다.
    /// </summary>
    public partial class RtSpScopeView : UserControl, IScopeMeasurementRunner
    {
        /// <summary>신호 행(채널) 수. 키가 빈 행은 쓰지 않는 칸이다(RtSpVariableCatalog.UnusedKey).</summary>
        private const int ChannelSlots = 4;
        private const string BufferName = "SPDCBUF";
        /// <summary>버스트가 끝난 뒤 Stop 까지 기다리는 여유(ms) — 마지막 샘플이 들어올 시간.</summary>
        private const double StopMarginMs = 50;

        /// <summary>
        /// Assigned by the host in SetAcsManager and set to null by SetDisconnected. IsConnected
        /// checks both the field and the manager.
        /// </summary>
        private AcsManager _acsManager;
        private string _ipAddress;
        private int _port;
        /// <summary>
        /// Non-zero while ReloadSpSettings copies values in. The PropertyChanged handlers call
        /// SaveSpSettings on every change, and this stops them writing a half-loaded state back.
        /// </summary>
        private int _settingsReloadDepth;
        /// <summary>
        /// While the host controls measurement, the Start button stays disabled, but the runner
        /// interface still works.
        /// </summary>
        private bool _externalControlActive;
        private bool _running;
        /// <summary>
        /// Created per run and linked to the caller's token, so either StopRun or the caller can
        /// cancel. It is non-null only while _running is true.
        /// </summary>
        private CancellationTokenSource _runCts;
        /// <summary>
        /// Holds the one open trigger options window, or null.
        /// </summary>
        private RtSpTriggerOptionWindow _triggerOptionWindow;
        /// <summary>그리드에서 고른 레코드와, 차트가 보여 주는 레코드(ShownRecord).</summary>
        private RtSpMeasurementRecord _selectedRecord, _shownRecord;
        private readonly ScopeCursorPair _cursor = new ScopeCursorPair();
        /// <summary>Preview 의 두 선: 그 사이가 SP 차트에 보이는 구간이다.</summary>
        private readonly ScopeCursorPair _previewSpan = new ScopeCursorPair();
        /// <summary>
        /// Suppresses saving and record write-back while a record's Scale/Offset is pushed into the
        /// signal rows.
        /// </summary>
        private bool _isLoadingRecordTransform;

        public RtSpScopeGlobalSettings GlobalSettings { get; } = new RtSpScopeGlobalSettings();
        public RtSpTriggerSettings TriggerSettings { get; } = new RtSpTriggerSettings();
        public RtSpScopeViewModel Chart { get; } = new RtSpScopeViewModel();
        public ObservableCollection<RtSpMeasurementRecord> SpRecords { get; } = new ObservableCollection<RtSpMeasurementRecord>();

        /// <summary>신호 행의 변수 콤보: 맨 앞이 "사용 안 함", 나머지는 SP 변수 카탈로그.</summary>
        public List<RtSpVariableComboItem> VariableItems { get; } =
            new[] { new RtSpVariableComboItem { Key = RtSpVariableCatalog.UnusedKey, DisplayName = RtSpVariableCatalog.UnusedDisplayName } }
                .Concat(RtSpVariableCatalog.Variables.Select(v => new RtSpVariableComboItem { Key = v.Key, DisplayName = v.DisplayName }))
                .ToList();

        public RtSpScopeView()
        {
            InitializeComponent();
            DataContext = this;
            // Starts with four empty rows. ReloadSpSettings replaces them once a connection's
            // settings are known.
            for (int i = 1; i <= ChannelSlots; i++)
                AddSlot(new RtSpScopeSignal { ChannelIndex = i });
            ScopeVisuals.ApplyThemeToPlot(SpPlot, ThemeService.CurrentTheme);
            ScopeVisuals.ApplyThemeToPlot(SpPreviewPlot, ThemeService.CurrentTheme);
            SpRecords.CollectionChanged += OnSpRecordsCollectionChanged;
            // Regrouping rebuilds group rows, so checkability and group expansion are applied
            // again.
            SpRecordsGrid.EndGrouping += (s, e) => UpdateSpRecordCheckability();
            // A press that starts a cursor drag is marked handled so it goes no further.
            SpPlot.MouseDown += (s, e) => { if (_cursor.TryBeginDrag(SpPlot, e.GetPosition(SpPlot))) e.Handled = true; };
            SpPlot.MouseMove += SpPlot_MouseMove;
            SpPlot.MouseUp += (s, e) => _cursor.EndDrag(SpPlot);
            SpPreviewPlot.MouseDown += (s, e) => { if (_previewSpan.TryBeginDrag(SpPreviewPlot, e.GetPosition(SpPreviewPlot))) e.Handled = true; };
            SpPreviewPlot.MouseMove += SpPreviewPlot_MouseMove;
            SpPreviewPlot.MouseUp += (s, e) => _previewSpan.EndDrag(SpPreviewPlot);
            UpdateSpGroupInfo();

            GlobalSettings.PropertyChanged += (s, e) =>
            {
                string name = e.PropertyName;
                // Decimal places only reformat the Data View columns. X-axis mode, Preview
                // settings and cursor drawing settings other than value decimals trigger a replot.
                // Every change is saved.
                if (name == nameof(RtSpScopeGlobalSettings.SpVariableDecimalPlaces)) ApplySpDataViewDecimalFormat();
                else if (name == nameof(RtSpScopeGlobalSettings.SpXAxisMode) || name.StartsWith("SpPreview")
                         || (name.StartsWith("SpCursor") && name != nameof(RtSpScopeGlobalSettings.SpCursorValueDecimalPlaces)))
                    PlotRecords();
                SaveSpSettings();
            };
            // Trigger edits only need saving, because they matter at the next run.
            TriggerSettings.PropertyChanged += (s, e) => SaveSpSettings();
            // A global clear of the controller's variables (another owner re-declaring) wipes SPDCBUF too.
            RtBufferCoordinator.Instance.RegisterStopHandler(RtBufferOwner.SP, StopRun);
            UpdateToolbar();
            SetStatus("통신 미연결");
        }

        private bool IsConnected => _acsManager != null && _acsManager.IsConnected;

        private void AddSlot(RtSpScopeSignal signal)
        {
            signal.PropertyChanged += OnSpSignalPropertyChanged;
            Chart.Signals.Add(signal);
        }

        /// <summary>
        /// Settings-relevant signal changes are saved. Scale/Offset also go to the shown record,
        /// and any other change may alter the active signal set, so checkability is recomputed.
        /// </summary>
        private void OnSpSignalPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Cursor readings are not settings, and a record's transform being loaded is no edit.
            if (e.PropertyName is nameof(ScopeSignalBase.CursorA) or nameof(ScopeSignalBase.CursorB) or nameof(ScopeSignalBase.CursorDiff)
                or nameof(ScopeSignalBase.MaxValue) or nameof(ScopeSignalBase.MinValue) || _isLoadingRecordTransform) return;
            SaveSpSettings();
            if (e.PropertyName == nameof(RtSpScopeSignal.Scale) || e.PropertyName == nameof(RtSpScopeSignal.Offset))
                PersistRecordSignalTransform((RtSpScopeSignal)sender);
            else UpdateSpRecordCheckability();
            PlotRecords();
        }

        #region 호스트(RtScopeMainView) 연동

        public void SetAcsManager(AcsManager manager, string ip, int port)
        {
            // Reloading needs the IP and port, so they are stored before ReloadSpSettings runs.
            _acsManager = manager;
            _ipAddress = ip;
            _port = port;
            ReloadSpSettings();
            UpdateToolbar();
            SetStatus(IsConnected ? "Idle" : "통신 미연결");
        }

        public void SetExternalControl(bool active)
        {
            _externalControlActive = active;
            UpdateToolbar();
        }

        public void SetDisconnected()
        {
            // Cancels a running measurement before the manager reference is dropped. The running
            // collection keeps its own local reference.
            StopRun();
            _acsManager = null;
            UpdateToolbar();
            SetStatus("통신 미연결");
        }

        public void SetTheme(string themeName)
        {
            ScopeVisuals.ApplyThemeToPlot(SpPlot, themeName);
            ScopeVisuals.ApplyThemeToPlot(SpPreviewPlot, themeName);
        }

        public void ShutdownCleanup() => StopRun();

        public void ClearSpRecordsForDatabaseSwitch()
        {
            // Clear raises no removed items, so the records are unsubscribed first.
            foreach (var r in SpRecords) r.PropertyChanged -= OnSpRecordPropertyChanged;
            // Clear unsubscribes nothing by itself.
            SpRecords.Clear();
            _selectedRecord = null;
            SetSpDataView(null);
            PlotRecords();
        }

        public void ApplyLoadedSpRecords(List<RtSpMeasurementRecord> records)
        {
            if (records == null) return;
            // Batches the grid refresh for many records. Each Add still goes through
            // OnSpRecordsCollectionChanged.
            SpRecordsGrid.BeginDataUpdate();
            try
            {
                foreach (var r in records) SpRecords.Add(r);
            }
            finally
            {
                SpRecordsGrid.EndDataUpdate();
            }
        }

        #endregion

        #region 설정 저장/복원 (RtScopeConfigService 의 SpScope 구역)

        private void ReloadSpSettings()
        {
            // Settings are keyed by IP and port, so nothing loads until both are known.
            if (string.IsNullOrEmpty(_ipAddress) || _port <= 0) return;
            // GetOrCreateSettings gives a settings section even for a connection seen for the
            // first time.
            RtSpScopeSettings sp = RtScopeConfigService.Instance.GetOrCreateSettings(_ipAddress, _port).SpScope;
            _settingsReloadDepth++;
            try
            {
                GlobalSettings.SpPeriodMs = sp.SpPeriodMs;
                GlobalSettings.SpSampleCount = sp.SpSampleCount;
                GlobalSettings.SpContinuousRun = sp.SpContinuousRun;
                GlobalSettings.SpContinueDelaySec = sp.SpContinueDelaySec;
                GlobalSettings.SpContinuousSaveEveryRun = sp.SpContinuousSaveEveryRun;
                GlobalSettings.SpXAxisMode = sp.SpXAxisMode;
                GlobalSettings.SpPreviewVisible = sp.SpPreviewVisible;
                GlobalSettings.SpPreviewAutoY = sp.SpPreviewAutoY;
                GlobalSettings.SpVariableDecimalPlaces = sp.SpVariableDecimalPlaces;
                GlobalSettings.SpCursorLineWidth = sp.SpCursorLineWidth;
                GlobalSettings.SpCursorLineStyle = sp.SpCursorLineStyle;
                GlobalSettings.SpCursorValueDecimalPlaces = sp.SpCursorValueDecimalPlaces;
                GlobalSettings.SpCursorTimeDecimalPlaces = sp.SpCursorTimeDecimalPlaces;
                GlobalSettings.SpCursorLabelBold = sp.SpCursorLabelBold;

                TriggerSettings.Enabled = sp.SpTriggerEnabled;
                ExternalTriggerCondition c = TriggerSettings.Condition;
                c.VariableName = sp.SpTriggerVariable;
                c.ValueType = ExternalTriggerCondition.ParseValueType(sp.SpTriggerValueType);
                c.Compare = ExternalTriggerCondition.ParseCompareOp(sp.SpTriggerCompare);
                c.PollIntervalMs = sp.SpTriggerPollMs;
                c.UseIndex = sp.SpTriggerUseIndex;
                c.Index = sp.SpTriggerIndex;
                c.Value = sp.SpTriggerValue;

                Chart.Title = sp.SpChartTitle;
                // Clearing and re-adding rows rebuilds the slot list. For example, saved settings
                // with 6 rows give 6 slots, while 2 saved rows give 4 slots with empty rows 3 and
                // 4.
                Chart.Signals.Clear();
                // Every saved row comes back (at least ChannelSlots), so the next save keeps them all.
                for (int i = 0; i < Math.Max(ChannelSlots, sp.SpSignals.Count); i++)
                    AddSlot(i < sp.SpSignals.Count ? sp.SpSignals[i].ToSignal(i + 1) : new RtSpScopeSignal { ChannelIndex = i + 1 });
            }
            finally
            {
                _settingsReloadDepth--;
            }
        }

        /// <summary>
        /// Copies the whole SP section and saves the config on every call, so each property edit
        /// writes it once.
        /// </summary>
        private void SaveSpSettings()
        {
            if (_settingsReloadDepth > 0 || string.IsNullOrEmpty(_ipAddress) || _port <= 0) return;
            RtSpScopeSettings sp = RtScopeConfigService.Instance.GetOrCreateSettings(_ipAddress, _port).SpScope;
            sp.SpPeriodMs = GlobalSettings.SpPeriodMs;
            sp.SpSampleCount = GlobalSettings.SpSampleCount;
            sp.SpContinuousRun = GlobalSettings.SpContinuousRun;
            sp.SpContinueDelaySec = GlobalSettings.SpContinueDelaySec;
            sp.SpContinuousSaveEveryRun = GlobalSettings.SpContinuousSaveEveryRun;
            sp.SpXAxisMode = GlobalSettings.SpXAxisMode;
            sp.SpPreviewVisible = GlobalSettings.SpPreviewVisible;
            sp.SpPreviewAutoY = GlobalSettings.SpPreviewAutoY;
            sp.SpVariableDecimalPlaces = GlobalSettings.SpVariableDecimalPlaces;
            sp.SpCursorLineWidth = GlobalSettings.SpCursorLineWidth;
            sp.SpCursorLineStyle = GlobalSettings.SpCursorLineStyle;
            sp.SpCursorValueDecimalPlaces = GlobalSettings.SpCursorValueDecimalPlaces;
            sp.SpCursorTimeDecimalPlaces = GlobalSettings.SpCursorTimeDecimalPlaces;
            sp.SpCursorLabelBold = GlobalSettings.SpCursorLabelBold;

            ExternalTriggerCondition c = TriggerSettings.Condition;
            sp.SpTriggerEnabled = TriggerSettings.Enabled;
            sp.SpTriggerVariable = c.VariableName;
            sp.SpTriggerValueType = c.ValueType.ToString();
            sp.SpTriggerCompare = c.Compare.ToString();
            sp.SpTriggerPollMs = c.PollIntervalMs;
            sp.SpTriggerUseIndex = c.UseIndex;
            sp.SpTriggerIndex = c.Index;
            sp.SpTriggerValue = c.Value;

            sp.SpChartTitle = Chart.Title;
            // A fresh config per row is built from the current signals, so the stored list always
            // matches Chart.Signals in order and count.
            sp.SpSignals = Chart.Signals.Select(s => new RtSpScopeSignalConfig(s)).ToList();
            RtScopeConfigService.Instance.Save();
        }

        #endregion

        #region 측정 (IScopeMeasurementRunner)

        public string DisplayName => "RT-Scope(SP)";

        bool IScopeMeasurementRunner.IsBusy => _running;

        /// <summary>
        /// The interface check uses the configured sample count. RunAsync checks again with the
        /// count it is given.
        /// </summary>
        bool IScopeMeasurementRunner.CanStart(out string reason) => CanStart(GlobalSettings.SpSampleCount, out reason);

        /// <summary>
        /// Conditions are tried in order, and the first one that fails gives the reason.
        /// Coordinator availability is checked last, using the declaration this run would need.
        /// </summary>
        private bool CanStart(int sampleCount, out string reason)
        {
            var signals = ActiveSignals();
            if (!IsConnected) reason = DisplayName + ": 통신 미연결";
            else if (_running) reason = DisplayName + ": 이미 수집 중";
            else if (signals.Count == 0) reason = DisplayName + ": 수집할 SP 변수가 없습니다";
            else if (sampleCount <= 0) reason = DisplayName + ": 샘플 수가 0 이하입니다";
            else if (TriggerSettings.Enabled && string.IsNullOrWhiteSpace(TriggerSettings.Condition.VariableName))
                reason = DisplayName + ": Trigger 변수명이 비어 있습니다";
            else if (!RtBufferCoordinator.Instance.CanStart(RtBufferOwner.SP, BuildDecl(signals.Count, RingColumns(sampleCount, GlobalSettings.SpPeriodMs)), out string busy))
                reason = DisplayName + ": " + busy;
            else reason = null;
            return reason == null;
        }

        /// <summary>durationSec 을 SP 주기로 나눈 샘플 수로 한 번 수집한다(0 이하면 설정된 샘플 수).</summary>
        Task<bool> IScopeMeasurementRunner.RunOnceAsync(double durationSec, Action onStarted, CancellationToken ct)
        {
            // With a duration, the count is rounded from duration over period. For example, 0.1 s
            // at 0.05 ms gives 100 / 0.05 = 2000 samples. A duration of 0 or less falls back to
            // SpSampleCount.
            int samples = durationSec > 0 ? (int)Math.Round(durationSec * 1000.0 / GlobalSettings.SpPeriodMs) : GlobalSettings.SpSampleCount;
            return RunAsync(samples, false, onStarted, ct, showErrors: false);
        }

        void IScopeMeasurementRunner.RequestStop() => StopRun();

        private void StopRun()
        {
            // Only cancels. Releasing the buffer, the DB lock and the toolbar happens in
            // RunAsync's finally.
            if (_running) _runCts.Cancel();
        }

        /// <summary>
        /// A row must be both in use and switched on to be collected. The same list order sets the
        /// buffer rows.
        /// </summary>
        private List<RtSpScopeSignal> ActiveSignals() => Chart.Signals.Where(s => s.IsUsed && s.IsActive).ToList();

        /// <summary>0행은 TIME, 1행부터 신호. 예: 신호 2개, 링 3000열 → "SPDCBUF(3)(3000)".</summary>
        private static string BuildDecl(int signalCount, int columns) => $"{BufferName}({signalCount + 1})({columns})";

        /// <summary>
        /// 링 열 수: 버스트에 Stop 여유의 두 배를 더한다. 여유 동안(대기가 여유를 넘겨도) 들어오는
        /// 샘플이 버스트 앞부분을 덮어쓰지 않는다. 예: 0.05ms, 2000샘플 → 2000 + 2000 = 4000열.
        /// </summary>
        private static int RingColumns(int sampleCount, double periodMs) => sampleCount + (int)Math.Ceiling(2 * StopMarginMs / periodMs);

        /// <summary>
        /// async void, so all failures are reported through status and dialogs inside RunAsync
        /// rather than thrown.
        /// </summary>
        private async void BtnSpStart_Click(object sender, RoutedEventArgs e)
            => await RunAsync(GlobalSettings.SpSampleCount, GlobalSettings.SpContinuousRun, null, CancellationToken.None, showErrors: true);

        private void BtnSpStop_Click(object sender, RoutedEventArgs e) => StopRun();

        /// <summary>
        /// 수집 1회, 또는 연속이면 Stop 까지 반복한다. 연속 중 Stop 으로 끊긴 회차는 버리고, 회차마다 저장하지
        /// 않는 설정이면 마지막 완료 회차만 끝에 저장한다. 수집을 하나라도 마쳤으면 true.
        /// </summary>
        private async Task<bool> RunAsync(int sampleCount, bool continuous, Action onStarted, CancellationToken ct, bool showErrors)
        {
            // The signal rows are fixed for the whole run, so changing rows during a continuous
            // run does not change what is collected.
            var signals = ActiveSignals();
            // Fixed for the whole run: a period changed during a Continue run does not resize the declared ring.
            double periodMs = GlobalSettings.SpPeriodMs;
            // For example, 0.03 ms adds ceil(100 / 0.03) = 3334 columns to the burst.
            int columns = RingColumns(sampleCount, periodMs);
            string error = null;
            // Evaluated left to right. A failed check skips the declaration, and a failed
            // declaration skips the reservation. error holds whichever message stopped it.
            if (!CanStart(sampleCount, out error)
                || !RtBufferCoordinator.Instance.EnsureDeclared(RtBufferOwner.SP, BuildDecl(signals.Count, columns), false, out error)
                || !RtBufferCoordinator.Instance.TryBeginCollection(RtBufferOwner.SP, out error))
            {
                SetStatus(error.Replace("\n", " "));
                if (showErrors) MessageBox.Show(error, DisplayName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Set only after every check passed, so a refused start leaves nothing to release.
            _running = true;
            _runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Without a database SaveSpRecord keeps nothing, so one is created first, as the MPU view does.
            if (!RtScopeRecordDbService.Instance.IsDatabaseSelected)
            {
                try
                {
                    RtScopeRecordDbService.SelectAutoCreatedDatabase();
                }
                catch (Exception ex)
                {
                    SetStatus("DB 자동 생성 실패(측정은 계속 진행됩니다): " + ex.Message);
                    if (showErrors) MessageBox.Show("DB 자동 생성 실패(측정은 계속 진행됩니다):\n" + ex.Message, DisplayName, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            // Blocks database switching for the whole run, so committed records go to the database
            // that was selected at the start. It is released in finally.
            RtScopeRecordDbService.Instance.LockDatabaseSwitch();
            UpdateToolbar();
            RtSpMeasurementRecord pending = null;
            bool collected = false;
            try
            {
                while (true)
                {
                    // onStarted is passed only to the first round, so the caller is told once.
                    var record = await CollectOnceAsync(signals, sampleCount, columns, periodMs, onStarted, _runCts.Token);
                    onStarted = null;
                    if (record == null) break;
                    collected = true;
                    // Single runs commit every record, even an early-stopped one. Continuous runs
                    // that save every round commit complete rounds. Otherwise only the newest
                    // complete round is kept as pending. Early-stopped rounds in continuous mode
                    // are dropped.
                    if (!continuous || (GlobalSettings.SpContinuousSaveEveryRun && !record.IsEarlyStopped)) CommitRecord(record);
                    else if (!record.IsEarlyStopped) pending = record;
                    if (!continuous || _runCts.IsCancellationRequested) break;
                    // Cancellation during the pause throws OperationCanceledException and ends the
                    // loop through the empty catch.
                    await Task.Delay(TimeSpan.FromSeconds(GlobalSettings.SpContinueDelaySec), _runCts.Token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // The newest complete round is committed even when Stop arrives during the pause.
                if (pending != null) CommitRecord(pending);
                RtScopeRecordDbService.Instance.UnlockDatabaseSwitch();
                RtBufferCoordinator.Instance.EndCollection(RtBufferOwner.SP);
                // Read before the source is disposed, so the final status can tell a stop from a
                // normal end.
                bool stopped = _runCts.IsCancellationRequested;
                _runCts.Dispose();
                _runCts = null;
                _running = false;
                UpdateToolbar();
                // With no record and no stop, the failure status set by CollectOnceAsync stays
                // visible.
                if (collected || stopped) SetStatus(stopped ? "정지" : "Idle");
            }
            return collected;
        }

        /// <summary>버퍼를 비우고, Trigger 가 켜져 있으면 조건을 기다린 뒤, sampleCount 개를 수집해 레코드로 만든다. 실패·취소면 null.</summary>
        private async Task<RtSpMeasurementRecord> CollectOnceAsync(List<RtSpScopeSignal> signals, int sampleCount, int columns, double periodMs, Action onStarted, CancellationToken ct)
        {
            // Held locally: a disconnect during the burst clears _acsManager, and the reads below
            // then fail on the disconnected manager instead of throwing.
            AcsManager acs = _acsManager;
            // Row 0 is TIME, so two signals give rows 0..2.
            int rows = signals.Count + 1;
            if (!acs.FillArray(0.0, BufferName, 0, rows - 1, 0, columns - 1))
            {
                SetStatus("SP 버퍼 초기화(FILL) 실패: " + acs.GetLastErrorString());
                // A fill failure makes the coordinator forget the declaration, so the next run
                // declares SPDCBUF again.
                RtBufferCoordinator.Instance.ForgetDeclaration(RtBufferOwner.SP);
                return null;
            }

            if (TriggerSettings.Enabled)
            {
                // Armed first (the first read is the edge baseline), then the step's action runs,
                // so an action that raises the trigger is not waited for.
                var wait = ExternalTriggerPoller.WaitAsync(acs, TriggerSettings.Condition.Clone(),
                    new Progress<string>(SetStatus), ct, "Trigger Armed (SP)");
                onStarted?.Invoke();
                onStarted = null;
                var result = await wait;
                // Any outcome other than Fired, including cancellation, ends the run without a
                // record.
                if (result.Outcome != ExternalTriggerOutcome.Fired)
                {
                    if (result.Message != null) SetStatus(result.Message);
                    return null;
                }
            }

            // The RT TIME read just before and after the start brackets the first sample, so SP
            // records can be lined up with an RT-Scope(MPU) session running at the same time.
            string sessionId = RtBufferCoordinator.Instance.CurrentRtSessionId;
            // NaN marks a failed TIME read. It is also the t0 that SelectBurstColumns receives.
            double t0Before = acs.ReadRealScalar("TIME", out double before) ? before : double.NaN;
            // Yields, for example, "TIME\rX\rY", which fills rows 0, 1 and 2 in that order.
            string variables = "TIME\r" + string.Join("\r", signals.Select(s => s.SpVariableName));
            // Collection is sized to the whole ring (columns), not just sampleCount, so it keeps
            // running through the stop margin.
            if (!acs.StartDataCollectionCyclic(BufferName, columns, periodMs, variables))
            {
                SetStatus("SP 수집 시작 실패: " + acs.GetLastErrorString());
                return null;
            }
            double t0After = acs.ReadRealScalar("TIME", out double after) ? after : double.NaN;
            onStarted?.Invoke();
            SetStatus("Collecting");

            // The burst lasts sampleCount periods; a short margin lets the last sample land.
            try { await Task.Delay(TimeSpan.FromMilliseconds(sampleCount * periodMs + StopMarginMs), ct); }
            catch (OperationCanceledException) { }
            // Its result is not checked. The matrix read that follows decides whether the round
            // produces a record.
            acs.StopDataCollection(BufferName);
            if (!acs.ReadVariableAsMatrix(BufferName, 0, rows - 1, 0, columns - 1, out double[,] buffer))
            {
                SetStatus("SP 버퍼 읽기 실패: " + acs.GetLastErrorString());
                return null;
            }

            // Row 0 holds TIME. The record keeps the first sampleCount samples at or after t0; an
            // early-stopped record ends in zeros.
            var order = RtSpMeasurementRecord.SelectBurstColumns(buffer, sampleCount, t0Before);
            // A record is marked early-stopped when fewer than sampleCount columns were selected.
            // SpIndex comes from the first active signal.
            var record = new RtSpMeasurementRecord
            {
                TotalSamples = sampleCount,
                PeriodMs = periodMs,
                SpIndex = signals[0].SpIndex,
                IsEarlyStopped = order.Count < sampleCount,
                SessionId = sessionId,
                T0TimeBefore = t0Before,
                T0TimeAfter = t0After,
            };
            // The default note is the record's own timestamp, such as "03/14 09:26:53".
            record.Note = record.RecordedAt.ToString("MM/dd HH:mm:ss");
            for (int i = 0; i < signals.Count; i++)
            {
                var data = new double[sampleCount];
                // Signal i is in buffer row i + 1 because row 0 is TIME. Positions past
                // order.Count keep their zeros.
                for (int k = 0; k < order.Count; k++) data[k] = buffer[i + 1, order[k]];
                record.SignalData.Add(data);
                record.SignalKeys.Add(signals[i].VariableKey);
                record.SignalAxes.Add(signals[i].Axis);
                record.SignalColors.Add(signals[i].ColorHex);
                record.SignalLineWidths.Add(signals[i].LineWidth);
                record.SignalYAxes.Add(signals[i].YAxis);
                record.SignalScales.Add(signals[i].Scale);
                record.SignalOffsets.Add(signals[i].Offset);
            }
            return record;
        }

        /// <summary>
        /// Adding the record subscribes it, hiding the others replots once per change, and setting
        /// CurrentItem raises CurrentItemChanged, which selects and plots it.
        /// </summary>
        private void CommitRecord(RtSpMeasurementRecord record)
        {
            // A database failure only warns; the record is still listed and shown.
            try
            {
                // SaveSpRecord receives the IP and port along with the record.
                RtScopeRecordDbService.Instance.SaveSpRecord(record, _ipAddress, _port);
            }
            catch (Exception ex)
            {
                MessageBox.Show("레코드 DB 저장 실패:\n" + ex.Message, DisplayName, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            SpRecords.Add(record);
            // Only the new record stays shown, as in the MPU view.
            foreach (var r in SpRecords)
                if (r != record) r.IsVisible = false;
            SpRecordsGrid.CurrentItem = record;
            PlotRecords();
        }

        #endregion

        #region 화면

        private void UpdateToolbar()
        {
            // Start needs a connection, no run in progress and no external control. Stop is
            // enabled exactly while a run is in progress.
            BtnSpStart.IsEnabled = IsConnected && !_running && !_externalControlActive;
            BtnSpStop.IsEnabled = _running;
            // Checkability depends on the connection state, so it is refreshed along with the
            // buttons.
            UpdateSpRecordCheckability();
        }

        private void SetStatus(string text) => TxtSpStatus.Text = text;

        /// <summary>
        /// 보이는(Show) 레코드를 모두 그린다. 보여 줄 레코드(ShownRecord)만 색·굵기·범례를 갖고 나머지는 흐리게,
        /// 값은 스케일/오프셋을 적용한 값. X축은 설정에 따라 시간(s) 또는 샘플 번호. 커서 A/B 와 Preview 도 다시 만든다.
        /// </summary>
        private void PlotRecords()
        {
            RtSpMeasurementRecord shown = ShownRecord();
            // The transform is loaded only when the shown record changes identity, so replots
            // after a Scale edit do not overwrite the edit with the record's values.
            if (!ReferenceEquals(shown, _shownRecord))
            {
                _shownRecord = shown;
                LoadRecordTransformIntoSignals(shown);
            }
            bool byIndex = GlobalSettings.SpXAxisMode == "Index";
            ScottPlot.Plot plot = SpPlot.Plot;
            // Clear removes every plottable, including the cursor lines, which are rebuilt below.
            plot.Clear();
            // Dimmed records first, so the shown one is drawn above them.
            foreach (var record in SpRecords.Where(r => r.IsVisible && r != shown))
                AddRecordSignals(plot, record, byIndex, false);
            if (shown != null)
            {
                AddRecordSignals(plot, shown, byIndex, true);
                plot.XLabel(byIndex ? "Sample" : "Time (s)");
                plot.ShowLegend();
            }
            plot.Title(Chart.Title);
            ScopeVisuals.ClearUnusedRightAxis(plot);
            // Autoscaling happens before the cursors and Preview, which read the resulting limits.
            plot.Axes.AutoScale();
            // Clear dropped the cursor lines; they come back over the shown record.
            _cursor.Discard();
            if (shown != null)
            {
                _cursor.Create(SpPlot, Chart.R1, Chart.R2, GlobalSettings.SpCursorLineWidth,
                    ScopeVisuals.ToLinePattern(GlobalSettings.SpCursorLineStyle), GlobalSettings.SpCursorLabelBold);
                UpdateCursorLabels();
            }
            UpdateSpCursorValues();
            // The Preview span lines take the main plot's limits just set by AutoScale.
            PlotPreview(shown, byIndex);
            SpPlot.Refresh();
        }

        /// <summary>그리드에서 고른 레코드가 보이면 그것, 아니면 가장 최근의 보이는 레코드(없으면 null).</summary>
        private RtSpMeasurementRecord ShownRecord()
            => _selectedRecord != null && _selectedRecord.IsVisible && SpRecords.Contains(_selectedRecord)
                ? _selectedRecord
                : SpRecords.Where(r => r.IsVisible).OrderByDescending(r => r.RecordedAt).FirstOrDefault();

        /// <summary>레코드의 신호를 그린다(꺼진 신호 제외).</summary>
        private void AddRecordSignals(ScottPlot.Plot plot, RtSpMeasurementRecord record, bool byIndex, bool highlighted)
        {
            for (int i = 0; i < record.SignalData.Count; i++)
            {
                string name = SignalName(record, i);
                if (IsSignalOff(name)) continue;
                // The sample spacing is 1 in Index mode, otherwise the period in seconds. For
                // example, 0.05 ms gives 0.00005 s between points.
                var sig = plot.Add.Signal(record.GetDisplaySignalData(i), byIndex ? 1.0 : record.PeriodMs / 1000.0);
                // Only signals with a right-axis setting move off the left axis. A missing entry
                // means left.
                if (i < record.SignalYAxes.Count && AnalysisAxis.IsRight(record.SignalYAxes[i])) sig.Axes.YAxis = plot.Axes.Right;
                if (!highlighted)
                {
                    sig.LegendText = "";
                    sig.Color = ScopeVisuals.DimmedSignal;
                    sig.LineWidth = ScopeVisuals.DimmedLineWidth;
                    continue;
                }
                sig.LegendText = name;
                if (i < record.SignalColors.Count) ScopeVisuals.ApplySignalColor(sig, record.SignalColors[i]);
                if (i < record.SignalLineWidths.Count) sig.LineWidth = record.SignalLineWidths[i];
            }
        }

        /// <summary>On 을 끈 신호 행과 이름이 같은 신호는 그리지 않는다.</summary>
        private bool IsSignalOff(string name) => Chart.Signals.Any(s => !s.IsActive && s.SpVariableName == name);

        /// <summary>레코드에서 이름(axes[N].key)이 같은 신호의 번호, 없으면 -1.</summary>
        private static int IndexOfSignal(RtSpMeasurementRecord record, string name)
            => Enumerable.Range(0, record.SignalData.Count).FirstOrDefault(i => SignalName(record, i) == name, -1);

        #region 커서 A/B

        private void SpPlot_MouseMove(object sender, MouseEventArgs e)
        {
            Point position = e.GetPosition(SpPlot);
            // When no drag is active, only the hover cursor shape changes.
            if (!_cursor.TryDrag(SpPlot, position, out _))
            {
                _cursor.UpdateHoverCursor(SpPlot, position);
                return;
            }
            // The new positions are kept in the view model, so the next PlotRecords recreates the
            // cursors in the same place.
            Chart.R1 = _cursor.PositionA;
            Chart.R2 = _cursor.PositionB;
            UpdateCursorLabels();
            UpdateSpCursorValues();
            SpPlot.Refresh();
        }

        private void UpdateCursorLabels() => _cursor.SetLabels(Chart.R1, Chart.R2, "F" + GlobalSettings.SpCursorTimeDecimalPlaces);

        /// <summary>신호 행마다 보여 주는 레코드의 같은 이름 신호에서 커서 A/B 값과 최대·최소(표시값)를 읽는다. 없으면 0.</summary>
        private void UpdateSpCursorValues()
        {
            RtSpMeasurementRecord record = _shownRecord;
            foreach (var sig in Chart.Signals)
            {
                // A missing record or signal data leaves the row with zeros.
                double[] data = record == null ? null : record.GetDisplaySignalData(IndexOfSignal(record, sig.SpVariableName));
                if (data == null || data.Length == 0)
                {
                    sig.CursorA = sig.CursorB = sig.MaxValue = sig.MinValue = 0;
                    continue;
                }
                // The step must match the X units the plot uses, or the cursor positions would
                // land on the wrong samples.
                double step = GlobalSettings.SpXAxisMode == "Index" ? 1.0 : record.PeriodMs / 1000.0;
                sig.CursorA = data[SampleAt(data, step, Chart.R1)];
                sig.CursorB = data[SampleAt(data, step, Chart.R2)];
                // Max and min cover the whole record after Scale/Offset, not just the visible
                // span.
                sig.MaxValue = data.Max();
                sig.MinValue = data.Min();
            }
        }

        /// <summary>x 에 가장 가까운 샘플 번호, 양 끝으로 잘린다. 예: 0.0126s, 간격 0.001s → 13.</summary>
        private static int SampleAt(double[] data, double step, double x)
            => Math.Max(0, Math.Min(data.Length - 1, (int)Math.Round(x / step)));

        #endregion

        #region Preview

        /// <summary>Preview 에 보여 주는 레코드 전체를 그리고, SP 차트에 보이는 구간에 두 선을 놓는다.</summary>
        private void PlotPreview(RtSpMeasurementRecord shown, bool byIndex)
        {
            ScottPlot.Plot preview = SpPreviewPlot.Plot;
            preview.Clear();
            // The old span lines are discarded even when Preview is hidden, so no stale lines
            // remain.
            _previewSpan.Discard();
            if (shown != null && GlobalSettings.SpPreviewVisible)
            {
                AddRecordSignals(preview, shown, byIndex, true);
                ScopeVisuals.ClearUnusedRightAxis(preview);
                preview.Axes.AutoScale();
                // The span starts at the main plot's current X limits, so the two lines show what
                // the SP chart displays.
                ScottPlot.AxisLimits limits = SpPlot.Plot.Axes.GetLimits();
                _previewSpan.Create(SpPreviewPlot, limits.Left, limits.Right, 1, ScottPlot.LinePattern.Solid, false);
            }
            SpPreviewPlot.Refresh();
        }

        /// <summary>Preview 의 선을 끌면 SP 차트의 X 범위가 두 선 사이가 된다. SpPreviewAutoY 면 Y 도 그 구간의 값 범위로.</summary>
        private void SpPreviewPlot_MouseMove(object sender, MouseEventArgs e)
        {
            Point position = e.GetPosition(SpPreviewPlot);
            if (!_previewSpan.TryDrag(SpPreviewPlot, position, out _))
            {
                _previewSpan.UpdateHoverCursor(SpPreviewPlot, position);
                return;
            }
            // The lines may be dragged past each other, so left and right are ordered here.
            double left = Math.Min(_previewSpan.PositionA, _previewSpan.PositionB);
            double right = Math.Max(_previewSpan.PositionA, _previewSpan.PositionB);
            // Equal positions give no span, so the main chart keeps its X limits.
            if (right > left)
            {
                SpPlot.Plot.Axes.SetLimitsX(left, right);
                if (GlobalSettings.SpPreviewAutoY && _shownRecord != null)
                {
                    // Each Y axis is fitted separately to the signals drawn on it.
                    FitYToSpan(_shownRecord, left, right, false);
                    FitYToSpan(_shownRecord, left, right, true);
                }
                SpPlot.Refresh();
            }
            SpPreviewPlot.Refresh();
        }

        /// <summary>왼쪽(또는 오른쪽) Y축을 그 축의 그려진 신호가 [left, right] 구간에서 갖는 값 범위에 맞춘다.</summary>
        private void FitYToSpan(RtSpMeasurementRecord record, double left, double right, bool rightAxis)
        {
            double step = GlobalSettings.SpXAxisMode == "Index" ? 1.0 : record.PeriodMs / 1000.0;
            // These sentinels stay unchanged when no sample falls in the span, and the max > min
            // test below then skips the axis.
            double min = double.MaxValue, max = double.MinValue;
            for (int i = 0; i < record.SignalData.Count; i++)
            {
                bool onRight = i < record.SignalYAxes.Count && AnalysisAxis.IsRight(record.SignalYAxes[i]);
                string name = SignalName(record, i);
                if (onRight != rightAxis || IsSignalOff(name)) continue;
                double[] data = record.GetDisplaySignalData(i);
                // Covers samples whose X lies in [left, right]. For example, step 0.001, left
                // 0.0123 and right 0.0155 give k = 13, 14 and 15.
                for (int k = Math.Max(0, (int)Math.Ceiling(left / step)); k < data.Length && k * step <= right; k++)
                {
                    min = Math.Min(min, data[k]);
                    max = Math.Max(max, data[k]);
                }
            }
            // A flat or empty span keeps the axis as it is.
            if (max > min) SpPlot.Plot.Axes.SetLimitsY(min, max, rightAxis ? SpPlot.Plot.Axes.Right : SpPlot.Plot.Axes.Left);
        }

        #endregion

        /// <summary>
        /// Changing the setting triggers the replot through the GlobalSettings handler.
        /// </summary>
        private void BtnSpXAxisToggle_Click(object sender, RoutedEventArgs e)
            => GlobalSettings.SpXAxisMode = GlobalSettings.SpXAxisMode == "Index" ? "Time" : "Index";

        private void BtnSpTriggerOption_Click(object sender, RoutedEventArgs e)
        {
            // Only one options window exists at a time, and pressing the button again brings it
            // forward.
            if (_triggerOptionWindow != null)
            {
                _triggerOptionWindow.Activate();
                return;
            }
            _triggerOptionWindow = new RtSpTriggerOptionWindow(TriggerSettings) { Owner = Window.GetWindow(this) };
            // Releasing the reference on close lets the next click open a fresh window.
            _triggerOptionWindow.Closed += (s, args) => _triggerOptionWindow = null;
            _triggerOptionWindow.Show();
        }

        private void BtnSpCsvExport_Click(object sender, RoutedEventArgs e)
        {
            if (SpRecords.Count == 0)
            {
                MessageBox.Show("내보낼 SP 레코드가 없습니다.", DisplayName, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Modal, and it receives the whole record list.
            new RtSpScopeCsvExportDialog(SpRecords) { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        #endregion

        /// <summary>신호 i 의 SP 변수 이름(axes[N].key). 축 목록이 짧으면 축 0.</summary>
        private static string SignalName(RtSpMeasurementRecord record, int i)
            => RtSpVariableCatalog.BuildSpVariableName(i < record.SignalAxes.Count ? record.SignalAxes[i] : 0,
                i < record.SignalKeys.Count ? record.SignalKeys[i] : "");

        /// <summary>
        /// CSV 내보내기 표: Index, TIME(ms, 샘플 번호 × 주기), 신호마다 스케일/오프셋을 적용한 값 한 열.
        /// </summary>
        public static DataTable BuildSpDataTableForExport(RtSpMeasurementRecord record)
        {
            var dt = new DataTable();
            dt.Columns.Add("Index", typeof(int));
            dt.Columns.Add("TIME", typeof(double));
            var names = Enumerable.Range(0, record.SignalData.Count).Select(i => SignalName(record, i)).ToList();
            // Signal names go through DedupeColumnNames with Index and TIME reserved, because
            // DataTable column names must be unique.
            var columns = RtScopeDataTableHelper.DedupeColumnNames(names, new[] { "Index", "TIME" });
            foreach (var name in columns) dt.Columns.Add(name, typeof(double));

            var data = Enumerable.Range(0, record.SignalData.Count).Select(record.GetDisplaySignalData).ToList();
            // Rows run to the longest signal. Shorter signals get DBNull in the rows they lack.
            int total = data.Count == 0 ? 0 : data.Max(d => d?.Length ?? 0);
            dt.BeginLoadData();
            for (int idx = 0; idx < total; idx++)
            {
                var row = dt.NewRow();
                row[0] = idx;
                // TIME is the sample index times the period in ms, so sample 3 at 0.05 ms is 0.15.
                row[1] = idx * record.PeriodMs;
                for (int c = 0; c < data.Count; c++)
                    row[c + 2] = data[c] != null && idx < data[c].Length ? data[c][idx] : (object)DBNull.Value;
                dt.Rows.Add(row);
            }
            dt.EndLoadData();
            return dt;
        }
    }
}
