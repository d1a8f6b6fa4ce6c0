/*
 * Drives an ISO 15693 vicinity card through the RC663 module by building addressed request frames
 * and passing them to TransmitCard. Each frame starts with a flags byte and a command byte, then
 * the card UID and any arguments. Initialize reads system information into the inherited afi,
 * dsfid, maxBlocks and blockSize fields; Write then relies on blockSize to cut the caller's data
 * into blocks. Write can switch the card into a mode that adds the options flag and checks writes
 * by reading them back, and it keeps that mode in the brisavan64Card field for later calls.
 */
using System;
using System.Threading;
using Sybedor.Api.Common;

namespace Sybedor.Api.RFID
{
    public class ISO15693Card : ContactlessCard
    {
        private const int ISO15_FLAG_SUB_CARRIER = 0x01;
        private const int ISO15_FLAG_LOW_DATA_RATE = 0x02;
        private const int ISO15_FLAG_INVENTORY = 0x04;
        private const int ISO15_FLAG_EXTENDED_PROTOCOL = 0x08;
        private const int ISO15_FLAG_CARD_SELECTED = 0x10;
        private const int ISO15_FLAG_CARD_ADDRESSED = 0x20;
        private const int ISO15_FLAG_OPTIONS = 0x40;
        private const int ISO15_FLAG_RESERVED = 0x80;
        private const int ISO15_FLAG_IV_AFI_PRESENT = 0x10;
        private const int ISO15_FLAG_IV_16_SLOTS = 0x20;
        private const int ISO15_HALT = 0x02;
        private const int ISO15_READ_BLOCK = 0x20;
        private const int ISO15_WRITE_BLOCK = 0x21;
        private const int ISO15_LOCK_BLOCK = 0x22;
        private const int ISO15_READ = 0x23;
        private const int ISO15_WRITE = 0x24;
        private const int ISO15_SELECT = 0x25;
        private const int ISO15_RESET = 0x26;
        private const int ISO15_WRITE_AFI = 0x27;
        private const int ISO15_LOCK_AFI = 0x28;
        private const int ISO15_WRITE_DSFID = 0x29;
        private const int ISO15_LOCK_DSFID = 0x2A;
        private const int ISO15_GET_SYSTEM_INFO = 0x2B;
        private const int ISO15_GET_MULTIPLE_BLOCK_SECURITY_STATUS = 0x2C;

        /// <summary>
        /// Write sends at most this many blocks per request, so each block is written and checked
        /// on its own.
        /// </summary>
        private const int ISO15_MAX_BLOCKS = 1;

        public ISO15693Card(RC663 module) : base(module)
        {
        }

        /// <summary>
        /// Polls the card for system information every 500 ms and returns true only after a poll
        /// throws RFIDException, such as a timeout from CheckResponseLength once the card stops
        /// answering.
        /// </summary>
        public override bool Deinitialize()
        {
            try
            {
                while (true)
                {
                    GetSystemInformation();
                    System.Threading.Thread.Sleep(500);
                }
            }
            catch (RFIDException)
            {
                return true;
            }
        }

        public override bool Initialize()
        {
            // For a UID whose second-to-last byte is 0x16 and whose third-to-last byte has value 8
            // in bits 2 to 6, the query is skipped and fixed defaults are used: 4-byte blocks and
            // an unknown block count.
            if (uid[uid.Length - 2] == 0x16 && (((uid[uid.Length - 3] & 0xFF) >> 2) & 0x1F) == 8)
            {
                afi = 0;
                dsfid = 0;
                maxBlocks = 0;
                blockSize = 4;
                return true;
            }

            // Any RFIDException during the query is reported as a failed initialize instead of
            // being thrown.
            try
            {
                GetSystemInformation();
            }
            catch (RFIDException)
            {
                return false;
            }

            return true;
        }

        public void LockBlock(int block)
        {
            var request = new byte[32];
            var i = 0;

            request[i++] = ISO15_FLAG_CARD_ADDRESSED | ISO15_FLAG_LOW_DATA_RATE; // flags
            request[i++] = ISO15_LOCK_BLOCK; // command

            // The UID goes in right after the flags and command bytes because the addressed flag
            // is set.
            System.Array.Copy(uid, 0, request, i, uid.Length);
            i += uid.Length;
            request[i++] = (byte) block;

            mModule.TransmitCard(channel, request, i);
        }

        /// <summary>
        /// Returns the response without its leading status byte; Read(3, 2) sends start block 3 and
        /// count byte 1, as the count is sent as blocks minus one.
        /// </summary>
        public byte[] Read(int startBlock, int blocks)
        {
            var request = new byte[32];
            var i = 0;

            request[i++] = ISO15_FLAG_CARD_ADDRESSED | ISO15_FLAG_LOW_DATA_RATE; // flags
            request[i++] = ISO15_READ; // command

            System.Array.Copy(uid, 0, request, i, uid.Length);
            i += uid.Length;
            request[i++] = (byte) startBlock;
            request[i++] = (byte) (blocks - 1);

            var res = mModule.TransmitCard(channel, request, i);
            // A response shorter than one byte throws ETIMEOUT, so answer always has a length of
            // zero or more.
            CheckResponseLength(res, 1);

            var answer = new byte[res.Length - 1];
            System.Array.Copy(res, 1, answer, 0, answer.Length);

            return answer;
        }

        /// <summary>
        /// Returns how many blocks were accepted. Trailing bytes that do not fill a whole block are
        /// never sent; with blockSize 4, 10 bytes give 2 blocks.
        /// </summary>
        public int Write(int startBlock, byte[] data)
        {
            var blocks = data.Length / blockSize;

            // Allows room for flags, command, UID, block number and one block of data, with at
            // least 32 bytes; an 8-byte UID and 4-byte blocks need 15 and get 32.
            var request = new byte[System.Math.Max(32, 2 + uid.Length + 1 + ISO15_MAX_BLOCKS * blockSize)];
            var blocksWritten = 0;
            var flags = (byte) (ISO15_FLAG_CARD_ADDRESSED | ISO15_FLAG_LOW_DATA_RATE);

            // d is the offset into data for the current request and moves on only after a block is
            // counted as written.
            for (var d = 0;;)
            {
                var i = 0;

                var curBlocks = blocks - blocksWritten;
                if (curBlocks > ISO15_MAX_BLOCKS)
                {
                    curBlocks = ISO15_MAX_BLOCKS;
                }

                // Once the mode is on, the options flag is set on every later request, including
                // requests in later calls.
                if (brisavan64Card)
                {
                    flags |= ISO15_FLAG_OPTIONS;
                }

                request[i++] = flags; // flags
                request[i++] = ISO15_WRITE_BLOCK; // command

                System.Array.Copy(uid, 0, request, i, uid.Length);
                i += uid.Length;
                request[i++] = (byte) startBlock;

                System.Array.Copy(data, d, request, i, curBlocks*blockSize);
                i += curBlocks*blockSize;

                try
                {
                    mModule.TransmitCard(channel, request, i);
                }
                catch (RFIDException exception)
                {
                    // The first failure on a card without the mode turns the mode on and resends
                    // the same block, since d and startBlock have not moved.
                    if (!brisavan64Card)
                    {
                        brisavan64Card = true;
                        continue;
                    }

                    // Brisavan64 verification
                    if (exception.ErrorCode == ErrorCodes.ETIMEOUT && brisavan64Card)
                    {
                        byte[] block = Read(startBlock, 1);
                        if (block.Length < blockSize)
                        {
                            throw new RFIDException(ErrorCodes.EFAILED);
                        }
                        for (int j = 0; j < blockSize; j++)
                        {
                            if (block[j] != data[d + j])
                            {
                                throw new RFIDException(ErrorCodes.EFAILED);
                            }
                        }
                    }
                    else
                    {
                        // Any other error stops the loop, so the return value counts only the
                        // blocks written before it.
                        break;
                    }
                }

                // Moves to the next block. With 8 bytes and 4-byte blocks, the first pass gives d
                // 4 and count 1, and the second gives d 8 and count 2, which ends the loop.
                d += curBlocks*blockSize;
                blocksWritten += curBlocks;
                startBlock += curBlocks;

                if (blocksWritten >= blocks)
                {
                    break;
                }
            }

            return blocksWritten;
        }

        private void Select()
        {
            var request = new byte[32];
            var i = 0;

            request[i++] = ISO15_FLAG_CARD_ADDRESSED | ISO15_FLAG_LOW_DATA_RATE; // flags
            request[i++] = ISO15_SELECT; // command

            System.Array.Copy(uid, 0, request, i, uid.Length);
            i += uid.Length;

            mModule.TransmitCard(channel, request, i);
        }

        private void ResetToReady()
        {
            var request = new byte[128];
            var i = 0;

            request[i++] = ISO15_FLAG_CARD_ADDRESSED | ISO15_FLAG_LOW_DATA_RATE; // flags
            request[i++] = ISO15_RESET; // command

            System.Array.Copy(uid, 0, request, i, uid.Length);
            i += uid.Length;

            mModule.TransmitCard(channel, request, i);
        }

        private void Halt()
        {
            var request = new byte[128];
            var i = 0;

            request[i++] = ISO15_FLAG_CARD_ADDRESSED | ISO15_FLAG_LOW_DATA_RATE; // flags
            request[i++] = ISO15_HALT; // command

            System.Array.Copy(uid, 0, request, i, uid.Length);
            i += uid.Length;

            mModule.TransmitCard(channel, request, i);
        }

        /// <summary>
        /// The cached afi field is updated only after TransmitCard returns, so a throwing transmit
        /// leaves the old value.
        /// </summary>
        public void WriteAFI(byte afi)
        {
            var request = new byte[256];
            var i = 0;

            request[i++] = ISO15_FLAG_CARD_ADDRESSED | ISO15_FLAG_LOW_DATA_RATE; // flags
            request[i++] = ISO15_WRITE_AFI; // command

            System.Array.Copy(uid, 0, request, i, uid.Length);
            i += uid.Length;
            request[i++] = afi;

            mModule.TransmitCard(channel, request, i);
            this.afi = afi;
        }

        public void LockAFI()
        {
            var request = new byte[256];
            var i = 0;

            request[i++] = ISO15_FLAG_CARD_ADDRESSED | ISO15_FLAG_LOW_DATA_RATE; // flags
            request[i++] = ISO15_LOCK_AFI; // command

            System.Array.Copy(uid, 0, request, i, uid.Length);
            i += uid.Length;

            mModule.TransmitCard(channel, request, i);
        }

        /// <summary>
        /// Like WriteAFI, the cached dsfid changes only after the card accepts the command.
        /// </summary>
        public void WriteDSFID(byte dsfid)
        {
            var request = new byte[256];
            var i = 0;

            request[i++] = ISO15_FLAG_CARD_ADDRESSED | ISO15_FLAG_LOW_DATA_RATE; // flags
            request[i++] = ISO15_WRITE_DSFID; // command

            System.Array.Copy(uid, 0, request, i, uid.Length);
            i += uid.Length;
            request[i++] = dsfid;

            mModule.TransmitCard(channel, request, i);
            this.dsfid = dsfid;
        }

        public void LockDSFID()
        {
            var request = new byte[256];
            var i = 0;

            request[i++] = ISO15_FLAG_CARD_ADDRESSED | ISO15_FLAG_LOW_DATA_RATE; // flags
            request[i++] = ISO15_LOCK_DSFID; // command

            System.Array.Copy(uid, 0, request, i, uid.Length);
            i += uid.Length;

            mModule.TransmitCard(channel, request, i);
        }

        /// <summary>
        /// Uses the same start and count encoding as Read and returns one status entry per block
        /// after the leading status byte is removed.
        /// </summary>
        public byte[] GetBlocksSecurityStatus(int startBlock, int blocks)
        {
            var request = new byte[128];
            var i = 0;

            request[i++] = ISO15_FLAG_CARD_ADDRESSED | ISO15_FLAG_LOW_DATA_RATE; // flags
            request[i++] = ISO15_GET_MULTIPLE_BLOCK_SECURITY_STATUS; // command

            System.Array.Copy(uid, 0, request, i, uid.Length);
            i += uid.Length;
            request[i++] = (byte) startBlock;
            request[i++] = (byte) (blocks - 1);

            var res = mModule.TransmitCard(channel, request, i);
            CheckResponseLength(res, 1);

            var answer = new byte[res.Length - 1];
            System.Array.Copy(res, 1, answer, 0, answer.Length);

            return answer;
        }

        /// <summary>
        /// Fills the dsfid, afi, maxBlocks and blockSize fields from the card's answer. When a
        /// field is absent from the answer, it gets a default.
        /// </summary>
        private void GetSystemInformation()
        {
            var request = new byte[256];
            var i = 0;

            request[i++] = ISO15_FLAG_CARD_ADDRESSED | ISO15_FLAG_LOW_DATA_RATE; // flags
            request[i++] = ISO15_GET_SYSTEM_INFO; // command

            System.Array.Copy(uid, 0, request, i, uid.Length);
            i += uid.Length;

            var answer = mModule.TransmitCard(channel, request, i);
            // Two bytes are needed before the info flags byte at index 1 can be read.
            CheckResponseLength(answer, 2);

            i = 1; // flags

            var info_flags = answer[i++];
            // Skips the 8 UID bytes that follow the info flags. The optional fields start at index
            // 10.
            i += 8; // UID

            // Totals the bytes each flagged field needs before any is read; info flags 0x07 need
            // 10 + 1 + 1 + 2 = 14 bytes.
            var required = i;
            if ((info_flags & 0x01) != 0) required += 1;
            if ((info_flags & 0x02) != 0) required += 1;
            if ((info_flags & 0x04) != 0) required += 2;
            CheckResponseLength(answer, required);

            // DSFID
            if ((info_flags & 0x01) != 0)
            {
                dsfid = answer[i++];
            }
            else
            {
                dsfid = 0;
            }

            // AFI
            if ((info_flags & 0x02) != 0)
            {
                afi = answer[i++];
            }
            else
            {
                afi = 0;
            }

            // The memory size field holds the block count minus one and then the block size minus
            // one in its low 5 bits; bytes 0x1B and 0x03 give 28 blocks of 4 bytes.
            if ((info_flags & 0x04) != 0)
            {
                maxBlocks = answer[i++] + 1;
                blockSize = (answer[i++] & 0x1F) + 1;
            }
            else
            {
                // Without memory size data the block count is left at 0 and blocks default to 4
                // bytes.
                maxBlocks = 0;
                blockSize = 4;
            }
        }

        /// <summary>
        /// A null or too-short response is reported as a timeout, which is the error that ends
        /// Deinitialize's polling and that Write's read-back path checks for.
        /// </summary>
        private static void CheckResponseLength(byte[] response, int length)
        {
            if (response == null || response.Length < length)
            {
                throw new RFIDException(ErrorCodes.ETIMEOUT);
            }
        }
    }
}
