namespace Thermo.Xcalibur.Service.Module.Acquisition
{
    /// <summary>
    /// Unknown is zero, so default(SubmitExperimentType) or an unset field reads as Unknown.
    /// </summary>
    public enum SubmitExperimentType
    {
        /// <summary>
        /// The default value.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Common sequences such as Full MS, MS/MS
        /// </summary>
        Standard = 1,

        /// <summary>
        /// Sequences submitted by Gateshead
        /// </summary>
        Gateshead = 2,

        /// <summary>
        /// Sequences submitted by Acquire X
        /// </summary>
        AcquireX = 3
    }
}
