// Part of the pinpad stand-in (a device stand-in, not the real pinpad): command group 0x38 barcode.
// The person scans a barcode with ScanBarcode(type, data); the engine takes it only between BarStart
// and BarStop, and hands it out as the scan engine does: its one-letter code of the type, then the data.
using System;
using System.Text;
using static Sybedor.Api.Pinpad.Pinpad;

namespace PinpadStub
{
    public partial class PinpadDevice
    {
        private static readonly string[] BarcodeTypes = { "UPCA", "C", "UPCE", "D", "EAN8", "A", "EAN13", "B", "CODE39", "V", "CODE93", "U", "CODE128", "T", "CODABAR", "R", "PDF417", "r", "DATAMATRIX", "t", "AZTEK", "o", "QRCODE", "u" };

        private bool mBarScanning;
        private byte[] mBarcode;

        /// <summary>
        /// The person scans a barcode of a type (UPCA, UPCE, EAN8, EAN13, CODE39, CODE93, CODE128,
        /// CODABAR, PDF417, DATAMATRIX, AZTEK, QRCODE) holding the given text.
        /// </summary>
        public void ScanBarcode(string type, string data)
        {
            int i = Array.IndexOf(BarcodeTypes, type.ToUpperInvariant());
            if (i < 0 || i % 2 != 0)
            {
                throw new ArgumentException("Unknown barcode type " + type);
            }
            if (!mBarScanning)
            {
                return;
            }
            mBarcode = Encoding.UTF8.GetBytes(BarcodeTypes[i + 1] + data);
            SendEvent(EVENT_BARCODE, new byte[0]);
        }

        private byte[] HandleBarcode(byte[] data)
        {
            switch (data[0])
            {
                case 0x01: // start scanning; a barcode scanned before is forgotten
                    mBarScanning = true;
                    mBarcode = null;
                    return new byte[0];
                case 0x02: // pull: report the scanned barcode again
                    Held(mBarcode);
                    SendEvent(EVENT_BARCODE, new byte[0]);
                    return new byte[0];
                case 0x03: // the barcode, as Barcode.Parse reads it
                    return Held(mBarcode);
                case 0x04: // stop scanning
                    mBarScanning = false;
                    return new byte[0];
                default:
                    throw new DeviceError(ERROR_INVALID_COMMAND);
            }
        }
    }
}
