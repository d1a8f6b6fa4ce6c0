/*
 * Connect starts a simulated pinpad device and builds a Pinpad over the stream pair it returns;
 * the other pinpad test classes use it the same way. These tests read device and hardware info,
 * check that Dispose calls the registered PinpadListener, and check that debug mode logs each
 * packet through Log. The class is in the Log xUnit collection, whose classes do not run in
 * parallel, because it replaces the global logger.
 */
using System.Threading;
using PinpadStub;
using Sybedor.Api.IO;
using Sybedor.Api.Pinpad;
using Sybedor.Api.Util;
using Xunit;

namespace Sybedor.Api.Tests
{
    [Collection("Log")]
    public class PinpadTests
    {
        /// <summary>
        /// Each test disposes the Pinpad returned here at its end.
        /// </summary>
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
            // The display width is known right after construction, without a separate query.
            Assert.Equal(128, pinpad.DisplayWidth);
            pinpad.SetRecvTimeout(2000);
            HardwareInfo hardware = pinpad.SysGetHardwareInfo();
            Assert.True(hardware.BatteryPercentage == 100 && hardware.PowerConnected && !hardware.BatteryLow && !hardware.Tampered);
            Assert.Equal(25, hardware.Temperature);
            Released released = new Released();
            // The listener is registered just before Dispose; the test waits up to 5 seconds for
            // OnPinpadRelease rather than assuming it has already run.
            pinpad.SetPinpadListener(released);
            pinpad.Dispose();
            Assert.True(released.Event.WaitOne(5000));
        }

        [Fact]
        public void DebugLogsEachPacketSentAndReceived()
        {
            PinpadDevice device;
            Pinpad.Pinpad pinpad = Connect(out device);
            LogTests.Collector collector = new LogTests.Collector();
            Log.SetLogger(collector);
            // Debug is static, so it is switched off and the logger cleared before Dispose; later
            // tests then log nothing into this collector.
            Pinpad.Pinpad.SetDebug(true);
            pinpad.SysGetHardwareInfo();
            Pinpad.Pinpad.SetDebug(false);
            Log.SetLogger(null);
            pinpad.Dispose();
            lock (collector.Lines)
            {
                // The packet written for SysGetHardwareInfo begins 3E 36 00 00 01 0A, and the
                // reply begins 3E 00 00.
                Assert.Contains(collector.Lines, l => l.Contains(" <D> Pinpad::WritePacket: 3E 36 00 00 01 0A "));
                Assert.Contains(collector.Lines, l => l.Contains(" <D> Pinpad::Receive: 3E 00 00 "));
            }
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
