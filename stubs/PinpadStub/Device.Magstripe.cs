// Part of the pinpad stand-in (a device stand-in, not the real pinpad): command group 0x34 magnetic card.
// The person swipes a card with SwipeCard(track1, track2); the reader takes it only between MsStart
// and MsStop. Card data goes out encrypted under DataKey (see Device.SmartCard.cs).
using System;
using System.IO;
using System.Text;
using static Sybedor.Api.Pinpad.Pinpad;

namespace PinpadStub
{
    public partial class PinpadDevice
    {
        private bool mMsReading;
        private string[] mMsTracks;

        /// <summary>The person swipes a card with these track 1 and track 2 texts, sentinels included.</summary>
        public void SwipeCard(string track1, string track2)
        {
            if (!mMsReading)
            {
                return;
            }
            mMsTracks = new[] { track1, track2 };
            SendEvent(EVENT_MAGNETIC_CARD, new byte[0]);
        }

        private byte[] HandleMagstripe(byte[] data)
        {
            switch (data[0])
            {
                case 0x01: // start reading; a card swiped before is forgotten
                    mMsReading = true;
                    mMsTracks = null;
                    return new byte[0];
                case 0x02: // pull: report the swiped card again
                    MsCard();
                    SendEvent(EVENT_MAGNETIC_CARD, new byte[0]);
                    return new byte[0];
                case 0x04: // stop reading
                    mMsReading = false;
                    return new byte[0];
                case 0x0A: // tracks by mask, session id first: mask, key, session id (4 bytes)
                    MemoryStream s = new MemoryStream();
                    s.Write(data, 3, 4);
                    WriteTracks(s, data[1]);
                    return EncryptWithDataKey(s.ToArray());
                case 0x0E: // all tracks under the MKSK or the fixed key: smart, key
                    MemoryStream all = new MemoryStream();
                    WriteTracks(all, 0x03);
                    return EncryptWithDataKey(all.ToArray());
                case 0x0B: // masked tracks: digits kept at the start and end of the PAN, and after it
                    string masked = MaskTrack(MsCard()[0], '^', data[1], data[2], data[3]) + MaskTrack(MsCard()[1], '=', data[1], data[2], data[3]);
                    return Encoding.ASCII.GetBytes(masked);
                case 0x0D: // cardholder name: between the two '^' of track 1
                    string[] fields = MsCard()[0].Split('^');
                    if (fields.Length < 3)
                    {
                        throw new DeviceError(ERROR_NO_DATA);
                    }
                    return Encoding.UTF8.GetBytes(fields[1].Trim());
                default:
                    throw new DeviceError(ERROR_INVALID_COMMAND);
            }
        }

        private string[] MsCard()
        {
            return Held(mMsTracks);
        }

        /// <summary>What the person's card or barcode left; no data when there is none.</summary>
        private static T Held<T>(T value) where T : class
        {
            if (value == null)
            {
                throw new DeviceError(ERROR_NO_DATA);
            }
            return value;
        }

        /// <summary>Writes tracks 1 and 2 as the mask bits 01 and 02 pick them, each after its number when bit 80 is set.</summary>
        private void WriteTracks(MemoryStream s, int mask)
        {
            string[] tracks = MsCard();
            for (int i = 0; i < tracks.Length; i++)
            {
                if ((mask & (1 << i)) != 0)
                {
                    if ((mask & 0x80) != 0)
                    {
                        s.WriteByte((byte)(i + 1));
                    }
                    byte[] text = Encoding.ASCII.GetBytes(tracks[i]);
                    s.Write(text, 0, text.Length);
                }
            }
        }

        /// <summary>
        /// Masks with '*' the PAN digits of a track but the first and last ones asked for, and the
        /// digits after the PAN's separator but the first ones asked for.
        /// </summary>
        private static string MaskTrack(string track, char separator, int start, int end, int after)
        {
            int first = track.StartsWith("%B") ? 2 : 1;
            int panEnd = track.IndexOf(separator);
            if (panEnd < 0)
            {
                panEnd = track.Length;
            }
            int dataStart = Math.Max(track.LastIndexOf(separator), panEnd) + 1;
            char[] c = track.ToCharArray();
            for (int i = first; i < c.Length; i++)
            {
                bool kept = i < first + start || (i >= panEnd - end && i < dataStart + after);
                if (!kept && char.IsDigit(c[i]))
                {
                    c[i] = '*';
                }
            }
            return new string(c);
        }
    }
}
