/*
 * Converts injections from the experiment model into the acquisition library's Sample records, and
 * translates sample types and statuses between the experiment model, the acquisition library and
 * the raw-file data library. ToSample copies the injection's extended data and user text, while
 * ConvertSample fills fixed defaults and can mask the row as a hidden injection. Both end in
 * UpdateReinjectDataInfo, which attaches a ReInjectData record carrying the injection id, display
 * row and original raw file name.
 */
namespace Thermo.Xcalibur.Service.Module.Acquisition
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    using Common.Models;
    using Common.Models.Experiment;
    using Common.Models.Experiment.Capabilities;
    using Common.Models.Experiment.Capabilities.Data;
    using Common.Models.Experiment.Constants;

    using ThermoFisher.Foundation.Acquisition;
    using ThermoFisher.Foundation.Data;

    using SampleStatus = Common.Models.Experiment.Constants.SampleRunStatus;

    [ExcludeFromCodeCoverage]
    public static class SampleExtensions
    {
        public static ThermoFisher.Foundation.Data.Sample ToSample(this IInjection injection, int displayRowNum)
        {
            var extension = injection.InjExtData;
            // Parsing ignores case and its result is not checked. Unrecognised or null text
            // therefore leaves the enum's zero value instead of failing the conversion.
            Enum.TryParse(extension.BarcodeStatus, true, out BarcodeStatus barcodeStatus);

            // The type is parsed by enum member name here, so "quantitationcontrol" yields
            // QuantitationControl. ConvertSample instead maps short codes such as "QC" through
            // ConvertSampleType.
            Enum.TryParse(injection.Type, true, out SampleType injectionType);
            var sample = new ThermoFisher.Foundation.Data.Sample
            {
                Path = injection.ExperimentPath ?? string.Empty,
                SampleName = injection.InjectionName ?? string.Empty,
                RawFileName = injection.RawFileNameWithoutExtension ?? string.Empty,
                InjectionVolume = injection.InjectionVolume,
                Vial = injection.VialPosition ?? string.Empty,
                InstrumentMethodFileName = injection.FullPathToInstrumentMethodFilenameWithoutExtension ?? string.Empty,
                Id = injection.AcqSampleId,
                DilutionFactor = extension.DilutionFactor,
                BarcodeStatus = barcodeStatus,
                IstdAmount = extension.IstdAmount,
                SampleVolume = extension.SampleVolume,
                SampleWeight = extension.SampleWeight,
                ProcessingMethodFileName = extension.ProcessingMethodFileName ?? string.Empty,
                Barcode = extension.Barcode ?? string.Empty,
                CalibrationFileName = extension.CalibrationFileName ?? string.Empty,
                Comment = extension.Comment ?? string.Empty,
                Level = extension.Level ?? string.Empty,
                SampleType = injectionType,
                SampleId = injection.SampleId ?? string.Empty,
                UserText = Enumerable.Repeat(string.Empty, 20).ToArray()
            };

            // The sample already holds a 20-slot array of empty strings, so the copy overwrites
            // slots from index 0 and any slots the injection does not supply stay empty.
            // UpdateReinjectDataInfo reads the last slot afterwards.
            injection.UserText.CopyTo(sample.UserText, 0);

            // ToSample never marks a reinjection, so the display label is always NotApplicable.
            UpdateReinjectDataInfo(
                injection.Id,
                injection.RawFileNameWithoutExtension,
                displayRowNum,
                false,
                sample);

            return sample;
        }

        public static ThermoFisher.Foundation.Data.Sample ConvertSample(
            this IInjection injection,
            int displayRowNum,
            bool isReinjected,
            bool isHiddenInjection)
        {
            // Unlike ToSample, the extended fields take fixed defaults: dilution factor 1, amounts
            // and volumes 0, and empty file names. Only the comment comes from InjExtData, and
            // only when InjExtData exists and the comment is non-empty.
            var sample = new ThermoFisher.Foundation.Data.Sample
            {
                Path = injection.ExperimentPath ?? string.Empty,
                SampleName = injection.InjectionName ?? string.Empty,
                RawFileName = injection.RawFileNameWithoutExtension ?? string.Empty,
                InjectionVolume = injection.InjectionVolume,
                Vial = injection.VialPosition ?? string.Empty,
                InstrumentMethodFileName = injection.FullPathToInstrumentMethodFilenameWithoutExtension ?? string.Empty,
                Id = injection.AcqSampleId,
                DilutionFactor = 1,
                BarcodeStatus = BarcodeStatus.Default,
                IstdAmount = 0,
                SampleVolume = 0,
                SampleWeight = 0,
                ProcessingMethodFileName = string.Empty,
                Barcode = string.Empty,
                CalibrationFileName = string.Empty,
                Comment = injection.InjExtData != null &&
                          !string.IsNullOrEmpty(injection.InjExtData.Comment)
                    ? injection.InjExtData.Comment
                    : string.Empty,
                Level = string.Empty,
                UserText = Enumerable.Repeat(string.Empty, 20).ToArray(),
                SampleType = ConvertSampleType(injection.Type),
                SampleId = injection.SampleId ?? string.Empty
            };

            // The id used for the reinjection record starts as the injection's own id and is
            // replaced only for hidden injections.
            var id = injection.Id;

            // A hidden injection becomes a plain User sample with a "Dummy" raw file name. Both
            // the sample and its reinjection record get the shared hidden-injection id, but the
            // record still stores the injection's real raw file name.
            if (isHiddenInjection)
            {
                sample.RawFileName = "Dummy";
                sample.SampleId = string.Empty;
                sample.Id = HiddenInjection.AcquisitionSampleId;
                sample.SampleType = SampleType.User;
                sample.Comment = string.Empty;
                id = HiddenInjection.AcquisitionSampleId;
            }

            UpdateReinjectDataInfo(id, injection.RawFileNameWithoutExtension, displayRowNum, isReinjected, sample);
            return sample;
        }

        /// <summary>
        /// Builds one ReInjectData record and attaches it through CapabilitiesManager. Which call
        /// is used depends only on whether user text slot 19, the last of the 20, is blank.
        /// </summary>
        private static void UpdateReinjectDataInfo(Guid injectionId, 
            string rawFileNameWithoutExtension, 
            int displayRowNum,
            bool isReinjected,
            ThermoFisher.Foundation.Data.Sample sample)
        {
            ReInjectData reInjectData = new ReInjectData
            {
                Id = injectionId,
                DisplayRowNumber = displayRowNum,
                OriginalRawFileNameWithoutExtension = rawFileNameWithoutExtension,
                DisplayLabel = isReinjected ? InjectionDisplayLabel.ReInjection : InjectionDisplayLabel.NotApplicable
            };

            if (string.IsNullOrWhiteSpace(sample.UserText[19]))
            {
                CapabilitiesManager.SetSampleExtensionInfo(
                    sample,
                    new[] { (BaseCapabilityData)reInjectData });
            }
            else
            {
                CapabilitiesManager.AddCapabilityData(
                    sample,
                    reInjectData);
            }
        }

        /// <summary>
        /// Maps experiment type codes by exact, case-sensitive match, e.g. "ID" becomes Unknown and
        /// "MatrixBlank" becomes Blank. Null, "qc" or any other text becomes User.
        /// </summary>
        public static SampleType ConvertSampleType(this string sampleTypeName)
        {
            switch (sampleTypeName)
            {
                case "ID":
                    return SampleType.Unknown;
                case "MatrixBlank":
                    return SampleType.Blank;
                case "QC":
                    return SampleType.QuantitationControl;
                default:
                    return SampleType.User;
            }
        }

        [ExcludeFromCodeCoverage]
        public static SampleStatus ConvertSampleStatus(this ThermoFisher.Foundation.Acquisition.SampleStatus sampleStatus)
        {
            // Running, Completed and Errored map by name, with Errored becoming Error. Every other
            // acquisition status reports NotYetStarted.
            switch (sampleStatus)
            {
                case ThermoFisher.Foundation.Acquisition.SampleStatus.Running:
                    return SampleStatus.Running;
                case ThermoFisher.Foundation.Acquisition.SampleStatus.Completed:
                    return SampleStatus.Completed;
                case ThermoFisher.Foundation.Acquisition.SampleStatus.Errored:
                    return SampleStatus.Error;
                default:
                    return SampleStatus.NotYetStarted;
            }
        }

        /// <summary>
        /// Performs the same lookup as ConvertSampleType(string), except that "MatrixBlank" is not
        /// recognised. Here it therefore becomes User rather than Blank.
        /// </summary>
        public static SampleType ToAcquisitionSampleType(this string acqxSampleTypeName)
        {
            switch (acqxSampleTypeName)
            {
                case "QC":
                    return SampleType.QuantitationControl;
                case "ID":
                    return SampleType.Unknown;
                default:
                    return SampleType.User; // We should get one of the above values, but in case of an error, just make it the 'normal' sample type
            }
        }

        /// <summary>
        /// Converts the internal Value to a Display Name.
        /// </summary>
        /// <param name="value">The Sample Type value.</param>
        /// <returns>A display name.</returns>
        [ExcludeFromCodeCoverage]
        public static string ToDisplayName(this SampleType value)
        {
            // The result starts as the member name. The first four cases, and any unlisted member
            // such as Blank, keep that name; the calibration and instrument-method types get
            // shorter labels, e.g. CalibrationBracketStart becomes "Start Bracket".
            string result = value.ToString();

            switch (value)
            {
                case SampleType.Unknown:
                case SampleType.User:
                case SampleType.QuantitationControl:
                case SampleType.MethodInjection:
                    break;
                case SampleType.CalibrationClear:
                    result = "Std Clear";
                    break;
                case SampleType.CalibrationUpdate:
                    result = "Std Update";
                    break;
                case SampleType.CalibrationBracket:
                    result = "Std Bracket";
                    break;
                case SampleType.CalibrationBracketStart:
                    result = "Start Bracket";
                    break;
                case SampleType.CalibrationBracketEnd:
                    result = "End Bracket";
                    break;
                case SampleType.InstrumentMethod:
                    result = "Instrument method";
                    break;
            }

            return result;
        }

        [ExcludeFromCodeCoverage]
        public static ThermoFisher.CommonCore.Data.Business.SampleType ConvertSampleType(this SampleType type)
        {
            switch (type)
            {
                case SampleType.Unknown:
                    return ThermoFisher.CommonCore.Data.Business.SampleType.Unknown;
                case SampleType.User:
                    return ThermoFisher.CommonCore.Data.Business.SampleType.User;
                case SampleType.QuantitationControl:
                    return ThermoFisher.CommonCore.Data.Business.SampleType.QuantitationControl;
                case SampleType.CalibrationClear:
                    return ThermoFisher.CommonCore.Data.Business.SampleType.CalibrationClear;
                case SampleType.CalibrationUpdate:
                    return ThermoFisher.CommonCore.Data.Business.SampleType.CalibrationUpdate;
                case SampleType.CalibrationBracket:
                    return ThermoFisher.CommonCore.Data.Business.SampleType.CalibrationBracket;
                case SampleType.Blank:
                    return ThermoFisher.CommonCore.Data.Business.SampleType.Blank;
                case SampleType.CalibrationBracketStart:
                    return ThermoFisher.CommonCore.Data.Business.SampleType.CalibrationBracketStart;
                case SampleType.CalibrationBracketEnd:
                    return ThermoFisher.CommonCore.Data.Business.SampleType.CalibrationBracketEnd;
                case SampleType.MethodInjection:
                    return ThermoFisher.CommonCore.Data.Business.SampleType.MethodInjection;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type));
            }
        }
    }
}
