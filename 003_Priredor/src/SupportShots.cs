namespace Priredor
{
    /// <summary>
    /// The small screenshots a ticket can carry.
    /// </summary>
    public static class SupportShots
    {
        /// <summary>The most bytes a single shrunk shot may take.</summary>
        public const int MaxBytes = 45056;

        /// <summary>How many shots a ticket carries.</summary>
        public const int PerTicket = 3;

        /// <summary>
        /// Shrinks an image to JPEG, or returns null when it cannot or should not be attached.
        ///
        /// Tried at successively smaller sizes and lower qualities until something fits, so a
        /// busy screenshot attaches as a blurrier one rather than not at all.
        /// </summary>
        public static byte[] Shrink(byte[] data)
        {
            // An empty or missing byte array cannot hold a picture, so it is refused before any
            // decoding is attempted.
            if (data == null || data.Length == 0) return null;
            try
            {
                using (var stream = new System.IO.MemoryStream(data))
                using (var image = System.Drawing.Image.FromStream(stream))
                    return Shrink(image);
            }
            catch (System.ArgumentException) { return null; }
            catch (System.OutOfMemoryException) { return null; }
            catch (System.Runtime.InteropServices.ExternalException) { return null; }
        }

        public static byte[] Shrink(System.Drawing.Image image)
        {
            if (image == null || image.Width <= 0 || image.Height <= 0) return null;

            var codec = System.Linq.Enumerable.FirstOrDefault(
                System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders(),
                c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
            if (codec == null) return null;

            // Sides shrink from 1600 down to 480 pixels; scale is capped at 1.0, so a 1000x600
            // shot keeps its size for the first three passes and only shrinks at 800, to 800x480.
            foreach (var maxSide in new[] { 1600, 1280, 1024, 800, 640, 480 })
            {
                var scale = System.Math.Min(1.0, (double)maxSide / System.Math.Max(image.Width, image.Height));
                // Truncation can give 0 for a very thin image, so each side is held to at least
                // one pixel.
                var w = System.Math.Max(1, (int)(image.Width * scale));
                var h = System.Math.Max(1, (int)(image.Height * scale));

                // The 24-bit format has no alpha channel, matching what JPEG can store.
                using (var small = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                {
                    using (var g = System.Drawing.Graphics.FromImage(small))
                    {
                        // Screenshots often carry transparency; JPEG has none, and black behind
                        // the text they usually hold would make the picture hard to read.
                        g.Clear(System.Drawing.Color.White);
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(image, 0, 0, w, h);
                    }

                    // Every size is tried at qualities 75, 55 and 40 before moving to a smaller
                    // size, so sharpness drops before resolution does.
                    foreach (var quality in new long[] { 75, 55, 40 })
                    {
                        using (var parameters = new System.Drawing.Imaging.EncoderParameters(1))
                        using (var output = new System.IO.MemoryStream())
                        {
                            parameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                                System.Drawing.Imaging.Encoder.Quality, quality);
                            small.Save(output, codec, parameters);
                            if (output.Length <= MaxBytes) return output.ToArray();
                        }
                    }
                }
            }
            // Reached only when even 480 pixels at quality 40 exceeds MaxBytes (45056 bytes, 44
            // KB).
            return null;
        }
    }
}
