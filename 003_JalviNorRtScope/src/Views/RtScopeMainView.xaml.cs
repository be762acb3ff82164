using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ScottPlot;
using JalviNor.Controller;
using JalviNor.RtScope.Services;
using JalviNor.RtScope.ViewModels;
using DevExpress.Xpf.Docking;

namespace JalviNor.RtScope.Views
{
    public partial class RtScopeMainView : UserControl
    {
        private MeasurementSequenceRunner _sequenceRunner;
        public string IpAddress { get; private set; }
        public int Port { get; private set; }

        // Step-sequence editor state (independent of MPU/SP modules).
        public MeasurementSequenceViewModel MeasurementSequence { get; } = new MeasurementSequenceViewModel();

        private bool _documentLayoutApplied;
        // Startup notices are held back and handed out once via TakeStartupNotice();
        // after startup they show immediately.
        private string _pendingStartupNotice;
        private bool _isStartupLoad = true;
        private int _dbLoadGeneration; // guards against out-of-order async loads

        public RtScopeMainView()
        {
            InitializeComponent();
            WireCrossViewData();

            // Measurement-sequence editor (Settings > Measurement Sequence / quick-access panel).
            this.measurementSequenceView.DataContext = this.MeasurementSequence;
            this.measurementSequenceView.StartRequested +=
                (s, e) => StartMeasurementStepSequence();
            this.measurementSequenceView.StopRequested +=
                (s, e) => StopMeasurementStepSequence();

            // Analysis view asks for the MPU cursors to be switched on.
            this.AnalysisView.RtCursorOnRequested += (s, e) =>
            {
                if (!this.ContentView.IsCursorOn)
                {
                    this.ContentView.IsCursorOn = true;
                }
            };

            // Content and SP views -> analysis view (record-group renames are persisted by those views).
            this.ContentView.RecordGroupRenamed +=
                (s, e) => this.AnalysisView.RefreshRecordGroups();
            this.SpScopeView.RecordGroupRenamed +=
                (s, e) => this.AnalysisView.RefreshRecordGroups();

            // Database switch / reset broadcast -> reload records + group list.
            RtScopeRecordDbService.Instance.DatabaseChanged +=
                (s, e) => ReloadRecordsForCurrentDatabase();

            // Keep the settings editor showing the settings of the active document.
            RtDockManager.LayoutItemSelectionChanged += (s, e) =>
            {
                if (e.Selected) { SyncSettingsSection(e.Item); }
            };
            RtDockManager.DockItemActivated += (s, e) => SyncSettingsSection(e.Item);

            // Apply the persisted document layout and open the database once the view
            // has loaded; _documentLayoutApplied guards re-entrancy.
            this.Loaded += RtScopeMainView_LayoutLoaded;
        }

        private void SyncSettingsSection(BaseLayoutItem item)
        {
            if (item == null || this.SettingsView == null)
            {
                return;
            }

            // The cast assumes layout items are framework elements. The names must match the
            // x:Name values in the XAML, and other panels leave the section unchanged.
            switch (((System.Windows.FrameworkElement)item).Name)
            {
                case "RtScopeDocumentPanel":
                    this.SettingsView.SelectSection(RtSettingsSection.RtScope);
                    break;
                case "RtSpScopeDocumentPanel":
                    this.SettingsView.SelectSection(RtSettingsSection.SpScope);
                    break;
                case "RtAnalysisDocumentPanel":
                    this.SettingsView.SelectSection(RtSettingsSection.Analysis);
                    break;
            }
        }

        /// <summary>
        /// Feeds the settings editor and the analysis view from the MPU / SP tabs.
        /// </summary>
        private void WireCrossViewData()
        {
            this.SettingsView.RtSettings = this.ContentView.GlobalSettings;
            this.SettingsView.SpSettings = this.SpScopeView.GlobalSettings;
            this.SettingsView.AnalysisSettings = this.AnalysisView.GlobalSettings;

            this.AnalysisView.AvailableRecords = this.ContentView.MeasurementRecords;
            this.AnalysisView.AvailableSpRecords = this.SpScopeView.SpRecords;

            // The analysis view's cursor positions and cursor state track the MPU readout cursors.
            BindingOperations.SetBinding(this.AnalysisView, RtScopeAnalysisView.CursorAProperty,
                new Binding("ActiveReadoutChart.R1") { Source = this.ContentView });
            BindingOperations.SetBinding(this.AnalysisView, RtScopeAnalysisView.CursorBProperty,
                new Binding("ActiveReadoutChart.R2") { Source = this.ContentView });
            BindingOperations.SetBinding(this.AnalysisView, RtScopeAnalysisView.IsRtCursorOnProperty,
                new Binding("IsCursorOn") { Source = this.ContentView });
        }

        public void SetAcsManager(AcsManager manager, string ip, int port)
        {
            IpAddress = ip;
            Port = port;
            RtBufferCoordinator.Instance.SetAcsManager(manager);
            this.ContentView.SetAcsManager(manager, ip, port);
            this.SpScopeView.SetAcsManager(manager, ip, port);

            int systemBufferCount = 0;
            // With a null manager the count stays 0 and the sequence is still given the address
            // and port.
            manager?.GetSystemBufferCount(ref systemBufferCount);
            this.MeasurementSequence.SetConnection(ip, port, systemBufferCount);

            // The sequence runner is created lazily (EnsureSequenceRunner); bind it to
            // the connected controller here.
            this.EnsureSequenceRunner().SetAcsManager(manager);
        }

        private MeasurementSequenceRunner EnsureSequenceRunner()
        {
            if (_sequenceRunner != null)
            {
                return _sequenceRunner;
            }

            _sequenceRunner = new MeasurementSequenceRunner(
                this.MeasurementSequence, this.ContentView, this.SpScopeView);
            _sequenceRunner.ProgressChanged += (s, p) =>
                this.measurementSequenceView.SetStatus(
                    p.IsError
                        ? MeasurementSequenceView.SequenceRunState.Error
                        : MeasurementSequenceView.SequenceRunState.Running,
                    p.Text);
            _sequenceRunner.Finished += (s, completed) =>
            {
                // Always release the measurement-page locks (also after an error).
                this.SetTabsExternallyControlled(false);
                this.measurementSequenceView.SetRunning(false);
                if (completed)
                {
                    // Back to idle, keeping the current status text.
                    this.measurementSequenceView.SetStatus(
                        MeasurementSequenceView.SequenceRunState.Idle,
                        this.measurementSequenceView.StatusText);
                }
            };
            return _sequenceRunner;
        }

        private async void StartMeasurementStepSequence()
        {
            MeasurementSequenceRunner runner = this.EnsureSequenceRunner();
            // A second Start while a run is active is ignored. The tabs are locked only after this
            // check, so a rejected start never locks them.
            if (runner.IsRunning)
            {
                return;
            }

            // Lock the measurement tabs while the step sequence drives them.
            this.SetTabsExternallyControlled(true);
            this.measurementSequenceView.SetRunning(true);

            // The tabs are unlocked by the Finished handler, not after this await.
            await runner.StartAsync();
        }

        private void SetTabsExternallyControlled(bool active)
        {
            this.ContentView.SetExternalControl(active);
            this.SpScopeView.SetExternalControl(active);
        }

        private void StopMeasurementStepSequence()
        {
            _sequenceRunner?.RequestStop();
        }

        public void SetDisconnected()
        {
            this.ContentView.SetDisconnected();
            this.SpScopeView.SetDisconnected();
            RtBufferCoordinator.Instance.SetAcsManager(null);
            // The stop is requested before the manager is detached. Both calls are skipped when no
            // runner was ever created.
            _sequenceRunner?.RequestStop();
            _sequenceRunner?.SetAcsManager(null);
        }

        public void SetTheme(string themeName)
        {
            this.ContentView.SetTheme(themeName);
            this.AnalysisView.SetTheme(themeName);
            this.SpScopeView.SetTheme(themeName);
        }

        /// <summary>
        /// App-exit cleanup of both measurement views and the shared buffer coordinator.
        /// </summary>
        public void ShutdownCleanup()
        {
            this.SpScopeView.ShutdownCleanup();
            this.ContentView.ShutdownCleanup();
            RtBufferCoordinator.Instance.ClearOnShutdown();
        }

        private void RtScopeMainView_LayoutLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control is re-parented or re-shown. Without the guard
            // the Analysis panel would be moved a second time and the database reopened.
            if (_documentLayoutApplied)
            {
                return;
            }
            _documentLayoutApplied = true;

            this.ApplyDocumentLayout(RtScopeConfigService.Instance.GetDocumentLayoutMode());
            this.InitializeDatabase();

            // The initial SelectedItem can fire before the event subscription above.
            this.SyncSettingsSection(this.CenterDocumentGroup?.SelectedItem);
        }

        /// <summary>
        /// Returns the deferred startup notice exactly once and switches the view
        /// to immediate notices.
        /// </summary>
        public string TakeStartupNotice()
        {
            // After the first call every later load failure opens a message box at once, so this
            // should run once startup is over.
            _isStartupLoad = false;

            // Prefer a notice buffered by an async load; fall back to the current
            // open failure.
            string notice = _pendingStartupNotice
                            ?? RtScopeRecordDbService.Instance.LastOpenFailure;
            _pendingStartupNotice = null;
            return notice;
        }

        /// <summary>
        /// Startup database policy: reload the selected DB, otherwise open the last
        /// used DB if it still exists and no open failure is pending.
        /// </summary>
        private void InitializeDatabase()
        {
            // Best effort: make sure the Data directory exists so the Browse dialog
            // can open even before any DB is loaded.
            try { RtScopeRecordDbService.GetDataDirectory(); } catch { }

            // If a database is already selected, its records are reloaded and the last-used path
            // is ignored.
            if (RtScopeRecordDbService.Instance.IsDatabaseSelected)
            {
                // SelectDatabase may already have been triggered by the Browse
                // button before the view finished loading.
                this.ReloadRecordsForCurrentDatabase();
                return;
            }

            string lastDb = RtScopeConfigService.Instance.Config.LastDatabasePath;
            if (string.IsNullOrEmpty(lastDb) || !File.Exists(lastDb))
            {
                // No last DB / file gone.
                return;
            }
            // When an earlier open failed, the last database is not retried, so the stored failure
            // stays as the startup notice.
            if (RtScopeRecordDbService.Instance.LastOpenFailure != null)
            {
                // A failed open leaves a pending notice.
                return;
            }
            try
            {
                // A successful SelectDatabase is expected to raise DatabaseChanged, which triggers
                // the reload wired in the constructor. Exceptions are dropped here.
                RtScopeRecordDbService.Instance.SelectDatabase(lastDb);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reloads persisted MPU and SP records for the current DB. Loads run off the
        /// UI thread behind a progress window (RtScopeDbLoadProgressWindow) and are
        /// generation-guarded so a quick DB switch cannot apply stale data.
        /// </summary>
        private async void ReloadRecordsForCurrentDatabase()
        {
            // Each reload takes a new generation number before its first await, so a later call
            // always holds a larger number. Only the reload whose number still matches after the
            // load finishes may touch the views.
            int generation = ++_dbLoadGeneration;
            string dbFilePath = RtScopeRecordDbService.Instance.DbFilePath;
            // Both views are cleared before the load starts, so records from the previous database
            // never stay visible while the new one is read, even if this load later turns out
            // stale or fails.
            ContentView.ClearRecordsForDatabaseSwitch();
            SpScopeView.ClearSpRecordsForDatabaseSwitch();

            List<RtMeasurementRecord> records = null;
            List<RtSpMeasurementRecord> spRecords = null;
            Exception loadFailure = null;

            // Startup preload: display records already read for this DB.
            if (RtScopeRecordDbService.Instance.TryTakeStartupPreload(
                    out records, out spRecords))
            {
                ContentView.ApplyLoadedRecords(records);
                SpScopeView.ApplyLoadedSpRecords(spRecords);
                return;
            }

            try
            {
                // The two lists are filled one after the other inside the callback, so a failure
                // while reading SP records still leaves the MPU list set. Either list can stay
                // null if its read never completed.
                await RtScopeDbLoadProgressWindow.RunAsync(
                    Window.GetWindow(this),
                    dbFilePath,
                    async progress =>
                    {
                        // Progress percentages rise 10, 55, 85 as each stage starts. The detail
                        // line shows counts already read, for example "MPU 1,234건" after the first
                        // list.
                        progress.Report(new RtDbLoadProgress(
                            "MPU 레코드 읽는 중…", "", 10));
                        // The database read runs on a pool thread. The assignment to the captured
                        // variable happens after the await, back in the callback.
                        var loaded = await Task.Run(() =>
                            RtScopeRecordDbService.Instance.LoadRecordList());
                        records = loaded;

                        progress.Report(new RtDbLoadProgress(
                            "SP 레코드 읽는 중…",
                            string.Format("MPU {0:N0}건", records.Count), 55));
                        var loadedSp = await Task.Run(() =>
                            RtScopeRecordDbService.Instance.LoadSpRecordList());
                        spRecords = loadedSp;

                        progress.Report(new RtDbLoadProgress(
                            "화면 구성 중…",
                            string.Format("MPU {0:N0}건 · SP {1:N0}건",
                                records.Count, spRecords.Count), 85));
                    });
            }
            catch (Exception ex)
            {
                loadFailure = ex;
            }

            // A newer reload (fast DB switch) may have started while this one ran;
            // its result must win, never this stale one.
            if (generation != _dbLoadGeneration)
            {
                return;
            }

            // Apply whatever was loaded, also after a failure.
            ContentView.ApplyLoadedRecords(records);
            SpScopeView.ApplyLoadedSpRecords(spRecords);

            if (loadFailure != null)
            {
                string notice = "저장된 레코드를 불러오지 못했습니다:\n" + loadFailure.Message;
                // During startup the notice is stored instead of shown. A later failure overwrites
                // an earlier stored one until TakeStartupNotice collects it.
                if (_isStartupLoad)
                {
                    // During startup the notice is handed out via TakeStartupNotice().
                    _pendingStartupNotice = notice;
                }
                else
                {
                    MessageBox.Show(notice, "RT-Scope",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        private void ApplyDocumentLayout(RtDocumentLayoutMode mode)
        {
            if (mode != RtDocumentLayoutMode.SideBySide)
            {
                return;
            }

            try
            {
                LayoutGroup parent = ((BaseLayoutItem)this.CenterDocumentGroup).Parent;
                if (parent == null)
                {
                    return;
                }

                // The Analysis panel moves out of the centre group into a new group placed just
                // after it, so the documents sit side by side at a 7:3 width split.
                DocumentGroup rightGroup = new DocumentGroup();
                ((LayoutGroup)this.CenterDocumentGroup).Items.Remove(this.RtAnalysisDocumentPanel);
                ((LayoutGroup)rightGroup).Items.Add(this.RtAnalysisDocumentPanel);
                // The new group is inserted right after the centre group. IndexOf has to run after
                // the panel removal, while the centre group is still in the parent.
                parent.Items.Insert(parent.Items.IndexOf(this.CenterDocumentGroup) + 1, rightGroup);

                this.CenterDocumentGroup.ItemWidth = new GridLength(7, GridUnitType.Star);
                rightGroup.ItemWidth = new GridLength(3, GridUnitType.Star);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Formats a cursor value for its coordinate label with a fixed number of
    /// decimal places: none for an "Integer" axis unit, otherwise calcDigit
    /// (4 when it is missing). Values: (cursorValue, axisUnit, calcDigit).
    /// </summary>
    public class CursorValueFormatConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Fewer than three values, or a value that is not a boxed double (such as an unset
            // binding), yields an empty label instead of an exception.
            if (values == null || values.Length < 3 || !(values[0] is double))
            {
                return "";
            }

            double value = (double)values[0];
            // Example: 1.23456 with calcDigit 2 gives "1.23", and with axis unit "Integer" gives
            // "1". A missing or non-int digit count falls back to 4 places.
            int decimals = values[1] as string == "Integer" ? 0 : (values[2] is int ? (int)values[2] : 4);
            return value.ToString("F" + decimals.ToString(), culture);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
