/*
 * Lists SP measurement records newest first, grouped by recorded date, each with a one-line
 * summary of signals and duration. Ticked records are exported as one CSV per record into a chosen
 * folder, and the dialog then closes. Each CSV begins with '#' header lines carrying timing,
 * session and per-signal scale and offset, followed by the data table. Records whose data is still
 * pending are loaded just before their CSV is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DevExpress.Xpf.Core;
using JalviNor.RtScope.Services;
using JalviNor.RtScope.ViewModels;

namespace JalviNor.RtScope.Views
{
    public partial class RtSpScopeCsvExportDialog : ThemedWindow
    {
        private readonly List<ExportItem> _items;

        public RtSpScopeCsvExportDialog(IEnumerable<RtSpMeasurementRecord> records)
        {
            InitializeComponent();
            // Newest-first order also sets the order of the date groups and of the items within
            // each group, because the view adds no sort.
            _items = records
                .OrderByDescending(r => r.RecordedAt)
                .Select(r => new ExportItem(r))
                .ToList();

            var view = CollectionViewSource.GetDefaultView(_items);
            // Groups by RecordDate, so each group Name is the DateTime the header converters
            // expect.
            view.GroupDescriptions.Add(new PropertyGroupDescription("RecordDate"));
            LstRecords.ItemsSource = view;
        }

        private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _items) item.IsChecked = true;
        }

        private void BtnDeselectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _items) item.IsChecked = false;
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            var selected = _items.Where(i => i.IsChecked).Select(i => i.Record).ToList();
            // An empty selection only warns; the dialog stays open.
            if (selected.Count == 0)
            {
                MessageBox.Show("내보낼 측정 데이터를 하나 이상 선택하세요.",
                    "RT-Scope(SP)", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            string folder = CsvExportHelper.AskExportFolder();
            // A null folder returns without closing, keeping the checks.
            if (folder == null) return;

            bool hadError;
            // The "SP_" prefix keeps these file names apart from the MPU export's bare timestamps.
            // hadError picks the summary's icon.
            string result = CsvExportHelper.ExportEach(
                selected,
                folder,
                record => $"SP_{record.RecordedAt:yyyyMMdd_HHmmss}",
                record => BuildCsv(record),
                record => record.Note,
                out hadError);

            DXMessageBox.Show(result, "RT-Scope(SP)", MessageBoxButton.OK,
                hadError ? MessageBoxImage.Warning : MessageBoxImage.Information);

            // Closes with true after any export attempt, even a partly failed one.
            DialogResult = true;
            Close();
        }

        private static string BuildCsv(RtSpMeasurementRecord record)
        {
            // Data is loaded lazily through the SP loader, because the table below needs the
            // signal samples.
            if (record.IsDataPending)
                RtScopeRecordDbService.Instance.LoadSpRecordData(record);

            var sb = new StringBuilder();
            // The header lines must come before the table so the '#' comments lead the file.
            AppendHeaderComments(sb, record);

            CsvExportHelper.AppendTable(sb, RtSpScopeView.BuildSpDataTableForExport(record));
            return sb.ToString();
        }

        private static void AppendHeaderComments(StringBuilder sb, RtSpMeasurementRecord record)
        {
            // Numbers use InvariantCulture so the decimal point is always '.', whatever the
            // machine locale. A period of 0.25 prints as 0.25, and 1.0 prints as 1.
            sb.AppendLine($"# RecordedAt={record.RecordedAt:yyyy-MM-dd HH:mm:ss.fff}  " +
                          $"SP={record.SpIndex}  Period={record.PeriodMs.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}ms  " +
                          $"Samples={record.TotalSamples}");
            // The session line appears only when SessionId is non-empty. The t0 range is added
            // only when HasT0Bracket is set.
            if (!string.IsNullOrEmpty(record.SessionId))
            {
                sb.AppendLine($"# RtSession={record.SessionId}" +
                              (record.HasT0Bracket
                                  ? $"  t0(RT TIME)={record.T0TimeBefore.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}~{record.T0TimeAfter.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}ms"
                                  : ""));
            }
            for (int i = 0; i < record.SignalKeys.Count; i++)
            {
                // If SignalAxes is shorter than SignalKeys, the missing axis indices fall back to
                // 0 rather than throwing.
                int axis = i < record.SignalAxes.Count ? record.SignalAxes[i] : 0;
                // The "R" format writes scale and offset so they parse back to the same double.
                sb.AppendLine($"# axes[{axis}].{record.SignalKeys[i]}  " +
                              $"Scale={record.GetSignalScale(i).ToString("R", System.Globalization.CultureInfo.InvariantCulture)}  " +
                              $"Offset={record.GetSignalOffset(i).ToString("R", System.Globalization.CultureInfo.InvariantCulture)}");
            }
            // The early-stop marker is the last header line, just before the table.
            if (record.IsEarlyStopped)
                sb.AppendLine("# EARLY STOPPED — trailing zeros may exist");
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private class ExportItem : System.ComponentModel.INotifyPropertyChanged
        {
            public RtSpMeasurementRecord Record { get; }

            public DateTime RecordDate => Record.RecordedDate;

            /// <summary>
            /// Uses the current culture, unlike the CSV header. For example, PeriodMs 0.5 with 2000
            /// samples gives 2000*0.5/1000, so the text reads "0.5 ms x 2000 = 1 s".
            /// </summary>
            public string Detail => $"{Record.SignalSummary}  |  {Record.PeriodMs:0.###} ms x {Record.TotalSamples} = " +
                                    $"{Record.TotalSamples * Record.PeriodMs / 1000.0:0.####} s" +
                                    (Record.IsEarlyStopped ? "  |  조기 정지" : "");

            private bool _isChecked;
            public bool IsChecked
            {
                get => _isChecked;
                set
                {
                    // Raising PropertyChanged only on a real change avoids redundant checkbox
                    // updates during select-all.
                    if (_isChecked == value) return;
                    _isChecked = value;
                    OnPropertyChanged(nameof(IsChecked));
                }
            }

            public ExportItem(RtSpMeasurementRecord record)
            {
                Record = record;
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            private void OnPropertyChanged(string name = null)
            {
                PropertyChanged?.Invoke(this,
                    new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }
    }
}
