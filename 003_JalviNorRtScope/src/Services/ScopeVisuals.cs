/*
 * Shared visual helpers for the RT-Scope charts. They turn hex colour strings into WPF and
 * ScottPlot colours, falling back or leaving the colour unchanged when parsing fails. They also
 * reset an unused right Y axis, map cursor line styles onto ScottPlot line patterns, and apply a
 * dark or light theme to a plot and to individual axes. They keep no state.
 */
using System;
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.WPF;
using JalviNor.RtScope.ViewModels;
using SysColor = System.Drawing.Color;

namespace JalviNor.RtScope.Services
{
    /// <summary>
    /// RT-Scope 차트의 공용 비주얼 유틸: WPF 색 변환 / Axis 톤 / 차트 테마 / 오버레이 공용.
    /// </summary>
    internal static class ScopeVisuals
    {
        /// <summary>색상 변환 실패 시 시그널 Fallback</summary>
        public static readonly System.Windows.Media.Color SignalFallback = System.Windows.Media.Colors.White;
        /// <summary>색상 변환 실패 시 범례 사각형 Fallback</summary>
        public static readonly System.Windows.Media.Color SwatchFallback = System.Windows.Media.Colors.DodgerBlue;
        /// <summary>흐리게 표시할 파형 색</summary>
        public static readonly Color DimmedSignal = Color.FromHex("#999999");
        /// <summary>흐리게 표시할 파형의 선 굵기</summary>
        public const float DimmedLineWidth = 1.0f;

        public static System.Windows.Media.Color ToMediaColor(string colorHex, System.Windows.Media.Color fallback)
        {
            // Any parse failure, such as a null or badly formed string, returns the given fallback
            // instead of throwing.
            try { return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(colorHex); }
            catch { return fallback; }
        }

        public static System.Windows.Media.SolidColorBrush ToBrush(string colorHex, System.Windows.Media.Color fallback)
        {
            return new System.Windows.Media.SolidColorBrush(ToMediaColor(colorHex, fallback));
        }

        public static ScottPlot.Color ToScottColor(System.Windows.Media.Color c)
        {
            // Copies the alpha, red, green and blue values through System.Drawing.Color, so
            // transparency is kept.
            return ScottPlot.Color.FromColor(SysColor.FromArgb(c.A, c.R, c.G, c.B));
        }

        public static void ApplySignalColor(Signal sig, string colorHex)
        {
            // On a bad colour string the signal keeps its current colour.
            try { sig.Color = ToScottColor((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(colorHex)); }
            catch { }
        }

        /// <summary>해당 Plot에 우측 Y축을 쓰는 plottable이 없으면 우측 Y 범위를 초기화한다.</summary>
        public static void ClearUnusedRightAxis(Plot plot)
        {
            if (plot == null) return;
            IYAxis r = plot.Axes.Right;
            foreach (var p in plot.GetPlottables())
            {
                // Returns at the first plottable bound to the right axis; the range is reset only
                // when none is found.
                if (ReferenceEquals(p.Axes.YAxis, r)) return;
            }
            r.Range.Reset();
        }

        public static LinePattern ToLinePattern(CursorLineStyle style)
        {
            switch (style)
            {
                case CursorLineStyle.Dashed:        return LinePattern.Dashed;
                case CursorLineStyle.DenselyDashed: return LinePattern.DenselyDashed;
                case CursorLineStyle.Dotted:        return LinePattern.Dotted;
                // Solid and any unknown value both map to Solid.
                default:                            return LinePattern.Solid;
            }
        }

        public static LinePattern ToLinePattern(string style)
        {
            // Parsing is left to RtScopeGlobalSettings, and its result goes through the same
            // mapping as the enum overload.
            return ToLinePattern(RtScopeGlobalSettings.ParseCursorLineStyle(style));
        }

        // ==================== 테마 ====================

        public static void ApplyThemeToPlot(WpfPlot plot, string themeName)
        {
            // The comparison is exact and case-sensitive; any other name, including null, gets the
            // light theme.
            if (themeName == "Dark")
            {
                plot.Plot.FigureBackground.Color = Color.FromHex("#181818");
                plot.Plot.DataBackground.Color = Color.FromHex("#1f1f1f");
                plot.Plot.Axes.Color(Color.FromHex("#d7d7d7"));
                plot.Plot.Grid.MajorLineColor = Color.FromHex("#404040");
                plot.Plot.Legend.BackgroundColor = Color.FromHex("#404040");
                plot.Plot.Legend.FontColor = Color.FromHex("#d7d7d7");
                plot.Plot.Legend.OutlineColor = Color.FromHex("#d7d7d7");
            }
            else
            {
                plot.Plot.FigureBackground.Color = Colors.White;
                plot.Plot.DataBackground.Color = Colors.White;
                plot.Plot.Axes.Color(Colors.Black);
                plot.Plot.Grid.MajorLineColor = Colors.Black.WithAlpha(0.2);
                plot.Plot.Legend.BackgroundColor = Colors.White;
                plot.Plot.Legend.FontColor = Colors.Black;
                plot.Plot.Legend.OutlineColor = Colors.Black;
            }
            // Redraws at once, unlike ApplyAxisThemeColor, which leaves the refresh to the caller.
            plot.Refresh();
        }

        /// <summary>눈금 라벨 + 눈금 색상을 테마에 맞춘다. (Refresh는 호출부에서 수행)</summary>
        public static void ApplyAxisThemeColor(IYAxis axis, string themeName)
        {
            // Uses pure white for the dark theme rather than the light grey that ApplyThemeToPlot
            // gives the axes.
            Color c = themeName == "Dark" ? Colors.White : Colors.Black;
            axis.TickLabelStyle.ForeColor = c;
            axis.MajorTickStyle.Color = c;
            axis.MinorTickStyle.Color = c;
        }
    }
}
