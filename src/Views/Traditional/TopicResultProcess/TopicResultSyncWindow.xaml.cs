/*
 * A WPF dialog that uploads the results of one locally stored exam to a remote server under an
 * exam, class and topic the user picks from server-supplied lists. The four combo boxes cascade:
 * choosing a year loads exams, choosing an exam loads classes, and choosing a class loads topics,
 * and each step clears the lists below it. Every request carries the base URL, app secret and
 * school id fixed in the constructor, plus the session's object type, object id and user number.
 * On sync, the rows of the local StudentResult table are posted as JSON, and both the HTTP status
 * and the body's flags are checked before the local exam is marked Submitted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TORLANIX.Config;
using TORLANIX.Data.Repositories;
using TORLANIX.Models;
using TORLANIX.Utils;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Serilog;

namespace TORLANIX.Views.Traditional.TopicResultProcess
{
    public partial class TopicResultSyncWindow : Window
    {
        /// <summary>
        /// Id of the exam in the local database. It picks the StudentResult rows to upload and the
        /// exam whose status is updated; it is separate from the server-side exam id chosen in
        /// cmbExam.
        /// </summary>
        private readonly int _localExamId;
        private readonly string _baseUrl;
        private readonly string _appSecret;
        private readonly string _schoolIdFromApi;
        /// <summary>
        /// Set only by the year selection handler and sent as academic_year on sync. It stays empty
        /// until a year is selected.
        /// </summary>
        private string _academicYearFromApi = "";

        public TopicResultSyncWindow(int localExamId)
        {
            InitializeComponent();
            _localExamId = localExamId;

            // Resolve the base URL: ApiSettingsOptions (LocalServerUrl) → Application.Properties (raw value).
            var opts = App.AppHost?.Services?.GetService(typeof(IOptions<ApiSettingsOptions>))
                       as IOptions<ApiSettingsOptions>;
            var resolved = opts?.Value?.LocalServerUrl?.Trim();
            // The configured URL is trimmed of whitespace and trailing slashes, but the fallback
            // property is used exactly as stored. That is why every URL below is built with
            // TrimEnd('/') again.
            _baseUrl = string.IsNullOrEmpty(resolved)
                ? (Application.Current.Properties["BaseUrl"]?.ToString() ?? "")
                : resolved.TrimEnd('/');

            // Falls back to an empty string when the property is missing; the payload logging in
            // btnSync_Click relies on testing for that empty case.
            _appSecret = Application.Current.Properties["MobileAppKey"]?.ToString() ?? "";
            _schoolIdFromApi = Session.SchoolId; // Strict session schoolId only
            
            // Loading waits for Loaded so the named controls exist. The async lambda has no caller
            // to observe exceptions, which is why LoadInitialData catches its own.
            Loaded += async (_, _) => await LoadInitialData();
        }

        private async Task LoadInitialData()
        {
            try
            {
                // The overlay covers only the year request. Selecting the first year starts the
                // exam request through an async void handler, so the overlay can be hidden while
                // that request is still running.
                gridLoading.Visibility = Visibility.Visible;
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

        private async Task LoadYears()
        {
            var payload = new { schoolId = _schoolIdFromApi, appSecret = _appSecret, 
                                 objectType = Session.ObjectType, objectId = Session.ObjectId, userNo = Session.UserNo, purpose = "YEAR_LIST" };
            
            // If success is not 1, the combo box is left as it was and no message is shown.
            var response = await ApiService.PostAsync(_baseUrl.TrimEnd('/') + "/api/v2/itemDropDownList", payload, true);

            var result = JsonConvert.DeserializeObject<DropdownApiResponse>(response);
            if (result?.success == 1)
            {
                cmbYear.ItemsSource = result.itemList;
                // Setting index 0 raises cmbYear_SelectionChanged, so the exams of the first year
                // load without any user action.
                if (result.itemList?.Count > 0) cmbYear.SelectedIndex = 0;
            }
        }

        private async void cmbYear_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbYear.SelectedItem is ApiDropdownItem selectedYear)
            {
                // The year is stored before the exam request, so it is kept even if that request
                // fails.
                _academicYearFromApi = selectedYear.id;
                // Clearing the lists below the year means an exam, class or topic from the
                // previous year can never be submitted; btnSync_Click rejects the resulting null
                // selections.
                cmbExam.ItemsSource = null;
                cmbClass.ItemsSource = null;
                cmbTopic.ItemsSource = null;
                try
                {
                    // An async void handler has no caller to observe its exceptions, so failures
                    // are caught and shown here.
                    await LoadExams(selectedYear.id);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Loading exams failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private async Task LoadExams(string yearId)
        {
            var payload = new { schoolId = _schoolIdFromApi, appSecret = _appSecret, 
                                 objectType = Session.ObjectType, objectId = Session.ObjectId, userNo = Session.UserNo, 
                                 purpose = "EXAM_LIST", academicYearId = yearId, listFor = "TOPIC_EXAM" };

            var response = await ApiService.PostAsync(_baseUrl.TrimEnd('/') + "/api/v2/itemDropDownList", payload, true);

            var result = JsonConvert.DeserializeObject<DropdownApiResponse>(response);
            if (result?.success == 1)
            {
                cmbExam.ItemsSource = result.itemList;
                // No exam is preselected, so classes load only after the user explicitly picks an
                // exam.
                cmbExam.SelectedIndex = -1;
            }
        }

        private async void cmbExam_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing ItemsSource in the year handler raises this event with no selected item;
            // the type pattern filters that case out.
            if (cmbExam.SelectedItem is ApiDropdownItem selectedExam)
            {
                cmbClass.ItemsSource = null;
                cmbTopic.ItemsSource = null;
                try
                {
                    await LoadClasses(selectedExam.id);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Loading classes failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private async Task LoadClasses(string examId)
        {
            var payload = new { schoolId = _schoolIdFromApi, appSecret = _appSecret, 
                                 objectType = Session.ObjectType, objectId = Session.ObjectId, userNo = Session.UserNo, 
                                 purpose = "EXAM_CLASS_LIST", examId = examId };

            var response = await ApiService.PostAsync(_baseUrl.TrimEnd('/') + "/api/v2/itemDropDownList", payload, true);

            var result = JsonConvert.DeserializeObject<DropdownApiResponse>(response);
            if (result?.success == 1)
            {
                cmbClass.ItemsSource = result.itemList;
                cmbClass.SelectedIndex = -1;
            }
        }

        private async void cmbClass_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The class request needs the exam id too, so both selections must be present.
            if (cmbClass.SelectedItem is ApiDropdownItem selectedClass && 
                cmbExam.SelectedItem is ApiDropdownItem selectedExam)
            {
                cmbTopic.ItemsSource = null;
                try
                {
                    await LoadTopics(selectedExam.id, selectedClass.id);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Loading topics failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private async Task LoadTopics(string examId, string classId)
        {
            var payload = new { schoolId = _schoolIdFromApi, appSecret = _appSecret, 
                                 objectType = Session.ObjectType, objectId = Session.ObjectId, userNo = Session.UserNo, 
                                 purpose = "EXAM_TOPICNO_LIST", examId = examId, classId = classId };

            var response = await ApiService.PostAsync(_baseUrl.TrimEnd('/') + "/api/v2/itemDropDownList", payload, true);

            // Topics use a separate response type: their items are TopicDropdownItem, whose
            // subjectId and topicNo go into the sync request.
            var result = JsonConvert.DeserializeObject<TopicDropdownApiResponse>(response);
            if (result?.success == 1)
            {
                cmbTopic.ItemsSource = result.topicNoList;
                cmbTopic.SelectedIndex = -1;
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e) => Close();

        private async void btnSync_Click(object sender, RoutedEventArgs e)
        {
            // This check runs before the try block, so a missing selection never shows the
            // overlay.
            if (cmbYear.SelectedItem == null || cmbExam.SelectedItem == null || cmbClass.SelectedItem == null || cmbTopic.SelectedItem == null)
            {
                MessageBox.Show("Please select Academic Year, Exam, Class, and Topic.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                gridLoading.Visibility = Visibility.Visible;
                // The 'as' casts return null for items of an unexpected type. That case is caught
                // by the second check, and the return still runs the finally block that hides the
                // overlay.
                var selectedTopic = cmbTopic.SelectedItem as TopicDropdownItem;
                var selectedExam = cmbExam.SelectedItem as ApiDropdownItem;
                var selectedClass = cmbClass.SelectedItem as ApiDropdownItem;

                if (selectedTopic == null || selectedExam == null || selectedClass == null)
                {
                    MessageBox.Show("Selection data is incomplete. Please select all required fields again.", "Incomplete Data", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Fetch local results
                var localEntries = GetLocalResults(_localExamId);
                // An exam with no local rows stops here, before any network call is made.
                if (localEntries.Count == 0)
                {
                    MessageBox.Show("No results found in local database for this exam.", "No Data", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                
                // academic_year comes from the stored field rather than cmbYear.SelectedItem; both
                // are set in the same handler, so they match.
                var request = new ResultSyncRequest
                {
                    appSecret = _appSecret,
                    schoolId = _schoolIdFromApi,
                    academic_year = _academicYearFromApi,
                    exam_id = selectedExam.id,
                    class_name_id = selectedClass.id,
                    subject_Id = selectedTopic.subjectId,
                    topicNo = selectedTopic.topicNo,
                    objectType = Session.ObjectType,
                    objectId   = Session.ObjectId,
                    userNo     = Session.UserNo,
                    entries    = localEntries
                };

                var url = _baseUrl.TrimEnd('/') + "/api/v2/postTopicOmrEntry";
                var json = JsonConvert.SerializeObject(request);
                
                Log.Information("[TopicResultSync] Submitting Topic Exam sync. LocalExamId={LocalExamId}, Entries={Count}, Url={Url}, Exam={Exam} ({ExamId}), Class={Class} ({ClassId}), Topic={Topic} ({TopicId})",
                    _localExamId, localEntries.Count, url, selectedExam.name, selectedExam.id, selectedClass.name, selectedClass.id, selectedTopic.name, selectedTopic.id);
                // string.Replace throws on an empty search value, so the secret is masked only
                // when one is set.
                Log.Information("[TopicResultSync] Payload: {Json}", string.IsNullOrEmpty(_appSecret) ? json : json.Replace(_appSecret, "***"));
                
                // The sync posts through its own short-lived HttpClient instead of ApiService, so
                // its status code and raw body can be read directly here.
                using var client = new System.Net.Http.HttpClient();
                var content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json");
                
                var httpResponse = await client.PostAsync(url, content);
                var responseBody = await httpResponse.Content.ReadAsStringAsync();
                
                Log.Information("[TopicResultSync] Server Response Status={StatusCode}, Body={Body}", (int)httpResponse.StatusCode, responseBody);

                if (httpResponse.IsSuccessStatusCode)
                {
                    bool successFlag = true;
                    string serverMessage = "";
                    try
                    {
                        // A 2xx status alone is not taken as success. For example,
                        // {"success":1,"status":500} is treated as rejected, while a body with
                        // neither field is accepted.
                        var parsedResponse = JsonConvert.DeserializeObject<dynamic>(responseBody);
                        // Server check
                        if (parsedResponse != null)
                        {
                            // Casting a non-numeric field throws into the catch below, which
                            // leaves successFlag true; a body that is not JSON is handled the same
                            // way.
                            int? successCode = parsedResponse.success != null ? (int?)parsedResponse.success : null;
                            int? statusCode = parsedResponse.status != null ? (int?)parsedResponse.status : null;
                            serverMessage = parsedResponse.message?.ToString() ?? "";
                            if (successCode == 0 || (statusCode.HasValue && statusCode != 200))
                            {
                                successFlag = false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "[TopicResultSync] Could not parse server response JSON: {Raw}", responseBody);
                    }

                    // The local exam is marked Submitted only after the server accepts the upload,
                    // stamped with local time.
                    if (successFlag)
                    {
                        // ── Update Exam Status in Local SQLite DB on Successful Sync ──
                        ExamRepository.UpdateExamStatus(_localExamId, "Submitted", DateTime.Now);

                        string displayMsg = string.IsNullOrWhiteSpace(serverMessage) 
                            ? "Topic synchronization successful!" 
                            : $"Topic synchronization completed.\n\nServer Response:\n{serverMessage}";

                        MessageBox.Show(displayMsg, "Synchronization Success", MessageBoxButton.OK, MessageBoxImage.Information);
                        // The window closes only on success. A rejection or error leaves it open
                        // with the selections intact, so the user can retry.
                        Close();
                    }
                    else
                    {
                        string errorMsg = string.IsNullOrWhiteSpace(serverMessage)
                            ? $"Server rejected synchronization.\n\nServer Response:\n{responseBody}"
                            : $"Server rejected synchronization:\n\n{serverMessage}";

                        MessageBox.Show(errorMsg, "Synchronization Rejected", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                else
                {
                    // For non-2xx responses the raw body is shown to the user, since it is not
                    // parsed.
                    MessageBox.Show($"Sync failed (HTTP {(int)httpResponse.StatusCode}):\n\n{responseBody}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Errors rethrown by GetLocalResults also end up here, along with network and
                // serialization failures.
                Log.Error(ex, "[TopicResultSync] Sync Error for LocalExamId {LocalExamId}", _localExamId);
                MessageBox.Show("Sync Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                gridLoading.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Builds one entry per StudentResult row of the given local exam, in the shape the sync
        /// request sends.
        /// </summary>
        private List<ResultSyncEntry> GetLocalResults(int localExamId)
        {
            var entries = new List<ResultSyncEntry>();
            try
            {
                // Return StudentId as reg_no, falling back to RollNo.
                var dt = DatabaseHelper.ExecuteQuery(
                    "SELECT StudentId, RollNo, ObtainedMark, TotalBubbleFillup FROM StudentResult WHERE ExamId = @ExamId",
                    new List<Microsoft.Data.Sqlite.SqliteParameter> {
                        new("@ExamId", localExamId),
                    });
                foreach (System.Data.DataRow row in dt.Rows)
                {
                    // reg_no prefers StudentId and falls back to RollNo. For example, a StudentId
                    // of "  " trims to empty, so RollNo is used. A row where both are empty is
                    // still added, with an empty reg_no.
                    var regNo = row["StudentId"]?.ToString()?.Trim() ?? "";
                    if (string.IsNullOrEmpty(regNo))
                        regNo = row["RollNo"]?.ToString()?.Trim() ?? "";

                    // A NULL ObtainedMark or TotalBubbleFillup is sent as 0.
                    entries.Add(new ResultSyncEntry
                    {
                        reg_no  = regNo,
                        score   = row["ObtainedMark"]      == DBNull.Value ? 0 : Convert.ToDouble(row["ObtainedMark"]),
                        total_q = row["TotalBubbleFillup"] == DBNull.Value ? 0 : Convert.ToDouble(row["TotalBubbleFillup"]),
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "GetLocalResults error for LocalExamId {LocalExamId}", localExamId);
                Console.WriteLine("GetLocalResults error: " + ex.Message);
                // Rethrowing means a database failure reaches btnSync_Click as an error, rather
                // than an empty list that would be reported as "No results found".
                throw;
            }
            return entries;
        }
    }
}
