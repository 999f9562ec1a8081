/*
 * Runs a trial recognition of one OMR sheet image against a chosen exam, so recognition and
 * grading can be checked without saving results. Initialize records the school and exam type and
 * fills the exam list. After that, a browsed file, a camera scan or a change of exam all feed
 * ProcessTestOmrAsync. That method loads the answer keys and the stored threshold, then recognizes
 * the sheet at many thresholds. From that sweep it suggests a threshold and grades every question
 * into DetectedAnswers and a marks summary. FilePath, SelectedExam, ThresholdValue and _answerKeys
 * are the state these paths share, and each run overwrites them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TORLANIX.Data.Repositories;
using TORLANIX.Models;
using TORLANIX.Utils;

namespace TORLANIX.ViewModels.Traditional
{
    public partial class TestOmrViewModel : ObservableObject
    {
        /// <summary>
        /// Set only by Initialize and passed to every repository call, so Initialize must run
        /// before any exam loading or test run.
        /// </summary>
        private int _schoolId;
        private readonly IExamRepository _examRepository;
        private readonly IAnswerRepository _answerRepository;
        private readonly ISettingsRepository _settingsRepository;

        /// <summary>
        /// Index 0 is always a placeholder with Id -1, and every entry point treats Id -1 the same
        /// as no selection.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ExamChoice> _exams = new();

        [ObservableProperty]
        private ExamChoice _selectedExam;

        [ObservableProperty]
        private string _filePath = string.Empty;

        [ObservableProperty]
        private ImageSource _selectedImageSource;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private ObservableCollection<TestAnswerRow> _detectedAnswers = new();

        [ObservableProperty]
        private string _summaryText = "Select an exam and load an OMR image to test.";

        [ObservableProperty]
        private string _setCodeText = "-";

        [ObservableProperty]
        private string _suggestedThresholdText = "-";

        /// <summary>
        /// The initial 40 is only a display default; each test run overwrites it with the stored
        /// setting. ProcessCameraScanAsync then reads that reloaded value for its roll-number pass.
        /// </summary>
        [ObservableProperty]
        private int _thresholdValue = 40;

        [ObservableProperty]
        private string _currentThresholdText = "-";

        /// <summary>
        /// Outer key is the set code (for example "A"), inner key is the question number, and the
        /// value is the key text. The whole map is replaced on each run.
        /// </summary>
        private Dictionary<string, Dictionary<int, string>> _answerKeys = new();
        /// <summary>
        /// Chooses which exam types LoadExamsAsync fetches and which settings type the threshold is
        /// read for.
        /// </summary>
        private string _examType = "Term";
        public string ExamType => _examType;

        public TestOmrViewModel(IExamRepository examRepository, IAnswerRepository answerRepository, ISettingsRepository settingsRepository)
        {
            _examRepository = examRepository;
            _answerRepository = answerRepository;
            _settingsRepository = settingsRepository;
        }

        /// <summary>
        /// The exam load is started without being awaited. Its exceptions are caught inside
        /// LoadExamsAsync, so a failed load leaves a partly filled list rather than faulting the
        /// caller.
        /// </summary>
        public void Initialize(int schoolId, string examType = "Term")
        {
            _schoolId = schoolId;
            _examType = examType;
            _ = LoadExamsAsync();
        }

        /// <summary>
        /// For "Subscription" only subscription exams are listed; any other type lists Term exams
        /// followed by Topic exams, and Topic entries get a "(Topic)" suffix. Nullable mark columns
        /// fall back to 0 for negative and special marks and 1 for correct marks.
        /// </summary>
        private async Task LoadExamsAsync()
        {
            try
            {
                Exams.Clear();
                Exams.Add(new ExamChoice { Id = -1, DisplayText = "-- Select Exam --" });

                if (_examType == "Subscription")
                {
                    var dtSub = await _examRepository.GetExamsByTypeAsync(_schoolId, "Subscription");
                    foreach (DataRow row in dtSub.Rows)
                    {
                        Exams.Add(new ExamChoice
                        {
                            Id = Convert.ToInt32(row["Id"]),
                            TotalQuestions = Convert.ToInt32(row["TotalQuestions"]),
                            TotalSetCode = Convert.ToInt32(row["TotalSetCode"]),
                            NegativeMark = row["NegativeMark"] != DBNull.Value ? Convert.ToDouble(row["NegativeMark"]) : 0.0,
                            DefaultCorrectMarks = row["DefaultCorrectMarks"] != DBNull.Value ? Convert.ToDouble(row["DefaultCorrectMarks"]) : 1.0,
                            SpecialCorrectMarks = row["SpecialCorrectMarks"] != DBNull.Value ? Convert.ToDouble(row["SpecialCorrectMarks"]) : 0.0,
                            SpecialIncorrectMarks = row["SpecialIncorrectMarks"] != DBNull.Value ? Convert.ToDouble(row["SpecialIncorrectMarks"]) : 0.0,
                            DisplayText = $"[{row["AcademicYear"]}] {row["ExamName"]} - {row["ClassName"]} ({row["SubjectName"]})",
                            ExamType = "Subscription"
                        });
                    }
                }
                else
                {
                    var dtTerm = await _examRepository.GetExamsByTypeAsync(_schoolId, "Term");
                    var dtTopic = await _examRepository.GetExamsByTypeAsync(_schoolId, "Topic");

                    foreach (DataRow row in dtTerm.Rows)
                    {
                        Exams.Add(new ExamChoice
                        {
                            Id = Convert.ToInt32(row["Id"]),
                            TotalQuestions = Convert.ToInt32(row["TotalQuestions"]),
                            TotalSetCode = Convert.ToInt32(row["TotalSetCode"]),
                            NegativeMark = row["NegativeMark"] != DBNull.Value ? Convert.ToDouble(row["NegativeMark"]) : 0.0,
                            DefaultCorrectMarks = row["DefaultCorrectMarks"] != DBNull.Value ? Convert.ToDouble(row["DefaultCorrectMarks"]) : 1.0,
                            SpecialCorrectMarks = row["SpecialCorrectMarks"] != DBNull.Value ? Convert.ToDouble(row["SpecialCorrectMarks"]) : 0.0,
                            SpecialIncorrectMarks = row["SpecialIncorrectMarks"] != DBNull.Value ? Convert.ToDouble(row["SpecialIncorrectMarks"]) : 0.0,
                            DisplayText = $"[{row["AcademicYear"]}] {row["ExamName"]} - {row["ClassName"]} ({row["SubjectName"]})",
                            ExamType = "Term"
                        });
                    }

                    foreach (DataRow row in dtTopic.Rows)
                    {
                        Exams.Add(new ExamChoice
                        {
                            Id = Convert.ToInt32(row["Id"]),
                            TotalQuestions = Convert.ToInt32(row["TotalQuestions"]),
                            TotalSetCode = Convert.ToInt32(row["TotalSetCode"]),
                            NegativeMark = row["NegativeMark"] != DBNull.Value ? Convert.ToDouble(row["NegativeMark"]) : 0.0,
                            DefaultCorrectMarks = row["DefaultCorrectMarks"] != DBNull.Value ? Convert.ToDouble(row["DefaultCorrectMarks"]) : 1.0,
                            SpecialCorrectMarks = row["SpecialCorrectMarks"] != DBNull.Value ? Convert.ToDouble(row["SpecialCorrectMarks"]) : 0.0,
                            SpecialIncorrectMarks = row["SpecialIncorrectMarks"] != DBNull.Value ? Convert.ToDouble(row["SpecialIncorrectMarks"]) : 0.0,
                            DisplayText = $"[{row["AcademicYear"]}] {row["ExamName"]} - {row["ClassName"]} ({row["SubjectName"]}) (Topic)",
                            ExamType = "Topic"
                        });
                    }
                }

                // This selects the placeholder, which fires OnSelectedExamChanged. The Id -1 check
                // there keeps it from starting a test.
                SelectedExam = Exams.FirstOrDefault();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        /// <summary>
        /// Refuses to open the dialog until a real exam is chosen. A cancelled dialog leaves
        /// FilePath and the previous results as they were.
        /// </summary>
        [RelayCommand]
        private async Task BrowseAndTestAsync()
        {
            if (SelectedExam == null || SelectedExam.Id == -1)
            {
                Alert.Warning("Please select an exam first.", "Warning");
                return;
            }

            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Image Files|*.png;*.jpg;*.jpeg;*.bmp" };
            if (dlg.ShowDialog() == true)
            {
                FilePath = dlg.FileName;
                LoadImage(FilePath);
                await ProcessTestOmrAsync();
            }
        }

        /// <summary>
        /// With OnLoad caching the file is read completely at EndInit, so the image file is not
        /// held open afterwards. Freeze makes the bitmap immutable so it can be used off the thread
        /// that built it. A missing path keeps the previous preview.
        /// </summary>
        private void LoadImage(string imagePath)
        {
            try
            {
                if (System.IO.File.Exists(imagePath))
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.UriSource = new Uri(imagePath);
                    bmp.EndInit();
                    bmp.Freeze();
                    SelectedImageSource = bmp;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        /// <summary>
        /// Returns a tuple instead of throwing; any exception becomes (false, message, "", ""). The
        /// threshold element is always "N/A" on success.
        /// </summary>
        public async Task<(bool success, string message, string roll, string threshold)> ProcessCameraScanAsync(string tempFilePath)
        {
            if (SelectedExam == null || SelectedExam.Id == -1)
            {
                return (false, "No exam selected.", "", "");
            }

            try
            {
                // 1. Copy to test scans folder so it persists
                string testScansFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pridavio_test_scans");
                System.IO.Directory.CreateDirectory(testScansFolder);
                // A new GUID per scan gives every capture its own file, so a later scan never
                // replaces one still shown as FilePath.
                string testPath = System.IO.Path.Combine(testScansFolder, $"test_{Guid.NewGuid()}.jpg");
                System.IO.File.Copy(tempFilePath, testPath, true);

                // 2. Update FilePath and image source
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    FilePath = testPath;
                    LoadImage(testPath);
                });

                // 3. Process OMR Recognition
                await ProcessTestOmrAsync();

                // 4. Extract results
                string detectedRoll = "N/A";
                // A second recognition at the threshold just reloaded by ProcessTestOmrAsync, used
                // only to read the roll number. A null roll or one starting with "ERROR" is
                // reported as "N/A".
                string template = await _examRepository.GetActiveTemplateAsync(_schoolId);
                var batchResult = await Task.Run(() => OmrHelper.Recognize(new[] { testPath }, template, ThresholdValue, null, SelectedExam.TotalQuestions, "ShowInCorrection", true));
                var firstEntry = batchResult?.Entries?.FirstOrDefault();
                if (firstEntry != null)
                {
                    detectedRoll = firstEntry.RollNo?.StartsWith("ERROR") == true ? "N/A" : (firstEntry.RollNo ?? "N/A");
                }

                return (true, "Diagnostics completed.", detectedRoll, "N/A");
            }
            catch (Exception ex)
            {
                return (false, ex.Message, "", "");
            }
        }

        /// <summary>
        /// Returns silently without an exam or file. Otherwise the sequence is: answer keys, stored
        /// threshold, template, threshold sweep, suggestion, then grading. Later steps use the
        /// entry chosen from the sweep, so the order matters.
        /// </summary>
        private async Task ProcessTestOmrAsync()
        {
            if (SelectedExam == null || SelectedExam.Id == -1 || string.IsNullOrEmpty(FilePath))
            {
                return;
            }

            // Results are cleared before the first await, so the view never shows the previous
            // sheet's answers next to the new progress text.
            IsLoading = true;
            SummaryText = "Recognizing OMR sheet...";
            SuggestedThresholdText = "-";
            SetCodeText = "-";
            DetectedAnswers.Clear();

            try
            {
                // 1. Load answer keys
                _answerKeys = await _answerRepository.GetAnswerKeysAsync(SelectedExam.Id, _schoolId);

                // 2. Load global threshold
                string settingsType = (_examType == "Term") ? "Traditional" : _examType;
                // Settings are looked up as "Traditional" for Term exams and under the exam type
                // itself for any other type.
                ThresholdValue = await _settingsRepository.GetOmrThresholdAsync(_schoolId, settingsType);
                CurrentThresholdText = $"{ThresholdValue}%";

                // 3. Recognize OMR
                string template = await _examRepository.GetActiveTemplateAsync(_schoolId);

                // Threshold Sweep
                int[] sweepThresholds = new[] { 15, 20, 25, 30, 35, 40, 45, 50, 55, 60, 65, 70, 75, 80, 85 }.Union(new[] { ThresholdValue }).OrderBy(t => t).ToArray();
                var sweepEntries = new Dictionary<int, OmrHelper.OmrEntry>();

                // The sweep runs off the UI thread. Each threshold has its own try, so one failed
                // recognition only leaves that threshold out of sweepEntries instead of ending the
                // sweep.
                await Task.Run(() =>
                {
                    foreach (int t in sweepThresholds)
                    {
                        try
                        {
                            var res = OmrHelper.Recognize(new[] { FilePath }, template, t, null, SelectedExam.TotalQuestions, "ShowInCorrection", false);
                            var resEntry = res?.Entries?.FirstOrDefault();
                            if (resEntry != null)
                            {
                                sweepEntries[t] = resEntry;
                            }
                        }
                        catch { }
                    }
                });

                // Because the stored threshold is always in the sweep, this is reached only when
                // its own sweep run threw or returned no entry. It then retries that threshold
                // once with the last argument set to true, and a throw here ends the run with the
                // message.
                if (sweepEntries.Count == 0 || (!sweepEntries.ContainsKey(ThresholdValue) && sweepEntries.Count > 0))
                {
                    // Primary run on database threshold
                    try
                    {
                        var res = await Task.Run(() => OmrHelper.Recognize(new[] { FilePath }, template, ThresholdValue, null, SelectedExam.TotalQuestions, "ShowInCorrection", true));
                        var resEntry = res?.Entries?.FirstOrDefault();
                        if (resEntry != null)
                        {
                            sweepEntries[ThresholdValue] = resEntry;
                        }
                    }
                    catch (Exception recEx)
                    {
                        SummaryText = "Recognition failed: " + recEx.Message;
                        IsLoading = false;
                        return;
                    }
                }

                // Reached only when neither the sweep nor the retry produced an entry.
                if (sweepEntries.Count == 0)
                {
                    SummaryText = "OMR Recognition failed.";
                    IsLoading = false;
                    return;
                }

                OmrHelper.OmrEntry entry;
                // Answers and the set code normally come from the stored threshold's entry. Only
                // when that is missing is some other threshold's entry used.
                if (sweepEntries.TryGetValue(ThresholdValue, out var currentEntry))
                {
                    entry = currentEntry;
                }
                else
                {
                    entry = sweepEntries.Values.First(); // fallback
                }

                // For single-set exams a blank, "ERROR…", "EMPTY" or "NONE" set code is replaced
                // by "A" on the entry itself. That lets the set-A key still be found. Multi-set
                // exams keep whatever was read.
                if (SelectedExam != null && SelectedExam.TotalSetCode == 1)
                {
                    if (string.IsNullOrWhiteSpace(entry.SetCode) || 
                        entry.SetCode.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase) ||
                        entry.SetCode.Equals("EMPTY", StringComparison.OrdinalIgnoreCase) ||
                        entry.SetCode.Equals("NONE", StringComparison.OrdinalIgnoreCase))
                    {
                        entry.SetCode = "A";
                    }
                }

                SetCodeText = string.IsNullOrWhiteSpace(entry.SetCode) ? "EMPTY" : entry.SetCode;

                // Get set code
                string setCode = entry.SetCode?.Trim().ToUpper() ?? "A";

                // --- THRESHOLD ANALYSIS & SUGGESTION ---
                var qFillMaxMap = new Dictionary<int, Dictionary<string, int>>();

                foreach (int t in sweepThresholds.OrderBy(t => t))
                {
                    if (sweepEntries.TryGetValue(t, out OmrHelper.OmrEntry sweepEntry) && sweepEntry.Answers != null)
                    {
                        foreach (var kv in sweepEntry.Answers)
                        {
                            if (int.TryParse(kv.Key, out int qIdx))
                            {
                                if (!qFillMaxMap.ContainsKey(qIdx)) qFillMaxMap[qIdx] = new Dictionary<string, int>();
                                // A question whose value is empty, "NONE" or "EMPTY" still gets an
                                // empty inner map, and such questions add nothing to the threshold
                                // statistics below.
                                string valStr = kv.Value?.ToUpper() ?? "";
                                if (!string.IsNullOrEmpty(valStr) && !valStr.Equals("NONE") && !valStr.Equals("EMPTY"))
                                {
                                    var options = valStr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                    foreach (var optStr in options)
                                    {
                                        string opt = optStr.Trim();
                                        qFillMaxMap[qIdx][opt] = t;
                                    }
                                }
                            }
                        }
                    }
                }

                var trueFillFirstActiveThresholds = new List<int>();
                var smudgeLastActiveThresholds = new List<int>();

                // In each question the option that survives to the highest threshold counts as the
                // real mark and every other option as a smudge. The question's weakest real mark
                // and strongest smudge then drive the suggestion.
                foreach (int qIdx in qFillMaxMap.Keys)
                {
                    var optionsList = qFillMaxMap[qIdx].OrderByDescending(kv => kv.Value).ToList();
                    if (optionsList.Count > 0)
                    {
                        // The strongest (darkest) fill is the true answer
                        trueFillFirstActiveThresholds.Add(optionsList[0].Value);
                        
                        // The rest are smudges
                        for (int i = 1; i < optionsList.Count; i++)
                        {
                            smudgeLastActiveThresholds.Add(optionsList[i].Value);
                        }
                    }
                }

                // With no detected marks the weakest real fill defaults to 50; with no smudges the
                // strongest smudge defaults to 0.
                int minFirstTrueFill = trueFillFirstActiveThresholds.Count > 0 ? trueFillFirstActiveThresholds.Min() : 50;
                int maxLastSmudge = smudgeLastActiveThresholds.Count > 0 ? smudgeLastActiveThresholds.Max() : 0;

                int recommendedThreshold = 40; // Default global baseline
                // With a gap of more than 10 the suggestion is the midpoint: real 60 and smudge 30
                // give 45. Otherwise it is the weakest real fill minus 5, clamped to 35–50: real
                // 35 and smudge 30 give max(35, min(50, 30)) = 35.
                if (minFirstTrueFill > maxLastSmudge + 10)
                {
                    recommendedThreshold = (minFirstTrueFill + maxLastSmudge) / 2;
                }
                else
                {
                    recommendedThreshold = Math.Max(35, Math.Min(50, minFirstTrueFill - 5));
                }

                // Standard thresholds ordered ascending so the lower one is chosen if tied
                int[] safeThresholds = new[] { 15, 20, 25, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 40, 41, 42, 43, 44, 45, 46, 47, 48, 49, 50, 55, 60, 65, 70, 75, 80, 85 };
                // The suggestion is snapped to the nearest listed value, so (85 + 30) / 2 = 57
                // becomes 55. It is only shown as text and never saved.
                recommendedThreshold = safeThresholds.OrderBy(v => Math.Abs(v - recommendedThreshold)).First();

                SuggestedThresholdText = $"{recommendedThreshold}% (Weakest True Fill: {minFirstTrueFill}%, Strongest Smudge: {maxLastSmudge}%)";

                // Display answers
                int correctCount = 0;
                int wrongCount = 0;

                // The exam's question count is used when it is positive; otherwise it is the
                // number of recognized answers. A recognized question beyond the exam's count is
                // not listed.
                int totalSetQuestions = (SelectedExam != null && SelectedExam.TotalQuestions > 0) ? SelectedExam.TotalQuestions : (entry.Answers?.Count ?? 0);

                // Get answer key for this set code
                _answerKeys.TryGetValue(setCode, out Dictionary<int, string> answerKeyMap);

                // Recognized answers are keyed by the question number as a string ("1", "2", …),
                // while the answer key uses the integer.
                for (int q = 1; q <= totalSetQuestions; q++)
                {
                    string recVal = "-";
                    if (entry.Answers != null && entry.Answers.TryGetValue(q.ToString(), out string rec))
                    {
                        recVal = rec;
                    }

                    string correctAns = "-";
                    if (answerKeyMap != null && answerKeyMap.TryGetValue(q, out string keyAns))
                    {
                        correctAns = keyAns;
                    }

                    // Lists each option with the last sweep threshold at which it was detected,
                    // for example "B (60%)".
                    string fillPercentages = "-";
                    if (qFillMaxMap.TryGetValue(q, out var fillMap) && fillMap.Count > 0)
                    {
                        fillPercentages = string.Join(", ", fillMap.Select(kv => $"{kv.Key} ({kv.Value}%)"));
                    }

                    string status = "N/A";
                    // Only questions that have a key are counted. An unanswered question ("-") is
                    // counted as Wrong, so the negative mark also applies to blanks.
                    if (correctAns != "-")
                    {
                        bool isCorrect = false;
                        if (!string.IsNullOrEmpty(recVal) && recVal != "-")
                        {
                            // A recognized "ALL" or "*" is accepted whatever the key says.
                            if (recVal.Equals("ALL", StringComparison.OrdinalIgnoreCase) || recVal == "*")
                            {
                                isCorrect = true;
                            }
                            else
                            {
                                // A key can list several accepted options separated by ',' or '/'.
                                // With key "A/C", "A,C" is correct, "A,B" is wrong, and a single
                                // "C" is correct.
                                var allowed = correctAns.Split(new[] { ',', '/' }, StringSplitOptions.RemoveEmptyEntries);
                                if (recVal.Contains(","))
                                {
                                    // Multi-select: ALL recognized options must be in keys
                                    var selected = recVal.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                    // A bare "," splits into nothing, and Length > 0 makes it
                                    // Wrong.
                                    isCorrect = selected.Length > 0 && selected.All(o => allowed.Any(a => a.Trim().Equals(o.Trim(), StringComparison.OrdinalIgnoreCase)));
                                }
                                else
                                {
                                    // Single-select: exact match
                                    isCorrect = allowed.Any(a => a.Trim().Equals(recVal, StringComparison.OrdinalIgnoreCase));
                                }
                            }
                        }

                        if (isCorrect)
                        {
                            status = "Correct";
                            correctCount++;
                        }
                        else
                        {
                            status = "Wrong";
                            wrongCount++;
                        }
                    }

                    DetectedAnswers.Add(new TestAnswerRow
                    {
                        Sl = q,
                        Question = $"Q {q}",
                        RecognizedValue = recVal,
                        FillPercentageText = fillPercentages,
                        CorrectAnswer = correctAns,
                        Status = status
                    });
                }

                // Marks calculation
                double defMarks = SelectedExam?.DefaultCorrectMarks ?? 1.0;
                double negMark = SelectedExam?.NegativeMark ?? 0.0;
                // Example: 18 correct and 2 wrong with 1 mark each and 0.25 negative gives 18 −
                // 0.5 = 17.5. The maximum shown is question count × correct marks, for example 20
                // × 1 = 20.
                double obtainedMarks = (correctCount * defMarks) - (wrongCount * negMark);
                obtainedMarks = Math.Round(obtainedMarks, 2);
                SummaryText = $"Test Complete. Correct: {correctCount}, Wrong: {wrongCount}, Obtained Marks: {obtainedMarks} / {totalSetQuestions * defMarks}";
            }
            catch (Exception ex)
            {
                SummaryText = "Error processing test: " + ex.Message;
                ExceptionHandler.Handle(ex);
            }
            finally
            {
                // This also runs after the early returns inside the try, so the loading flag is
                // always cleared.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Hook generated for SelectedExam. It re-runs the test without awaiting when a real exam
        /// is picked and an image is already loaded; errors are handled inside the run.
        /// </summary>
        partial void OnSelectedExamChanged(ExamChoice value)
        {
            if (value != null && value.Id != -1 && !string.IsNullOrEmpty(FilePath))
            {
                _ = ProcessTestOmrAsync();
            }
        }
    }
}
