/*
 * Builds a WPF analysis panel in which the user opens any number of chart tabs, each drawing
 * signals from a recorded measurement as a time waveform, an XY plot, or an FFT with one or two
 * analysis spans. Two bound record collections, one per record source, are split into groups and
 * pushed into every chart view model. Each tab's controls are built in code and stored in a
 * per-view-model ChartTabParts entry, which the plotting, layout, drag and readout methods all
 * look up. View-model property changes flow through Chart_PropertyChanged, which relays out and
 * replots the tab. Cursor properties set by a parent window crop synced XY charts, and the save
 * and load buttons persist every tab through the config service.
 */
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Docking;
using DevExpress.Xpf.Editors;
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.WPF;
using JalviNor.RtScope.Models;
using JalviNor.RtScope.Services;
using JalviNor.RtScope.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using static JalviNor.RtScope.Services.AnalysisMath;
using Color = ScottPlot.Color;
using Colors = ScottPlot.Colors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = DevExpress.Xpf.Core.DXMessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Style = System.Windows.Style;
using UserControl = System.Windows.Controls.UserControl;

namespace JalviNor.RtScope.Views {

    public partial class RtScopeAnalysisView : UserControl, INotifyPropertyChanged {
        // ================================================================
        // External Binding: Records
        // ================================================================

        public IEnumerable AvailableRecords {
            get { return (IEnumerable)GetValue(AvailableRecordsProperty); }
            set { SetValue(AvailableRecordsProperty, value); }
        }

        /// <summary>
        /// The change callback moves the collection-change subscription from the old collection to
        /// the new one and regroups the records at once.
        /// </summary>
        public static readonly DependencyProperty AvailableRecordsProperty =
            DependencyProperty.Register(nameof(AvailableRecords), typeof(IEnumerable),
                typeof(RtScopeAnalysisView), new PropertyMetadata(null, OnAvailableRecordsChanged));

        /// <summary>
        /// The old collection is unsubscribed before the new one is subscribed, so a replaced
        /// collection no longer triggers refreshes. A plain IEnumerable that does not raise
        /// collection events is still grouped once here, but later changes to it go unseen until
        /// the property is set again.
        /// </summary>
        private static void OnAvailableRecordsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is not RtScopeAnalysisView view) {
                return;
            }

            if (e.OldValue is INotifyCollectionChanged oldCollection) {
                oldCollection.CollectionChanged -= view.AvailableRecords_CollectionChanged;
            }
            if (e.NewValue is INotifyCollectionChanged newCollection) {
                newCollection.CollectionChanged += view.AvailableRecords_CollectionChanged;
            }
            // Regrouping runs even when neither value is observable, so assigning a plain list or
            // null still updates every chart's group list.
            view.RefreshRecordGroups();
        }

        /// <summary>
        /// Any kind of change (add, remove, replace or reset) rebuilds every group from scratch;
        /// there is no incremental update.
        /// </summary>
        private void AvailableRecords_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            RefreshRecordGroups();
        }

        // ================================================================
        // External Binding: SP-Scope (SPRT) Records
        // ================================================================

        /// <summary>
        /// Records of the secondary (SPRT) database, read by charts whose
        /// record source is SP-Scope.
        /// </summary>
        public IEnumerable AvailableSpRecords {
            get { return (IEnumerable)GetValue(AvailableSpRecordsProperty); }
            set { SetValue(AvailableSpRecordsProperty, value); }
        }

        public static readonly DependencyProperty AvailableSpRecordsProperty =
            DependencyProperty.Register(nameof(AvailableSpRecords), typeof(IEnumerable),
                typeof(RtScopeAnalysisView), new PropertyMetadata(null, OnAvailableSpRecordsChanged));

        /// <summary>
        /// Same rewiring as OnAvailableRecordsChanged, but for the SP collection; either collection
        /// changing still refreshes charts of both sources.
        /// </summary>
        private static void OnAvailableSpRecordsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is not RtScopeAnalysisView view) {
                return;
            }

            if (e.OldValue is INotifyCollectionChanged oldCollection) {
                oldCollection.CollectionChanged -= view.AvailableSpRecords_CollectionChanged;
            }
            if (e.NewValue is INotifyCollectionChanged newCollection) {
                newCollection.CollectionChanged += view.AvailableSpRecords_CollectionChanged;
            }
            // Regrouping is global: MPU charts also receive a freshly built list, though its
            // contents are unchanged.
            view.RefreshRecordGroups();
        }

        private void AvailableSpRecords_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            RefreshRecordGroups();
        }

        /// <summary>
        /// Splits the two record sets into their respective groups and pushes them
        /// into every chart — each chart keeps only its own source's list. The set
        /// built for one source is reused by every chart reading that source.
        /// </summary>
        public void RefreshRecordGroups() {
            // Both lists start null and are built at most once per call, only when a chart of that
            // source exists. For example, three MPU charts and one SP chart cause one MPU build
            // and one SP build, and all three MPU charts receive the same list instance.
            List<AnalysisRecordGroup> mpuGroups = null;
            List<AnalysisRecordGroup> spGroups = null;
            foreach (var chart in AnalysisCharts) {
                // Any source other than Sp is treated as MPU.
                if (chart.RecordSource == AnalysisRecordSource.Sp) {
                    chart.SetAvailableGroups(spGroups ?? (spGroups = BuildSpRecordGroups()));
                    continue;
                }
                chart.SetAvailableGroups(mpuGroups ?? (mpuGroups = BuildMpuRecordGroups()));
            }
        }

        /// <summary>
        /// Builds one source's list for a single chart, as used when a chart is created, restored
        /// from config, or switched to another source.
        /// </summary>
        private List<AnalysisRecordGroup> BuildRecordGroups(AnalysisRecordSource source) {
            return source == AnalysisRecordSource.Sp
                ? BuildSpRecordGroups()
                : BuildMpuRecordGroups();
        }

        private List<AnalysisRecordGroup> BuildMpuRecordGroups() {
            // Every element must be an RtMeasurementRecord, because Cast throws
            // InvalidCastException on any other type. A null collection yields an empty record
            // list and therefore no groups.
            var records = AvailableRecords?.Cast<RtMeasurementRecord>().ToList()
                          ?? new List<RtMeasurementRecord>();
            // Group order and the index passed to BuildDisplayText both come from OrderGroupKeys.
            // Each group then collects the records with its key, wrapped in MpuAnalysisRecord so
            // charts see only IAnalysisRecord. The records are scanned once per group key.
            return RtMeasurementRecord.OrderGroupKeys(records)
                .Select((key, i) => new AnalysisRecordGroup(
                    key,
                    RecordGrouping.BuildDisplayText(key, i),
                    records.Where(r => r.GroupKey == key)
                        .Select(r => (IAnalysisRecord)new MpuAnalysisRecord(r))
                        .ToList()))
                .ToList();
        }

        private List<AnalysisRecordGroup> BuildSpRecordGroups() {
            var records = AvailableSpRecords?.Cast<RtSpMeasurementRecord>().ToList()
                          ?? new List<RtSpMeasurementRecord>();
            // The group keeps its raw key, while its display text is built from the alias key that
            // BuildSpGroupAliasKey derives from that raw key.
            return RtSpMeasurementRecord.OrderGroupKeys(records)
                .Select((key, i) => new AnalysisRecordGroup(
                    key,
                    RecordGrouping.BuildDisplayText(RtScopeRecordDbService.BuildSpGroupAliasKey(key), i),
                    records.Where(r => r.GroupKey == key)
                        .Select(r => (IAnalysisRecord)new SpAnalysisRecord(r))
                        .ToList()))
                .ToList();
        }

        // ================================================================
        // External Binding: Cursors
        // ================================================================

        public double CursorA {
            get { return (double)GetValue(CursorAProperty); }
            set { SetValue(CursorAProperty, value); }
        }

        /// <summary>
        /// Both cursor times default to 0 and share OnRtCursorChanged with IsRtCursorOn, so moving
        /// either cursor or switching the cursor feature replots the affected charts.
        /// </summary>
        public static readonly DependencyProperty CursorAProperty =
            DependencyProperty.Register(nameof(CursorA), typeof(double), typeof(RtScopeAnalysisView),
                new PropertyMetadata(0.0, OnRtCursorChanged));

        public double CursorB {
            get { return (double)GetValue(CursorBProperty); }
            set { SetValue(CursorBProperty, value); }
        }

        public static readonly DependencyProperty CursorBProperty =
            DependencyProperty.Register(nameof(CursorB), typeof(double), typeof(RtScopeAnalysisView),
                new PropertyMetadata(0.0, OnRtCursorChanged));

        public bool IsRtCursorOn {
            get { return (bool)GetValue(IsRtCursorOnProperty); }
            set { SetValue(IsRtCursorOnProperty, value); }
        }

        public static readonly DependencyProperty IsRtCursorOnProperty =
            DependencyProperty.Register(nameof(IsRtCursorOn), typeof(bool), typeof(RtScopeAnalysisView),
                new PropertyMetadata(false, OnRtCursorChanged));

        /// <summary>
        /// Only XY MPU charts that have sync enabled are replotted; every other chart ignores
        /// cursor movement. Turning IsRtCursorOn off also lands here, and those charts then redraw
        /// over the full record length.
        /// </summary>
        private static void OnRtCursorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is not RtScopeAnalysisView view) {
                return;
            }

            foreach (var chart in view.AnalysisCharts) {
                if (SupportsRtCursorSync(chart.ChartType, chart.RecordSource) && chart.IsRtCursorSyncEnabled) {
                    view.PlotChart(chart);
                }
            }
        }

        /// <summary>
        /// Requests that the parent RT-Scope(MPU) window enable the cursor
        /// feature. The window may refuse (nothing measured yet), in which case
        /// the chart listens for <see cref="IsRtCursorOn"/> and re-plots itself.
        /// </summary>
        public event EventHandler RtCursorOnRequested;

        /// <summary>Cursor sync applies only to XY charts reading RT-Scope(MPU) records.</summary>
        private static bool SupportsRtCursorSync(AnalysisChartType chartType, AnalysisRecordSource source) {
            return chartType == AnalysisChartType.XY
                   && source == AnalysisRecordSource.Mpu;
        }

        /// <summary>
        /// XY charts never get a zero line, even when IsZeroLineOn was stored as true.
        /// </summary>
        private static bool SupportsZeroLine(AnalysisChartType chartType) {
            return chartType == AnalysisChartType.Waveform
                   || chartType == AnalysisChartType.FFT;
        }

        /// <summary>
        /// The same two modes as the zero line. The Δ cursor toolbar group and the A/B row readouts
        /// exist only for these modes.
        /// </summary>
        private static bool SupportsDeltaCursor(AnalysisChartType chartType) {
            return chartType == AnalysisChartType.FFT
                   || chartType == AnalysisChartType.Waveform;
        }

        /// <summary>
        /// Waveform charts have time on X and FFT charts have frequency on X. This flips the units
        /// and digit settings used by the Δ readout strip.
        /// </summary>
        private static bool IsDeltaCursorTimeAxis(AnalysisChartType chartType) {
            return chartType == AnalysisChartType.Waveform;
        }

        #region Application-wide Display Precision (decimal points)

        /// <summary>
        /// Both values are read through on every use, so a settings change takes effect on the next
        /// plot or readout update without any cached copy.
        /// </summary>
        private int CursorValueDecimalPlaces => GlobalSettings.CursorValueDecimalPlaces;
        private int CursorTimeDecimalPlaces => GlobalSettings.CursorTimeDecimalPlaces;

        #endregion

        // ================================================================
        // Chart Collection (Dynamic Chart Tabs)
        // ================================================================

        public RtAnalysisGlobalSettings GlobalSettings { get; } = new RtAnalysisGlobalSettings();

        public ObservableCollection<AnalysisChartViewModel> AnalysisCharts { get; } = new ObservableCollection<AnalysisChartViewModel>();

        /// <summary>
        /// The enum arrays below feed the ItemsSource of the toolbar combo boxes built in code.
        /// </summary>
        public AnalysisChartType[] ChartTypes { get; } = (AnalysisChartType[])Enum.GetValues(typeof(AnalysisChartType));

        public FftWindowType[] FftWindowTypes { get; } = (FftWindowType[])Enum.GetValues(typeof(FftWindowType));

        public SignalPreprocessType[] PreprocessTypes { get; } = (SignalPreprocessType[])Enum.GetValues(typeof(SignalPreprocessType));

        /// <summary>
        /// These strings are the choices of the zero-line axis combo box;
        /// AnalysisAxis.ZeroLineUsesLeft and ZeroLineUsesRight decide which lines each choice
        /// draws.
        /// </summary>
        public string[] ZeroLineAxes { get; } = new[] {
            "Y-Left",
            "Y-Right",
            "Y-Both"
        };

        /// <summary>
        /// Offers the values 1 through MaxFftSpanCount in the Spans combo box, which is bound
        /// two-way to FftSpanCount.
        /// </summary>
        public int[] FftSpanCounts { get; } = Enumerable.Range(1, AnalysisChartViewModel.MaxFftSpanCount).ToArray();

        /// <summary>
        /// Line widths offered for signal rows and XY pairs: 1 to 5, the range the cursor line
        /// width is held to.
        /// </summary>
        public int[] LineWidths { get; } = Enumerable.Range(1, 5).ToArray();

        /// <summary>
        /// Set by SetTheme and also read when a tab is built. Comparing it with "Dark" picks white
        /// rather than black for the right axis styling and the zero lines.
        /// </summary>
        private string _currentTheme = "Light";

        /// <summary>
        /// An entry is added when a tab's content is built and removed on delete or load. Handlers
        /// whose lookup misses return early, which is what keeps closures of removed tabs from
        /// touching stale controls.
        /// </summary>
        private readonly Dictionary<AnalysisChartViewModel, ChartTabParts> _chartParts = new Dictionary<AnalysisChartViewModel, ChartTabParts>();

        /// <summary>
        /// Span i and its spectrum pane title both use colour i. The array holds two colours,
        /// matching the two spectrum panes.
        /// </summary>
        private static readonly Color[] _fftSpanColors = new Color[] {
            Colors.Orange,
            Colors.Green
        };

        /// <summary>
        /// DataContext is the view itself so the XAML binds to its properties. Persisted settings
        /// are applied before subscribing to PropertyChanged, so loading them neither saves them
        /// back nor replots. Finally one default chart is added.
        /// </summary>
        public RtScopeAnalysisView() {
            InitializeComponent();
            DataContext = this;

            RtScopeConfigService.Instance.ApplyAnalysisSettingsTo(GlobalSettings);
            GlobalSettings.PropertyChanged += GlobalSettings_PropertyChanged;

            AddChart();
        }

        /// <summary>
        /// Any global setting change saves all the settings and replots every chart, since decimal
        /// places, labels and cursor style are read during plotting.
        /// </summary>
        private void GlobalSettings_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            RtScopeConfigService.Instance.SaveAnalysisSettings(GlobalSettings);

            foreach (var chart in AnalysisCharts) {
                PlotChart(chart);
            }
        }

        /// <summary>
        /// Only existing plots are re-themed here; tabs built later read _currentTheme themselves.
        /// Right-axis and zero-line colours are chosen while plotting, so they follow the new theme
        /// only on the next replot.
        /// </summary>
        public void SetTheme(string themeName) {
            _currentTheme = themeName;

            foreach (var chart in AnalysisCharts) {
                if (!_chartParts.TryGetValue(chart, out var parts)) {
                    continue;
                }

                if (parts.SourcePlot != null) {
                    ScopeVisuals.ApplyThemeToPlot(parts.SourcePlot, themeName);
                }
                foreach (var pane in parts.Panes) {
                    if (pane.Plot != null) {
                        ScopeVisuals.ApplyThemeToPlot(pane.Plot, themeName);
                    }
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Lays out a chart tab for its analysis mode and FFT span count: the
        /// original-signal plot and its splitter show for FFT only, the
        /// Spectrum-2 row only while two spans are chosen, and the toolbar
        /// groups follow the mode (see <see cref="ApplyChartRowHeights"/>).
        /// </summary>
        private void UpdateChartTypeLayout(AnalysisChartViewModel vm) {
            // Property changes raised before the tab content exists find no parts and are skipped;
            // the layout is applied again once BuildChartTabContent finishes.
            if (!_chartParts.TryGetValue(vm, out var parts)) {
                return;
            }

            var isFft = vm.ChartType == AnalysisChartType.FFT;
            parts.SourcePlot.Visibility = isFft ? Visibility.Visible : Visibility.Collapsed;
            parts.Splitter.Visibility = isFft ? Visibility.Visible : Visibility.Collapsed;
            // The splitter row height is zeroed as well as the splitter collapsed, so no gap
            // remains between toolbar and main plot outside FFT mode.
            parts.SplitterRow.Height = isFft ? GridLength.Auto : new GridLength(0);

            // Spectrum 2 needs both FFT mode and two spans; a Waveform chart that keeps
            // FftSpanCount 2 from earlier FFT use still hides it.
            var showSpectrum2 = isFft && vm.FftSpanCount >= 2;
            parts.Panes[1].Plot.Visibility = showSpectrum2 ? Visibility.Visible : Visibility.Collapsed;
            parts.Spectrum2Splitter.Visibility = showSpectrum2 ? Visibility.Visible : Visibility.Collapsed;
            parts.Spectrum2SplitterRow.Height = showSpectrum2 ? GridLength.Auto : new GridLength(0);

            // Row weights are set after the visibilities, so the space of hidden rows is handed to
            // the rows that are shown.
            ApplyChartRowHeights(parts, isFft, showSpectrum2);

            // The toolbar fields are filled after the parts entry is registered, so each one is
            // null-checked in case a relayout runs while the tab is still being built.
            if (parts.CursorSyncButton != null) {
                parts.CursorSyncButton.Visibility = SupportsRtCursorSync(vm.ChartType, vm.RecordSource)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            if (parts.SpanCountGroup != null) {
                parts.SpanCountGroup.Visibility = isFft ? Visibility.Visible : Visibility.Collapsed;
            }
            if (parts.XAxisLinkGroup != null) {
                parts.XAxisLinkGroup.Visibility = showSpectrum2 ? Visibility.Visible : Visibility.Collapsed;
            }
            if (parts.ZeroLineGroup != null) {
                parts.ZeroLineGroup.Visibility = SupportsZeroLine(vm.ChartType)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            if (parts.DeltaCursorGroup != null) {
                parts.DeltaCursorGroup.Visibility = SupportsDeltaCursor(vm.ChartType)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                // The readout strip is refreshed so its unit labels follow a switch between time
                // axis and frequency axis.
                UpdateDeltaCursorReadout(vm, parts);
            }

            // The link state depends on the mode, the span count and the toggle, so it is
            // recomputed after every layout change.
            ApplyXAxisLinkState(vm, parts);
        }

        /// <summary>
        /// Auto-fits the spectrum plot, then applies the user's FFT X min/max
        /// where either is set.
        /// </summary>
        private static void ApplyFftXAxisLimits(AnalysisChartViewModel vm, Plot plot) {
            // Fitting first gives an unset end its fallback value. For example, XMin 10, XMax
            // unset and a fit of 0–500 yield 10–500. When the axis lock is on, ApplyAutoFit skips
            // the fit, so the fallback is the locked range.
            ApplyAutoFit(vm, plot);

            if (vm.FftXMin == null && vm.FftXMax == null) {
                return;
            }

            var limits = plot.Axes.GetLimits();
            var xMin = vm.FftXMin ?? limits.Left;
            var xMax = vm.FftXMax ?? limits.Right;
            // A range that would be empty or inverted, such as XMin 600 over a fitted right edge
            // of 500, is ignored and the fitted range is kept.
            if (xMax <= xMin) {
                return;
            }

            plot.Axes.Bottom.Min = xMin;
            plot.Axes.Bottom.Max = xMax;
        }

        /// <summary>
        /// Synchronises the frequency (X) axes of the spectrum panes. A link is
        /// set up both ways between every pane pair, and only while an FFT chart
        /// shows two spans with X-Axis Link on; otherwise the panes are unlinked.
        /// </summary>
        private static void ApplyXAxisLinkState(AnalysisChartViewModel vm, ChartTabParts parts) {
            // Both panes are included whether or not they are visible, so the hidden pane is
            // unlinked as well.
            var plots = parts.Panes
                .Where(p => p?.Plot != null)
                .Select(p => p.Plot.Plot)
                .ToList();

            // Every pane is unlinked first, so turning the link off or dropping to one span
            // removes old links, and relinking never stacks duplicates.
            foreach (var plot in plots) {
                plot.Axes.UnlinkAll();
            }

            var linkActive = vm.ChartType == AnalysisChartType.FFT
                             && vm.FftSpanCount >= 2
                             && vm.IsXAxisLinked;
            if (!linkActive) {
                return;
            }

            foreach (var a in plots) {
                foreach (var b in plots) {
                    if (!ReferenceEquals(a, b)) {
                        // Only X is linked, in both directions; Y stays independent because the
                        // two spectra can differ greatly in magnitude.
                        a.Axes.Link(b, true, false);
                    }
                }
            }
        }

        /// <summary>
        /// Auto and pixel rows count as weight 0, which the callers treat as not yet sized.
        /// </summary>
        private static double StarWeightOf(RowDefinition row) {
            return row.Height.IsStar ? row.Height.Value : 0;
        }

        /// <summary>
        /// Distributes the plot-area rows: the main row and the Spectrum-2 row
        /// share their combined star weight equally while Spectrum 2 is shown.
        /// The source row keeps its last star weight (as left by the grid
        /// splitter) across mode switches and span-count changes.
        /// </summary>
        private static void ApplyChartRowHeights(ChartTabParts parts, bool showSource, bool showSpectrum2) {
            // Main and Spectrum 2 always share one total. For example, 1* and 0 give 1, or 0.5*
            // each when two spans show; a splitter drag to 1.4* and 0.6* totals 2, which resets
            // both to 1* on the next layout.
            var upperStars = StarWeightOf(parts.MainRow) + StarWeightOf(parts.Spectrum2Row);
            if (upperStars <= 0) {
                upperStars = 1.0;
            }
            var spectrumArea = upperStars / (showSpectrum2 ? 2 : 1);

            if (showSource) {
                var sourceStars = StarWeightOf(parts.SourceRow);
                if (sourceStars <= 0) {
                    // On the first switch into FFT both stored weights are 0, so the source row
                    // takes the spectrum area. With one span that gives source 1* and main 1*, an
                    // even split.
                    sourceStars = parts.LastSourceStar > 0 ? parts.LastSourceStar : spectrumArea;
                }
                parts.SourceRow.Height = new GridLength(sourceStars, GridUnitType.Star);
                parts.LastSourceStar = sourceStars;
            } else {
                // The weight is saved before the row is zeroed, so a later return to FFT mode
                // restores the splitter position the user left.
                var sourceStars = StarWeightOf(parts.SourceRow);
                if (sourceStars > 0) {
                    parts.LastSourceStar = sourceStars;
                }
                parts.SourceRow.Height = new GridLength(0);
            }

            parts.MainRow.Height = new GridLength(spectrumArea, GridUnitType.Star);
            parts.Spectrum2Row.Height = showSpectrum2
                ? new GridLength(spectrumArea, GridUnitType.Star)
                : new GridLength(0);
        }

        /// <summary>
        /// Makes a span drawn on the original-signal plot directly draggable:
        /// the body slides the whole span, the lines resize it. A grabbed body
        /// takes its mouse offset along so the click point does not jump to the
        /// span start.
        /// </summary>
        private void HookFftSpanDrag(AnalysisChartViewModel vm, WpfPlot sourcePlot) {
            // On a hit the handler records the grab kind and span index, captures the mouse so the
            // drag continues outside the plot, and marks the event handled so other handlers of
            // the press see it as consumed.
            sourcePlot.MouseDown += (s, e) => {
                if (!_chartParts.TryGetValue(vm, out var parts)) {
                    return;
                }
                var pos = e.GetPosition(sourcePlot);
                if (!TryHitFftSpan(vm, sourcePlot, pos.X, out var index, out var grab)) {
                    return;
                }

                var span = vm.FftSpans[index];
                parts.Grab = grab;
                parts.GrabIndex = index;
                if (grab == FftSpanGrab.Body) {
                    var xUnits = sourcePlot.Plot.GetCoordinates(new Pixel((float)pos.X, (float)pos.Y)).X;
                    // For a body grab the pointer's offset to both ends is kept. For example, span
                    // 2.0–3.0 s grabbed at 2.4 stores −0.4 and +0.6; moving to 3.0 then gives a
                    // new start of 2.6 and an end of 3.6.
                    parts.GrabOffsetStart = span.Start - xUnits;
                    parts.GrabOffsetEnd = span.End - xUnits;
                }
                sourcePlot.CaptureMouse();
                e.Handled = true;
            };

            sourcePlot.MouseMove += (s, e) => {
                if (!_chartParts.TryGetValue(vm, out var parts)) {
                    return;
                }
                var pos = e.GetPosition(sourcePlot);
                // When nothing is grabbed, the move only updates the mouse cursor shape: move
                // arrows over a body, resize arrows near an edge, otherwise the normal arrow.
                if (parts.Grab == FftSpanGrab.None) {
                    sourcePlot.Cursor = TryHitFftSpan(vm, sourcePlot, pos.X, out _, out var hoverGrab)
                        ? (hoverGrab == FftSpanGrab.Body ? Cursors.SizeAll : Cursors.SizeWE)
                        : Cursors.Arrow;
                    return;
                }

                var span = vm.FftSpans[parts.GrabIndex];
                var xValue = sourcePlot.Plot.GetCoordinates(new Pixel((float)pos.X, (float)pos.Y)).X;
                // The record length bounds every drag; with no record it is 0, which pins any move
                // to 0 or to the other edge.
                var recordSec = GetRecordDurationSec(vm);
                switch (parts.Grab) {
                    case FftSpanGrab.LeftEdge:
                        // The left edge stays between 0 and the current end and may meet it,
                        // giving a zero-length span.
                        span.Start = Clamp(xValue, 0, span.End);
                        break;
                    case FftSpanGrab.RightEdge:
                        span.End = Clamp(xValue, span.Start, recordSec);
                        break;
                    case FftSpanGrab.Body:
                        var length = span.End - span.Start;
                        // The length is kept and the start is held to [0, record − length], so the
                        // end never passes the record. For example, record 10 s, length 3 and a
                        // target start of 9.1 clamp to 7, giving 7–10. Math.Max keeps the bound at
                        // 0 for a span longer than the record.
                        var newStart = Clamp(xValue + parts.GrabOffsetStart, 0, Math.Max(0, recordSec - length));
                        span.Start = newStart;
                        span.End = newStart + length;
                        break;
                }

                // During a drag only the span plottables move and only the grabbed span's spectrum
                // is recomputed, which keeps the drag responsive.
                ApplySpansToPlottables(vm);
                sourcePlot.Refresh();
                RenderFftSpectrum(vm, parts.GrabIndex);
                e.Handled = true;
            };

            sourcePlot.MouseUp += (s, e) => {
                if (!_chartParts.TryGetValue(vm, out var parts)) {
                    return;
                }
                if (parts.Grab == FftSpanGrab.None) {
                    return;
                }
                parts.Grab = FftSpanGrab.None;
                sourcePlot.ReleaseMouseCapture();
                sourcePlot.Cursor = Cursors.Arrow;
                // Releasing the span triggers one full replot, which redraws the source plot and
                // every spectrum from the final span positions.
                PlotChart(vm);
            };

            sourcePlot.MouseLeave += (s, e) => {
                // While a drag is in progress the drag cursor is kept even when the pointer leaves
                // the plot.
                if (_chartParts.TryGetValue(vm, out var parts) && parts.Grab == FftSpanGrab.None) {
                    sourcePlot.Cursor = Cursors.Arrow;
                }
            };
        }

        /// <summary>
        /// Hit-tests the mouse x position against the span drawn on the
        /// original-signal plot: an edge grab (within a few pixels of a line) wins
        /// over a body grab (anywhere strictly inside the shaded range).
        /// </summary>
        private static bool TryHitFftSpan(AnalysisChartViewModel vm, WpfPlot targetPlot, double mouseX, out int index, out FftSpanGrab grab) {
            index = -1;
            grab = FftSpanGrab.None;
            if (vm.ChartType != AnalysisChartType.FFT) {
                return false;
            }

            // Edges are tested first, across all spans. Only lines closer than 8 px count and the
            // nearest one wins. For example, a span drawn at 100–104 px with the mouse at 103
            // gives a start distance of 3 and an end distance of 1, so RightEdge. On a tie the
            // strict comparison keeps the earlier match.
            const double edgeGrabPx = 8;
            var bestDistance = edgeGrabPx;

            for (var i = 0; i < vm.FftSpanCount; i++) {
                var span = vm.FftSpans[i];
                if (!span.HasValue) {
                    continue;
                }
                // Seconds are turned into pixels with the plot's current axes; the Y coordinate
                // does not affect the X pixel.
                var startPx = targetPlot.Plot.GetPixel(new Coordinates(span.Start, 0)).X;
                var endPx = targetPlot.Plot.GetPixel(new Coordinates(span.End, 0)).X;
                var startDistance = Math.Abs(mouseX - startPx);
                if (startDistance < bestDistance) {
                    bestDistance = startDistance;
                    index = i;
                    grab = FftSpanGrab.LeftEdge;
                }
                var endDistance = Math.Abs(mouseX - endPx);
                if (endDistance < bestDistance) {
                    bestDistance = endDistance;
                    index = i;
                    grab = FftSpanGrab.RightEdge;
                }
            }

            if (index >= 0) {
                return true;
            }

            // A body hit requires the pointer strictly between the two lines. Where spans overlap,
            // the lower span index wins.
            for (var i = 0; i < vm.FftSpanCount; i++) {
                var span = vm.FftSpans[i];
                if (!span.HasValue) {
                    continue;
                }
                var startPx = targetPlot.Plot.GetPixel(new Coordinates(span.Start, 0)).X;
                var endPx = targetPlot.Plot.GetPixel(new Coordinates(span.End, 0)).X;
                if (mouseX > startPx && mouseX < endPx) {
                    index = i;
                    grab = FftSpanGrab.Body;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lets the Δ cursor's two vertical lines on a pane be dragged with the
        /// mouse; a drag updates the stored positions, the line labels and the
        /// per-row A/B values.
        /// </summary>
        private void HookDeltaCursorDrag(AnalysisChartViewModel vm, ChartPane pane) {
            // These handlers are wired only to the first pane, matching the only pane on which
            // CreateDeltaCursor places lines.
            var plot = pane.Plot;
            plot.MouseDown += (s, e) => {
                var pos = e.GetPosition(plot);
                // A press on a cursor line starts the drag and hides the hover marker so the two
                // don't overlap during the drag.
                if (pane.DeltaCursor.TryBeginDrag(plot, pos)) {
                    HideHoverCrossLine(vm);
                    plot.Refresh();
                    e.Handled = true;
                    return;
                }
            };
            plot.MouseMove += (s, e) => {
                var pos = e.GetPosition(plot);
                // Copying the positions into the view model raises DeltaCursorX1/X2 changes, which
                // updates the readout strip through Chart_PropertyChanged. The A/B row cells are
                // refreshed here, while the peak and min/max columns are left as they were.
                if (pane.DeltaCursor.TryDrag(plot, pos, out _)) {
                    vm.DeltaCursorX1 = pane.DeltaCursor.PositionA;
                    vm.DeltaCursorX2 = pane.DeltaCursor.PositionB;
                    UpdateDeltaCursorLabels(vm, pane);
                    UpdateDeltaCursorRowValues(vm, pane);
                    plot.Refresh();
                    e.Handled = true;
                    return;
                }
                // When no drag is active, the move only updates the cursor shape over the lines.
                pane.DeltaCursor.UpdateHoverCursor(plot, pos);
            };
            // Only a release that ends a Δ drag is consumed; other releases pass through
            // untouched.
            plot.MouseUp += (s, e) => {
                if (!pane.DeltaCursor.IsDragging) {
                    return;
                }
                pane.DeltaCursor.EndDrag(plot);
                e.Handled = true;
            };
        }

        /// <summary>
        /// Strict clamp of <paramref name="value"/> into [<paramref name="min"/>, <paramref name="max"/>].
        /// </summary>
        private static double Clamp(double value, double min, double max) {
            return value < min ? min : (value > max ? max : value);
        }

        /// <summary>
        /// Duration is samples × period. For example, 5000 samples at 0.2 ms give 1.0 s. A missing
        /// record or a sample count of 0 or less gives 0.
        /// </summary>
        private static double GetRecordDurationSec(AnalysisChartViewModel vm) {
            var record = vm.SelectedRecord;
            if (record == null || record.TotalSamples <= 0) {
                return 0;
            }
            return record.TotalSamples * (record.PeriodMs / 1000.0);
        }

        /// <summary>
        /// Fractional default spans, seeded whenever an FFT chart's span is unset
        /// or lies outside the selected record, so a freshly opened tab has a
        /// meaningful 1-span / 2-span comparison out of the box. Each tab's own
        /// record length drives the actual seconds. SP-Scope sources default to
        /// the whole record, their often very short captures making narrower
        /// spans useless.
        /// </summary>
        private static readonly double[,] _fftSpanDefaults = new double[,] {
            { 0.35, 0.65 },
            { 0.70, 0.90 }
        };

        /// <summary>
        /// Rows are span indices and columns hold start and end fractions of the record. On a 2.0 s
        /// MPU record, span 1 becomes 0.7–1.3 s and span 2 becomes 1.4–1.8 s; on an SP record, span
        /// 1 is 0–2 s and span 2 is 1–2 s.
        /// </summary>
        private static readonly double[,] _fftSpanDefaultsSp = new double[,] {
            { 0.0, 1.0 },
            { 0.5, 1.0 }
        };

        private static double[,] GetFftSpanDefaults(AnalysisRecordSource source) {
            return source == AnalysisRecordSource.Sp ? _fftSpanDefaultsSp : _fftSpanDefaults;
        }

        /// <summary>
        /// Only spans up to FftSpanCount are checked. A span is reseeded when it is unset, starts
        /// at or after the record end, or ends at or before 0. A span that only partly overlaps the
        /// record is kept as it is.
        /// </summary>
        private static void EnsureFftSpansInitialized(AnalysisChartViewModel vm) {
            var recordSec = GetRecordDurationSec(vm);
            // Without a record, or with a record of zero length, the spans keep whatever positions
            // they had.
            if (recordSec <= 0) {
                return;
            }

            var defaults = GetFftSpanDefaults(vm.RecordSource);
            for (var i = 0; i < vm.FftSpanCount; i++) {
                var span = vm.FftSpans[i];
                if (!span.HasValue || span.Start >= recordSec || span.End <= 0) {
                    span.Start = recordSec * defaults[i, 0];
                    span.End = recordSec * defaults[i, 1];
                }
            }
        }

        /// <summary>
        /// Reflects current <see cref="AnalysisChartViewModel.FftSpans"/> into
        /// the source plot's <see cref="HorizontalSpan"/> plottables. Called by
        /// the mouse-move drag handler after each span mutation.
        /// </summary>
        private void ApplySpansToPlottables(AnalysisChartViewModel vm) {
            // Only the plottables created by the last RenderFftSourcePlot are moved; slots left
            // null because that span was unset at render time are skipped.
            if (!_chartParts.TryGetValue(vm, out var parts)) {
                return;
            }
            for (var i = 0; i < vm.FftSpanCount; i++) {
                var plottable = parts.Spans[i];
                if (plottable == null) {
                    continue;
                }
                plottable.X1 = vm.FftSpans[i].Start;
                plottable.X2 = vm.FftSpans[i].End;
            }
        }

        // ================================================================
        // Analysis Chart Configuration
        // ================================================================

        private void BtnSaveAnalysis_Click(object sender, RoutedEventArgs e) {
            // All tabs are written in tab order, and the success box appears once the save call
            // returns.
            RtScopeConfigService.Instance.SaveAnalysisCharts(GetAnalysisConfigs());
            _ = MessageBox.Show("Saved successfully.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnLoadAnalysis_Click(object sender, RoutedEventArgs e) {
            // Loading is refused, with a warning box, until a database is selected; stored record
            // ids are then matched against the currently bound records.
            if (!RtScopeRecordDbService.Instance.IsDatabaseSelected) {
                _ = MessageBox.Show("먼저 Settings 패널의 Database에서 DB를 선택해주세요.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            LoadAnalysisConfigs(RtScopeConfigService.Instance.GetAnalysisCharts());
            _ = MessageBox.Show("Loaded successfully.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Builds one config per tab in tab order. Enums are stored by name and the record by DbId.
        /// Every element of FftSpans is stored, including spans beyond the current count, so their
        /// positions survive a reload.
        /// </summary>
        private List<RtAnalysisChartConfig> GetAnalysisConfigs() {
            var list = new List<RtAnalysisChartConfig>();

            foreach (var c in AnalysisCharts) {
                list.Add(new RtAnalysisChartConfig {
                    Title = c.Title,
                    ChartType = c.ChartType.ToString(),
                    RecordDbId = c.SelectedRecord?.DbId,
                    RecordSource = c.RecordSource.ToString(),
                    IsRtCursorSyncEnabled = c.IsRtCursorSyncEnabled,
                    IsHoverCrossLineOn = c.IsHoverCrossLineOn,
                    IsDeltaCursorOn = c.IsDeltaCursorOn,
                    IsXAxisLinked = c.IsXAxisLinked,
                    IsAxisLocked = c.IsAxisLocked,
                    IsZeroLineOn = c.IsZeroLineOn,
                    ZeroLineAxis = c.ZeroLineAxis,
                    FftRemoveDc = c.FftRemoveDc,
                    FftWindow = c.FftWindow.ToString(),
                    FftUseDb = c.FftUseDb,
                    FftXMinText = c.FftXMinText,
                    FftXMaxText = c.FftXMaxText,
                    FftSpanCount = c.FftSpanCount,
                    FftSpans = c.FftSpans
                        .Select(s => new RtAnalysisFftSpanConfig {
                            Start = s.Start,
                            End = s.End
                        })
                        .ToList(),
                    SignalRows = c.SignalRows.Select(row => new RtAnalysisSignalRowConfig {
                        VariableName = row.VariableName,
                        ColorHex = row.ColorHex,
                        IsVisible = row.IsVisible,
                        LineWidth = row.LineWidth,
                        YAxis = row.YAxis,
                        Preprocess = row.Preprocess.ToString(),
                        Scale = row.Scale,
                        Offset = row.Offset
                    }).ToList(),
                    XySignalPairs = c.XySignalPairs.Select(pair => new RtAnalysisXySignalPairConfig {
                        XVariableName = pair.XVariableName,
                        YVariableName = pair.YVariableName,
                        ColorHex = pair.ColorHex,
                        IsVisible = pair.IsVisible,
                        LineWidth = pair.LineWidth,
                        YAxis = pair.YAxis
                    }).ToList()
                });
            }

            return list;
        }

        /// <summary>
        /// A stored "Derivative" chart type, in any letter case, maps to Waveform and sets the
        /// legacy flag, so its rows later get the Derivative preprocess. Any other unknown or null
        /// name also falls back to Waveform; the enum parse itself is case-sensitive.
        /// </summary>
        private static AnalysisChartType ParseChartType(string value, out bool legacyDerivative) {
            legacyDerivative = string.Equals(value, "Derivative", StringComparison.OrdinalIgnoreCase);
            return legacyDerivative
                ? AnalysisChartType.Waveform
                : (Enum.TryParse<AnalysisChartType>(value, out var type) ? type : AnalysisChartType.Waveform);
        }

        /// <summary>
        /// An unknown or null name falls back to no preprocessing.
        /// </summary>
        private static SignalPreprocessType ParsePreprocess(string value) {
            return Enum.TryParse<SignalPreprocessType>(value, out var type) ? type : SignalPreprocessType.None;
        }

        /// <summary>
        /// The source is restored first and the groups are rebuilt for it directly, so the
        /// record-id lookup below searches the restored source's list. An unknown source name falls
        /// back to MPU, and an unknown window name falls back to Hann.
        /// </summary>
        private void ApplyConfigToChart(AnalysisChartViewModel vm, RtAnalysisChartConfig config) {
            vm.RecordSource = Enum.TryParse<AnalysisRecordSource>(config.RecordSource, out var source)
                ? source
                : AnalysisRecordSource.Mpu;
            vm.SetAvailableGroups(BuildRecordGroups(vm.RecordSource));
            vm.IsRtCursorSyncEnabled = config.IsRtCursorSyncEnabled;
            vm.IsHoverCrossLineOn = config.IsHoverCrossLineOn;
            vm.IsDeltaCursorOn = config.IsDeltaCursorOn;
            vm.IsXAxisLinked = config.IsXAxisLinked;
            vm.IsAxisLocked = config.IsAxisLocked;
            vm.IsZeroLineOn = config.IsZeroLineOn;
            vm.ZeroLineAxis = config.ZeroLineAxis;
            vm.FftRemoveDc = config.FftRemoveDc;
            vm.FftWindow = Enum.TryParse<FftWindowType>(config.FftWindow, out var window)
                ? window
                : FftWindowType.Hann;
            vm.FftUseDb = config.FftUseDb;
            // Null range texts become empty, which the toolbar treats as an auto-fitted end.
            vm.FftXMinText = config.FftXMinText ?? "";
            vm.FftXMaxText = config.FftXMaxText ?? "";

            var cfgSpans = config.FftSpans ?? new List<RtAnalysisFftSpanConfig>();
            // As many spans are copied as both sides have; extra stored spans are ignored and
            // missing ones keep their current positions. The count is set afterwards, so a replot
            // it triggers already sees the restored positions.
            for (var i = 0; i < Math.Min(cfgSpans.Count, vm.FftSpans.Length); i++) {
                vm.FftSpans[i].Start = cfgSpans[i].Start;
                vm.FftSpans[i].End = cfgSpans[i].End;
            }
            vm.FftSpanCount = config.FftSpanCount;

            // An id with no match among the rebuilt groups passes null to SelectRecord.
            if (config.RecordDbId.HasValue) {
                var matchRecord = vm.AvailableGroups
                    .SelectMany(g => g.Records)
                    .FirstOrDefault(r => r.DbId == config.RecordDbId.Value);
                vm.SelectRecord(matchRecord);
            }

            // Only the legacy flag is used here; the chart type itself was already parsed when
            // AddChart created the view model.
            ParseChartType(config.ChartType, out var chartTypeWasLegacy);

            // Rows and pairs are added after the record is selected. Each add raises a collection
            // change, and each collection change replots the chart.
            foreach (var sig in config.SignalRows ?? new List<RtAnalysisSignalRowConfig>()) {
                vm.AddSignalRow(sig.VariableName, sig.ColorHex, sig.IsVisible, sig.LineWidth, sig.YAxis,
                    chartTypeWasLegacy ? SignalPreprocessType.Derivative : ParsePreprocess(sig.Preprocess),
                    sig.Scale, sig.Offset);
            }
            foreach (var pair in config.XySignalPairs ?? new List<RtAnalysisXySignalPairConfig>()) {
                vm.AddXySignalPair(pair.ColorHex, pair.XVariableName, pair.YVariableName, pair.IsVisible,
                    pair.LineWidth, pair.YAxis);
            }
        }

        /// <summary>
        /// Old tabs are unhooked from Chart_PropertyChanged and dropped from _chartParts before the
        /// collections are cleared, so their leftover mouse closures find no parts.
        /// </summary>
        private void LoadAnalysisConfigs(List<RtAnalysisChartConfig> configs) {
            foreach (var chart in AnalysisCharts.ToList()) {
                chart.PropertyChanged -= Chart_PropertyChanged;
                _chartParts.Remove(chart);
            }
            AnalysisCharts.Clear();
            ChartTabControl.Items.Clear();

            // The flag keeps restored sync flags from raising RtCursorOnRequested, and the finally
            // block resets it even if a restore throws. A null or empty list still leaves one
            // default chart.
            _restoringConfigs = true;
            try {
                if (configs == null || configs.Count == 0) {
                    AddChart();
                    return;
                }

                foreach (var config in configs) {
                    AddChart(config);
                }
            } finally {
                _restoringConfigs = false;
            }
        }

        // ================================================================
        // Dynamic Charting Logic
        // ================================================================

        private bool _restoringConfigs = false;
        /// <summary>
        /// The counter only ever grows and is used only for default "Chart N" titles, so numbers
        /// continue across deletes and loads rather than reusing freed ones.
        /// </summary>
        private int _chartCounter = 0;
        /// <summary>
        /// Suppresses replots while SeedSignalTransform sets row properties, so a variable-name
        /// change causes one replot instead of one per seeded property.
        /// </summary>
        private bool _seedingRowTransform = false;

        /// <summary>
        /// A view model whose tab content has not been built yet has no plot control and is
        /// skipped. Any chart type outside the three listed cases draws nothing.
        /// </summary>
        private void PlotChart(AnalysisChartViewModel vm) {
            if (vm.PlotControl == null) {
                return;
            }

            switch (vm.ChartType) {
                case AnalysisChartType.Waveform:
                    PlotWaveformChart(vm);
                    break;
                case AnalysisChartType.XY:
                    PlotXyChart(vm);
                    break;
                case AnalysisChartType.FFT:
                    PlotFftChart(vm);
                    break;
            }
        }

        /// <summary>
        /// Creates one pane's detached hover marker pair on <paramref name="pane"/>.
        /// Kept hidden until <see cref="AnalysisChartViewModel.IsHoverCrossLineOn"/>
        /// engages and the mouse moves over the pane.
        /// </summary>
        private static void CreateHoverCrossLine(ChartPane pane, bool labelBold) {
            // Called after each render has cleared the plot, so every redraw adds a fresh hidden
            // crosshair and label in place of the ones Clear removed.
            if (pane?.Plot == null) {
                return;
            }

            var cross = pane.Plot.Plot.Add.Crosshair(0, 0);
            cross.IsVisible = false;
            cross.MarkerShape = MarkerShape.FilledSquare;
            cross.MarkerSize = 12;
            cross.LineWidth = 1;
            cross.LinePattern = LinePattern.Dotted;
            cross.HorizontalLine.ExcludeFromLegend = true;
            cross.VerticalLine.ExcludeFromLegend = true;
            cross.FontBold = labelBold;

            // The index label sits 8 px right of and 8 px above the marker point.
            var label = pane.Plot.Plot.Add.Text("", 0, 0);
            label.IsVisible = false;
            label.LabelBold = labelBold;
            label.OffsetX = 8;
            label.OffsetY = -8;

            pane.HoverCrosshair = cross;
            pane.HoverLabel = label;
        }

        /// <summary>
        /// Returns null for an unknown view model or for an index outside 0..1, the two panes every
        /// tab has.
        /// </summary>
        private ChartPane GetPane(AnalysisChartViewModel vm, int index) {
            return _chartParts.TryGetValue(vm, out var parts)
                   && index >= 0 && index < parts.Panes.Length
                ? parts.Panes[index]
                : null;
        }

        /// <summary>
        /// Refreshes every plot currently in the chart's layout.
        /// </summary>
        private void RefreshAllPanes(AnalysisChartViewModel vm) {
            if (!_chartParts.TryGetValue(vm, out var parts)) {
                return;
            }
            foreach (var plot in EnumerateVisiblePlots(vm, parts)) {
                plot.Refresh();
            }
        }

        /// <summary>
        /// Moves the pane's hover marker to the series point nearest the mouse
        /// and labels it with its value and sample index.
        /// </summary>
        private void UpdateHoverCrossLine(AnalysisChartViewModel vm, ChartPane pane, Point mousePos) {
            // Does nothing until the crosshair and label exist; otherwise it picks the nearest
            // point and reshows the marker, refreshing the plot on every path.
            var cross = pane?.HoverCrosshair;
            var label = pane?.HoverLabel;
            if (cross == null || label == null || pane.Plot == null) {
                return;
            }

            var targetPlot = pane.Plot;
            var series = pane.HoverSeries;
            if (series == null || series.Count == 0) {
                cross.IsVisible = false;
                label.IsVisible = false;
                targetPlot.Refresh();
                return;
            }

            var xAtMouse = targetPlot.Plot.GetCoordinates(
                new Pixel((float)mousePos.X, (float)mousePos.Y)).X;

            string seriesLabel = null;
            double bestX = 0, bestY = 0;
            Color bestColor = default;
            bool bestIsTime = false;
            int bestIndex = 0;
            // Closest series by pixel distance: every series carries its own
            // vertical axis, so the distance and the picked point share one
            // pixel space.
            var bestPixelDistance = float.MaxValue;
            IYAxis bestYAxis = null;
            var xAxis = targetPlot.Plot.Axes.Bottom;

            Pixel PixelOf(HoverSeries s, double x, double y)
                => targetPlot.Plot.GetPixel(new Coordinates(x, y), xAxis,
                    s.YAxis ?? targetPlot.Plot.Axes.Left);

            // For a time-indexed series the sample is chosen from X alone by rounding, and then
            // only its vertical pixel distance to the mouse is compared. For example, period 0.001
            // s and mouse X 0.0127 give sample 13 at 0.013 s, clamped into the data.
            foreach (var s in series) {
                if (s.IsTimeIndexed) {
                    if (s.Ys == null || s.Ys.Length == 0 || s.PeriodSec <= 0) {
                        continue;
                    }
                    var sampleIndex = (int)Math.Round(xAtMouse / s.PeriodSec);
                    sampleIndex = Math.Max(0, Math.Min(s.Ys.Length - 1, sampleIndex));
                    var pointX = sampleIndex * s.PeriodSec;
                    var pointY = s.Ys[sampleIndex];

                    var pixelDistance = Math.Abs(PixelOf(s, pointX, pointY).Y - (float)mousePos.Y);
                    if (pixelDistance < bestPixelDistance) {
                        bestPixelDistance = pixelDistance;
                        seriesLabel = s.Label;
                        bestX = pointX;
                        bestY = pointY;
                        bestColor = s.Color;
                        bestIsTime = true;
                        // IndexOffset is added so an XY point cropped by cursor sync reports its
                        // index in the full record; for waveforms the offset is 0.
                        bestIndex = s.IndexOffset + sampleIndex;
                        bestYAxis = s.YAxis;
                    }
                } else if (s.Xs != null && s.Ys != null) {
                    var len = Math.Min(s.Xs.Length, s.Ys.Length);
                    for (var i = 0; i < len; i++) {
                        var pixel = PixelOf(s, s.Xs[i], s.Ys[i]);
                        var dx = pixel.X - (float)mousePos.X;
                        var dy = pixel.Y - (float)mousePos.Y;
                        var pixelDistance = (float)Math.Sqrt(dx * dx + dy * dy);
                        if (pixelDistance < bestPixelDistance) {
                            bestPixelDistance = pixelDistance;
                            seriesLabel = s.Label;
                            bestX = s.Xs[i];
                            bestY = s.Ys[i];
                            bestColor = s.Color;
                            bestIsTime = false;
                            bestIndex = s.IndexOffset + i;
                            bestYAxis = s.YAxis;
                        }
                    }
                }
            }

            // No series had usable data, so the marker and label are hidden.
            if (seriesLabel == null) {
                cross.IsVisible = false;
                label.IsVisible = false;
                targetPlot.Refresh();
                return;
            }

            // Only the vertical-line (X) label switches between time and value digits; the
            // horizontal-line (Y) label always uses value digits.
            var digits = bestIsTime ? CursorTimeDecimalPlaces : CursorValueDecimalPlaces;
            var markerYAxis = bestYAxis ?? targetPlot.Plot.Axes.Left;
            // The marker and label are moved onto the chosen series' axis, so a right-axis series
            // gets its marker drawn on its own curve.
            cross.Axes.YAxis = markerYAxis;
            label.Axes.YAxis = markerYAxis;

            cross.IsVisible = true;
            cross.Position = new Coordinates(bestX, bestY);
            cross.LineColor = bestColor;
            cross.MarkerFillColor = bestColor;
            cross.MarkerLineColor = bestColor;
            cross.HorizontalLine.LabelText = bestY.ToString("F" + CursorValueDecimalPlaces, CultureInfo.InvariantCulture);
            cross.HorizontalLine.LabelBackgroundColor = bestColor;
            cross.HorizontalLine.LabelFontColor = Colors.White;

            cross.VerticalLine.LabelText = bestX.ToString("F" + digits, CultureInfo.InvariantCulture);
            cross.VerticalLine.LabelBackgroundColor = bestColor;
            cross.VerticalLine.LabelFontColor = Colors.White;

            label.IsVisible = true;
            label.Location = cross.Position;
            label.LabelText = $"Index: {bestIndex}";
            label.LabelFontColor = bestColor;

            targetPlot.Refresh();
        }

        /// <summary>
        /// Hides the markers on every pane of the tab but does not refresh; the callers refresh the
        /// plots themselves.
        /// </summary>
        private void HideHoverCrossLine(AnalysisChartViewModel vm) {
            if (!_chartParts.TryGetValue(vm, out var parts)) {
                return;
            }
            foreach (var pane in parts.Panes) {
                if (pane.HoverCrosshair != null) {
                    pane.HoverCrosshair.IsVisible = false;
                }
                if (pane.HoverLabel != null) {
                    pane.HoverLabel.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// Passes null through when there is no record; otherwise the record decides the lookup,
        /// and callers treat null or empty data as a row to skip.
        /// </summary>
        private static double[] FindAnalysisSignalData(IAnalysisRecord record, string variableName) {
            return record?.GetSignalData(variableName);
        }

        /// <summary>
        /// Builds the legend text. A derivative is shown as "d(name)/dt". Scale is appended when it
        /// is not 1 and offset when it is not 0, so Scale 2 with Offset −0.5 gives "name ×2 -0.5",
        /// and Offset 3 adds " +3". Spectrum legends pass false, since spectra are computed without
        /// scale and offset.
        /// </summary>
        private static string BuildSignalLabel(AnalysisSignalRow row, bool withScaleOffset) {
            var label = row.Preprocess == SignalPreprocessType.Derivative ? $"d({row.VariableName})/dt" : row.VariableName;
            if (!withScaleOffset) {
                return label;
            }
            var ci = CultureInfo.InvariantCulture;
            if (row.Scale != 1.0) {
                label += " ×" + row.Scale.ToString("G", ci);
            }
            if (row.Offset != 0.0) {
                label += (row.Offset > 0 ? " +" : " ") + row.Offset.ToString("G", ci);
            }
            return label;
        }

        /// <summary>
        /// Redraws the main pane from scratch: signal rows, zero lines, hover series, fit, then the
        /// Δ cursor and readouts.
        /// </summary>
        private void PlotWaveformChart(AnalysisChartViewModel vm) {
            vm.PlotControl.Plot.Clear();
            vm.PlotControl.Plot.Title("");
            var series = new List<HoverSeries>();
            var anyPlotted = false;
            var anyRightAssigned = false;

            if (vm.SelectedRecord != null) {
                var recordPeriodSec = vm.SelectedRecord.PeriodMs / 1000.0;
                foreach (var row in vm.SignalRows) {
                    // Hidden rows, rows without a variable name, and rows whose data is missing or
                    // empty are left out of the plot and the hover list.
                    if (!row.IsVisible || string.IsNullOrWhiteSpace(row.VariableName)) {
                        continue;
                    }
                    var data = FindAnalysisSignalData(vm.SelectedRecord, row.VariableName);
                    if (data == null || data.Length == 0) {
                        continue;
                    }

                    anyPlotted = true;
                    // Preprocessing runs first and receives the period for time-based operations;
                    // scale and offset are applied to its result.
                    var processed = AnalysisMath.ApplyPreprocess(data, recordPeriodSec, row.Preprocess);
                    processed = AnalysisMath.ApplyScaleOffset(processed, row.Scale, row.Offset);

                    // The sample period is the X spacing, so X runs in seconds from 0 for each
                    // signal.
                    var signal = vm.PlotControl.Plot.Add.Signal(processed, recordPeriodSec);
                    signal.Color = ScopeVisuals.ToScottColor(row.MediaColor);
                    signal.LineWidth = row.LineWidth;
                    signal.LegendText = BuildSignalLabel(row, withScaleOffset: true);

                    IYAxis yAxis = null;
                    // Right-axis rows share the plot's single right axis, which is re-styled for
                    // the theme each time it is fetched.
                    if (AnalysisAxis.IsRight(row.YAxis)) {
                        yAxis = GetRightAxis(vm.PlotControl.Plot);
                        signal.Axes.YAxis = yAxis;
                        anyRightAssigned = true;
                    }

                    // The hover list keeps the processed, scaled values, so the hover marker and
                    // row readouts show exactly what is drawn.
                    series.Add(new HoverSeries {
                        Label = signal.LegendText,
                        Ys = processed,
                        PeriodSec = recordPeriodSec,
                        Color = signal.Color,
                        IsTimeIndexed = true,
                        YAxis = yAxis,
                        SourceRow = row
                    });
                }
            }

            vm.PlotControl.Plot.Axes.Bottom.Label.Text = anyPlotted ? "Time (s)" : "";
            vm.PlotControl.Plot.Axes.Left.Label.Text = anyPlotted ? "Value" : "";
            vm.PlotControl.Plot.Legend.IsVisible = anyPlotted && GlobalSettings.IsSignalLabelVisible;
            // The flag passed here lets a right zero line appear only when some signal actually
            // uses the right axis.
            AddZeroLines(vm, vm.PlotControl.Plot, anyRightAssigned);

            var pane = GetPane(vm, 0);
            CreateHoverCrossLine(pane, GlobalSettings.CursorLabelBold);
            if (pane != null) {
                pane.HoverSeries = series;
            }

            // Fitting runs after every plottable is added, so the fitted range includes the zero
            // lines and markers.
            ApplyAutoFit(vm, vm.PlotControl.Plot);

            if (pane != null) {
                // The Δ cursor reads its allowed range from HoverSeries, so it has to be created
                // after the series list is assigned.
                CreateDeltaCursor(vm, pane);
                UpdateSignalRowReadouts(vm, pane, includePeak: true);
            }

            vm.PlotControl.Refresh();
        }

        private void PlotXyChart(AnalysisChartViewModel vm) {
            vm.PlotControl.Plot.Clear();
            vm.PlotControl.Plot.Title("");
            var series = new List<HoverSeries>();
            var anyPlotted = false;

            if (vm.SelectedRecord != null) {
                var recordPeriodSec = vm.SelectedRecord.PeriodMs / 1000.0;
                // Cropping applies only when the chart type and source support sync, the toggle is
                // on, the parent's cursor is on, and the record has a positive period.
                var syncActive = SupportsRtCursorSync(vm.ChartType, vm.RecordSource)
                                  && vm.IsRtCursorSyncEnabled
                                  && IsRtCursorOn
                                  && recordPeriodSec > 0;
                // The cursors may come in either order; the window always runs from the smaller to
                // the larger time.
                var cursorMinSec = Math.Min(CursorA, CursorB);
                var cursorMaxSec = Math.Max(CursorA, CursorB);

                foreach (var pair in vm.XySignalPairs) {
                    if (!pair.IsVisible || string.IsNullOrWhiteSpace(pair.XVariableName)
                        || string.IsNullOrWhiteSpace(pair.YVariableName)) {
                        continue;
                    }
                    var xData = FindAnalysisSignalData(vm.SelectedRecord, pair.XVariableName);
                    var yData = FindAnalysisSignalData(vm.SelectedRecord, pair.YVariableName);
                    if (xData == null || yData == null || xData.Length == 0 || yData.Length == 0) {
                        continue;
                    }

                    // Time cursors are evaluated against the shared time axis: keep
                    // only the samples whose timestamps fall inside the cursor
                    // window, over the length both signals have.
                    var commonLen = Math.Min(xData.Length, yData.Length);
                    // Both window ends are inclusive. For example, period 0.001 s and cursors at
                    // 0.0104 and 0.0207 s give start ceil(10.4) = 11 and end floor(20.7) + 1 = 21,
                    // so samples 11 through 20. A window past the data collapses to empty and the
                    // pair is skipped.
                    var startIndex = 0;
                    var endIndex = commonLen;
                    if (syncActive) {
                        startIndex = Math.Max(0, (int)Math.Ceiling(cursorMinSec / recordPeriodSec));
                        endIndex = Math.Min(commonLen, (int)Math.Floor(cursorMaxSec / recordPeriodSec) + 1);
                        if (endIndex < startIndex) {
                            endIndex = startIndex;
                        }
                    }
                    var xValues = xData.Skip(startIndex).Take(endIndex - startIndex).ToArray();
                    var yValues = yData.Skip(startIndex).Take(endIndex - startIndex).ToArray();
                    if (xValues.Length == 0 || yValues.Length == 0) {
                        continue;
                    }

                    var scatter = vm.PlotControl.Plot.Add.Scatter(xValues, yValues);
                    scatter.Color = ScopeVisuals.ToScottColor(pair.MediaColor);
                    scatter.LineWidth = pair.LineWidth;
                    scatter.LegendText = $"{pair.YVariableName} vs {pair.XVariableName}";
                    anyPlotted = true;

                    IYAxis yAxis = null;
                    if (AnalysisAxis.IsRight(pair.YAxis)) {
                        yAxis = GetRightAxis(vm.PlotControl.Plot);
                        scatter.Axes.YAxis = yAxis;
                    }

                    series.Add(new HoverSeries {
                        Label = scatter.LegendText,
                        Xs = xValues,
                        Ys = yValues,
                        Color = scatter.Color,
                        IsTimeIndexed = false,
                        IndexOffset = startIndex,
                        YAxis = yAxis
                    });
                }
            }

            // XY charts get no zero lines and no Δ cursor, only the hover marker.
            vm.PlotControl.Plot.Axes.Bottom.Label.Text = anyPlotted ? "X" : "";
            vm.PlotControl.Plot.Axes.Left.Label.Text = anyPlotted ? "Y" : "";
            vm.PlotControl.Plot.Legend.IsVisible = anyPlotted && GlobalSettings.IsSignalLabelVisible;

            var pane = GetPane(vm, 0);
            CreateHoverCrossLine(pane, GlobalSettings.CursorLabelBold);
            if (pane != null) {
                pane.HoverSeries = series;
            }

            ApplyAutoFit(vm, vm.PlotControl.Plot);
            vm.PlotControl.Refresh();
        }

        private void PlotFftChart(AnalysisChartViewModel vm) {
            // Spans are seeded before anything is drawn, so the source plot and the spectra use
            // the same positions. Only spectra up to FftSpanCount are redrawn, and a hidden second
            // pane keeps its old content.
            EnsureFftSpansInitialized(vm);
            RenderFftSourcePlot(vm);
            for (var i = 0; i < vm.FftSpanCount; i++) {
                RenderFftSpectrum(vm, i);
            }
        }

        /// <summary>
        /// Always returns the plot's one right axis, setting tick and label colours from the
        /// current theme on each call.
        /// </summary>
        private ScottPlot.IYAxis GetRightAxis(Plot plot) {
            var axis = plot.Axes.Right;
            var color = _currentTheme == "Dark" ? Colors.White : Colors.Black;
            axis.TickLabelStyle.ForeColor = color;
            axis.MajorTickStyle.Color = color;
            axis.MinorTickStyle.Color = color;
            return axis;
        }

        /// <summary>
        /// The fill is a resource reference to the system border brush, so the separator follows
        /// system colour changes. The horizontal variant replaces the default margin with a thinner
        /// one.
        /// </summary>
        private static Rectangle CreateToolbarSeparator(bool vertical) {
            var separator = new Rectangle {
                Margin = new Thickness(6, 4, 6, 4)
            };
            if (vertical) {
                separator.Width = 1;
            } else {
                separator.Height = 1;
                separator.Margin = new Thickness(0, 2, 0, 2);
            }
            separator.SetResourceReference(Shape.FillProperty, SystemColors.ActiveBorderBrushKey);
            return separator;
        }

        /// <summary>
        /// Shared "lit" look for the chart toolbar's toggle buttons — green with
        /// white text while checked.
        /// </summary>
        private static readonly Style _toggleOnStyle = CreateToggleOnStyle();

        private static Style CreateToggleOnStyle() {
            // The brush is frozen so the one static style can be shared by every toggle button in
            // every tab.
            var onBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(67, 160, 71));
            onBrush.Freeze();
            var style = new Style(typeof(System.Windows.Controls.Primitives.ToggleButton));
            var trigger = new Trigger {
                Property = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                Value = true
            };
            trigger.Setters.Add(new Setter(Control.BackgroundProperty, onBrush));
            trigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            style.Triggers.Add(trigger);
            return style;
        }

        /// <summary>
        /// Two-way binding to the named view-model property keeps the button and the flag in step
        /// in both directions, so a flag restored from config lights the button too.
        /// </summary>
        private static System.Windows.Controls.Primitives.ToggleButton CreateToggleButton(
                AnalysisChartViewModel vm, string propertyName, string content, double width, string toolTip) {
            var button = new System.Windows.Controls.Primitives.ToggleButton {
                Content = content,
                Width = width,
                Height = 28,
                Margin = new Thickness(2),
                VerticalAlignment = VerticalAlignment.Center,
                Style = _toggleOnStyle,
                ToolTip = toolTip
            };
            button.SetBinding(
                System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                new Binding(propertyName) { Source = vm, Mode = BindingMode.TwoWay });
            return button;
        }

        /// <summary>
        /// Keeps the current zoom level when <see cref="AnalysisChartViewModel.IsAxisLocked"/>
        /// is set, otherwise fits the plot to the data every time the chart is drawn.
        /// </summary>
        private static void ApplyAutoFit(AnalysisChartViewModel vm, Plot plot) {
            // Unused right-axis styling is cleared before any fitting. With the axis lock on, the
            // current zoom is kept.
            ScopeVisuals.ClearUnusedRightAxis(plot);
            if (!vm.IsAxisLocked) {
                plot.Axes.AutoScale();
            }
        }

        /// <summary>
        /// Adds the Y=0 reference line(s) for a chart on the axis chosen by
        /// <see cref="AnalysisChartViewModel.ZeroLineAxis"/>, sharing the right
        /// axis instance with the series drawn on it. The right line is skipped
        /// when no signal landed on the right axis (no real scale to anchor against).
        /// </summary>
        private void AddZeroLines(AnalysisChartViewModel vm, Plot plot, bool hasRightAxisSignal) {
            // For example, "Y-Both" with no right-axis signal draws only the left line.
            if (!vm.IsZeroLineOn || !SupportsZeroLine(vm.ChartType)) {
                return;
            }
            if (AnalysisAxis.ZeroLineUsesLeft(vm.ZeroLineAxis)) {
                AddZeroLine(plot, null);
            }
            if (AnalysisAxis.ZeroLineUsesRight(vm.ZeroLineAxis) && hasRightAxisSignal) {
                AddZeroLine(plot, GetRightAxis(plot));
            }
        }

        private void AddZeroLine(Plot plot, IYAxis yAxis) {
            // Drawn faint (45% alpha) and dashed, excluded from the legend and without a label. A
            // null axis leaves the line on the default left axis.
            var line = plot.Add.HorizontalLine(0);
            var color = _currentTheme == "Dark" ? Colors.White : Colors.Black;
            line.Color = color.WithAlpha(0.45);
            line.LineWidth = 1;
            line.LinePattern = LinePattern.Dashed;
            line.Text = "";
            line.ExcludeFromLegend = true;
            if (yAxis != null) {
                line.Axes.YAxis = yAxis;
            }
        }

        /// <summary>
        /// Translates a span in seconds into a half-open
        /// <c>[startIndex, endExclusive)</c> sample range over the given record.
        /// The chosen range is what the FFT actually receives.
        /// </summary>
        private static void GetFftSpanIndices(
                AnalysisFftSpan span,
                int sampleCount,
                double periodSec,
                out int start,
                out int endExclusive) {

            // Defaults to the whole record when there is no span, the span is unset, or the period
            // is not positive.
            start = 0;
            endExclusive = sampleCount;

            if (span == null || !span.HasValue || periodSec <= 0) {
                return;
            }

            // Both span ends are inclusive in time. For example, span 0.35–0.65 s at period 0.001
            // s over 1000 samples gives start 350 and endExclusive 651, so 301 samples. A span
            // starting past the data yields an empty range.
            start = Math.Max(0, (int)Math.Ceiling(span.Start / periodSec));
            endExclusive = Math.Min(sampleCount, (int)Math.Floor(span.End / periodSec) + 1);
            if (endExclusive < start) {
                endExclusive = start;
            }
        }

        /// <summary>
        /// Renders the chart's original-signal plot with span 1 and span 2
        /// overlaid in different colours; it is the coordinate reference for
        /// dragging the spans. No Fourier transform is taken on this plot
        /// itself; each spectrum pane renders the DFT of its own span.
        /// </summary>
        private void RenderFftSourcePlot(AnalysisChartViewModel vm) {
            // Does nothing when the tab content is missing.
            if (!_chartParts.TryGetValue(vm, out var parts) || parts.SourcePlot == null) {
                return;
            }
            var plot = parts.SourcePlot.Plot;
            plot.Clear();

            // Clear removed the old span plottables, so their references are dropped before the
            // drag code can touch them.
            for (var i = 0; i < parts.Spans.Length; i++) {
                parts.Spans[i] = null;
            }

            var anyPlotted = false;
            var anyRightAssigned = false;
            if (vm.SelectedRecord != null) {
                var recordPeriodSec = vm.SelectedRecord.PeriodMs / 1000.0;
                foreach (var row in vm.SignalRows) {
                    if (!row.IsVisible || string.IsNullOrWhiteSpace(row.VariableName)) {
                        continue;
                    }
                    var data = FindAnalysisSignalData(vm.SelectedRecord, row.VariableName);
                    if (data == null || data.Length == 0) {
                        continue;
                    }

                    // The same preprocessing, scale and offset as the Waveform view, so the source
                    // plot matches what a Waveform chart would show.
                    var processed = AnalysisMath.ApplyPreprocess(data, recordPeriodSec, row.Preprocess);
                    processed = AnalysisMath.ApplyScaleOffset(processed, row.Scale, row.Offset);
                    var signal = plot.Add.Signal(processed, recordPeriodSec);
                    signal.Color = ScopeVisuals.ToScottColor(row.MediaColor);
                    signal.LineWidth = row.LineWidth;
                    signal.LegendText = BuildSignalLabel(row, withScaleOffset: true);
                    if (AnalysisAxis.IsRight(row.YAxis)) {
                        signal.Axes.YAxis = GetRightAxis(plot);
                        anyRightAssigned = true;
                    }
                    anyPlotted = true;
                }
            }

            for (var i = 0; i < vm.FftSpanCount; i++) {
                var span = vm.FftSpans[i];
                if (!span.HasValue) {
                    continue;
                }
                // Unset spans are not drawn and leave their slot null. Dragging itself is handled
                // by HookFftSpanDrag, which updates the view model and these plottables.
                var plottable = plot.Add.HorizontalSpan(span.Start, span.End);
                plottable.LegendText = $"Span {i + 1}";
                plottable.IsDraggable = true;
                plottable.IsResizable = true;
                plottable.FillStyle.Color = _fftSpanColors[i].WithAlpha(0.20);
                plottable.LineStyle.Color = _fftSpanColors[i];
                parts.Spans[i] = plottable;
            }

            plot.Axes.Bottom.Label.Text = anyPlotted ? "Time (s)" : "";
            plot.Axes.Left.Label.Text = anyPlotted ? "Value" : "";
            plot.Legend.IsVisible = anyPlotted && GlobalSettings.IsSignalLabelVisible;

            // Zero lines in FFT mode go only on this plot, never on the spectra.
            AddZeroLines(vm, plot, anyRightAssigned);
            ApplyAutoFit(vm, plot);
            parts.SourcePlot.Refresh();
        }

        /// <summary>
        /// Renders a single spectrum pane (span <paramref name="spanIndex"/>):
        /// applies the preprocess + DC + window (+ dB) on that span's own
        /// sub-array and draws each visible signal's positive-frequency
        /// spectrum with its own colour.
        /// </summary>
        private void RenderFftSpectrum(AnalysisChartViewModel vm, int spanIndex) {
            // Pane index and span index are the same: pane 0 shows span 1 and pane 1 shows span 2.
            var pane = GetPane(vm, spanIndex);
            if (pane?.Plot == null) {
                return;
            }
            var plot = pane.Plot.Plot;
            plot.Clear();

            var series = new List<HoverSeries>();
            var maxSpectrumLength = 0;
            var sampleIntervalSec = 0.0;

            if (vm.SelectedRecord != null) {
                var recordPeriodSec = vm.SelectedRecord.PeriodMs / 1000.0;
                sampleIntervalSec = recordPeriodSec;

                foreach (var row in vm.SignalRows) {
                    if (!row.IsVisible || string.IsNullOrWhiteSpace(row.VariableName)) {
                        continue;
                    }

                    var data = FindAnalysisSignalData(vm.SelectedRecord, row.VariableName);
                    if (data == null || data.Length == 0) {
                        continue;
                    }

                    // Preprocessing runs on the whole signal before slicing, so a derivative at
                    // the span edges uses neighbouring samples from outside the span. Scale and
                    // offset are not applied to spectra.
                    var processed = AnalysisMath.ApplyPreprocess(data, recordPeriodSec, row.Preprocess);

                    // Each pane transforms only its own span's samples,
                    // a half-open [start, endExclusive) range.
                    GetFftSpanIndices(vm.FftSpans[spanIndex], processed.Length, recordPeriodSec,
                        out var startIndex, out var endExclusive);

                    // A span covering the whole record reuses the processed array instead of
                    // copying it.
                    var spanData = (startIndex == 0 && endExclusive == processed.Length)
                        ? processed
                        : processed.Skip(startIndex).Take(endExclusive - startIndex).ToArray();

                    double[] freqs;
                    double[] magnitudes;
                    // The transform applies DC removal and the window to the span samples; a row
                    // whose transform yields no frequency bins is left out.
                    AnalysisMath.Fft(spanData, recordPeriodSec, vm.FftRemoveDc, vm.FftWindow, out freqs, out magnitudes);

                    if (freqs.Length == 0) {
                        continue;
                    }
                    // The longest span sample count over all rows is kept; it decides the axis
                    // labels and the Δf in the title.
                    maxSpectrumLength = Math.Max(maxSpectrumLength, spanData.Length);

                    var displayMagnitudes = vm.FftUseDb
                        ? AnalysisMath.ToDecibel(magnitudes)
                        : magnitudes;

                    var signal = plot.Add.SignalXY(freqs, displayMagnitudes);
                    signal.Color = ScopeVisuals.ToScottColor(row.MediaColor);
                    signal.LineWidth = row.LineWidth;
                    signal.LegendText = BuildSignalLabel(row, withScaleOffset: false);
                    IYAxis fftYAxis = null;
                    if (AnalysisAxis.IsRight(row.YAxis)) {
                        fftYAxis = GetRightAxis(plot);
                        signal.Axes.YAxis = fftYAxis;
                    }

                    series.Add(new HoverSeries {
                        Label = signal.LegendText,
                        Xs = freqs,
                        Ys = displayMagnitudes,
                        Color = signal.Color,
                        IsTimeIndexed = false,
                        YAxis = fftYAxis,
                        SourceRow = row
                    });
                }
            }

            var anyPlotted = maxSpectrumLength > 0;
            plot.Axes.Bottom.Label.Text = anyPlotted ? "Frequency (Hz)" : "";
            plot.Axes.Left.Label.Text = anyPlotted ? (vm.FftUseDb ? "Magnitude (dB)" : "Magnitude") : "";
            plot.Legend.IsVisible = anyPlotted && GlobalSettings.IsSignalLabelVisible;

            var titleText = "";
            var span = vm.FftSpans[spanIndex];
            if (span.HasValue) {
                titleText = $"Span {spanIndex + 1}: {span.Start:F3} - {span.End:F3} s";
                // Δf is 1 / (N · dt). For example, N = 301 and dt = 0.001 s give 1 / 0.301 ≈ 3.322
                // Hz.
                if (maxSpectrumLength > 1 && sampleIntervalSec > 0) {
                    titleText += $"   (Δf {1.0 / (maxSpectrumLength * sampleIntervalSec):F3} Hz)";
                }
            }
            plot.Title(titleText);
            // The title colour matches that span's colour on the source plot.
            plot.Axes.Title.Label.ForeColor = _fftSpanColors[spanIndex];

            CreateHoverCrossLine(pane, GlobalSettings.CursorLabelBold);
            pane.HoverSeries = series;

            // This replaces the plain fit used by the other views, so the user's X min/max apply
            // on every redraw.
            ApplyFftXAxisLimits(vm, plot);

            // Only the first spectrum pane carries the Δ cursor and fills the row readouts; the
            // second pane never does.
            if (spanIndex == 0) {
                CreateDeltaCursor(vm, pane);
                UpdateSignalRowReadouts(vm, pane, includePeak: true);
            }
            pane.Plot.Refresh();
        }

        /// <summary>
        /// Creates the pane's Δ cursor pair from the ViewModel-owned
        /// positions, seeding fresh positions when the saved ones no longer
        /// lie inside the shown range — a record swap seldom leaves a
        /// position inside every signal's x extent. FFT/Waveform only, and
        /// only while the corresponding toggle is on.
        /// </summary>
        private void CreateDeltaCursor(AnalysisChartViewModel vm, ChartPane pane) {
            // Any previous pair is always removed first, so turning the cursor off or changing
            // mode leaves no stale lines.
            pane.DeltaCursor.RemoveFrom(pane.Plot);
            if (!SupportsDeltaCursor(vm.ChartType) || !vm.IsDeltaCursorOn) {
                return;
            }

            if (!TryGetCursorXRange(pane, out var min, out var max)) {
                return;
            }

            // Positions outside the range, or two equal positions, are reseeded at one third and
            // two thirds. For example, a range of 0–2 s gives 0.667 and 1.333 s.
            if (vm.DeltaCursorX1 < min || vm.DeltaCursorX1 > max
                || vm.DeltaCursorX2 < min || vm.DeltaCursorX2 > max
                || vm.DeltaCursorX1 == vm.DeltaCursorX2) {
                var span = max - min;
                vm.DeltaCursorX1 = min + span / 3.0;
                vm.DeltaCursorX2 = min + span * 2.0 / 3.0;
            }

            // Line width, pattern and label weight come from the global settings, so a settings
            // change restyles the cursor on the next replot.
            pane.DeltaCursor.Create(pane.Plot, vm.DeltaCursorX1, vm.DeltaCursorX2,
                GlobalSettings.CursorLineWidth,
                ScopeVisuals.ToLinePattern(GlobalSettings.CursorStyle),
                GlobalSettings.CursorLabelBold);
            UpdateDeltaCursorLabels(vm, pane);
        }

        /// <summary>
        /// Takes the union of the X extents of all usable series: time-indexed ones span 0 to
        /// (n−1)·period, others use their first and last X. It returns false when nothing is usable
        /// or the union has zero width.
        /// </summary>
        private static bool TryGetCursorXRange(ChartPane pane, out double min, out double max) {
            min = double.MaxValue;
            max = double.MinValue;
            if (pane?.HoverSeries == null) {
                return false;
            }
            foreach (var series in pane.HoverSeries) {
                double sMin, sMax;
                if (series.IsTimeIndexed) {
                    if (series.Ys == null || series.Ys.Length == 0 || series.PeriodSec <= 0) {
                        continue;
                    }
                    sMin = 0;
                    sMax = (series.Ys.Length - 1) * series.PeriodSec;
                } else {
                    if (series.Xs == null || series.Xs.Length == 0) {
                        continue;
                    }
                    sMin = series.Xs[0];
                    sMax = series.Xs[series.Xs.Length - 1];
                }
                if (sMin < min) {
                    min = sMin;
                }
                if (sMax > max) {
                    max = sMax;
                }
            }
            return max > min;
        }

        /// <summary>
        /// Fills each series row's A/B columns with the sample value at the
        /// two delta-cursor positions. Cleared when the cursor is toggled off
        /// so stale numbers don't linger.
        /// </summary>
        private void UpdateDeltaCursorRowValues(AnalysisChartViewModel vm, ChartPane pane) {
            // Skips the peak and min/max scan, so dragging the cursor leaves those columns as
            // computed at render time.
            UpdateSignalRowReadouts(vm, pane, includePeak: false);
        }

        /// <summary>
        /// Refreshes the Chart Configuration table's per-row readouts: A/B
        /// sample values at the delta cursors, clearing them when the cursor is
        /// toggled off, and optionally the peak / min / max columns (computed
        /// once at render time over the shown range).
        /// </summary>
        private void UpdateSignalRowReadouts(AnalysisChartViewModel vm, ChartPane pane, bool includePeak) {
            // Every row is cleared first, so rows not drawn on this pane, whether hidden or
            // without data, end up blank.
            var supports = SupportsDeltaCursor(vm.ChartType);
            var active = supports && vm.IsDeltaCursorOn;
            var timeAxis = IsDeltaCursorTimeAxis(vm.ChartType);

            foreach (var row in vm.SignalRows) {
                row.CursorAText = "";
                row.CursorBText = "";
                if (includePeak) {
                    row.PeakFreqText = "";
                    row.PeakValueText = "";
                    row.MinValueText = "";
                    row.MaxValueText = "";
                }
            }

            // XY charts, and panes without a series list, stop here after the clearing.
            if (!supports || pane?.HoverSeries == null) {
                return;
            }

            var fmt = "F" + CursorValueDecimalPlaces;
            var ci = CultureInfo.InvariantCulture;

            // Only series tied to a signal row write back; in FFT mode the readouts come from span
            // 1's spectrum.
            foreach (var s in pane.HoverSeries) {
                if (s.SourceRow == null) {
                    continue;
                }
                if (active) {
                    s.SourceRow.CursorAText = FormatValueAt(s, vm.DeltaCursorX1, fmt, ci);
                    s.SourceRow.CursorBText = FormatValueAt(s, vm.DeltaCursorX2, fmt, ci);
                }
                if (includePeak) {
                    FillRowStats(s, timeAxis, fmt, ci);
                }
            }
        }

        /// <summary>
        /// A single pass finds the first maximum and the first minimum. For example, [1, 5, 5, −2]
        /// gives peak index 1 and min index 3. A time axis fills max/min; a frequency axis fills
        /// the peak value and its frequency.
        /// </summary>
        private static void FillRowStats(HoverSeries s, bool timeAxis, string fmt, CultureInfo ci) {
            if (s.Ys == null || s.Ys.Length == 0) {
                return;
            }

            var peakIdx = 0;
            var minIdx = 0;
            for (var i = 1; i < s.Ys.Length; i++) {
                if (s.Ys[i] > s.Ys[peakIdx]) {
                    peakIdx = i;
                }
                if (s.Ys[i] < s.Ys[minIdx]) {
                    minIdx = i;
                }
            }

            if (timeAxis) {
                s.SourceRow.MaxValueText = s.Ys[peakIdx].ToString(fmt, ci);
                s.SourceRow.MinValueText = s.Ys[minIdx].ToString(fmt, ci);
            } else {
                s.SourceRow.PeakValueText = s.Ys[peakIdx].ToString(fmt, ci);
                if (s.Xs != null && peakIdx < s.Xs.Length) {
                    s.SourceRow.PeakFreqText = s.Xs[peakIdx].ToString(fmt, ci);
                }
            }
        }

        /// <summary>
        /// Looks up the raw mathematical value of a series at a given x position.
        /// </summary>
        private static string FormatValueAt(HoverSeries s, double x, string fmt, CultureInfo ci) {
            // A time-indexed series rounds to the nearest sample. For example, x = 0.0126 s at
            // 0.001 s gives sample 13.
            if (s.Ys == null || s.Ys.Length == 0) {
                return "";
            }
            int idx;
            if (s.IsTimeIndexed) {
                if (s.PeriodSec <= 0) {
                    return "";
                }
                idx = (int)Math.Round(x / s.PeriodSec);
            } else {
                // Other series are indexed assuming even spacing taken from their first step. For
                // example, bins at 0, 3.32, 6.64 Hz and x = 5 give round(1.506) = 2. Positions
                // outside the X extent, or a non-positive step, give an empty cell.
                if (s.Xs == null || s.Xs.Length < 2 || x < s.Xs[0] || x > s.Xs[s.Xs.Length - 1]) {
                    return "";
                }
                var step = s.Xs[1] - s.Xs[0];
                if (step <= 0) {
                    return "";
                }
                idx = (int)Math.Round((x - s.Xs[0]) / step);
            }
            // A rounded index past either end of the data shows as an empty cell.
            if (idx < 0 || idx >= s.Ys.Length) {
                return "";
            }
            return s.Ys[idx].ToString(fmt, ci);
        }

        private void UpdateDeltaCursorLabels(AnalysisChartViewModel vm, ChartPane pane) {
            // The on-plot line labels always use the value digit setting, unlike the readout
            // strip.
            pane.DeltaCursor.SetLabels(vm.DeltaCursorX1, vm.DeltaCursorX2, "F" + CursorValueDecimalPlaces);
        }

        /// <summary>
        /// Shows the A, B, Δ and 1/Δ cells with units that follow the axis. For example, a Waveform
        /// chart gets "A(sec):" and "1/Δ(Hz):". The inverse uses G4 and shows "-" when the view
        /// model reports NaN.
        /// </summary>
        private void UpdateDeltaCursorReadout(AnalysisChartViewModel vm, ChartTabParts parts) {
            if (parts?.DeltaValuePanel == null) {
                return;
            }
            var active = SupportsDeltaCursor(vm.ChartType) && vm.IsDeltaCursorOn;
            parts.DeltaValuePanel.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            if (!active) {
                return;
            }

            var ci = CultureInfo.InvariantCulture;
            var timeAxis = IsDeltaCursorTimeAxis(vm.ChartType);
            var xUnit = timeAxis ? "(sec)" : "(Hz)";       // positions/span live on the x axis
            var unitInv = timeAxis ? "(Hz)" : "(sec)";     // 1/Δ is the other axis
            // Positions and Δ use the time digit setting on a time axis and the value digit
            // setting on a frequency axis.
            var valueFmt = "F" + (timeAxis ? CursorTimeDecimalPlaces : CursorValueDecimalPlaces);

            parts.DeltaLabelA.Text = "A" + xUnit + ":";
            parts.DeltaLabelB.Text = "B" + xUnit + ":";
            parts.DeltaLabelSpan.Text = "Δ" + xUnit + ":";
            parts.DeltaLabelInverse.Text = "1/Δ" + unitInv + ":";

            parts.DeltaValueA.EditValue = vm.DeltaCursorX1.ToString(valueFmt, ci);
            parts.DeltaValueB.EditValue = vm.DeltaCursorX2.ToString(valueFmt, ci);
            parts.DeltaValueSpan.EditValue = vm.DeltaCursorSpan.ToString(valueFmt, ci);
            parts.DeltaValueInverse.EditValue = double.IsNaN(vm.DeltaCursorInverse)
                ? "-"
                : vm.DeltaCursorInverse.ToString("G4", ci);
        }

        /// <summary>
        /// One title + read-only box cell of the Δ cursor readout strip; writes
        /// the two controls to the out parameters so the caller keeps references
        /// for relabelling when the axis interpretation flips.
        /// </summary>
        private static void AddCursorReadoutCell(Panel host, string label,
                out TextBlock labelBlock, out TextEdit valueEdit) {
            // Writes directly into the out fields of ChartTabParts, so the caller keeps both
            // controls for relabelling.
            labelBlock = new TextBlock {
                Text = label,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 2, 0)
            };
            host.Children.Add(labelBlock);

            valueEdit = new TextEdit {
                IsReadOnly = true,
                Width = 65,
                Margin = new Thickness(0, 0, 4, 0),
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            host.Children.Add(valueEdit);
        }

        // ------------- Chart Tab Management -------------

        private void BtnAddChart_Click(object sender, RoutedEventArgs e) {
            AddChart();
        }

        private void BtnDelChart_Click(object sender, RoutedEventArgs e) {
            DeleteCurrentChart();
        }

        /// <summary>
        /// Creates a tab: the view model is built and hooked before any data reaches it, then added
        /// to AnalysisCharts so later regroups include it.
        /// </summary>
        private void AddChart(RtAnalysisChartConfig config = null) {
            _chartCounter++;
            // A new chart defaults to Waveform; a restored chart takes its parsed type at
            // construction.
            var chartType = config == null
                ? AnalysisChartType.Waveform
                : ParseChartType(config.ChartType, out _);
            var vm = new AnalysisChartViewModel(chartType, config?.Title ?? $"Chart {_chartCounter}");
            HookChartEvents(vm);
            vm.SetAvailableGroups(BuildRecordGroups(vm.RecordSource));

            AnalysisCharts.Add(vm);

            // The Tag lets DeleteCurrentChart find the view model from the selected tab, and the
            // header follows Title through a binding.
            var tab = new TabItem { Tag = vm, Content = BuildChartTabContent(vm) };
            tab.SetBinding(HeaderedContentControl.HeaderProperty, new Binding(nameof(AnalysisChartViewModel.Title)) { Source = vm });

            _ = ChartTabControl.Items.Add(tab);
            ChartTabControl.SelectedItem = tab;

            // The config is applied after the tab content exists, so the property changes it
            // raises find the chart's parts.
            if (config != null) {
                ApplyConfigToChart(vm, config);
            }

            // After the first plot every shown plot is fitted regardless of the axis lock, so a
            // tab opens fitted to its data even when the lock was restored as on.
            PlotChart(vm);
            if (_chartParts.TryGetValue(vm, out var parts)) {
                foreach (var plot in EnumerateVisiblePlots(vm, parts)) {
                    plot.Plot.Axes.AutoScale();
                    plot.Refresh();
                }
            }
        }

        /// <summary>
        /// Does nothing when no tab is selected. Deleting the last tab leaves none, since no
        /// default chart is added back here.
        /// </summary>
        private void DeleteCurrentChart() {
            if (!(ChartTabControl.SelectedItem is TabItem selectedTab) || !(selectedTab.Tag is AnalysisChartViewModel vm)) {
                return;
            }

            // Only the view-model subscription is removed; removing the parts entry is what makes
            // the tab's remaining mouse closures return early.
            vm.PropertyChanged -= Chart_PropertyChanged;
            AnalysisCharts.Remove(vm);
            ChartTabControl.Items.Remove(selectedTab);
            _chartParts.Remove(vm);
        }

        /// <summary>
        /// Each new signal row or XY pair gets a change handler, and every change to either
        /// collection replots the chart.
        /// </summary>
        private void HookChartEvents(AnalysisChartViewModel vm) {
            vm.PropertyChanged += Chart_PropertyChanged;

            vm.SignalRows.CollectionChanged += (s, e) => {
                if (e.NewItems != null) {
                    foreach (AnalysisSignalRow row in e.NewItems) {
                        row.PropertyChanged += (s2, e2) => {
                            if (_seedingRowTransform) {
                                return;
                            }
                            // These readout properties are written by plotting itself; replotting
                            // on them would feed each render back into another render.
                            if (e2.PropertyName == nameof(AnalysisSignalRow.CursorAText)
                                || e2.PropertyName == nameof(AnalysisSignalRow.CursorBText)
                                || e2.PropertyName == nameof(AnalysisSignalRow.PeakFreqText)
                                || e2.PropertyName == nameof(AnalysisSignalRow.PeakValueText)
                                || e2.PropertyName == nameof(AnalysisSignalRow.MinValueText)
                                || e2.PropertyName == nameof(AnalysisSignalRow.MaxValueText)) {
                                return;
                            }
                            // A new variable name seeds the row's transform under the guard, so
                            // the seeded properties cause no replots of their own; the single
                            // replot follows.
                            if (e2.PropertyName == nameof(AnalysisSignalRow.VariableName)) {
                                _seedingRowTransform = true;
                                try {
                                    vm.SeedSignalTransform(row);
                                } finally {
                                    _seedingRowTransform = false;
                                }
                            }
                            PlotChart(vm);
                        };
                    }
                }
                PlotChart(vm);
            };

            // Any property change on an XY pair replots the chart.
            vm.XySignalPairs.CollectionChanged += (s, e) => {
                if (e.NewItems != null) {
                    foreach (AnalysisXySignalPair pair in e.NewItems) {
                        pair.PropertyChanged += (s2, e2) => {
                            PlotChart(vm);
                        };
                    }
                }
                PlotChart(vm);
            };
        }

        /// <summary>
        /// The checks below are independent and several can match one change. Their order matters:
        /// groups and record loading come before the layout, and the layout before the replot.
        /// </summary>
        private void Chart_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            var vm = (AnalysisChartViewModel)sender;
            if (e.PropertyName == nameof(AnalysisChartViewModel.RecordSource)) {
                // One control change, several propagations: the record list and
                // the cursor-sync applicability follow the source.
                vm.SetAvailableGroups(BuildRecordGroups(vm.RecordSource));
            }
            if (e.PropertyName == nameof(AnalysisChartViewModel.SelectedRecord)) {
                // The record is loaded before the replot branch below reads its signal data.
                vm.SelectedRecord?.EnsureLoaded();
            }
            if (e.PropertyName == nameof(AnalysisChartViewModel.ChartType)
                || e.PropertyName == nameof(AnalysisChartViewModel.FftSpanCount)
                || e.PropertyName == nameof(AnalysisChartViewModel.RecordSource)) {
                // Layout comes first so the replot draws into rows that are already shown.
                UpdateChartTypeLayout(vm);
            }
            // A request is raised only when sync is switched on outside a restore, for a chart
            // that supports it, while the parent's cursor is off. If the window grants it, the
            // later IsRtCursorOn change replots through OnRtCursorChanged.
            if (e.PropertyName == nameof(AnalysisChartViewModel.IsRtCursorSyncEnabled)
                && vm.IsRtCursorSyncEnabled && !_restoringConfigs
                && SupportsRtCursorSync(vm.ChartType, vm.RecordSource) && !IsRtCursorOn) {
                RtCursorOnRequested?.Invoke(this, EventArgs.Empty);
            }
            // These changes need a full replot; axis lock, link, hover and Δ cursor changes are
            // handled below without one.
            if (e.PropertyName == nameof(AnalysisChartViewModel.ChartType)
                || e.PropertyName == nameof(AnalysisChartViewModel.FftSpanCount)
                || e.PropertyName == nameof(AnalysisChartViewModel.SelectedRecord)
                || e.PropertyName == nameof(AnalysisChartViewModel.RecordSource)
                || e.PropertyName == nameof(AnalysisChartViewModel.IsRtCursorSyncEnabled)
                || e.PropertyName == nameof(AnalysisChartViewModel.IsZeroLineOn)
                || e.PropertyName == nameof(AnalysisChartViewModel.ZeroLineAxis)
                || IsFftSettingProperty(e.PropertyName)) {
                PlotChart(vm);
            }

            // Turning the lock off re-enables auto-scale; apply the current data
            // range right away instead of waiting for the next plot action.
            if (e.PropertyName == nameof(AnalysisChartViewModel.IsAxisLocked)
                && !vm.IsAxisLocked && _chartParts.TryGetValue(vm, out var lockParts)) {
                // Only the plots currently shown are fitted.
                foreach (var plot in EnumerateVisiblePlots(vm, lockParts)) {
                    plot.Plot.Axes.AutoScale();
                    plot.Refresh();
                }
            }

            if (e.PropertyName == nameof(AnalysisChartViewModel.IsXAxisLinked)
                && _chartParts.TryGetValue(vm, out var linkParts)) {
                ApplyXAxisLinkState(vm, linkParts);
                // Linking only snaps lazily on axis activity — apply it now,
                // and bring the sibling panes to the top pane's span limits.
                if (vm.IsXAxisLinked) {
                    // The top pane is fitted in X, and the fresh link carries that range over to
                    // the second pane.
                    linkParts.Panes[0]?.Plot?.Plot.Axes.AutoScaleX();
                }
                RefreshAllPanes(vm);
            }

            // Switching hover off hides the markers at once; switching it on needs nothing until
            // the mouse next moves.
            if (e.PropertyName == nameof(AnalysisChartViewModel.IsHoverCrossLineOn) && !vm.IsHoverCrossLineOn) {
                HideHoverCrossLine(vm);
                RefreshAllPanes(vm);
            }

            if (e.PropertyName == nameof(AnalysisChartViewModel.IsDeltaCursorOn)
                && _chartParts.TryGetValue(vm, out var partsCursor)) {
                // The Δ cursor lives only on the first pane; its row cells and readout strip are
                // refreshed whichever way the toggle went.
                var pane = partsCursor.Panes[0];
                if (vm.IsDeltaCursorOn) {
                    CreateDeltaCursor(vm, pane);
                } else {
                    pane.DeltaCursor.RemoveFrom(pane.Plot);
                }
                UpdateSignalRowReadouts(vm, pane, includePeak: false);
                UpdateDeltaCursorReadout(vm, partsCursor);
                pane.Plot?.Refresh();
            }

            // These changes come from dragging the lines and from the reseeding in
            // CreateDeltaCursor; only the readout strip needs updating.
            if ((e.PropertyName == nameof(AnalysisChartViewModel.DeltaCursorX1)
                 || e.PropertyName == nameof(AnalysisChartViewModel.DeltaCursorX2))
                && _chartParts.TryGetValue(vm, out var partsLabel)) {
                UpdateDeltaCursorReadout(vm, partsLabel);
            }
        }

        /// <summary>
        /// Detects FFT-tab design fields that should trigger a re-plot.
        /// </summary>
        private static bool IsFftSettingProperty(string propertyName) {
            // Each of these five settings triggers a replot through Chart_PropertyChanged.
            return propertyName == nameof(AnalysisChartViewModel.FftRemoveDc)
                || propertyName == nameof(AnalysisChartViewModel.FftWindow)
                || propertyName == nameof(AnalysisChartViewModel.FftUseDb)
                || propertyName == nameof(AnalysisChartViewModel.FftXMinText)
                || propertyName == nameof(AnalysisChartViewModel.FftXMaxText);
        }

        /// <summary>
        /// The button lives in the config template, whose DataContext is the chart's view model.
        /// </summary>
        private void BtnAddSignalRow_Click(object sender, RoutedEventArgs e) {
            if ((sender as FrameworkElement)?.DataContext is AnalysisChartViewModel vm) {
                vm.AddSignalRow();
            }
        }

        /// <summary>
        /// Pops a menu of the chart groups stored with the record — one click
        /// adds that group's signals together.
        /// </summary>
        private void BtnAddChartSignals_Click(object sender, RoutedEventArgs e) {
            // The button's DataContext is the chart's view model; without one the click does
            // nothing.
            var vm = (sender as FrameworkElement)?.DataContext as AnalysisChartViewModel;
            if (vm == null) {
                return;
            }

            // Loading the record first is what surfaces its stored groups.
            vm.SelectedRecord?.EnsureLoaded();
            var bundles = vm.SelectedRecord?.SignalBundles;
            // Without stored groups an information box explains it and no menu opens.
            if (bundles == null || bundles.Count == 0) {
                _ = MessageBox.Show(
                    "이 레코드에는 한 번에 가져올 차트 묶음이 없습니다.\n" +
                    "RT-Scope(MPU) 레코드를 고르면 측정 당시의 차트별로 가져올 수 있습니다.",
                    "RT-Analysis", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var menu = new ContextMenu {
                PlacementTarget = (UIElement)sender,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
            };
            foreach (var bundle in bundles) {
                var captured = bundle;
                var item = new MenuItem {
                    Header = captured.DisplayName + "   (" + string.Join(", ", captured.SignalNames) + ")"
                };
                item.Click += (s2, e2) => {
                    // AddSignalRows returns how many rows it added; 0 means every signal was
                    // already listed, which is reported in a message box.
                    var added = vm.AddSignalRows(captured.SignalNames);
                    if (added == 0) {
                        _ = MessageBox.Show(
                            captured.DisplayName + "의 신호는 이미 모두 목록에 있습니다.",
                            "RT-Analysis", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                };
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        private void BtnAddXyPair_Click(object sender, RoutedEventArgs e) {
            if ((sender as FrameworkElement)?.DataContext is AnalysisChartViewModel vm) {
                vm.AddXySignalPair();
            }
        }

        /// <summary>
        /// The row comes from the button's Tag, and the owning chart is found by searching every
        /// chart's rows.
        /// </summary>
        private void BtnDeleteSignalRow_Click(object sender, RoutedEventArgs e) {
            if (!(((sender as FrameworkElement)?.Tag) is AnalysisSignalRow row)) {
                return;
            }
            AnalysisCharts.FirstOrDefault(c => c.SignalRows.Contains(row))?.RemoveSignalRow(row);
        }

        /// <summary>
        /// The pair comes from the button's Tag, and the owning chart is found by searching every
        /// chart's pairs.
        /// </summary>
        private void BtnDeleteXyPair_Click(object sender, RoutedEventArgs e) {
            if (!(((sender as FrameworkElement)?.Tag) is AnalysisXySignalPair pair)) {
                return;
            }
            AnalysisCharts.FirstOrDefault(c => c.XySignalPairs.Contains(pair))?.RemoveXySignalPair(pair);
        }

        /// <summary>
        /// Builds a tab as a docking layout: a plot area over a "Chart Configuration" panel. The
        /// plot grid rows are 0 top toolbar, 1 source plot, 2 splitter, 3 main pane, 4 second
        /// splitter, 5 second pane, 6 separator and 7 bottom toolbar.
        /// </summary>
        private FrameworkElement BuildChartTabContent(AnalysisChartViewModel vm) {
            var layoutManager = new DockLayoutManager();
            var rootGroup = new LayoutGroup {
                Orientation = Orientation.Vertical
            };
            layoutManager.LayoutRoot = rootGroup;

            var plotArea = new LayoutPanel {
                Caption = "",
                ShowCaption = false,
                AllowClose = false,
                AllowFloat = false,
                AllowHide = false
            };

            var plotGrid = new Grid();
            plotGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // toolbar
            var sourceRow = new RowDefinition { Height = new GridLength(0) };
            var splitterRow = new RowDefinition { Height = new GridLength(0) };
            var mainRow = new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) };
            var spectrum2SplitterRow = new RowDefinition { Height = new GridLength(0) };
            var spectrum2Row = new RowDefinition { Height = new GridLength(0) };
            plotGrid.RowDefinitions.Add(sourceRow);
            plotGrid.RowDefinitions.Add(splitterRow);
            plotGrid.RowDefinitions.Add(mainRow);
            plotGrid.RowDefinitions.Add(spectrum2SplitterRow);
            plotGrid.RowDefinitions.Add(spectrum2Row);
            plotGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            plotGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // toolbar 2

            var ctrl = new WpfPlot();
            // The main pane's plot becomes the view model's PlotControl, which PlotChart treats as
            // the sign that the tab exists.
            vm.PlotControl = ctrl;
            ScopeVisuals.ApplyThemeToPlot(ctrl, _currentTheme);
            Grid.SetRow(ctrl, 3);
            _ = plotGrid.Children.Add(ctrl);

            // The original-signal plot (FFT only) sits above the main row;
            // Spectrum 2 (span 1) takes the row below the main one while a
            // second span is chosen.
            var sourcePlot = new WpfPlot {
                Visibility = Visibility.Collapsed
            };
            ScopeVisuals.ApplyThemeToPlot(sourcePlot, _currentTheme);
            Grid.SetRow(sourcePlot, 1);
            _ = plotGrid.Children.Add(sourcePlot);

            var spectrum2Pane = new WpfPlot {
                Visibility = Visibility.Collapsed
            };
            ScopeVisuals.ApplyThemeToPlot(spectrum2Pane, _currentTheme);
            Grid.SetRow(spectrum2Pane, 5);
            _ = plotGrid.Children.Add(spectrum2Pane);

            var splitter = CreateChartSplitter(2);
            _ = plotGrid.Children.Add(splitter);
            var spectrum2Splitter = CreateChartSplitter(4);
            _ = plotGrid.Children.Add(spectrum2Splitter);

            // The parts entry is registered before the toolbars and mouse handlers are built,
            // since those look it up.
            var parts = new ChartTabParts {
                SourcePlot = sourcePlot,
                SourceRow = sourceRow,
                SplitterRow = splitterRow,
                Splitter = splitter,
                MainRow = mainRow,
                Spectrum2Row = spectrum2Row,
                Spectrum2SplitterRow = spectrum2SplitterRow,
                Spectrum2Splitter = spectrum2Splitter
            };
            parts.Panes[0].Plot = ctrl;
            parts.Panes[1].Plot = spectrum2Pane;
            _chartParts[vm] = parts;

            HookFftSpanDrag(vm, sourcePlot);

            var topToolbarPanel = BuildChartTopToolbar(vm, parts);
            Grid.SetRow(topToolbarPanel, 0);
            _ = plotGrid.Children.Add(topToolbarPanel);

            // Every pane gets hover handling; the Δ drag handlers are added to the first pane
            // only, after this loop.
            foreach (var pane in parts.Panes) {
                // Capture the pane's plot explicitly for the closures instead of
                // relying on the handler's sender.
                var targetPlot = pane.Plot;
                var owned = pane;
                targetPlot.MouseMove += (s, e) => {
                    // The hover marker stays still while a Δ line is being dragged.
                    if (owned.DeltaCursor.IsDragging) {
                        return;
                    }
                    if (vm.IsHoverCrossLineOn) {
                        UpdateHoverCrossLine(vm, owned, e.GetPosition(targetPlot));
                    }
                };
                // Leaving any pane hides the hover markers on all panes of the tab.
                targetPlot.MouseLeave += (s, e) => {
                    HideHoverCrossLine(vm);
                    targetPlot.Refresh();
                };
            }
            HookDeltaCursorDrag(vm, parts.Panes[0]);


            // Bottom Chart-Specific Toolbar (Row 7): Hover Cross Line + Cursor Data
            var bottomSeparator = CreateToolbarSeparator(false);
            Grid.SetRow(bottomSeparator, 6);
            _ = plotGrid.Children.Add(bottomSeparator);

            var bottomToolbarPanel = new StackPanel {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(2)
            };
            var autoFitBtn = new SimpleButton {
                Content = "AutoFit",
                Width = 70,
                Height = 28,
                Margin = new Thickness(2),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "이 탭에 있는 차트들의 축 범위를 데이터에 맞게 다시 맞춥니다."
            };
            // The button fits every shown plot and ignores the axis lock; it does not replot.
            autoFitBtn.Click += (s, e) => {
                foreach (var plot in EnumerateVisiblePlots(vm, parts)) {
                    plot.Plot.Axes.AutoScale();
                    plot.Refresh();
                }
            };
            _ = bottomToolbarPanel.Children.Add(autoFitBtn);
            _ = bottomToolbarPanel.Children.Add(CreateToolbarSeparator(vertical: true));

            var axisLockCheck = new CheckBox {
                Content = "Axis Lock",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 8, 0),
                ToolTip = "켜면 지금 확대해 둔 축 범위를 그대로 고정합니다. RT-Scope(MPU) 커서를 옮기거나 FFT의 분석 구간(Span)을 드래그하면서 같은 영역을 계속 들여다볼 때 씁니다. 끄면(기본) 다시 그릴 때마다 축을 데이터 전체에 맞춥니다. 잠근 상태에서 축이 어긋나면 차트 위 AutoFit 버튼으로 한 번 맞추면 됩니다."
            };
            axisLockCheck.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                new Binding(nameof(AnalysisChartViewModel.IsAxisLocked)) {
                    Source = vm,
                    Mode = BindingMode.TwoWay
                });
            _ = bottomToolbarPanel.Children.Add(axisLockCheck);

            var cursorSyncButton = CreateToggleButton(vm,
                nameof(AnalysisChartViewModel.IsRtCursorSyncEnabled),
                "RT-Scope(MPU) Cursor Sync",
                190,
                "RT-Scope(MPU)의 Cursor A-B 시간대에 해당하는 샘플만 잘라서 그립니다.");
            _ = bottomToolbarPanel.Children.Add(cursorSyncButton);
            // The toggle references are stored so UpdateChartTypeLayout can show or hide them per
            // mode.
            parts.CursorSyncButton = cursorSyncButton;

            var xAxisLinkToggle = CreateToggleButton(vm,
                nameof(AnalysisChartViewModel.IsXAxisLinked),
                "X-Axis Link",
                100,
                "켜면 두 분석 구간의 스펙트럼 차트가 주파수(X)축 확대/축소를 서로 공유합니다. 같은 대역을 나란히 놓고 두 구간의 공진 주파수가 일치하는지 대조할 때 씁니다. Y축은 신호 규모가 달라 동기화하지 않습니다.");
            _ = bottomToolbarPanel.Children.Add(xAxisLinkToggle);
            parts.XAxisLinkGroup = xAxisLinkToggle;
            _ = bottomToolbarPanel.Children.Add(CreateToolbarSeparator(vertical: true));

            var hoverCtrl = CreateToggleButton(vm,
                nameof(AnalysisChartViewModel.IsHoverCrossLineOn),
                "Hover Cross Line",
                120,
                "켜면 마우스를 차트 위에 올렸을 때 가장 가까운 신호(또는 XY 데이터 점)의 값을 보여줍니다");

            var zeroLinePanel = new StackPanel {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            var zeroLineCheck = new CheckBox {
                Content = "Zero Line",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 6, 0),
                ToolTip = "켜면 Y=0 위치에 가로 기준선(점선)을 그립니다. 값이 0을 오가는 신호(속도의 방향 전환, 위치 오차, 토크)에서 0보다 위인지 아래인지를 눈으로 좇을 때 씁니다.\n"
                        + "FFT에서는 위쪽 원신호 차트에만 그려집니다 — 스펙트럼은 진폭이 항상 0 이상이라 밑바닥이 이미 0입니다."
            };
            zeroLineCheck.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                new Binding(nameof(AnalysisChartViewModel.IsZeroLineOn)) {
                    Source = vm,
                    Mode = BindingMode.TwoWay
                });
            _ = zeroLinePanel.Children.Add(zeroLineCheck);
            var zeroLineAxisCombo = new ComboBox {
                Width = 82,
                Height = 26,
                Margin = new Thickness(0, 0, 2, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "중앙선을 어느 축의 0에 그릴지 고릅니다. 두 축은 스케일이 달라 같은 0이라도 화면상 높이가 다릅니다.\n"
                        + "Y-Both는 좌우 각각에 그립니다 — 다만 오른쪽 축에 실제로 배정된 신호가 없으면 그쪽 선은 그리지 않습니다(기준이 될 값이 없으므로)."
            };
            zeroLineAxisCombo.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ZeroLineAxes)) { Source = this });
            zeroLineAxisCombo.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedItemProperty,
                new Binding(nameof(AnalysisChartViewModel.ZeroLineAxis)) {
                    Source = vm,
                    Mode = BindingMode.TwoWay
                });
            _ = zeroLinePanel.Children.Add(zeroLineAxisCombo);
            _ = bottomToolbarPanel.Children.Add(zeroLinePanel);
            parts.ZeroLineGroup = zeroLinePanel;
            _ = bottomToolbarPanel.Children.Add(hoverCtrl);

            var deltaPanel = new StackPanel {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            deltaPanel.Children.Add(CreateToolbarSeparator(vertical: true));
            var deltaToggle = CreateToggleButton(vm,
                nameof(AnalysisChartViewModel.IsDeltaCursorOn),
                "Δ Cursor",
                100,
                "세로선 두 개를 놓고 그 사이 간격(Δ)을 읽습니다. FFT에서는 주파수 간격(고조파·사이드밴드), Waveform에서는 시간 간격(정착 시간, 이벤트 간격)입니다 — 1/Δ의 단위도 그에 따라 초와 Hz로 뒤바뀝니다.\n"
                + "선은 마우스로 끌어 옮기며, 각 신호의 값은 아래 Chart Configuration의 Cursor A/B 컬럼에 나옵니다. 한 점의 값만 볼 때는 Hover Cross Line 쪽이 편합니다.");
            deltaPanel.Children.Add(deltaToggle);

            var deltaReadout = new StackPanel {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                ToolTip = "A·B는 각 커서의 위치, Δ는 그 간격입니다. 1/Δ는 그 역수이며 단위가 축에 따라 뒤집힙니다 — 시간축(Waveform)에서는 Hz, 주파수축(FFT)에서는 초입니다."
            };
            AddCursorReadoutCell(deltaReadout, "A:", out parts.DeltaLabelA, out parts.DeltaValueA);
            AddCursorReadoutCell(deltaReadout, "B:", out parts.DeltaLabelB, out parts.DeltaValueB);
            AddCursorReadoutCell(deltaReadout, "Δ:", out parts.DeltaLabelSpan, out parts.DeltaValueSpan);
            AddCursorReadoutCell(deltaReadout, "1/Δ:", out parts.DeltaLabelInverse, out parts.DeltaValueInverse);
            deltaPanel.Children.Add(deltaReadout);
            _ = bottomToolbarPanel.Children.Add(deltaPanel);
            parts.DeltaCursorGroup = deltaPanel;
            parts.DeltaValuePanel = deltaReadout;
            // Sets the strip's initial labels and visibility, which stays collapsed until the Δ
            // cursor is on.
            UpdateDeltaCursorReadout(vm, parts);

            Grid.SetRow(bottomToolbarPanel, 7);
            _ = plotGrid.Children.Add(bottomToolbarPanel);

            // With every part filled in, the first layout sets row weights and toolbar visibility
            // for the chart's mode.
            UpdateChartTypeLayout(vm);

            plotArea.Content = plotGrid;
            var configPanel = new LayoutPanel {
                Caption = "Chart Configuration",
                ItemHeight = new GridLength(220),
                AllowClose = false,
                AllowFloat = false
            };
            // The config panel comes from a XAML template. Its DataContext is the view model,
            // which the row and pair buttons read through their sender.
            var configTemplate = (DataTemplate)Resources["ChartConfigTemplate"];
            var configContent = (FrameworkElement)configTemplate.LoadContent();
            configContent.DataContext = vm;
            configPanel.Content = configContent;

            rootGroup.Items.Add(plotArea);
            rootGroup.Items.Add(configPanel);

            return layoutManager;
        }

        private static GridSplitter CreateChartSplitter(int row) {
            // A 1 px splitter that resizes the rows above and below it; it stays collapsed until
            // the layout shows it in FFT mode.
            var splitter = new GridSplitter {
                Height = 1,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                ShowsPreview = false,
                Visibility = Visibility.Collapsed
            };
            Grid.SetRow(splitter, row);
            return splitter;
        }

        /// <summary>
        /// The first toolbar row (chart type / name / spans and FFT options) shared by every
        /// chart tab. The Spans count and FFT options only apply to FFT charts, so
        /// <see cref="UpdateChartTypeLayout"/> collapses it whenever another
        /// analysis mode is active.
        /// </summary>
        private StackPanel BuildChartTopToolbar(AnalysisChartViewModel vm, ChartTabParts parts) {
            // Builds the first toolbar row: chart type, tab name with Rename, and the FFT span
            // group.
            var toolbarPanel = new StackPanel {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(2)
            };

            toolbarPanel.Children.Add(new TextBlock {
                Text = "Chart Type:",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 5, 0)
            });
            var chartTypeCombo = new ComboBox {
                Width = 110,
                Height = 26,
                Margin = new Thickness(2),
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "이 차트의 분석 방식. 선택에 따라 차트 구성과 아래 버튼 구성이 함께 바뀝니다 — FFT는 분석 구간(Span)을 지정할 원신호 차트가 위에 함께 표시되고, RT-Scope(MPU) Cursor Sync는 XY에서만 나타납니다."
            };
            chartTypeCombo.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ChartTypes)) { Source = this });
            chartTypeCombo.SetBinding(
                System.Windows.Controls.Primitives.Selector.SelectedItemProperty,
                new Binding(nameof(AnalysisChartViewModel.ChartType)) {
                    Source = vm,
                    Mode = BindingMode.TwoWay
                });
            toolbarPanel.Children.Add(chartTypeCombo);
            toolbarPanel.Children.Add(CreateToolbarSeparator(vertical: true));

            toolbarPanel.Children.Add(new TextBlock {
                Text = "Name:",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 5, 0)
            });
            var nameTextBox = new TextBox {
                Width = 140,
                Height = 26,
                Margin = new Thickness(2),
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "이 차트 탭의 이름. 입력 후 Rename 버튼 또는 Enter를 눌러야 반영됩니다."
            };
            // With an explicit update trigger, typing does not rename the tab; only Rename or
            // Enter pushes the text into Title.
            nameTextBox.SetBinding(
                TextBox.TextProperty,
                new Binding(nameof(AnalysisChartViewModel.Title)) {
                    Source = vm,
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.Explicit
                });
            toolbarPanel.Children.Add(nameTextBox);
            // A blank name is refused by reloading the current title into the box; any other text
            // is pushed to the view model.
            void CommitName() {
                var expression = nameTextBox.GetBindingExpression(TextBox.TextProperty);
                if (string.IsNullOrWhiteSpace(nameTextBox.Text)) {
                    expression?.UpdateTarget();
                } else {
                    expression?.UpdateSource();
                }
            }
            var renameButton = new SimpleButton {
                Content = "Rename",
                Width = 70,
                Height = 28,
                Margin = new Thickness(2),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "왼쪽에 입력한 이름을 이 차트 탭에 적용합니다."
            };
            renameButton.Click += (s, ev) => CommitName();
            toolbarPanel.Children.Add(renameButton);
            nameTextBox.KeyDown += (s, ev) => {
                if (ev.Key != Key.Return) {
                    return;
                }
                CommitName();
                ev.Handled = true;
            };

            var spanGroup = new StackPanel {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            spanGroup.Children.Add(CreateToolbarSeparator(vertical: true));
            spanGroup.Children.Add(new TextBlock {
                Text = "Spans:",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 5, 0)
            });
            var spanCountCombo = new ComboBox {
                Width = 50,
                Height = 26,
                Margin = new Thickness(2),
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "이 FFT 차트의 분석 구간 개수입니다. 2를 고르면 원신호 차트에 구간이 하나 더 생기고, 그 구간만 분석한 스펙트럼 차트가 아래에 따로 열립니다 — 등속 +방향과 -방향처럼 서로 다른 구간에서 같은 주파수의 피크가 나오는지 대조하는 용도입니다.\n"
                        + "개수를 1로 줄여도 두 번째 구간의 위치는 남아 있어, 다시 2로 올리면 그대로 복원됩니다."
            };
            spanCountCombo.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(FftSpanCounts)) { Source = this });
            spanCountCombo.SetBinding(
                System.Windows.Controls.Primitives.Selector.SelectedItemProperty,
                new Binding(nameof(AnalysisChartViewModel.FftSpanCount)) {
                    Source = vm,
                    Mode = BindingMode.TwoWay
                });
            spanGroup.Children.Add(spanCountCombo);
            spanGroup.Children.Add(new TextBlock {
                Text = "Window:",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 5, 0)
            });
            var fftWindowCombo = new ComboBox {
                Width = 110,
                Height = 26,
                Margin = new Thickness(2),
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "FFT 전에 구간에 곱할 창 함수입니다. None은 창을 쓰지 않습니다."
            };
            fftWindowCombo.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(FftWindowTypes)) { Source = this });
            fftWindowCombo.SetBinding(
                System.Windows.Controls.Primitives.Selector.SelectedItemProperty,
                new Binding(nameof(AnalysisChartViewModel.FftWindow)) {
                    Source = vm,
                    Mode = BindingMode.TwoWay
                });
            spanGroup.Children.Add(fftWindowCombo);
            spanGroup.Children.Add(CreateToggleButton(vm,
                nameof(AnalysisChartViewModel.FftRemoveDc),
                "Remove DC",
                85,
                "켜면 FFT 전에 구간의 평균(DC)을 빼서 0 Hz 성분을 없앱니다."));
            spanGroup.Children.Add(CreateToggleButton(vm,
                nameof(AnalysisChartViewModel.FftUseDb),
                "dB",
                40,
                "켜면 스펙트럼의 크기를 dB로 표시합니다."));
            // The frequency (X) range of the spectrum panes; an empty or non-numeric box leaves
            // that end auto-fitted (see ApplyFftXAxisLimits).
            foreach (var (label, rangeProperty) in new[] {
                         ("X Min:", nameof(AnalysisChartViewModel.FftXMinText)),
                         ("X Max:", nameof(AnalysisChartViewModel.FftXMaxText))
                     }) {
                spanGroup.Children.Add(new TextBlock {
                    Text = label,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 5, 0)
                });
                var rangeBox = new TextBox {
                    Width = 60,
                    Height = 26,
                    Margin = new Thickness(2),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    ToolTip = "스펙트럼 주파수(X)축의 범위(Hz). 비워 두면 데이터에 맞춥니다."
                };
                // The TextBox Text binding uses WPF's default LostFocus trigger, so a typed
                // frequency range applies when the box loses focus.
                rangeBox.SetBinding(TextBox.TextProperty, new Binding(rangeProperty) { Source = vm, Mode = BindingMode.TwoWay });
                spanGroup.Children.Add(rangeBox);
            }
            toolbarPanel.Children.Add(spanGroup);
            // The whole group is stored, so FFT-only controls show or hide together.
            parts.SpanCountGroup = spanGroup;

            return toolbarPanel;
        }

        /// <summary>
        /// FFT yields the source plot and FftSpanCount spectrum panes, so three plots with two
        /// spans; other modes yield only the main pane. The sequence is produced lazily on each
        /// enumeration.
        /// </summary>
        private static IEnumerable<WpfPlot> EnumerateVisiblePlots(AnalysisChartViewModel vm, ChartTabParts parts) {
            var isFft = vm.ChartType == AnalysisChartType.FFT;
            if (isFft && parts.SourcePlot != null) {
                yield return parts.SourcePlot;
            }
            var paneCount = isFft ? vm.FftSpanCount : 1;
            for (var i = 0; i < paneCount; i++) {
                if (parts.Panes[i].Plot != null) {
                    yield return parts.Panes[i].Plot;
                }
            }
        }

        // ================================================================
        // Per-chart plot state
        // ================================================================

        private class HoverSeries {
            /// <summary>
            /// A snapshot of one drawn series, used by the hover marker, the Δ row readouts and the
            /// cursor range. Time-indexed series use Ys with PeriodSec and leave Xs null; others
            /// use Xs and Ys. A null YAxis means the left axis, and SourceRow is null for XY pairs.
            /// </summary>
            public string Label;
            public double[] Xs;
            public double[] Ys;
            public Color Color;
            public bool IsTimeIndexed;
            public double PeriodSec;
            public int IndexOffset;
            public IYAxis YAxis;
            public AnalysisSignalRow SourceRow;
        }

        /// <summary>
        /// One plot of a tab with its hover marker, its hover series and its Δ cursor pair; the
        /// marker and series are replaced on every render.
        /// </summary>
        private class ChartPane {
            public WpfPlot Plot;
            public Crosshair HoverCrosshair;
            public ScottPlot.Plottables.Text HoverLabel;
            public List<HoverSeries> HoverSeries = new List<HoverSeries>();
            /// <summary>
            /// The Δ cursor instance is reused for the pane's lifetime, while its positions are
            /// kept in the view model.
            /// </summary>
            public readonly ScopeCursorPair DeltaCursor = new ScopeCursorPair();
        }

        /// <summary>
        /// Holds every control a tab's handlers need after construction, plus its drag state and
        /// the last source-row weight.
        /// </summary>
        private class ChartTabParts {
            public WpfPlot SourcePlot;
            public RowDefinition SourceRow;
            public RowDefinition SplitterRow;
            public GridSplitter Splitter;
            public RowDefinition MainRow;
            public RowDefinition Spectrum2Row;
            public RowDefinition Spectrum2SplitterRow;
            public GridSplitter Spectrum2Splitter;
            /// <summary>
            /// The last positive star weight of the source row, restored when FFT mode returns.
            /// </summary>
            public double LastSourceStar;
            /// <summary>
            /// The drag state: which span part is held and which span, plus the pointer offsets
            /// taken at press time.
            /// </summary>
            public FftSpanGrab Grab;
            public int GrabIndex;
            public double GrabOffsetStart;
            public double GrabOffsetEnd;
            public System.Windows.Controls.Primitives.ToggleButton CursorSyncButton;
            public FrameworkElement SpanCountGroup;
            public FrameworkElement XAxisLinkGroup;
            public FrameworkElement ZeroLineGroup;
            public FrameworkElement DeltaCursorGroup;
            public FrameworkElement DeltaValuePanel;
            public TextBlock DeltaLabelA;
            public TextBlock DeltaLabelB;
            public TextBlock DeltaLabelSpan;
            public TextBlock DeltaLabelInverse;
            public TextEdit DeltaValueA;
            public TextEdit DeltaValueB;
            public TextEdit DeltaValueSpan;
            public TextEdit DeltaValueInverse;
            /// <summary>
            /// Always two panes: index 0 is the main plot and index 1 the Spectrum 2 plot.
            /// </summary>
            public readonly ChartPane[] Panes = new ChartPane[] { new ChartPane(), new ChartPane() };
            /// <summary>
            /// One slot per allowed span, filled by RenderFftSourcePlot and read by the drag code.
            /// </summary>
            public readonly HorizontalSpan[] Spans = new HorizontalSpan[AnalysisChartViewModel.MaxFftSpanCount];
        }

        /// <summary>
        /// Which part of a span a press hit: none, the start line, the end line, or the shaded
        /// body.
        /// </summary>
        private enum FftSpanGrab {
            None,
            LeftEdge,
            RightEdge,
            Body
        }
    }
}
