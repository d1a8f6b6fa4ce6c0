/*
 * Checks the printer on the simulated pinpad. Printed text is appended to display.log, and images
 * are drawn into paper.pbm, which is read back through PinpadDisplayTests.ReadPbm. Stripes makes
 * ARGB images whose black dots are predictable, and each assertion works out which paper dots must
 * be black once the x and y offsets and the paper width cut are applied.
 */
using System;
using System.IO;
using PinpadStub;
using Xunit;

namespace Sybedor.Api.Tests
{
    public class PinpadPrinterTests
    {
        /// <summary>
        /// Opaque black in ARGB; white pixels are written as -1, which is 0xFFFFFFFF.
        /// </summary>
        private const int Black = unchecked((int)0xFF000000);

        /// <summary>A width x height image, black where (x + y) % 3 == 0.</summary>
        private static int[] Stripes(int width, int height)
        {
            int[] argb = new int[width * height];
            for (int i = 0; i < argb.Length; i++)
            {
                // Row-major order: pixel i is at x = i % width and y = i / width. For example,
                // width 70 and i = 72 give x 2 and y 1, a sum of 3, so the pixel is black.
                argb[i] = (i % width + i / width) % 3 == 0 ? Black : -1;
            }
            return argb;
        }

        [Fact]
        public void PrintedTextAndImagesReachThePaper()
        {
            PinpadDevice device;
            Pinpad.Pinpad pinpad = PinpadTests.Connect(out device);
            string dir = PinpadDisplayTests.Recordings(device);
            pinpad.PrnInit(true);
            // After parameter 1 is set to 64, paper.pbm is 64 dots wide.
            pinpad.prnSetParam(1, 64);
            Assert.Equal(64, pinpad.PrnGetParam(1));
            pinpad.PrnPrintText("Receipt\nTotal 12.50\n");
            string log = File.ReadAllText(Path.Combine(dir, "display.log"));
            Assert.Contains("print: Receipt\nprint: Total 12.50\n", log);

            // 70 dots wide at x 4 is cut at the 64 dots; 2 blank rows come first for y; 5 rows more than one block
            pinpad.PrnPrintImage(Stripes(70, 5), 4, 2, 70, 5, false);
            bool[,] paper = PinpadDisplayTests.ReadPbm(Path.Combine(dir, "paper.pbm"));
            Assert.Equal(64, paper.GetLength(0));
            Assert.Equal(7, paper.GetLength(1));
            for (int x = 0; x < 64; x++)
            {
                Assert.False(paper[x, 0] || paper[x, 1]);
                for (int y = 0; y < 5; y++)
                {
                    // Dot (x, 2 + y) is black when image column x - 4 plus row y is a multiple of
                    // 3. Columns 0 to 3 stay white because of the x offset.
                    Assert.Equal(x >= 4 && (x - 4 + y) % 3 == 0, paper[x, 2 + y]);
                }
            }

            // The buffered image at x 10, y 1 adds 4 rows (1 blank and 3 image rows) and covers
            // columns 10 to 29.
            pinpad.PrnPrintBufferedImage(Stripes(20, 3), 10, 1, 20, 3, false);
            paper = PinpadDisplayTests.ReadPbm(Path.Combine(dir, "paper.pbm"));
            Assert.Equal(7 + 4, paper.GetLength(1));
            for (int x = 0; x < 64; x++)
            {
                Assert.False(paper[x, 7]);
                for (int y = 0; y < 3; y++)
                {
                    Assert.Equal(x >= 10 && x < 30 && (x - 10 + y) % 3 == 0, paper[x, 8 + y]);
                }
            }
            pinpad.Dispose();
        }

        [Fact]
        public void PrintImageRefusesIllegalArguments()
        {
            PinpadDevice device;
            Pinpad.Pinpad pinpad = PinpadTests.Connect(out device);
            pinpad.PrnInit(true);
            // Null pixels surface as NullReferenceException rather than ArgumentException.
            Assert.Throws<NullReferenceException>(() => pinpad.PrnPrintImage(null, 0, 0, 1, 1, false));
            Assert.Throws<ArgumentException>(() => pinpad.PrnPrintImage(new int[1], -1, 0, 1, 1, false));
            Assert.Throws<ArgumentException>(() => pinpad.PrnPrintImage(new int[1], 0, -1, 1, 1, false));
            Assert.Throws<ArgumentException>(() => pinpad.PrnPrintImage(new int[1], 0, 0, 0, 1, false));
            Assert.Throws<ArgumentException>(() => pinpad.PrnPrintBufferedImage(new int[1], 0, -1, 1, 1, false));
            // For buffered images, a width of 385 and a y of 512 are refused. PrnPrintImage
            // instead only clips a 70-dot image to the 64 dots.
            Assert.Throws<ArgumentException>(() => pinpad.PrnPrintBufferedImage(new int[385], 0, 0, 385, 1, false));
            Assert.Throws<ArgumentException>(() => pinpad.PrnPrintBufferedImage(new int[1], 0, 512, 1, 1, false));
            pinpad.Dispose();
        }
    }
}
