/*
 * Tests the data layer on real SQLite files inside a temporary home. The database service is
 * checked for encryption, for converting plaintext and legacy files, and for handling a key that
 * cannot open the file or a folder that cannot be set up. The exam and error repositories are then
 * tested on top of it. Each test creates and disposes its own TempHome, and
 * SqliteConnection.ClearAllPools is called before a file is reopened so that the next open is a
 * fresh connection and not a reused pooled one.
 */
using Microsoft.Data.Sqlite;
using TORLANIX.Data.Repositories;

namespace TORLANIX.Tests;

public class DatabaseServiceTests
{
    /// <summary>
    /// Writes through a connection with no password, so the file holds an unencrypted database when
    /// the service later meets it.
    /// </summary>
    private static void WritePlaintextDatabase(TempHome home, string sql)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(home.DbPath)!);
        using (var plain = new SqliteConnection("Data Source=" + home.DbPath))
        {
            plain.Open();
            using var cmd = plain.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }
        // Clearing the pools closes the pooled handle, so whatever opens the file next starts from
        // a fresh connection.
        SqliteConnection.ClearAllPools();
    }

    [Fact]
    public void Encrypted_database_keeps_its_rows_when_opened_again()
    {
        using var home = new TempHome();
        var db = home.Database();
        db.ExecuteNonQuery("INSERT INTO AcademicYears (YearName, SchoolId) VALUES ('2026', 7)");

        // With the pools cleared, the second service opens the file anew instead of reusing the
        // first one's connection, so the count shows the row really reached the file.
        SqliteConnection.ClearAllPools();
        var again = home.Database();

        Assert.Equal(1L, again.ExecuteScalar("SELECT COUNT(*) FROM AcademicYears WHERE SchoolId = 7"));
        // The test expects a connection without the key to open the file but fail on its first
        // read of sqlite_master, which shows the file on disk is encrypted.
        using var plain = new SqliteConnection("Data Source=" + home.DbPath);
        plain.Open();
        using var cmd = plain.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master";
        Assert.Throws<SqliteException>(() => cmd.ExecuteScalar());
    }

    [Fact]
    public void Plaintext_database_is_encrypted_not_lost()
    {
        using var home = new TempHome();
        WritePlaintextDatabase(home, "CREATE TABLE AcademicYears (Id INTEGER PRIMARY KEY AUTOINCREMENT, YearName TEXT, SchoolId INTEGER); INSERT INTO AcademicYears (YearName, SchoolId) VALUES ('2025', 3)");

        // The service must keep the plaintext row readable and leave the file encrypted, which is
        // why the keyless probe below then fails.
        var db = home.Database();

        Assert.Equal("2025", db.ExecuteScalar("SELECT YearName FROM AcademicYears WHERE SchoolId = 3"));
        using var probe = new SqliteConnection("Data Source=" + home.DbPath);
        probe.Open();
        using var check = probe.CreateCommand();
        check.CommandText = "SELECT COUNT(*) FROM sqlite_master";
        Assert.Throws<SqliteException>(() => check.ExecuteScalar());
    }

    [Fact]
    public void A_database_the_key_cannot_open_is_moved_aside_with_its_rows_and_a_new_one_made()
    {
        using var home = new TempHome();
        // home.Database takes the key to use. The first service creates the file with old-key and
        // stores one row.
        home.Database("old-key").ExecuteNonQuery("INSERT INTO AcademicYears (YearName, SchoolId) VALUES ('2026', 7)");
        SqliteConnection.ClearAllPools();

        // Opening with new-key must not throw: the test expects an empty new database, so the
        // count is 0.
        Assert.Equal(0L, home.Database("new-key").ExecuteScalar("SELECT COUNT(*) FROM AcademicYears"));

        // Exactly one backup file, named from the database file and ending in .bak, must be in the
        // data folder.
        string moved = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(home.DbPath)!, "Pridavio.db.*.bak"));
        // The backup is opened directly with the old key and the same cipher options in the URI,
        // and it must still hold the 2026 row.
        using var old = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = "file:" + moved + "?cipher=sqlcipher&legacy=4", Password = "old-key" }.ToString());
        old.Open();
        using var cmd = old.CreateCommand();
        cmd.CommandText = "SELECT YearName FROM AcademicYears WHERE SchoolId = 7";
        Assert.Equal("2026", cmd.ExecuteScalar());
    }

    [Fact]
    public void A_database_that_cannot_be_set_up_fails_the_service_not_its_later_queries()
    {
        using var home = new TempHome();
        // A plain file placed at the path of the data folder makes creating that folder fail.
        File.WriteAllText(Path.GetDirectoryName(home.DbPath)!, "a file where the data folder belongs");

        // ThrowsAny accepts IOException or any subclass of it, and the exception must come from
        // building the service itself.
        Assert.ThrowsAny<IOException>(() => home.Database());
    }

    [Fact]
    public void Legacy_tables_are_rebuilt_with_every_row_and_column()
    {
        using var home = new TempHome();
        // This legacy schema uses Class and QuestionNo where the assertions below read ClassName
        // and QuestionNumber. The topic and subscription error tables also declare their columns
        // in a different order and with different NOT NULL columns.
        WritePlaintextDatabase(home, @"
                CREATE TABLE ExamInfo (Id INTEGER PRIMARY KEY AUTOINCREMENT, ExamName TEXT NOT NULL, AcademicYear TEXT, Class TEXT NOT NULL, Subject TEXT NOT NULL, SchoolId INTEGER, CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP);
                CREATE TABLE AnswerSheet (Id INTEGER PRIMARY KEY AUTOINCREMENT, ExamId INTEGER, SchoolId INTEGER, SetCode TEXT, QuestionNo INTEGER NOT NULL, CorrectAnswer TEXT);
                CREATE TABLE StudentResult (Id INTEGER PRIMARY KEY AUTOINCREMENT, ExamId INTEGER, SchoolId INTEGER, StudentId TEXT NOT NULL, RollNo TEXT, StudentName TEXT, SetCode TEXT, TotalMark REAL, ObtainedMark REAL, CorrectAnswers INTEGER, WrongAnswers INTEGER, NegativeMarks REAL, TotalBubbleFillup INTEGER, Status TEXT, Remarks TEXT, HasWarning INTEGER, WarningDetails TEXT, ImagePath TEXT, RawAnswers TEXT, RowVersion TEXT, CreatedAt DATETIME);
                CREATE TABLE TopicStudentResultError (DbId INTEGER PRIMARY KEY AUTOINCREMENT, ExamId INTEGER, SchoolId INTEGER, ImagePath TEXT NOT NULL, StudentId TEXT, RollNo TEXT, SetCode TEXT, Status TEXT, ErrorDetail TEXT, CreatedAt DATETIME);
                CREATE TABLE SubscriptionStudentResultError (DbId INTEGER PRIMARY KEY AUTOINCREMENT, ExamId INTEGER, SchoolId INTEGER, StudentId TEXT, RollNo TEXT, SetCode TEXT, Status TEXT, ErrorDetail TEXT NOT NULL, ImagePath TEXT, CreatedAt DATETIME);
                INSERT INTO ExamInfo (Id, ExamName, AcademicYear, Class, Subject, SchoolId) VALUES (4, 'Final', '2025', 'Ten', 'Math', 3);
                INSERT INTO AnswerSheet (ExamId, SchoolId, SetCode, QuestionNo, CorrectAnswer) VALUES (4, 3, 'A', 7, 'C');
                INSERT INTO StudentResult (ExamId, SchoolId, StudentId, RollNo, ObtainedMark, Status, HasWarning, WarningDetails, ImagePath, RawAnswers, RowVersion, CreatedAt)
                    VALUES (4, 3, 'S1', '1', 40, 'VALID', 1, '{}', 'c:/scans/one.png', '{""1"":""A""}', 'v7', '2025-03-01 10:00:00');
                INSERT INTO TopicStudentResultError (ExamId, SchoolId, ImagePath, Status, ErrorDetail) VALUES (4, 3, 'two.png', 'ERROR', 'Invalid ID');
                INSERT INTO SubscriptionStudentResultError (ExamId, SchoolId, Status, ErrorDetail, ImagePath) VALUES (4, 3, 'ERROR', 'No key', 'three.png');");

        // Opening the service converts this file, and every assertion below reads through that
        // service.
        var db = home.Database();

        Assert.Equal("Ten", db.ExecuteScalar("SELECT ClassName FROM ExamInfo WHERE Id = 4"));
        Assert.Equal(7L, db.ExecuteScalar("SELECT QuestionNumber FROM AnswerSheet WHERE ExamId = 4"));
        var result = db.ExecuteQuery("SELECT * FROM StudentResult").Rows.Cast<System.Data.DataRow>().Single();
        // CreatedAt is compared as text through ToString, so the stored timestamp must survive the
        // rebuild exactly. HasWarning comes back as Int64.
        Assert.Equal(new object[] { "c:/scans/one.png", "{\"1\":\"A\"}", 1L, "v7", "2025-03-01 10:00:00" },
            new[] { result["ImagePath"], result["RawAnswers"], result["HasWarning"], result["RowVersion"], result["CreatedAt"].ToString()! });
        Assert.Equal("Invalid ID", db.ExecuteScalar("SELECT ErrorDetail FROM TopicStudentResultError WHERE ImagePath = 'two.png'"));
        Assert.Equal("No key", db.ExecuteScalar("SELECT ErrorDetail FROM SubscriptionStudentResultError WHERE ImagePath = 'three.png'"));
        // In LIKE, _ matches any single character, so this pattern counts every table whose name
        // ends in Old after at least one other character. None may remain after the rebuild.
        Assert.Equal(0L, db.ExecuteScalar("SELECT COUNT(*) FROM sqlite_master WHERE name LIKE '%_Old'"));
    }
}

public class ExamRepositoryServiceTests
{
    [Fact]
    public async Task Exam_is_created_found_updated_and_deleted_with_its_keys_results_and_errors()
    {
        using var home = new TempHome();
        var db = home.Database();
        var exams = new ExamRepositoryService(db);

        // CreateExamAsync returns the new exam's id, which the later calls use.
        int id = await exams.CreateExamAsync("2026", "Final", "Ten", "Math", 0.25, 11, 50, 2, 1, 0, 0, "Term");
        Assert.True(await exams.ExistsAsync(11, "2026", "Final", "Ten", "Math", null, "Term"));
        // Exists with the exam's own id as excludeId is false, because the only matching row is
        // the one excluded.
        Assert.False(await exams.ExistsAsync(11, "2026", "Final", "Ten", "Math", id, "Term"));

        await exams.UpdateExamAsync(id, "2026", "Final", "Ten", "Physics", 0.5, 11, 60, 4, 2, 0, 0);
        var row = (await exams.GetExamsByTypeAsync(11, "Term")).Rows[0];
        Assert.Equal("Physics", row["SubjectName"]);
        // Convert.ToInt64 accepts whichever integer type the column is read as.
        Assert.Equal(60L, Convert.ToInt64(row["TotalQuestions"]));

        // An answer key, a result and an error row are added, so the delete below must clear four
        // tables for school 11.
        await db.ExecuteNonQueryAsync($"INSERT INTO AnswerSheet (ExamId, SchoolId, SetCode, QuestionNumber, CorrectAnswer) VALUES ({id}, 11, 'A', 1, 'B')");
        await db.ExecuteNonQueryAsync($"INSERT INTO StudentResult (ExamId, SchoolId, StudentId) VALUES ({id}, 11, 'S1')");
        var errors = new ErrorRepositoryService(db);
        await errors.UpsertErrorsBatchAsync("StudentResultError", id, 11, new() { new StudentErrorBatchItem { FilePath = "a.png" } });

        await exams.DeleteExamAsync(id, 11);

        // Each of the four tables must have no row left for school 11.
        foreach (var table in new[] { "ExamInfo", "AnswerSheet", "StudentResult", "StudentResultError" })
            Assert.Equal(0L, db.ExecuteScalar($"SELECT COUNT(*) FROM {table} WHERE SchoolId = 11"));
    }
}

public class ErrorRepositoryServiceTests
{
    /// <summary>
    /// Each data row names a table together with its key, path and remarks columns, the same pairs
    /// ErrorRepositoryService picks for that table.
    /// </summary>
    [Theory]
    [InlineData("StudentResultError", "Id", "FilePath", "Remarks")]
    [InlineData("TopicStudentResultError", "DbId", "ImagePath", "ErrorDetail")]
    [InlineData("SubscriptionStudentResultError", "DbId", "ImagePath", "ErrorDetail")]
    public async Task Errors_are_upserted_read_and_deleted_per_table(string table, string pk, string pathCol, string remarksCol)
    {
        using var home = new TempHome();
        var db = home.Database();
        var repo = new ErrorRepositoryService(db);
        // Exams 5 and 6 are given rows in ExamInfo before any error row refers to them.
        db.ExecuteNonQuery("INSERT INTO ExamInfo (Id, SchoolId, ExamName) VALUES (5, 9, 'One'), (6, 9, 'Two')");
        var first = new StudentErrorBatchItem { FilePath = "one.png", StudentId = "101", RollNo = "1", SetCode = "A", Remarks = "Invalid ID", RawAnswersJson = "{\"1\":\"A\"}", TotalBubbleFillup = 9, HasWarning = 1, WarningDetails = "{}" };
        var second = new StudentErrorBatchItem { FilePath = "two.png", Remarks = "No key" };
        // Trace: the first batch inserts one.png and two.png. The second batch finds one.png and
        // updates it, so two rows remain and one.png carries the new remark.
        await repo.UpsertErrorsBatchAsync(table, 5, 9, new() { first, second });
        first.Remarks = "Fixed remark";
        await repo.UpsertErrorsBatchAsync(table, 5, 9, new() { first });

        var rows = (await repo.GetErrorsByExamAsync(table, 5, 9)).Rows.Cast<System.Data.DataRow>().ToList();
        Assert.Equal(2, rows.Count);
        var one = rows.Single(r => (string)r[pathCol] == "one.png");
        Assert.Equal("Fixed remark", one[remarksCol]);
        Assert.Equal("{\"1\":\"A\"}", one["RawAnswers"]);
        Assert.Equal(1L, one["HasWarning"]);
        // Only the subscription table stores TotalBubbleFillup, so the 9 is checked there alone.
        if (table == "SubscriptionStudentResultError") Assert.Equal(9L, one["TotalBubbleFillup"]);

        // Deleting by path removes two.png and leaves one row. Deleting by key then removes
        // one.png and leaves none.
        await repo.DeleteErrorByPathAsync(table, pathCol, 5, 9, "two.png");
        Assert.Single((await repo.GetErrorsByExamAsync(table, 5, 9)).Rows);
        await repo.DeleteErrorByIdAsync(table, pk, Convert.ToInt32(one[pk]));
        Assert.Empty((await repo.GetErrorsByExamAsync(table, 5, 9)).Rows);

        // second is stored for both exam 5 and exam 6. Clearing exam 5 must leave exam 6's row,
        // because the delete is scoped by exam and school.
        await repo.UpsertErrorsBatchAsync(table, 5, 9, new() { second });
        await repo.UpsertErrorsBatchAsync(table, 6, 9, new() { second });
        await repo.ClearErrorsAsync(table, 5, 9);
        Assert.Empty((await repo.GetErrorsByExamAsync(table, 5, 9)).Rows);
        Assert.Single((await repo.GetErrorsByExamAsync(table, 6, 9)).Rows);
    }
}
