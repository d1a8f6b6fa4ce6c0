// Part of the pinpad stand-in (a device stand-in, not the real pinpad): command group 0x34 magnetic card.
namespace PinpadStub
{
    public partial class PinpadDevice
    {
        private byte[] HandleMagstripe(byte[] data)
        {
            throw new DeviceError(ERROR_INVALID_COMMAND);
        }
    }
}
