// Part of the pinpad stand-in (a device stand-in, not the real pinpad): command group 0x32 CA and DUKPT.
namespace PinpadStub
{
    public partial class PinpadDevice
    {
        private byte[] HandleCa(byte[] data)
        {
            throw new DeviceError(ERROR_INVALID_COMMAND);
        }
    }
}
