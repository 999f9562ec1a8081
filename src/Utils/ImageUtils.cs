/*
 * Loads images from disk with their EXIF orientation applied to the pixels, and makes
 * white-bordered copies. Both loaders call FitImageOrientation right after FromFile. It rotates or
 * flips the bitmap in place and then resets the orientation tag to 1, so a second pass changes
 * nothing. AddWhitePadding writes its result as a new PNG in the temp folder and returns that
 * path.
 */
namespace TORLANIX.Utils
{
    public static class ImageUtils
    {
        /// <summary>
        /// The caller owns the returned image and must dispose it; GDI+ keeps the source file
        /// locked until then.
        /// </summary>
        public static System.Drawing.Image GetImageFromFile(string path)
        {
            var img = System.Drawing.Image.FromFile(path);
            FitImageOrientation(img);
            return img;
        }

        public static void FitImageOrientation(System.Drawing.Image image)
        {
            // Images without the tag, or with an empty tag value, are left exactly as loaded.
            if (image.PropertyIdList.Contains(0x0112)) // Exif Orientation Tag
            {
                var item = image.GetPropertyItem(0x0112);
                if (item == null || item.Value == null || item.Value.Length == 0) return;
                int orientationValue = item.Value[0];
                switch (orientationValue)
                {
                    case 2: image.RotateFlip(System.Drawing.RotateFlipType.RotateNoneFlipX); break;
                    case 3: image.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipNone); break;
                    case 4: image.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipX); break;
                    case 5: image.RotateFlip(System.Drawing.RotateFlipType.Rotate90FlipX); break;
                    case 6: image.RotateFlip(System.Drawing.RotateFlipType.Rotate90FlipNone); break;
                    case 7: image.RotateFlip(System.Drawing.RotateFlipType.Rotate270FlipX); break;
                    case 8: image.RotateFlip(System.Drawing.RotateFlipType.Rotate270FlipNone); break;
                    default: break;
                }
                // The tag is reset to 1 after the pixels are turned, so later readers and repeat
                // calls don't apply the rotation again. Value 1 and unknown codes reach the
                // default branch and only get the reset.
                item.Value[0] = 1;
                image.SetPropertyItem(item);
            }
        }

        public static string AddWhitePadding(string imagePath, int paddingPixels = 100)
        {
            using (var sourceImage = System.Drawing.Image.FromFile(imagePath))
            {
                FitImageOrientation(sourceImage);
                // The border goes on every side. An 800×600 source with the default 100 becomes a
                // 1000×800 canvas, with the picture drawn at (100, 100).
                int newW = sourceImage.Width + (paddingPixels * 2);
                int newH = sourceImage.Height + (paddingPixels * 2);
                var paddedImage = new System.Drawing.Bitmap(newW, newH);
                try
                {
                    using (var gfx = System.Drawing.Graphics.FromImage(paddedImage))
                    {
                        gfx.Clear(System.Drawing.Color.White);
                        gfx.DrawImage(sourceImage, paddingPixels, paddingPixels, sourceImage.Width, sourceImage.Height);
                    }
                    // A new GUID per call stops concurrent calls from overwriting each other's
                    // output. Nothing here deletes the returned file.
                    string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "omr_pad_" + System.Guid.NewGuid().ToString() + ".png");
                    paddedImage.Save(tempPath, System.Drawing.Imaging.ImageFormat.Png);
                    return tempPath;
                }
                finally
                {
                    paddedImage.Dispose();
                }
            }
        }
    }
}
