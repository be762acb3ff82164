/*
 * Dialog that asks for a new DB file name, without its extension. The name is checked when the
 * dialog opens and on every edit, and OK is enabled only when the name is valid and differs from
 * the current one. Enter or OK stores the trimmed name in NewFileNameWithoutExtension and sets
 * DialogResult to true. The dialog renames nothing itself; the caller reads the property.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DevExpress.Xpf.Core;

namespace JalviNor.RtScope.Views
{
    public partial class RtScopeDbRenameDialog : ThemedWindow
    {
        private readonly string _currentPath;
        private readonly string _currentNameNoExt;

        public string NewFileNameWithoutExtension { get; private set; }

        public RtScopeDbRenameDialog(string currentDbPath)
        {
            InitializeComponent();
            _currentPath = currentDbPath;
            // Falls back to an empty string so the comparisons in Validate never see null.
            _currentNameNoExt = Path.GetFileNameWithoutExtension(currentDbPath) ?? "";
            TxtCurrentName.Text = Path.GetFileName(currentDbPath);
            TxtCurrentName.ToolTip = currentDbPath;
            TxtNewName.Text = _currentNameNoExt;
            TxtNewName.SelectAll();
            TxtNewName.Focus();
            // The box starts with the current name, so this first run leaves OK disabled.
            Validate();
        }

        private void TxtNewName_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            Validate();
        }

        private void TxtNewName_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter is marked handled even when OK is disabled, and then nothing is committed.
            if (e.Key != Key.Return) return;
            if (BtnOk.IsEnabled)
            {
                Commit();
            }
            e.Handled = true;
        }

        /// <summary>
        /// 이름 유효성 검사. 확인 버튼을 켜고 끄고, 틀린 이유를 보여 준다 (런타임 오류 대신).
        /// </summary>
        private void Validate()
        {
            // The checks run in order and the first failure wins; for example "log." passes the
            // first two checks and stops at the trailing-dot check.
            string name = (TxtNewName.Text ?? "").Trim();
            string error = null;

            if (name.Length == 0)
            {
                error = "이름을 입력하세요.";
            }
            else if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                // Lists each bad character once; for example "a/b/c" reports just "/".
                string bad = new string(name.Where(c => Path.GetInvalidFileNameChars().Contains(c)).Distinct().ToArray());
                error = "파일 이름에 쓸 수 없는 문자가 있습니다: " + bad;
            }
            else if (name.EndsWith(".", StringComparison.Ordinal) || name.EndsWith(" ", StringComparison.Ordinal))
            {
                error = "이름 끝에는 점(.)이나 공백을 쓸 수 없습니다.";
            }
            else if (string.Equals(name, _currentNameNoExt, StringComparison.OrdinalIgnoreCase)
                     && !string.Equals(name, _currentNameNoExt, StringComparison.Ordinal))
            {
                // 대소문자만 다른 경우 — Windows 파일시스템은 대소문자를 구분하지 않아서
                // 바꿔도 실제로는 안 바뀌므로 막아 둔다.
                error = "대소문자만 다른 이름으로는 바꿀 수 없습니다.";
            }
            else if (TargetExists(name))
            {
                error = "같은 이름의 DB가 이미 있습니다.";
            }

            TxtValidation.Text = error ?? "";
            // An unchanged name has no error text but still disables OK; for example, with "data"
            // as the current name, "data" shows no message, while "Data" shows the case-only
            // message.
            BtnOk.IsEnabled = error == null && !string.Equals(name, _currentNameNoExt, StringComparison.Ordinal);
        }

        /// <summary>
        /// Looks for "&lt;name&gt;.db" in the current file's folder; a path with no folder, or any
        /// exception, counts as not existing.
        /// </summary>
        private bool TargetExists(string name)
        {
            try
            {
                string dir = Path.GetDirectoryName(_currentPath);
                if (string.IsNullOrEmpty(dir)) return false;
                return File.Exists(Path.Combine(dir, name + ".db"));
            }
            catch
            {
                return false;
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            Commit();
        }

        private void Commit()
        {
            // Trims just as Validate does, so the returned name is the one that was checked.
            NewFileNameWithoutExtension = (TxtNewName.Text ?? "").Trim();
            // In a window shown with ShowDialog, setting DialogResult also closes it.
            DialogResult = true;
        }
    }
}
