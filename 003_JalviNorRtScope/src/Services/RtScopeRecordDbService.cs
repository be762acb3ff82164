/*
 * Saves scope measurement recordings into one selected SQLite file and reads them back, through a
 * single shared instance so that every caller uses the same path, connection string and alias
 * cache. Selecting or preloading a file goes through ConnectTo. ConnectTo builds the connection
 * string, creates or extends the schema, refuses files whose SP signal table still has the
 * Efac/Eoffs columns, and caches group aliases; if any step fails, it restores the previous
 * selection and rethrows. RT and SP recordings use separate table pairs in the same file. The list
 * loaders read only metadata and signal names, and the detail loaders fill in sample arrays later
 * while a record's IsDataPending flag is set. A lock counter blocks switching or renaming the file
 * during a measurement, and each operation opens its own short-lived connection.
 */
using JalviNor.RtScope.ViewModels;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;

namespace JalviNor.RtScope.Services
{
    /// <summary>
    /// dB서비스, SQLite에 RT-SCope측정 결과를 저장하고 불러오는 기능 구현, 싱글톤으로 구현하여 한 번에 하나의 DB 파일만 연결되도록 함(성능 및 데이터 일관성,,안전성 보장)
    /// 큰 흐름->DB선택->레코드리스트 로딩 -> 사용자가 레코드 선택 -> 레코드 데이터 로딩 -> DB 버튼으로 변경시->  레코드 리스트 다시 로딩 -> 반복
    /// </summary>
    public class RtScopeRecordDbService
    {
        /// <summary>
        /// Plain result holder filled by GetStatistics. Each field stays at zero when no database
        /// is selected or when reading that value fails.
        /// </summary>
        public sealed class DbStatistics
        {
            /// <summary>
            /// Length of the main database file only, in bytes; the -wal, -shm and -journal sidecar
            /// files are not counted.
            /// </summary>
            public long FileSizeBytes;
            /// <summary>
            /// Row counts of Records and SpRecords. CountRows returns 0 for a table that does not
            /// exist yet, so an empty or fresh file reports 0 and 0.
            /// </summary>
            public int RtRecordCount;
            public int SpRecordCount;
        }

        /// <summary>
        /// DB를 열 때 호환되지 않는 옛 스키마가 감지되면 발생하는 예외입니다.
        /// </summary>
        public class DbSchemaMismatchException : Exception
        {
            /// <summary>
            /// The message shows only the file name, while DbPath keeps the full path for callers
            /// that need it. RejectIncompatibleSchema passes "SpRecordSignals.Efac/Eoffs" as the
            /// reason.
            /// </summary>
            public DbSchemaMismatchException(string dbPath, string reason) : base($"DB 호환성 불일치: {Path.GetFileName(dbPath)}")
            {
                DbPath = dbPath;
                Reason = reason;
            }

            public string DbPath { get; }
            public string Reason { get; }
        }

        //0. 필드  
        private static RtScopeRecordDbService _instance;
        /// <summary>
        /// Every save writes RecordedAt with this format and the invariant culture, and both list
        /// loaders parse it back with ParseExact, so changing it makes existing rows fail to load.
        /// The fields are zero-padded and ordered year first, so ORDER BY on the TEXT column also
        /// sorts chronologically.
        /// </summary>
        private const string RecordedAtFormat = "yyyy-MM-dd HH:mm:ss.fff";
        /// <summary>
        /// Start of the file names produced by BuildNewDbPath.
        /// </summary>
        private const string NewDbFilePrefix = "RtScope_";
        /// <summary>
        /// Appended by RenameCurrentDatabase and BuildNewDbPath; GetExistingDbFiles searches with
        /// its own literal "*.db" pattern.
        /// </summary>
        public const string DbFileExtension = ".db";
        /// <summary>
        /// Null until the first successful ConnectTo. OpenConnection always uses whatever value is
        /// current, which is why ConnectTo assigns it before running EnsureSchema.
        /// </summary>
        private string _connectionString;
        /// <summary>
        /// Nesting count of active locks: each LockDatabaseSwitch call must be paired with one
        /// UnlockDatabaseSwitch call.
        /// </summary>
        private int _switchLockCount;

        //1.싱글톤 인스턴스 
        public static RtScopeRecordDbService Instance => _instance ?? (_instance = new RtScopeRecordDbService());


        //2. 생성자, DB 연결 및 스키마 초기화
        private readonly System.Collections.Generic.Dictionary<string, string> _groupAliases =
            new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal); //그룹 명 매핑 딕셔너리(그룹 키 → 별칭)
        /// <summary>
        /// Private constructor, so the Instance property creates the object on first use; no file
        /// is opened until ConnectTo runs.
        /// </summary>
        private RtScopeRecordDbService() { }

        /// <summary>
        /// Selection depends only on DbFilePath, and ConnectTo resets that path to its previous
        /// value when a connection attempt fails.
        /// </summary>
        public bool IsDatabaseSelected => DbFilePath != null;

        public string DbFilePath { get; private set; }

        /// <summary> DB 선택이 바뀌면 발생합니다. </summary>
        public event EventHandler DatabaseChanged;

        /// <summary>
        /// True while at least one LockDatabaseSwitch call has no matching unlock; SelectDatabase
        /// and RenameCurrentDatabase throw in this state.
        /// </summary>
        public bool IsSwitchLocked => _switchLockCount > 0;
        public event EventHandler SwitchLockChanged;

        /// <summary>
        /// SwitchLockChanged fires only on the change from 0 to 1 locks, so nested locks produce
        /// one event. For example, lock, lock, unlock leaves the count at 1 with no second event.
        /// </summary>
        public void LockDatabaseSwitch()
        {
            _switchLockCount++;
            if (_switchLockCount == 1) SwitchLockChanged?.Invoke(this, EventArgs.Empty);
        }

        public void UnlockDatabaseSwitch()
        {
            // An unlock while the count is already 0 is ignored, so the count never goes negative
            // and no extra event fires.
            if (_switchLockCount == 0) return;
            _switchLockCount--;
            if (_switchLockCount == 0) SwitchLockChanged?.Invoke(this, EventArgs.Empty);
        }

        //3. DB 선택 및 연결 관리
        public void SelectDatabase(string dbPath)
        {
            // Checked before anything is touched, so a refused switch leaves the current file,
            // connection string and aliases as they were.
            if (IsSwitchLocked)
                throw new InvalidOperationException("측정이 진행 중입니다. 수집이 끝난 뒤에 DB를 전환하세요.");

            // ConnectTo rethrows on failure, so DatabaseChanged is raised only after the new file
            // has passed the schema check and its aliases are loaded.
            ConnectTo(dbPath);
            DatabaseChanged?.Invoke(this, EventArgs.Empty);
        }


        /// <summary>
        /// Message of the most recent failed ConnectTo call; a successful connection resets it to
        /// null.
        /// </summary>
        public string LastOpenFailure { get; private set; }

        /// <summary>
        /// Assigns the new path and connection string before EnsureSchema because EnsureSchema and
        /// LoadGroupAliases open connections from _connectionString, and RejectIncompatibleSchema
        /// puts DbFilePath into its exception. The old values are kept so the catch block can
        /// restore them.
        /// </summary>
        private void ConnectTo(string dbPath)
        {
            string previousPath = DbFilePath;
            string previousCs = _connectionString;
            try
            {
                DbFilePath = dbPath;
                // Because System.Data.SQLite leaves FailIfMissing off by default, opening a path
                // that does not exist creates the file; SelectAutoCreatedDatabase relies on this
                // to make a new database.
                _connectionString = new SQLiteConnectionStringBuilder { DataSource = dbPath, Version = 3 }.ToString();
                EnsureSchema();                          // 스키마까지 통과해야 "연결됨"이다 (§7.4)
                // Runs after EnsureSchema so that the RecordGroupAliases table is sure to exist,
                // even in a file that did not have one before.
                LoadGroupAliases();
                LastOpenFailure = null;
            }
            catch (Exception ex)
            {
                // The failure message is kept for callers to show, then the previous path and
                // connection string are put back, so later calls keep working against the old
                // file.
                LastOpenFailure = ex.Message;
                DbFilePath = previousPath;               // UI는 기존 열림 표시를 그대로 유지한다
                _connectionString = previousCs;
                // The failed attempt may already have cleared the alias cache in LoadGroupAliases,
                // so it is filled again from the restored file. Errors here are swallowed so that
                // the original exception is the one that reaches the caller.
                if (previousPath != null)
                {
                    try { LoadGroupAliases(); } catch { /* 이전 DB까지 잃지는 않는다 */ }
                }
                // Rethrowing keeps the original exception type, so a caller can tell a
                // DbSchemaMismatchException apart from an I/O or SQLite error.
                throw;
            }
        }


        // ① 시작 시 미리 읽어 두기 — 측정창 첫 표시가 RT-Scope 첫 목록 때문에 늦지 않게 (§8.2.1)
        private System.Collections.Generic.List<RtMeasurementRecord> _startupRtRecords;
        /// <summary>
        /// Filled only by PreloadForStartup and emptied by TryTakeStartupPreload.
        /// </summary>
        private System.Collections.Generic.List<RtSpMeasurementRecord> _startupSpRecords;
        /// <summary>
        /// A separate flag, because an empty list from an empty file is still a valid preload
        /// result.
        /// </summary>
        private bool _hasStartupPreload;

        /// <summary>
        /// ① 시작 시 미리 읽기 — RT와 SP 기록을 함께 읽는다.
        /// 둘을 한 번에 묶는 이유는 단 하나다: 미리 읽어도 RT-SP Scope 탭에는 SpRecords가
        /// 보이지 않는 일이 없게 하는 것이다(아키텍처 §8.7). 한쪽만 올리면 그 일이 생긴다.
        /// </summary>
        public void PreloadForStartup(string dbPath)
        {
            // Connects the same way SelectDatabase does but skips the lock check and the event. If
            // ConnectTo throws, neither list is loaded and the preload flag stays false.
            ConnectTo(dbPath);                           // DatabaseChanged는 발생시키지 않는다
            _startupRtRecords = LoadRecordList();
            _startupSpRecords = LoadSpRecordList();
            _hasStartupPreload = true;
        }

        /// <summary>
        /// One-time hand-off: returns the preloaded lists and clears the fields, so a second call
        /// returns false with null lists. A later SelectDatabase call does not clear these fields,
        /// so the lists always belong to the file opened at startup.
        /// </summary>
        public bool TryTakeStartupPreload(out System.Collections.Generic.List<RtMeasurementRecord> rtRecords,
                                          out System.Collections.Generic.List<RtSpMeasurementRecord> spRecords)
        {
            rtRecords = _startupRtRecords;
            spRecords = _startupSpRecords;
            bool had = _hasStartupPreload;
            _startupRtRecords = null;
            _startupSpRecords = null;
            _hasStartupPreload = false;
            return had;
        }
        /// <summary> 파일 자체 이름 변경 (별칭과 달리 디스크상 파일명이 실제로 바뀜). 성공 시 새 전체 경로 반환. </summary>
        public string RenameCurrentDatabase(string newFileNameWithoutExtension)
        {
            // Checks run in order: a database must be selected, no measurement lock may be held,
            // and the new name must not be blank; each failure throws before the disk is touched.
            if (!IsDatabaseSelected) throw new InvalidOperationException("선택된 DB가 없습니다.");
            if (IsSwitchLocked) throw new InvalidOperationException("측정이 진행 중입니다. 수집이 끝난 뒤에 이름을 바꾸세요.");
            if (string.IsNullOrWhiteSpace(newFileNameWithoutExtension))
                throw new ArgumentException("새 이름이 비어 있습니다.", nameof(newFileNameWithoutExtension));

            string oldPath = DbFilePath;
            string dir = Path.GetDirectoryName(oldPath);
            // The new name is trimmed and given the extension in the same directory. For example,
            // C:\data\a.db with input " b " becomes C:\data\b.db.
            string newPath = Path.Combine(dir ?? "", newFileNameWithoutExtension.Trim() + DbFileExtension);
            // An identical path returns at once, without moving files or firing DatabaseChanged.
            if (string.Equals(oldPath, newPath, StringComparison.Ordinal)) return oldPath;
            if (File.Exists(newPath))
                throw new IOException("같은 이름의 DB가 이미 있습니다: " + Path.GetFileName(newPath));

            // Pooled connections can keep the file open, and File.Move fails on an open file, so
            // all pools are released first.
            SQLiteConnection.ClearAllPools();            // 핸들 잡고 있으면 Move 실패하므로 한 번 정리
            File.Move(oldPath, newPath);
            // Sidecar journal files are moved next to the new name on a best-effort basis; a
            // failure on any one of them is ignored and the rename continues.
            foreach (var ext in new[] { "-wal", "-shm", "-journal" })
            {
                try { if (File.Exists(oldPath + ext)) File.Move(oldPath + ext, newPath + ext); } catch { }
            }
            try
            {
                // Reconnects to the moved file and raises DatabaseChanged, so listeners reload
                // their lists from the new path.
                SelectDatabase(newPath);
            }
            catch
            {
                // 연결 실패 시 파일까지 되돌림 (롤백). 단 WAL/전역 필드 등 부분 변경은 최선을 다한 상태.
                try { File.Move(newPath, oldPath); } catch { }
                // After the main file has been moved back, the connection error is rethrown. The
                // selection is still the old path, because ConnectTo restored it.
                throw;
            }
            return newPath;
        }
        //4. 그룹 별칭(Alias) 관리
        private void LoadGroupAliases()
        {
            // Cleared first so that aliases from a previously selected file never survive, even
            // when no database is now selected.
            _groupAliases.Clear();
            if (!IsDatabaseSelected)
                return;
            //group에 대한 별칭
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT GroupKey, Name FROM RecordGroupAliases;";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var key = reader.IsDBNull(0) ? null : reader.GetString(0);
                var name = reader.IsDBNull(1) ? null : reader.GetString(1);
                // Rows with an empty key or a blank name are skipped, so the cache holds only
                // usable aliases.
                if (!string.IsNullOrEmpty(key) && !string.IsNullOrWhiteSpace(name))
                    _groupAliases[key] = name;

            }
        }
        /// <summary>주어진 그룹 키에 대한 별칭을 반환, 없으면 null</summary>
        public string GetGroupAlias(string groupKey)
        {
            // A null or empty key returns null without a lookup, the same result as a key that has
            // no alias.
            if (string.IsNullOrEmpty(groupKey))
                return null;
            return _groupAliases.TryGetValue(groupKey, out var value) ? value : null;
        }
        /// <summary> 그룹 별칭을 설정 또는 제거</summary>
        public void SetGroupAlias(string groupKey, string name)
        {
            // Returns silently with no database or an empty key; neither the table nor the cache
            // changes.
            if (!IsDatabaseSelected || string.IsNullOrEmpty(groupKey)) { return; }

            // A null, empty or whitespace-only name means removal, so "  " deletes the alias.
            bool remove = string.IsNullOrWhiteSpace(name);
            using (var conn = OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                if (remove)
                {
                    cmd.CommandText = "DELETE FROM RecordGroupAliases WHERE GroupKey = @key;";
                    cmd.Parameters.AddWithValue("@key", groupKey);
                }
                else
                {
                    // GroupKey is the table's primary key, so INSERT OR REPLACE overwrites an
                    // existing alias instead of failing on a duplicate.
                    cmd.CommandText = "INSERT OR REPLACE INTO RecordGroupAliases (GroupKey, Name) VALUES (@key, @name);";
                    cmd.Parameters.AddWithValue("@key", groupKey);
                    cmd.Parameters.AddWithValue("@name", name.Trim());
                }
                cmd.ExecuteNonQuery();
            }

            // The cache is changed only after ExecuteNonQuery succeeds, so a failed write leaves
            // the cached alias as it was. The same trimmed text is stored in both the table and
            // the cache.
            if (remove) _groupAliases.Remove(groupKey);
            else _groupAliases[groupKey] = name.Trim();
        }


        //5. DB 파일및 경로 관리
        /// <summary>DB 파일이 저장될 디렉터리를 반환(없으면 생성)</summary>
        public static string GetDataDirectory()
        {
            // A "Database" folder under the application base directory, created on first use so
            // callers can write to it at once.
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Database");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>데이터 디렉터리 내 모든 .db 파일 경로 반환 (수정일 내림차순)</summary>
        public static List<string> GetExistingDbFiles()
        {
            // Any error while listing or sorting returns an empty list instead of throwing.
            try
            {
                // Newest first by last write time, so the most recently changed database comes
                // first.
                return Directory.GetFiles(GetDataDirectory(), "*.db")
                                .OrderByDescending(File.GetLastWriteTime)
                                .ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary> 선택된 DB의 파일 크기와 기록 개수를 모아 돌려줍니다(Open/Create 양쪽이 같은 문구를 쓰도록). </summary>
        public DbStatistics GetStatistics()
        {
            // Never throws: a failed size or count read leaves that value at zero.
            var st = new DbStatistics();
            if (!IsDatabaseSelected) return st;
            try { st.FileSizeBytes = new FileInfo(DbFilePath).Length; } catch { }
            try
            {
                using var conn = OpenConnection();
                // Both counts share one connection; if opening it fails, both stay 0.
                st.RtRecordCount = CountRows(conn, "Records");
                st.SpRecordCount = CountRows(conn, "SpRecords");
            }
            catch { }
            return st;
        }

        /// <summary>
        /// Checks sqlite_master first so a missing table gives 0 instead of a SQL error. The table
        /// name is put directly into the second query, and it is called here only with the literal
        /// names "Records" and "SpRecords".
        /// </summary>
        private static int CountRows(SQLiteConnection conn, string table)
        {
            // 스키마에 테이블이 없으면(=아직 생성 전) 0으로 본다.
            using var probe = conn.CreateCommand();
            probe.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@t;";
            probe.Parameters.AddWithValue("@t", table);
            if (Convert.ToInt32(probe.ExecuteScalar()) == 0) return 0;
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT COUNT(*) FROM {table};";
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// With no database selected, a measurement creates one in the data directory, selects it
        /// and remembers it as the last database. Failures throw; each caller reports them its way.
        /// </summary>
        public static void SelectAutoCreatedDatabase()
        {
            // The configuration is updated only if SelectDatabase succeeds. SelectDatabase throws
            // while a measurement lock is held, so in that case nothing is remembered.
            string autoPath = BuildNewDbPath(GetDataDirectory());
            Instance.SelectDatabase(autoPath);
            RtScopeConfigService.Instance.SetLastDatabasePath(autoPath);
        }

        /// <summary>충돌하지 않는 새 DB 파일 경로 생성 (예: RtScope_20260614.db, 중복 시 _2 등 추가)</summary>
        public static string BuildNewDbPath(string dataDir)
        {
            // Uses the local date. If RtScope_<date>.db and RtScope_<date>_2.db both exist, the
            // loop returns RtScope_<date>_3.db; no file is created here.
            var baseName = $"{NewDbFilePrefix}{DateTime.Now:yyyyMMdd}";
            var path = Path.Combine(dataDir, baseName + DbFileExtension);
            int suffix = 2;
            while (File.Exists(path))
            {
                path = Path.Combine(dataDir, $"{baseName}_{suffix}{DbFileExtension}");
                suffix++;
            }
            return path;
        }

        //6. DB연결 및 초기화
        private SQLiteConnection OpenConnection()
        {
            // Returns an open connection that the caller owns; every caller in this class disposes
            // it with using.
            var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            return conn;
        }

        /// <summary>테이블과 인덱스를 만들고, 옛 스키마를 거부한 뒤 빠진 컬럼을 추가합니다.</summary>
        private void EnsureSchema()
        {
            // Every statement uses IF NOT EXISTS, so on an existing file only the missing tables
            // and indexes are created. Columns that are not in these CREATE statements are added
            // afterwards by AddColumnIfMissing.
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS Records (
    Id             INTEGER PRIMARY KEY AUTOINCREMENT,
    RecordedAt     TEXT NOT NULL,
    Note           TEXT,
    ColorHex       TEXT,
    PeriodMs       REAL NOT NULL,
    TotalSamples   INTEGER NOT NULL,
    ConnectionIp   TEXT,
    ConnectionPort INTEGER,
    TimeTicks      BLOB NOT NULL,
    GapFlags       BLOB NOT NULL
);
CREATE TABLE IF NOT EXISTS RecordSignals (
    Id           INTEGER PRIMARY KEY AUTOINCREMENT,
    RecordId     INTEGER NOT NULL,
    ChartIndex   INTEGER NOT NULL,
    SignalOrder  INTEGER NOT NULL,
    VariableName TEXT NOT NULL,
    SampleData   BLOB NOT NULL
);
CREATE TABLE IF NOT EXISTS RecordCharts (
    RecordId   INTEGER NOT NULL,
    ChartIndex INTEGER NOT NULL,
    Title      TEXT
);
CREATE TABLE IF NOT EXISTS RecordGroupAliases (
    GroupKey TEXT PRIMARY KEY,
    Name     TEXT
);
CREATE INDEX IF NOT EXISTS IX_RecordSignals_RecordId ON RecordSignals(RecordId);
CREATE INDEX IF NOT EXISTS IX_Records_RecordedAt ON Records(RecordedAt);
CREATE INDEX IF NOT EXISTS IX_RecordCharts_RecordId ON RecordCharts(RecordId);

/* ── RT-SP Scope(Docs/Architecture_RtSpScope.md §7.3) ────────────────────────────
   같은 DB 파일 안의 **별도 테이블**이다. Records/RecordSignals에 섞지 않는 이유는 셋이다:
   ① Records.TimeTicks/GapFlags가 BLOB NOT NULL인데 SP에는 두 개념이 원리적으로 없다,
   ② 섞으면 LoadRecordList()가 SP 레코드까지 올려 RT-Scope Records/RT-Analysis로 새어나간다,
   ③ 한쪽 스키마 변경(AddColumnIfMissing)이 다른 쪽 로드 경로를 흔든다.
   CREATE TABLE IF NOT EXISTS라 이 테이블이 없던 기존 DB 파일도 열리는 즉시 추가된다.

   채널별 값은 구분자 결합 문자열이 아니라 자식 테이블(SpRecordSignals)에 둔다 — 리스트 여러 개의
   길이가 어긋나면 색·Scale이 채널 하나씩 밀려 **조용히 잘못된 파형**이 나오는데, 한 행이 한
   채널이면 그 실패 모드 자체가 없다. RecordCharts에 대응하는 테이블은 없다(차트가 1개, §3).

   ★ 이 스키마는 **새로 만드는 파일과 읽는 파일이 같다** — 옛 Efac/Eoffs 컬럼을 가진 파일은
     RejectIncompatibleSchema가 열기를 거부하고 변환 스크립트로 보낸다(§7.4). 그래서 아래 CREATE와
     LoadSpRecordData의 SELECT가 언제나 같은 컬럼 집합을 본다. */
CREATE TABLE IF NOT EXISTS SpRecords (
    Id             INTEGER PRIMARY KEY AUTOINCREMENT,
    RecordedAt     TEXT NOT NULL,
    Note           TEXT,
    ColorHex       TEXT,
    PeriodMs       REAL NOT NULL,
    TotalSamples   INTEGER NOT NULL,
    IsEarlyStopped INTEGER NOT NULL,
    SpIndex        INTEGER NOT NULL,
    ConnectionIp   TEXT,
    ConnectionPort INTEGER
);
CREATE TABLE IF NOT EXISTS SpRecordSignals (
    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
    RecordId    INTEGER NOT NULL,
    SignalOrder INTEGER NOT NULL,
    Axis        INTEGER NOT NULL,
    VariableKey TEXT NOT NULL,
    ColorHex    TEXT,
    LineWidth   INTEGER,
    YAxis       TEXT,
    SampleData  BLOB NOT NULL,
    /* 표시 변환(§6.2.1) — SP의 **유일한** 값 변환이다. 여기 없던 시절의 파일도 있으므로
       AddColumnIfMissing으로 함께 붙인다. NULL은 1.0/0.0(= 변환 없음)으로 읽는다.
       ★ 여기에 Efac/Eoffs를 다시 넣지 마십시오 — 경위와 이유는 §7.4. */
    Scale       REAL,
    Offset      REAL
);
CREATE INDEX IF NOT EXISTS IX_SpRecordSignals_RecordId ON SpRecordSignals(RecordId);
CREATE INDEX IF NOT EXISTS IX_SpRecords_RecordedAt ON SpRecords(RecordedAt);";
            // The whole script runs as one command: all tables first, then their indexes.
            cmd.ExecuteNonQuery();
            // Runs after the CREATE batch so SpRecordSignals is sure to exist, and before any
            // ALTER TABLE, so a refused file gets no added columns; tables that were missing may
            // already have been created above.
            RejectIncompatibleSchema(conn); // 옛 스키마 파일은 묻지 않고 여기서 끊는다 — §7.4
            // 필요한 컬럼만 간단히 추가 (인덱스 생성 없이)
            AddColumnIfMissing(conn, "RecordSignals", "ColorHex", "TEXT");
            AddColumnIfMissing(conn, "RecordSignals", "LineWidth", "INTEGER");
            AddColumnIfMissing(conn, "RecordSignals", "VariableType", "TEXT"); // 변수 타입 저장용 컬럼 추가
            AddColumnIfMissing(conn, "RecordSignals", "YAxis", "TEXT"); // 슬롯 정보(MonitorItems 인덱스)

            // Scale/Offset 컬럼 명시적 추가 (반환된 표시 배율)
            AddColumnIfMissing(conn, "RecordSignals", "Scale", "REAL");
            AddColumnIfMissing(conn, "RecordSignals", "Offset", "REAL");

            // SessionId is nullable and has no default; older rows read NULL, and the list loader
            // turns that into a null SessionId.
            AddColumnIfMissing(conn, "Records", "SessionId", "TEXT");

            AddColumnIfMissing(conn, "SpRecords", "SessionId", "TEXT");
            // The T0 columns accept NULL. SaveSpRecord writes NaN as NULL, and LoadSpRecordList
            // reads NULL back as NaN.
            AddColumnIfMissing(conn, "SpRecords", "T0TimeBefore", "REAL");
            AddColumnIfMissing(conn, "SpRecords", "T0TimeAfter", "REAL");
            // These are already part of the SpRecordSignals CREATE statement, so they change only
            // files whose table was created without them.
            AddColumnIfMissing(conn, "SpRecordSignals", "Scale", "REAL");
            AddColumnIfMissing(conn, "SpRecordSignals", "Offset",  "REAL");
        }

        // ── DB 연결(열기) 단계의 스키마 판정 (RT-SP Scope §7.4) ──
        // 원칙: **스키마는 감지한다, 침묵하게 마이그레이션하지 않는다.**
        /// <summary>
        /// 옛 스키마(SpRecordSignals에 Efac 또는 Eoffs 컬럼이 있는 파일)로 만들어진 DB이면 열기를 거부한다.
        /// </summary>
        private void RejectIncompatibleSchema(SQLiteConnection conn)
        {
            // Column names are compared without regard to case, so "efac" or "EOFFS" is also
            // refused.
            bool hasEfac  = TableHasColumn(conn, "SpRecordSignals", "Efac");
            bool hasEoffs = TableHasColumn(conn, "SpRecordSignals", "Eoffs");

            if (hasEfac || hasEoffs)
                throw new DbSchemaMismatchException(DbFilePath, "SpRecordSignals.Efac/Eoffs");
        }

        private static bool TableHasColumn(SQLiteConnection conn, string table, string column)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"PRAGMA table_info({table});";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                if (string.Equals(reader["name"].ToString(), column, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }


        // 기존 데이터베이스에 새 컬럼이 없으면 추가 (구버전 데이터 호환)
        private static void AddColumnIfMissing(SQLiteConnection conn, string table, string column, string sqlType)
        {
            using (var check = conn.CreateCommand())
            {
                check.CommandText = $"PRAGMA table_info({table});";
                using var reader = check.ExecuteReader();
                while (reader.Read())
                {
                    if (string.Equals(reader["name"].ToString(), column, StringComparison.OrdinalIgnoreCase))
                        return; // 이미 존재함
                }
            }

            using (var add = conn.CreateCommand())
            {
                // Table and column names are put directly into the SQL and come only from literals
                // in EnsureSchema. The new column has no default, so existing rows read NULL,
                // which the loaders map to their default values.
                add.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {sqlType};";
                add.ExecuteNonQuery();
            }
        }

        //7. 바이너리 변환 헬퍼
        private static byte[] PackDoubles(double[] src)
        {
            // Copies the raw memory of the array, 8 bytes per value in the machine's byte order;
            // for example, 3 doubles give a 24-byte BLOB.
            var buf = new byte[src.Length * sizeof(double)];
            Buffer.BlockCopy(src, 0, buf, 0, buf.Length);
            return buf;
        }

        private static double[] UnpackDoubles(byte[] buf)
        {
            // Expects a byte length that is a multiple of 8, as PackDoubles produces; a 24-byte
            // BLOB gives back 3 doubles.
            var doubles = new double[buf.Length / sizeof(double)];
            Buffer.BlockCopy(buf, 0, doubles, 0, buf.Length);
            return doubles;
        }

        private static byte[] PackBools(bool[] src)
        {
            // One byte per flag, 1 for true and 0 for false, so a 5-flag array becomes 5 bytes.
            var buf = new byte[src.Length];
            for (int i = 0; i < src.Length; i++)
                buf[i] = src[i] ? (byte)1 : (byte)0;

            return buf;
        }

        private static bool[] UnpackBools(byte[] buf)
        {
            var flags = new bool[buf.Length];
            for (int i = 0; i < buf.Length; i++)
                flags[i] = buf[i] != 0;
            return flags;
        }


        //각 레코드는 독립적으로 DB에 저장되며, 레코드 리스트는 별도 쿼리로 로딩하여 UI에 표시
        // 8. rtscope측정 레코드 CRUD,(리스트 0 → 상세 1 → 리스트)
        //8.1 Save
        public long SaveRecord(RtMeasurementRecord record, string ip, int port)
        {
            // With no database selected, returns -1 and leaves the record's DbId and pending flag
            // unchanged.
            if (!IsDatabaseSelected) return -1;

            using var conn = OpenConnection();
            // The Records, RecordSignals and RecordCharts inserts share one transaction. If
            // anything throws before Commit, disposing the transaction rolls back, so no partial
            // record remains.
            using var tx = conn.BeginTransaction();
            long newId;

            // 1) Records 본문
            using (var cmd = conn.CreateCommand())
            {
                // The insert and last_insert_rowid run in one batch on the same connection, so
                // ExecuteScalar returns the new Id as a 64-bit integer, which the cast expects.
                cmd.CommandText = @"
INSERT INTO Records (RecordedAt, Note, ColorHex, PeriodMs, TotalSamples, ConnectionIp, ConnectionPort, TimeTicks, GapFlags, SessionId)
VALUES (@recordedAt, @note, @colorHex, @periodMs, @totalSamples, @ip, @port, @timeTicks, @gapFlags, @sessionId);
SELECT last_insert_rowid();";
                // A null SessionId is stored as NULL, but a null Note or ColorHex is stored as an
                // empty string.
                cmd.Parameters.AddWithValue("@sessionId", record.SessionId ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@recordedAt", record.RecordedAt.ToString(RecordedAtFormat, CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("@note", record.Note ?? "");
                cmd.Parameters.AddWithValue("@colorHex", record.ColorHex ?? "");
                cmd.Parameters.AddWithValue("@periodMs", record.PeriodMs);
                cmd.Parameters.AddWithValue("@totalSamples", record.TotalSamples);
                cmd.Parameters.AddWithValue("@ip", ip ?? "");
                cmd.Parameters.AddWithValue("@port", port);
                // Null time or gap arrays are stored as empty BLOBs, which satisfies the NOT NULL
                // constraints on those columns.
                cmd.Parameters.AddWithValue("@timeTicks", PackDoubles(record.TimeTicks ?? new double[0]));
                cmd.Parameters.AddWithValue("@gapFlags", PackBools(record.GapFlags ?? new bool[0]));
                newId = (long)cmd.ExecuteScalar();
            }

            // 2) RecordSignals 저장 단계에서 배율/오프셋도 함께 저장
            if (record.ChartSignalData != null)
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
INSERT INTO RecordSignals (RecordId, ChartIndex, SignalOrder, VariableName, SampleData, ColorHex, LineWidth, VariableType, YAxis, Scale, Offset)
VALUES (@recordId, @chartIndex, @signalOrder, @variableName, @sampleData, @colorHex, @lineWidth, @variableType, @yAxis, @scale, @offset);";

                // Parameters are created once and given new values for each signal row, so the
                // same command object is run once per row.
                var pRecordId = cmd.Parameters.Add("@recordId", System.Data.DbType.Int64);
                var pChartIdx = cmd.Parameters.Add("@chartIndex", System.Data.DbType.Int32);
                var pOrder = cmd.Parameters.Add("@signalOrder", System.Data.DbType.Int32);
                var pName = cmd.Parameters.Add("@variableName", System.Data.DbType.String);
                var pData = cmd.Parameters.Add("@sampleData", System.Data.DbType.Binary);
                var pColor = cmd.Parameters.Add("@colorHex", System.Data.DbType.String);
                var pWidth = cmd.Parameters.Add("@lineWidth", System.Data.DbType.Int32);
                var pType      = cmd.Parameters.Add("@variableType",      System.Data.DbType.String);
                var pYAxis     = cmd.Parameters.Add("@yAxis",             System.Data.DbType.String);
                var pScale     = cmd.Parameters.Add("@scale",             System.Data.DbType.Double);
                var pOffset    = cmd.Parameters.Add("@offset",            System.Data.DbType.Double);

                // Null chart entries are skipped, but ci is still stored as ChartIndex, so the
                // chart numbers stay the same after a reload.
                for (int ci = 0; ci < record.ChartSignalData.Length; ci++)
                {
                    var samples = record.ChartSignalData[ci];
                    if (samples == null) continue;
                    // When the names array is null, the null length makes the comparison false, so
                    // names becomes null; an array shorter than the chart count also gives null
                    // for the extra charts.
                    var names = ci < record.ChartSignalNames?.Length ? record.ChartSignalNames[ci] : null;
                    var colors = ci < record.ChartSignalColors?.Length ? record.ChartSignalColors[ci] : null;
                    var widths = ci < record.ChartSignalLineWidths?.Length ? record.ChartSignalLineWidths[ci] : null;
                    var types = ci < record.ChartSignalTypes?.Length ? record.ChartSignalTypes[ci] : null;
                    // Same bounds rule written with ?? 0: a null array counts as length 0, so the
                    // comparison is false.
                    var yAxes  = ci < (record.ChartSignalYAxis?.Length ?? 0)   ? record.ChartSignalYAxis[ci]   : null;
                    var scales  = ci < (record.ChartSignalScales?.Length   ?? 0) ? record.ChartSignalScales[ci]  : null;
                    var offsets = ci < (record.ChartSignalOffsets?.Length  ?? 0) ? record.ChartSignalOffsets[ci] : null;
                    for (int oi = 0; oi < samples.Count; oi++)
                    {
                        pRecordId.Value = newId;
                        pChartIdx.Value = ci;
                        pOrder.Value = oi;
                        // Per-signal values fall back when a list is missing or too short: the
                        // name to "", color, width, type and axis to NULL, scale to 1.0 and offset
                        // to 0.0, which leaves the values unchanged.
                        pName.Value = (names != null && oi < names.Count) ? names[oi] : "";
                        pData.Value = PackDoubles(samples[oi]);
                        pColor.Value = (colors != null && oi < colors.Count) ? (object)colors[oi] : DBNull.Value;
                        pWidth.Value = (widths != null && oi < widths.Count) ? (object)widths[oi] : DBNull.Value;
                        pType.Value   = (types   != null && oi < types.Count)   ? (object)types[oi]   : DBNull.Value;
                        pYAxis.Value  = (yAxes   != null && oi < yAxes.Count)   ? (object)yAxes[oi]   : DBNull.Value;
                        pScale.Value  = (scales  != null && oi < scales.Count)  ? scales[oi]  : 1.0;
                        pOffset.Value = (offsets != null && oi < offsets.Count) ? offsets[oi] : 0.0;
                        cmd.ExecuteNonQuery();
                    }
                }
            }

            // 3) RecordCharts 저장
            if (record.ChartTitles != null)
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
INSERT INTO RecordCharts (RecordId, ChartIndex, Title)
VALUES (@recordId, @chartIndex, @title);";
                var pRecordId = cmd.Parameters.Add("@recordId", System.Data.DbType.Int64);
                var pChartIdx = cmd.Parameters.Add("@chartIndex", System.Data.DbType.Int32);
                var pTitle = cmd.Parameters.Add("@title", System.Data.DbType.String);
                // One row per title slot, null titles stored as "", with the same index as
                // ChartIndex in RecordSignals.
                for (int ci = 0; ci < record.ChartTitles.Length; ci++)
                {
                    pRecordId.Value = newId;
                    pChartIdx.Value = ci;
                    pTitle.Value = record.ChartTitles[ci] ?? "";
                    cmd.ExecuteNonQuery();
                }
            }

            // DbId is set and the pending flag cleared only after the commit, so a failed save
            // leaves the record marked as unsaved.
            tx.Commit();
            record.DbId = newId;
            record.IsDataPending = false;
            return newId;
        }

        //8.2 목록 로딩
        /// <summary>각 레코드는 메타데이터만 포함하는 일반 레코드로 로드됩니다. (선택 시 LoadRecordData 필요)</summary>
        public List<RtMeasurementRecord> LoadRecordList()
        {
            // Returns an empty list rather than null when no file is selected.
            if (!IsDatabaseSelected)
                return new List<RtMeasurementRecord>();

            // Keyed by Id so that the second query can attach signal names to their record.
            var map = new System.Collections.Generic.Dictionary<long, RtMeasurementRecord>();
            using (var conn = OpenConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT Id, RecordedAt, Note, ColorHex, PeriodMs, TotalSamples, SessionId FROM Records ORDER BY RecordedAt ASC;";
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        var id = r.GetInt64(0);
                        // Records start hidden with IsDataPending true, which is the state that
                        // makes LoadRecordData fetch their samples later.
                        map[id] = new RtMeasurementRecord
                        {
                            DbId         = id,
                            RecordedAt   = DateTime.ParseExact(r.GetString(1), RecordedAtFormat, CultureInfo.InvariantCulture),
                            Note         = r.IsDBNull(2) ? "" : r.GetString(2),
                            ColorHex     = r.IsDBNull(3) ? "#3399FF" : r.GetString(3),
                            PeriodMs     = r.GetDouble(4),
                            TotalSamples = r.GetInt32(5),
                            SessionId = r.IsDBNull(6) ? null : r.GetString(6),
                            IsDataPending = true,
                            IsVisible     = false,   // 상세 로딩은 체크 시점으로 미룸
                        };
                    }
                }

                // 이름만 파악할 목적으로 경량 쿼리 (BLOB 미적재) - dB 튜닝 - 불필요한 BLOB 로딩 방지->처음에만 메타데이터만 로딩, 데이터는 선택 시 로딩하여 열었을경우 가지더라도 메모리에 보관 하기 위해 데이터는 필요한 경우에만 로딩하도록 최적화
                using (var cmd = conn.CreateCommand())
                {
                    // The ordering makes the Add calls append names in SignalOrder within each
                    // chart; SampleData is not selected, so no sample BLOBs are read.
                    cmd.CommandText = "SELECT RecordId, ChartIndex, SignalOrder, VariableName FROM RecordSignals ORDER BY RecordId, ChartIndex, SignalOrder;";
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        var recordId = r.GetInt64(0);

                        // Signal rows whose RecordId has no Records row are skipped.
                        if (map.TryGetValue(recordId, out var rec))
                        {
                            var ci   = r.GetInt32(1);
                            var name = r.IsDBNull(3) ? "" : r.GetString(3);
                            // A record with signals only in chart 2 ends up with names [null,
                            // null, list], and LoadRecordData later treats it as having 3 charts.
                            EnsureChartNamesArray(rec, ci);
                            rec.ChartSignalNames[ci].Add(name); 
                        }
                    }
                }
            }
            // Dictionary enumeration order is not guaranteed, so the result is sorted by
            // RecordedAt again.
            return map.Values.OrderBy(r => r.RecordedAt).ToList();
        }
            /// <summary>
            /// Grows the array to exactly chartIndex + 1 by copying the old entries. For example,
            /// length 1 with index 2 gives length 3, with slot 0 copied, slot 1 null and slot 2 a
            /// new list.
            /// </summary>
            private static void EnsureChartNamesArray(RtMeasurementRecord record, int chartIndex)
        {
            if (record.ChartSignalNames == null || record.ChartSignalNames.Length <= chartIndex)
            {
                var newArr = new System.Collections.Generic.List<string>[chartIndex + 1];
                if (record.ChartSignalNames != null)
                    System.Array.Copy(record.ChartSignalNames, newArr, record.ChartSignalNames.Length);
                record.ChartSignalNames = newArr;
            }
            if (record.ChartSignalNames[chartIndex] == null)
                record.ChartSignalNames[chartIndex] = new System.Collections.Generic.List<string>();
        }


        //8.3 상세 로딩

        /// <summary>지정한 레코드의 상세 데이터(시간축, 신호, 차트 제목)를 메모리에 로드</summary>
        public void LoadRecordData(RtMeasurementRecord record)   //record상세데이터 로딩
        {
            // Returns early when there is no database, when the record has no DbId, or when its
            // data is already loaded, so calling it twice does no second read.
            if (!IsDatabaseSelected || !record.DbId.HasValue || !record.IsDataPending) return;
            using var conn = OpenConnection();

            //DB의Recrods 테이블에서 해당 레코드의 TimeTicks와 GapFlags 로딩
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT TimeTicks, GapFlags FROM Records WHERE Id = @id;";
                cmd.Parameters.AddWithValue("@id", record.DbId.Value);
                using var r = cmd.ExecuteReader();
                // If the record's Records row is gone, TimeTicks and GapFlags keep their earlier
                // values.
                if (r.Read())
                {
                    record.TimeTicks = UnpackDoubles((byte[])r["TimeTicks"]);
                    record.GapFlags = UnpackBools((byte[])r["GapFlags"]);
                }
            }
            // The chart count comes from the names that LoadRecordList filled in. A record with no
            // names gets zero charts, and all its signal rows are then ignored.
            int chartCount = record.ChartSignalNames?.Length ?? 0;
            record.ChartSignalData = new List<double[]>[chartCount];
            record.ChartSignalColors = new List<string>[chartCount];
            record.ChartSignalLineWidths = new List<int>[chartCount];
            record.ChartSignalTypes = new List<string>[chartCount];
            record.ChartSignalYAxis = new List<string>[chartCount];
            record.ChartSignalScales = new List<double>[chartCount];
            record.ChartSignalOffsets = new List<double>[chartCount];
            // Every chart slot gets empty lists, including charts with no signals, so the UI can
            // index them without null checks.
            for (int i = 0; i < chartCount; i++)
            {
                record.ChartSignalData[i] = new List<double[]>();
                record.ChartSignalColors[i] = new List<string>();
                record.ChartSignalLineWidths[i] = new List<int>();
                record.ChartSignalTypes[i] = new List<string>();
                record.ChartSignalYAxis[i] = new List<string>();
                record.ChartSignalScales[i] = new List<double>();
                record.ChartSignalOffsets[i] = new List<double>();
            }

 

            // Scale/Offset도 함께 불러오기
            using (var cmd = conn.CreateCommand())
            {
                // Rows arrive ordered by chart and then signal order, so each list is appended in
                // the same order as the names.
                cmd.CommandText = @"SELECT ChartIndex, SignalOrder, SampleData, ColorHex, LineWidth, VariableType, YAxis, Scale, Offset FROM RecordSignals WHERE RecordId = @id ORDER BY ChartIndex, SignalOrder;";
                cmd.Parameters.AddWithValue("@id", record.DbId.Value);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    int ci = r.GetInt32(0);
                    // Rows whose chart index is outside the names array are dropped, which keeps
                    // all seven per-chart lists the same length.
                    if (ci >= 0 && ci < chartCount)
                    {
                        record.ChartSignalData[ci].Add(UnpackDoubles((byte[])r["SampleData"]));
                        // NULL columns fall back to the default color "#3399FF", width 1, type
                        // "Real", axis "Y-Left", scale 1.0 and offset 0.0.
                        record.ChartSignalColors[ci].Add(r.IsDBNull(3) ? "#3399FF" : r.GetString(3));
                        record.ChartSignalLineWidths[ci].Add    (r.IsDBNull(4) ? 1      : r.GetInt32(4));
                        record.ChartSignalTypes[ci].Add         (r.IsDBNull(5) ? "Real" : r.GetString(5));
                        record.ChartSignalYAxis[ci].Add         (r.IsDBNull(6) ? "Y-Left" : r.GetString(6));
                        record.ChartSignalScales[ci].Add        (r.IsDBNull(7) ? 1.0    : r.GetDouble(7));
                        record.ChartSignalOffsets[ci].Add       (r.IsDBNull(8) ? 0.0    : r.GetDouble(8));
                    }
                }
            }

            // Title slots with no RecordCharts row stay null; stored NULL titles become "".
            record.ChartTitles = new string[chartCount];
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT ChartIndex, Title FROM RecordCharts WHERE RecordId = @id ORDER BY ChartIndex;";
                cmd.Parameters.AddWithValue("@id", record.DbId.Value);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    int ci = r.GetInt32(0);
                    if (ci >= 0 && ci < chartCount)
                        record.ChartTitles[ci] = r.IsDBNull(1) ? "" : r.GetString(1);
                }
            }

            // Statistics are computed only after samples and time ticks are in place; clearing the
            // flag afterwards makes later calls return early.
            record.ComputeStats();
            record.IsDataPending = false;
        }


        //8.4 메타데이터 업데이트(노트, 컬러 등})
        /// <summary>노트 / 색상 업데이트 저장</summary>
        public void UpdateRecordMeta(RtMeasurementRecord record)
        {
            // Only Note and ColorHex change; null values are stored as "", the same as on save.
            if (!IsDatabaseSelected || !record.DbId.HasValue) return;
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE Records SET Note = @note, ColorHex = @colorHex WHERE Id = @id;";
            cmd.Parameters.AddWithValue("@note", record.Note ?? "");
            cmd.Parameters.AddWithValue("@colorHex", record.ColorHex ?? "");
            cmd.Parameters.AddWithValue("@id", record.DbId.Value);
            cmd.ExecuteNonQuery();
        }

        /// <summary>Scale/Offset 컬럼 값 업데이트</summary>
        public void UpdateRecordSignalTransform(RtMeasurementRecord record, int chartIndex, int signalOrder, double scale, double offset)
        {
            // The null-conditional check also covers a null record. A chart and order pair that
            // matches no row updates nothing.
            if (!IsDatabaseSelected || record?.DbId == null) return;
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
UPDATE RecordSignals SET Scale = @scale, Offset = @offset
WHERE RecordId = @id AND ChartIndex = @ci AND SignalOrder = @si;";
            cmd.Parameters.AddWithValue("@scale",  scale);
            cmd.Parameters.AddWithValue("@offset", offset);
            cmd.Parameters.AddWithValue("@id",     record.DbId.Value);
            cmd.Parameters.AddWithValue("@ci",     chartIndex);
            cmd.Parameters.AddWithValue("@si",     signalOrder);
            cmd.ExecuteNonQuery();
        }


        //8.5 레코드 삭제

        public void DeleteRecord(long dbId)
        {
            // Deletes the child rows first and then the Records row, in one command. An Id that
            // does not exist deletes nothing and raises no error.
            if (!IsDatabaseSelected) return;
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM RecordSignals WHERE RecordId = @id; DELETE FROM RecordCharts WHERE RecordId = @id; DELETE FROM Records WHERE Id = @id;";
            cmd.Parameters.AddWithValue("@id", dbId);
            cmd.ExecuteNonQuery();
        }
        //9. RT-SP scope 측정 레코드 CRUD — RT-Scope(§8)를 거울처럼 따라간다. 같은 파일의 별도 테이블이다.

        /// <summary>SP 그룹 별칭 키("SP:" 접두어)를 만든다.</summary>
        public static string BuildSpGroupAliasKey(string groupKey) => "SP:" + groupKey;

        /// <summary>
        /// Follows SaveRecord with a transaction and last_insert_rowid, but SP rows have no
        /// TimeTicks, GapFlags or chart table.
        /// </summary>
        public long SaveSpRecord(RtSpMeasurementRecord record, string ip, int port)
        {
            if (!IsDatabaseSelected) return -1;
            using var conn = OpenConnection();
            using var tx = conn.BeginTransaction();
            long newId;
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
INSERT INTO SpRecords (RecordedAt, Note, ColorHex, PeriodMs, TotalSamples, IsEarlyStopped, SpIndex, ConnectionIp, ConnectionPort, SessionId, T0TimeBefore, T0TimeAfter)
VALUES (@recordedAt, @note, @colorHex, @periodMs, @totalSamples, @early, @spIndex, @ip, @port, @sessionId, @t0Before, @t0After);
SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("@sessionId", record.SessionId ?? (object)DBNull.Value);
                // NaN cannot be stored as a normal value here, so it is written as NULL;
                // LoadSpRecordList turns NULL back into NaN.
                cmd.Parameters.AddWithValue("@t0Before", double.IsNaN(record.T0TimeBefore) ? (object)DBNull.Value : record.T0TimeBefore);
                cmd.Parameters.AddWithValue("@t0After",  double.IsNaN(record.T0TimeAfter)  ? (object)DBNull.Value : record.T0TimeAfter);
                cmd.Parameters.AddWithValue("@recordedAt", record.RecordedAt.ToString(RecordedAtFormat, CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("@note", record.Note ?? "");
                cmd.Parameters.AddWithValue("@colorHex", record.ColorHex ?? "");
                cmd.Parameters.AddWithValue("@periodMs", record.PeriodMs);
                cmd.Parameters.AddWithValue("@totalSamples", record.TotalSamples);
                // The boolean is stored as 1 or 0 in an INTEGER column.
                cmd.Parameters.AddWithValue("@early", record.IsEarlyStopped ? 1 : 0);
                cmd.Parameters.AddWithValue("@spIndex", record.SpIndex);
                cmd.Parameters.AddWithValue("@ip", ip ?? "");
                cmd.Parameters.AddWithValue("@port", port);
                newId = (long)cmd.ExecuteScalar();
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
INSERT INTO SpRecordSignals (RecordId, SignalOrder, Axis, VariableKey, ColorHex, LineWidth, YAxis, SampleData, Scale, Offset)
VALUES (@recordId, @order, @axis, @key, @colorHex, @lineWidth, @yAxis, @sampleData, @scale, @offset);";
                var pRecordId  = cmd.Parameters.Add("@recordId", System.Data.DbType.Int64);
                var pOrder     = cmd.Parameters.Add("@order", System.Data.DbType.Int32);
                var pAxis      = cmd.Parameters.Add("@axis", System.Data.DbType.Int32);
                var pKey       = cmd.Parameters.Add("@key", System.Data.DbType.String);
                var pColor     = cmd.Parameters.Add("@colorHex", System.Data.DbType.String);
                var pWidth     = cmd.Parameters.Add("@lineWidth", System.Data.DbType.Int32);
                var pYAx       = cmd.Parameters.Add("@yAxis", System.Data.DbType.String);
                var pData      = cmd.Parameters.Add("@sampleData", System.Data.DbType.Binary);
                var pScale     = cmd.Parameters.Add("@scale",             System.Data.DbType.Double);
                var pOffset    = cmd.Parameters.Add("@offset",            System.Data.DbType.Double);
                // The row count follows SignalData only; missing entries in the other lists fall
                // back to axis 0, key "", NULL color, width and axis, scale 1.0 and offset 0.0.
                int n = record.SignalData?.Count ?? 0;
                for (int i = 0; i < n; i++)
                {
                    pRecordId.Value = newId;
                    pOrder.Value = i;
                    pAxis.Value = i < record.SignalAxes.Count ? record.SignalAxes[i] : 0;
                    pKey.Value = i < record.SignalKeys.Count ? record.SignalKeys[i] : "";
                    pColor.Value = i < record.SignalColors.Count ? (object)record.SignalColors[i] : DBNull.Value;
                    pWidth.Value = i < record.SignalLineWidths.Count ? (object)record.SignalLineWidths[i] : DBNull.Value;
                    pYAx.Value = i < record.SignalYAxes.Count  ? (object)record.SignalYAxes[i]  : DBNull.Value;
                    // A null sample array is stored as an empty BLOB, which satisfies the NOT NULL
                    // constraint on SampleData.
                    pData.Value = PackDoubles(record.SignalData[i] ?? new double[0]);
                    pScale.Value = i < (record.SignalScales?.Count  ?? 0) ? record.SignalScales[i]  : 1.0;
                    pOffset.Value = i < (record.SignalOffsets?.Count ?? 0) ? record.SignalOffsets[i] : 0.0;
                    cmd.ExecuteNonQuery();
                }
            }
            // As in SaveRecord, DbId and the pending flag change only after a successful commit.
            tx.Commit();
            record.DbId = newId;
            record.IsDataPending = false;
            return newId;
        }

        /// <summary>SpRecords 목록 로딩(시간순). 채널 배열은 BLOB을 싣지 않는 경량 쿼리로 채운다(§8.2 동형).</summary>
        public List<RtSpMeasurementRecord> LoadSpRecordList()
        {
            // Returns an empty list rather than null when no file is selected.
            if (!IsDatabaseSelected) return new List<RtSpMeasurementRecord>();
            var map = new System.Collections.Generic.Dictionary<long, RtSpMeasurementRecord>();
            using (var conn = OpenConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT Id, RecordedAt, Note, ColorHex, PeriodMs, TotalSamples, IsEarlyStopped, SpIndex, SessionId, T0TimeBefore, T0TimeAfter FROM SpRecords ORDER BY RecordedAt ASC;";
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        var id = r.GetInt64(0);
                        // IsEarlyStopped reads NULL as false, and NULL T0 times become NaN.
                        map[id] = new RtSpMeasurementRecord
                        {
                            DbId = id,
                            RecordedAt = DateTime.ParseExact(r.GetString(1), RecordedAtFormat, CultureInfo.InvariantCulture),
                            Note = r.IsDBNull(2) ? "" : r.GetString(2),
                            ColorHex = r.IsDBNull(3) ? "#3399FF" : r.GetString(3),
                            PeriodMs = r.GetDouble(4),
                            TotalSamples = r.GetInt32(5),
                            IsEarlyStopped = !r.IsDBNull(6) && r.GetInt32(6) != 0,
                            SpIndex = r.GetInt32(7),
                            SessionId = r.IsDBNull(8) ? null : r.GetString(8),
                            T0TimeBefore = r.IsDBNull(9)  ? double.NaN : r.GetDouble(9),
                            T0TimeAfter  = r.IsDBNull(10) ? double.NaN : r.GetDouble(10),
                            IsDataPending = true,
                            IsVisible = false
                        };
                    }
                }

                using (var cmd = conn.CreateCommand())
                {
                    // Only Axis and VariableKey are read here, so after listing, SignalAxes and
                    // SignalKeys are filled but SignalData stays empty until LoadSpRecordData
                    // runs.
                    cmd.CommandText = "SELECT RecordId, SignalOrder, Axis, VariableKey FROM SpRecordSignals ORDER BY RecordId, SignalOrder;";
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        // Signal rows without a matching SpRecords row are skipped.
                        if (!map.TryGetValue(r.GetInt64(0), out var rec)) continue;
                        rec.SignalAxes.Add(r.GetInt32(2));
                        rec.SignalKeys.Add(r.IsDBNull(3) ? "" : r.GetString(3));
                    }
                }
            }
            return map.Values.OrderBy(r => r.RecordedAt).ToList();
        }

        /// <summary>
        /// Every list is cleared first because LoadSpRecordList already appended axes and keys;
        /// without this they would be doubled when the full rows are read.
        /// </summary>
        public void LoadSpRecordData(RtSpMeasurementRecord record)
        {
            if (!IsDatabaseSelected || record.DbId == null || !record.IsDataPending) return;
            record.SignalData.Clear();
            record.SignalKeys.Clear();
            record.SignalAxes.Clear();
            record.SignalColors.Clear();
            record.SignalLineWidths.Clear();
            record.SignalYAxes.Clear();
            record.SignalScales.Clear();
            record.SignalOffsets.Clear();
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
SELECT Axis, VariableKey, ColorHex, LineWidth, YAxis, SampleData, Scale, Offset
FROM SpRecordSignals WHERE RecordId = @id ORDER BY SignalOrder;";
            cmd.Parameters.AddWithValue("@id", record.DbId.Value);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Rows come in SignalOrder, so each index lines up across all eight lists.
                record.SignalAxes.Add(r.GetInt32(0));
                record.SignalKeys.Add(r.IsDBNull(1) ? "" : r.GetString(1));
                record.SignalColors.Add(r.IsDBNull(2) ? "#3399FF" : r.GetString(2));
                // The default width for a NULL value is 2 here, not the 1 used for RT signals; the
                // color, axis, scale and offset defaults match the RT loader.
                record.SignalLineWidths.Add(r.IsDBNull(3) ? 2 : r.GetInt32(3));
                record.SignalYAxes.Add(r.IsDBNull(4) ? "Y-Left" : r.GetString(4));
                record.SignalData.Add(UnpackDoubles((byte[])r["SampleData"]));
                record.SignalScales.Add( r.IsDBNull(6) ? 1.0  : r.GetDouble(6));
                record.SignalOffsets.Add(r.IsDBNull(7) ? 0.0 : r.GetDouble(7));
            }
            // Clearing the flag makes a repeated call return early instead of clearing and
            // reloading the lists.
            record.IsDataPending = false;
        }

        /// <summary>노트/색상 — RT-Scope UpdateRecordMeta 대응.</summary>
        public void UpdateSpRecordMeta(RtSpMeasurementRecord record)
        {
            // Only Note and ColorHex change; null values are stored as "".
            if (!IsDatabaseSelected || record.DbId == null) return;
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE SpRecords SET Note = @note, ColorHex = @colorHex WHERE Id = @id;";
            cmd.Parameters.AddWithValue("@note", record.Note ?? "");
            cmd.Parameters.AddWithValue("@colorHex", record.ColorHex ?? "");
            cmd.Parameters.AddWithValue("@id", record.DbId.Value);
            cmd.ExecuteNonQuery();
        }

        /// <summary>변환 계수 — RT-Scope UpdateRecordSignalTransform(scale, offset) 대응.</summary>
        public void UpdateSpRecordSignalTransform(RtSpMeasurementRecord record, int signalOrder, double scale, double offset)
        {
            // Rows are matched by RecordId and SignalOrder, where SignalOrder is the index the
            // signal had at save time.
            if (!IsDatabaseSelected || record?.DbId == null) return;
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
UPDATE SpRecordSignals SET Scale = @scale, Offset = @offset
WHERE RecordId = @id AND SignalOrder = @si;";
            cmd.Parameters.AddWithValue("@scale",  scale);
            cmd.Parameters.AddWithValue("@offset", offset);
            cmd.Parameters.AddWithValue("@id", record.DbId.Value);
            cmd.Parameters.AddWithValue("@si", signalOrder);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes the child signal rows first and then the SpRecords row; an Id that does not
        /// exist deletes nothing.
        /// </summary>
        public void DeleteSpRecord(long dbId)
        {
            if (!IsDatabaseSelected) return;
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM SpRecordSignals WHERE RecordId = @id; DELETE FROM SpRecords WHERE Id = @id;";
            cmd.Parameters.AddWithValue("@id", dbId);
            cmd.ExecuteNonQuery();
        }
    }
}
