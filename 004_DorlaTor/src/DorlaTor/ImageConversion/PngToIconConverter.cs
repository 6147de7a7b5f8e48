using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace DorlaTor.ImageConversion
{
    public static class PngToIconConverter
    {
        #region Public Methods and Operators

        /// <summary>
        /// Writes a single-image ICO that embeds the resized bitmap as PNG. The writer is not
        /// disposed, so output stays open for the caller.
        /// </summary>
        public static bool ConvertToIcon(Stream input, Stream output, int size = 16, bool keepAspectRatio = false)
        {
            Image image = Image.FromStream(input);
            Bitmap bitmap1 = (Bitmap)image;
            if (bitmap1 == null)
            {
                return false;
            }

            int num1 = size;
            int num2 = size;
            if (keepAspectRatio)
            {
                num1 = size;
                // Height follows width. For example, 200x100 at size 32 gives 32x16.
                num2 = image.Height * size / image.Width;
            }

            Bitmap bitmap2 = new Bitmap(image, new Size(num1, num2));
            if (bitmap2 == null)
            {
                return false;
            }

            using (MemoryStream memoryStream = new MemoryStream())
            {
                bitmap2.Save(memoryStream, ImageFormat.Png);
                BinaryWriter binaryWriter = new BinaryWriter(output);
                if (output == null || binaryWriter == null)
                {
                    return false;
                }

                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((short)1);
                binaryWriter.Write((short)1);
                // Dimensions are stored as single bytes, so 256 becomes 0, which ICO reads as 256.
                binaryWriter.Write((byte)num1);
                binaryWriter.Write((byte)num2);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((short)0);
                // 32 bits per pixel.
                binaryWriter.Write((short)32);
                binaryWriter.Write((int)memoryStream.Length);
                // Data offset: a 6-byte file header plus one 16-byte directory entry gives 22.
                binaryWriter.Write(22);
                binaryWriter.Write(memoryStream.ToArray());
                binaryWriter.Flush();
            }

            return true;
        }

        #endregion
    }
}
