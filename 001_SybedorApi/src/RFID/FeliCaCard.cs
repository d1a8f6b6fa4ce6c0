/*
 * Talks to a FeliCa card through the RC663 module and drives the e-paper Smart Tag on it. Every
 * exchange goes through TransmitRawCommand, which frames a command code with the card uid and
 * trims the reply header. Read and Write build block-list requests on top of that. The SmartTag
 * methods wrap tag commands in block writes to service 0x0900 and split large payloads into frames
 * of at most 11 blocks. They then poll block 0 of that service for the tag's status. mFelicaSeq is
 * shared state: each tag command numbers its frame from it, and every status poll reloads it from
 * the tag.
 */
namespace Sybedor.Api.RFID
{
    using System;
    using System.Threading;
    using Sybedor.Api.Common;

    public class FeliCaCard : ContactlessCard
    {
        private const int FELICA_MAX_READ = 4;
        /// <summary>
        /// Block cap per Smart Tag frame: SmartTagDrawImage, SmartTagWrite and SmartTagRead split
        /// payloads into chunks of at most 11 blocks, 176 bytes, the same as FELICA_MAX_WRITE.
        /// </summary>
        private const int FELICA_MAX_WRITE_BLOCKS = 11;
        private const int FELICA_MAX_WRITE = 176;
        public const int FELICA_SMARTTAG_BATTERY_NORMAL1 = 0;
        public const int FELICA_SMARTTAG_BATTERY_NORMAL2 = 1;
        public const int FELICA_SMARTTAG_BATTERY_LOW1 = 2;
        public const int FELICA_SMARTTAG_BATTERY_LOW2 = 3;
        /// <summary>
        /// Values for the drawMode argument of SmartTagDrawImage, sent unchanged in param byte 5;
        /// SmartTagDisplayLayout puts 3 there itself.
        /// </summary>
        public const int FELICA_SMARTTAG_DRAW_WHITE_BACKGROUND = 0;
        public const int FELICA_SMARTTAG_DRAW_BLACK_BACKGROUND = 1;
        public const int FELICA_SMARTTAG_DRAW_KEEP_BACKGROUND = 2;
        public const int FELICA_SMARTTAG_DRAW_USE_LAYOUT = 3;
        /// <summary>
        /// Filled by Poll with the reply bytes after the response code: the IDm, then the PMm. It
        /// stays null until a poll gets a reply of at least 2 bytes; TransmitRawCommand addresses
        /// the card with uid, not with this field.
        /// </summary>
        public byte[] uuid;

        /// <summary>
        /// Sequence number of the last Smart Tag frame: SmartTagCommand sets it to 0 for command
        /// 0xD0 and otherwise increments it, and SmartTagGetStatus overwrites it with byte 4 of the
        /// tag's status block so numbering follows the tag.
        /// </summary>
        private byte mFelicaSeq = 1;

        public FeliCaCard(RC663 module) : base(module)
        {
        }

        /// <summary>
        /// Reads block 0 of service 0x0900 every 500 ms and returns true only once a read throws
        /// RFIDException, which Read raises after three timeouts in a row or when the reply reports
        /// failure; exceptions of other types leave the method.
        /// </summary>
        public override bool Deinitialize()
        {
            try
            {
                while (true)
                {
                    Read(0x0900, 0, 1); // for transparent access to Smart Tag (needs polling this way)
                    Thread.Sleep(500);
                }
            }
            catch (RFIDException)
            {
                return true;
            }
        }

        public override bool Initialize()
        {
            blockSize = 16; // Felica block is 16 bytes
            return true;
        }

        public void Poll()
        {
            // polls the FeliCa card and retrieves its UUID
            // need to poll the card before any other operation
            byte[] cmd = { 6, 0x00, 0xFF, 0xFF, 0x00, 0x00 };
            // The first byte is the frame length, 6.
            byte[] outCmd = this.mModule.TransmitCard(this.channel, cmd, cmd.Length);

            // A reply shorter than 2 bytes leaves uuid as it was.
            if (outCmd.Length >= 2)
            {
                this.uuid = new byte[outCmd.Length - 1];
                Array.Copy(outCmd, 1, this.uuid, 0, this.uuid.Length);
            }
        }

        public byte[] Transieve(byte[] data)
        {
            // Data goes in after a one-byte length prefix that counts itself, so 4 data bytes give
            // a prefix of 5; the prefix and the data are handed to the module, and the raw reply
            // comes back with no header check.
            byte[] cmd_buf = new byte[256];
            if(data.Length > 255)
            {
                throw new ArgumentException("Too much data");
            }

            Array.Copy(data, 0, cmd_buf, 1, data.Length);
            cmd_buf[0] = (byte) (data.Length + 1);
            return this.mModule.TransmitCard(this.channel, cmd_buf, data.Length + 1);
        }

        public byte[] SendCommand(int command, byte[] data)
        {
            return TransmitRawCommand(command, data, data.Length);
        }

        /// <summary>
        /// Frame is [length, command, uid, data], with a length byte that counts itself: command
        /// 0x06 with an 8-byte uid and 6 data bytes gives 1 + 1 + 8 + 6 = 16; only size bytes are
        /// sent.
        /// </summary>
        private byte[] TransmitRawCommand(int command, byte[] inData, int length)
        {
            byte[] buf = new byte[256];
            int size = 0;
            size++; // reserved for length byte
            buf[size++] = (byte) command; // cmd code
            Array.Copy(uid, 0, buf, size, uid.Length);
            size += uid.Length;
            // Add data if any
            Array.Copy(inData, 0, buf, size, length);
            size += length;

            buf[0] = (byte)size;

            byte[] outBuf = mModule.TransmitCard(channel, buf, size);
            // Error -6 is what Read treats as a timeout and retries.
            if (outBuf.Length < 9) {
                // too short reply
                throw new RFIDException(ErrorCodes.ETIMEOUT);
            }
            // The result keeps the reply's first byte and then everything from offset 9 on: a
            // 20-byte reply yields 12 bytes. Read, Write and the Smart Tag writes check the status
            // flags at indexes 1 and 2; Read takes data from index 3.
            byte[] readData = new byte[outBuf.Length - 8];
            readData[0] = outBuf[0]; // length
            Array.Copy(outBuf, 9, readData, 1, readData.Length - 1);
            return readData;
        }

        /// <summary>
        /// The request is [1, service code high, low, block count], then 0x80 and a one-byte block
        /// number per block; the 32-byte buffer fits 4 header bytes plus 2 per block, so at most 14
        /// blocks.
        /// </summary>
        public byte[] Read(int serviceCode, int startBlock, int blocks)
        {
            // for transparent access, startBlock could specify address offset and blocks length to read
            byte[] buf = new byte[32];

            int size = 0;
            buf[size++] = 0x01; // data blocks to follow
            buf[size++] = (byte) (serviceCode >> 8);
            buf[size++] = (byte) serviceCode;
            buf[size++] = (byte) blocks;
            for (int i = 0; i < blocks; i++) {
                // 2 bytes block address follow
                buf[size++] = 0x80;
                buf[size++] = (byte) (startBlock + i);
            }

            byte[] outBuf = null;

            // Up to three attempts: only error -6 is retried, any other RFIDException is rethrown
            // at once, and a successful call breaks out.
            for (int attempts = 0; attempts < 3; attempts++) {
                try {
                    outBuf = TransmitRawCommand(0x06, buf, size);
                } catch (RFIDException e) {
                    if (e.ErrorCode == ErrorCodes.ETIMEOUT) {
                        // assume timeout and repeat
                        continue;
                    } else {
                        throw;
                    }
                }
                break;
            }

            if (outBuf != null) {
                if (outBuf[1] != 0 || outBuf[2] != 0) {
                    // not successful
                    throw new RFIDException(ErrorCodes.EFAILED);
                }
                byte[] data = new byte[outBuf.Length - 3];
                Array.Copy(outBuf, 3, data, 0, data.Length);
                return data;
            } else {
                // all repeat attempts failed with timeout
                throw new RFIDException(ErrorCodes.EFAILED);
            }

        }

        public void Write(int serviceCode, int startBlock, byte[] data)
        {
            // Only whole 16-byte blocks are sent: 40 bytes write 2 blocks and ignore the last 8.
            // The 192-byte buffer holds 4 header bytes plus 18 per block, so at most 10 blocks
            // fit, and a short reply is not retried.
            int blocks = data.Length / 16;
            byte[] buf = new byte[192];
            int size = 0;
            buf[size++] = 0x01; // data blocks to follow
            buf[size++] = (byte) (serviceCode >> 8);
            buf[size++] = (byte) serviceCode;
            buf[size++] = (byte) blocks;
            for (int i = 0; i < blocks; i++) {
                // 2 bytes block address follow
                buf[size++] = 0x80;
                buf[size++] = (byte) (startBlock + i);
            }

            // data
            Array.Copy(data, 0, buf, size, 16 * blocks);
            size += 16 * blocks;

            byte[] outBuf = TransmitRawCommand(0x08, buf, size);

            // check result
            if (outBuf[1] != 0 || outBuf[2] != 0) {
                // not successful
                throw new RFIDException(ErrorCodes.EFAILED);
            }
        }


        /// <summary>
        /// Each pass resends a fixed 22-byte write to block 0 of service 0x0900. It is laid out as
        /// SmartTagCommand would lay out command 0xD0 with sequence 0 and no payload, but without
        /// resetting mFelicaSeq. It then reads block 0 back and checks its status byte at index 3.
        /// </summary>
        private byte[] SmartTagGetStatus(bool ignoreErrors, bool wait)
        {
            int attempts = 0;
            byte[] buf = new byte[32];
            while (true) {
                int size = 0;
                Array.Clear(buf, 0, buf.Length);
                buf[size++] = 0x01;
                buf[size++] = 0x09;
                buf[size++] = 0x00;
                buf[size++] = 0x01;
                buf[size++] = 0x80;
                buf[size++] = 0x00;
                buf[size++] = 0xD0;
                buf[size++] = 0x01;
                buf[size++] = 0x01;
                buf[size++] = 0x00;
                buf[size++] = 0x00; // get status
                buf[size++] = 0x00; // two reserved bytes
                buf[size++] = 0x00;
                buf[size++] = 0x00;
                size = size + 8; // rest is zero
                byte[] outBuf = TransmitRawCommand(8, buf, size);
                // check result
                if (outBuf[1] != 0 || outBuf[2] != 0) {
                    // not successful
                    throw new RFIDException(ErrorCodes.EFAILED);
                }
                // Smart Tag take a while to finish processing, use polling
                outBuf = Read(0x0900, 0, 1);
                // Takes the tag's sequence number so the next SmartTagCommand continues from it.
                this.mFelicaSeq = outBuf[4];
                // 0xF2 (busy) also ends the loop when wait is false, so such callers never block
                // on a busy tag.
                if (outBuf[3] == 0xF0 || outBuf[3] == 0xF1 || (!wait && outBuf[3] == 0xF2)) { // operation completed sucessfuly
                    byte[] data = new byte[16];
                    Array.Copy(outBuf, 0, data, 0, data.Length);
                    return data; // loop exit
                } else if (outBuf[3] == 0xF2 && attempts < 10) {
                    // processing time, polling
                } else {
                    // With ignoreErrors the loop keeps resending and polling, with no limit on
                    // attempts, until a completed status arrives.
                    if (!ignoreErrors) {
                        // operation completed with error
                        throw new RFIDException(ErrorCodes.EFAILED);
                    }
                }
                Thread.Sleep(100);
                attempts++;
            }
        }

        private byte[] SmartTagWaitCompletion()
        {
            return this.SmartTagGetStatus(false, true);
        }

        /// <summary>
        /// Reads blocks + 1 blocks from block 0 and checks the status byte at index 3. It then
        /// returns blocks * 16 bytes from index 16, so 2 blocks return bytes 16 to 47. Zero or
        /// fewer blocks return an empty array with no card traffic.
        /// </summary>
        private byte[] SmartTagReadResponse(int blocks)
        {
            if(blocks > 0)
            {
                byte[] outBuf = Read(0x0900, 0, blocks + 1);

                if (outBuf[3] != 0xF0 && outBuf[3] != 0xF1) {
                    // something is wrong
                    throw new RFIDException(ErrorCodes.EFAILED);
                }

                byte[] data = new byte[blocks*16];
                Array.Copy(outBuf, 16, data, 0, data.Length);
                return data;
            }
            return new byte[0];
        }

        /// <summary>
        /// Wraps a tag command in a block write to service 0x0900 listing blocks + 1 entries, all
        /// block 0. Next comes a 16-byte command block: command, fsum as total frames, fnum as this
        /// frame's 1-based index, payload length blocks * 16, sequence, three reserved bytes and
        /// eight param bytes. The payload follows.
        /// </summary>
        private void SmartTagCommand(int command, int fsum, int fnum, byte[] param, int blocks, byte[] data)
        {
            byte[] buf = new byte[0x78 * 16];
            int size = 0;
            buf[size++] = 0x01;
            buf[size++] = 0x09;
            buf[size++] = 0x00;
            buf[size++] = (byte) (blocks + 1);

            for (int i = 0; i < blocks + 1; i++) {
                buf[size++] = 0x80;
                buf[size++] = 0x00;
            }
            buf[size++] = (byte) command;
            buf[size++] = (byte) fsum;
            buf[size++] = (byte) fnum;
            buf[size++] = (byte) (blocks * 16);
            // sequence number
            if (command == 0xD0) { // init
                this.mFelicaSeq = 0x00;
            } else {
                this.mFelicaSeq = (byte) (this.mFelicaSeq + 1);
                // The byte cast wraps 255 to 0, which is kept for 0xD0, so numbering runs 254,
                // 255, 1.
                if (this.mFelicaSeq == 0) {
                    this.mFelicaSeq = 0x01;
                }
            }
            buf[size++] = this.mFelicaSeq;
            buf[size++] = 0x00; // reserved
            buf[size++] = 0x00; // reserved
            buf[size++] = 0x00; // reserved
            // A null param or data leaves zeros in the cleared buffer, but the length still counts
            // them; a non-null param needs at least 8 bytes and data at least blocks * 16.
            if (param != null) {
                Array.Copy(param, 0, buf, size, 8);
            }
            size += 8;
            if (data != null) {
                Array.Copy(data, 0, buf, size, 16 * blocks);
            }
            size += 16 * blocks;

            // write data
            byte[] outBuf = TransmitRawCommand(8, buf, size);

            // check result
            if (outBuf[1] != 0 || outBuf[2] != 0) {
                // not successful
                throw new RFIDException(ErrorCodes.EFAILED);
            }
        }

        public int SmartTagGetBatteryStatus()
        {
            // Returns without waiting on a busy tag; the level is byte 6 of the status block.
            byte[] outBuf = SmartTagGetStatus(true, false);
            return outBuf[6];
        }

        public void SmartTagClearScreen()
        {
            // A one-frame command with no payload, then a status check that raises -20 on error
            // but returns at once while the tag is busy.
            SmartTagCommand(0xA1, 0x01, 0x01, null, 0, null);
            SmartTagGetStatus(false, false);
        }

        public void SmartTagDrawImage(int x, int y, int width, int height, int drawMode, int layout, byte[] data)
        {
            int leftByte = 0;
            int rightByte = 0;
            int transferSize = 0;

            // data length can be calculated by the following formula,
            // (((width+7)/8) * height + 15) / 16
            transferSize = (width + 7) / 8;

            // transferSize is bytes per row; leftByte is the bit offset of x within its byte, and
            // rightByte the padding bits to the next byte boundary, 0 when aligned. For example, x
            // = 3 and width = 10 give transferSize 2, leftByte 3 and rightByte 8 - 13 % 8 = 3.
            leftByte = x % 8;
            rightByte = 8 - (x + width) % 8;
            if (rightByte == 8) {
                rightByte = 0;
            }


            // 2 bytes per row at height 100 make 200 bytes, or 13 blocks, so fSum is 2 and the
            // frames carry 11 and 2 blocks.
            int totalBlocks = ((transferSize * height) + 15) / 16;
            int remainBlocks = totalBlocks;
            int fSum = (totalBlocks + FELICA_MAX_WRITE_BLOCKS - 1) / FELICA_MAX_WRITE_BLOCKS;
            int fNum = 1;
            int ptr = 0;
            while (ptr < totalBlocks) {
                int writeBlocks = remainBlocks;
                if (writeBlocks > FELICA_MAX_WRITE_BLOCKS) {
                    writeBlocks = FELICA_MAX_WRITE_BLOCKS;
                }

                // Every frame repeats these parameters; x is sent as a 1-based byte column and y
                // as a 1-based row.
                byte[] param = new byte[] { 
                    (byte) ((x / 8) + 1), (byte) (y + 1), (byte) leftByte, (byte) rightByte, (byte) transferSize, 
                    (byte) drawMode, (byte) layout, 0x03
                };
                byte[] writeData = new byte[writeBlocks * 16];
                // A short data array leaves the tail of the last frame zero.
                Array.Copy(data, ptr * 16, writeData, 0, Math.Min(writeData.Length, data.Length - ptr * 16));
                SmartTagCommand(0xA0, fSum, fNum, param, writeBlocks, writeData);
                ptr = ptr + writeBlocks;
                remainBlocks = remainBlocks - writeBlocks;
                fNum++;
            }

            // final command
            SmartTagGetStatus(false, false);
        }

        /// <summary>
        /// Sends 0xB2 with the layout number in param byte 0 and returns without polling status.
        /// </summary>
        public void SmartTagSaveLayout(int layout)
        {
            byte[] param = new byte[8];
            param[0] = (byte) layout;
            this.SmartTagCommand(0xB2, 0x01, 0x01, param, 0, null);
        }

        /// <summary>
        /// Reuses draw command 0xA0 with no image: byte 5 is the draw mode, here
        /// FELICA_SMARTTAG_DRAW_USE_LAYOUT, and byte 6 the layout, in SmartTagDrawImage's order.
        /// </summary>
        public void SmartTagDisplayLayout(int layout)
        {
            byte[] param = new byte[8];
            param[5] = FELICA_SMARTTAG_DRAW_USE_LAYOUT;
            param[6] = (byte) layout;
            param[7] = 0x01;
            SmartTagCommand(0xA0, 0x01, 0x01, param, 0, null);
        }

        /// <summary>
        /// Each frame carries a big-endian 16-bit address and byte count, capped at the bytes still
        /// left. 200 bytes at address 0 go as 176 bytes at 0, then 24 bytes at 176, with fSum 2. An
        /// empty array sends no frame but still waits for status.
        /// </summary>
        public void SmartTagWrite(int address, byte[] data)
        {
            int length = data.Length;
            int totalBlocks = (length + 15) / 16;
            int remainBlocks = totalBlocks;
            int fSum = (totalBlocks + FELICA_MAX_WRITE_BLOCKS - 1) / FELICA_MAX_WRITE_BLOCKS;
            int fNum = 1;
            int ptr = 0;
            while (ptr < totalBlocks) {
                int writeBlocks = remainBlocks;
                if (writeBlocks > FELICA_MAX_WRITE_BLOCKS) {
                    writeBlocks = FELICA_MAX_WRITE_BLOCKS;
                }
                int writeLen = writeBlocks * 16;
                if (writeLen > length) {
                    writeLen = length;
                }
                byte[] param = new byte[] { (byte) (address >> 8), (byte) address, (byte) (writeLen >> 8), (byte) writeLen, 0, 0, 0, 0 };
                byte[] writeData = new byte[writeBlocks * 16];
                Array.Copy(data, ptr * 16, writeData, 0, Math.Min(writeData.Length, data.Length - ptr * 16));
                SmartTagCommand(0xB0, fSum, fNum, param, writeBlocks, writeData);
                ptr = ptr + writeBlocks;
                address = address + writeLen;
                length = length - writeLen;
                remainBlocks = remainBlocks - writeBlocks;
                fNum++;
            }

            SmartTagGetStatus(false, true);
        }

        /// <summary>
        /// Each pass requests at most 11 whole blocks with 0xC0 and fetches them by
        /// SmartTagReadResponse without a status poll. The last pass asks for the rounded-up length
        /// but copies only what remains: 200 bytes are read as 176 then 32, keeping 24. Length 0
        /// returns an empty array.
        /// </summary>
        public byte[] SmartTagRead(int address, int length)
        {
            byte[] buf = new byte[length];
            int readPtr = 0;

            while (length > 0) {
                int blocks = (length + 15) / 16;
                if (blocks > FELICA_MAX_WRITE_BLOCKS) {
                    // read 11 blocks at most
                    blocks = FELICA_MAX_WRITE_BLOCKS;
                }

                int readLen = blocks * 16;
                byte[] param = new byte[] { (byte) (address >> 8), (byte) address, (byte) (readLen >> 8), (byte) readLen, 0, 0, 0, 0 };
                SmartTagCommand(0xC0, 0x01, 0x01, param, 0, null);
                byte[] readData = SmartTagReadResponse(blocks);
                Array.Copy(readData, 0, buf, readPtr, Math.Min(readData.Length, length));

                address = address + readLen;
                readPtr = readPtr + readLen;
                length = length - readLen;
            }
            return buf;
        }
    }
}
