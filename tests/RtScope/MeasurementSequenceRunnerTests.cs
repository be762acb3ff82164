/*
 * Drives the measurement sequence runner against a connected controller and two fake scopes, one
 * in the _mpu slot and one in the _sp slot. Each test checks which step runs reach which scope,
 * what the last progress line says and whether the record database switch is locked. Runner wires
 * the shared step list, both fakes and a progress recorder to a controller whose buffer 3 holds a
 * small START/STOP program. The fakes record every requested duration, so repeat counts show up as
 * list lengths, and every test first selects a database in its own temporary folder because the
 * runner locks the process-wide record database.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using JalviNor.Controller;
using JalviNor.RtScope.Services;
using JalviNor.RtScope.ViewModels;
using Xunit;

namespace JalviNor.Tests.RtScope
{
    /// <summary>The runner locks the record DB while it runs, so it shares the DB tests' collection.</summary>
    [Collection("RecordDb")]
    public class MeasurementSequenceRunnerTests : IDisposable
    {
        /// <summary>Each test starts with a database of its own selected, so a run creates none beside the tests.</summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("rtscope-seq-").FullName;

        /// <summary>
        /// Runs before each test, since xUnit builds a new instance per test; the database file is
        /// created inside the temporary folder that Dispose removes.
        /// </summary>
        public MeasurementSequenceRunnerTests() => RtScopeRecordDbService.Instance.SelectDatabase(Path.Combine(_dir, "seq.db"));

        public void Dispose()
        {
            // Pooled SQLite connections can keep the database file open, which would make the
            // recursive delete of the folder fail.
            SQLiteConnection.ClearAllPools();
            Directory.Delete(_dir, true);
        }

        /// <summary>Plays a scope: runs the step's action, then finishes at once, or waits for a stop when told to.</summary>
        private sealed class FakeScope : IScopeMeasurementRunner
        {
            public readonly List<double> Runs = new List<double>();
            /// <summary>
            /// When set, CanStart refuses with this text as the reason, and the runner ends the
            /// sequence with it as its error line.
            /// </summary>
            public string Refusal;
            /// <summary>
            /// Makes a run wait until its cancellation token fires, so a test can observe the
            /// runner mid-run and stop it.
            /// </summary>
            public bool WaitForStop;
            public int Stops;

            public string DisplayName => "fake";
            public bool IsBusy => false;

            /// <summary>
            /// Returns true only while Refusal is null.
            /// </summary>
            public bool CanStart(out string reason)
            {
                reason = Refusal;
                return Refusal == null;
            }

            public async Task<bool> RunOnceAsync(double durationSec, Action onStarted, CancellationToken ct)
            {
                Runs.Add(durationSec);
                onStarted?.Invoke();
                // The continuation swallows the cancellation, so a stopped run still completes and
                // returns true instead of throwing.
                if (WaitForStop) await Task.Delay(Timeout.Infinite, ct).ContinueWith(_ => { });
                return true;
            }

            public void RequestStop() => Stops++;
        }

        private readonly FakeScope _mpu = new FakeScope(), _sp = new FakeScope();
        private readonly MeasurementSequenceViewModel _sequence = new MeasurementSequenceViewModel();
        private readonly List<string> _progress = new List<string>();

        /// <summary>
        /// Every runner in this class shares the same sequence, fakes and progress list, so
        /// assertions read them directly.
        /// </summary>
        private MeasurementSequenceRunner Runner(AcsManager manager)
        {
            var runner = new MeasurementSequenceRunner(_sequence, _mpu, _sp);
            runner.SetAcsManager(manager);
            // Error lines get an "E " prefix, so a test can tell failures from ordinary progress
            // by a string prefix.
            runner.ProgressChanged += (s, p) => _progress.Add((p.IsError ? "E " : "") + p.Text);
            return runner;
        }

        private static AcsManager Controller(int port)
        {
            var manager = new AcsManager();
            Assert.True(manager.Connect(Connect_Type.Ethernet, "127.0.0.1", port.ToString()));
            // Only buffer 3 is loaded, so the step that names buffer 4 in the second test fails to
            // start its buffer.
            Assert.True(manager.LoadBuffer(ProgramBuffer.ACSC_BUFFER_3, "START:\nSTOP"));
            return manager;
        }

        [Fact]
        public async Task EnabledSteps_RunLapsTimesRepeats_OnTheirScope_EachAfterItsBuffer()
        {
            using var manager = Controller(7611);
            // The first step uses the default target, which lands on _mpu, and runs twice per pass
            // with no pause between runs.
            _sequence.Steps.Add(new MeasurementStep { RepeatCount = 2, RepeatDelaySec = 0, DurationSec = 0.5, BufferIndex = 3 });
            // Disabled, so neither fake sees it; _sp only gets the 2-second runs of the third
            // step.
            _sequence.Steps.Add(new MeasurementStep { IsEnabled = false, Target = MeasurementTarget.SP });
            // The label is padded with spaces, yet the step still completes against the START
            // label in buffer 3.
            _sequence.Steps.Add(new MeasurementStep { Target = MeasurementTarget.SP, RepeatDelaySec = 0, DurationSec = 2, BufferIndex = 3, UseLabel = true, Label = " START " });
            // Two passes over the list: the first step gives 2 × 2 = 4 runs of 0.5 s, and the
            // third gives 1 × 2 = 2 runs of 2 s.
            _sequence.SequenceRepeatCount = 2;
            bool? finished = null;
            var runner = Runner(manager);
            runner.Finished += (s, ok) => finished = ok;

            await runner.StartAsync();

            Assert.True(finished);
            Assert.Equal(new[] { 0.5, 0.5, 0.5, 0.5 }, _mpu.Runs);
            Assert.Equal(new[] { 2.0, 2.0 }, _sp.Runs);
            Assert.StartsWith("완료", _progress[^1]);
            // The switch lock is released once the sequence ends.
            Assert.False(RtScopeRecordDbService.Instance.IsSwitchLocked);
            // The buffer the sequence started is still running, so it cannot be reloaded.
            Assert.False(manager.LoadBuffer(ProgramBuffer.ACSC_BUFFER_3, "X"));
        }

        [Fact]
        public async Task FailedAction_AndRefusingScope_StopTheSequence()
        {
            using var manager = Controller(7612);
            _sequence.Steps.Add(new MeasurementStep { BufferIndex = 4, RepeatCount = 3 });
            var runner = Runner(manager);
            bool? finished = null;
            runner.Finished += (s, ok) => finished = ok;

            await runner.StartAsync();
            Assert.False(finished);
            // Only the first of the three repeats reached the scope before the failed buffer start
            // ended the sequence.
            Assert.Single(_mpu.Runs);
            Assert.StartsWith("E 중단 — RunBuffer 실패(Buffer #4)", _progress[^1]);

            _sequence.Steps[0].BufferIndex = 3;
            _mpu.Refusal = "busy";
            // Same runner again, now with a valid buffer; the refusal is checked before any scope
            // run, so the run count stays at one.
            await runner.StartAsync();
            Assert.False(finished);
            Assert.Single(_mpu.Runs);
            // The refusal reason becomes the text of the error line.
            Assert.Equal("E 중단 — busy", _progress[^1]);
        }

        [Fact]
        public async Task WithNoDatabaseSelected_TheRunCreatesAndSelectsOne_BeforeItLocksTheSwitch()
        {
            using var manager = Controller(7614);
            _sequence.Steps.Add(new MeasurementStep { BufferIndex = 3 });
            // A new record DB service, on which no database is selected.
            typeof(RtScopeRecordDbService).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // The reflection above clears the singleton, so Instance builds a fresh service with
            // no database selected; the finally block removes the file and the settings the run
            // leaves behind.
            try
            {
                await Runner(manager).StartAsync();

                string path = RtScopeRecordDbService.Instance.DbFilePath;
                Assert.True(File.Exists(path));
                // The created file lies in the service's own data directory, not in the test
                // folder.
                Assert.Equal(RtScopeRecordDbService.GetDataDirectory(), Path.GetDirectoryName(path));
                // The chosen path is also written to the config as the last database, which is why
                // the settings file is deleted afterwards.
                Assert.Equal(path, RtScopeConfigService.Instance.Config.LastDatabasePath);
                Assert.DoesNotContain(_progress, p => p.StartsWith("E "));
            }
            finally
            {
                SQLiteConnection.ClearAllPools();
                // The new database sits outside the temporary folder, so Dispose would not remove
                // it.
                if (RtScopeRecordDbService.Instance.DbFilePath != null) File.Delete(RtScopeRecordDbService.Instance.DbFilePath);
                File.Delete(Path.Combine(AppContext.BaseDirectory, "Settings", "AppSettings_RtScope.xml"));
            }
        }

        [Fact]
        public async Task RequestStop_CancelsTheRun_StopsBothScopes_AndTheStartedBuffer()
        {
            using var manager = Controller(7613);
            _sequence.Steps.Add(new MeasurementStep { BufferIndex = 3 });
            _mpu.WaitForStop = true;
            var runner = Runner(manager);

            // Not awaited: StartAsync returns once the fake scope parks in its infinite delay,
            // which leaves the run in progress.
            Task run = runner.StartAsync();
            Assert.True(runner.IsRunning);
            // The switch stays locked for as long as the sequence runs.
            Assert.True(RtScopeRecordDbService.Instance.IsSwitchLocked);
            runner.RequestStop();
            await run;

            Assert.False(runner.IsRunning);
            // Stop reaches both scopes, including _sp, which had no step in this sequence.
            Assert.Equal((1, 1), (_mpu.Stops, _sp.Stops));
            Assert.Equal("시퀀스 취소됨", _progress[^1]);
            // Unlike in the first test, buffer 3 can be reloaded, so the stop also halted the
            // program that the step had started.
            Assert.True(manager.LoadBuffer(ProgramBuffer.ACSC_BUFFER_3, "X"));
        }
    }
}
