using System;
using System.IO;
using Sybedor.Api.Common;

namespace Sybedor.Api.RFID {
    /// <summary>
    /// An exception indicates an error reported by the RFID reader or the card.
    /// </summary>
    public class RFIDException : IOException {
        private int mErrorCode;

        /// <summary>
        /// Constructs an instance of RFIDException for the specified error code (see ErrorCodes).
        /// </summary>
        /// <param name="errorCode">The error code</param>
        public RFIDException(int errorCode) : base(ErrorCodes.GetErrorCodeAsString(errorCode)) {
            mErrorCode = errorCode;
        }

        public int ErrorCode {
            get { return mErrorCode; }
        }
    }
}
