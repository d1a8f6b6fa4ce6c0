// Part of the pinpad stand-in (a device stand-in, not the real pinpad): command group 0x31 crypto.
// Keys live in numbered slots with a usage and a version. The factory key-encryption key is in slot
// 0x01: 404142434445464748494A4B4C4D4E4F (3DES). CryptoExchangeECBKey / cryptoExchangeCBCKey (zero
// IV) load a key (8, 16 or 24 bytes; 8 bytes K are used as K K) sent encrypted under a loaded key and
// answer its check value (the first 3 bytes of the key encrypting zeros); CryptoCheckKey answers
// usage, version and check value. Requests carry an 8-byte vector (ignored, as Pinpad's doc says)
// and a 16-byte variant XORed into the key. CryptoHash does SHA1, SHA256 and MD5; HDES and RIPEMD
// answer ERROR_NOT_SUPPORT. MAC_MODE_1 is ANSI X9.9 (single DES CBC-MAC under the key's left half),
// MAC_MODE_3 ANSI X9.19 (then decrypt with the right half, encrypt with the left); data is
// zero-padded to 8 bytes. A restart drops the keys not saved with CryptoSaveKeysToFlash.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using DES = Sybedor.Api.Util.DES;
using Sybedor.Api.Util;
using static Sybedor.Api.Pinpad.Pinpad;

namespace PinpadStub
{
    public partial class PinpadDevice
    {
        private const int FACTORY_KEK_SLOT = 0x01;
        private static readonly byte[] FACTORY_KEK = ChipCard.Hex("404142434445464748494A4B4C4D4E4F");

        private class Key
        {
            public byte[] Value;
            public int Usage, Version;
        }

        private Dictionary<int, Key> mKeySlots = FactoryKeys();
        private Dictionary<int, Key> mSavedKeys = FactoryKeys();

        private static Dictionary<int, Key> FactoryKeys()
        {
            return new Dictionary<int, Key> { { FACTORY_KEK_SLOT, new Key { Value = FACTORY_KEK } } };
        }

        private byte[] HandleCrypto(byte[] data)
        {
            byte[] key;
            int length;
            switch (data[0])
            {
                case 0x03: // hash: type, data
                    HashAlgorithm hash = data[1] == 1 ? SHA1.Create() : data[1] == 2 ? SHA256.Create() : data[1] == 3 ? (HashAlgorithm)MD5.Create() : null;
                    if (hash == null)
                    {
                        throw new DeviceError(data[1] == 4 || data[1] == 5 ? ERROR_NOT_SUPPORT : ERROR_INVALID_PARAM);
                    }
                    using (hash)
                    {
                        return hash.ComputeHash(data, 2, data.Length - 2);
                    }
                case 0x05: // save the keys to flash
                    mSavedKeys = new Dictionary<int, Key>(mKeySlots);
                    return new byte[0];
                case 0x06: // 3DES: 0 ECB encrypt, 1 ECB decrypt, 2 CBC encrypt, 3 CBC decrypt; key, vector, variant, data
                    key = SlotKey(data[2], data, 11);
                    length = Blocks(data, 27);
                    switch (data[1])
                    {
                        case 0: return DES.Encrypt3ECB(key, data, 27, length);
                        case 1: return DES.Decrypt3ECB(key, data, 27, length);
                        case 2: return DES.Encrypt3CBC(key, new byte[8], data, 27, length);
                        case 3: return DES.Decrypt3CBC(key, new byte[8], data, 27, length);
                        default: throw new DeviceError(ERROR_INVALID_PARAM);
                    }
                case 0x09: // delete key
                    if (!mKeySlots.Remove(data[1]))
                    {
                        throw new DeviceError(ERROR_INVALID_KEY);
                    }
                    return new byte[0];
                case 0x0A: // check key: usage, version, check value
                    byte[] value = CheckValue(SlotKey(data[1], null, 0));
                    return new byte[] { (byte)mKeySlots[data[1]].Usage, (byte)mKeySlots[data[1]].Version, value[0], value[1], value[2] };
                case 0x0C: // MAC: mode, key, vector, variant, data
                    return Mac(data[1], SlotKey(data[2], data, 11), new byte[8], data, 27);
                case 0x0D: // exchange key: KEK, key, usage, version, 0 ECB / 1 CBC, key encrypted under the KEK
                    key = SlotKey(data[1], null, 0);
                    length = Blocks(data, 6);
                    if (length != 8 && length != 16 && length != 24)
                    {
                        throw new DeviceError(ERROR_INVALID_LENGTH);
                    }
                    byte[] plain = data[5] == 0 ? DES.Decrypt3ECB(key, data, 6, length) : DES.Decrypt3CBC(key, new byte[8], data, 6, length);
                    mKeySlots[data[2]] = new Key { Value = plain, Usage = data[3], Version = data[4] };
                    byte[] check = CheckValue(SlotKey(data[2], null, 0));
                    Record("key " + data[2] + " loaded, check value " + BitConverter.ToString(check));
                    return check;
                default:
                    throw new DeviceError(ERROR_INVALID_COMMAND);
            }
        }

        /// <summary>The key in a slot as a 3DES key, with the 16-byte variant at offset in data XORed into it (data null: none).</summary>
        private byte[] SlotKey(int slot, byte[] data, int offset)
        {
            Key k;
            if (!mKeySlots.TryGetValue(slot, out k))
            {
                throw new DeviceError(ERROR_INVALID_KEY);
            }
            byte[] key = new byte[Math.Max(16, k.Value.Length)];
            k.Value.CopyTo(key, 0);
            if (k.Value.Length == 8)
            {
                k.Value.CopyTo(key, 8);
            }
            for (int i = 0; data != null && i < 16; i++)
            {
                key[i] ^= data[offset + i];
            }
            return key;
        }

        /// <summary>The length of the data from offset, which must be whole 8-byte blocks.</summary>
        private static int Blocks(byte[] data, int offset)
        {
            int length = data.Length - offset;
            if (length < 0 || length % 8 != 0)
            {
                throw new DeviceError(ERROR_INVALID_LENGTH);
            }
            return length;
        }

        private static byte[] CheckValue(byte[] key)
        {
            byte[] check = new byte[3];
            Array.Copy(Crypto.Encrypt3DESECB(key, new byte[8]), check, 3);
            return check;
        }

        /// <summary>ANSI X9.9 (MAC_MODE_1) or X9.19 (MAC_MODE_3) MAC of the zero-padded data from offset, chained from iv.</summary>
        private static byte[] Mac(int mode, byte[] key, byte[] iv, byte[] data, int offset)
        {
            if (mode != MAC_MODE_1 && mode != MAC_MODE_3)
            {
                throw new DeviceError(ERROR_NOT_SUPPORT);
            }
            byte[] left = new byte[8];
            byte[] right = new byte[8];
            Array.Copy(key, left, 8);
            Array.Copy(key, 8, right, 0, 8);
            byte[] mac = (byte[])iv.Clone();
            for (int pos = offset; pos < data.Length || pos == offset; pos += 8)
            {
                for (int i = 0; i < 8 && pos + i < data.Length; i++)
                {
                    mac[i] ^= data[pos + i];
                }
                mac = Crypto.EncryptDES(mac, left);
            }
            return mode == MAC_MODE_3 ? Crypto.EncryptDES(Crypto.DecryptDES(mac, right), left) : mac;
        }
    }
}
