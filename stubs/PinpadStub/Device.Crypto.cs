// Part of the pinpad stand-in (a device stand-in, not the real pinpad): command group 0x31 crypto.
namespace PinpadStub
{
    public partial class PinpadDevice
    {
        private byte[] HandleCrypto(byte[] data)
        {
            throw new DeviceError(ERROR_INVALID_COMMAND);
        }
    }
}
