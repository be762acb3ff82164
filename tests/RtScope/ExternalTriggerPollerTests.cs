/*
 * Runs ExternalTriggerPoller.WaitAsync against a connected AcsManager. Three cases are covered: a
 * trigger that fires when a polled variable changes to match, one that stays armed while its
 * condition already holds, and a read failure. Polls releases a semaphore on every poll, so a test
 * changes the variable only after polling has started. Each await is capped at ten seconds, so a
 * hang fails the test instead of blocking it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using JalviNor.Controller;
using JalviNor.RtScope.Services;
using JalviNor.RtScope.ViewModels;
using Xunit;

namespace JalviNor.Tests.RtScope
{
    public class ExternalTriggerPollerTests
    {
        /// <summary>Reports at once on the polling thread, so a test can wait for the first poll.</summary>
        private sealed class Polls : IProgress<string>
        {
            public readonly SemaphoreSlim Seen = new SemaphoreSlim(0);
            public void Report(string value) => Seen.Release();
        }

        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        [Fact]
        public async Task FiresOnTheEdgeOfAVariableInTheController_AtItsTime()
        {
            using var manager = new AcsManager();
            Assert.True(manager.Connect(Connect_Type.Ethernet, "127.0.0.1", "7631"));
            Assert.True(manager.DeclareVariable("EXTV(4)", false));
            // The padded name still resolves to EXTV, since the trigger fires. It watches element
            // 2 for the integer value 7.
            var cond = new ExternalTriggerCondition { VariableName = " EXTV ", ValueType = ExternalValueType.Integer, UseIndex = true, Index = 2, Compare = ExternalCompareOp.Equal, Value = 7, PollIntervalMs = 2 };
            var polls = new Polls();

            var wait = ExternalTriggerPoller.WaitAsync(manager, cond, polls, CancellationToken.None);
            // Waiting for the first poll ensures the write is seen as a change rather than as the
            // starting state.
            Assert.True(await polls.Seen.WaitAsync(Wait));
            Assert.True(manager.WriteVariable("EXTV", new[] { 7.0 }, 2, 2, -1, -1));
            var result = await wait.WaitAsync(Wait);

            Assert.Equal(ExternalTriggerOutcome.Fired, result.Outcome);
            Assert.True(manager.ReadRealScalar("TIME", out double now));
            // The fire time must lie between 0 and the controller TIME read after firing.
            Assert.InRange(result.FireTimeTick, 0, now);
        }

        [Fact]
        public async Task AConditionTrueWhenArmedWaitsForCancel_AndAnUnreadableVariableEndsInReadError()
        {
            using var manager = new AcsManager();
            Assert.True(manager.Connect(Connect_Type.Ethernet, "127.0.0.1", "7632"));
            Assert.True(manager.DeclareVariable("EXTR", false));
            Assert.True(manager.WriteVariable("EXTR", 3.5, -1, -1, -1, -1));
            // EXTR is already 3.5 > 1 when armed. Three polls pass without firing, and only the
            // cancel ends the wait.
            var cond = new ExternalTriggerCondition { VariableName = "EXTR", Compare = ExternalCompareOp.Greater, Value = 1, PollIntervalMs = 2 };
            var polls = new Polls();
            using var cts = new CancellationTokenSource();

            var wait = ExternalTriggerPoller.WaitAsync(manager, cond, polls, cts.Token);
            for (int i = 0; i < 3; i++) Assert.True(await polls.Seen.WaitAsync(Wait));
            cts.Cancel();
            Assert.Equal(ExternalTriggerOutcome.Cancelled, (await wait.WaitAsync(Wait)).Outcome);

            cond.VariableName = "NOPE";
            cond.UseIndex = true;
            // An undeclared name with UseIndex and the default index 0 ends in ReadError. A null
            // progress is accepted, and the message names NOPE(0).
            var failed = await ExternalTriggerPoller.WaitAsync(manager, cond, null, CancellationToken.None).WaitAsync(Wait);
            Assert.Equal(ExternalTriggerOutcome.ReadError, failed.Outcome);
            Assert.StartsWith("Trigger 변수를 읽지 못했습니다: NOPE(0)", failed.Message);
        }
    }
}
