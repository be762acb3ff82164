/*
 * Backs the editor for a single-axis error-compensation table. It holds a grid of
 * position/correction rows, spaces them from a base and step or takes them as entered, and moves
 * them to a motion controller through AcsManager as real-array variables and ERRORMAP-family
 * command strings. A commented CSV format saves and restores both the rows and the node settings.
 * While a manager is attached, a DispatcherTimer polls axis positions and state flags into status
 * properties and two optional plot tracking points announced by events. Corrections stay in the
 * displayed unit and are converted to millimetres only when they reach the controller or code
 * generation.
 */
using DevExpress.Mvvm;
using DevExpress.Xpf.Core;
using Microsoft.Win32;
using JalviNor.ErrorMap.Models;
using JalviNor.ErrorMap.Services;
using JalviNor.Controller;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace JalviNor.ErrorMap.ViewModels
{
    /// <summary>
    /// 1D 에러맵 ViewModel.
    /// Base + Step(또는 사용자 위치 배열) 으로 ERRORMAP1D 명령을 생성하고
    /// 컨트롤러 변수에 값을 Read/Write 합니다.
    /// </summary>
    public class ErrorMap1DViewModel : ErrorMapNodeBase
    {
        // ──────────────────────────────────────────────────────────────
        // FendeLin IP / Port
        private AcsManager _acsManager;
        /// <summary>
        /// Stored with the manager by SetAcsManager. A null manager makes the controller actions
        /// below return early or do nothing.
        /// </summary>
        private string _ipAddress;
        private int _port;

        /// <summary>
        /// Written as the '# Format' header line on export. DetectCsvFormat returns this number for
        /// such files and 0 for headerless ones, and ImportCsv accepts only 0 and 1.
        /// </summary>
        private const int CsvFormatVersion = 1;

        // ──────────────────────────────────────────────────────────────
        // ERRORMAP 모드 (Interval / Custom / Alignment)
        private ErrorMapMode _selectedMode = ErrorMapMode.Interval;
        /// <summary>
        /// Changing the mode cascades through the mode flags, the axis selectors, the row positions
        /// and the motion profile, so every view element that depends on the mode is refreshed in
        /// one step.
        /// </summary>
        public ErrorMapMode SelectedMode
        {
            get => _selectedMode;
            set
            {
                if (SetProperty(ref _selectedMode, value, () => SelectedMode))
                {
                    // The A switch is cleared through its field, not the UseASwitch property, so
                    // that setter's own selector reset and profile reloads do not run here as
                    // well; the change is announced by hand on the next line.
                    if (_selectedMode == ErrorMapMode.Alignment && _useASwitch)
                    {
                        _useASwitch = false;
                        RaisePropertyChanged(() => UseASwitch);
                    }
                    RaisePropertyChanged(() => IsMapNMode);
                    RaisePropertyChanged(() => IsMapAMode);
                    RaisePropertyChanged(() => IsIntervalMode);
                    RaisePropertyChanged(() => ShowTableControls);
                    RaisePropertyChanged(() => ShowDualAxisControl);
                    // Both selectors go back to 0, the correction axis, because the dual-axis
                    // panel may have just appeared or disappeared with the mode change.
                    _motionAxisSelection = 0;
                    _statusAxisSelection = 0;
                    RaisePropertyChanged(() => MotionAxisSelection);
                    RaisePropertyChanged(() => StatusAxisSelection);
                    RaisePropertyChanged(() => MotionAxis);
                    RaisePropertyChanged(() => StatusAxis);
                    RaisePropertyChanged(() => MotionAxisLabel);
                    RaisePropertyChanged(() => StatusAxisLabel);
                    // Outside Custom mode the rows are re-spaced from BaseVal and Step. In Custom
                    // mode RecalculatePositions returns at once, so hand-entered positions survive
                    // the switch. The correction axis profile is then reloaded, which does nothing
                    // without a manager.
                    RecalculatePositions();
                    ExecuteReadProfile();
                }
            }
        }

        private int _axis = 0;
        /// <summary>
        /// Changing the axis refreshes every axis-dependent label and reloads the motion profile
        /// for the new axis. CorrVarName and PosVarName are left unchanged, so names built for the
        /// previous axis stay until they are edited or replaced by ApplyFromConfig.
        /// </summary>
        public int Axis
        {
            get => _axis;
            set
            {
                if (SetProperty(ref _axis, value, () => Axis))
                {
                    RaisePropertyChanged(() => TreeLabel);
                    RaisePropertyChanged(() => AxisSelectionItems);
                    RaisePropertyChanged(() => MotionAxis);
                    RaisePropertyChanged(() => StatusAxis);
                    RaisePropertyChanged(() => MotionAxisLabel);
                    RaisePropertyChanged(() => StatusAxisLabel);
                    RaisePropertyChanged(() => StatusAxisHeader);
                    ExecuteReadProfile();
                }
            }
        }

        /// <summary>
        /// Zone choices 0 to 4 for the selector. The Zone value itself comes from ErrorMapNodeBase.
        /// </summary>
        public IEnumerable<int> ZoneItems { get; } = Enumerable.Range(0, 5);

        // ──────────────────────────────────────────────────────────────
        // Controller 변수명 & Read/Write Flash
        private string _corrVarName = "MapErr1D_Ax0_Zone0";
        /// <summary>
        /// Name of the controller real array that holds the corrections. The Read/Write commands,
        /// the dirty check and both table commands use it. The default follows the pattern
        /// ApplyFromConfig builds from axis and zone; for example, axis 2 zone 1 gives
        /// MapErr1D_Ax2_Zone1.
        /// </summary>
        public string CorrVarName
        {
            get => _corrVarName;
            set => SetProperty(ref _corrVarName, value, () => CorrVarName);
        }

        private string _posVarName = "MapPos1D_Ax0_Zone0";
        /// <summary>
        /// Name of the position array. Only the Custom-mode command names it. Positions are sent as
        /// stored, without the unit conversion applied to corrections.
        /// </summary>
        public string PosVarName
        {
            get => _posVarName;
            set => SetProperty(ref _posVarName, value, () => PosVarName);
        }

        private bool _isCorrFlash = true;
        /// <summary>
        /// When set, reading first sends 'READ name' and writing ends with 'WRITE name'. When
        /// cleared, only the live variable is read or written.
        /// </summary>
        public bool IsCorrFlash
        {
            get => _isCorrFlash;
            set => SetProperty(ref _isCorrFlash, value, () => IsCorrFlash);
        }

        private bool _isPosFlash = true;
        /// <summary>
        /// Same flash option as IsCorrFlash, applied to the position array commands.
        /// </summary>
        public bool IsPosFlash
        {
            get => _isPosFlash;
            set => SetProperty(ref _isPosFlash, value, () => IsPosFlash);
        }

        private CorrectionUnit _correctionUnit = CorrectionUnit.Mm;
        /// <summary>
        /// Switching the unit changes only how the stored numbers are read; existing Correction
        /// values are not rescaled. A 5 entered as μm therefore reads as 5 mm after switching to
        /// mm. The label notifications and AutoScaleRequested let the view relabel the column and
        /// refit the chart.
        /// </summary>
        public CorrectionUnit CorrectionUnit
        {
            get => _correctionUnit;
            set
            {
                if (SetProperty(ref _correctionUnit, value, () => CorrectionUnit))
                {
                    RaisePropertyChanged(() => CorrectionUnitIndex);
                    RaisePropertyChanged(() => CorrectionUnitLabel);
                    RaisePropertyChanged(() => CorrectionColumnHeader);
                    AutoScaleRequested?.Invoke();
                }
            }
        }

        public string CorrectionUnitLabel => _correctionUnit == CorrectionUnit.Um ? "μm" : "mm";
        public string CorrectionColumnHeader => "Correction (" + CorrectionUnitLabel + ")";

        /// <summary>
        /// Converts a displayed value to the mm sent to the controller. In μm mode 25 becomes
        /// 0.025; in mm mode the value passes through unchanged.
        /// </summary>
        private double ToMmForController(double v) => _correctionUnit == CorrectionUnit.Um ? v / 1000.0 : v;
        /// <summary>
        /// Inverse of ToMmForController for values read back. In μm mode 0.025 from the controller
        /// shows as 25.
        /// </summary>
        private double ToDisplayFromController(double v) => _correctionUnit == CorrectionUnit.Um ? v * 1000.0 : v;

        /// <summary>
        /// Index form for a selector binding. Setting it goes through CorrectionUnit, so the same
        /// notifications and auto-scale run. The index is the enum's underlying value.
        /// </summary>
        public int CorrectionUnitIndex
        {
            get => (int)_correctionUnit;
            set => CorrectionUnit = (CorrectionUnit)value;
        }

        /// <summary>
        /// Raised after grid values or their unit change: a unit switch, either CSV import, a
        /// controller read of corrections or positions, sample fill or zero set. A listener can
        /// refit the chart axes in response.
        /// </summary>
        public event Action AutoScaleRequested;

        // ──────────────────────────────────────────────────────────────
        // Decomp 시각화 추적
        public event Action DecompTrackingUpdated;

        private bool _isDecompTracking = false;
        /// <summary>
        /// Turning tracking off clears the stored point and raises DecompTrackingUpdated once, so
        /// listeners can drop the marker. Turning it on only lets OnStatusTimerTick start producing
        /// points.
        /// </summary>
        public bool IsDecompTracking
        {
            get => _isDecompTracking;
            set
            {
                if (SetProperty(ref _isDecompTracking, value, () => IsDecompTracking))
                {
                    if (!value) { _hasTrackingPoint = false; DecompTrackingUpdated?.Invoke(); }
                }
            }
        }

        /// <summary>
        /// Last DECOMP sample written by OnStatusTimerTick. X is APOS and Y is DECOMP converted to
        /// the display unit; the flag says whether a valid sample exists.
        /// </summary>
        private double _trackingX = 0;
        private double _trackingY = 0;
        private bool _hasTrackingPoint = false;

        /// <summary>
        /// Lets a view pull the latest point after DecompTrackingUpdated. It returns false when
        /// tracking is off or no tick has yet read both APOS and DECOMP; the coordinates are then
        /// whatever was stored last.
        /// </summary>
        public bool TryGetDecompTrackingPoint(out double x, out double y)
        {
            x = _trackingX;
            y = _trackingY;
            return _hasTrackingPoint;
        }

        // ──────────────────────────────────────────────────────────────
        // EPOS_RPOS 시각화 추적
        public event Action EposRposTrackingUpdated;

        private bool _isEposRposTracking = false;
        /// <summary>
        /// Works like IsDecompTracking: switching it off clears the point and raises
        /// EposRposTrackingUpdated once.
        /// </summary>
        public bool IsEposRposTracking
        {
            get => _isEposRposTracking;
            set
            {
                if (SetProperty(ref _isEposRposTracking, value, () => IsEposRposTracking))
                {
                    if (!value) { _hasEposRposTrackingPoint = false; EposRposTrackingUpdated?.Invoke(); }
                }
            }
        }

        /// <summary>
        /// Y is EPOS minus RPOS in the display unit. For example, EPOS 10.002 and RPOS 10.000 give
        /// 0.002 in mm mode or 2 in μm mode, plotted against APOS as X.
        /// </summary>
        private double _eposRposTrackingX = 0;
        private double _eposRposTrackingY = 0;
        private bool _hasEposRposTrackingPoint = false;

        /// <summary>
        /// Returns false until a tick has read APOS, EPOS and the status block together while
        /// tracking is on.
        /// </summary>
        public bool TryGetEposRposTrackingPoint(out double x, out double y)
        {
            x = _eposRposTrackingX;
            y = _eposRposTrackingY;
            return _hasEposRposTrackingPoint;
        }

        // ──────────────────────────────────────────────────────────────
        // Custom Error Grid
        public ObservableCollection<CorrectionPoint1D> CorrectionPoints { get; }
            = new ObservableCollection<CorrectionPoint1D>();

        /// <summary>
        /// Plain flag without change notification. ApplyFromConfig restores it from the node
        /// configuration.
        /// </summary>
        public bool IsScopeVisible { get; set; } = false;

        private double _baseVal = 0.0;
        /// <summary>
        /// Re-spaces every row except in Custom mode. For example, BaseVal −50 with Step 10 gives
        /// −50, −40, −30 and so on.
        /// </summary>
        public double BaseVal
        {
            get => _baseVal;
            set { if (SetProperty(ref _baseVal, value, () => BaseVal)) RecalculatePositions(); }
        }

        private double _step = 10.0;
        /// <summary>
        /// Any value is accepted, including 0 or a negative step, and is applied to the rows at
        /// once through RecalculatePositions.
        /// </summary>
        public double Step
        {
            get => _step;
            set { if (SetProperty(ref _step, value, () => Step)) RecalculatePositions(); }
        }

        private int _pointCount = 10;
        /// <summary>
        /// Values below 2 are raised to 2 before storing, so 0 becomes 2. A real change resizes the
        /// grid from its end, and rows that remain keep their corrections.
        /// </summary>
        public int PointCount
        {
            get => _pointCount;
            set
            {
                if (value < 2) value = 2;
                if (SetProperty(ref _pointCount, value, () => PointCount))
                    RebuildPointList();
            }
        }

        private int _refAxis = 0;
        /// <summary>
        /// Reference axis for the A switch. Motion labels and the reference profile reload matter
        /// only while the dual-axis panel is shown; otherwise only the header and selector texts
        /// change.
        /// </summary>
        public int RefAxis
        {
            get => _refAxis;
            set
            {
                if (SetProperty(ref _refAxis, value, () => RefAxis))
                {
                    RaisePropertyChanged(() => AxisSelectionItems);
                    RaisePropertyChanged(() => StatusRefAxisHeader);
                    if (ShowDualAxisControl)
                    {
                        RaisePropertyChanged(() => MotionAxis);
                        RaisePropertyChanged(() => MotionAxisLabel);
                        ExecuteRefReadProfile();
                    }
                }
            }
        }

        // ──────────────────────────────────────────────────────────────
        // Options (P-switch / Scaling) - 1D
        private bool _usePSwitch = false;
        /// <summary>
        /// Adds 'p' to the command's switch suffix in every mode. For the Alignment command it is
        /// the only switch used.
        /// </summary>
        public bool UsePSwitch
        {
            get => _usePSwitch;
            set => SetProperty(ref _usePSwitch, value, () => UsePSwitch);
        }

        private double _scalingFactor = 1.0;
        /// <summary>
        /// Used only by the Alignment command and its CSV lines. Both are formatted with six
        /// decimals, so 1.00000049 goes out as 1.000000.
        /// </summary>
        public double ScalingFactor
        {
            get => _scalingFactor;
            set => SetProperty(ref _scalingFactor, value, () => ScalingFactor);
        }

        private double _scalingOffset = 0.0;
        public double ScalingOffset
        {
            get => _scalingOffset;
            set => SetProperty(ref _scalingOffset, value, () => ScalingOffset);
        }

        // ──────────────────────────────────────────────────────────────
        // ① Mode - Controls
        public bool IsMapNMode => SelectedMode == ErrorMapMode.Custom;
        /// <summary>
        /// IsMapNMode means Custom mode and IsMapAMode means Alignment mode. The table controls are
        /// hidden only for Alignment, whose command sends no point arrays.
        /// </summary>
        public bool IsMapAMode => SelectedMode == ErrorMapMode.Alignment;
        public bool IsIntervalMode => SelectedMode == ErrorMapMode.Interval;
        public bool ShowTableControls => !IsMapAMode;

        /// <summary>
        /// The dual-axis panel needs both the A switch and a mode other than Alignment. The
        /// SelectedMode setter also clears the switch on entering Alignment.
        /// </summary>
        public bool ShowDualAxisControl => _useASwitch && !IsMapAMode;

        private bool _useASwitch = false;
        /// <summary>
        /// Toggling resets both axis selectors to the correction axis. With a manager attached, it
        /// then reloads the correction axis profile and, if the dual panel is now visible, the
        /// reference axis profile too.
        /// </summary>
        public bool UseASwitch
        {
            get => _useASwitch;
            set
            {
                if (SetProperty(ref _useASwitch, value, () => UseASwitch))
                {
                    _motionAxisSelection = 0;
                    _statusAxisSelection = 0;
                    RaisePropertyChanged(() => ShowDualAxisControl);
                    RaisePropertyChanged(() => MotionAxisSelection);
                    RaisePropertyChanged(() => StatusAxisSelection);
                    RaisePropertyChanged(() => MotionAxis);
                    RaisePropertyChanged(() => StatusAxis);
                    RaisePropertyChanged(() => MotionAxisLabel);
                    RaisePropertyChanged(() => StatusAxisLabel);
                    if (_acsManager != null)
                    {
                        ExecuteReadProfile();
                        if (ShowDualAxisControl)
                            ExecuteRefReadProfile();
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilt on every read, so its texts follow Axis and RefAxis. Index 0 is the correction
        /// axis and index 1 the reference axis, matching the values MotionAxis checks.
        /// </summary>
        public List<string> AxisSelectionItems
            => new List<string>
            {
                $"보정 Axis {_axis}",
                $"참조 Axis {_refAxis}"
            };

        private int _motionAxisSelection = 0;
        /// <summary>
        /// Chooses the axis the drive panel targets while the dual panel is shown. The change
        /// reloads the profile through ExecuteReadProfile, which reads the correction axis.
        /// </summary>
        public int MotionAxisSelection
        {
            get => _motionAxisSelection;
            set
            {
                if (SetProperty(ref _motionAxisSelection, value, () => MotionAxisSelection))
                {
                    RaisePropertyChanged(() => MotionAxis);
                    ExecuteReadProfile();
                }
            }
        }

        private int _statusAxisSelection = 0;
        /// <summary>
        /// Only announces StatusAxis, which returns the correction axis whatever the selection.
        /// </summary>
        public int StatusAxisSelection
        {
            get => _statusAxisSelection;
            set
            {
                if (SetProperty(ref _statusAxisSelection, value, () => StatusAxisSelection))
                    RaisePropertyChanged(() => StatusAxis);
            }
        }

        /// <summary>
        /// Example: Axis 3, RefAxis 5, A switch on in Interval mode and selection 1 give 5. With
        /// the switch off, or in Alignment mode, the result is 3 regardless of the selection.
        /// </summary>
        public int MotionAxis => ShowDualAxisControl
            ? (_motionAxisSelection == 1 ? _refAxis : _axis)
            : _axis;

        public int StatusAxis => _axis;

        /// <summary>
        /// The axis number appears in the labels only when there is a single axis panel.
        /// </summary>
        public string MotionAxisLabel => ShowDualAxisControl
            ? "구동 제어"
            : $"구동 제어  (Axis {_axis})";

        public string StatusAxisLabel => ShowDualAxisControl
            ? "축 상태"
            : $"축 상태  (Axis {_axis})";

        // ──────────────────────────────────────────────────────────────
        // 축 목록
        private int _maxAxisCount = 64;
        /// <summary>
        /// Axis choices start as 0 to 63 and are replaced by ApplyGlobalSettings when the maximum
        /// changes. The reference list returns the same sequence, so the setter announces both.
        /// </summary>
        private IEnumerable<int> _axisItems = Enumerable.Range(0, 64);
        public IEnumerable<int> AxisItems
        {
            get => _axisItems;
            private set { if (SetProperty(ref _axisItems, value, () => AxisItems)) RaisePropertyChanged(() => RefAxisItems); }
        }
        public IEnumerable<int> RefAxisItems => _axisItems;

        // TreeLabel
        public override string TreeLabel => $"{DisplayName}  [Ax{_axis} : Zone{Zone}]";

        // ──────────────────────────────────────────────────────────────
        // CodeGen 용 배열 추출 (보정값은 mm 단위로 변환)
        public double[] GetCorrectionsForCodeGen()
            => CorrectionPoints.Select(p => _correctionUnit == CorrectionUnit.Um
                ? p.Correction / 1000.0
                : p.Correction).ToArray();

        /// <summary>
        /// Positions are returned as stored. GetCorrectionsForCodeGen above converts μm to mm the
        /// same way ToMmForController does, so 12 μm becomes 0.012. Both arrays follow row order,
        /// so index i pairs a position with its correction.
        /// </summary>
        public double[] GetPositionsForCodeGen()
            => CorrectionPoints.Select(p => p.Position).ToArray();

        // ──────────────────────────────────────────────────────────────
        // IsActive Lifecycle
        private bool _isActive = true;
        /// <summary>
        /// Deactivating stops the timer and blanks the status fields; setting false while already
        /// inactive returns early. Setting true with a manager attached starts the monitor and
        /// reloads the profile each time, even when the view model is already active.
        /// </summary>
        public bool IsActive
        {
            get => _isActive;
            set
            {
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

        /// <summary>
        /// Assigned once by InitializeCommands from the constructor. The private setters keep
        /// bindings from replacing them.
        /// </summary>
        public ICommand RebuildTableCommand { get; private set; }
        public ICommand FillSampleDataCommand { get; private set; }
        public ICommand ZeroSetDataCommand { get; private set; }
        public ICommand ImportCsvCommand { get; private set; }
        public ICommand ExportCsvCommand { get; private set; }

        public ICommand EnableCommand { get; private set; }
        public ICommand DisableCommand { get; private set; }
        public ICommand FaultClearCommand { get; private set; }
        public ICommand ReadProfileCommand { get; private set; }
        public ICommand WriteProfileCommand { get; private set; }
        public ICommand MoveCommand { get; private set; }
        public ICommand HaltAxisCommand { get; private set; }
        public ICommand JogPlusCommand { get; private set; }
        public ICommand JogMinusCommand { get; private set; }

        public ICommand ReadVarCommand { get; private set; }
        public ICommand WriteVarCommand { get; private set; }
        public ICommand ReadPosVarCommand { get; private set; }
        public ICommand WritePosVarCommand { get; private set; }

        public ICommand RefEnableCommand { get; private set; }
        public ICommand RefDisableCommand { get; private set; }
        public ICommand RefFaultClearCommand { get; private set; }
        public ICommand RefReadProfileCommand { get; private set; }
        public ICommand RefWriteProfileCommand { get; private set; }
        public ICommand RefMoveCommand { get; private set; }
        public ICommand RefHaltCommand { get; private set; }
        public ICommand RefJogPlusCommand { get; private set; }
        public ICommand RefJogMinusCommand { get; private set; }

        public ICommand ToggleEnableCommand { get; private set; }
        public ICommand RefToggleEnableCommand { get; private set; }
        public ICommand ToggleMoveCommand { get; private set; }
        public ICommand RefToggleMoveCommand { get; private set; }

        public ICommand ErrorUnmapCommand { get; private set; }
        public ICommand ErrorMap1DCommand { get; private set; }
        public ICommand ErrorMapOnCommand { get; private set; }
        public ICommand ErrorMapOffCommand { get; private set; }

        // 명령 실행 결과 표시용
        private string _errorMapCmdResult = string.Empty;
        /// <summary>
        /// Holds one of three things: the trimmed controller reply to the last ERRORMAP-family
        /// command, 'OK' for a blank reply, or a short local message such as 'Not connected'.
        /// </summary>
        public string ErrorMapCmdResult
        {
            get => _errorMapCmdResult;
            private set => SetProperty(ref _errorMapCmdResult, value, () => ErrorMapCmdResult);
        }

        // ──────────────────────────────────────────────────────────────
        // 구동 제어 파라미터
        private double _testVelocity = 10.0;
        public double TestVelocity { get => _testVelocity; set => SetProperty(ref _testVelocity, value, () => TestVelocity); }
        private double _testAcceleration = 10.0;
        private double _testDeceleration = 10.0;
        private double _testAccelDecel = 10.0;
        /// <summary>
        /// One field drives both ramps: a changed value is copied into _testAcceleration and
        /// _testDeceleration, which ExecuteWriteProfile sends. ExecuteReadProfile loads this field
        /// from the profile's Acceleration, so after a read and a write both ramps carry that
        /// value.
        /// </summary>
        public double TestAccelDecel
        {
            get => _testAccelDecel;
            set { if (SetProperty(ref _testAccelDecel, value, () => TestAccelDecel)) { _testAcceleration = value; _testDeceleration = value; } }
        }
        private double _testKillDecel = 100.0;
        public double TestKillDecel { get => _testKillDecel; set => SetProperty(ref _testKillDecel, value, () => TestKillDecel); }
        private double _testJerk = 0.0;
        public double TestJerk { get => _testJerk; set => SetProperty(ref _testJerk, value, () => TestJerk); }
        private double _testTargetPosition = 0.0;
        public double TestTargetPosition { get => _testTargetPosition; set => SetProperty(ref _testTargetPosition, value, () => TestTargetPosition); }

        /// <summary>
        /// The same parameter set for the reference axis. The Ref commands and reference-axis jogs
        /// use it.
        /// </summary>
        private double _refTestVelocity = 10.0;
        public double RefTestVelocity { get => _refTestVelocity; set => SetProperty(ref _refTestVelocity, value, () => RefTestVelocity); }
        private double _refTestAcceleration = 10.0;
        private double _refTestDeceleration = 10.0;
        private double _refTestAccelDecel = 10.0;
        public double RefTestAccelDecel
        {
            get => _refTestAccelDecel;
            set { if (SetProperty(ref _refTestAccelDecel, value, () => RefTestAccelDecel)) { _refTestAcceleration = value; _refTestDeceleration = value; } }
        }
        private double _refTestKillDecel = 100.0;
        public double RefTestKillDecel { get => _refTestKillDecel; set => SetProperty(ref _refTestKillDecel, value, () => RefTestKillDecel); }
        private double _refTestJerk = 0.0;
        public double RefTestJerk { get => _refTestJerk; set => SetProperty(ref _refTestJerk, value, () => RefTestJerk); }
        private double _refTestTargetPosition = 0.0;
        public double RefTestTargetPosition { get => _refTestTargetPosition; set => SetProperty(ref _refTestTargetPosition, value, () => RefTestTargetPosition); }

        // ──────────────────────────────────────────────────────────────
        // 축 상태 모니터 프로퍼티 (실시간 갱신)
        private string _statusApos = "---";
        /// <summary>
        /// Status strings read '---' before the first successful read and again after StopMonitor.
        /// Otherwise they are formatted with _statusDecimalPlaces.
        /// </summary>
        private string _statusFpos = "---";
        private string _statusEpos = "---";
        private string _statusDecomp = "---";
        private string _statusRposcomp = "---";
        private string _statusRpos = "---";
        private bool _statusEnable = false;
        private bool _statusInPos = false;
        private bool _statusMove = false;
        private bool _statusAccel = false;

        private string _statusRefApos = "---";
        private string _statusRefFpos = "---";
        private string _statusRefEpos = "---";
        private string _statusRefDecomp = "---";
        private string _statusRefRposcomp = "---";
        private string _statusRefRpos = "---";
        private bool _statusRefEnable = false;
        private bool _statusRefInPos = false;
        private bool _statusRefMove = false;
        private bool _statusRefAccel = false;

        /// <summary>
        /// Decimal places for the parameter fields, the grid and the status texts, plus the status
        /// poll period in milliseconds. ApplyGlobalSettings sets all four.
        /// </summary>
        private int _paramDecimalPlaces = 4;
        private int _gridDecimalPlaces = 4;
        private int _statusDecimalPlaces = 4;
        private int _statusUpdateIntervalMs = 50;

        public string StatusApos { get => _statusApos; private set => SetProperty(ref _statusApos, value, () => StatusApos); }
        public string StatusFpos { get => _statusFpos; private set => SetProperty(ref _statusFpos, value, () => StatusFpos); }
        public string StatusEpos { get => _statusEpos; private set => SetProperty(ref _statusEpos, value, () => StatusEpos); }
        public string StatusDecomp { get => _statusDecomp; private set => SetProperty(ref _statusDecomp, value, () => StatusDecomp); }
        public string StatusRposcomp { get => _statusRposcomp; private set => SetProperty(ref _statusRposcomp, value, () => StatusRposcomp); }
        public string StatusRpos { get => _statusRpos; private set => SetProperty(ref _statusRpos, value, () => StatusRpos); }
        public bool StatusEnable { get => _statusEnable; private set => SetProperty(ref _statusEnable, value, () => StatusEnable); }
        public bool StatusInPos { get => _statusInPos; private set => SetProperty(ref _statusInPos, value, () => StatusInPos); }
        public bool StatusMove { get => _statusMove; private set => SetProperty(ref _statusMove, value, () => StatusMove); }
        public bool StatusAccel { get => _statusAccel; private set => SetProperty(ref _statusAccel, value, () => StatusAccel); }

        public string StatusRefApos { get => _statusRefApos; private set => SetProperty(ref _statusRefApos, value, () => StatusRefApos); }
        public string StatusRefFpos { get => _statusRefFpos; private set => SetProperty(ref _statusRefFpos, value, () => StatusRefFpos); }
        public string StatusRefEpos { get => _statusRefEpos; private set => SetProperty(ref _statusRefEpos, value, () => StatusRefEpos); }
        public string StatusRefDecomp { get => _statusRefDecomp; private set => SetProperty(ref _statusRefDecomp, value, () => StatusRefDecomp); }
        public string StatusRefRposcomp { get => _statusRefRposcomp; private set => SetProperty(ref _statusRefRposcomp, value, () => StatusRefRposcomp); }
        public string StatusRefRpos { get => _statusRefRpos; private set => SetProperty(ref _statusRefRpos, value, () => StatusRefRpos); }
        public bool StatusRefEnable { get => _statusRefEnable; private set => SetProperty(ref _statusRefEnable, value, () => StatusRefEnable); }
        public bool StatusRefInPos { get => _statusRefInPos; private set => SetProperty(ref _statusRefInPos, value, () => StatusRefInPos); }
        public bool StatusRefMove { get => _statusRefMove; private set => SetProperty(ref _statusRefMove, value, () => StatusRefMove); }
        public bool StatusRefAccel { get => _statusRefAccel; private set => SetProperty(ref _statusRefAccel, value, () => StatusRefAccel); }

        public string StatusAxisHeader => $"Axis {_axis}";
        public string StatusRefAxisHeader => $"Axis {_refAxis}";

        private bool _isMonitoring = false;
        public bool IsMonitoring
        {
            get => _isMonitoring;
            private set => SetProperty(ref _isMonitoring, value, () => IsMonitoring);
        }

        /// <summary>
        /// For example, 4 places give the format string F4, so 10 shows as 10.0000.
        /// </summary>
        public string DisplayFormat => $"F{_paramDecimalPlaces}";
        public string GridDisplayFormat => $"F{_gridDecimalPlaces}";

        /// <summary>
        /// Bound fields pick up a new format only when their values are re-announced, hence the
        /// batch of notifications when parameter precision changes. Status precision needs no
        /// notification because OnStatusTimerTick rebuilds its format on every tick. A new interval
        /// is pushed into an existing timer at once; otherwise StartMonitor uses it when it creates
        /// the timer.
        /// </summary>
        internal void ApplyGlobalSettings(int paramDecimalPlaces, int gridDecimalPlaces, int statusDecimalPlaces, int statusUpdateIntervalMs, int maxAxisCount = 64)
        {
            bool paramChanged = _paramDecimalPlaces != paramDecimalPlaces;
            bool gridChanged = _gridDecimalPlaces != gridDecimalPlaces;
            _paramDecimalPlaces = paramDecimalPlaces;
            _gridDecimalPlaces = gridDecimalPlaces;
            _statusDecimalPlaces = statusDecimalPlaces;
            // The axis lists are rebuilt only when the maximum changes; for example, 32 gives
            // choices 0 to 31. The current Axis and RefAxis values are not clamped.
            if (_maxAxisCount != maxAxisCount)
            {
                _maxAxisCount = maxAxisCount;
                AxisItems = Enumerable.Range(0, maxAxisCount);
            }
            if (paramChanged)
            {
                RaisePropertyChanged(() => DisplayFormat);
                RaisePropertyChanged(() => BaseVal);
                RaisePropertyChanged(() => Step);
                RaisePropertyChanged(() => TestVelocity);
                RaisePropertyChanged(() => TestAccelDecel);
                RaisePropertyChanged(() => TestKillDecel);
                RaisePropertyChanged(() => TestJerk);
                RaisePropertyChanged(() => TestTargetPosition);
                RaisePropertyChanged(() => RefTestVelocity);
                RaisePropertyChanged(() => RefTestAccelDecel);
                RaisePropertyChanged(() => RefTestKillDecel);
                RaisePropertyChanged(() => RefTestJerk);
                RaisePropertyChanged(() => RefTestTargetPosition);
            }
            if (gridChanged)
            {
                RaisePropertyChanged(() => GridDisplayFormat);
            }
            if (_statusUpdateIntervalMs != statusUpdateIntervalMs)
            {
                _statusUpdateIntervalMs = statusUpdateIntervalMs;
                if (_statusTimer != null) _statusTimer.Interval = TimeSpan.FromMilliseconds(_statusUpdateIntervalMs);
            }
        }

        // ──────────────────────────────────────────────────────────────
        // ERRORMAP 모드 항목 목록
        public static IReadOnlyList<KeyValuePair<ErrorMapMode, string>> ModeItems { get; } =
            new[]
            {
                new KeyValuePair<ErrorMapMode, string>(ErrorMapMode.Interval, "Interval (MAP)"),
                new KeyValuePair<ErrorMapMode, string>(ErrorMapMode.Custom,   "Custom (MAPN)"),
                new KeyValuePair<ErrorMapMode, string>(ErrorMapMode.Alignment, "Scaling (MAPA)"),
            };

        // ──────────────────────────────────────────────────────────────
        public ErrorMap1DViewModel()
        {
            // Commands are created first. RebuildPointList then fills the empty collection with
            // the default 10 rows at 0, 10, …, 90. From then on the CollectionChanged handler
            // re-flags the first and last rows on every add, remove or clear.
            InitializeCommands();
            RebuildPointList();
            CorrectionPoints.CollectionChanged += (s, e) => UpdateBoundaryRows();
        }

        /// <summary>
        /// Attaching a manager starts polling at once and loads the correction axis profile into
        /// the test fields. Passing null stops the timer and resets all status fields to blanks.
        /// </summary>
        public void SetAcsManager(AcsManager manager, string ipAddress, int port)
        {
            _acsManager = manager;
            _ipAddress = ipAddress;
            _port = port;

            // 컨트롤러 연결 시 모니터 즉시 시작
            if (_acsManager != null)
            {
                StartMonitor();
                ExecuteReadProfile();
            }
            else
            {
                StopMonitor(); // 컨트롤러 분리 시 중단
            }
        }

        /// <summary>
        /// Stops polling only. The timer object is kept, so SetAcsManager or IsActive can start it
        /// again.
        /// </summary>
        public void Cleanup() => StopMonitor();
        /// <summary>
        /// Wires every ICommand to its handler. The Ref commands mirror the main ones on the
        /// reference axis.
        /// </summary>
        private void InitializeCommands()
        {
            RebuildTableCommand = new DelegateCommand(RebuildPointList);
            FillSampleDataCommand = new DelegateCommand(ExecuteFillSampleData);
            ZeroSetDataCommand = new DelegateCommand(ExecuteZeroSetData);
            ImportCsvCommand = new DelegateCommand(ImportCsv);
            ExportCsvCommand = new DelegateCommand(ExportCsv);

            EnableCommand = new DelegateCommand(ExecuteEnable);
            DisableCommand = new DelegateCommand(ExecuteDisable);
            FaultClearCommand = new DelegateCommand(ExecuteFaultClear);
            ReadProfileCommand = new DelegateCommand(ExecuteReadProfile);
            WriteProfileCommand = new DelegateCommand(ExecuteWriteProfile);
            MoveCommand = new DelegateCommand(ExecuteMove);
            HaltAxisCommand = new DelegateCommand(ExecuteHaltAxis);
            // The lambdas read _axis and _refAxis when the command runs, so jog commands follow
            // later axis changes without being rebuilt.
            JogPlusCommand = new DelegateCommand(() => ExecuteJog(_axis, true));
            JogMinusCommand = new DelegateCommand(() => ExecuteJog(_axis, false));

            ReadVarCommand = new DelegateCommand(ExecuteReadCorrVar);
            WriteVarCommand = new DelegateCommand(ExecuteWriteCorrVar);
            ReadPosVarCommand = new DelegateCommand(ExecuteReadPosVar);
            WritePosVarCommand = new DelegateCommand(ExecuteWritePosVar);

            RefEnableCommand = new DelegateCommand(ExecuteRefEnable);
            RefDisableCommand = new DelegateCommand(ExecuteRefDisable);
            RefFaultClearCommand = new DelegateCommand(ExecuteRefFaultClear);
            RefReadProfileCommand = new DelegateCommand(ExecuteRefReadProfile);
            RefWriteProfileCommand = new DelegateCommand(ExecuteRefWriteProfile);
            RefMoveCommand = new DelegateCommand(ExecuteRefMove);
            RefHaltCommand = new DelegateCommand(ExecuteRefHalt);
            RefJogPlusCommand = new DelegateCommand(() => ExecuteJog(_refAxis, true));
            RefJogMinusCommand = new DelegateCommand(() => ExecuteJog(_refAxis, false));

            ToggleEnableCommand = new DelegateCommand(ExecuteToggleEnable);
            RefToggleEnableCommand = new DelegateCommand(ExecuteRefToggleEnable);
            ToggleMoveCommand = new DelegateCommand(ExecuteToggleMove);
            RefToggleMoveCommand = new DelegateCommand(ExecuteRefToggleMove);

            ErrorUnmapCommand = new DelegateCommand(ExecuteErrorUnmap);
            ErrorMap1DCommand = new DelegateCommand(ExecuteErrorMap1D);
            ErrorMapOnCommand = new DelegateCommand(ExecuteErrorMapOn);
            ErrorMapOffCommand = new DelegateCommand(ExecuteErrorMapOff);
        }

        /// <summary>
        /// With one row, that row is both first and last; with none the loop does not run.
        /// </summary>
        private void UpdateBoundaryRows()
        {
            int last = CorrectionPoints.Count - 1;
            for (int i = 0; i <= last; i++)
                CorrectionPoints[i].IsBoundaryRow = (i == 0 || i == last);
        }

        /// <summary>
        /// Trims or extends only at the end, so rows that remain keep their corrections. New rows
        /// get an Index equal to their list position. In Custom mode their position starts at 0.0
        /// for manual entry. Example: going from 3 to 5 rows with Base 0 and Step 10 keeps 0, 10,
        /// 20 and adds 30 and 40.
        /// </summary>
        private void RebuildPointList()
        {
            while (CorrectionPoints.Count > _pointCount)
                CorrectionPoints.RemoveAt(CorrectionPoints.Count - 1);

            while (CorrectionPoints.Count < _pointCount)
                CorrectionPoints.Add(new CorrectionPoint1D
                {
                    Index = CorrectionPoints.Count,
                    Position = (_selectedMode != ErrorMapMode.Custom)
                               ? _baseVal + CorrectionPoints.Count * _step
                               : 0.0,
                    Correction = 0.0
                });

            RecalculatePositions();
            RenumberPoints();
        }
        /// <summary>
        /// Row i is placed at BaseVal + i·Step; with Base −50 and Step 25, row 2 lands at 0. Custom
        /// positions are left as entered.
        /// </summary>
        private void RecalculatePositions()
        {
            if (_selectedMode == ErrorMapMode.Custom) return;
            for (int i = 0; i < CorrectionPoints.Count; i++)
                CorrectionPoints[i].Position = _baseVal + i * _step;
        }
        /// <summary>
        /// Keeps Index equal to the list position after rows are removed or added.
        /// </summary>
        private void RenumberPoints()
        {
            for (int i = 0; i < CorrectionPoints.Count; i++)
                CorrectionPoints[i].Index = i;
        }

        // ── CSV 가져오기 ─────────────────────────────────────────
        private void ImportCsv()
        {
            // Reads the whole file as UTF-8 and dispatches on its header format. Any exception
            // from reading or parsing is shown in a single error box. Whatever was already applied
            // before the exception stays applied.
            var dlg = new OpenFileDialog
            {
                Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
                Title = "1D 보정 데이터 가져오기"
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                var lines = File.ReadAllLines(dlg.FileName, Encoding.UTF8);
                if (lines.Length == 0)
                {
                    DXMessageBox.Show("파일이 비어 있습니다.", "포맷 오류",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // 0 means no '# Format' header, so the file is read as legacy rows only; 1 means
                // the commented header format. Any other number, such as '# Format, 2', is refused
                // without changing anything.
                int fmt = DetectCsvFormat(lines);
                if (fmt == 1)
                    ImportCsvFormat1(lines);
                else if (fmt == 0)
                    ImportCsvLegacy(lines);
                else
                    DXMessageBox.Show(
                        $"지원하지 않는 CSV 포맷 버전입니다 (Format {fmt}).\n" +
                        $"현재 지원 버전: 0 (구 포맷), 1",
                        "포맷 오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                DXMessageBox.Show($"CSV 가져오기 오류: {ex.Message}", "오류",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Scans only the leading block of comment lines, skipping blanks, and stops at the first
        /// data line. For '# Format, 1' the text after the first comma is ' 1', whose first field
        /// trims to 1. A Format line with an unparsable number is passed over and the scan
        /// continues. With no such line the result is 0.
        /// </summary>
        private static int DetectCsvFormat(string[] lines)
        {
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (string.IsNullOrEmpty(line)) continue;
                if (!line.StartsWith("#")) break;
                if (line.StartsWith("# Format", StringComparison.OrdinalIgnoreCase))
                {
                    int ci = line.IndexOf(',');
                    if (ci > 0 && int.TryParse(FirstCsvField(line.Substring(ci + 1)), out int v))
                        return v;
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns the text up to the next comma, trimmed, so ' 3, extra' gives '3'. Without a
        /// comma the whole string is trimmed.
        /// </summary>
        private static string FirstCsvField(string s)
        {
            int i = s.IndexOf(',');
            return (i >= 0 ? s.Substring(0, i) : s).Trim();
        }

        /// <summary>
        /// Works in two passes: comment lines become settings, then non-comment lines become rows.
        /// A setting missing from the header falls back to the current value, so a partial header
        /// changes only the keys it names.
        /// </summary>
        private void ImportCsvFormat1(string[] lines)
        {
            var meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Every comment line anywhere in the file is read, not just the leading block. For '#
            // Axis, 2' the comma sits at index 6, the key ' Axis' trims to 'Axis' and the value is
            // '2'. Lines with no comma or a comma at index 1 are skipped, as is the '# ---'
            // separator. A repeated key keeps its last value.
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (string.IsNullOrEmpty(line) || !line.StartsWith("#")) continue;
                if (line == "# ---") continue;
                int ci = line.IndexOf(',');
                if (ci <= 1) continue;
                string key = line.Substring(1, ci - 1).Trim();
                string val = FirstCsvField(line.Substring(ci + 1));
                if (!string.IsNullOrEmpty(key)) meta[key] = val;
            }

            // An absent Mode keeps the current mode. A number outside the enum stops the import
            // before any setting is applied.
            int mode = CsvMetaInt(meta, "Mode", (int)_selectedMode);
            if (!Enum.IsDefined(typeof(ErrorMapMode), mode))
            {
                DXMessageBox.Show(
                    $"유효하지 않은 Mode 값입니다: {mode}\n올바른 값: 0 (Uniform), 1 (NonUniform), 2 (Alignment)",
                    "포맷 오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            bool alignmentMode = mode == (int)ErrorMapMode.Alignment;

            // For table modes, at least one non-comment line must exist before any setting is
            // touched. Rows are only detected here; they are parsed later.
            if (!alignmentMode)
            {
                bool hasDataRows = false;
                foreach (var raw in lines)
                {
                    var ln = raw.Trim();
                    if (string.IsNullOrWhiteSpace(ln) || ln.StartsWith("#")) continue;
                    hasDataRows = true;
                    break;
                }
                if (!hasDataRows)
                {
                    DXMessageBox.Show(
                        "CSV 파일에 데이터 행이 없습니다.\n" +
                        "Alignment(MAPA) 모드가 아닌 경우 보정 데이터('위치, 보정값' 형식)가 필요합니다.",
                        "포맷 오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // Header values are merged with the current settings into one config so
            // ApplyFromConfig can set everything in a single batch. Count falls back to at least
            // 2, and UseP and UseA are true only for '1'. The node keeps its DisplayName.
            var cfg = new ErrorMap1DNodeConfig
            {
                DisplayName = DisplayName,
                Zone = CsvMetaInt(meta, "Zone", Zone),
                Axis = CsvMetaInt(meta, "Axis", _axis),
                Mode = mode,
                Base = CsvMetaDbl(meta, "Base", _baseVal),
                Step = CsvMetaDbl(meta, "Step", _step),
                PointCount = CsvMetaInt(meta, "Count", Math.Max(2, _pointCount)),
                UsePSwitch = CsvMetaBool(meta, "UseP", _usePSwitch),
                UseASwitch = CsvMetaBool(meta, "UseA", _useASwitch),
                RefAxis = CsvMetaInt(meta, "RefAxis", _refAxis),
                ScalingFactor = CsvMetaDbl(meta, "ScalingFactor", _scalingFactor),
                ScalingOffset = CsvMetaDbl(meta, "ScalingOffset", _scalingOffset),
                CorrVarName = meta.TryGetValue("VarName", out var vn) && !string.IsNullOrWhiteSpace(vn) ? vn : _corrVarName,
                PosVarName = meta.TryGetValue("PosVarName", out var pvn) && !string.IsNullOrWhiteSpace(pvn) ? pvn : _posVarName,
                CorrectionUnit = CsvMetaInt(meta, "CorrectionUnit", (int)_correctionUnit),
            };

            // ApplyFromConfig ends with RebuildPointList, which sizes the grid to the header
            // Count. For Alignment files, that resized grid is what remains.
            ApplyFromConfig(cfg);

            if (alignmentMode)
            {
                DXMessageBox.Show("설정 정보를 가져왔습니다.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The rebuilt rows are then replaced by the file rows in file order. A line is skipped
            // if it has fewer than two comma-separated fields or its first two fields are not
            // invariant-culture numbers; extra fields are ignored. Positions come from the file
            // rather than from Base and Step. Corrections are taken as already in the restored
            // CorrectionUnit.
            CorrectionPoints.Clear();
            int idx = 0;
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                var cols = line.Split(',');
                if (cols.Length < 2) continue;
                if (double.TryParse(cols[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double pos) &&
                    double.TryParse(cols[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double corr))
                {
                    CorrectionPoints.Add(new CorrectionPoint1D { Index = idx++, Position = pos, Correction = corr });
                }
            }
            // If every row was rejected, the grid stays empty while the header settings remain
            // applied.
            if (CorrectionPoints.Count == 0)
            {
                DXMessageBox.Show(
                    "데이터를 읽지 못했습니다.\n각 행은 '위치값, 보정값' 형식이어야 합니다.\n예: -50.000000, 0.000000",
                    "가져오기 실패", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The field is set directly because the PointCount setter would call RebuildPointList
            // and resize the rows just loaded. The notification alone updates the count box.
            _pointCount = CorrectionPoints.Count;
            RaisePropertyChanged(() => PointCount);

            // For example, a header Count of 10 with 8 parsed rows keeps the 8 rows and adds a
            // mismatch line to the completion message, shown with a warning icon.
            var warnings = new StringBuilder();
            if (CorrectionPoints.Count != cfg.PointCount)
                warnings.AppendLine($"Count 불일치: 헤더 {cfg.PointCount}개 → 실제 {CorrectionPoints.Count}개 파싱됨");

            string msg = $"{CorrectionPoints.Count}개 포인트를 가져왔습니다.\n설정 정보도 함께 복원되었습니다.";
            if (warnings.Length > 0)
                msg += "\n\n[경고]\n" + warnings.ToString().TrimEnd();

            AutoScaleRequested?.Invoke();
            DXMessageBox.Show(msg, warnings.Length > 0 ? "완료 (경고 있음)" : "완료",
                MessageBoxButton.OK, warnings.Length > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        /// <summary>
        /// Handles headerless files: only rows are read, and every setting, including the unit,
        /// stays as it is. The row rules match the current format, so a caption line such as
        /// 'Position,Correction' fails number parsing and is skipped.
        /// </summary>
        private void ImportCsvLegacy(string[] lines)
        {
            CorrectionPoints.Clear();
            int idx = 0;
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                var cols = line.Split(',');
                if (cols.Length < 2) continue;
                if (double.TryParse(cols[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double pos) &&
                    double.TryParse(cols[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double corr))
                {
                    CorrectionPoints.Add(new CorrectionPoint1D { Index = idx++, Position = pos, Correction = corr });
                }
            }
            if (CorrectionPoints.Count == 0)
            {
                DXMessageBox.Show(
                    "데이터를 읽지 못했습니다.\n각 행은 '위치값, 보정값' 형식이어야 합니다.\n예: -50.000000, 0.000000",
                    "가져오기 실패", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Set directly for the same reason as in ImportCsvFormat1: the PointCount setter would
            // resize the loaded rows.
            _pointCount = CorrectionPoints.Count;
            RaisePropertyChanged(() => PointCount);
            AutoScaleRequested?.Invoke();
            DXMessageBox.Show($"{CorrectionPoints.Count}개 포인트를 가져왔습니다.", "완료",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ── CSV 내보내기 ─────────────────────────────────────────
        private void ExportCsv()
        {
            // Alignment exports settings only, so an empty grid is allowed in that mode.
            if (CorrectionPoints.Count == 0 && _selectedMode != ErrorMapMode.Alignment)
            {
                DXMessageBox.Show("내보낼 데이터가 없습니다.", "경고",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The suggested name follows the axis and zone; for example, axis 1 zone 0 gives
            // MapErr1D_Ax1_Zone0.csv.
            var dlg = new SaveFileDialog
            {
                Filter = "CSV Files (*.csv)|*.csv",
                FileName = $"MapErr1D_Ax{_axis}_Zone{Zone}.csv",
                Title = "1D 보정 데이터 내보내기"
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                // Each header line has the '# Key, value' shape that ImportCsvFormat1 parses.
                // Base, Step, Count, UseA, RefAxis and VarName are written only outside Alignment,
                // PosVarName only in Custom mode, and the scaling pair only in Alignment. Reals
                // use F6 with invariant culture so a re-import parses them.
                var sb = new StringBuilder();
                sb.AppendLine($"# Format, {CsvFormatVersion}");
                sb.AppendLine($"# Mode, {(int)_selectedMode}");
                sb.AppendLine($"# Axis, {_axis}");
                sb.AppendLine($"# Zone, {Zone}");
                if (_selectedMode != ErrorMapMode.Alignment)
                {
                    sb.AppendLine($"# Base, {_baseVal.ToString("F6", CultureInfo.InvariantCulture)}");
                    sb.AppendLine($"# Step, {_step.ToString("F6", CultureInfo.InvariantCulture)}");
                    sb.AppendLine($"# Count, {CorrectionPoints.Count}");
                }
                sb.AppendLine($"# UseP, {(_usePSwitch ? 1 : 0)}");
                sb.AppendLine($"# CorrectionUnit, {(int)_correctionUnit}");
                if (_selectedMode != ErrorMapMode.Alignment)
                {
                    sb.AppendLine($"# UseA, {(_useASwitch ? 1 : 0)}");
                    sb.AppendLine($"# RefAxis, {_refAxis}");
                    sb.AppendLine($"# VarName, {_corrVarName}");
                    if (_selectedMode == ErrorMapMode.Custom)
                        sb.AppendLine($"# PosVarName, {_posVarName}");
                }
                else
                {
                    sb.AppendLine($"# ScalingFactor, {_scalingFactor.ToString("F6", CultureInfo.InvariantCulture)}");
                    sb.AppendLine($"# ScalingOffset, {_scalingOffset.ToString("F6", CultureInfo.InvariantCulture)}");
                }
                // Each row is 'position,correction' with six decimals, for example
                // -50.000000,0.000100. Corrections are written in the current display unit, which
                // the CorrectionUnit line records for the import.
                if (_selectedMode != ErrorMapMode.Alignment)
                {
                    sb.AppendLine("# ---");
                    sb.AppendLine("# Position, Correction");
                    foreach (var pt in CorrectionPoints)
                        sb.AppendLine($"{pt.Position.ToString("F6", CultureInfo.InvariantCulture)},{pt.Correction.ToString("F6", CultureInfo.InvariantCulture)}");
                }

                File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
                DXMessageBox.Show("내보내기 완료.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                DXMessageBox.Show($"CSV 내보내기 오류: {ex.Message}", "오류",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// int.TryParse here uses default styles and the current culture. An unparsable value such
        /// as '2.5' falls back to the default.
        /// </summary>
        private static int CsvMetaInt(Dictionary<string, string> m, string k, int def)
            => m.TryGetValue(k, out var v) && int.TryParse(v, out int r) ? r : def;
        /// <summary>
        /// Parsed with invariant culture, matching the F6 invariant text that ExportCsv writes.
        /// </summary>
        private static double CsvMetaDbl(Dictionary<string, string> m, string k, double def)
            => m.TryGetValue(k, out var v) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double r) ? r : def;
        /// <summary>
        /// Only '1' after trimming counts as true, so '0', 'true' or anything else gives false.
        /// Only an absent key keeps the default.
        /// </summary>
        private static bool CsvMetaBool(Dictionary<string, string> m, string k, bool def)
            => m.TryGetValue(k, out var v) ? v.Trim() == "1" : def;

        // Sample Data / Zero Set ────────────────────────
        internal Action OnErrorMapStateChanged { get; set; }

        // 1주기 SIN 파형 채우기
        private void ExecuteFillSampleData()
        {
            // Does nothing on an empty grid. Values land in the current display unit and positions
            // are left alone.
            if (CorrectionPoints.Count == 0) return;
            int n = CorrectionPoints.Count;
            for (int i = 0; i < n; i++)
            {
                // Spreads one full sine period over the rows with angle 2πi/(n−1). With 5 rows the
                // angles are 0, π/2, π, 3π/2 and 2π, which give 0, 1, 0, −1, 0 after rounding to
                // six places. The n == 1 case avoids a division by zero.
                double angle = n == 1 ? 0 : (2.0 * Math.PI * i) / (n - 1);
                CorrectionPoints[i].Correction = Math.Round(Math.Sin(angle), 6);
            }
            AutoScaleRequested?.Invoke();
        }

        /// <summary>
        /// Clears every correction but keeps the positions and the row count.
        /// </summary>
        private void ExecuteZeroSetData()
        {
            if (CorrectionPoints.Count == 0) return;
            foreach (var pt in CorrectionPoints) pt.Correction = 0.0;
            AutoScaleRequested?.Invoke();
        }

        // ERRORUNMAP 실행 (1D: Axis + Zone)
        private void ExecuteErrorUnmap()
        {
            // Sends 'ERRORUNMAP axis,zone', for example 'ERRORUNMAP 0,1'. A blank reply shows as
            // OK and any other reply as its trimmed text. The state-changed callback then runs.
            if (_acsManager == null || !_acsManager.IsConnected)
            {
                ErrorMapCmdResult = "Not connected";
                return;
            }

            string cmd = $"ERRORUNMAP {_axis},{Zone}";
            string resp = string.Empty;
            _acsManager.Transaction(cmd, ref resp);
            ErrorMapCmdResult = string.IsNullOrWhiteSpace(resp) ? "OK" : resp.Trim();
            OnErrorMapStateChanged?.Invoke();
        }

        // ERRORMAP 실행 (모드 분기)
        private void ExecuteErrorMap1D()
        {
            // Builds one of three command strings from the mode and sends it as a single
            // transaction. Table modes first pass the dirty check, and Custom mode first writes
            // the position array. Every early return leaves a reason in ErrorMapCmdResult or in a
            // message box.
            if (_acsManager == null || !_acsManager.IsConnected)
            {
                ErrorMapCmdResult = "Not connected";
                return;
            }

            // Switch letters go behind one slash, A before P: both on gives '/ap', P only gives
            // '/p', and neither gives an empty suffix. The Alignment command uses only the P part.
            string flags = ""; // switch flags
            if (_useASwitch) flags += "a";
            if (_usePSwitch) flags += "p";
            string swFlag = flags.Length > 0 ? "/" + flags : "";
            string pSwFlag = _usePSwitch ? "/p" : "";

            string cmd;

            // Before a table-based command, the controller's correction array is compared with the
            // grid. A failed read, or a failed write the user asked for, cancels the command.
            if (_selectedMode != ErrorMapMode.Alignment)
            {
                if (!ConfirmWriteIfDirty1D())
                    return;
            }

            switch (_selectedMode)
            {
                case ErrorMapMode.Custom:
                    {
                        if (CorrectionPoints.Count == 0)
                        {
                            ErrorMapCmdResult = "No correction data";
                            return;
                        }

                        // 위치 배열을 먼저 D-Buffer에 Write
                        double[] posValues = CorrectionPoints.Select(p => p.Position).ToArray();
                        // The position array goes first because ERRORMAPN1D refers to it by name;
                        // 10 rows fill indices 0 to 9. On failure the command is not sent, and the
                        // message shows the array declaration needed, sized to the row count.
                        if (!_acsManager.WriteVariable(_posVarName, posValues, 0, posValues.Length - 1, -1, -1))
                        {
                            string errorDetail = _acsManager.GetLastErrorString();
                            ErrorMapCmdResult = $"위치 배열 쓰기 실패: {_posVarName}";
                            DXMessageBox.Show(
                                $"위치 배열 쓰기 실패: {_posVarName}\n" +
                                $"오류: {errorDetail}\n\n" +
                                $"D-Buffer에 아래 변수를 선언하세요:\n" +
                                $"global real static {_posVarName}({posValues.Length})",
                                "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }

                        // Example with axis 0, zone 1 and the A switch on: 'ERRORMAPN1D/a
                        // 0,1,MapPos1D_Ax0_Zone0,MapErr1D_Ax0_Zone0,2', where 2 is the reference
                        // axis. The correction array itself is written only if the dirty check
                        // asked for it.
                        cmd = _useASwitch
                            ? $"ERRORMAPN1D{swFlag} {_axis},{Zone},{_posVarName},{_corrVarName},{_refAxis}"
                            : $"ERRORMAPN1D{swFlag} {_axis},{Zone},{_posVarName},{_corrVarName}";
                        break;
                    }

                case ErrorMapMode.Alignment:
                    // The values are formatted with InvariantCulture, as in the CSV export, so a
                    // comma decimal separator cannot mix up the argument list.
                    cmd = string.Create(CultureInfo.InvariantCulture, $"ERRORMAPA1D{pSwFlag} {_axis},{Zone},{_scalingFactor:F6},{_scalingOffset:F6}");
                    break;

                default: // Interval
                    // Example with Base −50, Step 10 and no switches: 'ERRORMAP1D
                    // 0,0,-50.000000,10.000000,MapErr1D_Ax0_Zone0'. With the A switch on,
                    // ',refAxis' is appended.
                    cmd = _useASwitch
                        ? string.Create(CultureInfo.InvariantCulture, $"ERRORMAP1D{swFlag} {_axis},{Zone},{_baseVal:F6},{_step:F6},{_corrVarName},{_refAxis}")
                        : string.Create(CultureInfo.InvariantCulture, $"ERRORMAP1D{swFlag} {_axis},{Zone},{_baseVal:F6},{_step:F6},{_corrVarName}");
                    break;
            }

            // A blank reply is reported as OK and any other reply as its trimmed text. The
            // callback then lets the owner refresh the map state.
            string response = string.Empty;
            _acsManager.Transaction(cmd, ref response);
            ErrorMapCmdResult = string.IsNullOrWhiteSpace(response) ? "OK" : response.Trim();
            OnErrorMapStateChanged?.Invoke();
        }

        // ERRORMAPON 실행 (1D: Axis + Zone)
        private void ExecuteErrorMapOn()
        {
            // Sends 'ERRORMAPON axis,zone' and reports the reply the same way as the other map
            // commands.
            if (_acsManager == null || !_acsManager.IsConnected)
            {
                ErrorMapCmdResult = "Not connected";
                return;
            }

            string cmd = $"ERRORMAPON {_axis},{Zone}";
            string resp = string.Empty;
            _acsManager.Transaction(cmd, ref resp);
            ErrorMapCmdResult = string.IsNullOrWhiteSpace(resp) ? "OK" : resp.Trim();
            OnErrorMapStateChanged?.Invoke();
        }

        // ERRORMAPOFF 실행 (1D: Axis + Zone)
        private void ExecuteErrorMapOff()
        {
            // Sends 'ERRORMAPOFF axis,zone' with the same reply handling and callback.
            if (_acsManager == null || !_acsManager.IsConnected)
            {
                ErrorMapCmdResult = "Not connected";
                return;
            }

            string cmd = $"ERRORMAPOFF {_axis},{Zone}";
            string resp = string.Empty;
            _acsManager.Transaction(cmd, ref resp);
            ErrorMapCmdResult = string.IsNullOrWhiteSpace(resp) ? "OK" : resp.Trim();
            OnErrorMapStateChanged?.Invoke();
        }

        // ──────────────────────────────────────────────────────────
        // 노드 설정 적용
        // ──────────────────────────────────────────────────────────
        internal void ApplyFromConfig(ErrorMap1DNodeConfig nodeCfg)
        {
            // Zone and DisplayName go through their properties; the other settings are written to
            // backing fields. That keeps setter side effects from firing midway, such as the
            // SelectedMode setter's selector reset and profile reload. The notifications below
            // then refresh the view in one batch.
            DisplayName = nodeCfg.DisplayName;
            Zone = nodeCfg.Zone;
            _axis = nodeCfg.Axis;               // RaisePropertyChanged 방지용 직접 필드 세팅
            // Mode and unit arrive as integers. ImportCsvFormat1 checks Mode with Enum.IsDefined
            // before calling here.
            _selectedMode = (ErrorMapMode)nodeCfg.Mode;
            _baseVal = nodeCfg.Base;
            _step = nodeCfg.Step;
            // A count below 2, such as 0 from an empty config, becomes 2, matching the PointCount
            // setter's floor.
            _pointCount = nodeCfg.PointCount < 2 ? 2 : nodeCfg.PointCount;
            _refAxis = nodeCfg.RefAxis;
            _usePSwitch = nodeCfg.UsePSwitch;
            _useASwitch = nodeCfg.UseASwitch;
            _scalingFactor = nodeCfg.ScalingFactor;
            _scalingOffset = nodeCfg.ScalingOffset;
            _correctionUnit = (CorrectionUnit)nodeCfg.CorrectionUnit;
            IsScopeVisible = nodeCfg.IsScopeVisible;

            // CorrVarName / PosVarName 을 config 우선 적용 (null/empty 이면 기본 이름 생성)
            if (!string.IsNullOrEmpty(nodeCfg.CorrVarName)) _corrVarName = nodeCfg.CorrVarName;
            else _corrVarName = $"MapErr1D_Ax{_axis}_Zone{Zone}";

            // For example, axis 1 zone 2 with empty names gives MapErr1D_Ax1_Zone2 and
            // MapPos1D_Ax1_Zone2. Zone already holds the new value because it was assigned above.
            if (!string.IsNullOrEmpty(nodeCfg.PosVarName)) _posVarName = nodeCfg.PosVarName;
            else _posVarName = $"MapPos1D_Ax{_axis}_Zone{Zone}";

            // Notifications go out only after every field is set, so bindings never read a partly
            // applied configuration.
            RaisePropertyChanged(() => Axis);
            RaisePropertyChanged(() => Zone);
            RaisePropertyChanged(() => SelectedMode);
            RaisePropertyChanged(() => BaseVal);
            RaisePropertyChanged(() => Step);
            RaisePropertyChanged(() => PointCount);
            RaisePropertyChanged(() => RefAxis);
            RaisePropertyChanged(() => UsePSwitch);
            RaisePropertyChanged(() => UseASwitch);
            RaisePropertyChanged(() => ShowTableControls);
            RaisePropertyChanged(() => ShowDualAxisControl);
            RaisePropertyChanged(() => ScalingFactor);
            RaisePropertyChanged(() => ScalingOffset);
            RaisePropertyChanged(() => CorrVarName);
            RaisePropertyChanged(() => PosVarName);
            RaisePropertyChanged(() => CorrectionUnitIndex);
            RaisePropertyChanged(() => CorrectionUnitLabel);
            RaisePropertyChanged(() => CorrectionColumnHeader);
            RaisePropertyChanged(() => IsMapNMode);
            RaisePropertyChanged(() => IsMapAMode);
            RaisePropertyChanged(() => IsIntervalMode);
            RaisePropertyChanged(() => MotionAxis);
            RaisePropertyChanged(() => MotionAxisLabel);
            RaisePropertyChanged(() => StatusAxisLabel);
            RaisePropertyChanged(() => TreeLabel);

            // Resizes the grid to the configured count and, outside Custom mode, re-spaces
            // positions from the new Base and Step; kept rows keep their corrections. No profile
            // read or monitor restart happens here.
            RebuildPointList();
        }

        // ──────────────────────────────────────────────────────────
        // Controller Variable Read / Write (VAR)
        // ──────────────────────────────────────────────────────────
        private void ReadVarFromController()
        {
            // Reads indices 0 to count−1 of the correction array, so the controller array needs at
            // least as many elements as the grid; 10 rows read elements 0 to 9. On failure the
            // message shows the declaration needed, sized to the row count.
            if (_acsManager == null || !_acsManager.IsConnected)
            {
                DXMessageBox.Show("컨트롤러가 연결되지 않았습니다.", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            int count = CorrectionPoints.Count;
            if (count == 0)
            {
                DXMessageBox.Show("보정 포인트가 없습니다. 먼저 테이블을 생성해주세요.", "경고", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            object resultObj = null;

            if (!_acsManager.ReadRealVector(_corrVarName, 0, count - 1, ref resultObj))
            {
                string lastError = _acsManager.GetLastErrorString();

                DXMessageBox.Show(
                    $"변수 읽기 실패 [{_corrVarName}]\n" +
                    $"오류: {lastError}\n\n" +
                    $"D-Buffer에 아래 변수를 선언하세요:\n" +
                    $"global real static {_corrVarName}({count})",
                    "오류",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return;
            }

            // Values are converted from mm to the display unit. If fewer elements come back, the
            // remaining rows keep their values. A result that is not an array leaves the grid
            // unchanged, and the completion message still appears.
            if (resultObj is Array arr)
            {
                for (int i = 0; i < arr.Length && i < CorrectionPoints.Count; i++)
                    CorrectionPoints[i].Correction = ToDisplayFromController(Convert.ToDouble(arr.GetValue(i)));
            }

            AutoScaleRequested?.Invoke();
            DXMessageBox.Show($"[{_corrVarName}] Read 완료.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void WriteVarToController()
        {
            if (!TryWriteVarToController(out var msg))
            {
                DXMessageBox.Show(msg, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            DXMessageBox.Show($"[{_corrVarName}] 에 보정값 {CorrectionPoints.Count}개 Write 완료.", "완료",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Returns false with a ready-made message instead of showing a box, so the write command
        /// and the dirty check can each report the failure their own way. Values are converted to
        /// mm and written to indices 0 to n−1.
        /// </summary>
        private bool TryWriteVarToController(out string errorMsg)
        {
            errorMsg = null;
            if (_acsManager == null || !_acsManager.IsConnected) { errorMsg = "컨트롤러가 연결되지 않았습니다."; return false; }
            if (CorrectionPoints.Count == 0) { errorMsg = "보정 포인트가 없습니다."; return false; }

            double[] values = CorrectionPoints.Select(p => ToMmForController(p.Correction)).ToArray();
            if (!_acsManager.WriteVariable(_corrVarName, values, 0, values.Length - 1, -1, -1))
            {
                string lastError = _acsManager.GetLastErrorString();
                errorMsg = "변수 쓰기 실패: " + _corrVarName + "\n오류: " + lastError + "\n\n"
                          + "D-Buffer에 아래 변수를 선언하세요:\n"
                          + $"global real static {_corrVarName}({values.Length})";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true when the command may go ahead. A missing name or an empty grid counts as
        /// nothing to compare. Values are compared in display units within 1e−9 over the shorter
        /// length, so 0.001 mm on the controller equals a grid value of 1 μm. Answering No keeps
        /// the controller values and proceeds; Yes writes the grid first and proceeds only if the
        /// write succeeds.
        /// </summary>
        private bool ConfirmWriteIfDirty1D()
        {
            if (string.IsNullOrWhiteSpace(_corrVarName) || CorrectionPoints.Count == 0)
                return true;

            int count = CorrectionPoints.Count;
            object resultObj = null;
            if (!_acsManager.ReadRealVector(_corrVarName, 0, count - 1, ref resultObj))
            {
                string lastError = _acsManager.GetLastErrorString();
                DXMessageBox.Show(
                    $"제어기 변수 읽기 실패 [{_corrVarName}]\n오류: {lastError}\n\n" +
                    $"변수명 및 배열 크기({count})를 확인해주세요.",
                    "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            bool isDifferent = false;
            if (resultObj is Array arr)
            {
                for (int i = 0; i < Math.Min(arr.Length, count); i++)
                {
                    double curVal = ToDisplayFromController(Convert.ToDouble(arr.GetValue(i)));
                    if (Math.Abs(curVal - CorrectionPoints[i].Correction) > 1e-9) { isDifferent = true; break; }
                }
            }

            if (!isDifferent) return true;

            var ans = DXMessageBox.Show(
                $"UI 보정값이 제어기 [{_corrVarName}]에 저장된 값과 다릅니다.\nWrite 후 적용할까요?",
                "확인", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (ans == MessageBoxResult.Yes)
            {
                if (!TryWriteVarToController(out var writeErr))
                {
                    DXMessageBox.Show("쓰기 실패:\n" + writeErr, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }
            return true;
        }

        // ──────────────────────────────────────────────────────────
        // Execute methods
        // ──────────────────────────────────────────────────────────

        private void ExecuteReadCorrVar()
        {
            // With the flash option, 'READ name' is sent first so the stored copy is loaded into
            // the variable before it is read. The step fails when the transaction reports failure
            // or the reply is neither blank nor '0'. Without the option, ReadVarFromController
            // does its own connection check.
            if (_isCorrFlash)
            {
                if (_acsManager == null || !_acsManager.IsConnected)
                {
                    DXMessageBox.Show("컨트롤러가 연결되지 않았습니다.", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                if (string.IsNullOrWhiteSpace(_corrVarName))
                {
                    DXMessageBox.Show("에러 변수명을 입력해주세요.", "경고", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                string resp = string.Empty;
                if (!_acsManager.Transaction($"READ {_corrVarName}", ref resp) || (!string.IsNullOrWhiteSpace(resp) && resp.Trim() != "0"))
                {
                    DXMessageBox.Show($"Read Flash 실패 [{_corrVarName}]\n{resp?.Trim()}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            ReadVarFromController();
        }

        private void ExecuteWriteCorrVar()
        {
            // The live array is written first and WRITE then stores it, so the flash copy matches
            // the grid. A failed live write stops before any flash command is sent.
            if (!TryWriteVarToController(out var msg))
            {
                DXMessageBox.Show(msg, "Write 오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (_isCorrFlash)
            {
                string resp = string.Empty;
                if (!_acsManager.Transaction($"WRITE {_corrVarName}", ref resp) || (!string.IsNullOrWhiteSpace(resp) && resp.Trim() != "0"))
                {
                    DXMessageBox.Show($"Write Flash 실패 [{_corrVarName}]\n{resp?.Trim()}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                DXMessageBox.Show($"[{_corrVarName}] Write → Write Flash 완료.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                DXMessageBox.Show($"[{_corrVarName}] 에 보정값 {CorrectionPoints.Count}개 Write 완료.", "완료",
                                  MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Positions are written as stored, with no unit conversion, to indices 0 to n−1.
        /// </summary>
        private bool TryWritePosVarToController(out string errorMsg)
        {
            errorMsg = null;
            if (_acsManager == null || !_acsManager.IsConnected) { errorMsg = "컨트롤러가 연결되지 않았습니다."; return false; }
            if (CorrectionPoints.Count == 0) { errorMsg = "보정 포인트가 없습니다."; return false; }

            double[] values = CorrectionPoints.Select(p => p.Position).ToArray();
            if (!_acsManager.WriteVariable(_posVarName, values, 0, values.Length - 1, -1, -1))
            {
                string lastError = _acsManager.GetLastErrorString();
                errorMsg = "위치 배열 쓰기 실패: " + _posVarName + "\n오류: " + lastError + "\n\n"
                          + "D-Buffer에 아래 변수를 선언하세요:\n"
                          + $"global real static {_posVarName}({values.Length})";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same flow as ReadVarFromController but for positions, which are taken without unit
        /// conversion.
        /// </summary>
        private void ReadPosVarFromController()
        {
            if (_acsManager == null || !_acsManager.IsConnected)
            {
                DXMessageBox.Show("컨트롤러가 연결되지 않았습니다.", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            int count = CorrectionPoints.Count;
            if (count == 0)
            {
                DXMessageBox.Show("보정 포인트가 없습니다. 먼저 테이블을 생성해주세요.", "경고", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            object resultObj = null;

            if (!_acsManager.ReadRealVector(_posVarName, 0, count - 1, ref resultObj))
            {
                string lastError = _acsManager.GetLastErrorString();

                DXMessageBox.Show(
                    $"위치 변수 읽기 실패 [{_posVarName}]\n" +
                    $"오류: {lastError}\n\n" +
                    $"D-Buffer에 아래 변수를 선언하세요:\n" +
                    $"global real static {_posVarName}({count})",
                    "오류",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return;
            }

            if (resultObj is Array arr)
            {
                for (int i = 0; i < arr.Length && i < CorrectionPoints.Count; i++)
                    CorrectionPoints[i].Position = Convert.ToDouble(arr.GetValue(i));
            }

            AutoScaleRequested?.Invoke();
            DXMessageBox.Show($"[{_posVarName}] Read 완료.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Same flash-then-read order as ExecuteReadCorrVar, applied to the position array.
        /// </summary>
        private void ExecuteReadPosVar()
        {
            if (_isPosFlash)
            {
                if (_acsManager == null || !_acsManager.IsConnected)
                {
                    DXMessageBox.Show("컨트롤러가 연결되지 않았습니다.", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                if (string.IsNullOrWhiteSpace(_posVarName))
                {
                    DXMessageBox.Show("위치 변수명을 입력해주세요.", "경고", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                string resp = string.Empty;
                if (!_acsManager.Transaction($"READ {_posVarName}", ref resp) || (!string.IsNullOrWhiteSpace(resp) && resp.Trim() != "0"))
                {
                    DXMessageBox.Show($"Read Flash 실패 [{_posVarName}]\n{resp?.Trim()}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            ReadPosVarFromController();
        }

        /// <summary>
        /// Same write-then-flash order as ExecuteWriteCorrVar, applied to the position array.
        /// </summary>
        private void ExecuteWritePosVar()
        {
            if (!TryWritePosVarToController(out var msg))
            {
                DXMessageBox.Show(msg, "Write 오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (_isPosFlash)
            {
                string resp = string.Empty;
                if (!_acsManager.Transaction($"WRITE {_posVarName}", ref resp) || (!string.IsNullOrWhiteSpace(resp) && resp.Trim() != "0"))
                {
                    DXMessageBox.Show($"Write Flash 실패 [{_posVarName}]\n{resp?.Trim()}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                DXMessageBox.Show($"[{_posVarName}] Write → Write Flash 완료.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                DXMessageBox.Show($"[{_posVarName}] 에 위치값 {CorrectionPoints.Count}개 Write 완료.", "완료",
                                  MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // ──────────────────────────────────────────────────────────
        // 구동 제어 Execute 메서드
        // ──────────────────────────────────────────────────────────
        private void ExecuteEnable()
        {
            // Enable reports a failure in a message box. Disable and FaultClear below send their
            // requests without checking a result.
            if (_acsManager == null) return;
            if (!_acsManager.Enable(_axis))
                DXMessageBox.Show("Enable 실패: " + _acsManager.GetLastErrorString(), "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void ExecuteDisable()
        {
            _acsManager?.Disable(_axis);
        }

        private void ExecuteFaultClear()
        {
            _acsManager?.FaultClear(_axis);
        }

        /// <summary>
        /// ReadMoveProfile refreshes the manager's moveProfile entry for the axis, which is then
        /// copied into the test fields through their setters. If the read fails, the fields keep
        /// their values. Acceleration goes into TestAccelDecel, so both ramps take it.
        /// </summary>
        private void ExecuteReadProfile()
        {
            if (_acsManager == null) return;
            if (!_acsManager.ReadMoveProfile(_axis)) return;
            var profile = _acsManager.moveProfile[_axis];
            TestVelocity = profile.Velocity;
            TestAccelDecel = profile.Acceleration;
            TestKillDecel = profile.killDeceleration;
            TestJerk = profile.Jerk;
        }

        /// <summary>
        /// Both ramps are filled from the fields that TestAccelDecel sets together. No connection
        /// check is made beyond the null test.
        /// </summary>
        private void ExecuteWriteProfile()
        {
            if (_acsManager == null) return;
            var profile = new AcsManager.MoveProfile
            {
                Velocity = _testVelocity,
                Acceleration = _testAcceleration,
                Deceleration = _testDeceleration,
                killDeceleration = _testKillDecel,
                Jerk = _testJerk
            };
            _acsManager.WriteMoveProfile(_axis, profile);
        }

        /// <summary>
        /// The profile is written before the point-to-point move, so the move runs with the panel's
        /// velocity and ramps.
        /// </summary>
        private void ExecuteMove()
        {
            if (_acsManager == null)
            {
                DXMessageBox.Show("컨트롤러가 연결되지 않았습니다.", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            ExecuteWriteProfile();
            _acsManager.ToPoint(_axis, _testTargetPosition, false);
        }

        private void ExecuteHaltAxis()
        {
            _acsManager?.Halt(_axis);
        }

        /// <summary>
        /// The reference branch is taken only while the dual panel is shown and the axis equals
        /// RefAxis; otherwise the correction axis parameters are written and used. In both cases
        /// the profile goes out before the jog starts.
        /// </summary>
        private void ExecuteJog(int axis, bool positive)
        {
            if (_acsManager == null) return;
            if (ShowDualAxisControl && axis == _refAxis)
            {
                ExecuteRefWriteProfile();
                _acsManager.Jog(axis, positive, _refTestVelocity);
            }
            else
            {
                ExecuteWriteProfile();
                _acsManager.Jog(axis, positive, _testVelocity);
            }
        }

        /// <summary>
        /// Entry point for press-and-hold jogging: it picks the axis and velocity, writes that
        /// axis's profile, then starts the jog. StopJog halts the same axis on release.
        /// </summary>
        public void StartJog(bool isRefAxis, bool positive)
        {
            if (_acsManager == null) return;
            int axis = isRefAxis ? _refAxis : _axis;
            double vel = isRefAxis ? _refTestVelocity : _testVelocity;
            if (isRefAxis) ExecuteRefWriteProfile(); else ExecuteWriteProfile();
            _acsManager.Jog(axis, positive, vel);
        }

        /// <summary>
        /// Halts whichever axis StartJog chose for the same isRefAxis value.
        /// </summary>
        public void StopJog(bool isRefAxis)
        {
            if (_acsManager == null) return;
            _acsManager.Halt(isRefAxis ? _refAxis : _axis);
        }

        private void ExecuteRefEnable()
        {
            if (_acsManager == null) return;
            if (!_acsManager.Enable(_refAxis))
                DXMessageBox.Show("Enable 실패: " + _acsManager.GetLastErrorString(), "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void ExecuteRefDisable()
        {
            _acsManager?.Disable(_refAxis);
        }

        private void ExecuteRefFaultClear()
        {
            _acsManager?.FaultClear(_refAxis);
        }

        private void ExecuteRefMove()
        {
            if (_acsManager == null)
            {
                DXMessageBox.Show("컨트롤러가 연결되지 않았습니다.", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            ExecuteRefWriteProfile();
            _acsManager.ToPoint(_refAxis, _refTestTargetPosition, false);
        }

        private void ExecuteRefHalt()
        {
            _acsManager?.Halt(_refAxis);
        }

        // Toggle Enable (Axis)
        private void ExecuteToggleEnable()
        {
            // Decides from the last polled enable flag. With the monitor stopped that flag is
            // false, so the command then tries to enable.
            if (_acsManager == null) return;
            if (_statusEnable)
                _acsManager.Disable(_axis);
            else if (!_acsManager.Enable(_axis))
                DXMessageBox.Show("Enable 실패: " + _acsManager.GetLastErrorString(), "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // Toggle Enable (RefAxis)
        private void ExecuteRefToggleEnable()
        {
            if (_acsManager == null) return;
            if (_statusRefEnable)
                _acsManager.Disable(_refAxis);
            else if (!_acsManager.Enable(_refAxis))
                DXMessageBox.Show("Enable 실패: " + _acsManager.GetLastErrorString(), "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // Toggle Move (Axis)
        private void ExecuteToggleMove()
        {
            // Halts if the last poll saw the axis moving; otherwise it writes the profile and
            // starts a move to the target position. Both decisions rest on polled state.
            if (_acsManager == null) return;
            if (_statusMove)
            {
                _acsManager.Halt(_axis);
            }
            else
            {
                ExecuteWriteProfile();
                _acsManager.ToPoint(_axis, _testTargetPosition, false);
            }
        }

        // Toggle Move (RefAxis)
        private void ExecuteRefToggleMove()
        {
            if (_acsManager == null) return;
            if (_statusRefMove)
            {
                _acsManager.Halt(_refAxis);
            }
            else
            {
                ExecuteRefWriteProfile();
                _acsManager.ToPoint(_refAxis, _refTestTargetPosition, false);
            }
        }

        /// <summary>
        /// Reference-axis counterpart of ExecuteReadProfile. RefTestAccelDecel receives the
        /// acceleration and copies it into both reference ramps.
        /// </summary>
        private void ExecuteRefReadProfile()
        {
            if (_acsManager == null) return;
            if (!_acsManager.ReadMoveProfile(_refAxis)) return;
            var profile = _acsManager.moveProfile[_refAxis];
            RefTestVelocity = profile.Velocity;
            RefTestAccelDecel = profile.Acceleration;
            RefTestKillDecel = profile.killDeceleration;
            RefTestJerk = profile.Jerk;
        }

        /// <summary>
        /// Sends the reference axis profile built from the Ref fields.
        /// </summary>
        private void ExecuteRefWriteProfile()
        {
            if (_acsManager == null) return;
            var profile = new AcsManager.MoveProfile
            {
                Velocity = _refTestVelocity,
                Acceleration = _refTestAcceleration,
                Deceleration = _refTestDeceleration,
                killDeceleration = _refTestKillDecel,
                Jerk = _refTestJerk
            };
            _acsManager.WriteMoveProfile(_refAxis, profile);
        }

        // ──────────────────────────────────────────────────────────
        // 축 상태 모니터 기능
        // ──────────────────────────────────────────────────────────
        private DispatcherTimer _statusTimer;

        /// <summary>
        /// The timer is created and its Tick handler attached on the first start only; later starts
        /// just restart it, so the handler is never attached twice. The interval is the one
        /// ApplyGlobalSettings last set.
        /// </summary>
        private void StartMonitor()
        {
            if (_statusTimer == null)
            {
                _statusTimer = new DispatcherTimer();
                _statusTimer.Interval = TimeSpan.FromMilliseconds(_statusUpdateIntervalMs);
                _statusTimer.Tick += OnStatusTimerTick;
            }
            _statusTimer.Start();
            IsMonitoring = true;
        }

        /// <summary>
        /// Stops polling and resets both axes' status to '---' and false, so stopped readings do
        /// not look live.
        /// </summary>
        private void StopMonitor()
        {
            _statusTimer?.Stop();
            IsMonitoring = false;

            StatusApos = "---";
            StatusFpos = "---";
            StatusEpos = "---";
            StatusDecomp = "---";
            StatusRposcomp = "---";
            StatusRpos = "---";
            StatusEnable = false;
            StatusInPos = false;
            StatusMove = false;
            StatusAccel = false;
            ResetRefAxisStatus();
        }

        /// <summary>
        /// Resets only the reference axis fields. The tick also calls it while the dual panel is
        /// hidden.
        /// </summary>
        private void ResetRefAxisStatus()
        {
            StatusRefApos = "---";
            StatusRefFpos = "---";
            StatusRefEpos = "---";
            StatusRefDecomp = "---";
            StatusRefRposcomp = "---";
            StatusRefRpos = "---";
            StatusRefEnable = false;
            StatusRefInPos = false;
            StatusRefMove = false;
            StatusRefAccel = false;
        }

        /// <summary>
        /// A DispatcherTimer raises this on the UI thread, so the property changes reach bindings
        /// directly. When disconnected it returns before reading anything and the previous texts
        /// stay. Each value updates only when its own read succeeds, so a failed read keeps the
        /// prior text.
        /// </summary>
        private void OnStatusTimerTick(object sender, EventArgs e)
        {
            if (_acsManager == null || !_acsManager.IsConnected) return;

            // The format is rebuilt on every tick, so a precision change applies from the next
            // tick.
            string fmt = $"F{_statusDecimalPlaces}";
            int axis = _axis;

            bool aposAvailable = _acsManager.ReadRealScalar("APOS", axis, out double apos);
            if (aposAvailable)
                StatusApos = apos.ToString(fmt);
            bool eposAvailable = _acsManager.ReadRealScalar("EPOS", axis, out double epos);
            if (eposAvailable)
                StatusEpos = epos.ToString(fmt);
            bool decompAvailable = _acsManager.ReadRealScalar("DECOMP", axis, out double decomp);
            if (decompAvailable)
                StatusDecomp = decomp.ToString(fmt);
            if (_acsManager.ReadRealScalar("RPOSCOMP", axis, out double rposcRaw))
                StatusRposcomp = rposcRaw.ToString(fmt);

            // RPOS comes from the status block, so EPOS−RPOS tracking needs UpdateAxisStatus to
            // succeed in the same tick.
            bool rposAvailable = false;
            double rposVal = 0;
            if (_acsManager.UpdateAxisStatus(axis))
            {
                var flags = _acsManager.axisStatus[axis].MotorStateFlags;
                StatusEnable = flags.HasFlag(MotorStates.MST_ENABLE);
                StatusInPos = flags.HasFlag(MotorStates.MST_INPOS);
                StatusMove = flags.HasFlag(MotorStates.MST_MOVE);
                StatusAccel = flags.HasFlag(MotorStates.MST_ACC);
                rposVal = _acsManager.axisStatus[axis].RPosition;
                rposAvailable = true;
                StatusRpos = rposVal.ToString(fmt);
                StatusFpos = _acsManager.axisStatus[axis].FPosition.ToString(fmt);
            }

            // A tracking point needs all its inputs from this tick. If one read failed, the
            // previous point stays and no event is raised.
            if (_isDecompTracking)
            {
                if (aposAvailable && decompAvailable)
                {
                    _trackingX = apos;
                    _trackingY = ToDisplayFromController(decomp);
                    _hasTrackingPoint = true;
                    DecompTrackingUpdated?.Invoke();
                }
            }

            if (_isEposRposTracking)
            {
                if (aposAvailable && eposAvailable && rposAvailable)
                {
                    _eposRposTrackingX = apos;
                    _eposRposTrackingY = ToDisplayFromController(epos - rposVal);
                    _hasEposRposTrackingPoint = true;
                    EposRposTrackingUpdated?.Invoke();
                }
            }

            // The reference axis is polled only while the dual panel is shown. Otherwise its
            // fields are reset to blanks on every tick.
            if (ShowDualAxisControl)
            {
                int ra = _refAxis;
                if (_acsManager.ReadRealScalar("APOS", ra, out double refApos))
                    StatusRefApos = refApos.ToString(fmt);

                if (_acsManager.ReadRealScalar("EPOS", ra, out double refEpos))
                    StatusRefEpos = refEpos.ToString(fmt);

                if (_acsManager.ReadRealScalar("DECOMP", ra, out double refDecomp))
                    StatusRefDecomp = refDecomp.ToString(fmt);

                if (_acsManager.ReadRealScalar("RPOSCOMP", ra, out double refRposc))
                    StatusRefRposcomp = refRposc.ToString(fmt);

                if (_acsManager.UpdateAxisStatus(ra))
                {
                    var flags = _acsManager.axisStatus[ra].MotorStateFlags;
                    StatusRefEnable = flags.HasFlag(MotorStates.MST_ENABLE);
                    StatusRefInPos = flags.HasFlag(MotorStates.MST_INPOS);
                    StatusRefMove = flags.HasFlag(MotorStates.MST_MOVE);
                    StatusRefAccel = flags.HasFlag(MotorStates.MST_ACC);
                    StatusRefRpos = _acsManager.axisStatus[ra].RPosition.ToString(fmt);
                    StatusRefFpos = _acsManager.axisStatus[ra].FPosition.ToString(fmt);
                }
            }
            else
            {
                ResetRefAxisStatus();
            }
        }
    }
}
