// Part of the pinpad stand-in (a device stand-in, not the real pinpad): command group 0x33 smart card.
namespace PinpadStub
{
    public partial class PinpadDevice
    {
        private byte[] HandleSmartCard(byte[] data)
        {
            throw new DeviceError(ERROR_INVALID_COMMAND);
        }
    }
}
