/*
 * Reads kernel configuration versions from a BER-TLV byte array by looking up tags C1 to C5 and
 * storing each value as an int. Only C1 is required: if it is missing, ArgumentException is
 * thrown, while any other missing tag leaves its version at 0.
 */
using System;
using Sybedor.Api.Tlv;
using Sybedor.Api.Util;
namespace Sybedor.Api.Linea {
	public class EMV2Info {
		public int ConfigurationVersion { get; private set; }
		public int ContactlessConfigurationVersion { get; private set; }
		public int ContactConfigurationVersion { get; private set; }
		public int ContactlessCAPKVersion { get; private set; }
		public int ContactCAPKVersion { get; private set; }
		public int EmvKernelVersion { get; private set; }

		/// <summary>
		/// Internal, so instances are created only by library code that already holds the reply
		/// bytes.
		/// </summary>
		internal EMV2Info(byte[] data) {
			BerTlv tagConfigurationVersion = BerTlv.Find(data, 0xC1);
			if (tagConfigurationVersion != null) {
                ConfigurationVersion = tagConfigurationVersion.GetValueInt();
                // C1 fills both the general and the contactless configuration version, so those
                // two properties always match.
                ContactlessConfigurationVersion = ConfigurationVersion;
			}
			else {
				throw new ArgumentException("Tag C1 is mandatory");
			}			
			BerTlv tagContactConfigurationVersion = BerTlv.Find(data, 0xC2);
			if (tagContactConfigurationVersion != null) {
				ContactConfigurationVersion = tagContactConfigurationVersion.GetValueInt();
			}
			else {
				ContactConfigurationVersion = 0;
			}
			BerTlv tagContactlessCAPKVersion = BerTlv.Find(data, 0xC3);
			if (tagContactlessCAPKVersion != null) {
				ContactlessCAPKVersion = tagContactlessCAPKVersion.GetValueInt();
			}
			else {
				ContactlessCAPKVersion = 0;
			}
			BerTlv tagContactCAPKVersion = BerTlv.Find(data, 0xC4);
			if (tagContactCAPKVersion != null) {
				ContactCAPKVersion = tagContactCAPKVersion.GetValueInt();
			}
			else {
				ContactCAPKVersion = 0;
			}
			BerTlv tagEmvKernelVersion = BerTlv.Find(data, 0xC5);
			if (tagEmvKernelVersion != null) {
				EmvKernelVersion = tagEmvKernelVersion.GetValueInt();
			}
			else {
				EmvKernelVersion = 0;
			}
		}
	}
}
