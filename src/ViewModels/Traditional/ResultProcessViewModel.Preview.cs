/*
 * Lets the image preview popup save edits to a saved exam result, or delete it.
 * UpdateResultFromPreviewAsync reloads the answer keys for SelectedExam and normalises the set
 * code. When the selected row holds RawAnswers JSON and a key exists for that set, it regrades;
 * otherwise it saves the identity fields without regrading. It then writes either by result id or
 * by an upsert on exam, school and identity. DeleteResultFromPreviewAsync removes rows by id, or
 * by roll number or student id. Both methods finish by reloading the saved results on the UI
 * dispatcher, so the grid reflects the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using Microsoft.Win32;
using TORLANIX.Data.Enums;
using TORLANIX.Data.Repositories;
using TORLANIX.Logic;
using TORLANIX.Models;
using TORLANIX.Utils;
using TORLANIX.Views;

namespace TORLANIX.ViewModels.Traditional
{
    /// <summary>
    /// ViewModel for Manual Review and Image Preview.
    /// </summary>
    public partial class ResultProcessViewModel : ObservableObject
    {
        /// <summary>
        /// Returns false only when the chosen set has no answer key, so the caller keeps the popup
        /// open; every other path saves, reloads the saved results and returns true.
        /// </summary>
        public async Task<bool> UpdateResultFromPreviewAsync(string newSet, string newReg, string newRoll, string remarks, string warningDetails, int resultId, string imagePath)
        {
            // Preload current answer keys for grading
            if (SelectedExam != null)
            {
                // Reloads _answerKeys for this exam first, so the set check and grading below use
                // the current keys.
                await LoadAnswerKeysAsync(SelectedExam.Id);
                // A single-set exam forces set A, whatever set was typed.
                if (SelectedExam.TotalSetCode == 1) newSet = "A";

                // A blank set defaults to "A"; otherwise the input is trimmed and upper-cased, so
                // " b " becomes "B".
                string setKey = string.IsNullOrWhiteSpace(newSet) ? "A" : newSet.Trim().ToUpper();

                // The set is only checked when some keys were loaded; if _answerKeys is null or
                // empty, any set passes and falls through to the branch that doesn't regrade.
                if (_answerKeys != null && _answerKeys.Count > 0 && !_answerKeys.ContainsKey(setKey))
                {
                    if (SelectedExam.TotalSetCode == 1 && _answerKeys.ContainsKey("A"))
                    {
                        setKey = "A";
                        newSet = "A";
                    }
                    else
                    {
                        Alert.Warning($"No answer key found for Set {setKey}.", "Warning");
                        return false; // Indicate fail so popup doesn't close
                    }
                }

                // Extract RawAnswers from database to perform native grading with the new set key
                Dictionary<string, string>? rawAnswers = null;
                // Regrading needs a RawAnswers column on the selected row, and its value must not
                // be DBNull.
                if (SelectedSavedResult.Row.Table.Columns.Contains("RawAnswers") && SelectedSavedResult["RawAnswers"] != DBNull.Value)
                {
                    var rawJson = SelectedSavedResult["RawAnswers"]?.ToString() ?? "";
                    if (!string.IsNullOrWhiteSpace(rawJson))
                    {
                        // The JSON is read as a map from question to marked answer string.
                        rawAnswers = JsonConvert.DeserializeObject<Dictionary<string, string>>(rawJson);
                    }
                }

                // Grade only when raw answers exist and the chosen set has a key; otherwise the
                // else branch stores the new identity without grading.
                if (rawAnswers != null && rawAnswers.Count > 0 && _answerKeys != null && _answerKeys.ContainsKey(setKey))
                {
                    // A per-school, per-mode setting decides how multiple-filled bubbles are
                    // handled during grading.
                    bool showInCorrection = string.Equals(await _settingsRepository.GetMultipleFillsBehaviorAsync(_schoolId, Mode), "ShowInCorrection", StringComparison.OrdinalIgnoreCase);
                    var graded = GradingService.GradeEntry(rawAnswers, SelectedExam, _answerKeys, setKey, showInCorrection);

                    // Update in DB Natively
                    if (resultId > 0)
                    {
                        // A positive id updates the existing row in place with the new marks; the
                        // image path isn't passed on this path.
                        await _resultRepository.UpdateSingleResultByIdAsync(
                            resultId,
                            newReg,
                            newRoll,
                            setKey,
                            graded.FullMarks,
                            graded.ObtainedMarks,
                            graded.CorrectCount,
                            graded.WrongCount,
                            graded.NegMarks,
                            graded.Status.ToString(),
                            graded.Remarks,
                            graded.HasWarning,
                            graded.WarningDetails,
                            ""
                        );
                    }
                    else
                    {
                        // With no id, the result is upserted by exam, school and identity. The
                        // bubble-fill count skips values that are empty, "NONE" or "EMPTY", so
                        // {"1":"A","2":"NONE","3":""} counts 1. The boolean argument says whether
                        // roll number is the identity mode.
                        await _resultRepository.UpsertResultAsync(
                            SelectedExam.Id,
                            _schoolId,
                            newReg,
                            newRoll,
                            "",
                            setKey,
                            graded.FullMarks,
                            graded.ObtainedMarks,
                            graded.CorrectCount,
                            graded.WrongCount,
                            graded.NegMarks,
                            rawAnswers.Values.Count(v => !string.IsNullOrEmpty(v) && !v.Equals("NONE", StringComparison.OrdinalIgnoreCase) && !v.Equals("EMPTY", StringComparison.OrdinalIgnoreCase)),
                            graded.Status.ToString(),
                            graded.Remarks,
                            IdentityType == (int)IdIdentificationMode.RollNo,
                            graded.HasWarning,
                            graded.WarningDetails,
                            imagePath,
                            ""
                        );
                    }
                }
                else
                {
                    // Without grading, an update by id zeroes all marks, sets validity to VALID
                    // and clears remarks and warnings; the caller's remarks and warningDetails
                    // aren't used here.
                    if (resultId > 0)
                    {
                        await _resultRepository.UpdateSingleResultByIdAsync(
                            resultId,
                            newReg,
                            newRoll,
                            setKey,
                            0, // fullmark
                            0, // obtained
                            0, // correct
                            0, // wrong
                            0, // neg marks
                            "VALID", // validity
                            "", // remarks
                            0, // has warning
                            "", // warning details
                            ""
                        );
                    }
                    else
                    {
                        // On the upsert path the marks come from the selected row. Each column is
                        // read only if it exists and defaults to 0 otherwise. The caller's remarks
                        // and warning details are stored with them.
                        double currentFullMark = SelectedSavedResult.Row.Table.Columns.Contains("FullMark") ? Convert.ToDouble(SelectedSavedResult["FullMark"]) : 0d;
                        double currentObtainedMark = SelectedSavedResult.Row.Table.Columns.Contains("ObtainedMark") ? Convert.ToDouble(SelectedSavedResult["ObtainedMark"]) : 0d;
                        int currentCorrect = SelectedSavedResult.Row.Table.Columns.Contains("CorrectAnswers") ? Convert.ToInt32(SelectedSavedResult["CorrectAnswers"]) : 0;
                        int currentWrong = SelectedSavedResult.Row.Table.Columns.Contains("WrongAnswers") ? Convert.ToInt32(SelectedSavedResult["WrongAnswers"]) : 0;
                        double currentNegMarks = SelectedSavedResult.Row.Table.Columns.Contains("NegativeMarks") ? Convert.ToDouble(SelectedSavedResult["NegativeMarks"]) : 0d;
                        int currentTotalFill = SelectedSavedResult.Row.Table.Columns.Contains("TotalBubbleFillup") ? Convert.ToInt32(SelectedSavedResult["TotalBubbleFillup"]) : 0;

                        await _resultRepository.UpsertResultAsync(
                            SelectedExam.Id,
                            _schoolId,
                            newReg,
                            newRoll,
                            "",
                            setKey,
                            currentFullMark, // fullmark
                            currentObtainedMark, // obtained
                            currentCorrect, // correct
                            currentWrong, // wrong
                            currentNegMarks, // neg marks
                            currentTotalFill,
                            "VALID", // validity
                            remarks, // remarks
                            IdentityType == (int)IdIdentificationMode.RollNo,
                            0, // has warning
                            warningDetails, // warning details
                            imagePath,
                            ""
                        );
                    }
                }
            }
            else
            {
                // With no exam selected, only an update by id is possible, and it uses newSet as
                // given. With no id, nothing is written, but the list is still reloaded.
                if (resultId > 0)
                {
                    await _resultRepository.UpdateSingleResultByIdAsync(
                        resultId,
                        newReg,
                        newRoll,
                        newSet,
                        0, // fullmark
                        0, // obtained
                        0, // correct
                        0, // wrong
                        0, // neg marks
                        "VALID", // validity
                        "", // remarks
                        0, // has warning
                        "", // warning details
                        ""
                    );
                }
            }

            // Refresh the dashboard on the dispatcher
            if (Application.Current?.Dispatcher != null)
            {
                // InvokeAsync with an async lambda yields a Task<Task>; Unwrap makes this await
                // the whole reload rather than just its start.
                await Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    await LoadSavedResultsAsync();
                }).Task.Unwrap();
            }
            else
            {
                // With no WPF application or dispatcher, the reload runs directly on the current
                // context.
                await LoadSavedResultsAsync();
            }

            return true;
        }

        /// <summary>
        /// Always returns true once the delete and the reload have finished.
        /// </summary>
        public async Task<bool> DeleteResultFromPreviewAsync(int resultId, string rollNo, string studentId)
        {
            if (resultId > 0)
            {
                await _resultRepository.DeleteSingleResultByIdAsync(resultId);
            }
            else if (SelectedExam != null)
            {
                // The column name is always one of two fixed names picked by identity mode. The
                // key value itself is passed as a parameter.
                var field = IdentityType == (int)IdIdentificationMode.RollNo ? "RollNo" : "StudentId";
                var keyToUse = IdentityType == (int)IdIdentificationMode.RollNo ? rollNo : studentId;

                // Removes every row for this exam and school that matches the key, so duplicate
                // rows for one student all go.
                string query = $"DELETE FROM StudentResult WHERE ExamId = @ExamId AND SchoolId = @SchoolId AND {field} = @Key";
                await _databaseService.ExecuteNonQueryAsync(query, new List<Microsoft.Data.Sqlite.SqliteParameter>
                {
                    new Microsoft.Data.Sqlite.SqliteParameter("@ExamId", SelectedExam.Id),
                    new Microsoft.Data.Sqlite.SqliteParameter("@SchoolId", _schoolId),
                    new Microsoft.Data.Sqlite.SqliteParameter("@Key", keyToUse)
                });
            }

            if (Application.Current?.Dispatcher != null)
            {
                await Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    // The selection is cleared before reloading, so nothing stays bound to the
                    // deleted row.
                    SelectedSavedResult = null;
                    await LoadSavedResultsAsync();
                }).Task.Unwrap();
            }
            else
            {
                SelectedSavedResult = null;
                await LoadSavedResultsAsync();
            }

            return true;
        }
    }
}
