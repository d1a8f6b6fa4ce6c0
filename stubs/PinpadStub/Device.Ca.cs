// Part of the pinpad stand-in (a device stand-in, not the real pinpad): command group 0x32 CA and
// DUKPT. CA public keys (CaImportKey, by id) survive a restart once CaWriteKeysToFlash saved them.
// CaImportIssuerKey recovers the issuer certificate (EMV format 02) with a CA key, CaImportICCKey an
// ICC or PIN certificate (format 04) with the issuer key; each checks header 6A, format, trailer BC
// and the remainder length, keeps the recovered public key and answers the recovered certificate
// (the host checks its hash). CaRSAVerify raises the data to the ICC or PIN key.
// DUKPT: one key, id 0x18, from the ANSI X9.24 test BDK 0123456789ABCDEFFEDCBA9876543210 and initial
// KSN FFFF9876543210E00000. DukptGenerateKeyOnline advances the counter and answers the KSN; MAC
// (ANSI X9.19 with the MAC key variant, vector as IV), encryption (data key, ECB or CBC from the
// vector) and DUKPT PIN blocks use the key of that KSN.
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using Sybedor.Api.Util;
using static Sybedor.Api.Pinpad.Pinpad;

namespace PinpadStub
{
    public partial class PinpadDevice
    {
        private const int DUKPT_KEY = 0x18;
        private static readonly byte[] DUKPT_BDK = ChipCard.Hex("0123456789ABCDEFFEDCBA9876543210");
        private static readonly byte[] DUKPT_INITIAL_KSN = ChipCard.Hex("FFFF9876543210E00000");

        private Dictionary<int, byte[][]> mCaKeys = new Dictionary<int, byte[][]>(); // id: RID index, exponent, modulus
        private Dictionary<int, byte[][]> mSavedCaKeys = new Dictionary<int, byte[][]>();
        private byte[][] mIssuerKey; // exponent, modulus
        private readonly Dictionary<int, byte[][]> mIccKeys = new Dictionary<int, byte[][]>(); // by type
        private readonly byte[] mDukptKsn = (byte[])DUKPT_INITIAL_KSN.Clone();
        private readonly byte[] mDukptIpek = Crypto.CalculateIPEK(DUKPT_BDK, DUKPT_INITIAL_KSN);

        private byte[] HandleCa(byte[] data)
        {
            int length;
            switch (data[0])
            {
                case 0x00: // import CA key: id, RID index (5), exponent length, modulus length, exponent, modulus
                    mCaKeys[data[1]] = new[] { Slice(data, 2, 5), Slice(data, 9, data[7]), Slice(data, 9 + data[7], data[8]) };
                    return new byte[0];
                case 0x01:
                    mSavedCaKeys = new Dictionary<int, byte[][]>(mCaKeys);
                    return new byte[0];
                case 0x02: // the CA keys laid out as imported
                    MemoryStream s = new MemoryStream();
                    foreach (KeyValuePair<int, byte[][]> ca in mCaKeys)
                    {
                        s.WriteByte((byte)ca.Key);
                        s.Write(ca.Value[0], 0, 5);
                        s.WriteByte((byte)ca.Value[1].Length);
                        s.WriteByte((byte)ca.Value[2].Length);
                        s.Write(ca.Value[1], 0, ca.Value[1].Length);
                        s.Write(ca.Value[2], 0, ca.Value[2].Length);
                    }
                    return s.ToArray();
                case 0x03: // issuer key: CA key id, exponent, remainder and certificate lengths, then each
                    byte[][] ca2;
                    if (!mCaKeys.TryGetValue(data[1], out ca2))
                    {
                        throw new DeviceError(ERROR_INVALID_KEY);
                    }
                    return ImportCertified(new[] { ca2[1], ca2[2] }, 0x02, 13, 15, 36, data, out mIssuerKey);
                case 0x04: // ICC or PIN key: type, exponent, remainder and certificate lengths, then each
                    byte[][] icc;
                    byte[] recovered = ImportCertified(mIssuerKey, 0x04, 19, 21, 42, data, out icc);
                    mIccKeys[data[1]] = icc;
                    return recovered;
                case 0x05: // RSA verify: type, length, data
                    byte[][] key;
                    length = data[2];
                    if (!mIccKeys.TryGetValue(data[1], out key))
                    {
                        throw new DeviceError(ERROR_INVALID_KEY);
                    }
                    if (length != key[1].Length || data.Length != 3 + length)
                    {
                        throw new DeviceError(ERROR_INVALID_LENGTH);
                    }
                    return Rsa(Slice(data, 3, length), key);
                case 0x06: // generate the next DUKPT key: key id; answers the KSN
                case 0x08: // the current KSN
                    if (data[1] != DUKPT_KEY)
                    {
                        throw new DeviceError(ERROR_INVALID_KEY_NUMBER);
                    }
                    if (data[0] == 0x06)
                    {
                        NextKsn();
                    }
                    return (byte[])mDukptKsn.Clone();
                case 0x07: // DUKPT MAC: vector, data
                    return Mac(MAC_MODE_3, DukptKey(Crypto.CalculateMacKey), Slice(data, 1, 8), data, 9);
                case 0x09: // DUKPT encryption: 00 ECB / 02 CBC, vector, data
                    byte[] dataKey = DukptKey(Crypto.CalculateDataKey);
                    length = Blocks(data, 10);
                    switch (data[1])
                    {
                        case 0x00: return DES.Encrypt3ECB(dataKey, data, 10, length);
                        case 0x02: return DES.Encrypt3CBC(dataKey, Slice(data, 2, 8), data, 10, length);
                        default: throw new DeviceError(ERROR_INVALID_PARAM);
                    }
                default:
                    throw new DeviceError(ERROR_INVALID_COMMAND);
            }
        }

        /// <summary>
        /// Recovers a certificate (EMV issuer or ICC) with the signer's key, checks its header, format,
        /// trailer and the remainder length, and gives the certified key (exponent, modulus).
        /// </summary>
        private static byte[] ImportCertified(byte[][] signer, int format, int lengthAt, int digitsAt, int overhead, byte[] data, out byte[][] key)
        {
            if (signer == null)
            {
                throw new DeviceError(ERROR_INVALID_KEY);
            }
            byte[] exponent = Slice(data, 5, data[2]);
            byte[] remainder = Slice(data, 5 + data[2], data[3]);
            byte[] certificate = Slice(data, 5 + data[2] + data[3], data[4]);
            if (certificate.Length != signer[1].Length)
            {
                throw new DeviceError(ERROR_INVALID_LENGTH);
            }
            byte[] recovered = Rsa(certificate, signer);
            if (recovered[0] != 0x6A || recovered[1] != format || recovered[recovered.Length - 1] != 0xBC)
            {
                throw new DeviceError(ERROR_INVALID_SIGNATURE);
            }
            int digits = recovered.Length - overhead;
            int modulusLength = recovered[lengthAt];
            if (remainder.Length != Math.Max(0, modulusLength - digits))
            {
                throw new DeviceError(ERROR_INVALID_REMINDER);
            }
            byte[] modulus = new byte[modulusLength];
            Array.Copy(recovered, digitsAt, modulus, 0, modulusLength - remainder.Length);
            remainder.CopyTo(modulus, modulusLength - remainder.Length);
            key = new[] { exponent, modulus };
            return recovered;
        }

        /// <summary>data ^ exponent mod modulus, big-endian, as long as the modulus.</summary>
        private static byte[] Rsa(byte[] data, byte[][] key)
        {
            byte[] little = BigInteger.ModPow(Unsigned(data), Unsigned(key[0]), Unsigned(key[1])).ToByteArray();
            byte[] result = new byte[key[1].Length];
            for (int i = 0; i < result.Length && i < little.Length; i++)
            {
                result[result.Length - 1 - i] = little[i];
            }
            return result;
        }

        private static BigInteger Unsigned(byte[] bigEndian)
        {
            byte[] little = new byte[bigEndian.Length + 1];
            for (int i = 0; i < bigEndian.Length; i++)
            {
                little[i] = bigEndian[bigEndian.Length - 1 - i];
            }
            return new BigInteger(little);
        }

        private static byte[] Slice(byte[] data, int offset, int length)
        {
            byte[] part = new byte[length];
            Array.Copy(data, offset, part, 0, length);
            return part;
        }

        /// <summary>Advances the KSN's 21-bit counter to the next value with at most 10 one bits (ANSI X9.24).</summary>
        private void NextKsn()
        {
            int counter = ((mDukptKsn[7] & 0x1F) << 16) | (mDukptKsn[8] << 8) | mDukptKsn[9];
            int ones;
            do
            {
                counter++;
                ones = 0;
                for (int c = counter; c != 0; c >>= 1) ones += c & 1;
            }
            while (ones > 10);
            if (counter > 0x1FFFFF)
            {
                throw new DeviceError(ERROR_INVALID_KEY);
            }
            mDukptKsn[7] = (byte)((mDukptKsn[7] & 0xE0) | (counter >> 16));
            mDukptKsn[8] = (byte)(counter >> 8);
            mDukptKsn[9] = (byte)counter;
        }

        /// <summary>A key of the current KSN (Crypto.CalculateMacKey, DataKey or PinKey); none before the first generate.</summary>
        private byte[] DukptKey(Func<byte[], byte[], byte[]> variant)
        {
            if (((mDukptKsn[7] & 0x1F) | mDukptKsn[8] | mDukptKsn[9]) == 0)
            {
                throw new DeviceError(ERROR_INVALID_KEY);
            }
            return variant(mDukptKsn, mDukptIpek);
        }
    }
}
