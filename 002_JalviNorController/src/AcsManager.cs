/*
 * Wraps one SimulatedController connection behind a single lock so the connection thread, the
 * scope polling thread and the UI timer never call it at once. Nearly every public method hands a
 * lambda to Call, which checks for a live connection, runs the lambda under the lock and turns a
 * ControllerException or ObjectDisposedException into a false result plus a stored message.
 * Connect is the only call that runs without a connection, and Dispose makes any later connect
 * fail. Axis helpers copy controller values into the public axisStatus and moveProfile arrays, one
 * slot per axis. PersistentVariableEpoch counts successful variable clears.
 */
using System;
using System.Globalization;
using AcsController;

namespace JalviNor.Controller
{
    /// <summary>
    /// 컨트롤러 통신 관리자. 모든 호출은 하나의 잠금을 거친다:
    /// 연결은 풀 스레드에서, 스코프 폴링은 별도 스레드에서, UI 타이머는 UI 스레드에서 부른다.
    /// 실패는 예외 대신 false 로 돌려주고, 그 사유는 GetLastErrorString 으로 읽는다.
    /// </summary>
    public class AcsManager : IDisposable
    {
        public class MoveProfile
        {
            public double Velocity { get; set; }
            public double Acceleration { get; set; }
            public double Deceleration { get; set; }
            /// <summary>
            /// Maps to the KDEC variable in ReadMoveProfile and WriteMoveProfile.
            /// </summary>
            public double killDeceleration { get; set; }
            public double Jerk { get; set; }
        }

        public class AxisStatus
        {
            public MotorStates MotorStateFlags { get; set; }
            public double RPosition { get; set; }
            public double FPosition { get; set; }
        }

        /// <summary>
        /// Guards _controller, _lastError and _disposed together. Monitor locks are re-entrant on
        /// one thread, so Fail and Call can take it again while ClearAllPersistentVariables already
        /// holds it.
        /// </summary>
        private readonly object _lock = new object();
        private SimulatedController _controller;
        /// <summary>
        /// Holds the reason for the latest failure until GetLastErrorString reads and empties it. A
        /// later failure overwrites it.
        /// </summary>
        private string _lastError = string.Empty;
        private bool _disposed;

        /// <summary>
        /// Holds one slot per axis, filled in the constructor so no slot is ever null.
        /// UpdateAxisStatus and ReadMoveProfile replace a slot with a new object instead of editing
        /// it in place.
        /// </summary>
        public AxisStatus[] axisStatus = new AxisStatus[GlobalVars.MAX_AXES];
        public MoveProfile[] moveProfile = new MoveProfile[GlobalVars.MAX_AXES];

        public AcsManager()
        {
            for (int i = 0; i < GlobalVars.MAX_AXES; i++)
            {
                axisStatus[i] = new AxisStatus();
                moveProfile[i] = new MoveProfile();
            }
        }

        /// <summary>Bumped by every successful ClearAllPersistentVariables, so remembered declarations can tell they are gone.</summary>
        public int PersistentVariableEpoch { get; private set; }

        public bool IsConnected
        {
            // A manager counts as connected only while it holds a controller and has not been
            // disposed. Disconnect clears the controller but leaves the manager usable for a new
            // Connect.
            get { lock (_lock) return !_disposed && _controller != null; }
        }

        /// <summary>읽으면 비운다.</summary>
        public string GetLastErrorString()
        {
            lock (_lock)
            {
                // The message is read and cleared under one lock, so two readers never both
                // receive the same failure.
                string text = _lastError;
                _lastError = string.Empty;
                return text;
            }
        }

        public bool Connect(Connect_Type type, string ip, string port)
        {
            // The port must parse as a plain integer in the invariant culture. For example "70x"
            // fails here before the lock is taken.
            if (!int.TryParse(port, NumberStyles.Integer, CultureInfo.InvariantCulture, out int portNumber))
                return Fail($"Port '{port}' is not a number");
            return Call(() =>
            {
                // Connect skips Call's connection check, so disposal has to be tested here. The
                // throw becomes a false result with the exception message.
                if (_disposed) throw new ObjectDisposedException(nameof(AcsManager));
                // Replaces any controller already open, so connecting again needs no Disconnect
                // first.
                _controller = SimulatedController.Open(ip, portNumber);
            }, needConnection: false);
        }

        public bool Disconnect()
        {
            lock (_lock)
            {
                _controller = null;
                return true;
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _controller = null;
                _disposed = true;
            }
        }

        public bool Transaction(string command, ref string response)
        {
            string reply = string.Empty;
            bool ok = Call(() => reply = _controller.Transaction(command));
            // On failure the caller gets the error text as the response. _lastError is not cleared
            // here, so GetLastErrorString still returns the same text afterwards.
            response = ok ? reply : _lastError;
            return ok;
        }

        #region 변수

        /// <summary>스칼라 변수(또는 TIME)를 읽는다.</summary>
        public bool ReadRealScalar(string name, out double value) => ReadRealScalar(name, -1, out value);

        public bool ReadIntegerScalar(string name, out int value) => ReadIntegerScalar(name, -1, out value);

        /// <summary>
        /// Reads through the real-valued path and truncates toward zero, so 2.7 becomes 2 and -2.7
        /// becomes -2. A failed read yields 0.
        /// </summary>
        public bool ReadIntegerScalar(string name, int index, out int value)
        {
            bool ok = ReadRealScalar(name, index, out double v);
            value = (int)v;
            return ok;
        }

        /// <summary>배열 변수의 한 원소를 읽는다. index -1 은 스칼라.</summary>
        public bool ReadRealScalar(string name, int index, out double value)
        {
            double v = 0;
            bool ok = Call(() =>
            {
                // from and to are both index, so index -1 asks for the whole scalar, and an array
                // element arrives as a one-element array.
                object raw = _controller.ReadVariable(name, index, index, -1, -1);
                if (raw is double d) v = d;
                else if (raw is double[] a && a.Length == 1) v = a[0];
                else throw new ControllerException($"'{name}' is not a scalar; give an index");
            });
            value = v;
            return ok;
        }

        public bool ReadRealVector(string name, int from, int to, ref object result)
        {
            object raw = null;
            bool ok = Call(() =>
            {
                raw = _controller.ReadVariable(name, from, to, -1, -1);
                if (!(raw is double[])) throw new ControllerException($"'{name}' is not a vector");
            });
            // result keeps the caller's value unless the read succeeded and returned a double[].
            if (ok) result = raw;
            return ok;
        }

        public bool ReadVariableAsMatrix(string name, int from1, int to1, int from2, int to2, ref object result)
        {
            // The object overload only overwrites result on success. The out overload below leaves
            // it null on failure.
            bool ok = ReadVariableAsMatrix(name, from1, to1, from2, to2, out double[,] matrix);
            if (ok) result = matrix;
            return ok;
        }

        public bool ReadVariableAsMatrix(string name, int from1, int to1, int from2, int to2, out double[,] result)
        {
            double[,] matrix = null;
            bool ok = Call(() =>
            {
                matrix = _controller.ReadVariable(name, from1, to1, from2, to2) as double[,];
                if (matrix == null) throw new ControllerException($"'{name}' is not a matrix");
            });
            result = matrix;
            return ok;
        }

        public bool WriteVariable(string name, object value, int from1, int to1, int from2, int to2)
            => Call(() => _controller.WriteVariable(value, name, from1, to1, from2, to2));

        public bool FillArray(double value, string name, int from1, int to1, int from2, int to2)
            => Call(() => _controller.FillVariable(value, name, from1, to1, from2, to2));

        /// <summary>제어기 stand-in 은 선언한 변수를 ClearAllPersistentVariables 까지 모두 유지하므로 staticType 을 구분하지 않는다.</summary>
        public bool DeclareVariable(string declaration, bool staticType)
            => Call(() => _controller.DeclareVariable(declaration));

        /// <summary>
        /// The lock is held across the clear and the increment, so no other thread sees the
        /// variables gone while the epoch still has its old value.
        /// </summary>
        public bool ClearAllPersistentVariables()
        {
            lock (_lock)
            {
                if (!Call(() => _controller.ClearVariables()))
                    return false;
                PersistentVariableEpoch++;
                return true;
            }
        }

        #endregion

        #region 데이터 수집

        /// <summary>variables 는 "TIME\rV1\rV2" 처럼 줄바꿈(\r)으로 나눈 이름들. 각 이름이 배열의 한 행을 채운다.</summary>
        public bool StartDataCollectionCyclic(string arrayName, int sampleCount, double periodMs, string variables)
            => Call(() => _controller.StartCollection(arrayName, sampleCount, periodMs,
                (variables ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)));

        public bool StopDataCollection(string arrayName) => Call(() => _controller.StopCollection(arrayName));

        #endregion

        #region 버퍼

        public bool LoadBuffer(ProgramBuffer buffer, string program) => Call(() => _controller.LoadBuffer((int)buffer, program));

        public bool UploadBuffer(ProgramBuffer buffer, ref string program)
        {
            string text = string.Empty;
            // BufferCount is static on SimulatedController, but going through Call still makes the
            // count depend on an open connection.
            bool ok = Call(() => text = _controller.UploadBuffer((int)buffer));
            if (ok) program = text;
            return ok;
        }

        public bool RunBuffer(ProgramBuffer buffer, string label) => Call(() => _controller.RunBuffer((int)buffer, label));

        public bool StopBuffer(ProgramBuffer buffer) => Call(() => _controller.StopBuffer((int)buffer));

        public bool GetSystemBufferCount(ref int count)
        {
            int n = 0;
            bool ok = Call(() => n = SimulatedController.BufferCount);
            if (ok) count = n;
            return ok;
        }

        #endregion

        #region 축

        public bool Enable(int axis) => Call(() => _controller.Enable(axis));

        public bool Disable(int axis) => Call(() => _controller.Disable(axis));

        public bool FaultClear(int axis) => Call(() => _controller.FaultClear(axis));

        public bool Halt(int axis) => Call(() => _controller.Halt(axis));

        /// <summary>blocking 이면 목표에 도달할 때까지 기다린다(제어기는 목표에 바로 도달한다).</summary>
        public bool ToPoint(int axis, double position, bool blocking = false) => Call(() => _controller.ToPoint(axis, position));

        /// <summary>
        /// The sign comes only from positive. A velocity of -5 with positive = true still jogs at
        /// +5.
        /// </summary>
        public bool Jog(int axis, bool positive, double velocity)
            => Call(() => _controller.Jog(axis, positive ? Math.Abs(velocity) : -Math.Abs(velocity)));

        public bool ReadMoveProfile(int axis)
        {
            return Call(() =>
            {
                // Checked inside Call so an out-of-range axis is reported through _lastError like
                // any controller failure.
                CheckAxis(axis);
                // The slot is replaced only after all five reads succeed. If any read fails, the
                // previous profile stays in place.
                moveProfile[axis] = new MoveProfile
                {
                    Velocity = AxisValue("VEL", axis),
                    Acceleration = AxisValue("ACC", axis),
                    Deceleration = AxisValue("DEC", axis),
                    killDeceleration = AxisValue("KDEC", axis),
                    Jerk = AxisValue("JERK", axis),
                };
            });
        }

        /// <summary>
        /// Writes go out one at a time in this order. If a later write fails, the earlier values
        /// are already on the controller but moveProfile keeps its old entry. On success the slot
        /// holds the caller's own profile object.
        /// </summary>
        public bool WriteMoveProfile(int axis, MoveProfile profile)
        {
            return Call(() =>
            {
                CheckAxis(axis);
                _controller.WriteVariable(profile.Velocity, "VEL", axis, axis, -1, -1);
                _controller.WriteVariable(profile.Acceleration, "ACC", axis, axis, -1, -1);
                _controller.WriteVariable(profile.Deceleration, "DEC", axis, axis, -1, -1);
                _controller.WriteVariable(profile.killDeceleration, "KDEC", axis, axis, -1, -1);
                _controller.WriteVariable(profile.Jerk, "JERK", axis, axis, -1, -1);
                moveProfile[axis] = profile;
            });
        }

        /// <summary>상태 플래그, RPOS, FPOS 를 한 번에 읽어 axisStatus[axis] 에 넣는다.</summary>
        public bool UpdateAxisStatus(int axis)
        {
            return Call(() =>
            {
                CheckAxis(axis);
                // The state flags and both positions are read inside one lock hold, so they
                // describe the same moment as seen by this manager.
                axisStatus[axis] = new AxisStatus
                {
                    MotorStateFlags = (MotorStates)_controller.MotorState(axis),
                    RPosition = AxisValue("RPOS", axis),
                    FPosition = AxisValue("FPOS", axis),
                };
            });
        }

        /// <summary>
        /// With from = to = axis, the read returns a one-element array, and this takes element 0.
        /// </summary>
        private double AxisValue(string name, int axis) => ((double[])_controller.ReadVariable(name, axis, axis, -1, -1))[0];

        private static void CheckAxis(int axis)
        {
            if (axis < 0 || axis >= GlobalVars.MAX_AXES)
                throw new ControllerException($"Axis {axis} is out of range (0..{GlobalVars.MAX_AXES - 1})");
        }

        #endregion

        /// <summary>잠금 안에서 제어기를 부르고, 실패하면 그 사유를 남기고 false 를 돌려준다.</summary>
        private bool Call(Action action, bool needConnection = true)
        {
            lock (_lock)
            {
                // Only "Not connected" failures skip the lambda. Exceptions other than the two
                // caught types are not turned into false and reach the caller.
                if (needConnection && (_disposed || _controller == null))
                    return Fail("Not connected");
                try
                {
                    action();
                    return true;
                }
                catch (Exception ex) when (ex is ControllerException || ex is ObjectDisposedException)
                {
                    return Fail(ex.Message);
                }
            }
        }

        private bool Fail(string message)
        {
            lock (_lock)
                _lastError = message;
            return false;
        }
    }
}
