using System;
using System.Collections.Generic;

namespace Sybedor.Api.Pinpad {
    /// <summary>
    /// Defines EMV tag used in communication with PINpad terminal. Note that EMV tag value is equal to the EMV tag
    /// value widthout indication of the class and number of the tag.
    /// </summary>
    public class EMVTags {
        /// <summary>Application Primary Account Number (PAN).</summary>
        public const int TAG_PAN = 0x5a;

        /// <summary>Card Risk Management Data Object List 1 (CDOL1).</summary>
        public const int TAG_CDOL_1 = 0x8c;

        /// <summary>Card Risk Management Data Object List 2 (CDOL2).</summary>
        public const int TAG_CDOL_2 = 0x8d;

        /// <summary>Cardholder Verification Method (CVM) List.</summary>
        public const int TAG_CVM_LIST = 0x8e;

        /// <summary>Transaction Certificate Data Object List (TDOL).</summary>
        public const int TAG_TDOL = 0x97;

        /// <summary>Issuer Public Key Certificate.</summary>
        public const int TAG_ISSUER_PK_CERTIFICATE = 0x90;

        /// <summary>Signed Static Application Data.</summary>
        public const int TAG_SIGNED_STA_APP_DAT = 0x93;

        /// <summary>Issuer Public Key Remainder.</summary>
        public const int TAG_ISSUER_PK_REMAINDER = 0x92;

        /// <summary>CA Public Key Index.</summary>
        public const int TAG_CA_PK_INDEX = 0x8f;

        /// <summary>Cardholder Name.</summary>
        public const int TAG_CARDHOLDER_NAME = 0x5f20;

        /// <summary>Service Code.</summary>
        public const int TAG_SERVICE_CODE = 0x5f30;

        /// <summary>Cardholder Name Extended.</summary>
        public const int TAG_CARDHOLDER_NAME_EXTEN = 0x9f0b;

        /// <summary>Expiry Date.</summary>
        public const int TAG_EXPIRY_DATE = 0x5f24;

        /// <summary>Effective Date.</summary>
        public const int TAG_EFFECTIVE_DATE = 0x5f25;

        /// <summary>Issuer Country Code.</summary>
        public const int TAG_ISSUER_COUNTRY_CODE = 0x5f28;

        /// <summary>Issuer Country Code (alpha2 format).</summary>
        public const int TAG_ISSUER_COUNTRY_CODE_A2 = 0x5f55;

        /// <summary>Issuer Country Code (alpha3 format).</summary>
        public const int TAG_ISSUER_COUNTRY_CODE_A3 = 0x5f56;

        /// <summary>Application Primary Account Number (PAN) Sequence Number.</summary>
        public const int TAG_PAN_SEQUENCE_NUMBER = 0x5f34;

        /// <summary>Application Discretional Data.</summary>
        public const int TAG_APP_DISCRETION_DAT = 0x9f05;

        /// <summary>Application Usage Control.</summary>
        public const int TAG_APP_USAGE_CONTROL = 0x9f07;

        /// <summary>Application Version Number.</summary>
        public const int TAG_ICC_APP_VERSION_NUMBER = 0x9f08;

        /// <summary>Issuer Action Code – Default.</summary>
        public const int TAG_ISSUER_ACTION_DEFAULT = 0x9f0d;

        /// <summary>Issuer Action Code – Denial.</summary>
        public const int TAG_ISSUER_ACTION_DENIAL = 0x9f0e;

        /// <summary>Issuer Action Code – Online.</summary>
        public const int TAG_ISSUER_ACTION_ONLINE = 0x9f0f;

        /// <summary>Application Reference Currency.</summary>
        public const int TAG_APPL_REF_CURRENCY = 0x9f3b;

        /// <summary>Application Currency Code.</summary>
        public const int TAG_APPL_CURRENCY_CODE = 0x9f42;

        /// <summary>Reverence Currency Exponent.</summary>
        public const int TAG_APPL_REF_CURRENCY_EXP = 0x9f43;

        /// <summary>Application Currency Exponent.</summary>
        public const int TAG_APPL_CURRENCY_EXP = 0x9f44;

        /// <summary>ICC Public Key Certificate.</summary>
        public const int TAG_ICC_PK_CERTIFICATE = 0x9f46;

        /// <summary>ICC PIN Encipherment Public Key Certificate.</summary>
        public const int TAG_ICC_PIN_PK_CERTIFICATE = 0x9f2d;

        /// <summary>ICC Public Key Exponent.</summary>
        public const int TAG_ICC_PK_EXP = 0x9f47;

        /// <summary>ICC PIN Encipherment Public Key Exponenet.</summary>
        public const int TAG_ICC_PIN_PK_EXP = 0x9f2e;

        /// <summary>ICC Public Key Remainder.</summary>
        public const int TAG_ICC_PK_REMAINDER = 0x9f48;

        /// <summary>ICC PIN Encipherment Public Key Remainder.</summary>
        public const int TAG_ICC_PIN_PK_REMAINDER = 0x9f2f;

        /// <summary>Static Data Authentication Tag List.</summary>
        public const int TAG_STA_DAT_AUTH_TAG_LIST = 0x9f4a;

        /// <summary>Dynamic Data Authent Data Object List (DDOL).</summary>
        public const int TAG_DDOL = 0x9f49;

        /// <summary>Issuer Public Key Exponent.</summary>
        public const int TAG_ISSUER_PK_EXP = 0x9f32;

        /// <summary>Lower Consecutive Offline Limit.</summary>
        public const int TAG_LOW_CONSEC_OFFLINE_LIMIT = 0x9f14;

        /// <summary>Upper Consecutive Offline Limit.</summary>
        public const int TAG_UPP_CONSEC_OFFLINE_LIMIT = 0x9f23;

        /// <summary>Track 2 Discretionary Data.</summary>
        public const int TAG_TRACK2_DISCRETION_DAT = 0x9f20;

        /// <summary>Track 1 Discretionary Data.</summary>
        public const int TAG_TRACK1_DISCRETION_DAT = 0x9f1f;

        /// <summary>Track 2 Data (mag stripe emulation).</summary>
        public const int TAG_TRACK2_EQUIVALENT_DATA = 0x57;

        /// <summary>Unpredictable Number.</summary>
        public const int TAG_UNPREDICTABLE_NUMBER = 0x9f37;

        /// <summary>Acquirer Identifier.</summary>
        public const int TAG_ACQUIRER_IDENTIFIER = 0x9f01;

        /// <summary>Additional Terminal Capabilities.</summary>
        public const int TAG_ADD_TERM_CAPABILITIES = 0x9f40;

        /// <summary>Amount, Authorised (Binary).</summary>
        public const int TAG_AMOUNT_AUTHORISED_BINARY = 0x81;

        /// <summary>Amount Authorized (numeric).</summary>
        public const int TAG_AMOUNT_AUTHORISED_NUM = 0x9f02;

        /// <summary>Amount, Other (Binary).</summary>
        public const int TAG_AMOUNT_OTHER_BINARY = 0x9f04;

        /// <summary>Amount Other (numeric).</summary>
        public const int TAG_AMOUNT_OTHER_NUM = 0x9f03;

        /// <summary>Amount, Reference Currency.</summary>
        public const int TAG_AMOUNT_REF_CURR = 0x9f3a;

        /// <summary>Application Cryptogram.</summary>
        public const int TAG_APP_CRYPTOGRAM = 0x9f26;

        /// <summary>Application File Locator (AFL).</summary>
        public const int TAG_AFL = 0x94;

        /// <summary>Application Identifier (AID) – card.</summary>
        public const int TAG_ICC_AID = 0x4f;

        /// <summary>Application Identifier (AID) – terminal.</summary>
        public const int TAG_TERM_AID = 0x9f06;

        /// <summary>Application Interchange Profile.</summary>
        public const int TAG_AIP = 0x82;

        /// <summary>Application Label.</summary>
        public const int TAG_APP_LABEL = 0x50;

        /// <summary>Application Preferred Name.</summary>
        public const int TAG_APP_PREFERRED_NAME = 0x9f12;

        /// <summary>Application Priority Indicator.</summary>
        public const int TAG_APP_PRIORITY_INDICATOR = 0x87;

        /// <summary>Application Transaction Counter (ATC).</summary>
        public const int TAG_ATC = 0x9f36;

        /// <summary>Application Version Number.</summary>
        public const int TAG_APP_VERSION_NUMBER = 0x9f09;

        /// <summary>Authorization Code.</summary>
        public const int TAG_AUTH_CODE = 0x89;

        /// <summary>Authorisation Response Code.</summary>
        public const int TAG_AUTH_RESP_CODE = 0x8a;

        /// <summary>Card Verification Method (CVM) Results.</summary>
        public const int TAG_CH_VERIF_METHOD_RESULT = 0x9f34;

        /// <summary>Certification Authority Public Key Index.</summary>
        public const int TAG_CA_PUBLIC_KEY_INDEX = 0x9f22;

        /// <summary>CID – Cryptogram Information Data.</summary>
        public const int TAG_CRYPT_INFO_DATA = 0x9f27;

        /// <summary>Data Authentication Code.</summary>
        public const int TAG_DAT_AUTH_CODE = 0x9f45;

        /// <summary>Dynamic Number.</summary>
        public const int TAG_ICC_DYN_NUMBER = 0x9f4c;

        /// <summary>Interface Device (IFD) Serial Number.</summary>
        public const int TAG_SERIAL_NUMBER = 0x9f1e;

        /// <summary>Issuer Application Data.</summary>
        public const int TAG_ISSUER_APP_DAT = 0x9f10;

        /// <summary>Issuer Authentication Data.</summary>
        public const int TAG_ISSUER_AUTH_DAT = 0x91;

        /// <summary>Issuer Code Table Index.</summary>
        public const int TAG_ISSUER_CODE_INDEX = 0x9f11;

        /// <summary>Language Preference.</summary>
        public const int TAG_LANGUAGE_PREFERENCE = 0x5f2d;

        /// <summary>Last Online ATC Register.</summary>
        public const int TAG_LATC = 0x9f13;

        /// <summary>Merchant Category Code.</summary>
        public const int TAG_MERCHANT_CATEGORY_CODE = 0x9f15;

        /// <summary>Merchant Identifier.</summary>
        public const int TAG_MERCHANT_IDENTIFIER = 0x9f16;

        /// <summary>Personal Identification Number (PIN) Try Counter.</summary>
        public const int TAG_PIN_TRY_COUNTER = 0x9f17;

        /// <summary>POS Entry Mode.</summary>
        public const int TAG_POS_ENTRY_MODE = 0x9f39;

        /// <summary>Processing Option Data Object List (PDOL).</summary>
        public const int TAG_PDOL = 0x9f38;

        /// <summary>Terminal Capabilities.</summary>
        public const int TAG_TERMINAL_CAPABILITIES = 0x9f33;

        /// <summary>Terminal Country Code.</summary>
        public const int TAG_TERMINAL_COUNTRY_CODE = 0x9f1a;

        /// <summary>Terminal Floor Limit.</summary>
        public const int TAG_TERMINAL_FLOOR_LIMIT = 0x9f1b;

        /// <summary>Terminal Identification.</summary>
        public const int TAG_TERMINAL_ID = 0x9f1c;

        /// <summary>Terminal Risk Management Data.</summary>
        public const int TAG_TERMINAL_RISK_DAT = 0x9f1d;

        /// <summary>Terminal Type.</summary>
        public const int TAG_TERMINAL_TYPE = 0x9f35;

        /// <summary>Terminal Verification Result (TVR).</summary>
        public const int TAG_TVR = 0x95;

        /// <summary>Transaction Currency Code.</summary>
        public const int TAG_TRANSACTION_CURR_CODE = 0x5f2a;

        /// <summary>Transaction Currency Exponent.</summary>
        public const int TAG_TRANSACTION_CURR_EXP = 0x5f36;

        /// <summary>Transaction Date.</summary>
        public const int TAG_TRANSACTION_DATE = 0x9a;

        /// <summary>Transaction Reference Currency Code.</summary>
        public const int TAG_TRANSACTION_REF_CURR_CODE = 0x9f3c;

        /// <summary>Transaction Reference Currency Exponent.</summary>
        public const int TAG_TRANSACTION_REF_CURR_EXP = 0x9f3d;

        /// <summary>Transaction Sequence Counter.</summary>
        public const int TAG_TRANSACTION_SEQ_COUNTER = 0x9f41;

        /// <summary>Transaction Status Information (TSI).</summary>
        public const int TAG_TSI = 0x9b;

        /// <summary>Transaction Time.</summary>
        public const int TAG_TRANSACTION_TIME = 0x9f21;

        /// <summary>Transaction Type.</summary>
        public const int TAG_TRANSACTION_TYPE = 0x9c;

        /// <summary>Signed Dynamic Application Data.</summary>
        public const int TAG_SIGNED_DYN_APP_DAT = 0x9f4b;

        /// <summary>Terminal Certificate (TC) Hash Value.</summary>
        public const int TAG_TC_HASH_VALUE = 0x98;

        /// <summary>Account Type.</summary>
        public const int TAG_ACCOUNT_TYPE = 0x5f57;

        /// <summary>Bank Identifier Code (BIC)</summary>
        /// BIC is used to identify the egistution of a bank. The BIC shall be composed of four alphabetic + two language sensitive alphabetic or numeric
        /// characters to indicate the country where the bank is located.
        public const int TAG_BANK_IDENTIFIER_CODE = 0x5f54;

        /// <summary>International Bank Account Number (IBAN)</summary>
        /// Number of an account a the financial institution determined by:
        /// - ISO 9362 (SWIFT BIC)
        /// - Country code of the financial institution (ISO3166)
        /// - National account number.
        /// IBAN is used to identify the account number of an individual customer of a bank identified by its BIC. IBAN field is limited to 32
        /// alphabetic/numeric characters. If needed, IBAN may be limited to 18 characters in length once the individual country to which it is issued has
        /// been identified by the first two characters (4 alphabetic).
        public const int TAG_IBAN = 0x5f53;
        /// <summary>Issuer Identification Number (IIN)</summary>
        /// IIN value should be located in the leftmost 6 digits of the PAn.
        public const int TAG_ISSUER_IDENTIFICATION_NUMBER = 0x42;

        /// <summary>Issuer Uniform Resource Locator (URL)</summary>
        /// URL fot the issuer.
        public const int TAG_ISSUER_URL = 0x5f50;

        /// <summary>Log Entry</summary>
        /// Provides the SFI of the Transaction Log file and its number of records.
        public const int TAG_LOG_ENTRY = 0x9f4d;

        /// <summary>Transaction Category Code</summary>
        /// Included in authorisation requests from recoverable offline transactions or non-recoverable offline transactions.
        public const int TAG_TRANSACTION_CATEGORY_CODE = 0x9f53;

        /// <summary>Constant for lirib tag-ul 0xDF02     </summary>
        public const int TAG_RISK_AMOUNT = 0xdf02;

        /// <summary>Constant for lirib tag-ul 0xDF03     </summary>
        public const int TAG_TERM_ACTION_DEFAULT = 0xdf03;

        /// <summary>Constant for lirib tag-ul 0xDF04     </summary>
        public const int TAG_TERM_ACTION_DENIAL = 0xdf04;

        /// <summary>Constant for lirib tag-ul 0xDF05     </summary>
        public const int TAG_TERM_ACTION_ONLINE = 0xdf05;


        /// <summary>Constant for lirib tag-ul 0xDF07     </summary>
        public const int TAG_THRESHOLD_VALUE = 0xdf07;

        /// <summary>Constant for lirib tag-ul 0xDF08     </summary>
        public const int TAG_TARGET_PERCENTAGE = 0xdf08;

        /// <summary>Constant for lirib tag-ul 0xDF09     </summary>
        public const int TAG_MAX_TARGET_PERCENTAGE = 0xdf09;

        /// <summary>Constant for lirib tag-ul 0xDF15     </summary>
        public const int TAG_DEFAULT_DDOL = 0xdf15;

        /// <summary>Constant for lirib tag-ul 0xDF18     </summary>
        public const int TAG_DEFAULT_TDOL = 0xdf18;

        /// <summary>Constant for lirib tag-ul 0xDF19     </summary>
        public const int TAG_FLOOR_LIMIT_CURRENCY = 0xdf19;

        /// <summary>Constant for lirib tag-ul 0xDF23     </summary>
        public const int TAG_OFF_AUTH_DAT = 0xdf23;

        /// <summary>Constant for lirib tag-ul 0xDF24     </summary>
        public const int TAG_ISSUER_SCRIPTS = 0xdf24;

        /// <summary>Constant for lirib tag-ul 0xDF25     </summary>
        public const int TAG_ISSUER_SCRIPTS_RESULT = 0xdf25;

        public const int TAG_COMMON_APP_NUMBER = 0xdf27;
    }
}
