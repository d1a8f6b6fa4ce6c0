/*
 * A contactless card type for ST SRI chips. Initialize sets the block size, and Deinitialize keeps
 * polling the card until it stops answering.
 */
namespace Sybedor.Api.RFID
{
    /// <summary>
    /// An ST SRI card (SRI512, SRIX4K and the like).
    /// </summary>
    public class STSRICard : ContactlessCard
    {
        private const int SRI_GET_UID = 0x0B;

        public STSRICard(RC663 module) : base(module)
        {
        }

        public override bool Deinitialize()
        {
            try
            {
                // Sends the UID command every 500 ms. The loop ends only when TransmitCard throws
                // RFIDException, which counts as success; any other exception propagates to the
                // caller.
                while (true)
                {
                    mModule.TransmitCard(channel, new byte[] { SRI_GET_UID });
                    System.Threading.Thread.Sleep(500);
                }
            }
            catch (RFIDException)
            {
                return true;
            }
        }

        public override bool Initialize()
        {
            blockSize = 4; // SRI blocks are 4 bytes
            return true;
        }
    }
}
