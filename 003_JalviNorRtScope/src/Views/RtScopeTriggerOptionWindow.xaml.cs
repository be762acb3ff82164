/*
 * Trigger settings window that edits the object returned by CloneCondition, not the passed
 * settings. That object is bound as DataContext. Apply copies it back with CopyConditionFrom and
 * closes; Cancel closes without copying, so the caller's settings stay as they were. The
 * comparison operator list follows the external value type.
 */
using System.Collections;
using System.Windows;
using DevExpress.Xpf.Core;
using JalviNor.RtScope.ViewModels;

namespace JalviNor.RtScope.Views
{
    /// <summary>
    /// 실시간 트리거 설정창 — 내부 트리거(채널 선택 방식)와 외부 트리거(값/상태 조건 방식) 중
    /// 하나를 고르고 설정한다.
    /// </summary>
    public partial class RtScopeTriggerOptionWindow : ThemedWindow
    {
        private readonly RtScopeTriggerSettings _target;
        private readonly RtScopeTriggerSettings _working;

        public RtScopeTriggerOptionWindow(RtScopeTriggerSettings settings, IEnumerable availableChannels)
        {
            InitializeComponent();
            _target = settings;
            _working = settings.CloneCondition();

            CmbTriggerChannel.ItemsSource = availableChannels;
            CmbTriggerSlope.ItemsSource = System.Enum.GetValues(typeof(RtScopeTriggerSlope));
            CmbExtValueType.ItemsSource = System.Enum.GetValues(typeof(ExternalValueType));
            // Fills the operator list before binding, so it matches the starting value type.
            ApplyCompareOps();

            DataContext = _working;

            // 외부 트리거: 값 종류에 따라 비교 연산자 목록을 바꾼다
            _working.External.PropertyChanged += (s, e) =>
            {
                // Only a ValueType change reloads the operators, since the allowed set depends on
                // it.
                if (e.PropertyName == nameof(ExternalTriggerCondition.ValueType)) ApplyCompareOps();
            };
        }

        private void ApplyCompareOps()
        {
            CmbExtCompare.ItemsSource = ExternalTriggerCondition.GetCompareOps(_working.External.ValueType);
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            // The edits reach the caller's settings only here.
            _target.CopyConditionFrom(_working);
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();
    }
}
