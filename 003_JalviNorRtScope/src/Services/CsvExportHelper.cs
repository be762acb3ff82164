/*
 * Writes one CSV file per record into a folder the user picks, then returns a summary of how many
 * records were written and why any failed. ExportEach runs the loop, taking each file's base name
 * and CSV text from caller delegates. It shares one name set across the run with
 * BuildUniqueFileName, so two records never get the same file name within one export. AppendTable
 * turns a DataTable into CSV text for use inside a caller's builder.
 */
using DevExpress.Xpf.Core;
using JalviNor.RtScope.Properties;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace JalviNor.RtScope.Services
{
    internal static class CsvExportHelper
    {
        public static string BuildUniqueFileName(string baseName, string folder, HashSet<string> usedNames)
        {
            string fileBase = baseName;
            int dup = 2;
            // Suffixes start at _2: if Run is taken earlier in this export or already exists on
            // disk, the tries go Run_2, Run_3 and so on.
            while (usedNames.Contains(fileBase) || File.Exists(Path.Combine(folder, fileBase + ".csv")))
            {
                fileBase = $"{baseName}_{dup++}";
            }
            usedNames.Add(fileBase);
            return fileBase + ".csv";
        }

        public static void AppendTable(StringBuilder sb, DataTable table)
        {
            // A null table adds nothing, not even a header line.
            if (table == null) return;
            sb.AppendLine(string.Join(",", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
            foreach (DataRow row in table.Rows)
            {
                // The invariant culture writes 1.5 with a dot whatever the machine's locale is.
                sb.AppendLine(string.Join(",", row.ItemArray.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))));
            }
        }

        public static string ExportEach<T>(IReadOnlyList<T> records,
                                           string folder,
                                           Func<T, string> baseNameOf,
                                           Func<T, string> buildCsv,
                                           Func<T, string> labelOf,
                                           out bool hasError)
        {
            int success = 0;
            // Ignoring case makes Run and RUN count as one name, as Windows file names do.
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var failures = new List<string>();

            foreach (var record in records)
            {
                try
                {
                    string fileName = BuildUniqueFileName(baseNameOf(record), folder, usedNames);
                    File.WriteAllText(Path.Combine(folder, fileName), buildCsv(record), Encoding.UTF8);
                    success++;
                }
                catch (Exception ex)
                {
                    // One record's failure is recorded and the loop moves on, so the remaining
                    // files are still written.
                    failures.Add(labelOf(record) + ": " + ex.Message);
                }
            }

            hasError = failures.Count > 0;
            string message = $"{success} / {records.Count}건 내보내기 완료.\n저장 위치: {folder}";
            if (hasError) message += "\n\n실패:\n" + string.Join("\n", failures);
            return message;
        }

        public static string AskExportFolder()
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "CSV 파일을 저장할 폴더를 선택하세요.";
                // Returns null when the dialog is cancelled, so callers must check it before
                // exporting.
                return dlg.ShowDialog() == DialogResult.OK ? dlg.SelectedPath : null;
            }
        }
    }
}
