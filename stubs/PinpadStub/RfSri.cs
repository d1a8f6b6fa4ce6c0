// Part of the pinpad stand-in (a device stand-in, not the real pinpad): an ST SRI tag answering the
// frames STSRICard builds.
namespace PinpadStub
{
    public partial class PinpadDevice
    {
        /// <summary>An ST SRI tag: detected with its 8-byte UID, which it also answers to Get UID (0x0B).</summary>
        private class RfSriTag : RfCard
        {
            private readonly byte[] mUid = { 0x10, 0x32, 0x54, 0x76, 0x98, 0x33, 0x02, 0xD0 };

            public override int Channel => RC663_CHANNEL_STSRI;

            public override byte[] Detect()
            {
                return (byte[])mUid.Clone();
            }

            public override byte[] Transceive(byte[] frame)
            {
                if (frame[0] != 0x0B)
                {
                    throw new DeviceError(RF_CARD_ERROR);
                }
                return (byte[])mUid.Clone();
            }
        }
    }
}
