/*
 * Straightens and normalizes a scanned or photographed answer-sheet image and returns the path of
 * a new PNG in the temp folder. ProcessImage keeps one colour channel or a grayscale copy and
 * raises its contrast. It then calls ApplyPerspectiveWarpAndDeskew, which tries three strategies
 * in order: corner anchor marks (DetectAndWarpCornerAnchors with FindCornerAnchorInRegion), then
 * the largest four-sided page outline (WarpPerspective4Point with OrderPoints), then a
 * rotation-only deskew (DeskewFallback). Unless the result is already 2480x3508, SkiaSharp resizes
 * it to width 2480 and adds a white border. ProcessMobileImage is a separate colour path that
 * finds four corner marks by quadrant. Both paths copy the final file into a debug folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenCvSharp;
using SkiaSharp;

namespace TORLANIX.Utils
{
    public static class ImagePipeline
    {
        /// <summary>
        /// Returns the path of a newly written PNG; this class never deletes that file. Throws
        /// FileNotFoundException for a missing input and InvalidOperationException when OpenCV or
        /// SkiaSharp cannot decode an image. dropoutColor chooses which channel survives;
        /// paddingPixels is the white border width, applied only on the resize path.
        /// </summary>
        public static string ProcessImage(string inputPath, int paddingPixels = 100, string dropoutColor = "Red")
        {
            if (!File.Exists(inputPath))
                throw new FileNotFoundException("Input image not found: " + inputPath);

            // A GUID in the name gives each call its own file, so concurrent calls never write to
            // the same path.
            string tempOutput = Path.Combine(Path.GetTempPath(), $"omr_proc_{Guid.NewGuid()}.png");

            // 1. Read with OpenCV (Color mode)
            byte[] bytesToSkia;
            // ImreadModes.Color loads pixels in BGR order, so channel 0 is blue, 1 is green and 2
            // is red in the split below.
            using (Mat srcColor = Cv2.ImRead(inputPath, ImreadModes.Color))
            {
                // ImRead signals an unreadable file with an empty Mat rather than an exception, so
                // this check is the only read-failure test.
                if (srcColor.Empty())
                    throw new InvalidOperationException("Could not read image using OpenCV.");

                using (Mat dropoutGray = new Mat())
                {
                    // A single-channel Mat skips the channel choice and is copied unchanged.
                    if (srcColor.Channels() >= 3)
                    {
                        var channels = Cv2.Split(srcColor);
                        // Keeping only the channel that matches the form's printed colour makes
                        // that ink nearly as bright as paper; a red line has a high red value,
                        // while dark pencil or pen marks stay dark in every channel. Matching
                        // ignores case. Any other value, including null, falls through to an
                        // ordinary grayscale conversion.
                        if (string.Equals(dropoutColor, "Red", StringComparison.OrdinalIgnoreCase))
                        {
                            channels[2].CopyTo(dropoutGray);
                        }
                        else if (string.Equals(dropoutColor, "Green", StringComparison.OrdinalIgnoreCase))
                        {
                            channels[1].CopyTo(dropoutGray);
                        }
                        else if (string.Equals(dropoutColor, "Blue", StringComparison.OrdinalIgnoreCase))
                        {
                            channels[0].CopyTo(dropoutGray);
                        }
                        else
                        {
                            Cv2.CvtColor(srcColor, dropoutGray, ColorConversionCodes.BGR2GRAY);
                        }

                        // Split allocates a new Mat for each channel. CopyTo has already given
                        // dropoutGray its own data, so every channel can be released here.
                        for (int i = 0; i < channels.Length; i++)
                        {
                            channels[i].Dispose();
                        }
                    }
                    else
                    {
                        srcColor.CopyTo(dropoutGray);
                    }

                    using (Mat cleaned = new Mat())
                    {
                        // Each pixel becomes 1.2·v + 20, saturated to 0..255, and depth -1 keeps
                        // the 8-bit type. For example 100 becomes 140, while anything from about
                        // 196 upward clips to pure white, which further bleaches faint paper tone.
                        dropoutGray.ConvertTo(cleaned, -1, 1.2, 20);
                        // ConvertTo writes into a separate Mat here, so the result is copied back
                        // before dropoutGray is passed on.
                        cleaned.CopyTo(dropoutGray);
                    }

                    // The returned Mat is a new object owned and disposed here. It is the anchor
                    // warp, the page-outline warp, or a rotated or cloned copy from the deskew
                    // fallback.
                    using (Mat warped = ApplyPerspectiveWarpAndDeskew(dropoutGray))
                    {
                        // The anchor path always produces exactly this size. Any result of this
                        // size is saved as-is, so it gets neither Skia resampling nor the white
                        // border, and paddingPixels has no effect on it.
                        if (warped.Width == 2480 && warped.Height == 3508)
                        {
                            warped.SaveImage(tempOutput);
                            SaveDebugCopy(tempOutput);
                            return tempOutput;
                        }
                        else
                        {
                            // Other results are PNG-encoded in memory. This lossless hand-off lets
                            // SkiaSharp do the resampling.
                            bytesToSkia = warped.ToBytes(".png");
                        }
                    }
                }
            }

            // 2. High-quality Resampling and Padding with SkiaSharp
            using (var codec = SKCodec.Create(new MemoryStream(bytesToSkia)))
            {
                // SKBitmap.Decode returns null rather than throwing when decoding fails, hence the
                // explicit check.
                using (var original = SKBitmap.Decode(codec))
                {
                    if (original == null)
                        throw new InvalidOperationException("Failed to decode processed image bytes in SkiaSharp.");

                    int targetWidth = 2480;
                    // The height follows the aspect ratio and is truncated. Example: a 1000x1400
                    // result gives ratio 1.4 and a target of 2480x3472.
                    double ratio = (double)original.Height / original.Width;
                    int targetHeight = (int)(targetWidth * ratio);

                    // Resize with high-quality filtering
                    using (SKBitmap resized = new SKBitmap(targetWidth, targetHeight))
                    {
                        // High filter quality resamples the whole image into the fixed-width
                        // bitmap, whichever direction it is scaled.
                        original.ScalePixels(resized, SKFilterQuality.High);

                        // Add white padding
                        int paddedWidth = targetWidth + paddingPixels * 2;
                        // Example: with the default padding of 100 and a height of 3472, the
                        // canvas is 2680x3672.
                        int paddedHeight = targetHeight + paddingPixels * 2;

                        using (var surface = SKSurface.Create(new SKImageInfo(paddedWidth, paddedHeight)))
                        {
                            using (var canvas = surface.Canvas)
                            {
                                // Clearing to white before drawing is what makes the border white;
                                // the resized image is drawn inset by paddingPixels on the left
                                // and top.
                                canvas.Clear(SKColors.White);
                                canvas.DrawBitmap(resized, paddingPixels, paddingPixels);
                                canvas.Flush();

                                // The snapshot captures the canvas after Flush, so the PNG holds
                                // both the border and the drawn image.
                                using (var image = surface.Snapshot())
                                using (var data = image.Encode(SKEncodedImageFormat.Png, 90))
                                {
                                    using (var stream = File.OpenWrite(tempOutput))
                                    {
                                        data.SaveTo(stream);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Both successful exits call SaveDebugCopy after the output file is fully written, so
            // the copy never sees a partial file.
            SaveDebugCopy(tempOutput);
            return tempOutput;
        }

        /// <summary>
        /// Copies the output to debug_images/last_processed_omr.png under the application base
        /// directory, replacing the previous copy. Any exception is logged and swallowed, so a
        /// failed copy never stops ProcessImage from returning its result.
        /// </summary>
        private static void SaveDebugCopy(string tempOutputPath)
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string debugDir = Path.Combine(baseDir, "debug_images");
                if (!Directory.Exists(debugDir))
                {
                    Directory.CreateDirectory(debugDir);
                }

                string debugPath = Path.Combine(debugDir, "last_processed_omr.png");
                if (File.Exists(debugPath))
                {
                    File.Delete(debugPath);
                }
                // The overwrite flag also replaces an existing target, including one recreated
                // between the delete and this copy.
                File.Copy(tempOutputPath, debugPath, true);
                Logger.Log("[DEBUG] Processed OMR image saved for developer inspection: " + debugPath);
            }
            catch (Exception ex)
            {
                Logger.Log("[DEBUG] Failed to save copy to debug directory: " + ex.Message);
            }
        }

        /// <summary>
        /// Searches one corner crop of the downscaled image for a square, mostly filled mark and
        /// keeps the one nearest the named corner. Returns its centre and mean side length in
        /// original-image pixels, computed as (crop coordinate + offset) / scale, or null when
        /// nothing qualifies. minSide and maxSide are side limits in processing pixels.
        /// </summary>
        private static (Point2f Center, float Size)? FindCornerAnchorInRegion(Mat crop, string cornerName, double scale, int offsetX, int offsetY, double minSide, double maxSide)
        {
            int cropW = crop.Width;
            int cropH = crop.Height;

            using (Mat blurred = new Mat())
            {
                // A 5x5 blur suppresses speckle so noise pixels do not form tiny contours after
                // thresholding.
                Cv2.GaussianBlur(crop, blurred, new Size(5, 5), 0, 0, BorderTypes.Reflect101);
                var cornerCandidates = new List<(Point2f Center, float OutputSize, double Distance)>();

                // Each C value is one adaptive-threshold pass. A pixel becomes foreground when it
                // is darker than its 21x21 Gaussian-weighted local mean minus C, so a small C also
                // catches faint marks and a large C only catches strong ones. Candidates from
                // every pass go into one list.
                foreach (int C in new[] { 8, 4, 12, 2, 16 })
                {
                    using (Mat thresh = new Mat())
                    {
                        Cv2.AdaptiveThreshold(blurred, thresh, 255, AdaptiveThresholdTypes.GaussianC, ThresholdTypes.BinaryInv, 21, C);
                        // RetrievalModes.List returns nested contours as well as outer ones, so a
                        // mark inside a printed frame or box is still found.
                        Cv2.FindContours(thresh, out Point[][] contours, out _, RetrievalModes.List, ContourApproximationModes.ApproxSimple);

                        foreach (var contour in contours)
                        {
                            double area = Cv2.ContourArea(contour);
                            // The area must lie between minSide² and 2·maxSide². Example: a
                            // 1500x2121 processing image gives minSide 12 and maxSide 120, so
                            // areas from 144 to 28800 pass.
                            if (area < minSide * minSide || area > (maxSide * maxSide * 2.0))
                                continue;

                            RotatedRect rotRect = Cv2.MinAreaRect(contour);
                            float longSide = Math.Max(rotRect.Size.Width, rotRect.Size.Height);
                            float shortSide = Math.Min(rotRect.Size.Width, rotRect.Size.Height);

                            // The mark must be close to square: the short side is at least
                            // minSide, the long side at most maxSide, and their ratio at most 1.4.
                            if (shortSide < minSide || longSide > maxSide || (longSide / shortSide > 1.4))
                                continue;

                            double rectArea = rotRect.Size.Width * rotRect.Size.Height;
                            // The contour must fill at least 72% of its rotated bounding
                            // rectangle. A solid square is near 100% and a circle about 79%, while
                            // a triangle (50%) or an L shape is rejected.
                            if (rectArea > 0 && (area / rectArea) < 0.72)
                                continue;

                            // The score is the city-block distance from the mark's centre to the
                            // named corner of the crop. Example for TR in a 675-wide crop: a
                            // centre at (600, 50) scores 75 + 50 = 125. Any other name leaves the
                            // score at 0 for every candidate.
                            double distanceToCorner = 0;
                            float cx = rotRect.Center.X;
                            float cy = rotRect.Center.Y;

                            if (cornerName == "TL")
                            {
                                distanceToCorner = cx + cy;
                            }
                            else if (cornerName == "TR")
                            {
                                distanceToCorner = (cropW - cx) + cy;
                            }
                            else if (cornerName == "BL")
                            {
                                distanceToCorner = cx + (cropH - cy);
                            }
                            else if (cornerName == "BR")
                            {
                                distanceToCorner = (cropW - cx) + (cropH - cy);
                            }

                            // The mean of the two sides serves as the mark's size.
                            float outputSize = (longSide + shortSide) / 2f;

                            // Centres closer than minSide on both axes count as the same mark,
                            // seen in another threshold pass or as a nested contour. Only the
                            // entry nearer the corner is kept.
                            bool alreadyFound = false;
                            for (int i = 0; i < cornerCandidates.Count; i++)
                            {
                                var c = cornerCandidates[i];
                                if (Math.Abs(c.Center.X - rotRect.Center.X) < minSide && Math.Abs(c.Center.Y - rotRect.Center.Y) < minSide)
                                {
                                    alreadyFound = true;
                                    if (distanceToCorner < c.Distance)
                                    {
                                        cornerCandidates[i] = (rotRect.Center, outputSize, distanceToCorner);
                                    }
                                    break;
                                }
                            }

                            if (!alreadyFound)
                            {
                                cornerCandidates.Add((rotRect.Center, outputSize, distanceToCorner));
                            }
                        }
                    }
                }

                if (cornerCandidates.Count == 0)
                {
                    return null;
                }

                // The candidate nearest the corner wins; OrderBy is stable, so on a tie the
                // earliest found is kept.
                var bestCandidate = cornerCandidates.OrderBy(c => c.Distance).First();

                // Example: with scale 0.6, crop offset 825 and a crop-local x of 600, the
                // original-image x is (600 + 825) / 0.6 = 2375.
                float absX = (float)((bestCandidate.Center.X + offsetX) / scale);
                float absY = (float)((bestCandidate.Center.Y + offsetY) / scale);
                float absSize = (float)(bestCandidate.OutputSize / scale);

                return (new Point2f(absX, absY), absSize);
            }
        }

        /// <summary>
        /// Returns a new 2480x3508 Mat, owned by the caller, in which the four anchor centres map
        /// to fixed points 120 px inside the page edges. Returns null when fewer than three anchors
        /// are found, when no triple of three anchors forms a plausible right angle, or when any
        /// resulting edge is shorter than 35% of the image width or height.
        /// </summary>
        private static Mat DetectAndWarpCornerAnchors(Mat gray)
        {
            int srcW = gray.Width;
            int srcH = gray.Height;

            // 1. Target scale to accelerate contour calculations
            double processingScale = 1.0;
            int targetMaxDim = 1500;
            Mat procGray;
            // Only the width decides downscaling. Example: a 2480x3508 input gives scale 0.6048
            // and a 1500x2121 processing image, which speeds up contour work.
            if (srcW > targetMaxDim)
            {
                processingScale = (double)targetMaxDim / srcW;
                int newH = (int)(srcH * processingScale);
                procGray = new Mat();
                Cv2.Resize(gray, procGray, new Size(targetMaxDim, newH), 0, 0, InterpolationFlags.Area);
            }
            else
            {
                // Cloning in the small case lets the using block below dispose procGray on both
                // branches without disposing the caller's gray.
                procGray = gray.Clone();
            }

            using (procGray)
            {
                int procW = procGray.Width;
                int procH = procGray.Height;

                // Process only the corner regions
                int cropW = (int)(procW * 0.45);
                int cropH = (int)(procH * 0.45);

                // Anchor side limits are 0.8% and 8% of the shorter processing dimension.
                double minSide = Math.Min(procW, procH) * 0.008;
                double maxSide = Math.Min(procW, procH) * 0.08;
                // Anchors are returned in the coordinates of the original image

                (Point2f Center, float OutputSize)? tlAnchor = null;
                // A Mat built from a parent and a Rect is a view into the parent's pixels. The
                // crop origin is passed as the offset so results can be mapped back to full-image
                // coordinates.
                using (Mat cropTL = new Mat(procGray, new Rect(0, 0, cropW, cropH)))
                    tlAnchor = FindCornerAnchorInRegion(cropTL, "TL", processingScale, 0, 0, minSide, maxSide);

                (Point2f Center, float OutputSize)? trAnchor = null;
                using (Mat cropTR = new Mat(procGray, new Rect(procW - cropW, 0, cropW, cropH)))
                    trAnchor = FindCornerAnchorInRegion(cropTR, "TR", processingScale, procW - cropW, 0, minSide, maxSide);

                (Point2f Center, float OutputSize)? blAnchor = null;
                using (Mat cropBL = new Mat(procGray, new Rect(0, procH - cropH, cropW, cropH)))
                    blAnchor = FindCornerAnchorInRegion(cropBL, "BL", processingScale, 0, procH - cropH, minSide, maxSide);

                (Point2f Center, float OutputSize)? brAnchor = null;
                using (Mat cropBR = new Mat(procGray, new Rect(procW - cropW, procH - cropH, cropW, cropH)))
                    brAnchor = FindCornerAnchorInRegion(cropBR, "BR", processingScale, procW - cropW, procH - cropH, minSide, maxSide);

                Point2f? tl = tlAnchor?.Center;
                Point2f? tr = trAnchor?.Center;
                Point2f? br = brAnchor?.Center;
                Point2f? bl = blAnchor?.Center;

                var foundSizes = new List<float>();
                if (tlAnchor != null) foundSizes.Add(tlAnchor.Value.OutputSize);
                if (trAnchor != null) foundSizes.Add(trAnchor.Value.OutputSize);
                if (brAnchor != null) foundSizes.Add(brAnchor.Value.OutputSize);
                if (blAnchor != null) foundSizes.Add(blAnchor.Value.OutputSize);

                float baseOutputSize = foundSizes.Count > 0 ? foundSizes.Average() : 32f;

                int foundCount = (tl.HasValue ? 1 : 0) + (tr.HasValue ? 1 : 0) + (br.HasValue ? 1 : 0) + (bl.HasValue ? 1 : 0);
                // Three anchors are the minimum, because a fourth can only be inferred from three.
                if (foundCount < 3)
                {
                    return null;
                }

                Point2f finalTl = default;
                Point2f finalTr = default;
                Point2f finalBr = default;
                Point2f finalBl = default;
                // -1 means no corner set has been accepted yet; -2 means all four detected anchors
                // were accepted; 0 to 3 is the index, in srcPts order TL, TR, BR, BL, of the one
                // corner that was reconstructed.
                int reconstructedCornerIdx = -1;

                if (foundCount == 4)
                {
                    // Parallelogram check
                    Point2f v = new Point2f(tl.Value.X + br.Value.X - tr.Value.X, tl.Value.Y + br.Value.Y - tr.Value.Y);
                    // In a true rectangle BL equals TL + BR − TR. The detected BL must lie within
                    // 25 original pixels of that point. Otherwise the four-anchor case falls
                    // through to reconstruction, where any one of the four, including a wrongly
                    // detected one, can be replaced.
                    if (Dist(bl.Value, v) <= 25)
                    {
                        finalTl = tl.Value;
                        finalTr = tr.Value;
                        finalBr = br.Value;
                        finalBl = bl.Value;
                        reconstructedCornerIdx = -2;
                    }
                }

                if (reconstructedCornerIdx == -1)
                {
                    // Missing corner or cut-off anchor
                    double bestSkew = double.MaxValue;
                    int bestMissing = -1;
                    Point2f reconstructedCorner = default;

                    // Miss 3 (BL) -> BL = TL + BR - TR
                    if (tl.HasValue && tr.HasValue && br.HasValue)
                    {
                        // Each block below treats one anchor as the missing one and tests the
                        // right angle at the corner opposite it. Here the vertex is TR, with the
                        // top edge TL→TR and the right edge TR→BR. Example: TL (100,100), TR
                        // (2300,120), BR (2280,3300) gives BL = (100 + 2280 − 2300, 100 + 3300 −
                        // 120) = (80, 3280).
                        Point2f v1 = new Point2f(tr.Value.X - tl.Value.X, tr.Value.Y - tl.Value.Y);
                        Point2f v2 = new Point2f(br.Value.X - tr.Value.X, br.Value.Y - tr.Value.Y);
                        double l1 = Math.Sqrt(v1.X * v1.X + v1.Y * v1.Y);
                        double l2 = Math.Sqrt(v2.X * v2.X + v2.Y * v2.Y);
                        // The horizontal edge must span at least 35% of the image width and the
                        // vertical edge at least 35% of its height, so that marks lying close
                        // together cannot define a page.
                        if (l1 >= srcW * 0.35 && l2 >= srcH * 0.35)
                        {
                            // c is the absolute cosine of the angle between the two edges; below
                            // 0.08 means the angle is within about 4.6° of 90°. r is the
                            // long-to-short edge ratio and must be at most 1.85.
                            double c = Math.Abs(v1.X * v2.X + v1.Y * v2.Y) / (l1 * l2);
                            double r = Math.Max(l1, l2) / Math.Min(l1, l2);
                            if (c < 0.08 && r >= 1.0 && r <= 1.85)
                            {
                                // The orientation test requires TR to be right of TL and BR to be
                                // below TR, so a mirrored or rotated set of points cannot pass.
                                if (tr.Value.X > tl.Value.X && br.Value.Y > tr.Value.Y)
                                {
                                    // Among all passing triples, the one closest to a right angle,
                                    // meaning the lowest c, decides which corner is rebuilt.
                                    if (c < bestSkew)
                                    {
                                        bestSkew = c;
                                        bestMissing = 3;
                                        reconstructedCorner = new Point2f(tl.Value.X + br.Value.X - tr.Value.X, tl.Value.Y + br.Value.Y - tr.Value.Y);
                                    }
                                }
                            }
                        }
                    }

                    // Miss 2 (BR) -> BR = TR + BL - TL
                    if (tl.HasValue && tr.HasValue && bl.HasValue)
                    {
                        // Vertex TL: the top edge runs to TR and the left edge runs to BL, and BR
                        // is rebuilt as TR + BL − TL.
                        Point2f v1 = new Point2f(tr.Value.X - tl.Value.X, tr.Value.Y - tl.Value.Y);
                        Point2f v2 = new Point2f(bl.Value.X - tl.Value.X, bl.Value.Y - tl.Value.Y);
                        double l1 = Math.Sqrt(v1.X * v1.X + v1.Y * v1.Y);
                        double l2 = Math.Sqrt(v2.X * v2.X + v2.Y * v2.Y);
                        if (l1 >= srcW * 0.35 && l2 >= srcH * 0.35)
                        {
                            double c = Math.Abs(v1.X * v2.X + v1.Y * v2.Y) / (l1 * l2);
                            double r = Math.Max(l1, l2) / Math.Min(l1, l2);
                            if (c < 0.08 && r >= 1.0 && r <= 1.85)
                            {
                                if (tr.Value.X > tl.Value.X && bl.Value.Y > tl.Value.Y)
                                {
                                    if (c < bestSkew)
                                    {
                                        bestSkew = c;
                                        bestMissing = 2;
                                        reconstructedCorner = new Point2f(tr.Value.X + bl.Value.X - tl.Value.X, tr.Value.Y + bl.Value.Y - tl.Value.Y);
                                    }
                                }
                            }
                        }
                    }

                    // Miss 1 (TR) -> TR = TL + BR - BL
                    if (tl.HasValue && bl.HasValue && br.HasValue)
                    {
                        // Vertex BL: v1 is the left edge up to TL and v2 the bottom edge to BR.
                        // The length checks are therefore swapped: l2 is compared with the width
                        // and l1 with the height.
                        Point2f v1 = new Point2f(tl.Value.X - bl.Value.X, tl.Value.Y - bl.Value.Y);
                        Point2f v2 = new Point2f(br.Value.X - bl.Value.X, br.Value.Y - bl.Value.Y);
                        double l1 = Math.Sqrt(v1.X * v1.X + v1.Y * v1.Y);
                        double l2 = Math.Sqrt(v2.X * v2.X + v2.Y * v2.Y);
                        if (l2 >= srcW * 0.35 && l1 >= srcH * 0.35)
                        {
                            double c = Math.Abs(v1.X * v2.X + v1.Y * v2.Y) / (l1 * l2);
                            double r = Math.Max(l1, l2) / Math.Min(l1, l2);
                            if (c < 0.08 && r >= 1.0 && r <= 1.85)
                            {
                                if (br.Value.X > bl.Value.X && bl.Value.Y > tl.Value.Y)
                                {
                                    if (c < bestSkew)
                                    {
                                        bestSkew = c;
                                        bestMissing = 1;
                                        reconstructedCorner = new Point2f(tl.Value.X + br.Value.X - bl.Value.X, tl.Value.Y + br.Value.Y - bl.Value.Y);
                                    }
                                }
                            }
                        }
                    }

                    // Miss 0 (TL) -> TL = TR + BL - BR
                    if (tr.HasValue && br.HasValue && bl.HasValue)
                    {
                        // Vertex BR: v1 runs up to TR and v2 runs left to BL. TL is rebuilt as TR
                        // + BL − BR.
                        Point2f v1 = new Point2f(tr.Value.X - br.Value.X, tr.Value.Y - br.Value.Y);
                        Point2f v2 = new Point2f(bl.Value.X - br.Value.X, bl.Value.Y - br.Value.Y);
                        double l1 = Math.Sqrt(v1.X * v1.X + v1.Y * v1.Y);
                        double l2 = Math.Sqrt(v2.X * v2.X + v2.Y * v2.Y);
                        if (l2 >= srcW * 0.35 && l1 >= srcH * 0.35)
                        {
                            double c = Math.Abs(v1.X * v2.X + v1.Y * v2.Y) / (l1 * l2);
                            double r = Math.Max(l1, l2) / Math.Min(l1, l2);
                            if (c < 0.08 && r >= 1.0 && r <= 1.85)
                            {
                                if (br.Value.X > bl.Value.X && br.Value.Y > tr.Value.Y)
                                {
                                    if (c < bestSkew)
                                    {
                                        bestSkew = c;
                                        bestMissing = 0;
                                        reconstructedCorner = new Point2f(tr.Value.X + bl.Value.X - br.Value.X, tr.Value.Y + bl.Value.Y - br.Value.Y);
                                    }
                                }
                            }
                        }
                    }

                    // No triple passed the angle, length, ratio and orientation tests, so the
                    // anchors cannot be trusted.
                    if (bestMissing == -1)
                    {
                        return null;
                    }

                    if (bestMissing == 3)
                    {
                        finalTl = tl.Value;
                        finalTr = tr.Value;
                        finalBr = br.Value;
                        finalBl = reconstructedCorner;
                        reconstructedCornerIdx = 3;
                        Logger.Log($"[ImagePipeline] Reconstructed missing/cutoff Bottom-Left (BL) corner anchor at ({finalBl.X:F1}, {finalBl.Y:F1}) via parallelogram geometry (ortho error: {bestSkew:F4}).");
                    }
                    else if (bestMissing == 2)
                    {
                        finalTl = tl.Value;
                        finalTr = tr.Value;
                        finalBl = bl.Value;
                        finalBr = reconstructedCorner;
                        reconstructedCornerIdx = 2;
                        Logger.Log($"[ImagePipeline] Reconstructed missing/cutoff Bottom-Right (BR) corner anchor at ({finalBr.X:F1}, {finalBr.Y:F1}) via parallelogram geometry (ortho error: {bestSkew:F4}).");
                    }
                    else if (bestMissing == 1)
                    {
                        finalTl = tl.Value;
                        finalBl = bl.Value;
                        finalBr = br.Value;
                        finalTr = reconstructedCorner;
                        reconstructedCornerIdx = 1;
                        Logger.Log($"[ImagePipeline] Reconstructed missing/cutoff Top-Right (TR) corner anchor at ({finalTr.X:F1}, {finalTr.Y:F1}) via parallelogram geometry (ortho error: {bestSkew:F4}).");
                    }
                    else if (bestMissing == 0)
                    {
                        finalTr = tr.Value;
                        finalBr = br.Value;
                        finalBl = bl.Value;
                        finalTl = reconstructedCorner;
                        reconstructedCornerIdx = 0;
                        Logger.Log($"[ImagePipeline] Reconstructed missing/cutoff Top-Left (TL) corner anchor at ({finalTl.X:F1}, {finalTl.Y:F1}) via parallelogram geometry (ortho error: {bestSkew:F4}).");
                    }
                }

                // This is the only size check on the accepted four-anchor path. Every edge of the
                // final quadrilateral must be at least 35% of the full image width or height.
                double minDim = srcW * 0.35;
                double minDimV = srcH * 0.35;
                if (Dist(finalTl, finalTr) < minDim ||
                    Dist(finalBl, finalBr) < minDim ||
                    Dist(finalTl, finalBl) < minDimV ||
                    Dist(finalTr, finalBr) < minDimV)
                {
                    return null;
                }

                // Perspective transformation to the canonical A4 page size
                float canonicalW = 2480f;
                float canonicalH = 3508f;
                float canonicalMargin = 120f; // 120px canonical padding to prevent edge cutoff

                float targetBoxSize = 100f;
                float minOffset = canonicalMargin;

                Point2f[] srcPts = new Point2f[] { finalTl, finalTr, finalBr, finalBl };
                Point2f[] dstPts = new Point2f[]
                {
                    new Point2f(minOffset, minOffset),
                    new Point2f(canonicalW - minOffset, minOffset),
                    new Point2f(canonicalW - minOffset, canonicalH - minOffset),
                    new Point2f(minOffset, canonicalH - minOffset)
                };

                using (Mat transform = Cv2.GetPerspectiveTransform(srcPts, dstPts))
                {
                    Mat warped = new Mat();
                    // The warp reads gray at full resolution, because the anchor points are
                    // already in original coordinates. Areas outside the source are filled with
                    // white.
                    Cv2.WarpPerspective(gray, warped, transform, new Size((int)canonicalW, (int)canonicalH), InterpolationFlags.Linear, BorderTypes.Constant, new Scalar(255, 255, 255));

                    // An anchor centre within 4.5% of the image width from any edge is treated as
                    // cut off by the frame. Example: a 2480-wide image gives a margin of 111.6 px.
                    float reflectionEdgeMargin = (float)(srcW * 0.045);
                    for (int i = 0; i < 4; i++)
                    {
                        bool isReconstructed = (i == reconstructedCornerIdx);
                        bool isCutOff = (srcPts[i].X <= reflectionEdgeMargin || srcPts[i].Y <= reflectionEdgeMargin ||
                                         (srcW - srcPts[i].X) <= reflectionEdgeMargin || (srcH - srcPts[i].Y) <= reflectionEdgeMargin);

                        // A fresh solid box is drawn at the corner's destination when that corner
                        // was rebuilt or lies at the image border, so later stages find a complete
                        // square anchor there.
                        if (isReconstructed || isCutOff)
                        {
                            DrawAnchorBox(warped, dstPts[i], targetBoxSize);
                            Logger.Log($"[ImagePipeline] Synthesized reference anchor box at dstPts[{i}] ({dstPts[i].X:F1}, {dstPts[i].Y:F1}), size={targetBoxSize}px (Reconstructed: {isReconstructed}, CutOffBorder: {isCutOff})");
                        }
                    }

                    return warped;
                }
            }
        }

        /// <summary>
        /// Paints a white square with a 25 px margin, then a solid black square of the given size
        /// centred on center; the top-left is clamped at 0. Example: center (120,120) and size 100
        /// give a white rect at (45,45) of 150x150 and a black rect at (70,70) of 100x100.
        /// </summary>
        private static void DrawAnchorBox(Mat img, Point2f center, float size)
        {
            int spread = (int)(size / 2f);
            int absX = Math.Max(0, (int)center.X - spread);
            int absY = Math.Max(0, (int)center.Y - spread);
            int absW = (int)size;
            int padding = 25;

            // White padding box
            Cv2.Rectangle(img, new Rect(Math.Max(0, absX - padding), Math.Max(0, absY - padding), absW + 2 * padding, absW + 2 * padding), new Scalar(255), -1);
            // Solid Black anchor box
            Cv2.Rectangle(img, new Rect(absX, absY, absW, absW), new Scalar(0), -1);
        }

        /// <summary>
        /// Returns a new Mat owned by the caller. A successful anchor warp wins; next comes a warp
        /// of the largest four-cornered contour; and in every other case DeskewFallback runs on the
        /// original src.
        /// </summary>
        private static Mat ApplyPerspectiveWarpAndDeskew(Mat src)
        {
            using (Mat gray = new Mat())
            {
                // ProcessImage passes single-channel input, but three-channel input is also
                // converted here.
                if (src.Channels() >= 3)
                    Cv2.CvtColor(src, gray, ColorConversionCodes.BGR2GRAY);
                else
                    src.CopyTo(gray);

                // Try corner anchor boxes first (takes precedence over page border)
                Mat anchored = DetectAndWarpCornerAnchors(gray);
                if (anchored != null) return anchored;

                double processingScale = 1.0;
                // The page-outline search works at width 1000 at most, with scale recorded so
                // corners can be mapped back.
                int targetMaxDim = 1000;

                using (Mat procGray = new Mat())
                {
                    if (gray.Width > targetMaxDim)
                    {
                        processingScale = (double)targetMaxDim / gray.Width;
                        int newH = (int)(gray.Height * processingScale);
                        Cv2.Resize(gray, procGray, new Size(targetMaxDim, newH), 0, 0, InterpolationFlags.Area);
                    }
                    else
                    {
                        gray.CopyTo(procGray);
                    }

                    using (Mat blurred = new Mat())
                    {
                        Cv2.GaussianBlur(procGray, blurred, new Size(5, 5), 0, 0, BorderTypes.Reflect101);

                        using (Mat thresh = new Mat())
                        {
                            // MeanC with an 11-pixel block and C = 2 marks local dark edges.
                            // External retrieves only outermost contours, so the page outline is
                            // not split up by its contents.
                            Cv2.AdaptiveThreshold(blurred, thresh, 255, AdaptiveThresholdTypes.MeanC, ThresholdTypes.BinaryInv, 11, 2);
                            Cv2.FindContours(thresh, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

                            if (contours.Length > 0)
                            {
                                var largest = contours.Select((c, i) => new { Contour = c, Area = Cv2.ContourArea(c), Index = i })
                                                      .OrderByDescending(x => x.Area)
                                                      .FirstOrDefault();
                                double imageArea = procGray.Width * procGray.Height;
                                // The largest outer contour must cover more than 15% of the
                                // processing image before it is taken as a page.
                                if (largest != null && largest.Area > imageArea * 0.15)
                                {
                                    double perimeter = Cv2.ArcLength(largest.Contour, true);
                                    // The outline is simplified with a tolerance of 2% of its
                                    // perimeter, and only a result with exactly four vertices is
                                    // used.
                                    Point[] approx = Cv2.ApproxPolyDP(largest.Contour, 0.02 * perimeter, true);

                                    if (approx.Length == 4)
                                    {
                                        // Corners are divided by the scale, with truncation to
                                        // whole pixels, to return them to src coordinates.
                                        Point[] scaledPts = approx.Select(p => new Point((int)(p.X / processingScale), (int)(p.Y / processingScale))).ToArray();
                                        return WarpPerspective4Point(src, scaledPts);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return DeskewFallback(src);
        }

        /// <summary>
        /// Maps four corners onto an upright rectangle. Its width is the longer of the top and
        /// bottom edges and its height the longer of the left and right edges, so the output size
        /// depends on the input. No border value is given, so uncovered pixels take OpenCV's
        /// default constant of 0.
        /// </summary>
        private static Mat WarpPerspective4Point(Mat src, Point[] pts)
        {
            Point2f[] orderedPts = OrderPoints(pts);
            Point2f tl = orderedPts[0];
            Point2f tr = orderedPts[1];
            Point2f br = orderedPts[2];
            Point2f bl = orderedPts[3];

            float width = (float)Math.Sqrt(Math.Pow(br.X - bl.X, 2) + Math.Pow(br.Y - bl.Y, 2));
            float widthB = (float)Math.Sqrt(Math.Pow(tr.X - tl.X, 2) + Math.Pow(tr.Y - tl.Y, 2));
            // Each length is truncated before comparison. Example: edges of 1800.7 and 1795.2 give
            // a width of 1800.
            int maxWidth = Math.Max((int)width, (int)widthB);

            float height = (float)Math.Sqrt(Math.Pow(tr.X - br.X, 2) + Math.Pow(tr.Y - br.Y, 2));
            float heightB = (float)Math.Sqrt(Math.Pow(tl.X - bl.X, 2) + Math.Pow(tl.Y - bl.Y, 2));
            int maxHeight = Math.Max((int)height, (int)heightB);

            Point2f[] dstPts = new Point2f[]
            {
                new Point2f(0, 0),
                new Point2f(maxWidth - 1, 0),
                new Point2f(maxWidth - 1, maxHeight - 1),
                new Point2f(0, maxHeight - 1)
            };

            using (Mat transform = Cv2.GetPerspectiveTransform(orderedPts, dstPts))
            {
                Mat warped = new Mat();
                Cv2.WarpPerspective(src, warped, transform, new Size(maxWidth, maxHeight));
                return warped;
            }
        }

        /// <summary>
        /// Orders corners as TL, TR, BR, BL. The smallest x+y is TL, the largest is BR, the
        /// smallest y−x is TR and the largest is BL. Example: (10,10), (900,20), (910,1300),
        /// (5,1290) give sums 20, 920, 2210, 1295 and differences 0, −880, 390, 1285. On equal
        /// values IndexOf takes the first point.
        /// </summary>
        private static Point2f[] OrderPoints(Point[] pts)
        {
            Point2f[] rect = new Point2f[4];
            int[] sum = pts.Select(p => p.X + p.Y).ToArray();
            int[] diff = pts.Select(p => p.Y - p.X).ToArray();

            int tlIdx = Array.IndexOf(sum, sum.Min());
            int brIdx = Array.IndexOf(sum, sum.Max());
            int trIdx = Array.IndexOf(diff, diff.Min());
            int blIdx = Array.IndexOf(diff, diff.Max());

            rect[0] = new Point2f(pts[tlIdx].X, pts[tlIdx].Y); // TL
            rect[1] = new Point2f(pts[trIdx].X, pts[trIdx].Y); // TR
            rect[2] = new Point2f(pts[brIdx].X, pts[brIdx].Y); // BR
            rect[3] = new Point2f(pts[blIdx].X, pts[blIdx].Y); // BL

            return rect;
        }

        /// <summary>
        /// Rotates src upright about the centre of the tightest rotated rectangle that holds all
        /// dark pixels. Always returns a new Mat: a clone when nothing is found or the tilt is
        /// under 0.5°, otherwise a same-size rotation.
        /// </summary>
        private static Mat DeskewFallback(Mat src)
        {
            using (Mat gray = new Mat())
            {
                if (src.Channels() >= 3)
                    Cv2.CvtColor(src, gray, ColorConversionCodes.BGR2GRAY);
                else
                    src.CopyTo(gray);

                double processingScale = 1.0;
                int targetMaxDim = 1000;

                using (Mat procGray = new Mat())
                {
                    if (gray.Width > targetMaxDim)
                    {
                        processingScale = (double)targetMaxDim / gray.Width;
                        int newH = (int)(gray.Height * processingScale);
                        Cv2.Resize(gray, procGray, new Size(targetMaxDim, newH), 0, 0, InterpolationFlags.Area);
                    }
                    else
                    {
                        gray.CopyTo(procGray);
                    }

                    using (Mat binaryInv = new Mat())
                    {
                        // Otsu chooses the threshold automatically, and BinaryInv makes ink
                        // nonzero so FindNonZero collects ink pixel coordinates.
                        Cv2.Threshold(procGray, binaryInv, 0, 255, ThresholdTypes.BinaryInv | ThresholdTypes.Otsu);

                        Mat coords = new Mat();
                        Cv2.FindNonZero(binaryInv, coords);

                        // A blank page has no ink pixels and so no angle to measure.
                        if (coords.Empty())
                        {
                            coords.Dispose();
                            return src.Clone();
                        }

                        RotatedRect minAreaRect = Cv2.MinAreaRect(coords);
                        coords.Dispose();

                        float angle = minAreaRect.Angle;
                        // The rectangle angle is folded into −45..45 so that the smallest
                        // correction is applied. Example: −88 becomes 2, and 60 becomes −30.
                        if (angle < -45)
                            angle = 90 + angle;
                        else if (angle > 45)
                            angle = angle - 90;

                        if (Math.Abs(angle) < 0.5)
                            return src.Clone();

                        // Uniform scaling leaves the angle unchanged, but the centre must be
                        // divided by the scale to reach src coordinates.
                        Point2f center = new Point2f((float)((double)minAreaRect.Center.X / processingScale), (float)((double)minAreaRect.Center.Y / processingScale));
                        using (Mat rotMat = Cv2.GetRotationMatrix2D(center, angle, 1.0))
                        {
                            Mat rotated = new Mat();
                            // The output keeps src's size, so corners rotated outside the frame
                            // are cut off; uncovered areas are filled with white.
                            Cv2.WarpAffine(src, rotated, rotMat, src.Size(), InterpolationFlags.Linear, BorderTypes.Constant, new Scalar(255, 255, 255));
                            return rotated;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles camera photos in colour. It takes the largest square-ish blob in each image
        /// quadrant as an anchor and warps only when all four quadrants have one. The output size
        /// comes from the anchor distances and is then resized to width 2480 with a white border,
        /// 150 px by default. Throws on a missing or undecodable input.
        /// </summary>
        public static string ProcessMobileImage(string inputPath, int paddingPixels = 150)
        {
            if (!File.Exists(inputPath))
                throw new FileNotFoundException("Input image not found: " + inputPath);

            string tempOutput = Path.Combine(Path.GetTempPath(), $"omr_mobile_{Guid.NewGuid()}.png");

            // 1. Decode with SkiaSharp to ensure robust alpha flattening and color space compatibility
            Mat srcColor;
            using (var skBitmap = SKBitmap.Decode(inputPath))
            {
                if (skBitmap == null)
                    throw new InvalidOperationException("SkiaSharp failed to decode mobile image.");

                // Re-encoding at PNG quality 100 keeps the pixels lossless while handing them to
                // OpenCV, and ImreadModes.Color yields three BGR channels.
                using var pngData = skBitmap.Encode(SKEncodedImageFormat.Png, 100);
                var pngBytes = pngData.ToArray();
                srcColor = Cv2.ImDecode(pngBytes, ImreadModes.Color);
            }

            // ImDecode reports failure with an empty Mat.
            if (srcColor == null || srcColor.Empty())
                throw new InvalidOperationException("OpenCV could not read mobile image.");

            using (srcColor)
            {
                int orig_w = srcColor.Width;
                int orig_h = srcColor.Height;

                double processingScale = 1.0;
                int targetMaxDim = 1500;
                Mat procColor;
                if (orig_w > targetMaxDim)
                {
                    processingScale = (double)targetMaxDim / orig_w;
                    procColor = new Mat();
                    // Like the scanner path, only the width decides downscaling to 1500; the
                    // height keeps the aspect ratio, truncated.
                    Cv2.Resize(srcColor, procColor, new Size(targetMaxDim, (int)(orig_h * processingScale)), 0, 0, InterpolationFlags.Area);
                }
                else
                {
                    procColor = srcColor.Clone();
                }

                using (procColor)
                {
                    int proc_w = procColor.Width;
                    int proc_h = procColor.Height;

                    using (Mat procGray = new Mat())
                    using (Mat blurred = new Mat())
                    {
                        Cv2.CvtColor(procColor, procGray, ColorConversionCodes.BGR2GRAY);
                        Cv2.GaussianBlur(procGray, blurred, new Size(5, 5), 0, 0, BorderTypes.Reflect101);

                        var cornerCandidatesMobile = new Dictionary<string, (Point2f Center, double Area)>();
                        // Up to four threshold passes; larger C admits fewer, darker pixels. The
                        // check at the top of the loop stops before the next pass once all four
                        // quadrants have a candidate.
                        foreach (int C in new[] { 8, 4, 12, 2 })
                        {
                            if (cornerCandidatesMobile.Count == 4) break;

                            using (Mat thresh = new Mat())
                            {
                                Cv2.AdaptiveThreshold(blurred, thresh, 255, AdaptiveThresholdTypes.GaussianC, ThresholdTypes.BinaryInv, 21, C);
                                // External contours only, so a mark's inner holes or nested shapes
                                // are not considered separately.
                                Cv2.FindContours(thresh, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

                                // The limits are 0.5% to 12% of the shorter side, and the area may
                                // reach 4·maxSide². Example: a 1500x2000 image gives areas from
                                // 56.25 to 129600.
                                double minSide = Math.Min(proc_w, proc_h) * 0.005;
                                double maxSide = Math.Min(proc_w, proc_h) * 0.12;
                                double minSideArea = minSide * minSide;
                                double maxSideArea = (maxSide * maxSide) * 4.0;

                                foreach (var contour in contours)
                                {
                                    double area = Cv2.ContourArea(contour);
                                    if (area < minSideArea || area > maxSideArea) continue;

                                    var rotRect = Cv2.MinAreaRect(contour);
                                    float longSide = Math.Max(rotRect.Size.Width, rotRect.Size.Height);
                                    float shortSide = Math.Min(rotRect.Size.Width, rotRect.Size.Height);

                                    // Elongation up to 3:1 is accepted to allow for camera
                                    // perspective; shortSide below 1 is rejected before the
                                    // division.
                                    if (shortSide < 1f || (longSide / shortSide) > 3.0) continue;

                                    // A fraction of 0.5 splits the image into quadrants. A centre
                                    // exactly on the vertical or horizontal midline belongs to no
                                    // quadrant.
                                    string region = GetCornerRegion(rotRect.Center, proc_w, proc_h, 0.5f);
                                    if (region != null)
                                    {
                                        // Each quadrant keeps the largest qualifying blob found in
                                        // any pass, with no preference for closeness to the
                                        // corner.
                                        if (!cornerCandidatesMobile.ContainsKey(region) || area > cornerCandidatesMobile[region].Area)
                                        {
                                            cornerCandidatesMobile[region] = (rotRect.Center, area);
                                        }
                                    }
                                }
                            }
                        }

                        Mat resultMat;
                        if (cornerCandidatesMobile.ContainsKey("TL") && cornerCandidatesMobile.ContainsKey("TR") &&
                            cornerCandidatesMobile.ContainsKey("BL") && cornerCandidatesMobile.ContainsKey("BR"))
                        {
                            // Scale anchors back to original coordinates
                            float backScale = (float)(1.0 / processingScale);
                            Point2f tl = ScalePt(cornerCandidatesMobile["TL"].Center, backScale);
                            Point2f tr = ScalePt(cornerCandidatesMobile["TR"].Center, backScale);
                            Point2f br = ScalePt(cornerCandidatesMobile["BR"].Center, backScale);
                            Point2f bl = ScalePt(cornerCandidatesMobile["BL"].Center, backScale);

                            // The output is sized from the longer of each pair of opposite anchor
                            // edges, with a margin of 4% of the width on every side. Example: a
                            // width of 2000 and height of 2800 give a padding of 80 and a
                            // 2160x2960 warp.
                            float anchorWidth = (float)Math.Max(Dist(tl, tr), Dist(bl, br));
                            float anchorHeight = (float)Math.Max(Dist(tl, bl), Dist(tr, br));

                            float padding = anchorWidth * 0.04f;
                            Point2f[] ordered = new[] { tl, tr, br, bl };
                            Point2f[] dest = new[]
                            {
                                new Point2f(padding, padding),
                                new Point2f(anchorWidth + padding, padding),
                                new Point2f(anchorWidth + padding, anchorHeight + padding),
                                new Point2f(padding, anchorHeight + padding)
                            };

                            int warpW = (int)(anchorWidth + 2 * padding);
                            int warpH = (int)(anchorHeight + 2 * padding);

                            using (Mat matrix = Cv2.GetPerspectiveTransform(ordered, dest))
                            {
                                resultMat = new Mat();
                                // The full-resolution colour image is warped, and pixels from
                                // outside the photo are filled with white.
                                Cv2.WarpPerspective(srcColor, resultMat, matrix, new Size(warpW, warpH), InterpolationFlags.Linear, BorderTypes.Constant, new Scalar(255, 255, 255));
                            }
                        }
                        else
                        {
                            // If any quadrant lacks a candidate, the unwarped photo is used whole.
                            resultMat = srcColor.Clone();
                        }

                        // The warped Mat is PNG-encoded for SkiaSharp and released immediately.
                        byte[] rectBytes = resultMat.ToBytes(".png");
                        resultMat.Dispose();

                        using (var skBitmap = SKBitmap.Decode(rectBytes))
                        {
                            if (skBitmap == null)
                                throw new InvalidOperationException("Failed to decode warped OMR image.");

                            int targetW = 2480;
                            // The height is scaled with the aspect ratio to match the fixed width
                            // of 2480 and is truncated.
                            int targetH = (int)((double)skBitmap.Height / skBitmap.Width * targetW);

                            using (SKBitmap resized = new SKBitmap(targetW, targetH))
                            {
                                skBitmap.ScalePixels(resized, SKFilterQuality.High);
                                // Example: the default padding of 150 gives a canvas width of 2480
                                // + 300 = 2780.
                                int paddedW = targetW + paddingPixels * 2;
                                int paddedH = targetH + paddingPixels * 2;

                                using (var surface = SKSurface.Create(new SKImageInfo(paddedW, paddedH)))
                                {
                                    using (var canvas = surface.Canvas)
                                    {
                                        canvas.Clear(SKColors.White);
                                        canvas.DrawBitmap(resized, paddingPixels, paddingPixels);
                                        canvas.Flush();

                                        using (var image = surface.Snapshot())
                                        using (var data = image.Encode(SKEncodedImageFormat.Png, 90))
                                        {
                                            using (var stream = File.OpenWrite(tempOutput))
                                            {
                                                data.SaveTo(stream);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Save persistent debug copy to base directory for developer inspection
            try
            {
                // These are the same steps as SaveDebugCopy. The copy overwrites
                // last_processed_omr.png, and any failure is only logged, so the returned path is
                // unaffected.
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string debugDir = Path.Combine(baseDir, "debug_images");
                if (!Directory.Exists(debugDir))
                {
                    Directory.CreateDirectory(debugDir);
                }

                string debugPath = Path.Combine(debugDir, "last_processed_omr.png");
                if (File.Exists(debugPath))
                {
                    File.Delete(debugPath);
                }
                File.Copy(tempOutput, debugPath, true);
                Logger.Log("[DEBUG] Processed OMR image saved for developer inspection: " + debugPath);
            }
            catch (Exception ex)
            {
                Logger.Log("[DEBUG] Failed to save copy to debug directory: " + ex.Message);
            }

            return tempOutput;
        }

        /// <summary>
        /// Returns TL, TR, BL or BR when the point lies within frac of the width from a side edge
        /// and within frac of the height from the top or bottom edge, otherwise null. If frac
        /// exceeds 0.5 the zones overlap, and the check order TL, TR, BL, BR decides which label
        /// wins.
        /// </summary>
        private static string GetCornerRegion(Point2f center, int w, int h, float frac)
        {
            float lx = w * frac;
            float ly = h * frac;
            bool left = center.X < lx;
            bool right = center.X > (w - lx);
            bool top = center.Y < ly;
            bool bottom = center.Y > (h - ly);

            if (top && left) return "TL";
            if (top && right) return "TR";
            if (bottom && left) return "BL";
            if (bottom && right) return "BR";
            return null;
        }

        /// <summary>
        /// Multiplies both coordinates by the same factor; ProcessMobileImage uses it to turn
        /// processing pixels back into original pixels.
        /// </summary>
        private static Point2f ScalePt(Point2f p, float s)
        {
            return new Point2f(p.X * s, p.Y * s);
        }

        /// <summary>
        /// Euclidean distance, used for the parallelogram tolerance, the minimum edge lengths and
        /// the sizes of the mobile output.
        /// </summary>
        private static double Dist(Point2f a, Point2f b)
        {
            return Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2));
        }
    }
}
