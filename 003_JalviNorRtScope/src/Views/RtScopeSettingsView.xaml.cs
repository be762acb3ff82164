/*
 * A settings panel that holds three settings objects as dependency properties, a layout-mode
 * option saved to config the moment it changes, and a database section for picking, creating,
 * opening and renaming the record database. The control is its own DataContext, and every
 * database-facing property reads live from RtScopeRecordDbService instead of caching.
 * RefreshDbPanel is the one sync point: construction, the service's DatabaseChanged event, the
 * panel becoming visible and failed switches or renames all call it. It rebuilds the file list and
 * realigns the combo. User picks flow through the SelectedDbFile setter into SwitchDatabase, and
 * _isSyncingDbCombo keeps programmatic realignment from starting a switch.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Core;
using JalviNor.RtScope.Services;
using JalviNor.RtScope.ViewModels;

namespace JalviNor.RtScope.Views
{
    public partial class RtScopeSettingsView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Registered with no default value, so this stays null until a parent binds or assigns it.
        /// The same holds for SpSettings and AnalysisSettings below.
        /// </summary>
        public static readonly DependencyProperty RtSettingsProperty =
            DependencyProperty.Register(nameof(RtSettings), typeof(RtScopeGlobalSettings), typeof(RtScopeSettingsView));

        public static readonly DependencyProperty SpSettingsProperty =
            DependencyProperty.Register(nameof(SpSettings), typeof(RtSpScopeGlobalSettings), typeof(RtScopeSettingsView));

        public static readonly DependencyProperty AnalysisSettingsProperty =
            DependencyProperty.Register(nameof(AnalysisSettings), typeof(RtAnalysisGlobalSettings), typeof(RtScopeSettingsView));

        public RtScopeGlobalSettings RtSettings
        {
            get => (RtScopeGlobalSettings)GetValue(RtSettingsProperty);
            set => SetValue(RtSettingsProperty, value);
        }

        public RtSpScopeGlobalSettings SpSettings
        {
            get => (RtSpScopeGlobalSettings)GetValue(SpSettingsProperty);
            set => SetValue(SpSettingsProperty, value);
        }

        public RtAnalysisGlobalSettings AnalysisSettings
        {
            get => (RtAnalysisGlobalSettings)GetValue(AnalysisSettingsProperty);
            set => SetValue(AnalysisSettingsProperty, value);
        }

        /// <summary>
        /// Selects the tab that holds the requested section.
        /// </summary>
        public void SelectSection(RtSettingsSection section)
        {
            TabItem target;
            // Any section value not listed here falls to the Global tab.
            switch (section)
            {
                case RtSettingsSection.RtScope: target = TabRtScope; break;
                case RtSettingsSection.SpScope: target = TabSpScope; break;
                case RtSettingsSection.Analysis: target = TabAnalysis; break;
                default: target = TabGlobal; break;
            }

            // IsSelected is written only when the tab exists and is not already selected, so
            // asking for the current section again does nothing.
            if (target != null && !target.IsSelected)
            {
                target.IsSelected = true;
            }
        }

        /// <summary>
        /// Created once and owned by this control; XAML binds to it through the DataContext set
        /// below.
        /// </summary>
        public RtGlobalAppSettings GlobalAppSettings { get; } = new RtGlobalAppSettings();

        public ObservableCollection<RtDbFileItem> DbFileItems { get; } = new ObservableCollection<RtDbFileItem>();

        public RtScopeSettingsView()
        {
            InitializeComponent();
            // Making the control its own DataContext lets XAML bind straight to GlobalAppSettings,
            // DbFileItems and the DB properties, which is why the class raises PropertyChanged
            // itself.
            DataContext = this;

            // The layout mode takes effect on the next start; show the current setting and
            // persist immediately on change.
            GlobalAppSettings.DocumentLayoutMode = RtScopeConfigService.Instance.GetDocumentLayoutMode();
            // The handler is subscribed after the seed value is assigned, so loading the saved
            // mode does not save it again or show the message box.
            GlobalAppSettings.PropertyChanged += GlobalAppSettings_PropertyChanged;

            // These handlers keep the panel current when the database or the switch lock changes
            // through the service, whoever made the change.
            RtScopeRecordDbService.Instance.DatabaseChanged += (s, e) => RefreshDbPanel();
            RtScopeRecordDbService.Instance.SwitchLockChanged += (s, e) => OnPropertyChanged(nameof(IsDbSwitchAllowed));
            // Refreshing on becoming visible picks up DB files that appeared while the panel was
            // hidden. Otherwise the list is rebuilt only on service events and failures.
            IsVisibleChanged += (s, e) => { if (IsVisible) RefreshDbPanel(); };
            RefreshDbPanel();
        }

        private void GlobalAppSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes to any other GlobalAppSettings property are ignored here.
            if (e.PropertyName != nameof(RtGlobalAppSettings.DocumentLayoutMode))
            {
                return;
            }

            RtScopeConfigService.Instance.SetDocumentLayoutMode(GlobalAppSettings.DocumentLayoutMode);

            DXMessageBox.Show(
                "화면 배치 설정을 저장했습니다.\n프로그램을 다시 시작하면 적용됩니다.",
                "Layout Mode",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        // ============================================================ Database section
        private bool _isSyncingDbCombo;
        /// <summary>
        /// Backing field for the combo. It is null when the current path has no row, for example
        /// when no DB is selected.
        /// </summary>
        private RtDbFileItem _selectedDbFile;

        /// <summary>
        /// Two-way bound to the DB-file combo box (<c>SelectedItem</c>). The setter only reacts to
        /// user changes — programmatic syncs set <c>_isSyncingDbCombo</c> around their writes so
        /// the setter does not trigger a switch.
        /// </summary>
        public RtDbFileItem SelectedDbFile
        {
            get => _selectedDbFile;
            set
            {
                // Comparison is by reference. After a list rebuild, an item with the same path is
                // a new instance and counts as a change.
                if (ReferenceEquals(_selectedDbFile, value)) return;
                _selectedDbFile = value;
                OnPropertyChanged(nameof(SelectedDbFile));

                // During a sync, only the field and the notification update; no switch or restore
                // happens.
                if (_isSyncingDbCombo) return;

                // A null from the combo, such as when its items are cleared, does not unselect the
                // database. It schedules a restore of the visible selection instead.
                if (value == null)
                {
                    RestoreComboSelectionAsync();
                    return;
                }

                // Paths compare case-insensitively, so picking the file that is already open does
                // nothing.
                if (string.Equals(value.FullPath, RtScopeRecordDbService.Instance.DbFilePath, StringComparison.OrdinalIgnoreCase))
                    return;

                // The result is ignored. On failure, SwitchDatabase refreshes the panel, and that
                // puts the combo back on the still-open database.
                SwitchDatabase(value.FullPath);
            }
        }

        /// <summary>
        /// Queues a restore of the combo selection back to the currently-bound DB row when the
        /// selection was cleared. Deferring to the dispatcher avoids re-entrancy while still inside
        /// the SelectedItem setter. Only restores when a DB is selected and its row still exists.
        /// </summary>
        private void RestoreComboSelectionAsync()
        {
            // With no database selected, the combo is left empty.
            if (!RtScopeRecordDbService.Instance.IsDatabaseSelected) return;

            // Background priority runs the restore after the setter returns and after work queued
            // at higher priority, such as binding updates.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // If a selection arrived before this ran, it is kept.
                if (_selectedDbFile != null) return;

                string currentPath = RtScopeRecordDbService.Instance.DbFilePath;
                var match = DbFileItems.FirstOrDefault(i => string.Equals(i.FullPath, currentPath, StringComparison.OrdinalIgnoreCase));
                if (match == null) return;

                // The flag covers the binding writing the value back into the setter while the
                // notification is raised.
                _isSyncingDbCombo = true;
                try
                {
                    _selectedDbFile = match;
                    OnPropertyChanged(nameof(SelectedDbFile));
                }
                finally
                {
                    _isSyncingDbCombo = false;
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// File name (basename only) of the currently-bound DB, or a placeholder when no DB
        /// is selected.
        /// </summary>
        public string CurrentDbName => RtScopeRecordDbService.Instance.IsDatabaseSelected
            ? Path.GetFileName(RtScopeRecordDbService.Instance.DbFilePath)
            : "(DB 미선택 — 측정을 시작하면 자동으로 생성됩니다)";

        /// <summary>
        /// Shows the same placeholder as CurrentDbName when no DB is selected.
        /// </summary>
        public string CurrentDbPath => RtScopeRecordDbService.Instance.IsDatabaseSelected
            ? RtScopeRecordDbService.Instance.DbFilePath
            : "(DB 미선택 — 측정을 시작하면 자동으로 생성됩니다)";

        /// <summary>
        /// Null becomes an empty string, so the failure line shows nothing.
        /// </summary>
        public string DbFailureText => RtScopeRecordDbService.Instance.LastOpenFailure ?? "";

        public string DbStatisticsText
        {
            get
            {
                if (!RtScopeRecordDbService.Instance.IsDatabaseSelected)
                    return "";

                // Statistics are queried each time the property is read, which RefreshDbPanel
                // triggers by raising its change notification.
                var stats = RtScopeRecordDbService.Instance.GetStatistics();
                string lockSuffix = RtScopeRecordDbService.Instance.IsSwitchLocked
                    ? "   (측정 중 — 전환 잠김)"
                    : "";
                // For example, 5,242,880 bytes with 120 RT and 30 SP records gives "5.0 MB  ·  RT
                // 120건  ·  SP 30건", plus the lock suffix while switches are locked.
                return $"{FormatFileSize(stats.FileSizeBytes)}  ·  RT {stats.RtRecordCount}건  ·  SP {stats.SpRecordCount}건" + lockSuffix;
            }
        }

        /// <summary>
        /// Change notification comes from the service's SwitchLockChanged event and from
        /// RefreshDbPanel.
        /// </summary>
        public bool IsDbSwitchAllowed => !RtScopeRecordDbService.Instance.IsSwitchLocked;

        private static string FormatFileSize(long bytes)
        {
            // Thresholds are binary multiples. For example, 1,610,612,736 bytes gives "1.50 GB",
            // 1,500 bytes gives 1.46, shown as "1 KB", and 1,023 bytes gives "1023 B".
            if (bytes >= 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
            if (bytes >= 1024L * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
            if (bytes >= 1024L) return $"{bytes / 1024.0:F0} KB";
            return $"{bytes} B";
        }

        private void RefreshDbPanel()
        {
            // May be empty when no DB is selected. Then no row matches and the selection becomes
            // null.
            string currentPath = RtScopeRecordDbService.Instance.DbFilePath;

            // The flag is set before rebuilding because clearing DbFileItems can make the combo
            // push null into the setter. Without the flag, that would schedule a restore or a
            // switch.
            _isSyncingDbCombo = true;
            try
            {
                RebuildDbFileItemsIfChanged(currentPath);
                _selectedDbFile = DbFileItems.FirstOrDefault(i => string.Equals(i.FullPath, currentPath, StringComparison.OrdinalIgnoreCase));
                OnPropertyChanged(nameof(SelectedDbFile));
            }
            finally
            {
                _isSyncingDbCombo = false;
            }

            // Raised after the flag is cleared; these labels do not go through the setter.
            OnPropertyChanged(nameof(CurrentDbName));
            OnPropertyChanged(nameof(DbFailureText));
            OnPropertyChanged(nameof(CurrentDbPath));
            OnPropertyChanged(nameof(DbStatisticsText));
            OnPropertyChanged(nameof(IsDbSwitchAllowed));
        }

        private void RebuildDbFileItemsIfChanged(string currentPath)
        {
            // Rows follow the order that GetExistingDbFiles returns.
            var desired = RtScopeRecordDbService.GetExistingDbFiles()
                .Select(path => new RtDbFileItem { FullPath = path, DisplayName = Path.GetFileName(path) })
                .ToList();

            // A current DB outside the data directory gets a tagged row at the top, so the combo
            // can still show it as selected.
            if (!string.IsNullOrEmpty(currentPath) && !desired.Any(i => string.Equals(i.FullPath, currentPath, StringComparison.OrdinalIgnoreCase)))
            {
                desired.Insert(0, new RtDbFileItem { FullPath = currentPath, DisplayName = Path.GetFileName(currentPath) + "  (다른 폴더)" });
            }

            // When the list is unchanged, the existing instances are kept, which leaves the
            // combo's current item and the setter's reference check undisturbed.
            if (SameAsCurrentItems(desired))
                return;

            DbFileItems.Clear();
            foreach (var item in desired) DbFileItems.Add(item);
        }

        private bool SameAsCurrentItems(System.Collections.Generic.List<RtDbFileItem> desired)
        {
            // Rows are compared in order. Paths compare case-insensitively and display names
            // exactly, so a change in the added folder tag alone counts as a difference.
            if (desired.Count != DbFileItems.Count) return false;
            for (int i = 0; i < desired.Count; i++)
            {
                if (!string.Equals(desired[i].FullPath, DbFileItems[i].FullPath, StringComparison.OrdinalIgnoreCase)) return false;
                if (!string.Equals(desired[i].DisplayName, DbFileItems[i].DisplayName, StringComparison.Ordinal)) return false;
            }
            return true;
        }

        /// <summary>
        /// Opens or creates the database file and persists the new path to config. On failure an
        /// error is shown and the panel is refreshed from the current state.
        /// </summary>
        private bool SwitchDatabase(string dbPath)
        {
            // An exception from either call lands in the catch, which reports it and returns
            // false.
            try
            {
                RtScopeRecordDbService.Instance.SelectDatabase(dbPath);
                RtScopeConfigService.Instance.SetLastDatabasePath(dbPath);
                return true;
            }
            catch (Exception ex)
            {
                DXMessageBox.Show(
                    $"DB 전환 실패:\n{ex.Message}",
                    "Database",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                // Realigns the combo and labels with whatever database the service now reports.
                RefreshDbPanel();
                return false;
            }
        }

        private void BtnNewDatabase_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The outer try covers exceptions from GetDataDirectory and BuildNewDbPath.
                // SwitchDatabase shows its own message and returns false, so a failed switch gives
                // only one message.
                string dir = RtScopeRecordDbService.GetDataDirectory();
                string newPath = RtScopeRecordDbService.BuildNewDbPath(dir);
                if (!SwitchDatabase(newPath)) return;
                DXMessageBox.Show($"새 DB '{Path.GetFileName(newPath)}' 생성 및 전환 완료.", "Database", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                DXMessageBox.Show($"새 DB 생성 실패:\n{ex.Message}", "Database", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Renames the currently open database and persists the new path to config.
        /// </summary>
        private void BtnRenameDatabase_Click(object sender, RoutedEventArgs e)
        {
            // Renaming needs an open database; otherwise the user only gets a hint.
            if (!RtScopeRecordDbService.Instance.IsDatabaseSelected)
            {
                DXMessageBox.Show(
                    "선택된 DB가 없습니다. 먼저 DB를 고르거나 새로 만드세요.",
                    "Database",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            string currentPath = RtScopeRecordDbService.Instance.DbFilePath;
            // Setting Owner makes the dialog modal over the window that hosts this panel.
            var dlg = new RtScopeDbRenameDialog(currentPath)
            {
                Owner = Window.GetWindow(this)
            };

            // Cancel or close returns false or null, and nothing changes.
            if (dlg.ShowDialog() != true) return;

            try
            {
                // The dialog supplies the new name without its extension, and the service returns
                // the new full path, which is then saved as the last database. On success the
                // panel is not refreshed here.
                string newPath = RtScopeRecordDbService.Instance.RenameCurrentDatabase(dlg.NewFileNameWithoutExtension);
                RtScopeConfigService.Instance.SetLastDatabasePath(newPath);
                DXMessageBox.Show(
                    $"'{Path.GetFileName(currentPath)}' → '{Path.GetFileName(newPath)}'로 변경했습니다.",
                    "Database",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                DXMessageBox.Show(
                    $"DB 이름 변경 실패:\n{ex.Message}",
                    "Database",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                RefreshDbPanel();
            }
        }

        private void BtnOpenDatabase_Click(object sender, RoutedEventArgs e)
        {
            // CheckFileExists means only an existing file reaches SwitchDatabase. The filter
            // starts on .db files inside the data directory.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "측정 DB 열기",
                Filter = "SQLite DB (*.db)|*.db|모든 파일 (*.*)|*.*",
                InitialDirectory = RtScopeRecordDbService.GetDataDirectory(),
                CheckFileExists = true
            };

            if (dlg.ShowDialog() != true) return;
            // Failures are reported inside SwitchDatabase, so the result is not needed here.
            SwitchDatabase(dlg.FileName);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the caller's name when none is given, but every call in this
        /// class passes nameof explicitly.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
