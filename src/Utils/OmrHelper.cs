/*
 * Turns scanned sheet images into per-sheet results. Recognize resolves a template name to a .omr
 * file on disk and hands recognition to ChannelOmrProcessor, blocking until it finishes.
 * ParseEntry reads one recognition JSON document and splits its elements into answers keyed by
 * question number and header fields such as set code, registration and roll numbers. It flags the
 * entry when any of those three IDs is unusable. IsIdMissing is the shared test for an unusable
 * ID, and OmrEntry and OmrBatchResult carry the results.
 */
using Aspose.OMR.Api;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace TORLANIX.Utils
{
    public static class OmrHelper
    {
        private static readonly OmrEngine _engine = new();
        internal static readonly object RecognitionLock = new();

        public static string LastExceptionMessage { get; set; } = "";

        /// <summary>
        /// One recognised sheet. ParseEntry fills the ID fields, the two error flags and Answers,
        /// keyed by question number as a string; it does not set the warning, message or image path
        /// fields.
        /// </summary>
        public class OmrEntry
        {
            public int SerialNo { get; set; }
            public string SetCode { get; set; } = "";
            public string RegNo { get; set; } = "";
            public string RollNo { get; set; } = "";
            public Dictionary<string, string> Answers { get; set; } = new();
            public bool HasErrors { get; set; }
            public bool HasWarning { get; set; }
            public string WarningDetails { get; set; } = "";
            public string ErrorMessage { get; set; } = "";
            public string ImagePath { get; set; } = "";
            public bool HasTemplateMismatch { get; set; }
        }

        public class OmrBatchResult
        {
            public List<OmrEntry> Entries { get; set; } = new();
            /// <summary>
            /// ValidEntries and InvalidEntries are re-evaluated over Entries on every enumeration
            /// and are split only by HasErrors.
            /// </summary>
            public IEnumerable<OmrEntry> ValidEntries => Entries.Where(e => !e.HasErrors);
            public IEnumerable<OmrEntry> InvalidEntries => Entries.Where(e => e.HasErrors);
            public Dictionary<int, string> ErrorImages { get; set; } = new();
        }

        /// <summary>
        /// Resolves the template first and throws if it can't be found. It then runs recognition
        /// and blocks the calling thread until that completes; every parameter other than the
        /// template name is passed through unchanged.
        /// </summary>
        public static OmrBatchResult Recognize(
            string[] pngPaths,
            string templateName,
            int threshold = 40,
            Action<int>? progressCallback = null,
            int totalQuestions = 0,
            string multipleFillsBehavior = "ShowInCorrection",
            bool enableAdaptiveThreshold = true)
        {
            string? templatePath = ResolveTemplatePath(templateName);
            if (templatePath == null)
                throw new Exception("Template not found: " + templateName);

            return ChannelOmrProcessor.RecognizeAsync(
                pngPaths, templatePath, threshold, progressCallback,
                totalQuestions, multipleFillsBehavior, enableAdaptiveThreshold).GetAwaiter().GetResult();
        }

        private static string? ResolveTemplatePath(string templateName)
        {
            string templateFileName = templateName.EndsWith(".omr", StringComparison.OrdinalIgnoreCase)
                ? templateName
                : templateName + ".omr";

            string extractedPath = Path.Combine(TemplateManager.TemplateDirectory, templateFileName);
            if (File.Exists(extractedPath))
                return extractedPath;

            string legacyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "template", templateFileName);
            if (File.Exists(legacyPath))
                return legacyPath;

            var assembly = typeof(OmrHelper).Assembly;
            string resourceName = "TORLANIX.template." + templateFileName;
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                {
                    string tempPath = Path.Combine(Path.GetTempPath(), $"omr_{templateFileName}");
                    // An existing temp copy is returned as it is, without copying the resource
                    // again.
                    if (!File.Exists(tempPath))
                        using (var fileStream = File.Create(tempPath))
                            stream.CopyTo(fileStream);
                    return tempPath;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds an OmrEntry from one recognition JSON document. If the RecognitionResults array
        /// is missing, the entry has no answers and all three ID fields are in error. Elements
        /// without a name are skipped, and a later element whose normalised name repeats an earlier
        /// one overwrites it.
        /// </summary>
        private static OmrEntry ParseEntry(string jsonStr, int serialNo, int totalQuestions = 0, string multipleFillsBehavior = "ShowInCorrection")
        {
            var root = JObject.Parse(jsonStr);
            var results = root["RecognitionResults"] as JArray ?? new JArray();

            var headers = new Dictionary<string, string>();
            var answers = new Dictionary<string, string>();
            var errorFields = new List<string>();

            foreach (var item in results)
            {
                string elemName = item["ElementName"]?.ToString() ?? "";
                string val = item["Value"]?.ToString() ?? "";

                if (string.IsNullOrEmpty(elemName)) continue;

                // Normalising removes case, spaces and underscores, so "Reg No", "reg_no" and
                // "RegNo" all become regno.
                string key = elemName.ToLowerInvariant().Replace(" ", "").Replace("_", "");

                // Answer elements are those whose normalised name contains answer, ans or
                // question, or that start with q followed by a digit. For example, "Q12" and
                // "Answer 3" qualify, and so does any other name containing ans.
                if (key.Contains("answer") || key.Contains("ans") || key.Contains("question") || (key.StartsWith("q") && key.Length > 1 && char.IsDigit(key[1])))
                {
                    int qNum = ExtractQuestionNumber(elemName);
                    // Names without trailing digits give 0 and are dropped. Numbers above
                    // totalQuestions are also dropped when totalQuestions is positive: with 50,
                    // Q51 is ignored.
                    if (qNum > 0 && (totalQuestions <= 0 || qNum <= totalQuestions))
                    {
                        string ansVal = val.Trim();
                        // Outside ShowInCorrection mode, both the multiple-marks error and any
                        // comma list such as "A,C" become MULTIPLE. In ShowInCorrection mode only
                        // the error text is replaced, and "A,C" is kept for correction.
                        if (!string.Equals(multipleFillsBehavior, "ShowInCorrection", StringComparison.OrdinalIgnoreCase))
                        {
                            if (ansVal == "ERROR: Multiple marks per symbol" || ansVal.Contains(","))
                            {
                                ansVal = "MULTIPLE";
                            }
                        }
                        else
                        {
                            if (ansVal == "ERROR: Multiple marks per symbol")
                            {
                                ansVal = "MULTIPLE";
                            }
                        }
                        answers[qNum.ToString()] = ansVal;
                    }
                }
                else
                {
                    string normalizedKey = key; // e.g. "regno", "rollno"
                    string cleanVal = val.Trim();
                    // A header with multiple marks becomes empty, which the checks below count as
                    // an error for that field.
                    if (cleanVal == "ERROR: Multiple marks per symbol")
                    {
                        cleanVal = "";
                    }
                    headers[normalizedKey] = cleanVal;
                }
            }

            string? setCode = headers.GetValueOrDefault("setcode") ?? "";
            string? regNo = headers.GetValueOrDefault("regno") ?? "";
            string? rollNo = headers.GetValueOrDefault("rollno") ?? "";

            bool isSetCodeError = setCode.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(setCode);
            // Registration and roll numbers also fail on IsIdMissing, for example "0000" or "??".
            // The set code fails only when blank or ERROR-prefixed.
            bool isRegNoError = regNo.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(regNo) || IsIdMissing(regNo);
            bool isRollNoError = rollNo.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(rollNo) || IsIdMissing(rollNo);

            // Counts answers that hold a usable mark. Blank, NONE, EMPTY and ERROR-prefixed values
            // are excluded, but MULTIPLE still counts.
            int resolvedAnswersCount = answers.Values
                .Count(v => !string.IsNullOrWhiteSpace(v) &&
                            !v.Equals("NONE", StringComparison.OrdinalIgnoreCase) &&
                            !v.Equals("EMPTY", StringComparison.OrdinalIgnoreCase) &&
                            !v.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase));

            // A sheet counts as a template mismatch only when all three ID fields failed and no
            // question has a usable mark. HasErrors is already true whenever any single ID field
            // fails.
            bool isTemplateMismatch = isSetCodeError && isRegNoError && isRollNoError && (resolvedAnswersCount == 0);

            if (isSetCodeError) errorFields.Add("setcode");
            if (isRegNoError) errorFields.Add("regno");
            if (isRollNoError) errorFields.Add("rollno");
            if (isTemplateMismatch) errorFields.Add("templatemismatch");

            return new OmrEntry
            {
                SerialNo = serialNo,
                SetCode = setCode,
                RegNo = regNo,
                RollNo = rollNo,
                Answers = answers,
                HasErrors = errorFields.Any(),
                HasTemplateMismatch = isTemplateMismatch
            };
        }

        /// <summary>
        /// Ignoring case and surrounding spaces, treats these as missing: blank text,
        /// ERROR-prefixed text, EMPTY, NONE, EMPTY_VAL, and strings made only of 0, space, ? or *.
        /// So "00 0" is missing and "0?12" is not.
        /// </summary>
        public static bool IsIdMissing(string? id)
        {
            if (string.IsNullOrWhiteSpace(id)) return true;
            var normalized = id.Trim().ToUpperInvariant();
            if (normalized.StartsWith("ERROR") || normalized.Equals("EMPTY") || normalized.Equals("NONE") || normalized.Equals("EMPTY_VAL")) return true;
            // IDs made up only of 0, spaces, ? or *
            if (normalized.All(c => c == '0' || c == ' ' || c == '?' || c == '*')) return true;
            return false;
        }

        /// <summary>
        /// Uses only digits at the end of the name: "Q12" gives 12 and "Q12a" gives 0. A number too
        /// large for an int also gives 0.
        /// </summary>
        private static int ExtractQuestionNumber(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            var m = Regex.Match(name, @"\d+$");
            if (m.Success && int.TryParse(m.Value, out int n)) return n;
            return 0;
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
