/*
 * Builds the text of ACSPL+ controller programs that declare, fill and switch on
 * error-compensation maps for 1D, 2D and 2.5D axis setups. Each setup has separate builders for
 * global array declarations, local program code, the ERRORUNMAP/ERRORMAP/ERRORMAPON command block,
 * the list of array names, and the array-fill statements. The chosen ErrorMapMode decides which
 * arrays and variables appear: Custom adds position arrays, Interval and Alignment add base/step
 * values, and Alignment adds reference axes or, in the command builders, skips the arrays. All
 * numbers are written with six decimals in the invariant culture. The private array helpers split
 * long assignment runs into lines of at most ValuesPerLine statements.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using JalviNor.ErrorMap.Models;

namespace JalviNor.ErrorMap.Services
{
    /// <summary>
    /// ErrorMap 관련 ACSPL+ 코드 생성기
    /// Studio Structure/C-Style Book 기반
    /// </summary>
    public static class AcsplCodeGenerator
    {
        /// <summary>
        /// Most array assignments written on one output line; for example, 12 values become lines
        /// of 5, 5 and 2.
        /// </summary>
        private const int ValuesPerLine = 5;

        /// <summary>
        /// Axis and zone are joined into a name suffix; axis 2, zone 0 gives "_a2z0".
        /// </summary>
        public static string MakeSuffix1D(int axis, int zone)
            => $"_a{axis}z{zone}";

        /// <summary>
        /// Both axis numbers are written back to back with no separator; X axis 2, Y axis 1, zone 0
        /// gives "_a21z0".
        /// </summary>
        public static string MakeSuffix2D(int xAxis, int yAxis, int zone)
            => $"_a{xAxis}{yAxis}z{zone}";

        #region 1D 코드 생성

        /// <summary>
        /// Declares the global arrays that Generate1D_ProgramBuffer fills, using the same
        /// Corr_Ax{axis}_Z{zone} and Cmd_Ax{axis}_Z{zone} names so both outputs point at the same
        /// storage. Custom mode also declares the command-position array, with the same length as
        /// the correction array.
        /// </summary>
        public static string Generate1D_DBuffer(
            int axis, int zone,
            ErrorMapMode mode, int pointCount)
        {
            var sb = new StringBuilder();
            string varName = $"Corr_Ax{axis}_Z{zone}";

            if (mode == ErrorMapMode.Custom)
            {
                sb.AppendLine($"global real static Cmd_Ax{axis}_Z{zone}({pointCount})");
            }

            sb.AppendLine($"global real static {varName}({pointCount})");

            // TrimEnd drops the newline left by the last AppendLine, so callers can join blocks
            // without blank lines piling up.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Writes a self-contained program section in a fixed order: local declarations, value
        /// assignments, array fills, one ERRORMAP command for the mode, then ERRORMAPON. Each
        /// variable is declared before it is assigned, and each array is filled before the map
        /// command reads it.
        /// </summary>
        public static string Generate1D_ProgramBuffer(
            int axis, int zone,
            ErrorMapMode mode,
            double baseVal, double step,
            int pointCount,
            double[] corrections,
            double[] positions,
            int refAxis,
            bool usePSwitch,
            string varSuffix = "")
        {
            var sb = new StringBuilder();
            string corrVarName = $"Corr_Ax{axis}_Z{zone}";
            string cmdVarName = $"Cmd_Ax{axis}_Z{zone}";
            // The optional "/p" switch goes right after the command name in Interval and Custom
            // modes; Alignment builds its own "/a" or "/ap" switch below.
            string switchP = usePSwitch ? "/p" : "";

            // 변수명에 사용할 접미사 (예: _a2z0 또는 _a21z0)
            string suffix = string.IsNullOrEmpty(varSuffix)
                ? $"{axis}"
                : varSuffix.TrimStart('_');

            // The suffix keeps locals from separate sections apart. With varSuffix "_a2z0" the
            // leading underscore is removed, giving "axis_a2z0". With an empty varSuffix the bare
            // axis number is used, giving "axis_2".
            sb.AppendLine($"local int axis_{suffix}, zone_{suffix}");

            // Custom mode places points through the position array, so no base or step locals are
            // declared or assigned.
            if (mode != ErrorMapMode.Custom)
                sb.AppendLine($"local real base_{suffix}, step_{suffix}");

            // Only Alignment passes a reference axis to ERRORMAP1D/a, so only that mode needs the
            // ref local.
            if (mode == ErrorMapMode.Alignment)
                sb.AppendLine($"local int ref_{suffix}");

            sb.AppendLine();
            sb.AppendLine($"axis_{suffix} = {axis}");
            sb.AppendLine($"zone_{suffix} = {zone}");

            if (mode != ErrorMapMode.Custom)
            {
                // F6 with the invariant culture always prints a period and six decimals; for
                // example, 12.5 becomes "12.500000" whatever the machine's regional settings are.
                sb.AppendLine(CultureInfo.InvariantCulture, $"base_{suffix} = {baseVal:F6}");
                sb.AppendLine(CultureInfo.InvariantCulture, $"step_{suffix} = {step:F6}");
            }

            if (mode == ErrorMapMode.Alignment)
                sb.AppendLine($"ref_{suffix} = {refAxis}");

            sb.AppendLine();

            // 데이터 배열 (Custom일 때 Position 먼저)
            if (mode == ErrorMapMode.Custom && positions != null)
            {
                // Positions are written before corrections so the command array is filled ahead of
                // the correction data. A null array is skipped completely, while an empty array
                // adds only the blank separator line.
                sb.Append(GenerateArray1D(cmdVarName, positions));
                sb.AppendLine();
            }

            if (corrections != null)
            {
                sb.Append(GenerateArray1D(corrVarName, corrections));
                sb.AppendLine();
            }

            // ERRORMAP 명령
            switch (mode)
            {
                // Interval passes base and step. Custom passes the position and correction arrays.
                // Alignment adds "/a", or "/ap" when usePSwitch is set, and puts the reference
                // axis last.
                case ErrorMapMode.Interval:
                    sb.AppendLine($"ERRORMAP1D{switchP} axis_{suffix}, zone_{suffix}, base_{suffix}, step_{suffix}, {corrVarName}");
                    break;
                case ErrorMapMode.Custom:
                    sb.AppendLine($"ERRORMAPN1D{switchP} axis_{suffix}, zone_{suffix}, {cmdVarName}, {corrVarName}");
                    break;
                case ErrorMapMode.Alignment:
                    sb.AppendLine($"ERRORMAP1D/{(usePSwitch ? "ap" : "a")} axis_{suffix}, zone_{suffix}, base_{suffix}, step_{suffix}, {corrVarName}, ref_{suffix}");
                    break;
            }

            // Switching the map on comes after it has been defined above.
            sb.AppendLine($"ERRORMAPON axis_{suffix}, zone_{suffix}");

            return sb.ToString().TrimEnd();
        }

        #endregion

        #region 2D 코드 생성

        /// <summary>
        /// Declares 2D correction grids as (yCount)(xCount), so the first index is the Y row and
        /// the second is the X column, which matches how GenerateArray2D walks rows. When neither
        /// applyX nor applyY is set, the result is an empty string.
        /// </summary>
        public static string Generate2D_DBuffer(
            int xAxis, int yAxis, int zone,
            bool applyX, bool applyY,
            int xCount, int yCount)
        {
            var sb = new StringBuilder();
            string baseVar = $"Ax{xAxis}{yAxis}_Z{zone}";

            if (applyX)
                sb.AppendLine($"global real static XCorr_{baseVar}({yCount})({xCount})");

            if (applyY)
                sb.AppendLine($"global real static YCorr_{baseVar}({yCount})({xCount})");

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Same as Generate2D_DBuffer, but the X and Y position arrays are always declared first,
        /// sized xCount and yCount; these are the arrays the ERRORMAPN2D form reads.
        /// </summary>
        public static string Generate2D_DBuffer_MAPN(
            int xAxis, int yAxis, int zone,
            bool applyX, bool applyY,
            int xCount, int yCount)
        {
            var sb = new StringBuilder();
            string baseVar = $"Ax{xAxis}{yAxis}_Z{zone}";

            sb.AppendLine($"global real static XPos_{baseVar}({xCount})");
            sb.AppendLine($"global real static YPos_{baseVar}({yCount})");

            if (applyX)
                sb.AppendLine($"global real static XCorr_{baseVar}({yCount})({xCount})");

            if (applyY)
                sb.AppendLine($"global real static YCorr_{baseVar}({yCount})({xCount})");

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Builds a full 2D program section: locals, assignments, Custom position arrays, annotated
        /// correction grids, one ERRORMAP line for each enabled axis, then ERRORMAPON for each
        /// enabled axis. Array names come from the axis pair and zone, while local names come from
        /// the suffix, so the arrays line up with the Generate2D_DBuffer declarations.
        /// </summary>
        public static string Generate2D_ProgramBuffer(
            int xAxis, int yAxis, int zone,
            bool applyX, bool applyY,
            double xBase, double xStep, int xCount,
            double yBase, double yStep, int yCount,
            double[] xPositions, double[] yPositions,
            double[,] xCorrMap, double[,] yCorrMap,
            ErrorMapMode mode,
            int ref0Axis = -1, int ref1Axis = -1,
            string varSuffix = "")
        {
            var sb = new StringBuilder();
            string baseVar = $"Ax{xAxis}{yAxis}_Z{zone}";

            // 변수명에 사용할 접미사 (예: _a21z0 → "21", _a2z0 → "2")
            string suffix = string.IsNullOrEmpty(varSuffix)
                ? $"{xAxis}{yAxis}"
                : varSuffix.TrimStart('_');

            // With an empty varSuffix the two axis numbers are joined; X axis 2 and Y axis 1 give
            // locals such as "X_axis_21".
            sb.AppendLine($"local int X_axis_{suffix}, Y_axis_{suffix}, Zone_{suffix}");

            if (mode != ErrorMapMode.Custom)
                sb.AppendLine($"local real X_base_{suffix}, X_step_{suffix}, Y_base_{suffix}, Y_step_{suffix}");

            if (mode == ErrorMapMode.Alignment)
                sb.AppendLine($"local int ref0_{suffix}, ref1_{suffix}");

            sb.AppendLine();
            sb.AppendLine($"X_axis_{suffix} = {xAxis}");
            sb.AppendLine($"Y_axis_{suffix} = {yAxis}");
            // The extra spaces only line this assignment up with the X_axis and Y_axis lines above
            // it.
            sb.AppendLine($"Zone_{suffix}   = {zone}");

            if (mode != ErrorMapMode.Custom)
            {
                sb.AppendLine(CultureInfo.InvariantCulture, $"X_base_{suffix} = {xBase:F6}");
                sb.AppendLine(CultureInfo.InvariantCulture, $"X_step_{suffix} = {xStep:F6}");
                sb.AppendLine(CultureInfo.InvariantCulture, $"Y_base_{suffix} = {yBase:F6}");
                sb.AppendLine(CultureInfo.InvariantCulture, $"Y_step_{suffix} = {yStep:F6}");
            }

            if (mode == ErrorMapMode.Alignment)
            {
                sb.AppendLine($"ref0_{suffix} = {ref0Axis}");
                sb.AppendLine($"ref1_{suffix} = {ref1Axis}");
            }

            sb.AppendLine();

            // Position 배열 (Custom)
            if (mode == ErrorMapMode.Custom)
            {
                // Position arrays are written only in Custom mode, since only ERRORMAPN2D reads
                // them; each one is checked for null on its own.
                if (xPositions != null)
                {
                    sb.Append(GenerateArray1D($"XPos_{baseVar}", xPositions));
                    sb.AppendLine();
                }
                if (yPositions != null)
                {
                    sb.Append(GenerateArray1D($"YPos_{baseVar}", yPositions));
                    sb.AppendLine();
                }
            }

            // 2D 보정 배열
            if (applyX && xCorrMap != null)
            {
                sb.AppendLine("! X 보정값 배열");
                // yPositions, yBase and yStep are passed only to label each row with its Y
                // coordinate. In Interval mode yPositions may be null, and then the label is
                // computed from base and step.
                sb.Append(GenerateArray2D($"XCorr_{baseVar}", xCorrMap, yPositions, yBase, yStep));
                sb.AppendLine();
            }

            if (applyY && yCorrMap != null)
            {
                sb.AppendLine("! Y 보정값 배열");
                sb.Append(GenerateArray2D($"YCorr_{baseVar}", yCorrMap, yPositions, yBase, yStep));
                sb.AppendLine();
            }

            string xCorrVarName = $"XCorr_{baseVar}";
            string yCorrVarName = $"YCorr_{baseVar}";

            // Switch "/0" writes the correction into the first axis of the pair and "/1" into the
            // second. Whether each command appears depends only on applyX or applyY and the mode.
            if (applyX)
            {
                switch (mode)
                {
                    case ErrorMapMode.Interval:
                        sb.AppendLine($"ERRORMAP2D/0 (X_axis_{suffix}, Y_axis_{suffix}), Zone_{suffix}, X_base_{suffix}, X_step_{suffix}, Y_base_{suffix}, Y_step_{suffix}, {xCorrVarName}");
                        break;
                    case ErrorMapMode.Custom:
                        sb.AppendLine($"ERRORMAPN2D/0 (X_axis_{suffix}, Y_axis_{suffix}), Zone_{suffix}, XPos_{baseVar}, YPos_{baseVar}, {xCorrVarName}");
                        break;
                    case ErrorMapMode.Alignment:
                        sb.AppendLine($"ERRORMAP2D/a0 (X_axis_{suffix}, Y_axis_{suffix}), Zone_{suffix}, X_base_{suffix}, X_step_{suffix}, Y_base_{suffix}, Y_step_{suffix}, {xCorrVarName}, ref0_{suffix}, ref1_{suffix}");
                        break;
                }
            }

            if (applyY)
            {
                switch (mode)
                {
                    case ErrorMapMode.Interval:
                        sb.AppendLine($"ERRORMAP2D/1 (X_axis_{suffix}, Y_axis_{suffix}), Zone_{suffix}, X_base_{suffix}, X_step_{suffix}, Y_base_{suffix}, Y_step_{suffix}, {yCorrVarName}");
                        break;
                    case ErrorMapMode.Custom:
                        sb.AppendLine($"ERRORMAPN2D/1 (X_axis_{suffix}, Y_axis_{suffix}), Zone_{suffix}, XPos_{baseVar}, YPos_{baseVar}, {yCorrVarName}");
                        break;
                    case ErrorMapMode.Alignment:
                        sb.AppendLine($"ERRORMAP2D/a1 (X_axis_{suffix}, Y_axis_{suffix}), Zone_{suffix}, X_base_{suffix}, X_step_{suffix}, Y_base_{suffix}, Y_step_{suffix}, {yCorrVarName}, ref0_{suffix}, ref1_{suffix}");
                        break;
                }
            }

            sb.AppendLine();
            // Each axis that received a map command is enabled on its own.
            if (applyX) sb.AppendLine($"ERRORMAPON X_axis_{suffix}, Zone_{suffix}");
            if (applyY) sb.AppendLine($"ERRORMAPON Y_axis_{suffix}, Zone_{suffix}");

            return sb.ToString().TrimEnd();
        }

        #endregion

        #region 에러맵 활성화/비활성화 명령어 생성

        /// <summary>
        /// 1D 에러맵 활성화 명령어 생성
        /// </summary>
        public static string Generate1D_ErrorMapCmds(
            int axis, int zone,
            ErrorMapMode mode,
            double baseVal, double step,
            string corrVarName,
            string posVarName,
            int refAxis,
            bool usePSwitch,
            bool useASwitch,
            double scalingFactor,
            double scalingOffset)
        {
            // Builds the command block that replaces a 1D map: ERRORUNMAP first, so any earlier
            // map on the axis and zone is cleared, then one map command, then ERRORMAPON. Unlike
            // Generate1D_ProgramBuffer, this block writes numbers and array names as literals
            // instead of local variables.
            var sb = new StringBuilder();

            // 기존 에러맵 비활성화
            sb.AppendLine($"ERRORUNMAP {axis}, {zone}");

            string pSwitch = usePSwitch ? "/p" : "";

            switch (mode)
            {
                case ErrorMapMode.Interval:
                    // useASwitch picks the "/a" form, which adds refAxis as the last argument, in
                    // both Interval and Custom modes; usePSwitch turns "/a" into "/ap".
                    if (useASwitch)
                    {
                        // For example, axis 0, zone 1, base 0 and step 10 with useASwitch set and
                        // usePSwitch clear gives "ERRORMAP1D/a 0, 1, 0.000000, 10.000000, <array>,
                        // <refAxis>".
                        sb.AppendLine(CultureInfo.InvariantCulture, $"ERRORMAP1D/{(usePSwitch ? "ap" : "a")} {axis}, {zone}, " +
                                     $"{baseVal:F6}, {step:F6}, {corrVarName}, {refAxis}");
                    }
                    else
                    {
                        sb.AppendLine(CultureInfo.InvariantCulture, $"ERRORMAP1D{pSwitch} {axis}, {zone}, " +
                                     $"{baseVal:F6}, {step:F6}, {corrVarName}");
                    }
                    break;

                case ErrorMapMode.Custom:
                    if (useASwitch)
                    {
                        // Custom mode passes only names and integers, so no culture-specific
                        // formatting is needed here.
                        sb.AppendLine($"ERRORMAPN1D/{(usePSwitch ? "ap" : "a")} {axis}, {zone}, " +
                                     $"{posVarName}, {corrVarName}, {refAxis}");
                    }
                    else
                    {
                        sb.AppendLine($"ERRORMAPN1D{pSwitch} {axis}, {zone}, " +
                                     $"{posVarName}, {corrVarName}");
                    }
                    break;

                case ErrorMapMode.Alignment:
                    // Alignment uses ERRORMAPA1D with the scaling factor and offset only; no
                    // arrays or reference axis are passed, and useASwitch has no effect.
                    sb.AppendLine(CultureInfo.InvariantCulture, $"ERRORMAPA1D{pSwitch} {axis}, {zone}, " +
                                 $"{scalingFactor:F6}, {scalingOffset:F6}");
                    break;
            }

            // Append rather than AppendLine leaves no trailing newline, which is why the result is
            // returned without TrimEnd.
            sb.Append($"ERRORMAPON {axis}, {zone}");

            return sb.ToString();
        }

        /// <summary>
        /// 2D 에러맵 활성화 명령어 생성
        /// </summary>
        /// <param name="xAxis">X축 번호</param>
        /// <param name="yAxis">Y축 번호</param>
        /// <param name="zone">구역 번호</param>
        /// <param name="mode">에러맵 모드</param>
        /// <param name="applyX">X축 보정 명령 생성 여부</param>
        /// <param name="applyY">Y축 보정 명령 생성 여부</param>
        /// <param name="xBase">X축 기준 원점</param>
        /// <param name="xStep">X축 간격</param>
        /// <param name="yBase">Y축 기준 원점</param>
        /// <param name="yStep">Y축 간격</param>
        /// <param name="corrVarNameX">X축 보정 배열명</param>
        /// <param name="corrVarNameY">Y축 보정 배열명</param>
        /// <param name="posVarNameX">X축 위치 배열명 (Custom)</param>
        /// <param name="posVarNameY">Y축 위치 배열명 (Custom)</param>
        /// <param name="angleRad">Y축 정렬 각도 (Alignment)</param>
        /// <remarks>
        /// Studio Structure.txt 문서 기준 2D 에러맵 명령어 형식:
        ///
        /// ERRORUNMAP Axis0, Zone              ; 축0 비활성화
        /// ERRORUNMAP Axis1, Zone              ; 축1 비활성화
        /// ERRORMAP2D/0 (Axis0,Axis1), Zone, ...     ; Axis0에 보정 적용
        /// ERRORMAP2D/1 (Axis0,Axis1), Zone, ...     ; Axis1에 보정 적용
        /// ERRORMAPON Axis0, Zone              ; 축0 활성화
        /// ERRORMAPON Axis1, Zone              ; 축1 활성화
        /// </remarks>
        public static string Generate2D_ErrorMapCmds(
            int xAxis, int yAxis, int zone,
            ErrorMapMode mode,
            bool applyX, bool applyY,
            double xBase, double xStep,
            double yBase, double yStep,
            string corrVarNameX,
            string corrVarNameY,
            string posVarNameX,
            string posVarNameY,
            double angleRad)
        {
            // Builds the 2D replacement block: both axes are unmapped, the map commands for the
            // mode are written, and both axes are enabled again. When the two axis numbers are
            // equal, each axis command is written only once.
            var sb = new StringBuilder();

            // 기존 에러맵 비활성화
            sb.AppendLine($"ERRORUNMAP {xAxis}, {zone}");
            // This guard stops a second unmap of the same axis when X and Y share a number.
            if (xAxis != yAxis)
                sb.AppendLine($"ERRORUNMAP {yAxis}, {zone}");

            switch (mode)
            {
                case ErrorMapMode.Interval:
                    if (applyX)
                        sb.AppendLine(CultureInfo.InvariantCulture, $"ERRORMAP2D/0 ({xAxis},{yAxis}), {zone}, " +
                                     $"{xBase:F6}, {xStep:F6}, {yBase:F6}, {yStep:F6}, {corrVarNameX}");
                    if (applyY)
                        sb.AppendLine(CultureInfo.InvariantCulture, $"ERRORMAP2D/1 ({xAxis},{yAxis}), {zone}, " +
                                     $"{xBase:F6}, {xStep:F6}, {yBase:F6}, {yStep:F6}, {corrVarNameY}");
                    break;
                case ErrorMapMode.Custom:
                    if (applyX)
                        sb.AppendLine($"ERRORMAPN2D/0 ({xAxis},{yAxis}), {zone}, " +
                                     $"{posVarNameX}, {posVarNameY}, {corrVarNameX}");
                    if (applyY)
                        sb.AppendLine($"ERRORMAPN2D/1 ({xAxis},{yAxis}), {zone}, " +
                                     $"{posVarNameX}, {posVarNameY}, {corrVarNameY}");
                    break;
                case ErrorMapMode.Alignment:
                    // Alignment writes both the "/0" and "/1" ERRORMAPA2D lines with the same
                    // angle, whatever applyX and applyY say.
                    sb.AppendLine(CultureInfo.InvariantCulture, $"ERRORMAPA2D/0 ({xAxis},{yAxis}), {zone}, {angleRad:F6}");
                    sb.AppendLine(CultureInfo.InvariantCulture, $"ERRORMAPA2D/1 ({xAxis},{yAxis}), {zone}, {angleRad:F6}");
                    break;
            }

            // 활성화
            sb.AppendLine($"ERRORMAPON {xAxis}, {zone}");
            // With two distinct axes, the last line is appended without a newline. With one shared
            // axis, the newline after the single ERRORMAPON is cut instead, so both paths end
            // without a trailing line break.
            if (xAxis != yAxis)
                sb.Append($"ERRORMAPON {yAxis}, {zone}");
            else
                sb.Length -= Environment.NewLine.Length;  // 마지막 줄바꿈 제거

            return sb.ToString();
        }

        /// <summary>
        /// 1D 보정 데이터 버퍼 선언 생성 (주석 처리 - 기본)
        /// </summary>
        public static string Generate1D_DBufferDeclComment(
            int axis, int zone,
            ErrorMapMode mode,
            int pointCount,
            string corrVarName,
            string posVarName)
        {
            // Alignment는 DBuffer가 필요 없음
            if (mode == ErrorMapMode.Alignment) return string.Empty;

            // Each declaration starts with "!", so it appears in the program as an inactive line
            // the user can copy, not as a live declaration. In Custom mode the position array
            // comes before the correction array.
            var sb = new StringBuilder();

            if (mode == ErrorMapMode.Custom)
            {
                sb.AppendLine($"! global real static {posVarName}({pointCount})");
            }

            // The correction declaration is always last and is written without a newline, so the
            // block ends cleanly.
            sb.Append($"! global real static {corrVarName}({pointCount})");

            return sb.ToString();
        }

        /// <summary>
        /// 2D 보정 데이터 버퍼 선언 생성 (주석 처리 - 기본)
        /// </summary>
        public static string Generate2D_DBufferDeclComment(
            int xAxis, int yAxis, int zone,
            ErrorMapMode mode,
            bool applyX, bool applyY,
            int xCount, int yCount,
            string corrVarNameX,
            string corrVarNameY,
            string posVarNameX,
            string posVarNameY)
        {
            // Alignment는 DBuffer가 필요 없음
            if (mode == ErrorMapMode.Alignment) return string.Empty;

            // Alignment has already returned empty above. Custom adds both position declarations
            // before the correction grids, which are sized (yCount)(xCount).
            var sb = new StringBuilder();

            if (mode == ErrorMapMode.Custom)
            {
                sb.AppendLine($"! global real static {posVarNameX}({xCount})");
                sb.AppendLine($"! global real static {posVarNameY}({yCount})");
            }

            if (applyX)
                sb.AppendLine($"! global real static {corrVarNameX}({yCount})({xCount})");

            // When Y is skipped, the newline after the last line written is cut so that the block
            // still ends without a line break. For example, applyX alone leaves just the X line.
            // The length check stops the trim when nothing was written, such as in Interval mode
            // with neither axis applied.
            if (applyY)
                sb.Append($"! global real static {corrVarNameY}({yCount})({xCount})");
            else if (sb.Length > 0)
                sb.Length -= Environment.NewLine.Length;

            return sb.ToString();
        }

        /// <summary>
        /// 1D 보정 데이터 버퍼 변수명 목록 반환 (복사용)
        /// </summary>
        public static IEnumerable<string> GetDBufferVarNames1D(
            ErrorMapMode mode, string corrVarName, string posVarName)
        {
            // An iterator, so nothing runs until the caller enumerates it. The names come out in
            // the same order as the declarations from Generate1D_DBufferDeclComment, and Alignment
            // yields none.
            if (mode == ErrorMapMode.Alignment) yield break;
            if (mode == ErrorMapMode.Custom) yield return posVarName;
            yield return corrVarName;
        }

        /// <summary>
        /// 2D 보정 데이터 버퍼 변수명 목록 반환 (복사용)
        /// </summary>
        public static IEnumerable<string> GetDBufferVarNames2D(
            ErrorMapMode mode, bool applyX, bool applyY,
            string corrVarNameX, string corrVarNameY,
            string posVarNameX, string posVarNameY)
        {
            // The order matches Generate2D_DBufferDeclComment: positions in Custom mode, then X,
            // then Y corrections for the axes that are applied.
            if (mode == ErrorMapMode.Alignment) yield break;

            if (mode == ErrorMapMode.Custom)
            {
                yield return posVarNameX;
                yield return posVarNameY;
            }
            if (applyX) yield return corrVarNameX;
            if (applyY) yield return corrVarNameY;
        }

        #endregion

        #region 2.5D 코드 생성

        /// <summary>
        /// The Z axis leads, then the X and Y axes with no separator; Z axis 3, axes 1 and 2, zone
        /// 0 give "_z3a12z0".
        /// </summary>
        public static string MakeSuffix25D(int zAxis, int xAxis, int yAxis, int zone)
            => $"_z{zAxis}a{xAxis}{yAxis}z{zone}";

        /// <summary>
        /// 2.5D 보정 데이터 버퍼 선언 (주석 처리 - 복사용)
        /// XCorr0: Z축 오차 기준 배열 (xCount × yCount)
        /// </summary>
        public static string Generate25D_DBufferDeclComment(
            int zAxis, int xAxis, int yAxis, int zone,
            ErrorMapMode mode,
            int xCount, int yCount,
            string corrVarNameZ,
            string posVarNameX, string posVarNameY)
        {
            // This builder does not check for Alignment. Any mode other than Custom writes only
            // the Z correction grid declaration, sized (yCount)(xCount) like the 2D grids.
            var sb = new StringBuilder();

            if (mode == ErrorMapMode.Custom)
            {
                sb.AppendLine($"! global real static {posVarNameX}({xCount})");
                sb.AppendLine($"! global real static {posVarNameY}({yCount})");
            }

            // XCorr0만 필요 (Z축 오차 기준)
            sb.Append($"! global real static {corrVarNameZ}({yCount})({xCount})");

            return sb.ToString();
        }

        /// <summary>
        /// 2.5D ERRORMAP 명령어 생성
        /// zAxis의 에러맵에 xAxis/yAxis 오차가 어떻게 투영되는지 정의
        /// applyZ는 항상 true (Z축 에러맵만 적용)
        /// </summary>
        public static string Generate25D_ErrorMapCmds(
            int zAxis, int xAxis, int yAxis, int zone,
            ErrorMapMode mode,
            double xBase, double xStep,
            double yBase, double yStep,
            string corrVarNameZ,
            string posVarNameX,
            string posVarNameY)
        {
            // Only zAxis is unmapped and enabled again; the maps on xAxis and yAxis are left as
            // they are.
            var sb = new StringBuilder();

            // zAxis만 에러맵 비활성화 (오차 신고축)
            sb.AppendLine($"ERRORUNMAP {zAxis}, {zone}");

            switch (mode)
            {
                case ErrorMapMode.Interval:
                    // The axis pair is written as (zAxis,xAxis), and X and Y are appended again at
                    // the end as the lookup axes. Interval mode passes base and step, while the
                    // Custom case below passes the position arrays instead.
                    sb.AppendLine(CultureInfo.InvariantCulture, $"ERRORMAP2D/a0 ({zAxis},{xAxis}), {zone}, " +
                                 $"{xBase:F6}, {xStep:F6}, {yBase:F6}, {yStep:F6}, {corrVarNameZ}, {xAxis}, {yAxis}");
                    break;

                case ErrorMapMode.Custom:
                    // Custom uses the ERRORMAPN2D form with position arrays instead of base and
                    // step, and ends with the same two lookup axes as the Interval form.
                    sb.AppendLine($"ERRORMAPN2D/a0 ({zAxis},{xAxis}), {zone}, {posVarNameX}, {posVarNameY}, {corrVarNameZ}, {xAxis}, {yAxis}");
                    break;

                // 2.5D에서는 Alignment 미지원
            }

            // Alignment matches no case above, so in that mode the block holds only the unmap and
            // enable lines.
            sb.Append($"ERRORMAPON {zAxis}, {zone}");

            return sb.ToString();
        }

        /// <summary>
        /// 2.5D 보정 데이터 버퍼 변수명 목록 반환 (복사용)
        /// </summary>
        public static IEnumerable<string> GetDBufferVarNames25D(
            ErrorMapMode mode,
            string corrVarNameZ,
            string posVarNameX, string posVarNameY)
        {
            // Custom yields the two position names first; every mode, Alignment included, ends
            // with the Z correction name.
            if (mode == ErrorMapMode.Custom)
            {
                yield return posVarNameX;
                yield return posVarNameY;
            }
            yield return corrVarNameZ;
        }

        #endregion

        #region 데이터 작성 코드 생성 (주석 처리용)

        /// <summary>
        /// 1D 보정값 배열 데이터 작성 코드 생성 (주석 처리)
        /// </summary>
        public static string Generate1D_DataWriteCode(
            ErrorMapMode mode,
            string corrVarName,
            string posVarName,
            double[] corrections,
            double[] positions)
        {
            // Alignment는 DBuffer 데이터 작성 필요 없음
            if (mode == ErrorMapMode.Alignment) return string.Empty;

            // Empty arrays are skipped here as well as null ones, so an empty position array
            // leaves no blank separator line.
            var sb = new StringBuilder();

            if (mode == ErrorMapMode.Custom && positions != null && positions.Length > 0)
            {
                sb.Append(GenerateArray1D(posVarName, positions));
                sb.AppendLine();
            }

            if (corrections != null && corrections.Length > 0)
            {
                sb.Append(GenerateArray1D(corrVarName, corrections));
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// 2D 보정값 배열 데이터 작성 코드 생성 (주석 처리)
        /// </summary>
        public static string Generate2D_DataWriteCode(
            ErrorMapMode mode,
            bool applyX, bool applyY,
            string corrVarNameX,
            string corrVarNameY,
            string posVarNameX,
            string posVarNameY,
            double[,] xCorrData,
            double[,] yCorrData,
            double[] xPositions,
            double[] yPositions)
        {
            // Alignment는 DBuffer 데이터 작성 필요 없음
            if (mode == ErrorMapMode.Alignment) return string.Empty;

            // In Custom mode each position array is written on its own when it is present and not
            // empty. The correction grids use plain assignments with no row labels.
            var sb = new StringBuilder();

            if (mode == ErrorMapMode.Custom)
            {
                if (xPositions != null && xPositions.Length > 0)
                {
                    sb.Append(GenerateArray1D(posVarNameX, xPositions));
                    sb.AppendLine();
                }
                if (yPositions != null && yPositions.Length > 0)
                {
                    sb.Append(GenerateArray1D(posVarNameY, yPositions));
                    sb.AppendLine();
                }
            }

            if (applyX && xCorrData != null)
            {
                sb.Append(GenerateArray2DAssign(corrVarNameX, xCorrData));
                // A blank separator line is added only when the Y grid will follow, so a single
                // grid has nothing trailing after it.
                if (applyY && yCorrData != null) sb.AppendLine();
            }

            if (applyY && yCorrData != null)
            {
                sb.Append(GenerateArray2DAssign(corrVarNameY, yCorrData));
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// 2.5D 보정값 배열 데이터 작성 코드 생성 (주석 처리)
        /// zCorrData: xCount × yCount (Z축 오차 기반 XCorr0)
        /// </summary>
        public static string Generate25D_DataWriteCode(
            ErrorMapMode mode,
            string corrVarNameZ,
            string posVarNameX, string posVarNameY,
            double[,] zCorrData,
            double[] xPositions, double[] yPositions)
        {
            // No Alignment check is made here; any mode other than Custom writes only the Z grid,
            // and null data gives an empty string.
            var sb = new StringBuilder();

            if (mode == ErrorMapMode.Custom)
            {
                if (xPositions != null && xPositions.Length > 0)
                {
                    sb.Append(GenerateArray1D(posVarNameX, xPositions));
                    sb.AppendLine();
                }
                if (yPositions != null && yPositions.Length > 0)
                {
                    sb.Append(GenerateArray1D(posVarNameY, yPositions));
                    sb.AppendLine();
                }
            }

            if (zCorrData != null)
            {
                sb.Append(GenerateArray2DAssign(corrVarNameZ, zCorrData));
            }

            return sb.ToString().TrimEnd();
        }

        #endregion

        #region 배열 생성 헬퍼

        /// <summary>
        /// Returns "" for null or empty input. Otherwise every line ends with a newline, including
        /// the last one, and callers either add their own blank line or trim the end.
        /// </summary>
        private static string GenerateArray1D(string name, double[] values)
        {
            if (values == null || values.Length == 0) return string.Empty;

            var sb = new StringBuilder();
            var line = new List<string>();

            for (int i = 0; i < values.Length; i++)
            {
                // string.Create with the invariant culture keeps the decimal point fixed; for
                // example, name "C" and value 0.0125 at index 0 give "C(0)=0.0125", written as
                // "C(0)=0.012500".
                line.Add(string.Create(CultureInfo.InvariantCulture, $"{name}({i})={values[i]:F6}"));
                // A line is flushed when it reaches ValuesPerLine or at the last element, so a
                // short final group is still written.
                if (line.Count == ValuesPerLine || i == values.Length - 1)
                {
                    sb.AppendLine(string.Join(";  ", line));
                    line.Clear();
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// 2D 배열 할당문 생성 (주석 없이 순수 할당문만)
        /// </summary>
        private static string GenerateArray2DAssign(string name, double[,] values)
        {
            if (values == null) return string.Empty;

            var sb = new StringBuilder();
            // Dimension 0 is walked as the row index and dimension 1 as the column index, giving
            // assignments in the form name(row)(col).
            int rows = values.GetLength(0);
            int cols = values.GetLength(1);

            // Each row starts its own run of lines and rows never share a line; with 7 columns,
            // every row takes a line of 5 and a line of 2.
            for (int r = 0; r < rows; r++)
            {
                var line = new List<string>();
                for (int c = 0; c < cols; c++)
                {
                    line.Add(string.Create(CultureInfo.InvariantCulture, $"{name}({r})({c})={values[r, c]:F6}"));
                    if (line.Count == ValuesPerLine || c == cols - 1)
                    {
                        sb.AppendLine(string.Join(";  ", line));
                        line.Clear();
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Works like GenerateArray2DAssign but puts a "!" label line before each row showing its Y
        /// coordinate. The label uses yPositions[r] when that entry exists; otherwise it uses yBase
        /// + r * yStep, so base 10, step 5 and row 3 give 25.000.
        /// </summary>
        private static string GenerateArray2D(string name, double[,] values, double[] yPositions, double yBase, double yStep)
        {
            if (values == null) return string.Empty;

            var sb = new StringBuilder();
            int rows = values.GetLength(0);
            int cols = values.GetLength(1);

            for (int r = 0; r < rows; r++)
            {
                // Y 위치 계산
                double yPos = yPositions != null && r < yPositions.Length
                    ? yPositions[r]
                    : yBase + r * yStep;

                // The label is an annotation line only; the assignment lines below it are what set
                // the array values.
                sb.AppendLine($"! Y 인덱스 {r} (Y = {yPos:F3}mm)");

                var line = new List<string>();
                for (int c = 0; c < cols; c++)
                {
                    line.Add(string.Create(CultureInfo.InvariantCulture, $"{name}({r})({c})={values[r, c]:F6}"));
                    if (line.Count == ValuesPerLine || c == cols - 1)
                    {
                        sb.AppendLine(string.Join(";  ", line));
                        line.Clear();
                    }
                }
            }
            return sb.ToString();
        }

        #endregion
    }
}
