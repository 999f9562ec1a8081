/*
 * Brings the school's local master tables (academic years, classes, sections, exam names and
 * subjects) into line with a student list and with the dropdown master returned by the
 * getOmrDropdownMaster endpoint. AutoAdjustDropdownSettingsAsync normalizes the year, class and
 * section filters and posts them to the API. It then inserts missing rows or updates sort orders,
 * class links and years, using the API payload where it parsed and the student array otherwise. It
 * ends by running CleanDuplicateMasterData on four tables, which keeps the lowest-Id row of each
 * normalized name and deletes the rest. Both methods use _schoolId in every SELECT, and both log
 * failures with Serilog instead of throwing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TORLANIX.Services;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace TORLANIX.ViewModels.Traditional;

public partial class TraditionalStudentListViewModel : ObservableObject
{
    /// <summary>
    /// Steps run in a fixed order: years, classes, sections from the API, sections from the
    /// students, exam names, subjects, then duplicate cleanup. The cleanup must stay last because
    /// the inserts here match names only by exact, case-insensitive equality. Variants such as
    /// "Class 1" and "Class 1." can therefore both be inserted, and they are merged only by that
    /// cleanup.
    /// </summary>
    private async Task AutoAdjustDropdownSettingsAsync(string targetYear, string targetClass, string targetSection, JArray studentsArr)
    {
        // An exception from any step below is logged at the end and swallowed, so the returned
        // task completes normally and the steps after the failing one are skipped.
        try
        {
            // The exact text "All" or a blank value means no filter and becomes the empty string,
            // which later blocks treat as a signal to take values from the students or the API.
            string cleanYear = (targetYear == "All" || string.IsNullOrWhiteSpace(targetYear)) ? "" : targetYear.Trim();
            if (cleanYear.StartsWith("Y", StringComparison.OrdinalIgnoreCase))
            {
                // A leading Y is dropped so "Y2024" and "2024" name the same year; for example "
                // y2024 " trims to "y2024" and becomes "2024".
                cleanYear = cleanYear.Substring(1).Trim();
            }

            // Class and section get the same All/blank handling, but they keep any leading letter.
            string cleanClass = (targetClass == "All" || string.IsNullOrWhiteSpace(targetClass)) ? "" : targetClass.Trim();
            string cleanSection = (targetSection == "All" || string.IsNullOrWhiteSpace(targetSection)) ? "" : targetSection.Trim();

            string url = GetBaseUrl() + "/api/v2/getOmrDropdownMaster";
            // The cleaned filters, possibly empty, form the request body; the response feeds class
            // sort orders, sections, exam names and subjects below.
            var body = new { schoolId = _schoolId.ToString(), appSecret = GetAppSecret(), deviceId = "ALL", academicYear = cleanYear, className = cleanClass, sectionName = cleanSection };

            // Stays null unless the call returns a JSON object whose success field equals 1. Every
            // API-driven block below checks for null, so a failed or rejected call still lets the
            // student-driven steps run.
            JObject dropJson = null;
            try
            {
                // A network or parse failure here is caught just below and only logged, leaving
                // dropJson null.
                string dropRes = await _apiService.PostAsync(url, body, false);
                // Only a body starting with "{" is parsed, so an empty or non-object reply is
                // skipped without JObject.Parse throwing.
                if (!string.IsNullOrWhiteSpace(dropRes) && dropRes.TrimStart().StartsWith("{"))
                {
                    var parsedRes = JObject.Parse(dropRes);
                    // The int? cast yields null when success is missing, so such a reply counts as
                    // unsuccessful.
                    if ((int?)parsedRes["success"] == 1)
                    {
                        dropJson = parsedRes;
                    }
                }
            }
            catch (Exception ex) { Log.Warning(ex, "[StudentList] Failed to query getOmrDropdownMaster for auto-adjust"); }

            // ---------------------------------------------------------
            // AUTO ADJUST: Academic Year
            // ---------------------------------------------------------
            if (!string.IsNullOrEmpty(cleanYear))
            {
                // With a year filter, only that one year is checked and inserted if absent,
                // matched case-insensitively within the school.
                var countCheck = _databaseService.ExecuteScalar("SELECT COUNT(*) FROM AcademicYears WHERE YearName = @Y COLLATE NOCASE AND SchoolId = @SchoolId", new List<Microsoft.Data.Sqlite.SqliteParameter> { new Microsoft.Data.Sqlite.SqliteParameter("@Y", cleanYear), new Microsoft.Data.Sqlite.SqliteParameter("@SchoolId", _schoolId) });
                // A null result from ExecuteScalar is treated as a count of zero, which leads to
                // an insert.
                if (Convert.ToInt32(countCheck ?? 0) == 0)
                {
                    _databaseService.ExecuteNonQuery("INSERT INTO AcademicYears (YearName, SchoolId) VALUES (@Y, @SchoolId)", new List<Microsoft.Data.Sqlite.SqliteParameter> {
                        new Microsoft.Data.Sqlite.SqliteParameter("@Y", cleanYear),
                        new Microsoft.Data.Sqlite.SqliteParameter("@SchoolId", _schoolId)
                    });
                }
            }
            else if (studentsArr != null && studentsArr.Count > 0)
            {
                // Without a year filter, every year named in the student array is added. The COUNT
                // check before each insert keeps a year repeated across students from being
                // inserted twice.
                foreach (var s in studentsArr)
                {
                    // A missing academicYear becomes "" and is skipped below.
                    string rawY = s["academicYear"]?.ToString()?.Trim() ?? "";
                    if (rawY.StartsWith("Y", StringComparison.OrdinalIgnoreCase))
                    {
                        rawY = rawY.Substring(1).Trim();
                    }
                    if (!string.IsNullOrWhiteSpace(rawY))
                    {
                        var cntRaw = _databaseService.ExecuteScalar("SELECT COUNT(*) FROM AcademicYears WHERE YearName = @Y COLLATE NOCASE AND SchoolId = @SchoolId", new List<Microsoft.Data.Sqlite.SqliteParameter> { new Microsoft.Data.Sqlite.SqliteParameter("@Y", rawY), new Microsoft.Data.Sqlite.SqliteParameter("@SchoolId", _schoolId) });
                        if (Convert.ToInt32(cntRaw ?? 0) == 0)
                        {
                            _databaseService.ExecuteNonQuery("INSERT INTO AcademicYears (YearName, SchoolId) VALUES (@Y, @SchoolId)", new List<Microsoft.Data.Sqlite.SqliteParameter> {
                                new Microsoft.Data.Sqlite.SqliteParameter("@Y", rawY),
                                new Microsoft.Data.Sqlite.SqliteParameter("@SchoolId", _schoolId)
                            });
                        }
                    }
                }
            }

            // ---------------------------------------------------------
            // AUTO ADJUST: Class 
            // Assign SortOrder sequence accurately
            // ---------------------------------------------------------
            if (!string.IsNullOrEmpty(cleanClass))
            {
                // A value of 0 means the API supplied no sort order; a parsed 0 from the API is
                // treated the same way.
                int targetClassSort = 0;
                var classDetailsArr = dropJson?["classDetails"] as JArray;
                if (classDetailsArr != null)
                {
                    // The first classDetails entry whose trimmed name equals the class, ignoring
                    // case, supplies sortOrder; a missing or non-numeric sortOrder leaves 0.
                    var matchC = classDetailsArr.FirstOrDefault(c => string.Equals(c["name"]?.ToString()?.Trim(), cleanClass, StringComparison.OrdinalIgnoreCase));
                    if (matchC != null)
                    {
                        if (int.TryParse(matchC["sortOrder"]?.ToString(), out int parsedSort))
                        {
                            targetClassSort = parsedSort;
                        }
                    }
                }

                var countCheck = _databaseService.ExecuteScalar("SELECT COUNT(*) FROM Classes WHERE ClassName = @C COLLATE NOCASE AND SchoolId = @SchoolId", new List<Microsoft.Data.Sqlite.SqliteParameter> { new Microsoft.Data.Sqlite.SqliteParameter("@C", cleanClass), new Microsoft.Data.Sqlite.SqliteParameter("@SchoolId", _schoolId) });
                if (Convert.ToInt32(countCheck ?? 0) == 0)
                {
                    // A new class with no API sort order is appended after the school's current
                    // highest. For example, MAX(SortOrder)=7 gives 8. With no classes, MAX returns
                    // NULL (DBNull), so the first class gets 1.
                    if (targetClassSort == 0)
                    {
                        var maxSortObj = _databaseService.ExecuteScalar("SELECT MAX(SortOrder) FROM Classes WHERE SchoolId = @SchoolId", new List<Microsoft.Data.Sqlite.SqliteParameter> { new Microsoft.Data.Sqlite.SqliteParameter("@SchoolId", _schoolId) });
                        targetClassSort = (maxSortObj != null && maxSortObj != DBNull.Value && int.TryParse(maxSortObj.ToString(), out int maxSort)) ? maxSort + 1 : 1;
                    }
                    _databaseService.ExecuteNonQuery("INSERT INTO Classes (ClassName, SortOrder, SchoolId) VALUES (@C, @S, @SchoolId)", new List<Microsoft.Data.Sqlite.SqliteParameter> {
                        new Microsoft.Data.Sqlite.SqliteParameter("@C", cleanClass),
                        new Microsoft.Data.Sqlite.SqliteParameter("@S", targetClassSort),
                        new Microsoft.Data.Sqlite.SqliteParameter("@SchoolId", _schoolId)
                    });
                }
                else if (targetClassSort > 0)
                {
                    // An existing class has only its SortOrder rewritten, and only when the API
                    // gave a positive value; otherwise its current order is kept.
                    _databaseService.ExecuteNonQuery("UPDATE Classes SET SortOrder = @S WHERE ClassName = @C COLLATE NOCASE AND SchoolId = @SchoolId", new List<Microsoft.Data.Sqlite.SqliteParameter> {
                        new Microsoft.Data.Sqlite.SqliteParameter("@S", targetClassSort),
                        new Microsoft.Data.Sqlite.SqliteParameter("@C", cleanClass),
                        new Microsoft.Data.Sqlite.SqliteParameter("@SchoolId", _schoolId)
                    });
                }
            }
            else if (studentsArr != null && studentsArr.Count > 0)
            {
                // Without a class filter, each student's className goes through the same lookup,
                // insert and reorder logic as the filtered branch, one student at a time. A class
                // inserted for an earlier student is therefore found by the COUNT for later ones.
                foreach (var s in studentsArr)
                {
                    string cStr = s["className"]?.ToString()?.Trim() ?? "";
                    if (!string.IsNullOrWhiteSpace(cStr))
                    {
                        int targetClassSort = 0;
                        var classDetailsArr = dropJson?["classDetails"] as JArray;
                        if (classDetailsArr != null)
                        {
                            var matchC = classDetailsArr.FirstOrDefault(c => string.Equals(c["name"]?.ToString()?.Trim(), cStr, StringComparison.OrdinalIgnoreCase));
                            if (matchC != null)
                            {
                                if (int.TryParse(matchC["sortOrder"]?.ToString(), out int parsedSort))
                                {
                                    targetClassSort = parsedSort;
                                }
                            }
                        }

                        var cntRaw = _databaseService.ExecuteScalar("SELECT COUNT(*) FROM Classes WHERE ClassName = @C COLLATE NOCASE AND SchoolId = @SchoolId", new List<Microsoft.Data.Sqlite.SqliteParameter> { new Microsoft.Data.Sqlite.SqliteParameter("@C", cStr), new Microsoft.Data.Sqlite.SqliteParameter("@SchoolId", _schoolId) });
                        if (Convert.ToInt32(cntRaw ?? 0) == 0)
                        {
                            if (targetClassSort == 0)
                            {
                                var maxSortObj = _databaseService.ExecuteScalar("SELECT MAX(SortOrder) FROM Classes WHERE SchoolId = @SchoolId", new List<Microsoft.Data.Sqlite.SqliteParameter> { new Microsoft.Data.Sqlite.SqliteParameter("@SchoolId", _schoolId) });
                                // Because MAX is re-read for each new class, several unmatched
                                // classes receive consecutive values, for example 8, 9, 10.
                                targetClassSort = (maxSortObj != null && maxSortObj != DBNull.Value && int.TryParse(maxSortObj.ToString(), out int maxSort)) ? maxSort + 1 : 1;
                            }
                            _databaseService.ExecuteNonQuery("INSERT INTO Classes (ClassName, SortOrder, SchoolId) VALUES (@C, @S, @SchoolId)", new List<Microsoft.Data.Sqlite.SqliteParameter> {
                                new Microsoft.Data.Sqlite.SqliteParameter("@C", cStr),
                                new Microsoft.Data.Sqlite.SqliteParameter("@S", targetClassSort),
                                new Microsoft.Data.Sqlite.SqliteParameter("@SchoolId", _schoolId)
                            });
                        }
                        else if (targetClassSort > 0)
                        {
                            _databaseService.ExecuteNonQuery("UPDATE Classes SET SortOrder = @S WHERE ClassName = @C COLLATE NOCASE AND SchoolId = @SchoolId", new List<Microsoft.Data.Sqlite.SqliteParameter> {
                                new Microsoft.Data.Sqlite.SqliteParameter("@S", targetClassSort),
                                new Microsoft.Data.Sqlite.SqliteParameter("@C", cStr),
                                new Microsoft.Data.Sqlite.SqliteParameter("@SchoolId", _schoolId)
                            });
                        }
                    }
                }
            }

            // ---------------------------------------------------------
            // AUTO ADJUST: Section Dependency Configurations
            // ---------------------------------------------------------
            if (dropJson != null)
            {
                // Sections come only from the API payload here; each entry must have a name and
                // pass the three filters below.
                var sectionDetailsArr = dropJson["sectionDetails"] as JArray;
                if (sectionDetailsArr != null && sectionDetailsArr.Count > 0)
                {
                    foreach (var s in sectionDetailsArr)
                    {
                        string secName = s["sectionName"]?.ToString()?.Trim() ?? "";
                        string cls = s["className"]?.ToString()?.Trim() ?? "";
                        string yr = s["academicYear"]?.ToString()?.Trim() ?? "";
                        if (yr.StartsWith("Y", StringComparison.OrdinalIgnoreCase))
                        {
                            yr = yr.Substring(1).Trim();
                        }

                        if (!string.IsNullOrWhiteSpace(secName))
                        {
                            // An entry passes the class filter when no class filter is set, when
                            // its class matches ignoring case, or when it names no class at all.
                            if (string.IsNullOrEmpty(cleanClass) || string.Equals(cls, cleanClass, StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(cls))
                            {
                                // The year filter works the same way: no filter, a
                                // case-insensitive match after the Y prefix is dropped, or an
                                // entry with no year.
                                if (string.IsNullOrEmpty(cleanYear) || string.Equals(yr, cleanYear, StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(yr))
                                {
                                    // The section filter has no exception for empty entries: with
                                    // a filter set, only that section name passes, ignoring case.
                                    if (string.IsNullOrEmpty(cleanSection) || string.Equals(secName, cleanSection, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // An entry without its own class or year takes the filter
                                        // value, which may itself be empty.
                                        string apiCls = !string.IsNullOrEmpty(cls) ? cls : cleanClass;
                                        string apiYr = !string.IsNullOrEmpty(yr) ? yr : cleanYear;

                                        // Sections are keyed by section name plus class within the
                                        // school; the year is not part of the match.
                                        var secCount = _databaseService.ExecuteScalar("SELECT COUNT(*) FROM Sections WHERE SectionName = @S COLLATE NOCASE AND ClassName = @C COLLATE NOCASE AND SchoolId = @SchoolId", new List<Microsoft.Data.Sqlite.SqliteParameter> { new Microsoft.Data.Sqlite.SqliteParameter("@S", secName), new Microsoft.Data.Sqlite.SqliteParameter("@C", apiCls), new Microsoft.Data.Sqlite.SqliteParameter("@SchoolId", _schoolId) });
                                        // A null scalar is replaced by 0 so the count check below
                                        // treats it as no match.
                                        if (secCount == null) secCount = 0;
                                        
                                        if (Convert.ToInt32(secCount) == 0)
                                        {
                                            // When no section exists for this class, a class-less
                                            // section of the same name is claimed first. This is
                                            // one such row, picked by LIMIT 1 with no ordering.
                                            // Its class and year are filled in instead of adding a
                                            // second row.
                                            var secMissingClass = _databaseService.ExecuteScalar("SELECT Id FROM Sections WHERE SectionName = @S COLLATE NOCASE AND (ClassName IS NULL OR ClassName = '') AND SchoolId = @SchoolId LIMIT 1", new List<Microsoft.Data.Sqlite.SqliteParameter> { new Microsoft.Data.Sqlite.SqliteParameter("@S", secName), new Microsoft.Data.Sqlite.SqliteParameter("@SchoolId", _schoolId) });
                                            if (secMissingClass != null && secMissingClass != DBNull.Value)
                                            {
                                                _databaseService.ExecuteNonQuery("UPDATE Sections SET ClassName = @C, AcademicYear = @Y WHERE Id = @Id", new List<Microsoft.Data.Sqlite.SqliteParameter> {
                                                    new Microsoft.Data.Sqlite.SqliteParameter("@C", apiCls),
                                                    new Microsoft.Data.Sqlite.SqliteParameter("@Y", apiYr),
                                                    new Microsoft.Data.Sqlite.SqliteParameter("@Id", Convert.ToInt32(secMissingClass))
                                                });
                                            }
                                            else
                                            {
                                                // With no class-less row to claim, a new section row
                                                // is created with the resolved class and year.
                                                _databaseService.ExecuteNonQuery("INSERT INTO Sections (SectionName, ClassName, AcademicYear, SchoolId) VALUES (@S, @C, @Y, @SchoolId)", new List<Microsoft.Data.Sqlite.SqliteParameter> {
                                                    new Microsoft.Data.Sqlite.SqliteParameter("@S", secName),
                                                    new Microsoft.Data.Sqlite.SqliteParameter("@C", apiCls),
                                                    new Microsoft.Data.Sqlite.SqliteParameter("@Y", apiYr),
                                                    new Microsoft.Data.Sqlite.SqliteParameter("@SchoolId", _schoolId)
                                                });
                                            }
                                        }
                                        else
                                        {
                                            // For a section that already exists, only a blank
                                            // AcademicYear is filled; a stored year is left as it
                                            // is.
                                            _databaseService.ExecuteNonQuery("UPDATE Sections SET AcademicYear = @Y WHERE SectionName = @S COLLATE NOCASE AND ClassName = @C COLLATE NOCASE AND SchoolId = @SchoolId AND (AcademicYear IS NULL OR AcademicYear = '')", new List<Microsoft.Data.Sqlite.SqliteParameter> {
                                                new Microsoft.Data.Sqlite.SqliteParameter("@Y", apiYr),
                                                new Microsoft.Data.Sqlite.SqliteParameter("@S", secName),
                                                new Microsoft.Data.Sqlite.SqliteParameter("@C", apiCls),
                                                new Microsoft.Data.Sqlite.SqliteParameter("@SchoolId", _schoolId)
                                            });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // ---------------------------------------------------------
            // LOCAL SECTIONS BACKFILL: Ensure student local sections exist locally
            // ---------------------------------------------------------
            if (studentsArr != null && studentsArr.Count > 0)
            {
                // This student-driven pass runs whether or not the API call worked. It adds any
                // section a student belongs to that has no row for that class yet.
                foreach (var s in studentsArr)
                {
                    string secName = s["sectionName"]?.ToString()?.Trim() ?? "";
                    // The filter values are used only when the field is absent from the student
                    // object; a field that is present but empty stays empty.
                    string cls = s["className"]?.ToString()?.Trim() ?? cleanClass;
                    string yr = s["academicYear"]?.ToString()?.Trim() ?? cleanYear;
                    // The leading Y is dropped here too, so stored years match the form used
                    // above.
                    if (yr.StartsWith("Y", StringComparison.OrdinalIgnoreCase)) yr = yr.Substring(1).Trim();

                    if (!string.IsNullOrEmpty(secName))
                    {
                        // The key is the same section plus class as in the API pass, so sections
                        // inserted or claimed there are not added again.
                        var existsSec = _databaseService.ExecuteScalar("SELECT COUNT(*) FROM Sections WHERE SectionName = @Sec COLLATE NOCASE AND ClassName = @Cls COLLATE NOCASE AND SchoolId = @SchoolId", new List<Microsoft.Data.Sqlite.SqliteParameter> { new Microsoft.Data.Sqlite.SqliteParameter("@Sec", secName), new Microsoft.Data.Sqlite.SqliteParameter("@Cls", cls), new Microsoft.Data.Sqlite.SqliteParameter("@SchoolId", _schoolId) });
                        if (existsSec == null) existsSec = 0;
                        if (Convert.ToInt32(existsSec) == 0)
                        {
                            // Unlike the API pass, no class-less row is claimed here; a new row is
                            // inserted.
                            _databaseService.ExecuteNonQuery("INSERT INTO Sections (SectionName, ClassName, AcademicYear, SchoolId) VALUES (@Sec, @Cls, @Year, @SchoolId)", new List<Microsoft.Data.Sqlite.SqliteParameter> {
                                new Microsoft.Data.Sqlite.SqliteParameter("@Sec", secName),
                                new Microsoft.Data.Sqlite.SqliteParameter("@Cls", cls),
                                new Microsoft.Data.Sqlite.SqliteParameter("@Year", yr),
                                new Microsoft.Data.Sqlite.SqliteParameter("@SchoolId", _schoolId)
                            });
                        }
                    }
                }
            }

            // Examinations Auto-Adjust
            if (dropJson != null)
            {
                var examsArr = dropJson["examNames"] as JArray;
                if (examsArr != null)
                {
                    foreach (var ex in examsArr)
                    {
                        // Exam names are plain strings in the examNames array.
                        string rawName = ex?.ToString()?.Trim() ?? "";
                        if (!string.IsNullOrWhiteSpace(rawName))
                        {
                            // Trailing punctuation and whitespace are removed and inner whitespace
                            // is collapsed; for example "Mid  Term -." becomes "Mid Term".
                            string cleaned = System.Text.RegularExpressions.Regex.Replace(rawName, @"[.,\-_:;\s]+$", "").Trim();
                            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"\s+", " ");
                            if (!string.IsNullOrWhiteSpace(cleaned))
                            {
                                // A stored name matches if it equals the cleaned name ignoring
                                // case, or does so after SQLite strips trailing characters from
                                // the set '. ,-_:;' and trims. A stored "Mid Term." therefore
                                // blocks inserting "Mid Term".
                                var nameExists = _databaseService.ExecuteScalar(
                                    @"SELECT Id FROM MasterExamNames 
                              WHERE (ExamName = @Name COLLATE NOCASE 
                                     OR TRIM(RTRIM(ExamName, '. ,-_:;')) = @Name COLLATE NOCASE) 
                              AND SchoolId = @SchoolId LIMIT 1",
                                    new List<Microsoft.Data.Sqlite.SqliteParameter>
                                    {
                                        new Microsoft.Data.Sqlite.SqliteParameter("@Name", cleaned),
                                        new Microsoft.Data.Sqlite.SqliteParameter("@SchoolId", _schoolId)
                                    });
                                // SELECT Id yields null when no row matches, and the DBNull check
                                // covers a NULL Id; either way the cleaned name is inserted.
                                if (nameExists == null || nameExists == DBNull.Value)
                                {
                                    _databaseService.ExecuteNonQuery("INSERT INTO MasterExamNames (ExamName, SchoolId) VALUES (@Name, @SchoolId)",
                                        new List<Microsoft.Data.Sqlite.SqliteParameter>
                                        {
                                            new Microsoft.Data.Sqlite.SqliteParameter("@Name", cleaned),
                                            new Microsoft.Data.Sqlite.SqliteParameter("@SchoolId", _schoolId)
                                        });
                                }
                            }
                        }
                    }
                }
            }

            // Subjects Auto-Adjust
            if (dropJson != null)
            {
                // Subjects come only from the API payload, so an unparsed response skips this
                // block.
                var subjectsArr = dropJson["subjects"] as JArray;
                if (subjectsArr != null)
                {
                    foreach (var s in subjectsArr)
                    {
                        // Subject names are only trimmed before comparison and insert; trailing
                        // punctuation and spacing are tidied later by the duplicate cleanup.
                        string rawName = s?.ToString()?.Trim() ?? "";
                        if (!string.IsNullOrWhiteSpace(rawName))
                        {
                            // The match ignores case and is limited to this school.
                            var countCheck = _databaseService.ExecuteScalar("SELECT COUNT(*) FROM Subjects WHERE SubjectName = @Name COLLATE NOCASE AND SchoolId = @SchoolId",
                                new List<Microsoft.Data.Sqlite.SqliteParameter>
                                {
                                    new Microsoft.Data.Sqlite.SqliteParameter("@Name", rawName),
                                    new Microsoft.Data.Sqlite.SqliteParameter("@SchoolId", _schoolId)
                                });
                            if (Convert.ToInt32(countCheck ?? 0) == 0)
                            {
                                _databaseService.ExecuteNonQuery("INSERT INTO Subjects (SubjectName, SchoolId) VALUES (@Name, @SchoolId)",
                                    new List<Microsoft.Data.Sqlite.SqliteParameter>
                                    {
                                        new Microsoft.Data.Sqlite.SqliteParameter("@Name", rawName),
                                        new Microsoft.Data.Sqlite.SqliteParameter("@SchoolId", _schoolId)
                                    });
                            }
                        }
                    }
                }
            }

            // Cleanup runs after all the inserts above so that variants added in this pass are
            // merged; Sections is not passed to it.
            CleanDuplicateMasterData("MasterExamNames", "ExamName");
            CleanDuplicateMasterData("AcademicYears", "YearName");
            CleanDuplicateMasterData("Classes", "ClassName");
            CleanDuplicateMasterData("Subjects", "SubjectName");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[StudentList] Auto-adjust dropdown settings encountered an error");
        }
    }

    /// <summary>
    /// Normalizes one name column for the school. Rows are read in ascending Id order, and the
    /// first row for each normalized name is kept and rewritten to that form. Later rows with the
    /// same normalized name, and rows whose name cleans to empty, are deleted.
    /// </summary>
    private void CleanDuplicateMasterData(string table, string column)
    {
        try
        {
            // The table and column are spliced into the SQL text because identifiers cannot be
            // bound as parameters; the callers pass fixed table and column names.
            string sql = $"SELECT Id, {column} as Name FROM {table} WHERE SchoolId = @SchoolId ORDER BY Id ASC";
            var dt = _databaseService.ExecuteQuery(sql, new List<Microsoft.Data.Sqlite.SqliteParameter> { new Microsoft.Data.Sqlite.SqliteParameter("@SchoolId", _schoolId) });

            // Keys compare ignoring case, so "Class 1" and "CLASS 1" collide and the row with the
            // lower Id is kept.
            var seenNames = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var duplicateIds = new List<int>();

            foreach (DataRow row in dt.Rows)
            {
                int id = Convert.ToInt32(row["Id"]);
                string name = row["Name"]?.ToString() ?? "";
                // This is the same normalization used for exam names: strip trailing punctuation
                // and whitespace, then collapse inner whitespace.
                string cleaned = System.Text.RegularExpressions.Regex.Replace(name.Trim(), @"[.,\-_:;\s]+$", "").Trim();
                cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"\s+", " ");

                // Only for years, a leading Y is dropped as well. For example, Id 1 "Y2024" cleans
                // to "2024" and is rewritten, while a later Id 4 "2024 " also cleans to "2024" and
                // is deleted.
                if (table == "AcademicYears" && cleaned.StartsWith("Y", StringComparison.OrdinalIgnoreCase))
                    cleaned = cleaned.Substring(1).Trim();

                // A name that cleans to nothing, such as "--", is queued for deletion too.
                if (string.IsNullOrEmpty(cleaned))
                {
                    duplicateIds.Add(id);
                    continue;
                }

                if (seenNames.ContainsKey(cleaned))
                {
                    duplicateIds.Add(id);
                }
                else
                {
                    seenNames[cleaned] = id;
                    // The comparison is exact, so the kept row is rewritten whenever normalization
                    // changed spacing, punctuation or the Y prefix; its letter case is preserved.
                    if (name != cleaned)
                    {
                        _databaseService.ExecuteNonQuery($"UPDATE {table} SET {column} = @Name WHERE Id = @Id", new List<Microsoft.Data.Sqlite.SqliteParameter> {
                            new Microsoft.Data.Sqlite.SqliteParameter("@Name", cleaned),
                            new Microsoft.Data.Sqlite.SqliteParameter("@Id", id)
                        });
                    }
                }
            }

            // Deletes run after the scan, using Ids collected from the in-memory table.
            foreach (int dupId in duplicateIds)
            {
                _databaseService.ExecuteNonQuery("DELETE FROM " + table + " WHERE Id = @Id", new List<Microsoft.Data.Sqlite.SqliteParameter> {
                    new Microsoft.Data.Sqlite.SqliteParameter("@Id", dupId)
                });
            }
        }
        catch (Exception ex)
        {
            // Each call has its own handler, so a failure on one table is logged and the caller's
            // cleanup of the next table still runs.
            Log.Warning(ex, "[StudentList] Failed to clean duplicates from {Table}", table);
        }
    }
}
