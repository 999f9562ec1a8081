/*
 * Handles the processing side of the traditional result screen: batch OMR recognition, grading,
 * manual correction of rejected sheets, search, preview, deletion and Excel export.
 * BrowseAndProcessAsync builds lookup maps from the exam's registered students, clears stored
 * errors for the chosen files and runs the batch off the UI thread. It then reloads InvalidEntries
 * and SavedResults and reruns the comparison against the cached student table. Corrections made
 * through UpdateAsync pass the edited sheet through GradeEntry, save it as a result, drop the
 * error row and refresh the same views. _lastComparisonStudentsDt is shared state: it is set by
 * the batch or by a correction and reused by later comparisons.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TORLANIX.Data.Enums;
using TORLANIX.Services;
using TORLANIX.Models;
using TORLANIX.Logic;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using ClosedXML.Excel;
using Newtonsoft.Json;
using TORLANIX.Utils;
using TORLANIX.Views.Common;
using Microsoft.Data.Sqlite;

namespace TORLANIX.ViewModels.Traditional
{
    public partial class ResultProcessViewModel
    {
        /// <summary>
        /// Fills blank StudentName cells in dt from the school's SubscriptionStudents rows,
        /// matching first by normalized student id and then by normalized roll. Each name found is
        /// also written back to StudentResult when the row carries an Id. Any exception is caught
        /// and ignored, so rows that were not reached yet keep their blank names.
        /// </summary>
        private async Task AutoPopulateStudentNamesAsync(DataTable dt)
        {
            try
            {
                // Stops early when every row already has a name, so the student table is not
                // queried at all.
                bool hasMissingName = false;
                foreach (DataRow row in dt.Rows)
                {
                    if (string.IsNullOrWhiteSpace(row["StudentName"]?.ToString()))
                    {
                        hasMissingName = true;
                        break;
                    }
                }
                if (!hasMissingName)
                {
                    return;
                }

                // A leading "Y" is dropped from the exam's year here and from each student's year
                // inside MatchesExam, so a "Y"-prefixed value and a bare value compare as equal.
                string year = SelectedExam?.AcademicYear?.Trim() ?? "";
                if (year.StartsWith("Y", StringComparison.OrdinalIgnoreCase))
                {
                    year = year.Substring(1).Trim();
                }
                string cls = SelectedExam?.ClassName?.Trim() ?? "";

                // Loads every student of the school rather than only this exam's year and class;
                // the exam filter is applied in memory below so that other students can still
                // serve as a fallback.
                DataTable students = await _databaseService.ExecuteQueryAsync(
                    "SELECT StudentId, RollNo, StudentName, COALESCE(AcademicYear, '') AS AcademicYear, COALESCE(ClassName, '') AS ClassName FROM SubscriptionStudents WHERE SchoolId = @SchoolId",
                    new List<SqliteParameter> { new SqliteParameter("@SchoolId", _schoolId) });
                if (students.Rows.Count == 0)
                {
                    return;
                }

                // Both maps ignore case, and AddToMaps never overwrites an existing key, so the
                // first student added under an id or roll keeps it.
                var idToName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var rollToName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                void AddToMaps(IEnumerable<DataRow> rows)
                {
                    foreach (DataRow student in rows)
                    {
                        string name = student["StudentName"]?.ToString() ?? "";
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            continue;
                        }
                        string id = NormalizeId(student["StudentId"]?.ToString());
                        if (!string.IsNullOrEmpty(id) && !idToName.ContainsKey(id))
                        {
                            idToName[id] = name;
                        }
                        string roll = NormalizeId(student["RollNo"]?.ToString());
                        if (!string.IsNullOrEmpty(roll) && !rollToName.ContainsKey(roll))
                        {
                            rollToName[roll] = name;
                        }
                    }
                }

                // An empty year or class on the exam acts as a wildcard for that field.
                bool MatchesExam(DataRow student)
                {
                    string studentYear = student["AcademicYear"]?.ToString()?.Trim() ?? "";
                    if (studentYear.StartsWith("Y", StringComparison.OrdinalIgnoreCase))
                    {
                        studentYear = studentYear.Substring(1).Trim();
                    }
                    string studentClass = student["ClassName"]?.ToString()?.Trim() ?? "";
                    return (string.IsNullOrEmpty(year) || string.Equals(studentYear, year, StringComparison.OrdinalIgnoreCase))
                        && (string.IsNullOrEmpty(cls) || string.Equals(studentClass, cls, StringComparison.OrdinalIgnoreCase));
                }

                List<DataRow> allStudents = students.Rows.Cast<DataRow>().ToList();
                // Students who match the exam are added first so their names win any id or roll
                // collision. The second call over all students only fills keys that are still
                // free. With no year and no class, a single pass is enough.
                if (!string.IsNullOrEmpty(year) || !string.IsNullOrEmpty(cls))
                {
                    AddToMaps(allStudents.Where(MatchesExam));
                }
                AddToMaps(allStudents);

                foreach (DataRow row in dt.Rows)
                {
                    if (!string.IsNullOrWhiteSpace(row["StudentName"]?.ToString()))
                    {
                        continue;
                    }

                    string normId = NormalizeId(row["StudentId"]?.ToString());
                    string normRoll = NormalizeId(row["RollNo"]?.ToString());
                    string name = "";
                    // An id of "0" is not used for lookup, and roll is only tried when the id
                    // gives no name. For example, id "0" with roll "12" resolves through
                    // rollToName.
                    if (!string.IsNullOrEmpty(normId) && normId != "0" && idToName.TryGetValue(normId, out string nameById))
                    {
                        name = nameById;
                    }
                    else if (!string.IsNullOrEmpty(normRoll) && normRoll != "0" && rollToName.TryGetValue(normRoll, out string nameByRoll))
                    {
                        name = nameByRoll;
                    }

                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }

                    row["StudentName"] = name;
                    // Only rows that came from StudentResult with a non-null Id are persisted;
                    // other rows are changed in memory only.
                    if (row.Table.Columns.Contains("Id") && row["Id"] != DBNull.Value)
                    {
                        int resultId = Convert.ToInt32(row["Id"]);
                        await _databaseService.ExecuteNonQueryAsync(
                            "UPDATE StudentResult SET StudentName = @Name WHERE Id = @Id AND SchoolId = @SchoolId",
                            new List<SqliteParameter>
                            {
                                new SqliteParameter("@Name", name),
                                new SqliteParameter("@Id", resultId),
                                new SqliteParameter("@SchoolId", _schoolId)
                            });
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reloads InvalidEntries from the error table for the selected exam. Table and column
        /// names come from the GetError* helpers, so the same code reads whichever error table
        /// those helpers select.
        /// </summary>
        public async Task LoadErrorsAsync()
        {
            // An Id of -1 marks an exam that cannot have stored rows, so nothing is loaded.
            if (SelectedExam == null || SelectedExam.Id == -1)
            {
                return;
            }
            try
            {
                string tableName = GetErrorTableName();
                string pkCol = GetErrorPkColumn();
                string pathCol = GetErrorFilePathColumn();
                string remarksCol = GetErrorRemarksColumn();
                DataTable errors = await _errorRepository.GetErrorsByExamAsync(tableName, SelectedExam.Id, _schoolId);
                InvalidEntries.Clear();
                // Sl numbers rows from 1 in the order the repository returns them. It is
                // renumbered on every load, so it is not a stable key; DbId is.
                int sl = 1;
                foreach (DataRow row in errors.Rows)
                {
                    var entry = new ProcessedResult
                    {
                        Sl = sl++,
                        DbId = Convert.ToInt32(row[pkCol]),
                        ImagePath = row[pathCol]?.ToString() ?? "",
                        StudentId = row["StudentId"]?.ToString() ?? "",
                        RollNo = row["RollNo"]?.ToString() ?? "",
                        SetCode = row["SetCode"]?.ToString() ?? "",
                        Remarks = row[remarksCol]?.ToString() ?? ""
                    };

                    // RawAnswers, HasWarning and WarningDetails are optional columns. A missing
                    // column, a DB null or an empty value gives an empty answer map, 0 or ""
                    // instead of failing the whole load.
                    if (!row.Table.Columns.Contains("RawAnswers") || row["RawAnswers"] == DBNull.Value || string.IsNullOrEmpty(row["RawAnswers"].ToString()))
                    {
                        entry.Answers = new Dictionary<string, string>();
                    }
                    else
                    {
                        // The stored answers are JSON keyed by question number; a JSON null also
                        // falls back to an empty map.
                        entry.Answers = JsonConvert.DeserializeObject<Dictionary<string, string>>(row["RawAnswers"].ToString()) ?? new Dictionary<string, string>();
                    }

                    entry.HasWarning = row.Table.Columns.Contains("HasWarning") && row["HasWarning"] != DBNull.Value ? Convert.ToInt32(row["HasWarning"]) : 0;

                    if (!row.Table.Columns.Contains("WarningDetails") || row["WarningDetails"] == DBNull.Value)
                    {
                        entry.WarningDetails = "";
                    }
                    else
                    {
                        entry.WarningDetails = row["WarningDetails"]?.ToString() ?? "";
                    }

                    InvalidEntries.Add(entry);
                }
                // ErrorCountText is only updated after a successful load; on an exception the list
                // may be partly filled while the count keeps its old value.
                ErrorCountText = InvalidEntries.Count.ToString();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex, null);
            }
        }

        /// <summary>
        /// Applies SearchText to the SavedResults view as a DataView RowFilter over five text
        /// columns, then sets TotalOmrCount to the number of visible rows.
        /// </summary>
        private void ApplySearchFilter()
        {
            if (SavedResults == null)
            {
                TotalOmrCount = 0;
                return;
            }
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                SavedResults.RowFilter = string.Empty;
            }
            else
            {
                // Escapes the term for RowFilter LIKE syntax: single quotes are doubled, and the
                // bracket and the wildcards % and * are wrapped in brackets so they match
                // literally. For example, O'Neil 5% becomes O''Neil 5[%].
                string escaped = SearchText.Trim().Replace("'", "''").Replace("[", "[[]").Replace("%", "[%]").Replace("*", "[*]");
                // The term is wrapped in % on both sides, so any substring match in any of the
                // five columns keeps the row.
                SavedResults.RowFilter = $"StudentId LIKE '%{escaped}%' OR RollNo LIKE '%{escaped}%' OR StudentName LIKE '%{escaped}%' OR SetCode LIKE '%{escaped}%' OR Remarks LIKE '%{escaped}%'";
            }
            TotalOmrCount = SavedResults.Count;
        }

        [RelayCommand]
        private void ClearSearch()
        {
            // Only the text is cleared here; the filter itself is presumably refreshed by whatever
            // reacts to the SearchText change.
            SearchText = string.Empty;
        }

        /// <summary>
        /// Shows the image at imagePath. A missing file or any load failure clears the preview
        /// instead of throwing.
        /// </summary>
        private void LoadImage(string imagePath)
        {
            try
            {
                if (File.Exists(imagePath))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(imagePath, UriKind.Absolute);
                    // OnLoad reads the whole image into memory during EndInit, so WPF does not
                    // keep the file open after loading.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    SelectedImageSource = bitmap;
                }
                else
                {
                    SelectedImageSource = null;
                }
            }
            catch
            {
                SelectedImageSource = null;
            }
        }

        /// <summary>
        /// Runs recognition and grading for the chosen sheet files against the selected exam and
        /// then refreshes errors, saved results and the comparison view.
        /// </summary>
        [RelayCommand]
        private async Task BrowseAndProcessAsync(string[] selectedFiles)
        {
            if (SelectedExam == null || SelectedExam.Id == -1)
            {
                return;
            }

            string year = SelectedExam.AcademicYear?.Trim() ?? "";
            string cls = SelectedExam.ClassName?.Trim() ?? "";
            // When the exam's year and class have registered students, sheets are matched against
            // them. When there are none, matching is switched off and the maps stay empty.
            DataTable registeredStudents = await GetRegisteredStudentsDataTableAsync(year, cls);
            bool enforceStudentMatching = registeredStudents.Rows.Count > 0;
            var studentMapByNormId = new Dictionary<string, StudentItem>(StringComparer.OrdinalIgnoreCase);
            var studentMapByNormRoll = new Dictionary<string, StudentItem>(StringComparer.OrdinalIgnoreCase);

            if (enforceStudentMatching)
            {
                // The registered table is cached only when it has rows, so a later comparison
                // reuses this exam's student list without another query.
                _lastComparisonStudentsDt = registeredStudents;
                foreach (DataRow row in registeredStudents.Rows)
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
                    // Each map keeps the first student seen for a normalized id or roll; later
                    // duplicates are ignored, and students with an empty normalized value are left
                    // out of that map.
                    string normId = NormalizeId(student.StudentId);
                    if (!string.IsNullOrEmpty(normId) && !studentMapByNormId.ContainsKey(normId))
                    {
                        studentMapByNormId[normId] = student;
                    }
                    string normRoll = NormalizeId(student.RollNo);
                    if (!string.IsNullOrEmpty(normRoll) && !studentMapByNormRoll.ContainsKey(normRoll))
                    {
                        studentMapByNormRoll[normRoll] = student;
                    }
                }
            }

            // Browse stays disabled until the finally block below, so a second batch cannot start
            // while this one runs, even if the batch throws.
            IsBrowseEnabled = false;
            TotalCountText = selectedFiles.Length.ToString();
            ErrorCountText = "0";
            ProgressValue = 0d;
            IsProgressVisible = true;
            IsProgressCardVisible = true;
            InvalidEntries.Clear();
            ProgressText = "Starting recognition...";
            try
            {
                // Clears error rows already stored for these exact file paths in this exam before
                // the batch starts.
                await _errorRepository.DeleteErrorsByPathBatchAsync(GetErrorTableName(), GetErrorFilePathColumn(), SelectedExam.Id, _schoolId, selectedFiles.ToList());
                // The batch runs on a thread-pool thread so the UI stays responsive while sheets
                // are read.
                await Task.Run(() => SaveResultsBatchAsync(selectedFiles, enforceStudentMatching, studentMapByNormId, studentMapByNormRoll, cls));
                ProgressText = "Processing Complete.";
                IsProgressVisible = false;
                // The reloads run in this order so the comparison below sees the freshly loaded
                // SavedResults.
                await LoadErrorsAsync();
                await LoadSavedResultsAsync();
                if (_lastComparisonStudentsDt != null && SavedResults != null)
                {
                    ExecuteComparison(_lastComparisonStudentsDt, SavedResults);
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex, null);
            }
            finally
            {
                IsBrowseEnabled = true;
            }
        }

        /// <summary>
        /// Treats an OMR id as unreadable when it is blank or one of the reader's error or empty
        /// markers. It is also unreadable when every character is '0', space, '?' or '*'. For
        /// example, "0 0?" counts as missing, while "0A0" does not.
        /// </summary>
        private static bool IsIdMissing(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return true;
            }
            string upper = id.Trim().ToUpperInvariant();
            if (upper.StartsWith("ERROR") || upper.Equals("EMPTY") || upper.Equals("NONE") || upper.Equals("EMPTY_VAL"))
            {
                return true;
            }
            if (upper.All(c => c == '0' || c == ' ' || c == '?' || c == '*'))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Classifies one recognized sheet before scoring and hands valid ones to GradingService.
        /// The checks run in a fixed order: template mismatch, set code, the id fields required by
        /// idType, and finally whether an answer key exists for the set.
        /// </summary>
        private ProcessedResult GradeEntry(OmrHelper.OmrEntry entry, ExamChoice choice, int idType, string multipleBehavior)
        {
            bool setMissing = string.IsNullOrWhiteSpace(entry.SetCode)
                || entry.SetCode.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase)
                || entry.SetCode.Equals("EMPTY", StringComparison.OrdinalIgnoreCase)
                || entry.SetCode.Equals("NONE", StringComparison.OrdinalIgnoreCase);
            bool regMissing = IsIdMissing(entry.RegNo);
            bool rollMissing = IsIdMissing(entry.RollNo);
            // Counts answers that hold a real mark; blank, NONE, EMPTY and ERROR-prefixed values
            // do not count.
            int answeredCount = entry.Answers == null
                ? 0
                : entry.Answers.Values.Count(v => !string.IsNullOrWhiteSpace(v)
                    && !v.Equals("NONE", StringComparison.OrdinalIgnoreCase)
                    && !v.Equals("EMPTY", StringComparison.OrdinalIgnoreCase)
                    && !v.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase));

            // A sheet with no set code, no registration, no roll and no answers is treated as the
            // wrong template, as is any entry flagged as a mismatch by the reader.
            if (entry.HasTemplateMismatch || (setMissing && regMissing && rollMissing && answeredCount == 0))
            {
                return new ProcessedResult { Status = ResultStatus.ERROR, Remarks = "Template Mismatch: The uploaded OMR sheet does not match the active template." };
            }
            // An exam with only one set accepts a missing set code as "A"; this also rewrites
            // entry.SetCode, which is passed on to grading below.
            if (choice.TotalSetCode == 1 && setMissing)
            {
                entry.SetCode = "A";
                setMissing = false;
            }
            if (setMissing)
            {
                return new ProcessedResult { Status = ResultStatus.ERROR, Remarks = "Invalid or unreadable Set Code." };
            }
            // idType follows IdIdentificationMode: RegNo needs the registration number, RollNo
            // needs the roll, and Both needs both. Any other value skips the id checks.
            if (idType == (int)IdIdentificationMode.RegNo && regMissing)
            {
                return new ProcessedResult { Status = ResultStatus.ID_ERR, Remarks = "Registration Number is missing or unreadable." };
            }
            if (idType == (int)IdIdentificationMode.RollNo && rollMissing)
            {
                return new ProcessedResult { Status = ResultStatus.ID_ERR, Remarks = "Roll Number is missing or unreadable." };
            }
            if (idType == (int)IdIdentificationMode.Both && (regMissing || rollMissing))
            {
                return new ProcessedResult { Status = ResultStatus.ID_ERR, Remarks = "Registration/Roll Number is missing." };
            }

            string setCode = entry.SetCode.Trim().ToUpper();
            // Only the first character decides the set, as an offset from 'A'. For example, "C"
            // gives 2, and with TotalSetCode 2 that returns NO_KEY; lowercase input is upper-cased
            // first.
            int setIndex = setCode[0] - 'A';
            if (setIndex >= choice.TotalSetCode || setIndex < 0)
            {
                return new ProcessedResult { Status = ResultStatus.NO_KEY, Remarks = string.Format("No answer key found for Set {0}.", setCode) };
            }

            // Any multipleBehavior other than "ShowInCorrection" (compared without case) is passed
            // to grading as false.
            bool showMultipleInCorrection = string.Equals(multipleBehavior, "ShowInCorrection", StringComparison.OrdinalIgnoreCase);
            return GradingService.GradeEntry(entry.Answers ?? new Dictionary<string, string>(), choice, _answerKeys, entry.SetCode ?? "", showMultipleInCorrection);
        }

        /// <summary>
        /// Saves a manual correction of the selected invalid entry: re-grades it with the edited
        /// fields, stores it as a result, removes the error row and moves the selection on.
        /// </summary>
        [RelayCommand]
        private async Task UpdateAsync()
        {
            if (SelectedInvalidEntry == null || SelectedExam == null)
            {
                return;
            }

            string newId = FixStudentId.Trim();
            string newRoll = FixRollNo.Trim();
            string newSet = FixSetCode.Trim();
            bool rollMode = IdentityType == (int)IdIdentificationMode.RollNo;
            // The conditional binds as rollMode ? roll required : (id required, or for Both also
            // roll). In roll mode only the roll is required; RegNo mode needs the id; Both needs
            // id and roll.
            if (rollMode ? string.IsNullOrEmpty(newRoll) : string.IsNullOrEmpty(newId) || (IdentityType == (int)IdIdentificationMode.Both && string.IsNullOrEmpty(newRoll)))
            {
                Alert.Warning(rollMode ? "Roll is required." : IdentityType == (int)IdIdentificationMode.Both ? "ID and Roll are required." : "ID is required.", "Warning");
                return;
            }

            try
            {
                // Answer keys are reloaded for this exam before grading, because GradeEntry passes
                // the shared _answerKeys to GradingService.
                await LoadAnswerKeysAsync(SelectedExam.Id);
                // Starts from the entry's recognized answers and overlays every edited row, so
                // questions not shown in FixAnswersList keep their recognized value.
                var updatedAnswers = new Dictionary<string, string>(SelectedInvalidEntry.Answers ?? new Dictionary<string, string>());
                foreach (AnswerEditRow row in FixAnswersList)
                {
                    updatedAnswers[row.QuestionNumber.ToString()] = row.SelectedAnswer ?? "";
                }

                var tempEntry = new OmrHelper.OmrEntry
                {
                    RegNo = newId,
                    RollNo = newRoll,
                    SetCode = newSet,
                    Answers = updatedAnswers,
                    HasErrors = false
                };
                string multipleBehavior = await _settingsRepository.GetMultipleFillsBehaviorAsync(_schoolId, Mode);
                ProcessedResult graded = GradeEntry(tempEntry, SelectedExam, IdentityType, multipleBehavior);

                // Any status other than VALID, such as ID_ERR or NO_KEY, is shown to the user and
                // nothing is saved, so the error row stays in the list.
                if (graded.Status != ResultStatus.VALID)
                {
                    Alert.Warning(graded.Remarks, "Warning");
                    return;
                }

                string year = SelectedExam.AcademicYear?.Trim() ?? "";
                string cls = SelectedExam.ClassName?.Trim() ?? "";
                // Reuses the cached student table when there is one; otherwise it queries the
                // exam's year and class and caches the result only if it has rows.
                DataTable students = _lastComparisonStudentsDt ?? await GetRegisteredStudentsDataTableAsync(year, cls);
                string studentName = "";
                string finalId = newId;
                string finalRoll = newRoll;

                if (students != null && students.Rows.Count > 0)
                {
                    _lastComparisonStudentsDt = students;
                    string normId = NormalizeId(newId);
                    string normRoll = NormalizeId(newRoll);
                    foreach (DataRow row in students.Rows)
                    {
                        string rowId = row["StudentId"]?.ToString() ?? "";
                        string rowRoll = row["RollNo"]?.ToString() ?? "";
                        string rowName = row["StudentName"]?.ToString() ?? "";
                        // An id match is always accepted, while a roll match counts only in roll
                        // mode or when no id was entered. The first matching row wins.
                        bool idMatches = !string.IsNullOrEmpty(normId) && NormalizeId(rowId) == normId;
                        bool rollMatches = (rollMode || string.IsNullOrEmpty(normId)) && !string.IsNullOrEmpty(normRoll) && NormalizeId(rowRoll) == normRoll;
                        if (idMatches || rollMatches)
                        {
                            studentName = rowName;
                            if (!string.IsNullOrEmpty(rowId))
                            {
                                // The registered id replaces the typed one, while the registered
                                // roll is used only when no roll was typed.
                                finalId = rowId;
                            }
                            if (!string.IsNullOrEmpty(rowRoll) && string.IsNullOrEmpty(finalRoll))
                            {
                                finalRoll = rowRoll;
                            }
                            break;
                        }
                    }
                }

                // This filled count differs from GradeEntry's: ERROR-prefixed values are counted
                // here, and only empty strings, not whitespace, are skipped.
                int filledCount = updatedAnswers.Values.Count(v => !string.IsNullOrEmpty(v)
                    && !v.Equals("NONE", StringComparison.OrdinalIgnoreCase)
                    && !v.Equals("EMPTY", StringComparison.OrdinalIgnoreCase));

                // The result is written before the error row is deleted, so a failure in the
                // upsert leaves the error row in place.
                await _resultRepository.UpsertResultAsync(SelectedExam.Id, _schoolId, finalId, finalRoll, studentName, newSet,
                    graded.FullMarks, graded.ObtainedMarks, graded.CorrectCount, graded.WrongCount, graded.NegMarks,
                    filledCount, graded.Status.ToString(), "", IdentityType == (int)IdIdentificationMode.RollNo, graded.HasWarning, graded.WarningDetails,
                    SelectedInvalidEntry.ImagePath ?? "", JsonConvert.SerializeObject(updatedAnswers));
                await _errorRepository.DeleteErrorByIdAsync(GetErrorTableName(), GetErrorPkColumn(), SelectedInvalidEntry.DbId);

                // The selection moves to the entry that takes the removed one's place, or to the
                // new last entry. For example, removing index 2 of 5 selects the former index 3,
                // and removing the last entry selects the new last one.
                int index = InvalidEntries.IndexOf(SelectedInvalidEntry);
                InvalidEntries.Remove(SelectedInvalidEntry);
                ErrorCountText = InvalidEntries.Count.ToString();
                if (InvalidEntries.Count > 0)
                {
                    SelectedInvalidEntry = index < InvalidEntries.Count ? InvalidEntries[index] : InvalidEntries[InvalidEntries.Count - 1];
                }
                else
                {
                    SelectedInvalidEntry = null;
                }

                await LoadSavedResultsAsync();
                if (_lastComparisonStudentsDt != null && SavedResults != null)
                {
                    ExecuteComparison(_lastComparisonStudentsDt, SavedResults);
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex, null);
            }
        }

        /// <summary>
        /// Deletes the selected invalid entry after confirmation and moves the selection the same
        /// way UpdateAsync does.
        /// </summary>
        [RelayCommand]
        private async Task DeleteErrorAsync()
        {
            if (SelectedInvalidEntry == null)
            {
                return;
            }
            if (MessageBox.Show("Are you sure you want to delete this invalid entry?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            try
            {
                await _errorRepository.DeleteErrorByIdAsync(GetErrorTableName(), GetErrorPkColumn(), SelectedInvalidEntry.DbId);
                int index = InvalidEntries.IndexOf(SelectedInvalidEntry);
                InvalidEntries.Remove(SelectedInvalidEntry);
                ErrorCountText = InvalidEntries.Count.ToString();
                if (InvalidEntries.Count > 0)
                {
                    SelectedInvalidEntry = index < InvalidEntries.Count ? InvalidEntries[index] : InvalidEntries[InvalidEntries.Count - 1];
                }
                else
                {
                    SelectedInvalidEntry = null;
                }
                // Saved results are not reloaded here because deleting an error row does not
                // change them; only the comparison is rerun.
                if (_lastComparisonStudentsDt != null && SavedResults != null)
                {
                    ExecuteComparison(_lastComparisonStudentsDt, SavedResults);
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex, null);
            }
        }

        /// <summary>
        /// Deletes every saved result and every error row of the selected exam after confirmation,
        /// then reloads both lists.
        /// </summary>
        [RelayCommand]
        private async Task DeleteResultsAsync()
        {
            if (SelectedExam == null || SelectedExam.Id == -1)
            {
                return;
            }
            if (MessageBox.Show("Are you sure you want to delete ALL saved results and error correction records for this exam?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            try
            {
                // Results are deleted before errors, so if the second delete fails the results are
                // already gone.
                await _resultRepository.DeleteResultsByExamAsync(SelectedExam.Id, _schoolId);
                await _errorRepository.ClearErrorsAsync(GetErrorTableName(), SelectedExam.Id, _schoolId);
                await LoadSavedResultsAsync();
                await LoadErrorsAsync();
                Alert.Success("All results and error correction records deleted.", "Success");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex, null);
            }
        }

        /// <summary>
        /// Opens the selected result's scanned sheet in a modal preview whose callbacks update or
        /// delete that result.
        /// </summary>
        [RelayCommand]
        private void ViewOmrSheet()
        {
            if (SelectedSavedResult == null)
            {
                Alert.Warning("Please select a student result row from the list to view the OMR sheet.", "Warning");
                return;
            }

            DataRowView selected = SelectedSavedResult;
            // Missing columns read as "", so the preview still opens for views that lack some
            // optional columns.
            string GetText(string column) => selected.Row.Table.Columns.Contains(column) ? selected[column]?.ToString() ?? "" : "";

            // A missing or DB-null Id gives 0, and that value is what the update and delete
            // callbacks receive.
            int resultId = selected.Row.Table.Columns.Contains("Id") && selected["Id"] != DBNull.Value ? Convert.ToInt32(selected["Id"]) : 0;
            string imagePath = GetText("ImagePath");
            string studentId = GetText("StudentId");
            string rollNo = GetText("RollNo");
            string setCode = GetText("SetCode");
            string remarks = GetText("Remarks");
            string warningDetails = GetText("WarningDetails");

            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
            {
                Alert.Warning("OMR sheet image file was not found for the selected result.", "Warning");
                return;
            }

            // The update callback receives (id, roll, set) from the window and passes them to
            // UpdateResultFromPreviewAsync with the set first. The current remarks, warnings,
            // result id and image path are captured from this row.
            new OmrImagePreviewWindow(imagePath, studentId, rollNo, setCode, remarks, warningDetails,
                (newId, newRoll, newSet) => UpdateResultFromPreviewAsync(newSet, newId, newRoll, remarks, warningDetails, resultId, imagePath),
                () => DeleteResultFromPreviewAsync(resultId, rollNo, studentId)).ShowDialog();
        }

        /// <summary>
        /// Writes the currently visible saved results to filePath as an Excel workbook with a
        /// three-line title above the data table.
        /// </summary>
        [RelayCommand]
        private void ExportExcel(string filePath)
        {
            if (SavedResults == null || SelectedExam == null)
            {
                return;
            }
            try
            {
                using (var workbook = new XLWorkbook())
                {
                    IXLWorksheet sheet = workbook.Worksheets.Add("Results");
                    // ToTable builds a new table from the view, keeping the active search filter,
                    // so renaming columns below does not touch the grid's own columns.
                    DataTable table = SavedResults.ToTable();
                    // Each rename runs only if the column exists, so views without some of these
                    // columns still export.
                    if (table.Columns.Contains("StudentId")) table.Columns["StudentId"].ColumnName = "Reg. No.";
                    if (table.Columns.Contains("RollNo")) table.Columns["RollNo"].ColumnName = "Roll No.";
                    if (table.Columns.Contains("StudentName")) table.Columns["StudentName"].ColumnName = "Name";
                    if (table.Columns.Contains("SetCode")) table.Columns["SetCode"].ColumnName = "Set";
                    if (table.Columns.Contains("FullMark")) table.Columns["FullMark"].ColumnName = "Exam";
                    if (table.Columns.Contains("ObtainedMark")) table.Columns["ObtainedMark"].ColumnName = "Obt.";
                    if (table.Columns.Contains("TotalBubbleFillup")) table.Columns["TotalBubbleFillup"].ColumnName = "Fill";
                    if (table.Columns.Contains("CorrectAnswers")) table.Columns["CorrectAnswers"].ColumnName = "Corr.";
                    if (table.Columns.Contains("WrongAnswers")) table.Columns["WrongAnswers"].ColumnName = "Wrong";
                    if (table.Columns.Contains("NegativeMarks")) table.Columns["NegativeMarks"].ColumnName = "Neg.";

                    sheet.Cell(1, 1).Value = Session.SchoolName;
                    // Each title row is merged across as many columns as the data table has, so
                    // the titles stay centred over the data.
                    sheet.Range(1, 1, 1, table.Columns.Count).Merge().Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    sheet.Cell(1, 1).Style.Font.Bold = true;
                    sheet.Cell(2, 1).Value = SelectedExam.DisplayText;
                    sheet.Range(2, 1, 2, table.Columns.Count).Merge().Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    sheet.Cell(3, 1).Value = "Exported on: " + DateTime.Now.ToString("dd-MMM-yyyy");
                    sheet.Range(3, 1, 3, table.Columns.Count).Merge().Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    // Row 4 is left empty as a gap, and the data table with its renamed headers
                    // starts at row 5.
                    sheet.Cell(5, 1).InsertTable(table);
                    workbook.SaveAs(filePath);
                    Alert.Success("Excel exported successfully.", "Success");
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex, null);
            }
        }
    }
}
