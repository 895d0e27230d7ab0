using System;
using Thermo.Xcalibur.Common.Models.DeviceSystem.Events;
using Thermo.Xcalibur.Common.Models.SequenceData.Events;
using Thermo.Xcalibur.Service.Module.Acquisition.AcquisitionEventArgs;

namespace Thermo.Xcalibur.Service.Module.Acquisition.Interfaces
{
    /// <summary>
    /// Interface that should be implemented by the providers responsible to monitor the Acquisition events.
    /// Example, it can be implemented by the COM monitor provider
    /// </summary>
    public interface IAcquisitionMonitorProvider
    {
        /// <summary>
        /// Occurs when [acquisition run event notify].
        /// </summary>
        event EventHandler<RunEventUpdateEventArgs> RunEventNotify;

        /// <summary>
        /// Occurs when [acq run state].
        /// </summary>
        event EventHandler<RunStateChangedEventArgs> RunStateChanged;

        /// <summary>
        /// Occurs when [sequence list changed].
        /// </summary>
        event EventHandler<SequenceListChangedEventArgs> SequenceListChanged;

        /// <summary>
        /// Occurs when [sequence changed].
        /// </summary>
        event EventHandler<SequenceChangedEventArgs> SequenceChanged;

        /// <summary>
        /// Occurs when [Acquisition Service state changed].
        /// </summary>
        event EventHandler<AcquisitionServiceStateChangedEventArgs> AcquisitionServiceStateChanged;

        /// <summary>
        /// Occurs when [sequence paused].
        /// </summary>
        event EventHandler<SequencePauseEventArgs> SequencePaused;

        /// <summary>
        /// Occurs when [sequence resumed].
        /// </summary>
        event EventHandler<SequenceResumeEventArgs> SequenceResumed;

        /// <summary>
        /// Occurs when [device status changed].
        /// </summary>
        event EventHandler<DeviceStatusChangedEventArgs> DeviceStatusChanged;

        /// <summary>
        /// Connects to the specified service object.
        /// </summary>
        /// <param name="acquisitionServiceObject">The service object.</param>
        /// <param name="shouldThrowExceptionOnError">Should throw exception on error.</param>
        /// <returns>True if connected successfully, False otherwise </returns>
        bool Connect(object acquisitionServiceObject, bool shouldThrowExceptionOnError);

        /// <summary>
        /// Disconnects this instance.
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Starts listening to the Acquisition DCOM server.
        /// </summary>
        void Subscribe();

        /// <summary>
        /// Stops listening to the Acquisition DCOM server.
        /// </summary>
        void Unsubscribe();
    }
}
