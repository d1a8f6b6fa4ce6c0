/*
 * Turns a numeric PT error code, or a plain message, into an IOException subclass, so these
 * failures can be thrown and caught alongside other I/O errors. The integer constructor builds the
 * message from the code through the static GetDescription lookup and keeps the raw code in a field
 * that the ErrorCode property exposes. The parameterless and message constructors store zero
 * instead. Callers that need to branch on the failure read ErrorCode, while the exception message
 * carries the readable text.
 */
using System;
using System.IO;

namespace Sybedor.Api.Biometric {
    /// <summary>
    /// An exception indicates an error in the TouchChip's operation.
    /// </summary>
    public class TouchChipException : IOException {
        /// <summary>
        /// Raw code passed to the integer constructor. The other two constructors leave it at 0,
        /// and the integer constructor also accepts 0, so a zero ErrorCode alone does not show
        /// which constructor built the exception.
        /// </summary>
        private int mErrorCode;

        /// <summary>
        /// Constructs an TouchChipException with generic exception message.
        /// </summary>
        public TouchChipException() {
            // The explicit zero matches the field's default value, and the base IOException
            // supplies its own generic message.
            mErrorCode = 0;
        }

        /// <summary>
        /// Constructs an TouchChipException with the specified detail message.
        /// </summary>
        /// <param name="message">The specified detail message</param>
        public TouchChipException(String message) : base(message) {
            // Message-only form: the text goes to the base class unchanged and no code is
            // recorded, so ErrorCode reads 0.
            mErrorCode = 0;
        }

        /// <summary>
        /// Constructs an instance of TouchChipException for specified PT error code.
        /// </summary>
        /// <param name="errorCode">Specified PT error code</param>
        public TouchChipException(int errorCode) : base(GetDescription(errorCode)) {
            // GetDescription runs in the base-constructor call, before this body. That is why it
            // must be static: instance state cannot be used at that point. The message is
            // therefore fixed from the code alone, and this assignment only keeps the number for
            // later inspection.
            mErrorCode = errorCode;
        }

        /// <summary>
        /// Read-only after construction. With no setter, the code seen by a catch block is the one
        /// given to the constructor, or 0.
        /// </summary>
        public int ErrorCode {
            get { return mErrorCode; }
        }

        /// <summary>
        /// Returns the description for PT error code.
        /// </summary>
        /// <param name="errorCode"> PT error code. </param>
        /// <returns>The literal description of the specified PT error code.</returns>
        private static String GetDescription(int errorCode) {
            // Maps each known code to a fixed English sentence. Named cases cast __PT_ERROR
            // members to int so the switch can compare them with the plain int argument. C#
            // rejects duplicate case labels, so every member listed here and every literal below
            // must have a distinct value for the class to compile.
            switch (errorCode) {
                // Even the success status has a text. Constructing the exception with this code
                // yields a message that reads as success, because the code is not rejected
                // anywhere.
                case (int)__PT_ERROR.PT_OK:
                    return "Success return status";
                case (int)__PT_ERROR.PT_ERR_UNKNOWN_CMD:
                    return "Invalid command";
                case (int)__PT_ERROR.PT_ERR_BAD_CMD_LENGTH:
                    return "Invalid command length";
                case (int)__PT_ERROR.PT_ERR_IDENTIFY:
                    return "Identify error";
                case (int)__PT_ERROR.PT_ERR_BAD_CMD_PARAM:
                    return "Invalid command parameter";
                case (int)__PT_ERROR.PT_NO_DATA:
                    return "No data";
                // Memory shortage is split across several codes. Later cases separate allocation
                // during an operation, caller-side allocation, permanent storage and memory on the
                // TFM, so each gets its own message.
                case (int)__PT_ERROR.PT_ERR_OUT_OF_MEMORY:
                    return "Not enough internal memory for the requested operation";
                case (int)__PT_ERROR.PT_ERR_GENERIC:
                    return "General or unknown error status";
                case (int)__PT_ERROR.PT_ERR_NOT_INITIALIZED:
                    return "PerfectTrust API wasn't initialized";
                case (int)__PT_ERROR.PT_ERR_ALREADY_INITIALIZED:
                    return "PerfectTrust API has been already initialized";
                case (int)__PT_ERROR.PT_ERR_BAD_PARAMETER:
                    return "Invalid parameter error";
                case (int)__PT_ERROR.PT_ERR_BAD_HANDLE:
                    return "Invalid handle error";
                case (int)__PT_ERROR.PT_ERR_MEM_ALLOC:
                    return "Not enough memory to process given operation";
                case (int)__PT_ERROR.PT_ERR_CALLER_MEM_ALLOC:
                    return "Failure of external memory allocation function";
                case (int)__PT_ERROR.PT_ERR_BUFFER_TOO_BIG:
                    return "Passed data are too large";
                case (int)__PT_ERROR.PT_ERR_NO_MEM_FOR_DATA:
                    return "Not enough permanent memory to store data";
                // This status reports a result larger than the supplied buffer rather than a
                // device fault. It is still turned into an exception message like any other code.
                case (int)__PT_ERROR.PT_MORE_DATA:
                    return "There is more data to return than the supplied buffer can contain";
                case (int)__PT_ERROR.PT_ERR_FAILED:
                    return "Function failed";
                case (int)__PT_ERROR.PT_ERR_BAD_BIR:
                    return "Invalid form of PT_INPUT_BIR structure";
                case (int)__PT_ERROR.PT_ERR_WRONG_RESPONSE:
                    return "TFM has returned wrong or unexpected response";
                case (int)__PT_ERROR.PT_ERR_NO_DEV_MEMORY:
                    return "Not enough memory on TFM to process given operation";
                case (int)__PT_ERROR.PT_ERR_ALREADY_OPENED:
                    return "Connection is already opened";
                case (int)__PT_ERROR.PT_ERR_SENSOR_OPEN_FAILED:
                    return "Cannot connect to TFM";
                // Distinct from PT_ERR_TIMEOUT_ELAPSED further down. The two constants produce
                // different texts, so the message alone tells them apart.
                case (int)__PT_ERROR.PT_ERR_TIMEOUT_EXPIRED:
                    return "Timeout elapsed";
                case (int)__PT_ERROR.PT_ERR_BAD_TEMPLATE:
                    return "Bad biometric template";
                case (int)__PT_ERROR.PT_ERR_SLOT_NOT_FOUND:
                    return "Requested slot was not found";
                case (int)__PT_ERROR.PT_ERR_AS_EXPORT_FAILED:
                    return " Attempt to export anti spoofing info from TFM";
                case (int)__PT_ERROR.PT_ERR_AS_IMPORT_FAILED:
                    return "Attempt to import anti spoofing info to TFM";
                case (int)__PT_ERROR.PT_ERR_ACCESS_DENIED:
                    return "Access to operation is denied";
                case (int)__PT_ERROR.PT_ERR_NO_CAPTURED_SAMPLE:
                    return "No template was captured in current session";
                case (int)__PT_ERROR.PT_ERR_TIMEOUT_ELAPSED:
                    return "Timeout for biometric operation has expired";
                case (int)__PT_ERROR.PT_ERR_CONSOLIDATION_FAILED:
                    return "Failure of template consolidation";
                case (int)__PT_ERROR.PT_ERR_CANCELLED:
                    return "Biometric operation canceled";
                // PT_WARN members share this switch with the error codes. The exception does not
                // separate warnings from errors, so a failed verification is raised with the same
                // type as a hardware fault.
                case (int)__PT_ERROR.PT_WARN_VERIFICATION_FAILED:
                    return "Authentication failed";
                case (int)__PT_ERROR.PT_ERR_BAD_CMD:
                    return "Unknown command";
                case (int)__PT_ERROR.PT_ERR_CANT_POWER_OFF:
                    return "Power off attempt failed";
                case (int)__PT_ERROR.PT_ERR_NOT_IMPLEMENTED:
                    return "Function or service is not implemented";
                case (int)__PT_ERROR.PT_ERR_COMM_INTERNAL_ERROR:
                    return "General communication error";
                case (int)__PT_ERROR.PT_ERR_COMM_SESSION_ENDED:
                    return "Session was terminated";
                case (int)__PT_ERROR.PT_ERR_CHIP_INTERNAL_ERROR:
                    return "Touch chip error occurred";
                case (int)__PT_ERROR.PT_ERR_NVM_INTERNAL_ERROR:
                    return "I2C EEPROM error occurred";
                case (int)__PT_ERROR.PT_ERR_BAD_PURPOSE:
                    return "Purpose parameter or BIR's purpose is invalid for given operation";
                case (int)__PT_ERROR.PT_WARN_BAD_FINGER_SWIPE:
                    return "Finger swipe is too bad for image reconstruction";
                case (int)__PT_ERROR.PT_ERR_NOT_SUPPORTED:
                    return "Requested functionality or value of parameter is not supported";
                case (int)__PT_ERROR.PT_ERR_CALIBRATION_FAILED:
                    return "Calibration failed";
                case (int)__PT_ERROR.PT_ERR_NO_AS_INFO:
                    return "Anti spoofing data were not captured";
                case (int)__PT_ERROR.PT_ERR_LATCH_UP:
                    return "Sensor latch-up event detected";
                case (int)__PT_ERROR.PT_ERR_DIAGNOSTICS_FAILED:
                    return "Diagnostics failed";
                case (int)__PT_ERROR.PT_ERR_UP_SAME_VERSION:
                    return "Attempt to upgrade to same firmware version";
                case (int)__PT_ERROR.PT_ERR_NO_SENSOR:
                    return "No sensor";
                case (int)__PT_ERROR.PT_ERR_BAD_MEASURE:
                    return "The measured values are out of allowable limits";
                case (int)__PT_ERROR.PT_ERR_TOO_MANY_BAD_LINES:
                    return "Too many bad lines";
                case (int)__PT_ERROR.PT_ERR_HW_UNREPAIRABLE:
                    return "Sensor is not repairable";
                case (int)__PT_ERROR.PT_ERR_GO_CALIBRATION_FAILED:
                    return "Gain offset calibration error";
                case (int)__PT_ERROR.PT_ERR_FAST_POWER_OFF:
                    return "Asynchronous power shut down";
                case (int)__PT_ERROR.PT_ERR_UP_OLDER_VERSION:
                    return "Attempt to upgrade to older firmware version";
                case (int)__PT_ERROR.PT_ERR_COMM_SUSPENDED:
                    return "Connection interrupted because of suspend request";
                case (int)__PT_ERROR.PT_ERR_USB_DEVICE_NOT_FOUND:
                    return "Device not found";
                case (int)__PT_ERROR.PT_ERR_USB_CONNECTION:
                    return "Device doesn't work as expected";
                case (int)__PT_ERROR.PT_ERR_USB_UNSUP_SPEED:
                    return "Host hardware doesn't support requested communication speed";
                case (int)__PT_ERROR.PT_ERR_NO_SENSOR_CALIBRATION:
                    return "Sensor is not calibrated";
                case (int)__PT_ERROR.PT_ERR_SAFE_MODE:
                    return "Firmware is missing or corrupted, device is running in safe mode";
                case (int)__PT_ERROR.PT_ERR_FPV2_ERROR:
                    return "Sensor hardware error occurred";
                case (int)__PT_ERROR.PT_ERR_NO_AUTHENTICATION:
                    return "Session was not authenticated yet";
                case (int)__PT_ERROR.PT_ERR_SECURE_CHANNEL_OPENED:
                    return "Secure channel has been already established";
                case (int)__PT_ERROR.PT_ERR_OTP_SEQUENCE_OVERFLOW:
                    return "Overflow of One Time Password sequence number";
                case (int)__PT_ERROR.PT_ERR_NVM_ERROR:
                    return "General NVM error";
                case (int)__PT_ERROR.PT_ERR_NVM_WRITE_FAILED:
                    return "NVM write operation failed";
                case (int)__PT_ERROR.PT_ERR_NVM_READ_FAILED:
                    return "NVM read operation failed";
                case (int)__PT_ERROR.PT_ERR_NO_NVM_FILE:
                    return "Attempt to access non-existing internal NVM file";
                case (int)__PT_ERROR.PT_ERR_CRYPTO_ERROR:
                    return "General crypto error";
                case (int)__PT_ERROR.PT_ERR_CRYPTO_ALG_UNSUPPORTED:
                    return "Requested cryptographic mechanism is not supported";
                case (int)__PT_ERROR.PT_ERR_BAD_PADDING:
                    return "Padding error detected during crypto operation";
                case (int)__PT_ERROR.PT_ERR_KEY_TOO_LONG:
                    return "Key too long case probably due to the export regulations";
                case (int)__PT_ERROR.PT_ERR_BAD_KEY:
                    return "Bad symmetric key used";
                case (int)__PT_ERROR.PT_ERR_RG_INIT:
                    return "HW random number generator initialization failed";
                case (int)__PT_ERROR.PT_WARN_INTER_SECTORTY:
                    return "Device is already opened for exclusive access by somebody else";
                case (int)__PT_ERROR.PT_ERR_BAD_FINGER_DATA_RIGHTS:
                    return "Used wrong finger data access rights";
                case (int)__PT_ERROR.PT_WARN_NO_LAST_SESSION_MATCH:
                    return "Last match data don't exist";
                case (int)__PT_ERROR.PT_WARN_NO_DATA_FOUND:
                    return "No data found";
                // These literal codes have no named constant and are matched as plain negative
                // ints. Any value not listed here or among the named cases reaches the default
                // branch.
                case -30001:
                    return "Generic error";
                case -30002:
                    return "Memory allocation failure";
                case -30003:
                    return "Bad parameter was provided";
                case -30005:
                    return "Functionality is not supported by this library version";
                case -30006:
                    return "Provided buffer is too small";
                case -30007:
                    return "Unknown envelope type was provided or requested";
                case -30008:
                    return "Unknown data type was provided or requested";
                case -30009:
                    return "Error in input decoding";
                case -30010:
                    return "Error in output encoding";
                case -30011:
                    return "Error in data format";
                case -30012:
                    return "Missing information";
                case -30013:
                    return "Templates or images cannot be combined";
                case -30099:
                    return "Internal error";
                default:
                    // The fallback keeps the number in the message. A code N that matches no case
                    // produces "Unspecify error code N" rather than an empty message.
                    return "Unspecify error code " + errorCode;
            }
        }
    }
}
