// Part of the pinpad stand-in (a device stand-in, not the real pinpad): command group 0x39 RF reader.
namespace PinpadStub
{
    public partial class PinpadDevice
    {
        private byte[] HandleRf(byte[] data)
        {
            throw new DeviceError(ERROR_INVALID_COMMAND);
        }
    }
}
