/*
 * Recognizes answer sheets from a batch of image files against one OMR template, working on
 * several images at once and returning one entry per image in input order. A single producer task
 * feeds (index, path) pairs into a bounded channel and then closes it, and a fixed number of
 * consumer tasks drain it. For each image a consumer builds a working copy through a chain of
 * preprocessing attempts, recognizes it with a pooled engine under a shared lock, and then tries
 * fallbacks (the original file, a padded copy, a 180° rotation) and threshold retries to improve
 * the reading. ParseEntry turns the engine's JSON into answers and ID fields, and the small
 * predicates sort answer strings into blank, multiple or single. Results and failing paths collect
 * in concurrent dictionaries keyed by serial number, and each image's temporary files are deleted
 * when it finishes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using OpenCvSharp;

namespace TORLANIX.Utils
{
    /// <summary>
    /// Channel-based producer/consumer OMR processor.
    ///
    /// Compared to a plain Parallel.ForEach:
    /// - Producer streams image paths into a bounded channel
    /// - N consumer Tasks (N = CPU - 1) read, normalize paths, OMR, parse
    /// - Backpressure: queue depth never explodes on large batches
    /// - Progress callback fires per completion for accurate UI %
    /// </summary>
    public static class ChannelOmrProcessor
    {
        /// <summary>
        /// Returns a batch whose entries are keyed by 1-based position in imagePaths. The progress
        /// callback gets an integer percent after every image, failed or not; with 8 images the
        /// third completion reports 3 * 100 / 8 = 37.
        /// </summary>
        public static async Task<OmrHelper.OmrBatchResult> RecognizeAsync(
            string[] imagePaths,
            string templatePath,
            int threshold = 40,
            Action<int>? progressCallback = null,
            int totalQuestions = 0,
            string multipleFillsBehavior = "ShowInCorrection",
            bool enableAdaptiveThreshold = true,
            CancellationToken cancellationToken = default)
        {
            // Null or empty input returns an empty batch without starting any tasks, which also
            // keeps total above zero for the progress division further down.
            if (imagePaths == null || imagePaths.Length == 0)
                return new OmrHelper.OmrBatchResult();

            // One consumer per logical processor minus one, never fewer than one: 8 processors
            // give 7 consumers, and a single processor gives 1.
            int degree = Math.Max(1, Environment.ProcessorCount - 1);
            // Capacity is twice the consumer count, so 7 consumers allow at most 14 queued items.
            // Wait mode makes the producer's WriteAsync pause while the queue is full instead of
            // dropping items, which keeps memory flat on large batches.
            var opts = new BoundedChannelOptions(degree * 2)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = false,
                SingleWriter = true
            };
            // Each item carries its array index so results can be put back into input order even
            // though consumers finish out of order.
            var channel = Channel.CreateBounded<(int index, string path)>(opts);

            // Keyed by serial number; each index is read from the channel by exactly one consumer,
            // so each key is written by one task.
            var recognized = new ConcurrentDictionary<int, OmrHelper.OmrEntry>();
            // Holds the caller's path for every image that threw or whose final entry has
            // HasErrors set.
            var errorImages = new ConcurrentDictionary<int, string>();
            // Changed only through Interlocked.Increment in the consumers' finally blocks, so
            // concurrent completions are each counted once.
            int processedCount = 0;
            int total = imagePaths.Length;

            // === Producer ===
            var producer = Task.Run(async () =>
            {
                // Writing from this one task matches SingleWriter = true on the channel options.
                try
                {
                    for (int i = 0; i < imagePaths.Length; i++)
                        await channel.Writer.WriteAsync((i, imagePaths[i]), cancellationToken);
                }
                finally
                {
                    // Completing in finally lets the consumers' ReadAllAsync loops end even when
                    // cancellation stops the writes part way; without it consumers would wait for
                    // items that never come.
                    channel.Writer.Complete();
                }
            }, cancellationToken);

            // === Consumers ===
            var consumers = Enumerable.Range(0, degree).Select(_ => Task.Run(async () =>
            {
                // ReadAllAsync keeps yielding until the writer has completed and the queue is
                // empty, and every item goes to only one consumer.
                await foreach (var (index, path) in channel.Reader.ReadAllAsync(cancellationToken))
                {
                    // Serial numbers are 1-based, so the first path gets 1.
                    int serialNo = index + 1;
                    // normalPath is the file currently used for recognition and isTemp says
                    // whether this code created it and must delete it; the fallbacks below keep
                    // both in step.
                    string normalPath = path;
                    bool isTemp = false;

                    try
                    {
                        // Preprocessing is tried in order: ProcessImage, then ProcessMobileImage,
                        // then white padding. The first call that returns supplies the working
                        // file.
                        try
                        {
                            normalPath = ImagePipeline.ProcessImage(path, 100, "Red");
                            isTemp = true;
                        }
                        catch
                        {
                            try
                            {
                                normalPath = ImagePipeline.ProcessMobileImage(path, 150);
                                isTemp = true;
                            }
                            catch
                            {
                                try
                                {
                                    normalPath = ImageUtils.AddWhitePadding(path, 100);
                                    isTemp = true;
                                }
                                catch
                                {
                                    // When all three preprocessing steps throw, the caller's file
                                    // is used as is and is not marked for deletion.
                                    normalPath = path;
                                    isTemp = false;
                                }
                            }
                        }

                        // One engine lease serves every recognition pass for this image and is
                        // disposed at the end of the iteration by the using declaration.
                        using var lease = OmrEnginePool.Instance.Rent(templatePath);

                        // recognizeThreshold is capped at 100 and lowThreshold is 5 lower, floored
                        // at 0: threshold 40 gives 40 and 35, threshold 3 gives 3 and 0.
                        int recognizeThreshold = Math.Min(100, threshold);
                        int lowThreshold = Math.Max(0, threshold - 5);

                        // Every Recognize call in this class holds OmrHelper.RecognitionLock, so
                        // only one recognition runs at a time across consumers even though each
                        // has its own lease; preprocessing, parsing and file work still run in
                        // parallel.
                        Aspose.OMR.Model.RecognitionResult result;
                        bool pipelineSucceeded = false;
                        // The exception filter below swallows a failure only when the input was a
                        // generated copy. A failure on the caller's own file goes to the outer
                        // catch and marks the image as an error.
                        try
                        {
                            lock (OmrHelper.RecognitionLock)
                            {
                                result = lease.Processor.Recognize(normalPath, recognizeThreshold);
                            }
                            pipelineSucceeded = true;
                        }
                        catch (Exception) when (isTemp && normalPath != path)
                        {
                            // The null only satisfies definite assignment. pipelineSucceeded stays
                            // false, so the block below either reassigns result or rethrows before
                            // result is used.
                            result = null!;
                        }

                        // Fallback: if recognition of the processed image failed,
                        // retry with the ORIGINAL file, then with plain white padding of it.
                        // This catches cases where pipeline produced a broken image.
                        if (!pipelineSucceeded && isTemp && normalPath != path)
                        {
                            // Retries the caller's file first, then a freshly padded copy of it.
                            // If both fail, the padded copy is deleted and the exception goes to
                            // the outer catch.
                            var fallbackPath = path;
                            bool fallbackIsTemp = false;
                            try
                            {
                                lock (OmrHelper.RecognitionLock)
                                {
                                    result = lease.Processor.Recognize(path, recognizeThreshold);
                                }
                                fallbackPath = path;
                                fallbackIsTemp = false;
                                pipelineSucceeded = true;
                            }
                            catch
                            {
                                try
                                {
                                    fallbackPath = ImageUtils.AddWhitePadding(path, 100);
                                    fallbackIsTemp = true;
                                    lock (OmrHelper.RecognitionLock)
                                    {
                                        result = lease.Processor.Recognize(fallbackPath, recognizeThreshold);
                                    }
                                    pipelineSucceeded = true;
                                }
                                catch
                                {
                                    if (fallbackIsTemp && fallbackPath != path)
                                        TryDelete(fallbackPath);
                                    throw;
                                }
                            }
                            // The processed image that failed is deleted at once, and the working
                            // path switches to whichever fallback worked. Later steps read that
                            // file, and the finally block deletes it only if it is a temp copy.
                            if (normalPath != null && normalPath != path)
                                TryDelete(normalPath);
                            normalPath = fallbackPath;
                            isTemp = fallbackIsTemp;
                        }

                        // jsonStr is kept so the raw output can be dumped later if no answers come
                        // back.
                        var jsonStr = result.GetJson();
                        var entry = ParseEntry(jsonStr, serialNo, totalQuestions, multipleFillsBehavior);

                        // === Template mismatch fallback ===
                        // If pipeline output produced TemplateMismatch, retry with the original file
                        // (or its white-padded copy) and keep that result if it matches the template.
                        if (entry.HasTemplateMismatch && isTemp && normalPath != path)
                        {
                            // Runs only when the working file is a generated copy. The original,
                            // or a padded copy when the original throws, is kept only if its
                            // reading no longer mismatches and has at least one answer; otherwise
                            // the padded copy is discarded. Any exception here is swallowed by the
                            // empty catch, so the pipeline entry stands.
                            try
                            {
                                var fallbackPath = path;
                                var fallbackIsTemp = false;
                                Aspose.OMR.Model.RecognitionResult fallbackResult = null!;
                                try
                                {
                                    lock (OmrHelper.RecognitionLock)
                                    {
                                        fallbackResult = lease.Processor.Recognize(path, recognizeThreshold);
                                    }
                                }
                                catch
                                {
                                    fallbackPath = ImageUtils.AddWhitePadding(path, 100);
                                    fallbackIsTemp = true;
                                    try
                                    {
                                        lock (OmrHelper.RecognitionLock)
                                        {
                                            fallbackResult = lease.Processor.Recognize(fallbackPath, recognizeThreshold);
                                        }
                                    }
                                    catch
                                    {
                                        TryDelete(fallbackPath);
                                        throw;
                                    }
                                }
                                if (fallbackResult != null)
                                {
                                    var fallbackEntry = ParseEntry(fallbackResult.GetJson(), serialNo, totalQuestions, multipleFillsBehavior);
                                    if (!fallbackEntry.HasTemplateMismatch && fallbackEntry.Answers.Count > 0)
                                    {
                                        // Fallback worked — use it
                                        if (normalPath != null && normalPath != path)
                                            TryDelete(normalPath);
                                        normalPath = fallbackPath;
                                        isTemp = fallbackIsTemp;
                                        result = fallbackResult;
                                        // jsonStr is refreshed so a later debug dump shows the
                                        // output that was actually kept.
                                        jsonStr = fallbackResult.GetJson();
                                        entry = fallbackEntry;
                                    }
                                    else if (fallbackIsTemp && fallbackPath != path)
                                    {
                                        TryDelete(fallbackPath);
                                    }
                                }
                            }
                            catch { }
                        }

                        // === REVERSED-IMAGE FALLBACK ===
                        // If the result is severely degraded (no answers or a set code error),
                        // try rotating the image 180° and see if it reads better.
                        // Backs off when pipeline already recovered answers — keeps pipe result.
                        if (entry.Answers.Count == 0 ||
                            entry.Answers.Values.All(v => string.IsNullOrWhiteSpace(v) || v == "NONE" || v == "EMPTY") ||
                            entry.SetCode.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase))
                        {
                            // The trigger is no answers, every answer blank ("NONE", "EMPTY" or
                            // whitespace), or a set code starting with ERROR. The rotated image
                            // gets a unique temp name that the finally block removes in every
                            // case.
                            string tempRot = Path.Combine(Path.GetTempPath(), $"omr_rot_{Guid.NewGuid()}.png");
                            try
                            {
                                // Rotates whatever file is currently the working image, the
                                // caller's file or a processed copy, and writes the result as PNG.
                                using var matIn = Cv2.ImRead(normalPath, ImreadModes.Color);
                                using var matFlip = new Mat();
                                Cv2.Rotate(matIn, matFlip, RotateFlags.Rotate180);
                                Cv2.ImWrite(tempRot, matFlip);

                                Aspose.OMR.Model.RecognitionResult rotResult;
                                lock (OmrHelper.RecognitionLock)
                                {
                                    rotResult = lease.Processor.Recognize(tempRot, recognizeThreshold);
                                }
                                var rotEntry = ParseEntry(rotResult.GetJson(), serialNo, totalQuestions, multipleFillsBehavior);

                                // Accept rotated result ONLY if rotated image was notably better
                                if (rotEntry.Answers.Count > 0 &&
                                    !rotEntry.Answers.Values.All(v => string.IsNullOrWhiteSpace(v) || v == "NONE" || v == "EMPTY") &&
                                    !rotEntry.SetCode.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Accepted only when the rotated reading has a non-blank
                                    // answer and no ERROR set code, the same test as the trigger
                                    // turned around.
                                    entry = rotEntry;
                                    jsonStr = rotResult.GetJson();
                                    // Overwrite the working copy with the rotated (correct-orientation) version, never the user's original
                                    if (normalPath == path) { normalPath = Path.Combine(Path.GetTempPath(), $"omr_rot_{Guid.NewGuid()}.png"); isTemp = true; }
                                    // The working file now holds the rotated pixels, so the
                                    // threshold retries below read the corrected orientation. When
                                    // the working path was the caller's file, a new temp name is
                                    // made first and marked isTemp, so the original is never
                                    // overwritten and the copy is deleted later.
                                    File.Copy(tempRot, normalPath, overwrite: true);
                                }
                            }
                            catch { /* rotation fallback is best effort */ }
                            finally
                            {
                                // Only the intermediate rotation file is removed here; an accepted
                                // rotated copy lives on as normalPath.
                                if (File.Exists(tempRot)) File.Delete(tempRot);
                            }
                        }

                        // === Per-question ERROR detection + adaptive threshold resolution ===
                        // Aspose returns "ERROR: Multiple marks per symbol" for questions where
                        // multiple marks were detected. This can happen due to:
                        // 1. Darker than-threshold marks that also get detected (genuine multiple)
                        // 2. Scan noise/grid marks at higher threshold (false positive)
                        //
                        // Adaptive algorithm:
                        // - "Faint blanks" = questions returning NONE (no mark at this threshold)
                        // - "Multiple errors" = questions returning ERROR
                        // - Try LOWER threshold: faint blanks may have weak marks → now single
                        // - Try HIGHER threshold: multiple errors may be noise → mark disappears
                        // - If result becomes unclear, keep original
                        var questionMultipleWarnings = new Dictionary<string, string>();
                        // faintResolvedQuestions lists question keys recovered at lower
                        // thresholds, and resolvedQuestions maps "Q" plus key to a readable note.
                        // Both feed WarningDetails further down.
                        var faintResolvedQuestions = new List<string>();
                        var resolvedQuestions = new Dictionary<string, string>();

                        // Compared case-insensitively. Any other value of multipleFillsBehavior
                        // turns multiple marks into "MULTIPLE" and skips the per-question Multiple
                        // Fill warnings below.
                        bool showAsCorrection = string.Equals(multipleFillsBehavior,
                            "ShowInCorrection", StringComparison.OrdinalIgnoreCase);

                        // Threshold retries are skipped for a template mismatch in both modes.
                        if (enableAdaptiveThreshold && !entry.HasTemplateMismatch)
                        {
                            // Both sets hold question keys. A question is removed once resolved,
                            // so later thresholds re-examine only the rest, and each loop stops
                            // early when its set is empty.
                            var faintBlanks = new HashSet<string>(
                                entry.Answers.Where(kv => IsBlankValue(kv.Value)).Select(kv => kv.Key));
                            var multipleErrors = new HashSet<string>(
                                entry.Answers.Where(kv => IsMultipleValue(kv.Value)).Select(kv => kv.Key));
                            
                            // Try LOWER thresholds for faint blanks
                            if (faintBlanks.Count > 0 && recognizeThreshold > 15)
                            {
                                // Steps down by 5 from threshold minus 5 to no lower than max(15,
                                // threshold minus 15). Threshold 40 tries 35, 30 and 25. Threshold
                                // 22 tries only 17, because 12 is below the floor of 15. Threshold
                                // 15 or less skips the search.
                                int lowerThresh = Math.Max(15, recognizeThreshold - 15);
                                for (int t = recognizeThreshold - 5; t >= lowerThresh && faintBlanks.Count > 0; t -= 5)
                                {
                                    Aspose.OMR.Model.RecognitionResult? lowerResult = null;
                                    try
                                    {
                                        // A recognition failure ends the search instead of trying
                                        // further thresholds.
                                        lock (OmrHelper.RecognitionLock) { lowerResult = lease.Processor.Recognize(normalPath, t); }
                                    }
                                    catch { break; }
                                    if (lowerResult == null) continue;
                                    
                                    var lowerEntry = ParseEntry(lowerResult.GetJson(), serialNo, totalQuestions, multipleFillsBehavior);
                                    var newlyResolved = new List<string>();
                                    
                                    foreach (var q in faintBlanks)
                                    {
                                        // Only a clean single answer replaces a blank. A lower
                                        // threshold that exposes several marks leaves the question
                                        // blank and in the set.
                                        if (lowerEntry.Answers.TryGetValue(q, out var newVal) && IsSingleValue(newVal))
                                        {
                                            entry.Answers[q] = newVal.Trim();
                                            newlyResolved.Add(q);
                                            faintResolvedQuestions.Add(q);
                                            resolvedQuestions[$"Q{q}"] = $"Faint mark resolved to {newVal.Trim()} at threshold {t}";
                                        }
                                    }
                                    // Removal happens after the loop because changing the set
                                    // while enumerating it would throw.
                                    foreach (var q in newlyResolved) faintBlanks.Remove(q);
                                    
                                    // Also check if IDs improved at lower threshold
                                    if (OmrHelper.IsIdMissing(entry.SetCode) && !OmrHelper.IsIdMissing(lowerEntry.SetCode))
                                        entry.SetCode = lowerEntry.SetCode;
                                    // As with the set code above, a missing ID takes the
                                    // lower-threshold value only when that value is present; an ID
                                    // that was already read is never replaced here.
                                    if (OmrHelper.IsIdMissing(entry.RollNo) && !OmrHelper.IsIdMissing(lowerEntry.RollNo))
                                        entry.RollNo = lowerEntry.RollNo;
                                }
                            }
                            
                            // Try HIGHER thresholds for multiple errors
                            if (multipleErrors.Count > 0 && recognizeThreshold < 65)
                            {
                                // Steps up by 5 from threshold plus 5 to at most min(65, threshold
                                // plus 25). Threshold 40 tries 45, 50, 55, 60 and 65. Threshold 60
                                // tries only 65, and threshold 61 or 62 runs no pass because the
                                // first step already exceeds 65.
                                int higherThresh = Math.Min(65, recognizeThreshold + 25);
                                for (int t = recognizeThreshold + 5; t <= higherThresh && multipleErrors.Count > 0; t += 5)
                                {
                                    Aspose.OMR.Model.RecognitionResult? higherResult = null;
                                    try
                                    {
                                        lock (OmrHelper.RecognitionLock) { higherResult = lease.Processor.Recognize(normalPath, t); }
                                    }
                                    catch { break; }
                                    if (higherResult == null) continue;
                                    
                                    var higherEntry = ParseEntry(higherResult.GetJson(), serialNo, totalQuestions, multipleFillsBehavior);
                                    var resolved = new List<string>();
                                    
                                    foreach (var q in multipleErrors)
                                    {
                                        if (higherEntry.Answers.TryGetValue(q, out var newVal))
                                        {
                                            if (IsSingleValue(newVal))
                                            {
                                                // Noise false positive resolved — accept single answer
                                                var origVal = entry.Answers[q];
                                                entry.Answers[q] = newVal.Trim();
                                                resolved.Add(q);
                                                // origVal is read before the overwrite so the note
                                                // records both the multiple value and the single
                                                // answer that replaced it.
                                                resolvedQuestions[$"Q{q}"] = $"Multiple mark ({origVal}) resolved to {newVal.Trim()} at threshold {t}";
                                            }
                                            else if (IsBlankValue(newVal))
                                            {
                                                // Mark disappeared at higher threshold — accept NONE
                                                resolved.Add(q);
                                            }
                                        }
                                    }
                                    foreach (var q in resolved) multipleErrors.Remove(q);
                                    
                                    // Check if IDs improved at higher threshold
                                    if (entry.SetCode.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase) &&
                                        !higherEntry.SetCode.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase) &&
                                        !OmrHelper.IsIdMissing(higherEntry.SetCode))
                                        entry.SetCode = higherEntry.SetCode;
                                    // Unlike the lower-threshold step, an ID is replaced here only
                                    // when its current value starts with ERROR and the
                                    // higher-threshold value neither starts with ERROR nor is
                                    // missing.
                                    if (entry.RollNo.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase) &&
                                        !higherEntry.RollNo.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase) &&
                                        !OmrHelper.IsIdMissing(higherEntry.RollNo))
                                        entry.RollNo = higherEntry.RollNo;
                                }
                            }
                        }
                        else if (!enableAdaptiveThreshold && !entry.HasTemplateMismatch)
                        {
                            // Single retry at slightly lower threshold to recover faint blanks
                            Aspose.OMR.Model.RecognitionResult? lowResult = null;
                            // Non-adaptive mode makes one retry at lowThreshold; if it fails, the
                            // entry is left as it is.
                            try
                            {
                                lock (OmrHelper.RecognitionLock)
                                {
                                    lowResult = lease.Processor.Recognize(normalPath, lowThreshold);
                                }
                            }
                            catch { }
                            if (lowResult != null)
                            {
                                var lowEntry = ParseEntry(lowResult.GetJson(), serialNo, totalQuestions, multipleFillsBehavior);
                                foreach (var kv in entry.Answers)
                                {
                                    var key = kv.Key;
                                    var curVal = kv.Value?.Trim() ?? "";
                                    lowEntry.Answers.TryGetValue(key, out var lowVal);
                                    lowVal = lowVal?.Trim() ?? "";
                                    // Replaces only answers that are blank at the normal threshold
                                    // and non-empty at the lower one: "NONE" at 40 and "B" at 35
                                    // becomes "B". A multiple value such as "A,C" is kept raw in
                                    // ShowInCorrection mode and becomes "MULTIPLE" otherwise.
                                    if (curVal != lowVal && IsBlankValue(curVal) && !string.IsNullOrEmpty(lowVal))
                                    {
                                        // Track if this was a multiple mark exposed at lower threshold
                                        bool lowValIsMultiple = IsMultipleValue(lowVal);
                                        entry.Answers[key] = (showAsCorrection || !lowValIsMultiple) ? lowVal : "MULTIPLE";
                                    }
                                }
                            }
                        }

                        // Multiple answers per question — HARD FAIL
                        if (showAsCorrection)
                        {
                            // Each answer still holding a multiple value gets a "Multiple Fill"
                            // warning keyed "Q" plus its number, and any such warning makes the
                            // entry fatal below.
                            foreach (var kv in entry.Answers)
                            {
                                var val = kv.Value?.Trim() ?? "";
                                if (IsMultipleValue(val))
                                    questionMultipleWarnings[$"Q{kv.Key}"] = "Multiple Fill";
                            }
                        }

                        // The ID checks run on the final values, after the rotation and threshold
                        // retries may have filled them in.
                        bool setCodeOriginalError = OmrHelper.IsIdMissing(entry.SetCode);
                        bool regNoOriginalError = OmrHelper.IsIdMissing(entry.RegNo);
                        bool rollNoOriginalError = OmrHelper.IsIdMissing(entry.RollNo);

                        // Update HasWarning and WarningDetails to contain only resolved faints and multiple fills
                        if (questionMultipleWarnings.Count > 0 || faintResolvedQuestions.Count > 0 || resolvedQuestions.Count > 0)
                        {
                            // WarningDetails becomes compact JSON with the multiple-fill keys,
                            // "resolved_Q..." notes and a "faint_questions" array. When there is
                            // nothing to report, both fields stay as ParseEntry left them.
                            entry.HasWarning = true;
                            var detailsObj = new JObject();
                            foreach (var kv in questionMultipleWarnings)
                                detailsObj[kv.Key] = kv.Value;
                            foreach (var kv in resolvedQuestions)
                                detailsObj["resolved_" + kv.Key] = kv.Value;
                            detailsObj["faint_questions"] = JArray.FromObject(faintResolvedQuestions);
                            
                            entry.WarningDetails = detailsObj.ToString(Newtonsoft.Json.Formatting.None);
                        }

                        // FATAL errors are ONLY for unrecoverable ID errors, multiple fills or template mismatch
                        entry.HasErrors = setCodeOriginalError || regNoOriginalError || rollNoOriginalError || questionMultipleWarnings.Count > 0 || entry.HasTemplateMismatch;

                        // DEBUG: dump raw JSON to Desktop when answers came back empty for diagnosis
                        if (entry.Answers.Count == 0 || entry.Answers.Values.All(v => string.IsNullOrWhiteSpace(v)))
                        {
                            // Writes the raw engine JSON for this serial number when no answer has
                            // any text.
                            TryDumpDebugJson(jsonStr, serialNo);
                        }

                        // ImagePath always points at the caller's file, never at the working copy
                        // that the finally block deletes.
                        entry.ImagePath = path;

                        // The error map also gets entries that parsed but failed the final checks,
                        // not only images that threw.
                        recognized[serialNo] = entry;
                        if (entry.HasErrors) errorImages[serialNo] = path;
                    }
                    catch (Exception ex)
                    {
                        // Any exception from preprocessing, recognition or parsing yields a
                        // placeholder entry with no answers and the exception message, so every
                        // serial number still appears in the results.
                        errorImages[serialNo] = path;

                        recognized[serialNo] = new OmrHelper.OmrEntry
                        {
                            SerialNo = serialNo,
                            HasErrors = true,
                            ImagePath = path,
                            Answers = new Dictionary<string, string>(),
                            ErrorMessage = ex.Message
                        };
                        // Shared across consumers, so with several failures it holds whichever
                        // message was written last.
                        OmrHelper.LastExceptionMessage = ex.Message;
                    }
                    finally
                    {
                        // Runs for failed images too, so leftover temp files are removed and the
                        // progress percent still reaches 100 when all images are done.
                        if (isTemp && normalPath != null && normalPath != path) TryDelete(normalPath);
                        int curr = Interlocked.Increment(ref processedCount);
                        progressCallback?.Invoke(curr * 100 / total);
                    }
                }
            }, cancellationToken)).ToArray();

            // Cancellation or an exception from the producer or any consumer surfaces from this
            // await.
            await Task.WhenAll(new[] { producer }.Concat(consumers));

            // Sorting by serial number restores input order; the error map is copied into a plain
            // dictionary.
            return new OmrHelper.OmrBatchResult
            {
                Entries = recognized.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToList(),
                ErrorImages = errorImages.ToDictionary(kv => kv.Key, kv => kv.Value)
            };
        }

        // ============================================================
        // PARSE
        // ============================================================
        private static OmrHelper.OmrEntry ParseEntry(string jsonStr, int serialNo, int totalQuestions = 0, string multipleFillsBehavior = "ShowInCorrection")
        {
            // Reads the "RecognitionResults" array of ElementName/Value pairs from the engine
            // JSON. A missing array gives no answers and empty IDs, which normally ends as a
            // template mismatch.
            var root = JObject.Parse(jsonStr);
            var results = root["RecognitionResults"] as JArray ?? new JArray();

            var metaFields = new Dictionary<string, string>();
            var answers = new Dictionary<string, string>();
            var emptyFields = new List<string>();

            foreach (var item in results)
            {
                var elementName = item["ElementName"]?.ToString() ?? "";
                var value = item["Value"]?.ToString() ?? "";

                // Elements without a name are skipped and produce neither an answer nor a metadata
                // field.
                if (string.IsNullOrEmpty(elementName)) continue;
                // Names are lowercased with spaces and underscores removed, so "Roll No" and
                // "roll_no" both become "rollno".
                var nameLower = elementName.ToLowerInvariant().Replace(" ", "").Replace("_", "");

                // A name counts as a question when it contains "ans" or "question", or starts with
                // q followed by a digit: "Q12" and "Answer 3" qualify, "Set Code" does not.
                bool isQuestion = nameLower.Contains("answer") || nameLower.Contains("ans")
                               || nameLower.Contains("question")
                               || (nameLower.StartsWith("q") && nameLower.Length > 1 && char.IsDigit(nameLower[1]));

                if (isQuestion)
                {
                    // The number comes from the trailing digits of the raw name, so "Question 7"
                    // gives 7. Names without trailing digits give 0 and are dropped, and so are
                    // numbers above totalQuestions when it is positive.
                    int qNum = ExtractQuestionNumber(elementName);
                    if (qNum > 0 && (totalQuestions <= 0 || qNum <= totalQuestions))
                    {
                        string ansVal = value.Trim();
                        // Outside ShowInCorrection, comma-separated values such as "A,C" also
                        // collapse to "MULTIPLE"; in ShowInCorrection they are kept so the marked
                        // options stay visible.
                        if (!string.Equals(multipleFillsBehavior, "ShowInCorrection", StringComparison.OrdinalIgnoreCase))
                        {
                            if (ansVal == "ERROR: Multiple marks per symbol" || ansVal.Contains(","))
                                ansVal = "MULTIPLE";
                        }
                        else
                        {
                            if (ansVal == "ERROR: Multiple marks per symbol")
                                ansVal = "MULTIPLE";
                        }
                        // Keys are the parsed number as text, so "Q07" and "Q7" share key "7" and
                        // the later element wins.
                        answers[qNum.ToString()] = ansVal;
                    }
                }
                else
                {
                    var val = value.Trim();
                    // A multiple-mark error in a metadata field becomes an empty string, so it is
                    // handled like a field that was not read.
                    if (val == "ERROR: Multiple marks per symbol") val = "";
                    metaFields[nameLower] = val;
                }
            }

            // Only names that normalize to exactly "setcode", "regno" or "rollno" fill the IDs;
            // anything else stays in metaFields unused.
            string setCode = metaFields.GetValueOrDefault("setcode") ?? "";
            string regNo = metaFields.GetValueOrDefault("regno") ?? "";
            string rollNo = metaFields.GetValueOrDefault("rollno") ?? "";

            bool setCodeError = OmrHelper.IsIdMissing(setCode);
            bool regNoError = OmrHelper.IsIdMissing(regNo);
            bool rollNoError = OmrHelper.IsIdMissing(rollNo);

            // Counts answers that are not blank and do not start with ERROR; "MULTIPLE" counts as
            // a readable answer.
            int nonEmptyCount = answers.Values.Count(v =>
                !string.IsNullOrWhiteSpace(v) &&
                !v.Equals("NONE", StringComparison.OrdinalIgnoreCase) &&
                !v.Equals("EMPTY", StringComparison.OrdinalIgnoreCase) &&
                !v.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase));

            // A mismatch needs all three IDs missing and no readable answer; a sheet with all IDs
            // missing but one answer "B" is not a mismatch.
            bool isTemplateMismatch = setCodeError && regNoError && rollNoError && nonEmptyCount == 0;

            if (setCodeError) emptyFields.Add("setcode");
            if (regNoError) emptyFields.Add("regno");
            if (rollNoError) emptyFields.Add("rollno");
            if (isTemplateMismatch) emptyFields.Add("templatemismatch");

            // HasErrors here reflects only missing IDs; RecognizeAsync recomputes it after its
            // retries.
            return new OmrHelper.OmrEntry
            {
                SerialNo = serialNo,
                SetCode = setCode,
                RegNo = regNo,
                RollNo = rollNo,
                Answers = answers,
                HasErrors = emptyFields.Any(),
                HasTemplateMismatch = isTemplateMismatch
            };
        }

        private static int ExtractQuestionNumber(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            // Matches digits at the end of the name: "Q12" gives 12, "Q12a" gives 0, and a digit
            // run too large for int fails TryParse and gives 0.
            var match = System.Text.RegularExpressions.Regex.Match(name, @"\d+$");
            return match.Success && int.TryParse(match.Value, out var num) ? num : 0;
        }

        private static bool IsBlankValue(string? val)
        {
            // Whitespace, "NONE" and "EMPTY" count as blank, the last two case-insensitively.
            return string.IsNullOrWhiteSpace(val) ||
                   val.Equals("NONE", StringComparison.OrdinalIgnoreCase) ||
                   val.Equals("EMPTY", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsMultipleValue(string? val)
        {
            // The engine's multiple-marks message, "MULTIPLE", or any comma such as in "A,B"
            // counts as multiple.
            return !string.IsNullOrWhiteSpace(val) &&
                   (val.Equals("ERROR: Multiple marks per symbol", StringComparison.OrdinalIgnoreCase) ||
                    val.Equals("MULTIPLE", StringComparison.OrdinalIgnoreCase) ||
                    val.Contains(","));
        }

        private static bool IsSingleValue(string? val)
        {
            // Anything left that starts with ERROR is neither blank, multiple nor single. The
            // null-forgiving operator holds because IsBlankValue already returns true for null.
            return !IsBlankValue(val) && !IsMultipleValue(val) && !val!.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase);
        }

        private static void TryDumpDebugJson(string jsonStr, int serialNo)
        {
            try
            {
                // The file goes to the current user's Desktop and overwrites an earlier dump with
                // the same serial number.
                var debugPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    $"omr_debug_{serialNo}.json");
                File.WriteAllText(debugPath, jsonStr);
            }
            catch { /* debug write is best-effort only */ }
        }

        private static void TryDelete(string path)
        {
            try
            {
                // The existence check avoids a needless delete, and any IO failure is ignored so
                // cleanup never changes an image's result.
                if (File.Exists(path)) File.Delete(path);
            }
            catch { /* best effort */ }
        }
    }
}
