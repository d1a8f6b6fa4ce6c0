using System;

namespace Sybedor.Api.Pinpad {
    /// <summary>
    /// A card application: its AID, its label and how the AID is matched.
    /// </summary>
    public class EMVApplication {
        private byte[] mAID;
        private byte[] mLabel;
        private int mMatchCriteria;

        public EMVApplication(byte[] aid, byte[] label, int matchCriteria) {
            mAID = aid;
            mLabel = label;
            mMatchCriteria = matchCriteria;
        }

        public byte[] AID {
            get { return mAID; }
        }

        public byte[] Label {
            get { return mLabel; }
        }

        public int MatchCriteria {
            get { return mMatchCriteria; }
        }
    }
}
