/*
 * Reads scanned answer-sheet images for the selected exam and sorts each one into a graded result
 * row or an error row. The school's template, fill threshold and multiple-fill rule are loaded
 * first and passed to OMR recognition. Each recognized entry is trimmed to the exam's question
 * count, graded, and, when matching is enforced, looked up in roster dictionaries keyed by
 * normalized ID and roll number. Both batches are then written in bulk. Afterwards, rows for the
 * same image are deleted from the opposite table, so a re-scanned image does not stay listed as
 * both a result and an error. Usage counters are updated last.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TORLANIX.Data.Repositories;
using TORLANIX.Services;
using TORLANIX.Utils;
using Microsoft.Win32;
using TORLANIX.Data;
using TORLANIX.Data.Enums;
using TORLANIX.Models;

namespace TORLANIX.ViewModels.Traditional
{
    public partial class ResultProcessViewModel : ObservableObject
    {
        // ==================================================================================
        // BATCH RESULT SAVE
        // ==================================================================================
        private async Task SaveResultsBatchAsync(string[] selectedFiles, bool enforceStudentMatching,
            Dictionary<string, StudentItem> studentMapByNormId, Dictionary<string, StudentItem> studentMapByNormRoll, string cls)
        {
            // These three settings are read before recognition because the template, threshold and
            // multiple-fill rule all feed into the Recognize call below and into grading.
            string templatePath = await _examRepository.GetActiveTemplateAsync(_schoolId);
            int threshold = await _settingsRepository.GetOmrThresholdAsync(_schoolId, Mode);
            string multipleFillsBehavior = await _settingsRepository.GetMultipleFillsBehaviorAsync(_schoolId, Mode);

            // Recognition runs in a single call. The progress callback goes through
            // Dispatcher.Invoke because it sets the bound ProgressValue and ProgressText
            // properties. The null-conditional skips the update when there is no current
            // Application.
            var omrResult = OmrHelper.Recognize(selectedFiles, templatePath, threshold,
                p => Application.Current?.Dispatcher.Invoke(() =>
                {
                    ProgressValue = p;
                    ProgressText = $"Processing... {p}%";
                }), SelectedExam.TotalQuestions, multipleFillsBehavior, true);

            var resultsBatch = new List<StudentResultBatchItem>();
            var errorsBatch = new List<StudentErrorBatchItem>();
            var successFilePaths = new List<string>();

            foreach (var entry in omrResult.Entries)
            {
                // Keep only answers within the exam's question count
                if (SelectedExam.TotalQuestions > 0 && entry.Answers != null)
                {
                    // Keys that do not parse as an integer are dropped along with those past the
                    // limit. With TotalQuestions of 50, "12" is kept, while "51" and "X" are
                    // discarded.
                    var filteredAnswers = new Dictionary<string, string>();
                    foreach (var kvp in entry.Answers)
                    {
                        if (int.TryParse(kvp.Key, out int qNo) && qNo <= SelectedExam.TotalQuestions)
                        {
                            filteredAnswers[kvp.Key] = kvp.Value;
                        }
                    }
                    entry.Answers = filteredAnswers;
                }
                // Grading sees only the filtered answers, so answers past the question count never
                // affect marks or counts.
                var pr = GradeEntry(entry, SelectedExam, IdentityType, multipleFillsBehavior);

                // A warning from recognition alone sends the entry to the error batch, even when
                // grading itself succeeded.
                if (pr.Status == ResultStatus.ERROR || pr.Status == ResultStatus.ID_ERR ||
                    pr.Status == ResultStatus.NO_KEY || entry.HasWarning)
                {
                    // Identity fields whose recognized value starts with "ERROR" are stored as
                    // empty strings.
                    errorsBatch.Add(new StudentErrorBatchItem
                    {
                        FilePath = entry.ImagePath,
                        StudentId = entry.RegNo?.StartsWith("ERROR") == true ? "" : entry.RegNo ?? "",
                        RollNo = entry.RollNo?.StartsWith("ERROR") == true ? "" : entry.RollNo ?? "",
                        SetCode = entry.SetCode?.StartsWith("ERROR") == true ? "" : entry.SetCode ?? "",
                        Remarks = pr.Remarks,
                        RawAnswersJson = Newtonsoft.Json.JsonConvert.SerializeObject(entry.Answers),
                        HasWarning = entry.HasWarning ? 1 : 0,
                        WarningDetails = entry.WarningDetails
                    });
                    continue;
                }

                // The same "ERROR" blanking is applied here so that such markers are never used as
                // lookup keys.
                string sid = entry.RegNo?.StartsWith("ERROR") == true ? "" : entry.RegNo ?? "";
                string rno = entry.RollNo?.StartsWith("ERROR") == true ? "" : entry.RollNo ?? "";

                StudentItem? matchedStudent = null;
                if (enforceStudentMatching)
                {
                    var normSid = NormalizeId(sid);
                    // The ID is tried first. The roll number is used only in roll-number mode or
                    // when the ID is empty. In ID mode, a non-empty ID that is not in the map gets
                    // no roll fallback and ends up unmatched.
                    if (!string.IsNullOrEmpty(normSid) && studentMapByNormId.TryGetValue(normSid, out var byId))
                    {
                        matchedStudent = byId;
                    }
                    else if (IdentityType == (int)IdIdentificationMode.RollNo || string.IsNullOrEmpty(normSid))
                    {
                        var normRoll = NormalizeId(rno);
                        if (!string.IsNullOrEmpty(normRoll) && studentMapByNormRoll.TryGetValue(normRoll, out var byRoll))
                        {
                            matchedStudent = byRoll;
                        }
                    }
                }

                // Reject unmatched students when matching is enforced
                if (enforceStudentMatching && matchedStudent == null)
                {
                    // Unmatched entries are tagged "UNMATCHED_ID". The remark names the class only
                    // when cls is non-empty.
                    errorsBatch.Add(new StudentErrorBatchItem
                    {
                        FilePath = entry.ImagePath,
                        StudentId = sid,
                        RollNo = rno,
                        SetCode = entry.SetCode ?? "",
                        Remarks = string.IsNullOrEmpty(cls) ? $"Unmatched: Student ID not found in registered student list" : $"Unmatched: Student ID not found in Class {cls} roster",
                        RawAnswersJson = Newtonsoft.Json.JsonConvert.SerializeObject(entry.Answers),
                        HasWarning = 0,
                        WarningDetails = "UNMATCHED_ID"
                    });
                    continue;
                }

                // Successful image paths are collected so that any earlier error rows for them can
                // be removed after the inserts.
                successFilePaths.Add(entry.ImagePath);

                // Non-empty roster values override the scanned ID and roll. TotalBubbleFillup
                // counts answers that are not empty, "NONE" or "EMPTY", ignoring case. For
                // example, {"1":"A","2":"none","3":""} counts 1.
                resultsBatch.Add(new StudentResultBatchItem
                {
                    StudentId = matchedStudent != null && !string.IsNullOrEmpty(matchedStudent.StudentId) ? matchedStudent.StudentId : sid,
                    RollNo = matchedStudent != null && !string.IsNullOrEmpty(matchedStudent.RollNo) ? matchedStudent.RollNo : rno,
                    StudentName = matchedStudent?.StudentName ?? "",
                    SetCode = entry.SetCode ?? "",
                    TotalMark = pr.FullMarks,
                    ObtainedMark = pr.ObtainedMarks,
                    CorrectAnswers = pr.CorrectCount,
                    WrongAnswers = pr.WrongCount,
                    NegativeMarks = pr.NegMarks,
                    TotalBubbleFillup = entry.Answers?.Values.Count(v => !string.IsNullOrEmpty(v) && !v.Equals("NONE", StringComparison.OrdinalIgnoreCase) && !v.Equals("EMPTY", StringComparison.OrdinalIgnoreCase)) ?? 0,
                    Status = pr.Status.ToString(),
                    Remarks = "",
                    HasWarning = entry.HasWarning ? 1 : 0,
                    WarningDetails = entry.WarningDetails,
                    ImagePath = entry.ImagePath,
                    RawAnswers = Newtonsoft.Json.JsonConvert.SerializeObject(entry.Answers)
                });
            }

            // Batch Inserts
            if (resultsBatch.Count > 0)
                await _resultRepository.UpsertResultsBatchAsync(SelectedExam.Id, _schoolId, resultsBatch, IdentityType == (int)IdIdentificationMode.RollNo);

            // When matching is off, matchedStudent stays null, and the scanned ID and roll are
            // saved as-is.
            if (errorsBatch.Count > 0)
            {
                await _errorRepository.UpsertErrorsBatchAsync(GetErrorTableName(), SelectedExam.Id, _schoolId, errorsBatch);

                // Entries without an image path cannot be matched against StudentResult.ImagePath,
                // so they are excluded from the cleanup.
                var errorPaths = errorsBatch.Select(e => e.FilePath).Where(p => !string.IsNullOrEmpty(p)).ToList();
                if (errorPaths.Count > 0)
                {
                    // Paths are deleted in chunks of 100 to bound the parameter count per
                    // statement. For example, 250 paths run as three deletes of 100, 100 and 50.
                    // Names restart at @ep0 because each statement has its own parameter list.
                    foreach (var errorChunk in errorPaths.Chunk(100))
                    {
                        var pNames = string.Join(",", errorChunk.Select((_, i) => $"@ep{i}"));
                        var ps = errorChunk.Select((p, i) => new Microsoft.Data.Sqlite.SqliteParameter($"@ep{i}", p)).ToList();
                        ps.Add(new Microsoft.Data.Sqlite.SqliteParameter("@ExamId", SelectedExam.Id));
                        ps.Add(new Microsoft.Data.Sqlite.SqliteParameter("@SchoolId", _schoolId));
                        // Removes result rows for images that are now errors in this exam and
                        // school.
                        await _databaseService.ExecuteNonQueryAsync($"DELETE FROM StudentResult WHERE ExamId = @ExamId AND SchoolId = @SchoolId AND ImagePath IN ({pNames})", ps);
                    }
                }
            }

            // Removes error rows for images that produced a result in this run.
            if (successFilePaths.Count > 0)
                await _errorRepository.DeleteErrorsByPathBatchAsync(GetErrorTableName(), GetErrorFilePathColumn(), SelectedExam.Id, _schoolId, successFilePaths);

            // Track OMR processed counter for limit enforcement
            await _settingsRepository.IncrementProcessedOmrCountAsync(Mode, omrResult.Entries.Count);
            // Push aggregate usage (fire-and-forget)
            OmrTemplateCatalogService.TrackOmrProcessAsync(_schoolId, null, omrResult.Entries.Count, false);
        }
    }
}
