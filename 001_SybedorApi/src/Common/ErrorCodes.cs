/*
 * Defines the integer status codes used across the API and gives each one an English message.
 * Success is zero and every failure is negative. The failures fall into bands: general codes from
 * -1 to -23, contactless card codes from -10000, encrypted magnetic-head codes from -11000, and
 * pin pad codes from -16500 to -16537. Callers compare a returned int with these constants and
 * pass it to GetErrorCodeAsString to get display text. The class holds no state.
 */
using System;

namespace Sybedor.Api.Common
{
    /// <summary>
    /// Sealed, with a private constructor, so it is used only through its constants and its static
    /// method. The constants are C# const values, which are compiled into the calling code, so
    /// callers must be rebuilt after any value here changes.
    /// </summary>
    public sealed class ErrorCodes
    {
        /// <summary>
        /// ENONE is the only non-negative code. Every failure constant in this class is below zero.
        /// </summary>
        public const int ENONE = 0;
        public const int EGENERAL = -1;
        public const int ECREATE = -2;
        public const int EOPEN = -3;
        public const int ECLOSE = -4;
        public const int EBUSY = -5;
        public const int ETIMEOUT = -6;
        public const int ENOSUPPORTED = -7;
        public const int EMEMORY = -8;
        public const int EPARAM = -9;
        public const int EIO = -10;
        public const int ECRC = -11;
        public const int EFLASH = -12;
        public const int EEEPROM = -13;
        public const int EDEVICE = -14;
        public const int ENOIMPLEMENTED = -15;
        public const int ENOEXIST = -16;
        public const int EINVALID_CMD = -17;
        public const int ENOT_EXIST_OBJECT = -18;
        public const int ENOMORE = -19;
        public const int EFAILED = -20;
        public const int EINVALID = -21;
        public const int ENOT_REGISTERED = -22;
        public const int EPERMISSION_DENIED = -23;

        /// <summary>
        /// MIFARE_EBASE and the codes below it have no case in GetErrorCodeAsString. For example,
        /// -10001 is reported as "Unknown error code -10001".
        /// </summary>
        public const int MIFARE_EBASE = -10000;
        public const int MIFARE_ETIMEOUT = -10001;
        public const int MIFARE_ECOLLISION = -10002;
        public const int MIFARE_EPARITY = -10003;
        public const int MIFARE_EFRAME = -10004;
        public const int MIFARE_ECRC = -10005;
        public const int MIFARE_EFIFO = -10006;
        public const int MIFARE_EEEPROM = -10007;
        public const int MIFARE_EKEY = -10008;
        public const int MIFARE_EGENERIC = -10009;
        public const int MIFARE_EAUTHENTICATION = -10010;
        public const int MIFARE_ECODE = -10011;
        public const int MIFARE_EBIT = -10012;
        public const int MIFARE_EACCESS = -10013;
        public const int MIFARE_EVALUE = -10014;

        /// <summary>
        /// Base value of the magnetic-head band. EMSR_EBASE itself has no message case and gets the
        /// default text. The band jumps from -11006 to -11020, so the values in between are not
        /// defined here.
        /// </summary>
        public const int EMSR_EBASE = -11000;
        public const int EMSR_EINVALID_COMMAND = -11001;
        public const int EMSR_ENO_PERMISSION = -11002;
        public const int EMSR_ECARD = -11003;
        public const int EMSR_ESYNTAX = -11004;
        public const int EMSR_ENO_RESPONSE = -11005;
        public const int EMSR_ENO_DATA = -11006;
        public const int EMSR_EINVALID_LENGTH = -11020;
        public const int EMSR_ETAMPERED = -11021;
        public const int EMSR_EINVALID_SIGNATURE = -11022;
        public const int EMSR_EHARDWARE = -11023;

        /// <summary>
        /// Each pin pad code is PINPAD_EBASE minus an offset from 1 to 37. For example,
        /// PINPAD_ETIMEOUT is -16500 - 9 = -16509. PINPAD_EBASE itself has no message case.
        /// </summary>
        public const int PINPAD_EBASE = -16500;
        public const int PINPAD_EGENERAL = -16501;
        public const int PINPAD_EINVALID_COMMAND = -16502;
        public const int PINPAD_EINVALID_PARAMETER = -16503;
        public const int PINPAD_EINVALID_ADDRESS = -16504;
        public const int PINPAD_EINVALID_VALUE = -16505;
        public const int PINPAD_EINVALID_LENGTH = -16506;
        public const int PINPAD_ENO_PERMISSION = -16507;
        public const int PINPAD_ENO_DATA = -16508;
        public const int PINPAD_ETIMEOUT = -16509;
        public const int PINPAD_EINVALID_KEY_NUMBER = -16510;
        public const int PINPAD_EINVALID_KEY_ATTRIBUTES = -16511;
        public const int PINPAD_EINVALID_DEVICE = -16512;
        public const int PINPAD_ENOT_SUPPORTED = -16513;
        public const int PINPAD_EPIN_LIMIT_EXCEEDED = -16514;
        public const int PINPAD_EFLASH = -16515;
        public const int PINPAD_EHARDWARE = -16516;
        public const int PINPAD_EINVALID_CRC = -16517;
        public const int PINPAD_ECANCELLED = -16518;
        public const int PINPAD_EINVALID_SIGNATURE = -16519;
        public const int PINPAD_EINVALID_HEADER = -16520;
        public const int PINPAD_EINVALID_PASSWORD = -16521;
        public const int PINPAD_EINVALID_KEY_FORMAT = -16522;
        public const int PINPAD_ESCR = -16523;
        public const int PINPAD_EHAL = -16524;
        public const int PINPAD_EINVALID_KEY = -16525;
        public const int PINPAD_EINVALID_PIN = -16526;
        public const int PINPAD_EINVALID_REMAINDER = -16527;
        public const int PINPAD_ENOT_INITIALIZED = -16528;
        public const int PINPAD_ELIMIT_REACHED = -16529;
        public const int PINPAD_EINVALID_SEQUENCE = -16530;
        public const int PINPAD_ENOT_PERMITTED = -16531;
        public const int PINPAD_ENO_TMK = -16532;
        public const int PINPAD_EWRONG_KEY = -16533;
        public const int PINPAD_EDUPLICATE_KEY = -16534;
        public const int PINPAD_EKEYBOARD_GENERAL = -16535;
        public const int PINPAD_EKEYBOARD_NOT_CALIBRATED = -16536;
        public const int PINPAD_EKEYBOARD_FAILURE = -16537;

        /// <summary>
        /// The private constructor stops callers from creating instances; every member is static or
        /// const.
        /// </summary>
        private ErrorCodes()
        {
        }

        /// <summary>
        /// Maps a code to a fixed English text by exact match. Every path, including the default,
        /// returns a string, so the result is never null.
        /// </summary>
        public static string GetErrorCodeAsString(int errorCode)
        {
            // C# requires distinct case labels. A new constant that reuses an existing value
            // cannot get its own case here, so new codes need an unused value inside the right
            // band.
            switch (errorCode)
            {
                case ErrorCodes.ENONE:
                    return "Operation successful";

                case ErrorCodes.EGENERAL:
                    return "General error / Unknown error";

                case ErrorCodes.ECREATE:
                    return "Create error";

                case ErrorCodes.EOPEN:
                    return "Open error";

                case ErrorCodes.ECLOSE:
                    return "Close error";

                case ErrorCodes.EBUSY:
                    return "Device or resource busy";

                case ErrorCodes.ETIMEOUT:
                    return "Timeout expired";

                case ErrorCodes.ENOSUPPORTED:
                    return "Unsupported method or operation";

                case ErrorCodes.EMEMORY:
                    return "Memory allocation error";

                case ErrorCodes.EPARAM:
                    return "Invalid parameter";

                case ErrorCodes.EIO:
                    return "Input/Output error";

                case ErrorCodes.ECRC:
                    return "CRC error";

                case ErrorCodes.EFLASH:
                    return "Flash error";

                case ErrorCodes.EEEPROM:
                    return "EEPROM error";

                case ErrorCodes.EDEVICE:
                    return "Device error";

                case ErrorCodes.ENOIMPLEMENTED:
                    return "The operation is not implemented";

                case ErrorCodes.ENOEXIST:
                    return "The device or resource does not exists";

                case ErrorCodes.EINVALID_CMD:
                    return "Invalid command";

                case ErrorCodes.ENOT_EXIST_OBJECT:
                    return "Not exist object";

                case ErrorCodes.ENOMORE:
                    return "No more items";

                case ErrorCodes.EFAILED:
                    return "Command Failed";

                // EINVALID (-21) returns the same text as EINVALID_CMD (-17), so the message alone
                // cannot tell them apart; compare the integer code instead.
                case ErrorCodes.EINVALID:
                    return "Invalid command";

                case ErrorCodes.ENOT_REGISTERED:
                    return "Not registered";

                case ErrorCodes.EPERMISSION_DENIED:
                    return "Permission denied";

                // Each magnetic-head text begins with "Encrypted magnetic head", which shows its
                // band when the text is read on its own.
                case ErrorCodes.EMSR_EINVALID_COMMAND:
                    return "Encrypted magnetic head invalid command sent";

                case ErrorCodes.EMSR_ENO_PERMISSION:
                    return "Encrypted magnetic head no permission error";

                case ErrorCodes.EMSR_ECARD:
                    return "Encrypted magnetic head card error";

                case ErrorCodes.EMSR_ESYNTAX:
                    return "Encrypted magnetic head command syntax error";

                case ErrorCodes.EMSR_ENO_RESPONSE:
                    return "Encrypted magnetic head command no response from the magnetic chip";

                case ErrorCodes.EMSR_ENO_DATA:
                    return "Encrypted magnetic head no data available";

                case ErrorCodes.EMSR_EINVALID_LENGTH:
                    return "Encrypted magnetic head invalid data length";

                case ErrorCodes.EMSR_ETAMPERED:
                    return "Encrypted magnetic head is tampered";

                case ErrorCodes.EMSR_EINVALID_SIGNATURE:
                    return "Encrypted magnetic head invalid signature";

                case ErrorCodes.EMSR_EHARDWARE:
                    return "Encrypted magnetic head hardware failure";

                // Pin pad texts carry no device prefix. PINPAD_EGENERAL reads "Generic error",
                // while EGENERAL reads "General error / Unknown error".
                case ErrorCodes.PINPAD_EGENERAL:
                    return "Generic error";

                case ErrorCodes.PINPAD_EINVALID_COMMAND:
                    return "Invalid command or subcommand code";

                case ErrorCodes.PINPAD_EINVALID_PARAMETER:
                    return "Invalid paremeter";

                case ErrorCodes.PINPAD_EINVALID_ADDRESS:
                    return "Address is outside limits";

                case ErrorCodes.PINPAD_EINVALID_VALUE:
                    return "Value is outside limits";

                case ErrorCodes.PINPAD_EINVALID_LENGTH:
                    return "Length is outside limits";

                case ErrorCodes.PINPAD_ENO_PERMISSION:
                    return "The action is not permitted in current state";

                case ErrorCodes.PINPAD_ENO_DATA:
                    return "There is no data to be returned";

                case ErrorCodes.PINPAD_ETIMEOUT:
                    return "Timeout occured";

                case ErrorCodes.PINPAD_EINVALID_KEY_NUMBER:
                    return "Invalid key number";

                case ErrorCodes.PINPAD_EINVALID_KEY_ATTRIBUTES:
                    return "Invalid key attributes (usage)";

                case ErrorCodes.PINPAD_EINVALID_DEVICE:
                    return "Calling of non-existing device";

                case ErrorCodes.PINPAD_ENOT_SUPPORTED:
                    return "Operation not supported";

                case ErrorCodes.PINPAD_EPIN_LIMIT_EXCEEDED:
                    return "Pin entering limit exceed";

                case ErrorCodes.PINPAD_EFLASH:
                    return "Error in flash commands";

                case ErrorCodes.PINPAD_EHARDWARE:
                    return "Hardware error";

                case ErrorCodes.PINPAD_EINVALID_CRC:
                    return "Inalid CRC";

                case ErrorCodes.PINPAD_ECANCELLED:
                    return "Operation cancelled";

                case ErrorCodes.PINPAD_EINVALID_SIGNATURE:
                    return "Invalid signature";

                case ErrorCodes.PINPAD_EINVALID_HEADER:
                    return "Invalid data in header";

                case ErrorCodes.PINPAD_EINVALID_PASSWORD:
                    return "Incorrent password";

                case ErrorCodes.PINPAD_EINVALID_KEY_FORMAT:
                    return "Invalid key format";

                case ErrorCodes.PINPAD_ESCR:
                    return "Error in smart card reader";

                case ErrorCodes.PINPAD_EHAL:
                    return "Error code is returned from HAL functions";

                case ErrorCodes.PINPAD_EINVALID_KEY:
                    return "Invalid key (or missing)";

                case ErrorCodes.PINPAD_EINVALID_PIN:
                    return "The PIN length is less than 4 or more than 12";

                case ErrorCodes.PINPAD_EINVALID_REMAINDER:
                    return "Issuer or ICC key invalid remainder length";

                case ErrorCodes.PINPAD_ENOT_INITIALIZED:
                    return "Not initialized";

                case ErrorCodes.PINPAD_ELIMIT_REACHED:
                    return "Limit reached";

                case ErrorCodes.PINPAD_EINVALID_SEQUENCE:
                    return "Invalid sequence";

                case ErrorCodes.PINPAD_ENOT_PERMITTED:
                    return "The action is not permited";

                case ErrorCodes.PINPAD_ENO_TMK:
                    return "TMK is not loaded. The action cannot be executed";

                case ErrorCodes.PINPAD_EWRONG_KEY:
                    return "Wrong key format";

                case ErrorCodes.PINPAD_EDUPLICATE_KEY:
                    return "Duplicated key";

                case ErrorCodes.PINPAD_EKEYBOARD_GENERAL:
                    return "General keyboard error";

                case ErrorCodes.PINPAD_EKEYBOARD_NOT_CALIBRATED:
                    return "Keyboard not calibrated";

                case ErrorCodes.PINPAD_EKEYBOARD_FAILURE:
                    return "Keyboard failure";


                // Any value not matched above ends here, including the three band bases and every
                // MIFARE code. The number is appended in decimal: 42 gives "Unknown error code 42"
                // and -10005 gives "Unknown error code -10005".
                default:
                    return "Unknown error code " + errorCode;
            }
        }
    }
}
