/*
 * Partial change handlers that the CommunityToolkit generated property setters call when
 * selections or search texts change. Choosing an exam clears the search and comparison state and
 * then either starts loading that exam's data or clears the saved results and the fix panel.
 * Selecting an invalid entry fills the correction panel and builds rows only for its faint or
 * multiple-marked answers. Search and comparison text changes re-run their filters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using TORLANIX.Models;
using Newtonsoft.Json.Linq;

namespace TORLANIX.ViewModels.Traditional
{
    public partial class ResultProcessViewModel : ObservableObject
    {
        partial void OnSelectedExamChanged(ExamChoice? value)
        {
            SearchText = string.Empty;
            _lastComparisonStudentsDt = null;
            IsComparisonModalOpen = false;
            _allAbsentStudents.Clear();
            _allMatchedStudents.Clear();
            _allAttendanceRoster.Clear();
            DisplayedAbsentStudents.Clear();
            DisplayedMatchedStudents.Clear();
            DisplayedAttendanceRoster.Clear();

            // A null selection and an Id of -1 are treated the same, so only a real exam starts a
            // load; the early return skips the result reset below.
            if (value != null && value.Id != -1)
            {
                LoadExamDataAsync(value.Id);
                return;
            }

            SavedResults = null;
            InvalidEntries.Clear();
            ErrorCountText = "0";
            IsFixPanelVisible = false;
        }

        partial void OnSavedResultsChanged(DataView? value)
        {
            // A null view gives a count of zero.
            TotalOmrCount = value?.Count ?? 0;
        }

        partial void OnSearchTextChanged(string value)
        {
            ApplySearchFilter();
        }

        partial void OnSelectedInvalidEntryChanged(ProcessedResult? value)
        {
            if (value != null)
            {
                FixStudentId = value.StudentId;
                FixRollNo = value.RollNo;
                FixSetCode = value.SetCode;
                IsFixPanelVisible = true;

                // For an ImagePath like C:\scans\a.png the title becomes "CORRECTION TOOL -
                // a.png"; with no path it stays the plain title.
                string fileName = !string.IsNullOrWhiteSpace(value.ImagePath) ? Path.GetFileName(value.ImagePath) : "";
                CorrectionToolTitle = !string.IsNullOrWhiteSpace(fileName) ? "CORRECTION TOOL - " + fileName : "CORRECTION TOOL";

                LoadImage(value.ImagePath);
                FixAnswersList.Clear();

                if (value.Answers != null)
                {
                    var faintQuestions = new HashSet<string>();
                    // WarningDetails is read as a JSON object whose "faint_questions" array holds
                    // question keys; {"faint_questions":["3"]} marks key "3" as faint.
                    if (!string.IsNullOrWhiteSpace(value.WarningDetails))
                    {
                        try
                        {
                            if (JObject.Parse(value.WarningDetails)["faint_questions"] is JArray faintArray)
                            {
                                foreach (JToken token in faintArray)
                                {
                                    faintQuestions.Add(token.ToString());
                                }
                            }
                        }
                        catch
                        {
                            // Malformed warning details are ignored.
                        }
                    }

                    foreach (KeyValuePair<string, string> kvp in value.Answers)
                    {
                        string questionKey = kvp.Key;
                        string answer = kvp.Value;
                        bool isFaint = faintQuestions.Contains(questionKey);
                        // An answer such as "A,B" counts as multiple, and the row then shows
                        // "MULTIPLE".
                        bool isMultiple = answer.Equals("MULTIPLE", StringComparison.OrdinalIgnoreCase) || answer.Contains(',');
                        // Only faint or multiple answers get an edit row. When an answer is both,
                        // the faint status text is shown, and int.Parse throws if a flagged key is
                        // not numeric.
                        if (isFaint || isMultiple)
                        {
                            FixAnswersList.Add(new AnswerEditRow
                            {
                                QuestionNumber = int.Parse(questionKey),
                                StatusText = isFaint ? "হালকা ভরাট ⚠\uFE0F" : "একাধিক ভরাট ❌",
                                SelectedAnswer = isMultiple ? "MULTIPLE" : answer
                            });
                        }
                    }
                }
            }
            else
            {
                // Clearing the selection hides the panel and drops its image and rows.
                IsFixPanelVisible = false;
                SelectedImageSource = null;
                FixAnswersList.Clear();
            }
        }

        partial void OnSelectedCompareSectionChanged(string value)
        {
            ApplyComparisonFilter();
        }

        partial void OnCompareSearchTextChanged(string value)
        {
            ApplyComparisonFilter();
        }
    }
}
