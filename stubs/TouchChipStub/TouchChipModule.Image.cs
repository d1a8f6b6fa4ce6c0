// Part of the fingerprint module stand-in (a stand-in for the fingerprint module, not the real one):
// the finger image record, ANSI INCITS 381-2004 or ISO/IEC 19794-4:2005, uncompressed 8-bit grey.
namespace TouchChipStub
{
    public partial class TouchChipModule
    {
        private const int RESOLUTION = 500;

        /// <summary>
        /// Lays out one record for the placed finger: the general header (36 bytes for ANSI with
        /// its CBEFF product identifier, 32 for ISO without it), the 14-byte finger image header and
        /// the pixels, each the feature byte its index falls on.
        /// </summary>
        private static byte[] BuildImage(byte[] features, int size, int format, int compression)
        {
            if (size > 1 || format > 1) throw new ModuleError(PT_ERR_BAD_PARAMETER);
            if (compression != 0) throw new ModuleError(PT_ERR_NOT_SUPPORTED);
            int width = size == 0 ? 96 : 256, height = size == 0 ? 96 : 360;
            int header = format == 0 ? 36 : 32;
            int block = 14 + width * height;
            byte[] r = new byte[header + block];
            r[0] = (byte)'F'; r[1] = (byte)'I'; r[2] = (byte)'R';          // format identifier "FIR\0"
            r[4] = (byte)'0'; r[5] = (byte)'1'; r[6] = (byte)'0';          // version "010\0"
            Put(r, 8, 6, r.Length);                                        // record length
            int p = format == 0 ? 18 : 14;                                 // ANSI: product identifier 14-17, zero
            Put(r, p + 2, 2, 31);                                          // after capture device ID: acquisition level
            r[p + 4] = 1;                                                  // number of fingers
            r[p + 5] = 1;                                                  // scale units: pixels per inch
            for (int i = 0; i < 4; i++) Put(r, p + 6 + 2 * i, 2, RESOLUTION); // scan and image resolution
            r[p + 14] = 8;                                                 // pixel depth; compression 0
            Put(r, header, 4, block);                                      // finger data block length
            r[header + 5] = 1;                                             // count of views
            r[header + 6] = 1;                                             // view number
            r[header + 7] = 80;                                            // finger image quality
            Put(r, header + 9, 2, width);
            Put(r, header + 11, 2, height);
            for (int i = 0; i < width * height; i++) r[header + 14 + i] = features[i % features.Length];
            return r;
        }

        private static void Put(byte[] data, int offset, int length, int value)
        {
            for (int i = length - 1; i >= 0; i--, value >>= 8) data[offset + i] = (byte)value;
        }
    }
}
