/*
 * Runs the TouchChip biometric class against a simulated module through a small subclass whose
 * Transmit forwards each request and returns the module's reply. Before each call that scans, a
 * named finger is placed on the module. Enrolment stores the finger in the next free slot, and the
 * tests then verify checks, slot listing and deletion, template transfer between modules,
 * status-to-exception mapping, and image retrieval in ANSI and ISO formats.
 */
using System;
using System.Collections.Generic;
using Sybedor.Api.Biometric;
using TouchChipStub;
using Xunit;

namespace Sybedor.Api.Tests
{
    public class TouchChipTests
    {
        // The caller's subclass from the README example: Transmit sends to the module and returns its reply.
        class Fingerprint : TouchChip
        {
            private readonly TouchChipModule module;
            public Fingerprint(TouchChipModule module) { this.module = module; }
            protected override byte[] Transmit(byte[] input) { return module.Transmit(input); }
        }

        [Fact]
        public void EnrolThenCheckFindsThePlacedFinger()
        {
            // The README example, unchanged.
            TouchChipModule module = new TouchChipModule();
            Fingerprint chip = new Fingerprint(module);
            module.PlaceFinger("Alice, right index");
            // On an empty module the first enrolment gets slot 1. The check then matches the same
            // placed finger and returns the stored identity, not the finger's name.
            int slot = chip.EnrolIdentity("Alice");
            TouchChip.Identity who = chip.CheckIdentity();
            Console.WriteLine(who); // Identity [slot=1,identity=Alice]

            Assert.Equal(1, slot);
            Assert.Equal(1, who.GetSlot());
            Assert.Equal("Alice", who.GetIdentityAsString());
        }

        [Fact]
        public void SlotsAreListedDeletedAndWiped()
        {
            TouchChipModule module = new TouchChipModule();
            Fingerprint chip = new Fingerprint(module);
            // Three enrolments fill slots 1, 2 and 3 in order.
            foreach (string name in new[] { "Alice", "Bob", "Carol" })
            {
                module.PlaceFinger(name);
                chip.EnrolIdentity(name);
            }
            Assert.Equal(new[] { 1, 2, 3 }, chip.ListSlots());
            // Slot 2 is deleted, so its finger no longer matches and CheckIdentity throws.
            chip.DeleteIdentity(2);
            Assert.Equal(new[] { 1, 3 }, chip.ListSlots());
            module.PlaceFinger("Bob");
            Assert.Throws<TouchChipException>(() => chip.CheckIdentity());

            // After the wipe no slot remains, so even the first enrolled finger fails.
            chip.WipeIdentity();
            Assert.Empty(chip.ListSlots());
            module.PlaceFinger("Alice");
            Assert.Throws<TouchChipException>(() => chip.CheckIdentity());
            Assert.StartsWith("TouchChip module stand-in", chip.GetLibraryInformation());
        }

        [Fact]
        public void TemplatesAreReadFromTheSensorOrASlotAndStoredInANewSlot()
        {
            TouchChipModule module = new TouchChipModule();
            Fingerprint chip = new Fingerprint(module);
            module.PlaceFinger("Bob");
            chip.EnrolIdentity("Bob");
            module.PlaceFinger("Alice");
            chip.EnrolIdentity("Alice");
            // The template of slot 2 equals the one read from the sensor, because the finger still
            // placed is the one enrolled second.
            byte[] template = chip.GetTemplate(TouchChip.TEMPLATE_FORMAT_ANSI, 2);
            Assert.Equal(chip.GetTemplate(TouchChip.TEMPLATE_FORMAT_ANSI), template);

            TouchChipModule other = new TouchChipModule();
            Fingerprint otherChip = new Fingerprint(other);
            // A fresh module stores the imported template in slot 1 and recognises the finger
            // without any enrolment scan.
            Assert.Equal(1, otherChip.SetTemplate(TouchChip.TEMPLATE_FORMAT_ANSI, template));
            other.PlaceFinger("Alice");
            Assert.Equal(1, otherChip.CheckIdentity().GetSlot());
        }

        [Fact]
        public void NonZeroStatusThrowsWithItsTextAndLongIdentitiesAreRefused()
        {
            TouchChipModule module = new TouchChipModule();
            Fingerprint chip = new Fingerprint(module);
            module.PlaceFinger("Mallory");
            // A finger never enrolled fails verification, and the exception carries
            // PT_WARN_VERIFICATION_FAILED with its text.
            TouchChipException e = Assert.Throws<TouchChipException>(() => chip.CheckIdentity());
            Assert.Equal((int)__PT_ERROR.PT_WARN_VERIFICATION_FAILED, e.ErrorCode);
            Assert.Equal("Authentication failed", e.Message);

            // Identity data is limited to 100 bytes: 101 throws ArgumentException, while 100
            // enrols into slot 1, the module still being empty.
            Assert.Throws<ArgumentException>(() => chip.EnrolIdentity(new byte[101]));
            Assert.Equal(1, chip.EnrolIdentity(new byte[100]));
        }

        [Fact]
        public void GetIdentityFetchesTheImageInPiecesAndAnsiIsoReadsBothHeaders()
        {
            TouchChipModule module = new TouchChipModule();
            Fingerprint chip = new Fingerprint(module);
            module.PlaceFinger("Alice, right index");
            List<int[]> calls = new List<int[]>();
            AnsiIso ansi = chip.GetIdentity(TouchChip.IMAGE_SIZE_SMALL, TouchChip.IMAGE_FORMAT_ANSI, TouchChip.IMAGE_COMPRESSION_NONE,
                (total, received, data) => { calls.Add(new[] { total, received, data.Length }); return true; });
            int size = ansi.GetData().Length;
            Assert.True(size > 2044);
            Assert.Equal(new[] { size, 0, 0 }, calls[0]);
            // Pieces are at most 2044 bytes. For example, size 5000 gives 1 + (5000 + 2043) / 2044
            // = 1 + 3 = 4 calls, with pieces of 2044, 2044 and 912.
            Assert.Equal(1 + (size + 2043) / 2044, calls.Count);
            for (int i = 1; i < calls.Count; i++)
            {
                Assert.Equal(calls[i - 1][1] + calls[i][2], calls[i][1]);
            }
            Assert.Equal(size, calls[calls.Count - 1][1]);

            Assert.Equal("FIR\0", System.Text.Encoding.ASCII.GetString(ansi.GetFormatIdentifier()));
            Assert.Equal(size, ansi.GetRecordLength());
            Assert.Equal("00000000", ansi.GetProductIdentifierAsHexString());
            Assert.Equal(500, ansi.GetScanResolutionHorz());
            Assert.Equal(8, ansi.GetPixelDepth());
            int pixels = ansi.GetHorizontalLineLength() * ansi.GetVerticalLineLength();
            // The finger data block is a 14-byte header plus one byte per pixel at depth 8.
            Assert.Equal(14 + pixels, ansi.GetFingerDataBlockLength());
            Assert.Equal(pixels, ansi.GetImageData().Length);

            // A null progress callback is accepted.
            AnsiIso iso = chip.GetIdentity(TouchChip.IMAGE_SIZE_SMALL, TouchChip.IMAGE_FORMAT_ISO, TouchChip.IMAGE_COMPRESSION_NONE, null);
            // The ISO record for the same image is 4 bytes shorter than the ANSI one and has a
            // 46-byte header; the pixel data is identical.
            Assert.Equal(size - 4, iso.GetRecordLength());
            Assert.Equal(46, iso.GetHeader().Length);
            Assert.Equal(500, iso.GetImageResolutionVert());
            Assert.Equal(8, iso.GetPixelDepth());
            Assert.Equal(ansi.GetHorizontalLineLength(), iso.GetHorizontalLineLength());
            Assert.Equal(ansi.GetImageData(), iso.GetImageData());
        }
    }
}
