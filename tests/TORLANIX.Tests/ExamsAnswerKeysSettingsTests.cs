/*
 * Drives the traditional and subscription view models for exams, answer keys and dropdown settings
 * against a real database from TempHome and its service provider. Each test seeds exams and keys
 * through the repositories, initializes a view model for one school id, then asserts on its bound
 * lists, filters and commands. School ids 11 and 12 stand for ordinary schools, and 5001 is used
 * as the subscription school. HeldAnswerQueries wraps the database service so that answer queries
 * for chosen exams can be delayed or made to fail. This lets the tests check that a view model
 * ignores answers arriving for an exam that is no longer selected.
 */
using System.Data;
using System.Reflection;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using TORLANIX.Data.Repositories;
using TORLANIX.Services;
using TORLANIX.ViewModels.Traditional;

namespace TORLANIX.Tests;

public class AddExamViewModelTests
{
    /// <summary>
    /// Seeds five exams: for school 11, a Term exam (2026 Final, Ten, Math) and a Topic exam (2025
    /// Weekly [50%], Nine, English); one exam for school 12; and a Subscription exam and a Term
    /// exam for school 5001. It also adds a Physics subject row for schools 11 and 5001. The
    /// brackets and percent sign in Weekly [50%] are there for the search test.
    /// </summary>
    private static async Task<AddExamViewModel> ListedAsync(ServiceProvider sp, int schoolId)
    {
        var exams = sp.GetRequiredService<IExamRepository>();
        await exams.CreateExamAsync("2026", "Final", "Ten", "Math", 0.25, 11, 50, 2, 1, 0, 0, "Term");
        await exams.CreateExamAsync("2025", "Weekly [50%]", "Nine", "English", 0, 11, 20, 1, 1, 0, 0, "Topic");
        await exams.CreateExamAsync("2026", "Final", "Ten", "Biology", 0, 12, 20, 1, 1, 0, 0, "Term");
        await exams.CreateExamAsync("2026", "Model", "Ten", "Chemistry", 0, 5001, 20, 1, 1, 0, 0, "Subscription");
        await exams.CreateExamAsync("2026", "Old", "Ten", "History", 0, 5001, 20, 1, 1, 0, 0, "Term");
        sp.GetRequiredService<IDatabaseService>().ExecuteNonQuery("INSERT INTO Subjects (SubjectName, SchoolId) VALUES ('Physics', 11), ('Physics', 5001)");
        var vm = sp.GetRequiredService<AddExamViewModel>();
        vm.Initialize(schoolId);
        await vm.LoadDropdownsAsync();
        return vm;
    }

    [Fact]
    public async Task Exams_are_listed_with_their_dropdowns_filtered_and_a_new_form_opened()
    {
        using var home = new TempHome();
        using var sp = home.Services();
        var vm = await ListedAsync(sp, 11);

        // School 11 owns two of the five exams. Its subjects merge the two exams' subjects with
        // the Physics row in sorted order, and the filter list puts All first.
        Assert.Equal(2, vm.ExamsView.Count);
        Assert.Equal(new[] { "English", "Math", "Physics" }, vm.Subjects);
        Assert.Equal(new[] { "All", "English", "Math", "Physics" }, vm.FilterSubjects);
        // DisplayLastDate must be two digits, two digits and a four-digit year joined by hyphens.
        Assert.Matches(@"^\d{2}-\d{2}-\d{4}$", vm.ExamsView[0]["DisplayLastDate"].ToString());

        // Term plus class Ten leaves only the Math exam. Adding the subject English then matches
        // nothing, and reset brings both exams back.
        vm.SelectedFilterExamType = "Term";
        vm.SelectedFilterClass = "Ten";
        Assert.Equal("Math", Assert.Single(vm.ExamsView.Cast<DataRowView>())["SubjectName"]);
        vm.SelectedFilterSubject = "English";
        Assert.Empty(vm.ExamsView);
        vm.ResetFilterCommand.Execute(null);
        Assert.Equal(2, vm.ExamsView.Count);

        vm.AddExamCommand.Execute(null);
        Assert.True(vm.IsFormVisible);
        Assert.Equal("2025", vm.SelectedAcademicYear);
    }

    /// <summary>
    /// tEN matches class Ten in any case, and only the Math exam has that class. [50%] must match
    /// the name Weekly [50%] as plain text, even though brackets and percent are special in
    /// DataView filter expressions. o'brien* contains a quote and a star and must match nothing
    /// without throwing.
    /// </summary>
    [Theory]
    [InlineData("tEN", 1)]
    [InlineData("[50%]", 1)]
    [InlineData("o'brien*", 0)]
    public async Task Search_text_is_matched_literally_and_case_blind(string search, int listed)
    {
        using var home = new TempHome();
        using var sp = home.Services();
        var vm = await ListedAsync(sp, 11);

        vm.SearchText = search;

        Assert.Equal(listed, vm.ExamsView.Count);
    }

    [Fact]
    public async Task Subscription_school_lists_only_its_subscription_exams()
    {
        using var home = new TempHome();
        using var sp = home.Services();
        var vm = await ListedAsync(sp, 5001);

        // School 5001 has one Subscription and one Term exam, and only the Subscription one may be
        // listed. History, the Term exam's subject, is left out of Subjects, while the Physics row
        // stays.
        Assert.Equal("Model", Assert.Single(vm.ExamsView.Cast<DataRowView>())["ExamName"]);
        Assert.Equal(new[] { "Chemistry", "Physics" }, vm.Subjects);
        // The exam type picker is hidden, and the filter offers only All and Subscription.
        Assert.False(vm.IsExamTypeVisible);
        Assert.Equal(new[] { "All", "Subscription" }, vm.FilterExamTypes);
    }

    // The warning or success Alert at the end of a save needs WPF.
    private static async Task SavedAsync(Func<Task> save)
    {
        // Only FileNotFoundException is swallowed, so any other exception from the save still
        // fails the test. Whatever the save wrote before the alert stays in the database.
        try { await save(); } catch (FileNotFoundException) { }
    }

    [Fact]
    public async Task Save_refuses_the_placeholder_counts_and_keeps_an_edited_exam_type()
    {
        using var home = new TempHome();
        using var sp = home.Services();
        var db = sp.GetRequiredService<IDatabaseService>();
        var vm = await ListedAsync(sp, 11);
        // The new form leaves the question and mark counts at their placeholder text, so the save
        // must insert nothing.
        vm.AddExamCommand.Execute(null);
        (vm.SelectedExamName, vm.SelectedClass, vm.SelectedSubject) = ("Mid", "Ten", "Math");

        await SavedAsync(() => vm.SaveExamCommand.ExecuteAsync(null));
        // School 11 still has two exams, so the half-filled form was refused.
        Assert.Equal(2L, db.ExecuteScalar("SELECT COUNT(*) FROM ExamInfo WHERE SchoolId = 11"));

        var final = vm.ExamsView.Cast<DataRowView>().Single(r => (string)r["SubjectName"] == "Math");
        // _editingExamId is private; setting it by reflection puts the form into editing the Final
        // exam without going through the edit command.
        typeof(AddExamViewModel).GetField("_editingExamId", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(vm, Convert.ToInt32(final["Id"]));
        (vm.SelectedAcademicYear, vm.SelectedExamName, vm.TotalQuestionsText, vm.DefaultCorrectMarksText, vm.SelectedExamType) = ("2026", "Final", "50", "1", "Topic");
        // The edit changes the exam type to Topic, and the stored row must take that type.
        await SavedAsync(() => vm.SaveExamCommand.ExecuteAsync(null));
        Assert.Equal("Topic", db.ExecuteScalar($"SELECT ExamType FROM ExamInfo WHERE Id = {final["Id"]}"));
    }

    [Fact]
    public async Task Subscription_save_of_a_duplicate_creates_no_master_rows()
    {
        using var home = new TempHome();
        using var sp = home.Services();
        await ListedAsync(sp, 5001);
        // The subscription view model is resolved on its own and given the same values as the
        // seeded Model exam, so this save is a duplicate.
        var vm = sp.GetRequiredService<ViewModels.Subscription.AddExamViewModel>();
        vm.Initialize(5001);
        (vm.SelectedAcademicYear, vm.SelectedExamName, vm.SelectedClass, vm.SelectedSubject, vm.TotalQuestionsText, vm.DefaultCorrectMarksText) = ("2026", "Model", "Ten", "Chemistry", "20", "1");

        await SavedAsync(() => vm.SaveExamCommand.ExecuteAsync(null));

        var db = sp.GetRequiredService<IDatabaseService>();
        // No AcademicYears row exists for 5001 and there is still a single Model exam, so the
        // duplicate is refused before any master row is written.
        Assert.Equal(0L, db.ExecuteScalar("SELECT COUNT(*) FROM AcademicYears WHERE SchoolId = 5001"));
        Assert.Equal(1L, db.ExecuteScalar("SELECT COUNT(*) FROM ExamInfo WHERE SchoolId = 5001 AND ExamName = 'Model'"));
    }
}

/// <summary>Holds the answer query of one exam until released, and fails that of another.</summary>
public class HeldAnswerQueries : DispatchProxy
{
    /// <summary>
    /// The real service that receives every call not intercepted, and that HeldAsync queries once
    /// released.
    /// </summary>
    public IDatabaseService Inner = null!;
    /// <summary>
    /// The exam ids whose answer queries are delayed and failed, in that order.
    /// </summary>
    public int HeldExamId, FailingExamId;
    /// <summary>
    /// The test completes this to let the held query run.
    /// </summary>
    public readonly TaskCompletionSource Release = new();

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        // The exam id is read from a parameter named @Id in the second argument. A call whose
        // second argument is not a parameter list, or whose @Id is not a boxed int, gets null and
        // passes straight through.
        var id = (args?.ElementAtOrDefault(1) as IEnumerable<SqliteParameter>)?.FirstOrDefault(p => p.ParameterName == "@Id")?.Value;
        // The failing id gets an already faulted task carrying a database-is-locked
        // SqliteException. The held id gets a task that waits for Release.
        if (method!.Name == nameof(IDatabaseService.ExecuteQueryAsync) && id is int examId && (examId == HeldExamId || examId == FailingExamId))
            return examId == FailingExamId ? Task.FromException<DataTable>(new SqliteException("database is locked", 5)) : HeldAsync((string)args![0]!, (IEnumerable<SqliteParameter>)args[1]!);
        // Every other call is passed on to Inner by reflection.
        return method.Invoke(Inner, args);
    }

    private async Task<DataTable> HeldAsync(string sql, IEnumerable<SqliteParameter> parameters)
    {
        // Awaiting Release first means the real query starts only after the test has already moved
        // on to another exam.
        await Release.Task;
        return await Inner.ExecuteQueryAsync(sql, parameters);
    }
}

public class AnswerSheetViewModelTests
{
    [Fact]
    public async Task Saved_keys_are_shown_per_set_and_follow_the_selected_exam()
    {
        using var home = new TempHome();
        using var sp = home.Services();
        var exams = sp.GetRequiredService<IExamRepository>();
        var keys = sp.GetRequiredService<IAnswerRepository>();
        // twoSets has two set codes, oneSet has one and noKeys has three, and each exam has three
        // questions.
        int twoSets = await exams.CreateExamAsync("2026", "Final", "Ten", "Math", 0, 11, 3, 2, 1, 0, 0, "Term");
        int oneSet = await exams.CreateExamAsync("2026", "Weekly", "Ten", "Math", 0, 11, 3, 1, 1, 0, 0, "Topic");
        int noKeys = await exams.CreateExamAsync("2025", "Mid", "Nine", "Math", 0, 11, 3, 3, 1, 0, 0, "Term");
        // ExamType is cleared for noKeys, yet the display text below still shows it as Term.
        sp.GetRequiredService<IDatabaseService>().ExecuteNonQuery($"UPDATE ExamInfo SET ExamType = NULL WHERE Id = {noKeys}");
        // Set A's keys are given out of order, yet the grid lists them by question number as A
        // then B.
        await keys.SaveAnswerKeysAsync(twoSets, 11, "A", new() { [2] = "B", [1] = "A" });
        await keys.SaveAnswerKeysAsync(twoSets, 11, "B", new() { [1] = "C", [2] = "D", [3] = "A" });
        await keys.SaveAnswerKeysAsync(oneSet, 11, "A", new() { [1] = "D" });
        var vm = sp.GetRequiredService<AnswerSheetViewModel>();
        vm.Initialize(11);
        await vm.LoadExamsAsync();

        // An entry with id -1 comes first and is the one selected on load.
        Assert.Equal(new[] { -1, twoSets, oneSet, noKeys }, vm.Exams.Select(e => e.Id));
        Assert.Equal("2026 | Weekly | Ten | Math (Topic)", vm.Exams[2].DisplayText);
        Assert.Equal("2025 | Mid | Nine | Math (Term)", vm.Exams[3].DisplayText);
        Assert.Equal(-1, vm.SelectedExam!.Id);

        vm.SelectedExam = vm.Exams[1];
        // Each saved set shows its key count in brackets, and set A is shown first.
        Assert.Equal(new[] { "Set A (2)", "Set B (3)" }, vm.AvailableSets.Select(s => s.DisplayName));
        Assert.Equal(new[] { "A", "B" }, vm.AnswersGridData.Select(r => r.CorrectAnswer));
        vm.SelectSetCommand.Execute("B");
        Assert.Equal(new[] { "C", "D", "A" }, vm.AnswersGridData.Select(r => r.CorrectAnswer));

        vm.SelectedExam = vm.Exams[2];
        Assert.Equal("A", vm.CurrentSet);
        Assert.True(Assert.Single(vm.AvailableSets).IsChecked);
        Assert.Equal("D", Assert.Single(vm.AnswersGridData).CorrectAnswer);

        vm.SelectedExam = vm.Exams[3];
        // An exam with no saved keys lists one set per set code, here three, without counts; the
        // grid is empty and the bulk panel is open.
        Assert.Equal(new[] { "Set A", "Set B", "Set C" }, vm.AvailableSets.Select(s => s.DisplayName));
        Assert.Empty(vm.AnswersGridData);
        Assert.True(vm.IsBulkPanelVisible);

        // Back on the -1 entry, there are no sets and the bulk panel is hidden.
        vm.SelectedExam = vm.Exams[0];
        Assert.Empty(vm.AvailableSets);
        Assert.False(vm.IsBulkPanelVisible);
    }

    /// <summary>
    /// Runs against both the traditional and the subscription answer sheet view models, each with
    /// its own school id and exam type.
    /// </summary>
    [Theory]
    [InlineData(typeof(AnswerSheetViewModel), 11, "Term")]
    [InlineData(typeof(ViewModels.Subscription.AnswerSheetViewModel), 5001, "Subscription")]
    public async Task A_late_or_failed_key_load_never_shows_another_exams_keys(Type viewModel, int schoolId, string examType)
    {
        using var home = new TempHome();
        using var sp = home.Services();
        var exams = sp.GetRequiredService<IExamRepository>();
        var keys = sp.GetRequiredService<IAnswerRepository>();
        int late = await exams.CreateExamAsync("2026", "Final", "Ten", "Math", 0, schoolId, 3, 1, 1, 0, 0, examType);
        int shown = await exams.CreateExamAsync("2026", "Weekly", "Ten", "Math", 0, schoolId, 3, 1, 1, 0, 0, examType);
        int failing = await exams.CreateExamAsync("2025", "Mid", "Nine", "Math", 0, schoolId, 3, 1, 1, 0, 0, examType);
        await keys.SaveAnswerKeysAsync(late, schoolId, "A", new() { [1] = "B", [2] = "C" });
        await keys.SaveAnswerKeysAsync(shown, schoolId, "A", new() { [1] = "D" });
        // DispatchProxy.Create builds an IDatabaseService backed by HeldAnswerQueries, and casting
        // through object gives access to its fields.
        var database = DispatchProxy.Create<IDatabaseService, HeldAnswerQueries>();
        var held = (HeldAnswerQueries)(object)database;
        (held.Inner, held.HeldExamId, held.FailingExamId) = (sp.GetRequiredService<IDatabaseService>(), late, failing);
        // ActivatorUtilities uses the proxy for the database argument and the container for the
        // rest, so only the view model under test sees the held and failed queries. dynamic lets
        // one test body drive both view model types.
        dynamic vm = ActivatorUtilities.CreateInstance(sp, viewModel, database);
        vm.Initialize(schoolId);
        await vm.LoadExamsAsync();
        IEnumerable<dynamic> Answers() => ((IEnumerable<object>)vm.AnswersGridData).Cast<dynamic>();
        dynamic Exam(int id) => ((IEnumerable<dynamic>)vm.Exams).Single(e => e.Id == id);

        // late is selected first and its query stays held. shown is selected next, and only then
        // is late released, so late's answers arrive after shown's.
        await Task.Run(() =>
        {
            vm.SelectedExam = Exam(late);
            vm.SelectedExam = Exam(shown);
            held.Release.SetResult();
        });
        vm.SelectSetCommand.Execute("A");
        // Only shown's single D answer may be in the grid, not late's two answers.
        Assert.Equal("D", Assert.Single(Answers()).CorrectAnswer);

        // The failing exam's query faults, and the grid must then be empty rather than still
        // holding shown's answers.
        vm.SelectedExam = Exam(failing);
        vm.SelectSetCommand.Execute("A");
        Assert.Empty(Answers());
    }
}

public class DropdownSettingsViewModelTests
{
    [Fact]
    public async Task Master_lists_load_from_the_database_and_empty_ones_are_seeded_from_exams()
    {
        using var home = new TempHome();
        using var sp = home.Services();
        var db = sp.GetRequiredService<IDatabaseService>();
        // The year is stored as Y2025, and the test expects it both listed and rewritten in the
        // table as 2025.
        db.ExecuteNonQuery("INSERT INTO AcademicYears (YearName, SchoolId) VALUES ('Y2025', 11)");
        // Six belongs to school 12 and must not appear. Nine sorts before Ten by SortOrder.
        db.ExecuteNonQuery("INSERT INTO Classes (ClassName, SortOrder, SchoolId) VALUES ('Ten', 2, 11), ('Nine', 1, 11), ('Six', 1, 12)");
        // This exam supplies Final. and Math. Exam names and subjects have no rows, so they are
        // expected to be filled from exams with the trailing period dropped. The year list already
        // has a row and does not gain 2026.
        await sp.GetRequiredService<IExamRepository>().CreateExamAsync("2026", "Final.", "Ten", "Math", 0, 11, 3, 1, 1, 0, 0, "Term");
        var vm = sp.GetRequiredService<DropdownSettingsViewModel>();

        vm.Initialize(11);

        Assert.Equal(new[] { "2025" }, vm.Years.Select(i => i.Name));
        Assert.Equal(new[] { "Final" }, vm.ExamNames.Select(i => i.Name));
        Assert.Equal(new[] { "Nine", "Ten" }, vm.Classes.Select(i => i.Name));
        Assert.Equal(new[] { "Math" }, vm.Subjects.Select(i => i.Name));
        // ModalClasses repeats the class list with All in front.
        Assert.Equal(new[] { "All", "Nine", "Ten" }, vm.ModalClasses);
        Assert.Equal("2025", db.ExecuteScalar("SELECT YearName FROM AcademicYears WHERE SchoolId = 11"));
    }

    [Fact]
    public void Load_removes_repeats_but_keeps_same_named_sections_of_other_classes()
    {
        using var home = new TempHome();
        using var sp = home.Services();
        var db = sp.GetRequiredService<IDatabaseService>();
        // a. in class Six counts as a repeat of A in Six once case and the period are ignored,
        // while A in Seven is a separate section.
        db.ExecuteNonQuery("INSERT INTO Sections (SectionName, ClassName, AcademicYear, SchoolId) VALUES ('A', 'Six', '2026', 11), ('A', 'Seven', '2026', 11), ('a.', 'Six', '2026', 11)");
        // Math with a trailing space and math are the same subject, and the double space inside
        // Bangla  1st is reduced to a single space.
        db.ExecuteNonQuery("INSERT INTO Subjects (SubjectName, SchoolId) VALUES ('Math ', 11), ('math', 11), ('Bangla  1st', 11)");
        var vm = sp.GetRequiredService<DropdownSettingsViewModel>();

        vm.Initialize(11);

        Assert.Equal(new[] { "Seven/A", "Six/A" }, vm.Sections.Select(s => $"{s.ClassName}/{s.Name}"));
        Assert.Equal(new[] { "Bangla 1st", "Math" }, vm.Subjects.Select(s => s.Name));
        // Two section rows remain in the table, so loading removes the repeat from the database as
        // well as from the list.
        Assert.Equal(2L, db.ExecuteScalar("SELECT COUNT(*) FROM Sections WHERE SchoolId = 11"));
    }
}
