namespace PinpadDemo
{
    using System;
    using System.Threading;
    using Sybedor.Api.Pinpad;

    /// <summary>
    /// One EMV2 payment on the pinpad: starts the transaction with the amount, passes the pinpad's
    /// messages and its online authorisation request on to the window, answers the request as the
    /// person decides, and ends approved or with a TransactionException telling how it ended.
    /// </summary>
    internal class Payment : Pinpad.Emv2Listener
    {
        private const int Timeout = 60;

        private readonly Pinpad pinpad;
        private readonly Action<int> showMessage;
        private readonly Action onlineRequest;
        private readonly ManualResetEvent finished = new ManualResetEvent(false);
        private volatile bool canceled;
        private int result;

        public Payment(Pinpad pinpad, Action<int> showMessage, Action onlineRequest)
        {
            this.pinpad = pinpad;
            this.showMessage = showMessage;
            this.onlineRequest = onlineRequest;
        }

        /// <summary>Runs the payment of the amount and waits until the pinpad finishes it.</summary>
        public void Run(decimal amount)
        {
            string digits = decimal.Round(amount * 100).ToString("000000000000");
            byte[] tag = new byte[] { 0x9F, 0x02, 0x06, 0, 0, 0, 0, 0, 0 };
            for (int i = 0; i < 6; i++)
            {
                tag[3 + i] = Convert.ToByte(digits.Substring(i * 2, 2), 16);
            }
            pinpad.SetEmv2Listener(this);
            pinpad.Emv2Initialize();
            pinpad.Emv2StartTransaction(Pinpad.EMV2_INTERFACE_CONTACTLESS, 0, tag, Timeout);
            if (!finished.WaitOne((Timeout + 10) * 1000))
            {
                throw new TransactionAbortedException("The pinpad did not finish the payment");
            }
            switch (result)
            {
                case Pinpad.EMV2_RESULT_APPROVED:
                    return;
                case Pinpad.EMV2_RESULT_DECLINED:
                    throw new TransactionDeniedException("Payment denied");
                case Pinpad.EMV2_RESULT_ABORTED:
                    if (canceled)
                    {
                        throw new TransactionCanceledException("Payment canceled");
                    }
                    throw new TransactionAbortedException("Payment aborted");
                default:
                    throw new TransactionAbortedException("Payment aborted (result " + result.ToString("X4") + ")");
            }
        }

        /// <summary>Answers the online authorisation request: approved (8A "00") or declined (8A "05").</summary>
        public void Answer(bool approve)
        {
            pinpad.Emv2SetOnlineResult(new byte[] { 0x8A, 0x02, 0x30, (byte)(approve ? 0x30 : 0x35) });
        }

        public void Cancel()
        {
            canceled = true;
            pinpad.Emv2CancelTransaction();
        }

        public void OnOnlineAuthorisationRequest(Pinpad pinpad, byte[] data)
        {
            onlineRequest();
        }

        public void OnUpdateUserInterface(Pinpad pinpad, int message, int status, int hold)
        {
            showMessage(message);
        }

        public void OnTransactionFinish(Pinpad pinpad, byte[] data)
        {
            result = ((data[0] & 0xFF) << 8) | (data[1] & 0xFF);
            finished.Set();
        }
    }
}
