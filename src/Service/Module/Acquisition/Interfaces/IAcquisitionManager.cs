using System;
using System.Threading.Tasks;
using Thermo.Xcalibur.Common.Models.DeviceSystem.Constants;
using Thermo.Xcalibur.Common.Models.DeviceSystem.Models;
using Thermo.Xcalibur.Common.Models.Experiment;
using Thermo.Xcalibur.Common.Models.SequenceData.Models;

namespace Thermo.Xcalibur.Service.Module.Acquisition.Interfaces
{
    /// <summary>
    /// Cross domain interface between Acquisition and Experiment module
    /// </summary>
    public interface IAcquisitionManager
    {

        /// <summary>
        /// Event of requesting connect finished notification
        /// </summary>
        event EventHandler<string> RequestConnectFinishedNotification;

        /// <summary>
        /// Connect to acquisition service if the service is running. Async.
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        Task<bool> ConnectToAcquisitionService(TimeSpan timeout);

        /// <summary>
        /// Gets the is connected.
        /// </summary>
        /// <value><c>true</c> if this instance is connected; otherwise, <c>false</c>.</value>
        bool IsConnected { get; }

        /// <summary>
        /// Determines whether this instance is paused.
        /// </summary>
        /// <returns><c>true</c> if this instance is paused; otherwise, <c>false</c>.</returns>
        bool IsPaused();

        /// <summary>
        /// Pauses this instance.
        /// </summary>
        /// <returns><c>true</c> if this instance is paused; otherwise, <c>false</c>.</returns>
        Task<bool> Pause();

        /// <summary>
        /// Resumes this instance.
        /// </summary>
        /// <returns>Task&lt;System.Boolean&gt;.</returns>
        Task<bool> Resume();

        /// <summary>
        /// Starts the run.
        /// </summary>
        /// <returns><c>true</c> if successful; otherwise <c>false</c>.</returns>
        Task<bool> StartRun();

        /// <summary>
        /// Stops the run.
        /// </summary>
        /// <returns><c>true</c> if successful; otherwise <c>false</c>.</returns>
        Task<bool> StopRun();

        /// <summary>
        /// Gets the sequence information.
        /// </summary>
        /// <param name="sequenceId">The sequence identifier.</param>
        /// <param name="instrumentName">Instrument name.</param>
        /// <returns>AcquisitionSequenceInfo.</returns>
        AcquisitionSequenceInfo GetSequenceInfo(Guid sequenceId,  string instrumentName);

        /// <summary>
        /// Submits the experiment for execution.
        /// </summary>
        /// <param name="jobId">The unique sequence id of the experiment.</param>
        /// <param name="experiment">The experiment containing the sample inject information.</param>
        /// <param name="error">The error.</param>
        /// <returns><c>true</c> if successful; otherwise <c>false</c>.</returns>
        /// <exception cref="System.ArgumentException">job name can not be null or empty</exception>
        /// <exception cref="System.ArgumentNullException">experiment cannot be null</exception>
        /// <exception cref="System.Exception">Job submission failed. unable to access sequence status.</exception>
        bool SubmitSequence(string jobId, IExperiment experiment, out string error);

        /// <summary>
        /// Inserts the sample at the specified index, or at the end of the
        /// sequence if index is omitted.
        /// </summary>
        /// <param name="runningAcquireXsequenceId">Identify the passed experiment is a acquireX sequence</param>
        /// <param name="jobId">The job identifier.</param>
        /// <param name="experiment">The experiment.</param>
        /// <param name="injection">The injection.</param>
        /// <param name="index">The index.</param>
        /// <param name="displayRowNum">Display Row number</param>
        /// <param name="error">The error.</param>
        /// <returns>System.Boolean.</returns>
        /// <exception cref="ArgumentException">Invalid index  + index + ,expected within range 0 to  + experiment.Injections.Count</exception>
        /// <exception cref="Exception">Invalid index  + index + ,expected within range 0 to  + experiment.Injections.Count</exception>
        bool InsertSample(Guid runningAcquireXsequenceId, string jobId, IExperiment experiment, IInjection injection, int index, int displayRowNum, out string error);

        /// <summary>
        /// Gets the sample information.
        /// </summary>
        /// <param name="sequenceId">The sequence identifier.</param>
        /// <param name="sampleId">The sample identifier.</param>
        /// <returns>SampleInformationModel.</returns>
        Task<SampleInformationModel> GetSampleInformation(Guid sequenceId, Guid sampleId);

        /// <summary>
        /// Gets the sequence queue.
        /// </summary>
        /// <param name="instrumentName">Instrument name.</param>
        /// <returns>Guid unique sequence identifiers.</returns>
        Task<Guid[]> GetSequenceQueue(string instrumentName = "");

        /// <summary>
        /// Removes the samples.
        /// </summary>
        /// <param name="seqId">unique sequence identifier.</param>
        /// <param name="sampleIds">unique sample identifiers.</param>
        /// <returns><c>true</c> if successful; otherwise <c>false</c>.</returns>
        Task<bool> RemoveSamples(Guid seqId, Guid[] sampleIds);

        /// <summary>
        /// Removes the sample.
        /// </summary>
        /// <param name="seqId">The seq identifier.</param>
        /// <param name="sampleId">The sample identifier.</param>
        /// <returns>Task&lt;System.Boolean&gt;.</returns>
        Task<bool> RemoveSample(Guid seqId, Guid sampleId);

        /// <summary>
        /// Removes the sequence.
        /// </summary>
        /// <param name="seqId">unique sequence identifier </param>
        /// <returns><c>true</c> if successful; otherwise <c>false</c>.</returns>
        Task<bool> RemoveSequence(Guid seqId);

        /// <summary>
        /// Disconnects the from acquisition service.
        /// </summary>
        /// <returns>Task.</returns>
        Task DisconnectFromAcquisitionService();

        /// <summary>
        /// When the Xcalibur viewer is opened to a different state of Acquisition
        /// then check to determine if Acquisition Manager monitoring is connected.
        /// </summary>
        void MonitorAcquisitionServiceStartEvent();

        /// <summary>
        /// Just check it is in active state when AcqService was probably in tray icon state
        /// </summary>
        /// <param name="instrumentName">Instrument name</param>
        /// <returns></returns>
        Task<bool> CheckIsInjectionInActiveState(string instrumentName);

        /// <summary>
        /// Gets the status of devices.
        /// </summary>
        /// <param name="instrumentName">Instrument name. If "", then retrieves current instrument</param>
        /// <returns>DeviceDetailStatus[].</returns>
        DeviceDetailStatus[] GetAllDevicesStatus(string instrumentName);

        /// <summary>
        /// Updates the last device status.
        /// </summary>
        /// <param name="deviceStatus">The device status.</param>
        void UpdateTheLastDeviceStatusInfo(DeviceDetailStatus deviceStatus);

        /// <summary>
        /// Sets the operation mode for all devices.
        /// </summary>
        /// <param name="mode">The mode.</param>
        Task SetAllDevicesOperationMode(DeviceOperatingModeEnum mode);

        /// <summary>
        /// Sets the device operating mode.
        /// </summary>
        /// <param name="deviceName">Name of the device.</param>
        /// <param name="operatingMode">The operating mode.</param>
        Task SetDeviceOperatingMode(string deviceName, DeviceOperatingModeEnum operatingMode);

        /// <summary>
        /// Gets the system information of an installed instrument.
        /// </summary>
        /// <returns>SystemInfo.</returns>
        SystemInfo GetSystemInformation();

        /// <summary>
        /// Get runstate information.
        /// </summary>
        /// <returns>RunStateModel.</returns>
        RunStateModelInfo GetRunStateInformation();

        /// <summary>
        /// Gets the device error message.
        /// </summary>
        /// <returns>Task&lt;System.String&gt;.</returns>
        Task<string> GetDeviceErrorMessage();

        /// <summary>
        /// Gets the run state string.
        /// </summary>
        /// <param name="acqSequenceInfo">The acq sequence information.</param>
        /// <param name="runState">State of the run.</param>
        /// <param name="runStateAlias">The run state alias.</param>
        /// <param name="sampleId">The sample identifier.</param>
        /// <returns>System.String.</returns>
        string GetRunStateString(AcquisitionSequenceInfo acqSequenceInfo, ThermoFisher.Foundation.Acquisition.RunState runState,
            string runStateAlias, Guid sampleId);

        /// <summary>
        /// Determines whether [is ms simulator configured].
        /// </summary>
        /// <returns><c>true</c> if [is ms simulator configured]; otherwise, <c>false</c>.</returns>
        bool IsMsSimulatorConfigured();
    }
}
