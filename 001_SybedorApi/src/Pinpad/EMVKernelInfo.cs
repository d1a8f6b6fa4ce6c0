/*
 * Holds an EMV kernel version's name, type and date. The constructor sets all three once, and the
 * getter-only properties read them back unchanged.
 */
using System;

namespace Sybedor.Api.Pinpad {
    /// <summary>
    /// EMV kernel version as returned by EmvGetVersion.
    /// </summary>
    public class EMVKernelInfo {
        private string mVersionName;
        private string mVersionType;
        private DateTime mVersionDate;

        public EMVKernelInfo(string versionName, string versionType, DateTime versionDate) {
            mVersionName = versionName;
            mVersionType = versionType;
            mVersionDate = versionDate;
        }

        public string VersionName {
            get { return mVersionName; }
        }

        public string VersionType {
            get { return mVersionType; }
        }

        public DateTime VersionDate {
            get { return mVersionDate; }
        }
    }
}
