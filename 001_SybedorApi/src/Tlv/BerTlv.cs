using System;
using System.IO;

namespace Sybedor.Api.Tlv
{
    /// <summary>
    /// A BER-TLV element: a one- or two-byte tag, a BER length and the value.
    /// </summary>
    public class BerTlv
    {
        private int mTag;
        private byte[] mValue;

        public BerTlv(int tag, byte[] value)
        {
            mTag = tag;
            mValue = value;
        }

        /// <summary>
        /// Encodes the element: the tag as given (two bytes when it is above 0xFF), then the length
        /// in one byte below 0x80, else 0x81 or 0x82 followed by one or two length bytes.
        /// </summary>
        public byte[] ToByteArray()
        {
            MemoryStream s = new MemoryStream();
            if (mTag > 0xFF)
            {
                s.WriteByte((byte)(mTag >> 8));
            }
            s.WriteByte((byte)mTag);
            int length = mValue.Length;
            if (length >= 0x100)
            {
                s.WriteByte(0x82);
                s.WriteByte((byte)(length >> 8));
            }
            else if (length >= 0x80)
            {
                s.WriteByte(0x81);
            }
            s.WriteByte((byte)length);
            s.Write(mValue, 0, length);
            return s.ToArray();
        }

        /// <summary>
        /// Returns the value as a big-endian unsigned integer.
        /// </summary>
        public int GetValueInt()
        {
            int result = 0;
            for (int i = 0; i < mValue.Length; i++)
            {
                result = (result << 8) | (mValue[i] & 0xFF);
            }
            return result;
        }

        /// <summary>
        /// Finds the first element with the given tag in a list of BER-TLV elements, descending into
        /// constructed ones; returns null when it is absent or the data ends early.
        /// </summary>
        public static BerTlv Find(byte[] data, int tag)
        {
            return Find(data, 0, data.Length, tag);
        }

        private static BerTlv Find(byte[] data, int offset, int end, int tag)
        {
            while (offset < end)
            {
                int first = data[offset] & 0xFF;
                int t = first;
                offset++;
                if ((t & 0x1F) == 0x1F)
                {
                    do
                    {
                        if (offset >= end)
                        {
                            return null;
                        }
                        t = (t << 8) | (data[offset] & 0xFF);
                    } while ((data[offset++] & 0x80) != 0);
                }
                if (offset >= end)
                {
                    return null;
                }
                int length = data[offset++] & 0xFF;
                if (length > 0x80)
                {
                    int count = length & 0x7F;
                    length = 0;
                    for (int i = 0; i < count; i++)
                    {
                        if (offset >= end)
                        {
                            return null;
                        }
                        length = (length << 8) | (data[offset++] & 0xFF);
                    }
                }
                if (length > end - offset)
                {
                    return null;
                }
                if (t == tag)
                {
                    byte[] value = new byte[length];
                    Array.Copy(data, offset, value, 0, length);
                    return new BerTlv(t, value);
                }
                if ((first & 0x20) != 0)
                {
                    BerTlv inner = Find(data, offset, offset + length, tag);
                    if (inner != null)
                    {
                        return inner;
                    }
                }
                offset += length;
            }
            return null;
        }
    }
}
