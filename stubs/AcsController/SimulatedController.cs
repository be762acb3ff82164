// STAND-IN: a plain in-process stand-in for the motion controller and its vendor communication
// library, which are not available here. It holds only the calls AcsManager makes. It is a
// device stand-in, not a rebuild: it keeps declared variables (with a flash copy), per-axis values,
// a TIME clock, program buffers (its stored programs loaded at creation), an error-map table and
// cyclic data collection, and computes every answer from that state. Moves reach their target at
// once; jogs run at their velocity until a halt. It opens no socket: any address and numeric port
// reach the controller kept for that endpoint in this process. Failures are thrown as
// ControllerException, as the vendor library does.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace AcsController
{
    public sealed class ControllerException : Exception
    {
        public ControllerException(string message) : base(message) { }
    }

    public sealed class SimulatedController
    {
        public const int AxisCount = 64;
        public const int BufferCount = 64;

        private static readonly Dictionary<string, SimulatedController> _endpoints = new Dictionary<string, SimulatedController>();

        /// <summary>The controller behind an endpoint; the same one answers every connection to it.</summary>
        public static SimulatedController Open(string address, int port)
        {
            if (string.IsNullOrWhiteSpace(address)) throw new ControllerException("Invalid address");
            if (port <= 0 || port > 65535) throw new ControllerException($"Invalid port {port}");
            lock (_endpoints)
            {
                string key = address.Trim() + ":" + port;
                if (!_endpoints.TryGetValue(key, out var c))
                {
                    _endpoints[key] = c = new SimulatedController();
                    c.LoadStoredPrograms();
                }
                return c;
            }
        }

        private sealed class Variable
        {
            public int Dims;            // 0 scalar, 1 vector, 2 matrix
            public double[,] Data;      // vector: [1, n]
        }

        private sealed class AxisState
        {
            public bool Enabled;
            public double Apos, JogVelocity, JogStart;
            public double Vel = 10, Acc = 100, Dec = 100, KDec = 1000, Jerk = 1000;
        }

        private sealed class Map
        {
            public bool TwoD, Active = true;
            public int[] Inputs;                  // axes whose positions index the table
            public double[] BaseStep;             // uniform grid: base, step per input
            public string[] PosVars;              // custom grid: position arrays per input
            public string CorrVar;
            public double Scale, Offset;          // alignment (1D: scale/offset, 2D: angle in Scale)
            public bool Alignment;
        }

        private sealed class Collection
        {
            public string[] Vars;
            public int Samples, Column;
            public double Period, Next;
        }

        private readonly object _sync = new object();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly Dictionary<string, Variable> _vars = new Dictionary<string, Variable>();
        private readonly Dictionary<string, Variable> _flash = new Dictionary<string, Variable>();
        private readonly AxisState[] _axes = Enumerable.Range(0, AxisCount).Select(_ => new AxisState()).ToArray();
        private readonly SortedDictionary<int, SortedDictionary<int, Map>> _maps = new SortedDictionary<int, SortedDictionary<int, Map>>();
        private readonly Dictionary<string, Collection> _collections = new Dictionary<string, Collection>();
        private readonly string[] _buffers = new string[BufferCount + 1];
        private readonly bool[] _running = new bool[BufferCount + 1];

        private static readonly string[] AxisVariables = { "APOS", "RPOS", "FPOS", "EPOS", "DECOMP", "RPOSCOMP", "VEL", "ACC", "DEC", "KDEC", "JERK", "MST" };
        private static readonly Regex NamePattern = new Regex(@"^\s*([A-Za-z_][A-Za-z0-9_]*)\s*(?:\(\s*(\d+)\s*\))?\s*(?:\(\s*(\d+)\s*\))?\s*$");
        private static readonly Regex SpPattern = new Regex(@"^\s*axes\[(\d+)\]\.([A-Za-z]+)\s*$");

        private SimulatedController() { }

        private double Now => _clock.Elapsed.TotalMilliseconds;

        // ── variables ───────────────────────────────────────────────

        /// <summary>Every declared variable lives until ClearVariables, static or not.</summary>
        public void DeclareVariable(string declaration)
        {
            lock (_sync)
            {
                var m = NamePattern.Match(declaration ?? "");
                if (!m.Success) throw new ControllerException($"Syntax error in declaration '{declaration}'");
                string name = m.Groups[1].Value;
                if (IsStandard(name)) throw new ControllerException($"'{name}' is a standard variable");
                int dims = m.Groups[3].Success ? 2 : m.Groups[2].Success ? 1 : 0;
                int rows = dims == 2 ? int.Parse(m.Groups[2].Value) : 1;
                int cols = dims == 2 ? int.Parse(m.Groups[3].Value) : dims == 1 ? int.Parse(m.Groups[2].Value) : 1;
                if (rows <= 0 || cols <= 0) throw new ControllerException($"Invalid size in '{declaration}'");
                if (_vars.TryGetValue(name, out var old))
                {
                    if (old.Dims == dims && old.Data.GetLength(0) == rows && old.Data.GetLength(1) == cols) return;
                    throw new ControllerException($"Variable '{name}' is already declared with another size");
                }
                _vars[name] = new Variable { Dims = dims, Data = new double[rows, cols] };
            }
        }

        public void ClearVariables()
        {
            lock (_sync)
            {
                _collections.Clear();
                _vars.Clear();
            }
        }

        /// <summary>Scalar: double. Vector: double[] over from1..to1. Matrix: double[,] over both ranges. -1 means the whole dimension.</summary>
        public object ReadVariable(string name, int from1, int to1, int from2, int to2)
        {
            lock (_sync)
            {
                Advance();
                if (name == "TIME") return Now;
                if (IsStandard(name))
                {
                    Range(AxisCount, ref from1, ref to1, name);
                    var v = new double[to1 - from1 + 1];
                    for (int i = 0; i < v.Length; i++) v[i] = AxisValue(name, from1 + i, Now);
                    return v;
                }
                var variable = Find(name);
                if (variable.Dims == 0) return variable.Data[0, 0];
                if (variable.Dims == 1)
                {
                    Range(variable.Data.GetLength(1), ref from1, ref to1, name);
                    var v = new double[to1 - from1 + 1];
                    for (int i = 0; i < v.Length; i++) v[i] = variable.Data[0, from1 + i];
                    return v;
                }
                Range(variable.Data.GetLength(0), ref from1, ref to1, name);
                Range(variable.Data.GetLength(1), ref from2, ref to2, name);
                var r = new double[to1 - from1 + 1, to2 - from2 + 1];
                for (int i = 0; i < r.GetLength(0); i++)
                    for (int j = 0; j < r.GetLength(1); j++)
                        r[i, j] = variable.Data[from1 + i, from2 + j];
                return r;
            }
        }

        public void WriteVariable(object value, string name, int from1, int to1, int from2, int to2)
        {
            lock (_sync)
            {
                Advance();
                if (IsStandard(name))
                {
                    Range(AxisCount, ref from1, ref to1, name);
                    var values = ToVector(value, to1 - from1 + 1);
                    for (int i = 0; i < values.Length; i++) SetAxisValue(name, from1 + i, values[i]);
                    return;
                }
                var variable = Find(name);
                if (variable.Dims == 0) { variable.Data[0, 0] = ToVector(value, 1)[0]; return; }
                if (variable.Dims == 1)
                {
                    Range(variable.Data.GetLength(1), ref from1, ref to1, name);
                    var values = ToVector(value, to1 - from1 + 1);
                    for (int i = 0; i < values.Length; i++) variable.Data[0, from1 + i] = values[i];
                    return;
                }
                Range(variable.Data.GetLength(0), ref from1, ref to1, name);
                Range(variable.Data.GetLength(1), ref from2, ref to2, name);
                if (!(value is double[,] m) || m.GetLength(0) != to1 - from1 + 1 || m.GetLength(1) != to2 - from2 + 1)
                    throw new ControllerException($"Value does not match the range of '{name}'");
                for (int i = 0; i < m.GetLength(0); i++)
                    for (int j = 0; j < m.GetLength(1); j++)
                        variable.Data[from1 + i, from2 + j] = m[i, j];
            }
        }

        public void FillVariable(double value, string name, int from1, int to1, int from2, int to2)
        {
            lock (_sync)
            {
                var variable = Find(name);
                if (variable.Dims < 2) { from2 = from1; to2 = to1; from1 = to1 = 0; }
                Range(variable.Data.GetLength(0), ref from1, ref to1, name);
                Range(variable.Data.GetLength(1), ref from2, ref to2, name);
                for (int i = from1; i <= to1; i++)
                    for (int j = from2; j <= to2; j++)
                        variable.Data[i, j] = value;
            }
        }

        private Variable Find(string name)
        {
            if (name == null || !_vars.TryGetValue(name.Trim(), out var v))
                throw new ControllerException($"Variable '{name}' is not declared");
            return v;
        }

        private static void Range(int length, ref int from, ref int to, string name)
        {
            if (from == -1 && to == -1) { from = 0; to = length - 1; }
            if (from < 0 || to >= length || from > to)
                throw new ControllerException($"Index out of range for '{name}' ({from}..{to} of {length})");
        }

        private static double[] ToVector(object value, int count)
        {
            double[] v = value switch
            {
                double d => new[] { d },
                int i => new[] { (double)i },
                double[] a => a,
                int[] a => a.Select(x => (double)x).ToArray(),
                _ => null
            };
            if (v == null || v.Length != count)
                throw new ControllerException($"Value does not match the range ({count} elements)");
            return v;
        }

        // ── axes ────────────────────────────────────────────────────

        private static bool IsStandard(string name) => Array.IndexOf(AxisVariables, name?.Trim()) >= 0;

        private AxisState Axis(int axis)
        {
            if (axis < 0 || axis >= AxisCount) throw new ControllerException($"Invalid axis {axis}");
            return _axes[axis];
        }

        private double Apos(int axis, double t)
        {
            var a = _axes[axis];
            return a.JogVelocity == 0 ? a.Apos : a.Apos + a.JogVelocity * (t - a.JogStart) / 1000.0;
        }

        private double AxisValue(string name, int axis, double t)
        {
            var a = Axis(axis);
            double apos = Apos(axis, t);
            switch (name)
            {
                case "APOS": case "EPOS": return apos;
                case "DECOMP": return Decomp(axis, t);
                case "RPOS": case "FPOS": case "RPOSCOMP": return apos + Decomp(axis, t);
                case "VEL": return a.Vel;
                case "ACC": return a.Acc;
                case "DEC": return a.Dec;
                case "KDEC": return a.KDec;
                case "JERK": return a.Jerk;
                default: return MotorState(axis);
            }
        }

        private void SetAxisValue(string name, int axis, double value)
        {
            var a = Axis(axis);
            switch (name)
            {
                case "VEL": a.Vel = value; break;
                case "ACC": a.Acc = value; break;
                case "DEC": a.Dec = value; break;
                case "KDEC": a.KDec = value; break;
                case "JERK": a.Jerk = value; break;
                default: throw new ControllerException($"'{name}' is read-only");
            }
        }

        /// <summary>Bits as the controller reports them: 0x1 enabled, 0x10 in position, 0x20 moving, 0x40 accelerating.</summary>
        public int MotorState(int axis)
        {
            lock (_sync)
            {
                var a = Axis(axis);
                if (!a.Enabled) return 0;
                return a.JogVelocity != 0 ? 0x1 | 0x20 : 0x1 | 0x10;
            }
        }

        public void Enable(int axis) { lock (_sync) Axis(axis).Enabled = true; }

        public void Disable(int axis) { lock (_sync) { StopJog(axis); Axis(axis).Enabled = false; } }

        public void FaultClear(int axis) { lock (_sync) Axis(axis); }

        /// <summary>
        /// The jog stops in zero time, and the position is frozen at the value reached at this
        /// instant. The real controller brings a moving axis to rest along its deceleration profile
        /// instead.
        /// </summary>
        public void Halt(int axis) { lock (_sync) { Axis(axis); StopJog(axis); } }

        public void ToPoint(int axis, double position)
        {
            lock (_sync)
            {
                var a = Axis(axis);
                if (!a.Enabled) throw new ControllerException($"Axis {axis}: motor is disabled");
                StopJog(axis);
                a.Apos = position;
            }
        }

        public void Jog(int axis, double velocity)
        {
            lock (_sync)
            {
                var a = Axis(axis);
                if (!a.Enabled) throw new ControllerException($"Axis {axis}: motor is disabled");
                StopJog(axis);
                a.JogVelocity = velocity;
                a.JogStart = Now;
            }
        }

        private void StopJog(int axis)
        {
            var a = _axes[axis];
            a.Apos = Apos(axis, Now);
            a.JogVelocity = 0;
        }

        // ── error map ───────────────────────────────────────────────

        private double Decomp(int axis, double t)
        {
            if (!_maps.TryGetValue(axis, out var zones)) return 0;
            double sum = 0;
            foreach (var map in zones.Values.Where(z => z.Active))
            {
                if (map.Alignment)
                    sum += map.TwoD ? Apos(map.Inputs[1], t) * Math.Tan(map.Scale) : Apos(axis, t) * map.Scale + map.Offset;
                else if (_vars.TryGetValue(map.CorrVar, out var corr))
                    sum += Interpolate(map, corr, t);
            }
            return sum;
        }

        private double Interpolate(Map map, Variable corr, double t)
        {
            // Index and weight along each input; outside the table the edge value holds.
            var idx = new int[map.Inputs.Length];
            var w = new double[map.Inputs.Length];
            for (int k = 0; k < map.Inputs.Length; k++)
            {
                int n = map.TwoD ? corr.Data.GetLength(1 - k) : corr.Data.GetLength(1);
                double p = Apos(map.Inputs[k], t), f;
                if (map.PosVars != null)
                {
                    if (!_vars.TryGetValue(map.PosVars[k], out var pv)) return 0;
                    var pos = Enumerable.Range(0, Math.Min(n, pv.Data.GetLength(1))).Select(i => pv.Data[0, i]).ToArray();
                    int i0 = 0;
                    while (i0 < pos.Length - 2 && p > pos[i0 + 1]) i0++;
                    f = pos.Length < 2 || pos[i0 + 1] == pos[i0] ? i0 : i0 + (p - pos[i0]) / (pos[i0 + 1] - pos[i0]);
                }
                else f = (p - map.BaseStep[2 * k]) / map.BaseStep[2 * k + 1];
                f = Math.Max(0, Math.Min(n - 1, f));
                idx[k] = Math.Min((int)Math.Floor(f), Math.Max(0, n - 2));
                w[k] = f - idx[k];
            }
            if (!map.TwoD)
            {
                int n = corr.Data.GetLength(1);
                double c0 = corr.Data[0, idx[0]], c1 = n > 1 ? corr.Data[0, idx[0] + 1] : c0;
                return c0 + (c1 - c0) * w[0];
            }
            // Table rows follow the second input (Y), columns the first (X).
            int x = idx[0], y = idx[1];
            int x1 = Math.Min(x + 1, corr.Data.GetLength(1) - 1), y1 = Math.Min(y + 1, corr.Data.GetLength(0) - 1);
            double top = corr.Data[y, x] + (corr.Data[y, x1] - corr.Data[y, x]) * w[0];
            double bottom = corr.Data[y1, x] + (corr.Data[y1, x1] - corr.Data[y1, x]) * w[0];
            return top + (bottom - top) * w[1];
        }

        private static readonly Regex MapCommand = new Regex(@"^(ERRORMAP[NA]?(?:1D|2D))(?:/([a-z0-9]+))?\s+(.*)$", RegexOptions.IgnoreCase);

        private string ErrorMapCommand(string command)
        {
            var m = MapCommand.Match(command);
            if (!m.Success) throw new ControllerException($"Syntax error: '{command}'");
            string func = m.Groups[1].Value.ToUpperInvariant();
            string sw = m.Groups[2].Value.ToLowerInvariant();
            var args = Regex.Replace(m.Groups[3].Value, @"[()\s]", "").Split(',');
            bool twoD = func.EndsWith("2D");
            var map = new Map { TwoD = twoD };
            int target, next;
            if (twoD)
            {
                // (a0,a1),zone,...: the switch digit names the corrected axis; with /a the first axis is corrected.
                int a0 = AxisArg(args, 0), a1 = AxisArg(args, 1);
                if (!sw.Contains('0') && !sw.Contains('1')) throw new ControllerException($"{func}: switch /0 or /1 required");
                target = sw.Contains('a') || sw.Contains('0') ? a0 : a1;
                map.Inputs = sw.Contains('a') ? null : new[] { a0, a1 };
                next = 2;
            }
            else
            {
                target = AxisArg(args, 0);
                map.Inputs = new[] { target };
                next = 1;
            }
            int zone = (int)Number(args, next++);
            switch (func)
            {
                case "ERRORMAPA1D":
                    map.Alignment = true; map.Scale = Number(args, next); map.Offset = Number(args, next + 1);
                    break;
                case "ERRORMAPA2D":
                    map.Alignment = true; map.Scale = Number(args, next);
                    break;
                case "ERRORMAP1D":
                case "ERRORMAP2D":
                    int pairs = twoD ? 2 : 1;
                    map.BaseStep = Enumerable.Range(next, 2 * pairs).Select(i => Number(args, i)).ToArray();
                    if (map.BaseStep.Where((_, i) => i % 2 == 1).Any(s => s == 0)) throw new ControllerException($"{func}: step must not be 0");
                    map.CorrVar = Declared(args, next + 2 * pairs);
                    next += 2 * pairs + 1;
                    break;
                default:
                    map.PosVars = twoD ? new[] { Declared(args, next), Declared(args, next + 1) } : new[] { Declared(args, next) };
                    map.CorrVar = Declared(args, next + map.PosVars.Length);
                    next += map.PosVars.Length + 1;
                    break;
            }
            // The a switch names the axes whose positions index the table after the table arguments.
            if (map.Inputs == null) map.Inputs = new[] { AxisArg(args, next), AxisArg(args, next + 1) };
            else if (!twoD && sw.Contains('a')) map.Inputs = new[] { AxisArg(args, next) };
            if (!_maps.TryGetValue(target, out var zones)) _maps[target] = zones = new SortedDictionary<int, Map>();
            zones[zone] = map;
            return "";
        }

        private string ZoneCommand(string verb, string rest)
        {
            var args = rest.Replace(" ", "").Split(',');
            int axis = AxisArg(args, 0), zone = (int)Number(args, 1);
            if (!_maps.TryGetValue(axis, out var zones) || !zones.TryGetValue(zone, out var map))
            {
                // Unmapping an empty zone has no effect; switching a missing map on or off fails.
                if (verb == "ERRORUNMAP") return "";
                throw new ControllerException($"{verb}: no error map on axis {axis}, zone {zone}");
            }
            if (verb == "ERRORUNMAP") { zones.Remove(zone); if (zones.Count == 0) _maps.Remove(axis); }
            else map.Active = verb == "ERRORMAPON";
            return "";
        }

        private string ErrorMapReport()
        {
            var sb = new StringBuilder();
            foreach (var axis in _maps)
            {
                bool any = axis.Value.Values.Any(z => z.Active);
                sb.Append($"Axis {axis.Key}: Dynamic Error Compensation {(any ? "Active" : "Not Active")}\r\n");
                foreach (var zone in axis.Value)
                    sb.Append($"Zone {zone.Key}: {(zone.Value.TwoD ? "2D" : "1D")} Compensation {(zone.Value.Active ? "Active" : "Not Active")}\r\n");
            }
            return sb.Length == 0 ? "No error map defined\r\n" : sb.ToString();
        }

        private int AxisArg(string[] args, int i)
        {
            int axis = (int)Number(args, i);
            Axis(axis);
            return axis;
        }

        private static double Number(string[] args, int i)
        {
            if (i >= args.Length || !double.TryParse(args[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                throw new ControllerException($"Argument {i + 1}: number expected");
            return v;
        }

        private string Declared(string[] args, int i)
        {
            if (i >= args.Length) throw new ControllerException($"Argument {i + 1}: variable expected");
            Find(args[i]);
            return args[i];
        }

        // ── commands ────────────────────────────────────────────────

        /// <summary>Immediate commands: READ/WRITE (flash), the error-map commands and #ERRORMAPREP. The reply is "" on success.</summary>
        public string Transaction(string command)
        {
            lock (_sync)
            {
                Advance();
                string cmd = (command ?? "").Trim();
                int sp = cmd.IndexOf(' ');
                string verb = (sp < 0 ? cmd : cmd.Substring(0, sp)).ToUpperInvariant();
                string rest = sp < 0 ? "" : cmd.Substring(sp + 1).Trim();
                switch (verb)
                {
                    case "#ERRORMAPREP": return ErrorMapReport();
                    case "WRITE":
                        _flash[rest] = Copy(Find(rest));
                        return "";
                    case "READ":
                        var target = Find(rest);
                        if (!_flash.TryGetValue(rest, out var saved)) throw new ControllerException($"READ: '{rest}' has no copy in flash");
                        if (saved.Dims != target.Dims || saved.Data.Length != target.Data.Length)
                            throw new ControllerException($"READ: the flash copy of '{rest}' has another size");
                        target.Data = (double[,])saved.Data.Clone();
                        return "";
                    case "ERRORUNMAP":
                    case "ERRORMAPON":
                    case "ERRORMAPOFF":
                        return ZoneCommand(verb, rest);
                    default:
                        if (verb.StartsWith("ERRORMAP")) return ErrorMapCommand(cmd);
                        throw new ControllerException($"Unknown command '{cmd}'");
                }
            }
        }

        private static Variable Copy(Variable v) => new Variable { Dims = v.Dims, Data = (double[,])v.Data.Clone() };

        // ── program buffers ─────────────────────────────────────────

        private static readonly Regex GlobalDeclaration = new Regex(@"^\s*global\s+(?:real|int)\s+(?:static\s+)?([A-Za-z_]\w*(?:\s*\(\s*\d+\s*\)){0,2})\s*$", RegexOptions.IgnoreCase);

        /// <summary>Loading compiles the buffer: its global declarations are declared.</summary>
        public void LoadBuffer(int buffer, string program)
        {
            lock (_sync)
            {
                CheckBuffer(buffer);
                if (_running[buffer]) throw new ControllerException($"Buffer {buffer} is running");
                foreach (var line in (program ?? "").Split('\n'))
                {
                    var m = GlobalDeclaration.Match(line);
                    // Only lines that match a global declaration are acted on, and every other
                    // line is stored without any check. The real controller compiles the whole
                    // program when it is loaded and rejects syntax errors.
                    if (m.Success) DeclareVariable(m.Groups[1].Value);
                }
                _buffers[buffer] = program ?? "";
            }
        }

        /// <summary>
        /// Like a real controller, it keeps its stored programs: each &lt;n&gt;.prg of the
        /// ControllerPrograms folder beside the running program is loaded into buffer n (64 is the
        /// D-Buffer, which declares the global arrays).
        /// </summary>
        private void LoadStoredPrograms()
        {
            string dir = Path.Combine(AppContext.BaseDirectory, "ControllerPrograms");
            if (!Directory.Exists(dir)) return;
            foreach (var file in Directory.GetFiles(dir, "*.prg"))
                if (int.TryParse(Path.GetFileNameWithoutExtension(file), out int buffer))
                    LoadBuffer(buffer, File.ReadAllText(file));
        }

        public string UploadBuffer(int buffer)
        {
            lock (_sync) { CheckBuffer(buffer); return _buffers[buffer] ?? ""; }
        }

        public void RunBuffer(int buffer, string label)
        {
            lock (_sync)
            {
                CheckBuffer(buffer);
                if (string.IsNullOrWhiteSpace(_buffers[buffer])) throw new ControllerException($"Buffer {buffer} is empty");
                if (!string.IsNullOrEmpty(label) && !Regex.IsMatch(_buffers[buffer], @"(^|\n)\s*" + Regex.Escape(label) + @"\s*:", RegexOptions.IgnoreCase))
                    throw new ControllerException($"Label '{label}' not found in buffer {buffer}");
                _running[buffer] = true;
            }
        }

        public void StopBuffer(int buffer)
        {
            lock (_sync) { CheckBuffer(buffer); _running[buffer] = false; }
        }

        private static void CheckBuffer(int buffer)
        {
            if (buffer < 0 || buffer > BufferCount) throw new ControllerException($"Invalid buffer {buffer}");
        }

        // ── data collection ─────────────────────────────────────────

        /// <summary>Cyclic collection: every period each named variable is sampled into its row of the array; columns wrap.</summary>
        public void StartCollection(string arrayName, int samples, double periodMs, string[] variables)
        {
            lock (_sync)
            {
                var arr = Find(arrayName);
                if (periodMs <= 0) throw new ControllerException("Collection period must be positive");
                if (variables == null || variables.Length == 0) throw new ControllerException("No variables to collect");
                if (arr.Dims != 2 || arr.Data.GetLength(0) < variables.Length || arr.Data.GetLength(1) < samples || samples <= 0)
                    throw new ControllerException($"Array '{arrayName}' is too small for {variables.Length} x {samples}");
                foreach (var v in variables) Sample(v, Now);
                _collections[arrayName.Trim()] = new Collection { Vars = variables, Samples = samples, Period = periodMs, Next = Now };
            }
        }

        public void StopCollection(string arrayName)
        {
            lock (_sync)
            {
                Advance();
                _collections.Remove((arrayName ?? "").Trim());
            }
        }

        private void Advance()
        {
            // Samples are filled in late, on the next call that runs Advance, rather than by the
            // controller in real time. Each sample is still computed at its own scheduled time, so
            // a read that calls Advance first sees the same values.
            double now = Now;
            foreach (var kv in _collections)
            {
                var c = kv.Value;
                if (!_vars.TryGetValue(kv.Key, out var arr)) continue;
                // After a long pause only the last ring's worth of samples survives anyway.
                long behind = (long)((now - c.Next) / c.Period);
                if (behind > c.Samples)
                {
                    c.Column = (int)((c.Column + behind - c.Samples) % c.Samples);
                    c.Next += (behind - c.Samples) * c.Period;
                }
                for (; c.Next <= now; c.Next += c.Period)
                {
                    for (int r = 0; r < c.Vars.Length; r++) arr.Data[r, c.Column] = Sample(c.Vars[r], c.Next);
                    c.Column = (c.Column + 1) % c.Samples;
                }
            }
        }

        private double Sample(string name, double t)
        {
            if (name.Trim() == "TIME") return t;
            var sp = SpPattern.Match(name);
            if (sp.Success) return SpValue(int.Parse(sp.Groups[1].Value), sp.Groups[2].Value, t);
            var m = NamePattern.Match(name);
            if (!m.Success) throw new ControllerException($"Cannot collect '{name}'");
            string n = m.Groups[1].Value;
            int i = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
            int j = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : -1;
            if (IsStandard(n)) return AxisValue(n, i, t);
            var v = Find(n);
            if (v.Dims == 2 ? j < 0 || i >= v.Data.GetLength(0) || j >= v.Data.GetLength(1) : i >= v.Data.GetLength(1))
                throw new ControllerException($"Index out of range for '{name}'");
            return v.Dims == 2 ? v.Data[i, j] : v.Data[0, i];
        }

        /// <summary>Servo-processor values of an axis, derived from its motion: an ideal, unloaded motor (no position error, no
        /// current), the encoder's sin/cos of the position.</summary>
        private double SpValue(int axis, string key, double t)
        {
            var a = Axis(axis);
            double fpos = AxisValue("FPOS", axis, t);
            switch (key)
            {
                case "PE": return 0;
                case "fpos": return fpos;
                case "fvel": return a.JogVelocity;
                case "sin": return Math.Sin(fpos);
                case "cos": return Math.Cos(fpos);
                case "is": case "it": case "command": return 0;
                default: throw new ControllerException($"Unknown SP variable '{key}'");
            }
        }
    }
}
