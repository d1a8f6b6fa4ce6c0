using System.IO;

namespace Sybedor.Api.Linea
{
    /// <summary>
    /// Exception for error codes returned by Linea commands.
    /// </summary>
    public class LineaProException : IOException
    {
        /// <summary>
        /// Initializes a new instance of the LineaProException class.
        /// </summary>
        /// <param name="errorCode">The error code returned by the Linea device.</param>
        public LineaProException (int errorCode) : base (GetDescription (errorCode))
        {
            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// Gets the error code returned by the Linea device.
        /// </summary>
        public int ErrorCode { get; private set; }

        private static string GetDescription (int errorCode)
        {
            switch (errorCode)
            {
            case 0:
                return "No error";
            case 1:
                return "General error";
            case 2:
                return "Invalid length";
            case 3:
                return "Invalid value";
            case 4:
                return "Invalid command";
            case 5:
                return "Timeout";
            case 6:
                return "No permission";
            case 7:
                return "Invalid key";
            case 8:
                return "Invalid authentication";
            case 9:
                return "Busy";
            case 10:
                return "No data";
            case 11:
                return "First data";
            case 12:
                return "Last data";
            case 13:
                return "COM error";
            case 14:
                return "Flash error";
            case 15:
                return "Crypt error";
            case 16:
                return "Out of memory";
            case 17:
                return "Configuration error";
            case 18:
                return "EMV error";
            case 19:
                return "Tampered";
            case 1001:
                return "Invalid command";
            case 1002:
                return "No permission";
            case 1003:
                return "Card error";
            case 1004:
                return "Syntax error";
            case 1005:
                return "No response";
            case 1006:
                return "No data";
            case 1016:
                return "Bad array";
            case 1020:
                return "Invalid length";
            case 1021:
                return "Tampered";
            case 1022:
                return "Invalid signature";
            case 1023:
                return "Hardware error";
            default:
                return "Unspecified error code " + errorCode;
            }
        }

        /// <summary>
        /// Returns the string representation of the error code.
        /// </summary>
        /// <returns>
        /// Returns the string representation of the error code.
        /// </returns>
        public override string ToString ()
        {
            return GetDescription(this.ErrorCode);
        }
    }
} // namespace Sybedor.Api.Linea
