/*
 * Keeps one process-wide RtScope configuration object in memory. It loads it from an XML file in a
 * Settings folder beside the application and writes the whole object back on each change. The
 * singleton constructor creates the folder, starts from a default config and then loads. Load and
 * save failures are reported to ConfigIoLog instead of being thrown, and a failed load falls back
 * to defaults. Per-IP connection entries sit in ConnectionHistory, which SaveSettings reorders so
 * the entry just saved comes last. The last database path, the document layout mode and the
 * analysis charts and cursor settings are stored alongside them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using JalviNor.Controller;
using JalviNor.RtScope.Models;
using JalviNor.RtScope.ViewModels;

namespace JalviNor.RtScope.Services
{
    public class RtScopeConfigService
    {
        private static RtScopeConfigService _instance;
        /// <summary>
        /// Created lazily on first access, so the first caller pays for creating the folder and
        /// reading the file.
        /// </summary>
        public static RtScopeConfigService Instance => _instance ?? (_instance = new RtScopeConfigService());

        private readonly string _configPath;
        public RtScopeAppConfig Config { get; private set; }

        private RtScopeConfigService()
        {
            string settingsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings");
            
            if (!Directory.Exists(settingsDir)) 
            {
                Directory.CreateDirectory(settingsDir);
            }

            _configPath = Path.Combine(settingsDir, "AppSettings_RtScope.xml"); 
            // Defaults are set before Load because Load leaves Config untouched when the file is
            // absent, so Config is not null after construction.
            Config = new RtScopeAppConfig();
            Load();
        }

        public void Load()
        {
            if (File.Exists(_configPath))
            {
                try
                {
                    XmlSerializer s = new XmlSerializer(typeof(RtScopeAppConfig));
                    using (StreamReader r = new StreamReader(_configPath))
                    {
                        // Deserialize replaces the whole Config object, so a reference to the
                        // previous Config held elsewhere stops reflecting what gets saved.
                        Config = (RtScopeAppConfig)s.Deserialize(r);
                    }
                }
                catch (Exception ex)
                {
                    ConfigIoLog.Report(ConfigIoOperation.Load, _configPath, ex);
                    // An unreadable or malformed file yields defaults, and that file stays on disk
                    // until the next Save overwrites it.
                    Config = new RtScopeAppConfig();
                }
            }
        }

        public void Save()
        {
            try
            {
                XmlSerializer s = new XmlSerializer(typeof(RtScopeAppConfig));
                // StreamWriter replaces the file's contents, and an exception here is only
                // reported, so callers see no error.
                using (StreamWriter w = new StreamWriter(_configPath))
                {
                    s.Serialize(w, Config);
                }
            }
            catch (Exception ex)
            {
                ConfigIoLog.Report(ConfigIoOperation.Save, _configPath, ex);
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on IpAddress. It returns null when no entry matches and the
        /// first entry if several share the IP.
        /// </summary>
        public RtScopeConnectionSettings GetSettings(string ip)
            => Config.ConnectionHistory.FirstOrDefault(c => c.IpAddress == ip);

        public void SetLastDatabasePath(string dbPath)
        {
            // שמירת הנתיב ב-Config ושמירת הקובץ
            Config.LastDatabasePath = dbPath;
            Save();
        }

        /// <summary>Persists document layout mode (session docking VS multiple windows).</summary>
        public void SetDocumentLayoutMode(RtDocumentLayoutMode mode)
        {
            var s = mode.ToString();
            // Skips the write when the stored text already matches, so repeated calls with the
            // same mode don't rewrite the file.
            if (Config.DocumentLayoutMode == s) return;
            Config.DocumentLayoutMode = s;
            Save();
        }

        public RtDocumentLayoutMode GetDocumentLayoutMode()
            => RtGlobalAppSettings.ParseDocumentLayoutMode(Config.DocumentLayoutMode);

        public RtScopeConnectionSettings GetOrCreateSettings(string ip, int port)
        {
            var settings = GetSettings(ip);
            if (settings != null)
                return settings;

            // The new entry is added in memory only and reaches disk on a later Save.
            var newSettings = new RtScopeConnectionSettings(ip, port);
            Config.ConnectionHistory.Add(newSettings);
            return newSettings;
        }

        public void SaveSettings(string ip, int port, List<RtScopeSignalConfig> signals, List<ChartSettings> chartSettings, int layout)
        {
            // With history [A, B, C], saving B gives [A, C, B], and saving a new D gives [A, B, C,
            // D].
            var settings = Config.ConnectionHistory.FirstOrDefault(c => c.IpAddress == ip);
            if (settings == null)
            {
                // Create new one if doesn't exist
                settings = new RtScopeConnectionSettings(ip, port);
            }
            else
            {
                // If exists, remove and add back at end (LRU - most recently used)
                Config.ConnectionHistory.Remove(settings);
            }

            // Update all properties
            settings.Port = port;
            // The lists are assigned by reference, so later changes the caller makes to them alter
            // the stored settings before the next Save.
            settings.RtSignals = signals;
            settings.RtCharts = chartSettings;
            settings.RtGeneral.Layout = layout;

            // Add at the end (most recently used)
            Config.ConnectionHistory.Add(settings);
                
            Save();
        }

        #region RT Analysis tab / מסך ניתוח RT

        /// <summary>
        /// Returns the saved analysis charts, or an empty list if none were saved.
        /// </summary>
        public List<RtAnalysisChartConfig> GetAnalysisCharts()
            => Config.AnalysisCharts ?? new List<RtAnalysisChartConfig>();

        public void SaveAnalysisCharts(List<RtAnalysisChartConfig> charts)
        {
            // Replaces the whole list. A null argument is stored as null, and GetAnalysisCharts
            // then returns a fresh empty list.
            Config.AnalysisCharts = charts;
            Save();
        }

        /// <summary>Applies persisted analysis UI settings onto the (in-memory) VM.</summary>
        public void ApplyAnalysisSettingsTo(RtAnalysisGlobalSettings target)
        {
            if (target == null) return;
            // With no saved analysis section, a new RtAnalysisSettings supplies the values, so
            // target takes those defaults rather than keeping its own.
            var src = Config.Analysis ?? new RtAnalysisSettings();
            target.IsSignalLabelVisible = src.SignalLabelVisible;
            target.CursorLineWidth = src.CursorLineWidth;
            // The style is stored as text and parsed back here, mirroring CursorStyle.ToString()
            // in SaveAnalysisSettings.
            target.CursorStyle = RtScopeGlobalSettings.ParseCursorLineStyle(src.CursorLineStyle);
            target.CursorValueDecimalPlaces = src.CursorValueDecimalPlaces;
            target.CursorTimeDecimalPlaces = src.CursorTimeDecimalPlaces;
            target.CursorLabelBold = src.CursorLabelBold;
        }

        /// <summary>Persists the analysis UI settings from the analysis VM.</summary>
        public void SaveAnalysisSettings(RtAnalysisGlobalSettings source)
        {
            if (source == null) return;
            // A new section is built each time, so all six fields are overwritten together from
            // source.
            Config.Analysis = new RtAnalysisSettings
            {
                SignalLabelVisible = source.IsSignalLabelVisible,
                CursorLineWidth = source.CursorLineWidth,
                CursorLineStyle = source.CursorStyle.ToString(),
                CursorValueDecimalPlaces = source.CursorValueDecimalPlaces,
                CursorTimeDecimalPlaces = source.CursorTimeDecimalPlaces,
                CursorLabelBold = source.CursorLabelBold
            };
            Save();
        }

        #endregion
    }
}
