/*
 * Wraps a fixed 32-byte printer information block. The name comes from its first 22 bytes, and
 * page-mode support from bit 0x40 of byte 28.
 */
using System;
using System.Text;

namespace Sybedor.Api.Printer
{
    public class PrinterInformation
    {
        private byte[] mData = null;

        public PrinterInformation(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("The data is null");
            }
            if (data.Length != 32)
            {
                throw new ArgumentException("The data.Length!=32");
            }

            // The array is cloned here and again in getData, so neither the caller's array nor a
            // returned copy can change this object.
            mData = (byte[])data.Clone();
        }

        public string Name
        {
            get
            {
                return Encoding.UTF8.GetString(mData, 0, 22).Trim();
            }
        }

        public bool IsPageModeSupported
        {
            get
            {
                return (mData[28] & 0x40) > 0;
            }
        }

        public byte[] getData()
        {
            return (byte[])mData.Clone();
        }
    }
}
