/*
 * Wraps an external DES class with Triple-DES ECB and CBC helpers and single-DES helpers, derives
 * per-transaction keys from a base key and a key serial number (KSN), and computes a 16-bit CRC.
 * Key derivation starts with CalculateIPEK on the base key and serial number. CalculateDerivedKey
 * then walks the serial number's low 21 counter bits to build a 16-byte key, which
 * CalculateDataKey, CalculatePinKey and CalculateMacKey each alter in different bytes. The private
 * Memxor, Memcpy and Memset helpers do the byte work for that derivation, and every method is
 * static with no shared state.
 */
using System;

namespace Sybedor.Api.Util
{
    public static class Crypto
    {
        #region Triple DES method

		public static byte[] Encrypt3DESECB(byte[] keyBytes, byte[] dataBytes)
		{
            return DES.Encrypt3ECB(keyBytes, dataBytes, 0, dataBytes.Length);
		}

		public static byte[] Encrypt3DESECB(byte[] keyBytes, byte[] dataBytes, int dataOffset, int dataLen)
		{
			return DES.Encrypt3ECB(keyBytes, dataBytes, dataOffset, dataLen);
		}

		public static byte[] Decrypt3DESECB(byte[] keyBytes, byte[] dataBytes)
		{
            return DES.Decrypt3ECB(keyBytes, dataBytes, 0, dataBytes.Length);
		}

		public static byte[] Decrypt3DESECB(byte[] keyBytes, byte[] dataBytes, int dataOffset, int dataLen)
		{
			return DES.Decrypt3ECB(keyBytes, dataBytes, dataOffset, dataLen);
		}

		public static byte[] Encrypt3DESCBC(byte[] keyBytes, byte[] ivBytes, byte[] dataBytes)
		{
			return DES.Encrypt3CBC(keyBytes, ivBytes, dataBytes, 0, dataBytes.Length);
		}
        
        /// <summary>
        /// Passes a fresh 8-byte array, which C# zero-fills, as the IV; the two-argument
        /// Decrypt3DESCBC does the same, so the two calls pair up.
        /// </summary>
        public static byte[] Encrypt3DESCBC(byte[] keyBytes, byte[] dataBytes)
        {
            return Encrypt3DESCBC(keyBytes, new byte[8], dataBytes);
        }

		public static byte[] Decrypt3DESCBC(byte[] keyBytes, byte[] ivBytes, byte[] dataBytes)
		{
			return DES.Decrypt3CBC(keyBytes, ivBytes, dataBytes, 0, dataBytes.Length);
		}

        public static byte[] Decrypt3DESCBC(byte[] keyBytes, byte[] dataBytes)
        {
            return Decrypt3DESCBC(keyBytes, new byte[8], dataBytes);
        }

        #endregion
        #region Single DES method

		/// <summary>
		/// Only the 8 bytes at desKeyOffset are used as the key, so desKey must hold at least
		/// desKeyOffset + 8 bytes; CalculateDerivedKey relies on this to key with the left half of
		/// a 16-byte key.
		/// </summary>
		public static void EncryptDES(byte[] output, int outputOffset, byte[] input, int inputOffset, int length, byte[] desKey, int desKeyOffset) 
        {
            byte[] key = new byte[8];
            Array.Copy(desKey, desKeyOffset, key, 0, key.Length);
            DES.EncryptECB(key, input, inputOffset, length, output, outputOffset);
        }

        public static void DecryptDES(byte[] output, int outputOffset, byte[] input, int inputOffset, int length, byte[] desKey, int desKeyOffset) 
        {
            byte[] key = new byte[8];
            Array.Copy(desKey, desKeyOffset, key, 0, key.Length);
            DES.DecryptECB(key, input, inputOffset, length, output, outputOffset);
        }

		public static byte[] EncryptDES(byte[] input, byte[] desKey)
		{
            return DES.EncryptECB(desKey, input, 0, input.Length);
		}
		public static byte[] DecryptDES(byte[] input, byte[] desKey)
		{
			return DES.DecryptECB(desKey, input, 0, input.Length);
		}

		#endregion
		#region DUKPT (Derived Unique Keys Per Transaction)

		/// <summary>
		/// Each index is read before it is written, so output may be the same array as a or b at
		/// the same offset, which CalculateDerivedKey uses for in-place XOR.
		/// </summary>
		private static void Memxor(byte[] output, int outPos, byte[] a, int aPos, byte[] b, int bPos, int len) 
		{
			for (int i = 0; i < len; ++i) 
			{
				output[outPos + i] = (byte)((a[aPos + i] & 0xFF) ^ (b[bPos + i] & 0xFF));
			}
		}
		private static void Memcpy(byte[] dst, int dstOffset, byte[] src, int srcOffset, int length) 
		{
			Array.Copy(src, srcOffset, dst, dstOffset, length);
		}
		private static void Memset(byte[] dst, int dstOffset, int value, int length) 
		{
			for (int n = 0; n < length; ++n) 
			{
				dst[dstOffset + n] = (byte)value;
			}
		}
		/*
		 * Calculate IPEK from Base Derivation Key (BDK) and initial KSN.
		 */
		public static byte[] CalculateIPEK(byte[] bdk, byte[] ksn) 
		{
			// Create temporary buffer and copy KSN
			byte[] temp = new byte[16];
			byte[] temp2 = new byte[16];
			// Needs a ksn of at least 8 bytes and a bdk of at least 16; clearing the low five bits
			// of byte 7 drops the counter bits, so the result depends only on the serial's fixed
			// part.
			Array.Copy(ksn, 0, temp, 0, 8);
			temp[7] = (byte) (temp[7] & 0xE0);
			
			// Encrypt first 8 bytes of KSN
			DES.Encrypt3ECB(bdk, temp, 0, 8, temp, 0);

			Array.Copy(ksn, 0, temp, 8, 8);
			temp[15] = (byte) (temp[15] & 0xE0);

			byte[] xorKey = { 
				0xC0, 0xC0, 0xC0, 0xC0, 0x00, 0x00, 0x00, 0x00, 
                0xC0, 0xC0, 0xC0, 0xC0, 0x00, 0x00, 0x00, 0x00 
			};

			// The second half is encrypted with bdk XORed with this constant, while the first half
			// was encrypted with bdk itself.
			Memxor(temp2, 0, bdk, 0, xorKey, 0, xorKey.Length);
			
			// Encrypt last 8 bytes of KSN
			DES.Encrypt3ECB(temp2, temp, 8, 8, temp, 8);
			
			return temp;
		}

		public static byte[] CalculateDerivedKey(byte[] ksn, byte[] ipek) 
		{
			byte[] temp = new byte[8];
			byte[] temp2 = new byte[8];
			byte[] leftKey = new byte[8];
			byte[] currentKey = new byte[16];

			Memcpy(currentKey, 0, ipek, 0, 16);
			// temp gets ksn bytes 2 to 7 in its first six bytes, and its bytes 6 and 7 stay zero;
			// for a 10-byte ksn, the next line clears the counter bits that share ksn[7].
			Memcpy(temp, 0, ksn, 2, 6);
			temp[5] = (byte) (temp[5] &~0x1F);
			// Takes the low 21 bits of the last three ksn bytes; for example, trailing bytes 00 00
			// 05 give 5, so only the rounds for mask 0x4 and 0x1 run.
			int shiftRegister = ((ksn[ksn.Length - 3] & 0x1F) << 16) | ((ksn[ksn.Length - 2] & 0xFF) << 8) | (ksn[ksn.Length - 1] & 0xFF);


			// mask starts at bit 20 and shifts right to bit 0, visiting all 21 counter bits from
			// high to low.
			int mask = 0x100000;
			byte[] xorKey = { 
				0xC0, 0xC0, 0xC0, 0xC0, 
                0x00, 0x00, 0x00, 0x00, 
                0xC0, 0xC0, 0xC0, 0xC0, 
                0x00, 0x00, 0x00, 0x00
			};
			while (mask != 0) 
			{
				if ((mask & shiftRegister) != 0) 
				{
					// Bits are OR-ed in and never cleared, so each round's input also carries
					// every higher set bit already processed.
					temp[5] = (byte) (temp[5] | ((mask >> 16) & 0xFF));
					temp[6] = (byte) (temp[6] | ((mask >> 8) & 0xFF));
					temp[7] = (byte) (temp[7] | (mask & 0xFF));

					// Right half
					Memxor(temp2, 0, currentKey, 8, temp, 0, 8);
					EncryptDES(temp2, 0, temp2, 0, 8, currentKey, 0);
					// The right half must be finished before currentKey is XORed with the
					// constant, because the left half is computed with the altered key; both
					// halves are written back only afterwards.
					Memxor(temp2, 0, temp2, 0, currentKey, 8, 8);
					   
					// Generate new key
					Memxor(currentKey, 0, currentKey, 0, xorKey, 0, xorKey.Length);
					
					// Left half
					Memxor(leftKey, 0, currentKey, 8, temp, 0, 8);
					EncryptDES(leftKey, 0, leftKey, 0, 8, currentKey, 0);
					Memxor(leftKey, 0, leftKey, 0, currentKey, 8, 8);
					
					// Store key
					Memcpy(currentKey, 8, temp2, 0, 8);
					Memcpy(currentKey, 0, leftKey, 0, 8);

				}
				mask >>= 1;
			}

			// Zero temporary variables
			Memset(temp, 0, 0, temp.Length);
			Memset(temp2, 0, 0, temp2.Length);
			Memset(leftKey, 0, 0, leftKey.Length);

			// Output key
			return currentKey;
		}

		public static byte[] CalculateDataKey(byte[] ksn, byte[] ipek) 
		{
			byte[] key = CalculateDerivedKey(ksn, ipek);
		    // Flips bytes 5 and 13, then encrypts the whole 16-byte key using itself as the
		    // Triple-DES key, unlike the PIN and MAC variants, which only flip bytes.
		    key[5] ^= 0xFF;
			key[13] ^= 0xFF;
		    DES.Encrypt3ECB(key, key, 0, key.Length, key, 0);
			return key;
		}

		public static byte[] CalculatePinKey(byte[] ksn, byte[] ipek) 
		{
			byte[] key = CalculateDerivedKey(ksn, ipek);
			// Bytes 7 and 15 are flipped here; CalculateMacKey flips bytes 6 and 14 instead.
			key[7] ^= 0xFF;
            key[15] ^= 0xFF;
			return key;
		}
		
		public static byte[] CalculateMacKey(byte[] ksn, byte[] ipek) 
		{
			byte[] key = CalculateDerivedKey(ksn, ipek);
			key[6] ^= 0xFF;
			key[14] ^= 0xFF;
			return key;
		}

        #endregion
        #region CCITT16

        private static int CCITT16(int crc, int b) 
        {
			// Swaps the two bytes of the 16-bit crc before mixing in the next input byte b.
			crc = ((crc >> 8) & 0xFF) | ((crc << 8) & 0xFFFF);
			crc ^= (b & 0xFF);
            crc ^= (crc & 0xff) >> 4;
            // Shift binds tighter than &, so this is (crc << 12) & 0xFFFF; the next line is (crc &
            // 0xFF) << 5.
            crc ^= (crc << 8) << 4 & 0xFFFF;
            crc ^= ((crc & 0xff) << 4) << 1;
            return crc & 0xffff;
        }
        /// <summary>
        /// Folds each byte in order through the single-byte step, starting from the caller's
        /// initial value, so the result of one call can serve as the initial value for the next
        /// piece of data.
        /// </summary>
        public static int CCITT16(int initial, byte[] buffer, int offset, int length) 
        {
            int result = initial;
            for (int i = 0; i < length; ++i) 
			{
                result = CCITT16(result, buffer[offset + i] & 0xFF);
            }
            return result;
        }
        public static int CCITT16(int initial, byte[] buffer) 
        {
            return CCITT16(initial, buffer, 0, buffer.Length);
        }

		#endregion
    }
}
