// Stand-in for the Thermo Foundation Acquisition Service's client API (ThermoFisher.Foundation.*): the service's
// interface as the module calls it.
using System;

namespace ThermoFisher.Foundation.Acquisition
{
    /// <summary>
    /// The acquisition service: its instruments, their devices and their queues.
    /// An empty instrument name stands for the default instrument.
    /// </summary>
    public interface IAcquisition
    {
        string DefaultInstrumentName { get; }

        string ServerName { get; }

        string[] GetInstrumentNames();

        DeviceStatusInfo[] GetDeviceStatus(string instrumentName);

        void SetDeviceOperatingMode(string instrumentName, string deviceName, DeviceOperatingMode operatingMode);

        bool SubmitSequence(string instrumentName, AcquisitionSequence sequence, int priority, bool shouldGenerateBracketing, CfrAuditData auditData);

        Guid[] GetSequenceQueue(string instrumentName);

        AcquisitionSequence GetSequence(string instrumentName, Guid sequenceId);

        AcquisitionSample GetSample(string instrumentName, Guid sequenceId, Guid sampleId);

        bool InsertSample(string instrumentName, Guid sequenceId, int index, AcquisitionSample sample);

        bool RemoveSample(string instrumentName, Guid sequenceId, Guid sampleId);

        bool RemoveSamples(string instrumentName, Guid sequenceId, Guid[] sampleIds);

        bool RemoveSequence(string instrumentName, Guid sequenceId);

        bool IsPaused(string instrumentName);

        void Pause(string instrumentName);

        void Resume(string instrumentName);

        bool StartRun(string instrumentName);

        bool StopRun(string instrumentName);

        RunStateInfo GetRunStateInfo(string instrumentName);
    }
}
