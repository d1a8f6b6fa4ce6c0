/*
 * Checks that drawing, text, images and key input reach the screen and logs that PinpadDevice
 * writes into its output directory. Recordings points that directory at a new temporary folder, so
 * screen.pbm and display.log from other tests do not mix in. ReadPbm turns the plain PBM screen
 * into a grid of black pixels for comparison with what was drawn. The last test has the device
 * press keys and enter digits, then reads them back through the pinpad.
 */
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
            // The GUID in N format is 32 hex digits without dashes, giving each call its own
            // folder name.
            device.OutputDirectory = Path.Combine(Path.GetTempPath(), "pinpad-test-" + Guid.NewGuid().ToString("N"));
            return device.OutputDirectory;
        }

        /// <summary>Reads a plain PBM file as [x, y] black pixels.</summary>
        internal static bool[,] ReadPbm(string path)
        {
            // Splitting on spaces and newlines leaves the P1 magic in words[0] and the width and
            // height next, followed by one 0 or 1 per pixel, row by row.
            string[] words = File.ReadAllText(path).Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            int width = int.Parse(words[1]);
            int height = int.Parse(words[2]);
            bool[,] black = new bool[width, height];
            for (int i = 0; i < width * height; i++)
            {
                // The index runs row-major: with width 128, i = 130 is pixel (2, 1).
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
            // Inverting the 2x2 square at the origin inside the 4x2 black block leaves columns 0
            // and 1 white and columns 2 and 3 black, as checked below.
            pinpad.UiFillRectangle(0, 0, 2, 2, Pinpad.Pinpad.COLOR_INVERTED);
            pinpad.UiPutPixel(127, 127, Pinpad.Pinpad.COLOR_BLACK);
            // These calls only have to succeed; nothing they do is checked in the recordings.
            pinpad.UiSetContrast(30);
            pinpad.UiSetKeyTone(1000, 50, 10);
            pinpad.UiKeyboardControl(true);
            pinpad.UiEnableNumericMode(0, 0, Pinpad.Pinpad.LANG_ENGLISH, new byte[] { (byte)'#' });
            pinpad.UiDisableNumericMode();
            pinpad.UiStartAnimation(0, 40, Pinpad.Pinpad.ANIM_BUSY, true);
            pinpad.UiStopAnimation(Pinpad.Pinpad.ANIM_ALL);
            // a 10x12 image, black where x == y or x == 9: rows 8..11 go in the second band of column bytes
            int[] argb = new int[10 * 12];
            for (int i = 0; i < argb.Length; i++)
            {
                // i % 10 is x and i / 10 is y. The value -1 is opaque white in ARGB.
                argb[i] = i % 10 == i / 10 || i % 10 == 9 ? unchecked((int)0xFF000000) : -1;
            }
            pinpad.UiDisplayImage(20, 30, 10, 12, argb);
            bool[,] screen = ReadPbm(Path.Combine(dir, "screen.pbm"));
            Assert.Equal(128, screen.GetLength(0));
            Assert.True(!screen[0, 0] && !screen[1, 1] && screen[2, 0] && screen[3, 1] && !screen[4, 0] && !screen[0, 2]);
            Assert.True(screen[127, 127]);
            for (int i = 0; i < argb.Length; i++)
            {
                // All 12 rows are checked at offset (20, 30), including the 4 beyond the first 8.
                Assert.Equal(argb[i] != -1, screen[20 + i % 10, 30 + i / 10]);
            }
            // Row 42 is the first row below the 12-row image placed at y 30, so nothing drawn
            // spills past it.
            Assert.False(screen[20, 42]);

            // The log line checked below shows these window arguments as 0,16 16x4, with FONT_8X16
            // and CP_LATIN1 written as font 1 and codepage 0.
            pinpad.UiOpenTextWindow(0, 16, 16, 4, Pinpad.Pinpad.FONT_8X16, Pinpad.Pinpad.CP_LATIN1);
            pinpad.UiDrawString("Total 12.50");
            pinpad.UiSetButtonCaption(1, "Back");
            pinpad.UiSetBgColor(0x123456);
            pinpad.UiSetFgColor(unchecked((int)0xFF00FF00));
            // Colors come back exactly as set, including the alpha byte of 0xFF00FF00.
            Assert.Equal(0x123456, pinpad.UiGetBgColor());
            Assert.Equal(unchecked((int)0xFF00FF00), pinpad.UiGetFgColor());
            string log = File.ReadAllText(Path.Combine(dir, "display.log"));
            Assert.Contains("text 0,16 16x4 font 1 codepage 0: Total 12.50", log);
            Assert.Contains("button 1: Back", log);
            pinpad.Dispose();
        }

        [Fact]
        public void LoadedImagesAndTheLogoReachTheScreen()
        {
            PinpadDevice device;
            Pinpad.Pinpad pinpad = PinpadTests.Connect(out device);
            string dir = Recordings(device);
            int black = unchecked((int)0xFF000000);
            int[] checker = { black, -1, -1, black, 0x00FF00, black };
            // Only opaque black turns a pixel black on this 1-bit screen, so 0x00FF00 at index 4
            // stays white.
            pinpad.UiLoadImage(5, "checker", Pinpad.Pinpad.IMAGE_FORMAT_COLOR_565, 3, 2, checker, percents => false);
            pinpad.UiLoadImage(6, "file", 1, 1, new byte[2100], percents => false);
            pinpad.UiShowImage(6, 0, 0);
            pinpad.UiShowImage(5, 100, 50);
            bool[,] screen = ReadPbm(Path.Combine(dir, "screen.pbm"));
            for (int i = 0; i < checker.Length; i++)
            {
                Assert.Equal(checker[i] == black, screen[100 + i % 3, 50 + i / 3]);
            }
            Assert.Contains("image 6 'file' (format 6, 2100 bytes)", File.ReadAllText(Path.Combine(dir, "display.log")));

            // A 2x9 logo at (1, 2) that is black only in its first and last pixel: index 0 maps to
            // (1, 2) and index 17 to (2, 10).
            pinpad.UiLoadLogo(1, 2, 2, 9, new[] { black, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, black });
            // After UiInitScreen the logo is drawn and the checker's black pixel at (100, 50) is
            // gone.
            pinpad.UiInitScreen();
            screen = ReadPbm(Path.Combine(dir, "screen.pbm"));
            Assert.True(screen[1, 2] && screen[2, 10] && !screen[2, 2] && !screen[100, 50]);
            pinpad.Dispose();
        }

        [Fact]
        public void KeysTypedByThePersonReachTheHost()
        {
            PinpadDevice device;
            Pinpad.Pinpad pinpad = PinpadTests.Connect(out device);
            Recordings(device);
            device.PressKey("7");
            Assert.Equal('7', pinpad.UiReadKey());

            device.EnterPin("150");
            // The entered digits come back as the number 150. A bare ENTER then returns 200, the
            // value of the last argument.
            Assert.Equal(150, pinpad.UiEnterGratuity(3000, true, 10000, 200));
            device.PressKey("ENTER");
            Assert.Equal(200, pinpad.UiEnterGratuity(3000, true, 10000, 200));

            pinpad.UiShowChoiceList(30, "Pay with", new[] { "Card", "Cash", "Voucher" });
            // Before any key is pressed there is no selection. Key 3 then selects index 2, so
            // indexes count from 0.
            Assert.Equal(Pinpad.Pinpad.ERROR_NO_DATA, Assert.Throws<Pinpad.PinpadException>(() => pinpad.UiGetChoiceListSelectedItem()).ErrorCode);
            device.PressKey("3");
            Assert.Equal(2, pinpad.UiGetChoiceListSelectedItem());
            pinpad.UiDismissChoiceList();

            pinpad.UiPromptStart(Pinpad.Pinpad.LANG_ENGLISH, 3, 0, 6, 42, 30);
            // Checking before any input throws. After 25 is entered, the check returns those
            // digits as ASCII bytes.
            Assert.Throws<Pinpad.PinpadException>(() => pinpad.UiPromptCheck());
            device.EnterPin("25");
            Assert.Equal("25", System.Text.Encoding.ASCII.GetString(pinpad.UiPromptCheck()));
            pinpad.UiPromptStop(0, 0, 0, 0, 0, 0);
            pinpad.Dispose();
        }
    }
}
