// The fingerprint module stand-in: a plain replacement for the fingerprint module, not the real one.
// It answers the single-byte commands 0xA1 to 0xAC that Sybedor.Api.Biometric.TouchChip sends
// through its Transmit. Every reply is the status in ASCII decimal digits (0 for success, else the
// absolute value of a PT error code), one space, then the payload. It keeps identities and templates
// in numbered slots; the person's side is PlaceFinger, and a finger's template and image are
// computed from the finger.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace TouchChipStub
{
    public partial class TouchChipModule
    {
        private const int SLOT_COUNT = 16;
        private const int MAX_CHUNK = 2044;

        // The absolute values of the PT error codes the module answers with.
        private const int PT_OK = 0;
        private const int PT_ERR_UNKNOWN_CMD = 1;
        private const int PT_ERR_BAD_CMD_LENGTH = 2;
        private const int PT_ERR_BAD_PARAMETER = 10;
        private const int PT_ERR_BUFFER_TOO_BIG = 14;
        private const int PT_ERR_NO_MEM_FOR_DATA = 15;
        private const int PT_ERR_BAD_TEMPLATE = 24;
        private const int PT_ERR_SLOT_NOT_FOUND = 25;
        private const int PT_ERR_NO_CAPTURED_SAMPLE = 29;
        private const int PT_ERR_TIMEOUT_ELAPSED = 30;
        private const int PT_WARN_VERIFICATION_FAILED = 33;
        private const int PT_ERR_NOT_SUPPORTED = 43;

        /// <summary>Thrown by a command handler to answer with a non-zero status.</summary>
        private class ModuleError : Exception
        {
            public readonly int Status;
            public ModuleError(int status) : base("status " + status) { Status = status; }
        }

        /// <summary>What one slot holds: the identity enrolled with it and the finger's features.</summary>
        private class Slot
        {
            public byte[] Identity;
            public byte[] Features;
        }

        private readonly Slot[] mSlots = new Slot[SLOT_COUNT + 1];
        private byte[] mFinger;
        private byte[] mImage;

        /// <summary>The person puts a finger on the sensor; it stays there until another is placed.</summary>
        public void PlaceFinger(string finger)
        {
            mFinger = Encoding.UTF8.GetBytes(finger);
        }

        /// <summary>Takes one command frame and gives back the reply.</summary>
        public byte[] Transmit(byte[] command)
        {
            int status = PT_OK;
            byte[] payload;
            try
            {
                payload = Handle(command);
            }
            catch (ModuleError e)
            {
                status = e.Status;
                payload = new byte[0];
            }
            catch (IndexOutOfRangeException)
            {
                status = PT_ERR_BAD_CMD_LENGTH;
                payload = new byte[0];
            }
            byte[] head = Encoding.ASCII.GetBytes(status + " ");
            byte[] reply = new byte[head.Length + payload.Length];
            head.CopyTo(reply, 0);
            payload.CopyTo(reply, head.Length);
            return reply;
        }

        private byte[] Handle(byte[] c)
        {
            switch (c[0])
            {
                case 0xA1: // enrol: length, identity; the placed finger goes to the next free slot
                    if (c.Length != 2 + c[1]) throw new ModuleError(PT_ERR_BAD_CMD_LENGTH);
                    return Text(Store(Sub(c, 2, c[1]), Features(PlacedFinger())).ToString());
                case 0xA2: // delete: slot
                    UsedSlot(c[1]);
                    mSlots[c[1]] = null;
                    return new byte[0];
                case 0xA3: // check: slot, a space and the identity of the placed finger
                    byte[] features = Features(PlacedFinger());
                    for (int i = 1; i <= SLOT_COUNT; i++)
                    {
                        if (mSlots[i] != null && Same(mSlots[i].Features, features))
                        {
                            byte[] slot = Text(i + " ");
                            byte[] answer = new byte[slot.Length + mSlots[i].Identity.Length];
                            slot.CopyTo(answer, 0);
                            mSlots[i].Identity.CopyTo(answer, slot.Length);
                            return answer;
                        }
                    }
                    throw new ModuleError(PT_WARN_VERIFICATION_FAILED);
                case 0xA4: // list: used slots separated by commas
                    List<string> used = new List<string>();
                    for (int i = 1; i <= SLOT_COUNT; i++)
                    {
                        if (mSlots[i] != null) used.Add(i.ToString());
                    }
                    return Text(string.Join(",", used.ToArray()));
                case 0xA6: // capture image: size, format, compression; answers the record size
                    mImage = BuildImage(Features(PlacedFinger()), c[1], c[2], c[3]);
                    return BigEndian(mImage.Length);
                case 0xA7: // image data: offset, length
                    if (mImage == null) throw new ModuleError(PT_ERR_NO_CAPTURED_SAMPLE);
                    int offset = Int(c, 1), length = Int(c, 5);
                    if (length > MAX_CHUNK) throw new ModuleError(PT_ERR_BUFFER_TOO_BIG);
                    if (offset < 0 || length < 0 || offset + length > mImage.Length) throw new ModuleError(PT_ERR_BAD_PARAMETER);
                    return Sub(mImage, offset, length);
                case 0xA8: // wipe every slot
                    Array.Clear(mSlots, 0, mSlots.Length);
                    return new byte[0];
                case 0xA9: // library information
                    return Text("TouchChip module stand-in 1.0, " + SLOT_COUNT + " slots");
                case 0xAA: // template of the placed finger: format
                    return Template(c[1], Features(PlacedFinger()));
                case 0xAB: // template of a slot: slot, format
                    return Template(c[2], UsedSlot(c[1]).Features);
                case 0xAC: // store a template: format, length, template; answers its slot
                    if (c.Length != 6 + Int(c, 2)) throw new ModuleError(PT_ERR_BAD_CMD_LENGTH);
                    byte[] template = Sub(c, 6, c.Length - 6);
                    if (template.Length != 33 || template[0] != c[1]) throw new ModuleError(PT_ERR_BAD_TEMPLATE);
                    return Text(Store(new byte[0], Sub(template, 1, 32)).ToString());
                default:
                    throw new ModuleError(PT_ERR_UNKNOWN_CMD);
            }
        }

        private byte[] PlacedFinger()
        {
            if (mFinger == null) throw new ModuleError(PT_ERR_TIMEOUT_ELAPSED);
            return mFinger;
        }

        private Slot UsedSlot(int slot)
        {
            if (slot < 1 || slot > SLOT_COUNT || mSlots[slot] == null) throw new ModuleError(PT_ERR_SLOT_NOT_FOUND);
            return mSlots[slot];
        }

        private int Store(byte[] identity, byte[] features)
        {
            for (int i = 1; i <= SLOT_COUNT; i++)
            {
                if (mSlots[i] == null)
                {
                    mSlots[i] = new Slot { Identity = identity, Features = features };
                    return i;
                }
            }
            throw new ModuleError(PT_ERR_NO_MEM_FOR_DATA);
        }

        /// <summary>A finger's features: the SHA-256 digest of what was placed.</summary>
        private static byte[] Features(byte[] finger)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(finger);
            }
        }

        /// <summary>A template is the format byte followed by the 32 feature bytes.</summary>
        private static byte[] Template(int format, byte[] features)
        {
            if (format > 4) throw new ModuleError(PT_ERR_BAD_PARAMETER);
            byte[] template = new byte[33];
            template[0] = (byte)format;
            features.CopyTo(template, 1);
            return template;
        }

        private static bool Same(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i]) return false;
            }
            return true;
        }

        private static byte[] Text(string s)
        {
            return Encoding.UTF8.GetBytes(s);
        }

        private static byte[] Sub(byte[] data, int offset, int length)
        {
            byte[] part = new byte[length];
            Array.Copy(data, offset, part, 0, length);
            return part;
        }

        private static int Int(byte[] data, int offset)
        {
            return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
        }

        private static byte[] BigEndian(int value)
        {
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }
    }
}
