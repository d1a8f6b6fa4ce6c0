// Part of the pinpad stand-in (a device stand-in, not the real pinpad): command group 0x35 display
// and keypad, the drawing half. The screen is a black-and-white pixel buffer of the display size
// DeviceInfo gives for FirmwareName; after each drawing command it is written to screen.pbm, and
// drawn text goes to display.log. The keypad half (keys, PIN, gratuity, choice list, prompts) is in
// Device.Keypad.cs.
using System;
using System.Collections.Generic;
using System.Text;
using static Sybedor.Api.Pinpad.Pinpad;

namespace PinpadStub
{
    public partial class PinpadDevice
    {
        private bool[] mScreen;
        private int mScreenWidth;
        private int mScreenHeight;
        private string mTextWindow = "0,0";
        private readonly int[] mColors = { -1, unchecked((int)0xFF000000) }; // background, foreground
        private Image mLogo;
        private readonly Dictionary<int, Image> mImages = new Dictionary<int, Image>();
        private Image mLoading;
        private int mLoadingId;

        /// <summary>A logo or a loaded image: its place, size, format and pixel data as the host sent them.</summary>
        private class Image
        {
            public int X, Y, Width, Height, Format, Size;
            public string Name;
            public List<byte> Data = new List<byte>();
        }

        private byte[] HandleDisplay(byte[] data)
        {
            switch (data[0])
            {
                case 0x01: // draw string in the text window
                    Record("text " + mTextWindow + ": " + Encoding.UTF8.GetString(data, 1, data.Length - 1));
                    return new byte[0];
                case 0x05: // open text window: x, y, chars across, chars down, font, codepage
                    mTextWindow = data[1] + "," + data[2] + " " + data[3] + "x" + data[4] + " font " + data[5] + " codepage " + data[6];
                    return new byte[0];
                case 0x0B: // fill rectangle: x, y, width, height, colour
                    for (int y = data[2]; y < data[2] + data[4]; y++)
                    {
                        for (int x = data[1]; x < data[1] + data[3]; x++)
                        {
                            SetPixel(x, y, data[5]);
                        }
                    }
                    return ShowScreen();
                case 0x0C: // contrast
                    Record("contrast " + data[1]);
                    return new byte[0];
                case 0x0D: // put pixel: x, y, colour
                    SetPixel(data[1], data[2], data[3]);
                    return ShowScreen();
                case 0x0E: // display image: x, y, width, height, column bytes of 8 rows each
                    DrawImage(ReadImage(data));
                    return ShowScreen();
                case 0x27: // load the logo UiInitScreen shows
                    mLogo = ReadImage(data);
                    return new byte[0];
                case 0x23: // init screen: clear it and show the logo
                    Screen();
                    Array.Clear(mScreen, 0, mScreen.Length);
                    if (mLogo != null)
                    {
                        DrawImage(mLogo);
                    }
                    return ShowScreen();
                case 0x10: // animation: 01 start (animation, x, y, repeated), 00 stop, 03 stop all
                    Record(data[1] == 0x01 ? "animation " + data[2] + " at " + data[3] + "," + data[4] + (data[5] != 0 ? " repeated" : "")
                        : data[1] == 0x03 ? "animations stopped" : "animation " + data[2] + " stopped");
                    return new byte[0];
                case 0x11: // button caption
                    Record("button " + data[1] + ": " + Encoding.UTF8.GetString(data, 2, data.Length - 2));
                    return new byte[0];
                case 0x30: // set colour: 0 background, 1 foreground, then ARGB big-endian
                    mColors[ColorIndex(data[1])] = (data[2] << 24) | (data[3] << 16) | (data[4] << 8) | data[5];
                    return new byte[0];
                case 0x31: // get colour
                    int color = mColors[ColorIndex(data[1])];
                    return new byte[] { (byte)(color >> 24), (byte)(color >> 16), (byte)(color >> 8), (byte)color };
                case 0x39:
                    return HandleImage(data);
                default:
                    return HandleKeypad(data);
            }
        }

        private static int ColorIndex(int which)
        {
            if (which > 1)
            {
                throw new DeviceError(ERROR_INVALID_PARAM);
            }
            return which;
        }

        // Image store: 02 header, 03 data, 04 end, 05 show.
        private byte[] HandleImage(byte[] data)
        {
            switch (data[1])
            {
                case 0x02: // id, name (16), format (2), then for a file width, height, size; else 4 bytes, width, height
                    Image image = new Image { Name = Encoding.UTF8.GetString(data, 3, 16).Trim(), Format = data[19] | (data[20] << 8) };
                    int at = image.Format == IMAGE_FORMAT_FILE ? 21 : 25;
                    image.Width = data[at] | (data[at + 1] << 8);
                    image.Height = data[at + 2] | (data[at + 3] << 8);
                    image.Size = image.Format == IMAGE_FORMAT_FILE ? data[25] | (data[26] << 8) : image.Width * image.Height * 2;
                    mImages.Remove(data[2]);
                    mLoading = image;
                    mLoadingId = data[2];
                    return new byte[0];
                case 0x03:
                    if (mLoading == null)
                    {
                        throw new DeviceError(ERROR_NOT_PERMIT);
                    }
                    for (int i = 2; i < data.Length; i++)
                    {
                        mLoading.Data.Add(data[i]);
                    }
                    if (mLoading.Data.Count >= mLoading.Size)
                    {
                        return HandleImage(new byte[] { 0x39, 0x04 });
                    }
                    return new byte[0];
                case 0x04:
                    if (mLoading == null)
                    {
                        throw new DeviceError(ERROR_NOT_PERMIT);
                    }
                    mImages[mLoadingId] = mLoading;
                    mLoading = null;
                    return new byte[0];
                case 0x05: // id, x, y
                    Image shown;
                    if (!mImages.TryGetValue(data[2], out shown))
                    {
                        throw new DeviceError(ERROR_INVALID_PARAM);
                    }
                    shown.X = data[3] | (data[4] << 8);
                    shown.Y = data[5] | (data[6] << 8);
                    if (shown.Format != IMAGE_FORMAT_COLOR_565)
                    {
                        Record("image " + data[2] + " '" + shown.Name + "' (format " + shown.Format + ", " + shown.Data.Count + " bytes) at " + shown.X + "," + shown.Y);
                        return new byte[0];
                    }
                    DrawImage(shown);
                    return ShowScreen();
                default:
                    throw new DeviceError(ERROR_INVALID_COMMAND);
            }
        }

        /// <summary>Reads x, y, width, height and the column bytes of UiDisplayImage and UiLoadLogo.</summary>
        private static Image ReadImage(byte[] data)
        {
            Image image = new Image { X = data[1], Y = data[2], Width = data[3], Height = data[4], Format = IMAGE_FORMAT_MONO_VERTICAL };
            for (int i = 5; i < data.Length; i++)
            {
                image.Data.Add(data[i]);
            }
            return image;
        }

        private void DrawImage(Image image)
        {
            for (int row = 0; row < image.Height; row++)
            {
                for (int col = 0; col < image.Width; col++)
                {
                    bool black;
                    if (image.Format == IMAGE_FORMAT_COLOR_565)
                    {
                        int i = 2 * (row * image.Width + col);
                        int pixel = i + 1 < image.Data.Count ? (image.Data[i] << 8) | image.Data[i + 1] : 0xFFFF;
                        black = ((pixel >> 11) * 8 * 19 + ((pixel >> 5) & 0x3F) * 4 * 38 + (pixel & 0x1F) * 8 * 7) / 64 < 128;
                    }
                    else
                    {
                        black = (image.Data[(row / 8) * image.Width + col] & (1 << (row % 8))) != 0;
                    }
                    SetPixel(image.X + col, image.Y + row, black ? COLOR_BLACK : COLOR_WHITE);
                }
            }
        }

        /// <summary>The screen buffer, made at the display size the first time it is drawn on.</summary>
        private bool[] Screen()
        {
            if (mScreen == null)
            {
                mScreenWidth = 128;
                mScreenHeight = 128;
                switch (FirmwareName)
                {
                    case "FW MPED400C": mScreenWidth = 220; mScreenHeight = 144; break;
                    case "FW BLUPAD5000C": mScreenWidth = 220; mScreenHeight = 176; break;
                    case "FW BLUPAD": case "FW BLUPAD500": case "FW BLUPAD500G": mScreenHeight = 32; break;
                    case "FW SUMUP AIR": case "FW SUMUP AIR A": mScreenHeight = 48; break;
                }
                mScreen = new bool[mScreenWidth * mScreenHeight];
            }
            return mScreen;
        }

        private void SetPixel(int x, int y, int color)
        {
            bool[] screen = Screen();
            if (x < mScreenWidth && y < mScreenHeight)
            {
                int i = y * mScreenWidth + x;
                screen[i] = color == COLOR_INVERTED ? !screen[i] : color == COLOR_BLACK;
            }
        }

        private byte[] ShowScreen()
        {
            bool[] screen = Screen();
            RecordImage("screen", mScreenWidth, mScreenHeight, (x, y) => screen[y * mScreenWidth + x]);
            return new byte[0];
        }
    }
}
