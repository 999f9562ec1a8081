/*
 * Builds two outputs from an exam comparison: an Excel workbook of counts and student lists
 * already held by the view model, and one SMS for each saved result. The export always writes a
 * Summary sheet, then adds each list sheet only when its source collection has items, and saves
 * the file once at the end. The SMS command reads the exam's results and the school's subscription
 * students from SQLite and indexes the students by normalized ID and by roll. It then posts one
 * message at a time on a background thread and pushes progress to the UI through the dispatcher.
 * Button and overlay state is set before the work starts and reset in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Threading.Channels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using Microsoft.Data.Sqlite;
using TORLANIX.Config;
using TORLANIX.Utils;

namespace TORLANIX.ViewModels.Traditional
{
    public partial class ResultProcessViewModel : ObservableObject
    {
        /// <summary>
        /// The whole workbook is built in memory before anything touches the disk, so an exception
        /// before SaveAs leaves no file. Any exception goes to ExceptionHandler, and the success
        /// alert is not shown.
        /// </summary>
        [RelayCommand]
        public void ExportFullComparisonExcel(string filePath)
        {
            try
            {
                // The using declaration disposes the workbook when the method leaves the try
                // block, whether the save succeeded or something threw.
                using var workbook = new ClosedXML.Excel.XLWorkbook();

                // Sheet 1: Summary
                var summarySheet = workbook.Worksheets.Add("Summary");
                summarySheet.Cell(1, 1).Value = Session.SchoolName;
                // Merging A1:B1 centres the school name over the two-column Metric/Count table,
                // which starts at row 4. Row 3 stays empty as a spacer.
                summarySheet.Range(1, 1, 1, 2).Merge().Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
                summarySheet.Cell(1, 1).Style.Font.Bold = true;
                
                // With no exam selected the null-conditional yields null, and string concatenation
                // turns it into an empty string, so the title ends with the dash.
                summarySheet.Cell(2, 1).Value = "Exam Comparison - " + SelectedExam?.DisplayText;
                summarySheet.Range(2, 1, 2, 2).Merge().Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
                
                summarySheet.Cell(4, 1).Value = "Metric";
                summarySheet.Cell(4, 2).Value = "Count";
                summarySheet.Range(4, 1, 4, 2).Style.Font.Bold = true;
                summarySheet.Range(4, 1, 4, 2).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromArgb(0, 120, 215);
                summarySheet.Range(4, 1, 4, 2).Style.Font.FontColor = ClosedXML.Excel.XLColor.White;

                summarySheet.Cell(5, 1).Value = "Total Registered Students";
                // The counts are copied from the Compare* properties as they stand, and this
                // method does not recompute them from the list collections used for the sheets
                // below.
                summarySheet.Cell(5, 2).Value = CompareTotalRegistered;
                
                summarySheet.Cell(6, 1).Value = "Total Scanned OMR Sheets";
                summarySheet.Cell(6, 2).Value = CompareTotalScanned;
                
                summarySheet.Cell(7, 1).Value = "Present / Matched";
                summarySheet.Cell(7, 2).Value = CompareTotalMatched;
                
                summarySheet.Cell(8, 1).Value = "Absent Students";
                summarySheet.Cell(8, 2).Value = CompareTotalAbsent;
                
                summarySheet.Cell(9, 1).Value = "Unmatched / Invalid OMRs";
                summarySheet.Cell(9, 2).Value = CompareTotalUnmatched;
                
                // Column widths are fitted only after every cell is written, so each column fits
                // its longest value.
                summarySheet.Columns().AdjustToContents();

                // Sheet 2: Absent Students
                if (_allAbsentStudents.Count > 0)
                {
                    // The sheet is created only when there are absent students, so the workbook
                    // can end up with the Summary sheet alone.
                    var absentSheet = workbook.Worksheets.Add("Absent Students");
                    string[] headers = {"Sl.", "Student ID", "Roll No", "Student Name", "Section", "Mobile No"};
                    for (int i = 0; i < headers.Length; i++)
                    {
                        // ClosedXML cells are 1-based, hence i + 1. Header text goes in row 1, and
                        // data starts at row 2.
                        var cell = absentSheet.Cell(1, i + 1);
                        cell.Value = headers[i];
                        cell.Style.Font.Bold = true;
                        cell.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromArgb(231, 76, 60);
                        cell.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
                    }
                    int row = 2;
                    foreach (var item in _allAbsentStudents)
                    {
                        absentSheet.Cell(row, 1).Value = item.Sl;
                        absentSheet.Cell(row, 2).SetValue(item.StudentId);
                        absentSheet.Cell(row, 3).SetValue(item.RollNo);
                        absentSheet.Cell(row, 4).Value = item.StudentName;
                        absentSheet.Cell(row, 5).Value = item.SectionName;
                        absentSheet.Cell(row, 6).SetValue(item.MobileNo);
                        row++;
                    }
                    absentSheet.Columns().AdjustToContents();
                }

                // Sheet 3: Unmatched OMRs
                if (InvalidEntries.Count > 0)
                {
                    var unmatchedSheet = workbook.Worksheets.Add("Unmatched OMRs");
                    string[] headers = {"Sl.", "Scanned Reg No", "Scanned Roll", "Set", "Remarks / Issue"};
                    for (int i = 0; i < headers.Length; i++)
                    {
                        var cell = unmatchedSheet.Cell(1, i + 1);
                        cell.Value = headers[i];
                        cell.Style.Font.Bold = true;
                        cell.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromArgb(243, 156, 18);
                        cell.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
                    }
                    int row = 2;
                    foreach (var item in InvalidEntries)
                    {
                        unmatchedSheet.Cell(row, 1).Value = item.Sl;
                        // The StudentId and RollNo of these entries are written under the "Scanned
                        // Reg No" and "Scanned Roll" headers.
                        unmatchedSheet.Cell(row, 2).SetValue(item.StudentId);
                        unmatchedSheet.Cell(row, 3).SetValue(item.RollNo);
                        unmatchedSheet.Cell(row, 4).Value = item.SetCode;
                        unmatchedSheet.Cell(row, 5).Value = item.Remarks;
                        row++;
                    }
                    unmatchedSheet.Columns().AdjustToContents();
                }
                else if (_allUnmatchedOmrs.Count > 0)
                {
                    var unmatchedSheet = workbook.Worksheets.Add("Unmatched OMRs");
                    // The fallback layout adds two mark columns, with FullMark written under "Exam
                    // Mark" and ObtainedMark under "Obtained Mark".
                    string[] headers = {"Sl.", "Scanned Reg No", "Scanned Roll", "Set", "Exam Mark", "Obtained Mark", "Remarks"};
                    for (int i = 0; i < headers.Length; i++)
                    {
                        var cell = unmatchedSheet.Cell(1, i + 1);
                        cell.Value = headers[i];
                        cell.Style.Font.Bold = true;
                        cell.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromArgb(243, 156, 18);
                        cell.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
                    }
                    int row = 2;
                    foreach (var item in _allUnmatchedOmrs)
                    {
                        unmatchedSheet.Cell(row, 1).Value = item.Sl;
                        unmatchedSheet.Cell(row, 2).SetValue(item.ScannedRegNo);
                        unmatchedSheet.Cell(row, 3).SetValue(item.ScannedRollNo);
                        unmatchedSheet.Cell(row, 4).Value = item.SetCode;
                        unmatchedSheet.Cell(row, 5).Value = item.FullMark;
                        unmatchedSheet.Cell(row, 6).Value = item.ObtainedMark;
                        unmatchedSheet.Cell(row, 7).Value = item.Remarks;
                        row++;
                    }
                    unmatchedSheet.Columns().AdjustToContents();
                }

                // Sheet 4: Present Students
                if (_allMatchedStudents.Count > 0)
                {
                    var presentSheet = workbook.Worksheets.Add("Present Students");
                    // Present rows show both the registered StudentId and the ScannedRegNo read
                    // from the sheet, so the two can be compared side by side.
                    string[] headers = {"Sl.", "Student ID", "Scanned Reg", "Roll No", "Student Name", "Section", "Set", "Obtained Mark"};
                    for (int i = 0; i < headers.Length; i++)
                    {
                        var cell = presentSheet.Cell(1, i + 1);
                        cell.Value = headers[i];
                        cell.Style.Font.Bold = true;
                        cell.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromArgb(39, 174, 96);
                        cell.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
                    }
                    int row = 2;
                    foreach (var item in _allMatchedStudents)
                    {
                        presentSheet.Cell(row, 1).Value = item.Sl;
                        presentSheet.Cell(row, 2).SetValue(item.StudentId);
                        presentSheet.Cell(row, 3).SetValue(item.ScannedRegNo);
                        presentSheet.Cell(row, 4).SetValue(item.RollNo);
                        presentSheet.Cell(row, 5).Value = item.StudentName;
                        presentSheet.Cell(row, 6).Value = item.SectionName;
                        presentSheet.Cell(row, 7).Value = item.SetCode;
                        presentSheet.Cell(row, 8).Value = item.ObtainedMark;
                        row++;
                    }
                    presentSheet.Columns().AdjustToContents();
                }

                // Sheet 5: Full Attendance Roster
                if (_allAttendanceRoster.Count > 0)
                {
                    var rosterSheet = workbook.Worksheets.Add("Full Attendance Roster");
                    // The roster covers every student with a Status column, and its mark column
                    // uses ObtainedMarkText rather than a number.
                    string[] headers = {"Sl.", "Student ID", "Roll No", "Student Name", "Section", "Status", "Set", "Obtained Mark", "Mobile No"};
                    for (int i = 0; i < headers.Length; i++)
                    {
                        var cell = rosterSheet.Cell(1, i + 1);
                        cell.Value = headers[i];
                        cell.Style.Font.Bold = true;
                        cell.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromArgb(52, 73, 94);
                        cell.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
                    }
                    int row = 2;
                    foreach (var item in _allAttendanceRoster)
                    {
                        rosterSheet.Cell(row, 1).Value = item.Sl;
                        rosterSheet.Cell(row, 2).SetValue(item.StudentId);
                        rosterSheet.Cell(row, 3).SetValue(item.RollNo);
                        rosterSheet.Cell(row, 4).Value = item.StudentName;
                        rosterSheet.Cell(row, 5).Value = item.SectionName;
                        rosterSheet.Cell(row, 6).Value = item.Status;
                        rosterSheet.Cell(row, 7).Value = item.SetCode;
                        rosterSheet.Cell(row, 8).Value = item.ObtainedMarkText;
                        rosterSheet.Cell(row, 9).SetValue(item.MobileNo);
                        row++;
                    }
                    rosterSheet.Columns().AdjustToContents();
                }

                // This is the only step that writes to disk, using the path passed as the command
                // parameter. The success alert follows only if SaveAs returns without throwing.
                workbook.SaveAs(filePath);
                Alert.Success("Full comparison report exported successfully.", "Success");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        /// <summary>
        /// SavedResults only gates whether sending may start. The recipients come from the
        /// StudentResult query below, so their number can differ from SavedResults.Count. An exam
        /// Id of -1 is treated the same as no selection.
        /// </summary>
        [RelayCommand] private async Task SendSmsAsync()
        {
            if (SelectedExam == null || SelectedExam.Id == -1 || SavedResults == null || SavedResults.Count == 0)
            {
                Alert.Warning("No results to send SMS.", "Warning");
                return;
            }

            // The button is disabled before the first await, so a second click cannot start a
            // parallel run. The finally block re-enables it on every exit path, including the
            // early return when total is 0.
            IsSmsEnabled = false;
            SmsButtonText = "Sending...";
            try
            {
                // This returns one row per stored result for the selected exam and this school.
                // The Fill Up, Correct, Wrong, Obtain Mark and Negative Mark values in each
                // message come from these rows unchanged.
                var studentQuery = @"
                    SELECT sr.StudentId, sr.StudentName, sr.RollNo, sr.SetCode, sr.ObtainedMark, sr.TotalBubbleFillup, 
                           sr.CorrectAnswers, sr.WrongAnswers, sr.NegativeMarks
                    FROM StudentResult sr
                    WHERE sr.ExamId = @ExamId AND sr.SchoolId = @SchoolId";

                var dt = await _databaseService.ExecuteQueryAsync(studentQuery, new List<SqliteParameter> {
                    new SqliteParameter("@ExamId", SelectedExam.Id),
                    new SqliteParameter("@SchoolId", _schoolId)
                });

                // Cache SubscriptionStudent SMS map: ID and Roll Number to (Name, MobileNo, ClassName)
                var subStudentsQuery = @"
                    SELECT ss.StudentId, ss.RollNo, ss.StudentName, ss.MobileNo,
                           COALESCE(NULLIF(TRIM(ss.ClassName), ''), cls.ClassName, '') AS ResolvedClassName
                    FROM SubscriptionStudents ss
                    LEFT JOIN Classes cls ON ss.ClassId = cls.Id
                    WHERE ss.SchoolId = @SchoolId";
                // This loads every subscription student of the school, without filtering by class
                // or exam. The SQL resolves the class name from the trimmed, non-empty
                // ss.ClassName first, then the joined Classes name, then an empty string.
                var subStudentsTable = await _databaseService.ExecuteQueryAsync(subStudentsQuery, new List<SqliteParameter> {
                    new SqliteParameter("@SchoolId", _schoolId)
                });

                // Both maps compare keys case-insensitively. Their keys pass through NormalizeId,
                // and the result rows are normalized the same way before lookup.
                var smsById = new Dictionary<string, (string Name, string Mobile, string ClassName)>(StringComparer.OrdinalIgnoreCase);
                var smsByRoll = new Dictionary<string, (string Name, string Mobile, string ClassName)>(StringComparer.OrdinalIgnoreCase);
                foreach (DataRow sr in subStudentsTable.Rows)
                {
                    string name = sr["StudentName"]?.ToString()?.Trim() ?? "";
                    string mobile = sr["MobileNo"]?.ToString()?.Trim() ?? "";
                    string className = sr["ResolvedClassName"]?.ToString()?.Trim() ?? "";
                    string sId = NormalizeId(sr["StudentId"]?.ToString());
                    // The first row with a given ID is kept, and later duplicates are ignored. The
                    // roll map below follows the same first-wins rule.
                    if (!string.IsNullOrEmpty(sId) && !smsById.ContainsKey(sId))
                    {
                        smsById[sId] = (name, mobile, className);
                    }
                    string sRoll = NormalizeId(sr["RollNo"]?.ToString());
                    if (!string.IsNullOrEmpty(sRoll) && !smsByRoll.ContainsKey(sRoll))
                    {
                        smsByRoll[sRoll] = (name, mobile, className);
                    }
                }

                // With no results the method returns before the overlay is shown, and the finally
                // block still restores the button.
                int total = dt.Rows.Count;
                if (total == 0)
                {
                    Alert.Warning("No results found to send SMS.", "Warning");
                    return;
                }

                // Enable progress overlay on UI thread
                IsSmsOverlayVisible = true;
                // The progress fields are reset on the calling thread before the loop moves to the
                // thread pool.
                SmsProgress = 0;
                SmsPercentText = "0%";
                SmsStatusText = $"Processed 0 of {total}";

                int sentCount = 0;
                int processedCount = 0;

                // The loop runs on the thread pool so the HTTP posts do not block the UI. Messages
                // are still sent one after another, each post awaited before the next row.
                await Task.Run(async () =>
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        // The counter is incremented before the try block, so rows that fail or
                        // have no mobile number still advance the progress bar.
                        processedCount++;
                        try
                        {
                            // Lookup order is ID first, then roll. Empty keys and "0" are skipped.
                            // Example: StudentId "0" with RollNo "15" skips the ID map and finds
                            // the student by roll "15".
                            string sId = NormalizeId(row["StudentId"]?.ToString());
                            string sRoll = NormalizeId(row["RollNo"]?.ToString());

                            // With no match, the tuple stays as three empty strings. The mobile
                            // number is then blank, so the row is skipped and not counted as sent.
                            var match = ("", "", "");
                            if (!string.IsNullOrEmpty(sId) && sId != "0" && smsById.TryGetValue(sId, out var m1))
                            {
                                match = m1;
                            }
                            else if (!string.IsNullOrEmpty(sRoll) && sRoll != "0" && smsByRoll.TryGetValue(sRoll, out var m2))
                            {
                                match = m2;
                            }

                            string mobile = match.Item2;
                            if (!string.IsNullOrWhiteSpace(mobile))
                            {
                                // The name comes from the result row first, then from the
                                // subscription record, then falls back to "Student".
                                string name = !string.IsNullOrWhiteSpace(row["StudentName"]?.ToString())
                                    ? row["StudentName"].ToString()!
                                    : !string.IsNullOrWhiteSpace(match.Item1) ? match.Item1 : "Student";

                                // The class comes from the subscription record first, then from
                                // the exam's class, then falls back to "N/A".
                                string className = !string.IsNullOrWhiteSpace(match.Item3)
                                    ? match.Item3
                                    : !string.IsNullOrWhiteSpace(SelectedExam.ClassName) ? SelectedExam.ClassName : "N/A";

                                // DisplayText is split on '|', with segment 0 used as the year and
                                // segment 1 as the title. Example: "A | B" gives title "B" and
                                // year "A". Text without '|' gives title "Exam" and the whole text
                                // as the year.
                                var parts = SelectedExam.DisplayText.Split('|');
                                string examTitle = parts.Length > 1 ? parts[1].Trim() : "Exam";
                                string academicYear = parts.Length > 0 ? parts[0].Trim() : "";

                                string message = $"{name}, Student of Class {className}, {examTitle}-{academicYear}, " +
                                                 $"Total Question:{SelectedExam.TotalQuestions}, Fill Up:{row["TotalBubbleFillup"]}, " +
                                                 $"Correct:{row["CorrectAnswers"]}, Wrong:{row["WrongAnswers"]}, " +
                                                 $"Obtain Mark:{row["ObtainedMark"]}, Negative Mark:{row["NegativeMarks"]}";

                                var body = new { schoolId = _schoolId, mobileNo = mobile, message = message };
                                // The cache is bypassed so each post is a real send. sentCount
                                // rises only once PostAsync returns without throwing, and an
                                // exception skips the increment and lands in the empty catch.
                                await _apiService.PostAsync(ApiEndpoints.SmsSend, body, useCache: false);
                                sentCount++;
                            }
                        }
                        catch
                        {
                            // Silently skip individual failures in bulk SMS sending
                        }

                        // Update detailed progress after every record on UI thread
                        double percent = (processedCount * 100.0) / total;
                        // Invoke blocks the worker until the UI thread has applied the values. If
                        // Application.Current is null, the update is skipped. Example: 3 of 8
                        // processed gives percent 37.5, shown as "37%" because the cast truncates.
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            SmsProgress = percent;
                            SmsPercentText = $"{(int)percent}%";
                            SmsStatusText = $"Processed {processedCount} of {total}";
                        });

                        // The delay adds roughly total × 10 ms to the run. For 500 results that is
                        // about five seconds on top of the posts.
                        await Task.Delay(10); // Small delay to guarantee visual smoothness in WPF
                    }
                });

                // The count excludes rows with no mobile number and rows whose post threw, so it
                // can be lower than the number of results.
                Alert.Success($"Successfully sent SMS to {sentCount} students.", "Success");
            }
            catch (Exception ex)
            {
                // Failures outside the per-row try land here, such as the two queries or a null
                // SelectedExam.DisplayText before the loop's catch. The success alert is then
                // skipped.
                ExceptionHandler.Handle(ex);
            }
            finally
            {
                // These resets run on every exit: normal completion, an early return, or an
                // exception.
                IsSmsOverlayVisible = false;
                IsSmsEnabled = true;
                SmsButtonText = "✉  Send SMS";
            }
        }
    }
}
