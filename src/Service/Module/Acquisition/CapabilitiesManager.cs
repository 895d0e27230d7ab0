using Newtonsoft.Json;
using ThermoFisher.Foundation.Acquisition;
using ThermoFisher.Foundation.Data;
using Thermo.Xcalibur.Common.Models.Experiment;
using Thermo.Xcalibur.Common.Models.Experiment.Capabilities;
using Thermo.Xcalibur.Common.Models.Experiment.Capabilities.Data;
using Thermo.Xcalibur.Common.Models.Extensions;

namespace Thermo.Xcalibur.Service.Module.Acquisition
{
    /// <summary>
    /// Capabilities Manager
    /// </summary>
    public static class CapabilitiesManager
    {
        /// <summary>
        /// Index of the sample user text column holding the capability data
        /// </summary>
        private const int CapabilityDataIndex = 19;

        /// <summary>
        /// Index of the sequence user label holding the capability information
        /// </summary>
        private const int CapabilityInformationIndex = 19;

        /// <summary>
        /// Settings for type name serialization
        /// </summary>
        public static readonly JsonSerializerSettings TypeNameSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Objects,
            SerializationBinder = new CapabilityTypesBinder()
        };

        /// <summary>
        /// Sets the sample extension information.
        /// </summary>
        /// <param name="acqSample">The acqisition sample.</param>
        /// <param name="dataList">The capability data list.</param>
        public static void SetSampleExtensionInfo(this AcquisitionSample acqSample, params BaseCapabilityData[] dataList)
        {
            // Replaces the whole value of user text column 19. Any capability data already stored
            // there is lost; AddCapabilityData appends instead.
            acqSample.UserText[CapabilityDataIndex] = dataList.GetNewSampleExtensionInfoJson();
        }

        /// <summary>
        /// Sets the sample extension information.
        /// </summary>
        /// <param name="sample">The acqisition sample.</param>
        /// <param name="dataList">The capability data list.</param>
        public static void SetSampleExtensionInfo(Sample sample, BaseCapabilityData[] dataList)
        {
            // Same overwrite as the extension overload, but for a Sample and without params, so an
            // array must be passed.
            sample.UserText[CapabilityDataIndex] = dataList.GetNewSampleExtensionInfoJson();
        }        

        /// <summary>
        /// Adds the Capability data.
        /// </summary>
        /// <param name="sample">The sample</param>
        /// <param name="data">The data to add.</param>
        public static void AddCapabilityData(this Sample sample, ReInjectData data)
        {
            // Read, modify and write back the same column so existing capability entries are kept
            // alongside the new one.
            var sampleExtensionInfo = sample.UserText[CapabilityDataIndex].Deserialize<SampleExtensionInfo>();
            sampleExtensionInfo.AddCapabilityData(data);
            sample.UserText[CapabilityDataIndex] = sampleExtensionInfo.Serialize();
        }

        /// <summary>
        /// Gets the type of the submitted experiment.
        /// </summary>
        /// <param name="experiment">The experiment.</param>
        /// <returns>the experiment submit type</returns>
        public static SubmitExperimentType GetSubmittedExperimentType(IExperiment experiment)
        {
            // A null experiment, a null label array or a blank label all yield Standard. A label
            // array shorter than 20 entries throws IndexOutOfRangeException.
            var extensionInfo = experiment?.UserLabel?[CapabilityInformationIndex];
            if (string.IsNullOrWhiteSpace(extensionInfo))
            {
                return SubmitExperimentType.Standard;
            }

            // TypeNameSettings is required because capability entries are written with $type names
            // (TypeNameHandling.Objects) and resolved through CapabilityTypesBinder.
            var sequenceInfo = JsonConvert.DeserializeObject<SequenceExtensionInfo>(extensionInfo, TypeNameSettings);

            if (sequenceInfo is not null)
            {
                if (sequenceInfo.Capabilities is null || sequenceInfo.Capabilities.Count == 0)
                {
                    return SubmitExperimentType.Standard;
                }

                // Gateshead is checked before AcquireX, so a sequence holding both capabilities
                // reports Gateshead.
                if (sequenceInfo.Capabilities.ContainsKey(CapabilityTypes.Gateshead))
                {
                    return SubmitExperimentType.Gateshead;
                }

                if (sequenceInfo.Capabilities.ContainsKey(CapabilityTypes.AcquireX))
                {
                    return SubmitExperimentType.AcquireX;
                }
            }

            // Reached when the JSON is the literal null or when the capabilities hold neither
            // known key.
            return SubmitExperimentType.Unknown;
        }
    }
}
