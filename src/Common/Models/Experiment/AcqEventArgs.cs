using System;

namespace Thermo.Xcalibur.Common.Models.Experiment
{
    /// <summary>
    /// An acquisition event of an experiment, as the acquisition controller's event stream carries it.
    /// </summary>
    public class AcqEventArgs : EventArgs
    {
        public AcqEventArgs(string jobId, string eventName, EventArgs eventArgs)
        {
            JobId = jobId;
            EventName = eventName;
            EventArgs = eventArgs;
        }

        public string JobId { get; }

        /// <summary>
        /// Gets the name of the event, such as SequenceStart or SampleComplete.
        /// </summary>
        public string EventName { get; }

        /// <summary>
        /// Gets the data of the event, if any.
        /// </summary>
        public EventArgs EventArgs { get; }
    }

    /// <summary>
    /// An acquisition event of an injection of an experiment.
    /// </summary>
    public class AcqInjectionEventArgs : AcqEventArgs
    {
        public AcqInjectionEventArgs(Guid sequenceId, Guid injectionId, string jobId, string eventName, EventArgs eventArgs)
            : base(jobId, eventName, eventArgs)
        {
            SequenceId = sequenceId;
            InjectionId = injectionId;
        }

        public Guid SequenceId { get; }

        public Guid InjectionId { get; }

        public string ErrorMessage { get; set; }
    }
}
