using System;

namespace Thermo.Xcalibur.Common.Models.Experiment
{
    /// <summary>
    /// An acquisition event of an experiment, as the acquisition controller's event stream carries it.
    /// </summary>
    public class AcqEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AcqEventArgs"/> class.
        /// </summary>
        public AcqEventArgs(string jobId, string eventName, EventArgs eventArgs)
        {
            JobId = jobId;
            EventName = eventName;
            EventArgs = eventArgs;
        }

        /// <summary>
        /// Gets the job identifier.
        /// </summary>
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
        /// <summary>
        /// Initializes a new instance of the <see cref="AcqInjectionEventArgs"/> class.
        /// </summary>
        public AcqInjectionEventArgs(Guid sequenceId, Guid injectionId, string jobId, string eventName, EventArgs eventArgs)
            : base(jobId, eventName, eventArgs)
        {
            SequenceId = sequenceId;
            InjectionId = injectionId;
        }

        /// <summary>
        /// Gets the sequence identifier.
        /// </summary>
        public Guid SequenceId { get; }

        /// <summary>
        /// Gets the injection identifier.
        /// </summary>
        public Guid InjectionId { get; }

        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        public string ErrorMessage { get; set; }
    }
}
