// Part of the pinpad stand-in (a device stand-in, not the real pinpad): command group 0x35 display and keypad.
namespace PinpadStub
{
    public partial class PinpadDevice
    {
        private byte[] HandleDisplay(byte[] data)
        {
            throw new DeviceError(ERROR_INVALID_COMMAND);
        }
    }
}
