// Part of the pinpad stand-in (a device stand-in, not the real pinpad): command group 0x36 system.
using System;
using System.Text;

namespace PinpadStub
{
    public partial class PinpadDevice
    {
        /// <summary>The firmware name DeviceInfo knows for a 128x128 screen.</summary>
        public string FirmwareName = "FW MPED400";

        private byte[] HandleSystem(byte[] data)
        {
            switch (data[0])
            {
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
                case 0x10: // enable events: a 32-bit little-endian mask
                    mEventMask = data[1] | (data[2] << 8) | (data[3] << 16) | (data[4] << 24);
                    return new byte[0];
                default:
                    throw new DeviceError(ERROR_INVALID_COMMAND);
            }
        }
    }
}
