// Part of the pinpad stand-in (a device stand-in, not the real pinpad): command group 0x3E EMV2 transactions.
// A request is "cmd 00 data"; a reply starts with the same two bytes "cmd 00".
// Configurations: 51 (type, 4-byte big-endian length) opens a load, 52 appends a chunk of it, 53
// keeps it once the whole length came. A configuration is read as BER-TLV; its version is the value
// of its tag DF01 (0 when it has none). 02 answers the versions in BER-TLV: C1 contactless
// configuration, C2 contact configuration, C3 contactless CAPK, C4 contact CAPK (each only once
// loaded) and C5 the kernel version.
// 61 initialises, 62 deinitialises. 03 (interfaces, not looked at; timeout in seconds; start tags) needs the
// initialisation and then runs by itself as if a contactless card were presented: UI events (0x82:
// present card, processing, card read), then an online authorisation event (0x81) with the card's
// tags followed by the start tags (amount 9F02). 04 hands over the online result (TLV), 05 cancels.
// The complete event (0x83) carries the result code in two bytes, most significant first, then the
// tags: 0800 approved when the online result holds 8A "00", else 0400 declined; FFFF aborted when
// cancelled or when no online result came within the timeout.
// 08 answers the asked tags (C3: tag numbers one after another) of the last card in plain TLV. 07
// answers them enciphered in DF12 and 06 the card's track 2 text in DF06, each with the key serial
// number in DF13: 3DES CBC, zero IV, zero padding, with the DUKPT data key of that KSN under the
// ANSI X9.24 test BDK 0123456789ABCDEFFEDCBA9876543210 (KSN FFFF9876543210E000nn, nn counting up).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Sybedor.Api.Tlv;
using Sybedor.Api.Util;
using static Sybedor.Api.Pinpad.Pinpad;

namespace PinpadStub
{
    public partial class PinpadDevice
    {
        private const int EMV2_KERNEL_VERSION = 0x0100;
        private const string EMV2_TRACK2 = ";4761739001010010=25122011143804400000?";
        private static readonly byte[] EMV2_CARD = {
            0x5A, 0x08, 0x47, 0x61, 0x73, 0x90, 0x01, 0x01, 0x00, 0x10,
            0x5F, 0x24, 0x03, 0x25, 0x12, 0x31,
            0x57, 0x13, 0x47, 0x61, 0x73, 0x90, 0x01, 0x01, 0x00, 0x10, 0xD2, 0x51, 0x22, 0x01, 0x11, 0x43, 0x80, 0x44, 0x00, 0x00, 0x0F,
        };
        private static readonly byte[] EMV2_BDK = { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB, 0xCD, 0xEF, 0xFE, 0xDC, 0xBA, 0x98, 0x76, 0x54, 0x32, 0x10 };

        private readonly Dictionary<int, byte[]> mEmv2Configurations = new Dictionary<int, byte[]>();
        private MemoryStream mEmv2Load;
        private int mEmv2LoadType;
        private int mEmv2LoadLength;
        private bool mEmv2Initialized;
        private bool mEmv2Running;
        private bool mEmv2Cancelled;
        private byte[] mEmv2OnlineResult;
        private byte[] mEmv2Tags;
        private int mEmv2Counter;

        private byte[] HandleEmv2(byte[] data)
        {
            byte[] input = new byte[data.Length - 2];
            Array.Copy(data, 2, input, 0, input.Length);
            MemoryStream reply = new MemoryStream();
            reply.WriteByte(data[0]);
            reply.WriteByte(0);
            byte[] answer = Emv2Command(data[0], input);
            reply.Write(answer, 0, answer.Length);
            return reply.ToArray();
        }

        private byte[] Emv2Command(int command, byte[] input)
        {
            switch (command)
            {
                case 0x02: // versions
                    MemoryStream info = new MemoryStream();
                    int[] types = { 1, 0, 3, 2 };
                    for (int i = 0; i < types.Length; i++)
                    {
                        if (mEmv2Configurations.ContainsKey(types[i]))
                        {
                            BerTlv version = BerTlv.Find(mEmv2Configurations[types[i]], 0xDF01);
                            Emv2Write(info, new BerTlv(0xC1 + i, version != null ? Emv2Value(version) : new byte[1]).ToByteArray());
                        }
                    }
                    Emv2Write(info, new BerTlv(0xC5, new byte[] { EMV2_KERNEL_VERSION >> 8, EMV2_KERNEL_VERSION & 0xFF }).ToByteArray());
                    return info.ToArray();
                case 0x03: // start a transaction
                    MemoryStream tags = new MemoryStream();
                    Emv2Write(tags, EMV2_CARD);
                    tags.Write(input, 2, input.Length - 2);
                    lock (mEmv2Configurations)
                    {
                        if (!mEmv2Initialized)
                        {
                            throw new DeviceError(ERROR_NOT_INIT);
                        }
                        if (mEmv2Running)
                        {
                            throw new DeviceError(ERROR_GENERAL);
                        }
                        mEmv2Running = true;
                        mEmv2Cancelled = false;
                        mEmv2OnlineResult = null;
                        mEmv2Tags = tags.ToArray();
                    }
                    int timeout = input[1];
                    new Thread(() => Emv2Transaction(timeout)) { IsBackground = true }.Start();
                    return new byte[0];
                case 0x04: // online result
                case 0x05: // cancel
                    lock (mEmv2Configurations)
                    {
                        if (command == 0x04) mEmv2OnlineResult = input; else mEmv2Cancelled = true;
                        Monitor.PulseAll(mEmv2Configurations);
                    }
                    return new byte[0];
                case 0x06: // track data
                    return Emv2Encrypt(0xDF06, Encoding.ASCII.GetBytes(EMV2_TRACK2));
                case 0x07: // encrypted tags
                    return Emv2Encrypt(0xDF12, Emv2Tags(BerTlv.Find(input, 0xC3)));
                case 0x08: // plain tags
                    return Emv2Tags(BerTlv.Find(input, 0xC3));
                case 0x51: // open a configuration load
                    if (input[0] > 4)
                    {
                        throw new DeviceError(ERROR_INVALID_PARAM);
                    }
                    mEmv2LoadType = input[0];
                    mEmv2LoadLength = (input[1] << 24) | (input[2] << 16) | (input[3] << 8) | input[4];
                    mEmv2Load = new MemoryStream();
                    return new byte[0];
                case 0x52: // a chunk of the configuration
                case 0x53: // keep the configuration
                    if (mEmv2Load == null)
                    {
                        throw new DeviceError(ERROR_GENERAL);
                    }
                    Emv2Write(mEmv2Load, input);
                    if (command == 0x53)
                    {
                        byte[] configuration = mEmv2Load.ToArray();
                        mEmv2Load = null;
                        if (configuration.Length != mEmv2LoadLength)
                        {
                            throw new DeviceError(ERROR_INVALID_LENGTH);
                        }
                        mEmv2Configurations[mEmv2LoadType] = configuration;
                    }
                    return new byte[0];
                case 0x61: // initialise
                case 0x62: // deinitialise
                    mEmv2Initialized = command == 0x61;
                    return new byte[0];
                default:
                    throw new DeviceError(ERROR_INVALID_COMMAND);
            }
        }

        private void Emv2Transaction(int timeout)
        {
            Emv2UserInterface(0x15, 0x02); // present card, ready to read
            Emv2UserInterface(0x16, 0x03); // processing
            Emv2UserInterface(0x17, 0x04); // card read, remove
            Emv2Event(0x81, mEmv2Tags);
            int result;
            byte[] tags;
            lock (mEmv2Configurations)
            {
                DateTime end = DateTime.Now.AddSeconds(timeout);
                while (mEmv2OnlineResult == null && !mEmv2Cancelled && DateTime.Now < end)
                {
                    Monitor.Wait(mEmv2Configurations, end - DateTime.Now);
                }
                tags = mEmv2Tags;
                if (mEmv2Cancelled || mEmv2OnlineResult == null)
                {
                    result = EMV2_RESULT_ABORTED;
                }
                else
                {
                    BerTlv code = BerTlv.Find(mEmv2OnlineResult, 0x8A);
                    result = code != null && code.GetValueInt() == 0x3030 ? EMV2_RESULT_APPROVED : EMV2_RESULT_DECLINED;
                }
                mEmv2Running = false;
            }
            if (result != EMV2_RESULT_ABORTED)
            {
                Emv2UserInterface(result == EMV2_RESULT_APPROVED ? 0x03 : 0x07, 0x04); // approved or declined
            }
            MemoryStream complete = new MemoryStream();
            complete.WriteByte((byte)(result >> 8));
            complete.WriteByte((byte)result);
            Emv2Write(complete, tags);
            Emv2Event(0x83, complete.ToArray());
        }

        /// <summary>A UI update event laid out as Pinpad reads it: message at 4..5, status at 11, hold at 13..14.</summary>
        private void Emv2UserInterface(int message, int status)
        {
            byte[] data = new byte[13];
            data[2] = (byte)(message >> 8);
            data[3] = (byte)message;
            data[9] = (byte)status;
            Emv2Event(0x82, data);
        }

        private void Emv2Event(int code, byte[] data)
        {
            byte[] packet = new byte[data.Length + 2];
            packet[0] = (byte)code;
            Array.Copy(data, 0, packet, 2, data.Length);
            SendEvent(EVENT_EMV2, packet);
        }

        /// <summary>The last card's elements for a list of tag numbers, in plain TLV; unknown tags are left out.</summary>
        private byte[] Emv2Tags(BerTlv list)
        {
            if (mEmv2Tags == null || list == null)
            {
                throw new DeviceError(mEmv2Tags == null ? ERROR_NO_DATA : ERROR_INVALID_PARAM);
            }
            byte[] tags = Emv2Value(list);
            MemoryStream s = new MemoryStream();
            for (int i = 0; i < tags.Length; )
            {
                BerTlv found = BerTlv.Find(mEmv2Tags, Emv2ReadTag(tags, ref i));
                if (found != null)
                {
                    Emv2Write(s, found.ToByteArray());
                }
            }
            return s.ToArray();
        }

        private byte[] Emv2Encrypt(int tag, byte[] plain)
        {
            if (mEmv2Tags == null)
            {
                throw new DeviceError(ERROR_NO_DATA);
            }
            byte[] ksn = { 0xFF, 0xFF, 0x98, 0x76, 0x54, 0x32, 0x10, 0xE0, 0x00, (byte)++mEmv2Counter };
            byte[] key = Crypto.CalculateDataKey(ksn, Crypto.CalculateIPEK(EMV2_BDK, ksn));
            byte[] padded = new byte[(plain.Length + 7) / 8 * 8];
            Array.Copy(plain, padded, plain.Length);
            MemoryStream s = new MemoryStream();
            Emv2Write(s, new BerTlv(tag, Crypto.Encrypt3DESCBC(key, padded)).ToByteArray());
            Emv2Write(s, new BerTlv(0xDF13, ksn).ToByteArray());
            return s.ToArray();
        }

        /// <summary>The value of an element: its encoding without the tag and the length.</summary>
        private static byte[] Emv2Value(BerTlv tlv)
        {
            byte[] encoded = tlv.ToByteArray();
            int i = 0;
            Emv2ReadTag(encoded, ref i);
            int length = encoded[i++];
            if (length > 0x80)
            {
                i += length & 0x7F;
            }
            byte[] value = new byte[encoded.Length - i];
            Array.Copy(encoded, i, value, 0, value.Length);
            return value;
        }

        private static int Emv2ReadTag(byte[] data, ref int i)
        {
            int tag = data[i];
            if ((data[i++] & 0x1F) == 0x1F)
            {
                do
                {
                    tag = (tag << 8) | data[i];
                } while ((data[i++] & 0x80) != 0);
            }
            return tag;
        }

        private static void Emv2Write(Stream s, byte[] data)
        {
            s.Write(data, 0, data.Length);
        }
    }
}
