// Part of the pinpad stand-in (a device stand-in, not the real pinpad): a FeliCa card carrying a
// Smart Tag (an e-paper screen), answering the frames FeliCaCard builds.
using System;
using System.Collections.Generic;

namespace PinpadStub
{
    public partial class PinpadDevice
    {
        /// <summary>
        /// A FeliCa card. Frames are a length byte counting itself, the command code, the IDm (not
        /// for polling) and the parameters; the answer goes back framed the same way, a read answer
        /// with the blocks right after the two status flags, where FeliCaCard.Read takes them. Read
        /// (0x06) and write (0x08) without encryption name one service, high byte first, and list
        /// blocks as two-byte elements 0x80, block. Service 0x1009 holds 16 plain blocks; service
        /// 0x0900 is the Smart Tag.
        /// </summary>
        private class RfFeliCaTag : RfCard
        {
            private const int SERVICE_DATA = 0x1009;
            private const int SERVICE_SMART_TAG = 0x0900;
            private const int ILLEGAL_SERVICE = 0xA6;
            private const int ILLEGAL_BLOCK = 0xA8;
            private const int WIDTH = 200;
            private const int HEIGHT = 96;
            private const byte DONE = 0xF0;
            private const byte FAILED = 0xF3;
            private readonly PinpadDevice mDevice;
            private readonly byte[] mIdm = { 0x01, 0x2E, 0x3C, 0x4D, 0x5E, 0x6F, 0x70, 0x81 };
            private readonly byte[] mPmm = { 0x00, 0xF1, 0x00, 0x00, 0x00, 0x01, 0x43, 0x00 };
            private readonly byte[] mBlocks = new byte[16 * 16];
            private readonly byte[] mUserData = new byte[2048];
            private readonly byte[] mStatus = new byte[16];
            private byte[] mAnswer = new byte[0];
            private bool[] mScreen = new bool[WIDTH * HEIGHT];
            private readonly Dictionary<int, bool[]> mLayouts = new Dictionary<int, bool[]>();
            private readonly List<byte> mImage = new List<byte>();

            public RfFeliCaTag(PinpadDevice device)
            {
                mDevice = device;
                mStatus[3] = DONE;
            }

            public override int Channel => RC663_CHANNEL_FELICA;

            /// <summary>The polling answer: length, 0x01, IDm, PMm.</summary>
            public override byte[] Detect()
            {
                byte[] answer = new byte[18];
                answer[0] = 18;
                answer[1] = 0x01;
                mIdm.CopyTo(answer, 2);
                mPmm.CopyTo(answer, 10);
                return answer;
            }

            public override byte[] Transceive(byte[] frame)
            {
                if (frame[0] != frame.Length) // a frame whose length byte is not its length is not taken
                {
                    throw new DeviceError(RF_NO_ANSWER);
                }
                if (frame[1] == 0x00) // polling: system code, request code, time slot
                {
                    return Detect();
                }
                for (int i = 0; i < mIdm.Length; i++)
                {
                    if (frame[2 + i] != mIdm[i])
                    {
                        throw new DeviceError(RF_NO_ANSWER);
                    }
                }
                if (frame[1] != 0x06 && frame[1] != 0x08)
                {
                    throw new DeviceError(RF_NO_ANSWER);
                }
                // frame[10] is the number of services, 1 from FeliCaCard
                int service = (frame[11] << 8) | frame[12];
                int[] list = new int[frame[13]];
                for (int i = 0; i < list.Length; i++)
                {
                    list[i] = frame[15 + 2 * i];
                }
                byte[] blocks = new byte[0];
                int error = 0;
                try
                {
                    blocks = frame[1] == 0x06 ? Read(service, list) : Write(service, list, frame, 14 + 2 * list.Length);
                }
                catch (DeviceError e)
                {
                    error = e.Status;
                }
                byte[] answer = new byte[12 + blocks.Length];
                answer[0] = (byte)answer.Length;
                answer[1] = (byte)(frame[1] + 1);
                mIdm.CopyTo(answer, 2);
                answer[10] = (byte)(error == 0 ? 0 : 1);
                answer[11] = (byte)error;
                blocks.CopyTo(answer, 12);
                return answer;
            }

            /// <summary>
            /// The Smart Tag's blocks are its status block and then the answer of its last 0xC0.
            /// </summary>
            private byte[] Read(int service, int[] list)
            {
                byte[] memory = Memory(service);
                if (service == SERVICE_SMART_TAG)
                {
                    memory = new byte[mStatus.Length + mAnswer.Length];
                    mStatus.CopyTo(memory, 0);
                    mAnswer.CopyTo(memory, mStatus.Length);
                }
                byte[] data = new byte[16 * list.Length];
                for (int i = 0; i < list.Length; i++)
                {
                    Array.Copy(memory, Offset(memory, list[i]), data, 16 * i, 16);
                }
                return data;
            }

            private byte[] Write(int service, int[] list, byte[] frame, int p)
            {
                byte[] memory = Memory(service);
                if (service == SERVICE_SMART_TAG)
                {
                    byte[] command = new byte[16 * list.Length];
                    Array.Copy(frame, p, command, 0, command.Length);
                    SmartTag(command);
                    return new byte[0];
                }
                for (int i = 0; i < list.Length; i++)
                {
                    Array.Copy(frame, p + 16 * i, memory, Offset(memory, list[i]), 16);
                }
                return new byte[0];
            }

            private byte[] Memory(int service)
            {
                switch (service)
                {
                    case SERVICE_DATA: return mBlocks;
                    case SERVICE_SMART_TAG: return mStatus;
                    default: throw new DeviceError(ILLEGAL_SERVICE);
                }
            }

            private static int Offset(byte[] memory, int block)
            {
                if (16 * block + 16 > memory.Length)
                {
                    throw new DeviceError(ILLEGAL_BLOCK);
                }
                return 16 * block;
            }

            /// <summary>
            /// Carries out a Smart Tag command written to block 0: a 16-byte command block (command,
            /// frame count, frame number, payload length, sequence number, three reserved bytes, eight
            /// parameter bytes), then the payload. The status block then holds the command, its status
            /// (0xF0 done, 0xF3 failed) at 3, its sequence number at 4 and the battery level (0,
            /// normal) at 6; 0xD0 only asks for it.
            /// </summary>
            private void SmartTag(byte[] command)
            {
                if (command[0] == 0xD0)
                {
                    return;
                }
                byte[] param = new byte[8];
                Array.Copy(command, 8, param, 0, 8);
                byte[] payload = new byte[Math.Min(command[3], command.Length - 16)];
                Array.Copy(command, 16, payload, 0, payload.Length);
                bool done = SmartTagCommand(command[0], command[1], command[2], param, payload);
                mStatus[0] = command[0];
                mStatus[3] = done ? DONE : FAILED;
                mStatus[4] = command[4];
            }

            /// <summary>
            /// 0xA0 draws an image sent over frames 1 to frame count, or shows a saved layout with
            /// draw mode 3; 0xA1 clears the screen; 0xB0 writes and 0xC0 reads the 2 KB user memory
            /// (address, length); 0xB2 saves the screen as a layout. The screen is recorded as
            /// smarttag.pbm after each change.
            /// </summary>
            private bool SmartTagCommand(int command, int fsum, int fnum, byte[] param, byte[] payload)
            {
                int address = (param[0] << 8) | param[1];
                int length = (param[2] << 8) | param[3];
                switch (command)
                {
                    case 0xA0:
                        if (param[5] == 3)
                        {
                            bool[] layout;
                            if (!mLayouts.TryGetValue(param[6], out layout))
                            {
                                return false;
                            }
                            mScreen = (bool[])layout.Clone();
                            break;
                        }
                        if (fnum == 1)
                        {
                            mImage.Clear();
                        }
                        mImage.AddRange(payload);
                        if (fnum < fsum)
                        {
                            return true;
                        }
                        if (!Draw(param))
                        {
                            return false;
                        }
                        break;
                    case 0xA1:
                        mScreen = new bool[WIDTH * HEIGHT];
                        break;
                    case 0xB0:
                    case 0xC0:
                        if (address + length > mUserData.Length || (command == 0xB0 && length > payload.Length))
                        {
                            return false;
                        }
                        if (command == 0xB0)
                        {
                            Array.Copy(payload, 0, mUserData, address, length);
                        }
                        else
                        {
                            mAnswer = new byte[(length + 15) / 16 * 16];
                            Array.Copy(mUserData, address, mAnswer, 0, length);
                        }
                        return true;
                    case 0xB2:
                        mLayouts[param[0]] = (bool[])mScreen.Clone();
                        return true;
                    default:
                        return false;
                }
                bool[] screen = mScreen;
                mDevice.RecordImage("smarttag", WIDTH, HEIGHT, (x, y) => screen[y * WIDTH + x]);
                return true;
            }

            /// <summary>
            /// Draws the gathered image: rows of param[4] bytes, 1 bits black, at byte column param[0]
            /// and row param[1] (both from 1) shifted right by param[2] bits, the last byte of a row
            /// padded with param[3] bits; draw mode param[5] 0 clears the rest of the screen white, 1
            /// black, 2 keeps it.
            /// </summary>
            private bool Draw(byte[] param)
            {
                int bytesPerRow = param[4];
                if (bytesPerRow == 0 || param[5] > 2)
                {
                    return false;
                }
                int width = bytesPerRow * 8 - param[2] - param[3];
                if (width <= bytesPerRow * 8 - 8)
                {
                    width += 8;
                }
                if (param[5] != 2)
                {
                    mScreen = new bool[WIDTH * HEIGHT];
                    for (int i = 0; param[5] == 1 && i < mScreen.Length; i++)
                    {
                        mScreen[i] = true;
                    }
                }
                int left = (param[0] - 1) * 8 + param[2];
                int top = param[1] - 1;
                for (int row = 0; row < mImage.Count / bytesPerRow; row++)
                {
                    for (int bit = 0; bit < width; bit++)
                    {
                        int x = left + bit;
                        int y = top + row;
                        if (x >= 0 && x < WIDTH && y >= 0 && y < HEIGHT)
                        {
                            mScreen[y * WIDTH + x] = ((mImage[row * bytesPerRow + bit / 8] >> (7 - bit % 8)) & 1) != 0;
                        }
                    }
                }
                return true;
            }
        }
    }
}
