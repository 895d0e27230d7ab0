using System;

namespace Thermo.Xcalibur.Common.Models.Experiment.Capabilities.Data
{
    /// <summary>
    /// Base class of the capability data that a sample carries in its user text 19.
    /// </summary>
    public abstract class BaseCapabilityData
    {
    }

    /// <summary>
    /// How an injection is labelled in the queue.
    /// </summary>
    public enum InjectionDisplayLabel
    {
        NotApplicable,
        ReInjection,
        Hide,
    }

    /// <summary>
    /// Ties an acquisition sample to the injection it runs.
    /// </summary>
    public class ReInjectData : BaseCapabilityData
    {
        /// <summary>
        /// Gets or sets the id of the injection.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the display row number.
        /// </summary>
        public int DisplayRowNumber { get; set; }

        /// <summary>
        /// Gets or sets the original raw file name without extension.
        /// </summary>
        public string OriginalRawFileNameWithoutExtension { get; set; }

        /// <summary>
        /// Gets or sets the display label.
        /// </summary>
        public InjectionDisplayLabel DisplayLabel { get; set; }
    }

    /// <summary>
    /// The Gateshead data of an injection.
    /// </summary>
    public class GhInjectionData : BaseCapabilityData
    {
        /// <summary>
        /// Gets or sets the nanoCart card position: "Left" or "Right".
        /// </summary>
        public string GhCardPosition { get; set; }
    }
}
