/*
 * Pins the exact controller text AcsplCodeGenerator produces for 1D, 2D and 2.5D error maps. That
 * text is the command block (ERRORUNMAP, the mapping command, ERRORMAPON), the declaration
 * comments and the code that assigns the data. Expected output is split on Environment.NewLine, so
 * each line is compared on its own. The invariant culture is set per test and restored afterwards,
 * which lets one case switch to de-DE without leaking it.
 */
using System;
using System.Globalization;
using System.Linq;
using JalviNor.ErrorMap.Models;
using JalviNor.ErrorMap.Services;
using Xunit;

namespace JalviNor.Tests.ErrorMap
{
    /// <summary>Each test pins the current culture, so a case can set a comma-decimal one.</summary>
    public class AcsplCodeGeneratorTests : IDisposable
    {
        private readonly CultureInfo _saved = CultureInfo.CurrentCulture;

        public AcsplCodeGeneratorTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

        public void Dispose() => CultureInfo.CurrentCulture = _saved;

        private static string[] Lines(string text) => text.Split(Environment.NewLine);

        [Fact]
        public void OneD_CommandsDeclarationsAndDataFollowTheMode()
        {
            // With both flags set, Interval mode writes the /ap switch, start -5 and step 2.5 with
            // six decimals, then the correction array and the count 3.
            Assert.Equal(new[]
            {
                "ERRORUNMAP 2, 0",
                "ERRORMAP1D/ap 2, 0, -5.000000, 2.500000, Corr, 3",
                "ERRORMAPON 2, 0",
            }, Lines(AcsplCodeGenerator.Generate1D_ErrorMapCmds(2, 0, ErrorMapMode.Interval, -5, 2.5, "Corr", "Pos", 3, true, true, 1, 0)));
            // Custom mode switches to ERRORMAPN1D, with the position array ahead of the correction
            // array. Index [1] picks the mapping line out of the three.
            Assert.Equal("ERRORMAPN1D 2, 0, Pos, Corr",
                Lines(AcsplCodeGenerator.Generate1D_ErrorMapCmds(2, 0, ErrorMapMode.Custom, 0, 1, "Corr", "Pos", 3, false, false, 1, 0))[1]);
            // Alignment mode writes ERRORMAPA1D with the two numbers 1.0001 and -0.25 in place of
            // array names. With the first flag set and the second clear, the switch is /p.
            Assert.Equal("ERRORMAPA1D/p 2, 0, 1.000100, -0.250000",
                Lines(AcsplCodeGenerator.Generate1D_ErrorMapCmds(2, 0, ErrorMapMode.Alignment, 0, 1, "Corr", "Pos", 3, true, false, 1.0001, -0.25))[1]);

            // Declarations come out as comment lines, position array first, each sized by the
            // count 12. Alignment needs no arrays, so its text is empty.
            Assert.Equal(new[] { "! global real static Pos(12)", "! global real static Corr(12)" },
                Lines(AcsplCodeGenerator.Generate1D_DBufferDeclComment(2, 0, ErrorMapMode.Custom, 12, "Corr", "Pos")));
            Assert.Equal("", AcsplCodeGenerator.Generate1D_DBufferDeclComment(2, 0, ErrorMapMode.Alignment, 12, "Corr", "Pos"));
            Assert.Equal(new[] { "Pos", "Corr" }, AcsplCodeGenerator.GetDBufferVarNames1D(ErrorMapMode.Custom, "Corr", "Pos"));

            // Five assignments share a line; the rest follow on the next.
            var data = Lines(AcsplCodeGenerator.Generate1D_DataWriteCode(ErrorMapMode.Interval, "Corr", "Pos",
                new[] { 0.1, 0.2, 0.3, 0.4, 0.5, 0.6 }, null));
            // Six values give one line of five assignments joined by ";  " and one line with the
            // sixth.
            Assert.Equal(new[]
            {
                "Corr(0)=0.100000;  Corr(1)=0.200000;  Corr(2)=0.300000;  Corr(3)=0.400000;  Corr(4)=0.500000",
                "Corr(5)=0.600000",
            }, data);

            // A comma-decimal culture still writes the dot decimals the controller reads.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Assert.Equal("ERRORMAP1D/ap 2, 0, -5.000000, 2.500000, Corr, 3",
                Lines(AcsplCodeGenerator.Generate1D_ErrorMapCmds(2, 0, ErrorMapMode.Interval, -5, 2.5, "Corr", "Pos", 3, true, true, 1, 0))[1]);
            Assert.Equal("Corr(0)=0.100000", AcsplCodeGenerator.Generate1D_DataWriteCode(ErrorMapMode.Interval, "Corr", "Pos", new[] { 0.1 }, null).TrimEnd());
        }

        [Fact]
        public void TwoD_CommandsCoverBothAxesOnce_AndDeclareRowsByY()
        {
            // The unmap and on commands run once per axis, 0 and 1, in zone 1. A single ERRORMAP2D
            // names both axes.
            Assert.Equal(new[]
            {
                "ERRORUNMAP 0, 1",
                "ERRORUNMAP 1, 1",
                "ERRORMAP2D/0 (0,1), 1, -50.000000, 10.000000, 0.000000, 5.000000, XC",
                "ERRORMAPON 0, 1",
                "ERRORMAPON 1, 1",
            }, Lines(AcsplCodeGenerator.Generate2D_ErrorMapCmds(0, 1, 1, ErrorMapMode.Interval, true, false,
                -50, 10, 0, 5, "XC", "YC", "XP", "YP", 0)));
            // When both axes are 4, unmap and on appear once. Alignment writes one ERRORMAPA2D
            // line per switch, /0 and /1, each with 0.001.
            Assert.Equal(new[] { "ERRORUNMAP 4, 0", "ERRORMAPA2D/0 (4,4), 0, 0.001000", "ERRORMAPA2D/1 (4,4), 0, 0.001000", "ERRORMAPON 4, 0" },
                Lines(AcsplCodeGenerator.Generate2D_ErrorMapCmds(4, 4, 0, ErrorMapMode.Alignment, false, false,
                    0, 1, 0, 1, "XC", "YC", "XP", "YP", 0.001)));

            // Counts 3 and 2 size XP(3) and YP(2). The correction array is XC(2)(3): rows follow
            // the Y count, columns the X count.
            Assert.Equal(new[]
            {
                "! global real static XP(3)",
                "! global real static YP(2)",
                "! global real static XC(2)(3)",
            }, Lines(AcsplCodeGenerator.Generate2D_DBufferDeclComment(0, 1, 0, ErrorMapMode.Custom, true, false, 3, 2, "XC", "YC", "XP", "YP")));

            // With both correction arrays present, the XC block and the YC block are separated by
            // an empty line.
            var data = Lines(AcsplCodeGenerator.Generate2D_DataWriteCode(ErrorMapMode.Interval, true, true, "XC", "YC", "XP", "YP",
                new double[,] { { 1, 2 } }, new double[,] { { 3, 4 } }, null, null));
            Assert.Equal(new[] { "XC(0)(0)=1.000000;  XC(0)(1)=2.000000", "", "YC(0)(0)=3.000000;  YC(0)(1)=4.000000" }, data);
        }

        [Fact]
        public void TwoPointFiveD_MapsTheZAxisOverXAndY()
        {
            // Custom 2.5D uses ERRORMAPN2D with the position arrays XP and YP before ZC.
            Assert.Equal(new[]
            {
                "ERRORUNMAP 2, 0",
                "ERRORMAPN2D/a0 (2,0), 0, XP, YP, ZC, 0, 1",
                "ERRORMAPON 2, 0",
            }, Lines(AcsplCodeGenerator.Generate25D_ErrorMapCmds(2, 0, 1, 0, ErrorMapMode.Custom, 0, 1, 0, 1, "ZC", "XP", "YP")));
            // Interval mode instead writes start and step for both dimensions in six-decimal form.
            Assert.Equal("ERRORMAP2D/a0 (2,0), 0, -1.000000, 0.500000, 2.000000, 0.250000, ZC, 0, 1",
                Lines(AcsplCodeGenerator.Generate25D_ErrorMapCmds(2, 0, 1, 0, ErrorMapMode.Interval, -1, 0.5, 2, 0.25, "ZC", "XP", "YP"))[1]);

            // Counts 3 and 4 give ZC(4)(3), rows from the second count.
            Assert.Equal("! global real static ZC(4)(3)",
                AcsplCodeGenerator.Generate25D_DBufferDeclComment(2, 0, 1, 0, ErrorMapMode.Interval, 3, 4, "ZC", "XP", "YP"));
            Assert.Equal(new[] { "XP", "YP", "ZC" }, AcsplCodeGenerator.GetDBufferVarNames25D(ErrorMapMode.Custom, "ZC", "XP", "YP").ToArray());

            // Data follows the same order as the names, XP, YP, then ZC, with blank lines between
            // the blocks.
            var data = Lines(AcsplCodeGenerator.Generate25D_DataWriteCode(ErrorMapMode.Custom, "ZC", "XP", "YP",
                new double[,] { { 0.5 } }, new[] { 1.0 }, new[] { 2.0 }));
            Assert.Equal(new[] { "XP(0)=1.000000", "", "YP(0)=2.000000", "", "ZC(0)(0)=0.500000" }, data);
        }
    }
}
