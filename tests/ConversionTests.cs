/*
 * Tests the extension methods that convert between the module's models and the acquisition
 * service's types. An Injection is turned into a Sample, and the capability JSON in user text slot
 * 19 is read back. Sample types, run statuses, device statuses and operating modes are mapped in
 * both directions. The submitted experiment type is read from user label 19 of an experiment. Enum
 * descriptions and the flattening of exceptions into text are checked last.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;
using Thermo.Xcalibur.Common.Models;
using Thermo.Xcalibur.Common.Models.Experiment;
using Thermo.Xcalibur.Common.Models.Experiment.Capabilities;
using Thermo.Xcalibur.Common.Models.Experiment.Capabilities.Data;
using Thermo.Xcalibur.Common.Models.Experiment.Constants;
using Thermo.Xcalibur.Common.Models.Extensions;
using ThermoFisher.Foundation.Acquisition;
using ThermoFisher.Foundation.Configuration;
using ThermoFisher.Foundation.Data;
using Xunit;
using BusinessSampleType = ThermoFisher.CommonCore.Data.Business.SampleType;

namespace Thermo.Xcalibur.Service.Module.Acquisition.Tests
{
    public class ConversionTests
    {
        /// <summary>
        /// Red carries a Description and Blue does not, so the description test covers both the
        /// attribute text and the fallback to the member name.
        /// </summary>
        private enum Colour
        {
            [Description("Deep red")]
            Red,
            Blue,
        }

        /// <summary>
        /// A capability that is not one of the module's capability types.
        /// </summary>
        public class ForeignCapability : BaseCapabilityInfo
        {
        }

        /// <summary>
        /// Slot 19 of a converted sample's user text holds a serialized SampleExtensionInfo. This
        /// deserializes it so a test can look up each capability's data by its type.
        /// </summary>
        private static SampleExtensionInfo Capabilities(Sample sample) => sample.UserText[19].Deserialize<SampleExtensionInfo>();

        [Fact]
        public void SampleExtensions_ConvertInjectionsTypesAndStatuses()
        {
            // Every field the conversion copies gets a distinct value, so a swapped field fails
            // the tuple comparisons below.
            var injection = new Injection
            {
                InjectionName = "Name", Type = "QuantitationControl", RawFileNameWithoutExtension = "raw", VialPosition = "A1", InjectionVolume = 2.5,
                FullPathToInstrumentMethodFilenameWithoutExtension = "method", SampleId = "S1",
                InjExtData = { DilutionFactor = 3, BarcodeStatus = "Default", Barcode = "B", Comment = "comment", Level = "L1" },
            };
            injection.UserText[0] = "first";
            // The GhInjectionData placed in the capability slot must survive conversion next to
            // the ReInjectData that the conversion adds.
            injection.UserText[19] = new SampleExtensionInfo { CapabilityData = { new GhInjectionData { GhCardPosition = "Left" } } }.Serialize();

            // The 7 passed here comes back as the DisplayRowNumber of the ReInjectData checked
            // below.
            var sample = injection.ToSample(7);
            // The sample's Id is the injection's AcqSampleId, not its Id, and the type string
            // "QuantitationControl" parses to SampleType.QuantitationControl.
            Assert.Equal(("Name", SampleType.QuantitationControl, "raw", "A1", 2.5, "method", injection.AcqSampleId), (sample.SampleName, sample.SampleType, sample.RawFileName, sample.Vial, sample.InjectionVolume, sample.InstrumentMethodFileName, sample.Id));
            Assert.Equal((3.0, "B", "comment", "L1", "S1"), (sample.DilutionFactor, sample.Barcode, sample.Comment, sample.Level, sample.SampleId));
            // The converted sample keeps 20 user text slots, so index 19 stays valid for the
            // capability data.
            Assert.Equal(20, sample.UserText.Length);
            Assert.Equal("first", sample.UserText[0]);
            var data = Capabilities(sample).CapabilityData;
            Assert.Equal("Left", data.GetCapabilityDataByCapabilityType<GhInjectionData>().GhCardPosition);
            var reInject = data.GetCapabilityDataByCapabilityType<ReInjectData>();
            // ReInjectData takes the injection's Id, while the sample itself takes AcqSampleId.
            // For a plain conversion the label is NotApplicable and the original raw file name is
            // the injection's own.
            Assert.Equal((injection.Id, 7, "raw", InjectionDisplayLabel.NotApplicable), (reInject.Id, reInject.DisplayRowNumber, reInject.OriginalRawFileNameWithoutExtension, reInject.DisplayLabel));

            // The short alias "QC" must map to the same type as the full name.
            injection.Type = "QC";
            // For a re-injection the expected dilution factor is 1.0, not the 3 set in InjExtData,
            // while the comment still carries over. The ReInjectData label becomes ReInjection.
            var reinjected = injection.ConvertSample(3, isReinjected: true, isHiddenInjection: false);
            Assert.Equal((SampleType.QuantitationControl, "comment", 1.0), (reinjected.SampleType, reinjected.Comment, reinjected.DilutionFactor));
            Assert.Equal(InjectionDisplayLabel.ReInjection, Capabilities(reinjected).CapabilityData.GetCapabilityDataByCapabilityType<ReInjectData>().DisplayLabel);
            // A hidden injection takes the raw file name "Dummy", an empty sample id and comment,
            // and type User. HiddenInjection.AcquisitionSampleId serves as both the sample Id and
            // the ReInjectData Id.
            var hidden = injection.ConvertSample(4, isReinjected: false, isHiddenInjection: true);
            Assert.Equal(("Dummy", string.Empty, HiddenInjection.AcquisitionSampleId, SampleType.User, string.Empty), (hidden.RawFileName, hidden.SampleId, hidden.Id, hidden.SampleType, hidden.Comment));
            Assert.Equal(HiddenInjection.AcquisitionSampleId, Capabilities(hidden).CapabilityData.GetCapabilityDataByCapabilityType<ReInjectData>().Id);

            // ConvertSampleType maps "MatrixBlank" to Blank and an unknown string such as "Other"
            // to User. ToAcquisitionSampleType maps "MatrixBlank" to User, so the two string
            // conversions differ on that value.
            Assert.Equal(new[] { SampleType.Unknown, SampleType.Blank, SampleType.QuantitationControl, SampleType.User }, new[] { "ID", "MatrixBlank", "QC", "Other" }.Select(t => t.ConvertSampleType()).ToArray());
            Assert.Equal(new[] { SampleType.QuantitationControl, SampleType.Unknown, SampleType.User }, new[] { "QC", "ID", "MatrixBlank" }.Select(t => t.ToAcquisitionSampleType()).ToArray());
            Assert.Equal(BusinessSampleType.CalibrationBracketEnd, SampleType.CalibrationBracketEnd.ConvertSampleType());
            Assert.Equal(BusinessSampleType.CalibrationBracket, SampleType.CalibrationBracket.ConvertSampleType());
            Assert.Equal(BusinessSampleType.Blank, SampleType.Blank.ConvertSampleType());
            // InstrumentMethod has no business sample type and throws ArgumentOutOfRangeException
            // instead of falling back.
            Assert.Throws<ArgumentOutOfRangeException>(() => SampleType.InstrumentMethod.ConvertSampleType());
            // The mapping is not name for name: Waiting becomes Pending, Processing becomes
            // NotYetStarted, and Errored becomes Error.
            Assert.Equal(
                new[] { SampleRunStatus.Pending, SampleRunStatus.NotYetStarted, SampleRunStatus.Running, SampleRunStatus.Completed, SampleRunStatus.Error },
                new[] { SampleStatus.Waiting, SampleStatus.Processing, SampleStatus.Running, SampleStatus.Completed, SampleStatus.Errored }.Select(s => s.ConvertSampleStatus()).ToArray());
            // Display names differ from member names, for example CalibrationClear gives "Std
            // Clear" and CalibrationBracketStart gives "Start Bracket".
            Assert.Equal(new[] { "User", "Std Clear", "Start Bracket", "Instrument method", "Blank" }, new[] { SampleType.User, SampleType.CalibrationClear, SampleType.CalibrationBracketStart, SampleType.InstrumentMethod, SampleType.Blank }.Select(t => t.ToDisplayName()));
        }

        [Fact]
        public void DeviceExtensions_ConvertStatusesAndOperatingModes()
        {
            // Multi-word statuses are split into spaced words, and StandBy gives "Standby".
            Assert.Equal(new[] { "Standby", "Ready To Download", "Direct Control" }, new[] { DeviceStatus.StandBy, DeviceStatus.ReadyToDownload, DeviceStatus.DirectControl }.Select(s => s.GetDeviceStateString()));
            // A value outside the enum, such as 99, throws rather than giving a default string.
            Assert.Throws<ArgumentOutOfRangeException>(() => ((DeviceStatus)99).GetDeviceStateString());

            var device = new DeviceStatusInfo { Name = "AS", Description = "Autosampler", Status = DeviceStatus.Error, DeviceType = DeviceType.Autosampler };
            var model = device.ConvertDeviceStatusInfoToDeviceModelInfo();
            // Status is the enum name as text, and IsAutosampler follows DeviceType. The source
            // DeviceStatusInfo is kept as AcqDeviceStatus.
            Assert.Equal(("AS", "Autosampler", "Error", DeviceStatus.Error, true, (object)device), (model.Name, model.Description, model.Status, model.DeviceStatus, model.IsAutosampler, model.AcqDeviceStatus));
            // A null status info yields a null model instead of throwing.
            Assert.Null(((DeviceStatusInfo)null).ConvertDeviceStatusInfoToDeviceModelInfo());

            // Integer 1 is the calibration mix and 2 is plain calibration.
            Assert.Equal(new[] { DeviceOperatingMode.SampleAcquisition, DeviceOperatingMode.SampleCalibrationMix, DeviceOperatingMode.SampleCalibration }, new[] { 0, 1, 2 }.Select(o => o.ToDeviceOperatingMode()).ToArray());
        }

        [Fact]
        public void GetSubmittedExperimentType_ReadsTheCapabilityLabel()
        {
            // Both a null experiment and one whose label 19 is empty count as Standard.
            Assert.Equal(SubmitExperimentType.Standard, CapabilitiesManager.GetSubmittedExperimentType(null));
            Assert.Equal(SubmitExperimentType.Standard, CapabilitiesManager.GetSubmittedExperimentType(Experiment.With()));
            Assert.Equal(SubmitExperimentType.Gateshead, CapabilitiesManager.GetSubmittedExperimentType(Experiment.With().WithCapability(CapabilityTypes.Gateshead, new GhInfoCapability())));
            Assert.Equal(SubmitExperimentType.AcquireX, CapabilitiesManager.GetSubmittedExperimentType(Experiment.With().WithCapability(CapabilityTypes.AcquireX, new BaseCapabilityInfo())));

            var labelled = Experiment.With();
            // An empty Capabilities dictionary is still Standard, but a key the method does not
            // map to a known type gives Unknown.
            labelled.UserLabel[19] = "{\"Capabilities\":{}}";
            Assert.Equal(SubmitExperimentType.Standard, CapabilitiesManager.GetSubmittedExperimentType(labelled));
            labelled.UserLabel[19] = "{\"Capabilities\":{\"7\":{}}}";
            Assert.Equal(SubmitExperimentType.Unknown, CapabilitiesManager.GetSubmittedExperimentType(labelled));
            // The label is written with type names, so a capability class outside the module's
            // types fails to deserialize. The resulting JsonSerializationException reaches the
            // caller.
            Assert.Throws<JsonSerializationException>(() => CapabilitiesManager.GetSubmittedExperimentType(Experiment.With().WithCapability(CapabilityTypes.Gateshead, new ForeignCapability())));
        }

        [Fact]
        public void EnumAndExceptionExtensions_DescribeValuesAndErrors()
        {
            // Red gives its Description, Blue gives its name, the undefined value 5 gives its
            // number, and null gives an empty string.
            Assert.Equal(new[] { "Deep red", "Blue", "5", string.Empty }, new Enum[] { Colour.Red, Colour.Blue, (Colour)5, null }.Select(c => c.GetEnumDescription(null)));

            // The expected text "a", "b", "c", each followed by a newline, shows that inner
            // exceptions are followed and nested aggregates are walked in order.
            var aggregate = new AggregateException(new Exception("a", new Exception("b")), new AggregateException(new Exception("c")));
            Assert.Equal(string.Join(Environment.NewLine, "a", "b", "c") + Environment.NewLine, aggregate.ToFlatten());

            // Both the outer and the inner exception appear with their type and message, under
            // padded labels.
            var text = new InvalidOperationException("outer", new ArgumentException("inner")).ToMessageAndCompleteStacktrace();
            Assert.Contains("Exception type: System.InvalidOperationException", text);
            Assert.Contains("Message       : outer", text);
            Assert.Contains("Exception type: System.ArgumentException", text);
            Assert.Contains("Message       : inner", text);
        }
    }
}
