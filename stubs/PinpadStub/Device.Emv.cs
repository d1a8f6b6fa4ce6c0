// Part of the pinpad stand-in (a device stand-in, not the real pinpad): command group 0x37 EMV contact
// kernel. A small model of a kernel over the chip card of Device.SmartCard.cs: it keeps a tag store
// (TVR 95 and TSI 9B among its tags), the terminal's application list and CA public keys, and answers
// every command with two status bytes (low byte first, the codes of EMVStatusCodes) before the data.
// TVR and TSI bits are named as the EMV books do: byte 1..5 (TSI 1..2), bit 8 (high) .. bit 1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Sybedor.Api.Util;
using static Sybedor.Api.Pinpad.Pinpad;

namespace PinpadStub
{
    public partial class PinpadDevice
    {
        private const int EMV_SUCCESS = 0x00, EMV_LIST_AVAILABLE = 0x01, EMV_APPLICATION_AVAILABLE = 0x02,
            EMV_NO_COMMON_APPLICATION = 0x03, EMV_RESULT_NEEDED = 0x06, EMV_AUTH_COMPLETED = 0x07,
            EMV_AUTH_NOT_DONE = 0x08, EMV_TRANSACTION_ONLINE = 0x0D, EMV_TRANSACTION_APPROVED = 0x0E,
            EMV_TRANSACTION_DENIED = 0x0F, EMV_INVALID_PIN = 0x11, EMV_INVALID_PIN_LAST_ATTEMPT = 0x12,
            EMV_FAILURE = 0x32, EMV_NO_DATA_FOUND = 0x33, EMV_SYSTEM_ERROR = 0x34, EMV_DATA_FORMAT_ERROR = 0x35,
            EMV_INVALID_ATR = 0x36, EMV_ABORT_TRANSACTION = 0x37, EMV_APPLICATION_NOT_FOUND = 0x38,
            EMV_INVALID_APPLICATION = 0x39, EMV_ERROR_AC_PROCESS = 0x43, EMV_NO_SCRIPT_LOADED = 0x3C,
            EMV_TAG_NOT_FOUND = 0x3D, EMV_INVALID_TAG = 0x3E, EMV_INVALID_KEY = 0x41, EMV_NO_CURRENT_METHOD = 0x45;

        // tag -> { EMVTagDetails type (0 binary, 1 BCD, 2 ASCIIZ), maximum length }
        private static readonly Dictionary<int, int[]> EmvTagFormats = new Dictionary<int, int[]>
        {
            { 0x4F, new[] { 0, 16 } }, { 0x50, new[] { 2, 16 } }, { 0x57, new[] { 0, 19 } }, { 0x5A, new[] { 1, 10 } },
            { 0x5F20, new[] { 2, 26 } }, { 0x5F24, new[] { 1, 3 } }, { 0x5F2A, new[] { 1, 2 } }, { 0x8A, new[] { 2, 2 } },
            { 0x91, new[] { 0, 16 } }, { 0x95, new[] { 0, 5 } }, { 0x99, new[] { 2, 12 } }, { 0x9A, new[] { 1, 3 } },
            { 0x9B, new[] { 0, 2 } }, { 0x9C, new[] { 1, 1 } }, { 0x9F02, new[] { 1, 6 } }, { 0x9F1B, new[] { 0, 4 } },
            { 0x9F26, new[] { 0, 8 } }, { 0x9F27, new[] { 0, 1 } }, { 0x9F36, new[] { 0, 2 } },
        };

        private const int EmvCvmEnded = 0x1000;

        private bool mEmvLoaded;
        private readonly Dictionary<int, byte[]> mEmvTags = new Dictionary<int, byte[]>();
        private readonly HashSet<int> mEmvStringTags = new HashSet<int>();
        private readonly List<byte[]> mEmvTerminalApps = new List<byte[]>(); // match criteria, then the AID
        private readonly Dictionary<int, byte[][]> mEmvKeys = new Dictionary<int, byte[][]>(); // rid << 8 | index
        private int mEmvApp = -1; // the card application chosen by initial application processing
        private int mEmvCvm; // the next rule of the CVM list; past the end once cardholder verification ended
        private bool mEmvCvmPending, mEmvCvmBypassAll, mEmvCvmDone, mEmvIssuerAuthenticated;

        private byte[] HandleEmv(byte[] data)
        {
            byte[] reply = new byte[0];
            int status = data[0] != 0x01 && !mEmvLoaded ? EMV_SYSTEM_ERROR : EmvCommand(data, ref reply);
            byte[] result = new byte[2 + reply.Length];
            result[0] = (byte)status;
            result[1] = (byte)(status >> 8);
            reply.CopyTo(result, 2);
            return result;
        }

        private int EmvCommand(byte[] data, ref byte[] reply)
        {
            switch (data[0])
            {
                case 0x01: // load the kernel: a new transaction
                    mEmvLoaded = true;
                    mEmvTags.Clear();
                    mEmvStringTags.Clear();
                    mEmvTags[0x95] = new byte[5];
                    mEmvTags[0x9B] = new byte[2];
                    mEmvApp = -1;
                    mEmvCvm = 0;
                    mEmvCvmPending = mEmvCvmBypassAll = mEmvCvmDone = mEmvIssuerAuthenticated = false;
                    return EMV_SUCCESS;
                case 0x02: // unload the kernel
                    mEmvLoaded = false;
                    return EMV_SUCCESS;
                case 0x03: // version: name, type and date DDMMYY, as EmvGetVersion reads them
                    reply = Encoding.ASCII.GetBytes("1.00 CT 150325");
                    return EMV_SUCCESS;
                case 0x04: // ATR validation: warm reset flag, ATR
                    return ValidAtr(ChipCard.Slice(data, 2, data.Length - 2)) ? EMV_SUCCESS : EMV_INVALID_ATR;
                case 0x05: // the terminal's applications: method, include blocked, count, then per
                           // application the AID length, the AID, the match criteria and the label up to a 0
                    mEmvTerminalApps.Clear();
                    int pos = 4;
                    for (int n = 0; n < data[3]; n++)
                    {
                        byte[] app = new byte[1 + data[pos]];
                        Array.Copy(data, pos + 1, app, 1, app.Length - 1);
                        pos += app.Length;
                        app[0] = data[pos];
                        pos = Array.IndexOf(data, (byte)0, pos + 1) + 1;
                        if (pos == 0)
                        {
                            return EMV_DATA_FORMAT_ERROR;
                        }
                        mEmvTerminalApps.Add(app);
                    }
                    return EMV_SUCCESS;
                case 0x06: // common applications: selection required, count, then AID and label per application
                    if (!mScInserted)
                    {
                        return EMV_ABORT_TRANSACTION;
                    }
                    MemoryStream list = new MemoryStream();
                    int count = 0;
                    for (int i = 0; i < ChipCard.Aids.Length; i++)
                    {
                        if (EmvTerminalAccepts(ChipCard.Aids[i]))
                        {
                            byte[] label = Encoding.ASCII.GetBytes(ChipCard.Labels[i]);
                            list.WriteByte((byte)ChipCard.Aids[i].Length);
                            list.Write(ChipCard.Aids[i], 0, ChipCard.Aids[i].Length);
                            list.WriteByte((byte)label.Length);
                            list.Write(label, 0, label.Length);
                            count++;
                        }
                    }
                    reply = ChipCard.Join(new[] { (byte)(count > 1 ? 1 : 0), (byte)count }, list.ToArray());
                    return count == 0 ? EMV_NO_COMMON_APPLICATION : count == 1 ? EMV_APPLICATION_AVAILABLE : EMV_LIST_AVAILABLE;
                case 0x07: // initial application processing of an AID, and reading the application's data
                    byte[] aid = ChipCard.Slice(data, 1, data.Length - 1);
                    int found = Array.FindIndex(ChipCard.Aids, a => ChipCard.StartsWith(a, aid) && a.Length == aid.Length);
                    if (!mScInserted)
                    {
                        return EMV_ABORT_TRANSACTION;
                    }
                    if (found < 0 || !EmvTerminalAccepts(aid))
                    {
                        return EMV_APPLICATION_NOT_FOUND;
                    }
                    mEmvApp = found;
                    mEmvTags[0x4F] = aid;
                    mEmvTags[0x50] = Encoding.ASCII.GetBytes(ChipCard.Labels[found]);
                    foreach (int tag in mScCard.Tags.Keys)
                    {
                        mEmvTags[tag] = (byte[])mScCard.Tags[tag].Clone();
                    }
                    return EMV_SUCCESS;
                case 0x08: // read the application data of the given tags (two bytes each, low byte first) again
                    if (mEmvApp < 0)
                    {
                        return EMV_INVALID_APPLICATION;
                    }
                    for (int i = 2; i + 1 < data.Length; i += 2)
                    {
                        int tag = data[i] | (data[i + 1] << 8);
                        if (!mScCard.Tags.ContainsKey(tag))
                        {
                            return EMV_TAG_NOT_FOUND;
                        }
                        mEmvTags[tag] = (byte[])mScCard.Tags[tag].Clone();
                    }
                    return EMV_SUCCESS;
                case 0x09: // offline data authentication (SDA) with the CA key the card names; then the floor limit if asked
                    if (mEmvApp < 0)
                    {
                        return EMV_INVALID_APPLICATION;
                    }
                    EmvSetBit(0x9B, 1, 8);
                    bool keyFound = mEmvKeys.ContainsKey((ChipCard.Aids[mEmvApp][4] << 8) | mEmvTags[0x8F][0]);
                    if (!keyFound)
                    {
                        EmvSetBit(0x95, 1, 7); // SDA failed
                    }
                    if (data[1] != 0 && EmvNumber(0x9F02, 16) > EmvNumber(0x9F1B, 256))
                    {
                        EmvSetBit(0x95, 4, 8); // transaction exceeds floor limit
                    }
                    return keyFound ? EMV_SUCCESS : EMV_AUTH_NOT_DONE;
                case 0x0A: // processing restrictions: the expiry date against the transaction date (9A, else today)
                    if (mEmvApp < 0)
                    {
                        return EMV_INVALID_APPLICATION;
                    }
                    string date = mEmvTags.ContainsKey(0x9A) ? BitConverter.ToString(mEmvTags[0x9A]) : DateTime.Today.ToString("yy-MM-dd");
                    if (string.CompareOrdinal(date.Replace("-", ""), BitConverter.ToString(mEmvTags[0x5F24]).Replace("-", "")) > 0)
                    {
                        EmvSetBit(0x95, 2, 7); // expired application
                    }
                    return EMV_SUCCESS;
                case 0x0B: // terminal risk management: forced online or not
                    EmvSetBit(0x9B, 1, 4);
                    if (data[1] != 0)
                    {
                        EmvSetBit(0x95, 4, 4); // merchant forced transaction online
                    }
                    return EMV_SUCCESS;
                case 0x0C: // cardholder verification: the next method of the card's CVM list
                    return EmvNextCvm();
                case 0x0D: // the result of the current method (Pinpad.EMV_AUTH_RESULT_*)
                    if (!mEmvCvmPending)
                    {
                        return EMV_NO_CURRENT_METHOD;
                    }
                    mEmvCvmPending = false;
                    switch (data[1])
                    {
                        case 1: mEmvCvmDone = true; mEmvCvm = EmvCvmEnded; return EMV_SUCCESS;
                        case 3: EmvSetBit(0x95, 3, 5); break; // PIN pad not working
                        case 4: EmvSetBit(0x95, 3, 4); break; // PIN not entered
                        case 5: return EMV_ABORT_TRANSACTION;
                    }
                    EmvCvmFailed();
                    return EMV_SUCCESS;
                case 0x0E: // offline PIN verification with the card, of the PIN held in tag 99
                    int pinMethod = mEmvCvmPending ? mEmvTags[0x8E][8 + 2 * mEmvCvm] & 0x3F : 0;
                    if (pinMethod != 0x01 && pinMethod != 0x04)
                    {
                        return EMV_NO_CURRENT_METHOD;
                    }
                    if (!mEmvTags.ContainsKey(0x99))
                    {
                        return EMV_NO_DATA_FOUND;
                    }
                    int sw = mScCard.Verify(Encoding.ASCII.GetString(mEmvTags[0x99]));
                    if (sw == 0x9000)
                    {
                        mEmvCvmPending = false;
                        mEmvCvmDone = true;
                        mEmvCvm = EmvCvmEnded;
                        return EMV_SUCCESS;
                    }
                    if (sw > 0x63C0 && sw <= 0x63CF)
                    {
                        return EMV_INVALID_PIN; // tries left
                    }
                    EmvSetBit(0x95, 3, 6); // PIN try limit exceeded
                    mEmvCvmPending = false;
                    EmvCvmFailed();
                    return EMV_INVALID_PIN_LAST_ATTEMPT;
                case 0x0F: // GENERATE AC: type (AAC, TC, ARQC), first or second
                    return EmvGenerateAc(data[1], data[2]);
                case 0x10: // terminal action analysis: denial, online, else approval
                    return EmvActionCodes(0xDF04, 0x9F0E) ? EMV_TRANSACTION_DENIED : EmvActionCodes(0xDF05, 0x9F0F) ? EMV_TRANSACTION_ONLINE : EMV_TRANSACTION_APPROVED;
                case 0x11: // default action analysis when the terminal cannot go online
                    return EmvActionCodes(0xDF03, 0x9F0D) ? EMV_TRANSACTION_DENIED : EMV_TRANSACTION_APPROVED;
                case 0x12: // issuer authentication: tag 91 holds the ARPC and the ARC; ARPC = 3DES(AC xor ARC)
                    if (!mEmvTags.ContainsKey(0x91) || !mEmvTags.ContainsKey(0x9F26))
                    {
                        return EMV_NO_DATA_FOUND;
                    }
                    EmvSetBit(0x9B, 1, 5);
                    byte[] arpc = EmvArpc(mEmvTags[0x91]);
                    mEmvIssuerAuthenticated = arpc != null && ChipCard.StartsWith(mEmvTags[0x91], arpc);
                    if (!mEmvIssuerAuthenticated)
                    {
                        EmvSetBit(0x95, 5, 7); // issuer authentication failed
                        return EMV_FAILURE;
                    }
                    return EMV_SUCCESS;
                case 0x13: // issuer script 71 or 72: its commands (86) go to the card
                    return EmvScript(data[1]);
                case 0x14: // set or reset a TVR bit
                case 0x15: // set or reset a TSI bit
                    int updated = data[0] == 0x14 ? 0x95 : 0x9B;
                    if (!EmvBitIndex(updated, data[1], data[2]))
                    {
                        return EMV_DATA_FORMAT_ERROR;
                    }
                    mEmvTags[updated][data[1] - 1] &= (byte)~(1 << (data[2] - 1));
                    if (data[3] != 0)
                    {
                        EmvSetBit(updated, data[1], data[2]);
                    }
                    return EMV_SUCCESS;
                case 0x16: // check a TVR bit: success when set, failure when clear
                case 0x17: // check a TSI bit
                    int checkedTag = data[0] == 0x16 ? 0x95 : 0x9B;
                    if (!EmvBitIndex(checkedTag, data[1], data[2]))
                    {
                        return EMV_DATA_FORMAT_ERROR;
                    }
                    return (mEmvTags[checkedTag][data[1] - 1] & (1 << (data[2] - 1))) != 0 ? EMV_SUCCESS : EMV_FAILURE;
                case 0x18: // load a CA public key: rid, index, method, algorithm, module, exponent (03 or 010001)
                    byte[] module = ChipCard.Slice(data, 6, data[5]);
                    byte[] exponent = ChipCard.Slice(data, 7 + module.Length, data[6 + module.Length]);
                    string e = BitConverter.ToString(exponent);
                    if (module.Length == 0 || (e != "03" && e != "01-00-01"))
                    {
                        return EMV_INVALID_KEY;
                    }
                    mEmvKeys[(data[1] << 8) | data[2]] = new[] { module, exponent };
                    return EMV_SUCCESS;
                case 0x19: // remove a CA public key: rid, index
                    return mEmvKeys.Remove((data[1] << 8) | data[2]) ? EMV_SUCCESS : EMV_NO_DATA_FOUND;
                case 0x1A: // set a tag (two bytes, low byte first) as binary
                case 0x1B: // set a tag as a string, ended by a 0
                    int setTag = data[1] | (data[2] << 8);
                    mEmvTags[setTag] = ChipCard.Slice(data, 3, data.Length - 3 - (data[0] == 0x1B ? 1 : 0));
                    if (data[0] == 0x1B)
                    {
                        mEmvStringTags.Add(setTag);
                    }
                    else
                    {
                        mEmvStringTags.Remove(setTag);
                    }
                    return EMV_SUCCESS;
                case 0x1C: // get a tag as binary
                case 0x1D: // get a tag as a string
                    int getTag = data[1] | (data[2] << 8);
                    if (!mEmvTags.ContainsKey(getTag))
                    {
                        return EMV_TAG_NOT_FOUND;
                    }
                    reply = mEmvTags[getTag];
                    return EMV_SUCCESS;
                case 0x1E: // tag details: type, 0, maximum length and length (two bytes each, low byte first), as EMVTagDetails holds them
                    int detailTag = data[1] | (data[2] << 8);
                    byte[] stored;
                    mEmvTags.TryGetValue(detailTag, out stored);
                    int[] format;
                    if (!EmvTagFormats.TryGetValue(detailTag, out format))
                    {
                        if (stored == null)
                        {
                            return EMV_TAG_NOT_FOUND;
                        }
                        format = new[] { mEmvStringTags.Contains(detailTag) ? 2 : 0, 252 };
                    }
                    int length = stored == null ? 0 : stored.Length;
                    reply = new[] { (byte)format[0], (byte)0, (byte)format[1], (byte)(format[1] >> 8), (byte)length, (byte)(length >> 8) };
                    return EMV_SUCCESS;
                case 0x1F: // bypass the current PIN method (0) or all PIN methods (1)
                    if (data[1] > 1)
                    {
                        return EMV_DATA_FORMAT_ERROR;
                    }
                    if (data[1] == 0 && !mEmvCvmPending)
                    {
                        return EMV_NO_CURRENT_METHOD;
                    }
                    mEmvCvmBypassAll = data[1] == 1;
                    EmvSetBit(0x95, 3, 4); // PIN not entered
                    if (mEmvCvmPending)
                    {
                        mEmvCvmPending = false;
                        EmvCvmFailed();
                    }
                    return EMV_SUCCESS;
                case 0x80: // set tags from a TLV list
                    return EmvParseTlv(ChipCard.Slice(data, 1, data.Length - 1), (t, v) => mEmvTags[t] = v) ? EMV_SUCCESS : EMV_DATA_FORMAT_ERROR;
                case 0x81: // get tags: a TLV list of those the store holds
                case 0x82: // the same encrypted under DataKey after an id: key, id (4 bytes), tags
                    int first = data[0] == 0x81 ? 1 : 6;
                    MemoryStream tags = new MemoryStream();
                    if (data[0] == 0x82)
                    {
                        tags.Write(data, 2, 4);
                    }
                    for (int i = first; i < data.Length; i++)
                    {
                        int tag = data[i];
                        if ((tag & 0x1F) == 0x1F)
                        {
                            do
                            {
                                tag = (tag << 8) | data[++i];
                            } while ((data[i] & 0x80) != 0);
                        }
                        if (mEmvTags.ContainsKey(tag))
                        {
                            byte[] element = ChipCard.Tlv(tag, mEmvTags[tag]);
                            tags.Write(element, 0, element.Length);
                        }
                    }
                    reply = data[0] == 0x81 ? tags.ToArray() : EncryptWithDataKey(tags.ToArray());
                    return EMV_SUCCESS;
                default:
                    throw new DeviceError(ERROR_INVALID_COMMAND);
            }
        }

        /// <summary>
        /// Checks an ATR's structure: TS 3B or 3F, the interface bytes T0 and each TDi announce,
        /// the historical bytes, and the check byte (XOR of T0 to TCK is 0) when a protocol other
        /// than T=0 is named.
        /// </summary>
        private static bool ValidAtr(byte[] atr)
        {
            if (atr.Length < 2 || (atr[0] != 0x3B && atr[0] != 0x3F))
            {
                return false;
            }
            int pos = 1;
            int y = atr[1];
            bool tck = false;
            while (true)
            {
                int next = pos;
                for (int bit = 0x10; bit <= 0x80; bit <<= 1)
                {
                    next += (y & bit) != 0 ? 1 : 0;
                }
                if (next >= atr.Length)
                {
                    return false;
                }
                if ((y & 0x80) == 0)
                {
                    pos = next;
                    break;
                }
                y = atr[next];
                tck |= (y & 0x0F) != 0;
                pos = next;
            }
            int end = pos + 1 + (atr[1] & 0x0F) + (tck ? 1 : 0);
            int xor = 0;
            for (int i = 1; i < atr.Length; i++)
            {
                xor ^= atr[i];
            }
            return end == atr.Length && (!tck || xor == 0);
        }

        /// <summary>True when an application on the terminal's list matches the AID: exactly (criteria 0) or by its leading part.</summary>
        private bool EmvTerminalAccepts(byte[] aid)
        {
            foreach (byte[] app in mEmvTerminalApps)
            {
                byte[] terminalAid = new byte[app.Length - 1];
                Array.Copy(app, 1, terminalAid, 0, terminalAid.Length);
                if (ChipCard.StartsWith(aid, terminalAid) && (app[0] != 0 || aid.Length == terminalAid.Length))
                {
                    return true;
                }
            }
            return false;
        }

        private void EmvSetBit(int tag, int byteIndex, int bitIndex)
        {
            mEmvTags[tag][byteIndex - 1] |= (byte)(1 << (bitIndex - 1));
        }

        private bool EmvBitIndex(int tag, int byteIndex, int bitIndex)
        {
            return byteIndex >= 1 && byteIndex <= mEmvTags[tag].Length && bitIndex >= 1 && bitIndex <= 8;
        }

        /// <summary>A stored number: BCD digits (radix 16) or a binary value (radix 256); 0 when absent.</summary>
        private long EmvNumber(int tag, int radix)
        {
            byte[] v;
            if (!mEmvTags.TryGetValue(tag, out v))
            {
                return 0;
            }
            long n = 0;
            foreach (byte b in v)
            {
                n = radix == 16 ? n * 100 + (b >> 4) * 10 + (b & 0x0F) : (n << 8) | b;
            }
            return n;
        }

        /// <summary>True when the TVR meets the terminal's or the issuer's action code of that kind.</summary>
        private bool EmvActionCodes(int terminalTag, int issuerTag)
        {
            byte[] tvr = mEmvTags[0x95];
            for (int i = 0; i < tvr.Length; i++)
            {
                int codes = 0;
                foreach (int tag in new[] { terminalTag, issuerTag })
                {
                    codes |= mEmvTags.ContainsKey(tag) && i < mEmvTags[tag].Length ? mEmvTags[tag][i] : 0;
                }
                if ((tvr[i] & codes) != 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Walks the CVM list from the current rule: a PIN method waits for its result; signature or no CVM ends it.</summary>
        private int EmvNextCvm()
        {
            if (mEmvApp < 0)
            {
                return EMV_INVALID_APPLICATION;
            }
            if (mEmvCvmPending)
            {
                return EMV_RESULT_NEEDED;
            }
            byte[] list = mEmvTags[0x8E];
            while (8 + 2 * mEmvCvm + 1 < list.Length)
            {
                int method = list[8 + 2 * mEmvCvm] & 0x3F;
                if (method == 0x1E || method == 0x1F)
                {
                    mEmvCvmDone = true;
                    break;
                }
                if (mEmvCvmBypassAll)
                {
                    mEmvCvm++;
                    continue;
                }
                mEmvCvmPending = true;
                return method == 0x01 ? 0x09 : method == 0x02 ? 0x0A : 0x0B;
            }
            mEmvCvm = EmvCvmEnded;
            EmvSetBit(0x9B, 1, 7);
            if (!mEmvCvmDone)
            {
                EmvSetBit(0x95, 3, 8); // cardholder verification was not successful
            }
            return EMV_AUTH_COMPLETED;
        }

        /// <summary>The current method failed: the next rule applies if the rule says so, else verification ends failed.</summary>
        private void EmvCvmFailed()
        {
            bool applyNext = (mEmvTags[0x8E][8 + 2 * mEmvCvm] & 0x40) != 0;
            mEmvCvm = applyNext ? mEmvCvm + 1 : EmvCvmEnded;
        }

        /// <summary>
        /// The card's GENERATE AC: it gives what is asked, but a second TC only after a successful
        /// issuer authentication with response code 00; the AC is the first 8 bytes of the CBC
        /// encryption of amount, TVR and ATC under DataKey.
        /// </summary>
        private int EmvGenerateAc(int type, int risk)
        {
            if (mEmvApp < 0)
            {
                return EMV_INVALID_APPLICATION;
            }
            if (!mScInserted)
            {
                return EMV_ABORT_TRANSACTION;
            }
            if (type > 2 || risk < 1 || risk > 2 || (risk == 2 && type == 2))
            {
                return EMV_ERROR_AC_PROCESS;
            }
            byte[] code;
            if (risk == 2 && type == 1 && !(mEmvIssuerAuthenticated && mEmvTags.TryGetValue(0x8A, out code) && Encoding.ASCII.GetString(code) == "00"))
            {
                type = 0;
            }
            byte[] atc = mScCard.Tags[0x9F36];
            int counter = ((atc[0] << 8) | atc[1]) + 1;
            atc[0] = (byte)(counter >> 8);
            atc[1] = (byte)counter;
            mEmvTags[0x9F36] = (byte[])atc.Clone();
            byte[] amount;
            mEmvTags.TryGetValue(0x9F02, out amount);
            byte[] input = ChipCard.Join(ChipCard.Join(amount ?? new byte[6], mEmvTags[0x95]), atc);
            byte[] ac = new byte[8];
            Array.Copy(EncryptWithDataKey(input), ac, 8);
            mEmvTags[0x9F26] = ac;
            mEmvTags[0x9F27] = new[] { (byte)(type << 6) };
            EmvSetBit(0x9B, 1, 6);
            return type == 0 ? EMV_TRANSACTION_DENIED : type == 1 ? EMV_TRANSACTION_APPROVED : EMV_TRANSACTION_ONLINE;
        }

        /// <summary>The ARPC the card expects for the ARC at the end of tag 91: 3DES ECB of AC xor ARC under DataKey.</summary>
        private byte[] EmvArpc(byte[] issuerData)
        {
            if (issuerData.Length != 10)
            {
                return null;
            }
            byte[] block = (byte[])mEmvTags[0x9F26].Clone();
            block[0] ^= issuerData[8];
            block[1] ^= issuerData[9];
            return Crypto.Encrypt3DESECB(DataKey, block);
        }

        /// <summary>Runs the commands (86) of script 71 or 72 on the card; one failing sets its TVR bit.</summary>
        private int EmvScript(int script)
        {
            if (script != 0x71 && script != 0x72)
            {
                return EMV_INVALID_TAG;
            }
            if (!mEmvTags.ContainsKey(script))
            {
                return EMV_NO_SCRIPT_LOADED;
            }
            EmvSetBit(0x9B, 1, 3);
            bool ok = true;
            EmvParseTlv(mEmvTags[script], (t, v) =>
            {
                if (t == 0x86)
                {
                    byte[] answer = mScCard.Transmit(v);
                    ok &= answer[answer.Length - 2] == 0x90 || answer[answer.Length - 2] == 0x62 || answer[answer.Length - 2] == 0x63;
                }
            });
            if (!ok)
            {
                EmvSetBit(0x95, 5, script == 0x71 ? 6 : 5);
                return EMV_FAILURE;
            }
            return EMV_SUCCESS;
        }

        /// <summary>Hands each element of a BER-TLV list to the action; false when the list is malformed.</summary>
        private static bool EmvParseTlv(byte[] data, Action<int, byte[]> action)
        {
            int pos = 0;
            while (pos < data.Length)
            {
                int tag = data[pos++];
                if ((tag & 0x1F) == 0x1F)
                {
                    do
                    {
                        if (pos >= data.Length)
                        {
                            return false;
                        }
                        tag = (tag << 8) | data[pos];
                    } while ((data[pos++] & 0x80) != 0);
                }
                if (pos >= data.Length)
                {
                    return false;
                }
                int length = data[pos++];
                if (length > 0x80)
                {
                    int count = length & 0x7F;
                    length = 0;
                    for (int i = 0; i < count && pos < data.Length; i++)
                    {
                        length = (length << 8) | data[pos++];
                    }
                }
                if (length > data.Length - pos)
                {
                    return false;
                }
                byte[] value = new byte[length];
                Array.Copy(data, pos, value, 0, length);
                pos += length;
                action(tag, value);
            }
            return true;
        }
    }
}
