// Part of the pinpad stand-in (a device stand-in, not the real pinpad): command group 0x36 system.
// The clock runs from the date SysSetDate gave; flash is pages of 2048 bytes that must be erased
// (to FF) before they are written; a restart (SysRestart, or after a firmware update) counts in the
// boot counter and drops what was not saved to flash (keys, CA keys, event mask, screen, PIN);
// after SysTurnOff the device answers nothing. Sounds, LEDs and the status line go to display.log.
using System;
using System.Collections.Generic;
using System.Text;
using Sybedor.Api.Util;
using static Sybedor.Api.Pinpad.Pinpad;

namespace PinpadStub
{
    public partial class PinpadDevice
    {
        /// <summary>The firmware name DeviceInfo knows for a 128x128 screen.</summary>
        public string FirmwareName = "FW MPED400";

        private const int FLASH_PAGE_SIZE = 2048;

        private TimeSpan mClockOffset;
        private int mBootCounter = 1;
        private readonly Dictionary<int, byte[]> mFlash = new Dictionary<int, byte[]>();
        private List<byte> mFirmware;
        private bool mTurnedOff;

        private byte[] HandleSystem(byte[] data)
        {
            switch (data[0])
            {
                case 0x01: // date: year - 2000, month, day, hour, minute, second
                    DateTime now = DateTime.Now + mClockOffset;
                    return new byte[] { (byte)(now.Year - 2000), (byte)now.Month, (byte)now.Day, (byte)now.Hour, (byte)now.Minute, (byte)now.Second };
                case 0x02:
                    mClockOffset = new DateTime(2000 + data[1], data[2], data[3], data[4], data[5], data[6]) - DateTime.Now;
                    return new byte[0];
                case 0x03: // beep: frequency, duration (little-endian), volume / 2
                    Record("beep " + (data[1] | (data[2] << 8)) + " Hz " + (data[3] | (data[4] << 8)) + " ms volume " + data[5] * 2);
                    return new byte[0];
                case 0x04: // LED: 00, LED, pattern
                    Record("LED " + data[2] + " pattern " + BitConverter.ToString(data, 3));
                    return new byte[0];
                case 0x05:
                    Record("status line " + (data[1] != 0 ? "shown" : "hidden"));
                    return new byte[0];
                case 0x06:
                    Record("melody " + BitConverter.ToString(data, 1));
                    return new byte[0];
                case 0x07: // erase the flash page holding the address (little-endian)
                    byte[] page = new byte[FLASH_PAGE_SIZE];
                    for (int i = 0; i < page.Length; i++) page[i] = 0xFF;
                    mFlash[LittleEndian(data, 1) / FLASH_PAGE_SIZE] = page;
                    return new byte[0];
                case 0x08: // write flash: address (little-endian), 00, data, only over erased bytes of one page
                    int address = LittleEndian(data, 1);
                    int offset = address % FLASH_PAGE_SIZE;
                    byte[] erased;
                    if (!mFlash.TryGetValue(address / FLASH_PAGE_SIZE, out erased) || offset + data.Length - 6 > FLASH_PAGE_SIZE)
                    {
                        throw new DeviceError(ERROR_FLASH);
                    }
                    for (int i = 6; i < data.Length; i++)
                    {
                        if (erased[offset + i - 6] != 0xFF)
                        {
                            throw new DeviceError(ERROR_FLASH);
                        }
                    }
                    Array.Copy(data, 6, erased, offset, data.Length - 6);
                    return new byte[0];
                case 0x09: // device information, laid out as DeviceInfo.Parse reads it
                    byte[] info = new byte[136];
                    for (int i = 0; i < 16; i++) info[i] = (byte)(0xA0 + i);
                    Encoding.ASCII.GetBytes("LDR STUB").CopyTo(info, 16);
                    Encoding.ASCII.GetBytes(FirmwareName).CopyTo(info, 32);
                    Encoding.ASCII.GetBytes("PINPAD STUB").CopyTo(info, 48);
                    info[64] = 1; // hardware version 0.0.0.1
                    info[84] = 2; // firmware version 0.0.0.2
                    BitConverter.GetBytes(12345678).CopyTo(info, 92); // device serial number, little-endian
                    return info;
                case 0x0A: // hardware: battery %, flags (1 low, 2 charging, 4 power, 8 tampered), temperature
                    return new byte[] { 100, 0x04, 25 };
                case 0x0B: // turn off, answering nothing from now on
                    Record("turned off");
                    mTurnedOff = true;
                    return null;
                case 0x0C:
                    Restart();
                    return new byte[0];
                case 0x1E: // restart after a delay in ms (little-endian)
                    Record("restart in " + LittleEndian(data, 1) + " ms");
                    Restart();
                    return new byte[0];
                case 0x0D: // firmware update: 0D start, 0E 256-byte blocks, 0F end and restart
                    mFirmware = new List<byte>();
                    return new byte[0];
                case 0x0E:
                case 0x0F:
                    if (mFirmware == null)
                    {
                        throw new DeviceError(ERROR_NOT_PERMIT);
                    }
                    if (data[0] == 0x0E)
                    {
                        for (int i = 1; i < data.Length; i++) mFirmware.Add(data[i]);
                        return new byte[0];
                    }
                    Record("firmware written: " + mFirmware.Count + " bytes, CCITT16 " + Crypto.CCITT16(0xFFFF, mFirmware.ToArray()).ToString("X4"));
                    mFirmware = null;
                    Restart();
                    return new byte[0];
                case 0x10: // enable events: a 32-bit little-endian mask
                    mEventMask = data[1] | (data[2] << 8) | (data[3] << 16) | (data[4] << 24);
                    return new byte[0];
                case 0x1D: // boot counter, little-endian
                    return BitConverter.GetBytes(mBootCounter);
                default:
                    throw new DeviceError(ERROR_INVALID_COMMAND);
            }
        }

        /// <summary>Starts again: counts the boot and drops what was not saved to flash.</summary>
        private void Restart()
        {
            Record("restart");
            mBootCounter++;
            mEventMask = 0;
            mScreen = null;
            mPin = null;
            mAsyncPin = null;
            mKeySlots = new Dictionary<int, Key>(mSavedKeys);
            mCaKeys = new Dictionary<int, byte[][]>(mSavedCaKeys);
        }
    }
}
