/*
 * Tests the pinpad's EMV2 transaction flow on a pinpad connected to a PinpadDevice through
 * PinpadTests.Connect. A Listener receives the online-authorisation, user-interface and finish
 * callbacks. Start registers a listener and begins a contactless transaction carrying tag 9F02,
 * and Result waits for the finish callback and reads its two-byte result code. Leaving Answer null
 * means the online callback sends nothing, so the transaction stays open until it is cancelled or
 * its timeout runs out. Enciphered recomputes the DUKPT data key from the KSN in tag DF13 to check
 * encrypted replies, and the last test checks the configuration versions that Emv2GetInfo reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PinpadStub;
using Sybedor.Api.Pinpad;
using Sybedor.Api.Tlv;
using Sybedor.Api.Util;
using Xunit;
using static Sybedor.Api.Tests.CryptoTests;

namespace Sybedor.Api.Tests
{
    public class Emv2Tests
    {
        /// <summary>
        /// Collects the EMV2 callbacks, which can arrive on a thread other than the test's. The two
        /// events let the test block until the online request or the finish has come. Messages is
        /// locked both where it is written and where it is read.
        /// </summary>
        private class Listener : Pinpad.Pinpad.Emv2Listener
        {
            public readonly List<int> Messages = new List<int>();
            public readonly ManualResetEvent Online = new ManualResetEvent(false);
            public readonly ManualResetEvent Finished = new ManualResetEvent(false);
            /// <summary>
            /// Set before the transaction starts and handed back to the pinpad from inside the
            /// online callback. A null value sends nothing.
            /// </summary>
            public byte[] Answer;
            public byte[] OnlineData;
            public byte[] FinishData;

            public void OnOnlineAuthorisationRequest(Pinpad.Pinpad pinpad, byte[] data)
            {
                OnlineData = data;
                if (Answer != null)
                {
                    pinpad.Emv2SetOnlineResult(Answer);
                }
                // Set only after OnlineData is stored and any answer is handed over, so a test
                // woken by it sees both done.
                Online.Set();
            }

            public void OnUpdateUserInterface(Pinpad.Pinpad pinpad, int message, int status, int hold)
            {
                lock (Messages) Messages.Add(message);
            }

            public void OnTransactionFinish(Pinpad.Pinpad pinpad, byte[] data)
            {
                FinishData = data;
                Finished.Set();
            }

            /// <summary>
            /// Polls under the lock for up to 5000 ms rather than checking once, so a message added
            /// on the callback thread after this call still counts. It returns false if the message
            /// never came.
            /// </summary>
            public bool Showed(int message)
            {
                return SpinWait.SpinUntil(() => { lock (Messages) return Messages.Contains(message); }, 5000);
            }
        }

        /// <summary>
        /// Registers the new listener before starting, so this transaction's callbacks reach it and
        /// not an earlier one. The amount is tag 9F02 with a 6-byte value. The timeout is passed
        /// straight through; with 1 and no answer, the transaction is expected to end aborted.
        /// </summary>
        private static Listener Start(Pinpad.Pinpad pinpad, byte[] answer, int timeout)
        {
            Listener listener = new Listener { Answer = answer };
            pinpad.SetEmv2Listener(listener);
            pinpad.Emv2StartTransaction(Pinpad.Pinpad.EMV2_INTERFACE_CONTACTLESS, 0, Hex("9F02 06 000000001234"), timeout);
            return listener;
        }

        /// <summary>
        /// Waits up to 5000 ms for the finish callback, then reads the first two bytes of its data
        /// big-endian. For example, bytes 00 01 give 0x0001.
        /// </summary>
        private static int Result(Listener listener)
        {
            Assert.True(listener.Finished.WaitOne(5000));
            return (listener.FinishData[0] << 8) | listener.FinishData[1];
        }

        /// <summary>
        /// An answered transaction ends approved, and the online data carries the amount and tag
        /// 5A. The same tags can then be fetched plain, encrypted, and as track data.
        /// </summary>
        [Fact]
        public void ApprovedTransactionHandsOverTheCardTags()
        {
            PinpadDevice device;
            Pinpad.Pinpad pinpad = PinpadTests.Connect(out device);
            pinpad.Emv2Initialize();
            Listener listener = Start(pinpad, Hex("8A 02 3030"), 30);
            Assert.Equal(Pinpad.Pinpad.EMV2_RESULT_APPROVED, Result(listener));
            Assert.Equal(0x1234, BerTlv.Find(listener.OnlineData, 0x9F02).GetValueInt());
            Assert.NotNull(BerTlv.Find(listener.OnlineData, 0x5A));
            Assert.True(listener.Showed(Pinpad.Pinpad.EMV2_MESSAGE_UI_PRESENT_CARD));
            Assert.True(listener.Showed(Pinpad.Pinpad.EMV2_MESSAGE_UI_APPROVED));

            byte[] plain = pinpad.Emv2GetTagsPlain(Hex("9F02 5A"));
            // ToByteArray includes the tag and the length byte, so the whole encoded item is
            // compared against the amount sent at the start.
            Assert.Equal(Hex("9F02 06 000000001234"), BerTlv.Find(plain, 0x9F02).ToByteArray());
            Assert.Equal(BerTlv.Find(listener.OnlineData, 0x5A).ToByteArray(), BerTlv.Find(plain, 0x5A).ToByteArray());

            // Rounds the plain TLV length up to a multiple of the 8-byte 3DES block, leaving zeros
            // at the end. For example, 21 bytes give 24.
            byte[] padded = new byte[(plain.Length + 7) / 8 * 8];
            plain.CopyTo(padded, 0);
            // The encrypted reply is expected to hold the zero-padded plain tags, enciphered under
            // the DUKPT data key and wrapped in tag DF12.
            Enciphered(0xDF12, padded, pinpad.Еmv2GetTagsEncrypted(Hex("9F02 5A"), 0, 0, 0, 1));
            // The trailing zero byte turns the 39 track characters into 40 bytes, a whole number
            // of 8-byte blocks, so no further padding is needed before comparing with tag DF06.
            byte[] track = System.Text.Encoding.ASCII.GetBytes(";4761739001010010=25122011143804400000?\0");
            Enciphered(0xDF06, track, pinpad.Emv2GetTrackData(0, 0));
            pinpad.Emv2Deinitialise();
            pinpad.Dispose();
        }

        /// <summary>Checks that the reply holds the data enciphered with the DUKPT data key of its KSN (DF13).</summary>
        private static void Enciphered(int tag, byte[] plain, byte[] reply)
        {
            // Skips the first three bytes of the DF13 item, its two tag bytes and one length byte,
            // leaving only the KSN value.
            byte[] ksn = BerTlv.Find(reply, 0xDF13).ToByteArray().Skip(3).ToArray();
            // Derives the IPEK from the fixed base key and this KSN, then derives the data key
            // from the KSN and that IPEK.
            byte[] key = Crypto.CalculateDataKey(ksn, Crypto.CalculateIPEK(Hex("0123456789ABCDEFFEDCBA9876543210"), ksn));
            // Compares whole TLV encodings, so the tag and length must match as well as the
            // ciphertext.
            Assert.Equal(new BerTlv(tag, Crypto.Encrypt3DESCBC(key, plain)).ToByteArray(), BerTlv.Find(reply, tag).ToByteArray());
        }

        /// <summary>
        /// Covers the other three endings on one initialised pinpad: a declining answer, a cancel
        /// while the pinpad waits for an answer, and no answer with timeout 1. The last two both
        /// end aborted, and each transaction is waited for before the next starts.
        /// </summary>
        [Fact]
        public void DeclinedCancelledAndTimedOutTransactions()
        {
            PinpadDevice device;
            Pinpad.Pinpad pinpad = PinpadTests.Connect(out device);
            pinpad.Emv2Initialize();
            Listener declined = Start(pinpad, Hex("8A 02 3035"), 30);
            Assert.Equal(Pinpad.Pinpad.EMV2_RESULT_DECLINED, Result(declined));
            Assert.True(declined.Showed(Pinpad.Pinpad.EMV2_MESSAGE_UI_DECLINED));

            Listener cancelled = Start(pinpad, null, 30);
            // The cancel is sent only after the online request has arrived, so it meets a
            // transaction that is waiting for its answer.
            Assert.True(cancelled.Online.WaitOne(5000));
            pinpad.Emv2CancelTransaction();
            Assert.Equal(Pinpad.Pinpad.EMV2_RESULT_ABORTED, Result(cancelled));

            Listener unanswered = Start(pinpad, null, 1);
            Assert.Equal(Pinpad.Pinpad.EMV2_RESULT_ABORTED, Result(unanswered));
            pinpad.Dispose();
        }

        [Fact]
        public void LoadedConfigurationVersionsComeBackThroughGetInfo()
        {
            PinpadDevice device;
            Pinpad.Pinpad pinpad = PinpadTests.Connect(out device);
            Assert.Throws<ArgumentException>(() => pinpad.Emv2GetInfo()); // C1 is mandatory

            // A contactless load with DF01 value 07 sets both the general and the contactless
            // configuration version to 7 and leaves the other versions at 0. The kernel version is
            // reported as 0x0100.
            pinpad.Emv2LoadContactlessConfiguration(Hex("DF01 01 07 9F1A 02 0978"));
            EMV2Info info = pinpad.Emv2GetInfo();
            Assert.Equal(7, info.ConfigurationVersion);
            Assert.Equal(7, info.ContactlessConfigurationVersion);
            Assert.Equal(0, info.ContactConfigurationVersion);
            Assert.Equal(0, info.ContactlessCAPKVersion);
            Assert.Equal(0, info.ContactCAPKVersion);
            Assert.Equal(0x0100, info.EmvKernelVersion);

            // The buffer is sized to fit exactly: DF01 02 0102 takes 5 bytes, the DF02 header with
            // its two-byte long-form length takes 5, and the value 0x024E takes 590 zero bytes,
            // 600 in all.
            byte[] contact = new byte[600];
            Hex("DF01 02 0102 DF02 82 024E").CopyTo(contact, 0);
            pinpad.Emv2LoadContactConfiguration(contact);
            pinpad.Emv2LoadContactCAPK(Hex("DF01 01 09"));
            info = pinpad.Emv2GetInfo();
            // The two-byte version 0102 comes back as 0x0102. Loading contact data and a contact
            // CAPK leaves the contactless CAPK version at 0.
            Assert.Equal(0x0102, info.ContactConfigurationVersion);
            Assert.Equal(9, info.ContactCAPKVersion);
            Assert.Equal(0, info.ContactlessCAPKVersion);
            pinpad.Dispose();
        }
    }
}
