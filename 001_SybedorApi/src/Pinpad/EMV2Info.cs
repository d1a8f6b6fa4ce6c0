using Sybedor.Api.Tlv;

namespace Sybedor.Api.Pinpad
{
    /// <summary>
    /// Contains version information about the currently installed application.
    /// </summary>
    public class EMV2Info
    {
        /// <summary>
        /// Gets the EMV2 configuration version.
        /// </summary>
        public int ConfigurationVersion { get; private set; }
        
        /// <summary>
        /// Gets the contactless configuration version.
        /// </summary>
        public int ContactlessConfigurationVersion { get; private set; }
        
        /// <summary>
        /// Gets the contact configuration version. Value is set to 0 if no EMV2 contact support.
        /// </summary>
        public int ContactConfigurationVersion { get; private set; }
        
        /// <summary>
        /// Gets the contactless CAPK version. Vaue is set to 0 if no contactless CAPK.
        /// </summary>
        public int ContactlessCAPKVersion { get; private set; }
        
        /// <summary>
        /// Gets the contact CAPK version. Vaue is set to 0 if no contact CAPK.
        /// </summary>
        public int ContactCAPKVersion { get; private set; }
        
        /// <summary>
        /// Gets the EMV kernel version.
        /// </summary>
        public int EmvKernelVersion { get; private set; }
        
        internal EMV2Info (byte[] data)
        {
            BerTlv tag_C1 = BerTlv.Find (data, 0xC1);
            if (tag_C1 != null)
            {
                this.ConfigurationVersion = tag_C1.GetValueInt ();
                this.ContactlessConfigurationVersion = this.ConfigurationVersion;
            }
            else
            {
                throw new System.ArgumentException("Tag C1 is mandatory");
            }

            BerTlv tag_C2 = BerTlv.Find(data, 0xC2);
            if (tag_C2 != null)
                this.ContactConfigurationVersion = tag_C2.GetValueInt ();
            else
                this.ContactConfigurationVersion = 0;

            BerTlv tag_C3 = BerTlv.Find(data, 0xC3);
            if (tag_C3 != null)
                this.ContactlessCAPKVersion = tag_C3.GetValueInt ();
            else
                this.ContactlessCAPKVersion = 0;

            BerTlv tag_C4 = BerTlv.Find(data, 0xC4);
            if (tag_C4 != null)
                this.ContactCAPKVersion = tag_C4.GetValueInt ();
            else
                this.ContactCAPKVersion = 0;

            BerTlv tag_C5 = BerTlv.Find(data, 0xC5);
            if (tag_C5 != null)
                this.EmvKernelVersion = tag_C5.GetValueInt ();
            else
                this.EmvKernelVersion = 0;
        }
    } // class EMV2Info
} // namespace Sybedor.Api.Pinpad
