// The pinpad stand-in: a plain replacement for the pinpad device, not the real one. It speaks the
// framed serial protocol that Sybedor.Api.Pinpad.Pinpad speaks: host packets 3E cmd 00 lenHi lenLo
// data LRC, and device packets of the same frame whose byte 1 is 0 for a reply or an event code,
// and byte 2 the status. The person's side of the device (keys, cards, barcodes) is its public
// methods; what it shows or prints is recorded under OutputDirectory.
using System;
using System.IO;
using System.Text;
using System.Threading;
using Sybedor.Api.IO;
using static Sybedor.Api.Pinpad.Pinpad;

namespace PinpadStub
{
    public partial class PinpadDevice
    {
        public const int MAX_PACKET_SIZE = 2056;

        public const int EVENT_BARCODE = 0x05;
        public const int EVENT_MAGNETIC_CARD = 0x06;
        public const int EVENT_SMART_CARD_IN = 0x07;
        public const int EVENT_SMART_CARD_OUT = 0x08;
        public const int EVENT_RF = 0x0A;
        public const int EVENT_EMV2 = 0x0B;

        private readonly Stream mInput;
        private readonly Stream mOutput;
        private int mEventMask;

        /// <summary>Thrown by a command handler to answer with a non-zero status.</summary>
        public class DeviceError : Exception
        {
            public readonly int Status;
            public DeviceError(int status) : base("status " + status) { Status = status; }
        }

        public PinpadDevice(Stream input, Stream output)
        {
            mInput = input;
            mOutput = output;
            OutputDirectory = Environment.GetEnvironmentVariable("PINPAD_STUB_OUT") ?? Path.Combine(Path.GetTempPath(), "pinpad-stub");
        }

        /// <summary>Where the drawn and printed text (display.log) and the screen and printed images go.</summary>
        public string OutputDirectory { get; set; }

        /// <summary>
        /// Starts a device on a thread and hands back the streams a caller gives to new Pinpad(input, output).
        /// </summary>
        public static PinpadDevice Start(out IInputStream input, out IOutputStream output)
        {
            BytePipe toDevice = new BytePipe();
            BytePipe toHost = new BytePipe();
            PinpadDevice device = new PinpadDevice(toDevice, toHost);
            Thread thread = new Thread(device.Run);
            thread.IsBackground = true;
            thread.Start();
            input = toHost;
            output = toDevice;
            return device;
        }

        /// <summary>Reads host packets until the input ends, answering each one.</summary>
        public void Run()
        {
            byte[] header = new byte[5];
            while (ReadFully(header, 0, 1))
            {
                if (header[0] != 0x3E || !ReadFully(header, 1, 4))
                {
                    continue;
                }
                int length = (header[3] << 8) | header[4];
                byte[] rest = new byte[length + 1];
                if (!ReadFully(rest, 0, rest.Length))
                {
                    break;
                }
                int lrc = 0;
                foreach (byte b in header) lrc ^= b;
                for (int i = 0; i < length; i++) lrc ^= rest[i];
                if (lrc != rest[length])
                {
                    continue;
                }
                byte[] data = new byte[length];
                Array.Copy(rest, data, length);
                Answer(header[1], data);
            }
            Closed = true;
        }

        /// <summary>True once the host side of the link has ended.</summary>
        public bool Closed { get; private set; }

        private bool ReadFully(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int n = mInput.Read(buffer, offset, count);
                if (n <= 0)
                {
                    return false;
                }
                offset += n;
                count -= n;
            }
            return true;
        }

        private void Answer(int command, byte[] data)
        {
            byte[] reply;
            int status = ERROR_NONE;
            try
            {
                reply = Handle(command, data);
            }
            catch (DeviceError e)
            {
                status = e.Status;
                reply = new byte[0];
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException)
            {
                status = ERROR_INVALID_LENGTH;
                reply = new byte[0];
            }
            if (reply != null)
            {
                Send(0, status, reply);
            }
        }

        // Each command group is handled in its own file; a handler returns the reply data, null to
        // send no reply, or throws DeviceError for a non-zero status.
        private byte[] Handle(int command, byte[] data)
        {
            if (mTurnedOff)
            {
                return null;
            }
            switch (command)
            {
                case 0x31: return HandleCrypto(data);
                case 0x32: return HandleCa(data);
                case 0x33: return HandleSmartCard(data);
                case 0x34: return HandleMagstripe(data);
                case 0x35: return HandleDisplay(data);
                case 0x36: return HandleSystem(data);
                case 0x37: return HandleEmv(data);
                case 0x38: return HandleBarcode(data);
                case 0x39: return HandleRf(data);
                case 0x3E: return HandleEmv2(data);
                case 0x42: return HandlePrinter(data);
                default: throw new DeviceError(ERROR_INVALID_COMMAND);
            }
        }

        /// <summary>Sends a device packet: 3E, the event code (0 for a reply), the status, the length, the data and the LRC.</summary>
        private void Send(int evn, int status, byte[] data)
        {
            byte[] packet = new byte[6 + data.Length];
            packet[0] = 0x3E;
            packet[1] = (byte)evn;
            packet[2] = (byte)status;
            packet[3] = (byte)(data.Length >> 8);
            packet[4] = (byte)data.Length;
            Array.Copy(data, 0, packet, 5, data.Length);
            int lrc = 0;
            for (int i = 0; i < packet.Length - 1; i++) lrc ^= packet[i];
            packet[packet.Length - 1] = (byte)lrc;
            lock (mOutput)
            {
                mOutput.Write(packet, 0, packet.Length);
                mOutput.Flush();
            }
        }

        /// <summary>
        /// Sends an event if the host enabled it with SysEnableEvents (barcode, magnetic card, smart
        /// card in and out have mask bits; RF and EMV2 events always go).
        /// </summary>
        private void SendEvent(int evn, byte[] data)
        {
            int bit;
            switch (evn)
            {
                case EVENT_BARCODE: bit = 0x20; break;
                case EVENT_MAGNETIC_CARD: bit = 0x40; break;
                case EVENT_SMART_CARD_IN: bit = 0x80; break;
                case EVENT_SMART_CARD_OUT: bit = 0x100; break;
                default: bit = 0; break;
            }
            if (bit == 0 || (mEventMask & bit) != 0)
            {
                Send(evn, ERROR_NONE, data);
            }
        }

        /// <summary>Appends a line to display.log in OutputDirectory.</summary>
        private void Record(string line)
        {
            Directory.CreateDirectory(OutputDirectory);
            lock (this)
            {
                File.AppendAllText(Path.Combine(OutputDirectory, "display.log"), line + "\n");
            }
        }

        /// <summary>Writes a black-and-white image as a plain PBM file in OutputDirectory.</summary>
        private void RecordImage(string name, int width, int height, Func<int, int, bool> black)
        {
            Directory.CreateDirectory(OutputDirectory);
            StringBuilder sb = new StringBuilder();
            sb.Append("P1\n").Append(width).Append(' ').Append(height).Append('\n');
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    sb.Append(black(x, y) ? '1' : '0').Append(x + 1 < width ? ' ' : '\n');
                }
            }
            File.WriteAllText(Path.Combine(OutputDirectory, name + ".pbm"), sb.ToString());
        }
    }
}
