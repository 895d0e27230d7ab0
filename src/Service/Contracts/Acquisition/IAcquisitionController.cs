using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Thermo.Xcalibur.Common.Models.DeviceSystem.Constants;
using Thermo.Xcalibur.Common.Models.DeviceSystem.Models;
using Thermo.Xcalibur.Common.Models.Experiment;
using Thermo.Xcalibur.Common.Models.SequenceData.Models;

namespace Thermo.Xcalibur.Service.Contracts.Acquisition
{
    /// <summary>
    /// Runs experiments on the acquisition service's instrument queue and reports their acquisition events.
    /// </summary>
    public interface IAcquisitionController
    {
        /// <summary>
        /// Asks the experiment module to delete an experiment, by job id; returns true when deleted.
        /// </summary>
        event Func<string, bool> DeleteExperiment;

        /// <summary>
        /// Gets the acquisition events of the experiments.
        /// </summary>
        IObservable<AcqEventArgs> EventStream { get; }

        /// <summary>
        /// Submits an experiment to the instrument queue.
        /// </summary>
        /// <param name="jobId">The job id, which becomes the sequence id.</param>
        /// <param name="experiment">The experiment.</param>
        /// <param name="error">The error, if any.</param>
        /// <returns><c>true</c> if submitted; otherwise <c>false</c>.</returns>
        bool Submit(string jobId, IExperiment experiment, out string error);

        /// <summary>
        /// Reinjects an injection of the running experiment after its last run.
        /// </summary>
        /// <param name="jobId">The job id.</param>
        /// <param name="experiment">The experiment.</param>
        /// <param name="injectionId">The injection to reinject.</param>
        /// <param name="error">The error, if any.</param>
        /// <returns><c>true</c> if inserted; otherwise <c>false</c>.</returns>
        bool InsertInjection(string jobId, IExperiment experiment, Guid injectionId, out string error);

        /// <summary>
        /// Inserts injections of the running experiment at a reference injection: after it, or before it while it
        /// is pending.
        /// </summary>
        /// <param name="jobId">The job id.</param>
        /// <param name="experiment">The experiment.</param>
        /// <param name="injectionsToBeInserted">The injections to insert, with their raw file names.</param>
        /// <param name="referenceInjectionId">The reference injection.</param>
        /// <param name="error">The error, if any.</param>
        /// <returns><c>true</c> if inserted; otherwise <c>false</c>.</returns>
        bool InsertInjectionAtReferenceInjection(string jobId, IExperiment experiment, IList<(Guid, string)> injectionsToBeInserted, Guid referenceInjectionId, out string error);

        /// <summary>
        /// Deletes the pending injections of the running experiment.
        /// </summary>
        /// <returns><c>true</c> if deleted; otherwise <c>false</c>.</returns>
        bool DeleteAllPendingInjections();

        /// <summary>
        /// Deletes a pending experiment from the queue.
        /// </summary>
        /// <param name="jobId">The job id.</param>
        /// <returns><c>true</c> when the acquisition service is down or the experiment is removed; otherwise <c>false</c>.</returns>
        bool DeletePendingExperiment(string jobId);

        /// <summary>
        /// Deletes the pending injections of the running experiment that come before an injection.
        /// </summary>
        /// <param name="injectionId">The injection to skip to.</param>
        /// <returns><c>true</c> if deleted; otherwise <c>false</c>.</returns>
        bool DeleteInjectionsSkipTo(Guid injectionId);

        /// <summary>
        /// Determines whether the queue is paused.
        /// </summary>
        /// <returns><c>true</c> if paused; otherwise <c>false</c>.</returns>
        bool IsPaused();

        /// <summary>
        /// Pauses the queue.
        /// </summary>
        /// <returns><c>true</c> if paused by this call; otherwise <c>false</c>.</returns>
        bool Pause();

        /// <summary>
        /// Resumes the queue and starts the run of an experiment that is ready.
        /// </summary>
        /// <param name="isExperimentEnding">Whether to wait for an AcquireX submission in progress first.</param>
        /// <returns><c>true</c> if resumed by this call; otherwise <c>false</c>.</returns>
        bool Resume(bool isExperimentEnding = false);

        /// <summary>
        /// Resumes the queue.
        /// </summary>
        /// <returns><c>true</c> if resumed by this call; otherwise <c>false</c>.</returns>
        bool ResumeExperimentAcqService();

        /// <summary>
        /// Starts the run.
        /// </summary>
        /// <returns><c>true</c> if successful; otherwise <c>false</c>.</returns>
        bool StartRun();

        /// <summary>
        /// Stops the run.
        /// </summary>
        /// <returns><c>true</c> if successful; otherwise <c>false</c>.</returns>
        bool StopRun();

        /// <summary>
        /// Stops the run, reporting the running injection as a sample error.
        /// </summary>
        /// <returns><c>true</c> if stopped; otherwise <c>false</c>.</returns>
        bool RaiseUserError();

        /// <summary>
        /// Determines whether the MS simulator is configured as a device.
        /// </summary>
        /// <returns><c>true</c> if configured; otherwise <c>false</c>.</returns>
        bool IsMsSimulatorConfigured();

        /// <summary>
        /// Marks the start of an AcquireX submission.
        /// </summary>
        void StartAcquireXExperimentSubmission();

        /// <summary>
        /// Marks the end of an AcquireX submission.
        /// </summary>
        void EndAcquireXExperimentSubmission();

        /// <summary>
        /// Maps an experiment id to its group information.
        /// </summary>
        /// <param name="id">The id of the experiment.</param>
        /// <param name="groupInfo">The group name and the ADS experiment.</param>
        void AddGroupInfoMapping(string id, (string, IExperiment) groupInfo);

        /// <summary>
        /// Removes the group information mappings of experiments.
        /// </summary>
        /// <param name="ids">The ids of the experiments.</param>
        void RemoveGroupInfoMapping(IList<string> ids);

        /// <summary>
        /// Gets the raw file name of an injection of the running experiment.
        /// </summary>
        /// <param name="injectionId">The injection.</param>
        /// <returns>The raw file name.</returns>
        string GetNameOfInjectionRawFile(Guid injectionId);

        /// <summary>
        /// Ends an experiment: its hidden injection is removed.
        /// </summary>
        /// <param name="jobId">The job id.</param>
        void ExperimentEnded(string jobId);

        /// <summary>
        /// Determines whether an injection is being processed.
        /// </summary>
        /// <returns><c>true</c> if active; otherwise <c>false</c>.</returns>
        bool CheckIsInjectionInActiveState();

        /// <summary>
        /// Determines whether the queue holds sequences.
        /// </summary>
        /// <returns><c>true</c> if busy; otherwise <c>false</c>.</returns>
        bool IsAcquisitionQueueBusy();

        /// <summary>
        /// Gets the status of the devices of an instrument.
        /// </summary>
        /// <param name="instrumentName">The instrument name; empty for the default instrument.</param>
        /// <returns>The device statuses.</returns>
        DeviceDetailStatus[] GetAllDevicesStatus(string instrumentName);

        /// <summary>
        /// Sets the operating mode of all devices.
        /// </summary>
        /// <param name="mode">The mode.</param>
        Task SetAllDevicesOperationMode(DeviceOperatingModeEnum mode);

        /// <summary>
        /// Sets the operating mode of a device.
        /// </summary>
        /// <param name="deviceName">The device name.</param>
        /// <param name="operatingMode">The mode.</param>
        Task SetDeviceOperatingMode(string deviceName, DeviceOperatingModeEnum operatingMode);

        /// <summary>
        /// Gets the system information: the server and its instruments.
        /// </summary>
        /// <returns>The system information.</returns>
        SystemInfo GetSystemInformation();

        /// <summary>
        /// Gets the sequence ids of an instrument's queue.
        /// </summary>
        /// <param name="instrumentName">The instrument name; empty for the default instrument.</param>
        /// <returns>The sequence ids.</returns>
        Task<Guid[]> GetSequenceQueue(string instrumentName = "");

        /// <summary>
        /// Gets the run state information.
        /// </summary>
        /// <returns>The run state information.</returns>
        RunStateModelInfo GetRunStateInformation();

        /// <summary>
        /// Removes a sample from a sequence.
        /// </summary>
        /// <param name="sequenceId">The sequence.</param>
        /// <param name="sampleId">The sample.</param>
        /// <returns><c>true</c> if removed; otherwise <c>false</c>.</returns>
        Task<bool> RemoveSample(Guid sequenceId, Guid sampleId);

        /// <summary>
        /// Removes samples from a sequence.
        /// </summary>
        /// <param name="sequenceId">The sequence.</param>
        /// <param name="sampleIds">The samples.</param>
        /// <returns><c>true</c> if removed; otherwise <c>false</c>.</returns>
        Task<bool> RemoveSamples(Guid sequenceId, Guid[] sampleIds);

        /// <summary>
        /// Removes a sequence from the queue.
        /// </summary>
        /// <param name="sequenceId">The sequence.</param>
        /// <returns><c>true</c> if removed; otherwise <c>false</c>.</returns>
        Task<bool> RemoveSequence(Guid sequenceId);

        /// <summary>
        /// Gets the information of a sample.
        /// </summary>
        /// <param name="sequenceId">The sequence.</param>
        /// <param name="sampleId">The sample.</param>
        /// <returns>The sample information, or null.</returns>
        Task<SampleInformationModel> GetSampleInformation(Guid sequenceId, Guid sampleId);

        /// <summary>
        /// Gets a sequence with its samples.
        /// </summary>
        /// <param name="sequenceId">The sequence.</param>
        /// <returns>The sequence information, or null.</returns>
        AcquisitionSequenceInfo GetSequenceDetails(Guid sequenceId);
    }
}
