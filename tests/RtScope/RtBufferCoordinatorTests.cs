/*
 * Tests the process-wide RT buffer coordinator, which declares the controller arrays owned by the
 * RT and SP sides through one controller connection. Changing a declared shape forces a clear of
 * all persistent variables: each side's registered stop handler runs, GlobalClearPerformed is
 * raised once and the other side's buffer is declared again. A clear made directly on the manager
 * makes the remembered declaration count as missing. The second test follows the SP collection
 * path on the manager itself: it claims and declares SPDCBUF, collects TIME and two axis variables
 * cyclically and reads the ring back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JalviNor.Controller;
using JalviNor.RtScope.Services;
using Xunit;

namespace JalviNor.Tests.RtScope
{
    /// <summary>The coordinator is one object for the process, so all its cases run in this one test.</summary>
    public class RtBufferCoordinatorTests
    {
        [Fact]
        public void Declares_RedeclaresAnotherShapeByAGlobalClear_RestoringTheOtherBuffer_AndFollowsTheEpoch()
        {
            var coordinator = RtBufferCoordinator.Instance;
            using var manager = new AcsManager();
            Assert.True(manager.Connect(Connect_Type.Ethernet, "127.0.0.1", "7621"));
            var stopped = new List<RtBufferOwner>();
            var clears = new List<string>();
            coordinator.RegisterStopHandler(RtBufferOwner.RT, () => stopped.Add(RtBufferOwner.RT));
            coordinator.RegisterStopHandler(RtBufferOwner.SP, () => stopped.Add(RtBufferOwner.SP));
            System.EventHandler<RtBufferCoordinator.GlobalClearInfo> onClear = (s, info) => clears.Add(info.Detail);
            coordinator.GlobalClearPerformed += onClear;
            coordinator.SetAcsManager(manager);
            try
            {
                // The shape string names the array and its row and column counts; repeating an
                // identical shape needs no new declaration.
                Assert.True(coordinator.EnsureDeclared(RtBufferOwner.RT, "RTDC(3)(100)", false, out _));
                Assert.True(coordinator.EnsureDeclared(RtBufferOwner.SP, "SPDCBUF(2)(50)", false, out _));
                Assert.False(coordinator.NeedsDeclaration(RtBufferOwner.RT, "RTDC(3)(100)"));
                Assert.Empty(clears);

                // Another shape: the controller refuses it, so every persistent variable is cleared and both come back.
                Assert.True(coordinator.EnsureDeclared(RtBufferOwner.RT, "RTDC(4)(100)", false, out _));
                // Both stop handlers run, RT first.
                Assert.Equal(new[] { RtBufferOwner.RT, RtBufferOwner.SP }, stopped);
                Assert.Contains("RT-Scope(SP) 버퍼는 복구했습니다", Assert.Single(clears));
                // The epoch counts clears, and one clear has happened on this connection.
                Assert.Equal(1, manager.PersistentVariableEpoch);
                // Rows 0 to 3 and columns 0 to 99, both inclusive, read back as a 4 × 100 matrix.
                Assert.True(manager.ReadVariableAsMatrix("RTDC", 0, 3, 0, 99, out double[,] rt));
                Assert.Equal(4, rt.GetLength(0));
                Assert.True(manager.ReadVariableAsMatrix("SPDCBUF", 0, 1, 0, 49, out double[,] _));
                // SP's buffer was declared again with its old shape, so it needs no declaration.
                Assert.False(coordinator.NeedsDeclaration(RtBufferOwner.SP, "SPDCBUF(2)(50)"));

                // While one side collects, the other may not start with a shape that needs a clear.
                Assert.True(coordinator.TryBeginCollection(RtBufferOwner.SP, out _));
                Assert.True(coordinator.CanStart(RtBufferOwner.RT, "RTDC(4)(100)", out _));
                Assert.False(coordinator.CanStart(RtBufferOwner.RT, "RTDC(5)(100)", out string reason));
                Assert.Contains("RT-Scope(SP) 측정 중", reason);
                Assert.False(coordinator.EnsureDeclared(RtBufferOwner.RT, "RTDC(5)(100)", false, out string error));
                Assert.Contains("RT-Scope(SP) 측정 중", error);
                // The refused declaration left the controller uncleared.
                Assert.Equal(1, manager.PersistentVariableEpoch);
                coordinator.EndCollection(RtBufferOwner.SP);

                // A clear made elsewhere through the manager makes the remembered declaration stale.
                Assert.True(manager.ClearAllPersistentVariables());
                // The clear made directly on the manager makes the coordinator treat RT's shape as
                // undeclared, and EnsureDeclared declares it again.
                Assert.True(coordinator.NeedsDeclaration(RtBufferOwner.RT, "RTDC(4)(100)"));
                Assert.True(coordinator.EnsureDeclared(RtBufferOwner.RT, "RTDC(4)(100)", false, out _));
                Assert.True(manager.ReadVariableAsMatrix("RTDC", 0, 3, 0, 99, out double[,] _));
            }
            finally
            {
                // The coordinator outlives the test, so the handler, the manager and the stop
                // callbacks are replaced to drop references to this test's objects.
                coordinator.GlobalClearPerformed -= onClear;
                coordinator.SetAcsManager(null);
                coordinator.RegisterStopHandler(RtBufferOwner.RT, () => { });
                coordinator.RegisterStopHandler(RtBufferOwner.SP, () => { });
            }
        }

        /// <summary>
        /// The SP scope's path through the services it calls (the view itself needs WPF): SPDCBUF claimed through the
        /// coordinator, the chosen axes[N].key variables collected behind a TIME row, read back as one matrix.
        /// </summary>
        [Fact]
        public void SpBuffer_CollectsTheChosenAxisVariablesBehindTime()
        {
            var coordinator = RtBufferCoordinator.Instance;
            using var manager = new AcsManager();
            Assert.True(manager.Connect(Connect_Type.Ethernet, "127.0.0.1", "7622"));
            coordinator.SetAcsManager(manager);
            try
            {
                // The declared shape gives 3 rows, for TIME, fpos and fvel, each with 40 columns.
                Assert.True(coordinator.EnsureDeclared(RtBufferOwner.SP, "SPDCBUF(3)(40)", false, out _));
                Assert.True(coordinator.TryBeginCollection(RtBufferOwner.SP, out _));
                // Zeroing first leaves unwritten columns with TIME 0, which the ordering below
                // leaves out.
                Assert.True(manager.FillArray(0.0, "SPDCBUF", 0, 2, 0, 39));
                Assert.True(manager.Enable(1));
                // Jogs axis 1 in the positive direction at 8, the value expected in the fvel row.
                Assert.True(manager.Jog(1, true, 8));

                // An unknown axis member makes the start fail.
                Assert.False(manager.StartDataCollectionCyclic("SPDCBUF", 40, 0.05, "TIME\raxes[1].nosuch"));
                Assert.True(manager.StartDataCollectionCyclic("SPDCBUF", 40, 0.05, "TIME\raxes[1].fpos\raxes[1].fvel"));
                // The pause is long enough for all 40 columns to hold a sample, as the count below
                // checks.
                Thread.Sleep(25);
                Assert.True(manager.StopDataCollection("SPDCBUF"));
                Assert.True(manager.ReadVariableAsMatrix("SPDCBUF", 0, 2, 0, 39, out double[,] buffer));
                coordinator.EndCollection(RtBufferOwner.SP);

                // Sorting the written columns by TIME undoes the ring's wrap and puts the samples
                // in the order they were taken.
                var order = Enumerable.Range(0, 40).Where(c => buffer[0, c] > 0).OrderBy(c => buffer[0, c]).ToList();
                Assert.Equal(40, order.Count);
                Assert.All(order, c => Assert.Equal(8.0, buffer[2, c]));
                for (int k = 1; k < order.Count; k++)
                {
                    // Neighbouring samples differ by the 0.05 period to nine decimal places, and
                    // position rises strictly while the axis jogs forward.
                    Assert.Equal(0.05, buffer[0, order[k]] - buffer[0, order[k - 1]], 9);
                    Assert.True(buffer[1, order[k]] > buffer[1, order[k - 1]]);
                }
            }
            finally
            {
                // Releases the manager from the shared coordinator even when an assertion fails.
                coordinator.SetAcsManager(null);
            }
        }
    }
}
