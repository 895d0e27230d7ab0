using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Thermo.Xcalibur.Common.Models.Experiment.Capabilities;
using Thermo.Xcalibur.Common.Models.Experiment.Capabilities.Data;
using ThermoFisher.CommonCore.Data.Interfaces;

namespace Thermo.Xcalibur.Common.Models.Extensions
{
    /// <summary>
    /// Reads and writes the capability JSON of sequences (user label 19) and samples (user text 19).
    /// </summary>
    public static class CapabilityInternalHelpers
    {
        /// <summary>
        /// Index of the user label and of the user text holding the capability JSON.
        /// </summary>
        private const int CapabilityIndex = 19;

        /// <summary>
        /// Settings for type name serialization.
        /// </summary>
        internal static readonly JsonSerializerSettings TypeNameSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Objects,
            SerializationBinder = new CapabilityTypesBinder()
        };

        /// <summary>
        /// Gets the JSON of a new sample extension information holding the given data.
        /// </summary>
        public static string GetNewSampleExtensionInfoJson(this BaseCapabilityData[] dataList)
        {
            // A new info on each call, so the JSON holds only the data passed in.
            var info = new SampleExtensionInfo();
            // A null array throws here. An empty array yields the JSON of an info with no
            // capability data.
            foreach (var data in dataList)
            {
                info.AddCapabilityData(data);
            }

            // GetExtensionInfo reads this text back from user text 19 with type names. Every type
            // written must pass CapabilityTypesBinder, or reading it back throws.
            return info.Serialize();
        }

        /// <summary>
        /// Gets the JSON of a new sample extension information holding the given data.
        /// </summary>
        public static string GetNewSampleExtensionInfoJson(BaseCapabilityData data) => new[] { data }.GetNewSampleExtensionInfoJson();

        /// <summary>
        /// Reads a JSON text written with type names; an empty text gives a new, empty instance.
        /// </summary>
        public static T Deserialize<T>(this string json) where T : new() =>
            string.IsNullOrWhiteSpace(json) ? new T() : JsonConvert.DeserializeObject<T>(json, TypeNameSettings);

        /// <summary>
        /// Gets the capability information of a sequence from its user label 19.
        /// </summary>
        public static SequenceExtensionInfo GetExtensionInfo(this ISequenceInfo sequenceInfo) =>
            sequenceInfo?.UserLabel?.ElementAtOrDefault(CapabilityIndex).Deserialize<SequenceExtensionInfo>();

        /// <summary>
        /// Gets the capability data of a sample from its user text 19.
        /// </summary>
        public static SampleExtensionInfo GetExtensionInfo(this ISampleInformation sampleInformation) =>
            sampleInformation?.UserText?.ElementAtOrDefault(CapabilityIndex).Deserialize<SampleExtensionInfo>();

        /// <summary>
        /// Gets the capability information of the given type.
        /// </summary>
        public static T GetCapabilityInfoByCapabilityType<T>(this IDictionary<CapabilityTypes, BaseCapabilityInfo> capabilities) where T : BaseCapabilityInfo =>
            capabilities?.Values.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Gets the capability data of the given type.
        /// </summary>
        public static T GetCapabilityDataByCapabilityType<T>(this IEnumerable<BaseCapabilityData> capabilityData) where T : BaseCapabilityData =>
            capabilityData?.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Gets the capability information of the given type from an experiment's user labels.
        /// </summary>
        public static T GetCapabilityInfoFromExperimentUserLabels<T>(this string[] userLabels) where T : BaseCapabilityInfo =>
            userLabels?.ElementAtOrDefault(CapabilityIndex).Deserialize<SequenceExtensionInfo>()?.Capabilities.GetCapabilityInfoByCapabilityType<T>();
    }
}
