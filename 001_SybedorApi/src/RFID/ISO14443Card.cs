/*
 * Drives an ISO 14443 card through its RC663 module: Initialize sorts the card by its SAK and ATQA
 * fields, and the read, write and authenticate calls each build a short request buffer (a command
 * byte followed by operands) and hand it to TransmitCard on the card's channel. Most operations
 * first call SelectCard, which sends a select only when the last one may have been lost; an
 * RFIDException from those transmits sets mSelectNeeded so the next call selects again.
 * ulcAuthenticate and ulcSetKey add a 3DES challenge exchange and key upload through the same
 * path.
 */
using System;
using Sybedor.Api.Common;
using Sybedor.Api.Util;

namespace Sybedor.Api.RFID
{
    /// <summary>
    /// Represents a contactless card.
    /// </summary>
    public class ISO14443Card : ContactlessCard
    {
        private const int ULC_AUTHGETCHALLENGE = 0x1a;
        private const int ULC_AUTHSETCHALLENGE = 0xaf;

        private const int MAX_UID_LEN        = 10;

        private const int MF_SELECT          = 0x93;
        private const int MF_SETKEY          = 0x01;
        private const int MF_AUTHENTA        = 0x60;
        private const int MF_AUTHENTB        = 0x61;
        private const int MF_READ16          = 0x30;
        private const int MF_WRITE16         = 0xA0;
        private const int MF_WRITE4          = 0xA2;
        private const int MF_INC             = 0xC1;
        private const int MF_DEC             = 0xC0;
        private const int MF_TRANSFER        = 0xB0;
        private const int MF_RESTORE         = 0xC2;
        private const int MF_READSECTOR      = 0x38;
        private const int MF_WRITESECTOR     = 0xA8;

        private const int MF_HALT            = 0x50;
        private const int MF_WUPA            = 0x52;

        private const int ISO14B_TRANSIEVE   = 0x0;

        /// <summary>
        /// Copy of the uid last sent in a select; Select compares against it and expects uid to fit
        /// in its MAX_UID_LEN bytes.
        /// </summary>
        private byte[] mUUIDSelected = new byte[MAX_UID_LEN];
        /// <summary>
        /// True at start and after a failed transmit or Halt, forcing the next SelectCard to send a
        /// select.
        /// </summary>
        bool mSelectNeeded = true;


        public ISO14443Card(RC663 module) : base(module)
        {}

        public override bool Deinitialize()
        {
            try
            {
                // Sends a forced select every 500 ms and only leaves the loop when Select throws
                // RFIDException; that exception is swallowed and true is returned.
                for (;;)
                {
                    Select(true);
                    System.Threading.Thread.Sleep(500);
                }
            }
            catch (RFIDException)
            {}
            return true;
        }

        #region implemented abstract members of ContactlessCard

        public override bool Initialize ()
        {
            // Each test below may overwrite the one before, and the last ISO14443A test applies
            // only if nothing matched; for example SAK 0x08 with ATQA 0x0400 gives 0x0400 & 0x0f00
            // = 0x400, so Classic 1K with capacity 1024.
            type = ContactlessCard.CARD_UNKNOWN;
            capacity = 0;

            if (sak == 0x24 || sak == 0x20)
                if (atqa == 0x4403)
                    type = CARD_MIFARE_DESFIRE;

            if (sak == 0x00 && atqa == 0x4400)
                type = CARD_MIFARE_ULTRALIGHT;

            if (sak == 0x09 && (atqa & 0xf00) == 0x400)
            {
                type = CARD_MIFARE_MINI;
                capacity = 320;
            }

            if (sak == 0x08 && (atqa & 0xf00) == 0x400)
            {
                type = CARD_MIFARE_CLASSIC_1K;
                capacity = 1024;
            }

            if (sak == 0x18 && (atqa & 0xf00) == 0x200)
            {
                type = CARD_MIFARE_CLASSIC_4K;
                capacity = 4096;
            }

            // Generic ISO14443A means SAK bit 0x20 set and bits 0x02, 0x08, 0x10 clear; SAK 0x20
            // with ATQA 0x4403 stays DESFire because type is no longer unknown here.
            if ((sak & 0x02) == 0x00 && (sak & 0x08) == 0x00 && 
                (sak & 0x10) == 0x00 && (sak & 0x20) == 0x20 && type == ContactlessCard.CARD_UNKNOWN)
            {
                type = CARD_ISO14443A;
            }
            return true;
        }

        #endregion

        private void SelectCard()
        {
            Select(mSelectNeeded);
        }

        private void Select(bool force)
        {
            // Without force, the select is skipped when the first uid.Length bytes of
            // mUUIDSelected match uid.
            if (!force)
            {   // check whether the PICC is already selected           
                bool equal = true;
                for (int i = 0; i < uid.Length; i++)
                {
                    if (mUUIDSelected[i] != uid[i])
                    {
                        equal = false;
                        break;
                    }
                }
                if (equal) return;
            }

            byte[] req = new byte[32];
            int offs = 0;

            // Request is MF_SELECT followed by the whole uid, so its length is 1 + uid.Length.
            req[offs++] = MF_SELECT;
            Array.Copy(uid, 0, req, offs, uid.Length);
            offs += uid.Length;

            mModule.TransmitCard(channel, req, offs);

            // Recorded only after TransmitCard returns, so a failed select leaves the flag and
            // stored uid unchanged.
            mSelectNeeded = false;
            Array.Copy(uid, 0, mUUIDSelected, 0, uid.Length);
        }

        /// <summary>
        /// Sends without selecting, on the fixed CHANNEL_ISO1443A rather than the card's channel:
        /// key slot number, key type character as a byte, then the key bytes.
        /// </summary>
        public void LoadKey(int keyIndex, char type, byte[] key)
        {
            byte[] req = new byte[32];
            int offs = 0;

            req[offs++] = MF_SETKEY;
            req[offs++] = (byte) keyIndex;
            req[offs++] = (byte) type;
            Array.Copy(key, 0, req, offs, key.Length);
            offs += key.Length;

            mModule.TransmitCard(RC663.CHANNEL_ISO1443A, req, offs);
        }

        public void Authenticate(char type, int address, byte[] key)
        {
            SelectCard();
            byte[] req = new byte[32];
            int offs = 0;

            req[offs++] = (byte) ((type == 'A') ? MF_AUTHENTA : MF_AUTHENTB);
            req[offs++] = (byte) address;
            // Only the last four uid bytes go in the request; for a 7-byte uid these are bytes 3
            // to 6.
            Array.Copy(uid, uid.Length-4, req, offs, 4);
            offs += 4;
            Array.Copy(key, 0, req, offs, key.Length);
            offs += key.Length;

            try
            {
                mModule.TransmitCard(channel, req, offs);
            }
            catch (RFIDException)
            {
                mSelectNeeded = true;
                throw;
            }
        }

        /// <summary>
        /// Same as the key variant, but names a stored key slot by index and sends the full uid
        /// instead of four bytes.
        /// </summary>
        public void Authenticate(char type, int address, int keyIndex)
        {
            SelectCard();
            byte[] req = new byte[32];
            int offs = 0;

            req[offs++] = (byte) ((type == 'A') ? MF_AUTHENTA : MF_AUTHENTB);
            req[offs++] = (byte) address;
            req[offs++] = (byte) keyIndex;
            Array.Copy(uid, 0, req, offs, uid.Length);
            offs += uid.Length;

            try
            {
                mModule.TransmitCard(channel, req, offs);
            }
            catch (RFIDException)
            {
                mSelectNeeded = true;
                throw;
            }
        }

        public byte[] Read16(int address)
        {
            SelectCard();
            byte[] req = new byte[32];
            int offs = 0;

            req[offs++] = MF_READ16;
            req[offs++] = (byte) address;

            try
            {
                byte[] res = mModule.TransmitCard(channel, req, offs);
                // A reply shorter than 16 bytes is raised as ETIMEOUT, which the catch below also
                // turns into a forced reselect.
                if (res.Length < 16)
                    throw new RFIDException(ErrorCodes.ETIMEOUT);
                return res;
            }
            catch (RFIDException)
            {
                mSelectNeeded = true;
                throw;
            }
            
        }

        public void Write16(int address, byte[] data)
        {
            SelectCard();
            byte[] req = new byte[32];
            int offs = 0;

            req[offs++] = MF_WRITE16;
            req[offs++] = (byte) address;
            Array.Copy(data, 0, req, offs, data.Length);
            offs += data.Length;

            try
            {
                mModule.TransmitCard(channel, req, offs);
            }
            catch (RFIDException)
            {
                mSelectNeeded = true;
                throw;
            }
        }

        private void Write4(int address, byte[] data)
        {
            SelectCard();
            byte[] req = new byte[32];
            int offs = 0;

            req[offs++] = MF_WRITE4;
            req[offs++] = (byte) address;
            Array.Copy(data, 0, req, offs, data.Length);
            offs += data.Length;

            try
            {
                mModule.TransmitCard(channel, req, offs);
            }
            catch (RFIDException)
            {
                mSelectNeeded = true;
                throw;
            }
        }

        /// <summary>
        /// Writes a 16-byte key to pages 0x2c to 0x2f, four bytes per Write4, after reversing each
        /// 8-byte half: key2[0] = key[7] and key2[8] = key[15].
        /// </summary>
        public void ulcSetKey(byte[] key)
        {
            SelectCard();
            byte[] key2 = new byte[16];
            for (int i = 0; i < 8; ++i)
            {
                key2[i] = key[8-i-1];
                key2[8+i] = key[16-i-1];
            }

            for (int i = 0; i < 4; ++i)
            {
                byte[] blk = new byte[4];
                Array.Copy(key2, i*4, blk, 0, blk.Length);
                Write4(0x2c+i, blk);
            }
        }

        private void Halt()
        {
            byte[] req = new byte[2] {MF_HALT, 0x00};
            // Set before transmitting so the next operation reselects even if the halt command
            // throws.
            mSelectNeeded = true;  		
            mModule.TransmitCard(channel, req, req.Length);
        }

        /// <summary>
        /// Rotates len bytes left by one in place: {1,2,3} becomes {2,3,1}.
        /// </summary>
        private static void rol(byte[] data, int offset, int len)
        {
            byte tmp = data[offset];
            for (int i = 0; i < len-1; i++)
                data[offset + i] = data[offset + i + 1];
            data[offset + len - 1] = tmp;
        }

        private static byte[] decryptCBC3DES(byte[] key, byte[] iv, byte[] input, int offset, int length)
        {
            return DES.Decrypt3CBC(key, iv, input, offset, length);
        }

        private static byte[] encryptCBC3DES(byte[] key, byte[] iv, byte[] input, int offset, int length)
        {
            return DES.Encrypt3CBC(key, iv, input, offset, length);
        }

        public void ulcAuthenticate(byte[] key)
        {
            SelectCard();
            byte[] iv = new byte[8];
            byte[] req = new byte[32]; int offs = 0;

            // First step asks the card for its challenge; the reply's byte 0 is skipped and bytes
            // 1 to 8 are decrypted with a zero IV into rndB.
            req[offs++] = ULC_AUTHGETCHALLENGE;
            req[offs++] = 0;
            byte[] res = mModule.TransmitCard(channel, req, offs);

            byte[] rndA = new byte[8];
            using (System.Security.Cryptography.RandomNumberGenerator random = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                random.GetBytes(rndA);
            }
            offs = 0;
            // Second request is 0xAF, a fresh random rndA, then rndB rotated left by one byte, 17
            // bytes in all.
            req[offs++] = ULC_AUTHSETCHALLENGE;
            Array.Copy(rndA, 0, req, offs, rndA.Length);
            offs += rndA.Length;

            // rndB
            byte[] rndB = decryptCBC3DES(key, iv, res, 1, 8);
            Array.Copy(rndB, 0, req, offs, rndB.Length);
            rol(req, offs, 8);
            offs += 8;

            // Resets the IV so encryption starts from zeros whatever the decrypt call left in the
            // array; bytes 1 to 16 are then encrypted in place, leaving the command byte as is.
            Array.Clear(iv, 0, iv.Length);
            byte[] tmp = encryptCBC3DES(key, iv, req, 1, 16);
            Array.Copy(tmp, 0, req, 1, tmp.Length);
            try
            {
                mModule.TransmitCard(channel, req, offs);
            }
            catch (RFIDException)
            {
                mSelectNeeded = true;
                throw;
            }
        }

        /// <summary>
        /// Wraps input as ISO14B_TRANSIEVE, the uid, then the input bytes in a 256-byte buffer and
        /// returns the module's reply without selecting first.
        /// </summary>
        private byte[] Transieve(byte[] input)
        {
            byte[] req = new byte[256];
            int offs = 0;

            req[offs++] = ISO14B_TRANSIEVE;
            Array.Copy(uid, 0, req, offs, uid.Length);
            offs += uid.Length;
            Array.Copy(input, 0, req, offs, input.Length);
            offs += input.Length;

            return mModule.TransmitCard(channel, req, offs);

        }

    } // class ISO14443Card

} // namespace Sybedor.Api.RFID
