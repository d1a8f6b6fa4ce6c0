// Part of the pinpad stand-in (a device stand-in, not the real pinpad): command group 0x37 EMV kernel.
namespace PinpadStub
{
    public partial class PinpadDevice
    {
        private byte[] HandleEmv(byte[] data)
        {
            throw new DeviceError(ERROR_INVALID_COMMAND);
        }
    }
}
