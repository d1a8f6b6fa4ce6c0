/*
 * Wraps one barcode reading from a scanner and works out its symbology. Parse is the only way to
 * create an instance; it passes the raw bytes to the private constructor. The constructor either
 * strips a three-byte ISO/IEC 15424 identifier such as "]E0" and decodes it with
 * ConvertBarcodeType, or treats the first byte as a single-letter scanner code for
 * ConvertOpticonBarcodeType. The type constant and payload bytes are set only at construction, and
 * the properties just read them. ISO15424 rebuilds an identifier from the type instead of keeping
 * the prefix that came in.
 */
namespace Sybedor.Api.Pinpad
{
    public class Barcode
    {
        /// <summary>
        /// Type constants run from 0 to 59, with -1 for unknown. The converters below never produce
        /// BARCODE_ALL, the RESERVED values or BARCODE_LAST.
        /// </summary>
        public const int BARCODE_ALL = 0;
        public const int BARCODE_UPCA = 1;
        public const int BARCODE_CODABAR = 2;
        public const int BARCODE_CODE25_NI2OF5 = 3;
        public const int BARCODE_CODE25_I2OF5 = 4;
        public const int BARCODE_CODE39 = 5;
        public const int BARCODE_CODE93 = 6;
        public const int BARCODE_CODE128 = 7;
        public const int BARCODE_CODE11 = 8;
        public const int BARCODE_CPCBINARY = 9;
        public const int BARCODE_DUN14 = 10;
        public const int BARCODE_EAN2 = 11;
        public const int BARCODE_EAN5 = 12;
        public const int BARCODE_EAN8 = 13;
        public const int BARCODE_EAN13 = 14;
        public const int BARCODE_EAN128 = 15;
        public const int BARCODE_GS1DATABAR = 16;
        public const int BARCODE_ITF14 = 17;
        public const int BARCODE_LATENT_IMAGE = 18;
        public const int BARCODE_PHARMACODE = 19;
        public const int BARCODE_PLANET = 20;
        public const int BARCODE_POSTNET = 21;
        public const int BARCODE_INTELLIGENT_MAIL = 22;
        public const int BARCODE_MSI_PLESSEY = 23;
        public const int BARCODE_POSTBAR = 24;
        public const int BARCODE_RM4SCC = 25;
        public const int BARCODE_TELEPEN = 26;
        public const int BARCODE_UK_PLESSEY = 27;
        public const int BARCODE_PDF417 = 28;
        public const int BARCODE_MICROPDF417 = 29;
        public const int BARCODE_DATAMATRIX = 30;
        public const int BARCODE_AZTEK = 31;
        public const int BARCODE_QRCODE = 32;
        public const int BARCODE_MAXICODE = 33;
        public const int BARCODE_RESERVED1 = 34;
        public const int BARCODE_RESERVED2 = 35;
        public const int BARCODE_RESERVED3 = 36;
        public const int BARCODE_RESERVED4 = 37;
        public const int BARCODE_RESERVED5 = 38;
        public const int BARCODE_UPCA_2 = 39;
        public const int BARCODE_UPCA_5 = 40;
        public const int BARCODE_UPCE = 41;
        public const int BARCODE_UPCE_2 = 42;
        public const int BARCODE_UPCE_5 = 43;
        public const int BARCODE_EAN13_2 = 44;
        public const int BARCODE_EAN13_5 = 45;
        public const int BARCODE_EAN8_2 = 46;
        public const int BARCODE_EAN8_5 = 47;
        public const int BARCODE_CODE39_FULL = 48;
        public const int BARCODE_ITA_PHARMA = 49;
        public const int BARCODE_CODABAR_ABC = 50;
        public const int BARCODE_CODABAR_CX = 51;
        public const int BARCODE_SCODE = 52;
        public const int BARCODE_MATRIX_2OF5 = 53;
        public const int BARCODE_IATA = 54;
        public const int BARCODE_KOREAN_POSTAL = 55;
        public const int BARCODE_CCA = 56;
        public const int BARCODE_CCB = 57;
        public const int BARCODE_CCC = 58;
        public const int BARCODE_LAST = 59;
        public const int BARCODE_UNKNOWN = -1;

        /// <summary>
        /// These defaults mean a reading that matches no branch in the constructor has type UNKNOWN
        /// and an empty payload, never a null one.
        /// </summary>
        private int mType = BARCODE_UNKNOWN;
        private byte[] mData = new byte[0];
        /// <summary>
        /// Every instance has this set to true, because the constructor is private and Parse, its
        /// only caller, always passes true.
        /// </summary>
        private bool mIsOpticonEngine = false;

        /// <summary>
        /// Chooses between the two input formats. A null array throws NullReferenceException at
        /// data.Length. Input that fits neither branch keeps type UNKNOWN and the empty payload,
        /// and its bytes are dropped.
        /// </summary>
        private Barcode(byte[] data, bool isOpticonEngine)
        {
            mType = BARCODE_UNKNOWN;
            mIsOpticonEngine = isOpticonEngine;
            // An identifier needs "]" plus two more bytes. For example, "]C0ABC123" gives the type
            // bytes "]C0", which decode to CODE128, and the payload "ABC123". The input "]E0" on
            // its own gives an empty payload. A two-byte input such as "]E" skips this branch and
            // falls to the letter-code path below.
            if (data.Length >= 3 && data[0] == ']')
            {
                byte[] barcodeType = Subarray(data, 0, 3);
                byte[] barcode = Subarray(data, 3, data.Length - 3);
                mType = ConvertBarcodeType(barcodeType, barcode);
                mData = barcode;
            }
            else
            {
                // With no "]" prefix, the first byte is read as a letter code. For example, "T"
                // followed by "ABC" gives CODE128 with payload "ABC". An unknown letter gives type
                // UNKNOWN, and that first byte is still removed from the payload.
                if (isOpticonEngine)
                {
                    if (data.Length >= 1)
                    {
                        mType = ConvertOpticonBarcodeType(data[0]);
                        mData = Subarray(data, 1, data.Length - 1);
                    }
                }
            }
        }

        /// <summary>
        /// Copies count bytes starting at index into a new array. The constructor keeps index +
        /// count inside the buffer; otherwise Array.Copy would throw. A count of 0 returns an empty
        /// array.
        /// </summary>
        private static byte[] Subarray(byte[] buffer, int index, int count)
        {
            byte[] result = new byte[count];
            System.Array.Copy(buffer, index, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// The byte arrives as an int so it can be matched against char literals. Matching is
        /// case-sensitive: "C" is UPCA but "c" is KOREAN_POSTAL. Any other value returns
        /// BARCODE_UNKNOWN.
        /// </summary>
        private static int ConvertOpticonBarcodeType(int type)
        {
            switch (type)
            {
                case 'C': return BARCODE_UPCA;
                case 'F': return BARCODE_UPCA_2;
                case 'G': return BARCODE_UPCA_5;
                case 'D': return BARCODE_UPCE;
                case 'H': return BARCODE_UPCE_2;
                case 'I': return BARCODE_UPCE_5;
                case 'B': return BARCODE_EAN13;
                case 'L': return BARCODE_EAN13_2;
                case 'M': return BARCODE_EAN13_5;
                case 'A': return BARCODE_EAN8;
                case 'J': return BARCODE_EAN8_2;
                case 'K': return BARCODE_EAN8_5;
                case 'V': return BARCODE_CODE39;
                case 'W': return BARCODE_CODE39_FULL;
                case 'Y': return BARCODE_ITA_PHARMA;
                case 'R': return BARCODE_CODABAR;
                case 'S': return BARCODE_CODABAR_ABC;
                case 'f': return BARCODE_CODABAR_CX;
                case 'O': return BARCODE_CODE25_NI2OF5;
                case 'N': return BARCODE_CODE25_I2OF5;
                case 'g': return BARCODE_SCODE;
                case 'Q': return BARCODE_MATRIX_2OF5;
                case 'P': return BARCODE_IATA;
                case 'Z': return BARCODE_MSI_PLESSEY;
                case 'd': return BARCODE_TELEPEN;
                case 'a': return BARCODE_UK_PLESSEY;
                case 'T': return BARCODE_CODE128;
                case 'U': return BARCODE_CODE93;
                case 'b': return BARCODE_CODE11;
                case 'c': return BARCODE_KOREAN_POSTAL;
                case 'y': return BARCODE_GS1DATABAR;
                case 'm': return BARCODE_CCA;
                case 'n': return BARCODE_CCB;
                case 'l': return BARCODE_CCC;
                case 't': return BARCODE_DATAMATRIX;
                case 'o': return BARCODE_AZTEK;
                case 'u': return BARCODE_QRCODE;
                case 'v': return BARCODE_MAXICODE;
                case 's': return BARCODE_MICROPDF417;
                case 'r': return BARCODE_PDF417;
            }
            return BARCODE_UNKNOWN;
        }

        /// <summary>
        /// Maps a type constant back to a three-character identifier for the ISO15424 property.
        /// Many types share one result. Any value without a case, including UNKNOWN, ALL and the
        /// reserved values, gives "]X0". So the mapping cannot be reversed exactly: EAN8_2 gives
        /// "]E7", which ConvertBarcodeType reads back as plain EAN8.
        /// </summary>
        private static string ConvertISO15424BarcodeType(int barcodeType)
        {
            switch (barcodeType)
            {
                case BARCODE_UPCA: return "]E0";
                case BARCODE_CODABAR: return "]F0";
                case BARCODE_CODE25_NI2OF5: return "]S0";
                case BARCODE_CODE25_I2OF5: return "]I0";
                case BARCODE_CODE39: return "]A0";
                case BARCODE_CODE93: return "]G0";
                case BARCODE_CODE128: return "]C0";
                case BARCODE_CODE11: return "]H0";
                case BARCODE_CPCBINARY: return "]X0";
                case BARCODE_DUN14: return "]X0";
                case BARCODE_EAN2: return "]E3";
                case BARCODE_EAN5: return "]E3";
                case BARCODE_EAN8: return "]E4";
                case BARCODE_EAN13: return "]E0";
                case BARCODE_EAN128: return "]C0";
                case BARCODE_GS1DATABAR: return "]e0";
                case BARCODE_ITF14: return "]X0";
                case BARCODE_LATENT_IMAGE: return "]X0";
                case BARCODE_PHARMACODE: return "]X0";
                case BARCODE_PLANET: return "]X0";
                case BARCODE_POSTNET: return "]X0";
                case BARCODE_INTELLIGENT_MAIL: return "]X0";
                case BARCODE_MSI_PLESSEY: return "]M0";
                case BARCODE_POSTBAR: return "]X0";
                case BARCODE_RM4SCC: return "]X0";
                case BARCODE_TELEPEN: return "]B0";
                case BARCODE_UK_PLESSEY: return "]X0";
                case BARCODE_PDF417: return "]L0";
                case BARCODE_MICROPDF417: return "]L0";
                case BARCODE_DATAMATRIX: return "]d0";
                case BARCODE_AZTEK: return "]z0";
                case BARCODE_QRCODE: return "]Q0";
                case BARCODE_MAXICODE: return "]U0";
                case BARCODE_UPCA_2: return "]E3";
                case BARCODE_UPCA_5: return "]E3";
                case BARCODE_UPCE: return "]E0";
                case BARCODE_UPCE_2: return "]E3";
                case BARCODE_UPCE_5: return "]E3";
                case BARCODE_EAN13_2: return "]E3";
                case BARCODE_EAN13_5: return "]E3";
                case BARCODE_EAN8_2: return "]E7";
                case BARCODE_EAN8_5: return "]E7";
                case BARCODE_CODE39_FULL: return "]A4";
                case BARCODE_ITA_PHARMA: return "]X0";
                case BARCODE_CODABAR_ABC: return "]F1";
                case BARCODE_CODABAR_CX: return "]F0";
                case BARCODE_SCODE: return "]X0";
                case BARCODE_MATRIX_2OF5: return "]X0";
                case BARCODE_IATA: return "]X0";
                case BARCODE_KOREAN_POSTAL: return "]X0";
                case BARCODE_CCA: return "]e1";
                case BARCODE_CCB: return "]e1";
                case BARCODE_CCC: return "]e1";
            }
            return "]X0";
        }

        /// <summary>
        /// Reads only the code character (type[1]) and the modifier (type[2]); type[0] is already
        /// known to be "]". The tests run top to bottom and the first match wins, so their order
        /// decides the cases that overlap.
        /// </summary>
        private static int ConvertBarcodeType(byte[] type, byte[] barcode)
        {
            int t1 = type[1];
            int t2 = type[2];

            // "]X4" is the only X identifier that maps to a symbology. "]X0" returns UNKNOWN at
            // its own test further down, and any other X modifier reaches the final return.
            if (t1 == 'X' && t2 == '4') { return BARCODE_EAN13; }
            if (t1 == 'E')
            {
                // For "]E0" and "]E3", the payload decides the type. A 13-byte payload whose first
                // byte is not "0" is EAN13; anything else is UPCA. For example, "4006381333931"
                // gives EAN13, "0012345678905" gives UPCA, and any 12-byte payload gives UPCA.
                // Other E modifiers go on to the E4 and E7 tests.
                if (t2 == '0' || t2 == '3')
                {
                    if (barcode.Length == 13 && barcode[0] != '0')
                    {
                        return BARCODE_EAN13;
                    }
                    return BARCODE_UPCA;
                }
            }
            if (t1 == 'E' && t2 == '4') { return BARCODE_EAN8; }
            if (t1 == 'E' && t2 == '7') { return BARCODE_EAN8; }
            // Tests on the letter alone accept any modifier, so "]A0" and "]A4" both give CODE39.
            if (t1 == 'A') { return BARCODE_CODE39; }
            if (t1 == 'F') { return BARCODE_CODABAR; }
            if (t1 == 'S' && t2 == '0') { return BARCODE_CODE25_NI2OF5; }
            if (t1 == 'I') { return BARCODE_CODE25_I2OF5; }
            if (t1 == 'M') { return BARCODE_MSI_PLESSEY; }
            // "]X0" maps to UNKNOWN, but the constructor still keeps the payload after the prefix.
            if (t1 == 'X' && t2 == '0') { return BARCODE_UNKNOWN; }
            if (t1 == 'B') { return BARCODE_TELEPEN; }
            if (t1 == 'C' && t2 == '0') { return BARCODE_CODE128; }
            if (t1 == 'C' && t2 == '1') { return BARCODE_EAN128; }
            if (t1 == 'G' && t2 == '0') { return BARCODE_CODE93; }
            if (t1 == 'H') { return BARCODE_CODE11; }
            if (t1 == 'e' && t2 == '0') { return BARCODE_GS1DATABAR; }
            if (t1 == 'd') { return BARCODE_DATAMATRIX; }
            if (t1 == 'z') { return BARCODE_AZTEK; }
            if (t1 == 'Q') { return BARCODE_QRCODE; }
            // "]L0" and "]L2" return PDF417 here, so only "]L3" reaches the MicroPDF417 test
            // below. "]L0" never gives MICROPDF417, even though ConvertISO15424BarcodeType writes
            // "]L0" for that type.
            if (t1 == 'L')
            {
                if (t2 == '0' || t2 == '2')
                {
                    return BARCODE_PDF417;
                }
            }
            if (t1 == 'L')
            {
                if (t2 == '0' || t2 == '3')
                {
                    return BARCODE_MICROPDF417;
                }
            }

            // Unmatched identifiers end here, for example "]Z0". The constructor still stores the
            // payload after the three prefix bytes.
            return BARCODE_UNKNOWN;
        }

        /// <summary>
        /// Always passes true for the Opticon engine, so input without a "]" prefix is read as a
        /// letter code followed by the payload.
        /// </summary>
        public static Barcode Parse(byte[] input)
        {
            return new Barcode(input, true);
        }

        public int Type
        {
            get { return this.mType; }
        }

        /// <summary>
        /// Gives a text name for every constant. The "UNSPECIFIED" fallback is not reached through
        /// the converters in this class, because they return only listed constants.
        /// </summary>
        public string TypeString
        {
            get
            {
                switch (this.Type)
                {
                    case BARCODE_ALL: return "ALL";
                    case BARCODE_UPCA: return "UPCA";
                    case BARCODE_CODABAR: return "CODABAR";
                    case BARCODE_CODE25_NI2OF5: return "CODE25 NI2OF5";
                    case BARCODE_CODE25_I2OF5: return "CODE25 I2OF5";
                    case BARCODE_CODE39: return "CODE39";
                    case BARCODE_CODE93: return "CODE93";
                    case BARCODE_CODE128: return "CODE128";
                    case BARCODE_CODE11: return "CODE11";
                    case BARCODE_CPCBINARY: return "CPCBINARY";
                    case BARCODE_DUN14: return "DUN14";
                    case BARCODE_EAN2: return "EAN2";
                    case BARCODE_EAN5: return "EAN5";
                    case BARCODE_EAN8: return "EAN8";
                    case BARCODE_EAN13: return "EAN13";
                    case BARCODE_EAN128: return "EAN128";
                    case BARCODE_GS1DATABAR: return "GS1 DATABAR";
                    case BARCODE_ITF14: return "ITF14";
                    case BARCODE_LATENT_IMAGE: return "LATENT IMAGE";
                    case BARCODE_PHARMACODE: return "PHARMACODE";
                    case BARCODE_PLANET: return "PLANET";
                    case BARCODE_POSTNET: return "POSTNET";
                    case BARCODE_INTELLIGENT_MAIL: return "INTELLIGENT MAIL";
                    case BARCODE_MSI_PLESSEY: return "MSI PLESSEY";
                    case BARCODE_POSTBAR: return "POSTBAR";
                    case BARCODE_RM4SCC: return "RM4SCC";
                    case BARCODE_TELEPEN: return "TELEPEN";
                    case BARCODE_UK_PLESSEY: return "UK PLESSEY";
                    case BARCODE_PDF417: return "PDF417";
                    case BARCODE_MICROPDF417: return "MICROPDF417";
                    case BARCODE_DATAMATRIX: return "DATAMATRIX";
                    case BARCODE_AZTEK: return "AZTEK";
                    case BARCODE_QRCODE: return "QRCODE";
                    case BARCODE_MAXICODE: return "MAXICODE";
                    case BARCODE_RESERVED1: return "RESERVED 1";
                    case BARCODE_RESERVED2: return "RESERVED 2";
                    case BARCODE_RESERVED3: return "RESERVED 3";
                    case BARCODE_RESERVED4: return "RESERVED 4";
                    case BARCODE_RESERVED5: return "RESERVED 5";
                    case BARCODE_UPCA_2: return "UPCA 2";
                    case BARCODE_UPCA_5: return "UPCA 5";
                    case BARCODE_UPCE: return "UPCE";
                    case BARCODE_UPCE_2: return "UPCE 2";
                    case BARCODE_UPCE_5: return "UPCE 5";
                    case BARCODE_EAN13_2: return "EAN13 2";
                    case BARCODE_EAN13_5: return "EAN13 5";
                    case BARCODE_EAN8_2: return "EAN8 2";
                    case BARCODE_EAN8_5: return "EAN8 5";
                    case BARCODE_CODE39_FULL: return "CODE39 FULL";
                    case BARCODE_ITA_PHARMA: return "ITA PHARMA";
                    case BARCODE_CODABAR_ABC: return "CODABAR ABC";
                    case BARCODE_CODABAR_CX: return "CODABAR CX";
                    case BARCODE_SCODE: return "SCODE";
                    case BARCODE_MATRIX_2OF5: return "MATRIX 2OF5";
                    case BARCODE_IATA: return "IATA";
                    case BARCODE_KOREAN_POSTAL: return "KOREAN POSTAL";
                    case BARCODE_CCA: return "CCA";
                    case BARCODE_CCB: return "CCB";
                    case BARCODE_CCC: return "CCC";
                    case BARCODE_LAST: return "LAST";
                    case BARCODE_UNKNOWN: return "UNKNOWN";
                }
                return "UNSPECIFIED";
            }
        }

        /// <summary>
        /// Built from mType, not from the incoming prefix. For example, "]E3" followed by a 12-byte
        /// payload decodes to UPCA, so this property reports "]E0".
        /// </summary>
        public string ISO15424
        {
            get
            {
                return Barcode.ConvertISO15424BarcodeType(this.mType);
            }
        }

        /// <summary>
        /// Returns the stored array itself, not a copy. A caller that changes it also changes later
        /// Data, DataString and ToString results.
        /// </summary>
        public byte[] Data
        {
            get { return this.mData; }
        }

        /// <summary>
        /// Decodes the payload as UTF-8. Bytes that are not valid UTF-8 come out as replacement
        /// characters, and no exception is thrown.
        /// </summary>
        public string DataString
        {
            get
            {
                byte[] data = this.Data;
                return System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
            }
        }

        public bool IsOpticonEngine
        {
            get
            {
                return mIsOpticonEngine;
            }
        }

        /// <summary>
        /// For example, "Barcode [Type=CODE128(7),Data=ABC123]".
        /// </summary>
        public override string ToString()
        {
            return "Barcode [Type=" + this.TypeString + "(" + this.Type + "),Data=" + this.DataString + "]";
        }
    }
}
