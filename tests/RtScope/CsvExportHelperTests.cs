/*
 * Checks that CsvExportHelper.ExportEach writes each record to its own CSV in a fresh temp
 * directory, which Dispose deletes. It covers name clashes, a record whose export throws, and the
 * summary message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using JalviNor.RtScope.Services;
using Xunit;

namespace JalviNor.Tests.RtScope
{
    public sealed class CsvExportHelperTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("rtscope-csv-").FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        private static string Csv(string name)
        {
            // The record "bad" throws, which makes one of the three exports fail.
            if (name == "bad") throw new IOException("disk full");
            var table = new DataTable();
            table.Columns.Add("Index", typeof(int));
            table.Columns.Add("TIME", typeof(double));
            table.Columns.Add(name, typeof(double));
            table.Rows.Add(0, 0.25, 1.5);
            // DBNull becomes an empty field at the end of the row.
            table.Rows.Add(1, 0.5, DBNull.Value);
            var sb = new StringBuilder();
            CsvExportHelper.AppendTable(sb, table);
            return sb.ToString();
        }

        [Fact]
        public void ExportEach_WritesOneTableAFile_UnderUniqueNames_AndReportsFailures()
        {
            File.WriteAllText(Path.Combine(_dir, "run.csv"), "kept");
            var records = new List<string> { "A", "bad", "B" };

            // Every record maps to the name "run", so each one must take a free numbered name.
            string message = CsvExportHelper.ExportEach(records, _dir, r => "run", Csv, r => "rec " + r, out bool hasError);

            Assert.True(hasError);
            // The message starts with successes over total and ends with the failed record's label
            // and error text.
            Assert.StartsWith("2 / 3", message);
            Assert.EndsWith("실패:\nrec bad: disk full", message);
            // The existing run.csv is left untouched, so the first export lands in run_2.csv.
            Assert.Equal("kept", File.ReadAllText(Path.Combine(_dir, "run.csv")));
            var nl = Environment.NewLine;
            Assert.Equal("Index,TIME,A" + nl + "0,0.25,1.5" + nl + "1,0.5," + nl, File.ReadAllText(Path.Combine(_dir, "run_2.csv")));
            // "bad" reserved run_3 before it failed.
            Assert.StartsWith("Index,TIME,B", File.ReadAllText(Path.Combine(_dir, "run_4.csv")));
            // Three files in total: the original plus the two successful exports.
            Assert.Equal(3, Directory.GetFiles(_dir).Length);
        }
    }
}
