/*
 * Builds the exam result screen's outputs: a PDF result sheet from the saved OMR rows, and a
 * comparison between those rows and the registered student roster. Opening the comparison
 * recomputes the summary cards, then loads the roster or reuses a cached one. It runs the matching
 * engine, which sorts scanned sheets into matched and unmatched lists. It also builds absent and
 * attendance lists for every registered student. The lists are cleared and refilled on each run
 * and then handed to the section, search and tab filters. The engine runs only when no roster is
 * cached, so a cached roster reuses the lists built on an earlier run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Layout;
using iText.Layout.Element;
using iText.Layout.Properties;
using iText.Kernel.Font;
using TextAlignment = iText.Layout.Properties.TextAlignment;
using TORLANIX.Models;
using TORLANIX.Services;
using TORLANIX.Utils;
using TORLANIX.Views;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace TORLANIX.ViewModels.Traditional
{
    public partial class ResultProcessViewModel : ObservableObject
    {
        // ========= Commands =========

        [RelayCommand]
        private void ExportPdf(string filePath)
        {
            // Returns without a message when there are no results or no exam, so no file is
            // created.
            if (SavedResults == null || SelectedExam == null) return;

            try
            {
                // The three nested usings dispose in reverse order, so the document closes first
                // and the PDF is finished and written to disk only when all three blocks end.
                using (PdfWriter writer = new PdfWriter(filePath))
                {
                    using (PdfDocument pdf = new PdfDocument(writer))
                    {
                        using (Document document = new Document(pdf, PageSize.A4))
                        {
                            document.SetMargins(20, 20, 20, 20);

                            // Uses the built-in standard fonts, so no font file has to be found or
                            // embedded.
                            PdfFont boldFont = PdfFontFactory.CreateFont(iText.IO.Font.Constants.StandardFonts.HELVETICA_BOLD);
                            PdfFont italicFont = PdfFontFactory.CreateFont(iText.IO.Font.Constants.StandardFonts.HELVETICA_OBLIQUE);

                            document.Add(new Paragraph(new Text(Session.SchoolName).SetFont(boldFont))
                                .SetTextAlignment(TextAlignment.CENTER)
                                .SetFontSize(14));

                            document.Add(new Paragraph(SelectedExam.DisplayText)
                                .SetTextAlignment(TextAlignment.CENTER)
                                .SetFontSize(10));

                            document.Add(new Paragraph(new Text("Result Sheet").SetFont(boldFont))
                                .SetTextAlignment(TextAlignment.CENTER)
                                .SetFontSize(12).SetMarginBottom(8));

                            // DataView.ToTable copies the rows in the view's current sort and
                            // filter order. Every column read below must exist, or the indexer
                            // throws and the catch handles it.
                            var dt = SavedResults.ToTable();

                            // Columns: Sl, RegNo, Roll, Name, Set, Exam, Obt, Fill, Corr, Wrong, Neg
                            var dataTable = new iText.Layout.Element.Table(UnitValue.CreatePercentArray(new float[] {
                                0.7f, 1.8f, 1.8f, 2.5f, 0.7f, 1.2f, 1.2f, 1.2f, 1.2f, 1.2f, 1.2f 
                            })).UseAllAvailableWidth().SetFontSize(8.5f);

                            // Header cells repeat when the table breaks across pages. These eleven
                            // headers must stay in the same order as the eleven widths above and
                            // the eleven cells added per row.
                            dataTable.AddHeaderCell(new Cell().Add(new Paragraph(new Text("Sl").SetFont(boldFont))));
                            dataTable.AddHeaderCell(new Cell().Add(new Paragraph(new Text("Reg No").SetFont(boldFont))));
                            dataTable.AddHeaderCell(new Cell().Add(new Paragraph(new Text("Roll").SetFont(boldFont))));
                            dataTable.AddHeaderCell(new Cell().Add(new Paragraph(new Text("Name").SetFont(boldFont))));
                            dataTable.AddHeaderCell(new Cell().Add(new Paragraph(new Text("Set").SetFont(boldFont))));
                            dataTable.AddHeaderCell(new Cell().Add(new Paragraph(new Text("Exam").SetFont(boldFont))));
                            dataTable.AddHeaderCell(new Cell().Add(new Paragraph(new Text("Obt.").SetFont(boldFont))));
                            dataTable.AddHeaderCell(new Cell().Add(new Paragraph(new Text("Fill").SetFont(boldFont))));
                            dataTable.AddHeaderCell(new Cell().Add(new Paragraph(new Text("Corr.").SetFont(boldFont))));
                            dataTable.AddHeaderCell(new Cell().Add(new Paragraph(new Text("Wrong").SetFont(boldFont))));
                            dataTable.AddHeaderCell(new Cell().Add(new Paragraph(new Text("Neg.").SetFont(boldFont))));

                            foreach (DataRow row in dt.Rows)
                            {
                                // A null database value is DBNull, whose ToString gives an empty
                                // string, so missing values become blank cells.
                                dataTable.AddCell(new Paragraph(row["Sl"]?.ToString()));
                                dataTable.AddCell(new Paragraph(row["StudentId"]?.ToString()));
                                dataTable.AddCell(new Paragraph(row["RollNo"]?.ToString()));
                                dataTable.AddCell(new Paragraph(row["StudentName"]?.ToString()));
                                dataTable.AddCell(new Paragraph(row["SetCode"]?.ToString()));
                                // The "Exam" column shows the row's FullMark value.
                                dataTable.AddCell(new Paragraph(row["FullMark"]?.ToString()));
                                dataTable.AddCell(new Paragraph(row["ObtainedMark"]?.ToString()));
                                dataTable.AddCell(new Paragraph(row["TotalBubbleFillup"]?.ToString()));
                                dataTable.AddCell(new Paragraph(row["CorrectAnswers"]?.ToString()));
                                dataTable.AddCell(new Paragraph(row["WrongAnswers"]?.ToString()));
                                dataTable.AddCell(new Paragraph(row["NegativeMarks"]?.ToString()));
                            }

                            document.Add(dataTable);

                            // The timestamp uses the local clock in day, short month, year, hours
                            // and minutes format.
                            document.Add(new Paragraph(new Text($"\nGenerated on: {DateTime.Now:dd MMM yyyy HH:mm}").SetFont(italicFont))
                                .SetTextAlignment(TextAlignment.RIGHT)
                                .SetFontSize(9));
                        }
                    }
                }

                // Reached only after every using block has closed, so success is reported only
                // when the file was fully written.
                Alert.Success("PDF exported successfully.", "Success");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        [RelayCommand]
        public async Task OpenComparisonModalAsync()
        {
            // An Id of -1 is treated the same as having no exam selected.
            if (SelectedExam == null || SelectedExam.Id == -1)
            {
                MessageBox.Show("Please select an exam first.", "Selection Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The modal still opens when there are only error entries and no saved results, or the
            // other way round.
            if ((SavedResults == null || SavedResults.Count == 0) && InvalidEntries.Count == 0)
            {
                MessageBox.Show("No saved OMR results or error entries found for the selected exam.", "No Results", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                ComparisonExamTitle = SelectedExam.DisplayText;
                // The summary cards are recomputed on every open from the current SavedResults and
                // InvalidEntries.
                CalculateResultProcessSummary();

                // Browse and Update load the roster; without them in this session, load it for the chosen exam here.
                DataTable studentsDt = _lastComparisonStudentsDt ?? await GetRegisteredStudentsDataTableAsync(SelectedExam.AcademicYear?.Trim() ?? "", SelectedExam.ClassName?.Trim() ?? "");
                if (_lastComparisonStudentsDt == null)
                {
                    ExecuteComparison(studentsDt, SavedResults);
                    if (studentsDt.Rows.Count > 0) _lastComparisonStudentsDt = studentsDt;
                }
                // Resets the section filter, search text and tab each time the modal opens.
                FillCompareSections(studentsDt);
                IsComparisonModalOpen = true;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        /// <summary>
        /// Fills the summary cards in one pass over the saved rows, collecting marks and counting
        /// sheets per set code. A missing column or a null value falls back to zero or empty
        /// instead of throwing.
        /// </summary>
        private void CalculateResultProcessSummary()
        {
            int totalValid = SavedResults?.Count ?? 0;
            int totalErrors = InvalidEntries?.Count ?? 0;

            SummaryValidCount = totalValid;
            SummaryErrorCount = totalErrors;
            SummaryTotalProcessed = totalValid + totalErrors;

            var marks = new List<double>();
            int setACount = 0;
            int setBCount = 0;
            int setCCount = 0;
            int setDCount = 0;
            // The full mark starts as the exam's question count and is replaced by each row's
            // positive FullMark, so the last such row wins. For example, with 50 questions and
            // rows carrying FullMark 100, the cards show 100.
            double fullMarkVal = SelectedExam?.TotalQuestions ?? 0.0;

            if (SavedResults != null)
            {
                foreach (DataRowView rv in SavedResults)
                {
                    DataRow r = rv.Row;
                    if (r.Table.Columns.Contains("FullMark") && r["FullMark"] != DBNull.Value)
                    {
                        double rowFull = Convert.ToDouble(r["FullMark"]);
                        if (rowFull > 0) fullMarkVal = rowFull;
                    }

                    // A row without a mark still counts as 0, which lowers the lowest mark and the
                    // average.
                    double mark = r.Table.Columns.Contains("ObtainedMark") && r["ObtainedMark"] != DBNull.Value
                                  ? Convert.ToDouble(r["ObtainedMark"])
                                  : 0.0;
                    marks.Add(mark);

                    // Set codes are trimmed and upper-cased, so " a " counts as A. Any other code
                    // is left out of every set count but its mark still counts.
                    string setCode = r.Table.Columns.Contains("SetCode") ? r["SetCode"]?.ToString()?.Trim().ToUpperInvariant() ?? "" : "";
                    if (setCode == "A") setACount++;
                    else if (setCode == "B") setBCount++;
                    else if (setCode == "C") setCCount++;
                    else if (setCode == "D") setDCount++;
                }
            }

            // Marks 45.5, 80 and 62 with full mark 100 give "80 / 100", "45.5 / 100" and an
            // average of 62.5. The format 0.## drops trailing zeros.
            if (marks.Count > 0)
            {
                SummaryHighestMark = $"{marks.Max():0.##} / {fullMarkVal:0.##}";
                SummaryLowestMark = $"{marks.Min():0.##} / {fullMarkVal:0.##}";
                SummaryAverageMark = $"{marks.Average():0.##}";
            }
            else
            {
                SummaryHighestMark = "0";
                SummaryLowestMark = "0";
                SummaryAverageMark = "0";
            }

            SummarySetACountText = $"{setACount} sheets";
            SummarySetBCountText = $"{setBCount} sheets";
            SummarySetCCountText = $"{setCCount} sheets";
            SummarySetDCountText = $"{setDCount} sheets";

            int q = SelectedExam?.TotalQuestions ?? 0;
            // With no exam selected, one set and zero negative mark are shown.
            int s = SelectedExam?.TotalSetCode ?? 1;
            double n = SelectedExam?.NegativeMark ?? 0.0;
            SummaryExamInfoText = $"Questions: {q}   |   Full Marks: {fullMarkVal:0.##}   |   Configured Sets: {s}   |   Negative Mark: {n:0.##}";
        }

        /// <summary>
        /// Always queries the roster afresh, stops with a message when it is empty, caches it, and
        /// then fills the sections before running the engine.
        /// </summary>
        private async Task LegacyOpenComparisonModalUnusedAsync()
        {
            if (SelectedExam == null || SelectedExam.Id == -1)
            {
                MessageBox.Show("Please select an exam first.", "Selection Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if ((SavedResults == null || SavedResults.Count == 0) && InvalidEntries.Count == 0)
            {
                MessageBox.Show("No saved OMR results or error entries found for the selected exam to compare.", "No Results", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                string academicYear = SelectedExam.AcademicYear?.Trim() ?? "";
                string className = SelectedExam.ClassName?.Trim() ?? "";
                var studentsDt = await GetRegisteredStudentsDataTableAsync(academicYear, className);

                if (studentsDt.Rows.Count == 0)
                {
                    // Picks the message by which filters were set: both year and class, only
                    // class, or neither.
                    string msg = (!string.IsNullOrEmpty(academicYear) && !string.IsNullOrEmpty(className))
                        ? $"No registered students found in the local database for Academic Year '{academicYear}' and Class '{className}'.\n\nPlease add or sync students for Class '{className}' in the 'Student List' menu first."
                        : (!string.IsNullOrEmpty(className))
                            ? "No registered students found in the local database for Class '" + className + "'.\n\nPlease add or sync students in the 'Student List' menu first."
                            : "No registered students found in the local database.\n\nPlease add or sync students in the 'Student List' menu first.";

                    MessageBox.Show(msg, "No Students Loaded", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Save to cache for section switching
                _lastComparisonStudentsDt = studentsDt;
                FillCompareSections(studentsDt);

                ComparisonExamTitle = SelectedExam.DisplayText;

                // Run the unified comparison algorithm
                ExecuteComparison(studentsDt, SavedResults!);

                IsComparisonModalOpen = true;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        /// <summary>
        /// The sections list starts with "All", followed by each distinct non-blank section in
        /// roster order. The check ignores case and keeps the first spelling, so "Rose" and "rose"
        /// give All, Rose. A section named "all" is not added because it matches "All".
        /// </summary>
        private void FillCompareSections(DataTable studentsDt)
        {
            // Populate Section Filter ComboBox with unique section names
            var sectionList = new List<string> { "All" };
            foreach (DataRow r in studentsDt.Rows)
            {
                string sec = r["SectionName"]?.ToString()?.Trim() ?? "";
                if (!string.IsNullOrEmpty(sec) && !sectionList.Contains(sec, StringComparer.OrdinalIgnoreCase))
                {
                    sectionList.Add(sec);
                }
            }
            CompareSections = new ObservableCollection<string>(sectionList);
            SelectedCompareSection = "All";
            CompareSearchText = string.Empty;
            SelectedComparisonTabIndex = 0;
        }

        [RelayCommand]
        public void CloseComparisonModal()
        {
            IsComparisonModalOpen = false;
        }

        // ========= Unified Comparison Engine with Reg & Roll Matching =========
        private void ExecuteComparison(DataTable studentsDt, DataView? savedResults)
        {
            // The four lists are cleared first so that a rerun replaces the earlier results
            // instead of adding to them.
            _allAbsentStudents.Clear();
            _allUnmatchedOmrs.Clear();
            _allMatchedStudents.Clear();
            _allAttendanceRoster.Clear();

            // 1. Parse all registered students into memory
            var registeredStudents = new List<StudentItem>();
            // Both lookups are keyed by NormalizeId output and ignore case. The first student with
            // a given key wins, so a later duplicate stays in the roster but can never be matched.
            var dictByRegNo = new Dictionary<string, StudentItem>(StringComparer.OrdinalIgnoreCase);
            var dictByRoll = new Dictionary<string, StudentItem>(StringComparer.OrdinalIgnoreCase);

            // Id must be convertible to an integer for every roster row, or the conversion throws
            // to the caller's handler.
            foreach (DataRow row in studentsDt.Rows)
            {
                var student = new StudentItem
                {
                    Id = Convert.ToInt32(row["Id"]),
                    StudentId = row["StudentId"]?.ToString() ?? "",
                    RollNo = row["RollNo"]?.ToString() ?? "",
                    StudentName = row["StudentName"]?.ToString() ?? "",
                    AcademicYear = row["AcademicYear"]?.ToString() ?? "",
                    ClassName = row["ClassName"]?.ToString() ?? "",
                    SectionName = row["SectionName"]?.ToString() ?? "",
                    MobileNo = row["MobileNo"]?.ToString() ?? ""
                };
                registeredStudents.Add(student);

                string normReg = NormalizeId(student.StudentId);
                if (!string.IsNullOrEmpty(normReg) && !dictByRegNo.ContainsKey(normReg))
                {
                    dictByRegNo[normReg] = student;
                }

                string normRoll = NormalizeId(student.RollNo);
                if (!string.IsNullOrEmpty(normRoll) && !dictByRoll.ContainsKey(normRoll))
                {
                    dictByRoll[normRoll] = student;
                }
            }

            // 2. Parse all saved OMR results and run matching
            var matchedStudentRegNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            int matchedSl = 1;
            int unmatchedSl = 1;

            if (savedResults != null)
            {
                foreach (DataRowView rv in savedResults)
                {
                    DataRow r = rv.Row;
                    // Id, StudentId, RollNo and SetCode are read without column checks, so the
                    // results view must have them. The fields below are optional and default to
                    // zero or empty.
                    int resId = Convert.ToInt32(r["Id"]);
                    string scannedRegNo = r["StudentId"]?.ToString() ?? "";
                    string scannedRoll = r["RollNo"]?.ToString() ?? "";
                    string setCode = r["SetCode"]?.ToString() ?? "";
                    
                    double fMark = r.Table.Columns.Contains("FullMark") && r["FullMark"] != DBNull.Value ? Convert.ToDouble(r["FullMark"]) : 0.0;
                    double oMark = r.Table.Columns.Contains("ObtainedMark") && r["ObtainedMark"] != DBNull.Value ? Convert.ToDouble(r["ObtainedMark"]) : 0.0;
                    int tBubble = r.Table.Columns.Contains("TotalBubbleFillup") && r["TotalBubbleFillup"] != DBNull.Value ? Convert.ToInt32(r["TotalBubbleFillup"]) : 0;
                    int cAns = r.Table.Columns.Contains("CorrectAnswers") && r["CorrectAnswers"] != DBNull.Value ? Convert.ToInt32(r["CorrectAnswers"]) : 0;
                    int wAns = r.Table.Columns.Contains("WrongAnswers") && r["WrongAnswers"] != DBNull.Value ? Convert.ToInt32(r["WrongAnswers"]) : 0;
                    double negMarks = r.Table.Columns.Contains("NegativeMarks") && r["NegativeMarks"] != DBNull.Value ? Convert.ToDouble(r["NegativeMarks"]) : 0.0;
                    string imagePath = r.Table.Columns.Contains("ImagePath") ? r["ImagePath"]?.ToString() ?? "" : "";
                    string remarks = r.Table.Columns.Contains("Remarks") ? r["Remarks"]?.ToString() ?? "" : "";

                    // The registration number is tried first. The roll number is used only when
                    // the scanned registration normalizes to empty. For example, registration
                    // "X12" not on the roster stays unmatched even if its roll number exists.
                    string normScannedReg = NormalizeId(scannedRegNo);
                    StudentItem? matched = null;

                    // Try matching by Registration
                    if (!string.IsNullOrEmpty(normScannedReg) && dictByRegNo.TryGetValue(normScannedReg, out var match))
                    {
                        matched = match;
                    }
                    // Try matching by Roll
                    else if (string.IsNullOrEmpty(normScannedReg) && !string.IsNullOrEmpty(scannedRoll))
                    {
                        string normScannedRoll = NormalizeId(scannedRoll);
                        if (dictByRoll.TryGetValue(normScannedRoll, out var rollMatch))
                        {
                            matched = rollMatch;
                        }
                    }

                    if (matched != null)
                    {
                        // Presence is keyed by the roster's normalized StudentId, so a sheet
                        // matched by roll number still marks that student present. Two sheets for
                        // one student each add a matched row.
                        matchedStudentRegNumbers.Add(NormalizeId(matched.StudentId));
                        _allMatchedStudents.Add(new MatchedStudentItem
                        {
                            Sl = matchedSl++,
                            ResultId = resId,
                            StudentId = matched.StudentId,
                            ScannedRegNo = scannedRegNo,
                            RollNo = string.IsNullOrEmpty(matched.RollNo) ? scannedRoll : matched.RollNo,
                            StudentName = matched.StudentName,
                            SectionName = matched.SectionName,
                            SetCode = setCode,
                            FullMark = fMark,
                            ObtainedMark = oMark,
                            CorrectAnswers = cAns,
                            WrongAnswers = wAns
                        });
                    }
                    else
                    {
                        // Unmatched sheets keep the full scan details and image path for checking.
                        // The default remark is used only when the row has none.
                        _allUnmatchedOmrs.Add(new UnmatchedOmrItem
                        {
                            Sl = unmatchedSl++,
                            ResultId = resId,
                            ScannedRegNo = scannedRegNo,
                            ScannedRollNo = scannedRoll,
                            SetCode = setCode,
                            FullMark = fMark,
                            ObtainedMark = oMark,
                            TotalBubbleFillup = tBubble,
                            CorrectAnswers = cAns,
                            WrongAnswers = wAns,
                            NegativeMarks = negMarks,
                            ImagePath = imagePath,
                            Remarks = string.IsNullOrEmpty(remarks) ? "Scanned ID not found in student list" : remarks
                        });
                    }
                }
            }

            // 3. Calculate Attendance-Based Comparison Lists based on matched set
            int absentSl = 1;
            // Every registered student gets exactly one roster row, and is listed as absent when
            // no sheet matched them.
            int rosterSl = 1;

            foreach (var std in registeredStudents)
            {
                string normId = NormalizeId(std.StudentId);
                bool isPresent = matchedStudentRegNumbers.Contains(normId);

                if (!isPresent)
                {
                    _allAbsentStudents.Add(new AbsentStudentItem
                    {
                        Sl = absentSl++,
                        StudentId = std.StudentId,
                        RollNo = std.RollNo,
                        StudentName = std.StudentName,
                        AcademicYear = std.AcademicYear,
                        ClassName = std.ClassName,
                        SectionName = std.SectionName,
                        MobileNo = std.MobileNo
                    });
                }

                // Attendance Roster entry
                var matchInfo = _allMatchedStudents.FirstOrDefault(m => NormalizeId(m.StudentId) == normId);
                // The roster row shows the first matched sheet for the student. Absent students
                // show "-" for both set and mark. This lookup scans the matched list once per
                // student.
                _allAttendanceRoster.Add(new AttendanceRosterItem
                {
                    Sl = rosterSl++,
                    StudentId = std.StudentId,
                    RollNo = std.RollNo,
                    StudentName = std.StudentName,
                    SectionName = std.SectionName,
                    MobileNo = std.MobileNo,
                    IsPresent = isPresent,
                    SetCode = matchInfo?.SetCode ?? "-",
                    ObtainedMarkText = isPresent ? (matchInfo?.ObtainedMark.ToString("0.##") ?? "0") : "-"
                });
            }

            // 4. Populate Summary cards
            CompareTotalRegistered = registeredStudents.Count;
            CompareTotalMatched = _allMatchedStudents.Count;
            CompareTotalAbsent = _allAbsentStudents.Count;
            CompareTotalUnmatched = InvalidEntries.Count > 0 ? InvalidEntries.Count : _allUnmatchedOmrs.Count;
            // Unmatched shows the count of invalid entries when there are any, otherwise the
            // unmatched sheet count. For example, 40 matched with 3 invalid entries and 2
            // unmatched sheets gives 3 unmatched and 43 scanned. The filter then fills the tab
            // pages from these lists.
            CompareTotalScanned = CompareTotalMatched + CompareTotalUnmatched;

            // 5. Apply filtering to populate TabPages
            ApplyComparisonFilter();
        }
    }
}
