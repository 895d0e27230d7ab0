/*
 * Holds fixed user-facing messages shown when the acquisition service is not running, plus pairs
 * of error keys and message templates for sequence-file failures, where each template's {0} slot
 * takes the sequence file name.
 */
namespace Thermo.Xcalibur.Service.Module.Acquisition.Constants
{
    /// <summary>
    /// Class ErrorStrings.
    /// </summary>
    internal static class ErrorStrings
    {
        /// <summary>
        /// The acq service not available
        /// </summary>
        public const string AcqServiceNotAvailable = "The Acquisition Service is not running. Restart your computer, or contact the system administrator for assistance.";

        /// <summary>
        /// The acq service not available retry
        /// </summary>
        public const string AcqServiceNotAvailableRetry =
        "The Acquisition service is not running. Close the Xcalibur data system, start the acquisition " +
        "service, and restart the data system.";

        // Keys
        public const string NoError = "";
        /// <summary>
        /// Each key's value is its own name, and the template after it carries the text; keep each
        /// key and its Msg template together when adding new pairs.
        /// </summary>
        public const string FailToFetchCardPosition = "FailToFetchCardPosition";
        public const string FailToFetchCardPositionMsg = "Fail to fetch the nanoCart position, sequence file: {0}";
        public const string SequenceFileNotFound = "SequenceFileNotFound";
        public const string SequenceFileNotFoundMsg = "sequence file not found: {0}";
    }
}
