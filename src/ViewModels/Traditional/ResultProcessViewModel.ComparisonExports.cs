/*
 * Filters four in-memory comparison lists (absent students, unmatched OMR sheets, matched students
 * and the full attendance roster) by section and search text, writes matched student names back
 * into saved results, and exports each list to an Excel workbook. ApplyComparisonFilter reads the
 * _all* backing lists and replaces the Displayed* properties with new collections. The four export
 * commands read only those Displayed* collections, so each file holds exactly the rows and serial
 * numbers left by the last filter. ApplyNamesToSavedResultsAsync updates the database one row at a
 * time and reloads saved results at the end. Failures in the update and in the exports go to
 * ExceptionHandler and are not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TORLANIX.Models;
using TORLANIX.Services;
using TORLANIX.Utils;
using Microsoft.Data.Sqlite;
using Dapper;
using ClosedXML.Excel;

namespace TORLANIX.ViewModels.Traditional
{
    public partial class ResultProcessViewModel : ObservableObject
    {
        /// <summary>
        /// Rebuilds all four displayed lists from the same two criteria, so one call after a change
        /// to either the section or the search text keeps every list consistent with the other
        /// three.
        /// </summary>
        private void ApplyComparisonFilter()
        {
            // A null section counts as "All". Null search text becomes empty and is trimmed, so
            // whitespace-only input turns text search off, and "  12 " searches for "12".
            string sec = SelectedCompareSection ?? "All";
            string q = (CompareSearchText ?? "").Trim();

            // Absent students
            var filteredAbsents = _allAbsentStudents.AsEnumerable();
            // The section test is a case-insensitive exact match, while the text test below is a
            // case-insensitive substring match on any of four fields. When both are set, an item
            // must pass both.
            if (sec != "All")
                filteredAbsents = filteredAbsents.Where(x => x.SectionName.Equals(sec, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(q))
                filteredAbsents = filteredAbsents.Where(x => 
                    x.StudentId.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    x.RollNo.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    x.StudentName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    x.SectionName.Contains(q, StringComparison.OrdinalIgnoreCase));

            // Sl is written onto the item objects themselves, numbered 1..n in filtered order. If
            // the filter keeps 3 of 10 absentees, those three get 1, 2 and 3, and the other seven
            // keep whatever numbers an earlier filter gave them.
            var absentList = filteredAbsents.ToList();
            for (int i = 0; i < absentList.Count; i++) absentList[i].Sl = i + 1;
            // The property gets a new collection instance instead of an in-place edit of the old
            // one.
            DisplayedAbsentStudents = new ObservableCollection<AbsentStudentItem>(absentList);

            // Unmatched OMRs
            var filteredUnmatched = _allUnmatchedOmrs.AsEnumerable();
            // Unmatched sheets are not tested against the section, so choosing a section leaves
            // this list filtered by search text only.
            if (!string.IsNullOrEmpty(q))
                filteredUnmatched = filteredUnmatched.Where(x => 
                    x.ScannedRegNo.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    x.ScannedRollNo.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    x.SetCode.Contains(q, StringComparison.OrdinalIgnoreCase));

            var unmatchedList = filteredUnmatched.ToList();
            for (int i = 0; i < unmatchedList.Count; i++) unmatchedList[i].Sl = i + 1;
            DisplayedUnmatchedOmrs = new ObservableCollection<UnmatchedOmrItem>(unmatchedList);

            // Matched Students
            var filteredMatched = _allMatchedStudents.AsEnumerable();
            // Unlike the absent list, the search here also checks ScannedRegNo. A query can
            // therefore find a student by the registered ID or by the number read from the sheet.
            if (sec != "All")
                filteredMatched = filteredMatched.Where(x => x.SectionName.Equals(sec, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(q))
                filteredMatched = filteredMatched.Where(x => 
                    x.StudentId.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    x.ScannedRegNo.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    x.RollNo.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    x.StudentName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    x.SectionName.Contains(q, StringComparison.OrdinalIgnoreCase));

            var matchedList = filteredMatched.ToList();
            for (int i = 0; i < matchedList.Count; i++) matchedList[i].Sl = i + 1;
            DisplayedMatchedStudents = new ObservableCollection<MatchedStudentItem>(matchedList);

            // Full Attendance Roster
            var filteredRoster = _allAttendanceRoster.AsEnumerable();
            if (sec != "All")
                filteredRoster = filteredRoster.Where(x => x.SectionName.Equals(sec, StringComparison.OrdinalIgnoreCase));
            // Status is searched as well, so typing part of a status value narrows the roster to
            // rows with that status.
            if (!string.IsNullOrEmpty(q))
                filteredRoster = filteredRoster.Where(x => 
                    x.StudentId.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    x.RollNo.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    x.StudentName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    x.SectionName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    x.Status.Contains(q, StringComparison.OrdinalIgnoreCase));

            var rosterList = filteredRoster.ToList();
            for (int i = 0; i < rosterList.Count; i++) rosterList[i].Sl = i + 1;
            DisplayedAttendanceRoster = new ObservableCollection<AttendanceRosterItem>(rosterList);
        }

        /// <summary>
        /// Pushes names from matched students into the StudentResult rows that those matches point
        /// to through ResultId.
        /// </summary>
        [RelayCommand]
        public async Task ApplyNamesToSavedResultsAsync()
        {
            // The guard needs a selected exam whose Id is not -1 and at least one matched student.
            // The loop walks _allMatchedStudents, not the displayed list, so the current filter
            // does not limit which rows are updated.
            if (SelectedExam == null || SelectedExam.Id == -1 || _allMatchedStudents.Count == 0)
            {
                Alert.Info("No matched students available to apply names.", "Information");
                return;
            }

            try
            {
                int count = 0;
                foreach (var match in _allMatchedStudents)
                {
                    // Blank or whitespace names are skipped and not counted, so they never
                    // overwrite a stored name with empty text.
                    if (string.IsNullOrWhiteSpace(match.StudentName)) continue;

                    // The WHERE clause checks both the result Id and _schoolId, so a ResultId that
                    // belongs to another school's row updates nothing.
                    string updateSql = @"
                        UPDATE StudentResult 
                        SET StudentName = @Name 
                        WHERE Id = @Id AND SchoolId = @SchoolId";
                    
                    // Statements run one after another, each awaited. If one throws, the rows
                    // already updated stay changed, and the reload and success message are
                    // skipped.
                    await _databaseService.ExecuteNonQueryAsync(updateSql, new List<SqliteParameter>
                    {
                        new SqliteParameter("@Name", match.StudentName),
                        new SqliteParameter("@Id", match.ResultId),
                        new SqliteParameter("@SchoolId", _schoolId)
                    });
                    // count tracks statements issued, not rows changed. With 40 matches of which 2
                    // have blank names, it reports 38 even if some Ids match no row.
                    count++;
                }

                // Runs only after every update finishes, so the reloaded saved results include all
                // the new names.
                await LoadSavedResultsAsync();
                Alert.Success($"Successfully applied and saved student names for {count} OMR records.", "Success");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex, null);
            }
        }

        /// <summary>
        /// filePath arrives as the command parameter. If the displayed list is empty, the method
        /// shows a message and returns before it creates a workbook, so no file is written.
        /// </summary>
        [RelayCommand]
        public void ExportAbsentStudentsExcel(string filePath)
        {
            var itemsToExport = DisplayedAbsentStudents.ToList();
            if (itemsToExport.Count == 0)
            {
                Alert.Info("No absent students to export.", "Information");
                return;
            }

            try
            {
                // All four exports share one layout: rows 1 to 3 hold a title block merged across
                // the table width, row 4 is blank, row 5 holds the headers and data starts at row
                // 6. Here the width is 6 columns, matching the six headers. Disposing the workbook
                // with using covers both the success path and the exception path.
                using var wb = new XLWorkbook();
                var ws = wb.Worksheets.Add("Absent Students");

                ws.Cell(1, 1).Value = Session.SchoolName;
                // The merge width has to track the header count. A new column means these three
                // ranges must grow too, or the titles stop short of the table.
                ws.Range(1, 1, 1, 6).Merge().Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                ws.Cell(1, 1).Style.Font.Bold = true;

                ws.Cell(2, 1).Value = $"Absentee List - {SelectedExam?.DisplayText}";
                ws.Range(2, 1, 2, 6).Merge().Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                // Uses the local clock, with day, abbreviated month name, four-digit year and
                // 24-hour time.
                ws.Cell(3, 1).Value = $"Exported on: {DateTime.Now:dd-MMM-yyyy HH:mm}";
                ws.Range(3, 1, 3, 6).Merge().Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                string[] headers = { "Sl.", "Student ID", "Roll No", "Student Name", "Section", "Mobile No" };
                for (int i = 0; i < headers.Length; i++)
                {
                    var cell = ws.Cell(5, i + 1);
                    cell.Value = headers[i];
                    cell.Style.Font.Bold = true;
                    cell.Style.Fill.BackgroundColor = XLColor.FromArgb(231, 76, 60); // Red header
                    cell.Style.Font.FontColor = XLColor.White;
                    cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                }

                int row = 6;
                foreach (var item in itemsToExport)
                {
                    // Sl is the number ApplyComparisonFilter assigned, so the exported numbering
                    // matches the screen.
                    ws.Cell(row, 1).Value = item.Sl;
                    ws.Cell(row, 2).SetValue(item.StudentId);
                    ws.Cell(row, 3).SetValue(item.RollNo);
                    ws.Cell(row, 4).Value = item.StudentName;
                    ws.Cell(row, 5).Value = item.SectionName;
                    ws.Cell(row, 6).SetValue(item.MobileNo);
                    row++;
                }

                // Runs after all data rows are written, so column widths take the data values into
                // account as well as the headers.
                ws.Columns().AdjustToContents();
                // A bad path or a locked file throws here, and control goes to the handler with no
                // success message.
                wb.SaveAs(filePath);
                Alert.Success("Absentee list exported successfully.", "Success");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex, null);
            }
        }

        /// <summary>
        /// Same layout as the absentee export, but ten columns wide with an orange header and no
        /// student identity fields, since these sheets have no student to show.
        /// </summary>
        [RelayCommand]
        public void ExportUnmatchedOmrsExcel(string filePath)
        {
            var itemsToExport = DisplayedUnmatchedOmrs.ToList();
            if (itemsToExport.Count == 0)
            {
                Alert.Info("No unmatched OMR sheets to export.", "Information");
                return;
            }

            try
            {
                using var wb = new XLWorkbook();
                var ws = wb.Worksheets.Add("Unmatched OMRs");

                ws.Cell(1, 1).Value = Session.SchoolName;
                ws.Range(1, 1, 1, 10).Merge().Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                ws.Cell(1, 1).Style.Font.Bold = true;

                ws.Cell(2, 1).Value = $"Unmatched OMR Sheets - {SelectedExam?.DisplayText}";
                ws.Range(2, 1, 2, 10).Merge().Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                ws.Cell(3, 1).Value = $"Exported on: {DateTime.Now:dd-MMM-yyyy HH:mm}";
                ws.Range(3, 1, 3, 10).Merge().Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                // Header labels differ from field names: "Exam Mark" holds FullMark and "Fill"
                // holds TotalBubbleFillup.
                string[] headers = { "Sl.", "Scanned Reg No", "Scanned Roll", "Set", "Exam Mark", "Obtained Mark", "Fill", "Corr.", "Wrong", "Remarks" };
                for (int i = 0; i < headers.Length; i++)
                {
                    var cell = ws.Cell(5, i + 1);
                    cell.Value = headers[i];
                    cell.Style.Font.Bold = true;
                    cell.Style.Fill.BackgroundColor = XLColor.FromArgb(243, 156, 18); // Orange header
                    cell.Style.Font.FontColor = XLColor.White;
                    cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                }

                int row = 6;
                foreach (var item in itemsToExport)
                {
                    ws.Cell(row, 1).Value = item.Sl;
                    ws.Cell(row, 2).SetValue(item.ScannedRegNo);
                    ws.Cell(row, 3).SetValue(item.ScannedRollNo);
                    ws.Cell(row, 4).Value = item.SetCode;
                    ws.Cell(row, 5).Value = item.FullMark;
                    ws.Cell(row, 6).Value = item.ObtainedMark;
                    ws.Cell(row, 7).Value = item.TotalBubbleFillup;
                    ws.Cell(row, 8).Value = item.CorrectAnswers;
                    ws.Cell(row, 9).Value = item.WrongAnswers;
                    ws.Cell(row, 10).Value = item.Remarks;
                    row++;
                }

                ws.Columns().AdjustToContents();
                wb.SaveAs(filePath);
                Alert.Success("Unmatched OMR list exported successfully.", "Success");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex, null);
            }
        }

        /// <summary>
        /// Exports DisplayedMatchedStudents. The sheet title and messages call them present
        /// students, so a matched sheet is what the report counts as presence.
        /// </summary>
        [RelayCommand]
        public void ExportMatchedStudentsExcel(string filePath)
        {
            var itemsToExport = DisplayedMatchedStudents.ToList();
            if (itemsToExport.Count == 0)
            {
                Alert.Info("No present students to export.", "Information");
                return;
            }

            try
            {
                using var wb = new XLWorkbook();
                var ws = wb.Worksheets.Add("Present Students");

                ws.Cell(1, 1).Value = Session.SchoolName;
                ws.Range(1, 1, 1, 10).Merge().Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                ws.Cell(1, 1).Style.Font.Bold = true;

                ws.Cell(2, 1).Value = $"Present / Matched Students - {SelectedExam?.DisplayText}";
                ws.Range(2, 1, 2, 10).Merge().Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                ws.Cell(3, 1).Value = $"Exported on: {DateTime.Now:dd-MMM-yyyy HH:mm}";
                ws.Range(3, 1, 3, 10).Merge().Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                // The roster ID and the scanned registration number sit in adjacent columns, so
                // the exported file shows which ID each sheet was matched on.
                string[] headers = { "Sl.", "Student ID", "Scanned Reg", "Roll No", "Student Name", "Section", "Set", "Obtained Mark", "Corr.", "Wrong" };
                for (int i = 0; i < headers.Length; i++)
                {
                    var cell = ws.Cell(5, i + 1);
                    cell.Value = headers[i];
                    cell.Style.Font.Bold = true;
                    cell.Style.Fill.BackgroundColor = XLColor.FromArgb(39, 174, 96); // Green header
                    cell.Style.Font.FontColor = XLColor.White;
                    cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                }

                int row = 6;
                foreach (var item in itemsToExport)
                {
                    ws.Cell(row, 1).Value = item.Sl;
                    ws.Cell(row, 2).SetValue(item.StudentId);
                    ws.Cell(row, 3).SetValue(item.ScannedRegNo);
                    ws.Cell(row, 4).SetValue(item.RollNo);
                    ws.Cell(row, 5).Value = item.StudentName;
                    ws.Cell(row, 6).Value = item.SectionName;
                    ws.Cell(row, 7).Value = item.SetCode;
                    ws.Cell(row, 8).Value = item.ObtainedMark;
                    ws.Cell(row, 9).Value = item.CorrectAnswers;
                    ws.Cell(row, 10).Value = item.WrongAnswers;
                    row++;
                }

                ws.Columns().AdjustToContents();
                wb.SaveAs(filePath);
                Alert.Success("Present students list exported successfully.", "Success");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex, null);
            }
        }

        /// <summary>
        /// Nine columns with a navy header. The roster is the only list whose export carries both
        /// Status and MobileNo.
        /// </summary>
        [RelayCommand]
        public void ExportAttendanceRosterExcel(string filePath)
        {
            var itemsToExport = DisplayedAttendanceRoster.ToList();
            if (itemsToExport.Count == 0)
            {
                Alert.Info("No attendance roster records to export.", "Information");
                return;
            }

            try
            {
                using var wb = new XLWorkbook();
                var ws = wb.Worksheets.Add("Attendance Roster");

                ws.Cell(1, 1).Value = Session.SchoolName;
                ws.Range(1, 1, 1, 9).Merge().Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                ws.Cell(1, 1).Style.Font.Bold = true;

                ws.Cell(2, 1).Value = $"Full Attendance Roster - {SelectedExam?.DisplayText}";
                ws.Range(2, 1, 2, 9).Merge().Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                ws.Cell(3, 1).Value = $"Exported on: {DateTime.Now:dd-MMM-yyyy HH:mm}";
                ws.Range(3, 1, 3, 9).Merge().Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                string[] headers = { "Sl.", "Student ID", "Roll No", "Student Name", "Section", "Status", "Set", "Obtained Mark", "Mobile No" };
                for (int i = 0; i < headers.Length; i++)
                {
                    var cell = ws.Cell(5, i + 1);
                    cell.Value = headers[i];
                    cell.Style.Font.Bold = true;
                    cell.Style.Fill.BackgroundColor = XLColor.FromArgb(52, 73, 94); // Navy header
                    cell.Style.Font.FontColor = XLColor.White;
                    cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                }

                int row = 6;
                foreach (var item in itemsToExport)
                {
                    ws.Cell(row, 1).Value = item.Sl;
                    ws.Cell(row, 2).SetValue(item.StudentId);
                    ws.Cell(row, 3).SetValue(item.RollNo);
                    ws.Cell(row, 4).Value = item.StudentName;
                    ws.Cell(row, 5).Value = item.SectionName;
                    ws.Cell(row, 6).Value = item.Status;
                    ws.Cell(row, 7).Value = item.SetCode;
                    // Writes ObtainedMarkText, not a numeric mark, so this column holds whatever
                    // text each roster item supplies, and the absentee and present exports use
                    // different fields for marks.
                    ws.Cell(row, 8).Value = item.ObtainedMarkText;
                    ws.Cell(row, 9).SetValue(item.MobileNo);
                    row++;
                }

                // Sizing runs before saving, so the file opens with fitted columns.
                ws.Columns().AdjustToContents();
                wb.SaveAs(filePath);
                Alert.Success("Full attendance roster exported successfully.", "Success");
            }
            catch (Exception ex)
            {
                // Errors here go to ExceptionHandler, which is given no extra context, the same
                // way as in the other three exports.
                ExceptionHandler.Handle(ex, null);
            }
        }
    }
}
