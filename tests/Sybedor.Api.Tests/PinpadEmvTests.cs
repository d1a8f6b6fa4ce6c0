/*
 * Drives the pinpad's EMV kernel on a simulated device from PinpadTests.Connect, checking results
 * through return values and through EmvGetLastStatus, which reports the outcome of the kernel call
 * just made. The first test walks a contact card through the ordered steps the kernel needs:
 * power-on and ATR validation, application selection, data reading, card and cardholder
 * authentication, an online cryptogram with an issuer response, and approval. The second test
 * provokes one refusal status after another. The third checks tag storage, TLV import and export,
 * and single-bit updates of the TVR and TSI.
 */
using System;
using System.Text;
using PinpadStub;
using Sybedor.Api.Pinpad;
using Sybedor.Api.SmartCard;
using Sybedor.Api.Tlv;
using Sybedor.Api.Util;
using Xunit;
using static Sybedor.Api.Tests.CryptoTests;
using P = Sybedor.Api.Pinpad.Pinpad;
using S = Sybedor.Api.Pinpad.EMVStatusCodes;

namespace Sybedor.Api.Tests
{
    public class PinpadEmvTests
    {
        /// <summary>
        /// The same AID is expected in the card's common list and is passed to
        /// EmvInitialAppProcessing; Assert.Equal compares the arrays by content.
        /// </summary>
        private static readonly byte[] Aid = Hex("A0000000031010");

        /// <summary>
        /// Builds a one-entry terminal list labelled APP; match goes straight to EMVApplication. In
        /// the refusal test the short AID with 0 finds no common application, while 1 yields two.
        /// </summary>
        private static EMVApplication[] Apps(string aid, int match)
        {
            return new[] { new EMVApplication(Hex(aid), Encoding.ASCII.GetBytes("APP"), match) };
        }

        [Fact]
        public void EmvKernelRunsAContactTransactionOnlineToApproval()
        {
            PinpadDevice device;
            P pinpad = PinpadTests.Connect(out device);
            device.InsertSmartCard();
            // The card is powered in the main slot first so its ATR can be handed to
            // EmvATRValidation.
            pinpad.ScInit(P.SC_SLOT_MAIN, P.SC_VOLTAGE_5, P.SC_PROTOCOL_T0);
            AnswerToReset atr = new AnswerToReset(pinpad.ScCardPowerOn(P.SC_SLOT_MAIN));
            pinpad.EmvInit();
            EMVKernelInfo version = pinpad.EmvGetVersion();
            Assert.Equal("1.00", version.VersionName);
            Assert.Equal(new DateTime(2025, 3, 15), version.VersionDate);
            pinpad.EmvATRValidation(false, atr.GetData());
            Assert.Equal(S.EMV_SUCCESS, pinpad.EmvGetLastStatus());
            pinpad.EmvLoadAppList(0, false, Apps("A0000000031010", 0));
            EMVCommonApplications common = pinpad.EmvGetCommonAppList();
            Assert.Equal(S.EMV_APPLICATION_AVAILABLE, pinpad.EmvGetLastStatus());
            // The label that comes back is the card's CREDIT, not the APP given in the terminal
            // list.
            Assert.False(common.IsConfirmationRequired);
            Assert.Equal(Aid, common.Applications[0].AID);
            Assert.Equal("CREDIT", Encoding.ASCII.GetString(common.Applications[0].Label));
            pinpad.EmvInitialAppProcessing(Aid);
            // Amount is the EMV n12 value 000000010000, which is 10000 minor units. The floor
            // limit is 0x1388, which is 5000, so the amount is above it.
            pinpad.EmvSetDataAsBinary(EMVTags.TAG_AMOUNT_AUTHORISED_NUM, Hex("000000010000"));
            pinpad.EmvSetDataAsBinary(EMVTags.TAG_TERMINAL_FLOOR_LIMIT, Hex("00001388"));
            pinpad.EmvReadAppData(new[] { EMVTags.TAG_PAN, EMVTags.TAG_CARDHOLDER_NAME });
            Assert.Equal("CARDHOLDER/TEST", pinpad.EmvGetDataAsString(EMVTags.TAG_CARDHOLDER_NAME));
            // Loads public key index 0x92 with exponent 03; the same call with exponent 02 is
            // refused in the refusal test.
            pinpad.EmvLoadPublicKey(0x03, 0x92, 1, 1, new byte[128], Hex("03"));
            pinpad.EmvAuthentication(true);
            Assert.Equal(S.EMV_SUCCESS, pinpad.EmvGetLastStatus());
            pinpad.EmvProcessRestrictions();
            pinpad.EmvTerminalRisk(false);
            // The first query names plain offline PIN as the method. Once the PIN set as tag 0x99
            // is verified, the next query reports completion.
            pinpad.EmvGetAuthenticationMethod();
            Assert.Equal(S.EMV_OFFLINE_PIN_PLAIN, pinpad.EmvGetLastStatus());
            pinpad.EmvSetDataAsString(0x99, "1234");
            pinpad.EmvVerifyPinOffline();
            pinpad.EmvGetAuthenticationMethod();
            Assert.Equal(S.EMV_AUTH_COMPLETED, pinpad.EmvGetLastStatus());
            pinpad.EmvMakeTransactionDecision();
            Assert.Equal(S.EMV_TRANSACTION_ONLINE, pinpad.EmvGetLastStatus());
            // First GENERATE AC through CDOL1; a Cryptogram Information Data byte of 0x80 in 9F27
            // marks an ARQC.
            pinpad.EmvGenerateCertificate(P.EMV_CERTIFICATE_ARQC, P.EMV_RISK_CDOL_1);
            Assert.Equal(0x80, BerTlv.Find(pinpad.EmvGetTags(Hex("9F27")), EMVTags.TAG_CRYPT_INFO_DATA).GetValueInt());
            // Builds the ARPC the card will check: the first two ARQC bytes are XORed with the
            // response code 3030, and the result is 3DES-ECB encrypted with the card's data key.
            byte[] block = pinpad.EmvGetDataAsBinary(EMVTags.TAG_APP_CRYPTOGRAM);
            block[0] ^= 0x30;
            block[1] ^= 0x30;
            byte[] arpc = Crypto.Encrypt3DESECB(PinpadCardTests.DataKey, block);
            // 8A carries 2 bytes 3030; 91 carries 0x0A = 10 bytes, the 8-byte ARPC followed by
            // 3030.
            pinpad.EmvSetTags(Hex("8A023030 910A" + BitConverter.ToString(arpc).Replace("-", "") + "3030"));
            pinpad.EmvAuthenticateIssuer();
            Assert.Equal(S.EMV_SUCCESS, pinpad.EmvGetLastStatus());
            // The second GENERATE AC asks for a TC through CDOL2; approval comes before the kernel
            // is released.
            pinpad.EmvGenerateCertificate(P.EMV_CERTIFICATE_TC, P.EMV_RISK_CDOL_2);
            Assert.Equal(S.EMV_TRANSACTION_APPROVED, pinpad.EmvGetLastStatus());
            pinpad.EmvDeinitialise();
            pinpad.Dispose();
        }

        [Fact]
        public void EmvLastStatusNamesEachRefusal()
        {
            PinpadDevice device;
            P pinpad = PinpadTests.Connect(out device);
            // Before EmvInit, reading a tag returns null and the status is EMV_SYSTEM_ERROR.
            Assert.Null(pinpad.EmvGetDataAsBinary(EMVTags.TAG_PAN));
            Assert.Equal(S.EMV_SYSTEM_ERROR, pinpad.EmvGetLastStatus());
            pinpad.EmvInit();
            // This ATR, given while no card is inserted, is refused as EMV_INVALID_ATR.
            pinpad.EmvATRValidation(false, Hex("3B800180"));
            Assert.Equal(S.EMV_INVALID_ATR, pinpad.EmvGetLastStatus());
            device.InsertSmartCard();
            // The 4-byte AID with match 0 gives no common application, so selecting the full AID
            // afterwards fails with EMV_APPLICATION_NOT_FOUND.
            pinpad.EmvLoadAppList(0, false, Apps("A0000000", 0));
            Assert.Null(pinpad.EmvGetCommonAppList());
            Assert.Equal(S.EMV_NO_COMMON_APPLICATION, pinpad.EmvGetLastStatus());
            pinpad.EmvInitialAppProcessing(Aid);
            Assert.Equal(S.EMV_APPLICATION_NOT_FOUND, pinpad.EmvGetLastStatus());
            // With match 1 the same short AID selects two card applications, and the cardholder
            // must confirm a choice.
            pinpad.EmvLoadAppList(0, false, Apps("A0000000", 1));
            EMVCommonApplications both = pinpad.EmvGetCommonAppList();
            Assert.Equal(S.EMV_LIST_AVAILABLE, pinpad.EmvGetLastStatus());
            Assert.True(both.IsConfirmationRequired);
            Assert.Equal(2, both.Applications.Length);
            // The amount was never set in this session, so reading it gives null and
            // EMV_TAG_NOT_FOUND.
            Assert.Null(pinpad.EmvGetDataAsString(EMVTags.TAG_AMOUNT_AUTHORISED_NUM));
            Assert.Equal(S.EMV_TAG_NOT_FOUND, pinpad.EmvGetLastStatus());
            // No cardholder verification method is in progress, so setting a result and bypassing
            // are both refused.
            pinpad.EmvSetAuthenticationResult(P.EMV_AUTH_RESULT_SUCCESS);
            Assert.Equal(S.EMV_NO_CURRENT_METHOD, pinpad.EmvGetLastStatus());
            pinpad.EmvSetBypassMode(P.EMV_BYPASS_CURRENT_METHOD_MODE);
            Assert.Equal(S.EMV_NO_CURRENT_METHOD, pinpad.EmvGetLastStatus());
            // No issuer script was loaded through tags, so processing template 0x71 reports
            // EMV_NO_SCRIPT_LOADED.
            pinpad.EmvScriptProcessing(0x71);
            Assert.Equal(S.EMV_NO_SCRIPT_LOADED, pinpad.EmvGetLastStatus());
            pinpad.EmvLoadPublicKey(0x03, 0x92, 1, 1, new byte[128], Hex("02"));
            Assert.Equal(S.EMV_INVALID_KEY, pinpad.EmvGetLastStatus());
            // The key with exponent 02 was refused, so there is nothing under index 0x92 to
            // remove.
            pinpad.EmvRemovePublicKey(0x03, 0x92);
            Assert.Equal(S.EMV_NO_DATA_FOUND, pinpad.EmvGetLastStatus());
            pinpad.Dispose();
        }

        [Fact]
        public void EmvKernelKeepsWhatIsSetTagsTvrAndTsi()
        {
            PinpadDevice device;
            P pinpad = PinpadTests.Connect(out device);
            pinpad.EmvInit();
            // The label is stored as ASCIIZ with a maximum of 16; its length is reported as the 5
            // characters of LABEL.
            pinpad.EmvSetDataAsString(EMVTags.TAG_APP_LABEL, "LABEL");
            Assert.Equal("LABEL", pinpad.EmvGetDataAsString(EMVTags.TAG_APP_LABEL));
            EMVTagDetails details = pinpad.EmvGetDataDetails(EMVTags.TAG_APP_LABEL);
            Assert.Equal(EMVTagDetails.TAG_ASCIIZ, details.Type);
            Assert.Equal(16, details.MaxLength);
            Assert.Equal(5, details.Length);
            // Sets three TLVs: 9F1A and 5F2A with 2 bytes 0826 each, and 5F57 with 1 byte 20.
            // Asking for 9F1A, 5F2A and 9F02 returns only the two that are set.
            pinpad.EmvSetTags(Hex("9F1A020826 5F2A020826 5F570120"));
            Assert.Equal(Hex("9F1A020826 5F2A020826"), pinpad.EmvGetTags(Hex("9F1A 5F2A 9F02")));
            Assert.Equal(Hex("20"), pinpad.EmvGetDataAsBinary(EMVTags.TAG_ACCOUNT_TYPE));
            // The encrypted export puts the 4-byte value 0A0B0C0D in front of the requested TLVs
            // and encrypts with 3DES-CBC under key 1.
            Assert.Equal(Hex("0A0B0C0D 9F1A020826"), PinpadCardTests.Decrypt(pinpad.EmvGetTags3DESCBC(1, 0x0A0B0C0D, Hex("9F1A"))));
            // Byte 2, bit 7 gives 00 40 00 00 00. Bytes count from 1, and bits count from 1 at the
            // least significant end, so bit 7 is 0x40.
            pinpad.EmvUpdateTVR(2, 7, true);
            pinpad.EmvCheckTVR(2, 7);
            Assert.Equal(S.EMV_SUCCESS, pinpad.EmvGetLastStatus());
            Assert.Equal(Hex("0040000000"), pinpad.EmvGetDataAsBinary(EMVTags.TAG_TVR));
            pinpad.EmvUpdateTVR(2, 7, false);
            pinpad.EmvCheckTVR(2, 7);
            Assert.Equal(S.EMV_FAILURE, pinpad.EmvGetLastStatus());
            // TSI byte 1, bit 8 is 0x80 in the first of its two bytes.
            pinpad.EmvUpdateTSI(1, 8, true);
            Assert.Equal(Hex("8000"), pinpad.EmvGetDataAsBinary(EMVTags.TAG_TSI));
            // Byte 3 lies outside the 2-byte TSI, which gives EMV_DATA_FORMAT_ERROR.
            pinpad.EmvCheckTSI(3, 1);
            Assert.Equal(S.EMV_DATA_FORMAT_ERROR, pinpad.EmvGetLastStatus());
            pinpad.Dispose();
        }
    }
}
