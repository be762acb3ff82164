/*
 * Tests AcsManager over an Ethernet connection to 127.0.0.1. They cover connecting and
 * disconnecting, reading and writing declared variables, saving to and restoring from flash,
 * error-map commands, axis motion and status, and cyclic data collection. Each test connects
 * first, then sends commands and reads controller variables back to compare them. Failed calls are
 * followed by a GetLastErrorString check, and the first test shows that reading the error once
 * clears it.
 */
using System;
using System.Linq;
using System.Threading;
using JalviNor.Controller;
using Xunit;

namespace JalviNor.Tests.Controller
{
    public class AcsManagerTests
    {
        // Each test talks to its own endpoint, so no test sees another's controller state.
        private static AcsManager Connected(int port)
        {
            var manager = new AcsManager();
            // The last error text is the assertion message, so a refused connection shows its
            // cause in the test output.
            Assert.True(manager.Connect(Connect_Type.Ethernet, "127.0.0.1", port.ToString()), manager.GetLastErrorString());
            return manager;
        }

        [Fact]
        public void Connect_Disconnect_AndNonNumericPortRefused()
        {
            var manager = new AcsManager();
            // A port with non-digits is refused without connecting, and the error text quotes the
            // bad port.
            Assert.False(manager.Connect(Connect_Type.Ethernet, "127.0.0.1", "70a"));
            Assert.Contains("70a", manager.GetLastErrorString());
            // A second read returns "", so GetLastErrorString consumes the stored error.
            Assert.Equal("", manager.GetLastErrorString());
            Assert.False(manager.IsConnected);

            Assert.True(manager.Connect(Connect_Type.Ethernet, "127.0.0.1", "701"));
            Assert.True(manager.IsConnected);
            Assert.True(manager.Disconnect());
            // Disconnect reports success even when already disconnected.
            Assert.True(manager.Disconnect());
            Assert.False(manager.IsConnected);
            Assert.False(manager.ReadRealScalar("TIME", out _));
            Assert.Equal("Not connected", manager.GetLastErrorString());
            // Disposing twice must not throw, and the manager stays disconnected.
            manager.Dispose();
            manager.Dispose();
            Assert.False(manager.IsConnected);
        }

        [Fact]
        public void DeclaredVariables_WriteAndReadBack_1DAnd2D()
        {
            using var manager = Connected(702);
            Assert.True(manager.DeclareVariable("Vec(4)", true));
            Assert.True(manager.DeclareVariable("Mat(2)(3)", true));
            // Declaring again with the same dimensions succeeds. Declaring with other dimensions
            // fails, and the error names the variable.
            Assert.True(manager.DeclareVariable("Mat(2)(3)", true));
            Assert.False(manager.DeclareVariable("Mat(3)(3)", true));
            Assert.Contains("Mat", manager.GetLastErrorString());

            // Ranges are inclusive first and last indices per dimension, with -1, -1 for the
            // unused second one. Here 0..3 covers all four elements of Vec.
            Assert.True(manager.WriteVariable("Vec", new[] { 1.5, 2.5, 3.5, 4.5 }, 0, 3, -1, -1));
            object vec = null;
            Assert.True(manager.ReadRealVector("Vec", 1, 2, ref vec));
            Assert.Equal(new[] { 2.5, 3.5 }, (double[])vec);
            Assert.True(manager.ReadRealScalar("Vec", 3, out double last));
            Assert.Equal(4.5, last);
            // Index 4 is past Vec's last element, 3, so the read fails.
            Assert.False(manager.ReadRealVector("Vec", 0, 4, ref vec));
            Assert.False(manager.WriteVariable("Undeclared", new[] { 1.0 }, 0, 0, -1, -1));

            var data = new double[,] { { 1, 2, 3 }, { 4, 5, 6 } };
            // Rows 0..1 and columns 0..2 take the whole 2x3 array. Reading back columns 1..2 gives
            // {{2,3},{5,6}}.
            Assert.True(manager.WriteVariable("Mat", data, 0, 1, 0, 2));
            object mat = null;
            Assert.True(manager.ReadVariableAsMatrix("Mat", 0, 1, 1, 2, ref mat));
            Assert.Equal(new double[,] { { 2, 3 }, { 5, 6 } }, (double[,])mat);
            // Every element in the given range is set to 7.
            Assert.True(manager.FillArray(7, "Mat", 0, 1, 0, 2));
            Assert.True(manager.ReadVariableAsMatrix("Mat", 0, 1, 0, 2, out double[,] filled));
            Assert.All(filled.Cast<double>(), v => Assert.Equal(7, v));

            int epoch = manager.PersistentVariableEpoch;
            // Clearing bumps the epoch by exactly one and drops the declared variables, so Vec can
            // no longer be read.
            Assert.True(manager.ClearAllPersistentVariables());
            Assert.Equal(epoch + 1, manager.PersistentVariableEpoch);
            Assert.False(manager.ReadRealVector("Vec", 0, 0, ref vec));
        }

        [Fact]
        public void FlashWriteThenRead_RestoresTheSavedValues()
        {
            using var manager = Connected(703);
            string resp = null;
            Assert.True(manager.DeclareVariable("Corr(3)", true));
            // READ before any WRITE fails, and the response mentions flash.
            Assert.False(manager.Transaction("READ Corr", ref resp));
            Assert.Contains("flash", resp);

            Assert.True(manager.WriteVariable("Corr", new[] { 1.0, 2.0, 3.0 }, 0, 2, -1, -1));
            Assert.True(manager.Transaction("WRITE Corr", ref resp));
            Assert.Equal("", resp);
            // The RAM copy is zeroed after the save, so getting {1,2,3} back can only come from
            // the READ restoring flash.
            Assert.True(manager.WriteVariable("Corr", new[] { 0.0, 0.0, 0.0 }, 0, 2, -1, -1));
            Assert.True(manager.Transaction("READ Corr", ref resp));
            object back = null;
            Assert.True(manager.ReadRealVector("Corr", 0, 2, ref back));
            Assert.Equal(new[] { 1.0, 2.0, 3.0 }, (double[])back);
        }

        [Fact]
        public void ErrorMap_SetThenReported_AndCompensatesTheAxis()
        {
            using var manager = Connected(704);
            string resp = null;
            // Mapping to an undeclared array fails, and the response names it.
            Assert.False(manager.Transaction("ERRORMAP1D 1,0,0.000000,10.000000,Missing", ref resp));
            Assert.Contains("Missing", resp);

            Assert.True(manager.DeclareVariable("C1(3)", true));
            Assert.True(manager.WriteVariable("C1", new[] { 0.0, 0.002, 0.004 }, 0, 2, -1, -1));
            Assert.True(manager.Transaction("ERRORMAP1D 1,0,0.000000,10.000000,C1", ref resp));
            Assert.True(manager.DeclareVariable("C2(2)(2)", true));
            Assert.True(manager.Transaction("ERRORMAP2D/1 (0,1),2,0.000000,10.000000,0.000000,10.000000,C2", ref resp));
            // Zone 2 is switched off again, which is why the report lists it as Not Active.
            Assert.True(manager.Transaction("ERRORMAPOFF 1,2", ref resp));

            Assert.True(manager.Transaction("#ERRORMAPREP", ref resp));
            var lines = resp.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[]
            {
                "Axis 1: Dynamic Error Compensation Active",
                "Zone 0: 1D Compensation Active",
                "Zone 2: 2D Compensation Not Active",
            }, lines);

            // C1 holds 0, 0.002 and 0.004 for positions 0, 10 and 20, starting at 0 with step 10.
            // At 15 the compensation lies halfway between 0.002 and 0.004, giving 0.003.
            Assert.True(manager.Enable(1));
            Assert.True(manager.ToPoint(1, 15));
            Assert.True(manager.ReadRealScalar("DECOMP", 1, out double decomp));
            Assert.Equal(0.003, decomp, 9);

            Assert.True(manager.Transaction("ERRORUNMAP 1,0", ref resp));
            Assert.True(manager.Transaction("ERRORUNMAP 1,2", ref resp));
            // After both zones are unmapped, ERRORMAPON on zone 0 fails, and axis 1 drops out of
            // the report.
            Assert.False(manager.Transaction("ERRORMAPON 1,0", ref resp));
            Assert.True(manager.Transaction("#ERRORMAPREP", ref resp));
            Assert.DoesNotContain("Axis 1", resp);
        }

        [Fact]
        public void Move_ThenUpdateAxisStatus_ReportsPositionAndState()
        {
            using var manager = Connected(705);
            // Motion on a disabled axis is refused with a message containing "disabled".
            Assert.False(manager.ToPoint(3, 5));
            Assert.Contains("disabled", manager.GetLastErrorString());

            Assert.True(manager.Enable(3));
            Assert.True(manager.WriteMoveProfile(3, new AcsManager.MoveProfile { Velocity = 20, Acceleration = 200, Deceleration = 300, killDeceleration = 2000, Jerk = 4000 }));
            // A blocking move returns only after arrival, so the reference and feedback positions
            // both read 12.5 and the state is enabled and in position.
            Assert.True(manager.ToPoint(3, 12.5, blocking: true));
            Assert.True(manager.UpdateAxisStatus(3));
            Assert.Equal(12.5, manager.axisStatus[3].RPosition);
            Assert.Equal(12.5, manager.axisStatus[3].FPosition);
            Assert.Equal(MotorStates.MST_ENABLE | MotorStates.MST_INPOS, manager.axisStatus[3].MotorStateFlags);

            // Right after Jog starts, the status shows motion. The position read after Halt is
            // below 12.5, so the false argument moved the axis toward smaller positions.
            Assert.True(manager.Jog(3, false, 100));
            Assert.True(manager.UpdateAxisStatus(3));
            Assert.True(manager.axisStatus[3].MotorStateFlags.HasFlag(MotorStates.MotorStateInMotion));
            Thread.Sleep(20);
            Assert.True(manager.Halt(3));
            Assert.True(manager.ReadRealScalar("APOS", 3, out double apos));
            Assert.True(apos < 12.5);

            // ReadMoveProfile fills moveProfile[3] with the values written earlier.
            Assert.True(manager.ReadMoveProfile(3));
            Assert.Equal(300, manager.moveProfile[3].Deceleration);
            // Axis index 64 is refused.
            Assert.False(manager.UpdateAxisStatus(64));
        }

        [Fact]
        public void CyclicCollection_FillsTimeAndVariableRows()
        {
            using var manager = Connected(706);
            Assert.True(manager.DeclareVariable("DC(2)(4)", false));
            // Collection is refused here, before axis 0 is enabled.
            Assert.False(manager.StartDataCollectionCyclic("DC", 5, 1, "TIME\rAPOS(0)"));
            Assert.True(manager.Enable(0));
            Assert.True(manager.ToPoint(0, 3));
            Assert.True(manager.ReadRealScalar("TIME", out double before));
            // DC gets 4 samples at period 1. The signals are separated by "\r", and each signal
            // fills one row.
            Assert.True(manager.StartDataCollectionCyclic("DC", 4, 1, "TIME\rAPOS(0)"));
            Thread.Sleep(30);
            Assert.True(manager.StopDataCollection("DC"));
            Assert.True(manager.ReadVariableAsMatrix("DC", 0, 1, 0, 3, out double[,] dc));

            // The times from row 0 are sorted before comparing, so the check does not depend on
            // which column holds the oldest sample. They must all be later than the start and 1.0
            // apart.
            var times = Enumerable.Range(0, 4).Select(i => dc[0, i]).OrderBy(t => t).ToArray();
            Assert.All(times, t => Assert.True(t > before));
            for (int i = 1; i < times.Length; i++) Assert.Equal(1.0, times[i] - times[i - 1], 6);
            // Row 1 holds APOS(0), which stays at 3 because the axis is resting there.
            Assert.All(Enumerable.Range(0, 4), i => Assert.Equal(3.0, dc[1, i]));
        }
    }
}
