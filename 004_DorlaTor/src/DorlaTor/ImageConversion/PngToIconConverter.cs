/*
 * Turns an image stream into a single-image ICO file. The image is resized to a square, or to a
 * given width with proportional height, and encoded as PNG in memory. That PNG is then written
 * after a hand-built ICO header and one directory entry.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace DorlaTor.ImageConversion
{
    public static class PngToIconConverter
    {
        #region Public Methods and Operators

        /// <summary>
        /// Returns true once the icon has been written and flushed to output. The output stream is
        /// not closed here.
        /// </summary>
        public static bool ConvertToIcon(Stream input, Stream output, int size = 16, bool keepAspectRatio = false)
        {
            Image image = Image.FromStream(input);
            Bitmap sourceBitmap = (Bitmap)image;
            if (sourceBitmap == null)
            {
                return false;
            }

            int iconWidth = size;
            int iconHeight = size;
            if (keepAspectRatio)
            {
                iconWidth = size;
                // Integer division scales the height from the width. For example, a 200x100 image
                // at size 32 gives 100 * 32 / 200 = 16, so the result is 32x16.
                iconHeight = image.Height * size / image.Width;
            }

            Bitmap resizedBitmap = new Bitmap(image, new Size(iconWidth, iconHeight));
            if (resizedBitmap == null)
            {
                return false;
            }

            using (MemoryStream memoryStream = new MemoryStream())
            {
                resizedBitmap.Save(memoryStream, ImageFormat.Png);
                BinaryWriter binaryWriter = new BinaryWriter(output);
                if (output == null || binaryWriter == null)
                {
                    return false;
                }

                // The ICO header is six bytes: a reserved zero short, written here as two zero
                // bytes, then type 1 (icon) and an image count of 1.
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((short)1);
                binaryWriter.Write((short)1);
                // Width and height are stored as single bytes, so only their low eight bits are
                // kept. In ICO, a 0 in these fields stands for 256.
                binaryWriter.Write((byte)iconWidth);
                binaryWriter.Write((byte)iconHeight);
                // Colour count 0 (no palette), reserved 0, colour planes 0 and 32 bits per pixel
                // complete the 16-byte directory entry.
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((short)0);
                binaryWriter.Write((short)32);
                binaryWriter.Write((int)memoryStream.Length);
                // The image data starts at offset 22, the 6-byte header plus the 16-byte entry,
                // and the PNG bytes follow at once.
                binaryWriter.Write(22);
                binaryWriter.Write(memoryStream.ToArray());
                binaryWriter.Flush();
            }

            return true;
        }

        #endregion
    }
}
