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
        protected ExperimentEventArgsBase(string jobId)
        {
            JobId = jobId;
        }

        public string JobId { get; }
    }

    /// <summary>
    /// A run event of the acquisition, with the instrument's message.
    /// </summary>
    public class ExperimentAcqRunEventNotifyEventArgs : ExperimentEventArgsBase
    {
        public ExperimentAcqRunEventNotifyEventArgs(string jobId, AcquisitionRunEvent acqRunEvent)
            : base(jobId)
        {
            AcqRunEvent = acqRunEvent;
        }

        public AcquisitionRunEvent AcqRunEvent { get; set; }

        public bool IsError { get; set; }

        public Guid SequenceId { get; set; }

        public Guid SampleId { get; set; }

        public string InstrumentMessageString { get; set; }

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
        public DeviceMessage(bool isInstrumentError, int errorCode, string message, int flags, int sequenceNumber, DateTime messageTime)
        {
            IsInstrumentError = isInstrumentError;
            ErrorCode = errorCode;
            Message = message;
            Flags = flags;
            SequenceNumber = sequenceNumber;
            MessageTime = messageTime;
        }

        public bool IsInstrumentError { get; }

        public int ErrorCode { get; }

        public string Message { get; }

        public int Flags { get; }

        public int SequenceNumber { get; }

        public DateTime MessageTime { get; }
    }

    /// <summary>
    /// Base class of the events of one injection.
    /// </summary>
    public abstract class ExperimentInjectionEventArgsBase : ExperimentEventArgsBase
    {
        protected ExperimentInjectionEventArgsBase(string jobId, Guid injectionId)
            : base(jobId)
        {
            InjectionId = injectionId;
        }

        public Guid InjectionId { get; }
    }

    /// <summary>
    /// An injection started acquiring.
    /// </summary>
    public class InjectionAcquireStartEventArgs : ExperimentInjectionEventArgsBase
    {
        public InjectionAcquireStartEventArgs(string jobId, Guid injectionId)
            : base(jobId, injectionId)
        {
        }

        public AcqusitionRunState AcqRunState { get; set; }

        public string AcqRunStateAlias { get; set; }

        public Guid SampleId { get; set; }

        public Guid SequenceId { get; set; }
    }

    /// <summary>
    /// An injection ended.
    /// </summary>
    public class InjectionAcquireEndEventArgs : ExperimentInjectionEventArgsBase
    {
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
        public ExperimentAcqPauseResumeChangedEventArgs(string jobId, AcquisitionPauseResume pauseResume)
            : base(jobId)
        {
            PauseResume = pauseResume;
        }

        public AcquisitionPauseResume PauseResume { get; }
    }

    /// <summary>
    /// The run state of the acquisition changed.
    /// </summary>
    public class ExperimentAcqRunStateChangedEventArgs : ExperimentEventArgsBase
    {
        public ExperimentAcqRunStateChangedEventArgs(string jobId, AcqusitionRunState acqRunState)
            : base(jobId)
        {
            AcqRunState = acqRunState;
        }

        public AcqusitionRunState AcqRunState { get; }

        public Guid SequenceId { get; set; }

        public Guid SampleId { get; set; }

        /// <summary>
        /// Gets or sets the text of the run state.
        /// </summary>
        public string AcqRunStateAlias { get; set; }

        public AcquisitionSequenceInfo SequenceInfo { get; set; }

        public bool IsPaused { get; set; }
    }
}
