/*
 * Holds the result of a card application list query: whether the application must be confirmed,
 * and the applications themselves. Both values are set once in the constructor and only read
 * afterward.
 */
namespace Sybedor.Api.Pinpad {
    /// <summary>Contains the common application from the card application list.</summary>
    public class EMVCommonApplications {
        private bool mConfirmationRequired;
        private EMVApplication[] mApplications;

        /// <summary>
        /// Fills the instance with data from the specified parameters.
        /// This constructor is used internally and should not be used by applications.
        /// </summary>
        /// <param name="confirmationRequired">specified if the application must be confirmed</param>
        /// <param name="applications">the application list</param>
        public EMVCommonApplications(
            bool confirmationRequired,
            EMVApplication[] applications
        ) : base() {
            this.mConfirmationRequired = confirmationRequired;
            // The array is kept by reference, not copied, so Applications returns this same array
            // and changes made through it show for every holder; null is stored as given.
            this.mApplications = applications;
        }

        /// <returns>True, if the application must be confirmed, false if not confirmation is required</returns>
        public bool IsConfirmationRequired {
            get {
                return mConfirmationRequired;
            }
        }

        /// <returns>Array of application data</returns>
        public EMVApplication[] Applications {
            get {
                return mApplications;
            }
        }
    }

}
