/*
 * Immutable description of one EMV tag's encoding type, maximum length and length, set once by the
 * constructor and exposed through read-only properties.
 */
using System;

namespace Sybedor.Api.Pinpad {
    public class EMVTagDetails {
        /// <summary>
        /// Encoding codes meant for Type. The constructor stores any int without checking it
        /// against these.
        /// </summary>
        public const int TAG_BINARY = 0;
        public const int TAG_BCD = 1;
        public const int TAG_ASCIIZ = 2;

        private int mType;
        private int mMaxLength;
        private int mLength;

        public EMVTagDetails(int type, int maxLength, int length) {
            mType = type;
            mMaxLength = maxLength;
            mLength = length;
        }

        public int Type {
            get { return mType; }
        }

        public int MaxLength {
            get { return mMaxLength; }
        }

        public int Length {
            get { return mLength; }
        }
    }
}
