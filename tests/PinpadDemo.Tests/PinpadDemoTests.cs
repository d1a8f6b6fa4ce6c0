namespace PinpadDemo.Tests
{
    using System;
    using System.Drawing;
    using System.IO;
    using PinpadStub;
    using Sybedor.Api.IO;
    using Sybedor.Api.Pinpad;
    using Xunit;

    public class PinpadDemoTests : IDisposable
    {
        private readonly PinpadDevice device;
        private readonly Stream fromDevice;
        private readonly Pinpad pinpad;

        /// <summary>Joins the demo's SerialStreams to the stand-in's streams and makes the Pinpad, as the window does.</summary>
        public PinpadDemoTests()
        {
            IInputStream input;
            IOutputStream output;
            device = PinpadDevice.Start(out input, out output);
            fromDevice = (Stream)input;
            SerialStreams streams = new SerialStreams(fromDevice, (Stream)output);
            // One SerialStreams object serves as both the input and the output of the Pinpad.
            pinpad = new Pinpad(streams, streams);
        }

        public void Dispose()
        {
            pinpad.Dispose();
            fromDevice.Close();
        }

        [Fact]
        public void ConnectsAndDescribesThePinpad()
        {
            Assert.Equal("PINPAD STUB, FW MPED400 0.0.0.2, serial number 12345678, screen 128x128", MainForm.Describe(pinpad));
        }

        [Fact]
        public void ShowsAnImageScaledAndInBlackAndWhiteWithAndWithoutDither()
        {
            // A new directory per run keeps one run from reading another's screen.pbm.
            device.OutputDirectory = Path.Combine(Path.GetTempPath(), "pinpad-demo-tests-" + Guid.NewGuid());
            int[] black = new int[2];
            using (Bitmap image = new Bitmap(64, 32))
            {
                for (int x = 0; x < 64; x++)
                {
                    for (int y = 0; y < 32; y++)
                    {
                        // A horizontal grey ramp: column x gets level x*4, from 0 at the left to
                        // 252 at x = 63, the same in every row.
                        image.SetPixel(x, y, Color.FromArgb(x * 4, x * 4, x * 4));
                    }
                }
                foreach (bool dither in new[] { false, true })
                {
                    MainForm.Display(pinpad, image, dither);
                    int[] expected;
                    // The expected pixels come from the same scaling to the 128x128 screen and the
                    // same monochrome conversion, so the test checks what reaches the device
                    // rather than a fixed picture.
                    using (Bitmap scaled = new Bitmap(image, 128, 128))
                    {
                        expected = ImageHelper.GetMonochromeData(scaled, dither);
                    }
                    string[] screen = File.ReadAllText(Path.Combine(device.OutputDirectory, "screen.pbm")).Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    // Plain PBM: magic P1, width, height, then one token per pixel, row by row,
                    // with 1 for black.
                    Assert.Equal(new[] { "P1", "128", "128" }, new[] { screen[0], screen[1], screen[2] });
                    for (int i = 0; i < expected.Length; i++)
                    {
                        // Only the RGB bits are compared, so a pixel is black exactly when its
                        // colour, alpha ignored, is 0.
                        Assert.Equal((expected[i] & 0xFFFFFF) == 0 ? "1" : "0", screen[3 + i]);
                        black[dither ? 1 : 0] += screen[3 + i] == "1" ? 1 : 0;
                    }
                }
            }
            // 128 * 8 is eight full columns of 128 pixels.
            Assert.InRange(black[0], 1, 128 * 8); // only the darkest columns are black without dither
            // With 16384 pixels this range is 5461 to 10922.
            Assert.InRange(black[1], 128 * 128 / 3, 128 * 128 * 2 / 3); // dithering makes about half of a gradient black
            Directory.Delete(device.OutputDirectory, true);
        }

        [Theory]
        [InlineData("approve", null)]
        [InlineData("decline", typeof(TransactionDeniedException))]
        [InlineData("cancel", typeof(TransactionCanceledException))]
        [InlineData("abort", typeof(TransactionAbortedException))]
        public void PaymentIsApprovedDeniedCanceledOrAborted(string answer, Type expected)
        {
            // Set to null first because the lambda below uses payment, and C# needs the variable
            // definitely assigned before a lambda can capture it.
            Payment payment = null;
            payment = new Payment(pinpad, message => { }, () =>
            {
                switch (answer)
                {
                    case "approve": payment.Answer(true); break;
                    case "decline": payment.Answer(false); break;
                    case "cancel": payment.Cancel(); break;
                    default: pinpad.Emv2CancelTransaction(); break; // aborted on the pinpad's side
                }
            });
            // Record.Exception gives null when Run returns; the exact type is compared, so a
            // subclass of the expected exception would fail.
            Exception e = Record.Exception(() => payment.Run(12.34m));
            Assert.Equal(expected, e == null ? null : e.GetType());
            // Tag 9F02 with length 6 holds 12.34 as the BCD digits 000000001234, and it is
            // expected after every outcome, not only approval.
            Assert.Equal(new byte[] { 0x9F, 0x02, 0x06, 0, 0, 0, 0, 0x12, 0x34 }, pinpad.Emv2GetTagsPlain(new byte[] { 0x9F, 0x02 }));
        }
    }
}
