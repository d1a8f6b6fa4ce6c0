/*
 * Checks how the API's data classes read raw input: barcode frames with symbology identifiers or
 * engine codes, magnetic track text, response APDUs, answers to reset, and the messages and codes
 * of the device exceptions. Each test builds objects straight from bytes or strings with no
 * device, and Hex comes from CryptoTests through using static.
 */
using System;
using System.Text;
using Sybedor.Api.Card;
using Sybedor.Api.Common;
using Sybedor.Api.Linea;
using Sybedor.Api.Pinpad;
using Sybedor.Api.RFID;
using Sybedor.Api.SmartCard;
using Sybedor.Api.UniversalReader;
using Xunit;
using static Sybedor.Api.Tests.CryptoTests;

namespace Sybedor.Api.Tests
{
    public class DataHelperTests
    {
        /// <summary>
        /// Barcode.Parse takes bytes, so the test strings go through ASCII.
        /// </summary>
        private static Barcode Parse(string s)
        {
            return Barcode.Parse(Encoding.ASCII.GetBytes(s));
        }

        [Fact]
        public void BarcodeReadsSymbologyIdentifiersAndEngineCodes()
        {
            // ]E0 followed by 13 digits reads as EAN-13, and the data leaves out the
            // three-character identifier.
            Barcode ean = Parse("]E04006381333931");
            Assert.Equal(Barcode.BARCODE_EAN13, ean.Type);
            Assert.Equal("4006381333931", ean.DataString);
            // With a leading 0 among the 13 digits the test expects UPC-A instead of EAN-13.
            Assert.Equal(Barcode.BARCODE_UPCA, Parse("]E00036000291452").Type);
            Assert.Equal(Barcode.BARCODE_PDF417, Parse("]L2text").Type);
            Assert.Equal(Barcode.BARCODE_MICROPDF417, Parse("]L3text").Type);
            // Without a leading ] the first character is taken as an engine code: u gives QR code,
            // the identifier ]Q0 is produced for it, and the data starts after that character.
            Barcode qr = Parse("uhello");
            Assert.Equal(Barcode.BARCODE_QRCODE, qr.Type);
            Assert.Equal("QRCODE", qr.TypeString);
            Assert.Equal("]Q0", qr.ISO15424);
            Assert.Equal("hello", qr.DataString);
            // An unknown engine code still gets a type name and the identifier ]X0.
            Barcode unknown = Parse("#x");
            Assert.Equal("UNKNOWN", unknown.TypeString);
            Assert.Equal("]X0", unknown.ISO15424);
        }

        [Fact]
        public void Code93KeepsItsSymbologyIdentifier()
        {
            Barcode code93 = Parse("]G0CODE93");
            Assert.Equal(Barcode.BARCODE_CODE93, code93.Type);
            Assert.Equal("]G0", code93.ISO15424);
        }

        [Fact]
        public void FinancialCardParsesTrackOneAndTrackTwo()
        {
            // Track 1 is %B, the number, ^, the name, ^, then YYMM; the name's trailing space is
            // trimmed and 2912 gives year 29, month 12.
            FinancialCard one = new FinancialCard("%B4111111111111111^DOE/JOHN ^2912101?");
            Assert.Equal("4111111111111111", one.GetNumber());
            Assert.Equal("DOE/JOHN", one.GetName());
            Assert.Equal(29, one.GetExpiryYear());
            Assert.Equal(12, one.GetExpiryMonth());
            // With only one ^ there is no name field, yet the expiry after it is still read.
            FinancialCard noName = new FinancialCard("%B4111^2601");
            Assert.Null(noName.GetName());
            Assert.Equal(26, noName.GetExpiryYear());
            // Track 2 separates number and expiry with =; 2601 gives month 1.
            FinancialCard two = new FinancialCard(";5500000000000004=2601101?");
            Assert.Equal("5500000000000004", two.GetNumber());
            Assert.Equal(1, two.GetExpiryMonth());
            // Text that matches neither track yields a null number and 0 for the expiry.
            FinancialCard other = new FinancialCard("nothing");
            Assert.Null(other.GetNumber());
            Assert.Equal(0, other.GetExpiryYear());
            Assert.Throws<ArgumentNullException>(() => new FinancialCard(null));
        }

        [Fact]
        public void ResponseApduSplitsDataAndStatusWord()
        {
            // The last two bytes form the status word, with SW1 its high byte; everything before
            // them is data.
            ResponseAPDU r = new ResponseAPDU(Hex("6F00 6A82"));
            Assert.Equal(Hex("6F00"), r.GetData());
            Assert.Equal(0x6A, r.GetSW1());
            Assert.Equal(0x6A82, r.GetSW());
            Assert.Equal("SW=6A82,ADPU=6F00", r.ToString());
            Assert.Equal("SW=9000", new ResponseAPDU(Hex("9000")).ToString());
            // A single byte is too short to hold a status word.
            Assert.Throws<ArgumentException>(() => new ResponseAPDU(Hex("90")));
            Assert.Throws<ArgumentNullException>(() => new ResponseAPDU(null));
        }

        [Fact]
        public void AnswerToResetSplitsProtocolAndAtr()
        {
            // The first byte is the protocol and the rest is the ATR.
            byte[] bytes = Hex("01 3B800181");
            AnswerToReset atr = new AnswerToReset(bytes);
            // Changing the caller's array after construction must leave the protocol read back
            // unchanged.
            bytes[0] = 0;
            Assert.Equal(AnswerToReset.PROTOCOL_T1, atr.GetProtocol());
            Assert.Equal(Hex("3B800181"), atr.GetData());
            Assert.Equal("Protocol=01,ATR=3B800181", atr.ToString());
            // A lone protocol byte gives an empty ATR, and the text then leaves out the ATR part.
            Assert.Equal("Protocol=00", new AnswerToReset(new byte[1]).ToString());
            Assert.Throws<ArgumentException>(() => new AnswerToReset(new byte[0]));
            Assert.Throws<ArgumentNullException>(() => new AnswerToReset(null));
        }

        [Fact]
        public void ExceptionsTellTheirErrorCodes()
        {
            // Inside Sybedor.Api.Tests, Pinpad alone resolves to the namespace Sybedor.Api.Pinpad
            // through the enclosing Sybedor.Api before any using, hence Pinpad.Pinpad for the
            // class.
            PinpadException pinpad = new PinpadException(Pinpad.Pinpad.ERROR_SCR);
            Assert.Equal("General error in smart card reader", pinpad.Message);
            Assert.Equal(23, pinpad.ErrorCode);
            // A code with no message of its own gets the generic text ending in the number.
            Assert.Equal("Unspecified error code 99", new PinpadException(99).Message);
            LineaProException linea = new LineaProException(1003);
            Assert.Equal("Card error", linea.Message);
            // ToString gives only the message, without the type name.
            Assert.Equal("Card error", linea.ToString());
            Assert.Equal("Unspecified error code 20", new LineaProException(20).Message);
            UniversalReaderException reader = new UniversalReaderException("No reader", 5);
            Assert.Equal("No reader", reader.Message);
            Assert.Equal(5, reader.GetErrorCode());
            RFIDException rfid = new RFIDException(ErrorCodes.ETIMEOUT);
            Assert.Equal("Timeout expired", rfid.Message);
            Assert.Equal(ErrorCodes.ETIMEOUT, rfid.ErrorCode);
        }
    }
}
