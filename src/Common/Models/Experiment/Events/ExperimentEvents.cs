using System;
using System.Collections.Generic;
using Thermo.Xcalibur.Common.Models.Experiment.Constants;
using Thermo.Xcalibur.Common.Models.SequenceData.Models;

namespace Thermo.Xcalibur.Common.Models.Experiment.Events
{
    /// <summary>
    /// Base class of the acquisition events of an experiment that the experiment run monitor receives.
    /// </summary>
    public abstract class ExperimentEventArgsBase : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExperimentEventArgsBase"/> class.
        /// </summary>
        protected ExperimentEventArgsBase(string jobId)
        {
            JobId = jobId;
        }

        /// <summary>
        /// Gets the job identifier.
        /// </summary>
        public string JobId { get; }
    }

    /// <summary>
    /// A run event of the acquisition, with the instrument's message.
    /// </summary>
    public class ExperimentAcqRunEventNotifyEventArgs : ExperimentEventArgsBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExperimentAcqRunEventNotifyEventArgs"/> class.
        /// </summary>
        public ExperimentAcqRunEventNotifyEventArgs(string jobId, AcquisitionRunEvent acqRunEvent)
            : base(jobId)
        {
            AcqRunEvent = acqRunEvent;
        }

        /// <summary>
        /// Gets or sets the acquisition run event.
        /// </summary>
        public AcquisitionRunEvent AcqRunEvent { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the event is an error.
        /// </summary>
        public bool IsError { get; set; }

        /// <summary>
        /// Gets or sets the sequence identifier.
        /// </summary>
        public Guid SequenceId { get; set; }

        /// <summary>
        /// Gets or sets the sample identifier.
        /// </summary>
        public Guid SampleId { get; set; }

        /// <summary>
        /// Gets or sets the instrument message string.
        /// </summary>
        public string InstrumentMessageString { get; set; }

        /// <summary>
        /// Gets or sets the device message.
        /// </summary>
        public DeviceMessage DeviceMessage { get; set; }

        /// <summary>
        /// Gets or sets the names of the devices that failed.
        /// </summary>
        public string[] FailedDeviceNames { get; set; }

        /// <summary>
        /// Sets the names of the devices that failed.
        /// </summary>
        /// <param name="failedDeviceNames">The names, or null for none.</param>
        public void SetFailedDeviceNames(List<string> failedDeviceNames)
        {
            FailedDeviceNames = failedDeviceNames?.ToArray() ?? new string[0];
        }
    }

    /// <summary>
    /// A message of a device.
    /// </summary>
    public class DeviceMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceMessage"/> class.
        /// </summary>
        public DeviceMessage(bool isInstrumentError, int errorCode, string message, int flags, int sequenceNumber, DateTime messageTime)
        {
            IsInstrumentError = isInstrumentError;
            ErrorCode = errorCode;
            Message = message;
            Flags = flags;
            SequenceNumber = sequenceNumber;
            MessageTime = messageTime;
        }

        /// <summary>
        /// Gets a value indicating whether the message reports an instrument error.
        /// </summary>
        public bool IsInstrumentError { get; }

        /// <summary>
        /// Gets the error code.
        /// </summary>
        public int ErrorCode { get; }

        /// <summary>
        /// Gets the message.
        /// </summary>
        public string Message { get; }

        /// <summary>
        /// Gets the flags.
        /// </summary>
        public int Flags { get; }

        /// <summary>
        /// Gets the sequence number.
        /// </summary>
        public int SequenceNumber { get; }

        /// <summary>
        /// Gets the message time.
        /// </summary>
        public DateTime MessageTime { get; }
    }

    /// <summary>
    /// Base class of the events of one injection.
    /// </summary>
    public abstract class ExperimentInjectionEventArgsBase : ExperimentEventArgsBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExperimentInjectionEventArgsBase"/> class.
        /// </summary>
        protected ExperimentInjectionEventArgsBase(string jobId, Guid injectionId)
            : base(jobId)
        {
            InjectionId = injectionId;
        }

        /// <summary>
        /// Gets the injection identifier.
        /// </summary>
        public Guid InjectionId { get; }
    }

    /// <summary>
    /// An injection started acquiring.
    /// </summary>
    public class InjectionAcquireStartEventArgs : ExperimentInjectionEventArgsBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InjectionAcquireStartEventArgs"/> class.
        /// </summary>
        public InjectionAcquireStartEventArgs(string jobId, Guid injectionId)
            : base(jobId, injectionId)
        {
        }

        /// <summary>
        /// Gets or sets the acquisition run state.
        /// </summary>
        public AcqusitionRunState AcqRunState { get; set; }

        /// <summary>
        /// Gets or sets the text of the run state.
        /// </summary>
        public string AcqRunStateAlias { get; set; }

        /// <summary>
        /// Gets or sets the sample identifier.
        /// </summary>
        public Guid SampleId { get; set; }

        /// <summary>
        /// Gets or sets the sequence identifier.
        /// </summary>
        public Guid SequenceId { get; set; }
    }

    /// <summary>
    /// An injection ended.
    /// </summary>
    public class InjectionAcquireEndEventArgs : ExperimentInjectionEventArgsBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InjectionAcquireEndEventArgs"/> class.
        /// </summary>
        public InjectionAcquireEndEventArgs(string jobId, Guid injectionId)
            : base(jobId, injectionId)
        {
        }
    }

    /// <summary>
    /// The acquisition was paused or resumed.
    /// </summary>
    public class ExperimentAcqPauseResumeChangedEventArgs : ExperimentEventArgsBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExperimentAcqPauseResumeChangedEventArgs"/> class.
        /// </summary>
        public ExperimentAcqPauseResumeChangedEventArgs(string jobId, AcquisitionPauseResume pauseResume)
            : base(jobId)
        {
            PauseResume = pauseResume;
        }

        /// <summary>
        /// Gets whether the acquisition was paused or resumed.
        /// </summary>
        public AcquisitionPauseResume PauseResume { get; }
    }

    /// <summary>
    /// The run state of the acquisition changed.
    /// </summary>
    public class ExperimentAcqRunStateChangedEventArgs : ExperimentEventArgsBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExperimentAcqRunStateChangedEventArgs"/> class.
        /// </summary>
        public ExperimentAcqRunStateChangedEventArgs(string jobId, AcqusitionRunState acqRunState)
            : base(jobId)
        {
            AcqRunState = acqRunState;
        }

        /// <summary>
        /// Gets the acquisition run state.
        /// </summary>
        public AcqusitionRunState AcqRunState { get; }

        /// <summary>
        /// Gets or sets the sequence identifier.
        /// </summary>
        public Guid SequenceId { get; set; }

        /// <summary>
        /// Gets or sets the sample identifier.
        /// </summary>
        public Guid SampleId { get; set; }

        /// <summary>
        /// Gets or sets the text of the run state.
        /// </summary>
        public string AcqRunStateAlias { get; set; }

        /// <summary>
        /// Gets or sets the sequence info.
        /// </summary>
        public AcquisitionSequenceInfo SequenceInfo { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the queue is paused.
        /// </summary>
        public bool IsPaused { get; set; }
    }
}
