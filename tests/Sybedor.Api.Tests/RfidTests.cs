/*
 * Tests contactless cards through the RC663 reader of a simulated pinpad. Detect connects, places
 * a card of the named kind, enables the reader and waits for OnCardDetect to hand over the card
 * object; each test then authenticates, reads and writes. Mifare Classic, Ultralight C, ISO 15693,
 * FeliCa and SRI cards are covered, including how a failed authentication, a locked block or the
 * ISO 15693 option-flag retry affects later calls. xUnit makes a new instance per test and calls
 * Dispose afterwards, which closes the pinpad Detect opened.
 */
using System;
using System.Text;
using System.Threading;
using PinpadStub;
using Sybedor.Api.RFID;
using Xunit;

namespace Sybedor.Api.Tests
{
    public class RfidTests : IDisposable
    {
        /// <summary>
        /// The placed Mifare card accepts this six-byte key for blocks 4 and 8, both as key A and
        /// as key B loaded into slot 2.
        /// </summary>
        private static readonly byte[] TransportKey = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
        private PinpadDevice mDevice;
        private Pinpad.Pinpad mPinpad;

        public void Dispose()
        {
            mPinpad.Dispose();
        }

        /// <summary>Places a card of the kind, enables detection through Pinpad.GetRfid and returns the card handed to OnCardDetect.</summary>
        private T Detect<T>(string kind) where T : ContactlessCard
        {
            // Connects on each call, so each test calls Detect once; a second call would replace
            // mPinpad before it was disposed.
            mPinpad = PinpadTests.Connect(out mDevice);
            RC663 rfid = mPinpad.GetRfid(-1);
            ContactlessCard card = null;
            ManualResetEvent detected = new ManualResetEvent(false);
            // The handler is attached before the card is placed and the reader enabled, so the
            // first detection reaches it.
            rfid.OnCardDetect += (sender, e) => { card = e.Card; detected.Set(); };
            mDevice.PlaceCard(kind);
            rfid.Enable();
            Assert.True(detected.WaitOne(5000));
            return Assert.IsType<T>(card);
        }

        private static byte[] Bytes(int length, int first)
        {
            byte[] data = new byte[length];
            // For example, Bytes(4, 9) gives 09 0A 0B 0C; the byte cast wraps values above 255.
            for (int i = 0; i < length; i++) data[i] = (byte)(first + i);
            return data;
        }

        [Fact]
        public void MifareClassicIsDetectedAndWrittenAfterAuthentication()
        {
            ISO14443Card card = Detect<ISO14443Card>("mifare1k");
            Assert.Equal(ContactlessCard.CARD_MIFARE_CLASSIC_1K, card.type);
            Assert.Equal(4, card.uid.Length);
            // Authenticating block 4 opens its sector, blocks 4 to 7, which includes block 5 for
            // the write.
            card.Authenticate('A', 4, TransportKey);
            card.Write16(5, Bytes(16, 1));
            Assert.Equal(Bytes(16, 1), card.Read16(5));
        }

        [Fact]
        public void MifareAuthenticationFailureNeedsANewAuthentication()
        {
            ISO14443Card card = Detect<ISO14443Card>("mifare1k");
            card.Authenticate('A', 8, TransportKey);
            // The failed attempt cancels the earlier authentication, so block 8 can no longer be
            // read until key B from slot 2 succeeds.
            Assert.Throws<RFIDException>(() => card.Authenticate('A', 8, new byte[6]));
            Assert.Throws<RFIDException>(() => card.Read16(8));
            card.LoadKey(2, 'B', TransportKey);
            card.Authenticate('B', 8, 2);
            Assert.Equal(16, card.Read16(8).Length);
        }

        [Fact]
        public void UltralightCAuthenticatesWithTheKeySetAndWritesPages()
        {
            ISO14443Card card = Detect<ISO14443Card>("ultralightc");
            Assert.Equal(ContactlessCard.CARD_MIFARE_ULTRALIGHT, card.type);
            byte[] key = Bytes(16, 0x40);
            card.ulcSetKey(key);
            card.ulcAuthenticate(key);
            // The wrong key is refused, yet the write below still goes through.
            Assert.Throws<RFIDException>(() => card.ulcAuthenticate(Bytes(16, 0)));
            card.Write16(4, Bytes(16, 9));
            // Only the first 4 bytes, one Ultralight page, are compared.
            Assert.Equal(Bytes(4, 9), card.Read16(4)[..4]);
        }

        [Fact]
        public void UltralightCAuthenticationSelectsTheCardSoAReadAfterARefusalSucceeds()
        {
            ISO14443Card card = Detect<ISO14443Card>("ultralightc");
            card.Write16(0x2A, Bytes(16, 8)); // AUTH0: from page 8 on, reading too (AUTH1 bit 0 is 0)
            // With AUTH0 now at page 8 and no authentication yet, the read is refused.
            Assert.Throws<RFIDException>(() => card.Read16(8));
            card.ulcAuthenticate(Encoding.ASCII.GetBytes("BREAKMEIFYOUCAN!"));
            Assert.Equal(16, card.Read16(8).Length);
        }

        [Fact]
        public void Iso15693TagIsDetectedWithItsSystemInformationAndWritten()
        {
            ISO15693Card card = Detect<ISO15693Card>("iso15693");
            Assert.Equal(8, card.uid.Length);
            // System information gives blocks of 4 bytes and 28 blocks.
            Assert.Equal(4, card.blockSize);
            Assert.Equal(28, card.maxBlocks);
            // Write returns the number of blocks written: 4 bytes at block 2 is 1 block.
            Assert.Equal(1, card.Write(2, Bytes(4, 7)));
            Assert.Equal(Bytes(4, 7), card.Read(2, 1));
            card.WriteDSFID(0x21);
            card.LockDSFID();
            // After LockDSFID a further DSFID write is refused.
            Assert.Throws<RFIDException>(() => card.WriteDSFID(0x22));
        }

        [Fact]
        public void Iso15693WriteRetriesWithTheOptionFlagAndVerifiesByReading()
        {
            ISO15693Card card = Detect<ISO15693Card>("iso15693");
            card.LockBlock(3);
            // One security status byte per block: block 2 is unlocked (0) and block 3 is locked
            // (1).
            Assert.Equal(new byte[] { 0, 1 }, card.GetBlocksSecurityStatus(2, 2));
            // refused, then unanswered with the option flag: the read-back finds the old data
            RFIDException e = Assert.Throws<RFIDException>(() => card.Write(3, Bytes(4, 1)));
            Assert.Equal(-20, e.ErrorCode);
        }

        [Fact]
        public void Iso15693WriteWithTheOptionFlagCountsEachBlockThatReadsBackRight()
        {
            ISO15693Card card = Detect<ISO15693Card>("iso15693");
            card.LockBlock(3);
            Assert.Throws<RFIDException>(() => card.Write(3, Bytes(4, 1)));
            // the option flag stays: each block goes unanswered, and the read-back finds it written
            Assert.Equal(2, card.Write(12, Bytes(8, 5)));
            Assert.Equal(Bytes(4, 9), card.Read(13, 1));
        }

        [Fact]
        public void Iso15693ReadReturnsEveryBlockAsked()
        {
            ISO15693Card card = Detect<ISO15693Card>("iso15693");
            byte[] text = Encoding.ASCII.GetBytes("iso15693 x12");
            // 12 ASCII bytes at 4 per block fill blocks 6, 7 and 8.
            Assert.Equal(3, card.Write(6, text));
            Assert.Equal(text, card.Read(6, 3));
        }

        [Fact]
        public void FeliCaCardIsDetectedAndWritten()
        {
            FeliCaCard card = Detect<FeliCaCard>("felica");
            Assert.Equal(ContactlessCard.CARD_FELICA, card.type);
            Assert.Equal(8, card.felicaPMm.Length);
            card.Write(0x1009, 1, Bytes(32, 3));
            // The 32 bytes come back with the arguments 1 and 2, which is two 16-byte FeliCa
            // blocks.
            Assert.Equal(Bytes(32, 3), card.Read(0x1009, 1, 2));
            // Reading through 0x2009 is refused.
            Assert.Throws<RFIDException>(() => card.Read(0x2009, 0, 1));
        }

        [Fact]
        public void FeliCaPollGivesTheIdmThenThePmm()
        {
            FeliCaCard card = Detect<FeliCaCard>("felica");
            card.Poll();
            // uuid holds the 8-byte IDm followed by the 8-byte PMm.
            Assert.Equal(CryptoTests.Hex("012E3C4D5E6F708100F1000000014300"), card.uuid);
            // the same polling frame through Transieve: its length byte and data only
            Assert.Equal(CryptoTests.Hex("01012E3C4D5E6F708100F1000000014300"), card.Transieve(CryptoTests.Hex("00FFFF0000")));
        }

        [Fact]
        public void SmartTagWritesReadsBackAndClears()
        {
            FeliCaCard card = Detect<FeliCaCard>("felica");
            // 150 bytes plus a 38-character tail make 188 bytes, written at offset 16 and read
            // back by that length.
            byte[] data = Encoding.ASCII.GetBytes(new string('x', 150) + "Smart Tag user memory, over two frames");
            card.SmartTagWrite(16, data);
            Assert.Equal(data, card.SmartTagRead(16, data.Length));
            card.SmartTagClearScreen();
            // The same 188 bytes at offset 2040 are refused.
            Assert.Throws<RFIDException>(() => card.SmartTagWrite(2040, data));
        }

        [Fact]
        public void RemovingTheCardEndsWaitRemoveAndResumeDetectsTheNext()
        {
            STSRICard card = Detect<STSRICard>("stsri");
            // The SRI card's Module is the RC663 from Detect, so this second handler sees the next
            // card detected.
            RC663 rfid = (RC663)card.Module;
            ContactlessCard next = null;
            ManualResetEvent detected = new ManualResetEvent(false);
            rfid.OnCardDetect += (sender, e) => { next = e.Card; detected.Set(); };
            Thread waiting = new Thread(card.WaitRemove);
            waiting.Start();
            // WaitRemove blocks: it is still running after 100 ms while the card is present and
            // returns once the card is removed.
            Assert.False(waiting.Join(100));
            mDevice.RemoveCard();
            Assert.True(waiting.Join(5000));
            // Detection carries on after the removal without another Enable call and finds the ISO
            // 15693 tag.
            mDevice.PlaceCard("iso15693");
            Assert.True(detected.WaitOne(5000));
            Assert.IsType<ISO15693Card>(next);
            rfid.Disable();
        }
    }
}
