// Part of the pinpad stand-in (a device stand-in, not the real pinpad): an ISO15693 tag answering the
// frames ISO15693Card builds.
using System;

namespace PinpadStub
{
    public partial class PinpadDevice
    {
        /// <summary>
        /// An ISO15693 tag: 28 blocks of 4 bytes, a DSFID and an AFI, each of which can be locked.
        /// Frames are flags, command, the UID when addressed (flag 0x20), then the parameters;
        /// answers start with the flags byte 0, and an error answer becomes RF_CARD_ERROR. With the
        /// option flag (0x40) a write-alike command waits for an EOF that this reader never sends,
        /// so the reader reports no answer although the tag has carried the command out.
        /// </summary>
        private class RfIso15693Tag : RfCard
        {
            private const int BLOCKS = 28;
            private readonly byte[] mUid = { 0x11, 0x22, 0x33, 0x44, 0x55, 0x01, 0x04, 0xE0 }; // low byte first
            private readonly byte[] mBlocks = new byte[BLOCKS * 4];
            private readonly bool[] mLocked = new bool[BLOCKS];
            private byte mAfi;
            private byte mDsfid;
            private bool mAfiLocked;
            private bool mDsfidLocked;

            public override int Channel => RC663_CHANNEL_ISO15693;

            public override byte[] Detect()
            {
                byte[] data = new byte[2 + mUid.Length];
                data[1] = mDsfid;
                mUid.CopyTo(data, 2);
                return data;
            }

            public override byte[] Transceive(byte[] frame)
            {
                int p = 2;
                if ((frame[0] & 0x20) != 0)
                {
                    for (int i = 0; i < mUid.Length; i++)
                    {
                        if (frame[p++] != mUid[i])
                        {
                            throw new DeviceError(RF_NO_ANSWER);
                        }
                    }
                }
                int command = frame[1];
                bool waitsForEof = (frame[0] & 0x40) != 0 && (command == 0x21 || command == 0x22 || (command >= 0x27 && command <= 0x2A));
                if (!waitsForEof)
                {
                    return Command(command, frame, p);
                }
                try
                {
                    Command(command, frame, p);
                }
                catch (DeviceError)
                {
                }
                throw new DeviceError(RF_NO_ANSWER);
            }

            private byte[] Command(int command, byte[] frame, int p)
            {
                switch (command)
                {
                    case 0x23: // read multiple blocks: first block, count - 1
                        byte[] block = new byte[1 + 4 * (frame[p + 1] + 1)];
                        for (int i = 1; i < block.Length; i += 4)
                        {
                            Array.Copy(mBlocks, Block(frame[p] + i / 4, false) * 4, block, i, 4);
                        }
                        return block;
                    case 0x21: // write single block
                        Array.Copy(frame, p + 1, mBlocks, Block(frame[p], true) * 4, 4);
                        break;
                    case 0x22: // lock block
                        mLocked[Block(frame[p], true)] = true;
                        break;
                    case 0x27: // write AFI
                        Unlocked(mAfiLocked);
                        mAfi = frame[p];
                        break;
                    case 0x28: // lock AFI
                        mAfiLocked = Unlocked(mAfiLocked);
                        break;
                    case 0x29: // write DSFID
                        Unlocked(mDsfidLocked);
                        mDsfid = frame[p];
                        break;
                    case 0x2A: // lock DSFID
                        mDsfidLocked = Unlocked(mDsfidLocked);
                        break;
                    case 0x2B: // system information: DSFID, AFI and memory size present
                        byte[] info = new byte[14];
                        info[1] = 0x07;
                        mUid.CopyTo(info, 2);
                        info[10] = mDsfid;
                        info[11] = mAfi;
                        info[12] = BLOCKS - 1;
                        info[13] = 4 - 1;
                        return info;
                    case 0x2C: // security status of blocks: first block, count - 1; 1 for locked
                        byte[] status = new byte[frame[p + 1] + 2];
                        for (int i = 1; i < status.Length; i++)
                        {
                            status[i] = (byte)(mLocked[Block(frame[p] + i - 1, false)] ? 1 : 0);
                        }
                        return status;
                    default:
                        throw new DeviceError(RF_CARD_ERROR);
                }
                return new byte[1];
            }

            private int Block(int block, bool write)
            {
                if (block >= BLOCKS || (write && mLocked[block]))
                {
                    throw new DeviceError(RF_CARD_ERROR);
                }
                return block;
            }

            private static bool Unlocked(bool locked)
            {
                if (locked)
                {
                    throw new DeviceError(RF_CARD_ERROR);
                }
                return true;
            }
        }
    }
}
