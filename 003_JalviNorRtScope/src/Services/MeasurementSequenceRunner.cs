/*
 * Runs a measurement sequence: the checked steps, in order, each repeated its own count of times,
 * with the whole list repeated a lap count of times. StartAsync takes a fixed copy of the steps
 * and locks switching of the record database for the run. It then drives RunSequenceAsync, which
 * picks the MPU or SP runner for each step and hands it ExecuteStep as the step action.
 * ExecuteStep records failures in _actionError instead of throwing, and the loop checks that field
 * after each measurement. RequestStop cancels the token, stops both runners and stops the buffer
 * this runner started; ProgressChanged and Finished report the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalviNor.Controller;
using JalviNor.RtScope.ViewModels;

namespace JalviNor.RtScope.Services
{
    /// <summary>시퀀스 진행 상태(진행 표시 콜백용). Text에 표시용 문자열이 들어온다.</summary>
    internal sealed class MeasurementSequenceProgress
    {
        /// <summary>
        /// True for failures and abort reasons; cancellation, per-repetition progress and
        /// completion text are reported with false.
        /// </summary>
        public bool IsError { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// 측정 시퀀스 실행기.
    /// 체크된 Step을 실행 순서대로, Step별 반복 횟수와 시퀀스 반복 횟수만큼 실행한다.
    /// 각 측정 직전에 Step 동작(RunBuffer)을 한 번 실행하고, 측정이 끝나면 다음 회차까지 지연한다.
    /// </summary>
    internal sealed class MeasurementSequenceRunner
    {
        private readonly MeasurementSequenceViewModel _sequence;
        /// <summary>
        /// Used for every step whose Target is not SP.
        /// </summary>
        private readonly IScopeMeasurementRunner _mpu;
        private readonly IScopeMeasurementRunner _sp;

        /// <summary>
        /// Exists only while StartAsync is running; RequestStop cancels it, and the finally block
        /// disposes it and sets it back to null.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Null until SetAcsManager is called; ExecuteStep then treats the step as not connected,
        /// and StopRunningAction does nothing.
        /// </summary>
        private AcsManager _acs;

        /// <summary>현재 Step 동작 실행 오류(중단 조건)</summary>
        private string _actionError;
        /// <summary>이 시퀀스가 RunBuffer로 띄워 둔 버퍼 번호(중단 시 StopBuffer)</summary>
        private int? _runningBufferIndex;

        public MeasurementSequenceRunner(MeasurementSequenceViewModel sequence, IScopeMeasurementRunner mpu, IScopeMeasurementRunner sp)
        {
            _sequence = sequence ?? throw new ArgumentNullException(nameof(sequence));
            _mpu = mpu ?? throw new ArgumentNullException(nameof(mpu));
            _sp = sp ?? throw new ArgumentNullException(nameof(sp));
        }

        /// <summary>
        /// Set only after the empty-step check, so an empty selection never marks the runner as
        /// running; a second StartAsync while it is true returns at once.
        /// </summary>
        public bool IsRunning { get; private set; }

        public event EventHandler<MeasurementSequenceProgress> ProgressChanged;
        /// <summary>완료(true) / 오류·취소 중단(false)</summary>
        public event EventHandler<bool> Finished;

        public void SetAcsManager(AcsManager manager)
        {
            _acs = manager;
        }

        /// <summary>시퀀스 시작(체크된 Step만, 실행 순서대로). UI 스레드에서 호출한다.</summary>
        public async Task StartAsync()
        {
            if (IsRunning) return;

            // Fixes which steps run and their order for the whole run, but each step's counts,
            // duration and delay are still read from the step object when they are used.
            var steps = _sequence.EnabledSteps.ToArray();
            if (steps.Length == 0)
            {
                Report(true, "실행할 Step이 없습니다(체크된 항목 없음).");
                // Finished(false) is raised here without IsRunning ever having been set.
                Finished?.Invoke(this, false);
                return;
            }

            // A repeat count of 0 or below still runs one lap.
            int laps = Math.Max(1, _sequence.SequenceRepeatCount);

            IsRunning = true;
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            // DB가 선택되어 있지 않으면 잠그기 전에 하나를 자동 생성한다 (잠긴 뒤에는 Step마다 만들 수 없다)
            if (!RtScopeRecordDbService.Instance.IsDatabaseSelected)
            {
                // The database is selected before the lock below; a failure here is only reported,
                // and measurement goes ahead without it.
                try
                {
                    RtScopeRecordDbService.SelectAutoCreatedDatabase();
                }
                catch (Exception ex)
                {
                    Report(true, "DB 자동 생성 실패(측정은 계속 진행됩니다): " + ex.Message);
                }
            }
            // 시퀀스가 도는 동안은 기록 DB 전환을 막는다
            RtScopeRecordDbService.Instance.LockDatabaseSwitch();

            bool completed = false;
            try
            {
                // Any exception leaves completed false, so Finished reports an abort.
                completed = await RunSequenceAsync(steps, laps, ct);
            }
            catch (Exception ex)
            {
                Report(true, "시퀀스 오류: " + ex.Message);
            }
            finally
            {
                // Unlocks and clears IsRunning before raising Finished, so a Finished handler sees
                // the runner idle and can start it again.
                RtScopeRecordDbService.Instance.UnlockDatabaseSwitch();
                IsRunning = false;
                _cts.Dispose();
                _cts = null;
                Finished?.Invoke(this, completed);
            }
        }

        private async Task<bool> RunSequenceAsync(MeasurementStep[] steps, int laps, CancellationToken ct)
        {
            for (int lap = 1; lap <= laps; lap++)
            {
                for (int s = 0; s < steps.Length; s++)
                {
                    MeasurementStep step = steps[s];
                    // Any target other than SP runs on the MPU runner.
                    IScopeMeasurementRunner runner = step.Target == MeasurementTarget.SP ? _sp : _mpu;
                    // A repeat count of 0 or below runs the step once.
                    int reps = Math.Max(1, step.RepeatCount);

                    for (int r = 1; r <= reps; r++)
                    {
                        // Cancellation is checked before every repetition, so a stop that arrives
                        // during a delay ends the loop here as well.
                        if (ct.IsCancellationRequested)
                        {
                            Report(false, "시퀀스 취소됨");
                            return false;
                        }
                        // If a runner refuses to start, the whole sequence stops, not just this
                        // step.
                        if (!runner.CanStart(out string reason))
                        {
                            Report(true, "중단 — " + reason);
                            return false;
                        }

                        Report(false, BuildProgressText(lap, laps, s, steps.Length, step, r, reps));
                        // Cleared so that an action error from an earlier repetition is not taken
                        // as this repetition's error.
                        _actionError = null;

                        // Step 실행 직전에 Action(RunBuffer 1회) → 측정 완료까지 대기 → Wait(이후 Step 기동 지연)
                        bool ok = await runner.RunOnceAsync(
                            step.DurationSec,
                            () => ExecuteStep(step),
                            ct);

                        // Checked in this order so that a user stop is reported as a cancellation,
                        // even if the interrupted run also left an action error or a false result.
                        if (ct.IsCancellationRequested)
                        {
                            Report(false, "시퀀스 취소됨");
                            return false;
                        }
                        if (_actionError != null)
                        {
                            Report(true, "중단 — " + _actionError);
                            return false;
                        }
                        if (!ok)
                        {
                            Report(true, "중단 — " + runner.DisplayName + " 측정이 정상 종료되지 않았습니다.");
                            return false;
                        }

                        // 마지막 회차가 아니면 지연(마지막은 반복/다음이 없으니 기다리지 않음)
                        bool last = lap == laps && s == steps.Length - 1 && r == reps;
                        // The step's RepeatDelaySec is also used between steps and between laps.
                        // For example, with 2 laps, 3 steps and 2 reps, every repetition is
                        // followed by a delay except lap 2, step 3, rep 2.
                        if (!last && !await DelayAsync(step.RepeatDelaySec, ct))
                            return false;
                    }
                }
            }

            Report(false, $"완료 — {laps}회 × {steps.Length}개 Step");
            return true;
        }

        private static async Task<bool> DelayAsync(double seconds, CancellationToken ct)
        {
            // Seconds become whole milliseconds, and negative values are treated as 0. For
            // example, 0.25 s gives 250 ms, waited as slices of 100, 100 and 50.
            int remaining = (int)Math.Round(Math.Max(0, seconds) * 1000);
            do
            {
                // With 0 ms the loop still runs once, with a 1 ms slice, because of Max(1,
                // remaining).
                int slice = Math.Min(100, Math.Max(1, remaining));
                await Task.Delay(slice);
                remaining -= slice;
                // Cancellation is checked only after each slice, so a stop takes effect within
                // about 100 ms.
                if (ct.IsCancellationRequested) return false;
            } while (remaining > 0);
            return true;
        }

        private static string BuildProgressText(int lap, int laps, int stepIndex, int stepCount, MeasurementStep step, int rep, int reps)
        {
            var parts = new List<string>();
            // For example, lap 1 of 2, the first of 3 steps and a single rep give "랩 1/2 · Step
            // 1/3 · [summary]"; any counter whose total is 1 is left out.
            if (laps > 1) parts.Add($"랩 {lap}/{laps}");
            if (stepCount > 1) parts.Add($"Step {stepIndex + 1}/{stepCount}");
            parts.Add($"[{step.DisplaySummary}]");
            if (reps > 1) parts.Add($"회차 {rep}/{reps}");
            return string.Join(" · ", parts);
        }

        /// <summary>실행 중인 시퀀스 중단 (UI에서 중단 버튼)</summary>
        public void RequestStop()
        {
            // Does nothing when idle.
            if (!IsRunning) return;
            _cts?.Cancel();
            // Both runners are stopped whichever one is measuring.
            _mpu.RequestStop();
            _sp.RequestStop();
            StopRunningAction();
        }

        /// <summary>이 시퀀스가 띄운 것으로 알려진 버퍼를 멈춘다. 모르는 버퍼는 건드리지 않는다.</summary>
        private void StopRunningAction()
        {
            if (_acs == null)
                return;

            // The index is taken and cleared before stopping, so a second stop call does not stop
            // the same buffer again.
            int? index = _runningBufferIndex;
            _runningBufferIndex = null;
            if (index.HasValue && TryGetProgramBuffer(index.Value, out var pgmBuffer))
            {
                // Errors from StopBuffer are ignored so the rest of the stop path still completes.
                try { _acs.StopBuffer(pgmBuffer); } catch { }
            }
        }

        /// <summary>Step 액션 실행(측정 기동 직전 1회)</summary>
        private void ExecuteStep(MeasurementStep step)
        {
            // Failures are stored in _actionError rather than thrown, so that RunSequenceAsync can
            // stop the sequence after the run returns.
            if (_acs == null || !_acs.IsConnected)
            {
                _actionError = "동작 실행 실패: 통신이 연결되어 있지 않습니다.";
                return;
            }

            try
            {
                switch (step.ActionType)
                {
                    case MeasurementActionType.RunBuffer:
                        ExecuteRunBuffer(step);
                        break;
                    default:
                        _actionError = $"동작 실행 실패: 알 수 없는 종류({step.ActionType})";
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the controller calls become an action error as well.
                _actionError = "동작 실행 실패: " + ex.Message;
            }
        }

        private void ExecuteRunBuffer(MeasurementStep step)
        {
            if (!TryGetProgramBuffer(step.BufferIndex, out var pgmBuffer))
            {
                _actionError = $"RunBuffer 실패: 유효하지 않은 Buffer #{step.BufferIndex}";
                return;
            }

            // With UseLabel off, or a null Label, an empty label is passed; otherwise the label is
            // trimmed.
            string label = step.UseLabel ? (step.Label ?? "").Trim() : "";
            if (!_acs.RunBuffer(pgmBuffer, label))
            {
                _actionError = $"RunBuffer 실패(Buffer #{step.BufferIndex}): {_acs.GetLastErrorString()}";
                return;
            }
            // Recorded only when RunBuffer succeeds, so StopRunningAction stops only a buffer this
            // runner actually started.
            _runningBufferIndex = step.BufferIndex;
        }

        private static bool TryGetProgramBuffer(int bufferIndex, out ProgramBuffer buffer)
        {
            // Builds the enum member name from the index; only an index whose name exists in
            // ProgramBuffer yields true.
            return Enum.TryParse($"ACSC_BUFFER_{bufferIndex}", out buffer);
        }

        private void Report(bool isError, string text)
        {
            // Raised on the calling thread, synchronously.
            ProgressChanged?.Invoke(this, new MeasurementSequenceProgress { IsError = isError, Text = text });
        }
    }
}
