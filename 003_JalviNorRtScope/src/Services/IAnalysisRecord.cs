using System.Collections.Generic;

namespace JalviNor.RtScope.Services;

using Category    = System.ComponentModel.CategoryAttribute;
using Description = System.ComponentModel.DescriptionAttribute;
using DisplayName = System.ComponentModel.DisplayNameAttribute;

/// <summary>
/// A capture record from either scope as Analysis sees it; signal data is meant to be read only
/// after EnsureLoaded has filled it.
/// </summary>
public interface IAnalysisRecord
{
    AnalysisRecordSource Source { get; }
    /// <summary>
    /// Nullable, so a record may exist without a database id.
    /// </summary>
    long? DbId { get; }
    string DisplayName { get; }
    string GroupKey { get; }
    double PeriodMs { get; }
    int TotalSamples { get; }
    /// <summary>
    /// 수집을 마치고 데이터가 EnsureLoaded로 채워지기를 기다리는 상태.
    /// </summary>
    bool IsDataPending { get; }

    /// <summary>데이터를 채운다. 이미 로드됐으면 아무 일도 하지 않는다.</summary>
    void EnsureLoaded();

    IReadOnlyList<string> SignalNames { get; }
    double[] GetSignalData(string signalName);
    /// <summary>시그널의 raw → 물리 변환(scale/offset).</summary>
    bool TryGetSignalTransform(string signalName, out double scale, out double offset);
    IReadOnlyList<AnalysisSignalBundle> SignalBundles { get; }
}
