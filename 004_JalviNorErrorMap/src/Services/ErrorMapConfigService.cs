/*
 * Persists the application's settings as XML: global display and polling settings, plus a history
 * of controller connections that each carry three lists of map node settings. The singleton
 * ErrorMapConfigService builds its file path under a Settings folder beside the executable and
 * loads the file on first access. Callers then read or edit the in-memory Config graph, use
 * GetOrCreate to find or add a connection entry, and call Save to write the whole graph back. Load
 * and Save failures are reported through ConfigIoLog instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using JalviNor.Controller;

namespace JalviNor.ErrorMap.Services
{
    [Serializable]
    public class ErrorMapGlobalSettings : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Handlers live in a field marked NonSerialized and are reached through explicit
        /// add/remove accessors, so serializers that honour the attribute skip subscriber
        /// delegates; XmlSerializer writes only the public properties.
        /// </summary>
        [System.NonSerialized]
        private System.ComponentModel.PropertyChangedEventHandler _propertyChanged;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
        {
            add    { _propertyChanged += value; }
            remove { _propertyChanged -= value; }
        }
        /// <summary>
        /// Compares with EqualityComparer&lt;T&gt;.Default and returns early on equal values, so
        /// assigning the current value raises no PropertyChanged.
        /// </summary>
        private void Set<T>(ref T field, T value, string name)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            _propertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        // ── 소수점 자리수 ──
        private int _paramDecimalPlaces = 4;
        /// <summary>
        /// Category, DisplayName and Description are metadata that property-grid editors read to
        /// group, label and describe each setting; XmlSerializer ignores them.
        /// </summary>
        [System.ComponentModel.Category("소수점 자리수")]
        [System.ComponentModel.DisplayName("파라미터 소수점")]
        [System.ComponentModel.Description("ErrorMap 파라미터·모터제어 관련 소수점 자리수 (BaseVal, Step, Velocity 등)")]
        public int ParamDecimalPlaces
        {
            get => _paramDecimalPlaces;
            set => Set(ref _paramDecimalPlaces, value, nameof(ParamDecimalPlaces));
        }

        private int _gridDecimalPlaces = 4;
        [System.ComponentModel.Category("소수점 자리수")]
        [System.ComponentModel.DisplayName("그리드 소수점")]
        [System.ComponentModel.Description("보정값·위치 데이터그리드 소수점 자리수 (mm / μm 단위)")]
        public int GridDecimalPlaces
        {
            get => _gridDecimalPlaces;
            set => Set(ref _gridDecimalPlaces, value, nameof(GridDecimalPlaces));
        }

        private int _statusDecimalPlaces = 4;
        [System.ComponentModel.Category("소수점 자리수")]
        [System.ComponentModel.DisplayName("상태 소수점")]
        [System.ComponentModel.Description("축 상태 표시 소수점 자리수 (APOS, RPOS, DECOMP, RPOSCOMP 등)")]
        public int StatusDecimalPlaces
        {
            get => _statusDecimalPlaces;
            set => Set(ref _statusDecimalPlaces, value, nameof(StatusDecimalPlaces));
        }

        // ── 시스템 ──
        private int _statusUpdateIntervalMs = 50;
        [System.ComponentModel.Category("시스템")]
        [System.ComponentModel.DisplayName("상태 갱신 주기 (ms)")]
        [System.ComponentModel.Description("축 상태값 폴링 주기 (밀리초)")]
        public int StatusUpdateIntervalMs
        {
            get => _statusUpdateIntervalMs;
            set => Set(ref _statusUpdateIntervalMs, value, nameof(StatusUpdateIntervalMs));
        }

        private int _maxAxisCount = 64;
        [System.ComponentModel.Category("시스템")]
        [System.ComponentModel.DisplayName("최대 축 수")]
        [System.ComponentModel.Description("지원하는 최대 축 개수")]
        public int MaxAxisCount
        {
            get => _maxAxisCount;
            set => Set(ref _maxAxisCount, value, nameof(MaxAxisCount));
        }
    }

    /// <summary>
    /// Plain XML-mapped settings for one node. XmlSerializer runs the property initializers first,
    /// so an element missing from the file keeps its default, such as Step 10.0 or PointCount 10.
    /// </summary>
    [Serializable]
    public class ErrorMap1DNodeConfig
    {
        public string DisplayName { get; set; }
        public int Zone { get; set; } = 0;
        public int Axis { get; set; }
        public int Mode { get; set; }
        public int RefAxis { get; set; }
        public double Base { get; set; } = 0;
        public double Step { get; set; } = 10.0;
        public int PointCount { get; set; } = 10;
        public bool UseASwitch { get; set; } = false;
        public bool UsePSwitch { get; set; }
        public double ScalingFactor { get; set; } = 1.0;
        public double ScalingOffset { get; set; } = 0;
        public string CorrVarName { get; set; } = string.Empty;
        public string PosVarName { get; set; } = string.Empty;
        public int CorrectionUnit { get; set; } = 0;
        public bool IsScopeVisible { get; set; } = false;
    }

    [Serializable]
    public class ErrorMap2DNodeConfig
    {
        public string DisplayName { get; set; }
        public int Zone { get; set; } = 0;
        public int XAxis { get; set; }
        public int YAxis { get; set; } = 1;
        public bool ApplyX { get; set; } = true;
        public bool ApplyY { get; set; } = true;
        public int Mode { get; set; }
        public double XBase { get; set; } = -50.0;
        public double XStep { get; set; } = 10.0;
        public int XCount { get; set; } = 10;
        public double YBase { get; set; }
        public double YStep { get; set; } = 10.0;
        public int YCount { get; set; } = 5;
        public int Ref0Axis { get; set; }
        public int Ref1Axis { get; set; } = 1;
        public bool UseASwitch { get; set; } = false;
        public double AngleRad { get; set; } = 0;
        public string CorrVarNameX { get; set; } = string.Empty;
        public string CorrVarNameY { get; set; } = string.Empty;
        public string PosVarNameX { get; set; } = string.Empty;
        public string PosVarNameY { get; set; } = string.Empty;
        public int CorrectionUnit { get; set; } = 0;
        public bool IsScopeVisible { get; set; } = false;
    }

    [Serializable]
    public class ErrorMap25DNodeConfig
    {
        public string DisplayName { get; set; }
        public int Zone { get; set; } = 0;
        public int Mode { get; set; }
        public int ZAxis { get; set; } = 2;
        public int XAxis { get; set; } = 0;
        public int YAxis { get; set; } = 1;
        public double XBase { get; set; } = -50.0;
        public double XStep { get; set; } = 10.0;
        public int XCount { get; set; } = 10;
        public double YBase { get; set; } = 0;
        public double YStep { get; set; } = 10.0;
        public int YCount { get; set; } = 5;
        public string CorrVarNameZ { get; set; } = string.Empty;
        public string PosVarNameX { get; set; } = string.Empty;
        public string PosVarNameY { get; set; } = string.Empty;
        public int CorrectionUnit { get; set; } = 0;
        public bool IsScopeVisible { get; set; } = false;
    }

    [Serializable]
    public class ErrorMapConnectionConfig
    {
        public string IpAddress { get; set; }
        public int Port { get; set; }
        public List<ErrorMap1DNodeConfig> Nodes1D { get; set; } = new List<ErrorMap1DNodeConfig>();
        public List<ErrorMap2DNodeConfig> Nodes2D { get; set; } = new List<ErrorMap2DNodeConfig>();
        public List<ErrorMap25DNodeConfig> Nodes25D { get; set; } = new List<ErrorMap25DNodeConfig>();

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor to rebuild entries on load;
        /// the other constructor is used by GetOrCreate.
        /// </summary>
        public ErrorMapConnectionConfig() { }
        public ErrorMapConnectionConfig(string ip, int port)
        {
            IpAddress = ip;
            Port = port;
        }
    }

    [Serializable]
    public class ErrorMapAppConfig
    {
        /// <summary>
        /// Initialized so that a fresh config is usable at once; a loaded file marked nil can still
        /// leave GlobalSettings null, which Reload and GetGlobalSettings then replace with
        /// defaults.
        /// </summary>
        public ErrorMapGlobalSettings GlobalSettings { get; set; } = new ErrorMapGlobalSettings();
        public List<ErrorMapConnectionConfig> ConnectionHistory { get; set; } = new List<ErrorMapConnectionConfig>();
    }

    /// <summary>
    /// 설정 파일 XML 로딩/저장 서비스
    /// </summary>
    public class ErrorMapConfigService
    {
        private static ErrorMapConfigService _instance;
        /// <summary>
        /// Created lazily on first access, and that first access reads the file; every later access
        /// returns the same instance.
        /// </summary>
        public static ErrorMapConfigService Instance => _instance ?? (_instance = new ErrorMapConfigService());

        private readonly string _configPath;
        public ErrorMapAppConfig Config { get; private set; }

        /// <summary>설정 파일 전체 경로</summary>
        public string ConfigFilePath => _configPath;

        private ErrorMapConfigService()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings");
            // Creates the Settings folder if needed. This runs outside any try, so an I/O failure
            // here surfaces as an exception from the first Instance access.
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            _configPath = Path.Combine(folder, "AppSettings_ErrorMap.xml");
            // Defaults are assigned before Load, so a missing or unreadable file still leaves a
            // usable Config.
            Config = new ErrorMapAppConfig();
            Load();
        }

        private void Load()
        {
            // A missing file is not an error: the defaults stay and nothing is reported.
            if (!File.Exists(_configPath)) return;
            try
            {
                var serializer = new XmlSerializer(typeof(ErrorMapAppConfig));
                using (var sr = new StreamReader(_configPath))
                {
                    // Deserialization replaces the whole Config object rather than filling in the
                    // existing one.
                    Config = (ErrorMapAppConfig)serializer.Deserialize(sr);
                }
            }
            catch (Exception ex)
            {
                ConfigIoLog.Report(ConfigIoOperation.Load, _configPath, ex);
                // On any read or parse failure the error is reported and Config is reset to fresh
                // defaults, discarding anything partly read.
                Config = new ErrorMapAppConfig();
            }
        }

        /// <summary>설정 파일을 다시 읽어 메모리에 반영합니다.</summary>
        public void Reload()
        {
            // Reload swaps in a new Config graph, so objects obtained earlier from
            // GetGlobalSettings or GetOrCreate belong to the old graph. Edits to them are not
            // saved, and their PropertyChanged subscribers do not see the new values.
            Config = new ErrorMapAppConfig();
            Load();
            if (Config.GlobalSettings == null) Config.GlobalSettings = new ErrorMapGlobalSettings();
        }

        public ErrorMapGlobalSettings GetGlobalSettings()
        {
            // Fills in defaults when the loaded file left GlobalSettings null, so callers never
            // receive null.
            if (Config.GlobalSettings == null) Config.GlobalSettings = new ErrorMapGlobalSettings();
            return Config.GlobalSettings;
        }

        public void Save()
        {
            try
            {
                var serializer = new XmlSerializer(typeof(ErrorMapAppConfig));
                // StreamWriter truncates and rewrites the file. A failure is reported and not
                // rethrown, so Save returns normally either way and the in-memory Config is
                // unchanged.
                using (var sw = new StreamWriter(_configPath))
                {
                    serializer.Serialize(sw, Config);
                }
            }
            catch (Exception ex)
            {
                ConfigIoLog.Report(ConfigIoOperation.Save, _configPath, ex);
            }
        }

        public ErrorMapConnectionConfig GetOrCreate(string ip, int port)
        {
            // Matches on the exact ip string and port and returns the first hit, so repeated calls
            // with the same pair return the same object.
            var existing = Config.ConnectionHistory.FirstOrDefault(c => c.IpAddress == ip && c.Port == port);
            if (existing != null) return existing;

            var newConfig = new ErrorMapConnectionConfig(ip, port);
            // A new entry is only added in memory; it reaches the file the next time Save is
            // called.
            Config.ConnectionHistory.Add(newConfig);
            return newConfig;
        }
    }
}
