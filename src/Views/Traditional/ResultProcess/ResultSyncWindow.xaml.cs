/*
 * Lets the user choose a server-side academic year, term exam, class and subject through a chain
 * of dropdowns filled from the itemDropDownList endpoint, then uploads the results stored locally
 * for one exam to the postOmrEntry endpoint. Each selection clears the combos below it and fetches
 * the next list, so the order is year, then exam, then class, then subject. The chosen year id is
 * kept in a field because the upload request needs it. The mark type list is built locally: MCQ
 * and HALL, plus one Class Test entry per CT that the selected exam declares. When the server
 * accepts the upload, the local exam is marked Submitted and the window closes.
 */
using TORLANIX.Config;
using TORLANIX.Utils;
using TORLANIX.Models;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace TORLANIX.Views.Traditional.ResultProcess
{
    public partial class ResultSyncWindow : Window
    {
        /// <summary>
        /// Local exam whose StudentResult rows are read at sync time and whose status is set to
        /// Submitted when the server accepts them.
        /// </summary>
        private readonly int _localExamId;
        /// <summary>
        /// Every request trims trailing slashes again before adding its path, so a base URL from
        /// either source ends up joined with exactly one slash.
        /// </summary>
        private readonly string _baseUrl;
        /// <summary>
        /// Sent in every payload and replaced with *** in the logged sync payload.
        /// </summary>
        private readonly string _appSecret;
        private readonly string _schoolIdFromApi;
        /// <summary>
        /// Set only in cmbYear_SelectionChanged and sent as academic_year, so it stays empty until
        /// a year item has been selected.
        /// </summary>
        private string _academicYearFromApi = ""; // resolved from drill-down


        /// <summary>
        /// Network loading waits for the Loaded event, so the window is shown before the year list
        /// request runs; LoadInitialData catches its own exceptions, so the async lambda does not
        /// throw.
        /// </summary>
        public ResultSyncWindow(int localExamId)
        {
            InitializeComponent();
            _localExamId = localExamId;

            // Server URL from appsettings
            var apiOptions = App.AppHost?.Services?.GetService(typeof(Microsoft.Extensions.Options.IOptions<ApiSettingsOptions>))
                as Microsoft.Extensions.Options.IOptions<ApiSettingsOptions>;
            // The null-conditional chain yields an empty string when the host, the service or the
            // setting is missing, and that selects the fallback below.
            string localServerUrl = apiOptions?.Value?.LocalServerUrl?.Trim() ?? "";
            _baseUrl = string.IsNullOrEmpty(localServerUrl) ? (Application.Current.Properties["BaseUrl"]?.ToString() ?? "") : localServerUrl.TrimEnd('/');

            _appSecret = Application.Current.Properties["MobileAppKey"]?.ToString() ?? "";
            // Captured once here; later changes to Session.SchoolId do not affect this window.
            _schoolIdFromApi = Session.SchoolId;

            // Shows MCQ and HALL with MCQ selected before any exam is chosen.
            InitMarkTypes();
            Loaded += async (s, e) => await LoadInitialData();
        }


        private void InitMarkTypes()
        {
            UpdateMarkTypesForExam(null);
        }

        /// <summary>
        /// Rebuilds the mark type list. The CT count comes from numberOfCt when present, otherwise
        /// from the exam name; a null exam gives no CT items.
        /// </summary>
        private void UpdateMarkTypesForExam(ApiDropdownItem? exam)
        {
            int ctCount = 0;

            if (exam != null)
            {
                // 1. Try explicit numberOfCt field
                if (exam.numberOfCt.HasValue)
                {
                    // An explicit value wins even when it is zero, and the name is then not
                    // parsed; zero or a negative count adds no CT items.
                    ctCount = exam.numberOfCt.Value;
                }
                // 2. Fallback: extract count from name
                else if (!string.IsNullOrEmpty(exam.name))
                {
                    // RightToLeft makes the last "<n> CT" in the name win, and IgnoreCase accepts
                    // "ct". Example: "Half Yearly - 3 CT" captures "3" and produces CT1 to CT3. \b
                    // requires CT to end a word, so "3 CTS" does not match.
                    var match = System.Text.RegularExpressions.Regex.Match(
                        exam.name,
                        @"(?:-\s*)?(\d+)\s*CT\b",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.RightToLeft);
                    
                    // TryParse fails on digit runs too large for an int, which leaves the count at
                    // 0.
                    if (match.Success && int.TryParse(match.Groups[1].Value, out int count))
                    {
                        ctCount = count;
                    }
                }
            }

            // Read before ItemsSource is replaced, because replacing the source drops the current
            // selection.
            var previousSelectedId = (cmbMarkType.SelectedItem as ApiDropdownItem)?.id;

            // Generate mark types list
            var markTypes = new List<ApiDropdownItem>
            {
                new ApiDropdownItem { id = "MCQ", name = "MCQ (Objective)" },
                new ApiDropdownItem { id = "HALL", name = "Hall Mark (Written)" }
            };

            // Add CT items 1 ... ctCount
            for (int i = 1; i <= ctCount; i++)
            {
                // These ids (CT1, CT2, …) are sent as markType when syncing.
                markTypes.Add(new ApiDropdownItem { id = $"CT{i}", name = $"Class Test {i} (CT {i})" });
            }

            cmbMarkType.ItemsSource = markTypes;

            // Preserve selection if possible, otherwise select MCQ
            var matchedItem = markTypes.FirstOrDefault(m => m.id == previousSelectedId);
            // Example: CT3 was selected and the new exam has 2 CTs, so no match is found and MCQ,
            // the first item, is selected. The list always contains MCQ, so the selection is never
            // null.
            cmbMarkType.SelectedItem = matchedItem ?? markTypes.FirstOrDefault();
        }

        /// <summary>
        /// Shows the loading overlay while the year list is fetched, reports any failure in a
        /// message box, and the finally block hides the overlay on both paths.
        /// </summary>
        private async Task LoadInitialData()
        {
            try
            {
                gridLoading.Visibility = Visibility.Visible;

                // 1. Load Years (Dynamic)
                await LoadYears();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Initial load failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                gridLoading.Visibility = Visibility.Collapsed;
            }
        }



        /// <summary>
        /// Requests YEAR_LIST for the session user. Selecting index 0 raises
        /// cmbYear_SelectionChanged, so the exams of the first year load without user action. If
        /// success is not 1, or the body deserializes to null, the combo is left unchanged and no
        /// message is shown.
        /// </summary>
        private async Task LoadYears()
        {
            var payload = new
            {
                schoolId = _schoolIdFromApi,
                appSecret = _appSecret,
                objectType = Session.ObjectType,
                objectId = Session.ObjectId,
                userNo = Session.UserNo,
                dropdownFor = "YEAR_LIST"
            };

            string responseJson = await ApiService.PostAsync(_baseUrl.TrimEnd('/') + "/api/v2/itemDropDownList", payload, true);
            var response = JsonConvert.DeserializeObject<DropdownApiResponse>(responseJson);

            if (response?.success == 1)
            {
                cmbYear.ItemsSource = response.itemList;
                if (response.itemList?.Count > 0)
                    cmbYear.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// This is an async void handler, so exceptions from LoadExams are caught here and shown
        /// instead of escaping to the dispatcher.
        /// </summary>
        private async void cmbYear_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbYear.SelectedItem is ApiDropdownItem selected)
            {
                // Stored before the exam request so that the upload uses the year actually chosen.
                _academicYearFromApi = selected.id;
                // Clearing the downstream sources drops their selections, so the check in
                // btnSync_Click blocks a sync until the chain is chosen again.
                cmbExam.ItemsSource = null;
                cmbClass.ItemsSource = null;
                cmbSubject.ItemsSource = null;
                UpdateMarkTypesForExam(null); // Clear CT list while loading
                try
                {
                    await LoadExams(selected.id);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Loading exams failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Requests EXAM_LIST limited to TERM_EXAM for the year. SelectedIndex -1 leaves no exam
        /// chosen, so classes load only after the user picks one.
        /// </summary>
        private async Task LoadExams(string yearId)
        {
            var payload = new
            {
                schoolId = _schoolIdFromApi,
                appSecret = _appSecret,
                objectType = Session.ObjectType,
                objectId = Session.ObjectId,
                userNo = Session.UserNo,
                dropdownFor = "EXAM_LIST",
                academicYearId = yearId,
                examType = "TERM_EXAM"
            };

            string responseJson = await ApiService.PostAsync(_baseUrl.TrimEnd('/') + "/api/v2/itemDropDownList", payload, true);
            var response = JsonConvert.DeserializeObject<DropdownApiResponse>(responseJson);

            if (response?.success == 1)
            {
                cmbExam.ItemsSource = response.itemList;
                cmbExam.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// A selected exam rebuilds the mark types from its CT count and then loads its classes.
        /// The else branch runs when the selection becomes null, for example when the exam source
        /// is cleared or replaced.
        /// </summary>
        private async void cmbExam_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbExam.SelectedItem is ApiDropdownItem selected)
            {
                cmbClass.ItemsSource = null;
                cmbSubject.ItemsSource = null;
                UpdateMarkTypesForExam(selected); // Update CTs based on selected exam
                try
                {
                    await LoadClasses(selected.id);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Loading classes failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                UpdateMarkTypesForExam(null); // Clear CT list if exam is deselected
            }
        }

        /// <summary>
        /// Requests EXAM_CLASS_LIST for the exam and leaves no class selected.
        /// </summary>
        private async Task LoadClasses(string examId)
        {
            var payload = new
            {
                schoolId = _schoolIdFromApi,
                appSecret = _appSecret,
                objectType = Session.ObjectType,
                objectId = Session.ObjectId,
                userNo = Session.UserNo,
                dropdownFor = "EXAM_CLASS_LIST",
                examId = examId
            };

            string responseJson = await ApiService.PostAsync(_baseUrl.TrimEnd('/') + "/api/v2/itemDropDownList", payload, true);
            var response = JsonConvert.DeserializeObject<DropdownApiResponse>(responseJson);

            if (response?.success == 1)
            {
                cmbClass.ItemsSource = response.itemList;
                cmbClass.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Subjects load only while an exam is still selected. A class selection that becomes null
        /// does nothing here, so the subject list is left as it was.
        /// </summary>
        private async void cmbClass_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbClass.SelectedItem is ApiDropdownItem selectedClass)
            {
                var selectedExam = cmbExam.SelectedItem as ApiDropdownItem;
                if (selectedExam != null)
                {
                    cmbSubject.ItemsSource = null;
                    try
                    {
                        await LoadSubjects(selectedExam.id, selectedClass.id);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Loading subjects failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Requests EXAM_SECTION_LIST for the exam and class. The subject combo is bound to
        /// subjectList, not itemList.
        /// </summary>
        private async Task LoadSubjects(string examId, string classId)
        {
            var payload = new
            {
                schoolId = _schoolIdFromApi,
                appSecret = _appSecret,
                objectType = Session.ObjectType,
                objectId = Session.ObjectId,
                userNo = Session.UserNo,
                dropdownFor = "EXAM_SECTION_LIST",
                examId = examId,
                classNameId = classId
            };

            string responseJson = await ApiService.PostAsync(_baseUrl.TrimEnd('/') + "/api/v2/itemDropDownList", payload, true);
            var response = JsonConvert.DeserializeObject<DropdownApiResponse>(responseJson);

            if (response?.success == 1)
            {
                cmbSubject.ItemsSource = response.subjectList;
                cmbSubject.SelectedIndex = -1;
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Validates the four selections, reads the local rows, builds the request and posts it
        /// with its own HttpClient rather than ApiService. It then inspects the response body
        /// before marking the exam Submitted.
        /// </summary>
        private async void btnSync_Click(object sender, RoutedEventArgs e)
        {
            if (cmbYear.SelectedItem == null || cmbExam.SelectedItem == null ||
                cmbClass.SelectedItem == null || cmbSubject.SelectedItem == null)
            {
                MessageBox.Show("Please select Academic Year, Exam, Class, and Subject.",
                    "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                gridLoading.Visibility = Visibility.Visible;

                var selectedExam = cmbExam.SelectedItem as ApiDropdownItem;
                var selectedClass = cmbClass.SelectedItem as ApiDropdownItem;
                var selectedSubject = cmbSubject.SelectedItem as ApiDropdownItem;
                // A missing mark type falls back to "MCQ".
                var selectedMarkType = (cmbMarkType.SelectedItem as ApiDropdownItem)?.id ?? "MCQ";

                // Checks again in case an item is not an ApiDropdownItem, since the null check
                // above does not cover a failed cast.
                if (selectedExam is null || selectedClass is null || selectedSubject is null)
                {
                    MessageBox.Show("Selection data is incomplete. Please select all required fields again.", "Incomplete Data", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Exceptions from GetLocalResults reach the outer catch, which logs them and shows
                // them to the user.
                var entries = GetLocalResults(_localExamId);
                if (entries.Count == 0)
                {
                    MessageBox.Show("No results found in local database for this exam.", "No Data", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var request = new ResultSyncRequest
                {
                    appSecret = _appSecret,
                    schoolId = _schoolIdFromApi,
                    academic_year = _academicYearFromApi,
                    exam_id = selectedExam.id,
                    class_name_id = selectedClass.id,
                    subject_Id = selectedSubject.id,
                    markType = selectedMarkType,
                    objectType = Session.ObjectType,
                    objectId = Session.ObjectId,
                    userNo = Session.UserNo,
                    entries = entries
                };

                string url = _baseUrl.TrimEnd('/') + "/api/v2/postOmrEntry";
                var json = JsonConvert.SerializeObject(request);

                // Log request details and payload to file for debugging
                Log.Information("[ResultSync] Submitting Term Exam sync. LocalExamId={LocalExamId}, Entries={Count}, Url={Url}, Exam={Exam} ({ExamId}), Class={Class} ({ClassId}), Subject={Subject} ({SubjectId}), MarkType={MarkType}",
                    _localExamId, entries.Count, url, selectedExam.name, selectedExam.id, selectedClass.name, selectedClass.id, selectedSubject.name, selectedSubject.id, selectedMarkType);
                // Masks every occurrence of the secret in the serialized JSON. The empty case is
                // skipped because string.Replace throws ArgumentException when oldValue is empty.
                Log.Information("[ResultSync] Payload: {Json}", string.IsNullOrEmpty(_appSecret) ? json : json.Replace(_appSecret, "***"));

                using var client = new HttpClient();
                var httpContent = new StringContent(json, Encoding.UTF8, "application/json");
                var httpResponse = await client.PostAsync(url, httpContent);
                var httpResponseString = await httpResponse.Content.ReadAsStringAsync();

                // Log server response
                Log.Information("[ResultSync] Server Response Status={StatusCode}, Body={Body}", (int)httpResponse.StatusCode, httpResponseString);

                // A 2xx status alone is not treated as success; the body can still reject the
                // upload.
                if (httpResponse.IsSuccessStatusCode)
                {
                    // Starts as true, so a body that cannot be parsed or lacks both fields counts
                    // as synced.
                    bool isSynced = true;
                    string serverMsg = "";

                    try
                    {
                        dynamic bodyObj = JsonConvert.DeserializeObject(httpResponseString);
                        if (bodyObj != null)
                        {
                            // Examples: {"success":0} is rejected, {"status":500} is rejected,
                            // {"success":1,"status":200} is synced, and {} is synced.
                            int? successValue = bodyObj.success != null ? (int?)bodyObj.success : null;
                            int? statusValue = bodyObj.status != null ? (int?)bodyObj.status : null;
                            serverMsg = bodyObj.message?.ToString() ?? "";
                            if (successValue == 0 || (statusValue.HasValue && statusValue.Value != 200))
                            {
                                isSynced = false;
                            }
                        }
                    }
                    catch (Exception parsex)
                    {
                        // A parse failure is only logged, and isSynced stays true.
                        Log.Warning(parsex, "[ResultSync] Could not parse server response JSON: {Raw}", httpResponseString);
                    }

                    if (isSynced)
                    {
                        // The local status changes only after an accepted response, stamped with
                        // local time.
                        TORLANIX.Data.Repositories.ExamRepository.UpdateExamStatus(_localExamId, "Submitted", DateTime.Now);
                        MessageBox.Show(
                            string.IsNullOrWhiteSpace(serverMsg) 
                                ? "Term Result synchronization successful!" 
                                : "Term Result synchronization completed.\n\nServer Response:\n" + serverMsg,
                            "Synchronization Success", MessageBoxButton.OK, MessageBoxImage.Information);
                        this.Close();
                    }
                    else
                    {
                        MessageBox.Show(
                            string.IsNullOrWhiteSpace(serverMsg) 
                                ? "Server rejected synchronization.\n\nServer Response:\n" + httpResponseString 
                                : "Server rejected synchronization:\n\n" + serverMsg,
                            "Synchronization Rejected", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                else
                {
                    // A non-2xx response shows the status code and raw body, and the local exam
                    // status is left unchanged.
                    MessageBox.Show($"Sync failed (HTTP {(int)httpResponse.StatusCode}):\n\n{httpResponseString}",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Also covers network, serialization and database errors raised anywhere in the
                // try block.
                Log.Error(ex, "[ResultSync] Sync Error for LocalExamId {LocalExamId}", _localExamId);
                MessageBox.Show("Sync Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every path, including the early returns inside the try block, so the
                // overlay never stays visible.
                gridLoading.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Turns each StudentResult row of the exam into an entry: reg_no prefers StudentId and
        /// falls back to RollNo, and null marks become 0.
        /// </summary>
        private List<ResultSyncEntry> GetLocalResults(int localExamId)
        {
            var entries = new List<ResultSyncEntry>();
            try
            {
                string sql = "SELECT StudentId, RollNo, ObtainedMark, TotalBubbleFillup FROM StudentResult WHERE ExamId = @ExamId";
                var dataTable = DatabaseHelper.ExecuteQuery(sql, new List<SqliteParameter>
                {
                    new SqliteParameter("@ExamId", localExamId)
                });

                foreach (System.Data.DataRow row in dataTable.Rows)
                {
                    // DBNull.ToString() returns an empty string, so a null StudentId falls through
                    // to RollNo. Example: StudentId NULL and RollNo "17" give reg_no "17". If both
                    // are empty, the entry is still added with an empty reg_no.
                    string regNo = row["StudentId"]?.ToString()?.Trim() ?? "";
                    if (string.IsNullOrEmpty(regNo))
                    {
                        regNo = row["RollNo"]?.ToString()?.Trim() ?? "";
                    }

                    entries.Add(new ResultSyncEntry
                    {
                        reg_no = regNo,
                        score = row["ObtainedMark"] == DBNull.Value ? 0 : Convert.ToDouble(row["ObtainedMark"]),
                        total_q = row["TotalBubbleFillup"] == DBNull.Value ? 0 : Convert.ToDouble(row["TotalBubbleFillup"])
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "GetLocalResults error for LocalExamId {LocalExamId}", localExamId);
                Console.WriteLine("GetLocalResults error: " + ex.Message);
                // Rethrowing means btnSync_Click reports the failure instead of sending a partial
                // list.
                throw;
            }

            return entries;
        }
    }
}
