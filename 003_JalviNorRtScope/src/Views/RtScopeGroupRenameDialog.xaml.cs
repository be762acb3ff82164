/*
 * A modal editor for a group's alias. The constructor shows the group key read-only with each " |
 * " separator turned into a line break, pre-fills the current alias, then selects and focuses it
 * so typing replaces it. Both the OK button and the Return key go through Commit, which stores the
 * trimmed alias and sets DialogResult to true.
 */
namespace JalviNor.RtScope.Views
{
    /// <summary>
    /// Records 그룹 별칭 편집 다이얼로그 — 그룹 구성 표시 + 별칭 텍스트박스.
    /// </summary>
    public partial class RtScopeGroupRenameDialog : DevExpress.Xpf.Core.ThemedWindow
    {
        /// <summary>
        /// 확인 시 입력된 별칭 (앞뒤 공백 제거).
        /// </summary>
        public string AliasName
        {
            get;
            private set;
        } = "";

        public RtScopeGroupRenameDialog(string groupKey, string currentAlias)
        {
            InitializeComponent();
            // For example, a key of "A | B" is shown as "A" and "B" on two lines; a blank or null
            // key shows the placeholder text instead.
            TxtGroupKey.Text = string.IsNullOrWhiteSpace(groupKey) ? "(구성 정보 없음)" : groupKey.Replace(" | ", "\n");
            TxtAlias.Text = currentAlias ?? "";
            TxtAlias.SelectAll();
            TxtAlias.Focus();
        }

        private void BtnOk_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Commit();
        }

        private void TxtAlias_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Any key other than Return is left to the text box as normal input.
            if (e.Key != System.Windows.Input.Key.Return) return;
            Commit();
            e.Handled = true;
        }

        private void Commit()
        {
            // A null Text gives an empty alias rather than null.
            AliasName = TxtAlias.Text?.Trim() ?? "";
            DialogResult = true;
        }
    }
}
