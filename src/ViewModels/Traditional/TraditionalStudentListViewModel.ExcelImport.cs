/*
 * Imports students from the first worksheet of an .xlsx workbook into SubscriptionStudents for the
 * current school, and writes a matching upload template. ImportExcelAsync maps header text to
 * column positions through normalized aliases, with positional fallbacks. It then reads each data
 * row, fills blank year, class or section from the current filter selections, and calls
 * EnsureMasterDropdownsForStudent to create any missing AcademicYears, Classes and Sections rows.
 * Each student is then updated if its StudentId already exists, or inserted if not. The import and
 * the helper both call EnsureSchoolId and stop when _schoolId is not positive, and every query
 * filters or stamps rows by SchoolId. Once all rows are processed, the student list and filter
 * dropdowns are reloaded and the counts are shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TORLANIX.Models;
using TORLANIX.Services;
using TORLANIX.Utils;
using Microsoft.Win32;
using OpenCvSharp;

namespace TORLANIX.ViewModels.Traditional
{
    public partial class TraditionalStudentListViewModel : ObservableObject
    {
        /// <summary>
        /// Upserts AcademicYears, Classes, and Sections rows for the supplied triple so that
        /// the import flow does not require pre-populating dropdowns manually.
        /// Called once per student row during ImportExcelAsync.
        /// </summary>
        private void EnsureMasterDropdownsForStudent(string year, string cls, string sec)
        {
            // Any failure here is logged and swallowed, so a problem creating master rows never
            // aborts the import, and the student row is still written afterwards.
            try
            {
                EnsureSchoolId();
                // Without a school id nothing is created, and the method returns without logging.
                if (_schoolId <= 0) return;

                // Upsert AcademicYears
                if (!string.IsNullOrWhiteSpace(year))
                {
                    // A leading Y is stripped, so "Y2024" is looked up and stored as "2024". This
                    // reassigned value is also what the Sections insert below stores.
                    if (year.StartsWith("Y", StringComparison.OrdinalIgnoreCase))
                        year = year.Substring(1).Trim();

                    // COLLATE NOCASE makes "2024" and a differently cased spelling count as the
                    // same year, so no near-duplicate rows are inserted. The ?? 0 guards a null
                    // scalar result.
                    var existsYear = Convert.ToInt32(_databaseService.ExecuteScalar(
                        "SELECT COUNT(*) FROM AcademicYears WHERE YearName = @Y COLLATE NOCASE AND SchoolId = @SchoolId",
                        new List<SqliteParameter> {
                            new SqliteParameter("@Y", year),
                            new SqliteParameter("@SchoolId", _schoolId)
                        }) ?? 0);

                    if (existsYear == 0)
                    {
                        _databaseService.ExecuteNonQuery(
                            "INSERT INTO AcademicYears (YearName, SchoolId) VALUES (@Y, @SchoolId)",
                            new List<SqliteParameter> {
                                new SqliteParameter("@Y", year),
                                new SqliteParameter("@SchoolId", _schoolId)
                            });
                    }
                }

                // Upsert Classes
                if (!string.IsNullOrWhiteSpace(cls))
                {
                    // Classes are matched case-insensitively by name within the school, so "class
                    // 10" reuses an existing "Class 10".
                    var existsClass = Convert.ToInt32(_databaseService.ExecuteScalar(
                        "SELECT COUNT(*) FROM Classes WHERE ClassName = @C COLLATE NOCASE AND SchoolId = @SchoolId",
                        new List<SqliteParameter> {
                            new SqliteParameter("@C", cls),
                            new SqliteParameter("@SchoolId", _schoolId)
                        }) ?? 0);

                    if (existsClass == 0)
                    {
                        var maxSortObj = _databaseService.ExecuteScalar(
                            "SELECT MAX(SortOrder) FROM Classes WHERE SchoolId = @SchoolId",
                            new List<SqliteParameter> { new SqliteParameter("@SchoolId", _schoolId) });
                        // A new class is placed after all existing ones. If the highest SortOrder
                        // is 7, the new class gets 8. When the school has no classes, MAX returns
                        // NULL (DBNull) and the value falls back to 1.
                        int newSort = (maxSortObj != null && maxSortObj != DBNull.Value && int.TryParse(maxSortObj.ToString(), out int parsed))
                            ? parsed + 1
                            : 1;

                        _databaseService.ExecuteNonQuery(
                            "INSERT INTO Classes (ClassName, SortOrder, SchoolId) VALUES (@C, @S, @SchoolId)",
                            new List<SqliteParameter> {
                                new SqliteParameter("@C", cls),
                                new SqliteParameter("@S", newSort),
                                new SqliteParameter("@SchoolId", _schoolId)
                            });
                    }
                }

                // Upsert Sections
                if (!string.IsNullOrWhiteSpace(sec))
                {
                    // A section is identified by its name together with its class name, so "A"
                    // under "Class 9" and "A" under "Class 10" are separate rows. The year is not
                    // part of the match and is only written on insert.
                    var existsSec = Convert.ToInt32(_databaseService.ExecuteScalar(
                        "SELECT COUNT(*) FROM Sections WHERE SectionName = @Sec COLLATE NOCASE AND ClassName = @Cls COLLATE NOCASE AND SchoolId = @SchoolId",
                        new List<SqliteParameter> {
                            new SqliteParameter("@Sec", sec),
                            new SqliteParameter("@Cls", cls ?? ""),
                            new SqliteParameter("@SchoolId", _schoolId)
                        }) ?? 0);

                    if (existsSec == 0)
                    {
                        // The stored AcademicYear is the Y-stripped year, or an empty string when
                        // year is null.
                        _databaseService.ExecuteNonQuery(
                            "INSERT INTO Sections (SectionName, ClassName, AcademicYear, SchoolId) VALUES (@Sec, @Cls, @Year, @SchoolId)",
                            new List<SqliteParameter> {
                                new SqliteParameter("@Sec", sec),
                                new SqliteParameter("@Cls", cls ?? ""),
                                new SqliteParameter("@Year", year ?? ""),
                                new SqliteParameter("@SchoolId", _schoolId)
                            });
                    }
                }
            }
            catch (Exception ex)
            {
                // Logging only, so the caller continues with the student upsert as if the master
                // rows existed.
                Serilog.Log.Warning(ex, "[StudentList] EnsureMasterDropdownsForStudent failed");
            }
        }

        /// <summary>
        /// Asks for a save path, then writes a one-sheet workbook with styled headers and one
        /// sample row. Cancelling the dialog returns without writing anything.
        /// </summary>
        [RelayCommand]
        public void DownloadExcelTemplate()
        {
            var sfd = new SaveFileDialog
            {
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = "Student_Upload_Template.xlsx",
                DefaultExt = ".xlsx"
            };

            if (sfd.ShowDialog() != true) return;

            try
            {
                using var wb = new ClosedXML.Excel.XLWorkbook();
                var ws = wb.Worksheets.Add("Students");

                // Header Row
                var headers = new[] { "StudentId", "RollNo", "StudentName", "AcademicYear", "ClassName", "SectionName", "MobileNo" };
                for (int i = 0; i < headers.Length; i++)
                {
                    // These header texts normalize exactly to the first alias of each column in
                    // ImportExcelAsync. Their order (1 to 7) also matches the import's positional
                    // fallbacks, so the template imports either way.
                    ws.Cell(1, i + 1).Value = headers[i];
                }

                var headerRange = ws.Range(1, 1, 1, headers.Length);
                headerRange.Style.Font.Bold = true;
                headerRange.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
                headerRange.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromArgb(79, 70, 229); // Indigo-600
                headerRange.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;

                // Sample Row
                ws.Cell(2, 1).SetValue("1001");
                ws.Cell(2, 2).SetValue("1");
                ws.Cell(2, 3).SetValue("Sample Student");
                // The sample year is the current calendar year, written as text.
                ws.Cell(2, 4).SetValue(DateTime.Now.Year.ToString());
                ws.Cell(2, 5).SetValue("Class 10");
                ws.Cell(2, 6).SetValue("A");
                // The sample mobile number is passed as a string so the leading zero is part of
                // the value handed to ClosedXML.
                ws.Cell(2, 7).SetValue("01700000000");

                // Formatting Columns
                for (int i = 1; i <= headers.Length; i++)
                {
                    ws.Cell(2, i).Style.Border.OutsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
                    ws.Cell(2, i).Style.Border.OutsideBorderColor = ClosedXML.Excel.XLColor.LightGray;
                }

                // Sizing runs after both rows are filled, so widths fit the longest header or
                // sample value.
                ws.Columns().AdjustToContents();
                wb.SaveAs(sfd.FileName);

                // Success is reported only after SaveAs returns. Failures such as a locked target
                // file fall to the catch block.
                Alert.Success("Excel template downloaded successfully.", "Success");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
                Alert.Error("Failed to download template: " + ex.Message, "Error");
            }
        }

        /// <summary>
        /// The school check runs before the file dialog, so the user is not asked for a file that
        /// could not be imported.
        /// </summary>
        [RelayCommand]
        public async Task ImportExcelAsync()
        {
            EnsureSchoolId();
            if (_schoolId <= 0)
            {
                Alert.Warning("Please ensure a valid school is logged in before importing.", "Warning");
                return;
            }

            var ofd = new OpenFileDialog
            {
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                Title = "Select Student Excel File"
            };

            if (ofd.ShowDialog() != true) return;

            try
            {
                // Only the first worksheet is read. RangeUsed returns null when the sheet has no
                // used cells.
                using var wb = new ClosedXML.Excel.XLWorkbook(ofd.FileName);
                var ws = wb.Worksheet(1);
                var range = ws.RangeUsed();

                if (range == null)
                {
                    Alert.Warning("The selected Excel worksheet is empty.", "Warning");
                    return;
                }

                // The header row is the first row of the used range, not necessarily sheet row 1.
                // Column indices are relative to that range, just like the row.Cell calls in the
                // loop below, so the two stay aligned even if the data starts at column B.
                var headerRow = range.Row(1);
                var colCount = range.ColumnCount();
                var colMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                // Log all raw headers for diagnostics
                System.Diagnostics.Debug.WriteLine($"[StudentList] Scanning {colCount} columns in sheet '{ws.Name}'");
                
                for (int c = 1; c <= colCount; c++)
                {
                    // A header such as " Student_Id " normalizes to "studentid". Blank headers are
                    // ignored, and when two headers normalize alike the leftmost column wins.
                    var rawHeader = headerRow.Cell(c).GetString();
                    // Normalize: lowercase, trim, remove spaces and underscores for robust fuzzy matching
                    var normalized = rawHeader.Trim().Replace(" ", "").Replace("_", "").ToLowerInvariant();
                    System.Diagnostics.Debug.WriteLine($"[StudentList] Col {c}: '{rawHeader}' -> normalized: '{normalized}'");
                    if (!string.IsNullOrEmpty(normalized) && !colMap.ContainsKey(normalized))
                    {
                        colMap[normalized] = c;
                    }
                }

                // Exact matches are tried for every alias before any substring match, so an exact
                // header always beats a fuzzy one. The substring test works in either direction.
                // For example, "Roll Number" becomes "rollnumber", has no exact alias, and is
                // matched by the alias "roll" because "rollnumber" contains it. If nothing
                // matches, the positional fallback is returned.
                int GetCol(string[] aliases, int fallback)
                {
                    foreach (var alias in aliases)
                    {
                        var normAlias = alias.Replace(" ", "").Replace("_", "").ToLowerInvariant();
                        // 1. Exact match
                        if (colMap.TryGetValue(normAlias, out int c))
                        {
                            System.Diagnostics.Debug.WriteLine($"[StudentList] GetCol: exact match for alias '{alias}' -> col {c}");
                            return c;
                        }
                    }
                    // 2. Fuzzy match (contains)
                    foreach (var alias in aliases)
                    {
                        var normAlias = alias.Replace(" ", "").Replace("_", "").ToLowerInvariant();
                        var key = colMap.Keys.FirstOrDefault(k => k.Contains(normAlias) || normAlias.Contains(k));
                        if (key != null)
                        {
                            System.Diagnostics.Debug.WriteLine($"[StudentList] GetCol: fuzzy match for alias '{alias}' -> col {colMap[key]}");
                            return colMap[key];
                        }
                    }
                    System.Diagnostics.Debug.WriteLine($"[StudentList] GetCol: NO match for aliases [{string.Join(",", aliases)}], using fallback={fallback}");
                    return fallback;
                }

                // The fallbacks 1 to 7 follow the template's column order, so a sheet without
                // recognizable headers is read positionally.
                int colId = GetCol(new[] { "studentid", "id", "student_id", "studentno" }, 1);
                int colRoll = GetCol(new[] { "rollno", "roll", "roll_no", "classroll" }, 2);
                int colName = GetCol(new[] { "studentname", "name", "student_name", "fullname" }, 3);
                int colYear = GetCol(new[] { "academicyear", "year", "session", "academic_year" }, 4);
                int colClass = GetCol(new[] { "classname", "class", "class_name", "grade" }, 5);
                int colSec = GetCol(new[] { "sectionname", "section", "section_name", "sec" }, 6);
                int colMob = GetCol(new[] { "mobileno", "mobile", "phone", "contact", "cell" }, 7);

                System.Diagnostics.Debug.WriteLine($"[StudentList] Final col mapping: colId={colId}, colRoll={colRoll}, colName={colName}, colYear={colYear}, colClass={colClass}, colSec={colSec}, colMob={colMob}");

                // Skip(1) drops the header row. RowsUsed leaves out rows with no used cells, so
                // blank rows inside the sheet are not counted as skipped.
                var dataRows = range.RowsUsed().Skip(1).ToList();
                if (dataRows.Count == 0)
                {
                    Alert.Warning("No student rows found in the Excel file.", "Warning");
                    return;
                }

                int insertedCount = 0;
                int updatedCount = 0;
                int skippedCount = 0;

                foreach (var row in dataRows)
                {
                    string sId = colId > 0 ? GetCellText(row.Cell(colId)) : "";
                    string roll = colRoll > 0 ? GetCellText(row.Cell(colRoll)) : "";
                    string name = colName > 0 ? GetCellText(row.Cell(colName)) : "";
                    string year = colYear > 0 ? GetCellText(row.Cell(colYear)) : "";
                    string cls = colClass > 0 ? GetCellText(row.Cell(colClass)) : "";
                    string sec = colSec > 0 ? GetCellText(row.Cell(colSec)) : "";
                    string mob = colMob > 0 ? GetCellText(row.Cell(colMob)) : "";

                    System.Diagnostics.Debug.WriteLine($"[StudentList] Row parsed: sId='{sId}' roll='{roll}' name='{name}' year='{year}' cls='{cls}' sec='{sec}' mob='{mob}'");

                    // A row without a StudentId writes nothing, creates no master rows, and only
                    // increments the skipped count shown at the end.
                    if (string.IsNullOrWhiteSpace(sId))
                    {
                        var rowNum = row.RangeAddress.FirstAddress.RowNumber;
                        System.Diagnostics.Debug.WriteLine($"[StudentList] Skipped row {rowNum}: empty StudentId");
                        skippedCount++;
                        continue;
                    }

                    // Normalize year
                    if (year.StartsWith("Y", StringComparison.OrdinalIgnoreCase))
                    {
                        // This uses the same Y-stripping rule as EnsureMasterDropdownsForStudent,
                        // so the student's year matches the stored AcademicYears name.
                        year = year.Substring(1).Trim();
                    }

                    // Mobile phone normalization: ensures Excel spreadsheet numeric downcasting leading zeros are preserved
                    if (!string.IsNullOrEmpty(mob) && mob.Length == 10 && !mob.StartsWith("0"))
                        mob = "0" + mob;

                    // Fallback from filters
                    if (string.IsNullOrWhiteSpace(year) && !string.IsNullOrEmpty(SelectedFilterYear) && SelectedFilterYear != "All")
                        year = SelectedFilterYear;
                    // As with the year above, a blank class or section takes the current filter
                    // value unless that filter is empty or "All". This happens before the master
                    // upsert, so values taken from the filters also get master rows.
                    if (string.IsNullOrWhiteSpace(cls) && !string.IsNullOrEmpty(SelectedFilterClass) && SelectedFilterClass != "All")
                        cls = SelectedFilterClass;
                    if (string.IsNullOrWhiteSpace(sec) && !string.IsNullOrEmpty(SelectedFilterSection) && SelectedFilterSection != "All")
                        sec = SelectedFilterSection;

                    // Automate master dropdowns upsert
                    EnsureMasterDropdownsForStudent(year, cls, sec);

                    // Check if student exists already
                    var existsObj = _databaseService.ExecuteScalar("SELECT Id FROM SubscriptionStudents WHERE StudentId = @SId AND SchoolId = @SchoolId", new List<SqliteParameter>
                    {
                        new SqliteParameter("@SId", sId),
                        new SqliteParameter("@SchoolId", _schoolId)
                    });

                    // StudentId is matched within the current school. An existing row has every
                    // other field overwritten with the sheet's values, including blanks. If the
                    // same StudentId appears twice in the sheet and is not yet stored, the first
                    // occurrence inserts and the second updates, counting one added and one
                    // updated.
                    if (existsObj != null && existsObj != DBNull.Value)
                    {
                        int existingId = Convert.ToInt32(existsObj);
                        _databaseService.ExecuteNonQuery(@"
                            UPDATE SubscriptionStudents 
                            SET RollNo = @Roll, StudentName = @Name, AcademicYear = @Year, 
                                ClassName = @Class, SectionName = @Sec, MobileNo = @Mob
                            WHERE Id = @Id AND SchoolId = @SchoolId", new List<SqliteParameter>
                        {
                            new SqliteParameter("@Roll", roll),
                            new SqliteParameter("@Name", name),
                            new SqliteParameter("@Year", year),
                            new SqliteParameter("@Class", cls),
                            new SqliteParameter("@Sec", sec),
                            new SqliteParameter("@Mob", mob),
                            new SqliteParameter("@Id", existingId),
                            new SqliteParameter("@SchoolId", _schoolId)
                        });
                        updatedCount++;
                    }
                    else
                    {
                        // A new student is stored with the school id so later lookups and the
                        // update path above find it.
                        _databaseService.ExecuteNonQuery(@"
                            INSERT INTO SubscriptionStudents 
                                (StudentId, RollNo, StudentName, AcademicYear, ClassName, SectionName, MobileNo, SchoolId)
                            VALUES 
                                (@SId, @Roll, @Name, @Year, @Class, @Sec, @Mob, @SchoolId)", new List<SqliteParameter>
                        {
                            new SqliteParameter("@SId", sId),
                            new SqliteParameter("@Roll", roll),
                            new SqliteParameter("@Name", name),
                            new SqliteParameter("@Year", year),
                            new SqliteParameter("@Class", cls),
                            new SqliteParameter("@Sec", sec),
                            new SqliteParameter("@Mob", mob),
                            new SqliteParameter("@SchoolId", _schoolId)
                        });
                        insertedCount++;
                    }
                }

                // Reloading happens once, after all rows, so newly created years, classes and
                // sections appear in the dropdowns.
                LoadLocalStudents();
                await LoadFilterDropdownsAsync();

                // For example, 5 inserts, 2 updates and 1 row without an id produce "Added: 5,
                // Updated: 2" followed by "Skipped (Empty ID): 1". The skipped line is omitted
                // when the count is zero.
                var message = $"Excel Import Complete!\nAdded: {insertedCount}, Updated: {updatedCount}";
                if (skippedCount > 0) message += $"\nSkipped (Empty ID): {skippedCount}";
                Alert.Success(message, "Success");
            }
            catch (Exception ex)
            {
                // An exception in the middle of the loop reports no counts, and rows already
                // processed are not rolled back here.
                ExceptionHandler.Handle(ex);
                Alert.Error("Error importing Excel: " + ex.Message, "Error");
            }
        }
    }
}
