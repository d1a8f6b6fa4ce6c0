/*
 * Checks the Crypto helpers against fixed vectors: single DES, two-key triple DES in ECB and CBC,
 * DUKPT key derivation and the CCITT CRC-16. The Hex, Xor and Slice helpers are internal static,
 * and DataHelperTests imports this class with using static to reuse Hex.
 */
using Sybedor.Api.Util;
using Xunit;

namespace Sybedor.Api.Tests
{
    public class CryptoTests
    {
        /// <summary>
        /// Drops spaces, then reads each pair of characters as one byte, so "6F00 6A82" gives 6F 00
        /// 6A 82; an odd last character is ignored and a non-hex pair throws FormatException.
        /// </summary>
        internal static byte[] Hex(string s)
        {
            s = s.Replace(" ", "");
            byte[] b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++)
            {
                b[i] = System.Convert.ToByte(s.Substring(i * 2, 2), 16);
            }
            return b;
        }

        [Fact]
        public void SingleDesMatchesTheKnownVectorAndRoundTrips()
        {
            byte[] key = Hex("133457799BBCDFF1");
            byte[] cipher = Crypto.EncryptDES(Hex("0123456789ABCDEF"), key);
            Assert.Equal(Hex("85E813540F0AB405"), cipher);
            Assert.Equal(Hex("0123456789ABCDEF"), Crypto.DecryptDES(cipher, key));
        }

        [Fact]
        public void TripleDesWithEqualHalvesIsSingleDesAndCbcRoundTrips()
        {
            // With both 8-byte halves equal, encrypt, decrypt and encrypt under one key collapse
            // to a single DES encryption, which the next assertion expects over both blocks.
            byte[] key = Hex("0101010101010101 0101010101010101");
            byte[] data = Hex("0123456789ABCDEF 1122334455667788");
            Assert.Equal(Crypto.EncryptDES(data, Hex("0101010101010101")), Crypto.Encrypt3DESECB(key, data));
            byte[] key2 = Hex("0123456789ABCDEF FEDCBA9876543210");
            byte[] iv = Hex("1234567890ABCDEF");
            byte[] cbc = Crypto.Encrypt3DESCBC(key2, iv, data);
            // In CBC the first cipher block is the ECB encryption of the first plain block XORed
            // with the IV.
            Assert.Equal(Crypto.Encrypt3DESECB(key2, Xor(Hex("0123456789ABCDEF"), iv)), Slice(cbc, 0));
            Assert.Equal(data, Crypto.Decrypt3DESCBC(key2, iv, cbc));
            Assert.Equal(data, Crypto.Decrypt3DESECB(key2, Crypto.Encrypt3DESECB(key2, data)));
        }

        /// <summary>
        /// The length comes from a, so b must be at least as long.
        /// </summary>
        internal static byte[] Xor(byte[] a, byte[] b)
        {
            byte[] r = new byte[a.Length];
            for (int i = 0; i < a.Length; i++) r[i] = (byte)(a[i] ^ b[i]);
            return r;
        }

        internal static byte[] Slice(byte[] a, int offset)
        {
            byte[] r = new byte[8];
            System.Array.Copy(a, offset, r, 0, 8);
            return r;
        }

        [Fact]
        public void DukptFollowsTheAnsiX924Example()
        {
            byte[] bdk = Hex("0123456789ABCDEFFEDCBA9876543210");
            byte[] ksn = Hex("FFFF9876543210E00000");
            byte[] ipek = Crypto.CalculateIPEK(bdk, ksn);
            Assert.Equal(Hex("6AC292FAA1315B4D858AB3A3D7D5933A"), ipek);
            byte[] ksn1 = Hex("FFFF9876543210E00001");
            Assert.Equal(Hex("042666B49184CFA368DE9628D0397BC9"), Crypto.CalculateDerivedKey(ksn1, ipek));
            // The PIN key is the derived key with bytes 7 and 15 XORed with 0xFF: A3 becomes 5C
            // and C9 becomes 36.
            Assert.Equal(Hex("042666B49184CF5C68DE9628D0397B36"), Crypto.CalculatePinKey(ksn1, ipek));
        }

        [Fact]
        public void Ccitt16OfTheCheckString()
        {
            // The CRC starts at 0xFFFF over the nine ASCII digits 1 to 9, and 0x29B1 is the known
            // check value for that setting.
            Assert.Equal(0x29B1, Crypto.CCITT16(0xFFFF, System.Text.Encoding.ASCII.GetBytes("123456789")));
        }
    }
}
