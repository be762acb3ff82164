/*
 * Backs one 2.5D error-map node: a grid of Z correction values indexed by Y row and X column, the
 * X/Y target positions for each grid point, and the commands that send that grid to a motion
 * controller through AcsManager. Grid values live in _zCorrData in the display unit and are
 * mirrored into ZCorrTable for the grid view. Edits made in the view reach the array only when
 * SyncDataFromTable runs, so the paths that write, export or hand out the grid call it first.
 * SetAcsManager must run before any controller command does work; it starts a 50 ms status timer
 * and loads move profiles, and Cleanup stops the timer and drops the manager. Values go to the
 * controller in millimetres and come back converted to the display unit. Map commands are sent as
 * text transactions whose empty or "0" reply counts as success.
 */
using DevExpress.Mvvm;
using DevExpress.Xpf.Docking;
using DevExpress.Xpf.Grid;
using JalviNor.Controller;
using JalviNor.ErrorMap.Models;
using JalviNor.ErrorMap.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace JalviNor.ErrorMap.ViewModels
{
    public class ErrorMap25DViewModel : ErrorMapNodeBase
    {
        /// <summary>
        /// Null until SetAcsManager runs and again after Cleanup. Handlers that talk to the
        /// controller return early while it is null; the CheckConnected paths also report "Not
        /// connected".
        /// </summary>
        private AcsManager _acsManager;
        private string _ipAddress;
        private int _port;
        /// <summary>
        /// Correction grid in the unit chosen by CorrectionUnit, laid out as [Y index, X index].
        /// After RebuildTables it is _yCount rows by _xCount columns, so the defaults give a 5 by
        /// 10 grid.
        /// </summary>
        private double[,] _zCorrData;
        /// <summary>
        /// One target X coordinate per grid column. Normally this is _xBase + i * _xStep, but
        /// ApplyEditedPositions and a controller read replace it outright, so the spacing need not
        /// be even.
        /// </summary>
        private double[] _xPositions;
        /// <summary>
        /// One target Y coordinate per grid row. These values also appear in the row labels that
        /// BuildDataTable writes.
        /// </summary>
        private double[] _yPositions;
        /// <summary>
        /// ExportCsv writes this as the "# Format" header. On import the format is detected by the
        /// header word, not by this number.
        /// </summary>
        private const int CsvFormatVersion = 1;

        /// <summary>
        /// ApplyGlobalSettings overwrites these. The status places set the F-format used on each
        /// monitor tick, the grid places feed GridDisplayFormat, and the parameter places only
        /// decide whether parameter boxes are told to reformat.
        /// </summary>
        private int _maxAxisCount = 64;
        private int _paramDecimalPlaces = 4;
        private int _gridDecimalPlaces = 4;
        private int _statusDecimalPlaces = 4;

        /// <summary>
        /// Mode choices for the mode selector. They are static because the list is the same for
        /// every node.
        /// </summary>
        private static readonly IReadOnlyList<KeyValuePair<ErrorMapMode, string>> _modeItems =
            new[]
            {
                new KeyValuePair<ErrorMapMode, string>(ErrorMapMode.Interval,    "Interval (MAP)"),
                new KeyValuePair<ErrorMapMode, string>(ErrorMapMode.Custom, "Custom (MAPN)"),
            };
        public static IReadOnlyList<KeyValuePair<ErrorMapMode, string>> ModeItems => _modeItems;

        /// <summary>
        /// The mode decides which map command ExecuteErrorMap2D builds. It also decides whether
        /// ExportCsv writes the position variable names.
        /// </summary>
        private ErrorMapMode _selectedMode = ErrorMapMode.Interval;
        private CorrectionUnit _correctionUnit = CorrectionUnit.Mm;

        /// <summary>
        /// Default axis numbers: Z axis 2, with X axis 0 and Y axis 1 spanning the grid. These
        /// numbers are used in status reads, moves, jogs, default variable names and every map
        /// command.
        /// </summary>
        private int _zAxis = 2;
        private int _xAxis = 0;
        private int _yAxis = 1;
        /// <summary>
        /// Default geometry: X runs from -50 in steps of 10 over 10 points (-50 … 40), and Y runs
        /// from 0 in steps of 10 over 5 points (0 … 40).
        /// </summary>
        private double _xBase = -50.0;
        private double _xStep = 10.0;
        private int _xCount = 10;
        private double _yBase = 0.0;
        private double _yStep = 10.0;
        private int _yCount = 5;
        /// <summary>
        /// These names stay empty only until the constructor calls UpdateDefaultVarNames.
        /// </summary>
        private string _corrVarNameZ = string.Empty;
        private string _posVarNameX = string.Empty;
        private string _posVarNameY = string.Empty;
        /// <summary>
        /// When a flag is true, the matching write handler follows a successful variable write with
        /// a "WRITE name" transaction. For Z, the read handler also sends "READ name" before
        /// fetching the values.
        /// </summary>
        private bool _isZFlash = true;
        private bool _isPosFlashX = true;
        private bool _isPosFlashY = true;

        /// <summary>
        /// Axis choices 0 to 63 at start. ApplyGlobalSettings replaces this with 0 to maxAxisCount
        /// - 1.
        /// </summary>
        private List<int> _axisItems = Enumerable.Range(0, 64).ToList();
        /// <summary>
        /// Zone choices 0 to 7, shared by all instances.
        /// </summary>
        private static readonly List<int> _zoneItemsStatic = Enumerable.Range(0, 8).ToList();

        private bool _isScopeVisible = false;
        private bool _applyZ = true;

        public ErrorMapMode SelectedMode
        {
            get => _selectedMode;
            set
            {
                // SetProperty returns true only when the value actually changes, so the two mode
                // flags are re-announced only then.
                if (SetProperty(ref _selectedMode, value, () => SelectedMode))
                {
                    RaisePropertyChanged(() => IsMapNMode);
                    RaisePropertyChanged(() => IsIntervalMode);
                }
            }
        }

        public int ZAxis
        {
            get => _zAxis;
            set
            {
                // On a real change, the tree label and status header are refreshed. The move
                // profile of the new axis is then read from the controller into the Z test fields;
                // with no manager set, that read does nothing.
                if (SetProperty(ref _zAxis, value, () => ZAxis))
                {
                    RaisePropertyChanged(() => TreeLabel);
                    RaisePropertyChanged(() => StatusZAxisHeader);
                    ExecuteReadProfileZ();
                }
            }
        }
        public int XAxis
        {
            get => _xAxis;
            set
            {
                // Same as ZAxis: on a real change, the X test profile fields are reloaded from the
                // newly chosen axis.
                if (SetProperty(ref _xAxis, value, () => XAxis))
                {
                    RaisePropertyChanged(() => TreeLabel);
                    RaisePropertyChanged(() => StatusXAxisHeader);
                    ExecuteReadProfileX();
                }
            }
        }
        public int YAxis
        {
            get => _yAxis;
            set
            {
                // Same as ZAxis: on a real change, the Y test profile fields are reloaded from the
                // newly chosen axis.
                if (SetProperty(ref _yAxis, value, () => YAxis))
                {
                    RaisePropertyChanged(() => TreeLabel);
                    RaisePropertyChanged(() => StatusYAxisHeader);
                    ExecuteReadProfileY();
                }
            }
        }
        /// <summary>
        /// These setters first pull pending grid edits into _zCorrData so that the table rebuilt by
        /// RefreshPositionsAndTables keeps them. The sync runs even when the new value equals the
        /// old one. A change resets all positions to even spacing.
        /// </summary>
        public double XBase { get => _xBase; set { SyncDataFromTable(); if (SetProperty(ref _xBase, value, () => XBase)) RefreshPositionsAndTables(); } }
        public double XStep { get => _xStep; set { SyncDataFromTable(); if (SetProperty(ref _xStep, value, () => XStep)) RefreshPositionsAndTables(); } }
        /// <summary>
        /// Counts below 2 are raised to 2; for example 0 or 1 becomes 2. A real change calls
        /// RebuildTables, which allocates a fresh zero grid, so every correction value is cleared.
        /// No sync comes first.
        /// </summary>
        public int XCount
        {
            get => _xCount;
            set
            {
                if (value < 2)
                    value = 2;
                if (SetProperty(ref _xCount, value, () => XCount))
                    RebuildTables();
            }
        }

        /// <summary>
        /// Y geometry setters behave like the X ones: sync grid edits, then recompute evenly spaced
        /// Y positions and row labels on a real change.
        /// </summary>
        public double YBase { get => _yBase; set { SyncDataFromTable(); if (SetProperty(ref _yBase, value, () => YBase)) RefreshPositionsAndTables(); } }
        public double YStep { get => _yStep; set { SyncDataFromTable(); if (SetProperty(ref _yStep, value, () => YStep)) RefreshPositionsAndTables(); } }
        /// <summary>
        /// Same clamp and clearing rebuild as XCount, applied to the number of grid rows.
        /// </summary>
        public int YCount
        {
            get => _yCount;
            set
            {
                if (value < 2)
                    value = 2;
                if (SetProperty(ref _yCount, value, () => YCount))
                    RebuildTables();
            }
        }

        /// <summary>
        /// Controller variable names. They are checked by IsValidVarName before any write or map
        /// command, and are otherwise free text.
        /// </summary>
        public string CorrVarNameZ { get => _corrVarNameZ; set => SetProperty(ref _corrVarNameZ, value, () => CorrVarNameZ); }
        public string PosVarNameX { get => _posVarNameX; set => SetProperty(ref _posVarNameX, value, () => PosVarNameX); }
        public string PosVarNameY { get => _posVarNameY; set => SetProperty(ref _posVarNameY, value, () => PosVarNameY); }
        public bool IsZFlash { get => _isZFlash; set => SetProperty(ref _isZFlash, value, () => IsZFlash); }
        public bool IsPosFlashX { get => _isPosFlashX; set => SetProperty(ref _isPosFlashX, value, () => IsPosFlashX); }
        public bool IsPosFlashY { get => _isPosFlashY; set => SetProperty(ref _isPosFlashY, value, () => IsPosFlashY); }

        public CorrectionUnit CorrectionUnit => _correctionUnit;
        /// <summary>
        /// Integer view of the unit for a selector; integers not defined in CorrectionUnit are
        /// ignored. Changing the unit relabels the grid but does not rescale numbers already in
        /// _zCorrData. Conversion happens only on controller reads and writes and in
        /// GetCorrectionDataForCodeGen.
        /// </summary>
        public int CorrectionUnitIndex
        {
            get => (int)_correctionUnit;
            set
            {
                if (!Enum.IsDefined(typeof(CorrectionUnit), value))
                    return;
                _correctionUnit = (CorrectionUnit)value;
                RaisePropertyChanged(() => CorrectionUnit);
                RaisePropertyChanged(() => CorrectionUnitIndex);
                RaisePropertyChanged(() => CorrectionUnitLabel);
            }
        }

        /// <summary>
        /// Any unit other than Mm is labelled as micrometres.
        /// </summary>
        public string CorrectionUnitLabel => _correctionUnit == CorrectionUnit.Mm ? "mm" : "μm";

        /// <summary>
        /// One of these flags is true for Custom or Interval; both are false for any other mode
        /// value.
        /// </summary>
        public bool IsMapNMode => _selectedMode == ErrorMapMode.Custom;
        public bool IsIntervalMode => _selectedMode == ErrorMapMode.Interval;
        /// <summary>
        /// 트리에 표시되는 이름. X/Y축 + Zone + Z축 형식으로 표시됩니다.
        /// </summary>
        public override string TreeLabel => $"{DisplayName}  [Ax{_xAxis}/{_yAxis} : Zone{Zone} + Z{_zAxis}]";

        public System.Collections.Generic.List<int> AxisItems
        {
            get => _axisItems;
            private set => SetProperty(ref _axisItems, value, () => AxisItems);
        }
        /// <summary>
        /// Every instance returns the same static zone list.
        /// </summary>
        public System.Collections.Generic.List<int> ZoneItems => _zoneItemsStatic;

        private DataTable _zCorrTable;
        /// <summary>
        /// Only replacing the table notifies the grid view. Every rebuild assigns a new DataTable
        /// through this setter rather than editing rows in place.
        /// </summary>
        public DataTable ZCorrTable { get => _zCorrTable; private set => SetProperty(ref _zCorrTable, value, () => ZCorrTable); }

        /// <summary>
        /// Format string for grid cells, for example "F4" with the default four places.
        /// </summary>
        public string GridDisplayFormat => $"F{_gridDecimalPlaces}";

        /// <summary>
        /// Only stored and notified here. ApplyFromConfig restores it from the node config.
        /// </summary>
        public bool IsScopeVisible
        {
            get => _isScopeVisible;
            set => SetProperty(ref _isScopeVisible, value, () => IsScopeVisible);
        }

        /// <summary>
        /// Only stored and notified here.
        /// </summary>
        public bool ApplyZ
        {
            get => _applyZ;
            set => SetProperty(ref _applyZ, value, () => ApplyZ);
        }
        public ICommand RebuildTableCommand { get; }
        public ICommand ImportCsvCommand { get; }
        public ICommand ExportCsvCommand { get; }
        public ICommand ReadVarZCommand { get; }
        public ICommand WriteVarZCommand { get; }
        public ICommand ReadPosVarXCommand { get; }
        public ICommand WritePosVarXCommand { get; }
        public ICommand ReadPosVarYCommand { get; }
        public ICommand WritePosVarYCommand { get; }
        public ICommand FillSampleDataCommand { get; }
        public ICommand ZeroSetDataCommand { get; }
        public ICommand ErrorUnmapCommand { get; }
        public ICommand ErrorMap2DCommand { get; }
        public ICommand ErrorMapOnCommand { get; }
        public ICommand ErrorMapOffCommand { get; }
        public ICommand EnableCommand { get; }
        public ICommand DisableCommand { get; }
        public ICommand FaultClearCommand { get; }
        public ICommand MoveCommand { get; }
        public ICommand HaltAxisCommand { get; }
        public ICommand ToggleEnableXCommand { get; private set; }
        public ICommand ToggleEnableYCommand { get; private set; }
        public ICommand ToggleEnableZCommand { get; private set; }
        public ICommand ToggleMoveXCommand { get; private set; }
        public ICommand ToggleMoveYCommand { get; private set; }
        public ICommand ToggleMoveZCommand { get; private set; }
        public ICommand FaultClearXCommand { get; private set; }
        public ICommand FaultClearYCommand { get; private set; }
        public ICommand FaultClearZCommand { get; private set; }

        private string _errorMapCmdResult = string.Empty;
        /// <summary>
        /// Shows the outcome of the last map command: "OK", "Not connected", "Invalid variable
        /// name", a position-write failure text, or the controller's trimmed reply.
        /// </summary>
        public string ErrorMapCmdResult { get => _errorMapCmdResult; private set => SetProperty(ref _errorMapCmdResult, value, () => ErrorMapCmdResult); }

        /// <summary>
        /// Raised after the grid values are replaced as a whole (read, import, sample fill,
        /// zeroing, edited positions) so a listening view can rescale its plot.
        /// </summary>
        public event Action AutoScaleRequested;

        /// <summary>
        /// Every command is bound to a handler once, here. The handlers themselves check for a
        /// manager, so commands can be invoked before SetAcsManager without failing.
        /// </summary>
        public ErrorMap25DViewModel()
        {
            RebuildTableCommand       = new DelegateCommand(RebuildTables);
            ImportCsvCommand          = new DelegateCommand(ImportCsv);
            ExportCsvCommand          = new DelegateCommand(ExportCsv);
            ReadVarZCommand           = new DelegateCommand(ExecuteReadVarZ);
            WriteVarZCommand          = new DelegateCommand(ExecuteWriteVarZ);
            ReadPosVarXCommand        = new DelegateCommand(ReadPosVarXFromController);
            WritePosVarXCommand       = new DelegateCommand(WritePosVarXToController);
            ReadPosVarYCommand        = new DelegateCommand(ReadPosVarYFromController);
            WritePosVarYCommand       = new DelegateCommand(WritePosVarYToController);
            FillSampleDataCommand     = new DelegateCommand(FillSampleData);
            ZeroSetDataCommand        = new DelegateCommand(ZeroSetData);
            ErrorUnmapCommand         = new DelegateCommand(ExecuteErrorUnmap);
            ErrorMap2DCommand         = new DelegateCommand(ExecuteErrorMap2D);
            ErrorMapOnCommand         = new DelegateCommand(ExecuteErrorMapOn);
            ErrorMapOffCommand        = new DelegateCommand(ExecuteErrorMapOff);
            EnableCommand             = new DelegateCommand(ExecuteEnable);
            DisableCommand            = new DelegateCommand(ExecuteDisable);
            FaultClearCommand         = new DelegateCommand(ExecuteFaultClear);
            MoveCommand               = new DelegateCommand(ExecuteMove);
            HaltAxisCommand           = new DelegateCommand(ExecuteHaltAxis);
            ToggleEnableXCommand = new DelegateCommand(ExecuteToggleEnableX);
            ToggleEnableYCommand = new DelegateCommand(ExecuteToggleEnableY);
            ToggleEnableZCommand = new DelegateCommand(ExecuteToggleEnableZ);
            ToggleMoveXCommand = new DelegateCommand(ExecuteToggleMoveX);
            ToggleMoveYCommand = new DelegateCommand(ExecuteToggleMoveY);
            ToggleMoveZCommand = new DelegateCommand(ExecuteToggleMoveZ);
            // Per-axis fault clear for the toggle panel. It does nothing while no manager is set,
            // and it uses the axis number current at the time of the click.
            FaultClearXCommand = new DelegateCommand(() => { _acsManager?.FaultClear(_xAxis); });
            FaultClearYCommand = new DelegateCommand(() => { _acsManager?.FaultClear(_yAxis); });
            FaultClearZCommand = new DelegateCommand(() => { _acsManager?.FaultClear(_zAxis); });

            // Names are built before the first grid so they reflect the default axes and the Zone
            // value at construction time. RebuildTables then creates the default 5 by 10 zero grid
            // and its table.
            UpdateDefaultVarNames();
            RebuildTables();
        }
        /// <summary>
        /// Called after each map command transaction, whether the reply was OK or an error, so a
        /// listener can refresh its view of the map state.
        /// </summary>
        public Action OnErrorMapStateChanged;

        #region Template Setup

        /// <summary>
        /// AcsManager 참조를 설정하고 모니터링을 시작합니다.
        /// </summary>
        public void SetAcsManager(AcsManager manager, string ipAddress, int port)
        {
            // The manager must be stored before the three profile reads, because each read returns
            // early on a null manager. The reads overwrite the per-axis test profile fields with
            // the controller's values.
            _acsManager = manager;
            _ipAddress = ipAddress;
            _port = port;
            StartMonitor();
            ExecuteReadProfileX();
            ExecuteReadProfileY();
            ExecuteReadProfileZ();
        }

        /// <summary>
        /// 모니터링/참조를 정리합니다.
        /// </summary>
        public void Cleanup()
        {
            // The timer stops before the manager is cleared, and StopMonitor resets every status
            // display to "---" or false.
            StopMonitor();
            _acsManager = null;
        }

        /// <summary>
        /// 전역 설정(소수점/최대 축수)을 반영합니다.
        /// </summary>
        public void ApplyGlobalSettings(int paramDecimalPlaces, int gridDecimalPlaces, int statusDecimalPlaces, int maxAxisCount)
        {
            // The comparison uses the old value, so it must be captured before the field is
            // overwritten.
            bool paramChanged = _paramDecimalPlaces != paramDecimalPlaces;
            _paramDecimalPlaces = paramDecimalPlaces;
            _gridDecimalPlaces = gridDecimalPlaces;
            _statusDecimalPlaces = statusDecimalPlaces;
            _maxAxisCount = maxAxisCount;

            // The axis list is replaced only when its contents differ, for example going from 64
            // to 32 axes. An unchanged setting therefore does not rebind the selectors.
            var newAxisItems = Enumerable.Range(0, maxAxisCount).ToList();
            if (!newAxisItems.SequenceEqual(_axisItems))
            {
                AxisItems = newAxisItems;
            }
            if (paramChanged)
            {
                // 파라미터 박스(ParamDecimalConverter) 재포맷
                RaisePropertyChanged(() => TestXTargetPosition);
                RaisePropertyChanged(() => TestYTargetPosition);
                RaisePropertyChanged(() => TestZTargetPosition);
                RaisePropertyChanged(() => XBase);
                RaisePropertyChanged(() => XStep);
                RaisePropertyChanged(() => YBase);
                RaisePropertyChanged(() => YStep);
                RaisePropertyChanged(() => TestXVelocity);
                RaisePropertyChanged(() => TestXAccelDecel);
                RaisePropertyChanged(() => TestXKillDecel);
                RaisePropertyChanged(() => TestXJerk);
                RaisePropertyChanged(() => TestYVelocity);
                RaisePropertyChanged(() => TestYAccelDecel);
                RaisePropertyChanged(() => TestYKillDecel);
                RaisePropertyChanged(() => TestYJerk);
                RaisePropertyChanged(() => TestZVelocity);
                RaisePropertyChanged(() => TestZAccelDecel);
                RaisePropertyChanged(() => TestZKillDecel);
                RaisePropertyChanged(() => TestZJerk);
            }
            // Always raised, because the grid places may change even when the parameter places
            // stay the same.
            RaisePropertyChanged(() => GridDisplayFormat);
        }

        #endregion

        #region Internal Helpers

        private void UpdateDefaultVarNames()
        {
            // With X axis 0, Y axis 1 and Zone 0 these become MapErr25D_Z_Ax01_Zone0,
            // MapPos25D_X_Ax01_Zone0 and MapPos25D_Y_Ax01_Zone0, all of which pass IsValidVarName.
            // The axis numbers are joined without a separator.
            CorrVarNameZ  = $"MapErr25D_Z_Ax{_xAxis}{_yAxis}_Zone{Zone}";
            PosVarNameX   = $"MapPos25D_X_Ax{_xAxis}{_yAxis}_Zone{Zone}";
            PosVarNameY   = $"MapPos25D_Y_Ax{_xAxis}{_yAxis}_Zone{Zone}";
        }

        /// <summary>
        /// Recomputes evenly spaced positions from base and step. The arrays are reused when their
        /// lengths already match the counts, and edited or read positions are overwritten. The
        /// table is rebuilt only when the grid size still matches the counts; it always does after
        /// RebuildTables.
        /// </summary>
        private void RefreshPositionsAndTables()
        {
            if (_xPositions == null || _xPositions.Length != _xCount) _xPositions = new double[_xCount];
            if (_yPositions == null || _yPositions.Length != _yCount) _yPositions = new double[_yCount];

            // With base -50 and step 10 over 10 points this yields -50, -40, … , 40. The last
            // point is base + (count - 1) * step.
            for (var i = 0; i < _xCount; i++) _xPositions[i] = _xBase + i * _xStep;
            for (var i = 0; i < _yCount; i++) _yPositions[i] = _yBase + i * _yStep;

            if (_zCorrData != null && _zCorrData.GetLength(0) == _yCount && _zCorrData.GetLength(1) == _xCount)
            {
                ZCorrTable = BuildDataTable(_zCorrData);
            }
        }

        /// <summary>
        /// Positions and grid are always reallocated, so every correction value becomes 0.0.
        /// Callers that need existing values must read, import or fill them afterwards.
        /// </summary>
        private void RebuildTables()
        {
            _xPositions = new double[_xCount];
            _yPositions = new double[_yCount];
            _zCorrData  = new double[_yCount, _xCount];

            for (var i = 0; i < _xCount; i++) _xPositions[i] = _xBase + i * _xStep;
            for (var i = 0; i < _yCount; i++) _yPositions[i] = _yBase + i * _yStep;

            ZCorrTable = BuildDataTable(_zCorrData);
        }

        /// <summary>
        /// Builds the bound table from the given grid. The first column is a text label "Y_Idx",
        /// then one double column per X index named "0" to "count-1", then a hidden "_IsBoundary"
        /// flag. Column names are the X indices, not the positions, so SyncDataFromTable can find a
        /// cell from its index.
        /// </summary>
        private DataTable BuildDataTable(double[,] data)
        {
            var dt = new DataTable();
            dt.Columns.Add("Y_Idx", typeof(string));

            for (var xi = 0; xi < _xCount; xi++)
                dt.Columns.Add(xi.ToString(), typeof(double));
            dt.Columns.Add("_IsBoundary", typeof(bool));

            for (var yi = 0; yi < _yCount; yi++)
            {
                // The row label uses the Y position array when it covers this row. Otherwise it
                // falls back to the evenly spaced value base + yi * step.
                var yVal = (_yPositions != null && yi < _yPositions.Length) ? _yPositions[yi] : _yBase + yi * _yStep;
                var row = dt.NewRow();
                // For example, with Y base 0 and step 10, row 2 is labelled "Y2: 20.000".
                row["Y_Idx"] = $"Y{yi}: {yVal.ToString("F3")}";
                for (var xi = 0; xi < _xCount; xi++)
                    row[xi.ToString()] = data != null ? data[yi, xi] : 0.0;
                // Marks the first and last rows; with 5 rows these are rows 0 and 4.
                row["_IsBoundary"] = (yi == 0 || yi == _yCount - 1);
                dt.Rows.Add(row);
            }
            return dt;
        }

        /// <summary>
        /// Copies cell values from the bound table back into _zCorrData. Cells that do not hold a
        /// double, such as a cleared cell holding DBNull, become 0.0. The loop is bounded by both
        /// the counts and the table's actual row count, and missing columns are skipped.
        /// </summary>
        private void SyncDataFromTable()
        {
            if (_zCorrTable == null || _zCorrData == null) return;

            for (var yi = 0; yi < _yCount && yi < _zCorrTable.Rows.Count; yi++)
            {
                var row = _zCorrTable.Rows[yi];
                for (var xi = 0; xi < _xCount; xi++)
                {
                    var colName = xi.ToString();
                    if (!_zCorrTable.Columns.Contains(colName)) continue;
                    _zCorrData[yi, xi] = row[colName] is double d ? d : 0.0;
                }
            }
        }

        /// <summary>
        /// Syncs first so callers see the latest cell edits. It returns the instance's own arrays
        /// rather than copies, so changing them changes this node's data.
        /// </summary>
        public (double[] xPos, double[] yPos, double[,] zData) GetGridData()
        {
            SyncDataFromTable();
            if (_xPositions == null || _yPositions == null || _zCorrData == null) return (null, null, null);
            return (_xPositions, _yPositions, _zCorrData);
        }

        /// <summary>
        /// Supplies millimetre values for code generation. In micrometre mode, 12.5 becomes 0.0125;
        /// in millimetre mode the grid array itself is returned. Missing position arrays are
        /// replaced by evenly spaced values from base and step.
        /// </summary>
        public (double[,] correctionMm, double[] posX, double[] posY) GetCorrectionDataForCodeGen()
        {
            SyncDataFromTable();
            var correction = ToMmArray(_zCorrData);
            var posX = _xPositions ?? Enumerable.Range(0, _xCount).Select(i => _xBase + i * _xStep).ToArray();
            var posY = _yPositions ?? Enumerable.Range(0, _yCount).Select(i => _yBase + i * _yStep).ToArray();
            return (correction, posX, posY);
        }

        /// <summary>
        /// Formats the X position of a column to three decimals, for example "-50.000". It falls
        /// back to the bare index when no position exists for that column.
        /// </summary>
        public string GetXPositionLabel(int xi)
        {
            return (_xPositions != null && xi < _xPositions.Length)
                ? _xPositions[xi].ToString("F3")
                : xi.ToString();
        }

        #endregion

        #region Public manual edit helpers

        /// <summary>
        /// These return copies, so an editor can change them freely before handing them back
        /// through ApplyEditedPositions. They return null when no positions exist.
        /// </summary>
        public double[] GetXPositionsClone() => _xPositions?.ToArray();
        public double[] GetYPositionsClone() => _yPositions?.ToArray();

        /// <summary>
        /// 사용자가 직접 수정한 X/Y target 위치로 갱신합니다.
        /// </summary>
        public void ApplyEditedPositions(double[] xPos, double[] yPos)
        {
            // Arrays of the wrong length are rejected without any message. Accepted arrays are
            // stored by reference, not copied.
            if (xPos == null || yPos == null) return;
            if (xPos.Length != _xCount || yPos.Length != _yCount) return;
            _xPositions = xPos;
            _yPositions = yPos;
            // Grid values are carried into a fresh array over the overlap of the old and new
            // sizes. Cells outside the old grid start at 0.0.
            var oldData = _zCorrData;
            _zCorrData = new double[_yCount, _xCount];
            if (oldData != null)
            {
                var copyRows = Math.Min(_yCount, oldData.GetLength(0));
                var copyCols = Math.Min(_xCount, oldData.GetLength(1));
                for (var yi = 0; yi < copyRows; yi++)
                    for (var xi = 0; xi < copyCols; xi++)
                        _zCorrData[yi, xi] = oldData[yi, xi];
            }
            ZCorrTable = BuildDataTable(_zCorrData);
            AutoScaleRequested?.Invoke();
        }

        #endregion

        #region Unit helpers

        /// <summary>
        /// Converts a controller value in millimetres to the display unit; for example, 0.0125 mm
        /// shows as 12.5 in micrometre mode.
        /// </summary>
        private double ToDisplay(double mmVal) => _correctionUnit == CorrectionUnit.Um ? mmVal * 1000.0 : mmVal;
        /// <summary>
        /// Converts a display-unit grid to millimetres. In micrometre mode it divides each cell by
        /// 1000 into a new array. In millimetre mode, or for null, it returns the input unchanged
        /// and uncopied.
        /// </summary>
        private double[,] ToMmArray(double[,] data)
        {
            if (_correctionUnit != CorrectionUnit.Um || data == null) return data;
            var rows = data.GetLength(0); var cols = data.GetLength(1);
            var result = new double[rows, cols];
            for (int r = 0; r < rows; r++) for (int c = 0; c < cols; c++) result[r, c] = data[r, c] / 1000.0;
            return result;
        }

        #endregion

        #region Command helpers

        /// <summary>
        /// Accepts a letter or underscore followed by letters, digits or underscores.
        /// "MapErr25D_Z_Ax01_Zone0" passes, while "1Map" and names with spaces or dots fail.
        /// </summary>
        private static bool IsValidVarName(string name)
        {
            return !string.IsNullOrWhiteSpace(name) &&
                   System.Text.RegularExpressions.Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_]*$");
        }

        /// <summary>
        /// Also writes "Not connected" into ErrorMapCmdResult, so map-command callers can simply
        /// return on false.
        /// </summary>
        private bool CheckConnected()
        {
            if (_acsManager == null || !_acsManager.IsConnected) { ErrorMapCmdResult = "Not connected"; return false; }
            return true;
        }

        /// <summary>
        /// Writes the whole grid using inclusive index ranges; a 5 by 10 grid is sent as rows 0–4
        /// and columns 0–9. It returns false without calling the controller for a blank name or
        /// null data.
        /// </summary>
        private bool WriteVar2D(string varName, double[,] data)
        {
            if (string.IsNullOrWhiteSpace(varName) || data == null) return false;
            var rows = data.GetLength(0); var cols = data.GetLength(1);
            return _acsManager.WriteVariable(varName, data, 0, rows - 1, 0, cols - 1);
        }

        private bool ReadVar2D(string varName, double[,] data)
        {
            if (string.IsNullOrWhiteSpace(varName) || data == null) return false;
            var rows = data.GetLength(0); var cols = data.GetLength(1);
            object value = null;
            if (!_acsManager.ReadVariableAsMatrix(varName, 0, rows - 1, 0, cols - 1, ref value)) return false;
            if (value is Array arr)
            {
                if (arr.Rank == 2)
                {
                    var copyRows = Math.Min(arr.GetLength(0), rows); var copyCols = Math.Min(arr.GetLength(1), cols);
                    for (int r = 0; r < copyRows; r++) for (int c = 0; c < copyCols; c++) data[r, c] = Convert.ToDouble(arr.GetValue(r, c));
                }
                else if (arr.Rank == 1)
                {
                    for (int r = 0; r < Math.Min(arr.Length, rows); r++)
                    {
                        var row = arr.GetValue(r) as Array;
                        if (row != null) for (int c = 0; c < Math.Min(row.Length, cols); c++) data[r, c] = Convert.ToDouble(row.GetValue(c));
                    }
                }
            }
            return true;
        }

        #endregion

        #region Execute methods (Z Correction)

        /// <summary>
        /// When the flash flag is set, a "READ name" transaction runs first and stops the read on
        /// failure. Either way, the values are then fetched by ReadVarFromController.
        /// </summary>
        private void ExecuteReadVarZ()
        {
            if (_isZFlash)
            {
                if (!CheckConnected()) return;
                if (!IsValidVarName(_corrVarNameZ)) return;
                var res = string.Empty;
                // Failure means either the transaction returns false or the reply is non-empty and
                // not "0".
                if (!_acsManager.Transaction($"READ {_corrVarNameZ}", ref res) || (!string.IsNullOrWhiteSpace(res) && res.Trim() != "0"))
                {
                    DevExpress.Xpf.Core.DXMessageBox.Show($"Read Flash 실패 [{_corrVarNameZ}]\n{res?.Trim()}",
                        "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            ReadVarFromController();
        }

        /// <summary>
        /// Reads the controller's Z variable straight into _zCorrData. The array's current size
        /// decides how much is requested, and values are converted from millimetres to the display
        /// unit before the table is rebuilt.
        /// </summary>
        private void ReadVarFromController()
        {
            if (!CheckConnected())
            {
                DevExpress.Xpf.Core.DXMessageBox.Show("컨트롤러가 연결되지 않았습니다.",
                    "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (string.IsNullOrWhiteSpace(_corrVarNameZ)) return;
            if (_zCorrData == null) return;

            // On failure the message shows the declaration the controller side needs, sized rows
            // by columns; with the defaults this reads "global real static <name>(5)(10)".
            if (!ReadVar2D(_corrVarNameZ, _zCorrData))
            {
                var err = _acsManager.GetLastErrorString();
                DevExpress.Xpf.Core.DXMessageBox.Show(
                    $"변수 읽기 실패 [{_corrVarNameZ}]\n오류: {err}\n\nD-Buffer에 아래 변수를 선언하세요:\n" +
                    $"global real static {_corrVarNameZ}({_yCount})({_xCount})",
                    "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                // The controller holds millimetres, so in micrometre mode each cell is multiplied
                // by 1000 to match what the grid shows.
                if (_correctionUnit == CorrectionUnit.Um)
                {
                    var rows = _zCorrData.GetLength(0); var cols = _zCorrData.GetLength(1);
                    for (var r = 0; r < rows; r++) for (var c = 0; c < cols; c++)
                            _zCorrData[r, c] = ToDisplay(_zCorrData[r, c]);
                }
                ZCorrTable = BuildDataTable(_zCorrData);
                AutoScaleRequested?.Invoke();
                DevExpress.Xpf.Core.DXMessageBox.Show($"[{_corrVarNameZ}] Read 완료.",
                    "완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// The variable is written first, and only a successful write is followed by the optional
        /// "WRITE name" flash transaction. A flash failure therefore leaves the new values in the
        /// variable.
        /// </summary>
        private void ExecuteWriteVarZ()
        {
            if (!TryWriteVarZ(out var err))
            {
                DevExpress.Xpf.Core.DXMessageBox.Show(err, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (_isZFlash)
            {
                var flashRes = string.Empty;
                if (!_acsManager.Transaction($"WRITE {_corrVarNameZ}", ref flashRes) ||
                    (!string.IsNullOrWhiteSpace(flashRes) && flashRes.Trim() != "0"))
                {
                    DevExpress.Xpf.Core.DXMessageBox.Show($"Write Flash 실패 [{_corrVarNameZ}]\n{flashRes?.Trim()}",
                        "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                DevExpress.Xpf.Core.DXMessageBox.Show($"[{_corrVarNameZ}] Write → Flash 완료.",
                    "완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                DevExpress.Xpf.Core.DXMessageBox.Show($"[{_corrVarNameZ}] Write 완료.",
                    "완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Shared by the Z write command and ConfirmWriteIfDirty. It returns false with a user
        /// message for no connection, a bad name, no grid, or a rejected write.
        /// </summary>
        private bool TryWriteVarZ(out string errorMsg)
        {
            errorMsg = null;
            if (!CheckConnected())
            {
                errorMsg = "컨트롤러가 연결되지 않았습니다.";
                return false;
            }

            // The sync runs before validation so the values written include the latest cell edits.
            SyncDataFromTable();
            if (!IsValidVarName(_corrVarNameZ))
            {
                errorMsg = "변수명을 입력해주세요.";
                return false;
            }
            if (_zCorrData == null)
            {
                errorMsg = "보정 데이터가 없습니다.";
                return false;
            }

            // Values leave in millimetres regardless of the display unit.
            if (!WriteVar2D(_corrVarNameZ, ToMmArray(_zCorrData)))
            {
                string err = _acsManager.GetLastErrorString();
                errorMsg = $"변수 쓰기 실패: {_corrVarNameZ}\n오류: {err}\n\nD-Buffer에 아래 변수를 선언하세요:\nglobal real static {_corrVarNameZ}({_yCount})({_xCount})";
                return false;
            }

            return true;
        }
        #endregion

        #region Execute methods (Position Variable X)

        /// <summary>
        /// Fills _xPositions from the controller's X position vector, requesting indices 0 to
        /// count-1.
        /// </summary>
        private void ReadPosVarXFromController()
        {
            object value = null;
            if (!CheckConnected())
            {
                DevExpress.Xpf.Core.DXMessageBox.Show("컨트롤러가 연결되지 않았습니다.", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (string.IsNullOrWhiteSpace(_posVarNameX)) return;

            if (!_acsManager.ReadRealVector(_posVarNameX, 0, _xCount - 1, ref value))
            {
                var err = _acsManager.GetLastErrorString();
                DevExpress.Xpf.Core.DXMessageBox.Show($"X 위치 변수 읽기 실패: {_posVarNameX}\n오류: {err}\n\nD-Buffer에 아래 변수를 선언하세요:\nglobal real static {_posVarNameX}({_xCount})",
                    "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                // A fresh zero array is used, so if the reply holds fewer elements than the column
                // count, the remaining positions stay 0.0.
                _xPositions = new double[_xCount];
                if (value is Array arr)
                {
                    for (var i = 0; i < arr.Length && i < _xCount; i++)
                        _xPositions[i] = Convert.ToDouble(arr.GetValue(i));
                }
                // The table is rebuilt from _zCorrData as it stands, so the grid view is refreshed
                // after the new positions arrive.
                ZCorrTable = BuildDataTable(_zCorrData);
                DevExpress.Xpf.Core.DXMessageBox.Show($"[{_posVarNameX}] Read 완료.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Writes the X position vector, then optionally sends "WRITE name" to flash; a failed
        /// flash is reported after the vector was already written.
        /// </summary>
        private void WritePosVarXToController()
        {
            if (!TryWritePosVarX(out var err))
            {
                DevExpress.Xpf.Core.DXMessageBox.Show(err, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (_isPosFlashX)
            {
                var flashRes = string.Empty;
                if (!_acsManager.Transaction($"WRITE {_posVarNameX}", ref flashRes) ||
                    (!string.IsNullOrWhiteSpace(flashRes) && flashRes.Trim() != "0"))
                {
                    DevExpress.Xpf.Core.DXMessageBox.Show($"Write Flash 실패 [{_posVarNameX}]\n{flashRes?.Trim()}",
                        "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                DevExpress.Xpf.Core.DXMessageBox.Show($"[{_posVarNameX}] Write → Flash 완료.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                DevExpress.Xpf.Core.DXMessageBox.Show($"[{_posVarNameX}] Write 완료.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Used both by the X write command and by Custom-mode map setup. Without stored positions,
        /// evenly spaced ones from base and step are sent instead.
        /// </summary>
        private bool TryWritePosVarX(out string errorMsg)
        {
            errorMsg = string.Empty;
            if (!CheckConnected())
            {
                errorMsg = "컨트롤러가 연결되지 않았습니다.";
                return false;
            }
            if (!IsValidVarName(_posVarNameX))
            {
                errorMsg = "X 위치 변수명을 입력해주세요.";
                return false;
            }

            var posX = _xPositions ?? Enumerable.Range(0, _xCount).Select(i => _xBase + i * _xStep).ToArray();
            // The -1, -1 arguments for the second index range make this a one-dimensional write of
            // elements 0 to length-1.
            if (!_acsManager.WriteVariable(_posVarNameX, posX, 0, posX.Length - 1, -1, -1))
            {
                var err = _acsManager.GetLastErrorString();
                errorMsg = $"X 위치 변수 쓰기 실패: {_posVarNameX}\n오류: {err}\n\nD-Buffer에 아래 변수를 선언하세요:\nglobal real static {_posVarNameX}({_xCount})";
                return false;
            }
            return true;
        }

        #endregion

        #region Execute methods (Position Variable Y)

        /// <summary>
        /// Mirror of the X read for Y, with _yCount elements. A short reply leaves trailing zeros,
        /// and the rebuilt table relabels each row with the new Y positions.
        /// </summary>
        private void ReadPosVarYFromController()
        {
            object value = null;
            if (!CheckConnected())
            {
                DevExpress.Xpf.Core.DXMessageBox.Show("컨트롤러가 연결되지 않았습니다.", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (string.IsNullOrWhiteSpace(_posVarNameY)) return;

            if (!_acsManager.ReadRealVector(_posVarNameY, 0, _yCount - 1, ref value))
            {
                var err = _acsManager.GetLastErrorString();
                DevExpress.Xpf.Core.DXMessageBox.Show($"Y 위치 변수 읽기 실패: {_posVarNameY}\n오류: {err}\n\nD-Buffer에 아래 변수를 선언하세요:\nglobal real static {_posVarNameY}({_yCount})",
                    "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                _yPositions = new double[_yCount];
                if (value is Array arr)
                {
                    for (var i = 0; i < arr.Length && i < _yCount; i++)
                        _yPositions[i] = Convert.ToDouble(arr.GetValue(i));
                }
                ZCorrTable = BuildDataTable(_zCorrData);
                DevExpress.Xpf.Core.DXMessageBox.Show($"[{_posVarNameY}] Read 완료.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Mirror of the X write path for the Y position vector and its flash flag.
        /// </summary>
        private void WritePosVarYToController()
        {
            if (!TryWritePosVarY(out var err))
            {
                DevExpress.Xpf.Core.DXMessageBox.Show(err, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (_isPosFlashY)
            {
                var flashRes = string.Empty;
                if (!_acsManager.Transaction($"WRITE {_posVarNameY}", ref flashRes) ||
                    (!string.IsNullOrWhiteSpace(flashRes) && flashRes.Trim() != "0"))
                {
                    DevExpress.Xpf.Core.DXMessageBox.Show($"Write Flash 실패 [{_posVarNameY}]\n{flashRes?.Trim()}",
                        "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                DevExpress.Xpf.Core.DXMessageBox.Show($"[{_posVarNameY}] Write → Flash 완료.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                DevExpress.Xpf.Core.DXMessageBox.Show($"[{_posVarNameY}] Write 완료.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Same validation and fallback as TryWritePosVarX, applied to the Y vector.
        /// </summary>
        private bool TryWritePosVarY(out string errorMsg)
        {
            errorMsg = string.Empty;
            if (!CheckConnected())
            {
                errorMsg = "컨트롤러가 연결되지 않았습니다.";
                return false;
            }
            if (!IsValidVarName(_posVarNameY))
            {
                errorMsg = "Y 위치 변수명을 입력해주세요.";
                return false;
            }

            var posY = _yPositions ?? Enumerable.Range(0, _yCount).Select(j => _yBase + j * _yStep).ToArray();
            if (!_acsManager.WriteVariable(_posVarNameY, posY, 0, posY.Length - 1, -1, -1))
            {
                var err = _acsManager.GetLastErrorString();
                errorMsg = $"Y 위치 변수 쓰기 실패: {_posVarNameY}\n오류: {err}\n\nD-Buffer에 아래 변수를 선언하세요:\nglobal real static {_posVarNameY}({_yCount})";
                return false;
            }
            return true;
        }

        #endregion
        /// <summary>
        /// Fills the grid with a saddle shape, 0.05 * (xN² − yN²), where xN and yN map the index
        /// range onto −1…1. The value is rounded to six decimals and stored in the display unit as
        /// is.
        /// </summary>
        private void FillSampleData()
        {
            if (_zCorrData == null) return;
            for (var yi = 0; yi < _yCount; yi++)
                for (var xi = 0; xi < _xCount; xi++)
                {
                    // With 10 columns, column 0 maps to −1, column 9 to 1, and column 3 to −1/3.
                    // With 5 rows, row 2 maps to 0, so the cell at column 0, row 2 gets 0.05.
                    var xN = _xCount > 1 ? 2.0 * xi / (_xCount - 1) - 1.0 : 0;
                    var yN = _yCount > 1 ? 2.0 * yi / (_yCount - 1) - 1.0 : 0;
                    _zCorrData[yi, xi] = Math.Round(0.05 * (xN * xN - yN * yN), 6);
                }
            ZCorrTable = BuildDataTable(_zCorrData);
            AutoScaleRequested?.Invoke();
        }
        /// <summary>
        /// Clears every cell to zero and republishes the table. Unlike a count change, the geometry
        /// and positions are kept.
        /// </summary>
        private void ZeroSetData()
        {
            if (_zCorrData == null) return;
            for (var yi = 0; yi < _yCount; yi++)
                for (var xi = 0; xi < _xCount; xi++)
                    _zCorrData[yi, xi] = 0.0;
            ZCorrTable = BuildDataTable(_zCorrData);
            AutoScaleRequested?.Invoke();
        }

        #region Execute methods (Map commands)
        /// <summary>
        /// With Z axis 2 and Zone 0 this sends "ERRORUNMAP 2,0".
        /// </summary>
        private void ExecuteErrorUnmap()
        {
            if (!CheckConnected()) return;
            var res = string.Empty;
            _acsManager.Transaction($"ERRORUNMAP {_zAxis},{Zone}", ref res);
            // An empty or "0" reply becomes "OK"; any other reply is shown trimmed.
            ErrorMapCmdResult = string.IsNullOrWhiteSpace(res) || res.Trim() == "0" ? "OK" : res.Trim();
            OnErrorMapStateChanged?.Invoke();
        }

        /// <summary>
        /// Syncs grid edits, checks the Z variable name, and lets ConfirmWriteIfDirty offer to
        /// write differing values. It then sends the map command that matches the selected mode.
        /// </summary>
        private void ExecuteErrorMap2D()
        {
            if (!CheckConnected()) return;
            SyncDataFromTable();

            if (!IsValidVarName(_corrVarNameZ)) { ErrorMapCmdResult = "Invalid variable name"; return; }

            if (!ConfirmWriteIfDirty()) return; // UI 값 != 제어기 → 사용자 확인

            string cmd;
            if (_selectedMode == ErrorMapMode.Interval)
            {
                // Numbers are formatted with the invariant culture so the decimal mark is a point
                // on any locale. With defaults and Zone 0 this gives "ERRORMAP2D/a0 (2,0), 0,
                // -50.000000, 10.000000, 0.000000, 10.000000, <name>, 0, 1".
                cmd = string.Create(CultureInfo.InvariantCulture, $"ERRORMAP2D/a0 ({_zAxis},{_xAxis}), {Zone}, {_xBase:F6}, {_xStep:F6}, {_yBase:F6}, {_yStep:F6}, {_corrVarNameZ}, {_xAxis}, {_yAxis}");
            }
            else
            {
                // In Custom mode, the stored position arrays are written to their controller
                // variables before the command that references them. Any failure aborts with a
                // message.
                if (_xPositions != null)
                    if (!TryWritePosVarX(out var eX)) { ErrorMapCmdResult = "X 위치 배열 쓰기 실패"; DevExpress.Xpf.Core.DXMessageBox.Show(eX, "오류", MessageBoxButton.OK, MessageBoxImage.Error); return; }

                if (_yPositions != null)
                    if (!TryWritePosVarY(out var eY)) { ErrorMapCmdResult = "Y 위치 배열 쓰기 실패"; DevExpress.Xpf.Core.DXMessageBox.Show(eY, "오류", MessageBoxButton.OK, MessageBoxImage.Error); return; }

                // The position writes already validate the names. This check matters when either
                // position array is null and its write was skipped.
                if (!IsValidVarName(_posVarNameX) || !IsValidVarName(_posVarNameY)) { ErrorMapCmdResult = "Invalid variable name"; return; }

                // Custom mode names the two position variables instead of base and step, for
                // example "ERRORMAPN2D/a0 (2,0), 0, <posX>, <posY>, <corrZ>, 0, 1".
                cmd = $"ERRORMAPN2D/a0 ({_zAxis},{_xAxis}), {Zone}, {_posVarNameX}, {_posVarNameY}, {_corrVarNameZ}, {_xAxis}, {_yAxis}";
            }

            var res = string.Empty;
            // Only the reply text decides the shown result, using the same rule as the other map
            // commands.
            _acsManager.Transaction(cmd, ref res);
            ErrorMapCmdResult = string.IsNullOrWhiteSpace(res) || res.Trim() == "0" ? "OK" : res.Trim();
            OnErrorMapStateChanged?.Invoke();
        }

        /// <summary>
        /// Returns true to let the map command proceed. It compares the grid with the controller's
        /// current Z variable and asks before mapping when they differ. A blank name, a missing
        /// grid or a failed read all proceed without asking.
        /// </summary>
        private bool ConfirmWriteIfDirty()
        {
            if (string.IsNullOrWhiteSpace(_corrVarNameZ) || _zCorrData == null) return true;

            // 제어기에서 변수를 읽어 UI와 1:1 비교
            var remote = new double[_yCount, _xCount];
            // The temporary grid is sized from the counts, so the comparison covers exactly the
            // current grid shape.
            if (!ReadVar2D(_corrVarNameZ, remote)) return true; // 읽기 실패(선언 안됨 등) → 경고 없이 진행(명령 실패로 이어짐)

            // 제어기 값(mm)을 표시 단위로 변환
            if (_correctionUnit == CorrectionUnit.Um)
                for (var yi = 0; yi < _yCount; yi++)
                    for (var xi = 0; xi < _xCount; xi++)
                        remote[yi, xi] = ToDisplay(remote[yi, xi]);

            // A difference of more than 1e-9 in any cell counts as changed; the loops stop at the
            // first such cell.
            var dirty = false;
            for (var yi = 0; yi < _yCount && !dirty; yi++)
                for (var xi = 0; xi < _xCount && !dirty; xi++)
                    if (Math.Abs(_zCorrData[yi, xi] - remote[yi, xi]) > 1e-9) dirty = true;

            if (!dirty) return true;

            // Yes writes the grid (without flash) and proceeds, or cancels if the write fails. No
            // proceeds with the values already on the controller.
            var ans = DevExpress.Xpf.Core.DXMessageBox.Show(
                "UI Z 보정값이 제어기에 저장된 값과 다릅니다.\nWrite 후 적용할까요?",
                "확인", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (ans == MessageBoxResult.Yes)
            {
                if (!TryWriteVarZ(out var errW))
                {
                    DevExpress.Xpf.Core.DXMessageBox.Show("Z 쓰기 실패:\n" + errW, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// With Z axis 2 and Zone 0 this sends "ERRORMAPON 2,0" and reports the reply like the
        /// other map commands.
        /// </summary>
        private void ExecuteErrorMapOn()
        {
            if (!CheckConnected()) return;
            var res = string.Empty;
            _acsManager.Transaction($"ERRORMAPON {_zAxis},{Zone}", ref res);
            ErrorMapCmdResult = string.IsNullOrWhiteSpace(res) || res.Trim() == "0" ? "OK" : res.Trim();
            OnErrorMapStateChanged?.Invoke();
        }

        /// <summary>
        /// Counterpart of ExecuteErrorMapOn, sending "ERRORMAPOFF" for the same axis and zone.
        /// </summary>
        private void ExecuteErrorMapOff()
        {
            if (!CheckConnected()) return;
            var res = string.Empty;
            _acsManager.Transaction($"ERRORMAPOFF {_zAxis},{Zone}", ref res);
            ErrorMapCmdResult = string.IsNullOrWhiteSpace(res) || res.Trim() == "0" ? "OK" : res.Trim();
            OnErrorMapStateChanged?.Invoke();
        }
        #endregion

        #region Import / Export
        /// <summary>
        /// Reads the chosen file as UTF-8 and hands it to the metadata-aware or plain-row parser.
        /// Cancelling the dialog does nothing.
        /// </summary>
        private void ImportCsv()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
                Title  = "2.5D Z 보정 데이터 가져오기"
            };
            if (dlg.ShowDialog() != true) return;
            // Any exception from reading, parsing or applying is caught and shown. Anything
            // already applied before the exception is not rolled back.
            try
            {
                var lines = File.ReadAllLines(dlg.FileName, System.Text.Encoding.UTF8);
                // An empty file returns without a message or any change.
                if (lines.Length == 0) return;

                // 파일 포맷 감지: 첫 줄이 "# Format," 이면 새 형식(config+correction), 아니면 구버전
                if (lines[0].TrimStart().StartsWith("#") && lines[0].Contains("Format"))
                    ImportCsvFormat1(lines);
                else
                    ImportCsvLegacy(lines);
            }
            catch (Exception ex)
            {
                DevExpress.Xpf.Core.DXMessageBox.Show("CSV 가져오기 오류: " + ex.Message,
                    "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns the trimmed text before the first comma, so " 1, note" yields "1" and a value
        /// with no comma is returned whole.
        /// </summary>
        private static string FirstCsvField(string s)
        {
            var comma = s.IndexOf(',');
            return (comma >= 0 ? s.Substring(0, comma) : s).Trim();
        }

        /// <summary>
        /// Restores settings from the leading "# Key, value" lines, applies them through
        /// ApplyFromConfig, then fills the fresh grid from the rows after the ZCorr marker. Keys
        /// match regardless of case.
        /// </summary>
        private void ImportCsvFormat1(string[] lines)
        {
            // 메타데이터 파싱 ("# Key, value")
            var meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Metadata parsing stops at the first line that does not start with '#', including a
            // blank line. Header lines after that point are never read as settings.
            foreach (var rawLine in lines)
            {
                var trimmed = rawLine.Trim();
                if (!trimmed.StartsWith("#")) break;
                var inner = trimmed.Substring(1).Split(new[] { ',' }, 2);
                // A header without a comma, such as the "# --- ZCorr ---" marker, is not stored. A
                // repeated key overwrites the earlier value.
                if (inner.Length == 2) meta[inner[0].Trim()] = FirstCsvField(inner[1]);
            }

            // 2.5D config로 역직렬화해 ApplyFromConfig로 적용 (파라미터 일괄)
            int confI(string key, int def) => meta.TryGetValue(key, out var v) && int.TryParse(v, out var i) ? i : def;
            // Numbers are parsed with the invariant culture to match the export. Missing or
            // unparsable entries keep the node's current value.
            double confD(string key, double def) => meta.TryGetValue(key, out var v) && double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : def;

            // The current display name is kept, and absent or blank variable names fall back to
            // the current ones.
            var cfg = new JalviNor.ErrorMap.Services.ErrorMap25DNodeConfig
            {
                DisplayName = DisplayName,
                Zone = confI("Zone", Zone),
                ZAxis = confI("ZAxis", _zAxis),
                XAxis = confI("XAxis", _xAxis),
                YAxis = confI("YAxis", _yAxis),
                Mode = confI("Mode", (int)_selectedMode),
                XBase = confD("XBase", _xBase),
                XStep = confD("XStep", _xStep),
                XCount = confI("XCount", _xCount),
                YBase = confD("YBase", _yBase),
                YStep = confD("YStep", _yStep),
                YCount = confI("YCount", _yCount),
                CorrVarNameZ = meta.TryGetValue("VarNameZ", out var vz) && !string.IsNullOrWhiteSpace(vz) ? vz : _corrVarNameZ,
                PosVarNameX = meta.TryGetValue("PosVarNameX", out var vx) && !string.IsNullOrWhiteSpace(vx) ? vx : _posVarNameX,
                PosVarNameY = meta.TryGetValue("PosVarNameY", out var vy) && !string.IsNullOrWhiteSpace(vy) ? vy : _posVarNameY,
                CorrectionUnit = confI("CorrectionUnit", (int)_correctionUnit)
            };
            // 하위 호환: 모드 2는 Mode 0으로 취급
            if (cfg.Mode == (int)ErrorMapMode.Alignment) cfg.Mode = (int)ErrorMapMode.Interval;

            // ApplyFromConfig ends with RebuildTables, so the data rows below fill a zeroed grid
            // sized to the imported counts.
            ApplyFromConfig(cfg);

            // ZCorr 2D 테이블 (# ZCorr 다음부터)
            var inZCorrSection = false;
            // A row counter over data lines that follow any '#' line containing "ZCorr". Blank
            // lines are skipped and other '#' lines are passed over.
            var r = 0;
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (string.IsNullOrWhiteSpace(trimmed)) continue;
                if (trimmed.StartsWith("#"))
                {
                    if (trimmed.Contains("ZCorr")) inZCorrSection = true;
                    continue;
                }
                // Data rows before the marker, or beyond the grid's row count, are skipped without
                // being counted, so r never exceeds _yCount.
                if (!inZCorrSection || _zCorrData == null || r >= _yCount) continue;
                var parts = trimmed.Split(',');
                // Columns beyond the grid width are ignored, and cells that fail to parse stay at
                // 0.0 from the rebuild.
                for (var c = 0; c < parts.Length && c < _xCount; c++)
                    if (double.TryParse(parts[c].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d))
                        _zCorrData[r, c] = d;
                r++;
            }

            ZCorrTable = BuildDataTable(_zCorrData);
            AutoScaleRequested?.Invoke();
            // Reports how many grid rows were filled, which is 0 if the marker was missing.
            DevExpress.Xpf.Core.DXMessageBox.Show($"Z 보정 데이터를 가져왔습니다.\nZCorr: {r}행\n설정 정보도 함께 복원되었습니다.",
                "완료", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Reads plain comma-separated rows into the current grid without changing geometry or
        /// settings. '#' and blank lines are skipped.
        /// </summary>
        private void ImportCsvLegacy(string[] lines)
        {
            if (_zCorrData == null) return;
            var row = 0;
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#"))
                    continue;
                // Stops after the current row count; any further rows in the file are ignored.
                if (row >= _yCount) break;
                var parts = line.Split(',');
                // Cells that fail to parse keep their existing values, because the grid is not
                // cleared first.
                for (var col = 0; col < parts.Length && col < _xCount; col++)
                    if (double.TryParse(parts[col].Trim(), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var v))
                        _zCorrData[row, col] = v;
                row++;
            }
            // No table refresh or message when the file held no data rows.
            if (row > 0)
            {
                ZCorrTable = BuildDataTable(_zCorrData);
                AutoScaleRequested?.Invoke();
                DevExpress.Xpf.Core.DXMessageBox.Show($"Z 보정 데이터를 가져왔습니다. ({row}행)",
                    "완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Syncs grid edits, then writes the header keys that ImportCsvFormat1 reads, followed by
        /// one comma-separated line per grid row. The suggested file name reuses the default Z
        /// variable pattern, for example MapErr25D_Z_Ax01_Zone0.csv.
        /// </summary>
        private void ExportCsv()
        {
            SyncDataFromTable();
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter   = "CSV Files (*.csv)|*.csv",
                FileName = $"MapErr25D_Z_Ax{_xAxis}{_yAxis}_Zone{Zone}.csv",
                Title    = "2.5D Z 보정 데이터 내보내기"
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                var sb = new System.Text.StringBuilder();
                // The first line must carry "#" and "Format" for ImportCsv to choose the metadata
                // parser on re-import.
                sb.AppendLine($"# Format, {CsvFormatVersion}");
                sb.AppendLine($"# Mode, {(int)_selectedMode}");
                sb.AppendLine($"# ZAxis, {_zAxis}");
                sb.AppendLine($"# XAxis, {_xAxis}");
                sb.AppendLine($"# YAxis, {_yAxis}");
                sb.AppendLine($"# Zone, {Zone}");
                sb.AppendLine($"# CorrectionUnit, {(int)_correctionUnit}");
                // Doubles are written with six decimals in the invariant culture. For example, -50
                // becomes "-50.000000", which confD parses back exactly.
                sb.AppendLine($"# XBase, {_xBase.ToString("F6", System.Globalization.CultureInfo.InvariantCulture)}");
                sb.AppendLine($"# XStep, {_xStep.ToString("F6", System.Globalization.CultureInfo.InvariantCulture)}");
                sb.AppendLine($"# XCount, {_xCount}");
                sb.AppendLine($"# YBase, {_yBase.ToString("F6", System.Globalization.CultureInfo.InvariantCulture)}");
                sb.AppendLine($"# YStep, {_yStep.ToString("F6", System.Globalization.CultureInfo.InvariantCulture)}");
                sb.AppendLine($"# YCount, {_yCount}");
                sb.AppendLine($"# VarNameZ, {_corrVarNameZ}");
                // Position variable names are written only in Custom mode. The position values
                // themselves are not exported, so an import gets evenly spaced positions from base
                // and step.
                if (_selectedMode == ErrorMapMode.Custom)
                {
                    sb.AppendLine($"# PosVarNameX, {_posVarNameX}");
                    sb.AppendLine($"# PosVarNameY, {_posVarNameY}");
                }
                sb.AppendLine($"# --- ZCorr ---");
                // Grid values are written in the display unit. The "# CorrectionUnit" header lets
                // an import restore the matching unit.
                for (var yi = 0; yi < _yCount; yi++)
                {
                    var parts = new string[_xCount];
                    for (var xi = 0; xi < _xCount; xi++)
                        parts[xi] = _zCorrData[yi, xi].ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
                    sb.AppendLine(string.Join(",", parts));
                }
                File.WriteAllText(dlg.FileName, sb.ToString(), System.Text.Encoding.UTF8);
                DevExpress.Xpf.Core.DXMessageBox.Show("내보내기 완료.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                DevExpress.Xpf.Core.DXMessageBox.Show("CSV 내보내기 오류: " + ex.Message,
                    "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Axis Monitor

        /// <summary>
        /// True between StartMonitor and StopMonitor.
        /// </summary>
        private bool _isMonitoring;
        public bool IsMonitoring
        {
            get => _isMonitoring;
            private set => SetProperty(ref _isMonitoring, value, () => IsMonitoring);
        }

        /// <summary>
        /// Header texts include the current axis numbers; the axis setters and ApplyFromConfig
        /// re-announce them.
        /// </summary>
        public string StatusXAxisHeader => $"X Axis {_xAxis}";
        public string StatusYAxisHeader => $"Y Axis {_yAxis}";
        public string StatusZAxisHeader => $"Z Axis {_zAxis}";

        /// <summary>
        /// Status texts show "---" until the first successful read and again after StopMonitor.
        /// Each one changes only when its own read succeeds.
        /// </summary>
        private string _statusXApos = "---";
        public string StatusXApos { get => _statusXApos; private set => SetProperty(ref _statusXApos, value, () => StatusXApos); }
        private string _statusXRpos = "---";
        public string StatusXRpos { get => _statusXRpos; private set => SetProperty(ref _statusXRpos, value, () => StatusXRpos); }
        private string _statusXFpos = "---";
        public string StatusXFpos { get => _statusXFpos; private set => SetProperty(ref _statusXFpos, value, () => StatusXFpos); }
        private string _statusXEpos = "---";
        public string StatusXEpos { get => _statusXEpos; private set => SetProperty(ref _statusXEpos, value, () => StatusXEpos); }
        private string _statusXDecomp = "---";
        public string StatusXDecomp { get => _statusXDecomp; private set => SetProperty(ref _statusXDecomp, value, () => StatusXDecomp); }
        private string _statusXRposcomp = "---";
        public string StatusXRposcomp { get => _statusXRposcomp; private set => SetProperty(ref _statusXRposcomp, value, () => StatusXRposcomp); }
        private bool _statusXEnable = false;
        public bool StatusXEnable { get => _statusXEnable; private set => SetProperty(ref _statusXEnable, value, () => StatusXEnable); }
        private bool _statusXInPos = false;
        public bool StatusXInPos { get => _statusXInPos; private set => SetProperty(ref _statusXInPos, value, () => StatusXInPos); }
        private bool _statusXMove = false;
        public bool StatusXMove { get => _statusXMove; private set => SetProperty(ref _statusXMove, value, () => StatusXMove); }
        private bool _statusXAccel = false;
        public bool StatusXAccel { get => _statusXAccel; private set => SetProperty(ref _statusXAccel, value, () => StatusXAccel); }

        private string _statusYApos = "---";
        public string StatusYApos { get => _statusYApos; private set => SetProperty(ref _statusYApos, value, () => StatusYApos); }
        private string _statusYRpos = "---";
        public string StatusYRpos { get => _statusYRpos; private set => SetProperty(ref _statusYRpos, value, () => StatusYRpos); }
        private string _statusYFpos = "---";
        public string StatusYFpos { get => _statusYFpos; private set => SetProperty(ref _statusYFpos, value, () => StatusYFpos); }
        private string _statusYEpos = "---";
        public string StatusYEpos { get => _statusYEpos; private set => SetProperty(ref _statusYEpos, value, () => StatusYEpos); }
        private string _statusYDecomp = "---";
        public string StatusYDecomp { get => _statusYDecomp; private set => SetProperty(ref _statusYDecomp, value, () => StatusYDecomp); }
        private string _statusYRposcomp = "---";
        public string StatusYRposcomp { get => _statusYRposcomp; private set => SetProperty(ref _statusYRposcomp, value, () => StatusYRposcomp); }
        private bool _statusYEnable = false;
        public bool StatusYEnable { get => _statusYEnable; private set => SetProperty(ref _statusYEnable, value, () => StatusYEnable); }
        private bool _statusYInPos = false;
        public bool StatusYInPos { get => _statusYInPos; private set => SetProperty(ref _statusYInPos, value, () => StatusYInPos); }
        private bool _statusYMove = false;
        public bool StatusYMove { get => _statusYMove; private set => SetProperty(ref _statusYMove, value, () => StatusYMove); }
        private bool _statusYAccel = false;
        public bool StatusYAccel { get => _statusYAccel; private set => SetProperty(ref _statusYAccel, value, () => StatusYAccel); }

        private string _statusZApos = "---";
        public string StatusZApos { get => _statusZApos; private set => SetProperty(ref _statusZApos, value, () => StatusZApos); }
        private string _statusZRpos = "---";
        public string StatusZRpos { get => _statusZRpos; private set => SetProperty(ref _statusZRpos, value, () => StatusZRpos); }
        private string _statusZFpos = "---";
        public string StatusZFpos { get => _statusZFpos; private set => SetProperty(ref _statusZFpos, value, () => StatusZFpos); }
        private string _statusZEpos = "---";
        public string StatusZEpos { get => _statusZEpos; private set => SetProperty(ref _statusZEpos, value, () => StatusZEpos); }
        private string _statusZDecomp = "---";
        public string StatusZDecomp { get => _statusZDecomp; private set => SetProperty(ref _statusZDecomp, value, () => StatusZDecomp); }
        private string _statusZRposcomp = "---";
        public string StatusZRposcomp { get => _statusZRposcomp; private set => SetProperty(ref _statusZRposcomp, value, () => StatusZRposcomp); }
        private bool _statusZEnable = false;
        public bool StatusZEnable { get => _statusZEnable; private set => SetProperty(ref _statusZEnable, value, () => StatusZEnable); }
        private bool _statusZInPos = false;
        public bool StatusZInPos { get => _statusZInPos; private set => SetProperty(ref _statusZInPos, value, () => StatusZInPos); }
        private bool _statusZMove = false;
        public bool StatusZMove { get => _statusZMove; private set => SetProperty(ref _statusZMove, value, () => StatusZMove); }
        private bool _statusZAccel = false;
        public bool StatusZAccel { get => _statusZAccel; private set => SetProperty(ref _statusZAccel, value, () => StatusZAccel); }

        private double _testVelocity = 10.0;
        public double TestVelocity { get => _testVelocity; set => SetProperty(ref _testVelocity, value, () => TestVelocity); }
        private double _testAcceleration = 10.0;
        public double TestAcceleration { get => _testAcceleration; set => SetProperty(ref _testAcceleration, value, () => TestAcceleration); }
        private double _testDeceleration = 10.0;
        public double TestDeceleration { get => _testDeceleration; set => SetProperty(ref _testDeceleration, value, () => TestDeceleration); }
        private double _testKillDecel = 100.0;
        public double TestKillDecel { get => _testKillDecel; set => SetProperty(ref _testKillDecel, value, () => TestKillDecel); }
        private double _testJerk = 0.0;
        public double TestJerk { get => _testJerk; set => SetProperty(ref _testJerk, value, () => TestJerk); }

        /// <summary>
        /// Target positions used by ExecuteMove and by the per-axis move toggles.
        /// </summary>
        private double _testXTargetPosition = 0.0;
        public double TestXTargetPosition { get => _testXTargetPosition; set => SetProperty(ref _testXTargetPosition, value, () => TestXTargetPosition); }
        private double _testYTargetPosition = 0.0;
        public double TestYTargetPosition { get => _testYTargetPosition; set => SetProperty(ref _testYTargetPosition, value, () => TestYTargetPosition); }

        private double _testXVelocity = 10.0;
        public double TestXVelocity { get => _testXVelocity; set => SetProperty(ref _testXVelocity, value, () => TestXVelocity); }
        private double _testXAcceleration = 10.0;
        /// <summary>
        /// One value sets both acceleration and deceleration for the axis. Setting the same value
        /// again returns early and leaves deceleration untouched.
        /// </summary>
        public double TestXAccelDecel   { get => _testXAcceleration; set { if (_testXAcceleration == value) return; _testXAcceleration = value; _testXDeceleration = value; RaisePropertyChanged(() => TestXAccelDecel); } }
        private double _testXDeceleration = 10.0;
        private double _testXKillDecel = 100.0;
        public double TestXKillDecel { get => _testXKillDecel; set => SetProperty(ref _testXKillDecel, value, () => TestXKillDecel); }
        private double _testXJerk = 0.0;
        public double TestXJerk { get => _testXJerk; set => SetProperty(ref _testXJerk, value, () => TestXJerk); }

        private double _testYVelocity = 10.0;
        public double TestYVelocity { get => _testYVelocity; set => SetProperty(ref _testYVelocity, value, () => TestYVelocity); }
        private double _testYAcceleration = 10.0;
        /// <summary>
        /// Y counterpart of TestXAccelDecel, with the same paired acceleration and deceleration
        /// write and the same early return.
        /// </summary>
        public double TestYAccelDecel   { get => _testYAcceleration; set { if (_testYAcceleration == value) return; _testYAcceleration = value; _testYDeceleration = value; RaisePropertyChanged(() => TestYAccelDecel); } }
        private double _testYDeceleration = 10.0;
        private double _testYKillDecel = 100.0;
        public double TestYKillDecel { get => _testYKillDecel; set => SetProperty(ref _testYKillDecel, value, () => TestYKillDecel); }
        private double _testYJerk = 0.0;
        public double TestYJerk { get => _testYJerk; set => SetProperty(ref _testYJerk, value, () => TestYJerk); }

        private double _testZVelocity = 10.0;
        public double TestZVelocity { get => _testZVelocity; set => SetProperty(ref _testZVelocity, value, () => TestZVelocity); }
        private double _testZAcceleration = 10.0;
        /// <summary>
        /// Z counterpart of TestXAccelDecel, with the same paired acceleration and deceleration
        /// write and the same early return.
        /// </summary>
        public double TestZAccelDecel   { get => _testZAcceleration; set { if (_testZAcceleration == value) return; _testZAcceleration = value; _testZDeceleration = value; RaisePropertyChanged(() => TestZAccelDecel); } }
        private double _testZDeceleration = 10.0;
        private double _testZKillDecel = 100.0;
        public double TestZKillDecel { get => _testZKillDecel; set => SetProperty(ref _testZKillDecel, value, () => TestZKillDecel); }
        private double _testZJerk = 0.0;
        public double TestZJerk { get => _testZJerk; set => SetProperty(ref _testZJerk, value, () => TestZJerk); }

        private double _testZTargetPosition = 0.0;
        public double TestZTargetPosition { get => _testZTargetPosition; set => SetProperty(ref _testZTargetPosition, value, () => TestZTargetPosition); }

        /// <summary>
        /// 50 ms gives about 20 status refreshes per second.
        /// </summary>
        private int _statusUpdateIntervalMs = 50;

        private System.Windows.Threading.DispatcherTimer _statusTimer;

        /// <summary>
        /// The timer and its handler are created and attached once. Later calls only restart it, so
        /// repeated SetAcsManager calls do not stack handlers. DispatcherTimer ticks run on the
        /// thread that created it, so status properties are set there.
        /// </summary>
        private void StartMonitor()
        {
            if (_statusTimer == null)
            {
                _statusTimer = new System.Windows.Threading.DispatcherTimer();
                _statusTimer.Interval = TimeSpan.FromMilliseconds(_statusUpdateIntervalMs);
                _statusTimer.Tick += OnStatusTimerTick;
            }
            _statusTimer.Start();
            IsMonitoring = true;
        }

        /// <summary>
        /// Stops polling and resets every status field to "---" or false so stale values are not
        /// left on screen.
        /// </summary>
        private void StopMonitor()
        {
            _statusTimer?.Stop();
            IsMonitoring = false;
            StatusXApos = "---"; StatusXRpos = "---"; StatusXFpos = "---"; StatusXEpos = "---";
            StatusXDecomp = "---"; StatusXRposcomp = "---";
            StatusXEnable = false; StatusXInPos = false; StatusXMove = false; StatusXAccel = false;
            StatusYApos = "---"; StatusYRpos = "---"; StatusYFpos = "---"; StatusYEpos = "---";
            StatusYDecomp = "---"; StatusYRposcomp = "---";
            StatusYEnable = false; StatusYInPos = false; StatusYMove = false; StatusYAccel = false;
            StatusZApos = "---"; StatusZRpos = "---"; StatusZFpos = "---"; StatusZEpos = "---";
            StatusZDecomp = "---"; StatusZRposcomp = "---";
            StatusZEnable = false; StatusZInPos = false; StatusZMove = false; StatusZAccel = false;
        }

        /// <summary>
        /// Skips the whole tick while there is no connected manager. Otherwise it polls X, Y and Z
        /// in turn and formats each value with the current status decimal places, for example "F4".
        /// </summary>
        private void OnStatusTimerTick(object sender, EventArgs e)
        {
            if (_acsManager == null || !_acsManager.IsConnected) return;
            string fmt = $"F{_statusDecimalPlaces}";

            ReadAxisStatus(_xAxis, fmt,
                v => StatusXApos = v, v => StatusXEpos = v, v => StatusXDecomp = v, v => StatusXRposcomp = v,
                (en, ip, mv, ac, rp, fp) => { StatusXEnable = en; StatusXInPos = ip; StatusXMove = mv; StatusXAccel = ac; StatusXRpos = rp; StatusXFpos = fp; });

            ReadAxisStatus(_yAxis, fmt,
                v => StatusYApos = v, v => StatusYEpos = v, v => StatusYDecomp = v, v => StatusYRposcomp = v,
                (en, ip, mv, ac, rp, fp) => { StatusYEnable = en; StatusYInPos = ip; StatusYMove = mv; StatusYAccel = ac; StatusYRpos = rp; StatusYFpos = fp; });

            ReadAxisStatus(_zAxis, fmt,
                v => StatusZApos = v, v => StatusZEpos = v, v => StatusZDecomp = v, v => StatusZRposcomp = v,
                (en, ip, mv, ac, rp, fp) => { StatusZEnable = en; StatusZInPos = ip; StatusZMove = mv; StatusZAccel = ac; StatusZRpos = rp; StatusZFpos = fp; });
        }

        /// <summary>
        /// Reads four scalar controller variables for the axis by name, then refreshes the
        /// manager's cached status for that axis. Each setter is called only when its read
        /// succeeds.
        /// </summary>
        private void ReadAxisStatus(int axisNum, string fmt,
            Action<string> setApos, Action<string> setEpos, Action<string> setDecomp, Action<string> setRposcomp,
            Action<bool, bool, bool, bool, string, string> setFlags)
        {
            if (_acsManager.ReadRealScalar("APOS", axisNum, out double apos)) setApos(apos.ToString(fmt));
            if (_acsManager.ReadRealScalar("EPOS", axisNum, out double epos)) setEpos(epos.ToString(fmt));
            if (_acsManager.ReadRealScalar("DECOMP", axisNum, out double dc)) setDecomp(dc.ToString(fmt));
            if (_acsManager.ReadRealScalar("RPOSCOMP", axisNum, out double rc)) setRposcomp(rc.ToString(fmt));

            // Flags and the two positions come from the manager's per-axis cache, indexed by axis
            // number. They are used only after UpdateAxisStatus reports success.
            if (_acsManager.UpdateAxisStatus(axisNum))
            {
                var flags = _acsManager.axisStatus[axisNum].MotorStateFlags;
                var rpos = _acsManager.axisStatus[axisNum].RPosition.ToString(fmt);
                var fpos = _acsManager.axisStatus[axisNum].FPosition.ToString(fmt);
                setFlags(
                    flags.HasFlag(MotorStates.MotorStateMotorOn),
                    flags.HasFlag(MotorStates.MotorStateInPosition),
                    flags.HasFlag(MotorStates.MotorStateInMotion),
                    flags.HasFlag(MotorStates.MotorStateInAccel),
                    rpos, fpos);
            }
        }

        /// <summary>
        /// Enables the X and Y axes only. Y is still attempted when X fails, and each failure gets
        /// its own message.
        /// </summary>
        private void ExecuteEnable()
        {
            if (_acsManager == null) return;
            if (!_acsManager.Enable(_xAxis))
                DevExpress.Xpf.Core.DXMessageBox.Show("X축 Enable 실패: " + _acsManager.GetLastErrorString(), "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            if (!_acsManager.Enable(_yAxis))
                DevExpress.Xpf.Core.DXMessageBox.Show("Y축 Enable 실패: " + _acsManager.GetLastErrorString(), "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Disables the X and Y axes; any result from the manager is not checked.
        /// </summary>
        private void ExecuteDisable()
        {
            if (_acsManager == null) return;
            _acsManager.Disable(_xAxis);
            _acsManager.Disable(_yAxis);
        }

        /// <summary>
        /// Clears faults on the X and Y axes only; the per-axis lambdas in the constructor handle
        /// Z.
        /// </summary>
        private void ExecuteFaultClear()
        {
            if (_acsManager == null) return;
            _acsManager.FaultClear(_xAxis);
            _acsManager.FaultClear(_yAxis);
        }

        private void ExecuteReadProfile()
        {
            ExecuteReadProfileX();
            ExecuteReadProfileY();
            ExecuteReadProfileZ();
        }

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
            _acsManager.WriteMoveProfile(_xAxis, profile);
            _acsManager.WriteMoveProfile(_yAxis, profile);
        }

        /// <summary>
        /// Writes each axis's own test profile before its move, so the latest velocity and ramps
        /// apply. It then starts non-blocking point moves for X and Y, one after the other.
        /// </summary>
        private void ExecuteMove()
        {
            if (_acsManager == null)
            {
                DevExpress.Xpf.Core.DXMessageBox.Show("컨트롤러가 연결되지 않았습니다.", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            ExecuteWriteProfileX();
            ExecuteWriteProfileY();
            _acsManager.ToPoint(_xAxis, _testXTargetPosition, blocking: false);
            _acsManager.ToPoint(_yAxis, _testYTargetPosition, blocking: false);
        }

        private void ExecuteHaltAxis()
        {
            if (_acsManager == null) return;
            _acsManager.Halt(_xAxis);
            _acsManager.Halt(_yAxis);
        }

        /// <summary>
        /// Chooses disable or enable from the last monitored enable flag. Before the first
        /// successful tick that flag is false, so the first click enables.
        /// </summary>
        private void ExecuteToggleEnableX()
        {
            if (_acsManager == null) return;
            if (_statusXEnable)
                _acsManager.Disable(_xAxis);
            else if (!_acsManager.Enable(_xAxis))
                DevExpress.Xpf.Core.DXMessageBox.Show("X축 Enable 실패: " + _acsManager.GetLastErrorString(), "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void ExecuteToggleEnableY()
        {
            if (_acsManager == null) return;
            if (_statusYEnable)
                _acsManager.Disable(_yAxis);
            else if (!_acsManager.Enable(_yAxis))
                DevExpress.Xpf.Core.DXMessageBox.Show("Y축 Enable 실패: " + _acsManager.GetLastErrorString(), "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void ExecuteToggleEnableZ()
        {
            if (_acsManager == null) return;
            if (_statusZEnable)
                _acsManager.Disable(_zAxis);
            else if (!_acsManager.Enable(_zAxis))
                DevExpress.Xpf.Core.DXMessageBox.Show("Z축 Enable 실패: " + _acsManager.GetLastErrorString(), "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Halts when the last monitored status shows motion. Otherwise it writes the X profile and
        /// starts a non-blocking move to the X target.
        /// </summary>
        private void ExecuteToggleMoveX()
        {
            if (_acsManager == null) return;
            if (_statusXMove)
                _acsManager.Halt(_xAxis);
            else
            {
                ExecuteWriteProfileX();
                _acsManager.ToPoint(_xAxis, _testXTargetPosition, blocking: false);
            }
        }

        /// <summary>
        /// Y counterpart of ExecuteToggleMoveX, using the Y profile, target and last monitored Y
        /// motion flag.
        /// </summary>
        private void ExecuteToggleMoveY()
        {
            if (_acsManager == null) return;
            if (_statusYMove)
                _acsManager.Halt(_yAxis);
            else
            {
                ExecuteWriteProfileY();
                _acsManager.ToPoint(_yAxis, _testYTargetPosition, blocking: false);
            }
        }

        /// <summary>
        /// Z counterpart of ExecuteToggleMoveX, using the Z profile, target and last monitored Z
        /// motion flag.
        /// </summary>
        private void ExecuteToggleMoveZ()
        {
            if (_acsManager == null) return;
            if (_statusZMove)
                _acsManager.Halt(_zAxis);
            else
            {
                ExecuteWriteProfileZ();
                _acsManager.ToPoint(_zAxis, _testZTargetPosition, blocking: false);
            }
        }

        /// <summary>
        /// Loads the controller's move profile for the current X axis into the X test fields. It
        /// does nothing if the manager is missing or the read fails.
        /// </summary>
        private void ExecuteReadProfileX()
        {
            if (_acsManager == null) return;
            if (!_acsManager.ReadMoveProfile(_xAxis)) return;
            var p = _acsManager.moveProfile[_xAxis];
            // The fields are set first so the TestXAccelDecel setter below sees an equal value and
            // returns early. This keeps the separately read deceleration instead of overwriting it
            // with acceleration.
            _testXAcceleration = p.Acceleration;
            _testXDeceleration = p.Deceleration;
            TestXVelocity = p.Velocity;
            TestXAccelDecel = p.Acceleration;
            TestXKillDecel = p.killDeceleration;
            TestXJerk = p.Jerk;
        }

        /// <summary>
        /// Y counterpart of ExecuteReadProfileX; the same field-first order keeps the read
        /// deceleration.
        /// </summary>
        private void ExecuteReadProfileY()
        {
            if (_acsManager == null) return;
            if (!_acsManager.ReadMoveProfile(_yAxis)) return;
            var p = _acsManager.moveProfile[_yAxis];
            _testYAcceleration = p.Acceleration;
            _testYDeceleration = p.Deceleration;
            TestYVelocity = p.Velocity;
            TestYAccelDecel = p.Acceleration;
            TestYKillDecel = p.killDeceleration;
            TestYJerk = p.Jerk;
        }

        /// <summary>
        /// Z counterpart of ExecuteReadProfileX; the same field-first order keeps the read
        /// deceleration.
        /// </summary>
        private void ExecuteReadProfileZ()
        {
            if (_acsManager == null) return;
            if (!_acsManager.ReadMoveProfile(_zAxis)) return;
            var p = _acsManager.moveProfile[_zAxis];
            _testZAcceleration = p.Acceleration;
            _testZDeceleration = p.Deceleration;
            TestZVelocity = p.Velocity;
            TestZAccelDecel = p.Acceleration;
            TestZKillDecel = p.killDeceleration;
            TestZJerk = p.Jerk;
        }

        /// <summary>
        /// Sends the X test fields as the axis profile. Acceleration and deceleration are sent
        /// separately, even though the UI edits them together.
        /// </summary>
        private void ExecuteWriteProfileX()
        {
            if (_acsManager == null) return;
            _acsManager.WriteMoveProfile(_xAxis, new AcsManager.MoveProfile
            {
                Velocity = _testXVelocity,
                Acceleration = _testXAcceleration,
                Deceleration = _testXDeceleration,
                killDeceleration = _testXKillDecel,
                Jerk = _testXJerk
            });
        }

        /// <summary>
        /// Sends the Y test fields as the Y axis profile, in the same way as ExecuteWriteProfileX.
        /// </summary>
        private void ExecuteWriteProfileY()
        {
            if (_acsManager == null) return;
            _acsManager.WriteMoveProfile(_yAxis, new AcsManager.MoveProfile
            {
                Velocity = _testYVelocity,
                Acceleration = _testYAcceleration,
                Deceleration = _testYDeceleration,
                killDeceleration = _testYKillDecel,
                Jerk = _testYJerk
            });
        }

        /// <summary>
        /// Sends the Z test fields as the Z axis profile, in the same way as ExecuteWriteProfileX.
        /// </summary>
        private void ExecuteWriteProfileZ()
        {
            if (_acsManager == null) return;
            _acsManager.WriteMoveProfile(_zAxis, new AcsManager.MoveProfile
            {
                Velocity = _testZVelocity,
                Acceleration = _testZAcceleration,
                Deceleration = _testZDeceleration,
                killDeceleration = _testZKillDecel,
                Jerk = _testZJerk
            });
        }

        /// <summary>
        /// axisIndex 1 selects Y and 2 selects Z; any other value, including 0 or negative, selects
        /// X. The chosen axis's profile is written before jogging at its test velocity, in the
        /// direction given by positive.
        /// </summary>
        public void StartJog(int axisIndex, bool positive)
        {
            if (_acsManager == null) return;
            int axisNum;
            double velocity;
            if (axisIndex == 1) { ExecuteWriteProfileY(); axisNum = _yAxis; velocity = _testYVelocity; }
            else if (axisIndex == 2) { ExecuteWriteProfileZ(); axisNum = _zAxis; velocity = _testZVelocity; }
            else { ExecuteWriteProfileX(); axisNum = _xAxis; velocity = _testXVelocity; }
            _acsManager.Jog(axisNum, positive, velocity);
        }

        /// <summary>
        /// Uses the same index mapping as StartJog and stops the chosen axis with Halt.
        /// </summary>
        public void StopJog(int axisIndex)
        {
            if (_acsManager == null) return;
            int axisNum = axisIndex == 1 ? _yAxis : (axisIndex == 2 ? _zAxis : _xAxis);
            _acsManager.Halt(axisNum);
        }

        #endregion

        #region Merge Support

        /// <summary>
        /// Applies a whole node configuration at once. The shown values are written to fields
        /// rather than through the property setters, then every dependent property is announced and
        /// the grid is rebuilt.
        /// </summary>
        internal void ApplyFromConfig(ErrorMap25DNodeConfig cfg)
        {
            DisplayName  = cfg.DisplayName;
            Zone         = cfg.Zone;
            _zAxis       = cfg.ZAxis;
            _xAxis       = cfg.XAxis;
            _yAxis       = cfg.YAxis;
            _selectedMode = (ErrorMapMode)cfg.Mode;
            _xBase       = cfg.XBase;
            _xStep       = cfg.XStep;
            // Counts below 2 are raised to 2, matching the XCount and YCount setters.
            _xCount      = Math.Max(2, cfg.XCount);
            _yBase       = cfg.YBase;
            _yStep       = cfg.YStep;
            _yCount      = Math.Max(2, cfg.YCount);
            _correctionUnit   = (CorrectionUnit)cfg.CorrectionUnit;
            IsScopeVisible    = cfg.IsScopeVisible;

            // Blank names are replaced by the default patterns, built from the axes and zone just
            // applied.
            _corrVarNameZ = !string.IsNullOrEmpty(cfg.CorrVarNameZ) ? cfg.CorrVarNameZ : $"MapErr25D_Z_Ax{_xAxis}{_yAxis}_Zone{Zone}";
            _posVarNameX    = !string.IsNullOrEmpty(cfg.PosVarNameX) ? cfg.PosVarNameX : $"MapPos25D_X_Ax{_xAxis}{_yAxis}_Zone{Zone}";
            _posVarNameY    = !string.IsNullOrEmpty(cfg.PosVarNameY) ? cfg.PosVarNameY : $"MapPos25D_Y_Ax{_xAxis}{_yAxis}_Zone{Zone}";

            // 직접 필드 사용 → 읽기 Execute 커맨드가 호출되지 않도록
            RaisePropertyChanged(() => ZAxis);
            RaisePropertyChanged(() => XAxis);
            RaisePropertyChanged(() => YAxis);
            RaisePropertyChanged(() => Zone);
            RaisePropertyChanged(() => SelectedMode);
            RaisePropertyChanged(() => XBase);
            RaisePropertyChanged(() => XStep);
            RaisePropertyChanged(() => XCount);
            RaisePropertyChanged(() => YBase);
            RaisePropertyChanged(() => YStep);
            RaisePropertyChanged(() => YCount);
            RaisePropertyChanged(() => CorrVarNameZ);
            RaisePropertyChanged(() => PosVarNameX);
            RaisePropertyChanged(() => PosVarNameY);
            RaisePropertyChanged(() => CorrectionUnit);
            RaisePropertyChanged(() => CorrectionUnitIndex);
            RaisePropertyChanged(() => CorrectionUnitLabel);
            RaisePropertyChanged(() => IsMapNMode);
            RaisePropertyChanged(() => IsIntervalMode);
            RaisePropertyChanged(() => TreeLabel);
            RaisePropertyChanged(() => StatusXAxisHeader);
            RaisePropertyChanged(() => StatusYAxisHeader);
            RaisePropertyChanged(() => StatusZAxisHeader);

            // The rebuild leaves an all-zero grid sized to the new counts with evenly spaced
            // positions. Callers such as ImportCsvFormat1 must load values afterwards.
            RebuildTables();
        }
        #endregion
    }
}
