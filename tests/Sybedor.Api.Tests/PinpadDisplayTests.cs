using System;
using System.IO;
using PinpadStub;
using Xunit;

namespace Sybedor.Api.Tests
{
    public class PinpadDisplayTests
    {
        /// <summary>Gives the device a fresh directory for its recordings.</summary>
        internal static string Recordings(PinpadDevice device)
        {
            device.OutputDirectory = Path.Combine(Path.GetTempPath(), "pinpad-test-" + Guid.NewGuid().ToString("N"));
            return device.OutputDirectory;
        }

        /// <summary>Reads a plain PBM file as [x, y] black pixels.</summary>
        internal static bool[,] ReadPbm(string path)
        {
            string[] words = File.ReadAllText(path).Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            int width = int.Parse(words[1]);
            int height = int.Parse(words[2]);
            bool[,] black = new bool[width, height];
            for (int i = 0; i < width * height; i++)
            {
                black[i % width, i / width] = words[3 + i] == "1";
            }
            return black;
        }

        [Fact]
        public void DrawingReachesTheScreen()
        {
            PinpadDevice device;
            Pinpad.Pinpad pinpad = PinpadTests.Connect(out device);
            string dir = Recordings(device);
            pinpad.UiFillScreen(Pinpad.Pinpad.COLOR_WHITE);
            pinpad.UiFillRectangle(0, 0, 4, 2, Pinpad.Pinpad.COLOR_BLACK);
            pinpad.UiFillRectangle(0, 0, 2, 2, Pinpad.Pinpad.COLOR_INVERTED);
            pinpad.UiPutPixel(127, 127, Pinpad.Pinpad.COLOR_BLACK);
            pinpad.UiSetContrast(30);
            // a 10x12 image, black where x == y or x == 9: rows 8..11 go in the second band of column bytes
            int[] argb = new int[10 * 12];
            for (int i = 0; i < argb.Length; i++)
            {
                argb[i] = i % 10 == i / 10 || i % 10 == 9 ? unchecked((int)0xFF000000) : -1;
            }
            pinpad.UiDisplayImage(20, 30, 10, 12, argb);
            bool[,] screen = ReadPbm(Path.Combine(dir, "screen.pbm"));
            Assert.Equal(128, screen.GetLength(0));
            Assert.True(!screen[0, 0] && !screen[1, 1] && screen[2, 0] && screen[3, 1] && !screen[4, 0] && !screen[0, 2]);
            Assert.True(screen[127, 127]);
            for (int i = 0; i < argb.Length; i++)
            {
                Assert.Equal(argb[i] != -1, screen[20 + i % 10, 30 + i / 10]);
            }
            Assert.False(screen[20, 42]);

            pinpad.UiOpenTextWindow(0, 16, 16, 4, Pinpad.Pinpad.FONT_8X16, Pinpad.Pinpad.CP_LATIN1);
            pinpad.UiDrawString("Total 12.50");
            pinpad.UiSetButtonCaption(1, "Back");
            pinpad.UiSetBgColor(0x123456);
            pinpad.UiSetFgColor(unchecked((int)0xFF00FF00));
            Assert.Equal(0x123456, pinpad.UiGetBgColor());
            Assert.Equal(unchecked((int)0xFF00FF00), pinpad.UiGetFgColor());
            string log = File.ReadAllText(Path.Combine(dir, "display.log"));
            Assert.Contains("text 0,16 16x4 font 1 codepage 0: Total 12.50", log);
            Assert.Contains("button 1: Back", log);
            pinpad.Dispose();
        }
    }
}
