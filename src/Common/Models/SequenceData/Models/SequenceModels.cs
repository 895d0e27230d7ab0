using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Thermo.Xcalibur.Common.Models.Experiment.Constants;
using ThermoFisher.CommonCore.Data.Interfaces;

namespace Thermo.Xcalibur.Common.Models.SequenceData.Models
{
    /// <summary>
    /// The status of a sample of the acquisition queue.
    /// </summary>
    public interface IAcquisitionSampleStatusInfo
    {
        /// <summary>
        /// Gets the id of the injection the sample runs.
        /// </summary>
        Guid InjectionId { get; }
    }

    /// <summary>
    /// A sample of the acquisition queue.
    /// </summary>
    public class SampleInformationModel : ISampleInformation, IAcquisitionSampleStatusInfo
    {
        /// <summary>
        /// Gets or sets the id of the acquisition sample.
        /// </summary>
        public Guid Id { get; set; }

        public Guid InjectionId { get; set; }

        public SampleRunStatus Status { get; set; }

        public int DisplayRowNumber { get; set; }

        public string OriginalRawFileNameWithoutExtension { get; set; }

        public string RawFileName { get; set; }

        public bool IsStartUpMethod { get; set; }

        public bool IsShutDownMethod { get; set; }

        public string[] UserText { get; set; } = Enumerable.Repeat(string.Empty, 20).ToArray();
    }

    /// <summary>
    /// A sequence of the acquisition queue.
    /// </summary>
    public class AcquisitionSequenceInfo
    {
        public Guid Id { get; set; }

        public string ApplicationName { get; set; }

        public string SequenceFileName { get; set; }

        public string WorkingSequenceFileName { get; set; }

        public OtherSubmitSequenceData OtherSequenceData { get; set; }

        public string[] ExperimentUserLabels { get; } = Enumerable.Repeat(string.Empty, 20).ToArray();

        public List<SampleInformationModel> AcquisitionSamples { get; } = new List<SampleInformationModel>();

        /// <summary>
        /// Gets or sets a value indicating whether the experiment ended normally.
        /// </summary>
        public bool IsNormalEnded { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether samples were deleted by a skip-to.
        /// </summary>
        public bool IsDeletedSkipTo { get; set; }
    }

    /// <summary>
    /// The data of a submission that the sequence carries as its private metadata.
    /// </summary>
    public class OtherSubmitSequenceData
    {
        public OtherSubmitSequenceData()
        {
        }

        public OtherSubmitSequenceData(string json)
        {
            Deserialize(json);
        }

        public int StartSequenceRowNumber { get; set; }

        public int EndSequenceRowNumber { get; set; }

        public bool QualitativeProcess { get; set; }

        public bool QuantitativeProcess { get; set; }

        public bool Reports { get; set; }

        public bool Programs { get; set; }

        public bool QuantitativeSummary { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the sequence was submitted by the experiment workflow.
        /// </summary>
        public bool IsUsedWorkflow { get; set; }

        public string ExperimentJobId { get; set; }

        public bool IsAcquireXSubmission { get; set; }

        public string Serialize() => JsonConvert.SerializeObject(this);

        /// <summary>
        /// Reads the values of a JSON text into this instance.
        /// </summary>
        public void Deserialize(string json) => JsonConvert.PopulateObject(json, this);
    }

    /// <summary>
    /// The run state of the acquisition.
    /// </summary>
    public class RunStateModelInfo
    {
        public RunStateModelInfo(string jobId, AcqusitionRunState acqRunState)
        {
            JobId = jobId;
            AcqRunState = acqRunState;
        }

        public string JobId { get; }

        public AcqusitionRunState AcqRunState { get; }

        /// <summary>
        /// Gets or sets the text of the run state.
        /// </summary>
        public string AcqRunStateAlias { get; set; }

        public Guid SequenceId { get; set; }

        public Guid SampleId { get; set; }

        public AcquisitionSequenceInfo SequenceInfo { get; set; }

        public bool IsPaused { get; set; }
    }
}
