/*
 * Exception for a failed pin pad command. It carries the device's positive status number and a
 * matching English message. The constructor builds the IOException message from the code through
 * getErrorDesc, then stores the raw code for ErrorCode. Because it derives from
 * System.IO.IOException, any handler that catches IOException also catches it.
 */
namespace Sybedor.Api.Pinpad
{
    public class PinpadException : System.IO.IOException
    {
        /// <summary>
        /// Holds the exact value given to the constructor, including values that have no text of
        /// their own.
        /// </summary>
        private int mErrorCode = 0;

        /// <summary>
        /// getErrorDesc has to be static because instance members cannot be used in the base call.
        /// For example, new PinpadException(9) has Message "Timeout occurs" and ErrorCode 9.
        /// </summary>
        public PinpadException(int errorCode) : base(getErrorDesc(errorCode))
        {
            mErrorCode = errorCode;
        }

        public int ErrorCode
        {
            get
            {
                return mErrorCode;
            }
        }

        /// <summary>
        /// Uses the device's own numbering, from 0 to 50, which is positive and separate from the
        /// negative ErrorCodes constants. Passing an ErrorCodes value such as -16509 gives
        /// "Unspecified error code -16509". Codes 13, 17 and 28 to 30 return a placeholder text but
        /// still produce a normal exception.
        /// </summary>
        private static string getErrorDesc(int errorCode)
        {
            switch (errorCode)
            {
                // Code 0 still builds an exception, with the text "No error"; nothing here rejects
                // it.
                case 0:
                    return "No error";
                case 1:
                    return "General error";
                case 2:
                    return "Not valid command or sub command code";
                case 3:
                    return "Invalid parameter";
                case 4:
                    return "The address is outside limits";
                case 5:
                    return "The value is outside limits";
                case 6:
                    return "The length is outside limits";
                case 7:
                    return "The action is not permit in current state";
                case 8:
                    return "There is no data to be returned";
                case 9:
                    return "Timeout occurs";
                case 10:
                    return "Invalid key number";
                case 11:
                    return "Invalid key attributes(usage)";
                case 12:
                    return "Calling of non-existing device";
                case 13:
                    return "(Not used in this FW version)";
                case 14:
                    return "Pin entering limit exceed";
                case 15:
                    return "General in flash commands";
                case 16:
                    return "General hardware error";
                case 17:
                    return "(Not used in this FW version)";
                case 18:
                    return "The button \"CANCEL\" is pressed";
                case 19:
                    return "Invalid signature";
                case 20:
                    return "Invalid data in header";
                case 21:
                    return "Incorrect password";
                case 22:
                    return "Invalid key format";
                case 23:
                    return "General error in smart card reader";
                case 24:
                    return "Error code returned from HAL functions";
                case 25:
                    return "Invalid key (may be no present)";
                case 26:
                    return "The PIN length is <4 or >12";
                case 27:
                    return "Issuer or ICC key invalid remainder length";
                case 28:
                    return "(Not used in this FW version)";
                case 29:
                    return "(Not used in this FW version)";
                case 30:
                    return "(Not used in this FW version)";
                case 31:
                    return "The action is not permitted";
                case 32:
                    return "TMK is not loaded. The action cannot be executed";
                case 33:
                    return "Wrong key format";
                case 34:
                    return "Duplicated key";
                case 35:
                    return "General keyboard error";
                case 36:
                    return "The keyboard is no calibrated";
                case 37:
                    return "Keyboard bug detected";
                case 38:
                    return "The device is busy, tray again";
                case 39:
                    return "Device is tampered";
                case 40:
                    return "Error in encrypted head";
                case 41:
                    return "The button 'OK' is pressed";
                case 42:
                    return "Invalid PAN";
                case 43:
                    return "Out of memory";
                case 44:
                    return "EMV error";
                case 45:
                    return "Cryptographic error";
                case 46:
                    return "Communication error";
                case 47:
                    return "Invalid firmware version";
                case 48:
                    return "Printer is out of paper";
                case 49:
                    return "Printer is overheated";
                case 50:
                    return "Device is not connected";

                default:
                    return "Unspecified error code " + errorCode;
            }
        }
    }
}
