/*
 * Checks pinpad cryptography against results computed locally with the Crypto helpers and .NET.
 * Keys are loaded under a key-encryption key and then used to encrypt and MAC. DUKPT results are
 * compared with keys derived from the KSN the pinpad reports, and RSA certificates built here are
 * imported into the CA store and recovered. Certificate, Tail, Rsa and Unsigned build EMV-style
 * certificates and do raw RSA on big-endian byte arrays through BigInteger.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;
using PinpadStub;
using Sybedor.Api.Util;
using Xunit;

namespace Sybedor.Api.Tests
{
    public class PinpadCryptoTests
    {
        /// <summary>The stand-in's factory key-encryption key, in slot 0x01.</summary>
        internal static readonly byte[] FactoryKek = CryptoTests.Hex("404142434445464748494A4B4C4D4E4F");

        /// <summary>
        /// Passed wherever an initial vector or a variant is asked for. The host-side results below
        /// are computed without either.
        /// </summary>
        private static readonly byte[] NoVector = new byte[8];
        private static readonly byte[] NoVariant = new byte[16];

        [Fact]
        public void LoadedKeysEncryptAndMacAsTheHostComputes()
        {
            PinpadDevice device;
            Pinpad.Pinpad pinpad = PinpadTests.Connect(out device);
            PinpadDisplayTests.Recordings(device);
            byte[] key = CryptoTests.Hex("0123456789ABCDEF FEDCBA9876543210");
            // The key is sent 3DES ECB-encrypted under the factory KEK in slot 0x01. The reply is
            // a 3-byte check value: the first 3 bytes of the key encrypting one zero block.
            byte[] check = pinpad.CryptoExchangeECBKey(0x01, Pinpad.Pinpad.KEY_DATA_ENC, 0x01, 3, Crypto.Encrypt3DESECB(FactoryKek, key));
            byte[] expected = new byte[3];
            Array.Copy(Crypto.Encrypt3DESECB(key, new byte[8]), expected, 3);
            Assert.Equal(expected, check);
            // The check reply repeats 0x01 and 3 as given to the exchange, then the same 3-byte
            // check value, 5 bytes in all.
            Assert.Equal(new byte[] { 0x01, 3, expected[0], expected[1], expected[2] }, pinpad.CryptoCheckKey(Pinpad.Pinpad.KEY_DATA_ENC));

            byte[] data = CryptoTests.Hex("0011223344556677 8899AABBCCDDEEFF");
            Assert.Equal(Crypto.Encrypt3DESECB(key, data), pinpad.Crypt3DESECB(false, Pinpad.Pinpad.KEY_DATA_ENC, NoVector, NoVariant, data));
            Assert.Equal(Crypto.Encrypt3DESCBC(key, data), pinpad.Crypt3DESCBC(false, Pinpad.Pinpad.KEY_DATA_ENC, NoVector, NoVariant, data));
            // Passing true on the host's CBC ciphertext gives the data back, so the first argument
            // selects decryption.
            Assert.Equal(data, pinpad.Crypt3DESCBC(true, Pinpad.Pinpad.KEY_DATA_ENC, NoVector, NoVariant, Crypto.Encrypt3DESCBC(key, data)));

            // a MAC key loaded in CBC mode under the data key: X9.9 chains single DES under the left half,
            // X9.19 ends with the right half, so one block is 3DES ECB
            byte[] macKey = CryptoTests.Hex("89ABCDEF01234567 76543210FEDCBA98");
            // The MAC key is delivered 3DES CBC-encrypted under the data-encryption key just
            // loaded, into the KEY_MAC3 slot.
            pinpad.cryptoExchangeCBCKey(Pinpad.Pinpad.KEY_DATA_ENC, Pinpad.Pinpad.KEY_MAC3, 0x03, 1, Crypto.Encrypt3DESCBC(key, macKey));
            byte[] left = CryptoTests.Hex("89ABCDEF01234567");
            // For the 16 data bytes: c1 = DES(left, bytes 0 to 7), then MAC = DES(left, c1 XOR
            // bytes 8 to 15).
            byte[] chained = Crypto.EncryptDES(CryptoTests.Xor(Crypto.EncryptDES(CryptoTests.Slice(data, 0), left), CryptoTests.Slice(data, 8)), left);
            Assert.Equal(chained, pinpad.Crypto3DESCBCMAK(Pinpad.Pinpad.MAC_MODE_1, Pinpad.Pinpad.KEY_MAC3, NoVector, NoVariant, data));
            Assert.Equal(Crypto.Encrypt3DESECB(macKey, CryptoTests.Slice(data, 0)), pinpad.Crypto3DESCBCMAK(Pinpad.Pinpad.MAC_MODE_3, Pinpad.Pinpad.KEY_MAC3, NoVector, NoVariant, CryptoTests.Slice(data, 0)));

            using (SHA256 sha = SHA256.Create())
            {
                Assert.Equal(sha.ComputeHash(data), pinpad.CryptoHash(Pinpad.Pinpad.HASH_SHA256, data));
            }
            // An unsupported hash algorithm is reported as a PinpadException with
            // ERROR_NOT_SUPPORT, not as an empty result.
            Assert.Equal(Pinpad.Pinpad.ERROR_NOT_SUPPORT, Assert.Throws<Pinpad.PinpadException>(() => pinpad.CryptoHash(Pinpad.Pinpad.HASH_RIPEMD, data)).ErrorCode);

            // keys saved to flash outlive a restart, the others do not
            pinpad.CryptoSaveKeysToFlash();
            // The key is deleted only after the save, so the restart restores it from flash with
            // its first reply byte 0x03.
            pinpad.CryptoDeleteKey(Pinpad.Pinpad.KEY_MAC3);
            Assert.Throws<Pinpad.PinpadException>(() => pinpad.CryptoCheckKey(Pinpad.Pinpad.KEY_MAC3));
            pinpad.SysRestart();
            Assert.Equal(0x03, pinpad.CryptoCheckKey(Pinpad.Pinpad.KEY_MAC3)[0]);
            pinpad.Dispose();
        }

        [Fact]
        public void DukptOnlineUsesTheKeysOfItsKsn()
        {
            PinpadDevice device;
            Pinpad.Pinpad pinpad = PinpadTests.Connect(out device);
            // The IPEK comes from the KSN with counter 0. Each online key generation advances the
            // counter, so after two calls the KSN ends in 00002.
            byte[] initial = CryptoTests.Hex("FFFF9876543210E00000");
            byte[] ipek = Crypto.CalculateIPEK(CryptoTests.Hex("0123456789ABCDEFFEDCBA9876543210"), initial);
            pinpad.DukptGenerateKeyOnline(Pinpad.Pinpad.KEY_DUKPT);
            byte[] ksn = pinpad.DukptGenerateKeyOnline(Pinpad.Pinpad.KEY_DUKPT);
            Assert.Equal(CryptoTests.Hex("FFFF9876543210E00002"), ksn);
            Assert.Equal(ksn, pinpad.DukptGetCurrentSerialOnline(Pinpad.Pinpad.KEY_DUKPT));

            byte[] data = CryptoTests.Hex("4012345678909D98 7654321000000000");
            byte[] dataKey = Crypto.CalculateDataKey(ksn, ipek);
            // Both encryptions use the data key of the current KSN. The CBC call is checked with
            // the nonzero IV 0102030405060708.
            Assert.Equal(Crypto.Encrypt3DESECB(dataKey, data), pinpad.DukptEncryptECBOnline(NoVector, data));
            byte[] iv = CryptoTests.Hex("0102030405060708");
            Assert.Equal(Crypto.Encrypt3DESCBC(dataKey, iv, data), pinpad.DukptEncryptCBCOnline(iv, data));
            // The MAC of one block is 3DES ECB under the MAC key derived from the same KSN and
            // IPEK.
            Assert.Equal(Crypto.Encrypt3DESECB(Crypto.CalculateMacKey(ksn, ipek), CryptoTests.Slice(data, 0)), pinpad.DukptCalculateMACOnline(NoVector, CryptoTests.Slice(data, 0)));
            pinpad.Dispose();
        }

        [Fact]
        public void CertifiedKeysAreRecoveredAndVerifyAsRsa()
        {
            PinpadDevice device;
            Pinpad.Pinpad pinpad = PinpadTests.Connect(out device);
            RSAParameters ca = NewKey(), issuer = NewKey(), icc = NewKey();
            byte[] rid = CryptoTests.Hex("A000000003");
            // After importing the CA key at index 0 under this RID, CaGetKeysData shows the index
            // in byte 0 and the modulus length in byte 7.
            pinpad.CaImportKey(0, rid, ca.Exponent, ca.Modulus);
            byte[] keys = pinpad.CaGetKeysData();
            Assert.Equal(0, keys[0]);
            Assert.Equal(ca.Modulus.Length, keys[7]);

            // EMV issuer certificate: 6A 02, 11 bytes of data, issuer key length and exponent length, the key's
            // first 128 - 36 bytes, a 20-byte hash, BC; the rest of the key goes as the remainder
            byte[] issuerCert = Certificate(ca, 0x02, 11, issuer, 128 - 36);
            // With 1024-bit keys the certificate is 128 bytes and carries 92 bytes of the issuer
            // modulus, so Tail passes the remaining 36. The pinpad gets the certificate signed
            // with the CA's private exponent and must return the body built here.
            byte[] recovered = pinpad.CaImportIssuerKey(0, issuer.Exponent, Tail(issuer.Modulus, 128 - 36), Rsa(issuerCert, ca.D, ca.Modulus));
            Assert.Equal(issuerCert, recovered);
            // The ICC certificate has 17 data bytes instead of 11, so it carries 86 modulus bytes
            // with 42 left over. It is signed with the issuer key recovered above.
            byte[] iccCert = Certificate(issuer, 0x04, 17, icc, 128 - 42);
            pinpad.CaImportICCKey(Pinpad.Pinpad.TYPE_ICC, icc.Exponent, Tail(icc.Modulus, 128 - 42), Rsa(iccCert, issuer.D, issuer.Modulus));

            // A 128-byte block that is zero except for 6A at index 1 and BC at the end. Signing it
            // with the ICC private key and verifying on the pinpad must give it back.
            byte[] signed = new byte[128];
            signed[1] = 0x6A;
            signed[127] = 0xBC;
            Assert.Equal(signed, pinpad.CaRSAVerify(Pinpad.Pinpad.TYPE_ICC, Rsa(signed, icc.D, icc.Modulus)));
            // No key was imported for TYPE_PIN in this test, and verifying with it fails with
            // ERROR_INVALID_KEY.
            Assert.Equal(Pinpad.Pinpad.ERROR_INVALID_KEY, Assert.Throws<Pinpad.PinpadException>(() => pinpad.CaRSAVerify(Pinpad.Pinpad.TYPE_PIN, signed)).ErrorCode);
            pinpad.Dispose();
        }

        /// <summary>
        /// Exports a new 1024-bit key with its private parts as big-endian byte arrays; Modulus and
        /// D are each 128 bytes.
        /// </summary>
        private static RSAParameters NewKey()
        {
            using (RSA rsa = RSA.Create(1024))
            {
                return rsa.ExportParameters(true);
            }
        }

        /// <summary>
        /// Builds the unsigned certificate body, as long as the signer's modulus. It holds 6A and
        /// the format at 0 and 1, then dataLength zero bytes, the key's modulus and exponent
        /// lengths, the first digits bytes of the modulus, and BC last; the hash area stays zero.
        /// For dataLength 11 and digits 92, the lengths sit at 13 and 14 and the modulus at 15 to
        /// 106.
        /// </summary>
        private static byte[] Certificate(RSAParameters signer, int format, int dataLength, RSAParameters key, int digits)
        {
            byte[] cert = new byte[signer.Modulus.Length];
            cert[0] = 0x6A;
            cert[1] = (byte)format;
            cert[2 + dataLength] = (byte)key.Modulus.Length;
            cert[3 + dataLength] = (byte)key.Exponent.Length;
            Array.Copy(key.Modulus, 0, cert, 4 + dataLength, digits);
            cert[cert.Length - 1] = 0xBC;
            return cert;
        }

        /// <summary>
        /// Returns a from offset to its end; 128 bytes with offset 92 give the last 36.
        /// </summary>
        private static byte[] Tail(byte[] a, int offset)
        {
            byte[] r = new byte[a.Length - offset];
            Array.Copy(a, offset, r, 0, r.Length);
            return r;
        }

        /// <summary>
        /// Raw RSA: computes data^exponent mod modulus on the inputs read as non-negative integers.
        /// ToByteArray is little-endian and may add a zero sign byte, so the loop reverses it into
        /// a zero-filled buffer of modulus length, which pads small results on the left and drops
        /// that extra byte.
        /// </summary>
        private static byte[] Rsa(byte[] data, byte[] exponent, byte[] modulus)
        {
            byte[] little = BigInteger.ModPow(Unsigned(data), Unsigned(exponent), Unsigned(modulus)).ToByteArray();
            byte[] result = new byte[modulus.Length];
            for (int i = 0; i < result.Length && i < little.Length; i++) result[result.Length - 1 - i] = little[i];
            return result;
        }

        private static BigInteger Unsigned(byte[] bigEndian)
        {
            // Reverses to little-endian and appends a zero byte, so BigInteger, which reads two's
            // complement, cannot take a top bit of 1 as a sign.
            byte[] little = new byte[bigEndian.Length + 1];
            for (int i = 0; i < bigEndian.Length; i++) little[i] = bigEndian[bigEndian.Length - 1 - i];
            return new BigInteger(little);
        }
    }
}
