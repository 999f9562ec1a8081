/*
 * Tests the traditional student list view model on seeded data for school 7: filter dropdowns, the
 * filtered and numbered list, reset, filling the edit and add forms, the delete-class preview, and
 * writing registered names into saved exam results. Loaded seeds the database, runs Initialize and
 * then awaits the dropdown and student loads itself. WriteNamesIntoResults builds on Loaded, adds
 * one exam and five result rows, runs the name-update command and returns a lookup that reads a
 * result row as "Name/Roll".
 */
using Microsoft.Extensions.DependencyInjection;
using TORLANIX.Models;
using TORLANIX.Services;
using TORLANIX.ViewModels.Traditional;

namespace TORLANIX.Tests;

public class StudentListTests
{
    /// <summary>
    /// The seed includes a school 8 row and a 'Y2026' year so the tests can show which rows are
    /// left out. Esha has an empty class name but ClassId 2; Ten is the second class inserted, and
    /// the tests expect her to be treated as Ten.
    /// </summary>
    private const string Seed = @"
        INSERT INTO AcademicYears (YearName, SchoolId) VALUES ('2025', 7), ('2026', 7), ('Y2026', 7), ('2030', 8);
        INSERT INTO Classes (ClassName, SortOrder, SchoolId) VALUES ('Nine', 2, 7), ('Ten', 1, 7);
        INSERT INTO Sections (SectionName, ClassName, AcademicYear, SchoolId) VALUES ('A', 'Ten', '2026', 7), ('B', 'Ten', '2026', 7), ('C', 'Nine', '2026', 7);
        INSERT INTO SubscriptionStudents (StudentId, RollNo, StudentName, AcademicYear, ClassName, SectionName, MobileNo, SchoolId, ClassId) VALUES
            ('1001', '2', 'Amin', '2026', 'Ten', 'A', '01711000000', 7, NULL), ('1002', '10', 'Bela', '2026', 'Ten', 'B', '', 7, NULL),
            ('1003', '9', 'Chayan', '2026', 'Nine', 'C', '', 7, NULL), ('1004', '1', 'Dipa', '2025', 'Ten', 'A', '', 7, NULL),
            ('1005', '3', 'Esha', '2026', '', 'A', '', 7, 2), ('1006', '4', 'Faruk', 'Y2026', 'Nine', 'C', '', 7, NULL),
            ('1009', '5', 'Other School', '2026', 'Ten', 'A', '', 8, NULL);";

    private static async Task<TraditionalStudentListViewModel> Loaded(ServiceProvider sp)
    {
        sp.GetRequiredService<DatabaseService>().ExecuteNonQuery(Seed);
        var vm = sp.GetRequiredService<TraditionalStudentListViewModel>();
        // Initialize stores the school id first; its loads are awaited here, whether or not it gets past the WPF school-id lookup.
        try { vm.Initialize(7); } catch (FileNotFoundException) { }
        await vm.LoadFilterDropdownsAsync();
        vm.LoadLocalStudents();
        return vm;
    }

    private const string Results = @"
        INSERT INTO ExamInfo (Id, ExamName, AcademicYear, ClassName, SubjectName, SchoolId) VALUES (50, 'Final', '2026', 'Ten', 'Math', 7);
        INSERT INTO StudentResult (Id, ExamId, SchoolId, StudentId, RollNo, StudentName) VALUES
            (1, 50, 7, '001001', '', 'scan'), (2, 50, 7, '', '03', 'scan'), (3, 50, 7, '1003', '9', 'scan'), (4, 50, 7, '9999', '77', 'scan'), (5, 50, 7, '', '9', 'scan');";

    private static async Task<Func<int, string>> WriteNamesIntoResults(ServiceProvider sp)
    {
        var vm = await Loaded(sp);
        var db = sp.GetRequiredService<DatabaseService>();
        db.ExecuteNonQuery(Results);
        vm.SelectedExamForNameUpdate = new ExamChoice { Id = 50, AcademicYear = "2026", ClassName = "Ten" };
        // The names are written before the closing Alert, which needs WPF.
        try { await vm.ExecuteUpdateExamNamesCommand.ExecuteAsync(null); } catch (FileNotFoundException) { }
        Assert.False(vm.IsSyncing);
        // The returned lookup joins StudentName and RollNo of one StudentResult row with "/", so
        // an untouched row reads "scan/77".
        return id => string.Join("/", db.ExecuteQuery($"SELECT StudentName, RollNo FROM StudentResult WHERE Id = {id}").Rows[0].ItemArray);
    }

    /// <summary>
    /// Formats the visible list as "Sl:Name" pairs, so one string checks order, serial numbering
    /// and filtering together.
    /// </summary>
    private static string Names(TraditionalStudentListViewModel vm) => string.Join(",", vm.Students.Select(s => $"{s.Sl}:{s.StudentName}"));

    [Fact]
    public async Task Lists_the_school_students_and_filters_by_year_class_section_and_search()
    {
        using var home = new TempHome();
        using var sp = home.Services();
        var vm = await Loaded(sp);

        // 'Y2026' and school 8's '2030' are not offered as years, and the classes follow
        // SortOrder, Ten (1) before Nine (2).
        Assert.Equal(new[] { "All", "2025", "2026" }, vm.FilterAcademicYears);
        Assert.Equal(new[] { "All", "Ten", "Nine" }, vm.FilterClasses);
        vm.SelectedFilterYear = "2026";
        // The 2026 list is ordered by roll as a number, 2, 3, 4, 9, 10, so Bela's "10" comes last.
        // Faruk's 'Y2026' row is still listed under 2026, and Dipa (2025) and the school 8 row are
        // not.
        Assert.Equal("1:Amin,2:Esha,3:Faruk,4:Chayan,5:Bela", Names(vm));
        Assert.Equal(5, vm.TotalStudentsCount);

        // The lowercase "ten" still matches, and the section dropdown narrows to Ten's sections.
        vm.SelectedFilterClass = "ten";
        Assert.Equal(new[] { "All", "A", "B" }, vm.FilterSections);
        Assert.Equal("1:Amin,2:Esha,3:Bela", Names(vm));
        vm.SelectedFilterSection = "A";
        Assert.Equal("1:Amin,2:Esha", Names(vm));
        // Search text is trimmed and matched against the mobile number as well as the name,
        // ignoring case, and the serial numbers restart at 1 for the matches.
        vm.SearchText = " 0171 ";
        Assert.Equal("1:Amin", Names(vm));
        vm.SearchText = "ESH";
        Assert.Equal("1:Esha", Names(vm));
        Assert.Equal(1, vm.TotalStudentsCount);

        await vm.ResetFiltersCommand.ExecuteAsync(null);
        Assert.Equal(("All", "All", "All", ""), (vm.SelectedFilterYear, vm.SelectedFilterClass, vm.SelectedFilterSection, vm.SearchText));
        // After reset, all six school 7 students are counted, including Dipa from 2025.
        Assert.Equal(6, vm.TotalStudentsCount);
    }

    [Fact]
    public async Task Reset_reloads_the_sections_of_all_classes()
    {
        using var home = new TempHome();
        using var sp = home.Services();
        var vm = await Loaded(sp);
        vm.SelectedFilterYear = "2026";
        vm.SelectedFilterClass = "Ten";

        await vm.ResetFiltersCommand.ExecuteAsync(null);

        Assert.Equal(new[] { "All", "A", "B", "C" }, vm.FilterSections);
    }

    [Fact]
    public async Task Edit_and_add_forms_are_filled_from_the_row_and_from_the_filters()
    {
        using var home = new TempHome();
        using var sp = home.Services();
        var vm = await Loaded(sp);
        vm.SelectedFilterYear = "2026";
        var changed = new List<string?>();
        vm.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        var row = vm.Students.Single(s => s.StudentId == "1002");
        vm.OpenEditStudentModalCommand.Execute(row);
        Assert.True(vm.IsAddEditModalOpen);
        Assert.Equal((row.Id, "1002", "10", "Bela", "2026", "Ten", "B", "Edit Student", false),
            (vm.EditingStudentDbId, vm.InputStudentId, vm.InputRollNo, vm.InputStudentName, vm.InputAcademicYear, vm.InputClassName, vm.InputSectionName, vm.AddEditModalTitle, vm.IsStudentIdEditable));
        Assert.Contains(nameof(vm.IsStudentIdEditable), changed);
        Assert.Contains(nameof(vm.AddEditModalTitle), changed);

        vm.SelectedFilterClass = "Nine";
        vm.SelectedFilterSection = "C";
        // The add form is filled from the current year, class and section filters, and its cleared
        // ID field is editable again.
        vm.OpenAddStudentModalCommand.Execute(null);
        Assert.Equal((0, "", "", "2026", "Nine", "C", "Add New Student", true),
            (vm.EditingStudentDbId, vm.InputStudentId, vm.InputStudentName, vm.InputAcademicYear, vm.InputClassName, vm.InputSectionName, vm.AddEditModalTitle, vm.IsStudentIdEditable));
    }

    [Fact]
    public async Task Delete_class_preview_counts_the_students_of_year_class_and_section()
    {
        using var home = new TempHome();
        using var sp = home.Services();
        var vm = await Loaded(sp);

        vm.SelectedDeleteModalYear = "2026";
        Assert.Equal(new[] { "Ten", "Nine" }, vm.DeleteModalClasses);
        // Picking a year auto-selects its first class. Ten counts 3: Amin, Bela, and Esha through
        // her ClassId.
        Assert.Equal(("Ten", 3, true), (vm.SelectedDeleteModalClass, vm.DeleteModalMatchCount, vm.IsDeleteClassActionEnabled));
        Assert.Equal(new[] { "All", "A", "B" }, vm.DeleteModalSections);
        vm.SelectedDeleteModalSection = "B";
        Assert.Equal(1, vm.DeleteModalMatchCount);
        vm.SelectedDeleteModalClass = "Nine";
        // Changing the class resets the section to "All". Nine counts only Chayan, so Faruk's
        // 'Y2026' row is not counted here even though the list shows him under 2026.
        Assert.Equal(("All", 1), (vm.SelectedDeleteModalSection, vm.DeleteModalMatchCount));

        vm.SelectedDeleteModalYear = "2031";
        Assert.Equal(("", 0, false), (vm.SelectedDeleteModalClass, vm.DeleteModalMatchCount, vm.IsDeleteClassActionEnabled));
        Assert.Equal("Please select an Academic Year and Class.", vm.DeleteModalPreviewText);
    }

    [Fact]
    public async Task Registered_names_are_written_into_saved_results_by_id_then_by_roll()
    {
        using var home = new TempHome();
        using var sp = home.Services();
        var row = await WriteNamesIntoResults(sp);

        // Row 1's ID "001001" matches 1001 despite its leading zeros, and the empty roll is filled
        // in. Row 2 is matched by roll "03" as 3 (Esha), and its roll text is kept. Row 3 is
        // matched by ID even though Chayan is in Nine. Row 4 matches nobody and stays as scanned.
        Assert.Equal(new[] { "Amin/2", "Esha/03", "Chayan/9", "scan/77" }, new[] { 1, 2, 3, 4 }.Select(row));
    }

    [Fact]
    public async Task Roll_match_stays_within_the_exam_class()
    {
        using var home = new TempHome();
        using var sp = home.Services();
        var row = await WriteNamesIntoResults(sp);

        // Roll 9 belongs only to Chayan in Nine, while exam 50 is for Ten, so the roll-only row 5
        // stays unchanged.
        Assert.Equal("scan/9", row(5));
    }
}
