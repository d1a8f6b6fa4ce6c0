// Part of the pinpad stand-in (a device stand-in, not the real pinpad): command group 0x42 printer.
// PrnInit(true) powers the printer; printing while it is off answers ERROR_NOT_INIT. Printed text goes
// to display.log line by line, printed images to paper.pbm (everything printed so far). Parameters are
// 32-bit values that prnSetParam sets and PrnGetParam reads; parameter 1 is the width in dots (384).
// A page buffer (06 height, 07 image blocks, 08 print, 06 0 to drop it) prints as a whole.
using System;
using System.Collections.Generic;
using System.Text;
using static Sybedor.Api.Pinpad.Pinpad;

namespace PinpadStub
{
    public partial class PinpadDevice
    {
        private bool mPrinterOn;
        private readonly Dictionary<int, int> mPrinterParams = new Dictionary<int, int> { { 1, 384 } };
        private readonly List<byte> mPrintLine = new List<byte>();
        private readonly List<bool[]> mPaper = new List<bool[]>();
        private bool[][] mPage;

        private byte[] HandlePrinter(byte[] data)
        {
            int value;
            switch (data[0])
            {
                case 0x01:
                    mPrinterOn = data[1] != 0;
                    Record("printer " + (mPrinterOn ? "on" : "off"));
                    return new byte[0];
                case 0x04: // get parameter, little-endian
                    if (!mPrinterParams.TryGetValue(data[1], out value))
                    {
                        throw new DeviceError(ERROR_INVALID_PARAM);
                    }
                    return BitConverter.GetBytes(value);
                case 0x05: // set parameter: parameter, value (little-endian)
                    mPrinterParams[data[1]] = LittleEndian(data, 2);
                    return new byte[0];
            }
            if (!mPrinterOn)
            {
                throw new DeviceError(ERROR_NOT_INIT);
            }
            int dots = mPrinterParams[1];
            switch (data[0])
            {
                case 0x02: // text, zero-terminated
                    for (int i = 1; i < data.Length && data[i] != 0; i++)
                    {
                        if (data[i] == '\n')
                        {
                            Record("print: " + Encoding.UTF8.GetString(mPrintLine.ToArray()));
                            mPrintLine.Clear();
                        }
                        else
                        {
                            mPrintLine.Add(data[i]);
                        }
                    }
                    return new byte[0];
                case 0x03: // image rows: x, width, height (little-endian), rows of bits, high bit first
                    int height = data[5] | (data[6] << 8);
                    for (int row = 0; row < height; row++)
                    {
                        mPaper.Add(new bool[dots]);
                    }
                    DrawRows(mPaper, mPaper.Count - height, data[1] | (data[2] << 8), data[3] | (data[4] << 8), height, data, 7);
                    return ShowPaper();
                case 0x06: // page buffer of a height (little-endian), 0 to drop it
                    int pageHeight = data[1] | (data[2] << 8);
                    mPage = pageHeight == 0 ? null : new bool[pageHeight][];
                    for (int row = 0; mPage != null && row < pageHeight; row++)
                    {
                        mPage[row] = new bool[dots];
                    }
                    return new byte[0];
                case 0x07: // image block into the page: x, y, width, height (little-endian), rows of bits
                case 0x08: // print the page
                    if (mPage == null)
                    {
                        throw new DeviceError(ERROR_NOT_PERMIT);
                    }
                    if (data[0] == 0x07)
                    {
                        DrawRows(mPage, data[3] | (data[4] << 8), data[1] | (data[2] << 8), data[5] | (data[6] << 8), data[7] | (data[8] << 8), data, 9);
                        return new byte[0];
                    }
                    mPaper.AddRange(mPage);
                    return ShowPaper();
                default:
                    throw new DeviceError(ERROR_INVALID_COMMAND);
            }
        }

        /// <summary>Blackens the set bits of rows of width pixels (bytes high bit first) at x in rows from first.</summary>
        private static void DrawRows(IList<bool[]> rows, int first, int x, int width, int height, byte[] data, int offset)
        {
            int bytesPerRow = (width + 7) / 8;
            for (int row = 0; row < height; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    if ((data[offset + row * bytesPerRow + col / 8] & (0x80 >> (col % 8))) != 0 && x + col < rows[first + row].Length)
                    {
                        rows[first + row][x + col] = true;
                    }
                }
            }
        }

        private byte[] ShowPaper()
        {
            RecordImage("paper", mPrinterParams[1], mPaper.Count, (x, y) => x < mPaper[y].Length && mPaper[y][x]);
            return new byte[0];
        }
    }
}
