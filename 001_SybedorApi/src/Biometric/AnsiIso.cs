/*
 * Reads header fields and image bytes from a raw ANSI INCITS 381 or ISO/IEC 19794-4 finger image
 * record held as a byte array. Every getter names a fixed offset in the 50-byte ANSI layout.
 * SubArray moves offsets of 18 and above back by 4 for ISO records, whose 46-byte header lacks the
 * 4-byte product identifier. Integer fields are read big-endian by SubArrayToInt, and text fields
 * are decoded as UTF-8 by SubArrayToString. The record is only read, never changed, and a field
 * lying past the end of the array makes Array.Copy throw.
 */
namespace Sybedor.Api.Biometric {

    using System;
    using System.Text;

    /// <summary>
    /// Represents ANSI INCITS 381-2004/ISO-IEC 19794-4-2005 finger image-based data interchange format record.
    /// Can be obtained as a result from the fingerprint verification/identification 
    /// </summary>
    /// <para>
    /// The ANSI intercahge format specifies information, representation and coding requirements for transmitting 
    /// digitized images of one or more finger patterns in databases and between administrative units. It is intended to 
    /// be used in conjunction with a biometric print.
    /// </para>
    /// <para>
    /// The ISO interchange format specifies standard support for the interchange of fingerprint images between different systems. 
    /// It defines requirements for the recording of fingerprint images including content, format and coding.
    /// </para>
    public class AnsiIso {
        // ansi-iso data
        private byte[] data;

        // flag if object is iso of ansi object
        private bool iso;

        /// <summary>
        /// Creates <c>AnsiIso</c> object that represents ANSI/ISO record.
        /// </summary>
        /// <param name="data">Raw data of the ANSI/ISO record</param>
        /// <param name="iso">Indicates whether the raw data is an ANSI ond ISO object</param> 
        internal AnsiIso(byte[] data, bool iso) {
            // The array is not copied, so GetData hands back this same array and any change to it
            // shows in every getter.
            this.data = data;
            this.iso = iso;
        }

        /// <summary>
        /// Each byte becomes two uppercase hex digits, high nibble first: bytes 0x1F and 0x40 give
        /// 1F40, and an empty range gives an empty string.
        /// </summary>
        private static string ByteArrayToHexString(byte[] data, int offset, int length) {
            char[] hex = {
				'0',
				'1',
				'2',
				'3',
				'4',
				'5',
				'6',
				'7',
				'8',
				'9',
				'A',
				'B',
				'C',
				'D',
				'E',
				'F'
			};
            char[] ret = new char[length * 2];
            int retIdx = 0;
            for (int i = 0; i < length; i++) {
                ret[retIdx++] = hex[(data[offset + i] >> 4) & 0xF];
                ret[retIdx++] = hex[data[offset + i] & 0xF];
            }
            return new string(ret, 0, retIdx);
        }

        /// <summary>
        /// Callers pass ANSI positions; for ISO records, offsets 18 and above move back 4, so the
        /// capture device ID asked for at 18 is read from 14, while lower offsets are used
        /// unchanged.
        /// </summary>
        private byte[] SubArray(int offset, int length) {
            byte[] buffer = new byte[length];

            // shift the values after the a CBEFF patron header for ISO objects
            if (this.iso && offset >= 18) {
                offset -= 4;
            }

            System.Array.Copy(this.data, offset, buffer, 0, length);

            return buffer;
        }

        // Converts the byte test to unsigned integer
        private int SubArrayToInt(int offset, int length) {
            byte[] buffer = this.SubArray(offset, length);

            // Each byte is shifted in from the right, so the first is most significant: 0x1F, 0x40
            // give 0x1F40 = 8000.
            int x = 0;
            for (int n = 0; n < buffer.Length; n++) {
                x = (x << 8) | (buffer[n] & 0xFF);
            }
            return x;
        }

        /// <summary>
        /// Converts the byte test to string
        /// </summary>
        private string SubArrayToString(int offset, int length) {
            byte[] value = this.SubArray(offset, length);

            // Trim drops leading and trailing whitespace from the decoded text.
            return Encoding.UTF8.GetString(value, 0, value.Length).Trim();
        }

        /// <summary>
        /// Gets ANSI INCITS 381-2004 / ISO-IEC 19794-4-2005 finger image-based data interchange format record
        /// </summary>
        /// <returns>The data associated with the object</returns>
        public byte[] GetData() {
            // Returns the stored array itself, not a copy.
            return this.data;
        }

        //
		// Data interchange format header (50 bytes)
		//

        // gets the data interchange format header data (ANSI-50, ISO-46)
        public byte[] GetHeader() {
            // Starting at offset 0, the ISO header is read unshifted, simply 4 bytes shorter.
            if (iso)
                return SubArray(0, 46);
            else
                return SubArray(0, 50);
        }

        // gets the data interchange format header as hex string (ANSI-50, ISO-46)
        public string GetHeaderAsHexString() {
            byte[] bytes = this.GetHeader();
            return AnsiIso.ByteArrayToHexString(bytes, 0, bytes.Length);
        }

        // gets the format identifier as string (default: “FMR/0x00”)
        public string GetFormatIdentifierAsString() {
            // Bytes 0 to 7 lie before the shifted range, so both formats read the identifier and
            // version at the same place.
            return this.SubArrayToString(0, 4);
        }

        // gets the format identifier as byte array (default: “FMR/0x00”)
        public byte[] GetFormatIdentifier() {
            return this.SubArray(0, 4);
        }

        // gets the version number as string (default: 0x32302000)
        public string GetVersionNumberAsString() {
            return this.SubArrayToString(4, 4);
        }

        // gets the version number as byte array (default: 0x32302000)
        public byte[] GetVersionNumber() {
            return this.SubArray(4, 4);
        }

        // gets the record length (default: 14 + Length of representation)
        public int GetRecordLength() {
            return this.SubArrayToInt(8, 6);
        }

        // gets the product identifier (organization part) (default: 0x00000000)
        public byte[] GetProductIdentifier() {
            // no support for ISO
            if (iso)
                return new byte[4];

            // ANSI only, bytes 14 to 17; for ISO the four zero bytes above make the hex string
            // read 00000000.
            return this.SubArray(14, 4);
        }

        // gets the product identifier (product part) as hex string (default: 0x00000000)
        public string GetProductIdentifierAsHexString() {
            byte[] bytes = this.GetProductIdentifier();
            return AnsiIso.ByteArrayToHexString(bytes, 0, bytes.Length);
        }

        // gets the capture device ID, device internal value (default: 0x0000)
        public byte[] GetCaptureDeviceID() {
            return this.SubArray(18, 2);
        }

        // gets the capture device ID as hex string (default: 0x0000)
        public string GetCaptureDeviceIDAsHexString() {
            byte[] bytes = this.GetCaptureDeviceID();
            return AnsiIso.ByteArrayToHexString(bytes, 0, bytes.Length);
        }

        // gets the image acquisition level (default: 0x0000 for live scan)
        public int GetImageAsquisionLevel() {
            return this.SubArrayToInt(20, 2);
        }

        // gets the number of fingers (default: 0x01 for 1 fingerprint)
        public int GetNumberOfFingers() {
            return this.SubArrayToInt(22, 1);
        }

        // gets the scale units (default: 0x02 for digital images in pixels per inch)
        public int GetScaleUnits() {
            return this.SubArrayToInt(23, 1);
        }

        // gets the horizontal scan resolution (default: 0x1f40 for 500 ppi)
        public int GetScanResolutionHorz() {
            return this.SubArrayToInt(24, 2);
        }

        // gets the vertical scan resolution (default: 0x1f40 for 500 ppi)
        public int GetScanResolutionVert() {
            return this.SubArrayToInt(26, 2);
        }

        // gets the horizontal image resolution (default: 0x1f40 for 500 ppi)
        public int GetImageResolutionHorz() {
            return this.SubArrayToInt(28, 2);
        }

        // gets the vertical image resolution (default: 0x1f40 for 500 ppi)
        public int GetImageResolutionVert() {
            return this.SubArrayToInt(30, 2);
        }

        // gets the pixel depth (default: 0x08 for 8 bits per pixel)
        public int GetPixelDepth() {
            return this.SubArrayToInt(32, 1);
        }

        // gets the image compression algorithm (default: 0x00 for none)
        public int GetImageCompressionAlgorithm() {
            return this.SubArrayToInt(33, 1);
        }

        // gets the finger data length (default: 34 +finger image data length)
        public int GetFingerDataBlockLength() {
            // Offset 36, or 32 for ISO; the length counts the block's own 14-byte header at 36 to
            // 49 as well as the image.
            return this.SubArrayToInt(36, 4);
        }

        // gets the finger position (default: 0x02 for left index finger)
        public int GetFingerPosition() {
            return this.SubArrayToInt(40, 1);
        }

        // gets the count of views (default: 0x00)
        public int GetCountOfViews() {
            return this.SubArrayToInt(41, 1);
        }

        // gets the view number (default: 0x00)
        public int GetViewNumber() {
            return this.SubArrayToInt(42, 1);
        }

        // gets the finger image quality (0-100)
        public int GetFingerImageQuality() {
            return this.SubArrayToInt(43, 1);
        }

        // gets the impression type (default: 0x00 for live-scan-plain)
        public int GetImpressionType() {
            return this.SubArrayToInt(44, 1);
        }

        // gets the horizontal image line length
        public int GetHorizontalLineLength() {
            // Two-byte fields at 45 to 46 and 47 to 48, read 4 bytes lower for ISO.
            return this.SubArrayToInt(45, 2);
        }

        // gets the vertical image line length
        public int GetVerticalLineLength() {
            return this.SubArrayToInt(47, 2);
        }

        //
		// Finger data
		//

        // gets the image data (finger data length - 14)
        public byte[] GetImageData() {
            // Image bytes start right after the finger block header at 50, or 46 for ISO, and
            // number block length minus 14: a block length of 1014 yields 1000 bytes.
            return this.SubArray(50, this.GetFingerDataBlockLength() - 14);
        }

        //
		// Object
		//

        /// <summary>
        /// Returns the object as string.
        /// </summary>
        /// <returns>Retrieves the name of the current  object as a string. </returns>
        public override string ToString() {
            // Depends only on the iso flag, not on the record's contents.
            if (iso)
                return "ISO/IEC 19794-4-2005 Finger Image-Based Data Interchange Format Record";

            return "ANSI INCITS 381-2004 Finger Image-Based Data Interchange Format Record";
        }
    }

}
