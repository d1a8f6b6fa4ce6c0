/*
 * Names the numeric status codes of EMV processing on the payment terminal as plain int constants,
 * so callers compare raw codes against them directly, and a code not listed here has no name.
 */
namespace Sybedor.Api.Pinpad {
    public class EMVStatusCodes {
		/// <summary>
		/// Codes 0x0000 to 0x0012 report outcomes or request the next step of a transaction, such
		/// as choosing an application, supplying an amount or entering a PIN; only 0x0000 means
		/// plain success.
		/// </summary>
		public const int EMV_SUCCESS						=	0x0000;// Success
		public const int	EMV_LIST_AVAILABLE				=	0x0001;// List of supported applications is available
		public const int	EMV_APPLICATION_AVAILABLE		=	0x0002;// Perfered application is available
		public const int	EMV_NO_COMMON_APPLICATION		=	0x0003;// No common application available
		public const int	EMV_EASY_ENTRY_APP				=	0x0004;// Easy entry application
		public const int	EMV_AMOUNT_NEEDED				=	0x0005;// Amount is required for process
		public const int	EMV_RESULT_NEEDED				=	0x0006;// Result is required for process
		public const int	EMV_AUTH_COMPLETED				=	0x0007;// Authentication complete
		public const int	EMV_AUTH_NOT_DONE				=	0x0008;// Authentication is not done
		public const int	EMV_OFFLINE_PIN_PLAIN			=	0x0009;// Offline pin input
		public const int	EMV_ONLINE_PIN					=	0x000A;// Online pin input
		public const int	EMV_OFFLINE_PIN_CIPHERED		=	0x000B;// Ciphered offline pin input
		public const int	EMV_BLOCKED_APPLICATION			=	0x000C;// Application blocked
		public const int	EMV_TRANSACTION_ONLINE			=	0x000D;// Online transaction
		public const int	EMV_TRANSACTION_APPROVED		=	0x000E;// Transaction approved
		public const int	EMV_TRANSACTION_DENIED			=	0x000F;// Transaction denied
		public const int	EMV_CDA_FAILED					=	0x0010;// CDA failed
		public const int	EMV_INVALID_PIN					=	0x0011;// Invalid pin
		public const int	EMV_INVALID_PIN_LAST_ATTEMPT	=	0x0012;// Invalid pin and card blocked
		/// <summary>
		/// Error codes start at 0x0032, and nothing between 0x0013 and 0x0031 is defined.
		/// </summary>
		public const int	EMV_FAILURE						=	0x0032;// Failure
		public const int	EMV_NO_DATA_FOUND				=	0x0033;// No data found
		public const int	EMV_SYSTEM_ERROR				=	0x0034;// System error
		public const int	EMV_DATA_FORMAT_ERROR			=	0x0035;// Data format error
		public const int	EMV_INVALID_ATR					=	0x0036;// Invalid ATR
		public const int	EMV_ABORT_TRANSACTION			=	0x0037;// Transaction aborted
		public const int	EMV_APPLICATION_NOT_FOUND		=	0x0038;// Application not found
		public const int	EMV_INVALID_APPLICATION			=	0x0039;// Invalid application
		public const int	EMV_ERROR_IN_APPLICATION		=	0x003A;// Error in application
		public const int	EMV_CARD_BLOCKED				=	0x003B;// Card is blocked
		public const int	EMV_NO_SCRIPT_LOADED			=	0x003C;// No script loaded
		public const int	EMV_TAG_NOT_FOUND				=	0x003D;// Tag not found
		public const int	EMV_INVALID_TAG					=	0x003E;// Invalid tag
		public const int	EMV_INVALID_LENGTH				=	0x003F;// Invalid length
		public const int	EMV_INVALID_HASH				=	0x0040;// Invalid hash
		public const int	EMV_INVALID_KEY					=	0x0041;// Invalid key
		public const int	EMV_NO_MORE_KEYS				=	0x0042;// No more keys
		public const int	EMV_ERROR_AC_PROCESS			=	0x0043;// Error in AC process
		public const int	EMV_ERROR_AC_DENIED				=	0x0044;// AC denied
		public const int	EMV_NO_CURRENT_METHOD			=	0x0045;// No current method
		public const int	EMV_RESULT_ALREADY_LOADED		=	0x0046;// Result is already loaded
		/// <summary>
		/// A separate block from 0x0050 names format and verification failures of received
		/// structures; 0x0047 to 0x004F are left undefined.
		/// </summary>
		public const int	EMV_INVALID_REMAINDER			=	0x0050;// Invalid remainder
		public const int	EMV_INVALID_HEADER				=	0x0051;// Invalid header
		public const int	EMV_INVALID_FOOTER				=	0x0052;// Invalid footer
		public const int	EMV_INVALID_FORMAT				=	0x0053;// Invalid format
		public const int	EMV_INVALID_CERTIFICATE			=	0x0054;// Invalid certificate
		public const int	EMV_INVALID_SIGNATURE			=	0x0055;// Invalid signature
	}
}
