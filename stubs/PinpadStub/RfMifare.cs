// Part of the pinpad stand-in (a device stand-in, not the real pinpad): the ISO14443A cards, a Mifare
// Classic 1K and a Mifare Ultralight C, answering the frames ISO14443Card builds.
using System;
using System.Collections.Generic;
using System.Text;
using Sybedor.Api.Util;

namespace PinpadStub
{
    public partial class PinpadDevice
    {
        /// <summary>
        /// An ISO14443A card: detected with its ATQA (as sent on air, low byte first), SAK and UID;
        /// a select with its UID (0x93) ends any authentication.
        /// </summary>
        private abstract class RfIso14443aCard : RfCard
        {
            protected readonly byte[] mUid;
            private readonly byte[] mAtqa;
            private readonly byte mSak;
            protected bool mAuthenticated;

            protected RfIso14443aCard(byte[] uid, byte[] atqa, byte sak)
            {
                mUid = uid;
                mAtqa = atqa;
                mSak = sak;
            }

            public override int Channel => RC663_CHANNEL_ISO14443A;

            public override byte[] Detect()
            {
                byte[] data = new byte[3 + mUid.Length];
                data[0] = mAtqa[0];
                data[1] = mAtqa[1];
                data[2] = mSak;
                mUid.CopyTo(data, 3);
                return data;
            }

            public override byte[] Transceive(byte[] frame)
            {
                if (frame[0] != 0x93)
                {
                    return Command(frame);
                }
                if (!Matches(frame, 1, mUid.Length))
                {
                    throw new DeviceError(RF_NO_ANSWER);
                }
                mAuthenticated = false;
                return new byte[] { mSak };
            }

            protected abstract byte[] Command(byte[] frame);

            /// <summary>True when the frame holds the last count bytes of the UID at offset.</summary>
            protected bool Matches(byte[] frame, int offset, int count)
            {
                for (int i = 0; i < count; i++)
                {
                    if (frame.Length <= offset + i || frame[offset + i] != mUid[mUid.Length - count + i])
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Mifare Classic 1K: 64 blocks of 16 bytes in sectors of four; the last block of a sector
        /// (the trailer) holds key A, the access bits and key B. Reading or writing a block needs a
        /// key A or B authentication against its sector's trailer; block 0 is read-only and key A
        /// reads as zeros. A wrong key leaves the card mute.
        /// </summary>
        private class RfMifareClassic : RfIso14443aCard
        {
            private readonly Dictionary<int, byte[]> mReaderKeys;
            private readonly byte[] mBlocks = new byte[64 * 16];
            private int mSector;

            public RfMifareClassic(Dictionary<int, byte[]> readerKeys)
                : base(new byte[] { 0xA1, 0xB2, 0xC3, 0xD4 }, new byte[] { 0x04, 0x00 }, 0x08)
            {
                mReaderKeys = readerKeys;
                mUid.CopyTo(mBlocks, 0);
                mBlocks[4] = (byte)(mUid[0] ^ mUid[1] ^ mUid[2] ^ mUid[3]);
                mBlocks[5] = 0x08;
                mBlocks[6] = 0x04;
                for (int trailer = 3 * 16; trailer < mBlocks.Length; trailer += 4 * 16)
                {
                    for (int i = 0; i < 16; i++)
                    {
                        mBlocks[trailer + i] = 0xFF; // transport keys A and B: FF FF FF FF FF FF
                    }
                    mBlocks[trailer + 6] = 0xFF;
                    mBlocks[trailer + 7] = 0x07;
                    mBlocks[trailer + 8] = 0x80;
                    mBlocks[trailer + 9] = 0x69;
                }
            }

            protected override byte[] Command(byte[] frame)
            {
                int block = frame[1];
                switch (frame[0])
                {
                    case 0x60: // authenticate with key A or B: the key itself after the UID's last
                    case 0x61: // four bytes, or a key index of the reader's store before the UID
                        byte[] key;
                        if (frame.Length == 3 + mUid.Length && Matches(frame, 3, mUid.Length))
                        {
                            mReaderKeys.TryGetValue((frame[2] << 8) | (frame[0] == 0x60 ? 'A' : 'B'), out key);
                        }
                        else if (frame.Length == 12 && Matches(frame, 2, 4))
                        {
                            key = new byte[6];
                            Array.Copy(frame, 6, key, 0, 6);
                        }
                        else
                        {
                            throw new DeviceError(RF_NO_ANSWER);
                        }
                        int trailer = (block / 4 * 4 + 3) * 16 + (frame[0] == 0x60 ? 0 : 10);
                        mAuthenticated = key != null && KeyMatches(key, mBlocks, trailer);
                        if (!mAuthenticated)
                        {
                            throw new DeviceError(RF_NO_ANSWER);
                        }
                        mSector = block / 4;
                        return new byte[0];
                    case 0x30: // read a block
                        CheckAccess(block);
                        byte[] data = new byte[16];
                        Array.Copy(mBlocks, block * 16, data, 0, 16);
                        if (block % 4 == 3)
                        {
                            Array.Clear(data, 0, 6);
                        }
                        return data;
                    case 0xA0: // write a block
                        CheckAccess(block);
                        if (block == 0)
                        {
                            throw new DeviceError(RF_CARD_ERROR);
                        }
                        Array.Copy(frame, 2, mBlocks, block * 16, 16);
                        return new byte[0];
                    default:
                        throw new DeviceError(RF_CARD_ERROR);
                }
            }

            private void CheckAccess(int block)
            {
                if (!mAuthenticated || block / 4 != mSector)
                {
                    throw new DeviceError(RF_CARD_ERROR);
                }
            }

            private static bool KeyMatches(byte[] key, byte[] blocks, int offset)
            {
                for (int i = 0; i < 6; i++)
                {
                    if (key[i] != blocks[offset + i])
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Mifare Ultralight C: 48 pages of 4 bytes. Pages 0 to 2 hold the UID and its check bytes
        /// and are read-only; page 0x2A byte 0 (AUTH0) is the first page that needs the 3DES
        /// authentication, for writing, and for reading too while bit 0 of page 0x2B (AUTH1) is 0;
        /// pages 0x2C to 0x2F hold the 16-byte key, each 8-byte half in reverse order, and read as
        /// zeros. A read returns four pages; a write (0xA2) or compatibility write (0xA0) one page.
        /// </summary>
        private class RfUltralightC : RfIso14443aCard
        {
            private const int AUTH0 = 0x2A * 4;
            private const int AUTH1 = 0x2B * 4;
            private const int KEY = 0x2C * 4;
            private readonly byte[] mPages = new byte[48 * 4];
            private byte[] mRndB;

            public RfUltralightC()
                : base(new byte[] { 0x04, 0x51, 0x62, 0x73, 0x84, 0x95, 0x80 }, new byte[] { 0x44, 0x00 }, 0x00)
            {
                Array.Copy(mUid, 0, mPages, 0, 3);
                mPages[3] = (byte)(0x88 ^ mUid[0] ^ mUid[1] ^ mUid[2]);
                Array.Copy(mUid, 3, mPages, 4, 4);
                mPages[8] = (byte)(mUid[3] ^ mUid[4] ^ mUid[5] ^ mUid[6]);
                mPages[AUTH0] = 0x30; // no page protected
                byte[] key = Encoding.ASCII.GetBytes("BREAKMEIFYOUCAN!"); // the factory key
                for (int i = 0; i < 8; i++)
                {
                    mPages[KEY + i] = key[7 - i];
                    mPages[KEY + 8 + i] = key[15 - i];
                }
            }

            protected override byte[] Command(byte[] frame)
            {
                int page = frame[1];
                switch (frame[0])
                {
                    case 0x1A: // authentication step 1: ek(RndB)
                        mAuthenticated = false;
                        mRndB = new byte[8];
                        using (System.Security.Cryptography.RandomNumberGenerator random = System.Security.Cryptography.RandomNumberGenerator.Create())
                        {
                            random.GetBytes(mRndB);
                        }
                        byte[] challenge = new byte[9];
                        challenge[0] = 0xAF;
                        DES.Encrypt3CBC(Key(), new byte[8], mRndB, 0, 8).CopyTo(challenge, 1);
                        return challenge;
                    case 0xAF: // authentication step 2: ek(RndA + RndB rotated left by one byte)
                        byte[] plain = DES.Decrypt3CBC(Key(), new byte[8], frame, 1, 16);
                        bool match = mRndB != null;
                        for (int i = 0; match && i < 8; i++)
                        {
                            match = plain[8 + i] == mRndB[(i + 1) % 8];
                        }
                        mRndB = null;
                        if (!match)
                        {
                            throw new DeviceError(RF_CARD_ERROR);
                        }
                        mAuthenticated = true;
                        byte[] rndA = new byte[8];
                        for (int i = 0; i < 8; i++)
                        {
                            rndA[i] = plain[(i + 1) % 8];
                        }
                        byte[] answer = new byte[9];
                        DES.Encrypt3CBC(Key(), new byte[8], rndA, 0, 8).CopyTo(answer, 1);
                        return answer;
                    case 0x30: // read four pages, wrapping to page 0
                        CheckAccess(page, false);
                        byte[] data = new byte[16];
                        for (int i = 0; i < 4; i++)
                        {
                            int p = (page + i) % 48;
                            CheckAccess(p, (mPages[AUTH1] & 0x01) == 0);
                            if (p < KEY / 4)
                            {
                                Array.Copy(mPages, p * 4, data, i * 4, 4);
                            }
                        }
                        return data;
                    case 0xA2:
                    case 0xA0:
                        CheckAccess(page, true);
                        if (page < 3)
                        {
                            throw new DeviceError(RF_CARD_ERROR);
                        }
                        Array.Copy(frame, 2, mPages, page * 4, 4);
                        return new byte[0];
                    default:
                        throw new DeviceError(RF_CARD_ERROR);
                }
            }

            private void CheckAccess(int page, bool protect)
            {
                if (page >= 48 || (protect && page >= mPages[AUTH0] && !mAuthenticated))
                {
                    throw new DeviceError(RF_CARD_ERROR);
                }
            }

            private byte[] Key()
            {
                byte[] key = new byte[16];
                for (int i = 0; i < 8; i++)
                {
                    key[7 - i] = mPages[KEY + i];
                    key[15 - i] = mPages[KEY + 8 + i];
                }
                return key;
            }
        }
    }
}
