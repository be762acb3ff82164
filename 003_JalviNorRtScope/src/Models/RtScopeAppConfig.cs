/*
 * Defines the serializable settings tree that the application persists. RtScopeAppConfig is the
 * root: it holds the last database path, a history of per-endpoint RtScopeConnectionSettings, the
 * saved analysis chart layouts and shared analysis cursor options. Each connection entry bundles
 * everything tied to one endpoint: real-time signal and chart lists plus general, cursor, trigger,
 * SP scope and measurement sequence settings. Each collection and nested settings object is
 * created by its initializer, so a freshly constructed object has no null members. Choice-like
 * options are stored as strings rather than enums, so their defaults are the literal names shown
 * here.
 */
using System;
using System.Collections.Generic;
using JalviNor.RtScope.ViewModels;

namespace JalviNor.RtScope.Models {
    [Serializable]
    public class RtScopeAppConfig {
        public string LastDatabasePath { get; set; }
        /// <summary>
        /// Each entry carries a whole per-endpoint settings set, not just an address and port.
        /// </summary>
        public List<RtScopeConnectionSettings> ConnectionHistory { get; set; } = new List<RtScopeConnectionSettings>();
        public List<RtAnalysisChartConfig> AnalysisCharts { get; set; } = new List<RtAnalysisChartConfig>();
        public string DocumentLayoutMode { get; set; } = "Tabbed";
        /// <summary>
        /// Cursor and label options for the analysis charts, stored once per configuration rather
        /// than per connection; the fields match RtCursorSettings but it is a separate type.
        /// </summary>
        public RtAnalysisSettings Analysis { get; set; } = new RtAnalysisSettings();
    }

    [Serializable]
    public class RtAnalysisSettings {
        public bool SignalLabelVisible { get; set; } = true;
        public int CursorLineWidth { get; set; } = 2;
        public string CursorLineStyle { get; set; } = "Dashed";
        public int CursorValueDecimalPlaces { get; set; } = 4;
        public int CursorTimeDecimalPlaces { get; set; } = 3;
        public bool CursorLabelBold { get; set; } = true;
    }

    [Serializable]
    public class RtAnalysisChartConfig {
        /// <summary>
        /// One saved analysis chart: which record it shows, its display toggles, its FFT options
        /// and the signal rows or XY pairs it plots.
        /// </summary>
        public string ChartType { get; set; } = "Waveform";
        public string Title { get; set; }
        /// <summary>
        /// "Mpu" matches the name of AnalysisRecordSource.Mpu, and RecordDbId has the same nullable
        /// long type as the DbId exposed by the analysis record classes.
        /// </summary>
        public string RecordSource { get; set; } = "Mpu";
        public long? RecordDbId { get; set; }
        public bool IsRtCursorSyncEnabled { get; set; }
        public bool IsHoverCrossLineOn { get; set; }
        public bool IsDeltaCursorOn { get; set; }
        public bool IsXAxisLinked { get; set; }
        public bool IsAxisLocked { get; set; }
        public bool IsZeroLineOn { get; set; }
        public string ZeroLineAxis { get; set; } = "Y-Left";
        public bool FftUseDb { get; set; }
        /// <summary>
        /// Mean removal is on by default, and the window defaults to "Hann", which matches the name
        /// of an AnalysisMath.FftWindowType member.
        /// </summary>
        public bool FftRemoveDc { get; set; } = true;
        public string FftWindow { get; set; } = "Hann";
        /// <summary>
        /// The FFT axis limits are stored as text rather than as numbers.
        /// </summary>
        public string FftXMinText { get; set; } = "";
        public string FftXMaxText { get; set; } = "";
        public int FftSpanCount { get; set; } = 1;
        public List<RtAnalysisFftSpanConfig> FftSpans { get; set; } = new List<RtAnalysisFftSpanConfig>();
        public List<RtAnalysisSignalRowConfig> SignalRows { get; set; } = new List<RtAnalysisSignalRowConfig>();
        public List<RtAnalysisXySignalPairConfig> XySignalPairs { get; set; } = new List<RtAnalysisXySignalPairConfig>();
    }

    [Serializable]
    public class RtAnalysisFftSpanConfig {
        /// <summary>
        /// NaN rather than 0 keeps an unset span bound distinct from a real zero bound; NaN
        /// compares false against every number, so any range check on it fails.
        /// </summary>
        public double Start { get; set; } = double.NaN;
        public double End { get; set; } = double.NaN;
    }

    [Serializable]
    public class RtAnalysisSignalRowConfig {
        public string VariableName { get; set; }
        /// <summary>
        /// Colors are stored as "#RRGGBB" hex text.
        /// </summary>
        public string ColorHex { get; set; } = "#3399FF";
        public bool IsVisible { get; set; } = true;
        /// <summary>
        /// "None" matches AnalysisMath.SignalPreprocessType.None, and Scale 1.0 with Offset 0.0 is
        /// the exact pair for which AnalysisMath.ApplyScaleOffset returns its input array
        /// unchanged.
        /// </summary>
        public string Preprocess { get; set; } = "None";
        public double Scale { get; set; } = 1.0;
        public double Offset { get; set; } = 0.0;
        public int LineWidth { get; set; } = 2;
        public string YAxis { get; set; } = "Y-Left";
    }

    [Serializable]
    public class RtAnalysisXySignalPairConfig {
        /// <summary>
        /// Pairs two variables by name for an X-versus-Y plot, with the same styling fields as a
        /// signal row.
        /// </summary>
        public string XVariableName { get; set; }
        public string YVariableName { get; set; }
        public string ColorHex { get; set; } = "#3399FF";
        public bool IsVisible { get; set; } = true;
        public int LineWidth { get; set; } = 2;
        public string YAxis { get; set; } = "Y-Left";
    }

    [Serializable]
    public class ChartSettings {
        /// <summary>
        /// Links a stored chart title to a chart by its position index.
        /// </summary>
        public int ChartIndex { get; set; }
        public string Title { get; set; }
    }

    [Serializable]
    public class RtGeneralSettings {
        public int Layout { get; set; } = 1;
        public double Duration { get; set; } = 1.0;
        public bool SignalLabelVisible { get; set; } = true;
        public int VariableDecimalPlaces { get; set; } = 4;
        /// <summary>
        /// Periods in these settings are in milliseconds, while the AnalysisMath functions take
        /// seconds, so a value of 1.0 ms becomes 0.001 s there.
        /// </summary>
        public double DcPeriodMs { get; set; } = 1.0;
        public bool ContinuousRun { get; set; } = false;
        public bool ContinuousSaveEveryRun { get; set; } = false;
    }

    [Serializable]
    public class RtCursorSettings {
        public int LineWidth { get; set; } = 2;
        public string LineStyle { get; set; } = "Dashed";
        public int ValueDecimalPlaces { get; set; } = 4;
        public int TimeDecimalPlaces { get; set; } = 3;
        public bool LabelBold { get; set; } = true;
    }

    [Serializable]
    public class MeasurementStepConfig {
        /// <summary>
        /// One step of a measurement sequence; its RepeatCount belongs to the step and is separate
        /// from the SequenceRepeatCount of the MeasurementSequenceSettings that holds the step
        /// list.
        /// </summary>
        public bool IsEnabled { get; set; } = true;
        public string Name { get; set; } = "";
        public int RepeatCount { get; set; } = 1;
        public double RepeatDelaySec { get; set; } = 1.0;
        public string Target { get; set; } = "MPU";
        public int BufferIndex { get; set; }
        public double DurationSec { get; set; } = 5.0;
        public string ActionType { get; set; } = "RunBuffer";
        public string Label { get; set; } = "";
        public bool UseLabel { get; set; }
    }

    [Serializable]
    public class MeasurementSequenceSettings {
        public int SequenceRepeatCount { get; set; } = 1;
        public List<MeasurementStepConfig> Steps { get; set; } = new List<MeasurementStepConfig>();
    }

    [Serializable]
    public class RtTriggerSettings {
        /// <summary>
        /// Mode defaults to "Internal"; the Ext-prefixed fields hold the external condition: a
        /// variable, its value type, a comparison, an optional array index, a compare value and a
        /// poll interval.
        /// </summary>
        public bool Enabled { get; set; }
        public string Mode { get; set; } = "Internal";
        public int Channel { get; set; } = 1;
        public string Slope { get; set; } = "Rising";
        public double Level { get; set; }
        public bool PretriggerEnabled { get; set; }
        public double PretriggerMs { get; set; }
        public bool PretriggerRequireFull { get; set; }
        public string ExtVariable { get; set; } = "";     // External 모드: 변수명
        public string ExtValueType { get; set; } = "Real";
        public string ExtCompare { get; set; } = "GreaterOrEqual";
        public bool ExtUseIndex { get; set; }         // 배열 인덱스 조건 사용 여부
        public int ExtIndex { get; set; }
        public double ExtValue { get; set; }          // 비교값
        public int ExtPollMs { get; set; } = 20;
    }

    [Serializable]
    public class RtSpScopeSettings {
        /// <summary>
        /// At the defaults, 2000 samples spaced 0.05 ms apart cover 2000 × 0.05 = 100 ms of signal.
        /// </summary>
        public double SpPeriodMs { get; set; } = 0.05;
        public int SpSampleCount { get; set; } = 2000;
        public string SpXAxisMode { get; set; } = "Time";
        public bool SpPreviewVisible { get; set; } = true;
        public List<RtSpScopeSignalConfig> SpSignals { get; set; } = new List<RtSpScopeSignalConfig>();
        public bool SpPreviewAutoY { get; set; }
        public bool SpContinuousRun { get; set; } = false;
        public double SpContinueDelaySec { get; set; } = 0.0;
        public bool SpContinuousSaveEveryRun { get; set; } = false;
        /// <summary>
        /// The SP trigger fields mirror the external-trigger fields of RtTriggerSettings under an
        /// Sp prefix, with a 10 ms default poll instead of 20 ms.
        /// </summary>
        public bool SpTriggerEnabled { get; set; } = false;
        public string SpTriggerVariable { get; set; } = "";
        public string SpTriggerValueType { get; set; } = "Real";
        public string SpTriggerCompare { get; set; } = "GreaterOrEqual";
        public int SpTriggerPollMs { get; set; } = 10;
        public bool SpTriggerUseIndex { get; set; } = false;
        public int SpTriggerIndex { get; set; } = 0;
        public double SpTriggerValue { get; set; } = 0.0;
        public int SpVariableDecimalPlaces { get; set; } = 4;
        public string SpChartTitle { get; set; } = "SP Chart";
        public int SpCursorLineWidth { get; set; } = 2;
        public string SpCursorLineStyle { get; set; } = "Dashed";
        public int SpCursorValueDecimalPlaces { get; set; } = 4;
        public int SpCursorTimeDecimalPlaces { get; set; } = 3;
        public bool SpCursorLabelBold { get; set; } = true;
    }

    [Serializable]
    public class RtScopeConnectionSettings {
        /// <summary>
        /// Identifies the endpoint; all the settings below are saved with it in the connection
        /// history.
        /// </summary>
        public string IpAddress { get; set; }
        public int Port { get; set; }

        public List<RtScopeSignalConfig> RtSignals { get; set; } = new List<RtScopeSignalConfig>();
        public List<ChartSettings> RtCharts { get; set; } = new List<ChartSettings>();
        public RtGeneralSettings RtGeneral { get; set; } = new RtGeneralSettings();
        public RtCursorSettings RtCursor { get; set; } = new RtCursorSettings();
        public RtTriggerSettings RtTrigger { get; set; } = new RtTriggerSettings();
        public RtSpScopeSettings SpScope { get; set; } = new RtSpScopeSettings();
        public MeasurementSequenceSettings MeasurementSequence { get; set; } = new MeasurementSequenceSettings();

        /// <summary>
        /// Declaring the (ip, port) constructor removes the implicit parameterless one, so this
        /// empty constructor keeps the type creatable without arguments.
        /// </summary>
        public RtScopeConnectionSettings() { }
        public RtScopeConnectionSettings(string ip, int port) {
            IpAddress = ip;
            Port = port;
        }
    }
}
