using System;
using System.Linq;

namespace Thermo.Xcalibur.Common.Models.Experiment
{
    /// <summary>
    /// An injection of an experiment.
    /// </summary>
    public interface IInjection
    {
        Guid Id { get; }

        /// <summary>
        /// Gets or sets the id of the acquisition sample that runs this injection.
        /// </summary>
        Guid AcqSampleId { get; set; }

        string SampleId { get; }

        string InjectionName { get; }

        /// <summary>
        /// Gets the sample type name.
        /// </summary>
        string Type { get; }

        string ExperimentPath { get; }

        string RawFileNameWithoutExtension { get; }

        double InjectionVolume { get; }

        string VialPosition { get; }

        string FullPathToInstrumentMethodFilenameWithoutExtension { get; }

        /// <summary>
        /// Gets the 20 user texts; text 19 holds the capability data.
        /// </summary>
        string[] UserText { get; }

        InjectionExtendedData InjExtData { get; }
    }

    /// <summary>
    /// An injection of an experiment.
    /// </summary>
    public class Injection : IInjection
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public Guid AcqSampleId { get; set; } = Guid.NewGuid();

        public string SampleId { get; set; }

        public string InjectionName { get; set; }

        public string Type { get; set; }

        public string ExperimentPath { get; set; }

        public string RawFileNameWithoutExtension { get; set; }

        public string RawFileNameWithExtension { get; set; }

        public double InjectionVolume { get; set; }

        public string VialPosition { get; set; }

        public string FullPathToInstrumentMethodFilenameWithoutExtension { get; set; }

        public string[] UserText { get; set; } = Enumerable.Repeat(string.Empty, 20).ToArray();

        public InjectionExtendedData InjExtData { get; set; } = new InjectionExtendedData();
    }

    /// <summary>
    /// The processing data of an injection.
    /// </summary>
    public class InjectionExtendedData
    {
        public double DilutionFactor { get; set; } = 1;

        public string BarcodeStatus { get; set; }

        public double IstdAmount { get; set; }

        public double SampleVolume { get; set; }

        public double SampleWeight { get; set; }

        public string ProcessingMethodFileName { get; set; }

        public string Barcode { get; set; }

        public string CalibrationFileName { get; set; }

        public string Comment { get; set; }

        public string Level { get; set; }
    }
}
