/*
 * Scores one scanned OMR sheet against the answer key for its set and returns a ProcessedResult.
 * It first rejects sheets with no answers, then sheets with neither a readable set code nor any
 * readable answer. An unreadable set code is also rejected, unless the exam has a single set. Each
 * keyed question then counts as correct, wrong or uncounted. Marks use the exam's per-question and
 * negative marks, defaulting to 1 and 0 when no exam is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TORLANIX.Data.Enums;
using TORLANIX.Models;

namespace TORLANIX.Logic
{
    public static class GradingService
    {
        public static ProcessedResult GradeEntry(Dictionary<string, string> studentAnswers, ExamChoice exam, Dictionary<string, Dictionary<int, string>> answerKeys, string setCode, bool allowMultipleFills = false)
        {
            // Status starts as VALID. Each early return replaces it with ERROR or NO_KEY and
            // leaves the counts and marks unset.
            var result = new ProcessedResult
            {
                Answers = studentAnswers,
                SetCode  = setCode,
                Status   = ResultStatus.VALID
            };

            if (studentAnswers == null)
            {
                result.Status = ResultStatus.ERROR;
                result.Remarks = "No answers found in the scanned OMR.";
                return result;
            }

            // A blank set code, EMPTY, NONE or any ERROR-prefixed code is treated as unreadable,
            // ignoring case.
            bool isSetCodeError = string.IsNullOrWhiteSpace(setCode) || 
                                  setCode.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase) ||
                                  setCode.Equals("EMPTY", StringComparison.OrdinalIgnoreCase) ||
                                  setCode.Equals("NONE", StringComparison.OrdinalIgnoreCase);

            // Check if it's a completely invalid OMR (wrong template)
            int scannedCount = studentAnswers.Values.Count(v => !string.IsNullOrWhiteSpace(v) && 
                                                               !v.Equals("NONE", StringComparison.OrdinalIgnoreCase) &&
                                                               !v.Equals("EMPTY", StringComparison.OrdinalIgnoreCase) &&
                                                               !v.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase));
            // MULTIPLE and comma-separated readings count as scanned here; only blank, NONE, EMPTY
            // and ERROR values do not. A sheet with no readable answers and no readable set code
            // is treated as a different template.
            if (isSetCodeError && scannedCount == 0)
            {
                result.Status = ResultStatus.ERROR;
                result.Remarks = "Template Mismatch: The uploaded OMR sheet does not match the active template.";
                return result;
            }

            // If set code is missing/invalid but template has exactly 1 set, assign "A" automatically
            if (exam != null && exam.TotalSetCode == 1 && isSetCodeError)
            {
                setCode = "A";
                result.SetCode = "A";
                isSetCodeError = false;
            }

            if (isSetCodeError)
            {
                result.Status = ResultStatus.ERROR;
                result.Remarks = "Invalid or unreadable Set Code.";
                return result;
            }

            // The set code is upper-cased before lookup, so keys must be stored under upper-case
            // codes. A null inner dictionary counts as no key.
            if (!answerKeys.TryGetValue(setCode.ToUpper(), out var correctAnswers) || correctAnswers == null)
            {
                result.Status = ResultStatus.NO_KEY;
                result.Remarks = $"No answer key found for Set {setCode}.";
                return result;
            }

            int correct = 0;
            int wrong = 0;

            foreach (var kvp in correctAnswers)
            {
                var correctVal = kvp.Value?.Trim() ?? "";

                // Check if this is an "ALL" question (all answers are correct regardless of student input)
                if (correctVal.Equals("ALL", StringComparison.OrdinalIgnoreCase) || correctVal == "*")
                {
                    // Mark as correct regardless of student's answer
                    correct++;
                    continue;
                }

                // A keyed question missing from the student's answers is neither correct nor
                // wrong. Student answers for questions outside the key are never read.
                if (!studentAnswers.TryGetValue(kvp.Key.ToString(), out var studentVal)) continue;
                    
                studentVal = studentVal?.Trim() ?? "";

                // MULTIPLE always counts as wrong, even when allowMultipleFills is set.
                if (studentVal.Equals("MULTIPLE", StringComparison.OrdinalIgnoreCase))
                {
                    wrong++;
                }
                else if (studentVal.Contains(","))
                {
                    if (allowMultipleFills)
                    {
                        // Every scanned option must appear among the key's options, which may be
                        // split by commas or slashes; a subset also counts. With key "A/C", "A,C"
                        // and "C," are correct, while "A,B" is wrong.
                        var correctOptions = correctVal.Split(new[] { ',', '/' }, StringSplitOptions.RemoveEmptyEntries);
                        var scannedOptions = studentVal.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        
                        bool allMatch = scannedOptions.Length > 0;
                        foreach (var scanned in scannedOptions)
                        {
                            bool found = false;
                            foreach (var corr in correctOptions)
                            {
                                if (scanned.Trim().Equals(corr.Trim(), StringComparison.OrdinalIgnoreCase))
                                {
                                    found = true;
                                    break;
                                }
                            }
                            if (!found)
                            {
                                allMatch = false;
                                break;
                            }
                        }

                        if (allMatch)
                            correct++;
                        else
                            wrong++;
                    }
                    else
                    {
                        wrong++;
                    }
                }
                else
                {
                    // A single reading matches any one of the key's options, ignoring case, so key
                    // "B/D" accepts "d".
                    var correctOptions = correctVal.Split(new[] { ',', '/' }, StringSplitOptions.RemoveEmptyEntries);
                    bool isMatch = false;
                    foreach (var opt in correctOptions)
                    {
                        if (studentVal.Equals(opt.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            isMatch = true;
                            break;
                        }
                    }
                    
                    // An unmatched reading that is blank, EMPTY or NONE is left uncounted. Any
                    // other unmatched value, ERROR readings included, counts as wrong.
                    if (isMatch)
                        correct++;
                    else if (!string.IsNullOrEmpty(studentVal) && 
                             !studentVal.Equals("EMPTY", StringComparison.OrdinalIgnoreCase) && 
                             !studentVal.Equals("NONE", StringComparison.OrdinalIgnoreCase))
                        wrong++;
                }
            }

            result.CorrectCount = correct;
            result.WrongCount = wrong;

            double defaultCorrect = exam?.DefaultCorrectMarks ?? 1.0;
            double defaultWrong = exam?.NegativeMark ?? 0.0;

            // Full marks covers every keyed question, ALL ones included. Example: 5 keyed
            // questions at 2 marks each with 0.5 negative, 3 correct and 1 wrong, give full 10,
            // raw 6, deduction 0.5 and obtained 5.5.
            result.FullMarks = correctAnswers.Count * defaultCorrect;
            double rawCorrect = correct * defaultCorrect;
            double deduction = Math.Round(wrong * defaultWrong, 2);
            // With special marking on, SpecialCorrectMarks minus SpecialIncorrectMarks is added
            // once to the whole sheet, not per question.
            double obtained = rawCorrect - deduction + (exam?.AllowSpecialMarking == true ? exam.SpecialCorrectMarks - exam.SpecialIncorrectMarks : 0);

            result.NegMarks = deduction;
            result.ObtainedMarks = Math.Round(obtained, 2);
            result.Status = ResultStatus.VALID; 
            
            return result;
        }
    }
}
