// Part of the pinpad stand-in (a device stand-in, not the real pinpad): command group 0x3E EMV2 transactions.
namespace PinpadStub
{
    public partial class PinpadDevice
    {
        private byte[] HandleEmv2(byte[] data)
        {
            throw new DeviceError(ERROR_INVALID_COMMAND);
        }
    }
}
