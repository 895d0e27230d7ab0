namespace Thermo.Xcalibur.Common.Models.Experiment.Constants
{
    /// <summary>
    /// The run status of a sample.
    /// </summary>
    public enum SampleRunStatus
    {
        NotYetStarted,

        /// <summary>
        /// A sample waiting in the queue: the same as <see cref="NotYetStarted"/>.
        /// </summary>
        Pending = NotYetStarted,
        Running,
        Completed,
        Error,
    }

    /// <summary>
    /// Whether the acquisition was paused or resumed.
    /// </summary>
    public enum AcquisitionPauseResume
    {
        Pause,
        Resume,
    }
}
