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

        /// <summary>
        /// Gets or sets the injection identifier.
        /// </summary>
        public Guid InjectionId { get; set; }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        public SampleRunStatus Status { get; set; }

        /// <summary>
        /// Gets or sets the display row number.
        /// </summary>
        public int DisplayRowNumber { get; set; }

        /// <summary>
        /// Gets or sets the original raw file name without extension.
        /// </summary>
        public string OriginalRawFileNameWithoutExtension { get; set; }

        /// <summary>
        /// Gets or sets the raw file name.
        /// </summary>
        public string RawFileName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the sample runs the startup method.
        /// </summary>
        public bool IsStartUpMethod { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the sample runs the shutdown method.
        /// </summary>
        public bool IsShutDownMethod { get; set; }

        /// <summary>
        /// Gets or sets the user text.
        /// </summary>
        public string[] UserText { get; set; } = Enumerable.Repeat(string.Empty, 20).ToArray();
    }

    /// <summary>
    /// A sequence of the acquisition queue.
    /// </summary>
    public class AcquisitionSequenceInfo
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the application name.
        /// </summary>
        public string ApplicationName { get; set; }

        /// <summary>
        /// Gets or sets the sequence file name.
        /// </summary>
        public string SequenceFileName { get; set; }

        /// <summary>
        /// Gets or sets the working sequence file name.
        /// </summary>
        public string WorkingSequenceFileName { get; set; }

        /// <summary>
        /// Gets or sets the other sequence data.
        /// </summary>
        public OtherSubmitSequenceData OtherSequenceData { get; set; }

        /// <summary>
        /// Gets the experiment user labels.
        /// </summary>
        public string[] ExperimentUserLabels { get; } = Enumerable.Repeat(string.Empty, 20).ToArray();

        /// <summary>
        /// Gets the acquisition samples.
        /// </summary>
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
        /// <summary>
        /// Initializes a new instance of the <see cref="OtherSubmitSequenceData"/> class.
        /// </summary>
        public OtherSubmitSequenceData()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OtherSubmitSequenceData"/> class.
        /// </summary>
        public OtherSubmitSequenceData(string json)
        {
            Deserialize(json);
        }

        /// <summary>
        /// Gets or sets the start sequence row number.
        /// </summary>
        public int StartSequenceRowNumber { get; set; }

        /// <summary>
        /// Gets or sets the end sequence row number.
        /// </summary>
        public int EndSequenceRowNumber { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the qualitative processing runs.
        /// </summary>
        public bool QualitativeProcess { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the quantitative processing runs.
        /// </summary>
        public bool QuantitativeProcess { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether reports are generated.
        /// </summary>
        public bool Reports { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the programs run.
        /// </summary>
        public bool Programs { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the quantitative summary runs.
        /// </summary>
        public bool QuantitativeSummary { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the sequence was submitted by the experiment workflow.
        /// </summary>
        public bool IsUsedWorkflow { get; set; }

        /// <summary>
        /// Gets or sets the experiment job identifier.
        /// </summary>
        public string ExperimentJobId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether AcquireX submitted the sequence.
        /// </summary>
        public bool IsAcquireXSubmission { get; set; }

        /// <summary>
        /// Serializes this instance.
        /// </summary>
        /// <returns>The JSON text.</returns>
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
        /// <summary>
        /// Initializes a new instance of the <see cref="RunStateModelInfo"/> class.
        /// </summary>
        public RunStateModelInfo(string jobId, AcqusitionRunState acqRunState)
        {
            JobId = jobId;
            AcqRunState = acqRunState;
        }

        /// <summary>
        /// Gets the job identifier.
        /// </summary>
        public string JobId { get; }

        /// <summary>
        /// Gets the acquisition run state.
        /// </summary>
        public AcqusitionRunState AcqRunState { get; }

        /// <summary>
        /// Gets or sets the text of the run state.
        /// </summary>
        public string AcqRunStateAlias { get; set; }

        /// <summary>
        /// Gets or sets the sequence identifier.
        /// </summary>
        public Guid SequenceId { get; set; }

        /// <summary>
        /// Gets or sets the sample identifier.
        /// </summary>
        public Guid SampleId { get; set; }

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
