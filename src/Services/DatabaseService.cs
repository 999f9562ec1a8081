/*
 * Owns the local encrypted SQLite database file and all access to it. The constructor builds a
 * cipher URI and a keyed connection string, then runs InitializeDatabase. That one connection
 * converts an unencrypted file in place, creates tables and indexes, applies column migrations,
 * rebuilds legacy tables and seeds a default setting, all before any query helper is used. A file
 * that cannot be read with the key is moved aside under a timestamped name and rebuilt empty.
 * After setup, every helper opens its own short-lived connection from the same connection string,
 * runs one command and disposes it. Master-name lookups and template upserts are built on those
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading.Tasks;
using TORLANIX.Config;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace TORLANIX.Services;

public class DatabaseService : IDatabaseService
{
    private readonly string _dbPassword;
    private readonly string _connectionString;
    /// <summary>
    /// URI form of DatabasePath with the cipher query appended. The conversion step opens it
    /// without a password; the same URI, together with the key, also makes up _connectionString.
    /// </summary>
    private readonly string _dataSource;

    /// <summary>
    /// Full file path under the per-user local application data folder. It is fixed at construction
    /// and is not read from the options.
    /// </summary>
    public string DatabasePath { get; }

    /// <summary>
    /// Construction runs the whole schema setup synchronously. Resolving this service therefore
    /// blocks on file I/O and throws whenever InitializeDatabase rethrows.
    /// </summary>
    public DatabaseService(IOptions<DatabaseSettingsOptions> dbSettingsOptions)
    {
        DatabasePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PRIDAVIO",
            "Pridavio.db"
        );

        _dbPassword = dbSettingsOptions.Value.Password;
        // The backslash swap and the escapes turn the Windows path into a URI path. '%' must be
        // escaped first; otherwise the '%' added by the later escapes would be escaped a second
        // time. '?' and '#' are escaped because, left bare, they would start the query or fragment
        // and cut the file name short. For example, a profile folder C:\Users\a#b yields
        // file:C:/Users/a%23b/... followed by the cipher query.
        _dataSource = "file:" + DatabasePath.Replace('\\', '/').Replace("%", "%25").Replace("?", "%3f").Replace("#", "%23") + "?cipher=sqlcipher&legacy=4";
        // The builder quotes the URI and the password when producing the string, so a ';' or '='
        // inside either value stays part of that value.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = _dataSource, Password = _dbPassword }.ToString();

        // Runs last because it reads _dataSource, _dbPassword and _connectionString, all set
        // above.
        InitializeDatabase();
    }

    /// <summary>
    /// Returns an unopened connection with the same key. The caller owns it and must open and
    /// dispose it; each call yields an independent connection.
    /// </summary>
    public IDbConnection CreateConnection() => new SqliteConnection(_connectionString);

    /// <summary>
    /// Converts a database that can be read without any key into one encrypted with the configured
    /// key. The probe below is the test: on an encrypted file, reading sqlite_master without a key
    /// fails, isPlaintext stays false, and nothing is changed.
    /// </summary>
    private void MigratePlaintextDbToEncryptedIfNecessary()
    {
        // A missing file means there is nothing to convert. The keyed open in InitializeDatabase
        // creates the file later.
        if (!File.Exists(DatabasePath)) return;

        bool isPlaintext = false;
        try
        {
            // Plain data source with no password and no cipher URI, so the probe can only succeed
            // on an unencrypted file.
            using var conn = new SqliteConnection("Data Source=" + DatabasePath);
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Opening alone does not have to read the file. This query forces a read of the
            // schema, which is where an encrypted file or a non-database file fails.
            cmd.CommandText = "SELECT count(*) FROM sqlite_master";
            cmd.ExecuteScalar();
            isPlaintext = true;
        }
        catch
        {
            // Every failure lands here, including a file that is not a database at all. Such a
            // file is left for the recovery path in InitializeDatabase.
            isPlaintext = false;
        }

        if (isPlaintext)
        {
            // Opens through the cipher URI but without a password, so the still-unencrypted file
            // can be read and then rekeyed on this same connection.
            using (var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _dataSource }.ToString()))
            {
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = $"PRAGMA rekey = '{_dbPassword.Replace("'", "''")}'";
                cmd.ExecuteNonQuery();
            }

            // Drops pooled connections, so no handle opened before the rekey is reused against the
            // now-encrypted file.
            SqliteConnection.ClearAllPools();
        }
    }

    /// <summary>
    /// Prepares the file and schema in a fixed order: create the directory, convert an unencrypted
    /// file, then open with the key, which creates the file if it is absent. Tables, migrations and
    /// seeding then run on that one connection. Every create and alter step tolerates objects that
    /// already exist, so the method runs the same way on a new file and on an existing one.
    /// </summary>
    public void InitializeDatabase()
    {
        try
        {
            string dir = Path.GetDirectoryName(DatabasePath);
            // GetDirectoryName can return null or empty for a root path or a bare file name; the
            // check skips creation in that case. CreateDirectory does nothing when the folder
            // already exists.
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            MigratePlaintextDbToEncryptedIfNecessary();

            try
            {
                using (var connection = new SqliteConnection(_connectionString))
                {
                    connection.Open();
                    // A wrong key shows up at the first statement that reads the file, which is
                    // inside CreateTables. That is why the schema calls share this try. The order
                    // matters: RunMigrations alters the tables CreateTables makes, and SeedData
                    // needs AppSettings.
                    CreateTables(connection);
                    RunMigrations(connection);
                    SeedData(connection);
                }
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_NOTADB || ex.Message.Contains("file is not a database") || ex.Message.Contains("encrypted"))
            {
                // Database is corrupted or cannot be opened with the configured key.
                // Move it aside, rows kept, and recreate with correct schema.
                SqliteConnection.ClearAllPools();
                // The file may already be gone. Without this check File.Move would throw, and the
                // outer catch would rethrow.
                if (File.Exists(DatabasePath))
                {
                    // The old file keeps its name plus a 14-digit local timestamp (to the second)
                    // and .bak. A second recovery within the same second finds that target name
                    // already present, and File.Move throws.
                    File.Move(DatabasePath, DatabasePath + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak");
                }

                // This open creates a new, empty file encrypted with the configured key, and it
                // gets the same three setup steps. Errors here are outside the filtered catch and
                // reach the outer catch.
                using (var connection = new SqliteConnection(_connectionString))
                {
                    connection.Open();
                    CreateTables(connection);
                    RunMigrations(connection);
                    SeedData(connection);
                }
            }
        }
        catch (Exception ex)
        {
            // The message goes to the console. The bare rethrow then passes the original exception
            // and stack trace to the constructor's caller.
            Console.WriteLine("Database initialization failed: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so this runs at each start and leaves existing tables as
    /// they are; RunMigrations handles columns missing from those. ReconstructLegacyTables also
    /// calls it to recreate only the tables it has just renamed away. SQLite enforces the FOREIGN
    /// KEY ... ON DELETE CASCADE clauses only on connections where foreign_keys is on.
    /// </summary>
    private void CreateTables(SqliteConnection connection)
    {
        // SubscriptionInfo uses SchoolId as its primary key, which is the conflict target of the
        // template upserts at the end of this class. AppSettings is keyed by SettingKey, which
        // SeedData's INSERT OR IGNORE relies on.
        string[] queries = {
            @"CREATE TABLE IF NOT EXISTS ExamInfo (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ExamName TEXT NOT NULL,
                    AcademicYear TEXT,
                    ClassName TEXT,
                    SubjectName TEXT,
                    ExamType TEXT DEFAULT 'Term',
                    TotalQuestions INTEGER DEFAULT 0,
                    TotalSetCode INTEGER DEFAULT 1,
                    DefaultCorrectMarks REAL DEFAULT 1,
                    SpecialCorrectMarks REAL DEFAULT 0,
                    SpecialIncorrectMarks REAL DEFAULT 0,
                    AllowSpecialMarking INTEGER DEFAULT 0,
                    Status TEXT DEFAULT 'Pending',
                    ResultDate DATETIME,
                    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                    YearId INTEGER DEFAULT 0,
                    ClassId INTEGER DEFAULT 0,
                    SubjectId INTEGER DEFAULT 0,
                    SchoolId INTEGER NOT NULL DEFAULT 0,
                    NegativeMark REAL DEFAULT 0
                )",
            @"CREATE TABLE IF NOT EXISTS AnswerSheet (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ExamId INTEGER,
                    SchoolId INTEGER,
                    SetCode TEXT,
                    QuestionNumber INTEGER,
                    CorrectAnswer TEXT,
                    FOREIGN KEY (ExamId) REFERENCES ExamInfo(Id) ON DELETE CASCADE
                )",
            @"CREATE TABLE IF NOT EXISTS StudentResult (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ExamId INTEGER,
                    SchoolId INTEGER,
                    StudentId TEXT,
                    RollNo TEXT,
                    StudentName TEXT,
                    SetCode TEXT,
                    TotalMark REAL,
                    ObtainedMark REAL,
                    CorrectAnswers INTEGER,
                    WrongAnswers INTEGER,
                    NegativeMarks REAL,
                    TotalBubbleFillup INTEGER,
                    Status TEXT,
                    Remarks TEXT,
                    HasWarning INTEGER DEFAULT 0,
                    WarningDetails TEXT,
                    ImagePath TEXT,
                    RawAnswers TEXT,
                    RowVersion TEXT DEFAULT '1',
                    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                    FOREIGN KEY (ExamId) REFERENCES ExamInfo(Id) ON DELETE CASCADE
                )",
            @"CREATE TABLE IF NOT EXISTS StudentResultError (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ExamId INTEGER,
                    SchoolId INTEGER,
                    FilePath TEXT,
                    StudentId TEXT,
                    RollNo TEXT,
                    SetCode TEXT,
                    Remarks TEXT,
                    RawAnswers TEXT,
                    Status TEXT,
                    HasWarning INTEGER DEFAULT 0,
                    WarningDetails TEXT,
                    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                    FOREIGN KEY (ExamId) REFERENCES ExamInfo(Id) ON DELETE CASCADE
                )",
            @"CREATE TABLE IF NOT EXISTS TopicStudentResultError (
                    DbId INTEGER PRIMARY KEY AUTOINCREMENT,
                    ExamId INTEGER,
                    SchoolId INTEGER,
                    ImagePath TEXT,
                    StudentId TEXT,
                    RollNo TEXT,
                    SetCode TEXT,
                    Status TEXT,
                    ErrorDetail TEXT,
                    HasWarning INTEGER DEFAULT 0,
                    WarningDetails TEXT,
                    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                )",
            @"CREATE TABLE IF NOT EXISTS SubscriptionStudentResultError (
                    DbId INTEGER PRIMARY KEY AUTOINCREMENT,
                    ExamId INTEGER,
                    SchoolId INTEGER,
                    StudentId TEXT,
                    RollNo TEXT,
                    SetCode TEXT,
                    Status TEXT,
                    ErrorDetail TEXT,
                    ImagePath TEXT,
                    RawAnswers TEXT,
                    TotalBubbleFillup INTEGER DEFAULT 0,
                    HasWarning INTEGER DEFAULT 0,
                    WarningDetails TEXT,
                    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                )",
            @"CREATE TABLE IF NOT EXISTS AppSettings (
                    SettingKey TEXT PRIMARY KEY,
                    SettingValue TEXT NOT NULL
                )",
            @"CREATE TABLE IF NOT EXISTS SubscriptionInfo (
                    SchoolId INTEGER PRIMARY KEY,
                    subscriptiontemp TEXT,
                    traditionaltemp TEXT
                )",
            @"CREATE TABLE IF NOT EXISTS AcademicYears (Id INTEGER PRIMARY KEY AUTOINCREMENT, YearName TEXT NOT NULL, SchoolId INTEGER NOT NULL)",
            @"CREATE TABLE IF NOT EXISTS Classes (Id INTEGER PRIMARY KEY AUTOINCREMENT, ClassName TEXT NOT NULL, SortOrder INTEGER DEFAULT 0, SchoolId INTEGER NOT NULL)",
            @"CREATE TABLE IF NOT EXISTS Sections (Id INTEGER PRIMARY KEY AUTOINCREMENT, SectionName TEXT NOT NULL, ClassName TEXT DEFAULT '', AcademicYear TEXT DEFAULT '', SchoolId INTEGER NOT NULL)",
            @"CREATE TABLE IF NOT EXISTS Subjects (Id INTEGER PRIMARY KEY AUTOINCREMENT, SubjectName TEXT NOT NULL, SchoolId INTEGER NOT NULL)",
            @"CREATE TABLE IF NOT EXISTS MasterExamNames (Id INTEGER PRIMARY KEY AUTOINCREMENT, ExamName TEXT NOT NULL, SchoolId INTEGER NOT NULL)",
            @"CREATE TABLE IF NOT EXISTS SubscriptionStudents (Id INTEGER PRIMARY KEY AUTOINCREMENT, YearId INTEGER, ClassId INTEGER, SectionId INTEGER, StudentId TEXT NOT NULL, StudentName TEXT, RollNo TEXT, MobileNo TEXT, SchoolId INTEGER NOT NULL, AcademicYear TEXT DEFAULT '', ClassName TEXT DEFAULT '', SectionName TEXT DEFAULT '')",
            @"CREATE TABLE IF NOT EXISTS SyncQueue (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    RecordId INTEGER NOT NULL,
                    TableType TEXT NOT NULL,
                    ActionType TEXT NOT NULL,
                    RowVersion TEXT NOT NULL,
                    IsSynced INTEGER DEFAULT 0,
                    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                )"
        };

        // No transaction wraps these statements. A failure stops at that statement and leaves the
        // tables created before it in place.
        foreach (string q in queries)
        {
            using var cmd = new SqliteCommand(q, connection);
            cmd.ExecuteNonQuery();
        }

        // Indexes come after the tables because CREATE INDEX fails on a missing table. The
        // (ExamId, SchoolId) pairs match the per-exam, per-school filters used on the result and
        // error tables.
        string[] indexQueries = {
            @"CREATE INDEX IF NOT EXISTS IX_StudentResult_Exam_School ON StudentResult(ExamId, SchoolId)",
            @"CREATE INDEX IF NOT EXISTS IX_StudentResult_Student ON StudentResult(StudentId)",
            @"CREATE INDEX IF NOT EXISTS IX_StudentResult_Roll ON StudentResult(RollNo)",
            @"CREATE INDEX IF NOT EXISTS IX_StudentResultError_Exam_School ON StudentResultError(ExamId, SchoolId)",
            @"CREATE INDEX IF NOT EXISTS IX_TopicStudentResultError_Exam_School ON TopicStudentResultError(ExamId, SchoolId)",
            @"CREATE INDEX IF NOT EXISTS IX_SubscriptionStudentResultError_Exam_School ON SubscriptionStudentResultError(ExamId, SchoolId)"
        };
        foreach (string q in indexQueries)
        {
            using var cmd = new SqliteCommand(q, connection);
            cmd.ExecuteNonQuery();
        }

        // Id is INTEGER PRIMARY KEY without AUTOINCREMENT, so inserters may supply their own ids.
        // RefName is UNIQUE, so a second template with the same name is rejected. Repeat runs of
        // this statement, including those from ReconstructLegacyTables, have no effect once the
        // table exists.
        string ensureOmrTemplatesTableSql = @"
                CREATE TABLE IF NOT EXISTS OmrTemplates (
                    Id INTEGER PRIMARY KEY,
                    RefName TEXT NOT NULL UNIQUE,
                    Description TEXT NOT NULL,
                    RefLink TEXT NOT NULL,
                    RefType TEXT DEFAULT 'omrTemplate',
                    RefTypeSub TEXT DEFAULT '0',
                    SortOrder INTEGER DEFAULT 0,
                    SchoolId INTEGER DEFAULT -100,
                    ProcessCount INTEGER DEFAULT 0,
                    ProcessedSheetCount INTEGER DEFAULT 0
                )";
        using var cmdOmr = new SqliteCommand(ensureOmrTemplatesTableSql, connection);
        cmdOmr.ExecuteNonQuery();
    }

    /// <summary>
    /// Brings older files up to the CREATE TABLE shape. It adds columns, copies legacy column
    /// values into their replacements and normalises academic year text, then hands over to
    /// ReconstructLegacyTables and a final name-based column check. One command object is reused
    /// for every statement.
    /// </summary>
    private void RunMigrations(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();

        // Let's run the ALTER TABLE for new columns safely
        string[] alterQueries = {
            "ALTER TABLE AnswerSheet ADD COLUMN SchoolId INTEGER NOT NULL DEFAULT 0",
            "ALTER TABLE StudentResult ADD COLUMN SchoolId INTEGER NOT NULL DEFAULT 0",
            "ALTER TABLE StudentResult ADD COLUMN RollNo TEXT DEFAULT ''",
            "ALTER TABLE StudentResult ADD COLUMN StudentName TEXT DEFAULT ''",
            "ALTER TABLE StudentResult ADD COLUMN Remarks TEXT DEFAULT ''",
            "ALTER TABLE StudentResult ADD COLUMN TotalBubbleFillup INTEGER DEFAULT 0",
            "ALTER TABLE ExamInfo ADD COLUMN ExamType TEXT DEFAULT 'Term'",
            "ALTER TABLE ExamInfo ADD COLUMN TotalQuestions INTEGER DEFAULT 0",
            "ALTER TABLE ExamInfo ADD COLUMN TotalSetCode INTEGER DEFAULT 1",
            "ALTER TABLE ExamInfo ADD COLUMN DefaultCorrectMarks REAL DEFAULT 1",
            "ALTER TABLE ExamInfo ADD COLUMN SpecialCorrectMarks REAL DEFAULT 0",
            "ALTER TABLE ExamInfo ADD COLUMN SpecialIncorrectMarks REAL DEFAULT 0",
            "ALTER TABLE ExamInfo ADD COLUMN AllowSpecialMarking INTEGER DEFAULT 0",
            "ALTER TABLE ExamInfo ADD COLUMN Status TEXT DEFAULT 'Pending'",
            "ALTER TABLE ExamInfo ADD COLUMN ResultDate DATETIME",
            "ALTER TABLE ExamInfo ADD COLUMN YearId INTEGER DEFAULT 0",
            "ALTER TABLE ExamInfo ADD COLUMN ClassId INTEGER DEFAULT 0",
            "ALTER TABLE ExamInfo ADD COLUMN SubjectId INTEGER DEFAULT 0",
            "ALTER TABLE ExamInfo ADD COLUMN NegativeMark REAL DEFAULT 0",
            "ALTER TABLE SubscriptionStudentResultError ADD COLUMN RawAnswers TEXT",
            "ALTER TABLE SubscriptionStudentResultError ADD COLUMN TotalBubbleFillup INTEGER DEFAULT 0",
            "ALTER TABLE StudentResultError ADD COLUMN Status TEXT DEFAULT 'ERROR'",
            "ALTER TABLE TopicStudentResultError ADD COLUMN Status TEXT DEFAULT 'ERROR'",
            "ALTER TABLE ExamInfo ADD COLUMN ClassName TEXT",
            "ALTER TABLE ExamInfo ADD COLUMN SubjectName TEXT",
            "ALTER TABLE AnswerSheet ADD COLUMN QuestionNumber INTEGER",
            "ALTER TABLE StudentResult ADD COLUMN RowVersion TEXT DEFAULT '1'",
            "ALTER TABLE StudentResult ADD COLUMN HasWarning INTEGER DEFAULT 0",
            "ALTER TABLE StudentResult ADD COLUMN WarningDetails TEXT",
            "ALTER TABLE StudentResult ADD COLUMN ImagePath TEXT",
            "ALTER TABLE StudentResult ADD COLUMN RawAnswers TEXT",
            "ALTER TABLE StudentResultError ADD COLUMN HasWarning INTEGER DEFAULT 0",
            "ALTER TABLE StudentResultError ADD COLUMN WarningDetails TEXT",
            "ALTER TABLE StudentResultError ADD COLUMN ImagePath TEXT",
            "ALTER TABLE TopicStudentResultError ADD COLUMN HasWarning INTEGER DEFAULT 0",
            "ALTER TABLE TopicStudentResultError ADD COLUMN WarningDetails TEXT",
            "ALTER TABLE TopicStudentResultError ADD COLUMN FilePath TEXT",
            "ALTER TABLE SubscriptionStudentResultError ADD COLUMN HasWarning INTEGER DEFAULT 0",
            "ALTER TABLE SubscriptionStudentResultError ADD COLUMN WarningDetails TEXT",
            "ALTER TABLE SubscriptionStudentResultError ADD COLUMN FilePath TEXT",
            "ALTER TABLE SubscriptionStudents ADD COLUMN AcademicYear TEXT DEFAULT ''",
            "ALTER TABLE SubscriptionStudents ADD COLUMN ClassName TEXT DEFAULT ''",
            "ALTER TABLE SubscriptionStudents ADD COLUMN SectionName TEXT DEFAULT ''",
            "ALTER TABLE Sections ADD COLUMN ClassName TEXT DEFAULT ''",
            "ALTER TABLE Sections ADD COLUMN AcademicYear TEXT DEFAULT ''",
            "ALTER TABLE Classes ADD COLUMN SortOrder INTEGER DEFAULT 0"
        };

        // Each ALTER is tried on its own. Errors for an existing column, or for a table that does
        // not exist, are swallowed and the loop moves on. SQLite accepts ADD COLUMN with NOT NULL
        // only when a non-null default is given, which is why those entries carry DEFAULT 0.
        foreach (string query in alterQueries)
        {
            try
            {
                cmd.CommandText = query;
                cmd.ExecuteNonQuery();
            }
            catch
            {
                // Ignore error if column already exists
            }
        }

        try
        {
            // Copies the legacy Class value only where ClassName is still empty; for example,
            // ClassName '' with Class 'Six' becomes 'Six'. On a table without a Class column the
            // statement fails to prepare, and the empty catch skips it.
            cmd.CommandText = "UPDATE ExamInfo SET ClassName = Class WHERE (ClassName IS NULL OR ClassName = '') AND (Class IS NOT NULL AND Class != '')";
            cmd.ExecuteNonQuery();
        }
        catch { }

        try
        {
            // Same backfill for Subject into SubjectName, with the same behaviour when the legacy
            // column is absent.
            cmd.CommandText = "UPDATE ExamInfo SET SubjectName = Subject WHERE (SubjectName IS NULL OR SubjectName = '') AND (Subject IS NOT NULL AND Subject != '')";
            cmd.ExecuteNonQuery();
        }
        catch { }

        // Copy old QuestionNo values to QuestionNumber
        try
        {
            // A QuestionNumber of 0 counts as unset, like NULL. For example, QuestionNumber 0 with
            // QuestionNo 12 becomes 12.
            cmd.CommandText = "UPDATE AnswerSheet SET QuestionNumber = QuestionNo WHERE (QuestionNumber IS NULL OR QuestionNumber = 0) AND (QuestionNo IS NOT NULL AND QuestionNo != 0)";
            cmd.ExecuteNonQuery();
        }
        catch { }

        // Strip "Y" prefix from all YearName in master tables to keep clean
        try
        {
            // SUBSTR(x, 2) drops the first character, so 'Y10' becomes '10'. SQLite's LIKE ignores
            // ASCII case by default, so either pattern alone matches both cases. Each start strips
            // one more leading Y if one remains; for example, 'YY1' needs two starts to reach '1'.
            cmd.CommandText = "UPDATE AcademicYears SET YearName = SUBSTR(YearName, 2) WHERE (YearName LIKE 'Y%' OR YearName LIKE 'y%')";
            cmd.ExecuteNonQuery();
        }
        catch { }

        // Strip "Y" prefix from AcademicYear in secondary config tables (SubscriptionStudents, Sections)
        try
        {
            // Same one-character strip for the year text stored with students, keeping it in the
            // same form as AcademicYears.YearName.
            cmd.CommandText = "UPDATE SubscriptionStudents SET AcademicYear = SUBSTR(AcademicYear, 2) WHERE (AcademicYear LIKE 'Y%' OR AcademicYear LIKE 'y%')";
            cmd.ExecuteNonQuery();
        }
        catch { }

        try
        {
            // Same strip for the year text stored on sections.
            cmd.CommandText = "UPDATE Sections SET AcademicYear = SUBSTR(AcademicYear, 2) WHERE (AcademicYear LIKE 'Y%' OR AcademicYear LIKE 'y%')";
            cmd.ExecuteNonQuery();
        }
        catch { }

        // Strip "Y" prefix from AcademicYear in ExamInfo
        try
        {
            // Same strip for the year text stored on exams.
            cmd.CommandText = "UPDATE ExamInfo SET AcademicYear = SUBSTR(AcademicYear, 2) WHERE (AcademicYear LIKE 'Y%' OR AcademicYear LIKE 'y%')";
            cmd.ExecuteNonQuery();
        }
        catch { }

        // Delete duplicate academic years: if same YearName and SchoolId exist, keep only the lowest rowid
        try
        {
            // Runs after the prefix strips so that 'Y10' and '10' for one school collapse into a
            // single row. For example, rowids 3 and 7 both holding '10' for school 1 leave only
            // row 3, while '10' for school 2 is kept because SchoolId is part of the group. Stored
            // Ids elsewhere, such as ExamInfo.YearId, are not changed here.
            cmd.CommandText = "DELETE FROM AcademicYears WHERE rowid NOT IN (SELECT MIN(rowid) FROM AcademicYears GROUP BY YearName COLLATE NOCASE, SchoolId)";
            cmd.ExecuteNonQuery();
        }
        catch { /* Ignore cleanup failure */ }

        // Reconstruct legacy tables that have NOT NULL constraints to replace with mutable schema
        ReconstructLegacyTables(connection);

        // Always verify and ensure critical columns exist on all tables in case a migration was skipped or failed silently
        EnsureRequiredColumnsExist(connection);
    }

    /// <summary>
    /// Second pass over columns after the rebuild, driven by a name check instead of a failing
    /// ALTER. Several entries, such as StudentResultError.FilePath,
    /// TopicStudentResultError.RawAnswers and both OmrTemplates counters, are absent from the ALTER
    /// list above. This is the only place they are added to older files. It also restores columns
    /// the rebuild does not carry over.
    /// </summary>
    private void EnsureRequiredColumnsExist(SqliteConnection connection)
    {
        EnsureColumnExists(connection, "Classes", "SortOrder", "INTEGER DEFAULT 0");
        EnsureColumnExists(connection, "OmrTemplates", "ProcessCount", "INTEGER DEFAULT 0");
        EnsureColumnExists(connection, "OmrTemplates", "ProcessedSheetCount", "INTEGER DEFAULT 0");
        EnsureColumnExists(connection, "Sections", "ClassName", "TEXT DEFAULT ''");
        EnsureColumnExists(connection, "Sections", "AcademicYear", "TEXT DEFAULT ''");
        EnsureColumnExists(connection, "SubscriptionStudents", "AcademicYear", "TEXT DEFAULT ''");
        EnsureColumnExists(connection, "SubscriptionStudents", "ClassName", "TEXT DEFAULT ''");
        EnsureColumnExists(connection, "SubscriptionStudents", "SectionName", "TEXT DEFAULT ''");
        EnsureColumnExists(connection, "StudentResult", "ImagePath", "TEXT");
        EnsureColumnExists(connection, "StudentResult", "HasWarning", "INTEGER DEFAULT 0");
        EnsureColumnExists(connection, "StudentResult", "WarningDetails", "TEXT");
        EnsureColumnExists(connection, "StudentResult", "RawAnswers", "TEXT");
        EnsureColumnExists(connection, "StudentResult", "RowVersion", "TEXT DEFAULT '1'");
        EnsureColumnExists(connection, "StudentResultError", "ImagePath", "TEXT");
        EnsureColumnExists(connection, "StudentResultError", "FilePath", "TEXT");
        EnsureColumnExists(connection, "StudentResultError", "HasWarning", "INTEGER DEFAULT 0");
        EnsureColumnExists(connection, "StudentResultError", "WarningDetails", "TEXT");
        EnsureColumnExists(connection, "StudentResultError", "Status", "TEXT DEFAULT 'ERROR'");
        EnsureColumnExists(connection, "TopicStudentResultError", "ImagePath", "TEXT");
        EnsureColumnExists(connection, "TopicStudentResultError", "FilePath", "TEXT");
        EnsureColumnExists(connection, "TopicStudentResultError", "HasWarning", "INTEGER DEFAULT 0");
        EnsureColumnExists(connection, "TopicStudentResultError", "WarningDetails", "TEXT");
        EnsureColumnExists(connection, "TopicStudentResultError", "RawAnswers", "TEXT");
        EnsureColumnExists(connection, "TopicStudentResultError", "Status", "TEXT DEFAULT 'ERROR'");
        EnsureColumnExists(connection, "SubscriptionStudentResultError", "ImagePath", "TEXT");
        EnsureColumnExists(connection, "SubscriptionStudentResultError", "FilePath", "TEXT");
        EnsureColumnExists(connection, "SubscriptionStudentResultError", "HasWarning", "INTEGER DEFAULT 0");
        EnsureColumnExists(connection, "SubscriptionStudentResultError", "WarningDetails", "TEXT");
        EnsureColumnExists(connection, "SubscriptionStudentResultError", "RawAnswers", "TEXT");
        EnsureColumnExists(connection, "SubscriptionStudentResultError", "TotalBubbleFillup", "INTEGER DEFAULT 0");
    }

    private void EnsureColumnExists(SqliteConnection connection, string table, string column, string columnDef)
    {
        try
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "PRAGMA table_info(" + table + ")";
            bool columnExists = false;
            // The reader is disposed before CommandText changes, because the same command object
            // then runs the ALTER.
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // The name column of table_info holds the column name; the ?. guards against a
                    // null cell.
                    if (string.Equals(reader["name"]?.ToString(), column, StringComparison.OrdinalIgnoreCase))
                    {
                        columnExists = true;
                        break;
                    }
                }
            }
            if (!columnExists)
            {
                cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {columnDef}";
                cmd.ExecuteNonQuery();
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Rebuilds tables that still carry legacy columns. Each one is renamed to *_Old, recreated
    /// through CreateTables, filled by copying rows with their explicit Ids, and the old copy is
    /// dropped. This depends on RunMigrations having added every modern column first, because the
    /// copy SELECTs name those columns on the old tables. A catch-all surrounds everything, so a
    /// failure part way leaves whatever renames and copies had already run.
    /// </summary>
    private void ReconstructLegacyTables(SqliteConnection connection)
    {
        try
        {
            using var cmd = connection.CreateCommand();
            // With foreign keys off, the renames and drops below cannot fire cascading deletes or
            // fail key checks while parent and child tables are apart. This is a per-connection
            // setting and is switched back on at the end.
            cmd.CommandText = "PRAGMA foreign_keys = OFF";
            cmd.ExecuteNonQuery();

            // With legacy_alter_table on and foreign keys off, renaming ExamInfo does not rewrite
            // the REFERENCES ExamInfo clauses of other tables. The child tables therefore keep
            // pointing at the name the recreated table takes.
            cmd.CommandText = "PRAGMA legacy_alter_table = ON";
            cmd.ExecuteNonQuery();

            // Clean up any existing orphaned triggers, views, and indexes from previous failed rename migrations
            try
            {
                // Finds triggers, indexes and views whose stored SQL still names ExamInfo_Old.
                // Names are collected into a list first, because the reader must be closed before
                // the same command can run the drops.
                cmd.CommandText = "SELECT name, type FROM sqlite_master WHERE sql LIKE '%ExamInfo_Old%' AND type IN ('trigger', 'index', 'view')";
                var orphans = new List<(string name, string type)>();
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        orphans.Add((r["name"]?.ToString() ?? "", r["type"]?.ToString() ?? ""));
                    }
                }
                foreach (var (name, type) in orphans)
                {
                    // Brackets quote each stored name as one identifier. Empty names, produced by
                    // the ?? "" fallback, are skipped.
                    if (!string.IsNullOrEmpty(name))
                    {
                        if (type.Equals("trigger", StringComparison.OrdinalIgnoreCase))
                            cmd.CommandText = "DROP TRIGGER IF EXISTS [" + name + "]";
                        else if (type.Equals("index", StringComparison.OrdinalIgnoreCase))
                            cmd.CommandText = "DROP INDEX IF EXISTS [" + name + "]";
                        else if (type.Equals("view", StringComparison.OrdinalIgnoreCase))
                            cmd.CommandText = "DROP VIEW IF EXISTS [" + name + "]";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch { }

            // 1. Check ExamInfo to see if it has legacy Class and Subject columns
            cmd.CommandText = "PRAGMA table_info(ExamInfo)";
            // These column names decide whether the legacy Class and Subject columns are still
            // present. They are the same columns the backfill in RunMigrations read from.
            var examCols = new List<string>();
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read()) examCols.Add(r["name"].ToString() ?? "");
            }

            // Check if a broken rename was left in an unsupported transitional state
            cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE sql LIKE '%ExamInfo_Old%' AND type = 'table'";
            // Counts any table whose stored CREATE text mentions ExamInfo_Old: the leftover table
            // itself, or a child whose REFERENCES clause was rewritten to that name. The ?? 0
            // covers a null scalar.
            bool hasOldExamTable = Convert.ToInt64(cmd.ExecuteScalar() ?? 0) > 0;

            // Only the Class/Subject case rebuilds ExamInfo. A leftover ExamInfo_Old on its own
            // skips the inner block and goes on to rebuild the child tables below.
            if (hasOldExamTable || examCols.Contains("Class") || examCols.Contains("Subject"))
            {
                // If old columns exist, reconstruct ExamInfo cleanly
                if (examCols.Contains("Class") || examCols.Contains("Subject"))
                {
                    // Rename old
                    cmd.CommandText = "ALTER TABLE ExamInfo RENAME TO ExamInfo_Old";
                    // After this rename ExamInfo no longer exists. The next CreateTables call
                    // creates it fresh and leaves every other existing table untouched.
                    cmd.ExecuteNonQuery();

                    // Create new table schema with modern columns
                    CreateTables(connection);

                    // Copy data
                    cmd.CommandText = @"
                                INSERT INTO ExamInfo (
                                    Id, ExamName, AcademicYear, ClassName, SubjectName, ExamType, 
                                    TotalQuestions, TotalSetCode, DefaultCorrectMarks, SpecialCorrectMarks, 
                                    SpecialIncorrectMarks, AllowSpecialMarking, Status, ResultDate, 
                                    CreatedAt, YearId, ClassId, SubjectId, SchoolId, NegativeMark
                                )
                                SELECT 
                                    Id, ExamName, AcademicYear, COALESCE(ClassName, Class, ''), COALESCE(SubjectName, Subject, ''), 
                                    ExamType, TotalQuestions, TotalSetCode, DefaultCorrectMarks, SpecialCorrectMarks, 
                                    SpecialIncorrectMarks, AllowSpecialMarking, Status, ResultDate, 
                                    CreatedAt, YearId, ClassId, SubjectId, SchoolId, NegativeMark
                                FROM ExamInfo_Old";
                    // Copying Ids keeps the ExamId values in child tables valid. COALESCE takes
                    // the modern value, then the legacy one, then empty: ClassName NULL with Class
                    // 'Six' gives 'Six', and both NULL gives ''. An empty ClassName counts as a
                    // value here, which is why the earlier backfill that treats '' as unset runs
                    // first.
                    cmd.ExecuteNonQuery();

                    // Drop old
                    try
                    {
                        // If the drop fails, ExamInfo_Old stays in the file. On the next start
                        // hasOldExamTable is then true, and the child tables are rebuilt again.
                        cmd.CommandText = "DROP TABLE ExamInfo_Old";
                        cmd.ExecuteNonQuery();
                    }
                    catch { /* Ignore drop failure */ }
                }
            }

            // 2. Check AnswerSheet for legacy QuestionNo column
            cmd.CommandText = "PRAGMA table_info(AnswerSheet)";
            // A QuestionNo column here means AnswerSheet still has its legacy shape and needs the
            // rebuild below.
            var asCols = new List<string>();
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read()) asCols.Add(r["name"].ToString() ?? "");
            }

            // Triggered by a leftover ExamInfo_Old, a legacy QuestionNo column, or the ExamInfo
            // rebuild just done. In each case all five child and error tables are renamed and
            // recreated, not only AnswerSheet.
            if (hasOldExamTable || asCols.Contains("QuestionNo") || examCols.Contains("Class") || examCols.Contains("Subject"))
            {
                // Always attempt renames to clear broken dependencies from older cascading transitional updates
                try
                {
                    // Each rename sits in its own try. A missing table, or an _Old name already
                    // taken by an earlier incomplete run, then skips only that one table.
                    cmd.CommandText = "ALTER TABLE AnswerSheet RENAME TO AnswerSheet_Old";
                    cmd.ExecuteNonQuery();
                }
                catch { }

                try
                {
                    cmd.CommandText = "ALTER TABLE StudentResult RENAME TO StudentResult_Old";
                    cmd.ExecuteNonQuery();
                }
                catch { }

                try
                {
                    cmd.CommandText = "ALTER TABLE StudentResultError RENAME TO StudentResultError_Old";
                    cmd.ExecuteNonQuery();
                }
                catch { }

                try
                {
                    cmd.CommandText = "ALTER TABLE TopicStudentResultError RENAME TO TopicStudentResultError_Old";
                    cmd.ExecuteNonQuery();
                }
                catch { }

                try
                {
                    cmd.CommandText = "ALTER TABLE SubscriptionStudentResultError RENAME TO SubscriptionStudentResultError_Old";
                    cmd.ExecuteNonQuery();
                }
                catch { }

                // Create NEW tables
                CreateTables(connection);

                // Copy AnswerSheet
                try
                {
                    cmd.CommandText = @"
                                INSERT INTO AnswerSheet (Id, ExamId, SchoolId, SetCode, QuestionNumber, CorrectAnswer)
                                SELECT Id, ExamId, SchoolId, SetCode, COALESCE(QuestionNumber, QuestionNo), CorrectAnswer
                                FROM AnswerSheet_Old";
                    // The copy and the drop share one try, so the drop runs only after the copy
                    // succeeded. Otherwise AnswerSheet_Old and its rows stay beside the new, empty
                    // AnswerSheet. COALESCE here turns a NULL QuestionNumber with QuestionNo 7
                    // into 7.
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "DROP TABLE AnswerSheet_Old";
                    cmd.ExecuteNonQuery();
                }
                catch { }

                // Copy StudentResult
                try
                {
                    // Ids are copied explicitly, so AUTOINCREMENT continues above the largest
                    // copied Id. Every column named here must already exist on the old table,
                    // which RunMigrations' ALTER list provides.
                    cmd.CommandText = @"
                                INSERT INTO StudentResult (Id, ExamId, SchoolId, StudentId, RollNo, StudentName, SetCode, TotalMark, ObtainedMark, CorrectAnswers, WrongAnswers, NegativeMarks, TotalBubbleFillup, Status, Remarks, HasWarning, WarningDetails, ImagePath, RawAnswers, RowVersion, CreatedAt)
                                SELECT Id, ExamId, SchoolId, StudentId, RollNo, StudentName, SetCode, TotalMark, ObtainedMark, CorrectAnswers, WrongAnswers, NegativeMarks, TotalBubbleFillup, Status, Remarks, HasWarning, WarningDetails, ImagePath, RawAnswers, RowVersion, CreatedAt
                                FROM StudentResult_Old";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "DROP TABLE StudentResult_Old";
                    cmd.ExecuteNonQuery();
                }
                catch { }

                // Copy StudentResultError
                try
                {
                    cmd.CommandText = @"
                                INSERT INTO StudentResultError (Id, ExamId, SchoolId, FilePath, StudentId, RollNo, SetCode, Remarks, RawAnswers, Status, HasWarning, WarningDetails, CreatedAt)
                                SELECT Id, ExamId, SchoolId, FilePath, StudentId, RollNo, SetCode, Remarks, RawAnswers, Status, HasWarning, WarningDetails, CreatedAt
                                FROM StudentResultError_Old";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "DROP TABLE StudentResultError_Old";
                    cmd.ExecuteNonQuery();
                }
                catch { }

                // Copy TopicStudentResultError
                try
                {
                    // ImagePath falls back to the older FilePath column: ImagePath NULL with
                    // FilePath 'x.jpg' gives 'x.jpg'. A NULL ErrorDetail becomes ''. The recreated
                    // table has no FilePath column until EnsureRequiredColumnsExist adds it back,
                    // empty.
                    cmd.CommandText = @"
                                INSERT INTO TopicStudentResultError (DbId, ExamId, SchoolId, ImagePath, StudentId, RollNo, SetCode, Status, ErrorDetail, HasWarning, WarningDetails, CreatedAt)
                                SELECT DbId, ExamId, SchoolId, COALESCE(ImagePath, FilePath, ''), StudentId, RollNo, SetCode, Status, COALESCE(ErrorDetail, ''), HasWarning, WarningDetails, CreatedAt
                                FROM TopicStudentResultError_Old";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "DROP TABLE TopicStudentResultError_Old";
                    cmd.ExecuteNonQuery();
                }
                catch { }

                // Copy SubscriptionStudentResultError
                try
                {
                    // Same fallbacks as the topic error copy. RawAnswers and TotalBubbleFillup are
                    // copied as they are.
                    cmd.CommandText = @"
                                INSERT INTO SubscriptionStudentResultError (DbId, ExamId, SchoolId, StudentId, RollNo, SetCode, Status, ErrorDetail, ImagePath, RawAnswers, TotalBubbleFillup, HasWarning, WarningDetails, CreatedAt)
                                SELECT DbId, ExamId, SchoolId, StudentId, RollNo, SetCode, Status, COALESCE(ErrorDetail, ''), COALESCE(ImagePath, FilePath, ''), RawAnswers, TotalBubbleFillup, HasWarning, WarningDetails, CreatedAt
                                FROM SubscriptionStudentResultError_Old";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "DROP TABLE SubscriptionStudentResultError_Old";
                    cmd.ExecuteNonQuery();
                }
                catch { }
            }

            cmd.CommandText = "PRAGMA legacy_alter_table = OFF";
            cmd.ExecuteNonQuery();

            cmd.CommandText = "PRAGMA foreign_keys = ON";
            cmd.ExecuteNonQuery();
        }
        catch
        {
            // Do not throw
        }
    }

    /// <summary>
    /// Only a missing key is given the value '40'; a value already stored, including one changed by
    /// the user, is kept across starts.
    /// </summary>
    private void SeedData(SqliteConnection connection)
    {
        // For OmrThreshold we can just do an INSERT OR IGNORE since SettingKey is PRIMARY KEY.
        try
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "INSERT OR IGNORE INTO AppSettings (SettingKey, SettingValue) VALUES ('OmrThreshold', '40')";
            cmd.ExecuteNonQuery();
        }
        catch { }
    }

    /// <summary>
    /// Returns the Id of the row holding name for schoolId in one of five master tables, inserting
    /// the row when it is absent. A blank or whitespace name returns 0 without touching the
    /// database. The name is trimmed first, so '  Six ' and 'Six' resolve to the same row. The =
    /// comparison is case-sensitive under SQLite's default collation, so 'six' gets its own row.
    /// </summary>
    public int GetOrCreateMasterId(string table, string columnName, string name, int schoolId)
    {
        if (string.IsNullOrWhiteSpace(name)) return 0;
        name = name.Trim();

        // Enforce strict validation of table and column name to avoid SQL Injection
        var allowedTables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "AcademicYears", "YearName" },
            { "Classes", "ClassName" },
            { "Sections", "SectionName" },
            { "Subjects", "SubjectName" },
            { "MasterExamNames", "ExamName" }
        };

        // Table and column are spliced into the SQL text, so only pairs from the map pass. A known
        // table with the wrong column also throws; for example, ("Classes", "YearName").
        if (!allowedTables.TryGetValue(table, out string? allowedCol) || !string.Equals(allowedCol, columnName, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"Unauthorized table '{table}' or column '{columnName}' used in master ID lookup.");
        }

        string query = $"SELECT Id FROM {table} WHERE {columnName} = @Name AND SchoolId = @SchoolId";
        var p = new List<SqliteParameter> { new("@Name", name), new("@SchoolId", schoolId) };
        // ExecuteScalar returns null when no row matches. A stored Id comes back as a 64-bit
        // integer, hence Convert.ToInt32.
        object res = ExecuteScalar(query, p);
        if (res != null) return Convert.ToInt32(res);
        string insQuery = $"INSERT INTO {table} ({columnName}, SchoolId) VALUES (@Name, @SchoolId)";
        var p2 = new List<SqliteParameter> { new("@Name", name), new("@SchoolId", schoolId) };
        // The insert and last_insert_rowid run as one command on one connection. This is required
        // because last_insert_rowid is per connection, and ExecuteScalar opens a new connection on
        // each call. The lookup and the insert use separate connections with no transaction
        // between them.
        return Convert.ToInt32(ExecuteScalar(insQuery + "; SELECT last_insert_rowid()", p2));
    }

    /// <summary>
    /// Same steps as GetOrCreateMasterId, using the async helpers: the same allow-list, trimming, 0
    /// for a blank name, and combined insert-and-rowid command.
    /// </summary>
    public async Task<int> GetOrCreateMasterIdAsync(string table, string columnName, string name, int schoolId)
    {
        if (string.IsNullOrWhiteSpace(name)) return 0;
        name = name.Trim();

        var allowedTables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "AcademicYears", "YearName" },
            { "Classes", "ClassName" },
            { "Sections", "SectionName" },
            { "Subjects", "SubjectName" },
            { "MasterExamNames", "ExamName" }
        };

        if (!allowedTables.TryGetValue(table, out string? allowedCol) || !string.Equals(allowedCol, columnName, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"Unauthorized table '{table}' or column '{columnName}' used in master ID lookup.");
        }

        string query = $"SELECT Id FROM {table} WHERE {columnName} = @Name AND SchoolId = @SchoolId";
        var p = new List<SqliteParameter> { new("@Name", name), new("@SchoolId", schoolId) };
        object? res = await ExecuteScalarAsync(query, p);
        if (res != null) return Convert.ToInt32(res);

        string insQuery = $"INSERT INTO {table} ({columnName}, SchoolId) VALUES (@Name, @SchoolId)";
        var p2 = new List<SqliteParameter> { new("@Name", name), new("@SchoolId", schoolId) };
        return Convert.ToInt32(await ExecuteScalarAsync(insQuery + "; SELECT last_insert_rowid()", p2));
    }

    /// <summary>
    /// Opens a connection for this call only and loads every row into a DataTable before the
    /// connection is disposed, so the returned table needs no open connection. BeginLoadData and
    /// EndLoadData suspend notifications, index upkeep and constraint checks during the load.
    /// </summary>
    public DataTable ExecuteQuery(string query, IEnumerable<SqliteParameter>? parameters = null)
    {
        using (var connection = new SqliteConnection(_connectionString))
        {
            connection.Open();
            using (var command = new SqliteCommand(query, connection))
            {
                if (parameters != null)
                {
                    command.Parameters.AddRange(parameters.ToArray());
                }
                var dt = new DataTable();
                dt.BeginLoadData();
                using (var reader = command.ExecuteReader())
                {
                    dt.Load(reader);
                }
                dt.EndLoadData();
                return dt;
            }
        }
    }

    /// <summary>
    /// The open and the reader are awaited, but DataTable.Load still reads the rows synchronously.
    /// </summary>
    public async Task<DataTable> ExecuteQueryAsync(string query, IEnumerable<SqliteParameter>? parameters = null)
    {
        using (var connection = new SqliteConnection(_connectionString))
        {
            await connection.OpenAsync();
            using (var command = new SqliteCommand(query, connection))
            {
                if (parameters != null)
                {
                    command.Parameters.AddRange(parameters.ToArray());
                }
                var dt = new DataTable();
                dt.BeginLoadData();
                using (var reader = await command.ExecuteReaderAsync())
                {
                    dt.Load(reader);
                }
                dt.EndLoadData();
                return dt;
            }
        }
    }

    /// <summary>
    /// Returns the number of rows changed, as reported by the command. Each call uses its own
    /// connection, so no transaction spans two calls.
    /// </summary>
    public int ExecuteNonQuery(string query, IEnumerable<SqliteParameter>? parameters = null)
    {
        using (var connection = new SqliteConnection(_connectionString))
        {
            connection.Open();
            using (var command = new SqliteCommand(query, connection))
            {
                if (parameters != null)
                {
                    command.Parameters.AddRange(parameters.ToArray());
                }
                return command.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Async form of ExecuteNonQuery with the same per-call connection.
    /// </summary>
    public async Task<int> ExecuteNonQueryAsync(string query, IEnumerable<SqliteParameter>? parameters = null)
    {
        using (var connection = new SqliteConnection(_connectionString))
        {
            await connection.OpenAsync();
            using (var command = new SqliteCommand(query, connection))
            {
                if (parameters != null)
                {
                    command.Parameters.AddRange(parameters.ToArray());
                }
                return await command.ExecuteNonQueryAsync();
            }
        }
    }

    /// <summary>
    /// Returns the first column of the first row. The result is null when the query yields no rows,
    /// and DBNull when that value is SQL NULL. GetOrCreateMasterId tests only for null.
    /// </summary>
    public object ExecuteScalar(string query, IEnumerable<SqliteParameter>? parameters = null)
    {
        using (var connection = new SqliteConnection(_connectionString))
        {
            connection.Open();
            using (var command = new SqliteCommand(query, connection))
            {
                if (parameters != null)
                {
                    command.Parameters.AddRange(parameters.ToArray());
                }
                return command.ExecuteScalar();
            }
        }
    }

    /// <summary>
    /// Async form of ExecuteScalar, with the same null and DBNull results.
    /// </summary>
    public async Task<object?> ExecuteScalarAsync(string query, IEnumerable<SqliteParameter>? parameters = null)
    {
        using (var connection = new SqliteConnection(_connectionString))
        {
            await connection.OpenAsync();
            using (var command = new SqliteCommand(query, connection))
            {
                if (parameters != null)
                {
                    command.Parameters.AddRange(parameters.ToArray());
                }
                return await command.ExecuteScalarAsync();
            }
        }
    }

    /// <summary>
    /// Counts distinct non-null SetCode values in AnswerSheet for the exam and school, and returns
    /// true when there is at least one. The count is not compared with ExamInfo.TotalSetCode. For
    /// example, codes A, A, B give 2 and true; no rows give 0 and false.
    /// </summary>
    public bool CheckAllSetCodesExist(int examId, int schoolId)
    {
        var query = @"
                SELECT COUNT(DISTINCT SetCode) as SetCount
                FROM AnswerSheet
                WHERE ExamId = @ExamId AND SchoolId = @SchoolId";

        var p = new List<SqliteParameter>
            {
                new("@ExamId", examId),
                new("@SchoolId", schoolId)
            };

        return Convert.ToInt32(ExecuteScalar(query, p)) > 0;
    }

    /// <summary>
    /// Same count and threshold as CheckAllSetCodesExist, through the async scalar helper.
    /// </summary>
    public async Task<bool> CheckAllSetCodesExistAsync(int examId, int schoolId)
    {
        var query = @"
                SELECT COUNT(DISTINCT SetCode) as SetCount
                FROM AnswerSheet
                WHERE ExamId = @ExamId AND SchoolId = @SchoolId";

        var p = new List<SqliteParameter>
            {
                new("@ExamId", examId),
                new("@SchoolId", schoolId)
            };

        return Convert.ToInt32(await ExecuteScalarAsync(query, p)) > 0;
    }

    public void SetSubscriptionTemplate(int schoolId, string templateName)
    {
        string query = "INSERT INTO SubscriptionInfo (SchoolId, subscriptiontemp) VALUES (@SchoolId, @TemplateName) ON CONFLICT(SchoolId) DO UPDATE SET subscriptiontemp = @TemplateName";
        var p = new List<SqliteParameter>
            {
                new("@SchoolId", schoolId),
                new("@TemplateName", templateName)
            };
        ExecuteNonQuery(query, p);
    }

    /// <summary>
    /// Mirror of SetSubscriptionTemplate for traditionaltemp. The two setters write different
    /// columns of the same per-school row.
    /// </summary>
    public void SetTraditionalTemplate(int schoolId, string templateName)
    {
        string query = "INSERT INTO SubscriptionInfo (SchoolId, traditionaltemp) VALUES (@SchoolId, @TemplateName) ON CONFLICT(SchoolId) DO UPDATE SET traditionaltemp = @TemplateName";
        var p = new List<SqliteParameter>
            {
                new("@SchoolId", schoolId),
                new("@TemplateName", templateName)
            };
        ExecuteNonQuery(query, p);
    }

    /// <summary>
    /// Async form of SetSubscriptionTemplate, with the same statement and column behaviour.
    /// </summary>
    public async Task SetSubscriptionTemplateAsync(int schoolId, string templateName)
    {
        string query = "INSERT INTO SubscriptionInfo (SchoolId, subscriptiontemp) VALUES (@SchoolId, @TemplateName) ON CONFLICT(SchoolId) DO UPDATE SET subscriptiontemp = @TemplateName";
        var p = new List<SqliteParameter>
            {
                new("@SchoolId", schoolId),
                new("@TemplateName", templateName)
            };
        await ExecuteNonQueryAsync(query, p);
    }

    /// <summary>
    /// Async form of SetTraditionalTemplate, with the same statement and column behaviour.
    /// </summary>
    public async Task SetTraditionalTemplateAsync(int schoolId, string templateName)
    {
        string query = "INSERT INTO SubscriptionInfo (SchoolId, traditionaltemp) VALUES (@SchoolId, @TemplateName) ON CONFLICT(SchoolId) DO UPDATE SET traditionaltemp = @TemplateName";
        var p = new List<SqliteParameter>
            {
                new("@SchoolId", schoolId),
                new("@TemplateName", templateName)
            };
        await ExecuteNonQueryAsync(query, p);
    }
}
