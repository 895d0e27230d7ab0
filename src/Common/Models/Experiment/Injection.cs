using System;
using System.Linq;

namespace Thermo.Xcalibur.Common.Models.Experiment
{
    /// <summary>
    /// An injection of an experiment.
    /// </summary>
    public interface IInjection
    {
        /// <summary>
        /// Gets the identifier.
        /// </summary>
        Guid Id { get; }

        /// <summary>
        /// Gets or sets the id of the acquisition sample that runs this injection.
        /// </summary>
        Guid AcqSampleId { get; set; }

        /// <summary>
        /// Gets the sample identifier.
        /// </summary>
        string SampleId { get; }

        /// <summary>
        /// Gets the injection name.
        /// </summary>
        string InjectionName { get; }

        /// <summary>
        /// Gets the sample type name.
        /// </summary>
        string Type { get; }

        /// <summary>
        /// Gets the experiment path.
        /// </summary>
        string ExperimentPath { get; }

        /// <summary>
        /// Gets the raw file name without extension.
        /// </summary>
        string RawFileNameWithoutExtension { get; }

        /// <summary>
        /// Gets the injection volume.
        /// </summary>
        double InjectionVolume { get; }

        /// <summary>
        /// Gets the vial position.
        /// </summary>
        string VialPosition { get; }

        /// <summary>
        /// Gets the full path to instrument method filename without extension.
        /// </summary>
        string FullPathToInstrumentMethodFilenameWithoutExtension { get; }

        /// <summary>
        /// Gets the 20 user texts; text 19 holds the capability data.
        /// </summary>
        string[] UserText { get; }

        /// <summary>
        /// Gets the processing data of the injection.
        /// </summary>
        InjectionExtendedData InjExtData { get; }
    }

    /// <summary>
    /// An injection of an experiment.
    /// </summary>
    public class Injection : IInjection
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Gets or sets the acquisition sample identifier.
        /// </summary>
        public Guid AcqSampleId { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Gets or sets the sample identifier.
        /// </summary>
        public string SampleId { get; set; }

        /// <summary>
        /// Gets or sets the injection name.
        /// </summary>
        public string InjectionName { get; set; }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the experiment path.
        /// </summary>
        public string ExperimentPath { get; set; }

        /// <summary>
        /// Gets or sets the raw file name without extension.
        /// </summary>
        public string RawFileNameWithoutExtension { get; set; }

        /// <summary>
        /// Gets or sets the raw file name with extension.
        /// </summary>
        public string RawFileNameWithExtension { get; set; }

        /// <summary>
        /// Gets or sets the injection volume.
        /// </summary>
        public double InjectionVolume { get; set; }

        /// <summary>
        /// Gets or sets the vial position.
        /// </summary>
        public string VialPosition { get; set; }

        /// <summary>
        /// Gets or sets the full path to instrument method filename without extension.
        /// </summary>
        public string FullPathToInstrumentMethodFilenameWithoutExtension { get; set; }

        /// <summary>
        /// Gets or sets the user text.
        /// </summary>
        public string[] UserText { get; set; } = Enumerable.Repeat(string.Empty, 20).ToArray();

        /// <summary>
        /// Gets or sets the processing data of the injection.
        /// </summary>
        public InjectionExtendedData InjExtData { get; set; } = new InjectionExtendedData();
    }

    /// <summary>
    /// The processing data of an injection.
    /// </summary>
    public class InjectionExtendedData
    {
        /// <summary>
        /// Gets or sets the dilution factor.
        /// </summary>
        public double DilutionFactor { get; set; } = 1;

        /// <summary>
        /// Gets or sets the barcode status.
        /// </summary>
        public string BarcodeStatus { get; set; }

        /// <summary>
        /// Gets or sets the internal standard amount.
        /// </summary>
        public double IstdAmount { get; set; }

        /// <summary>
        /// Gets or sets the sample volume.
        /// </summary>
        public double SampleVolume { get; set; }

        /// <summary>
        /// Gets or sets the sample weight.
        /// </summary>
        public double SampleWeight { get; set; }

        /// <summary>
        /// Gets or sets the processing method file name.
        /// </summary>
        public string ProcessingMethodFileName { get; set; }

        /// <summary>
        /// Gets or sets the barcode.
        /// </summary>
        public string Barcode { get; set; }

        /// <summary>
        /// Gets or sets the calibration file name.
        /// </summary>
        public string CalibrationFileName { get; set; }

        /// <summary>
        /// Gets or sets the comment.
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Gets or sets the level.
        /// </summary>
        public string Level { get; set; }
    }
}
