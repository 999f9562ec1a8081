/*
 * Tests two view models over a database in a fresh temp folder. One test checks that an exam row
 * whose mark columns are NULL is listed with marks 0, 1 and 0. The other checks that setting the
 * syncing and browse flags raises change notifications for their inverse properties.
 */
using Microsoft.Extensions.DependencyInjection;
using TORLANIX.Services;
using TORLANIX.ViewModels.Traditional;

namespace TORLANIX.Tests;

public class TestOmrViewModelTests
{
    [Fact]
    public async Task Exams_with_empty_mark_columns_are_listed_with_the_default_marks()
    {
        using var home = new TempHome();
        using var sp = home.Services();
        sp.GetRequiredService<IDatabaseService>().ExecuteNonQuery(
            "INSERT INTO ExamInfo (ExamName, AcademicYear, ClassName, SubjectName, ExamType, SchoolId, TotalQuestions, NegativeMark, DefaultCorrectMarks, SpecialCorrectMarks) VALUES ('Final', '2026', 'Ten', 'Math', 'Term', 11, 40, NULL, NULL, NULL)");
        var vm = sp.GetRequiredService<TestOmrViewModel>();

        vm.Initialize(11);
        // Initialize is not awaited, so the test polls up to 50 times at 20 ms, about one second,
        // until a second entry appears. It then reads that second entry as the inserted exam.
        for (int i = 0; i < 50 && vm.Exams.Count < 2; i++) await Task.Delay(20);

        var exam = vm.Exams[1];
        Assert.Equal(("[2026] Final - Ten (Math)", 0.0, 1.0, 0.0), (exam.DisplayText, exam.NegativeMark, exam.DefaultCorrectMarks, exam.SpecialCorrectMarks));
    }
}

public class TopicResultProcessViewModelTests
{
    [Fact]
    public void Browse_and_sync_flags_notify_their_inverses()
    {
        using var home = new TempHome();
        using var sp = home.Services();
        var vm = sp.GetRequiredService<TopicResultProcessViewModel>();
        var changed = new List<string?>();
        vm.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        vm.IsSyncing = true;
        vm.IsBrowseEnabled = false;

        Assert.Contains(nameof(vm.IsNotSyncing), changed);
        Assert.Contains(nameof(vm.IsNotChecking), changed);
    }
}
