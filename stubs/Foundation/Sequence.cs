// Stand-in for the Thermo Foundation Acquisition Service's client API (ThermoFisher.Foundation.*): the sample and
// sequence that a client submits to the instrument queue.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ThermoFisher.Foundation.Data;

namespace ThermoFisher.Foundation.Data
{
    /// <summary>
    /// The type of a sample.
    /// </summary>
    public enum SampleType
    {
        Unknown,
        User,
        Blank,
        QuantitationControl,
        CalibrationClear,
        CalibrationUpdate,
        CalibrationBracket,
        CalibrationBracketStart,
        CalibrationBracketEnd,
        MethodInjection,
        InstrumentMethod,
    }

    /// <summary>
    /// The status of the barcode of a vial.
    /// </summary>
    public enum BarcodeStatus
    {
        Default,
    }

    /// <summary>
    /// The bracketing of a sequence.
    /// </summary>
    public enum BracketType
    {
        None,
    }

    /// <summary>
    /// A sample of a sequence.
    /// </summary>
    public class Sample
    {
        public Guid Id { get; set; }

        public string Path { get; set; } = string.Empty;

        public string SampleName { get; set; } = string.Empty;

        public string RawFileName { get; set; } = string.Empty;

        public double InjectionVolume { get; set; }

        public string Vial { get; set; } = string.Empty;

        public string InstrumentMethodFileName { get; set; } = string.Empty;

        public double DilutionFactor { get; set; } = 1;

        public BarcodeStatus BarcodeStatus { get; set; }

        public double IstdAmount { get; set; }

        public double SampleVolume { get; set; }

        public double SampleWeight { get; set; }

        public string ProcessingMethodFileName { get; set; } = string.Empty;

        public string Barcode { get; set; } = string.Empty;

        public string CalibrationFileName { get; set; } = string.Empty;

        public string Comment { get; set; } = string.Empty;

        public string Level { get; set; } = string.Empty;

        public SampleType SampleType { get; set; }

        public string SampleId { get; set; } = string.Empty;

        public string[] UserText { get; set; } = Enumerable.Repeat(string.Empty, 20).ToArray();
    }
}

namespace ThermoFisher.Foundation.Acquisition
{
    /// <summary>
    /// A sample in the instrument queue.
    /// </summary>
    public class AcquisitionSample : Sample
    {
        public AcquisitionSample(string instrumentMethod)
        {
            InstrumentMethodFileName = instrumentMethod ?? string.Empty;
        }

        public AcquisitionSample(Sample sample)
        {
            foreach (var property in typeof(Sample).GetProperties())
            {
                property.SetValue(this, property.GetValue(sample));
            }

            UserText = (string[])sample.UserText.Clone();
        }

        public bool IsStartUpMethod { get; set; }

        public bool IsShutDownMethod { get; set; }

        public SampleStatus Status { get; set; }

        /// <summary>
        /// A copy, as a client receives it from the service.
        /// </summary>
        internal AcquisitionSample Copy()
        {
            var copy = (AcquisitionSample)MemberwiseClone();
            copy.UserText = (string[])UserText.Clone();
            return copy;
        }
    }

    /// <summary>
    /// The samples of a sequence.
    /// </summary>
    public class AcquisitionSampleCollection : Collection<AcquisitionSample>
    {
    }

    /// <summary>
    /// A program run before or after the acquisition. The stand-in service runs no programs.
    /// </summary>
    public class Program
    {
        public Program(string path, bool isSynchronous)
        {
        }
    }

    /// <summary>
    /// The 21 CFR Part 11 audit data of a submission. The stand-in service keeps no audit trail.
    /// </summary>
    public class CfrAuditData
    {
        public CfrAuditData(string logOnName, string fullName, string workstationName, string clientApplicationName, string dataSetName, string comment)
        {
        }
    }

    /// <summary>
    /// The parameters of an acquisition.
    /// </summary>
    public class AcquisitionParameters
    {
        public AcquisitionParameters(string userName, bool isDryRun, DeviceOperatingMode operatingMode, string[] devices, int configuration, string trayName, string[] userLabels)
        {
            UserLabels = userLabels;
        }

        public string[] UserLabels { get; }

        public string OriginalSequenceFileName { get; set; }

        public string WorkingSequenceFileName { get; set; }

        public Program PreAcquisitionProgram { get; set; }

        public Program PostAcquisitionProgram { get; set; }

        public string FinalDestinationFolder { get; set; }

        public bool ShouldStartWhenReady { get; set; }
    }

    /// <summary>
    /// A sequence in the instrument queue.
    /// </summary>
    public class AcquisitionSequence
    {
        public AcquisitionSequence(Guid id, string name, AcquisitionSampleCollection samples, AcquisitionParameters parameters)
        {
            Id = id;
            AcquisitionSamples = samples;
            AcquisitionParameters = parameters;
        }

        public Guid Id { get; }

        public string ApplicationName { get; set; }

        public BracketType BracketType { get; set; }

        public string SequencePrivateMetadataJson { get; set; }

        public AcquisitionSampleCollection AcquisitionSamples { get; }

        public AcquisitionParameters AcquisitionParameters { get; }

        /// <summary>
        /// A copy, as a client receives it from the service.
        /// </summary>
        internal AcquisitionSequence Copy()
        {
            var samples = new AcquisitionSampleCollection();
            foreach (var sample in AcquisitionSamples)
            {
                samples.Add(sample.Copy());
            }

            return new AcquisitionSequence(Id, null, samples, AcquisitionParameters)
            {
                ApplicationName = ApplicationName,
                BracketType = BracketType,
                SequencePrivateMetadataJson = SequencePrivateMetadataJson,
            };
        }
    }
}
