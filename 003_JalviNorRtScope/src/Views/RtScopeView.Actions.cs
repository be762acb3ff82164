/*
 * Holds the view's record and signal actions. A record's per-chart signal lists are turned into
 * RtScopeSignalConfig entries, the chart layout is resized to match, and the entries are loaded as
 * measure signals. Records are appended in one batched grid update and then all are plotted. On a
 * database switch the records are unhooked and cleared. Add and delete buttons map the UI's target
 * chart or row Tag onto the view's signal methods.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Core;
using JalviNor.RtScope.Services;
using JalviNor.RtScope.ViewModels;

namespace JalviNor.RtScope.Views
{
    public partial class RtScopeView : UserControl, INotifyPropertyChanged, IScopeMeasurementRunner
    {
        #region Signal color palette
        // 신호 색 팔레트 (8색).
        private static readonly string[] _recPalette = new[] {
            "#3399FF","#FF6633","#33CC66","#FF33CC",
            "#FFCC00","#CC33FF","#00CCCC","#FF9900",
        };
        #endregion

        #region Data / chart attributes

        private void BtnLoadSignalConfigFromRecord_Click(object sender, RoutedEventArgs e)
        {
            // A history record may have only its header loaded, so its signal data is loaded on
            // demand before the names are checked.
            var rec = GetSignalInfoSourceRecord();
            if (rec == null) { MessageBox.Show("Records 목록에서 레코드를 먼저 선택하세요.", "RT-Scope(MPU)", MessageBoxButton.OK, MessageBoxImage.Asterisk); return; }
            // 과거 이력 레코드도 차트 신호 정보 관리를 볼 수 있도록 시그널 정보만 온디맨드 로드 (Controller 불필요).
            if (rec.IsDataPending) RtScopeRecordDbService.Instance.LoadRecordData(rec);
            if (rec.ChartSignalNames == null || rec.ChartSignalNames.Length == 0) { MessageBox.Show("이 레코드에는 불러올 시그널 구성이 없습니다.", "RT-Scope(MPU)", MessageBoxButton.OK, MessageBoxImage.Asterisk); return; }

            // The outer array length is the record's chart count, and it also sets the layout size
            // later.
            int origChartCount = rec.ChartSignalNames.Length;

            var loaded = new List<RtScopeSignalConfig>();
            for (int c = 0; c < origChartCount; c++)
            {
                var names = rec.ChartSignalNames[c] ?? new List<string>();
                // The color, width and type arrays may be shorter than the name array or missing,
                // so each is read only when the chart index is in range.
                var colors = c < (rec.ChartSignalColors?.Length ?? 0) ? rec.ChartSignalColors[c] : null;
                var widths = c < (rec.ChartSignalLineWidths?.Length ?? 0) ? rec.ChartSignalLineWidths[c] : null;
                var types = c < (rec.ChartSignalTypes?.Length ?? 0) ? rec.ChartSignalTypes[c] : null;
                for (int i = 0; i < names.Count; i++)
                {
                    // Missing values fall back to defaults. For example, with 3 names but 2
                    // colors, the third signal gets "#3399FF". An empty type becomes "Real" and a
                    // missing width becomes 2.
                    loaded.Add(new RtScopeSignalConfig
                    {
                        ChartIndex = c,
                        ColorHex = colors != null && i < colors.Count ? colors[i] : "#3399FF",
                        IsActive = true,
                        VariableName = names[i],
                        VariableType = types != null && i < types.Count && !string.IsNullOrEmpty(types[i]) ? types[i] : "Real",
                        LineWidth = widths != null && i < widths.Count ? widths[i] : 2,
                    });
                }
            }

            // The layout is set to the record's chart count first, so that ChartIndex values 0 to
            // origChartCount-1 line up with it.
            SetLayout(origChartCount);
            LoadSignals(loaded);
            DXMessageBox.Show($"'{rec.Note}' 레코드의 시그널 구성을 Measure Signals에 불러왔습니다.", "RT-Scope(MPU)", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        #endregion

        #region Measurement records (list / DB switch)

        /// <summary>DB 교체 시 호출 — 레코드 이벤트 구독을 해제하고 목록과 선택을 비운다.</summary>
        public void ClearRecordsForDatabaseSwitch()
        {
            // Handlers are removed before Clear so that the removed records stop reaching
            // OnRecordPropertyChanged.
            foreach (var r in MeasurementRecords)
                r.PropertyChanged -= OnRecordPropertyChanged;
            MeasurementRecords.Clear();
            SelectedRecord = null;
            SelectedRecordDataView = null;
        }

        /// <summary>불러온 레코드를 목록에 추가하고 전체 레코드를 RecordChart에 그린다.</summary>
        public void ApplyLoadedRecords(IEnumerable<RtMeasurementRecord> records)
        {
            if (records != null)
            {
                // The adds are batched into one grid update, and the finally block ends the batch
                // even if enumerating the records throws.
                RecordsGrid?.BeginDataUpdate();
                try
                {
                    foreach (var r in records) MeasurementRecords.Add(r);
                }
                finally
                {
                    RecordsGrid?.EndDataUpdate();
                }
            }
            // This runs even when records is null, so the chart and signal view are still redrawn
            // from the current list.
            PlotAllRecords(true);
            RefreshRecordSignalsView(true);
            OnPropertyChanged(nameof(CurrentDatabaseName));
        }
        #endregion

        #region Checks / actions
        private void BtnRtAddSignal_Click(object sender, RoutedEventArgs e)
        {
            int target = AddSignalTargetChart - 1;   // 팝업은 1-base, 내부는 0-base
            // For example, a popup value of 1 gives index 0; a value of 5 with 3 charts is out of
            // range and falls back to chart 0.
            if (target < 0 || target >= ChartViewModels.Count) target = 0;
            // With no charts, nothing is added.
            if (ChartViewModels.Count > 0) AddSignal(ChartViewModels[target]);
        }
        private void BtnRtDeleteSignalRow_Click(object sender, RoutedEventArgs e)
        {
            // per-row 삭제 버튼은 Tag로 시그널(RtScopeSignal)을 받는다.
            if ((sender as FrameworkElement)?.Tag is RtScopeSignal s) RemoveSignal(s);
        }

        #endregion
    }
}
