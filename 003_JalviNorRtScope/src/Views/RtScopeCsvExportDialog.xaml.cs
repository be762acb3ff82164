/*
 * Lists measurement records newest first, grouped by recorded date, and lets the user tick which
 * ones to export. Export then writes one CSV per ticked record into a folder the user picks, and
 * closes the dialog. ExportItem pairs each record with its check state and raises change
 * notifications, so the select-all and deselect-all buttons refresh the bound checkboxes.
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
    public partial class RtScopeCsvExportDialog : ThemedWindow
    {
        /// <summary>
        /// The same item instances back the grouped view and every handler, so a checkbox ticked in
        /// the list is what export reads.
        /// </summary>
        private readonly List<ExportItem> _items;

        public RtScopeCsvExportDialog(IEnumerable<RtMeasurementRecord> records)
        {
            InitializeComponent();
            // With no sort on the view, groups appear in the order their items are met.
            // Newest-first ordering therefore puts the latest date group on top, and the latest
            // record first inside each group.
            _items = records
                .OrderByDescending(r => r.RecordedAt)
                .Select(r => new ExportItem(r))
                .ToList();

            var view = CollectionViewSource.GetDefaultView(_items);
            // The group key is ExportItem.RecordDate, so each group's Name is a DateTime, the
            // shape the date header converters read.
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
            // With nothing ticked, the dialog warns and stays open.
            if (selected.Count == 0)
            {
                MessageBox.Show("내보낼 측정 데이터를 하나 이상 선택하세요.",
                    "RT-Scope(MPU)", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            string folder = CsvExportHelper.AskExportFolder();
            // A null folder ends the click with the dialog still open and the checks intact.
            if (folder == null) return;

            bool hadError;
            // File names use the record timestamp to the second. hadError only chooses a warning
            // or an information icon for the returned summary text.
            string result = CsvExportHelper.ExportEach(
                selected,
                folder,
                record => $"{record.RecordedAt:yyyyMMdd_HHmmss}",
                record => BuildCsv(record),
                record => record.Note,
                out hadError);

            DXMessageBox.Show(result, "RT-Scope(MPU)", MessageBoxButton.OK,
                hadError ? MessageBoxImage.Warning : MessageBoxImage.Information);

            // The dialog closes with true after any export attempt, including one that reported
            // errors.
            DialogResult = true;
            Close();
        }

        private static string BuildCsv(RtMeasurementRecord record)
        {
            // Record data may not be loaded yet, so it is pulled from the DB service before the
            // table is built.
            if (record.IsDataPending)
                RtScopeRecordDbService.Instance.LoadRecordData(record);

            var sb = new StringBuilder();
            CsvExportHelper.AppendTable(sb, RtScopeView.BuildDataTable(record, true));
            return sb.ToString();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private class ExportItem : System.ComponentModel.INotifyPropertyChanged
        {
            public RtMeasurementRecord Record { get; }

            /// <summary>
            /// The name must match the "RecordDate" string in the group description; renaming it
            /// breaks grouping without a compile error.
            /// </summary>
            public DateTime RecordDate => Record.RecordedDate;

            private bool _isChecked;
            public bool IsChecked
            {
                get => _isChecked;
                set
                {
                    if (_isChecked == value) return;
                    _isChecked = value;
                    OnPropertyChanged(nameof(IsChecked));
                }
            }

            public ExportItem(RtMeasurementRecord record)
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
