/*
 * Tests PIN entry on the simulated pinpad: EnterPin feeds keypad digits to the device, and the
 * captured PIN is either presented to the inserted card offline or returned online as an encrypted
 * ISO 9564 format 0 block. Asynchronous entry reports back through a PINEntryCompleteListener. Its
 * callback stores the error code and then sets a wait handle, which the test waits on for up to 5
 * seconds before reading the code.
 */
using System.Threading;
using PinpadStub;
using Sybedor.Api.Util;
using Xunit;

namespace Sybedor.Api.Tests
{
    public class PinpadPinTests
    {
        /// <summary>
        /// ErrorCode starts at -2, a value no assertion expects, so a completion that never arrives
        /// cannot be mistaken for success (0) or a known error.
        /// </summary>
        private class Completed : Pinpad.Pinpad.PINEntryCompleteListener
        {
            public readonly ManualResetEvent Event = new ManualResetEvent(false);
            public int ErrorCode = -2;

            public void OnPINEntryComplete(int errorCode)
            {
                // The code is stored before Event is set, so a thread woken by WaitOne reads the
                // final value.
                ErrorCode = errorCode;
                Event.Set();
            }
        }

        [Fact]
        public void EnteredPinIsVerifiedOfflineAndEncryptedOnline()
        {
            PinpadDevice device;
            Pinpad.Pinpad pinpad = PinpadTests.Connect(out device);
            PinpadDisplayTests.Recordings(device);
            device.InsertSmartCard();
            device.EnterPin("1234");
            pinpad.UiEnterPin(0, 0, 5, '*', "Enter PIN");
            // 9000 is the ISO 7816 success status word. The wrong PIN gives 63C2, a failed
            // verification with 2 tries left.
            Assert.Equal(0x9000, pinpad.UiVerifyPINOffline(false));
            device.EnterPin("9999");
            Assert.Equal(0x63C2, pinpad.UiVerifyPINOffline(true));

            byte[] pinKey = CryptoTests.Hex("0123456789ABCDEF FEDCBA9876543210");
            // The PIN key reaches slot KEY_PIN encrypted under the factory KEK in ECB; the test
            // keeps the clear key so it can decrypt the returned block.
            pinpad.CryptoExchangeECBKey(0x01, Pinpad.Pinpad.KEY_PIN, 0x00, 1, Crypto.Encrypt3DESECB(PinpadCryptoTests.FactoryKek, pinKey));
            // Five digits, so the length nibble of the expected block is 5: 0 5 43215 followed by
            // nine F.
            device.EnterPin("43215");
            pinpad.UiEnterPin(true);
            byte[] block = pinpad.UiVerifyPINOnline(0, Pinpad.Pinpad.ISO0, new byte[16], Pinpad.Pinpad.KEY_PIN, System.Text.Encoding.ASCII.GetBytes("4111111111111111"));
            // ISO 9564 format 0: 0 L PIN F..F XOR 0000 and the 12 PAN digits before the check digit
            Assert.Equal(CryptoTests.Hex("0543215FFFFFFFFF"), CryptoTests.Xor(Crypto.Decrypt3DESECB(pinKey, block), CryptoTests.Hex("0000111111111111")));
            pinpad.Dispose();
        }

        [Fact]
        public void AsyncPinEntryCompletesIsCancelledOrFails()
        {
            PinpadDevice device;
            Pinpad.Pinpad pinpad = PinpadTests.Connect(out device);
            PinpadDisplayTests.Recordings(device);
            Completed done = new Completed();
            pinpad.UiEnterPinAsync(0, 0, 30, '*', "Enter PIN", done);
            device.EnterPin("1234");
            Assert.True(done.Event.WaitOne(5000));
            Assert.Equal(0, done.ErrorCode);

            Completed cancelled = new Completed();
            pinpad.UiEnterPinAsync(0, 0, 30, '*', "Enter PIN", cancelled);
            pinpad.UiEnterPINCancel();
            Assert.True(cancelled.Event.WaitOne(5000));
            Assert.Equal(Pinpad.Pinpad.ERROR_CANCEL, cancelled.ErrorCode);

            Completed failed = new Completed();
            // This overload takes a minimum of 4 and a maximum of 6 digits, so entering only 2
            // ends with ERROR_NO_PIN_DATA.
            pinpad.UiEnterPinAsync(0, 0, 30, '*', 4, 6, "Enter PIN", failed);
            device.EnterPin("12");
            Assert.True(failed.Event.WaitOne(5000));
            Assert.Equal(Pinpad.Pinpad.ERROR_NO_PIN_DATA, failed.ErrorCode);
            pinpad.Dispose();
        }

        [Fact]
        public void AsyncPinEntryWithEqualMinAndMaxTakesExactlyThatManyDigits()
        {
            PinpadDevice device;
            Pinpad.Pinpad pinpad = PinpadTests.Connect(out device);
            PinpadDisplayTests.Recordings(device);
            device.InsertSmartCard();
            Completed done = new Completed();
            // With minimum and maximum both 4, only 1234 of the seven digits keyed is kept. The
            // card then accepts it as its PIN.
            pinpad.UiEnterPinAsync(0, 0, 30, '*', 4, 4, "Votre code", done);
            device.EnterPin("1234567");
            Assert.True(done.Event.WaitOne(5000));
            Assert.Equal(0, done.ErrorCode);
            Assert.Equal(0x9000, pinpad.UiVerifyPINOffline(false));
            pinpad.Dispose();
        }
    }
}
