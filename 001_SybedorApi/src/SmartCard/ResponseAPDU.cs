/*
 * Wraps a smart-card response made of data followed by the two status bytes SW1 and SW2. The bytes
 * are copied on entry and again by GetBytes, so callers cannot change the stored reply. For 6F 00
 * 90 00, GetData returns 6F 00 and GetSW returns 0x9000.
 */
using System;
using System.Text;
namespace Sybedor.Api.SmartCard {
    public sealed class ResponseAPDU {
        private byte[] mAPDU;

        public ResponseAPDU(byte[] apdu) {
            if (apdu == null) {
                throw new System.ArgumentNullException("The apdu is null");
            }
            // At least the two status bytes must be present, so the data part may be empty but its
            // length is never negative.
            if (apdu.Length < 2) {
                throw new System.ArgumentException("The apdu.Length is less than 2");
            }
            this.mAPDU = (byte[]) apdu.Clone();
        }

        public byte[] GetData() {
            byte[] data = new byte[mAPDU.Length - 2];
            Array.Copy(mAPDU, 0, data, 0, data.Length);
            return data;
        }

        public int GetSW1() {
            return mAPDU[mAPDU.Length - 2] & 0xFF;
        }

        public int GetSW2() {
            return mAPDU[mAPDU.Length - 1] & 0xFF;
        }

        public int GetSW() {
            return (GetSW1() << 8) + GetSW2();
        }

        public byte[] GetBytes() {
            return (byte[])mAPDU.Clone();
        }

        /// <summary>
        /// Prints the status as four hex digits, then the data bytes in hex only if there are any,
        /// for example "SW=9000,ADPU=6F00".
        /// </summary>
        public override String ToString() {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("SW={0:X4}", GetSW());
            if (mAPDU.Length > 2) {
                sb.Append(",ADPU=");
                for (int i = 0; i < mAPDU.Length - 2; i++) {
                    sb.AppendFormat("{0:X2}", (mAPDU[i] & 0xFF));
                }
            }
            return sb.ToString();
        }
    }
}
