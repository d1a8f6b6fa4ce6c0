/*
 * Decodes a fixed-layout binary block into a read-only record of serial numbers, component names
 * and versions, then infers the device model and display size from the firmware name. Parse is the
 * only way to build an instance. It walks the buffer with a running offset, uses three helpers to
 * turn slices into hex, NUL-terminated text or dotted version strings, and fills the
 * private-setter properties. ToString prints a short summary of a few of those fields.
 */
using System;
using System.Text;
using Sybedor.Api.Pinpad;
using Sybedor.Api.Util;
using Sybedor.Api;

namespace Sybedor.Api.Pinpad {
    public class DeviceInfo {
        /// <summary>
        /// This type is used when device driver is not initialized.
        /// </summary>
        public const int DEVICE_UNKNOWN = 0;

        /// <summary>
        /// MPED400 device
        /// </summary>
        public const int DEVICE_MPED400 = 1;

        /// <summary>
        /// BlueTooth device
        /// </summary>
        public const int DEVICE_BP50 = 2;

        /// <summary>
        /// PPAD1 device
        /// </summary>
        public const int DEVICE_PPAD1 = 3;

        /// <summary>
        /// MPED400C device
        /// </summary>
        public const int DEVICE_MPED400C = 4;

        /// <summary>
        /// MPED400R device
        /// </summary>
        public const int DEVICE_MPED400R = 5;

        /// <summary>
        /// Pinplus device
        /// </summary>
        public const int DEVICE_PINPLUS = 6;
        /// <summary>
        /// These undocumented type codes continue the numbering. Parse assigns them from firmware
        /// names such as "FW BLUPAD500" and "FW BLUPAD5000C".
        /// </summary>
        public const int DEVICE_BP500 = 7;
        public const int DEVICE_BP5000 = 8;
        public const int DEVICE_MPED400D = 9;
        public const int DEVICE_BP5000C = 10;
        public const int DEVICE_BP500G = 11;

        /// <summary>
        /// Private, so instances come only from Parse, and the private setters keep every field as
        /// Parse left it.
        /// </summary>
        private DeviceInfo(){ }

        /// <summary>
        /// Writes two uppercase hex digits per byte, high nibble first; for example, 0x3A becomes
        /// "3A". The 16-byte CPU serial therefore yields 32 characters.
        /// </summary>
        private static string ByteArrayToHexString(byte[] data, int offset, int length) {
            char[] lookup = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };
            char[] buffer = new char[length * 2];
            int nPos = 0;
            for (int i = 0; i < length; i++) {
                buffer[nPos++] = lookup[(data[offset + i] >> 4) & 0xf];
                buffer[nPos++] = lookup[data[offset + i] & 0xf];
            }
            return new string(buffer, 0, nPos);
        }

        private static string ByteArrayToString(byte[] data, int offset, int length) {
            StringBuilder sb = new StringBuilder(length);
            for (int i = 0; i < length; i++) {
                char c = (char)(data[offset + i] & 0xFF);
                // Each byte maps to the char with the same code (0–255), and reading stops at the
                // first zero byte. A 16-byte field holding "FW PPAD1" followed by NUL padding
                // therefore yields exactly "FW PPAD1", which the exact firmware-name checks in
                // Parse rely on.
                if(c == '\x0')
                    break;
                sb.Append(c);
            }
            return sb.ToString();
        }

        private static string ByteArrayToStringVersion(byte[] data, int offset) {
            string version = "";
            version += (data[offset + 3] & 0xFF) + ".";
            version += (data[offset + 2] & 0xFF) + ".";
            version += (data[offset + 1] & 0xFF) + ".";
            version += (data[offset + 0] & 0xFF);
            return version;
        }

        /// <summary>
        /// Needs at least 136 bytes, since the last field read ends at offset 135; a shorter array
        /// makes the indexing throw IndexOutOfRangeException. The four 16-byte fields fill offsets
        /// 0–63, versions sit at 64, 72, 80, 84 and 88, the serial at 92, and the last four
        /// versions at 120 to 132.
        /// </summary>
        internal static DeviceInfo Parse(byte[] data) {
            DeviceInfo devInfo = new DeviceInfo();
            int idx = 0;

            devInfo.CPUSerialNumber = ByteArrayToHexString(data, idx, 16); idx += 16;
            devInfo.LoaderName = ByteArrayToString(data, idx, 16); idx += 16;
            devInfo.FirmwareName = ByteArrayToString(data, idx, 16); idx += 16;
            devInfo.ApplicationName = ByteArrayToString(data, idx, 16); idx += 16;
            devInfo.HardwareVersion = ByteArrayToStringVersion(data, idx); idx += 4;
            // Four bytes are skipped unread here and again after the CPU loader version. Six more
            // 4-byte fields are skipped after the serial number.
            idx += 4;
            devInfo.CPULoaderVersion = ByteArrayToStringVersion(data, idx); idx += 4;
            idx += 4;
            devInfo.LoaderVersion = ByteArrayToStringVersion(data, idx); idx += 4;
            devInfo.FirmwareVersion = ByteArrayToStringVersion(data, idx); idx += 4;
            devInfo.ApplicationVersion = ByteArrayToStringVersion(data, idx); idx += 4;
            long serialNumber = 0;
            // Little-endian 32-bit value, with the byte at idx+3 most significant. The uint cast
            // stops the 24-bit shift of a byte of 0x80 or more from going negative. Summing into a
            // long gives a range of 0 to 4294967295; for example, bytes 01 00 00 00 give "1".
            serialNumber += (uint)(data[idx + 3] & 0xFF) << 24;
            serialNumber += (uint)(data[idx + 2] & 0xFF) << 16;
            serialNumber += (uint)(data[idx + 1] & 0xFF) << 8;
            serialNumber += (uint)(data[idx + 0] & 0xFF);
            devInfo.DeviceSerialNumber = "" + serialNumber;
            idx += 4;
            idx += 4;
            idx += 4;
            idx += 4;
            idx += 4;
            idx += 4;
            devInfo.PromptVersion = ByteArrayToStringVersion(data, idx); idx += 4;
            devInfo.PKFAVersion = ByteArrayToStringVersion(data, idx); idx += 4;
            devInfo.PKAAVersion = ByteArrayToStringVersion(data, idx); idx += 4;
            devInfo.PKKAVersion = ByteArrayToStringVersion(data, idx); idx += 4;
            // This layout has no field for it, so Parse always leaves it empty.
            devInfo.EMVL1Version = String.Empty;

            // Defaults kept when no firmware name matches: an unknown type and a 128×128 display.
            devInfo.DeviceType = DEVICE_UNKNOWN;
            devInfo.DisplayWidth = 128;
            devInfo.DisplayHeight = 128;
            // Each check is an exact, case-sensitive match, so at most one branch applies. Only
            // some models override the width or height; for example, "FW BLUPAD" gives 128×32.
            if (devInfo.FirmwareName.Equals("FW MPED400")) {
                devInfo.DeviceType = DEVICE_MPED400;
            }
            if (devInfo.FirmwareName.Equals("FW MPED400R")) {
                devInfo.DeviceType = DEVICE_MPED400R;
            }
            if (devInfo.FirmwareName.Equals("FW PPAD1")) {
                devInfo.DeviceType = DEVICE_PPAD1;
            }
            if (devInfo.FirmwareName.Equals("FW BLUPAD")) {
                devInfo.DeviceType = DEVICE_BP50;
                devInfo.DisplayHeight = 32;
            }
            if (devInfo.FirmwareName.Equals("FW BLUPAD500")) {
                devInfo.DeviceType = DEVICE_BP500;
                devInfo.DisplayHeight = 32;
            }
            if (devInfo.FirmwareName.Equals("FW BLUPAD5000")) {
                devInfo.DeviceType = DEVICE_BP5000;
            }
            if (devInfo.FirmwareName.Equals("FW SUMUP AIR")) {
                devInfo.DeviceType = DEVICE_PINPLUS;
                devInfo.DisplayHeight = 48;
            }
            if (devInfo.FirmwareName.Equals("FW SUMUP AIR A")) {
                devInfo.DeviceType = DEVICE_PINPLUS;
                devInfo.DisplayHeight = 48;
            }
            if (devInfo.FirmwareName.Equals("FW MPED400D")) {
                devInfo.DeviceType = DEVICE_MPED400D;
            }
            if (devInfo.FirmwareName.Equals("FW MPED400C")) {
                devInfo.DeviceType = DEVICE_MPED400C;
                devInfo.DisplayWidth = 220;
                devInfo.DisplayHeight = 144;
            }
            if (devInfo.FirmwareName.Equals("FW BLUPAD5000C")) {
                devInfo.DeviceType = DEVICE_BP5000C;
                devInfo.DisplayWidth = 220;
                devInfo.DisplayHeight = 176;
            }
            if (devInfo.FirmwareName.Equals("FW BLUPAD500G")) {
                devInfo.DeviceType = DEVICE_BP500G;
                devInfo.DisplayHeight = 32;
            }
            return devInfo;
        }

        public int DeviceType { get; private set; }
        public int DisplayWidth { get; private set; }
        public int DisplayHeight { get; private set; }
        public string ApplicationVersion { get; private set; }
        public string ApplicationName { get; private set; }
        public string CPUSerialNumber { get; private set; }
        public string DeviceSerialNumber { get; private set; }
        public string CPULoaderVersion { get; private set; }
        public string LoaderName { get; private set; }
        public string LoaderVersion { get; private set; }
        public string FirmwareName { get; private set; }
        public string FirmwareVersion { get; private set; }
        public string HardwareVersion { get; private set; }
        public string PromptVersion { get; private set; }
        public string EMVL1Version { get; private set; }
        public string PKFAVersion { get; private set; }
        public string PKAAVersion { get; private set; }
        public string PKKAVersion { get; private set; }

        /// <summary>
        /// Summary only: names, loader and most version fields are left out, and the label
        /// KeyVersion shows PKAAVersion.
        /// </summary>
        public override string ToString() {
            StringBuilder b = new StringBuilder();
            b.Append("DeviceInfo ");
            b.Append("[DeviceType=" + DeviceType);
            b.Append(",ApplicationVersion=" + ApplicationVersion);
            b.Append(",ApplicationVersionName=" + ApplicationName);
            b.Append(",CPUSerialNumber=" + CPUSerialNumber);
            b.Append(",DeviceSerialNumber=" + DeviceSerialNumber);
            b.Append(",KeyVersion=" + PKAAVersion);
            b.Append("]");
            return b.ToString();
        }

    }
}
