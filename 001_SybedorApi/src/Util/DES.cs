/*
 * Implements DES bit by bit on 64-bit integers. Load packs 8 bytes big-endian, Block applies the
 * initial permutation, sixteen Feistel rounds through F and the final permutation, and Store
 * unpacks the result. KeySchedule turns each 8-byte key into sixteen 48-bit subkeys, and Run
 * combines one or three schedules with optional chaining. Every public method is a thin wrapper
 * over Run. No state survives between calls, so each call rebuilds its key schedules.
 */
using System;

namespace Sybedor.Api.Util
{
    /// <summary>
    /// DES and triple DES (EDE) in ECB and CBC modes, written out in full so that any key works,
    /// including the weak keys and the equal-halves triple DES keys that the DUKPT derivation
    /// produces. A 16-byte triple DES key is used as K1, K2, K1. Data lengths are multiples of 8.
    /// </summary>
    public static class DES
    {
        /// <summary>
        /// Permute reads every table here as 1-based bit positions counted from the most
        /// significant end; IP is applied at the start of Block and FP at its end.
        /// </summary>
        private static readonly byte[] IP = {
            58, 50, 42, 34, 26, 18, 10, 2, 60, 52, 44, 36, 28, 20, 12, 4,
            62, 54, 46, 38, 30, 22, 14, 6, 64, 56, 48, 40, 32, 24, 16, 8,
            57, 49, 41, 33, 25, 17, 9, 1, 59, 51, 43, 35, 27, 19, 11, 3,
            61, 53, 45, 37, 29, 21, 13, 5, 63, 55, 47, 39, 31, 23, 15, 7 };
        private static readonly byte[] FP = {
            40, 8, 48, 16, 56, 24, 64, 32, 39, 7, 47, 15, 55, 23, 63, 31,
            38, 6, 46, 14, 54, 22, 62, 30, 37, 5, 45, 13, 53, 21, 61, 29,
            36, 4, 44, 12, 52, 20, 60, 28, 35, 3, 43, 11, 51, 19, 59, 27,
            34, 2, 42, 10, 50, 18, 58, 26, 33, 1, 41, 9, 49, 17, 57, 25 };
        /// <summary>
        /// Has 48 entries, so F widens a 32-bit half to 48 bits before mixing in the 48-bit subkey.
        /// </summary>
        private static readonly byte[] E = {
            32, 1, 2, 3, 4, 5, 4, 5, 6, 7, 8, 9, 8, 9, 10, 11, 12, 13, 12, 13, 14, 15, 16, 17,
            16, 17, 18, 19, 20, 21, 20, 21, 22, 23, 24, 25, 24, 25, 26, 27, 28, 29, 28, 29, 30, 31, 32, 1 };
        private static readonly byte[] P = {
            16, 7, 20, 21, 29, 12, 28, 17, 1, 15, 23, 26, 5, 18, 31, 10,
            2, 8, 24, 14, 32, 27, 3, 9, 19, 13, 30, 6, 22, 11, 4, 25 };
        /// <summary>
        /// PC1 has 56 entries, giving the bits that KeySchedule splits into two 28-bit halves; PC2
        /// has 48, picking each round's subkey from the rotated 56 bits.
        /// </summary>
        private static readonly byte[] PC1 = {
            57, 49, 41, 33, 25, 17, 9, 1, 58, 50, 42, 34, 26, 18,
            10, 2, 59, 51, 43, 35, 27, 19, 11, 3, 60, 52, 44, 36,
            63, 55, 47, 39, 31, 23, 15, 7, 62, 54, 46, 38, 30, 22,
            14, 6, 61, 53, 45, 37, 29, 21, 13, 5, 28, 20, 12, 4 };
        private static readonly byte[] PC2 = {
            14, 17, 11, 24, 1, 5, 3, 28, 15, 6, 21, 10, 23, 19, 12, 4, 26, 8, 16, 7, 27, 20, 13, 2,
            41, 52, 31, 37, 47, 55, 30, 40, 51, 45, 33, 48, 44, 49, 39, 56, 34, 53, 46, 42, 50, 36, 29, 32 };
        /// <summary>
        /// Left-rotation counts, one per round; they add up to 28, so after the sixteenth round
        /// both 28-bit halves are back in their starting position.
        /// </summary>
        private static readonly byte[] SHIFTS = { 1, 1, 2, 2, 2, 2, 2, 2, 1, 2, 2, 2, 2, 2, 2, 1 };
        /// <summary>
        /// Eight boxes of 64 values each, indexed in F by row * 16 + column; each value fits in 4
        /// bits.
        /// </summary>
        private static readonly byte[,] S = {
            { 14, 4, 13, 1, 2, 15, 11, 8, 3, 10, 6, 12, 5, 9, 0, 7, 0, 15, 7, 4, 14, 2, 13, 1, 10, 6, 12, 11, 9, 5, 3, 8,
              4, 1, 14, 8, 13, 6, 2, 11, 15, 12, 9, 7, 3, 10, 5, 0, 15, 12, 8, 2, 4, 9, 1, 7, 5, 11, 3, 14, 10, 0, 6, 13 },
            { 15, 1, 8, 14, 6, 11, 3, 4, 9, 7, 2, 13, 12, 0, 5, 10, 3, 13, 4, 7, 15, 2, 8, 14, 12, 0, 1, 10, 6, 9, 11, 5,
              0, 14, 7, 11, 10, 4, 13, 1, 5, 8, 12, 6, 9, 3, 2, 15, 13, 8, 10, 1, 3, 15, 4, 2, 11, 6, 7, 12, 0, 5, 14, 9 },
            { 10, 0, 9, 14, 6, 3, 15, 5, 1, 13, 12, 7, 11, 4, 2, 8, 13, 7, 0, 9, 3, 4, 6, 10, 2, 8, 5, 14, 12, 11, 15, 1,
              13, 6, 4, 9, 8, 15, 3, 0, 11, 1, 2, 12, 5, 10, 14, 7, 1, 10, 13, 0, 6, 9, 8, 7, 4, 15, 14, 3, 11, 5, 2, 12 },
            { 7, 13, 14, 3, 0, 6, 9, 10, 1, 2, 8, 5, 11, 12, 4, 15, 13, 8, 11, 5, 6, 15, 0, 3, 4, 7, 2, 12, 1, 10, 14, 9,
              10, 6, 9, 0, 12, 11, 7, 13, 15, 1, 3, 14, 5, 2, 8, 4, 3, 15, 0, 6, 10, 1, 13, 8, 9, 4, 5, 11, 12, 7, 2, 14 },
            { 2, 12, 4, 1, 7, 10, 11, 6, 8, 5, 3, 15, 13, 0, 14, 9, 14, 11, 2, 12, 4, 7, 13, 1, 5, 0, 15, 10, 3, 9, 8, 6,
              4, 2, 1, 11, 10, 13, 7, 8, 15, 9, 12, 5, 6, 3, 0, 14, 11, 8, 12, 7, 1, 14, 2, 13, 6, 15, 0, 9, 10, 4, 5, 3 },
            { 12, 1, 10, 15, 9, 2, 6, 8, 0, 13, 3, 4, 14, 7, 5, 11, 10, 15, 4, 2, 7, 12, 9, 5, 6, 1, 13, 14, 0, 11, 3, 8,
              9, 14, 15, 5, 2, 8, 12, 3, 7, 0, 4, 10, 1, 13, 11, 6, 4, 3, 2, 12, 9, 5, 15, 10, 11, 14, 1, 7, 6, 0, 8, 13 },
            { 4, 11, 2, 14, 15, 0, 8, 13, 3, 12, 9, 7, 5, 10, 6, 1, 13, 0, 11, 7, 4, 9, 1, 10, 14, 3, 5, 12, 2, 15, 8, 6,
              1, 4, 11, 13, 12, 3, 7, 14, 10, 15, 6, 8, 0, 5, 9, 2, 6, 11, 13, 8, 1, 4, 10, 7, 9, 5, 0, 15, 14, 2, 3, 12 },
            { 13, 2, 8, 4, 6, 15, 11, 1, 10, 9, 3, 14, 5, 0, 12, 7, 1, 15, 13, 8, 10, 3, 7, 4, 12, 5, 6, 11, 0, 14, 9, 2,
              7, 11, 4, 1, 9, 12, 14, 2, 0, 6, 10, 13, 15, 3, 5, 8, 2, 1, 14, 7, 4, 10, 8, 13, 15, 12, 9, 0, 3, 5, 6, 11 } };

        // Bit 1 of a permutation table is the most significant of the inputBits-wide input.
        private static ulong Permute(ulong input, byte[] table, int inputBits)
        {
            ulong output = 0;
            for (int i = 0; i < table.Length; i++)
            {
                // The output grows by one bit per table entry, and the first entry ends up as the
                // top bit. An entry of 1 shifts by inputBits - 1 and takes the top input bit,
                // while an entry equal to inputBits shifts by 0 and takes the lowest.
                output = (output << 1) | ((input >> (inputBits - table[i])) & 1);
            }
            return output;
        }

        private static ulong[] KeySchedule(byte[] key, int offset)
        {
            ulong k = 0;
            for (int i = 0; i < 8; i++)
            {
                // Reads eight key bytes big-endian from offset, so the key must have at least
                // offset + 8 bytes.
                k = (k << 8) | key[offset + i];
            }
            ulong cd = Permute(k, PC1, 64);
            // The 56 permuted bits split into the upper 28 bits (c) and the lower 28 bits (d).
            uint c = (uint)(cd >> 28) & 0x0FFFFFFF;
            uint d = (uint)cd & 0x0FFFFFFF;
            ulong[] subkeys = new ulong[16];
            for (int round = 0; round < 16; round++)
            {
                for (int n = 0; n < SHIFTS[round]; n++)
                {
                    // A 28-bit left rotation: the bit leaving position 27 re-enters at bit 0, and
                    // the mask drops whatever spilled above bit 27.
                    c = ((c << 1) | (c >> 27)) & 0x0FFFFFFF;
                    d = ((d << 1) | (d >> 27)) & 0x0FFFFFFF;
                }
                // Joins c above d into 56 bits again, then selects this round's 48-bit subkey.
                subkeys[round] = Permute(((ulong)c << 28) | d, PC2, 56);
            }
            return subkeys;
        }

        private static uint F(uint r, ulong subkey)
        {
            ulong x = Permute(r, E, 32) ^ subkey;
            uint output = 0;
            for (int box = 0; box < 8; box++)
            {
                // Box 0 takes bits 47–42 of the 48-bit value, and box 7 takes bits 5–0.
                int six = (int)(x >> (42 - 6 * box)) & 0x3F;
                // The outer two bits choose the row and the middle four choose the column. For six
                // = 0x21 (binary 100001), row = 2 | 1 = 3 and column = 0, so the lookup is index
                // 48.
                int row = ((six & 0x20) >> 4) | (six & 1);
                int column = (six >> 1) & 0x0F;
                // Each box adds four bits, so box 0 ends in the top nibble of the 32-bit result.
                output = (output << 4) | S[box, row * 16 + column];
            }
            return (uint)Permute(output, P, 32);
        }

        private static ulong Block(ulong block, ulong[] subkeys, bool decrypt)
        {
            ulong x = Permute(block, IP, 64);
            uint l = (uint)(x >> 32);
            uint r = (uint)x;
            for (int round = 0; round < 16; round++)
            {
                // Decryption walks the subkeys from 15 down to 0; this same Feistel loop then
                // undoes encryption.
                uint next = l ^ F(r, subkeys[decrypt ? 15 - round : round]);
                l = r;
                r = next;
            }
            // The halves are joined as r then l, swapping them once more before the final
            // permutation. Together with the reversed subkeys, this swap lets Block invert itself.
            return Permute(((ulong)r << 32) | l, FP, 64);
        }

        private static ulong Load(byte[] data, int offset)
        {
            ulong value = 0;
            for (int i = 0; i < 8; i++)
            {
                value = (value << 8) | data[offset + i];
            }
            return value;
        }

        private static void Store(ulong value, byte[] data, int offset)
        {
            for (int i = 7; i >= 0; i--)
            {
                // Writes the lowest byte last, mirroring Load's big-endian order.
                data[offset + i] = (byte)value;
                value >>= 8;
            }
        }

        // Runs single DES (one key) or triple DES EDE (three keys) over each 8-byte block, chaining
        // with iv when it is given (CBC), else block by block (ECB).
        private static void Run(byte[] key, bool triple, bool decrypt, byte[] iv,
            byte[] input, int inputOffset, int length, byte[] output, int outputOffset)
        {
            ulong[] k1 = KeySchedule(key, 0);
            ulong[] k2 = triple ? KeySchedule(key, 8) : null;
            // With 24 or more key bytes the third schedule comes from bytes 16–23. A 16-byte key
            // reuses k1, and a key of 17 to 23 bytes also falls back to k1.
            ulong[] k3 = triple ? (key.Length >= 24 ? KeySchedule(key, 16) : k1) : null;
            // With no iv the chain stays 0, so the XORs below change nothing and each block is
            // handled on its own (ECB).
            ulong chain = iv != null ? Load(iv, 0) : 0;
            for (int pos = 0; pos < length; pos += 8)
            {
                ulong block = Load(input, inputOffset + pos);
                ulong result;
                if (decrypt)
                {
                    // Triple decryption reverses encryption: decrypt with k3, encrypt with k2,
                    // decrypt with k1.
                    result = triple ? Block(Block(Block(block, k3, true), k2, false), k1, true) : Block(block, k1, true);
                    result ^= chain;
                    if (iv != null)
                    {
                        // The saved chain is this ciphertext block, which was loaded before Store
                        // writes the output. Input and output can therefore share the same region.
                        chain = block;
                    }
                }
                else
                {
                    // In CBC mode the previous ciphertext (or the iv for the first block) is XORed
                    // into the plaintext before encryption.
                    block ^= chain;
                    // Encrypt with k1, decrypt with k2, encrypt with k3; with equal keys this
                    // reduces to single DES.
                    result = triple ? Block(Block(Block(block, k1, false), k2, true), k3, false) : Block(block, k1, false);
                    if (iv != null)
                    {
                        // The next block chains on this block's ciphertext.
                        chain = result;
                    }
                }
                Store(result, output, outputOffset + pos);
            }
        }

        public static void EncryptECB(byte[] key, byte[] input, int inputOffset, int length, byte[] output, int outputOffset)
        {
            // Single DES uses only the first 8 key bytes, even when the key is longer.
            Run(key, false, false, null, input, inputOffset, length, output, outputOffset);
        }

        public static void DecryptECB(byte[] key, byte[] input, int inputOffset, int length, byte[] output, int outputOffset)
        {
            Run(key, false, true, null, input, inputOffset, length, output, outputOffset);
        }

        /// <summary>
        /// Allocates an output exactly as long as the processed input.
        /// </summary>
        public static byte[] EncryptECB(byte[] key, byte[] input, int inputOffset, int length)
        {
            byte[] output = new byte[length];
            EncryptECB(key, input, inputOffset, length, output, 0);
            return output;
        }

        public static byte[] DecryptECB(byte[] key, byte[] input, int inputOffset, int length)
        {
            byte[] output = new byte[length];
            DecryptECB(key, input, inputOffset, length, output, 0);
            return output;
        }

        public static void Encrypt3ECB(byte[] key, byte[] input, int inputOffset, int length, byte[] output, int outputOffset)
        {
            Run(key, true, false, null, input, inputOffset, length, output, outputOffset);
        }

        public static byte[] Encrypt3ECB(byte[] key, byte[] input, int inputOffset, int length)
        {
            byte[] output = new byte[length];
            Encrypt3ECB(key, input, inputOffset, length, output, 0);
            return output;
        }

        public static byte[] Decrypt3ECB(byte[] key, byte[] input, int inputOffset, int length)
        {
            byte[] output = new byte[length];
            Run(key, true, true, null, input, inputOffset, length, output, 0);
            return output;
        }

        /// <summary>
        /// Only the first 8 bytes of iv are read.
        /// </summary>
        public static byte[] Encrypt3CBC(byte[] key, byte[] iv, byte[] input, int inputOffset, int length)
        {
            byte[] output = new byte[length];
            Run(key, true, false, iv, input, inputOffset, length, output, 0);
            return output;
        }

        public static byte[] Decrypt3CBC(byte[] key, byte[] iv, byte[] input, int inputOffset, int length)
        {
            byte[] output = new byte[length];
            Run(key, true, true, iv, input, inputOffset, length, output, 0);
            return output;
        }
    }
}
