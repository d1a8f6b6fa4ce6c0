/*
 * Tests card and barcode input on a pinpad connected to a PinpadDevice. The test drives the device
 * by inserting, swiping or scanning, an Events object queues the listener callbacks in order, and
 * the data is then read back through the pinpad. Events.Connect installs the listeners before
 * calling SysEnableEvents, so the mask alone decides which callbacks arrive. Decrypt undoes 3DES
 * CBC and strips method 2 padding for both the encrypted track data and the smart-card reply.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using PinpadStub;
using Sybedor.Api.Card;
using Sybedor.Api.Pinpad;
using Sybedor.Api.SmartCard;
using Sybedor.Api.Util;
using Xunit;
using static Sybedor.Api.Tests.CryptoTests;
using P = Sybedor.Api.Pinpad.Pinpad;

namespace Sybedor.Api.Tests
{
    public class PinpadCardTests
    {
        internal const string Track1 = "%B4111111111111111^DOE/JOHN^29121010000000000000?";
        internal const string Track2 = ";4111111111111111=29121010000000000000?";

        // The stand-in's documented data key: 3DES CBC, zero vector, ISO 9797-1 method 2 padding.
        internal static readonly byte[] DataKey = Hex("0123456789ABCDEFFEDCBA9876543210");

        /// <summary>
        /// Cuts the plaintext at the last 0x80 byte, so a 0x80 earlier in the data survives. For
        /// example, 16 bytes whose last 0x80 is at index 13 leave 13 bytes. If there is no 0x80,
        /// LastIndexOf gives -1 and Array.Resize throws.
        /// </summary>
        internal static byte[] Decrypt(byte[] cipher, byte[] key = null)
        {
            byte[] plain = Crypto.Decrypt3DESCBC(key ?? DataKey, cipher);
            Array.Resize(ref plain, Array.LastIndexOf(plain, (byte)0x80));
            return plain;
        }

        /// <summary>Records the events the listeners get, in order.</summary>
        private class Events : P.SmartCardListener, P.MagstripeListener, P.BarcodeListener
        {
            /// <summary>
            /// BlockingCollection is thread-safe and by default hands items out first in, first
            /// out, so callbacks from any thread reach Next in arrival order.
            /// </summary>
            public readonly BlockingCollection<string> Got = new BlockingCollection<string>();
            public void OnSmartCardInserted() { Got.Add("inserted"); }
            public void OnSmartCardRemoved() { Got.Add("removed"); }
            public void OnMagstripeRead() { Got.Add("swiped"); }
            public void OnBarcodeRead() { Got.Add("scanned"); }

            /// <summary>
            /// Waits up to 5000 ms and returns "none" instead of throwing, so a missing event shows
            /// up as an ordinary value mismatch.
            /// </summary>
            public string Next()
            {
                string e;
                return Got.TryTake(out e, 5000) ? e : "none";
            }

            /// <summary>Connects a pinpad over the stand-in with these events enabled and told to a new Events.</summary>
            public static Events Connect(int mask, out P pinpad, out PinpadDevice device)
            {
                Events events = new Events();
                pinpad = PinpadTests.Connect(out device);
                pinpad.SetSmartCardListener(events);
                pinpad.SetMagstripeListener(events);
                pinpad.SetBarcodeListener(events);
                // Enabling comes last, after all three listeners are in place.
                pinpad.SysEnableEvents(mask);
                return events;
            }
        }

        [Fact]
        public void SmartCardPowersOnWithItsAnswerToResetAndIsTrackedInAndOut()
        {
            P pinpad;
            PinpadDevice device;
            Events events = Events.Connect(P.ENABLE_SMART_CARD, out pinpad, out device);
            device.InsertSmartCard();
            Assert.Equal("inserted", events.Next());
            pinpad.ScInit(P.SC_SLOT_MAIN, P.SC_VOLTAGE_5, P.SC_PROTOCOL_T1);
            pinpad.ScCheckCard(P.SC_SLOT_MAIN);
            // The power-on reply is parsed as an answer to reset. The device's card reports
            // protocol T=1, and GetData gives the four bytes 3B800181.
            AnswerToReset atr = new AnswerToReset(pinpad.ScCardPowerOn(P.SC_SLOT_MAIN));
            Assert.Equal(AnswerToReset.PROTOCOL_T1, atr.GetProtocol());
            Assert.Equal(Hex("3B800181"), atr.GetData());
            // the APDU goes encrypted under the DUKPT data key of the next KSN; the answer comes back under it, then the KSN
            byte[] ksn = Hex("FFFF9876543210E00001");
            // The IPEK is derived from the KSN with counter 0, and the data key from the KSN with
            // counter 1.
            byte[] key = Crypto.CalculateDataKey(ksn, Crypto.CalculateIPEK(Hex("0123456789ABCDEFFEDCBA9876543210"), Hex("FFFF9876543210E00000")));
            // The 12 command bytes plus 80 00 00 00 make 16 bytes, two 3DES blocks, using the same
            // padding that Decrypt removes.
            byte[] res = pinpad.ScEncryptedCAPDU(P.SC_SLOT_MAIN, P.ALG_APDU_DUKPT, P.KEY_DUKPT, Crypto.Encrypt3DESCBC(key, Hex("00A4040007A0000000031010 80000000")));
            // A KSN is 10 bytes, so the reply is split 10 bytes from its end.
            Assert.Equal(ksn, res.AsSpan(res.Length - 10).ToArray());
            Assert.Equal(0x9000, new ResponseAPDU(Decrypt(res.AsSpan(0, res.Length - 10).ToArray(), key)).GetSW());
            pinpad.ScCardPowerOff(P.SC_SLOT_MAIN);
            pinpad.ScShutdown(P.SC_SLOT_MAIN);
            device.RemoveSmartCard();
            Assert.Equal("removed", events.Next());
            // With the card gone, ScCheckCard signals it by throwing, and the error code rides on
            // the exception.
            PinpadException e = Assert.Throws<PinpadException>(() => pinpad.ScCheckCard(P.SC_SLOT_MAIN));
            Assert.Equal(P.ERROR_SCR, e.ErrorCode);
            pinpad.Dispose();
        }

        [Fact]
        public void MagneticCardIsReadMaskedNamedAndEncrypted()
        {
            P pinpad;
            PinpadDevice device;
            Events events = Events.Connect(P.ENABLE_MAGNETIC_CARD, out pinpad, out device);
            pinpad.MsStart();
            device.SwipeCard(Track1, Track2);
            Assert.Equal("swiped", events.Next());
            Assert.Equal("DOE/JOHN", pinpad.MsGetCardholder());
            // Arguments 6, 4, 4 keep the first 6 and last 4 digits of the number, so 16 digits
            // become 6 digits, 6 stars and 4 digits.
            FinancialCard masked = new FinancialCard(Encoding.ASCII.GetString(pinpad.MsGetMaskedCardData(6, 4, 4)));
            Assert.Equal("411111******1111", masked.GetNumber());
            Assert.Equal(29, masked.GetExpiryYear());
            Assert.Equal(12, masked.GetExpiryMonth());
            // The overloads differ in plaintext layout. A 32-bit value goes first big-endian
            // (0x01020304 as 01 02 03 04, 7 as 00 00 00 07). The first form prefixes each track
            // with byte 1 or 2, and the boolean form joins both tracks with no prefix.
            Assert.Equal(Encoding.ASCII.GetBytes("\x01\x02\x03\x04\x01" + Track1 + "\x02" + Track2), Decrypt(pinpad.MsGetCardData3DESCBC(0x12, 0x01020304)));
            Assert.Equal(Encoding.ASCII.GetBytes("\0\0\0\x07" + Track2), Decrypt(pinpad.MsGetCardData3DESCBC(P.TRACK_2, 0x12, 7)));
            Assert.Equal(Encoding.ASCII.GetBytes(Track1 + Track2), Decrypt(pinpad.MsGetCardData3DESCBC(false, 0x12)));
            // MsPull brings another swiped event without a new swipe.
            pinpad.MsPull();
            Assert.Equal("swiped", events.Next());
            // After MsStop a swipe is not taken in, and the previous data stays readable. MsStart
            // then clears it, so reading the cardholder fails with ERROR_NO_DATA until the next
            // swipe.
            pinpad.MsStop();
            device.SwipeCard("%B5500000000000004^ROE/JANE^2601?", ";5500000000000004=2601?");
            Assert.Equal("DOE/JOHN", pinpad.MsGetCardholder());
            pinpad.MsStart();
            Assert.Equal(P.ERROR_NO_DATA, Assert.Throws<PinpadException>(() => pinpad.MsGetCardholder()).ErrorCode);
            pinpad.Dispose();
        }

        [Fact]
        public void MaskedCardDataChecksHowManyDigitsStayUnmasked()
        {
            PinpadDevice device;
            P pinpad = PinpadTests.Connect(out device);
            // Leading digits kept may be 0 to 6, trailing digits 0 to 4, and characters kept after
            // the separator 0 to 7. A negative first value, or one past any limit, throws
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => pinpad.MsGetMaskedCardData(-1, 4, 4));
            Assert.Throws<ArgumentException>(() => pinpad.MsGetMaskedCardData(7, 4, 4));
            Assert.Throws<ArgumentException>(() => pinpad.MsGetMaskedCardData(6, 5, 4));
            Assert.Throws<ArgumentException>(() => pinpad.MsGetMaskedCardData(6, 4, 8));
            pinpad.MsStart();
            device.SwipeCard(Track1, Track2);
            // With 0, 0, 7 every digit of the number is starred. Only the first 7 of the 20
            // characters after the separator stay, 2912101, leaving 13 stars, while sentinels,
            // name and separators pass unchanged.
            Assert.Equal("%B****************^DOE/JOHN^2912101*************?;****************=2912101*************?",
                Encoding.ASCII.GetString(pinpad.MsGetMaskedCardData(0, 0, 7)));
            pinpad.Dispose();
        }

        [Fact]
        public void BarcodeIsScannedAndParsed()
        {
            P pinpad;
            PinpadDevice device;
            Events events = Events.Connect(P.ENABLE_BARCODE, out pinpad, out device);
            pinpad.BarStart();
            device.ScanBarcode("EAN13", "4006381333931");
            Assert.Equal("scanned", events.Next());
            Barcode barcode = pinpad.BarGetBarcodeData();
            Assert.Equal(Barcode.BARCODE_EAN13, barcode.Type);
            Assert.Equal("EAN13", barcode.TypeString);
            // The type code, its name and the ISO/IEC 15424 symbology identifier all follow from
            // the scanned type EAN13.
            Assert.Equal("]E0", barcode.ISO15424);
            Assert.Equal("4006381333931", barcode.DataString);
            // BarPull raises the scanned event again for the held barcode, as MsPull does for a
            // swipe.
            pinpad.BarPull();
            Assert.Equal("scanned", events.Next());
            // After BarStop a new scan is ignored, and BarGetBarcodeData still returns the
            // previous barcode.
            pinpad.BarStop();
            device.ScanBarcode("QRCODE", "not read");
            Assert.Equal("4006381333931", pinpad.BarGetBarcodeData().DataString);
            pinpad.Dispose();
        }

        /// <summary>
        /// With mask 0 no callback is made, yet the swipe is still stored. After enabling, the
        /// insertion is the one action without an event, since only the remove flag is set for the
        /// smart card.
        /// </summary>
        [Fact]
        public void EventsReachTheListenersOnlyWhenEnabled()
        {
            P pinpad;
            PinpadDevice device;
            Events events = Events.Connect(0, out pinpad, out device);
            pinpad.MsStart();
            pinpad.BarStart();
            device.InsertSmartCard();
            device.SwipeCard(Track1, Track2);
            device.ScanBarcode("QRCODE", "first");
            Assert.Equal("DOE/JOHN", pinpad.MsGetCardholder());
            pinpad.SysEnableEvents(P.ENABLE_SMART_CARD_REMOVE | P.ENABLE_MAGNETIC_CARD | P.ENABLE_BARCODE);
            device.RemoveSmartCard();
            Assert.Equal("removed", events.Next());
            device.InsertSmartCard();
            device.SwipeCard(Track1, Track2);
            Assert.Equal("swiped", events.Next());
            device.ScanBarcode("QRCODE", "second");
            Assert.Equal("scanned", events.Next());
            // Nothing remains queued, so each enabled action produced exactly one event and the
            // insertion produced none.
            Assert.Equal(0, events.Got.Count);
            pinpad.Dispose();
        }
    }
}
