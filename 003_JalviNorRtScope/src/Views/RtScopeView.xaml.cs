/*
 * RtScopeView is the code-behind of a WPF control for real-time scope measurement. It holds the
 * view's bindable state: chart and record collections, cursor and display toggles, and the fields
 * used by data collection, triggering and record browsing. Global and trigger settings are
 * persisted per IP address and port through RtScopeConfigService whenever one of their properties
 * changes. Saving is skipped while RunWithoutSavingSettings is running, which lets settings be
 * reloaded or forced without writing them back. The toolbar's enabled state, tooltips and selected
 * tab are recomputed from the connection state, external sequence control and
 * RtBufferCoordinator's start check whenever any of these change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Threading;
using System.Threading.Tasks;
using System.Data;
using System.IO;
using Microsoft.Win32;
using DevExpress.Xpf.Grid;
using System.Windows.Data;
using JalviNor.Controller;
using JalviNor.RtScope.Models;
using JalviNor.RtScope.Services;
using JalviNor.RtScope.ViewModels;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Threading;
using ScottPlot;
using ScottPlot.WPF;
using ScottPlot.TickGenerators;
using ScottPlot.AxisRules;
using ScottPlot.DataGenerators;
using ScottPlot.Plottables;

namespace JalviNor.RtScope.Views
{
    /// <summary>
    /// RT Scope (실시간 스코프) 화면. RT 서브시스템이 자체 ACSPL+ DC 프로그램으로
    /// 수집하는 실시간 측정 전용.
    /// </summary>
    public partial class RtScopeView : UserControl, INotifyPropertyChanged
        , JalviNor.RtScope.Services.IScopeMeasurementRunner
    {
        private bool _periodVerified;
        private int _durationMs;
        private AcsManager _acsManager;
        /// <summary>
        /// Counts nested RunWithoutSavingSettings calls. A counter is used so that an inner call
        /// finishing does not turn saving back on while an outer call is still running.
        /// </summary>
        private int _settingsReloadDepth;

        /// <summary>
        /// Both settings-change handlers check this before saving, so property changes made during
        /// a reload or a forced mode switch are never written back to the config.
        /// </summary>
        private bool IsSettingsReloading => _settingsReloadDepth > 0;
        /// <summary>
        /// Runs the action with saving suppressed. The decrement sits in finally, so an exception
        /// thrown by the action cannot leave saving switched off for good.
        /// </summary>
        private void RunWithoutSavingSettings(Action action)
        {
            _settingsReloadDepth++;
            try { action(); }
            finally { _settingsReloadDepth--; }
        }

        /// <summary>
        /// Readonly, so the PropertyChanged subscription made in the constructor stays attached to
        /// the same instance for the control's whole lifetime.
        /// </summary>
        private readonly RtScopeTriggerSettings _triggerSettings = new RtScopeTriggerSettings();
        public RtScopeTriggerSettings TriggerSettings => _triggerSettings;

        public RtScopeGlobalSettings GlobalSettings { get; } = new RtScopeGlobalSettings();

        private bool _isCursorOn;
        /// <summary>
        /// The setter has no equality check. Every assignment raises PropertyChanged and redraws
        /// both the live charts and the record charts, even when the value is unchanged.
        /// </summary>
        public bool IsCursorOn
        {
            get => _isCursorOn;
            set
            {
                _isCursorOn = value;
                OnPropertyChanged(nameof(IsCursorOn));
                PlotAllRecords(false);
                PlotRecordChart(false);
            }
        }

        private bool _isCursorTimeSyncOn;
        /// <summary>
        /// Turning this on also forces IsCursorOn on. Turning it off leaves IsCursorOn as it is.
        /// </summary>
        public bool IsCursorTimeSyncOn
        {
            get => _isCursorTimeSyncOn;
            set
            {
                if (_isCursorTimeSyncOn == value) return;
                _isCursorTimeSyncOn = value;
                OnPropertyChanged(nameof(IsCursorTimeSyncOn));
                // 시간 커서는 커서 모드 위에서만 동작 — 켜면 Cursor A/B도 자동으로 켠다.
                if (value && !IsCursorOn) IsCursorOn = true;
            }
        }

        private bool _isTimeCompensationOn = true;
        /// <summary>
        /// Defaults to on. Each real change rebuilds the data view, so the tabular values follow
        /// the new compensation setting.
        /// </summary>
        public bool IsTimeCompensationOn
        {
            get => _isTimeCompensationOn;
            set
            {
                if (_isTimeCompensationOn == value) return;
                _isTimeCompensationOn = value;
                OnPropertyChanged(nameof(IsTimeCompensationOn));
                RebuildDataView();
            }
        }

        private bool _isHoverCrossLineOn;
        /// <summary>
        /// Turning this off hides every hover cross line at once. Turning it on shows nothing until
        /// the lines are next drawn.
        /// </summary>
        public bool IsHoverCrossLineOn
        {
            get => _isHoverCrossLineOn;
            set
            {
                if (_isHoverCrossLineOn == value) return;
                _isHoverCrossLineOn = value;
                OnPropertyChanged(nameof(IsHoverCrossLineOn));
                if (!value) HideAllHoverCrossLines();
            }
        }

        #region Charts / signals

        /// <summary>
        /// The number of entries here drives LayoutCount and ChartNumbers, and both report at least
        /// 1 even while the collection is empty.
        /// </summary>
        public ObservableCollection<RtScopeViewModel> ChartViewModels { get; } = new ObservableCollection<RtScopeViewModel>();
        public ObservableCollection<RtMeasurementRecord> MeasurementRecords { get; } = new ObservableCollection<RtMeasurementRecord>();
        public ObservableCollection<SignalVisibilityItem> SignalVisibilityItems { get; } = new ObservableCollection<SignalVisibilityItem>();
        public ObservableCollection<RtScopeSignal> AllSignals { get; } = new ObservableCollection<RtScopeSignal>();
        public ObservableCollection<RtMeasurementRecord> PrimaryRecordCandidates { get; } = new ObservableCollection<RtMeasurementRecord>();
        public ObservableCollection<RtScopeViewModel> RecordChartViewModels { get; } = new ObservableCollection<RtScopeViewModel>();
        public ObservableCollection<RtScopeSignal> RecordAllSignals { get; } = new ObservableCollection<RtScopeSignal>();

        /// <summary>레이아웃 콤보박스용 차트 번호 1..6 (XAML에서 참조).</summary>
        public IEnumerable<int> ChartNumbers => System.Linq.Enumerable.Range(1, Math.Max(1, ChartViewModels.Count));
        /// <summary>
        /// Gives the layout choices 1 through MaxCharts, which is 1 to 6.
        /// </summary>
        public IEnumerable<int> LayoutCounts => System.Linq.Enumerable.Range(1, MaxCharts);

        /// <summary>
        /// Reads as at least 1. The setter ignores values below 1 and values equal to the current
        /// chart count, so SetLayout only runs when the layout really changes.
        /// </summary>
        public int LayoutCount
        {
            get => Math.Max(1, ChartViewModels.Count);
            set
            {
                if (value >= 1 && value != ChartViewModels.Count) SetLayout(value);
            }
        }

        /// <summary>차트 N에 신호를 추가하는 대상 차트 번호 (Signal Settings 다이얼로그 바인딩).</summary>
        private int _addSignalTargetChart = 1;
        /// <summary>
        /// Raises PropertyChanged on every assignment, even when the number is unchanged.
        /// </summary>
        public int AddSignalTargetChart
        {
            get => _addSignalTargetChart;
            set { _addSignalTargetChart = value; OnPropertyChanged(nameof(AddSignalTargetChart)); }
        }

        private RtScopeViewModel _selectedChart;
        /// <summary>
        /// Also raises a change for ActiveReadoutChart, because that property returns SelectedChart
        /// whenever the record tab is not selected.
        /// </summary>
        public RtScopeViewModel SelectedChart
        {
            get => _selectedChart;
            set
            {
                _selectedChart = value;
                OnPropertyChanged(nameof(SelectedChart));
                OnPropertyChanged(nameof(ActiveReadoutChart));
            }
        }

        /// <summary>
        /// On the record tab (index 1) this returns the first record chart that has a plot control.
        /// If none has one, it returns the first record chart, or null when there are no record
        /// charts. On any other tab it returns SelectedChart.
        /// </summary>
        public RtScopeViewModel ActiveReadoutChart
        {
            get
            {
                if (SignalTabControl != null && SignalTabControl.SelectedIndex == RtRecordTabIndex)
                    return RecordChartViewModels.FirstOrDefault(vm => vm.PlotControl != null) ?? RecordChartViewModels.FirstOrDefault();
                return SelectedChart;
            }
        }

        public string IpAddress { get; set; }

        public int Port { get; set; }

        public event EventHandler RecordGroupRenamed;

        #endregion

        #region Engine / config

        /// <summary>
        /// The engine values start from the base constants: a 1.0 ms DC period, a chunk size of 800
        /// and at most 300 polled samples.
        /// </summary>
        private double _dcPeriodMs = DC_PERIOD_MS_BASE;
        private int _chunkSize = CHUNK_SIZE_BASE;
        private int _pollSamplesMax = POLL_SAMPLES_MAX_BASE;
        private double _actualPeriodMs = 1;
        private string _currentTheme = "Light";

        private Thread _collectThread;
        private ManualResetEventSlim _collectStopSignal;
        private DispatcherTimer _uiRefreshTimer;
        private bool _collectSessionActive;
        /// <summary>
        /// Declared volatile so that a write made on one thread is seen by reads on another without
        /// locking. The same applies to the other volatile counters and flags below.
        /// </summary>
        private volatile bool _collectCompleted;
        private int _nVars;
        private int _tail;
        private double _initialTimeTick;
        private double _lastTimeTick;
        private int _plotTickCount;
        private int _lastPlottedCount;
        private volatile int _targetSamples;
        private volatile int _totalAccumulated;
        private volatile int _dcDiscontinuityCount;
        private int _lastRecordGapCount;
        private string _finalizingSessionId;
        private bool _stopRequestedByUser;
        private bool _continuousActive;
        private int _continuousSweepCount;

        /// <summary>
        /// Volatile for the same cross-thread visibility reason as the collection counters above.
        /// </summary>
        private volatile bool _triggerArmed;
        private double? _triggerPrevVal;
        private int _triggerDcRow;
        private CancellationTokenSource _extPollCts;
        private volatile bool _extFired;
        private string _extStatusText;
        private bool _extTriggerSweepActive;
        private bool _extPollPending;
        private double _extFireTimeTick = double.NaN;
        private int _postTriggerTargetSamples;
        private int _pretrigCapacity;
        private bool _pretrigHoldActive;
        /// <summary>
        /// Readonly, so the pretrigger buffer object is never replaced; only its contents change.
        /// </summary>
        private readonly PretriggerBuffer _pretrigBuffer = new PretriggerBuffer();

        private List<(int, int, int)> _sigMap;
        private double[][] _accBuf;
        private double[] _timeBuf;
        private bool[] _gapBuf;
        private List<List<RtScopeSignal>> _activeSnap;
        private List<RtScopeSignalConfig> _masterSignalConfigs = new List<RtScopeSignalConfig>();
        /// <summary>
        /// The DC program name passed to StopDataCollection by the stop handler registered in the
        /// constructor.
        /// </summary>
        private string _dcName = "RTDC";

        private bool _externalControlActive;
        /// <summary>
        /// Holds the continuous-run setting from before external control began. It is null when
        /// nothing is stored, which lets SetExternalControl keep the first value if it is activated
        /// twice in a row.
        /// </summary>
        private bool? _runModeBeforeExternalControl;
        private bool _isSyncingRunMode;
        private RtScopeTriggerOptionWindow _triggerOptionWindow;
        private bool _isTimeAxisLinked;
        private bool _renumberingChartIndices;

        /// <summary>
        /// There are separate canvas layers for live charts and record charts. SetTheme repaints
        /// the right Y axes of the record layer only.
        /// </summary>
        private readonly RtScopeCanvasLayer _liveLayer = new RtScopeCanvasLayer();
        private readonly RtScopeCanvasLayer _recLayer = new RtScopeCanvasLayer();

        private RtMeasurementRecord _pinnedRecord;
        private bool _refreshingPrimaryCandidates;
        private RtMeasurementRecord _primaryRecord;
        private bool _dbSwitchLockHeld;
        private TaskCompletionSource<bool> _runOnceTcs;
        private Action _runOnceStartedCallback;
        private double? _durationOverrideSec;
        private CancellationTokenRegistration _runOnceCtReg;
        private RtMeasurementRecord _pendingContinuousRecord;
        private RtMeasurementRecord _selectedRecord;
        private DataView _selectedRecordDataView;
        private int? _focusedDataRowIndex;
        private RtMeasurementRecord _recordViewTarget;
        private bool _suppressRecordChartPick;
        private bool _isLoadingRecordTransform;
        private bool _recordChartsBuilt;
        private string _recordChartsSignature;
        private RecordGroupSignalInfo _selectedGroupSignalInfo = new RecordGroupSignalInfo();
        private double _dataViewLastWidth = 400;
        private readonly HashSet<int> _recordShownCharts = new HashSet<int>();
        private int _pendingDeleteGroupRowHandle = int.MinValue;
        private int _pendingRenameGroupRowHandle = int.MinValue;

        /// <summary>
        /// Tab indices of SignalTabControl. The toolbar update selects the measurement tab when
        /// connected and the record tab when disconnected, and ActiveReadoutChart and auto-fit
        /// decide which charts to use by comparing against the record index.
        /// </summary>
        private const int RtMeasureTabIndex = 0;
        private const int RtRecordTabIndex = 1;
        private bool _rtTabSwitchByCode;

        #endregion

        /// <summary>
        /// InitializeComponent must run first, because later steps use named controls such as
        /// RecordsGrid. Setting DataContext to this makes the view's own properties the binding
        /// source. The settings handlers are attached before SetLayout(1), so later property
        /// changes save and redraw.
        /// </summary>
        public RtScopeView()
        {
            InitializeComponent();
            DataContext = this;
            MeasurementRecords.CollectionChanged += OnRecordsCollectionChanged;
            RecordsGrid.EndGrouping += RecordsGrid_EndGrouping;
            // Groups the default collection view of the records by their RecordedDate property.
            CollectionViewSource.GetDefaultView(MeasurementRecords).GroupDescriptions.Add(new PropertyGroupDescription("RecordedDate"));
            RefreshDataView();
            GlobalSettings.PropertyChanged += OnGlobalSettingsChanged;
            TriggerSettings.PropertyChanged += OnTriggerSettingsChanged;
            SetLayout(1);
            UpdateToolbarConnectionState();
            // Registers this view's stop action with the shared buffer coordinator for the RT
            // owner. The action only stops the DC program when a manager is present and connected.
            RtBufferCoordinator.Instance.RegisterStopHandler(RtBufferOwner.RT, () =>
            {
                if (_acsManager != null && _acsManager.IsConnected)
                    _acsManager.StopDataCollection(_dcName);
            });
            RtBufferCoordinator.Instance.GlobalClearPerformed += (s, info) => SetRtStatus(info.ShortStatus, null);
            RtBufferCoordinator.Instance.StateChanged += (s, e) => UpdateToolbarConnectionState();
            ApplyRtSignalTabForConnection();
        }

        #region Connection / toolbar

        private bool _isConnected;
        /// <summary>
        /// The private setter recomputes the toolbar and signal tab on every assignment, even when
        /// the value is unchanged.
        /// </summary>
        public bool IsConnected
        {
            get => _isConnected;
            private set
            {
                _isConnected = value;
                OnPropertyChanged(nameof(IsConnected));
                UpdateToolbarConnectionState();
                ApplyRtSignalTabForConnection();
            }
        }

        /// <summary>
        /// Returns placeholder text when no database is selected. Otherwise it returns only the
        /// file name of the database path, without its folder.
        /// </summary>
        public string CurrentDatabaseName
        {
            get
            {
                if (!RtScopeRecordDbService.Instance.IsDatabaseSelected)
                    return "(DB 미선택)";
                return System.IO.Path.GetFileName(RtScopeRecordDbService.Instance.DbFilePath);
            }
        }

        /// <summary>
        /// On activation, the current ContinuousRun value is remembered only if none is stored yet,
        /// and single-run mode is forced without saving it. Example: continuous is on; activating
        /// twice keeps the stored true, and deactivating restores true and clears the stored value.
        /// Deactivating when nothing was stored leaves the run mode unchanged.
        /// </summary>
        public void SetExternalControl(bool active)
        {
            _externalControlActive = active;
            if (active)
            {
                if (!_runModeBeforeExternalControl.HasValue)
                    _runModeBeforeExternalControl = GlobalSettings.ContinuousRun;
                RunWithoutSavingSettings(() => GlobalSettings.ContinuousRun = false);
            }
            else if (_runModeBeforeExternalControl.HasValue)
            {
                bool restore = _runModeBeforeExternalControl.Value;
                _runModeBeforeExternalControl = null;
                RunWithoutSavingSettings(() => GlobalSettings.ContinuousRun = restore);
            }
            UpdateToolbarConnectionState();
        }

        /// <summary>
        /// The collecting state is read from BtnRtStop.IsEnabled before the buttons are updated.
        /// Once a disconnect disables the stop button, later calls therefore read collecting as
        /// false. Under external control the start button is disabled and the method returns before
        /// the tab switch.
        /// </summary>
        private void UpdateToolbarConnectionState()
        {
            bool collecting = BtnRtStop.IsEnabled;
            BtnRtStart.IsEnabled = IsConnected && !collecting;
            BtnRtStop.IsEnabled = IsConnected && collecting;
            TxtRtDuration.IsEnabled = IsConnected;
            if (RdoRtSingle != null) RdoRtSingle.IsEnabled = !_externalControlActive;
            if (RdoRtContinue != null) RdoRtContinue.IsEnabled = !_externalControlActive;

            if (_externalControlActive)
            {
                BtnRtStart.IsEnabled = false;
                BtnRtStart.ToolTip = "Measurement Sequence 실행 중";
                UpdateRecordCheckability();
                return;
            }

            // Starting is also refused when the coordinator's CanStart check fails, and its reason
            // is shown as the tooltip. When BuildDcVarDecl returns null, this check is skipped and
            // the start button stays enabled.
            if (BtnRtStart.IsEnabled)
            {
                string dcVarDecl = BuildDcVarDecl();
                if (dcVarDecl != null && !RtBufferCoordinator.Instance.CanStart(RtBufferOwner.RT, dcVarDecl, out string reason))
                {
                    BtnRtStart.IsEnabled = false;
                    BtnRtStart.ToolTip = reason;
                }
                else
                {
                    BtnRtStart.ToolTip = null;
                }
            }
            else
            {
                BtnRtStart.ToolTip = IsConnected ? "수집 중" : "통신 미연결";
            }

            // Selecting the tab by connection state means that connecting shows the measurement
            // tab and disconnecting shows the record tab.
            if (SignalTabControl != null)
                SignalTabControl.SelectedIndex = IsConnected ? RtMeasureTabIndex : RtRecordTabIndex;
            UpdateRecordCheckability();
        }

        /// <summary>
        /// While disconnected, every record can be checked. While connected, only records whose
        /// GroupKey matches the live group key can be checked, and any other visible record is
        /// hidden. Group expansion is applied again in both cases.
        /// </summary>
        private void UpdateRecordCheckability()
        {
            if (!IsConnected)
            {
                foreach (var record in MeasurementRecords)
                    record.IsCheckable = true;
                ApplyRecordGroupExpansion();
                return;
            }

            string liveGroupKey = GetLiveGroupKey();
            foreach (var record in MeasurementRecords)
            {
                bool inLiveGroup = record.GroupKey == liveGroupKey;
                record.IsCheckable = inLiveGroup;
                if (!inLiveGroup && record.IsVisible)
                    record.IsVisible = false;
            }
            ApplyRecordGroupExpansion();
        }

        /// <summary>
        /// A null or unconnected manager sets IsConnected to false. IpAddress and Port are assigned
        /// before ReloadFromConfig, because the settings are keyed by that pair.
        /// </summary>
        public void SetAcsManager(AcsManager manager, string ip, int port)
        {
            _acsManager = manager;
            IsConnected = manager != null && manager.IsConnected;
            IpAddress = ip;
            Port = port;
            ReloadFromConfig();
        }

        /// <summary>
        /// Releases the DB switch lock, cancels the external trigger poller and ends the
        /// coordinator's RT collection before dropping the manager. Setting IsConnected last
        /// refreshes the toolbar and tab in their disconnected state.
        /// </summary>
        public void SetDisconnected()
        {
            ReleaseDbSwitchLock();
            CancelExternalTriggerPoller();
            RtBufferCoordinator.Instance.EndCollection(RtBufferOwner.RT);
            _acsManager = null;
            IsConnected = false;
        }

        /// <summary>
        /// Re-themes only live charts that already have a plot control; the record charts get only
        /// their right Y axes repainted.
        /// </summary>
        public void SetTheme(string themeName)
        {
            _currentTheme = themeName;
            foreach (var vm in ChartViewModels)
            {
                if (vm.PlotControl != null)
                    ScopeVisuals.ApplyThemeToPlot(vm.PlotControl, themeName);
            }
            RepaintYRAxes(_recLayer);
        }

        /// <summary>
        /// Normalizes a valid positive value to three decimals using the invariant culture, so "2"
        /// becomes "2.000" and "1.23456" becomes "1.235". Text that is invalid, zero or negative is
        /// left unchanged.
        /// </summary>
        private void TxtRtDuration_LostFocus(object sender, RoutedEventArgs e)
        {
            if (double.TryParse(TxtRtDuration.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) && seconds > 0)
                TxtRtDuration.Text = seconds.ToString("F3", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Auto-scales the record charts when the record tab is selected, and the live charts
        /// otherwise. Charts without a plot control are skipped.
        /// </summary>
        private void BtnRtAutoFit_Click(object sender, RoutedEventArgs e)
        {
            var charts = SignalTabControl != null && SignalTabControl.SelectedIndex == RtRecordTabIndex ? RecordChartViewModels : ChartViewModels;
            foreach (var vm in charts)
            {
                if (vm.PlotControl == null) continue;
                vm.PlotControl.Plot.Axes.AutoScale();
                vm.PlotControl.Refresh();
            }
        }

        private void BtnRtResetChartSize_Click(object sender, RoutedEventArgs e)
        {
            ResetChartGridSizes(ChartGrid);
            ResetChartGridSizes(RecordChartGrid);
        }

        /// <summary>
        /// Resets only the even-indexed rows and columns to one star each; odd-indexed definitions
        /// keep their size. Example: with rows 0, 1 and 2, rows 0 and 2 become 1* and row 1 is left
        /// untouched.
        /// </summary>
        private static void ResetChartGridSizes(System.Windows.Controls.Grid grid)
        {
            if (grid == null) return;
            for (int row = 0; row < grid.RowDefinitions.Count; row += 2)
                grid.RowDefinitions[row].Height = new GridLength(1, GridUnitType.Star);
            for (int col = 0; col < grid.ColumnDefinitions.Count; col += 2)
                grid.ColumnDefinitions[col].Width = new GridLength(1, GridUnitType.Star);
        }

        #endregion

        #region Settings

        /// <summary>
        /// Saves unless a reload is running. Duration changes only update the textbox,
        /// VariableDecimalPlaces changes only reformat the data view, and CursorValueDecimalPlaces
        /// changes cause no redraw. Every other property, including DcPeriodMs and ContinuousRun
        /// after their extra updates, redraws both live and record charts.
        /// </summary>
        private void OnGlobalSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!IsSettingsReloading) SaveGlobalSettings();
            if (e.PropertyName == "DcPeriodMs") UpdateToolbarConnectionState();
            if (e.PropertyName == "ContinuousRun") SyncRunModeButtons();
            if (e.PropertyName == "Duration")
            {
                TxtRtDuration.Text = GlobalSettings.Duration.ToString("F3", CultureInfo.InvariantCulture);
                return;
            }
            if (e.PropertyName == "VariableDecimalPlaces")
            {
                ApplyDataViewDecimalFormat();
                return;
            }
            if (e.PropertyName == "CursorValueDecimalPlaces") return;
            PlotAllRecords(false);
            PlotRecordChart(false);
        }

        /// <summary>
        /// Returns false without saving when there is no IP address or the port is not positive.
        /// Otherwise it writes into the settings entry for this connection and saves the whole
        /// config. The cursor style is stored as its enum name and parsed back by
        /// ReloadGlobalSettings.
        /// </summary>
        private bool SaveGlobalSettings()
        {
            if (string.IsNullOrEmpty(IpAddress) || Port <= 0) return false;
            RtScopeConnectionSettings settings = RtScopeConfigService.Instance.GetOrCreateSettings(IpAddress, Port);
            settings.RtGeneral.SignalLabelVisible = GlobalSettings.IsSignalLabelVisible;
            settings.RtGeneral.Duration = GlobalSettings.Duration;
            settings.RtGeneral.DcPeriodMs = GlobalSettings.DcPeriodMs;
            settings.RtGeneral.ContinuousRun = GlobalSettings.ContinuousRun;
            settings.RtGeneral.ContinuousSaveEveryRun = GlobalSettings.ContinuousSaveEveryRun;
            settings.RtCursor.LineWidth = GlobalSettings.CursorLineWidth;
            settings.RtCursor.LineStyle = GlobalSettings.CursorStyle.ToString();
            settings.RtGeneral.VariableDecimalPlaces = GlobalSettings.VariableDecimalPlaces;
            settings.RtCursor.ValueDecimalPlaces = GlobalSettings.CursorValueDecimalPlaces;
            settings.RtCursor.TimeDecimalPlaces = GlobalSettings.CursorTimeDecimalPlaces;
            settings.RtCursor.LabelBold = GlobalSettings.CursorLabelBold;
            RtScopeConfigService.Instance.Save();
            return true;
        }

        /// <summary>
        /// Change handlers still run during the reload, redrawing charts and syncing the run mode,
        /// but nothing is saved. Non-positive stored values fall back to defaults: Duration 1,
        /// DcPeriodMs 1, line width 2, value decimals 4, time decimals 3. VariableDecimalPlaces is
        /// taken as stored, so 0 is kept.
        /// </summary>
        private void ReloadGlobalSettings(RtScopeConnectionSettings config)
        {
            RunWithoutSavingSettings(() =>
            {
                GlobalSettings.IsSignalLabelVisible = config.RtGeneral.SignalLabelVisible;
                GlobalSettings.ContinuousRun = config.RtGeneral.ContinuousRun;
                GlobalSettings.ContinuousSaveEveryRun = config.RtGeneral.ContinuousSaveEveryRun;
                GlobalSettings.Duration = config.RtGeneral.Duration > 0 ? config.RtGeneral.Duration : 1;
                GlobalSettings.DcPeriodMs = config.RtGeneral.DcPeriodMs > 0 ? config.RtGeneral.DcPeriodMs : 1;
                GlobalSettings.CursorLineWidth = config.RtCursor.LineWidth > 0 ? config.RtCursor.LineWidth : 2;
                GlobalSettings.CursorStyle = RtScopeGlobalSettings.ParseCursorLineStyle(config.RtCursor.LineStyle);
                GlobalSettings.VariableDecimalPlaces = config.RtGeneral.VariableDecimalPlaces;
                GlobalSettings.CursorValueDecimalPlaces = config.RtCursor.ValueDecimalPlaces > 0 ? config.RtCursor.ValueDecimalPlaces : 4;
                GlobalSettings.CursorTimeDecimalPlaces = config.RtCursor.TimeDecimalPlaces > 0 ? config.RtCursor.TimeDecimalPlaces : 3;
                GlobalSettings.CursorLabelBold = config.RtCursor.LabelBold;
            });
        }

        /// <summary>
        /// Saves unless a reload is running. Changes to Enabled, Mode or Channel also recompute the
        /// toolbar's start state.
        /// </summary>
        private void OnTriggerSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!IsSettingsReloading) SaveTriggerSettings();
            if (e.PropertyName == "Enabled" || e.PropertyName == "Mode" || e.PropertyName == "Channel")
                UpdateToolbarConnectionState();
        }

        private void RdoRtSingle_Checked(object sender, RoutedEventArgs e) => SetRtRunMode(false);

        private void RdoRtContinue_Checked(object sender, RoutedEventArgs e) => SetRtRunMode(true);

        /// <summary>
        /// Ignored while SyncRunModeButtons is setting the radio buttons. Without this check, the
        /// Checked events it raises would assign ContinuousRun again and start a feedback loop.
        /// </summary>
        private void SetRtRunMode(bool continuous)
        {
            if (_isSyncingRunMode) return;
            GlobalSettings.ContinuousRun = continuous;
        }

        /// <summary>
        /// Keeps a single modeless options window. A second click restores it if minimized and
        /// activates it. Its Closed handler clears the field, so the next click creates a new
        /// window.
        /// </summary>
        private void BtnRtTriggerOption_Click(object sender, RoutedEventArgs e)
        {
            if (_triggerOptionWindow != null)
            {
                if (_triggerOptionWindow.WindowState == WindowState.Minimized)
                    _triggerOptionWindow.WindowState = WindowState.Normal;
                _triggerOptionWindow.Activate();
                return;
            }
            _triggerOptionWindow = new RtScopeTriggerOptionWindow(TriggerSettings, AllSignals)
            {
                Owner = Window.GetWindow(this)
            };
            _triggerOptionWindow.Closed += (s, args) => _triggerOptionWindow = null;
            _triggerOptionWindow.Show();
        }

        /// <summary>
        /// The flag is cleared in finally, so an exception cannot leave SetRtRunMode ignoring user
        /// clicks.
        /// </summary>
        private void SyncRunModeButtons()
        {
            if (RdoRtSingle == null || RdoRtContinue == null) return;
            _isSyncingRunMode = true;
            try
            {
                bool continuous = GlobalSettings.ContinuousRun;
                RdoRtSingle.IsChecked = !continuous;
                RdoRtContinue.IsChecked = continuous;
            }
            finally
            {
                _isSyncingRunMode = false;
            }
        }

        /// <summary>
        /// Returns false without an IP address or positive port. Enum values are stored as text,
        /// and the external trigger condition is flattened into the Ext-prefixed fields.
        /// </summary>
        private bool SaveTriggerSettings()
        {
            if (string.IsNullOrEmpty(IpAddress) || Port <= 0) return false;
            RtScopeConnectionSettings settings = RtScopeConfigService.Instance.GetOrCreateSettings(IpAddress, Port);
            RtScopeTriggerSettings trigger = TriggerSettings;
            settings.RtTrigger.Enabled = trigger.Enabled;
            settings.RtTrigger.Mode = trigger.Mode.ToString();
            settings.RtTrigger.Channel = trigger.Channel;
            settings.RtTrigger.Slope = trigger.Slope.ToString();
            settings.RtTrigger.Level = trigger.Level;
            settings.RtTrigger.PretriggerEnabled = trigger.PretriggerEnabled;
            settings.RtTrigger.PretriggerMs = trigger.PretriggerMs;
            settings.RtTrigger.PretriggerRequireFull = trigger.PretriggerRequireFull;
            ExternalTriggerCondition external = trigger.External;
            settings.RtTrigger.ExtVariable = external.VariableName;
            settings.RtTrigger.ExtValueType = external.ValueType.ToString();
            settings.RtTrigger.ExtUseIndex = external.UseIndex;
            settings.RtTrigger.ExtIndex = external.Index;
            settings.RtTrigger.ExtCompare = external.Compare.ToString();
            settings.RtTrigger.ExtValue = external.Value;
            settings.RtTrigger.ExtPollMs = external.PollIntervalMs;
            RtScopeConfigService.Instance.Save();
            return true;
        }

        #endregion

        #region Measurement engine

        private const double DC_PERIOD_MS_BASE = 1.0;
        private const int CHUNK_SIZE_BASE = 800;
        private const int POLL_SAMPLES_MAX_BASE = 300;

        /// <summary>
        /// Interval in milliseconds for periodic UI refresh.
        /// </summary>
        private const int TIMER_INTERVAL_MS = 200;

        /// <summary>
        /// Upper bound of the layout chart count exposed through LayoutCounts.
        /// </summary>
        internal const int MaxCharts = 6;

        #endregion
    }
}
