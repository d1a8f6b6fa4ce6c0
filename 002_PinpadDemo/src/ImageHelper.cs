/*
 * Turns a Bitmap into one int per pixel for a monochrome display. GetMonochromeData reads the
 * pixels with GetArgb and replaces each one with a gray level from 0 to 255. It can then dither
 * those levels to pure 0 or 255. Each array is row-major and width*height long, and every step
 * overwrites the same array in place.
 */
namespace PinpadDemo
{
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Runtime.InteropServices;

    internal class ImageHelper
    {
        /// <summary>
        /// Overwrites each packed pixel with its gray level and drops the top byte, so argb must
        /// hold at least width*height entries.
        /// </summary>
        public static void ConvertARGBToGrayscale(int[] argb, int width, int height)
        {
            int pixelCount = width * height;
            for (int i = 0; i < pixelCount; i++)
            {
                int red = (argb[i] >> 16) & 0xff;
                int green = (argb[i] >> 8) & 0xff;
                int blue = argb[i] & 0xff;
                // The weights 19, 38 and 7 sum to 64, so shifting right by 6 gives a weighted
                // average; for example, white (255,255,255) gives 255*64>>6 = 255.
                int gray = ((red * 19 + green * 38 + blue * 7) >> 6) & 0xff;
                argb[i] = gray;
            }
        }

        /// <summary>
        /// Sets each pixel to 0 or 255 in row-major order and pushes the rounding error onto
        /// unvisited neighbours, so later pixels are tested with their adjusted values.
        /// </summary>
        public static void DitherImageByFloydSteinberg(int[] grayscale, int width, int height)
        {
            int lastColumn = width - 1;
            int lastRow = height - 1;
            // The below-left, below and below-right neighbours get these shares in sixteenths,
            // matching dx = -1, 0, 1; the right neighbour gets the remaining 7.
            int[] weights = new int[] { 3, 5, 1 };
            int offset = 0;
            for (int y = 0; y < height; y++)
            {
                int x = 0;
                while (x < width)
                {
                    int error;
                    int value;
                    int pixel = grayscale[offset];
                    if (pixel < 128)
                    {
                        grayscale[offset] = 0;
                        // For example, a pixel of 100 becomes 0 with an error of 100, so its right
                        // neighbour gains 700/16 = 43 after integer division.
                        error = pixel - 0;
                    }
                    else
                    {
                        grayscale[offset] = 0xff;
                        error = pixel - 0xff;
                    }
                    if (x != lastColumn)
                    {
                        value = grayscale[offset + 1] + (error * 7) / 16;
                        value = (value < 0) ? 0 : ((value > 0xff) ? 0xff : value);
                        grayscale[offset + 1] = value;
                    }
                    if (y != lastRow)
                    {
                        int dx = -1;
                        int weightIndex = 0;
                        while (dx <= 1)
                        {
                            // Skips neighbours past the left or right edge, so error never wraps
                            // into the next row.
                            if (x + dx >= 0 && x + dx < width)
                            {
                                value = grayscale[offset + width + dx] + (error * weights[weightIndex]) / 16;
                                value = (value < 0) ? 0 : ((value > 0xff) ? 0xff : value);
                                grayscale[offset + width + dx] = value;
                            }
                            dx++;
                            weightIndex++;
                        }
                    }
                    x++;
                    offset++;
                }
            }
        }

        public static int[] GetArgb(Bitmap bitmap)
        {
            Rectangle rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            // Reads the pixels as 32-bit values; Marshal.Copy then copies width*height ints
            // starting at the first scan line.
            BitmapData bitmapData = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            int[] argb = new int[bitmap.Width * bitmap.Height];
            Marshal.Copy(bitmapData.Scan0, argb, 0, argb.Length);
            bitmap.UnlockBits(bitmapData);
            return argb;
        }

        /// <summary>
        /// Returns gray levels from 0 to 255, or only 0 and 255 when dither is true.
        /// </summary>
        public static int[] GetMonochromeData(Bitmap bitmap, bool dither)
        {
            int[] argb = GetArgb(bitmap);
            ConvertARGBToGrayscale(argb, bitmap.Width, bitmap.Height);
            if (dither)
            {
                DitherImageByFloydSteinberg(argb, bitmap.Width, bitmap.Height);
            }
            return argb;
        }
    }
}
