using System;
using Thermo.Xcalibur.Common.Models.Experiment.Capabilities;
using Thermo.Xcalibur.Common.Models.Experiment.Capabilities.Data;
using Thermo.Xcalibur.Common.Models.Extensions;
using Thermo.Xcalibur.Common.Models.SequenceData.Models;
using AcquisitionSample = ThermoFisher.Foundation.Acquisition.AcquisitionSample;

namespace Thermo.Xcalibur.Service.Module.Acquisition
{
    /// <summary>
    /// This class handles all communication to the Thermo Foundation Acquisition Service.
    /// </summary>
    public partial class AcquisitionManager
    {
        /// <summary>
        /// Index of the sample user text column holding the capability data
        /// </summary>
        private const int CapabilityDataIndex = 19;

        /// <summary>
        /// Creates the sample information of an acquisition sample, from the sample and the
        /// <see cref="ReInjectData"/> in its capability data.
        /// </summary>
        /// <param name="acqSample">The acquisition sample.</param>
        /// <param name="rowNumber">The row number of the sample; advanced to the next row.</param>
        /// <returns>The sample information.</returns>
        private SampleInformationModel CreateSampleInformation(AcquisitionSample acqSample, ref int rowNumber)
        {
            // Column 19 of UserText holds the serialized capability data. When UserText is null,
            // the whole chain yields null and every field below falls back to the sample's own
            // values. When UserText is present it needs at least 20 entries.
            var reInjectData = acqSample.UserText?[CapabilityDataIndex].Deserialize<SampleExtensionInfo>()
                .CapabilityData.GetCapabilityDataByCapabilityType<ReInjectData>();

            // Without reinjection data, InjectionId is Guid.Empty, the display row is the running
            // counter, and the original raw file name is the current one.
            var sampleInformation = new SampleInformationModel
            {
                Id = acqSample.Id,
                InjectionId = reInjectData?.Id ?? Guid.Empty,
                Status = acqSample.Status.ConvertSampleStatus(),
                DisplayRowNumber = reInjectData?.DisplayRowNumber ?? rowNumber,
                OriginalRawFileNameWithoutExtension = reInjectData?.OriginalRawFileNameWithoutExtension ?? acqSample.RawFileName,
                RawFileName = acqSample.RawFileName,
                IsStartUpMethod = acqSample.IsStartUpMethod,
                IsShutDownMethod = acqSample.IsShutDownMethod,
                UserText = acqSample.UserText,
            };

            // The counter advances even when reinjection data supplied the display row, so it
            // always tracks position. Starting at 1, the third sample falls back to row 3.
            rowNumber++;
            return sampleInformation;
        }
    }
}
