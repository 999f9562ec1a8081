/*
 * Checks GradingService.GradeEntry against fixed answer keys. Answers arrive as a dictionary keyed
 * by question number as text, and keys map set code to question to expected answer. Each test
 * compares the counts, marks, status or remarks of the returned result.
 */
using TORLANIX.Data.Enums;
using TORLANIX.Logic;
using TORLANIX.Models;

namespace TORLANIX.Tests;

public class GradingServiceTests
{
    private static readonly Dictionary<string, Dictionary<int, string>> Keys = new()
    {
        ["A"] = new() { [1] = "A", [2] = "B", [3] = "C", [4] = "ALL", [5] = "C/D" },
        ["B"] = new() { [1] = "D" },
    };

    /// <summary>
    /// The defaults give a two-set exam with no negative marking and one mark per correct answer.
    /// </summary>
    private static ExamChoice Exam(int sets = 2, double neg = 0, double perCorrect = 1) =>
        new() { TotalSetCode = sets, NegativeMark = neg, DefaultCorrectMarks = perCorrect };

    /// <summary>
    /// Position gives the question number: Answers("A", "B") yields {"1": "A", "2": "B"}.
    /// </summary>
    private static Dictionary<string, string> Answers(params string[] values) =>
        values.Select((v, i) => (v, i)).ToDictionary(x => (x.i + 1).ToString(), x => x.v);

    [Fact]
    public void Set_code_errors_and_the_single_set_fallback()
    {
        Assert.Equal(ResultStatus.ERROR, GradingService.GradeEntry(null!, Exam(), Keys, "A").Status);
        var mismatch = GradingService.GradeEntry(Answers("", "NONE"), Exam(), Keys, "");
        Assert.StartsWith("Template Mismatch", mismatch.Remarks);
        Assert.Equal("Invalid or unreadable Set Code.", GradingService.GradeEntry(Answers("A"), Exam(), Keys, "ERROR: x").Remarks);
        // With only one set, the unreadable set code EMPTY is graded as set A.
        var single = GradingService.GradeEntry(Answers("A"), Exam(sets: 1), Keys, "EMPTY");
        Assert.Equal(ResultStatus.VALID, single.Status);
        Assert.Equal("A", single.SetCode);
        // Set C has no key, so the result is NO_KEY. Lowercase b still finds set B.
        Assert.Equal(ResultStatus.NO_KEY, GradingService.GradeEntry(Answers("A"), Exam(), Keys, "C").Status);
        Assert.Equal(1, GradingService.GradeEntry(Answers("D"), Exam(), Keys, "b").CorrectCount);
    }

    [Fact]
    public void Counts_all_star_multiple_blank_and_alternative_keys()
    {
        // Q1 matches, Q4's ALL credits even a blank, and D is one of C/D. MULTIPLE on Q2 is wrong,
        // and the blank Q3 counts neither way, giving 3 right and 1 wrong out of 5.
        var r = GradingService.GradeEntry(Answers("A", "MULTIPLE", "", "", "D"), Exam(), Keys, "A");
        Assert.Equal(3, r.CorrectCount);
        Assert.Equal(1, r.WrongCount);
        Assert.Equal(5, r.FullMarks);
    }

    [Fact]
    public void Comma_marks_count_only_when_multiple_fills_are_allowed_and_all_are_in_the_key()
    {
        var answers = Answers("A,B", "B", "C", "", "C,D");
        var strict = GradingService.GradeEntry(answers, Exam(), Keys, "A", allowMultipleFills: false);
        var allowed = GradingService.GradeEntry(answers, Exam(), Keys, "A", allowMultipleFills: true);
        // In strict mode, A,B and C,D are both wrong. When multiple fills are allowed, C,D fits
        // C/D, but A,B still fails because B is not in key A.
        Assert.Equal((3, 2), (strict.CorrectCount, strict.WrongCount));
        Assert.Equal((4, 1), (allowed.CorrectCount, allowed.WrongCount));
    }

    [Fact]
    public void Negative_marks_round_to_even_and_special_marking_adds_a_constant()
    {
        var keys = new Dictionary<string, Dictionary<int, string>> { ["A"] = new() { [1] = "A", [2] = "A", [3] = "A", [4] = "A", [5] = "A" } };
        // Two answers are right and one is wrong at 0.125. The penalty rounds to 0.12, and 2 minus
        // it gives 1.88.
        var r = GradingService.GradeEntry(Answers("B", "A", "A", "", ""), Exam(neg: 0.125), keys, "A");
        Assert.Equal(0.12, r.NegMarks);
        Assert.Equal(1.88, r.ObtainedMarks);

        var special = new ExamChoice { TotalSetCode = 1, DefaultCorrectMarks = 2, AllowSpecialMarking = true, SpecialCorrectMarks = 3, SpecialIncorrectMarks = 1 };
        var s = GradingService.GradeEntry(Answers("A", "A", "A", "", ""), special, keys, "A");
        // Three correct answers at 2 marks each make 6, yet 8 is expected. Full marks stay 5 × 2 =
        // 10.
        Assert.Equal((8, 10), (s.ObtainedMarks, s.FullMarks));
    }
}
