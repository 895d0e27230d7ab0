using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Thermo.Xcalibur.Common.Models.Experiment.Capabilities.Data;
using Thermo.Xcalibur.Common.Models.Extensions;

namespace Thermo.Xcalibur.Common.Models.Experiment.Capabilities
{
    /// <summary>
    /// The capabilities a sequence can be submitted with.
    /// </summary>
    public enum CapabilityTypes
    {
        Gateshead,
        AcquireX,
    }

    /// <summary>
    /// Base class of the capability information that a sequence carries in its user label 19.
    /// </summary>
    public class BaseCapabilityInfo
    {
    }

    /// <summary>
    /// The Gateshead capability of a sequence.
    /// </summary>
    public class GhInfoCapability : BaseCapabilityInfo
    {
        /// <summary>
        /// How the nanoCart cards run.
        /// </summary>
        public enum GhRunMode
        {
            Single,
            Tandem,
        }

        /// <summary>
        /// Whether a tandem run fails over to the other card.
        /// </summary>
        public enum GhFailOverMode
        {
            Disabled,
            Enabled,
        }

        /// <summary>
        /// Gets or sets the run mode.
        /// </summary>
        public GhRunMode RunMode { get; set; }

        /// <summary>
        /// Gets or sets the fail over mode.
        /// </summary>
        public GhFailOverMode FailOverMode { get; set; }
    }

    /// <summary>
    /// The capability information of a sequence, by capability type.
    /// </summary>
    public class SequenceExtensionInfo
    {
        /// <summary>
        /// Gets or sets the capabilities.
        /// </summary>
        public Dictionary<CapabilityTypes, BaseCapabilityInfo> Capabilities { get; set; } = new Dictionary<CapabilityTypes, BaseCapabilityInfo>();
    }

    /// <summary>
    /// The capability data of a sample.
    /// </summary>
    public class SampleExtensionInfo
    {
        /// <summary>
        /// Gets or sets the capability data.
        /// </summary>
        public List<BaseCapabilityData> CapabilityData { get; set; } = new List<BaseCapabilityData>();

        /// <summary>
        /// Adds capability data, replacing the data of the same type.
        /// </summary>
        /// <param name="data">The data to add.</param>
        public void AddCapabilityData(BaseCapabilityData data)
        {
            CapabilityData.RemoveAll(d => d.GetType() == data.GetType());
            CapabilityData.Add(data);
        }

        /// <summary>
        /// Serializes this instance with type names.
        /// </summary>
        /// <returns>The JSON text.</returns>
        public string Serialize() => JsonConvert.SerializeObject(this, CapabilityInternalHelpers.TypeNameSettings);
    }
}
