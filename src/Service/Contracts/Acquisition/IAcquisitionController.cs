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
        /// Asks the experiment module to delete an experiment, by job id; true when deleted.
        /// </summary>
        event Func<string, bool> DeleteExperiment;

        /// <summary>
        /// Gets the acquisition events of the experiments.
        /// </summary>
        IObservable<AcqEventArgs> EventStream { get; }

        bool Submit(string jobId, IExperiment experiment, out string error);

        bool InsertInjection(string jobId, IExperiment experiment, Guid injectionId, out string error);

        bool InsertInjectionAtReferenceInjection(string jobId, IExperiment experiment, IList<(Guid, string)> injectionsToBeInserted, Guid referenceInjectionId, out string error);

        bool DeleteAllPendingInjections();

        bool DeletePendingExperiment(string jobId);

        bool DeleteInjectionsSkipTo(Guid injectionId);

        bool IsPaused();

        bool Pause();

        bool Resume(bool isExperimentEnding = false);

        bool ResumeExperimentAcqService();

        bool StartRun();

        bool StopRun();

        bool RaiseUserError();

        bool IsMsSimulatorConfigured();

        void StartAcquireXExperimentSubmission();

        void EndAcquireXExperimentSubmission();

        void AddGroupInfoMapping(string id, (string, IExperiment) groupInfo);

        void RemoveGroupInfoMapping(IList<string> ids);

        string GetNameOfInjectionRawFile(Guid injectionId);

        void ExperimentEnded(string jobId);

        bool CheckIsInjectionInActiveState();

        bool IsAcquisitionQueueBusy();

        DeviceDetailStatus[] GetAllDevicesStatus(string instrumentName);

        Task SetAllDevicesOperationMode(DeviceOperatingModeEnum mode);

        Task SetDeviceOperatingMode(string deviceName, DeviceOperatingModeEnum operatingMode);

        SystemInfo GetSystemInformation();

        Task<Guid[]> GetSequenceQueue(string instrumentName = "");

        RunStateModelInfo GetRunStateInformation();

        Task<bool> RemoveSample(Guid sequenceId, Guid sampleId);

        Task<bool> RemoveSamples(Guid sequenceId, Guid[] sampleIds);

        Task<bool> RemoveSequence(Guid sequenceId);

        Task<SampleInformationModel> GetSampleInformation(Guid sequenceId, Guid sampleId);

        AcquisitionSequenceInfo GetSequenceDetails(Guid sequenceId);
    }
}
