/*
 * Exercises the repositories, ApiService and CheckInstituteViewModel through the real dependency
 * container. Each test builds a TempHome, takes services from its provider and disposes both at
 * the end. Result tests also query the SyncQueue table directly, to see which INSERT, UPDATE and
 * DELETE entries each write queued and whether their RowVersion is still current. The API and
 * view-model tests talk to local HTTP endpoints. The view-model test swaps a static endpoint
 * setting and restores it in finally.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using TORLANIX.Data.Repositories;
using TORLANIX.Services;

namespace TORLANIX.Tests;

public class AnswerRepositoryServiceTests
{
    [Fact]
    public async Task Answer_keys_are_kept_per_set_and_saving_a_set_again_replaces_only_that_set()
    {
        using var home = new TempHome();
        using var sp = home.Services();
        var answers = sp.GetRequiredService<IAnswerRepository>();
        // Answer keys hang off a real exam row created through the exam repository.
        int exam = await ResultRepositoryServiceTests.Exam(sp);

        await answers.SaveAnswerKeysAsync(exam, 1, "A", new() { [1] = "A", [2] = "B", [3] = "C" });
        await answers.SaveAnswerKeysAsync(exam, 1, "B", new() { [1] = "D", [2] = "C" });
        await answers.SaveAnswerKeysAsync(exam, 2, "A", new() { [1] = "B" });
        // Re-saving set A in scope 1 replaces its keys outright: question 3 disappears instead of
        // surviving a merge. Set B and scope 2 are untouched.
        await answers.SaveAnswerKeysAsync(exam, 1, "A", new() { [1] = "D", [2] = "A" });

        var keys = await answers.GetAnswerKeysAsync(exam, 1);
        Assert.Equal(new[] { "A", "B" }, keys.Keys.OrderBy(k => k));
        Assert.Equal(new Dictionary<int, string> { [1] = "D", [2] = "A" }, keys["A"]);
        Assert.Equal(new Dictionary<int, string> { [1] = "D", [2] = "C" }, keys["B"]);
        // Scope 2 keeps its own set A.
        Assert.Equal("B", (await answers.GetAnswerKeysAsync(exam, 2))["A"][1]);
    }
}

public class SettingsRepositoryServiceTests
{
    [Fact]
    public async Task Unsaved_settings_give_defaults_and_fill_behaviour_follows_AllowMultipleFills_until_saved()
    {
        using var home = new TempHome();
        using var sp = home.Services();
        var settings = sp.GetRequiredService<ISettingsRepository>();

        // With nothing saved, the defaults are threshold 40, count 0, multiple fills off and
        // behaviour IgnoreIncorrect.
        Assert.Equal(40, await settings.GetOmrThresholdAsync(1, "Subscription"));
        Assert.Equal(0, await settings.GetProcessedOmrCountAsync("Subscription"));
        Assert.False(await settings.GetAllowMultipleFillsAsync(1, "Subscription"));
        Assert.Equal("IgnoreIncorrect", await settings.GetMultipleFillsBehaviorAsync(1, "Subscription"));

        await settings.SetAllowMultipleFillsAsync(1, "Subscription", true);
        // Turning multiple fills on changes the behaviour read back to ShowInCorrection, without
        // any behaviour being stored.
        Assert.Equal("ShowInCorrection", await settings.GetMultipleFillsBehaviorAsync(1, "Subscription"));

        await settings.SetMultipleFillsBehaviorAsync(1, "Subscription", "IgnoreIncorrect");
        // An explicitly saved behaviour takes precedence over the one derived from
        // AllowMultipleFills.
        Assert.Equal("IgnoreIncorrect", await settings.GetMultipleFillsBehaviorAsync(1, "Subscription"));
    }

    [Fact]
    public async Task Saved_settings_are_read_back_per_school_and_type_and_processed_counts_add_up()
    {
        using var home = new TempHome();
        using var sp = home.Services();
        var settings = sp.GetRequiredService<ISettingsRepository>();

        await settings.SetOmrThresholdAsync(1, "Topic", 55);
        // A second save overwrites the first: 55, then 60, reads back 60.
        await settings.SetOmrThresholdAsync(1, "Topic", 60);
        await settings.SetAllowMultipleFillsAsync(2, "Topic", true);
        // Counts accumulate per type: 3 + 2 = 5, while Subscription stays at 0.
        await settings.IncrementProcessedOmrCountAsync("Topic", 3);
        await settings.IncrementProcessedOmrCountAsync("Topic", 2);

        Assert.Equal(60, await settings.GetOmrThresholdAsync(1, "Topic"));
        // A different school or type gets the default of 40, not the 60 saved for school 1 and
        // Topic.
        Assert.Equal(40, await settings.GetOmrThresholdAsync(2, "Topic"));
        Assert.Equal(40, await settings.GetOmrThresholdAsync(1, "Subscription"));
        Assert.True(await settings.GetAllowMultipleFillsAsync(2, "Topic"));
        Assert.False(await settings.GetAllowMultipleFillsAsync(1, "Topic"));
        Assert.Equal(5, await settings.GetProcessedOmrCountAsync("Topic"));
        Assert.Equal(0, await settings.GetProcessedOmrCountAsync("Subscription"));
    }
}

public class ResultRepositoryServiceTests
{
    /// <summary>
    /// Creates an exam from fixed arguments and returns its id. Each call adds a new exam.
    /// </summary>
    internal static Task<int> Exam(IServiceProvider sp) =>
        sp.GetRequiredService<IExamRepository>().CreateExamAsync("2026", "Final", "Ten", "Math", 0, 1, 50, 1, 1, 0, 0, "Subscription");

    /// <summary>
    /// CorrectAnswers is the obtained mark truncated to an int; for example, 45.0 gives 45.
    /// </summary>
    static StudentResultBatchItem Item(string id, string roll, double obtained, string raw = "") => new()
    {
        StudentId = id, RollNo = roll, StudentName = "N" + id, SetCode = "A", TotalMark = 50, ObtainedMark = obtained,
        CorrectAnswers = (int)obtained, Status = "VALID", RawAnswers = raw
    };

    // Action:RecordId:Table:IsSynced:1 when the queued RowVersion is the row's current one (or the row is gone)
    static string Queue(IDatabaseService db) => string.Join(",", db.ExecuteQuery(
        "SELECT q.ActionType, q.RecordId, q.TableType, q.IsSynced, q.RowVersion = COALESCE(r.RowVersion, q.RowVersion) AS Current FROM SyncQueue q LEFT JOIN StudentResult r ON r.Id = q.RecordId ORDER BY q.Id")
        .Rows.Cast<System.Data.DataRow>().Select(r => $"{r[0]}:{r[1]}:{r[2]}:{r[3]}:{r[4]}"));

    [Fact]
    public async Task Batch_inserts_then_updates_by_StudentId_within_the_exam_keeps_raw_answers_and_queues_one_sync_per_row()
    {
        using var home = new TempHome();
        using var sp = home.Services();
        var results = sp.GetRequiredService<IResultRepository>();
        int exam = await Exam(sp), other = await Exam(sp);
        var db = sp.GetRequiredService<IDatabaseService>();

        // The first batch inserts S1, with raw answers ABCD, and S2 as rows 1 and 2.
        await results.UpsertResultsBatchAsync(exam, 1, new() { Item("S1", "1", 40, "ABCD"), Item("S2", "2", 30) });
        // The same StudentId in the same exam updates row 1 to roll 9 and mark 45. Its empty
        // RawAnswers leaves ABCD in place.
        await results.UpsertResultsBatchAsync(exam, 1, new() { Item("S1", "9", 45) });
        // The same StudentId in another exam becomes a new row, Id 3, so matching is scoped to the
        // exam.
        await results.UpsertResultsBatchAsync(other, 1, new() { Item("S1", "1", 10) });

        var saved = (await results.GetSavedResultsAsync(exam, 1)).Rows;
        Assert.Equal(2, saved.Count);
        // Rows come back with S2 (Id 2) ahead of S1 (Id 1).
        Assert.Equal(new object[] { 2, "S2", "2", 30.0 }, new[] { saved[0]["Id"], saved[0]["StudentId"], saved[0]["RollNo"], saved[0]["ObtainedMark"] });
        Assert.Equal(new object[] { 1, "S1", "9", 45.0, "ABCD" }, new[] { saved[1]["Id"], saved[1]["StudentId"], saved[1]["RollNo"], saved[1]["ObtainedMark"], saved[1]["RawAnswers"] });
        Assert.Equal(1, (await results.GetSavedResultsAsync(other, 1)).Rows.Count);
        // The update moves row 1 to a new RowVersion, so its original INSERT entry reads stale (0)
        // while the UPDATE entry is current. No entry is marked synced.
        Assert.Equal("INSERT:1:StudentResult:0:0,INSERT:2:StudentResult:0:1,UPDATE:1:StudentResult:0:1,INSERT:3:StudentResult:0:1", Queue(db));
    }

    [Theory]
    [InlineData(true, 1)]
    [InlineData(false, 2)]
    public async Task Batch_finds_the_existing_row_by_roll_only_when_identifying_by_roll(bool identifyByRoll, int rows)
    {
        using var home = new TempHome();
        using var sp = home.Services();
        var results = sp.GetRequiredService<IResultRepository>();
        int exam = await Exam(sp);

        // Two different StudentIds share roll 7. With identifyByRoll, the second batch updates the
        // first row, leaving one row that now holds S9; otherwise a second row is inserted.
        await results.UpsertResultsBatchAsync(exam, 1, new() { Item("S1", "7", 40) }, identifyByRoll);
        await results.UpsertResultsBatchAsync(exam, 1, new() { Item("S9", "7", 20) }, identifyByRoll);

        var saved = (await results.GetSavedResultsAsync(exam, 1)).Rows.Cast<System.Data.DataRow>().Select(r => r["StudentId"]).ToList();
        Assert.Equal(rows, saved.Count);
        Assert.Contains("S9", saved);
    }

    [Theory]
    [InlineData(0, 40.0, 40)]
    [InlineData(50, 25.0, 25)]
    public async Task Single_update_changes_identity_always_and_marks_only_with_a_total_mark(double totalMark, double obtained, int correct)
    {
        using var home = new TempHome();
        using var sp = home.Services();
        var results = sp.GetRequiredService<IResultRepository>();
        int exam = await Exam(sp);
        var db = sp.GetRequiredService<IDatabaseService>();
        await results.UpsertResultsBatchAsync(exam, 1, new() { Item("S1", "7", 40, "ABCD") });

        // Updates row 1 by Id. Identity fields and remarks change in both cases, but the marks
        // change only when totalMark is non-zero. With 0, the row keeps 40 and 40; with 50, it
        // takes 25 and 25. RawAnswers is left alone.
        await results.UpdateSingleResultByIdAsync(1, "S2", "8", "B", totalMark, 25, 25, 3, 0.5, "VALID", "edited");

        var row = (await results.GetSavedResultsAsync(exam, 1)).Rows[0];
        Assert.Equal(new object[] { "S2", "8", "B", "edited", obtained, correct, "ABCD" },
            new[] { row["StudentId"], row["RollNo"], row["SetCode"], row["Remarks"], row["ObtainedMark"], row["CorrectAnswers"], row["RawAnswers"] });
        // As in the batch test, the update leaves the INSERT entry stale.
        Assert.Equal("INSERT:1:StudentResult:0:0,UPDATE:1:StudentResult:0:1", Queue(db));
    }

    [Fact]
    public async Task Single_delete_removes_only_that_row_and_queues_a_delete()
    {
        using var home = new TempHome();
        using var sp = home.Services();
        var results = sp.GetRequiredService<IResultRepository>();
        int exam = await Exam(sp);
        var db = sp.GetRequiredService<IDatabaseService>();
        await results.UpsertResultsBatchAsync(exam, 1, new() { Item("S1", "1", 40), Item("S2", "2", 30) });

        // The call returns the number of rows deleted, here 1.
        Assert.Equal(1, await results.DeleteSingleResultByIdAsync(1));

        Assert.Equal("S2", Assert.Single((await results.GetSavedResultsAsync(exam, 1)).Rows.Cast<System.Data.DataRow>())["StudentId"]);
        // Both INSERT entries read current: row 2 never changed and row 1 no longer exists. The
        // DELETE entry comes last.
        Assert.Equal("INSERT:1:StudentResult:0:1,INSERT:2:StudentResult:0:1,DELETE:1:StudentResult:0:1", Queue(db));
    }
}

public class ApiServiceTests
{
    [Theory]
    [InlineData(true, 1)]
    [InlineData(false, 2)]
    public async Task Post_sends_json_with_api_key_and_answers_a_repeat_from_cache_only_when_asked(bool useCache, int requests)
    {
        // Binding port 0 lets the OS choose a free port. The probe is stopped so HttpListener can
        // take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        var seen = new List<string>();
        // A background server records each request's method, content type, X-API-Key header and
        // body. It answers reply-N, where N is the number of requests seen so far, and serves at
        // most five.
        _ = Task.Run(async () =>
        {
            while (seen.Count < 5)
            {
                var ctx = await listener.GetContextAsync();
                using (var reader = new StreamReader(ctx.Request.InputStream))
                    seen.Add($"{ctx.Request.HttpMethod} {ctx.Request.ContentType} {ctx.Request.Headers["X-API-Key"]} {await reader.ReadToEndAsync()}");
                await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("reply-" + seen.Count));
                ctx.Response.Close();
            }
        });
        try
        {
            using var home = new TempHome();
            using var sp = home.Services();
            var api = sp.GetRequiredService<IApiService>();
            var body = new { SchoolId = 7, ExamName = "Final" };

            // With the cache on, the repeated identical POST is answered locally (reply-1, one
            // request). Without it, the server sees the repeat and answers reply-2.
            Assert.Equal("reply-1", await api.PostAsync(url + "exam", body, useCache));
            Assert.Equal("reply-" + requests, await api.PostAsync(url + "exam", body, useCache));
            Assert.Equal(requests, seen.Count);
            // Each body arrives as compact JSON with the UTF-8 JSON content type and the API key
            // header.
            Assert.All(seen, s => Assert.Equal("POST application/json; charset=utf-8 test-api-key {\"SchoolId\":7,\"ExamName\":\"Final\"}", s));

            // A different body is not answered from the cache, so it reaches the server as request
            // number requests + 1.
            Assert.Equal("reply-" + (requests + 1), await api.PostAsync(url + "exam", new { SchoolId = 8 }, useCache));
        }
        finally
        {
            listener.Stop();
            listener.Close();
        }
    }
}

public class CheckInstituteViewModelTests
{
    [Fact]
    public async Task An_unreachable_school_info_service_is_shown_as_an_error_not_as_not_enrolled()
    {
        using var home = new TempHome();
        using var sp = home.Services();
        var saved = Config.ApiEndpoints.OmrServiceBase;
        // Points the school info service at a local port the test treats as unreachable. The
        // setting is static, hence the restore in finally.
        Config.ApiEndpoints.OmrServiceBase = "http://127.0.0.1:9";
        try
        {
            var vm = sp.GetRequiredService<ViewModels.Common.CheckInstituteViewModel>();
            vm.SchoolId = "5001";

            // The failed connection must show as an Error: status rather than a not-enrolled
            // result, and IsNotChecking must be true again afterwards.
            await vm.ConnectCommand.ExecuteAsync(null);

            Assert.StartsWith("Error: ", vm.StatusMessage);
            Assert.True(vm.IsNotChecking);
        }
        finally
        {
            Config.ApiEndpoints.OmrServiceBase = saved;
        }
    }
}
