/*
 * Grades scanned answer sheets from the mobile scan window for the selected exam and saves each
 * one to either the result table or the error table. OpenMobileScanAsync reads the active
 * template, threshold and multiple-fills setting, then opens the window modally with
 * ProcessEntryAsync as its entry callback. ProcessEntryAsync trims the answers, grades them with
 * GradeEntry, saves the outcome and has the dispatcher reload the result and error lists.
 * AnswerEditRow is a bindable row pairing a question number with a chosen answer.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TORLANIX.Data.Enums;
using TORLANIX.Data.Repositories;
using TORLANIX.Models;
using TORLANIX.Utils;
using TORLANIX.Views.Traditional.MobileScan;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace TORLANIX.ViewModels.Traditional
{
    public partial class ResultProcessViewModel : ObservableObject
    {
        /// <summary>
        /// Reports the outcome as a tuple instead of throwing: a validity flag, a message, the roll
        /// number and the obtained marks to one decimal place. Exceptions come back as false with
        /// the exception message.
        /// </summary>
        public async Task<(bool IsValid, string message, string rollNo, string obtainedMark)> ProcessEntryAsync(OmrHelper.OmrEntry entry)
        {
            // An Id of -1 counts as no exam selected.
            if (SelectedExam == null || SelectedExam.Id == -1)
                return (false, "No exam selected.", "", "");
            try
            {
                // Drop answers beyond the exam's question count
                if (SelectedExam.TotalQuestions > 0 && entry.Answers != null)
                {
                    var trimmed = new Dictionary<string, string>();
                    foreach (var kv in entry.Answers)
                    {
                        // Keys that are not integers are dropped as well. With TotalQuestions 50,
                        // "50" is kept and "51" and "abc" are removed. When TotalQuestions is zero
                        // or less, no answers are trimmed.
                        if (int.TryParse(kv.Key, out int qNo) && qNo <= SelectedExam.TotalQuestions)
                        {
                            trimmed[kv.Key] = kv.Value;
                        }
                    }
                    // The entry is overwritten before grading, so the grader and the saved JSON
                    // both see the trimmed set.
                    entry.Answers = trimmed;
                }

                string multipleFillsBehavior = await _settingsRepository.GetMultipleFillsBehaviorAsync(_schoolId, Mode);
                var processed = GradeEntry(entry, SelectedExam, IdentityType, multipleFillsBehavior);

                // Entries with an error or warning are saved to the error table only
                if (processed.Status == ResultStatus.ERROR || processed.Status == ResultStatus.ID_ERR || processed.Status == ResultStatus.NO_KEY || entry.HasWarning)
                {
                    // Identifiers that start with "ERROR" are saved as empty strings. A null RegNo
                    // also gives "", because the null-conditional turns the test into null, and
                    // null == true is false.
                    var errItem = new StudentErrorBatchItem
                    {
                        FilePath = entry.ImagePath ?? "",
                        StudentId = !entry.RegNo?.StartsWith("ERROR") == true ? (entry.RegNo ?? "") : "",
                        RollNo = !entry.RollNo?.StartsWith("ERROR") == true ? (entry.RollNo ?? "") : "",
                        SetCode = !entry.SetCode?.StartsWith("ERROR") == true ? (entry.SetCode ?? "") : "",
                        Remarks = processed.Remarks,
                        RawAnswersJson = JsonConvert.SerializeObject(entry.Answers),
                        HasWarning = entry.HasWarning ? 1 : 0,
                        WarningDetails = entry.WarningDetails
                    };

                    await _errorRepository.UpsertErrorsBatchAsync(GetErrorTableName(), SelectedExam.Id, _schoolId, new List<StudentErrorBatchItem> { errItem });
                    // Invoke runs the reload on the UI thread, and the load it starts is not
                    // awaited.
                    Application.Current?.Dispatcher.Invoke(() => { LoadErrorsAsync(); });

                    // The roll number falls back to "N/A" when it is missing or is an ERROR
                    // placeholder.
                    string rollErr = !entry.RollNo?.StartsWith("ERROR") == true ? (entry.RollNo ?? "N/A") : "N/A";
                    return (false, $"Flagged: {processed.Remarks}", rollErr, processed.ObtainedMarks.ToString("F1"));
                }

                // NO warning and NO error - save to Result table
                string regToSave = !entry.RegNo?.StartsWith("ERROR") == true ? (entry.RegNo ?? "") : "";
                string rollToSave = !entry.RollNo?.StartsWith("ERROR") == true ? (entry.RollNo ?? "") : "";

                // The answered count skips empty values and "NONE" or "EMPTY" in any case, so {A,
                // NONE, "", b} counts as 2. The boolean argument is true when identification is by
                // roll number.
                await _resultRepository.UpsertResultAsync(
                    SelectedExam.Id, _schoolId, regToSave, rollToSave, "", entry.SetCode ?? "",
                    processed.FullMarks, processed.ObtainedMarks, processed.CorrectCount, processed.WrongCount,
                    processed.NegMarks, entry.Answers?.Values.Count(v => !string.IsNullOrEmpty(v) && !v.Equals("NONE", StringComparison.OrdinalIgnoreCase) && !v.Equals("EMPTY", StringComparison.OrdinalIgnoreCase)) ?? 0,
                    processed.Status.ToString(), "", (IdentityType == (int)IdIdentificationMode.RollNo), (entry.HasWarning ? 1 : 0), entry.WarningDetails, entry.ImagePath ?? "", JsonConvert.SerializeObject(entry.Answers));

                // Removes any earlier error row for the same image path, so a sheet that now
                // passes stops appearing among the errors.
                await _errorRepository.DeleteErrorByPathAsync(GetErrorTableName(), GetErrorFilePathColumn(), SelectedExam.Id, _schoolId, entry.ImagePath ?? "");
                Application.Current?.Dispatcher.Invoke(() => { LoadSavedResultsAsync(); LoadErrorsAsync(); });

                return (true, "Valid & Saved.", rollToSave, processed.ObtainedMarks.ToString("F1"));
            }
            catch (Exception ex) { return (false, $"Process Error: {ex.Message}", "", ""); }
        }

        /// <summary>
        /// The toolkit generates an OpenMobileScanCommand from this method.
        /// </summary>
        [RelayCommand]
        private async Task OpenMobileScanAsync()
        {
            if (SelectedExam == null || SelectedExam.Id == -1)
                return;
            string templatePath = await _examRepository.GetActiveTemplateAsync(_schoolId);
            int threshold = await _settingsRepository.GetOmrThresholdAsync(_schoolId, Mode);
            string multipleFillsBehavior = await _settingsRepository.GetMultipleFillsBehaviorAsync(_schoolId, Mode);
            // ShowDialog blocks here until the window closes.
            new MobileScanWindow(_schoolId, templatePath, threshold, SelectedExam.TotalQuestions, multipleFillsBehavior, ProcessEntryAsync).ShowDialog();
        }
    }

    public class AnswerEditRow : ObservableObject
    {
        public int QuestionNumber { get; set; }
        /// <summary>
        /// For example, question 7 displays as "Q 7:".
        /// </summary>
        public string DisplayNumber => $"Q {QuestionNumber}:";

        private string _selectedAnswer = "";
        /// <summary>
        /// Only SelectedAnswer raises change notifications, so later changes to QuestionNumber or
        /// StatusText will not refresh bindings.
        /// </summary>
        public string SelectedAnswer { get => _selectedAnswer; set => SetProperty(ref _selectedAnswer, value); }

        public string StatusText { get; set; } = "";
    }
}
