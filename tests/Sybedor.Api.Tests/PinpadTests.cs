using System.Threading;
using PinpadStub;
using Sybedor.Api.IO;
using Sybedor.Api.Pinpad;
using Xunit;

namespace Sybedor.Api.Tests
{
    public class PinpadTests
    {
        internal static Pinpad.Pinpad Connect(out PinpadDevice device)
        {
            IInputStream input;
            IOutputStream output;
            device = PinpadDevice.Start(out input, out output);
            return new Pinpad.Pinpad(input, output);
        }

        [Fact]
        public void ConnectReadsTheDeviceInfoAndDisplaySize()
        {
            PinpadDevice device;
            Pinpad.Pinpad pinpad = Connect(out device);
            DeviceInfo info = pinpad.SysGetDeviceInfo();
            Assert.Equal(DeviceInfo.DEVICE_MPED400, info.DeviceType);
            Assert.Equal("0.0.0.2", info.FirmwareVersion);
            Assert.Equal("12345678", info.DeviceSerialNumber);
            Assert.Equal(128, pinpad.DisplayWidth);
            Pinpad.Pinpad.SetDebug(true);
            pinpad.SetRecvTimeout(2000);
            HardwareInfo hardware = pinpad.SysGetHardwareInfo();
            Pinpad.Pinpad.SetDebug(false);
            Assert.True(hardware.BatteryPercentage == 100 && hardware.PowerConnected && !hardware.BatteryLow && !hardware.Tampered);
            Assert.Equal(25, hardware.Temperature);
            Released released = new Released();
            pinpad.SetPinpadListener(released);
            pinpad.Dispose();
            Assert.True(released.Event.WaitOne(5000));
        }

        private class Released : Pinpad.Pinpad.PinpadListener
        {
            public readonly ManualResetEvent Event = new ManualResetEvent(false);

            public void OnPinpadRelease()
            {
                Event.Set();
            }
        }
    }
}
