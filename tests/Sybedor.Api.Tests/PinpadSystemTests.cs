/*
 * Exercises system commands on the simulated pinpad: the clock, sound and LEDs, restarts and
 * firmware updates seen through the counter, and power-off. A refused flash write arrives as a
 * PinpadException carrying the device's error code and text.
 */
using System;
using System.IO;
using PinpadStub;
using Sybedor.Api.Pinpad;
using Xunit;

namespace Sybedor.Api.Tests
{
    public class PinpadSystemTests
    {
        [Fact]
        public void SystemControlKeepsTheDateCountsRestartsAndTurnsOff()
        {
            PinpadDevice device;
            Pinpad.Pinpad pinpad = PinpadTests.Connect(out device);
            PinpadDisplayTests.Recordings(device);
            pinpad.SysSetDate(new DateTime(2031, 5, 6, 7, 8, 9));
            // The clock keeps running after it is set, so up to 5 seconds past the set time is
            // accepted.
            Assert.InRange(pinpad.SysGetDate(), new DateTime(2031, 5, 6, 7, 8, 9), new DateTime(2031, 5, 6, 7, 8, 14));
            pinpad.SysBeep(2000, 100, 60);
            pinpad.SysLEDControl(1, new byte[] { 1, 10, 0, 10 });
            pinpad.SysStatusLine(true);
            pinpad.SysMelody(new byte[] { 0x40, 0x08, 0x42, 0x08 });
            pinpad.SysEnableEvents(Pinpad.Pinpad.ENABLE_MAGNETIC_CARD | Pinpad.Pinpad.ENABLE_SMART_CARD);

            // Two restarts and one firmware update raise the counter by 3.
            int boots = pinpad.SysGetCounter();
            pinpad.SysRestart();
            pinpad.SysRestart(300);
            pinpad.SysUpdateFirmware(new byte[600]);
            Assert.Equal(boots + 3, pinpad.SysGetCounter());

            // With a 300 ms receive timeout, a command sent after SysTurnOff gets no reply and
            // fails with IOException.
            pinpad.SetRecvTimeout(300);
            pinpad.SysTurnOff();
            IOException timeout = Assert.Throws<IOException>(() => pinpad.SysGetCounter());
            Assert.Equal("Operation timeout expired", timeout.Message);
            pinpad.Dispose();
        }

        [Fact]
        public void ARefusedCommandIsAPinpadExceptionWithItsText()
        {
            PinpadDevice device;
            Pinpad.Pinpad pinpad = PinpadTests.Connect(out device);
            // After the erase, 3 bytes go to 0x4010 through 0x4012. Writing again at 0x4012
            // overlaps that range and is refused with ERROR_FLASH.
            pinpad.SysEraseFlashPage(0x4000);
            pinpad.SysWriteFlashPage(0x4010, new byte[] { 1, 2, 3 });
            PinpadException refused = Assert.Throws<PinpadException>(() => pinpad.SysWriteFlashPage(0x4012, new byte[] { 5 }));
            Assert.Equal(Pinpad.Pinpad.ERROR_FLASH, refused.ErrorCode);
            Assert.Equal("General in flash commands", refused.Message);
            pinpad.Dispose();
        }
    }
}
