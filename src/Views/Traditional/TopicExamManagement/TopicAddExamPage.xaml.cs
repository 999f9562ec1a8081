/*
 * Manages topic exams for one school: it lists them in a searchable grid and lets the user add,
 * edit or delete one through a form card that can be shown or collapsed. Lookups, listing,
 * duplicate checks and creation all pass the school id and the "Topic" exam type. Once the control
 * is loaded, LoadDropdowns fills the suggestion lists from existing exams and then reloads the
 * grid. Save, delete and refresh run that same chain again. The editingExamId field tells save
 * whether to update or create, and it is cleared whenever the form closes through save, cancel or
 * deleting the edited exam.
 */
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TORLANIX.Data.Repositories;
using TORLANIX.Utils;
using TORLANIX.Views.Traditional;

namespace TORLANIX.Views.Traditional.TopicExamManagement
{
    public partial class TopicAddExamPage : UserControl
    {
        private readonly int schoolId;
        private readonly string? apiTemplateName;
        /// <summary>
        /// Rows from the last successful LoadExams call. The grid binds to this table's
        /// DefaultView, so the search filter is set on that view. It is null until the first load
        /// succeeds.
        /// </summary>
        private DataTable? examsTable;
        /// <summary>
        /// Id of the exam shown in the form for editing, or null while adding. Save uses it to
        /// choose between update and create, and passes it to the duplicate check.
        /// </summary>
        private int? editingExamId = null;

        /// <summary>
        /// SelectNegativeMark maps a stored value to a combo index by its position in this array,
        /// so the order must match the negative-mark combo's items.
        /// </summary>
        private static readonly double[] NegativeMarkValues = { 0, 0.25, 0.5, 0.75, 1 };

        public TopicAddExamPage(int schoolId, string templateName = null)
        {
            InitializeComponent();
            this.schoolId = schoolId;
            this.apiTemplateName = templateName;
            cmbNegativeMark.SelectedIndex = 0;

            // Dropdowns and grid are filled on Loaded rather than in the constructor. Loaded can
            // fire again when the control is re-added to the visual tree, and each time it reloads
            // them.
            Loaded += (_, _) =>
            {
                LoadDropdowns();
            };
        }

        // ─── Dropdowns ───────────────────────────────────────────
        private void LoadDropdowns()
        {
            try
            {
                var academicYears = ExamRepository.GetDistinctValues("AcademicYear", schoolId, examType: "Topic");
                cmbAcademicYear.ItemsSource = academicYears;

                // One repository call returns the distinct values of a named column for this
                // school's topic exams. These become editable suggestions, while the academic year
                // takes its list as a plain ItemsSource.
                FillCombo(cmbExamName, ExamRepository.GetDistinctValues("ExamName", schoolId, examType: "Topic"), "Select Or Type Exam");
                FillCombo(cmbClass, ExamRepository.GetDistinctValues("ClassName", schoolId, examType: "Topic"), "Select Or Type Class");
                FillCombo(cmbSubject, ExamRepository.GetDistinctValues("SubjectName", schoolId, examType: "Topic"), "Select Or Type Subject");

                // The grid reload happens here, so a caller that needs fresh lists and rows only
                // calls LoadDropdowns.
                LoadExams();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading dropdowns: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Replaces the combo's items with the given values and shows the placeholder as its text.
        /// The academic-year combo gets no placeholder and has its first item selected instead. An
        /// empty list leaves only the placeholder text.
        /// </summary>
        private static void FillCombo(ComboBox cmb, List<string> values, string placeholder = "Select Or Type Item")
        {
            cmb.Items.Clear();
            if (cmb.Name != "cmbAcademicYear")
            {
                cmb.Text = placeholder;
            }

            foreach (var item in values)
                cmb.Items.Add(item);

            if (cmb.Items.Count > 0 && cmb.Name == "cmbAcademicYear")
                cmb.SelectedIndex = 0;
        }

        private void LoadExams()
        {
            try
            {
                examsTable = ExamRepository.GetExamsByType(schoolId, "Topic");
                dgExams.ItemsSource = examsTable.DefaultView;
                ApplySearchFilter();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading exams: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ApplySearchFilter()
        {
            if (examsTable == null) return;

            // A blank search clears the filter, so every loaded row shows.
            string term = txtSearch.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(term))
            {
                examsTable.DefaultView.RowFilter = "";
                return;
            }

            // Escapes the term for a DataView LIKE pattern. Single quotes are doubled, and [, ], *
            // and % are wrapped in brackets so they match literally; for example, 50% becomes
            // 50[%].
            string escaped = string.Concat(term.Select(ch => ch switch
            {
                '\'' => "''",
                '[' or ']' or '*' or '%' => "[" + ch + "]",
                _ => ch.ToString()
            }));
            // Builds one condition per column and converts each value to a string, so numeric
            // columns can match too. A row passes if any column contains the term, e.g. "Math"
            // matches a SubjectName of "Mathematics".
            var conditions = examsTable.Columns.Cast<DataColumn>()
                .Select(c => $"Convert([{c.ColumnName}], 'System.String') LIKE '%{escaped}%'");
            examsTable.DefaultView.RowFilter = string.Join(" OR ", conditions);
        }

        // ─── Form Visibility ─────────────────────────────────────
        private void ShowForm(bool visible)
        {
            formCard.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // While the form is visible its grid row takes the remaining star space; when hidden
            // the row has zero height and frees that space.
            formRow.Height = visible ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        }

        /// <summary>
        /// Resets the fields to the prompt and "e.g.," hint strings that IsPlaceholder and the
        /// save-time stripping recognise, so an untouched field fails validation. The special marks
        /// are reset to "0".
        /// </summary>
        private void ClearForm()
        {
            cmbAcademicYear.SelectedIndex = 0;
            cmbExamName.Text = "Select Or Type Exam";
            cmbClass.Text = "Select Or Type Class";
            cmbSubject.Text = "Select Or Type Subject";
            cmbTotalQuestions.Text = "e.g., 100";
            cmbTotalSetCode.SelectedIndex = 0;
            cmbDefaultCorrectMarks.Text = "e.g., 1";
            cmbNegativeMark.SelectedIndex = 0;
            cmbSpecialCorrectMarks.Text = "0";
            cmbSpecialIncorrectMarks.Text = "0";
        }

        /// <summary>
        /// True for blank text, the fixed prompt strings, or any "e.g.," hint. A typed value that
        /// equals a prompt is treated as empty too.
        /// </summary>
        private static bool IsPlaceholder(string text) =>
            string.IsNullOrWhiteSpace(text) ||
            text == "Select Academic Year" ||
            text == "Select Or Type Exam" ||
            text == "Select Or Type Class" ||
            text == "Select Or Type Subject" ||
            text.StartsWith("e.g.,");

        // ─── Negative Mark ───────────────────────────────────────
        private static double ParseNegativeMark(object? selected)
        {
            // Reads the content text of a ComboBoxItem, or else the selected object's string, and
            // parses it with the invariant culture so "0.25" reads the same in any locale. NaN
            // means nothing was selected or the text did not parse.
            string? s = null;
            if (selected is ComboBoxItem item)
            {
                s = item.Content?.ToString();
            }
            else
            {
                s = selected?.ToString();
            }

            s = s?.Trim() ?? "";
            if (string.IsNullOrEmpty(s))
            {
                return double.NaN;
            }

            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            {
                return double.NaN;
            }

            return d;
        }

        /// <summary>
        /// Selects the entry within 0.0001 of the value, which absorbs rounding in stored doubles.
        /// A value not in the list, e.g. 0.3, falls back to index 0, which is 0.
        /// </summary>
        private void SelectNegativeMark(double value)
        {
            for (int i = 0; i < NegativeMarkValues.Length; i++)
            {
                if (Math.Abs(NegativeMarkValues[i] - value) < 0.0001)
                {
                    cmbNegativeMark.SelectedIndex = i;
                    return;
                }
            }
            cmbNegativeMark.SelectedIndex = 0;
        }

        // ─── Event Handlers ──────────────────────────────────────
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the id makes the next save create a new exam.
            editingExamId = null;
            lblFormTitle.Text = "Add Exam (Traditional)";
            ClearForm();
            ShowForm(true);
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            if (dgExams.SelectedItem is not DataRowView selected)
            {
                Alert.Warning("Please select an exam to edit.", "Warning");
                return;
            }

            // Setting the id puts save into update mode. The form fields are then copied from the
            // selected row's columns.
            editingExamId = Convert.ToInt32(selected["Id"]);
            lblFormTitle.Text = "Edit Exam (Traditional)";

            cmbAcademicYear.Text = selected["AcademicYear"]?.ToString() ?? "";
            cmbExamName.Text = selected["ExamName"]?.ToString() ?? "";
            cmbClass.Text = selected["ClassName"]?.ToString() ?? "";
            cmbSubject.Text = selected["SubjectName"]?.ToString() ?? "";
            cmbTotalQuestions.Text = selected["TotalQuestions"]?.ToString() ?? "0";

            // The stored set count starts at 1 while combo indexes start at 0, and the result is
            // clamped to 0–3. A stored 2 selects index 1, a 7 selects index 3, and unparsable text
            // selects index 0.
            int setIndex = 0;
            if (int.TryParse(selected["TotalSetCode"]?.ToString(), out int set))
            {
                setIndex = set - 1;
            }
            cmbTotalSetCode.SelectedIndex = Math.Max(0, Math.Min(3, setIndex));

            cmbDefaultCorrectMarks.Text = selected["DefaultCorrectMarks"]?.ToString() ?? "1";

            // A null negative mark, or one that does not parse, selects the first entry.
            if (selected["NegativeMark"] != DBNull.Value)
            {
                if (double.TryParse(Convert.ToString(selected["NegativeMark"], CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out double nm))
                {
                    SelectNegativeMark(nm);
                }
                else
                {
                    cmbNegativeMark.SelectedIndex = 0;
                }
            }
            else
            {
                cmbNegativeMark.SelectedIndex = 0;
            }

            cmbSpecialCorrectMarks.Text = selected["SpecialCorrectMarks"]?.ToString() ?? "0";
            cmbSpecialIncorrectMarks.Text = selected["SpecialIncorrectMarks"]?.ToString() ?? "0";

            ShowForm(true);
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (dgExams.SelectedItem is not DataRowView selected)
            {
                MessageBox.Show("Please select an exam to delete.", "Selection Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int id = Convert.ToInt32(selected["Id"]);
            var result = MessageBox.Show(
                "Are you sure you want to delete this exam?\nThis will also delete all associated answer sheets and results.",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;

            try
            {
                ExamRepository.DeleteExam(Convert.ToInt32(selected["Id"]), schoolId);

                // If the deleted exam is open in the form, the form is closed so a later save
                // cannot target a removed row.
                if (editingExamId == id)
                {
                    editingExamId = null;
                    ShowForm(false);
                }

                LoadExams();
                LoadDropdowns();
                MessageBox.Show("Exam deleted successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error deleting exam: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadDropdowns();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Read form fields
                string academicYear = cmbAcademicYear.Text.Trim();
                // A selected ComboBoxItem whose content is the "Select Academic Year" prompt
                // counts as no year.
                if ((cmbAcademicYear.SelectedItem as ComboBoxItem)?.Content.ToString() == "Select Academic Year")
                    academicYear = "";

                string examName = cmbExamName.Text.Trim();
                string className = cmbClass.Text.Trim();
                string subject = cmbSubject.Text.Trim();
                // Hint prefixes are stripped before parsing. The unstripped text is still checked
                // with IsPlaceholder below, so an untouched hint like "e.g., 100" is rejected
                // rather than read as 100.
                string totalQuestions = cmbTotalQuestions.Text.Replace("e.g.,", "").Trim();
                // The set count falls back to "1" when no ComboBoxItem is selected.
                string totalSetCode = (cmbTotalSetCode.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "1";
                string defaultMarks = cmbDefaultCorrectMarks.Text.Replace("e.g.,", "").Trim();

                // Validation
                if (string.IsNullOrEmpty(academicYear) || IsPlaceholder(academicYear) ||
                    IsPlaceholder(examName) || IsPlaceholder(className) || IsPlaceholder(subject))
                {
                    Alert.Warning("Basic fields are required.", "Warning");
                    return;
                }

                // Total questions must parse as a positive integer, so "0", "-5" and "ten" are all
                // rejected.
                if (IsPlaceholder(cmbTotalQuestions.Text.Trim()) || !int.TryParse(totalQuestions, out int totalQ) || totalQ <= 0)
                {
                    Alert.Warning("Please enter a valid number of total questions.", "Warning");
                    return;
                }

                int set = int.Parse(totalSetCode);
                // Default marks are parsed with the current culture, unlike the negative mark.
                if (IsPlaceholder(cmbDefaultCorrectMarks.Text.Trim()) || !double.TryParse(defaultMarks, out double correct))
                {
                    Alert.Warning("Please enter a valid default correct mark.", "Warning");
                    return;
                }

                // A missing or unparsable negative mark is saved as 0.
                double negativeMark = ParseNegativeMark(cmbNegativeMark.SelectedItem);
                if (double.IsNaN(negativeMark))
                {
                    negativeMark = 0;
                }

                string specCorrect = cmbSpecialCorrectMarks.Text.Replace("e.g.,", "").Trim();
                string specIncorrect = cmbSpecialIncorrectMarks.Text.Replace("e.g.,", "").Trim();

                // Special marks that are empty or do not parse are saved as 0, because TryParse
                // writes 0 on failure.
                double sCorr = 0, sIncorr = 0;
                double.TryParse(specCorrect, out sCorr);
                double.TryParse(specIncorrect, out sIncorr);

                // Check duplicate
                if (ExamRepository.Exists(schoolId, academicYear, examName, className, subject, editingExamId, examType: "Topic"))
                {
                    Alert.Warning("An exam with the same details already exists.", "Warning");
                    return;
                }

                // The id decides between updating the edited exam and creating a new topic exam.
                if (editingExamId.HasValue)
                {
                    ExamRepository.UpdateExam(editingExamId.Value, academicYear, examName, className, subject,
                        negativeMark, schoolId, totalQ, set, correct, sCorr, sIncorr, 0, 0, 0);
                }
                else
                {
                    ExamRepository.CreateExam(academicYear, examName, className, subject,
                        negativeMark, schoolId, totalQ, set, correct, sCorr, sIncorr, examType: "Topic");
                }

                // After a successful write the form closes. LoadDropdowns then refreshes the grid
                // and the suggestion lists, which can now include newly typed names.
                editingExamId = null;
                ShowForm(false);
                LoadDropdowns();
                Alert.Success("Exam saved successfully.", "Success");
            }
            catch (Exception ex)
            {
                // Repository failures and the set-count parse both end up in this message.
                Alert.Error("Error saving exam: " + ex.Message, "Error");
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Discards the form without saving. The next Add or Edit repopulates it.
            editingExamId = null;
            ShowForm(false);
        }

        private void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplySearchFilter();
        }

        /// <summary>
        /// A double-click on a selected row takes the same path as the Edit button.
        /// </summary>
        private void dgExams_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dgExams.SelectedItem != null)
                btnEdit_Click(sender, new RoutedEventArgs());
        }

        private void dgExams_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
    }
}
