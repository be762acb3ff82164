/*
 * Exercises the process-wide record database service on files in a temporary folder. The tests
 * cover schema creation on a new file, saving and two-stage loading of RT and SP records,
 * per-signal scale and offset updates, group aliases and deletion, and refusal of an old schema or
 * of a switch while locked. Each test selects its own file through NewDb, so records saved by
 * other tests are not in the file it checks. Record builds an RT record whose charts follow the
 * given signal name arrays, with fixed times, gap flags, colors and scales.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using JalviNor.RtScope.Services;
using JalviNor.RtScope.ViewModels;
using Xunit;

namespace JalviNor.Tests.RtScope
{
    /// <summary>The record DB is one service for the process; its tests and those that lock it share this collection.</summary>
    [CollectionDefinition("RecordDb")]
    public class RecordDbCollection
    {
    }

    [Collection("RecordDb")]
    public sealed class RecordDbTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("rtscope-db-").FullName;
        /// <summary>
        /// Every access goes through the singleton, so selecting a file here changes it for the
        /// whole process.
        /// </summary>
        private static RtScopeRecordDbService Db => RtScopeRecordDbService.Instance;

        public void Dispose()
        {
            SQLiteConnection.ClearAllPools();
            Directory.Delete(_dir, true);
        }

        private string NewDb(string name)
        {
            string path = Path.Combine(_dir, name);
            Db.SelectDatabase(path);
            return path;
        }

        /// <summary>
        /// One chart per name array, titled "Chart 1", "Chart 2" and so on; signal k gets the
        /// samples k, k+1 and k+2.
        /// </summary>
        private static RtMeasurementRecord Record(DateTime at, params string[][] chartNames) => new RtMeasurementRecord
        {
            RecordedAt = at,
            Note = "run",
            PeriodMs = 0.5,
            TotalSamples = 3,
            TimeTicks = new[] { 10.0, 10.5, 11.0 },
            GapFlags = new[] { false, true, false },
            ChartTitles = chartNames.Select((_, i) => "Chart " + (i + 1)).ToArray(),
            ChartSignalNames = chartNames.Select(n => n.ToList()).ToArray(),
            ChartSignalData = chartNames.Select(n => n.Select((_, k) => new[] { k, k + 1.0, k + 2.0 }).ToList()).ToArray(),
            ChartSignalColors = chartNames.Select(n => n.Select(_ => "#112233").ToList()).ToArray(),
            ChartSignalScales = chartNames.Select(n => n.Select(_ => 2.0).ToList()).ToArray(),
        };

        [Fact]
        public void NewDatabase_GetsItsSchema_AndASavedRecordLoadsBackWithItsSignals()
        {
            string path = NewDb("new.db");
            using (var conn = new SQLiteConnection("Data Source=" + path))
            {
                conn.Open();
                using var cmd = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type='table'", conn);
                var tables = new List<string>();
                using (var r = cmd.ExecuteReader()) while (r.Read()) tables.Add(r.GetString(0));
                // Subset, so further tables in the file do not fail the check.
                Assert.Subset(tables.ToHashSet(), new HashSet<string> { "Records", "RecordSignals", "RecordCharts", "RecordGroupAliases", "SpRecords", "SpRecordSignals" });
            }

            var saved = Record(new DateTime(2026, 1, 2, 3, 4, 5, 678), new[] { "A", "B" }, new[] { "C" });
            // SaveRecord both returns the new row id and stores it on the record.
            long id = Db.SaveRecord(saved, "10.0.0.1", 701);
            Assert.Equal(id, saved.DbId);

            // The list load brings back only header fields; the sample arrays stay null and
            // IsDataPending stays true until LoadRecordData runs.
            var loaded = Assert.Single(Db.LoadRecordList());
            Assert.True(loaded.IsDataPending);
            Assert.Equal(saved.RecordedAt, loaded.RecordedAt);
            Assert.Equal(saved.GroupKey, loaded.GroupKey);
            Assert.Null(loaded.ChartSignalData);

            Db.LoadRecordData(loaded);
            Assert.False(loaded.IsDataPending);
            Assert.Equal(saved.TimeTicks, loaded.TimeTicks);
            Assert.Equal(saved.GapFlags, loaded.GapFlags);
            Assert.Equal(new[] { "Chart 1", "Chart 2" }, loaded.ChartTitles);
            // Chart 0, signal 1 ("B") holds 1, 2 and 3, following the pattern Record uses.
            Assert.Equal(new[] { 1.0, 2.0, 3.0 }, loaded.ChartSignalData[0][1]);
            Assert.Equal("#112233", loaded.ChartSignalColors[1][0]);
            // Scale is stored as saved, while the offset, never set, loads as 0.
            Assert.Equal(2.0, loaded.GetSignalScale(1, 0));
            Assert.Equal(0.0, loaded.GetSignalOffset(1, 0));
            Assert.Equal(3, loaded.Stats.Count);

            // Chart 0, signal 1 gets scale 3 and offset −1; reloading from a fresh list proves
            // that both reached the file.
            Db.UpdateRecordSignalTransform(loaded, 0, 1, 3.0, -1.0);
            var again = Db.LoadRecordList().Single();
            Db.LoadRecordData(again);
            Assert.Equal((3.0, -1.0), (again.GetSignalScale(0, 1), again.GetSignalOffset(0, 1)));
        }

        [Fact]
        public void GroupRename_IsKeptInTheFile_AndGroupDelete_RemovesOnlyThatGroup()
        {
            string path = NewDb("groups.db");
            // a1 and a2 share their signal names and, as the deletion below shows, one group key;
            // b has other names and its own group.
            var a1 = Record(new DateTime(2026, 1, 1, 8, 0, 0), new[] { "A" });
            var a2 = Record(new DateTime(2026, 1, 1, 9, 0, 0), new[] { "A" });
            var b = Record(new DateTime(2026, 1, 1, 10, 0, 0), new[] { "B" });
            foreach (var r in new[] { a1, a2, b }) Db.SaveRecord(r, "10.0.0.1", 701);

            // The alias is trimmed when shown and belongs to the selected file: the other database
            // has none, and selecting this one again brings it back.
            Db.SetGroupAlias(a1.GroupKey, "  Axis X  ");
            Db.SelectDatabase(Path.Combine(_dir, "other.db"));
            Assert.Null(Db.GetGroupAlias(a1.GroupKey));
            Db.SelectDatabase(path);
            // Index 0 is shown as "#1", followed by the alias.
            Assert.Equal("#1 Axis X", RecordGrouping.BuildDisplayText(a1.GroupKey, 0));
            // A whitespace-only alias removes the name and leaves just the number.
            Db.SetGroupAlias(a1.GroupKey, " ");
            Assert.Equal("#1", RecordGrouping.BuildDisplayText(a1.GroupKey, 0));

            var list = Db.LoadRecordList();
            // Deletes both records of a1's group one by one by id.
            foreach (var r in list.Where(r => r.GroupKey == a1.GroupKey)) Db.DeleteRecord(r.DbId.Value);
            var left = Assert.Single(Db.LoadRecordList());
            Assert.Equal(b.GroupKey, left.GroupKey);
            // Statistics count only the remaining RT record.
            Assert.Equal(1, Db.GetStatistics().RtRecordCount);
        }

        [Fact]
        public void SpRecord_RoundTrips()
        {
            NewDb("sp.db");
            var sp = new RtSpMeasurementRecord
            {
                RecordedAt = new DateTime(2026, 2, 3, 4, 5, 6),
                PeriodMs = 0.05,
                TotalSamples = 2,
                SpIndex = 1,
                IsEarlyStopped = true,
                T0TimeBefore = 12.5,
                SignalData = { new[] { 1.0, 2.0 }, new[] { 3.0, 4.0 } },
                SignalKeys = { "axes[0].PE", "axes[1].fpos" },
                SignalAxes = { 0, 1 },
                SignalColors = { "#FF0000" },
                SignalScales = { 1.5, 2.5 },
            };
            // Only one color is given for the two signals.
            Db.SaveSpRecord(sp, "10.0.0.1", 701);

            // The list load already carries keys, the early-stop flag and T0 times; T0TimeAfter
            // was never set and comes back as NaN.
            var loaded = Assert.Single(Db.LoadSpRecordList());
            Assert.Equal(new[] { "axes[0].PE", "axes[1].fpos" }, loaded.SignalKeys);
            Assert.True(loaded.IsEarlyStopped);
            Assert.Equal(12.5, loaded.T0TimeBefore);
            Assert.True(double.IsNaN(loaded.T0TimeAfter));

            Db.LoadSpRecordData(loaded);
            Assert.Equal(new[] { 0, 1 }, loaded.SignalAxes);
            Assert.Equal(new[] { 3.0, 4.0 }, loaded.SignalData[1]);
            // The missing second color is filled with a default on load.
            Assert.Equal(new[] { "#FF0000", "#3399FF" }, loaded.SignalColors);
            Assert.Equal(new[] { 1.5, 2.5 }, loaded.SignalScales);
            // Offsets were never set and load as zero for each signal.
            Assert.Equal(new[] { 0.0, 0.0 }, loaded.SignalOffsets);
        }

        [Fact]
        public void OldSchemaFile_AndSwitchWhileLocked_AreRefused_AndTheOpenDatabaseStays()
        {
            string good = NewDb("good.db");
            string old = Path.Combine(_dir, "old.db");
            using (var conn = new SQLiteConnection("Data Source=" + old))
            {
                conn.Open();
                // Makes a file whose SpRecordSignals table has a different column set, which
                // SelectDatabase rejects.
                using var cmd = new SQLiteCommand("CREATE TABLE SpRecordSignals (Id INTEGER PRIMARY KEY, RecordId INTEGER NOT NULL, SignalOrder INTEGER NOT NULL, Axis INTEGER NOT NULL, VariableKey TEXT NOT NULL, SampleData BLOB NOT NULL, Efac REAL)", conn);
                cmd.ExecuteNonQuery();
            }

            // The exception names the refused file, the previous database stays selected and the
            // message is kept as LastOpenFailure.
            var ex = Assert.Throws<RtScopeRecordDbService.DbSchemaMismatchException>(() => Db.SelectDatabase(old));
            Assert.Equal(old, ex.DbPath);
            Assert.Equal(good, Db.DbFilePath);
            Assert.Equal(ex.Message, Db.LastOpenFailure);

            // While the switch is locked, a switch throws and leaves the current file in place.
            Db.LockDatabaseSwitch();
            try
            {
                Assert.Throws<InvalidOperationException>(() => Db.SelectDatabase(Path.Combine(_dir, "other.db")));
                Assert.Equal(good, Db.DbFilePath);
            }
            finally
            {
                // Unlocking in finally keeps a failed assertion from leaving the shared service
                // locked for later tests.
                Db.UnlockDatabaseSwitch();
            }
        }
    }
}
