using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using DevExpress.Xpf.Core;
using JalviNor.RtScope.Services;

namespace JalviNor.RtScope.Views
{
    /// <summary>
    /// RT-Scope DB 열기/병합 진행 다이얼로그(취소 불가).
    /// </summary>
    public partial class RtScopeDbLoadProgressWindow : ThemedWindow
    {
        /// <summary>이 시간 안에 끝나는 작업은 다이얼로그를 띄우지 않는다(빠른 DB
        /// 조회마다 창이 번쩍이지 않도록).</summary>
        private const int ShowDelayMs = 400;

        /// <summary>작업이 끝나기 전에는 사용자가 닫지 못하게 막는다.</summary>
        private bool _completed;

        private RtScopeDbLoadProgressWindow()
        {
            InitializeComponent();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!_completed)
            {
                // Blocks user close while work runs; _completed is set in the finally before
                // Close, so only RunAsync can close the window.
                e.Cancel = true;
            }
            base.OnClosing(e);
        }

        private void Report(RtDbLoadProgress p)
        {
            TxtStage.Text = p.Stage ?? "";
            TxtDetail.Text = p.Detail ?? "";
            // Clamps to the bar's 0-100 range, e.g. 130 shows as 100 and -5 as 0.
            BarProgress.Value = Math.Max(0, Math.Min(100, p.Percent));
        }

        /// <summary>
        /// 장시간 DB 로드 작업(<paramref name="work"/>)을 대화창과 함께 실행한다.
        /// <para>창은 작업이 <see cref="ShowDelayMs"/> 안에 끝나면 아예 뜨지 않고,
        /// 늦어질 때만 띄운다(띄워진 동안에는 오너 창을 비활성화해 다른 DB 조작이
        /// 섞이지 않게 한다). 작업 완료를 기다렸다가 창을 닫고 오너를 복구한다.</para>
        /// </summary>
        /// <param name="owner">소유자 창(null이면 소유자 없이 띄움).</param>
        /// <param name="dbPath">대상 DB 경로(대화창에 파일명 표시).</param>
        /// <param name="work">
        /// 진행률 콜백을 받는 비동기 작업. <c>work</c> 내부에서
        /// <c>Task.Run</c>으로 DB I/O를 오프로드해도 된다(원래 컨텍스트로 복귀하므로
        /// 이후 코드는 UI 스레드에서 재개된다).
        /// </param>
        internal static async Task RunAsync(
            Window owner, string dbPath, Func<IProgress<RtDbLoadProgress>, Task> work)
        {
            var dlg = new RtScopeDbLoadProgressWindow { Owner = owner };
            dlg.TxtDbName.Text = string.IsNullOrEmpty(dbPath) ? "" : Path.GetFileName(dbPath);
            dlg.Report(new RtDbLoadProgress("준비 중…", "", 0));

            // Progress captures the calling context, so Report runs on the UI thread even when
            // work reports from Task.Run.
            var progress = new Progress<RtDbLoadProgress>(dlg.Report);
            var task = work(progress);

            // 짧은 DB는 창을 아예 띄우지 않는다(잦은 open-db 조회마다 깜빡임 방지).
            // ShowDelayMs 이후에도 work가 끝나지 않았을 때만 창을 띄운다.
            var shown = false;
            // The dialog appears only if work is still running after ShowDelayMs; a task that
            // finishes first, including one that faults, skips the window entirely and its result
            // or exception surfaces at the await below.
            if (await Task.WhenAny(task, Task.Delay(ShowDelayMs)) != task)
            {
                if (owner != null)
                {
                    owner.IsEnabled = false;
                }
                dlg.Show();
                shown = true;
            }
            try
            {
                await task;
            }
            finally
            {
                // Set even when work throws, so the window can always close and the owner is
                // re-enabled.
                dlg._completed = true;
                if (shown)
                {
                    dlg.Close();
                    if (owner != null)
                    {
                        owner.IsEnabled = true;
                        // Activate returns focus to the owner, which was disabled while the dialog
                        // was up.
                        owner.Activate();
                    }
                }
            }
        }
    }
}
