// Part of the pinpad stand-in (a device stand-in, not the real pinpad): command group 0x33 smart card,
// and the small chip card model behind it. The person inserts and removes the card with
// InsertSmartCard and RemoveSmartCard; the EMV kernel (Device.Emv.cs) reads the same card.
using System;
using System.Collections.Generic;
using System.Text;
using Sybedor.Api.Tlv;
using Sybedor.Api.Util;
using static Sybedor.Api.Pinpad.Pinpad;

namespace PinpadStub
{
    public partial class PinpadDevice
    {

        /// <summary>
        /// The one documented 3DES key of the stand-in, 0123456789ABCDEF FEDCBA9876543210, whatever key
        /// number a command names: card data, EMV tags and APDUs are encrypted under it in CBC mode
        /// with a zero vector, after padding with 80 and zeros to a multiple of 8 (ISO 9797-1
        /// method 2); the chip card's cryptograms use it too.
        /// </summary>
        private static readonly byte[] DataKey = ChipCard.Hex("0123456789ABCDEFFEDCBA9876543210");

        private readonly ChipCard mScCard = new ChipCard();
        private bool mScInserted;
        private bool mScPowered;
        private int mScProtocol;

        /// <summary>The person inserts the chip card into the main slot.</summary>
        public void InsertSmartCard()
        {
            mScInserted = true;
            SendEvent(EVENT_SMART_CARD_IN, new byte[0]);
        }

        /// <summary>The person removes the chip card; it loses power.</summary>
        public void RemoveSmartCard()
        {
            mScInserted = false;
            mScPowered = false;
            SendEvent(EVENT_SMART_CARD_OUT, new byte[0]);
        }

        private byte[] HandleSmartCard(byte[] data)
        {
            switch (data[0])
            {
                case 0x01: // init: slot, voltage (3 or 5), protocol (T=0 or T=1) for the next power on
                    if (data[1] > 1 || (data[2] != 3 && data[2] != 5) || data[3] > 1)
                    {
                        throw new DeviceError(ERROR_INVALID_PARAM);
                    }
                    if (data[1] == 0)
                    {
                        mScProtocol = data[3];
                    }
                    return new byte[0];
                case 0x02: // power on: the protocol, then the ATR, as AnswerToReset reads them
                    CheckSmartCard(data[1]);
                    mScPowered = true;
                    byte[] atr = ChipCard.Atr(mScProtocol);
                    byte[] reply = new byte[1 + atr.Length];
                    reply[0] = (byte)mScProtocol;
                    atr.CopyTo(reply, 1);
                    return reply;
                case 0x03: // power off
                    if (data[1] == 0)
                    {
                        mScPowered = false;
                    }
                    return new byte[0];
                case 0x04: // check card
                    CheckSmartCard(data[1]);
                    return new byte[0];
                case 0x06: // shutdown of the reader
                    mScPowered = false;
                    mScProtocol = 0;
                    return new byte[0];
                case 0x07: // an APDU encrypted under the DUKPT data key of the KSN DukptGenerateKeyOnline just gave; the card's answer goes back encrypted the same way
                    CheckSmartCard(data[1]);
                    if (!mScPowered)
                    {
                        throw new DeviceError(ERROR_SCR);
                    }
                    byte[] key = DukptKey(Crypto.CalculateDataKey);
                    return EncryptWithKey(key, mScCard.Transmit(DecryptWithKey(key, ChipCard.Slice(data, 2, data.Length - 2))));
                default:
                    throw new DeviceError(ERROR_INVALID_COMMAND);
            }
        }

        /// <summary>Only the main slot holds a card, and only while the person has it inserted.</summary>
        private void CheckSmartCard(int slot)
        {
            if (slot != 0 || !mScInserted)
            {
                throw new DeviceError(ERROR_SCR);
            }
        }

        private static byte[] EncryptWithDataKey(byte[] plain)
        {
            return EncryptWithKey(DataKey, plain);
        }

        private static byte[] EncryptWithKey(byte[] key, byte[] plain)
        {
            byte[] padded = new byte[(plain.Length / 8 + 1) * 8];
            plain.CopyTo(padded, 0);
            padded[plain.Length] = 0x80;
            return Crypto.Encrypt3DESCBC(key, padded);
        }

        private static byte[] DecryptWithKey(byte[] key, byte[] cipher)
        {
            if (cipher.Length == 0 || cipher.Length % 8 != 0)
            {
                throw new DeviceError(ERROR_INVALID_LENGTH);
            }
            byte[] plain = Crypto.Decrypt3DESCBC(key, cipher);
            int length = Array.LastIndexOf(plain, (byte)0x80);
            if (length < 0)
            {
                throw new DeviceError(ERROR_INVALID_PARAM);
            }
            Array.Resize(ref plain, length);
            return plain;
        }

        /// <summary>
        /// The chip card: two payment applications, one record of card data (SFI 1 record 1), data
        /// objects for GET DATA, and the offline PIN 1234 with three tries.
        /// </summary>
        private class ChipCard
        {
            public static readonly byte[][] Aids = { Hex("A0000000031010"), Hex("A0000000041010") };
            public static readonly string[] Labels = { "CREDIT", "DEBIT" };
            public static readonly int[] RecordTags = { 0x5A, 0x5F20, 0x5F24, 0x57, 0x8E, 0x8F, 0x9F0D, 0x9F0E, 0x9F0F };
            public readonly Dictionary<int, byte[]> Tags = new Dictionary<int, byte[]>();

            public ChipCard()
            {
                Tags[0x5A] = Hex("4111111111111111");
                Tags[0x5F20] = Encoding.ASCII.GetBytes("CARDHOLDER/TEST");
                Tags[0x5F24] = Hex("291231");
                Tags[0x57] = Hex("4111111111111111D2912101");
                Tags[0x82] = Hex("5C00"); // AIP: SDA, cardholder verification, risk management, issuer authentication
                Tags[0x94] = Hex("08010100"); // AFL: SFI 1, record 1
                Tags[0x8E] = Hex("0000000000000000" + "4103" + "4203" + "1E03"); // offline PIN, online PIN, signature
                Tags[0x8F] = Hex("92"); // CA public key index
                Tags[0x9F0D] = Hex("0000000000"); // issuer action codes: default,
                Tags[0x9F0E] = Hex("0040000000"); // denial (expired application),
                Tags[0x9F0F] = Hex("0000008800"); // online (floor limit exceeded, forced online)
                Tags[0x9F36] = Hex("0000"); // application transaction counter
                Tags[0x9F17] = Hex("03"); // PIN try counter
            }

            public static byte[] Hex(string s)
            {
                byte[] b = new byte[s.Length / 2];
                for (int i = 0; i < b.Length; i++)
                {
                    b[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
                }
                return b;
            }

            /// <summary>T=0: TS, T0 with two historical bytes; T=1: TS, T0, TD1 naming T=1, and the check byte.</summary>
            public static byte[] Atr(int protocol)
            {
                return protocol == 0 ? Hex("3B021450") : Hex("3B800181");
            }

            /// <summary>Checks an offline PIN against the card's, counting down the tries; answers the status word.</summary>
            public int Verify(string pin)
            {
                int tries = Tags[0x9F17][0];
                if (tries == 0)
                {
                    return 0x6983;
                }
                if (pin == "1234")
                {
                    Tags[0x9F17][0] = 3;
                    return 0x9000;
                }
                Tags[0x9F17][0] = (byte)--tries;
                return 0x63C0 | tries;
            }

            /// <summary>Answers an APDU: SELECT by name, READ RECORD, GET DATA, VERIFY (plaintext PIN block).</summary>
            public byte[] Transmit(byte[] apdu)
            {
                if (apdu.Length < 4)
                {
                    return Answer(null, 0x6700);
                }
                byte[] body = Slice(apdu, 5, apdu.Length > 5 ? apdu[4] : 0);
                if (apdu[0] != 0x00 && apdu[0] != 0x80)
                {
                    return Answer(null, 0x6E00);
                }
                switch (apdu[1])
                {
                    case 0xA4: // SELECT by the AID or its leading part: the FCI
                        for (int i = 0; i < Aids.Length; i++)
                        {
                            if (body.Length > 0 && StartsWith(Aids[i], body))
                            {
                                byte[] a5 = Tlv(0x50, Encoding.ASCII.GetBytes(Labels[i]));
                                return Answer(Tlv(0x6F, Join(Tlv(0x84, Aids[i]), Tlv(0xA5, a5))), 0x9000);
                            }
                        }
                        return Answer(null, 0x6A82);
                    case 0xB2: // READ RECORD: only record 1 of SFI 1
                        if (apdu[2] != 1 || apdu[3] != 0x0C)
                        {
                            return Answer(null, 0x6A83);
                        }
                        byte[] record = new byte[0];
                        foreach (int tag in RecordTags)
                        {
                            record = Join(record, Tlv(tag, Tags[tag]));
                        }
                        return Answer(Tlv(0x70, record), 0x9000);
                    case 0xCA: // GET DATA
                        int dataTag = (apdu[2] << 8) | apdu[3];
                        return Tags.ContainsKey(dataTag) ? Answer(Tlv(dataTag, Tags[dataTag]), 0x9000) : Answer(null, 0x6A88);
                    case 0x20: // VERIFY with a plaintext PIN block: 2N, the N digits, F padding
                        string digits = BitConverter.ToString(body).Replace("-", "");
                        if (body.Length != 8 || apdu[3] != 0x80 || digits[0] != '2')
                        {
                            return Answer(null, 0x6A80);
                        }
                        return Answer(null, Verify(digits.Substring(2, Convert.ToInt32(digits.Substring(1, 1), 16))));
                    default:
                        return Answer(null, 0x6D00);
                }
            }

            /// <summary>True when the bytes begin with the given leading part.</summary>
            public static bool StartsWith(byte[] bytes, byte[] part)
            {
                if (part.Length > bytes.Length)
                {
                    return false;
                }
                for (int i = 0; i < part.Length; i++)
                {
                    if (bytes[i] != part[i])
                    {
                        return false;
                    }
                }
                return true;
            }

            public static byte[] Tlv(int tag, byte[] value)
            {
                return new BerTlv(tag, value).ToByteArray();
            }

            public static byte[] Slice(byte[] data, int offset, int count)
            {
                byte[] r = new byte[count];
                Array.Copy(data, offset, r, 0, count);
                return r;
            }

            public static byte[] Join(byte[] a, byte[] b)
            {
                byte[] r = new byte[a.Length + b.Length];
                a.CopyTo(r, 0);
                b.CopyTo(r, a.Length);
                return r;
            }

            private static byte[] Answer(byte[] data, int sw)
            {
                return Join(data ?? new byte[0], new[] { (byte)(sw >> 8), (byte)sw });
            }
        }
    }
}
