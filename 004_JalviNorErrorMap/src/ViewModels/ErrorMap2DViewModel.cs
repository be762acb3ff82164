/*
 * Backs one two-axis error-map node: it holds an X and a Y correction grid as double[,] arrays,
 * indexed [Y point, X point], and mirrors them into DataTables that the view edits. It also holds
 * optional explicit X/Y position arrays. Grid edits stay in the tables until SyncDataFromTables
 * copies them back, so every write, export, verify or geometry change syncs first. Controller work
 * goes through the AcsManager handed to SetAcsManager: ERRORMAP command text, reading and writing
 * correction and position variables, jog and move, and a DispatcherTimer poll of axis status. CSV
 * import and export store the grids together with the node settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DevExpress.Mvvm;
using Microsoft.Win32;
using JalviNor.Controller;
using JalviNor.ErrorMap.Models;
using JalviNor.ErrorMap.Services;
using static JalviNor.Controller.AcsManager;
using DXMessageBox = DevExpress.Xpf.Core.DXMessageBox;

namespace JalviNor.ErrorMap.ViewModels
{
    /// <summary>
    /// Grid values are kept in the unit chosen by CorrectionUnit (mm or μm). They are converted to
    /// millimetres only when written to the controller or handed to code generation, and converted
    /// back when read.
    /// </summary>
    public class ErrorMap2DViewModel : ErrorMapNodeBase
    {
        // =====================================================================
        // Private fields
        // =====================================================================

        // 컨트롤러 연결
        private AcsManager _acsManager;
        private string _ipAddress;
        private int _port;

        // 수치 표시/입력 서식
        private int _maxAxisCount        = 64;
        /// <summary>
        /// Each decimal-place count becomes an "F&lt;n&gt;" format string: the parameter count
        /// feeds DisplayFormat, the grid count feeds GridDisplayFormat, and the status count is
        /// used on each poll tick. ApplyGlobalSettings replaces all three.
        /// </summary>
        private int _paramDecimalPlaces  = 4;
        private int _gridDecimalPlaces   = 4;
        private int _statusDecimalPlaces = 4;

        // 보상 단위
        private CorrectionUnit _correctionUnit = CorrectionUnit.Mm;

        // CSV 포맷 버전
        private const int CsvFormatVersion = 1;

        // ---------------------------------------------------------------------
        // Tab 1 — ERRORMAP2D 파라미터
        // ---------------------------------------------------------------------
        private ErrorMapMode _selectedMode = ErrorMapMode.Interval;
        /// <summary>
        /// Axis indices go into every command and status read. X and Y may name the same axis, in
        /// which case ERRORMAPON/OFF/ERRORUNMAP send only one command.
        /// </summary>
        private int    _xAxis        = 0;
        private int    _yAxis        = 1;
        private bool   _applyX       = true;
        private bool   _applyY       = true;
        /// <summary>
        /// With these defaults the uniform grid has X points -50, -40, …, 40 (10 points) and Y
        /// points 0, 10, …, 40 (5 points). The correction arrays are therefore 5 rows by 10
        /// columns.
        /// </summary>
        private double _xBase        = -50.0;
        private double _xStep        = 10.0;
        private int    _xCount       = 10;
        private double _yBase        = 0.0;
        private double _yStep        = 10.0;
        private int    _yCount       = 5;
        /// <summary>
        /// Only Alignment mode uses the angle: it goes into the ERRORMAPA2D command and into the
        /// CSV header, both with eight decimals.
        /// </summary>
        private double _angleRad     = 0.0;
        /// <summary>
        /// Peak value of the sample pattern built by ExecuteFillSampleData2D, in whatever unit
        /// CorrectionUnit currently shows.
        /// </summary>
        private double _sampleAmplitude = 2.0;  // μm — 가상 좌표계 진폭

        public ErrorMapMode SelectedMode
        {
            get => _selectedMode;
            set
            {
                // SetProperty returns true only when the mode really changes, so the derived
                // visibility flags are raised only then. Changing the mode does not rebuild
                // positions. RefreshPositionsAndTables reads IsMapNMode on its next run to decide
                // whether explicit positions are kept.
                if (SetProperty(ref _selectedMode, value, () => SelectedMode))
                {
                    RaisePropertyChanged(() => IsMapNMode);
                    RaisePropertyChanged(() => IsMapAMode);
                    RaisePropertyChanged(() => IsIntervalMode);
                    RaisePropertyChanged(() => ShowTableControls);
                }
            }
        }

        public int XAxis
        {
            get => _xAxis;
            set
            {
                // Only the label texts are refreshed here. The correction and position variable
                // names stay as they are, because default names are built only in the constructor
                // and in ApplyFromConfig.
                if (SetProperty(ref _xAxis, value, () => XAxis))
                {
                    RaisePropertyChanged(() => TreeLabel);
                    RaisePropertyChanged(() => StatusXAxisHeader);
                }
            }
        }

        public int YAxis
        {
            get => _yAxis;
            set
            {
                if (SetProperty(ref _yAxis, value, () => YAxis))
                {
                    RaisePropertyChanged(() => TreeLabel);
                    RaisePropertyChanged(() => StatusYAxisHeader);
                }
            }
        }

        /// <summary>
        /// The Apply flags decide whether the /0 (X) and /1 (Y) commands are sent, whether
        /// verification computes a value, and which axes the dirty check compares.
        /// </summary>
        public bool ApplyX { get => _applyX; set => SetProperty(ref _applyX, value, () => ApplyX); }
        public bool ApplyY { get => _applyY; set => SetProperty(ref _applyY, value, () => ApplyY); }

        public double XBase
        {
            get => _xBase;
            // SyncDataFromTables runs before the new value is stored, because
            // RefreshPositionsAndTables rebuilds both tables from the arrays. Without the sync,
            // edits still sitting only in the grid would be lost. The sync runs even when the
            // value does not change.
            set { SyncDataFromTables(); if (SetProperty(ref _xBase, value, () => XBase)) RefreshPositionsAndTables(); }
        }

        public double XStep
        {
            get => _xStep;
            set { SyncDataFromTables(); if (SetProperty(ref _xStep, value, () => XStep)) RefreshPositionsAndTables(); }
        }

        public int XCount
        {
            get => _xCount;
            set
            {
                // At least two points are needed for an interpolation cell, so smaller counts are
                // raised to 2. RebuildTables then resizes both arrays, keeping the overlapping
                // cells, and drops any explicit positions.
                if (value < 2) value = 2;
                SyncDataFromTables();
                if (SetProperty(ref _xCount, value, () => XCount)) RebuildTables();
            }
        }

        public double YBase
        {
            get => _yBase;
            set { SyncDataFromTables(); if (SetProperty(ref _yBase, value, () => YBase)) RefreshPositionsAndTables(); }
        }

        public double YStep
        {
            get => _yStep;
            set { SyncDataFromTables(); if (SetProperty(ref _yStep, value, () => YStep)) RefreshPositionsAndTables(); }
        }

        public int YCount
        {
            get => _yCount;
            set
            {
                if (value < 2) value = 2;
                SyncDataFromTables();
                if (SetProperty(ref _yCount, value, () => YCount)) RebuildTables();
            }
        }

        /// <summary>
        /// Stored as given. No radian range is enforced here.
        /// </summary>
        public double AngleRad        { get => _angleRad;        set => SetProperty(ref _angleRad,        value, () => AngleRad); }
        public double SampleAmplitude { get => _sampleAmplitude; set => SetProperty(ref _sampleAmplitude, value, () => SampleAmplitude); }

        // 차트 자동 스케일 요청
        public event Action AutoScaleRequested;

        // 보정 변수 (Correction Map Variable — /0 /1 이 읽는 2D array)
        private string _corrVarNameX = "MapErr2D_X_Ax0_Zone0";
        private string _corrVarNameY = "MapErr2D_Y_Ax0_Zone0";
        /// <summary>
        /// These names are sent as they stand in the ERRORMAP commands and used by Read/Write. The
        /// X name goes with the /0 switch and the Y name with /1.
        /// </summary>
        public string CorrVarNameX { get => _corrVarNameX; set => SetProperty(ref _corrVarNameX, value, () => CorrVarNameX); }
        public string CorrVarNameY { get => _corrVarNameY; set => SetProperty(ref _corrVarNameY, value, () => CorrVarNameY); }

        // Correction Map Variable Read/Write Flash 플래그 — XY 통합, 기본 Checked
        private bool _isXFlash = true;
        private bool _isYFlash = true;
        /// <summary>
        /// Setting the combined flag copies it into both per-axis flags, so the single-axis buttons
        /// follow the shared checkbox. Setting IsXFlash or IsYFlash on its own does not change
        /// IsCorrFlash. The XY buttons test IsCorrFlash; the single buttons test
        /// _isXFlash/_isYFlash.
        /// </summary>
        public bool IsCorrFlash
        {
            get => _isCorrFlash;
            set { if (SetProperty(ref _isCorrFlash, value, () => IsCorrFlash)) { _isXFlash = value; _isYFlash = value; RaisePropertyChanged(() => IsXFlash); RaisePropertyChanged(() => IsYFlash); } }
        }
        private bool _isCorrFlash = true;
        public bool IsXFlash { get => _isXFlash; set => SetProperty(ref _isXFlash, value, () => IsXFlash); }
        public bool IsYFlash { get => _isYFlash; set => SetProperty(ref _isYFlash, value, () => IsYFlash); }

        // 위치 배열 변수 (Generalized 2D — MAPN 전용)
        // 사용자가 DVariable 에 미리 선언해서 사용.
        // 선언 예: global real static MapPos2D_X_Ax0_Zone0(10)
        // 잘못 입력 시 Read/Write 에서 컨트롤러 오류 로그로 확인 가능.
        private string _posVarNameX = "MapPos2D_X_Ax0_Zone0";
        private string _posVarNameY = "MapPos2D_Y_Ax0_Zone0";
        /// <summary>
        /// Position variable names are used only in Custom mode. ERRORMAPN2D passes them by name,
        /// and the Pos Read/Write buttons transfer _xPositions/_yPositions through them.
        /// </summary>
        public string PosVarNameX { get => _posVarNameX; set => SetProperty(ref _posVarNameX, value, () => PosVarNameX); }
        public string PosVarNameY { get => _posVarNameY; set => SetProperty(ref _posVarNameY, value, () => PosVarNameY); }

        /// <summary>
        /// When a flag is set, a position Read first sends "READ &lt;name&gt;", and a position
        /// Write sends "WRITE &lt;name&gt;" after the values are written. Messages report these
        /// steps as Flash.
        /// </summary>
        private bool _isPosFlashX = true;
        private bool _isPosFlashY = true;
        public bool IsPosFlashX { get => _isPosFlashX; set => SetProperty(ref _isPosFlashX, value, () => IsPosFlashX); }
        public bool IsPosFlashY { get => _isPosFlashY; set => SetProperty(ref _isPosFlashY, value, () => IsPosFlashY); }

        // 보정 데이터 테이블 탭 인덱스 (0=X, 1=Y)
        private int _activeCorrTabIndex = 0;
        public int ActiveCorrTabIndex { get => _activeCorrTabIndex; set => SetProperty(ref _activeCorrTabIndex, value, () => ActiveCorrTabIndex); }

        /// <summary>
        /// Both axis numbers are joined with no separator. With axes 0 and 1 and Zone 0 this gives
        /// "MapErr2D_X_Ax01_Zone0" and "MapPos2D_X_Ax01_Zone0". The correction names go through
        /// their properties and raise change notices; the position names are written straight to
        /// the fields.
        /// </summary>
        private void UpdateDefaultVarNames()
        {
            CorrVarNameX = $"MapErr2D_X_Ax{_xAxis}{_yAxis}_Zone{Zone}";
            CorrVarNameY = $"MapErr2D_Y_Ax{_xAxis}{_yAxis}_Zone{Zone}";
            _posVarNameX = $"MapPos2D_X_Ax{_xAxis}{_yAxis}_Zone{Zone}";
            _posVarNameY = $"MapPos2D_Y_Ax{_xAxis}{_yAxis}_Zone{Zone}";
        }

        // 모드별 Visibility (MapN 파라미터 영역)
        public bool IsMapNMode    => SelectedMode == ErrorMapMode.Custom;
        /// <summary>
        /// In member names, MapN means Custom mode and MapA means Alignment. The table controls are
        /// hidden in Alignment because that mode sends only an angle and no correction table.
        /// </summary>
        public bool IsMapAMode    => SelectedMode == ErrorMapMode.Alignment;
        public bool IsIntervalMode => SelectedMode == ErrorMapMode.Interval;
        public bool ShowTableControls => !IsMapAMode;

        // 선택 가능한 축 범위
        private IEnumerable<int> _axisItems = Enumerable.Range(0, 64);
        /// <summary>
        /// Replaced by ApplyGlobalSettings when the configured maximum axis count changes, so axis
        /// combo boxes list 0 to max-1.
        /// </summary>
        public IEnumerable<int> AxisItems { get => _axisItems; private set => SetProperty(ref _axisItems, value, () => AxisItems); }

        // 선택 가능한 Zone 범위
        public IEnumerable<int> ZoneItems { get; } = Enumerable.Range(0, 5);

        /// <summary>
        /// Shows both axes and the zone, for example "Node  [Ax0/1 : Zone0]". XAxis, YAxis and
        /// ApplyFromConfig raise it again when these values change.
        /// </summary>
        public override string TreeLabel => $"{DisplayName}  [Ax{_xAxis}/{_yAxis} : Zone{Zone}]";

        // DisplayFormat: 컨트롤파라미터(오프셋/스텝/단위오프셋 등) 표시용
        public string DisplayFormat     => $"F{_paramDecimalPlaces}";
        // GridDisplayFormat: DataGrid 컬럼 표시용
        public string GridDisplayFormat => $"F{_gridDecimalPlaces}";

        /// <summary>보상 단위 (mm / μm)</summary>
        public CorrectionUnit CorrectionUnit
        {
            get => _correctionUnit;
            set
            {
                // Changing the unit does not rescale the numbers already in the grid; it changes
                // how they are read at the controller boundary. A cell of 2.0 is written as 0.002
                // mm under μm, and as 2.0 mm under mm. The auto-scale request lets the chart
                // relabel its axis.
                if (SetProperty(ref _correctionUnit, value, () => CorrectionUnit))
                {
                    RaisePropertyChanged(() => CorrectionUnitIndex);
                    RaisePropertyChanged(() => CorrectionUnitLabel);
                    AutoScaleRequested?.Invoke();
                }
            }
        }

        /// <summary>단위 레이블 (차트 축 표시용)</summary>
        public string CorrectionUnitLabel => _correctionUnit == CorrectionUnit.Um ? "μm" : "mm";

        // ComboBox displays enum name directly (Mm / Um); binding uses int index.
        public int CorrectionUnitIndex
        {
            // The int is the enum's numeric value, so the combo box items must be in enum order.
            // The setter casts any int without checking it.
            get => (int)_correctionUnit;
            set => CorrectionUnit = (CorrectionUnit)value;
        }

        /// <summary>UI 표시값을 컨트롤러 기준값(mm)으로 변환</summary>
        private double ToMmForController(double v) => _correctionUnit == CorrectionUnit.Um ? v / 1000.0 : v;

        /// <summary>컨트롤러 기준값(mm)을 UI 표시 단위로 변환</summary>
        private double ToDisplayFromController(double v) => _correctionUnit == CorrectionUnit.Um ? v * 1000.0 : v;

        // 보정 데이터 및 위치 배열
        private double[,] _xCorrData;
        /// <summary>
        /// Both correction arrays are sized [_yCount, _xCount]: row = Y index, column = X index.
        /// They hold values in the display unit and are replaced as a whole on each resize.
        /// </summary>
        private double[,] _yCorrData;
        /// <summary>
        /// A null position array means "derive from Base + i·Step". A non-null array holds the
        /// positions actually used for labels, verification, code generation and MapN writes.
        /// </summary>
        private double[]  _xPositions;
        private double[]  _yPositions;

        // XCorr / YCorr 테이블 (컨트롤파라미터 / 보정테이블 탭)
        private DataTable _xCorrTable;
        /// <summary>
        /// Each table has a "Y_Idx" label column, then one double column per X index (named "0",
        /// "1", …), then a trailing "_IsBoundary" flag. Array column c therefore sits in table
        /// column c + 1.
        /// </summary>
        private DataTable _yCorrTable;

        public DataTable XCorrTable { get => _xCorrTable; private set => SetProperty(ref _xCorrTable, value, () => XCorrTable); }
        public DataTable YCorrTable { get => _yCorrTable; private set => SetProperty(ref _yCorrTable, value, () => YCorrTable); }

        // ---------------------------------------------------------------------
        // Tab 0 — Jog / 이동 프로파일 파라미터
        // ---------------------------------------------------------------------
        private double _testVelocity      = 10.0;
        /// <summary>
        /// The combined profile is filled from the X axis when profiles are read, and is sent to
        /// both axes only by ExecuteWriteProfile. Move, toggle-move and jog use the per-axis fields
        /// below.
        /// </summary>
        private double _testAcceleration  = 10.0;
        private double _testDeceleration  = 10.0;
        private double _testKillDecel     = 100.0;
        private double _testJerk          = 0.0;

        /// <summary>
        /// Absolute targets for Move and for the Scope toggle-move buttons, one per axis.
        /// </summary>
        private double _testXTargetPosition = 0.0;
        private double _testYTargetPosition = 0.0;

        // X/Y 축 개별 프로파일 설정
        private double _testXVelocity      = 10.0;
        /// <summary>
        /// Acceleration and deceleration per axis are edited through a single property
        /// (TestXAccelDecel / TestYAccelDecel) that sets both fields to the same value.
        /// </summary>
        private double _testXAcceleration  = 10.0;
        private double _testXDeceleration  = 10.0;
        private double _testXKillDecel     = 100.0;
        private double _testXJerk          = 0.0;

        private double _testYVelocity      = 10.0;
        private double _testYAcceleration  = 10.0;
        private double _testYDeceleration  = 10.0;
        private double _testYKillDecel     = 100.0;
        private double _testYJerk          = 0.0;

        // ---------------------------------------------------------------------
        // Tab 2 — 보간검증
        // ---------------------------------------------------------------------
        private double _testX         = 0.0;
        private double _testY         = 0.0;
        /// <summary>
        /// Results of VerifyInterpolation, in the display unit, for the point (TestX, TestY).
        /// </summary>
        private double _calcXCorr     = 0.0;
        private double _calcYCorr     = 0.0;

        public double TestX     { get => _testX;     set => SetProperty(ref _testX,     value, () => TestX); }
        public double TestY     { get => _testY;     set => SetProperty(ref _testY,     value, () => TestY); }
        public double CalcXCorr { get => _calcXCorr; private set => SetProperty(ref _calcXCorr, value, () => CalcXCorr); }
        public double CalcYCorr { get => _calcYCorr; private set => SetProperty(ref _calcYCorr, value, () => CalcYCorr); }

        // ---------------------------------------------------------------------
        // Tab 4 — ERRORMAP 보정 컴포넌트 명령
        // ---------------------------------------------------------------------
        private string _errorMapCmdResult = string.Empty;

        /// <summary>
        /// One-line summary of the last command result, shown in the UI. CheckConnected also writes
        /// "Not connected" here.
        /// </summary>
        public string ErrorMapCmdResult { get => _errorMapCmdResult; private set => SetProperty(ref _errorMapCmdResult, value, () => ErrorMapCmdResult); }

        /// <summary>ERRORMAP 상태 변경 시 호출되는 콜백</summary>
        internal Action OnErrorMapStateChanged { get; set; }

        // ---------------------------------------------------------------------
        // Tab 5 — 결과 Scope
        // ---------------------------------------------------------------------
        public bool IsScopeVisible { get; set; } = false;

        /// <summary>
        /// Starts true, so the first deactivation passes the guard in the setter.
        /// </summary>
        private bool _isActive = true;

        /// <summary>노드 활성 여부. 비활성 시 모니터 폴링을 중지한다.</summary>
        public bool IsActive
        {
            get => _isActive;
            set
            {
                // Returns early only when an inactive node is deactivated again. Activating an
                // already active node restarts the monitor and reads the profiles once more.
                // Without a manager, activation does nothing.
                if (!value && !_isActive) return;
                _isActive = value;
                if (_isActive)
                {
                    if (_acsManager != null)
                    {
                        StartMonitor();
                        ExecuteReadProfile();
                    }
                }
                else
                {
                    StopMonitor();
                }
            }
        }

        // ---------------------------------------------------------------------
        // Tab 5 — APOS/FPOS/EPOS/DECOMP 모니터 폴링
        // ---------------------------------------------------------------------
        private DispatcherTimer  _statusTimer;
        /// <summary>
        /// Tick interval in milliseconds. ApplyGlobalSettings changes it, and also changes a
        /// running timer.
        /// </summary>
        private int    _statusUpdateIntervalMs = 50;

        /// <summary>
        /// "---" is the placeholder shown until a read succeeds and again after StopMonitor resets
        /// the tiles.
        /// </summary>
        private string _statusXApos    = "---";
        private string _statusXFpos    = "---";
        private string _statusXEpos    = "---";
        private string _statusXDecomp  = "---";
        private string _statusXRposcomp = "---";
        private string _statusXRpos     = "---";

        private string _statusYApos    = "---";
        private string _statusYFpos    = "---";
        private string _statusYEpos    = "---";
        private string _statusYDecomp  = "---";
        private string _statusYRposcomp = "---";
        private string _statusYRpos     = "---";

        private bool _isMonitoring;

        // X 축 드라이브 상태
        private bool _statusXEnable;
        private bool _statusXInPos;
        private bool _statusXMove;
        private bool _statusXAccel;

        // Y 축 드라이브 상태
        private bool _statusYEnable;
        private bool _statusYInPos;
        private bool _statusYMove;
        private bool _statusYAccel;

        // ---------------------------------------------------------------------
        // Tab 5 — 실시간 분해 Scope 전송
        // ---------------------------------------------------------------------
        private bool   _isDecompTracking;
        /// <summary>
        /// Set when a poll tick stores a full RPOS/DECOMP pair for both axes. Cleared only by
        /// ClearDecompTracking.
        /// </summary>
        private bool   _hasCurrentDecomp;
        /// <summary>
        /// Last RPOS and DECOMP values stored by the poll for the decomposition scope.
        /// TryGetCurrentDecompTracking hands them out.
        /// </summary>
        private double _currentRposX;
        private double _currentRposY;
        private double _currentDecompX;
        private double _currentDecompY;

        // =====================================================================
        // Commands
        // =====================================================================

        // Tab 1
        public ICommand RebuildTableCommand  { get; private set; }
        public ICommand FillSampleDataCommand { get; private set; }
        public ICommand ZeroSetDataCommand   { get; private set; }

        // Tab 2
        public ICommand VerifyCommand        { get; private set; }

        // Tab 3
        public ICommand ImportCsvCommand     { get; private set; }
        public ICommand ExportCsvCommand     { get; private set; }

        // Tab 3 — 보정 변수 X/Y (/0, /1)
        public ICommand ReadVarXCommand      { get; private set; }
        /// <summary>
        /// Each Read/Write pair moves one correction array between the grid and its named
        /// controller variable. The XY commands do both axes in order, X first.
        /// </summary>
        public ICommand WriteVarXCommand     { get; private set; }
        public ICommand ReadVarYCommand      { get; private set; }
        public ICommand WriteVarYCommand     { get; private set; }
        public ICommand ReadVarXYCommand     { get; private set; }
        public ICommand WriteVarXYCommand    { get; private set; }

        // Tab 3b — 위치 배열 변수 X/Y (MapN 전용)
        public ICommand ReadPosVarXCommand   { get; private set; }
        public ICommand WritePosVarXCommand  { get; private set; }
        public ICommand ReadPosVarYCommand   { get; private set; }
        public ICommand WritePosVarYCommand  { get; private set; }

        // Tab 4
        public ICommand ErrorUnmapCommand    { get; private set; }
        public ICommand ErrorMap2DCommand    { get; private set; }
        public ICommand ErrorMapOnCommand    { get; private set; }
        public ICommand ErrorMapOffCommand   { get; private set; }

        // Tab 0 — Jog 명령
        public ICommand EnableCommand        { get; private set; }
        public ICommand DisableCommand       { get; private set; }
        public ICommand FaultClearCommand    { get; private set; }
        public ICommand MoveCommand          { get; private set; }
        public ICommand HaltAxisCommand      { get; private set; }

        // Tab 5 — Scope 타일 즉시 토글
        public ICommand ToggleEnableXCommand  { get; private set; }
        public ICommand ToggleEnableYCommand  { get; private set; }
        public ICommand ToggleMoveXCommand    { get; private set; }
        public ICommand ToggleMoveYCommand    { get; private set; }
        public ICommand FaultClearXCommand    { get; private set; }
        public ICommand FaultClearYCommand    { get; private set; }

        // =====================================================================
        // Public constructor
        // =====================================================================
        public ErrorMap2DViewModel()
        {
            // The order matters: default names first, then commands, then RebuildTables.
            // RebuildTables allocates the 5×10 arrays and both tables; many methods return early
            // while the arrays are null.
            UpdateDefaultVarNames();
            InitializeCommands();
            RebuildTables();
        }

        // =====================================================================
        // Public methods (Service layer API)
        // =====================================================================

        /// <summary>
        /// 공유 AcsManager 참조를 설정한다.
        /// </summary>
        public void SetAcsManager(AcsManager manager, string ipAddress, int port)
        {
            // All controller actions use this manager. A non-null manager starts polling and reads
            // both axis profiles into the test fields; null stops polling and resets the status
            // tiles.
            _acsManager = manager;
            _ipAddress  = ipAddress;
            _port       = port;
            if (_acsManager != null)
            {
                StartMonitor();
                ExecuteReadProfile();
            }
            else
            {
                StopMonitor();
            }
        }

        /// <summary>노드 제거 시 정리.</summary>
        public void Cleanup()
        {
            // Stops the poll timer and resets the displayed status. The timer object and its Tick
            // handler stay attached.
            StopMonitor();
        }

        // =====================================================================
        // Global settings
        // =====================================================================

        internal void ApplyGlobalSettings(int paramDecimalPlaces, int gridDecimalPlaces, int statusDecimalPlaces,
                                          int statusUpdateIntervalMs, int maxAxisCount = 64)
        {
            // Change flags are taken before the fields are overwritten. Afterwards the comparison
            // would always show no change.
            bool paramChanged = _paramDecimalPlaces != paramDecimalPlaces;
            bool gridChanged  = _gridDecimalPlaces  != gridDecimalPlaces;

            _paramDecimalPlaces  = paramDecimalPlaces;
            _gridDecimalPlaces   = gridDecimalPlaces;
            _statusDecimalPlaces = statusDecimalPlaces;

            if (_maxAxisCount != maxAxisCount)
            {
                _maxAxisCount = maxAxisCount;
                // Range 0 … maxAxisCount-1 for the axis pickers. A selected axis outside the new
                // range is left as it is.
                AxisItems = System.Linq.Enumerable.Range(0, maxAxisCount);
            }

            if (paramChanged)
            {
                // Raising every numeric property makes the bindings read them again and format
                // them with the new DisplayFormat.
                RaisePropertyChanged(() => DisplayFormat);
                // 컨트롤파라미터 탭 바인딩 갱신용
                RaisePropertyChanged(() => XBase);
                RaisePropertyChanged(() => XStep);
                RaisePropertyChanged(() => YBase);
                RaisePropertyChanged(() => YStep);
                RaisePropertyChanged(() => AngleRad);
                RaisePropertyChanged(() => TestX);
                RaisePropertyChanged(() => TestY);
                RaisePropertyChanged(() => CalcXCorr);
                RaisePropertyChanged(() => CalcYCorr);
                RaisePropertyChanged(() => TestVelocity);
                RaisePropertyChanged(() => TestAcceleration);
                RaisePropertyChanged(() => TestDeceleration);
                RaisePropertyChanged(() => TestKillDecel);
                RaisePropertyChanged(() => TestJerk);
                RaisePropertyChanged(() => TestXTargetPosition);
                RaisePropertyChanged(() => TestYTargetPosition);
                RaisePropertyChanged(() => TestXVelocity);
                RaisePropertyChanged(() => TestXAccelDecel);
                RaisePropertyChanged(() => TestXKillDecel);
                RaisePropertyChanged(() => TestXJerk);
                RaisePropertyChanged(() => TestYVelocity);
                RaisePropertyChanged(() => TestYAccelDecel);
                RaisePropertyChanged(() => TestYKillDecel);
                RaisePropertyChanged(() => TestYJerk);
                // 그리드 데이터도 갱신
                if (_xCorrData != null) RebuildTables();
            }
            if (gridChanged)
            {
                RaisePropertyChanged(() => GridDisplayFormat);
                // RebuildTables creates new tables so the grid columns pick up the new format. It
                // also resets the position arrays to Base/Step values.
                if (_xCorrData != null) RebuildTables();
            }
            if (_statusUpdateIntervalMs != statusUpdateIntervalMs)
            {
                _statusUpdateIntervalMs = statusUpdateIntervalMs;
                // Changed on the live timer so the new period applies without restarting
                // monitoring.
                if (_statusTimer != null)
                    _statusTimer.Interval = TimeSpan.FromMilliseconds(_statusUpdateIntervalMs);
            }
        }

        private void InitializeCommands()
        {
            // Every command runs its handler with no can-execute check. Each handler does its own
            // connection or null checks.
            RebuildTableCommand   = new DelegateCommand(RebuildTables);
            VerifyCommand         = new DelegateCommand(VerifyInterpolation);
            FillSampleDataCommand = new DelegateCommand(ExecuteFillSampleData2D);
            ZeroSetDataCommand    = new DelegateCommand(ExecuteZeroSetData2D);

            ImportCsvCommand      = new DelegateCommand(ImportCsv);
            ExportCsvCommand      = new DelegateCommand(ExportCsv);

            ReadVarXCommand       = new DelegateCommand(ExecuteReadVarX);
            WriteVarXCommand      = new DelegateCommand(ExecuteWriteVarX);
            ReadVarYCommand       = new DelegateCommand(ExecuteReadVarY);
            WriteVarYCommand      = new DelegateCommand(ExecuteWriteVarY);
            ReadVarXYCommand      = new DelegateCommand(ExecuteReadVarXY);
            WriteVarXYCommand     = new DelegateCommand(ExecuteWriteVarXY);

            ReadPosVarXCommand    = new DelegateCommand(ExecuteReadPosVarX);
            WritePosVarXCommand   = new DelegateCommand(ExecuteWritePosVarX);
            ReadPosVarYCommand    = new DelegateCommand(ExecuteReadPosVarY);
            WritePosVarYCommand   = new DelegateCommand(ExecuteWritePosVarY);

            ErrorUnmapCommand     = new DelegateCommand(ExecuteErrorUnmap);
            ErrorMap2DCommand     = new DelegateCommand(ExecuteErrorMap2D);
            ErrorMapOnCommand     = new DelegateCommand(ExecuteErrorMapOn);
            ErrorMapOffCommand    = new DelegateCommand(ExecuteErrorMapOff);

            EnableCommand         = new DelegateCommand(ExecuteEnable);
            DisableCommand        = new DelegateCommand(ExecuteDisable);
            FaultClearCommand     = new DelegateCommand(ExecuteFaultClear);
            MoveCommand           = new DelegateCommand(ExecuteMove);
            HaltAxisCommand       = new DelegateCommand(ExecuteHaltAxis);

            ToggleEnableXCommand  = new DelegateCommand(ExecuteToggleEnableX);
            ToggleEnableYCommand  = new DelegateCommand(ExecuteToggleEnableY);
            ToggleMoveXCommand    = new DelegateCommand(ExecuteToggleMoveX);
            ToggleMoveYCommand    = new DelegateCommand(ExecuteToggleMoveY);
            // The per-axis fault-clear commands skip silently when no manager is set, and do not
            // check the connection.
            FaultClearXCommand    = new DelegateCommand(() => { _acsManager?.FaultClear(_xAxis); });
            FaultClearYCommand    = new DelegateCommand(() => { _acsManager?.FaultClear(_yAxis); });
        }

        // =====================================================================
        // Table initialization
        // =====================================================================

        public void RebuildTables()
        {
            // Old values are kept where the shapes overlap. Growing from 5×10 to 6×10 keeps the 5
            // existing rows and adds a row of zeros; shrinking drops the cells outside. The
            // positions are nulled so the refresh below rebuilds them from Base/Step even in
            // Custom mode.
            var newX = new double[_yCount, _xCount];   // [row=Yi][col=Xi]
            var newY = new double[_yCount, _xCount];

            if (_xCorrData != null) CopyData(_xCorrData, newX);
            if (_yCorrData != null) CopyData(_yCorrData, newY);

            _xCorrData   = newX;
            _yCorrData   = newY;
            _xPositions  = null;
            _yPositions  = null;

            RefreshPositionsAndTables();
        }

        private void RefreshPositionsAndTables()
        {
            // Outside Custom mode the positions are always regenerated from Base/Step. In Custom
            // mode an existing array of the right length is kept, so Base/Step edits do not move
            // positions read from the controller. Example: Base -50, Step 10, Count 10 gives -50 …
            // 40.
            if (!IsMapNMode || _xPositions == null || _xPositions.Length != _xCount)
            {
                _xPositions = new double[_xCount];
                for (int i = 0; i < _xCount; i++) _xPositions[i] = _xBase + i * _xStep;
            }
            if (!IsMapNMode || _yPositions == null || _yPositions.Length != _yCount)
            {
                _yPositions = new double[_yCount];
                for (int i = 0; i < _yCount; i++) _yPositions[i] = _yBase + i * _yStep;
            }
            // New DataTable objects replace the old ones, so the grid sees a property change and
            // rebinds instead of tracking edits in place.
            if (_xCorrData != null)
            {
                XCorrTable = BuildDataTable(_xCorrData, "XCorr");
                YCorrTable = BuildDataTable(_yCorrData, "YCorr");
            }
        }

        private static void CopyData(double[,] src, double[,] dst)
        {
            // Copies only the top-left block both arrays share; cells of dst outside it keep their
            // current values.
            int rows = Math.Min(src.GetLength(0), dst.GetLength(0));
            int cols = Math.Min(src.GetLength(1), dst.GetLength(1));
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    dst[r, c] = src[r, c];
        }

        private DataTable BuildDataTable(double[,] data, string tableName)
        {
            // The label column is a string column. The boundary flag is added last, so value
            // columns stay at indices 1 … _xCount.
            var dt = new DataTable(tableName);
            dt.Columns.Add("Y_Idx", typeof(string));
            for (int c = 0; c < _xCount; c++)
                dt.Columns.Add(c.ToString(), typeof(double));
            dt.Columns.Add("_IsBoundary", typeof(bool));

            for (int row = 0; row < _yCount; row++)
            {
                // Uses the explicit Y position when one exists for this row, otherwise Base +
                // row·Step. Row 2 with defaults shows "Y2: 20.000", with F3 in the current
                // culture.
                double yp = (_yPositions != null && row < _yPositions.Length)
                    ? _yPositions[row]
                    : _yBase + row * _yStep;
                var dr = dt.NewRow();
                dr[0] = $"Y{row}: {yp.ToString("F3")}";
                for (int col = 0; col < _xCount; col++)
                    dr[col + 1] = data[row, col];
                // Marks the first and last rows so the view can style the grid's edge rows.
                dr["_IsBoundary"] = (row == 0 || row == _yCount - 1);
                dt.Rows.Add(dr);
            }
            return dt;
        }

        /// <summary>차트 구역 레이블용 X 위치 문자열 반환</summary>
        public string GetXPositionLabel(int xi)
        {
            // Uses the stored position when available, otherwise Base + xi·Step, so xi = 3 with
            // defaults gives "-20.000".
            double xp = (_xPositions != null && xi < _xPositions.Length)
                ? _xPositions[xi]
                : _xBase + xi * _xStep;
            return xp.ToString("F3");
        }

        // =====================================================================
        // Grid → double[,] sync
        // =====================================================================

        private void SyncDataFromTables()
        {
            // Copies table column c+1 into array column c. Null or DBNull cells are skipped, so a
            // cleared cell keeps its previous array value. If the X side is missing, the method
            // returns before touching Y.
            if (_xCorrData == null || XCorrTable == null) return;
            for (int r = 0; r < _yCount && r < XCorrTable.Rows.Count; r++)
            {
                for (int c = 0; c < _xCount; c++)
                {
                    var val = XCorrTable.Rows[r][c + 1];
                    if (val != DBNull.Value && val != null)
                        _xCorrData[r, c] = Convert.ToDouble(val);
                }
            }

            // Same copy for the Y table. The loops are bounded by the current counts and the
            // table's row count, so a table built for an older shape copies only the rows it has.
            if (_yCorrData == null || YCorrTable == null) return;
            for (int r = 0; r < _yCount && r < YCorrTable.Rows.Count; r++)
            {
                for (int c = 0; c < _xCount; c++)
                {
                    var val = YCorrTable.Rows[r][c + 1];
                    if (val != DBNull.Value && val != null)
                        _yCorrData[r, c] = Convert.ToDouble(val);
                }
            }
        }

        /// <summary>현재 X/Y Position 배열의 복사본을 반환한다.</summary>
        public double[] GetXPositionsClone() => _xPositions != null ? (double[])_xPositions.Clone() : null;
        /// <summary>
        /// The returned copies can be edited freely. ApplyEditedPositions takes the edited arrays
        /// back.
        /// </summary>
        public double[] GetYPositionsClone() => _yPositions != null ? (double[])_yPositions.Clone() : null;

        /// <summary>
        /// 편집된 Position 배열을 VM에 반영하고 테이블을 Rebuild한다.
        /// Chart 뷰의 구간 Tag(레이블)가 새 값으로 자동 갱신된다.
        /// </summary>
        public void ApplyEditedPositions(double[] xPos, double[] yPos)
        {
            // An array whose length does not match the current count is ignored without notice.
            // The tables are then rebuilt from the correction arrays without syncing grid edits
            // first.
            if (xPos != null && xPos.Length == _xCount) _xPositions = (double[])xPos.Clone();
            if (yPos != null && yPos.Length == _yCount) _yPositions = (double[])yPos.Clone();

            if (_xCorrData != null)
            {
                XCorrTable = BuildDataTable(_xCorrData, "XCorr");
                YCorrTable = BuildDataTable(_yCorrData, "YCorr");
            }
        }

        /// <summary>
        /// DataTable에서 double[,] + double[] 3D 차트용 데이터를 추출한다.
        /// 항상 UI(_xPositions, _yPositions)의 현재 좌표를 사용한다.
        /// </summary>
        public (double[] xPos, double[] yPos,
                double[,] zX, double[,] zY) GetGridData()
        {
            // Reads the tables rather than the arrays, so values still being edited in the grid
            // are included. numCols removes the label and boundary columns. Tables that are
            // missing, empty or of different shapes give all nulls.
            if (XCorrTable == null || YCorrTable == null)
                return (null, null, null, null);

            int numCols = XCorrTable.Columns.Count - 2;  // "Y_Idx" + "_IsBoundary" 제외
            int numRows = XCorrTable.Rows.Count;

            if (numCols <= 0 || numRows <= 0)
                return (null, null, null, null);

            // XCorr / YCorr 열 수가 다르면 잘못된 그리드 생성 방지
            int yCorrCols = YCorrTable.Columns.Count - 2;
            int yCorrRows = YCorrTable.Rows.Count;
            if (yCorrCols != numCols || yCorrRows != numRows)
                return (null, null, null, null);

            // UI 축 좌표를 직접 구성 (컨트롤러 싱크 여부와 무관하게 항상 편집 중인 값 사용)
            var xc = new double[numCols];
            var yc = new double[numRows];
            // Axis coordinates use the explicit positions where present and Base + i·Step
            // otherwise, so they match the grid labels.
            for (int xi = 0; xi < numCols; xi++) xc[xi] = (_xPositions != null && xi < _xPositions.Length) ? _xPositions[xi] : _xBase + xi * _xStep;
            for (int yi = 0; yi < numRows; yi++) yc[yi] = (_yPositions != null && yi < _yPositions.Length) ? _yPositions[yi] : _yBase + yi * _yStep;

            // Null or DBNull cells stay 0.0 in the returned arrays, unlike SyncDataFromTables,
            // which keeps the previous value.
            var zx = new double[numRows, numCols];
            var zy = new double[numRows, numCols];

            for (int yi = 0; yi < numRows; yi++)
            {
                for (int xi = 0; xi < numCols; xi++)
                {
                    var xVal = XCorrTable.Rows[yi][xi + 1];
                    if (xVal != DBNull.Value && xVal != null)
                        zx[yi, xi] = Convert.ToDouble(xVal);

                    var yVal = YCorrTable.Rows[yi][xi + 1];
                    if (yVal != DBNull.Value && yVal != null)
                        zy[yi, xi] = Convert.ToDouble(yVal);
                }
            }

            return (xc, yc, zx, zy);
        }

        /// <summary>
        /// Code Generation에 필요한 보정 데이터(mm)와 X/Y 위치 배열을 반환한다.
        /// </summary>
        public (double[,] xCorr, double[,] yCorr, double[] xPositions, double[] yPositions)
            GetCorrectionDataForCodeGen()
        {
            // Syncs first so code generation sees the latest grid values. ToMmArray returns the
            // live array itself in mm mode and a scaled copy in μm mode. Positions are returned as
            // stored (not cloned) and are not unit-converted.
            SyncDataFromTables();
            var xCorr = ToMmArray(_xCorrData);
            var yCorr = ToMmArray(_yCorrData);
            var xPos  = _xPositions ?? Enumerable.Range(0, _xCount).Select(i => _xBase + i * _xStep).ToArray();
            var yPos  = _yPositions ?? Enumerable.Range(0, _yCount).Select(i => _yBase + i * _yStep).ToArray();
            return (xCorr, yCorr, xPos, yPos);
        }

        // =====================================================================
        // Tab 2: Verification
        // =====================================================================

        private void VerifyInterpolation()
        {
            // Alignment mode has no correction table, so both results are zero. A disabled axis
            // also yields 0.0.
            if (IsMapAMode) { CalcXCorr = 0; CalcYCorr = 0; return; }
            SyncDataFromTables();
            var xPos = _xPositions ?? Enumerable.Range(0, _xCount).Select(i => _xBase + i * _xStep).ToArray();
            var yPos = _yPositions ?? Enumerable.Range(0, _yCount).Select(i => _yBase + i * _yStep).ToArray();
            CalcXCorr = _applyX ? BilinearInterpolate(_xCorrData, xPos, yPos, _testX, _testY) : 0.0;
            CalcYCorr = _applyY ? BilinearInterpolate(_yCorrData, xPos, yPos, _testX, _testY) : 0.0;
        }

        /// <summary>
        /// Clamped bilinear lookup in an ascending position grid. Example with X -50 … 40: qx = -35
        /// finds segment 1 (-40 to -30), so tx = 0.5. qx = 100 lands in the last segment with tx
        /// clamped to 1, giving the edge value. Nothing is extrapolated past the grid.
        /// </summary>
        private static double BilinearInterpolate(double[,] data, double[] xPos, double[] yPos,
            double qx, double qy)
        {
            if (data == null) return 0.0;

            int xCount = xPos.Length;
            int yCount = yPos.Length;

            int xi = FindLowerIndex(xPos, qx);
            int yi = FindLowerIndex(yPos, qy);

            // Clamping keeps xi+1 and yi+1 valid even for out-of-range queries. It needs at least
            // two points per axis, which the count setters guarantee.
            xi = Math.Max(0, Math.Min(xi, xCount - 2));
            yi = Math.Max(0, Math.Min(yi, yCount - 2));

            double x0 = xPos[xi],  x1 = xPos[xi + 1];
            double y0 = yPos[yi],  y1 = yPos[yi + 1];

            // A zero-width cell would divide by zero, so t is set to 0 and the lower node's value
            // is used.
            double tx = (x1 != x0) ? (qx - x0) / (x1 - x0) : 0.0;
            double ty = (y1 != y0) ? (qy - y0) / (y1 - y0) : 0.0;

            tx = Math.Max(0.0, Math.Min(1.0, tx));
            ty = Math.Max(0.0, Math.Min(1.0, ty));

            // The data is indexed [row = Y, column = X], so f10 is the X-neighbour and f01 the
            // Y-neighbour of f00.
            double f00 = data[yi,     xi];
            double f10 = data[yi,     xi + 1];
            double f01 = data[yi + 1, xi];
            double f11 = data[yi + 1, xi + 1];

            return f00 * (1 - tx) * (1 - ty)
                 + f10 * tx       * (1 - ty)
                 + f01 * (1 - tx) * ty
                 + f11 * tx       * ty;
        }

        /// <summary>
        /// Returns the first i where val lies below arr[i+1]. A value equal to a node therefore
        /// starts the segment at that node, and anything at or past the last node returns Length-2.
        /// It assumes ascending positions.
        /// </summary>
        private static int FindLowerIndex(double[] arr, double val)
        {
            for (int i = 0; i < arr.Length - 1; i++)
                if (val < arr[i + 1]) return i;
            return arr.Length - 2;
        }

        // =====================================================================
        // Tab 0: Sample / Zero data
        // =====================================================================

        private void ExecuteFillSampleData2D()
        {
            // Overwrites every cell with a pattern and does not sync the grid first. Indices are
            // scaled to [-1, 1]: with 10 X points, xi = 0 gives -1 and xi = 9 gives 1; with 5 Y
            // points, yi = 2 gives 0. At xi = 9, yi = 2 the angle is 0, so X = amplitude (2.0) and
            // Y = 0. At the exact centre Atan2(0,0) is 0, which gives the same result.
            if (_xCorrData == null || _yCorrData == null) return;
            for (int yi = 0; yi < _yCount; yi++)
            {
                for (int xi = 0; xi < _xCount; xi++)
                {
                    // 격자 인덱스를 [-1, 1] 로 정규화
                    double nx = (_xCount > 1) ? 2.0 * xi / (_xCount - 1) - 1.0 : 0.0;
                    double ny = (_yCount > 1) ? 2.0 * yi / (_yCount - 1) - 1.0 : 0.0;
                    // 원점에서의 방위각 (Angle from Origin)
                    double theta = Math.Atan2(ny, nx);
                    double cos = Math.Cos(theta);
                    double sin = Math.Sin(theta);
                    // 가상 좌표계의 cos³ / sin³ 곡률 패턴
                    _xCorrData[yi, xi] = Math.Round(_sampleAmplitude * cos * cos * cos, 6);
                    _yCorrData[yi, xi] = Math.Round(_sampleAmplitude * sin * sin * sin, 6);
                }
            }
            XCorrTable = BuildDataTable(_xCorrData, "XCorr");
            YCorrTable = BuildDataTable(_yCorrData, "YCorr");
            AutoScaleRequested?.Invoke();
        }

        /// <summary>
        /// Clears both arrays in place. Earlier grid edits are discarded because the tables are
        /// rebuilt from the zeroed arrays.
        /// </summary>
        private void ExecuteZeroSetData2D()
        {
            if (_xCorrData == null || _yCorrData == null) return;
            for (int yi = 0; yi < _yCount; yi++)
                for (int xi = 0; xi < _xCount; xi++)
                { _xCorrData[yi, xi] = 0.0; _yCorrData[yi, xi] = 0.0; }
            XCorrTable = BuildDataTable(_xCorrData, "XCorr");
            YCorrTable = BuildDataTable(_yCorrData, "YCorr");
            AutoScaleRequested?.Invoke();
        }

        // =====================================================================
        // Tab 4: ERRORMAP 명령 실행
        // =====================================================================

        private void ExecuteErrorUnmap()
        {
            // Sends "ERRORUNMAP <axis>,<zone>" for X, then for Y when the axes differ. recv is
            // reset between the calls, so the result text shows only the last reply.
            if (!CheckConnected()) return;
            string recv = "";
            _acsManager.Transaction($"ERRORUNMAP {_xAxis},{Zone}", ref recv);
            if (_xAxis != _yAxis)
            {
                recv = "";
                _acsManager.Transaction($"ERRORUNMAP {_yAxis},{Zone}", ref recv);
            }
            ErrorMapCmdResult = string.IsNullOrWhiteSpace(recv) ? "OK" : recv.Trim();
            OnErrorMapStateChanged?.Invoke();
        }

        private void ExecuteErrorMap2D()
        {
            if (!CheckConnected()) return;
            // Syncs once before dispatch. The Uniform and Custom paths then compare and write
            // these arrays.
            SyncDataFromTables();

            switch (_selectedMode)
            {
                case ErrorMapMode.Interval: ExecuteUniform2D();    break;
                case ErrorMapMode.Custom:   ExecuteNonUniform2D(); break;
                case ErrorMapMode.Alignment: ExecuteAlignment2D(); break;
            }
            OnErrorMapStateChanged?.Invoke();
        }

        private void ExecuteUniform2D()
        {
            // The dirty check may read both variables and write them after a Yes. A read failure
            // or a declined write error stops the command before anything is sent.
            if (!ConfirmWriteIfDirty2D()) return;

            var results = new List<string>();

            if (_applyX)
            {
                // With axes 0/1, Zone 0 and the default grid this builds "ERRORMAP2D/0
                // (0,1),0,-50.000000,10.000000,0.000000,10.000000,MapErr2D_X_Ax01_Zone0". The
                // variable name is appended as the last argument.
                string cmd  = BuildUniformCmd("ERRORMAP2D", "/0", _corrVarNameX);
                string recv = "";
                _acsManager.Transaction(cmd, ref recv);
                results.Add(string.IsNullOrWhiteSpace(recv) ? "/0: OK" : $"/0: {recv.Trim()}");
            }
            if (_applyY)
            {
                string cmd  = BuildUniformCmd("ERRORMAP2D", "/1", _corrVarNameY);
                string recv = "";
                _acsManager.Transaction(cmd, ref recv);
                results.Add(string.IsNullOrWhiteSpace(recv) ? "/1: OK" : $"/1: {recv.Trim()}");
            }
            // Replies are joined as "/0: OK  |  /1: …". With both Apply flags off nothing is sent.
            ErrorMapCmdResult = results.Count > 0 ? string.Join("  |  ", results) : "Nothing sent";
        }

        private string BuildUniformCmd(string func, string sw, string corrVar)
        {
            string axes   = $"({_xAxis},{_yAxis})";
            // Base and Step are always formatted with six decimals and a dot. These numbers are not
            // converted by CorrectionUnit; only the correction values are.
            string params2D = string.Create(CultureInfo.InvariantCulture, $"{_xBase:F6},{_xStep:F6},{_yBase:F6},{_yStep:F6}");
            // Layout is <func><switch>
            // (<xAxis>,<yAxis>),<zone>,<xBase>,<xStep>,<yBase>,<yStep>,<correction variable>.
            return $"{func}{sw} {axes},{Zone},{params2D},{corrVar}";
        }

        private void ExecuteNonUniform2D()
        {
            // 1단계: Position 배열 변수 쓰기 (UI 값이 있으면 반드시 씀)
            if (_xPositions != null)
            {
                // The positions are written before the dirty check. A failed position write stops
                // the whole command before any ERRORMAPN2D is sent. After any table rebuild the
                // arrays are non-null, so this step normally runs.
                if (!TryWritePosVarX(out string errX))
                {
                    ErrorMapCmdResult = "X 위치 배열 쓰기 실패";
                    DXMessageBox.Show(errX, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            if (_yPositions != null)
            {
                if (!TryWritePosVarY(out string errY))
                {
                    ErrorMapCmdResult = "Y 위치 배열 쓰기 실패";
                    DXMessageBox.Show(errY, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // 2단계: 보정값 contents 차이 확인 (값 일치 시 Write Y/N 없이 조용히 진행)
            if (!ConfirmWriteIfDirty2D()) return;

            // 3단계: ERRORMAPN2D 전송
            var results = new List<string>();

            if (_applyX)
            {
                // With the default names this builds "ERRORMAPN2D/0
                // (0,1),0,MapPos2D_X_Ax01_Zone0,MapPos2D_Y_Ax01_Zone0,MapErr2D_X_Ax01_Zone0". The
                // positions are referred to by variable name, not sent inline.
                string cmd  = BuildNonUniformCmd("ERRORMAPN2D", "/0", _corrVarNameX);
                string recv = "";
                _acsManager.Transaction(cmd, ref recv);
                results.Add(string.IsNullOrWhiteSpace(recv) ? "/0: OK" : $"/0: {recv.Trim()}");
            }
            if (_applyY)
            {
                string cmd  = BuildNonUniformCmd("ERRORMAPN2D", "/1", _corrVarNameY);
                string recv = "";
                _acsManager.Transaction(cmd, ref recv);
                results.Add(string.IsNullOrWhiteSpace(recv) ? "/1: OK" : $"/1: {recv.Trim()}");
            }

            ErrorMapCmdResult = results.Count > 0
                ? string.Join("  |  ", results)
                : "Nothing sent";
        }

        private string BuildNonUniformCmd(string func, string sw, string corrVar)
        {
            string axes = $"({_xAxis},{_yAxis})";
            // Zone,posVarNameX,posVarNameY,corrVar  — 위치 배열을 변수명으로 참조
            return $"{func}{sw} {axes},{Zone},{_posVarNameX},{_posVarNameY},{corrVar}";
        }

        private void ExecuteAlignment2D()
        {
            // Alignment sends only axes, zone and angle, formatted with the invariant culture so
            // the decimal point is always a dot (for example "ERRORMAPA2D/0 (0,1),0,0.00000000").
            // No table is compared or written here.
            string axes = $"({_xAxis},{_yAxis})";
            var results = new List<string>();

            if (_applyX)
            {
                string recv = "";
                _acsManager.Transaction(string.Create(CultureInfo.InvariantCulture, $"ERRORMAPA2D/0 {axes},{Zone},{_angleRad:F8}"), ref recv);
                results.Add(string.IsNullOrWhiteSpace(recv) ? "/0: OK" : $"/0: {recv.Trim()}");
            }
            if (_applyY)
            {
                string recv = "";
                _acsManager.Transaction(string.Create(CultureInfo.InvariantCulture, $"ERRORMAPA2D/1 {axes},{Zone},{_angleRad:F8}"), ref recv);
                results.Add(string.IsNullOrWhiteSpace(recv) ? "/1: OK" : $"/1: {recv.Trim()}");
            }
            ErrorMapCmdResult = results.Count > 0 ? string.Join("  |  ", results) : "Nothing sent";
        }

        /// <summary>
        /// Sends "ERRORMAPON &lt;axis&gt;,&lt;zone&gt;" for each distinct axis and shows the last
        /// reply. An empty reply is reported as "OK".
        /// </summary>
        private void ExecuteErrorMapOn()
        {
            if (!CheckConnected()) return;
            string recv = "";
            _acsManager.Transaction($"ERRORMAPON {_xAxis},{Zone}", ref recv);
            if (_xAxis != _yAxis)
            {
                recv = "";
                _acsManager.Transaction($"ERRORMAPON {_yAxis},{Zone}", ref recv);
            }
            ErrorMapCmdResult = string.IsNullOrWhiteSpace(recv) ? "OK" : recv.Trim();
            OnErrorMapStateChanged?.Invoke();
        }

        private void ExecuteErrorMapOff()
        {
            // Same pattern as ExecuteErrorMapOn with ERRORMAPOFF. The state-changed callback runs
            // whatever the reply.
            if (!CheckConnected()) return;
            string recv = "";
            _acsManager.Transaction($"ERRORMAPOFF {_xAxis},{Zone}", ref recv);
            if (_xAxis != _yAxis)
            {
                recv = "";
                _acsManager.Transaction($"ERRORMAPOFF {_yAxis},{Zone}", ref recv);
            }
            ErrorMapCmdResult = string.IsNullOrWhiteSpace(recv) ? "OK" : recv.Trim();
            OnErrorMapStateChanged?.Invoke();
        }

        private bool CheckConnected()
        {
            // Besides returning false, sets ErrorMapCmdResult to "Not connected". Callers that
            // also open a message box show both.
            if (_acsManager == null || !_acsManager.IsConnected)
            {
                ErrorMapCmdResult = "Not connected";
                return false;
            }
            return true;
        }

        // =====================================================================
        // 단위 변환 / 배열 I/O 유틸
        // =====================================================================

        private double[,] ToMmArray(double[,] data)
        {
            // In mm mode the same array reference is returned, not a copy. In μm mode a new array
            // holds each value divided by 1000, so 2.5 μm becomes 0.0025 mm.
            if (_correctionUnit != CorrectionUnit.Um || data == null) return data;
            int rows = data.GetLength(0);
            int cols = data.GetLength(1);
            var result = new double[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    result[r, c] = data[r, c] / 1000.0;
            return result;
        }

        /// <summary>
        /// 2D double 배열을 컨트롤러의 dim(rows)(cols) 변수에 일괄 쓴다.
        /// </summary>
        private bool WriteVar2D(string varName, double[,] data)
        {
            if (string.IsNullOrWhiteSpace(varName) || data == null) return false;
            int rows = data.GetLength(0);
            int cols = data.GetLength(1);
            // Writes the full index ranges 0…rows-1 and 0…cols-1, so the controller variable must
            // hold at least _yCount × _xCount elements.
            return _acsManager.WriteVariable(varName, data, 0, rows - 1, 0, cols - 1);
        }

        /// <summary>
        /// 컨트롤러의 dim(rows)(cols) 변수를 double[,] 배열로 읽는다.
        /// 2D 벡터 객체(double[][] 또는 double[,])를 안전하게 처리한다.
        /// </summary>
        private bool ReadVar2D(string varName, double[,] data)
        {
            if (string.IsNullOrWhiteSpace(varName) || data == null) return false;
            int rows = data.GetLength(0);
            int cols = data.GetLength(1);
            // The result arrives as an object and is copied into data in place; only cells covered
            // by both shapes are set.
            object raw = null;
            if (!_acsManager.ReadVariableAsMatrix(varName, 0, rows - 1, 0, cols - 1, ref raw))
                return false;
            // A successful call with no value is reported as a failure.
            if (raw == null) return false;

            // double[,] 또는 double[][] 모두 지원
            var arr = raw as Array;
            // The result is handled both as a rectangular array and as an array of row arrays. If
            // it is neither, data is left as it was and true is still returned.
            if (arr != null)
            {
                if (arr.Rank == 2)
                {
                    int r = Math.Min(arr.GetLength(0), rows);
                    int c = Math.Min(arr.GetLength(1), cols);
                    for (int i = 0; i < r; i++)
                        for (int j = 0; j < c; j++)
                            data[i, j] = Convert.ToDouble(arr.GetValue(i, j));
                }
                else if (arr.Rank == 1)
                {
                    for (int i = 0; i < Math.Min(arr.Length, rows); i++)
                    {
                        var row = arr.GetValue(i) as Array;
                        if (row != null)
                            for (int j = 0; j < Math.Min(row.Length, cols); j++)
                                data[i, j] = Convert.ToDouble(row.GetValue(j));
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 컨트롤러 변수를 읽어 XCorrTable/YCorrTable에 반영한다.
        /// 개별 버튼 또는 XY 버튼에서 공통으로 호출된다.
        /// </summary>
        private bool ReadVarFromController(bool isX, bool showMessage = true)
        {
            // A connection failure shows a box here, on top of the "Not connected" text set by
            // CheckConnected.
            if (!CheckConnected())
            {
                DXMessageBox.Show("컨트롤러가 연결되지 않았습니다.",
                    "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            string varName = isX ? _corrVarNameX : _corrVarNameY;
            // target is the live correction array. The read overwrites it in place and then
            // converts it, so the other axis's table and any grid edits on it stay as they were.
            double[,] target = isX ? _xCorrData : _yCorrData;

            if (target == null) return false;

            if (!ReadVar2D(varName, target))
            {
                // The hint gives rows then columns. With defaults it reads "global real static
                // MapErr2D_X_Ax01_Zone0(5)(10)".
                string err = _acsManager.GetLastErrorString();
                DXMessageBox.Show($"변수 읽기 실패 [{varName}]\n오류: {err}\n\n" +
                    $"D-Buffer에 아래 변수를 선언하세요:\n" +
                    $"global real static {varName}({_yCount})({_xCount})",
                    "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // 컨트롤러 로드값(mm)을 UI 표시 단위로 변환
            if (_correctionUnit == CorrectionUnit.Um)
            {
                int rows = target.GetLength(0), cols = target.GetLength(1);
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                        target[r, c] = ToDisplayFromController(target[r, c]);
            }

            // Only the table for the axis just read is rebuilt.
            if (isX) XCorrTable = BuildDataTable(_xCorrData, "XCorr");
            else     YCorrTable = BuildDataTable(_yCorrData, "YCorr");

            AutoScaleRequested?.Invoke();
            if (showMessage)
                DXMessageBox.Show($"[{varName}] Read 완료.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }

        /// <summary>
        /// UI 데이터를 컨트롤러 변수에 쓴다.
        /// </summary>
        private void WriteVarToController(bool isX)
        {
            // Writes RAM values only. The single-axis Write commands add the WRITE step
            // themselves; this helper is not bound to a command here.
            if (!TryWriteVar(isX, out string err))
            {
                DXMessageBox.Show(err, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            string varName = isX ? _corrVarNameX : _corrVarNameY;
            DXMessageBox.Show($"[{varName}] Write 완료.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>Write 작업 중 Flash 저장 없이 컨트롤러에 쓰기만 수행한다.</summary>
        private bool TryWriteVar(bool isX, out string errorMsg)
        {
            errorMsg = null;

            if (!CheckConnected())
            {
                errorMsg = "컨트롤러가 연결되지 않았습니다.";
                return false;
            }

            // Syncs first so edits still only in the grid are written too.
            SyncDataFromTables();

            string varName = isX ? _corrVarNameX : _corrVarNameY;
            double[,] source = isX ? _xCorrData : _yCorrData;

            if (string.IsNullOrWhiteSpace(varName))
            {
                errorMsg = "변수명을 입력해주세요.";
                return false;
            }
            if (source == null)
            {
                errorMsg = "보정 데이터가 없습니다.";
                return false;
            }

            // Converts to millimetres before writing. In mm mode the live array is passed
            // directly.
            if (!WriteVar2D(varName, ToMmArray(source)))
            {
                string err = _acsManager.GetLastErrorString();
                errorMsg = $"변수 쓰기 실패: {varName}\n오류: {err}\n\n" +
                           $"D-Buffer에 아래 변수를 선언하세요:\n" +
                           $"global real static {varName}({_yCount})({_xCount})";
                return false;
            }

            return true;
        }

        // ── 공용 헬퍼: contents 차이 확인 (ErrorMap 명령 실행 전) ──

        private static bool IsDataDirty(double[,] uiData, double[,] ctrlData)
        {
            // Cells differing by more than 1e-9 in display units count as changed. ctrl must be at
            // least as large as uiData; both callers size it to the current counts.
            int rows = uiData.GetLength(0), cols = uiData.GetLength(1);
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    if (Math.Abs(uiData[r, c] - ctrlData[r, c]) > 1e-9) return true;
            return false;
        }

        private bool ConfirmWriteIfDirty2D()
        {
            // Compares each applied axis with its controller variable before a command that refers
            // to it. Declining the prompt still returns true, so the command then runs on the
            // controller's stored values. A failed controller read stops the command.
            bool dirtyX = false, dirtyY = false;

            if (_applyX && _xCorrData != null && !string.IsNullOrWhiteSpace(_corrVarNameX))
            {
                // A fresh array is used so the comparison never touches the live correction data.
                var ctrl = new double[_yCount, _xCount];
                if (!ReadVar2D(_corrVarNameX, ctrl))
                {
                    string xErr = _acsManager.GetLastErrorString();
                    DXMessageBox.Show($"X축 제어기 변수 읽기 실패 [{_corrVarNameX}]\n오류: {xErr}\n\n" +
                                      $"변수명 및 배열 크기({_yCount})({_xCount})를 확인해주세요.", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
                // Brings the controller copy into the display unit so it compares like with like.
                if (_correctionUnit == CorrectionUnit.Um)
                {
                    int rows = ctrl.GetLength(0), cols = ctrl.GetLength(1);
                    for (int r = 0; r < rows; r++)
                        for (int c = 0; c < cols; c++)
                            ctrl[r, c] = ToDisplayFromController(ctrl[r, c]);
                }

                dirtyX = IsDataDirty(_xCorrData, ctrl);
            }

            if (_applyY && _yCorrData != null && !string.IsNullOrWhiteSpace(_corrVarNameY))
            {
                var ctrl = new double[_yCount, _xCount];
                if (!ReadVar2D(_corrVarNameY, ctrl))
                {
                    string yErr = _acsManager.GetLastErrorString();
                    DXMessageBox.Show($"Y축 제어기 변수 읽기 실패 [{_corrVarNameY}]\n오류: {yErr}\n\n" +
                                      $"변수명 및 배열 크기({_yCount})({_xCount})를 확인해주세요.", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
                if (_correctionUnit == CorrectionUnit.Um)
                {
                    int rows = ctrl.GetLength(0), cols = ctrl.GetLength(1);
                    for (int r = 0; r < rows; r++)
                        for (int c = 0; c < cols; c++)
                            ctrl[r, c] = ToDisplayFromController(ctrl[r, c]);
                }
                dirtyY = IsDataDirty(_yCorrData, ctrl);
            }

            // Nothing differs, so the command runs without asking.
            if (!dirtyX && !dirtyY) return true;

            // Names only the axes that differ.
            string axis = dirtyX && dirtyY ? "X, Y" : dirtyX ? "X" : "Y";
            var answer = DXMessageBox.Show(
                $"UI {axis}축 보정값이 제어기에 저장된 값과 다릅니다.\n" +
                $"Write 후 적용할까요?",
                "확인", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (answer == MessageBoxResult.Yes)
            {
                // Yes writes only the axes that differ, without the WRITE step. TryWriteVar syncs
                // the grid again before writing.
                if (dirtyX && !TryWriteVar(true, out string xErr))
                { DXMessageBox.Show("X 쓰기 실패:\n" + xErr, "오류", MessageBoxButton.OK, MessageBoxImage.Error); return false; }
                if (dirtyY && !TryWriteVar(false, out string yErr))
                { DXMessageBox.Show("Y 쓰기 실패:\n" + yErr, "오류", MessageBoxButton.OK, MessageBoxImage.Error); return false; }
            }
            return true;
        }

        // =====================================================================
        // Tab 3: 보정 변수 Read/Write (개별 X, Y / XY 통합)
        // =====================================================================

        // --- 개별 X 버튼 ---

        private void ExecuteReadVarX()
        {
            // With the flash flag set, "READ <name>" is sent first. It succeeds only when
            // Transaction returns true and the reply is empty or "0"; any other reply aborts.
            // Without a connection this path returns without a message, while the plain path lets
            // ReadVarFromController show one.
            if (_isXFlash)
            {
                if (!CheckConnected()) return;
                string varName = _corrVarNameX;
                if (string.IsNullOrWhiteSpace(varName)) return;
                string recv = string.Empty;
                if (!_acsManager.Transaction($"READ {varName}", ref recv) || (!string.IsNullOrWhiteSpace(recv) && recv.Trim() != "0"))
                {
                    DXMessageBox.Show($"Read Flash 실패 [{varName}]\n{recv?.Trim()}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            ReadVarFromController(isX: true);
        }

        private void ExecuteWriteVarX()
        {
            // The values are written before WRITE, so the WRITE step works on the values just
            // sent.
            if (!TryWriteVar(isX: true, out string err))
            {
                DXMessageBox.Show(err, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (_isXFlash)
            {
                string recv = string.Empty;
                if (!_acsManager.Transaction($"WRITE {_corrVarNameX}", ref recv) || (!string.IsNullOrWhiteSpace(recv) && recv.Trim() != "0"))
                {
                    DXMessageBox.Show($"Write Flash 실패 [{_corrVarNameX}]\n{recv?.Trim()}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                DXMessageBox.Show($"[{_corrVarNameX}] Write → Flash 완료.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                DXMessageBox.Show($"[{_corrVarNameX}] Write 완료.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // --- 개별 Y 버튼 ---

        private void ExecuteReadVarY()
        {
            // Same flow as ExecuteReadVarX for the Y variable, using _isYFlash.
            if (_isYFlash)
            {
                if (!CheckConnected()) return;
                string varName = _corrVarNameY;
                if (string.IsNullOrWhiteSpace(varName)) return;
                string recv = string.Empty;
                if (!_acsManager.Transaction($"READ {varName}", ref recv) || (!string.IsNullOrWhiteSpace(recv) && recv.Trim() != "0"))
                {
                    DXMessageBox.Show($"Read Flash 실패 [{varName}]\n{recv?.Trim()}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            ReadVarFromController(isX: false);
        }

        private void ExecuteWriteVarY()
        {
            // Same flow as ExecuteWriteVarX for the Y variable, using _isYFlash.
            if (!TryWriteVar(isX: false, out string err))
            {
                DXMessageBox.Show(err, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (_isYFlash)
            {
                string recv = string.Empty;
                if (!_acsManager.Transaction($"WRITE {_corrVarNameY}", ref recv) || (!string.IsNullOrWhiteSpace(recv) && recv.Trim() != "0"))
                {
                    DXMessageBox.Show($"Write Flash 실패 [{_corrVarNameY}]\n{recv?.Trim()}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                DXMessageBox.Show($"[{_corrVarNameY}] Write → Flash 완료.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                DXMessageBox.Show($"[{_corrVarNameY}] Write 완료.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // --- XY 통합 버튼 ---

        private void ExecuteReadVarXY()
        {
            // Both names must be present before anything is sent. The message names whichever
            // names are missing.
            bool hasX = !string.IsNullOrWhiteSpace(_corrVarNameX);
            bool hasY = !string.IsNullOrWhiteSpace(_corrVarNameY);

            if (!hasX || !hasY)
            {
                string missing = !hasX && !hasY ? "X, Y 변수명을 모두 입력해주세요." : !hasX ? "X 변수명을 입력해주세요." : "Y 변수명을 입력해주세요.";
                DXMessageBox.Show(missing, "알림", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Both READ steps run before either variable is read, so a failed Y READ leaves both
            // tables unchanged.
            if (IsCorrFlash)
            {
                if (!CheckConnected()) return;

                string recvX = string.Empty;
                if (!_acsManager.Transaction($"READ {_corrVarNameX}", ref recvX) || (!string.IsNullOrWhiteSpace(recvX) && recvX.Trim() != "0"))
                { DXMessageBox.Show($"Read Flash 실패 [{_corrVarNameX}]\n{recvX?.Trim()}", "오류", MessageBoxButton.OK, MessageBoxImage.Error); return; }

                string recvY = string.Empty;
                if (!_acsManager.Transaction($"READ {_corrVarNameY}", ref recvY) || (!string.IsNullOrWhiteSpace(recvY) && recvY.Trim() != "0"))
                { DXMessageBox.Show($"Read Flash 실패 [{_corrVarNameY}]\n{recvY?.Trim()}", "오류", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            }

            // X is read before Y. If the Y read fails, X has already been replaced in the grid.
            // The combined message is shown only when both succeed.
            if (!ReadVarFromController(isX: true, showMessage: false))  return;
            if (!ReadVarFromController(isX: false, showMessage: false)) return;
            DXMessageBox.Show($"[{_corrVarNameX}] / [{_corrVarNameY}] Read 완료.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ExecuteWriteVarXY()
        {
            bool hasX = !string.IsNullOrWhiteSpace(_corrVarNameX);
            bool hasY = !string.IsNullOrWhiteSpace(_corrVarNameY);

            if (!hasX || !hasY)
            {
                string missing = !hasX && !hasY ? "X, Y 변수명을 모두 입력해주세요." : !hasX ? "X 변수명을 입력해주세요." : "Y 변수명을 입력해주세요.";
                DXMessageBox.Show(missing, "알림", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // X is written before Y. A Y failure leaves X already written to the controller.
            if (!TryWriteVar(isX: true,  out string errX)) { DXMessageBox.Show(errX, "오류", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            if (!TryWriteVar(isX: false, out string errY)) { DXMessageBox.Show(errY, "오류", MessageBoxButton.OK, MessageBoxImage.Error); return; }

            // Both WRITE steps follow only after both values are written. A failure on the Y WRITE
            // leaves X already stored.
            if (IsCorrFlash)
            {
                string recvX = string.Empty;
                if (!_acsManager.Transaction($"WRITE {_corrVarNameX}", ref recvX) || (!string.IsNullOrWhiteSpace(recvX) && recvX.Trim() != "0"))
                { DXMessageBox.Show($"Write Flash 실패 [{_corrVarNameX}]\n{recvX?.Trim()}", "오류", MessageBoxButton.OK, MessageBoxImage.Error); return; }

                string recvY = string.Empty;
                if (!_acsManager.Transaction($"WRITE {_corrVarNameY}", ref recvY) || (!string.IsNullOrWhiteSpace(recvY) && recvY.Trim() != "0"))
                { DXMessageBox.Show($"Write Flash 실패 [{_corrVarNameY}]\n{recvY?.Trim()}", "오류", MessageBoxButton.OK, MessageBoxImage.Error); return; }

                DXMessageBox.Show($"[{_corrVarNameX}] / [{_corrVarNameY}] Write → Flash 완료.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                DXMessageBox.Show($"[{_corrVarNameX}] / [{_corrVarNameY}] Write 완료.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // =====================================================================
        // Tab 3b: 위치 배열 변수 Read/Write (MapN 전용)
        // =====================================================================

        // ---- 내부 헬퍼: 컨트롤러 → UI ----
        private void ReadPosVarXFromController()
        {
            // Reads elements 0 … _xCount-1 of the position variable into a new array. Elements the
            // reply does not cover stay 0. The tables are rebuilt so labels and the chart show the
            // new positions; outside Custom mode the next geometry refresh regenerates them.
            if (!CheckConnected())
            {
                DXMessageBox.Show("컨트롤러가 연결되지 않았습니다.", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (string.IsNullOrWhiteSpace(_posVarNameX)) return;

            object raw = null;
            if (!_acsManager.ReadRealVector(_posVarNameX, 0, _xCount - 1, ref raw))
            {
                string err = _acsManager.GetLastErrorString();
                ErrorMapCmdResult = $"X 위치 읽기 실패: {_posVarNameX}";
                DXMessageBox.Show(
                    $"X 위치 변수 읽기 실패: {_posVarNameX}\n오류: {err}\n\n" +
                    $"D-Buffer에 아래 변수를 선언하세요:\n" +
                    $"global real static {_posVarNameX}({_xCount})",
                    "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // A new array is always allocated, so a shorter reply cannot leave stale positions
            // behind.
            _xPositions = new double[_xCount];
            var arr = raw as Array;
            if (arr != null)
            {
                for (int i = 0; i < arr.Length && i < _xCount; i++)
                    _xPositions[i] = Convert.ToDouble(arr.GetValue(i));
            }

            if (_xCorrData != null)
            {
                XCorrTable = BuildDataTable(_xCorrData, "XCorr");
                YCorrTable = BuildDataTable(_yCorrData, "YCorr");
            }
            ErrorMapCmdResult = $"[{_posVarNameX}] 읽기 완료 ({_xCount}점)";
            DXMessageBox.Show($"[{_posVarNameX}] Read 완료.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ReadPosVarYFromController()
        {
            if (!CheckConnected())
            {
                DXMessageBox.Show("컨트롤러가 연결되지 않았습니다.", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (string.IsNullOrWhiteSpace(_posVarNameY)) return;

            object raw = null;
            if (!_acsManager.ReadRealVector(_posVarNameY, 0, _yCount - 1, ref raw))
            {
                string err = _acsManager.GetLastErrorString();
                ErrorMapCmdResult = $"Y 위치 읽기 실패: {_posVarNameY}";
                DXMessageBox.Show(
                    $"Y 위치 변수 읽기 실패: {_posVarNameY}\n오류: {err}\n\n" +
                    $"D-Buffer에 아래 변수를 선언하세요:\n" +
                    $"global real static {_posVarNameY}({_yCount})",
                    "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Same as the X case: a new Y array, filled only as far as the reply reaches.
            _yPositions = new double[_yCount];
            var arr = raw as Array;
            if (arr != null)
            {
                for (int i = 0; i < arr.Length && i < _yCount; i++)
                    _yPositions[i] = Convert.ToDouble(arr.GetValue(i));
            }

            // Tables are rebuilt so the Y row labels show the positions just read.
            if (_yCorrData != null)
            {
                XCorrTable = BuildDataTable(_xCorrData, "XCorr");
                YCorrTable = BuildDataTable(_yCorrData, "YCorr");
            }
            ErrorMapCmdResult = $"[{_posVarNameY}] 읽기 완료 ({_yCount}점)";
            DXMessageBox.Show($"[{_posVarNameY}] Read 완료.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>UI _xPositions → 컨트롤러.</summary>
        private bool TryWritePosVarX(out string errorMsg)
        {
            errorMsg = string.Empty;
            if (!CheckConnected()) { errorMsg = "컨트롤러가 연결되지 않았습니다."; return false; }
            if (string.IsNullOrWhiteSpace(_posVarNameX)) { errorMsg = "X 위치 변수명을 입력해주세요."; return false; }

            // Uses Base + i·Step when no explicit positions exist. The second index range is given
            // as -1, -1 for this one-dimensional array.
            var pos = _xPositions ?? Enumerable.Range(0, _xCount).Select(i => _xBase + i * _xStep).ToArray();
            if (!_acsManager.WriteVariable(_posVarNameX, pos, 0, pos.Length - 1, -1, -1))
            {
                string err = _acsManager.GetLastErrorString();
                errorMsg = $"X 위치 변수 쓰기 실패: {_posVarNameX}\n오류: {err}\n\n" +
                           $"D-Buffer에 아래 변수를 선언하세요:\n" +
                           $"global real static {_posVarNameX}({_xCount})";
                return false;
            }
            return true;
        }

        private bool TryWritePosVarY(out string errorMsg)
        {
            errorMsg = string.Empty;
            if (!CheckConnected()) { errorMsg = "컨트롤러가 연결되지 않았습니다."; return false; }
            if (string.IsNullOrWhiteSpace(_posVarNameY)) { errorMsg = "Y 위치 변수명을 입력해주세요."; return false; }

            // The Y positions are written the same way as X, with the same Base + i·Step fallback.
            var pos = _yPositions ?? Enumerable.Range(0, _yCount).Select(i => _yBase + i * _yStep).ToArray();
            if (!_acsManager.WriteVariable(_posVarNameY, pos, 0, pos.Length - 1, -1, -1))
            {
                string err = _acsManager.GetLastErrorString();
                errorMsg = $"Y 위치 변수 쓰기 실패: {_posVarNameY}\n오류: {err}\n\n" +
                           $"D-Buffer에 아래 변수를 선언하세요:\n" +
                           $"global real static {_posVarNameY}({_yCount})";
                return false;
            }
            return true;
        }

        // ---- Command 핸들러 ----
        private void ExecuteReadPosVarX()
        {
            // Returns without a message when disconnected, unlike ReadPosVarXFromController, which
            // shows a box.
            if (!CheckConnected()) return;
            if (_isPosFlashX)
            {
                string recv = string.Empty;
                if (!_acsManager.Transaction($"READ {_posVarNameX}", ref recv) || (!string.IsNullOrWhiteSpace(recv) && recv.Trim() != "0"))
                {
                    DXMessageBox.Show($"Read Flash 실패 [{_posVarNameX}]\n{recv?.Trim()}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            ReadPosVarXFromController();
        }

        private void ExecuteWritePosVarX()
        {
            // Writes the positions first, then sends WRITE when the flag is set.
            if (!TryWritePosVarX(out string err))
            {
                DXMessageBox.Show(err, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (_isPosFlashX)
            {
                string recv = string.Empty;
                if (!_acsManager.Transaction($"WRITE {_posVarNameX}", ref recv) || (!string.IsNullOrWhiteSpace(recv) && recv.Trim() != "0"))
                {
                    DXMessageBox.Show($"Write Flash 실패 [{_posVarNameX}]\n{recv?.Trim()}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                DXMessageBox.Show($"[{_posVarNameX}] Write → Flash 완료.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                DXMessageBox.Show($"[{_posVarNameX}] Write 완료.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void ExecuteReadPosVarY()
        {
            // Same flow as ExecuteReadPosVarX for the Y position variable.
            if (!CheckConnected()) return;
            if (_isPosFlashY)
            {
                string recv = string.Empty;
                if (!_acsManager.Transaction($"READ {_posVarNameY}", ref recv) || (!string.IsNullOrWhiteSpace(recv) && recv.Trim() != "0"))
                {
                    DXMessageBox.Show($"Read Flash 실패 [{_posVarNameY}]\n{recv?.Trim()}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            ReadPosVarYFromController();
        }

        private void ExecuteWritePosVarY()
        {
            // Same flow as ExecuteWritePosVarX for the Y position variable.
            if (!TryWritePosVarY(out string err))
            {
                DXMessageBox.Show(err, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (_isPosFlashY)
            {
                string recv = string.Empty;
                if (!_acsManager.Transaction($"WRITE {_posVarNameY}", ref recv) || (!string.IsNullOrWhiteSpace(recv) && recv.Trim() != "0"))
                {
                    DXMessageBox.Show($"Write Flash 실패 [{_posVarNameY}]\n{recv?.Trim()}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                DXMessageBox.Show($"[{_posVarNameY}] Write → Flash 완료.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                DXMessageBox.Show($"[{_posVarNameY}] Write 완료.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // =====================================================================
        // Tab 3: CSV Import / Export
        // =====================================================================

        private void ImportCsv()
        {
            var dlg = new OpenFileDialog
            {
                Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
                Title  = "2D 보정 데이터 가져오기"
            };
            // ShowDialog returns a nullable bool; only an explicit true continues.
            if (dlg.ShowDialog() != true) return;
            try
            {
                // File and parse errors from either import path land in the catch below and are
                // shown as a message.
                var lines = File.ReadAllLines(dlg.FileName, Encoding.UTF8);
                if (lines.Length == 0)
                {
                    DXMessageBox.Show("파일이 비어 있습니다.",
                        "포맷 오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // 1 selects the current format and 0 the headerless X-only format; any other
                // number is rejected without changing state.
                int fmt = DetectCsvFormat(lines);
                if (fmt == 1)       ImportCsvFormat1(lines);
                else if (fmt == 0)  ImportCsvLegacy(lines);
                else
                {
                    DXMessageBox.Show($"지원하지 않는 CSV 포맷 버전입니다 (Format {fmt}).\n" +
                        "현재 지원 버전: 0 (구 포맷), 1",
                        "포맷 오류", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                DXMessageBox.Show("CSV 가져오기 오류: " + ex.Message,
                    "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static int DetectCsvFormat(string[] lines)
        {
            // Only the leading comment block is scanned; the first non-comment line ends the
            // search. "# Format, 1" returns 1, "# Format, 2" returns 2 and is later rejected, and
            // a file without a Format line is treated as 0.
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (string.IsNullOrEmpty(line)) continue;
                if (!line.StartsWith("#")) break;
                if (line.StartsWith("# Format", StringComparison.OrdinalIgnoreCase))
                {
                    int commaIdx = line.IndexOf(',');
                    if (commaIdx > 0 && int.TryParse(FirstCsvField(line.Substring(commaIdx + 1)), out int v))
                        return v;
                }
            }
            return 0;
        }

        private static string FirstCsvField(string s)
        {
            // Takes text up to the first comma, trimmed, so " 1, extra" gives "1". Text without a
            // comma is trimmed whole.
            int comma = s.IndexOf(',');
            return (comma >= 0 ? s.Substring(0, comma) : s).Trim();
        }

        private void ImportCsvFormat1(string[] lines)
        {
            // Every "# Key, Value" line becomes an entry, case-insensitive, with later lines
            // overriding earlier ones. "# XBase, -50.000000" gives key "XBase" and value
            // "-50.000000". Section markers and lines with the comma at position 0 or 1 are
            // skipped.
            var meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (string.IsNullOrEmpty(line) || !line.StartsWith("#")) continue;
                if (line == "# ---" || line.StartsWith("# --- ")) continue;
                int comma = line.IndexOf(',');
                if (comma <= 1) continue;
                string key = line.Substring(1, comma - 1).Trim();
                string val = FirstCsvField(line.Substring(comma + 1));
                if (!string.IsNullOrEmpty(key)) meta[key] = val;
            }

            // A missing or unparsable Mode keeps the current mode. Enum.IsDefined rejects numbers
            // with no matching ErrorMapMode value before anything changes.
            int modeInt = CsvMetaInt(meta, "Mode", (int)_selectedMode);
            if (!Enum.IsDefined(typeof(ErrorMapMode), modeInt))
            {
                DXMessageBox.Show($"유효하지 않은 Mode 값입니다: {modeInt}\n올바른 값: 0 (Uniform), 1 (NonUniform), 2 (Alignment)",
                    "포맷 오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            bool isMapAMode = modeInt == (int)ErrorMapMode.Alignment;

            // 데이터 섹션 마커 사전 확인 — 잘못된 파일(예: 1D 파일) 방지
            if (!isMapAMode)
            {
                // Any comment line containing the text XCorr or YCorr counts, not only the exact
                // "# --- XCorr ---" marker.
                bool hasXCorr = false, hasYCorr = false;
                foreach (string raw in lines)
                {
                    string l = raw.Trim();
                    if (l.StartsWith("#") && l.Contains("XCorr")) hasXCorr = true;
                    if (l.StartsWith("#") && l.Contains("YCorr")) hasYCorr = true;
                    if (hasXCorr && hasYCorr) break;
                }
                if (!hasXCorr || !hasYCorr)
                {
                    string missing = (!hasXCorr && !hasYCorr) ? "XCorr, YCorr"
                                   : (!hasXCorr)              ? "XCorr"
                                                              : "YCorr";
                    DXMessageBox.Show(
                        $"필수 데이터 섹션이 없습니다: {missing}\n" +
                        "2D Format 1 파일에는 '# --- XCorr ---' 와 '# --- YCorr ---' 마커가 필요합니다.\n" +
                        "1D 파일을 잘못 선택한 것은 아닌지 확인하세요.",
                        "포맷 오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // Every setting missing from the file falls back to the node's current value.
            // ApplyX/ApplyY are not in the file and stay as they are. Counts below 2 are raised to
            // 2 later by ApplyFromConfig.
            var nodeCfg = new ErrorMap2DNodeConfig
            {
                DisplayName      = DisplayName,
                Zone             = CsvMetaInt(meta, "Zone",           Zone),
                XAxis            = CsvMetaInt(meta, "XAxis",          _xAxis),
                YAxis            = CsvMetaInt(meta, "YAxis",          _yAxis),
                Mode             = modeInt,
                ApplyX           = _applyX,
                ApplyY           = _applyY,
                XBase            = CsvMetaDbl(meta, "XBase",          _xBase),
                XStep            = CsvMetaDbl(meta, "XStep",          _xStep),
                XCount           = CsvMetaInt(meta, "XCount",         Math.Max(2, _xCount)),
                YBase            = CsvMetaDbl(meta, "YBase",          _yBase),
                YStep            = CsvMetaDbl(meta, "YStep",          _yStep),
                YCount           = CsvMetaInt(meta, "YCount",         Math.Max(2, _yCount)),
                AngleRad         = CsvMetaDbl(meta, "AngleRad",       _angleRad),
                CorrVarNameX     = meta.TryGetValue("VarNameX",       out string vx) && !string.IsNullOrWhiteSpace(vx)
                                        ? vx : _corrVarNameX,
                CorrVarNameY     = meta.TryGetValue("VarNameY",       out string vy) && !string.IsNullOrWhiteSpace(vy)
                                        ? vy : _corrVarNameY,
                PosVarNameX      = meta.TryGetValue("PosVarNameX",    out string px) && !string.IsNullOrWhiteSpace(px)
                                        ? px : _posVarNameX,
                PosVarNameY      = meta.TryGetValue("PosVarNameY",    out string py) && !string.IsNullOrWhiteSpace(py)
                                        ? py : _posVarNameY,
                CorrectionUnit   = CsvMetaInt(meta, "CorrectionUnit", (int)_correctionUnit)
            };

            // ApplyFromConfig resizes the arrays, keeping overlapping old values, before the data
            // rows are parsed. Cells the file does not supply keep their previous values.
            ApplyFromConfig(nodeCfg);

            if (isMapAMode)
            {
                DXMessageBox.Show("설정 정보를 가져왔습니다. (MAPA 모드 — 보정 데이터 없음)",
                    "완료", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Parsing is a small state machine: a comment line containing XCorr switches rows to
            // the X array, one containing YCorr to the Y array. Rows beyond _yCount and cells
            // beyond _xCount are ignored, and unparsable cells keep their old value. Values are
            // taken in the display unit restored from the file, with no conversion.
            bool inX = false, inY = false;
            int xRow = 0, yRow = 0;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (string.IsNullOrWhiteSpace(line)) continue;
                if (line.StartsWith("#"))
                {
                    // XCorr is tested first, so a comment naming both switches to X.
                    if      (line.Contains("XCorr")) { inX = true;  inY = false; }
                    else if (line.Contains("YCorr")) { inX = false; inY = true;  }
                    continue;
                }
                string[] vals = line.Split(',');
                if (inX && _xCorrData != null && xRow < _yCount)
                {
                    for (int col = 0; col < vals.Length && col < _xCount; col++)
                        if (double.TryParse(vals[col].Trim(), NumberStyles.Float,
                                CultureInfo.InvariantCulture, out double v)) _xCorrData[xRow, col] = v;
                    xRow++;
                }
                else if (inY && _yCorrData != null && yRow < _yCount)
                {
                    for (int col = 0; col < vals.Length && col < _xCount; col++)
                        if (double.TryParse(vals[col].Trim(), NumberStyles.Float,
                                CultureInfo.InvariantCulture, out double v)) _yCorrData[yRow, col] = v;
                    yRow++;
                }
            }

            // Rebuilt even on failure, so the grid shows whatever was parsed.
            XCorrTable = BuildDataTable(_xCorrData, "XCorr");
            YCorrTable = BuildDataTable(_yCorrData, "YCorr");
            // xRow and yRow never exceed _yCount. A mismatch warning therefore always means the
            // file had fewer rows than expected.
            if (xRow == 0 || yRow == 0)
            {
                string missing = (xRow == 0 && yRow == 0) ? "XCorr, YCorr" : (xRow == 0) ? "XCorr" : "YCorr";
                DXMessageBox.Show(
                    $"데이터를 읽지 못했습니다: {missing} 섹션\n" +
                    "섹션 마커('# --- XCorr ---') 아래에 숫자로 이루어진 CSV 데이터 행이 있는지 확인하세요.",
                    "가져오기 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                var warnings = new System.Text.StringBuilder();
                if (xRow != _yCount) warnings.AppendLine($"XCorr 행 불일치: 기대 {_yCount}행 → 실제 {xRow}행 파싱됨");
                if (yRow != _yCount) warnings.AppendLine($"YCorr 행 불일치: 기대 {_yCount}행 → 실제 {yRow}행 파싱됨");
                string msg = $"보정 데이터를 가져왔습니다.\nXCorr: {xRow}행 / YCorr: {yRow}행\n설정 정보도 함께 복원되었습니다.";
                if (warnings.Length > 0) msg += "\n\n[경고]\n" + warnings.ToString().TrimEnd();
                AutoScaleRequested?.Invoke();
                DXMessageBox.Show(msg,
                    warnings.Length > 0 ? "완료 (경고 있음)" : "완료",
                    MessageBoxButton.OK,
                    warnings.Length > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
        }

        private void ImportCsvLegacy(string[] lines)
        {
            // Headerless files fill only the X correction, row by row, up to _yCount rows. The
            // grid is not resized and no setting changes.
            if (_xCorrData == null) return;
            int row = 0;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                if (row >= _yCount) break;
                string[] vals = line.Split(',');
                for (int col = 0; col < vals.Length && col < _xCount; col++)
                    if (double.TryParse(vals[col].Trim(), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out double v)) _xCorrData[row, col] = v;
                row++;
            }
            if (row == 0)
            {
                DXMessageBox.Show(
                    "데이터를 읽지 못했습니다.\n각 행은 쉼표로 구분된 숫자 배열이어야 합니다.\n" +
                    "예: 0.000000, 0.001000, 0.002000, ...",
                    "가져오기 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                XCorrTable = BuildDataTable(_xCorrData, "XCorr");
                AutoScaleRequested?.Invoke();
                DXMessageBox.Show($"구 포맷 CSV — X 보정에 {row}행을 가져왔습니다.\nY 보정은 변경되지 않았습니다.",
                    "완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void ExportCsv()
        {
            // Syncs first so the file holds the latest grid edits. The default file name for axes
            // 0/1, Zone 0 is "MapErr2D_Ax01_Zone0.csv".
            SyncDataFromTables();

            var dlg = new SaveFileDialog
            {
                Filter   = "CSV Files (*.csv)|*.csv",
                FileName = $"MapErr2D_Ax{_xAxis}{_yAxis}_Zone{Zone}.csv",
                Title    = "2D 보정 데이터 내보내기"
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                var sb = new StringBuilder();
                // The Format line is written first so DetectCsvFormat finds it before any data
                // row. Numbers use F6 and the invariant culture so the import parses them the same
                // way on any locale.
                sb.AppendLine($"# Format, {CsvFormatVersion}");
                sb.AppendLine($"# Mode, {(int)_selectedMode}");
                sb.AppendLine($"# XAxis, {_xAxis}");
                sb.AppendLine($"# YAxis, {_yAxis}");
                sb.AppendLine($"# Zone, {Zone}");
                sb.AppendLine($"# CorrectionUnit, {(int)_correctionUnit}");
                // Grid settings and variable names are written only for table modes. Alignment
                // writes the angle instead. Position variable names are added only for Custom
                // mode.
                if (_selectedMode != ErrorMapMode.Alignment)
                {
                    sb.AppendLine("# XBase, "  + _xBase.ToString("F6",  CultureInfo.InvariantCulture));
                    sb.AppendLine("# XStep, "  + _xStep.ToString("F6",  CultureInfo.InvariantCulture));
                    sb.AppendLine($"# XCount, {_xCount}");
                    sb.AppendLine("# YBase, "  + _yBase.ToString("F6",  CultureInfo.InvariantCulture));
                    sb.AppendLine("# YStep, "  + _yStep.ToString("F6",  CultureInfo.InvariantCulture));
                    sb.AppendLine($"# YCount, {_yCount}");
                    sb.AppendLine("# VarNameX, " + _corrVarNameX);
                    sb.AppendLine("# VarNameY, " + _corrVarNameY);
                    if (_selectedMode == ErrorMapMode.Custom)
                    {
                        sb.AppendLine("# PosVarNameX, " + _posVarNameX);
                        sb.AppendLine("# PosVarNameY, " + _posVarNameY);
                    }
                }
                else
                {
                    sb.AppendLine("# AngleRad, " + _angleRad.ToString("F8", CultureInfo.InvariantCulture));
                }

                // Values are written in the display unit together with the CorrectionUnit code
                // above, so an import restores both consistently.
                if (_selectedMode != ErrorMapMode.Alignment && _xCorrData != null && _yCorrData != null)
                {
                    sb.AppendLine("# --- XCorr ---");
                    for (int r = 0; r < _yCount; r++)
                    {
                        var vals = new string[_xCount];
                        for (int c = 0; c < _xCount; c++)
                            vals[c] = _xCorrData[r, c].ToString("F6", CultureInfo.InvariantCulture);
                        sb.AppendLine(string.Join(",", vals));
                    }
                    sb.AppendLine("# --- YCorr ---");
                    for (int r = 0; r < _yCount; r++)
                    {
                        var vals = new string[_xCount];
                        for (int c = 0; c < _xCount; c++)
                            vals[c] = _yCorrData[r, c].ToString("F6", CultureInfo.InvariantCulture);
                        sb.AppendLine(string.Join(",", vals));
                    }
                }
                File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
                DXMessageBox.Show("내보내기 완료.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                DXMessageBox.Show("CSV 내보내기 오류: " + ex.Message,
                    "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // =====================================================================
        // CSV 메타 파싱 헬퍼
        // =====================================================================

        private static int    CsvMetaInt(Dictionary<string, string> m, string k, int    def) { return m.TryGetValue(k, out string s) && int.TryParse(s, out int v) ? v : def; }
        /// <summary>
        /// Missing keys and unparsable text return the default. Doubles are parsed with the
        /// invariant culture to match the F6 export; CsvMetaInt uses the current culture.
        /// </summary>
        private static double CsvMetaDbl(Dictionary<string, string> m, string k, double def) { return m.TryGetValue(k, out string s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : def; }
        /// <summary>
        /// Only the exact text "1" counts as true; any other present value is false.
        /// </summary>
        private static bool   CsvMetaBool(Dictionary<string, string> m, string k, bool   def) { return m.TryGetValue(k, out string s) ? s.Trim() == "1" : def; }

        public event Action DecompTrackingUpdated;

        /// <summary>
        /// 실시간 분해량 모드 활성화 여부.
        /// true: 매 폴링마다 X/Y 의 RPOS·DECOMP 를 갱신하고 DecompTrackingUpdated 이벤트를 발생시킨다.
        /// </summary>
        public bool IsDecompTracking
        {
            // The poll tick reads this flag; stored values are updated only while it is true.
            get => _isDecompTracking;
            set => SetProperty(ref _isDecompTracking, value, () => IsDecompTracking);
        }

        /// <summary>
        /// 최근 폴링에서 X/Y 두 축의 RPOS와 DECOMP를 모두 읽었을 때 true.
        /// </summary>
        public bool TryGetCurrentDecompTracking(out double rposX, out double rposY, out double decompX, out double decompY)
        {
            // Returns the last stored values even if tracking has since been turned off. The flag
            // is cleared only by ClearDecompTracking.
            rposX   = _currentRposX;
            rposY   = _currentRposY;
            decompX = _currentDecompX;
            decompY = _currentDecompY;
            return _hasCurrentDecomp;
        }

        /// <summary>이전 분해량 값을 클리어하고 갱신 이벤트를 발생시킨다.</summary>
        public void ClearDecompTracking()
        {
            // The stored numbers stay; only the flag drops, so readers see "no data" until the
            // next full poll.
            _hasCurrentDecomp = false;
            DecompTrackingUpdated?.Invoke();
        }

        public bool IsMonitoring
        {
            // Set by StartMonitor and StopMonitor so the view can show whether polling runs.
            get => _isMonitoring;
            private set => SetProperty(ref _isMonitoring, value, () => IsMonitoring);
        }

        // ── Status Monitor 표시 프로퍼티 ────────────────────────────────

        /// <summary>X축 번호 (예: "X Axis 0") — Scope 타일에 표시</summary>
        public string StatusXAxisHeader => $"X Axis {_xAxis}";

        /// <summary>Y축 번호 (예: "Y Axis 1") — Scope 타일에 표시</summary>
        public string StatusYAxisHeader => $"Y Axis {_yAxis}";

        // X축 실시간 상태 값
        public string StatusXApos    { get => _statusXApos;    private set => SetProperty(ref _statusXApos,    value, () => StatusXApos); }
        /// <summary>
        /// Each status string is formatted with the status decimal places and keeps its last value
        /// when a read fails on a tick.
        /// </summary>
        public string StatusXFpos    { get => _statusXFpos;    private set => SetProperty(ref _statusXFpos,    value, () => StatusXFpos); }
        public string StatusXEpos    { get => _statusXEpos;    private set => SetProperty(ref _statusXEpos,    value, () => StatusXEpos); }
        public string StatusXDecomp  { get => _statusXDecomp;  private set => SetProperty(ref _statusXDecomp,  value, () => StatusXDecomp); }
        public string StatusXRposcomp { get => _statusXRposcomp; private set => SetProperty(ref _statusXRposcomp, value, () => StatusXRposcomp); }
        public string StatusXRpos     { get => _statusXRpos;     private set => SetProperty(ref _statusXRpos,     value, () => StatusXRpos); }

        // Y축 실시간 상태 값
        public string StatusYApos    { get => _statusYApos;    private set => SetProperty(ref _statusYApos,    value, () => StatusYApos); }
        public string StatusYFpos    { get => _statusYFpos;    private set => SetProperty(ref _statusYFpos,    value, () => StatusYFpos); }
        public string StatusYEpos    { get => _statusYEpos;    private set => SetProperty(ref _statusYEpos,    value, () => StatusYEpos); }
        public string StatusYDecomp  { get => _statusYDecomp;  private set => SetProperty(ref _statusYDecomp,  value, () => StatusYDecomp); }
        public string StatusYRposcomp { get => _statusYRposcomp; private set => SetProperty(ref _statusYRposcomp, value, () => StatusYRposcomp); }
        public string StatusYRpos     { get => _statusYRpos;     private set => SetProperty(ref _statusYRpos,     value, () => StatusYRpos); }

        // ── Scope 타일 인디케이터 ────────────────────────────────────────

        public bool StatusXEnable  { get => _statusXEnable;  private set => SetProperty(ref _statusXEnable,  value, () => StatusXEnable); }
        /// <summary>
        /// Set from the motor state flags on each tick that refreshes the axis status. The Scope
        /// toggles read Enable and Move to decide what to do.
        /// </summary>
        public bool StatusXInPos   { get => _statusXInPos;   private set => SetProperty(ref _statusXInPos,   value, () => StatusXInPos); }
        public bool StatusXMove    { get => _statusXMove;    private set => SetProperty(ref _statusXMove,    value, () => StatusXMove); }
        public bool StatusXAccel   { get => _statusXAccel;   private set => SetProperty(ref _statusXAccel,   value, () => StatusXAccel); }

        public bool StatusYEnable  { get => _statusYEnable;  private set => SetProperty(ref _statusYEnable,  value, () => StatusYEnable); }
        public bool StatusYInPos   { get => _statusYInPos;   private set => SetProperty(ref _statusYInPos,   value, () => StatusYInPos); }
        public bool StatusYMove    { get => _statusYMove;    private set => SetProperty(ref _statusYMove,    value, () => StatusYMove); }
        public bool StatusYAccel   { get => _statusYAccel;   private set => SetProperty(ref _statusYAccel,   value, () => StatusYAccel); }

        // =====================================================================
        // Tab 0: 이동 프로파일
        // =====================================================================

        // ---- 테스트 이동 설정 ----
        public double TestVelocity     { get => _testVelocity;     set => SetProperty(ref _testVelocity,     value, () => TestVelocity); }
        /// <summary>
        /// Combined profile fields. ExecuteReadProfileX fills them from the X axis;
        /// ExecuteWriteProfile sends them to both axes.
        /// </summary>
        public double TestAcceleration { get => _testAcceleration; set => SetProperty(ref _testAcceleration, value, () => TestAcceleration); }
        public double TestDeceleration { get => _testDeceleration; set => SetProperty(ref _testDeceleration, value, () => TestDeceleration); }
        public double TestKillDecel    { get => _testKillDecel;    set => SetProperty(ref _testKillDecel,    value, () => TestKillDecel); }
        public double TestJerk         { get => _testJerk;         set => SetProperty(ref _testJerk,         value, () => TestJerk); }

        public double TestXTargetPosition { get => _testXTargetPosition; set => SetProperty(ref _testXTargetPosition, value, () => TestXTargetPosition); }
        public double TestYTargetPosition { get => _testYTargetPosition; set => SetProperty(ref _testYTargetPosition, value, () => TestYTargetPosition); }

        // ---- X축 개별 프로파일 ----
        public double TestXVelocity  { get => _testXVelocity;  set => SetProperty(ref _testXVelocity,  value, () => TestXVelocity); }
        /// <summary>
        /// One value drives both acceleration and deceleration, so writing 50 makes both 50. The
        /// setter compares by hand and raises only its own name.
        /// </summary>
        public double TestXAccelDecel { get => _testXAcceleration; set { if (_testXAcceleration == value) return; _testXAcceleration = value; _testXDeceleration = value; RaisePropertyChanged(() => TestXAccelDecel); } }
        public double TestXKillDecel { get => _testXKillDecel; set => SetProperty(ref _testXKillDecel, value, () => TestXKillDecel); }
        public double TestXJerk      { get => _testXJerk;      set => SetProperty(ref _testXJerk,      value, () => TestXJerk); }

        // ---- Y축 개별 프로파일 ----
        public double TestYVelocity  { get => _testYVelocity;  set => SetProperty(ref _testYVelocity,  value, () => TestYVelocity); }
        /// <summary>
        /// Same single-value behaviour for the Y axis: one number sets both acceleration and
        /// deceleration.
        /// </summary>
        public double TestYAccelDecel { get => _testYAcceleration; set { if (_testYAcceleration == value) return; _testYAcceleration = value; _testYDeceleration = value; RaisePropertyChanged(() => TestYAccelDecel); } }
        public double TestYKillDecel { get => _testYKillDecel; set => SetProperty(ref _testYKillDecel, value, () => TestYKillDecel); }
        public double TestYJerk      { get => _testYJerk;      set => SetProperty(ref _testYJerk,      value, () => TestYJerk); }

        // =====================================================================
        // Tab 0: 실시간 상태 폴링
        // =====================================================================

        private void StartMonitor()
        {
            // The timer and its Tick handler are created once and reused. DispatcherTimer ticks on
            // the dispatcher thread, so the handler can set bound properties directly.
            if (_statusTimer == null)
            {
                _statusTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(_statusUpdateIntervalMs)
                };
                _statusTimer.Tick += OnStatusTimerTick;
            }
            _statusTimer.Start();
            IsMonitoring = true;
        }

        private void StopMonitor()
        {
            // Resets every tile to "---" or false, so toggle buttons then act as if the axes were
            // disabled and idle. Decomposition tracking values are left as they are.
            _statusTimer?.Stop();
            IsMonitoring = false;

            // 표시 값 초기화
            StatusXApos    = "---";
            StatusXFpos    = "---";
            StatusXEpos    = "---";
            StatusXDecomp  = "---";
            StatusXRposcomp = "---";
            StatusXRpos     = "---";
            StatusXEnable  = false;
            StatusXInPos   = false;
            StatusXMove    = false;
            StatusXAccel   = false;

            StatusYApos    = "---";
            StatusYFpos    = "---";
            StatusYEpos    = "---";
            StatusYDecomp  = "---";
            StatusYRposcomp = "---";
            StatusYRpos     = "---";
            StatusYEnable  = false;
            StatusYInPos   = false;
            StatusYMove    = false;
            StatusYAccel   = false;
        }

        private void OnStatusTimerTick(object sender, EventArgs e)
        {
            // Ticks are skipped while disconnected; displayed values are not reset here.
            if (_acsManager == null || !_acsManager.IsConnected) return;

            // With 4 decimal places this is "F4", so 12.3 shows as "12.3000".
            string fmt = $"F{_statusDecimalPlaces}";

            // ── X 축 위치값 ──
            int xAxis = _xAxis;
            // EPOS and DECOMP are read before the other values because their success flags are
            // needed again for the tracking update at the end.
            double epos, decomp;
            bool eposOkX   = _acsManager.ReadRealScalar("EPOS",    xAxis, out epos);
            bool decompOkX = _acsManager.ReadRealScalar("DECOMP",  xAxis, out decomp);

            if (_acsManager.ReadRealScalar("APOS",    xAxis, out double apos))
                StatusXApos = apos.ToString(fmt);
            if (eposOkX)
                StatusXEpos = epos.ToString(fmt);
            if (decompOkX)
                StatusXDecomp = decomp.ToString(fmt);
            if (_acsManager.ReadRealScalar("RPOSCOMP", xAxis, out double rposcompX))
                StatusXRposcomp = rposcompX.ToString(fmt);

            // ── X 축 드라이브 상태 (Enable·InPos·Move·Acc/Dec 인디케이터용) ────
            bool xFresh = _acsManager.UpdateAxisStatus(xAxis);
            // UpdateAxisStatus returns whether the cached axis status was refreshed. RPOS and FPOS
            // come from that cache rather than from separate scalar reads.
            if (xFresh)
            {
                var xState = _acsManager.axisStatus[xAxis].MotorStateFlags;

                StatusXEnable = xState.HasFlag(MotorStates.MST_ENABLE);
                StatusXInPos  = xState.HasFlag(MotorStates.MST_INPOS);
                StatusXMove   = xState.HasFlag(MotorStates.MST_MOVE);
                StatusXAccel  = xState.HasFlag(MotorStates.MST_ACC);

                StatusXRpos = _acsManager.axisStatus[xAxis].RPosition.ToString(fmt);
                StatusXFpos = _acsManager.axisStatus[xAxis].FPosition.ToString(fmt);
            }

            // ── Y 축 위치값 ──────
            int yAxis = _yAxis;
            // The Y axis is read with the same sequence as X, keeping its own success flags.
            bool eposOkY   = _acsManager.ReadRealScalar("EPOS",    yAxis, out double eposY);
            bool decompOkY = _acsManager.ReadRealScalar("DECOMP",  yAxis, out double decompY);

            if (_acsManager.ReadRealScalar("APOS",    yAxis, out double aposY))
                StatusYApos = aposY.ToString(fmt);
            if (eposOkY)
                StatusYEpos = eposY.ToString(fmt);
            if (decompOkY)
                StatusYDecomp = decompY.ToString(fmt);
            if (_acsManager.ReadRealScalar("RPOSCOMP", yAxis, out double rposcompY))
                StatusYRposcomp = rposcompY.ToString(fmt);

            // ── Y 축 드라이브 상태 ─────────────────────
            bool yFresh = _acsManager.UpdateAxisStatus(yAxis);
            // The Y tiles and the RPOS/FPOS text are updated only when the cached status for Y was
            // refreshed.
            if (yFresh)
            {
                var yState = _acsManager.axisStatus[yAxis].MotorStateFlags;

                StatusYEnable = yState.HasFlag(MotorStates.MST_ENABLE);
                StatusYInPos  = yState.HasFlag(MotorStates.MST_INPOS);
                StatusYMove   = yState.HasFlag(MotorStates.MST_MOVE);
                StatusYAccel  = yState.HasFlag(MotorStates.MST_ACC);

                StatusYRpos = _acsManager.axisStatus[yAxis].RPosition.ToString(fmt);
                StatusYFpos = _acsManager.axisStatus[yAxis].FPosition.ToString(fmt);
            }

            // ── 실시간 분해 추적 신호 ────────────────────
            // IsDecompTracking = true 이고 RPOS + DECOMP 를 모두 읽었을 때만 신호 전송
            if (_isDecompTracking && decompOkX && decompOkY && xFresh && yFresh)
            {
                // Values are stored only when tracking is on, both DECOMP reads succeeded and both
                // status caches were refreshed this tick. Otherwise the previous pair stays, so
                // listeners never get a mixed X/Y pair.
                _currentRposX   = _acsManager.axisStatus[xAxis].RPosition;
                _currentRposY   = _acsManager.axisStatus[yAxis].RPosition;
                _currentDecompX = decomp;
                _currentDecompY = decompY;
                _hasCurrentDecomp = true;
                DecompTrackingUpdated?.Invoke();
            }
        }

        // =====================================================================
        // Tab 0: Enable / Disable / Fault Clear
        // =====================================================================

        private void ExecuteEnable()
        {
            // Both axes are attempted even when X fails. Each failure shows its own message with
            // the manager's last error.
            if (_acsManager == null) return;
            if (!_acsManager.Enable(_xAxis))
                DXMessageBox.Show("X축 Enable 실패: " + _acsManager.GetLastErrorString(),
                    "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            if (!_acsManager.Enable(_yAxis))
                DXMessageBox.Show("Y축 Enable 실패: " + _acsManager.GetLastErrorString(),
                    "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void ExecuteDisable()
        {
            if (_acsManager == null) return;
            // Disable results are not checked.
            _acsManager.Disable(_xAxis);
            _acsManager.Disable(_yAxis);
        }

        private void ExecuteFaultClear()
        {
            if (_acsManager == null) return;
            _acsManager.FaultClear(_xAxis);
            _acsManager.FaultClear(_yAxis);
        }

        // =====================================================================
        // Tab 0: 프로파일 읽기 / 쓰기
        // =====================================================================

        private void ExecuteReadProfile()
        {
            // X first. The X read also fills the combined profile fields.
            ExecuteReadProfileX();
            ExecuteReadProfileY();
        }

        private void ExecuteWriteProfile()
        {
            if (_acsManager == null) return;

            // Sends the combined profile to both axes, leaving the per-axis fields untouched.
            var profile = new MoveProfile
            {
                Velocity         = _testVelocity,
                Acceleration     = _testAcceleration,
                Deceleration     = _testDeceleration,
                killDeceleration = _testKillDecel,
                Jerk             = _testJerk
            };

            _acsManager.WriteMoveProfile(_xAxis, profile);
            _acsManager.WriteMoveProfile(_yAxis, profile);
        }

        // =====================================================================
        // Tab 0: Move 명령
        // =====================================================================

        private void ExecuteMove()
        {
            if (_acsManager == null)
            {
                DXMessageBox.Show("컨트롤러가 연결되지 않았습니다.",
                    "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // 이동 전 X, Y 축 프로파일 변경값을 컨트롤러에 각각 쓴다.
            ExecuteWriteProfileX();
            // The per-axis profiles are written before ToPoint so the move uses the values
            // currently shown.
            ExecuteWriteProfileY();

            _acsManager.ToPoint(_xAxis, _testXTargetPosition, false);
            _acsManager.ToPoint(_yAxis, _testYTargetPosition, false);
        }

        private void ExecuteHaltAxis()
        {
            if (_acsManager == null) return;
            _acsManager.Halt(_xAxis);
            _acsManager.Halt(_yAxis);
        }

        // =====================================================================
        // Tab 5 Scope: 즉시 토글 명령
        // =====================================================================

        private void ExecuteToggleEnableX()
        {
            if (_acsManager == null) return;
            // Decides from the last polled Enable flag, not from a fresh read. With polling
            // stopped the flag is false, so a press always tries to enable.
            if (_statusXEnable)
                _acsManager.Disable(_xAxis);
            else if (!_acsManager.Enable(_xAxis))
                DXMessageBox.Show("X축 Enable 실패: " + _acsManager.GetLastErrorString(),
                    "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void ExecuteToggleEnableY()
        {
            if (_acsManager == null) return;
            if (_statusYEnable)
                _acsManager.Disable(_yAxis);
            else if (!_acsManager.Enable(_yAxis))
                DXMessageBox.Show("Y축 Enable 실패: " + _acsManager.GetLastErrorString(),
                    "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void ExecuteToggleMoveX()
        {
            if (_acsManager == null) return;
            // Uses the last polled Move flag: a moving axis is halted; otherwise its profile is
            // written and it moves to the X target.
            if (_statusXMove)
                _acsManager.Halt(_xAxis);
            else
            {
                ExecuteWriteProfileX();
                _acsManager.ToPoint(_xAxis, _testXTargetPosition, false);
            }
        }

        private void ExecuteToggleMoveY()
        {
            if (_acsManager == null) return;
            // Same decision for Y, using the last polled Y Move flag and the Y target.
            if (_statusYMove)
                _acsManager.Halt(_yAxis);
            else
            {
                ExecuteWriteProfileY();
                _acsManager.ToPoint(_yAxis, _testYTargetPosition, false);
            }
        }

        // =====================================================================
        // 독립 프로파일 Command 핸들러
        // =====================================================================

        private void ExecuteReadProfileX()
        {
            if (_acsManager == null) return;
            // The acceleration and deceleration fields are set first. The TestXAccelDecel setter
            // then sees an equal value and returns, instead of copying acceleration over the
            // controller's separate deceleration. The combined profile is filled from the X axis
            // as well.
            if (!_acsManager.ReadMoveProfile(_xAxis)) return;
            var p = _acsManager.moveProfile[_xAxis];
            _testXAcceleration = p.Acceleration;
            _testXDeceleration = p.Deceleration;
            TestXVelocity  = p.Velocity;
            TestXAccelDecel = p.Acceleration;
            TestXKillDecel = p.killDeceleration;
            TestXJerk      = p.Jerk;
            TestVelocity     = p.Velocity;
            TestAcceleration = p.Acceleration;
            TestDeceleration = p.Deceleration;
            TestKillDecel    = p.killDeceleration;
            TestJerk         = p.Jerk;
        }

        private void ExecuteReadProfileY()
        {
            if (_acsManager == null) return;
            if (!_acsManager.ReadMoveProfile(_yAxis)) return;
            var p = _acsManager.moveProfile[_yAxis];
            // Same ordering as for X, so the Y axis keeps its own deceleration. The combined
            // profile is not touched here.
            _testYAcceleration = p.Acceleration;
            _testYDeceleration = p.Deceleration;
            TestYVelocity  = p.Velocity;
            TestYAccelDecel = p.Acceleration;
            TestYKillDecel = p.killDeceleration;
            TestYJerk      = p.Jerk;
        }

        private void ExecuteWriteProfileX()
        {
            if (_acsManager == null) return;
            // Sends the per-axis X fields. Acceleration and deceleration carry whatever the single
            // AccelDecel edit or the last read left in them.
            var profile = new MoveProfile
            {
                Velocity         = _testXVelocity,
                Acceleration     = _testXAcceleration,
                Deceleration     = _testXDeceleration,
                killDeceleration = _testXKillDecel,
                Jerk             = _testXJerk
            };
            _acsManager.WriteMoveProfile(_xAxis, profile);
        }

        private void ExecuteWriteProfileY()
        {
            if (_acsManager == null) return;
            var profile = new MoveProfile
            {
                Velocity         = _testYVelocity,
                Acceleration     = _testYAcceleration,
                Deceleration     = _testYDeceleration,
                killDeceleration = _testYKillDecel,
                Jerk             = _testYJerk
            };
            _acsManager.WriteMoveProfile(_yAxis, profile);
        }

        // =====================================================================
        // Jog 버튼
        // =====================================================================

        /// <summary>
        /// Jog 시작. positive=true 이면 양(+) 방향, false 이면 음(-) 방향.
        /// isY=false 이면 X 축, true 이면 Y 축.
        /// </summary>
        public void StartJog(bool isY, bool positive)
        {
            // Writes the axis profile first so the jog uses the current settings, then jogs at
            // that axis's velocity in the requested direction.
            if (_acsManager == null) return;

            // 이동 전 해당 축 프로파일 변경값을 컨트롤러에 쓴다.
            if (isY) ExecuteWriteProfileY();
            else     ExecuteWriteProfileX();

            int axis     = isY ? _yAxis      : _xAxis;
            double vel   = isY ? _testYVelocity : _testXVelocity;
            _acsManager.Jog(axis, positive, vel);
        }

        /// <summary>
        /// Jog 정지.
        /// isY=false 이면 X 축, true 이면 Y 축.
        /// </summary>
        public void StopJog(bool isY)
        {
            if (_acsManager == null) return;
            // Stopping a jog is a plain Halt of the chosen axis.
            _acsManager.Halt(isY ? _yAxis : _xAxis);
        }

        // =====================================================================
        // 설정 복원
        // =====================================================================

        internal void ApplyFromConfig(ErrorMap2DNodeConfig nodeCfg)
        {
            // Fields are written directly instead of through the setters. The setters would sync
            // tables and rebuild on each step of a half-applied configuration. Notices are raised
            // once everything is set, and RebuildTables runs once at the end.
            DisplayName = nodeCfg.DisplayName;
            Zone        = nodeCfg.Zone;
            _xAxis      = nodeCfg.XAxis;
            _yAxis      = nodeCfg.YAxis;
            _selectedMode = (ErrorMapMode)nodeCfg.Mode;
            _applyX     = nodeCfg.ApplyX;
            _applyY     = nodeCfg.ApplyY;
            _xBase      = nodeCfg.XBase;
            _xStep      = nodeCfg.XStep;
            // Counts below 2 are raised to 2, as in the XCount/YCount setters. Mode and unit
            // numbers are cast without checking.
            _xCount     = nodeCfg.XCount < 2 ? 2 : nodeCfg.XCount;
            _yBase      = nodeCfg.YBase;
            _yStep      = nodeCfg.YStep;
            _yCount     = nodeCfg.YCount < 2 ? 2 : nodeCfg.YCount;
            _angleRad        = nodeCfg.AngleRad;
            _correctionUnit  = (CorrectionUnit)nodeCfg.CorrectionUnit;
            IsScopeVisible   = nodeCfg.IsScopeVisible;
            // An empty name falls back to the default built from the new axes and zone, for
            // example "MapErr2D_X_Ax01_Zone0".
            _corrVarNameX    = !string.IsNullOrEmpty(nodeCfg.CorrVarNameX) ? nodeCfg.CorrVarNameX : $"MapErr2D_X_Ax{_xAxis}{_yAxis}_Zone{Zone}";
            _corrVarNameY    = !string.IsNullOrEmpty(nodeCfg.CorrVarNameY) ? nodeCfg.CorrVarNameY : $"MapErr2D_Y_Ax{_xAxis}{_yAxis}_Zone{Zone}";
            _posVarNameX     = !string.IsNullOrEmpty(nodeCfg.PosVarNameX)  ? nodeCfg.PosVarNameX  : $"MapPos2D_X_Ax{_xAxis}{_yAxis}_Zone{Zone}";
            _posVarNameY     = !string.IsNullOrEmpty(nodeCfg.PosVarNameY)  ? nodeCfg.PosVarNameY  : $"MapPos2D_Y_Ax{_xAxis}{_yAxis}_Zone{Zone}";

            RaisePropertyChanged(() => XAxis);
            RaisePropertyChanged(() => YAxis);
            RaisePropertyChanged(() => Zone);
            RaisePropertyChanged(() => SelectedMode);
            RaisePropertyChanged(() => ApplyX);
            RaisePropertyChanged(() => ApplyY);
            RaisePropertyChanged(() => XBase);
            RaisePropertyChanged(() => XStep);
            RaisePropertyChanged(() => XCount);
            RaisePropertyChanged(() => YBase);
            RaisePropertyChanged(() => YStep);
            RaisePropertyChanged(() => YCount);
            RaisePropertyChanged(() => AngleRad);
            RaisePropertyChanged(() => CorrVarNameX);
            RaisePropertyChanged(() => CorrVarNameY);
            RaisePropertyChanged(() => PosVarNameX);
            RaisePropertyChanged(() => PosVarNameY);
            RaisePropertyChanged(() => CorrectionUnit);
            RaisePropertyChanged(() => CorrectionUnitIndex);
            RaisePropertyChanged(() => CorrectionUnitLabel);
            RaisePropertyChanged(() => IsMapNMode);
            RaisePropertyChanged(() => IsMapAMode);
            RaisePropertyChanged(() => IsIntervalMode);
            RaisePropertyChanged(() => ShowTableControls);
            RaisePropertyChanged(() => TreeLabel);
            // Resizes the arrays to the restored counts, keeping overlapping values, and
            // regenerates positions from the restored Base/Step.
            RebuildTables();
        }

        // =====================================================================
        // Lookup
        // =====================================================================
        public static IReadOnlyList<KeyValuePair<ErrorMapMode, string>> ModeItems { get; } = new[]
        {
            new KeyValuePair<ErrorMapMode, string>(ErrorMapMode.Interval, "Interval (MAP)"),
            new KeyValuePair<ErrorMapMode, string>(ErrorMapMode.Custom,   "Custom (MAPN)"),
        };
    }
}
