/*
 * Drives OMR recognition end to end on drawn sheets. OmrSheet reads a template shipped as an
 * embedded resource, draws its anchors and bubbles with SkiaSharp and saves a PNG. The tests feed
 * that PNG to OmrHelper.Recognize and then on to GradingService or a running MobileScannerService.
 * A module initializer points HOME and XDG_DATA_HOME at one temp folder before any test runs, so
 * template extraction and debug output stay there. TemplateManager.TemplateDirectory is static, so
 * the test that changes it restores it in a finally block.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using TORLANIX.Logic;
using TORLANIX.Models;
using TORLANIX.Services;
using TORLANIX.Utils;
using Xunit;

namespace TORLANIX.Tests;

internal static class OmrTestFolders
{
    /// <summary>
    /// One folder per test run; the GUID keeps concurrent runs apart.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "torlanix_omr_" + Guid.NewGuid().ToString("N"));

    // Before anything touches TemplateManager (it extracts the templates under LocalApplicationData, which
    // must exist) or the Desktop debug dump: both land in this temp folder, not in the user's, nor in a test's TempHome.
    [ModuleInitializer]
    internal static void Init()
    {
        // This folder is created first because the next lines name it as XDG_DATA_HOME, from which
        // .NET on Unix resolves LocalApplicationData.
        Directory.CreateDirectory(Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        // A static constructor runs at most once per process. Running it here makes it read the
        // redirected variables.
        RuntimeHelpers.RunClassConstructor(typeof(TemplateManager).TypeHandle);
    }

    /// <summary>
    /// A fresh GUID prefix lets several tests save files under the same name without clashing.
    /// </summary>
    public static string File(string name) => Path.Combine(Root, Guid.NewGuid().ToString("N") + "_" + name);
}

/// <summary>Draws a sheet for a shipped template: corner anchors, red (dropout) bubble outlines, pencil marks.</summary>
internal sealed class OmrSheet
{
    /// <summary>
    /// Parsed answer and field rows, keyed by element name such as Question 1 or Roll No, which
    /// Mark uses to find bubble positions.
    /// </summary>
    private readonly Dictionary<string, string[]> _elements = new();
    private readonly SKBitmap _bitmap;
    private readonly SKCanvas _canvas;
    private readonly float _radius;

    public OmrSheet(string templateName)
    {
        // The resource must exist under TORLANIX.template.<name>.omr; the null-forgiving operator
        // assumes it does.
        using var stream = typeof(OmrHelper).Assembly.GetManifestResourceStream($"TORLANIX.template.{templateName}.omr")!;
        // Splits each line on whitespace and drops blank lines and # comments. An answers row
        // (first number, count, x, y, label dx, label dy, row step, labels, name words) expands
        // into one answer row per question. Each expanded row moves y down by the row step, has
        // one column with zero column step, and appends the question number to its name. The
        // expanded rows therefore share the answer and field token layout.
        var lines = new StreamReader(stream).ReadToEnd().Split('\n').Select(l => l.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .Where(p => p.Length > 0 && !p[0].StartsWith('#'))
            .SelectMany(p => p[0] != "answers" ? new[] { p } : Enumerable.Range(0, int.Parse(p[2])).Select(q =>
                new[] { "answer", p[3], (float.Parse(p[4]) + q * float.Parse(p[7])).ToString(), p[5], p[6], "1", "0", p[8] }.Concat(p.Skip(9)).Append((int.Parse(p[1]) + q).ToString()).ToArray()))
            .ToList();
        // Reads token i of the first line that starts with key. A missing key makes First throw.
        float Get(string key, int i) => float.Parse(lines.First(p => p[0] == key)[i]);
        _radius = Get("radius", 1);
        _bitmap = new SKBitmap((int)Get("page", 1), (int)Get("page", 2));
        _canvas = new SKCanvas(_bitmap);
        _canvas.Clear(SKColors.White);
        float inset = Get("anchors", 1), size = Get("anchors", 2);
        // Draws black squares of the anchor size, centred at the inset from each of the four
        // corners.
        foreach (var (x, y) in new[] { (inset, inset), (_bitmap.Width - inset, inset), (_bitmap.Width - inset, _bitmap.Height - inset), (inset, _bitmap.Height - inset) })
            _canvas.DrawRect(x - size / 2, y - size / 2, size, size, new SKPaint { Color = SKColors.Black });
        var outline = new SKPaint { Color = SKColors.Red, Style = SKPaintStyle.Stroke, StrokeWidth = 3, IsAntialias = true };
        // Draws red outlines for every bubble in every column. The element name is the tokens
        // after the labels, joined with spaces.
        foreach (var p in lines.Where(p => p[0] is "answer" or "field"))
        {
            _elements[string.Join(' ', p.Skip(8))] = p;
            for (int c = 0; c < int.Parse(p[5]); c++)
                foreach (char label in p[7])
                    _canvas.DrawCircle(Centre(p, c, label), _radius, outline);
        }
    }

    private static SKPoint Centre(string[] p, int column, char label)
    {
        // Token layout: 1–2 are the origin, 3–4 the step per label, 6 the step per column and 7
        // the label string. For example, label C at k = 2 in column 1 lands at (x + colStep +
        // 2·dx, y + 2·dy).
        int k = p[7].IndexOf(label);
        return new SKPoint(float.Parse(p[1]) + column * float.Parse(p[6]) + k * float.Parse(p[3]), float.Parse(p[2]) + k * float.Parse(p[4]));
    }

    /// <summary>Fields: one label per column (space skips a column); answers: every label given. Size is the mark's share of the bubble radius.</summary>
    public OmrSheet Mark(string element, string labels, float size = 1f)
    {
        var p = _elements[element];
        var pencil = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        // Fields put character i into column i, while answers put every character into their
        // single column. The filled disc has radius × size, so 0.44 draws a mark well inside the
        // bubble.
        for (int i = 0; i < labels.Length; i++)
            if (labels[i] != ' ')
                _canvas.DrawCircle(Centre(p, p[0] == "field" ? i : 0, labels[i]), _radius * size, pencil);
        return this;
    }

    public string Save(string name)
    {
        string path = OmrTestFolders.File(name);
        using var data = SKImage.FromBitmap(_bitmap).Encode(SKEncodedImageFormat.Png, 100);
        using var file = System.IO.File.Create(path);
        data.SaveTo(file);
        return path;
    }
}

public class OmrRecognitionTests
{
    /// <summary>
    /// A template-one sheet with set code, roll and registration digits already filled.
    /// </summary>
    private static OmrSheet Student(string setCode, string roll, string reg) =>
        new OmrSheet("termOMRTemp1").Mark("Set Code", setCode).Mark("Roll No", roll).Mark("Reg No", reg);

    [Fact]
    public void DrawnSheetIsRecognizedAndGraded()
    {
        var sheet = Student("B", "123456", "20240017");
        // Questions 1–8 cycle through A, B, C and D, question 9 stays blank, and question 10 gets
        // two marks.
        for (int q = 1; q <= 8; q++) sheet.Mark($"Question {q}", "ABCD"[(q - 1) % 4].ToString());
        string path = sheet.Mark("Question 10", "AC").Save("sheet.png");

        // Reads the one saved sheet with termOMRTemp1; the 10 matches the ten questions read back
        // below.
        var entry = OmrHelper.Recognize(new[] { path }, "termOMRTemp1", 40, null, 10).Entries.Single();

        Assert.Equal(("B", "123456", "20240017"), (entry.SetCode, entry.RollNo, entry.RegNo));
        Assert.Equal(new[] { "A", "B", "C", "D", "A", "B", "C", "D", "", "A,C" }, Enumerable.Range(1, 10).Select(q => entry.Answers[q.ToString()]));
        Assert.True(entry.HasErrors);
        // A double mark is kept as A,C, flagged under Q10, and sets HasErrors.
        Assert.Equal("Multiple Fill", (string?)JObject.Parse(entry.WarningDetails)["Q10"]);

        var key = new Dictionary<string, Dictionary<int, string>> { ["B"] = "ABADACCDBA".Select((c, i) => (c, i)).ToDictionary(x => x.i + 1, x => x.c.ToString()) };
        var exam = new ExamChoice { TotalSetCode = 2, DefaultCorrectMarks = 1, NegativeMark = 0.25 };
        var graded = GradingService.GradeEntry(entry.Answers, exam, key, entry.SetCode);
        // Against key ABADACCDBA, questions 1, 2, 4, 5, 7 and 8 match, while 3, 6 and 10 (A,C) are
        // wrong and 9 is blank. That gives 6 − 3 × 0.25 = 5.25 out of 10.
        Assert.Equal((6, 3, 10.0, 5.25), (graded.CorrectCount, graded.WrongCount, graded.FullMarks, graded.ObtainedMarks));
    }

    [Fact]
    public void AdaptiveThresholdsRecoverFaintMarkAndResolveDoubleMark()
    {
        // Q2 has a faint B at 44% of the radius. Q3 has a full C plus a weaker A at 58%.
        string path = Student("A", "000042", "20240042")
            .Mark("Question 1", "A").Mark("Question 2", "B", 0.44f).Mark("Question 3", "C").Mark("Question 3", "A", 0.58f)
            .Save("adaptive.png");

        // With the fixed threshold alone, the faint B is missed and both marks on Q3 count.
        var fixedEntry = OmrHelper.Recognize(new[] { path }, "termOMRTemp1", 40, null, 3, enableAdaptiveThreshold: false).Entries.Single();
        Assert.Equal(("", "A,C"), (fixedEntry.Answers["2"], fixedEntry.Answers["3"]));

        // Adaptive thresholds, which are on by default, pick up the B and keep only the stronger
        // C. Both events are recorded in WarningDetails without setting HasErrors.
        var entry = OmrHelper.Recognize(new[] { path }, "termOMRTemp1", 40, null, 3).Entries.Single();
        Assert.Equal(("A", "B", "C"), (entry.Answers["1"], entry.Answers["2"], entry.Answers["3"]));
        Assert.False(entry.HasErrors);
        var warnings = JObject.Parse(entry.WarningDetails);
        Assert.Equal(new[] { "2" }, warnings["faint_questions"]!.ToObject<string[]>());
        Assert.StartsWith("Multiple mark (A,C) resolved to C", (string?)warnings["resolved_Q3"]);
    }

    [Fact]
    public void UnknownTemplateFailsWithItsName()
    {
        Assert.Contains("termOMRTemp1.omr", TemplateManager.GetAvailableTemplates());
        Assert.Contains("Topic_Sheet.omr", TemplateManager.GetAvailableTemplates());

        // The image path never exists, yet the error names the template, so the template is
        // resolved before any image is read.
        var ex = Assert.Throws<Exception>(() => OmrHelper.Recognize(new[] { OmrTestFolders.File("none.png") }, "noSuchTemplate"));
        Assert.Equal("Template not found: noSuchTemplate", ex.Message);
    }

    [Fact]
    public void UnmatchedExamGetsTheDefaultTemplateAndAnEmbeddedOneIsExtractedOnce()
    {
        string saved = TemplateManager.TemplateDirectory;
        string folder = OmrTestFolders.File("templates");
        Directory.CreateDirectory(folder);
        // Empty files are enough, since only the names are looked at. Nothing matches the exam, so
        // the lookup returns termOMRTemp1.
        foreach (var name in new[] { "board.omr", "termOMRTemp1.omr" }) File.WriteAllText(Path.Combine(folder, name), "");
        // Extracted copies land in the system temp folder as omr_*topicOMRTemp1.omr.
        int Extracted() => Directory.GetFiles(Path.GetTempPath(), "omr_*topicOMRTemp1.omr").Length;
        try
        {
            TemplateManager.TemplateDirectory = folder;
            Assert.Equal(Path.Combine(folder, "termOMRTemp1.omr"), TemplateManager.GetTemplateForExam(1, "Final", "Ten", "Math"));

            // A missing folder leaves only the embedded topicOMRTemp1, and with no images
            // Recognize just loads the template.
            TemplateManager.TemplateDirectory = Path.Combine(folder, "none");
            OmrHelper.Recognize(Array.Empty<string>(), "topicOMRTemp1");
            int once = Extracted();
            OmrHelper.Recognize(Array.Empty<string>(), "topicOMRTemp1");
            // The second call reuses the extracted copy rather than writing another.
            Assert.Equal(once, Extracted());
        }
        finally
        {
            // The directory is static, so it is restored for the other tests.
            TemplateManager.TemplateDirectory = saved;
        }
    }

    [Fact]
    public async Task MobileUploadReachesCallbackAndRepliesJson()
    {
        string sheet = Student("A", "654321", "11112222").Mark("Question 1", "D").Save("mobile.png");
        var service = new MobileScannerService();
        // The callback's tuple becomes the JSON reply fields success, message, roll and score.
        service.OnImageUploaded = path =>
        {
            var entry = OmrHelper.Recognize(new[] { path }, "termOMRTemp1", 40, null, 1).Entries.Single();
            return Task.FromResult((true, "Processed", entry.RollNo, entry.Answers["1"]));
        };
        service.Start();
        try
        {
            Assert.True(service.IsRunning);
            using var http = new HttpClient();
            // Sends the raw PNG bytes as the body to loopback, on whichever port the service
            // chose.
            var response = await http.PostAsync($"http://127.0.0.1:{service.Port}/upload", new ByteArrayContent(File.ReadAllBytes(sheet)));
            var json = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal((true, "Processed", "654321", "D"), ((bool)json["success"]!, (string?)json["message"], (string?)json["roll"], (string?)json["score"]));
        }
        finally
        {
            service.Stop();
        }
    }
}

public class MobileScannerServiceTests
{
    [Fact]
    public async Task Taken_network_addresses_fall_back_to_this_machine_and_a_rejected_upload_keeps_only_its_processed_file()
    {
        var service = new MobileScannerService();
        var blockers = new List<System.Net.Sockets.TcpListener>();
        // Occupies ports 8080–8084 and 8888 on every non-loopback address. The service must still
        // start and answer on 127.0.0.1.
        foreach (var ip in service.GetLocalIPAddresses().Where(ip => ip != "127.0.0.1"))
            foreach (int port in new[] { 8080, 8081, 8082, 8083, 8084, 8888 })
            {
                var blocker = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Parse(ip), port);
                blocker.Start();
                blockers.Add(blocker);
            }
        string? processed = null;
        // Records where the upload was saved and rejects it with a flagged reply.
        service.OnImageUploaded = path => { processed = path; return Task.FromResult((false, "Flagged: Invalid ID", "", "")); };
        try
        {
            service.Start();
            Assert.True(service.IsRunning);

            using var http = new HttpClient();
            // A blank 40 × 40 PNG is enough, because the callback never reads it.
            var png = SKImage.FromBitmap(new SKBitmap(40, 40)).Encode(SKEncodedImageFormat.Png, 100).ToArray();
            var reply = JObject.Parse(await (await http.PostAsync($"http://127.0.0.1:{service.Port}/upload", new ByteArrayContent(png))).Content.ReadAsStringAsync());
            Assert.False((bool)reply["success"]!);

            // After a rejection, the .jpg named like the processed file must vanish while the
            // processed file stays. The loop polls for up to 50 × 20 ms.
            string jpg = Path.ChangeExtension(processed!, ".jpg");
            for (int i = 0; i < 50 && File.Exists(jpg); i++) await Task.Delay(20);
            Assert.False(File.Exists(jpg));
            Assert.True(File.Exists(processed));
            // The kept processed file lies outside the test folders, so the test removes it.
            File.Delete(processed!);
        }
        finally
        {
            service.Stop();
            // The blocking listeners are released only after the service has stopped.
            blockers.ForEach(b => b.Stop());
        }
    }
}
