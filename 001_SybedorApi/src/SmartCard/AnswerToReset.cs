using System;
using System.Text;

namespace Sybedor.Api.SmartCard
{
    /// <summary>
    /// The Answer to Reset class. When a smart card is inserted
    /// in a card reader which is connected to the computer, the
    /// card sends a series of bytes known as “Answer to Reset”
    /// (“ATR”). The ATR informs the system (the card reader) of the
    /// capabilities of the card.
    /// </summary>
    public sealed class AnswerToReset
    {
        /// <summary>
        /// Asynchronous half duplex character transmission protocol.
        /// </summary>
        public const int PROTOCOL_T0 = 0;

        /// <summary>
        /// Asynchronous half duplex block transmission protocol.
        /// </summary>
        public const int PROTOCOL_T1 = 1;

        private byte[] mATR;
        
        /// <summary>
        /// Initializes a new instance of the AnswerToReset class.
        /// </summary>
        /// <param name="atr">
        /// The byte array representation of the ATR message.
        /// </param>
        public AnswerToReset(byte[] atr)
        {
            if (atr == null)
            {
                throw new ArgumentNullException("The atr is null");
            }
            if (atr.Length < 1)
            {
                throw new ArgumentException("The atr.Length is less than 1");
            }
            mATR = (byte[])atr.Clone();
        }
        
        /// <summary>
        /// Gets the Reset Protocol.
        /// </summary>
        /// <returns>
        /// Returns <see cref="PROTOCOL_T0"/> for Asynchronous half
        /// duplex character transmission protocol or returns 
        /// <see cref="PROTOCOL_T1"/> for Asynchronous half duplex
        /// block transmission protocol.
        /// </returns>
        public int GetProtocol()
        {
            return mATR[0] & 0xff;
        }
        
        /// <summary>
        /// Gets the data characters of the ATR message.
        /// </summary>
        /// <returns>
        /// Returns the data characters of the ATR message
        /// as a byte array.
        /// </returns>
        public byte[] GetData()
        {
            byte[] data = new byte[mATR.Length - 1];
            Array.Copy(mATR, 1, data, 0, data.Length);
            return data;
        }
        
        /// <summary>
        /// Gets the byte array representation of the ATR message.
        /// </summary>
        /// <returns>
        /// Returns the byte array representation of the ATR message.
        /// </returns>
        public byte[] GetBytes()
        {
            return (byte[])mATR.Clone();
        }
        
        /// <summary>
        /// Returns the string representation of the answer to reset
        /// message (ATR).
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat(null, "Protocol={0:X2}", GetProtocol());
            if (mATR.Length > 1)
            {
                sb.Append(",ATR=");
                for (int i = 1; i < mATR.Length; i++)
                {
                    sb.AppendFormat(null, "{0:X2}", mATR[i] & 0xff);
                }
            }
            return sb.ToString();
        }
    }
} // namespace Sybedor.Api.SmartCard
